/*
 * Builds a fixed-size dialog announcing a new CloudConnect version, with every text in English or
 * Chinese depending on the isEN flag. The address passed in is kept in a field. Clicking Download
 * passes that address to Process.Start and then closes the dialog with OK. Clicking Cancel or
 * pressing Esc closes it with Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxneVio
{
    /// <summary>
    /// Offers the new version: Download opens its address in the browser.
    /// </summary>
    public class UpdateForm : Form
    {
        private readonly String url;

        public UpdateForm(String url, bool isEN)
        {
            this.url = url;
            Text = isEN ? "Update" : "更新";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 150);
            BackColor = Color.White;

            Label message = new Label();
            message.Text = isEN ? "A new version of CloudConnect is available." : "CloudConnect 有新版本可用。";
            message.SetBounds(20, 20, 380, 50);

            Button download = new Button();
            download.Text = isEN ? "Download" : "下载";
            download.SetBounds(190, 95, 100, 34);
            download.Click += download_Click;

            Button cancel = new Button();
            cancel.Text = isEN ? "Cancel" : "取消";
            cancel.SetBounds(300, 95, 100, 34);
            cancel.DialogResult = DialogResult.Cancel;

            Controls.Add(message);
            Controls.Add(download);
            Controls.Add(cancel);
            // Enter presses Download and Esc presses Cancel; the Cancel button's DialogResult
            // closes the form when it is shown with ShowDialog.
            AcceptButton = download;
            CancelButton = cancel;
        }

        private void download_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(url);
            // Setting DialogResult closes a dialog shown with ShowDialog, so the caller sees OK
            // only if Process.Start returned without throwing.
            DialogResult = DialogResult.OK;
        }
    }
}
