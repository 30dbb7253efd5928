/*
 * Runs one full check-and-repair pass for the network client on a background thread. It probes the
 * install and installs the client when the install is unusable. It then makes sure the data and
 * moons.d folders exist, compares the live network list and loaded moon with the configured ones,
 * and adds only what is missing. Shared fields such as _installDir, _cliDir, _netId, _liveNets and
 * _pendNets carry state between the steps, and every step reports through Log and Status. The
 * static finders locate the CLI and install folders, and JoinNetwork relies on WaitNetworkOk,
 * which polls the JSON network list, to decide success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalsaNix
{
    public partial class MainForm : Form
    {
        void StartCheck()
        {
            // Returns at once while a pass or check is underway, so repeated clicks never start a
            // second worker.
            if (_running || _checking) return;
            ReadParamsFromUi(false);
            // Both flags are set on the calling thread before the Ui callback and the thread
            // start, so the guard above already holds for the next call.
            _running = true; _checking = true;
            Ui(() =>
            {
                if (!_logBox.IsDisposed)
                {
                    // A line break is added only when earlier text exists, so the first run does
                    // not begin with an empty line.
                    if (_logBox.TextLength > 0) _logBox.AppendText("\r\n");
                    _anchorChar = _logBox.TextLength;   // 锚点：最后一次完整日志的末尾位置
                }
                else _anchorChar = 0;
                _homeShown = false;
                _logDirty = true;
                _btnCheck.Enabled = false; _btnCheck.Text = "检查中…";
                _btnStart.Enabled = false; _btnInstall.Enabled = false;
                SetBar(true);
                Status("正在检查连接…", CWarn);
            });
            // As a background thread, the worker does not keep the process alive when the form
            // closes.
            new Thread(CheckWork) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Any exception in the steps lands in the catch block. The finally block always re-enables
        /// the buttons and refreshes the environment line, even after the early return when
        /// installation fails.
        /// </summary>
        void Work()
        {
            try
            {
                Step("① 看进程、找安装目录、认位数");
                // The log lines below only report state held in fields such as _procState,
                // _svcState, _installDir, _arch, _usable and _version right after ProbeInstall.
                ProbeInstall();
                Log("节点进程：" + _procState + "    服务 " + ServiceName + "：" + SvcText(_svcState), _procState == "运行中" ? "OK" : "WARN");
                Log("安装目录：" + (_installDir == null ? "未找到" : _installDir), _installDir == null ? "WARN" : "OK");
                // _arch, _version and _residueNote use an empty string for unknown, so a length
                // check decides whether each line is shown.
                if (_arch.Length > 0) Log("主程序位数：" + _arch + "（读 PE 头得出，不是看目录名猜的）", "OK");
                else Log("暂时读不出主程序位数（可能还没装好）", "WARN");
                Log("安装判定：" + (_usable ? "可用" : "未安装 / 不可用"), _usable ? "OK" : "WARN");
                if (_version.Length > 0) Log("ZeroTier 版本：v" + _version + "（zerotier-cli info 探测通过）", "OK");
                if (_residueNote.Length > 0) Log("注意：" + _residueNote, "WARN");

                // After a successful install, both folders are looked up again and ProbeInstall
                // runs a second time, so later steps see the new install. A failed install returns
                // early, and the finally block still restores the buttons.
                if (!_usable)
                {
                    Step("② ZeroTier 没装好 —— 直接下载安装（其它不动）");
                    if (!InstallZeroTier()) { Status("ZeroTier 自动安装失败，请手动安装后重试", CErr); return; }
                    _installDir = FindInstallDir(); _cliDir = FindCliDir(); _installRequested = false;
                    ProbeInstall();
                    Log("安装完成，安装目录：" + _installDir + (_arch.Length > 0 ? "（" + _arch + "）" : ""), "OK");
                }
                else Log("② ZeroTier 已装好 —— 不重装，继续往下查网络和 moon", "OK");

                Step("定位数据目录");
                // The data folder is fixed under the common application data folder, independent
                // of where the program is installed.
                _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"ZeroTier\One");
                Log("数据目录：" + _dataDir, "INFO");
                // A missing data folder aborts the pass through the catch block. The message's
                // first line becomes the status, and the whole message, joined onto one line, goes
                // to the log.
                if (!Directory.Exists(_dataDir)) throw new Exception("数据目录不存在：" + _dataDir + "\r\n请先启动一次 ZeroTier 客户端再重试。");
                var moonDir = Path.Combine(_dataDir, "moons.d");
                // moons.d is created ahead of time so the moon step has a folder to write into.
                if (!Directory.Exists(moonDir)) { Directory.CreateDirectory(moonDir); Log("已创建目录：" + moonDir, "OK"); }
                else Log("目录已存在：" + moonDir, "INFO");

                Step("③ 看现在连的网络对不对");
                // The plain-text listing is used only for a substring search for the network ID; a
                // null result counts as not joined.
                var list = RunCli("listnetworks", 15000);
                // 参数栏没填网络 ID = 不碰网络（只补 moon／服务）；不再拿默认 ID 当参照
                var noNet = _netId.Length != 16;
                bool netOk;
                // In this mode netOk only means the machine already belongs to at least one
                // network, according to _liveNets, which this method does not refresh.
                if (noNet) { netOk = _liveNets.Count > 0; _netJoined = netOk; Log("参数栏没填网络 ID —— 这次不改网络（本机现在在 " + _liveNets.Count + " 个网络里），只补 moon / 服务", "INFO"); }
                else
                {
                    netOk = list != null && list.IndexOf(_netId) >= 0;
                    if (netOk)
                    {
                        // OwnIpv4 reads the address from the same listing; an empty result is
                        // logged as not yet assigned rather than as a failure.
                        _netJoined = true; string ipNow = OwnIpv4(list); _ownIp = ipNow;
                        Log("已经在我们这个网络 " + _netId + " 里" + (ipNow.Length > 0 ? "，本机 IP " + ipNow : "，但还没分到 IP") + " —— 网号对，入网这步跳过", "OK");
                    }
                    else { _netJoined = false; Log("现在没有加入网络 " + _netId + " —— 只补入网这一步，ZeroTier 本身不重装", "WARN"); }
                }

                Step("④ 看 moon：内存里加载了没、moons.d 里文件在不在");
                _moonFile = AnyMoonFile();
                List<string> ids = MoonIds(RunCli("listmoons", 12000));
                // Only the first loaded moon ID is kept. The repair is skipped only when a moon is
                // both loaded in memory and present as a file in moons.d.
                bool moonLive = ids.Count > 0;
                if (moonLive) { _moonId = ids[0]; _moonShort = ShortId(_moonId); }
                Log("moon：" + (moonLive ? "内存里已加载（" + _moonId + "）" : "内存里没有") + "；moons.d 里" + (_moonFile.Length > 0 ? "有文件（" + Path.GetFileName(_moonFile) + "）" : "没文件"), (moonLive && _moonFile.Length > 0) ? "OK" : "WARN");
                if (moonLive && _moonFile.Length > 0) Log("moon 两项都在（跑着 + 有文件）—— 这步跳过", "OK");
                else
                {
                    // A service that is not Running is restarted first, followed by a 1.2 second
                    // pause; its state is read again so that InstallMoon's gate sees it running.
                    if (_svcState != "Running") { Log("服务没在跑，先把服务起来", "INFO"); RestartService(); Thread.Sleep(1200); _svcState = ServiceState(); }
                    moonLive = InstallMoon();
                    if (moonLive) Log("moon 文件放进去了，重启也还在", "OK");
                }

                Step("⑤ 网络：" + (noNet ? "没填网络 ID，这步跳过" : (netOk ? "已经在网里，跳过" : "加入 " + _netId + "（只做这一步）")));
                // joined starts as netOk, so with no ID it reflects existing membership. Only the
                // not-joined case calls JoinNetwork.
                bool joined = netOk;
                if (noNet) Log("没填网络 ID，网络这步不动；本机现有 " + _liveNets.Count + " 个网络保持原样", "OK");
                else if (!netOk) joined = JoinNetwork();
                else Log("本机已在网络 " + _netId + " 里，无需重复加入", "OK");
                if (joined) _netState = "已加入";
                // After success the moon file is looked up again, because InstallMoon may have
                // just written it; the loaded flag and state text are then refreshed.
                if (moonLive) { _moonFile = AnyMoonFile(); _moonLoaded = true; _moonState = MoonStateText(); }

                Log("================ 结束 ================", "INFO");
                // The first matching case sets the status: no ID, both done, moon only, network
                // only, then neither. Only the no-ID-with-moon case and the both-done case use the
                // OK colour.
                if (noNet) Status("完成：moon " + (moonLive ? "已加入" : "没加成") + "；网络没动（参数栏没填 ID）", moonLive ? COk : CWarn);
                else if (joined && moonLive) Status("完成：moon " + _moonShort + " 已加入，网络 " + _netId + " 已就位", COk);
                else if (moonLive) Status("moon 已加入；网络还没完全就绪（详见日志）", CWarn);
                else if (joined) Status("已入网；moon 没加成功（详见日志），打洞会不稳", CWarn);
                else Status("未全部成功，详见日志", CWarn);
            }
            catch (Exception ex)
            {
                Log("失败：" + ex.Message.Replace("\r\n", " "), "ERR");
                // Splitting on newline keeps only the first line of a multi-line message, such as
                // the missing data folder one.
                Status("失败：" + ex.Message.Split('\n')[0], CErr);
            }
            finally
            {
                _running = false; _installRequested = false;
                // hasData is computed on the worker before marshalling; it enables the open-folder
                // button only when the data folder exists.
                bool hasData = _dataDir != null && Directory.Exists(_dataDir);
                Ui(() =>
                {
                    SetBar(false);
                    _btnStart.Enabled = true;
                    _btnStart.Text = StartButtonText();
                    _btnInstall.Enabled = true; _btnOpen.Enabled = hasData; _btnCheck.Enabled = true;
                    // The IsDisposed check keeps the scroll from touching a log box that has
                    // already been disposed.
                    if (!_logBox.IsDisposed) ScrollLogToChar(_segChar);
                });
                DetectEnvironment(false);   // 刷新 ① 环境状态行
            }
        }

        /// <summary>
        /// Accepts exactly 16 hex digits in either case; null, empty or any other length fails. For
        /// example, "0123456789abcdef" passes, while the same text with a seventeenth digit fails.
        /// </summary>
        static bool IsNetId(string id)
        {
            return id != null && Regex.IsMatch(id, "^[0-9a-fA-F]{16}$");
        }

        /// <summary>
        /// The return value comes only from WaitNetworkOk for the configured ID; joins of pending
        /// IDs never change it.
        /// </summary>
        bool JoinNetwork()
        {
            // Either known folder is enough to go on.
            if (_cliDir == null && _installDir == null) { Log("找不到 zerotier-cli，跳过入网", "ERR"); return false; }
            if (!IsNetId(_netId)) { Log("网络 ID 格式不对，跳过入网", "ERR"); return false; }
            // join 只发加入请求、不保证已成；成没成以 listnetworks 终态为准
            var pre = RunCli("-j listnetworks", 12000);
            // When the ID already appears, no join is sent and the pending list below is not
            // processed; only the address wait runs.
            if (pre != null && pre.IndexOf(_netId) >= 0)
            {
                Log("该网络已经在节点上，无需重复加入", "INFO");
                return WaitNetworkOk(true);
            }
            // 多网络语义：本机已有别的网络时，按"保留原有网络"选项决定（默认 保留）
            bool keep = _chkKeep == null || !_chkKeep.Visible || _chkKeep.Checked;
            var existing = LiveNets(RunCli("listnetworks", 12000));
            if (existing.Count > 0)
            {
                if (keep)
                {
                    // Each entry's first field serves as the network ID, as the leave command
                    // below shows.
                    string ids = ""; foreach (var e in existing) ids += (ids.Length > 0 ? "、" : "") + e[0];
                    Log("本机原来在 " + ids + "，保留不动，下面再加一个 " + _netId + "（几个一起用）", "INFO");
                }
                else
                {
                    // The comparison ignores case, so the configured network itself is never left;
                    // the output of leave is not checked.
                    foreach (var e in existing)
                        if (!string.Equals(e[0], _netId, StringComparison.OrdinalIgnoreCase)) { Log("按你的选择只留新网络，退出原来的 " + e[0], "INFO"); RunCli("leave " + e[0], 15000); }
                }
            }
            Log("执行：zerotier-cli join " + _netId, "INFO");
            var outp = RunCli("join " + _netId, 25000);
            // The reply is flattened to one line. Any "OK" in it, in any case, marks the log line
            // as OK, but success is still judged by WaitNetworkOk.
            if (outp != null) { var a = outp.Replace("\r", " ").Replace("\n", " ").Trim(); Log("join 返回：" + a, a.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0 ? "OK" : "WARN"); }
            else Log("join 命令无输出", "WARN");
            var ok = WaitNetworkOk(false);
            if (_pendNets.Count > 0)
            {
                var done = new List<string>();
                // The loop walks a copy, so the later removals cannot disturb it. done collects
                // IDs that equal the main ID, are already present, or whose join returned OK.
                var copy = _pendNets.GetRange(0, _pendNets.Count);
                for (int i = 0; i < copy.Count; i++)
                {
                    var id = copy[i];
                    if (string.Equals(id, _netId, StringComparison.OrdinalIgnoreCase)) { done.Add(id); continue; }
                    // A malformed ID is skipped but stays in the pending list.
                    if (!IsNetId(id)) { Log("网络 ID " + id + " 格式不对，跳过", "WARN"); continue; }
                    var pre2 = RunCli("-j listnetworks", 12000);
                    if (pre2 != null && pre2.IndexOf(id) >= 0) { Log("网络 " + id + " 已经在节点上，不用重复 join", "INFO"); done.Add(id); continue; }
                    Log("执行：zerotier-cli join " + id + "（「已添加」里的第 " + (i + 1) + " 个）", "INFO");
                    var o2 = RunCli("join " + id, 25000);
                    var shown = o2 == null ? "" : o2.Replace("\r", " ").Replace("\n", " ").Trim();
                    bool okd = shown.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0;
                    Log("join " + id + " 返回：" + (shown.Length > 0 ? shown : "（无输出）"), okd ? "OK" : "WARN");
                    if (okd) done.Add(id);
                }
                // 逐个成功才从"已添加"移出，失败的留着
                Ui(delegate { for (int k = 0; k < done.Count; k++) _pendNets.Remove(done[k]); });
                // SaveParams is called only when at least one ID has left the pending list.
                if (done.Count > 0) { SaveParams(); Log("已加入 " + done.Count + " 个「已添加」的网络，待加入列表剩 " + _pendNets.Count + " 个", "OK"); }
            }
            return ok;
        }

        bool WaitNetworkOk(bool alreadyWasThere)
        {
            // Polls up to 8 times, 2 seconds apart, so it gives up after about 16 seconds plus CLI
            // time. Success needs the ID in the JSON listing and a non-empty assignedAddresses
            // array.
            for (int i = 0; i < 8; i++)
            {
                var l = RunCli("-j listnetworks", 12000);
                if (!string.IsNullOrEmpty(l) && l.IndexOf(_netId) >= 0)
                {
                    // The check reads the assignedAddresses of the entry that holds the ID: the
                    // CLI lists an entry's keys alphabetically, so it stands before the entry's id.
                    int at = l.IndexOf(_netId), idx = l.LastIndexOf("assignedAddresses", at);
                    string seg = idx >= 0 ? l.Substring(idx, at - idx) : "";
                    bool empty = Regex.IsMatch(seg, @"assignedAddresses""\s*:\s*\[\s*\]");
                    if (idx >= 0 && !empty) { string a = ""; var m = Regex.Match(seg, @"""([0-9]{1,3}(\.[0-9]{1,3}){3}/[0-9]+)"""); if (m.Success) a = m.Groups[1].Value; Log("网络已就绪，已分配地址：" + (a.Length > 0 ? a : "（见 listnetworks）"), "OK"); return true; }
                    // The i == 3 test logs the interim message once, on the fourth poll.
                    if (i == 3) Log("已在网络列表中，但还没拿到 IP（私有网络需在控制器端授权本节点）", "WARN");
                } else if (i == 3) Log("等待网络出现在 listnetworks…", "INFO");
                Thread.Sleep(2000);
            }
            Log(alreadyWasThere ? "网络已在节点上，但暂未分配 IP —— 私有网络请在控制器端授权" : "join 已提交，但暂未拿到 IP —— 私有网络请在控制器端授权", "WARN");
            return false;
        }

        /// <summary>
        /// Candidates are checked in a fixed order: the 32-bit Program Files, Program Files, the
        /// service executable's folder, then the data folder. The first folder holding the CLI as a
        /// .bat or .exe wins; otherwise the result is null.
        /// </summary>
        static string FindCliDir()
        {
            var dirs = new List<string>();
            string pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (!string.IsNullOrEmpty(pf86)) dirs.Add(Path.Combine(pf86, @"ZeroTier\One"));
            if (!string.IsNullOrEmpty(pf)) dirs.Add(Path.Combine(pf, @"ZeroTier\One"));
            try
            {
                var img = ServiceImagePath();
                // Errors while reading the service path are swallowed so the remaining candidates
                // are still tried.
                if (!string.IsNullOrEmpty(img)) { var exe = StripQuotes(img); if (!string.IsNullOrEmpty(exe)) dirs.Add(Path.GetDirectoryName(exe)); }
            }
            catch { }
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"ZeroTier\One"));
            foreach (var d in dirs)
                if (!string.IsNullOrEmpty(d) && (File.Exists(Path.Combine(d, "zerotier-cli.bat")) || File.Exists(Path.Combine(d, "zerotier-cli.exe")))) return d;
            return null;
        }

        // 跑一次 zerotier-cli（先找 CLI 目录，再找安装目录；.bat 优先）。
        // 标准输出和错误输出一起返回；没有 CLI、起不来或超时（超时会结束进程）都返回 null
        string RunCli(string args, int timeoutMs)
        {
            string cli = null;
            foreach (var d in new[] { _cliDir, _installDir })
            {
                if (string.IsNullOrEmpty(d)) continue;
                if (File.Exists(Path.Combine(d, "zerotier-cli.bat"))) { cli = Path.Combine(d, "zerotier-cli.bat"); break; }
                if (File.Exists(Path.Combine(d, "zerotier-cli.exe"))) { cli = Path.Combine(d, "zerotier-cli.exe"); break; }
            }
            if (cli == null) return null;
            try
            {
                var psi = new ProcessStartInfo(cli, args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (var p = Process.Start(psi))
                {
                    // 两路输出同时读，免得一边写满了管道把 CLI 卡住
                    var o = p.StandardOutput.ReadToEndAsync();
                    var e = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return null; }
                    if (!o.Wait(3000) || !e.Wait(3000)) return null;
                    return o.Result + e.Result;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Collects candidates from the service ImagePath, running node processes, uninstall
        /// entries and Program Files. It then picks in three passes: a folder with a node
        /// executable, then one with the CLI, then any folder that exists.
        /// </summary>
        static string FindInstallDir()
        {
            var dirs = new List<string>();
            // 服务登记的 ImagePath
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName))
                {
                    if (key != null)
                    {
                        var v = key.GetValue("ImagePath");
                        if (v != null)
                        {
                            string exe = v.ToString().Trim();
                            // A quoted value keeps the text between the quotes; otherwise the text
                            // up to the first space is kept. For example, "C:\A B\n.exe" -x gives
                            // C:\A B\n.exe, while C:\n.exe -x gives C:\n.exe.
                            if (exe.StartsWith("\"")) { int q = exe.IndexOf('"', 1); if (q > 1) exe = exe.Substring(1, q - 1); }
                            else { int sp = exe.IndexOf(' '); if (sp > 0) exe = exe.Substring(0, sp); }
                            // Environment variables are expanded only after the quotes or
                            // arguments are removed, and only an existing file adds its folder.
                            exe = Environment.ExpandEnvironmentVariables(exe);
                            if (exe.Length > 0 && File.Exists(exe)) { var d = Path.GetDirectoryName(exe); if (!string.IsNullOrEmpty(d)) dirs.Add(d); }
                        }
                    }
                }
            }
            catch { }
            // 正在跑的节点进程
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    string name = "";
                    // Each process is disposed whether or not it matches, and an error reading its
                    // name just leaves the name empty so the process is skipped.
                    try { name = p.ProcessName.ToLower(); } catch { }
                    if (name != "zerotier-one" && name != "zerotier-one_x64") { try { p.Dispose(); } catch { } continue; }
                    try
                    {
                        // MainModule can throw for processes without access rights or of a
                        // different bitness; the catch simply moves on.
                        var file = p.MainModule.FileName;
                        if (!string.IsNullOrEmpty(file) && File.Exists(file)) { var d = Path.GetDirectoryName(file); if (!string.IsNullOrEmpty(d) && !dirs.Contains(d)) dirs.Add(d); }
                    }
                    catch { }
                    try { p.Dispose(); } catch { }
                }
            }
            catch { }
            // 卸载信息里登记的安装位置
            try
            {
                // Both the native and the WOW6432Node uninstall keys are scanned. Any entry whose
                // display name contains the client's name adds its InstallLocation, with the
                // trailing backslash removed.
                foreach (var path in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                {
                    using (var root = Registry.LocalMachine.OpenSubKey(path))
                    {
                        if (root == null) continue;
                        foreach (var sub in root.GetSubKeyNames())
                        {
                            using (var k = root.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                var dn = k.GetValue("DisplayName");
                                if (dn == null || dn.ToString().IndexOf("ZeroTier", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                var loc = k.GetValue("InstallLocation");
                                if (loc != null) { var d = loc.ToString().Trim().TrimEnd('\\'); if (d.Length > 0 && !dirs.Contains(d)) dirs.Add(d); }
                            }
                        }
                    }
                }
            }
            catch { }
            // Program Files paths are added last without a duplicate check, because the first
            // match in the passes below ends the search.
            string pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pfEnv = Environment.GetEnvironmentVariable("ProgramFiles");
            if (!string.IsNullOrEmpty(pf86)) dirs.Add(Path.Combine(pf86, @"ZeroTier\One"));
            if (!string.IsNullOrEmpty(pf)) dirs.Add(Path.Combine(pf, @"ZeroTier\One"));
            if (!string.IsNullOrEmpty(pfEnv)) dirs.Add(Path.Combine(pfEnv, @"ZeroTier\One"));
            var exes = new[] { "zerotier-one.exe", "zerotier-one_x64.exe", "zerotier-one_arm64.exe" };
            foreach (var d in dirs)
                foreach (var e in exes)
                    if (File.Exists(Path.Combine(d, e))) return d;
            foreach (var d in dirs)
                if (Directory.Exists(d) && (File.Exists(Path.Combine(d, "zerotier-cli.exe")) || File.Exists(Path.Combine(d, "zerotier-cli.bat")))) return d;
            // This last pass returns any existing folder even when it holds no executable, so a
            // non-null result does not prove an install.
            foreach (var d in dirs)
                if (Directory.Exists(d)) return d;
            return null;
        }

        static bool ServiceExists()
        {
            try
            {
                // The service name is matched ignoring case, and any enumeration error counts as
                // not present.
                foreach (var sc in ServiceController.GetServices())
                    if (string.Equals(sc.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        static string ServiceState()
        {
            try
            {
                // Refresh runs before Status is read. Any error, including a missing service,
                // yields the not-installed text instead of an exception.
                using (var sc = new ServiceController(ServiceName))
                {
                    sc.Refresh();
                    return sc.Status.ToString();
                }
            }
            catch { return "未安装"; }
        }

        string CliVersion()
        {
            var info = RunCli("info", 12000);
            if (string.IsNullOrEmpty(info)) return "";
            // Returns the first whitespace-separated token made only of digits and dots with at
            // least one dot. For example, "200 info abc123 1.2.3 ONLINE" gives 1.2.3, while
            // 1.2.3-beta fails because of the dash.
            var words = info.Replace("\r", " ").Replace("\n", " ").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var w in words)
            {
                int dots = 0; bool digits = true;
                foreach (var ch in w)
                {
                    if (ch == '.') dots++;
                    else if (ch < '0' || ch > '9') { digits = false; break; }
                }
                if (digits && dots >= 1) return w;
            }
            return "";
        }
    }
}
