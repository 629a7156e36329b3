/*
 * Paints small flag icons with GDI+, clipping each to a rounded rectangle with a faint border.
 * Draw chooses the painter from L.Norm(code), and every code other than vi and zh falls through to
 * the UK design. Image renders onto a new transparent bitmap, and Cached keeps those bitmaps per
 * code and size in a static dictionary, returning the same instance to every caller. Star is the
 * shared star routine used by the Vietnam and China painters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Fenlator
{
    internal static class Flags
    {
        private static readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();

        // Rounded-rect clip with a 1px border.
        public static void Draw(Graphics g, string code, Rectangle r)
        {
            GraphicsState st = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The corner radius scales with height but never drops below 2. An 18px rectangle
            // gives 3, while a 10px one gives 10/6 = 1 and is raised to 2.
            int corner = Math.Max(2, r.Height / 6);
            using (GraphicsPath path = Fenlator.Draw.Round(new RectangleF(r.X, r.Y, r.Width, r.Height), corner))
            {
                g.SetClip(path, CombineMode.Intersect);
                switch (L.Norm(code))
                {
                    case "vi": Vietnam(g, r); break;
                    case "zh": China(g, r); break;
                    default: UK(g, r); break;
                }
                // The clip is reset before stroking so the border drawn along the path edge is not
                // half cut away by the clip.
                g.ResetClip();
                using (Pen border = new Pen(Color.FromArgb(60, 0, 0, 0), 1f))
                    g.DrawPath(border, path);
            }
            g.Restore(st);
        }

        public static Bitmap Image(string code, int w, int h)
        {
            Bitmap bmp = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                // The rectangle is one pixel smaller than the bitmap so the right and bottom
                // border strokes land inside it.
                Draw(g, code, new Rectangle(0, 0, w - 1, h - 1));
            }
            return bmp;
        }

        public static Bitmap Cached(string code, int w, int h)
        {
            // The key joins the L.Norm result with the size, so width 24 and height 16 end in
            // _24x16 and each size gets its own bitmap.
            string key = L.Norm(code) + "_" + w + "x" + h;
            Bitmap bmp;
            if (!cache.TryGetValue(key, out bmp))
            {
                bmp = Image(code, w, h);
                cache[key] = bmp;
            }
            return bmp;
        }


        private static void Star(Graphics g, Brush b, float cx, float cy, float R, float rotDeg)
        {
            PointF[] pts = new PointF[10];
            for (int i = 0; i < 10; i++)
            {
                // Points sit 36 degrees apart starting at -90, which is straight up in y-down
                // screen space, so with rotation 0 point 0 is (cx, cy - R). Even indices are tips
                // at R and odd ones are inner corners at 0.382 R.
                double ang = (-90 + i * 36 + rotDeg) * Math.PI / 180.0;
                float rad = i % 2 == 0 ? R : R * 0.382f;
                pts[i] = new PointF(cx + (float)(Math.Cos(ang) * rad), cy + (float)(Math.Sin(ang) * rad));
            }
            g.FillPolygon(b, pts);
        }

        private static void Vietnam(Graphics g, Rectangle r)
        {
            using (SolidBrush band = new SolidBrush(Color.FromArgb(218, 37, 29))) g.FillRectangle(band, r);
            using (SolidBrush star = new SolidBrush(Color.FromArgb(255, 255, 0)))
                Star(g, star, r.X + r.Width / 2f, r.Y + r.Height / 2f + r.Height * 0.02f, r.Height * 0.33f, 0);
        }

        private static void China(Graphics g, Rectangle r)
        {
            using (SolidBrush red = new SolidBrush(Color.FromArgb(238, 28, 37))) g.FillRectangle(red, r);
            // Positions use a 30 by 20 grid. The large star is centred at cell (5,5), with a
            // radius of 3.2 cell heights.
            float cx = r.Width / 30f, cy = r.Height / 20f;
            using (SolidBrush gold = new SolidBrush(Color.FromArgb(255, 255, 0)))
            {
                Star(g, gold, r.X + 5 * cx, r.Y + 5 * cy, 3.2f * cy, 0);
                float[,] small = { { 10, 2 }, { 12, 4 }, { 12, 7 }, { 10, 9 } };
                for (int i = 0; i < 4; i++)
                {
                    float sx = r.X + small[i, 0] * cx, sy = r.Y + small[i, 1] * cy;
                    // Atan2 gives the angle from the small star towards the large one. Adding 90
                    // cancels Star's -90 start, so the small star's first tip points at the large
                    // star.
                    double rot = Math.Atan2(r.Y + 5 * cy - sy, r.X + 5 * cx - sx) * 180.0 / Math.PI;
                    Star(g, gold, sx, sy, Math.Max(1.2f, 1.1f * cy), (float)(rot + 90));
                }
            }
        }

        private static void UK(Graphics g, Rectangle r)
        {
            using (SolidBrush blue = new SolidBrush(Color.FromArgb(1, 33, 105))) g.FillRectangle(blue, r);
            float h = r.Height;
            // Layers paint in order, each covering the last: white diagonals 0.22 of the height
            // wide, red diagonals 0.08 wide on top, then a white cross 0.34 thick and a red cross
            // 0.2 thick, both centred.
            using (Pen diagW = new Pen(Color.White, h * 0.22f))
            {
                g.DrawLine(diagW, r.Left, r.Top, r.Right, r.Bottom);
                g.DrawLine(diagW, r.Right, r.Top, r.Left, r.Bottom);
            }
            using (Pen diagR = new Pen(Color.FromArgb(200, 16, 46), h * 0.08f))
            {
                g.DrawLine(diagR, r.Left, r.Top, r.Right, r.Bottom);
                g.DrawLine(diagR, r.Right, r.Top, r.Left, r.Bottom);
            }
            using (SolidBrush white = new SolidBrush(Color.White))
            {
                g.FillRectangle(white, r.X, r.Y + h * 0.33f, r.Width, h * 0.34f);
                g.FillRectangle(white, r.X + r.Width / 2f - h * 0.17f, r.Y, h * 0.34f, h);
            }
            using (SolidBrush red = new SolidBrush(Color.FromArgb(200, 16, 46)))
            {
                g.FillRectangle(red, r.X, r.Y + h * 0.4f, r.Width, h * 0.2f);
                g.FillRectangle(red, r.X + r.Width / 2f - h * 0.1f, r.Y, h * 0.2f, h);
            }
        }
    }
}
