using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using cipeWinServiceInstaller;

namespace cipupdater
{
    /// <summary>
    /// Two update paths. PrepareToUpdate runs an updater found in the install folder.
    /// UpdateAssembly extracts a downloaded self-extracting archive over the install folder,
    /// keeping a backup for rollback.
    /// </summary>
    internal class AssEasyIntegrator : CustomAssembly
    {
        private const int EISERVERINSTALLER_TIMEOUTMILLISECONDS = 60000;
        private const string EISERVERINSTALLER_LIGHT_PREFIX = "ChargeItProEIServerInstallerLightV";
        private const string EISERVERINSTALLER_ARGS = "/qn /l*v EIServer-Install.log";
        private const string EISERVERUPDATER_ARGS = "/silentall -nofreqcheck";
        private const string EISERVERUPDATER_EXE = "ChargeItProEIServerUpdater.exe";
        private const string EISERVER_EXE = "ChargeItProEiServer.exe";
        private const string EISERVER_SELF_EXTRACTING_ZIP = "EIServerUpdater.exe";

        public override string GetFilename()
        {
            return ("ChargeItProEIServer.exe");
        }
        

        /// <summary>
        /// Returns session IDs of running server processes, ordered by process ID. StopEiServer
        /// adds each one to the base port to choose the port it contacts.
        /// </summary>
        public static List<int> PortsInUse()
        {
            var p = Process.GetProcessesByName("ChargeItProEIServer");
            var l = p.OrderBy(x => x.Id).Select(process => process.SessionId).ToList();
            return (l);
        }

        /// <summary>
        /// Any non-empty reply counts as stopped; the reply's content is not checked.
        /// </summary>
        public static bool StopEi(int port)
        {
            var reply = SynchronousSocketClient.sendRequest("<Document Command=\"Stop\" />" + SynchronousSocketClient.ETX, port);

            return (!string.IsNullOrEmpty(reply));
        }

        /// <summary>
        /// Reads the first line of ProxyLocation.txt, such as "EIPort: 8100", which gives 8100. The
        /// number is taken from character 7 on, so the prefix must open the line. The result falls
        /// back to 8000 when the file is empty or missing, the prefix is absent, or the number does
        /// not parse.
        /// </summary>
        public static int GetBasePort(string path)
        {
            try
            {
                var ex = new Exception();

                var sProxyLocation = Utilities.getTextFromFile(path + "ProxyLocation.txt");
                if (string.IsNullOrEmpty(sProxyLocation)) throw ex;

                // Only the first newline character is used as the split point; on Windows that is
                // '\r', which still ends the first line.
                var s = sProxyLocation.Split(Environment.NewLine[0])[0];
                if (!s.ToLower().Contains("eiport:")) throw ex;

                return (int.Parse(s.Substring("eiport:".Length).Trim()));
            }
            catch (Exception)
            {
                return 8000;
            }
        }

        /* EI server is still running if the LID is being upgraded, so you 
		have to kill it */
        private void StopEiServer()
        {
            var basePort = GetBasePort(Location);
            var ports = PortsInUse();

            foreach (var port in ports)
                StopEi(basePort + port);

            // A fixed wait with no confirmation: 2 seconds per server plus 2, so 3 servers means 8
            // seconds.
            Thread.Sleep(2000 * (ports.Count + 1));
        }

