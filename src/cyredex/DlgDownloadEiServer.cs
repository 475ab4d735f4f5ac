/*
 * A modal dialog built in code: the label names the missing server executable and UserPath. Yes
 * runs download() and assigns its answer to DialogResult. No, or Escape through CancelButton,
 * answers No. download() fetches the updater from Proxy's source folder into UserPath. Any
 * exception is logged and answered with Abort.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace cyredex
{
    /// <summary>
    /// Asks whether to download the local server when UserPath holds none. Yes downloads the
    /// updater into UserPath and answers Yes; the user's refusal answers No; a failed download
    /// answers Abort.
    /// </summary>
    internal class DlgDownloadEiServer : Form
    {
        private readonly ConfigFields configFields;

        internal DlgDownloadEiServer(ConfigFields configFields)
        {
            this.configFields = configFields;
            CIPUtils.setDialog(this, 360, 110);
            Button btnYes = new Button { Text = "Yes", Location = new Point(90, 75) };
            Button btnNo = new Button { Text = "No", DialogResult = DialogResult.No, Location = new Point(190, 75) };
            // Assigning DialogResult closes the modal form, so one click ends the dialog with Yes
            // or Abort.
            btnYes.Click += (s, e) => DialogResult = download();
            Controls.Add(new Label
            {
                Text = Proxy.EISERVEREXE + " was not found in " + configFields.UserPath + "." + Environment.NewLine + "Download it now?",
                Location = new Point(10, 10),
                Size = new Size(340, 55)
            });
            Controls.Add(btnYes);
            Controls.Add(btnNo);
            CancelButton = btnNo;
        }

        private DialogResult download()
        {
            try
            {
                using (WebClient client = new WebClient())
                    client.DownloadFile(Proxy.SEZip_SourceDir + "/" + Proxy.SEZipExe, configFields.UserPath + Proxy.SEZipExe);
                return DialogResult.Yes;
            }
            catch (Exception ex)
            {
                // Catching here keeps a failed download from escaping the click handler.
                EasyIntegrator.clientLog.log(ex);
                return DialogResult.Abort;
            }
        }
    }
}
