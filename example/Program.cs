using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using cyredex;

// A point-of-sale program's part: load a setup, run a credit sale, print the results.
// Usage: Example AMOUNT CARDNUMBER
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: Example AMOUNT CARDNUMBER");
            return 2;
        }
        // The stand-in local server is built into stubs/MivoNoEIServer/bin/; the library starts it.
        string userPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "MivoNoEIServer", "bin")) + Path.DirectorySeparatorChar;
        var ei = new EasyIntegrator();
        string setup = string.Format("<Document><Params UserPath=\"{0}\" EiPort=\"{1}\" EncryptedSwipe=\"true\" StoreName=\"Example Store\" /></Document>",
            userPath, EiPort());
        if (!ei.LoadSetup(setup))
            return 1;
        ei.transFields.AmountTotal = double.Parse(args[0], CultureInfo.InvariantCulture);
        ei.transFields.AccountData = args[1];
        bool approved = ei.CreditSale();
        ResultsFields r = ei.resultsFields;
        Console.WriteLine("ResultStatus:         " + r.ResultStatus);
        Console.WriteLine("ResultMessage:        " + r.ResultMessage);
        Console.WriteLine("ApprovalNumberResult: " + r.ApprovalNumberResult);
        Console.WriteLine("UniqueTransID:        " + r.UniqueTransID);
        Console.WriteLine("AmountProcessed:      " + r.AmountProcessed.ToString("0.00", CultureInfo.InvariantCulture));
        Console.WriteLine("MaskedAccount:        " + r.MaskedAccount);
        Console.WriteLine("BatchNumber:          " + r.BatchNumber);
        Console.WriteLine("StoreName:            " + r.receiptFields.StoreName);
        return approved ? 0 : 1;
    }

    /// <summary>
    /// A free port of this machine, kept in EiPort.txt beside the example so that a later run
    /// reaches the server that the library started for this one.
    /// </summary>
    static string EiPort()
    {
        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EiPort.txt");
        if (!File.Exists(file))
            File.WriteAllText(file, FreePort().ToString(CultureInfo.InvariantCulture));
        return File.ReadAllText(file).Trim();
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
