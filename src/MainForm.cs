/*
 * Runs a PowerShell sender script from a small window and turns its output into a log, counters
 * and a status colour. In the expanded state the user picks an interval and an emotion, and
 * StartRunner launches the script as a hidden powershell.exe with both output streams redirected
 * into OnLine. Minimizing turns the same form into a borderless layered mini window. RenderMini
 * draws that window in software and pushes it with UpdateLayeredWindow, while a timer keeps it at
 * a saved offset from the window titled 开播助手. Stopping, both on screen and at startup, writes a
 * stop-flag file, waits, and then kills any remaining script processes. A user close hides the
 * form to the tray; it only really exits once reallyExit has been set.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Management;
using System.Collections.Generic;

namespace AutoBaodeng
{
    /// <summary>
    /// One form with two states, switched by the mini flag. Paint overrides and mouse handlers
    /// check that flag first, so the same events do different work in each state.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// GetWindowLong and SetWindowLong are used only by MakeLayered, to add or remove the
        /// layered bit in the extended style.
        /// </summary>
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h, int i, int v);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr h, IntPtr dc);
        /// <summary>
        /// SetLastError is on so that a failed update can be logged with Marshal.GetLastWin32Error
        /// in RenderMini.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)] static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr dcDst, ref PNT dst, ref SZ size, IntPtr dcSrc, ref PNT src, int key, ref BLEND blend, int flags);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
        /// <summary>
        /// Returns, through bits, a pointer to the DIB's pixel memory; RenderMini copies the
        /// premultiplied pixels straight into it.
        /// </summary>
        [DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint usage, out IntPtr bits, IntPtr hSection, uint offset);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);
        /// <summary>
        /// FindPpWindow's callback is used only during this synchronous call. Returning false from
        /// it ends the enumeration early.
        /// </summary>
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWinProc cb, IntPtr p);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextW(IntPtr h, System.Text.StringBuilder sb, int n);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        delegate bool EnumWinProc(IntPtr h, IntPtr p);
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
        /// <summary>
        /// Only the header is filled in; for a 32-bit uncompressed DIB the trailing colour field is
        /// left at zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct BITMAPINFO { public BITMAPINFOHEADER bmiHeader; public int bmiColors; }
        [StructLayout(LayoutKind.Sequential)] struct BITMAPINFOHEADER { public int biSize, biWidth, biHeight; public short biPlanes, biBitCount; public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant; }
        [StructLayout(LayoutKind.Sequential)] struct PNT { public int X; public int Y; }
        [StructLayout(LayoutKind.Sequential)] struct SZ { public int W; public int H; }
        /// <summary>
        /// Same layout as the Win32 BLENDFUNCTION: operation, flags, constant alpha, alpha format.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct BLEND { public byte Op, Flags, Alpha, Format; }
        const int GWL_EXSTYLE = -20, WS_EX_LAYERED = 0x80000, ULW_ALPHA = 2, AC_SRC_ALPHA = 1;

        Label lblStatus, lblCount, lblDot;
        DotPanel dotMini;
        RoundPanel card, logCard;
        RoundPanel miniPanel;
        Label lblTitle, lblSub, lblLog;
        PictureBox pic;
        RoundButton btnMiniToggle, btnMiniExpand;
        /// <summary>
        /// Magenta used as the mini dot panel's background colour.
        /// </summary>
        static readonly Color TransKey = Color.FromArgb(255, 0, 255);
        /// <summary>
        /// mini selects the state. miniDrag is true from a left press outside both mini hit areas
        /// until the next left release.
        /// </summary>
        bool mini = false, miniDrag = false;
        /// <summary>
        /// Set when a press lands on the mini toggle button. The matching release then toggles the
        /// run instead of ending a drag.
        /// </summary>
        bool btnPressed = false;
        /// <summary>
        /// lastUpTime and lastUpPos let MiniUp treat two drag releases close together in time and
        /// place as a double click.
        /// </summary>
        DateTime lastUpTime = DateTime.MinValue;
        Point lastUpPos;
        /// <summary>
        /// Hit rectangles in mini client coordinates. RenderMini draws the toggle button in
        /// rBtnMini and the expand circle in rExpMini, so drawing and hit testing stay aligned only
        /// while both use these fields.
        /// </summary>
        Rectangle rBtnMini = new Rectangle(20, 7, 92, 30);
        Rectangle rExpMini = new Rectangle(116, 9, 26, 26);
        Color miniStatusColor = Th.MUTE;
        /// <summary>
        /// Cursor-to-window offset captured at drag start, so the window does not jump under the
        /// cursor.
        /// </summary>
        Point miniOffset;
        /// <summary>
        /// normalSize and normalLocation are filled by EnterMini and restored by ExitMini.
        /// </summary>
        Size normalSize;
        Point normalLocation;
        /// <summary>
        /// Size of the mini window; RenderMini's bitmap and DIB use exactly these dimensions.
        /// </summary>
        const int MINI_W = 152, MINI_H = 44;

        NumBox numGap;
        DropBox cmbEmo;
        RoundButton btnStart, btnStop;
        RichTextBox txtLog;
        NotifyIcon notify;
        Label lblTop;
        /// <summary>
        /// The current script process. It is null before the first start, and it is kept after exit
        /// until the next StartRunner disposes it. The Exited handler compares against it to ignore
        /// older runs.
        /// </summary>
        Process proc;
        readonly string root;
        bool topMost = false;
        /// <summary>
        /// Reset at each start, and incremented from OnLine as output lines arrive.
        /// </summary>
        int okN = 0, failN = 0;
        /// <summary>
        /// Set only by the tray's exit item, so OnFormClosing lets that close go through instead of
        /// hiding to the tray.
        /// </summary>
        bool reallyExit = false;
        /// <summary>
        /// Choices offered by the drop box and the settings dialog; the selected entry is passed to
        /// the script as -Emotion.
        /// </summary>
        static readonly string[] EMO_LIST = { "爆灯", "大哭", "大笑", "飞吻", "害羞", "送花", "求关注", "求礼物", "求抱抱", "摸摸头", "奸笑", "尴尬", "心碎", "生气", "色", "疑问" };

        /// <summary>
        /// Builds the controls for both states up front, then the tray icon and menu. It then loads
        /// the saved offsets and clears script processes left over from an earlier run.
        /// </summary>
        public MainForm()
        {
            // Base folder for the icons, the script and its working folder, the stop flag, the
            // offsets file and the mini debug log.
            root = AppDomain.CurrentDomain.BaseDirectory;
            Text = AppInfo.Full;
            ClientSize = new Size(436, 324);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Th.BG;
            ForeColor = Th.TXT;
            Font = new Font("Microsoft YaHei", 9f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Icon = LoadIcon(32);

            // ---------- 展开态 ----------
            pic = new PictureBox();
            pic.Size = new Size(34, 34); pic.Location = new Point(16, 10);
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.BackColor = Color.Transparent;
            try
            {
                string ip = Path.Combine(root, "icon.png");
                // The image is copied into a fresh Bitmap so the file stream can close; GDI+ needs
                // the source stream for the life of a Bitmap built from it.
                if (File.Exists(ip)) using (var fs = new FileStream(ip, FileMode.Open, FileAccess.Read)) using (var b = new Bitmap(fs)) pic.Image = new Bitmap(b);
                else pic.Image = LoadIcon(64).ToBitmap();
            }
            catch { }
            Controls.Add(pic);

            lblTitle = new Label{ Text = AppInfo.Name, Font = new Font("Microsoft YaHei", 16f, FontStyle.Bold), ForeColor = Th.TXT, AutoSize = true, UseCompatibleTextRendering = false, BackColor = Color.Transparent, Location = new Point(56, 4) };
            Controls.Add(lblTitle);
            lblSub = new Label{ Text = "纯接口 · 不开面板 · 不动鼠标", ForeColor = Color.FromArgb(142, 142, 158), Font = new Font("Microsoft YaHei", 8.5f), AutoSize = true, BackColor = Color.Transparent, Location = new Point(58, 32) };
            Controls.Add(lblSub);

            RoundButton btnSettings = new RoundButton{ Text = "⚙ 设置", Radius = 8, BaseColor = Color.FromArgb(40, 40, 54), HoverColor = Color.FromArgb(54, 54, 72), Font = new Font("Microsoft YaHei", 8.5f), Size = new Size(64, 26), Location = new Point(356, 8) };
            btnSettings.Click += (s, e) => OpenSettings();
            Controls.Add(btnSettings);

            card = new RoundPanel{ Radius = 14, FillColor = Th.CARD, Location = new Point(16, 48), Size = new Size(404, 136) };
            Controls.Add(card);

            lblDot = new Label{ Text = "●", ForeColor = Th.MUTE, Font = new Font("Microsoft YaHei", 9f), AutoSize = true, BackColor = Color.Transparent, Location = new Point(16, 16) };
            card.Controls.Add(lblDot);
            lblStatus = new Label{ Text = "未运行", ForeColor = Th.DIM, Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold), AutoSize = true, BackColor = Color.Transparent, Location = new Point(32, 14) };
            card.Controls.Add(lblStatus);
            lblCount = new Label{ Text = "已发 0 · 失败 0", ForeColor = Th.MUTE, Font = new Font("Microsoft YaHei", 9f), AutoSize = true, BackColor = Color.Transparent, Location = new Point(272, 16) };
            card.Controls.Add(lblCount);

            Label lblGap = new Label{ Text = "间隔", ForeColor = Th.DIM, Font = new Font("Microsoft YaHei", 9f), AutoSize = true, BackColor = Color.Transparent, Location = new Point(16, 52) };
            card.Controls.Add(lblGap);
            numGap = new NumBox(); numGap.Location = new Point(52, 47);
            card.Controls.Add(numGap);
            Label lblSec = new Label{ Text = "秒", ForeColor = Th.MUTE, Font = new Font("Microsoft YaHei", 8.5f), AutoSize = true, BackColor = Color.Transparent, Location = new Point(144, 52) };
            card.Controls.Add(lblSec);

            Label lblEmo = new Label{ Text = "表情", ForeColor = Th.DIM, Font = new Font("Microsoft YaHei", 9f), AutoSize = true, BackColor = Color.Transparent, Location = new Point(172, 52) };
            card.Controls.Add(lblEmo);
            cmbEmo = new DropBox(EMO_LIST); cmbEmo.Location = new Point(206, 47);
            cmbEmo.Refresh();
            card.Controls.Add(cmbEmo);

            lblTop = new Label{ Text = "置顶", ForeColor = Color.FromArgb(126, 126, 142), Font = new Font("Microsoft YaHei", 9f), AutoSize = true, BackColor = Color.Transparent, Location = new Point(330, 52), Cursor = Cursors.Hand };
            // The topMost field remembers the user's choice separately from TopMost, because
            // EnterMini forces TopMost on and ExitMini restores it from this field.
            lblTop.Click += (s, e) => { topMost = !topMost; TopMost = topMost; lblTop.ForeColor = topMost ? Th.GREEN_H : Color.FromArgb(126, 126, 142); lblTop.Text = topMost ? "✓ 置顶" : "置顶"; };
            card.Controls.Add(lblTop);

            btnStart = new RoundButton{ Text = "▶   开始", Radius = 9, BaseColor = Th.GREEN, HoverColor = Th.GREEN_H, Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), Location = new Point(16, 88), Size = new Size(182, 36) };
            btnStart.Click += (s, e) => StartRunner();
            card.Controls.Add(btnStart);
            btnStop = new RoundButton{ Text = "■   停止", Radius = 9, BaseColor = Th.RED, HoverColor = Th.RED_H, Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), Location = new Point(206, 88), Size = new Size(182, 36), Enabled = false };
            btnStop.Click += (s, e) => StopRunner(true);
            card.Controls.Add(btnStop);

            lblLog = new Label{ Text = "运行日志", ForeColor = Th.MUTE, Font = new Font("Microsoft YaHei", 9f), AutoSize = true, BackColor = Color.Transparent, Location = new Point(20, 192) };
            Controls.Add(lblLog);
            logCard = new RoundPanel{ Radius = 12, FillColor = Color.FromArgb(15, 15, 21), Location = new Point(16, 212), Size = new Size(404, 96) };
            Controls.Add(logCard);
            txtLog = new RichTextBox();
            txtLog.Location = new Point(12, 10); txtLog.Size = new Size(380, 78);
            txtLog.BackColor = Color.FromArgb(15, 15, 21); txtLog.ForeColor = Color.FromArgb(178, 178, 194);
            txtLog.BorderStyle = BorderStyle.None; txtLog.ReadOnly = true;
            txtLog.Font = new Font("Consolas", 9.5f); txtLog.WordWrap = false;
            // Scroll bars are off; AppendLog moves the caret to the end so the newest line stays
            // in view.
            txtLog.ScrollBars = RichTextBoxScrollBars.None;
            logCard.Controls.Add(txtLog);

            // ---------- 缩小态 ----------
            miniPanel = new RoundPanel{ Radius = 22, FillColor = Th.CARD, Location = new Point(0, 0), Size = new Size(MINI_W, MINI_H), Visible = false };
            Controls.Add(miniPanel);
            dotMini = new DotPanel();
            dotMini.Location = new Point(4, 15);
            dotMini.BackColor = TransKey;
            miniPanel.Controls.Add(dotMini);

            btnMiniToggle = new RoundButton { Text = "开始", Radius = 15, Glossy = true, BaseColor = Th.GREEN, HoverColor = Th.GREEN_H, Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold), Location = new Point(26, 7), Size = new Size(94, 30) };
            // Toggles on the live process state rather than a flag, so a script that exited by
            // itself counts as stopped.
            btnMiniToggle.Click += (s, e) => { if (proc != null && !proc.HasExited) StopRunner(true); else StartRunner(); };
            miniPanel.Controls.Add(btnMiniToggle);

            // The form itself is wired too. In mini state its child controls are hidden, so
            // presses on the drawn pixels reach the form.
            WireMini(miniPanel); WireMini(dotMini); WireMini(this);

            btnMiniExpand = new RoundButton{ Text = "⌃", Radius = 10, BaseColor = UiKit.BTN, HoverColor = Color.FromArgb(62, 62, 80), Font = new Font("Segoe UI Symbol", 10f, FontStyle.Bold), Location = new Point(124, 12), Size = new Size(20, 20) };
            btnMiniExpand.Click += (s, e) => { followPp = true; ExitMini(); };
            miniPanel.Controls.Add(btnMiniExpand);
            miniPanel.DoubleClick += (s, e) => { followPp = true; ExitMini(); };
            var tip = new ToolTip();
            tip.SetToolTip(miniPanel, "拖动可移动 · 双击展开");

            // 托盘
            notify = new NotifyIcon();
            notify.Icon = LoadIcon(16);
            notify.Text = AppInfo.Name;
            notify.Visible = true;
            var m = new ContextMenuStrip();
            // Colours the tray menu with the DarkMenu colour table.
            m.Renderer = new ToolStripProfessionalRenderer(new DarkMenu());
            m.BackColor = Th.CARD; m.ForeColor = Th.TXT;
            m.Items.Add("显示主界面", null, (s, e) => ShowMain());
            m.Items.Add("开始", null, (s, e) => StartRunner());
            m.Items.Add("停止", null, (s, e) => StopRunner(true));
            m.Items.Add(new ToolStripSeparator());
            // reallyExit must be set before Close, or OnFormClosing would cancel and hide to the
            // tray.
            m.Items.Add("退出", null, (s, e) => { reallyExit = true; Close(); });
            foreach (ToolStripItem it in m.Items) it.ForeColor = Th.TXT;
            notify.ContextMenuStrip = m;
            notify.DoubleClick += (s, e) => ShowMain();

            // Offsets are loaded before any mini follow can use them. A missing or bad file keeps
            // the defaults 598 and 138.
            LoadGaps();

            // 启动时清一次：程序里残留的发送进程（上次没正常停）
            int pre = CountBaodeng();
            AppendLog("启动检查：后台发送进程 " + pre + " 个");
            if (pre > 0)
            {
                // The flag is written first, and then 1.2 s pass before anything is killed. The
                // flag is deleted afterwards so it is not present when a new run starts.
                try { File.WriteAllText(StopFlagPath, "stop", System.Text.Encoding.ASCII); } catch { }
                // This sleep runs on the UI thread inside the constructor, so the window appears
                // only after it.
                System.Threading.Thread.Sleep(1200);
                int k = KillAllBaodeng();
                try { File.Delete(StopFlagPath); } catch { }
                AppendLog("清理了上次残留的 " + k + " 个发送进程");
            }
            AppendLog("就绪。点「开始」后开始发；没开播会自动等着。");
        }

        /// <summary>
        /// Once a native handle exists, applies dark title-bar settings through DWM. Failures are
        /// swallowed, so older systems keep the default frame.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // 暗色：窗口标题栏 / 边框 / 文字颜色
            try
            {
                int dark = 1;
                // A nonzero HRESULT for attribute 20 makes it retry with attribute 19.
                if (DwmSetWindowAttribute(Handle, 20, ref dark, 4) != 0)
                    DwmSetWindowAttribute(Handle, 19, ref dark, 4);
                // The three colours that follow are each set on their own, and their return values
                // are not checked.
                int br = 0x1C1515;          // COLORREF = 0x00BBGGRR
                DwmSetWindowAttribute(Handle, 35, ref br, 4);
                int txt = 0xF2EDED;
                DwmSetWindowAttribute(Handle, 36, ref txt, 4);
                int cap = 0x282020;
                DwmSetWindowAttribute(Handle, 34, ref cap, 4);
            }
            catch { }
        }

        /// <summary>
        /// Asks app.ico for an image of the given size. If the file is missing or unreadable, it
        /// falls back to the system application icon.
        /// </summary>
        Icon LoadIcon(int size)
        {
            try
            {
                string p = Path.Combine(root, "app.ico");
                if (File.Exists(p)) return new Icon(p, size, size);
            }
            catch { }
            return SystemIcons.Application;
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            // A double click on the form body only matters in mini state, where it expands back.
            if (mini) { followPp = true; ExitMini(); }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimizing enters mini state. BeginInvoke runs EnterMini after the resize handling
            // finishes, because EnterMini itself changes WindowState and size. The reallyExit
            // check stops this during exit.
            if (WindowState == FormWindowState.Minimized && !mini && !reallyExit)
                BeginInvoke((Action)EnterMini);
        }

        // ---------------- 缩小态：分层窗口 ----------------
        void EnterMini()
        {
            // Guards against entering twice, for example from repeated resize events.
            if (mini) return;
            mini = true;
            // 记下展开态的大小和位置：窗口已最小化，位置取 RestoreBounds
            normalSize = ClientSize; normalLocation = RestoreBounds.Location;
            // Sanity fallbacks. A client smaller than 200 px becomes the constructor's 436×324. A
            // location far off screen, as minimized windows report, or exactly at 0,0 becomes
            // 300,200.
            if (normalSize.Width < 200 || normalSize.Height < 200) normalSize = new Size(436, 324);
            if (normalLocation.X < -1000 || normalLocation.Y < -1000 || (normalLocation.X == 0 && normalLocation.Y == 0))
                normalLocation = new Point(300, 200);
            // Leaves the minimized state so the small window can be shown again.
            WindowState = FormWindowState.Normal;
            lblTitle.Visible = false; lblSub.Visible = false; pic.Visible = false;
            card.Visible = false; lblLog.Visible = false; logCard.Visible = false;
            FormBorderStyle = FormBorderStyle.None;
            miniPanel.Visible = false;
            btnMiniToggle.Visible = false; btnMiniExpand.Visible = false; dotMini.Visible = false;
            // 透明：只画卡片，四角和窗口之间全是洞
            TransparencyKey = Color.Empty;
            BackColor = Color.Black;
            // Must equal MINI_W×MINI_H, because RenderMini pushes a bitmap of exactly that size.
            ClientSize = new Size(MINI_W, MINI_H);
            Show();
            ApplyRoundCorner(false);
            TopMost = true;
            // The layered style has to be set before RenderMini, since UpdateLayeredWindow works
            // only on layered windows.
            MakeLayered(true);
            RenderMini();
            Activate();
            // Snaps straight onto the assistant window and starts the 80 ms follow timer.
            StartFollow();
        }

        void MakeLayered(bool on)
        {
            int ex = GetWindowLong(Handle, GWL_EXSTYLE);
            // Read-modify-write, so that only the layered bit changes and the other extended
            // styles are kept.
            SetWindowLong(Handle, GWL_EXSTYLE, on ? (ex | WS_EX_LAYERED) : (ex & ~WS_EX_LAYERED));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (mini) return;   // 缩小态：本窗口不画
            base.OnPaintBackground(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            if (mini) return;
            base.OnPaint(e);
        }

        // ---------------- 缩小态：软件渲染 ----------------
        void RenderMini()
        {
            // Does nothing outside mini state or before a handle exists.
            if (!mini || Handle == IntPtr.Zero) return;
            bool running = proc != null && !proc.HasExited;

            var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using (var bmp = new Bitmap(MINI_W, MINI_H, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // Cleared to alpha 0. Fully transparent pixels of a per-pixel-alpha layered window
                // show the desktop through and do not take mouse input, so only the drawn shapes
                // can be clicked or dragged.
                g.Clear(Color.Transparent);
                using (var bs = new SolidBrush(miniStatusColor)) g.FillEllipse(bs, 4, 18, 8, 8);
                // Red with "停止" while the process runs, green with "开始" otherwise, matching
                // btnMiniToggle's colours.
                Color bc = running ? Th.RED : Th.GREEN;
                using (var gp = UiKit.Round(rBtnMini, rBtnMini.Height / 2))
                using (var bs = new SolidBrush(bc)) g.FillPath(bs, gp);
                // A faint white strip 13 px tall across the top of the button, giving it a gloss.
                using (var gp = UiKit.Round(new Rectangle(rBtnMini.X + 1, rBtnMini.Y + 1, rBtnMini.Width - 2, 13), 13))
                using (var bs = new SolidBrush(Color.FromArgb(30, 255, 255, 255))) g.FillPath(bs, gp);
                using (var f = new Font("Microsoft YaHei", 10f, FontStyle.Bold))
                using (var bs = new SolidBrush(Color.White))
                    g.DrawString(running ? "停止" : "开始", f, bs, rBtnMini, sf);
                using (var bs = new SolidBrush(Color.FromArgb(62, 62, 80))) g.FillEllipse(bs, rExpMini);
                using (var f = new Font("Segoe UI Symbol", 11f, FontStyle.Bold))
                using (var bs = new SolidBrush(Color.FromArgb(210, 210, 222)))
                    g.DrawString("⤢", f, bs, rExpMini, sf);

                IntPtr screenDc = GetDC(IntPtr.Zero);
                IntPtr memDc = CreateCompatibleDC(screenDc);
                BITMAPINFO bi = new BITMAPINFO();
                bi.bmiHeader.biSize = Marshal.SizeOf(typeof(BITMAPINFOHEADER));
                // The negative height makes the DIB top-down, so its rows are in the same order as
                // the bitmap's rows.
                bi.bmiHeader.biWidth = MINI_W; bi.bmiHeader.biHeight = -MINI_H;
                bi.bmiHeader.biPlanes = 1; bi.bmiHeader.biBitCount = 32; bi.bmiHeader.biCompression = 0;
                IntPtr dib = CreateDIBSection(memDc, ref bi, 0, out IntPtr bits, IntPtr.Zero, 0);
                IntPtr oldBmp = SelectObject(memDc, dib);
                // 预乘：先拷到缓冲区
                var src = bmp.LockBits(new Rectangle(0, 0, MINI_W, MINI_H), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                byte[] buf = new byte[MINI_W * MINI_H * 4];
                // Rows are copied one at a time because the locked Stride may differ from the
                // packed width. Each row is 152×4 = 608 bytes, and 44 rows make 26,752 bytes.
                for (int y = 0; y < MINI_H; y++)
                    Marshal.Copy(new IntPtr(src.Scan0.ToInt64() + (long)y * src.Stride), buf, y * MINI_W * 4, MINI_W * 4);
                bmp.UnlockBits(src);
                // The packed buffer matches the DIB's own layout, since a 32-bit DIB row of 152
                // pixels is already 608 bytes with no padding.
                Marshal.Copy(buf, 0, bits, buf.Length);
                // Passing Left and Top also places the window wherever Location currently puts it.
                PNT ptDst = new PNT { X = Left, Y = Top };
                SZ sz = new SZ { W = MINI_W, H = MINI_H };
                PNT ptSrc = new PNT { X = 0, Y = 0 };
                // Constant alpha 255, so only the per-pixel alpha decides transparency.
                BLEND blend = new BLEND { Op = 0, Flags = 0, Alpha = 255, Format = AC_SRC_ALPHA };
                bool okUpd = UpdateLayeredWindow(Handle, screenDc, ref ptDst, ref sz, memDc, ref ptSrc, 0, ref blend, ULW_ALPHA);
                // The old bitmap is selected back before the DIB is deleted, and both DCs are
                // released even when the update failed.
                SelectObject(memDc, oldBmp); DeleteObject(dib); DeleteDC(memDc); ReleaseDC(IntPtr.Zero, screenDc);
                if (!okUpd) Dbg("UpdateLayeredWindow FAILED err=" + Marshal.GetLastWin32Error());
            }
        }
        /// <summary>
        /// Appends timestamped lines to logs\mini.log. Any failure, such as a missing logs folder,
        /// is silently dropped.
        /// </summary>
        void Dbg(string m)
        {
            try { File.AppendAllText(Path.Combine(root, "logs", "mini.log"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + m + Environment.NewLine); }
            catch { }
        }

        // ---------------- 缩小态：拖动 ----------------
        void WireMini(Control c)
        {
            // Only the left button starts or ends a press. MouseMove does nothing unless a drag is
            // in progress.
            c.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) MiniDown(); };
            c.MouseMove += (s, e) => { if (miniDrag) MiniMove(); };
            c.MouseUp += (s, e) => { if (e.Button == MouseButtons.Left) MiniUp(); };
            c.DoubleClick += (s, e) => MiniDbl();
        }
        /// <summary>
        /// Hit-tests in this order: the expand circle, then the toggle button, then anything else
        /// starts a drag. Starting a drag turns following off and stops the follow timer, so the
        /// timer does not pull the window back under the cursor.
        /// </summary>
        void MiniDown()
        {
            if (!mini) return;
            Point p = PointToClient(Cursor.Position);
            if (rExpMini.Contains(p)) { followPp = true; ExitMini(); return; }
            if (rBtnMini.Contains(p)) { btnPressed = true; RenderMini(); return; }
            miniDrag = true; followPp = false;
            if (followTimer != null) followTimer.Stop();
            // For example, a cursor at (500,300) and a window at (460,280) give an offset of
            // (40,20).
            miniOffset = new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top);
        }
        void MiniMove()
        {
            if (!mini || !miniDrag) return;
            // Continuing that example, a cursor at (520,310) puts the window at (480,290).
            Location = new Point(Cursor.Position.X - miniOffset.X, Cursor.Position.Y - miniOffset.Y);
        }
        void MiniUp()
        {
            if (!mini) return;
            // A release after a press on the button toggles the run wherever the release happens,
            // then redraws without the pressed state.
            if (btnPressed) { btnPressed = false; RenderMini(); ToggleRun(); return; }
            if (!miniDrag) return;
            miniDrag = false;
            DateTime now = DateTime.Now;
            Point pos = Cursor.Position;
            // Two drag releases less than 400 ms apart and within 5 px on each axis count as a
            // double click. lastUpTime is reset so a third release cannot pair with the second.
            if ((now - lastUpTime).TotalMilliseconds < 400 &&
                Math.Abs(pos.X - lastUpPos.X) < 5 && Math.Abs(pos.Y - lastUpPos.Y) < 5)
            { lastUpTime = DateTime.MinValue; MiniDbl(); return; }
            lastUpTime = now; lastUpPos = pos;
            // An ordinary drag release stores the new offset from the assistant window; following
            // then resumes after REATTACH_DELAY_MS.
            RememberGap();
            ScheduleReattach();
        }
        void ToggleRun()
        {
            if (proc != null && !proc.HasExited) StopRunner(true);
            else StartRunner();
        }

        // ============================================================
        // 设置：间隔 / 表情
        // ============================================================
        void OpenSettings()
        {
            // Opens the settings dialog with the current values and returns early on cancel or no
            // change. The interval is clamped to the number box's Min..Max, and an empty emotion
            // is ignored. A running script keeps the arguments it was started with, so changes
            // apply only from the next start.
            using (var f = new SettingsForm(numGap.Value, cmbEmo.Selected, EMO_LIST))
            {
                if (f.ShowDialog(this) != DialogResult.OK || !f.Changed) return;
                int newGap = Math.Max(numGap.Min, Math.Min(numGap.Max, f.Interval));
                bool needRestart = false;
                if (newGap != numGap.Value) { numGap.Value = newGap; needRestart = true; }
                if (!string.IsNullOrEmpty(f.Emotion) && f.Emotion != cmbEmo.Selected) { cmbEmo.Selected = f.Emotion; cmbEmo.Refresh(); needRestart = true; }
                AppendLog("设置已保存：每 " + numGap.Value + " 秒 · " + cmbEmo.Selected);
                if (needRestart && proc != null && !proc.HasExited)
                    AppendLog("间隔/表情改了，这次运行还是老参数，停一下再开始才生效");
            }
        }
        void MiniDbl() { if (!mini) return; followPp = true; ExitMini(); }

        /// <summary>
        /// Reverses EnterMini. It clears the layered style and restores the mini controls' colours,
        /// edges and regions, shows the expanded controls, and puts back the saved size, location
        /// and TopMost choice. The follow timer is stopped so it cannot move the expanded window.
        /// </summary>
        void ExitMini()
        {
            // Logged before the guard, so calls that change nothing are recorded too.
            Dbg("ExitMini enter mini=" + mini + " normalSize=" + normalSize + " curClient=" + ClientSize);
            if (!mini) return;
            mini = false; miniDrag = false; btnPressed = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MakeLayered(false);
            TransparencyKey = Color.Empty;
            BackColor = Th.BG;
            miniPanel.BackColor = Th.CARD; miniPanel.FillColor = Th.CARD; miniPanel.Bare = false;
            btnMiniToggle.BackColor = UiKit.BTN; btnMiniExpand.BackColor = UiKit.BTN;
            btnMiniToggle.HardEdge = false; btnMiniExpand.HardEdge = false;
            btnMiniToggle.Region = null; btnMiniExpand.Region = null; dotMini.Region = null; Region = null;
            ApplyRoundCorner(false);
            miniPanel.Visible = false;
            lblTitle.Visible = true; lblSub.Visible = true; pic.Visible = true;
            card.Visible = true; lblLog.Visible = true; logCard.Visible = true;
            // 先恢复展开态的尺寸和位置
            ClientSize = normalSize;
            Location = normalLocation;
            if (followTimer != null) followTimer.Stop();
            TopMost = topMost;
            // 显示窗口
            Show();
            Activate();
            // 稍后再强制设一次边框、尺寸和位置
            BeginInvoke((Action)(() =>
            {
                if (mini) return;
                FormBorderStyle = FormBorderStyle.FixedSingle;
                ClientSize = normalSize;
                Location = normalLocation;
                Show();
                Activate();
            }));
        }

        // =========================================================
        // 缩小态：把自己吸附到「开播助手」窗口的右下角
        // 只认窗口位置大小，不碰客户端任何代码，不动发送流程
        // =========================================================
        IntPtr ppHwnd = IntPtr.Zero;
        bool followPp = true;          // 缩小态默认跟随；拖动时关掉

        /// <summary>
        /// Enumerates top-level windows and takes the first whose title starts with 开播助手 and does
        /// not contain 聊天. It returns zero when none matches. Titles are read into 256 characters.
        /// </summary>
        IntPtr FindPpWindow()
        {
            IntPtr found = IntPtr.Zero;
            EnumWindows(delegate (IntPtr h, IntPtr p)
            {
                var sb = new System.Text.StringBuilder(256);
                GetWindowTextW(h, sb, 256);
                string t = sb.ToString();
                if (t.StartsWith("开播助手") && t.IndexOf("聊天") < 0) { found = h; return false; }
                return true;
            }, IntPtr.Zero);
            return found;
        }
        const int REATTACH_DELAY_MS = 1000;        // 拖动松开后等这么久，再判位置 / 重新贴边
        /// <summary>
        /// These are WinForms timers, so their ticks run on the UI thread alongside the mouse
        /// handlers.
        /// </summary>
        Timer reattachTimer;
        Timer followTimer;
        /// <summary>
        /// Distance from the assistant window's right and bottom edges to the mini window's right
        /// and bottom edges.
        /// </summary>
        int ppRightGap = 598;
        int ppBottomGap = 138;
        /// <summary>
        /// Holds two lines in the base folder: the right offset, then the bottom offset.
        /// </summary>
        const string GAP_FILE = "自动爆灯_设置.txt";
        /// <summary>
        /// Uses a WMI query, skipping processes whose command line could not be read. Any query
        /// failure returns whatever had been counted so far.
        /// </summary>
        int CountBaodeng()
        {
            int n = 0;
            try
            {
                using (var sr = new ManagementObjectSearcher("SELECT ProcessId,CommandLine FROM Win32_Process WHERE Name='powershell.exe'"))
                    foreach (ManagementObject o in sr.Get())
                    {
                        string cl = o["CommandLine"] as string;
                        if (cl != null && cl.IndexOf("爆灯.ps1") >= 0) n++;
                    }
            }
            catch { }
            return n;
        }
        /// <summary>
        /// Collects matching process ids first, then kills each one. A kill that throws, for
        /// example because the process already exited, is skipped and not counted.
        /// </summary>
        int KillAllBaodeng()
        {
            int killed = 0;
            try
            {
                var ids = new List<int>();
                using (var sr = new ManagementObjectSearcher("SELECT ProcessId,CommandLine FROM Win32_Process WHERE Name='powershell.exe'"))
                    foreach (ManagementObject o in sr.Get())
                    {
                        string cl = o["CommandLine"] as string;
                        if (cl != null && cl.IndexOf("爆灯.ps1") >= 0) ids.Add(Convert.ToInt32(o["ProcessId"]));
                    }
                foreach (int id in ids)
                {
                    try { Process.GetProcessById(id).Kill(); killed++; } catch { }
                }
            }
            catch { }
            return killed;
        }
        /// <summary>
        /// Both of the first two lines must parse as integers. Each value is then accepted on its
        /// own only inside -2000..4000. For example, "598" and "9000" set the right offset to 598
        /// and leave the bottom at 138.
        /// </summary>
        void LoadGaps()
        {
            try
            {
                string f = Path.Combine(root, GAP_FILE);
                if (File.Exists(f))
                {
                    var l = File.ReadAllLines(f);
                    if (l.Length >= 2)
                    {
                        int r, b;
                        if (int.TryParse(l[0], out r) && int.TryParse(l[1], out b))
                        {
                            if (r > -2000 && r < 4000) ppRightGap = r;
                            if (b > -2000 && b < 4000) ppBottomGap = b;
                        }
                    }
                }
            }
            catch { }
        }
        void SaveGaps()
        {
            try { File.WriteAllLines(Path.Combine(root, GAP_FILE), new[] { ppRightGap.ToString(), ppBottomGap.ToString() }); } catch { }
        }
        // 松手后记下当前位置到开播助手右下角的距离（x=right_gap, y=bottom_gap）
        void RememberGap()
        {
            if (ppHwnd == IntPtr.Zero) ppHwnd = FindPpWindow();
            if (ppHwnd == IntPtr.Zero) return;
            RECT rp; if (!GetWindowRect(ppHwnd, out rp)) return;
            ppRightGap = rp.R - Location.X - ClientSize.Width;
            ppBottomGap = rp.B - Location.Y - ClientSize.Height;
            SaveGaps();
        }

        // 拖动结束后 1 秒触发：重新贴到开播助手右下角
        void ScheduleReattach()
        {
            if (!mini) return;
            if (reattachTimer == null)
            {
                reattachTimer = new Timer();
                reattachTimer.Interval = REATTACH_DELAY_MS;
                reattachTimer.Tick += (s, e) =>
                {
                    reattachTimer.Stop();
                    if (mini) StartFollow();
                };
            }
            reattachTimer.Stop();
            reattachTimer.Start();
        }

        /// <summary>
        /// Creates the 80 ms follow timer once. Each call then looks the assistant window up again
        /// and snaps at once, without waiting for the first tick.
        /// </summary>
        void StartFollow()
        {
            if (followTimer == null)
            {
                followTimer = new Timer();
                followTimer.Interval = 80;
                followTimer.Tick += (s, e) => MoveToPp();
            }
            followPp = true; ppHwnd = FindPpWindow(); MoveToPp();
            followTimer.Start();
        }
        /// <summary>
        /// Does the inverse of RememberGap on every tick. With right 1600 and offset 598, the
        /// target X is 1600−152−598 = 850. While the assistant window is minimized the mini window
        /// hides; when the assistant comes back, the mini window shows and redraws.
        /// </summary>
        void MoveToPp()
        {
            if (!mini || !followPp) return;
            if (ppHwnd == IntPtr.Zero) ppHwnd = FindPpWindow();
            if (ppHwnd == IntPtr.Zero) return;
            // 窗口没了（助手关掉或重开）：丢掉旧句柄，下次重新找
            RECT r; if (!GetWindowRect(ppHwnd, out r)) { ppHwnd = IntPtr.Zero; return; }
            if (IsIconic(ppHwnd)) { if (Visible) Hide(); return; }
            if (!Visible) { Show(); RenderMini(); }
            int tx = r.R - ClientSize.Width - ppRightGap;
            int ty = r.B - ClientSize.Height - ppBottomGap;
            // Moves only when the target differs, so an unmoving assistant window causes no
            // repeated relocation.
            if (Location.X != tx || Location.Y != ty)
            {
                Location = new Point(tx, ty);
            }
        }

        void ApplyRoundCorner(bool on)
        {
            // Passes 2 when on and 1 when off for DWM attribute 33; errors are ignored.
            try { int v = on ? 2 : 1; DwmSetWindowAttribute(Handle, 33, ref v, 4); } catch { }
        }

        /// <summary>
        /// Keeps the hidden mini toggle control in line with the run state, and redraws the layered
        /// image when in mini state.
        /// </summary>
        void UpdateToggle(bool running)
        {
            btnMiniToggle.Text = running ? "停止" : "开始";
            btnMiniToggle.BaseColor = running ? Th.RED : Th.GREEN;
            btnMiniToggle.HoverColor = running ? Th.RED_H : Th.GREEN_H;
            btnMiniToggle.Invalidate();
            if (mini) RenderMini();
        }

        /// <summary>
        /// Locks the interval and emotion inputs while running. The null check covers calls made
        /// before the mini controls exist.
        /// </summary>
        void SetRunState(bool running)
        {
            btnStart.Enabled = !running;
            btnStop.Enabled = running;
            numGap.SetEnabled(!running);
            cmbEmo.SetEnabled(!running);
            btnStart.Invalidate(); btnStop.Invalidate();
            if (btnMiniToggle != null)
                UpdateToggle(running);
        }

        void ShowMain()
        {
            // Leaves mini state first, so the tray's show command always brings back the expanded
            // layout.
            if (mini) ExitMini();
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        void AppendLog(string line)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string>(AppendLog), line); return; }
            txtLog.AppendText(line + "\r\n");
            if (txtLog.Lines.Length > 800)
            {
                string[] all = new string[400];
                Array.Copy(txtLog.Lines, txtLog.Lines.Length - 400, all, 0, 400);
                txtLog.Lines = all;
            }
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();
        }

        /// <summary>
        /// Updates the status label, the card's dot, the mini dot colour and the layered image
        /// together, marshalling to the UI thread when needed.
        /// </summary>
        void SetStatus(string text, Color color)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string, Color>(SetStatus), text, color); return; }
            lblStatus.Text = text;
            lblStatus.ForeColor = color;
            lblDot.ForeColor = color;
            miniStatusColor = color;
            if (mini) RenderMini();      // 只同步颜色给缩小态，别在这塞状态文字
            if (dotMini != null) { dotMini.DotColor = color; dotMini.Invalidate(); }
        }

        void UpdateCount()
        {
            // The counters are changed in OnLine on the reader threads; only the label update is
            // moved to the UI thread.
            if (InvokeRequired) { BeginInvoke(new Action(UpdateCount)); return; }
            lblCount.Text = "已发 " + okN + " · 失败 " + failN;
        }

        /// <summary>
        /// The script lives in the 程序 subfolder, which is also the process's working folder.
        /// </summary>
        string ScriptPath { get { return Path.Combine(root, "程序\\爆灯.ps1"); } }
        /// <summary>
        /// The stop flag sits in the base folder and holds the ASCII text "stop".
        /// </summary>
        string StopFlagPath { get { return Path.Combine(root, "_stop.flag"); } }

        void StartRunner()
        {
            if (proc != null && !proc.HasExited) { AppendLog("已经在运行了。"); return; }
            if (!File.Exists(ScriptPath)) { MessageBox.Show("找不到脚本：" + ScriptPath, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            // Deleting the flag first means a flag left from an earlier stop is not present when
            // the new script starts.
            try { File.Delete(StopFlagPath); } catch { }
            okN = 0; failN = 0; UpdateCount();
            // -Count 0 is passed together with the current interval and emotion. These are fixed
            // for the life of this process.
            string args = string.Format("-NoProfile -ExecutionPolicy Bypass -File \"{0}\" -Count 0 -IntervalSec {1} -Emotion \"{2}\"",
                ScriptPath, numGap.Value, cmbEmo.Selected);
            var psi = new ProcessStartInfo();
            psi.FileName = "powershell.exe";
            psi.Arguments = args;
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            psi.WorkingDirectory = Path.Combine(root, "程序");
            // Reads the script's output as code page 936. If that encoding cannot be obtained, the
            // default encoding stays.
            try { psi.StandardOutputEncoding = System.Text.Encoding.GetEncoding(936); } catch { }
            try { psi.StandardErrorEncoding = System.Text.Encoding.GetEncoding(936); } catch { }
            if (proc != null) proc.Dispose();   // 上一次的进程已退出，放掉它的句柄
            proc = new Process();
            proc.StartInfo = psi;
            proc.OutputDataReceived += (s, e) => OnLine(e.Data);
            // stderr lines go through OnLine just like stdout lines, so they are logged and
            // counted the same way.
            proc.ErrorDataReceived += (s, e) => OnLine(e.Data);
            proc.EnableRaisingEvents = true;
            proc.Exited += (s, e) =>
            {
                // 必须在 invoke 之前把 ExitCode 读出来：BeginInvoke 有时间差
                int c = -1; try { c = ((Process)s).ExitCode; } catch { }
                // Exited is raised off the UI thread, so ShowExitReason is queued onto the form;
                // an older run that exits after a new one has started is ignored.
                this.BeginInvoke(new Action(() => { if (s == proc) ShowExitReason(c); }));
            };
            // Asynchronous line reading may only begin after Start.
            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            SetStatus("运行中 · 每 " + numGap.Value + " 秒", Th.GREEN_H);
            SetRunState(true);
            AppendLog("=== 启动：每 " + numGap.Value + " 秒一次，表情「" + cmbEmo.Selected + "」 ===");
        }

        /// <summary>
        /// A null line marks the end of a stream and is ignored. The checks run in order and the
        /// first match wins, so a line holding both the success text and × counts only as a
        /// success.
        /// </summary>
        void OnLine(string line)
        {
            if (line == null) return;
            AppendLog(line);
            if (line.Contains("√ 已发")) { okN++; UpdateCount(); return; }
            if (line.Contains("×")) { failN++; UpdateCount(); return; }
            if (line.Contains("还没开播")) { SetStatus("等待开播…", Th.AMBER); return; }
            if (line.Contains("进厅：")) { SetStatus("运行中", Th.GREEN_H); return; }
        }

        /// <summary>
        /// Runs on the UI thread and can block it for up to 6 s in WaitForExit. After a real stop
        /// the queued Exited callback still matches proc, so ShowExitReason runs afterwards and
        /// sets the status and log from the exit code.
        /// </summary>
        void StopRunner(bool log)
        {
            // With nothing running, it only resets the status and the controls.
            if (proc == null || proc.HasExited)
            {
                if (log) AppendLog("当前没在跑。");
                SetStatus("未运行", Th.DIM);
                btnStart.Enabled = true; btnStop.Enabled = false;
                numGap.SetEnabled(true); cmbEmo.SetEnabled(true);
                return;
            }
            SetStatus("正在停止…", Th.AMBER);
            try { File.WriteAllText(StopFlagPath, "stop", System.Text.Encoding.ASCII); } catch { }
            // 等脚本自己收尾，最多 6 秒
            bool exited = false;
            try { exited = proc.WaitForExit(6000); } catch { }
            if (!exited)
            {
                try { proc.Kill(); } catch { }
                AppendLog("等不到自然退出，已强制结束。");
            }
            try { File.Delete(StopFlagPath); } catch { }
            SetStatus("已停止", Th.DIM);
            btnStart.Enabled = true;
            btnStop.Enabled = false;
            numGap.SetEnabled(true); cmbEmo.SetEnabled(true);
            if (log) AppendLog("=== 已停止（本次成功 " + okN + "，失败 " + failN + "）===");
        }

        /// <summary>
        /// Runs on the UI thread through the Exited handler and maps the exit code to a status and
        /// a log line; any other code is treated as a plain stop.
        /// </summary>
        void ShowExitReason(int code)
        {
            // 2 = token 过期 ; 3 = 初始化连不上
            if (code == 2) { SetStatus("token 过期 · 重开客户端", Th.RED);
                AppendLog("--- token 过期，已停止。关掉客户端重开，再点开始 ---"); }
            else if (code == 3) { SetStatus("开播助手连不上", Th.RED);
                AppendLog("--- 连不上开播助手：客户端没装 / 没登录 / 被安全软件拦了 ---"); }
            else { SetStatus("已停止", Th.DIM); AppendLog("--- 进程已退出 ---"); }
            SetRunState(false);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close, such as the title-bar X, hides the form to the tray and leaves the
            // script running. Tray exit or any other close reason falls through.
            if (!reallyExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                notify.ShowBalloonTip(2000, AppInfo.Name, "已缩到托盘，还在后台跑。双击托盘图标回来。", ToolTipIcon.Info);
                return;
            }
            // Stops any running script without logging. The tray icon is hidden and disposed so it
            // does not stay in the notification area.
            StopRunner(false);
            if (notify != null) { notify.Visible = false; notify.Dispose(); }
            base.OnFormClosing(e);
        }
    }
}
