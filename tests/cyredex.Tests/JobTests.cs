/*
 * Drives each EasyIntegrator job against a local payment server shared through ServerFixture.
 * Tests in the "server" collection run one at a time against that same server, so batch numbers
 * and transaction lists carry over between tests. Each test builds its integrator with
 * server.NewEI, optionally adding setup attributes. It then sets the field objects, calls a job
 * and checks the results fields or the request document the proxy sent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Xunit;

namespace cyredex.Tests
{
    /// <summary>
    /// One short test a job, through EasyIntegrator as a point-of-sale program uses it.
    /// </summary>
    [Collection("server")]
    public class JobTests
    {
        private const string Card = "4111111111111111";
        private readonly ServerFixture server;

        public JobTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Sets the amount and card, runs a CreditSale and returns the new transaction's id, so
        /// later steps can void, tip or find it in a report.
        /// </summary>
        private string Sale(EasyIntegrator ei, double amount)
        {
            ei.transFields.AmountTotal = amount;
            ei.transFields.AccountData = Card;
            Assert.True(ei.CreditSale(), ei.resultsFields.ResultMessage);
            return ei.resultsFields.UniqueTransID;
        }

        [Fact]
        public void LoadSetupAndDevicesReachTheFieldsAndTheNextRequest()
        {
            // The file is deleted first so that its existence afterwards shows that building the
            // integrator wrote it.
            string proxyLocation = ServerFixture.UserPath + "ProxyLocation.txt";
            File.Delete(proxyLocation);
            var ei = server.NewEI("TimeToWait=\"45000\" UseTips=\"true\"");

            Assert.Equal(45000, ei.communicationFields.TimeToWait);
            Assert.Equal(server.Port, ei.communicationFields.EiPort);
            Assert.Equal(ServerFixture.UserPath, ei.configFields.UserPath);
            Assert.True(ei.configFields.UseTips);
            Assert.True(File.Exists(proxyLocation));

            Assert.True(ei.LoadDevices("<Devices><Device Name=\"Pinpad1\" /></Devices>"));
            Assert.NotNull(ei.proxy.docSetup.SelectSingleNode("/Document/Devices/Device[@Name='Pinpad1']"));

            // Changing TimeToWait after setup must show up in the next request's Params, so the
            // field is read when each request is built, not fixed at setup.
            ei.communicationFields.TimeToWait = 30000;
            Assert.True(ei.AccountActive());
            Assert.Equal("30000", ((XmlElement)ei.proxy.docRequest.SelectSingleNode("/Document/Params")).GetAttribute("TimeToWait"));
        }

        [Fact]
        public void SetupAndSetDevicesReturnTheServerReply()
        {
            var ei = server.NewEI();
            Assert.Contains("Command=\"Setup\"", ei.Setup(server.Setup()));
            string reply = ei.SetDevices("<Document><Devices /></Document>");
            Assert.Contains("Command=\"SetDevices\"", reply);
            Assert.Contains("ResultStatus=\"true\"", reply);

            // A setup string with an XML declaration and a Devices root still ends up as Devices
            // under the request's Document element.
            Assert.Contains("Command=\"Setup\"", ei.Setup("<?xml version=\"1.0\"?><Devices><Device Name=\"Pinpad1\" /></Devices>"));
            Assert.NotNull(ei.proxy.docRequest.SelectSingleNode("/Document/Devices/Device[@Name='Pinpad1']"));
        }

        [Fact]
        public void VersionAnswersTheServersVersion()
        {
            Assert.Equal("6.0.0.0", server.NewEI().Version);
        }

        [Fact]
        public void CreditSaleIsApprovedAndAZeroAmountDeclined()
        {
            var ei = server.NewEI("EncryptedSwipe=\"true\"");
            string id = Sale(ei, 12.5);

            ResultsFields r = ei.resultsFields;
            Assert.Equal("************1111", r.MaskedAccount);
            Assert.False(string.IsNullOrEmpty(r.ApprovalNumberResult));
            Assert.False(string.IsNullOrEmpty(id));
            Assert.Equal(12.5, r.AmountProcessed);
            Assert.Equal("Test Store", r.receiptFields.StoreName);
            // After a transaction the integrator clears AccountData, so the card must be set again
            // for the next sale.
            Assert.Equal("", ei.transFields.AccountData);

            // A zero amount is refused by the server with "Invalid Amount", and CreditSale returns
            // false.
            ei.transFields.AmountTotal = 0;
            ei.transFields.AccountData = Card;
            Assert.False(ei.CreditSale());
            Assert.Equal("Invalid Amount", ei.resultsFields.ResultMessage);

            // A locale with a decimal comma still sends the amounts with a point.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE, 2.5 would format as "2,5". The request must still carry "2.5", and the
            // reply's 12.5 must parse back as 12.5.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                ei.fsaTransFields.HealthCareAmount = 2.5;
                Sale(ei, 12.5);
                Assert.Equal(12.5, ei.resultsFields.AmountProcessed);
                Assert.Equal("2.5", ((XmlElement)ei.proxy.docRequest.SelectSingleNode("/Document/FSATransFields")).GetAttribute("HealthCareAmount"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TheOtherTransactionsReachTheServerUnderTheirCommandNames()
        {
            var ei = server.NewEI("EncryptedSwipe=\"true\"");
            // The helper sets the card and an amount of 20 before calling fill, so fill can
            // override either. It then checks that the reply echoes the command name.
            Action<string, Func<bool>, Action> run = (command, transaction, fill) =>
            {
                ei.transFields.AccountData = Card;
                ei.transFields.AmountTotal = 20;
                fill?.Invoke();
                Assert.True(transaction(), command + ": " + ei.resultsFields.ResultMessage);
                Assert.Equal(command, ei.resultsFields.TransactionType);
            };
            string sale = Sale(ei, 20);

            run("CreditAuth", ei.CreditAuth, null);
            run("CreditForce", ei.CreditForce, () => ei.transFields.ApprovalNumber = "123456");
            run("CreditReturn", ei.CreditReturn, null);
            // A tip of 3 is added to the earlier sale found through UniqueTransRef.
            run("CreditAddTip", ei.CreditAddTip, () => { ei.transFields.UniqueTransRef = sale; ei.transFields.AmountTip = 3; });
            run("CreditSaveCard", ei.CreditSaveCard, null);
            // The void runs after the tip and refers to the same sale.
            run("Void", ei.GenericVoid, () => ei.transFields.UniqueTransRef = sale);
            run("DebitSale", ei.DebitSale, null);
            // DebitReturn is expected to reach the server as the CreditReturn command.
            run("CreditReturn", ei.DebitReturn, null);
            run("GiftAddValue", ei.GiftAddValue, () => ei.transFields.AccountData = "6000111122223333");
            // 20 added to the gift card, then 5 redeemed, leaves a balance of 15.
            run("GiftRedeem", ei.GiftRedeem, () => { ei.transFields.AccountData = "6000111122223333"; ei.transFields.AmountTotal = 5; });
            // GiftRedeemMax asks for 20 but is capped at the balance of 15, so 15 is processed and
            // the balance drops to 0.
            run("GiftRedeemMax", ei.GiftRedeemMax, () => ei.transFields.AccountData = "6000111122223333");
            Assert.Equal(15, ei.resultsFields.AmountProcessed);
            run("GiftBalance", ei.GiftBalance, () => ei.transFields.AccountData = "6000111122223333");
            Assert.Equal(0, ei.resultsFields.AmountBalance);
            run("ACHSale", ei.ACHSale, null);
            run("ACHReturn", ei.ACHReturn, null);
        }

        [Fact]
        public void ShowFormReturnsTheButtonOfTheReply()
        {
            var ei = server.NewEI();
            ei.formFields.Title = "Receipt";
            // Button 1 is blank, so the first button with text is 2, and that is the result
            // expected back.
            ei.formFields.Button1Text = "";
            ei.formFields.Button2Text = "Print";
            Assert.True(ei.ShowForm());
            Assert.Equal(2, ei.formFields.Result);
        }

        [Fact]
        public void CloseBatchFillsTheBatchFields()
        {
            var ei = server.NewEI("EncryptedSwipe=\"true\"");
            // The first close ends whatever batch earlier tests left open, so the next batch holds
            // only the 7.25 sale.
            Assert.True(ei.CloseBatch());
            int batch = int.Parse(ei.closeBatchFields.BatchNumber);
            Sale(ei, 7.25);

            Assert.True(ei.CloseBatch());
            // Each close advances the batch number by one.
            Assert.Equal((batch + 1).ToString(), ei.closeBatchFields.BatchNumber);
            Assert.Equal(7.25, ei.closeBatchFields.AmountTotal);
            Assert.Equal(ei.closeBatchFields.BatchNumber, ei.resultsFields.BatchNumber);
            Assert.True(ei.resultsFields.ResultStatus);
        }

        [Fact]
        public void ReportsLeaveTheirDataInTheFileAndInReportData()
        {
            var ei = server.NewEI("EncryptedSwipe=\"true\"");
            string id = Sale(ei, 9);
            string file = Path.GetTempFileName();

            ei.reportsFields.ReportFileName = file;
            Assert.True(ei.reportsFields.ReportOpenBatchToFile());
            Assert.Contains(id + ",CreditSale,9.00", File.ReadAllText(file));

            File.Delete(file);
            // The "s" sortable format with a window of one hour either side of now takes in the
            // sale just made.
            ei.reportsFields.DateTimeStart = DateTime.Now.AddHours(-1).ToString("s");
            ei.reportsFields.DateTimeEnd = DateTime.Now.AddHours(1).ToString("s");
            Assert.True(ei.reportsFields.ReportTransactionsToFile());
            Assert.Contains(id + ",CreditSale", File.ReadAllText(file));
            File.Delete(file);

            // GetReport returns the report text in ReportData instead of writing a file.
            Assert.True(ei.reportsFields.GetReport());
            Assert.Contains(id + ",CreditSale", ei.reportsFields.ReportData);
        }

        [Fact]
        public void PinpadCommandsReportTheServersStatus()
        {
            var ei = server.NewEI();
            Assert.True(ei.DisplayText("Welcome"));
            ei.ResetPinpad();
            Assert.Equal("ResetPinpad", ei.resultsFields.TransactionType);
            Assert.True(ei.resultsFields.ResultStatus);
            Assert.True(ei.requestSignature());
            Assert.True(ei.PinpadLoaded());
            Assert.True(ei.AccountActive());
            Assert.Equal("AccountActive", ei.resultsFields.TransactionType);
        }

        [Fact]
        public void TheFirstCommandStartsTheServerAndTheNextReusesIt()
        {
            // Stopping the shared server first means the next command must start one.
            ServerFixture.Stop();
            Assert.Empty(ServerFixture.Servers());
            var ei = server.NewEI();

            Assert.True(ei.AccountActive());
            // Only the integrator that started the server holds its process. The second finds the
            // server running, holds none, and the same single process is still the one running.
            Assert.NotNull(ei.proxy.serverProcess);
            int started = ServerFixture.Servers().Single().Id;
            var next = server.NewEI();
            Assert.True(next.AccountActive());
            Assert.Null(next.proxy.serverProcess);
            Assert.Equal(started, ServerFixture.Servers().Single().Id);

            // A server that never listens on the port: the connect attempts give up.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            next.proxy.socketClient = new SocketClient(((IPEndPoint)closed.LocalEndpoint).Port);
            closed.Stop();
            bool connected = true;
            // tryToConnect runs on a background thread so that the join can bound the wait. A
            // result of false after at most 10 seconds shows that the retries give up.
            var attempt = new Thread(() => connected = next.proxy.tryToConnect()) { IsBackground = true };
            attempt.Start();
            Assert.True(attempt.Join(10000));
            Assert.False(connected);
        }

        [Fact]
        public void RequestAndReplyAreLoggedWithTheCardMasked()
        {
            // The card number is passed as UserName so that it appears in the request, and the log
            // must show it masked to its last four digits.
            var ei = server.NewEI($"UserName=\"{Card}\"");
            Assert.True(ei.AccountActive());

            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PaymentProcessingPartners", "Log", "cyredex");
            string log = File.ReadAllText(new DirectoryInfo(logDir).GetFiles("*.log").OrderBy(f => f.LastWriteTime).Last().FullName);
            // LastIndexOf takes the newest request in the most recently written log, which is the
            // one this test sent.
            int request = log.LastIndexOf("Request: <Document><Params");
            Assert.True(request >= 0);
            string tail = log.Substring(request);
            Assert.Contains("************1111", tail);
            Assert.DoesNotContain(Card, tail);
            Assert.Contains("Reply: <Document", tail);
        }

        [Fact]
        public void AReplyWithALocationIdRegistersTheAssembly()
        {
            string file = cipupdater.AppData.UpdaterPath + "TestLocation" + Path.DirectorySeparatorChar + "cyredex.xml";
            // Deleting the file first ensures the assertion reads a file written by this sale, in
            // the folder named after the LocationId.
            File.Delete(file);
            var ei = server.NewEI("EncryptedSwipe=\"true\" LocationId=\"TestLocation\"");
            Sale(ei, 1);

            Assert.Equal("cyredex", cipupdater.CustomAssembly.Deserialize(File.ReadAllText(file)).Name);
        }
    }
}
