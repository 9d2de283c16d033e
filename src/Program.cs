using System;
using System.Windows.Forms;
using System.IO;
using System.Timers;
using System.Net;
using System.Drawing;

namespace VelveFen
{
    static class Program
    {
        static System.Timers.Timer t;
        static readonly object logLock = new object();
        /// <summary>
        /// Ends with a directory separator so callers can append names such as "Log Files"
        /// directly.
        /// </summary>
        public static string Source { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RENBEMEX Convert") + Path.DirectorySeparatorChar; } }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // first - show the updates form and check for updates. If an update exists, we run it and the app restarts
                ZenvoRio.frmCheckUpdates frmUpdates = new ZenvoRio.frmCheckUpdates();
                frmUpdates.Show();
                // this does the update interval checking; an unreachable update server or a bad
                // reply is logged, and the program starts without the update
                try
                {
                    // The first check runs synchronously, so an available update installs before
                    // the login form appears. Sender and event args are unused, so null is
                    // accepted.
                    T_Elapsed(null, null);
                }
                catch (Exception ex)
                {
                    Log("Program.T_Elapsed.Exception", ex.Message);
                }
                // 3600000 ms is one hour. Later checks run on a thread-pool thread while the tray
                // loop runs.
                t = new System.Timers.Timer(3600000);
                t.Elapsed += new System.Timers.ElapsedEventHandler(T_Elapsed);
                t.Enabled = true;
                t.Start();
                frmUpdates.Hide();
                frmUpdates = null;

                // now that *(hopefully) we've updated, let's check the login stuff

                frmLogin frmlogin = new frmLogin();
                frmlogin.ShowDialog();

                VelveFener console = new VelveFener();
                console.Debug();

                Application.Run(new TrayContextMenu());

            }
            catch (Exception ex)
            {
                Log("Program.Main.Exception", ex.Message);
                Log("Program.Main.Exception", ex.StackTrace);

            }
        }
        /// <summary>
        /// If the server reports a newer version, this downloads the installer to the temp folder,
        /// starts it and exits with code 0, so nothing after the call runs.
        /// </summary>
        static private void T_Elapsed(object sender, ElapsedEventArgs e)
        {
            // upgrade the program if needed
            Log("Start", "Checking for update");

            // These are process-wide settings and must be applied before the request is sent.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Fancy example much like the API one but specified by the system.net namespace which tends to have full documenation: https://msdn.microsoft.com/en-us/library/system.net.webclient(v=vs.110).aspx 
            string JsonResult = "";
            var uriString = ZenvoRio.Properties.Settings.Default.UpdateUrl + "version";
            System.Collections.Specialized.NameValueCollection pars = new System.Collections.Specialized.NameValueCollection();
            System.Diagnostics.Debug.WriteLine("Posting to " + uriString);
            using (WebClient wb = new WebClient())
            {
                var response = wb.UploadValues(uriString, pars);
                JsonResult = System.Text.Encoding.Default.GetString(response);
            }

            MyVersion V = Newtonsoft.Json.JsonConvert.DeserializeObject<MyVersion>(JsonResult);

            // Only a strictly greater server version triggers the upgrade. An equal or older one
            // leaves the program running.
            if (ZenvoRio.Properties.Settings.Default.Version < V.version)
            {
                Log("New version: " + V.version, "Checking for update");
                string path = System.IO.Path.GetTempPath() + "updater.msi";
                using (var client = new WebClient())
                {
                    client.DownloadFile(new Uri(ZenvoRio.Properties.Settings.Default.UpdateUrl + "RENBEMEX%20Convert%20Installer.msi"), path);
                }
                // Stopping the timer keeps another elapsed event from starting a second download
                // while the installer launches.
                if (t != null) t.Stop(); // stop the timer to continue with upgrade
                System.Diagnostics.Process.Start(path);
                System.Environment.Exit(0);
            }
        }

        /// <summary>
        /// Called from both the main thread and the timer thread. The lock keeps appends to the
        /// daily file, named yyyy-MM-dd.txt, from interleaving.
        /// </summary>
        public static void Log(string cat, string msg)
        {
            string line = String.Format("{0} | {1} | {2}", DateTime.Now, cat, msg);

            lock (logLock)
            {
                Directory.CreateDirectory(Source + "Log Files");
                File.AppendAllText(Source + "Log Files\\" + DateTime.Today.ToString("yyyy-MM-dd") + ".txt", line + "\r\n");
            }

            Console.WriteLine(line);
        }
    }


    /// <summary>
    /// Application.Run returns once Exit calls Application.Exit.
    /// </summary>
    public class TrayContextMenu : ApplicationContext
    {
        private NotifyIcon notifyIcon;

        public TrayContextMenu()
        {
            MenuItem exit = new MenuItem("Exit", new EventHandler(Exit));
            MenuItem status = new MenuItem("Status", new EventHandler(Status));

            // Configure TrayContextMenu
            notifyIcon = new NotifyIcon();
            // The relative name resolves against the current working directory.
            notifyIcon.Icon = new Icon("icon.ico");

            notifyIcon.ContextMenu = new ContextMenu(new MenuItem[] { exit });
            notifyIcon.Visible = true;
        }

        void Exit(object sender, EventArgs e)
        {
            // Hide TrayContextMenu before exiting 
            notifyIcon.Visible = false;
            Application.Exit();
        }
        void Status(object sender, EventArgs e)
        {
        }
    }
}
