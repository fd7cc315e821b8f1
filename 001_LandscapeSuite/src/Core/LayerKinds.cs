using System;
using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The kind names and the order of the lists below are what pickers and settings keys are built
    /// from; KeyPlan keeps its space, which survives into keys as "key plan".
    /// </summary>
    public static class LayerKinds
    {
        public const string Plan      = "Plan";
        public const string Detail    = "Detail";
        public const string Symbols   = "Symbols";
        public const string Areas     = "Areas";
        public const string Runs      = "Runs";
        public const string Tags      = "Tags";
        public const string Sheet     = "Sheet";
        public const string Tables    = "Tables";
        public const string KeyPlan   = "Key Plan";
        public const string JobPrefix = "layerkind_";

        public static readonly string[] ItemKinds  =
            { Symbols, Areas, Runs, Tags };
        public static readonly string[] SheetKinds =
            { Tables, KeyPlan };
        public static readonly string[] Contexts   =
            { Plan, Detail };

        /// <summary>The item domains — Layers' own.</summary>
        public static string[] ItemDomains
        {
            get { return TagLayers.Domains; }
        }

        /// <summary>The Suite's own words for a kind — what it
        /// places.</summary>
        public static string KindWords(string domain, string kind)
        {
            ToolLayer tool = ToolLayers.Find(domain, kind);
            // A tool's own words win over the suite's, except for the key plan, which always keeps
            // the wording below.
            if (tool != null && !string.Equals(kind, KeyPlan, StringComparison.OrdinalIgnoreCase))
                return tool.Words;
            if (kind == Symbols)
                return string.Equals(domain, "Softscape", StringComparison.OrdinalIgnoreCase)
                    ? "trees, palms, shrubs placed as symbols" : "blocks placed as symbols";
            if (kind == Areas)
                return string.Equals(domain, "Softscape", StringComparison.OrdinalIgnoreCase)
                    ? "beds and groundcover as hatches" : "areas as hatches";
            if (kind == Runs)
                return "lines along a path (kerbs, edges, hedges, strips)";
            if (kind == Tags)
                return "tags and their leaders";
            if (kind == Tables)
                return "schedule tables and legends";
            if (kind == KeyPlan)
                return "the key plan";
            // An unfamiliar kind is shown as its own name; null gives "".
            return kind ?? "";
        }

        /// <summary>The kinds a domain offers: the sheet's kinds for
        /// Sheet, the item kinds for any other, then the kinds its
        /// tools add.</summary>
        public static string[] KindsOf(string domain)
        {
            // Only the Sheet domain gets the sheet kinds; every other name, known or not, gets the
            // item kinds.
            string[] kinds = string.Equals(domain, Sheet, StringComparison.OrdinalIgnoreCase)
                ? SheetKinds : ItemKinds;
            string[] extra = ToolLayers.KindsOf(domain);
            // With no tool kinds the shared static array itself is returned, so callers must not
            // write into it.
            if (extra.Length == 0) return kinds;
            var all = new string[kinds.Length + extra.Length];
            kinds.CopyTo(all, 0);
            extra.CopyTo(all, kinds.Length);
            return all;
        }

        /// <summary>The settings key for one row, lower-cased wholly:
        /// "layerkind_hardscape|symbols|plan". A plan Tags row is the
        /// key TagLayers keeps for the domain.</summary>
        public static string JobKey(string domain, string kind, string context)
        {
            // A plan Tags row is stored under TagLayers' key so both read and write one setting; a
            // detail Tags row keeps the ordinary form.
            if (string.Equals(kind, Tags, StringComparison.OrdinalIgnoreCase) && !IsDetail(context))
                return TagLayers.LayerKey(Canon(domain));
            // Any context that is not Detail counts as plan, so "", null or a typo all give
            // "|plan". Example: ("Hardscape ", "Symbols", null) gives
            // "layerkind_hardscape|symbols|plan".
            return JobPrefix
                + (domain ?? "").Trim().ToLowerInvariant() + "|"
                + (kind ?? "").Trim().ToLowerInvariant() + "|"
                + (IsDetail(context) ? "detail" : "plan");
        }

        public static bool IsDetail(string context)
        {
            return string.Equals((context ?? "").Trim(), Detail, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The domain spelled as the known domains spell it — a
        /// kind saved as "hardscape" is the same kind as "Hardscape".
        /// Unknown names give "".</summary>
        public static string Canon(string domain)
        {
            string d = (domain ?? "").Trim();
            // Sheet is not among TagLayers' domains but is still a real domain here, so it is
            // matched first.
            if (string.Equals(d, Sheet, StringComparison.OrdinalIgnoreCase)) return Sheet;
            foreach (string known in TagLayers.Domains)
                if (string.Equals(known, d, StringComparison.OrdinalIgnoreCase)) return known;
            return "";
        }

        /// <summary>In a detail view, the detail's own layer wins
        /// over the kind's; else the category's layer, then the plan
        /// row, then 0.</summary>
        public static string Resolve(bool detail, string detailRow,
            string categoryLayer, string planRow)
        {
            // A detail row is only looked at in a detail view; outside one it is ignored even when
            // set.
            if (detail && !Empty(detailRow)) return detailRow.Trim();
            if (!Empty(categoryLayer)) return categoryLayer.Trim();
            if (!Empty(planRow)) return planRow.Trim();
            // Layer 0 is the last resort, so a result is never empty.
            return "0";
        }

        /// <summary>The row of one kind — the Project's own row, else
        /// the Office's.</summary>
        public static string RowOf(string job, string office)
        {
            return !Empty(job) ? job.Trim() : (office ?? "").Trim();
        }

        private static bool Empty(string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        /// <summary>The current Office's row, and nothing else.</summary>
        public static string Office(string domain, string kind, string context)
        {
            try
            {
                // The domain is canonical and the context is reduced to Plan or Detail before the
                // lookup, so differently spelled callers read the same office row.
                return Db.LayerKindOffice(Canon(domain),
                    kind, IsDetail(context) ? Detail : Plan) ?? "";
            }
            catch (Exception e)
            {
                // A failed read is logged and treated as no office row, so callers fall through to
                // their own fallbacks.
                Fault.Note("LayerKinds.Office — the office's kind table was not read", e);
                return "";
            }
        }

        /// <summary>One kind's Project row — "" where the project holds
        /// none of its own.</summary>
        public static string Job(string domain, string kind, string context)
        {
            try
            {
                string meta = JobKey(domain, kind, context);
                // Only a setting the project overrides counts; a value inherited from elsewhere
                // reads as "".
                return Db.IsProjectOverride(meta)
                    ? (Db.GetSetting(meta) ?? "").Trim() : "";
            }
            catch (Exception e)
            {
                Fault.Note("LayerKinds — the project's own kind row was not read", e);
                return "";
            }
        }

        public static string Row(string domain, string kind, string context)
        {
            // Both rows are always read, even though RowFor uses only one of them.
            return RowFor(ProjectOpen(), Job(domain, kind, context),
                Office(domain, kind, context));
        }

        /// <summary>With a project open, the Project's row alone — ""
        /// where it chose none; with none open, the Office's.</summary>
        public static string RowFor(bool projectOpen, string job, string office)
        {
            // With a project open the office row is never used, so a project with no row of its
            // own gives "", not the office's.
            return projectOpen ? (job ?? "").Trim() : (office ?? "").Trim();
        }

        /// <summary>Whether the Project's row differs from the Office's,
        /// ignoring case and spaces at the ends.</summary>
        public static bool Differs(string job, string office)
        {
            return !string.Equals((job ?? "").Trim(), (office ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool ProjectOpen()
        {
            // Any failure reading the project id counts as no project open.
            try { return (Db.CurrentProjectId() ?? "").Length > 0; }
            catch { return false; }
        }

        /// <summary>The named sheet layer's row, read for the plan —
        /// the fallback where none.</summary>
        public static string SheetLayer(string kind, string fallback)
        {
            string job = Row(Sheet, kind, Plan);
            return !string.IsNullOrWhiteSpace(job) ? job : fallback;
        }
    }
}
