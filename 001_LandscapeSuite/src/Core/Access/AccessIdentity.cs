/*
 * Builds and reads the tag words that tie a drawn Access line to its record and role: Words writes
 * AC:, R: and optional J: words, and Parse reads such a list back into a record id and a role.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    /// <summary>Identity words for an Access line: the record it belongs to and its role.</summary>
    public static class AccessIdentity
    {
        public const string AppName = "LS_ACCESS";
        public static Action<object, object> CarryOver;
        public static List<string> Words(string id, string role, string jobId)
        {
            // AC ties the line to its record; R is its role.
            var o = new List<string> { "AC:" + id, "R:" + role };
            if (!string.IsNullOrEmpty(jobId)) o.Add("J:" + jobId);
            return o;
        }
        public static string Parse(IEnumerable<string> words, out string role)
        {
            role = "";
            string rec = null;
            if (words != null) foreach (string w in words)
            {
                if (string.IsNullOrEmpty(w)) continue;
                // Prefixes are matched ordinally, a later AC: word replaces an earlier one, and J:
                // or other words are skipped.
                if (w.StartsWith("AC:", StringComparison.Ordinal)) rec = w.Substring(3);
                else if (w.StartsWith("R:", StringComparison.Ordinal)) role = w.Substring(2);
            }
            // No AC: word, or an empty one, gives null.
            return !string.IsNullOrEmpty(rec) ? rec : null;
        }
        public static readonly string[] Roles =
        {
            "surface", "edge", "break", "mark", "nosing", "arrow", "rail", "groove", "slope", "label", "led",
        };
    }
}
