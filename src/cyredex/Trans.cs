/*
 * Names the transaction types passed around as strings and classifies them. The first group of
 * constants holds identifiers, and the *_CAPTION group holds the display names that
 * getTransCaption maps them to. Each predicate tests exact, case-sensitive equality against a
 * fixed subset, and several build on others: isGift and needsAccount use isVoid, requiresReference
 * uses isAddTip and isVoid, allowAccount uses isGift, and isTransWithPassphrase uses isQuickable.
 * Only allowAccount, noTimeout and needsApproval check for a blank name first. Methods that call
 * Equals on the argument throw on null, while those with the constant as receiver return false.
 */
using System;

namespace cyredex
{
    static class Trans
    {
        /// <summary>
        /// Transaction type identifiers; every predicate below compares against these exact
        /// strings.
        /// </summary>
        public const string CREDIT_SALE = "CreditSale";
        public const string CREDIT_ADD_TIP = "CreditAddTip";
        public const string CREDIT_RETURN = "CreditReturn";
        public const string CREDIT_AUTH = "CreditAuth";
        public const string CREDIT_FORCE = "CreditForce";
        public const string CLOSE_BATCH = "CloseBatch";
        public const string VOID = "Void";
        public const string ACH_SALE = "ACHSale";
        public const string ACH_RETURN = "ACHReturn";
        public const string QUICK_RETURN = "QuickReturn";
        public const string DEBIT_RETURN = "DebitReturn";
        public const string CREDIT_SAVE_CARD = "CreditSaveCard";
        public const string REQUEST_SIGNATURE = "RequestSignature";
        public const string RESET_PINPAD = "ResetPinpad";
        public const string PINPAD_LOADED = "PinpadLoaded";
        public const string SETUP = "Setup";
        public const string SET_DEVICES = "SetDevices";
        public const string ACCOUNT_ACTIVE = "AccountActive";
        public const string DISPLAY_TEXT = "DisplayText";
        public const string EI_VERSION = "EIVersion";
        public const string STOP_EISERVER = "StopEIServer";
        public const string SHOWSIGNATURE = "ShowSignature";
        public const string SAVE_SIGNATURE_AS_BMP = "SaveSignatureAsBmp";
        public const string SAVE_SIGNATURE_AS_JPG = "SaveSignatureAsJpg";
        public const string SAVE_SIGNATURE_AS_PCL = "SaveSignatureAsPcl";
        public const string REGISTER = "Register";
        public const string SHOW_FORM = "ShowForm";
        public const string CREDIT_VOID_SALE = "CreditVoidSale";
        public const string CREDIT_VOID_RETURN = "CreditVoidReturn";
        public const string CREDIT_VOID_FORCE = "CreditVoidForce";
        public const string CREDIT_VOID = "CreditVoid";
        public const string DEBIT_SALE = "DebitSale";
        public const string CREDIT_DEBIT_SALE = "CreditDebitSale";
        public const string GIFT_BALANCE = "GiftBalance";
        public const string GIFT_ADD_VALUE = "GiftAddValue";
        public const string GIFT_REDEEM = "GiftRedeem";
        public const string GIFT_REDEEM_MAX = "GiftRedeemMax";
        public const string GIFT_VOID_REDEEM = "GiftVoidRedeem";
        public const string GIFT_VOID_ADD_VALUE = "GiftVoidAddValue";
        public const string GIFT_VOID = "GiftVoid";
        public const string GIFT_CLOSE = "GiftClose";
        public const string REPORT_OPEN_BATCH_TO_FILE = "ReportOpenBatchToFile";
        public const string REPORT_TRANSACTIONS_TO_FILE = "ReportTransactionsToFile";
        public const string GET_REPORT = "GetReport";
        public const string ADD_CHECK_PAYMENT = "AddCheckPayment";
        public const string ADD_CREDIT_PAYMENT = "AddCreditPayment";
        public const string DELETE_CUSTOMER = "DeleteCustomer";
        public const string DELETE_PAYMENT = "DeletePayment";
        public const string GET_CUSTOMER_REF = "GetCustomerRef";
        public const string SCHEDULE_PAYMENTS = "SchedulePayments";
        public const string UPDATE_CUSTOMER = "UpdateCustomer";
        public const string UPDATE_EXPIRATION_DATE = "UpdateExpirationDate";
        public const string UPDATE_PAYMENTS = "UpdatePayments";
        public const string HASH = "Hash";
        /// <summary>
        /// Display captions returned by getTransCaption; there is one for each of 22 identifiers.
        /// </summary>
        public const string CREDIT_SALE_CAPTION = "Credit Sale";
        public const string CREDIT_ADD_TIP_CAPTION = "Credit Add Tip";
        public const string CREDIT_RETURN_CAPTION = "Credit Return";
        public const string CREDIT_AUTH_CAPTION = "Credit Authorization";
        public const string CREDIT_FORCE_CAPTION = "Credit Force";
        public const string CREDIT_VOID_SALE_CAPTION = "Void Sale";
        public const string CREDIT_VOID_RETURN_CAPTION = "Void Return";
        public const string CREDIT_VOID_FORCE_CAPTION = "Void Force";
        public const string VOID_CAPTION = "Generic Void";
        public const string CREDIT_VOID_CAPTION = "Credit Void";
        public const string GIFT_VOID_CAPTION = "Void Gift";
        public const string DEBIT_SALE_CAPTION = "Debit Sale";
        public const string CREDIT_DEBIT_SALE_CAPTION = "Credit/Debit Sale";
        public const string DEBIT_RETURN_CAPTION = "Debit Return";
        public const string GIFT_BALANCE_CAPTION = "Gift Balance";
        public const string GIFT_ADD_VALUE_CAPTION = "Gift Add Value";
        public const string GIFT_REDEEM_CAPTION = "Gift Redeem";
        public const string GIFT_REDEEM_MAX_CAPTION = "Gift Redeem Max";
        public const string GIFT_VOID_REDEEM_CAPTION = "Void Gift Redeem";
        public const string GIFT_VOID_ADD_VALUE_CAPTION = "Void Gift Add Value";
        public const string ACH_SALE_CAPTION = "ACH Sale";
        public const string ACH_RETURN_CAPTION = "ACH Return";
    
