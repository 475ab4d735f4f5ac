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
        /// Each amount is written with the default double ToString, which follows the current
        /// culture, so 12.5 may appear as "12,5" under some locales.
        /// </summary>
        public void SetFields(XmlDocument docRequest)
        {
            XmlElement requestEl = docRequest.DocumentElement;
            XmlElement fsaTransFieldsEl = CIPUtils.getElement(docRequest.DocumentElement, _fsaTransFieldsElement);
            requestEl.AppendChild(fsaTransFieldsEl);

            fsaTransFieldsEl.SetAttribute(_healthCareAmountField, HealthCareAmount.ToString());
            fsaTransFieldsEl.SetAttribute(_rxAmountField, RxAmount.ToString());
            fsaTransFieldsEl.SetAttribute(_clinicalAmountField, ClinicalAmount.ToString());
            fsaTransFieldsEl.SetAttribute(_dentalAmountField, DentalAmount.ToString());
            fsaTransFieldsEl.SetAttribute(_visionAmountField, VisionAmount.ToString());
            fsaTransFieldsEl.SetAttribute(_copayAmountField, CopayAmount.ToString());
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
