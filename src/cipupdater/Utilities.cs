/*
 * Small helpers for cipupdater: path separators, first-child XML lookups, file versions, and file
 * checks that report failure as a value instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace cipupdater
{
    internal static class Utilities
    {
        public static string addSeparator(string path)
        {
            // Null or empty paths come back as they are; "C:\app" becomes "C:\app\" on Windows,
            // and a path already ending in the separator is unchanged.
            if (string.IsNullOrEmpty(path) || path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                return path;
            return path + Path.DirectorySeparatorChar;
        }

        public static XmlElement getElement(XmlElement root, string name)
        {
            return getElement(root, name, false);
        }

        /// <summary>
        /// The first child element of that name; when there is none, a new one appended to root if
        /// create is set, else null.
        /// </summary>
        public static XmlElement getElement(XmlElement root, string name, bool create)
        {
            // Names compare by exact, case-sensitive match on the node's qualified name.
            foreach (XmlNode node in root.ChildNodes)
                if (node is XmlElement && node.Name.Equals(name))
                    return (XmlElement)node;
            if (!create)
                return null;
            return (XmlElement)root.AppendChild(root.OwnerDocument.CreateElement(name));
        }

        public static string getElementValue(XmlElement root, string name)
        {
            var e = getElement(root, name);
            return e == null ? null : e.InnerText;
        }

        public static string getFileVersion(string folder, string file)
        {
            try
            {
                // A file without version data gives "", as does a missing file or any other error.
                return FileVersionInfo.GetVersionInfo(addSeparator(folder) + file).FileVersion ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static bool isFileLocked(string fileName)
        {
            if (!File.Exists(fileName))
                return false;
            try
            {
                // The open asks for exclusive read-write access, so a file another process holds
                // open, or one this process may not write, counts as locked; a missing file counts
                // as unlocked.
                using (File.Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }

        public static string getTextFromFile(string fileName)
        {
            try
            {
                // Any read failure yields null rather than an empty string.
                return File.ReadAllText(fileName);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
