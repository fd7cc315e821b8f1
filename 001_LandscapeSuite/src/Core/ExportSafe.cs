using System;

namespace LandscapeSuite.Core
{
    // A spreadsheet renders a text cell beginning with a formula character as that formula, and
    // much of what is written into cells is file content. A value starting with one of those
    // characters is prefixed with an apostrophe so it stays text; other values pass unchanged.
    public static class ExportSafe
    {
        /// <summary>
        /// These are the leading characters treated as formula starts; only the first character is
        /// checked.
        /// </summary>
        const string Formulaic = "=+-@";

        public static string Cell(string s)
        {
            s = s ?? "";
            if (s.Length == 0) return s;
            // The apostrophe makes the spreadsheet keep the value as text; null and empty values
            // come back as an empty string.
            return Formulaic.IndexOf(s[0]) < 0 ? s : "'" + s;
        }
    }
}
