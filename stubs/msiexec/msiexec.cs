// Stand-in for Windows Installer (msiexec.exe), which Linux lacks. The "package" is a
// gzip tar made by stubs/mkpackage (version, zerotier-one_x64.exe, zerotier-cli.bat, maybe
// zerotier_desktop_ui.exe). /i installs it the way the program expects to find ZeroTier One
// (data folder, install folder, service ZeroTierOneService, uninstall entry {GUID}) and starts
// the service; /x removes all of that; /a unpacks the package below TARGETDIR. Exit codes as
// msiexec: 0 done, 1603 fatal error, 1605 unknown product, 1619 package can't be opened,
// 1639 bad command line. Services go through ServiceProcess/ServiceController.cs.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;

static class Msiexec
{
    const string Svc = "ZeroTierOneService";
    const string SvcKey = @"SYSTEM\CurrentControlSet\Services\" + Svc;
    const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    const string Product = "ZeroTier One";

    static int Main(string[] args)
    {
        try { return Run(args); }
        catch (Exception e) { Console.Error.WriteLine("msiexec: " + e.Message); return 1603; }
    }

    static int Run(string[] args)
    {
        char mode = '\0';
        string target = null, targetDir = null;
        for (int i = 0; i < args.Length; i++)
        {
            string a = Unquote(args[i]), low = a.ToLowerInvariant();
            if (low.Length >= 2 && (low[0] == '/' || low[0] == '-') && "iax".IndexOf(low[1]) >= 0 && mode == '\0'
                && (low.Length == 2 || low[2] == '{' || low[2] == '"'))
            {
                mode = low[1];
                if (a.Length > 2) target = Unquote(a.Substring(2));   // /X{GUID}
                else if (i + 1 < args.Length) target = Unquote(args[++i]);
                else return 1639;
            }
            else if (low == "/qn" || low == "-qn" || low == "/quiet" || low == "/norestart") { }
            else if (a.IndexOf('=') > 0 && a[0] != '/' && a[0] != '-')
            {
                int eq = a.IndexOf('=');
                if (a.Substring(0, eq).ToUpperInvariant() == "TARGETDIR") targetDir = Unquote(a.Substring(eq + 1));
            }
            else return 1639;
        }
        if (string.IsNullOrEmpty(target)) return 1639;
        if (mode == 'i') return Install(target);
        if (mode == 'x') return Uninstall(target);
        if (mode == 'a') return string.IsNullOrEmpty(targetDir) ? 1639 : Admin(target, targetDir);
        return 1639;
    }