        /// <summary>
        /// Same rules as the server check: true only at nextVersion, an unchanged version throws
        /// once it is time to check, and any other version throws at once.
        /// </summary>
        private bool IsEiServerUpdated(bool timeToCheckForNewVersion)
        {
            // this method checks if EIServer2.0 has been upated
            if (!FS.File.Exists(Location + EISERVER_EXE))
                return false;

            var v = Utilities.getFileVersion(Location, EISERVER_EXE); // get cipserver2.0 out version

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

        /// <summary>
        /// Returns false without changing anything when the archive is absent. Rollback happens
        /// only if a step fails after the backup is complete. The backup, archive and
        /// MoveDevices.bat are deleted on every exit.
        /// </summary>
        public override bool UpdateAssembly(string downloadPath)
        {
            // move previous install to temp
            // unrar new install to directory
            var moveDevicesToolPath = Location + "MoveDevices.bat";
            var errorOccured = false;
            var backedUp = false;
            try
            {
                if (!File.Exists(downloadPath + EISERVER_SELF_EXTRACTING_ZIP))
                    return (false);

                // kill any eiserver2 async_exe processes running for this directory
                StopEiServer();

                // backup old directory
                DirectoryCopy(Location, downloadPath + "Backup", true);
                backedUp = true;

                // unzip and install eiserver2
                var unzipEi = Process.Start(downloadPath + EISERVER_SELF_EXTRACTING_ZIP, "/q:a /t:\"" + Location + "\"");
                if (unzipEi != null && !unzipEi.HasExited)
                    unzipEi.WaitForExit(EISERVERINSTALLER_TIMEOUTMILLISECONDS);

                // If the process is still running after the wait, or was never started, reading
                // ExitCode throws; the catch then triggers rollback.
                if (unzipEi.ExitCode != 0)
                {
                    errorOccured = true;
                    return false;
                }

                // run the MoveDevices tool
                var proc = Process.Start(moveDevicesToolPath, "\"" + Location + "\"");
                if (proc != null && !proc.HasExited)
                    proc.WaitForExit(EISERVERINSTALLER_TIMEOUTMILLISECONDS);

                if (proc.ExitCode != 0)
                {
                    errorOccured = true;
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                errorOccured = true;
                return false;
            }
            finally
            {
                // Restoring deletes the whole install folder before the backup is copied back.
                if (errorOccured && backedUp)
                {
                    // copy back the backup
                    Directory.Delete(Location, true);
                    DirectoryCopy(downloadPath + "Backup", Location, true);
                    Directory.Delete(downloadPath + "Backup", true);
                }

                if (File.Exists(moveDevicesToolPath))
                    File.Delete(moveDevicesToolPath);

                if (Directory.Exists(downloadPath + "Backup"))
                    Directory.Delete(downloadPath + "Backup", true);

                if (File.Exists(downloadPath + EISERVER_SELF_EXTRACTING_ZIP))
                    File.Delete(downloadPath + EISERVER_SELF_EXTRACTING_ZIP);
            }
        }

        /// <summary>
        /// Recursive copy. Existing files at the destination are overwritten, and extra files there
        /// are kept. A missing source throws DirectoryNotFoundException.
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            var dir = new DirectoryInfo(sourceDirName);
            var dirs = dir.GetDirectories();

            if (!dir.Exists)
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
                Directory.CreateDirectory(destDirName);

            // Get the files in the directory and copy them to the new location.
            var files = dir.GetFiles();
            foreach (var file in files)
            {
                var temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, true);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (!copySubDirs)
                return;

            foreach (var subdir in dirs)
            {
                var temppath = Path.Combine(destDirName, subdir.Name);
                DirectoryCopy(subdir.FullName, temppath, copySubDirs);
            }
        }

        /// <summary>
        /// Stops running servers first. Only if the updater exists in the install folder is it
        /// started and the file version polled; otherwise the method returns after just stopping
        /// the servers.
        /// </summary>
        public override void PrepareToUpdate(string nextV)
        {
            base.PrepareToUpdate(nextV);

            var installerPath = Location + EISERVERUPDATER_EXE;

            StopEiServer();

            if (FS.File.Exists(installerPath))
            {
                Process.Start(Location + EISERVERUPDATER_EXE, EISERVERUPDATER_ARGS);

                var isEiserverUpdated = false; // defines if the server has been updated
                var isEiserverTimeOut = false; // check if the time out process has been reached

                var sw = new Stopwatch();
                sw.Start();

                while (!isEiserverUpdated && !isEiserverTimeOut)
                {
                    // checks if the installer is still running
                    Process[] p = Process.GetProcessesByName(EISERVERUPDATER_EXE);
                    var isInstallerRunning = p.Any(); // true if it is running

                    // As with the server, an unchanged version throws after 10 minutes, so this
                    // limit only ends the loop while the executable is missing.
                    isEiserverTimeOut = sw.ElapsedMilliseconds > 30 * 60 * 1000; // check the time out

                    // if a new version has not been found in the last 10 minutes, it is time to check for a new version
                    var isTimeToCheckForNewVersion = sw.ElapsedMilliseconds > 10 * 60 * 1000;

                    // putting the thread to sleep periodically
                    Thread.Sleep(3 * 1000);

                    // checks if the cipserver2 has been updated
                    isEiserverUpdated = IsEiServerUpdated(isTimeToCheckForNewVersion);
                }

                sw.Stop();

                if (isEiserverUpdated)
                    return;

                if (isEiserverTimeOut)
                    throw (new Exception("A new version was not found after " + 30 + " minutes"));
            }
        }
    }
}
