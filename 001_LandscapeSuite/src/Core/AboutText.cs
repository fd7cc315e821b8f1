using System;
using System.Collections.Generic;
using System.Text;
using LandscapeSuite.Core;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The words About is made of: the caption, the running line, the builds line,
    /// the details text and the trademark lines.
    /// </summary>
    public static class AboutText
    {
        /// <summary>The window's caption.</summary>
        public static string Title()
        {
            return "About " + Brand.Product;
        }

        /// <summary>
        /// Splits a panel's "AutoCAD .NET target" at " · " into its two halves; hyphens in
        /// the second half become en dashes.
        /// </summary>
        public static void SplitTarget(string target, out string tfm, out string acad)
        {
            tfm = "";
            acad = "";
            // Null is treated as empty, so both outputs are always non-null.
            string t = target ?? "";
            int at = t.IndexOf(" · ", StringComparison.Ordinal);
            // Without the separator the whole text is the framework half and the AutoCAD half
            // stays empty.
            if (at < 0) { tfm = t.Trim(); return; }
            tfm = t.Substring(0, at).Trim();
            // Skips the three characters of " · ". For example "net48 · R24-R25" gives "net48" and
            // "R24–R25".
            acad = t.Substring(at + 3).Trim().Replace('-', '–');
        }

        /// <summary>Maps an ACADVER label to its AutoCAD release year, so the sentence reads
        /// the way a person would say it. Null when the label is empty or unknown.</summary>
        public static string AcadYear(string acadver)
        {
            if (string.IsNullOrEmpty(acadver)) return null;
            string v = acadver.Trim();
            int e = 0;
            while (e < v.Length && (char.IsDigit(v[e]) || v[e] == '.')) e++;   // leading digits and dots only
            v = v.Substring(0, e);
            switch (v)
            {
                case "23.1": return "2020";
                case "24.0": return "2021";
                case "24.1": return "2022";
                case "24.2": return "2023";
                case "24.3": return "2024";
                case "25.0": return "2025";
                case "25.1": return "2026";
                case "26.0": return "2027";
                // An unlisted release returns null, and the caller keeps the target's own AutoCAD
                // text instead of a year.
                default: return null;
            }
        }

        /// <summary>
        /// The one About sentence: product, version, target, AutoCAD year and build date.
        /// </summary>
        /// <param name="built">The build date, or null when it is not known.</param>
        public static string Running(string version, string target, string acadver, DateTime? built)
        {
            string tfm, acad;
            SplitTarget(target, out tfm, out acad);
            string y = AcadYear(acadver);
            // A known year wins over the text taken from the target.
            if (y != null) acad = "AutoCAD " + y;
            StringBuilder s = new StringBuilder();
            s.Append(Brand.Product).Append(' ').Append(string.IsNullOrEmpty(version) ? "unknown" : version);
            // An empty framework half prints "?" so the separator never stands alone.
            s.Append(" · ").Append(tfm.Length == 0 ? "?" : tfm);
            if (acad.Length > 0) s.Append(" for ").Append(acad);
            // The invariant culture keeps month names in English whatever the Windows locale, e.g.
            // "3 Feb 2025".
            s.Append(" · built ").Append(built.HasValue
                ? built.Value.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : "on an unknown date");
            return s.ToString();
        }

        /// <summary>The builds line; without a build list it says where the plug-in was loaded from.</summary>
        public static string Builds(List<BuildDate> builds, string loadedFrom)
        {
            // A null list, as opposed to an empty one, marks a plug-in that was not loaded from
            // the installed bundle. An empty list returns an empty string.
            if (builds == null) return "not the installed bundle · loaded from " +
                (string.IsNullOrEmpty(loadedFrom) ? "an unknown folder" : loadedFrom);
            List<string> parts = new List<string>();
            foreach (BuildDate b in builds) parts.Add(b.Name + " " + BuildDates.Word(b));
            return string.Join("  ·  ", parts.ToArray());
        }

        /// <summary>
        /// The details text: the sentences already made, to put in a bug report.
        /// </summary>
        public static string Details(string version, string target, string acadver, DateTime? built,
            List<BuildDate> builds, string loadedFrom, string os, string runtime)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine(Brand.Full);
            s.AppendLine("Running: " + Running(version, target, acadver, built));
            // The raw target is repeated here as well as the friendlier Running line, so a report
            // keeps the exact text.
            s.AppendLine("Build: " + (target ?? "?"));
            s.AppendLine("ACADVER: " + (string.IsNullOrEmpty(acadver) ? "?" : acadver));
            s.AppendLine("Builds: " + Builds(builds, loadedFrom));
            // Shown only when known. The Builds line may already name the folder.
            if (!string.IsNullOrEmpty(loadedFrom)) s.AppendLine("Loaded from: " + loadedFrom);
            s.AppendLine("Windows: " + (os ?? "?"));
            s.Append(".NET: " + (runtime ?? "?"));
            return s.ToString();
        }

        /// <summary>The two trademark lines.</summary>
        public static string[] Trademarks()
        {
            return new string[] {
                "Autodesk and AutoCAD are registered trademarks of Autodesk, Inc.",
                Brand.Product + " is not made or endorsed by Autodesk.",
            };
        }
    }
}
