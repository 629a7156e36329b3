/*
 * Supplies a set of owner-drawn WinForms controls built on XControl, which double-buffers and
 * repaints whenever hover, pressed, focus or enabled state changes. Each subclass sizes itself
 * from text measured with Ui.Measure and from Ui.S values. Its OnPaint first fills the back
 * colour, then picks Theme.P colours from the current state. XButton, ToggleSwitch and Segmented
 * finish by drawing the shared focus ring. ToggleSwitch, XDropdown and Segmented keep a selection
 * value whose setter raises its change event only when the value actually differs. XTextBox wraps
 * a borderless TextBox laid out inside the drawn field, and XDropdown routes menu, keyboard and
 * programmatic picks through Pick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Fenlator
{
    // ------------------------------------------------------------------
    //  Reusable controls.
    // ------------------------------------------------------------------

    /// <summary>Base: double-buffered, repaints on hover/pressed, fills its own background.</summary>
    internal class XControl : Control
    {
        /// <summary>
        /// Mouse state read by subclasses in OnPaint; pressed is only ever true while hover has not
        /// been cleared by a leave.
        /// </summary>
        protected bool hover, pressed;

        public XControl()
        {
            // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer lets OnPaint draw
            // everything into one buffer, and ResizeRedraw repaints the whole surface after a
            // resize rather than only the exposed strip.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            Font = Ui.Body;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Each handler updates state before invalidating, so the queued repaint sees the new
        /// value; the base call still raises the public event.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { hover = true;  Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears pressed, so dragging out while holding the button does not leave the
        /// control drawn as pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button counts as a press; other buttons still reach the base handler.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        /// <summary>
        /// Focus and enabled changes invalidate because the focus ring and disabled colours drawn
        /// by subclasses depend on them.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        /// <summary>Paint into the backbuffer with back colour, so edges antialias cleanly.</summary>
        protected void PaintBack(Graphics g)
        {
            using (var bb = new SolidBrush(BackColor)) g.FillRectangle(bb, ClientRectangle);
        }

        /// <summary>Keyboard focus indicator — a 2px accent ring inside the control bounds.</summary>
        protected void FocusRing(Graphics g, int radius)
        {
            // The ring is drawn only when the control has focus and ShowFocusCues is true, so
            // mouse-only use normally shows no ring.
            if (!Focused || !ShowFocusCues) return;
            Draw.StrokeRound(g, new Rectangle(0, 0, Width, Height), radius, Theme.P.Accent, 2f);
        }
    }

    // ------------------------------------------------------------------
    //  XButton
    // ------------------------------------------------------------------
    internal class XButton : XControl
    {
        public BtnStyle Style;
        public string Glyph;
        /// <summary>
        /// Set once in the constructor: true when there is no text but there is a glyph, which
        /// switches both sizing and painting to the square icon layout.
        /// </summary>
        private readonly bool glyphOnly;

        public XButton(string text, BtnStyle style) : this(text, style, null) { }

        public XButton(string text, BtnStyle style, string glyph)
        {
            Style = style;
            Glyph = glyph;
            // An empty string counts as no text here, so XButton("", style, glyph) becomes
            // glyph-only, while a null glyph never does.
            glyphOnly = string.IsNullOrEmpty(text) && glyph != null;
            Text = text ?? "";
            TabStop = true;
            // Primary buttons use the bold font, and FitSize measures with whichever font is set
            // here, so Font must be assigned before the call.
            Font = style == BtnStyle.Primary ? Ui.BodyBold : Ui.Body;
            FitSize();
        }

        /// <summary>
        /// Size comes from style and measured text: height is S(26) for Link, S(32) for Dashed,
        /// otherwise S(36); width is text width plus S(4) for Link or S(32) otherwise, plus S(22)
        /// when a glyph is present. For example, Primary text measuring 50 with a glyph gives 50 +
        /// S(32) + S(22). Text or Style changes do not resize on their own; call FitSize again
        /// after them.
        /// </summary>
        public void FitSize()
        {
            if (glyphOnly) { Size = new Size(Ui.S(34), Ui.S(34)); return; }
            int h = Style == BtnStyle.Link ? Ui.S(26) : Style == BtnStyle.Dashed ? Ui.S(32) : Ui.S(36);
            int w = Ui.Measure(Text, Font).Width + (Style == BtnStyle.Link ? Ui.S(4) : Ui.S(32));
            if (Glyph != null) w += Ui.S(22);
            Size = new Size(w, h);
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Space or Enter raises Click on key release, giving keyboard activation the same path
            // as a mouse click.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) OnClick(EventArgs.Empty);
            base.OnKeyUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; PaintBack(g); Draw.Smooth(g);
            var p = Theme.P;
            var rc = new Rectangle(0, 0, Width, Height);
            // Dashed buttons use half the height as radius, which makes their ends fully round;
            // every other style uses a fixed S(6).
            int r = Style == BtnStyle.Dashed ? Height / 2 : Ui.S(6);
            Color fg = p.Text;

            switch (Style)
            {
                case BtnStyle.Primary:
                    // Primary checks disabled first, then pressed, then hover, so a disabled
                    // button never shows hover or press colours and its text stays white.
                    Draw.FillRound(g, rc, r, !Enabled ? p.InputBorder : pressed ? p.AccentPressed : hover ? p.AccentHover : p.Accent);
                    fg = Color.White;
                    break;
                case BtnStyle.Secondary:
                    Draw.Box(g, rc, r, pressed ? p.Divider : hover ? p.Hover : p.Card, p.InputBorder);
                    fg = Enabled ? p.Text : p.Muted;
                    break;
                case BtnStyle.Danger:
                    Draw.Box(g, rc, r, hover ? p.DangerSoft : p.Card, p.InputBorder);
                    fg = p.Danger;
                    break;
                case BtnStyle.Ghost:
                    if (hover) Draw.FillRound(g, rc, r, p.Hover);
                    fg = hover ? p.Text : p.Muted;
                    break;
                case BtnStyle.Link:
                    fg = hover ? p.AccentHover : p.Accent;
                    break;
                case BtnStyle.Dashed:
                    if (hover) Draw.FillRound(g, rc, r, p.AccentSoft);
                    using (var pen = new Pen(hover ? p.Accent : p.Muted))
                    {
                        pen.DashStyle = DashStyle.Dash;
                        // The path is inset by half a pixel and shrunk by one so the one-pixel
                        // dashed pen falls on whole pixels inside the bounds instead of being
                        // clipped at the edges.
                        using (var path = Draw.Round(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), r)) g.DrawPath(pen, path);
                    }
                    fg = hover ? p.Accent : p.SubText;
                    break;
            }
            // Every style except Primary falls back to the muted text colour when disabled,
            // overriding the choice made in the switch.
            if (!Enabled && Style != BtnStyle.Primary) fg = p.Muted;

            if (glyphOnly)
            {
                Draw.Icon(g, Glyph, rc, fg, 10.5f);
            }
            else
            {
                int tw = Ui.Measure(Text, Font).Width;
                int gw = Glyph != null ? Ui.S(22) : 0;
                // Non-link content is centred as one block of text plus glyph slot: with Width
                // 104, text 50 and glyph slot 22, x = (104 - 50 - 22) / 2 = 16, the glyph sits at
                // 16 and the text starts at 38. Link text starts at 0 to match its tight width.
                int x = Style == BtnStyle.Link ? 0 : (Width - tw - gw) / 2;
                if (Glyph != null) { Draw.Icon(g, Glyph, new Rectangle(x, 0, Ui.S(16), Height), fg, 10f); x += gw; }
                Draw.TextLeft(g, Text, Font, new Rectangle(x, 0, tw + Ui.S(4), Height), fg);
                // Links draw an underline only while hovered, S(9) below the vertical centre and
                // spanning exactly the measured text width.
                if (Style == BtnStyle.Link && hover)
                    using (var pen = new Pen(fg)) g.DrawLine(pen, x, Height / 2 + Ui.S(9), x + tw, Height / 2 + Ui.S(9));
            }

            FocusRing(g, r);
        }
    }

    // ------------------------------------------------------------------
    //  ToggleSwitch
    // ------------------------------------------------------------------
    internal class ToggleSwitch : XControl
    {
        /// <summary>
        /// Backing field for Checked; paint reads it directly.
        /// </summary>
        private bool on;
        public event EventHandler CheckedChanged;

        public ToggleSwitch()
        {
            Size = new Size(Ui.S(46), Ui.S(26));
            TabStop = true;
        }

        public bool Checked
        {
            get { return on; }
            set
            {
                // Assigning the current value does nothing, so CheckedChanged never fires for a
                // no-op set and handlers that set Checked cannot recurse endlessly.
                if (on == value) return;
                on = value;
                Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A click flips the state through the Checked setter, so the change event fires before the
        /// base Click event.
        /// </summary>
        protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Space toggles on key release; Enter is not handled here.
            if (e.KeyCode == Keys.Space) Checked = !Checked;
            base.OnKeyUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; PaintBack(g); Draw.Smooth(g);
            var p = Theme.P;
            // The track is inset by one pixel on every side so its border and antialiased edge are
            // not clipped; half its height as radius makes it a pill.
            var rc = new Rectangle(1, 1, Width - 2, Height - 2);
            int r = rc.Height / 2;

            if (on)
            {
                Draw.FillRound(g, rc, r, !Enabled ? p.Muted : hover ? p.AccentHover : p.Accent);
                // The on knob is white, S(8) smaller than the track height and placed S(4) from
                // the right end; the off knob is S(11) smaller and sits S(5) from the left, so the
                // knob both moves and grows when switched on.
                int d = rc.Height - Ui.S(8);
                using (var b = new SolidBrush(Color.White))
                    g.FillEllipse(b, rc.Right - Ui.S(4) - d, rc.Y + (rc.Height - d) / 2f, d, d);
            }
            else
            {
                Draw.Box(g, rc, r, p.ToggleOffTrack, p.ToggleOffBorder, 1.5f);
                int d = rc.Height - Ui.S(11);
                using (var b = new SolidBrush(p.ToggleOffKnob))
                    g.FillEllipse(b, rc.X + Ui.S(5), rc.Y + (rc.Height - d) / 2f, d, d);
            }
            FocusRing(g, r);
        }
    }

    // ------------------------------------------------------------------
    //  XTextBox — rounded field hosting a borderless TextBox.
    //  Supports a left glyph, a placeholder (native cue on single-line,
    //  overlay label on multiline) and a clickable right-side glyph.
    // ------------------------------------------------------------------
    internal class XTextBox : XControl
    {
        /// <summary>
        /// The inner editor that owns text, caret and keyboard focus; this control only draws the
        /// frame, glyphs and placeholder around it.
        /// </summary>
        public readonly TextBox Box = new TextBox();
        private readonly bool multiline;
        /// <summary>
        /// Overlay label used as the placeholder only for multiline fields, created lazily by
        /// EnsureLabel and otherwise null.
        /// </summary>
        private Label ph;
        private string placeholder = "";
        private string leftGlyph, rightGlyph;
        private bool rightHover;
        /// <summary>
        /// Background shared by the drawn field, the inner box and the placeholder label so they
        /// read as one surface.
        /// </summary>
        private Color fill;

        public event EventHandler RightGlyphClick;
        public event EventHandler Changed;

        public XTextBox() : this(false) { }

        public XTextBox(bool multiline)
        {
            this.multiline = multiline;
            Cursor = Cursors.IBeam;
            // The wrapper itself is not a tab stop; tabbing lands on the inner box, which is why
            // paint reads Box.Focused rather than Focused.
            TabStop = false;
            fill = Theme.P.Input;

            Box.BorderStyle = BorderStyle.None;
            Box.Font = Ui.Body;
            Box.BackColor = fill;
            Box.ForeColor = Theme.P.Text;
            Box.Multiline = multiline;
            if (multiline) { Box.AcceptsReturn = true; Box.WordWrap = true; Box.ScrollBars = ScrollBars.None; }

            // Focus and text changes in the inner box repaint the frame for the focus border and
            // recheck placeholder visibility.
            Box.GotFocus += delegate { Invalidate(); UpdatePlaceholder(); };
            Box.LostFocus += delegate { Invalidate(); UpdatePlaceholder(); };
            // Changed is raised for every text change in the inner box, including ones made
            // through the Text property.
            Box.TextChanged += delegate { UpdatePlaceholder(); if (Changed != null) Changed(this, EventArgs.Empty); };
            // The native cue needs a live window handle, so a placeholder set before the handle
            // exists is sent once it is created.
            Box.HandleCreated += delegate { ApplyCue(); };

            Controls.Add(Box);
            Size = new Size(Ui.S(240), multiline ? Ui.S(76) : Ui.S(38));
        }

        public string Placeholder
        {
            get { return placeholder; }
            set
            {
                // Null becomes an empty string; multiline fields update the overlay label,
                // single-line ones resend the native cue.
                placeholder = value ?? "";
                if (multiline) { EnsureLabel(); ph.Text = placeholder; UpdatePlaceholder(); }
                else ApplyCue();
            }
        }

        /// <summary>
        /// Glyph changes relayout the inner box because each glyph reserves padding beside it.
        /// </summary>
        public string LeftGlyph { get { return leftGlyph; } set { leftGlyph = value; LayoutBox(); Invalidate(); } }
        public string RightGlyph { get { return rightGlyph; } set { rightGlyph = value; LayoutBox(); Invalidate(); } }

        public Color Fill
        {
            get { return fill; }
            set { fill = value; Box.BackColor = value; if (ph != null) ph.BackColor = value; Invalidate(); }
        }

        public bool Password
        {
            get { return Box.UseSystemPasswordChar; }
            set { Box.UseSystemPasswordChar = value; }
        }

        public bool ReadOnly
        {
            get { return Box.ReadOnly; }
            // Toggling ReadOnly reassigns the fill colour to the inner box so it keeps matching
            // the drawn field.
            set { Box.ReadOnly = value; Box.BackColor = fill; }
        }

        /// <summary>
        /// Text goes straight to the inner box; assigning null stores an empty string.
        /// </summary>
        public override string Text { get { return Box.Text; } set { Box.Text = value ?? ""; } }

        private void ApplyCue()
        {
            // Only single-line fields with a created handle get the native cue message; multiline
            // fields use the overlay label instead.
            if (!multiline && Box.IsHandleCreated)
                Native.SendMessage(Box.Handle, 0x1501, (IntPtr)1, placeholder);
        }

        private void EnsureLabel()
        {
            // Creates the label once; later calls return immediately.
            if (ph != null) return;
            ph = Ui.Lbl("", Ui.Body, Theme.P.Muted);
            ph.AutoSize = false;
            ph.BackColor = fill;
            ph.Cursor = Cursors.IBeam;
            // The label sits on top of the inner box, so a press on it forwards focus to the box,
            // which then hides the label through UpdatePlaceholder.
            ph.MouseDown += delegate { Box.Focus(); };
            Controls.Add(ph);
            ph.BringToFront();
            LayoutBox();
        }

        private void UpdatePlaceholder()
        {
            // The placeholder shows only when the box is empty and not focused; with no label this
            // does nothing.
            if (ph != null) ph.Visible = Box.Text.Length == 0 && !Box.Focused;
        }

        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); LayoutBox(); }

        /// <summary>
        /// Left padding is S(12), plus S(24) with a left glyph; right padding is S(10), plus S(32)
        /// with a right glyph. The box width never drops below S(10). Single-line boxes are
        /// vertically centred at their preferred height, while multiline boxes fill the height
        /// minus S(9) at top and bottom.
        /// </summary>
        private void LayoutBox()
        {
            var padL = Ui.S(12) + (leftGlyph != null ? Ui.S(24) : 0);
            var padR = Ui.S(10) + (rightGlyph != null ? Ui.S(32) : 0);
            int tw = Math.Max(Ui.S(10), Width - padL - padR);
            if (multiline)
            {
                Box.SetBounds(padL, Ui.S(9), tw, Math.Max(Ui.S(10), Height - Ui.S(18)));
            }
            else
            {
                int th = Box.PreferredHeight;
                Box.SetBounds(padL, (Height - th) / 2, tw, th);
            }
            // The label starts one pixel right of the box and is capped at one line of body text
            // plus S(4), so it lines up with the first line of typed text.
            if (ph != null)
                ph.SetBounds(Box.Left + 1, Box.Top, Box.Width - 1, Math.Min(Box.Height, Ui.MeasureHeight("Ag", Ui.Body, 100) + Ui.S(4)));
        }

        /// <summary>
        /// The right glyph hit area is the last S(40) of the width, S(36) wide and full height;
        /// paint shrinks it further for the hover highlight.
        /// </summary>
        private Rectangle RightRect { get { return new Rectangle(Width - Ui.S(40), 0, Ui.S(36), Height); } }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            bool inRight = rightGlyph != null && RightRect.Contains(e.Location);
            // State, cursor and repaint change only when the pointer crosses the area boundary,
            // not on every move.
            if (inRight != rightHover) { rightHover = inRight; Cursor = inRight ? Cursors.Hand : Cursors.IBeam; Invalidate(); }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Clears the highlight and the hand cursor when the pointer leaves through the glyph
        /// area.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { rightHover = false; Cursor = Cursors.IBeam; base.OnMouseLeave(e); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Clicks on the glyph area raise RightGlyphClick; any other click on the frame's
            // padding focuses the inner box. Clicks on the box itself are handled by the box.
            if (rightGlyph != null && RightRect.Contains(e.Location))
            {
                if (RightGlyphClick != null) RightGlyphClick(this, EventArgs.Empty);
            }
            else
            {
                Box.Focus();
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; PaintBack(g); Draw.Smooth(g);
            var p = Theme.P;
            var rc = new Rectangle(0, 0, Width, Height);
            bool foc = Box.Focused;

            Draw.FillRound(g, rc, Ui.S(6), fill);
            // Focus from the inner box gives an accent border at 1.6 width; otherwise hover
            // darkens the 1-width border.
            Draw.StrokeRound(g, rc, Ui.S(6), foc ? p.Accent : hover ? p.Muted : p.InputBorder, foc ? 1.6f : 1f);

            if (leftGlyph != null)
                Draw.Icon(g, leftGlyph, new Rectangle(Ui.S(10), 0, Ui.S(22), Height), p.Muted, 10.5f);

            if (rightGlyph != null)
            {
                var rr = RightRect;
                rr.Inflate(-Ui.S(4), -Ui.S(5));
                if (rightHover) Draw.FillRound(g, rr, Ui.S(5), p.Hover);
                Draw.Icon(g, rightGlyph, rr, rightHover ? p.Text : p.Muted, 10.5f);
            }
        }
    }

    // ------------------------------------------------------------------
    //  XDropdown — rounded field that opens a themed context menu.
    // ------------------------------------------------------------------
    internal class XDropdown : XControl
    {
        /// <summary>
        /// Callers fill this list directly; a menu opened with ShowMenu reflects the list as it was
        /// when it opened.
        /// </summary>
        public readonly List<string> Items = new List<string>();
        /// <summary>
        /// -1 means nothing selected; SelectedItem then returns an empty string.
        /// </summary>
        private int sel = -1;
        private ContextMenuStrip menu;

        public event EventHandler SelectedIndexChanged;
        public event Action<int> ItemPicked;

        public XDropdown() { Size = new Size(Ui.S(230), Ui.S(38)); TabStop = true; }

        public int SelectedIndex
        {
            get { return sel; }
            set
            {
                // Like the other selection setters, this fires only on a real change and applies
                // no range check.
                if (sel == value) return;
                sel = value;
                Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>Set the selection without firing SelectedIndexChanged (init/rehydrate).</summary>
        public void SetSilently(int index) { sel = index; Invalidate(); }

        /// <summary>Single selection path for the menu, the keyboard, and programmatic picks.</summary>
        public void Pick(int idx)
        {
            // Out-of-range indexes are ignored. ItemPicked fires on every valid pick, even when
            // the index is already selected and SelectedIndexChanged stays silent.
            if (idx < 0 || idx >= Items.Count) return;
            SelectedIndex = idx;
            if (ItemPicked != null) ItemPicked(idx);
        }

        public string SelectedItem { get { return sel >= 0 && sel < Items.Count ? Items[sel] : ""; } }

        protected override void OnClick(EventArgs e) { base.OnClick(e); ShowMenu(); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space, Enter or Alt+Down open the menu; plain Down and Up step the selection through
            // Pick, so with nothing selected Down picks index 0 and Up does nothing.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return || (e.KeyCode == Keys.Down && e.Alt)) ShowMenu();
            else if (e.KeyCode == Keys.Down && sel < Items.Count - 1) Pick(sel + 1);
            else if (e.KeyCode == Keys.Up && sel > 0) Pick(sel - 1);
            base.OnKeyDown(e);
        }

        protected override bool IsInputKey(Keys k)
        {
            // Arrow keys would otherwise be used for focus navigation; returning true delivers
            // them to OnKeyDown.
            switch (k) { case Keys.Up: case Keys.Down: return true; }
            return base.IsInputKey(k);
        }

        public ContextMenuStrip ShowMenu()
        {
            // One menu is created on first open and reused; it is restyled and refilled each time
            // so it reflects the current Items and theme.
            if (menu == null) menu = Menus.Create();
            Menus.Style(menu);
            menu.Items.Clear();
            for (int i = 0; i < Items.Count; i++)
            {
                // The loop variable is copied so each menu item's delegate picks its own index
                // rather than the final value of i.
                int idx = i;
                var it = Menus.Item(Items[i], delegate { Pick(idx); });
                it.Checked = i == sel;
                menu.Items.Add(it);
            }
            // The menu is at least as wide as the field and opens S(2) below its bottom edge.
            menu.MinimumSize = new Size(Width, 0);
            menu.Show(this, new Point(0, Height + Ui.S(2)));
            return menu;
        }

        protected override void Dispose(bool disposing)
        {
            // The menu is not a child control, so it is disposed here explicitly.
            if (disposing && menu != null) { menu.Dispose(); menu = null; }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; PaintBack(g); Draw.Smooth(g);
            var p = Theme.P;
            var rc = new Rectangle(0, 0, Width, Height);
            Draw.Box(g, rc, Ui.S(6), hover ? p.Hover : p.Input, Focused ? p.Accent : p.InputBorder, Focused ? 1.6f : 1f);
            Draw.TextLeft(g, SelectedItem, Font, new Rectangle(Ui.S(12), 0, Width - Ui.S(44), Height), Enabled ? p.Text : p.Muted);
            Draw.Icon(g, "\uE70D", new Rectangle(Width - Ui.S(34), 0, Ui.S(24), Height), p.Muted, 8f);
        }
    }

    // ------------------------------------------------------------------
    //  Segmented — connected rounded segments.
    // ------------------------------------------------------------------
    internal class Segmented : XControl
    {
        private readonly string[] options;
        /// <summary>
        /// Optional codes passed to Flags.Draw, matched to options by index; null means no flags.
        /// </summary>
        private string[] flagCodes;
        /// <summary>
        /// sel starts at 0, so the first segment is selected by default; hov is -1 when no segment
        /// is under the pointer.
        /// </summary>
        private int sel, hov = -1;
        public event EventHandler SelectedChanged;

        public Segmented(params string[] opts)
        {
            options = opts;
            TabStop = true;
            FitWidth();
        }

        /// <summary>
        /// Flags add width to every segment, so the control is refitted after they are set.
        /// </summary>
        public void SetFlags(params string[] codes) { flagCodes = codes; FitWidth(); Invalidate(); }

        /// <summary>
        /// Total width is S(8) plus every segment width, leaving S(4) on each side around the
        /// segments laid out from x = S(4).
        /// </summary>
        private void FitWidth()
        {
            int w = Ui.S(8);
            for (int i = 0; i < options.Length; i++) w += SegW(i);
            Size = new Size(w, Ui.S(38));
        }

        private int SegW(int i)
        {
            // Segments are measured in the bold font used for the selected one, so selecting never
            // needs more room; flags add S(30).
            int w = Ui.Measure(options[i], Ui.BodyBold).Width + Ui.S(30);
            if (flagCodes != null) w += Ui.S(30);
            return w;
        }

        public int Selected
        {
            get { return sel; }
            set
            {
                if (sel == value) return;
                sel = value;
                Invalidate();
                if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
            }
        }

        private Rectangle Seg(int i)
        {
            int x = Ui.S(4);
            // A segment's x is S(4) plus the widths of all earlier segments; with widths 70 and
            // 90, Seg(1) starts at S(4) + 70.
            for (int k = 0; k < i; k++) x += SegW(k);
            return new Rectangle(x, Ui.S(4), SegW(i), Height - Ui.S(8));
        }

        private int HitTest(Point p)
        {
            for (int i = 0; i < options.Length; i++) if (Seg(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HitTest(e.Location);
            if (h != hov) { hov = h; Invalidate(); }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// hov is cleared before the base call, whose repaint then draws no hover highlight.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hov = -1; base.OnMouseLeave(e); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            int h = HitTest(e.Location);
            // Clicks in the gaps outside every segment leave the selection unchanged.
            if (h >= 0) Selected = h;
            base.OnMouseClick(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Left and Right step one segment and stop at either end without wrapping.
            if (e.KeyCode == Keys.Left && sel > 0) Selected = sel - 1;
            if (e.KeyCode == Keys.Right && sel < options.Length - 1) Selected = sel + 1;
            base.OnKeyDown(e);
        }

        protected override bool IsInputKey(Keys k)
        {
            switch (k) { case Keys.Left: case Keys.Right: return true; }
            return base.IsInputKey(k);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; PaintBack(g); Draw.Smooth(g);
            var p = Theme.P;
            Draw.Box(g, new Rectangle(0, 0, Width, Height), Ui.S(7), p.Hover, p.Border);
            for (int i = 0; i < options.Length; i++)
            {
                var rc = Seg(i);
                // The selected segment is boxed, with dark themes using accent colours; a hovered
                // unselected segment gets a plain fill.
                if (i == sel) Draw.Box(g, rc, Ui.S(5), p.Dark ? p.AccentSoft : p.Card, p.Dark ? p.Accent : p.InputBorder);
                else if (i == hov) Draw.FillRound(g, rc, Ui.S(5), p.Divider);

                // A segment draws its flag only when flags are set and the array is long enough
                // for its index; other segments fall back to centred text.
                if (flagCodes != null && i < flagCodes.Length)
                {
                    var f = new Rectangle(rc.X + Ui.S(14), rc.Y + (rc.Height - Ui.S(15)) / 2, Ui.S(22), Ui.S(15));
                    Flags.Draw(g, flagCodes[i], f);
                    Draw.TextLeft(g, options[i], i == sel ? Ui.BodyBold : Ui.Body,
                        new Rectangle(f.Right + Ui.S(8), rc.Y, rc.Right - f.Right - Ui.S(8), rc.Height),
                        i == sel ? p.Text : p.SubText);
                }
                else
                {
                    Draw.TextCenter(g, options[i], i == sel ? Ui.BodyBold : Ui.Body, rc, i == sel ? p.Text : p.SubText);
                }
            }
            FocusRing(g, Ui.S(7));
        }
    }
}
