/*
 * Gives AppData a file-system object shared by every instance and a registry reader for values
 * under HKEY_LOCAL_MACHINE\SOFTWARE, where a missing value or any failure yields the caller's
 * default.
 */
using System.IO.Abstractions;
using cipupdater.Interfaces;
using Microsoft.Win32;

namespace cipupdater
{
    partial class AppData
    {
        internal static readonly IFileSystem _fileSystem = new FileSystem();

        public AppData()
        {
            mLid = "";
            // Keeps a service already assigned before this line and creates a RegistryService only
            // when the field is still null.
            _registryService = _registryService ?? new RegistryService();
        }
    }

    /// <summary>
    /// Reads HKLM\SOFTWARE\key, then its Wow6432Node twin.
    /// </summary>
    class RegistryService : IRegistryService
    {
        public string GetSoftwareValue(string key, string valueName, string defaultValue, bool tryWow6432Node)
        {
            try
            {
                object value = Registry.GetValue($@"HKEY_LOCAL_MACHINE\SOFTWARE\{key}", valueName, null);
                if (value == null && tryWow6432Node)
                    value = Registry.GetValue($@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\{key}", valueName, null);
                return value == null ? defaultValue : value.ToString();
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
