/*
 * Custom WinForms controls that draw themselves from the Theme.P palette through the Draw helpers.
 * Most controls here share one paint pattern: PaintBack, then Draw.Smooth, then shapes and text.
 * Their input handlers change a small piece of state, call Invalidate and raise their own event.
 * Card lays out children from top to bottom with a running Y cursor that each add helper advances,
 * and Finish turns that cursor into the card's height. HotkeyBox pairs every change of its
 * recording state with App.SuspendHotkeys, including when it loses focus or is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Fenlator {
    //  ─────────────────────  RADIO OPTION  ─────────────────────
    //  Mỗi lựa chọn một chấm tròn, chỉ một được bật trong nhóm;
    //  bấm vào cả chữ lẫn chấm đều được.
    internal class RadioOption : XControl {
        /// <summary>
        /// Only the Checked setter writes chk. That setter keeps at most one checked option per
        /// Group among the siblings in the same Parent.
        /// </summary>
        bool chk;
        public string Group = "";

        public RadioOption(string text, string group) {
            Text = text;
            Group = group;
            TabStop = true;
            // The width covers the Ui.S(20) dot, a gap and the measured text, so a click anywhere
            // on the label lands on the control.
            Size = new Size(Ui.S(30) + Ui.Measure(text, Ui.Body).Width, Ui.S(30));
        }

        public bool Checked {
            get { return chk; }
            set {
                // This early return stops the sibling loop from recursing back into options that
                // are already unchecked. It also means clicking an already checked option raises
                // no event.
                if (chk == value) return;
                chk = value;
                // Only checking clears the others, so a group can end up with nothing checked. An
                // option that has no Parent yet unchecks nobody.
                if (chk && Parent != null) {
                    foreach (Control c in Parent.Controls) {
                        RadioOption o = c as RadioOption;
                        // Each cleared sibling raises its own CheckedChanged before this option
                        // raises its event.
                        if (o != null && o != this && o.Group == Group) o.Checked = false;
                    }
                }
                Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler CheckedChanged;

        /// <summary>
        /// A click only ever checks the option, never unchecks it.
        /// </summary>
        protected override void OnClick(EventArgs e) { Checked = true; base.OnClick(e); }
        protected override void OnKeyUp(KeyEventArgs e) {
            if (e.KeyCode == Keys.Space) Checked = true;
            base.OnKeyUp(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            Palette p = Theme.P;
            int d = Ui.S(20);
            float cy = (Height - d) / 2f;
            // The checked look is three concentric circles: an accent disc, a card-coloured hole
            // inset by Ui.S(3), and an accent dot inset by Ui.S(5.5f).
            if (chk) {
                using (SolidBrush bb = new SolidBrush(p.Accent))
                    g.FillEllipse(bb, 1, cy, d, d);
                using (SolidBrush hole = new SolidBrush(p.Card))
                    g.FillEllipse(hole, 1 + Ui.S(3), cy + Ui.S(3), d - Ui.S(6), d - Ui.S(6));
                using (SolidBrush dot = new SolidBrush(p.Accent))
                    g.FillEllipse(dot, 1 + Ui.S(5.5f), cy + Ui.S(5.5f), d - Ui.S(11), d - Ui.S(11));
            } else {
                using (SolidBrush bb = new SolidBrush(p.Card))
                    g.FillEllipse(bb, 1, cy, d, d);
                // The unchecked outline turns to the accent colour while hover is set.
                using (Pen pen = new Pen(hover ? p.Accent : p.ToggleOffBorder, 1.5f))
                    g.DrawEllipse(pen, 1, cy, d, d);
            }
            // The text starts after the dot plus a Ui.S(9) gap.
            Draw.TextLeft(g, Text, Ui.Body,
                new Rectangle(d + Ui.S(9), 0, Width - d - Ui.S(9), Height), p.Text);
        }
    }

    //  ─────────────────────  CHIP (nhãn đóng được)  ─────────────────────
    //  Hiện một nhãn chữ, bấm X để gỡ đi.
    internal class Chip : XControl {
        /// <summary>
        /// xHover tracks whether the pointer is over XRect, and the chip repaints only when that
        /// changes.
        /// </summary>
        bool xHover;
        public event EventHandler RemoveClick;

        public Chip(string text) {
            Text = text;
            // The extra Ui.S(46) covers the Ui.S(14) left inset and the Ui.S(30) strip that the X
            // uses on the right.
            Size = new Size(Ui.Measure(text, Ui.Body).Width + Ui.S(46), Ui.S(32));
        }
        /// <summary>
        /// XRect is a full-height strip Ui.S(26) wide, ending Ui.S(4) before the right edge.
        /// </summary>
        Rectangle XRect { get { return new Rectangle(Width - Ui.S(30), 0, Ui.S(26), Height); } }

        protected override void OnMouseMove(MouseEventArgs e) {
            bool x = XRect.Contains(e.Location);
            if (x != xHover) { xHover = x; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { xHover = false; base.OnMouseLeave(e); }
        protected override void OnMouseClick(MouseEventArgs e) {
            // Only clicks inside XRect raise RemoveClick. The chip does not remove itself, so a
            // subscriber has to take it out of its container.
            if (XRect.Contains(e.Location) && RemoveClick != null) RemoveClick(this, EventArgs.Empty);
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            Palette p = Theme.P;
            // A corner radius of Height/2 gives a pill shape. When disabled, the chip is drawn
            // with the card fill and muted text.
            Draw.Box(g, new Rectangle(0, 0, Width, Height), Height / 2, Enabled ? p.Hover : p.Card, p.Border, 1f);
            Draw.TextLeft(g, Text, Ui.Body,
                new Rectangle(Ui.S(14), 0, Width - Ui.S(44), Height), Enabled ? p.Text : p.Muted);
            Draw.Icon(g, "\uE711", XRect, xHover ? p.Danger : p.Muted, 7.5f);
        }
    }

    //  ─────────────────────  TONE TILE  ─────────────────────
    //  Mỗi ô một biểu tượng + tiêu đề + phụ đề.
    internal class ToneTile : XControl {
        /// <summary>
        /// Key lets a Picked handler tell the tiles apart.
        /// </summary>
        public readonly string Key;
        public readonly string GlyphCode;
        public readonly string Title;
        public readonly string Desc;
        /// <summary>
        /// Clicking never sets sel. A Picked handler has to set IsSelected on this tile and clear
        /// it on the others.
        /// </summary>
        bool sel;
        public event EventHandler Picked;

        public ToneTile(string key, string glyph, string title, string desc) {
            Key = key; GlyphCode = glyph; Title = title; Desc = desc;
            TabStop = true;
            // Only the height is fixed here; the container decides the width.
            Height = Ui.S(104);
        }
        public bool IsSelected {
            get { return sel; }
            set { sel = value; Invalidate(); }
        }
        protected override void OnClick(EventArgs e) {
            if (Picked != null) Picked(this, EventArgs.Empty);
            base.OnClick(e);
        }
        protected override void OnKeyUp(KeyEventArgs e) {
            // Space and Return go through OnClick, so the keyboard raises Picked and Click just as
            // the mouse does.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) OnClick(EventArgs.Empty);
            base.OnKeyUp(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            Palette p = Theme.P;
            Rectangle r = new Rectangle(0, 0, Width, Height);
            if (sel) {
                // A selected tile gets a soft accent fill and a 2f accent border. Otherwise hover
                // changes both the fill and the border.
                Draw.Box(g, r, Ui.S(8), p.AccentSoft, p.Accent, 2f);
            } else {
                Draw.Box(g, r, Ui.S(8), hover ? p.Hover : p.Card, hover ? p.InputBorder : p.Border, 1f);
            }
            Draw.Icon(g, GlyphCode, new Rectangle(0, Ui.S(12), Width, Ui.S(26)),
                sel ? p.Accent : p.Text, 15f);
            Draw.TextCenter(g, Title, Ui.BodyBold,
                new Rectangle(0, Ui.S(42), Width, Ui.S(24)), sel ? p.AccentSoftText : p.Text);
            // The description sits below the title, wraps, and ends in an ellipsis when it
            // overflows.
            Draw.Text(g, Desc, Ui.Small,
                new Rectangle(Ui.S(6), Ui.S(66), Width - Ui.S(12), Height - Ui.S(70)),
                p.SubText, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            FocusRing(g, Ui.S(8));
        }
    }

    //  ─────────────────────  XSLIDER  ─────────────────────
    internal class XSlider : XControl {
        /// <summary>
        /// The defaults are a range of 150 to 1000 in steps of 50, starting at 400. Changing these
        /// public fields does not re-clamp val.
        /// </summary>
        public int Min = 150, Max = 1000, Step = 50;
        int val = 400;
        bool drag;

        public XSlider() { Size = new Size(Ui.S(300), Ui.S(30)); TabStop = true; }

        public int Value {
            get { return val; }
            set {
                // The value is clamped first, then snapped to the nearest Step counted from Min.
                // Math.Round sends midpoints to the even number: with Min 150, 437 gives 5.74 and
                // snaps to 450, while 375 gives 4.5, which rounds to 4, so 350.
                int v = Math.Max(Min, Math.Min(Max, value));
                v = Min + (int)Math.Round((double)(v - Min) / Step) * Step;
                // When Max - Min is not a multiple of Step, snapping can overshoot Max. For
                // example, with Min 0, Max 90 and Step 50, 80 snaps to 100 and is pulled back to
                // 90 here.
                v = Math.Min(Max, v);
                // No repaint or event happens when the snapped value is unchanged.
                if (v == val) return;
                val = v; Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler ValueChanged;

        /// <summary>
        /// Pad insets the track, so the Ui.S(20) knob stays inside the control at both ends.
        /// </summary>
        int Pad { get { return Ui.S(11); } }
        void SetFromX(int x) {
            // The x position becomes a fraction t of the track, and Max(1, …) avoids dividing by
            // zero on a very narrow control. Dragging past either end gives a t outside 0..1, and
            // the Value setter clamps the result.
            double t = (double)(x - Pad) / Math.Max(1, Width - Pad * 2);
            // For example, a click at the track's middle gives t = 0.5. With the defaults that is
            // 150 + 425 = 575, which snaps to 8.5 steps, rounds to 8, and so gives 550.
            Value = Min + (int)Math.Round(t * (Max - Min));
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            // Focus is taken so the arrow keys work right after a click, and drag stays set until
            // the button is released.
            if (e.Button == MouseButtons.Left) { drag = true; Focus(); SetFromX(e.X); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            if (drag) SetFromX(e.X);
            base.OnMouseMove(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) { drag = false; base.OnMouseUp(e); }
        protected override void OnKeyDown(KeyEventArgs e) {
            // Each arrow key moves one Step from the current value, and the setter stops the value
            // at Min or Max.
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down) Value = val - Step;
            if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up) Value = val + Step;
            base.OnKeyDown(e);
        }
        protected override bool IsInputKey(Keys k) {
            // Arrow keys are normally used to move focus, so returning true here delivers them to
            // OnKeyDown.
            if (k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down) return true;
            return base.IsInputKey(k);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            Palette p = Theme.P;
            int cy = Height / 2, trackW = Width - Pad * 2;
            // Max(1, …) guards against Min equal to Max.
            float t = (float)(val - Min) / Math.Max(1, Max - Min);
            int kx = Pad + (int)(t * trackW);

            Draw.FillRound(g, new Rectangle(Pad, cy - Ui.S(2), trackW, Ui.S(4)), Ui.S(2), p.InputBorder);
            // The filled part is at least Ui.S(4) wide, so it still shows at Min.
            Draw.FillRound(g, new Rectangle(Pad, cy - Ui.S(2), Math.Max(Ui.S(4), kx - Pad), Ui.S(4)), Ui.S(2), p.Accent);

            // The knob is a card-coloured disc, an accent ring inset by 1, and an accent dot
            // Ui.S(8) wide.
            int r = Ui.S(20);
            using (SolidBrush kb = new SolidBrush(p.Card))
                g.FillEllipse(kb, kx - r / 2f, cy - r / 2f, r, r);
            using (Pen pen = new Pen(p.Accent, 2f))
                g.DrawEllipse(pen, kx - r / 2f + 1, cy - r / 2f + 1, r - 2, r - 2);
            using (SolidBrush dot = new SolidBrush(p.Accent))
                g.FillEllipse(dot, kx - Ui.S(4), cy - Ui.S(4), Ui.S(8), Ui.S(8));
        }
    }

    //  ─────────────────────  HOTKEY BOX  ─────────────────────
    internal class HotkeyBox : XControl {
        /// <summary>
        /// A null hk is painted as muted placeholder text.
        /// </summary>
        Hotkey hk;
        bool recording;
        /// <summary>
        /// hint replaces the recording prompt with a red message, and every change of Recording
        /// clears it.
        /// </summary>
        string hint = "";
        public event EventHandler HotkeyChanged;

        public HotkeyBox() { Size = new Size(Ui.S(240), Ui.S(40)); TabStop = true; }

        /// <summary>
        /// Setting Value does not raise HotkeyChanged; only finishing a recording does.
        /// </summary>
        public Hotkey Value { get { return hk; } set { hk = value; Invalidate(); } }
        public bool Recording {
            get { return recording; }
            set {
                // This guard makes App.SuspendHotkeys run once per real transition, so each
                // suspend stays paired with a resume.
                if (recording == value) return;
                recording = value;
                hint = "";
                App.SuspendHotkeys(value);
                // Focus is needed so keys arrive here, and OnLostFocus cancels the recording.
                if (value) Focus();
                Invalidate();
            }
        }

        /// <summary>
        /// While recording, every key, including Tab and arrow keys, is delivered to this box so
        /// that it can be recorded; otherwise Tab and Shift+Tab move the focus on.
        /// </summary>
        protected override bool IsInputKey(Keys k) { return recording || (k & Keys.KeyCode) != Keys.Tab; }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // While recording, this returns false so the form does not consume command keys, and
            // they reach OnKeyDown to be recorded.
            if (recording) return false;
            return base.ProcessCmdKey(ref msg, keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            if (!recording) {
                // When not recording, Enter or Space starts a recording, just as a click does.
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) Recording = true;
                base.OnKeyDown(e);
                return;
            }
            // Keys are marked handled and no KeyPress follows, so the recorded key has no other
            // effect.
            e.Handled = true; e.SuppressKeyPress = true;
            Keys k = e.KeyCode;
            // Escape cancels and leaves hk and the event untouched.
            if (k == Keys.Escape) { Recording = false; return; }
            // A lone modifier press only repaints, so the live list of held modifiers updates.
            if (k == Keys.ControlKey || k == Keys.ShiftKey || k == Keys.Menu ||
                k == Keys.LWin || k == Keys.RWin) { Invalidate(); return; }
            Keys mods = e.Modifiers & (Keys.Shift | Keys.Control | Keys.Alt);
            // A key pressed without Ctrl, Alt or Shift sets a hint, and recording continues.
            if (mods == Keys.None) { hint = L.T("Cần kèm Ctrl, Alt hoặc Shift"); Invalidate(); return; }
            // For example, pressing V while holding Ctrl and Shift gives Hotkey.Combo(Control |
            // Shift, V). Recording is ended before the event, so handlers see hotkeys already
            // resumed.
            hk = Hotkey.Combo(mods, k);
            Recording = false;
            if (HotkeyChanged != null) HotkeyChanged(this, EventArgs.Empty);
        }
        protected override void OnKeyUp(KeyEventArgs e) {
            // Releasing a key repaints, so a released modifier drops out of the live text.
            if (recording) { e.Handled = true; Invalidate(); }
            base.OnKeyUp(e);
        }
        protected override void OnLostFocus(EventArgs e) { Recording = false; base.OnLostFocus(e); }
        protected override void OnClick(EventArgs e) { Focus(); Recording = true; base.OnClick(e); }

        protected override void Dispose(bool disposing) {
            // The field is written directly, skipping the property's Focus and Invalidate.
            // Suspended hotkeys are still resumed before disposal.
            if (recording) { recording = false; App.SuspendHotkeys(false); }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            Palette p = Theme.P;
            Rectangle r = new Rectangle(0, 0, Width, Height);
            if (recording) {
                Draw.FillRound(g, r, Ui.S(6), p.AccentSoft);
                using (Pen pen = new Pen(p.Accent, 1.5f)) {
                    pen.DashStyle = DashStyle.Dash;
                    using (GraphicsPath pp = Draw.Round(new RectangleF(1, 1, Width - 2, Height - 2), Ui.S(6)))
                        g.DrawPath(pen, pp);
                }
                List<string> live = new List<string>();
                // The modifier state is read at paint time. Holding Ctrl and Shift, for example,
                // shows "Ctrl + Shift + …".
                Keys m = Control.ModifierKeys;
                if ((m & Keys.Control) != 0) live.Add("Ctrl");
                if ((m & Keys.Alt) != 0) live.Add("Alt");
                if ((m & Keys.Shift) != 0) live.Add("Shift");
                // The text shown is chosen in this order: the hint, then the live modifiers, then
                // the prompt.
                string text = hint != ""
                    ? hint
                    : (live.Count > 0 ? String.Join(" + ", live.ToArray()) + " + …"
                       : L.T("Bấm tổ hợp phím… (Esc để huỷ)"));
                Draw.TextLeft(g, text, Ui.Body,
                    new Rectangle(Ui.S(12), 0, Width - Ui.S(20), Height),
                    hint != "" ? p.Danger : p.AccentSoftText);
            } else {
                // When idle, hover changes the fill and focus turns the border to the accent
                // colour.
                Draw.Box(g, r, Ui.S(6), hover ? p.Hover : p.Input, Focused ? p.Accent : p.InputBorder, 1f);
                if (hk != null) {
                    Draw.KeyCaps(g, hk.Parts(), new Rectangle(Ui.S(8), Ui.S(4), Width - Ui.S(16), Height - Ui.S(8)), true);
                } else {
                    Draw.TextLeft(g, L.T("Chưa đặt"), Ui.Body,
                        new Rectangle(Ui.S(12), 0, Width, Height), p.Muted);
                }
            }
        }
    }

    //  keycap pill — hiện kích thước theo chính tổ hợp (Ctrl + Alt + V rộng hơn F8)
    internal class KeyPill : XControl {
        Hotkey hk;
        public KeyPill(Hotkey h) { TabStop = true; SetHotkey(h); }
        public void SetHotkey(Hotkey h) {
            hk = h;
            // A null hotkey is shown as a single "?" cap, here and in OnPaint.
            string[] parts = h != null ? h.Parts() : new[] { "?" };
            // The extra Ui.S(40) covers the Ui.S(4) left inset and the Ui.S(26) chevron strip on
            // the right, with some spare.
            Size = new Size(Draw.KeyCapsWidth(parts) + Ui.S(40), Ui.S(38));
            Invalidate();
        }
        protected override void OnKeyUp(KeyEventArgs e) {
            // The keyboard raises Click; the pill has no click action of its own.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) OnClick(EventArgs.Empty);
            base.OnKeyUp(e);
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            Palette p = Theme.P;
            if (hover) Draw.FillRound(g, new Rectangle(0, 0, Width, Height), Ui.S(6), p.Hover);
            string[] parts = hk != null ? hk.Parts() : new[] { "?" };
            Draw.KeyCaps(g, parts, new Rectangle(Ui.S(4), Ui.S(4), Width - Ui.S(30), Height - Ui.S(8)), true);
            Draw.Icon(g, "\uE70D", new Rectangle(Width - Ui.S(26), 0, Ui.S(22), Height), p.Muted, 7.5f);
            FocusRing(g, Ui.S(6));
        }
    }

    //  ─────────────────────  CARD PANEL  ─────────────────────
    //  Panel tự vẽ theo Theme.P tại thời điểm PaintBackground.
    internal class Card : Panel {
        /// <summary>
        /// Y is the layout cursor. Each add helper places its controls at Y and then moves Y down,
        /// except At.
        /// </summary>
        public int Y;
        public readonly int Pad;

        public Card(int width) {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // BackColor is fixed when the card is built, but OnPaintBackground reads Theme.P on
            // every paint.
            BackColor = Theme.P.Card;
            Width = width;
            Pad = Ui.S(20);
            Y = Ui.S(16);
        }
        public int Inner { get { return Width - Pad * 2; } }

        protected override void OnPaintBackground(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // The whole rectangle is filled with the parent's colour first, so the area outside
            // the rounded corners blends into the parent.
            Color parent = Parent != null ? Parent.BackColor : Theme.P.Content;
            using (SolidBrush b = new SolidBrush(parent))
                g.FillRectangle(b, ClientRectangle);
            Draw.Smooth(g);
            Draw.Box(g, new Rectangle(0, 0, Width, Height), Ui.S(9), Theme.P.Card, Theme.P.Border, 1f);
        }

        //  ----- add helpers -----
        public Label Title(string text) {
            Label l = Ui.Lbl(text, Ui.CardTitle, Theme.P.Text);
            l.Location = new Point(Pad, Y);
            Controls.Add(l);
            // The cursor moves past the title plus a Ui.S(10) gap.
            Y += l.Height + Ui.S(10);
            return l;
        }

        public void Row(string label, Control right) {
            RowOf(Ui.Lbl(label, Ui.Body, Theme.P.Text), right);
        }

        public void RowOf(Control left, Control right) {
            // The row height is at least Ui.S(36) and grows to the taller control, and both sides
            // are centred in it. For example, with h 40, a left control 20 tall goes at Y+10.
            // Either side may be null.
            int h = Ui.S(36);
            if (left != null) h = Math.Max(h, left.Height);
            if (right != null) h = Math.Max(h, right.Height);
            if (left != null) {
                left.Location = new Point(Pad, Y + (h - left.Height) / 2);
                Controls.Add(left);
            }
            if (right != null) {
                right.Location = new Point(Width - Pad - right.Width, Y + (h - right.Height) / 2);
                // The Right anchor keeps this control flush against the right padding when the
                // card's width changes.
                right.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                Controls.Add(right);
            }
            Y += h + Ui.S(8);
        }

        //  hàng: [nhãn kéo giãn].....[then][control]
        public void Stretch(Control first, params Control[] rest) {
            // Controls in rest are placed from right to left with Ui.S(10) gaps, and first takes
            // whatever width is left, at least Ui.S(60). For example, if Width is 400, Pad is 20
            // and rest has widths 80 and 100: the 100 goes at 280, the 80 at 190, and first spans
            // from 20 with width 160.
            int h = first.Height;
            foreach (Control c in rest) h = Math.Max(h, c.Height);
            int x = Width - Pad;
            for (int i = rest.Length - 1; i >= 0; i--) {
                Control c = rest[i];
                x -= c.Width;
                c.Location = new Point(x, Y + (h - c.Height) / 2);
                c.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                Controls.Add(c);
                x -= Ui.S(10);
            }
            first.SetBounds(Pad, Y + (h - first.Height) / 2, Math.Max(Ui.S(60), x - Pad), first.Height);
            first.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(first);
            Y += h + Ui.S(8);
        }

        public void Full(Control c) {
            // The control takes the full inner width and keeps its own height.
            c.SetBounds(Pad, Y, Inner, c.Height);
            c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(c);
            Y += c.Height + Ui.S(8);
        }

        //  đặt control tại (x tương đối lề, Y hiện tại)
        public void At(Control c, int x) {
            // At does not move Y, so the caller has to advance it with Space or a later row.
            c.Location = new Point(Pad + x, Y);
            Controls.Add(c);
        }

        public Label Help(string text) {
            Label l = Ui.Lbl(text, Ui.Small, Theme.P.Muted);
            // AutoSize is turned off so the text wraps inside Inner. The height is measured at
            // that width.
            l.AutoSize = false;
            l.SetBounds(Pad, Y, Inner, Ui.MeasureHeight(text, Ui.Small, Inner) + Ui.S(2));
            l.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(l);
            Y += l.Height + Ui.S(8);
            return l;
        }

        public void Divider() {
            DividerLine d = new DividerLine();
            // The control is Ui.S(1)+1 tall, and DividerLine draws its line on the top row.
            d.SetBounds(Pad, Y + Ui.S(2), Inner, Ui.S(1) + 1);
            d.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(d);
            Y += Ui.S(12);
        }

        public void Space(int px) { Y += px; }

        /// <summary>
        /// Finish has to be called after the last add, because the card's height comes from the
        /// cursor.
        /// </summary>
        public void Finish() { Height = Y + Ui.S(8); }
    }

    internal class DividerLine : Control {
        public DividerLine() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
        }
        /// <summary>
        /// The control is filled with BackColor, then a one-pixel Theme.P.Divider line is drawn
        /// along y = 0.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            using (SolidBrush b = new SolidBrush(BackColor))
                e.Graphics.FillRectangle(b, ClientRectangle);
            using (Pen p = new Pen(Theme.P.Divider))
                e.Graphics.DrawLine(p, 0, 0, Width, 0);
        }
    }

    //  ----- container chung có double buffering -----
    internal class DBPanel : Panel {
        public DBPanel() {
            // These are the standard WinForms styles for a full, double-buffered redraw on resize.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
        }
    }

    //  ─────────────────────  INFO BANNER  ─────────────────────
    internal class InfoBanner : XControl {
        public InfoBanner(string text, int width) {
            Text = text;
            Cursor = Cursors.Default;
            Width = width;
            // The height is at least Ui.S(44). Otherwise it is the wrapped text height at Width −
            // Ui.S(56), plus Ui.S(22): Ui.S(44) of the width is left of the text for the icon and
            // Ui.S(12) is kept on the right.
            Height = Math.Max(Ui.S(44), Ui.MeasureHeight(text, Ui.Body, width - Ui.S(56)) + Ui.S(22));
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            PaintBack(g);
            Draw.Smooth(g);
            Palette p = Theme.P;
            Draw.FillRound(g, new Rectangle(0, 0, Width, Height), Ui.S(8), p.AccentSoft);
            Draw.Icon(g, "\uE946", new Rectangle(Ui.S(12), Ui.S(11), Ui.S(22), Ui.S(22)), p.Accent, 11f);
            Draw.Text(g, Text, Ui.Body,
                new Rectangle(Ui.S(44), Ui.S(11), Width - Ui.S(56), Height - Ui.S(16)),
                p.AccentSoftText, TextFormatFlags.WordBreak);
        }
    }

    //  ─────────────────────  TRẠNG THÁI  ─────────────────────
    //  Bốn kiểu: trung tính (không vẽ gì), thành công, lỗi, đang chạy.
    internal enum ChipKind { Idle, Ok, Error, Busy }

    internal class StatusChip : XControl {
        /// <summary>
        /// Only Set changes kind, and the Kind property exposes it.
        /// </summary>
        ChipKind kind;
        public StatusChip(int width) {
            Cursor = Cursors.Default;
            Size = new Size(width, Ui.S(36));
        }

        public void Set(ChipKind k, string text) {
            kind = k;
            // A null text is stored as empty.
            Text = text ?? "";
            Invalidate();
        }

        public ChipKind Kind { get { return kind; } }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            PaintBack(g);
            // Idle paints only the background, so the chip shows nothing.
            if (kind == ChipKind.Idle) return;
            Draw.Smooth(g);
            Palette p = Theme.P;
            // Busy keeps these defaults: hover fill, muted ink and no icon.
            Color soft = p.Hover, ink = p.Muted;
            string icon = null;
            if (kind == ChipKind.Ok) { soft = p.SuccessSoft; ink = p.Success; icon = "\uE73E"; }
            if (kind == ChipKind.Error) { soft = p.DangerSoft; ink = p.Danger; icon = "\uE711"; }

            int tw = Ui.Measure(Text, Ui.BodyBold).Width;
            // The pill is right-aligned, sized to the text plus Ui.S(46) with an icon or Ui.S(26)
            // without, and capped at the control's width. For example, text 100 wide with an icon
            // needs 100 + Ui.S(46).
            int w = Math.Min(Width, tw + Ui.S(icon != null ? 46 : 26));
            Rectangle r = new Rectangle(Width - w, 0, w, Height);
            Draw.FillRound(g, r, Ui.S(6), soft);

            int tx = r.X + Ui.S(12);
            if (icon != null) {
                Draw.Icon(g, icon, new Rectangle(tx, 0, Ui.S(16), Height), ink, 9.5f);
                tx += Ui.S(22);
            }
            // The text starts after the icon, if there is one, and ends Ui.S(6) before the pill's
            // right edge.
            Draw.TextLeft(g, Text, Ui.BodyBold,
                new Rectangle(tx, 0, r.Right - tx - Ui.S(6), Height), ink);
        }
    }
}
