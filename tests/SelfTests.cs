using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace TalsaNix.Tests
{
    // J12, J13, J7/J9 bundled items and J18: the jobs that rewrite or replace the program's own
    // exe, on a copy of it run as its own process.
    [Collection("program")]
    public class SelfTests
    {
        const string Lab = "8f3a61c0d2e40001", Office = "8f3a61c0d2e40002", MoonA = "000000c0ffee1234";

        static string ToolFile(string name) { return Path.Combine(Env.ToolDir, name); }

        // J12: the exe gets the package and restarts; the restarted program reads it and saves
        // the inherit copy.
        [Fact]
        public void BundleWritesIdAndMoonIntoTheExeAndRestarts()
        {
            Zt.Remove();
            string moon = Zt.MakeMoon(Path.Combine(Env.Root, "pick"), MoonA, "127.0.0.1", "relay.moon");
            System.Drawing.Point bundle;
            using (var app = App.Start()) bundle = app.ScreenOf("_btnBundle");
            using (var exe = new Exe())
            {
                exe.Start("-net", Lab, "-moon", moon);
                exe.Click(bundle);
                App.Wait(() => exe.Package() != null, 30000, "the package in the exe");
                string blob = Encoding.UTF8.GetString(exe.Package());
                Assert.Contains(Lab, blob);
                Assert.Contains("relay.moon", blob);
                // the restarted program read the package and the just-bundled note
                App.Wait(() => File.Exists(Path.Combine(Env.ToolDir, "inherit", "moons", "relay.moon")), 30000, "the inherit copy");
                Assert.Equal(Lab, File.ReadAllText(Path.Combine(Env.ToolDir, "inherit", "net.txt")).Trim());
                App.Wait(() => !File.Exists(ToolFile("justbundled.txt")), 30000, "the just-bundled note read");
                Assert.Contains("已把集成块里的配置在本机存一份：" + Lab, File.ReadAllText(ToolFile("install.log")));
                Assert.NotEmpty(exe.Running());
            }
        }

        // J12 with the ID field empty: the bundle stops at the empty-ID error.
        [Fact]
        public void BundleWithoutAnIdStops()
        {
            Zt.Remove();
            using (var app = App.Start())
            {
                app.Click("_btnBundle");
                app.WaitFor(() => app.Status.StartsWith("网络 ID 还空着"), 5000, "the empty-ID error");
                Assert.False(File.Exists(ToolFile("justbundled.txt")));
            }
        }

        static byte[] Package(params string[] nets)
        {
            return Exe.Blob(new List<string>(nets), new List<byte[]> { File.ReadAllBytes(Zt.MakeMoon(Path.Combine(Env.Root, "pick"), MoonA, "127.0.0.1")) }, new List<string> { "relay.moon" });
        }

        // J13 on a bundled exe: fields, lists and the inherit copy go, the exe is rewritten
        // without its package and restarts.
        [Fact]
        public void ClearStripsThePackageFromABundledExe()
        {
            Zt.Remove();
            System.Drawing.Point clear;
            using (var app = App.Start()) clear = app.ScreenOf("_btnClear");
            using (var exe = new Exe(package: Package(Lab)))
            {
                exe.Start();
                Assert.True(Directory.Exists(Path.Combine(Env.ToolDir, "inherit")));
                exe.Click(clear);
                exe.Key("y");
                App.Wait(() => exe.Package() == null, 30000, "the exe without its package");
                App.Wait(() => exe.Running().Count > 0, 30000, "the restarted program");
                Assert.False(Directory.Exists(Path.Combine(Env.ToolDir, "inherit")));
                Assert.Contains("network=\r\n", File.ReadAllText(ToolFile("params.txt")));
            }
        }

        // J13 on an exe without a package: only the fields and the lists are cleared.
        [Fact]
        public void ClearOnAPlainExeClearsTheFields()
        {
            Zt.Remove();
            Directory.CreateDirectory(Env.ToolDir);
            File.WriteAllLines(ToolFile("params.txt"), new[] { "netpending=" + Office });
            using (var app = App.Start("-net", Lab))
            {
                app.Click("_btnClear");
                string text = app.Answer("清空网络ID和MOON", DialogResult.Yes);
                Assert.DoesNotContain("集成进去的那份", text);
                app.WaitFor(() => app.Status.StartsWith("已清空并保存"), 5000, "cleared");
                Assert.Equal("", (string)app.Ui(() => app.Ctl<TextBox>("_tbNet").Text));
                Assert.Empty(app.Get<List<string>>("_pendNets"));
                Assert.False(app.Form.IsDisposed);
            }
        }

        // J7: removing one of two bundled IDs rewrites the exe with the other and restarts.
        [Fact]
        public void RemovingABundledIdRewritesTheExe()
        {
            Zt.Remove();
            // the same bundled items from the inherit copy lay the menu out as the copy shows it
            Directory.CreateDirectory(Path.Combine(Env.ToolDir, "inherit"));
            File.WriteAllText(Path.Combine(Env.ToolDir, "inherit", "net.txt"), Lab + "\r\n" + Office + "\r\n");
            Zt.MakeMoon(Path.Combine(Env.ToolDir, "inherit", "moons"), MoonA, "127.0.0.1", "relay.moon");
            List<System.Drawing.Point> path;
            System.Drawing.Point arrow;
            using (var app = App.Start())
            {
                arrow = app.ScreenOf("_ddNet");
                path = app.MenuPoints("_ddNet", "删除网络", "移掉 " + Office);
            }
            using (var exe = new Exe(package: Package(Lab, Office)))
            {
                exe.Start();
                exe.Click(arrow);
                exe.Click(path[0]);
                exe.Click(path[1]);
                exe.Key("y");
                App.Wait(() => { byte[] p = exe.Package(); return p != null && !Encoding.ASCII.GetString(p).Contains(Office); }, 30000, "the exe rewritten");
                Assert.Contains(Lab, Encoding.ASCII.GetString(exe.Package()));
                App.Wait(() => exe.Running().Count > 0, 30000, "the restarted program");
            }
        }

        // J9: the last bundled item is not removed; the user is pointed to 清空.
        [Fact]
        public void TheLastBundledItemPointsToClear()
        {
            Zt.Remove();
            Zt.MakeMoon(Path.Combine(Env.ToolDir, "inherit", "moons"), MoonA, "127.0.0.1", "relay.moon");
            using (var app = App.Start())
            {
                app.Menu("_ddMoon", "删除 moon", "relay.moon    （exe 里集成的");
                app.WaitFor(() => app.Status.StartsWith("这是集成块里最后一项"), 5000, "the refusal");
                Assert.Single(app.Get<List<byte[]>>("_pkgMoonList"));
            }
        }
    
        // J18: the new exe from latest.txt's address is downloaded beside the old one, carries
        // the package, is started with --cleanup and deletes the old exe.
        [Fact]
        public void UpdateReplacesTheExeWithTheServedOne()
        {
            Zt.Remove();
            Web.Start();
            Web.Serve("127.0.0.1/TalsaNix-3.56.exe", Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(MainForm).Assembly.CodeBase).LocalPath), "TalsaNix.exe"));
            System.Drawing.Point upd;
            using (var app = App.Start()) upd = app.ScreenOf("_updLink");
            using (var exe = new Exe(package: Package(Lab)))
            {
                File.WriteAllText(Path.Combine(exe.Dir, "latest.txt"), "3.56\nhttp://127.0.0.1:7890/TalsaNix-3.56.exe\n");
                exe.Start();
                exe.Click(upd);
                string fresh = Path.Combine(exe.Dir, "TalsaNix-3.56.exe");
                App.Wait(() => !File.Exists(exe.File), 60000, "the old exe deleted");
                Assert.True(File.Exists(fresh));
                object[] a = { File.ReadAllBytes(fresh), null, 0 };
                Assert.True((bool)App.CallStatic("TryTakePackage", a));
                Assert.Contains(Lab, Encoding.ASCII.GetString((byte[])a[1]));
                Assert.NotEmpty(exe.Running());
            }
        }

        // J18: a latest.txt without an address gives the manual-update warning.
        [Fact]
        public void UpdateWithoutAnAddressAsksForAManualUpdate()
        {
            Zt.Remove();
            string latest = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "latest.txt");
            File.WriteAllText(latest, "3.56\n");
            try
            {
                using (var app = App.Start())
                {
                    app.WaitFor(() => (bool)app.Ui(() => app.Ctl<Button>("_updLink").Visible), 10000, "the update button");
                    Assert.Equal("升级安装器 v3.56", (string)app.Ui(() => app.Ctl<Button>("_updLink").Text));
                    app.Click("_updLink");
                    app.WaitFor(() => app.Status == "没拿到升级地址，请手动替换 exe", 5000, "the warning");
                }
            }
            finally { File.Delete(latest); }
        }
    }
}
