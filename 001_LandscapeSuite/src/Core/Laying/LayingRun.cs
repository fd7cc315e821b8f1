using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Follow;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// What is being decided: which floor, and its pieces.
    /// </summary>
    public sealed class LayingRun
    {
        public string Drawing = null;
        public List<string> Areas = new List<string>();
        /// <summary>
        /// Index into Areas. Nothing here keeps it in range, so CurrentArea clamps it when reading:
        /// with three areas, a Current of 5 reads Areas[2] and a Current of -1 reads Areas[0].
        /// </summary>
        public int Current = 0;

        /// <summary>Which floors the batch holds, in the order the areas came.</summary>
        public List<List<string>> Floors = new List<List<string>>();
        public bool OutOfDate = false;
        public LayPart Part = LayPart.Field;
        /// <summary>At a step, before a part's own route has been seen, which of its lenses to show.</summary>
        public int LensStep = 0;

        /// <summary>
        /// Kept per floor: Snapshot copies it along with Field and Piece, and Load puts it back.
        /// </summary>
        public bool TrueSize = true;

        public bool BandTrueSize { get { return TrueSize; } }

        /// <summary>The handle of the current area, or null when there are none.</summary>
        public string CurrentArea { get { return Areas.Count == 0 ? null : Areas[Math.Max(0, Math.Min(Current, Areas.Count - 1))]; } }

        /// <summary>
        /// Field and Piece (with TrueSize) make up a floor's saved values. Band and Shapes are not
        /// in Snapshot or Load, so moving between floors does not change them.
        /// </summary>
        public LayFieldValues Field = new LayFieldValues();
        public LayBandValues Band = new LayBandValues();
        /// <summary>What to do with the pieces.</summary>
        public LayPieceValues Piece = new LayPieceValues();

        /// <summary>The stage's own shapes - pits, a planting bed, a fixed extra.</summary>
        public List<LayShapeValues> Shapes = new List<LayShapeValues>();
        /// <summary>
        /// -1 means no shape is picked. PickShape sets it, and AddShape goes through PickShape.
        /// </summary>
        public int ShapePicked = -1;

        public bool Lens = true;

        /// <summary>What each floor was asked, kept per floor by its areas' keys.</summary>
        public Dictionary<string, LayFloorValues> AreaValues = new Dictionary<string, LayFloorValues>(StringComparer.Ordinal);

        public LayNewWay NewWay;
        public string PaveName;
        /// <summary>
        /// When set, SetPart turns every requested part into Band.
        /// </summary>
        public bool BorderOnly;

        /// <summary>
        /// MemberwiseClone copies every field as it stands. The lists and value objects are then
        /// replaced by copies, so edits to the clone's areas, floors, values or shapes do not reach
        /// this run. Any field not reassigned below keeps what MemberwiseClone gave it.
        /// </summary>
        public LayingRun Clone()
        {
            var c = (LayingRun)MemberwiseClone();
            c.Areas = new List<string>(Areas);
            c.Floors = Floors.Select(f => new List<string>(f)).ToList();
            c.Field = Field.Clone();
            c.Band = Band.Clone();
            c.Piece = Piece.Clone();
            c.Shapes = Shapes.Select(s => s.Clone()).ToList();
            // Rebuilt with the same ordinal comparer, and each floor's values are cloned rather
            // than shared.
            c.AreaValues = AreaValues.ToDictionary(kv => kv.Key, kv => kv.Value.Clone(), StringComparer.Ordinal);
            return c;
        }

        /// <summary>
        /// LensStep goes back to 0 only when the part actually changes. Asking again for the
        /// current part keeps the step.
        /// </summary>
        public void SetPart(LayPart p) { if (BorderOnly) p = LayPart.Band; if (p != Part) LensStep = 0; Part = p; }

        /// <summary>
        /// When the direction first becomes Custom or ByHand from some other direction, the angle
        /// is seeded from the current one, rounded to the nearest half degree. For example, 37.3
        /// gives 74.6, which rounds to 75, so 37.5. Math.Round rounds halves to even, so 37.25
        /// gives 74.5, then 74, then 37.0.
        /// </summary>
        public void SetDirection(LayDirection d, double angleNowInUcs)
        {
            bool into = d == LayDirection.Custom || d == LayDirection.ByHand;
            bool was = Field.Direction == LayDirection.Custom || Field.Direction == LayDirection.ByHand;
            if (into && !was) Field.Angle = Math.Round(angleNowInUcs * 2) / 2;
            // A direction tied to a pattern builds a new FollowChoice. FollowTheEdges with a
            // pattern still set gets an empty FollowChoice, which drops the pattern. Any other
            // direction leaves Follow as it was.
            string follow = LayFieldValues.PatternOf(d);
            if (follow.Length > 0)
            {
                // keep the pattern's own centre when it was already this pattern's
                FollowChoice prev = Field.Follow;
                // The span is carried over when positive, otherwise it is 1500. The centre and
                // Only are carried over only when the previous choice had this same pattern. The
                // angle is carried over from any previous choice, otherwise it is NaN.
                Field.Follow = new FollowChoice {
                    Pattern = follow,
                    Span = prev != null && prev.Span > 0 ? prev.Span : 1500,
                    Centre = prev != null && prev.Pattern == follow ? prev.Centre : (LayPt?)null,
                    Angle = prev != null ? prev.Angle : double.NaN,
                    Only = prev != null && prev.Pattern == follow ? prev.Only : null,
                };
            }
            else if (d == LayDirection.FollowTheEdges && Field.Follow != null && !string.IsNullOrEmpty(Field.Follow.Pattern))
                Field.Follow = new FollowChoice();
            Field.Direction = d;
        }
        /// <summary>
        /// Clamped to [-360, 360]: 400 becomes 360 and -500 becomes -360.
        /// </summary>
        public void SetAngle(double deg) { Field.Angle = Math.Max(-360, Math.Min(360, deg)); }

        public void SetStart(LayStart s, LayPt originNow)
        {
            // ByHand is stored as Point, so the field only ever holds Point for a hand-picked
            // start.
            if (s == LayStart.ByHand) s = LayStart.Point;
            // a starting point taken without one set starts at the given origin
            if ((s == LayStart.Point || s == LayStart.ByHand) && Field.Point == null) Field.Point = originNow;
            Field.Start = s;
            // True only for BestCuts, so choosing any other start clears it.
            Field.BestTaken = s == LayStart.BestCuts;
        }
        /// <summary>Take the best cuts without moving the centre.</summary>
        public void TakeBestCuts() { Field.Start = LayStart.BestCuts; Field.BestTaken = true; }

        /// <summary>
        /// Clamped to one to three rows: 0 becomes 1 and 5 becomes 3.
        /// </summary>
        public void SetRows(int rows) { Band.Rows = Math.Max(1, Math.Min(3, rows)); }

        /// <summary>
        /// An index outside Shapes gives -1 and leaves Part alone. A valid index sets Part to Shape
        /// directly, so SetPart's BorderOnly rule and LensStep reset do not run here.
        /// </summary>
        public void PickShape(int i) { ShapePicked = i >= 0 && i < Shapes.Count ? i : -1; if (ShapePicked >= 0) Part = LayPart.Shape; }

        public LayShapeValues AddShape(ShapeKind kind, ShapeOutline outline, IEnumerable<LayPt> loop)
        {
            // Numbering comes from the count after adding. The third shape gets the id "S3" and
            // the name "Pit 3" or "Shape 3", depending on its kind.
            int n = Shapes.Count + 1;
            var s = LayShapeValues.New("S" + n.ToString(CultureInfo.InvariantCulture), kind, outline);
            s.Name = (kind == ShapeKind.Pit ? "Pit " : "Shape ") + n.ToString(CultureInfo.InvariantCulture);
            // The same points go into both Loop and Drawn. A null loop leaves both empty.
            if (loop != null) { s.Loop.AddRange(loop); s.Drawn.AddRange(s.Loop); }
            Shapes.Add(s); PickShape(Shapes.Count - 1);
            return s;
        }

        /// <summary>Jump to an area by its handle, keeping edits per floor.</summary>
        public bool PickArea(string handle) { return PickArea(handle, null); }

        /// <summary>
        /// Jump to an area by its handle. Returning to a floor brings back what was asked of it there; a floor
        /// opened for the first time takes what the seed gives for it.
        /// </summary>
        public bool PickArea(string handle, Func<string, LayFloorValues> seed)
        {
            // A handle that is not in Areas returns false and changes nothing, not even the
            // floor's saved values.
            int at = Areas.IndexOf(handle);
            if (at < 0) return false;
            // Moving between areas of one floor keeps the live values as they are, with no save or
            // load.
            bool inSame = CurrentFloor.Contains(handle);
            if (!inSame) SaveFloor();                             // away from the floor: what was asked stays there
            Current = at;
            if (!inSame)
            {
                LayFloorValues v;
                // The floor's saved values win. If there are none, the seed is asked. A missing
                // seed, or a seed that returns null, gives fresh default values.
                if (!AreaValues.TryGetValue(handle, out v)) v = seed != null ? seed(handle) ?? new LayFloorValues() : new LayFloorValues();
                Load(v);
            }
            return true;
        }

        /// <summary>
        /// Run the action on each of the batch's floors in turn, then come back where the cursor was. With one
        /// floor it is the floor itself.
        /// </summary>
        public void OnEveryFloor(Action each, Func<string, LayFloorValues> seed)
        {
            // A null action does nothing at all.
            if (each == null) return;
            string start = CurrentArea;
            // Each non-empty floor is visited once, through its first handle, which PickArea needs
            // to load that floor.
            var floors = Floors.Where(f => f != null && f.Count > 0).Select(f => f[0]).ToList();
            // With no current area, or at most one floor, the action runs once on the live values
            // and nothing is picked.
            if (start == null || floors.Count <= 1) { each(); return; }
            // Each PickArea saves the floor being left and loads the next one. So every call of
            // each sees its own floor's values, and its edits are kept when the loop moves on.
            foreach (string f in floors) { PickArea(f, seed); each(); }
            // Picking the start area again saves the last floor and reloads the start floor's
            // values, which were saved when it was first left.
            PickArea(start, seed);
        }

        /// <summary>
        /// Field and Piece are cloned, so later live edits do not change the snapshot.
        /// </summary>
        public LayFloorValues Snapshot() { return new LayFloorValues { TrueSize = TrueSize, Field = Field.Clone(), Piece = Piece.Clone() }; }

        /// <summary>
        /// Every key of the floor gets its own copy, so no two entries in AreaValues share one
        /// object.
        /// </summary>
        public void SaveFloor() { var v = Snapshot(); foreach (string k in CurrentFloor) AreaValues[k] = v.Clone(); }

        /// <summary>
        /// A null value is ignored. Cloning keeps the stored entry unchanged by later live edits.
        /// </summary>
        public void Load(LayFloorValues v)
        {
            if (v == null) return;
            TrueSize = v.TrueSize;
            Field = v.Field.Clone();
            Piece = v.Piece.Clone();
        }

        /// <summary>
        /// For the current floor the live values are returned, because AreaValues may lag behind
        /// them. Otherwise the first key with saved values answers. The result is null when no key
        /// has any, or when the floor is null or empty.
        /// </summary>
        public LayFloorValues ValuesOf(IList<string> floor)
        {
            if (floor == null || floor.Count == 0) return null;
            if (floor.Contains(CurrentArea)) return Snapshot();
            foreach (string k in floor) { LayFloorValues v; if (AreaValues.TryGetValue(k, out v)) return v.Clone(); }
            return null;
        }

        /// <summary>The keys of the floor holding the current area; none means the current area alone.</summary>
        public List<string> CurrentFloor
        {
            get
            {
                string cur = CurrentArea;
                // An area in no listed floor is treated as a floor of its own. With no areas at
                // all, the result is an empty list.
                var f = Floors.FirstOrDefault(x => x.Contains(cur));
                return f ?? (cur != null ? new List<string> { cur } : new List<string>());
            }
        }

        /// <summary>
        /// Join the areas into floors. Laid areas sharing a floor key stand on one floor; an area not laid joins
        /// the floors of the same key that it touches, or stands alone.
        /// </summary>
        public static List<List<string>> GroupFloors(IList<LayingArea> areas)
        {
            // Two passes. Laid areas are grouped first, by their floor key. Unlaid areas are then
            // attached to those floors by touch, in the order the areas came.
            var floors = new List<List<LayingArea>>();
            var open = new Dictionary<string, List<LayingArea>>(StringComparer.Ordinal);
            foreach (LayingArea a in areas)
            {
                if (!a.Laid) continue;
                string key = a.Floor ?? "";
                List<LayingArea> f;
                // An empty or null floor key is never entered in the open dictionary, so each such
                // laid area stands on a floor of its own.
                if (key.Length > 0 && open.TryGetValue(key, out f)) f.Add(a);
                else { f = new List<LayingArea> { a }; if (key.Length > 0) open[key] = f; floors.Add(f); }
            }
            // Unlaid areas are checked against every floor built so far, including floors made for
            // earlier unlaid areas. So a chain of touching unlaid areas ends up on one floor.
            foreach (LayingArea a in areas)
            {
                if (a.Laid) continue;
                var near = new List<List<LayingArea>>();
                foreach (var f in floors)
                {
                    if ((f[0].Key ?? "") != (a.Key ?? "")) continue;            // joins only a floor of its own key
                    foreach (LayingArea o in f)
                        if (LayFloor.Touches(o.Loops, a.Loops)) { near.Add(f); break; }
                }
                // Touching nothing of its key makes a new floor. Later unlaid areas may still join
                // it.
                if (near.Count == 0) floors.Add(new List<LayingArea> { a });
                else
                {
                    // Touching several floors merges them all into the first one found. For
                    // example, if C touches A's floor and B's floor, both of key K, the result is
                    // one floor [A…, C, B…], and B's own floor is removed.
                    near[0].Add(a);
                    for (int i = 1; i < near.Count; i++) { near[0].AddRange(near[i]); floors.Remove(near[i]); }
                }
            }
            // Floors are returned as lists of handles. Laid floors come first, in the order their
            // first area came, then floors started by unlaid areas.
            return floors.Select(L => L.Select(a => a.Handle).ToList()).ToList();
        }

        /// <summary>
        /// Null areas give a run with no areas and no floors, whose CurrentArea is null.
        /// </summary>
        public static LayingRun Open(string drawing, IList<LayingArea> areas, LayPart part = LayPart.Field)
        {
            var r = new LayingRun { Drawing = drawing, Part = part };
            if (areas != null)
            {
                r.Areas = areas.Select(a => a.Handle).ToList();
                r.Floors = GroupFloors(areas);
            }
            return r;
        }
    }

    /// <summary>The text encoding of a shape record.</summary>
    public sealed class ShapeRecord
    {
        /// <summary>
        /// Defaults used when a record lacks a field. Fill "tile" reads back through FillOf as
        /// AnotherTile.
        /// </summary>
        public string Id = "", Name = "", Fill = "tile", With = "", WithName = "", FillHatch = "", Owner = "";
        public List<string> Areas = new List<string>(), Lines = new List<string>();
        public List<LayPt> Drawn = new List<LayPt>();
        public bool OnGrid = false;
        public string OwnDir = "field", OwnStart = "centred", Picked = "";
        /// <summary>A hand pick records the circle itself (seven values).</summary>
        public double[] PickedCircle;
        public List<double[]> Arcs = new List<double[]>();           // x, y, radius in mm
        /// <summary>The ring courses: what with, its name, how many courses, how laid.</summary>
        public List<LayRingValues> Rings = new List<LayRingValues>();
        public string Middle = "";
        public List<string> RingHatches = new List<string>();

        /// <summary>
        /// FillCode and FillOf are inverses for the four fills. Any other code, including "tile"
        /// and the empty string, reads as AnotherTile.
        /// </summary>
        public static string FillCode(ShapeFill f)
        {
            switch (f) { case ShapeFill.LeftEmpty: return "empty"; case ShapeFill.Rings: return "rings"; case ShapeFill.Planting: return "planting"; default: return "tile"; }
        }
        public static ShapeFill FillOf(string code)
        {
            switch (code) { case "empty": return ShapeFill.LeftEmpty; case "rings": return ShapeFill.Rings; case "planting": return ShapeFill.Planting; default: return ShapeFill.AnotherTile; }
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The "R" round-trip format with the invariant culture writes doubles that parse back to
        /// the same value with a '.' decimal point.
        /// </summary>
        private static string R(double v) { return v.ToString("R", Inv); }

        // '%', '|', ',', ';' and control characters are the record's own punctuation - each said as '%' and two hex digits
        public static string Esc(string s) { StringBuilder b = new StringBuilder(); string t = s ?? ""; for (int i = 0; i < t.Length; i++) { char c = t[i]; if (c == '%' || c == '|' || c == ',' || c == ';' || c < 32) b.Append('%').Append(((int)c).ToString("X2", Inv)); else b.Append(c); } return b.ToString(); }
        /// <summary>
        /// Unesc undoes Esc: "a|b" is written as "a%7Cb" and read back as "a|b". Text without '%'
        /// is returned unchanged, null becomes an empty string, and a '%' without two hex digits
        /// after it is kept as it is.
        /// </summary>
        public static string Unesc(string s) { if (string.IsNullOrEmpty(s) || s.IndexOf('%') < 0) return s ?? ""; StringBuilder b = new StringBuilder(); for (int i = 0; i < s.Length; i++) { int code; if (s[i] == '%' && i + 2 < s.Length && int.TryParse(s.Substring(i + 1, 2), NumberStyles.HexNumber, Inv, out code)) { b.Append((char)code); i += 2; } else b.Append(s[i]); } return b.ToString(); }

        /// <summary>
        /// Fields are joined by '|' as KEY:value. Items within a field are split by ',' or ';'.
        /// Text is escaped so it cannot break this layout. Numbers use the R format, which adds no
        /// such punctuation.
        /// </summary>
        public string ToText()
        {
            Func<string, string> esc = Esc;
            string drawn = string.Join(";", Drawn.Select(p => p.X.ToString("R", Inv) + "," + p.Y.ToString("R", Inv)));
            // Arcs that are null or have fewer than three values are dropped. Values beyond the
            // third are not written.
            string rings = string.Join(";", Arcs.Where(a => a != null && a.Length >= 3).Select(a => R(a[0]) + "," + R(a[1]) + "," + R(a[2])));
            // the ring: with, its name, its courses, how laid
            string ringGroup = string.Join(";", Rings.Where(x => x != null).Select(x => esc(x.With) + "," + esc(x.WithName) + "," + Math.Max(1, x.Courses).ToString(Inv) + "," + (x.Lay == BorderLay.Soldier ? "s" : x.Lay == BorderLay.Stretcher ? "t" : "")));
            string hatches = string.Join(",", RingHatches.Select(esc));
            string line = string.Join(",", Lines.Select(esc));
            // LA is tied to LineAt, as StampLine sets or clears both together. The rings write at
            // least one course, and their lay as "s", "t" or nothing.
            return "V:1|ID:" + esc(Id) + "|NM:" + esc(Name) + "|F:" + esc(Fill) + "|W:" + esc(With) + "|WN:" + esc(WithName)
                + "|H:" + esc(FillHatch) + "|O:" + esc(Owner) + "|A:" + string.Join(",", Areas.Select(esc)) + "|L:" + line
                + "|G:" + (OnGrid ? "1" : "0") + "|OD:" + esc(OwnDir) + "|OS:" + esc(OwnStart)
                + "|OP:" + (OwnPoint.HasValue ? R(OwnPoint.Value.X) + ";" + R(OwnPoint.Value.Y) : "")
                + "|LW:" + (LiftWhole ? "1" : "0")
                + "|P:" + esc(Picked) + "|PC:" + (PickedCircle != null && PickedCircle.Length == 7 ? string.Join(";", PickedCircle.Select(R)) : "")
                + "|R:" + rings + "|RG:" + ringGroup + "|MF:" + esc(Middle) + "|RH:" + hatches
                + "|LC:" + (LineAt.HasValue ? R(LineAt.Value.X) + ";" + R(LineAt.Value.Y) : "")
                + "|LV:" + (LineFirst.HasValue ? R(LineFirst.Value.X) + ";" + R(LineFirst.Value.Y) : "")
                + "|LA:" + (LineAt.HasValue ? R(LineMm2) : "")
                + "|D:" + drawn;
        }

        /// <summary>The line's own place, read once when it is laid.</summary>
        public LayPt? LineAt;
        /// <summary>The first vertex of the line.</summary>
        public LayPt? LineFirst;
        /// <summary>The line's own area, read once when it is laid.</summary>
        public double LineMm2;
        /// <summary>
        /// Written under OP as "x;y", or as an empty value when unset.
        /// </summary>
        public LayPt? OwnPoint;
        public bool LiftWhole;

        /// <summary>
        /// Read the line's own centre, first vertex and area from the loop it was laid with; too few points clear them.
        /// </summary>
        public void StampLine(IList<LayPt> lineMm)
        {
            // Fewer than three points clear all three values. The area is taken as absolute, so
            // clockwise and anticlockwise loops give the same value.
            if (lineMm == null || lineMm.Count < 3) { LineAt = LineFirst = null; LineMm2 = 0; return; }
            LineAt = LayMath.Centroid(lineMm);
            LineFirst = lineMm[0];
            LineMm2 = Math.Abs(LayMath.Area(lineMm));
        }

        /// <summary>
        /// Reads "x;y" only. An empty value, a wrong count or a bad number gives null.
        /// </summary>
        private static LayPt? Pt(string v)
        {
            string[] p = (v ?? "").Split(';');
            double x, y;
            return p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, Inv, out x) && double.TryParse(p[1], NumberStyles.Float, Inv, out y) ? (LayPt?)new LayPt(x, y) : null;
        }

        public static ShapeRecord Parse(string text)
        {
            // The text must begin with "V:", but the version number after it is not checked.
            // Tokens without ':' and unknown keys are ignored. A key that appears twice keeps the
            // later value.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("V:", StringComparison.Ordinal)) return null;
            var s = new ShapeRecord();
            // Splitting on '|' is sound for text fields, because Esc writes every '|' inside a
            // value as %7C.
            foreach (string tok in text.Split('|'))
            {
                // Only the first ':' divides key from value. Esc leaves ':' alone, so values may
                // contain it.
                int c = tok.IndexOf(':');
                if (c >= 0) switch (tok.Substring(0, c))
                {
                    case "ID": s.Id = Unesc(tok.Substring(c + 1)); break;
                    case "NM": s.Name = Unesc(tok.Substring(c + 1)); break;
                    case "F": s.Fill = Unesc(tok.Substring(c + 1)); break;
                    case "W": s.With = Unesc(tok.Substring(c + 1)); break;
                    case "WN": s.WithName = Unesc(tok.Substring(c + 1)); break;
                    case "H": s.FillHatch = Unesc(tok.Substring(c + 1)); break;
                    case "O": s.Owner = Unesc(tok.Substring(c + 1)); break;
                    // Empty items are dropped, so an empty handle written by ToText does not come
                    // back.
                    case "A": s.Areas = tok.Substring(c + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Unesc).ToList(); break;
                    case "L": s.Lines = tok.Substring(c + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Unesc).ToList(); break;
                    case "G": s.OnGrid = tok.Substring(c + 1) == "1"; break;
                    case "OD": s.OwnDir = Unesc(tok.Substring(c + 1)); break;
                    case "OS": s.OwnStart = Unesc(tok.Substring(c + 1)); break;
                    case "LW": s.LiftWhole = tok.Substring(c + 1) == "1"; break;
                    case "P": s.Picked = Unesc(tok.Substring(c + 1)); break;
                    case "PC":
                        {
                            // Exactly seven parsable numbers are needed. Otherwise PickedCircle
                            // stays null.
                            string[] p = tok.Substring(c + 1).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            double[] c7 = new double[7];
                            bool ok = p.Length == 7;
                            for (int i = 0; ok && i < 7; i++) ok = double.TryParse(p[i], NumberStyles.Float, Inv, out c7[i]);
                            if (ok) s.PickedCircle = c7;
                            break;
                        }
                    case "OP":
                        {
                            string[] p = tok.Substring(c + 1).Split(';'); double x, y;
                            if (p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, Inv, out x) && double.TryParse(p[1], NumberStyles.Float, Inv, out y)) s.OwnPoint = new LayPt(x, y);
                            break;
                        }
                    case "R":
                        // Each arc needs exactly three numbers. Malformed items are skipped
                        // without error.
                        foreach (string r in tok.Substring(c + 1).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] q = r.Split(',');
                            double x, y, rr;
                            if (q.Length == 3 && double.TryParse(q[0], NumberStyles.Float, Inv, out x) && double.TryParse(q[1], NumberStyles.Float, Inv, out y) && double.TryParse(q[2], NumberStyles.Float, Inv, out rr))
                                s.Arcs.Add(new[] { x, y, rr });
                        }
                        break;
                    case "D":
                        foreach (string d in tok.Substring(c + 1).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] q = d.Split(',');
                            double x, y;
                            if (q.Length == 2 && double.TryParse(q[0], NumberStyles.Float, Inv, out x) && double.TryParse(q[1], NumberStyles.Float, Inv, out y))
                                s.Drawn.Add(new LayPt(x, y));
                        }
                        break;
                    case "RG":
                        foreach (string g in tok.Substring(c + 1).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] q = g.Split(',');
                            int n;
                            // Groups with fewer than three parts are skipped. Courses below 1 or
                            // unreadable become 1. A lay other than "s" or "t" becomes null.
                            if (q.Length >= 3) s.Rings.Add(new LayRingValues { With = Unesc(q[0]), WithName = Unesc(q[1]),
                                Courses = int.TryParse(q[2], NumberStyles.Integer, Inv, out n) && n >= 1 ? n : 1,
                                Lay = q.Length > 3 && q[3] == "s" ? BorderLay.Soldier : q.Length > 3 && q[3] == "t" ? BorderLay.Stretcher : (BorderLay?)null });
                        }
                        break;
                    case "MF": s.Middle = Unesc(tok.Substring(c + 1)); break;
                    case "RH": s.RingHatches = tok.Substring(c + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Unesc).ToList(); break;
                    case "LC": s.LineAt = Pt(tok.Substring(c + 1)); break;
                    case "LV": s.LineFirst = Pt(tok.Substring(c + 1)); break;
                    // An unreadable area leaves LineMm2 at 0.
                    case "LA": { double v; if (double.TryParse(tok.Substring(c + 1), NumberStyles.Float, Inv, out v)) s.LineMm2 = v; break; }
                }
            }
            // A record without an ID is rejected, even if every other field read well.
            return string.IsNullOrEmpty(s.Id) ? null : s;
        }
    }
}
