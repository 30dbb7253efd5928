using System.IO;
using Microsoft.Win32;
using Xunit;

namespace TalsaNix.Tests
{
    // J4 (install when missing), J19 (upgrade ZeroTier) and the desktop client fetched from the
    // package (J14), through the download stand-in.
    [Collection("program")]
    public class DownloadTests
    {
        static void ClickInstall(App app)
        {
            app.Click("_btnInstall");
            app.WaitFor(() => app.Get<bool>("_running"), 10000, "run start");
            app.Idle(180000);
        }

        [Fact]
        public void InstallTakesTheWorkingSourceAndInstallsZeroTier()
        {
            Zt.Remove();
            Web.Start();
            using (var app = App.Start())
            {
                ClickInstall(app);
                Assert.Contains("下载源测速：直连 → 不可用", app.LogText);
                Assert.Contains("选用下载源：本机代理 127.0.0.1:7890", app.LogText);
                Assert.Contains("msiexec 退出码：0", app.LogText);
                app.WaitFor(() => app.Val(0) == "已安装 v1.14.2 · 64 位", 20000, "installed ZeroTier in the grid");
                Assert.Equal("运行中", app.Val(2));
            }
        }

        [Fact]
        public void InstallWithNoWorkingSourceFails()
        {
            Zt.Remove();
            Web.Stop();
            using (var app = App.Start())
            {
                // With no source the run can end within one poll of _running, so the wait is for
                // the status it leaves behind; the 5 s detection, which would soon put the status
                // back, is stopped first.
                app.StopDetection();
                app.Click("_btnInstall");
                app.WaitFor(() => app.Status == "ZeroTier 自动安装失败，请手动安装后重试", 60000, "install failure");
                Assert.Contains("所有下载源都试过，都下不动", app.LogText);
                Assert.False(Directory.Exists(Env.InstallDir));
            }
        }

        [Fact]
        public void Windows7TakesThe166Package()
        {
            Zt.Remove();
            Web.Start();
            const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            using (var k = Registry.LocalMachine.CreateSubKey(key))
            {
                k.SetValue("CurrentBuildNumber", "7601");
                k.SetValue("ProductName", "Windows 7 Professional");
            }
            try
            {
                using (var app = App.Start())
                {
                    ClickInstall(app);
                    Assert.Contains("系统是 Windows 7 Professional，ZeroTier 最高只能用 1.6.6", app.LogText);
                    app.WaitFor(() => app.Val(0) == "已安装 v1.6.6 · 64 位", 20000, "1.6.6 in the grid");
                }
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows NT", false); }
        }

        // J19: an older install and a newer release: the button shows, a package that can't be
        // installed fails the upgrade, a good one installs the newer release and keeps moons and
        // networks.
        [Fact]
        public void UpgradeInstallsTheNewerReleaseAndKeepsMoonsAndNetworks()
        {
            Zt.Fresh("1.6.6");
            Zt.Controller("8f3a61c0d2e40001 lab 127.0.10.9/29");
            Zt.MakeMoon(Path.Combine(Env.ZtData, "moons.d"), "000000c0ffee1234", "127.0.0.1");
            Zt.Restart();
            Zt.Cli("join 8f3a61c0d2e40001");
            Web.Start();
            using (var app = App.Start())
            {
                app.WaitFor(() => (bool)app.Ui(() => app.Ctl<System.Windows.Forms.Button>("_btnZtUpd").Visible), 30000, "the upgrade button");
                Assert.Equal("升级 ZeroTier 1.14.2", (string)app.Ui(() => app.Ctl<System.Windows.Forms.Button>("_btnZtUpd").Text));
                // A package that msiexec can't open fails the upgrade and leaves the button.
                string broken = Path.Combine(Env.Root, "broken.msi");
                File.WriteAllText(broken, "not a package");
                Web.Serve("download.zerotier.com/dist/ZeroTier One.msi", broken);
                try
                {
                    app.Click("_btnZtUpd");
                    app.WaitFor(() => app.Shown("升级失败：msiexec 退出码 83，详见日志"), 120000, "the failed upgrade");
                    app.WaitFor(() => (bool)app.Ui(() => app.Ctl<System.Windows.Forms.Button>("_btnZtUpd").Enabled), 10000, "the upgrade's end");
                    Assert.True((bool)app.Ui(() => app.Ctl<System.Windows.Forms.Button>("_btnZtUpd").Visible));
                    Assert.Equal("已安装 v1.6.6 · 64 位", app.Val(0));
                }
                finally { Web.Serve("download.zerotier.com/dist/ZeroTier One.msi", Zt.Package("1.14.2")); }
                app.Click("_btnZtUpd");
                // The upgrade starts a detection just before its final status, which that
                // detection soon replaces.
                app.WaitFor(() => app.Shown("ZeroTier 已升级到 v1.14.2"), 120000, "the upgrade");
                app.WaitFor(() => app.Val(0) == "已安装 v1.14.2 · 64 位", 20000, "the new version in the grid");
                Assert.False((bool)app.Ui(() => app.Ctl<System.Windows.Forms.Button>("_btnZtUpd").Visible));
                Assert.Contains("000000c0ffee1234", Zt.Cli("listmoons"));
                Assert.Contains("8f3a61c0d2e40001 lab", Zt.Cli("listnetworks"));
            }
        }

        // J14 with the client missing: it is unpacked from the downloaded package and the repair
        // goes on to the end.
        [Fact]
        public void RepairFetchesAMissingClient()
        {
            Zt.Fresh();
            File.Delete(Path.Combine(Env.InstallDir, "zerotier_desktop_ui.exe"));
            Web.Start();
            try
            {
                using (var app = App.Start())
                {
                    app.Click("_btnFixUi");
                    app.WaitFor(() => app.LogText.Contains("修复结束"), 120000, "the repair");
                    Assert.Contains("桌面界面已补回", app.LogText);
                    Assert.StartsWith("桌面客户端已修好", app.Status);
                }
            }
            finally { Directory.Delete(Path.Combine(Env.UserData, "ZeroTier"), true); }
        }
    }
}
