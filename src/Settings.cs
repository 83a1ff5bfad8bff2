using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace AlnoRel
{
    /// <summary>Launcher settings, kept as JSON in the game folder.</summary>
    public sealed class Settings
    {
        public static string GameFolder = Path.GetDirectoryName(Updater.SelfPath);
        public static bool ServerFolder;

        /// <summary>The last account created here.</summary>
        public string Username;

        // A missing or unreadable file gives the defaults.
        public static Settings Load()
        {
            try { return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath())) ?? new Settings(); }
            catch { return new Settings(); }
        }

        public void Save() { File.WriteAllText(FilePath(), new JavaScriptSerializer().Serialize(this)); }

        public static bool IsValidUsername(string name)
        {
            return Regex.IsMatch(name, @"^[A-Za-z0-9_]{3,15}\z");
        }

        private static string FilePath() { return Path.Combine(GameFolder, "launcher.json"); }
    }
}
