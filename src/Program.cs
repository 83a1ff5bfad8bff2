/*
 * Launcher entry point: it reads command-line options and environment variables to set the service
 * endpoint and the game folder, then runs one mode. Self-test, journal test and headless update
 * run in the console. Without one of those flags it opens the Windows Forms main window. Endpoint
 * and folder settings are resolved before the mode is chosen, so every mode sees the same values.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;

namespace AlnoRel
{
    internal static class Program
    {
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
        [DllImport("kernel32.dll")] private static extern bool AttachConsole(int pid);
        [DllImport("kernel32.dll")] private static extern IntPtr GetStdHandle(int n);

        /// <summary>
        /// Starts empty rather than null and is replaced by the real arguments at the top of Main.
        /// </summary>
        public static string[] Args = new string[0];

        // options accept "--flag value"
        private static string Opt(string[] args, string name)
        {
            // The loop stops one short of the end, so a flag given as the last argument with no
            // value yields null. When a flag repeats, the first value wins.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }
        private static bool Has(string[] args, string name)
        {
            foreach (string a in args)
                if (a.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        [STAThread]
        static int Main(string[] args)
        {
            Args = args;

            // precedence: --service flag > NORTERIO_SERVICE_URL env.
            string svc = Opt(args, "--service") ?? Environment.GetEnvironmentVariable("NORTERIO_SERVICE_URL");
            // Same precedence as the service URL: the flag first, then the environment variable.
            // Both values go to the endpoint together, even when one of them is null.
            string pin = Opt(args, "--cert-pin") ?? Environment.GetEnvironmentVariable("NORTERIO_CERT_PIN");
            Endpoint.Override(svc, pin);

            // an explicit --game-dir always wins. Otherwise keep the install up the chain
            // when the launcher sits next to it.
            string gd = Opt(args, "--game-dir");
            if (!string.IsNullOrEmpty(gd))
            {
                Settings.GameFolder = Path.GetFullPath(gd).TrimEnd('\\');
            }
            else
            {
                // With no --game-dir, the folder moves up one level only when it holds
                // src/Program.cs and its parent holds ClientV1.bin. For example, X\launcher with
                // X\ClientV1.bin becomes X.
                DirectoryInfo above = Directory.GetParent(Settings.GameFolder);
                if (File.Exists(Path.Combine(Settings.GameFolder, "src", "Program.cs"))
                    && above != null && File.Exists(Path.Combine(above.FullName, "ClientV1.bin")))
                    Settings.GameFolder = above.FullName;
            }
            // Evaluated after the game folder is final, so the check looks in the resolved
            // location.
            Settings.ServerFolder = File.Exists(Path.Combine(Settings.GameFolder, "ferentus_server.exe"));

            // Cleanup after a self-update runs on a background thread so it does not delay startup
            // or keep the process alive.
            if (Has(args, "--updated"))
                new Thread(Updater.CleanupOld) { IsBackground = true }.Start();

            if (Has(args, "--selftest"))
            {
                PrepareConsole();
                return SelfTest.Run();
            }
            // The journal test is skipped unless --game-dir is non-empty. Without it, the
            // remaining checks apply.
            if (Has(args, "--journal-test") && !string.IsNullOrEmpty(gd))
            {
                PrepareConsole();
                return SelfTest.RunJournalOnly();
            }
            if (Has(args, "--update-only"))
            {
                PrepareConsole();
                return UpdateOnly(args);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(Settings.Load(), args));
            return 0;
        }

        private static void PrepareConsole()
        {
            // Attaches to the parent's console only when no standard output handle exists, so
            // redirected output is left alone.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && GetStdHandle(-11 /* STD_OUTPUT */) == IntPtr.Zero)
                AttachConsole(-1 /* ATTACH_PARENT_PROCESS */);
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
        }

        // --update-only: run the full update pipeline (including self-update) without any UI.
        // Exit codes: 0 done, 1 failed, 3 another copy restarted (the running one exits).
        // --report <path> appends the outcome lines to a file.
        private static int UpdateOnly(string[] args)
        {
            string report = Opt(args, "--report");
            // Each line carries a timestamp and process id, so the old and restarted launcher
            // copies can be told apart in one report. Failures to write the report are ignored.
            Action<string> write = delegate(string s)
            {
                Console.WriteLine(s);
                if (report != null)
                {
                    try { File.AppendAllText(report, DateTime.Now.ToString("HH:mm:ss.fff") + " [pid " + Process.GetCurrentProcess().Id + "] " + s + Environment.NewLine); }
                    catch { }
                }
            };
            try
            {
                if (Has(args, "--updated"))
                {
                    Updater.CleanupOld();
                    write("started after self-update; .old present: " + File.Exists(Updater.SelfPath + ".old"));
                }
                Manifest man = Api.GetManifest();
                SyncResult res = Updater.Sync(man, Has(args, "--full"), null, args);
                // Exit code 3 tells the caller that a newer launcher copy has taken over this run.
                if (res.RestartPending)
                {
                    write("SELF-UPDATE: new launcher started, this copy exits");
                    return 3;
                }
                write("UPDATE OK version=" + res.Version + " checked=" + res.Checked
                      + " downloaded=" + res.Downloaded + " bytes=" + res.BytesDownloaded
                      + " self_sha=" + Updater.HashFile(Updater.SelfPath));
                return 0;
            }
            catch (Exception ex)
            {
                write("UPDATE FAILED: " + Theme.Describe(ex) + " [" + ex.GetType().Name + ": " + ex.Message + "]");
                return 1;
            }
        }
    }
}
