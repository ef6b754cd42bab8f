using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Downloader.Tests
{
    // Runs the program in this process as a user starts it, as a fresh start. Mono's WinForms posts a
    // download's progress to the first thread that ran a form, so every run takes place on that one thread.
    public static class ProgramRun
    {
        private static readonly BlockingCollection<Action> runs = new BlockingCollection<Action>();

        static ProgramRun()
        {
            var thread = new Thread(() => { foreach (var run in runs.GetConsumingEnumerable()) run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static int Run(string[] args, Action whileRunning = null)
        {
            // A new process starts with the exit code not yet set
            typeof(Program).GetField("exitCode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Program.EXIT_CANCEL);
            var exitCode = -1;
            var exited = new ManualResetEvent(false);
            runs.Add(() =>
            {
                exitCode = Program.Main(args);
                // What a run left posted, such as a cancelled download's completion, ends with it as with its process
                for (var settled = DateTime.Now.AddSeconds(0.5); DateTime.Now < settled; Thread.Sleep(10))
                    Application.DoEvents();
                exited.Set();
            });
            whileRunning?.Invoke();
            Assert.True(exited.WaitOne(TimeSpan.FromSeconds(60)), "the program did not exit");
            return exitCode;
        }

        public static void WaitUntil(Func<bool> condition)
        {
            for (var tries = 0; !condition(); tries++)
            {
                Assert.True(tries < 300, "timed out");
                Thread.Sleep(100);
            }
        }

        public static Form WaitForForm(Func<Form, bool> match)
        {
            Form form = null;
            WaitUntil(() =>
            {
                // Mono changes the list under this lock
                lock (Application.OpenForms)
                    form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !f.IsDisposed && match(f));
                return form != null;
            });
            return form;
        }

        public static void Close(Form form)
        {
            form.Invoke(new Action(form.Close));
        }
    }

    // The update-server stand-in (stubs/UpdateServer) serving a copy of stubs/updates and two installers,
    // with the program pointed at it as http_proxy does, and the browser-engine stand-in (stubs/mono-webkit) in place.
    public sealed class UpdateServer : IDisposable
    {
        public const int BytesPerSecond = 1000000;
        private readonly string root = Path.Combine(Path.GetTempPath(), "downloader-tests-" + Guid.NewGuid());
        private readonly Process process;

        public UpdateServer()
        {
            var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates");
            foreach (var file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                var served = Served(file.Substring(shipped.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(served));
                File.Copy(file, served);
            }
            // Two seconds' download, long enough for a speed report; and one that a test closes midway
            WriteInstaller("setup.exe", 2 * BytesPerSecond);
            WriteInstaller("large.exe", 30 * BytesPerSecond);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var started = new ManualResetEvent(false);
            process = new Process { StartInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer.exe")}\" {port} \"{Served("")}\" {BytesPerSecond}") { UseShellExecute = false, RedirectStandardOutput = true } };
            process.OutputDataReceived += (sender, e) => started.Set();
            process.Start();
            process.BeginOutputReadLine();
            Assert.True(started.WaitOne(TimeSpan.FromSeconds(30)), "the update server did not start");

            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            Environment.SetEnvironmentVariable("MONO_BROWSER_ENGINE", "webkit");
        }

        private void WriteInstaller(string name, int size)
        {
            var data = new byte[size];
            new Random(size).NextBytes(data);
            File.WriteAllBytes(Served(name), data);
        }

        public string Served(string path) => Path.Combine(root, "updates", path);

        public string NewInstallerPath() => Path.Combine(root, "downloads", Guid.NewGuid().ToString(), "new", "setup.exe");

        // A download page for the application: the shipped one, changed
        public void AddPage(string application, Func<string, string> change)
        {
            Directory.CreateDirectory(Served("dlui/" + application));
            File.WriteAllText(Served("dlui/" + application + "/index.html"), change(File.ReadAllText(Served("dlui/rr/index.html"))));
        }

        public void Dispose()
        {
            process.Kill();
            Directory.Delete(root, true);
        }
    }

    [CollectionDefinition("UpdateServer")]
    public class UpdateServerCollection : ICollectionFixture<UpdateServer> { }
}
