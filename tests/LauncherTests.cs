/*
 * Integration tests that run the launcher against stubs/service.py. That Python service is started
 * on a free port and serves files from a temporary root, while Settings.GameFolder points at a
 * second temporary folder. The constructor creates fresh folders for each test, and Dispose kills
 * the service process. The tests cover self-update through a copied launcher run under mono, the
 * quick and full checks, certificate pinning and offline errors, registration, the account dialog,
 * the self-tests and the Play button.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AlnoRel.Tests
{
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Assigns the static Settings.GameFolder as a side effect, so the code under test reads
        /// and writes this test's folder.
        /// </summary>
        private readonly string _game = Settings.GameFolder = Temp(), _root = Temp();
        private Process _service;

        private static string Temp() { return Directory.CreateDirectory(Path.GetTempPath() + Path.GetRandomFileName()).FullName; }

        private static Process Start(string file, string args)
        {
            return Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        // stubs/service.py on a free port, serving _root; the launcher is pointed at it.
        private void Serve(string options = "")
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/service.py");
            _service = Start("python3", $"{script} {_root} --port 0 {options}");
            // The service's first output line becomes the base URL; a null pin leaves certificate
            // validation as it was.
            Endpoint.Override(_service.StandardOutput.ReadLine(), null);
        }

        public void Dispose() { _service?.Kill(); }

        private static string Put(string folder, string name, string text)
        {
            File.WriteAllText(Path.Combine(folder, name), text);
            return Path.Combine(folder, name);
        }

        // The launcher copied into the game folder, as a user starts it; the output includes a new copy's.
        private string Launch(string args, int exit)
        {
            // The exit code is checked against the expected one before the output is returned.
            Process p = Start("mono", $"{_game}/AlnoRel.exe --update-only {args}");
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(exit, p.ExitCode);
            return output;
        }

        [Fact]
        public void UpdateOnly_ReplacesTheLauncher_ThenFetchesMissingAndChangedFiles()
        {
            string exe = _game + "/AlnoRel.exe", offered = _game + "/offered";
            File.Copy(Updater.SelfPath, exe);
            // The offered launcher is the current one plus a zero byte, so its hash differs and an
            // update is due.
            File.WriteAllBytes(offered, File.ReadAllBytes(exe).Concat(new byte[1]).ToArray());
            Serve("--launcher " + offered);
            string args = $"--service {Endpoint.Url} --game-dir {_game}";
            Put(_root, "missing", "new");
            Put(_root, "changed", "served");
            Put(_root, "current", "same");
            Put(_game, "changed", "stored");
            Put(_game, "current", "same");
            // The replaced launcher checks three files and fetches "missing" and "changed" but not
            // "current".
            string output = Launch(args, 3);
            Assert.Contains("started after self-update; .old present: False", output);
            Assert.Contains("checked=3 downloaded=2", output);
            Assert.Equal(Updater.HashFile(offered), Updater.HashFile(exe));
            Assert.Equal("served", File.ReadAllText(_game + "/changed"));
            // A second run finds everything current, downloads nothing and exits 0.
            Assert.Contains("checked=3 downloaded=0", Launch(args, 0));
        }

        [Fact]
        public void QuickCheckTrustsTheJournal_FullCheckHashes_BadDownloadKeepsTheFile()
        {
            Serve();
            Put(_root, "a", "abc");
            // Whole seconds, which Mono sets exactly.
            File.SetLastWriteTimeUtc(Put(_game, "a", "abc"), new DateTime(2026, 1, 1));
            Updater.Sync(Api.GetManifest(), false, null, null);
            string local = Put(_game, "a", "xyz");
            File.SetLastWriteTimeUtc(local, new DateTime(2026, 1, 1));
            // Same size and same recorded time, so the quick check trusts the journal and does not
            // notice "xyz".
            Assert.Equal(0, Updater.Sync(Api.GetManifest(), false, null, null).Downloaded);
            Manifest man = Api.GetManifest();
            man.Files[0].Sha256 = new string('0', 64);
            // With the manifest hash altered, the full check's download fails verification, must
            // throw, remove the .part file and leave the local file untouched.
            Assert.Throws<InvalidDataException>(() => Updater.Sync(man, true, null, null));
            Assert.False(File.Exists(local + ".part"));
            Assert.Equal("xyz", File.ReadAllText(local));
            // The full check hashes the file, finds "xyz" differs and downloads it again.
            Assert.Equal(1, Updater.Sync(Api.GetManifest(), true, null, null).Downloaded);
        }

        [Fact]
        public void ServiceFailures_PinnedCertificate_AndOffline()
        {
            string cert = _game + "/cert", key = _game + "/key";
            Start("openssl", $"req -x509 -newkey rsa:2048 -nodes -subj /CN=x -keyout {key} -out {cert}").WaitForExit();
            Start("openssl", $"x509 -in {cert} -outform der -out {cert}.der").WaitForExit();
            // The SHA-256 of the DER certificate, the same bytes that Endpoint's Accept hashes.
            string pin = Updater.HashFile(cert + ".der");
            Serve($"--cert {cert} --key {key}");
            Endpoint.Override(null, new string('0', 64));
            // A pin other than the certificate's makes the handshake fail with TrustFailure.
            Assert.Equal(Strings.T("err_cert"), Theme.Describe(Assert.Throws<WebException>(() => Api.GetManifest())));
            // Case and colons do not count.
            Endpoint.Override(null, pin.ToUpperInvariant().Insert(2, ":"));
            Assert.Empty(Api.GetManifest().Files);
            Endpoint.Override("http://127.0.0.1:1", null);
            Assert.Equal(Strings.T("err_offline"), Theme.Describe(Assert.Throws<WebException>(() => Api.GetManifest())));
        }

        [Fact]
        public void Register_CreatesAValidName_ThenRefusesItInAnyCase()
        {
            Assert.All(new[] { "abc", "A_b9", "fifteen_chars15" }, name => Assert.True(Settings.IsValidUsername(name)));
            // The \z anchor refuses a trailing newline, and "ä" is outside A-Za-z.
            Assert.All(new[] { "ab", "sixteen_chars_16", "ab-c", "abc\n", "äbc" }, name => Assert.False(Settings.IsValidUsername(name)));
            Serve();
            Assert.Equal("Player_1", Api.Register("Player_1", "secret"));
            // The service refuses a name differing only in case; its "error" text reaches the
            // message through Api.Call.
            Assert.Contains("taken", Assert.Throws<WebException>(() => Api.Register("player_1", "secret")).Message);
        }

        [Fact]
        public void RegisterForm_RefusesADifferentConfirmation_BeforeAnyRequest()
        {
            using (var form = new RegisterForm("player"))
            {
                form.Show();
                TextBox[] boxes = form.Controls.OfType<TextBox>().ToArray();
                boxes[1].Text = "secret1";
                boxes[2].Text = "secret2";
                // The mismatch must be reported on the form itself, before any request is sent.
                form.AcceptButton.PerformClick();
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == Strings.T("err_pw_mismatch"));
            }
        }

        [Fact]
        public void SelfTest_AndJournalTestInTheGameFolder_Pass()
        {
            Serve();
            Assert.Equal(0, SelfTest.Run());
            Assert.Equal(0, SelfTest.RunJournalOnly());
            // Neither self-test may leave a file behind in the game folder.
            Assert.Empty(Directory.GetFileSystemEntries(_game));
        }

        [Fact]
        public void MainForm_PlayUpdatesAndStartsTheGame()
        {
            Serve();
            // The local client is an executable shell script that creates "marker" in its working
            // directory, the game folder.
            Start("chmod", "+x " + Put(_game, "ClientV1.bin", "#!/bin/sh\ntouch marker\n")).WaitForExit();
            Put(_root, "ClientV1.bin", "#!/bin/sh\ntouch marker\n");
            Put(_root, "data", "data");
            using (var form = new MainForm(new Settings(), null))
            {
                form.Show();
                form.AcceptButton.PerformClick();
                // Polls for up to 200 × 50 ms, 10 seconds, pumping messages so that Play's
                // continuation and the progress reports run on this thread.
                for (int i = 0; i < 200 && !File.Exists(_game + "/marker"); i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
            }
            Assert.True(File.Exists(_game + "/marker"));
            Assert.True(File.Exists(_game + "/data"));
        }
    }
}
