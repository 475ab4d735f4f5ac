/*
 * EasyIntegrator holds the field groups that a caller fills before a command and reads after it,
 * and sends every command through one Proxy. Most payment methods call transaction(). It writes
 * the transaction, FSA and form fields into the proxy's request, sends the command by name and
 * parses the XML reply into the results, reports, transaction and form fields. After that it
 * clears sensitive transaction data and records the time. Failures come back as a false
 * ResultStatus with a message, or are shown through CIPUtils.showException with a false or empty
 * return, so callers check return values rather than catch. The proxy's request and result
 * documents are reused by every call, and the log and last-transaction time are static and shared
 * by all instances.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Xml;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace cyredex
{
    /// <summary>
    /// ClassInterfaceType.None generates no class interface, so COM clients reach this object
    /// through IEasyIntegrator; the Guid fixes its class id.
    /// </summary>
    [
    ClassInterface(ClassInterfaceType.None),
    Guid("ED98334A-39D7-4baf-B5C6-35DF31F72377"),
    ]
    public sealed class EasyIntegrator : IEasyIntegrator
    {
        /// <summary>
        /// Stays null until Clear sets it to "DEFAULT".
        /// </summary>
        internal string Profile = null;
        EIVersion eiVersion = new EIVersion();
        CertificateFields m_certificateFields;
        ReportsFields m_reportsFields;
        CloseBatchFields m_closeBatchFields;
        MultiTrans m_multiTrans;
        Utilities m_utilities;
        Customer m_customer;
        bool usingSecureScreen = false;
        Color m_SecureScreenBackground = SystemColors.Control;
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Color SecureScreenBackground
        {
            get { return m_SecureScreenBackground; }
            set { m_SecureScreenBackground = value; }
        }
        Color m_SecureScreenButtons = SystemColors.ButtonFace;
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Color SecureScreenButtons
        {
            get { return m_SecureScreenButtons; }
            set { m_SecureScreenButtons = value; }
        }
        /// <summary>
        /// Static, so all instances write to one log; each constructor passes itself to it through
        /// setEI.
        /// </summary>
        internal static Log clientLog = new Log();
        /// <summary>
        /// Static and shared across instances; DateTime(0) stands for no transaction yet, and
        /// transaction() overwrites it after every attempt, including failed ones.
        /// </summary>
        private static DateTime lastTransaction = new DateTime(0);
        CanadaEMV canadaEMV;
        /// <summary>
        /// Returns false while configFields is unset, otherwise the configuration's EncryptedSwipe
        /// flag.
        /// </summary>
        internal bool isSwipeEncrypted
        {
            get
            {
                if (configFields == null) return false;
                return configFields.EncryptedSwipe;
            }
        }

        /// <summary>
        /// Built once when the type is initialised, e.g. "C:\MivoNo\EIServer\" when the system
        /// directory is on C:.
        /// </summary>
        internal static string cipPath = systemDrive() + "MivoNo\\EIServer\\";
        /// <summary>
        /// Path.GetPathRoot of a system directory such as "C:\Windows\system32" gives "C:\"; any
        /// exception falls back to "C:\".
        /// </summary>
        internal static string systemDrive() { try { return Path.GetPathRoot(Environment.SystemDirectory); } catch { return @"C:\"; } }
        static string m_Version;
        /// <summary>
        /// Static, so every new instance overwrites it with its own GetVersion(true) string, which
        /// includes the running mode.
        /// </summary>
        internal static string ProxyVersion
        {
            get { return m_Version; }
            set { m_Version = value; }
        }
        ResultsFields m_resultsFields;
        public ResultsFields resultsFields
        {
            get { return m_resultsFields; }
            set { m_resultsFields = value; }
        }
        /// <summary>
        /// A second ResultsFields that Clear resets along with resultsFields; the reply parsing
        /// here fills only resultsFields.
        /// </summary>
        ResultsFields m_resultsFeeFields;
        public ResultsFields resultsFeeFields
        {
            get { return m_resultsFeeFields; }
            set { m_resultsFeeFields = value; }
        }
        TransFields m_transFields;
        public TransFields transFields
        {
            get { return m_transFields; }
            set { m_transFields = value; }
        }
        public FSATransFields fsaTransFields { get; set; }
        public FormFields formFields { get; set; }
        CommunicationFields m_communicationFields;
        public CommunicationFields communicationFields
        {
            get { return m_communicationFields; }
            set { m_communicationFields = value; }
        }
        Proxy m_Proxy;
        internal Proxy proxy
        {
            get { return m_Proxy; }
            set { m_Proxy = value; }
        }
        ConfigFields m_configFields;
        public ConfigFields configFields
        {
            get { return m_configFields; }
            set { m_configFields = value; }
        }
        public CertificateFields certificateFields
        {
            get { return m_certificateFields; }
            set { m_certificateFields = value; }
        }
        public ReportsFields reportsFields
        {
            get { return m_reportsFields; }
            set { m_reportsFields = value; }
        }
        public CloseBatchFields closeBatchFields
        {
            get { return m_closeBatchFields; }
            set { m_closeBatchFields = value; }
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public MultiTrans multiTrans
        {
            get { return m_multiTrans; }
            set { m_multiTrans = value; }
        }
        public Utilities utilities
        {
            get { return m_utilities; }
            set { m_utilities = value; }
        }
        public Customer customer
        {
            get { return m_customer; }
            set { m_customer = value; }
        }
        Exception multipleParameters = new Exception("Conflicting transaction parameters.");
        #region Report Variables
        internal XmlDocument docParams = null;
        internal bool ReportTransactions()
        {
            resultsFields.ResultStatus = false;
            return false;
        }
        internal bool ReportOpenBatch()
        {
            resultsFields.ResultStatus = false;
            return false;
        }
        #endregion

        /// <summary>
        /// The proxy is created first, and every field group except closeBatchFields and formFields
        /// is given this instance so that it can reach the proxy and the other groups.
        /// </summary>
        public EasyIntegrator()
        {
            proxy = new Proxy(this);
            resultsFields = new ResultsFields(this);
            resultsFeeFields = new ResultsFields(this);
            transFields = new TransFields(this);
            fsaTransFields = new FSATransFields(this);
            communicationFields = new CommunicationFields(this);
            configFields = new ConfigFields(this);
            certificateFields = new CertificateFields(this);
            reportsFields = new ReportsFields(this);
            closeBatchFields = new CloseBatchFields();
            multiTrans = new MultiTrans(this);
            customer = new Customer(this);
            formFields = new FormFields();
            utilities = new Utilities(this);
            ProxyVersion = EIVersion.GetVersion(true);
            // canada initialization
            canadaEMV = new CanadaEMV(this);
            // Each construction passes the newest instance to the shared static log.
            clientLog.setEI(this);
        }
        ~EasyIntegrator()
        {
        }

#region New Protocol
        /// <summary>
        /// Normalises caller input to XML with a Document root. Blank input gives
        /// "&lt;Document/&gt;". A Devices root is wrapped, so "&lt;Devices/&gt;" becomes
        /// "&lt;Document&gt;&lt;Devices /&gt;&lt;/Document&gt;". Any other root gives an empty
        /// Document, and so does text that fails to parse or null (Trim throws). A Document root is
        /// returned trimmed and otherwise unchanged.
        /// </summary>
        private string validateXml(string s)
        {
            try
            {
                s = s.Trim();
                if (string.IsNullOrEmpty(s))
                    return "<Document/>";
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(s);
                string root = doc.DocumentElement.Name;
                if (root.Equals("Devices"))
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml("<Document/>");
                    XmlNode xmlNode = xDoc.ImportNode(doc.DocumentElement, true);
                    xDoc.DocumentElement.AppendChild(xmlNode);
                    s = xDoc.InnerXml;
                    return s;
                }
                if (!root.Equals("Document") && !root.Equals("Devices"))
                    return "<Document />";
                return s;
            }
            catch
            {
                return "<Document />";
            }
        }
        /// <summary>
        /// Sends the Setup command and returns the server reply; on any failure an empty string is
        /// returned, as SetDevices does.
        /// </summary>
        public string Setup(string xmlParams)
        {
            try
            {
                // After validateXml the text always parses, so LoadXml below gets a Document root
                // whatever the caller passed.
                xmlParams = validateXml(xmlParams);
                proxy.docRequest.LoadXml(xmlParams);
                string r = proxy.sendCommand("Setup");
                // Only Setup waits one second after the reply and then nulls the proxy's socket
                // client before returning.
                Thread.Sleep(1000);
                proxy.socketClient = null;
                return r;
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Any exception from the proxy is shown through CIPUtils.showException and reported as
        /// false.
        /// </summary>
        public bool LoadSetup(string xmlParams)
        {
            try
            {
                return proxy.LoadSetup(xmlParams);
            }
            catch (Exception e)
            {
                CIPUtils.showException(e);
                return false;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LoadDevices(string xmlParams)
        {
            try
            {
                return proxy.LoadDevices(xmlParams);
            }
            catch (Exception e)
            {
                CIPUtils.showException(e);
                return false;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string SetDevices(string xmlParams)
        {
            try
            {
                // Unlike Setup, only empty input is replaced; any other text goes to LoadXml as
                // given, and a parse failure lands in the catch and returns "".
                if (string.IsNullOrEmpty(xmlParams))
                    xmlParams = "<Document/>";
                proxy.docRequest.LoadXml(xmlParams);
                string r = proxy.sendCommand("SetDevices");
                return r;
            }
            catch (Exception e)
            {
                CIPUtils.showException(e);
                return "";
            }
        }
        /// <summary>
        /// Resets the transaction, result, fee-result, close-batch, report, multi-transaction and
        /// customer groups. The FSA, form, communication, config and certificate groups keep their
        /// values.
        /// </summary>
        public void Clear()
        {
            try
            {
                transFields.Clear();
                resultsFields.Clear();
                resultsFeeFields.Clear();
                closeBatchFields.Clear();
                reportsFields.Clear();
                multiTrans.Clear();
                customer.Clear();
                Profile = "DEFAULT";
            }
            catch (Exception e)
            {
                CIPUtils.showException(e);
            }
        }
        /// <summary>
        /// Fills closeBatchFields from a CloseBatch reply; a reply that does not parse is rethrown
        /// with the raw reply as its message, and closeBatch turns that into ResultMessage.
        /// </summary>
        private void populateClosebatchFields(string xml)
        {
            try
            {
                closeBatchFields.Clear();
                try
                {
                    proxy.docResults.LoadXml(xml);
                }
                catch (Exception)
                {
                    throw new Exception(xml);
                }
                closeBatchFields.setResults(proxy.docResults);
                resultsFields.setResults(proxy.docResults);
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Errors never leave this method: the results are cleared first, so a failed reply leaves
        /// no stale values, and ResultStatus is false with the error text as ResultMessage.
        /// includeAmount is passed on to transFields.setResults.
        /// </summary>
        internal void populateResultsFields(string xml, bool includeAmount)
        {
            try
            {
                resultsFields.Clear();
                // An empty reply is the usual sign that the send reached no server, so it gets a
                // readable message instead of a parse error.
                if (CIPUtils.isBlank(xml))
                    throw new Exception("No Reply. Possibly unable to connect to MivoNoEIServer");
                try
                {
                    proxy.docResults.LoadXml(xml);
                }
                catch (Exception)
                {
                    // The raw reply becomes the message, so ResultMessage shows exactly what the
                    // server sent.
                    throw new Exception(xml);
                }
                // The same parsed document feeds the results, report, transaction and form fields
                // in turn.
                resultsFields.setResults(proxy.docResults);
                reportsFields.setResults(proxy.docResults);
                transFields.setResults(proxy.docResults, includeAmount);
                formFields.SetResults(proxy.docResults);
            }
            catch (Exception e)
            {
                resultsFields.ResultMessage = e.Message;
                resultsFields.ResultStatus = false;
            }
        }
        /// <summary>
        /// Shared path for every payment command; trans is both written into the request and used
        /// as the command name sent to the server.
        /// </summary>
        private bool transaction(string trans)
        {
            try
            {
                // Clearing first means that a failure before the reply arrives leaves ResultStatus
                // as set by the catch, not by the previous command.
                resultsFields.Clear();
                // The customer reference and payment id go into the request together with the
                // transaction fields.
                proxy.transFieldsToXml(this, customer.CustomerRef, customer.PaymentID, trans);
                // FSA amounts and form fields are appended to the same request after the
                // transaction fields, so one command carries all three.
                proxy.fsaFieldsToXml();
                proxy.formFieldsToXml();
                string r = proxy.sendCommand(trans);
                populateResultsFields(r, true);
                clientLog.log("Transaction Result: " + resultsFields.ResultStatus);
                return resultsFields.ResultStatus;
            }
            catch (Exception e)
            {
                resultsFields.ResultMessage = e.Message;
                resultsFields.ResultStatus = false;
                clientLog.log("Transaction Result: " + false);
                return false;
            }
            finally
            {
                // Runs on success and on failure alike, so sensitive transaction data is cleared
                // and the time recorded even when sending throws.
                transFields.clearSensitiveInfo();
                lastTransaction = DateTime.Now;
            }
        }
        /// <summary>
        /// Sends CloseBatch with the transaction fields but an empty command name in the request.
        /// </summary>
        private bool closeBatch()
        {
            try
            {
                closeBatchFields.Clear();
                proxy.transFieldsToXml(this, customer.CustomerRef, customer.PaymentID, "");
                string r = proxy.sendCommand("CloseBatch");
                // This call fills closeBatchFields and resultsFields; the next call clears
                // resultsFields and fills it again from the same reply, together with the reports
                // and transaction fields (amounts excluded).
                this.populateClosebatchFields(r);
                populateResultsFields(r, false);
                return resultsFields.ResultStatus;
            }
            catch (Exception e)
            {
                // Only closeBatch clears the proxy on failure; a malformed reply reaches here
                // through populateClosebatchFields with the raw reply as the message.
                proxy.clear();
                resultsFields.ResultMessage = e.Message;
                resultsFields.ResultStatus = false;
                return false;
            }
        }
        /// <summary>
        /// The text travels in transFields, with an empty customer reference and payment id.
        /// </summary>
        public bool DisplayText(string text)
        {
            try
            {
                transFields.text = text;
                proxy.transFieldsToXml(this, "", "", "DisplayText");
                string r = proxy.sendCommand("DisplayText", false, true);
                populateResultsFields(r, false);
                return resultsFields.ResultStatus;
            }
            catch (Exception e)
            {
                CIPUtils.showException(e);
                return false;
            }
        }
        /// <summary>
        /// Returns nothing; the outcome is only in resultsFields, for example through IsApproved.
        /// </summary>
        public void ResetPinpad()
        {
            try
            {
                // These device commands do not write transaction fields; the request is prepared
                // by proxy.includeSetup alone.
                proxy.includeSetup();
                string r = proxy.sendCommand("ResetPinpad");
                populateResultsFields(r, false);
            }
            catch (Exception e)
            {
                CIPUtils.showException(e);
            }
        }
        public bool requestSignature()
        {
            try
            {
                proxy.includeSetup();
                string r = proxy.sendCommand("RequestSignature");
                populateResultsFields(r, false);
                return resultsFields.ResultStatus;
            }
            catch(Exception e)
            {
                CIPUtils.showException(e);
                return false;
            }
        }
        public bool PinpadLoaded()
        {
            try
            {
                proxy.includeSetup();
                string r = proxy.sendCommand("PinpadLoaded");
                populateResultsFields(r, false);
                return resultsFields.ResultStatus;
            }
            catch (Exception e)
            {
                CIPUtils.showException(e);
                return false;
            }
        }
#endregion

        /// <summary>
        /// Each payment wrapper below passes its command name to transaction() and returns its
        /// ResultStatus.
        /// </summary>
        public bool ACHSale()
        {
            return transaction("ACHSale");
        }
        public bool ACHReturn()
        {
            return transaction("ACHReturn");
        }
        /// <summary>
        /// Goes through transaction(), so formFields is written into the request and read back from
        /// the reply; the clicked button arrives in formFields.Result.
        /// </summary>
        public bool ShowForm()
        {
            return transaction("ShowForm");
        }
        /// <summary>
        /// Returns the EIVersion field of the reply's root; if the reply does not parse, the raw
        /// reply comes back through the rethrown exception's message.
        /// </summary>
        private string getVersion(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.LoadXml(xml);
                }
                catch (Exception)
                {
                    throw new Exception(xml);
                }
                XmlElement el = doc.DocumentElement;
                return CIPUtils.getField(el, "EIVersion");
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Asks the server for its version on every read, unlike ProxyVersion, which is local; a
        /// send error is returned as the string itself rather than thrown.
        /// </summary>
        public string Version
        {
            get
            {
                try
                {
                    string r = proxy.sendCommand("EIVersion");
                    return getVersion(r);
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            }
        }
        public bool CreditSaveCard()
        {
            return transaction("CreditSaveCard");
        }
        public bool CreditSale()
        {
            return transaction("CreditSale");
        }
        public bool CreditAddTip()
        {
            return transaction("CreditAddTip");
        }
        public bool DebitSale()
        {
            return transaction("DebitSale");
        }
        public bool DebitReturn()
        {
            return transaction("CreditReturn");
        }
        public bool CreditReturn()
        {
            return transaction("CreditReturn");
        }
        public bool CreditForce()
        {
            return transaction("CreditForce");
        }
        public bool CreditAuth()
        {
            return transaction("CreditAuth");
        }
        public bool GenericVoid()
        {
            return transaction("Void");
        }
        public bool GiftAddValue()
        {
            return transaction("GiftAddValue");
        }
        public bool GiftRedeem()
        {
            return transaction("GiftRedeem");
        }
        public bool GiftRedeemMax()
        {
            return transaction("GiftRedeemMax");
        }
        public bool GiftBalance()
        {
            return transaction("GiftBalance");
        }
        /// <summary>
        /// Unlike the payment wrappers, this goes through closeBatch(), which also fills
        /// closeBatchFields.
        /// </summary>
        public bool CloseBatch()
        {
            return closeBatch();
        }
        /// <summary>
        /// Unlike the other device commands, this calls sendCommand with a single false flag.
        /// </summary>
        public bool AccountActive()
        {
            try
            {
                proxy.includeSetup();
                string r = proxy.sendCommand("AccountActive", false);
                populateResultsFields(r, false);
                return resultsFields.ResultStatus;
            }
            catch (Exception e)
            {
                CIPUtils.showException(e);
                return false;
            }
        }
        /// <summary>
        /// Reports the status of the last command without contacting the server.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsApproved()
        {
            return resultsFields.ResultStatus;
        }

        /// <summary>
        /// Passes the proxy's answer straight through, with no catch here.
        /// </summary>
        internal bool StopEIServer()
        {
            return proxy.stopEIServer();
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool LoadProfile(string ws)
        {
            return true;
        }
    }
}
