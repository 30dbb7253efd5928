/*
 * Loads, keeps and shows the form's settings: network IDs waiting to be joined, moon files waiting
 * to be installed, and update-source addresses. LoadParams must run first, since it sets _cfgFile;
 * until then SaveParams writes nothing. After that, every change to _pendNets, _pendMoons or
 * _fileVerUrls is followed by SaveParams, which rewrites params.txt in full, and usually by
 * clearing _homeBuilt. The ▼ menus, the moon install checks and MoonGateOk all read these same
 * lists, together with _liveNets and the bundled _pkgNets and _pkgMoonList.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Windows.Forms;

namespace TalsaNix
{
    public partial class MainForm : Form
    {
        // 把右侧某一行改成一句自己写的话，并按结果类型上色。
        private void SetVal(int i, string text, string kind)
        {
            // Every failure is swallowed, including an index past the end of _vals, so a bad row
            // number silently does nothing.
            try
            {
                if (this._vals[i] == null) return;
                this._vals[i].Text = text;
                // The row colour is used only for kind "ok": rows 0 and 2 get CStep, rows 1 and 3
                // COk, rows 4 and 5 CTeal, and any other row CInfo. For example, i=3 with "ok"
                // gives COk, i=3 with "err" gives CErr, and an unknown kind gives CInfo.
                Color rowCol = (i == 0 || i == 2) ? CStep
                              : (i == 1 || i == 3) ? COk
                              : (i == 4 || i == 5) ? CTeal
                              : CInfo;
                this._vals[i].ForeColor = kind == "ok" ? rowCol : kind == "err" ? CErr : kind == "warn" ? CWarn : CInfo;
                this._vals[i].BackColor = Color.Transparent;
            }
            catch { }
        }
        /// <summary>
        /// The order matters: bundled content is read first, then the saved file, then the command
        /// line. That lets a moon path on the command line clear _pkgMoon, which was set earlier.
        /// </summary>
        private void LoadParams(string[] args)
        {
            // 先读出这个 exe 里集成的内容
            ReadSelfPackage();
            SyncInherit();
            try
            {
                // 参数文件放在 LOCALAPPDATA 下
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZeroTierMoonSetup");
                // CreateDirectory does nothing if the folder already exists. If it throws,
                // _cfgFile keeps its old value, and a null _cfgFile later makes SaveParams return
                // without writing.
                Directory.CreateDirectory(dir);
                _cfgFile = Path.Combine(dir, "params.txt");
                if (File.Exists(_cfgFile))
                {
                    foreach (string ln in File.ReadAllLines(_cfgFile))
                    {
                        int eq = ln.IndexOf('=');
                        // Lines with no '=' are skipped, and so are lines starting with '=' (an
                        // empty key). Only the first '=' splits the line, so a value may itself
                        // contain '='.
                        if (eq <= 0) continue;
                        string k = ln.Substring(0, eq).Trim().ToLower();
                        string v = ln.Substring(eq + 1).Trim();
                        // SaveParams writes these two keys, but they are skipped on reading, so
                        // _netId and _moonSrc never come back from the file.
                        if (k == "network" || k == "moonfile") continue;
                        // versionurl：保存过的更新清单地址
                        if (k == "versionurl")
                        {
                            // A saved address goes into both lists. _fileVerUrls holds only what
                            // came from the file and is what SaveParams writes back; _versionUrls
                            // may also gain the default address below.
                            if (v.Length > 0 && !_versionUrls.Contains(v)) _versionUrls.Add(v);
                            if (v.Length > 0 && !_fileVerUrls.Contains(v)) _fileVerUrls.Add(v);
                        }
                        else if (k == "moonpending")
                        {   // 之前手动加进来、待上线的 moon 文件（原样保持）
                            // A pending moon survives only while its file still exists. A vanished
                            // path is dropped here, so it disappears from the file on the next
                            // save.
                            if (v.Length > 0 && File.Exists(v) && !_pendMoons.Contains(v)) _pendMoons.Add(v);
                        }
                        else if (k == "netpending")
                        {   // 之前手动加进来、待加入的网络 ID（16 位）
                            // Only the length is checked here, not the characters, and duplicates
                            // are kept out.
                            if (v.Length == 16 && !_pendNets.Contains(v)) _pendNets.Add(v);
                        }
                    }
                }
            }
            catch { }
            // 命令行参数
            if (args != null)
            {
                // Arguments are read in flag/value pairs; a flag at the very end with no value is
                // ignored. If a flag repeats, the later value wins, e.g. "-net a /net b" leaves b.
                for (int i = 0; i + 1 < args.Length; i++)
                {
                    string a = args[i].TrimStart('-', '/').ToLower();
                    if (a == "net" || a == "network") _netId = args[i + 1];
                    else if (a == "moon" || a == "moonfile")
                    {
                        _moonSrc = args[i + 1];
                        if (_moonSrc.Length > 0) _pkgMoon = null;   // 填了外部路径，别再用预嵌入的 moon
                    }
                }
            }
            // 去分隔符、转小写
            _netId = CleanHex(_netId);
            // 超过 16 位只取前 16 位
            if (_netId.Length > 16) _netId = _netId.Substring(0, 16);
            // 预置更新源兜底；还没保存过清单地址时顺手存一份
            {
                // Any exception from DefaultVersionUrl is swallowed, leaving the lists unchanged.
                // The default is written to disk only when the file had no versionurl lines at
                // all.
                string def = "";
                try
                {
                    def = DefaultVersionUrl();
                    if (def.Length > 0 && !_versionUrls.Contains(def)) _versionUrls.Add(def);
                    if (def.Length > 0 && _fileVerUrls.Count == 0 && _cfgFile != null)
                    {
                        _fileVerUrls.Add(def);
                        SaveParams();
                    }
                }
                catch { }
            }
            // An all-zero ID counts as no network.
            if (_netId == new string('0', 16)) _netId = "";
            // A moon path that doesn't exist is cleared, so later code only sees an empty path or
            // an existing file.
            if (_moonSrc.Length > 0 && !File.Exists(_moonSrc)) _moonSrc = "";
            // 刚集成过时留下的 justbundled.txt：读出来拼成提示，读完删掉
            {
                try
                {
                    // This is the same folder as params.txt, built again here because this block
                    // has its own try.
                    string toolDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZeroTierMoonSetup");
                    string bundledFile = Path.Combine(toolDir, "justbundled.txt");
                    if (File.Exists(bundledFile))
                    {
                        string[] ls = File.ReadAllLines(bundledFile);
                        var nets = new System.Collections.Generic.List<string>();
                        var moons = new System.Collections.Generic.List<string>();
                        // The first line that is exactly "--" after trimming divides the file: the
                        // lines before it are network IDs and the lines after it are moon paths.
                        // Blank lines are skipped on both sides.
                        int sep = -1; for (int i = 0; i < ls.Length; i++) if (ls[i].Trim() == "--") { sep = i; break; }
                        int ne = sep < 0 ? ls.Length : sep;
                        for (int i = 0; i < ne; i++) { string v = ls[i].Trim(); if (v.Length > 0) nets.Add(v); }
                        if (sep >= 0) for (int i = sep + 1; i < ls.Length; i++) { string v = ls[i].Trim(); if (v.Length > 0) moons.Add(v); }
                        // 旧格式（首行网络ID、次行 moon 路径、没有分隔行）也兼容
                        if (sep < 0 && ls.Length > 1 && ls[1].Trim().Length > 0)
                        {
                            nets.Clear(); moons.Clear();
                            if (ls[0].Trim().Length > 0) nets.Add(ls[0].Trim());
                            moons.Add(ls[1].Trim());
                        }
                        // A single non-blank line becomes the only network ID, which gives the
                        // same result as the first loop.
                        if (sep < 0 && ls.Length <= 1 && ls.Length > 0 && ls[0].Trim().Length > 0)
                        {   // 只有一行没分隔行 → 当网络 ID
                            nets.Clear(); nets.Add(ls[0].Trim());
                        }
                        // Entries are joined with the Chinese enumeration comma, e.g. ["a","b"]
                        // gives "a、b".
                        string nstr = ""; for (int i = 0; i < nets.Count; i++) nstr += (i > 0 ? "、" : "") + nets[i];
                        string mstr = ""; for (int i = 0; i < moons.Count; i++) mstr += (i > 0 ? "、" : "") + moons[i];
                        // If no ID was listed, the note falls back to the current _netId. If no
                        // moon was listed, the note says none was bundled.
                        _bundledNote = "已集成到本 exe：网络 ID " + (nstr.Length > 0 ? nstr : _netId) + (mstr.Length > 0 ? "，moon 文件 " + mstr : "（没集成 moon）");
                        // Deleting the file after reading shows the note only once. If reading
                        // throws, the file stays and is read again on the next start.
                        File.Delete(bundledFile);
                    }
                }
                catch { }
            }
        }
        // 从 moon 文件名/路径里猜 16 位网络 ID
        //   1. 文件名里带 10~16 位十六进制 → 取它，前面补零到 16 位
        //   2. 集成名形如 talsanix-<netid>.moon → 正则已经能命中 netid 部分
        //   3. 都不对 → 返回 ""
        private static string GuessMoonId(string path)
        {
            try
            {
                // A null path becomes "", which matches nothing, so the method returns "".
                string name = Path.GetFileNameWithoutExtension(path ?? "").ToLower();
                // 先找 10~16 位 hex
                var m = System.Text.RegularExpressions.Regex.Match(name, "[0-9a-f]{10,16}");
                if (m.Success)
                {
                    string id = m.Value;
                    if (id.Length > 16) id = id.Substring(id.Length - 16);
                    // For example, a 12-digit match "a1b2c3d4e5f6" becomes "0000a1b2c3d4e5f6".
                    return id.PadLeft(16, '0');  // 规范化到 16
                }
            }
            catch { }
            return "";
        }
        // 清整一段文本只留十六进制（去空格/冒号/横线/下划线/换行）
        //   并且混进乱七八糟字符时不留半截数据去骗用户（敲错字、中途按删除…）
        private static string CleanHex(string s)
        {
            if (s == null) return "";
            var h = new StringBuilder();
            // The string is trimmed and lowercased first, so uppercase hex is accepted. A tab or a
            // full-width space is not in the skip list, so it makes the whole result "".
            foreach (char c in s.Trim().ToLower())
            {
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')) h.Append(c);
                else if (c == ' ' || c == ':' || c == '-' || c == '_' || c == '\r' || c == '\n') continue;
                else return "";   // 含乱七八糟字符 → 整体当非法，不部分采用
            }
            // The result may be any length, including zero; callers check for 16 themselves.
            return h.ToString();
        }
        // 参数写到 params.txt（下一次启动还在）
        private void SaveParams()
        {
            try
            {
                // Nothing is written before LoadParams has set the path.
                if (_cfgFile == null) return;
                var sb = new StringBuilder();
                // The whole file is rebuilt from memory on every call, in a fixed order of keys.
                // Only _fileVerUrls is saved, so an address that exists only in _versionUrls never
                // reaches disk.
                sb.Append("network=" + _netId + "\r\n");
                sb.Append("moonfile=" + _moonSrc + "\r\n");
                for (int i = 0; i < _pendMoons.Count; i++) sb.Append("moonpending=" + _pendMoons[i] + "\r\n");
                for (int i = 0; i < _pendNets.Count; i++) sb.Append("netpending=" + _pendNets[i] + "\r\n");
                for (int i = 0; i < _fileVerUrls.Count; i++) sb.Append("versionurl=" + _fileVerUrls[i] + "\r\n");
                // Encoding.UTF8 writes a byte-order mark, and File.ReadAllLines detects it, so the
                // first key still parses on the next start.
                File.WriteAllText(_cfgFile, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// This overload passes a dark blue to the three-argument MakeLink.
        /// </summary>
        private static Label MakeLink(string text, Font f) { return MakeLink(text, f, Color.FromArgb(0, 90, 158)); }
        private static Button MakeBtn(string text, Font f, Color fore, int minW)
        {
            // 宽度随文字自动伸缩，不小于 minW
            return new Button
            {
                Text = text, Font = f, ForeColor = fore,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(minW, 30),
                Padding = new Padding(8, 0, 8, 0),
                Cursor = Cursors.Hand
            };
        }
        // 文字链接（自动大小）。颜色由参数给，默认深蓝。
        private static Label MakeLink(string text, Font f, Color c)
        {
            // The background is the same near-white as the ▼ arrows, so the link and the arrows
            // blend into the same panel.
            return new Label { Text = text, AutoSize = true, ForeColor = c, BackColor = Color.FromArgb(252, 252, 252), Font = f, Cursor = Cursors.Hand };
        }

        // 按面板宽度重新摆引导行：两个框、两个 ▼、挑 moon 的链接和右侧四个按钮
        private void ArrangeParamTail()
        {
            try
            {
                // The method returns until all these controls exist, so an early resize event does
                // nothing.
                if (_paramPanel == null || _lblNetCap == null || _lblMoonCap == null || _btnClear == null || _tbNet == null || _lblMoon == null
                    || _ddNet == null || _ddMoon == null || _btnPickMoon == null || _btnBundle == null || _btnUninstall == null) return;
                int cw = _paramPanel.ClientSize.Width;
                // Below 600 px the controls keep their previous positions.
                if (cw < 600) return;
                int right = cw - 8;
                int top = 10;
                // _realH is used when it is positive; otherwise the text box's current height is
                // used.
                int boxH = _realH > 0 ? _realH : _tbNet.Height;
                int btnTop = top + boxH + 6;
                int netLeft = _lblNetCap.Right + 6;
                var flags = TextFormatFlags.NoPadding;
                var big = new Size(int.MaxValue, int.MaxValue);

                // 网络 ID 框：按 16 个数字的宽度来
                int hexW = TextRenderer.MeasureText(new string('0', 16), _tbNet.Font, big, flags).Width;
                if (hexW < 60) hexW = 60;
                // For example, hexW=120 gives (135/16)*15+14 = 8*15+14 = 134 px.
                int netW = (hexW + 15) / 16 * 15 + 14;
                int netMinW = netW;

                // moon 框：放得下一个 moon 文件名，也放得下提示语
                int moonTextW = TextRenderer.MeasureText("000000a1b2c3d4e5.moon", _lblMoon.Font, big, flags).Width;
                if (moonTextW < 80) moonTextW = 80;
                // For example, moonTextW=150 gives (170/21)*22+18 = 8*22+18 = 194 px. The box is
                // then widened if the hint text needs more room.
                int moonW = (moonTextW + 20) / 21 * 22 + 18;
                int hintW = TextRenderer.MeasureText("点右边 ▼ 有更多  ", _lblMoon.Font, big, flags).Width + 8;
                if (hintW > moonW) moonW = hintW;

                // 放不下时先压 moon 框（最少 150），再压网络 ID 框
                int need = netLeft + netW + 2 + 18 + 8 + _lblMoonCap.Width + 6 + moonW + 8 + 18 + 10 + _btnPickMoon.Width;
                int room = right - 8;
                if (need > room)
                {
                    // The cut stops at 150 px, and a box already narrower than that isn't cut. For
                    // example, with an overflow of 60 and moonW=194, the cut is min(60, 44) = 44,
                    // leaving 150.
                    int cut = Math.Min(need - room, Math.Max(0, moonW - 150));
                    moonW -= cut;
                    need -= cut;
                }
                if (need > room)
                {
                    int cut = Math.Min(need - room, Math.Max(0, netW - netMinW));
                    netW -= cut;
                    need -= cut;
                }

                // Both boxes and both arrows share the same top and height. The caption and the
                // link use their own _lblY and _linkY so their text lines up.
                _tbNet.SetBounds(netLeft, top, netW, boxH);
                _ddNet.SetBounds(_tbNet.Right + 2, top, 18, boxH);
                _lblMoonCap.Location = new Point(_ddNet.Right + 8, _lblY);
                _lblMoon.SetBounds(_lblMoonCap.Right + 6, top, moonW, boxH);
                _ddMoon.SetBounds(_lblMoon.Right + 8, top, 18, boxH);
                _btnPickMoon.Location = new Point(_ddMoon.Right + 10, _linkY);

                // 右侧按钮从右往左排成一行
                _btnUninstall.Location = new Point(right - _btnUninstall.Width, btnTop);
                _btnFixUi.Location = new Point(_btnUninstall.Left - 8 - _btnFixUi.Width, btnTop);
                _btnClear.Location = new Point(_btnFixUi.Left - 8 - _btnClear.Width, btnTop);
                _btnBundle.Location = new Point(_btnClear.Left - 8 - _btnBundle.Width, btnTop);
                SyncNetPlaceholder();
            }
            catch { }
        }

        // 框右侧的 ▼ 小箭头
        private static Label MakeArrow(Font f)
        {
            // AutoSize is off, so the 18-px width set in ArrangeParamTail decides the arrow's
            // size.
            return new Label
            {
                Text = "▼", AutoSize = false,
                ForeColor = Color.FromArgb(224, 108, 16),
                BackColor = Color.FromArgb(252, 252, 252),
                Font = new Font(f.FontFamily, 7.5f),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter
            };
        }

        // 不出提示地加一个待加入的网络 ID（不合法、本机已加入或已在列表里就跳过）
        private void AddPendingNetQuiet(string id)
        {
            // This uses the same checks as AddPendingNet, but it does not test _running/_checking
            // and gives no status message or log line.
            id = CleanHex(id);
            if (id.Length > 16) id = id.Substring(0, 16);
            if (id.Length != 16 || id == new string('0', 16)) return;
            // Each _liveNets row holds the ID at [0] and the IP at [1]. IDs are compared
            // case-insensitively.
            foreach (var row in _liveNets) { if (string.Equals(row[0], id, StringComparison.OrdinalIgnoreCase)) return; }
            if (_pendNets.Contains(id)) return;
            _pendNets.Add(id);
            SaveParams();
            // _homeBuilt is cleared so the home view is rebuilt to include the new ID.
            _homeBuilt = false;
        }

        // 把框里的网络 ID 加进「已添加」（只登记，不真正加入）
        private void AddPendingNet()
        {
            // Nothing is changed while a job or a check is running.
            if (_running || _checking) { Status("正在干活，等它跑完再加", CWarn); return; }
            // Both ASCII and full-width spaces are removed first, because CleanHex would reject
            // the whole string over a full-width space.
            string s = (_tbNet != null ? _tbNet.Text : "").Replace(" ", "").Replace("\u3000", "").Trim();
            s = CleanHex(s);
            if (s.Length > 16) s = s.Substring(0, 16);
            if (s.Length != 16 || s == new string('0', 16))
            {
                // The count shown is the length after cleaning, so any stray character reports 0
                // digits.
                Status("网络 ID 要 16 位十六进制才加得进去（现在 " + s.Length + " 位）", CWarn);
                return;
            }
            foreach (var row in _liveNets)
            {
                if (string.Equals(row[0], s, StringComparison.OrdinalIgnoreCase))
                { Status("这个网本机已经加入了：" + s + "，不用重复添加", CInfo); return; }
            }
            if (_pendNets.Contains(s)) { Status("这个 ID 已经在「已添加」里了：" + s, CInfo); return; }
            // Unlike AddPendingNetQuiet, this leaves _homeBuilt as it is.
            _pendNets.Add(s);
            SaveParams();
            LogFileOnly("添加待加入的网络 ID：" + s, "INFO");
            Status("已添加网络 ID " + s + "（还没加入，点 ▼ 能看到，点按钮才真正加入）— 现在共 " + _pendNets.Count + " 个待加入", CInfo);
        }

        private void RemovePendingNet(string id)
        {
            // Remove returns false for an ID that isn't in the list, so nothing is saved or
            // reported. Only the list entry goes; the machine's network membership is untouched.
            if (!_pendNets.Remove(id)) return;
            SaveParams();
            Status("已从「已添加」里移掉网络 ID " + id + "（本机网络没动）", CInfo);
            _homeBuilt = false;
        }

        private void RemovePendingMoon(string path)
        {
            // The moon label is refreshed because it may show the pending count.
            if (!_pendMoons.Remove(path)) return;
            SaveParams();
            UpdateMoonLabel();
            Status("已从「已添加」里移掉 " + Path.GetFileName(path) + "（moons.d 没动）", CInfo);
            _homeBuilt = false;
        }

        // 网络 ID 框右侧 ▼ 下拉：本机已加入 / 已添加待加入 / exe 里集成的，最后是「删除网络」子菜单
        private void ShowNetMenu()
        {
            try
            {
                // The menu is built anew each time it opens, so the counts and labels match the
                // lists at that moment.
                var menu = new ContextMenuStrip { Font = new Font("Microsoft YaHei UI", 9f), ShowImageMargin = false };
                // The last menu shown, of either ▼, goes with its font as this one replaces it.
                if (_lastMenu != null) { Font oldFont = _lastMenu.Font; _lastMenu.Dispose(); oldFont.Dispose(); }
                _lastMenu = menu;

                menu.Items.Add(new ToolStripMenuItem("本机已加入的网络（" + _liveNets.Count + " 个）") { Enabled = false });
                if (_liveNets.Count == 0)
                    menu.Items.Add(new ToolStripMenuItem("（本机还没加入任何网络）") { Enabled = false });
                foreach (var row in _liveNets)
                {
                    // Each handler captures its own ID and fills the box with it.
                    string pick = row[0];
                    string ip = row[1];
                    var item = new ToolStripMenuItem(pick + (ip.Length > 0 ? "    " + ip : "    （还没分到 IP）"));
                    item.ToolTipText = "点一下：把这个网络 ID 填进左边的框";
                    item.Click += (s, e) =>
                    {
                        // The busy check runs at click time, not when the menu is built.
                        if (_running || _checking) { Status("正在干活，等它跑完再换", CWarn); return; }
                        if (_tbNet != null) _tbNet.Text = pick;
                        SyncNetFromBox();
                        Status("已选本机网络 " + pick + "（要改就点按钮）", CInfo);
                    };
                    menu.Items.Add(item);
                }

                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(new ToolStripMenuItem("已添加的网络 ID（" + _pendNets.Count + " 个，还没加入）") { Enabled = false });
                if (_pendNets.Count == 0)
                    menu.Items.Add(new ToolStripMenuItem("（没有 —— 框里填 16 位再敲回车就加进来）") { Enabled = false });
                foreach (string pend in _pendNets)
                {
                    string pick = pend;
                    var item = new ToolStripMenuItem(pick + "    （未加入）");
                    item.ToolTipText = "点一下：把它填进左边的框，再点按钮加入";
                    item.Click += (s, e) =>
                    {
                        if (_running || _checking) { Status("正在干活，等它跑完再换", CWarn); return; }
                        if (_tbNet != null) _tbNet.Text = pick;
                        SyncNetFromBox();
                        Status("已填进框： " + pick + "（点按钮才真正加入）", CInfo);
                    };
                    menu.Items.Add(item);
                }

                if (_pkgNets.Count > 0)
                {
                    menu.Items.Add(new ToolStripSeparator());
                    menu.Items.Add(new ToolStripMenuItem("这个 EXE 里集成的网络 ID（" + _pkgNets.Count + " 个）") { Enabled = false });
                    foreach (string pkg in _pkgNets)
                    {
                        string pick = pkg;
                        // inHere is worked out when the menu is built, and the click message
                        // reuses that value.
                        bool inHere = false;
                        foreach (var row in _liveNets)
                            if (string.Equals(row[0], pick, StringComparison.OrdinalIgnoreCase)) inHere = true;
                        var item = new ToolStripMenuItem(pick + (inHere ? "    （本机已加入）" : "    （本机还没加入）"));
                        item.ToolTipText = "点一下：把这个 ID 填进左边的框，再点主按钮就加入这个网";
                        item.Click += (s, e) =>
                        {
                            if (_running || _checking) { Status("正在干活，等它跑完再换", CWarn); return; }
                            if (_tbNet != null) _tbNet.Text = pick;
                            SyncNetFromBox();
                            Status(inHere ? "已填进框：" + pick + "（本机已经在这个网里）" : "已填进框：" + pick + "（点主按钮「加入网络」才真正加入）", CInfo);
                        };
                        menu.Items.Add(item);
                    }
                }

                // The delete submenu appears only when at least one of the three lists has
                // entries.
                if (_liveNets.Count > 0 || _pendNets.Count > 0 || _pkgNets.Count > 0)
                {
                    menu.Items.Add(new ToolStripSeparator());
                    var del = new ToolStripMenuItem("删除网络（选一个删）");
                    foreach (var row in _liveNets)
                    {
                        string victim = row[0];
                        string ip = row[1];
                        var item = new ToolStripMenuItem("退出 " + victim + (ip.Length > 0 ? "    " + ip : ""));
                        // Joined networks go to DeleteNetwork, while pending ones only leave the
                        // list through RemovePendingNet.
                        item.Click += (s, e) => DeleteNetwork(victim);
                        del.DropDownItems.Add(item);
                    }
                    // A separator is added only when both groups are present.
                    if (_liveNets.Count > 0 && _pendNets.Count > 0) del.DropDownItems.Add(new ToolStripSeparator());
                    foreach (string pend in _pendNets)
                    {
                        string victim = pend;
                        var item = new ToolStripMenuItem("移掉 " + victim + "    （还没加入）");
                        item.Click += (s, e) => RemovePendingNet(victim);
                        del.DropDownItems.Add(item);
                    }
                    if (_pkgNets.Count > 0)
                    {
                        del.DropDownItems.Add(new ToolStripSeparator());
                        for (int k = 0; k < _pkgNets.Count; k++)
                        {
                            // A for-loop variable is shared across iterations, so without this
                            // copy every handler would see k == _pkgNets.Count.
                            int idx = k;
                            var item = new ToolStripMenuItem("移掉 " + _pkgNets[k] + "    （exe 里集成的，删掉这项）");
                            item.Click += (s, e) => RemovePkgNet(idx);
                            del.DropDownItems.Add(item);
                        }
                    }
                    menu.Items.Add(del);
                }
                // The menu opens just below the ▼ arrow.
                menu.Show(_ddNet, new Point(0, _ddNet.Height));
            }
            catch (Exception ex)
            {
                // Any exception while building or showing the menu ends up here, as a red status
                // line.
                Status("打开下拉失败：" + ex.Message, CErr);
            }
        }

        // exe 里集成的第 idx 个 moon 是否已经在 moons.d 里
        private bool PkgMoonInstalled(int idx)
        {
            try
            {
                // An out-of-range index counts as not installed.
                if (idx < 0 || idx >= _pkgMoonList.Count) return false;
                // A missing name gives an empty ID, so both tests below fail and the result is
                // false.
                string name = idx < _pkgMoonNames.Count ? _pkgMoonNames[idx] : "";
                string id = GuessMoonId(name);
                var files = MoonFiles();
                foreach (string file in files)
                {
                    string have = Path.GetFileNameWithoutExtension(file).ToLower();
                    // A match means the guessed ID, or its ShortId form, appears in the installed
                    // base name. For example, bundled "talsanix-000000a1b2c3d4e5.moon" matches an
                    // installed "000000a1b2c3d4e5.moon".
                    if (id.Length == 16 && (have.Contains(id) || have.Contains(ShortId(id)))) return true;
                    // The second test is an exact, case-insensitive match of the base name.
                    if (name.Length > 0 && have == Path.GetFileNameWithoutExtension(name).ToLower()) return true;
                }
            }
            catch { }
            return false;
        }

        // 手动加进来的 moon 文件是否已经在 moons.d 里（同名或同 ID）
        private bool MoonFileInstalled(string path)
        {
            // A null or empty path counts as not installed.
            if (path == null || path.Length == 0) return false;
            try
            {
                string id = GuessMoonId(Path.GetFileName(path));
                string name = Path.GetFileNameWithoutExtension(path).ToLower();
                var files = MoonFiles();
                foreach (string file in files)
                {
                    string have = Path.GetFileNameWithoutExtension(file).ToLower();
                    // This uses the same two tests as PkgMoonInstalled, with the exact base-name
                    // match tried first.
                    if (have == name) return true;
                    if (id.Length == 16 && (have.Contains(id) || have.Contains(ShortId(id)))) return true;
                }
            }
            catch { }
            return false;
        }

        // 还没装上的 moon 个数（手动添加的 + exe 里集成的）
        private int PendingMoonCount()
        {
            int n = 0;
            foreach (string p in _pendMoons)
                if (File.Exists(p) && !MoonFileInstalled(p)) n++;
            for (int i = 0; i < _pkgMoonList.Count; i++)
                if (!PkgMoonInstalled(i)) n++;
            return n;
        }

        // 动 moon 之前的关卡：ZeroTier 要可用、服务要在运行
        private bool MoonGateOk(string what)
        {
            // The checks run in order: the client must be usable first, then its service must be
            // running. The first one that fails decides the log and status text.
            if (!_usable)
            {
                // A non-empty _residueNote changes both the reason given and the button the user
                // is told to press.
                string why = _residueNote.Length > 0 ? _residueNote : "这台机器没装 ZeroTier";
                Log("拦住了：ZeroTier 不可用（" + why + "），不" + what, "ERR");
                Status("ZeroTier 还没装好，不能" + what + " —— 先点「" + (_residueNote.Length > 0 ? "重新安装 ZeroTier" : "安装 ZeroTier") + "」把它装好", CErr);
                return false;
            }
            // Only the exact, case-sensitive state string "Running" passes.
            if (_svcState != "Running")
            {
                Log("拦住了：服务 " + SvcText(_svcState) + "，不" + what + "（得先把服务跑起来）", "ERR");
                Status("ZeroTier 服务没在运行（" + SvcText(_svcState) + "），不能" + what + " —— 先启动服务", CErr);
                return false;
            }
            return true;
        }
    }
}
