/*
 * Unit tests that pin down rules the library keeps: how Trans classifies transactions, which
 * fields EasyIntegrator sends and how it reads replies, port fallback, log rollover and masking,
 * SocketClient framing and error reporting, signature saving, and cipupdater assembly
 * serialization and update steps. Most tests build a fresh EasyIntegrator and check one property
 * or return value. The log, socket and updater tests work with real files, loopback sockets or
 * shell scripts and clean up afterward. The class is in the "server" collection, so it shares
 * ServerFixture and never runs in parallel with the other tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace cyredex.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, grouped by part.
    /// </summary>
    [Collection("server")]
    public class RuleTests
    {
        /// <summary>
        /// A VOID depends on its second argument: an account starting with "G" counts as gift,
        /// while a plain number or no account does not. Null or empty input gives false or null
        /// instead of throwing.
        /// </summary>
        [Fact]
        public void TransRules()
        {
            Assert.True(Trans.needsApproval(Trans.CREDIT_FORCE));
            Assert.True(Trans.needsApproval(Trans.GIFT_VOID_REDEEM));
            Assert.False(Trans.needsApproval(Trans.CREDIT_SALE));
            Assert.False(Trans.needsApproval(null));

            Assert.True(Trans.isGift(Trans.GIFT_BALANCE));
            Assert.True(Trans.isGift(Trans.VOID, "G123"));
            Assert.False(Trans.isGift(Trans.VOID, "123"));
            Assert.False(Trans.isGift(Trans.VOID));

            Assert.True(Trans.noTimeout(Trans.SETUP));
            Assert.False(Trans.noTimeout(Trans.CREDIT_SALE));
            Assert.False(Trans.noTimeout(""));

            Assert.Equal("Credit Sale", Trans.getTransCaption(Trans.CREDIT_SALE));
            Assert.Equal("Unknown", Trans.getTransCaption("Unknown"));
            Assert.Null(Trans.getTransCaption(null));
        }

        [Fact]
        public void TransFieldsSendAccountDataOnlyWithEncryptedSwipeOrAGiftType()
        {
            var ei = new EasyIntegrator();
            // Each call loads a fresh Document and sets AccountData again, so the result depends
            // only on the transaction type and the EncryptedSwipe setting. Without encrypted
            // swipe, only gift types carry AccountData.
            Func<string, bool> sendsAccount = trans =>
            {
                var doc = new XmlDocument();
                doc.LoadXml("<Document/>");
                ei.transFields.AccountData = "4111111111111111";
                return ei.transFields.setFields(doc, trans).HasAttribute("AccountData");
            };
            Assert.False(sendsAccount(Trans.CREDIT_SALE));
            Assert.True(sendsAccount(Trans.GIFT_REDEEM));
            ei.configFields.EncryptedSwipe = true;
            Assert.True(sendsAccount(Trans.CREDIT_SALE));
        }

        [Fact]
        public void BlankAndNonXmlRepliesEndAsAFailedResult()
        {
            var ei = new EasyIntegrator();
            // ResultStatus starts true so the test proves populateResultsFields clears it. An
            // empty reply gives a message starting "No Reply", and non-XML text is kept word for
            // word as the message.
            ei.resultsFields.ResultStatus = true;
            ei.populateResultsFields("", true);
            Assert.False(ei.resultsFields.ResultStatus);
            Assert.StartsWith("No Reply", ei.resultsFields.ResultMessage);

            ei.populateResultsFields("Server busy", true);
            Assert.False(ei.resultsFields.ResultStatus);
            Assert.Equal("Server busy", ei.resultsFields.ResultMessage);
        }

        [Fact]
        public void ResultMessageFlattensNewLines()
        {
            var ei = new EasyIntegrator();
            // The setter replaces the platform newline with " - ", so the two lines read back as
            // "Declined - Call bank".
            ei.resultsFields.ResultMessage = "Declined" + Environment.NewLine + "Call bank";
            Assert.Equal("Declined - Call bank", ei.resultsFields.ResultMessage);
        }

        [Fact]
        public void EiPortFallsBackBelow500()
        {
            var ei = new EasyIntegrator();
            var doc = new XmlDocument();
            doc.LoadXml("<Params EiPort=\"80\" />");
            // 80 is below 500, so it is replaced by CommunicationFields.EI_PORT. The second
            // setFields call on the same object shows that 8100 is kept and overwrites the earlier
            // value.
            ei.communicationFields.setFields(doc.DocumentElement);
            Assert.Equal(CommunicationFields.EI_PORT, ei.communicationFields.EiPort);
            doc.DocumentElement.SetAttribute("EiPort", "8100");
            ei.communicationFields.setFields(doc.DocumentElement);
            Assert.Equal(8100, ei.communicationFields.EiPort);
        }

        [Fact]
        public void MultiTransAmountIsZeroWithNoTransactions()
        {
            Assert.Equal(0, new EasyIntegrator().multiTrans.Amount);
        }

        [Fact]
        public void LogRollsOverIntoAFreshFile()
        {
            // The log folder and limits file are shared across the machine, so any existing limits
            // file is saved here and put back in finally.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PaymentProcessingPartners", "Log", "cyredex") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            string limits = dir + "LogFileSizeLimitsDLL.xml";
            string saved = File.Exists(limits) ? File.ReadAllText(limits) : null;
            // The second file is left from a run before the numbering wrapped around.
            string second = dir + "Cip" + Process.GetCurrentProcess().SessionId + "-2DLL.log";
            // The 5000 'x' characters prefill file 2. After the rollover, that file is expected to
            // start fresh rather than be appended to.
            File.WriteAllText(second, new string('x', 5000));
            // MaxLines 3 with CurrentFile 1 puts a rollover to file 2 within a few lines.
            File.WriteAllText(limits, "<Document MaxFiles=\"2\" MaxLines=\"3\" CurrentFile=\"1\" StopLogging=\"False\" />");
            try
            {
                var log = new Log();
                log.setEI(new EasyIntegrator());
                // Logs until the limits file reports CurrentFile 2, at most four lines, so the
                // next line is the first one written to the fresh file.
                for (int i = 0; i < 4 && !File.ReadAllText(limits).Contains("CurrentFile=\"2\""); i++)
                    log.log("line " + i);
                log.log("after the rollover");

                string text = File.ReadAllText(second);
                Assert.DoesNotContain("xxx", text);
                Assert.Contains("after the rollover", text);
            }
            finally
            {
                if (saved == null)
                    File.Delete(limits);
                else
                    File.WriteAllText(limits, saved);
            }
        }

        [Fact]
        public void SocketClientKeepsASplitReplyWholeAndReportsASendToAClosedConnection()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new SocketClient(((IPEndPoint)listener.LocalEndpoint).Port);
            Assert.True(client.Connect());
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                byte[] first = Encoding.UTF8.GetBytes("<Document Name=\"Café\"");
                byte[] rest = Encoding.UTF8.GetBytes(" />\u0003");
                peer.GetStream().Write(first, 0, first.Length);
                Thread.Sleep(200);
                peer.GetStream().Write(rest, 0, rest.Length);
                for (int i = 0; i < 50 && client.RxMessage.IndexOf('\u0003') < 0; i++)
                    Thread.Sleep(50);
                Assert.Equal("<Document Name=\"Café\" />\u0003", client.RxMessage);
            }

            Assert.True(client.Connect());
            using (TcpClient peer = listener.AcceptTcpClient())
                peer.LingerState = new LingerOption(true, 0);
            Thread.Sleep(200);
            // LastError is cleared first so a leftover error from the earlier exchange can't
            // satisfy the check.
            client.LastError = "";
            client.SendMessage(new string('x', 1 << 20));
            Assert.NotEqual("", client.LastError);
            client.CloseSocket();
            listener.Stop();
        }

        [Fact]
        public void ASignatureOfSomeHundredPointsIsSaved()
        {
            string file = Path.GetTempFileName();
            // The signature string is 1112 identical characters. The test only checks that
            // saveAsBMP writes a non-empty file.
            using (var dialog = new DlgShowSignature(new string('!', 1112)))
                dialog.saveAsBMP(file);
            Assert.True(new FileInfo(file).Length > 0);
            File.Delete(file);
        }

        [Fact]
        public void LogMasksDigitsAndAttributeValues()
        {
            // A long digit run keeps only its last four digits: 16 digits become 12 asterisks plus
            // "1111". A six-digit run is left as it is.
            Assert.Equal("card ************1111", Log.maskDigits("card 4111111111111111"));
            Assert.Equal("order 123456", Log.maskDigits("order 123456"));

            // Attributes not in the list have letters turned into Z and digits into 9, so "ab12"
            // becomes "ZZ99". Command is in the list and stays "Sale".
            string masked = Log.maskTransmission("<Document Account=\"ab12\" Command=\"Sale\" />", new List<string> { "Command" });
            Assert.Equal("<Document Account=\"ZZ99\" Command=\"Sale\" />", masked);
        }

        [Fact]
        public void CustomAssemblySerializesAndDeserializes()
        {
            // Serializing the library's own assembly and reading it back must give an AssCyredex
            // equal to the source. XML with no location, or an empty one, deserializes to null.
            var assembly = new cipupdater.NetAssembly(typeof(EasyIntegrator).Assembly);
            var copy = cipupdater.CustomAssembly.Deserialize(assembly.Serialize());

            Assert.IsType<cipupdater.AssCyredex>(copy);
            Assert.True(copy.IsEqual(assembly));
            Assert.Null(cipupdater.CustomAssembly.Deserialize("<Assembly><name>cyredex</name></Assembly>"));
            Assert.Null(cipupdater.CustomAssembly.Deserialize("<Assembly><name>cyredex</name><location></location></Assembly>"));
        }

        /// <summary>
        /// Writes a POSIX shell script and marks it executable with chmod, so tests can place fake
        /// programs where the updater expects .exe files.
        /// </summary>
        private static void Script(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        [Fact]
        public void EIServerUpdateExtractsAndMovesIntoALocationWithSpaces()
        {
            string root = Path.Combine(Path.GetTempPath(), "ei update " + Guid.NewGuid().ToString("N"));
            string location = Path.Combine(root, "install dir") + Path.DirectorySeparatorChar;
            string download = Path.Combine(root, "download") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(location);
            Directory.CreateDirectory(download);
            // The self-extractor leaves a MoveDevices.bat in its /t: folder; that one records where it was told to move.
            Script(download + "EIServerUpdater.exe", "t=\"${2#/t:}\"\nprintf '#!/bin/sh\\necho \"$1\" > \"$1moved.txt\"\\n' > \"${t}MoveDevices.bat\"\nchmod +x \"${t}MoveDevices.bat\"");

            var update = new cipupdater.AssEasyIntegrator { Location = location };
            Assert.True(update.UpdateAssembly(download));
            // The content of moved.txt shows MoveDevices.bat received the whole location, spaces
            // included, as a single argument.
            Assert.Equal(location, File.ReadAllText(location + "moved.txt").Trim());
            Directory.Delete(root, true);
        }

        [Fact]
        public void ServerInstallerRunsOnlyWhenSigned()
        {
            string location = Path.Combine(Path.GetTempPath(), "cipserver " + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(location);
            // The fake ChargeItProUpdater.exe creates ran.txt beside itself if it ever runs, and
            // it carries no signature.
            Script(location + "ChargeItProUpdater.exe", "touch \"$(dirname \"$0\")/ran.txt\"");

            var cipserver = new cipupdater.AssCipserver { Location = location };
            Exception refused = null;
            // PrepareToUpdate runs on a background thread so a hang cannot block the run. The test
            // expects it to throw within 10 seconds.
            var update = new Thread(() => { try { cipserver.PrepareToUpdate("2.0"); } catch (Exception e) { refused = e; } }) { IsBackground = true };
            update.Start();
            Assert.True(update.Join(10000));
            Assert.NotNull(refused);
            // The half-second wait gives a launched installer time to create ran.txt before the
            // check.
            Thread.Sleep(500);
            Assert.False(File.Exists(location + "ran.txt"));
            Directory.Delete(location, true);
        }
    }
}
