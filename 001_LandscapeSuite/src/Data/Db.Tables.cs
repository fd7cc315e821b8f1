using System;
using System.Collections.Generic;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// Which tables and columns Db's passes work over, and the rows the library is seeded with.
    /// </summary>
    public static partial class Db
    {
        // ---------------- table names ----------------

        private const string MainShelves = "main.categories";
        private const string ProjShelves = "proj.job_categories";
        private const string MainSyms = "main.category_symbols";
        private const string ProjSyms = "proj.job_symbols";
        private const string JobCalloutsTable = "job_callouts";

        /// <summary>
        /// The tables whose rows belong to one project: split out of the library into each
        /// project's file (their CREATE text kept as projschema_&lt;table&gt;, rows copied column by
        /// column in place), then read there. The build-ups' tables move by their own split.
        /// </summary>
        private static readonly string[] ProjTables =
        {
            "project_items", "project_codes", "project_hatches", "project_drawings", "project_stages",
            "project_revisions", "project_sheets", "issue_snapshots", "rev_snapshots", "rev_snapshot_rows",
            "boq_rates", "block_variants"
        };

        /// <summary>The project paperwork tables that were cut (set aside as zz_cut_ where they held rows).</summary>
        private static readonly string[] CutTables =
        {
            "project_docs", "qc_log", "project_contacts", "project_milestones", "project_journal"
        };

        /// <summary>The per-drawing scan tables, folded path by path rather than row by row.</summary>
        private static readonly string[] ScanGroup =
        {
            "drawing_scans", "drawing_counts", "drawing_styles", "drawing_front_rows"
        };

        /// <summary>
        /// Per scan table: clear the listed spelling ($t), move the raw spelling ($s) onto it, and
        /// drop the raw spelling's rows.
        /// </summary>
        private static readonly string[][] ScanTables = ScanSql("drawing_scans", "drawing_counts", "drawing_styles");

        private static string[][] ScanSql(params string[] tables)
        {
            var o = new string[tables.Length][];
            for (int i = 0; i < tables.Length; i++)
                o[i] = new[]
                {
                    "DELETE FROM proj." + tables[i] + " WHERE path=$t;",
                    "UPDATE proj." + tables[i] + " SET path=$t WHERE path=$s;",
                    "DELETE FROM proj." + tables[i] + " WHERE path=$s;"
                };
            return o;
        }

        /// <summary>The project's copy rows of one item, keyed by block_id.</summary>
        private static readonly string[] JobCopyRowTables =
        {
            "job_blocks", "job_block_props", "job_block_attrs", "job_block_photos", "job_block_sizes",
            "job_block_hatches", "job_light_variants"
        };

        /// <summary>The project's tables beside the job_ ones that hold its decisions about an item.</summary>
        private static readonly string[] ItemDecisionTables =
        {
            "project_items", "project_hatches", "project_codes", "block_variants", "variant_layers", "block_build_ups"
        };

        /// <summary>An item's extra rows: the project's table and the library's table they are filed in.</summary>
        private static readonly string[][] LibraryPairs =
        {
            new[] { "job_block_props", "block_props" },
            new[] { "job_block_attrs", "block_attrs" },
            new[] { "job_block_photos", "block_photos" },
            new[] { "job_block_sizes", "block_sizes" },
            new[] { "job_light_variants", "light_variants" }
        };

        /// <summary>The project tables that keep a drawing's path, searched and moved when a drawing moves.</summary>
        private static readonly RePathTable[] RePathTables =
        {
            PathTable("drawing scans", "drawing_scans", "path"),
            PathTable("drawing counts", "drawing_counts", "path"),
            PathTable("drawing styles", "drawing_styles", "path"),
            PathTable("drawing in front", "drawing_front_rows", "path"),
            PathTable("layer facts", "job_layer_facts", "path"),
            PathTable("layout facts", "job_layout_facts", "path"),
            PathTable("car parks", "job_carparks", "drawing_path"),
            PathTable("ramps and steps", "job_access", "drawing")
        };

        private static RePathTable PathTable(string census, string table, string column)
        {
            string t = "proj." + table;
            return new RePathTable
            {
                Census = census, Table = table, Column = column,
                Select = "SELECT DISTINCT " + column + " FROM " + t + " WHERE " + column + " IS NOT NULL;",
                ClearTarget = "DELETE FROM " + t + " WHERE " + column + "=$new;",
                Move = "UPDATE " + t + " SET " + column + "=$new WHERE " + column + "=$old;"
            };
        }

        /// <summary>The columns of a project file that hold a drawing's path under the drawings' root.</summary>
        private static readonly string[] PathColumns = { "path", "drawing_path", "drawing", "reply_dir" };

        // ---------------- settings families ----------------

        /// <summary>Setting families keyed by a drawing's path (the longer prefix first).</summary>
        private static readonly string[] PathKeyFamilies =
        {
            "pj_dwgrole_asked_", "pj_dwgrole_", "pj_dwgkind_", "pj_dwgscale_", "pj_plotden_", "pj_dwgsite_",
            "pj_tagqty_", "pj_tagdis_", "pj_taggrp_", "pj_sheetlookon_"
        };
        /// <summary>Setting families whose value holds drawing paths.</summary>
        private static readonly string[] RePathValueFamilies = { "pj_dwgtwin_" };
        /// <summary>The settings that are lists of ids, merged entry by entry in a fold.</summary>
        private static readonly string[] IdListKeys = { JobItemsKey, JobItemsOffKey };
        /// <summary>The meta keys that stamp a file's version; never folded.</summary>
        private static readonly string[] StampKeys =
        {
            "file_version", "file_version_by", "file_version_seat", "file_version_utc", "file_version_build", "build_mark"
        };
        /// <summary>The meta keys a project file describes its project with.</summary>
        private static readonly string[] SelfKeys = { "project_id", "project_code", "project_name", "project_client" };

        // ---------------- columns added by later versions ----------------

        private static readonly string[] BuildUpV85Cols = { "stack INTEGER DEFAULT 0", "stack_name TEXT DEFAULT ''", "material_id TEXT" };
        public static readonly string[] PlantSizeColumns = { "install_height_m TEXT", "install_spread_m TEXT", "pot_size_cm TEXT", "clear_stem_m TEXT" };
        private const string PaperMmColumn = "paper_mm REAL DEFAULT 0";
        private const string PaperTypedColumn = "paper_typed INTEGER DEFAULT 0";

        // ---------------- seeds ----------------

        /// <summary>The built-in car park types: id, kind, name.</summary>
        private static string[][] CarParkTypeSeeds
        {
            get
            {
                var seeds = LandscapeSuite.Core.CarParks.CarParkTypes.Seeds();
                var o = new string[seeds.Count][];
                for (int i = 0; i < seeds.Count; i++) o[i] = new[] { seeds[i].Id, seeds[i].Kind, seeds[i].Name };
                return o;
            }
        }

        /// <summary>The fields every furniture shelf carries: key, label.</summary>
        private static readonly string[,] FurnitureCore =
        {
            { "manufacturer", "Manufacturer" }, { "model", "Model" }, { "dimensions", "Dimensions" },
            { "materials", "Materials" }, { "finish", "Finish" }, { "colour", "Colour" }
        };
        /// <summary>A furniture shelf's own fields: shelf, key, label.</summary>
        private static readonly string[,] FurnitureShelfFields =
        {
            { "Bins", "capacity", "Capacity" },
            { "Bollards", "diameter", "Diameter" }, { "Bollards", "fixing", "Fixing" },
            { "Cycle parking", "capacity", "Bikes" }, { "Cycle parking", "fixing", "Fixing" },
            { "Shade & shelters", "fixing", "Fixing" },
            { "Tree grilles", "diameter", "Tree opening" },
            { "Tables & picnic", "seat_height", "Seat height" }, { "Tables & picnic", "capacity", "Seats" }
        };
        private static readonly string[,] HardscapeFields =
        {
            { "manufacturer", "Manufacturer" }, { "materials", "Material" }, { "dimensions", "Dimensions" },
            { "finish", "Finish" }, { "colour", "Colour" }, { "weight", "Weight" }
        };
        private static readonly string[,] LightingFields =
        {
            { "manufacturer", "Manufacturer" }, { "wattage", "Wattage" }, { "lumen", "Lumen" }, { "cct", "CCT" },
            { "ip_rating", "IP rating" }, { "beam", "Beam" }, { "finish", "Finish" }, { "colour", "Colour" },
            { "dimensions", "Dimensions" }
        };

        /// <summary>The laying patterns every library starts with.</summary>
        private static readonly string[] StandardPatterns =
        {
            "Stack Bond", "Running Bond", "Herringbone 90°", "Herringbone 45°", "Basketweave", "Random Length"
        };
        /// <summary>The bond code and angle of each standard pattern.</summary>
        private static readonly Dictionary<string, KeyValuePair<string, double>> StandardBonds =
            new Dictionary<string, KeyValuePair<string, double>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Stack Bond", new KeyValuePair<string, double>("STACK", 0) },
                { "Running Bond", new KeyValuePair<string, double>("RUN2", 0) },
                { "Herringbone 90°", new KeyValuePair<string, double>("HERR", 0) },
                { "Herringbone 45°", new KeyValuePair<string, double>("HERR", 45) },
                { "Basketweave", new KeyValuePair<string, double>("BASK", 0) },
                { "Random Length", new KeyValuePair<string, double>("RLEN", 0) }
            };
        /// <summary>The finishes every library starts with.</summary>
        private static readonly string[] StandardFinishes =
        {
            "Polished", "Honed", "Flamed", "Bush-hammered", "Sandblasted", "Sawn", "Tumbled",
            "Natural split / Riven", "Brushed / Antiqued", "Shot-blasted", "Exposed aggregate", "Leathered"
        };
        /// <summary>The hardscape applications a library offers until it sets its own.</summary>
        private static readonly string[] DefaultApplications =
        {
            "Paving", "Cladding", "Kerbs", "Edging", "Channels", "Copings", "Steps", "Ramps", "Walls"
        };
        /// <summary>The applications a library with variants had before shelf kinds.</summary>
        private static readonly string[] OldDefaultApplications =
        {
            "Paving", "Cladding", "Kerbs", "Edging", "Steps", "Walls"
        };
        /// <summary>The code each known shelf name always used.</summary>
        private static readonly Dictionary<string, string> KnownCategoryCodes = new Dictionary<string, string>
        {
            { "Trees", "TR" }, { "Palms", "PA" }, { "Palm-like", "PK" },
            { "Shrubs", "SH" }, { "Groundcover", "GC" }, { "Climbers", "CL" },
            { "Hedges", "HG" }, { "Lawn", "LW" }, { "Seasonal", LandscapeSuite.Core.CodeRules.Renamed["Seasonal"] },
            { "Cacti & Succulents", "CS" }, { "Aquatic Plants", "AQ" },
            { "Ornamental Grass", "OG" }, { "Indoor Plants", "IN" },
            { "Softscape", "SS" }, { "Hardscape", "HS" }, { "Furniture", "FN" },
            { "Lighting", "LT" }, { "Irrigation", "IR" },
            { "Bollards", LandscapeSuite.Core.CodeRules.Renamed["Bollards"] },
            { LandscapeSuite.Core.Libraries.Planters, LandscapeSuite.Core.Libraries.PlanterCode }
        };
    }
}
