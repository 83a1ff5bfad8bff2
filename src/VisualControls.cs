/*
 * Paints an owner-drawn check box and radio button through one shared routine. VisCheck and
 * VisRadio take over painting and pass their Checked state to VisPaint.Draw, with round choosing
 * the radio look. Draw clears to the parent's colour and draws a vertically centred 16-pixel
 * square or circle. When on, it fills that shape with the accent colour and adds a tick or a dot.
 * The label goes beside the shape, and everything moves to the right edge when RightToLeft is Yes.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AlnoRel
{
    /// <summary>
    /// Shared paint code for the custom check / radio visuals.
    ///
    /// Honours an RTL control by mirroring the glyph to the right-hand edge.
    /// </summary>
    internal static class VisPaint
    {
        public static void Draw(ButtonBase c, PaintEventArgs e, bool on, bool round)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Clearing to the parent's colour makes the control blend in; Theme.Bg is used when it
            // has no parent.
            Color bg = c.Parent != null ? c.Parent.BackColor : Theme.Bg;
            g.Clear(bg);

            int box = 16;
            // Centres the box vertically, so a 24-pixel-high control gives y = 4.
            int y = (c.Height - box) / 2;
            bool rtl = c.RightToLeft == RightToLeft.Yes;
            // Insets one pixel from the edge, so an RTL control 120 pixels wide puts the box at x
            // = 103.
            int x = rtl ? (c.Width - box - 1) : 1;
            Rectangle r = new Rectangle(x, y, box, box);

            using (SolidBrush fill = new SolidBrush(on ? Theme.Accent : Theme.Input))
            using (Pen pen = new Pen(on ? Theme.Accent : Theme.Muted, 1.5f))
            {
                // The fill is drawn before the outline so the pen stroke stays on top.
                if (round) { g.FillEllipse(fill, r); g.DrawEllipse(pen, r); }
                else { g.FillRectangle(fill, r); g.DrawRectangle(pen, r); }
            }

            if (on)
            {
                if (round)
                {
                    // A 6-pixel dot at offset 5 leaves 5 pixels on each side of the 16-pixel box.
                    using (SolidBrush dot = new SolidBrush(Theme.Bg))
                        g.FillEllipse(dot, x + 5, y + 5, 6, 6);
                }
                else
                {
                    using (Pen tick = new Pen(Theme.Bg, 2.2f))
                        g.DrawLines(tick, new Point[] {
                            new Point(x + 3, y + 8), new Point(x + 7, y + 12), new Point(x + 13, y + 4) });
                }
            }

            // The text area leaves the box plus an 8-pixel gap; left-to-right text starts at x =
            // 24.
            Rectangle textRect = rtl
                ? new Rectangle(0, 0, c.Width - box - 8, c.Height)
                : new Rectangle(box + 8, 0, c.Width - box - 8, c.Height);
            // NoPrefix makes an ampersand show literally instead of marking a mnemonic.
            TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix |
                (rtl ? TextFormatFlags.RightToLeft | TextFormatFlags.Right : 0);
            // Unchecked text is drawn in the muted colour.
            TextRenderer.DrawText(g, c.Text, c.Font, textRect, on ? Theme.Text : Theme.Muted, flags);
        }
    }

    internal class VisCheck : CheckBox
    {
        public VisCheck()
        {
            // UserPaint with AllPaintingInWmPaint hands all drawing to OnPaint, and double
            // buffering keeps repaints from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
        }
        protected override void OnPaint(PaintEventArgs e) { VisPaint.Draw(this, e, Checked, false); }
    }

    internal class VisRadio : RadioButton
    {
        public VisRadio()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
        }
        protected override void OnPaint(PaintEventArgs e) { VisPaint.Draw(this, e, Checked, true); }
    }
}
