/*
 * Polls Proxy.tryToConnect every 100 ms on a worker thread behind a modal, cancellable dialog.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace cyredex
{
    /// <summary>
    /// Shown while Proxy.tryToConnect is retried after the local server was started: OK once it
    /// answers, Cancel when the user cancels.
    /// </summary>
    internal class DlgCommunicationAttempt : Form
    {
        private readonly Proxy proxy;
        /// <summary>
        /// Volatile because the Cancel click sets it on the UI thread while the worker thread reads
        /// it.
        /// </summary>
        private volatile bool cancelled = false;

        internal DlgCommunicationAttempt(Proxy proxy)
        {
            this.proxy = proxy;
            CIPUtils.setDialog(this, 300, 90);
            ControlBox = false;
            Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            btnCancel.Click += (s, e) => cancelled = true;
            Controls.Add(new Label { Text = "Connecting to " + Proxy.EISERVER + "...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            Controls.Add(btnCancel);
            CancelButton = btnCancel;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting in OnShown means the handle exists for BeginInvoke; a background thread
            // cannot keep the process alive.
            new Thread(() =>
            {
                while (!cancelled && !proxy.tryToConnect())
                    Thread.Sleep(100);
                // After a cancel the Cancel button has already closed the dialog, so the worker
                // leaves without touching it.
                if (!cancelled)
                    BeginInvoke((MethodInvoker)(() => DialogResult = DialogResult.OK));
            }) { IsBackground = true }.Start();
        }
    }
}
