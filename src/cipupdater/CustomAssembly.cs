/*
 * Describes one updatable file: its name, installed and target versions, install folder and last
 * update time. Subclasses override virtual hooks for the file name, location source, locking,
 * download need and install steps. Records round-trip as small XML documents: Serialize writes the
 * fields, and Deserialize asks CustomAssemblyFactory for the subclass matching the stored name. An
 * update runs PrepareToUpdate to record the target version, then UpdateAssembly, which by default
 * moves the downloaded file into Location.
 */
using System;
using System.Xml;
using File = System.IO.File;
using Path = System.IO.Path;
using FileInfo = System.IO.FileInfo;

namespace cipupdater
{
    [Serializable]
    internal class CustomAssembly : IAssembly
    {
        /// <summary>
        /// Shares the file system abstraction held by AppData, so subclasses access files the same
        /// way as the record store.
        /// </summary>
        protected static System.IO.Abstractions.IFileSystem FS
        {
            get { return AppData._fileSystem; }
        }

        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }
        /// <summary>
        /// When empty, the version is read from the file at Location + GetFilename and cached.
        /// Deserialize does not restore currentVersion, so loaded records fill it this way on first
        /// access.
        /// </summary>
        public string CurrentVersion
        {
            get
            {
                if (string.IsNullOrEmpty(mCurrentVersion))
                    mCurrentVersion = Utilities.getFileVersion(mLocation, GetFilename());
                return mCurrentVersion;
            }
            set { mCurrentVersion = value; }
        }

        public string nextVersion
        {
            get { return mNextVersion; }
            set { mNextVersion = value; }
        }

        /// <summary>
        /// Returns the stored location normalized by FixLocation on each read, ending with a
        /// directory separator.
        /// </summary>
        public string Location
        {
            get { return FixLocation(mLocation); }
            set { mLocation = value; }
        }

        public virtual bool NeedsDownload()
        {
            return true;
        }

        private DateTime _lastUpdate;

        public DateTime LastUpdate
        {
            get { return _lastUpdate; }
            set { _lastUpdate = value; }
        }

        /// <summary>
        /// The base class returns null; subclasses supply the real file name.
        /// </summary>
        public virtual string GetFilename()
        {
            return null;
        }

        public virtual bool IsLocked()
        {
            return Utilities.isFileLocked(Location + GetFilename());
        }

        /// <summary>
        /// Percent-decodes the location, strips a "file:\" prefix and appends a separator. For
        /// example, "file:\C:\My%20App" becomes "C:\My App\", and an empty string becomes just the
        /// separator.
        /// </summary>
        private static string FixLocation(string l)
        {
            if (!string.IsNullOrEmpty(l) && !string.IsNullOrEmpty(l.Trim()))
            {
                if (l.Contains("%"))
                {
                    l = Uri.UnescapeDataString(l);
                }
            }

            if (l.StartsWith("file:\\"))
                l = l.Substring("file:\\".Length);

            if (!l.EndsWith(Path.DirectorySeparatorChar.ToString()))
                l = l + Path.DirectorySeparatorChar;

            return (l);
        }

        public virtual void SetLocation(XmlElement root)
        {
            Location = Utilities.getElementValue(root, "location");
            // Stores the normalized form, so Serialize, which writes the raw field, saves the
            // fixed path.
            Location = FixLocation(Location);
        }

        /// <summary>
        /// Base step only records the target version; the overriding subclasses call it first.
        /// </summary>
        public virtual void PrepareToUpdate(string nextV)
        {
            nextVersion = nextV;
        }

        /// <summary>
        /// Default install moves the downloaded file into Location through AppData.Rename, which
        /// refuses a locked or read-only target.
        /// </summary>
        public virtual bool UpdateAssembly(string downloadPath)
        {
            return (AppData.Rename(downloadPath, Location, GetFilename()));
        }

        /// <summary>
        /// Fetches the named element through Utilities.getElement with its extra flag set, sets its
        /// text and appends it to root.
        /// </summary>
        private static void AddElement(XmlDocument doc, XmlElement root, string name, string value)
        {
            XmlElement e;

            e = Utilities.getElement(root, name, true);
            e.InnerText = value;
            root.AppendChild(e);
        }

        /// <summary>
        /// Produces an &lt;Assembly&gt; document with name, currentVersion, location and lastUpdate
        /// children. It writes the backing fields, so a version never read through CurrentVersion
        /// is saved as stored.
        /// </summary>
        public string Serialize()
        {
            var doc = new XmlDocument();

            var root = doc.CreateElement("Assembly");
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
            doc.AppendChild(root);

            AddElement(doc, root, "name", mName);
            AddElement(doc, root, "currentVersion", mCurrentVersion);
            AddElement(doc, root, "location", mLocation);
            AddElement(doc, root, "lastUpdate", _lastUpdate.ToString());

            return doc.OuterXml;
        }

        public static CustomAssembly GetInstance(string name)
        {
            return (CustomAssemblyFactory.GetCustomAssembly(name));
        }

        /// <summary>
        /// Rebuilds a record: the stored name picks the subclass, and SetLocation fills Location,
        /// from the XML or, in some subclasses, the registry. A blank location rejects the record,
        /// and any failure returns null.
        /// </summary>
        public static CustomAssembly Deserialize(string st)
        {
            try
            {
                var doc = new XmlDocument {XmlResolver = null};
                doc.LoadXml(st);

                var root = doc.DocumentElement;
                var name = Utilities.getElementValue(root, "name");

                var ca = GetInstance(name);
                ca.Name = name;
                ca.SetLocation(root);

                // FixLocation adds a separator even to a blank location, so that one is taken off.
                if (string.IsNullOrEmpty(ca.Location.Trim().TrimEnd(Path.DirectorySeparatorChar)))
                    throw new Exception("No path found for " + ca.Name);

                try
                {
                    // TryParse writes straight into the backing field and leaves DateTime.MinValue
                    // when the text does not parse.
                    DateTime.TryParse(Utilities.getElementValue(root, "lastUpdate"), out ca._lastUpdate);
                }
                catch (Exception)
                {
                }

                return (ca);
            }
            catch (Exception)
            {
                // ignored
            }
            return null;
        }

        /// <summary>
        /// Two records match when their names are equal case-sensitively and their normalized
        /// locations are equal.
        /// </summary>
        public bool IsEqual(IAssembly a)
        {
            if (Name.Equals(a.Name))
                return Location.Equals(a.Location);

            return false;
        }

        private string mName = "";
        private string mCurrentVersion = "";
        private string mNextVersion = "";
        private string mLocation = "";

    } // CustomAssembly
}
