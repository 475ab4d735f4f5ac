using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace cyredex
{
    class UpdateOldEIServer
    {
        static UpdateOldEIServer uniqueInstance;
        static String eiServerPath = "";
        string LASTOLDVERSION = "5.1.1.0";
        string CurrentEIVersion = "";

        internal bool needsUpdate()
        {
            try
            {
                if (String.IsNullOrEmpty(CurrentEIVersion))
                    return false;
                bool retVal = CompareVersions(CurrentEIVersion, LASTOLDVERSION);
                return retVal;
            }
            catch
            {
                return true;
            }
        }
        private UpdateOldEIServer()
        {
            CurrentEIVersion = "";
        }

        internal static UpdateOldEIServer getInstance( string eiPath)
        {
            if (uniqueInstance == null)
                uniqueInstance = new UpdateOldEIServer();
            eiServerPath = eiPath;
            return uniqueInstance;
        }


        /// <summary>
        /// Any earlier copy with the same version suffix is deleted first, since File.Move fails
        /// when the target exists. Errors are shown to the user, not thrown.
        /// </summary>
        internal void renameEIServer()
        {
            string tempFile = eiServerPath + Proxy.EISERVEREXE;
            try
            {
                if (File.Exists(tempFile + CurrentEIVersion))
                    File.Delete(tempFile + CurrentEIVersion);
                if (File.Exists(tempFile))
                    File.Move(tempFile, tempFile + CurrentEIVersion);
            }
            catch (Exception ex)
            {
                CIPUtils.showMyMessage("Unable to Update " + tempFile + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when a process is found and its version is current; after an old
        /// server is handled it returns false.
        /// </summary>
        internal bool isEIServerRunning()
        {
            Process p = CIPUtils.processRunning(Proxy.EISERVER);
            if (p != null)
                CurrentEIVersion = CIPUtils.getRunningVersion(p, Proxy.EISERVER);
            else
                CurrentEIVersion = CIPUtils.getVersionOnFile(eiServerPath + Proxy.EISERVEREXE);
            if (needsUpdate())
            {
                if (p != null)
                {
                    p.Kill();
                    // Kill does not wait for the process to exit, so the pause gives it time to
                    // release the file before renameEIServer moves it.
                    Thread.Sleep(500);
                }
                renameEIServer();
                return false;
            }
            else
                return p != null;

        }

        /// <summary>
        /// Returns true when lhs is less than or equal to rhs.
        /// </summary>
        private bool CompareVersions(string lhs, string rhs)
        {
            Version dLhs = new Version(lhs);
            Version dRhs = new Version(rhs);
            return (!(dLhs > dRhs));
        }
    }
}
