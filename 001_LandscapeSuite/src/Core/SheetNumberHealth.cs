using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The backstop: Numbers and Revisions, checked on every sheet.
    ///
    /// Every failing number check becomes one problem, listing the sheets it
    /// holds and where it is cleared. Two sheets printing one number stop the
    /// issue; the other checks are left for the user to decide.
    /// </summary>
    public static class SheetNumberHealth
    {
        public const string Producer = "sheetnumber";
        public const string KeyPrefix = "sheetnumber:";
        public const string DoorPrefix = "sheetnumber:open:";

        /// <summary>The short heading a problem of this kind goes under.</summary>
        public static string Subject(string key)
        {
            switch (key)
            {
                case "unique": return "Two Sheets Print One Number";
                case "doubled": return "A Sheet Number Repeats Its Parts";
                case "value": return "Sheets With No Number Yet";
                default: return "Sheet Numbers Too Long for the Title Block";
            }
        }

        /// <summary>Every failing check in a set, taken on this project's own Ctx.</summary>
        public static List<Problem> Rows(List<ProjectSheet> set, SheetSet.Ctx ctx, int cellChars)
        {
            return RowsOf(set, ctx, cellChars, null);
        }

        /// <summary>Whether a problem of this kind stops the issue.</summary>
        public static bool Stops(string key) { return key == "unique"; }

        /// <summary>
        /// The failing checks in the set as it would be issued together.
        ///
        /// A check is kept only when at least one of its sheets is going out.
        /// </summary>
        public static List<Problem> ForIssue(List<ProjectSheet> set, SheetSet.Ctx ctx, int cellChars, IEnumerable<ProjectSheet> picked)
        {
            // Ids are matched ordinally; sheets without an id can never count as going out.
            var going = new HashSet<string>(StringComparer.Ordinal);
            if (picked != null) foreach (var s in picked) if (s != null && !string.IsNullOrEmpty(s.Id)) going.Add(s.Id);
            return RowsOf(set, ctx, cellChars, going);
        }

        static List<Problem> RowsOf(List<ProjectSheet> set, SheetSet.Ctx ctx, int cellChars, HashSet<string> going)
        {
            var rows = new List<Problem>();
            // With no set or no context there is nothing to check, so an empty list comes back
            // rather than null.
            if (set == null || ctx == null) return rows;
            foreach (var c in SheetSet.NumberChecks(set, ctx, cellChars))
            {
                if (c.Ok) continue;
                // A check with no sheets listed is always kept for an issue, since nothing shows
                // it stays at home.
                if (going != null && c.Sheets.Count > 0
                    && !c.Sheets.Any(s => s != null && going.Contains(s.Id ?? ""))) continue;
                // Every check on the page is fixed in one place; the fix names where a
                // blank sheet's number can be typed, and names nothing else.
                string ticks = c.Act.Length > 0 ? c.Act.TrimEnd('\u203a', '\u2026', ' ') : "Open the Numbers";
                // Only the "value" check offers its own action, and only when that action's target
                // is not "fill"; every other check points to the Numbers page whatever it says.
                if (c.Key != "value" || c.To == "fill") ticks = "Open the Numbers";
                var lines = new List<ProblemLine>();
                // At most 40 sheets are listed under one problem; the rest are still counted by
                // the check but not shown.
                foreach (var s in c.Sheets.Take(40))
                {
                    string num = SheetSet.NumberFor(s, ctx);
                    lines.Add(new ProblemLine
                    {
                        Text = (num.Length > 0 ? num : s.Layout ?? "") + (string.IsNullOrEmpty(s.Title) ? "" : " \u00b7 " + s.Title),
                        Detail = c.Key == "value" ? (SheetSet.MissingPart(s, ctx) ?? "") : c.Name,
                        Word = ticks, Door = DoorPrefix + c.Key
                    });
                }
                rows.Add(new Problem
                {
                    Producer = Producer, Family = "setup", Key = KeyPrefix + c.Key,
                    Sev = Severity.Decide, Rank = 57, Icon = "#",
                    Subject = Subject(c.Key), What = c.Name, Text = c.Line,
                    Fix = ticks, FixWord = ticks, FixDoor = DoorPrefix + c.Key,
                    Locates = Locates.Nowhere, DataOnly = true,
                    Tip = "Numbers and Revisions checks every sheet: " + c.Name + ".",
                    Lines = lines, BlocksIssue = Stops(c.Key)
                });
            }
            return rows;
        }

        /// <summary>Feeds the problem list every time it is read.</summary>
        public static void Problems(ProblemList list)
        {
            if (list == null || !Db.IsReady) return;
            var proj = Db.GetCurrentProject();
            if (proj == null) return;
            var set = Db.GetSheets(proj.Id);
            // An empty project adds no problems at all, not even the ones a blank set might raise.
            if (set == null || set.Count == 0) return;
            var ctx = SheetSet.CtxFor(proj, set, Db.GetProjectDrawings(proj.Id));
            foreach (var p in Rows(set, ctx, SheetSet.NumberCellChars())) list.Add(p);
        }

        /// <summary>The check a door belongs to, or null.</summary>
        public static string CheckOfDoor(string door)
        {
            // Only doors opened by this class are recognised; the remainder after the prefix is
            // the check key, e.g. "sheetnumber:open:unique" gives "unique".
            if (string.IsNullOrEmpty(door) || !door.StartsWith(DoorPrefix, StringComparison.Ordinal)) return null;
            return door.Substring(DoorPrefix.Length);
        }
    }
}
