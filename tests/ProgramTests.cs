using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using ZenvoRio;

namespace VelveFen.Tests
{
    [Apartment(ApartmentState.STA)]
    public class ProgramTests
    {
        [Test]
        public void SignInKeepsThePasswordForLaterCalls()
        {
            Assert.IsTrue(API.Login(StandIns.Email, StandIns.Password));
            Assert.AreEqual(1, API.CALL("coupon.count").code);
            Assert.IsFalse(API.Login(StandIns.Email, ""));
            var ex = Assert.Throws<ApplicationException>(() => API.Login("", StandIns.Password));
            Assert.AreEqual("Login credentials not provided", ex.Message);
            // Ends signed in again, as the StandIns setup left things, for the tests that run
            // later.
            Assert.IsTrue(API.Login(StandIns.Email, StandIns.Password));
        }

        [Test]
        public void CouponCountIsTheServiceBalance()
        {
            StandIns.SetBalance(3);
            Assert.AreEqual("3", API.GetCouponCount());
        }

        [Test]
        public void LoginFormStaysOpenUntilSignedIn()
        {
            var form = new frmLogin();
            // Shown first because PerformClick does nothing on a button that cannot be selected,
            // and a hidden form's button cannot be.
            form.Show();
            // Controls are reached by the Name set in InitializeComponent; with no email, Login
            // throws and the form shows that message.
            form.Controls["txtPassword"].Text = StandIns.Password;
            ((Button)form.Controls["btnLogin"]).PerformClick();
            Assert.IsTrue(form.Visible);
            Assert.AreEqual("Login credentials not provided", form.Controls["lblStatus"].Text);

            form.Controls["txtEmail"].Text = StandIns.Email;
            ((Button)form.Controls["btnLogin"]).PerformClick();
            Assert.AreEqual(DialogResult.OK, form.DialogResult);
            Assert.IsFalse(form.Visible);
        }

        [Test]
        public void TrayExitEndsTheProgram()
        {
            Environment.CurrentDirectory = TestContext.CurrentContext.TestDirectory;
            var tray = new TrayContextMenu();
            var icon = (NotifyIcon)typeof(TrayContextMenu).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
            var click = new System.Windows.Forms.Timer { Interval = 200 };
            // Stopped before clicking so the first menu item is clicked only once; the tick
            // arrives only after Application.Run starts pumping messages.
            click.Tick += (sender, e) => { click.Stop(); icon.ContextMenu.MenuItems[0].PerformClick(); };
            click.Start();
            // Run returns only when the tray context exits, so reaching the assert shows that the
            // menu item ended the loop.
            Application.Run(tray);
            Assert.IsFalse(icon.Visible);
        }

        [Test]
        public void UpdateCheckDownloadsANewerInstaller()
        {
            string served = Environment.GetEnvironmentVariable("UPDATE_FOLDER");
            File.WriteAllText(Path.Combine(served, "version"), "{\"version\": 2, \"build\": \"2\", \"changes\": \"\"}");
            byte[] installer = { 1, 2, 3, 4, 5 };
            File.WriteAllBytes(Path.Combine(served, "RENBEMEX Convert Installer.msi"), installer);

            string temp = NewFolder();
            string downloaded = Path.Combine(temp, "updater.msi");
            using (var program = StartProgram(Environment.GetEnvironmentVariable("UPDATE_URL"), Environment.GetEnvironmentVariable("HOME"), temp))
            {
                // Waits up to a minute for the file to reach the installer's full length, so a
                // partly written download does not end the loop.
                for (int i = 0; i < 120 && !(File.Exists(downloaded) && File.ReadAllBytes(downloaded).Length == installer.Length); i++)
                    Thread.Sleep(500);
                if (!program.HasExited) program.Kill();
            }
            CollectionAssert.AreEqual(installer, File.ReadAllBytes(downloaded));
        }

        [Test]
        public void StartGoesOnWithoutUpdateServerOrLogFolder()
        {
            string home = NewFolder();
            // The update address points at port 1 on the local machine, and the fresh home has no
            // log folder yet.
            using (var program = StartProgram("http://127.0.0.1:1/", home, NewFolder()))
            {
                // Still running after 15 seconds counts as going on; exiting within that time
                // fails the test.
                bool exited = program.WaitForExit(15000);
                if (!exited) program.Kill();
                Assert.IsFalse(exited, "the program ended instead of going on to sign in");
            }
            string log = Path.Combine(home, "RENBEMEX Convert", "Log Files", DateTime.Today.ToString("yyyy-MM-dd") + ".txt");
            StringAssert.Contains("Program.T_Elapsed.Exception", File.ReadAllText(log));
        }

        /// <summary>Starts VelveFen.exe as a user does, with this update address, home and temp folder.</summary>
        private static System.Diagnostics.Process StartProgram(string updateUrl, string home, string temp)
        {
            string dir = TestContext.CurrentContext.TestDirectory;
            string config = Path.Combine(dir, "VelveFen.exe.config");
            // Replaces the text between the UpdateUrl value tag and the next tag; ${1} keeps the
            // group reference apart from the URL after it. The config is rewritten in place, so
            // each start sets it again.
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "(\"UpdateUrl\" serializeAs=\"String\">\\s*<value>)[^<]*", "${1}" + updateUrl));

            // UseShellExecute must be false for the environment variables below to apply. On Mono,
            // TMPDIR sets the folder that Path.GetTempPath returns.
            var start = new ProcessStartInfo("mono", "VelveFen.exe") { WorkingDirectory = dir, UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["TMPDIR"] = temp;
            return System.Diagnostics.Process.Start(start);
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }
    }
}
