// STAND-IN: a small replacement for the local payment server that the library starts and talks
// to. The real server commands pinpads and a processor's gateway and can't be had here; this one
// computes its answers from each request, keeps transactions, batches and gift balances in memory,
// and has no pinpad behind it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

namespace MivoNoEIServer
{
    class Transaction
    {
        public int Id;
        public string Type, MaskedAccount, ApprovalNumber;
        public double Amount;
        public int Batch;
        public DateTime Time;
    }

    static class Program
    {
        const char ETX = (char)3;
        static readonly string Version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        static readonly object Lock = new object();
        static readonly List<Transaction> Transactions = new List<Transaction>();
        static readonly Dictionary<string, double> GiftBalances = new Dictionary<string, double>();
        static int lastId = 1000;
        static int batch = 1;

        static readonly string[] Sales = { "CreditSale", "CreditAuth", "CreditForce", "CreditReturn", "DebitSale", "GiftAddValue", "GiftRedeem", "GiftRedeemMax", "ACHSale", "ACHReturn" };
        static readonly string[] NoAmount = { "Void", "GiftBalance", "CreditSaveCard" };
        static readonly string[] Plain = { "DisplayText", "ResetPinpad", "RequestSignature", "PinpadLoaded", "AccountActive", "Setup", "SetDevices", "EIVersion" };
        static readonly string[] ReceiptFields = { "LicenseName", "StoreName", "MerchantNumber", "StoreAddress", "StoreAddress2", "City", "StorePhone", "Footer1", "Footer2", "Footer3" };

        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0], CultureInfo.InvariantCulture));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        static void Serve(TcpClient client)
        {
            bool stop = false;
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 10000;
                    var request = new MemoryStream();
                    int b;
                    while ((b = stream.ReadByte()) >= 0 && b != ETX)
                        request.WriteByte((byte)b);
                    XmlDocument reply;
                    lock (Lock)
                        reply = Answer(Encoding.UTF8.GetString(request.ToArray()), out stop);
                    byte[] bytes = Encoding.UTF8.GetBytes(reply.OuterXml + ETX);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
            if (stop)
                Environment.Exit(0);
        }

        static XmlElement Child(XmlElement parent, string name)
        {
            return parent == null ? null : parent.SelectSingleNode(name) as XmlElement;
        }

        static string Attr(XmlElement elem, string name)
        {
            return elem == null ? "" : elem.GetAttribute(name);
        }

        static double Amount(XmlElement elem, string name)
        {
            double d;
            return double.TryParse(Attr(elem, name), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        static string Money(double d)
        {
            return d.ToString("0.00", CultureInfo.InvariantCulture);
        }

        static XmlDocument Answer(string text, out bool stop)
        {
            var request = new XmlDocument();
            var reply = new XmlDocument();
            reply.LoadXml("<Document/>");
            XmlElement root = reply.DocumentElement;
            root.SetAttribute("EIVersion", Version);
            stop = false;
            try
            {
                request.LoadXml(text);
            }
            catch (XmlException ex)
            {
                return Result(root, false, "Invalid Request: " + ex.Message);
            }
            XmlElement req = request.DocumentElement;
            string command = req.GetAttribute("Command");
            root.SetAttribute("Command", command);
            root.SetAttribute("TransactionType", command);
            XmlElement fields = Child(req, "TransFields");
            XmlElement setup = Child(req, "Params");

            if (command == "Stop")
            {
                stop = true;
                return Result(root, true, "Stopped");
            }
            if (Plain.Contains(command))
                return Result(root, true, "OK");
            if (command == "ShowForm")
                return ShowForm(root, Child(req, "FormFields"));
            if (command == "CloseBatch")
                return CloseBatch(root);
            if (command == "ReportOpenBatchToFile" || command == "ReportTransactionsToFile" || command == "GetReport")
                return Report(root, command, fields);
            if (Sales.Contains(command) || NoAmount.Contains(command) || command == "CreditAddTip")
                return Transaction(root, command, fields, setup);
            return Result(root, false, "Unknown Command " + command);
        }

        static XmlDocument Result(XmlElement root, bool status, string message)
        {
            root.SetAttribute("ResultStatus", status ? "true" : "false");
            root.SetAttribute("ResultMessage", message);
            return root.OwnerDocument;
        }

        static XmlDocument ShowForm(XmlElement root, XmlElement form)
        {
            XmlElement answer = (XmlElement)root.AppendChild(root.OwnerDocument.ImportNode(form ?? root.OwnerDocument.CreateElement("FormFields"), true));
            for (int i = 1; i <= 4; i++)
                if (Attr(form, "Button" + i + "Text").Trim().Length > 0)
                {
                    answer.SetAttribute("Result", i.ToString(CultureInfo.InvariantCulture));
                    return Result(root, true, "OK");
                }
            answer.SetAttribute("Result", "0");
            return Result(root, false, "No Button");
        }

        static XmlDocument Transaction(XmlElement root, string command, XmlElement fields, XmlElement setup)
        {
            string account = Attr(fields, "AccountData").Trim();
            Transaction original = null;
            double amount = command == "CreditAddTip" ? Amount(fields, "AmountTip") : Amount(fields, "AmountTotal");

            if (command == "Void" || command == "CreditAddTip")
            {
                int id;
                int.TryParse(Attr(fields, "UniqueTransRef"), out id);
                original = Transactions.FirstOrDefault(t => t.Id == id);
                if (original == null)
                    return Result(root, false, "Transaction Not Found");
            }
            if (command == "CreditForce" && Attr(fields, "ApprovalNumber").Trim().Length == 0)
                return Result(root, false, "Approval Number Required");
            if (!NoAmount.Contains(command) && amount <= 0)
                return Result(root, false, "Invalid Amount");

            double balance;
            GiftBalances.TryGetValue(account, out balance);
            if (command == "GiftRedeemMax")
                amount = Math.Min(amount, balance);
            if ((command == "GiftRedeem" || command == "GiftRedeemMax") && (amount <= 0 || amount > balance))
                return Result(root, false, "Insufficient Balance");
            if (command == "GiftAddValue")
                GiftBalances[account] = balance += amount;
            else if (command.StartsWith("GiftRedeem"))
                GiftBalances[account] = balance -= amount;
            if (command.StartsWith("Gift"))
                root.SetAttribute("AmountBalance", Money(balance));

            var t = new Transaction { Id = ++lastId, Type = command, Amount = amount, Batch = batch, Time = DateTime.Now };
            t.ApprovalNumber = command == "CreditForce" ? Attr(fields, "ApprovalNumber") : (100000 + t.Id).ToString(CultureInfo.InvariantCulture);
            t.MaskedAccount = original != null ? original.MaskedAccount
                : account.Length >= 4 ? new string('*', 12) + account.Substring(account.Length - 4) : "";
            if (command == "Void")
            {
                t.Amount = amount = original.Amount;
                Transactions.Remove(original);
            }
            else if (command == "CreditAddTip")
            {
                original.Amount += amount;
                root.SetAttribute("AmountTipped", Money(amount));
            }
            if (command != "Void" && command != "CreditAddTip" && command != "GiftBalance" && command != "CreditSaveCard")
                Transactions.Add(t);

            root.SetAttribute("ApprovalNumberResult", t.ApprovalNumber);
            root.SetAttribute("UniqueTransID", t.Id.ToString(CultureInfo.InvariantCulture));
            root.SetAttribute("AmountProcessed", Money(amount));
            root.SetAttribute("AmountTotal", Money(amount));
            root.SetAttribute("BatchNumber", batch.ToString(CultureInfo.InvariantCulture));
            root.SetAttribute("MaskedAccount", t.MaskedAccount);
            if (command == "CreditSaveCard")
                root.SetAttribute("TokenSaved", "true");
            if (Attr(setup, "LocationId").Trim().Length > 0)
                root.SetAttribute("LocationID", Attr(setup, "LocationId").Trim());
            XmlElement receipt = (XmlElement)root.AppendChild(root.OwnerDocument.CreateElement("Receipt"));
            foreach (string name in ReceiptFields)
                if (setup != null && setup.HasAttribute(name))
                    receipt.SetAttribute(name, setup.GetAttribute(name));
            return Result(root, true, "APPROVED");
        }

        static double Signed(Transaction t)
        {
            return t.Type.EndsWith("Return") ? -t.Amount : t.Amount;
        }

        static XmlDocument CloseBatch(XmlElement root)
        {
            double total = Transactions.Where(t => t.Batch == batch).Sum(t => Signed(t));
            root.SetAttribute("BatchNumber", batch.ToString(CultureInfo.InvariantCulture));
            root.SetAttribute("AmountTotal", Money(total));
            batch++;
            return Result(root, true, "Batch Closed");
        }

        static DateTime Date(XmlElement fields, string name, DateTime fallback)
        {
            DateTime d;
            return DateTime.TryParse(Attr(fields, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : fallback;
        }

        static XmlDocument Report(XmlElement root, string command, XmlElement fields)
        {
            DateTime from = Date(fields, "FromDate", DateTime.MinValue), to = Date(fields, "ToDate", DateTime.MaxValue);
            IEnumerable<Transaction> list = command == "ReportOpenBatchToFile"
                ? Transactions.Where(t => t.Batch == batch)
                : Transactions.Where(t => t.Time >= from && t.Time <= to);
            var report = new StringBuilder("UniqueTransID,TransactionType,Amount,MaskedAccount,ApprovalNumber,BatchNumber,DateTime\r\n");
            foreach (Transaction t in list)
                report.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6:yyyy-MM-dd HH:mm:ss}\r\n",
                    t.Id, t.Type, Money(t.Amount), t.MaskedAccount, t.ApprovalNumber, t.Batch, t.Time);
            if (command == "GetReport")
            {
                XmlElement reports = (XmlElement)root.AppendChild(root.OwnerDocument.CreateElement("ReportsFields"));
                reports.SetAttribute("ReportData", report.ToString());
                return Result(root, true, "OK");
            }
            string fileName = Attr(fields, "FileName");
            if (fileName.Trim().Length == 0)
                return Result(root, false, "No File Name");
            try
            {
                File.WriteAllText(fileName, report.ToString());
            }
            catch (Exception ex)
            {
                return Result(root, false, ex.Message);
            }
            return Result(root, true, "OK");
        }
    }
}
