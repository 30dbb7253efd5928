// Stand-in for the internet (download.zerotier.com, api.github.com, ...), which this
// machine cannot reach: an HTTP proxy on 127.0.0.1:<port> that serves files from a
// folder laid out as <host>/<path>. CONNECT host:443 is answered with TLS under a
// certificate for that host, issued on demand by the test CA made by stubs/mkca; plain
// GETs to the proxy itself are served from <folder>/127.0.0.1/.
//   proxy.exe <serve-folder> <ca-folder> [port=7890]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class Proxy
{
    static string serveDir, caDir;
    const string P12Pass = "stand-in";
    static readonly object certLock = new object(), logLock = new object();
    static readonly Dictionary<string, X509Certificate2> certs = new Dictionary<string, X509Certificate2>();

    static int Main(string[] args)
    {
        int port = 7890;
        if (args.Length < 2 || args.Length > 3 || (args.Length == 3 && !int.TryParse(args[2], out port)))
        {
            Console.Error.WriteLine("usage: proxy.exe <serve-folder> <ca-folder> [port=7890]");
            return 2;
        }
        serveDir = Path.GetFullPath(args[0]);
        caDir = Path.GetFullPath(args[1]);
        if (!File.Exists(Path.Combine(caDir, "ca.key")) || !File.Exists(Path.Combine(caDir, "ca.crt")))
        {
            Console.Error.WriteLine("proxy: no ca.key/ca.crt in " + caDir + " (run stubs/mkca first)");
            return 2;
        }
        // Certificates for the hosts already in the folder are issued now, not in the middle of
        // the program's first (timed) request.
        foreach (string d in Directory.Exists(serveDir) ? Directory.GetDirectories(serveDir) : new string[0])
            if (ValidHost(Path.GetFileName(d))) CertFor(Path.GetFileName(d));
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(); }
        catch (SocketException e)
        {
            Console.Error.WriteLine("proxy: cannot listen on 127.0.0.1:" + port + ": " + e.Message);
            return 1;
        }
        Log("listening on 127.0.0.1:" + port + ", serving " + serveDir);
        while (true)
        {
            TcpClient c = listener.AcceptTcpClient();
            new Thread(() => Handle(c)) { IsBackground = true }.Start();
        }
    }

    static void Log(string s)
    {
        lock (logLock) { Console.Out.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + s); Console.Out.Flush(); }
    }

    static void Handle(TcpClient c)
    {
        string what = "?";
        try
        {
            c.ReceiveTimeout = 30000; c.SendTimeout = 30000;
            using (c)
            using (NetworkStream ns = c.GetStream())
            {
                string[] req = ReadHead(ns);
                if (req == null) return;
                string[] first = req[0].Split(' ');
                if (first.Length != 3) { what = req[0]; Reply(ns, 400, what); return; }
                string method = first[0], target = first[1];
                if (method == "CONNECT")
                {
                    string host = target, portPart = "443";
                    int colon = target.LastIndexOf(':');
                    if (colon > 0) { host = target.Substring(0, colon); portPart = target.Substring(colon + 1); }
                    host = host.Trim('[', ']').ToLowerInvariant();
                    what = "CONNECT " + target;
                    if (!ValidHost(host)) { Reply(ns, 400, what); return; }
                    X509Certificate2 cert = CertFor(host);
                    byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                    ns.Write(ok, 0, ok.Length);
                    using (SslStream ssl = new SslStream(ns, true))
                    {
                        ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                        req = ReadHead(ssl);
                        if (req == null) { Log(what + " (no request inside TLS)"); return; }
                        first = req[0].Split(' ');
                        // The port given to CONNECT only changes the logged URL; files come from
                        // the host's folder whatever the port, unlike real hosts, where another
                        // port reaches another service.
                        what = "https://" + host + (portPart == "443" ? "" : ":" + portPart) + (first.Length > 1 ? first[1] : "");
                        if (first.Length != 3 || !first[1].StartsWith("/")) { Reply(ssl, 400, what); return; }
                        Serve(ssl, first[0], host, first[1], what);
                    }
                }
                else if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    // absolute form: a proxied plain-http request
                    what = target;
                    Uri u;
                    if (!Uri.TryCreate(target, UriKind.Absolute, out u) || !ValidHost(u.Host.ToLowerInvariant()))
                    { Reply(ns, 400, what); return; }
                    Serve(ns, method, u.Host.ToLowerInvariant(), u.PathAndQuery, what);
                }
                else if (target.StartsWith("/"))
                {
                    // origin form: a request to the proxy itself
                    what = "http://127.0.0.1" + target;
                    Serve(ns, method, "127.0.0.1", target, what);
                }
                else { what = req[0]; Reply(ns, 400, what); }
            }
        }
        catch (Exception e)
        {
            Log(what + " failed: " + e.GetType().Name + ": " + e.Message);
        }
    }

    // Reads a request head up to the empty line; returns its lines, or null on a closed stream.
    static string[] ReadHead(Stream s)
    {
        List<byte> buf = new List<byte>();
        while (true)
        {
            int b = s.ReadByte();
            if (b < 0) return null;
            buf.Add((byte)b);
            int n = buf.Count;
            if (n >= 4 && buf[n - 4] == '\r' && buf[n - 3] == '\n' && buf[n - 2] == '\r' && buf[n - 1] == '\n') break;
            if (n >= 2 && buf[n - 2] == '\n' && buf[n - 1] == '\n') break;
            if (n > 65536) throw new IOException("request head too long");
        }
        string head = Encoding.ASCII.GetString(buf.ToArray());
        return head.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
    }

    static bool ValidHost(string host)
    {
        return host.Length > 0 && host.Length < 254 && !host.Contains("..")
            && Regex.IsMatch(host, "^[a-z0-9][a-z0-9.:-]*$");
    }

    // <serve>/<host>/<url-decoded path, query dropped>; GET only.
    static void Serve(Stream s, string method, string host, string target, string what)
    {
        // Any method other than GET, HEAD included, gets 405 here, while a real web server also
        // answers HEAD for the same resources.
        if (method != "GET") { Reply(s, 405, what); return; }
        int q = target.IndexOfAny(new char[] { '?', '#' });
        // The query and fragment are cut off before the lookup, so every query on one path gets
        // the same file, whereas api.github.com uses query parameters such as page and per_page to
        // choose what it returns.
        string path = Uri.UnescapeDataString(q >= 0 ? target.Substring(0, q) : target);
        string file = Path.Combine(serveDir, host);
        foreach (string part in path.Split('/'))
        {
            if (part.Length == 0) continue;
            if (part == ".." || part == "." || part.IndexOfAny(new char[] { '\\', '\0' }) >= 0) { Reply(s, 404, what); return; }
            file = Path.Combine(file, part);
        }
        if (!File.Exists(file)) { Reply(s, 404, what); return; }
        long sent = 0, length;
        using (FileStream f = File.OpenRead(file))
        {
            length = f.Length;
            // Every file is sent as application/octet-stream with Connection: close, so a JSON
            // answer that api.github.com would label application/json carries a different type
            // here, and each connection serves only one request.
            string head = "HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: " + length
                + "\r\nConnection: close\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(head);
            try
            {
                s.Write(hb, 0, hb.Length);
                byte[] buf = new byte[64 * 1024]; int n;
                while ((n = f.Read(buf, 0, buf.Length)) > 0) { s.Write(buf, 0, n); sent += n; }
                s.Flush();
            }
            catch (Exception)
            {
                // the client may stop reading early (the program's speed probe does)
                Log("GET " + what + " -> 200, client closed after " + sent + " of " + length + " bytes");
                return;
            }
        }
        Log("GET " + what + " -> 200, " + length + " bytes");
    }

    static void Reply(Stream s, int code, string what)
    {
        string reason = code == 404 ? "Not Found" : code == 405 ? "Method Not Allowed" : "Bad Request";
        byte[] body = Encoding.ASCII.GetBytes(code + " " + reason + "\n");
        string head = "HTTP/1.1 " + code + " " + reason + "\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length
            + "\r\nConnection: close\r\n\r\n";
        byte[] hb = Encoding.ASCII.GetBytes(head);
        s.Write(hb, 0, hb.Length);
        s.Write(body, 0, body.Length);
        s.Flush();
        Log(what + " -> " + code);
    }

    // The certificate for host: from memory, from <ca>/hosts/<host>.p12 when it is newer
    // than ca.crt and still valid, else newly issued by the CA with openssl.
    static X509Certificate2 CertFor(string host)
    {
        lock (certLock)
        {
            X509Certificate2 c;
            if (certs.TryGetValue(host, out c) && c.NotAfter > DateTime.Now.AddDays(1)) return c;
            string hosts = Path.Combine(caDir, "hosts");
            Directory.CreateDirectory(hosts);
            string name = host.Replace(':', '_'), b = Path.Combine(hosts, name);
            string caCrt = Path.Combine(caDir, "ca.crt"), caKey = Path.Combine(caDir, "ca.key");
            c = null;
            if (File.Exists(b + ".p12") && File.GetLastWriteTimeUtc(b + ".p12") >= File.GetLastWriteTimeUtc(caCrt))
            {
                c = new X509Certificate2(b + ".p12", P12Pass);
                if (c.NotAfter <= DateTime.Now.AddDays(1)) c = null;
            }
            if (c == null)
            {
                IPAddress ip;
                string san = IPAddress.TryParse(host, out ip) ? "IP:" + host : "DNS:" + host;
                File.WriteAllText(b + ".ext", "subjectAltName = " + san + "\nbasicConstraints = CA:false\n"
                    + "keyUsage = critical, digitalSignature, keyEncipherment\nextendedKeyUsage = serverAuth\n");
                byte[] serial = new byte[8];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(serial);
                serial[0] &= 0x7f;
                OpenSsl("req", "-new", "-newkey", "rsa:2048", "-nodes", "-keyout", b + ".key", "-out", b + ".csr",
                    "-subj", "/CN=" + host);
                OpenSsl("x509", "-req", "-in", b + ".csr", "-CA", caCrt, "-CAkey", caKey, "-days", "365", "-sha256",
                    "-set_serial", "0x" + BitConverter.ToString(serial).Replace("-", ""), "-extfile", b + ".ext",
                    "-out", b + ".crt");
                // 3DES/SHA1 protection: what Mono's PKCS#12 reader understands
                OpenSsl("pkcs12", "-export", "-in", b + ".crt", "-inkey", b + ".key", "-name", host,
                    "-keypbe", "PBE-SHA1-3DES", "-certpbe", "PBE-SHA1-3DES", "-macalg", "sha1",
                    "-passout", "pass:" + P12Pass, "-out", b + ".p12.tmp");
                File.Delete(b + ".csr"); File.Delete(b + ".ext");
                if (File.Exists(b + ".p12")) File.Delete(b + ".p12");
                File.Move(b + ".p12.tmp", b + ".p12");
                c = new X509Certificate2(b + ".p12", P12Pass);
                Log("issued a certificate for " + host + " (" + b + ".p12)");
            }
            certs[host] = c;
            return c;
        }
    }

    static void OpenSsl(params string[] args)
    {
        StringBuilder sb = new StringBuilder();
        foreach (string a in args) sb.Append(sb.Length > 0 ? " " : "").Append('"').Append(a.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
        ProcessStartInfo psi = new ProcessStartInfo("openssl", sb.ToString());
        psi.UseShellExecute = false; psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi))
        {
            p.OutputDataReceived += delegate { };
            p.BeginOutputReadLine();
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new IOException("openssl " + args[0] + " failed: " + err.Trim());
        }
    }
}
