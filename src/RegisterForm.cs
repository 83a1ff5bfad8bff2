/*
 * A modal create-account dialog that takes a username and a password typed twice. It checks them
 * locally, then calls Api.Register on a worker thread. On success it stores the returned name in
 * CreatedUsername and closes with DialogResult.OK. While the request runs, the _busy flag disables
 * both buttons, shows a wait cursor and refuses any close. A failure is shown in the status label,
 * and the form stays open for another try.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlnoRel
{
    /// <summary>
    /// Create-account dialog.
    /// </summary>
    internal sealed class RegisterForm : Form
    {
        private readonly TextBox _txtUser;
        private readonly TextBox _txtPass;
        private readonly TextBox _txtConfirm;
        private readonly Label _status;
        private readonly Button _btnCreate;
        private readonly Button _btnCancel;
        /// <summary>
        /// True only while the register request is in flight; OnCreate and the FormClosing handler
        /// both read it.
        /// </summary>
        private bool _busy;

        /// <summary>The username that was created.</summary>
        public string CreatedUsername;

        /// <summary>
        /// initialUser pre-fills the username box, and null becomes an empty string; every control
        /// is placed at fixed pixel positions inside the 340 by 330 form.
        /// </summary>
        public RegisterForm(string initialUser)
        {
            Theme.Form(this, 340, 330);
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = Strings.T("reg_title");

            var hint = Theme.Label(this, Strings.T("reg_hint"), 24, 12, 292, 36, Theme.Muted, Theme.UiFont(8.5f));

            Theme.Label(this, Strings.T("username"), 24, 52, 292, 20, Theme.Muted);
            _txtUser = Theme.TextBox(this, 24, 74, 292, false);
            // The length cap only limits typing, and OnCreate still applies
            // Settings.IsValidUsername to the trimmed text.
            _txtUser.MaxLength = 15;
            _txtUser.Text = initialUser ?? "";

            Theme.Label(this, Strings.T("password"), 24, 110, 292, 20, Theme.Muted);
            _txtPass = Theme.TextBox(this, 24, 132, 292, true);
            _txtPass.MaxLength = 128;

            Theme.Label(this, Strings.T("confirm"), 24, 168, 292, 20, Theme.Muted);
            _txtConfirm = Theme.TextBox(this, 24, 190, 292, true);
            _txtConfirm.MaxLength = 128;

            _status = Theme.Label(this, "", 24, 224, 292, 40, Theme.Muted);

            _btnCreate = Theme.Button(this, 24, 272, 140, 36, true);
            _btnCreate.Text = Strings.T("create");
            _btnCreate.Click += OnCreate;

            _btnCancel = Theme.Button(this, 176, 272, 140, 36, false);
            _btnCancel.Text = Strings.T("cancel");
            // With a DialogResult set, a click on Cancel closes the modal dialog without any
            // handler.
            _btnCancel.DialogResult = DialogResult.Cancel;

            // Enter triggers Create and Escape triggers Cancel.
            AcceptButton = _btnCreate;
            CancelButton = _btnCancel;

            Theme.ApplyDirection(this);
            ResumeLayout(false);

            hint.TextAlign = ContentAlignment.TopLeft;
            // If a username was passed in, focus goes straight to the password box.
            Shown += delegate
            {
                if (_txtUser.Text.Length > 0) _txtPass.Focus();
                else _txtUser.Focus();
            };
            // While a request runs, every close path (title bar, Alt+F4, Escape) is refused.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (_busy) e.Cancel = true; };
        }

        /// <summary>
        /// Checks run in a fixed order: username rule, then password length, then confirmation
        /// match. The first failure shows its message, focuses the offending box and stops, so a
        /// five-character password such as "abc12" never reaches the match check.
        /// </summary>
        private async void OnCreate(object sender, EventArgs e)
        {
            if (_busy) return;

            // The username is trimmed but the password is not, so leading or trailing spaces count
            // as password characters.
            string user = _txtUser.Text.Trim();
            string pw = _txtPass.Text;

            if (!Settings.IsValidUsername(user))
            {
                Err("err_user_invalid");
                _txtUser.Focus();
                return;
            }
            if (pw.Length < 6)
            {
                Err("err_pw_short");
                _txtPass.Focus();
                return;
            }
            if (pw != _txtConfirm.Text)
            {
                Err("err_pw_mismatch");
                _txtConfirm.Focus();
                _txtConfirm.SelectAll();
                return;
            }

            _busy = true;
            _btnCreate.Enabled = _btnCancel.Enabled = false;
            _btnCreate.BackColor = Theme.Border;
            UseWaitCursor = true;
            Theme.SetStatus(_status, Strings.T("st_registering"), StatusKind.Info);

            // The exception is captured rather than left to propagate, so the UI is restored
            // before any outcome is reported.
            Exception error = null;
            string created = null;
            try
            {
                // The request runs off the UI thread, and the await resumes on it, so the control
                // updates below run on the UI thread.
                created = await Task.Run(() => Api.Register(user, pw));
            }
            catch (Exception ex) { error = ex; }

            // _busy must be cleared before Close below, or the FormClosing handler would cancel
            // the successful close.
            _busy = false;
            UseWaitCursor = false;
            _btnCreate.Enabled = _btnCancel.Enabled = true;
            _btnCreate.BackColor = Theme.Accent;

            if (error != null)
            {
                Theme.SetStatus(_status, Theme.Describe(error), StatusKind.Error);
                return;
            }

            CreatedUsername = created;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Err(string key)
        {
            Theme.SetStatus(_status, Strings.T(key), StatusKind.Error);
        }
    }
}
