/*
 * Covers the desktop client repair and the two controls that hand a path or an address to
 * explorer.exe. The repair tests leave a running client with a stale token in the user's ZeroTier
 * folder, click the repair button and wait for the repair's closing log line. Explorer puts a
 * recording explorer.exe script first on PATH so a test can read what the program passed to it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TalsaNix.Tests
{
    // J14 (repair the desktop client), J16 (open the data folder), J17 (open the website).
    [Collection("program")]
    public class DesktopTests
    {
        /// <summary>
        /// The client's per-user ZeroTier folder under LocalApplicationData, where the repair
        /// copies the token and port.
        /// </summary>
        static readonly string UserZt = Path.Combine(Env.UserData, "ZeroTier", "One");

        // The client as the user's autostart left it: running with a stale token copy.
        static void StuckClient()
        {
            Directory.CreateDirectory(UserZt);
            // This token differs from the service's own, so the repair has a stale copy to
            // replace.
            File.WriteAllText(Path.Combine(UserZt, "authtoken.secret"), "stbnd6flmtg7mutv8cilcdf7");
            // Not waited on: the client keeps running so the repair finds one process to end.
            Process.Start(new ProcessStartInfo(Path.Combine(Env.InstallDir, "zerotier_desktop_ui.exe")) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        }

        [Fact]
        public void RepairCopiesTheTokenAndRestartsTheClient()
        {
            Zt.Fresh();
            StuckClient();
            try
            {
                using (var app = App.Start())
                {
                    app.Click("_btnFixUi");
                    app.WaitFor(() => app.LogText.Contains("修复结束"), 60000, "the repair");
                    Assert.Contains("用户目录那份令牌是旧的", app.LogText);
                    Assert.Contains("已结束 1 个卡住的客户端进程", app.LogText);
                    Assert.Contains("复核：客户端已跟服务建立连接（127.0.0.1:9993 ESTABLISHED）", app.LogText);
                    Assert.StartsWith("桌面客户端已修好", app.Status);
                    // After the repair, the user copy must match the service's authtoken.secret
                    // byte for byte.
                    Assert.Equal(File.ReadAllText(Path.Combine(Env.ZtData, "authtoken.secret")), File.ReadAllText(Path.Combine(UserZt, "authtoken.secret")));
                    Assert.Equal("9993", File.ReadAllText(Path.Combine(UserZt, "zerotier-one.port")));
                }
            }
            finally { Directory.Delete(Path.Combine(Env.UserData, "ZeroTier"), true); }
        }

        [Fact]
        public void RepairWithTheServiceDownSaysSo()
        {
            Zt.Fresh();
            StuckClient();
            // Stopping the service makes the repair stop at the "service not answering" branch.
            Zt.Sc("stop");
            try
            {
                using (var app = App.Start())
                {
                    app.Click("_btnFixUi");
                    app.WaitFor(() => app.LogText.Contains("修复结束"), 60000, "the repair");
                    Assert.Contains("服务没应答，先点主按钮把 ZeroTier/服务弄好", app.LogText);
                    Assert.StartsWith("服务没在应答", app.Status);
                }
            }
            finally { Directory.Delete(Path.Combine(Env.UserData, "ZeroTier"), true); }
        }

        // explorer.exe as the program finds it on PATH, recording what it is handed.
        static string Explorer(Action act)
        {
            // The bin folder is prepended to PATH, so this script wins over any other
            // explorer.exe; it appends its arguments to the log file.
            string bin = Path.Combine(Env.Root, "explorer-bin"), log = Path.Combine(Env.Root, "explorer.log");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$*\" >> '" + log + "'\n");
            string o;
            Env.Run("chmod", "+x " + Path.Combine(bin, "explorer.exe"), out o);
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                act();
                // Click returns at once, so the test polls for the log file that the script writes
                // when it is called.
                App.Wait(() => File.Exists(log), 10000, "explorer.exe");
                // Everything is undone in finally, so a failed wait still restores PATH and
                // removes the script.
                return File.ReadAllText(log).Trim();
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(bin, true); File.Delete(log); }
        }

        [Fact]
        public void OpenDataFolderHandsItToExplorer()
        {
            Zt.Fresh();
            using (var app = App.Start())
                Assert.Equal(Env.ZtData, Explorer(() => app.Click("_btnOpen")).Replace('\\', '/'));
        }

        [Fact]
        public void WebsiteValueHandsTheAddressToExplorer()
        {
            Zt.Remove();
            using (var app = App.Start())
                Assert.Equal("https://www.alreza.com", Explorer(() => app.Ui(() => { typeof(System.Windows.Forms.Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(app.Get<System.Windows.Forms.Label[]>("_vals")[5], new object[] { EventArgs.Empty }); return null; })));
        }
    }
}
