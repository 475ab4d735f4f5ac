/*
 * Manages the updater's on-disk state under the common application data folder. Each LID gets its
 * own subdirectory holding one XML record per registered assembly, a computer ID text file and a
 * Downloads folder. Most instance methods build their paths from currentLid, so its setter must
 * run first: it sanitizes the name, creates the folder and sets lidPath, which WriteString uses.
 * Records are serialized by CustomAssembly, written by registerAssembly, read back by getAssembly
 * and getAssemblies, and patched in place by updateVersion. Most methods catch exceptions and
 * report failure as false, null or an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using cipupdater.Interfaces;
using IO = System.IO;
using System.Xml;
using Microsoft.Win32;

namespace cipupdater
{
    partial class AppData : IData
    {
        private const string XML = ".xml";
        private const string COMPUTER = "Computer.txt";
        static readonly char DIR_SEPARATOR = IO.Path.DirectorySeparatorChar;
        private const string ZENDENIA = "GalriNex";
        private const string UPDATER = "Updater";
        private const string DOWNLOADS = "Downloads";
        private const string Log = "Log";
        static readonly string PROGRAMDATA = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// Root for the paths built here: the common application data folder plus a vendor folder,
        /// ending in a separator so names can be appended directly.
        /// </summary>
        static readonly string ZendeniaPath = $"{PROGRAMDATA}{DIR_SEPARATOR}{ZENDENIA}{DIR_SEPARATOR}";
        /// <summary>
        /// Per-LID folders sit directly below this; for example, LID "ABC" lives at UpdaterPath +
        /// "ABC".
        /// </summary>
        public static string UpdaterPath = $"{ZendeniaPath}{UPDATER}{DIR_SEPARATOR}";

        /// <summary>
        /// Cached single instance, filled by the first GetInstance call.
        /// </summary>
        public static AppData Appdata = null;
        private static IRegistryService _registryService;

        #region Registry

        private const string subkey = "SOFTWARE";
        private const string zendeniaKey = "GalriNex";
        private const string Wow64Key = "Wow6432Node";
        private const string registryPublisher = "GalriNex";
        private const string registryProduct = "ChargeItPro";
        private const string registrySubProduct = "EIServer";

        /// <summary>
        /// Reads a value below the software registry key through the registry service.
        /// </summary>
        private static string getRegistryValue(string key, string value)
        {
            return _registryService.GetSoftwareValue(key, value, null, true);
        }

        /// <summary>
        /// Prefixes product with the vendor key, so the lookup runs at
        /// "&lt;vendor&gt;\&lt;product&gt;" below the software key and returns the value named key.
        /// </summary>
        public static string GetRegistryValue(string product, string key)
        {
            return getRegistryValue(
                $"{zendeniaKey}\\{product}", key);
        }
        #endregion
        /// <summary>
        /// Creates the instance on first use and returns the cached one afterwards.
        /// </summary>
        public static AppData GetInstance()
        {
            return Appdata ?? (Appdata = new AppData());
        }

        #region IData members

        /// <summary>
        /// Moves filename from the source folder to the destination folder. A read-only or locked
        /// destination file makes it return false, as does any exception from the move.
        /// </summary>
        public static bool Rename(string source, string destination, string filename)
        {
            try
            {
                string sOld = Utilities.addSeparator(source);
                sOld = sOld + filename;
                var newFile = Utilities.addSeparator(destination);
                var newFilename = newFile + filename;

                // remove the destination file if it exists and is writable
                if (_fileSystem.File.Exists(newFilename))
                {
                    var fileInfo = _fileSystem.FileInfo.FromFileName(newFilename);

                    // Only a writable, unlocked target is deleted; otherwise the rename is
                    // abandoned without touching either file.
                    if (!fileInfo.IsReadOnly && !Utilities.isFileLocked(newFilename))
                        _fileSystem.File.Delete(newFilename);
                    else
                        return false;
                }

                _fileSystem.File.Move(sOld, newFilename);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Full path of a downloaded file for the current LID, built on downloadPath, which also
        /// creates the folder.
        /// </summary>
        public string getAssemblyFileName(string assemblyName)
        {
            return downloadPath() + assemblyName;
        }

        /// <summary>
        /// Writes the ID to Computer.txt in the current LID folder. Any failure is dropped,
        /// including one caused by the folder not existing yet.
        /// </summary>
        public void storeComputerID(string computerId)
        {
            try
            {
                _fileSystem.File.WriteAllText($"{UpdaterPath}{currentLid}{DIR_SEPARATOR}{COMPUTER}", computerId);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Returns the log folder below the vendor root and creates it if needed. Creation errors
        /// are ignored, so the path is returned even when the folder does not exist.
        /// </summary>
        public static string GetLogPath()
        {
            var path = $"{ZendeniaPath}{Log}{DIR_SEPARATOR}{UPDATER}{DIR_SEPARATOR}";

            try
            {
                IO.Directory.CreateDirectory(path);
            }
            catch
            {
                // ignored
            }

            return path;
        }

        /// <summary>
        /// Same pattern for the shared Downloads folder directly under the vendor root, not per
        /// LID.
        /// </summary>
        public static string GetDownloadPathRoot()
        {
            var path = $"{ZendeniaPath}{DOWNLOADS}{DIR_SEPARATOR}";

            try
            {
                _fileSystem.Directory.CreateDirectory(path);
            }
            catch
            {
                // ignored
            }

            return path;
        }

        /// <summary>
        /// With no current LID, this returns the shared Downloads root without creating it.
        /// Otherwise it creates the per-LID Downloads folder on demand; for example, LID "ABC"
        /// gives UpdaterPath + "ABC" + separator + "Downloads" + separator.
        /// </summary>
        public string downloadPath()
        {
            if (string.IsNullOrEmpty(currentLid))
                return ($"{ZendeniaPath}{DOWNLOADS}{DIR_SEPARATOR}");

            var path = $"{UpdaterPath}{currentLid}{DIR_SEPARATOR}{DOWNLOADS}{DIR_SEPARATOR}";

            try
            {
                if (!_fileSystem.Directory.Exists(path))
                    _fileSystem.Directory.CreateDirectory(path);
            }
            catch
            {
                // ignored
            }

            return path;
        }

        /// <summary>
        /// Reads back what storeComputerID wrote; any read failure, such as a missing file, gives
        /// null.
        /// </summary>
        public string getLocalComputerID()
        {
            try
            {
                return _fileSystem.File.ReadAllText($"{UpdaterPath}{currentLid}{DIR_SEPARATOR}{COMPUTER}");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Loads &lt;name&gt;.xml from the current LID folder and rebuilds it through
        /// CustomAssembly.Deserialize. An unreadable or rejected record gives null.
        /// </summary>
        public IAssembly getAssembly(string name)
        {
            try
            {
                return (CustomAssembly.Deserialize(
                    _fileSystem.File.ReadAllText($"{UpdaterPath}{currentLid}{DIR_SEPARATOR}{name}{XML}")));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the currentVersion and lastUpdated elements in the assembly's stored XML record and
        /// saves it back. Returns false if reading, parsing, editing or writing throws.
        /// </summary>
        public bool updateVersion(string name, string version)
        {
            try
            {
                // registerAssembly never writes names with this prefix, so there is no record to
                // update and the call counts as success.
                if (name.ToLower().StartsWith("newchargeitproupdater2"))
                    return true;

                var xml = _fileSystem.File.ReadAllText($"{UpdaterPath}{currentLid}{DIR_SEPARATOR}{name}{XML}");
                // Clearing XmlResolver keeps loading from resolving external entities or DTDs.
                var doc = new XmlDocument {XmlResolver = null};
                doc.LoadXml(xml);

                var root = doc.DocumentElement;

                var e = Utilities.getElement(root, "currentVersion");
                e.InnerText = version; // update the version value

                e = Utilities.getElement(root, "lastUpdated");
                // Uses local time in the current culture's default string format.
                e.InnerText = DateTime.Now.ToString(); // update the lastUpdated value

                _fileSystem.File.WriteAllText($"{UpdaterPath}{currentLid}{DIR_SEPARATOR}{name}{XML}",
                    doc.OuterXml);
            }
            catch
            {
                return false;
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Parses every XML record in the current LID folder and drops any that Deserialize rejects
        /// with null. A missing folder throws here instead of giving an empty list.
        /// </summary>
        public List<IAssembly> getAssemblies()
        {
            var paths = _fileSystem.Directory.GetFiles($"{UpdaterPath}{currentLid}", "*.XML");
            var strings = paths.Select(file => _fileSystem.File.ReadAllText(file));
            return strings.Select(CustomAssembly.Deserialize).Where(ca => ca != null).Cast<IAssembly>().ToList();
        }

        /**
		 *  Gets the default list of LIDs with a status of idle
		 */
        public IList<LID> getLids()
        {
            return getLids(LID.IDLE);
        }

        /**
         * Gets the list of LIDs on this machine, based on their directory names. 
         */
        public IList<LID> getLids(string initialStatus)
        {
            // Every subdirectory of UpdaterPath is taken as a LID, whatever its name. A missing or
            // empty UpdaterPath gives an empty list.
            var list = new List<LID>();

            if (!_fileSystem.Directory.Exists(UpdaterPath))
            {
                return list;
            }

            //I only want the list of LIDs that are currently installed on this computer and are of the form {lid}\
            var dirs = _fileSystem.Directory.GetDirectories(UpdaterPath); // get a list of all possible LIDs
            var l = dirs.Length;
            if (l == 0)
            {
                return list;
            }

            for (var i = 0; i < l; i++)
            {
                var lidPath = dirs[i];
                var len = lidPath.Length;

                // A trailing separator is removed first so GetFileName returns the last folder
                // name rather than an empty string; for example, "...Updater\ABC\" yields "ABC".
                if (len > 1)
                {
                    string s = new string(DIR_SEPARATOR, 1);
                    if (lidPath.EndsWith(s))
                        lidPath = lidPath.Substring(0, len - 1);
                }

                var dir = _fileSystem.Path.GetFileName(lidPath); // ok, dir has our last directory
                var lid = new LID(dir, initialStatus);
                list.Add(lid);
            }
            return list;
        }

        /// <summary>
        /// Turns s into a usable folder name: each character invalid in file names becomes "_" and
        /// the result is cut to 100 characters, so "a/b" becomes "a_b". Null input or any exception
        /// gives null.
        /// </summary>
        public static string ValidateDirName(string s)
        {
            try
            {
                if (s == null)
                {
                    return null;
                }

                s = IO.Path.GetInvalidFileNameChars().Aggregate(s, (current, c) =>
                    current.Replace(c.ToString(), "_"));

                if (s.Length > 100)
                    s = s.Substring(0, 100);

                return s;
            }
            catch
            {
                return null;
            }
        }

        public string currentLid
        {
            get { return mLid.Trim(); }
            // Blank or whitespace input clears the LID to "" and leaves lidPath unchanged.
            // Otherwise the trimmed value is sanitized with ValidateDirName and stored, and its
            // folder under UpdaterPath is created and saved in lidPath. A null value throws inside
            // the try and is ignored, keeping the previous LID.
            set
            {
                try
                {
                    // .Net employs a Unicode string class, so all strings (char arrays) are unicode
                    var svalue = value.Trim();
                    if (string.IsNullOrEmpty(svalue))
                    {
                        mLid = "";
                        // setting the current lid to nothing is valid
                        return;
                    }
                    else
                    {
                        var sNewLid = svalue;

                        if (string.IsNullOrEmpty(sNewLid))
                        {
                            return;
                        }

                        mLid = sNewLid;

                        // If sanitizing yields null or empty, the setter stops here and lidPath
                        // keeps its earlier value.
                        mLid = ValidateDirName(mLid);
                        if (string.IsNullOrEmpty(mLid))
                        {
                            return;
                        }

                        lidPath = $"{UpdaterPath}{mLid}";
                        _fileSystem.Directory.CreateDirectory(lidPath);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        public List<IAssembly> Assemblies { get; set; }

        /// <summary>
        /// Writes text to fileName inside lidPath, the folder recorded by the last non-empty
        /// currentLid assignment. An empty name or a write error gives false.
        /// </summary>
        private bool WriteString(string fileName, string text)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName))
                    return false;

                var fullPath = $"{lidPath}{DIR_SEPARATOR}{fileName}";

                _fileSystem.File.WriteAllText(fullPath, text);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Saves the assembly's XML as &lt;Name&gt;.xml in the current LID folder. It needs a
        /// current LID, and any serialization or write failure gives false.
        /// </summary>
        public bool registerAssembly(IAssembly a)
        {
            if (string.IsNullOrEmpty(currentLid))
                return false;
            try
            {
                if (a.Name.ToLower().StartsWith("newchargeitproupdater2")) // don't serialize the updater
                    return true;

                var sXml = a.Serialize();
                return WriteString(a.Name + XML, sXml);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps a loaded .NET assembly in NetAssembly and registers it only if IsRegisteredNetName
        /// accepts it. Rejected ones return true, so they are skipped rather than reported as
        /// failures.
        /// </summary>
        public bool registerNetAssembly(Assembly a)
        {
            if (string.IsNullOrEmpty(currentLid))
                return false;
            try
            {
                var ca = new NetAssembly(a);

                if (!ca.IsRegisteredNetName())
                    return true;

                return registerAssembly(ca);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Trimmed, sanitized LID name written by the currentLid setter.
        /// </summary>
        private string mLid;
        /// <summary>
        /// Folder of the current LID, set only when a non-empty sanitized LID is assigned.
        /// </summary>
        private string lidPath;

    } /* AppData */
} /* cipupdater */
