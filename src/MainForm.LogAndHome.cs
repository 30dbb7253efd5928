/*
 * Part of the main window that cleans up after an upgrade, keeps a log in a rich text box and a
 * file, and draws the home-screen guide. At start, TakeCleanupTarget gets an old executable path
 * from a command-line switch or a remembered file, and CleanReplacedExe deletes that file and
 * repoints shell shortcuts through FixShortcutsToSelf. Log and Status send their UI updates
 * through Ui, so any thread can call them. ShowHome rebuilds the log box as a formatted summary
 * with HomeLine, HomePiece and HomeItem, wraps text by measured pixel width with WrapPx and
 * MaxFit, and sets _pinTop so the next Log call scrolls back to the top. SyncNetFromBox, UpdateSub
 * and UpdateMultiRow recompute flags and layout from shared state such as _netId, _liveNets and
 * _usable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TalsaNix
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs an action on the form's UI thread: directly when already on it, otherwise through a
        /// blocking Invoke. It does nothing before the handle exists or after disposal, and it
        /// swallows any exception the action throws, so callers never learn that an update failed.
        /// </summary>
        void Ui(MethodInvoker action)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { if (InvokeRequired) Invoke(action); else action(); }
            catch { }
        }

        /// <summary>
        /// Path of the one-line file that holds an old executable path to delete. It sits in the
        /// same per-user local app-data folder that LogFileOnly uses for install.log.
        /// </summary>
        private static string CleanupFile()
        {
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZeroTierMoonSetup"), "cleanup.txt");
        }

        /// <summary>
        /// Overwrites the cleanup file with a single path so a later start can find it. The folder
        /// is created first so the write does not fail on first use. Errors are ignored, and then
        /// the path is simply not remembered.
        /// </summary>
        private static void RememberCleanup(string oldExe)
        {
            try
            {
                string file = CleanupFile();
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, oldExe, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// A '--cleanup &lt;path&gt;' argument wins over the remembered file. The loop stops one
        /// short of the end, so a trailing switch with no value is ignored. The file is read only
        /// when no argument gave a path, and it returns null when neither source gives one.
        /// </summary>
        private static string TakeCleanupTarget(string[] args)
        {
            string target = null;
            if (args != null)
            {
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (string.Equals(args[i], "--cleanup", StringComparison.OrdinalIgnoreCase))
                    {
                        target = args[i + 1];
                        break;
                    }
                }
            }
            try
            {
                string file = CleanupFile();
                if (File.Exists(file))
                {
                    if (string.IsNullOrEmpty(target))
                    {
                        string[] lines = File.ReadAllLines(file);
                        if (lines.Length > 0) target = lines[0].Trim();
                    }
                    // The file is deleted even when the argument won, so each remembered path is
                    // used at most once and a stale entry is not tried again on the next start.
                    File.Delete(file);
                }
            }
            catch { }
            return target;
        }

        /// <summary>
        /// Takes the first 'major.minor[.build]' run of digits in the file name without its
        /// extension. For example, 'talsanix-v3.55' gives 3.55.0, because a missing third group
        /// becomes 0. Returns null when there is no such run or when int.Parse overflows.
        /// </summary>
        private static Version ExeVersionFromName(string path)
        {
            try
            {
                string name = Path.GetFileNameWithoutExtension(path);
                Match m = Regex.Match(name, "(\\d+)\\.(\\d+)(?:\\.(\\d+))?");
                if (!m.Success) return null;
                return new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Recognises this tool's own executables by file name alone: an .exe that matches one of
        /// two fixed name patterns, compared case-insensitively. Null or malformed paths give
        /// false.
        /// </summary>
        private static bool IsTalsaNixExeName(string path)
        {
            try
            {
                string name = Path.GetFileName(path);
                if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
                string lower = name.ToLowerInvariant();
                return lower.StartsWith("talsanix") || lower.IndexOf("zerotier-moon") >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the previous executable recorded in _oldExePath unless it is this very file,
        /// then repoints shortcuts. A locked file makes the delete throw; that is logged at the
        /// informational level, not as an error, and the file stays where it is.
        /// </summary>
        private void CleanReplacedExe()
        {
            string self;
            try { self = Application.ExecutablePath; }
            catch { return; }
            string old = _oldExePath;
            if (!string.IsNullOrEmpty(old))
            {
                try
                {
                    if (File.Exists(old) && !string.Equals(old, self, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(old);
                        Log("已清理旧版本程序", "OK");
                    }
                }
                catch
                {
                    Log("旧版本程序还在占用，下次再开一次就能清掉", "INFO");
                }
            }
            // Shortcut repair runs even when nothing was deleted. Whether an old path was known
            // decides if shortcuts to older copies that still exist may be moved too.
            int fixedCount = FixShortcutsToSelf(self, !string.IsNullOrEmpty(old));
            if (fixedCount > 0) Log("快捷方式已指向新版本", "OK");
        }

        /// <summary>
        /// Walks the per-user and all-users desktop and start-menu folders recursively and opens
        /// each .lnk through the Windows Script Host shell object with late-bound COM calls. A
        /// shortcut is repointed only when it targets one of this tool's executables other than
        /// this one, and that target is either missing or, on an upgrade, has a lower file-name
        /// version than AppVersion. Returns how many shortcuts were saved; folder, shortcut and
        /// save failures are skipped silently.
        /// </summary>
        private int FixShortcutsToSelf(string self, bool upgraded)
        {
            Version current = null;
            // If AppVersion does not parse, current stays null and no existing target is ever
            // treated as older.
            Version.TryParse(AppVersion, out current);
            int count = 0;
            List<string> dirs = new List<string>();
            try { dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); } catch { }
            try { dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)); } catch { }
            try { dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu)); } catch { }
            try { dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)); } catch { }

            Type shellType = null;
            try { shellType = Type.GetTypeFromProgID("WScript.Shell"); } catch { }
            // Without the COM shell no shortcut can be read, so nothing is changed.
            if (shellType == null) return 0;
            object shell;
            try { shell = Activator.CreateInstance(shellType); }
            catch { return 0; }

            for (int d = 0; d < dirs.Count; d++)
            {
                string dir = dirs[d];
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                string[] links = null;
                // AllDirectories reaches shortcuts inside start-menu subfolders. An access error
                // anywhere under a folder drops that whole folder.
                try { links = Directory.GetFiles(dir, "*.lnk", SearchOption.AllDirectories); } catch { }
                if (links == null) continue;
                for (int i = 0; i < links.Length; i++)
                {
                    object shortcut;
                    try
                    {
                        shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { links[i] });
                    }
                    catch
                    {
                        continue;
                    }
                    string target = "";
                    try
                    {
                        target = (string)shellType.InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null);
                    }
                    catch { }
                    // Skips shortcuts with an empty target, shortcuts to other programs, and
                    // shortcuts that already point here (compared case-insensitively).
                    if (string.IsNullOrEmpty(target) || !IsTalsaNixExeName(target) || string.Equals(target, self, StringComparison.OrdinalIgnoreCase)) continue;
                    // Shortcuts to a missing file are always repointed. Shortcuts to a live file
                    // are repointed only on an upgrade and only forward: with current at 3.55, a
                    // 3.50 target is replaced and a 3.60 target is kept.
                    if (File.Exists(target))
                    {
                        if (!upgraded) continue;
                        Version targetVer = ExeVersionFromName(target);
                        if (targetVer == null || current == null || targetVer >= current) continue;
                    }
                    try
                    {
                        shellType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { self });
                        // The working directory follows the new location so relative paths resolve
                        // beside the new executable. Save is needed before either change reaches
                        // disk.
                        shellType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { Path.GetDirectoryName(self) });
                        shellType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                        count++;
                    }
                    catch { }
                }
            }
            return count;
        }

        /// <summary>
        /// Writes a line to the log file without touching the UI. Before _logFile is set, it falls
        /// back to install.log in the tool's local app-data folder and creates that folder. The
        /// level comes first in the line, then the time.
        /// </summary>
        private void LogFileOnly(string msg, string level)
        {
            try
            {
                string file = _logFile;
                if (file == null)
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZeroTierMoonSetup");
                    Directory.CreateDirectory(dir);
                    file = Path.Combine(dir, "install.log");
                }
                File.AppendAllText(file, "[" + level + "] [" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Appends a timestamped line to _logFile when one is set, then adds it to the log box on
        /// the UI thread in a colour chosen by level. Unknown levels such as INFO fall back to
        /// CInfo. The colour is set on an empty selection at the end before AppendText so the new
        /// text takes it, and is reset afterwards so later text does not inherit it.
        /// </summary>
        private void Log(string msg, string level)
        {
            string line = string.Format("[{0}] {1}", DateTime.Now.ToString("HH:mm:ss"), msg);
            try
            {
                if (_logFile != null)
                    File.AppendAllText(_logFile, "[" + level + "] " + line + "\r\n", Encoding.UTF8);
            }
            catch { }
            Color color = CInfo;
            if (level == "OK") color = COk;
            else if (level == "WARN") color = CWarn;
            else if (level == "ERR") color = CErr;
            else if (level == "STEP") color = CStep;
            Ui(() =>
            {
                // The form check in Ui does not cover the log box itself, so the box is checked
                // again here.
                if (_logBox.IsDisposed) return;
                _logBox.SelectionStart = _logBox.TextLength;
                _logBox.SelectionLength = 0;
                _logBox.SelectionColor = color;
                _logBox.AppendText(line + "\r\n");
                _logBox.SelectionColor = Color.Black;
                // ShowHome sets _pinTop. The first entry after the home guide scrolls back to the
                // top once, so the guide stays in view; later entries follow the caret to the
                // bottom.
                if (_pinTop)
                {
                    _pinTop = false;
                    ScrollLogToChar(0);
                    return;
                }
                _logBox.ScrollToCaret();
            });
        }

        /// <summary>
        /// Shows or hides the progress bar and resizes the status area to match. A missing bar is
        /// ignored.
        /// </summary>
        private void SetBar(bool on)
        {
            try
            {
                if (_bar == null) return;
                _bar.Visible = on;
                FitStatusHeight();
            }
            catch { }
        }

        /// <summary>
        /// The status height is one measured text line plus 14 px, plus 18 px of room when the bar
        /// is visible, plus 6. Bottom padding grows from 2 to 6 px with the bar. The sample text
        /// mixes CJK and Latin glyphs with an ascender and a descender, so the height suits the
        /// current font.
        /// </summary>
        private void FitStatusHeight()
        {
            try
            {
                if (_status == null || _statusWrap == null) return;
                bool barOn = _bar != null && _bar.Visible;
                int textH = TextRenderer.MeasureText("状态Ag", _status.Font).Height + 14;
                if (_statusPanel != null)
                    _statusPanel.Padding = new Padding(10, 0, 10, barOn ? 6 : 2);
                _statusWrap.Height = textH + (barOn ? 18 : 0) + 6;
            }
            catch { }
        }

        /// <summary>
        /// The info area fits exactly three rows of _rowH, plus the grid's vertical padding and an
        /// 8 px margin. For example, 24 px rows with 10 px of padding give 90 px.
        /// </summary>
        private void FitInfoHeight()
        {
            try
            {
                if (_grid == null || _infoWrap == null) return;
                _infoWrap.Height = _rowH * 3 + _grid.Padding.Vertical + 8;
            }
            catch { }
        }

        /// <summary>
        /// Sets the status text and colour from any thread, then refits the status height.
        /// </summary>
        private void Status(string text, Color color)
        {
            Ui(() =>
            {
                _status.Text = text;
                _status.ForeColor = color;
                FitStatusHeight();
            });
        }

        /// <summary>
        /// Chooses the main button label in priority order. If the client is not usable, it offers
        /// install, or reinstall when residue of an earlier install was noted. A full 16-character
        /// ID that is not yet joined gives join. No full ID and no live networks asks for an ID.
        /// Otherwise, a stopped service gives start and a running one gives restart.
        /// </summary>
        private string StartButtonText()
        {
            if (!_usable)
                return _residueNote.Length > 0 ? "重新安装 ZeroTier" : "安装 ZeroTier";
            if (_netId.Length == 16)
            {
                if (!_netJoined) return "加入网络";
            }
            else if (_liveNets.Count == 0)
            {
                return "先填网络 ID";
            }
            if (_svcState != "Running") return "启动服务";
            return "重新启动";
        }

        /// <summary>
        /// Moves the caret to the start and scrolls the log box up by a large line count; the
        /// scroll stops at the first line.
        /// </summary>
        private void ScrollLogTop()
        {
            try
            {
                if (_logBox == null || _logBox.IsDisposed) return;
                _logBox.SelectionStart = 0;
                _logBox.SelectionLength = 0;
                // EM_LINESCROLL
                Program.SendMessage(_logBox.Handle, 182u, IntPtr.Zero, (IntPtr)(-1000));
            }
            catch { }
        }

        /// <summary>
        /// Appends text and a line break, then selects just the text to set its colour and font.
        /// The caret is left at the end with black colour so later appends do not inherit the
        /// styling.
        /// </summary>
        private void HomeLine(string text, Color color, Font font)
        {
            if (_logBox == null || _logBox.IsDisposed) return;
            int start = _logBox.TextLength;
            _logBox.AppendText(text + "\r\n");
            _logBox.SelectionStart = start;
            _logBox.SelectionLength = text.Length;
            _logBox.SelectionColor = color;
            _logBox.SelectionFont = font;
            _logBox.SelectionStart = _logBox.TextLength;
            _logBox.SelectionLength = 0;
            _logBox.SelectionColor = Color.Black;
        }

        /// <summary>
        /// Same styling as HomeLine but with no line break, so several pieces can share one line.
        /// Null or empty text is ignored.
        /// </summary>
        private void HomePiece(string text, Color color, Font font)
        {
            if (_logBox == null || _logBox.IsDisposed || text == null || text.Length == 0) return;
            int start = _logBox.TextLength;
            _logBox.AppendText(text);
            _logBox.SelectionStart = start;
            _logBox.SelectionLength = text.Length;
            _logBox.SelectionColor = color;
            _logBox.SelectionFont = font;
            _logBox.SelectionStart = _logBox.TextLength;
            _logBox.SelectionLength = 0;
            _logBox.SelectionColor = Color.Black;
        }

        /// <summary>
        /// Writes one guide entry: a teal bullet and the label on one line, then the description
        /// indented by nine spaces. The available width is the client width less 104 px, but at
        /// least 600. A description that fits on one line (with 6 px of slack) is written whole;
        /// otherwise WrapPx breaks it into lines at least 160 px wide, each with the same indent.
        /// </summary>
        private void HomeItem(string label, string desc, Font f, Font fd)
        {
            if (_logBox == null || _logBox.IsDisposed) return;
            HomePiece("  · ", CTeal, f);
            HomePiece(label + "\r\n", CStep, f);
            int avail = Math.Max(600, ClientSize.Width - 104);
            const string indent = "         ";
            if (TextRenderer.MeasureText(indent + desc, fd).Width <= avail - 6)
            {
                HomePiece(indent + desc + "\r\n", CInfo, fd);
                return;
            }
            int indentW = TextRenderer.MeasureText(indent, fd).Width;
            int width = Math.Max(160, avail - indentW);
            List<string> lines = WrapPx(desc, width, width, fd);
            for (int i = 0; i < lines.Count; i++)
                HomePiece(indent + lines[i] + "\r\n", CInfo, fd);
        }

        /// <summary>
        /// Finds the largest font size at which every description, with its nine-space indent, fits
        /// on one line of the home width, stepping down from the base size by half points. Fonts
        /// that fail are disposed, the returned font belongs to the caller, and 6 pt is the
        /// fallback when none fits.
        /// </summary>
        private Font ItemFont(Font baseF, string[] descs)
        {
            int avail = Math.Max(600, ClientSize.Width - 104);
            for (float size = baseF.SizeInPoints; size > 6f; size -= 0.5f)
            {
                Font font = new Font(baseF.FontFamily, size, FontStyle.Regular);
                bool fits = true;
                for (int i = 0; i < descs.Length; i++)
                {
                    if (TextRenderer.MeasureText("         " + descs[i], font).Width > avail - 6)
                    {
                        fits = false;
                        break;
                    }
                }
                if (fits) return font;
                font.Dispose();
            }
            return new Font(baseF.FontFamily, 6f, FontStyle.Regular);
        }

        /// <summary>
        /// Breaks text into lines whose measured width fits firstPx for the first line and restPx
        /// after that. Each line takes the longest fitting prefix from MaxFit. If more text follows
        /// and the prefix is over 3 characters, the line is cut after the last space or common CJK
        /// punctuation mark within its final 14 characters. Null or empty input gives one empty
        /// line.
        /// </summary>
        private static List<string> WrapPx(string s, int firstPx, int restPx, Font f)
        {
            List<string> lines = new List<string>();
            if (string.IsNullOrEmpty(s))
            {
                lines.Add("");
                return lines;
            }
            int pos = 0;
            int limit = firstPx;
            while (pos < s.Length)
            {
                int len = MaxFit(s, pos, limit, f);
                int left = s.Length - pos;
                // This guard makes sure every pass moves forward, so the loop always ends, even
                // when one character is wider than the limit.
                if (len < 1) len = 1;
                if (len < left && len > 3)
                {
                    for (int i = len; i > len - 14 && i > 2; i--)
                    {
                        char ch = s[pos + i - 1];
                        if (ch == ' ' || ch == '\u3000' || ch == '、' || ch == '，' || ch == '。' || ch == '；'
                            || ch == '：' || ch == '/' || ch == '）' || ch == '」' || ch == '？' || ch == '！')
                        {
                            len = i;
                            break;
                        }
                    }
                }
                lines.Add(s.Substring(pos, len));
                pos += len;
                limit = restPx;
            }
            // Balances short tails: while a line has fewer than 6 characters and the line above
            // has more than 8, the last character of the line above moves down. For example, lines
            // of 20 and 3 characters end as 17 and 6.
            for (int l = 1; l < lines.Count; l++)
            {
                while (lines[l].Length < 6 && lines[l - 1].Length > 8)
                {
                    string prev = lines[l - 1];
                    lines[l] = prev.Substring(prev.Length - 1) + lines[l];
                    lines[l - 1] = prev.Substring(0, prev.Length - 1);
                }
            }
            return lines;
        }

        /// <summary>
        /// Binary search for the longest substring from pos whose rendered width fits limit,
        /// assuming width grows with length. It returns 1 even when a single character is too wide.
        /// With 30 characters left, it probes 15, then 23 or 7, and so on, in about five
        /// measurements.
        /// </summary>
        private static int MaxFit(string s, int pos, int limit, Font f)
        {
            int lo = 1;
            int hi = s.Length - pos;
            int best = 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (TextRenderer.MeasureText(s.Substring(pos, mid), f).Width <= limit)
                {
                    best = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return best;
        }

        /// <summary>
        /// Estimates display columns: ASCII counts 1 and every other char counts 2, as a full-width
        /// CJK character does. Null counts 0.
        /// </summary>
        private static int DispWidth(string s)
        {
            if (s == null) return 0;
            int width = 0;
            foreach (char ch in s)
                width += ch > 127 ? 2 : 1;
            return width;
        }

        /// <summary>
        /// Wraps by the same column counts and starts a new line before any char that would
        /// overflow. Limits below 10 are raised to 10. Null or empty text gives an empty list,
        /// unlike WrapPx.
        /// </summary>
        private static List<string> WrapDisp(string s, int firstW, int restW)
        {
            List<string> lines = new List<string>();
            if (s == null) s = "";
            if (firstW < 10) firstW = 10;
            if (restW < 10) restW = 10;
            StringBuilder sb = new StringBuilder();
            int used = 0;
            int limit = firstW;
            foreach (char ch in s)
            {
                int w = ch > 127 ? 2 : 1;
                if (used + w > limit && sb.Length > 0)
                {
                    lines.Add(sb.ToString());
                    sb.Length = 0;
                    used = 0;
                    limit = restW;
                }
                sb.Append(ch);
                used += w;
            }
            if (sb.Length > 0) lines.Add(sb.ToString());
            return lines;
        }

        /// <summary>
        /// Estimates how many digit-width columns fit in the log box after a 10 px margin. A digit
        /// measured under 4 px is treated as 8. It falls back to 90 when the box is gone, when
        /// measuring throws, or when fewer than 40 columns result.
        /// </summary>
        private int LogCols()
        {
            try
            {
                if (_logBox == null || _logBox.IsDisposed) return 90;
                int width = _logBox.ClientSize.Width - 10;
                int charW = TextRenderer.MeasureText("0", _logBox.Font).Width;
                if (charW < 4) charW = 8;
                int cols = width / charW;
                return cols < 40 ? 90 : cols;
            }
            catch
            {
                return 90;
            }
        }

        /// <summary>
        /// Pads to width display columns and always adds one more space, so the next column stays
        /// separated even when s already fills or exceeds width. For example, PadDisp("moon", 13)
        /// gives the 4 letters plus 10 spaces.
        /// </summary>
        private static string PadDisp(string s, int width)
        {
            if (s == null) s = "";
            int used = 0;
            foreach (char ch in s)
                used += ch > 127 ? 2 : 1;
            StringBuilder sb = new StringBuilder(s);
            for (; used < width; used++)
                sb.Append(' ');
            sb.Append(' ');
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds the log box as the home guide: the title with the version pushed right, the
        /// current parameters, what this executable has bundled, a live status block and a button
        /// reference. _homeLiveNet records the live network and count the guide was drawn for. The
        /// two fonts derive from the box font and stay alive with the text that uses them. Any
        /// failure leaves whatever was already drawn.
        /// </summary>
        private void ShowHome()
        {
            try
            {
                if (_logBox == null || _logBox.IsDisposed) return;
                _logBox.Clear();
                _homeLiveNet = _liveNetId + "|" + _liveNets.Count;
                Font bold = new Font(_logBox.Font, FontStyle.Bold);
                Font regular = new Font(_logBox.Font, FontStyle.Regular);
                string title = "ZeroTier 网络 + moon · 一键部署";
                string ver = "版本 v" + AppVersion;
                int avail = Math.Max(600, ClientSize.Width - 104);
                int spaceW = Math.Max(1, TextRenderer.MeasureText(" ", bold).Width);
                int gap = avail - TextRenderer.MeasureText(title, bold).Width - TextRenderer.MeasureText(ver, regular).Width;
                // Spaces fill the gap between title and version, counted in bold space widths,
                // with at least 4. For example, a 700 px row, a 300 px title, an 80 px version and
                // 5 px spaces give 64 spaces.
                int spaces = Math.Max(4, gap / spaceW);
                HomePiece(title, CStep, bold);
                HomePiece(new string(' ', spaces), CInfo, bold);
                HomePiece(ver + "\r\n", Color.Gray, regular);
                HomeLine("", CInfo, regular);
                HomeLine(PadDisp("网络 ID", 12) + (_netId.Length > 0 ? _netId : "（还没填）"), CInfo, regular);
                HomeLine(PadDisp("Moon 文件", 12) + (_lblMoon != null ? _lblMoon.Text.Trim() : ""), CInfo, regular);
                HomeLine("", CInfo, regular);

                bool hasNet = _pkgNet.Length > 0;
                bool hasMoon = _pkgMoon != null && _pkgMoon.Length > 0;
                // The bundled section appears only when this executable carries a network ID or
                // moon data. A bundled ID without moon data adds a note that the moon file must be
                // chosen by hand.
                if (hasNet || hasMoon)
                {
                    string note = _bundledNote.Length > 0 ? "    ← 刚写完，程序已重启" : "";
                    if (hasNet)
                    {
                        string nets = "";
                        // A single bundled network shows _pkgNet alone. Several are joined with a
                        // CJK list separator and followed by their count.
                        if (_pkgNets.Count <= 1)
                        {
                            nets = _pkgNet;
                        }
                        else
                        {
                            for (int i = 0; i < _pkgNets.Count; i++)
                                nets = nets + (i > 0 ? "、" : "") + _pkgNets[i];
                            nets = nets + "（共 " + _pkgNets.Count + " 个）";
                        }
                        // _fromInherit only changes the wording, between "carried over from the
                        // previous version" and "bundled".
                        HomeLine((_fromInherit ? "✔ 沿用上版网络 ID：" : "✔ 已集成网络 ID：") + nets + note, COk, regular);
                    }
                    if (hasMoon)
                    {
                        string moons;
                        // A single moon shows its name, or a default file name, with its byte
                        // size. Several list the names from _pkgMoonNames but take the count from
                        // _pkgMoonList.
                        if (_pkgMoonList.Count <= 1)
                        {
                            moons = (_pkgMoonName.Length > 0 ? _pkgMoonName : "moon.moon") + "（" + _pkgMoon.Length + " 字节）";
                        }
                        else
                        {
                            moons = "";
                            for (int i = 0; i < _pkgMoonNames.Count; i++)
                                moons = moons + (i > 0 ? "、" : "") + _pkgMoonNames[i];
                            moons = moons + "（共 " + _pkgMoonList.Count + " 个）";
                        }
                        HomeLine((_fromInherit ? "✔ 沿用上版 moon 文件：" : "✔ 已集成 moon 文件：") + moons, COk, regular);
                    }
                    else
                    {
                        HomeLine("· moon 没有集成（这份 exe 只带网络 ID，装 moon 要自己选 .moon）", CInfo, regular);
                    }
                }

                HomeLine("", CInfo, regular);
                HomeLine("当前状态", CStep, bold);
                string installed = _usable
                    ? "已安装" + (_version.Length > 0 ? " v" + _version : "") + (_arch.Length > 0 ? " · " + _arch : "")
                    : "未安装";
                // Columns line up through PadDisp widths of 13, 26 and 18, counted in display
                // columns so CJK labels align with ASCII ones. The row colours flag a missing
                // install, the moon state and a missing live network.
                string ztLine = "  " + PadDisp("ZeroTier", 13) + PadDisp(installed, 26) + PadDisp("服务 " + SvcText(_svcState), 18) + "进程 " + _procState;
                HomeLine(ztLine, _usable ? CStep : CErr, regular);
                HomeLine("  " + PadDisp("moon", 13) + _moonState + (_moonLoaded ? "" : "   ← 点主按钮加入 moon"),
                    _moonLoaded ? (MoonPersistent ? COk : CWarn) : CErr, regular);
                string netLine = "  " + PadDisp("网络", 13) + PadDisp(_netState, 26) + "本机 IP " + (_ownIp.Length > 0 ? _ownIp : "没找到");
                HomeLine(netLine, _liveNetId.Length > 0 ? CTeal : CWarn, regular);
                HomeLine("  " + PadDisp("本机节点", 13)
                    + PadDisp(_selfId.Length > 0 ? _selfId + (_selfState.Length > 0 ? "  " + _selfState : "") : "—", 26)
                    + "主按钮：" + StartButtonText(), CInfo, regular);
                HomeLine("", CInfo, regular);

                string[] descs = new string[]
                {
                    "换网只改这两格：ID 填 16 位回车收进「已添加」，moon 点右边挑",
                    "一次可选多个，只收进「已添加」，还没进 moons.d",
                    "把 ID 和 moon 写进本 exe，重启一次；▼ 里还能单独装、单独删",
                    "两样一起清（含「已添加」没用上的），本 EXE 集成的也一起清",
                    "托盘一直 Waiting 时点它：补令牌到用户目录再重开客户端（之后开机自启不再卡）",
                    "按状态改名：装 ZeroTier / 加入网络 / 启动服务 / 重新启动",
                    "逐台列直连并 ping；本机每个网络的地址都 ping，旧记录不清",
                    "打开 ZeroTier 数据目录（moons.d 在里面）",
                    "装 ZeroTier 时直连与代理同时测速取快者；moon 放进 moons.d 再重启服务",
                    "停服务、卸 ZeroTier、清本工具数据目录与快捷方式；本 exe 保留"
                };
                // One shared description font keeps all entries the same size. HomeItem still
                // wraps a description if even 6 pt is too wide. The fonts are not disposed: the
                // log box may keep the Font objects of its text and draw with them later.
                Font descFont = ItemFont(regular, descs);
                HomeLine("按钮怎么用", CStep, bold);
                HomeItem("网络 ID / Moon 文件", descs[0], regular, descFont);
                HomeItem("选择 moon 文件", descs[1], regular, descFont);
                HomeItem("集成网络ID和MOON到本EXE", descs[2], regular, descFont);
                HomeItem("清空网络ID和MOON", descs[3], regular, descFont);
                HomeItem("修复桌面客户端", descs[4], regular, descFont);
                // Entries are drawn in screen order, not array order, so the description at index
                // 9 appears sixth.
                HomeItem("一键卸载", descs[9], regular, descFont);
                HomeItem("主按钮", descs[5], regular, descFont);
                HomeItem("连接检查", descs[6], regular, descFont);
                HomeItem("打开数据目录", descs[7], regular, descFont);
                HomeItem("安装要点", descs[8], regular, descFont);
                HomeLine("", CInfo, regular);
                HomeLine("有新版本时「关闭」左边会出橙色按钮：先提示升级安装器，其次才是升级 ZeroTier", CWarn, regular);
                ScrollLogToChar(0);
                _pinTop = true;
                _homeShown = true;
            }
            catch { }
        }

        /// <summary>
        /// Scrolls so the line holding charIndex is at the top; an out-of-range index means the
        /// start. Going fully up first turns the relative line count that EM_LINESCROLL takes into
        /// an absolute line number.
        /// </summary>
        private void ScrollLogToChar(int charIndex)
        {
            try
            {
                if (_logBox == null || _logBox.IsDisposed) return;
                if (charIndex < 0 || charIndex > _logBox.TextLength) charIndex = 0;
                int line = _logBox.GetLineFromCharIndex(charIndex);
                _logBox.SelectionStart = charIndex;
                _logBox.SelectionLength = 0;
                // EM_LINESCROLL: first to the top, then down to the wanted line
                Program.SendMessage(_logBox.Handle, 182u, IntPtr.Zero, (IntPtr)(-1000000));
                if (line > 0)
                    Program.SendMessage(_logBox.Handle, 182u, IntPtr.Zero, (IntPtr)line);
            }
            catch { }
        }

        /// <summary>
        /// Numbers steps with the shared _step counter, logs the title in the step colour and shows
        /// it in the status line.
        /// </summary>
        private void Step(string title)
        {
            _step++;
            Log("── 步骤 " + _step + "：" + title, "STEP");
            Status(title, CInfo);
        }

        /// <summary>
        /// Builds the six display texts on the calling thread, then applies them on the UI thread
        /// and refits the sub-line, the multi-network row and the grid height. The texts are
        /// captured beforehand, but the colour flags such as _moonLoaded are read from the fields
        /// when the UI action runs.
        /// </summary>
        private void RefreshInfo()
        {
            string zt;
            string ztKind;
            if (_usable)
            {
                zt = "已安装 " + (_version.Length > 0 ? "v" + _version : "（版本未知）") + (_arch.Length > 0 ? " · " + _arch : "");
                ztKind = "ok";
            }
            else if (_residueNote.Length > 0)
            {
                zt = "装过但不完整，需重装";
                ztKind = "err";
            }
            else
            {
                zt = "未安装（没找到程序）";
                ztKind = "err";
            }
            string moon = _moonState;
            string svc = SvcText(_svcState);
            string proc = _procState;
            string net = _netState;
            Ui(() =>
            {
                SetVal(0, zt, ztKind);
                SetVal(1, moon, _moonLoaded ? (MoonPersistent ? "ok" : "warn") : "err");
                SetVal(2, svc, _svcState == "Running" ? "ok" : "err");
                SetVal(3, proc, _procState == "运行中" ? "ok" : "err");
                SetVal(4, net, _liveNets.Count > 0 ? "ok" : "warn");
                SetVal(5, "www.alreza.com", "ok");
                UpdateSub();
                UpdateMultiRow();
                FitInfoHeight();
            });
        }

        /// <summary>
        /// Writes one line per live network with its IP, or a note that none is assigned. When more
        /// than one moon is known, it adds one line per moon; otherwise a single moon entry goes on
        /// the last line. The local IP is added only when no network is live.
        /// </summary>
        private void UpdateSub()
        {
            try
            {
                if (_sub == null) return;
                string moonShort = _moonShort.Length > 0 ? _moonShort : (_moonId.Length > 0 ? ShortId(_moonId) : "");
                StringBuilder sb = new StringBuilder();
                int lines = 1;
                if (_liveNets.Count == 0)
                {
                    sb.Append(_usable ? "本机没加入网络" : "本机网络 未知");
                }
                else
                {
                    for (int i = 0; i < _liveNets.Count; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append("\r\n");
                            lines++;
                        }
                        sb.Append("本机网络 " + _liveNets[i][0] + (_liveNets[i][1].Length > 0 ? "  " + _liveNets[i][1] : "（还没分配 IP）"));
                    }
                }
                if (_moonAll.Count > 1)
                {
                    for (int i = 0; i < _moonAll.Count; i++)
                    {
                        sb.Append("\r\n");
                        lines++;
                        sb.Append("moon " + _moonAll[i][0] + (_moonAll[i][1].Length > 0 ? "  " + _moonAll[i][1] : ""));
                    }
                }
                else
                {
                    sb.Append("        moon " + (moonShort.Length > 0 ? moonShort : "没加入"));
                }
                if (_liveNets.Count == 0)
                    sb.Append("        本机 IP " + (_ownIp.Length > 0 ? _ownIp : "没找到"));
                _sub.Text = sb.ToString();
                // Height is 28 px for one line plus 21 px for each extra line. For example, two
                // networks and three moons give 5 lines and 112 px.
                int height = 28 + (lines - 1) * 21;
                if (_sub.Height != height) _sub.Height = height;
            }
            catch { }
            // UpdateMultiRow still runs when building the text failed.
            UpdateMultiRow();
        }

        /// <summary>
        /// Re-reads the network ID box after an edit and cleans it with CleanHex. It accepts up to
        /// 16 characters and leaves _netId unchanged when more are typed. It then recomputes
        /// _netJoined by matching live networks case-insensitively, and sets _ready only when all
        /// four conditions hold.
        /// </summary>
        private void SyncNetFromBox()
        {
            try
            {
                if (_tbNet == null) return;
                bool wasFull = _netId.Length == 16;
                string cleaned = CleanHex(_tbNet.Text);
                if (cleaned.Length <= 16) _netId = cleaned;
                _netJoined = false;
                for (int i = 0; i < _liveNets.Count; i++)
                {
                    if (string.Equals(_liveNets[i][0], _netId, StringComparison.OrdinalIgnoreCase))
                    {
                        _netJoined = true;
                        break;
                    }
                }
                _ready = _usable && _moonLoaded && _netJoined && _svcState == "Running";
                if (_btnStart != null && !_running) _btnStart.Text = StartButtonText();
                _paramErrAt = DateTime.MinValue;
                if (!_running && _status != null)
                {
                    if (_netId.Length == 0)
                    {
                        _status.Text = "先在参数栏填网络 ID（16 位），再点主按钮开始";
                        _status.ForeColor = CInfo;
                    }
                    else if (_netId.Length < 16)
                    {
                        // For example, 10 characters typed reports that 6 are still needed.
                        _status.Text = "网络 ID 还差 " + (16 - _netId.Length) + " 位（要 16 位十六进制），填满才能往下走";
                        _status.ForeColor = CWarn;
                    }
                    else
                    {
                        _status.Text = "参数已改成网络 ID " + _netId + "，点「" + StartButtonText() + "」继续";
                        _status.ForeColor = CInfo;
                    }
                    FitStatusHeight();
                }
                UpdateMultiRow();
                SyncNetPlaceholder();
                // The home guide is rebuilt only when the ID crosses the 16-character mark in
                // either direction, no run is in progress, and _logDirty is false.
                if (_homeShown && !_running && !_logDirty && wasFull != (_netId.Length == 16))
                {
                    _homeBuilt = false;
                    ShowHome();
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the _chkKeep row only when the client is usable, the box holds a full 16-character
        /// ID, the machine is already in at least one network, and the typed ID is not among them.
        /// The parameter panel grows from _baseParamH to fit the row below _multiRowY plus 8 px, and
        /// shrinks back otherwise.
        /// </summary>
        private void UpdateMultiRow()
        {
            try
            {
                if (_chkKeep == null || _paramWrap == null) return;
                string typed = _netId;
                try
                {
                    // Reads the box directly rather than _netId, so text longer than 16 characters
                    // hides the row instead of showing the last accepted ID.
                    if (_tbNet != null) typed = CleanHex(_tbNet.Text);
                }
                catch { }
                bool alreadyIn = false;
                for (int i = 0; i < _liveNets.Count; i++)
                {
                    if (string.Equals(_liveNets[i][0], typed, StringComparison.OrdinalIgnoreCase))
                        alreadyIn = true;
                }
                bool showRow = _usable && typed.Length == 16 && !alreadyIn && _liveNets.Count > 0;
                if (_chkKeep.Visible != showRow)
                {
                    _chkKeep.Visible = showRow;
                    _lblMulti.Visible = showRow;
                }
                if (_paramWrap != null)
                {
                    int height = _baseParamH;
                    if (showRow)
                    {
                        int needed = _multiRowY + Math.Max(_chkKeep.Height, _lblMulti.Height) + 8;
                        if (needed > height) height = needed;
                    }
                    if (_paramWrap.Height != height) _paramWrap.Height = height;
                }
                if (!showRow)
                {
                    ArrangeParamTail();
                    return;
                }
                string others = "";
                for (int i = 0; i < _liveNets.Count; i++)
                {
                    if (!string.Equals(_liveNets[i][0], typed, StringComparison.OrdinalIgnoreCase))
                        others = others + (others.Length > 0 ? "、" : "") + _liveNets[i][0];
                }
                // The label lists every other live network, and the checkbox sits 12 px to the
                // right of the label, 2 px higher.
                _lblMulti.Text = "本机还在 " + others + "，要加入的 " + typed + " 是另一个网络：";
                _lblMulti.Location = new Point(10, _multiRowY);
                _chkKeep.Location = new Point(_lblMulti.Right + 12, _multiRowY - 2);
                ArrangeParamTail();
            }
            catch { }
        }

        /// <summary>
        /// Opens the site through Explorer first and, if that throws, through shell execution of
        /// the address. Only a failure of both reaches the status line, which shows the first line
        /// of the error.
        /// </summary>
        private void OpenHomepage()
        {
            try
            {
                Log("打开网站：https://www.alreza.com", "INFO");
                Process.Start("explorer.exe", "https://www.alreza.com");
                return;
            }
            catch { }
            try
            {
                Process.Start(new ProcessStartInfo("https://www.alreza.com") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Status("打不开浏览器：" + ex.Message.Split('\n')[0], CErr);
            }
        }
    }
}
