/*
 * Gives the launcher's windows one dark look: a fixed palette, a Segoe UI font, and helpers that
 * create a label, text box or button at given pixel bounds and add it to a parent in one call.
 * Form prepares a window and leaves its layout suspended for the caller to resume. ApplyDirection
 * mirrors a window for right-to-left cultures. SetStatus and Describe turn results and exceptions
 * into coloured status text, mapping certificate and connection failures to their localised
 * messages.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Windows.Forms;

namespace AlnoRel
{
    /// <summary>
    /// Only picks the text colour in SetStatus.
    /// </summary>
    internal enum StatusKind { Info, Error }

    /// <summary>Colours, fonts and controls shared by the windows.</summary>
    internal static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(24, 27, 33), Input = Color.FromArgb(38, 42, 50),
            Border = Color.FromArgb(62, 67, 78), Accent = Color.FromArgb(52, 140, 220),
            Text = Color.FromArgb(232, 234, 238), Muted = Color.FromArgb(145, 151, 163);

        /// <summary>
        /// Returns a new Font on each call.
        /// </summary>
        public static Font UiFont(float size) { return new Font("Segoe UI", size); }

        // Layout stays suspended until the caller has added its controls.
        public static void Form(Form f, int width, int height)
        {
            f.SuspendLayout();
            f.ClientSize = new Size(width, height);
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.BackColor = Bg;
            f.ForeColor = Text;
            f.Font = UiFont(9.5f);
        }

        public static Label Label(Control parent, string text, int x, int y, int w, int h, Color color, Font font = null)
        {
            return Add(parent, new Label { Text = text, ForeColor = color, Font = font }, x, y, w, h);
        }

        public static TextBox TextBox(Control parent, int x, int y, int w, bool password)
        {
            return Add(parent, new TextBox { BackColor = Input, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = password }, x, y, w, 26);
        }

        public static Button Button(Control parent, int x, int y, int w, int h, bool primary)
        {
            // The primary button gets the accent fill, the other the input colour.
            return Add(parent, new Button { FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Border }, BackColor = primary ? Accent : Input }, x, y, w, h);
        }

        private static T Add<T>(Control parent, T c, int x, int y, int w, int h) where T : Control
        {
            c.Bounds = new Rectangle(x, y, w, h);
            parent.Controls.Add(c);
            return c;
        }

        public static void SetStatus(Label l, string text, StatusKind kind)
        {
            l.Text = text;
            // Info resets to the normal text colour, so an earlier error's red does not linger.
            l.ForeColor = kind == StatusKind.Error ? Color.FromArgb(235, 96, 96) : Text;
        }

        public static void ApplyDirection(Form f)
        {
            if (!CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft) return;
            f.RightToLeft = RightToLeft.Yes;
            // Mirrored by hand: Mono does not honour RightToLeftLayout.
            foreach (Control c in f.Controls) c.Left = f.ClientSize.Width - c.Right;
        }

        public static string Describe(Exception ex)
        {
            // Null for any other exception type, so neither status test below matches.
            var status = (ex as WebException)?.Status;
            if (status == WebExceptionStatus.TrustFailure) return Strings.T("err_cert");
            if (status == WebExceptionStatus.ConnectFailure || status == WebExceptionStatus.NameResolutionFailure)
                return Strings.T("err_offline");
            // This also covers the service's own "error" text, which Api.Call puts in the message.
            return ex.Message;
        }
    }
}
