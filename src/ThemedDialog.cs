/*
 * A base dialog stacks its controls from the top down, using Y as a running position. Subclasses
 * call AddLabel, AddHelp and AddFull in display order, then call AddButtons last, which adds the
 * buttons and sets the client height to the final Y. The OK button and Enter accept only when
 * CheckInput returns true, while Cancel and Escape close with DialogResult.Cancel. Each subclass
 * fills its public Result inside CheckInput, so Result is set only after input passes the check.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Fenlator
{
    internal class ThemedDialog : Form
    {
        /// <summary>
        /// The top of the next control added; each Add method moves it down by that control's
        /// height plus spacing.
        /// </summary>
        protected int Y;
        protected readonly int Pad = Ui.S(22);
        protected XButton OkBtn, CancelBtn;

        public ThemedDialog(string title, int width)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            KeyPreview = true;
            BackColor = Theme.P.Card;
            ForeColor = Theme.P.Text;
            Font = Ui.Body;
            if (App.AppIcon != null) Icon = App.AppIcon;
            // The height is temporary; AddButtons replaces it with the laid-out height.
            ClientSize = new Size(width, Ui.S(200));
            Y = Ui.S(18);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.TitleBar(Handle);
        }

        protected Label AddLabel(string text)
        {
            Label l = Ui.Lbl(text, Ui.BodyBold, Theme.P.Text);
            l.Location = new Point(Pad, Y);
            Controls.Add(l);
            Y += l.Height + Ui.S(6);
            return l;
        }

        protected Label AddHelp(string text)
        {
            // The label has a fixed width and its height is measured for wrapped text, so long
            // help text takes several lines and does not widen the dialog.
            int w = ClientSize.Width - Pad * 2;
            Label l = Ui.Lbl(text, Ui.Small, Theme.P.Muted);
            l.AutoSize = false;
            l.SetBounds(Pad, Y, w, Ui.MeasureHeight(text, Ui.Small, w) + Ui.S(2));
            Controls.Add(l);
            Y += l.Height + Ui.S(8);
            return l;
        }

        protected void AddFull(Control c)
        {
            c.SetBounds(Pad, Y, ClientSize.Width - Pad * 2, c.Height);
            Controls.Add(c);
            Y += c.Height + Ui.S(14);
        }

        /// <summary>
        /// The buttons are right-aligned, with Cancel to the left of OK, and this method must run
        /// after every other control because it sets the final client height.
        /// </summary>
        protected void AddButtons(string okText)
        {
            Y += Ui.S(4);
            OkBtn = new XButton(okText, BtnStyle.Primary);
            CancelBtn = new XButton(L.T("Huỷ"), BtnStyle.Secondary);
            OkBtn.Location = new Point(ClientSize.Width - Pad - OkBtn.Width, Y);
            CancelBtn.Location = new Point(OkBtn.Left - Ui.S(10) - CancelBtn.Width, Y);
            OkBtn.Click += delegate { if (CheckInput()) { DialogResult = DialogResult.OK; Close(); } };
            CancelBtn.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(OkBtn);
            Controls.Add(CancelBtn);
            Y += OkBtn.Height + Pad;
            ClientSize = new Size(ClientSize.Width, Y);
        }

        protected virtual bool CheckInput() { return true; }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return true;
            }
            // Enter is not intercepted in a multiline text box or in a HotkeyBox, so those
            // controls receive the key.
            if (keyData == Keys.Return && !(ActiveControl is TextBox && ((TextBox)ActiveControl).Multiline) && !(ActiveControl is HotkeyBox))
            {
                if (CheckInput()) { DialogResult = DialogResult.OK; Close(); }
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    internal class GlossaryDialog : ThemedDialog
    {
        private readonly XTextBox src, dst, note;
        private readonly XDropdown lang;
        /// <summary>
        /// Kept index-for-index with lang.Items, with "all" at index 0, so a dropdown index maps
        /// straight to a language code.
        /// </summary>
        private readonly System.Collections.Generic.List<string> codes = new System.Collections.Generic.List<string>();
        private readonly Label err;
        public GlossaryEntry Result;

        public GlossaryDialog(GlossaryEntry e) : base(e == null ? L.T("Thêm từ") : L.T("Sửa từ"), Ui.S(460))
        {
            AddLabel(L.T("Từ gốc"));
            src = new XTextBox();
            src.Placeholder = L.T("Ví dụ: áo thun");
            AddFull(src);

            AddLabel(L.T("Dịch thành"));
            dst = new XTextBox();
            dst.Placeholder = L.T("Ví dụ: T-shirt (để trống = giữ nguyên)");
            AddFull(dst);

            AddLabel(L.T("Áp dụng cho ngôn ngữ"));
            lang = new XDropdown();
            codes.Add("all");
            lang.Items.Add(L.T("Tất cả ngôn ngữ"));
            foreach (Lang dl in Langs.All)
            {
                // The user's own language is not offered as a target.
                if (dl.Code == App.Cfg.MyLanguage) continue;
                codes.Add(dl.Code);
                lang.Items.Add(Langs.Name(dl.Code));
            }
            AddFull(lang);

            AddLabel(L.T("Ghi chú"));
            note = new XTextBox();
            note.Placeholder = L.T("Không bắt buộc");
            AddFull(note);

            err = Ui.Lbl("", Ui.Small, Theme.P.Danger);
            // Placed in the gap left below the last field, before AddButtons moves Y further down.
            err.Location = new Point(Pad, Y - Ui.S(8));
            Controls.Add(err);

            AddButtons(L.T("Lưu"));

            if (e != null)
            {
                src.Text = e.Source;
                dst.Text = e.Target;
                note.Text = e.Note;
                int i = codes.IndexOf(e.Lang);
                // If a stored code is not in the list, for example because it is now the user's
                // own language, the dropdown falls back to all languages.
                lang.SetSilently(i >= 0 ? i : 0);
            }
            else lang.SetSilently(0);

            Shown += delegate { src.Box.Focus(); };
        }

        protected override bool CheckInput()
        {
            if (src.Text.Trim() == "")
            {
                err.Text = L.T("Chưa nhập từ gốc");
                err.Size = err.PreferredSize;
                src.Box.Focus();
                return false;
            }
            Result = new GlossaryEntry();
            Result.Source = src.Text.Trim();
            Result.Target = dst.Text.Trim();
            // A SelectedIndex of -1 maps to index 0, which is "all".
            Result.Lang = codes[Math.Max(0, lang.SelectedIndex)];
            Result.Note = note.Text.Trim();
            return true;
        }
    }

    internal class HotkeyDialog : ThemedDialog
    {
        private readonly HotkeyBox box;
        public Hotkey Result;

        public HotkeyDialog(Hotkey current) : base(L.T("Đổi phím tắt"), Ui.S(440))
        {
            AddHelp(L.T("Bấm tổ hợp phím mới. Cần có Ctrl, Alt hoặc Shift, ví dụ Ctrl + Alt + E."));
            box = new HotkeyBox();
            box.Height = Ui.S(44);
            // A double hotkey is not shown, so the box starts empty and the user must record a new
            // one.
            box.Value = (current != null && !current.IsDouble) ? current : null;
            AddFull(box);
            AddButtons(L.T("Lưu"));
            Shown += delegate { box.Focus(); box.Recording = true; };
        }

        protected override bool CheckInput()
        {
            // If the box is empty, the dialog stays open and recording starts again.
            if (box.Value == null) { box.Recording = true; return false; }
            Result = box.Value;
            return true;
        }
    }

    internal class AppPickerDialog : ThemedDialog
    {
        private readonly ListBox list;
        private readonly XTextBox manual;
        /// <summary>
        /// Kept index-for-index with titles and with the list items; DrawItem and
        /// SelectedIndexChanged rely on this.
        /// </summary>
        private readonly System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
        private readonly System.Collections.Generic.List<string> titles = new System.Collections.Generic.List<string>();
        public string Result;

        public AppPickerDialog() : base(L.T("Thêm ứng dụng"), Ui.S(480))
        {
            AddHelp(L.T("Chọn một ứng dụng đang mở, hoặc gõ tên tiến trình (tên file .exe, không cần đuôi)."));

            list = new ListBox();
            list.BorderStyle = BorderStyle.FixedSingle;
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.ItemHeight = Ui.S(38);
            list.Height = Ui.S(38) * 6 + 2;
            list.BackColor = Theme.P.Input;
            list.ForeColor = Theme.P.Text;
            list.IntegralHeight = false;
            list.DrawItem += DrawItem;
            list.DoubleClick += delegate { if (list.SelectedIndex >= 0 && CheckInput()) { DialogResult = DialogResult.OK; Close(); } };
            list.SelectedIndexChanged += delegate { if (list.SelectedIndex >= 0) manual.Text = names[list.SelectedIndex]; };

            // Only the first window title is kept for each process name, compared
            // case-insensitively, so several windows of one program give a single row.
            System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int me = System.Diagnostics.Process.GetCurrentProcess().Id;
            try
            {
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses())
                {
                    // Some process properties can throw, for example when a process has exited;
                    // that process is skipped, and each Process object is disposed either way.
                    try
                    {
                        // Skips this program and any process without a titled main window.
                        if (p.Id == me || p.MainWindowHandle == IntPtr.Zero || string.IsNullOrEmpty(p.MainWindowTitle)) continue;
                        if (!seen.Add(p.ProcessName)) continue;
                        names.Add(p.ProcessName);
                        titles.Add(p.MainWindowTitle);
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
            }
            catch { }
            for (int i = 0; i < names.Count; i++) list.Items.Add(names[i]);
            AddFull(list);

            AddLabel(L.T("Tên tiến trình"));
            manual = new XTextBox();
            manual.Placeholder = L.T("Ví dụ: Zalo");
            AddFull(manual);
            AddButtons(L.T("Thêm"));
        }

        private void DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            Palette p = Theme.P;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush b = new SolidBrush(sel ? p.AccentSoft : p.Input)) e.Graphics.FillRectangle(b, e.Bounds);
            Rectangle left = new Rectangle(e.Bounds.X + Ui.S(10), e.Bounds.Y, Ui.S(150), e.Bounds.Height);
            Draw.TextLeft(e.Graphics, names[e.Index], Ui.BodyBold, left, p.Text);
            // The right column starts after the fixed-width name column and holds the window title
            // in muted text.
            Rectangle right = new Rectangle(left.Right + Ui.S(8), e.Bounds.Y, e.Bounds.Width - left.Width - Ui.S(28), e.Bounds.Height);
            Draw.TextLeft(e.Graphics, titles[e.Index], Ui.Small, right, p.Muted);
        }

        protected override bool CheckInput()
        {
            string v = manual.Text.Trim();
            // Removes a typed ".exe" ending in any letter case; for example, "Zalo.EXE" becomes
            // "Zalo".
            if (v.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) v = v.Substring(0, v.Length - 4);
            if (v == "") { manual.Box.Focus(); return false; }
            Result = v;
            return true;
        }
    }
}
