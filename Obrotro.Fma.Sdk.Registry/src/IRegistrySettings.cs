/*
 * A typed settings store over named registry values. Getters take a fallback default, and the
 * integer getters also take optional bounds. Setters accept an object, except SetBinary, which
 * takes a byte array. Keys lists key names and CreateKey adds one.
 */
namespace Obrotro.Fma.Sdk.Registry
{
    using System.Diagnostics.CodeAnalysis;
    using System.Collections.Generic;

    public interface IRegistrySettings
    {
        IEnumerable<string> Keys { get; }
        void CreateKey(string name);

        byte[] GetBinary(string name, byte[] defaultValue);
        bool GetBool(string name, bool defaultValue);
        int GetInt(string name, int defaultValue, int? minValue, int? maxValue);
        long GetLong(string name, long defaultValue, long? minValue, long? maxValue);
        string GetString(string name, string defaultValue);

        void SetBinary(string name, byte[] value);
        void SetBool(string name, object value);
        void SetInt(string name, object value);
        void SetLong(string name, object value);
        void SetString(string name, object value);
    }
}
