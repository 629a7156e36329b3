/*
 * Hosts the settings window: a left navigation sidebar, plus a scrollable content area with a
 * footer that briefly shows a save confirmation. Each page is built from scratch by Build, which
 * empties the scroll panel and calls one of the Page* methods with a PageBuilder. Every control
 * change writes straight into App.Cfg and calls Save, and hotkey changes also call
 * App.ApplyHotkeys. Controls whose own event handler changes what the page shows ask for a rebuild
 * on a later message through RebuildLater. Theme, language, app-state and history events from App
 * are marshalled onto the form's thread with BeginInvoke and are unsubscribed when the form
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Fenlator
{
    /// <summary>Màn hình cài đặt kiểu ứng dụng: sidebar bên trái + nội dung cuộn.</summary>
    class SettingsForm : Form
    {
        /// <summary>
        /// Navigation bar docked on the left; its PageSelected event drives ShowPage and its pause
        /// toggle drives App.SetPaused.
        /// </summary>
        readonly Sidebar side;
        /// <summary>
        /// Fill-docked container that holds the scroll panel and the footer.
        /// </summary>
        readonly Panel content;
        /// <summary>
        /// Bottom strip of Ui.S(42) height whose only child is the save-confirmation label.
        /// </summary>
        readonly Panel footer;
        /// <summary>
        /// The scrolling host for every page; Build disposes and replaces all of its children on
        /// each rebuild.
        /// </summary>
        readonly DBPanel scroll;
        /// <summary>
        /// Footer label that normally shows the muted auto-save text and switches to a
        /// success-colored message during FlashSaved.
        /// </summary>
        readonly Label savedLbl;
        /// <summary>
        /// Single-shot timer: FlashSaved starts it, and its Tick puts the footer label back to the
        /// muted auto-save text.
        /// </summary>
        readonly System.Windows.Forms.Timer savedTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Index of the page on screen: 0 General, 1 Languages, 2 Style, 3 Glossary, 4 History, 5
        /// About, anything else Donate.
        /// </summary>
        int page;
        /// <summary>
        /// Set only by PageHistory and cleared at the start of every Build, so it is non-null only
        /// while the History page is the one built.
        /// </summary>
        Action historyRefresh; // làm mới lịch sử khi dịch xong (nếu tab Lịch sử đang mở)
        /// <summary>
        /// Client width of the scroll panel when the current page was last built; a different width
        /// triggers a rebuild.
        /// </summary>
        int builtWidth;
        /// <summary>
        /// Number of immediate width-correction rebuilds since the last ShowPage; Build stops
        /// correcting once it reaches 2.
        /// </summary>
        int widthFixes;
        /// <summary>
        /// True only while Build runs, so the size-change handlers ignore the resizes that building
        /// itself causes.
        /// </summary>
        bool building;
        /// <summary>
        /// Debounce timer for rebuilds caused by the window being resized.
        /// </summary>
        readonly System.Windows.Forms.Timer relayout = new System.Windows.Forms.Timer();
        public readonly List<Control[]> PairRows = new List<Control[]>(); // hàng cặp phím của trang Ngôn ngữ & phím tắt
        /// <summary>
        /// Assigned by PageStyle and left in place after page switches, so it may still point at a
        /// disposed button from an earlier build.
        /// </summary>
        public Action QcHook; // móc cho tự kiểm tra: bấm nút Dịch thử
        /// <summary>
        /// Read-only view of the current page index, for code outside the form.
        /// </summary>
        public int Page { get { return page; } }

        /// <summary>
        /// startPage selects the first page shown; it is clamped into 0..6 and built only when the
        /// form is first shown.
        /// </summary>
        public SettingsForm(int startPage)
        {
            Text = "Fenlator";
            if (App.AppIcon != null) Icon = App.AppIcon;
            StartPosition = FormStartPosition.CenterScreen;
            // Automatic scaling is off; sizes in this form are given through Ui.S instead.
            AutoScaleMode = AutoScaleMode.None;
            Font = Ui.Body;
            // Both the starting and the minimum size are passed through Ui.S.
            ClientSize = new Size(Ui.S(1000), Ui.S(700));
            MinimumSize = new Size(Ui.S(900), Ui.S(660));
            KeyPreview = true;

            side = new Sidebar();
            side.Dock = DockStyle.Left;
            // Clicking a sidebar entry switches page, which also scrolls back to the top.
            side.PageSelected += (i) => ShowPage(i);
            // Start the toggle in the app's current paused state; OnStateChanged keeps it in sync
            // afterwards.
            side.SetPaused(App.Paused);
            side.PauseToggle.CheckedChanged += (s, e) => App.SetPaused(side.PauseToggle.Checked);

            content = new Panel();
            content.Dock = DockStyle.Fill;

            scroll = new DBPanel();
            scroll.Dock = DockStyle.Fill;
            scroll.AutoScroll = true;

            footer = new Panel();
            footer.Dock = DockStyle.Bottom;
            footer.Height = Ui.S(42);
            // The label starts sized to its text; PlaceSaved right-aligns it whenever the footer
            // resizes.
            savedLbl = Ui.Lbl(L.T("✓ Đã lưu tự động"), Ui.Body, Theme.P.Muted);
            savedLbl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            footer.Controls.Add(savedLbl);
            footer.Resize += (s, e) => PlaceSaved();

            // Docked layout is applied in reverse z-order, so the scroll panel is brought to the
            // front to fill whatever the bottom footer leaves.
            content.Controls.Add(scroll);
            content.Controls.Add(footer);
            scroll.BringToFront();
            // content is brought to the front below so it fills the space left after the sidebar
            // docks to the left.
            Controls.Add(content);
            Controls.Add(side);
            content.BringToFront();

            // Dựng lại trang khi chiều rộng vùng cuộn đổi; chờ một chút để không dựng liên tục khi kéo cửa sổ.
            relayout.Interval = 120;
            // Fires 120 ms after the last width change and rebuilds only if the width still
            // differs from builtWidth, so a drag of the window edge rebuilds about once.
            relayout.Tick += (s, e) =>
            {
                relayout.Stop();
                if (IsDisposed || building) return;
                // Rebuild(true) keeps the current scroll offset, so resizing does not jump back to
                // the top.
                if (scroll.ClientSize.Width != builtWidth) Rebuild(true);
            };
            // Each width change restarts the timer rather than rebuilding at once; height-only
            // changes leave builtWidth matching and are ignored.
            scroll.ClientSizeChanged += (s, e) =>
            {
                if (building || IsDisposed) return;
                if (scroll.ClientSize.Width != builtWidth) { relayout.Stop(); relayout.Start(); }
            };

            // The success message stays for 1600 ms before Tick restores the default label.
            savedTimer.Interval = 1600;
            savedTimer.Tick += (s, e) =>
            {
                savedTimer.Stop();
                savedLbl.Text = L.T("✓ Đã lưu tự động");
                savedLbl.ForeColor = Theme.P.Muted;
                // The label is resized to its new text and then re-placed, so it stays
                // right-aligned in the footer.
                savedLbl.Size = savedLbl.PreferredSize;
                PlaceSaved();
            };

            ApplyColors();
            // Clamps the requested page: 9 becomes 6 (Donate) and -1 becomes 0 (General).
            page = Math.Max(0, Math.Min(6, startPage));

            // These subscriptions are to long-lived app objects, so OnFormClosed removes each one.
            Theme.Changed += OnThemeChanged;
            L.Changed += OnLanguageChanged;
            App.StateChanged += OnStateChanged;
            App.History.Changed += OnHistoryChanged;

            // The first page is built on Shown, not in the constructor, so Build sees the form's
            // real scroll-panel width.
            Shown += (s, e) => ShowPage(page);
        }

        /// <summary>
        /// The title bar and scroll bar theming need a window handle, so they run once it exists.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.TitleBar(this.Handle);
            Theme.ScrollBars(scroll);
        }

        /// <summary>
        /// Unhooks the four app-wide events so they no longer call into this closed form or keep it
        /// referenced, and disposes both timers.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Theme.Changed -= OnThemeChanged;
            L.Changed -= OnLanguageChanged;
            App.StateChanged -= OnStateChanged;
            App.History.Changed -= OnHistoryChanged;
            savedTimer.Dispose();
            relayout.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Theme events are queued with BeginInvoke so the work runs on the form's thread after the
        /// current event finishes; IsDisposed is checked again because the form can close in
        /// between.
        /// </summary>
        void OnThemeChanged()
        {
            if (IsDisposed) return;
            BeginInvoke((Action)(() =>
            {
                if (IsDisposed) return;
                ApplyColors();
                Theme.TitleBar(this.Handle);
                Theme.ScrollBars(scroll);
                // Widens the window by one pixel and restores it, forcing a resize pass after the
                // title bar and scroll bars are re-themed; the page is then rebuilt in the new
                // colors.
                Size s = Size;
                Size = new Size(s.Width + 1, s.Height);
                Size = s;
                Rebuild(true);
            }));
        }

        /// <summary>
        /// Re-labels the sidebar and resets the footer label in the new language, dropping any
        /// success message in progress, then rebuilds the page keeping its scroll offset.
        /// </summary>
        void OnLanguageChanged()
        {
            if (IsDisposed) return;
            BeginInvoke((Action)(() =>
            {
                if (IsDisposed) return;
                side.RefreshTexts();
                savedTimer.Stop();
                savedLbl.Text = L.T("✓ Đã lưu tự động");
                savedLbl.ForeColor = Theme.P.Muted;
                savedLbl.Size = savedLbl.PreferredSize;
                PlaceSaved();
                Rebuild(true);
            }));
        }

        /// <summary>Thanh điều hướng bên trái.</summary>
        public Sidebar Side { get { return side; } }

        /// <summary>
        /// Only updates the sidebar's pause toggle so it matches App.Paused; the page is not
        /// rebuilt.
        /// </summary>
        void OnStateChanged()
        {
            if (IsDisposed) return;
            BeginInvoke((Action)(() =>
            {
                if (!IsDisposed) side.SetPaused(App.Paused);
            }));
        }

        /// <summary>
        /// Refreshes the list in place only while the History page (index 4) is the one built; any
        /// other page ignores history changes.
        /// </summary>
        void OnHistoryChanged()
        {
            if (IsDisposed) return;
            BeginInvoke((Action)(() =>
            {
                if (!IsDisposed && page == 4 && historyRefresh != null) historyRefresh();
            }));
        }

        /// <summary>
        /// Repaints the form, its panels and the footer label from the current palette; the sidebar
        /// is invalidated and each direct Label child gets the text color.
        /// </summary>
        void ApplyColors()
        {
            Palette p = Theme.P;
            BackColor = p.Content;
            content.BackColor = p.Content;
            scroll.BackColor = p.Content;
            footer.BackColor = p.Content;
            savedLbl.ForeColor = p.Muted;
            side.BackColor = p.Sidebar;
            side.Invalidate();
            side.PauseToggle.Invalidate();
            foreach (Control c in side.Controls) { Label lb = c as Label; if (lb != null) lb.ForeColor = p.Text; }
        }

        /// <summary>
        /// Right-aligns the label Ui.S(32) from the footer's right edge and centres it vertically,
        /// then lifts it by Ui.S(4).
        /// </summary>
        void PlaceSaved()
        {
            savedLbl.Location = new Point(footer.Width - Ui.S(32) - savedLbl.Width,
                (footer.Height - savedLbl.Height) / 2 - Ui.S(4));
        }

        /// <summary>Hiện thông báo đã lưu một lúc.</summary>
        public void FlashSaved(string text)
        {
            // A null text shows the default saved message. Calling again while one is showing
            // restarts the 1600 ms countdown.
            if (IsDisposed) return;
            savedLbl.Text = text ?? L.T("✓ Đã lưu");
            savedLbl.ForeColor = Theme.P.Success;
            savedLbl.Size = savedLbl.PreferredSize;
            PlaceSaved();
            savedTimer.Stop();
            savedTimer.Start();
        }

        // ------------------------------------------------------------- điều hướng

        /// <summary>Chuyển trang và luôn cuộn lên đầu.</summary>
        public void ShowPage(int i)
        {
            // widthFixes is reset here, so each page switch allows up to two fresh
            // width-correction rebuilds.
            page = i;
            widthFixes = 0;
            side.Selected = i;
            Build(Point.Empty);
        }

        /// <summary>Dựng lại trang hiện tại. keepScroll = không cuộn lại lên đầu.</summary>
        public void Rebuild(bool keepScroll)
        {
            // AutoScrollPosition reads back as negative offsets but is set with positive ones:
            // scrolled 300 px down reads (0,-300), so (0,300) is passed on.
            Point p = scroll.AutoScrollPosition;
            Build(keepScroll ? new Point(-p.X, -p.Y) : Point.Empty);
        }

        /// <summary>Dựng lại ở lượt tick sau — khi đang xử lí sự kiện hover/click của chính control đó.</summary>
        void RebuildLater()
        {
            // Queues the rebuild so the control whose handler is running is not disposed in the
            // middle of its own event.
            BeginInvoke((Action)(() => { if (!IsDisposed) Rebuild(true); }));
        }

        // ----------------------------------------------------------- dựng trang

        void Build(Point scrollTo)
        {
            // Setting building first makes the size handlers ignore the scroll-bar changes that
            // clearing and refilling the panel cause.
            building = true;
            // Cleared so that only a freshly built History page can register a refresh callback.
            historyRefresh = null;
            builtWidth = scroll.ClientSize.Width;
            scroll.SuspendLayout();
            // Reset to the top before clearing so the new controls are placed from a zero scroll
            // origin; the requested offset is restored after layout.
            scroll.AutoScrollPosition = Point.Empty;
            // Children are copied out first because disposing a control removes it from the
            // collection being enumerated.
            List<Control> old = new List<Control>();
            foreach (Control c in scroll.Controls) old.Add(c);
            scroll.Controls.Clear();
            foreach (Control c in old) c.Dispose();

            // The builder is bound to the scroll panel and stacks headers and cards downward from
            // its Y position.
            PageBuilder b = new PageBuilder(scroll);
            // A page that throws is logged and replaced with a red error label at the builder's
            // current position, so the window stays usable.
            try
            {
                switch (page)
                {
                    case 0: PageGeneral(b); break;
                    case 1: PageLanguages(b); break;
                    case 2: PageStyle(b); break;
                    case 3: PageGlossary(b); break;
                    case 4: PageHistory(b); break;
                    case 5: PageAbout(b); break;
                    default: PageDonate(b); break;
                }
            }
            catch (Exception e)
            {
                Log.Write("Lỗi dựng trang " + page + ": " + e);
                Label err = Ui.Lbl(L.T("Lỗi hiển thị trang: ") + e.Message, Ui.Body, Theme.P.Danger);
                err.Location = new Point(b.Pad, b.Y);
                scroll.Controls.Add(err);
            }
            // Runs even after an error so the builder finishes the page it started.
            b.End();

            scroll.ResumeLayout(true);
            // Point.Empty means stay at the top; otherwise the saved offset is reapplied after
            // layout has sized the content.
            if (scrollTo != Point.Empty) scroll.AutoScrollPosition = scrollTo;
            building = false;
            // Chiều rộng thật khác lúc dựng → dựng lại theo chiều rộng mới (tối đa 2 lần).
            if (scroll.ClientSize.Width != builtWidth && widthFixes < 2)
            {
                widthFixes++;
                Rebuild(true);
            }
        }

        // ----------------------------------------------------------- từng trang

        void Save() { App.SaveSoon(); }

        // Chỉ số cho tự kiểm tra / cuộn đến một chỗ nào đó
        public int ContentHeight { get { return scroll.DisplayRectangle.Height; } }
        /// <summary>
        /// Visible height of the scroll area, to compare with ContentHeight when deciding whether
        /// the page scrolls.
        /// </summary>
        public int ViewHeight { get { return scroll.ClientSize.Height; } }
        /// <summary>
        /// Counts only the scroll panel's direct children (headers, cards and the like), not the
        /// controls nested inside cards.
        /// </summary>
        public int PageControlCount { get { return scroll.Controls.Count; } }
        /// <summary>
        /// y is a positive pixel offset from the top of the page content.
        /// </summary>
        public void ScrollTo(int y) { scroll.AutoScrollPosition = new Point(0, y); }

        /// <summary>
        /// Returns the first dropdown on the current page, searching nested controls, or null when
        /// the page has none.
        /// </summary>
        public XDropdown FirstDropdown()
        {
            return FindDropdown(scroll);
        }

        /// <summary>
        /// Depth-first search: each child is tested, then its own subtree is searched before the
        /// next sibling; null if no XDropdown is found.
        /// </summary>
        static XDropdown FindDropdown(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                XDropdown d = c as XDropdown;
                if (d != null) return d;
                XDropdown inner = FindDropdown(c);
                if (inner != null) return inner;
            }
            return null;
        }

        // ============================================================ Chung

        void PageGeneral(PageBuilder b)
        {
            // Every handler on this page edits this same settings object in place and then calls
            // Save.
            Settings cfg = App.Cfg;
            b.Header(L.T("Cài đặt chung"), null);

            Card c = b.NewCard();
            Label ulangLbl = Ui.Lbl(L.T("Ngôn ngữ giao diện"), Ui.CardTitle, Theme.P.Text);
            // Ba ngôn ngữ luôn hiển thị bằng chính chúng (English / Tiếng Việt / 中文) để
            // dù đang lỡ chọn gì, vẫn tìm lại được cờ mình cần mà không cần đọc chữ.
            Segmented uiLang = new Segmented(new[] { L.NativeName("en"), L.NativeName("vi"), L.NativeName("zh") });
            // Flag codes follow the same order as the three labels and as L.Codes, which the
            // handler indexes by position.
            uiLang.SetFlags(new[] { "en", "vi", "zh" });
            // If L.Ui is not in L.Codes, IndexOf gives -1 and the first entry is selected.
            uiLang.Selected = Math.Max(0, Array.IndexOf(L.Codes, L.Ui));
            // BeginInvoke: đổi ngôn ngữ (và dựng lại trang) sau khi control này xử lí xong sự kiện.
            uiLang.SelectedChanged += (s, e) => { string code = L.Codes[uiLang.Selected]; BeginInvoke((Action)(() => App.SetUiLanguage(code))); };
            // Label on the left, segmented control on the right, inside the first card.
            c.RowOf(ulangLbl, uiLang);
            c.Help(L.T("Đổi ngôn ngữ của toàn bộ giao diện: cửa sổ cài đặt, menu, hộp dịch và thông báo. Chức năng dịch không thay đổi."));
            b.Add(c);

            c = b.NewCard();
            c.Title(L.T("API key Gemini"));
            // The key is masked by default; the right glyph toggles masking.
            XTextBox key = new XTextBox();
            key.Password = true;
            key.Text = cfg.ApiKey;
            key.RightGlyph = "\uE890";
            key.Placeholder = L.T("Dán API key vào đây");
            XButton check = new XButton(L.T("Kiểm tra key"), BtnStyle.Primary);
            StatusChip status = new StatusChip(Ui.S(170));
            // A cached check result is shown only if it was made for the key currently saved; a
            // result for an older key is not displayed.
            if (App.KeyStatus != null && App.KeyStatusFor == cfg.ApiKey)
                status.Set(App.KeyStatus.Ok ? ChipKind.Ok : ChipKind.Error, App.KeyStatus.Ok ? L.T("Key hợp lệ") : L.T("Không hợp lệ"));
            // The text box takes the remaining width next to the check button and the status chip.
            c.Stretch(key, check, status);
            XButton link = new XButton(L.T("Lấy key miễn phí tại Google AI Studio"), BtnStyle.Link);
            c.At(link, 0);
            c.Space(link.Height + Ui.S(2));
            // Created with a space and then emptied, reserving a label that only shows text after
            // a failed check.
            Label err = c.Help(" ");
            err.ForeColor = Theme.P.Danger;
            err.Text = "";

            // Each click flips masking and swaps the glyph to match the new state.
            key.RightGlyphClick += (s, e) => { key.Password = !key.Password; key.RightGlyph = key.Password ? "\uE890" : "\uED1A"; };
            // Any edit saves the trimmed key and clears the chip and error, since an earlier check
            // no longer matches the text.
            key.Changed += (s, e) => { cfg.ApiKey = key.Text.Trim(); status.Set(ChipKind.Idle, ""); err.Text = ""; Save(); };
            link.Click += (s, e) => App.OpenUrl("https://aistudio.google.com/apikey");
            // Async lambda stored as an Action, so the click handler does not wait for it. It
            // reads the text box rather than the saved key.
            Action runCheck = async () =>
            {
                string k = key.Text.Trim();
                // An empty key is rejected locally without a network call.
                if (k == "") { status.Set(ChipKind.Error, L.T("Chưa nhập key")); return; }
                // The button stays disabled until the check finishes, blocking overlapping checks
                // from this page.
                check.Enabled = false;
                status.Set(ChipKind.Busy, L.T("Đang kiểm tra…"));
                err.Text = "";
                // The network call runs on a thread pool thread so the window stays responsive.
                KeyCheckResult r = await Task.Run(() => Gemini.CheckKey(k));
                // The result is stored app-wide before the disposal check, so it survives a
                // rebuild that happens during the wait.
                App.KeyStatus = r;
                App.KeyStatusFor = k;
                if (r.Ok && r.Models.Count > 0) App.KnownModels = r.Models; // thêm model "thật" của key này
                // If the page was rebuilt or the form closed while waiting, the old controls are
                // gone and only the stored result remains.
                if (check.IsDisposed) return;
                check.Enabled = true;
                if (r.Ok) { status.Set(ChipKind.Ok, L.T("Key hợp lệ")); if (r.Models.Count > 0) App.KnownModels = r.Models; }
                else { status.Set(ChipKind.Error, L.T("Không hợp lệ")); err.Text = r.Message; }
            };
            check.Click += (s, e) => { runCheck(); };

            // Đang có kiểm tra chạy nền → hiện lại spinner.
            if (App.KeyChecking) status.Set(ChipKind.Busy, L.T("Đang kiểm tra…"));
            else if (cfg.ApiKey != "" && App.KeyStatusFor != cfg.ApiKey)
            {
                // Key chưa được kiểm tra → tự kiểm tra ngay.
                status.Set(ChipKind.Busy, L.T("Đang kiểm tra…"));
                // Starts a background check whose result is stored app-wide; AutoCheckKey rebuilds
                // this page when it finishes.
                AutoCheckKey(cfg.ApiKey);
            }
            b.Add(c);

            c = b.NewCard();
            Label mLbl = Ui.Lbl(L.T("Model AI"), Ui.CardTitle, Theme.P.Text);
            XDropdown model = new XDropdown();
            model.Width = Ui.S(320);
            // opts is indexed in parallel with the dropdown items; the item text may carry an
            // extra recommended suffix, but the handler reads the raw name from opts.
            List<string> opts = App.ModelOptions();
            foreach (string o in opts) model.Items.Add(o == "gemini-3.5-flash" ? o + L.T(" (khuyên dùng)") : o);
            // Selects the first configured model, or the named default when the list is empty; an
            // unknown name gives index -1 and falls to 0.
            model.SetSilently(Math.Max(0, opts.IndexOf(cfg.Models.Count > 0 ? cfg.Models[0] : "gemini-3.5-flash")));
            // Moves the picked model to the front without duplicating it, then appends any default
            // missing from the list: [a, b] with b picked becomes [b, a, …].
            model.SelectedIndexChanged += (s, e) =>
            {
                string m = opts[model.SelectedIndex];
                cfg.Models.Remove(m);
                cfg.Models.Insert(0, m);
                foreach (string d in Defaults.Models) if (!cfg.Models.Contains(d)) cfg.Models.Add(d);
                Save();
            };
            c.RowOf(mLbl, model);
            c.Help(L.T("Tự chuyển sang model dự phòng khi model chính lỗi hoặc hết lượt. Bấm “Kiểm tra key” để hiện thêm model mà key của bạn dùng được."));
            b.Add(c);

            c = b.NewCard();
            c.Title(L.T("Hệ thống"));
            ToggleSwitch startup = new ToggleSwitch();
            // Read from App.IsStartup, not from settings; the handler calls App.SetStartup and
            // shows a flash instead of calling Save.
            startup.Checked = App.IsStartup();
            startup.CheckedChanged += (s, e) => { App.SetStartup(startup.Checked); FlashSaved(null); };
            c.Row(L.T("Khởi động cùng Windows"), startup);
            Segmented theme = new Segmented(new[] { L.T("Sáng"), L.T("Tối"), L.T("Theo Windows") });
            // Maps stored text to a segment: "dark" is 1, "system" is 2, and any other value,
            // including an unknown one, shows as Light (0).
            theme.Selected = cfg.Theme == "dark" ? 1 : (cfg.Theme == "system" ? 2 : 0);
            theme.SelectedChanged += (s, e) => { cfg.Theme = theme.Selected == 1 ? "dark" : (theme.Selected == 2 ? "system" : "light"); Save();
                // Áp giao diện sau khi control này xử lí xong sự kiện của nó.
                BeginInvoke((Action)(() => Theme.Apply(cfg.Theme))); };
            // The handler writes the choice, saves, and applies the theme on a later message.
            c.Row(L.T("Giao diện"), theme);
            b.Add(c);

            c = b.NewCard();
            c.Title(L.T("Chỉ hoạt động trong các ứng dụng"));
            FlowLayoutPanel flow = new FlowLayoutPanel();
            flow.WrapContents = true;
            flow.Margin = Padding.Empty;
            flow.Padding = Padding.Empty;
            // One removable chip per app name, followed by the add button, wrapped in a flow
            // panel.
            foreach (string name in cfg.Apps)
            {
                // A per-iteration copy so each chip's remove handler removes its own name.
                string n = name;
                Chip ch = new Chip(n);
                ch.Margin = new Padding(0, 0, Ui.S(8), Ui.S(8));
                // Removing an app rebuilds the page through RebuildLater because the chip raising
                // the event would be disposed by an immediate rebuild.
                ch.RemoveClick += (s, e) =>
                {
                    cfg.Apps.Remove(n);
                    Save();
                    RebuildLater();
                };
                flow.Controls.Add(ch);
            }
            XButton add = new XButton(L.T("Thêm ứng dụng"), BtnStyle.Dashed, "\uE710");
            add.Margin = new Padding(0, 0, Ui.S(8), Ui.S(8));
            // Picks an app with a modal dialog; a name equal to an existing one ignoring case is
            // not added again, but the page is still saved and rebuilt.
            add.Click += (s, e) =>
            {
                using (AppPickerDialog d = new AppPickerDialog())
                {
                    if (d.ShowDialog(this) != DialogResult.OK || d.Result == null) return;
                    bool dup = false;
                    foreach (string n in cfg.Apps) if (string.Equals(n, d.Result, StringComparison.OrdinalIgnoreCase)) dup = true;
                    if (!dup) cfg.Apps.Add(d.Result);
                    Save();
                    RebuildLater();
                }
            };
            flow.Controls.Add(add);
            // The flow panel's height is computed in advance for the card's inner width, because
            // the card places it at that fixed height.
            flow.Height = FlowHeight(flow, c.Inner);
            c.Full(flow);
            // The app list is greyed out while the all-apps switch is on; the switch handler keeps
            // the two in step without a rebuild.
            flow.Enabled = !cfg.AllApps;

            ToggleSwitch all = new ToggleSwitch();
            all.Checked = cfg.AllApps;
            all.CheckedChanged += (s, e) =>
            {
                cfg.AllApps = all.Checked;
                flow.Enabled = !all.Checked;
                Save();
            };
            c.Row(L.T("Bật ở mọi ứng dụng"), all);
            c.Help(L.T("Khi bật, phím tắt dịch hoạt động ở mọi nơi. Khi tắt, chỉ hoạt động trong các ứng dụng ở trên (tránh bấm nhầm khi chơi game, làm Excel...)."));
            b.Add(c);
        }

        /// <summary>
        /// async void, so callers do not wait; the result arrives later and is stored app-wide even
        /// if this form has closed.
        /// </summary>
        async void AutoCheckKey(string k)
        {
            // Đặt cờ TRƯỚC await — mở trang Chung trong lúc request đang chạy thì vẫn thấy spinner,
            // và không tự bắn thêm một lần nữa (xem PageGeneral).
            App.KeyChecking = true;
            // The finally clears the checking flag whether CheckKey returns or throws.
            KeyCheckResult r;
            try
            {
                r = await Task.Run(() => Gemini.CheckKey(k));
            }
            finally { App.KeyChecking = false; }
            // Stored together with the key it was checked for, which PageGeneral compares against
            // the saved key.
            App.KeyStatus = r;
            App.KeyStatusFor = k;
            // Replaces the known model list only when a valid key reported at least one model.
            if (r.Ok && r.Models.Count > 0) App.KnownModels = r.Models;
            // Dựng lại trang ngay khi có kết quả, để trạng thái key hiện ra mà không cần đổi cỡ cửa sổ.
            if (!IsDisposed && page == 0 && App.Cfg.ApiKey == k) Rebuild(true);
        }

        /// <summary>
        /// Simulates left-to-right wrapping: example width 300 and three items of 120 wide and 30
        /// high each (margins included) give 120, 240, then wrap on 360, so the result is 60.
        /// </summary>
        static int FlowHeight(FlowLayoutPanel flow, int width)
        {
            int x = 0, rows = 0, rowH = 0;
            foreach (Control c in flow.Controls)
            {
                int w = c.Width + c.Margin.Horizontal, h = c.Height + c.Margin.Vertical;
                // A row wraps only when it already has something, so an item wider than the whole
                // width still sits on its own row instead of looping.
                if (x > 0 && x + w > width) { rows += rowH; x = 0; rowH = 0; }
                x += w;
                rowH = Math.Max(rowH, h);
            }
            // Height of the completed rows plus the tallest item on the last row; an empty panel
            // returns 0.
            return rows + rowH;
        }

        // ========================================================= Ngôn ngữ & phím tắt

        void PageLanguages(PageBuilder b)
        {
            // PairRows is refilled on every build, so it lists only the current controls.
            Settings cfg = App.Cfg;
            PairRows.Clear();
            b.Header(L.T("Ngôn ngữ & phím tắt"), L.T("Bôi đen chữ rồi bấm phím tắt, app tự nhận biết chiều dịch"));

            Card c = b.NewCard();
            c.Title(L.T("Cặp phím dịch"));
            c.Full(new InfoBanner(L.T("Bôi đen chữ bạn gõ trong ô nhập (tiếng Việt, tiếng Anh hay tiếng gì cũng được) rồi bấm phím → dịch sang ngôn ngữ đã chọn và thay luôn; chữ đã là ngôn ngữ đó thì viết lại theo cách khác. Bôi đen tin nhắn người khác viết bằng ngôn ngữ đó → hiện hộp dịch sang ngôn ngữ của phím “Dịch & hiện hộp dịch” bên dưới."), c.Inner));
            c.Space(Ui.S(6));
            // allCodes follows the dropdown item order and maps a selected index back to a
            // language code.
            List<string> allCodes = new List<string>();
            foreach (Lang l in Langs.All) allCodes.Add(l.Code);
            // Each hotkey pair becomes one row: enable switch, key pill, arrow, partner language
            // dropdown and delete button.
            for (int i = 0; i < cfg.Pairs.Count; i++)
            {
                // idx is a per-iteration copy; handlers use it as the index into cfg.Pairs.
                int idx = i;
                Pair p = cfg.Pairs[i];
                ToggleSwitch en = new ToggleSwitch();
                en.Checked = p.Enabled;
                // Toggling re-registers the app's hotkeys so a disabled pair stops responding.
                en.CheckedChanged += (s, e) => { p.Enabled = en.Checked; Save(); App.ApplyHotkeys(); };
                // Ô hiện tổ hợp phím đang dùng, bấm vào để đổi.
                Hotkey hk = Hotkey.Parse(p.Hotkey);
                KeyPill pill = new KeyPill(hk);
                // Opens the preset hotkey menu for this pair's slot.
                pill.Click += (s, e) => HotkeyMenu(pill, idx);
                GlyphLabel arrow = new GlyphLabel("\uE72A", Theme.P.Muted, 11f);
                XDropdown partner = new XDropdown();
                foreach (string code in allCodes) partner.Items.Add(Langs.Name(code));
                // A partner not found among the known codes shows the first language.
                partner.SetSilently(Math.Max(0, allCodes.IndexOf(p.Partner)));
                partner.SelectedIndexChanged += (s, e) =>
                {
                    p.Partner = allCodes[Math.Max(0, partner.SelectedIndex)];
                    Save();
                    // Only a change on the first pair rebuilds the page; other pairs just save.
                    if (idx == 0) RebuildLater();
                };
                XButton del = new XButton("", BtnStyle.Ghost, "\uE74D");
                // The last remaining pair cannot be deleted; the handler repeats the check in case
                // the count has changed.
                del.Enabled = cfg.Pairs.Count > 1;
                del.Click += (s, e) =>
                {
                    if (cfg.Pairs.Count <= 1) return;
                    // Rebuilding is needed after RemoveAt because every later row captured an idx
                    // that is now one too high.
                    cfg.Pairs.RemoveAt(idx);
                    Save();
                    App.ApplyHotkeys();
                    RebuildLater();
                };
                PairRows.Add(new Control[] { pill, arrow, partner, del });

                int rowH = Ui.S(42);
                int y = c.Y;
                // Reserves at least Ui.S(124) for the pill so arrows in different rows line up:
                // with a toggle 40 wide and a pill 100 wide, the cap is 40+16+124=180 rather than
                // 156.
                int textLeftCap = Math.Max(en.Width + Ui.S(16) + pill.Width, en.Width + Ui.S(16) + Ui.S(124));
                int arrowX = c.Pad + textLeftCap + Ui.S(10);
                // Partner width is what is left between the arrow and the delete button, clamped
                // to the Ui.S(160)..Ui.S(260) range.
                int partnerW = Math.Max(Ui.S(160), Math.Min(Ui.S(260), c.Width - c.Pad - del.Width - Ui.S(16) - (arrowX + arrow.Width + Ui.S(10))));
                // A small header above the first row, aligned with the partner dropdowns; the row
                // then starts below it.
                if (i == 0)
                {
                    Label hdr = Ui.Lbl(L.T("Dịch sang"), Ui.Small, Theme.P.Muted);
                    hdr.Location = new Point(arrowX + arrow.Width + Ui.S(10) + Ui.S(2), y);
                    c.Controls.Add(hdr);
                    c.Space(hdr.Height + Ui.S(2));
                    y = c.Y;
                }
                // Every control is centred vertically in a row Ui.S(42) high.
                en.Location = new Point(c.Pad, y + (rowH - en.Height) / 2);
                pill.Location = new Point(en.Right + Ui.S(16), y + (rowH - pill.Height) / 2);
                arrow.Location = new Point(arrowX, y + (rowH - arrow.Height) / 2);
                partner.Width = partnerW;
                partner.Location = new Point(arrow.Right + Ui.S(10), y + (rowH - partner.Height) / 2);
                del.Location = new Point(c.Width - c.Pad - del.Width, y + (rowH - del.Height) / 2);
                // Right-anchored so the delete button stays at the card's right edge when the card
                // width changes.
                del.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                c.Controls.Add(en);
                c.Controls.Add(pill);
                c.Controls.Add(arrow);
                c.Controls.Add(partner);
                c.Controls.Add(del);
                c.Space(rowH + Ui.S(6));
                string herr;
                // HotkeyErrors is keyed by slot: a pair index here, -3 for the read key, -4 for
                // the fix key and -1 for the region key.
                if (App.HotkeyErrors.TryGetValue(i, out herr))
                {
                    Label l = c.Help(herr);
                    l.ForeColor = Theme.P.Danger;
                }
                // Dividers go between rows, not after the last one.
                if (i < cfg.Pairs.Count - 1) c.Divider();
            }
            c.Space(Ui.S(4));
            // The cap here must match the literal 4 in AddPair; the button is disabled at the cap.
            const int maxPairs = 4;
            XButton addPair = new XButton(L.F("Thêm cặp phím (tối đa {0})", maxPairs), BtnStyle.Secondary, "\uE710");
            addPair.Enabled = cfg.Pairs.Count < maxPairs;
            addPair.Click += (s, e) => AddPair();
            c.At(addPair, 0);
            c.Space(addPair.Height + Ui.S(8));
            b.Add(c);

            c = b.NewCard();
            Label rdr = Ui.Lbl(L.T("Phím dịch & hiện hộp dịch"), Ui.CardTitle, Theme.P.Text);
            ToggleSwitch rden = new ToggleSwitch();
            rden.Checked = cfg.ReadEnabled;
            rden.CheckedChanged += (s, e) => { cfg.ReadEnabled = rden.Checked; Save(); App.ApplyHotkeys(); };
            c.RowOf(rdr, rden);

            KeyPill rdpill = new KeyPill(Hotkey.Parse(cfg.ReadHotkey));
            // Slot -3 is the read hotkey; the hint label next to the pill opens the same menu.
            rdpill.Click += (s, e) => HotkeyMenu(rdpill, -3);
            c.At(rdpill, 0);
            Label rdpillHint = Ui.Lbl(L.T("Bấm để đổi phím"), Ui.Body, Theme.P.Accent);
            rdpillHint.Location = new Point(c.Pad + rdpill.Width + Ui.S(14), c.Y + (rdpill.Height - rdpillHint.Height) / 2);
            rdpillHint.Cursor = Cursors.Hand;
            rdpillHint.Click += (s, e) => HotkeyMenu(rdpill, -3);
            c.Controls.Add(rdpillHint);
            c.Space(rdpill.Height + Ui.S(8));

            XDropdown bt = new XDropdown();
            bt.Width = Ui.S(300);
            List<string> btCodes = new List<string>();
            foreach (Lang l in Langs.All) { btCodes.Add(l.Code); bt.Items.Add(Langs.Name(l.Code)); }
            // When no read language is set, the dropdown shows the user's own language; a code not
            // in the list shows the first item.
            bt.SetSilently(Math.Max(0, btCodes.IndexOf(string.IsNullOrEmpty(cfg.ReadLanguage) ? cfg.MyLanguage : cfg.ReadLanguage)));
            // Selecting writes an explicit read language, even if it equals the user's own
            // language.
            bt.SelectedIndexChanged += (s, e) => { cfg.ReadLanguage = btCodes[Math.Max(0, bt.SelectedIndex)]; Save(); };
            c.Row(L.T("Hộp dịch dịch sang"), bt);
            string rerr;
            if (App.HotkeyErrors.TryGetValue(-3, out rerr)) { Label rl = c.Help(rerr); rl.ForeColor = Theme.P.Danger; }
            c.Help(L.T("Bôi đen chữ bất kỳ (tin nhắn người khác gửi, bài viết Facebook, trang web) rồi bấm phím này: bản dịch sang ngôn ngữ đã chọn ở trên hiện trong hộp dịch nhỏ, không bao giờ thay chữ. Chữ đã là ngôn ngữ đó thì dịch sang ngôn ngữ của phím dịch đầu tiên.") + " " +
                   L.T("Đổi ngôn ngữ ngay trong hộp dịch (ô chọn cạnh tên ngôn ngữ) thì lần sau phím này dịch sang ngôn ngữ đó."));
            b.Add(c);

            c = b.NewCard();
            Label fxl = Ui.Lbl(L.T("Sửa chính tả & ngữ pháp"), Ui.CardTitle, Theme.P.Text);
            ToggleSwitch fxen = new ToggleSwitch();
            fxen.Checked = cfg.FixEnabled;
            fxen.CheckedChanged += (s, e) => { cfg.FixEnabled = fxen.Checked; Save(); App.ApplyHotkeys(); };
            c.RowOf(fxl, fxen);
            KeyPill fxpill = new KeyPill(Hotkey.Parse(cfg.FixHotkey));
            // Slot -4 is the fix hotkey, which gets an extra preset in HotkeyMenu.
            fxpill.Click += (s, e) => HotkeyMenu(fxpill, -4);
            c.At(fxpill, 0);
            Label fxpillHint = Ui.Lbl(L.T("Bấm để đổi phím"), Ui.Body, Theme.P.Accent);
            fxpillHint.Location = new Point(c.Pad + fxpill.Width + Ui.S(14), c.Y + (fxpill.Height - fxpillHint.Height) / 2);
            fxpillHint.Cursor = Cursors.Hand;
            fxpillHint.Click += (s, e) => HotkeyMenu(fxpill, -4);
            c.Controls.Add(fxpillHint);
            c.Space(fxpill.Height + Ui.S(8));
            string ferr;
            if (App.HotkeyErrors.TryGetValue(-4, out ferr)) { Label fl = c.Help(ferr); fl.ForeColor = Theme.P.Danger; }
            RadioOption fm1 = new RadioOption(L.T("Chỉ sửa lỗi chính tả, ngữ pháp, dấu câu (giữ nguyên câu chữ)"), "fixmode");
            RadioOption fm2 = new RadioOption(L.T("Viết lại cho tự nhiên, lịch sự, chuyên nghiệp hơn"), "fixmode");
            c.At(fm1, 0);
            c.Space(fm1.Height + Ui.S(4));
            c.At(fm2, 0);
            c.Space(fm2.Height + Ui.S(6));
            // Any fix mode other than "polish", including an empty one, shows as the plain fix
            // option; picking it writes "fix".
            fm1.Checked = cfg.FixMode != "polish";
            fm2.Checked = cfg.FixMode == "polish";
            fm1.CheckedChanged += (s, e) => { if (fm1.Checked) { cfg.FixMode = "fix"; Save(); } };
            fm2.CheckedChanged += (s, e) => { if (fm2.Checked) { cfg.FixMode = "polish"; Save(); } };
            c.Help(L.T("Bôi đen câu gõ sai (tiếng Anh, Trung, Việt...) rồi bấm phím này: app viết lại cho đúng, giữ nguyên ngôn ngữ, không dịch. ") +
                   L.T("Ví dụ “hello i just wanna check the status” → “Hello, I just want to check the status.” Trong ô chat thì thay luôn, chỗ khác thì hiện trong hộp dịch."));
            b.Add(c);

            c = b.NewCard();
            Label rgn = Ui.Lbl(L.T("Dịch vùng màn hình"), Ui.CardTitle, Theme.P.Text);
            ToggleSwitch ren = new ToggleSwitch();
            ren.Checked = cfg.RegionEnabled;
            ren.CheckedChanged += (s, e) => { cfg.RegionEnabled = ren.Checked; Save(); App.ApplyHotkeys(); };
            c.RowOf(rgn, ren);

            // The region hotkey is recorded in this box directly instead of through the preset
            // menu.
            HotkeyBox hb = new HotkeyBox();
            hb.Value = Hotkey.Parse(cfg.RegionHotkey);
            hb.HotkeyChanged += (s, e) =>
            {
                // Slot -1 is the region key; on a conflict the box is reset to the saved key and
                // nothing is stored.
                string conflict = App.HotkeyConflict(hb.Value, -1);
                if (conflict != null)
                {
                    MessageBox.Show(this, L.F("Phím này đang dùng cho {0}. Chọn phím khác nhé.", conflict), "Fenlator",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    hb.Value = Hotkey.Parse(cfg.RegionHotkey);
                    return;
                }
                // Stores, re-registers, then rebuilds later so any registration error for slot -1
                // is redrawn.
                cfg.RegionHotkey = hb.Value.ToString(); Save(); App.ApplyHotkeys(); RebuildLater();
            };
            XButton recRegion = new XButton(L.T("Bấm để đổi phím"), BtnStyle.Link);
            // Focusing the box and switching recording on lets the next key press be captured.
            recRegion.Click += (s, e) => { hb.Focus(); hb.Recording = true; };
            c.At(hb, 0);
            recRegion.Location = new Point(hb.Right + Ui.S(14), c.Y + (hb.Height - recRegion.Height) / 2);
            c.Controls.Add(recRegion);
            c.Space(hb.Height + Ui.S(8));
            string rerr2;
            if (App.HotkeyErrors.TryGetValue(-1, out rerr2)) { Label rl = c.Help(rerr2); rl.ForeColor = Theme.P.Danger; }
            c.Help(L.T("Kéo khung quanh chữ trên màn hình, AI sẽ đọc và dịch. Dùng khi không bôi đen được chữ (ảnh chụp, tin nhắn khó chọn)."));
            b.Add(c);

            c = b.NewCard();
            Label dt = Ui.Lbl(L.T("Tốc độ gõ đúp"), Ui.CardTitle, Theme.P.Text);
            // Value label on the right of the title row, updated as the slider moves.
            Label val = Ui.Lbl(cfg.DoubleTapMs + " ms", Ui.BodyBold, Theme.P.Accent);
            c.RowOf(dt, val);
            XSlider slider = new XSlider();
            // Double-tap window between 200 and 800 ms in 50 ms steps.
            slider.Min = 200;
            slider.Max = 800;
            slider.Step = 50;
            slider.Value = cfg.DoubleTapMs;
            // Changing the text changes its width, so the label is resized and right-aligned again
            // without a rebuild.
            slider.ValueChanged += (s, e) =>
            {
                cfg.DoubleTapMs = slider.Value;
                val.Text = slider.Value + " ms";
                val.Size = val.PreferredSize;
                val.Left = c.Width - c.Pad - val.Width;
                Save();
            };
            c.Full(slider);
            Label g1 = Ui.Lbl(L.T("Nhanh"), Ui.Small, Theme.P.Muted);
            Label g2 = Ui.Lbl(L.T("Chậm"), Ui.Small, Theme.P.Muted);
            // The Fast/Slow labels sit Ui.S(6) above the builder's position, just under the slider
            // ends; the right one is anchored so it follows card width.
            g1.Location = new Point(c.Pad, c.Y - Ui.S(6));
            g2.Location = new Point(c.Width - c.Pad - g2.Width, c.Y - Ui.S(6));
            g2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            c.Controls.Add(g1);
            c.Controls.Add(g2);
            c.Space(g1.Height);
            c.Help(L.T("Khoảng thời gian tối đa giữa 2 lần gõ Ctrl / Shift / Alt. Nếu hay bị dịch nhầm thì kéo về phía Nhanh."));
            b.Add(c);

            c = b.NewCard();
            c.Title(L.T("Cách hiện bản dịch"));
            RadioOption r1 = new RadioOption(L.T("Tự thay bằng bản dịch khi bôi đen chữ mình gõ trong ô chat (khuyên dùng)"), "own");
            RadioOption r2 = new RadioOption(L.T("Luôn hiện popup để xem trước, không tự thay chữ"), "own");
            c.At(r1, 0);
            c.Space(r1.Height + Ui.S(4));
            c.At(r2, 0);
            c.Space(r2.Height + Ui.S(8));
            // Any value except "popup" shows as replace mode; picking it writes "replace".
            r1.Checked = cfg.OwnTextMode != "popup";
            r2.Checked = cfg.OwnTextMode == "popup";
            r1.CheckedChanged += (s, e) => { if (r1.Checked) { cfg.OwnTextMode = "replace"; Save(); } };
            r2.CheckedChanged += (s, e) => { if (r2.Checked) { cfg.OwnTextMode = "popup"; Save(); } };
            c.Help(L.T("Chữ ở chỗ không gõ được (tin nhắn người khác gửi, bài Facebook, trang web) luôn hiện trong hộp dịch, app không dán gì vào trang. Hộp dịch có nút Thay chữ nếu bạn muốn tự thay."));
            c.Divider();
            Label placeLbl = Ui.Lbl(L.T("Vị trí hộp dịch"), Ui.BodyBold, Theme.P.Text);
            c.At(placeLbl, 0);
            c.Space(placeLbl.Height + Ui.S(6));
            RadioOption p1 = new RadioOption(L.T("Ở chỗ tôi kéo tới lần trước (kéo thanh trên cùng của hộp để di chuyển)"), "place");
            RadioOption p2 = new RadioOption(L.T("Luôn hiện cạnh con chuột"), "place");
            c.At(p1, 0);
            c.Space(p1.Height + Ui.S(4));
            c.At(p2, 0);
            c.Space(p2.Height + Ui.S(6));
            // Any value except "mouse" shows as the remember-last-position option, stored as
            // "last".
            p1.Checked = cfg.PopupPlacement != "mouse";
            p2.Checked = cfg.PopupPlacement == "mouse";
            p1.CheckedChanged += (s, e) => { if (p1.Checked) { cfg.PopupPlacement = "last"; Save(); } };
            p2.CheckedChanged += (s, e) => { if (p2.Checked) { cfg.PopupPlacement = "mouse"; Save(); } };
            c.Help(L.T("Hộp dịch không tự biến mất: đóng bằng nút ✕ hoặc phím Esc. Lần dịch tiếp theo hiện ngay trong hộp đang mở."));
            c.Divider();
            ToggleSwitch fb = new ToggleSwitch();
            fb.Checked = cfg.ClipboardFallback;
            fb.CheckedChanged += (s, e) => { cfg.ClipboardFallback = fb.Checked; Save(); };
            c.Row(L.T("Nếu không bôi đen được, dịch nội dung vừa sao chép"), fb);
            c.Help(L.T("Tin nhắn chỉ sao chép được bằng chuột phải → Sao chép thì bấm phím tắt ngay sau đó."));
            b.Add(c);
        }

        /// <summary>
        /// Maps a slot to its stored hotkey text: -3 read, -4 fix, otherwise a pair index. It is
        /// called with only those slots, not the region slot.
        /// </summary>
        string HotkeyOf(int idx)
        {
            if (idx == -3) return App.Cfg.ReadHotkey;
            if (idx == -4) return App.Cfg.FixHotkey;
            return App.Cfg.Pairs[idx].Hotkey;
        }

        /// <summary>
        /// Builds a context menu of preset hotkeys for slot idx, with a check on the current one,
        /// plus an entry for a custom hotkey dialog.
        /// </summary>
        void HotkeyMenu(KeyPill pill, int idx)
        {
            // Menu các tổ hợp thông dụng (✓ = đang dùng) + “Tổ hợp phím khác…”.
            ContextMenuStrip m = Menus.Create();
            // combos and labels are parallel lists; any insertion must go to both at the same
            // index.
            List<string> combos = new List<string> { "Ctrl+Alt", "Ctrl x2", "Shift x2", "Alt x2" };
            List<string> labels = new List<string>
            {
                L.T("Ctrl + Alt  (nhấn cùng lúc rồi thả)"),
                L.T("Ctrl ×2  (gõ nhanh Ctrl 2 lần)"),
                L.T("Shift ×2  (gõ nhanh Shift 2 lần)"),
                L.T("Alt ×2  (gõ nhanh Alt 2 lần)")
            };
            // Only the fix slot gets the extra preset, placed at the top of the menu.
            if (idx == -4)
            {
                combos.Insert(0, "Ctrl+~");
                labels.Insert(0, L.T("Ctrl + ~  (phím ~ ngay dưới Esc)"));
            }
            // Parsed once; the same value is used for the check marks and as the custom dialog's
            // starting hotkey.
            Hotkey cur = Hotkey.Parse(HotkeyOf(idx));
            for (int i = 0; i < combos.Count; i++)
            {
                // o is declared inside the loop, so each menu item's handler captures its own
                // preset string.
                string o = combos[i];
                ToolStripMenuItem it = Menus.Item(labels[i], (s, e) => SetHotkeyFor(idx, Hotkey.Parse(o)));
                it.Checked = cur != null && cur.SameAs(Hotkey.Parse(o));
                m.Items.Add(it);
            }
            m.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem custom = Menus.Item(L.T("Tổ hợp phím khác…"), (s, e) =>
            {
                using (HotkeyDialog d = new HotkeyDialog(cur))
                {
                    if (d.ShowDialog(this) == DialogResult.OK && d.Result != null) SetHotkeyFor(idx, d.Result);
                }
            });
            // Custom is checked only for a hotkey that is neither a double-tap nor a chord and
            // matches no preset.
            custom.Checked = cur != null && !cur.IsDouble && !cur.IsChord && !combos.Exists(x => cur.SameAs(Hotkey.Parse(x)));
            m.Items.Add(custom);
            // Huỷ menu sau khi đóng
            m.Closed += (s, e) => BeginInvoke((Action)m.Dispose);
            // Opens just below the pill, Ui.S(2) under its bottom edge.
            m.Show(pill, new Point(0, pill.Height + Ui.S(2)));
        }

        /// <summary>
        /// Applies a hotkey to slot idx (-3, -4 or a pair index). A null hotkey, or a pair index
        /// past the end, as when the pair was removed while the menu was open, does nothing.
        /// </summary>
        void SetHotkeyFor(int idx, Hotkey hk)
        {
            if (hk == null || (idx >= 0 && idx >= App.Cfg.Pairs.Count)) return;
            // A conflict shows a message naming the slot already using the key and leaves settings
            // unchanged.
            string conflict = App.HotkeyConflict(hk, idx);
            if (conflict != null)
            {
                MessageBox.Show(this, L.F("Phím {0} đang dùng cho {1}. Chọn phím khác nhé.", hk.Display(), conflict), "Fenlator",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Stored as text produced by Hotkey.ToString.
            if (idx == -3) App.Cfg.ReadHotkey = hk.ToString();
            else if (idx == -4) App.Cfg.FixHotkey = hk.ToString();
            else App.Cfg.Pairs[idx].Hotkey = hk.ToString();
            Save();
            App.ApplyHotkeys();
            // Rebuilt on a later message so the pill shows the new key and any registration error
            // after ApplyHotkeys.
            RebuildLater();
        }

        /// <summary>
        /// Appends an enabled pair with an unused hotkey and a partner language not yet taken, then
        /// saves, re-registers and rebuilds.
        /// </summary>
        void AddPair()
        {
            Settings cfg = App.Cfg;
            // Same cap as the maxPairs constant in PageLanguages.
            if (cfg.Pairs.Count >= 4) return;
            // Cặp mới luôn có sẵn một phím chưa bị dùng, ưu tiên các phím gõ đúp.
            string starter = null;
            // Tried in order; the first that HotkeyConflict reports as free wins. -2 is passed as
            // the slot, an index no existing slot in this file uses.
            string[] order = { "Ctrl x2", "Shift x2", "Alt x2", "Ctrl+Alt+1", "Ctrl+Alt+2", "Ctrl+Alt+3", "Ctrl+Alt+4" };
            foreach (string cand in order)
            {
                if (App.HotkeyConflict(Hotkey.Parse(cand), -2) == null) { starter = cand; break; }
            }
            // Khó xảy ra (cần đã dùng cả 7 tổ hợp) nhưng phải có fallback, không được bỏ trống.
            if (starter == null) starter = "Ctrl+Alt+9";
            // Partner falls back to "ja" if every language other than the user's own is already a
            // partner.
            string myLang = cfg.MyLanguage, partner = "ja";
            foreach (Lang l in Langs.All)
            {
                // Skips the user's own language using Langs.Same rather than plain string
                // equality.
                if (Langs.Same(l.Code, myLang)) continue;
                bool used = false;
                foreach (Pair p in cfg.Pairs) if (p.Partner == l.Code) used = true;
                if (!used) { partner = l.Code; break; }
            }
            cfg.Pairs.Add(new Pair(true, starter, partner));
            Save();
            App.ApplyHotkeys();
            RebuildLater();
        }

        // ============================================================ Văn phong

        public static readonly string[] ToneKeys = { "natural", "polite", "friendly", "sales" };

        /// <summary>
        /// The tone tiles follow ToneKeys by position, and icons, names and descs use the same
        /// order.
        /// </summary>
        void PageStyle(PageBuilder b)
        {
            Settings cfg = App.Cfg;
            b.Header(L.T("Văn phong dịch"), null);
            Card c = b.NewCard();
            c.Title(L.T("Giọng văn"));
            TableLayoutPanel grid = new TableLayoutPanel();
            grid.ColumnCount = 4;
            grid.RowCount = 1;
            // Four equal columns of 25% each in one row.
            for (int i = 0; i < 4; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.Height = Ui.S(108);
            grid.Margin = Padding.Empty;
            grid.Padding = Padding.Empty;
            string[] icons = { "\uE8BD", "\uE77B", "\uE76E", "\uE719" };
            string[] names = { L.T("Tự nhiên"), L.T("Lịch sự"), L.T("Thân mật"), L.T("Bán hàng") };
            string[] descs = { L.T("Như người bản xứ nhắn tin"), L.T("Trang trọng, chuẩn mực"), L.T("Gần gũi, thoải mái"), L.T("Niềm nở, chốt đơn") };
            List<ToneTile> tiles = new List<ToneTile>();
            for (int i = 0; i < 4; i++)
            {
                ToneTile t = new ToneTile(ToneKeys[i], icons[i], names[i], descs[i]);
                t.Dock = DockStyle.Fill;
                // Ui.S(5) on inner sides only, giving a Ui.S(10) gap between tiles and none at the
                // outer edges.
                t.Margin = new Padding(i == 0 ? 0 : Ui.S(5), 0, i == 3 ? 0 : Ui.S(5), 0);
                // If the stored tone is not one of the four keys, no tile starts selected.
                t.IsSelected = cfg.Tone == ToneKeys[i];
                tiles.Add(t);
                grid.Controls.Add(t, i, 0);
            }
            foreach (ToneTile t in tiles)
            {
                // Picking a tile stores its key and updates the highlight on every tile without
                // rebuilding.
                t.Picked += (s, e) =>
                {
                    cfg.Tone = t.Key;
                    foreach (ToneTile o in tiles) o.IsSelected = (o == t);
                    Save();
                };
            }
            c.Full(grid);
            b.Add(c);

            c = b.NewCard();
            c.Title(L.T("Tùy chọn"));
            XDropdown addr = new XDropdown();
            addr.Width = Ui.S(270);
            // akeys follows the order of anames; an unknown stored value selects index 0, "auto".
            string[] akeys = { "auto", "anhchi", "ban", "quykhach", "keep" };
            string[] anames = { L.T("Tự động theo ngữ cảnh"), L.T("Anh/chị – em"), L.T("Bạn – mình"),
                                L.T("Quý khách – chúng tôi"), L.T("Giữ như bản gốc") };
            foreach (string n in anames) addr.Items.Add(n);
            addr.SetSilently(Math.Max(0, Array.IndexOf(akeys, cfg.Addressing)));
            addr.SelectedIndexChanged += (s, e) => { cfg.Addressing = akeys[addr.SelectedIndex]; Save(); };
            c.Row(L.T("Xưng hô"), addr);

            Panel zhWrap = new Panel();
            RadioOption zs = new RadioOption(L.T("Giản thể"), "zh");
            RadioOption zt = new RadioOption(L.T("Phồn thể"), "zh");
            // Holds the two radios side by side with a Ui.S(18) gap so they fit into a single row.
            zhWrap.Size = new Size(zs.Width + Ui.S(18) + zt.Width, Math.Max(zs.Height, zt.Height));
            zs.Location = new Point(0, 0);
            zt.Location = new Point(zs.Right + Ui.S(18), 0);
            zhWrap.Controls.Add(zs);
            zhWrap.Controls.Add(zt);
            // Anything other than "traditional" shows as simplified.
            zs.Checked = cfg.ChineseVariant != "traditional";
            zt.Checked = cfg.ChineseVariant == "traditional";
            zs.CheckedChanged += (s, e) => { if (zs.Checked) { cfg.ChineseVariant = "simplified"; Save(); } };
            zt.CheckedChanged += (s, e) => { if (zt.Checked) { cfg.ChineseVariant = "traditional"; Save(); } };
            c.Row(L.T("Tiếng Trung"), zhWrap);

            ToggleSwitch keep = new ToggleSwitch();
            keep.Checked = cfg.KeepFormat;
            keep.CheckedChanged += (s, e) => { cfg.KeepFormat = keep.Checked; Save(); };
            c.Row(L.T("Giữ nguyên emoji và định dạng"), keep);
            b.Add(c);

            c = b.NewCard();
            c.Title(L.T("Dặn thêm AI"));
            // Multi-line box; every edit stores the text as typed, without trimming, and saves.
            XTextBox extra = new XTextBox(true);
            extra.Height = Ui.S(72);
            extra.Placeholder = L.T("Ví dụ: Tôi bán quần áo, gọi khách là anh/chị, trả lời ngắn gọn");
            extra.Text = cfg.ExtraInstructions;
            extra.Changed += (s, e) => { cfg.ExtraInstructions = extra.Text; Save(); };
            c.Full(extra);
            b.Add(c);

            c = b.NewCard();
            c.Title(L.T("Thử dịch"));
            // Input and output share the width equally, with the button in an auto-sized middle
            // column.
            TableLayoutPanel tryRow = new TableLayoutPanel();
            tryRow.ColumnCount = 3;
            tryRow.RowCount = 1;
            tryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tryRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tryRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            tryRow.Height = Ui.S(40);
            XTextBox input = new XTextBox();
            input.Text = "Dạ shop còn size M nha chị";
            input.Dock = DockStyle.Fill;
            input.Margin = new Padding(0, 0, Ui.S(10), 0);
            XButton go = new XButton(L.T("Dịch thử"), BtnStyle.Primary);
            go.Margin = new Padding(0, Ui.S(2), Ui.S(10), 0);
            XTextBox output = new XTextBox();
            output.ReadOnly = true;
            output.Fill = Theme.P.Hover;
            output.Dock = DockStyle.Fill;
            output.Margin = Padding.Empty;
            tryRow.Controls.Add(input, 0, 0);
            tryRow.Controls.Add(go, 1, 0);
            tryRow.Controls.Add(output, 2, 0);
            c.Full(tryRow);
            // Names the partner of the first enabled pair, the target the test translation uses.
            Label info = c.Help(L.F("Dịch như phím dịch đầu tiên (sang {0}) với văn phong đang chọn.", Langs.Name(cfg.FirstEnabledPair().Partner)));
            // Runs one test translation with the current settings; the button stays disabled until
            // it finishes.
            go.Click += async (s, e) =>
            {
                string src = input.Text.Trim();
                if (src == "") return;
                // Reads the key from App.Cfg; an empty key shows a message instead of calling the
                // API.
                if (App.Cfg.ApiKey == "") { output.Text = L.T("Chưa có API key (trang Chung)"); return; }
                go.Enabled = false;
                output.Text = L.T("Đang dịch…");
                TranslateRequest req = App.MakeRequest(cfg.MineFor(cfg.FirstEnabledPair().Partner), cfg.FirstEnabledPair().Partner, null, true, src, null, true);
                try
                {
                    // Runs on a thread pool thread; the disposal checks afterwards cover a page
                    // rebuilt while waiting.
                    TranslateResult res = await Task.Run(() => Gemini.Translate(req));
                    if (output.IsDisposed) return;
                    output.Text = res.Translation;
                    // Shows source and target codes, elapsed time and model: Ms 1234 becomes "1.2"
                    // seconds.
                    info.Text = Langs.Upper(res.Source) + " → " + Langs.Upper(res.Target) + "  ·  " +
                                L.F("{0} giây", (res.Ms / 1000.0).ToString("0.0")) + "  ·  " + res.Model;
                }
                catch (Exception x)
                {
                    if (output.IsDisposed) return;
                    output.Text = L.T("Lỗi: ") + x.Message;
                }
                if (!go.IsDisposed) go.Enabled = true;
            };
            b.Add(c);

            // Cho tự kiểm tra bấm nút Dịch thử từ bên ngoài.
            QcHook = () => ControlExt.PerformClickAsync(go);
        }

        // ============================================================= Từ điển

        void PageGlossary(PageBuilder b)
        {
            // The glossary table is refreshed in place on search and edits; the page itself is not
            // rebuilt, so the search box keeps its text and focus.
            b.Header(L.T("Từ điển riêng"), L.T("Các từ luôn được dịch đúng theo ý bạn"));
            XTextBox search = new XTextBox();
            search.Width = Ui.S(300);
            search.LeftGlyph = "\uE721";
            search.Placeholder = L.T("Tìm từ…");
            XButton add = new XButton(L.T("Thêm từ"), BtnStyle.Primary, "\uE710");
            XButton io = new XButton(L.T("Nhập từ file"), BtnStyle.Secondary);
            XButton ex = new XButton(L.T("Xuất file"), BtnStyle.Secondary);
            b.Toolbar(search, add, io, ex);

            Card c = b.NewCard();
            DictTable table = new DictTable();
            // The table is placed inside the card at a starting height; the card is resized to the
            // table after each refresh.
            table.SetBounds(Ui.S(6f), Ui.S(6), c.Width - Ui.S(12), Ui.S(100));
            table.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            c.Controls.Add(table);
            // Filters entries whose source, target or note contains the query, ignoring case; an
            // empty query shows them all.
            Action refresh = () =>
            {
                string q = search.Text.Trim().ToLowerInvariant();
                List<GlossaryEntry> shown = new List<GlossaryEntry>();
                foreach (GlossaryEntry e in App.Glossary.Items)
                {
                    if (q == "" || e.Source.ToLowerInvariant().Contains(q) || e.Target.ToLowerInvariant().Contains(q)
                        || e.Note.ToLowerInvariant().Contains(q))
                        shown.Add(e);
                }
                // Different empty messages for an empty glossary and for a search with no matches.
                table.EmptyText = App.Glossary.Items.Count == 0 ? L.T("Chưa có từ nào. Bấm “+ Thêm từ” để bắt đầu.") : L.T("Không tìm thấy từ nào.");
                table.SetRows(shown);
                c.Height = table.Height + Ui.S(12);
            };
            refresh();
            // Moves the card's layout cursor below the table.
            c.Y = table.Height + Ui.S(4);
            search.Changed += (s, e) => refresh();

            add.Click += (s, e) =>
            {
                using (GlossaryDialog d = new GlossaryDialog(null))
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    // The dialog's entry is added as is, without a duplicate check.
                    App.Glossary.Items.Add(d.Result);
                    App.Glossary.Save();
                    refresh();
                    FlashSaved(null);
                }
            };
            table.EditClicked += (e) =>
            {
                using (GlossaryDialog d = new GlossaryDialog(e))
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    // Copies the dialog's fields into the existing entry object rather than
                    // replacing it in the list.
                    e.Source = d.Result.Source;
                    e.Target = d.Result.Target;
                    e.Lang = d.Result.Lang;
                    e.Note = d.Result.Note;
                    App.Glossary.Save();
                    refresh();
                    FlashSaved(null);
                }
            };
            // Asks for confirmation before removing the entry object from the glossary.
            table.DeleteClicked += (e) =>
            {
                if (MessageBox.Show(this, L.F("Xoá “{0}” khỏi từ điển?", e.Source), "Fenlator",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                App.Glossary.Items.Remove(e);
                App.Glossary.Save();
                refresh();
                FlashSaved(null);
            };
            io.Click += (s, e) =>
            {
                using (OpenFileDialog d = new OpenFileDialog())
                {
                    d.Filter = L.T("File CSV (*.csv)|*.csv|Tất cả file|*.*");
                    d.Title = L.T("Nhập từ điển");
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        // ImportCsv returns the number of entries read; any exception becomes a
                        // warning and the table is left as it was.
                        int n = App.Glossary.ImportCsv(d.FileName);
                        refresh();
                        MessageBox.Show(this, L.F("Đã nhập {0} từ.", n), "Fenlator", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception x)
                    {
                        MessageBox.Show(this, L.T("Không đọc được file: ") + x.Message, "Fenlator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            };
            ex.Click += (s, e) =>
            {
                using (SaveFileDialog d = new SaveFileDialog())
                {
                    d.Filter = "File CSV (*.csv)|*.csv";
                    d.FileName = "tu-dien-dichnhanh.csv";
                    d.Title = L.T("Xuất từ điển");
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    try { App.Glossary.ExportCsv(d.FileName); FlashSaved(L.T("✓ Đã xuất file")); }
                    catch (Exception x)
                    {
                        MessageBox.Show(this, L.T("Không ghi được file: ") + x.Message, "Fenlator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            };
            // The CSV hint is added to the scroll host below the card, pulled Ui.S(6) up, and the
            // builder's Y is advanced past it.
            b.Add(c);
            Label hint = Ui.Lbl(L.T("File CSV gồm 4 cột: Từ gốc, Dịch thành, Ngôn ngữ (vd: en, zh hoặc all), Ghi chú. Mở được bằng Excel."), Ui.Small, Theme.P.Muted);
            hint.Location = new Point(b.Pad, b.Y - Ui.S(6));
            b.Host.Controls.Add(hint);
            b.Y += hint.Height;
        }

        // ============================================================== Lịch sử

        void PageHistory(PageBuilder b)
        {
            b.Header(L.T("Lịch sử dịch"), L.F("{0} lần dịch gần nhất", HistoryStore.Max));
            XTextBox search = new XTextBox();
            search.Width = Ui.S(330);
            search.LeftGlyph = "\uE721";
            search.Placeholder = L.T("Tìm trong lịch sử…");
            XDropdown filter = new XDropdown();
            filter.Width = Ui.S(200);
            // fcodes follows the dropdown items; index 0 with an empty code means all languages.
            List<string> fcodes = new List<string> { "" };
            filter.Items.Add(L.T("Tất cả ngôn ngữ"));
            foreach (HistoryItem h in App.History.Items)
            {
                // Offers each language seen in history, normalized, skipping empty codes, the
                // user's own language and codes already listed.
                foreach (string code in new[] { Langs.Norm(h.Src), Langs.Norm(h.Dst) })
                {
                    if (code == "" || code == App.Cfg.MyLanguage || fcodes.Contains(code)) continue;
                    fcodes.Add(code);
                    filter.Items.Add(Langs.Name(code));
                }
            }
            filter.SetSilently(0);
            XButton clear = new XButton(L.T("Xoá lịch sử"), BtnStyle.Danger, "\uE74D");
            b.Toolbar(search, filter, clear);
            // After Toolbar has placed the controls, the search box is stretched to end Ui.S(10)
            // before the filter, but never below Ui.S(200).
            search.Width = Math.Max(Ui.S(200), filter.Left - b.Pad - Ui.S(10));
            search.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            HistoryList list = new HistoryList();
            list.MyLang = App.Cfg.MyLanguage;
            // Keeps items whose source or target matches the chosen language and whose original or
            // translation contains the query, ignoring case.
            Action refresh = () =>
            {
                string q = search.Text.Trim().ToLowerInvariant();
                string flang = fcodes[Math.Max(0, filter.SelectedIndex)];
                List<HistoryItem> shown = new List<HistoryItem>();
                foreach (HistoryItem h in App.History.Items)
                {
                    if (flang != "" && !Langs.Same(h.Src, flang) && !Langs.Same(h.Dst, flang)) continue;
                    if (q != "" && !h.Original.ToLowerInvariant().Contains(q) && !h.Translation.ToLowerInvariant().Contains(q)) continue;
                    shown.Add(h);
                }
                list.SetItems(shown);
            };
            refresh();
            // Registered so OnHistoryChanged can refresh this list while this page stays open.
            historyRefresh = refresh;
            search.Changed += (s, e) => refresh();
            filter.SelectedIndexChanged += (s, e) => refresh();
            // Nothing happens on an empty history; otherwise the user is asked to confirm before
            // the history is cleared.
            clear.Click += (s, e) =>
            {
                if (App.History.Items.Count == 0) return;
                if (MessageBox.Show(this, L.T("Xoá toàn bộ lịch sử dịch?"), "Fenlator", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    App.History.Clear();
            };
            list.CopyClicked += (it) =>
            {
                // Copies the translation, not the original, and confirms in the footer.
                Clip.SetText(it.Translation);
                FlashSaved(L.T("✓ Đã sao chép bản dịch"));
            };
            list.ItemClicked += (it) =>
            {
                // Reopens the entry as a translation popup at the mouse position, rebuilt from the
                // stored fields.
                App.ShowPopup(new TranslateResult { Source = it.Src, Target = it.Dst, Original = it.Original, Translation = it.Translation, Image = it.Image, Fix = it.Fix },
                    IntPtr.Zero, true, Cursor.Position);
            };
            b.AddControl(list);
        }

        // ================================================================= Ủng hộ

        void PageDonate(PageBuilder b)
        {
            Palette p = Theme.P;
            b.Header(L.T("Ủng hộ & góp ý"), L.T("Fenlator miễn phí. Một ly cà phê hay một lời góp ý đều giúp app tốt hơn mỗi ngày"));

            DonateHero hero = new DonateHero(L.T("Bạn thấy Fenlator hữu ích?"),
                L.T("Mình làm Fenlator miễn phí và dành thời gian rảnh để sửa lỗi, thêm tính năng. Nếu app giúp bạn chat với khách nước ngoài nhẹ nhàng hơn, một ly cà phê sẽ là động lực rất lớn để mình làm tiếp. Cảm ơn bạn!"), b.Width);
            // The hero and the bank ticket are sized to the builder's full width.
            b.AddControl(hero);

            // The bank ticket appears only if bank details exist; otherwise a banner explains how
            // to fill them in.
            if (Donate.HasBank)
            {
                int w = b.Width;
                // Shared copy action for the ticket's fields: copies text and names what was
                // copied in the footer.
                Action<string, string> copy = (text, what) =>
                {
                    Clip.SetText(text);
                    FlashSaved(L.F("✓ Đã sao chép {0}", what));
                };
                DonateTicket ticket = new DonateTicket(w, copy, () => SaveQr());
                b.AddControl(ticket);
            }
            else
            {
                InfoBanner nobank = new InfoBanner(L.T("Chưa có thông tin ủng hộ. Tác giả: điền vào src\\Donate.cs và lưu mã QR thành donate-qr.png cạnh build.bat, rồi chạy build.bat."), b.Width);
                b.AddControl(nobank);
            }

            // The phone-number card appears only when Donate.HasMomo is set; the shown and copied
            // number is trimmed.
            if (Donate.HasMomo)
            {
                Card mc = b.NewCard();
                mc.Title(L.T("Ví MoMo"));
                Label phone = Ui.Lbl(Donate.MomoPhone.Trim(), Ui.BodyBold, p.Text);
                mc.At(phone, 0);
                XButton cp = new XButton("", BtnStyle.Ghost, "\uE8C8");
                // The copy button is centred vertically beside the number.
                cp.Location = new Point(phone.Right + Ui.S(6), phone.Top + (phone.Height - cp.Height) / 2);
                cp.Click += (s, e) => { Clip.SetText(Donate.MomoPhone.Trim()); FlashSaved(L.T("✓ Đã sao chép số MoMo")); };
                mc.Controls.Add(cp);
                mc.Space(Math.Max(phone.Height, cp.Height) + Ui.S(8));
                b.Add(mc);
            }

            // Each link button is added only when its URL is non-blank after trimming, placed left
            // to right.
            if (Donate.HasOnline)
            {
                Card oc = b.NewCard();
                oc.Title(L.T("Ủng hộ từ nước ngoài"));
                int x = 0;
                if (Donate.BuyMeACoffeeUrl.Trim() != "")
                {
                    XButton bmc = new XButton("Buy me a coffee", BtnStyle.Primary, "☕");
                    bmc.Click += (s, e) => App.OpenUrl(Donate.BuyMeACoffeeUrl.Trim());
                    oc.At(bmc, x);
                    // x advances only after the first button, so the second one starts at 0 when
                    // the first is missing.
                    x += bmc.Width + Ui.S(10);
                }
                if (Donate.PayPalUrl.Trim() != "")
                {
                    XButton pp = new XButton("PayPal", BtnStyle.Secondary);
                    pp.Click += (s, e) => App.OpenUrl(Donate.PayPalUrl.Trim());
                    oc.At(pp, x);
                }
                // Fixed Ui.S(44) of vertical space for the button row.
                oc.Space(Ui.S(44));
                b.Add(oc);
            }

            Card fc = b.NewCard();
            IconTitle ft = new IconTitle("\uE715", L.T("Góp ý & báo lỗi"), L.T("Gặp lỗi, muốn thêm tính năng hay có ý tưởng hay? Gửi email cho mình, mình đọc hết và trả lời sớm nhất có thể."), p.AccentSoft, p.Accent, fc.Inner);
            fc.At(ft, 0);
            fc.Space(ft.Height + Ui.S(14));
            Label mail = Ui.Lbl(Donate.ContactEmail, Ui.BodyBold, p.Text);
            // The email, the buttons and the log hint are indented Ui.S(60) from the card padding.
            mail.Location = new Point(fc.Pad + Ui.S(60), fc.Y);
            fc.Controls.Add(mail);
            XButton copyMail = new XButton("", BtnStyle.Ghost, "\uE8C8");
            copyMail.Location = new Point(mail.Right + Ui.S(6), mail.Top + (mail.Height - copyMail.Height) / 2);
            copyMail.Click += (s, e) => { Clip.SetText(Donate.ContactEmail); FlashSaved(L.T("✓ Đã sao chép email")); };
            fc.Controls.Add(copyMail);
            fc.Space(Math.Max(mail.Height, copyMail.Height) + Ui.S(10));
            XButton sendMail = new XButton(L.T("Gửi email góp ý"), BtnStyle.Primary, "\uE715");
            sendMail.Click += (s, e) => App.SendFeedback();
            fc.At(sendMail, Ui.S(60));
            XButton openLog = new XButton(L.T("Mở thư mục log"), BtnStyle.Secondary, "\uE838");
            openLog.Location = new Point(sendMail.Right + Ui.S(10), sendMail.Top);
            openLog.Click += (s, e) => App.OpenUrl(Paths.DataDir);
            fc.Controls.Add(openLog);
            fc.Space(sendMail.Height + Ui.S(12));
            string logHelp = L.T("Khi báo lỗi, gửi kèm ảnh chụp màn hình và file error.log, probe.log trong thư mục log để mình sửa nhanh hơn. Đừng gửi file settings.json vì trong đó có API key của bạn.");
            int logW = fc.Inner - Ui.S(60);
            Label logHint = Ui.Lbl(logHelp, Ui.Small, p.Muted);
            logHint.AutoSize = false;
            // The hint has a fixed width and a measured height so the text wraps.
            logHint.SetBounds(fc.Pad + Ui.S(60), fc.Y, logW, Ui.MeasureHeight(logHelp, Ui.Small, logW) + Ui.S(2));
            fc.Controls.Add(logHint);
            fc.Space(logHint.Height + Ui.S(8));
            b.Add(fc);

            Card shc = b.NewCard();
            IconTitle sht = new IconTitle("\uEB52", L.T("Giới thiệu Fenlator cho bạn bè"), L.T("Không tiện chuyển khoản? Chia sẻ Fenlator cho bạn bè, nhóm bán hàng cũng là một cách ủng hộ tuyệt vời."), p.OrangeSoft, p.Orange, shc.Inner);
            shc.At(sht, 0);
            shc.Space(sht.Height + Ui.S(12));
            XButton copyShare = new XButton(L.T("Sao chép lời giới thiệu"), BtnStyle.Secondary, "\uE8C8");
            copyShare.Click += (s, e) => { Clip.SetText(Donate.ShareText); FlashSaved(L.T("✓ Đã sao chép lời giới thiệu")); };
            shc.At(copyShare, Ui.S(60));
            shc.Space(copyShare.Height + Ui.S(8));
            b.Add(shc);

            Label thanks = new Label();
            thanks.AutoSize = false;
            thanks.Font = Ui.Small;
            thanks.ForeColor = p.Muted;
            thanks.TextAlign = ContentAlignment.MiddleCenter;
            thanks.Text = L.T("Cảm ơn bạn đã dùng Fenlator ♥");
            thanks.Height = Ui.S(26);
            // Full-width centred closing line at a fixed Ui.S(26) height.
            b.AddControl(thanks);
        }

        /// <summary>
        /// Saves the QR image as PNG to a file the user picks, starting on the desktop. With no QR
        /// image nothing happens; errors show a warning.
        /// </summary>
        void SaveQr()
        {
            if (Donate.Qr == null) return;
            try
            {
                using (SaveFileDialog d = new SaveFileDialog())
                {
                    d.FileName = "Fenlator-ung-ho-QR.png";
                    d.Filter = L.T("Ảnh PNG (*.png)|*.png");
                    d.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    Donate.Qr.Save(d.FileName, System.Drawing.Imaging.ImageFormat.Png);
                    FlashSaved(L.T("✓ Đã lưu mã QR"));
                }
            }
            catch (Exception x)
            {
                MessageBox.Show(this, L.T("Không lưu được ảnh: ") + x.Message, "Fenlator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ============================================================== Giới thiệu

        void PageAbout(PageBuilder b)
        {
            b.Header(L.T("Giới thiệu"), null);
            Card c = b.NewCard();
            LogoBlock logo = new LogoBlock();
            // Logo spans the card's inner width and stretches with it.
            logo.Width = c.Inner;
            logo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            c.At(logo, 0);
            c.Space(logo.Height + Ui.S(10));
            c.Help(L.T("Bôi đen chữ rồi gõ nhanh Ctrl 2 lần để dịch qua lại giữa tiếng Việt và ngôn ngữ của người bạn đang nhắn tin. Dùng Google Gemini, chạy được trong Zalo, WeChat, Telegram, Messenger và hầu hết ứng dụng khác."));
            b.Add(c);

            c = b.NewCard();
            c.Title(L.T("Cách dùng"));
            // Three steps embed the current read, region and fix hotkeys in their display form.
            string[] steps = {
                L.T("Bôi đen đoạn cần dịch (Ctrl+A để chọn hết ô nhập)."),
                L.T("Gõ nhanh Ctrl 2 lần (hoặc phím tắt bạn đã đặt ở trang Ngôn ngữ & phím tắt)."),
                L.T("Chữ bạn tự gõ được thay bằng bản dịch. Tin nhắn người khác gửi thì bản dịch hiện trong hộp dịch, có nút Trả lời."),
                L.F("Chỉ muốn xem bản dịch (tin nhắn, bài viết, trang web)? Bôi đen rồi bấm {0}: bản dịch hiện trong hộp dịch, kéo đi đâu cũng được, đóng bằng ✕ hoặc Esc.", Hotkey.Parse(App.Cfg.ReadHotkey).Display()),
                L.F("Không bôi đen được? Chuột phải → Sao chép rồi gõ phím tắt, hoặc bấm {0} để kéo chọn vùng màn hình.", Hotkey.Parse(App.Cfg.RegionHotkey).Display()),
                L.F("Gõ tiếng Anh, tiếng Trung bị sai chính tả? Bôi đen rồi bấm {0} để app sửa lại cho đúng (không dịch).", Hotkey.Parse(App.Cfg.FixHotkey).Display()),
                L.T("Không ưng bản dịch? Bấm Ctrl+Z để lấy lại câu cũ.")
            };
            for (int i = 0; i < steps.Length; i++)
            {
                // Each step is a number badge with a wrapped label indented Ui.S(40).
                NumberDot n = new NumberDot(i + 1);
                c.At(n, 0);
                int txtW = c.Inner - Ui.S(40);
                Label lb = Ui.Lbl(steps[i], Ui.Body, Theme.P.Text);
                lb.AutoSize = false;
                // Label height is measured for the wrapped width; the row advances by the taller
                // of badge and label plus Ui.S(10).
                int lbH = Ui.MeasureHeight(steps[i], Ui.Body, txtW) + Ui.S(2);
                lb.SetBounds(c.Pad + Ui.S(40), c.Y + Ui.S(2), txtW, lbH);
                lb.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                c.Controls.Add(lb);
                c.Space(Math.Max(n.Height, lbH) + Ui.S(10));
            }
            b.Add(c);

            c = b.NewCard();
            c.Title(L.T("Quyền riêng tư"));
            c.Help(L.T("Fenlator chỉ theo dõi phím Ctrl / Shift / Alt để nhận biết gõ đúp, không lưu hay gửi phím nào. " +
                   "Chỉ đoạn chữ hoặc vùng ảnh bạn chủ động chọn mới được gửi tới Google Gemini để dịch. " +
                   "API key, cài đặt, lịch sử và từ điển chỉ lưu trên máy này."));
            b.Add(c);

            c = b.NewCard();
            c.Title(L.T("Ủng hộ & góp ý"));
            c.Help(L.F("Fenlator miễn phí. Muốn góp ý, báo lỗi ({0}) hay mời tác giả một ly cà phê, mở trang Ủng hộ & góp ý nhé.", Donate.ContactEmail));
            XButton goDonate = new XButton(L.T("Mở trang Ủng hộ & góp ý"), BtnStyle.Primary, "\uEB52");
            // Opens the donate page through the sidebar's page constant, which also scrolls to the
            // top.
            goDonate.Click += (s, e) => ShowPage(Sidebar.DonatePage);
            c.At(goDonate, 0);
            c.Space(goDonate.Height + Ui.S(8));
            b.Add(c);

            c = b.NewCard();
            c.Title(L.T("Dữ liệu"));
            XButton open = new XButton(L.T("Mở thư mục dữ liệu"), BtnStyle.Secondary, "\uE838");
            open.Click += (s, e) => App.OpenUrl(Paths.DataDir);
            XButton openLog = new XButton(L.T("Xem log lỗi"), BtnStyle.Secondary, "\uE946");
            // Opens the log file if it exists; otherwise a footer flash reports there are no
            // errors yet.
            openLog.Click += (s, e) =>
            {
                if (System.IO.File.Exists(Paths.LogFile)) App.OpenUrl(Paths.LogFile);
                else FlashSaved(L.T("✓ Chưa có lỗi nào"));
            };
            c.At(open, 0);
            openLog.Location = new Point(open.Right + Ui.S(10), c.Y);
            c.Controls.Add(openLog);
            c.Space(open.Height + Ui.S(8));
            // Shows the data folder path as plain text under the buttons.
            c.Help(Paths.DataDir);
            b.Add(c);
        }
    }
}