    // ---------------- /i ----------------
    static int Install(string package)
    {
        string pf = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        if (string.IsNullOrEmpty(pf)) { Console.Error.WriteLine("msiexec: ProgramFiles(x86) is not set"); return 1603; }
        string tmp = Path.Combine(Path.GetTempPath(), "msiexec-" + Guid.NewGuid().ToString("N"));
        try
        {
            if (!Unpack(package, tmp)) return 1619;
            string verFile = Path.Combine(tmp, "version"), node = Path.Combine(tmp, "zerotier-one_x64.exe");
            if (!File.Exists(verFile) || !File.Exists(node)) return 1619;
            string version = File.ReadAllText(verFile).Trim();
            string data = DataDir(), inst = Path.Combine(pf, "ZeroTier", "One");

            StopService();   // over an existing install: the binary is replaced below
            Directory.CreateDirectory(data);
            string nodeDst = Path.Combine(data, "zerotier-one_x64.exe");
            PutExe(node, nodeDst);
            File.WriteAllText(Path.Combine(data, "zerotier-one.version"), version);
            MakeSecrets(data);

            Directory.CreateDirectory(inst);
            EndProcessesOf(inst, "zerotier_desktop_ui.exe");   // the installer closes files in use
            foreach (var name in new[] { "zerotier-cli.bat", "zerotier_desktop_ui.exe" })
                if (File.Exists(Path.Combine(tmp, name))) PutExe(Path.Combine(tmp, name), Path.Combine(inst, name));

            using (var k = Registry.LocalMachine.CreateSubKey(SvcKey))
            {
                k.SetValue("ImagePath", "\"" + nodeDst + "\"");
                k.SetValue("DisplayName", Product);
            }
            // Mono's registry keeps key names in lower case; a GUID reads the same either way.
            string guid = (FindProduct() ?? "{" + Guid.NewGuid() + "}").ToUpperInvariant();
            using (var k = Registry.LocalMachine.CreateSubKey(UninstallKey + "\\" + guid))
            {
                k.SetValue("DisplayName", Product);
                k.SetValue("DisplayVersion", version);
                k.SetValue("InstallLocation", inst);
                k.SetValue("UninstallString", "MsiExec.exe /X" + guid);
                k.SetValue("Publisher", "ZeroTier, Inc.");
            }

            using (var sc = new ServiceController(Svc))
            {
                sc.Start();
                Thread.Sleep(500);
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    Console.Error.WriteLine("msiexec: service " + Svc + " failed to start");
                    return 1603;
                }
            }
            return 0;
        }
        finally { try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { } }
    }

    // authtoken, identity and port are made once and kept across reinstalls.
    static void MakeSecrets(string data)
    {
        string tok = Path.Combine(data, "authtoken.secret");
        if (!File.Exists(tok)) File.WriteAllText(tok, RandomText(24));
        string sec = Path.Combine(data, "identity.secret"), pub = Path.Combine(data, "identity.public");
        string[] f = File.Exists(sec) ? File.ReadAllText(sec).Trim().Split(':') : new string[0];
        if (f.Length < 4)
        {
            string id = NewAddress() + ":0:" + Hex(64);
            File.WriteAllText(pub, id);
            File.WriteAllText(sec, id + ":" + Hex(64));
        }
        else if (!File.Exists(pub)) File.WriteAllText(pub, f[0] + ":" + f[1] + ":" + f[2]);
        string port = Path.Combine(data, "zerotier-one.port");
        if (!File.Exists(port)) File.WriteAllText(port, "9993");
    }

    // ---------------- /x ----------------
    static int Uninstall(string code)
    {
        string guid = null, inst = null;
        using (var root = Registry.LocalMachine.OpenSubKey(UninstallKey))
        {
            if (root != null)
                foreach (var sub in root.GetSubKeyNames())
                    if (string.Equals(sub, code, StringComparison.OrdinalIgnoreCase))
                        using (var k = root.OpenSubKey(sub))
                        {
                            guid = sub;
                            object loc = k == null ? null : k.GetValue("InstallLocation");
                            if (loc != null) inst = loc.ToString().Trim().TrimEnd('/', '\\');
                        }
        }
        if (guid == null) return 1605;

        StopService();
        if (!string.IsNullOrEmpty(inst)) EndProcessesOf(inst, "zerotier_desktop_ui.exe");
        Registry.LocalMachine.DeleteSubKeyTree(SvcKey, false);
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + "\\" + guid, false);
        if (!string.IsNullOrEmpty(inst)) RemoveDir(inst);
        RemoveDir(DataDir());   // networks.d and moons.d go with it
        return 0;
    }

    // Ends running processes of the executable dir/file, found through /proc/<pid>/exe (not by
    // name: Mono names a process whose file was replaced "file.exe (deleted)").
    static void EndProcessesOf(string dir, string file)
    {
        string path = Path.Combine(Path.GetFullPath(dir), file);
        foreach (var d in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(d), out pid) || Unix.ExePath(pid) != path) continue;
            Unix.End(pid, ServiceController.ProcStart(pid));
        }
    }

    // Removes dir, then its parent ("ZeroTier") when that is left empty.
    static void RemoveDir(string dir)
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        string parent = Path.GetDirectoryName(dir);
        try { if (Directory.Exists(parent) && Directory.GetFileSystemEntries(parent).Length == 0) Directory.Delete(parent); }
        catch { }
    }

    // ---------------- /a ----------------
    static int Admin(string package, string targetDir)
    {
        if (!File.Exists(package) || Run("tar", "-tzf", Path.GetFullPath(package)) != 0) return 1619;
        Directory.CreateDirectory(targetDir);
        return Run("tar", "-xzf", Path.GetFullPath(package), "-C", targetDir) == 0 ? 0 : 1603;
    }

    // ---------------- helpers ----------------
    static string DataDir()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZeroTier", "One");
    }

    // Unpacks the gzip tar into a new folder dir; false when it is missing or not such an archive.
    static bool Unpack(string package, string dir)
    {
        if (!File.Exists(package)) return false;
        Directory.CreateDirectory(dir);
        return Run("tar", "-xzf", Path.GetFullPath(package), "-C", dir) == 0;
    }

    static void StopService()
    {
        try
        {
            using (var sc = new ServiceController(Svc))
                if (sc.Status == ServiceControllerStatus.Running) sc.Stop();
        }
        catch (InvalidOperationException) { }   // not registered
    }

    // Product code of the installed ZeroTier One entry, null when there is none.
    static string FindProduct()
    {
        using (var root = Registry.LocalMachine.OpenSubKey(UninstallKey))
        {
            if (root == null) return null;
            foreach (var sub in root.GetSubKeyNames())
                using (var k = root.OpenSubKey(sub))
                {
                    object dn = k == null ? null : k.GetValue("DisplayName");
                    if (sub.StartsWith("{") && dn != null && dn.ToString() == Product) return sub;
                }
        }
        return null;
    }

    // Copies an executable (unlinking the old file first, which may still be running) and chmods +x.
    static void PutExe(string src, string dst)
    {
        if (File.Exists(dst)) File.Delete(dst);
        File.Copy(src, dst);
        if (Run("chmod", "+x", dst) != 0) throw new IOException("chmod failed on " + dst);
    }

    static int Run(string file, params string[] args)
    {
        var sb = new StringBuilder();
        foreach (var a in args) sb.Append(sb.Length > 0 ? " " : "").Append("'" + a.Replace("'", "'\\''") + "'");
        var psi = new ProcessStartInfo(file, sb.ToString());
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
        using (var p = Process.Start(psi))
        {
            var err = p.StandardError.ReadToEndAsync();
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) Console.Error.Write(err.Result);
            return p.ExitCode;
        }
    }

    static string Unquote(string s)
    {
        s = s.Trim();
        return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
    }

    static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

    static byte[] RandomBytes(int n) { var b = new byte[n]; Rng.GetBytes(b); return b; }

    static string Hex(int bytes)
    {
        var sb = new StringBuilder();
        foreach (var b in RandomBytes(bytes)) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    // 10 hex digits; the first byte is never 00 or ff (reserved).
    static string NewAddress()
    {
        byte[] b;
        do b = RandomBytes(5); while (b[0] == 0 || b[0] == 0xff);
        return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }

    // n random characters from a-z0-9 (bytes >= 252 are dropped so each is equally likely).
    static string RandomText(int n)
    {
        const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
        var sb = new StringBuilder();
        while (sb.Length < n)
            foreach (var b in RandomBytes(n))
                if (b < 252 && sb.Length < n) sb.Append(chars[b % 36]);
        return sb.ToString();
    }
}
