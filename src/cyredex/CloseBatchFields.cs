/*
 * Holds the batch number and total that a CloseBatch reply reports, read from attributes of the
 * reply's root element.
 */
using System.Xml;

namespace cyredex
{
    /// <summary>
    /// What the CloseBatch reply says of the batch it closed.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class CloseBatchFields
    {
        public string BatchNumber { get; set; }
        public double AmountTotal { get; set; }

        internal CloseBatchFields()
        {
            Clear();
        }

        public void Clear()
        {
            BatchNumber = "";
            AmountTotal = 0.0;
        }

        internal void setResults(XmlDocument docResults)
        {
            XmlElement root = docResults.DocumentElement;
            BatchNumber = CIPUtils.getField(root, "BatchNumber");
            // Missing attributes read as "" and 0.0, the same values Clear sets, so a bare reply
            // looks like no result.
            AmountTotal = CIPUtils.getDoubleField(root, "AmountTotal");
        }
    }
}
