using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

namespace AlnoRel
{
    /// <summary>
    /// Key is a status string key; Done and Total count files while checking, and bytes while
    /// downloading.
    /// </summary>
    public sealed class UpdateProgress
    {
        public string Key;
        public string File;
        public long Done;
        public long Total;
    }

    public sealed class SyncResult
    {
        public string Version;
        public int Checked;
        public int Downloaded;
        public long BytesDownloaded;
        public bool RestartPending;
    }

    /// <summary>Brings the game folder, and the launcher itself, up to the manifest.</summary>
    internal static class Updater
    {
        public static readonly string SelfPath = typeof(Updater).Assembly.Location;

        /// <summary>
        /// Returns lowercase hex with no dashes, and every comparison with manifest hashes is an
        /// ordinal ==, so the manifest's hashes must use the same form.
        /// </summary>
        public static string HashFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        // The copy that started this one may hold its file for a moment while it exits.
        public static void CleanupOld()
        {
            // Makes up to 20 attempts 250 ms apart, about five seconds in all, and stops at the
            // first success. A missing file makes File.Delete succeed at once. If every attempt
            // fails, the .old file stays and no exception escapes.
            for (int i = 0; i < 20; i++)
            {
                try { File.Delete(SelfPath + ".old"); return; }
                catch (Exception) { Thread.Sleep(250); }
            }
        }

        public static SyncResult Sync(Manifest man, bool full, IProgress<UpdateProgress> progress, string[] args)
        {
            var res = new SyncResult { Version = man.Version };
            // The launcher is checked before any game file; a null Launcher entry skips this step.
            if (man.Launcher != null && man.Launcher.Sha256 != HashFile(SelfPath))
            {
                Fetch("launcher", SelfPath + ".new", man.Launcher, progress);
                // A running executable on Windows can be renamed but not overwritten, so the
                // current file is moved aside. Any earlier .old is deleted first because File.Move
                // fails when its destination exists.
                File.Delete(SelfPath + ".old");
                File.Move(SelfPath, SelfPath + ".old");
                File.Move(SelfPath + ".new", SelfPath);
                // Each argument is wrapped in double quotes, so args {"-x"} give "-x" "--updated".
                string same = string.Join(" ", args.Concat(new[] { "--updated" }).Select(a => "\"" + a + "\""));
                Process.Start(new ProcessStartInfo(SelfPath, same) { UseShellExecute = false });
                res.RestartPending = true;
                return res;
            }
            var journal = new Journal(Settings.GameFolder);
            foreach (ManifestEntry e in man.Files)
            {
                res.Checked++;
                progress?.Report(new UpdateProgress { Key = "st_checking", File = e.Path, Done = res.Checked, Total = man.Files.Length });
                string local = Path.Combine(Settings.GameFolder, e.Path);
                // With full set, the journal is ignored and every existing file of the right size
                // is hashed.
                if (!journal.IsCurrent(e, full))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                    Fetch("files/" + e.Path, local + ".part", e, progress);
                    // The old file is replaced only after Fetch has verified the .part file, and
                    // deleting a missing file does not throw.
                    File.Delete(local);
                    File.Move(local + ".part", local);
                    res.Downloaded++;
                    // This adds the manifest size, not a count of bytes received.
                    res.BytesDownloaded += e.Size;
                }
                // Every entry is recorded, current ones included, and saving after each file means
                // an interrupted run keeps the entries it already finished.
                journal.Record(e);
                journal.Save();
            }
            return res;
        }

        // A download that does not match its hash is deleted, and what it was to replace stays.
        private static void Fetch(string path, string dest, ManifestEntry e, IProgress<UpdateProgress> progress)
        {
            Api.Download(path, dest, done => progress?.Report(new UpdateProgress { Key = "st_downloading", File = e.Path, Done = done, Total = e.Size }));
            // Downloads to dest, reporting progress as bytes done out of the manifest size, and
            // returns only if the hash matches.
            if (HashFile(dest) == e.Sha256) return;
            File.Delete(dest);
            throw new InvalidDataException(e.Path + ": the download does not match its hash.");
        }
    }

    // update.journal: path -> "size write-time sha256" of each file verified or written, so that
    // the quick check need not hash a file that has not changed since.
    internal sealed class Journal
    {
        private readonly string _folder, _file;
        /// <summary>
        /// If reading or parsing the journal fails in the constructor, Lines keeps this empty
        /// dictionary.
        /// </summary>
        public readonly Dictionary<string, string> Lines = new Dictionary<string, string>();

        public Journal(string folder)
        {
            _folder = folder;
            _file = Path.Combine(folder, "update.journal");
            // Without a readable journal every file is hashed.
            try { Lines = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(_file)); }
            catch (Exception) { }
        }

        // An empty journal leaves no file.
        public void Save()
        {
            if (Lines.Count == 0) File.Delete(_file);
            else File.WriteAllText(_file, new JavaScriptSerializer().Serialize(Lines));
        }

        public bool IsCurrent(ManifestEntry e, bool full)
        {
            var fi = new FileInfo(Path.Combine(_folder, e.Path));
            // && binds tighter than ||. The file must exist with the manifest size, and then
            // either a quick check passes (not full, and the journal line equals the current size,
            // write time and hash) or the file's hash matches. A file touched since it was
            // recorded has new ticks, so it falls through to hashing.
            return fi.Exists && fi.Length == e.Size && (!full && Lines.TryGetValue(e.Path, out string line) && line == Line(fi, e.Sha256)
                || Updater.HashFile(fi.FullName) == e.Sha256);
        }

        /// <summary>
        /// Reads the file's size and write time as they are now, so it must run after any download
        /// has been moved into place.
        /// </summary>
        public void Record(ManifestEntry e) { Lines[e.Path] = Line(new FileInfo(Path.Combine(_folder, e.Path)), e.Sha256); }

        /// <summary>
        /// A line looks like "1024 &lt;ticks&gt; &lt;sha256&gt;", with ticks taken from the UTC
        /// write time.
        /// </summary>
        private static string Line(FileInfo fi, string sha) { return fi.Length + " " + fi.LastWriteTimeUtc.Ticks + " " + sha; }
    }
}
