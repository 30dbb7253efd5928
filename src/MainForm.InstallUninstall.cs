/*
 * Installs, repairs and removes the ZeroTier client and its tray UI. Downloads first probe a
 * direct connection, the system proxy and any reachable local proxy port, then fetch the file
 * through the fastest one. Installs and extractions run msiexec. Service restarts use sc.exe, with
 * ServiceController as a fallback. Uninstall runs on a background thread guarded by the shared
 * _running flag, which also keeps the four action buttons disabled until its finally block turns
 * them back on. The desktop UI repair finds or restores the UI exe, copies the service's token and
 * port file into the per-user folder, relaunches the UI and polls netstat until an established
 * connection shows up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalsaNix
{
    // ZeroTierMoonSetup · MainForm
    // 一键启动 + 一键安装（自动兼容 Win7 → 1.6.6）+ 一键检测修复 + 一键卸载
    // 「桌面客户端/快速连接界面」—— Win7 从 1.6.6 完整包取，否则取安装包，否则手动装；
    // 一键修复桌面客户端顺带把令牌同步到用户目录
    public partial class MainForm : Form
    {
        // ---------------- 系统代理（WinINET ProxyEnable + ProxyServer） ----------------
        private static string SystemProxyAddress()
        {
            // Reads the per-user WinINET settings and returns null in several cases: the key is
            // missing, ProxyEnable is absent or 0, ProxyServer is empty, or any registry or
            // conversion error occurs.
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings"))
                {
                    if (k == null) return null;
                    object enable = k.GetValue("ProxyEnable");
                    if (enable == null || Convert.ToInt32(enable) == 0) return null;
                    string s = k.GetValue("ProxyServer") as string;
                    if (string.IsNullOrEmpty(s)) return null;
                    if (s.IndexOf('=') > 0)
                    {
                        string http = null;
                        foreach (string part in s.Split(';'))
                        {
                            string[] kv = part.Split('=');
                            // Entries that do not split into exactly one scheme and one address,
                            // such as an empty piece after a trailing ';', are skipped.
                            if (kv.Length != 2) continue;
                            string scheme = kv[0].Trim().ToLower();
                            if (scheme == "https") return NormalizeProxy(kv[1]);
                            if (scheme == "http") http = kv[1];
                        }
                        return NormalizeProxy(http);
                    }
                    // The plain "host:port" form applies to every scheme, so it is returned as is
                    // after normalizing.
                    return NormalizeProxy(s);
                }
            }
            catch { return null; }
        }

        // 代理设置 → host:port（去掉 http:// 之类的前缀和结尾的 /）；空的给 null
        private static string NormalizeProxy(string s)
        {
            if (s == null) return null;
            s = s.Trim();
            int sch = s.IndexOf("://");
            if (sch >= 0) s = s.Substring(sch + 3);
            s = s.TrimEnd('/');
            return s.Length > 0 ? s : null;
        }

        // ---------------- 下载源：直连 → 系统代理 → 本机常见代理端口（连得上的才算） ----------------
        private static void CollectSources(List<string> labels, List<string> proxies)
        {
            // labels and proxies are parallel lists: the same index names and addresses one
            // source. Index 0 is always the direct connection, and its null proxy tells MakeReq to
            // bypass every proxy.
            labels.Add("直连"); proxies.Add(null);
            string sys = SystemProxyAddress();
            if (sys != null) { labels.Add("系统代理 " + sys); proxies.Add(sys); }
            foreach (string pc in ProxyCandidates)
            {
                // A candidate equal to the system proxy string is skipped, so the same address is
                // not probed or listed twice.
                if (proxies.Contains(pc)) continue;
                try
                {
                    // The candidate is split at its last colon into host and port. A bad port
                    // (int.Parse throws) or a refused connection lands in the empty catch, so that
                    // candidate never becomes a source.
                    int colon = pc.LastIndexOf(':');
                    // 都是本机端口：有代理就立刻连上，没有就立刻被拒（抛出），不用另外等
                    using (TcpClient tc = new TcpClient()) tc.Connect(pc.Substring(0, colon), int.Parse(pc.Substring(colon + 1)));
                    labels.Add("本机代理 " + pc); proxies.Add(pc);
                }
                catch { }
            }
        }

        // GET 请求：proxy 为 null 就直连，否则走这个 HTTP 代理；带 User-Agent（GitHub API 不带会拒）
        private static HttpWebRequest MakeReq(string url, string proxy, int timeoutMs)
        {
            // Builds a GET request and hands it back unsent; the caller decides when to call
            // GetResponse.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            // Timeout bounds the wait for the response and ReadWriteTimeout bounds each stream
            // read, so a stalled source fails instead of hanging.
            req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "ZeroTierMoonSetup/" + AppVersion;
            req.Proxy = proxy == null ? null : new WebProxy("http://" + proxy + "/");
            return req;
        }

        // 测速：ms 毫秒内最多读 maxBytes 字节，折成 KB/s；连不上或一个字节都没读到给 -1
        private static double ProbeSpeed(string url, string proxy, int ms, int maxBytes)
        {
            // The clock starts before the request, so connection setup time lowers the score.
            // Example: 256000 bytes read in 1.25 s gives 256000 / 1024 / 1.25 = 200 KB/s.
            try
            {
                DateTime start = DateTime.Now;
                long read = 0;
                using (HttpWebResponse resp = (HttpWebResponse)MakeReq(url, proxy, ms).GetResponse())
                using (Stream s = resp.GetResponseStream())
                {
                    // The loop stops at maxBytes, at the time limit or at end of stream. The
                    // checks run before each read, so the last read can overshoot either limit by
                    // up to one 16 KB buffer.
                    byte[] buf = new byte[16 * 1024]; int n;
                    while (read < maxBytes && (DateTime.Now - start).TotalMilliseconds < ms && (n = s.Read(buf, 0, buf.Length)) > 0) read += n;
                }
                // An empty body scores -1, the same as a failed connection, so it can never be
                // chosen.
                if (read <= 0) return -1;
                // Math.Max keeps the divisor above zero when the read finishes within the clock's
                // resolution.
                return read / 1024.0 / Math.Max(0.001, (DateTime.Now - start).TotalSeconds);
            }
            catch { return -1; }
        }

        // ---------------- 下载：各源测速，选最快的那条下载 ----------------
        private bool DownloadBest(string url, string destPath, string title)
        {
            // Every source is probed in list order with a 2.5 s, 256000-byte budget. Only a
            // strictly higher speed replaces the best, so on a tie the earlier source, and direct
            // first of all, wins. Because bestKb starts at 0, only sources that actually delivered
            // bytes can be picked.
            List<string> labels = new List<string>();
            List<string> proxies = new List<string>();
            CollectSources(labels, proxies);
            int best = -1; double bestKb = 0;
            for (int i = 0; i < labels.Count; i++)
            {
                double kb = ProbeSpeed(url, proxies[i], 2500, 256000);
                Log("下载源测速：" + labels[i] + " → " + (kb < 0 ? "不可用" : kb.ToString("0") + " KB/s"), kb < 0 ? "WARN" : "INFO");
                if (kb > bestKb) { bestKb = kb; best = i; }
            }
            // best is still -1 only when every probe returned -1.
            if (best < 0) { Log("所有下载源都试过，都下不动 —— 请检查本机网络/代理", "ERR"); return false; }
            Log("选用下载源：" + labels[best] + "（约 " + bestKb.ToString("0") + " KB/s）", "OK");
            Status("正在下载" + title + "（" + labels[best] + "）…", CWarn);
            try
            {
                // The real download requests the URL again from the start on the chosen source
                // with a 30 s timeout; the probe's bytes are discarded.
                using (HttpWebResponse resp = (HttpWebResponse)MakeReq(url, proxies[best], 30000).GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (FileStream f = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // ContentLength is -1 when the server sends no length. In that case the
                    // percentage branch never runs and only the final size is logged.
                    long total = resp.ContentLength; byte[] buf = new byte[64 * 1024]; long read = 0; int n;
                    // lastPct starts at -10 so the first chunk always logs. Example: with a 10 MB
                    // file, chunks that reach 3%, then 13%, then 23% each log, and anything in
                    // between stays quiet.
                    int lastPct = -10; DateTime start = DateTime.Now;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        f.Write(buf, 0, n); read += n;
                        if (total > 0)
                        {
                            int pct = (int)(read * 100 / total);
                            if (pct - lastPct >= 10)
                            {
                                lastPct = pct;
                                // The 0.5 s floor keeps the first progress lines from showing an
                                // inflated rate when almost no time has passed.
                                double kbs = (read / 1024.0) / Math.Max(0.5, (DateTime.Now - start).TotalSeconds);
                                Log("已下载 " + pct + "%（" + (read / 1048576.0).ToString("0.0") + " MB，" + kbs.ToString("0") + " KB/s）", "INFO");
                            }
                        }
                    }
                    Log("下载完成：" + (new FileInfo(destPath).Length / 1048576.0).ToString("0.0") + " MB", "OK");
                }
                return true;
            }
            catch (Exception e)
            {
                Log("下载失败：" + e.Message, "ERR");
                return false;
            }
        }

        // ---------------- 服务操作（停服务再启动；sc 停不下来就用 ServiceController 兜底） ----------------
        private bool RestartService()
        {
            // Polls every 250 ms up to 120 times, about 30 s. i % 4 == 3 logs once per second, and
            // (i + 1) / 4 turns poll i = 3 into "1 秒".
            bool stopped = false;
            try
            {
                Log("正在停止服务…", "INFO");
                Sc("stop");
                for (int i = 0; i < 120; i++)
                {
                    Thread.Sleep(250);
                    if (ServiceStatus() == ServiceControllerStatus.Stopped) { stopped = true; break; }
                    if (i % 4 == 3) Log("等待服务停止… " + ((i + 1) / 4) + " 秒", "INFO");
                }
                Log(stopped ? "服务已停止" : "等待服务停止超时", stopped ? "OK" : "WARN");
            }
            catch (Exception e) { Log("停止服务异常：" + e.Message, "WARN"); }
            // When sc.exe did not bring the service to Stopped, ServiceController stops it and
            // waits up to 45 s. WaitForStatus throws on timeout, so stopped = true is reached only
            // after a real stop or when the service was already stopped.
            if (!stopped)
            {   // 兜底：sc stop 不受理时改用 ServiceController
                try
                {
                    using (ServiceController sc = new ServiceController(ServiceName))
                    {
                        sc.Refresh();
                        if (sc.Status != ServiceControllerStatus.Stopped)
                        {
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45));
                        }
                    }
                    stopped = true;
                    Log("服务已停止（ServiceController 兜底）", "OK");
                }
                catch (Exception e) { Log("兜底停止也失败：" + e.Message, "ERR"); }
            }
            // Start is tried whether or not the stop succeeded. There are up to three attempts,
            // each polling about 30 s, with progress logged every 8 polls (2 s, 4 s, …) and a 1.5
            // s pause between attempts. The 2.5 s sleep after Running gives the service time to
            // settle before callers use it.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    Log("正在启动服务…（第 " + attempt + " 次）", "INFO");
                    Sc("start");
                    for (int i = 0; i < 120; i++)
                    {
                        Thread.Sleep(250);
                        if (ServiceStatus() == ServiceControllerStatus.Running)
                        {
                            Log("服务已启动（Running）", "OK");
                            Thread.Sleep(2500);
                            return true;
                        }
                        if (i % 8 == 7) Log("等待服务启动… " + ((i + 1) / 4) + " 秒", "INFO");
                    }
                }
                catch (Exception e) { Log("启动服务异常：" + e.Message, "WARN"); }
                Thread.Sleep(1500);
            }
            return false;
        }

        /// <summary>
        /// sc.exe's output is drained and thrown away, and its exit code is ignored. Callers learn
        /// the result only by polling ServiceStatus. Start failures are not caught here and reach
        /// the caller's try.
        /// </summary>
        private static void Sc(string action)
        {
            // The command line is the action followed by the service name, e.g. "stop " +
            // ServiceName.
            ProcessStartInfo psi = new ProcessStartInfo("sc.exe", action + " " + ServiceName);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // Both redirected streams are read to the end before WaitForExit, so the child is
                // not left blocked writing to an unread pipe.
                p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
                p.WaitForExit(20000);
            }
        }

        /// <summary>
        /// A new controller per call plus Refresh gives a fresh status each time. Status throws
        /// when no service with that name exists, and the callers' try blocks catch that.
        /// </summary>
        private static ServiceControllerStatus ServiceStatus()
        {
            using (ServiceController sc = new ServiceController(ServiceName))
            { sc.Refresh(); return sc.Status; }
        }

        /// <summary>
        /// Opens the data directory in Explorer only when the path is set and exists. The path is
        /// quoted so spaces survive, and any failure is ignored.
        /// </summary>
        private void OpenDataDir()
        {
            try { if (!string.IsNullOrEmpty(_dataDir) && Directory.Exists(_dataDir)) Process.Start("explorer.exe", "\"" + _dataDir + "\""); }
            catch { }
        }

        // ---------------- 一键卸载 ----------------
        // 要卸的有：
        //   ① ZeroTier 客户端（含它的网络配置与 moon） ② 工具自己的数据目录（网络 ID / moon / 日志）
        //   ③ 桌面与开始菜单里的快捷方式
        // 本工具文件本身（exe）不删，卸载完告诉用户可以自己删
        private static string ToolDataDir()
        { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZeroTierMoonSetup"); }

        // 删指向本工具的 .lnk（扫桌面 + 开始菜单；用 WScript.Shell COM 读取快捷方式的目标路径）
        private static int DeleteTalsaNixShortcuts()
        {
            // Four roots are checked: per-user and all-users desktop and Start menu. Each lookup
            // has its own try, so one failing folder does not drop the others. The method returns
            // how many .lnk files were deleted.
            int removed = 0;
            List<string> roots = new List<string>();
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); } catch { }
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)); } catch { }
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu)); } catch { }
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)); } catch { }
            Type wsType = null;
            // WScript.Shell is late-bound through reflection. If the ProgID is missing or the
            // instance can't be created, no shortcut is touched and 0 is returned.
            try { wsType = Type.GetTypeFromProgID("WScript.Shell"); } catch { }
            if (wsType == null) return 0;   // 没有 WScript.Shell 就不碰快捷方式
            object ws = null;
            try { ws = Activator.CreateInstance(wsType); } catch { return 0; }
            for (int r = 0; r < roots.Count; r++)
            {
                string root = roots[r];
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                string[] lnks = null;
                // The search is recursive. An access error anywhere under a root makes GetFiles
                // throw, and that whole root is skipped.
                try { lnks = Directory.GetFiles(root, "*.lnk", SearchOption.AllDirectories); } catch { }
                if (lnks == null) continue;
                for (int i = 0; i < lnks.Length; i++)
                {
                    string target = "";
                    try
                    {
                        // CreateShortcut on an existing .lnk path loads that shortcut, and
                        // TargetPath then reads where it points. A shortcut that fails to load is
                        // skipped.
                        object sc = wsType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, ws, new object[] { lnks[i] });
                        target = (string)wsType.InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null);
                    }
                    catch { continue; }
                    // Shortcuts without a file target are skipped. Whether a target counts as this
                    // tool is decided only by IsTalsaNixExeName.
                    if (string.IsNullOrEmpty(target)) continue;
                    if (IsTalsaNixExeName(target))
                    {
                        // A failed delete is not counted and does not stop the scan.
                        try { File.Delete(lnks[i]); removed++; }
                        catch { }
                    }
                }
            }
            return removed;
        }

        // ---------------- Windows Installer ----------------
        // 跑 msiexec，等它结束，返回退出码（起不来给 -1）
        private static int RunMsiRaw(string args)
        {
            // Waits with no timeout, so the calling thread blocks until msiexec exits. -1 is only
            // returned when starting the process throws, and MsiCodeText has a matching text for
            // it.
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("msiexec.exe", args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch { return -1; }
        }

        // 静默安装一个 msi 包
        private int RunMsi(string msiPath, string ver)
        {
            // ver only changes the log line; an empty ver leaves the version out. /qn hides all UI
            // and /norestart blocks an automatic reboot, which is why callers accept 3010 as
            // success.
            Log("msiexec 静默安装 " + (ver.Length > 0 ? "ZeroTier " + ver + "：" : "") + msiPath, "INFO");
            return RunMsiRaw("/i \"" + msiPath + "\" /qn /norestart");
        }

        // 常见 msiexec 退出码的中文说明（带括号）；0 给空串
        private static string MsiCodeText(int rc)
        {
            // The returned text is appended straight after the numeric code in log lines. Codes
            // not listed get an empty string, the same as 0.
            switch (rc)
            {
                case 0: return "";
                case -1: return "（msiexec 没能启动）";
                case 1602: return "（安装被取消了）";
                case 1603: return "（安装出错：多半是权限不够或被安全软件拦了）";
                case 1605: return "（本机没装这个产品）";
                case 1618: return "（另一个安装正在进行，等它结束再试）";
                case 1619: return "（安装包打不开：没下全或文件坏了）";
                case 1638: return "（已经装了这个产品的另一个版本）";
                case 1641: return "（装好了，系统正在重启）";
                case 3010: return "（装好了，需要重启系统才完全生效）";
                default: return "";
            }
        }

        // 卸载表里 ZeroTier One 那条的 MSI 产品码 {GUID}（虚拟网卡那条不算）；没有给空串
        private static string FindZtProductCode()
        {
            // Searches the native and WOW6432Node uninstall keys, native first. Only subkeys
            // shaped like "{…}" are considered, as MSI product codes are. The first whose
            // DisplayName contains "ZeroTier One" but not "Virtual Network Port" is returned. Any
            // registry exception ends the whole search with "".
            try
            {
                foreach (string path in new[] { "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall" })
                {
                    using (RegistryKey root = Registry.LocalMachine.OpenSubKey(path))
                    {
                        if (root == null) continue;
                        foreach (string sub in root.GetSubKeyNames())
                        {
                            if (!sub.StartsWith("{") || !sub.EndsWith("}")) continue;
                            using (RegistryKey k = root.OpenSubKey(sub))
                            {
                                object dn = k == null ? null : k.GetValue("DisplayName");
                                if (dn == null || dn.ToString().IndexOf("ZeroTier One", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                if (dn.ToString().IndexOf("Virtual Network Port", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                return sub;
                            }
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        // 下载并静默安装 ZeroTier（Win7/8/8.1 装 1.6.6），装完等服务跑起来、CLI 能应答；返回现在能不能用
        private bool InstallZeroTier()
        {
            // On builds below 10240, TLS 1.2 is switched on before the https download. The legacy
            // URL is used, and the temp file name includes the legacy version so it does not
            // overwrite the regular package name.
            bool legacy = IsLegacyWin();
            if (legacy)
            {
                EnsureTls12OnLegacy();
                Log("系统是 " + WinCaption() + "，ZeroTier 最高只能用 " + Win7ZtVer + " —— 装这一版", "WARN");
            }
            string url = legacy ? Win7MsiUrl : MsiUrl;
            string msi = Path.Combine(Path.GetTempPath(), legacy ? "ZeroTierOne-" + Win7ZtVer + ".msi" : "ZeroTierOne.msi");
            if (!DownloadBest(url, msi, "ZeroTier 安装包"))
            {
                Log("安装包没下下来 —— 可以手动装：" + url, "ERR");
                return false;
            }
            Status("正在静默安装 ZeroTier（别关窗口）…", CWarn);
            // The version argument only labels the log line; the package itself comes from the URL
            // chosen above.
            int rc = RunMsi(msi, legacy ? Win7ZtVer : "");
            Log("msiexec 退出码：" + rc + MsiCodeText(rc), (rc == 0 || rc == 3010) ? "OK" : "ERR");
            // Only 0 and 3010 count as a successful install. Any other code returns false at once,
            // with no retry.
            if (rc != 0 && rc != 3010) return false;
            // 等服务起来、CLI 应答（最多约 30 秒）
            for (int i = 0; i < 30; i++)
            {
                Thread.Sleep(1000);
                ProbeInstall();
                if (_usable && _svcState == "Running" && _version.Length > 0)
                {
                    Log("ZeroTier v" + _version + " 已装好，服务在跑", "OK");
                    return true;
                }
            }
            Log("装完了，但服务 / zerotier-cli 30 秒内没应答", "ERR");
            return false;
        }

        private void UninstallAll()
        {
            // Runs on the UI thread. It refuses while another task holds _running, and nothing
            // changes if the user cancels the dialog.
            if (_running) { Status("正在跑别的任务，等它结束再卸载", CWarn); return; }
            DialogResult ans = MessageBox.Show(
                "会依次做这几件事：\r\n\r\n1. 停止 ZeroTier 服务\r\n2. 卸载 ZeroTier 客户端（它带的网络配置和 moon 会一起清掉）\r\n3. 删除本工具的数据目录 %LOCALAPPDATA%\\ZeroTierMoonSetup（网络 ID、moon、日志、集成记录）\r\n4. 删除桌面和开始菜单里指向本工具的快捷方式\r\n\r\n本程序文件（exe）会保留，卸载完可以直接删掉。\r\n\r\n确定卸载吗？",
                "一键卸载", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (ans != DialogResult.OK) return;
            // _running is set and the buttons are disabled before the worker starts, so no second
            // task can begin in between. Each button has its own null check and try, so one
            // failure does not leave the others enabled.
            _running = true;
            try { if (_btnStart != null) _btnStart.Enabled = false; } catch { }
            try { if (_btnInstall != null) _btnInstall.Enabled = false; } catch { }
            try { if (_btnCheck != null) _btnCheck.Enabled = false; } catch { }
            try { if (_btnUninstall != null) _btnUninstall.Enabled = false; } catch { }
            // A background thread does not keep the process alive if the form closes while
            // uninstalling.
            Thread t = new Thread(DoUninstall); t.IsBackground = true; t.Start();
        }

        private void DoUninstall()
        {
            // The steps run in a fixed order: stop the service, uninstall, re-check, delete the
            // data folder, delete shortcuts. Step failures are logged and the next step still
            // runs. leftover collects anything that could not be cleared, and it decides the final
            // status colour and dialog text.
            Log("================ 一键卸载 ================", "STEP");
            try
            {
                // ① 停服务（服务在跑会占着文件，先停掉）
                if (ServiceExists())
                {
                    Status("正在停止 ZeroTier 服务…", CWarn);
                    Log("停止 ZeroTier 服务…", "INFO");
                    try
                    {
                        // StopPending is left to finish without calling Stop again. WaitForStatus
                        // throws after 40 s, and that lands in the warning branch, so uninstall
                        // still goes ahead.
                        using (ServiceController sc = new ServiceController(ServiceName))
                        {
                            sc.Refresh();
                            if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                                sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(40));
                        }
                        Log("服务已停止", "OK");
                    }
                    catch (Exception e)
                    {
                        // 停不下来也继续 —— 交给卸载程序；卸完后再复查一次
                        Log("停服务没成功：" + e.Message + "（交给卸载程序处理）", "WARN");
                    }
                }
                else Log("本机没有 ZeroTier 服务，跳过停服务", "INFO");

                // ② 卸载 ZeroTier（优先按安装包的 MSI 产品码）
                Status("正在卸载 ZeroTier…", CWarn);
                // An empty result means no MSI entry matched, and the fallback looks for an
                // uninstaller in the install folder instead.
                string code = FindZtProductCode();
                if (code.Length > 0)
                {
                    Log("卸载 ZeroTier（MSI 产品码 " + code + "）…", "INFO");
                    // "/x" removes by product code, quietly and without a reboot. A non-zero code
                    // is only a warning, because the re-check below decides whether anything is
                    // left.
                    int rc = RunMsiRaw("/x " + code + " /qn /norestart");
                    Log("msiexec 退出码：" + rc + MsiCodeText(rc), (rc == 0 || rc == 3010) ? "OK" : "WARN");
                    Thread.Sleep(3000);   // 等文件和服务登记释放
                }
                else
                {
                    // 没有产品码 → 走 ZeroTier 自带的卸载程序
                    string dir = FindInstallDir();
                    // Both spellings are tried, and the first one that exists is used.
                    string uexe = null;
                    if (!string.IsNullOrEmpty(dir))
                    {
                        string[] cands = new string[] { Path.Combine(dir, "uninstall.exe"), Path.Combine(dir, "Uninstall.exe") };
                        for (int i = 0; i < cands.Length; i++)
                            if (File.Exists(cands[i])) { uexe = cands[i]; break; }
                    }
                    if (uexe != null)
                    {
                        Log("卸载 ZeroTier（" + uexe + "）…", "INFO");
                        // "/S" is passed for a silent run. The wait is capped at 3 minutes.
                        // ExitCode is read only after HasExited is true, because reading it from a
                        // process that has not exited throws.
                        ProcessStartInfo psi = new ProcessStartInfo(uexe, "/S");
                        psi.UseShellExecute = false; psi.CreateNoWindow = true;
                        Process p = Process.Start(psi);
                        p.WaitForExit(180000);
                        Log("卸载程序已退出" + (p.HasExited ? "（" + p.ExitCode + "）" : "（超时）"), "OK");
                        p.Dispose();
                        Thread.Sleep(2000);
                    }
                    else Log("没找到 ZeroTier 的卸载入口，可能本来就没装", "WARN");
                }

                // 复核
                bool leftover = ServiceExists() || FindInstallDir() != null;
                // A remaining service registration or install folder both count as leftovers.
                if (leftover) Log("卸载后仍检测到 ZeroTier 痕迹，可能被安全软件拦了，重启机器后再点一次", "WARN");
                else Log("ZeroTier 已卸载干净", "OK");

                // ③ 本工具的数据目录
                Status("正在清理本工具的数据目录…", CWarn);
                string dd = ToolDataDir();
                try
                {
                    // The delete is recursive. A failure, such as a file that is still open, marks
                    // leftover so the final message tells the user.
                    if (Directory.Exists(dd)) { Directory.Delete(dd, true); Log("已删除数据目录：" + dd, "OK"); }
                    else Log("数据目录本来就不存在，跳过", "INFO");
                }
                catch (Exception e) { Log("删数据目录失败（可能有文件被占用）：" + e.Message, "WARN"); leftover = true; }

                // ④ 快捷方式
                int n = DeleteTalsaNixShortcuts();
                // n is the count from DeleteTalsaNixShortcuts, and 0 covers both "none found" and
                // "WScript.Shell unavailable".
                if (n > 0) Log("已删除 " + n + " 个指向本工具的快捷方式", "OK");
                else Log("桌面和开始菜单里没有本工具的快捷方式", "INFO");

                // This runs on the worker thread. The message box goes through Ui so it is shown
                // on the UI thread.
                Status(leftover ? "卸载完成，但还有没清掉的，详见日志" : "卸载完成", leftover ? CWarn : COk);
                Log("卸载完成。本程序文件保留在：" + Application.ExecutablePath + "，可以直接删除", "OK");
                Ui(delegate
                {
                    MessageBox.Show((leftover ? "卸载完成，但还有没清掉的（详见日志），重启机器后再点一次。" : "卸载完成。\r\n\r\nZeroTier 客户端、网络配置与 moon、本工具的数据目录、快捷方式都已清理。") + "\r\n本程序文件保留在：\r\n" + Application.ExecutablePath + "\r\n可以直接删掉它。",
                        "一键卸载", MessageBoxButtons.OK, leftover ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                });
            }
            catch (Exception e)
            {
                // Unexpected exceptions end the sequence early, and the remaining steps are
                // skipped.
                Log("卸载出错：" + e.Message, "ERR");
                Status("卸载没做完", CErr);
            }
            finally
            {
                // The finally block always clears _running and re-enables the buttons through Ui,
                // even after an exception.
                _running = false;
                Ui(delegate
                {
                    try { if (_btnStart != null) _btnStart.Enabled = true; } catch { }
                    try { if (_btnInstall != null) _btnInstall.Enabled = true; } catch { }
                    try { if (_btnCheck != null) _btnCheck.Enabled = true; } catch { }
                    try { if (_btnUninstall != null) _btnUninstall.Enabled = true; } catch { }
                });
            }
        }

        // ================ 桌面客户端 / 快速连接界面 ================
        // 背景：ZeroTier 桌面客户端（zerotier_desktop_ui.exe）是安装包里和服务一起装的；
        //   没有这个文件时，托盘里就没有可用的客户端界面。
        // 令牌说明：zerotier_desktop_ui 对着 127.0.0.1:9993 连服务，需要认证令牌；
        //   服务的令牌在它的数据目录里，修复时把这份同步到用户目录 %LOCALAPPDATA%\ZeroTier\One。
        private static bool UiConnectedToService(int pid, int port)
        {
            // 仅信任 ESTABLISHED（"正在监听"不算）
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("netstat.exe", "-ano");
                psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    string outp = p.StandardOutput.ReadToEnd();
                    // Output is read to the end before the wait, so a large netstat listing can't
                    // block on a full pipe.
                    p.WaitForExit(5000);
                    // Each line is trimmed below, which removes the '\r' left over from splitting
                    // on '\n' alone, so EndsWith sees the PID as the last text.
                    string[] lines = outp.Split('\n');
                    string pidStr = " " + pid;
                    string portStr = ":" + port;
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string line = lines[i].Trim();
                        if (line.IndexOf("ESTABLISHED") >= 0 && line.IndexOf(portStr) >= 0 && line.EndsWith(pidStr)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // 桌面客户端的大致位置（按优先级）：CLI 目录 / 安装目录 / 默认安装目录
        //   / 注册表 Uninstall 登记的 InstallLocation / PATH 里的目录
        private string FindDesktopUi()
        {
            // Candidate folders are collected in priority order, and the first one that holds
            // zerotier_desktop_ui.exe wins. Each source sits in its own try, so one failing lookup
            // does not stop the rest. Duplicate folders only cost an extra File.Exists.
            List<string> cand = new List<string>();
            if (_cliDir != null) cand.Add(_cliDir);
            try { string d = FindInstallDir(); if (!string.IsNullOrEmpty(d)) cand.Add(d); } catch { }
            try { string pf = Environment.GetEnvironmentVariable("ProgramFiles(x86)"); if (!string.IsNullOrEmpty(pf)) cand.Add(Path.Combine(pf, "ZeroTier\\One")); } catch { }
            try { string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); if (!string.IsNullOrEmpty(pf)) cand.Add(Path.Combine(pf, "ZeroTier\\One")); } catch { }
            try { cand.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\ZeroTier\\One")); } catch { }
            try
            {
                string[] roots = new string[] { "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall" };
                for (int r = 0; r < roots.Length; r++)
                {
                    using (RegistryKey root = Registry.LocalMachine.OpenSubKey(roots[r]))
                    {
                        if (root == null) continue;
                        string[] subs = root.GetSubKeyNames();
                        for (int i = 0; i < subs.Length; i++)
                        {
                            using (RegistryKey k = root.OpenSubKey(subs[i]))
                            {
                                if (k == null) continue;
                                object dn = k.GetValue("DisplayName");
                                // This filter is broader than FindZtProductCode's: any entry whose
                                // DisplayName contains "ZeroTier" adds its InstallLocation, and
                                // entries without a product-code name count too.
                                if (dn == null || dn.ToString().IndexOf("ZeroTier", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                object loc = k.GetValue("InstallLocation");   // InstallLocation 可能带反斜杠尾巴
                                if (loc != null && loc.ToString().Trim().Length > 0)
                                    cand.Add(loc.ToString().Trim().TrimEnd('\\'));
                            }
                        }
                    }
                }
            }
            catch { }
            try
            {
                string pv = Environment.GetEnvironmentVariable("PATH");
                if (!string.IsNullOrEmpty(pv))
                {
                    // PATH entries come last. An entry with invalid path characters makes
                    // Path.Combine throw, and the per-candidate try below skips it.
                    string[] parts = pv.Split(';');
                    for (int i = 0; i < parts.Length; i++)
                        if (parts[i].Trim().Length > 0) cand.Add(parts[i].Trim());
                }
            }
            catch { }
            for (int i = 0; i < cand.Count; i++)
            {
                try { string full = Path.Combine(cand[i], "zerotier_desktop_ui.exe"); if (File.Exists(full)) return full; }
                catch { }
            }
            return null;
        }

        // 在 MSI 展开目录里按文件名找（兼容不同安装包里打包结构的差异）
        private static string FindFileUnder(string dir, string name)
        {
            // Returns the first match from a recursive search, in whatever order GetFiles yields.
            // A missing folder, no match or any error gives null.
            try
            {
                if (!Directory.Exists(dir)) return null;
                string[] hits = Directory.GetFiles(dir, name, SearchOption.AllDirectories);
                if (hits.Length > 0) return hits[0];
            }
            catch { }
            return null;
        }

        // Win7 / 8 / 8.1：按注册表里系统自报的内部版本号（10240 起才是 Win10）
        private static bool IsLegacyWin()
        {
            try
            {
                // CurrentBuildNumber is read first and CurrentBuild is the fallback. Only a parsed
                // build from 1 to 10239 counts as legacy. Example: "9600" gives true and "19045"
                // gives false. A missing or unparseable value gives false, so such a system is
                // treated as a newer one.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (k == null) return false;
                    int build;
                    object v = k.GetValue("CurrentBuildNumber") ?? k.GetValue("CurrentBuild");
                    return v != null && int.TryParse(v.ToString(), out build) && build > 0 && build < 10240;
                }
            }
            catch { return false; }
        }

        // 系统名称（注册表 ProductName）
        private static string WinCaption()
        {
            // Falls back to "Windows" when the key or ProductName is missing or blank, or when
            // reading fails.
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    object v = k == null ? null : k.GetValue("ProductName");
                    if (v != null && v.ToString().Trim().Length > 0) return v.ToString().Trim();
                }
            }
            catch { }
            return "Windows";
        }

        // 老系统默认不开 TLS 1.2，下载 https 前打开
        private static void EnsureTls12OnLegacy()
        {
            // OR-ing adds TLS 1.2 and keeps the protocols already enabled. The setting is
            // process-wide, so it applies to every later HttpWebRequest, the probes included.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        // 桌面界面没了时，从官方安装包里补回来：
        //   ① Win7 走 1.6.6 完整包；
        //   ② 已有安装目录时优先 /a 管理解压，只取 zerotier_desktop_ui.exe 拷进去；
        //   ③ 解不出来才整包安装。返回 exe 路径（没搞定返回 null）
        private string EnsureDesktopUi()
        {
            // The package is downloaded under its own temp name, "ZeroTierOne-ui.msi", separate
            // from InstallZeroTier's file. A failed download returns null before anything is
            // installed.
            bool legacy = IsLegacyWin();
            string url = legacy ? Win7MsiUrl : MsiUrl;
            string title = legacy ? "ZeroTier 1.6.6（Win7 专用版）" : "ZeroTier 安装包";
            if (legacy)
            {
                EnsureTls12OnLegacy();
                Log("这台机是 Win7，ZeroTier 只支持到 v1.6.6 —— 界面从 v1.6.6 的官方包里取", "WARN");
            }
            string msiPath = Path.Combine(Path.GetTempPath(), "ZeroTierOne-ui.msi");
            Status("正在下载 ZeroTier 安装包补齐界面…", CWarn);
            if (!DownloadBest(url, msiPath, title))
            {
                Log("安装包下载失败（Win7 上多半是 TLS 1.2 没开，缺 KB3140245；或网络不通）—— 可手动装：" + url, "ERR");
                return null;
            }
            string dir = null;
            // Extracting only the UI is tried when an install folder is known. Without one, the
            // code goes straight to a full install.
            try { dir = FindInstallDir(); } catch { }
            // ① 只解出界面
            if (dir != null)
            {
                // Each run extracts into a fresh temp folder named from the current time.
                string tmp = Path.Combine(Path.GetTempPath(), "ztui_" + DateTime.Now.ToString("HHmmss"));
                try
                {
                    Status("正在从安装包里解出桌面界面…", CWarn);
                    // "/a" is an administrative install: it unpacks the package's files under
                    // TARGETDIR without installing the product. The extracted tree is searched
                    // only when msiexec returned 0 or 3010.
                    int rc = RunMsiRaw("/a \"" + msiPath + "\" /qn TARGETDIR=\"" + tmp + "\"");
                    Log("解包退出码：" + rc + MsiCodeText(rc), (rc == 0 || rc == 3010) ? "OK" : "WARN");
                    string found = (rc == 0 || rc == 3010) ? FindFileUnder(tmp, "zerotier_desktop_ui.exe") : null;
                    if (found != null)
                    {
                        string dst = Path.Combine(dir, "zerotier_desktop_ui.exe");
                        // Overwrites any existing UI exe in the install folder, then removes the
                        // temp folder and returns the copied path.
                        File.Copy(found, dst, true);
                        Log("桌面界面已补回：" + dst, "OK");
                        try { Directory.Delete(tmp, true); } catch { }
                        return dst;
                    }
                    if (rc == 0 || rc == 3010) Log("这个安装包里没带界面程序，改用整包安装", "WARN");
                }
                catch (Exception e) { Log("解包失败：" + e.Message.Split('\n')[0], "WARN"); }
                // The temp folder is removed on the fallback paths too, whether extraction failed
                // or found no UI.
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
            }
            // ② 整包安装（服务 + 界面一起补齐）
            Status("正在静默安装 " + title + "（含界面）…", CWarn);
            // The full install's code is only logged as a warning. After a 3 s pause, success is
            // judged by whether FindDesktopUi now finds the exe.
            int rcAll = RunMsi(msiPath, "");
            Log("msiexec 退出码：" + rcAll + MsiCodeText(rcAll), (rcAll == 0 || rcAll == 3010) ? "OK" : "WARN");
            Thread.Sleep(3000);
            return FindDesktopUi();
        }

        // 一键修复桌面客户端：
        //   ① 找到桌面界面（没有就补装）② 把服务的令牌同步到用户目录（让界面和服务对上）
        //   ③ 结束卡死进程 ④ 用普通权限重开界面（不用「以管理员身份运行」）
        //   ⑤ 等几秒自检客户端有没有真的连上服务
        private void FixDesktopUi()
        {
            // Refuses while another task or a check is running. Everything else here runs on the
            // calling thread, including sleeps of up to roughly half a minute.
            if (_running || _checking) { Status("正在干活，等它跑完再修", CWarn); return; }
            try
            {
                Log("================ 修复桌面客户端 ================", "INFO");
                string ui = FindDesktopUi();
                if (ui == null)
                {
                    // On legacy builds a missing UI is expected. The method logs the CLI's info
                    // output and returns without downloading or installing anything.
                    if (IsLegacyWin())
                    {
                        // Win7 正常现象：ZeroTier 1.6.6 没有托盘界面程序
                        Log("这台是 Win7：ZeroTier 最高只能到 v1.6.6，这个版本本来就没有桌面托盘界面", "INFO");
                        Log("托盘那个小图标是 1.8 以后才有的，Win7 上没有属于正常 —— 不用修，也不用再装一遍", "INFO");
                        Log("网络照常：服务在后台跑，加入网络、装 moon 都不受影响；看状态用「连接检查」，或者看下面这行", "OK");
                        string inf = null;
                        try { inf = RunCli("info", 8000); } catch { }
                        if (inf != null && inf.Trim().Length > 0) Log("服务状态：" + inf.Trim(), "INFO");
                        Status("Win7 没有桌面客户端（1.6.6 不带界面），这是正常现象，不用修", CInfo);
                        return;
                    }
                    Log("本机没有桌面界面（zerotier_desktop_ui.exe），看来只装了服务包 —— 自动补一次界面", "WARN");
                    ui = EnsureDesktopUi();
                }
                // ui is still null here only when EnsureDesktopUi could not restore the exe.
                if (ui == null)
                {
                    if (IsLegacyWin())
                    {
                        Log("Win7 上补不了界面：可以点上面的主按钮重装一次 ZeroTier（Win7 只会装 v1.6.6 完整包，界面自带），" +
                        "或者手动装官方 " + Win7MsiUrl + " 再点这个按钮", "ERR");
                    }
                    else
                    {
                        Log("补界面失败 —— 手动装一次官方安装包 " + MsiUrl + " ，装完再点这个按钮", "ERR");
                    }
                    Status("没补上桌面界面，按日志里的地址手动装一次再点这个按钮", CErr);
                    return;
                }
                Log("客户端路径：" + ui, "INFO");
                // 把服务数据目录里的令牌同步到用户目录
                int port = 9993;
                // A null _dataDir or a missing token file only logs an error. The UI is still
                // restarted below.
                string srcTok = _dataDir == null ? null : Path.Combine(_dataDir, "authtoken.secret");
                string userZtDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZeroTier\\One");
                if (srcTok == null || !File.Exists(srcTok))
                {
                    Log("找不到服务端令牌（" + (srcTok == null ? "数据目录不明" : srcTok) + "），服务可能还没初始化完", "ERR");
                }
                else
                {
                    try
                    {
                        Directory.CreateDirectory(userZtDir);
                        string dstTok = Path.Combine(userZtDir, "authtoken.secret");
                        // The old and new token contents are compared to tell "missing", "stale"
                        // and "already correct" apart. The copy runs in all three cases.
                        string srcVal = File.ReadAllText(srcTok).Trim();
                        string before = File.Exists(dstTok) ? File.ReadAllText(dstTok).Trim() : null;
                        File.Copy(srcTok, dstTok, true);
                        if (before == null) Log("用户目录原本没有令牌副本，已补上：" + dstTok, "OK");
                        else if (before != srcVal) Log("用户目录那份令牌是旧的（服务重装后变了），已换成新的：" + dstTok, "OK");
                        else Log("用户目录里的令牌本来就是对的：" + dstTok, "INFO");
                        // 端口文件（9993 是默认值；服务有端口文件就按它的）
                        string prtSrc = Path.Combine(_dataDir, "zerotier-one.port");
                        // The port comes from the service's port file when it holds a positive
                        // integer; otherwise it stays 9993. The same value is written to the user
                        // folder and used for the netstat check. An existing user port file is
                        // never overwritten.
                        if (File.Exists(prtSrc) && int.TryParse(File.ReadAllText(prtSrc).Trim(), out int pp) && pp > 0) port = pp;
                        string prtDst = Path.Combine(userZtDir, "zerotier-one.port");
                        if (!File.Exists(prtDst)) { File.WriteAllText(prtDst, port.ToString()); Log("补上端口文件：" + prtDst + " → " + port, "OK"); }
                    }
                    catch (Exception e) { Log("往用户目录补令牌失败：" + e.Message, "ERR"); }
                }
                // 结束卡死的实例
                int killed = 0;
                // Kills every process with that name. Failures such as access denied are not
                // counted.
                Process[] old = Process.GetProcessesByName("zerotier_desktop_ui");
                for (int i = 0; i < old.Length; i++) { try { old[i].Kill(); killed++; } catch { } }
                Log(killed > 0 ? "已结束 " + killed + " 个卡住的客户端进程" : "没有正在运行的客户端进程", killed > 0 ? "OK" : "INFO");
                // The 1.2 s pause lets the killed processes exit before the relaunch. The relaunch
                // hands the path to explorer.exe and falls back to ShellExecute only if starting
                // Explorer throws.
                Thread.Sleep(1200);
                // 普通权限重开
                try { Process.Start("explorer.exe", "\"" + ui + "\""); }
                catch { Process.Start(new ProcessStartInfo(ui) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(ui) }); }
                Log("已用普通权限重开客户端（不是管理员，跟开机自启一样），等它连服务…", "INFO");
                Process uip = null;
                // Waits up to 15 s for a UI process to appear and uses the first one found.
                for (int i = 0; i < 15; i++)
                {
                    Thread.Sleep(1000);
                    Process[] up = Process.GetProcessesByName("zerotier_desktop_ui");
                    if (up.Length > 0) { uip = up[0]; break; }
                }
                bool linked = false;
                if (uip != null)
                {
                    // Up to 8 netstat checks, about one second apart, looking for an ESTABLISHED
                    // connection from that PID to the port.
                    for (int i = 0; i < 8; i++)
                    {
                        if (UiConnectedToService(uip.Id, port)) { linked = true; break; }
                        Thread.Sleep(1000);
                    }
                }
                if (linked)
                {
                    Log("复核：客户端已跟服务建立连接（127.0.0.1:" + port + " ESTABLISHED），令牌通了", "OK");
                    Status("桌面客户端已修好 —— 托盘那个 Waiting 应该没了（令牌补到用户目录，以后开机也不会再卡）", COk);
                }
                else if (uip != null)
                {
                    // With no connection seen, output containing "200 info" within 12 s counts as
                    // the service answering. That decides whether the advice is to wait or to fix
                    // the service first.
                    string cliOut = RunCli("info", 12000);
                    bool serverOk = cliOut != null && cliOut.IndexOf("200 info") >= 0;
                    Log("客户端起来了，但 8 秒内没看到它连上 " + port + " 端口", "WARN");
                    Log(serverOk ? "服务本身应答正常（zerotier-cli info 通过），客户端可能还在初始化，等半分钟再看托盘"
                        : "服务没应答，先点主按钮把 ZeroTier/服务弄好", serverOk ? "WARN" : "ERR");
                    Status(serverOk ? "客户端起来了但还没连上服务，等半分钟再看托盘" : "服务没在应答 —— 先把 ZeroTier/服务弄好再修",
                        serverOk ? CWarn : CErr);
                }
                else
                {
                    Log("客户端进程 15 秒内没起来，可能被安全软件拦了，手动打开一次看看", "ERR");
                    Status("客户端没起来（可能被安全软件拦了）", CErr);
                }
                Log("================ 修复结束 ================", "INFO");
            }
            catch (Exception e)
            {
                // The log keeps the full message, and the status bar shows only its first line.
                Log("修桌面客户端失败：" + e.Message, "ERR");
                Status("修桌面客户端失败：" + e.Message.Split('\n')[0], CErr);
            }
        }

        private void OnStartClick(object sender, EventArgs e)
        {
            // The start button's handler passes straight to StartWork.
            StartWork();
        }
    }
}
