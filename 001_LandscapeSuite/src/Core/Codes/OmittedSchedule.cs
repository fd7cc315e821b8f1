using System.Collections.Generic;

namespace LandscapeSuite.Core.Codes
{
    /// <summary>
    /// A schedule's "Omitted / not to model" section - the plan rows marked as not being done. Schedule-side only:
    /// nothing here is required of the plan, its code areas, or the bill of quantities.
    /// <para>
    /// Placement: a row whose code matches an existing own-code schedule group joins that group; otherwise, unless
    /// grouping by app, it groups with its block's category. A row with neither is left out. The row carries
    /// __omitted holding the reason.
    /// </para>
    /// </summary>
    public static class OmittedSchedule
    {
        /// <summary>
        /// The row key the reason is stored under, and the renderers test for.
        /// </summary>
        public const string Key = "__omitted";

        /// <summary>
        /// The library an omitted row belongs to, for a schedule type - the same library as that schedule's own gaps.
        /// </summary>
        public static string LibraryOf(ScheduleBuilder.ScheduleType t)
        {
            // Softscape, lighting and furniture each have their own library; hardscape and site
            // elements share "hard". Any other type gets null, and AddTo then adds no omitted rows
            // for it.
            switch (t)
            {
                case ScheduleBuilder.ScheduleType.Softscape:
                    return "soft";
                case ScheduleBuilder.ScheduleType.Hardscape:
                case ScheduleBuilder.ScheduleType.SiteElements:
                    return "hard";
                case ScheduleBuilder.ScheduleType.Lighting:
                    return "light";
                case ScheduleBuilder.ScheduleType.SiteFurniture:
                    return "furn";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Whether a (projected) schedule row is an omitted row - its Omitted cell is filled in.
        /// </summary>
        public static bool IsOmitted(Dictionary<string, ScheduleBuilder.Cell> row)
            => IsOmitted((IDictionary<string, ScheduleBuilder.Cell>)row);

        /// <summary>
        /// Whether a (projected) schedule row is an omitted row.
        /// </summary>
        public static bool IsOmitted(IDictionary<string, ScheduleBuilder.Cell> row)
        {
            // A row counts as omitted only when the key is present, its cell is not null and its
            // text is non-empty, so an empty reason reads as a normal row.
            ScheduleBuilder.Cell c;
            return row != null && row.TryGetValue(Key, out c)
                   && c != null && !string.IsNullOrEmpty(c.Text);
        }

        /// <summary>
        /// A stored omitted row, projected to a schedule row - the shape every schedule row carries.
        /// </summary>
        public static Dictionary<string, ScheduleBuilder.Cell> Row(LandscapeSuite.Data.OmittedRow o)
            => new Dictionary<string, ScheduleBuilder.Cell>
            {
                ["code"] = ScheduleBuilder.Cell.T(o.Code ?? ""),
                ["name"] = ScheduleBuilder.Cell.T(o.ItemName ?? ""),
                ["qty"] = ScheduleBuilder.Cell.T(o.Words ?? ""),
                ["__block"] = ScheduleBuilder.Cell.T(o.BlockId ?? ""),
                ["__variant"] = ScheduleBuilder.Cell.T(o.VariantKey ?? ""),
                [Key] = ScheduleBuilder.Cell.T(o.Words ?? "Omitted"),
            };

        /// <summary>
        /// Where an omitted row belongs among a schedule's own-code groups: into an existing group whose code prefix
        /// it shares, else (unless grouping by app) <paramref name="itemCategoryId"/>, the block's category, else null.
        /// </summary>
        public static string GroupFor(LandscapeSuite.Data.OmittedRow o,
            Dictionary<string, List<Dictionary<string, ScheduleBuilder.Cell>>> groups,
            string itemCategoryId, bool groupByApp)
        {
            // Only a code that Split can parse is matched against groups; an unparsable or missing
            // code falls straight through to the category.
            string prefix;
            int x, y;
            if (GapPlan.Split(o.Code, out prefix, out x, out y))
                foreach (var kv in groups)
                    foreach (var row in kv.Value)
                    {
                        ScheduleBuilder.Cell c;
                        string pa; int px, py;
                        // Matching compares prefixes alone, ignoring case and the two numbers, so
                        // "ab1.2" joins a group already holding "AB3.4". The first group in
                        // dictionary order with such a row wins.
                        if (row.TryGetValue("code", out c) && c != null
                            && GapPlan.Split(c.Text, out pa, out px, out py)
                            && string.Equals(pa, prefix, System.StringComparison.OrdinalIgnoreCase))
                            return kv.Key;
                    }
            // When grouping by app, a row that shares no prefix gets no group at all, even if its
            // block has a category.
            return (!groupByApp && !string.IsNullOrEmpty(itemCategoryId)) ? itemCategoryId : null;
        }

        /// <summary>
        /// Add a schedule type's omitted rows into its own-code groups. A row that matches no group goes under its
        /// block's category, creating that group where needed; a row with no group at all is left out.
        /// </summary>
        internal static void AddTo(ScheduleBuilder.ScheduleType type,
            Dictionary<string, List<Dictionary<string, ScheduleBuilder.Cell>>> groups,
            Dictionary<string, LandscapeSuite.Data.Category> groupCat,
            List<LandscapeSuite.Data.BlockDef> blocks,
            List<LandscapeSuite.Data.Category> cats,
            bool groupByApp)
        {
            string lib = LibraryOf(type);
            if (lib == null) return;
            // All stored omitted rows are read on every call and filtered here by library with an
            // exact, case-sensitive match.
            var rows = LandscapeSuite.Data.Db.OmittedRows();
            if (rows.Count == 0) return;
            foreach (var o in rows)
            {
                if (!string.Equals(o.Library, lib, System.StringComparison.Ordinal)) continue;
                // A row whose block is not in the list, or a null block list, leaves the category
                // null, so only a prefix match can place it.
                LandscapeSuite.Data.BlockDef blk = null;
                if (blocks != null)
                    foreach (var b in blocks)
                        if (b != null && b.Id == o.BlockId) { blk = b; break; }
                string cat = blk != null ? blk.CategoryId : null;
                string dest = GroupFor(o, groups, cat, groupByApp);
                if (dest == null) continue;
                List<Dictionary<string, ScheduleBuilder.Cell>> g;
                // A group created here also gets its groupCat entry, so both dictionaries keep the
                // same keys. The entry stays null when no category in cats has that id.
                if (!groups.TryGetValue(dest, out g))
                {
                    g = new List<Dictionary<string, ScheduleBuilder.Cell>>();
                    groups[dest] = g;
                    LandscapeSuite.Data.Category dc = null;
                    if (cats != null)
                        foreach (var c in cats)
                            if (c != null && c.Id == dest) { dc = c; break; }
                    groupCat[dest] = dc;
                }
                // Rows are appended after the group's existing rows in stored order, and each call
                // builds a fresh cell dictionary for the row.
                g.Add(Row(o));
            }
        }
    }
}
