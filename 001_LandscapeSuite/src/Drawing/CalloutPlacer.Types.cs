/*
 * Declares the shared static state and the plain data types of the callout placer partial class.
 * Static caches keyed by ObjectId, Database or string live for the whole session, because nothing
 * here clears them. TagFault and TagHealth carry the results of a tag check, and TagHealth turns
 * its counters into one summary sentence. Prefs holds the user's styling in millimetres and scales
 * it through AnnoSettings.CellUnitMm. Kit holds the resolved bubble, style and layer ids, with
 * variants per kind. InstGrid builds a set of cell keys from instance points, and Wobble gives
 * repeatable pseudo-random numbers seeded from a coordinate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        /// <summary>
        /// Two static lists of WireGhost records, one for the current set and one for the previous
        /// set. Both start empty and persist between commands.
        /// </summary>
        private static System.Collections.Generic.List<WireGhost> _wireMemCur = new System.Collections.Generic.List<WireGhost>();
        private static System.Collections.Generic.List<WireGhost> _wireMemPrev = new System.Collections.Generic.List<WireGhost>();
        /// <summary>
        /// Each row pairs a key with a display label, so row[0] is the value kept in
        /// Prefs.WireStyle and row[1] is shown to the user. The default "straight" is the first
        /// row.
        /// </summary>
        internal static readonly string[][] WireStyles = new string[][]
        {
            new string[]{ "straight", "Straight line" },
            new string[]{ "scallop",  "Scallop line" },
            new string[]{ "pointy",   "Random pointy line" },
            new string[]{ "cloud",    "Cloud line" },
            new string[]{ "spline",   "Spline" },
            new string[]{ "polyarc",  "Poly arc line" },
            new string[]{ "rcloud",   "Random cloud line" }
        };
        /// <summary>
        /// Ordinal comparer, so strings that differ only in case count as separate entries.
        /// </summary>
        private static readonly HashSet<string> _healedOnce = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Each Flag pairs a database object with the document it came from.
        /// </summary>
        internal static readonly List<Flag> _flags = new List<Flag>();
        /// <summary>
        /// These maps are keyed by ObjectId, and an ObjectId is only meaningful in the session of
        /// the database that issued it.
        /// </summary>
        private static readonly Dictionary<ObjectId, QuadMemo> _quadMemo = new Dictionary<ObjectId, QuadMemo>();
        private static readonly Dictionary<ObjectId, double> _turnOf = new Dictionary<ObjectId, double>();
        private static readonly Dictionary<ObjectId, string> _spacingWhy = new Dictionary<ObjectId, string>();
        /// <summary>
        /// Keys ignore case, so "ABC" and "abc" share one entry.
        /// </summary>
        private static readonly Dictionary<string, string> _pendingTagUnit = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<Database> _tagUnitHooked = new HashSet<Database>();
        private static readonly Dictionary<string, string> _pendingTagUnitScope = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// MinValue means no stamp has been taken yet, so any real time compares later than it.
        /// </summary>
        private static DateTime _cobByDefStamp = DateTime.MinValue;
        /// <summary>
        /// Private object that exists only to be locked on, so code outside this class cannot take
        /// the same lock.
        /// </summary>
        private static readonly object _wornGate = new object();
        /// <summary>
        /// Per-object map of string pairs, nested under the object's ObjectId.
        /// </summary>
        private static readonly Dictionary<ObjectId, Dictionary<string, string>> _worn = new Dictionary<ObjectId, Dictionary<string, string>>();
        private static readonly HashSet<Database> _wornHooked = new HashSet<Database>();
        /// <summary>
        /// Case-insensitive key mapped to a pair of a long and a string.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<long, string>> _libHash = new Dictionary<string, KeyValuePair<long, string>>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<ObjectId, double[]> _bubDefExt = new Dictionary<ObjectId, double[]>();
        /// <summary>
        /// Static and not readonly, so it can be reassigned at run time. It starts at 1.0.
        /// </summary>
        private static double AdriftDwg = 1.0;
        /// <summary>
        /// One list of ids per TagRuns.Kind. _glowLit records which kinds are currently in the lit
        /// set.
        /// </summary>
        private static readonly Dictionary<TagRuns.Kind, List<ObjectId>> _glowSets = new Dictionary<TagRuns.Kind, List<ObjectId>>();
        private static readonly HashSet<TagRuns.Kind> _glowLit = new HashSet<TagRuns.Kind>();

        /// <summary>
        /// Parses h as a hexadecimal handle and adds the matching live object to sink.ids. For
        /// example, "1A3" becomes handle 419. Null or empty input returns at once. A malformed
        /// string, or a handle the database rejects, throws inside the try and is silently dropped,
        /// so the caller gets no signal that the handle was skipped.
        /// </summary>
        private static void AddIdByHandle(string h, ref DrawingIds sink)
        {
            if (string.IsNullOrEmpty(h)) return;
            try
            {
                // The first argument false means a missing handle is not created as a new entry.
                ObjectId id = sink.db.GetObjectId(false, new Handle(Convert.ToInt64(h, 16)), 0);
                // Null and erased ids are left out, and the Contains check keeps the list free of
                // duplicates when the same handle arrives twice.
                if (!id.IsNull && !id.IsErased && !sink.ids.Contains(id)) sink.ids.Add(id);
            }
            catch { }
        }

        /// <summary>
        /// One finding from the tag check. Its fields cover the wording, the map location (HasPoint
        /// tells whether X and Y are set), the subject ids, the item, and a set of flags naming
        /// which repair applies.
        /// </summary>
        public class TagFault
        {
            public string Kind;
            public string Say = "";        // the one-line, plain-English finding
            public string Says = "";
            public string Truth = "";
            public string Note = "";

            public ObjectId TagId;
            public bool HasPoint;
            public double X, Y;

            public ObjectId SpineId;
            public readonly List<ObjectId> OnIds = new List<ObjectId>();

            public string Item = "";
            /// <summary>
            /// Defaults to 1, so a fault counts as a single occurrence unless a caller raises it.
            /// </summary>
            public int N = 1;
            public bool IsArea, IsCount;
            public string TagHandle = "";
            public bool IsSentinel;
            public string RepairSays = ""; public string Repair = ""; // what a repair would say
            public bool CanRepair;

            public bool IsClump;

            public bool TargetGone;
            public bool GroupGone;
            public bool BadHatch;

            public bool DriftFix;
            public bool ClumpFix;
            public bool BoxFix;
            public bool StripSpine;
            public string HealCode, HealQty;   // how the item should have been written
            public bool TextHeal;
            public bool WireDrift;
            public bool ItemFix;
            public string FixPid, FixName; // which item the tag really is
            public bool RelinkFix;
            public string RelinkHandle;
            public double RelinkX, RelinkY;
            public bool AutoHeal;
        }

        /// <summary>
        /// Summary of one tag-check pass. The counters feed Total, Clean and the Line sentence.
        /// </summary>
        public class TagHealth
        {
            public bool Ran;
            public string Failed;  // exception text when a scan step died mid-pass
            public int Miscounts, Orphans, Mismatches, Others;
            /// <summary>
            /// Only four categories are summed. CouldNotJudge, Estimates and Unlisted are kept
            /// outside Total.
            /// </summary>
            public int Total { get { return Miscounts + Orphans + Mismatches + Others; } }
            public int CouldNotJudge;
            public int Unlisted;
            public int Estimates;
            public int TagsSeen, GroupsSeen;
            public int Ms;
            public string HandleWarning;

            /// <summary>True only when the pass completed. A throw means it did NOT clean.</summary>
            public bool Clean { get { return Ran && Failed == null && Total == 0 && CouldNotJudge == 0; } }

            /// <summary>The one plain sentence for a job sheet.</summary>
            public string Line
            {
                // Builds the job-sheet sentence. For example, Miscounts=2 and Orphans=1 gives "2
                // counts are out of date · 1 tag is not on their block".
                get
                {
                    // The failure check comes first, so partial counts from a pass that died are
                    // never shown as if they were the result.
                    if (!Ran || Failed != null)
                        return "the tag check did NOT complete" + (string.IsNullOrEmpty(Failed) ? "" : " (" + Failed + ")") + " — treat this as unknown, not as clean";
                    var bits = new System.Collections.Generic.List<string>();
                    if (Miscounts > 0) bits.Add(Miscounts + (Miscounts == 1 ? " count is" : " counts are") + " out of date");
                    if (Orphans > 0) bits.Add(Orphans + (Orphans == 1 ? " tag is" : " tags are") + " not on their block");
                    if (Mismatches > 0) bits.Add(Mismatches + (Mismatches == 1 ? " tag names" : " tags name") + " a different item than it sits on");
                    if (CouldNotJudge > 0) bits.Add(CouldNotJudge + " could NOT be judged");
                    if (Estimates > 0) bits.Add(Estimates + " estimated (bad hatch)");
                    if (Unlisted > 0) bits.Add(Unlisted + " more not listed");
                    // With nothing to report the sentence is a plain pass. HandleWarning is only
                    // appended on the joined branch below, so neither pass sentence carries it.
                    if (bits.Count == 0) return "Tags check out ✓";
                    // When the only entry is estimates, the tags still count as passing and the
                    // estimate count is added as a suffix.
                    if (bits.Count == 1 && Estimates > 0 && Total == 0 && CouldNotJudge == 0)
                        return "Tags check out ✓ · " + Estimates + " estimated (bad hatch)";
                    string s = string.Join(" · ", bits.ToArray());
                    if (!string.IsNullOrEmpty(HandleWarning)) s += " · " + HandleWarning;
                    return s;
                }
            }

            /// <summary>
            /// Readonly reference: the list can be filled but never replaced.
            /// </summary>
            public readonly System.Collections.Generic.List<TagFault> Faults = new System.Collections.Generic.List<TagFault>();
        }

        /// <summary>
        /// Snapshot of one wire: its vertex points, the handle of its tag, and member strings.
        /// </summary>
        private class WireGhost { public Point3d[] Verts; public string TagHandle; public List<string> Members; }

        /// <summary>
        /// Set of grid cell keys for instance points. It is built at once from a given list, or
        /// built lazily from the database and transaction on the first read of Cells.
        /// </summary>
        private class InstGrid
        {
            private System.Collections.Generic.HashSet<long> _cells;
            private bool _tried;
            private readonly Database _db;
            private readonly Transaction _tr;
            /// <summary>
            /// Eager form: _tried is set here, so Cells never scans the drawing.
            /// </summary>
            public InstGrid(List<InstAt> inst) { _cells = Build(inst); _tried = true; }
            /// <summary>
            /// Lazy form: stores the database and transaction only. They must still be usable when
            /// Cells is first read.
            /// </summary>
            public InstGrid(Database db, Transaction tr) { _db = db; _tr = tr; }
            public System.Collections.Generic.HashSet<long> Cells
            {
                get
                {
                    // _tried makes the scan run at most once. A failed scan also caches null, so
                    // it is not retried.
                    if (_tried) return _cells;
                    _tried = true;
                    try
                    {
                        var ge = new GroupEvidence();
                        // Passes null for both the callback and the suspect list. Only the
                        // instances collected in ge are used.
                        CoverageIn(_db, _tr, (Func<Entity, string, string>)null, (List<SuspectTag>)null, ge);
                        _cells = Build(ge.Inst);
                    }
                    catch { _cells = null; }
                    return _cells;
                }
            }
            /// <summary>
            /// Maps each instance point to its CellKey. Points that share a cell collapse into one
            /// entry. A null list gives null.
            /// </summary>
            private static System.Collections.Generic.HashSet<long> Build(List<InstAt> inst)
            {
                if (inst == null) return null;
                var s = new System.Collections.Generic.HashSet<long>();
                foreach (var r in inst) s.Add(CellKey(r.P.X, r.P.Y));
                return s;
            }
        }

        /// <summary>
        /// Xorshift32 generator seeded from a coordinate, so the same point always yields the same
        /// sequence.
        /// </summary>
        private class Wobble
        {
            private uint _s;
            public Wobble(double x, double y)
            {
                // Each coordinate is scaled and truncated to a long, and the low 32 bits are XORed
                // together. For example, x=1.0 and y=0 give the seed 73856093.
                long bx = (long)(x * 73856093.0), by = (long)(y * 19349663.0);
                _s = (uint)bx ^ (uint)by;
                // Xorshift stays at zero forever once its state is zero, so a zero seed is
                // replaced with a fixed non-zero one.
                if (_s == 0) _s = 2463534242u;
            }
            public double Next()
            {
                // Shifts of 13, 17 and 5 advance the 32-bit state, and uint arithmetic wraps
                // instead of throwing.
                _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5;
                // Keeps the last five decimal digits, so the result lies from 0 to 0.99999 in
                // steps of 0.00001.
                return (_s % 100000) / 100000.0;
            }
        }

        /// <summary>
        /// Verdict on one tag's wire: the tag and wire ids, the wire points, a worn value, and
        /// whether the wire has the old form.
        /// </summary>
        internal sealed class WireVerdict
        {
            public ObjectId TagId, WireId;
            public List<Point3d> Pts;
            public string Worn;
            public bool OldForm;
        }

        /// <summary>
        /// Details of one wire move, including the tag, the item, the member strings and paired id
        /// lists. The lists start empty, not null.
        /// </summary>
        internal sealed class WireMove
        {
            public ObjectId TagId, WireId;
            public string TagHandle, Pid, Pname;
            public List<string> Members = new List<string>();
            public List<Point3d> Pts = new List<Point3d>();
            public int OtherItem, Tagged;
            public string TaggedName;
            public bool LineGone;
            public List<string> Left = new List<string>(); public List<ObjectId> LeftIds = new List<ObjectId>();
            public List<string> Reach = new List<string>(); public List<ObjectId> ReachIds = new List<ObjectId>();
        }

        /// <summary>
        /// Record of one applied heal. It has an optional map point, the rule used, the wire
        /// vertices, and a long and a short message.
        /// </summary>
        public class HealedNote
        {
            public ObjectId TagId;
            public bool HasPoint;
            public double X, Y;
            public string Rule;
            public Point3d[] Wire;
            public string Say = ""; public string Short = "";
        }

        /// <summary>
        /// Result of reading one group. Alive starts as an empty array rather than null, so length
        /// checks are safe before it is filled.
        /// </summary>
        private class GroupRead
        {
            public bool Ok;
            public ObjectId SpineId, TagId;
            public string TagHandle;
            public int AliveCount, Deleted, Unresolved, Unread;
            public List<string> Members = new List<string>();
            public bool[] Alive = new bool[0];
            public List<Point3d> Verts;
            public bool Parallel;
            public string Pid, Pname, VSlug;
        }

        internal class Flag { public DBObject Obj; public Document Doc; }

        /// <summary>
        /// Spacing inputs and result. Tags and Ids are positional lists that are read together by
        /// index.
        /// </summary>
        internal sealed class SpacingRead
        {
            /// <summary>
            /// Turns indexes into ids and silently skips any index outside Ids. For example, with 3
            /// ids, the indexes {0, 5, -1, 2} give Ids[0] and Ids[2]. A null input gives an empty
            /// list.
            /// </summary>
            public System.Collections.Generic.List<ObjectId> IdsOf(System.Collections.Generic.IEnumerable<int> idx)
            {
                var o = new System.Collections.Generic.List<ObjectId>();
                if (idx != null) foreach (int i in idx) if (i >= 0 && i < Ids.Count) o.Add(Ids[i]);
                return o;
            }
            public readonly System.Collections.Generic.List<LandscapeSuite.Core.TagSpacing.Tag> Tags = new System.Collections.Generic.List<LandscapeSuite.Core.TagSpacing.Tag>();
            public readonly System.Collections.Generic.List<ObjectId> Ids = new System.Collections.Generic.List<ObjectId>();
            public LandscapeSuite.Core.TagSpacing.Rules Rules = new LandscapeSuite.Core.TagSpacing.Rules();
            public LandscapeSuite.Core.TagSpacing.Verdict Verdict = new LandscapeSuite.Core.TagSpacing.Verdict();
            public string Sig = "";
        }

        /// <summary>
        /// Cached quad for an object together with the position, scale, rotation and content it was
        /// computed from. A change in any of these makes the cached Quad stale.
        /// </summary>
        private sealed class QuadMemo { public double X, Y, Sc, Rot; public ObjectId Content; public double[] Quad; }

        private class TagGeom
        {
            public ObjectId Id;
            public string Name;
            public Point3d Arrow;
            public Point3d BubCtr;
            public List<Point3d[]> Segs;
            public double[] Bub;
        }

        /// <summary>
        /// Coordinate-tag look. The defaults are replaced one by one from project settings. If a
        /// later read throws, the settings already read stay applied and the rest keep their
        /// defaults.
        /// </summary>
        internal sealed class CoordLook
        {
            public string Prefix = "E-", BubbleName = "Plain Box";
            public int Decimals = 4;
            public double InkMm = 2.0;

            public static CoordLook Load()
            {
                var l = new CoordLook();
                try
                {
                    l.Prefix = LandscapeSuite.Core.SetOut.CoordFormat.NormalPrefix(Db.GetSetting("pj_coord_prefix"));
                    l.Decimals = LandscapeSuite.Core.SetOut.CoordFormat.DecimalsOf(Db.GetSetting("pj_coord_decimals"));
                    l.InkMm = LandscapeSuite.Core.SetOut.CoordFormat.InkOf(Db.GetSetting("pj_coord_ink_mm"));
                }
                catch { }
                return l;
            }
        }

        internal sealed class CoordLayTag
        {
            public Point3d Arrow;
            public double Angle;
            public double Len;
            public double Land;
            public int Side;
            public string East;
            public string North;
            public System.Collections.Generic.List<string> Stamp;
        }

        /// <summary>
        /// Ready requires a template and a run that is not native.
        /// </summary>
        internal sealed class CoordLayRun
        {
            public ObjectId Template = ObjectId.Null;
            public Point3d TemplateArrow;
            public bool Native;
            public double[] ShiftR, ShiftL;
            public int Copied, Corrected, ByCommand;
            public bool Ready { get { return !Native && !Template.IsNull; } }
            /// <summary>
            /// A negative side means left, and zero or positive means right. A side is known once
            /// its shift array is set.
            /// </summary>
            public bool Knows(int side) { return side < 0 ? ShiftL != null : ShiftR != null; }
        }

        /// <summary>
        /// User styling. Fields whose Eff property multiplies by AnnoSettings.CellUnitMm hold
        /// values in cell units. HeightMmEff instead converts metres directly.
        /// </summary>
        public class Prefs
        {
            public double SizeMm = 2.5;
            public string Template = "code";   // code | code_qty | name_code | name_code_qty
            public string Shape = "rect";
            public string Arrow = "";
            public double ArrowMm = 3.0;
            public string ArrowUnit = "mm";
            public double LandingMm = 8.0;
            public string LandingUnit = "mm";
            public bool MixDirections = true;

            public double LandingMmEff { get { return LandingMm * AnnoSettings.CellUnitMm(); } }

            public double LandingMinMm, LandingMaxMm; // 0 = not given → 0.5× / 2.5× the preferred
            public bool SizeCustom;
            public double TagHeightMm = 0; // 0 = use height.
            public double ArrowMmEff   { get { return ArrowMm   * AnnoSettings.CellUnitMm(); } }
            /// <summary>
            /// A given minimum is capped at the preferred length. Otherwise it is half of it. With
            /// a cell factor of 1 and LandingMm=8, a minimum of 0 gives 4, and a minimum of 10
            /// gives min(10, 8) = 8.
            /// </summary>
            public double LandingMinEff { get { double p = LandingMmEff, m = LandingMinMm * AnnoSettings.CellUnitMm(); return m > 0 ? Math.Min(m, p) : p * 0.5; } }
            /// <summary>
            /// A given maximum is raised to at least the preferred length. Otherwise it is 2.5
            /// times the preferred length. With LandingMm=8, a maximum of 0 gives 20, and a maximum
            /// of 6 gives 8.
            /// </summary>
            public double LandingMaxEff { get { double p = LandingMmEff, m = LandingMaxMm * AnnoSettings.CellUnitMm(); return m > 0 ? Math.Max(m, p) : p * 2.5; } }
            /// <summary>
            /// Same rules as the Eff pair, without the cell-unit factor.
            /// </summary>
            public double LandingMinPlain { get { double p = LandingMm, m = LandingMinMm; return m > 0 ? Math.Min(m, p) : p * 0.5; } }
            public double LandingMaxPlain { get { double p = LandingMm, m = LandingMaxMm; return m > 0 ? Math.Max(m, p) : p * 2.5; } }
            public string WireStyle = "straight";
            public double WireMm = 4.0;
            public double MoveM = 0.5;
            public double MoveMmEff { get { return MoveM * AnnoSettings.CellUnitMm(); } }
            public double MinSpacingM = 0.3;
            public string Layer  = "L-ANNO-CALLOUT";
            public double HeightMm = 2.5;
            public string HeightUnit = "mm";
            /// <summary>
            /// Metres become millimetres by multiplying by 1000, so 0.0025 m gives 2.5. Any other
            /// unit string is taken as millimetres.
            /// </summary>
            public double HeightMmEff { get { return HeightUnit == "m" ? HeightMm * 1000.0 : HeightMm; } }
            public string TagHeightUnit = "mm";
            public double TagHeightMmEff { get { return TagHeightMm * AnnoSettings.CellUnitMm(); } }
            /// <summary>
            /// A positive tag height wins. Otherwise HeightMmEff is used, and 2.5 is the fallback
            /// when that is not positive either.
            /// </summary>
            public double BaseHeightMm
            {
                get
                {
                    double t = TagHeightMmEff;
                    if (t > 0) return t;
                    return HeightMmEff > 0 ? HeightMmEff : 2.5;
                }
            }
        }

        /// <summary>
        /// Lookup tables for one run. Their key rules differ: Code and Tpl use the default
        /// case-sensitive comparer, Vars, Qty and Area ignore case, and CodeBySlug and LoneVariant
        /// are ordinal.
        /// </summary>
        internal class Ctx
        {
            public Prefs P;
            public Dictionary<string, string> Code = new Dictionary<string, string>();
            public Dictionary<string, HashSet<string>> Vars = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> CodeBySlug = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> LoneVariant = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, int> Qty = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, double> Area = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Tpl = new Dictionary<string, string>();
        }

        /// <summary>
        /// Resolved drawing resources. A root kit may hold variants by kind in ByKind. Each variant
        /// points back through Root, and R resolves to the root from any kit.
        /// </summary>
        internal class Kit
        {
            public ObjectId Bubble, CodeAttDef, QtyAttDef;
            public ObjectId Layer, Style;
            public double Th, LandingDwg, MoveDwg;
            public Prefs P;
            public Database Owner;
            public string BubbleId;
            public double BlockScale = 1.0;
            public Dictionary<string, Kit> ByKind;
            public Kit Root;
            private Kit R { get { return Root ?? this; } }

            /// <summary>
            /// With no variants every item gets the root kit. Otherwise the item's kind picks the
            /// variant.
            /// </summary>
            public Kit ForItem(string pid) { Kit r = R; return (r.ByKind == null || r.ByKind.Count == 0) ? r : r.ForKind(BubbleKinds.KindOfItem(pid)); }
            public Kit ForKind(string kind)
            {
                Kit r = R, k;
                // Falls back to the root for a null or empty kind, an unknown kind, or a null
                // entry.
                return (r.ByKind != null && !string.IsNullOrEmpty(kind) && r.ByKind.TryGetValue(kind, out k) && k != null) ? k : r;
            }
            /// <summary>
            /// Picks the kit whose bubble matches the leader's block content. If reading
            /// BlockContentId throws, or nothing matches, the root is returned.
            /// </summary>
            public Kit ForTag(MLeader ml)
            {
                Kit r = R;
                if (r.ByKind == null || r.ByKind.Count == 0 || ml == null) return r;
                ObjectId bc; try { bc = ml.BlockContentId; } catch { return r; }
                if (bc == r.Bubble) return r;
                foreach (Kit k in r.ByKind.Values)
                    if (k != null && k.Bubble == bc) return k;
                return r;
            }
            /// <summary>
            /// The root comes first, then each distinct variant. Kit does not override Equals, so
            /// Contains compares references.
            /// </summary>
            public List<Kit> Worn()
            {
                Kit r = R; var l = new List<Kit> { r };
                if (r.ByKind != null)
                    foreach (Kit k in r.ByKind.Values)
                        if (k != null && !l.Contains(k)) l.Add(k);
                return l;
            }
            /// <summary>
            /// True when any kit returned by Worn has a quantity attribute definition.
            /// </summary>
            public bool AnyQty
            {
                get { foreach (Kit k in Worn()) if (!k.QtyAttDef.IsNull) return true; return false; }
            }

            /// <summary>
            /// The shallow MemberwiseClone means the variant shares the LayerIds dictionary with
            /// its source. Root is set to R and ByKind is cleared, so a variant made from a variant
            /// still points at the top root and variants never nest.
            /// </summary>
            internal Kit Variant(ObjectId bubble, ObjectId code, ObjectId qty, ObjectId style,
                                 double scale, string styleName, string id)
            {
                Kit v = (Kit)MemberwiseClone();
                v.Bubble = bubble; v.CodeAttDef = code; v.QtyAttDef = qty;
                v.Style = style; v.BlockScale = scale; v.StyleNameUsed = styleName; v.BubbleId = id;
                v.ByKind = null; v.Root = R;
                return v;
            }
            public readonly Dictionary<string, ObjectId> LayerIds = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            public string StyleNameUsed = "LS_CALLOUT";
        }

        private class Pending
        {
            public string Pid, Pname, Vkey = "";
            public Point3d Arrow;
            public ObjectId Id;
            public string Handle;
        }

        /// <summary>
        /// Values computed once for a tag session: axes, dogleg, bubble half sizes, the landing
        /// range, text heights, and the half width per kind.
        /// </summary>
        public class ComputedTagSession
        {
            internal object C, K;
            public Vector3d X, Y;
            public double Dogleg;
            public double BubbleHalfW, BubbleHalfH;
            public double LenPref, LenMin, LenMax;
            public double TextH;
            public ObjectId AttStyle; public double AttTextH;
            public double[] BubExt;
            internal readonly Dictionary<string, double> KindHalfW = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Index for hover lookup. Handles and quantity keys ignore case, and arrows are kept as
        /// pairs of point and string.
        /// </summary>
        internal sealed class HoverTagIndex
        {
            public readonly Dictionary<string, string> ByHandle = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<KeyValuePair<Point3d, string>> Arrows = new List<KeyValuePair<Point3d, string>>();
            public readonly Dictionary<string, string> Qty = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public int Tags, AreaTagsUnnamed;
        }

        private sealed class RelayTag
        {
            public ObjectId Id;                                           // MLeader to reposition
            public Point3d Arrow, Bend, Pos;                              // arrow endpoint · dogleg elbow · MText position
            public Vector3d DogDir;
            public double Bhw, Dog;
            public string Name;
        }

        /// <summary>
        /// Placed counts the missed tags and Covered does not. For example, Direct 3, Group 2, Area
        /// 1 and Missed 4 give Placed 10 and Covered 6.
        /// </summary>
        public class CoverCounts
        {
            public int Direct, Group, Area, Missed, Overlay, Frozen;
            public int MissedBlocks, MissedAreas, MissedRuns;
            public int Placed { get { return Direct + Group + Area + Missed; } }
            public int Covered { get { return Direct + Group + Area; } }
        }

        /// <summary>
        /// Inst stays null until a scan fills it, and InstGrid.Build turns a null list into null
        /// cells.
        /// </summary>
        private class GroupEvidence
        {
            public List<InstAt> Inst;
            public int Tags;
            public readonly List<ObjectId> Spines = new List<ObjectId>();
            public readonly List<ObjectId> Wires = new List<ObjectId>();
        }

        /// <summary>
        /// A tag suspected of naming a different item than the one it sits on, or one whose target
        /// is gone. It carries optional relink data and the ids it sits on.
        /// </summary>
        public class SuspectTag
        {
            public string Why;
            public string TagPid, TagSlug, TagName;
            public string OnPid, OnName;
            public string Worn;
            public bool HasPoint;
            public double X, Y;
            public string Note;
            public ObjectId TagId;
            public bool IsArea, IsCount;
            public bool TargetGone;
            public bool ByHandle;
            public string RelinkHandle;
            public double RelinkX, RelinkY;
            public int N = 1;
            public readonly List<ObjectId> OnIds = new List<ObjectId>();
        }

        /// <summary>
        /// One tag as read from the drawing. HasPoint and HasLive tell whether P and Live hold real
        /// positions. Owner defaults to an empty string, not null.
        /// </summary>
        private class TagAt
        {
            public ObjectId Id;
            public Point3d P, Live;
            public bool HasPoint, HasLive, IsHatchTag;
            public string Pid, Slug, Name, Hatch, Handle;
            public string Owner = "";
        }

        /// <summary>
        /// One placed instance: its insertion point, item id and name, and object id.
        /// </summary>
        private class InstAt
        {
            public Point3d P;
            public string Pid, Name;
            public ObjectId Id;
        }

        public class AdriftTag
        {
            public ObjectId TagId;       // the MLEADER — what moves
            public ObjectId SubjectId;   // the polyline or block it names
            public bool IsArea;
            public bool IsBlock;
            public string SubjectHandle = "";
            public string Note = "";
        }
    }
}
