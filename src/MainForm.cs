/*
 * Main window. On Play it fetches the manifest and runs Updater.Sync on a worker thread, while
 * progress reports move the bar and status label on the UI thread. After the sync it either
 * closes, when a restarted launcher has taken over, or starts the client or server executable in
 * the game folder. The _busy flag refuses a second Play and cancels closing while a sync runs. The
 * account button opens RegisterForm and saves the name it created into the settings file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlnoRel
{
    /// <summary>Main window: update and start the game, or create an account.</summary>
    internal sealed class MainForm : Form
    {
        private readonly Settings _settings;
        private readonly string[] _args;
        private readonly Label _status;
        private readonly ProgressBar _progress = new ProgressBar { Bounds = new Rectangle(24, 62, 372, 12) };
        private readonly VisCheck _full = new VisCheck { Bounds = new Rectangle(24, 86, 180, 24) };
        /// <summary>
        /// Shown only for a server folder; otherwise it stays off the form and Play starts the
        /// client unless it is checked.
        /// </summary>
        private readonly VisRadio _server = new VisRadio { Bounds = new Rectangle(216, 116, 180, 24) };
        private readonly Button _btnPlay;
        private readonly Button _btnAccount;
        private bool _busy;

        public MainForm(Settings settings, string[] args)
        {
            _settings = settings;
            _args = args;
            Theme.Form(this, 420, 220);
            Text = Strings.T("title");
            _status = Theme.Label(this, "", 24, 16, 372, 40, Theme.Muted);
            _full.Text = Strings.T("full_check");
            _server.Text = Strings.T("server");
            Controls.AddRange(new Control[] { _progress, _full });
            // The "Game" radio only labels the default choice; its state is never read.
            if (Settings.ServerFolder)
                Controls.AddRange(new Control[] { new VisRadio { Text = Strings.T("game"), Checked = true, Bounds = new Rectangle(24, 116, 180, 24) }, _server });

            _btnPlay = Theme.Button(this, 24, 156, 180, 40, true);
            _btnPlay.Text = Strings.T("play");
            _btnPlay.Click += OnPlay;
            _btnAccount = Theme.Button(this, 216, 156, 180, 40, false);
            _btnAccount.Text = Strings.T("reg_title");
            _btnAccount.Click += OnAccount;
            AcceptButton = _btnPlay;

            Theme.ApplyDirection(this);
            // Pairs with the SuspendLayout in Theme.Form, after ApplyDirection, so the mirrored
            // positions take effect in one layout pass.
            ResumeLayout(false);
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (_busy) e.Cancel = true; };
        }

        private async void OnPlay(object sender, EventArgs e)
        {
            if (_busy) return;
            _busy = true;
            _btnPlay.Enabled = _btnAccount.Enabled = false;
            // Both choices are read here on the UI thread, before Task.Run, so the worker never
            // touches a control.
            bool full = _full.Checked;
            string exe = _server.Checked ? "ferentus_server.exe" : "ClientV1.bin";
            // Made on the UI thread, so that each report runs there.
            var progress = new Progress<UpdateProgress>(p =>
            {
                // Percent of the total, e.g. Done 3 of Total 4 gives 75; a zero total shows 0
                // instead of dividing by zero.
                _progress.Value = p.Total == 0 ? 0 : (int)(p.Done * 100 / p.Total);
                Theme.SetStatus(_status, Strings.T(p.Key) + " " + p.File, StatusKind.Info);
            });
            try
            {
                // The manifest request also runs on the worker, inside the lambda, so a slow
                // service does not freeze the window.
                SyncResult res = await Task.Run(() => Updater.Sync(Api.GetManifest(), full, progress, _args));
                // Cleared before Close, since the FormClosing handler cancels any close while
                // _busy is set.
                _busy = false;
                // The new launcher is running already.
                if (res.RestartPending) { Close(); return; }
                Process.Start(new ProcessStartInfo(Path.Combine(Settings.GameFolder, exe))
                    { UseShellExecute = false, WorkingDirectory = Settings.GameFolder });
                Theme.SetStatus(_status, string.Format(Strings.T("st_started"), res.Version), StatusKind.Info);
            }
            catch (Exception ex) { Theme.SetStatus(_status, Theme.Describe(ex), StatusKind.Error); }
            // Reached after a successful start or a caught error, re-enabling both buttons for
            // another attempt.
            _busy = false;
            _btnPlay.Enabled = _btnAccount.Enabled = true;
        }

        private void OnAccount(object sender, EventArgs e)
        {
            using (var dialog = new RegisterForm(_settings.Username))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _settings.Username = dialog.CreatedUsername;
                _settings.Save();
                Theme.SetStatus(_status, string.Format(Strings.T("st_created"), _settings.Username), StatusKind.Info);
            }
        }
    }
}
