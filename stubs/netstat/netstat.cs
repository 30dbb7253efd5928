// Stand-in for Windows' netstat.exe, which Linux lacks. `netstat -ano` prints this
// machine's real TCP sockets (from /proc/net/tcp and /proc/net/tcp6) in the Windows
// layout, each with the pid of the process that holds it (found by matching the socket
// inode with the /proc/<pid>/fd/* links "socket:[inode]"; 0 when no process is seen).
// The program (UiConnectedToService) looks for an ESTABLISHED line to a port that ends
// with the pid of the desktop client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

static class Netstat
{
    [DllImport("libc", SetLastError = true)]
    static extern int readlink(string path, byte[] buf, int size);

    static int Main(string[] args)
    {
        if (args.Length != 1 || args[0].TrimStart('-', '/').ToLowerInvariant() != "ano")
        {
            Console.Error.WriteLine("usage: netstat -ano");
            return 1;
        }
        Dictionary<string, int> owners = SocketOwners();
        StringBuilder sb = new StringBuilder();
        sb.Append("\r\nActive Connections\r\n\r\n");
        sb.Append("  Proto  Local Address          Foreign Address        State           PID\r\n");
        AddRows(sb, "/proc/net/tcp", false, owners);
        AddRows(sb, "/proc/net/tcp6", true, owners);
        Console.Out.Write(sb.ToString());
        return 0;
    }

    // inode -> pid, from every /proc/<pid>/fd/* link we may read.
    static Dictionary<string, int> SocketOwners()
    {
        Dictionary<string, int> map = new Dictionary<string, int>();
        byte[] buf = new byte[256];
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
            string[] fds;
            try { fds = Directory.GetFileSystemEntries(Path.Combine(dir, "fd")); }
            catch { continue; } // gone, or not ours to read
            foreach (string fd in fds)
            {
                int n = readlink(fd, buf, buf.Length);
                if (n <= 0) continue;
                string target = Encoding.ASCII.GetString(buf, 0, n);
                if (!target.StartsWith("socket:[")) continue;
                string inode = target.Substring(8).TrimEnd(']');
                if (!map.ContainsKey(inode)) map[inode] = pid;
            }
        }
        return map;
    }

    static void AddRows(StringBuilder sb, string file, bool v6, Dictionary<string, int> owners)
    {
        string[] lines;
        try { lines = File.ReadAllLines(file); }
        catch { return; } // no IPv6 here
        for (int i = 1; i < lines.Length; i++)
        {
            // sl local rem st tx:rx tr:when retrnsmt uid timeout inode ...
            string[] f = lines[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 10) continue;
            string state = StateName(f[3]);
            int pid;
            if (!owners.TryGetValue(f[9], out pid)) pid = 0;
            sb.Append("  TCP    ")
              .Append(Endpoint(f[1], v6).PadRight(22)).Append(' ')
              .Append(Endpoint(f[2], v6).PadRight(22)).Append(' ')
              .Append(state.PadRight(15)).Append(' ')
              .Append(pid).Append("\r\n");
        }
    }

    // "0100007F:2601" -> "127.0.0.1:9729"; IPv6 as "[::1]:9729". The kernel writes the
    // address as 32-bit words in host order (little-endian here).
    static string Endpoint(string hex, bool v6)
    {
        int colon = hex.IndexOf(':');
        string addr = hex.Substring(0, colon);
        int port = Convert.ToInt32(hex.Substring(colon + 1), 16);
        byte[] b = new byte[addr.Length / 2];
        for (int w = 0; w < b.Length / 4; w++)
        {
            uint word = Convert.ToUInt32(addr.Substring(w * 8, 8), 16);
            byte[] wb = BitConverter.GetBytes(word); // back to memory (network) order
            if (!BitConverter.IsLittleEndian) Array.Reverse(wb);
            Array.Copy(wb, 0, b, w * 4, 4);
        }
        string ip = new IPAddress(b).ToString();
        return (v6 ? "[" + ip + "]" : ip) + ":" + port;
    }

    // Linux tcp_states.h numbers -> the names Windows' netstat prints.
    static string StateName(string hex)
    {
        switch (Convert.ToInt32(hex, 16))
        {
            case 1: return "ESTABLISHED";
            case 2: return "SYN_SENT";
            case 3: return "SYN_RECEIVED";
            case 4: return "FIN_WAIT_1";
            case 5: return "FIN_WAIT_2";
            case 6: return "TIME_WAIT";
            case 7: return "CLOSED";
            case 8: return "CLOSE_WAIT";
            case 9: return "LAST_ACK";
            case 10: return "LISTENING";
            case 11: return "CLOSING";
            default: return "UNKNOWN";
        }
    }
}
