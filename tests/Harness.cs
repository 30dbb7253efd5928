// Test harness: starts the program the way Program.Main does on its own UI thread, reaches the
// form's members by reflection, answers its dialogs the way a user would, and keeps every folder
// the program and the stand-ins write to inside one temporary root that is removed at the end.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TalsaNix;
using Xunit;

namespace TalsaNix.Tests
{
    // One temporary root per test run: the user's folders, the registry hive, the install folder
    // and the stand-ins' input all live below it. The ZeroTier data folder is fixed by Mono
    // (/usr/share/ZeroTier/One) and is removed with everything else when the run ends.
    public static class Env
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "talsanix-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Repo = FindRepo();
        public static readonly string Stubs = Path.Combine(Repo, "stubs", "out");
        public static readonly string UserData = Path.Combine(Root, "user");          // LocalApplicationData
        public static readonly string ToolDir = Path.Combine(UserData, "ZeroTierMoonSetup");
        public static readonly string ProgramFiles = Path.Combine(Root, "pf");
        public static readonly string InstallDir = Path.Combine(ProgramFiles, "ZeroTier", "One");
        public static readonly string Input = Path.Combine(Root, "input");
        public static readonly string ZtData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZeroTier", "One");

        static Env()
        {
            Directory.CreateDirectory(Input);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", UserData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", ProgramFiles);
            Environment.SetEnvironmentVariable("ZT_STANDIN_INPUT", Input);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "path") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public static void Init() { }

        static string FindRepo()
        {
            string d = Path.GetDirectoryName(new Uri(typeof(Env).Assembly.CodeBase).LocalPath);
            while (d != null && !File.Exists(Path.Combine(d, "stubs", "build"))) d = Path.GetDirectoryName(d);
            return d;
        }

        // Stops what the run started and removes what it wrote.
        public static void Cleanup()
        {
            Web.Stop();
            Zt.Remove();
            try { if (Directory.Exists(Root)) Directory.Delete(Root, true); } catch { }
        }

        public static int Run(string exe, string args, out string output)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                var e = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                output += e.Result;
                return p.ExitCode;
            }
        }
    }

    // Every test class joins this collection, so the tests run one at a time and the run's
    // folders are removed once after the last of them.
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<EnvFixture> { }

    public sealed class EnvFixture : IDisposable
    {
        public EnvFixture() { Env.Init(); }
        public void Dispose() { Env.Cleanup(); }
    }

    // The ZeroTier One stand-in installed the way the program's own install would do it.
    public static class Zt
    {
        public static string Package(string ver) { return Path.Combine(Env.Stubs, "packages", "ZeroTierOne-" + ver + ".msi"); }

        public static void Install(string ver = "1.14.2")
        {
            Env.Init();
            string o;
            int rc = Env.Run("msiexec.exe", "/i \"" + Package(ver) + "\" /qn /norestart", out o);
            Assert.True(rc == 0, "msiexec /i → " + rc + " " + o);
            App.Wait(() => Cli("info").StartsWith("200 info"), 10000, "the node service");
        }

        // A clean install: the stand-in removed and installed again, its input emptied.
        public static void Fresh(string ver = "1.14.2")
        {
            Remove();
            Controller(); Peers();
            Install(ver);
        }

        public static string Cli(string args)
        {
            string o;
            Env.Run(Path.Combine(Env.InstallDir, "zerotier-cli.bat"), args, out o);
            return o;
        }

        public static void Sc(string action)
        {
            string o;
            Env.Run("sc.exe", action + " ZeroTierOneService", out o);
        }

        // Restarts the service (it reads moons.d only when it starts) and waits until it answers.
        public static void Restart()
        {
            Sc("stop"); Sc("start");
            App.Wait(() => Cli("info").StartsWith("200 info"), 10000, "the node service");
        }

        // Uninstalls the stand-in and removes anything a test left behind.
        public static void Remove()
        {
            try
            {
                string o;
                using (var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    if (root != null)
                        foreach (string g in root.GetSubKeyNames()) Env.Run("msiexec.exe", "/x " + g + " /qn", out o);
            }
            catch { }
            // Whatever ZeroTier process the run started (a client copied into the data folder
            // included) inherited its input folder.
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (File.ReadAllText(Path.Combine(d, "cmdline")).Contains("zerotier")
                        && File.ReadAllText(Path.Combine(d, "environ")).Contains("ZT_STANDIN_INPUT=" + Env.Input + "\0"))
                        Process.GetProcessById(int.Parse(Path.GetFileName(d))).Kill();
                }
                catch { }
            }
            try { if (Directory.Exists(Env.ZtData)) Directory.Delete(Env.ZtData, true); } catch { }
            try { if (Directory.Exists(Env.ProgramFiles)) Directory.Delete(Env.ProgramFiles, true); } catch { }
        }

        // Input of the ZeroTier stand-in: the networks a controller serves and the other peers.
        public static void Controller(params string[] lines) { File.WriteAllLines(Path.Combine(Env.Input, "controller.txt"), lines); }
        public static void Peers(params string[] lines) { File.WriteAllLines(Path.Combine(Env.Input, "peers.txt"), lines); }

        // A moon file as the stand-in reads it: byte 127, the 8-byte ID, a timestamp and one root
        // endpoint record (0x04, IPv4, port).
        public static string MakeMoon(string dir, string id, string endpointIp, string name = null)
        {
            Directory.CreateDirectory(dir);
            var b = new List<byte> { 127 };
            for (int i = 0; i < 8; i++) b.Add(Convert.ToByte(id.Substring(i * 2, 2), 16));
            b.AddRange(new byte[8]);
            b.Add(4); b.AddRange(endpointIp.Split('.').Select(byte.Parse)); b.Add(0x27); b.Add(0x09);
            string path = Path.Combine(dir, name ?? id + ".moon");
            File.WriteAllBytes(path, b.ToArray());
            return path;
        }
    }

    // The download stand-in on 127.0.0.1:7890, serving Root/www under a test CA that the run
    // trusts in its own XDG_CONFIG_HOME.
    public static class Web
    {
        public static readonly string Www = Path.Combine(Env.Root, "www");
        static Process proxy;

        public static void Start()
        {
            if (proxy != null) return;
            string ca = Path.Combine(Env.Root, "ca"), o;
            Assert.Equal(0, Env.Run(Path.Combine(Env.Repo, "stubs", "mkca"), ca, out o));
            Env.Run("cert-sync", "--user " + Path.Combine(ca, "ca.crt"), out o);
            Serve("download.zerotier.com/dist/ZeroTier One.msi", Zt.Package("1.14.2"));
            Serve("download.zerotier.com/RELEASES/1.6.6/dist/ZeroTierOne.msi", Zt.Package("1.6.6"));
            Tag("1.14.2");
            proxy = Process.Start(new ProcessStartInfo("mono", Path.Combine(Env.Stubs, "proxy.exe") + " " + Www + " " + ca + " 7890") { UseShellExecute = false, RedirectStandardOutput = true });
            proxy.OutputDataReceived += delegate { };
            proxy.BeginOutputReadLine();
            App.Wait(() => { try { using (new System.Net.Sockets.TcpClient("127.0.0.1", 7890)) return true; } catch { return false; } }, 10000, "the proxy");
        }

        public static void Stop()
        {
            if (proxy == null) return;
            try { proxy.Kill(); proxy.WaitForExit(5000); } catch { }
            proxy = null;
        }

        public static void Serve(string hostPath, string file)
        {
            string dst = Path.Combine(Www, hostPath);
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(file, dst, true);
        }

        // The release that the GitHub API names as the latest ZeroTier.
        public static void Tag(string ver)
        {
            string dst = Path.Combine(Www, "api.github.com/repos/zerotier/ZeroTierOne/releases/latest");
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.WriteAllText(dst, "{\"tag_name\":\"" + ver + "\"}");
        }
    }

    // The program on its own UI thread, started through Program.Main.
    public sealed class App : IDisposable
    {
        public MainForm Form;
        Thread ui;
        static readonly BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static App Start(params string[] args)
        {
            Env.Init();
            var app = new App();
            MethodInfo main = typeof(MainForm).Assembly.GetType("TalsaNix.Program").GetMethod("Main", All);
            app.ui = new Thread(() => main.Invoke(null, new object[] { args }));
            app.ui.SetApartmentState(ApartmentState.STA);
            app.ui.IsBackground = true;
            app.ui.Start();
            Wait(() => (app.Form = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) != null && app.Form.IsHandleCreated, 20000, "form");
            app.Ui(() => { app.Ctl<Label>("_status").TextChanged += (s, e) => { lock (app.shown) app.shown.Add(((Label)s).Text); }; return null; });
            // The first detection ends by drawing the home guide.
            app.WaitFor(() => app.Get<bool>("_homeBuilt") && !app.Get<bool>("_detecting"), 30000, "first detection");
            return app;
        }

        public static void Wait(Func<bool> cond, int ms, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!cond())
            {
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("waited " + ms + " ms for " + what);
                Thread.Sleep(100);
            }
        }

        public void WaitFor(Func<bool> cond, int ms, string what)
        {
            try { Wait(cond, ms, what); }
            catch (TimeoutException e) { throw new TimeoutException(e.Message + "\nstatus: " + Status + "\nlog:\n" + LogText); }
        }

        // Waits until no run, check or detection is going on.
        public void Idle(int ms = 120000)
        {
            Thread.Sleep(300);
            WaitFor(() => !Get<bool>("_running") && !Get<bool>("_checking") && !Get<bool>("_detecting"), ms, "idle");
        }

        public T Get<T>(string name)
        {
            FieldInfo f = typeof(MainForm).GetField(name, All);
            if (f != null) return (T)f.GetValue(Form);
            return (T)typeof(MainForm).GetProperty(name, All).GetValue(Form);
        }

        public void Set(string name, object v) { typeof(MainForm).GetField(name, All).SetValue(Form, v); }

        public T Ctl<T>(string name) where T : Control { return Get<T>(name); }

        // Runs on the UI thread and waits for the result.
        public object Call(string method, params object[] args)
        {
            MethodInfo m = typeof(MainForm).GetMethods(All).First(x => x.Name == method && x.GetParameters().Length == args.Length);
            return Ui(() => m.Invoke(m.IsStatic ? null : Form, args));
        }

        public static object CallStatic(string method, params object[] args)
        {
            Env.Init();
            MethodInfo m = typeof(MainForm).GetMethods(All).First(x => x.Name == method && x.GetParameters().Length == args.Length);
            try { return m.Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public object Ui(Func<object> f)
        {
            object r = null;
            Form.Invoke((MethodInvoker)(() => { r = f(); }));
            return r;
        }

        // A user's click; it does not wait, so a dialog it opens can be answered.
        public void Click(string control)
        {
            Control c = Get<Control>(control);
            Form.BeginInvoke((MethodInvoker)(() =>
            {
                if (c is Button) ((Button)c).PerformClick();
                else typeof(Control).GetMethod("OnClick", All).Invoke(c, new object[] { EventArgs.Empty });
            }));
        }

        // A key the user presses in a control (KeyDown as Windows Forms raises it).
        public void Key(string control, Keys keys)
        {
            Control c = Get<Control>(control);
            Ui(() => typeof(Control).GetMethod("OnKeyDown", All).Invoke(c, new object[] { new KeyEventArgs(keys) }));
        }

        // Raises an event the user's focus change would raise (OnLeave, OnGotFocus …).
        public void Raise(string control, string onEvent)
        {
            Control c = Get<Control>(control);
            Ui(() => typeof(Control).GetMethod(onEvent, All).Invoke(c, new object[] { EventArgs.Empty }));
        }

        // Stops the 5 s detection, which would soon put its own line over a run's final status.
        public void StopDetection() { Ui(() => { Get<System.Windows.Forms.Timer>("_tick").Stop(); return null; }); }

        public string Status { get { return (string)Ui(() => Ctl<Label>("_status").Text); } }

        // Whether the status line has shown this text since the start, even if a detection has
        // put its own line over it since.
        readonly List<string> shown = new List<string>();
        public bool Shown(string status) { lock (shown) return shown.Contains(status); }
        public string LogText { get { return (string)Ui(() => Ctl<RichTextBox>("_logBox").Text); } }
        public string Val(int i) { return (string)Ui(() => Get<Label[]>("_vals")[i].Text); }

        // Answers the message box with this caption by clicking the named button.
        readonly HashSet<Form> answered = new HashSet<Form>();

        public string Answer(string caption, DialogResult answer, int ms = 20000)
        {
            Form box = null;
            Wait(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption && f.Visible && !answered.Contains(f))) != null, ms, "dialog " + caption);
            answered.Add(box);
            string text = null;
            box.Invoke((MethodInvoker)(() =>
            {
                text = (string)box.GetType().GetField("msgbox_text", All).GetValue(box);
                var buttons = (Button[])box.GetType().GetField("buttons", All).GetValue(box);
                buttons.First(b => b != null && b.Text.Replace("&", "") == answer.ToString()).PerformClick();
            }));
            return text;
        }

        // Answers the file dialog with this title the way a user types names and clicks Open.
        public void AnswerFiles(string title, params string[] files)
        {
            Form box = null;
            Wait(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible)) != null, 20000, "file dialog");
            box.Invoke((MethodInvoker)(() =>
            {
                Tree(box).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = string.Join(" ", files.Select(f => "\"" + f + "\""));
            }));
            // Like Click, it does not wait: a message box the dialog opens must not hold the test.
            box.BeginInvoke((MethodInvoker)(() => Tree(box).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick()));
        }

        static IEnumerable<Control> Tree(Control c)
        {
            foreach (Control x in c.Controls) { yield return x; foreach (Control y in Tree(x)) yield return y; }
        }

        // Clicks the ▼ of a field and, in the menu it opens, the item (or submenu items) whose
        // text starts with the given words.
        public void Menu(string arrow, params string[] path)
        {
            Click(arrow);
            ToolStripDropDown menu = OpenMenu();
            ToolStripItem it = null;
            Ui(() =>
            {
                ToolStripItemCollection items = menu.Items;
                foreach (string p in path)
                {
                    it = items.Cast<ToolStripItem>().FirstOrDefault(i => i.Text.StartsWith(p));
                    if (it == null) throw new InvalidOperationException("no item \"" + p + "\" in: " + string.Join(" | ", items.Cast<ToolStripItem>().Select(i => i.Text)));
                    if (it is ToolStripMenuItem) items = ((ToolStripMenuItem)it).DropDownItems;
                }
                return null;
            });
            Form.BeginInvoke((MethodInvoker)(() => { menu.Close(); it.PerformClick(); }));
        }

        public ToolStripDropDown OpenMenu()
        {
            ToolStripDropDown menu = null;
            var list = (System.Collections.IList)typeof(ToolStripManager).GetField("toolstrips", All).GetValue(null);
            Wait(() =>
            {
                lock (list) menu = list.Cast<object>().Select(w => w is WeakReference ? ((WeakReference)w).Target : w)
                    .OfType<ContextMenuStrip>().LastOrDefault(m => m.Visible);
                return menu != null;
            }, 10000, "menu");
            return menu;
        }

        // Where a control's centre is on the screen; a copy of the program run on its own shows
        // the same window at the same place.
        public System.Drawing.Point ScreenOf(string control)
        {
            Control c = Get<Control>(control);
            return (System.Drawing.Point)Ui(() => c.PointToScreen(new System.Drawing.Point(c.Width / 2, c.Height / 2)));
        }

        // The screen points of the items along a menu path, as this window shows them.
        public List<System.Drawing.Point> MenuPoints(string arrow, params string[] path)
        {
            Click(arrow);
            ToolStripDropDown menu = OpenMenu();
            var pts = new List<System.Drawing.Point>();
            Ui(() =>
            {
                ToolStripDropDown dd = menu;
                foreach (string p in path)
                {
                    ToolStripItem it = dd.Items.Cast<ToolStripItem>().FirstOrDefault(i => i.Text.StartsWith(p));
                    if (it == null) throw new InvalidOperationException("no item \"" + p + "\" in: " + string.Join(" | ", dd.Items.Cast<ToolStripItem>().Select(i => i.Text)));
                    var b = it.Bounds;
                    pts.Add(dd.PointToScreen(new System.Drawing.Point(b.X + b.Width / 2, b.Y + b.Height / 2)));
                    if (it is ToolStripMenuItem && ((ToolStripMenuItem)it).HasDropDownItems) { ((ToolStripMenuItem)it).ShowDropDown(); dd = ((ToolStripMenuItem)it).DropDown; }
                }
                menu.Close();
                return null;
            });
            return pts;
        }

        public void Dispose()
        {
            try { if (Form != null && !Form.IsDisposed) Form.BeginInvoke((MethodInvoker)(() => Form.Close())); } catch { }
            ui.Join(15000);
            // Background work the program left (checks, detection) ends with the form.
            Thread.Sleep(200);
            try { if (Directory.Exists(Env.ToolDir)) Directory.Delete(Env.ToolDir, true); } catch { }
        }
    }
}

