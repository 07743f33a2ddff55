/*
 * Abstracts the registry as six root-hive keys, plus GetValue and SetValue calls that address a
 * value by full key name and value name.
 */
namespace Obrotro.Fma.Sdk.Registry
{
	using Microsoft.Win32;

	public interface IRegistry
	{
		IRegistryKey ClassesRoot { get; }

		IRegistryKey CurrentConfig { get; }

		IRegistryKey CurrentUser { get; }

		IRegistryKey LocalMachine { get; }

		IRegistryKey PerformanceData { get; }

		IRegistryKey Users { get; }

		object GetValue(string keyName, string valueName, object defaultValue);

		void SetValue(string keyName, string valueName, object value);

		void SetValue(string keyName, string valueName, object value, RegistryValueKind valueKind);
	}
}
