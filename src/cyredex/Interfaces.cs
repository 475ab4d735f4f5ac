/*
 * Declares the COM-visible contracts of EasyIntegrator and of its field-group objects.
 * IEasyIntegrator ties them together: it exposes one object per group of request, reply, report
 * and setting fields, setup loading, and transaction calls that return bool. A client fills the
 * request groups, calls a transaction, then reads the reply groups, as Program does with
 * transFields, CreditSale and resultsFields. Every interface declares a Clear, which
 * IReceiptFields spells clear.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Xml;

namespace cyredex
{
    // The COM interfaces of the library's classes: each class is ClassInterfaceType.None, so a COM
    // client reaches only the members its interface declares.

    [ComVisible(true)]
    public interface IEasyIntegrator
    {
        Color SecureScreenBackground { get; set; }
        Color SecureScreenButtons { get; set; }
        /// <summary>
        /// Each field-group property has a setter, so a COM client can replace the object as well
        /// as change its members.
        /// </summary>
        ResultsFields resultsFields { get; set; }
        ResultsFields resultsFeeFields { get; set; }
        TransFields transFields { get; set; }
        FSATransFields fsaTransFields { get; set; }
        FormFields formFields { get; set; }
        CommunicationFields communicationFields { get; set; }
        ConfigFields configFields { get; set; }
        CertificateFields certificateFields { get; set; }
        ReportsFields reportsFields { get; set; }
        CloseBatchFields closeBatchFields { get; set; }
        MultiTrans multiTrans { get; set; }
        Utilities utilities { get; set; }
        Customer customer { get; set; }
        /// <summary>
        /// Setup returns a string while LoadSetup returns only success; Program passes LoadSetup a
        /// Document element holding one Params element and stops when it returns false.
        /// </summary>
        string Setup(string xmlParams);
        bool LoadSetup(string xmlParams);
        /// <summary>
        /// LoadDevices and SetDevices also both take an XML string, one returning bool, the other a
        /// string.
        /// </summary>
        bool LoadDevices(string xmlParams);
        string SetDevices(string xmlParams);
        void Clear();
        bool DisplayText(string text);
        void ResetPinpad();
        bool requestSignature();
        bool PinpadLoaded();
        bool ACHSale();
        bool ACHReturn();
        bool ShowForm();
        /// <summary>
        /// Version is the only read-only member here.
        /// </summary>
        string Version { get; }
        bool CreditSaveCard();
        /// <summary>
        /// Program treats CreditSale's return as approval and reads resultsFields after it either
        /// way.
        /// </summary>
        bool CreditSale();
        bool CreditAddTip();
        bool DebitSale();
        bool DebitReturn();
        bool CreditReturn();
        bool CreditForce();
        bool CreditAuth();
        bool GenericVoid();
        bool GiftAddValue();
        bool GiftRedeem();
        bool GiftRedeemMax();
        bool GiftBalance();
        bool CloseBatch();
        bool AccountActive();
        bool IsApproved();
        bool LoadProfile(string ws);
    }

    [ComVisible(true)]
    public interface ICommunicationFields
    {
        string ServerID { get; set; }
        string MachineNameIP { get; set; }
        int Port { get; set; }
        int TimeToWait { get; set; }
        string UserName { get; set; }
        string UserPassword { get; set; }
        void Clear();
    }

    [ComVisible(true)]
    public interface IResultsFields
    {
        /// <summary>
        /// AID through ARC carry EMV data as strings.
        /// </summary>
        string AuthorizationMode { get; set; }
        string CurrencyIndicator { get; set; }
        string AID { get; set; }
        string TVR { get; set; }
        string IAD { get; set; }
        string TSI { get; set; }
        string ARC { get; set; }
        string CardHolderVerificationMethod { get; set; }
        string EMVOfflineData { get; set; }
        bool ResultStatus { get; set; }
        string ResultMessage { get; set; }
        string TransactionType { get; set; }
        string ApprovalNumberResult { get; set; }
        string BatchNumber { get; set; }
        string BillingName { get; set; }
        string AVSResponseCode { get; set; }
        string AVSResponseText { get; set; }
        string CVVResponseCode { get; set; }
        string CVVResponseText { get; set; }
        string CardNickname { get; set; }
        double AmountBalance { get; set; }
        double AmountBill { get; set; }
        double AmountFee { get; set; }
        double AmountTipped { get; set; }
        double AmountProcessed { get; set; }
        string AccountCardType { get; set; }
        string AccountExpiryDate { get; set; }
        string MaskedAccount { get; set; }
        string AccountEntryMethod { get; set; }
        string UniqueTransID { get; set; }
        string Signature { get; set; }
        /// <summary>
        /// receiptFields nests receipt data inside the results, as Program reads
        /// r.receiptFields.StoreName.
        /// </summary>
        ReceiptFields receiptFields { get; set; }
        string AccountHash { get; set; }
        bool TokenSaved { get; set; }
        void Clear();
        /// <summary>
        /// Member order sets the interface's vtable order, so Receipt comes after Clear there;
        /// moving members changes the layout that compiled COM clients bind to.
        /// </summary>
        string Receipt { get; set; }
    }

    [ComVisible(true)]
    public interface ITransFields
    {
        string AccountData { get; set; }
        double AmountTotal { get; set; }
        string Cashier { get; set; }
        string ApprovalNumber { get; set; }
        string TransactionReference { get; set; }
        string AccountExpirationDate { get; set; }
        string BillingStreetAddress { get; set; }
        string BillingZip { get; set; }
        string CVVNumber { get; set; }
        string PinPadNumber { get; set; }
        string PinpadBlock { get; set; }
        string SMID { get; set; }
        string UniqueTransRef { get; set; }
        double CashBack { get; set; }
        double AmountTip { get; set; }
        double AmountFee { get; set; }
        string Level2CustomerCode { get; set; }
        string Level2OrderNumber { get; set; }
        double Level2Tax { get; set; }
        string PartnerSoftwareName { get; set; }
        string PartnerSoftwareVersion { get; set; }
        string ACHFormat { get; set; }
        void Clear();
    }

    [ComVisible(true)]
    public interface IFSATransFields
    {
        /// <summary>
        /// The six amounts are doubles, as is every amount in these interfaces.
        /// </summary>
        double HealthCareAmount { get; set; }
        double RxAmount { get; set; }
        double ClinicalAmount { get; set; }
        double VisionAmount { get; set; }
        double DentalAmount { get; set; }
        double CopayAmount { get; set; }
        void SetFields(XmlDocument docRequest);
        void Clear();
    }

    [ComVisible(true)]
    public interface IFormFields
    {
        string Title { get; set; }
        string Message { get; set; }
        string Button1Text { get; set; }
        string Button2Text { get; set; }
        string Button3Text { get; set; }
        string Button4Text { get; set; }
        int Result { get; set; }
        void Clear();
        void SetResults(XmlDocument docRequest);
        XmlElement SetFields(XmlDocument docRequest);
    }

    [ComVisible(true)]
    public interface IMultiTrans
    {
        /// <summary>
        /// Port here is a string, while ICommunicationFields.Port is an int; GetResults and
        /// GetFeeResults take the same string form.
        /// </summary>
        void AddTransaction(string Port, double Amount);
        ResultsFields GetResults(string Port);
        ResultsFields GetFeeResults(string Port);
        void Clear();
    }

    [ComVisible(true)]
    public interface IReceiptFields
    {
        string LicenseName { get; set; }
        /// <summary>
        /// Program's setup passes StoreName in Params and reads it back here through
        /// resultsFields.receiptFields after the sale.
        /// </summary>
        string StoreName { get; set; }
        string MerchantNumber { get; set; }
        string StoreAddress1 { get; set; }
        string StoreAddress2 { get; set; }
        string CityStateZip { get; set; }
        string StorePhone { get; set; }
        string Footer1 { get; set; }
        string Footer2 { get; set; }
        string Footer3 { get; set; }
        /// <summary>
        /// UseTips, UseFees and UseLevel2 share their names with the ConfigFields settings.
        /// </summary>
        bool UseTips { get; set; }
        bool UseFees { get; set; }
        bool UseLevel2 { get; set; }
        /// <summary>
        /// Declared as clear, in lowercase, unlike the Clear of every other interface here.
        /// </summary>
        void clear();
    }

    [ComVisible(true)]
    public interface IReportsFields
    {
        string DateTimeStart { get; set; }
        string DateTimeEnd { get; set; }
        string ReportData { get; set; }
        string ReportName { get; set; }
        string Format { get; set; }
        string ReportFileName { get; set; }
        /// <summary>
        /// The report calls return bool, like the transaction calls on IEasyIntegrator.
        /// </summary>
        bool ReportOpenBatchToFile();
        bool ReportTransactionsToFile();
        bool GetReport();
        bool ReportOpenBatch();
        bool ReportHistory();
        void Clear();
    }

    [ComVisible(true)]
    public interface ISecurityFields
    {
        bool PreventOneTimeTransaction { get; set; }
        bool PreventAddAccount { get; set; }
        bool PreventDeleteAccount { get; set; }
        bool PreventChangeExpDate { get; set; }
        bool PreventSetDefault { get; set; }
        bool PreventChangeName { get; set; }
        bool PreventTestAVS { get; set; }
        bool PreventUseChecks { get; set; }
        bool PreventSchedulePayments { get; set; }
        void Clear();
    }
}
