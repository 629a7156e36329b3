/*
 * Three owner-drawn controls built on XControl. DictTable and HistoryList keep the list they are
 * given and set their own height from its count. They hit-test the mouse against per-row
 * rectangles, computed on demand from the same geometry used for painting, and raise an event for
 * the row under a click. Hover state lives in fields that OnMouseMove sets and OnPaint reads;
 * OnPaint skips rows outside the clip rectangle. BadgeLabel sizes itself once from its two texts
 * and paints a colored badge followed by muted text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Fenlator
{
    /// <summary>Glossary table: full-width rows — source, result, language badge, note, edit/delete. Double-click a row to edit.</summary>
    internal class DictTable : XControl
    {
        List<GlossaryEntry> rows = new List<GlossaryEntry>();
        public string EmptyText = L.T("Chưa có từ nào. Bấm “+ Thêm từ” để bắt đầu.");
        /// <summary>
        /// Index of the row under the mouse, or -1 for none; hoverAct beside it is 0 for the row
        /// body, 1 for the edit button and 2 for the delete button.
        /// </summary>
        int hoverRow = -1;
        int hoverAct;

        public event Action<GlossaryEntry> EditClicked;
        public event Action<GlossaryEntry> DeleteClicked;

        public DictTable()
        {
            Cursor = Cursors.Default;
        }

        int HeaderH { get { return Ui.S(48); } }
        int RowH { get { return Ui.S(50); } }

        public void SetRows(List<GlossaryEntry> r)
        {
            rows = r;
            // Height always reserves at least two rows, the space the empty message is centered
            // in, plus a bottom margin; for five rows it is S(48) + 5·S(50) + S(10).
            Height = HeaderH + Math.Max(rows.Count, 2) * RowH + Ui.S(10);
            Invalidate();
        }

        int[] Cols()
        {
            // Returns the left edge of each of the four columns. S(100) on the right is kept for
            // the buttons, and the rest is split at 27, 55 and 74 percent; with avail at 1000, the
            // edges are S(22) plus 0, 270, 550 and 740.
            int avail = Width - Ui.S(100);
            return new[] { Ui.S(22), Ui.S(22) + (int)(avail * 0.27), Ui.S(22) + (int)(avail * 0.55), Ui.S(22) + (int)(avail * 0.74) };
        }

        Rectangle RowRect(int i) { return new Rectangle(Ui.S(6), HeaderH + i * RowH, Width - Ui.S(12), RowH); }
        /// <summary>
        /// Both buttons are S(34) wide and inset S(8) top and bottom; edit ends S(50) and delete
        /// ends S(10) from the row's right edge, leaving S(6) between them.
        /// </summary>
        Rectangle EditRect(int i) { Rectangle r = RowRect(i); return new Rectangle(r.Right - Ui.S(84), r.Y + Ui.S(8), Ui.S(34), r.Height - Ui.S(16)); }
        Rectangle DelRect(int i) { Rectangle r = RowRect(i); return new Rectangle(r.Right - Ui.S(44), r.Y + Ui.S(8), Ui.S(34), r.Height - Ui.S(16)); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = -1, act = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                if (RowRect(i).Contains(e.Location)) { h = i; if (EditRect(i).Contains(e.Location)) act = 1; else if (DelRect(i).Contains(e.Location)) act = 2; break; }
            }
            // Repaints only when the hovered row or button changes, so movement within one area
            // causes no redraw; the hand cursor shows only over a button.
            if (h != hoverRow || act != hoverAct) { hoverRow = h; hoverAct = act; Cursor = act != 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { hoverRow = -1; hoverAct = 0; base.OnMouseLeave(e); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                // Each row's buttons are tested in turn and the first hit raises its event; a
                // click on a row body raises nothing here.
                if (EditRect(i).Contains(e.Location)) { if (EditClicked != null) EditClicked(rows[i]); break; }
                if (DelRect(i).Contains(e.Location)) { if (DeleteClicked != null) DeleteClicked(rows[i]); break; }
            }
            base.OnMouseClick(e);
        }
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                // Button areas are excluded, so a double-click on edit or delete does not raise an
                // extra EditClicked on top of its single clicks.
                if (RowRect(i).Contains(e.Location) && !EditRect(i).Contains(e.Location) && !DelRect(i).Contains(e.Location))
                {
                    if (EditClicked != null) EditClicked(rows[i]);
                    break;
                }
            }
            base.OnMouseDoubleClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            Palette p = Theme.P;
            int[] c = Cols();
            // header
            string[] names = { L.T("Từ gốc"), L.T("Dịch thành"), L.T("Ngôn ngữ"), L.T("Ghi chú") };
            for (int i = 0; i < 4; i++)
            {
                // Each header cell ends where the next column starts; the last one ends at the
                // button area.
                int right = (i < 3) ? c[i + 1] : Width - Ui.S(100);
                Draw.TextLeft(g, names[i], Ui.Body, new Rectangle(c[i], 0, right - c[i] - Ui.S(8), HeaderH), p.Muted);
            }
            using (Pen pen = new Pen(p.Divider)) g.DrawLine(pen, Ui.S(6), HeaderH - 1, Width - Ui.S(6), HeaderH - 1);

            if (rows.Count == 0)
            {
                Draw.TextCenter(g, EmptyText, Ui.Body, new Rectangle(0, HeaderH, Width, RowH * 2), p.Muted);
                return;
            }
            for (int i = 0; i < rows.Count; i++)
            {
                Rectangle rc = RowRect(i);
                if (!rc.IntersectsWith(e.ClipRectangle)) continue;
                GlossaryEntry en = rows[i];
                // The hovered row gets the hover fill and the accent bar, and other odd rows get
                // the stripe, so hover takes precedence over striping.
                if (i == hoverRow)
                {
                    Draw.FillRound(g, rc, Ui.S(6), p.RowHover);
                    // accent spine (click-to-edit cue)
                    Draw.FillRound(g, new Rectangle(rc.X, rc.Y + Ui.S(10), Ui.S(3), rc.Height - Ui.S(20)), Ui.S(2), p.Accent);
                }
                else if (i % 2 == 1) Draw.FillRound(g, rc, Ui.S(6), p.RowAlt);
                Draw.TextLeft(g, en.Source, Ui.Body, new Rectangle(c[0], rc.Y, c[1] - c[0] - Ui.S(10), rc.Height), p.Text);
                Draw.TextLeft(g, en.Target, Ui.Body, new Rectangle(c[1], rc.Y, c[2] - c[1] - Ui.S(10), rc.Height), p.Text);
                int afterBadge = c[2];
                // Rows for "all" get no badge; otherwise the badge width plus S(8) pushes the
                // language label to the right.
                if (en.Lang != "all")
                    afterBadge += Draw.Badge(g, Langs.Upper(en.Lang), new Point(c[2], rc.Y + (rc.Height - Ui.S(22)) / 2), Ui.S(22), p.AccentSoft, p.AccentSoftText) + Ui.S(8);
                Draw.TextLeft(g, GlossaryStore.LangLabel(en.Lang), Ui.Body, new Rectangle(afterBadge, rc.Y, c[3] - afterBadge - Ui.S(8), rc.Height), p.Text);
                Draw.TextLeft(g, en.Note, Ui.Body, new Rectangle(c[3], rc.Y, Width - Ui.S(100) - c[3], rc.Height), p.SubText);
                Rectangle er = EditRect(i), dr = DelRect(i);
                // A button gets its background and colored icon only when its row is hovered and
                // hoverAct points at that button.
                if (i == hoverRow && hoverAct == 1) Draw.FillRound(g, er, Ui.S(5), p.Hover);
                if (i == hoverRow && hoverAct == 2) Draw.FillRound(g, dr, Ui.S(5), p.DangerSoft);
                Draw.Icon(g, "\uE70F", er, (hoverAct == 1 && i == hoverRow) ? p.Accent : p.SubText, 11);
                Draw.Icon(g, "\uE74D", dr, (hoverAct == 2 && i == hoverRow) ? p.Danger : p.SubText, 11);
            }
        }
    }

    /// <summary>Recent translations — the copy chip copies the result, a click elsewhere on an item refines it.</summary>
    internal class HistoryList : XControl
    {
        List<HistoryItem> items = new List<HistoryItem>();
        public string MyLang = "vi";
        /// <summary>
        /// Index of the item under the mouse, or -1; hovCopy is true when the pointer is also over
        /// that item's copy chip.
        /// </summary>
        int hov = -1;
        bool hovCopy;

        /// <summary>Click on an item's copy chip.</summary>
        public event Action<HistoryItem> CopyClicked;
        /// <summary>Click anywhere on an item (refine).</summary>
        public event Action<HistoryItem> ItemClicked;

        public HistoryList()
        {
            Cursor = Cursors.Default;
        }

        int ItemH { get { return Ui.S(78); } }
        int Gap { get { return Ui.S(10); } }

        public void SetItems(List<HistoryItem> list)
        {
            items = list;
            // An empty list keeps S(140) for the placeholder box; otherwise every item takes ItemH
            // plus Gap, the last one included.
            Height = items.Count == 0 ? Ui.S(140) : (items.Count * (ItemH + Gap));
            Invalidate();
        }

        Rectangle ItemRect(int i) { return new Rectangle(0, i * (ItemH + Gap), Width, ItemH); }
        /// <summary>
        /// The copy chip is an S(38) square, centered vertically and ending S(14) from the item's
        /// right edge.
        /// </summary>
        Rectangle CopyRect(int i) { Rectangle r = ItemRect(i); return new Rectangle(r.Right - Ui.S(52), r.Y + (r.Height - Ui.S(38)) / 2, Ui.S(38), Ui.S(38)); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int nh = -1; bool nc = false;
            for (int i = 0; i < items.Count; i++)
            {
                Rectangle r = ItemRect(i);
                if (r.Contains(e.Location)) { nh = i; nc = CopyRect(i).Contains(e.Location); break; }
            }
            // Unlike DictTable, the hand cursor shows over the whole item, because a click
            // anywhere on it raises an event.
            if (nh != hov || nc != hovCopy) { hov = nh; hovCopy = nc; Cursor = (nh >= 0) ? Cursors.Hand : Cursors.Default; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { hov = -1; hovCopy = false; base.OnMouseLeave(e); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            for (int i = 0; i < items.Count; i++)
            {
                Rectangle r = ItemRect(i);
                if (!r.Contains(e.Location)) continue;
                // The chip and the item body are exclusive: a click on the chip raises only
                // CopyClicked.
                if (CopyRect(i).Contains(e.Location)) { if (CopyClicked != null) CopyClicked(items[i]); }
                else if (ItemClicked != null) ItemClicked(items[i]);
                break;
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            Palette p = Theme.P;
            if (items.Count == 0)
            {
                Draw.Box(g, new Rectangle(0, 0, Width, Height), Ui.S(9), p.Card, p.Border);
                Draw.TextCenter(g, L.T("Chưa có lần dịch nào."), Ui.Body, new Rectangle(0, 0, Width, Height), p.Muted);
                return;
            }
            // Measuring a five-character time gives one fixed width for the time column, so badges
            // line up across items.
            int timeW = Ui.Measure("00:00", Ui.Body).Width;
            for (int i = 0; i < items.Count; i++)
            {
                Rectangle rc = ItemRect(i);
                if (!rc.IntersectsWith(e.ClipRectangle)) continue;
                HistoryItem it = items[i];
                Draw.Box(g, rc, Ui.S(9), i == hov ? p.Hover : p.Card, i == hov ? p.InputBorder : p.Border);
                int top = rc.Y + Ui.S(12);
                int row1H = Ui.S(26);
                // Items from today show hour and minute; older ones show day and month.
                string time = (it.Time.Date == DateTime.Today) ? it.Time.ToString("HH:mm") : it.Time.ToString("dd/MM");
                Draw.TextLeft(g, time, Ui.Body, new Rectangle(rc.X + Ui.S(18), top, timeW + Ui.S(6), row1H), p.Muted);
                // The badge uses accent colors for fixed items and for sources that Langs.Same
                // matches to MyLang, and orange otherwise; fixed items show the source code with a
                // suffix instead of a source → target pair.
                bool same = it.Fix || Langs.Same(it.Src, MyLang);
                string lgl = it.Fix ? (Langs.Upper(it.Src) + L.T(" ✓ sửa")) : (Langs.Upper(it.Src) + " → " + Langs.Upper(it.Dst));
                int x = rc.X + Ui.S(18) + timeW + Ui.S(14);
                int bw = Draw.Badge(g, lgl, new Point(x, top + (row1H - Ui.S(24)) / 2), Ui.S(24), same ? p.AccentSoft : p.OrangeSoft, same ? p.AccentSoftText : p.Orange);
                int textX = x + bw + Ui.S(12);
                // Text stops S(64) short of the item's right edge, clear of the copy chip.
                int textW = rc.Right - Ui.S(64) - textX;
                string line1 = (it.Image ? L.T("[Ảnh] ") : "") + OneLine(it.Original);
                Draw.TextLeft(g, line1, Ui.Body, new Rectangle(textX, top, textW, row1H), p.SubText);
                Draw.TextLeft(g, OneLine(it.Translation), Ui.BodyBold, new Rectangle(textX, top + row1H, textW, row1H), p.Text);
                Rectangle cr = CopyRect(i);
                if (i == hov && hovCopy) Draw.FillRound(g, cr, Ui.S(6), p.AccentSoft);
                Draw.Icon(g, "\uE8C8", cr, (i == hov && hovCopy) ? p.Accent : p.SubText, 12);
            }
        }
        /// <summary>
        /// CRLF is replaced first so it becomes one space rather than two: "a\r\nb" gives "a b".
        /// </summary>
        static string OneLine(string s) { return string.IsNullOrEmpty(s) ? "" : s.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' '); }
    }

    /// <summary>A bold language badge followed by a muted line.</summary>
    internal class BadgeLabel : XControl
    {
        readonly string badge, rest;
        readonly bool outgoing;
        public BadgeLabel(string badge, string rest, bool outgoing)
        {
            this.badge = badge; this.rest = rest; this.outgoing = outgoing;
            Cursor = Cursors.Default;
            // Width is the bold badge text plus S(26) plus the plain text; OnPaint uses S(8) of
            // that extra as the gap after the badge.
            Size = new Size(Ui.Measure(badge, Ui.SmallBold).Width + Ui.S(26) + Ui.Measure(rest, Ui.Small).Width, Ui.S(26));
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            PaintBack(g);
            Palette p = Theme.P;
            // outgoing selects the accent colors; otherwise the orange ones are used.
            int bw = Draw.Badge(g, badge, new Point(0, (Height - Ui.S(24)) / 2), Ui.S(24), outgoing ? p.AccentSoft : p.OrangeSoft, outgoing ? p.AccentSoftText : p.Orange);
            Draw.TextLeft(g, rest, Ui.Small, new Rectangle(bw + Ui.S(8), 0, Width - bw - Ui.S(8), Height), p.Muted);
        }
    }
}
