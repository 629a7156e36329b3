using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Fenlator
{
    /// <summary>
    /// Name and Version feed the About page header drawn by LogoBlock.
    /// </summary>
    internal static class Brand
    {
        public const string Name = "Fenlator";
        public const string Version = "2.9";

        /// <summary>The logo: an accent tile holding two chat bubbles, one for each side of the chat.</summary>
        public static void DrawLogo(Graphics g, Rectangle r)
        {
            // Save and Restore put back the caller's smoothing mode and other state, so controls
            // that share this Graphics paint as before.
            GraphicsState st = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The corner radius passed is a quarter of the tile width: 16 for a 64-px tile.
            using (GraphicsPath tile = Draw.Round(r, r.Width / 4f))
            using (LinearGradientBrush b = new LinearGradientBrush(r, Color.FromArgb(61, 139, 255), Color.FromArgb(21, 89, 224), 45f))
                g.FillPath(b, tile);
            // Every bubble is placed in tenths of the width, so the logo scales with r. Heights
            // also use u, so r should be square. For 64 px, u = 6.4.
            float u = r.Width / 10f;
            using (SolidBrush w = new SolidBrush(Color.White))
            using (SolidBrush soft = new SolidBrush(Color.FromArgb(170, 255, 255, 255)))
            {
                // The faint bubble (alpha 170) sits top-left with its tail pointing down-left. The
                // solid one overlaps it bottom-right with its tail pointing down-right.
                g.FillEllipse(soft, r.X + u * 1.6f, r.Y + u * 1.8f, u * 4.6f, u * 3.6f);
                g.FillPolygon(soft, new[] { new PointF(r.X + u * 2.4f, r.Y + u * 4.8f), new PointF(r.X + u * 2.0f, r.Y + u * 6.0f), new PointF(r.X + u * 3.6f, r.Y + u * 5.2f) });
                g.FillEllipse(w, r.X + u * 3.8f, r.Y + u * 4.2f, u * 4.6f, u * 3.6f);
                g.FillPolygon(w, new[] { new PointF(r.X + u * 7.6f, r.Y + u * 7.2f), new PointF(r.X + u * 8.0f, r.Y + u * 8.4f), new PointF(r.X + u * 6.4f, r.Y + u * 7.6f) });
            }
            g.Restore(st);
        }
    }

    /// <summary>One icon glyph, centred.</summary>
    internal class GlyphLabel : XControl
    {
        private readonly string glyph;
        private readonly Color color;
        private readonly float size;

        public GlyphLabel(string glyph, Color color, float size)
        {
            this.glyph = glyph; this.color = color; this.size = size;
            Cursor = Cursors.Default;
            Size = new Size(Ui.S(24), Ui.S(24));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            PaintBack(e.Graphics);
            Draw.Icon(e.Graphics, glyph, ClientRectangle, color, size);
        }
    }

    /// <summary>A numbered circle for step lists.</summary>
    internal class NumberDot : XControl
    {
        private readonly int n;

        public NumberDot(int n)
        {
            this.n = n;
            Cursor = Cursors.Default;
            Size = new Size(Ui.S(28), Ui.S(28));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            // Width - 1 and Height - 1 keep the circle's right and bottom edges inside the client
            // area.
            using (SolidBrush b = new SolidBrush(Theme.P.AccentSoft)) g.FillEllipse(b, 0, 0, Width - 1, Height - 1);
            Draw.TextCenter(g, n.ToString(), Ui.BodyBold, ClientRectangle, Theme.P.AccentSoftText);
        }
    }

    /// <summary>About page header: logo, name and version line.</summary>
    internal class LogoBlock : XControl
    {
        public LogoBlock()
        {
            Cursor = Cursors.Default;
            Height = Ui.S(64);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            PaintBack(g);
            // The logo is a square of the control's full height at the left. The text starts at
            // 80, leaving a 16 gap after the 64 tile.
            Brand.DrawLogo(g, new Rectangle(0, 0, Ui.S(64), Ui.S(64)));
            int x = Ui.S(80);
            Draw.TextLeft(g, Brand.Name, Ui.AppName, new Rectangle(x, Ui.S(4), Width - x, Ui.S(32)), Theme.P.Text);
            Draw.TextLeft(g, L.F("Phiên bản {0}  ·  Dịch 2 chiều & sửa chính tả bằng Google Gemini", Brand.Version), Ui.Body,
                new Rectangle(x, Ui.S(36), Width - x, Ui.S(24)), Theme.P.SubText);
        }
    }

    internal enum ToastKind { Info, Ok, Error }

    /// <summary>A short message at the bottom right of the screen; top-most, borderless, never takes focus.</summary>
    internal class Toast : Form
    {
        /// <summary>
        /// A WinForms timer raises Tick on the form's thread, where Hide may be called.
        /// </summary>
        private readonly System.Windows.Forms.Timer hide = new System.Windows.Forms.Timer();
        private ToastKind kind;

        public Toast()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            AutoScaleMode = AutoScaleMode.None;
            Font = Ui.Body;
            // Stopping inside Tick makes the toast hide once per Pop instead of on every interval.
            hide.Tick += (s, e) => { hide.Stop(); Hide(); };
            // The handle is made now, so Pop can be called from any thread.
            CreateHandle();
        }

        /// <summary>
        /// This, together with WS_EX_NOACTIVATE, leaves keyboard focus with the window the user was
        /// typing in when the toast appears.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            // WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
            get { CreateParams p = base.CreateParams; p.ExStyle |= 0x08 | 0x80 | 0x08000000; return p; }
        }

        public void Pop(string text, ToastKind kind, int ms)
        {
            // Calls from other threads are re-posted to the UI thread with the same arguments.
            // This depends on the handle created in the constructor.
            if (InvokeRequired) { BeginInvoke((Action)(() => Pop(text, kind, ms))); return; }
            this.kind = kind;
            Text = text ?? "";
            // The width is the one-line text width plus 60 for the icon and margins, capped at
            // 420. Longer text wraps instead of widening the toast.
            int w = Math.Min(Ui.S(420), Ui.Measure(Text, Ui.Body).Width + Ui.S(60));
            // The height is the wrapped text height at the text width, plus 12 above and 12 below.
            Size = new Size(w, Ui.MeasureHeight(Text, Ui.Body, w - Ui.S(60)) + Ui.S(24));
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The toast sits 16 from the bottom-right corner of the primary screen's working area,
            // so it stays clear of the taskbar.
            Location = new Point(wa.Right - Width - Ui.S(16), wa.Bottom - Height - Ui.S(16));
            // Restarting gives a new message its full time even if an earlier toast is still
            // showing.
            hide.Stop();
            // Interval must be positive, so 0 or a negative ms becomes 1 ms and the toast hides
            // almost at once.
            hide.Interval = Math.Max(1, ms);
            hide.Start();
            Show();
            // Show on an already visible toast does not repaint, so the new text and kind are
            // redrawn here.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Palette p = Theme.P;
            g.Clear(p.Card);
            // Info, and any kind other than Ok or Error, uses the accent colour.
            Color ink = kind == ToastKind.Ok ? p.Success : kind == ToastKind.Error ? p.Danger : p.Accent;
            string icon = kind == ToastKind.Ok ? "\uE73E" : kind == ToastKind.Error ? "\uE783" : "\uE946";
            Draw.Icon(g, icon, new Rectangle(Ui.S(12), 0, Ui.S(24), Height), ink, 11f);
            Draw.Text(g, Text, Ui.Body, new Rectangle(Ui.S(44), Ui.S(12), Width - Ui.S(56), Height - Ui.S(24)), p.Text, TextFormatFlags.WordBreak);
            // The border is inset by one pixel so its right and bottom lines are not clipped.
            using (Pen pen = new Pen(ink)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