        /// <summary>
        /// Returns false when CIPUtils.isBlank reports the name blank. Otherwise this is isGift
        /// with an empty reference, so GiftRedeem is allowed and CreditSale is not.
        /// </summary>
        internal static bool allowAccount(string transType)
        {
            if (CIPUtils.isBlank(transType))
                return false;
            return isGift(transType);
        }

        /// <summary>
        /// True only for Setup and UpdatePayments.
        /// </summary>
        public static bool noTimeout(string transType)
        {
            if (CIPUtils.isBlank(transType))
                return false;
            return (transType.Equals(SETUP) || transType.Equals(UPDATE_PAYMENTS));
        }

        /// <summary>
        /// True for nine names: CreditForce, the generic Void, CreditVoidSale, CreditVoidReturn,
        /// CreditVoidForce, CreditVoid, GiftVoid, GiftVoidAddValue and GiftVoidRedeem.
        /// </summary>
        public static bool needsApproval(string transType)
        {
            if (CIPUtils.isBlank(transType))
            return false;
            return transType.Equals(CREDIT_FORCE) || transType.Equals(VOID) || 
                   transType.Equals(CREDIT_VOID_SALE)  || transType.Equals(CREDIT_VOID_RETURN)  || transType.Equals(CREDIT_VOID_FORCE)  || 
                   transType.Equals(CREDIT_VOID)  || transType.Equals(GIFT_VOID)  || transType.Equals(GIFT_VOID_ADD_VALUE) || transType.Equals(GIFT_VOID_REDEEM);
        }


        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the reference test applies only to the void
        /// check. The seven gift names match outright, and Void or CreditVoid also match when
        /// uniqueTransRef starts with 'G'. Example: Void with reference "G123" is a gift; Void with
        /// "123" is not. uniqueTransRef is only read when the earlier tests fail and the name is a
        /// void; transType must not be null.
        /// </summary>
        internal static bool isGift(string transType, string uniqueTransRef)
        {
            return transType.Equals(GIFT_ADD_VALUE) || transType.Equals(GIFT_REDEEM) || transType.Equals(GIFT_REDEEM_MAX) ||
                    transType.Equals(GIFT_VOID) || 
                    transType.Equals(GIFT_BALANCE) || transType.Equals(GIFT_VOID_ADD_VALUE) ||
                    transType.Equals(GIFT_VOID_REDEEM) || isVoid(transType) && uniqueTransRef.IndexOf('G') == 0;
        }

