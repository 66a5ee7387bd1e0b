/*
 * Owner-drawn dark controls built on Th colours and UiKit.Round: rounded panels and buttons, a
 * status dot, a clamped number box and a click-to-open drop-down. Painted controls turn on double
 * buffering and user painting, so OnPaint draws the whole surface. NumBox and DropBox expose
 * SetEnabled, which locks input and mutes the text instead of using Enabled. DarkMenu colours the
 * menu DropBox opens.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AutoBaodeng
{
    /// <summary>
    /// 圆角卡片：按 FillColor 画一个圆角矩形，四角露出父控件底色。Bare=true 时不画卡片。
    /// </summary>
    internal class RoundPanel : Panel
    {
        public int Radius = 12;
        public Color FillColor = Th.CARD;
        /// <summary>
        /// When true, OnPaint draws only the base background, leaving a plain transparent
        /// container.
        /// </summary>
        public bool Bare = false;

        public RoundPanel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            // With a transparent back colour the parent paints behind, so only the rounded path is
            // filled and the corners show the parent's colour.
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Bare) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Width-1 and Height-1 keep the right and bottom edges of the path inside the client
            // area.
            using (var gp = UiKit.Round(new Rectangle(0, 0, Width - 1, Height - 1), Radius))
            using (var bs = new SolidBrush(FillColor)) e.Graphics.FillPath(bs, gp);
        }
    }

    /// <summary>
    /// 自绘圆角按钮：鼠标移上去用 HoverColor，禁用时变暗。Glossy 加一条上半截的亮边（和 RenderMini 一样），
    /// HardEdge 不做抗锯齿。
    /// </summary>
    internal class RoundButton : Control
    {
        public int Radius = 8;
        public Color BaseColor = Th.GREEN;
        public Color HoverColor = Th.GREEN_H;
        public bool Glossy = false;
        public bool HardEdge = false;
        /// <summary>
        /// Set by the mouse enter and leave handlers, each followed by Invalidate so the next paint
        /// uses the right colour.
        /// </summary>
        bool hover = false;

        public RoundButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            ForeColor = Color.White;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = HardEdge ? SmoothingMode.None : SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // The hover colour applies only while enabled.
            Color bc = hover && Enabled ? HoverColor : BaseColor;
            Color fc = ForeColor;
            // 禁用：底色和字都压暗
            if (!Enabled) { bc = Color.FromArgb(90, bc); fc = Color.FromArgb(120, fc); }
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var gp = UiKit.Round(r, Radius))
            using (var bs = new SolidBrush(bc)) g.FillPath(bs, gp);
            if (Glossy)
                using (var gp = UiKit.Round(new Rectangle(1, 1, Width - 2, 13), 13))
                using (var bs = new SolidBrush(Color.FromArgb(30, 255, 255, 255))) g.FillPath(bs, gp);
            var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using (var bs = new SolidBrush(fc)) g.DrawString(Text, Font, bs, r, sf);
        }
    }

    /// <summary>
    /// 状态小圆点（缩小态左侧），颜色 DotColor。
    /// </summary>
    internal class DotPanel : Control
    {
        public Color DotColor = Th.MUTE;

        public DotPanel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            // 9×14 fits the 8×8 dot drawn 3 px from the top.
            Size = new Size(9, 14);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clears with BackColor because this control doesn't enable transparency, so its owner
            // sets BackColor to match the surface behind it.
            e.Graphics.Clear(BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var bs = new SolidBrush(DotColor)) e.Graphics.FillEllipse(bs, 0, 3, 8, 8);
        }
    }

    /// <summary>
    /// 深色整数框：只收数字，输入的值夹在 Min..Max 里；SetEnabled(false) 锁住并变灰。
    /// </summary>
    internal class NumBox : TextBox
    {
        /// <summary>
        /// Default range 1..600; val starts at 5 and is shown on construction.
        /// </summary>
        public int Min = 1, Max = 600;
        int val = 5;

        public NumBox()
        {
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = UiKit.INPUT;
            ForeColor = Th.TXT;
            TextAlign = HorizontalAlignment.Center;
            Font = new Font("Microsoft YaHei", 10f);
            Width = 84;
            Text = val.ToString();
        }

        public int Value
        {
            get { return val; }
            // Clamps before showing: with Max 600, setting 900 gives 600; setting Text re-enters
            // OnTextChanged with the already clamped value.
            set { val = Math.Max(Min, Math.Min(Max, value)); Text = val.ToString(); }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Only digits and control keys such as Backspace pass; other keys are marked handled
            // and never reach the text.
            if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true;
            base.OnKeyPress(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            int v;
            // Parsable text is clamped into val but left as typed, so 999 with Max 600 shows 999
            // while Value is 600 until focus leaves; empty or unparsable text keeps the previous
            // val.
            if (int.TryParse(Text, out v)) val = Math.Max(Min, Math.Min(Max, v));
        }

        // 离开时把框里的字改回实际生效的值
        protected override void OnLeave(EventArgs e)
        {
            base.OnLeave(e);
            Text = val.ToString();
        }

        public void SetEnabled(bool on)
        {
            // Locks through ReadOnly rather than Enabled, marking the state only with the muted
            // text colour.
            ReadOnly = !on;
            ForeColor = on ? Th.TXT : Th.MUTE;
        }
    }

    /// <summary>
    /// 深色下拉框：点一下弹出整张列表，选哪个就换成哪个；默认选第一项。
    /// </summary>
    internal class DropBox : Control
    {
        readonly string[] items;
        bool locked = false;
        /// <summary>
        /// Starts as the first item, or "" with no items; a menu click replaces it with the clicked
        /// item's text.
        /// </summary>
        public string Selected;

        public DropBox(string[] items)
        {
            this.items = items;
            Selected = items.Length > 0 ? items[0] : "";
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = UiKit.INPUT;
            ForeColor = Th.TXT;
            Font = new Font("Microsoft YaHei", 9.5f);
            Size = new Size(112, 28);
            Cursor = Cursors.Hand;
        }

        public void SetEnabled(bool on)
        {
            // locked makes OnClick return early and switches the painted text to the muted colour.
            locked = !on;
            Cursor = on ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (locked) return;
            // A fresh menu is built on every click, with the current choice checked, and shown
            // right under the control.
            var m = new ContextMenuStrip();
            m.Renderer = new ToolStripProfessionalRenderer(new DarkMenu());
            foreach (string s in items)
            {
                // The handler reads the clicked item's text, so after any click Selected equals
                // one of items.
                var it = (ToolStripMenuItem)m.Items.Add(s, null, (o, a) => { Selected = ((ToolStripItem)o).Text; Invalidate(); });
                it.ForeColor = Th.TXT;
                it.Checked = s == Selected;
            }
            m.Show(this, new Point(0, Height));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            var sf = new StringFormat { LineAlignment = StringAlignment.Center };
            using (var bs = new SolidBrush(locked ? Th.MUTE : ForeColor))
            {
                // The text area ends 28 px before the right edge, leaving room for the arrow drawn
                // in the last 20 px.
                g.DrawString(Selected, Font, bs, new Rectangle(8, 0, Width - 28, Height), sf);
                g.DrawString("▾", Font, bs, new Rectangle(Width - 20, 0, 16, Height), sf);
            }
            using (var p = new Pen(Color.FromArgb(54, 54, 72))) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>
    /// 托盘菜单 / 下拉列表的深色配色。
    /// </summary>
    internal class DarkMenu : ProfessionalColorTable
    {
        /// <summary>
        /// One colour serves for borders, separators and the highlighted item.
        /// </summary>
        static readonly Color Line = Color.FromArgb(54, 54, 72);

        public override Color ToolStripDropDownBackground { get { return Th.CARD; } }
        public override Color ImageMarginGradientBegin { get { return Th.CARD; } }
        public override Color ImageMarginGradientMiddle { get { return Th.CARD; } }
        public override Color ImageMarginGradientEnd { get { return Th.CARD; } }
        public override Color MenuBorder { get { return Line; } }
        public override Color MenuItemBorder { get { return Line; } }
        public override Color MenuItemSelected { get { return Line; } }
        public override Color SeparatorDark { get { return Line; } }
        public override Color SeparatorLight { get { return Th.CARD; } }
    }
}
