/*
 * Drives an installer download from a hosted HTML page. It loads a per-application page, checks
 * through a page script that scripting runs, then streams the installer to disk on a
 * BackgroundWorker and pushes progress, speed, ETA and file name into page functions. Worker
 * updates reach the page through ReportProgress or through Browser.Invoke with the stored
 * delegates, so the scripts run on the UI thread. The completion handler turns the outcome into a
 * process exit code and deletes the partial file on error or cancel. Cancellation is cooperative:
 * CancelDownload sets the flag and waits on resetEvent, which DoWork signals at each cancelling
 * point.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Threading;

namespace Downloader
{
    /// <summary>
    /// COM visibility lets the form set this object as the browser's ObjectForScripting, so page
    /// scripts can call its public methods.
    /// </summary>
    [ComVisible(true)]
    public class DownloaderBrowserInteraction
    {
        private BackgroundWorker backgroundDownloader;
        public WebBrowser Browser { get; set; }
        /// <summary>
        /// Stays false until JSWorking receives "working" from the page, and is never reset.
        /// </summary>
        private bool jsWorking = false;
        /// <summary>
        /// Starts unsignalled; DoWork sets it at a cancelling point, and it resets itself after
        /// releasing the one waiter in CancelDownload.
        /// </summary>
        private AutoResetEvent resetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Delegate used with Browser.Invoke so that speed and ETA from the worker thread are
        /// written to the page on the UI thread.
        /// </summary>
        private delegate void SpeedUpdater(string speed, string eta);
        private SpeedUpdater speedUpdater;
        private delegate void DownloadingFileUpdater(string fileName);
        private DownloadingFileUpdater downloadingFileUpdater;
        private string InstallerPath { get; set; }
        private string InstallerUrl { get; set; }
        private string ApplicationName { get; set; }
        /// <summary>
        /// {0} is filled with the application name in NavigateToIndexPage.
        /// </summary>
        private string uiURL = "http://updates.example/dlui/{0}/index.html";

        /// <summary>
        /// Both worker flags are needed: without them, CancelAsync and ReportProgress throw
        /// InvalidOperationException.
        /// </summary>
        public DownloaderBrowserInteraction(WebBrowser browser, string installerUrl, string installerPath,
            string applicationName)
        {
            this.Browser = browser;
            this.Browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(browser_DocumentCompleted);
            this.InstallerUrl = installerUrl;
            this.InstallerPath = installerPath;
            this.ApplicationName = applicationName;
            this.backgroundDownloader = new BackgroundWorker();
            this.backgroundDownloader.WorkerSupportsCancellation = true;
            this.backgroundDownloader.WorkerReportsProgress = true;
            this.backgroundDownloader.DoWork += new DoWorkEventHandler(backgroundDownloader_DoWork);
            this.backgroundDownloader.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundDownloader_RunWorkerCompleted);
            this.backgroundDownloader.ProgressChanged += new ProgressChangedEventHandler(progressChanged);
            this.speedUpdater = new SpeedUpdater(UpdateSpeed);
            this.downloadingFileUpdater = new DownloadingFileUpdater(UpdateDownloadingFile);
        }

        public void NavigateToIndexPage()
        {
            var initializeNavigateURL = String.Format(uiURL, this.ApplicationName);
            // "%" is escaped first so that the "%20" and "%23" added below are not escaped again;
            // for example "a b#" becomes "a%20b%23".
            initializeNavigateURL = initializeNavigateURL.Replace("%", "%25");
            initializeNavigateURL = initializeNavigateURL.Replace(" ", "%20");
            initializeNavigateURL = initializeNavigateURL.Replace("#", "%23");
            Browser.Navigate(initializeNavigateURL);
        }

        private void browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // DocumentCompleted can fire before the whole page is ready, for instance once per
            // frame, so only the fully complete load is handled.
            if (Browser.ReadyState != WebBrowserReadyState.Complete)
                return;

            // Because the name's "#" is escaped, the index page URL has no fragment and starts the
            // download; a load with a fragment only gets its mouse handlers attached again.
            if (!Browser.Url.AbsoluteUri.Contains("#"))
            {
                // Must run before the jsWorking test below, since that flag is set only by this
                // call.
                JSWorking();
                var fileName = Path.GetFileName(this.InstallerUrl);
                SetDownloadingFIleName(fileName);
                if (this.jsWorking)
                {
                    this.backgroundDownloader.RunWorkerAsync();
                }
                else
                {
                    MessageBox.Show("Please check your IE settings and make sure they are set to Medium or Lower",
                        "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Program.ExitApplication(Program.EXIT_JS_UNAVAILABLE);
                }
            }
            // Handlers are attached to the document of each completed load, because a new page
            // brings a new document.
            SetupPageMouseEvents();
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that called RunWorkerAsync, here the UI
        /// thread, so the page script can be called directly.
        /// </summary>
        void progressChanged(object sender, ProgressChangedEventArgs e)
        {
            SetProgressBarValue(e.ProgressPercentage);
        }

        public void SetProgressBarValue(int value)
        {
            InvokeScript("setProgressBar", new object[] {value});
        }
        
        public void SetDownloadingFIleName(string fileName)
        {
            InvokeScript("setDownloadingFileName", new object[] { fileName });
        }

        public void SetDownloadingSpeed(string speed)
        {
            InvokeScript("setDownloadingSpeed", new object[] { speed });
        }

        public void SetETA(string eta)
        {
            InvokeScript("setETA", new object[] { eta });
        }

        public void JSWorking()
        {
            var response = this.InvokeScript("jsWorking");
            if (response != null)
            {
                // Any other return value, including a non-string or null, leaves jsWorking
                // unchanged.
                if (response is string && ((string)response).Equals("working", StringComparison.InvariantCultureIgnoreCase))
                    this.jsWorking = true;
            }
        }

        /// <summary>
        /// e.Error holds any exception thrown in DoWork, such as a failed request or file write. On
        /// error or cancel the partial installer is deleted, and a failed delete is ignored. A
        /// finished download exits with EXIT_OK.
        /// </summary>
        void backgroundDownloader_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                if (File.Exists(InstallerPath))
                {
                    try
                    {
                        File.Delete(InstallerPath);
                    }
                    catch (Exception) { }
                }
                MessageBox.Show("Error occured while downloading update. Check your connection and restart the app" + Environment.NewLine + "Error:" + e.Error.Message);
                Program.ExitApplication(Program.EXIT_ERROR);
            }
            else
            {
                if (!e.Cancelled)
                {
                    Program.ExitApplication(Program.EXIT_OK);
                }
                else {
                    if (File.Exists(InstallerPath))
                    {
                        try
                        {
                            File.Delete(InstallerPath);
                        }
                        catch (Exception) { }
                    }
                    Program.ExitApplication(Program.EXIT_CANCEL);
                }
            }
        }

        public void CancelDownload()
        {
            this.backgroundDownloader.CancelAsync();
            // Wait for current download to exit
            this.resetEvent.WaitOne(1000);
        }

        private void UpdateSpeed(string speed, string eta)
        {
            SetDownloadingSpeed(speed);
            SetETA(eta);
        }

        private void UpdateDownloadingFile(string fileName)
        {
            SetDownloadingFIleName(fileName);
        }

        /// <summary>
        /// Checks for cancellation before the request, after the file is opened and before every
        /// read; each check sets e.Cancel and signals resetEvent so CancelDownload can stop
        /// waiting.
        /// </summary>
        void backgroundDownloader_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = (sender as BackgroundWorker);
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                this.resetEvent.Set();
            }
            else
            {
                // Download the file
                var buffer = new byte[8192];
                var request = (HttpWebRequest)WebRequest.Create(InstallerUrl);
                var webResponse = (HttpWebResponse)request.GetResponse();
                var stream = webResponse.GetResponseStream();
                int downloaded = 0;

                // Runs before the FileStream is opened, because FileMode.Create needs the parent
                // directories to exist.
                CreatePath(InstallerPath);

                using (var writeStream = new FileStream(InstallerPath, FileMode.Create))
                {
                    // Cancelling Point
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        this.resetEvent.Set();
                    }
                    else
                    {
                        int readedBytes = 0;
                        DateTime startTime = DateTime.Now;
                        DateTime lastReportedTime = DateTime.Now;
                        do
                        {
                            // Cancelling Point
                            if (worker.CancellationPending)
                            {
                                e.Cancel = true;
                                this.resetEvent.Set();
                                webResponse.Close();
                                // Returning here disposes the FileStream through its using block,
                                // leaving the partial file for RunWorkerCompleted to delete.
                                return;
                            }
                            
                            readedBytes = stream.Read(buffer, 0, buffer.Length);
                            if (readedBytes != 0)
                            {
                                writeStream.Write(buffer, 0, readedBytes);
                            }
                            downloaded += readedBytes;
                            // Percent of ContentLength received; for example, 4096 of 8192 bytes
                            // gives 50.
                            int percent = (int)((downloaded * 100.0) / webResponse.ContentLength);
                            worker.ReportProgress(percent);
                            
                            // Get the speed if and eta every second
                            DateTime nowTime = DateTime.Now;
                            var ts = nowTime - lastReportedTime;
                            // Speed and ETA are sent at most about once a second, which also
                            // ensures the elapsed time below is over 1000 ms and not zero.
                            if (ts.TotalSeconds > 1)
                            {
                                lastReportedTime = nowTime;

                                TimeSpan elapsedSpan = nowTime - startTime;
                                double millisecondsElapsed = elapsedSpan.TotalMilliseconds;

                                // Average speed in KB/s since the start: 2,048,000 bytes in 2000
                                // ms gives 2,048,000 × 1000 / (2000 × 1024) = 1000.
                                var currentSpeed = (downloaded * 1000.0) / (millisecondsElapsed * 1024);

                                // Downloading
                                double remainingBytes = webResponse.ContentLength - downloaded;
                                // Remaining bytes divided by bytes per second; 3,072,000 bytes
                                // left at 1000 KB/s gives 3 seconds.
                                double remainingSeconds = remainingBytes / (currentSpeed * 1024);

                                int minutes = 0;
                                double seconds = remainingSeconds;
                                string remainingTimeString = String.Empty;

                                if (remainingSeconds < 60)
                                {
                                    remainingTimeString = ((int)remainingSeconds).ToString() + " seconds";
                                }
                                else {
                                    // For example, 125 seconds gives 2 minutes, 5 seconds; the
                                    // fractional part is dropped.
                                    minutes = (int)remainingSeconds / 60;
                                    seconds = (int)remainingSeconds % 60;
                                    remainingTimeString = minutes.ToString() + " minutes, " + ((int)seconds).ToString() + " seconds";
                                }

                                var speedString = String.Format("{0:0.00}", currentSpeed) + " KB/s";

                                // Invoke is synchronous: the worker waits until the UI thread has
                                // updated the page.
                                this.Browser.Invoke(this.speedUpdater, speedString, remainingTimeString);
                            }
                        }
                        while (readedBytes > 0);
                    }
                }
                webResponse.Close();
            }
        }

        public bool IsWorkerBusy()
        {
            return this.backgroundDownloader.IsBusy;
        }

        /// <summary>
        /// Splits on both slash kinds and rebuilds each prefix with backslashes, skipping the last
        /// part as the file name; "C:\a\b\setup.exe" yields "C:\", "C:\a\" and "C:\a\b\". Creation
        /// failures are ignored, so a missing directory makes the FileStream open in DoWork throw,
        /// and that error reaches RunWorkerCompleted.
        /// </summary>
        private void CreatePath(string path)
        {
            // Get Directory from File and create them
            char[] pathSymbols = new char[2] { '/', '\\' };
            var splittedPath = path.Split(pathSymbols);
            var directories = "";

            for (int i = 0; i < splittedPath.Length - 1; i++)
            {
                directories = directories + splittedPath[i] + "\\";
                if (!Directory.Exists(directories))
                {
                    // Create all directories
                    try
                    {
                        Directory.CreateDirectory(directories);
                    }
                    catch (Exception) { }
                }
            }
        }

        public void SetupPageMouseEvents()
        {
            if (Browser.Document != null)
            {
                var doc = Browser.Document;
                doc.ContextMenuShowing += new HtmlElementEventHandler(htmlDoc_ContextMenuShowing);
                doc.MouseMove += new HtmlElementEventHandler(htmlDoc_MouseMove);
                doc.MouseDown += new HtmlElementEventHandler(htmlDoc_MouseDown);
            }
        }

        void htmlDoc_MouseDown(object sender, HtmlElementEventArgs e)
        {
            // Clears the page's text selection on a left press outside inputs.
            if (e.MouseButtonsPressed == MouseButtons.Left)
            {
                var tagName = this.Browser.Document.ActiveElement?.TagName.ToLower();
                if (tagName != "input")
                {
                    RemoveSelection();
                }
            }
        }

        void htmlDoc_MouseMove(object sender, HtmlElementEventArgs e)
        {
            // Clears the selection again while the left button drags outside inputs, so text
            // cannot be selected there.
            if (e.MouseButtonsPressed == MouseButtons.Left)
            {
                var tagName = this.Browser.Document.ActiveElement?.TagName.ToLower();
                if (tagName != "input")
                {
                    RemoveSelection();
                }
            }
        }

        void htmlDoc_ContextMenuShowing(object sender, HtmlElementEventArgs e)
        {
            var tagName = this.Browser.Document.ActiveElement?.TagName.ToLower();
            if (tagName != "input")
            {
                // Setting ReturnValue to false suppresses the browser's context menu; inputs keep
                // it.
                e.ReturnValue = false;
            }
        }

        /// <summary>
        /// Returns the script's result, or null when the browser is gone or being disposed.
        /// </summary>
        public object InvokeScript(string scriptName)
        {
            if (Browser != null &&
                !Browser.IsDisposed &&
                !Browser.Disposing)
            {
                return Browser.Document.InvokeScript(scriptName);
            }
            return null;
        }

        public object InvokeScript(string scriptName, object[] args)
        {
            if (Browser != null &&
                !Browser.IsDisposed &&
                !Browser.Disposing)
            {
                return Browser.Document.InvokeScript(scriptName, args);
            }
            return null;
        }

        public void RemoveSelection()
        {
            InvokeScript("removeSelection");
        }
    }
}
