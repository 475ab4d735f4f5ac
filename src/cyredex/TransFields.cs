/*
 * Holds the field values of one transaction request, exposed to COM only through ITransFields
 * because no class interface is generated. Each instance is built with an EasyIntegrator, whose
 * configuration and customer security fields are read when a request is built. setFields writes
 * the values as attributes of a TransFields element under a request document's root. setResults
 * reads the total, and the approval number for a CreditForce, back from a result document.
 * clearSensitiveInfo then blanks card, check, address and reference data, while Clear resets most
 * fields for a new transaction.
 */
using System;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;
namespace cyredex
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class TransFields : ITransFields   { 
        /// <summary>
        /// Supplies configFields.EncryptedSwipe and customer.securityFields to setFields; it is set
        /// once by the constructor.
        /// </summary>
        readonly EasyIntegrator _easyIntegrator = null;
        string m_acct = "";
        string m_AccountData = "";
        string m_Cashier = "";
        string m_ApprovalNumber = "";
        string m_TransactionReference = "";
        string m_AccountExpirationDate = "";
        string m_BillingStreetAddress = "";
        string m_BillingZip = "";
        string m_CVVNumber = "";
        string m_PinPadNumber = "";
        string m_PinpadBlock = "";
        string m_SMID = "";
        internal bool isSwipe = false;
        internal bool wasSwipeEncrypted = false;
        internal bool isPreAuth = false;
        /// <summary>
        /// originalAmount and AmountPreviouslyApproved are zeroed by Clear but not written by
        /// setFields.
        /// </summary>
        internal double originalAmount;
        internal double AmountPreviouslyApproved;
        string m_DUKPT = "";
        string m_UniqueTransRef = "";

        internal string acct
        { get { return m_acct; } }
        public string AccountData
        {
            get { return m_AccountData; }
            set { m_AccountData= value; }
        }
        public double AmountTotal { get; set; }
        public string Cashier
        {
            get {  return m_Cashier; }
            set { m_Cashier = value; }
        }
        public string ApprovalNumber
        {
            get { return m_ApprovalNumber; }
            set { m_ApprovalNumber = value; }
        }
        public string TransactionReference
        {
            get { return m_TransactionReference; }
            set { m_TransactionReference = value; }
        }
        public string AccountExpirationDate
        {
            get { return m_AccountExpirationDate; }
            set { m_AccountExpirationDate = value; }
        }
        public string BillingStreetAddress
        {
            get { return m_BillingStreetAddress; }
            set { m_BillingStreetAddress = value; }
        }
        public string BillingZip
        {
            get { return m_BillingZip; }
            set { m_BillingZip = value; }
        }
        public string CVVNumber
        {
            get { return m_CVVNumber; }
            set { m_CVVNumber = value; }
        }
        public string PinPadNumber
        {
            get { return m_PinPadNumber; }
            set { m_PinPadNumber = value; }
        }
        public string PinpadBlock {
            get { return m_PinpadBlock; }
            set { m_PinpadBlock = value; }
        }
        public string SMID
        {
            get { return m_SMID; }
            set { m_SMID = value; }
        }
        internal string DUKPT
        {
            get { return m_DUKPT; }
            set { m_DUKPT = value; }
        }
        public string UniqueTransRef
        {
            get { return m_UniqueTransRef; }
            set { m_UniqueTransRef = value; }
        }
        string m_ACHFormat = "";
        /// <summary>
        /// Set by callers; setResults and clearSensitiveInfo compare it with CreditForce, and Clear
        /// empties it.
        /// </summary>
        internal string TransType;
        public double CashBack { get; set; }
        public double AmountTip { get; set; }
        public double AmountFee { get; set; }
        internal string Routing;
        internal string DriversLicense;
        internal string DriversLicenseState;
        internal string ACHType;
        internal string CheckNumber;
        public string Level2CustomerCode { get; set; }
        public string Level2OrderNumber { get; set; }
        public double Level2Tax { get; set; }
        public string PartnerSoftwareName { get; set; }
        public string PartnerSoftwareVersion { get; set; }
        internal string BillingName;
        public string ACHFormat
        {
            get { return m_ACHFormat; }
            set { m_ACHFormat = value; }
        }
        internal string Phone;
        internal string text
        {
            get { return m_text; }
            set { m_text = value; }
        }
        internal string fileName
        {
            get { return m_fileName; }
            set { m_fileName = value; }
        }
        internal string fromDate
        {
            get { return m_fromDate; }
            set { m_fromDate = value; }
        }
        internal string toDate
        {
            get { return m_toDate; }
            set { m_toDate = value; }
        }
        internal int signatureReduction
        {
            get { return m_signatureReduction; }
            set { m_signatureReduction = value; }
        }
        internal string ReportName { get; set; }
        internal string Format { get; set; }
        /// <summary>
        /// Backing fields for text, fileName, fromDate and toDate; Clear resets text but leaves the
        /// other three.
        /// </summary>
        internal string m_text = "", m_fileName = "", m_fromDate = "", m_toDate = "";
        /// <summary>
        /// Default 60, written as the SignatureReduction attribute; Clear does not reset it.
        /// </summary>
        internal int m_signatureReduction = 60;
        /// <summary>
        /// Amounts are zeroed here and again inside Clear, which also empties the string fields.
        /// </summary>
        internal TransFields(EasyIntegrator easyIntegrator)
        {
            AmountTotal = 0;
            CashBack = 0;
            AmountTip = 0;
            AmountFee = 0;
            _easyIntegrator = easyIntegrator;
            Clear();
        }

        /// <summary>
        /// Chained assignments set each listed member to an empty string or zero and turn isPreAuth
        /// off. Members not named keep their values: ACHFormat, ACHType, CheckNumber,
        /// DriversLicenseState, fileName, fromDate, toDate, ReportName, Format, signatureReduction,
        /// isSwipe and wasSwipeEncrypted.
        /// </summary>
        public void Clear()
        {
            PartnerSoftwareName = PartnerSoftwareVersion = text = Phone = DriversLicense = Routing = UniqueTransRef = PinPadNumber = SMID = DUKPT = PinpadBlock = TransType = "";
            CVVNumber = PinPadNumber = Level2CustomerCode = Level2OrderNumber = BillingName = "";
            AccountData = Cashier = Level2CustomerCode = Level2OrderNumber = ApprovalNumber = TransactionReference = AccountExpirationDate = BillingStreetAddress = BillingZip = "";
            CashBack = Level2Tax = AmountTip = AmountFee = AmountPreviouslyApproved = originalAmount = AmountTotal = 0;
            isPreAuth = false;
        }
        /// <summary>
        /// AmountTotal is read only when includeAmount is true, and ApprovalNumber only for a
        /// CreditForce; other fields keep their values.
        /// </summary>
        internal void setResults(XmlDocument docResults, bool includeAmount)
        {
            XmlElement eleResults = docResults.DocumentElement;
            if (includeAmount)
                AmountTotal = CIPUtils.getDoubleField(eleResults, "AmountTotal");

            if ("CreditForce".Equals(this.TransType))
                this.ApprovalNumber = CIPUtils.getField(eleResults, "ApprovalNumber");
        }

        /// <summary>
        /// The element from CIPUtils.getElement is appended to the root; AppendChild moves a node
        /// that is already in the tree, so it ends as the root's last child. AccountData is written
        /// only when encrypted swipe is configured or Trans.allowAccount accepts trans (gift
        /// types). Every other field is written on every call, with numbers in invariant form, so
        /// 12.5 becomes "12.5". The customer's security fields are added to the same element before
        /// it is returned.
        /// </summary>
        internal XmlElement setFields(XmlDocument docRequest, string trans)
        {
            XmlElement root = docRequest.DocumentElement;
            XmlElement eleFields = CIPUtils.getElement(docRequest.DocumentElement, "TransFields");
            root.AppendChild(eleFields);
            if (_easyIntegrator.configFields.EncryptedSwipe || Trans.allowAccount( trans)  )
            {
                eleFields.SetAttribute("AccountData", AccountData);
            }
            eleFields.SetAttribute("AccountExpirationDate", AccountExpirationDate);
            eleFields.SetAttribute("ACHFormat", ACHFormat);
            eleFields.SetAttribute("ACHType", ACHType);
            // Amounts are written in the invariant culture, so the decimal separator is always a
            // point.
            eleFields.SetAttribute("AmountFee", AmountFee.ToString(CultureInfo.InvariantCulture));
            eleFields.SetAttribute("AmountTip", AmountTip.ToString(CultureInfo.InvariantCulture));
            eleFields.SetAttribute("AmountTotal", AmountTotal.ToString(CultureInfo.InvariantCulture));
            eleFields.SetAttribute("ApprovalNumber", ApprovalNumber);
            eleFields.SetAttribute("BillingName", BillingName);
            eleFields.SetAttribute("BillingStreetAddress", BillingStreetAddress);
            eleFields.SetAttribute("BillingZip", BillingZip);
            eleFields.SetAttribute("CashBack", CashBack.ToString(CultureInfo.InvariantCulture));
            eleFields.SetAttribute("Cashier", Cashier);
            eleFields.SetAttribute("CheckNumber", CheckNumber);
            eleFields.SetAttribute("CVVNumber", CVVNumber);
            eleFields.SetAttribute("DUKPT", DUKPT);
            eleFields.SetAttribute("Level2CustomerCode", Level2CustomerCode);
            eleFields.SetAttribute("Level2OrderNumber", Level2OrderNumber);
            eleFields.SetAttribute("Level2Tax", Level2Tax.ToString(CultureInfo.InvariantCulture));
            eleFields.SetAttribute("PinpadBlock", PinpadBlock);
            eleFields.SetAttribute("PinPadNumber", PinPadNumber);
            eleFields.SetAttribute("SMID", SMID);
            eleFields.SetAttribute("TransactionReference", TransactionReference);
            eleFields.SetAttribute("UniqueTransRef", UniqueTransRef);
            eleFields.SetAttribute("Text", text);
            eleFields.SetAttribute ("FileName", fileName);
            eleFields.SetAttribute("FromDate", fromDate);
            eleFields.SetAttribute("ToDate", toDate);
            eleFields.SetAttribute("ReportName", ReportName);
            eleFields.SetAttribute("Format", Format);
            eleFields.SetAttribute("SignatureReduction", signatureReduction.ToString());
            eleFields.SetAttribute("PartnerSoftwareVersion", PartnerSoftwareVersion);
            eleFields.SetAttribute("PartnerSoftwareName", PartnerSoftwareName);
            _easyIntegrator.customer.securityFields.setFields(eleFields ); // set security fields    
            return eleFields;
        }//setFields
        /// <summary>
        /// Blanks card, check, PIN pad, address, contact and reference fields and Level2Tax.
        /// ApprovalNumber is kept for a CreditForce. Amounts, Cashier, TransType and ACHFormat are
        /// left as they are.
        /// </summary>
        internal void clearSensitiveInfo()
        {
            SMID = TransactionReference = Routing = PinpadBlock = PinPadNumber = Phone = DUKPT = 
                Level2CustomerCode = Level2OrderNumber = DriversLicense = CVVNumber = CheckNumber = BillingName = 
                AccountData = AccountExpirationDate = BillingStreetAddress = BillingZip = UniqueTransRef = "";
            Level2Tax = 0;
            if(!"CreditForce".Equals(this.TransType))
                ApprovalNumber = "";

        }// clearSensitiveInfo
        internal static string PINPAD = "PinPad";
    }
    
}
