// Stand-in for the common plug-in library's registry wrapper (IRegistryWrapper), which is not here:
// the members this library calls, over Microsoft.Win32.Registry.LocalMachine.
using System;
using Microsoft.Win32;

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
    public interface IRegistryWrapper
    {
        int GetRegKeyInt(string keyPath, string valueName, int defaultValue);
        string GetRegKeyString(string keyPath, string valueName, string defaultValue);
        void SetRegKeyString(string keyPath, string valueName, string value);
    }

    public class RegistryWrapper : IRegistryWrapper
    {
        public int GetRegKeyInt(string keyPath, string valueName, int defaultValue)
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            return key == null ? defaultValue : Convert.ToInt32(key.GetValue(valueName, defaultValue));
        }

        public string GetRegKeyString(string keyPath, string valueName, string defaultValue)
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            return key?.GetValue(valueName)?.ToString() ?? defaultValue;
        }

        public void SetRegKeyString(string keyPath, string valueName, string value)
        {
            using var key = Registry.LocalMachine.CreateSubKey(keyPath);
            key.SetValue(valueName, value);
        }
    }
}
