/*
 * Declares cipupdater's contracts: AppData's data access, a named, located assembly that
 * serializes itself, and the registry lookup that RegistryService implements.
 */
using System.Reflection;

namespace cipupdater
{
    /// <summary>
    /// The instance members of AppData's "IData members" region.
    /// </summary>
    interface IData
    {
        string getAssemblyFileName(string assemblyName);
        void storeComputerID(string computerId);
        string downloadPath();
        string getLocalComputerID();
        IAssembly getAssembly(string name);
        bool updateVersion(string name, string version);
    }

    interface IAssembly
    {
        string Name { get; set; }
        string Location { get; set; }
        string Serialize();
    }
}

namespace cipupdater.Interfaces
{
    interface IRegistryService
    {
        /// <summary>
        /// tryWow6432Node asks for a second lookup under Wow6432Node when the first finds nothing.
        /// </summary>
        string GetSoftwareValue(string key, string valueName, string defaultValue, bool tryWow6432Node);
    }
}
