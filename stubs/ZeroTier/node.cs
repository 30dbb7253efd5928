// Stands in for the ZeroTier One node service (zerotier-one_x64.exe) and its command-line client.
// With no arguments it is the service: it loads moons.d/*.moon and networks.d/*.conf from the data
// folder, listens on 127.0.0.1 at the port of zerotier-one.port (9993) and answers requests that
// carry the token of authtoken.secret. The other side of the network (controller and peers) comes
// from the folder named by ZT_STANDIN_INPUT. With -q [-j] <command> it is the CLI that
// zerotier-cli.bat runs: it sends the command to the running service and prints the answer.
// Protocol: the client sends one line "<token> <command...>"; the service answers
// "<exit code>\n<text>" and closes, or, for "ui" (the desktop client), "0\n200 ui\n" and keeps
// the connection open while the token stays valid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Runs either as a loopback TCP service or as the CLI client that queries it, chosen by Main's
/// arguments. Serve creates the identity and token files on first start, loads moons and joined
/// networks into the shared static fields, then gives each accepted connection its own background
/// thread. Handle checks the sent token against authtoken.secret, which is re-read on every
/// request. It then answers through Answer or keeps a ui session open. join and leave change the
/// network set under gate and mirror it in networks.d, while controller and peer data come from
/// text files re-read per request.
/// </summary>
static class Node
{
    class Moon { public string Id; public string Endpoint; public ulong Timestamp; public string RootKey; }

    static readonly object gate = new object();
    static List<Moon> moons = new List<Moon>();
    static SortedSet<string> nets = new SortedSet<string>(StringComparer.Ordinal);
    static string address = "";

