using System.Globalization;
using System.Xml;

namespace cyredex
{
    /// <summary>
    /// Health-account amount breakdown sent along with a transaction request.
    /// </summary>
    public class FSATransFields : IFSATransFields
    {
        readonly EasyIntegrator _easyIntegrator;
        private const string _healthCareAmountField = "HealthCareAmount";
        private const string _rxAmountField = "RxAmount";
        private const string _clinicalAmountField = "ClinicalAmount";
        private const string _visionAmountField = "VisionAmount";
        private const string _dentalAmountField = "DentalAmount";
        private const string _copayAmountField = "CopayAmount";
        private const string _fsaTransFieldsElement = "FSATransFields";
        /// <summary>
        /// Health care amount of transaction without tax.
        /// </summary>
        public double HealthCareAmount { get; set; }
        /// <summary>
        /// Rx amount of transaction without tax.
        /// </summary>
        public double RxAmount { get; set; }
        /// <summary>
        /// Clinical amount of transaction without tax.
        /// </summary>
        public double ClinicalAmount { get; set; }
        /// <summary>
        /// Vision amount of transaction without tax.
        /// </summary>
        public double VisionAmount { get; set; }
        /// <summary>
        /// Dental amount of transaction without tax.
        /// </summary>
        public double DentalAmount { get; set; }
        /// <summary>
        /// Copay amount of transaction without tax.
        /// </summary>
        public double CopayAmount { get; set; }

        public FSATransFields(EasyIntegrator easyIntegrator)
        {
            _easyIntegrator = easyIntegrator;
        }

        /// <summary>
        /// Each amount is written in the invariant culture, so 12.5 is "12.5" under any locale.
        /// </summary>
        public void SetFields(XmlDocument docRequest)
        {
            XmlElement requestEl = docRequest.DocumentElement;
            XmlElement fsaTransFieldsEl = CIPUtils.getElement(docRequest.DocumentElement, _fsaTransFieldsElement);
            requestEl.AppendChild(fsaTransFieldsEl);

            fsaTransFieldsEl.SetAttribute(_healthCareAmountField, HealthCareAmount.ToString(CultureInfo.InvariantCulture));
            fsaTransFieldsEl.SetAttribute(_rxAmountField, RxAmount.ToString(CultureInfo.InvariantCulture));
            fsaTransFieldsEl.SetAttribute(_clinicalAmountField, ClinicalAmount.ToString(CultureInfo.InvariantCulture));
            fsaTransFieldsEl.SetAttribute(_dentalAmountField, DentalAmount.ToString(CultureInfo.InvariantCulture));
            fsaTransFieldsEl.SetAttribute(_visionAmountField, VisionAmount.ToString(CultureInfo.InvariantCulture));
            fsaTransFieldsEl.SetAttribute(_copayAmountField, CopayAmount.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sets all six amounts to zero; the owner reference is kept.
        /// </summary>
        public void Clear()
        {
            HealthCareAmount = RxAmount = ClinicalAmount = VisionAmount = DentalAmount = CopayAmount = 0.00;
        }
    }
}
