/*
 * Wraps one open registry key as a disposable object. It can open or create subkeys, read values
 * with defaults or options, and write or delete values and subkeys. It can also list subkey and
 * value names and wait on changes selected by RegistryNotifyFilters flags.
 */
namespace Obrotro.Fma.Sdk.Registry
{
	using System;
	using Microsoft.Win32;

	public interface IRegistryKey : IDisposable
	{
		IRegistryKey CreateSubkey(string name);

		IRegistryKey OpenSubkey(string subkeyName);

		IRegistryKey OpenSubkey(string subkeyName, bool writable);

		object GetValue(string valueName);

		object GetValue(string valueName, object defaultValue);

		object GetValue(string valueName, object defaultValue, RegistryValueOptions options);

		RegistryValueKind GetValueKind(string valueName);

		void SetValue(string valueName, object value);

		void SetValue(string valueName, object value, RegistryValueKind valueKind);

		void DeleteValue(string valueName);

		void DeleteSubkey(string subkeyName);

		void DeleteSubkeyTree(string subkeyName);

		string Name { get; }

		void Close();

		bool WaitForKeyValuesChange(bool watchSubtree, RegistryNotifyFilters filter);

		void AbortWait();

		string[] GetSubkeyNames();

		string[] GetValueNames();
	}
}