        /// <summary>
        /// With an empty reference, IndexOf('G') is -1, so plain Void and CreditVoid count as not
        /// gift here, while GiftVoid still does.
        /// </summary>
        internal static bool isGift(string transType)
        {
            return isGift(transType, "");
        }

        /// <summary>
        /// True for CreditSale, CreditReturn, CreditForce, CloseBatch and Void; a null name throws.
        /// </summary>
        internal static  bool isFeeFeasible(string transType)
        {
            return transType.Equals(CREDIT_SALE) || transType.Equals(CREDIT_RETURN) || transType.Equals(CREDIT_FORCE) || transType.Equals(CLOSE_BATCH) || transType.Equals(VOID);
        }

        /// <summary>
        /// True for every name except the eight void names and CreditAddTip, including unknown or
        /// empty names. CreditSale gives true and CreditVoidSale gives false.
        /// </summary>
        internal static  bool useSecureScreen(string transType)
        {
            return !transType.Equals(GIFT_VOID) && !transType.Equals(GIFT_VOID_ADD_VALUE) && !transType.Equals(GIFT_VOID_REDEEM) && 
                    !transType.Equals(VOID) && !transType.Equals(CREDIT_VOID) && !transType.Equals(CREDIT_VOID_FORCE) && 
                    !transType.Equals(CREDIT_VOID_RETURN) && !transType.Equals(CREDIT_VOID_SALE) && !transType.Equals(CREDIT_ADD_TIP);
        }

        /// <summary>
        /// The constant is the receiver, so null gives false. CreditDebitSale is not counted here;
        /// isDebit counts it.
        /// </summary>
        internal static bool isCredit(string transaction)
        {
            return CREDIT_SALE.Equals(transaction) || CREDIT_RETURN.Equals(transaction) || 
                   CREDIT_AUTH.Equals(transaction) || CREDIT_FORCE.Equals(transaction);
        }

        internal static bool isDebit(string transaction)
        {
            return DEBIT_SALE.Equals(transaction) || CREDIT_DEBIT_SALE.Equals(transaction) || DEBIT_RETURN.Equals(transaction);
        }
        /// <summary>
        /// ACHReturn counts as a return, but QuickReturn does not.
        /// </summary>
        internal static bool isReturn(string transaction)
        {
            return CREDIT_RETURN.Equals(transaction) || DEBIT_RETURN.Equals(transaction) || ACH_RETURN.Equals(transaction);
        }
        /// <summary>
        /// Same as isDebit without CreditDebitSale.
        /// </summary>
        internal static bool isPureDebit(string transaction)
        {
            return DEBIT_SALE.Equals(transaction) || DEBIT_RETURN.Equals(transaction);
        }
        /// <summary>
        /// Only the three generic voids. CreditVoidSale, CreditVoidReturn, CreditVoidForce,
        /// GiftVoidAddValue and GiftVoidRedeem are not included, although needsApproval and
        /// useSecureScreen treat them as voids.
        /// </summary>
        internal static bool isVoid(string transaction)
        {
            return VOID.Equals(transaction) || CREDIT_VOID.Equals(transaction) || GIFT_VOID.Equals(transaction);
        }
        /// <summary>
        /// False for the isVoid names, CreditAddTip and CreditForce. Every other name, including
        /// unknown ones, needs an account. A null name passes isVoid and then throws.
        /// </summary>
        internal static bool needsAccount(string transaction)
        {
            return !isVoid(transaction) && !transaction.Equals(CREDIT_ADD_TIP) && !transaction.Equals(CREDIT_FORCE) ;
        }
        internal static  bool isACH(string transaction)
        {
            return transaction.Equals(ACH_SALE) || transaction.Equals(ACH_RETURN);
        }
        internal static  bool isAddTip(string transaction)
        {
            return transaction.Equals(CREDIT_ADD_TIP);
        }
        internal static bool isAuth(string transaction)
        {
            return transaction.Equals(CREDIT_AUTH);
        }
        /// <summary>
        /// Credit sale, return and authorization; isTransWithPassphrase builds on this set.
        /// </summary>
        internal static  bool isQuickable(string transaction)
        {
            return transaction.Equals(CREDIT_SALE) || transaction.Equals(CREDIT_RETURN) || transaction.Equals(CREDIT_AUTH);
        }

