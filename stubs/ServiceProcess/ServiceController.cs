// Stand-in for the Windows service manager as seen through System.ServiceProcess
// (Mono's ServiceController throws NotImplementedException on Linux). A service exists
// while HKLM\SYSTEM\CurrentControlSet\Services\<name> has an ImagePath. Start runs that
// command detached and records its pid and start time (against pid reuse) in the subkey
// <name>\Process; the service is Running exactly while that process lives, Stopped
// otherwise. Stop ends it with SIGTERM (SIGKILL if it lingers). Used by the program,
// sc.exe and msiexec.exe.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4,
        ContinuePending = 5, PausePending = 6, Paused = 7
    }

    // What .NET's WaitForStatus throws when the time runs out.
    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable
    {
        const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        // Mono rewrites a key's value file in place, so a reader in another process can catch
        // it half written. The pid goes to its own subkey so that the service key (ImagePath)
        // is never rewritten by Start/Stop; a torn read of the subkey is retried.
        const string ProcessSubKey = "Process";
        readonly string _name;

        public ServiceController(string name) { _name = name; }

        public string ServiceName { get { return _name; } }

        public static ServiceController[] GetServices()
        {
            var list = new List<ServiceController>();
            using (var root = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                if (root == null) return list.ToArray();
                foreach (var name in root.GetSubKeyNames())
                    using (var k = root.OpenSubKey(name))
                        if (k != null && k.GetValue("ImagePath") != null) list.Add(new ServiceController(name));
            }
            return list.ToArray();
        }

        // Read live from the registry and /proc every time, so Refresh has nothing to drop.
        public ServiceControllerStatus Status
        {
            get
            {
                using (var k = OpenKey(false))
                    return LivePid(k) > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Refresh() { }

        public void Start()
        {
            using (var k = OpenKey(true))
            {
                if (LivePid(k) > 0) throw Fail("Cannot start service " + _name, 1056, "An instance of the service is already running.");
                string exe, args;
                SplitImagePath(k.GetValue("ImagePath").ToString(), out exe, out args);
                if (!File.Exists(exe)) throw Fail("Cannot start service " + _name, 2, "The system cannot find the file specified.");
                // sh gives the service /dev/null for stdio, then execs it (same pid).
                // A managed exe (MZ header) runs with mono; anything else directly.
                string run = IsManaged(exe) ? "exec mono \"$0\" \"$@\"" : "exec \"$0\" \"$@\"";
                var psi = new ProcessStartInfo("/bin/sh", "-c '" + run + " </dev/null >/dev/null 2>&1' '"
                    + exe.Replace("'", "'\\''") + "'" + (args.Length > 0 ? " " + args : ""));
                psi.UseShellExecute = false;
                psi.WorkingDirectory = "/";
                int pid;
                using (var p = Process.Start(psi)) pid = p.Id;
                string start = ProcStart(pid);
                try { Record(k, start == null ? 0 : pid, start); }
                catch { Unix.End(pid, start); throw; }   // never leave an unrecorded service running
            }
        }

        public void Stop()
        {
            using (var k = OpenKey(true))
            {
                int pid = LivePid(k);
                if (pid == 0)
                {
                    Record(k, 0, null);
                    throw Fail("Cannot stop " + _name + " service", 1062, "The service has not been started.");
                }
                string start = ProcStart(pid);
                if (!Unix.End(pid, start))
                    throw Fail("Cannot stop " + _name + " service", 1053, "The service did not respond to the stop request.");
                Record(k, 0, null);
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= until)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public void Dispose() { }

        // ---- helpers ----

        RegistryKey OpenKey(bool writable)
        {
            var k = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + _name, writable);
            if (k != null && k.GetValue("ImagePath") != null) return k;
            if (k != null) k.Dispose();
            throw new InvalidOperationException("Service " + _name + " was not found on computer '.'.",
                new Win32Exception(1060, "The specified service does not exist as an installed service."));
        }

        static InvalidOperationException Fail(string what, int code, string text)
        {
            return new InvalidOperationException(what + " on computer '.'.", new Win32Exception(code, text));
        }

        // The recorded pid when that very process still lives, else 0. Both values are always
        // written together, so a record lacking one was read half written: read it again.
        static int LivePid(RegistryKey service)
        {
            for (int attempt = 0; attempt < 40; attempt++)
            {
                using (var k = service.OpenSubKey(ProcessSubKey))
                {
                    if (k == null) return 0;
                    object pid = k.GetValue("Pid"), start = k.GetValue("PidStart");
                    if (pid == null || start == null) { Thread.Sleep(25); continue; }
                    int n;
                    if (!int.TryParse(pid.ToString(), out n) || n <= 0) return 0;
                    string now = ProcStart(n);
                    return now != null && now == start.ToString() ? n : 0;
                }
            }
            return 0;
        }

        static void Record(RegistryKey service, int pid, string start)
        {
            using (var k = service.CreateSubKey(ProcessSubKey))
            {
                k.SetValue("Pid", pid);
                k.SetValue("PidStart", start ?? "");
            }
        }

        // Start time (clock ticks since boot) of a living process, null when it is gone or a zombie.
        internal static string ProcStart(int pid)
        {
            string stat;
            try { stat = File.ReadAllText("/proc/" + pid + "/stat"); } catch { return null; }
            // Fields after "(comm)": state is the 1st, starttime the 20th.
            string[] f = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            if (f.Length < 20 || f[0] == "Z" || f[0] == "X") return null;
            return f[19];
        }

        // "\"path with space\\x.exe\" -a b" -> exe and the rest; unquoted: cut at the first space.
        static void SplitImagePath(string image, out string exe, out string args)
        {
            image = image.Trim();
            int cut;
            if (image.StartsWith("\""))
            {
                cut = image.IndexOf('"', 1);
                exe = cut > 0 ? image.Substring(1, cut - 1) : image.Substring(1);
                args = cut > 0 ? image.Substring(cut + 1).Trim() : "";
            }
            else
            {
                cut = image.IndexOf(' ');
                exe = cut > 0 ? image.Substring(0, cut) : image;
                args = cut > 0 ? image.Substring(cut + 1).Trim() : "";
            }
            exe = Environment.ExpandEnvironmentVariables(exe);
        }

        static bool IsManaged(string exe)
        {
            try
            {
                using (var s = File.OpenRead(exe))
                    return s.ReadByte() == 'M' && s.ReadByte() == 'Z';
            }
            catch { return false; }
        }
    }

    // Small libc helpers, shared with msiexec.exe (internal: not part of the framework surface).
    internal static class Unix
    {
        [DllImport("libc", SetLastError = true)]
        static extern int kill(int pid, int sig);

        [DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buf, int size);

        // Ends process pid (if it is still the one that started at `start`): SIGTERM, then
        // SIGKILL after 10 s. Returns true once it is gone.
        internal static bool End(int pid, string start)
        {
            if (!Same(pid, start)) return true;
            kill(pid, 15);
            if (WaitGone(pid, start, 10000)) return true;
            if (Same(pid, start)) kill(pid, 9);
            return WaitGone(pid, start, 10000);
        }

        // The executable file of a process (" (deleted)" dropped), null when unreadable.
        internal static string ExePath(int pid)
        {
            var buf = new byte[4096];
            int n = readlink("/proc/" + pid + "/exe", buf, buf.Length);
            if (n <= 0) return null;
            string s = Encoding.UTF8.GetString(buf, 0, n);
            return s.EndsWith(" (deleted)") ? s.Substring(0, s.Length - 10) : s;
        }

        static bool Same(int pid, string start)
        {
            string now = ServiceController.ProcStart(pid);
            return now != null && now == start;
        }

        static bool WaitGone(int pid, string start, int ms)
        {
            for (int t = 0; t < ms; t += 100)
            {
                if (!Same(pid, start)) return true;
                Thread.Sleep(100);
            }
            return !Same(pid, start);
        }
    }
}
