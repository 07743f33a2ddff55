/*
 * A disposable registry accessor. Initialize sets the root path, the policy root path and whether
 * writes are allowed. After that, values are read with a caching mode, written with a value kind,
 * and keys are listed or created.
 */
namespace Obrotro.Fma.Sdk.Registry
{
    using System;
    using Microsoft.Win32;

    public interface IRegistryAccess: IDisposable
    {
        void Initialize(string registryRootPath, string policyRegistryRootPath, bool writable);
        object ReadValue(string valuePath, RegistryAccessCacheSetting cache);
        object ReadValue(string valuePath, RegistryAccessCacheSetting cache, object defaultValue);
        void WriteValue(string valuePath, object value, RegistryValueKind kind);
        string[] GetKeys();
        void CreateKey(string name);
    }
}
