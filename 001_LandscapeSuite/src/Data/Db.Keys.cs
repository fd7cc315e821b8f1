using System;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// The settings keys, key families, meta markers, folder names and file extensions Db's parts
    /// share. A key that starts with one of ProjectScopedPrefixes lives in the open project's own
    /// file; every other key lives in the library's settings table.
    /// </summary>
    public static partial class Db
    {
        // ---------------- files and folders ----------------

        /// <summary>A project's own file.</summary>
        public const string ProjExt = ".ls";
        /// <summary>The older extension, renamed once to ProjExt.</summary>
        private const string ProjExtLegacy = ".lsproj";
        /// <summary>The project's own copies of library files, under its work folder.</summary>
        private const string ItemsFolder = "Items";
        private const string ItemsSymbolsFolder = "Symbols";
        private const string ItemsCalloutsFolder = "Callouts";
        /// <summary>The lock file beside a work copy that says which AutoCAD on this PC owns it.</summary>
        private const string OwnerLockName = "owner.lock";
        /// <summary>This PC's hidden folder the project's patterns are unpacked into.</summary>
        public static string PatternsDir { get { return LandscapeSuite.Core.ThisPc.Patterns; } }

        // ---------------- the settings table ----------------

        /// <summary>The open project; kept per AutoCAD session, never in a table.</summary>
        private const string CurrentProjectKey = "current_project";
        /// <summary>A project's value kept in the library's table: "p:&lt;pid&gt;:&lt;key&gt;".</summary>
        private const string JobFieldPrefix = "p:";
        /// <summary>The key families a project keeps in its own file.</summary>
        private static readonly string[] ProjectScopedPrefixes =
        {
            "pj_", "catcode_", "catlayer_", "hs_appcode_",
            "hs_code_", "ss_code_", "lt_code_", "fn_code_",
            "hs_sched_case", "ss_sched_case", "lt_sched_case", "fn_sched_case",
            "sched_group", "hs_variant_code_pattern",
            "anno.", "htag."
        };
        /// <summary>Scoped families that hold a project's own data, never an office default to seed.</summary>
        private static readonly string[] NotOfficeDefaults =
        {
            "catcode_", "catlayer_", "hs_appcode_",
            "pj_laying_patterns", "pj_finishes", "pj_ltedit_", "pj_ltadd_", "pj_ltmount_", "pj_varsym_",
            "pj_items", "pj_item_overrides", "pj_own_", "pj_beamthrow_", "pj_beamdeg_", "pj_assign_",
            "pj_match_", "pj_sizeblk_", "pj_kc_", "pj_turneach_", "pj_burnt_", "pj_issue_",
            "pj_fzhide_", "pj_fzoff_", "pj_bed_rule", "pj_applications", "pj_anno_standard", "pj_dwg_title_"
        };

        private const string CatCodeKey = "catcode_";
        private const string CatLayerKey = "catlayer_";
        private const string JobPatKey = "pj_laying_patterns";
        private const string JobFinKey = "pj_finishes";
        private const string JobAppKey = "pj_applications";
        private const string JobEditKey = "pj_ltedit_";
        private const string JobAddKey = "pj_ltadd_";
        private const string MountKey = "pj_ltmount_";
        private const string VarSymKey = "pj_varsym_";
        private const string BeamThrowPrefix = "pj_beamthrow_";
        private const string JobItemsKey = "pj_items";
        private const string JobItemsOffKey = "pj_items_off";
        private const string JobItemOverKey = "pj_item_overrides";
        private const string OwnColsKey = "pj_own_columns";
        private const string OwnValsKey = "pj_own_values";
        /// <summary>The start of an own column's field key ("own_soil_depth_mm").</summary>
        private const string OwnColPrefix = "own_";
        private const string AnnoProjectKey = "pj_anno_standard";
        private const string AssignNamePrefix = "pj_assign_name_";
        private const string AssignHatchPrefix = "pj_assign_hatch_";
        private const string MatchNamePrefix = "pj_match_name_";
        private const string MatchIdPrefix = "pj_match_id_";
        private const string SizeBlockPrefix = "pj_sizeblk_";
        /// <summary>A kept kerb cut name ("pj_kc_last_" keys share it and are skipped).</summary>
        private const string KerbCutPrefix = "pj_kc_";
        private const string TurnEachPrefix = "pj_turneach_";
        private const string BurntSheetKey = "pj_burnt_sheet_";
        private const string IssueHighKey = "pj_issue_high";
        private const string BedRuleKey = "pj_bed_rule";
        private const string HideKey = LandscapeSuite.Core.FurnitureList.HideKey;
        private const string HatchTwinsKey = "hatch_twins";
        private const string OfficeScalesKey = "office_scales";
        private const string OfficeDimStylesKey = "office_dimstyles";
        /// <summary>Both a library setting and a project meta key.</summary>
        private const string MixedShelfKey = "mixed_shelf_variants";
        private const string VariantKindsKey = "variant_kinds";
        /// <summary>The variant value that records the library item a variant came from.</summary>
        private const string FromLibraryField = "from_library";
        /// <summary>The field a project's copy of an item keeps its own description under.</summary>
        private const string JobDescField = "__description";
        /// <summary>The library's props that decide how a plant draws.</summary>
        private static readonly string[] DrawAsFields = { LandscapeSuite.Core.Placing.DrawAs.Key, LandscapeSuite.Core.Placing.DrawAs.PlantsSymbolKey };

        /// <summary>The key a drawing's own title is kept under (census "pj_dwg_title_").</summary>
        private static string DrawingTitleKey(string path)
        {
            return "pj_dwg_title_" + LandscapeSuite.Core.FurnitureShapes.Hash8((path ?? "").Trim().ToLowerInvariant());
        }

        // ---------------- the work copy (library table, per project id) ----------------

        private const string KWork = "projwork_";
        private const string KHome = "projhome_";
        private const string KBase = "projbase_";
        private const string KSync = "projsync_";

        // ---------------- done-once markers ----------------

        private const string PlanterPrefixMarker = "planter_prefix_done";
        private const string SiteSeededMarker = "site_elements_seeded";
        private const string FurnShelvesMarker = "furniture_shelves_done";
        private const string CalloutFilesMarker = "callout_files_by_code_done";
        private const string UsageWordsMarker = "usage_words_done";
        private const string BubblesCopiedMarker = "bubbles_copied";
        private const string AnnoStandardMarker = "anno_standard_copied";
        private const string NumberOldIssuesMarker = "d16_done";
        private const string PathFoldMarker = "path_fold_done";
        private const string SeedCopiesMarker = "seed_copies_done";
        private const string SeedDrawAsMarker = "seed_draw_as_done";
        private const string SeedShelvesMarker = "seed_shelves_done";
        private const string SeedToolKindsMarker = "seed_tool_kinds_done";
        private const string SelfDescribingMarker = "self_describing_done";
        private const string ShelfKindsMarker = "shelf_kinds_done";
        private const string ShelvesByPathMarker = "shelves_by_path_done";
        private const string SiteMovedMarker = "site_moved_done";
        private const string SymbolNamesMarker = "symbol_names_done";
        private const string ThrowsMmMarker = "throws_mm_done";
        private const string CutMarkerKey = "paperwork_cut_done";
        private const string JobCopyMarkerKey = "job_copies_made";

        // ---------------- values ----------------

        /// <summary>The stages a project moves through, in order.</summary>
        public static readonly string[] StageNames = { "Concept", "Schematic", "Detailed Design", "Tender", "Construction", "As-Built" };
        /// <summary>The hardscape code mode a new project starts with: application letters and a number.</summary>
        private const string NewProjectHsMode = "appnum";
        /// <summary>The planter shelves' code before it became Libraries.PlanterCode.</summary>
        private const string OldPlanterPrefix = "PL";
        /// <summary>The layer the Site Elements root inserts on.</summary>
        private const string SiteLayer = "L-SITE";
        /// <summary>How many Lately rows a project keeps.</summary>
        private const int LatelyKeep = 200;
        /// <summary>The ids and fingerprints Bring In hides behind plain words.</summary>
        private const string OursOne = "this project's one";
        private const string TheirsOne = "a different one";
        private static readonly System.Text.RegularExpressions.Regex IdLike = new System.Text.RegularExpressions.Regex(
            @"\b(?:[0-9a-fA-F]{32}|[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\b",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        // ---------------- an article's label read into millimetres ----------------

        /// <summary>"Height 120mm", "H:120", "Dia 45cm", "Ø45" (k = the label, n = the number, u = the unit).</summary>
        private static readonly System.Text.RegularExpressions.Regex DimLabelled = new System.Text.RegularExpressions.Regex(
            @"(?<k>height|width|depth|thickness|length|diameter|dia|ø|h|w|d|t|l)\s*[:=.]?\s*(?<n>\d+(?:[.,]\d+)?)\s*(?<u>mm|cm|m)?(?![a-z])",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>"120x90x60 cm" (a, b, c and one unit).</summary>
        private static readonly System.Text.RegularExpressions.Regex DimTriple = new System.Text.RegularExpressions.Regex(
            @"(?<a>\d+(?:[.,]\d+)?)\s*[x×*]\s*(?<b>\d+(?:[.,]\d+)?)\s*[x×*]\s*(?<c>\d+(?:[.,]\d+)?)\s*(?<u>mm|cm|m)?(?![a-z])",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
