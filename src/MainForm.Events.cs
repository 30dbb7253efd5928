/*
 * Routes button, menu, text box, layout and timer events to the form's own methods and holds the
 * palette and the package header bytes they use. The network ID box strips spaces from its text,
 * both after a paste and when it is scrubbed, and registers the ID as pending. When the form is
 * first shown it shrinks and centres the window inside the screen's working area, fits the text
 * panels and then runs environment detection. A timer re-runs that detection, often while
 * something is unhealthy and less often otherwise.
 */
using System;
using System.ServiceProcess;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TalsaNix {
    public partial class MainForm : Form {
        // 常见本地代理端口
        private static readonly string[] ProxyCandidates = new string[] {"127.0.0.1:7890", "127.0.0.1:1080", "127.0.0.1:8080", "127.0.0.1:7897"};
        // 色板
        private static readonly Color COk   = Color.FromArgb(0, 118, 0);
        private static readonly Color CWarn = Color.FromArgb(188, 100, 0);
        private static readonly Color CErr  = Color.Firebrick;
        private static readonly Color CInfo = Color.FromArgb(60, 60, 60);
        private static readonly Color CStep = Color.FromArgb(0, 78, 160);
        private static readonly Color CTeal = Color.FromArgb(0, 112, 132);

        // 包身份帧 magic 'ZTMOONP1', 编码固定为 ASCII
        private static readonly byte[] PkgMagic = Encoding.ASCII.GetBytes("ZTMOONP1");

        private void OnOpenDataDirClick(object s, EventArgs e) {
            OpenDataDir();
        }

        private void OnCheckClick(object s, EventArgs e) {
            StartCheck();
        }

        private void OnFixUiClick(object s, EventArgs e) {
            FixDesktopUi();
        }

        private void OnExitClick(object s, EventArgs e) {
            Close();
        }

        private void OnUpgradeZeroTierClick(object s, EventArgs e) {
            UpgradeZeroTier();
        }

        private void OnUpdateClick(object s, EventArgs e) {
            DoUpdate();
        }

        private void OnFocusNetBox(object s, EventArgs e) {
            try {_tbNet.Focus(); } catch {}
        }

        private void OnNetBoxTouched(object s, EventArgs e) {
            _netBoxTouched = true;
        }

        private void OnNetBoxUntouched(object s, EventArgs e) {
            _netBoxTouched = false;
        }

        private void OnNetBoxKeyDown(object s, KeyEventArgs e) {
            // Ctrl+V 粘贴后再剔除空白
            if (e.Control && e.KeyCode == Keys.V) { BeginInvoke((MethodInvoker)(() => {
                string np = _tbNet.Text.Replace(" ","").Replace("\u3000","");
                // Assigning Text resets the caret, so it is moved back to the end; the box is only
                // rewritten when stripping changed something.
                if (np != _tbNet.Text) {_tbNet.Text = np; _tbNet.SelectionStart = np.Length; }
            })); return; }
            // SuppressKeyPress stops Enter from reaching the box, and the typed ID is added as
            // pending.
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; AddPendingNet(); }
        }

        private void OnNetBoxScrub(object s, EventArgs e) {
            string sc = _tbNet.Text.Replace(" ","").Replace("\u3000","");
            if (sc != _tbNet.Text) {_tbNet.Text = sc; }
            try {AddPendingNetQuiet(sc); } catch {}
            // Clearing _homeBuilt makes ShowHome rebuild its view, which happens only while the
            // home view is shown and no work is running; failures here are ignored.
            try {if (_homeShown && !_running) {_homeBuilt = false; ShowHome();} } catch {}
        }

        private void OnSyncNetClick(object s, EventArgs e) {
            SyncNetFromBox();
        }

        // ---------- 模式面板事件 ----------
        private void OnClearMoonClick(object s, EventArgs e) {
            ClearMoonPick();
        }

        private void OnNetMenuClick(object s, EventArgs e) {
            ShowNetMenu();
        }

        private void OnMoonMenuClick(object s, EventArgs e) {
            ShowMoonMenu();
        }

        private void OnPickMoonClick(object s, EventArgs e) {
            PickMoonFile();
        }

        private void OnBuildClick(object s, EventArgs e) {
            BuildBundle();
        }

        private void OnClearParamsClick(object s, EventArgs e) {
            ClearParams();
        }

        private void OnUninstallClick(object s, EventArgs e) {
            UninstallAll();
        }

        private void OnParamTailLayout(object s, EventArgs e) {
            ArrangeParamTail();
        }

        private void OnHomepageClick(object s, EventArgs e) {
            OpenHomepage();
        }

        private void OnRepairClick(object s, EventArgs e) {
            // The flag is set before StartWork so that the work it starts knows an install was
            // asked for.
            _installRequested = true;
            StartWork();
        }

        // ---------- 状态列文字自适应 ----------
        private void OnFitLayout(object s, EventArgs e) {
            // Re-entry guard: fitting resizes controls, which can raise this layout event again;
            // finally clears the flag even if fitting throws.
            if (_inFit) return;
            _inFit = true;
            try {
                FitInfoHeight();
                FitStatusHeight();
            } finally {
                _inFit = false;
            }
            Cursor = Cursors.Default;
        }

        // ---------- 自适应布局缩放 ----------
        private void OnFormShown(object s, EventArgs e) {
            try {
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                if (Bottom > wa.Bottom - 4) {
                    // The form is cut by its overflow plus 8 px; Bottom 1100 with work area bottom
                    // 1040 gives Height − 68, kept only if the result is still at least 600.
                    int h2 = Height - (Bottom - wa.Bottom) - 8;
                    if (h2 >= 600) Height = h2;
                }
                if (Right > wa.Right - 4) {
                    int w2 = Width - (Right - wa.Right) - 8;
                    // The same trim for width, which never drops below 906.
                    if (w2 >= 906) Width = w2;
                }
                // Math.Max pins the left and top edges to the work area when the window is still
                // larger than it, instead of centring it off-screen.
                Left = wa.Left + Math.Max(0, (wa.Width - Width) / 2);
                Top = wa.Top + Math.Max(0, (wa.Height - Height) / 2);
            } catch {}
            FitInfoHeight();
            FitStatusHeight();
            // Detection runs only after the panels are fitted to the final window size.
            DetectEnvironment(true);
        }

        // ---------- 健康巡检定时器 ----------
        private void OnHealthTick(object s, EventArgs e) {
            // No detection while work, a check or a previous detection is in progress.
            if (_running || _checking || _detecting) return;
            if ((DateTime.Now - _paramErrAt).TotalSeconds < 8) return;  // 用户正在改参数区, 留 8 秒不打断
            _tickN++;
            // Any missing item (not usable, relay config not loaded, network not joined, no own
            // IP, service not Running) makes every tick run detection; otherwise only ticks where
            // _tickN is a multiple of 3 do, e.g. 6 and 9 but not 7.
            bool needsFix = !_usable || !_moonLoaded || !_netJoined || _ownIp.Length == 0 || _svcState != "Running";
            if (!needsFix && _tickN % 3 != 0) return;
            DetectEnvironment(true);
        }


        // ---------- 升级/清理线程 ----------
        private void CleanupAfterUpgrade() {
            // Waits 4 s before deleting the replaced executable; any error in the cleanup is
            // swallowed.
            Thread.Sleep(4000);
            try { CleanReplacedExe(); } catch {}
        }

        private void CleanupAfterUpdate() {
            // Same 4 s wait and silent cleanup after a self-update.
            Thread.Sleep(4000);
            try { CleanReplacedExe(); } catch {}
        }


        /// <summary>
        /// Hover handlers for a label; Target must be set before they are attached, because a null
        /// Target only raises an exception that the handlers swallow.
        /// </summary>
        private sealed class HoverUnderline {
            public Label Target;
            private Font _made;

            public void OnMouseEnter(object s, EventArgs e) {
                // Each hover builds a new Font from the current one, adding underline on enter and
                // returning to regular on leave; the one it built before is disposed.
                try { Font old = _made; Target.Font = _made = new Font(Target.Font, FontStyle.Underline); if (old != null) old.Dispose(); } catch {}
            }

            public void OnMouseLeave(object s, EventArgs e) {
                try { Font old = _made; Target.Font = _made = new Font(Target.Font, FontStyle.Regular); if (old != null) old.Dispose(); } catch {}
            }
        }

    }

}
