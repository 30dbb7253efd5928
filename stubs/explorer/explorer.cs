// Stand-in for Windows Explorer (explorer.exe <target>), which Linux lacks. An existing
// executable file is started on its own (stdio detached, in its folder) and explorer
// exits; a folder or an address (URL) is printed as "explorer: open <target>", since
// there is no file manager or browser here. The target may come wrapped in quotes.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

static class Explorer
{
    [DllImport("libc", SetLastError = true)]
    static extern int access(string path, int mode);
    const int X_OK = 1;

    static int Main(string[] args)
    {
        // The program passes one argument, maybe quoted; a path with spaces may arrive split.
        string target = string.Join(" ", args).Trim();
        if (target.Length >= 2 && target[0] == '"' && target[target.Length - 1] == '"')
            target = target.Substring(1, target.Length - 2);
        if (target.Length == 0)
        {
            Console.Error.WriteLine("usage: explorer.exe <file|folder|address>");
            return 1;
        }
        if (IsAddress(target) || Directory.Exists(target))
        {
            Console.WriteLine("explorer: open " + target);
            return 0;
        }
        if (!File.Exists(target))
        {
            Console.Error.WriteLine("explorer: not found: " + target);
            return 1;
        }
        string full = Path.GetFullPath(target);
        if (access(full, X_OK) == 0) Detached(full, null);
        else if (IsManagedExe(full)) Detached("mono", full); // a .NET exe without the x bit
        else Console.WriteLine("explorer: open " + target);  // a document: no viewer here
        return 0;
    }

    static bool IsAddress(string s)
    {
        int i = s.IndexOf("://");
        return (i > 0 && s.Substring(0, i).IndexOfAny(new char[] { '/', '\\' }) < 0)
            || s.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
    }

    static bool IsManagedExe(string path)
    {
        if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            using (FileStream f = File.OpenRead(path))
                return f.ReadByte() == 'M' && f.ReadByte() == 'Z';
        }
        catch { return false; }
    }

    // Starts prog [arg] through sh with stdin/stdout/stderr on /dev/null, so the new
    // process never holds the pipes of whoever started explorer.
    static void Detached(string prog, string arg)
    {
        string cmd = "exec \"$0\" \"$@\" </dev/null >/dev/null 2>&1";
        ProcessStartInfo psi = new ProcessStartInfo("/bin/sh",
            "-c " + Q(cmd) + " " + Q(prog) + (arg == null ? "" : " " + Q(arg)));
        psi.UseShellExecute = false;
        string exe = arg ?? prog;
        psi.WorkingDirectory = Path.GetDirectoryName(exe);
        using (Process p = Process.Start(psi)) { }
        Console.WriteLine("explorer: started " + exe);
    }

    // Mono splits the argument string the way a POSIX shell would: single-quote it.
    static string Q(string s) { return "'" + s.Replace("'", "'\\''") + "'"; }
}
