/*
 * Works out whether the virtual-network client and its service are usable, places relay (moon)
 * files into the data directory's moons.d folder, and reads joined networks and addresses back
 * from the CLI's text output. DetectEnvironment runs on a background thread: ProbeInstall fills
 * the install fields, then MoonIds, FillMoonAll and LiveNets parse listmoons and listnetworks
 * output. The results go to the UI thread through Ui, which sets the buttons and the status line.
 * InstallMoon and InstallMoonMany write the files, restart the service and poll listmoons until
 * the relays appear. StartWork locks the UI and hands off to Work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalsaNix
{
    // MainForm — 主窗体。业务逻辑（检测/安装/加入）在这里
    public partial class MainForm : Form
    {
        // listmoons 输出里的全部 moon id，统一成 16 位小写、去重
        private static List<string> MoonIds(string list)
        {
            // Collects every id value from the listmoons text; null or empty input gives an empty
            // list rather than null, so callers can test Count directly.
            var ids = new List<string>();
            if (string.IsNullOrEmpty(list)) return ids;
            // The pattern only accepts an "id" key whose value is 10 to 16 hex digits followed by
            // a closing quote, so other fields and longer hex values are not taken.
            foreach (Match m in Regex.Matches(list, "\"id\"\\s*:\\s*\"([0-9a-fA-F]{10,16})\""))
            {
                string id = m.Groups[1].Value.ToLower();
                if (id.Length > 16) id = id.Substring(id.Length - 16);
                // Lower-cases and left-pads with zeros to 16 characters, e.g. the 10-digit
                // "abcdef0123" becomes "000000abcdef0123"; the same relay printed with and without
                // leading zeros then counts once in the Contains check.
                id = id.PadLeft(16, '0');
                if (!ids.Contains(id)) ids.Add(id);
            }
            return ids;
        }

        // 取 id 的后 10 位（节点地址那一段）
        private static string ShortId(string id)
        {
            // Null maps to an empty string, and ids of 10 characters or fewer come back unchanged.
            if (id == null) return "";
            if (id.Length <= 10) return id;
            // Keeps the last 10 characters, e.g. "000000abcdef0123" gives "abcdef0123", which is
            // the form MoonEndpointOf searches for.
            return id.Substring(id.Length - 10);
        }

        // 把 listmoons 里每台 moon 都列进 _moonAll：{id16, endpoint}
        private void FillMoonAll()
        {
            // The list is cleared first, so a swallowed exception leaves _moonAll empty rather
            // than stale; each entry is {16-char id, endpoint or empty string}.
            _moonAll.Clear();
            try
            {
                string list = RunCli("listmoons", 12000);
                var ids = MoonIds(list);
                foreach (string id in ids)
                    _moonAll.Add(new[] { id, MoonEndpointOf(list, id) });
            }
            catch { }
        }

        // 在 listmoons 里找到这台 moon 的那一段，取它的连接地址（IPv4/端口 或 [IPv6]/端口）
        private static string MoonEndpointOf(string list, string id)
        {
            try
            {
                if (string.IsNullOrEmpty(list) || string.IsNullOrEmpty(id)) return "";
                // Searches for the 10-character short id, not the padded one, because the padding
                // zeros may not appear in the raw text.
                string key = ShortId(id);
                // A match right after a quote is preferred so the id value itself is found; the
                // bare search on the next line is the fallback.
                int start = list.IndexOf("\"" + key, StringComparison.OrdinalIgnoreCase);
                if (start < 0) start = list.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                if (start < 0) return "";
                // The block runs from the id to the next "id" key after it, or to the end of the
                // text, so the following relay's addresses are not read; anything printed before
                // the id is outside the block.
                int next = list.IndexOf("\"id\"", start + key.Length, StringComparison.OrdinalIgnoreCase);
                int end = next > start ? next : list.Length;
                string block = list.Substring(start, end - start);
                // IPv4 is tried first: four dotted groups of one to three digits, a slash and a
                // port, returned as found; only when none matches is a bracketed IPv6 form rebuilt
                // as "[addr]/port".
                var v4 = Regex.Match(block, "([0-9]{1,3}(?:\\.[0-9]{1,3}){3}/[0-9]{1,5})");
                if (v4.Success) return v4.Groups[1].Value;
                var v6 = Regex.Match(block, "\\[([0-9a-fA-F:]+)\\]/([0-9]{1,5})");
                if (v6.Success) return "[" + v6.Groups[1].Value + "]/" + v6.Groups[2].Value;
            }
            catch { }
            // An empty result covers a missing id, no matching address form and any exception.
            return "";
        }

        private string MoonStateText()
        {
            // The order of checks matters. An unusable client wins. Next comes a multi-relay
            // summary listing every padded id in _moonAll. Then the four loaded/persistent
            // combinations. Last, a known but unloaded id is shown in short form.
            if (!_usable) return "未知（ZeroTier 不可用）";
            if (_moonAll.Count > 1)
            {
                var sb = new StringBuilder();
                // The persistence note is appended only when MoonPersistent is set; with two or more
                // relays the single-relay texts below are never reached.
                sb.Append("已加入 " + _moonAll.Count + " 个 moon" + (MoonPersistent ? "（都有文件，重启也在）" : ""));
                for (int i = 0; i < _moonAll.Count; i++)
                    sb.Append(i == 0 ? "：" : "、").Append(_moonAll[i][0]);
                return sb.ToString();
            }
            if (_moonLoaded && MoonPersistent) return "已加入（持久，重启也在）";
            if (_moonLoaded && !MoonPersistent) return "已加入（临时·重启服务会丢）";
            if (!_moonLoaded && MoonPersistent) return "有文件但没加载（重启服务）";
            if (_moonId.Length > 0) return "未加入（" + ShortId(_moonId) + "）";
            return "未加入（没放 moon 文件）";
        }

        // 按官方布局把 moon 放进 moons.d\{id}.moon，再重启服务让它加载
        private bool InstallMoon()
        {
            // Returns false without touching disk when the gate check fails or the data directory
            // is unknown.
            if (!MoonGateOk("装 moon")) return false;
            if (string.IsNullOrEmpty(_dataDir))
            {
                Log("找不到 ZeroTier 数据目录，没法放 moon", "ERR");
                return false;
            }
            string moonsDir = Path.Combine(_dataDir, "moons.d");
            try
            {
                // A failure to create moons.d is logged but not returned on; the later write into
                // that folder then fails and returns false.
                if (!Directory.Exists(moonsDir)) Directory.CreateDirectory(moonsDir);
            }
            catch (Exception ex)
            {
                Log("创建 moons.d 失败：" + ex.Message, "ERR");
            }

            var paths = new List<string>();
            var names = new List<string>();
            var blobs = new List<byte[]>();
            // Sources are taken in order: pending files that still exist, then _moonSrc, then the
            // packaged arrays in _pkgMoonList. A later source is used only when no path was
            // collected, so paths and blobs never mix. As a result, names lines up with paths
            // followed by blobs.
            foreach (string p in _pendMoons)
            {
                if (!File.Exists(p)) continue;
                paths.Add(p);
                names.Add(Path.GetFileName(p));
            }
            if (paths.Count == 0 && _moonSrc.Length > 0 && File.Exists(_moonSrc))
            {
                paths.Add(_moonSrc);
                names.Add(Path.GetFileName(_moonSrc));
            }
            if (paths.Count == 0 && _pkgMoonList.Count > 0)
            {
                for (int i = 0; i < _pkgMoonList.Count; i++)
                {
                    blobs.Add(_pkgMoonList[i]);
                    // Packaged entries without a matching name get a numbered one, e.g. the third
                    // unnamed entry becomes "moon3.moon".
                    names.Add(i < _pkgMoonNames.Count ? _pkgMoonNames[i] : "moon" + (i + 1) + ".moon");
                }
            }
            if (paths.Count + blobs.Count == 0)
            {
                Log("手上没有 moon 文件：点「选择 moon 文件」挑一个 .moon", "ERR");
                return false;
            }
            // Two or more sources go to the batch path, which writes them all and restarts the
            // service once.
            if (paths.Count + blobs.Count > 1) return InstallMoonMany(moonsDir, paths, names, blobs);

            string srcName;
            // The single-source case takes its bytes and source name from CurrentMoonBytes rather
            // than from the lists built above.
            byte[] data = CurrentMoonBytes(out srcName);
            if (data == null || data.Length == 0)
            {
                Log("手上没有 moon 文件：点「选择 moon 文件」挑一个 .moon", "ERR");
                return false;
            }
            string id = GuessMoonId(srcName);
            // The file name comes from a 16-char id guessed from the source name, else the current
            // _moonId if it has 16 chars, else a timestamped name that can be renamed after
            // loading.
            if (id.Length != 16 && _moonId.Length == 16) id = _moonId;
            string target = Path.Combine(moonsDir, (id.Length == 16 ? id : "moon-" + DateTime.Now.ToString("yyyyMMddHHmmss")) + ".moon");
            // Identical bytes already at the target skip the write, and together with relays
            // already listed this avoids a service restart.
            bool same = SameBytes(target, data);
            if (!same)
            {
                try
                {
                    File.WriteAllBytes(target, data);
                    Log("已写入 moon 文件：" + target + "（" + data.Length + " 字节）", "OK");
                }
                catch (Exception ex)
                {
                    Log("写 moon 文件失败：" + ex.Message, "ERR");
                    return false;
                }
            }
            else
            {
                Log("moon 文件已经在位、内容一致：" + Path.GetFileName(target), "OK");
            }
            _moonFile = target;

            var running = MoonIds(RunCli("listmoons", 12000));
            // The early return needs both a non-empty listmoons and an unchanged file; a freshly
            // written file always goes through the restart so the service reads it.
            if (running.Count > 0 && same)
            {
                _moonId = running[0];
                _moonShort = ShortId(_moonId);
                _moonLoaded = true;
                _moonState = MoonStateText();
                Log("moon " + _moonId + " 已经在跑（文件也在，重启服务不丢）", "OK");
                return true;
            }

            Log("重启服务让 ZeroTier 加载 moon…", "INFO");
            RestartService();
            // Polls six times, sleeping 2000 ms before each CLI call, so the service gets at least
            // about 12 seconds to list the relay; the first non-empty answer is used and its first
            // id becomes _moonId.
            for (int tries = 0; tries < 6; tries++)
            {
                Thread.Sleep(2000);
                var ids = MoonIds(RunCli("listmoons", 12000));
                if (ids.Count == 0) continue;
                _moonId = ids[0];
                _moonShort = ShortId(_moonId);
                _moonLoaded = true;
                // 文件名不是规范 id 就改过来
                if (Path.GetFileNameWithoutExtension(target).ToLower() != _moonId.ToLower())
                {
                    try
                    {
                        string canon = Path.Combine(moonsDir, _moonId + ".moon");
                        // The rename happens only when no canonical file exists or it holds the
                        // same bytes; the existing copy is deleted first because File.Move does
                        // not overwrite. Any failure leaves the file under its old name and the
                        // method still returns true.
                        if (!File.Exists(canon) || SameBytes(canon, data))
                        {
                            if (File.Exists(canon)) File.Delete(canon);
                            File.Move(target, canon);
                            _moonFile = canon;
                            Log("moon 文件名改成规范名：" + Path.GetFileName(canon), "OK");
                        }
                    }
                    catch { }
                }
                _moonState = MoonStateText();
                Log("moon 已生效：" + _moonId + "（文件在，重启服务不丢）", "OK");
                return true;
            }
            // Reached after all six polls came back without relay ids; the written file stays in
            // moons.d.
            Log("moon 文件放进去了，但 listmoons 还是空的 —— 这个 .moon 可能跟这版 ZeroTier 不配套，或者文件本身是坏的", "ERR");
            return false;
        }

        // 多个 moon：逐个写进 moons.d，最后一次性重启服务
        private bool InstallMoonMany(string dir, List<string> paths, List<string> names, List<byte[]> blobs)
        {
            // names holds the path entries first and the blob entries after them, so index i maps
            // to paths[i] or blobs[i - paths.Count] and to names[i] in both cases.
            int total = paths.Count + blobs.Count;
            Log("要装 " + total + " 个 moon，逐个放进 moons.d…", "INFO");
            bool changed = false;
            int written = 0;
            for (int i = 0; i < total; i++)
            {
                string name = names[i];
                byte[] data;
                try
                {
                    // A read failure skips that entry without counting it; written counts only
                    // files that ended up in place.
                    data = i < paths.Count ? File.ReadAllBytes(paths[i]) : blobs[i - paths.Count];
                }
                catch (Exception ex)
                {
                    Log("读第 " + (i + 1) + " 个 moon 失败：" + ex.Message, "ERR");
                    continue;
                }
                string id = GuessMoonId(name);
                // The base name is a 16-char id guessed from the name, else the name without
                // extension, else a timestamp plus the loop index, so two nameless entries in the
                // same second still differ.
                string baseName = id.Length == 16 ? id : Path.GetFileNameWithoutExtension(name);
                if (baseName.Length == 0) baseName = "moon-" + DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + i;
                string target = Path.Combine(dir, baseName + ".moon");
                try
                {
                    // changed is set only when bytes actually differ, so a rerun with everything
                    // already in place can skip the restart.
                    if (!SameBytes(target, data))
                    {
                        File.WriteAllBytes(target, data);
                        changed = true;
                        Log("已写入 " + Path.GetFileName(target) + "（" + data.Length + " 字节）", "OK");
                    }
                    else
                    {
                        Log("已经在位、内容一致：" + Path.GetFileName(target), "OK");
                    }
                    _moonFile = target;
                    written++;
                }
                catch (Exception ex)
                {
                    Log("写 " + Path.GetFileName(target) + " 失败：" + ex.Message, "ERR");
                }
            }
            if (written == 0)
            {
                Log("一个 moon 都没写进去", "ERR");
                return false;
            }

            var ids = MoonIds(RunCli("listmoons", 12000));
            // There is no restart when nothing was rewritten and listmoons already shows at least
            // as many relays as files placed, e.g. 3 written, none changed, 3 listed.
            if (!changed && ids.Count >= written)
            {
                _moonLoaded = true;
                _moonState = MoonStateText();
                Log("这 " + written + " 个 moon 都已经在跑（文件也在，重启服务不丢）", "OK");
                return true;
            }

            Log("重启服务让 ZeroTier 一次性加载这 " + written + " 个 moon…", "INFO");
            RestartService();
            // Up to eight polls 2000 ms apart, stopping early once the count reaches written;
            // after the loop, ids holds the last answer even if it fell short.
            for (int tries = 0; tries < 8; tries++)
            {
                Thread.Sleep(2000);
                ids = MoonIds(RunCli("listmoons", 12000));
                if (ids.Count >= written) break;
            }
            FillMoonAll();
            // One listed relay is enough for success, so with 3 written and 2 listed this still
            // returns true while _moonAll shows the two.
            _moonLoaded = ids.Count > 0;
            _moonState = MoonStateText();
            if (ids.Count > 0)
            {
                Log("moon 已生效 " + ids.Count + " 个：" + string.Join("、", ids.ToArray()), "OK");
                return true;
            }
            Log("moon 文件都放进去了，但 listmoons 还是空的 —— 这些 .moon 可能跟这版 ZeroTier 不配套", "ERR");
            return false;
        }

        private string OwnIpv4(string nets)
        {
            // Looks up the configured network id _netId.
            return OwnIpv4Of(nets, _netId);
        }

        // listnetworks 里这个网络那一行的 IPv4（带前缀长度）
        private string OwnIpv4Of(string nets, string nwid)
        {
            try
            {
                // Null input or an empty network id gives an empty string, as do a missing row and
                // a row without an IPv4 entry.
                if (nets == null || nwid == null || nwid.Length == 0) return "";
                foreach (string line in nets.Split('\n'))
                {
                    // A row is picked when it contains the network id anywhere,
                    // case-insensitively; rows with fewer than eight whitespace tokens are skipped
                    // as not being network rows.
                    if (line.IndexOf(nwid, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string[] cols = Tokens(line.Trim());
                    if (cols.Length < 8) continue;
                    // The last token is a comma-separated address list. The first entry with a
                    // slash, no colon and exactly three dots is taken as IPv4 with its prefix,
                    // e.g. "fd00::1/88,a.b.c.d/24" yields "a.b.c.d/24".
                    foreach (string part in cols[cols.Length - 1].Split(','))
                    {
                        string ip = part.Trim();
                        if (ip.Length != 0 && ip.IndexOf(':') < 0 && ip.IndexOf('/') > 0 && CountDots(ip) == 3)
                            return ip;
                    }
                }
            }
            catch { }
            return "";
        }

        // 本机加入的全部网络 [id, ip]
        private static List<string[]> LiveNets(string nets)
        {
            var result = new List<string[]>();
            try
            {
                if (nets == null) return result;
                foreach (string line in nets.Split('\n'))
                {
                    string[] cols = Tokens(line.Trim());
                    // Only rows whose first token is 200 and whose second contains listnetworks
                    // count; the third token, after CleanHex, must be 16 chars to be a network id.
                    if (cols.Length < 3 || cols[0] != "200" || cols[1].IndexOf("listnetworks", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string id = CleanHex(cols[2]);
                    if (id.Length != 16) continue;
                    string ip = "";
                    // The IPv4 is chosen as in OwnIpv4Of, first match only; a network without an
                    // IPv4 yet keeps an empty ip.
                    foreach (string part in cols[cols.Length - 1].Split(','))
                    {
                        string p = part.Trim();
                        if (p.Length != 0 && p.IndexOf(':') < 0 && p.IndexOf('/') > 0 && CountDots(p) == 3)
                        {
                            ip = p;
                            break;
                        }
                    }
                    // A repeated network id keeps only its first row, so the result order follows
                    // the CLI output.
                    bool seen = false;
                    foreach (string[] n in result)
                    {
                        if (n[0] == id) { seen = true; break; }
                    }
                    if (!seen) result.Add(new[] { id, ip });
                }
            }
            catch { }
            return result;
        }

        private static string LiveNetId(string nets)
        {
            var list = LiveNets(nets);
            // Gives the first live network, or an empty string when none is joined.
            return list.Count > 0 ? list[0][0] : "";
        }

        // 卸载表里有没有 ZeroTier One 的登记（虚拟网卡那条不算）
        private static bool ArpHasZeroTier()
        {
            try
            {
                // Both the native and the 32-bit view of the uninstall table are checked, since
                // 32-bit installers register under WOW6432Node on 64-bit Windows.
                string[] roots =
                {
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
                    "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"
                };
                foreach (string root in roots)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(root))
                    {
                        if (key == null) continue;
                        foreach (string sub in key.GetSubKeyNames())
                        {
                            using (RegistryKey app = key.OpenSubKey(sub))
                            {
                                if (app == null) continue;
                                object name = app.GetValue("DisplayName");
                                if (name == null) continue;
                                string text = name.ToString();
                                // An entry counts only when its display name contains the client's
                                // product name and it is not the virtual network port driver's own
                                // entry.
                                if (text.IndexOf("ZeroTier One", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                if (text.IndexOf("Virtual Network Port", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        // 摸清安装处于哪个态：能用 / 半卸不净 / 没装
        private void ProbeInstall()
        {
            // All derived install fields are reset on every call, so an earlier run's version or
            // residue note does not carry over.
            _installDir = FindInstallDir();
            _cliDir = FindCliDir();
            _svcState = ServiceState();
            // The process check covers both the 64-bit and the 32-bit executable names.
            _procState = ProcessRunning("zerotier-one_x64") || ProcessRunning("zerotier-one_x86") ? "运行中" : "未运行";
            _version = "";
            _residueNote = "";
            _usable = false;
            _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZeroTier\\One");
            _arch = DetectArch(_dataDir);

            bool hasCli = _cliDir != null;
            // hasExe only picks the residue note below; it plays no part in deciding usability.
            bool hasExe = File.Exists(Path.Combine(_dataDir, "zerotier-one_x64.exe")) || File.Exists(Path.Combine(_dataDir, "zerotier-one_x86.exe"));
            string imagePath = ServiceImagePath();
            bool imageOk = !string.IsNullOrEmpty(imagePath) && File.Exists(StripQuotes(imagePath));
            string info = hasCli ? RunCli("info", 12000) : null;
            // A CLI reply containing "200 info" is the strongest proof of a working install; the
            // third token is stored as _selfId and the fifth as _selfState.
            if (info != null && info.IndexOf("200 info") >= 0)
            {
                _version = ParseVersion(info);
                string[] parts = Tokens(info);
                if (parts.Length >= 3) _selfId = parts[2];
                if (parts.Length >= 5) _selfState = parts[4];
                _usable = true;
                return;
            }
            // Without a CLI answer, the client still counts as usable when the service is
            // registered and its executable path exists.
            if (imageOk && _svcState != "未安装")
            {
                _usable = true;
                return;
            }
            bool svcRegistered = _svcState != "未安装";
            bool inArp = ArpHasZeroTier();
            // When the client is unusable, the residue note says why, most specific case first: a
            // registered service whose image is gone, a registered service that doesn't answer, an
            // executable with no service, or only an uninstall entry. An empty note means nothing
            // was found, so the install button says plain install.
            if (svcRegistered && !imageOk)
                _residueNote = "服务 ZeroTierOneService 还注册着，但它指向的程序文件已经没了";
            else if (svcRegistered)
                _residueNote = "服务在，但程序跑不起来";
            else if (hasExe)
                _residueNote = "ProgramData 里有主程序，但服务 ZeroTierOneService 没注册";
            else if (inArp)
                _residueNote = "卸载表里有 ZeroTier One 的安装登记，但服务没注册、程序文件也缺";
        }

        // 后台检测一遍环境，再回 UI 线程刷新按钮和状态栏
        private void DetectEnvironment(bool setStatus)
        {
            // Only one detection runs at a time; a call while one is in progress is dropped, not
            // queued.
            if (_detecting) return;
            _detecting = true;
            new Thread(() =>
            {
                try
                {
                    try
                    {
                        ProbeInstall();

                        _moonLoaded = false;
                        _moonFile = AnyMoonFile();
                        if (!_usable)
                        {
                            _moonState = "未知（ZeroTier 不可用）";
                            _moonAll.Clear();
                        }
                        else
                        {
                            // When a moon file exists but listmoons is empty, one retry follows
                            // after 1500 ms, since the service may still be loading it.
                            var ids = MoonIds(RunCli("listmoons", 12000));
                            if (ids.Count == 0 && _moonFile.Length > 0)
                            {
                                Thread.Sleep(1500);
                                ids = MoonIds(RunCli("listmoons", 12000));
                            }
                            // FillMoonAll makes its own listmoons call, so _moonAll can differ
                            // from the ids read just before.
                            FillMoonAll();
                            _moonLoaded = ids.Count > 0;
                            // Loaded relay ids come first; otherwise the id is guessed from a
                            // placed file, then from the chosen source file. _moonShort is updated
                            // only in the loaded case.
                            if (_moonLoaded)
                            {
                                _moonId = ids[0];
                                _moonShort = ShortId(_moonId);
                            }
                            else if (_moonFile.Length > 0)
                            {
                                _moonId = GuessMoonId(_moonFile);
                            }
                            else if (_moonSrc.Length > 0)
                            {
                                _moonId = GuessMoonId(_moonSrc);
                            }
                            _moonState = MoonStateText();
                        }

                        _netJoined = false;
                        _liveNetId = "";
                        _liveNetIp = "";
                        if (!_usable)
                        {
                            _netState = "未知（ZeroTier 不可用）";
                            _ownIp = "";
                        }
                        else
                        {
                            string nets = RunCli("listnetworks", 12000);
                            _liveNets = LiveNets(nets);
                            // An empty network list gets one retry after 1500 ms, as a
                            // just-started service may not report networks yet.
                            if (_liveNets.Count == 0)
                            {
                                Thread.Sleep(1500);
                                nets = RunCli("listnetworks", 12000);
                                _liveNets = LiveNets(nets);
                            }
                            _liveNetId = _liveNets.Count > 0 ? _liveNets[0][0] : "";
                            _liveNetIp = _liveNets.Count > 0 ? _liveNets[0][1] : "";
                            if (_liveNets.Count > 0)
                            {
                                _ownIp = _liveNetIp;
                                // With one network its id is shown, with a note when no IPv4 is
                                // assigned yet; with two or more only the count is shown.
                                _netState = _liveNets.Count == 1
                                    ? "已加入 " + _liveNetId + (_liveNetIp.Length > 0 ? "" : "（还没分配 IP）")
                                    : "已加入 " + _liveNets.Count + " 个网络";
                            }
                            else
                            {
                                _ownIp = "";
                                _netState = "本机还没加入网络";
                            }
                            _netJoined = false;
                            // _netJoined is true only when the configured 16-char network id is
                            // among the live networks; some other live network is not enough.
                            if (_netId.Length == 16)
                            {
                                foreach (string[] n in _liveNets)
                                {
                                    if (string.Equals(n[0], _netId, StringComparison.OrdinalIgnoreCase))
                                    {
                                        _netJoined = true;
                                        break;
                                    }
                                }
                            }
                        }

                        bool svcRunning = _svcState == "Running";
                        // Ready needs all four: a usable client, at least one loaded relay, the
                        // configured network joined and a service state of exactly "Running".
                        _ready = _usable && _moonLoaded && _netJoined && svcRunning;
                        RefreshInfo();
                        // usable and ready are copied to locals so the UI closure uses this
                        // detection's values.
                        bool usable = _usable;
                        bool ready = _ready;
                        string why = "";
                        // why names the first missing piece, checked in order: relay, network id,
                        // network join, service.
                        if (!_moonLoaded)
                            why = _moonShort.Length > 0 ? "moon " + _moonShort + " 还没加入" : "还没放 moon 文件";
                        else if (_netId.Length != 16 && _liveNets.Count == 0)
                            why = "先在参数栏填网络 ID（16 位），再点安装";
                        else if (!_netJoined && _netId.Length == 16)
                            why = "网络 " + _netId + " 还没加入";
                        else if (!svcRunning)
                            why = "服务没在跑（" + SvcText(_svcState) + "）";

                        Ui(() =>
                        {
                            _btnInstall.Visible = !usable;
                            _btnInstall.Text = _residueNote.Length > 0 ? "重新安装 ZeroTier" : "安装 ZeroTier";
                            _btnStart.Visible = usable;
                            _btnOpen.Enabled = Directory.Exists(_dataDir);
                            UpdateMoonLabel();

                            bool idle = !_running && !_checking && !_logDirty;
                            // The home view is built once, when no run, check or unsaved log is
                            // active and either the home view is showing or the log is empty;
                            // CheckUpdate and CheckZtUpdate are called at that same moment.
                            if (!_homeBuilt && idle && (_homeShown || _logBox.TextLength == 0))
                            {
                                _homeBuilt = true;
                                ShowHome();
                                CheckUpdate();
                                CheckZtUpdate();
                            }
                            else if (_homeShown && idle && _homeLiveNet != _liveNetId + "|" + _liveNets.Count)
                            {
                                // If the home view is showing and the live-network signature
                                // (first id plus count) changed, clearing _homeBuilt lets the next
                                // detection rebuild it.
                                _homeBuilt = false;
                            }

                            // While a run is active, the button text and status line are left
                            // alone.
                            if (_running) return;
                            string btnText = StartButtonText();
                            _btnStart.Text = btnText;
                            if (!setStatus) return;

                            // An unusable client gets a reinstall hint when a residue note exists,
                            // otherwise a download-and-install hint.
                            if (!usable)
                            {
                                _status.Text = _residueNote.Length > 0
                                    ? "ZeroTier 装过但不完整：" + _residueNote + " — 点「" + btnText + "」重装一遍"
                                    : "未检测到 ZeroTier One（这台机器没装）— 点「" + btnText + "」会自动下载安装";
                                _status.ForeColor = CErr;
                            }
                            else if (ready)
                            {
                                if (MoonPersistent)
                                {
                                    _status.Text = "已就绪：moon 已加入（文件在）、在网、服务在跑 — 没有要改的，点「重新启动」可再跑一遍";
                                    _status.ForeColor = COk;
                                }
                                else
                                {
                                    _status.Text = "已就绪，但 moon 只是临时加载（重启服务就丢）— 点 Moon 文件右边 ▼ 里那条「还没装」的，把它放进 moons.d 固定下来";
                                    _status.ForeColor = CWarn;
                                }
                            }
                            else if (_netId.Length != 16 && _liveNets.Count == 0)
                            {
                                _status.Text = "先在参数栏填网络 ID（16 位），再点主按钮开始";
                                _status.ForeColor = CInfo;
                            }
                            else
                            {
                                var todo = new List<string>();
                                if (!_moonLoaded) todo.Add(_moonShort.Length > 0 ? "安装 moon " + _moonShort : "安装 moon");
                                if (!svcRunning) todo.Add("启动服务");
                                if (!_netJoined && _netId.Length == 16) todo.Add("加入网络 " + _netId);
                                if (todo.Count == 0) todo.Add("再跑一遍");
                                string steps = string.Join("、", todo.ToArray());
                                // With a single step and a reason naming the network, only the
                                // reason is shown, so the network id isn't printed twice.
                                if (why.Length == 0)
                                    _status.Text = "点「" + btnText + "」开始：" + steps;
                                else if (todo.Count == 1 && why.StartsWith("网络 "))
                                    _status.Text = "点「" + btnText + "」开始 — " + why;
                                else
                                    _status.Text = "点「" + btnText + "」开始（" + why + "）：" + steps;
                                _status.ForeColor = CInfo;
                            }
                            FitStatusHeight();
                        });
                    }
                    catch (Exception ex)
                    {
                        // An exception during detection is reported in the first value slot
                        // instead of the status line.
                        Ui(() => SetVal(0, "检测出错：" + ex.Message, "err"));
                    }
                }
                finally
                {
                    // The finally block clears the flag even after an error, and fires the
                    // one-time auto start on this background thread after 300 ms.
                    _detecting = false;
                    if (_autoStart && !_autoStarted)
                    {
                        _autoStarted = true;
                        Thread.Sleep(300);
                        StartWork();
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private static bool ProcessRunning(string name)
        {
            try
            {
                // Any failure in the process query counts as not running.
                Process[] procs = Process.GetProcessesByName(name);
                return procs != null && procs.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        // 服务注册表里的 ImagePath（没注册就是 null）
        private static string ServiceImagePath()
        {
            try
            {
                // null means the service key or its ImagePath value is missing, which ProbeInstall
                // treats as no usable image.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + ServiceName))
                {
                    if (key == null) return null;
                    object value = key.GetValue("ImagePath");
                    return value == null ? null : value.ToString();
                }
            }
            catch
            {
                return null;
            }
        }

        // ImagePath 去掉引号和参数，只留 exe 路径
        private static string StripQuotes(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            s = s.Trim();
            // Example: "\"%X%\\dir\\svc.exe\" -arg" loses its leading quote, is cut at the closing
            // quote, then just after ".exe", and environment variables are expanded last; an
            // unquoted path with arguments is cut at ".exe" alone.
            if (s.StartsWith("\"")) s = s.Substring(1);
            int quote = s.IndexOf('"');
            if (quote >= 0) s = s.Substring(0, quote);
            int exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe > 0) s = s.Substring(0, exe + 4);
            return Environment.ExpandEnvironmentVariables(s.Trim());
        }

        // info 输出里第一个「数字加点」的词就是版本号
        private static string ParseVersion(string info)
        {
            if (string.IsNullOrEmpty(info)) return "";
            // Line breaks become spaces before splitting. A word counts only if it holds nothing
            // but digits and dots, with at least one dot. So "200" and "info" are skipped, and the
            // first dotted number wins.
            string[] words = info.Replace("\r", " ").Replace("\n", " ").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string word in words)
            {
                int dots = 0;
                bool numeric = true;
                foreach (char ch in word)
                {
                    if (ch == '.') dots++;
                    else if (ch < '0' || ch > '9')
                    {
                        numeric = false;
                        break;
                    }
                }
                if (numeric && dots >= 1) return word;
            }
            return "";
        }

        private void StartWork()
        {
            // A second call during a run is ignored; parameters are read and checked only when the
            // client is usable, so an install run can start without them.
            if (_running) return;
            if (_usable && !ReadParamsFromUi(true)) return;
            _running = true;
            _step = 0;
            Ui(() =>
            {
                if (!_logBox.IsDisposed)
                {
                    string title = _btnStart.Text;
                    if (_logBox.TextLength > 0) _logBox.AppendText("\r\n");
                    // _segChar marks where this run's header starts in the log, after a line break
                    // separating it from earlier text; it is 0 when the log box is disposed.
                    _segChar = _logBox.TextLength;
                    _logBox.SelectionStart = _segChar;
                    _logBox.SelectionLength = 0;
                    _logBox.SelectionColor = CStep;
                    _logBox.AppendText("================ " + title + " · " + DateTime.Now.ToString("HH:mm:ss") + " ================\r\n");
                    _logBox.SelectionColor = Color.Black;
                }
                else
                {
                    _segChar = 0;
                }
                // _logDirty and _homeShown mark the log as holding run output, which keeps
                // DetectEnvironment from replacing it with the home view.
                _logDirty = true;
                _homeShown = false;
                _btnStart.Enabled = false;
                _btnStart.Text = "执行中…";
                _btnInstall.Enabled = false;
                _btnOpen.Enabled = false;
                _btnCheck.Enabled = false;
                SetBar(true);
            });
            // The UI lock-down is queued through Ui before Work starts on its own background
            // thread.
            new Thread(Work) { IsBackground = true }.Start();
        }
    }
}