    static string DataDir()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZeroTier", "One");
    }

    static int Main(string[] args)
    {
        if (args.Length == 0) return Serve();
        if (args[0] == "-q") return Cli(args);
        Console.Error.WriteLine("usage: zerotier-one_x64.exe                      (run the node service)");
        Console.Error.WriteLine("       zerotier-one_x64.exe -q [-j] <command> [args]  (CLI)");
        return 1;
    }

    // ---------- shared helpers ----------

    static string ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch { return null; }
    }

    static int PortOf(string dir)
    {
        int p;
        string s = ReadText(Path.Combine(dir, "zerotier-one.port"));
        return s != null && int.TryParse(s, out p) && p > 0 && p < 65536 ? p : 9993;
    }

    static bool IsHex(string s, int len)
    {
        return s != null && s.Length == len && Regex.IsMatch(s, "^[0-9a-f]+$");
    }

    static string RandomHex(int bytes)
    {
        var b = new byte[bytes];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        var sb = new StringBuilder();
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    // ---------- CLI ----------

    static int Cli(string[] args)
    {
        Console.Out.NewLine = "\r\n";   // a Windows console program: CRLF line ends
        var words = new List<string>();
        for (int i = 1; i < args.Length; i++) words.Add(args[i].Replace('\r', ' ').Replace('\n', ' '));
        if (words.Count == 0)
        {
            Console.Error.WriteLine("usage: zerotier-cli [-j] info|listnetworks|listmoons|peers|join <nwid>|leave <nwid>");
            return 1;
        }
        string dir = DataDir();
        int port = PortOf(dir);
        string token = ReadText(Path.Combine(dir, "authtoken.secret"));
        if (string.IsNullOrEmpty(token))
        {
            Console.WriteLine("Error: unable to read the authentication token from " + Path.Combine(dir, "authtoken.secret"));
            return 2;
        }
        try
        {
            using (var c = new TcpClient())
            {
                c.Connect(IPAddress.Loopback, port);
                c.ReceiveTimeout = 20000;
                var s = c.GetStream();
                // The real zerotier-cli talks HTTP to the service and sends the token in a request
                // header; here the request is a single plain line, token first, and the reply is
                // read until the service closes the stream.
                byte[] req = Encoding.UTF8.GetBytes(token + " " + string.Join(" ", words.ToArray()) + "\n");
                s.Write(req, 0, req.Length);
                string reply = new StreamReader(s, Encoding.UTF8).ReadToEnd();
                int nl = reply.IndexOf('\n');
                int code;
                if (nl < 0 || !int.TryParse(reply.Substring(0, nl), out code))
                {
                    Console.WriteLine("Error: bad reply from the ZeroTier service");
                    return 1;
                }
                Console.Write(reply.Substring(nl + 1).Replace("\n", "\r\n"));
                return code;
            }
        }
        catch (SocketException e)
        {
            Console.WriteLine("Error connecting to the ZeroTier service: " + e.Message);
            Console.WriteLine();
            Console.WriteLine("Please check that the service is running and that TCP port " + port + " can be contacted via 127.0.0.1.");
            return 1;
        }
        catch (IOException e)
        {
            Console.WriteLine("Error talking to the ZeroTier service: " + e.Message);
            return 1;
        }
    }

    // ---------- service ----------

    static int Serve()
    {
        string dir = DataDir();
        Directory.CreateDirectory(dir);
        // A first start makes the identity and token when they are missing, then keeps them.
        string pub = Path.Combine(dir, "identity.public");
        if (ReadText(pub) == null)
        {
            string a;
            // The address here is 5 random bytes unrelated to the key, whereas ZeroTier One
            // derives a node's address from a hash of its public key.
            do a = RandomHex(5); while (a.StartsWith("00") || a.StartsWith("ff"));
            string key = RandomHex(64);
            File.WriteAllText(pub, a + ":0:" + key);
            File.WriteAllText(Path.Combine(dir, "identity.secret"), a + ":0:" + key + ":" + RandomHex(64));
        }
        address = ReadText(pub).Split(':')[0].ToLowerInvariant();
        string tok = Path.Combine(dir, "authtoken.secret");
        if (string.IsNullOrEmpty(ReadText(tok)))
        {
            var rb = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(rb);
            var sb = new StringBuilder();
            foreach (byte x in rb) sb.Append("abcdefghijklmnopqrstuvwxyz0123456789"[x % 36]);
            File.WriteAllText(tok, sb.ToString());
        }
        moons = LoadMoons(Path.Combine(dir, "moons.d"));
        nets = LoadNets(Path.Combine(dir, "networks.d"));

        var listener = new TcpListener(IPAddress.Loopback, PortOf(dir));
        try { listener.Start(); }
        catch (SocketException e)
        {
            Console.Error.WriteLine("zerotier-one: cannot listen on 127.0.0.1:" + PortOf(dir) + ": " + e.Message);
            return 1;
        }
        while (true)
        {
            TcpClient c = listener.AcceptTcpClient();
            new Thread(() => Handle(c)) { IsBackground = true }.Start();
        }
    }

    static List<Moon> LoadMoons(string dir)
    {
        var list = new List<Moon>();
        if (!Directory.Exists(dir)) return list;
        foreach (string f in Directory.GetFiles(dir, "*.moon"))
        {
            byte[] b;
            try { b = File.ReadAllBytes(f); } catch { continue; }
            if (b.Length < 9 || b[0] != 127) continue;
            var m = new Moon();
            var id = new StringBuilder();
            for (int i = 1; i <= 8; i++) id.Append(b[i].ToString("x2"));
            m.Id = id.ToString();
            if (b.Length >= 17) for (int i = 9; i < 17; i++) m.Timestamp = (m.Timestamp << 8) | b[i];
            // The root's stable endpoint: the first record 04 a b c d portHi portLo with a == 127.
            int at = -1;
            for (int i = 9; i + 6 < b.Length; i++)
                if (b[i] == 4 && b[i + 1] == 127) { at = i; break; }
            if (at >= 0)
                m.Endpoint = b[at + 1] + "." + b[at + 2] + "." + b[at + 3] + "." + b[at + 4] + "/" + ((b[at + 5] << 8) | b[at + 6]);
            var key = new StringBuilder();
            for (int i = 17; i < (at >= 0 ? at : b.Length); i++) key.Append(b[i].ToString("x2"));
            m.RootKey = key.ToString();
            if (!list.Exists(x => x.Id == m.Id)) list.Add(m);
        }
        list.Sort((x, y) => string.CompareOrdinal(x.Id, y.Id));
        return list;
    }

    static SortedSet<string> LoadNets(string dir)
    {
        var set = new SortedSet<string>(StringComparer.Ordinal);
        if (!Directory.Exists(dir)) return set;
        foreach (string f in Directory.GetFiles(dir, "*.conf"))
        {
            string id = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
            if (IsHex(id, 16)) set.Add(id);
        }
        return set;
    }

    static bool TokenOk(string token)
    {
        string want = ReadText(Path.Combine(DataDir(), "authtoken.secret"));
        return !string.IsNullOrEmpty(want) && token == want;
    }

    static void Handle(TcpClient c)
    {
        try
        {
            using (c)
            {
                c.ReceiveTimeout = 5000;
                NetworkStream s = c.GetStream();
                string line = ReadLine(s);
                if (line == null) return;
                int sp = line.IndexOf(' ');
                string token = sp < 0 ? line : line.Substring(0, sp);
                string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                if (!TokenOk(token))
                {
                    Send(s, 2, "401 Unauthorized: the token does not match authtoken.secret\n");
                    return;
                }
                if (rest == "ui") { UiSession(c, s, token); return; }
                int code;
                string body = Answer(rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), out code);
                Send(s, code, body);
            }
        }
        catch { }
    }

    static string ReadLine(NetworkStream s)
    {
        var buf = new List<byte>();
        while (buf.Count < 4096)
        {
            int b = s.ReadByte();
            if (b < 0) return null;
            if (b == '\n') break;
            buf.Add((byte)b);
        }
        return Encoding.UTF8.GetString(buf.ToArray()).TrimEnd('\r');
    }

    static void Send(NetworkStream s, int code, string body)
    {
        byte[] b = Encoding.UTF8.GetBytes(code + "\n" + body);
        s.Write(b, 0, b.Length);
        s.Flush();
    }

    // The desktop client's connection stays open while its token is still the service's token.
    static void UiSession(TcpClient c, NetworkStream s, string token)
    {
        Send(s, 0, "200 ui\n");
        var buf = new byte[256];
        while (true)
        {
            if (c.Client.Poll(2000000, SelectMode.SelectRead))
            {
                if (c.Client.Available == 0) return;
                s.Read(buf, 0, buf.Length);
            }
            if (!TokenOk(token)) return;
        }
    }

    static string Answer(string[] a, out int code)
    {
        code = 0;
        bool json = false;
        var w = new List<string>();
        foreach (string x in a) { if (x == "-j") json = true; else w.Add(x); }
        string cmd = w.Count > 0 ? w[0] : "";
        string arg = w.Count > 1 ? w[1].ToLowerInvariant() : "";
        switch (cmd)
        {
            case "info":
                // This stub always reports ONLINE, whereas ZeroTier One reports OFFLINE while it
                // cannot reach any root.
                return "200 info " + address + " " + Version() + " ONLINE\n";
            case "listnetworks":
                return json ? NetworksJson() : NetworksText();
            case "listmoons":
                return MoonsJson();
            case "peers":
                return PeersText();
            case "join":
                if (!IsHex(arg, 16)) { code = 1; return "400 join: invalid network id '" + arg + "' (16 hex digits expected)\n"; }
                lock (gate)
                {
                    string d = Path.Combine(DataDir(), "networks.d");
                    Directory.CreateDirectory(d);
                    // The conf file holds only the nwid, and the network's status then comes from
                    // controller.txt alone; ZeroTier One instead shows REQUESTING_CONFIGURATION
                    // until its controller answers.
                    File.WriteAllText(Path.Combine(d, arg + ".conf"), "nwid=" + arg + "\n");
                    nets.Add(arg);
                }
                return "200 join OK\n";
            case "leave":
                lock (gate)
                {
                    if (!nets.Contains(arg)) { code = 1; return "404 leave: network " + arg + " is not joined\n"; }
                    string f = Path.Combine(DataDir(), "networks.d", arg + ".conf");
                    if (File.Exists(f)) File.Delete(f);
                    nets.Remove(arg);
                }
                return "200 leave OK\n";
            default:
                code = 1;
                return "Error: unknown command '" + cmd + "' (info, listnetworks, listmoons, peers, join, leave)\n";
        }
    }

    static string Version()
    {
        string v = ReadText(Path.Combine(DataDir(), "zerotier-one.version"));
        return string.IsNullOrEmpty(v) ? "unknown" : v.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0];
    }

    // ---------- the other side of the network (input folder, read per request) ----------

    static List<string[]> InputLines(string name)
    {
        var rows = new List<string[]>();
        string dir = Environment.GetEnvironmentVariable("ZT_STANDIN_INPUT");
        if (string.IsNullOrEmpty(dir)) return rows;
        string f = Path.Combine(dir, name);
        if (!File.Exists(f)) return rows;
        foreach (string raw in File.ReadAllLines(f))
        {
            string l = raw;
            int h = l.IndexOf('#');
            if (h >= 0) l = l.Substring(0, h);
            string[] t = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length > 0) rows.Add(t);
        }
        return rows;
    }

    // "a.b.c.d" (with "/n" when suffix is given) inside 127.0.0.0/8, else false.
    static bool LoopbackV4(string s, string suffix, int max)
    {
        var m = Regex.Match(s, "^([0-9]{1,3})\\.([0-9]{1,3})\\.([0-9]{1,3})\\.([0-9]{1,3})" + suffix + "([0-9]{1,5})$");
        if (!m.Success || m.Groups[1].Value != "127") return false;
        for (int i = 2; i <= 4; i++) if (int.Parse(m.Groups[i].Value) > 255) return false;
        int n = int.Parse(m.Groups[5].Value);
        return n >= 1 && n <= max;
    }

    // nwid -> { name, address/prefix } from controller.txt
    static Dictionary<string, string[]> Controller()
    {
        var map = new Dictionary<string, string[]>();
        foreach (string[] t in InputLines("controller.txt"))
        {
            if (t.Length < 2) continue;
            string id = t[0].ToLowerInvariant();
            string ip = t[t.Length - 1];
            if (!IsHex(id, 16) || !LoopbackV4(ip, "/", 32) || map.ContainsKey(id)) continue;
            map[id] = new[] { t.Length >= 3 ? t[1] : "-", ip };
        }
        return map;
    }

    class Net { public string Id, Name, Mac, Status, Dev, Ip; }

    static List<Net> Networks()
    {
        var ctl = Controller();
        var list = new List<Net>();
        string[] ids;
        lock (gate) { ids = new string[nets.Count]; nets.CopyTo(ids); }
        foreach (string id in ids)
        {
            string[] c;
            bool ok = ctl.TryGetValue(id, out c);
            ulong nw = Convert.ToUInt64(id, 16);
            ulong ad = address.Length == 10 ? Convert.ToUInt64(address, 16) : 0;
            // MAC: a locally administered first byte from the network id, then the node address
            // XOR the low 5 bytes of the network id.
            var mac = new StringBuilder(((byte)(((nw >> 56) ^ nw) & 0xfe | 0x02)).ToString("x2"));
            for (int i = 4; i >= 0; i--) mac.Append(':').Append(((byte)((ad ^ nw) >> (8 * i))).ToString("x2"));
            list.Add(new Net
            {
                Id = id,
                Name = ok ? c[0] : "-",
                Mac = mac.ToString(),
                Status = ok ? "OK" : "ACCESS_DENIED",
                Dev = "zt" + ((uint)(nw >> 32) ^ (uint)nw).ToString("x8"),
                Ip = ok ? c[1] : ""
            });
        }
        return list;
    }

    static string NetworksText()
    {
        var sb = new StringBuilder("200 listnetworks <nwid> <name> <mac> <status> <type> <dev> <ZT assigned ips>\n");
        foreach (Net n in Networks())
            sb.Append("200 listnetworks " + n.Id + " " + n.Name + " " + n.Mac + " " + n.Status + " PRIVATE " + n.Dev + " " + (n.Ip.Length > 0 ? n.Ip : "-") + "\n");
        return sb.ToString();
    }

    static string Q(string s)
    {
        return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    static string NetworksJson()
    {
        var items = new List<string>();
        foreach (Net n in Networks())
            items.Add(" {\n  \"assignedAddresses\": [" + (n.Ip.Length > 0 ? Q(n.Ip) : "") + "],\n  \"id\": " + Q(n.Id)
                + ",\n  \"mac\": " + Q(n.Mac) + ",\n  \"name\": " + Q(n.Name == "-" ? "" : n.Name) + ",\n  \"nwid\": " + Q(n.Id)
                + ",\n  \"portDeviceName\": " + Q(n.Dev) + ",\n  \"status\": " + Q(n.Status) + ",\n  \"type\": \"PRIVATE\"\n }");
        return items.Count == 0 ? "[]\n" : "[\n" + string.Join(",\n", items.ToArray()) + "\n]\n";
    }

    static string MoonsJson()
    {
        var items = new List<string>();
        foreach (Moon m in moons)
            items.Add(" {\n  \"id\": " + Q(m.Id) + ",\n  \"roots\": [\n   {\n    \"identity\": " + Q(m.Id.Substring(6) + ":0:" + m.RootKey)
                + ",\n    \"stableEndpoints\": [" + (m.Endpoint != null ? Q(m.Endpoint) : "") + "]\n   }\n  ],\n  \"timestamp\": " + m.Timestamp
                + ",\n  \"waiting\": false\n }");
        return items.Count == 0 ? "[]\n" : "[\n" + string.Join(",\n", items.ToArray()) + "\n]\n";
    }

    static string PeersText()
    {
        var rows = new List<string[]>();   // address version role latency link lastTX lastRX path
        foreach (string[] t in InputLines("peers.txt"))
        {
            int lat;
            if (t.Length < 5) continue;
            string ad = t[0].ToLowerInvariant();
            if (!IsHex(ad, 10) || (t[1] != "LEAF" && t[1] != "PLANET") || !int.TryParse(t[2], out lat)) continue;
            if (t[3] != "DIRECT" && t[3] != "RELAY") continue;
            if (t[4] != "-" && !LoopbackV4(t[4], "/", 65535)) continue;
            // Version, lastTX and lastRX are always "-" here, where ZeroTier One prints the peer's
            // software version and the times since its last send and receive.
            rows.Add(new[] { ad, "-", t[1], lat.ToString(), t[3], "-", "-", t[4] });
        }
        // Each loaded moon is a MOON peer; its latency is a real ping of its endpoint.
        foreach (Moon m in moons)
        {
            int ms = -1;
            if (m.Endpoint != null)
            {
                try
                {
                    // A moon's latency here comes from an ICMP ping of its endpoint with a 1000 ms
                    // limit, not from ZeroTier's own UDP traffic as in ZeroTier One; a failed ping
                    // lists the moon as RELAY with latency -1.
                    using (var p = new Ping())
                    {
                        PingReply r = p.Send(IPAddress.Parse(m.Endpoint.Split('/')[0]), 1000);
                        if (r.Status == IPStatus.Success) ms = (int)r.RoundtripTime;
                    }
                }
                catch { }
            }
            rows.Add(ms >= 0
                ? new[] { m.Id.Substring(6), "-", "MOON", ms.ToString(), "DIRECT", "-", "-", m.Endpoint }
                : new[] { m.Id.Substring(6), "-", "MOON", "-1", "RELAY", "-", "-", "-" });
        }
        rows.Sort((x, y) => string.CompareOrdinal(x[0], y[0]));
        var sb = new StringBuilder("200 peers\n<ztaddr>   <ver>  <role> <lat> <link>   <lastTX> <lastRX> <path>\n");
        foreach (string[] r in rows) sb.Append(string.Join(" ", r) + "\n");
        return sb.ToString();
    }
}
