using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Follow;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// The rings: every first course around the shape, each ring its own pick of item,
    /// course count and soldier/stretcher.
    /// </summary>
    public static class LayingRings
    {
        public const string WithPrefix = "RingWith";
        public const string CoursesPrefix = "RingCourses";
        public const string SoldierPrefix = "RingSoldier";
        public const string StretcherPrefix = "RingStretcher";
        public const string OutPrefix = "RingOut";
        public const string AddKey = "RingAdd";
        public const string MiddleTile = "MiddleTile";
        public const string MiddleEmpty = "MiddleEmpty";
        public const string MiddlePlanting = "MiddlePlanting";
        public const string AddRing = "＋ Ring";
        public const string RingsKey = "Rings";
        public const string MiddleKey = "The Middle";
        public const string PickItsItem = "Pick Its Item";
        public const double CoursesStep = 1d;

        /// <summary>
        /// Keys are 1-based on the wire: index 0 gives "RingWith1", so IndexOf's i - 1 reverses it.
        /// </summary>
        public static string Key(string prefix, int i) =>
            prefix + (i + 1).ToString(Inv);

        /// <summary>The ring index the key names, or -1 when it names a different prefix or no ring 1-6.</summary>
        public static int IndexOf(string key, string prefix)
        {
            // The prefix match ignores case, so "ringwith2" names ring 2 just as "RingWith2" does.
            if (key == null || !key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return -1;
            // NumberStyles.None rejects signs and spaces, so "RingWith+1" and "RingWith 1" give -1
            // as well as "RingWith0" and "RingWith7".
            return int.TryParse(key.Substring(prefix.Length), NumberStyles.None, Inv, out int i)
                   && i >= 1 && i <= 6 ? i - 1 : -1;
        }

        public static bool IsRingWith(string key) => IndexOf(key, WithPrefix) >= 0;
        public static bool IsCourses(string key) => IndexOf(key, CoursesPrefix) >= 0;

        /// <summary>Put one ring in the shape when it has none.</summary>
        public static void Ensure(LayShapeValues s)
        {
            if (s == null) return;
            if (s.RingList == null) s.RingList = new List<LayRingValues>();
            if (s.RingList.Count == 0) s.RingList.Add(new LayRingValues());
        }

        /// <summary>The picked shape when the rings edit applies to it; null otherwise.</summary>
        private static LayShapeValues OnRings(LayingRun r)
        {
            var s = LayingShapes.Picked(r);
            return s != null && !s.Removing && s.Fill == ShapeFill.Rings ? s : null;
        }

        private static void Touch(LayShapeValues s)
        {
            // Only a shape that has been laid is marked Changed; edits to an unlaid shape leave
            // the flag alone.
            if (s.Placed) s.Changed = true;
        }

        /// <summary>＋ Ring: a new ring at the end, up to six.</summary>
        public static void Add(LayingRun r)
        {
            var s = OnRings(r);
            // Six is the ring limit, the same 1-6 range IndexOf accepts and Acts builds keys for.
            if (s == null || s.RingList.Count >= 6) return;
            s.RingList.Add(new LayRingValues());
            Touch(s);
        }

        /// <summary>Out: take a ring out; the last one stays.</summary>
        public static void Out(LayingRun r, int i)
        {
            var s = OnRings(r);
            // A shape always keeps at least one ring; taking out the only ring does nothing.
            if (s == null || i < 0 || i >= s.RingList.Count || s.RingList.Count < 2) return;
            s.RingList.RemoveAt(i);
            Touch(s);
        }

        public static void SetCourses(LayingRun r, int i, double v)
        {
            var s = OnRings(r);
            if (s == null || i < 0 || i >= s.RingList.Count) return;
            // Rounds to the nearest whole course and clamps to 1-60, so 0.4 becomes 1 and 75
            // becomes 60; setting the count it already has leaves Changed untouched.
            int c = Math.Max(1, Math.Min(60, (int)Math.Round(v)));
            if (s.RingList[i].Courses == c) return;
            s.RingList[i].Courses = c;
            Touch(s);
        }

        public static void SetLay(LayingRun r, int i, BorderLay lay)
        {
            var s = OnRings(r);
            if (s == null || i < 0 || i >= s.RingList.Count) return;
            var ring = s.RingList[i];
            // Picking the lay the ring already has clears it back to null, so the ring falls back
            // to its item's own default; picking the other one switches straight over.
            ring.Lay = ring.Lay == lay ? (BorderLay?)null : lay;
            Touch(s);
        }

        /// <summary>Choosing a ring's item: its key and name; an answer that matches
        /// already isn't a change.</summary>
        public static bool SetWith(LayingRun r, int i, string key, string name)
        {
            var s = OnRings(r);
            if (s == null || i < 0 || i >= s.RingList.Count) return false;
            var ring = s.RingList[i];
            // Returns true even when nothing changed, so the caller can tell "ring exists and
            // holds this pick" apart from "no ring or no Rings shape to edit".
            if (ring.With == key && ring.WithName == name) return true;
            ring.With = key;
            ring.WithName = name;
            Touch(s);
            return true;
        }

        public static void SetMiddle(LayingRun r, ShapeFill f)
        {
            var s = OnRings(r);
            // Rings is refused as a middle, since a ring shape cannot be its own centre, and so is
            // a middle that MiddleBuilt rejects; choosing the current middle again is a no-op.
            if (s == null || f == ShapeFill.Rings || !MiddleBuilt(f) || s.Middle == f) return;
            // Crossing the planting line is a different item, so the old pick goes.
            if ((s.Middle == ShapeFill.Planting) != (f == ShapeFill.Planting))
            {
                s.With = null;
                s.WithName = null;
                s.PlantDraws = "";
                s.PlantPerM2 = 0;
            }
            s.Middle = f;
            Touch(s);
        }

        /// <summary>A centre the rings are built with: another tile, an empty patch, or
        /// planting by its own items.</summary>
        public static bool MiddleBuilt(ShapeFill f) =>
            f == ShapeFill.AnotherTile || f == ShapeFill.LeftEmpty
            || (f == ShapeFill.Planting && LayingMotifs.Takes(ShapeFill.Planting));

        /// <summary>A Rings shape with a planted middle.</summary>
        public static bool PlantedMiddle(LayShapeValues s) =>
            s != null && s.Fill == ShapeFill.Rings && s.Middle == ShapeFill.Planting;

        /// <summary>
        /// Maps a position in MiddleActs, MiddleWords and MiddleTips to its fill; those arrays must
        /// keep the order tile, empty, planting for MiddleOf and MiddleIndex to agree.
        /// </summary>
        public static ShapeFill MiddleOf(int i) => i == 2 ? ShapeFill.Planting
                                                  : i == 1 ? ShapeFill.LeftEmpty
                                                  : ShapeFill.AnotherTile;
        /// <summary>
        /// Any fill that is neither Planting nor LeftEmpty reads as index 0, including Rings
        /// itself.
        /// </summary>
        public static int MiddleIndex(ShapeFill f) => f == ShapeFill.Planting ? 2
                                                     : f == ShapeFill.LeftEmpty ? 1 : 0;

        /// <summary>The course count of the ring a Courses key names; 1 when there is none.</summary>
        public static double NumberOf(LayingRun r, string key)
        {
            var s = LayingShapes.Picked(r);
            int i = IndexOf(key, CoursesPrefix);
            // Falls back to 1, the least course count, when no shape is picked or the key names no
            // existing ring.
            return s != null && i >= 0 && s.RingList != null && i < s.RingList.Count
                ? s.RingList[i].Courses : 1;
        }

        private static LayAct A(string k, string w, LayActKind kind, Action<LayingRun, LayActContext> ap) =>
            new LayAct { Key = k, Words = w, Part = LayPart.Shape, Panel = "Shape", Kind = kind, Apply = ap, Slide = true };

        /// <summary>Every act the rings use, by key; the ring keys carry the index (1-6).</summary>
        public static LayAct ActOf(string key)
        {
            if (string.Equals(key, AddKey, StringComparison.OrdinalIgnoreCase))
                return A(AddKey, AddRing, LayActKind.Value, (r, c) => Add(r));
            for (int m = 0; m < MiddleActs.Length; m++)
                if (string.Equals(key, MiddleActs[m], StringComparison.OrdinalIgnoreCase))
                {
                    // Copied to a local so each lambda captures its own fill rather than the loop
                    // counter m.
                    ShapeFill f = MiddleOf(m);
                    return A(MiddleActs[m], "Middle " + MiddleWords[m], LayActKind.Value,
                             (r, c) => SetMiddle(r, f));
                }

            int i;
            // The item key gives an Opens act with no Apply; the pick is made elsewhere and comes
            // back through SetWith.
            if ((i = IndexOf(key, WithPrefix)) >= 0)
                return A(Key(WithPrefix, i), "Ring " + (i + 1).ToString(Inv) + "'s Item",
                         LayActKind.Opens, null);
            // k is a fresh copy of i per branch; capturing i itself would make every lambda read
            // whatever i last held.
            if ((i = IndexOf(key, CoursesPrefix)) >= 0)
                { int k = i; return A(Key(CoursesPrefix, k), "Ring " + (k + 1).ToString(Inv) + "'s Courses", LayActKind.Number, (r, c) => SetCourses(r, k, c.Number)); }
            if ((i = IndexOf(key, SoldierPrefix)) >= 0)
                { int k = i; return A(Key(SoldierPrefix, k), "Ring " + (k + 1).ToString(Inv) + " Soldier", LayActKind.Value, (r, c) => SetLay(r, k, BorderLay.Soldier)); }
            if ((i = IndexOf(key, StretcherPrefix)) >= 0)
                { int k = i; return A(Key(StretcherPrefix, k), "Ring " + (k + 1).ToString(Inv) + " Stretcher", LayActKind.Value, (r, c) => SetLay(r, k, BorderLay.Stretcher)); }
            if ((i = IndexOf(key, OutPrefix)) >= 0)
                { int k = i; return A(Key(OutPrefix, k), "Take Ring " + (k + 1).ToString(Inv) + " Out", LayActKind.Value, (r, c) => Out(r, k)); }
            return null;
        }

        public static IEnumerable<LayAct> Acts()
        {
            yield return ActOf(AddKey);
            foreach (string m in MiddleActs) yield return ActOf(m);
            // Yields 1 + 3 + 5 × 6 = 34 acts, all six rings' keys even when fewer rings exist; the
            // setters ignore indexes past the ring count.
            foreach (string p in new[] { WithPrefix, CoursesPrefix, SoldierPrefix, StretcherPrefix, OutPrefix })
                for (int i = 0; i < 6; i++) yield return ActOf(Key(p, i));
        }

        /// <summary>What the shape's rings read in its panel, from the rings the plan
        /// found, and the items still to pick.</summary>
        public static string Summary(LayShapeValues s, RingsPlan plan = null)
        {
            if (s == null || s.RingList == null || s.RingList.Count == 0)
                return "no ring yet: ＋ Ring in the slide-out";
            // Items still to pick come first; piece counts are only shown once every ring has an
            // item.
            int toPick = s.RingList.Count(g => string.IsNullOrEmpty(g.With));
            string rings = s.RingList.Count == 1 ? "1 ring" : s.RingList.Count.ToString(Inv) + " rings";
            if (toPick > 0)
                return rings + " · " + (toPick == 1 ? "1 to pick" : toPick.ToString(Inv) + " to pick")
                       + ": the slide-out ▾";
            string pieces = plan != null && plan.Rings.Count > 0
                ? string.Join(" + ", plan.Rings.Where(r => r.Refused == null)
                                                .Select(r => r.Pieces.ToString("N0", Inv)).ToArray())
                : "";
            // "to the centre" shows when the plan left no middle and at least one ring reached the
            // centre.
            return rings + (pieces.Length > 0 ? " · " + pieces : "")
                   + (plan != null && plan.Middle.Count == 0
                      && plan.Rings.Any(r => r.ToCentre) ? " · to the centre" : "");
        }

        /// <summary>Each ring's own card, laying and course count, in ring order, the
        /// shape's CurveRule on every ring.</summary>
        public static List<RingIn> Inputs(LayShapeValues s,
                                          Func<string, LaySpec> specOf,
                                          CurveRule curves = CurveRule.ByUnit)
        {
            var all = new List<RingIn>();
            if (s == null || s.RingList == null) return all;
            foreach (var g in s.RingList)
            {
                LaySpec spec = null;
                if (!string.IsNullOrEmpty(g.With) && specOf != null)
                    try { spec = specOf(g.With); } catch { spec = null; }
                // Null item key and name go out as empty strings, so RingIn never carries null
                // text.
                all.Add(new RingIn { With = g.With ?? "", Name = g.WithName ?? "", Spec = spec,
                                     Courses = g.Courses, Lay = g.Lay, Curves = curves });
            }
            return all;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static readonly string[] LayWords = { "Soldier", "Stretcher" };
        public static readonly string[] MiddleWords = { "Another Tile", "Left Empty", "Planting" };
        public static readonly string[] MiddleActs = { MiddleTile, MiddleEmpty, MiddlePlanting };
        public static readonly string[] MiddleTips =
        {
            "Another tile in the middle: Middle on the panel picks it, laid on its own (centred)",
            "Nothing in the middle: a hole",
            "A planted middle is a bed: Middle on the panel picks its plant (Softscape), drawn as its card's Draw As"
        };
    }

    // ----- the Field card: how a shape's first course runs from where it starts -----
    public sealed class LayFieldValues
    {
        /// <summary>A direction that follows the edges or a pattern.</summary>
        public static bool IsFollow(LayDirection d) => d >= LayDirection.FollowTheEdges;

        /// <summary>The pattern answer a direction names; empty for the rest.</summary>
        public static string PatternOf(LayDirection d)
        {
            switch (d)
            {
                case LayDirection.Circular: return "circular";
                case LayDirection.Arcs: return "arcs";
                case LayDirection.Scallops: return "scallops";
                case LayDirection.FollowACurve: return "curve";
            }
            return "";
        }

        /// <summary>The direction a pattern answer names; anything else follows the edges.</summary>
        public static LayDirection DirOfPattern(string p)
        {
            switch (p)
            {
                case "circular": return LayDirection.Circular;
                case "arcs": return LayDirection.Arcs;
                case "scallops": return LayDirection.Scallops;
                case "curve": return LayDirection.FollowACurve;
            }
            // Unknown, null or empty answers all fall back to following the edges.
            return LayDirection.FollowTheEdges;
        }

        public LayDirection Direction;
        public double Angle;
        public int DirEdge = -1;
        public LayStart Start;
        public int Edge = -1;
        public LayPt? Point;
        public string Tree;
        public int RlSeed = 1234;
        public bool BestTaken;
        public LayMixChoice Mix;
        public FollowChoice Follow;
        public string LaidOn;

        public LayFieldValues Clone()
        {
            // MemberwiseClone shares references, so Mix and Follow are copied here to keep the
            // clone's choices apart from the original's.
            var c = (LayFieldValues)MemberwiseClone();
            c.Mix = Mix != null ? Mix.Copy() : null;
            c.Follow = Follow != null ? Follow.Copy() : null;
            return c;
        }

        /// <summary>The persisted codes, and their readers.</summary>
        public static readonly string[] DirCodes =
            { "0", "90", "45", "edge", "custom", "hand", "follow", "follow", "follow", "follow", "follow" };
        public static readonly string[] StartCodes = { "edge", "point", "centred", "best", "hand", "tree" };
        /// <summary>
        /// DirCode and StartCode throw if the enum value has no entry in its array.
        /// </summary>
        public string DirCode => DirCodes[(int)Direction];
        public string StartCode => StartCodes[(int)Start];
        public static LayDirection DirOf(string code)
        {
            // "follow" matches its first entry, so a read-back follow direction comes back as the
            // first follow direction, not the saved one.
            int i = Array.IndexOf(DirCodes, code ?? "");
            // Null or unknown codes read as Zero.
            return i >= 0 ? (LayDirection)i : LayDirection.Zero;
        }
        public static LayStart StartOf(string code)
        {
            int i = Array.IndexOf(StartCodes, code ?? "");
            // A stored "hand" start is read back as Point.
            if (i == (int)LayStart.ByHand) i = (int)LayStart.Point;
            return i >= 0 ? (LayStart)i : LayStart.Edge;
        }
    }

    // ----- the Band card: where a border draws around the area, and one run's answers -----
    public sealed class LayBandValues
    {
        public string Item;
        public BandWhere Where = BandWhere.None;
        public int Rows = 1;
        public BorderLay? Runs;
        public BorderCorner? Corner;
        public CurveRule Curves;
        public double? JointMax;
        public bool? CutToSize;
        public bool? CornerUnit;
        public FieldFit TooShort;
        public BandSits Sits;
        /// <summary>No unit assigned to a run.</summary>
        public const string SeamNone = "none";
        /// <summary>An answer that names a real strip, so it counts as having a band.</summary>
        public static bool SeamHasBand(string answer) =>
            !string.IsNullOrEmpty(answer) && answer != SeamNone && answer != "off";
        public HashSet<string> Swapped = new HashSet<string>();
        public HashSet<string> On = new HashSet<string>();
        public HashSet<string> Off = new HashSet<string>();
        public Dictionary<string, string> Seams = new Dictionary<string, string>();
        public Dictionary<string, string> Steps = new Dictionary<string, string>();
        public List<List<LayPt>> Drawn = new List<List<LayPt>>();

        /// <summary>True when an item is picked and the band runs somewhere.</summary>
        public bool HasBand => !string.IsNullOrEmpty(Item)
            && (Where == BandWhere.Outline || Where == BandWhere.Holes || Where == BandWhere.Seams
                || On.Count > 0 || Drawn.Count > 0 || Seams.Values.Any(SeamHasBand));

        public LayBandValues Clone()
        {
            // The sets, maps and drawn runs are rebuilt so edits to a clone never reach the
            // original; each drawn point list is copied too.
            var c = (LayBandValues)MemberwiseClone();
            c.Swapped = new HashSet<string>(Swapped);
            c.On = new HashSet<string>(On);
            c.Off = new HashSet<string>(Off);
            c.Seams = new Dictionary<string, string>(Seams);
            c.Steps = new Dictionary<string, string>(Steps);
            c.Drawn = Drawn.Select(l => new List<LayPt>(l)).ToList();
            return c;
        }

        /// <summary>The item's unit with this band's joint, cut and corner answers applied;
        /// null when there is no unit.</summary>
        public BorderUnit UnitFor(BorderUnit itemUnit)
        {
            if (itemUnit == null) return null;
            // Builds a new unit each time, so the item's own unit is never altered by a band's
            // answers.
            var u = new BorderUnit(itemUnit.Id, itemUnit.L, itemUnit.W,
                                   JointMax.HasValue && JointMax.Value > 0 ? JointMax.Value : itemUnit.JointMax,
                                   CutToSize ?? itemUnit.CutToSize)
            { Joint = itemUnit.Joint, Gap = itemUnit.Gap };
            u.HasCornerUnit = CornerUnit ?? itemUnit.HasCornerUnit;
            return u;
        }
        /// <summary>The rules' defaults when nothing is picked.</summary>
        public BorderLay EffRuns(BorderUnit itemUnit)
        {
            var u = UnitFor(itemUnit);
            // With no unit and no answer, runs fall back to stretcher and corners to mitre.
            return Runs ?? (u != null ? BorderRules.DefaultLay(u) : BorderLay.Stretcher);
        }
        public BorderCorner EffCorner(BorderUnit itemUnit)
        {
            var u = UnitFor(itemUnit);
            return Corner ?? (u != null ? BorderRules.DefaultCorner(u) : BorderCorner.Mitre);
        }
    }

    // ----- the Shapes' Piece card: how the item's own pieces set, and its own look -----
    /// <summary>One item's own joint and gap, or null to take the picked draw option's.</summary>
    public sealed class LayPieceValues
    {
        public LayJoint? JointOwn;
        public double? GapOwn;

        public LayJoint VariantJoint;
        public double VariantGap;

        /// <summary>The joint going: this item's own if set, else the picked draw option's.</summary>
        public LayJoint Joint => JointOwn ?? VariantJoint;
        /// <summary>Two Lines' mm going: this item's own if set, else the picked draw option's
        /// keyed value, else 3 mm.</summary>
        public double Gap => GapOwn ?? (VariantGap > 0 ? VariantGap : 3);
        public const double GapMin = 0.5, GapMax = 50;
        public static readonly double[] CommonGaps = { 2, 3, 5, 10 };

        /// <summary>True when the own joint, or a Two Lines own gap, differs from the draw option's.</summary>
        public bool Own => JointOwn.HasValue && JointOwn.Value != VariantJoint
                           || (Joint == LayJoint.TwoLines && GapOwn.HasValue
                               && Math.Abs(GapOwn.Value - VariantGap) > 1e-9);
        public void SetJoint(LayJoint j) => JointOwn = j;
        public void SetGap(double mm) { JointOwn = LayJoint.TwoLines;
                                        // Setting a gap also sets the joint to Two Lines, and the
                                        // gap is clamped to 0.5-50 mm, so 0.1 becomes 0.5.
                                        GapOwn = Math.Max(GapMin, Math.Min(GapMax, mm)); }
        /// <summary>
        /// A shallow copy is enough here since every field is a value or nullable value.
        /// </summary>
        public LayPieceValues Clone() => (LayPieceValues)MemberwiseClone();
    }

    // ----- the Rings: one ring's own answers, on its own row down the column -----
    /// <summary>What one of a Rings shape's rings is: an item, a course count and a
    /// bond. Lay null = the item's own default.</summary>
    public sealed class LayRingValues
    {
        public string With;
        public string WithName;
        /// <summary>Courses: 1-60.</summary>
        public int Courses = 1;
        public BorderLay? Lay;
        /// <summary>
        /// Only strings and values are held, so the shallow copy stands on its own.
        /// </summary>
        public LayRingValues Clone() => (LayRingValues)MemberwiseClone();
    }

    /// <summary>A shape in a laying area and its answers: kind, outline, fill, rings
    /// and middle, and what was laid for it.</summary>
    public sealed class LayShapeValues
    {
        public string Id;
        /// <summary>A plain name, or null.</summary>
        public string Name;
        public ShapeKind Kind = ShapeKind.Inlay;
        public ShapeOutline Outline;
        public ShapeFill Fill = ShapeFill.Rings;
        public string Centre;
        public string With;
        public int Rings = 12;
        /// <summary>The middle's own answer, kept whatever the fill is.</summary>
        public ShapeFill Middle;
        public string Grille;
        public bool LiftWholeTiles;
        public LayStart OwnStart = LayStart.Centred;
        /// <summary>The start's own spot when it's Point.</summary>
        public LayPt? OwnPoint;
        public LayDirection OwnDirection;
        public string WithName;
        /// <summary>The rings, in order; empty until one is added.</summary>
        public List<LayRingValues> RingList = new List<LayRingValues>();
        public MotifRun Motif;
        public string PlantDraws = "";
        public double PlantPerM2;
        public List<string> RingHatches = new List<string>();
        public string FillHatch;
        public bool Removing;
        public string Refused;
        public List<LayPt> Loop = new List<LayPt>();
        public List<LayPt> Drawn = new List<LayPt>();
        public string MovedSinceLaid;
        public List<string> Lines = new List<string>();
        public bool DirAsField = true;
        public string PickedLine;
        public List<double[]> Arcs = new List<double[]>();
        public List<LayPt> LineLoop = new List<LayPt>();
        public double[] PickedCircle;
        public int HeldBy;
        /// <summary>Set when a shape that has been laid is edited.</summary>
        public bool Changed;
        /// <summary>Whether anything has been laid for this shape.</summary>
        public bool Placed => Lines != null && Lines.Count > 0;

        public LayShapeValues Clone()
        {
            // Every list and array is rebuilt, a null one becoming empty, so a clone can be edited
            // freely; Motif is still shared with the original.
            var c = (LayShapeValues)MemberwiseClone();
            c.Loop = new List<LayPt>(Loop);
            c.Drawn = new List<LayPt>(Drawn ?? new List<LayPt>());
            c.Lines = new List<string>(Lines ?? new List<string>());
            c.Arcs = (Arcs ?? new List<double[]>()).Select(a => (double[])a.Clone()).ToList();
            c.LineLoop = new List<LayPt>(LineLoop ?? new List<LayPt>());
            c.PickedCircle = PickedCircle != null ? (double[])PickedCircle.Clone() : null;
            // Each ring is cloned too, so changing a copied ring leaves the original shape's ring
            // alone.
            c.RingList = (RingList ?? new List<LayRingValues>()).Select(r => r.Clone()).ToList();
            c.RingHatches = new List<string>(RingHatches ?? new List<string>());
            return c;
        }

        /// <summary>Each kind's and outline's usual fill: a border surrounds nothing,
        /// so a box draws empty and a circle keeps the rings a curve needs.</summary>
        public static ShapeFill DefaultFill(ShapeKind k, ShapeOutline o)
        {
            // A border checks kind before outline, so a border box and a border circle both start
            // empty.
            if (k == ShapeKind.Border) return ShapeFill.LeftEmpty;
            return o == ShapeOutline.Rectangle ? ShapeFill.AnotherTile : ShapeFill.Rings;
        }
        /// <summary>A new one's first run's answers: its kind's own fill.</summary>
        public static LayShapeValues New(string id, ShapeKind kind, ShapeOutline outline) =>
            new LayShapeValues { Id = id, Kind = kind, Outline = outline,
                                 Fill = DefaultFill(kind, outline) };
    }

    // ----- the Floor card: true size, field and piece -----
    /// <summary>One floor's true-size flag, field card and piece card.</summary>
    public sealed class LayFloorValues
    {
        public bool TrueSize = true;
        public LayFieldValues Field = new LayFieldValues();
        public LayPieceValues Piece = new LayPieceValues();

        /// <summary>
        /// Field and Piece are cloned so floors copied from one another do not share cards.
        /// </summary>
        public LayFloorValues Clone() => new LayFloorValues
        {
            TrueSize = TrueSize,
            Field = Field.Clone(), Piece = Piece.Clone()
        };
    }

    // ----- one drawn area -----
    /// <summary>One drawn area as the plan reads it: its handle, key, loops and floor,
    /// and whether it has been laid.</summary>
    public sealed class LayingArea
    {
        public string Handle;
        public string Key;
        public IList<IList<LayPt>> Loops = new List<IList<LayPt>>();
        public string Floor = "";
        public bool Laid;
    }
}
