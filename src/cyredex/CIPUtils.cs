/*
 * Gives the library its shared helpers. Attribute reads never fail on missing data: a null element
 * or absent attribute reads as "", and the typed readers turn that into 0, 0.0 or false.
 * Card-number checking and masking rest on one regex. Messages to the user are logged through
 * EasyIntegrator.clientLog before a blocking message box titled with Proxy.EISERVER.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace cyredex
{
    /// <summary>
    /// Static helpers shared by the library: XML field access, parsing, masking of card numbers,
    /// paths, versions, processes and the messages shown to the user.
    /// </summary>
    static class CIPUtils
    {
        internal const string SECURE_MODE = "Secure Mode";
        /// <summary>
        /// A run of 13 to 19 digits, the length of a card number.
        /// </summary>
        private static readonly Regex suspectedAccount = new Regex(@"(?<!\d)\d{13,19}(?!\d)");

        internal static bool isBlank(string s)
        {
            // Whitespace-only counts as blank, so "  " is blank while " x " is not.
            return s == null || s.Trim().Length == 0;
        }

        internal static string getField(XmlElement elem, string name)
        {
            // The null check lets callers pass an element that was never found.
            if (elem == null || !elem.HasAttribute(name))
                return "";
            return elem.GetAttribute(name);
        }

        internal static int getIntField(XmlElement elem, string name)
        {
            return parseInt(getField(elem, name));
        }

        internal static bool getBoolField(XmlElement elem, string name)
        {
            return isTrue(getField(elem, name));
        }

        internal static double getDoubleField(XmlElement elem, string name)
        {
            double d;
            // NumberStyles.Any with the invariant culture accepts group separators and a leading
            // sign, so "1,234.50" reads 1234.5; anything unparsable, including "", reads 0.0.
            return double.TryParse(getField(elem, name), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0.0;
        }

        internal static int parseInt(string s)
        {
            return parseInt(s, 0);
        }

        internal static int parseInt(string s, int defaultValue)
        {
            int i;
            // Only a whole number in invariant form parses: "12" gives 12, while "12.0", "" or a
            // value beyond int range give defaultValue.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : defaultValue;
        }

        internal static bool isTrue(string s)
        {
            // Only the word true, in any case and with surrounding spaces, is true: " TRUE " is
            // true, "1" or "yes" are false.
            return !isBlank(s) && s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        internal static string booleanString(bool b)
        {
            // Lowercase, matching what isTrue reads back.
            return b ? "true" : "false";
        }

        internal static void setAttribute(XmlElement elem, string name, string value)
        {
            elem.SetAttribute(name, value);
        }

        internal static void setBooleanAttribute(XmlElement elem, string name, bool value)
        {
            elem.SetAttribute(name, booleanString(value));
        }

        /// <summary>
        /// The child element of that name; when there is none, a new one is appended to parent.
        /// </summary>
        internal static XmlElement getElement(XmlElement parent, string name)
        {
            foreach (XmlNode node in parent.ChildNodes)
                if (node is XmlElement && node.Name.Equals(name))
                    return (XmlElement)node;
            return (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
        }

        internal static XmlElement getElement(XmlElement parent, string name, bool create)
        {
            return getElement(parent, name);
        }

        internal static bool isASuspectedAccount(string s)
        {
            return s != null && suspectedAccount.IsMatch(s);
        }

        /// <summary>
        /// Masks every card number in s but its last four digits.
        /// </summary>
        internal static void smartMask(ref string s)
        {
            // Each match keeps its last four digits and turns the rest into stars:
            // "1234567890123456" becomes "************3456". The lookarounds keep a 20-digit run
            // from being partly matched, so it is left as is.
            s = suspectedAccount.Replace(s, m => new string('*', m.Length - 4) + m.Value.Substring(m.Length - 4));
        }

        internal static string maskAndTruncate(string s)
        {
            smartMask(ref s);
            return s;
        }

        internal static string sanitizePath(string path)
        {
            if (isBlank(path))
                return path;
            // Both the platform separator and a backslash count as a trailing separator, so a path
            // ending in a backslash is not given a second one.
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()) && !path.EndsWith("\\"))
                path += Path.DirectorySeparatorChar;
            return path;
        }

        internal static string padZeros(string s, int n)
        {
            // Null reads as ""; padZeros("42", 5) gives "00042", and a string already n long or
            // longer is unchanged.
            return (s ?? "").PadLeft(n, '0');
        }

        internal static string formatAsAmount(double d)
        {
            // Always two decimals with a dot: 5 gives "5.00".
            return d.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "5.2.1.0" reads "5.2.1 (0)": the release and, apart, its build.
        /// </summary>
        internal static string splitVersion(string v)
        {
            // v must not be null. Parts past the fourth are dropped: "5.2.1.0.7" reads "5.2.1
            // (0)", while "5.2" comes back unchanged.
            string[] parts = v.Split('.');
            if (parts.Length < 4)
                return v;
            return parts[0] + "." + parts[1] + "." + parts[2] + " (" + parts[3] + ")";
        }

        internal static Process processRunning(string name)
        {
            return cipupdater.AssCipserver.processRunning(name);
        }

        internal static string getRunningVersion(Process p, string name)
        {
            try
            {
                // MainModule can throw when the process has exited or is not accessible; that,
                // like a missing version, yields "".
                return p.MainModule.FileVersionInfo.FileVersion ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        internal static string getVersionOnFile(string path)
        {
            // Splits the path so Utilities.getFileVersion can rejoin folder and file; any failure
            // reads "".
            return cipupdater.Utilities.getFileVersion(Path.GetDirectoryName(path), Path.GetFileName(path));
        }

        internal static void showException(Exception e)
        {
            // Logging comes before the message box, which blocks until the user clicks OK.
            EasyIntegrator.clientLog.log(e);
            showMyMessage(e.Message);
        }

        internal static void showException(string message)
        {
            EasyIntegrator.clientLog.log("Exception: " + message);
            showMyMessage(message);
        }

        internal static void showMyMessage(string message)
        {
            MessageBox.Show(message, Proxy.EISERVER, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        internal static Icon getIcon()
        {
            return SystemIcons.Application;
        }

        /// <summary>
        /// The look that the library's dialogs share: a fixed window of the given size in the
        /// middle of the screen, titled with the server's name.
        /// </summary>
        internal static void setDialog(Form dialog, int width, int height)
        {
            dialog.Text = Proxy.EISERVER;
            dialog.Icon = getIcon();
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.StartPosition = FormStartPosition.CenterScreen;
            dialog.ShowInTaskbar = false;
            dialog.ClientSize = new Size(width, height);
        }

        /// <summary>
        /// The value as a BSTR; the caller frees it.
        /// </summary>
        internal static IntPtr getSecureName(string value)
        {
            return Marshal.StringToBSTR(value);
        }
    }
}
