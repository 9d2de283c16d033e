using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using ZenvoRio;

namespace VelveFen.Tests
{
    [Apartment(ApartmentState.STA)]
    public class JobTests
    {
        [Test]
        public void SignInKeepsThePasswordForLaterCalls()
        {
            Assert.IsTrue(API.Login(StandIns.Email, StandIns.Password));
            Assert.AreEqual(1, API.CALL("coupon.count").code);
            Assert.IsFalse(API.Login(StandIns.Email, ""));
            var ex = Assert.Throws<ApplicationException>(() => API.Login("", StandIns.Password));
            Assert.AreEqual("Login credentials not provided", ex.Message);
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
            form.Show();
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
            click.Tick += (sender, e) => { click.Stop(); icon.ContextMenu.MenuItems[0].PerformClick(); };
            click.Start();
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

            string dir = TestContext.CurrentContext.TestDirectory;
            string config = File.ReadAllText(Path.Combine(dir, "VelveFen.exe.config"))
                .Replace("https://updates.example/", Environment.GetEnvironmentVariable("UPDATE_URL"))
                .Replace("https://service-api.example/velvefen/api.php", Environment.GetEnvironmentVariable("API_URL"));
            File.WriteAllText(Path.Combine(dir, "VelveFen.exe.config"), config);

            string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "update-check")).FullName;
            var start = new ProcessStartInfo("mono", "VelveFen.exe") { WorkingDirectory = dir, UseShellExecute = false };
            start.EnvironmentVariables["TMPDIR"] = temp;
            using (var program = System.Diagnostics.Process.Start(start))
            {
                bool exited = program.WaitForExit(60000);
                if (!exited) program.Kill();
                Assert.IsTrue(exited);
            }
            CollectionAssert.AreEqual(installer, File.ReadAllBytes(Path.Combine(temp, "updater.msi")));
        }
    }
}
