/*
 * Hosts the custom browser in a window of one fixed size, sets its options and exposes a
 * DownloaderBrowserInteraction to page scripts. On load it fetches a status URL and exits with the
 * no-connection code unless the reply contains "online"; otherwise it navigates to the
 * per-application page, whose load starts the download. Closing the window while the worker is
 * busy cancels the download first.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using System.IO;
using Downloader.Properties;

namespace Downloader
{
    public class DownloaderForm : System.Windows.Forms.Form
    {
        private DownloaderBrowserInteraction dbi;
        private System.ComponentModel.IContainer components;
        private string ApplicationName;
        private CustomWebBrowser contentRenderer;

        string CURRENT_VERSION_URL = "http://updates.example/currentversion";
        string onlinePattern = "online";

        public DownloaderForm(string installerUrl, string installerPath, string applicationName)
        {
            InitializeComponent();
            this.ApplicationName = applicationName;
            SetupIcon();
            contentRenderer.AllowWebBrowserDrop = false;
            contentRenderer.AllowNavigation = true;
            contentRenderer.IsWebBrowserContextMenuEnabled = true;
            // Turns off the browser's own keyboard shortcuts.
            contentRenderer.WebBrowserShortcutsEnabled = false;
            contentRenderer.ScriptErrorsSuppressed = true;
           
            this.dbi = new DownloaderBrowserInteraction(contentRenderer, installerUrl, installerPath, applicationName);
            // Page scripts reach this object as window.external; this works because the class is
            // marked ComVisible.
            contentRenderer.ObjectForScripting = this.dbi;
        }

        /// <summary>
        /// Cancels a running download before the base class closes the window, waiting up to one
        /// second for the worker.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (this.dbi.IsWorkerBusy())
            {
                this.dbi.CancelDownload();
            }

            base.OnClosing(e);
        }

        private void DownloaderForm_Load(object sender, EventArgs e)
        {
            var versionResponse = this.GetURLData(this.CURRENT_VERSION_URL);
            // GetURLData returns an empty string on any failure, so an unreachable server also
            // takes this exit; the return keeps the page from loading.
            if (!versionResponse.Contains(onlinePattern))
            {
                Program.ExitApplication(Program.EXIT_NO_CONNECTION);
                return;
            }
           
            dbi.NavigateToIndexPage();
        }

        private void SetupIcon()
        {
            // "rr", in any case, picks RRIcon; every other name gets OCRIcon.
            if (ApplicationName.Equals("rr", StringComparison.InvariantCultureIgnoreCase))
            {

                this.Icon = Downloader.Properties.Resources.RRIcon;
            }
            else {
                this.Icon = Downloader.Properties.Resources.OCRIcon;
            }

        }

        // This method requests the URL argument, receives the returned stream,
        // and returns its content as text, or no text when the URL can't be reached.
        public string GetURLData(string URL)
        {
            StringBuilder resultText = new StringBuilder();
            try
            {
                var buffer = new byte[8192];
                var request = (HttpWebRequest)WebRequest.Create(URL);
                var webResponse = (HttpWebResponse)request.GetResponse();
                var stream = webResponse.GetResponseStream();
                int readedBytes = 0;
                do
                {
                    readedBytes = stream.Read(buffer, 0, buffer.Length);
                    if (readedBytes != 0)
                    {
                        // Bytes are decoded as ASCII, which is enough to match the plain "online"
                        // marker.
                        resultText.Append(System.Text.Encoding.ASCII.GetString(buffer, 0, readedBytes));
                    }
                }
                while (readedBytes > 0);
                webResponse.Close();
            }
            catch (Exception)
            {
                return String.Empty;
            }

            return resultText.ToString();
        }

        #region windows forms

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Equal minimum and maximum sizes, a FixedSingle border and no maximize box keep the
        /// window from being resized.
        /// </summary>
        private void InitializeComponent()
        {
            this.contentRenderer = new Downloader.CustomWebBrowser();
            this.SuspendLayout();
            // 
            // contentRenderer
            // 
            this.contentRenderer.Location = new System.Drawing.Point(3, 0);
            this.contentRenderer.MaximumSize = new Size(690, 486);
            this.contentRenderer.MinimumSize = new Size(690, 486);
            this.contentRenderer.Name = "contentRenderer";
            this.contentRenderer.ScrollBarsEnabled = false;
            this.contentRenderer.Size = new System.Drawing.Size(690, 486);
            this.contentRenderer.TabIndex = 6;
            // 
            // DownloaderForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new Size(690, 441);
            this.Controls.Add(this.contentRenderer);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MaximumSize = new Size(696, 469);
            this.MinimizeBox = false;
            this.MinimumSize = new Size(696, 469);
            this.Name = "DownloaderForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Downloading";
            this.Load += new System.EventHandler(DownloaderForm_Load);
            this.ResumeLayout(false);
        }


        #endregion
    }
}
