using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    // THE LAYERS THE SUITE GIVES A DRAWING — and the name each of them
    // answers to per office.
    //
    // A layer is not named here. It is named by a ROW of the office's mapping,
    // and the row this class holds is only the suite's own FALLBACK: the name
    // the kind answers to on an office that has not set its own. A layer is
    // drawn from MANY classes, and each of those had written its own constant —
    // the writer and the reader agreeing only by luck.
    public sealed class ToolLayer
    {
        /// <summary>
        /// Compared by ordinal equality against LayerKinds.Canon output, so it must already be in
        /// canonical form.
        /// </summary>
        public string Domain { get; private set; }   // Resolve's key — "Sheet" …
        public string Kind { get; private set; }     // the plain name the design and the layer card use;
                                                     //   also LayerKinds's own word for the kind
        public string Default { get; private set; }  // L-…; also a Prefix's stem
        public string Words { get; private set; }    // what it is, for the design's list
        /// <summary>
        /// With Prefix set, Is matches any name that starts with the stem, so "L-REV-" accepts
        /// "L-REV-B".
        /// </summary>
        public bool Prefix { get; private set; }     // answers to Default AND Default+X
        /// <summary>
        /// Empty when the layer never had another name; Is skips empty candidates.
        /// </summary>
        public string Old { get; private set; }      // the name it carried before the CATALOGUE move

        public ToolLayer(string domain, string kind, string def,
                         string words, bool prefix = false, string old = "")
        {
            Domain = domain; Kind = kind; Default = def;
            Words = words; Prefix = prefix; Old = old ?? "";
        }

        public override string ToString() => Domain + " · " + Kind;
    }

    // THE TOOLS' LAYERS AS ONE CATALOGUE. Every layer a class draws
    // its own geometry on, gathered into `All`; `Of` answers each through
    // LayerKinds → Resolve → the live-DB per-office override, falling back to
    // the entry's own `Default` — so the layer a print, a cut-sheet, the
    // library's drawing-check and a first-run seed all judge by is the one
    // resolver, and an office renaming a shelf is a single edit on a page,
    // not a drawing change.
    //
    // The domain and kind words ARE the ones LayerKinds already recognises
    // ("Sheet", "Lighting", "Hardscape" domains; Wires / Setting Out / Key Plan …
    // kinds), so a `Default` the office leaves unset resolves through the suite's
    // own fallback unchanged.
    public static class ToolLayers
    {
        // ---- the domain words, named once --------
        private const string S = "Sheet";
        /// <summary>
        /// These words must equal what LayerKinds.Canon returns, or KindsOf and Find match nothing.
        /// </summary>
        private const string H = "Hardscape";
        private const string L = "Lighting";

        // The Sheet domain.
        public static readonly ToolLayer SettingOut = new ToolLayer(S, "Setting Out", "L-ANNO-SETOUT", "coordinate tags and setting-out dimensions");
        public static readonly ToolLayer MatchLines = new ToolLayer(S, "Match Lines", "L-ANNO-MATCH", "match lines between sheets");
        public static readonly ToolLayer TitleBlocks = new ToolLayer(S, "Title Blocks", "L-ANNO-TTLB", "title blocks put on a layout");
        /// <summary>
        /// The trailing hyphen matters: Named sees it and appends the ending without adding a
        /// second hyphen.
        /// </summary>
        public static readonly ToolLayer RevisionClouds = new ToolLayer(S, "Revision Clouds", "L-REV-", "revision clouds — a prefix: the revision's letter follows (L-REV-B)", prefix: true);
        public static readonly ToolLayer TagWires = new ToolLayer(S, "Tag Wires", "L-ANNO-WIRE", "the grey wire of a group tag");
        public static readonly ToolLayer RampMarks = new ToolLayer(S, "Ramp Marks", "L-ANNO-ACC-RAMP", "the arrows and words on a kerb cut's ramps");
        public static readonly ToolLayer UsageZones = new ToolLayer(S, "Usage Zones", "L-USAGE", "usage zones drawn on the plan");
        public static readonly ToolLayer UsageMarkers = new ToolLayer(S, "Usage Markers", "L-USAGE-MARK", "markers: entrances, gates, drop-offs");
        public static readonly ToolLayer PenTest = new ToolLayer(S, "Pen Test", "L-PEN-TEST", "the Pen Test Sheet");
        // The cut line and the office's marker at each end.
        public static readonly ToolLayer SectionMarks = new ToolLayer(S, "Section Marks", "L-ANNO-SECT", "section marks: the cut line and the office's marker at each end (AN1)");
        // Only the SHEET kind means the key plan; Find keeps the word to
        // that domain.
        public static readonly ToolLayer KeyPlan = new ToolLayer(S, "Key Plan", "L-KEYPLAN", "the key plan");

        // The Lighting domain.
        public static readonly ToolLayer Cones = new ToolLayer(L, "Cones", "L-LITE-BEAM", "a fitting's cone — a prefix: the shelf's word follows (L-LITE-BEAM-BOLLARD)", prefix: true);
        /// <summary>
        /// The Lighting kind "Wires" is a different kind from the Sheet kind "Tag Wires"; Find
        /// separates them by domain.
        /// </summary>
        public static readonly ToolLayer Wires = new ToolLayer(L, "Wires", "L-LITE-WIRE", "the wire drawn through a run of fittings");

        // The Hardscape domain — `L-ACC-*` family.
        public static readonly ToolLayer Ramps = new ToolLayer(H, "Ramps", "L-ACC-RAMP", "ramps and their landings");
        public static readonly ToolLayer Steps = new ToolLayer(H, "Steps", "L-ACC-STEPS", "flights of steps");
        public static readonly ToolLayer Handrails = new ToolLayer(H, "Handrails", "L-ACC-RAIL", "handrails beside ramps and steps");
        public static readonly ToolLayer LedGrooves = new ToolLayer(H, "LED Grooves", "L-ACC-GROOVE", "the groove a step's LED sits in");
        public static readonly ToolLayer Crossings = new ToolLayer(H, "Crossings", "L-ACC-CROSSING", "crossings");
        public static readonly ToolLayer CrossingPaint = new ToolLayer(H, "Crossing Paint", "L-ACC-CROSSING-PAINT", "a crossing's painted stripes");
        public static readonly ToolLayer CrossingFrames = new ToolLayer(H, "Crossing Frames", "L-ACC-CROSSING-FRAME", "a crossing's outline");
        public static readonly ToolLayer Entrances = new ToolLayer(H, "Entrances", "L-ACC-DOOR", "entrances placed on the route");
        public static readonly ToolLayer KerbCuts = new ToolLayer(H, "Kerb Cuts", "L-ACC-KERBCUT", "kerb cuts and their flares");

        // The Hardscape domain — `L-WALK-*` family (kind "Walkway Lines/Paving/
        // Edges/Crossings").
        public static readonly ToolLayer WalkLines = new ToolLayer(H, "Walkway Lines", "L-WALK-LINE", "a walkway's line");
        public static readonly ToolLayer WalkPaving = new ToolLayer(H, "Walkway Paving", "L-WALK-PAVE", "a walkway's paving");
        public static readonly ToolLayer WalkEdges = new ToolLayer(H, "Walkway Edges", "L-WALK-EDGE", "a walkway's edges");
        public static readonly ToolLayer WalkCrossings = new ToolLayer(H, "Walkway Crossings", "L-WALK-CROSS", "where a walkway crosses");
        public static readonly ToolLayer Tactile = new ToolLayer(H, "Tactile Paving", "L-WALK-TACTILE", "tactile paving");
        public static readonly ToolLayer WalkLevels = new ToolLayer(H, "Walkway Levels", "L-WALK-LEVEL", "a walkway's levels");

        // The Hardscape domain — details.
        public static readonly ToolLayer BuildUpSections = new ToolLayer(H, "Build-Up Sections", "L-DETL-SECTION", "a build-up drawn as a section");
        // Old is the name a kerb section was drawn on before the catalogue move;
        // a drawing from before then still carries it.
        public static readonly ToolLayer KerbSections = new ToolLayer(H, "Kerb Sections", "L-DETL-KERB", "a kerb run's section", old: "L-DETAIL-KERB");
        /// <summary>
        /// This default starts "LS-" while the rest start "L-"; Is compares the whole string, so
        /// the exact default is what counts.
        /// </summary>
        public static readonly ToolLayer TileFrames = new ToolLayer(H, "Tile Frames", "LS-TILE-FRAME", "the tile's frame");

        // The catalogue — every tool layer, order reflecting the Companion editor's
        // natural order (Sheet drafting → Lighting → Hardscape details then plans).
        public static readonly ToolLayer[] All = new[] {
            SettingOut, MatchLines, TitleBlocks, RevisionClouds, TagWires, RampMarks,
            UsageZones, UsageMarkers, PenTest, SectionMarks,
            Cones, Wires,
            Ramps, Steps, Handrails, LedGrooves, Crossings, CrossingPaint,
            CrossingFrames, Entrances, KerbCuts,
            WalkLines, WalkPaving, WalkEdges, WalkCrossings, Tactile, WalkLevels,
            BuildUpSections, KerbSections, TileFrames,
        };

        // How long a resolved name is kept for the same question again.
        const int PickFenceMs = 1000;

        /// <summary>
        /// The memo is read and written only under its own lock; Forget clears it for everything at
        /// once.
        /// </summary>
        static readonly Dictionary<ToolLayer, Kept> _kept = new Dictionary<ToolLayer, Kept>();

        // ---- the per-office name ------------------------------------------
        // The kind words of one domain's tool layers.
        public static string[] KindsOf(string domain)
        {
            // The domain is canonicalised first, so callers may pass any form LayerKinds accepts.
            string d = LayerKinds.Canon(domain);
            return All.Where(t => t.Domain == d).Select(t => t.Kind).ToArray();
        }

        // A tool's own layer by kind — how a tool states its layer as DATA
        // (the one reading engine): the Dwg.Rule a tool builds says
        // `LayerKind: ToolLayers.SettingOut.Kind`, and the reader resolves through
        // THIS — the same catalogue Of serves, so the rules a tool gives agree
        // with the names a correction of its own drawing draws to. (null when the
        // pair is not a tool layer.)
        public static ToolLayer Find(string domain, string kind)
        {
            // Canonicalised once here, then used by both the Key Plan check and the general
            // search.
            string d = LayerKinds.Canon(domain);
            // A drawing arrangement's Key Plan member is the TOP VIEW, and
            // arrangements build with no sheet layout open — so an active
            // sheet must not claim the member. Only the sheet kind means the
            // key plan.
            if (string.Equals(kind, "Key Plan",
                              StringComparison.OrdinalIgnoreCase) &&
                d == S)
                return KeyPlan;
            // The kind is trimmed and compared without case; a null kind becomes "" and matches no
            // entry. Null comes back when nothing matches.
            return All.FirstOrDefault(t => t.Domain == d &&
                string.Equals(t.Kind, (kind ?? "").Trim(),
                              StringComparison.OrdinalIgnoreCase));
        }

        // A name from an office's rows: LayerKinds's answer, or `def` where
        // that answer is layer 0 (no office row names the layer).
        public static string Resolve(bool detail, string detailRow, string planRow, string def)
        {
            // The third argument is always null here; only the detail and plan rows take part.
            string r = LayerKinds.Resolve(detail, detailRow, null, planRow);
            // Layer "0" means no row answered, so the default stands in. A null default still
            // gives "0", never null.
            return r == "0" ? (def ?? "0") : r;
        }

        // One tool layer's effective name, per office:
        // the office's Plan row (and its Detail row in a detail drawing) →
        // Resolve → the suite's `t.Default` fallback.
        //
        // THE MEMO. A sheet pass asks for
        // the same layers many times over, and each answer came to several
        // database reads. The answer is now kept for a moment, under the
        // library's stamp: a write leaves a new stamp, so a kept answer is
        // never older than the data it was made of.
        // False until the database can be read; until then the fallback answers.
        static bool DbReady()
        {
            // Any throw counts as not ready, so the fallback names answer instead of an exception.
            try { return LandscapeSuite.Data.Db.IsReady; } catch { return false; }
        }

        static int Stamp()
        {
            // A stamp read that throws gives 0. An entry stored with that stamp still matches
            // while the reads keep failing.
            try { return LandscapeSuite.Data.Db.LibraryStamp; } catch { return 0; }
        }

        /// <summary>
        /// For a caller that knows the names changed in a way the stamp does not show.
        /// </summary>
        public static void Forget()
        {
            lock (_kept) _kept.Clear();
        }

        public static string Of(ToolLayer t)
        {
            // A null layer gets "0", the same answer Resolve gives when no row exists.
            if (t == null) return "0";
            // Before the database can be read, no office row can answer,
            // so the answer is the fallback.
            if (!DbReady()) return t.Default;
            // TickCount wraps after about 24.9 days. The at - k.At >= 0 test rejects an entry
            // whose difference went negative, so a wrapped clock only costs a fresh read.
            int at = Environment.TickCount;
            bool det = ActiveIsDetail();
            lock (_kept)
                if (_kept.TryGetValue(t, out Kept k))
                {
                    // LibraryStamp: a write bumps it, so the memo cannot
                    // outlive the data it was made of; the fence bounds how
                    // long an answer is kept at all.
                    if (k.Stamp == Stamp() && k.Detail == det && at - k.At >= 0 &&
                        at - k.At < PickFenceMs)
                        return k.Value;
                }
            // For example, an entry kept at tick 5000 serves ticks 5000 to 5999, if the stamp is
            // unchanged; at 6000 it is read again.
            string v;
            try
            {
                // A detail drawing also consults the Detail row; otherwise rd stays "" and only
                // the Plan row counts.
                string r  = LayerKinds.Row(t.Domain, t.Kind, "Plan");
                string rd = det ? LayerKinds.Row(t.Domain, t.Kind, "Detail") : "";
                v = Resolve(det, rd, r, t.Default);
            }
            catch (System.Exception ex)
            {
                // A layer's answer that could not be read is not a failure of
                // the work at hand — it draws on its own name, and the one
                // that keeps recurring has a line in the log.
                Fault.Note("ToolLayers.Of — " + t +
                    " was not read; its own name stands", ex);
                // The fallback is memoised too, so a failing read is not retried within the same
                // second and stamp.
                v = t.Default;
            }
            // Two threads can both miss and both write; the later write wins, which is harmless
            // because both values are current.
            lock (_kept) _kept[t] = new Kept { Value = v, At = at, Stamp = Stamp(), Detail = det };
            return v;
        }

        // The layer's name with an ending added: joined
        // by a hyphen unless the name already ends in one. An empty ending
        // gives the name itself.
        public static string Named(ToolLayer t, string end)
        {
            // For example, "L-LITE-BEAM" with the ending "BOLLARD" gives "L-LITE-BEAM-BOLLARD",
            // while "L-REV-" with "B" gives "L-REV-B".
            string v = Of(t);
            return string.IsNullOrEmpty(end) ? v
                : (v.EndsWith("-", System.StringComparison.Ordinal) ? v + end : v + "-" + end);
        }

        // Name-agnostic ownership: does tool layer t own
        // this drawn layer's NAME — under its resolved name (Of), its own
        // fallback default, or the name it carried before the catalogue
        // move. Case and a `|` xref prefix are ignored; the Prefix entries
        // (cones, revision clouds) accept their stem WITH a suffix
        // appended (L-LITE-BEAMx). A layer-value test only — the
        // linetype-flagged guard stays with the caller, since geometry
        // ownership is this PLUS a flag.
        public static bool Is(ToolLayer t, string layer)
        {
            if (t == null) return false;
            string n = (layer ?? "").Trim();
            // Only the text after the last '|' is kept, so "site|L-WALK-LINE" is tested as
            // "L-WALK-LINE".
            int b = n.LastIndexOf('|');
            if (b >= 0) n = n.Substring(b + 1);
            if (n.Length == 0) return false;
            // Three names are tried: the office's current name, the suite default, and the
            // pre-move name. A drawing made under any of them still counts as owned.
            foreach (string c in new[] { Of(t), t.Default, t.Old })
            {
                if (string.IsNullOrEmpty(c)) continue;
                // With Prefix, an office name that is bare, such as "L-", would claim every layer
                // starting with it.
                if (t.Prefix
                        ? n.StartsWith(c, StringComparison.OrdinalIgnoreCase)
                        : string.Equals(n, c, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // What an office that leaves the layer's row empty is saying, in one
        // wording for every page; empty when there is no layer.
        public static string EmptyMeans(ToolLayer t)
        {
            // A null layer gives "", not a sentence with an empty name.
            return t == null ? ""
                : "the suite's own name, " + t.Default;
        }

        // The name a COPIED connection takes on the target office:
        // the source office's
        // row WORDS carry over — connected means connected — but the
        // source's own name must not land where the target office
        // left the layer blank. The same word as EmptyMeans's end,
        // by the same one rule.
        public static string CopyValue(string officeRow, ToolLayer t)
        {
            string w = (officeRow ?? "").Trim();
            // A row of only whitespace counts as empty and gives the target's default, never the
            // source's own name.
            return w.Length > 0 ? w : (t == null ? "" : t.Default);
        }

        /// <summary>
        /// Kept out of line so that a failure to load the editor assembly happens inside this try,
        /// not in Of.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool ActiveIsDetail()
        {
            // It reads the live editor; a layer name asked for before the
            // suite can read one takes the plan's answer.
            try { return DrawingKind.ActiveIsDetail(); }
            catch { return false; }
        }

        sealed class Kept
        {
            /// <summary>
            /// Value is the resolved name; At is the TickCount when it was taken; Stamp is the
            /// library stamp at store time.
            /// </summary>
            public string Value;
            public int At;
            public int Stamp;
            public bool Detail;
        }
    }
}
