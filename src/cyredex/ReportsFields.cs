/*
 * Collects report parameters and runs report commands through the shared EasyIntegrator. Each
 * command method copies its parameters from easyIntegrator.reportsFields into
 * easyIntegrator.transFields. proxy.transFieldsToXml then serializes them under the command name,
 * and sendCommand sends that same name. The reply goes to populateResultsFields, and the method
 * returns resultsFields.ResultStatus. The parameters must therefore be set before a command is
 * called, and detailed results are read from resultsFields afterwards. setResults separately pulls
 * ReportData out of a response document.
 */
using System;
using System.ComponentModel;
using System.Xml;

using BRITETECUtils = cyredex.CIPUtils;

namespace cyredex
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class ReportsFields : IReportsFields
    {
        /// <summary>
        /// Clear gives the date and file name strings their empty values. ReportName and Format
        /// stay null because Clear does not touch them.
        /// </summary>
        internal ReportsFields(EasyIntegrator easyIntegrator)
        {
            this.easyIntegrator = easyIntegrator;
            Clear();
        }

        private static string DATE_TIME_END = "DateTimeEnd";
        private static string DATE_TIME_START = "DateTimeStart";
        private static string TRANS_CURRENT = "TransCurrent";
        private static string TRANS_HISTORY = "TransHistory";
        private static int MAX_RECORDS_QUERIED = 1000;
        private const string REPORTNAME = "ReportName";
        private const string REPORTFORMAT = "Format";

        private EasyIntegrator easyIntegrator;
        private bool IncludeOpenBatchInHistory = false;
        private string m_DateTimeStart = "";
        private string m_DateTimeEnd = "";
        private string m_ReportData = "";
        private string m_ReportFileName = "";

        public string DateTimeStart
        {
            get { return m_DateTimeStart; }
            set { m_DateTimeStart = value; }
        }

        public string DateTimeEnd
        {
            get { return m_DateTimeEnd; }
            set { m_DateTimeEnd = value; }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public string ReportData
        {
            get { return m_ReportData; }
            set { m_ReportData = value; }
        }

        public string ReportName { get; set; }
        public string Format { get; set; }

        public string ReportFileName
        {
            get { return m_ReportFileName; }
            set { m_ReportFileName = value; }
        }

        public bool ReportOpenBatchToFile()
        {
            try
            {
                // Only the file name is passed on; the date range is not copied for this command.
                easyIntegrator.transFields.fileName = easyIntegrator.reportsFields.ReportFileName;

                /*_____________________________first send to server_________________________*/
                easyIntegrator.proxy.transFieldsToXml(easyIntegrator, "", "",
                    "ReportOpenBatchToFile");
                string results = easyIntegrator.proxy.sendCommand("ReportOpenBatchToFile", false);

                easyIntegrator.populateResultsFields(results, false);

                return easyIntegrator.resultsFields.ResultStatus;
            }
            catch (Exception ex)
            {
                // On any exception, the error is shown and the method falls through to return
                // false. Callers therefore get false both when the server refuses and when the
                // call itself fails.
                BRITETECUtils.showException(ex);
            }

            return false;
        }

        public bool ReportTransactionsToFile()
        {
            try
            {
                // The file name, start and end strings are copied as given; no date parsing or
                // range check happens here.
                easyIntegrator.transFields.fileName = easyIntegrator.reportsFields.ReportFileName;
                easyIntegrator.transFields.fromDate = easyIntegrator.reportsFields.DateTimeStart;
                easyIntegrator.transFields.toDate = easyIntegrator.reportsFields.DateTimeEnd;

                /*_____________________________first send to server_________________________*/
                easyIntegrator.proxy.transFieldsToXml(easyIntegrator, "", "",
                    "ReportTransactionsToFile");
                string results = easyIntegrator.proxy.sendCommand("ReportTransactionsToFile", false);

                easyIntegrator.populateResultsFields(results, false);

                return easyIntegrator.resultsFields.ResultStatus;
            }
            catch (Exception ex)
            {
                BRITETECUtils.showException(ex);
            }

            return false;
        }

        /// <summary>
        /// Unlike the two ToFile methods, GetReport has no try/catch. A failure in serializing,
        /// sending or parsing therefore propagates to the caller instead of returning false.
        /// </summary>
        public bool GetReport()
        {
            /*_____________________________first send to server_________________________*/
            easyIntegrator.transFields.ReportName = easyIntegrator.reportsFields.ReportName;
            easyIntegrator.transFields.fromDate = easyIntegrator.reportsFields.DateTimeStart;
            easyIntegrator.transFields.toDate = easyIntegrator.reportsFields.DateTimeEnd;
            easyIntegrator.transFields.Format = easyIntegrator.reportsFields.Format;

            easyIntegrator.proxy.transFieldsToXml(easyIntegrator, "", "",
                    "GetReport");
            string results = easyIntegrator.proxy.sendCommand("GetReport", false);

            easyIntegrator.populateResultsFields(results, false);

            return easyIntegrator.resultsFields.ResultStatus;

        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ReportOpenBatch()
        {
            // Does not contact the server. It marks the shared result as failed and returns false,
            // so resultsFields.ResultStatus matches the return value.
            easyIntegrator.resultsFields.ResultStatus = false;
            return false;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ReportHistory()
        {
            // Behaves exactly like ReportOpenBatch: no server call, a failed shared status and a
            // false return.
            easyIntegrator.resultsFields.ResultStatus = false;
            return false;
        }

        public void Clear()
        {
            // Resets the start, end and file name strings and the open-batch flag. ReportName,
            // Format and ReportData keep their values.
            DateTimeStart = DateTimeEnd = ReportFileName = "";
            IncludeOpenBatchInHistory = false;
        }

        internal void setResults(XmlDocument docResults)
        {
            XmlElement root = docResults.DocumentElement;
            // Expects a "ReportsFields" child under the document root. GetAttribute yields an
            // empty string when that element has no ReportData attribute.
            XmlElement repFldsElem = BRITETECUtils.getElement(root, "ReportsFields");

            ReportData = repFldsElem.GetAttribute("ReportData");
        }
    }
}
