using System.Globalization;

namespace TalreTo
{
    /// <summary>Launcher UI language toggle — the user's choice (lang.txt in
    /// the launcher's home folder) wins; otherwise the OS locale decides.
    /// The game gets the same setting as SEAL_LANG in Play's launch
    /// environment.</summary>
    internal static class L
    {
        internal static string Code = "en";

        internal static void Load()
        {
            // Only "id" or "en" are accepted from the file; anything else, or no file, falls back
            // to the OS UI language, and any language other than Indonesian gives English.
            var saved = MainWindow.ReadSetting("lang", "");
            Code = (saved == "id" || saved == "en") ? saved
                 : (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "id" ? "id" : "en");
        }

        /// <summary>The Indonesian text when the language is id, else the English one.</summary>
        internal static string T(string id, string en) => Code == "id" ? id : en;
    }

}
