/*
 * Holds the store and footer text printed on a receipt. setReceipt fills it from the "Receipt"
 * child of a response element, and clear resets it. The three Use flags are not read from that
 * element: setReceipt copies them from ei.configFields, so they reflect the configuration at the
 * time of the call.
 */
using System;
using System.Xml;

using BRITETECUtils = cyredex.CIPUtils;

namespace cyredex
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class ReceiptFields: IReceiptFields
    {
        /// <summary>
        /// These auto-properties are null until clear runs. ResultsFields.Clear calls clear right
        /// after its constructor creates this object.
        /// </summary>
        public string LicenseName { get; set; }
        public string StoreName { get; set; }
        public string MerchantNumber { get; set; }
        public string StoreAddress1 { get; set; }
        public string StoreAddress2 { get; set; }
        public string CityStateZip { get; set; }
        public string StorePhone { get; set; }
        public string Footer1 { get; set; }
        public string Footer2 { get; set; }
        public string Footer3 { get; set; }
        public bool UseTips { get; set; }
        public bool UseFees { get; set; }
        public bool UseLevel2 { get; set; }

        private const string LICENSE_NAME = "LicenseName";
        private const string STORE_NAME = "StoreName";
        private const string MERCHANT_NUMBER = "MerchantNumber";
        private const string STORE_ADDRESS = "StoreAddress";
        private const string STORE_ADDRESS2 = "StoreAddress2";
        private const string CITY = "City";
        private const string STORE_PHONE = "StorePhone";
        private const string FOOTER1 = "Footer1";
        private const string FOOTER2 = "Footer2";
        private const string FOOTER3 = "Footer3";
        private const string USE_TIPS = "UseTips";
        private const string USE_FEES = "UseFees";
        private const string USE_LEVEL2 = "UseLevel2";

        private EasyIntegrator ei;

        public ReceiptFields(EasyIntegrator ei)
        {
            this.ei = ei;
        }

        public void clear()
        {
            LicenseName = string.Empty;
            StoreName = string.Empty;
            MerchantNumber = string.Empty;
            StoreAddress1 = string.Empty;
            StoreAddress2 = string.Empty;
            CityStateZip = string.Empty;
            StorePhone = string.Empty;
            Footer1 = string.Empty;
            Footer2 = string.Empty;
            Footer3 = string.Empty;
            UseTips = false;
            UseFees = false;
            UseLevel2 = false;
        }

        internal void setReceipt(XmlElement elem)
        {
            try
            {
                // If getElement or any getField throws, the empty catch below stops the sequence.
                // Properties assigned before the failure take the new values, and the rest keep
                // their old ones.
                XmlElement receiptElem = BRITETECUtils.getElement(elem, "Receipt");
                LicenseName = BRITETECUtils.getField(receiptElem, LICENSE_NAME);
                StoreName = BRITETECUtils.getField(receiptElem, STORE_NAME);
                MerchantNumber = BRITETECUtils.getField(receiptElem, MERCHANT_NUMBER);
                StoreAddress1 = BRITETECUtils.getField(receiptElem, STORE_ADDRESS);
                StoreAddress2 = BRITETECUtils.getField(receiptElem, STORE_ADDRESS2);
                // CityStateZip is read from the field named "City", and StoreAddress1 from
                // "StoreAddress", so these XML names differ from the property names.
                CityStateZip = BRITETECUtils.getField(receiptElem, CITY);
                StorePhone = BRITETECUtils.getField(receiptElem, STORE_PHONE);
                Footer1 = BRITETECUtils.getField(receiptElem, FOOTER1);
                Footer2 = BRITETECUtils.getField(receiptElem, FOOTER2);
                Footer3 = BRITETECUtils.getField(receiptElem, FOOTER3);
                // The flags are read through ei at call time, so a null ei or a null configFields
                // ends in the catch with the Use flags left unchanged.
                UseTips = ei.configFields.UseTips;
                UseFees = ei.configFields.UseFees;
                UseLevel2 = ei.configFields.UseLevel2;
            }
            catch (Exception) { }
        }
    }
}
