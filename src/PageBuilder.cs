/*
 * Builds a page by stacking controls down a host, each row under the previous one. A shared cursor
 * Y starts at Ui.S(24). Header, Add, AddControl and Toolbar each place controls at Y within the
 * padded width, add them to the host and move Y down. End puts a spacer at the final Y.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Fenlator
{
    // ------------------------------------------------------------- layout
    internal class PageBuilder
    {
        public readonly Control Host;
        /// <summary>
        /// Each placement method adds the placed height plus a gap to Y, so call order sets the
        /// vertical order.
        /// </summary>
        public int Y;
        public readonly int Pad, Width;

        public PageBuilder(Control host)
        {
            Host = host;
            Pad = Ui.S(32);
            Y = Ui.S(24);
            // The content width never drops below Ui.S(520), even on a narrow host.
            Width = Math.Max(Ui.S(520), host.ClientSize.Width - Pad * 2);
        }

        public void Header(string title, string subtitle)
        {
            var h = Ui.Lbl(title, Ui.Title, Theme.P.Text);
            h.Location = new Point(Pad - Ui.S(2), Y); Host.Controls.Add(h); Y += h.Height;
            if (subtitle != null)
            {
                var s = Ui.Lbl(subtitle, Ui.Subtitle, Theme.P.SubText);
                s.Location = new Point(Pad, Y); Host.Controls.Add(s); Y += s.Height;
            }
            Y += Ui.S(16);
        }

        public Card NewCard() { return new Card(Width); }

        public void Add(Card c)
        {
            // Finish runs before Height is read, so Y advances by the card's finished height.
            c.Finish();
            c.Location = new Point(Pad, Y);
            c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Host.Controls.Add(c);
            Y += c.Height + Ui.S(14);
        }

        public void AddControl(Control c)
        {
            c.SetBounds(Pad, Y, Width, c.Height);
            c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Host.Controls.Add(c);
            Y += c.Height + Ui.S(14);
        }

        /// <summary>Left + right aligned actions in one row; the right-hand ones are anchored to the top right.</summary>
        public void Toolbar(Control left, params Control[] right)
        {
            // The row height is that of the tallest control, and each control is centred in it:
            // with h 40, a 30-high button sits 5 down.
            int h = left != null ? left.Height : 0;
            foreach (var c in right) h = Math.Max(h, c.Height);
            if (left != null) { left.Location = new Point(Pad, Y + (h - left.Height) / 2); Host.Controls.Add(left); }
            int x = Pad + Width;
            // Walking in reverse puts the last control at the right edge, with earlier ones placed
            // leftward Ui.S(10) apart.
            for (int i = right.Length - 1; i >= 0; i--)
            {
                var c = right[i]; x -= c.Width;
                c.Location = new Point(x, Y + (h - c.Height) / 2);
                c.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                Host.Controls.Add(c);
                x -= Ui.S(10);
            }
            Y += h + Ui.S(14);
        }

        public void End()
        {
            // An empty label Ui.S(10) tall at Y extends the host's content below the last row.
            var bottom = new Label { AutoSize = false };
            bottom.SetBounds(0, Y, 1, Ui.S(10));
            Host.Controls.Add(bottom);
        }
    }
}
