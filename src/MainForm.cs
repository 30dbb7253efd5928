/*
 * Checks for and installs newer versions of both the ZeroTier client and this installer program,
 * and turns service status names into display text. CheckZtUpdate runs on a background thread and
 * compares the local ZeroTier version in _version with the newest release tag; when the release is
 * newer it stores the tag in _ztNewVer and shows _btnZtUpd, which UpgradeZeroTier later reads.
 * CheckUpdate reads a two-line version text (local latest.txt first, then each address in
 * _versionUrls) and stores the download URL in _updLink.Tag for DoUpdate to use. Both update
 * buttons share one screen spot, and a pending installer update keeps the ZeroTier button hidden.
 * Background threads touch controls only through Ui(...).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace TalsaNix
{
    public partial class MainForm : Form
    {
        // ================ 配置区（唯一需要改的地方）================
        private const string ServiceName = "ZeroTierOneService";

        // 默认 moon
        private const string DefaultMoonId = "98b42f7bc3ed34d9";
        // 默认网络 ID
        private const string DefaultNetId = "277e2fcb19188d0b";

        /// <summary>
        /// UpgradeZeroTier downloads from this address every time and saves the file in the temp
        /// folder as ZeroTierOne-&lt;version&gt;.msi.
        /// </summary>
        private const string MsiUrl = "https://download.zerotier.com/dist/ZeroTier%20One.msi";
        /// <summary>
        /// Appears only in the log message written when CheckZtUpdate skips the release check
        /// because IsLegacyWin() is true.
        /// </summary>
        private const string Win7ZtVer = "1.6.6";
        private const string Win7MsiUrl = "https://download.zerotier.com/RELEASES/1.6.6/dist/ZeroTierOne.msi";

        // 程序版本：检查更新只认这条 + latest.txt 里的版本号
        private const string AppVersion = "3.55";
        // ZeroTier 官方最新版本查询地址
        private const string ZtVersionUrl = "https://api.github.com/repos/zerotier/ZeroTierOne/releases/latest";
        // 版本检查地址（第一条失败就试下一条）
        private List<string> _versionUrls = new List<string>();
        private List<string> _fileVerUrls = new List<string>();
        private Label _status;
        private ProgressBar _bar;
        private TableLayoutPanel _grid;
        private Label[] _vals = new Label[6];
        private int _rowH;
        private System.Windows.Forms.Timer _tick;
        private RichTextBox _logBox;
        private ToolTip _tip;
        private ContextMenuStrip _lastMenu;
        private Panel _infoWrap;
        private Panel _statusWrap;
        private Panel _statusPanel;
        private string _ownIp = "";
        private string _arch = "";
        private bool _inFit;
        private int _anchorChar;
        private int _segChar;
        private bool _logDirty;
        /// <summary>
        /// Its Tag holds the download URL that CheckUpdate read from the second line of the version
        /// text, and DoUpdate reads it back.
        /// </summary>
        private Button _updLink;
        /// <summary>
        /// Once CheckUpdate finds a newer installer this becomes true, and the ZeroTier upgrade
        /// button then stays hidden so the two buttons never show at once.
        /// </summary>
        private bool _appUpdAvail;
        private Label _sub;
        private Button _btnStart;
        private Button _btnInstall;
        private Button _btnOpen;
        private Button _btnCheck;
        private Button _btnFixUi;
        private Button _btnUninstall;
        private Button _btnClose;

        /// <summary>
        /// UpgradeZeroTier will not start while this is true, so an upgrade cannot overlap another
        /// running job.
        /// </summary>
        private volatile bool _running;
        private bool _checking;
        private int _step;
        private readonly bool _autoStart;
        private bool _installRequested;
        private bool _detecting;
        private bool _autoStarted;

        private string _netId = "";
        private bool _netBoxTouched;
        private Label _phNet;
        private string _moonId = "";
        private string _moonShort = "";
        private bool _moonLoaded;
        private string _moonFile = "";
        private string _moonSrc = "";
        private byte[] _pkgMoon;
        private string _pkgMoonName = "";
        private string _pkgNet = "";
        private List<string> _pkgNets = new List<string>();
        private List<byte[]> _pkgMoonList = new List<byte[]>();
        private List<string> _pkgMoonNames = new List<string>();
        private bool _fromInherit;
        private int _tickN;
        private TextBox _tbNet;
        private Label _lblMoon;
        private Label _ddNet;
        private Label _ddMoon;
        private List<string[]> _moonAll = new List<string[]>();
        private List<string> _pendMoons = new List<string>();
        private List<string> _pendNets = new List<string>();
        private Label _lblNetCap;
        private Label _lblMoonCap;
        private Button _btnClear;
        private int _lblY;
        private int _realH;
        private int _linkY;
        private Label _lblMulti;
        private CheckBox _chkKeep;
        private Panel _paramWrap;
        private int _baseParamH;
        private int _multiRowY;
        private Panel _paramPanel;
        private Label _btnPickMoon;
        private Button _btnBundle;
        private string _cfgFile;
        private DateTime _paramErrAt;
        private bool _homeShown;
        private string _oldExePath;
        private string _logFile;
        private string _dataDir;
        private string _installDir;
        private string _cliDir;
        private string _svcState = "";
        /// <summary>
        /// An empty value means no local version is known, and CheckZtUpdate then does nothing.
        /// </summary>
        private string _version = "";
        private string _moonState = "";
        private string _selfId = "";
        private string _selfState = "";
        private bool _homeBuilt;
        private bool _pinTop;
        /// <summary>
        /// An empty value means no ZeroTier upgrade is offered. CheckZtUpdate fills it, and a
        /// successful UpgradeZeroTier clears it again.
        /// </summary>
        private string _ztNewVer = "";
        private Button _btnZtUpd;
        /// <summary>
        /// Set by the caller before the worker thread starts and reset in that thread's finally
        /// block, so a second click during an upgrade returns at once.
        /// </summary>
        private volatile bool _upgrading;
        private string _netState = "";
        private string _procState = "";
        /// <summary>
        /// CheckZtUpdate checks for a newer release only when this is true.
        /// </summary>
        private bool _usable;
        private string _residueNote = "";
        private bool _netJoined;
        private string _liveNetId = "";
        private List<string[]> _liveNets = new List<string[]>();
        private string _liveNetIp = "";
        private string _bundledNote = "";
        private string _homeLiveNet = "";
        private bool _ready;

        /// <summary>
        /// Windows API that sends an ARP request for destIp and writes the hardware address into
        /// macAddr, with phyAddrLen giving the buffer length in and the bytes written out.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref uint phyAddrLen);

        // 联网查 ZeroTier 官方最新版号——按来源顺序逐个试
        private string FetchLatestZtVersion()
        {
            var labels = new List<string>();
            var proxies = new List<string>();
            // CollectSources fills both lists in step, so labels[i] names the route used for
            // proxies[i].
            CollectSources(labels, proxies);
            // Tries each route in order with a 6-second timeout and stops at the first response
            // that contains a usable tag. Exceptions are swallowed so the next route gets its
            // turn.
            for (int i = 0; i < proxies.Count; i++)
            {
                try
                {
                    using (var resp = (HttpWebResponse)MakeReq(ZtVersionUrl, proxies[i], 6000).GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string body = sr.ReadToEnd();
                        // Takes three dot-separated numbers from tag_name and drops an optional
                        // leading v. For example "tag_name": "v1.14.2" gives 1.14.2. A tag with
                        // only two parts does not match, and the next route is tried.
                        var m = System.Text.RegularExpressions.Regex.Match(body,
                            "\"tag_name\"\\s*:\\s*\"v?([0-9]+\\.[0-9]+\\.[0-9]+)\"");
                        if (m.Success)
                        {
                            // Only a fallback route is worth logging, because index 0 is the first
                            // choice.
                            if (i > 0) LogFileOnly("ZeroTier 版本检查走的是：" + labels[i], "INFO");
                            return m.Groups[1].Value;
                        }
                    }
                }
                catch { }
            }
            // Null means no route gave a version, and CheckZtUpdate treats that as "unknown"
            // rather than as an error.
            return null;
        }

        // 后台看官方有没有比本机新的 ZeroTier；有就只亮按钮不弹窗
        private void CheckZtUpdate()
        {
            // Runs off the UI thread because FetchLatestZtVersion can block through several
            // timeouts. All control changes go through Ui(...).
            new Thread(() =>
            {
                try
                {
                    if (!_usable || _version.Length == 0) return;
                    // Win7/8/8.1 上 ZeroTier 最高只能用 1.6.6，不提示升级
                    if (IsLegacyWin())
                    {
                        LogFileOnly("系统是 " + WinCaption() + "，ZeroTier 最高只能用 " + Win7ZtVer + "，跳过官方升级检查", "INFO");
                        return;
                    }
                    string latest = FetchLatestZtVersion();
                    if (latest == null)
                    {
                        LogFileOnly("ZeroTier 版本检查：取不到官方版本号（网络或代理都不通，不影响使用）", "INFO");
                        return;
                    }
                    Version cur, lat;
                    // System.Version compares part by part. With a local version of 1.12.2 and a
                    // release of 1.14.0, the minor part 14 > 12 makes the release newer. If either
                    // string fails to parse, the check ends without any message.
                    if (!Version.TryParse(_version, out cur) || !Version.TryParse(latest, out lat)) return;
                    if (lat <= cur)
                    {
                        LogFileOnly("ZeroTier 已是最新（本机 v" + _version + "，官方 v" + latest + "）", "OK");
                        return;
                    }
                    _ztNewVer = latest;
                    Log("ZeroTier 官方已经到 v" + latest + "，本机还是 v" + _version + " —— 右下角「升级 ZeroTier " + latest + "」可以点", "WARN");
                    Ui(() =>
                    {
                        _btnZtUpd.Text = "升级 ZeroTier " + latest;
                        // Sets only visibility; a later CheckUpdate that finds an installer update
                        // hides this button again.
                        _btnZtUpd.Visible = !_appUpdAvail;   // 和「升级安装器」同一位置，有新 exe 时让位
                        _btnZtUpd.BringToFront();
                        _tip.SetToolTip(_btnZtUpd, "官方已发布 v" + latest + "（本机 v" + _version + "）\r\n"
                            + "点一下自动下载安装，先测直连和本机代理哪个快，谁快用谁");
                    });
                }
                catch (Exception ex) { LogFileOnly("ZeroTier 版本检查异常：" + ex.Message, "INFO"); }
            }) { IsBackground = true }.Start();
        }

        // 一键升级 ZeroTier：下载 → 静默装 → 重启服务；整个过程不碰 moon 定义和网络加入
        private void UpgradeZeroTier()
        {
            // UpgradeZeroTier quits at once during another job or upgrade, and also when no newer
            // version was found (empty _ztNewVer).
            if (_running || _upgrading) return;
            // The version is copied before the thread starts so the log, file name and final
            // status all use the same value.
            string ver = _ztNewVer;
            if (ver.Length == 0) return;
            _upgrading = true;
            // Start and check are disabled for the whole upgrade and turned back on only in the
            // finally block, which runs on early returns too.
            Ui(() => { _btnZtUpd.Enabled = false; _btnStart.Enabled = false; _btnCheck.Enabled = false; SetBar(true); });
            new Thread(() =>
            {
                try
                {
                    Log("================ 升级 ZeroTier ================", "INFO");
                    Log("本机 v" + _version + " → 官方 v" + ver + "；安装不会动 moons.d 和已加入的网络", "INFO");
                    string msi = Path.Combine(Path.GetTempPath(), "ZeroTierOne-" + ver + ".msi");
                    if (!DownloadBest(MsiUrl, msi, "ZeroTier " + ver + " 安装包"))
                    { Status("升级失败：安装包没下下来，详见日志", CErr); return; }
                    Status("正在静默安装 ZeroTier " + ver + "（别关窗口）…", CWarn);
                    int code = RunMsi(msi, ver);
                    // msiexec code 3010 means success with a reboot pending, so it is treated like
                    // 0. Any other non-zero code stops the upgrade before the service restart.
                    Log("msiexec 退出码：" + code + (code == 3010 ? "（需要重启系统，但服务一般能先起来）" : ""), code == 0 || code == 3010 ? "OK" : "WARN");
                    if (code != 0 && code != 3010) { Status("升级失败：msiexec 退出码 " + code + MsiCodeText(code) + "，详见日志", CErr); return; }
                    // The short pause lets the installer finish before ProbeInstall reads the new
                    // version and architecture.
                    Thread.Sleep(1500);
                    ProbeInstall();
                    Log("安装后版本：v" + (_version.Length > 0 ? _version : "？") + "    " + (_arch.Length > 0 ? _arch : ""), "OK");
                    // After the restart, the probe runs again and DetectEnvironment(true)
                    // refreshes the status the window shows.
                    RestartService();
                    Thread.Sleep(1500);
                    ProbeInstall();
                    DetectEnvironment(true);
                    // Clearing the stored version means the button cannot start the same upgrade
                    // again. Failed paths skip this line, so the button stays visible for a retry.
                    _ztNewVer = "";
                    Ui(() => { _btnZtUpd.Visible = false; _btnZtUpd.Enabled = true; });
                    Status("ZeroTier 已升级到 v" + (_version.Length > 0 ? _version : ver), COk);
                    Log("升级结束。moon 和网络都还在，想确认就点「连接检查」", "OK");
                }
                catch (Exception ex) { Log("升级失败：" + ex.Message, "ERR"); Status("升级失败，详见日志", CErr); }
                finally { _upgrading = false; Ui(() => { SetBar(false); _btnZtUpd.Enabled = true; _btnStart.Enabled = true; _btnCheck.Enabled = true; }); }
            }) { IsBackground = true }.Start();
        }

        // 默认版本源地址
        private static string DefaultVersionUrl()
        {
            // Decodes a Base64 constant as UTF-8 text. If decoding throws, it returns an empty
            // string.
            try { return Encoding.UTF8.GetString(Convert.FromBase64String("aHR0cHM6Ly9yYXcuZ2l0aHVidXNlcmNvbnRlbnQuY29tL1ppdENhdmUtU2t5L2RvY3MvbWFpbi9sYXRlc3QudHh0")); }
            catch { return ""; }
        }

        // 只保留文件名：去掉查询串 / 锚点，再去掉斜杠之前的全部
        private static string UrlFileName(string u)
        {
            try
            {
                // Example: ".../dl/latest.txt?x=1#a" becomes ".../dl/latest.txt" and then
                // "latest.txt". Both forward and back slashes count as separators.
                if (string.IsNullOrEmpty(u)) return "";
                int cut = u.IndexOfAny(new[] { '?', '#' });
                if (cut >= 0) u = u.Substring(0, cut);
                int slash = u.LastIndexOfAny(new[] { '/', '\\' });
                string n = slash >= 0 ? u.Substring(slash + 1) : u;
                // If the path ends with a slash and the name is empty, the whole trimmed string is
                // returned instead.
                return n.Length > 0 ? n : u;
            }
            catch { return u; }
        }

        // 后台检查更新（不出声）：先认 latest.txt，失败再顺着地址池找
        private void CheckUpdate()
        {
            // Produces no output unless an update is found or the version text is badly formed.
            // Ordinary failures go only to the log file.
            new Thread(() =>
            {
                try
                {
                    string body = null;
                    string srcName = "";
                    // 1) 程序目录下的 latest.txt
                    try
                    {
                        // A latest.txt beside the exe takes priority over every network source.
                        string vf = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "latest.txt");
                        if (File.Exists(vf)) { body = File.ReadAllText(vf); srcName = "程序目录 latest.txt"; }
                    }
                    catch { }
                    // 2) 公网版本源顺着地址池试
                    if (string.IsNullOrEmpty(body))
                    {
                        // The first address that answers without an exception ends the loop.
                        foreach (string u in _versionUrls)
                        {
                            try
                            {
                                using (HttpWebResponse resp = (HttpWebResponse)MakeReq(u, null, 5000).GetResponse())
                                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                                    body = sr.ReadToEnd();
                                // Only the file name goes into the log, not the full address.
                                srcName = UrlFileName(u);
                                break;
                            }
                            catch { }
                        }
                    }
                    if (string.IsNullOrEmpty(body))
                    {
                        LogFileOnly("版本检查：取不到版本信息（不影响使用）", "INFO");
                        return;
                    }
                    // The first line is the version and the second is the download URL. Carriage
                    // returns are removed so both CRLF and LF files work.
                    string[] lines = body.Replace("\r", "").Split('\n');
                    string remote = lines.Length > 0 ? lines[0].Trim() : "";
                    string url = lines.Length > 1 ? lines[1].Trim() : "";
                    if (remote.Length == 0) { Log("版本检查：版本文件格式不对", "WARN"); return; }
                    Version cur, rem;
                    // Version reads "3.55" as major 3, minor 55. A remote "3.6" has minor 6, so it
                    // counts as older, while "3.60" counts as newer.
                    if (!Version.TryParse(AppVersion, out cur) || !Version.TryParse(remote, out rem))
                    { Log("版本检查：版本号解析失败（" + remote + "）", "WARN"); return; }
                    if (rem <= cur) { LogFileOnly("版本检查：已是最新（本机 v" + AppVersion + "，线上 v" + remote + "）", "OK"); return; }
                    Log("发现新版本 v" + remote + "（本机 v" + AppVersion + "）来源：" + srcName, "WARN");
                    // Set before the Ui call so that any later ZeroTier check keeps its button
                    // hidden.
                    _appUpdAvail = true;
                    Ui(() =>
                    {
                        _updLink.Text = "升级安装器 v" + remote;
                        _updLink.Tag = url;
                        _updLink.Visible = true;
                        _updLink.BringToFront();
                        _btnZtUpd.Visible = false;            // 让位
                    });
                }
                catch (Exception ex) { Log("版本检查异常：" + ex.Message, "INFO"); }
            }) { IsBackground = true }.Start();
        }

        // 用户点：下载新 exe 到程序目录 → 启动新进程并让它清理旧文件
        private void DoUpdate()
        {
            // With no URL, DoUpdate stops before disabling any control. Every failure later on
            // turns the same controls back on.
            string url = _updLink != null ? _updLink.Tag as string : null;
            if (string.IsNullOrEmpty(url)) { Log("版本文件里没给下载地址，没法自动升级 —— 请手动换新 exe", "WARN"); Status("没拿到升级地址，请手动替换 exe", CWarn); return; }
            _updLink.Enabled = false;
            Ui(() => { _btnStart.Enabled = false; _btnCheck.Enabled = false; SetBar(true); });
            Log("================ 升级 ================", "INFO");
            Log("升级包地址：" + url, "INFO");
            new Thread(() =>
            {
                try
                {
                    // The default name is used unless the URL path ends in a file name with .exe,
                    // compared without regard to case.
                    string fname = "ZeroTier-Moon一键安装-新版.exe";
                    try
                    {
                        // new Uri throws on a relative or malformed URL, and the catch then keeps
                        // the default name.
                        string n = Path.GetFileName(new Uri(url).AbsolutePath);
                        if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) fname = n;
                    }
                    catch { }
                    string dir = Path.GetDirectoryName(Application.ExecutablePath);
                    string dst = Path.Combine(dir, fname);
                    if (!DownloadBest(url, dst, "新版本"))
                    { Status("升级包下载失败，详见日志", CErr); Ui(() => { _updLink.Enabled = true; _btnStart.Enabled = true; _btnCheck.Enabled = true; SetBar(false); }); return; }
                    Log("升级包已下载：" + dst, "OK");
                    // CarryPackageTo receives the downloaded exe right after the download, before
                    // the new process starts.
                    CarryPackageTo(dst);
                    Status("新版本已就位，正在启动新程序…", COk);
                    // The old path is recorded and passed as --cleanup "<old exe path>" so the new
                    // process can remove the old exe. If the start fails, the exception is thrown
                    // again so the outer handler turns the controls back on.
                    try { RememberCleanup(Application.ExecutablePath); Process.Start(dst, "--cleanup \"" + Application.ExecutablePath + "\""); }
                    catch (Exception ex) { Log("启动新版本失败：" + ex.Message, "ERR"); throw; }
                    // The short delay gives the new process time to start before this window
                    // closes.
                    Thread.Sleep(600);
                    Ui(() => Close());
                }
                catch (Exception ex) { Log("升级失败：" + ex.Message, "ERR"); Status("升级失败，详见日志", CErr); Ui(() => { _updLink.Enabled = true; _btnStart.Enabled = true; _btnCheck.Enabled = true; SetBar(false); }); }
            }) { IsBackground = true }.Start();
        }

        // 是否有 moon 文件需要保留
        private bool MoonPersistent { get { return _moonFile.Length > 0; } }

        /// <summary>
        /// Turns ServiceControllerStatus names (the string form of the service state) into the
        /// Chinese labels shown on screen.
        /// </summary>
        private static string SvcText(string s)
        {
            switch (s)
            {
                case "Running": return "运行中";
                case "Stopped": return "已停止";
                case "StartPending": return "启动中";
                case "StopPending": return "停止中";
                case "Paused": return "已暂停";
                // Names not listed are shown unchanged, and null or empty shows as unknown.
                default: return string.IsNullOrEmpty(s) ? "未知" : s;
            }
        }
    }
}
