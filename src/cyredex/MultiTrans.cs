/*
 * Implements IMultiTrans for COM callers with its members hidden from editor browsing. The public
 * methods do nothing or return null, and the internal counters return zero. The exception is
 * Amount, which totals the values stored in transList.
 */
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ComponentModel;

namespace cyredex
{
	[EditorBrowsable( EditorBrowsableState.Never )]
	[ClassInterface( ClassInterfaceType.None )]
	public sealed class MultiTrans : IMultiTrans
	{
		/// <summary>
		/// Maps a key to an amount boxed as a double, and Amount reads every value.
		/// </summary>
		internal Hashtable transList = new Hashtable();
		internal Hashtable resultsList = null;
        internal Hashtable resultsFeeList = null;

        private EasyIntegrator easyIntegrator;

        internal MultiTrans(EasyIntegrator easyIntegrator)
        {
            this.easyIntegrator = easyIntegrator;
        }

        [EditorBrowsable( EditorBrowsableState.Never )]
		public void AddTransaction( string Port, double Amount ) { }

		[EditorBrowsable( EditorBrowsableState.Never )]
		public ResultsFields GetResults( string Port ) { return null; }

        [EditorBrowsable( EditorBrowsableState.Never )]
        public ResultsFields GetFeeResults( string Port ) { return null; }

		internal double AmountCreditFee { get { return 0; } }

		internal double AmountDebitFee { get { return 0; } }

		internal double Amount
		{
			get
			{
				double total = 0;
				foreach ( object key in transList.Keys )
				{
					// Each value is unboxed with a direct cast, so it must be stored as a double,
					// since a boxed int would throw InvalidCastException. For example, values 10.0
					// and 5.5 give 15.5, and an empty table gives 0.
					total += ( double ) transList[ key ];
				}
				return total;
			}
		}

		[EditorBrowsable( EditorBrowsableState.Never )]
		public void Clear() { }

		internal void setResults( string port, EasyIntegrator easyIntegrator ) { }

		internal string showResults() { return ""; }

		internal void setResultsTimeout( string port, double amountProcessed ) { }

		internal int TransactionCount { get { return 0; } }

		internal double AmountProcessed { get { return 0; } }

		internal double AmountApproved { get { return 0; } }

		internal double AmountFeeProcessed() { return 0; }

		internal double AmountFeeApproved() { return 0; }
	}
}
