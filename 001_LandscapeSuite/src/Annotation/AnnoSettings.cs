using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Annotation.Tidy;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Annotation
{
    /// <summary>
    /// The callout / hatch-tag tunables, stored in the CURRENT PROJECT's settings under the "anno."/"htag." keys.
    /// Every value has a default: we seed it on first read and fall back per-read if a value is unparseable.
    /// </summary>
    public static class AnnoSettings
    {
        /// <summary>
        /// Marker for the leader-length migration; "1" means done. It is not in Defaults, so
        /// seeding never creates it and the migration still runs once.
        /// </summary>
        public const string LeaderOnPaperKey = "anno.LeaderLenOnPaper";
        public const string MinTagSpacing = "anno.MinTagSpacing";
        public const string TagTargetMin = "anno.TagTargetMin";
        public const string TagTargetMax = "anno.TagTargetMax";
        public const string CandidateRounds = "anno.CandidateRounds";
        public const string CandidatesPerRound = "anno.CandidatesPerRound";
        public const string Round1GridMaxCells = "anno.Round1GridMaxCells";
        public const string TessellationTolFactor = "anno.TessellationTolFactor";
        public const string TessellationMaxPts = "anno.TessellationMaxPts";
        public const string HatchTagLayer = "anno.HatchTagLayer";
        public const string IncludeBlockHatches = "anno.IncludeBlockHatches";
        public const string BlockNestDepth = "anno.BlockNestDepth";
        public const string RegAppName = "anno.RegAppName";
        public const string XDataSchemaVersion = "anno.XDataSchemaVersion";
        public const string ClashCellFactor = "anno.ClashCellFactor";
        public const string ClashMarginFactor = "anno.ClashMarginFactor";
        public const string LogFile = "anno.LogFile";
        public const string UseSharedRegistry = "anno.useSharedRegistry";
        public const string QuadrantOrder = "anno.QuadrantOrder";
        public const string LeaderLenDefault = "anno.LeaderLenDefault";
        public const string LeaderUnit = "anno.LeaderUnit";
        public const string LeaderLenPrefMm = "anno.LeaderLenPrefMm";
        public const string LeaderLenMinMm = "anno.LeaderLenMinMm";
        public const string LeaderLenMaxMm = "anno.LeaderLenMaxMm";
        public const string QuadrantBaseAngle = "anno.QuadrantBaseAngle";
        public const string AbsoluteAngle = "anno.AbsoluteAngle";
        public const string MaxRunSeconds = "anno.MaxRunSeconds";
        public const string MaxCandidatesPerTag = "anno.MaxCandidatesPerTag";
        public const string ClumpEnabled = "anno.ClumpEnabled";
        public const string ClumpMinCount = "anno.ClumpMinCount";
        public const string ClumpDistanceM = "anno.ClumpDistanceM";
        public const string ClumpMaxExtentM = "anno.ClumpMaxExtentM";
        public const string LeaderRangeMinFactor = "anno.LeaderRangeMinFactor";
        public const string LeaderRangeMaxFactor = "anno.LeaderRangeMaxFactor";
        public const string LeaderRangeSteps = "anno.LeaderRangeSteps";
        public const string AngleSweepCoarse = "anno.AngleSweepCoarse";
        public const string AngleSweepFine = "anno.AngleSweepFine";
        public const string LeaderCorridorFactor = "anno.LeaderCorridorFactor";
        public const string BlockKeepClearFactor = "anno.BlockKeepClearFactor";
        public const string ClumpSpreadRatio = "anno.ClumpSpreadRatio";
        public const string MaxAnchorRelocations = "anno.MaxAnchorRelocations";
        public const string OrderMostConstrained = "anno.OrderMostConstrained";
        public const string NegotiateEnabled = "anno.NegotiateEnabled";
        public const string MixDirections = "anno.MixDirections";
        public const string HCfg = "htag.";
        public const string HAbsoluteAngle = "htag.AbsoluteAngle";
        public const string HQuadrantBaseAngle = "htag.QuadrantBaseAngle";
        public const string HQuadrantOrder = "htag.QuadrantOrder";
        public const string HAngleSweepCoarse = "htag.AngleSweepCoarse";
        public const string HAngleSweepFine = "htag.AngleSweepFine";
        public const string HLeaderRangeSteps = "htag.LeaderRangeSteps";
        public const string HLeaderRangeMinFactor = "htag.LeaderRangeMinFactor";
        public const string HLeaderRangeMaxFactor = "htag.LeaderRangeMaxFactor";
        public const string HClashMarginFactor = "htag.ClashMarginFactor";
        public const string HLeaderCorridorFactor = "htag.LeaderCorridorFactor";
        public const string HMaxCandidatesPerTag = "htag.MaxCandidatesPerTag";
        public const string HMaxRunSeconds = "htag.MaxRunSeconds";
        public const string HAnchorSpots = "htag.AnchorSpots";
        public const string HLeaderClash = "htag.LeaderClash";
        public const string HOrderMostConstrained = "htag.OrderMostConstrained";
        public const string HLeaderUnit = "htag.LeaderUnit";
        public const string HLeaderLenPrefMm = "htag.LeaderLenPrefMm";
        public const string HLeaderLenMinMm = "htag.LeaderLenMinMm";
        public const string HLeaderLenMaxMm = "htag.LeaderLenMaxMm";
        public const string TagLayout = "anno.TagLayout";
        public const string GatherCrowded = "anno.GatherCrowded";
        public const string KeepOffPlants = "anno.KeepOffPlants";
        public const string TagGapMm = "anno.TagGapMm";
        public const string CorridorMm = "anno.CorridorMm";
        public const string HTagLayout = "htag.TagLayout";
        public const string HGatherCrowded = "htag.GatherCrowded";
        public const string HKeepOffPlants = "htag.KeepOffPlants";
        public const string HTagGapMm = "htag.TagGapMm";
        public const string HCorridorMm = "htag.CorridorMm";
        public const string IncludeInTagAllKey = "anno.IncludeInTagAll";
        public const string HIncludeInTagAllKey = "htag.IncludeInTagAll";
        public const string ExpMinDrawings = "anno.exp.MinDrawings";
        public const string ExpQueueReduction = "anno.exp.QueueReduction";
        public const string ExpMaxMovesPerTag = "anno.exp.MaxMovesPerTag";
        public const string ExpNegotiationsPerTag = "anno.exp.NegotiationsPerTag";

        public const int TriesMin = 4;
        public const int TriesMax = 100000;
        public const int SpotsMin = 1;
        public const int SpotsMax = 400;

        /// <summary>
        /// Seed table for EnsureDefaults and the row list for Dump. Order only sets the order of
        /// writes and of Dump rows. Empty values (leader lengths) are stored as present but read
        /// back through Num as "not set".
        /// </summary>
        private static readonly KeyValuePair<string, string>[] Defaults = new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>(MinTagSpacing,   "10"   ),
            new KeyValuePair<string, string>(TagTargetMin,    "1"    ),
            new KeyValuePair<string, string>(TagTargetMax,    "200"  ),
            new KeyValuePair<string, string>(CandidateRounds, "3"    ),
            new KeyValuePair<string, string>(CandidatesPerRound, "10" ),
            new KeyValuePair<string, string>(Round1GridMaxCells, "40" ),
            new KeyValuePair<string, string>(TessellationTolFactor, "0.5" ),
            new KeyValuePair<string, string>(TessellationMaxPts, "2000" ),
            new KeyValuePair<string, string>(HatchTagLayer,     "L-ANNO-HTAG" ),
            new KeyValuePair<string, string>(IncludeBlockHatches, "0" ),
            new KeyValuePair<string, string>(BlockNestDepth, "1" ),
            new KeyValuePair<string, string>(RegAppName, "LSUITE_ANNO" ),
            new KeyValuePair<string, string>(XDataSchemaVersion, "1" ),
            new KeyValuePair<string, string>(ClashCellFactor, "2.0"  ),
            new KeyValuePair<string, string>(ClashMarginFactor, "0.25" ),
            new KeyValuePair<string, string>(LogFile, "anno.log" ),
            new KeyValuePair<string, string>(UseSharedRegistry, "0" ),
            new KeyValuePair<string, string>(QuadrantOrder, "UR,UL,LR,LL" ),
            new KeyValuePair<string, string>(LeaderLenDefault, "" ),
            new KeyValuePair<string, string>(LeaderUnit, "m" ),
            new KeyValuePair<string, string>(LeaderLenPrefMm, "" ),
            new KeyValuePair<string, string>(LeaderLenMinMm,  "" ),
            new KeyValuePair<string, string>(LeaderLenMaxMm,  "" ),
            new KeyValuePair<string, string>(QuadrantBaseAngle, "45" ),
            new KeyValuePair<string, string>(AbsoluteAngle, "0" ),
            new KeyValuePair<string, string>(MaxRunSeconds, "60" ),
            new KeyValuePair<string, string>(MaxCandidatesPerTag, "500" ),
            new KeyValuePair<string, string>(ClumpEnabled, "1" ),
            new KeyValuePair<string, string>(ClumpMinCount, "3" ),
            new KeyValuePair<string, string>(ClumpDistanceM, "3" ),
            new KeyValuePair<string, string>(ClumpMaxExtentM, "30" ),
            new KeyValuePair<string, string>(LeaderRangeMinFactor, "0.5" ),
            new KeyValuePair<string, string>(LeaderRangeMaxFactor, "2.0" ),
            new KeyValuePair<string, string>(LeaderRangeSteps, "4" ),
            new KeyValuePair<string, string>(AngleSweepCoarse, "30" ),
            new KeyValuePair<string, string>(AngleSweepFine, "15" ),
            new KeyValuePair<string, string>(LeaderCorridorFactor, "1.0" ),
            new KeyValuePair<string, string>(BlockKeepClearFactor, "0.5" ),
            new KeyValuePair<string, string>(ClumpSpreadRatio, "1.5" ),
            new KeyValuePair<string, string>(MaxAnchorRelocations, "5" ),
            new KeyValuePair<string, string>(HAbsoluteAngle, "1" ),
            new KeyValuePair<string, string>(HQuadrantBaseAngle, "30" ),
            new KeyValuePair<string, string>(HQuadrantOrder, "UR,UL,LR,LL" ),
            new KeyValuePair<string, string>(HAngleSweepCoarse, "30" ),
            new KeyValuePair<string, string>(HAngleSweepFine, "15" ),
            new KeyValuePair<string, string>(HLeaderRangeSteps, "4" ),
            new KeyValuePair<string, string>(HLeaderRangeMinFactor, "0.5" ),
            new KeyValuePair<string, string>(HLeaderRangeMaxFactor, "2.0" ),
            new KeyValuePair<string, string>(HClashMarginFactor, "0.6" ),
            new KeyValuePair<string, string>(HLeaderCorridorFactor, "1.0" ),
            new KeyValuePair<string, string>(HMaxCandidatesPerTag, "500" ),
            new KeyValuePair<string, string>(HMaxRunSeconds, "60" ),
            new KeyValuePair<string, string>(HLeaderClash, "0" ),
            new KeyValuePair<string, string>("htag.RunSalt", "0" ),
            new KeyValuePair<string, string>(HLeaderUnit, "m" ),
            new KeyValuePair<string, string>(HLeaderLenPrefMm, "" ),
            new KeyValuePair<string, string>(HLeaderLenMinMm,  "" ),
            new KeyValuePair<string, string>(HLeaderLenMaxMm,  "" ),
            new KeyValuePair<string, string>(HOrderMostConstrained, "0" ),
            new KeyValuePair<string, string>(OrderMostConstrained, "1" ),
            new KeyValuePair<string, string>(NegotiateEnabled, "1" ),
            new KeyValuePair<string, string>(MixDirections, "1" ),
            new KeyValuePair<string, string>(TagLayout, "auto" ),
            new KeyValuePair<string, string>(GatherCrowded, "1" ),
            new KeyValuePair<string, string>(KeepOffPlants, "1" ),
            new KeyValuePair<string, string>(HTagLayout, "auto" ),
            new KeyValuePair<string, string>(HGatherCrowded, "1" ),
            new KeyValuePair<string, string>(HKeepOffPlants, "1" ),
            new KeyValuePair<string, string>(ExpMinDrawings, "3" ),
            new KeyValuePair<string, string>(ExpQueueReduction, "30" ),
            new KeyValuePair<string, string>(ExpMaxMovesPerTag, "1" ),
            new KeyValuePair<string, string>(ExpNegotiationsPerTag, "1" ),
        };

        /// <summary>
        /// "mm" stands in when the project reports no unit name, so callers always get a non-empty
        /// name.
        /// </summary>
        public static string CellUnitName()
        {
            string u = ThumbnailService.ProjectUnitName();
            return string.IsNullOrEmpty(u) ? "mm" : u;
        }

        /// <summary>
        /// Diagnostic text only. Each lookup swallows its own failure so one missing source still
        /// lets the rest of the line be built.
        /// </summary>
        public static string CellUnitWhy()
        {
            string drawing = null; try { drawing = ThumbnailService.ProjectUnitName(); } catch { }
            string proj = "?"; try { var p = Db.GetCurrentProject(); if (p != null) proj = p.Code ?? p.Name; } catch { }
            return "unit=" + (string.IsNullOrEmpty(drawing) ? "(none)" : drawing) + " · project=" + proj
                + " · raw pj_unit=" + (Db.GetSetting("pj_unit") ?? "(null)");
        }

        /// <summary>
        /// Always returns a positive factor: 1.0 when the unit is unknown, cannot be converted or
        /// throws.
        /// </summary>
        public static double CellUnitMm()
        {
            double m = 0; // 0 = unknown
            try { m = ThumbnailService.UnitNameToMm(CellUnitName()); } catch { }
            return m > 0 ? m : 1.0;
        }

        /// <summary>Runs the one-time per-project migrations: retire the old "max tags" value, then move the leader lengths
        /// onto the project's sheet.</summary>
        public static void EnsurePlainCells()
        {
            // Runs the retirement before the leader migration. Each has its own done-flag and
            // failure handling, so one failing does not stop the other.
            EnsureMaxTagsRetired();
            EnsureLeaderOnPaper();
        }


        /// <summary>One-time migration: the leader lengths (callout and hatch-tag) are converted once per project from the
        /// 200 mm paper reference to the project's cell unit, rounded to half steps. When the project has no unit, or the
        /// stored minimum is not below the maximum, the lengths are reset to 10 / 5 / 20. The flag is then stamped.</summary>
        private static void EnsureLeaderOnPaper()
        {
            try
            {
                if (Db.GetCurrentProject() == null) return;
                if (!Db.ProjectSettingsReadable()) return;
                // Checks run in this order so nothing is written without a project or with
                // unreadable settings. The done-flag is read only once those settings can be
                // trusted.
                if (Db.GetSetting(LeaderOnPaperKey) == "1") return;

                // "No unit" must not be measured as a 1:1 drawing — that would persist values a hundred times too big.
                bool unitKnown = !string.IsNullOrEmpty(ThumbnailService.ProjectUnitName());
                // When the unit is unknown this is 1.0. That is why unitKnown is taken separately
                // rather than from this value.
                double cellMm = CellUnitMm();
                string[] prefKeys = { LeaderLenPrefMm, HLeaderLenPrefMm };
                string[] minKeys  = { LeaderLenMinMm,  HLeaderLenMinMm  };
                string[] maxKeys  = { LeaderLenMaxMm,  HLeaderLenMaxMm  };
                for (int i = 0; i < 2; i++)
                {
                    // Fallback 0 with min 0 makes 0 mean "not set": empty, unparseable or negative
                    // values all read as 0. Unset lengths are then neither converted nor written
                    // back.
                    double pref = Num(prefKeys[i], 0, 0, 1e12);
                    double lo   = Num(minKeys[i], 0, 0, 1e12);
                    double hi   = Num(maxKeys[i], 0, 0, 1e12);
                    if (unitKnown)
                    {
                        // Convert by paper at the boundary the numbers always assumed (200 paper mm): paper×(cell on this sheet)/200 —
                        // identity for 1:200 drawings.
                        if (pref > 0) pref = Math.Max(0.5, Math.Round(pref * cellMm / 200.0 * 2) / 2);
                        if (lo   > 0) lo   = Math.Max(0.5, Math.Round(lo   * cellMm / 200.0 * 2) / 2);
                        if (hi   > 0) hi   = Math.Max(0.5, Math.Round(hi   * cellMm / 200.0 * 2) / 2);
                    }
                    // Runs after conversion, so the inversion test sees the converted numbers. It
                    // only applies when both ends are set. Without a unit all three are replaced
                    // even if they were unset.
                    if (!unitKnown || (lo > 0 && hi > 0 && lo >= hi))
                    {
                        // An unmeasured or inverted corridor falls back to the plain 10/5/20 lengths.
                        pref = 10; lo = 5; hi = 20;
                    }
                    if (pref > 0) SetNum(prefKeys[i], pref);
                    if (lo > 0) SetNum(minKeys[i], lo);
                    if (hi > 0) SetNum(maxKeys[i], hi);
                }
                // Stamped only after both families are written. An exception earlier leaves the
                // flag unset, and the whole migration runs again on the next call.
                Db.SetSetting(LeaderOnPaperKey, "1");
            }
            catch (Exception ex) { Fault.Note("AnnoSettings.EnsureLeaderOnPaper", ex); }
        }

        /// <summary>One-time migration: "Max tags per plant" is retired. A project's stored value is cleared ONCE and the
        /// project remembers that it has been done.</summary>
        private static void EnsureMaxTagsRetired()
        {
            try
            {
                if (Db.GetCurrentProject() == null) return;
                // Unlike EnsureLeaderOnPaper this does not check ProjectSettingsReadable first.
                if (Db.GetSetting("callout_maxtags_retired") == "1") return;
                // The flag is stamped before the clear, and a failed clear is swallowed. The clear
                // is therefore attempted once per project and not retried.
                Db.SetSetting("callout_maxtags_retired", "1");
                try { Db.SetSetting("callout_max_tags", ""); } catch { }
            }
            catch { }
        }

        /// <summary>Scope key for the default-seed guard: the guard is scoped to the current project's id, so the database is
        /// re-read whenever a different project becomes current.</summary>
        private static bool _seeded;
        /// <summary>
        /// The guard pairs a done-flag with the project id it was set for. An id change (including
        /// to or from "" for no project) makes seeding run again.
        /// </summary>
        private static string _seededScope;

        /// <summary>Seed every "anno."/"htag." default that does not yet exist. Idempotent — only writes missing rows.
        /// With no current project, project-level keys are skipped; they are seeded on the next call that has one.</summary>
        public static void EnsureDefaults()
        {
            string scope = "";
            try { scope = Db.CurrentProjectId(); } catch { scope = ""; }
            // The id is "" when there is no project or the lookup throws. That shares one scope
            // with the no-project state.
            if (_seeded && _seededScope == scope) return;

            // An open project whose settings cannot be read now must not be seeded — that could replace a saved value.
            // The guard stays unset so the next call tries again.
            if (scope.Length > 0 && !Db.ProjectSettingsReadable()) return;
            // The guard is set before the loop. An exception part-way is swallowed, and the
            // remaining defaults are not retried until the scope changes.
            _seeded = true;
            _seededScope = scope;
            try
            {
                foreach (KeyValuePair<string, string> kv in Defaults)
                {
                    // With no project, project-level keys are left unseeded so they cannot land in
                    // a non-project store.
                    if (scope.Length == 0 && Db.IsProjectSetting(kv.Key)) continue;
                    // Only a missing row (null) is seeded. A stored empty string counts as present
                    // and is kept.
                    if (Db.GetSetting(kv.Key) == null)
                    {
                        Db.SetSetting(kv.Key, kv.Value);
                    }
                }
            }
            catch { }
        }

        // ---------------------------------------------------------------- typed accessors

        /// <summary>Parse a setting as a double in the invariant culture. Returns <paramref name="fallback"/> if the setting is
        /// missing or not a number — the fail-safe for a hand-edited or corrupted setting. <paramref name="min"/>/<paramref name="max"/>
        /// bound the accepted range: a stored value outside is treated as unparseable and falls back too, so a hand-edited setting can
        /// never station an element at an absurd size.</summary>
        public static double Num(string key, double fallback, double min = double.MinValue, double max = double.MaxValue)
        {
            EnsureDefaults();
            try
            {
                double v;
                // Out-of-range values fall back rather than clamp; NumCapped clamps instead. NaN
                // fails both comparisons, so it falls back too. NumberStyles.Any also accepts
                // signs, thousands separators and exponents in the invariant format.
                if (double.TryParse(Db.GetSetting(key) ?? "", NumberStyles.Any, Inv, out v) && v >= min && v <= max) return v;
            }
            catch { }
            return fallback;
        }

        /// <summary>Parse a setting as an int. Returns <paramref name="fallback"/> if missing/unparseable; a fractional stored value
        /// rounds to nearest, which for an integer-semantics key is the right read of a hand-edited value.</summary>
        public static int Int(string key, int fallback, int min = int.MinValue, int max = int.MaxValue)
        {
            // The range is checked before rounding. With max 10, a stored 10.4 passes and becomes
            // 10, while 10.6 falls back. Math.Round uses banker's rounding: 2.5 → 2, 3.5 → 4.
            return (int)Math.Round(Num(key, fallback, min, max));
        }

        /// <summary>Read a number (<paramref name="fallback"/> if missing/unparseable) and bring it into [min, max], so a
        /// hand-edited database cannot push a value past its caps.</summary>
        public static double NumCapped(string key, double fallback, double min, double max)
        {
            EnsureDefaults();
            try
            {
                double v;
                // NaN is rejected here because Max/Min would pass it through the clamp.
                if (double.TryParse(Db.GetSetting(key) ?? "", NumberStyles.Any, Inv, out v) && !double.IsNaN(v))
                    return Math.Max(min, Math.Min(max, v));
            }
            catch { }
            return fallback;
        }

        public static int IntCapped(string key, int fallback, int min, int max)
        {
            // Clamps first, then rounds, so an int result can never leave [min, max].
            return (int)Math.Round(NumCapped(key, fallback, min, max));
        }

        /// <summary>Read an on/off setting: "1"/"on"/"true" (case-insensitive) → true, anything else → false; missing → fallback.</summary>
        public static bool Flag(string key, bool fallback = false)
        {
            EnsureDefaults();
            try
            {
                string s = (Db.GetSetting(key) ?? "").Trim();
                // Only blank or missing uses the fallback. Any other text, such as "yes" or "0",
                // reads as false.
                if (s.Length == 0) return fallback;
                return s == "1" || s.Equals("on", StringComparison.OrdinalIgnoreCase) || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            catch { return fallback; }
        }

        /// <summary>Read a string setting (<paramref name="fallback"/> if missing/blank), trimmed.</summary>
        public static string Text(string key, string fallback)
        {
            EnsureDefaults();
            try
            {
                string s = Db.GetSetting(key);
                // Whitespace-only counts as missing. Otherwise the trimmed text is returned, so
                // leading or trailing spaces in stored values never reach callers.
                return string.IsNullOrWhiteSpace(s) ? fallback : s.Trim();
            }
            catch { return fallback; }
        }

        /// <summary>Write a setting into the current project.</summary>
        public static void Set(string key, string value)
        {
            EnsureDefaults();
            bool toProject = false;
            // If the project-level check throws, the key is treated as non-project and written
            // without the readability check.
            try { toProject = Db.IsProjectSetting(key); } catch { toProject = false; }

            // A project-level key whose project file cannot be read now (moved/offline) must not receive a write at all —
            // refuse and say so instead.
            if (toProject && !Db.ProjectSettingsReadable())
            {
                // Logged through Fault.Note rather than thrown, so UI callers carry on. The value
                // is simply not saved.
                Fault.Note("AnnoSettings.Set(" + key + ") — not written: the project's file cannot be read now (moved, deleted or unreachable)", new InvalidOperationException(key));
                return;
            }
            // null is stored as "", so the row exists and later seeding leaves it alone.
            try { Db.SetSetting(key, value ?? ""); }
            catch (Exception ex)
            {
                Fault.Note("AnnoSettings.Set(" + key + ") — the preference the owner just changed was NOT saved", ex);
            }
        }

        /// <summary>Write a numeric setting with the invariant culture, round-trip-safe.</summary>
        public static void SetNum(string key, double v) { Set(key, v.ToString("R", Inv)); }

        /// <summary>The layout pass a family runs under: the owner's chosen method, read back through <see cref="Chosen"/>.</summary>
        public static string Layout(bool hatch) { return Chosen(Text(hatch ? HTagLayout : TagLayout, "auto")); }

        /// <summary>Read a saved method name back: "today" when it normalises to that, otherwise "auto".</summary>
        public static string Chosen(string saved) { return TidyLayouts.Normal(saved) == "today" ? "today" : "auto"; }

        /// <summary>The leader cell length in drawing units: cell in mm times the paper factor; 0 when either is not positive.</summary>
        public static double LeaderCellDu(double cellMm, double kPaper)
        {
            // Written as !(x > 0) so that NaN also returns 0. A plain x <= 0 test would let NaN
            // through.
            if (!(cellMm > 0) || !(kPaper > 0)) return 0;
            return cellMm * kPaper;
        }

        /// <summary>Whether the family takes part in "tag all" (on by default).</summary>
        public static bool IncludeInTagAll(bool hatch) { return Flag(hatch ? HIncludeInTagAllKey : IncludeInTagAllKey, true); }

        /// <summary>The callout text height in mm; 2.5 when missing or not a positive number.</summary>
        public static double TextMm()
        {
            try
            {
                double v;
                // Reads a key outside Defaults without EnsureDefaults. It never seeds, and 2.5
                // covers missing, zero, negative and unparseable values.
                if (double.TryParse(Db.GetSetting("callout_ink_size") ?? "", NumberStyles.Any, Inv, out v) && v > 0) return v;
            }
            catch { }
            return 2.5;
        }

        public static double GapMm(bool hatch)
            { return Migrated(hatch ? HTagGapMm : TagGapMm, hatch ? HClashMarginFactor : ClashMarginFactor, TagMigration.GapOf(hatch)); }
        public static double CorridorMmOf(bool hatch)
            { return Migrated(hatch ? HCorridorMm : CorridorMm, hatch ? HLeaderCorridorFactor : LeaderCorridorFactor, TagMigration.CorridorOf(hatch)); }

        /// <summary>
        /// Resolves a value that replaced an older factor key. TagMigration.Resolve decides between
        /// them, using the text height for conversion.
        /// </summary>
        private static double Migrated(string newKey, string oldKey, TagMigration.Rule rule)
        {
            EnsureDefaults();
            string newSaved = null, oldSaved = null, newDefault = null, oldDefault = null;
            try
            {
                // A project override counts as saved; a row that merely inherits the default is passed on as the default.
                if (Db.IsProjectOverride(newKey)) newSaved = Db.GetSetting(newKey); else newDefault = Db.GetSetting(newKey);
                if (Db.IsProjectOverride(oldKey)) oldSaved = Db.GetSetting(oldKey); else oldDefault = Db.GetSetting(oldKey);
            }
            catch { }
            return TagMigration.Resolve(newSaved, oldSaved, newDefault, oldDefault, rule, TextMm());
        }

        /// <summary>Every tunable with its current effective value — seeding first — for the Database inspector.</summary>
        public static List<KeyValuePair<string, string>> Dump()
        {
            EnsureDefaults();
            var rows = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, string> d in Defaults)
            {
                string v = null;
                try { v = Db.GetSetting(d.Key); } catch { }
                // A row missing from the database shows its seed default. Project keys with no
                // project open therefore show defaults rather than blanks.
                rows.Add(new KeyValuePair<string, string>(d.Key, v ?? d.Value));
            }
            return rows;
        }

        // internals
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
