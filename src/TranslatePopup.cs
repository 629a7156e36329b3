/*
 * Shows a borderless, topmost translation card that appears without taking focus, can be moved by
 * dragging its header, original text or any blank area, and can be resized from any edge. Its
 * position, size and font size are kept in App.Cfg. The constructor calls Build once to create
 * every control and record the layout anchors (headerY, origTop, transTop, baseHeight, minTrans).
 * After that, Relayout repositions everything from the current ClientSize on every resize. Picking
 * another target language translates in the background and shows a fresh card at the same spot.
 * OpenReply adds a reply area whose debounced typing feeds Preview, and Send reuses that preview
 * before pasting or copying.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Fenlator
{
    /// <summary>
    /// Gợi ý dịch: hộp mờ ngay cạnh chữ vừa bôi đen.
    /// Vẫn gõ được trong Notepad/Word/... vì hộp hiện lên không đánh cắp focus.
    /// Khi đang gõ tin nhắn, hiện thêm khung "Trả lời" để nhập câu trả lời rồi gửi đi.
    /// </summary>
    internal class TranslatePopup : Form
    {
        /// <summary>
        /// Point-size bounds for the translation font: ZoomFont clamps each step into this range,
        /// and Build applies a saved size only when it is at least FontMin.
        /// </summary>
        public const float FontMin = 9, FontMax = 30;  // phạm vi Ctrl+lăn / Ctrl+ = - 0
        /// <summary>
        /// Message numbers for the Win32 calls below: one starts a non-client mouse press, the
        /// other is the hit-test query answered in WndProc.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1, WM_NCHITTEST = 0x84;
        /// <summary>
        /// HTCLIENT is what the base window procedure reports for the client area, HTCAPTION makes
        /// a press behave like a title-bar drag, and HTBOTTOMRIGHT starts a corner resize.
        /// </summary>
        private const int HTCLIENT = 1, HTCAPTION = 2, HTBOTTOMRIGHT = 17;
        /// <summary>
        /// ReleaseCapture followed by SendMessage with WM_NCLBUTTONDOWN hands a left press on a
        /// child control over to Windows, which then runs its own move or resize loop as if the
        /// frame had been pressed.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        /// <summary>
        /// The card ShowNear showed last. A newer card takes its screen position and closes it, and
        /// OnFormClosed resets it to null only while it still points at the closing card.
        /// </summary>
        public static TranslatePopup Current;

        /// <summary>
        /// The result shown here is never replaced; a new target language produces a whole new card
        /// instead.
        /// </summary>
        private readonly TranslateResult res;
        /// <summary>
        /// Window handle passed to App.PasteInto by DoReplace and Send, and handed on to the
        /// replacement card in ChangeTarget.
        /// </summary>
        private readonly IntPtr chat;
        /// <summary>
        /// When true, no reply button is built and replaceText is forced to null, so neither reply
        /// nor replace is offered.
        /// </summary>
        private readonly bool viewOnly;
        /// <summary>
        /// Card width: it starts at the scaled default and Build widens it to fit both rows or a
        /// saved width.
        /// </summary>
        private int W;
        private readonly int pad;
        /// <summary>
        /// Text DoReplace pastes over the selection; null means no replace button and HasReplace is
        /// false.
        /// </summary>
        private readonly string replaceText;

        // điều khiển
        private int baseHeight;          // chiều cao khi chưa mở "Trả lời"
        /// <summary>
        /// Reply-area controls stay null until OpenReply builds them, which is why their users
        /// check replyBox or sendBtn first.
        /// </summary>
        private XButton replyBtn;
        private XTextBox replyBox;
        private Label previewLbl;
        private XButton sendBtn, copyReplyBtn;
        private bool replyOpen;
        /// <summary>
        /// Kept as fields so Relayout can move them. Relayout returns early while transBox, copyBtn
        /// or sizeGrip is still null.
        /// </summary>
        private TextBox transBox;
        private XButton closeBtn, copyBtn, speakBtn, replaceBtn;
        private GlyphLabel gripLbl;
        private Label origLbl, noteLbl, replyHint;
        private DividerLine replyLine;
        private ResizeGrip sizeGrip;
        /// <summary>
        /// Y of the header row recorded by Build; Relayout reuses it to place the close button.
        /// </summary>
        private int headerY;
        /// <summary>
        /// origTop is where the original text starts; transTop is used as the translation top only
        /// when there is no original label.
        /// </summary>
        private int origTop, transTop;         // vùng văn bản (trên bố cục gốc)
        /// <summary>
        /// The smaller of the first translation height and 40 scaled pixels. Relayout never shrinks
        /// the translation box below it, and MinimumSize is derived from it.
        /// </summary>
        private int minTrans;                  // chiều cao phần dịch nhỏ nhất
        /// <summary>
        /// Size captured when the user's move or resize loop starts, so OnResizeEnd can tell a real
        /// resize from a plain move.
        /// </summary>
        private Size sizeAtBegin;

        /// <summary>Chữ đang được dịch — xem lại ở tab Lịch sử.</summary>
        public string SelectedText;

        /// <summary>
        /// Codes parallel to the dropdown rows: index 0 is the empty code meaning automatic,
        /// followed by every language except the source, in Langs.All order.
        /// </summary>
        private System.Collections.Generic.List<string> targetCodes;
        private XDropdown targetBox;
        /// <summary>
        /// previewFor is the reply text the last successful preview was made for, and previewText
        /// is its translation. Send reuses them only when the current trimmed text matches exactly.
        /// </summary>
        private string previewFor, previewText;
        /// <summary>
        /// Raised for each preview started and again by Send. A preview result is shown only if its
        /// number is still the latest, so an older, slower request cannot overwrite a newer one.
        /// </summary>
        private int previewSeq;
        /// <summary>
        /// When set, picking a concrete language also stores it as App.Cfg.ReadLanguage; the flag
        /// is copied to the replacement card.
        /// </summary>
        public bool RememberTarget;
        /// <summary>
        /// Blocks overlapping ChangeTarget requests; exposed as Busy.
        /// </summary>
        private bool translating;
        /// <summary>
        /// Delay timer for reply previews: every edit restarts it, and 700 ms after the last edit
        /// it stops itself and calls Preview.
        /// </summary>
        private readonly System.Windows.Forms.Timer debounce = new System.Windows.Forms.Timer();

        /// <summary>
        /// Code of the selected dropdown row; a negative SelectedIndex counts as row 0, which is
        /// the empty automatic code. Null while the dropdown is not built.
        /// </summary>
        public string QcTargetCode =>
            targetBox != null && targetCodes != null ? targetCodes[Math.Max(0, targetBox.SelectedIndex)] : null;

        /// <summary>
        /// Overload without replace text, so this card never shows the replace button.
        /// </summary>
        public TranslatePopup(TranslateResult r, IntPtr chatHwnd, bool viewOnly)
            : this(r, chatHwnd, viewOnly, null) { }
        /// <summary>
        /// Fields are assigned before Build because Build reads res, viewOnly, replaceText and W.
        /// The timer handler is attached afterwards; it only fires after OpenReply has created the
        /// reply box.
        /// </summary>
        public TranslatePopup(TranslateResult r, IntPtr chatHwnd, bool viewOnly, string replaceText)
        {
            res = r;
            // A view-only card never keeps replace text.
            this.replaceText = viewOnly ? null : replaceText;
            chat = chatHwnd;
            this.viewOnly = viewOnly;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            KeyPreview = true;
            MaximizeBox = false; MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.P.Card;
            Font = Ui.Body; Text = "Fenlator";
            W = Ui.S(430); pad = Ui.S(18);
            Build();
            debounce.Interval = 700;
            debounce.Tick += (s, e) => { debounce.Stop(); Preview(); };
        }

        // kéo bằng tay để thả đúng chỗ bạn muốn, không về lại vị trí cũ. Giữ nguyên kích thước.
        // Các mép/góc của hộp dịch: khi đưa chuột tới là đổi hình mũi tên, kéo là đổi kích thước luôn.
        protected override void WndProc(ref Message m)
        {
            // The base procedure runs first so its default hit-test answer is available; only
            // points it reports as client area are reinterpreted.
            base.WndProc(ref m);
            if (m.Msg == WM_NCHITTEST && m.Result.ToInt32() == HTCLIENT)
            {
                long lp = m.LParam.ToInt64();
                // LParam holds screen coordinates in its low and high 16 bits. The casts to short
                // keep negative values, for example on monitors left of or above the primary one:
                // a high word of 0xFFF6 gives y = -10.
                var pt = PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                int edge = EdgeHit(pt);
                // A point near an edge becomes a resize code; anything else in the client area
                // becomes HTCAPTION, so pressing on an empty part of the card drags it.
                m.Result = (IntPtr)(edge != 0 ? edge : HTCAPTION);
            }
        }
        /// <summary>
        /// Corner codes are checked before side codes, so a point inside the margin of two edges
        /// resizes diagonally. Example with Ui.S(8) = 8 and a 430 x 300 client: (3, 3) is top and
        /// left, giving 13; (200, 295) is only bottom, giving 15; (200, 150) gives 0.
        /// </summary>
        public int EdgeHit(Point p)        // điểm nằm sát mép: trả HTLEFT/HTRIGHT/... hoặc 0
        {
            int m = Ui.S(8);
            var s = ClientSize; int w = s.Width, h = s.Height;
            bool l = p.X < m, r = p.X >= w - m, t = p.Y < m, b = p.Y >= h - m;
            if (t && l) return 13; if (t && r) return 14; if (b && l) return 16; if (b && r) return HTBOTTOMRIGHT;
            if (l) return 10; if (r) return 11; if (t) return 12; if (b) return 15;
            return 0;
        }
        /// <summary>
        /// This also fires when a plain move starts, which is why only the size is recorded.
        /// </summary>
        protected override void OnResizeBegin(EventArgs e) { base.OnResizeBegin(e); sizeAtBegin = Size; }
        /// <summary>
        /// Every size change, whether from the user, OpenReply or ZoomFont, re-anchors the controls
        /// to the new client area.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); Invalidate(); }
        /// <summary>
        /// Lets a left press on the given control drag the whole card, since the control would
        /// otherwise take the press itself.
        /// </summary>
        private void MakeDragHandle(Control c)
        {
            c.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
            };
        }
        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            RememberPosition();
            // The loop also ends after a plain move, so the position is saved every time but the
            // size only when it actually changed.
            if (Size != sizeAtBegin && transBox != null) RememberSize();
        }
        /// <summary>
        /// Build reads these back on the next card: the width sets W and the height caps the
        /// translation area.
        /// </summary>
        public void RememberSize()
        {
            App.Cfg.PopupW = ClientSize.Width;
            App.Cfg.PopupTransH = transBox.Height;
            App.SaveSoon();
        }
        public void RememberPosition()
        {
            App.Cfg.PopupX = Left; App.Cfg.PopupY = Top;
            App.SaveSoon();
        }

        /// <summary>Chữ của mình (sẽ gửi đi) hoặc chữ vừa được sửa chính tả.</summary>
        public bool Outgoing => res.Fix || App.IsMine(res, res.Partner);

        /// <summary>
        /// Falls back to the configured language for the partner, or to the first enabled pair,
        /// when the result leaves the code empty.
        /// </summary>
        private string Mine => res.Mine != "" ? res.Mine : App.Cfg.MineFor(res.Partner);
        private string PartnerCode => res.Partner != "" ? res.Partner : App.Cfg.FirstEnabledPair().Partner;
        /// <summary>Dịch chữ đang bôi đen sang ngôn ngữ hội thoại nào (đồ tra cứu thì để về ngôn ngữ của nó).</summary>
        private string ReplyTarget =>
            (res.Source != "" && !Langs.Same(res.Source, Mine) && Langs.Get(res.Source) != null)
                ? Langs.Norm(res.Source) : PartnerCode;

        /// <summary>
        /// The card is shown without activation, so the window the user is typing in keeps focus;
        /// only OpenReply activates it.
        /// </summary>
        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get { var p = base.CreateParams; p.ClassStyle |= 0x00020000; p.ExStyle |= 0x00000080; return p; }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Rounded corners need the real window handle, so they are applied once it exists.
            Theme.RoundCorners(Handle);
        }

        /// <summary>
        /// A multiline TextBox needs CRLF for line breaks. Collapsing existing CRLF pairs to LF
        /// first keeps them from turning into CR CR LF; null becomes an empty string.
        /// </summary>
        private static string WinNewlines(string s) =>
            s == null ? "" : s.Replace("\r\n", "\n").Replace("\n", "\r\n");
        public bool HasReplace => replaceText != null;

        /// <summary>
        /// Lays out top to bottom with a running y: header row, optional original text, translation
        /// box, optional mismatch note, then the button row. The final y becomes the client height.
        /// Width is settled first because every row uses innerW.
        /// </summary>
        private void Build()
        {
            var P = Theme.P;

            // ---- nút ở dưới ----
            var copyBtn = new XButton(L.T("Sao chép"), BtnStyle.Secondary, "\uE8C8");
            var speakBtn = new XButton(L.T("Đọc to"), BtnStyle.Secondary, "\uE767");
            XButton replaceBtn = null;
            if (replaceText != null)
                replaceBtn = new XButton(L.T("Thay chữ"), Outgoing ? BtnStyle.Primary : BtnStyle.Secondary, "\uE8AB");
            // The reply button exists only for the other party's text on a card that is not
            // view-only. replyBtn stays null otherwise, and Relayout and OpenReply test for that.
            if (!viewOnly && !Outgoing)
                replyBtn = new XButton(L.T("Trả lời"), BtnStyle.Primary, "\uE8CA");

            // Width the bottom row needs. Example at scale 1 with copy 100, speak 90, replace 110
            // and no reply: 36 + 100 + 8 + 90 + 16 + 110 + 8 = 368.
            int bottomW = pad * 2 + copyBtn.Width + Ui.S(8) + speakBtn.Width + Ui.S(16)
                        + (replaceBtn != null ? replaceBtn.Width + Ui.S(8) : 0)
                        + (replyBtn != null ? replyBtn.Width : 0);

            // A spelling fix shows only the source code with a check mark; a translation shows
            // source arrow target.
            string arrow = res.Fix ? Langs.Upper(res.Source) + " ✓" : Langs.Upper(res.Source) + " → " + Langs.Upper(res.Target);
            string direction = res.Fix ? Langs.Name(res.Source) + L.T(" · đã sửa chính tả & ngữ pháp")
                                       : Langs.Name(res.Source) + (res.Image ? L.T(" (từ ảnh)") : "") + "  →";
            var dirBox = new BadgeLabel(arrow, direction, Outgoing);

            // chọn ngôn ngữ để dịch lại ngay trên hộp dịch — đã chọn xong là tự dịch lại luôn
            var targetBox = new XDropdown { Visible = !res.Fix, Font = Ui.Body, Size = new Size(Ui.S(172), Ui.S(30)) };
            var codes = new System.Collections.Generic.List<string> { "" }; // dòng đầu là "Tự động"
            // The language the automatic row stands for. With AutoInto, text in the partner's
            // language goes into the user's language and any other text goes into the partner's;
            // otherwise App.AutoTarget decides. The label shows the actual target when the result
            // was not forced.
            string auto = res.AutoInto ? (Langs.Same(res.Source, PartnerCode) ? Mine : PartnerCode)
                                       : App.AutoTarget(res.Source, Mine, PartnerCode);
            targetBox.Items.Add(L.F("Tự động ({0})", Langs.ShortName(res.Forced == "" ? res.Target : auto)));
            // The source language is left out, so dropdown row i and codes[i] always refer to the
            // same language.
            foreach (var lg in Langs.All)
                if (!Langs.Same(lg.Code, res.Source)) { codes.Add(lg.Code); targetBox.Items.Add(Langs.Name(lg.Code)); }
            int idx = codes.IndexOf(res.Forced ?? "");
            // Preselects the forced language, or row 0 when nothing was forced or the code is not
            // listed. Retranslation is wired only to ItemPicked, on the next line.
            targetBox.SetSilently(idx < 0 ? 0 : idx);
            this.targetCodes = codes; this.targetBox = targetBox;
            targetBox.ItemPicked += idx2 => ChangeTarget(codes[Math.Max(0, idx2)]);

            // Width the header needs: the badge, the dropdown unless this is a fix, the grip and
            // the close button.
            int naturalW = pad * 2 + dirBox.Width + Ui.S(6) + (res.Fix ? 0 : targetBox.Width) + Ui.S(8) + Ui.S(30) + Ui.S(26);
            int needW = Math.Max(bottomW, naturalW);
            W = Math.Max(W, needW);
            // A saved width replaces the default but is kept between needW and the working-area
            // width under the cursor minus 40. Example at scale 1: saved 900, area 800 wide, needW
            // 368 gives W = max(368, min(900, 760)) = 760.
            if (App.Cfg.PopupW > 0)
            {
                var wa0 = Screen.FromPoint(Cursor.Position).WorkingArea;
                W = Math.Max(needW, Math.Min(App.Cfg.PopupW, wa0.Width - Ui.S(40)));
            }
            int innerW = W - pad * 2;
            int y = pad - Ui.S(2);

            // ---- hàng trên: đầu mũi tên + nút đóng ----
            headerY = y;
            dirBox.Location = new Point(pad, y + Ui.S(2));
            dirBox.Cursor = Cursors.SizeAll;
            MakeDragHandle(dirBox);
            Controls.Add(dirBox);
            targetBox.Location = new Point(dirBox.Right + Ui.S(6), dirBox.Top + (dirBox.Height - targetBox.Height) / 2);
            if (!res.Fix) Controls.Add(targetBox);

            var close = new XButton("", BtnStyle.Ghost, "\uE711");
            closeBtn = close;
            // The close button sits 8 scaled pixels into the right padding; Relayout uses the same
            // formula.
            close.Location = new Point(W - pad - close.Width + Ui.S(8), y - Ui.S(2));
            close.Click += (s, e) => Close();
            Controls.Add(close);

            // đường kéo di chuyển: một hàng chấm ngang nhẹ nhàng nằm cạnh nút đóng
            var grip = new GlyphLabel("\uE76F", P.Muted, 11);
            gripLbl = grip;
            grip.Size = new Size(Ui.S(30), close.Height);
            grip.Location = new Point(close.Left - grip.Width, close.Top);
            grip.Cursor = Cursors.SizeAll;
            MakeDragHandle(grip);
            Controls.Add(grip);
            var tip = new ToolTip();
            tip.SetToolTip(grip, L.T("Kéo để di chuyển hộp dịch"));
            tip.SetToolTip(close, L.T("Đóng (Esc)"));

            y += Ui.S(38);
            origTop = y;

            // ---- văn bản gốc (kéo được để di chuyển hộp) ----
            if (!string.IsNullOrEmpty(res.Original))
            {
                var o = Ui.Lbl(res.Original, Ui.Body, P.Muted);
                origLbl = o;
                o.AutoSize = false; MakeDragHandle(o);   // phần dưới bị cắt bớt → rê lên đây cũng kéo được
                o.AutoEllipsis = true;
                // The original text is capped at 96 scaled pixels; anything longer is cut with an
                // ellipsis.
                int oh = Math.Min(Ui.MeasureHeight(res.Original, Ui.Body, innerW), Ui.S(96));
                o.SetBounds(pad, y, innerW, oh + Ui.S(2));
                Controls.Add(o);
                y += o.Height + Ui.S(8);
            }

            // ---- phần dịch — hộp chữ chỉ đọc, bôi đen và chép được ----
            var tb = new TextBox();
            transBox = tb;
            tb.Multiline = true; tb.ReadOnly = true; tb.BorderStyle = BorderStyle.None;
            tb.BackColor = P.Card; tb.ForeColor = P.Text;
            // A saved size is used only when it is at least FontMin. The value 0, which ZoomFont
            // saves for the default, falls back to Ui.Big.
            tb.Font = App.Cfg.PopupFont >= FontMin ? new Font(Ui.Big.FontFamily, App.Cfg.PopupFont) : Ui.Big;
            tb.Text = WinNewlines(res.Translation); tb.TabStop = false;
            transTop = y;
            // Height cap: a saved height clamped between 100 scaled pixels and the working-area
            // height minus 260, otherwise 240. Example at scale 1: saved 600 on a 700-high area
            // gives max(100, min(600, 440)) = 440.
            int maxTransH = App.Cfg.PopupTransH > 0
                ? Math.Max(Ui.S(100), Math.Min(App.Cfg.PopupTransH, Screen.FromPoint(Cursor.Position).WorkingArea.Height - Ui.S(260)))
                : Ui.S(240);
            // Natural text height is measured 6 pixels narrower than the box, plus 6, then capped;
            // longer text scrolls.
            int transH = Ui.MeasureHeight(tb.Text, tb.Font, innerW - Ui.S(6)) + Ui.S(6);
            if (transH > maxTransH) transH = maxTransH;
            // Ctrl + lăn chuột = phóng to / thu nhỏ chữ.
            tb.MouseWheel += (s, e) =>
            {
                if ((ModifierKeys & Keys.Control) == 0) return;
                ZoomFont(e.Delta > 0 ? 1 : -1);
                // Marking the wheel event handled stops the box from also scrolling.
                if (e is HandledMouseEventArgs hme) hme.Handled = true;
            };
            tb.SetBounds(pad, y, innerW, transH);
            Controls.Add(tb);
            y += transH + Ui.S(16);

            // ---- ghi chú nếu dịch sai ngôn ngữ ----
            if (res.LangMismatch)
            {
                // Names the language that was asked for: the forced one if any, otherwise the
                // target in the result.
                string want = res.Forced != "" ? res.Forced : res.Target;
                string msg = L.F("Gemini chưa dịch được sang {0}. Chọn lại ngôn ngữ ở trên để thử lần nữa.", Langs.Name(want));
                var lb = Ui.Lbl(msg, Ui.Small, P.Danger);
                noteLbl = lb;
                lb.AutoSize = false; lb.SetBounds(pad, y - Ui.S(8), innerW, Ui.MeasureHeight(msg, Ui.Small, innerW) + Ui.S(2));
                Controls.Add(lb);
                y += lb.Height + Ui.S(6);
            }

            // ---- nút hành động ở đáy (Relayout neo chúng vào mép dưới)
            this.copyBtn = copyBtn; this.speakBtn = speakBtn; this.replaceBtn = replaceBtn;
            // Placed at the running y for now; Relayout later anchors these buttons to the bottom
            // edge.
            copyBtn.Location = new Point(pad, y);
            copyBtn.Click += (s, e) => { Clip.SetText(res.Translation); App.Toast.Pop(L.T("Đã sao chép bản dịch"), ToastKind.Ok, 1200); };
            Controls.Add(copyBtn);
            speakBtn.Location = new Point(copyBtn.Right + Ui.S(8), y);
            speakBtn.Click += (s, e) =>
            {
                // Incoming text that has an original is read aloud in its source language;
                // otherwise the translation is read in the target language. A non-null return is
                // an error message, shown as a toast.
                bool onOriginal = !Outgoing && !string.IsNullOrEmpty(res.Original);
                string err = Speech.Speak(onOriginal ? res.Original : res.Translation, onOriginal ? res.Source : res.Target);
                if (err != null) App.Toast.Pop(err, ToastKind.Error, 4000);
            };
            Controls.Add(speakBtn);
            // The right side fills inward from the right edge: reply first, then replace to its
            // left.
            int rightX = W - pad;
            if (replyBtn != null)
            {
                replyBtn.Location = new Point(rightX - replyBtn.Width, y);
                replyBtn.Click += (s, e) => OpenReply();
                Controls.Add(replyBtn);
                rightX = replyBtn.Left - Ui.S(8);
            }
            if (replaceBtn != null)
            {
                replaceBtn.Location = new Point(rightX - replaceBtn.Width, y);
                replaceBtn.Click += (s, e) => DoReplace();
                Controls.Add(replaceBtn);
            }
            y += copyBtn.Height + pad;
            // Card height without the reply area; OpenReply starts the reply area just above it.
            baseHeight = y;

            // núm kéo để đổi kích thước ở góc dưới phải
            sizeGrip = new ResizeGrip();
            // Hands the press to Windows as a bottom-right frame press, so the system resize loop
            // runs and OnResizeBegin and OnResizeEnd fire.
            sizeGrip.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTBOTTOMRIGHT, IntPtr.Zero);
            };
            tip.SetToolTip(sizeGrip, L.T("Kéo để đổi kích thước hộp dịch · Ctrl + lăn chuột để phóng to, thu nhỏ chữ"));
            Controls.Add(sizeGrip);
            ClientSize = new Size(W, y);
            minTrans = Math.Min(transH, Ui.S(40));
            // Keeps everything except the translation box at its built height and lets the box
            // shrink to minTrans. Example at scale 1: transTop 80, transH 200, y 340 gives 80 + 40
            // + (340 - 280) = 180.
            MinimumSize = new Size(needW, transTop + minTrans + (y - (transTop + transH)));   // rút hết cỡ là vừa khít
            // Called explicitly because setting ClientSize raises a resize only when the size
            // actually changes.
            Relayout();
        }

        /// <summary>Sắp lại mọi phần theo kích thước hiện tại: neo nút ở mép dưới, văn bản lấy phần còn lại.</summary>
        private void Relayout()
        {
            // Resize events can arrive while Build is still creating controls; nothing moves until
            // the three key controls exist.
            if (transBox == null || copyBtn == null || sizeGrip == null) return;
            int w = ClientSize.Width, h = ClientSize.Height;
            int innerW = w - pad * 2;

            // hàng trên: nút đóng (+ cục nắm chữ bên cạnh)
            closeBtn.Location = new Point(w - pad - closeBtn.Width + Ui.S(8), headerY - Ui.S(2));
            gripLbl.Location = new Point(closeBtn.Left - gripLbl.Width, closeBtn.Top);

            // đáy: trả lời / nút hành động / dòng ghi chú — xếp từ dưới lên
            int anchorB = h - pad;
            // Works upward from anchorB: the open reply area takes the bottom, then come the
            // buttons, then the note, and the text gets whatever remains.
            if (replyOpen && sendBtn != null)
            {
                int rowY = anchorB - sendBtn.Height;
                sendBtn.Location = new Point(w - pad - sendBtn.Width, rowY);
                copyReplyBtn.Location = new Point(sendBtn.Left - Ui.S(8) - copyReplyBtn.Width, rowY);
                // Stacked upward from the send row: the 44-pixel preview, the 68-pixel box, the
                // hint, then the divider 12 above the hint.
                previewLbl.SetBounds(pad, rowY - Ui.S(6) - Ui.S(44), innerW, Ui.S(44));
                replyBox.SetBounds(pad, previewLbl.Top - Ui.S(6) - Ui.S(68), innerW, Ui.S(68));
                replyHint.Location = new Point(pad, replyBox.Top - Ui.S(6) - replyHint.Height);
                int lineY2 = replyHint.Top - Ui.S(12);
                replyLine.SetBounds(pad, lineY2, innerW, 1);
                // Reproduces Build's spacing: there the divider sits 4 scaled pixels above
                // baseHeight and the buttons end pad above baseHeight.
                anchorB = lineY2 + Ui.S(4) - pad;
            }
            int btnY = anchorB - copyBtn.Height;                 // dưới cùng còn giữ được: quay về đúng bố cục gốc
            copyBtn.Location = new Point(pad, btnY);
            speakBtn.Location = new Point(copyBtn.Right + Ui.S(8), btnY);
            int rightX = w - pad;
            if (replyBtn != null) { replyBtn.Location = new Point(rightX - replyBtn.Width, btnY); rightX = replyBtn.Left - Ui.S(8); }
            if (replaceBtn != null) replaceBtn.Location = new Point(rightX - replaceBtn.Width, btnY);

            // Same 16-pixel gap between text and buttons that Build left.
            int textBottom = btnY - Ui.S(16);
            if (noteLbl != null)
            {
                int nh = Ui.MeasureHeight(noteLbl.Text, Ui.Small, innerW) + Ui.S(2);
                noteLbl.SetBounds(pad, btnY - Ui.S(14) - nh, innerW, nh);
                textBottom = noteLbl.Top - Ui.S(8);
            }
            int transTopNow = transTop;
            if (origLbl != null)
            {
                int oh = Math.Min(Ui.MeasureHeight(res.Original, Ui.Body, innerW), Ui.S(96));
                // The original label shrinks before the translation box, so the box keeps at least
                // minTrans, but the label never drops below 18 scaled pixels.
                oh = Math.Max(Ui.S(18), Math.Min(oh, textBottom - minTrans - Ui.S(8) - origTop - Ui.S(2)));
                origLbl.SetBounds(pad, origTop, innerW, oh + Ui.S(2));
                transTopNow = origLbl.Bottom + Ui.S(8);
            }
            transBox.SetBounds(pad, transTopNow, innerW, Math.Max(minTrans, textBottom - transTopNow));
            UpdateTransScroll();

            sizeGrip.Location = new Point(w - sizeGrip.Width - Ui.S(2), h - sizeGrip.Height - Ui.S(2));
            // Brought to the front so the corner grip stays above the controls next to it.
            sizeGrip.BringToFront();
        }

        // Mỗi lần đổi kích thước thì đo lại bản dịch, chỉ hiện thanh cuộn dọc khi chữ dài hơn khung.
        private void UpdateTransScroll()
        {
            bool vbar = transBox.ScrollBars == ScrollBars.Vertical;
            // Measures at the width that actually holds text, subtracting the scrollbar when one
            // is showing.
            int w = transBox.Width - Ui.S(6) - (vbar ? SystemInformation.VerticalScrollBarWidth : 0);
            int need = Ui.MeasureHeight(transBox.Text, transBox.Font, Math.Max(Ui.S(40), w)) + Ui.S(6);
            var want = need > transBox.Height ? ScrollBars.Vertical : ScrollBars.None;
            // Assigned only on a change.
            if (transBox.ScrollBars != want) transBox.ScrollBars = want;
        }

        /// <summary>Cỡ chữ bản dịch: Ctrl + lăn chuột để chỉnh, Ctrl+0 là về mặc định. 0 = quay về mặc định, còn lại là đổi bằng mức nấc.</summary>
        public void ZoomFont(int dir)
        {
            // dir 1 or -1 steps 1.5 points within FontMin to FontMax, and 0 returns to Ui.Big.
            // Example: 12 pt zoomed in twice gives 13.5, then 15; at 29.5 one step gives 30, and
            // the next step is ignored because the size no longer changes.
            if (transBox == null) return;
            float cur = transBox.Font.SizeInPoints;
            float target = dir == 0 ? Ui.Big.SizeInPoints : Math.Max(FontMin, Math.Min(FontMax, cur + dir * 1.5f));
            if (Math.Abs(target - cur) < 0.05f) return;
            Font old = transBox.Font;
            transBox.Font = dir == 0 ? Ui.Big : new Font(Ui.Big.FontFamily, target);
            // The replaced size's own font is released; the shared Ui.Big is kept.
            if (old != Ui.Big) old.Dispose();
            // Saves 0 for the default so Build falls back to Ui.Big next time.
            App.Cfg.PopupFont = dir == 0 ? 0 : target;
            App.SaveSoon();
            int need = Ui.MeasureHeight(transBox.Text, transBox.Font, transBox.Width - Ui.S(6)) + Ui.S(6);
            int delta = need - transBox.Height;   // to hơn → giãn chiều cao cho khớp; nhỏ hơn thì giữ vùng cũ, bắt đầu cuộn được
            var wa = Screen.FromPoint(Location).WorkingArea;
            if (delta > 0)
                Height = Math.Max(Height, Math.Min(Height + delta, wa.Bottom - Ui.S(8) - Top));
            Relayout();
        }
        /// <summary>
        /// Read-only views for callers; zero or empty until Build has created the controls.
        /// </summary>
        public float TransFontSize => transBox != null ? transBox.Font.SizeInPoints : 0;
        public Rectangle TransBounds => transBox != null ? transBox.Bounds : Rectangle.Empty;
        public Rectangle CopyBounds => copyBtn != null ? copyBtn.Bounds : Rectangle.Empty;

        /// <summary>Mở khung nhập câu trả lời (làm hộp cao thêm ở phía dưới).</summary>
        public void OpenReply()
        {
            // A second call only refocuses the existing box.
            if (replyOpen) { replyBox?.Box.Focus(); return; }
            var P = Theme.P;
            // Uses the current width, which may differ from Build's W after a resize.
            int W = ClientSize.Width;
            int innerW = W - pad * 2;
            // Starts at the spot where Relayout also puts the divider, 4 scaled pixels above
            // baseHeight.
            int yy = baseHeight - Ui.S(4);

            var sep = new DividerLine();
            sep.SetBounds(pad, yy, innerW, 1); Controls.Add(sep); replyLine = sep;
            yy += Ui.S(12);

            var hint = Ui.Lbl(L.F("Trả lời bằng {0} → gửi đi bằng {1}", Langs.Name(Mine), Langs.Name(ReplyTarget)), Ui.Small, P.Muted);
            hint.Location = new Point(pad, yy);
            Controls.Add(hint);
            replyHint = hint;
            yy += hint.Height + Ui.S(6);

            replyBox = new XTextBox(true);
            replyBox.SetBounds(pad, yy, innerW, Ui.S(68));
            // The language name is lower-cased only for the Vietnamese interface.
            replyBox.Placeholder = L.F("Nhập câu trả lời bằng {0}…", L.Ui == "vi" ? Langs.Name(Mine).ToLowerInvariant() : Langs.Name(Mine));
            // Each edit clears the cached preview so Send cannot reuse a translation of older
            // text, shows an ellipsis while waiting, and restarts the 700 ms timer.
            replyBox.Changed += (s, e) => { debounce.Stop(); previewFor = null; previewText = null;
                previewLbl.Text = replyBox.Text.Trim() == "" ? "" : "…"; debounce.Start(); };
            replyBox.Box.KeyDown += (s, e) =>
            {
                // Enter translates and pastes; Shift+Enter is left to the box.
                if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; Send(true); }
            };
            Controls.Add(replyBox);
            yy += replyBox.Height + Ui.S(6);

            previewLbl = Ui.Lbl("", Ui.Body, P.SubText);
            previewLbl.AutoSize = false; previewLbl.AutoEllipsis = true;
            previewLbl.SetBounds(pad, yy, innerW, Ui.S(44));
            Controls.Add(previewLbl);
            yy += previewLbl.Height + Ui.S(6);

            sendBtn = new XButton(L.T("Dịch & dán vào ô chat"), BtnStyle.Primary, "\uE724");
            sendBtn.Location = new Point(ClientSize.Width - pad - sendBtn.Width, yy);
            sendBtn.Click += (s, e) => Send(true);
            Controls.Add(sendBtn);

            copyReplyBtn = new XButton(L.T("Dịch & sao chép"), BtnStyle.Secondary, "\uE8C8");
            copyReplyBtn.Location = new Point(sendBtn.Left - Ui.S(8) - copyReplyBtn.Width, yy);
            copyReplyBtn.Click += (s, e) => Send(false);
            Controls.Add(copyReplyBtn);

            if (replyBtn != null) replyBtn.Visible = false;

            yy += sendBtn.Height + pad;
            // add is the height of the reply area. The card grows by it but not past the
            // working-area height minus 16, while MinimumSize grows by the full amount.
            int add = yy - baseHeight;
            replyOpen = true;
            int minH = MinimumSize.Height + add;
            var wa = Screen.FromPoint(Location).WorkingArea;
            int h = Math.Max(minH, Math.Min(ClientSize.Height + add, wa.Height - Ui.S(16)));
            ClientSize = new Size(ClientSize.Width, h);
            MinimumSize = new Size(MinimumSize.Width, minH);
            Relayout();      // phần phía trên (nguồn, tiêu đề) cũng phải theo lớn ra
            // Moves the card up if its new bottom falls below the working area.
            KeepOnScreen();
            Activate();      // đưa con trỏ vào ô trả lời
            replyBox.Box.Focus();
        }

        /// <summary>Đưa thẳng câu trả lời vào ô nhập và tự dịch luôn.</summary>
        public void SetReplyText(string s)
        {
            // Has no effect before OpenReply has built the box.
            if (replyBox != null) replyBox.Text = s;
        }

        /// <summary>
        /// async void: runs on the UI thread up to the await, translates on a pool thread, then
        /// resumes on the UI thread. This card is not updated with the result. A new card is shown
        /// at its location, and ShowNear closes whichever card is Current.
        /// </summary>
        private async void ChangeTarget(string code)
        {
            // The preference is saved even when the retranslation below is skipped.
            if (RememberTarget && code != "") { App.Cfg.ReadLanguage = code; App.SaveSoon(); }
            string orig = res.Original;
            // Without original text there is nothing to retranslate; a pick during a running
            // request is ignored.
            if (string.IsNullOrWhiteSpace(orig) || transBox == null || translating) return;

            translating = true;
            if (targetBox != null) targetBox.Enabled = false;
            transBox.ForeColor = Theme.P.Muted;
            transBox.Text = code != "" ? L.F("Đang dịch lại sang {0}…", Langs.Name(code)) : L.T("Đang dịch lại (tự động)…");

            string partner = PartnerCode, mine = Mine;
            bool into = res.AutoInto;
            // An empty code means automatic and is passed as null.
            var req = App.MakeRequest(mine, partner, code == "" ? null : code, true, orig, null, into);
            TranslateResult r;
            try { r = await System.Threading.Tasks.Task.Run(() => Gemini.Translate(req)); }
            catch (Exception ex)
            {
                translating = false;
                // On failure the error replaces the translation text and the dropdown is enabled
                // again for another try.
                if (!IsDisposed) { transBox.ForeColor = Theme.P.Danger; transBox.Text = L.T("Lỗi: ") + ex.Message + "\r\n"
                    + L.T("Chọn lại ngôn ngữ để thử lần nữa."); if (targetBox != null) targetBox.Enabled = true; }
                return;
            }
            translating = false;
            // If the card was closed while waiting, the result is dropped and never added to
            // history.
            if (IsDisposed) return;

            App.FixDirection(r, mine, partner, code == "" ? null : code, into);
            r.Image = res.Image;
            App.AddHistory(r);
            // Replace text for the new card is rebuilt from the new translation, keeping the
            // selection's outer whitespace; a card without replace text stays without it.
            string newSelText = replaceText == null ? null : App.KeepOuterWhitespace(SelectedText ?? orig, r.Translation);
            // hộp mới hiện đúng chỗ hộp này rồi thay thế nó
            var fresh = new TranslatePopup(r, chat, viewOnly, newSelText) { SelectedText = SelectedText, RememberTarget = RememberTarget };
            fresh.ShowNear(Location);
        }
        public void QcChangeTarget(string code) => ChangeTarget(code);
        /// <summary>
        /// Drives the dropdown's own Pick; codes not in the list are ignored.
        /// </summary>
        public void QcPick(string code)
        {
            if (targetBox != null && targetCodes != null && targetCodes.IndexOf(code) >= 0)
                targetBox.Pick(targetCodes.IndexOf(code));
        }
        public bool Busy => translating;
        public TranslateResult Result => res;

        private async void Preview()
        {
            if (replyBox == null || IsDisposed) return;
            string text = replyBox.Text.Trim();
            if (text == "") { previewLbl.Text = ""; return; }
            // This number is checked after the await so only the newest request updates the label.
            int seq = ++previewSeq;
            previewLbl.Text = L.T("Đang dịch…");
            var req = ReplyRequest(text);
            try
            {
                var r = await System.Threading.Tasks.Task.Run(() => Gemini.Translate(req));
                if (IsDisposed || seq != previewSeq) return;
                previewFor = text; previewText = r.Translation;
                previewLbl.Text = "→ " + r.Translation;
            }
            catch (Exception ex) { if (!IsDisposed && seq == previewSeq) previewLbl.Text = L.T("Lỗi: ") + ex.Message; }
        }

        /// <summary>Thay chữ đang bôi đen trong ô chat bằng bản dịch.</summary>
        private void DoReplace()
        {
            // The handle and text are read before Close; the paste runs after the card has closed.
            if (replaceText == null) return;
            string repl = replaceText; IntPtr h = chat;
            Close();
            App.PasteInto(h, repl, L.T("Đã thay bằng bản dịch (Ctrl+Z để lấy lại câu cũ)"));
        }
        public void QcReplace() => DoReplace();

        /// <summary>
        /// Reuses the preview when previewFor equals the trimmed text. Otherwise it stops the
        /// timer, bumps previewSeq so any preview in flight is discarded, disables both buttons and
        /// translates now.
        /// </summary>
        private async void Send(bool paste)
        {
            if (replyBox == null) return;
            string text = replyBox.Text.Trim();
            if (text == "") { replyBox.Box.Focus(); return; }

            // dùng lại bản dịch vừa cho xem thay vì gọi Gemini lần nữa
            string tr = previewFor == text ? previewText : null;
            if (tr == null)
            {
                debounce.Stop(); previewSeq++;
                sendBtn.Enabled = copyReplyBtn.Enabled = false;
                previewLbl.Text = L.T("Đang dịch…");
                var req = ReplyRequest(text);
                try { tr = (await System.Threading.Tasks.Task.Run(() => Gemini.Translate(req))).Translation; }
                catch (Exception ex)
                {
                    if (IsDisposed) return;
                    previewLbl.Text = L.T("Lỗi: ") + ex.Message;
                    sendBtn.Enabled = copyReplyBtn.Enabled = true;
                    return;
                }
                if (IsDisposed) return;
            }

            // History stores the user's language as source and ReplyTarget as destination: the
            // original's source language when that is a known language different from the user's,
            // otherwise the partner's.
            var item = new HistoryItem { Src = Mine, Dst = ReplyTarget, Original = text, Translation = tr };
            App.History.Add(item);
            IntPtr h = chat;
            Close();
            if (paste) App.PasteInto(h, tr);
            else { Clip.SetText(tr); App.Toast.Pop(L.T("Đã sao chép câu trả lời đã dịch"), ToastKind.Ok, 1500); }
        }
        /// <summary>
        /// Builds the reply request from the user's language, with ReplyTarget in both language
        /// slots.
        /// </summary>
        private TranslateRequest ReplyRequest(string text) =>
            App.MakeRequest(Mine, ReplyTarget, ReplyTarget, false, text, null);

        /// <summary>
        /// Placement order: over a visible card that is already showing, else at the saved position
        /// when placement is "last", else next to point p.
        /// </summary>
        public void ShowNear(Point p)
        {
            // nếu đang có hộp dịch khác hiện rồi thì hộp mới hiện đúng chỗ hộp đó thay vì chạy về góc chuột
            Point? anchor = null;
            if (Current != null && Current != this && !Current.IsDisposed && Current.Visible)
                anchor = Current.Location;
            else if (App.Cfg.PopupPlacement == "last" && App.Cfg.PopupX != Settings.NoPos)
                anchor = new Point(App.Cfg.PopupX, App.Cfg.PopupY);   // kể cả là -1,-1 — một điểm thật trên màn hình kề trái đấy

            if (anchor != null)
            {
                var pt0 = anchor.Value;
                // The screen is chosen from a point slightly inside the anchor, then the card is
                // clamped fully inside its working area.
                var wa = Screen.FromPoint(new Point(pt0.X + Ui.S(40), pt0.Y + Ui.S(20))).WorkingArea;
                int lx = Math.Max(wa.Left, Math.Min(pt0.X, wa.Right - Width));
                int ty = Math.Max(wa.Top, Math.Min(pt0.Y, wa.Bottom - Height));
                Location = new Point(lx, ty);
            }
            else
            {
                var wa = Screen.FromPoint(p).WorkingArea;
                // Default position is 12 right and 18 below p. Near the right edge the card is
                // pulled left, near the bottom it flips above p, and it stays at least 8 from the
                // left and top. Example at scale 1, area 1920 x 1040, card 430 x 300, p (1700,
                // 900): x 1712 becomes 1482, and y 918 overflows so it becomes 588.
                int x = p.X + Ui.S(12);
                if (x + Width > wa.Right - Ui.S(8)) x = wa.Right - Width - Ui.S(8);
                int y = p.Y + Ui.S(18);
                if (y + Height > wa.Bottom - Ui.S(8)) y = p.Y - Height - Ui.S(12);
                x = Math.Max(wa.Left + Ui.S(8), x);
                y = Math.Max(wa.Top + Ui.S(8), y);
                Location = new Point(x, y);
            }
            // The previous card is closed only after this one has taken its location.
            if (Current != null && Current != this && !Current.IsDisposed) Current.Close();
            Current = this;
            Show();
        }

        private void KeepOnScreen()
        {
            // Only moves vertically: lifts the card so its bottom is 8 above the working area, but
            // never above top + 8.
            var wa = Screen.FromPoint(Location).WorkingArea;
            int y = Top;
            if (Bottom > wa.Bottom - Ui.S(8)) y = Math.Max(wa.Top + Ui.S(8), wa.Bottom - Ui.S(8) - Height);
            Location = new Point(Left, y);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // KeyPreview sends keys from child controls here first, so Escape closes the card from
            // anywhere in it.
            if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); return; }
            if (e.Control && !e.Alt)   // Ctrl + = / - / 0 chỉnh cỡ chữ bản dịch
            {
                bool inReply = replyBox != null && replyBox.Box.Focused;   // đang gõ trong ô trả lời thì để phím cho ô đó
                if (!inReply)
                {
                    // 9 marks any other key, which falls through to the base handler.
                    int dir = (e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.Add) ? 1
                            : (e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract) ? -1
                            : (e.KeyCode == Keys.D0 || e.KeyCode == Keys.NumPad0) ? 0 : 9;
                    if (dir != 9) { ZoomFont(dir); e.Handled = e.SuppressKeyPress = true; return; }
                }
            }
            base.OnKeyDown(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A one-pixel border in the theme's border color, drawn just inside the client edge.
            using (var pen = new Pen(Theme.P.Border)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopping and disposing the timer keeps Preview from firing after the card has
            // closed.
            debounce.Stop(); debounce.Dispose();
            if (Current == this) Current = null;
            base.OnFormClosed(e);
        }
    }
}
