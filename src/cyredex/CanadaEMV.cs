/*
 * Builds newline-terminated "number=value" text fields for an EMV transaction message tied to an
 * EasyIntegrator. The helpers return an empty string when an amount is zero or a text is blank, so
 * their results can be joined without producing empty fields. Field 2 carries the transaction
 * type, looked up in a static table shared by all instances. Each instance keeps a counter and two
 * reference values that are clipped to 12 characters.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Windows.Forms;

namespace cyredex
{
    class CanadaEMV
    {
        private EasyIntegrator ei;
        /// <summary>
        /// Each read pre-increments the counter, so the first read yields 1 and the next yields 2;
        /// even reading it for inspection advances it.
        /// </summary>
        private int transID { get { return ++m_transID;  } }
        private int m_transID = 0;
        /// <summary>
        /// A value longer than 12 characters keeps only its first 12 before padding, and a null
        /// value throws on Length.
        /// </summary>
        private string rrn { get { return m_rrn;}  set { if (value.Length > 12) value = value.Substring(0, 12); m_rrn = CIPUtils.padZeros(value,12); } } 
        private string m_rrn = "";
        private string pgtr { get { return m_pgtr; } set { if (value.Length > 12) value = value.Substring(0, 12); m_pgtr = value; } }
        private string m_pgtr = "";

        static Hashtable hashTransactions;
        static Hashtable hashResultMessage;
        static Hashtable hashCardType;
        public CanadaEMV(EasyIntegrator ei)
        {
            this.ei = ei;
        }


        private static string newLine() { return Environment.NewLine; }
        private string getDouble(int field, double amount)
        {
            if (amount == 0) return "";
            else return field + "=" + CIPUtils.formatAsAmount(amount) + newLine();
        }
        private string getString(int field, string value)
        {
            if (CIPUtils.isBlank(value)) return "";
            else return field + "=" + value + newLine();
        }
        private string getTransType(string transaction)
        {
            // If the key is missing, the Hashtable indexer returns null, which concatenates as
            // empty and leaves just "2=" and a newline.
            return "2=" + hashTransactions[transaction] + newLine();
        }
        private string getPGTR(string value)
        {
            try
            {
                // For "ABCDEFGHIJKLMNOP" this returns "MNOP". A string shorter than 12 characters
                // throws here, and the catch returns the whole value instead.
                return value.Substring(12);
            }
            catch (Exception)
            {
                return value;
            }
        }
        internal static string register(int port)
        {
            return "";
        }

        static Socket socket = null;
        static string IP = "127.0.0.1";

        internal bool process()
        {
            return false;
        }
    }
}
