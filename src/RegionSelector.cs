/*
 * Lets the user pick a rectangle on a frozen image of every monitor and passes the cropped image
 * and its screen position to a callback. Begin creates at most one overlay at a time and records
 * it in Current. The constructor captures the whole virtual screen once, and the form covers that
 * same area, so client coordinates equal bitmap pixel coordinates. Mouse handlers update the
 * selection and repaint only the changed area. Finish crops from the stored screenshot, closes the
 * form and then calls the callback; a right click, Escape or a too-small drag closes the form
 * without calling it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Fenlator
{
    // Full-screen overlay that lets the user drag out a screen region and hands the captured image back.
    internal class RegionSelector : Form
    {
        /// <summary>
        /// Cleared in OnFormClosed, and only when it still points at the form being closed.
        /// </summary>
        public static RegionSelector Current;
        public static bool IsOpen { get { return Current != null && !Current.IsDisposed; } }

        /// <summary>
        /// While an overlay is open, the existing one is returned and the new onDone is ignored, so
        /// only the first caller's callback can fire.
        /// </summary>
        public static RegionSelector Begin(Action<Bitmap, Rectangle> onDone)
        {
            if (IsOpen) return Current;
            RegionSelector r = new RegionSelector(onDone);
            Current = r;
            r.Show();
            r.Activate();
            return r;
        }

        private readonly Bitmap shot;
        private readonly Rectangle vs;
        private readonly Action<Bitmap, Rectangle> done;
        private Point start;
        private Rectangle sel;
        private bool dragging;
        private Rectangle hintRc;
        private readonly SolidBrush dim = new SolidBrush(Color.FromArgb(120, 0, 0, 0));

        private RegionSelector(Action<Bitmap, Rectangle> onDone)
        {
            done = onDone;
            vs = SystemInformation.VirtualScreen;
            // Taken before the form is shown, so the overlay itself is not in the image.
            shot = Imaging.CaptureScreen(vs);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = vs;
            TopMost = true;
            ShowInTaskbar = false;
            Cursor = Cursors.Cross;
            KeyPreview = true;
            DoubleBuffered = true;
            Text = "Fenlator";
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x80; // WS_EX_TOOLWINDOW
                return cp;
            }
        }

        /// <summary>
        /// Sets the selection directly without a drag and repaints the whole form; it does not call
        /// Finish.
        /// </summary>
        public void Simulate(Rectangle r)
        {
            sel = r;
            Invalidate();
        }

        /// <summary>
        /// Orders the corners so dragging in any direction gives a positive size; for example,
        /// (50,80) and (10,20) give X 10, Y 20, width 40, height 60.
        /// </summary>
        private static Rectangle Norm(Point a, Point b)
        {
            return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        /// <summary>
        /// Centres the hint on the monitor under the cursor, in client coordinates, by subtracting
        /// the virtual-screen origin; the box is wider than the text by Ui.S(40), and x is shifted
        /// left by half that amount so the text stays centred.
        /// </summary>
        private Rectangle HintRect()
        {
            string text = Hint();
            Size ts = Ui.Measure(text, Ui.BodyBold);
            Screen sc = Screen.FromPoint(Cursor.Position);
            int x = sc.Bounds.X - vs.X + (sc.Bounds.Width - ts.Width) / 2 - Ui.S(20);
            int y = sc.Bounds.Y - vs.Y + Ui.S(28);
            return new Rectangle(x, y, ts.Width + Ui.S(40), Ui.S(42));
        }

        private static string Hint()
        {
            return L.T("Kéo chọn vùng chữ cần dịch  ·  Thả chuột để dịch  ·  Esc để huỷ");
        }

        // Invalidate the old + new selection instead of the whole 4K screen every mouse move.
        private void InvalidateAround(Rectangle a, Rectangle b)
        {
            Rectangle r = Rectangle.Union(a, b);
            r.Inflate(Ui.S(40), Ui.S(40));
            Invalidate(r);
            // The hint can move to another monitor as the cursor moves, so its last area and its
            // new one are repainted too.
            Invalidate(hintRc);
            hintRc = HintRect();
            Invalidate(hintRc);
        }

        /// <summary>
        /// A right click cancels at any time, even in the middle of a drag.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right) { Cancel(); return; }
            if (e.Button != MouseButtons.Left) return;
            start = e.Location;
            dragging = true;
            Rectangle old = sel;
            // Starts as an empty rectangle, so OnPaint draws no frame until the mouse moves.
            sel = new Rectangle(start, Size.Empty);
            InvalidateAround(old, sel);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!dragging) return;
            Rectangle old = sel;
            sel = Norm(start, e.Location);
            InvalidateAround(old, sel);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (!dragging) return;
            dragging = false;
            // Below this size in either dimension, including a plain click, the overlay closes
            // without calling the callback.
            if (sel.Width < Ui.S(10) || sel.Height < Ui.S(10)) { Cancel(); return; }
            Finish();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) Cancel();
            base.OnKeyDown(e);
        }

        public void Cancel() { if (!IsDisposed) Close(); }

        /// <summary>
        /// The intersection trims any part of the selection that lies outside the bitmap. The crop
        /// is cloned before Close because OnFormClosed disposes shot. Adding the virtual-screen
        /// origin converts it back to desktop coordinates; for example, with vs.X = -1920, a crop
        /// at x = 100 is reported at x = -1820. The callback is called after the form has closed.
        /// </summary>
        private void Finish()
        {
            Rectangle inBitmap = Rectangle.Intersect(sel, new Rectangle(0, 0, shot.Width, shot.Height));
            if (inBitmap.Width < 2 || inBitmap.Height < 2) { Cancel(); return; }
            Bitmap b = shot.Clone(inBitmap, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            Rectangle screenRect = new Rectangle(inBitmap.X + vs.X, inBitmap.Y + vs.Y, inBitmap.Width, inBitmap.Height);
            Action<Bitmap, Rectangle> cb = done;
            Close();
            if (cb != null) cb(b, screenRect);
        }

        /// <summary>
        /// Left empty because OnPaint covers every clipped pixel with the screenshot, so erasing
        /// the background first is not needed.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The same source and destination rectangle copies only the invalidated part of the
            // screenshot at 1:1 scale.
            g.DrawImage(shot, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);

            using (Region r = new Region(ClientRectangle))
            {
                // Everything except the selection is dimmed, so the selected area shows the
                // screenshot at full brightness.
                if (sel.Width > 0 && sel.Height > 0) r.Exclude(sel);
                g.FillRegion(dim, r);
            }

            Draw.Smooth(g);
            if (sel.Width > 0 && sel.Height > 0)
            {
                using (Pen pen = new Pen(Color.FromArgb(255, 59, 130, 246), Ui.S(2)))
                {
                    pen.DashStyle = DashStyle.Dash;
                    g.DrawRectangle(pen, sel);
                }
                int dotSize = Ui.S(8);
                foreach (Point c in new[] { sel.Location, new Point(sel.Right, sel.Top), new Point(sel.Left, sel.Bottom), new Point(sel.Right, sel.Bottom) })
                {
                    Rectangle d = new Rectangle(c.X - dotSize / 2, c.Y - dotSize / 2, dotSize, dotSize);
                    g.FillRectangle(Brushes.White, d);
                    using (Pen pen = new Pen(Color.FromArgb(255, 37, 99, 235), 1.5f)) g.DrawRectangle(pen, d);
                }
                string size = sel.Width + " × " + sel.Height;
                Size ts = Ui.Measure(size, Ui.Small);
                // The size label sits above the selection and is clamped to y = 0 when the
                // selection touches the top edge.
                Rectangle tag = new Rectangle(sel.X, Math.Max(0, sel.Y - ts.Height - Ui.S(12)), ts.Width + Ui.S(14), ts.Height + Ui.S(8));
                Draw.FillRound(g, tag, Ui.S(4), Color.FromArgb(220, 17, 24, 39));
                Draw.TextCenter(g, size, Ui.Small, tag, Color.White);
            }

            Rectangle hint = HintRect();
            // A radius of half the height gives the hint box fully rounded ends.
            Draw.FillRound(g, hint, hint.Height / 2, Color.FromArgb(235, 17, 24, 39));
            Draw.TextCenter(g, Hint(), Ui.BodyBold, hint, Color.White);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (Current == this) Current = null;
            shot.Dispose();
            dim.Dispose();
            base.OnFormClosed(e);
        }
    }
}
