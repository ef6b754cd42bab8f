using System;
using System.Windows.Forms;

namespace Downloader
{
    static class Program
    {
        public static int EXIT_OK = 0;
        public static int EXIT_CANCEL = 1;
        public static int EXIT_WRONG_PARAMETERS = 2;
        public static int EXIT_ERROR = 3;
        public static int EXIT_NO_CONNECTION = 4;
        public static int EXIT_JS_UNAVAILABLE = 5;
        /// <summary>
        /// The default is EXIT_CANCEL. It is also returned when fewer than three arguments are
        /// given.
        /// </summary>
        private static int exitCode = EXIT_CANCEL;
        
        /// <summary>
        /// Main returns the code stored here after Application.Run ends.
        /// </summary>
        public static void ExitApplication(int exitCode)
        {
            Program.exitCode = exitCode;
            Application.Exit();
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // arg0 is installer URL
            // arg1 is installer path where to download the updater at
            // arg2 is application name for icon and searching through all resources. Should be unique like rr

            if (args != null && args.Length >= 3)
            {
                // Only the URL and path must be non-empty. The application name may be empty and
                // then gets the default icon.
                if (!String.IsNullOrEmpty(args[0]) && !String.IsNullOrEmpty(args[1]))
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new DownloaderForm(args[0], args[1], args[2]));
                }
                else
                {
                    exitCode = EXIT_WRONG_PARAMETERS;
                }
            }

            return exitCode;
        }
    }
}
