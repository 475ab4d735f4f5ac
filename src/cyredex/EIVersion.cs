/*
 * Reads the running assembly's version and derives a display string, a version folder fragment and
 * a beta flag from it. VersionNumber prefers the file-version attribute and falls back to the
 * assembly Version, and each of the other methods starts from that string. versionDirectory and
 * isBeta split it on dots, and when it has fewer than three parts they return an empty string and
 * true.
 */
using System;
using System.Reflection;

namespace cyredex
{
    class EIVersion
    {
        /// <summary>
        /// A third version part equal to this value marks the build as beta in isBeta.
        /// </summary>
        const string _betaRevisionNumber="0";
        internal static string VersionNumber()
        {
            Assembly assemblyInfo = Assembly.GetExecutingAssembly();
            System.Reflection.AssemblyName AssN = assemblyInfo.GetName();
            Version Vers = AssN.Version;
            object[] attributes = assemblyInfo.GetCustomAttributes(false);

            //Get the File Version from the assembly
            foreach (object o in attributes)
            {
                // The first file-version attribute found is returned, so the loop ends there.
                AssemblyFileVersionAttribute fileVer = (o as AssemblyFileVersionAttribute);
                if (fileVer != null)
                    return fileVer.Version;
            }

            //If it was not retrieved properly, return it from the assembly using the Version property.
            return Vers.ToString();
        }

        internal static string GetVersion(bool addRunningMode)
        {
            string r = CIPUtils.splitVersion(VersionNumber());
            if(addRunningMode)
                r = r + " " + CIPUtils.SECURE_MODE;
            return r;
        }
        internal static string versionDirectory()
        {
            try
            {
                string[] r = VersionNumber().Split('.');
                return r[0] + "." + r[1] + "." + r[2] + "/";
            }
            catch
            {
                return "";
            }
        }
        internal static bool isBeta()
        {
            try
            {
                string[] r = VersionNumber().Split('.');
                return r[2].Equals(_betaRevisionNumber);
            }
            catch
            {
                return true;
            }
        }
    }
}