        /// <summary>
        /// A CreditSale with a UniqueTransRef that CIPUtils.isBlank does not reject gives true; the
        /// same sale with an empty reference gives false.
        /// </summary>
        internal static bool isTransWithPassphrase(TransFields transFields)
        {
            return isQuickable(transFields.TransType) && !CIPUtils.isBlank(transFields.UniqueTransRef);
        }

        /// <summary>
        /// CreditAddTip and the three isVoid names need a reference to an earlier transaction.
        /// </summary>
        internal static bool requiresReference(string transaction)
        {
            return isAddTip(transaction) || isVoid(transaction);
        }


        /// <summary>
        /// Tests each known identifier in turn and returns its caption; for example CreditAuth
        /// gives "Credit Authorization" and Void gives "Generic Void". Null gives null, and an
        /// unrecognised name such as Setup is returned unchanged.
        /// </summary>
        internal static string getTransCaption(string name)
        {
            if (name == null)
                return null;
            if (name.Equals(CREDIT_SALE))
                return CREDIT_SALE_CAPTION;
            if (name.Equals(CREDIT_ADD_TIP))
                return CREDIT_ADD_TIP_CAPTION;
            if (name.Equals(CREDIT_RETURN))
                return CREDIT_RETURN_CAPTION;
            if (name.Equals(CREDIT_FORCE))
                return CREDIT_FORCE_CAPTION;
            if (name.Equals(CREDIT_AUTH))
                return CREDIT_AUTH_CAPTION;
            if (name.Equals(CREDIT_DEBIT_SALE))
                return CREDIT_DEBIT_SALE_CAPTION;
            if (name.Equals(DEBIT_SALE))
                return DEBIT_SALE_CAPTION;
            if (name.Equals(DEBIT_RETURN))
                return DEBIT_RETURN_CAPTION;
            if (name.Equals(CREDIT_VOID_SALE))
                return CREDIT_VOID_SALE_CAPTION;
            if (name.Equals(CREDIT_VOID_RETURN))
                return CREDIT_VOID_RETURN_CAPTION;
            if (name.Equals(CREDIT_VOID_FORCE))
                return CREDIT_VOID_FORCE_CAPTION;
            if (name.Equals(GIFT_REDEEM))
                return GIFT_REDEEM_CAPTION;
            if (name.Equals(GIFT_REDEEM_MAX))
                return GIFT_REDEEM_MAX_CAPTION;
            if (name.Equals(GIFT_ADD_VALUE))
                return GIFT_ADD_VALUE_CAPTION;
            if (name.Equals(GIFT_BALANCE))
                return GIFT_BALANCE_CAPTION;
            if (name.Equals(GIFT_VOID_ADD_VALUE))
                return GIFT_VOID_ADD_VALUE_CAPTION;
            if (name.Equals (GIFT_VOID_REDEEM))
                return GIFT_VOID_REDEEM_CAPTION;
            if (name.Equals(CREDIT_VOID))
                return CREDIT_VOID_CAPTION;
            if (name.Equals(GIFT_VOID))
                return GIFT_VOID_CAPTION;
            if (name.Equals(VOID))
                return VOID_CAPTION;
            if(name.Equals(ACH_SALE))
                return ACH_SALE_CAPTION;
            if(name.Equals(ACH_RETURN))
                return ACH_RETURN_CAPTION;
            return name;
        }
    }
}
