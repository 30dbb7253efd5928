// Stands in for the ZeroTier One desktop client (zerotier_desktop_ui.exe, the tray program).
// It reads authtoken.secret and zerotier-one.port (9993 when absent) from the user's
// LocalApplicationData/ZeroTier/One and keeps a connection to the node service on 127.0.0.1
// open while the service accepts the token ("<token> ui" -> "0\n200 ui\n"). Without a token it
// does not connect; when the service refuses or closes the connection it tries again after a
// pause. It never exits by itself and prints nothing.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class DesktopUi
{
    static string ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch { return null; }
    }

    static void Main()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZeroTier", "One");
        while (true)
        {
            string token = ReadText(Path.Combine(dir, "authtoken.secret"));
            if (string.IsNullOrEmpty(token)) { Thread.Sleep(2500); continue; }
            int port;
            string ps = ReadText(Path.Combine(dir, "zerotier-one.port"));
            if (ps == null || !int.TryParse(ps, out port) || port <= 0 || port > 65535) port = 9993;
            try
            {
                using (var c = new TcpClient())
                {
                    c.Connect(IPAddress.Loopback, port);
                    NetworkStream s = c.GetStream();
                    byte[] req = Encoding.UTF8.GetBytes(token + " ui\n");
                    s.Write(req, 0, req.Length);
                    // Stay connected until the service closes the connection (stale token,
                    // service stopped); the bytes it sends are only its greeting.
                    var buf = new byte[256];
                    while (s.Read(buf, 0, buf.Length) > 0) { }
                }
            }
            catch (SocketException) { }
            catch (IOException) { }
            Thread.Sleep(3000);
        }
    }
}
