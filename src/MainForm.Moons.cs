/*
 * Manages relay ("moon") files for the local ZeroTier install: it installs bundled byte payloads
 * or user-picked .moon files into moons.d under the data directory, lists and deletes them from a
 * drop-down menu, leaves networks and validates the network ID box. Both install paths follow the
 * same sequence. They refuse to start while _running or _checking is set, then set _running and
 * start a background thread. The thread writes each file, restarts the service once and polls
 * listmoons, then refreshes the cached moon state. The thread's finally block clears _running,
 * restores the buttons through Ui and runs a fresh environment detection after WaitDetectIdle.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ServiceProcess;
using System.IO;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Microsoft.Win32;

namespace TalsaNix
{
    public partial class MainForm : Form
    {
        // ==================== moon：exe 里集成的 moon ====================

        // 把 exe 里集成的一个 moon 写进 moons.d。idx = 第几个（-1 = 把还没装的全装上）
        void PutPkgMoons(int idx)
        {
            // Refuses while another install or check is in progress. Every action that touches
            // moons.d or the service opens with this same guard, because the worker threads share
            // these flags and the data directory.
            if (_running || _checking) { Status("正在干活，等它跑完再装", CWarn); return; }
            if (!MoonGateOk("装 moon")) return;
            if (_dataDir == null || !Directory.Exists(_dataDir))
            { Status("找不到 ZeroTier 数据目录，装不了 moon", CErr); return; }

            // datas and names are parallel lists: entry k of each describes the same bundled moon,
            // and the worker loop indexes both with one counter.
            List<byte[]> datas = new List<byte[]>();
            List<string> names = new List<string>();
            for (int i = 0; i < _pkgMoonList.Count; i++)
            {
                // With idx = 1 and three bundled moons, only index 1 is taken, even if it is
                // already installed. With idx = -1, every index that PkgMoonInstalled reports as
                // missing is taken.
                if (idx >= 0 && i != idx) continue;                       // 只装指定那一个
                if (idx < 0 && PkgMoonInstalled(i)) continue;             // 装全部时只装还没装的
                datas.Add(_pkgMoonList[i]);
                // When _pkgMoonNames is shorter than _pkgMoonList, the name is built from the
                // position, so index 2 becomes "moon3.moon".
                names.Add(i < _pkgMoonNames.Count ? _pkgMoonNames[i] : ("moon" + (i + 1) + ".moon"));
            }
            // Reached when nothing qualifies, e.g. idx = -1 with every bundled moon already
            // installed, or an idx beyond the list.
            if (datas.Count == 0) { Status("exe 里的 moon 都已经装过了，没有要装的", CInfo); return; }

            // Set on the calling thread before the worker starts, so a second click arriving
            // before the thread runs is already refused. Only the finally block clears it.
            _running = true;
            // Button and progress changes go through Ui so they run on the form's thread, while
            // the worker below calls Status and Log directly.
            Ui(delegate {
                _btnStart.Enabled = false; _btnStart.Text = "执行中…";
                _btnCheck.Enabled = false; _btnInstall.Enabled = false;
                SetBar(true); Status("正在把 exe 里的 " + datas.Count + " 个 moon 放进 moons.d…", CWarn);
            });

            Thread th = new Thread(delegate() {
                try {
                    string dst = Path.Combine(_dataDir, "moons.d");
                    // moons.d may not exist yet, so it is created before any write.
                    if (!Directory.Exists(dst)) Directory.CreateDirectory(dst);
                    Log("================ 装 exe 里的 moon ================", "INFO");
                    int wrote = 0;
                    for (int i = 0; i < datas.Count; i++)
                    {
                        string want = GuessMoonId(names[i]);
                        // A 16-character result from GuessMoonId becomes the file name, so the
                        // moon lands as <ID>.moon. Any other result keeps the bundled base name.
                        string name = want.Length == 16 ? want : Path.GetFileNameWithoutExtension(names[i]);
                        string path = Path.Combine(dst, name + ".moon");
                        try {
                            // When SameBytes reports a match, the write is skipped, so
                            // reinstalling leaves the file untouched. Both branches count toward
                            // wrote.
                            if (!SameBytes(path, datas[i]))
                            { File.WriteAllBytes(path, datas[i]); Log("已写入 " + Path.GetFileName(path) + "（" + datas[i].Length + " 字节）", "OK"); }
                            else Log("已经在位、内容一致：" + Path.GetFileName(path), "OK");
                            wrote++;
                        } catch (Exception ex) { Log("写 " + Path.GetFileName(path) + " 失败：" + ex.Message, "ERR"); }
                    }
                    // The service is restarted once for the whole batch rather than per file, and
                    // not at all when every write failed.
                    if (wrote > 0) {
                        Log("重启服务让 ZeroTier 一次性加载…", "INFO");
                        RestartService();
                        // 重启完再点：服务认 moon 有延迟，只看一眼常常还是空的
                        List<string> ids = new List<string>();
                        // Polls up to 8 times with 2-second pauses, each listmoons call allowed up
                        // to 12 seconds. It stops early once the service lists at least as many
                        // moons as were written: with wrote = 2 and two listed on the second poll,
                        // it stops after about 4 seconds.
                        for (int i = 0; i < 8; i++) { Thread.Sleep(2000); ids = MoonIds(RunCli("listmoons", 12000)); if (ids.Count >= wrote) break; }
                        FillMoonAll();
                        // Cached moon state is refreshed from the final poll and from disk, so the
                        // label and menu show the result without waiting for the next detection.
                        _moonLoaded = ids.Count > 0;
                        _moonFile = AnyMoonFile();
                        _moonState = MoonStateText();
                        string msg = "已放进 " + wrote + " 个 moon 文件" +
                            (ids.Count > 0 ? "，服务里现在挂着 " + ids.Count + " 个" : "，但服务一个都没挂上 —— 这几个文件本身可能无效");
                        Status(msg, ids.Count > 0 ? COk : CWarn); _paramErrAt = DateTime.Now;
                    } else Status("一个都没装成，看日志", CErr);
                    Log("================ 结束 ================", "INFO");
                } catch (Exception ex) { Log("装 exe 里的 moon 出错：" + ex.Message, "ERR"); Status("装 moon 出错：" + ex.Message.Split('\n')[0], CErr); }
                finally
                {
                    // Cleared in finally so an exception never leaves every action locked out.
                    _running = false;
                    Ui(delegate {
                        SetBar(false); _btnStart.Enabled = true; _btnStart.Text = StartButtonText();
                        _btnCheck.Enabled = true; _btnInstall.Enabled = true; UpdateMoonLabel();
                    });
                    // Waits for any running detection to finish, then starts a quiet one (false)
                    // so the rebuilt home view reflects the new files.
                    _homeBuilt = false; WaitDetectIdle(); DetectEnvironment(false);
                }
            });
            // A background thread does not keep the process alive if the form closes mid-install.
            th.IsBackground = true; th.Start();
        }

        // 展开整个已装/已添加的 moon 列表
        void ShowMoonMenu()
        {
            try
            {
                // The menu is rebuilt from current state each time it opens, so every count and
                // "installed" marker reflects the moment of the click.
                ContextMenuStrip m = new ContextMenuStrip(); m.Font = new Font("Microsoft YaHei UI", 9f);
                // The last menu shown, of either ▼, goes with its font as this one replaces it.
                if (_lastMenu != null) { Font oldFont = _lastMenu.Font; _lastMenu.Dispose(); oldFont.Dispose(); }
                _lastMenu = m;
                m.ShowImageMargin = false;
                List<string> files = MoonFiles();
                // Installing needs both a usable ZeroTier install and a running service. This one
                // flag disables the install items below and selects the warning text.
                bool canMove = _usable && _svcState == "Running";

                // 没装好 ZeroTier 或服务没起来 —— moon 根本进不去 moons.d，菜单里提前说清楚
                if (!canMove)
                {
                    // _usable tells the two failure cases apart: installed with the service
                    // stopped, versus not installed at all.
                    ToolStripMenuItem no = new ToolStripMenuItem(
                        _usable ? "ZeroTier 服务没在跑 —— 先启动服务，才能装 moon" : "ZeroTier 还没装 —— 先装 ZeroTier，才能装 moon");
                    no.Enabled = false; no.ForeColor = CErr; m.Items.Add(no);
                    m.Items.Add(new ToolStripSeparator());
                }

                // 本机已装的 moon（服务 listmoons + moons.d 并集）
                ToolStripMenuItem h1 = new ToolStripMenuItem("已装的 moon（运行中 " + _moonAll.Count + " 个 / 磁盘 " + files.Count + " 个）");
                h1.Enabled = false; m.Items.Add(h1);
                // The placeholder line appears only when both the running list and the disk list
                // are empty.
                if (_moonAll.Count == 0 && files.Count == 0)
                {
                    ToolStripMenuItem none = new ToolStripMenuItem("（还没装 moon，点「选择 moon 文件」装一个）");
                    none.Enabled = false; m.Items.Add(none);
                }
                // listmoons 有记录的，标出端点
                for (int i = 0; i < _moonAll.Count; i++)
                {
                  // Each _moonAll entry is read as a pair: [0] is the moon ID and [1] its
                  // endpoint, which may be empty.
                  string mi = _moonAll[i][0], ep = _moonAll[i][1];
                  ToolStripMenuItem it = new ToolStripMenuItem(mi + (ep.Length > 0 ? "    →  " + ep : "    （没读到端点）"));
                  it.ToolTipText = "点一下：选这个 moon";
                  // Copies of loop values (pickId here; one, idx and victim below) are needed
                  // because anonymous methods capture the for-loop variable itself. By the time an
                  // item is clicked, that variable holds its final value.
                  string pickId = mi;
                  it.Click += delegate(object s, EventArgs e)
                {
                	  string f = FileOfMoonId(pickId);   // 找不到对应的 .moon 文件就报错
                        if (f.Length == 0) { Status("找不到 " + pickId + " 对应的 .moon 文件", CErr); return; }
                	// Picking a listed moon only changes and saves the current selection; nothing
                	// is written to moons.d.
                	_moonSrc = f; UpdateMoonLabel(); SaveParams(); Status("当前 moon 换成 " + Path.GetFileName(f), CInfo); };
                    m.Items.Add(it);
                }

                // 已选但没装的 moon，点一条就单独装那一个
                m.Items.Add(new ToolStripSeparator());
                ToolStripMenuItem hp = new ToolStripMenuItem("已添加的 moon（" + _pendMoons.Count + " 个，还没装进 moons.d）"); hp.Enabled = false;
                m.Items.Add(hp);
                if (_pendMoons.Count == 0)
                {
                    ToolStripMenuItem none = new ToolStripMenuItem("（没有 —— 点「选择 moon 文件」挑，可多选）");
                    none.Enabled = false; m.Items.Add(none);
                }
                for (int i = 0; i < _pendMoons.Count; i++)
                {
                    string f = _pendMoons[i];
                    string id = GuessMoonId(Path.GetFileName(f));
                    ToolStripMenuItem it = new ToolStripMenuItem(Path.GetFileName(f) + (id.Length == 16 ? "    " + id : "") + "    （未装）");
                    it.ToolTipText = "点一下：把这个 moon 装进 moons.d（会重启一次服务）";
                    // Pending items stay listed but disabled when the service cannot take them,
                    // with the reason in the tooltip.
                    if (!canMove) { it.Enabled = false; it.ToolTipText = "ZeroTier 没装或服务没在跑，先把它装好/启动起来才能装 moon"; }
                    string one = f;
                    it.Click += delegate(object s, EventArgs e)
                    {
                        // Re-checks the busy flags at click time, since the menu may have opened
                        // before a job started.
                        if (_running || _checking) { Status("正在干活，等它跑完再装", CWarn); return; }
                        List<string> todo = new List<string>(); todo.Add(one);
                        // Installs just this one file through the same path as the batch install,
                        // including its single service restart.
                        PutMoonsNow(todo);
                    };
                    m.Items.Add(it);
                }
                // 「装 moon」：已添加的一次全装上，只重启一次服务
                if (_pendMoons.Count > 0)
                {
                    ToolStripMenuItem all = new ToolStripMenuItem("装 moon（" + _pendMoons.Count + " 个）");
                    all.ToolTipText = "点一下：把已添加的 moon 全部装进 moons.d（只重启一次服务）";
                    if (!canMove) { all.Enabled = false; all.ToolTipText = "ZeroTier 没装或服务没在跑，先把它装好/启动起来才能装 moon"; }
                    all.Click += delegate(object s, EventArgs e) { PutPendingMoons(); };
                    m.Items.Add(all);
                }

                // exe 里集成的 moon（可能多个），逐个列出来，每个都能单独装
                if (_pkgMoonList.Count > 0)
                {
                    m.Items.Add(new ToolStripSeparator());
                    // 统计还有几个没装
                    int unDone = 0;
                    // Counts bundled moons not yet installed for the header, e.g. 3 bundled with 1
                    // installed shows "2".
                    for (int j = 0; j < _pkgMoonList.Count; j++) if (!PkgMoonInstalled(j)) unDone++;
                    ToolStripMenuItem hk = new ToolStripMenuItem("这个 EXE 里集成的 moon（" + _pkgMoonList.Count + " 个，还没装 " + unDone + " 个）");
                    hk.Enabled = false; m.Items.Add(hk);
                    for (int i = 0; i < _pkgMoonList.Count; i++)
                    {
                        int idx = i;
                        string name = i < _pkgMoonNames.Count ? _pkgMoonNames[i] : ("moon" + (i + 1) + ".moon");
                        // Holds the byte length, or 0 for a null entry, so a missing payload does
                        // not throw while the menu is built.
                        int size = _pkgMoonList[i] != null ? _pkgMoonList[i].Length : 0;
                        // Installed status is captured when the menu is built, and the click
                        // handler uses this snapshot rather than checking again.
                        bool doneHere = PkgMoonInstalled(i);
                        ToolStripMenuItem it = new ToolStripMenuItem("  " + name + "    " + size + " 字节" + (doneHere ? "    （已装）" : "    （还没装，点一下装它）"));
                        it.ToolTipText = doneHere ? "这个已经在本机 moons.d 里了" : "点一下：把它从 exe 里写进 moons.d（会重启一次服务）";
                        // Items already installed stay clickable even when the service is down,
                        // since clicking them only reports status.
                        if (!doneHere && !canMove) { it.Enabled = false; it.ToolTipText = "ZeroTier 没装或服务没在跑，先把它装好/启动起来才能装 moon"; }
                        it.Click += delegate(object s, EventArgs e) { if (!doneHere) PutPkgMoons(idx); else Status(name + " 已经装过了", CInfo); };
                        m.Items.Add(it);
                    }
                }

                // 删除子菜单：磁盘上的、待装的、exe 里集成的
                if (files.Count > 0 || _pendMoons.Count > 0 || _pkgMoonList.Count > 0)
                {
                    m.Items.Add(new ToolStripSeparator());
                    ToolStripMenuItem del = new ToolStripMenuItem("删除 moon（选一个删）");
                    for (int i = 0; i < files.Count; i++)
                    {
                        string f = files[i];
                        // Matches the file against the running list to show its endpoint. Files
                        // the service has not listed show no arrow.
                        string ep = EndpointOfFile(f);
                        ToolStripMenuItem it = new ToolStripMenuItem(Path.GetFileName(f) + (ep.Length > 0 ? "    →  " + ep : ""));
                        string victim = f;
                        // Deleting a disk file asks for confirmation and restarts the service.
                        // Removing a pending entry below only edits the list.
                        it.Click += delegate(object s, EventArgs e) { DeleteMoon(victim); };
                        del.DropDownItems.Add(it);
                    }
                    // A separator is added only between two non-empty groups.
                    if (files.Count > 0 && _pendMoons.Count > 0) del.DropDownItems.Add(new ToolStripSeparator());
                    for (int i = 0; i < _pendMoons.Count; i++)
                    {
                        string f = _pendMoons[i];
                        ToolStripMenuItem it = new ToolStripMenuItem(Path.GetFileName(f) + "    （未装，只从列表移掉）");
                        string victim = f;
                        it.Click += delegate(object s, EventArgs e) { RemovePendingMoon(victim); };
                        del.DropDownItems.Add(it);
                    }
                    if (_pkgMoonList.Count > 0)
                    {
                        del.DropDownItems.Add(new ToolStripSeparator());
                        for (int i = 0; i < _pkgMoonList.Count; i++)
                        {
                            int idx = i;
                            string name = i < _pkgMoonNames.Count ? _pkgMoonNames[i] : ("moon" + (i + 1) + ".moon");
                            ToolStripMenuItem it = new ToolStripMenuItem(name + "    （exe 里集成的，删掉这项）");
                            it.Click += delegate(object s, EventArgs e) { RemovePkgMoon(idx); };
                            del.DropDownItems.Add(it);
                        }
                    }
                    m.Items.Add(del);
                }

                // Opens the menu directly under _ddMoon, aligned to its left edge.
                m.Show(_ddMoon, new Point(0, _ddMoon.Height));
            }
            catch (Exception ex) { Status("打开下拉失败：" + ex.Message, CErr); }
        }

        // zerotier 数据目录下的 moons.d 里列出的 .moon 文件
        List<string> MoonFiles()
        {
            List<string> outList = new List<string>();
            try
            {
                // Every failure path, including IO errors swallowed below, yields an empty list
                // rather than null, so callers can use Count directly.
                if (String.IsNullOrEmpty(_dataDir)) return outList;
                string dir = Path.Combine(_dataDir, "moons.d");
                if (!Directory.Exists(dir)) return outList;
                string[] fs = Directory.GetFiles(dir, "*.moon");
                // Sorted so the menu and the first-match searches in FileOfMoonId see files in a
                // stable name order.
                if (fs != null && fs.Length > 0) { Array.Sort(fs); outList.AddRange(fs); }
            }
            catch { }
            return outList;
        }

        // 按 moon ID 找那个文件（文件名就是 ID.moon 最准；没有的话退去找文件名里带那串 ID 的）
        string FileOfMoonId(string id)
        {
            try
            {
                List<string> fs = MoonFiles();
                for (int i = 0; i < fs.Count; i++)
                {
                    // The first pass compares the base name lower-cased and stripped of leading
                    // zeros against the stripped ID or ShortId(id). For example,
                    // 0000001234abcdef.moon matches the ID 0000001234abcdef.
                    string n = Path.GetFileNameWithoutExtension(fs[i]).ToLower().TrimStart('0');
                    if (n == id.TrimStart('0') || n == ShortId(id)) return fs[i];
                }
                // The second pass is looser: the first sorted file whose full name contains the ID
                // or its ShortId wins.
                for (int i = 0; i < fs.Count; i++)
                {
                    string n = Path.GetFileName(fs[i]).ToLower();
                    if (n.Contains(id) || n.Contains(ShortId(id))) return fs[i];
                }
            }
            catch { }
            // An empty string means not found; callers test Length.
            return "";
        }

        // 这个 .moon 文件对应 _moonAll 里的哪条端点（没有记录就空）
        string EndpointOfFile(string path)
        {
            try
            {
                // Uses the same containment test, from file name to endpoint, and the first
                // matching _moonAll entry wins.
                string name = Path.GetFileNameWithoutExtension(path).ToLower();
                for (int i = 0; i < _moonAll.Count; i++)
                {
                    string id = _moonAll[i][0].ToLower();
                    if (name.Contains(id) || name.Contains(ShortId(id))) return _moonAll[i][1];
                }
            }
            catch { }
            return "";
        }

        // 退出当前网络：跑 zerotier-cli leave <网络ID>，别的网络不动
        void DeleteNetwork(string id)
        {
            if (_running || _checking) { Status("正在干活，等它跑完再删", CWarn); return; }
            // Accepts only exactly 16 hex characters of either case, so a null, padded or short ID
            // is refused before any confirmation.
            if (id == null || !Regex.IsMatch(id, "^[0-9a-fA-F]{16}$")) { Status("网络 ID 不对，没法退出", CErr); return; }
            string ip = "";
            // Looks up this network's local IP for the confirmation text. With no matching entry,
            // the IP line is left out.
            for (int i = 0; i < _liveNets.Count; i++) if (_liveNets[i][0] == id) ip = _liveNets[i][1];
            // The default button is No (Button2), so pressing Enter does not leave the network.
            DialogResult c = MessageBox.Show(this,
                "确定把本机从这个网络里退出来吗？\r\n\r\n" +
                "网络 ID  " + id + (ip.Length > 0 ? "\r\n本机 IP  " + ip : "") + "\r\n\r\n" +
                "只会执行 zerotier-cli leave 退这一个网络，\r\n" +
                "别的网络、moons.d 里的 moon 文件都不动。\r\n" +
                "退出后要再进去，得重新「加入网络」。",
                "删除网络（leave）", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (c != DialogResult.Yes) { Status("已取消：网络没动", CInfo); return; }

            Status("正在退出网络 " + id + "…", CInfo);
            // Runs on the calling thread with a 20-second limit; a null result is logged as no
            // output.
            string o = RunCli("leave " + id, 20000);
            Log("zerotier-cli leave " + id + " → " + (o == null ? "（无输出）" : o.Trim()), "INFO");
            Status("已退出网络 " + id + "（其它网络没动）", COk);
            // Marks the home view for rebuild and runs a detection with true, after any detection
            // already running has finished.
            _homeBuilt = false; WaitDetectIdle(); DetectEnvironment(true);
        }

        // 删一个 moon：删掉这一个文件，再重启服务（它不会立刻忘掉已加载的，重启才干净）
        void DeleteMoon(string path)
        {
            if (_running || _checking) { Status("正在干活，等它跑完再删", CWarn); return; }
            // Checked before the confirmation, so a file removed since the menu opened is reported
            // instead of being asked about.
            if (!File.Exists(path)) { Status("这个 moon 文件已经不在了：" + Path.GetFileName(path), CErr); return; }
            DialogResult c = MessageBox.Show(this,
                "确定删掉这个 moon 吗？\r\n\r\n" +
                "文件  " + Path.GetFileName(path) + "\r\n路径  " + path + "\r\n\r\n" +
                "删完会重启一次 ZeroTier 服务，别的 moon 不动。\r\n（删掉后这个 moon 就不帮忙打洞了，网络照旧）",
                "删除 moon（只删这一个）", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (c != DialogResult.Yes) { Status("已取消：moon 没动", CInfo); return; }

            // A failed delete returns before the restart, so the service is restarted only after
            // the file is gone.
            try { File.Delete(path); Log("已删除 moon 文件：" + path, "OK"); }
            catch (Exception ex) { Log("删 moon 失败：" + ex.Message, "ERR"); Status("删不掉：" + ex.Message + "（可能要管理员权限）", CErr); return; }

            // 如果删掉的正好是当前选中的，控件上的路径也清掉，免得下次又写回去
            if (_moonSrc.Length > 0 && String.Equals(Path.GetFullPath(_moonSrc), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                { _moonSrc = ""; UpdateMoonLabel(); SaveParams(); }

            Status("已删除 " + Path.GetFileName(path) + "，正在重启服务让它彻底忘掉…", CInfo);
            // Runs on the calling thread; the final status appears only after RestartService
            // returns.
            RestartService();
            Status("已删除 " + Path.GetFileName(path) + "（其它 moon 没动）", COk);
            _homeBuilt = false; WaitDetectIdle(); DetectEnvironment(true);
        }

        // 等后台环境检测这一轮结束（最多约 5 秒），它正跑时别去动 ZeroTier 数据目录
        void WaitDetectIdle()
        {
            // Checks _detecting every 100 ms at most 50 times. After that, the caller proceeds
            // even if detection is still running.
            try { for (int i = 0; _detecting && i < 50; i++) Thread.Sleep(100); } catch { }
        }

        // 面板上显示当前选的 moon（一行：moon 文件名）。下拉箭头是独立的 Label（不占文本宽度），
        // 右边的「▼」才是展开菜单的入口。
        void UpdateMoonLabel()
        {
            try
            {
                // Can be called before the label exists, in which case nothing changes.
                if (_lblMoon == null) return;
                // Color and alignment are reset first because only the last branch changes them,
                // and an earlier call may have left them grey and right-aligned.
                _lblMoon.ForeColor = Color.FromArgb(60, 60, 60);
                _lblMoon.TextAlign = ContentAlignment.MiddleLeft;   // 一条名字时靠左
                // Display priority: any pending files show a count, then a selected file, then the
                // bundled moon, and the hint text comes last.
                if (_pendMoons.Count == 1)
                {
                    _lblMoon.Text = "  已添加 1 个";
                    if (_tip != null) _tip.SetToolTip(_lblMoon, Path.GetFileName(_pendMoons[0]) + "\r\n还没装进 moons.d —— 点右边 ▼ 里那条「还没装，点一下装它」");
                }
                else if (_pendMoons.Count > 1)
                {
                    _lblMoon.Text = "  已添加 " + _pendMoons.Count + " 个";
                    if (_tip != null)
                    {
                        StringBuilder sb = new StringBuilder("这 " + _pendMoons.Count + " 个还没装进 moons.d，点右边 ▼ 一条条装：");
                        for (int i = 0; i < _pendMoons.Count; i++) sb.Append("\r\n" + Path.GetFileName(_pendMoons[i]));
                        _tip.SetToolTip(_lblMoon, sb.ToString());
                    }
                }
                else if (_moonSrc.Length > 0)
                { _lblMoon.ForeColor = Color.FromArgb(60, 60, 60); _lblMoon.Text = "  " + Path.GetFileName(_moonSrc); if (_tip != null) _tip.SetToolTip(_lblMoon, _moonSrc); }
                else if (_pkgMoon != null)
                { _lblMoon.ForeColor = Color.FromArgb(60, 60, 60); _lblMoon.Text = "  " + (_pkgMoonName.Length > 0 ? _pkgMoonName : "moon"); if (_tip != null) _tip.SetToolTip(_lblMoon, "本 EXE 集成的 moon"); }
                else
                {
                    // The grey, right-aligned hint sits next to the ▼ arrow when nothing is
                    // selected.
                    _lblMoon.Text = "点右边 ▼ 有更多  "; _lblMoon.TextAlign = ContentAlignment.MiddleRight;
                    _lblMoon.ForeColor = Color.FromArgb(150, 150, 150);
                    // The tooltip names a moon file already on disk, if there is one, as something
                    // the user can pick back from the menu.
                    string have = AnyMoonFile();
                    if (_tip != null) _tip.SetToolTip(_lblMoon, have.Length > 0 ? ("本机已装 " + Path.GetFileName(have) + " —— 点右边 ▼ 就能选回来") : "没选 moon 文件；只装网络就不用选，点右边 ▼ 看本机已装的");
                }
            }
            catch { }
        }

        // 取参数并校验。complain=false 时（定时检测调用）不出声，否则填一半的时候会连着弹提示。
        bool ReadParamsFromUi(bool complain)
        {
            // Before the text box exists, validation passes without changing _netId.
            if (_tbNet
 == null) return true;
            string net = CleanHex(_tbNet.Text);
            // A 16-zero ID is treated like an empty field, so it falls under the same empty-field
            // rule below.
            if (net == new string('0', 16)) net = "";   // 全 0 当成空
            string err = "";
            // An empty ID is accepted only when _liveNets has entries. Otherwise an empty or
            // wrong-length ID is an error; e.g. 12 characters gives the message ending in "12".
            if (net.Length != 16) { if (!(_liveNets.Count > 0 && net.Length == 0)) err = (net.Length == 0 ? "网络 ID 还空着 —— 点右边 ▼ 选本机的网络，或手填 16 位" : "网络 ID 不对：要 16 位十六进制（0-9、a-f），现在只有 " + net.Length + " 位"); }
            // The moon file is checked only after the ID passes, so only the first problem is
            // reported.
            if (err.Length == 0 && _moonSrc.Length > 0 && !File.Exists(_moonSrc)) err = "选的 moon 文件找不到了：" + _moonSrc + "，重新选一下";

            if (err.Length > 0)
            {
	    _paramErrAt = DateTime.Now;   // 最近一次参数没填对的时间
                // Silent calls still record the time and return false; only complain = true shows
                // the message, logs it and focuses the box.
                if (complain) { Status(err, CErr); Log("参数没填对：" + err, "ERR"); _tbNet.Focus(); }
                return false;
            }
            // On success the cleaned ID replaces the typed text and is saved, so the box shows
            // exactly what is stored.
            _netId = net;
            _tbNet.Text = _netId;
            SaveParams();   // 选好/改好就存下
            return true;
        }

        // 点「选择 moon 文件」：打开资源管理器，选一个或多个 .moon 文件；选完先记下、还不装
        void PickMoonFile()
        {
            if (_running || _checking) { Status("正在干活，等它跑完再选文件", CWarn); return; }
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "选 moon 定义文件（可多选，选完点「装 moon」才装进 moons.d）";
            ofd.Filter = "moon 定义文件 (*.moon)|*.moon|所有文件 (*.*)|*.*";
            ofd.Multiselect = true;
            // Cancelling the dialog changes nothing.
            if (ofd.ShowDialog(this) != DialogResult.OK) return;

            // 选中的文件逐个加进待装列表，加过的跳过
            int added = 0;
            for (int i = 0; i < ofd.FileNames.Length; i++)
            {
                string f = ofd.FileNames[i];
                // Empty names and files that no longer exist are skipped.
                if (f == null || f.Length == 0 || !File.Exists(f)) continue;
                // Duplicates are detected by exact path string, so added counts only new entries.
                if (!_pendMoons.Contains(f)) { _pendMoons.Add(f); added++; }
            }
            // The first chosen file becomes the current selection, and the bundled moon stops
            // being the displayed choice.
            if (ofd.FileNames.Length > 0) _moonSrc = ofd.FileNames[0];
            _pkgMoon = null;
            UpdateMoonLabel(); SaveParams();
            for (int i = 0; i < ofd.FileNames.Length; i++) LogFileOnly("选了 moon 文件：" + ofd.FileNames[i], "INFO");
            if (_pendMoons.Count > 0)
                Status("已添加 " + _pendMoons.Count + " 个 moon（还没装）— 点「装 moon」把它们放进 moons.d" + (added == 0 ? "（这几个之前就加过）" : ""), CInfo);
            else Status("没选到文件", CWarn);
            // The home view is marked for rebuild only when it is showing and no job is running.
            if (_homeShown && !_running && !_checking) _homeBuilt = false;
            DetectEnvironment(true);
        }

        // 把所有没装的 moon 一次装进 moons.d；没有待装的就用当前选的那个
        void PutPendingMoons()
        {
            if (_running || _checking) { Status("正在干活，等它跑完再装", CWarn); return; }
            List<string> todo = new List<string>();
            // Pending files that vanished since being picked are skipped here but stay in the
            // list.
            for (int i = 0; i < _pendMoons.Count; i++) if (File.Exists(_pendMoons[i])) todo.Add(_pendMoons[i]);
            // Falls back to the current selection only when no pending file is usable.
            if (todo.Count == 0 && _moonSrc.Length > 0 && File.Exists(_moonSrc)) todo.Add(_moonSrc);
            if (todo.Count == 0) { Status("还没选 moon：先点「选择 moon 文件」挑一个或多个 .moon", CWarn); return; }
            if (_dataDir == null || !Directory.Exists(_dataDir))
                { Status("找不到 ZeroTier 数据目录，装不了 moon", CErr); return; }
            // PutMoonsNow applies the service gate itself, so this path and the single-item menu
            // click are both checked there.
            PutMoonsNow(todo);
        }

        // 把一批 moon 文件写进 moons.d。写是幂等的（同名同内容就跳过）。
        void PutMoonsNow(List<string> todo)
        {
            if (!MoonGateOk("装 moon")) return;   // 没 ZeroTier / 服务没在跑：moon 装不进去，先不动
            _running = true;
            Ui(delegate {
                _btnStart.Enabled = false; _btnStart.Text = "执行中…";
                _btnCheck.Enabled = false; _btnInstall.Enabled = false;
                SetBar(true); Status("正在把 " + todo.Count + " 个 moon 放进 moons.d…", CWarn);
            });

            Thread th = new Thread(delegate() {
                try {
                    string dst = Path.Combine(_dataDir, "moons.d");
                    if (!Directory.Exists(dst)) Directory.CreateDirectory(dst);
                    Log("================ 装 moon ================", "INFO");
                    int okN = 0;
                    // 写成功的才从 _pendMoons 里拿掉
                    List<string> putDone = new List<string>();
                    foreach (string s in todo)
                    {
                        try {
                            // The whole source file is read into memory before anything is written
                            // to moons.d.
                            byte[] data = File.ReadAllBytes(s);
                            string id = GuessMoonId(Path.GetFileName(s));
                            // If the file name alone gives no 16-character result, the full path
                            // is tried next.
                            if (id.Length != 16) id = GuessMoonId(s);
                            string name = id.Length == 16 ? id : Path.GetFileNameWithoutExtension(s);
                            // Each source lands as <name>.moon in moons.d, so two sources
                            // resolving to the same name are written in list order, with the later
                            // one replacing the earlier.
                            string dest = Path.Combine(dst, name + ".moon");
                            bool identical = SameBytes(dest, data);
                            if (!identical) { File.WriteAllBytes(dest, data); Log("已写入 " + Path.GetFileName(dest) + "（" + data.Length + " 字节）", "OK"); }
                            else Log("已经在位、内容一致：" + Path.GetFileName(dest), "OK");
                            okN++; putDone.Add(s);
                        } catch (Exception ex) { Log("写 " + Path.GetFileName(s) + " 失败：" + ex.Message, "ERR"); }
                    }
                    Ui(delegate { for (int i = 0; i < putDone.Count; i++) _pendMoons.Remove(putDone[i]); });
                    // The pending list is saved right after the removal and before the service
                    // restart.
                    SaveParams();
                    if (okN > 0)
                    {
                        // 把整批写进 moons.d 之后只重启一次服务，让 ZeroTier 一次性把这些 moon 全加载起来
                        Log("都写好了，重启服务让 ZeroTier 一次性全加载…", "INFO");
                        RestartService();
                        List<string> now = new List<string>();
                        // Same polling as the bundled install: up to 8 rounds 2 seconds apart,
                        // ending early once at least okN moons are listed.
                        for (int i = 0; i < 8; i++) { Thread.Sleep(2000); now = MoonIds(RunCli("listmoons", 12000)); if (now.Count >= okN) break; }
                        FillMoonAll();
                        _moonLoaded = now.Count > 0;
                        _moonFile = AnyMoonFile();
                        _moonState = MoonStateText();
                        // The listed IDs are joined with 、 for the log line.
                        Log("listmoons 现在有 " + now.Count + " 个：" + String.Join("、", now.ToArray()), "OK");
                        Status("装好了：" + okN + " 个 moon 已放进 moons.d，服务里现在认到 " + now.Count + " 个", COk); _paramErrAt = DateTime.Now;
                    }
                    else Status("一个都没装成，看日志", CErr);
                    Log("================ 结束 ================", "INFO");
                } catch (Exception ex) { Log("装 moon 出错：" + ex.Message, "ERR"); Status("装 moon 出错：" + ex.Message.Split('\n')[0], CErr); }
                finally
                {
                    _running = false;
                    Ui(delegate {
                        SetBar(false); _btnStart.Enabled = true; _btnStart.Text = StartButtonText();
                        _btnCheck.Enabled = true; _btnInstall.Enabled = true; UpdateMoonLabel();
                    });
                    // Waits for any running detection, then runs a quiet one so the view reflects
                    // the new files.
                    _homeBuilt = false; WaitDetectIdle(); DetectEnvironment(false);
                }
            });
            th.IsBackground = true; th.Start();
        }

        // 自绘 placeholder：网络 ID 框为空时，在框里垂直居中显示提示字
        void SyncNetPlaceholder()
        {
            try
            {
                if (_phNet == null || _tbNet == null) return;
                bool empty = _tbNet.TextLength == 0;
                // The placeholder is visible only while the box is empty, and repositioning is
                // skipped otherwise.
                _phNet.Visible = empty;
                if (!empty) return;
                int padX = 4;
                // The placeholder is centred vertically in the box: a 23-pixel box with a 17-pixel
                // font gives h = 19 and a top offset of (23 - 19) / 2 = 2.
                int h = _phNet.Font.Height + 2;
                int w = _tbNet.Width - 8;
                // Width is the box width less 8, with a floor of 20, so a very narrow box still
                // leaves room for the hint.
                if (w < 20) w = 20;
                _phNet.SetBounds(_tbNet.Left + padX, _tbNet.Top + (_tbNet.Height - h) / 2, w, h);
                // Brought to the front so the label draws over the text box it overlaps.
                _phNet.BringToFront();
            }
            catch { }
        }
    }
}
