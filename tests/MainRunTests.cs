using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TalsaNix.Tests
{
    // J1–J3 against the installed ZeroTier stand-in.
    [Collection("program")]
    public class MainRunTests
    {
        const string Lab = "8f3a61c0d2e40001", Office = "8f3a61c0d2e40002", Private = "8f3a61c0d2e4000f";

        // J1: the grid follows the install, the service and the node process; the main button
        // is named after what is left to do.
        [Fact]
        public void GridFollowsTheServiceState()
        {
            Zt.Fresh();
            Zt.Controller(Lab + " lab 127.0.10.9/29");
            Zt.MakeMoon(Path.Combine(Env.ZtData, "moons.d"), "000000c0ffee1234", "127.0.0.1");
            Zt.Restart();
            Zt.Cli("join " + Lab);
            using (var app = App.Start())
            {
                Assert.Equal("已安装 v1.14.2 · 64 位", app.Val(0));
                Assert.Equal("已加入（持久，重启也在）", app.Val(1));
                Assert.Equal("运行中", app.Val(2));
                Assert.Equal("运行中", app.Val(3));
                Assert.Equal("已加入 " + Lab, app.Val(4));
                Assert.Equal("重新启动", (string)app.Ui(() => app.Ctl<Button>("_btnStart").Text));
                Assert.Contains("本机网络 " + Lab + "  127.0.10.9/29", (string)app.Ui(() => app.Ctl<Label>("_sub").Text));
                Zt.Sc("stop");
                // the 5 s timer notices
                app.WaitFor(() => app.Val(2) == "已停止", 20000, "stopped service in the grid");
                Assert.Equal("未运行", app.Val(3));
                // with the service down no network is listed, so the ID box decides
                Assert.Equal("先填网络 ID", (string)app.Ui(() => app.Ctl<Button>("_btnStart").Text));
            }
        }

        // J2: -net and -moon fill the fields; /auto runs the main run once after the first
        // detection.
        [Fact]
        public void CommandLineFillsTheFieldsAndAutoStarts()
        {
            Zt.Fresh();
            Zt.Controller(Lab + " lab 127.0.10.9/29");
            string moon = Zt.MakeMoon(Path.Combine(Env.Root, "pick"), "000000c0ffee1234", "127.0.0.1", "relay.moon");
            using (var app = App.Start("-net", Lab, "-moon", moon, "/auto"))
            {
                Assert.Equal(Lab, (string)app.Ui(() => app.Ctl<TextBox>("_tbNet").Text));
                Assert.Equal("relay.moon", ((string)app.Ui(() => app.Ctl<Label>("_lblMoon").Text)).Trim());
                app.WaitFor(() => app.LogText.Contains("================ 加入网络 ·"), 20000, "the auto run");
                app.Idle();
                Assert.Single(Regex(app.LogText, "================ 加入网络 ·"));
            }
        }

        static IEnumerable<string> Regex(string text, string what)
        {
            return System.Text.RegularExpressions.Regex.Matches(text, System.Text.RegularExpressions.Regex.Escape(what)).Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value);
        }

        // J3: the main run makes moons.d, writes and loads the moon after a restart, joins the
        // configured network and the added ones, and ends in the closing status.
        [Fact]
        public void MainRunJoinsTheNetworksAndInstallsTheMoon()
        {
            Zt.Fresh();
            Zt.Controller(Lab + " lab 127.0.10.9/29", Office + " office 127.0.20.18/28");
            string moon = Zt.MakeMoon(Path.Combine(Env.Root, "pick"), "000000c0ffee1234", "127.0.0.1", "relay.moon");
            Directory.CreateDirectory(Env.ToolDir);
            File.WriteAllLines(Path.Combine(Env.ToolDir, "params.txt"), new[] { "netpending=" + Office });
            using (var app = App.Start("-net", Lab, "-moon", moon))
            {
                app.Click("_btnStart");
                app.WaitFor(() => app.Get<bool>("_running"), 10000, "run start");
                app.Idle();
                string log = app.LogText;
                foreach (string step in new[] { "①", "②", "③", "④", "⑤" }) Assert.Contains(step, log);
                Assert.Equal("完成：moon c0ffee1234 已加入，网络 " + Lab + " 已就位", app.Status);
                Assert.True(File.Exists(Path.Combine(Env.ZtData, "moons.d", "000000c0ffee1234.moon")));
                Assert.Contains("000000c0ffee1234", Zt.Cli("listmoons"));
                string nets = Zt.Cli("listnetworks");
                Assert.Contains(Lab + " lab", nets);
                Assert.Contains(Office + " office", nets);
                Assert.Empty(app.Get<List<string>>("_pendNets"));
            }
        }

        // J3 with the service stopped: the run starts it and then installs the moon.
        [Fact]
        public void MainRunStartsAStoppedServiceBeforeTheMoon()
        {
            Zt.Fresh();
            Zt.Controller(Lab + " lab 127.0.10.9/29");
            string moon = Zt.MakeMoon(Path.Combine(Env.Root, "pick"), "000000c0ffee1234", "127.0.0.1", "relay.moon");
            Zt.Sc("stop");
            using (var app = App.Start("-net", Lab, "-moon", moon))
            {
                Assert.Equal("已停止", app.Val(2));
                app.Click("_btnStart");
                app.WaitFor(() => app.Get<bool>("_running"), 10000, "run start");
                app.Idle();
                Assert.Contains("服务没在跑，先把服务起来", app.LogText);
                Assert.Equal("完成：moon c0ffee1234 已加入，网络 " + Lab + " 已就位", app.Status);
                Assert.Contains("000000c0ffee1234", Zt.Cli("listmoons"));
            }
        }

        // J3 branches: with the keep box unchecked the other networks are left; a network the
        // controller doesn't list ends in the authorisation warning.
        [Fact]
        public void UncheckedKeepLeavesOtherNetworksAndAnUnlistedNetworkWaits()
        {
            Zt.Fresh();
            Zt.Controller(Lab + " lab 127.0.10.9/29");
            Zt.MakeMoon(Path.Combine(Env.ZtData, "moons.d"), "000000c0ffee1234", "127.0.0.1");
            Zt.Restart();
            Zt.Cli("join " + Lab);
            using (var app = App.Start("-net", Private))
            {
                Assert.True((bool)app.Ui(() => app.Ctl<CheckBox>("_chkKeep").Visible));
                app.Ui(() => app.Ctl<CheckBox>("_chkKeep").Checked = false);
                app.Click("_btnStart");
                app.WaitFor(() => app.Get<bool>("_running"), 10000, "run start");
                app.Idle();
                Assert.Contains("退出原来的 " + Lab, app.LogText);
                Assert.Contains("私有网络请在控制器端授权", app.LogText);
                Assert.Equal("moon 已加入；网络还没完全就绪（详见日志）", app.Status);
                string nets = Zt.Cli("listnetworks");
                Assert.DoesNotContain(Lab, nets);
                Assert.Contains(Private + " - ", nets);
            }
        }

        // J3 with several networks joined: the configured network is judged by its own entry of
        // the listing, so it is logged with its own address, and one that waits for
        // authorisation, listed after networks that have addresses, is not reported ready.
        [Fact]
        public void EachNetworkIsJudgedByItsOwnAddresses()
        {
            Zt.Fresh();
            Zt.Controller(Lab + " lab 127.0.10.9/29", Office + " office 127.0.20.18/28");
            Zt.MakeMoon(Path.Combine(Env.ZtData, "moons.d"), "000000c0ffee1234", "127.0.0.1");
            Zt.Restart();
            Zt.Cli("join " + Lab);
            using (var app = App.Start("-net", Office))
            {
                app.Click("_btnStart");
                app.WaitFor(() => app.Get<bool>("_running"), 10000, "run start");
                app.Idle();
                Assert.Contains("网络已就绪，已分配地址：127.0.20.18/28", app.LogText);
                int first = app.LogText.Length;
                app.Ui(() => app.Ctl<TextBox>("_tbNet").Text = Private);
                app.Click("_btnStart");
                app.WaitFor(() => app.Get<bool>("_running"), 10000, "second run start");
                app.Idle();
                string log = app.LogText.Substring(first);
                Assert.DoesNotContain("网络已就绪", log);
                Assert.Contains("join 已提交，但暂未拿到 IP", log);
                Assert.Equal("moon 已加入；网络还没完全就绪（详见日志）", app.Status);
            }
        }
    }
}
