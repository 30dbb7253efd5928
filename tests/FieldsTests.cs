using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace TalsaNix.Tests
{
    // J6–J9 and J11: the network ID box, the two ▼ menus, picking moon files and clearing them.
    [Collection("program")]
    public class FieldsTests
    {
        /// <summary>
        /// Three 16-digit hex network IDs; in these tests only Lab is served by the controller and
        /// joined.
        /// </summary>
        const string Lab = "8f3a61c0d2e40001", Office = "8f3a61c0d2e40002", Other = "8f3a61c0d2e4000e";
        /// <summary>
        /// MakeMoon reads the first 16 hex digits as the moon's 8-byte ID and names the file after
        /// it.
        /// </summary>
        const string MoonA = "000000c0ffee1234", MoonB = "000000c0ffee5678";

        /// <summary>
        /// The program's own folder under the user data root, which holds params.txt and
        /// install.log.
        /// </summary>
        static string ToolFile(string name) { return Path.Combine(Env.ToolDir, name); }

        /// <summary>
        /// Seeds params.txt with one key=value line per entry (netpending=…, moonpending=…) before
        /// the program starts and loads it.
        /// </summary>
        static void Params(params string[] lines)
        {
            Directory.CreateDirectory(Env.ToolDir);
            File.WriteAllLines(ToolFile("params.txt"), lines);
        }

        /// <summary>
        /// Where an installed moon lands: the service's moons.d, named &lt;id&gt;.moon.
        /// </summary>
        static string Moons(string id) { return Path.Combine(Env.ZtData, "moons.d", id + ".moon"); }

        // J6: spaces go, short IDs are counted, Enter and leaving the box add the ID to the
        // pending list, and a new ID beside joined networks shows the keep-old-networks row.
        [Fact]
        public void NetworkIdBox()
        {
            Zt.Fresh();
            Zt.Controller(Lab + " lab 127.0.10.9/29");
            Zt.Cli("join " + Lab);
            using (var app = App.Start())
            {
                // Eight of the 16 hex digits are typed, so the status counts 16 − 8 = 8 still
                // missing.
                app.Ui(() => app.Ctl<TextBox>("_tbNet").Text = "8f3a61c0");
                Assert.Equal("网络 ID 还差 8 位（要 16 位十六进制），填满才能往下走", app.Status);
                app.Key("_tbNet", Keys.Return);
                app.WaitFor(() => app.Status == "网络 ID 要 16 位十六进制才加得进去（现在 8 位）", 5000, "short-ID refusal");
                // a paste with half- and full-width spaces
                app.Ui(() => app.Ctl<TextBox>("_tbNet").Text = "8f3a 61c0\u3000d2e4 0002");
                app.Key("_tbNet", Keys.Control | Keys.V);
                app.WaitFor(() => (string)app.Ui(() => app.Ctl<TextBox>("_tbNet").Text) == Office, 5000, "spaces stripped");
                // Office is not joined while Lab is, so the keep-old-networks row appears.
                Assert.True((bool)app.Ui(() => app.Ctl<CheckBox>("_chkKeep").Visible));
                Assert.Contains("本机还在 " + Lab, (string)app.Ui(() => app.Ctl<Label>("_lblMulti").Text));
                app.Key("_tbNet", Keys.Return);
                app.WaitFor(() => app.Get<List<string>>("_pendNets").Contains(Office), 5000, "Enter adds the ID");
                app.Ui(() => app.Ctl<TextBox>("_tbNet").Text = Other);
                // Leaving the box adds Other after Office, so the pending list keeps the order the
                // IDs were entered in.
                app.Raise("_tbNet", "OnLeave");
                Assert.Equal(new List<string> { Office, Other }, app.Get<List<string>>("_pendNets"));
                Assert.Contains("netpending=" + Other, File.ReadAllText(ToolFile("params.txt")));
                app.Ui(() => app.Ctl<TextBox>("_tbNet").Text = Lab);
                // An ID that is already joined hides the keep-old-networks row again.
                Assert.False((bool)app.Ui(() => app.Ctl<CheckBox>("_chkKeep").Visible));
                app.Key("_tbNet", Keys.Return);
                app.WaitFor(() => app.Status.StartsWith("这个网本机已经加入了"), 5000, "joined-ID refusal");
            }
        }

        // J7: pick a joined network into the box, remove a pending ID, leave a joined network
        // after its confirmation.
        [Fact]
        public void NetworkMenu()
        {
            Zt.Fresh();
            Zt.Controller(Lab + " lab 127.0.10.9/29");
            Zt.Cli("join " + Lab);
            // Office starts as a pending ID loaded from params.txt, so the menu lists it next to
            // the joined Lab.
            Params("netpending=" + Office);
            using (var app = App.Start())
            {
                app.Menu("_ddNet", Lab);
                app.WaitFor(() => (string)app.Ui(() => app.Ctl<TextBox>("_tbNet").Text) == Lab, 5000, "picked ID");
                // Under the delete submenu, pending IDs are offered as "移掉 …" and joined networks
                // as "退出 …"; removing a pending one asks no question.
                app.Menu("_ddNet", "删除网络", "移掉 " + Office);
                app.WaitFor(() => app.Get<List<string>>("_pendNets").Count == 0, 5000, "pending ID removed");
                Assert.DoesNotContain(Office, File.ReadAllText(ToolFile("params.txt")));
                app.Menu("_ddNet", "删除网络", "退出 " + Lab);
                // Leaving a joined network needs the confirmation box; Answer clicks Yes and
                // returns the box text, which must name the ID.
                Assert.Contains("网络 ID  " + Lab, app.Answer("删除网络（leave）", DialogResult.Yes));
                app.WaitFor(() => app.Status == "已退出网络 " + Lab + "（其它网络没动）", 20000, "left");
                Assert.DoesNotContain(Lab, Zt.Cli("listnetworks"));
            }
        }

        // J8: the chosen files join the pending list and params.txt; the label counts them.
        [Fact]
        public void PickMoonFiles()
        {
            Zt.Fresh();
            // The pick folder lies outside moons.d, so the moons are only added, not installed;
            // the two files have different endpoints.
            string a = Zt.MakeMoon(Path.Combine(Env.Root, "pick"), MoonA, "127.0.0.1");
            string b = Zt.MakeMoon(Path.Combine(Env.Root, "pick"), MoonB, "127.0.0.2");
            using (var app = App.Start())
            {
                // Click does not wait, so the file dialog it opens stays open for AnswerFiles.
                app.Click("_btnPickMoon");
                app.AnswerFiles("选 moon 定义文件（可多选，选完点「装 moon」才装进 moons.d）", a, b);
                app.WaitFor(() => app.Get<List<string>>("_pendMoons").Count == 2, 10000, "two added moons");
                // Trim drops any padding around the label's count.
                Assert.Equal("已添加 2 个", ((string)app.Ui(() => app.Ctl<Label>("_lblMoon").Text)).Trim());
                string saved = File.ReadAllText(ToolFile("params.txt"));
                Assert.Contains("moonpending=" + a, saved);
                Assert.Contains("moonpending=" + b, saved);
                Assert.StartsWith("已添加 2 个 moon（还没装）", app.Status);
            }
        }

        // J9: install one added moon, select a listed moon, remove an added moon.
        [Fact]
        public void MoonMenuInstallsSelectsAndRemovesAddedMoons()
        {
            Zt.Fresh();
            string a = Zt.MakeMoon(Path.Combine(Env.Root, "pick"), MoonA, "127.0.0.1");
            string b = Zt.MakeMoon(Path.Combine(Env.Root, "pick"), MoonB, "127.0.0.2");
            // Both moon files start as pending entries read from params.txt.
            Params("moonpending=" + a, "moonpending=" + b);
            using (var app = App.Start())
            {
                // Choosing one pending file's item installs just that moon; the test waits for
                // _running and then for Idle.
                app.Menu("_ddMoon", MoonA + ".moon");
                app.WaitFor(() => app.Get<bool>("_running"), 10000, "install start");
                app.Idle();
                Assert.Equal("装好了：1 个 moon 已放进 moons.d，服务里现在认到 1 个", app.Status);
                Assert.True(File.Exists(Moons(MoonA)));
                Assert.Contains(MoonA, Zt.Cli("listmoons"));
                Assert.Equal(new List<string> { b }, app.Get<List<string>>("_pendMoons"));
                // Installed moons are listed as "<id>    →  <endpoint>/9993"; choosing one points
                // _moonSrc at its file in moons.d.
                app.Menu("_ddMoon", MoonA + "    →  127.0.0.1/9993");
                app.WaitFor(() => app.Get<string>("_moonSrc").Replace('\\', '/') == Moons(MoonA), 5000, "selected moon");
                // The pending, not-installed MoonB is taken off the list without a confirmation.
                app.Menu("_ddMoon", "删除 moon", MoonB + ".moon    （未装");
                app.WaitFor(() => app.Get<List<string>>("_pendMoons").Count == 0, 5000, "added moon removed");
                Assert.DoesNotContain("moonpending", File.ReadAllText(ToolFile("params.txt")));
            }
        }

        // J10: 装 moon installs every added moon with one service restart.
        [Fact]
        public void InstallAllAddedMoonsAtOnce()
        {
            Zt.Fresh();
            string a = Zt.MakeMoon(Path.Combine(Env.Root, "pick"), MoonA, "127.0.0.1");
            string b = Zt.MakeMoon(Path.Combine(Env.Root, "pick"), MoonB, "127.0.0.2");
            Params("moonpending=" + a, "moonpending=" + b);
            using (var app = App.Start())
            {
                // The item's count, 2, is the number of pending moons.
                app.Menu("_ddMoon", "装 moon（2 个）");
                app.WaitFor(() => app.Get<bool>("_running"), 10000, "install start");
                app.Idle();
                Assert.Equal("装好了：2 个 moon 已放进 moons.d，服务里现在认到 2 个", app.Status);
                Assert.True(File.Exists(Moons(MoonA)) && File.Exists(Moons(MoonB)));
                // Exactly one "stopping service" line in install.log means both moons went in with
                // a single restart.
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(ToolFile("install.log")), "正在停止服务"));
                Assert.Empty(app.Get<List<string>>("_pendMoons"));
            }
        }

        // J10 when the added files have gone and nothing else is picked.
        [Fact]
        public void InstallAllWithTheAddedFilesGoneWarns()
        {
            Zt.Fresh();
            string a = Zt.MakeMoon(Path.Combine(Env.Root, "pick"), MoonA, "127.0.0.1");
            Params("moonpending=" + a);
            using (var app = App.Start())
            {
                // The file is deleted after start-up, so the pending entry the program loaded now
                // names a missing file.
                File.Delete(a);
                app.Menu("_ddMoon", "装 moon（1 个）");
                app.WaitFor(() => app.Status == "还没选 moon：先点「选择 moon 文件」挑一个或多个 .moon", 5000, "the warning");
                // moons.d must be missing or empty: nothing was installed.
                Assert.False(Directory.Exists(Path.Combine(Env.ZtData, "moons.d")) && Directory.GetFiles(Path.Combine(Env.ZtData, "moons.d")).Length > 0);
            }
        }

        // J9: install a bundled moon taken from the inherit copy, then delete the moon file after
        // its confirmation.
        [Fact]
        public void MoonMenuInstallsABundledMoonAndDeletesAMoonFile()
        {
            Zt.Fresh();
            // An inherit folder with net.txt and a talsanix-prefixed moon; the program sets
            // _fromInherit from it at start.
            Directory.CreateDirectory(Path.Combine(Env.ToolDir, "inherit"));
            File.WriteAllText(Path.Combine(Env.ToolDir, "inherit", "net.txt"), Lab + "\r\n");
            Zt.MakeMoon(Path.Combine(Env.ToolDir, "inherit", "moons"), MoonA, "127.0.0.1", "talsanix-" + MoonA + ".moon");
            using (var app = App.Start())
            {
                Assert.True(app.Get<bool>("_fromInherit"));
                // The bundled moon's item starts with two spaces, and the prefix must match
                // exactly.
                app.Menu("_ddMoon", "  talsanix-" + MoonA + ".moon");
                app.WaitFor(() => app.Get<bool>("_running"), 10000, "install start");
                app.Idle();
                Assert.Equal("已放进 1 个 moon 文件，服务里现在挂着 1 个", app.Status);
                Assert.True(File.Exists(Moons(MoonA)));
                app.Menu("_ddMoon", "删除 moon", MoonA + ".moon");
                // Deleting an installed moon asks first, and the box names the file.
                Assert.Contains("文件  " + MoonA + ".moon", app.Answer("删除 moon（只删这一个）", DialogResult.Yes));
                app.WaitFor(() => app.Status == "已删除 " + MoonA + ".moon（其它 moon 没动）", 30000, "deleted");
                Assert.False(File.Exists(Moons(MoonA)));
                // After the deletion the service no longer lists the moon.
                Assert.DoesNotContain(MoonA, Zt.Cli("listmoons"));
            }
        }

        // J11: a click on the moon label clears the pick, the bundled moon and the added list.
        [Fact]
        public void MoonLabelClearsThePick()
        {
            // No install is needed: clearing touches only the program's own state and params.txt.
            Zt.Remove();
            string a = Zt.MakeMoon(Path.Combine(Env.Root, "pick"), MoonA, "127.0.0.1");
            string b = Zt.MakeMoon(Path.Combine(Env.Root, "pick"), MoonB, "127.0.0.2");
            // Three sources to clear: a pending moon from params.txt, a bundled moon from inherit
            // and a picked moon from the -moon argument.
            Params("moonpending=" + b);
            Zt.MakeMoon(Path.Combine(Env.ToolDir, "inherit", "moons"), MoonA, "127.0.0.1");
            using (var app = App.Start("-moon", a))
            {
                app.Click("_lblMoon");
                // Read on the UI thread, so the click handler has also saved params.txt by then.
                app.WaitFor(() => (bool)app.Ui(() => app.Get<List<string>>("_pendMoons").Count == 0), 5000, "cleared");
                Assert.Equal("", app.Get<string>("_moonSrc"));
                // _pkgMoon going back to null shows that the bundled moon's bytes were dropped as
                // well.
                Assert.Null(app.Get<byte[]>("_pkgMoon"));
                Assert.DoesNotContain("moonpending", File.ReadAllText(ToolFile("params.txt")));
                Assert.StartsWith("Moon 文件已清空", app.Status);
            }
        }
    }
}
