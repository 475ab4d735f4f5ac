/*
 * Holds the outcome of the last command: status and message, approval and batch details, AVS and
 * CVV responses, account details, amounts, EMV data and the receipt. setResults fills these from a
 * response XmlDocument by reading named fields off its root. It then hands the same root to
 * receiptFields and to the customer fields and records the EIVersion attribute. Along the way,
 * registerLocation registers each new non-blank LocationID once per instance. Clear resets every
 * value, including the nested receipt, to empty, zero or false.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.ComponentModel;
using System.Windows.Forms;

using BRITETECUtils = cyredex.CIPUtils;

namespace cyredex
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class ResultsFields: IResultsFields
    {
        /// <summary>
        /// The EMV values are plain auto-properties that setResults fills through the matching
        /// ...Field name constants.
        /// </summary>
        public string AuthorizationMode { get; set; }
        public string CurrencyIndicator { get; set; }
        public string AID { get; set; }
        public string TVR { get; set; }
        public string IAD { get; set; }
        public string TSI { get; set; }
        public string ARC { get; set; }
        public string CardHolderVerificationMethod { get; set; }
        public string EMVOfflineData { get; set; }

        /// <summary>
        /// ResultStatus is the value the ReportsFields command methods return after
        /// populateResultsFields has run.
        /// </summary>
        public bool ResultStatus { get; set; }
        public string ResultMessage
        {
            get
            {
                // Returns the stored message with each Environment.NewLine replaced by " - ",
                // leaving the stored text unchanged. On Windows, "Declined\r\nCall issuer" reads
                // as "Declined - Call issuer". The getter needs a non-null stored value, which the
                // field initializer and Clear provide.
                string str = m_ResultMessage.Replace(Environment.NewLine, " - ");

                return str;
            }

            set
            {
                m_ResultMessage = value;
            }
        }
        public string TransactionType
        {
            get { return m_TransactionType; }
            set { m_TransactionType = value; }
        }

        public string ApprovalNumberResult
        {
            get { return m_ApprovalNumberResult; }
            set { m_ApprovalNumberResult = value; }
        }
        
        public string BatchNumber
        {
            get { return m_BatchNumber; }
            set { m_BatchNumber = value; }
        }
        
        public string BillingName
        {
            get { return m_BillingName; }
            set { m_BillingName = value; }
        }
        
        public string AVSResponseCode
        {
            get { return m_AVSResponseCode; }
            set { m_AVSResponseCode = value; }
        }
        
        public string AVSResponseText
        {
            get { return m_AVSResponseText; }
            set { m_AVSResponseText = value; }
        }
        
        public string CVVResponseCode
        {
            get { return m_CVVResponseCode; }
            set { m_CVVResponseCode = value; }
        }
        
        public string CVVResponseText
        {
            get { return m_CVVResponseText; }
            set { m_CVVResponseText = value; }
        }

        public string CardNickname { get; set; }

        public double AmountBalance { get; set; }

        /// <summary>
        /// setResults never reads AmountCashBack, AmountBill or AmountFee, so after a response they
        /// keep whatever Clear or a caller set.
        /// </summary>
        protected double AmountCashBack { get; set; }

        public double AmountBill { get; set; }

        public double AmountFee { get; set; }

        public double AmountTipped { get; set; }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public double AmountProcessed { get; set; }
        
        public string AccountCardType
        {
            get { return m_AccountCardType; }
            set { m_AccountCardType = value; }
        }
        
        public string AccountExpiryDate
        {
            get { return m_AccountExpiryDate; }
            set { m_AccountExpiryDate = value; }
        }

        internal string safeMaskedAccount
        {
            get
            {
                // Returns MaskedAccount as it is unless isASuspectedAccount flags it; in that
                // case, the maskAndTruncate result is returned instead. The setter writes
                // MaskedAccount with no check.
                if (BRITETECUtils.isASuspectedAccount(MaskedAccount))
                    return BRITETECUtils.maskAndTruncate(MaskedAccount);
                else
                    return MaskedAccount;
            }
            set { MaskedAccount = value; }
        }

        public string MaskedAccount
        {
            get { return m_MaskedAccount; }
            set { m_MaskedAccount = value; }
        }
        
        public string AccountEntryMethod
        {
            get { return m_AccountEntryMethod; }
            set { m_AccountEntryMethod = value; }
        }
        
        public string UniqueTransID
        {
            get { return m_UniqueTransID; }
            set { m_UniqueTransID = value; }
        }
        
        public string Signature
        {
            get { return m_Signature; }
            set { m_Signature = value; }
        }
        
        /// <summary>
        /// Created once in the constructor and replaced only if a caller assigns it. setResults and
        /// Clear work on whatever instance this holds.
        /// </summary>
        public ReceiptFields receiptFields { get; set; }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public string AccountHash
        {
            get { return m_AccountHash; }
            set { m_AccountHash = value; }
        }

        internal string LocationID
        {
            get { return m_LocationID; }
            set { m_LocationID = value; }
        }

        public bool TokenSaved { get; set; }

        private const string ACCOUNT_CARD_TYPE = "AccountCardType";
        private const string ACCOUNT_EXPIRY_DATE = "AccountExpiryDate";
        private const string ACCOUNT_HASH = "AccountHash";
        private const string APPROVAL_NUMBER_RESULT = "ApprovalNumberResult";
        private const string AVS_RESPONSE_CODE = "AVSResponseCode";
        private const string AVS_RESPONSE_TEXT = "AVSResponseText";
        private const string BATCH_NUMBER = "BatchNumber";
        private const string BILLING_NAME = "BillingName";
        private const string CVV_RESPONSE_CODE = "CVVResponseCode";
        private const string CVV_RESPONSE_TEXT = "CVVResponseText";
        private const string MASKED_ACCOUNT = "MaskedAccount";
        private const string ACCOUNT_ENTRY_METHOD = "AccountEntryMethod";
        private const string RESULT_MESSAGE = "ResultMessage";
        private const string RESULT_STATUS = "ResultStatus";
        private const string SIGNATURE = "Signature";
        private const string TRANSACTION_TYPE = "TransactionType";
        private const string UNIQUE_TRANS_ID = "UniqueTransID";
        private const string AMOUNT_BALANCE = "AmountBalance";
        private const string AMOUNT_PROCESSED = "AmountProcessed";
        private const string AMOUNT_TIPPED = "AmountTipped";
        private const string LOCATIONID = "LocationID";
        private const string CARDNICKNAME = "CardNickname";
        private const string RECEIPT = "Receipt";
        private const string AuthorizationModeField = "AuthorizationMode";
        private const string CurrencyIndicatorField = "CurrencyIndicator";
        private const string AIDField = "AID";
        private const string TVRField = "TVR";
        private const string IADField = "IAD";
        private const string TSIField = "TSI";
        private const string ARCField = "ARC";
        private const string CardHolderVerificationMethodField = "CardHolderVerificationMethod";
        private const string EMVOfflineDataField = "EMVOfflineData";
        private const string TOKEN_SAVED = "TokenSaved";
        internal const string EI_VERSION = "EIVersion";

        /// <summary>
        /// Remembers the LocationIDs already registered by this instance. Because it is readonly,
        /// only the constructor can create it.
        /// </summary>
        private readonly Dictionary<string, string> dicKeyLocationID = null;

        private readonly EasyIntegrator easyIntegrator;
        internal string Result;
        private string m_ResultMessage = "";
        private string m_TransactionType = "";
        private string m_Result = "";
        private string m_ApprovalNumberResult = "";
        private string m_BatchNumber = "";
        private string m_BillingName = "";
        private string m_AVSResponseCode = "";
        private string m_AVSResponseText = "";
        private string m_CVVResponseCode = "";
        private string m_CVVResponseText = "";
        private string m_AccountCardType = "";
        private string m_AccountExpiryDate = "";
        private string m_MaskedAccount = "";
        private string m_AccountEntryMethod = "";
        private string m_UniqueTransID = "";
        private string m_Signature = "";
        private string m_AccountHash = "";
        private string m_LocationID = "";
        /// <summary>
        /// eiVersion is set from the root's EIVersion attribute at the end of setResults, and Clear
        /// does not reset it.
        /// </summary>
        internal string eiVersion = "";
        private XmlElement elem = null;

        internal ResultsFields(EasyIntegrator easyIntegrator)
        {
            // AmountTipped is left at its default of 0 here; Clear below zeroes it along with the
            // other amounts.
            AmountBalance = AmountCashBack = AmountBill = AmountFee = AmountProcessed = 0.0;

            this.easyIntegrator = easyIntegrator;

            // receiptFields must exist before Clear runs, because Clear ends by calling
            // receiptFields.clear(). Reversing these steps would throw NullReferenceException.
            receiptFields = new ReceiptFields(easyIntegrator);

            // The field initializer is null, so this check always creates the dictionary.
            if (dicKeyLocationID == null)
                dicKeyLocationID = new Dictionary<string, string>();

            Clear();
        }

        public void Clear()
        {
            // Chained assignment evaluates right to left, so every named string, including Result
            // and Receipt, ends up empty.
            ApprovalNumberResult = BillingName = AVSResponseCode = AVSResponseText = CVVResponseCode = CVVResponseText =
                UniqueTransID = Signature = BatchNumber = AccountCardType = AccountExpiryDate = TransactionType =
                MaskedAccount = AccountEntryMethod = AccountHash = Result = ResultMessage = Receipt = LocationID = CardNickname = "";

            // Amounts reset to 0.0 and the status to false, so a result read after Clear reports
            // failure until setResults runs.
            AmountCashBack = AmountBill = AmountFee = AmountProcessed = AmountBalance = AmountTipped = 0.0;

            ResultStatus = false;

            AuthorizationMode = string.Empty;
            CurrencyIndicator = string.Empty;
            AID = string.Empty;
            TVR = string.Empty;
            IAD = string.Empty;
            TSI = string.Empty;
            ARC = string.Empty;
            CardHolderVerificationMethod = string.Empty;
            EMVOfflineData = string.Empty;
            TokenSaved = false;

            receiptFields.clear();
        }

        public string Receipt { get; set; }

        internal void setResults(XmlDocument docResults)
        {
            // Each value comes from the root element by name. The XML name constants, not the
            // property names, decide what is read.
            XmlElement root = docResults.DocumentElement;

            AccountCardType = BRITETECUtils.getField(root, ACCOUNT_CARD_TYPE);
            AccountExpiryDate = BRITETECUtils.getField(root, ACCOUNT_EXPIRY_DATE);
            AccountEntryMethod = BRITETECUtils.getField(root, ACCOUNT_ENTRY_METHOD);
            AccountHash = BRITETECUtils.getField(root, ACCOUNT_HASH);
            ApprovalNumberResult = BRITETECUtils.getField(root, APPROVAL_NUMBER_RESULT);
            AVSResponseCode = BRITETECUtils.getField(root, AVS_RESPONSE_CODE);
            AVSResponseText = BRITETECUtils.getField(root, AVS_RESPONSE_TEXT);
            BatchNumber = BRITETECUtils.getField(root, BATCH_NUMBER);
            BillingName = BRITETECUtils.getField(root, BILLING_NAME);
            CVVResponseCode = BRITETECUtils.getField(root, CVV_RESPONSE_CODE);
            CVVResponseText = BRITETECUtils.getField(root, CVV_RESPONSE_TEXT);
            MaskedAccount = BRITETECUtils.getField(root, MASKED_ACCOUNT);
            ResultMessage = BRITETECUtils.getField(root, RESULT_MESSAGE);
            ResultStatus = BRITETECUtils.getBoolField(root, RESULT_STATUS);
            Signature = BRITETECUtils.getField(root, SIGNATURE);
            TransactionType = BRITETECUtils.getField(root, TRANSACTION_TYPE);
            UniqueTransID = BRITETECUtils.getField(root, UNIQUE_TRANS_ID);
            AmountBalance = BRITETECUtils.getDoubleField(root, AMOUNT_BALANCE);
            AmountProcessed = BRITETECUtils.getDoubleField(root, AMOUNT_PROCESSED);
            AmountTipped = BRITETECUtils.getDoubleField(root, AMOUNT_TIPPED);
            CardNickname = BRITETECUtils.getField(root, CARDNICKNAME);
            // LocationID must be read before registerLocation below, which uses the value just
            // stored.
            LocationID = BRITETECUtils.getField(root, LOCATIONID);
            Receipt = BRITETECUtils.getField(root, RECEIPT);

            registerLocation();

            AuthorizationMode = BRITETECUtils.getField(root, AuthorizationModeField);
            AID = BRITETECUtils.getField(root, AIDField);
            TVR = BRITETECUtils.getField(root, TVRField);
            IAD = BRITETECUtils.getField(root, IADField);
            TSI = BRITETECUtils.getField(root, TSIField);
            ARC = BRITETECUtils.getField(root, ARCField);
            CurrencyIndicator = BRITETECUtils.getField(root, CurrencyIndicatorField);
            CardHolderVerificationMethod = BRITETECUtils.getField(root, CardHolderVerificationMethodField);
            EMVOfflineData = BRITETECUtils.getField(root, EMVOfflineDataField);
            TokenSaved = BRITETECUtils.getBoolField(root, TOKEN_SAVED);

            // The receipt text and the customer fields are parsed from the same root after the
            // result values, so one call spreads a response over three objects. setReceipt
            // swallows its own errors.
            receiptFields.setReceipt(root);
            easyIntegrator.customer.customerFields.populateCustomerFields(root);
            // Read with GetAttribute directly, so a missing EIVersion gives an empty string.
            eiVersion = root.GetAttribute(EI_VERSION);
        }

        internal void registerLocation()
        {
            // Blank LocationIDs are ignored, so responses without a location never touch the
            // dictionary.
            if (BRITETECUtils.isBlank(LocationID))
                return;

            // Registration happens only the first time a LocationID is seen. Results with "L1",
            // "L1", then "L2" register twice, once for "L1" and once for "L2". The key is added
            // before registering, so a registration that throws is not retried for that
            // LocationID.
            if (!dicKeyLocationID.ContainsKey(LocationID))
            {
                dicKeyLocationID.Add(LocationID, LocationID);

                // An AppData carrying the LocationID as currentLid registers the assembly that
                // contains ResultsFields.
                cipupdater.AppData appdata = new cipupdater.AppData()
                {
                    currentLid = LocationID
                };

                appdata.registerNetAssembly(System.Reflection.Assembly.GetAssembly(GetType()));
            }
        }
    }
}
