using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;

namespace JalneLor {
    public static class LiveUpdateTheme {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileInt(string section, string key, int fallback, string path);
        public static bool IsDark(IntPtr terminal, string workspace) {
            if (terminal != IntPtr.Zero) return Native.GetProp(terminal, "ObriRel.DarkTheme") != IntPtr.Zero;
            int colorTheme = (int)(string.IsNullOrEmpty(workspace) ? 1u : GetPrivateProfileInt("Window", "ColorTheme", 1, Path.Combine(workspace, "config", "terminal.ini")));
            if (colorTheme != 0) return colorTheme == 2;
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize")) {
                object value = key == null ? null : key.GetValue("AppsUseLightTheme");
                return value is int && (int)value == 0; // dark enabled explicitly
            }
        }
    }
    public sealed class LiveUpdateForm : Form {
        public readonly Button RestartButton;
        public readonly Button LaterButton;
        readonly Icon captionIcon;
        readonly bool dark;
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr w, IntPtr l);
        sealed class UpdateButton : Button {
            readonly bool shield, dark;
            public UpdateButton(bool shield, bool dark) {
                this.shield = shield; this.dark = dark; FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
                BackColor = dark ? Color.FromArgb(51, 51, 51) : Color.FromArgb(253, 253, 253);
                ForeColor = dark ? Color.White : Color.FromArgb(17, 17, 17);
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            protected override void OnPaint(PaintEventArgs e) {
                var g = e.Graphics; g.Clear(Parent == null ? BackColor : Parent.BackColor); g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                var border = dark ? Color.FromArgb(this.Focused ? 170 : 130, this.Focused ? 170 : 130, this.Focused ? 170 : 130) : (this.Focused ? Color.FromArgb(0, 120, 215) : Color.FromArgb(150, 150, 150));
                using (var pen = new Pen(border)) using (var path = new Drawing2D.GraphicsPath()) {
                    path.AddArc(0, 0, 6, 6, 180, 90); path.AddArc(Width - 7, 0, 6, 6, 270, 90);
                    path.AddArc(Width - 7, Height - 7, 6, 6, 0, 90); path.AddArc(0, Height - 7, 6, 6, 90, 90); path.CloseFigure();
                    using (var fill = new SolidBrush(BackColor)) g.FillPath(fill, path); g.DrawPath(pen, path);
                }
                int x = shield ? (int)Math.Round(41 * Height / 21f) : 0; var rect = new Rectangle(x, 0, Width - x, Height);
                TextRenderer.DrawText(g, Text, Font, rect, ForeColor, (shield ? TextFormatFlags.Default : TextFormatFlags.HorizontalCenter) | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                if (shield) {
                    float s = Height / 21f; g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                    using (var p = new Drawing2D.GraphicsPath()) {
                        p.AddPolygon(new[] { new PointF(25 * s, 4 * s), new PointF(38 * s, 4 * s), new PointF(37 * s, 12 * s), new PointF(31.5f * s, 17 * s), new PointF(26 * s, 12 * s) });
                        var state = g.Save(); g.SetClip(p);
                        using (var blue = new SolidBrush(Color.FromArgb(0, 160, 240))) g.FillRectangle(blue, 25 * s, 4 * s, 14 * s, 14 * s);
                        using (var yellow = new SolidBrush(Color.FromArgb(255, 220, 55))) { g.FillRectangle(yellow, 25 * s, 4 * s, 6.5f * s, 6 * s); g.FillRectangle(yellow, 31.5f * s, 10 * s, 6.5f * s, 8 * s); }
                        g.Restore(state);
                    }
                }
                if (this.Focused) ControlPaint.DrawFocusRectangle(g, new Rectangle(3, 3, Width - 6, Height - 6), ForeColor, BackColor);
            }
        }
        public LiveUpdateForm(Icon icon = null, bool dark = false) {
            this.dark = dark; captionIcon = icon; Text = "Welcome to LiveUpdate"; ClientSize = new Size(452, 170); FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
            BackColor = dark ? Color.FromArgb(31, 31, 31) : Color.FromArgb(240, 240, 240); ForeColor = dark ? Color.White : Color.FromArgb(17, 17, 17); Font = new Font("Arial", 8.25f);
            AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96); DoubleBuffered = true; ShowInTaskbar = false;
            var caption = Label("Welcome to LiveUpdate", 27, 7, 310, 22, dark ? Color.FromArgb(150, 150, 150) : Color.FromArgb(96, 96, 96)); caption.Font = new Font("Segoe UI", 9);
            caption.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } };
            var help = CaptionButton("?", 366); help.AccessibleName = "LiveUpdate help"; help.Click += delegate { Explain(); };
            var close = CaptionButton("\u00d7", 409); close.AccessibleName = "Later"; close.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Label("Updates have been downloaded. Timely terminal updates increase its\nperformance reliability and convenience!", 65, 55, 374, 31, ForeColor);
            var linkColor = dark ? Color.FromArgb(0, 160, 255) : Color.FromArgb(0, 102, 204); var more = new LinkLabel { Text = "Read more about LiveUpdate...", Location = new Point(65, 87), Size = new Size(340, 17), LinkColor = linkColor, ActiveLinkColor = dark ? Color.FromArgb(80, 190, 255) : Color.FromArgb(0, 80, 160), VisitedLinkColor = linkColor, LinkBehavior = LinkBehavior.NeverUnderline, TabIndex = 2 };
            more.LinkClicked += delegate { Explain(); }; Controls.Add(more);
            Label("Press 'Restart' to restart the terminal and install the updates.", 65, 108, 374, 18, ForeColor);
            RestartButton = new UpdateButton(true, dark) { Text = "Restart", Bounds = new Rectangle(118, 134, 103, 21), DialogResult = DialogResult.OK, TabIndex = 0 };
            LaterButton = new UpdateButton(false, dark) { Text = "Later", Bounds = new Rectangle(230, 134, 103, 21), DialogResult = DialogResult.Cancel, TabIndex = 1 };
            Controls.Add(RestartButton); Controls.Add(LaterButton); AcceptButton = RestartButton; CancelButton = LaterButton; Shown += delegate { RestartButton.Focus(); };
        }
        Label Label(string text, int x, int y, int w, int h, Color color) { var label = new Label { Text = text, Bounds = new Rectangle(x, y, w, h), ForeColor = color, BackColor = Color.Transparent, UseMnemonic = false }; Controls.Add(label); return label; }
        Button CaptionButton(string text, int x) { var b = new Button { Text = text, Bounds = new Rectangle(x, 3, 38, 25), Font = new Font("Segoe UI", 10), FlatStyle = FlatStyle.Flat, ForeColor = dark ? Color.FromArgb(145, 145, 145) : Color.FromArgb(96, 96, 96), TabStop = false }; b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = dark ? Color.FromArgb(47, 47, 47) : Color.FromArgb(226, 226, 226); b.FlatAppearance.MouseDownBackColor = dark ? Color.FromArgb(56, 56, 56) : Color.FromArgb(210, 210, 210); Controls.Add(b); return b; }
        void Explain() {
            MessageBox.Show(this, "The latest broker release has been downloaded and its signature verified.\n\nRestart closes the terminal normally, installs the update and reopens it. Later keeps this session running; the update is applied the next time you open the terminal.\n\nYour accounts, profiles and data folder are preserved.", "About LiveUpdate", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); var g = e.Graphics; g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            float d = CurrentAutoScaleDimensions.Width / 96f; g.ScaleTransform(d, d);
            using (var pen = new Pen(dark ? Color.FromArgb(51, 51, 51) : Color.FromArgb(180, 180, 180)))
            using (var path = new Drawing2D.GraphicsPath()) { path.AddArc(0, 0, 18, 18, 180, 90); path.AddArc(433, 0, 18, 18, 270, 90); path.AddArc(433, 151, 18, 18, 0, 90); path.AddArc(0, 151, 18, 18, 90, 90); path.CloseFigure(); g.DrawPath(pen, path); }
            g.DrawIcon(captionIcon ?? SystemIcons.Application, new Rectangle(10, 8, 16, 16));
            using (var green = new Pen(Color.FromArgb(0, 190, 35), 2f)) { g.DrawArc(green, 11, 40, 43, 45, 195, 145); g.DrawArc(green, 11, 40, 43, 45, 15, 145); }
            using (var green = new SolidBrush(Color.FromArgb(0, 190, 35))) { g.FillPolygon(green, new[] { new PointF(11, 47), new PointF(11, 58), new PointF(21, 56) }); g.FillPolygon(green, new[] { new PointF(53, 79), new PointF(53, 69), new PointF(44, 72) }); }
            var badge = new PointF[32];
            for (int i = 0; i < 32; i++) { double angle = i * Math.PI / 16; float radius = i % 4 == 1 || i % 4 == 2 ? 14f : 10.5f; badge[i] = new PointF(33 + (float)Math.Cos(angle) * radius, 63 + (float)Math.Sin(angle) * radius); }
            using (var blue = new SolidBrush(Color.FromArgb(0, 125, 195))) g.FillPolygon(blue, badge);
            using (var back = new SolidBrush(BackColor)) g.FillEllipse(back, 27, 57, 12, 12);
        }
        protected override void OnResize(EventArgs e) {
            base.OnResize(e); if (ClientSize.Width < 20 || ClientSize.Height < 20) return;
            int r = Math.Max(12, (int)(18 * CurrentAutoScaleDimensions.Width / 96f)); using (var path = new Drawing2D.GraphicsPath()) { path.AddArc(0, 0, r, r, 180, 90); path.AddArc(Width - r, 0, r, r, 270, 90); path.AddArc(Width - r, Height - r, r, r, 0, 90); path.AddArc(0, Height - r, r, r, 90, 90); path.CloseFigure(); var old = Region; Region = new Region(path); if (old != null) old.Dispose(); }
        }
        protected override void Dispose(bool disposing) { if (disposing && captionIcon != null) captionIcon.Dispose(); base.Dispose(disposing); }
    }
}
