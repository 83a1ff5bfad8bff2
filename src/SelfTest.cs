using System;
using System.IO;
using System.Linq;

namespace AlnoRel
{
    /// <summary>--selftest and --journal-test: a PASS or FAIL line a check, then the counts.</summary>
    internal static class SelfTest
    {
        public static int Run()
        {
            string probe = Path.Combine(Settings.GameFolder, ".probe");
            return Summary(
                Check("service", () => { Manifest m = Api.GetManifest(); return "version " + m.Version + ", " + m.Files.Length + " files"; }),
                Check("game folder writable", () => { File.WriteAllText(probe, ""); File.Delete(probe); return Settings.GameFolder; }),
                Check("journal", () => JournalCheck(Path.GetTempPath())));
        }

        // In the game folder itself, as a folder whose file times are coarse or not kept breaks the quick check.
        public static int RunJournalOnly() { return Summary(Check("journal", () => JournalCheck(Settings.GameFolder))); }

        private static bool Check(string name, Func<string> body)
        {
            try { Console.WriteLine("PASS " + name + " (" + body() + ")"); }
            catch (Exception ex) { Console.WriteLine("FAIL " + name + ": " + Theme.Describe(ex)); return false; }
            return true;
        }

        private static int Summary(params bool[] passed)
        {
            int failed = passed.Count(p => !p);
            Console.WriteLine((passed.Length - failed) + " passed, " + failed + " failed");
            return failed == 0 ? 0 : 1;
        }

        // The quick check trusts a file it recorded, and not that file rewritten at the same size.
        private static string JournalCheck(string folder)
        {
            var e = new ManifestEntry { Path = "journal-check.tmp", Size = 1 };
            string file = Path.Combine(folder, e.Path);
            var journal = new Journal(folder);
            try
            {
                File.WriteAllText(file, "a");
                e.Sha256 = Updater.HashFile(file);
                journal.Record(e);
                journal.Save();
                bool trusted = new Journal(folder).IsCurrent(e, false);
                File.WriteAllText(file, "b");
                if (!trusted || new Journal(folder).IsCurrent(e, false)) throw new Exception("the quick check is wrong here: are file times kept?");
                return folder;
            }
            finally
            {
                File.Delete(file);
                journal.Lines.Remove(e.Path);
                journal.Save();
            }
        }
    }
}
