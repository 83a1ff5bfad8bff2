/*
 * Holds the English text for each interface key in one dictionary. T looks a key up and falls back
 * to the key itself, so a key with no entry still shows readable text. Entries containing {0} are
 * format strings that callers fill with string.Format, using a version or an account name.
 */
using System.Collections.Generic;

namespace AlnoRel
{
    /// <summary>The user interface text.</summary>
    internal static class Strings
    {
        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "title", "AlnoRel" },
            { "play", "Play" },
            { "full_check", "Full check" },
            { "game", "Game" },
            { "server", "Server" },
            { "st_checking", "Checking" },
            { "st_downloading", "Downloading" },
            { "st_started", "Version {0} started." },
            { "st_created", "Account {0} created." },
            { "reg_title", "Create account" },
            { "reg_hint", "A name of 3 to 15 letters, digits or _, a password of 6 or more." },
            { "username", "Username" },
            { "password", "Password" },
            { "confirm", "Confirm password" },
            { "create", "Create" },
            { "cancel", "Cancel" },
            { "st_registering", "Creating..." },
            { "err_user_invalid", "The name is not valid." },
            { "err_pw_short", "The password is too short." },
            { "err_pw_mismatch", "The passwords differ." },
            { "err_offline", "The service cannot be reached." },
            { "err_cert", "The service's certificate was refused." },
        };

        // An unknown key is shown as it is.
        public static string T(string key)
        {
            // T("st_checking") gives "Checking" and T("nosuch") gives "nosuch"; a null key makes
            // TryGetValue throw ArgumentNullException.
            return En.TryGetValue(key, out string s) ? s : key;
        }
    }
}
