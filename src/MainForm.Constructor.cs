/*
 * Builds the whole main window in the constructor and starts its background polling. The startup
 * arguments are read first, because the network box and a tooltip read _netId. Docked panels are
 * then added in a deliberate order, and text is measured so the parameter row and the status grid
 * size themselves for the current DPI. Every button is wired to a work method. Once the window is
 * shown it is clamped to the screen and a first detection runs. After that a 5-second timer
 * repeats detection, but only while the _running, _checking and _detecting flags are all clear and
 * no parameter error was reported in the last 8 seconds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TalsaNix
{
    public partial class MainForm : Form
    {
        public MainForm(bool autoStart, string[] args)
        {
            // The auto-start flag is only stored here; LoadParams runs before any control exists,
            // so _netId is already filled when the textbox text and the start-button tooltip copy
            // it.
            _autoStart = autoStart;
            LoadParams(args);
            // 字号/行高已经是按当前 DPI 算出来的，别让系统再缩放一遍
            AutoScaleMode = AutoScaleMode.None;
            Text = "ZeroTier Moon 一键安装器 v" + AppVersion;
            // 低分辨率笔记本按默认高度会把按钮行挤出屏幕，高度按工作区收一收
            {
                // Height starts at 800 and shrinks only when the primary working area minus 96
                // still exceeds 620. For example, a 768-high area gives maxH 672, so h becomes
                // 672. A 700-high area gives 604, so h stays 800 and the Shown handler clamps it
                // later.
                int h = 800;
                try
                {
                    Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                    int maxH = wa.Height - 96;
                    if (maxH > 620 && h > maxH) h = maxH;
                }
                catch { }
                ClientSize = new Size(906, h);
            }
            // The 620 minimum matches the lower bound used when shrinking above, so the shrink
            // never goes below what the form allows.
            MinimumSize = new Size(906, 620);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9F);
            // The icon is taken from the running executable; if that fails the form keeps the
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // 注意：先加日志区 Fill、再加底栏 Bottom，让底栏始终贴底。
            Panel logHost = new Panel();
            logHost.Dock = DockStyle.Fill;
            logHost.Padding = new Padding(16, 4, 16, 0);
            Controls.Add(logHost);

            _logBox = new RichTextBox();
            _logBox.Dock = DockStyle.Fill;
            _logBox.Multiline = true; _logBox.ReadOnly = true; _logBox.HideSelection = true;
            _logBox.ScrollBars = RichTextBoxScrollBars.Vertical; _logBox.BackColor = Color.White;
            _logBox.Font = new Font("Consolas", 9);
            _logBox.HideSelection = false; _logBox.DetectUrls = false; _logBox.BorderStyle = BorderStyle.FixedSingle;
            logHost.Controls.Add(_logBox);
            // 底栏：开始 + 打开数据目录（左）/ 关闭（右，Anchor 跟随右缘）
            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 58;
            // Because it is added after the log host, the bottom bar is docked before the Fill
            // panel, and the log area takes only the space left over.
            Controls.Add(bottom);

            _btnStart = new Button();
            _btnStart.Text = "检 测";
            _btnStart.SetBounds(16, 12, 160, 36);
            _btnStart.Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold);
            _btnStart.BackColor = Color.FromArgb(0, 120, 215);
            _btnStart.ForeColor = Color.White;
            _btnStart.FlatStyle = FlatStyle.Flat; _btnStart.FlatAppearance.BorderSize = 0;
            _btnStart.Click += delegate { StartWork(); };
            bottom.Controls.Add(_btnStart);

            _btnOpen = new Button();
            _btnOpen.Text = "打开数据目录";
            _btnOpen.SetBounds(186, 12, 128, 36);
            _btnOpen.Enabled = false;
            _btnOpen.Click += delegate { OpenDataDir(); };
            bottom.Controls.Add(_btnOpen);

            _btnCheck = new Button();
            _btnCheck.Text = "连接检查";
            _btnCheck.SetBounds(322, 12, 104, 36);
            _btnCheck.Click += delegate { StartCheck(); };
            bottom.Controls.Add(_btnCheck);

            // 桌面客户端一直显示 “Waiting for ZeroTier system service...” 时点这个
            _btnFixUi = new Button();
            _btnFixUi.Text = "修复桌面客户端";
            _btnFixUi.Font = new Font("Microsoft YaHei UI", 9F);
            _btnFixUi.AutoSize = true;
            _btnFixUi.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _btnFixUi.MinimumSize = new Size(146, 30);
            _btnFixUi.Padding = new Padding(8, 0, 8, 0);
            _btnFixUi.Click += delegate { FixDesktopUi(); };

            _tip = new ToolTip();
            // The tooltip text copies _netId once at construction, so later edits in the box do
            // not change it.
            _tip.SetToolTip(_btnStart, "按钮文字就是这次要干的事：\r\n「安装 ZeroTier」= 装 ZeroTier One\r\n「加入网络」= 加入网络 " + _netId +
                "\r\n「重新启动」= 三样都对得上，再跑一遍（入网、装 moon、重启服务）");
            _tip.SetToolTip(_btnCheck, "读一遍 ZeroTier 对端列表：哪台打洞成功、哪台中继、各自内网 IP 和延迟");
            _tip.SetToolTip(_btnFixUi, "托盘客户端一直显示 Waiting for ZeroTier system service 时点它：\r\n" +
                "把令牌补到当前用户目录，再用普通权限重开客户端（令牌副本丢了或过期了它就读不到）");

            _btnClose = new Button();
            _btnClose.Text = "关闭";
            // Right-aligned slot: 906 - 16 margin - 100 width gives x 790; the Right anchor keeps
            // that gap when the window is widened.
            _btnClose.SetBounds(ClientSize.Width - 16 - 100, 12, 100, 36);
            _btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnClose.Click += delegate { Close(); };
            bottom.Controls.Add(_btnClose);
            // 升级按钮（贴紧关闭按钮左侧，默认隐藏）
            _btnZtUpd = new Button();
            _btnZtUpd.Text = "升级 ZeroTier";
            // Sits 8 px left of Close: 906 - 16 - 100 - 8 - 186 gives x 596. _updLink and
            // _btnInstall use the same bounds, and all three start hidden.
            _btnZtUpd.SetBounds(ClientSize.Width - 16 - 100 - 8 - 186, 12, 186, 36);
            _btnZtUpd.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnZtUpd.Visible = false;
            _btnZtUpd.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            _btnZtUpd.BackColor = Color.FromArgb(230, 126, 34);
            _btnZtUpd.ForeColor = Color.White;
            _btnZtUpd.FlatStyle = FlatStyle.Flat; _btnZtUpd.FlatAppearance.BorderSize = 0;
            _btnZtUpd.Click += delegate { UpgradeZeroTier(); };
            bottom.Controls.Add(_btnZtUpd);
            // With several buttons in one slot, the one brought to front last paints on top;
            // _btnInstall is brought to front after this one.
            _btnZtUpd.BringToFront();
            _updLink = new Button();
            _updLink.Text = "升级安装器";
            _updLink.SetBounds(ClientSize.Width - 16 - 100 - 8 - 186, 12, 186, 36);
            _updLink.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _updLink.Visible = false;
            _updLink.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            _updLink.BackColor = Color.FromArgb(230, 126, 34);
            _updLink.ForeColor = Color.White;
            _updLink.FlatStyle = FlatStyle.Flat; _updLink.FlatAppearance.BorderSize = 0;
            _updLink.Click += delegate { DoUpdate(); };
            bottom.Controls.Add(_updLink);
            _updLink.BringToFront();

            Panel paramWrap = new Panel();
            paramWrap.Dock = DockStyle.Top;
            paramWrap.Padding = new Padding(16, 0, 16, 6);
            paramWrap.Height = 50;
            _paramWrap = paramWrap;
            Controls.Add(paramWrap);

            _paramPanel = new Panel();
            _paramPanel.Dock = DockStyle.Fill;
            _paramPanel.BorderStyle = BorderStyle.FixedSingle;
            _paramPanel.BackColor = Color.FromArgb(252, 252, 252);
            paramWrap.Controls.Add(_paramPanel);

            Font lblFont = new Font("Microsoft YaHei UI", 9F);
            Font editFont = new Font("Consolas", 10F);
            // The height of "Ag" in the label font is used below to centre caption text against
            // the real textbox height.
            int lblDh = TextRenderer.MeasureText("Ag", lblFont).Height;
            int gap = 10;

            // 左：网络 ID = 标签 + 输入框 + 下拉箭头
            _lblNetCap = new Label();
            _lblNetCap.Text = "网络 ID"; _lblNetCap.AutoSize = true;
            _lblNetCap.ForeColor = Color.FromArgb(90, 90, 90); _lblNetCap.Font = lblFont;
            _lblNetCap.Location = new Point(10, gap);
            _paramPanel.Controls.Add(_lblNetCap);
            int x1 = _lblNetCap.Right + 6;
            _tbNet = new TextBox();
            // MaxLength counts characters before spaces are stripped, so a pasted ID with spaces
            // must still fit within 24.
            _tbNet.Font = editFont; _tbNet.Text = _netId; _tbNet.MaxLength = 24;
            _tbNet.BorderStyle = BorderStyle.FixedSingle;
            _paramPanel.Controls.Add(_tbNet);
            // 占位提示：叠在输入框上（IBeam 光标 + 点击转给输入框）
            _phNet = new Label();
            _phNet.AutoSize = false;
            _phNet.TextAlign = ContentAlignment.MiddleRight;
            _phNet.ForeColor = Color.FromArgb(150, 150, 150);
            _phNet.BackColor = Color.White;
            _phNet.Font = lblFont;
            _phNet.Text = "点右边 ▼ 有更多";
            _phNet.Cursor = Cursors.IBeam;
            // The overlay label would otherwise swallow clicks, so a click hands focus to the
            // textbox underneath.
            _phNet.Click += delegate { try { _tbNet.Focus(); } catch { } };
            _paramPanel.Controls.Add(_phNet); _phNet.BringToFront();
            int realH = _tbNet.Height;         // 输入框真实高度
            // Vertical centring: for a 23-px box and a 19-px label, Top = 10 + (23 - 19) / 2 = 12.
            _lblNetCap.Top = gap + (realH - _lblNetCap.Height) / 2;
            // Uses the measured "Ag" height rather than the label's own height; the value is kept
            // as _lblY for later layout.
            int lblY = gap + (realH - lblDh) / 2;
            _tbNet.Location = new Point(x1, gap);
            // _netBoxTouched is true only while the box holds focus.
            _tbNet.GotFocus += delegate { _netBoxTouched = true; };
            _tbNet.LostFocus += delegate { _netBoxTouched = false; };
            // 粘贴后去掉半角/全角空格；回车 = 加入待处理网络
            _tbNet.KeyDown += delegate(object s, KeyEventArgs e) {
                // KeyDown fires before the pasted text lands, so the cleanup is posted with
                // BeginInvoke to run after the paste has changed Text.
                if (e.Control && e.KeyCode == Keys.V)
                    this.BeginInvoke(new MethodInvoker(delegate {
                        // Removes both the ASCII space and the full-width ideographic space.
                        string p = _tbNet.Text.Replace(" ", "").Replace("　", "");
                        // Setting Text resets the caret, so it is moved back to the end; Text is
                        // written only when something was removed, which avoids an extra
                        // TextChanged.
                        if (p != _tbNet.Text) { _tbNet.Text = p; _tbNet.SelectionStart = p.Length; }
                    }));
                else if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; AddPendingNet(); }
            };
            // 离开输入框时剥掉粘贴带进来的空格
            _tbNet.Leave += delegate {
                // Leave catches spaces from any paste route, not just Ctrl+V, before the cleaned
                // ID is handed to AddPendingNetQuiet.
                string clean = _tbNet.Text.Replace(" ", "").Replace("　", "");
                if (clean != _tbNet.Text) _tbNet.Text = clean;
                try { AddPendingNetQuiet(clean); } catch { }
                // The home view is rebuilt only when it is showing and no job is running;
                // _homeBuilt is cleared before ShowHome is called. Errors are swallowed so leaving
                // the box cannot fail.
                try { if (_homeShown && !_running) { _homeBuilt = false; ShowHome(); } } catch { }
            };
            // Every text change, including the programmatic ones above, goes through
            // SyncNetFromBox.
            _tbNet.TextChanged += delegate { SyncNetFromBox(); };

            // 右：moon 文件 = 标签 + 文件名框 + 下拉箭头
            _lblMoonCap = new Label();
            _lblMoonCap.Text = "Moon 文件"; _lblMoonCap.AutoSize = true;
            _lblMoonCap.ForeColor = Color.FromArgb(90, 90, 90); _lblMoonCap.Font = lblFont;
            _paramPanel.Controls.Add(_lblMoonCap);
            _lblMoon = new Label();
            _lblMoon.AutoSize = false; _lblMoon.AutoEllipsis = true; _lblMoon.TextAlign = ContentAlignment.MiddleLeft;
            _lblMoon.ForeColor = Color.FromArgb(60, 60, 60); _lblMoon.Font = lblFont;
            _lblMoon.BorderStyle = BorderStyle.FixedSingle; _lblMoon.BackColor = Color.White;
            _paramPanel.Controls.Add(_lblMoon);
            _lblMoon.Cursor = Cursors.Hand;
            // Clicking the moon file name clears the current pick rather than opening a chooser.
            _lblMoon.Click += delegate { ClearMoonPick(); };
            _btnPickMoon = MakeLink("选择 moon 文件", lblFont, Color.FromArgb(0, 92, 168));
            _btnBundle   = MakeBtn("集成网络ID和MOON到本EXE", lblFont, Color.FromArgb(0, 118, 62), 200);
            _btnClear    = MakeBtn("清空网络ID和MOON", lblFont, Color.FromArgb(180, 42, 42), 178);
            _btnUninstall = MakeBtn("一键卸载", lblFont, Color.FromArgb(110, 70, 140), 92);
            // moon 选项行的垂直位置：与输入框同行居中
            int linkY = gap + (realH - _btnPickMoon.Height) / 2;
            if (linkY < gap) linkY = gap;
            _ddNet = MakeArrow(lblFont);
            _ddNet.Click += delegate { ShowNetMenu(); };
            _paramPanel.Controls.Add(_ddNet);
            _tip.SetToolTip(_ddNet, "下拉：看本机已经加入的网络，点一个就填进左边的框；也可以删掉某一个网络");
            _ddMoon = MakeArrow(lblFont);
            _ddMoon.Click += delegate { ShowMoonMenu(); };
            _paramPanel.Controls.Add(_ddMoon);
            _tip.SetToolTip(_ddMoon, "下拉：看本机已经装上的 moon，点一个就选它；也可以删掉某一个 moon");
            // 布局快照，供 ArrangeParamTail 与 LayoutMoonField 使用
            _lblY   = lblY;              // 标签行的 y
            _realH  = realH;             // 输入框真实高度
            _linkY  = linkY;            // moon 选项行的 y
            _btnPickMoon.Click += delegate { PickMoonFile(); };
            _paramPanel.Controls.Add(_btnPickMoon);
            _btnBundle.Click += delegate { BuildBundle(); };
            _paramPanel.Controls.Add(_btnBundle);
            _btnClear.Click += delegate { ClearParams(); };
            _paramPanel.Controls.Add(_btnClear);
            _paramPanel.Controls.Add(_btnFixUi);
            _btnUninstall.Click += delegate { UninstallAll(); };
            _paramPanel.Controls.Add(_btnUninstall);
            // The tail controls are laid out again on every panel resize, and once now for the
            // initial layout.
            _paramPanel.SizeChanged += delegate { ArrangeParamTail(); };
            ArrangeParamTail();

            // 多行模式专用（保留原来的网络时才出现）
            _lblMulti = new Label();
            _lblMulti.AutoSize = true; _lblMulti.ForeColor = Color.FromArgb(150, 80, 0);
            _lblMulti.Font = lblFont; _lblMulti.Visible = false;
            _paramPanel.Controls.Add(_lblMulti);
            _chkKeep = new CheckBox();
            _chkKeep.Text = "保留原来的网络，几个一起用";
            _chkKeep.AutoSize = true; _chkKeep.Checked = true; _chkKeep.Font = lblFont;
            _chkKeep.ForeColor = Color.FromArgb(60, 60, 60); _chkKeep.Visible = false;
            _paramPanel.Controls.Add(_chkKeep);
            // The second row is as tall as its tallest button, whether that is the pick link or
            // one of the three buttons.
            int pickH = Math.Max(_btnPickMoon.Height, Math.Max(_btnBundle.Height, Math.Max(_btnFixUi.Height, _btnUninstall.Height)));
            // Example: 10 gap + 23 box + 6 + 30 buttons + 8 gives 77. The panel height stops
            // exactly at _multiRowY, so the hidden multi-network label and checkbox start below
            // the visible area.
            _multiRowY = gap + realH + 6 + pickH + 8;
            _baseParamH = _multiRowY;
            paramWrap.Height = _baseParamH;
            // 悬浮说明
            _tip.SetToolTip(_lblNetCap, "ZeroTier 网络 ID：16 位十六进制，控制器页面 / zerotier-cli listnetworks 里那一串");
            _tip.SetToolTip(_tbNet, "要加入的 ZeroTier 网络 ID（16 位十六进制）\r\n要换网就改成那个网络的 ID；粘贴带空格也行，程序会自动去掉");
            _tip.SetToolTip(_lblMoonCap, "moon 定义文件（*.moon）：选好以后程序把它放进 moons.d 再重启服务，重启也不会丢");
            _tip.SetToolTip(_lblMoon, "没选文件 = 这次不装 moon（只装 ZeroTier、入网）；要装 moon 先点「选择 moon 文件」");
            _tip.SetToolTip(_btnPickMoon, "选择 moon 文件：选一个 .moon（向 moon 的管理员要一个）");
            _tip.SetToolTip(_btnBundle, "把当前网络 ID + moon 文件写进这个 exe 自己（会重启一次），整个文件发给别人就能用");
            _tip.SetToolTip(_btnClear, "清空：网络 ID 和 moon 文件都清掉（含本 exe 里集成的那份），回到未配置状态");
            _tip.SetToolTip(_btnUninstall, "一键卸载：停服务、卸掉 ZeroTier 客户端、删本工具的数据目录和快捷方式\r\n本程序文件会保留，卸载完可以直接删");
            _tip.SetToolTip(_chkKeep, "勾上 = 原来那些网络不动，新的加上去，本机同时在这几个网里\r\n不勾 = 只保留新网络，原来那些会退出");
            // Runs after all moon controls exist, so the label shows the current pick from the
            // start.
            UpdateMoonLabel();

            // --- 状态信息网格：3 行 x 2 组（标签 + 值）---
            Panel infoWrap = new Panel();
            infoWrap.Dock = DockStyle.Top;
            infoWrap.Padding = new Padding(16, 4, 16, 4);
            Controls.Add(infoWrap);
            _infoWrap = infoWrap;
            _grid = new TableLayoutPanel();
            _grid.Dock = DockStyle.Fill;
            _grid.BorderStyle = BorderStyle.FixedSingle;
            _grid.BackColor = Color.FromArgb(252, 252, 252);
            _grid.Padding = new Padding(10, 7, 10, 7);
            _grid.Font = new Font("Microsoft YaHei UI", 9.5f);
            _grid.ColumnCount = 4; _grid.RowCount = 3;
            // Each caption column is as wide as its longest caption plus 14 px; the two value
            // columns split the rest 50/50.
            int wCap = TextRenderer.MeasureText("ZeroTier：", _grid.Font).Width;   // 标签宽 = 实际文字宽
            int wCap2 = TextRenderer.MeasureText("节点进程：", _grid.Font).Width;
            wCap += 14; wCap2 += 14;                                              // 右侧留 14px 间距
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, wCap));
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));       // 值列等宽
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, wCap2));
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));       // 值列等宽
            // Row height is the measured text height plus 7 px of padding, set as an absolute
            // height for all three rows.
            _rowH = TextRenderer.MeasureText("测量Ag", _grid.Font).Height + 7;    // 行高 = 文字高 + 上下 padding
            _grid.RowStyles.Add(new RowStyle(SizeType.Absolute, _rowH));
            _grid.RowStyles.Add(new RowStyle(SizeType.Absolute, _rowH));
            _grid.RowStyles.Add(new RowStyle(SizeType.Absolute, _rowH));
            infoWrap.Controls.Add(_grid);

            string[] labels = { "ZeroTier", "moon", "服务", "节点进程", "网络", "网站" };
            for (int i = 0; i < 6; i++)
            {
                // Two label/value pairs per row. i / 2 gives the row and (i % 2) * 2 gives caption
                // column 0 or 2, with the value one column to the right. For example, i = 3 lands
                // in row 1, caption column 2, value column 3.
                int r = i / 2, c = (i % 2) * 2;
                Label cap = new Label();
                cap.Text = labels[i] + "：";
                cap.Dock = DockStyle.Fill; cap.AutoSize = false;
                cap.TextAlign = ContentAlignment.MiddleRight;
                cap.ForeColor = Color.FromArgb(90, 90, 90);
                cap.Margin = new Padding(0, 0, 2, 0);   // 标签紧贴值列
                cap.Font = _grid.Font;
                _grid.Controls.Add(cap, c, r);
                Label val = new Label();
                val.Text = "—";
                val.Dock = DockStyle.Fill; val.AutoSize = false;
                val.TextAlign = ContentAlignment.MiddleLeft;
                val.ForeColor = CInfo;
                val.Margin = new Padding(0, 0, 10, 0);
                // 网站这一项能点开，鼠标停上去变手形并加下划线；其它项只是文字
                val.Font = _grid.Font;
                // Index 5 is the last label in the array, the only clickable value.
                if (i == 5)
                {
                    val.Cursor = Cursors.Hand;
                    val.Click += delegate { OpenHomepage(); };
                    EventHandler onEnter = delegate {
                        // Each hover builds a new Font from the current one; any failure leaves
                        // the font as it is.
                        try { val.Font = new Font(val.Font, FontStyle.Underline); }
                        catch { }
                    };
                    EventHandler onLeave = delegate {
                        try { val.Font = new Font(val.Font, FontStyle.Regular); }
                        catch { }
                    };
                    val.MouseEnter += onEnter;
                    val.MouseLeave += onLeave;
                }
                _grid.Controls.Add(val, c + 1, r);
                // _vals[i] keeps the value label for labels[i], so callers address a grid cell by
                // the same index.
                _vals[i] = val;
            }
            _btnInstall = new Button();
            _btnInstall.Text = "重新安装 ZeroTier";
            _btnInstall.SetBounds(ClientSize.Width - 16 - 100 - 8 - 186, 12, 186, 36);
            _btnInstall.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnInstall.Visible = false;
            _btnInstall.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            _btnInstall.BackColor = Color.FromArgb(230, 126, 34);
            _btnInstall.ForeColor = Color.White;
            _btnInstall.FlatStyle = FlatStyle.Flat; _btnInstall.FlatAppearance.BorderSize = 0;
            // The flag is set before StartWork, so this run is marked as an install request.
            _btnInstall.Click += delegate { _installRequested = true; StartWork(); };
            bottom.Controls.Add(_btnInstall);
            _btnInstall.BringToFront();

            Panel statusWrap = new Panel();
            statusWrap.Dock = DockStyle.Top;
            statusWrap.Padding = new Padding(16, 0, 16, 6);
            Controls.Add(statusWrap);
            _statusWrap = statusWrap;

            Panel statusPanel = new Panel();
            statusPanel.Dock = DockStyle.Fill;
            statusPanel.BorderStyle = BorderStyle.FixedSingle;
            statusPanel.BackColor = Color.FromArgb(245, 248, 252);
            statusWrap.Controls.Add(statusPanel);
            _statusPanel = statusPanel;

            _status = new Label();
            _status.Text = "就绪";
            _status.AutoSize = false; _status.Dock = DockStyle.Fill;
            _status.Padding = new Padding(8, 4, 8, 4);
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold);
            _status.ForeColor = CInfo;
            statusPanel.Controls.Add(_status);

            _bar = new ProgressBar();
            _bar.Style = ProgressBarStyle.Marquee; _bar.MarqueeAnimationSpeed = 25;
            _bar.Dock = DockStyle.Bottom; _bar.Height = 12; _bar.Visible = false;
            statusPanel.Controls.Add(_bar);
            // Called after the progress bar is added, so the height it fits can include the bar.
            FitStatusHeight();

            _sub = new Label();
            _sub.Dock = DockStyle.Top; _sub.Height = 28; _sub.Padding = new Padding(18, 5, 0, 0);
            _sub.ForeColor = Color.DimGray; _sub.AutoSize = false; _sub.TextAlign = ContentAlignment.TopLeft;
            Controls.Add(_sub);
            UpdateSub();

            Label title = new Label();
            title.Text = "ZeroTier moon + 指定网络，一键部署";
            title.Dock = DockStyle.Top; title.Height = 38; title.Padding = new Padding(16, 10, 0, 0);
            title.Font = new Font("Microsoft YaHei UI", 12, FontStyle.Bold);
            // Added last, so it is docked first and sits at the very top. The Top panels therefore
            // stack in reverse of their add order: title, subtitle, status, info, parameters.
            Controls.Add(title);

            try
            {
                // The log lives in a per-user local application-data folder; if the folder cannot
                // be created, _logFile stays null.
                string ad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZeroTierMoonSetup");
                Directory.CreateDirectory(ad);
                _logFile = Path.Combine(ad, "install.log");
            }
            catch { _logFile = null; }

            ActiveControl = _btnStart;   // 默认焦点给按钮，别给输入框
            // 窗口改大小时重新适配信息区与状态区高度
            _inFit = false;
            Resize += delegate {
                if (_inFit) return;
                _inFit = true;
                try { FitInfoHeight(); FitStatusHeight(); }
                finally { _inFit = false; }
                this.Cursor = Cursors.Default;
            };
            // 窗口露出之后再按所在屏幕的工作区夹紧并居中
            Shown += delegate {
                try
                {
                    // Unlike the constructor, this uses the screen the window actually opened on.
                    Rectangle wa = Screen.FromControl(this).WorkingArea;
                    if (this.Bottom > wa.Bottom - 4)
                    {
                        // Shrinks by the overhang plus 8 px, but only if the result is still at
                        // least 600. For example, a form 800 high that sticks out 20 px becomes
                        // 772.
                        int newH = this.Height - (this.Bottom - wa.Bottom) - 8;
                        if (newH >= 600) this.Height = newH;
                    }
                    if (this.Right > wa.Right - 4)
                    {
                        int newW = this.Width - (this.Right - wa.Right) - 8;
                        if (newW >= 906) this.Width = newW;
                    }
                    // Math.Max(0, ...) pins the window to the left or top edge when it is larger
                    // than the working area instead of centring it off-screen.
                    this.Left = wa.Left + Math.Max(0, (wa.Width - this.Width) / 2);
                    this.Top = wa.Top + Math.Max(0, (wa.Height - this.Height) / 2);
                }
                catch { }
                FitInfoHeight(); FitStatusHeight();
                // The first detection runs only after the layout fits, so its results land in
                // correctly sized areas.
                DetectEnvironment(true);
            };

            // --- 侦测计时器：每 5 秒读一次服务和网络状态，提示区和按钮状态自动跟上来
            _tick = new System.Windows.Forms.Timer();
            _tick.Interval = 5000;
            _tick.Tick += delegate {
                // 后台线程正在做事时不插话；刚报过「参数不全」后 8 秒内也不盖掉那条提示
                if (_running || _checking || _detecting) return;
                // _paramErrAt gives the last "parameters incomplete" message 8 seconds before a
                // detection may overwrite it.
                if ((DateTime.Now - _paramErrAt).TotalSeconds < 8) return;
                // The counter advances only on ticks that pass the guards above.
                _tickN++;
                // 一切都齐的时候每 15 秒刷一次就够了
                bool mustPoll = !_usable || !_moonLoaded || !_netJoined || _ownIp.Length == 0 || _svcState != "Running";
                // When everything is present, only every third counted tick runs, which at 5 s per
                // tick means every 15 s.
                if (!mustPoll && (_tickN % 3) != 0) return;
                DetectEnvironment(true);   // 静默侦测
            };
            _tick.Start();

            // A background thread waits 4 s and then calls CleanReplacedExe, swallowing any error.
            // IsBackground lets the process exit without waiting for it.
            _oldExePath = TakeCleanupTarget(args);
            new Thread(delegate() { Thread.Sleep(4000); try { CleanReplacedExe(); } catch { } }) { IsBackground = true }.Start();
        }
    }
}
