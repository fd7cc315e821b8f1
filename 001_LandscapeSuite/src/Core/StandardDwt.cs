/*
 * Holds the wording and small helpers for exporting a layer standard as a .dwt template: button
 * and tooltip text, a timestamped file name, the ordered list of layer names a project export
 * writes, and the completion message. ProjectNames puts the standard's names first in their given
 * order, then the map's names sorted case-insensitively, dropping repeats. StatusPaneWords frames
 * a message for a status pane.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;

namespace LandscapeSuite.Core
{
    public static class StandardDwt
    {
        public const string Button = "Export to .dwt…";

        public const string OfficeTip =
            "Write the office standard as a template drawing (.dwt): its layers with their descriptions, colours, linetypes, weights and No Plot, and the annotation standard's text, dimension, leader and table styles. A new file; replacing one asks first. Nothing in any drawing changes.";

        public const string ProjectTip =
            "Write this project's layers as a template drawing (.dwt): the office standard and every layer its kind table, shelves and tools give it, each made as it would be placed, with the project's annotation styles. A new file; replacing one asks first. Nothing in any drawing changes.";

        public const string Nothing =
            "Nothing to export yet: Import From the Office .dwt… brings the office's layers in first.";

        /// <summary>
        /// A blank code gives "Office". Otherwise the code is trimmed and cleaned by Safe, and the
        /// invariant "yyyy-MM-dd HHmm" stamp makes names from different minutes differ and sort by
        /// time.
        /// </summary>
        public static string FileName(string projectCode, DateTime when)
            => (string.IsNullOrWhiteSpace(projectCode) ? "Office" : Safe(projectCode.Trim()))
               + " Layer Standard " + when.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + ".dwt";

        private static string Safe(string s)
        {
            // Each character the platform forbids in a file name becomes '-', so a code with a
            // slash still yields one file name.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '-');
            return s;
        }

        public static List<string> ProjectNames(
            IEnumerable<string> standard, IEnumerable<string> mapNames)
        {
            var o = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> add = n =>
            {
                string t = (n ?? "").Trim();
                // Skips blank names, layer "0", Defpoints and any name containing '|', the form of
                // an xref-dependent layer.
                if (t.Length == 0 || t == "0" || t.Equals("Defpoints", StringComparison.OrdinalIgnoreCase)
                    || t.IndexOf('|') >= 0) return;
                // Comparison ignores case, so the first spelling seen wins and later ones in
                // either list are dropped.
                if (seen.Add(t)) o.Add(t);
            };
            foreach (var n in standard ?? Enumerable.Empty<string>()) add(n);
            foreach (var n in (mapNames ?? Enumerable.Empty<string>()).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) add(n);
            return o;
        }

        public static string Written(string file, int layers, bool replaced)
            => file + (replaced ? " replaced" : " written") + " · " + layers.ToString(CultureInfo.InvariantCulture)
               + (layers == 1 ? " layer" : " layers") + " · nothing in any drawing changed.";

        /// <summary>
        /// Inserts the style count by replacing the closing clause that the three-argument overload
        /// writes, so that clause's text must match exactly. A count of zero or less leaves the
        /// message unchanged.
        /// </summary>
        public static string Written(string file, int layers, int styles, bool replaced)
        {
            string t = Written(file, layers, replaced);
            if (styles <= 0) return t;
            return t.Replace(" · nothing in any drawing changed.",
                " · " + styles.ToString(CultureInfo.InvariantCulture)
                + (styles == 1 ? " annotation style" : " annotation styles") + " · nothing in any drawing changed.");
        }

        public static string WithDwt(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            // ChangeExtension swaps any existing extension, so "plan.dwg" becomes "plan.dwt" and
            // "plan" becomes "plan.dwt".
            return path.EndsWith(".dwt", StringComparison.OrdinalIgnoreCase) ? path : Path.ChangeExtension(path, ".dwt");
        }
    }

    internal static class StatusPaneWords
    {
        /// <summary>
        /// A vertical bar and an en space before the words, and an en space after them.
        /// </summary>
        public const string Lead = "│\u2002";
        public const string Tail = "\u2002";

        public static string Framed(string words)
        {
            if (string.IsNullOrEmpty(words)) return words;
            return Lead + words.Trim() + Tail;
        }
    }
}
