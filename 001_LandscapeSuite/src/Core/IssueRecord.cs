using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LandscapeSuite.Core
{
    // The plain-text record left in the project home after an issue run.
    //
    // AutoCAD's command line is a buffer and scrolls off; Settings survives a restart but is
    // queryable only through the app, so a credible trail wants a file that needs nothing but a
    // person. Built as one string so the shape can be tested without touching disk or AutoCAD,
    // and so the UI job stays dumb.
    //
    // `issue` is the name the issue was sent under, when the office names its issues. `rev` is
    // the legacy revision name, kept for callers that pass no issue name.
    public static class IssueRecord
    {
        public static string FileName(string code, DateTime when)
        {
            // A missing project code still gives a usable file name.
            return ProjectHomes.FileName(string.IsNullOrEmpty(code) ? "Project" : code, "Issue Record", when, ".txt");
        }

        public static string Build(string code, string name, string rev, DateTime when, HealthVerdict v, List<HealthGroup> groups, IList<string[]> left, string ran, int healedToday, string why, string issue = null, string sheets = null, string transmittal = null)
        {
            var b = new StringBuilder();
            b.Append("Issue Record — ").Append((code ?? "").Trim());
            if (!string.IsNullOrEmpty(name)) b.Append(' ').Append(name.Trim());
            b.Append('\n');
            // An issue name wins; otherwise "—" or no rev gives no tag, a rev that is already a
            // name is used as is, and a bare letter is written "Rev X" with any leading "Rev " not
            // doubled.
            string tag = !string.IsNullOrEmpty(issue) ? issue.Trim() + " · " :
                         (string.IsNullOrEmpty(rev) || rev == "—") ? "" :
                         IssueName.IsName(rev) ? rev.Trim() + " · " : "Rev " + rev.Replace("Rev ", "") + " · ";
            // The invariant culture keeps the timestamp identical on any machine's regional
            // settings.
            b.Append(tag).Append(when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append('\n');
            if (!string.IsNullOrEmpty(transmittal)) b.Append(transmittal.Trim()).Append('\n');
            if (!string.IsNullOrEmpty(why)) b.Append(why.Trim()).Append('\n');
            b.Append('\n');

            // What was issued, as the caller listed it.
            if (!string.IsNullOrEmpty(sheets))
                b.Append(sheets.TrimEnd('\n')).Append('\n').Append('\n');

            if (v != null)
            {
                b.Append(v.Title).Append('\n');
                if (!string.IsNullOrEmpty(v.Line)) b.Append(v.Line).Append('\n');
            }
            if (!string.IsNullOrEmpty(ran)) b.Append("What was checked: ").Append(ran).Append('\n');
            b.Append('\n');

            HealthGroup stops = null; var rest = new List<HealthGroup>();
            if (groups != null)
                foreach (var g in groups)
                {
                    if (g == null) continue;
                    // Healed findings go only in the count at the end, so they are not listed
                    // twice.
                    if (g.Key == "healed") continue;            // said on its own line below
                    // A "stops" group is held back to print first even when it has no rows; groups
                    // with no rows are dropped.
                    if (g.Key == "stops") stops = g;
                    else if (g.Rows.Count > 0) rest.Add(g);
                }

            // What stops the issue comes first, on its own heading.
            if (stops != null && stops.Rows.Count > 0)
            {
                b.Append("What Stops the Issue (").Append(stops.Rows.Count).Append(")\n");
                foreach (var r in stops.Rows) b.Append(Line(r));
                b.Append('\n');
            }

            int todo = 0; foreach (var g in rest) todo += g.Rows.Count;
            // The "none of it stops" note shows only when there is something to look at and
            // nothing stopping.
            b.Append("What Was Still to Look At (").Append(todo).Append(")")
             .Append(todo > 0 && (stops == null || stops.Rows.Count == 0) ? " — none of it stops the issue" : "")
             .Append('\n');
            if (todo == 0) b.Append("  Nothing.\n");

            foreach (var g in rest)
            {
                b.Append("  ").Append(g.Act).Append(" — ").Append(HealthPlan.HeadCount(g)).Append('\n');
                foreach (var r in g.Rows)
                    b.Append("  ").Append(Line(r));
            }
            b.Append('\n');

            // What was left as it was, and when.
            int n = left == null ? 0 : left.Count;
            b.Append("What Was Left As It Is, and When (").Append(n).Append(")\n");
            if (n == 0) b.Append("  Nothing was left.\n");
            else
                foreach (var e in left)
                    if (e != null && e.Length > 0)
                    {
                        // Entries that are null or empty are skipped, though the heading count
                        // still includes them.
                        b.Append("  · ").Append(e[0] ?? "");
                        if (e.Length > 1 && !string.IsNullOrEmpty(e[1])) b.Append(" — left ").Append(e[1]);
                        b.Append('\n');
                    }

            b.Append('\n');
            b.Append("Put Right on Its Own Today: ").Append(healedToday).Append('\n');
            return b.ToString();
        }

        // One drawing's line for the record: the sheet, then the finding's sentence.
        static string Line(HealthRow r)
        {
            if (r == null || r.P == null) return "";
            string sentence = HealthPlan.Sentence(r.P, r.Path);
            // A row with no path belongs to the project as a whole.
            return "  · " + (string.IsNullOrEmpty(r.Path) ? "Project" : HealthPlan.Sheet(r.Path)) + " — " + sentence
                 + (r.Count > 0 ? " (×" + r.Count + ")" : "") + "\n";
        }
    }
}
