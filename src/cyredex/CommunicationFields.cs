/*
 * Keeps connection and login settings in backing fields and mirrors them into
 * easyIntegrator.proxy. Every public or internal property setter that has a key constant stores
 * the value locally, then calls proxy.setField, setIntField or setBoolField under that key. Clear
 * and setFields write only the backing fields, so values they reset or load reach the proxy only
 * when a property is later set. The key constants serve both as proxy field names and as the names
 * setFields reads from XML, so changing one renames both sides. Every setter dereferences
 * easyIntegrator, so none may run before the constructor has stored it.
 */
using System;
using System.Xml;
using System.Runtime.InteropServices;

using BRITETECUtils = cyredex.CIPUtils;

namespace cyredex
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class CommunicationFields: ICommunicationFields
    {
        /// <summary>
        /// m_ServerID, m_MachineNameIP and m_Port have no initializer; their defaults ("",
        /// "localhost", 9010) come only from Clear, which the constructor calls.
        /// </summary>
        private string m_ServerID;
        private string m_MachineNameIP;
        private int m_Port;
        private EasyIntegrator easyIntegrator = null;
        /// <summary>
        /// Static initializers run before any instance exists, so TIME_TO_WAIT and EI_PORT,
        /// declared further down, already hold 90000 and 8000 when this line runs.
        /// </summary>
        private int m_TimeToWait = TIME_TO_WAIT;
        private int m_EiPort = EI_PORT;
        private int m_EmvPort = 10000;
        private string m_UserName = "";
        private string m_UserPassword = "";
        private bool m_InTestMode = false;
        private bool m_IsMultiLocation = false;
        private string m_MultiLocationUserName = "";
        private string m_MultiLocationPassword = "";
        private string m_GiftServer = "";
        private string m_GiftServerPassword = "";
        private string m_GiftTestPrimaryURL = GIFT_TEST_PRIMARY_URL;
        private string m_GiftTestSecondaryURL = "";

        /// <summary>
        /// Clear and setFields never touch the two fail-over flags, so these flags keep their
        /// values across resets and reloads.
        /// </summary>
        private bool m_giftFailOver = false;
        private bool m_failOver = false;

        /// <summary>
        /// Clear runs before easyIntegrator is stored. That order works because Clear writes
        /// backing fields only and never calls the proxy.
        /// </summary>
        internal CommunicationFields(EasyIntegrator easyIntegrator)
        {
            Clear();
            this.easyIntegrator = easyIntegrator;
        }

        public string ServerID
        {
            get { return m_ServerID; }
            set
            {
                m_ServerID = value;
                easyIntegrator.proxy.setField(SERVERID, value);
            }
        }

        public string MachineNameIP
        {
            get { return m_MachineNameIP; }
            set
            {
                m_MachineNameIP = value;
                easyIntegrator.proxy.setField(MACHINENAMEIP, value);
            }
        }

        public int Port
        {
            get { return m_Port; }
            set
            {
                m_Port = value;
                easyIntegrator.proxy.setIntField(PORT, value);
            }
        }

        public int TimeToWait
        {
            get { return m_TimeToWait; }
            set
            {
                m_TimeToWait = value;
                easyIntegrator.proxy.setIntField(TIMETOWAIT, value);
            }
        }

        internal int EiPort
        {
            get
            {
                // Stored values below 500 count as unset: a stored 0 or 80 reads back as EI_PORT
                // (8000), while 8500 reads back unchanged. The setter still forwards the raw value
                // to the proxy.
                if (m_EiPort < 500)
                    return EI_PORT;
                else
                    return m_EiPort;
            }
            set
            {
                m_EiPort = value;
                easyIntegrator.proxy.setIntField(EIPORT, value);
            }
        }

        internal int EmvPort
        {
            get { return m_EmvPort; }
            set
            {
                m_EmvPort = value;
                easyIntegrator.proxy.setIntField(EMVPORT, value);
            }
        }

        public string UserName
        {
            get { return m_UserName; }
            set
            {
                m_UserName = value;
                easyIntegrator.proxy.setField(USERNAME, value);
            }
        }

        public string UserPassword
        {
            get { return m_UserPassword; }
            set
            {
                // getSecureName returns an unmanaged BSTR. PtrToStringBSTR copies it into a
                // managed string, which is stored and then sent under the PASSWORD key. The BSTR
                // is freed only after that, because freeing it before the copy would read released
                // memory.
                IntPtr str1 = BRITETECUtils.getSecureName(value);
                m_UserPassword = Marshal.PtrToStringBSTR(str1);
                easyIntegrator.proxy.setField(PASSWORD, m_UserPassword);
                Marshal.FreeBSTR(str1);
            }
        }

        internal bool InTestMode
        {
            get { return m_InTestMode; }
            set
            {
                m_InTestMode = value;
                easyIntegrator.proxy.setBoolField(INTESTMODE, value);
            }
        }

        internal bool IsMultiLocation
        {
            get { return m_IsMultiLocation; }
            set
            {
                m_IsMultiLocation = value;
                easyIntegrator.proxy.setBoolField(ISMULTILOCATION, value);
            }
        }

        internal string MultiLocationUserName
        {
            get { return m_MultiLocationUserName; }
            set
            {
                m_MultiLocationUserName = value;
                easyIntegrator.proxy.setField(MULTILOCUSERNAME, value);
            }
        }

        internal string MultiLocationPassword 
        {
            get { return m_MultiLocationPassword; }
            set
            {
                m_MultiLocationPassword = value;
                easyIntegrator.proxy.setField(MULTILOCPASSWORD, value);
            }
        }

        internal string GiftServer
        {
            get { return m_GiftServer; }
            set
            {
                m_GiftServer = value;
                easyIntegrator.proxy.setField(GIFTSERVER, value);
            }
        }

        internal string GiftServerPassword
        {
            get { return m_GiftServerPassword; }
            set
            {
                m_GiftServerPassword = value;
                easyIntegrator.proxy.setField(GIFTSERVERPASSWORD, value);
            }
        }

        internal string GiftTestPrimaryURL
        {
            get { return m_GiftTestPrimaryURL; }
            set
            {
                m_GiftTestPrimaryURL = value;
                easyIntegrator.proxy.setField(GIFTTESTPRIMARYURL, value);
            }
        }

        internal string GiftTestSecondaryURL
        {
            get { return m_GiftTestSecondaryURL; }
            set
            {
                m_GiftTestSecondaryURL = value;
                easyIntegrator.proxy.setField(GIFTTESTSECONDARYURL, value);
            }
        }

        /// <summary>
        /// Unlike the other properties, these two setters do not call the proxy, so the values stay
        /// local to this object.
        /// </summary>
        private bool giftFailOver
        {
            get { return m_giftFailOver; }
            set { m_giftFailOver = value; }
        }

        internal bool failOver
        {
            get { return m_failOver; }
            set { m_failOver = value; }
        }

        internal void setServerID(XmlElement elem)
        {
            // Writes ServerID as the SERVERID attribute with an empty namespace URI, replacing any
            // existing value of that attribute.
            elem.SetAttribute(SERVERID, "", ServerID);
        }

        internal String mode()
        {
            // Shorthand for the non-gift case of mode(bool).
            return mode(false);
        }

        internal String mode(bool isGift)
        {
            return "";
        }

        public void Clear()
        {
            // Restores the defaults: localhost on port 9010, TIME_TO_WAIT, EI_PORT, EMV port 10000
            // and the gift test URL constant. All flags become false and the other strings become
            // empty.
            m_ServerID = "";
            m_MachineNameIP = "localhost";
            m_Port = 9010;
            m_TimeToWait = TIME_TO_WAIT;
            m_EiPort = EI_PORT;
            m_UserName = "";
            m_UserPassword = "";

            m_GiftServer = "";
            m_GiftServerPassword = "";
            m_GiftTestPrimaryURL = GIFT_TEST_PRIMARY_URL;
            m_GiftTestSecondaryURL = "";

            m_InTestMode = false;
            m_IsMultiLocation = false;
            m_MultiLocationUserName = m_MultiLocationPassword = "";
            m_EmvPort = 10000;
        }

        static XmlElement elemSetup = null;

        /// <summary>
        /// These names are shared by the proxy setters and by setFields. Password values go out and
        /// come back in under PASSWORD ("Password").
        /// </summary>
        internal static string MACHINENAMEIP = "MachineNameIP";
        internal static string PORT = "Port";
        internal static string SERVERID = "ServerID";
        internal static string TIMETOWAIT = "TimeToWait";
        internal static string USERNAME = "UserName";
        internal static string USERPASSWORD = "UserPassword";
        internal static string EIPORT = "EiPort";
        internal static string EMVPORT = "EMVPort";
        internal static string PASSWORD = "Password";
        internal static string GIFTSERVER = "GiftServer";
        internal static string GIFTSERVERPASSWORD = "GiftServerPassword";
        internal static string GIFTTESTPRIMARYURL = "GiftTestPrimaryURL";
        internal static string GIFTTESTSECONDARYURL = "GiftTestSecondaryURL";
        internal static string INTESTMODE = "InTestMode";
        internal static string ISMULTILOCATION = "IsMultiLocation";
        internal static string MULTILOCUSERNAME = "MultiLocUserName";
        internal static string MULTILOCPASSWORD = "MultiLocPassword";

        private static string GIFT_TEST_PRIMARY_URL = "www.gifttest.example";
        /// <summary>
        /// TIME_TO_WAIT is the reset value for TimeToWait. EI_PORT is both the reset value for
        /// EiPort and the fallback that its getter returns for stored values under 500.
        /// </summary>
        internal static int TIME_TO_WAIT = 90000;
        internal static int EI_PORT = 8000;

        internal void setFields(XmlElement elemParams)
        {
            // The empty catch keeps whatever was assigned before a failing read. For example, if
            // the EIPORT read throws, MachineNameIP through UserName hold the new XML values,
            // while EiPort and every field after it keep their previous ones.
            try
            {
                m_MachineNameIP = BRITETECUtils.getField(elemParams, MACHINENAMEIP);
                m_Port = BRITETECUtils.getIntField(elemParams, PORT);
                m_ServerID = BRITETECUtils.getField(elemParams, SERVERID);
                m_TimeToWait = BRITETECUtils.getIntField(elemParams, TIMETOWAIT);
                m_UserName = BRITETECUtils.getField(elemParams, USERNAME);
                m_EiPort = BRITETECUtils.getIntField(elemParams, EIPORT);
                m_EmvPort = BRITETECUtils.getIntField(elemParams, EMVPORT);
                m_UserPassword = BRITETECUtils.getField(elemParams, PASSWORD);

                m_GiftServer = BRITETECUtils.getField(elemParams, GIFTSERVER);
                m_GiftServerPassword = BRITETECUtils.getField(elemParams, GIFTSERVERPASSWORD);
                m_GiftTestPrimaryURL = BRITETECUtils.getField(elemParams, GIFTTESTPRIMARYURL);
                m_GiftTestSecondaryURL = BRITETECUtils.getField(elemParams, GIFTTESTSECONDARYURL);

                m_InTestMode = BRITETECUtils.getBoolField(elemParams, INTESTMODE);
                m_IsMultiLocation = BRITETECUtils.getBoolField(elemParams, ISMULTILOCATION);
                m_MultiLocationUserName = BRITETECUtils.getField(elemParams, MULTILOCUSERNAME);
                m_MultiLocationPassword = BRITETECUtils.getField(elemParams, MULTILOCPASSWORD);
            }
            catch (Exception) { }
        }
    }
}
