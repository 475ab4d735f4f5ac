/*
 * Keeps library-side copies of five setup settings, which default to off and to
 * EasyIntegrator.cipPath until setFields reads the setup's Params element. Setters reach
 * easyIntegrator.proxy, so the proxy must exist before any is called. UserPath is the one setting
 * normalized on the way in.
 */
using System;
using System.Xml;

namespace cyredex
{
    /// <summary>
    /// Settings of the setup's Params that the library itself reads; like CommunicationFields,
    /// every public setter also pushes the value to the proxy, while setFields changes only the
    /// local copies.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class ConfigFields
    {
        /// <summary>
        /// These names are both the Params attribute names that setFields reads and the field names
        /// the setters push.
        /// </summary>
        internal const string ENCRYPTEDSWIPE = "EncryptedSwipe";
        internal const string USERPATH = "UserPath";
        internal const string USETIPS = "UseTips";
        internal const string USEFEES = "UseFees";
        internal const string USELEVEL2 = "UseLevel2";

        private EasyIntegrator easyIntegrator;
        private bool m_EncryptedSwipe = false;
        private string m_UserPath = EasyIntegrator.cipPath;
        private bool m_UseTips = false;
        private bool m_UseFees = false;
        private bool m_UseLevel2 = false;

        internal ConfigFields(EasyIntegrator easyIntegrator)
        {
            this.easyIntegrator = easyIntegrator;
        }

        public bool EncryptedSwipe
        {
            get { return m_EncryptedSwipe; }
            set
            {
                m_EncryptedSwipe = value;
                easyIntegrator.proxy.setBoolField(ENCRYPTEDSWIPE, value);
            }
        }

        /// <summary>
        /// The folder of the local server and of ProxyLocation.txt, ending with its separator.
        /// </summary>
        public string UserPath
        {
            get { return m_UserPath; }
            set
            {
                // The local copy is normalized while the proxy receives value as given, so "
                // C:\data " is stored as "C:\data\" here but sent with its spaces and no
                // separator.
                m_UserPath = pathOrDefault(value);
                easyIntegrator.proxy.setField(USERPATH, value);
            }
        }

        public bool UseTips
        {
            get { return m_UseTips; }
            set
            {
                m_UseTips = value;
                easyIntegrator.proxy.setBoolField(USETIPS, value);
            }
        }

        public bool UseFees
        {
            get { return m_UseFees; }
            set
            {
                m_UseFees = value;
                easyIntegrator.proxy.setBoolField(USEFEES, value);
            }
        }

        public bool UseLevel2
        {
            get { return m_UseLevel2; }
            set
            {
                m_UseLevel2 = value;
                easyIntegrator.proxy.setBoolField(USELEVEL2, value);
            }
        }

        private static string pathOrDefault(string path)
        {
            // Trimming comes before sanitizePath so a path with trailing spaces still ends in a
            // separator; blank or null input gives cipPath.
            return CIPUtils.isBlank(path) ? EasyIntegrator.cipPath : CIPUtils.sanitizePath(path.Trim());
        }

        internal void setFields(XmlElement elemParams)
        {
            // If a read throws, settings already assigned keep their new values and the rest keep
            // their old ones.
            try
            {
                // An absent attribute reads false, so a setup that omits a flag turns it off
                // rather than keeping its earlier value.
                m_EncryptedSwipe = CIPUtils.getBoolField(elemParams, ENCRYPTEDSWIPE);
                m_UserPath = pathOrDefault(CIPUtils.getField(elemParams, USERPATH));
                m_UseTips = CIPUtils.getBoolField(elemParams, USETIPS);
                m_UseFees = CIPUtils.getBoolField(elemParams, USEFEES);
                m_UseLevel2 = CIPUtils.getBoolField(elemParams, USELEVEL2);
            }
            catch (Exception) { }
        }
    }
}
