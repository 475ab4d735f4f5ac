using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace cipupdater
{
    /// <summary>
    /// A loaded .NET assembly, registered under its name, file version and folder.
    /// </summary>
    internal class NetAssembly : CustomAssembly
    {
        public NetAssembly()
        {
        }

        public NetAssembly(Assembly a)
        {
            Name = a.GetName().Name;
            CurrentVersion = FileVersionInfo.GetVersionInfo(a.Location).FileVersion ?? a.GetName().Version.ToString();
            Location = Path.GetDirectoryName(a.Location);
        }

        /// <summary>
        /// True only for the names that CustomAssemblyFactory gives a .NET class of its own.
        /// </summary>
        public bool IsRegisteredNetName()
        {
            var ca = CustomAssemblyFactory.GetCustomAssembly(Name);
            return ca is AssCyredex || ca is AssDriver;
        }
    }
}
