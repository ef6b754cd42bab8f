using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Xunit;
using static Downloader.Tests.ProgramRun;

namespace Downloader.Tests
{
    [Collection("UpdateServer")]
    public class DownloadTests
    {
        private const string Installer = "http://updates.example/setup.exe";
        private const string LargeInstaller = "http://updates.example/large.exe";
        private readonly UpdateServer server;

        public DownloadTests(UpdateServer server)
        {
            this.server = server;
        }

        [Fact]
        public void AnUpdateServerThatIsNotOnlineOrUnreachableEndsWithNoConnection()
        {
            // The server and its folder are shared by the whole collection, so finally puts online
            // back for the tests that follow.
            File.WriteAllText(server.Served("currentversion"), "offline");
            try
            {
                Assert.Equal(Program.EXIT_NO_CONNECTION, Run(new[] { Installer, server.NewInstallerPath(), "rr" }));
            }
            finally
            {
                File.WriteAllText(server.Served("currentversion"), "online");
            }
            // Nothing listens on loopback port 1
            var proxy = WebRequest.DefaultWebProxy;
            // Every request then goes to a proxy that refuses the connection, and finally restores
            // the fixture's proxy.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", 1);
            try
            {
                Assert.Equal(Program.EXIT_NO_CONNECTION, Run(new[] { Installer, server.NewInstallerPath(), "rr" }));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void TheInstallerIsDownloadedIntoNewFoldersWhileThePageIsToldTheProgress()
        {
            // The page's address escapes %, space and #
            server.AddPage("my app#1%", page => page);
            var path = server.NewInstallerPath();
            var error = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            try
            {
                Assert.Equal(Program.EXIT_OK, Run(new[] { Installer, path, "my app#1%" }));
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.Equal(File.ReadAllBytes(server.Served("setup.exe")), File.ReadAllBytes(path));
            // Speed and time left are matched only up to the opening quote, because their text
            // depends on timing.
            foreach (var told in new[] { "setDownloadingFileName(\"setup.exe\")", "setProgressBar(100)", "setDownloadingSpeed(\"", "setETA(\"" })
                Assert.Contains(told, log.ToString());
        }

        [Fact]
        public void APageWhoseScriptDoesNotAnswerEndsWithScriptUnavailableAfterAWarning()
        {
            // The page still loads, but without jsWorking, and the run can only end once the
            // warning box is closed.
            server.AddPage("noscript", page => page.Replace("function jsWorking()", "function notWorking()"));
            var path = server.NewInstallerPath();
            Assert.Equal(Program.EXIT_JS_UNAVAILABLE, Run(new[] { Installer, path, "noscript" },
                () => Close(WaitForForm(form => form.Text == "Warning"))));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void AFailedDownloadEndsWithErrorAfterAnErrorBoxAndLeavesNoFile()
        {
            var path = server.NewInstallerPath();
            Assert.Equal(Program.EXIT_ERROR, Run(new[] { "http://updates.example/missing.exe", path, "rr" },
                () => Close(WaitForForm(form => !(form is DownloaderForm)))));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void ClosingTheWindowDuringTheDownloadCancelsIt()
        {
            var path = server.NewInstallerPath();
            Assert.Equal(Program.EXIT_CANCEL, Run(new[] { LargeInstaller, path, "rr" }, () =>
            {
                var form = WaitForForm(f => f is DownloaderForm);
                // Waiting for the file makes the close land midway through the download rather
                // than before it starts.
                WaitUntil(() => File.Exists(path));
                Close(form);
            }));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void KeysAreSwallowedOutsideInputFieldsAndPassedOnInsideThem()
        {
            server.AddPage("input", page => page.Replace("<body>", "<body><input autofocus>"));
            Assert.True(PreProcessKeyOnPage("rr"));
            Assert.False(PreProcessKeyOnPage("input"));
            // A browser that has no page yet has no input field either
            Assert.True(PreProcessKeyOnPage("rr", pageLoaded: false));
        }

        private bool PreProcessKeyOnPage(string application, bool pageLoaded = true)
        {
            var swallowed = false;
            Run(new[] { LargeInstaller, server.NewInstallerPath(), application }, () =>
            {
                var form = WaitForForm(f => f is DownloaderForm);
                var browser = (CustomWebBrowser)form.Controls[0];
                // The test waits on the form's thread until the page has loaded, then sends
                // WM_KEYDOWN (0x0100) for A; true from PreProcessMessage means swallowed.
                WaitUntil(() => (bool)form.Invoke(new Func<bool>(() => browser.Document != null)));
                var keyDown = Message.Create(browser.Handle, 0x0100, (IntPtr)Keys.A, IntPtr.Zero);
                swallowed = (bool)form.Invoke(new Func<bool>(() => (pageLoaded ? browser : new CustomWebBrowser()).PreProcessMessage(ref keyDown)));
                Close(form);
            });
            return swallowed;
        }
    }
}
