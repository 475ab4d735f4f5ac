using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace cipupdater
{
    /// <summary>
    /// Updated by running its own installer instead of copying a download. NeedsDownload is false
    /// and UpdateAssembly does nothing, so all the work happens in PrepareToUpdate.
    /// </summary>
    internal class AssCipserver : CustomAssembly
    {
        private const string CIPUPDATER_EXE_ARGS = "/silentall -nofreqcheck";
        private const string CIPSERVER_EXE = "ChargeItProServer.exe";
        private const string CIPSERVER = "ChargeItProServer";
        private const string CIPUPDATER_EXE = "ChargeItProUpdater.exe";

        public override string GetFilename()
        {
            return (CIPSERVER_EXE);
        }

        /// <summary>
        /// Reported as unlocked because the server is stopped before its installer runs.
        /// </summary>
        public override bool IsLocked()
        {
            return false;
        }

        /// <summary>
        /// Location comes from the registry; the descriptor's location element is ignored.
        /// </summary>
        public override void SetLocation(XmlElement root)
        {
            // get location from the registry
            Location = AppData.GetRegistryValue("ChargeItPro", "Path");
        }

        public override bool NeedsDownload()
        {
            return false;
        }

        public override bool UpdateAssembly(string downloadPath)
        {
            return true;
        }

        /// <summary>
        /// Returns true only when the file version equals nextVersion. An unchanged version returns
        /// false until timeToCheckForNewVersion, then throws. Any other version throws at once. A
        /// missing executable returns false.
        /// </summary>
        private bool isCipServerUpdated(bool timeToCheckForNewVersion)
        {
            // this method checks if ChargeItProServer has been upated
            if (!FS.File.Exists(Location + CIPSERVER_EXE))
                return false;

            var v = Utilities.getFileVersion(Location, CIPSERVER_EXE); // get ChargeItProServer.exe version

            // if v is equal to CurrentVersion if it is time to check for update, than trow an exception
            if (v.ToLower().Equals(CurrentVersion.ToLower()))
            {
                if (timeToCheckForNewVersion)
                {
                    throw (new Exception("The version (" + v + ") has not changed"));
                }

                return false;
            }

            // if v is not equal to the next version throw an exception
            if (!v.ToLower().Equals(nextVersion.ToLower()))
            {
                throw (new Exception("The version (" + v + ") did not change to the next version (" + nextVersion +
                                     ")"));
            }

            // if we are here, v is equal to the next version, chargeitpro server has been updated
            return true;
        }

        // Executes the given process. 
        // A condition is that process is inside the same directory.
        // The parameter path is assumed to be file locked.
        private static void ExecuteProcess(string path, string filename)
        {
            path = Utilities.addSeparator(path);

            // An unsigned file is skipped silently rather than started.
            if (CheckAuthentiCode.isExeSignedByZENDENIA(path + filename))
                Process.Start(path + filename);
        }

        /// <summary>
        /// Returns the first matching process, or null if none is running.
        /// </summary>
        internal static Process processRunning(string processName)
        {
            // supose that the CPS proccess is running 
            var processes = Process.GetProcessesByName(processName);

            for (var i = 0; i < processes.Length; i++)
            {
                return processes[i];
                // it should return the first process at index [0]
            }

            return null;
        }

        private void StopChargeItProServer()
        {
            try
            {
                if (processRunning(CIPSERVER) == null)
                {
                    return;
                }

                ExecuteProcess(Location, "ChargeItProStop.exe");
                // The stop tool is not awaited; this pause gives the server time to exit before
                // the installer starts.
                Thread.Sleep(3000);
            }
            catch
            {
                // ignored
            }
        }

        public override void PrepareToUpdate(string nextV)
        {
            base.PrepareToUpdate(nextV);

            // store the installer file path
            var installerPath = Location + CIPUPDATER_EXE;

            // A rooted path keeps Process.Start from resolving the installer through the working
            // directory or search path.
            if (!Path.IsPathRooted(installerPath))
                throw (new Exception($"{installerPath} is not an absolute path."));

            // kill the ChargeItPro Proccess if this is running
            StopChargeItProServer();

            // the installer runs only when signed, as the stop tool does
            if (!CheckAuthentiCode.isExeSignedByZENDENIA(installerPath))
                throw (new Exception($"{installerPath} is not signed."));

            // Not awaited; completion is detected by polling the server's file version below.
            Process.Start(installerPath, CIPUPDATER_EXE_ARGS); // silent mode

            var isCipServerUpada = false; // defines if the server has been updated
            var isCipserverTimeOut = false; // check if the time out process has been reached

            var sw = new Stopwatch();
            sw.Start();

            while (!isCipServerUpada && !isCipserverTimeOut)
            {
                // checks if the installer is still running
                Process[] p = Process.GetProcessesByName(CIPUPDATER_EXE);
                var isInstallerRunning = p.Any(); // true if it is running

                // An unchanged version throws after 10 minutes, so this 30-minute limit only ends
                // the loop while the executable is missing. Each pass sleeps 3 seconds before it
                // checks.
                isCipserverTimeOut = sw.ElapsedMilliseconds > 30 * 60 * 1000; // check the time out

                // if a new version has not been found in the last 10 minutes, it is time to check for a new version
                var isTimeToCheckForNewVersion = sw.ElapsedMilliseconds > 10 * 60 * 1000;

                // putting the thread to sleep periodically
                Thread.Sleep(3 * 1000);

                // checks if the cipserver has been updated
                isCipServerUpada = isCipServerUpdated(isTimeToCheckForNewVersion);
            }

            sw.Stop();

            if (isCipServerUpada)
                return;

            if (isCipserverTimeOut)
                throw (new Exception("A new version was not found after " + 30 + " minutes"));
        }
    }
}
