using System.Xml;

namespace cyredex
{
    /// <summary>
    /// The customer and stored payment that a transaction refers to, with the security flags that
    /// go with every request.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class Customer
    {
        private EasyIntegrator easyIntegrator;

        public SecurityFields securityFields { get; set; }
        public CustomerFields customerFields { get; set; }

        public string CustomerRef { get; set; }
        public string PaymentID { get; set; }

        internal Customer(EasyIntegrator easyIntegrator)
        {
            this.easyIntegrator = easyIntegrator;
            securityFields = new SecurityFields();
            customerFields = new CustomerFields();
            Clear();
        }

        public void Clear()
        {
            CustomerRef = PaymentID = "";
            customerFields.Clear();
        }
    }

    /// <summary>
    /// The request's and reply's CustomerFields: the customer reference and payment id.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class CustomerFields
    {
        private const string CUSTOMER_FIELDS = "CustomerFields";
        private const string CUSTOMER_REF = "CustomerRef";
        private const string PAYMENT_ID = "PaymentID";

        public string CustomerRef { get; set; }
        public string PaymentID { get; set; }

        internal CustomerFields()
        {
            Clear();
        }

        public void Clear()
        {
            CustomerRef = PaymentID = "";
        }

        internal XmlElement setFields(XmlDocument docRequest)
        {
            XmlElement elem = CIPUtils.getElement(docRequest.DocumentElement, CUSTOMER_FIELDS);
            elem.SetAttribute(CUSTOMER_REF, CustomerRef);
            elem.SetAttribute(PAYMENT_ID, PaymentID);
            return elem;
        }

        /// <summary>
        /// A reply without them leaves both empty.
        /// </summary>
        internal void populateCustomerFields(XmlElement root)
        {
            CustomerRef = CIPUtils.getField(root, CUSTOMER_REF);
            PaymentID = CIPUtils.getField(root, PAYMENT_ID);
        }
    }
}
