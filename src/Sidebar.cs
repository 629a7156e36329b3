/*
 * Builds the left navigation panel of the settings window and the painted controls used on its
 * donation page. Sidebar paints a logo, seven page items, a status pill and a pause toggle. It
 * hit-tests mouse positions against the same item rectangles it paints and raises PageSelected
 * with the clicked index. LangButton opens a menu of interface languages, disposing each menu
 * after it closes. QrBox, DonateHero, DonateTicket and IconTitle lay themselves out from measured
 * text at construction time and only paint on their own, with the ticket also hosting copy and
 * save buttons that call back into the page.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Fenlator
{
    /// <summary>Dock bên trái.</summary>
    internal class Sidebar : XControl
    {
        public static string[] Names
        {
            // Built anew on every read so each label goes through L.T with the current interface
            // language. The order must match Glyphs by index, and the seventh entry is DonatePage.
            get { return new[] { L.T("Chung"), L.T("Ngôn ngữ & phím tắt"), L.T("Văn phong"), L.T("Từ điển riêng"), L.T("Lịch sử"), L.T("Giới thiệu"), L.T("Ủng hộ & góp ý") }; }
        }

        /// <summary>
        /// One glyph per entry of Names, indexed the same way, so both arrays must keep seven
        /// entries in step with PageCount.
        /// </summary>
        private static readonly string[] Glyphs = { "\uE713", "\uE774", "\uE8D2", "\uE82D", "\uE81C", "\uE946", "☕" };
        public const int PageCount = 7;
        public const int DonatePage = 6;

        private int sel;
        /// <summary>
        /// Index of the item under the mouse, or -1 when none is hovered.
        /// </summary>
        private int hov = -1;
        private bool paused;
        public readonly ToggleSwitch PauseToggle = new ToggleSwitch();
        private readonly Label pauseLbl;
        public readonly LangButton LangBtn = new LangButton();
        public event Action<int> PageSelected;

        public Sidebar()
        {
            // Setting Width here can raise a layout before pauseLbl is assigned below, which is
            // why OnLayout checks for null first.
            Width = Ui.S(240);
            Cursor = Cursors.Default;
            pauseLbl = Ui.Lbl(L.T("Tạm dừng"), Ui.Body, Theme.P.Text);
            Controls.Add(PauseToggle);
            Controls.Add(pauseLbl);
            Controls.Add(LangBtn);
        }

        /// <summary>Mép dưới mục ủng hộ.</summary>
        public int NavBottom
        {
            // At scale 1 this is 96 + 6 * 48 + 22 + 42 = 448, the lowest pixel of the navigation
            // list.
            get { return ItemRect(DonatePage).Bottom; }
        }

        public void RefreshTexts()
        {
            // Re-reads the label in the current language and resizes it, then relays out so the
            // label stays centred beside the toggle.
            pauseLbl.Text = L.T("Tạm dừng");
            pauseLbl.Size = pauseLbl.PreferredSize;
            LangBtn.Fit();
            PerformLayout();
            Invalidate();
        }

        public int Selected
        {
            get { return sel; }
            // Only repaints; unlike a click, assigning here does not raise PageSelected.
            set { sel = value; Invalidate(); }
        }

        public void SetPaused(bool p)
        {
            paused = p;
            // Writes Checked only when it differs, so syncing from outside does not reassign an
            // unchanged value.
            if (PauseToggle.Checked != p) PauseToggle.Checked = p;
            Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Guards against a layout that fires from the constructor before pauseLbl exists.
            if (PauseToggle == null || pauseLbl == null) return;
            // The bottom area stacks upward from the window edge: toggle at Height-52, the painted
            // status pill at Height-104 and the language button at Height-152, so changing one
            // offset can make them overlap.
            PauseToggle.Location = new Point(Ui.S(22), Height - Ui.S(52));
            pauseLbl.Location = new Point(PauseToggle.Right + Ui.S(10), PauseToggle.Top + (PauseToggle.Height - pauseLbl.Height) / 2);
            if (LangBtn != null)
                LangBtn.SetBounds(Ui.S(18), Height - Ui.S(152), Width - Ui.S(36), Ui.S(36));
        }

        /// <summary>Mục ủng hộ được tách xuống một đoạn so với các mục khác.</summary>
        private Rectangle ItemRect(int i)
        {
            // Only the donate item is pushed down by 22 scaled pixels, leaving room for the
            // divider line painted above it.
            int gap = i == DonatePage ? Ui.S(22) : 0;
            // Items are 42 high on a 48 pitch, a 6-pixel gap. At scale 1, item 2 starts at 96 + 2
            // * 48 = 192.
            return new Rectangle(Ui.S(12), Ui.S(96) + i * Ui.S(48) + gap, Width - Ui.S(24), Ui.S(42));
        }

        private int HitTest(Point p)
        {
            // Uses the same ItemRect as painting, so clicks match what is drawn; points in the
            // gaps between items return -1.
            for (int i = 0; i < Names.Length; i++)
                if (ItemRect(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = HitTest(e.Location);
            // Repaints and swaps the cursor only when the hovered index changes, not on every
            // mouse move.
            if (i != hov)
            {
                hov = i;
                Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hov = -1;
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            int i = HitTest(e.Location);
            if (i >= 0)
            {
                // Sets the field directly and repaints, then notifies listeners with the clicked
                // index; clicking the already-selected item still raises the event.
                sel = i;
                Invalidate();
                if (PageSelected != null) PageSelected(i);
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var c = Theme.P;
            // Fills the whole panel, then draws a one-pixel border on its right edge to separate
            // it from the page.
            using (var bg = new SolidBrush(c.Sidebar)) g.FillRectangle(bg, ClientRectangle);
            using (var pen = new Pen(c.Border)) g.DrawLine(pen, Width - 1, 0, Width - 1, Height);
            Draw.Smooth(g);

            var logo = new Rectangle(Ui.S(20), Ui.S(26), Ui.S(44), Ui.S(44));
            Brand.DrawLogo(g, logo);
            Size sz = Ui.Measure(Brand.Name, Ui.AppName);
            // The name box is sized to the measured text plus 4 so the version badge can sit right
            // after it.
            var nameR = new Rectangle(logo.Right + Ui.S(12), logo.Y, sz.Width + Ui.S(4), logo.Height);
            Draw.TextLeft(g, Brand.Name, Ui.AppName, nameR, c.Text);
            // Nhãn phiên bản — dựng thẻ trước rồi mới vẽ chữ, để co theo độ dài "v2.9" thay vì khung cố định.
            string version = "v" + Brand.Version;
            Size vsz = Ui.Measure(version, Ui.Small);
            // Badge width is the measured version text plus 12 of padding, height 22, centred
            // vertically on the 44-high logo.
            var badge = new Rectangle(nameR.Right + Ui.S(4), logo.Y + (logo.Height - Ui.S(22)) / 2, vsz.Width + Ui.S(12), Ui.S(22));
            Draw.Box(g, badge, Ui.S(5), c.Hover, c.Border, 1);
            Draw.TextCenter(g, version, Ui.Small, badge, c.Muted);

            for (int i = 0; i < Names.Length; i++)
            {
                Rectangle r = ItemRect(i);
                // Selected wins over hover; a selected item gets the filled background plus a
                // 4-wide accent bar inset 11 pixels from top and bottom.
                if (i == sel)
                {
                    Draw.FillRound(g, r, Ui.S(7), c.NavSelected);
                    Draw.FillRound(g, new Rectangle(r.X, r.Y + Ui.S(11), Ui.S(4), r.Height - Ui.S(22)), Ui.S(2), c.Accent);
                }
                else if (i == hov)
                    Draw.FillRound(g, r, Ui.S(7), i == DonatePage ? c.OrangeSoft : c.NavHover);

                if (i == DonatePage)
                {
                    // The divider sits 12 pixels above the donate item, inside the 22-pixel extra
                    // gap from ItemRect.
                    int ty = r.Y - Ui.S(12);
                    using (var pen = new Pen(c.Border)) g.DrawLine(pen, r.X + Ui.S(8), ty, r.Right - Ui.S(8), ty);
                }

                // The donate icon is always orange; other icons take the accent colour only when
                // selected.
                Color iconC = i == DonatePage ? c.Orange : (i == sel ? c.Accent : c.SubText);
                Draw.Icon(g, Glyphs[i], new Rectangle(r.X + Ui.S(12), r.Y, Ui.S(24), r.Height), iconC, i == DonatePage ? 13f : 12f);
                Draw.TextLeft(g, Names[i], i == sel ? Ui.BodyBold : Ui.Body, new Rectangle(r.X + Ui.S(46), r.Y, r.Width - Ui.S(50), r.Height), c.Text);
            }

            // The status pill text follows the paused field set through SetPaused, not the
            // toggle's state directly.
            string ltxt = paused ? L.T("Tạm dừng") : L.T("Đang hoạt động");
            Size ls = Ui.Measure(ltxt, Ui.Body);
            // Pill width is the measured text plus 44, which leaves room for the 10-pixel dot at
            // X+14 and text starting at X+32.
            var lr = new Rectangle(Ui.S(18), Height - Ui.S(104), ls.Width + Ui.S(44), Ui.S(36));
            Draw.Box(g, lr, Ui.S(8), c.Card, c.Border, 1);
            using (var b = new SolidBrush(paused ? c.Orange : c.Success))
                g.FillEllipse(b, lr.X + Ui.S(14), lr.Y + (lr.Height - Ui.S(10)) / 2f, Ui.S(10), Ui.S(10));
            Draw.TextLeft(g, ltxt, Ui.Body, new Rectangle(lr.X + Ui.S(32), lr.Y, ls.Width + Ui.S(8), lr.Height), c.Text);
        }
    }

    /// <summary>Nút chọn ngôn ngữ giao diện — bật lên danh sách, chọn xong menu tự khép.</summary>
    internal class LangButton : XControl
    {
        /// <summary>
        /// The size here is only a default; Sidebar.OnLayout sets the real bounds.
        /// </summary>
        public LangButton()
        {
            TabStop = true;
            Size = new Size(Ui.S(200), Ui.S(36));
        }

        /// <summary>
        /// Size is set by the parent layout, so refitting after a language change only needs a
        /// repaint.
        /// </summary>
        public void Fit() { Invalidate(); }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            ShowMenu();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Lets keyboard users open the menu with Return or Space once the button has focus
            // through TabStop.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) ShowMenu();
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Builds a new menu on each call, with a disabled header item first and the language
        /// entries added by Menus.AddUiLanguages. The menu is returned so callers can keep a
        /// reference to it.
        /// </summary>
        public ContextMenuStrip ShowMenu()
        {
            var m = Menus.Create();
            var hdr = Menus.Item(L.T("Ngôn ngữ giao diện"), null);
            hdr.Tag = "header";
            hdr.Enabled = false;
            m.Items.Add(hdr);
            Menus.AddUiLanguages(m.Items, m);
            // Disposal is posted through BeginInvoke so it runs after the Closed event has
            // finished, not while the menu is still handling it.
            m.Closed += delegate { BeginInvoke(new Action(() => m.Dispose())); };
            // Opens upward from 4 pixels above the button, because the button sits near the bottom
            // of the sidebar.
            m.Show(this, new Point(0, -Ui.S(4)), ToolStripDropDownDirection.AboveRight);
            return m;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            var c = Theme.P;
            Draw.Box(g, new Rectangle(0, 0, Width, Height), Ui.S(8), hover ? c.Hover : c.Card, c.Border, 1);
            // The flag box is 22 by 15, centred vertically; the text width leaves the last 40
            // pixels for the dropdown chevron.
            var r = new Rectangle(Ui.S(12), (Height - Ui.S(15)) / 2, Ui.S(22), Ui.S(15));
            Flags.Draw(g, L.Ui, r);
            Draw.TextLeft(g, L.NativeName(L.Ui), Ui.Body, new Rectangle(r.Right + Ui.S(10), 0, Width - r.Right - Ui.S(40), Height), c.Text);
            Draw.Icon(g, "\uE70D", new Rectangle(Width - Ui.S(30), 0, Ui.S(20), Height), c.Muted, 7.5f);
            FocusRing(g, Ui.S(7));
        }
    }

    /// <summary>Ô QR có viền + chữ mờ khi chưa có mã.</summary>
    internal class QrBox : XControl
    {
        private readonly Image img;

        /// <summary>
        /// Square control of the given side; a null image shows the placeholder icon and text
        /// instead.
        /// </summary>
        public QrBox(Image img, int size)
        {
            this.img = img;
            Cursor = Cursors.Default;
            Size = new Size(size, size);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            var c = Theme.P;
            var r = new Rectangle(0, 0, Width, Height);
            // The frame is always white, in both themes.
            Draw.Box(g, r, Ui.S(10), Color.White, c.Border, 1);
            if (img != null)
            {
                int pad = Ui.S(10);
                var rect = new Rectangle(pad, pad, Width - pad * 2, Height - pad * 2);
                // Scales to fit inside the 10-pixel padding and keeps the aspect ratio. For a 212
                // box the area is 192, so a 33-pixel image gives a ratio near 5.8 and is drawn 192
                // by 192.
                float ratio = Math.Min((float)rect.Width / img.Width, (float)rect.Height / img.Height);
                int w = (int)(img.Width * ratio), h = (int)(img.Height * ratio);
                // Phóng to nhiều thì giữ điểm ảnh sắc nét để QR dễ quét.
                g.InterpolationMode = ratio >= 1.5f ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Half pixel offset keeps scaled pixel edges aligned so the modules stay square.
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                // Centres the scaled image in the padded area when the sizes do not fit it
                // exactly.
                g.DrawImage(img, rect.X + (rect.Width - w) / 2, rect.Y + (rect.Height - h) / 2, w, h);
            }
            else
            {
                Draw.Icon(g, "\uEB9F", new Rectangle(0, Height / 2 - Ui.S(40), Width, Ui.S(40)), Color.FromArgb(160, 160, 170), 22f);
                Draw.Text(g, L.T("Chưa có mã QR"), Ui.Small, new Rectangle(Ui.S(8), Height / 2 + Ui.S(6), Width - Ui.S(16), Ui.S(40)),
                    Color.FromArgb(120, 120, 130), TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            }
        }
    }

    /// <summary>Dải giới thiệu đầu trang Ủng hộ.</summary>
    internal class DonateHero : XControl
    {
        private readonly string title, body;
        /// <summary>
        /// Shared by every instance and created by the first constructor, then kept for the rest of
        /// the process.
        /// </summary>
        private static Font titleFont;
        /// <summary>
        /// Translated when the instance is built, so later language changes need a new instance.
        /// </summary>
        private readonly string[] pills = { L.T("Miễn phí"), L.T("Không quảng cáo"), L.T("Dữ liệu chỉ lưu trên máy bạn") };

        public DonateHero(string title, string body, int width)
        {
            this.title = title;
            this.body = body;
            if (titleFont == null)
                titleFont = new Font("Segoe UI Semibold", 15f);
            Cursor = Cursors.Default;
            Width = width;
            // Reserves 56 plus 150 for the side margins and the coffee circle, matching the width
            // OnPaint uses (28 + 150 + 28), so the measured body height matches the painted wrap.
            int bodyW = width - Ui.S(56) - Ui.S(150);
            // Stacks top margin 26, title 34, wrapped body, gap 16, pill row 28 and bottom 24,
            // with a floor of 168.
            Height = Math.Max(Ui.S(168), Ui.S(26) + Ui.S(34) + Ui.MeasureHeight(body, Ui.Body, bodyW) + Ui.S(16) + Ui.S(28) + Ui.S(24));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            bool dk = Theme.P.Dark;
            var r = new Rectangle(0, 0, Width, Height);
            int rad = Ui.S(14);
            // The gradient and the decorative circles are both confined to the rounded outline so
            // nothing paints outside the corners.
            using (var path = Draw.Round(new RectangleF(0, 0, Width, Height), rad))
            {
                using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(r,
                    dk ? Color.FromArgb(47, 107, 224) : Color.FromArgb(61, 139, 255),
                    dk ? Color.FromArgb(23, 62, 156) : Color.FromArgb(21, 89, 224), 25f))
                    g.FillPath(b, path);
                // Saves the clip to restore after the circles, so later drawing is not limited to
                // the path.
                var clip = g.Clip;
                g.SetClip(path);
                using (var c2 = new SolidBrush(Color.FromArgb(28, 255, 255, 255)))
                {
                    int d = Ui.S(220);
                    // Two translucent white circles hang partly off the right edge; the clip trims
                    // them to the card.
                    g.FillEllipse(c2, Width - d + Ui.S(70), -Ui.S(90), d, d);
                    int d2 = Ui.S(130);
                    g.FillEllipse(c2, Width - Ui.S(260), Height - Ui.S(60), d2, d2);
                }
                g.Clip = clip;
            }

            int qr = Ui.S(76);
            // A 76-pixel circle centred vertically, placed 76 pixels in from the right edge.
            var qrR = new Rectangle(Width - Ui.S(56) - qr - Ui.S(20), (Height - qr) / 2, qr, qr);
            // Vòng bóng mờ rồi mới tròn trắng.
            using (var sh = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                g.FillEllipse(sh, qrR.X + Ui.S(2), qrR.Y + Ui.S(4), qr, qr);
            using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, qrR);
            Draw.Icon(g, "☕", qrR, Color.FromArgb(156, 84, 36), 26f);

            int left = Ui.S(28);
            int bodyW = Width - left - Ui.S(150) - Ui.S(28);
            int y = Ui.S(24);
            Draw.TextLeft(g, title, titleFont, new Rectangle(left, y, bodyW, Ui.S(32)), Color.White);
            y += Ui.S(36);
            // Same font and width as the constructor's measurement, so the text fits the height it
            // was given.
            int bh = Ui.MeasureHeight(body, Ui.Body, bodyW);
            Draw.Text(g, body, Ui.Body, new Rectangle(left, y, bodyW, bh + Ui.S(4)), Color.FromArgb(235, 255, 255, 255), TextFormatFlags.WordBreak);
            y += bh + Ui.S(14);
            int x = left;
            foreach (string p in pills)
            {
                Size s = Ui.Measure(p, Ui.SmallBold);
                var pr = new Rectangle(x, y, s.Width + Ui.S(30), Ui.S(26));
                Draw.FillRound(g, pr, Ui.S(13), Color.FromArgb(46, 255, 255, 255));
                Draw.Icon(g, "\uE73E", new Rectangle(pr.X + Ui.S(8), pr.Y, Ui.S(14), pr.Height), Color.White, 8f);
                Draw.TextLeft(g, p, Ui.SmallBold, new Rectangle(pr.X + Ui.S(24), pr.Y, s.Width + Ui.S(4), pr.Height), Color.White);
                // Pills run left to right on one row with an 8-pixel gap; each is its measured
                // text plus 30 wide. Nothing wraps them, so long translations can run past the
                // body area.
                x = pr.Right + Ui.S(8);
            }
        }
    }

    /// <summary>Vé chuyển khoản: QR bên trái, dải răng cưa, thông tin bên phải.</summary>
    internal class DonateTicket : XControl
    {
        /// <summary>
        /// Shared fonts, created once by the first ticket and reused by every later one.
        /// </summary>
        private static Font nameFont, numFont;
        private readonly int divX;
        /// <summary>
        /// Layout is computed once in the constructor and reused by OnPaint, so the child buttons
        /// line up with the painted text.
        /// </summary>
        private readonly Rectangle nameR, bankR, numR, noteR;
        private readonly int capName, capNum, capNote;

        public DonateTicket(int width, Action<string, string> copy, Action saveQr)
        {
            if (nameFont == null)
            {
                nameFont = new Font("Segoe UI Semibold", 15f);
                numFont = new Font("Segoe UI Semibold", 19f);
            }
            Cursor = Cursors.Default;
            Width = width;
            Height = Ui.S(304);

            int qr = Ui.S(212), pad = Ui.S(24);
            // X of the dashed divider: 24 + 212 + 24 = 260 at scale 1, which is also the width of
            // the QR column.
            divX = pad + qr + pad;

            var box = new QrBox(Donate.Qr, qr);
            box.Location = new Point(pad, Ui.S(26));
            Controls.Add(box);

            int left = divX + Ui.S(30);
            int bodyW = Width - left - Ui.S(24);

            // At scale 1 the rows fall at captions 24, 110 and 176, with the name at 44, bank at
            // 76, number at 130 and note at 196.
            int y = Ui.S(24);
            capName = y; y += Ui.S(20);
            nameR = new Rectangle(left, y, bodyW, Ui.S(32)); y += Ui.S(32);
            bankR = new Rectangle(left, y, bodyW, Ui.S(22)); y += Ui.S(34);

            capNum = y; y += Ui.S(20);
            string pretty = PrettyNumber(Donate.AccountNumber);
            Size ns = Ui.Measure(pretty, numFont);
            // The number box is as wide as the measured formatted number, so the copy button sits
            // right after the digits.
            numR = new Rectangle(left, y, ns.Width + Ui.S(6), Ui.S(38));

            var copyNum = new XButton("", BtnStyle.Ghost, "\uE8C8");
            copyNum.Location = new Point(numR.Right + Ui.S(4), numR.Y + (numR.Height - copyNum.Height) / 2);
            // Copies the trimmed raw number without the grouping spaces that PrettyNumber adds for
            // display.
            copyNum.Click += (s, e) => copy(Donate.AccountNumber.Trim(), L.T("số tài khoản"));
            Controls.Add(copyNum);
            y += Ui.S(46);

            capNote = y; y += Ui.S(20);
            Size os = Ui.Measure(Donate.TransferNote, Ui.BodyBold);
            noteR = new Rectangle(left, y, os.Width + Ui.S(6), Ui.S(26));
            var copyNote = new XButton("", BtnStyle.Ghost, "\uE8C8");
            copyNote.Location = new Point(noteR.Right + Ui.S(2), noteR.Y + (noteR.Height - copyNote.Height) / 2);
            copyNote.Click += (s, e) => copy(Donate.TransferNote, L.T("nội dung chuyển khoản"));
            Controls.Add(copyNote);

            var copyRow = new XButton(L.T("Sao chép số tài khoản"), BtnStyle.Primary, "\uE8C8");
            // The action buttons sit on the bottom padding line, below the text rows laid out
            // above.
            copyRow.Location = new Point(left, Height - pad - copyRow.Height);
            copyRow.Click += (s, e) => copy(Donate.AccountNumber.Trim(), L.T("số tài khoản"));
            Controls.Add(copyRow);
            var saveQ = new XButton(L.T("Lưu ảnh mã QR"), BtnStyle.Secondary, "\uEB9F");
            saveQ.Location = new Point(copyRow.Right + Ui.S(10), copyRow.Top);
            saveQ.Click += (s, e) => saveQr();
            // Saving is disabled when there is no QR image, matching the placeholder shown in
            // QrBox.
            saveQ.Enabled = Donate.Qr != null;
            Controls.Add(saveQ);

            // Nền các ô con theo màu vé.
            foreach (Control c in Controls) c.BackColor = Theme.P.Card;
        }

        /// <summary>
        /// Groups a ten-character value as 4-3-3, so "0123456789" becomes "0123 456 789". Any other
        /// length is returned trimmed as it is, and null becomes empty.
        /// </summary>
        private static string PrettyNumber(string n)
        {
            n = (n ?? "").Trim();
            if (n.Length != 10) return n;
            return n.Substring(0, 4) + " " + n.Substring(4, 3) + " " + n.Substring(7);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            var c = Theme.P;
            var r = new Rectangle(0, 0, Width, Height);
            Draw.Box(g, r, Ui.S(12), c.Card, c.Border, 1);
            using (var pen = new Pen(c.Border, Math.Max(1f, Ui.S(1.4f))))
            {
                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                // Dashed divider between the QR column and the details, inset 18 pixels from top
                // and bottom.
                g.DrawLine(pen, divX, Ui.S(18), divX, Height - Ui.S(18));
            }
            // Răng cưa bằng vòng tròn — viền cùng màu nền trang nên khớp viền vé.
            int R = Ui.S(11);
            var save = g.Clip;
            // Clipped to the ticket's rounded outline so only the inner halves of the notch
            // circles are drawn.
            using (var clip = Draw.Round(new RectangleF(0, 0, Width, Height), Ui.S(12))) g.SetClip(clip);
            using (var b = new SolidBrush(BackColor))
            using (var pen = new Pen(c.Border, 1f))
            {
                // One notch centred on the divider at each edge, y = 0 and y = Height. Each is
                // filled with BackColor to look cut out, then outlined to continue the border.
                foreach (int y in new[] { 0, Height })
                {
                    var rr = new Rectangle(divX - R, y - R, R * 2, R * 2);
                    g.FillEllipse(b, rr);
                    g.DrawEllipse(pen, rr);
                }
            }
            g.Clip = save;

            // Placed just under the QR box (26 + 212 + 8) and centred across the left column.
            Draw.Text(g, L.T("Quét bằng app ngân hàng, MoMo, ZaloPay"), Ui.Small,
                new Rectangle(0, Ui.S(26) + Ui.S(212) + Ui.S(8), divX, Ui.S(22)), c.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);

            Draw.TextLeft(g, L.T("CHỦ TÀI KHOẢN"), Ui.SmallBold, new Rectangle(nameR.X, capName, nameR.Width, Ui.S(18)), c.Muted);
            Draw.TextLeft(g, Donate.AccountName, nameFont, nameR, c.Text);
            Draw.TextLeft(g, L.T(Donate.BankName), Ui.Body, bankR, c.SubText);
            Draw.TextLeft(g, L.T("SỐ TÀI KHOẢN"), Ui.SmallBold, new Rectangle(nameR.X, capNum, nameR.Width, Ui.S(18)), c.Muted);
            Draw.TextLeft(g, PrettyNumber(Donate.AccountNumber), numFont, numR, c.Accent);
            Draw.TextLeft(g, L.T("NỘI DUNG CHUYỂN KHOẢN (TUỲ CHỌN)"), Ui.SmallBold, new Rectangle(nameR.X, capNote, nameR.Width, Ui.S(18)), c.Muted);
            Draw.TextLeft(g, Donate.TransferNote, Ui.BodyBold, noteR, c.Text);
        }
    }

    /// <summary>Tiêu đề có hình tròn trước — khối "Giới thiệu" / "Góp ý" trong Ủng hộ.</summary>
    internal class IconTitle : XControl
    {
        private readonly string glyph, title, sub;
        private readonly Color bg, fg;
        private readonly int textW;

        public IconTitle(string glyph, string title, string sub, Color bg, Color fg, int width)
        {
            this.glyph = glyph; this.title = title; this.sub = sub; this.bg = bg; this.fg = fg;
            Cursor = Cursors.Default;
            Width = width;
            // Leaves 60 on the left for the 44-wide circle plus the 16-pixel gap before the text.
            textW = width - Ui.S(60);
            // Title row of 26, plus the wrapped subtitle and 2 when there is one; the floor of 46
            // keeps the 44-pixel circle from being cut off.
            int h = Ui.S(26) + (string.IsNullOrEmpty(sub) ? 0 : Ui.MeasureHeight(sub, Ui.Small, textW) + Ui.S(2));
            Height = Math.Max(Ui.S(46), h);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            int d = Ui.S(44);
            var r = new Rectangle(0, 0, d, d);
            using (var b = new SolidBrush(bg)) g.FillEllipse(b, r);
            // The coffee glyph is drawn larger than other glyphs.
            Draw.Icon(g, glyph, r, fg, glyph == "☕" ? 15f : 13f);
            int x = d + Ui.S(16);
            Draw.TextLeft(g, title, Ui.CardTitle, new Rectangle(x, 0, textW, Ui.S(24)), Theme.P.Text);
            if (!string.IsNullOrEmpty(sub))
                Draw.Text(g, sub, Ui.Small, new Rectangle(x, Ui.S(26), textW, Height - Ui.S(26)), Theme.P.Muted, TextFormatFlags.WordBreak);
        }
    }
}