namespace TalsaNix.Tests
{
    // A copy of the built program in a folder of its own, run as its own process: the jobs that
    // rewrite or replace the program's exe work on it, never on the test host. It is driven with
    // the X pointer and keyboard (xdotool), as a user would.
    public sealed class Exe : IDisposable
    {
        static int n;
        public readonly string Dir, File;

        public Exe(string name = "TalsaNix.exe", byte[] package = null)
        {
            Dir = Path.Combine(Env.Root, "exe" + (++n));
            Directory.CreateDirectory(Dir);
            string built = Path.GetDirectoryName(new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath);
            foreach (string f in new[] { "TalsaNix.exe.config", "ZtStandIn.ServiceProcess.dll" })
                System.IO.File.Copy(Path.Combine(built, f), Path.Combine(Dir, f));
            File = Path.Combine(Dir, name);
            byte[] exe = System.IO.File.ReadAllBytes(Path.Combine(built, "TalsaNix.exe"));
            System.IO.File.WriteAllBytes(File, package == null ? exe : Bundle(exe, package));
        }

        // exe + package blob + length + CRC + magic, the layout BuildBundle writes.
        public static byte[] Bundle(byte[] exe, byte[] blob)
        {
            var magic = (byte[])typeof(MainForm).GetField("PkgMagic", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return exe.Concat(blob).Concat(BitConverter.GetBytes(blob.Length))
                .Concat(BitConverter.GetBytes((uint)App.CallStatic("Crc32", blob))).Concat(magic).ToArray();
        }

        public static byte[] Blob(List<string> nets, List<byte[]> moons, List<string> names)
        {
            return (byte[])App.CallStatic("BuildPkgBlob", nets, moons, names);
        }

        // The package the exe file carries now, or null.
        public byte[] Package()
        {
            object[] a = { System.IO.File.ReadAllBytes(File), null, 0 };
            return (bool)App.CallStatic("TryTakePackage", a) ? (byte[])a[1] : null;
        }

        public void Start(params string[] args)
        {
            Process.Start(new ProcessStartInfo("mono", "\"" + File + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            WaitWindow();
        }

        // Waits until a copy of the program from this folder shows its window.
        public void WaitWindow()
        {
            App.Wait(() => Running().Count > 0, 20000, "the program from " + Dir);
            App.Wait(() => { string o; Env.Run("xdotool", "search --onlyvisible --name \"ZeroTier Moon\"", out o); return o.Trim().Length > 0; }, 20000, "its window");
            Thread.Sleep(2500);
        }

        // The processes running a program from this folder (the copy, a restarted one).
        public List<int> Running()
        {
            var r = new List<int>();
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(d), out pid) || pid == Process.GetCurrentProcess().Id) continue;
                try { if (System.IO.File.ReadAllText(Path.Combine(d, "cmdline")).Contains(Dir + "/")) r.Add(pid); } catch { }
            }
            return r;
        }

        public void Click(System.Drawing.Point p)
        {
            string o;
            Env.Run("xdotool", "mousemove " + p.X + " " + p.Y + " click 1", out o);
            Thread.Sleep(700);
        }

        public void Key(string keys)
        {
            string o;
            Thread.Sleep(1000);
            Env.Run("xdotool", "key " + keys, out o);
        }

        public void Dispose()
        {
            foreach (int pid in Running()) { try { Process.GetProcessById(pid).Kill(); } catch { } }
            foreach (string f in Directory.GetFiles(Path.GetTempPath(), "talsanix-bundle-apply*.exe")) { try { System.IO.File.Delete(f); } catch { } }
            try { Directory.Delete(Dir, true); } catch { }
            try { if (Directory.Exists(Env.ToolDir)) Directory.Delete(Env.ToolDir, true); } catch { }
        }
    }
}
