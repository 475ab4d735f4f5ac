/*
 * Performs one request-reply exchange with the local server on a worker thread while a modal
 * caption dialog stays up; the caller reads result, or exception on failure, after the dialog
 * closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace cyredex
{
    /// <summary>
    /// Small dialog shown while one request is out to the local server: it sends proxy.docRequest
    /// as the given command, waits for the reply ended by ETX, then closes. One request per
    /// connection, since SocketClient reads one reply per Connect.
    /// </summary>
    internal class DlgProxy : Form
    {
        private readonly Proxy proxy;
        private readonly EasyIntegrator ei;
        private readonly string command;
        /// <summary>
        /// Set by the worker thread before it asks the UI thread to close, so they are ready once
        /// the dialog has closed.
        /// </summary>
        internal string result = "";
        internal Exception exception = null;

        internal DlgProxy(Proxy proxy, EasyIntegrator ei, string command, bool loadSetup, bool execute)
        {
            this.proxy = proxy;
            this.ei = ei;
            this.command = command;
            CIPUtils.setDialog(this, 300, 60);
            ControlBox = false;
            Controls.Add(new Label { Text = Trans.getTransCaption(command) + "...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            new Thread(() =>
            {
                try
                {
                    result = send();
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
                // Close runs through BeginInvoke on the UI thread, on success and failure alike.
                BeginInvoke((MethodInvoker)Close);
            }) { IsBackground = true }.Start();
        }

        private string send()
        {
            SocketClient socketClient = proxy.socketClient;
            if (socketClient == null)
                throw new Exception("No connection to " + Proxy.EISERVER);
            if (proxy.docRequest.DocumentElement == null)
                proxy.docRequest.LoadXml("<Document/>");
            XmlElement docElem = proxy.docRequest.DocumentElement;
            // Writing into proxy.docRequest changes the shared request document itself,
            // overwriting any Command or ProxyVersion left by an earlier call.
            docElem.SetAttribute("Command", command);
            docElem.SetAttribute("ProxyVersion", "dll " + EasyIntegrator.ProxyVersion);
            if (!socketClient.Connect())
                throw new Exception("Unable to connect to " + Proxy.EISERVER + socketClient.LastError);
            // LastError is cleared after a successful Connect so a leftover message is not
            // mistaken for a send failure.
            socketClient.LastError = "";
            socketClient.SendMessage(proxy.docRequest.OuterXml);
            if (socketClient.LastError != "")
                throw new Exception("Unable to send to " + Proxy.EISERVER + ": " + socketClient.LastError);
            // A setup without TimeToWait reads 0: the default wait applies then.
            int timeToWait = ei.communicationFields.TimeToWait > 0 ? ei.communicationFields.TimeToWait : CommunicationFields.TIME_TO_WAIT;
            Stopwatch sw = Stopwatch.StartNew();
            while (socketClient.RxMessage.IndexOf(SocketClient.ETX) < 0)
            {
                // timeToWait is compared with elapsed milliseconds; commands that Trans.noTimeout
                // accepts wait for ETX with no limit.
                if (!Trans.noTimeout(command) && sw.ElapsedMilliseconds > timeToWait)
                    throw new Exception("Timeout waiting for " + Proxy.EISERVER);
                Thread.Sleep(50);
            }
            // Removing every character from 0x00 to 0x1F drops the ETX and also tabs, carriage
            // returns and line feeds from the reply.
            return Regex.Replace(socketClient.RxMessage, @"[\x00-\x1F]", "");
        }
    }
}
