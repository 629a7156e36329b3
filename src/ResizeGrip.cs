/*
 * Paints three diagonal grip lines in the bottom-right corner of a small transparent control and
 * shows the diagonal resize cursor over it; the control does not resize anything itself.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Fenlator
{
    internal class ResizeGrip : Control
    {
        public ResizeGrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(Ui.S(14), Ui.S(14));
            Cursor = Cursors.SizeNWSE;
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Draw.Smooth(g);
            Color c = Theme.P.Muted;
            using (Pen p = new Pen(c, Math.Max(1f, Ui.S(1.4f))))
            {
                int w = Width - 1, h = Height - 1;
                // Lines run from the bottom edge to the right edge at growing distances; with
                // Width 14, w is 13 and d is 3, 6 and 9.
                for (int i = 1; i <= 3; i++)
                {
                    int d = i * w / 4;
                    g.DrawLine(p, w - d, h, w, h - d);
                }
            }
        }
    }
}
