/*
 * Runs the connection check for the virtual network in one pass on a worker path, and reports
 * through Log and Status. It queries the local service's command-line tool for info, listnetworks,
 * peers and listmoons, and picks the IPv4 segments the machine sits in. It then sweeps those
 * segments and builds a MAC-to-IP map from the ARP table, plus direct ARP requests for any hosts
 * the table missed. Each peer is matched to LAN addresses through that map, pinged and sorted into
 * direct or relayed lists before a verdict is logged. The small static helpers below tokenise the
 * tool's output and turn node ids and MAC addresses into the byte and string keys the map uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TalsaNix
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Each early return still passes through finally, which clears _running and _checking and
        /// re-enables the buttons. The steps depend on their order: the address list must exist
        /// before the sweep, the sweep must run before the ARP reads so the table holds entries,
        /// and the MAC map must be complete before peer rows look it up.
        /// </summary>
        private void CheckWork()
        {
            try
            {
                Log("================ 连接检查 ================", "INFO");
                ProbeInstall();
                // ProbeInstall sets _usable and _residueNote. When the service is unusable, the
                // note explains why, or a default text is shown if the note is empty.
                if (!_usable)
                {
                    Log("ZeroTier 当前不可用（" + (_residueNote.Length > 0 ? _residueNote : "未安装") + "），没法检查连接", "ERR");
                    Status("连接检查失败：ZeroTier 不可用", CErr);
                    return;
                }
                // The reply must contain the "200 info" status text. Anything else, including null
                // or empty output after the 10 second limit, stops the check as inconclusive.
                string info = RunCli("info", 10000);
                if (string.IsNullOrEmpty(info) || info.IndexOf("200 info") < 0)
                {
                    // Newlines are flattened and text over 120 characters is cut. For example, a
                    // 150-character reply logs its first 120 characters plus an ellipsis.
                    string s = info == null ? "" : info.Replace("\r", " ").Replace("\n", " ").Trim();
                    if (s.Length > 120) s = s.Substring(0, 120) + "…";
                    Log("连不上 ZeroTier 服务（可能刚重启或还没起来）：" + (s.Length > 0 ? s : "无输出"), "ERR");
                    Log("等几秒再点一次「连接检查」，这次的结果不作数", "WARN");
                    Status("连接检查中断：ZeroTier 服务暂时连不上，稍后再试", CErr);
                    return;
                }
                // In a reply shaped "200 info <node> <version> <state>", token 2 is the node id
                // and token 4 is the state. Shorter replies fall back to an empty id and 未知.
                string[] tk = Tokens(info);
                string ztNode = tk.Length >= 3 ? tk[2] : "";
                string cliState = tk.Length >= 5 ? tk[4] : "未知";
                Log("本机节点：" + (ztNode.Length > 0 ? ztNode : "（未取到）")
                    + (_version.Length > 0 ? "  版本 v" + _version : "") + "  状态 " + cliState, "OK");

                // joined is a plain substring match of _netId anywhere in the output, so it does
                // not depend on the column layout.
                string nw = RunCli("listnetworks", 12000);
                bool joined = !string.IsNullOrEmpty(nw) && nw.IndexOf(_netId) >= 0;
                string cfgHead = "";
                List<KeyValuePair<string, int>> cfgAddrs = new List<KeyValuePair<string, int>>();
                if (!string.IsNullOrEmpty(nw))
                {
                    foreach (string raw in nw.Split('\n'))
                    {
                        string line = raw.Trim();
                        if (line.IndexOf("200 listnetworks") < 0) continue;
                        string[] f = Tokens(line);
                        if (f.Length < 8) continue;
                        string assigned = f[f.Length - 1];
                        if (line.IndexOf(_netId) >= 0)
                        {
                            // cfgHead keeps the raw address list of the network named in the
                            // parameter field, for display only. cfgAddrs gathers IPv4 addresses
                            // from every listed network.
                            cfgHead = assigned;
                        }
                        foreach (string piece in assigned.Split(','))
                        {
                            string s = piece.Trim();
                            if (s.Length == 0) continue;
                            if (s.IndexOf(':') >= 0) continue;
                            // An entry without a slash defaults to /24. If the suffix fails to
                            // parse, TryParse leaves len at 0, which the later range checks turn
                            // back into /24.
                            int len = 24;
                            int slash = s.IndexOf('/');
                            if (slash > 0)
                            {
                                int.TryParse(s.Substring(slash + 1), out len);
                                s = s.Substring(0, slash);
                            }
                            if (CountDots(s) != 3) continue;
                            bool dup = false;
                            // For a duplicated address, the first prefix length seen is kept.
                            foreach (KeyValuePair<string, int> kv in cfgAddrs) if (kv.Key == s) dup = true;
                            if (!dup) cfgAddrs.Add(new KeyValuePair<string, int>(s, len));
                        }
                    }
                }
                // Addresses read from the adapters win over the config list. The config list is
                // used only when nothing could be read from the adapters.
                List<KeyValuePair<string, int>> realAddrs = ZtAdapterV4s();
                string addrSrc = "本机 ZeroTier 网卡实际地址";
                if (realAddrs.Count == 0)
                {
                    realAddrs = cfgAddrs;
                    addrSrc = "ZeroTier 配置里的地址（网卡没读到，可能是权限）";
                }
                // Not joined with no address at all means there is nothing to scan. Not joined but
                // with addresses means the check runs against whatever networks the machine is
                // already in.
                if (!joined && realAddrs.Count == 0)
                {
                    Log("本机还没加入网络 " + _netId + "（listnetworks 里没有它）", "ERR");
                    Log("下面列的是底层节点关系：只代表 ZeroTier 之间能建立 UDP 路径，不代表能通信", "WARN");
                }
                else if (!joined)
                {
                    List<string> bits = new List<string>();
                    foreach (KeyValuePair<string, int> kv in realAddrs) bits.Add(kv.Key + "/" + kv.Value);
                    Log("参数栏填的 " + _netId + " 本机还没加入；本机现在在 " + string.Join("、", bits.ToArray())
                        + " 里，下面按这些网段实测（每个网段都扫、都 ping）", "WARN");
                }
                if (realAddrs.Count == 0)
                {
                    Log("本机还没在任何一个 ZeroTier 网络里分到 IPv4 —— 等控制器下发地址，稍后再点一次检查", "WARN");
                }
                else
                {
                    List<string> bits = new List<string>();
                    foreach (KeyValuePair<string, int> kv in realAddrs) bits.Add(kv.Key + "/" + kv.Value);
                    Log("按" + addrSrc + "扫段：" + string.Join("、", bits.ToArray())
                        + (cfgHead.Length > 0 ? "（" + _netId + " 配置文件里写的是 " + cfgHead + "）" : ""), "OK");
                    // overlap is true if any adapter address also appears in the config list. The
                    // warning fires only when a non-empty config list shares no address with the
                    // adapters.
                    bool overlap = false;
                    foreach (KeyValuePair<string, int> a in realAddrs) foreach (KeyValuePair<string, int> c in cfgAddrs) if (a.Key == c.Key) overlap = true;
                    if (cfgAddrs.Count > 0 && !overlap)
                        Log("配置文件里的地址跟网卡对不上（配置是旧的），这次按网卡扫，配置那串只当参考", "WARN");
                }
                Dictionary<string, List<string>> ipsByMac = new Dictionary<string, List<string>>();
                // nodeBytes is the local node id as 5 bytes, or an empty array if info gave no valid
                // id.
                byte[] nodeBytes = HexBytes(ztNode);
                byte[] localMac = ZtAdapterMac();
                List<byte[]> localMacs = ZtAdapterMacs();
                // When the multi-adapter read yields nothing, a single valid 6-byte MAC from
                // ZtAdapterMac is used instead.
                if (localMacs.Count == 0 && localMac != null && localMac.Length == 6) localMacs.Add(localMac);
                // MAC mapping needs all three inputs. Without it, peers get no LAN address and are
                // not pinged.
                bool macReady = realAddrs.Count > 0 && nodeBytes.Length == 5 && localMacs.Count > 0;
                int fixedByArp = 0;
                int arpCount = 0;
                Dictionary<string, int> live = new Dictionary<string, int>();
                if (realAddrs.Count > 0)
                {
                    Log(string.Format("正在扫网段，共 {0} 个地址，每批 128 个，大约几秒…", SegAddrCount(realAddrs)), "INFO");
                    // live maps each address that answered the sweep to a value, and only its keys
                    // are used below. Running the sweep first fills the ARP table with entries for
                    // the hosts it reached.
                    live = SweepSubnets(realAddrs, 600);
                }
                if (macReady)
                {
                    // The ARP table is read three times, 900 ms apart (about 1.8 s of waiting),
                    // because entries can appear after the sweep returns.
                    for (int g = 0; g < 3; g++)
                    {
                        foreach (KeyValuePair<string, int> ownAddr in realAddrs)
                        {
                            Dictionary<string, string> arp = ArpTableFor(ownAddr.Key);
                            foreach (KeyValuePair<string, string> kv in arp)
                            {
                                bool inSeg = false;
                                foreach (KeyValuePair<string, int> seg in realAddrs)
                                {
                                    int lv = (seg.Value > 0 && seg.Value <= 32) ? seg.Value : 24;
                                    uint mk = MaskOf(lv);
                                    if ((Ip4Uint(kv.Value) & mk) == (Ip4Uint(seg.Key) & mk)) inSeg = true;
                                }
                                if (!inSeg) continue;
                                if (!ipsByMac.ContainsKey(kv.Key))
                                    ipsByMac[kv.Key] = new List<string>();
                                // One MAC can collect several addresses; repeats are skipped.
                                if (!ipsByMac[kv.Key].Contains(kv.Value)) ipsByMac[kv.Key].Add(kv.Value);
                            }
                        }
                        if (g < 2) Thread.Sleep(900);
                    }
                    // needFix lists live addresses that no ARP entry accounts for. Each one gets
                    // its own background thread that asks for its MAC directly.
                    List<string> needFix = new List<string>();
                    foreach (string ipStr in live.Keys)
                    {
                        bool found = false;
                        foreach (KeyValuePair<string, List<string>> kv in ipsByMac)
                            if (kv.Value.Contains(ipStr)) { found = true; break; }
                        if (!found) needFix.Add(ipStr);
                    }
                    if (needFix.Count > 0)
                    {
                        object gate = new object();
                        List<Thread> tds = new List<Thread>();
                        int fixedCnt = 0;
                        bool late = false;
                        foreach (string ipx in needFix)
                        {
                            // The loop variable is copied so each delegate captures its own
                            // address.
                            string ip = ipx;
                            Thread td = new Thread(delegate ()
                            {
                                string mac = ArpMacOf(ip);
                                if (mac == null) return;
                                // The threads share ipsByMac and fixedCnt, so every update happens
                                // under gate; an answer after the deadline is dropped.
                                lock (gate)
                                {
                                    if (late) return;
                                    if (!ipsByMac.ContainsKey(mac)) ipsByMac[mac] = new List<string>();
                                    if (!ipsByMac[mac].Contains(ip)) ipsByMac[mac].Add(ip);
                                    fixedCnt++;
                                }
                            });
                            td.IsBackground = true;
                            td.Start();
                            tds.Add(td);
                        }
                        // All threads share one 2-second deadline: each Join waits only for the
                        // time left, so the total wait stays near 2 s however many threads were
                        // started. Background threads do not keep the process alive; those still
                        // running find late set and leave ipsByMac alone.
                        DateTime deadline = DateTime.Now.AddSeconds(2.0);
                        foreach (Thread td in tds)
                        {
                            int left = (int)(deadline - DateTime.Now).TotalMilliseconds;
                            if (left > 0) { try { td.Join(left); } catch { } }
                        }
                        lock (gate) { late = true; fixedByArp = fixedCnt; }
                    }
                    // arpCount is taken before the local adapter MACs are removed.
                    arpCount = ipsByMac.Count;
                    // Local adapter MACs are dropped so the machine's own addresses are never
                    // attributed to a peer.
                    foreach (byte[] lm in localMacs)
                    {
                        string self = MacKey(lm);
                        if (self.Length > 0 && ipsByMac.ContainsKey(self)) ipsByMac.Remove(self);
                    }
                    Log(string.Format("MAC 反查准备：本机 ZT 网卡 {0} 块，ARP 条目 {1} 条，补问 MAC 补上 {2} 条",
                        localMacs.Count, arpCount, fixedByArp), "INFO");
                }
                // The machine's own addresses are removed from live so they are not reported as
                // online hosts or counted in the diagnostics.
                foreach (KeyValuePair<string, int> seg in realAddrs) live.Remove(seg.Key);
                foreach (KeyValuePair<string, int> seg in realAddrs)
                {
                    int len = (seg.Value > 0 && seg.Value <= 32) ? seg.Value : 24;
                    uint mask = MaskOf(len);
                    // The segment is reported one /24 block at a time, with n as the segment size.
                    // For example, /22 gives ~mask+1 = 1024 addresses and so four block lines. A
                    // segment larger than 1024 falls back to the /24 around the address. A prefix
                    // longer than /24 gives n under 256, so no line is logged for it.
                    long n = (~mask) + 1L;
                    if (n > 1024) { mask = MaskOf(24); n = 256; }
                    uint segNet = Ip4Uint(seg.Key) & mask;
                    for (int off = 0; off < (int)(n / 256); off++)
                    {
                        uint blockNet = (uint)(segNet + off * 256u);
                        List<int> hostsUp = new List<int>();
                        foreach (string s in live.Keys)
                            if ((Ip4Uint(s) & 0xFFFFFF00u) == blockNet) hostsUp.Add((int)(Ip4Uint(s) & 0xFF));
                        hostsUp.Sort();
                        string pfx = UintIp4(blockNet);
                        // blockNet ends in ".0", so dropping the last two characters leaves the
                        // three-octet prefix, for example "10.1.2".
                        pfx = pfx.Substring(0, pfx.Length - 2);
                        if (hostsUp.Count == 0) Log(string.Format("{0} 网段内在线 0 台", pfx), "WARN");
                        else
                        {
                            StringBuilder sb = new StringBuilder();
                            foreach (int octet in hostsUp) sb.Append(".").Append(octet).Append(" ");
                            Log(string.Format("{0} 网段内在线 {1} 台：{2}", pfx, hostsUp.Count, sb.ToString().TrimEnd()), "OK");
                        }
                    }
                }
                string peers = RunCli("peers", 20000);
                if (string.IsNullOrEmpty(peers)) { Log("zerotier-cli peers 没有输出", "ERR"); Status("连接检查失败：peers 无输出", CErr); return; }
                List<string[]> lines = new List<string[]>();
                foreach (string raw in peers.Split('\n'))
                {
                    string[] f = Tokens(raw.Trim());
                    // A peer line needs at least 7 tokens, a 10-character node id in column 0, and
                    // a role of LEAF, MOON or PLANET. Header lines and other lines are skipped.
                    if (f.Length < 7) continue;
                    if (f[0].Length != 10) continue;
                    string role = f[2];
                    if (role != "LEAF" && role != "MOON" && role != "PLANET") continue;
                    int latencyMs;
                    // Column 3 is shown in ms when it parses as zero or more, and as a dash
                    // otherwise. Column 4 is the link type. Column 7, when present, goes into slot
                    // 4 of the row, which later code reads as the path text.
                    string latency = (int.TryParse(f[3], out latencyMs) && latencyMs >= 0) ? (latencyMs + "ms") : "—";
                    string link = f[4];
                    string path = f.Length >= 8 ? f[7] : "";
                    string ips = "";
                    if (macReady && ipsByMac.Count > 0)
                    {
                        byte[] pb = HexBytes(f[0]);
                        if (pb.Length == 5)
                        {
                            foreach (byte[] lm in localMacs)
                            {
                                // MapKey combines the peer id, the local node id and one local MAC
                                // into a lookup key. The first local MAC whose key is found in
                                // ipsByMac supplies the peer's addresses.
                                string peerMac = MapKey(pb, nodeBytes, lm);
                                if (peerMac != null && ipsByMac.ContainsKey(peerMac))
                                {
                                    ips = string.Join(",", ipsByMac[peerMac].ToArray());
                                    break;
                                }
                            }
                        }
                    }
                    // The row layout used below is: id, role, latency text, link type, path text,
                    // and comma-joined LAN addresses.
                    string[] row = new string[] { f[0], role, latency, link, path, ips };
                    int rowIdx = -1;
                    // A node can appear on several lines, but only one row per id is kept. The
                    // kept row is replaced when PathScore rates the new line higher; otherwise the
                    // new line only fills in addresses the kept row lacked.
                    for (int r = 0; r < lines.Count; r++) if (lines[r][0] == f[0]) { rowIdx = r; break; }
                    if (rowIdx < 0)
                    {
                        lines.Add(row);
                    }
                    else
                    {
                        int oldScore = PathScore(lines[rowIdx]), newScore = PathScore(row);
                        if (newScore > oldScore)
                            lines[rowIdx] = row;
                        else if (lines[rowIdx][5].Length == 0 && ips.Length > 0)
                            lines[rowIdx][5] = ips;
                    }
                }
                // Each distinct LAN address is pinged once, even if several peers share it.
                List<string> pingTargets = new List<string>();
                foreach (string[] l in lines)
                {
                    if (l[5].Length == 0) continue;
                    foreach (string raw in l[5].Split(','))
                    {
                        string x = raw.Trim();
                        if (x.Length == 0) continue;
                        if (!pingTargets.Contains(x)) pingTargets.Add(x);
                    }
                }
                // PingMany returns a time in ms per address, where a negative value means no
                // reply. An address missing from the result is shown without a mark.
                Dictionary<string, int> pinged = PingMany(pingTargets, 900);
                List<string> direct = new List<string>();
                List<string> directRoots = new List<string>();
                List<string> relay = new List<string>();
                List<string> relayRoots = new List<string>();
                string moonInfo = "";
                int pathCnt = 0, deviceCnt = 0, moonCnt = 0, planetCnt = 0;
                int okPing = 0, badPing = 0;
                List<string> pingUnknown = new List<string>();
                bool moonOnline = false;
                foreach (string[] p in lines)
                {
                    string id = p[0];
                    string role = p[1];
                    string latency = p[2];
                    string link = p[3];
                    string path = p[4];
                    string ips = p[5];
                    string pingTxt = "";
                    // A peer with addresses counts once: as ok if any address replied, as bad if
                    // at least one was pinged and none replied, and as neither if no result came
                    // back. A LEAF with no address goes on the unknown list instead.
                    if (ips.Length > 0)
                    {
                        pathCnt++;
                        bool ok4 = false;
                        bool ever = false;
                        StringBuilder pt = new StringBuilder();
                        foreach (string raw in ips.Split(','))
                        {
                            string x = raw.Trim();
                            if (x.Length == 0) continue;
                            int v;
                            if (pinged.TryGetValue(x, out v))
                            {
                                ever = true;
                                if (v >= 0)
                                {
                                    pt.Append(" → " + x + " ✓" + v + "ms");
                                    ok4 = true;
                                }
                                else
                                {
                                    pt.Append(" → " + x + " ✗不通");
                                }
                            }
                            else
                            {
                                pt.Append(" → " + x);
                            }
                        }
                        pingTxt = pt.ToString();
                        if (ok4) okPing++;
                        else if (ever) badPing++;
                    }
                    else if (role == "LEAF")
                    {
                        pingUnknown.Add(id);
                        pingTxt = " → —（没反查到内网 IP）";
                    }
                    // Paths that IsV4Path rejects are tagged "(v6)".
                    string pathTxt = path.Length > 0 ? " " + path + (IsV4Path(path) ? "" : " (v6)") : "";
                    string line = id + " " + role + " " + latency + pathTxt + pingTxt;
                    // Any link type other than RELAY, such as DIRECT, puts the line into a direct
                    // list.
                    bool isRelay = link == "RELAY";
                    if (role == "MOON")
                    {
                        moonCnt++;
                        // _moonShort still holds the value from before this run's listmoons result
                        // replaces it further down. The moon therefore counts as online only if
                        // that earlier id shows DIRECT.
                        if (id == _moonShort && link == "DIRECT") moonOnline = true;
                        moonInfo = "moon " + id + "：" + (link == "DIRECT" ? "已连上（" + latency + "，走 " + path + "）" : "链路异常（" + link + "）")
                            + (AnyMoonFile().Length > 0 ? " · 文件在（重启也在）" : " · 没文件（重启服务会丢）");
                        // Moon and planet lines go into separate lists so they print after the
                        // device lines.
                        if (isRelay) relayRoots.Add(line); else directRoots.Add(line);
                    }
                    else if (role == "PLANET")
                    {
                        planetCnt++;
                        if (isRelay) relayRoots.Add(line); else directRoots.Add(line);
                    }
                    else
                    {
                        deviceCnt++;
                        if (isRelay) relay.Add(line); else direct.Add(line);
                    }
                }
                // directCount is the number of devices on direct links, and relayCount the number of
                // relayed ones.
                int directCount = direct.Count;
                int relayCount = relay.Count;
                List<string> snapMoons = MoonIds(RunCli("listmoons", 12000));
                bool moonPresent = snapMoons.Count > 0;
                // The first listed moon becomes the current one. _moonFile, _moonLoaded and
                // _moonState are then refreshed for the rest of the form.
                if (moonPresent) { _moonId = snapMoons[0]; _moonShort = ShortId(_moonId); }
                _moonFile = AnyMoonFile();
                _moonLoaded = moonPresent;
                _moonState = MoonStateText();
                // Verdicts are checked in a fixed order: not in any network, not in the chosen
                // network, no moon loaded, moon not DIRECT. Only when all four checks pass is the
                // result logged as a success summary.
                if (!joined && realAddrs.Count == 0)
                    Log("结论：本机没加入任何网络 —— 下面这些不是可用的打洞结果，先点「加入网络」入网再检查", "ERR");
                else if (!joined)
                    Log("结论：参数栏填的这个网本机还没加入 —— 下面是本机现有网络的实测结果，把这个网加上之后才会多出它的地址", "WARN");
                else if (!moonPresent)
                {
                    Log("结论：本机还没加载任何 moon（listmoons 是空的）—— 下面这些只是能直接通的路径，不算打洞成功；跨 NAT 的两台没有 moon 帮忙握手，多半根本连不上。先到 Moon 文件右边 ▼ 里点一条「还没装」的把它装进去再检查", "ERR");
                    Log(string.Format("底层路径：点对点直连 {0} 台，绕行 {1} 台（moon 没加入，这些不计入打洞成功）", directCount, relayCount), "WARN");
                }
                else if (!moonOnline)
                {
                    Log("结论：moon " + _moonShort + " 已加入，但 peers 里没看到它以 DIRECT 连上（可能还在 waiting、或本机 UDP 9993 出站被挡）—— 打洞结果不作数", "ERR");
                    Log(string.Format("底层路径：点对点直连 {0} 台，绕行 {1} 台（没连上 moon，这些不计入打洞成功）", directCount, relayCount), "WARN");
                }
                else Log(string.Format("汇总：设备 {0} 台，打洞成功 {1} 台，走中继 {2} 台（另有 moon {3} 个、planet {4} 个）", deviceCnt, directCount, relayCount, moonCnt, planetCnt), relayCount == 0 ? "OK" : "WARN");
                if (realAddrs.Count > 0)
                {
                    if (pathCnt > 0)
                    {
                        string pendNote = "";
                        // pend is the number of devices with neither result. For example, 5
                        // devices with 3 ok and 1 bad leave 1 without a located address.
                        int pend = deviceCnt - okPing - badPing;
                        if (pend > 0) pendNote = "，另有 " + pend + " 台没定位到内网 IP";
                        string segHint = realAddrs.Count > 1 ? "（本机在 " + realAddrs.Count + " 个网络的地址全 ping 过）" : "";
                        Log("实测 ping：通 " + okPing + " 台，不通 " + badPing + " 台" + pendNote + segHint, badPing == 0 ? "OK" : "WARN");
                        if (badPing > 0) Log("ping 不通有两种可能：对端防火墙挡了 ICMP（Windows 默认就挡），或它确实没入网/不在同一网段 —— 拿业务端口（如 445、3389）再试一次能确认", "WARN");
                    }
                    else Log("本机刚入网，ARP 表还是空的，这次没法实测 ping —— 稍等十几秒再点一次检查", "WARN");
                    if (pingUnknown.Count > 0) Log("没定位到内网 IP 的节点：" + string.Join(" ", pingUnknown.ToArray()) + "（没入网、不在这个网段，或一直没通信过）", "WARN");
                    // liveInSegCnt counts live addresses inside any local segment, with own addresses
                    // already removed. The diagnostic shows OK only when it equals the number of
                    // peers that have LAN addresses.
                    int liveInSegCnt = 0;
                    foreach (string ipx in live.Keys)
                    {
                        foreach (KeyValuePair<string, int> seg in realAddrs)
                        {
                            int ln = (seg.Value > 0 && seg.Value <= 32) ? seg.Value : 24;
                            uint mk = MaskOf(ln);
                            if ((Ip4Uint(ipx) & mk) == (Ip4Uint(seg.Key) & mk))
                            {
                                liveInSegCnt++;
                                break;
                            }
                        }
                    }
                    Log(string.Format("诊断：段内 ping 通 {0} 个地址；ARP 反查到内网 IP 的对端 {1} 台（ARP 条目 {2} 条，补问补上 {3} 条）",
                        liveInSegCnt, pathCnt, arpCount, fixedByArp), liveInSegCnt == pathCnt ? "OK" : "WARN");
                }
                if (moonCnt == 0) Log("对端列表里一个 moon 都没有 —— moon 要么没装、要么没连上，这种情况下的「直连」只是内网/可路由的直通，不是打洞", "WARN");
                else if (moonInfo.Length > 0) Log(moonInfo, moonInfo.IndexOf("已连上") >= 0 ? "OK" : "WARN");
                if (relayCount > 0) Log("走中继的节点就是打洞没成功、流量在绕 moon/planet 转发；长期这样要查它本机出站 UDP，或它处在对称 NAT 后面", "WARN");
                // directTag labels direct lines and relayTag labels relayed lines. They share the same
                // failure labels and differ only in the success case.
                string directTag = (!joined && realAddrs.Count == 0) ? "[未入网] " :
                              (!moonPresent ? "[没走moon] " :
                               (!moonOnline ? "[没连moon] " : "[打洞成功] "));
                string relayTag = (!joined && realAddrs.Count == 0) ? "[未入网] " :
                               (!moonPresent ? "[没走moon] " :
                                (!moonOnline ? "[没连moon] " : "[走中继] "));
                // Direct lines are logged as OK only when a moon is loaded and online; otherwise
                // every detail line is a warning.
                bool gated = moonPresent && moonOnline;
                Log((!joined && realAddrs.Count == 0) ? "—— 明细（本机未入网，仅供参考的底层节点关系） ——" :
                    (!moonPresent ? "—— 明细（moon 没就位，下面的点对点只是直通路径，不算打洞） ——" :
                    (!moonOnline ? "—— 明细（moon 没以 DIRECT 连上，打洞结果不作数；✓/✗ 是真实 ping） ——" :
                    "—— 明细（打洞成功=点对点直连且 moon 已在位，✓/✗ 是真实 ping 结果） ——")), "INFO");
                foreach (string l in direct) Log(directTag + l, gated ? "OK" : "WARN");
                foreach (string l in relay) Log(relayTag + l, "WARN");
                foreach (string l in directRoots) Log(directTag + l, gated ? "OK" : "WARN");
                foreach (string l in relayRoots) Log(relayTag + l, "WARN");
                // The status follows the same verdict order as the log, then puts ping failures
                // ahead of relays, so a run with both reports the ping failures.
                if (!joined && realAddrs.Count == 0)
                    Status("连接检查：本机还没加入任何网络（没有 IP），点「加入网络」先入网", CErr);
                else if (!joined)
                    Status("连接检查完成：" + _netId + " 还没加入，本机在 " + SegText(realAddrs) + "，ping 通 " + okPing + " 台 / 不通 " + badPing + " 台", CWarn);
                else if (!moonPresent)
                    Status("连接检查：本机还没加载任何 moon，先到 Moon 文件右边 ▼ 里点一条「还没装」的把它装进去", CErr);
                else if (!moonOnline)
                    Status("连接检查：moon " + _moonShort + " 已在节点上，但 peers 里没 DIRECT 连上，打洞结果不作数", CErr);
                else if (badPing > 0) Status("连接检查完成：打洞成功 " + directCount + " 台，其中 " + badPing + " 台 ping 不通（可能是防火墙挡 ICMP）", CWarn);
                else if (relayCount > 0) Status("连接检查完成：打洞成功 " + directCount + " 台，走中继 " + relayCount + " 台", CWarn);
                else Status("连接检查完成：" + deviceCnt + " 台设备全部打洞成功，ping 可达 " + okPing + " 台", COk);
            }
            catch (Exception ex)
            {
                // An exception ends the check with its message flattened into one log line, and
                // only its first line shown in the status bar.
                Log("检查失败：" + ex.Message.Replace("\r\n", " "), "ERR");
                Status("连接检查失败：" + ex.Message.Split('\n')[0], CErr);
            }
            finally { _running = false; _checking = false; Ui(delegate { SetBar(false); _btnCheck.Enabled = true; _btnCheck.Text = "连接检查"; _btnStart.Enabled = true; _btnInstall.Enabled = true; if (!_logBox.IsDisposed) ScrollLogToChar(_anchorChar); }); }
        }

        /// <summary>
        /// Turns CR and tab into spaces, splits on spaces and drops empty pieces; null or empty
        /// input gives an empty array. Newline is not a separator, so callers split into lines
        /// first where the column layout matters.
        /// </summary>
        private static string[] Tokens(string s)
        {
            if (string.IsNullOrEmpty(s)) return new string[0];
            return s.Replace("\r", " ").Replace("\t", " ").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Counts only '.' characters. It serves as the IPv4 shape check, so it does not test that
        /// the parts are numbers.
        /// </summary>
        private static int CountDots(string s)
        {
            int n = 0;
            foreach (char ch in s) if (ch == '.') n++;
            return n;
        }

        /// <summary>
        /// Parses exactly 10 hex characters into 5 bytes, so "0a1b2c3d4e" gives 0a 1b 2c 3d 4e. A
        /// wrong length or any bad pair gives an empty array, which callers treat as no id.
        /// </summary>
        private static byte[] HexBytes(string hex10)
        {
            if (hex10 == null || hex10.Length != 10) return new byte[0];
            byte[] result = new byte[5];
            for (int i = 0; i < 5; i++)
            {
                int b;
                if (!int.TryParse(hex10.Substring(i * 2, 2), NumberStyles.HexNumber, null, out b)) return new byte[0];
                result[i] = (byte)b;
            }
            return result;
        }

        /// <summary>
        /// Formats 6 bytes as lowercase pairs joined by hyphens, so 02 AB CD EF 01 23 becomes
        /// "02-ab-cd-ef-01-23". This is the key format of ipsByMac.
        /// </summary>
        private static string MacKey(byte[] mac)
        {
            if (mac == null || mac.Length != 6) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 6; i++)
            {
                if (i > 0) sb.Append('-');
                sb.Append(mac[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Normalises MAC text to the same key format, so "02:AB:CD:EF:01:23" becomes
        /// "02-ab-cd-ef-01-23". Text without exactly six two-character parts returns an empty
        /// string.
        /// </summary>
        private static string MacKey(string macText)
        {
            if (string.IsNullOrEmpty(macText)) return "";
            string norm = macText.Trim().ToLower().Replace(':', '-');
            string[] parts = norm.Split('-');
            if (parts.Length != 6) return "";
            for (int i = 0; i < 6; i++)
                if (parts[i].Length != 2) return "";
            return norm;
        }

        /// <summary>
        /// Asks the Windows SendARP call for the MAC of one address, passed in network byte order
        /// as SendARP takes it, with source 0. A non-zero result, a reply shorter than 6 bytes, an
        /// all-zero MAC or any exception gives null, so one bad address loses only its own entry.
        /// </summary>
        private static string ArpMacOf(string ip)
        {
            try
            {
                byte[] mac = new byte[6];
                uint len = 6;
                if (SendARP((uint)System.Net.IPAddress.HostToNetworkOrder((int)Ip4Uint(ip)), 0, mac, ref len) != 0 || len < 6) return null;
                bool allZero = true;
                for (int i = 0; i < 6; i++) if (mac[i] != 0) allZero = false;
                if (allZero) return null;
                return MacKey(mac);
            }
            catch
            {
                return null;
            }
        }

        // 点分 IPv4 → 数字（第一段在最高位）；不是 IPv4 就给 0
        private static uint Ip4Uint(string ip)
        {
            try
            {
                string[] p = ip.Trim().Split('.');
                if (p.Length != 4) return 0;
                uint v = 0;
                for (int i = 0; i < 4; i++) v = (v << 8) | byte.Parse(p[i]);
                return v;
            }
            catch { return 0; }
        }

        // 数字 → 点分 IPv4
        private static string UintIp4(uint v)
        {
            return (v >> 24) + "." + ((v >> 16) & 0xFF) + "." + ((v >> 8) & 0xFF) + "." + (v & 0xFF);
        }

        // 前缀长度 → 掩码，例如 24 → 0xFFFFFF00
        private static uint MaskOf(int prefix)
        {
            if (prefix <= 0) return 0;
            if (prefix >= 32) return 0xFFFFFFFFu;
            return 0xFFFFFFFFu << (32 - prefix);
        }

        // 本机每块开着的 ZeroTier 网卡（Windows 叫 ZeroTier Virtual Port…，Linux 叫 zt…）上的 IPv4 和前缀长度
        private static List<KeyValuePair<string, int>> ZtAdapterV4s()
        {
            List<KeyValuePair<string, int>> r = new List<KeyValuePair<string, int>>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (!ni.Description.StartsWith("ZeroTier Virtual Port", StringComparison.OrdinalIgnoreCase) && !ni.Name.StartsWith("zt")) continue;
                    foreach (UnicastIPAddressInformation u in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        // 掩码里有几个 1 就是前缀长度
                        int len = 0;
                        for (uint m = u.IPv4Mask == null ? 0 : Ip4Uint(u.IPv4Mask.ToString()); m != 0; m <<= 1) len++;
                        r.Add(new KeyValuePair<string, int>(u.Address.ToString(), len > 0 ? len : 24));
                    }
                }
            }
            catch { }
            return r;
        }

        // 本机每块开着的 ZeroTier 网卡的 MAC（6 字节）
        private static List<byte[]> ZtAdapterMacs()
        {
            List<byte[]> r = new List<byte[]>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (!ni.Description.StartsWith("ZeroTier Virtual Port", StringComparison.OrdinalIgnoreCase) && !ni.Name.StartsWith("zt")) continue;
                    byte[] mac = ni.GetPhysicalAddress().GetAddressBytes();
                    if (mac.Length == 6) r.Add(mac);
                }
            }
            catch { }
            return r;
        }

        // 第一块 ZeroTier 网卡的 MAC，没有就 null
        private static byte[] ZtAdapterMac()
        {
            List<byte[]> all = ZtAdapterMacs();
            return all.Count > 0 ? all[0] : null;
        }

        // SweepSubnets 要 ping 的地址数
        private static int SegAddrCount(List<KeyValuePair<string, int>> segs)
        {
            return SegHosts(segs).Count;
        }

        // 这些网段里的主机地址（不重复）：前缀不对按 /24，超过 1024 个地址的段只取它所在的 /24，
        // 和 CheckWork 报网段时一个规矩；段够大时去掉网络地址和广播地址，/31、/32 每个地址都算
        private static List<string> SegHosts(List<KeyValuePair<string, int>> segs)
        {
            List<string> all = new List<string>();
            Dictionary<uint, bool> seen = new Dictionary<uint, bool>();
            foreach (KeyValuePair<string, int> seg in segs)
            {
                int len = (seg.Value > 0 && seg.Value <= 32) ? seg.Value : 24;
                uint mask = MaskOf(len);
                long n = (~mask) + 1L;
                if (n > 1024) { mask = MaskOf(24); n = 256; }
                uint net = Ip4Uint(seg.Key) & mask;
                for (long i = n > 2 ? 1 : 0; i < (n > 2 ? n - 1 : n); i++)
                {
                    uint a = (uint)(net + i);
                    if (seen.ContainsKey(a)) continue;
                    seen[a] = true; all.Add(UintIp4(a));
                }
            }
            return all;
        }

        // 把这些网段里的每个主机地址都 ping 一遍（每批 128 个），返回应答了的地址 → 毫秒
        private static Dictionary<string, int> SweepSubnets(List<KeyValuePair<string, int>> segs, int timeoutMs)
        {
            List<string> all = SegHosts(segs);
            Dictionary<string, int> live = new Dictionary<string, int>();
            for (int b = 0; b < all.Count; b += 128)
            {
                Dictionary<string, int> got = PingMany(all.GetRange(b, Math.Min(128, all.Count - b)), timeoutMs);
                foreach (KeyValuePair<string, int> kv in got) if (kv.Value >= 0) live[kv.Key] = kv.Value;
            }
            return live;
        }

        // 读持有 localIp 的那块网卡的 ARP 表（arp -a -N），返回 MacKey → IP
        private static Dictionary<string, string> ArpTableFor(string localIp)
        {
            Dictionary<string, string> r = new Dictionary<string, string>();
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("arp.exe", "-a -N " + localIp);
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true;
                using (Process p = Process.Start(psi))
                {
                    string outp = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    foreach (string raw in outp.Split('\n'))
                    {
                        // 形如「  10.147.17.5     02-ab-cd-ef-01-23     动态」
                        string[] f = Tokens(raw.Trim());
                        if (f.Length < 2 || CountDots(f[0]) != 3) continue;
                        string mac = MacKey(f[1]);
                        if (mac.Length == 0 || mac == "ff-ff-ff-ff-ff-ff") continue;
                        r[mac] = f[0];
                    }
                }
            }
            catch { }
            return r;
        }

        // 对端在这个网里的 MAC：ZeroTier 的 MAC = 固定首字节 + (节点地址 XOR 每个网络一份的掩码)，
        // 掩码由本机的节点地址和本机网卡 MAC 反推出来。长度不对返回 null
        private static string MapKey(byte[] peer5, byte[] self5, byte[] selfMac6)
        {
            if (peer5 == null || self5 == null || selfMac6 == null || peer5.Length != 5 || self5.Length != 5 || selfMac6.Length != 6) return null;
            byte[] mac = new byte[6];
            mac[0] = selfMac6[0];
            for (int i = 0; i < 5; i++) mac[i + 1] = (byte)(peer5[i] ^ selfMac6[i + 1] ^ self5[i]);
            return MacKey(mac);
        }

        // 一起 ping 这些地址；每个地址给毫秒，不通给 -1
        private static Dictionary<string, int> PingMany(List<string> targets, int timeoutMs)
        {
            Dictionary<string, int> r = new Dictionary<string, int>();
            List<Thread> tds = new List<Thread>();
            foreach (string t in targets)
            {
                string ip = t;
                Thread td = new Thread(delegate ()
                {
                    int ms = -1;
                    try
                    {
                        using (Ping p = new Ping())
                        {
                            PingReply rep = p.Send(ip, timeoutMs);
                            if (rep.Status == IPStatus.Success) ms = (int)rep.RoundtripTime;
                        }
                    }
                    catch { }
                    lock (r) r[ip] = ms;
                });
                td.IsBackground = true;
                td.Start();
                tds.Add(td);
            }
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs + 2000);
            foreach (Thread td in tds)
            {
                int left = (int)(end - DateTime.Now).TotalMilliseconds;
                if (left > 0) { try { td.Join(left); } catch { } }
            }
            lock (r) return new Dictionary<string, int>(r);
        }

        // 同一个节点的两条路径谁更好：DIRECT 胜过 RELAY，IPv4 路径胜过 IPv6，反查到内网 IP 的再加一分
        private static int PathScore(string[] row)
        {
            int s = 0;
            if (row[3] == "DIRECT") s += 4;
            if (IsV4Path(row[4])) s += 2;
            if (row[5].Length > 0) s += 1;
            return s;
        }

        // 路径是不是「a.b.c.d/端口」
        private static bool IsV4Path(string path)
        {
            return path != null && System.Text.RegularExpressions.Regex.IsMatch(path, @"^[0-9]{1,3}(\.[0-9]{1,3}){3}/[0-9]+$");
        }

        // 网段写成「a.b.c.d/len」，用、连起来
        private static string SegText(List<KeyValuePair<string, int>> segs)
        {
            List<string> bits = new List<string>();
            foreach (KeyValuePair<string, int> kv in segs) bits.Add(kv.Key + "/" + kv.Value);
            return string.Join("、", bits.ToArray());
        }
    }
}
