using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Text; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry; using Autodesk.AutoCAD.Runtime; using LandscapeSuite.Core; using LandscapeSuite.Core.Follow; using LandscapeSuite.Core.Lay; using LandscapeSuite.Core.Types;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing {

    /// <summary>A way a laid area leaves a record of itself: an XData block on its Hatch. It turns re-fitting into one
    /// command (a different tile re-screens its own area from the stored words, the outline, and any stretch), and it lets a
    /// straight grid of the layer's own be told apart from a painted area's tile fill when no area has a sticker.</summary>
    public static class LayHatch {
        /// <summary>
        /// The XData application name every record here is read and written under; changing it
        /// orphans every record already in drawings.
        /// </summary>
        public const string AppName = "LS_LAY";
        /// <summary>
        /// Numbers are written and parsed with the invariant culture so a record written on one
        /// machine reads back the same on a machine with a comma decimal separator.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Memo of piece counts keyed by hatch handle; an entry is reused only while its stored
        /// fingerprint still matches the hatch.
        /// </summary>
        private static readonly Dictionary<string, PiecesMemo> _memo = new Dictionary<string, PiecesMemo>(StringComparer.Ordinal);
        /// <summary>Guards every access to the memo dictionaries.</summary>
        private static readonly object _memoGate = new object();
        // The pieces each placement prints, held the same way as _memo.
        private static readonly Dictionary<string, KeyValuePair<string, string>> _colourMemo = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.Ordinal);
        /// <summary>
        /// Memo of pieces-by-size text per handle; the pair's key is the fingerprint, its value the
        /// answer.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, string>> _sizeMemo = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.Ordinal);
        /// <summary>
        /// Memo of the follow lay per handle, so counting, colours and tallies reuse one lay
        /// instead of laying the pass again.
        /// </summary>
        private static readonly Dictionary<string, FollowMemo> _followMemo = new Dictionary<string, FollowMemo>(StringComparer.Ordinal);
        /// <summary>
        /// Memo of a floor's shares, keyed by level name and drawing file, holding every mate's
        /// share at once.
        /// </summary>
        private static readonly Dictionary<string, FloorMemo> _floorMemo = new Dictionary<string, FloorMemo>(StringComparer.Ordinal);
        /// <summary>
        /// One cached count: the fingerprint it was taken under, whole and cut pieces, and whether
        /// it was estimated.
        /// </summary>
        private sealed class PiecesMemo { public string Fp; public long Pieces, Cut; public bool Est; }

        // ----- number words that round-trip -----
        private static string N(double v) { return v.ToString("R", Inv); }
        /// <summary>
        /// An unreadable or missing number reads as 0 rather than throwing, so one bad word never
        /// loses the whole record.
        /// </summary>
        private static double D(string s) { double d; return double.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out d) ? d : 0.0; }

        /// <summary>The laid record on an area's Hatch, or null if it carries none. It never throws — a hatch whose record
        /// can't be read simply isn't there.</summary>
        public static LayRecord Read(DBObject o) {
            // Any failure while reading returns null, so callers treat an unreadable record
            // exactly like no record.
            try {
                using (var xd = o.GetXDataForApplication(AppName)) {
                    if (xd == null) return null;
                    var rec = new LayRecord();
                    var spec = new LaySpec();
                    string sizes = null, rsh = null, rseed = null, bond = null, drawn = null;
                    // A follow block spans 'FO' records, which are joined before it is read.
                    var block = new List<string>(); var fo = new StringBuilder();
                    foreach (TypedValue tv in xd) {
                        // Only ASCII strings carry words; the app-name entry and any other codes
                        // are skipped.
                        if (tv.TypeCode != (short)DxfCode.ExtendedDataAsciiString) continue;
                        string s = tv.Value as string ?? "";
                        // Words are "key:value"; a string with no colon, or one starting with a
                        // colon, has no key and is ignored.
                        int colon = s.IndexOf(':'); if (colon <= 0) continue;
                        // Only the first colon splits, so a value may itself contain colons.
                        string k = s.Substring(0, colon), v = s.Substring(colon + 1);
                        if (k == "B") { bond = v; continue; }
                        if (k == "DT") { drawn = v; continue; }
                        if (k == "SZ") { sizes = v; continue; }                 // The pack's own sizes, never re-derived from the long side
                        if (k == "RSH") { rsh = v; continue; }                  // A random-length pack's mix of its own lengths
                        if (k == "RS") { rseed = v; continue; }
                        // Keys not listed here fall through and are dropped silently, which keeps
                        // older readers working on records carrying newer keys.
                        if (k == "L") spec.L = D(v);
                        else if (k == "W") spec.W = D(v);
                        else if (k == "J") spec.Joint = v == "two" ? LayJoint.TwoLines : LayJoint.OneLine;
                        else if (k == "G") spec.Gap = D(v);
                        else if (k == "D") rec.Dir = v;
                        else if (k == "DV") rec.DirValue = D(v);
                        else if (k == "S") rec.Start = v;
                        else if (k == "SR") rec.StartRef = v;
                        else if (k == "SE") rec.StartEdge = (int)D(v);
                        else if (k == "UA") rec.UcsDeg = v.Length == 0 ? double.NaN : D(v);   // The UCS the plan was ON
                        else if (k == "UM") rec.UcsSign = D(v) < 0 ? -1 : 1;                  // its captured mirror
                        else if (k == "UN") rec.UcsName = v;                                   // a named UCS kept by name
                        else if (k == "FP") rec.Fp = v;
                        else if (k == "FL") rec.Floor = v;
                        else if (k == "KF") rec.KeptFp = v;
                        else if (k == "KW") rec.KeptWant = v;
                        else if (k == "FM") rec.Mates = string.IsNullOrEmpty(rec.Mates) ? v : (v.Length == 0 ? rec.Mates : rec.Mates + "," + v);
                        else if (k == "HP") rec.H1Pattern = v;
                        else if (k == "HT") rec.H1Type = (int)D(v);
                        else if (k == "HS") rec.H1Scale = D(v);
                        else if (k == "HA") rec.H1Angle = D(v);
                        else if (k == "HX") rec.H1Ox = D(v);
                        else if (k == "HY") rec.H1Oy = D(v);
                        else if (k == "FO") { fo.Append(v); continue; }         // a block's own words — 'FP' among them — never the plan's
                        else if (k == "FN") rec.FollowPat = v;                  // The pattern the lay NAMED, the figure the edge fit against
                        else if (k == "PA") rec.PrintsAs = (rec.PrintsAs == null ? v : rec.PrintsAs + (v.Length > 0 && rec.PrintsAs.Length > 0 ? "," : "") + v);
                        else if (k == "SS" || k == "SP" || k == "MX" || k == "SD" || k == "SB" || k == "SC")   // The mix's words
                            block.Add(s);
                    }
                    // The pack's own words first; the lead names where the pack is not saved.
                    double[][] spk = SizeSets.ParseSizesText(sizes);
                    // A pack with saved sizes is rebuilt from those sizes; the bond code with L
                    // and W is only the fallback when there are none or they don't resolve.
                    LaySpec spec2 = spk != null
                        ? LaySource.SpecForSet(bond, spk, spec.Joint == LayJoint.TwoLines ? "two" : "one", spec.Gap)
                        : null;
                    // The joint is passed on as the word "two" or "one", the same form the record
                    // stores.
                    if (spec2 == null) spec2 = LaySource.SpecFromBondCode(bond, spec.L, spec.W, spec.Joint == LayJoint.TwoLines ? "two" : "one", spec.Gap);
                    // Shares and seed are only applied to a random-length spec that has sizes,
                    // since shares are parsed against the count of sizes.
                    if (spec2 != null && spec2.Bond == LayBond.RandomLength && spec2.Sizes != null) {
                        // The mix the user dealt, and the seed it was dealt from.
                        spec2.Shares = RandomLength.ParseShares(rsh, spec2.Sizes.Length);
                        // A missing or unparsable seed leaves the spec's own seed untouched.
                        int seed; if (int.TryParse(rseed ?? "", System.Globalization.NumberStyles.Integer, Inv, out seed)) spec2.Seed = seed;
                    }
                    // A bond code that resolves to no spec means the record cannot be laid again,
                    // so it reads as no record at all.
                    if (spec2 == null) return null;
                    if (!string.IsNullOrEmpty(drawn)) spec2.Drawn = drawn;
                    rec.Spec = spec2;
                    // The mix words are gathered in the loop and read together here, so their
                    // order among the other words does not matter.
                    rec.Mix = LayMix.Read(block);
                    // The follow block is read only where the pass followed.
                    if (rec.Dir == "follow") rec.Follow = FollowChoice.Parse(fo.ToString());
                    // The follow text was joined from every FO chunk in order, so it is only whole
                    // once the loop has finished.
                    return rec;
                }
            } catch { return null; }
        }

        // ----- writing it -----
        /// <summary>Put the record on the hatch, replacing any earlier one. <paramref name="db"/> supplies the RegApp table for
        /// a drawing that has never carried an app name before — without it a first stamp would fail.</summary>
        public static void Write(Transaction tr, Database db, Entity h, LayRecord r) {
            // The app name must be registered before XData under it can be set; on a drawing that
            // has never had it, the set would fail.
            EnsureRegApp(db, tr);
            var s = r.Spec;
            // 'HP' is the original pattern's name, 'DT' the drawn tile's word, 'FL' the level's name.
            var xd = new List<TypedValue> {
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName),
                T("v1"), T("B:" + LayPattern.BondCode(s.Bond)),
                T("L:" + N(s.L)), T("W:" + N(s.W)), T("J:" + (s.Joint == LayJoint.TwoLines ? "two" : "one")), T("G:" + N(s.Gap)),
                T("D:" + (r.Dir ?? "0")), T("DV:" + N(r.DirValue)),
                T("S:" + (r.Start ?? "edge")), T("SR:" + r.StartRef), T("HP:" + r.H1Pattern), T("HT:" + r.H1Type.ToString()),
                T("HS:" + N(r.H1Scale)), T("HA:" + N(r.H1Angle)),
                T("HX:" + N(r.H1Ox)), T("HY:" + N(r.H1Oy)), T("SE:" + r.StartEdge.ToString(Inv)),
                // The UCS the plan was ON, and its captured mirror. Empty on a drawing that never knew its UCS.
                T("UA:" + (double.IsNaN(r.UcsDeg) ? "" : N(r.UcsDeg))),
                T("UM:" + (r.UcsSign < 0 ? "-1" : "1")),
                T("FP:" + r.Fp), T("FL:" + r.Floor), T("DT:" + s.Drawn)
            };
            // The pass's mates by handle, chunked: one string holds 255 bytes.
            string mx = r.Mates ?? "";
            // An empty FM word is still written, so a record always carries the key even with no
            // mates.
            if (mx.Length == 0) xd.Add(T("FM:"));
            // Chunks split at the last comma before 240 characters so a handle is never cut in
            // two. For example, 600 characters of handles give about three chunks, each ending on
            // a whole handle.
            while (mx.Length > 0) {
                // Inside the 255-byte XData string limit, 240 leaves room for the "FM:" prefix.
                int cut = mx.Length <= 240 ? mx.Length : mx.LastIndexOf(',', 240);
                // A run of 240 characters with no comma is cut hard at 240 so the loop still moves
                // on.
                if (cut <= 0) cut = Math.Min(240, mx.Length);
                xd.Add(T("FM:" + mx.Substring(0, cut)));
                // The separating comma is trimmed off the next chunk; Read rejoins the chunks with
                // a comma.
                mx = cut < mx.Length ? mx.Substring(cut).TrimStart(',') : "";
            }
            // The named UCS the plan was on, when it had one.
            string ucsName = LandscapeSuite.Core.NamedUcsMath.CleanRecordName(r.UcsName);
            // A name that cleans down to empty is not written, so Read leaves the UCS name unset.
            if (ucsName.Length > 0) xd.Add(T("UN:" + ucsName));
            // The pack's own sizes, whenever the area has them. 'DT' stays, as the lead and the pack's name.
            if (s.IsSet && s.Sizes != null) xd.Add(T("SZ:" + SizeSets.SizesText(s.Sizes)));
            // The random-length pack's mix, and the seed it was dealt from.
            if (s.Bond == LayBond.RandomLength) {
                // Shares and seed are written only for random length, matching the only case in
                // which Read applies them.
                xd.Add(T("RSH:" + RandomLength.SharesText(s.Shares)));
                xd.Add(T("RS:" + s.Seed.ToString(Inv)));
            }
            // A job kept as drawn records its figure, so the NEXT re-fit judges against that line too.
            if (!string.IsNullOrEmpty(r.KeptFp)) { xd.Add(T("KF:" + r.KeptFp)); xd.Add(T("KW:" + r.KeptWant)); }
            // The pattern the pass followed, then its block, so a later re-fit or count reads it all back.
            if (r.Dir == "follow") { xd.Add(T("FN:" + r.FollowPat)); string ft = (r.Follow ?? new FollowChoice()).Text();
                // The follow text is split hard every 240 characters; Read appends the FO pieces
                // without separators, so the split point does not matter.
                while (ft.Length > 0) { int k = Math.Min(240, ft.Length); xd.Add(T("FO:" + ft.Substring(0, k))); ft = ft.Substring(k); } }
            // The mix. Absent words are a mix of one tile, the default.
            if (r.Mix != null) foreach (string w in LayMix.Write(r.Mix)) xd.Add(T(w));
            // What each piece PRINTS as (Core.PrintsAs), chunked exactly like FM.
            if (r.PrintsAs != null) {
                // A null PrintsAs writes nothing; an empty one writes a bare "PA:". StyleValue
                // tells these apart through rec.PrintsAs != null.
                string pa = r.PrintsAs;
                if (pa.Length == 0) xd.Add(T("PA:"));
                while (pa.Length > 0) {
                    // Same comma-safe chunking as FM, so Read rejoins the pieces with commas.
                    int cut = pa.Length <= 240 ? pa.Length : pa.LastIndexOf(',', 240);
                    if (cut <= 0) cut = Math.Min(240, pa.Length);
                    xd.Add(T("PA:" + pa.Substring(0, cut)));
                    pa = cut < pa.Length ? pa.Substring(cut).TrimStart(',') : "";
                }
            }
            // The whole buffer replaces the app's earlier XData on the hatch, so stale keys from
            // an older record do not survive.
            LandscapeSuite.Core.XDataGuard.Set(h, new ResultBuffer(xd.ToArray()), "a laid area's record");
        }

        /// <summary>The handles of the pass's mates, trimmed, each once, in the order they were written.</summary>
        public static List<string> MatesOf(LayRecord r) {
            // Duplicates and blank entries, such as those left by a leading or trailing comma, are
            // dropped; first-written order is kept.
            var o = new List<string>();
            if (r == null || string.IsNullOrEmpty(r.Mates)) return o;
            foreach (string part in r.Mates.Split(',')) { string w = part.Trim();
                if (w.Length > 0 && !o.Contains(w)) o.Add(w); }
            return o;
        }

        /// <summary>An app-scoped string. The 1001 code that opens the GROUP is added by <see cref="Write"/>, once.</summary>
        private static TypedValue T(string s) { return new TypedValue((int)DxfCode.ExtendedDataAsciiString, s); }

        /// <summary>Strip the record off — leaving the hatch reading as a painted area again.</summary>
        public static void Clear(Entity h) {
            // Setting XData that holds only the app name removes this app's data from the entity.
            // A failure is ignored, so Clear never throws.
            try { h.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName)); } catch { }
        }

        private static void EnsureRegApp(Database db, Transaction tr) {
            // The table is opened for read and upgraded only when the name is missing, so the
            // common path does not write to it.
            var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (rat.Has(AppName)) return;
            rat.UpgradeOpen();
            var rec = new RegAppTableRecord { Name = AppName };
            rat.Add(rec);
            // A new record must be added to the transaction as well as to the table, or it is not
            // committed with the drawing.
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        /// <summary>Is this hatch one the tool laid — decided by its record and by the pattern it asks for.</summary>
        public static bool IsLaid(Hatch h, out LayRecord rec) {
            // A record alone is not enough; the hatch must still draw the pattern the record
            // names. A hatch repatterned by hand then reads as not laid.
            rec = Read(h);
            if (rec == null) return false;
            try {
                // A follow lay is laid by its FIGURE's pattern, not the card's tile.
                return string.Equals(h.PatternName,
                    rec.Dir == "follow" ? rec.FollowPat : LayPattern.PatName(rec.Spec), System.StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }

        /// <summary>Is this area hatch drawn at true size: stamped by a lay or a true-size paint, or drawing a generated
        /// tile pattern.</summary>
        public static bool IsTrueSize(Hatch h) {
            // Any XData under this app or under LS_PT counts as true size, before the fill type is
            // even looked at.
            if (h == null) return false;
            try { using (var xd = h.GetXDataForApplication(AppName)) { if (xd != null) return true; } } catch { }
            try { using (var xd = h.GetXDataForApplication("LS_PT")) { if (xd != null) return true; } } catch { }
            // A solid or gradient fill draws no tiles, whatever its name reads as.
            try { if (h.IsSolidFill || h.IsGradient) return false; } catch { }
            // With no stamp, only a generated tile pattern name marks the hatch as true size.
            try { return TrueSizeLook.IsGeneratedPattern(h.PatternName); } catch { return false; }
        }

        /// <summary>Read every loop's outline, as points in model mm. A hatch's boundary can carry bulges and curves, and a
        /// curve is broken into chords here. <paramref name="arcs"/> receives, per loop, WHERE the boundary is
        /// curved: each run is the first and last index of a curve's own chords in the returned list. Pass null and nothing
        /// changes.</summary>
        public static List<IList<LayPt>> Loops(Hatch h, double mmPerU, List<List<int[]>> arcs = null) {
            // Loops with fewer than three points after cleaning are dropped, so the result can be
            // empty for a hatch that has loops.
            var outer = new List<IList<LayPt>>();
            try {
                // Each loop's points are scaled from drawing units to mm by mmPerU.
                int n = h.NumberOfLoops;
                for (int i = 0; i < n; i++) {
                    var loop = h.GetLoopAt(i);
                    var pts = new List<LayPt>();
                    var runs = new List<int[]>();          // Per loop, the stretches that WERE one curve
                    if (loop.IsPolyline) {
                        var bv = loop.Polyline;
                        int count = bv.Count;
                        for (int k = 0; k < count; k++) {
                            // The last vertex pairs with the first, so the closing edge's bulge is
                            // honoured as well.
                            BulgeVertex a = bv[k], b = bv[(k + 1) % count];
                            var p0 = new LayPt(a.Vertex.X * mmPerU, a.Vertex.Y * mmPerU);
                            var p1 = new LayPt(b.Vertex.X * mmPerU, b.Vertex.Y * mmPerU);
                            pts.Add(p0);
                            // Bulges below 1e-9 count as straight, which keeps float noise from
                            // producing tiny arcs.
                            if (Math.Abs(a.Bulge) > 1e-9) {
                                // The run begins at the arc's own start vertex and ends at its
                                // last added chord point, so it covers the whole curve.
                                int start = pts.Count - 1;
                                Arc(p0, p1, a.Bulge, pts);
                                runs.Add(new int[] { start, pts.Count - 1 });
                            }
                        }
                    } else {
                        foreach (var c in loop.Curves) {
                            var seg = c as LineSegment2d;
                            // A line segment contributes only its start; its end is the next
                            // segment's start.
                            if (seg != null) { pts.Add(new LayPt(seg.StartPoint.X * mmPerU, seg.StartPoint.Y * mmPerU)); continue; }
                            // An arc, an ellipse or any other curve: chords that follow the CURVE, its end point left
                            // to the next segment's start.
                            var pl0                  = pts.Count;
                            // The last sample is skipped because it is the next curve's start
                            // point.
                            var samples = c.GetSamplePoints(Samples(c, mmPerU));
                            for (int v = 0; v + 1 < samples.Length; v++)
                                pts.Add(new LayPt(samples[v].X * mmPerU, samples[v].Y * mmPerU));
                            // A curve run needs at least two points to count as a curve.
                            if (pts.Count - pl0 >= 2) runs.Add(new int[] { pl0, pts.Count - 1 });
                        }
                    }
                    // A drawn loop comes closed (last point = first) or not; our iteration draws the closing edge anyway.
                    if (pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).Length < 1e-6) pts.RemoveAt(pts.Count - 1);
                    // Only a loop the 0.5 mm tolerance cannot carry is cleaned.
                    if (!LandscapeSuite.Core.Lay.LoopClean.IsClean(pts, 0.5)) {
                        List<int[]> cutRuns;
                        pts = LandscapeSuite.Core.Lay.LoopClean.Clean(pts, runs, out cutRuns, 0.5);
                        runs = cutRuns;
                    }
                    if (pts.Count >= 3) {
                        outer.Add(pts);
                        // Runs are clipped to the final point count, and a run starting past the
                        // end is dropped, so no index ever points past the loop.
                        if (arcs != null) arcs.Add(runs.Where(r => r[0] < pts.Count)
                            .Select(r => new int[] { r[0], Math.Min(r[1], pts.Count - 1) }).ToList());
                    }
                }
                // Null and empty mean different things: null is a failed read, an empty list is a
                // hatch with no usable loops.
                return outer;
            } catch (Exception ex) {
                Fault.Note("LayHatch.Loops — the area's boundary could not be read whole; it is not counted", ex);
                // All loops are discarded on any failure, so callers never get an outline that is
                // only partly read.
                return null;                           // can't read a loop — treat as nothing rather than wrong
            }
        }

        /// <summary>The outline a CLOSED AutoCAD object draws, as points — the same shape <see cref="Loops"/> gives an area,
        /// and built the same way. <paramref name="runs"/> receives, where the outline is curved, the same runs
        /// <see cref="Loops"/> reports.</summary>
        public static List<LayPt> CurveLoop(Autodesk.AutoCAD.DatabaseServices.Curve c, double mmPerU, List<int[]> runs) {
            if (c == null) return null;
            try {
                // Circles and ellipses are accepted even though they are not flagged as Closed;
                // open curves give no area.
                if (!c.Closed && !(c is Circle) && !(c is Ellipse)) return null;   // a line, an arc, an open curve: no area
                var pts = new List<LayPt>();
                var p = c as Polyline;
                if (p != null) {
                    // A polyline's bulge is the boundary's real shape, so it is kept and drawn as an arc — the same answer
                    // the hatch loops give.
                    for (int i = 0, n = p.NumberOfVertices; i < n; i++) {
                        var a = p.GetPoint2dAt(i);
                        var b = p.GetPoint2dAt((i + 1) % n);
                        double bulge = 0;
                        // A failure reading a bulge counts as a straight edge, not as a lost
                        // outline.
                        try { bulge = p.GetBulgeAt(i); } catch { bulge = 0; }
                        var p0 = new LayPt(a.X * mmPerU, a.Y * mmPerU);
                        var p1 = new LayPt(b.X * mmPerU, b.Y * mmPerU);
                        pts.Add(p0);
                        if (Math.Abs(bulge) > 1e-9) {
                            int start = pts.Count - 1;
                            Arc(p0, p1, bulge, pts);
                            if (runs != null) runs.Add(new int[] { start, pts.Count - 1 });
                        }
                    }
                } else {
                    // Circle / Ellipse / spline: sampled over the curve's own parameter range; a circle takes the chord
                    // count that holds it within tolerance, anything else 96 chords.
                    int chords = 96;
                    var circ = c as Circle;
                    // A circle's count follows its size in mm, so a larger circle gets more
                    // chords; an ellipse or spline always gets 96.
                    if (circ != null) chords = ChordCount(circ.Radius * mmPerU, 2 * Math.PI);
                    var toModel = Matrix3d.Identity;
                    try { var nrm = c.GetPlane().Normal;
                        // Only a curve whose normal is not +Z is turned into its own plane, so
                        // plan drawings pass through untouched.
                        if (!(nrm.IsParallelTo(Vector3d.ZAxis) && nrm.Z > 0))   // only off the plan does the frame turn
                            toModel = Matrix3d.WorldToPlane(nrm); } catch { }
                    double a0 = c.StartParam, a1 = c.EndParam;
                    for (int i = 0; i < chords; i++) {
                        // The points run from the start parameter and stop short of the end, so a
                        // closed curve never repeats its first point.
                        var w = c.GetPointAtParameter(a0 + (a1 - a0) * i / chords).TransformBy(toModel);
                        pts.Add(new LayPt(w.X * mmPerU, w.Y * mmPerU));
                    }
                    // The whole sampled outline is one curve, so one run covers every point.
                    if (runs != null && pts.Count >= 3) runs.Add(new int[] { 0, pts.Count - 1 });   // one run all round
                }
                if (pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).Length < 1e-6) pts.RemoveAt(pts.Count - 1);
                // Clip any run to the outline as it now stands.
                if (runs != null) {
                    // Runs are clipped before cleaning so the cleaner never gets an index past the
                    // outline.
                    var clipped = runs.Where(r => r[0] < pts.Count).Select(r => new int[] { r[0], Math.Min(r[1], pts.Count - 1) }).ToList();
                    runs.Clear(); runs.AddRange(clipped);
                }
                if (!LandscapeSuite.Core.Lay.LoopClean.IsClean(pts, 0.5)) {
                    List<int[]> cutRuns;
                    pts = LandscapeSuite.Core.Lay.LoopClean.Clean(pts, runs, out cutRuns, 0.5);
                    if (runs != null) { runs.Clear(); runs.AddRange(cutRuns); }
                }
                // Fewer than three points can't enclose an area, so they return null rather than a
                // degenerate loop.
                return pts.Count >= 3 ? pts : null;
            } catch (Exception ex) {
                Fault.Note("LayHatch.CurveLoop — a closed curve's outline could not be read", ex);
                return null;                           // a curve we cannot read: no area rather than a wrong one
            }
        }

        /// <summary>How many points a curved boundary is told down to: the resolution it was drawn at, never coarser.</summary>
        private static int Samples(Autodesk.AutoCAD.Geometry.Curve2d c, double mmPerU) {
            try {
                var arc = c as CircularArc2d;
                if (arc != null) {
                    double radius = arc.Radius * mmPerU;     // in mm, so the count depends on the size it is drawn at
                    double sweep = Math.Abs(arc.EndAngle - arc.StartAngle);
                    // GetSamplePoints takes a point count, which is one more than the chord count,
                    // hence the +1.
                    return ChordCount(radius, sweep) + 1;
                }
            } catch { }
            return 48;                                  // an ellipse or any other curve: a fixed resolution
        }

        /// <summary>The chord count that holds a curved outline within 0.5 mm of the curve: 2∙acos(1−t/r) per chord,
        /// clamped to 2..512 so a vanishing radius never divides to nothing.</summary>
        public static int ChordCount(double radiusMm, double sweepRad) {
            // For chord angle θ the sagitta is r(1−cos(θ/2)); holding it at 0.5 mm gives θ =
            // 2·acos(1−0.5/r). For example, r = 1000 mm gives θ ≈ 0.063 rad, so a full circle
            // needs 100 chords.
            double r = Math.Abs(radiusMm);
            // A radius of almost zero returns the minimum without dividing by it.
            if (r < 1e-6) return 2;
            // The clamp keeps acos in its domain when r < 0.25 mm, where 1−0.5/r would drop below
            // −1.
            double chord = 2.0 * Math.Acos(Math.Max(-1.0, Math.Min(1.0, 1.0 - 0.5 / r)));
            // Guards the division below against a chord angle of zero.
            if (chord <= 1e-6) chord = 0.05;
            int k = (int)Math.Ceiling(Math.Abs(sweepRad) / chord);
            // Even a huge arc stops at 512 chords, so its sag can grow beyond 0.5 mm there.
            return Math.Max(2, Math.Min(512, k));
        }

        /// <summary>Chords for the arc joining <paramref name="p0"/> to <paramref name="p1"/> with <paramref name="b"/> = tan(θ/4). A hatch's
        /// bulge follows the loop's drawing direction, so added chords only SAG — they give the inside line more points to
        /// clip against, which is what makes lines meet the arc properly instead of being shaved off at its chord.</summary>
        private static void Arc(LayPt p0, LayPt p1, double b, List<LayPt> into) {
            // Two coincident ends have no arc, so nothing is added.
            var d = p1 - p0; double c = d.Length;
            if (c < 1e-9) return;
            // The bulge is tan(θ/4), so θ = 4·atan(b). A bulge of 1 is a half circle, θ = π, and
            // its centre is the chord's midpoint.
            double theta = 4.0 * Math.Atan(b);
            // The radius stays signed, so a negative bulge puts the centre on the other side of
            // the chord.
            double r = c / (2.0 * Math.Sin(theta / 2.0));
            var mid = (p0 + p1) * 0.5;
            // The unit left normal of the chord; with the signed offset below it reaches the
            // centre for either bulge direction.
            var perp = new LayPt(-d.Y / c, d.X / c);
            double dist = r * Math.Cos(theta / 2.0);
            var centre = mid + perp * dist;
            double aStart = Math.Atan2(p0.Y - centre.Y, p0.X - centre.X);
            double R = Math.Abs(r);
            // A signed θ sweeps clockwise for a negative bulge, following the loop's direction.
            int n = ChordCount(R, theta);
            // Only interior points are added; the start is already there and the end is the next
            // vertex.
            for (int k = 1; k < n; k++) {
                double a = aStart + theta * k / n;
                into.Add(new LayPt(centre.X + R * Math.Cos(a), centre.Y + R * Math.Sin(a)));
            }
        }

        /// <summary>Give a hatch its outer and inner loops, in model mm (writes them in the drawing's units).</summary>
        public static void SetLoops(Hatch h, IList<IList<LayPt>> loopsMm, double mmPerU) {
            // The hatch is made non-associative first so replacing its loops does not leave it
            // tied to the old boundary objects.
            try { h.Associative = false; } catch { }
            while (h.NumberOfLoops > 0) h.RemoveLoopAt(0);
            for (int i = 0; i < loopsMm.Count; i++) {
                var L = loopsMm[i];
                // Null loops or loops under three points are skipped, but the index still decides
                // External, so if the first loop is skipped no loop is External.
                if (L == null || L.Count < 3) continue;
                var ring = new Point2dCollection(); var bulges = new DoubleCollection();
                foreach (var p in L) { ring.Add(new Point2d(p.X / mmPerU, p.Y / mmPerU)); bulges.Add(0); }
                // The first point is repeated to close the ring, giving one more bulge than there
                // are points in the loop.
                ring.Add(new Point2d(L[0].X / mmPerU, L[0].Y / mmPerU)); bulges.Add(0);   // close it
                h.AppendLoop(i == 0 ? HatchLoopTypes.External : HatchLoopTypes.Default, ring, bulges);
            }
            h.EvaluateHatch(true);
        }

        /// <summary>Redraw a laid area with the figure pattern a follow pass lays, at full scale from its own
        /// origin, and stamp the record. Without a <paramref name="normal"/> the hatch's own normal is the frame.</summary>
        public static void ApplyFollow(Transaction tr, Database db, Hatch h, LayRecord rec, string pattern, double mmPerU, double[] normal = null) {
            // The original look from an earlier lay is kept, so laying again does not overwrite it
            // with the tool's own pattern.
            var h1 = Read(h);
            if (h1 != null && !string.IsNullOrEmpty(h1.H1Pattern)) {
                rec.H1Pattern = h1.H1Pattern; rec.H1Type = h1.H1Type; rec.H1Scale = h1.H1Scale;
                rec.H1Angle = h1.H1Angle; rec.H1Ox = h1.H1Ox; rec.H1Oy = h1.H1Oy;
            } else {
                rec.H1Pattern = h.PatternName; rec.H1Type = (int)h.PatternType; rec.H1Scale = h.PatternScale;
                rec.H1Angle = h.PatternAngle; rec.H1Ox = h.Origin.X; rec.H1Oy = h.Origin.Y;
            }
            if (normal == null) normal = new double[] { h.Normal.X, h.Normal.Y, h.Normal.Z };
            // The origin and pattern are set in the hatch's own OCS through a temporary UCS, which
            // is restored when the using block ends.
            using (OcsUcs(db, normal)) {
                h.Origin = new Point2d(0, 0);
                h.PatternScale = 1.0 / mmPerU;
                // Scale is set both before and after SetHatchPattern, as in Apply, where the
                // re-set is noted as needed because the pattern call can reset it.
                h.SetHatchPattern(HatchPatternType.CustomDefined, pattern);
                h.PatternScale = 1.0 / mmPerU;
                h.PatternAngle = 0;
                try { h.PatternDouble = false; } catch { }
                h.Origin = new Point2d(0, 0);
                h.EvaluateHatch(false);
            }
            // The fingerprint is taken from the evaluated outline, and any failure leaves it
            // empty, which StyleValue treats as no stamp to compare.
            try { var loops = Loops(h, mmPerU); rec.Fp = (loops == null || loops.Count == 0) ? "" : OutlineFp(loops); } catch { rec.Fp = ""; }
            Write(tr, db, h, rec);
        }

        /// <summary>Lay the record's tile over the area at <paramref name="placeMm"/> and stamp the record. The original
        /// look the area had before it was first laid is kept in the record. Without a <paramref name="normal"/> the
        /// hatch's own normal is the frame.</summary>
        public static void Apply(Transaction tr, Database db, Hatch h, LayRecord rec, LayPlace placeMm, double mmPerU, double[] normal = null) {
            // As in ApplyFollow, an earlier record's original look wins over what the hatch shows
            // now.
            var h1 = Read(h);
            if (h1 != null && !string.IsNullOrEmpty(h1.H1Pattern)) {
                rec.H1Pattern = h1.H1Pattern; rec.H1Type = h1.H1Type; rec.H1Scale = h1.H1Scale;
                rec.H1Angle = h1.H1Angle; rec.H1Ox = h1.H1Ox; rec.H1Oy = h1.H1Oy;
            } else {
                // An area that was never laid by this tool (a solid fill, a plain hatch): capture whatever it was pointing at
                // as the "original" our refit would undo back to.
                rec.H1Pattern = h.PatternName; rec.H1Type = (int)h.PatternType; rec.H1Scale = h.PatternScale;
                rec.H1Angle = h.PatternAngle; rec.H1Ox = h.Origin.X; rec.H1Oy = h.Origin.Y;
            }
            LayPlacer.Crumb?.Invoke("apply ensure");
            // The pattern on the Hatch is its identity, so it must resolve in this drawing.
            string patName = LayPatFile.Ensure(rec.Spec);
            LayPlacer.Crumb?.Invoke("apply pattern " + patName);
            // A pattern drawn in mm is scaled to drawing units. For example, with 1000 mm per unit
            // the scale is 0.001.
            double dpat = 1.0 / mmPerU;
            double patAngle = placeMm.AngleDeg * Math.PI / 180.0;
            if (normal == null) normal = new double[] { h.Normal.X, h.Normal.Y, h.Normal.Z };
            using (OcsUcs(db, normal)) {
                // Angle and scale are set before the pattern as well as after it, and the origin
                // twice, so the evaluated hatch always has the final values.
                h.PatternAngle = patAngle; h.PatternScale = dpat;
                h.Origin = new Point2d(placeMm.O.X / mmPerU, placeMm.O.Y / mmPerU);
                h.SetHatchPattern(HatchPatternType.CustomDefined, patName);
                h.PatternAngle = patAngle; h.PatternScale = dpat;   // re-assert: SetHatchPattern can reset them
                try { h.PatternDouble = false; } catch { }
                h.Origin = new Point2d(placeMm.O.X / mmPerU, placeMm.O.Y / mmPerU);   // and the grid's anchor
                LayPlacer.Crumb?.Invoke("apply evaluate");
                h.EvaluateHatch(false);
            }
            // A fingerprint of the freshly laid outline lets a later check tell whether the area
            // moved.
            try { var loops = Loops(h, mmPerU); rec.Fp = (loops == null || loops.Count == 0) ? "" : OutlineFp(loops); } catch { rec.Fp = ""; }
            Write(tr, db, h, rec);
        }

        // ----- plain-English words for a record -----
        /// <summary>The tile word of a spec: bond, sizes, drawn tile and, for a random-length pack, its signature.</summary>
        public static string TileWord(LaySpec s) {
            if (s == null) return "";
            // For a set, the second size shown is taken from the set's sizes, falling back to
            // sizes derived from the lead L and W; otherwise it is W.
            double l2 = s.IsSet ? SizeSets.NameSecond(SizeSets.KindOf(s.Bond), s.Sizes ?? SizeSets.SizesFromLead(SizeSets.KindOf(s.Bond), s.L, s.W)) : s.W;
            // The word is bond:L:second[:drawn][:signature]; random length always carries the
            // drawn slot, even empty, so the signature is always fifth.
            return LayPattern.BondCode(s.Bond) + ":" + s.L.ToString("0.###", Inv) + ":" + l2.ToString("0.###", Inv)
                + (string.IsNullOrEmpty(s.Drawn) && s.Bond != LayBond.RandomLength ? "" : ":" + s.Drawn)
                + (s.Bond == LayBond.RandomLength ? ":" + RandomLength.PackSignature(s) : "");
        }

        /// <summary>A tile word in words — its bond name and sizes, "with a drawn tile" where it has one. Plain English only.</summary>
        public static string TileWords(string word) {
            string[] p = (word ?? "").Split(':');
            // Only 3 to 5 fields are a tile word; anything else is returned as it stands.
            if (p.Length < 3 || p.Length > 5) return word ?? "";
            LaySpec s = LaySource.SpecFromBondCode(p[0], D(p[1]), D(p[2]), "one", 0);
            string drawn = p.Length >= 4 && p[3].Length > 0 ? " with a drawn tile" : "";
            // A random-length pack names its pack as well.
            if (p.Length == 5) drawn = drawn + " · " + RandomLength.PackWords(p[4]);
            // An unknown bond code returns the word unchanged rather than a half-built phrase.
            return s != null ? LayPattern.BondName(s.Bond) + " " + MadeUnits.Plain(D(p[1])) + " × " + MadeUnits.Plain(D(p[2])) + drawn : word;
        }

        /// <summary>The parts of a tile word that changed, in plain words — for the pass's own "what changed" line.</summary>
        public static string ChangeWords(string wore, string want) {
            // An empty wanted word means the variant no longer lays at true size.
            if (string.IsNullOrEmpty(want)) return "laid as " + TileWords(wore) + ", and the variant no longer lays at true size";
            string[] a = (wore ?? "").Split(':'), b = want.Split(':');
            if (a.Length < 3 || b.Length < 3) return "laid as " + TileWords(wore) + "; the variant is now " + TileWords(want);
            var bits = new List<string> { "laid as " + TileWords(wore) };
            if (!string.Equals(a[0], b[0], StringComparison.OrdinalIgnoreCase)) {
                LaySpec s = LaySource.SpecFromBondCode(b[0], D(b[1]), D(b[2]), "one", 0);
                bits.Add("the pattern is now " + (s != null ? LayPattern.BondName(s.Bond) : b[0]));
            }
            // Sizes are compared as text, so "400" and "400.0" count as a change.
            if (a[1] != b[1] || a[2] != b[2]) bits.Add("the size is now " + b[1] + " × " + b[2]);
            // The drawn tile's word changes when the tile is drawn again.
            string wd = a.Length > 3 ? a[3] : "", wn = b.Length > 3 ? b[3] : "";
            if (!string.Equals(wd, wn, StringComparison.OrdinalIgnoreCase))
                bits.Add(wn.Length == 0 ? "the drawn tile is gone" : (wd.Length == 0 ? "the variant now has a drawn tile" : "the tile was drawn again"));
            // The pack's own sizes and mix changed.
            string wsh = a.Length > 4 ? a[4] : "", wnh = b.Length > 4 ? b[4] : "";
            // A pack that lost its signature is not reported here; only a new, non-empty one is.
            if (!string.Equals(wsh, wnh, StringComparison.Ordinal) && wnh.Length > 0)
                bits.Add("the pack is now " + RandomLength.PackWords(wnh));
            // If none of the fields shown differ, the full new word is named so the line never
            // reads as no change.
            if (bits.Count == 1) bits.Add("the variant is now " + TileWords(want));
            return string.Join("; ", bits.ToArray());
        }

        /// <summary>The per-hatch twin of <see cref="ChangeWords"/> — "is laid at 400 × 100; its card now says 150 × 30".
        /// <paramref name="one"/> decides the verb.</summary>
        public static string HeadWords(string wore, string want, bool one) {
            // The checks run from the coarsest difference down, and only the first difference
            // found is reported.
            string verb = one ? "is" : "are";
            if (string.IsNullOrEmpty(want)) return verb + " laid at true size; its card no longer lays at true size";
            string[] a = (wore ?? "").Split(':'), b = want.Split(':');
            if (a.Length < 3 || b.Length < 3) return verb + " laid as " + TileWords(wore) + "; its card now says " + TileWords(want);
            if (!string.Equals(a[0], b[0], StringComparison.OrdinalIgnoreCase))
                return verb + " laid as " + BondWords(wore) + "; its card now says " + BondWords(want);
            if (a[1] != b[1] || a[2] != b[2]) return verb + " laid at " + MadeUnits.Plain(D(a[1])) + " × " + MadeUnits.Plain(D(a[2]))
                + "; its card now says " + MadeUnits.Plain(D(b[1])) + " × " + MadeUnits.Plain(D(b[2]));
            string wd = a.Length > 3 ? a[3] : "", wn = b.Length > 3 ? b[3] : "";
            if (!string.Equals(wd, wn, StringComparison.OrdinalIgnoreCase))
                return verb + " laid " + (wn.Length == 0 ? "with a drawn tile; its card no longer has one"
                    : (wd.Length == 0 ? "without a drawn tile; its card now has one" : "with an older drawing of its tile; its card's tile was drawn again"));
            // A pack whose lengths changed names the pack.
            string ash = a.Length > 4 ? a[4] : "", bsh = b.Length > 4 ? b[4] : "";
            if (!string.Equals(ash, bsh, StringComparison.Ordinal) && bsh.Length > 0)
                return verb + " laid with an older pack of lengths; its card now says " + RandomLength.PackWords(bsh);
            return verb + " laid as " + TileWords(wore) + "; its card now says " + TileWords(want);
        }

        /// <summary>A tile word's bond name only.</summary>
        public static string BondWords(string word) {
            string[] p = (word ?? "").Split(':');
            if (p.Length < 3) return word ?? "";
            LaySpec s = LaySource.SpecFromBondCode(p[0], D(p[1]), D(p[2]), "one", 0);
            return s != null ? LayPattern.BondName(s.Bond) : p[0];
        }

        /// <summary>"400 × 100" for a tile word's sizes.</summary>
        public static string SizeWords(string word) {
            string[] p = (word ?? "").Split(':');
            if (p.Length < 3) return "";
            return MadeUnits.Plain(D(p[1])) + " × " + MadeUnits.Plain(D(p[2]));
        }

        // ----- coverage sums, for checks and the duplicate warning -----
        /// <summary>A fingerprint of an area's outline — its loop count, its area in hundreds of mm², and its bounding box
        /// rounded to the mm — so the check "does it still match its stamp" can tell a laid area from one pasted or moved
        /// after laying.</summary>
        public static string OutlineFp(IList<IList<LayPt>> loops) {
            double minx, miny, maxx, maxy;
            double area = 0;
            var all = new List<LayPt>();
            // Loop areas are added as absolute values, so holes add to the total rather than
            // subtract from it.
            foreach (var l in loops) { all.AddRange(l); area += Math.Abs(LayMath.Area(l)); }
            LayMath.Bounds(all, out minx, out miny, out maxx, out maxy);
            return string.Join(",",
                loops.Count.ToString(Inv),
                Math.Round(area / 100.0).ToString("0", Inv),
                Math.Round(minx).ToString("0", Inv), Math.Round(miny).ToString("0", Inv),
                Math.Round(maxx).ToString("0", Inv), Math.Round(maxy).ToString("0", Inv));
        }

        /// <summary>Whether a start word anchors the lay to the area's outline.</summary>
        public static bool Anchored(string start) { return start == "edge" || start == "centred" || start == "best"; }

        /// <summary>The style word a laid area reports: its tile word, with marks for a moved outline, a line-like area,
        /// its printed pieces and a kept line. Null where the hatch is not laid.</summary>
        public static string StyleValue(Hatch h) {
            LayRecord rec;
            // GetXDataForApplication returns a buffer that is disposable; here it is only tested
            // against null.
            if (h == null || h.GetXDataForApplication(AppName) == null || !IsLaid(h, out rec)) return null;
            string wv = TileWord(rec.Spec);
            List<IList<LayPt>> live = null;
            try { live = Loops(h, ThumbnailService.MmPerUnitOf(h.Database)); } catch { live = null; }
            if (live != null && live.Count > 0) {
                // An anchored lay whose outline no longer matches its stamp was pasted or moved after laying.
                if (!string.IsNullOrEmpty(rec.Fp) && Anchored(rec.Start) && OutlineFp(live) != rec.Fp) {
                    wv += "|moved";
                    // On a dressed drawing the move is marked as such too.
                    if (LandscapeSuite.Drawing.Presentation.PresPavingDraw.EverDressed(h.Database)) wv += "|pres";
                }
                // More than 80% line share marks the area as line-like.
                if (LayPlacer.LineShare(live, rec.Spec) > 0.8) wv += "|limit";
                // An unanchored lay whose outline moved, and which prints anything but plain pieces.
                if (!Anchored(rec.Start) && !string.IsNullOrEmpty(rec.Fp) && OutlineFp(live) != rec.Fp
                    && LandscapeSuite.Core.PrintsAs.Read(rec.PrintsAs).Values.Any(k => k != "plain"))
                    wv += "|pmoved";
            }
            // An area that has carried a mixed print, or whose mix reads mixed NOW.
            if (rec.PrintsAs != null || (rec.Mix != null && rec.Mix.Shares != null && rec.Mix.Shares.Count > 1)) wv += "|pa:" + rec.PrintsAs;
            // An area kept as edited while its outline still matches the kept one.
            if (live != null && live.Count > 0 && !string.IsNullOrEmpty(rec.KeptFp) && OutlineFp(live) == rec.KeptFp)
                wv += "|kept:" + rec.KeptWant;
            return wv;
        }

        /// <summary>Keep a laid area as edited: record its current outline and the wanted word under KF/KW.
        /// Returns whether it kept the line.</summary>
        public static bool KeepAsEdited(Transaction tr, Database db, Hatch h, string want) {
            LayRecord rec;
            // The hatch must still be laid and have a readable outline, or nothing is written.
            if (h == null || !IsLaid(h, out rec) || rec == null) return false;
            List<IList<LayPt>> live = Loops(h, ThumbnailService.MmPerUnitOf(db));
            if (live == null || live.Count == 0) return false;
            // The hatch may come in open for read; it is upgraded before Write sets its XData.
            if (!h.IsWriteEnabled) h.UpgradeOpen();
            rec.KeptFp = OutlineFp(live);
            rec.KeptWant = want ?? "";
            Write(tr, db, h, rec);
            return true;
        }

        /// <summary>Set the UCS to the world frame for the life of the returned object; null where nothing changed.</summary>
        internal static IDisposable WorldUcs(Database db) { return OcsUcs(db, null); }

        /// <summary>Set the UCS to the OCS of <paramref name="normal"/> for the life of the returned object, so a
        /// hatch's origin is read and written in the frame it is drawn in; null where nothing changed.</summary>
        internal static IDisposable OcsUcs(Database db, double[] normal) { return OcsUcs(db, normal, 0); }
        /// <summary>The same, with the frame turned by <paramref name="turnRad"/>.</summary>
        internal static IDisposable OcsUcs(Database db, double[] normal, double turnRad) {
            // Returns null, meaning nothing to restore, for a document that can't be found, a UCS
            // that already matches, or any failure; using on null is allowed.
            try {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.GetDocument(db);
                if (doc == null) return null;
                var ed = doc.Editor;
                Matrix3d frame = OcsMatrix(normal, turnRad);
                var keep = ed.CurrentUserCoordinateSystem;
                // An already matching UCS is left alone, so no restore is needed.
                if (keep.IsEqualTo(frame)) return null;
                // The current UCS name is captured before the change, so a named UCS can be put
                // back by name.
                string name = LandscapeSuite.Core.UcsKeep.NameNow(doc);
                ed.CurrentUserCoordinateSystem = frame;
                return new UcsBack(doc, name, keep);
            } catch { return null; }   // a locked drawing simply leaves the UCS where it is
        }
        /// <summary>The OCS matrix of <paramref name="normal"/>, turned by <paramref name="turnRad"/>, with its origin on the
        /// WCS origin.</summary>
        internal static Matrix3d OcsMatrix(double[] normal, double turnRad) {
            // A normal counts as off plan when it tilts or points down. With no normal and no
            // turn, the frame is the world frame.
            bool off = normal != null && (Math.Abs(normal[0]) > 1e-9 || Math.Abs(normal[1]) > 1e-9 || normal[2] < 0);
            if (!off && Math.Abs(turnRad) <= 1e-12) return Matrix3d.Identity;
            var xDir = new double[] { 1, 0, 0 }; var yDir = new double[] { 0, 1, 0};
            var nrm = Vector3d.ZAxis;
            if (off) { LandscapeSuite.Core.Lay.LayFrame.Axes(normal, out xDir, out yDir);
                nrm = new Vector3d(normal[0], normal[1], normal[2]).GetNormal(); }
            var x0 = new Vector3d(xDir[0], xDir[1], xDir[2]);
            var y0 = new Vector3d(yDir[0], yDir[1], yDir[2]);
            double c = Math.Cos(turnRad), s = Math.Sin(turnRad);
            // The axes are turned about the normal by turnRad: x' = x cos + y sin, y' = y cos − x
            // sin.
            return Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                Point3d.Origin, x0 * c + y0 * s, y0 * c - x0 * s, nrm);
        }

        /// <summary>The angle the record's pattern draws across the hatch, which is not always <c>h.PatternAngle</c>:
        /// computed from the pattern definition against its family's own angle when one can be read, falling back to
        /// <c>h.PatternAngle</c>.</summary>
        public static double DrawnAngle(Hatch h) {
            try {
                // With no pattern definition, the hatch angle is all there is.
                if (h == null || h.NumberOfPatternDefinitions == 0) return h == null ? 0 : h.PatternAngle;
                var fam = LandscapeSuite.UI.PatHatch.LayFamilies(h.PatternName);
                if (fam == null || fam.Count == 0) return h.PatternAngle;
                // The family's own angle, in degrees, is taken off the first definition's angle,
                // in radians.
                return h.GetPatternDefinitionAt(0).Angle - fam[0].Angle * Math.PI / 180.0;
            } catch { return h == null ? 0 : h.PatternAngle; }
        }

        /// <summary>Revert an area to the look it had before we laid it: put its original pattern back on the hatch.
        /// Returns false if the area carries no record.</summary>
        public static bool Restore(Hatch h) {
            var rec = Read(h);
            // Without a stored original pattern there is nothing to restore, so the record is left
            // on the hatch.
            if (rec == null || string.IsNullOrEmpty(rec.H1Pattern)) return false;
            h.PatternAngle = rec.H1Angle;
            h.PatternScale = rec.H1Scale > 0 ? rec.H1Scale : 1.0;
            var typ = (HatchPatternType)rec.H1Type;
            // A solid is built in the session from its recipe; only a woven pattern has a file to make safe.
            LandscapeSuite.Core.JobPatternReach.Ensure(rec.H1Pattern);
            // If the stored type fails, it tries PreDefined, then CustomDefined; an exception from
            // that last try reaches the caller.
            try { h.SetHatchPattern(typ, rec.H1Pattern); }
            catch { try { h.SetHatchPattern(HatchPatternType.PreDefined, rec.H1Pattern); } catch { h.SetHatchPattern(HatchPatternType.CustomDefined, rec.H1Pattern); } }
            // Angle and scale are set again after SetHatchPattern, and a scale of zero or less
            // becomes 1.
            h.PatternAngle = rec.H1Angle;
            h.PatternScale = rec.H1Scale > 0 ? rec.H1Scale : 1.0;
            h.Origin = new Point2d(rec.H1Ox, rec.H1Oy);
            h.EvaluateHatch(false);
            // The record is removed only after the look is back, so a failed restore keeps it.
            Clear(h);
            return true;
        }

        /// <summary>Record the look a laid area should return to on <see cref="Restore"/> — the pattern, scale, angle and
        /// origin given. Only the first slot is kept; returns false for any other or for an area that is not laid.</summary>
        public static bool KeepsItsTile(Transaction tr, Database db, Hatch hw, int slot, string pattern, double scale, double angleRad, double originX, double originY) {
            if (slot != 0) return false;
            LayRecord rec;
            if (!IsLaid(hw, out rec)) return false;
            // A given pattern is stored as PreDefined; an empty pattern keeps the one already
            // stored.
            if (!string.IsNullOrEmpty(pattern)) { rec.H1Pattern = pattern; rec.H1Type = (int)HatchPatternType.PreDefined; }
            // A scale of zero or less keeps the stored scale.
            if (scale > 0) rec.H1Scale = scale;
            rec.H1Angle = angleRad;
            rec.H1Ox = originX; rec.H1Oy = originY;
            try { if (!hw.IsWriteEnabled) hw.UpgradeOpen(); } catch { }
            Write(tr, db, hw, rec);
            return true;
        }

        /// <summary>The original pattern and scale a laid area carries in its record.</summary>
        public static bool H1Style(Hatch h, out string pattern, out double scale) {
            pattern = null; scale = 0;
            LayRecord r;
            if (!IsLaid(h, out r) || string.IsNullOrEmpty(r.H1Pattern)) return false;
            pattern = r.H1Pattern; scale = r.H1Scale;
            return true;
        }

        /// <summary>A laid area's or a band's pieces by kind, as the tally's own text; "" where there is none.</summary>
        public static string PieceTallyOf(Hatch h) {
            try {
                if (h == null) return "";
                // A hatch with no LS_LAY record falls back to a tally stored on the hatch itself.
                if (h.GetXDataForApplication(AppName) == null) {
                    var blp = PieceTallyX.Read(h);
                    return blp == null ? "" : blp.Write();
                }
                LayRecord rec; if (!IsLaid(h, out rec)) return "";
                // Only a follow lay goes through the follow engine; a grid lay is tallied by
                // ShapeTally.
                if (rec.Dir != "follow") return LandscapeSuite.Drawing.Laying.ShapeTally.OfGrid(h, rec);
                LandscapeSuite.Core.Follow.FollowUnit unit;
                var lay = FollowOf(h, rec, out unit);
                if (lay == null) return "";
                var ring = LandscapeSuite.Drawing.Laying.ShapeTally.RingCentre(h);
                // A ring-centred area counts its pieces as ring cuts; otherwise they are tallied
                // by kind.
                return (ring == null ? LandscapeSuite.Core.Borders.PieceTally.Of(lay, unit) : LandscapeSuite.Core.Lay.ShapeCuts.Ring(lay, unit, ring)).Write();
            } catch (Exception ex) {
                Fault.Note("LayHatch.PieceTallyOf — a followed lay's or a band's pieces by kind are not in the schedule", ex);
                return "";
            }
        }

        /// <summary>
        /// Counts a laid area's whole pieces and cut pieces, with slivers counted as cut; estimated
        /// is set when the count comes from area alone.
        /// </summary>
        public static void Pieces(Hatch h, out long pieces, out long cut, out bool estimated) {
            // The outputs start at zero, so every early return reports nothing counted.
            pieces = 0; cut = 0; estimated = false;
            try {
                if (h == null) return;
                // A hand-laid strip has no 'LS_LAY' record, but its pieces may still be tallied on it.
                if (h.GetXDataForApplication(AppName) == null) {
                    var blp = PieceTallyX.Read(h);
                    if (blp != null) { pieces = blp.Pieces; cut = blp.NotWhole; }
                    return;
                }
                LayRecord rec; if (!IsLaid(h, out rec)) return;
                // An area laid with mates on one floor is counted as its share of the whole floor's lay.
                if (!string.IsNullOrEmpty(rec.Floor) && MatesOf(rec).Count > 0
                    && FloorShare(h, rec, out pieces, out cut, out estimated)) return;
                Handle hKey = h.Handle;
                string HAN = hKey.ToString();
                double DenomCache = 0; try { DenomCache = h.Area; } catch { }
                // The fingerprint covers pattern, origin, angle, scale, loop count, area and
                // drawing file, so a change to any of them forces a fresh count.
                string LAY_FP = string.Join("|", new string[] {
                    h.PatternName,
                    N(h.Origin.X), N(h.Origin.Y), N(h.PatternAngle), N(h.PatternScale),
                    h.NumberOfLoops.ToString(Inv), N(Math.Round(DenomCache, 6)),
                    (h.Database == null ? "" : h.Database.Filename) });
                // The lock only covers the dictionary; the count itself runs outside it, so two
                // callers may both compute and the last one stores its result.
                lock (_memoGate) { PiecesMemo _hit; if (_memo.TryGetValue(HAN, out _hit) && _hit.Fp == LAY_FP) { pieces = _hit.Pieces; cut = _hit.Cut; estimated = _hit.Est; return; } }
                double mmPerU = ThumbnailService.MmPerUnitOf(h.Database);
                var loops = Loops(h, mmPerU);
                if (loops == null || loops.Count == 0) return;
                // Computed for every kind of lay, but only used to pick the estimate path.
                double denom = LayCount.EstimatePieces(rec.Spec, LayCount.AreaMm2(loops));
                if (rec.Dir == "follow") {
                    // A followed area answers from what its pass lays.
                    LandscapeSuite.Core.Follow.FollowUnit unit;
                    var lay = FollowOf(h, rec, out unit);
                    if (lay == null) return;
                    pieces = lay.Pieces.Count;
                    cut = LandscapeSuite.Core.Follow.FollowCount.NotWhole(lay);
                } else if (denom > 5000000 || LayCount.CountsFromArea(rec.Spec)) {
                    // Too many to count piece by piece, or counted by area only: an estimate.
                    pieces = (long)Math.Round(denom); cut = 0; estimated = true;
                } else {
                    // Count AS LAID, from the hatch's own origin and angle.
                    var place = new LayPlace(new LayPt(h.Origin.X * mmPerU, h.Origin.Y * mmPerU), h.PatternAngle * 180.0 / Math.PI);
                    var lc = LayCount.CountLoops(loops, rec.Spec, place, false, null);
                    if (lc == null) return;
                    pieces = lc.Pieces; cut = lc.Cut + lc.Slivers;
                }
                lock (_memoGate) { _memo[HAN] = new PiecesMemo { Fp = LAY_FP, Pieces = pieces, Cut = cut, Est = estimated }; }
            } catch (Exception ex) {
                // A hatch whose record or loops can't be read contributes nothing — the fault is kept so it can be named.
                Fault.Note("LayHatch.Pieces — a laid area's pieces are not in the schedule", ex);
                pieces = 0; cut = 0; estimated = false;
            }
        }

        /// <summary>A fingerprint of one hatch's handle, pattern, placement, loops and area, for the floor memo.</summary>
        private static string HatchFp(Hatch x) {
            // A hatch whose area can't be read gets 0 in the fingerprint.
            double denom = 0; try { denom = x.Area; } catch { }
            return string.Join("|", new string[] { x.Handle.ToString(), x.PatternName,
                N(x.Origin.X), N(x.Origin.Y), N(x.PatternAngle), N(x.PatternScale),
                x.NumberOfLoops.ToString(Inv), N(Math.Round(denom, 6)) });
        }

        /// <summary>Every hatch one pass laid for the same floor: this one and its laid mates on that floor, in handle
        /// order, so a floor's passes always see it answer the same way.</summary>
        internal static List<Hatch> FloorOf(Hatch h, LayRecord rec, Transaction trIn) {
            var list = new List<Hatch> { h };
            Database db = h.Database;
            if (db == null || trIn == null) return list;
            foreach (string w in MatesOf(rec)) {
                try {
                    long raw;
                    if (!long.TryParse(w, System.Globalization.NumberStyles.HexNumber, Inv, out raw)) continue;
                    var id = db.GetObjectId(false, new Handle(raw), 0);
                    // Handles that don't parse, are erased, point back at this hatch, or belong to
                    // a different level are skipped.
                    if (id.IsNull || id.IsErased || id == h.ObjectId) continue;
                    var mate = trIn.GetObject(id, OpenMode.ForRead) as Hatch;
                    // The floor key is the LEVEL's NAME.
                    LayRecord mr;
                    if (mate != null && IsLaid(mate, out mr) && mr.Floor == rec.Floor) list.Add(mate);
                } catch { }
            }
            // Handles are padded to 16 hex characters so an ordinal string sort is also a numeric
            // sort.
            list.Sort((a, b) => string.CompareOrdinal(a.Handle.ToString().PadLeft(16, '0'), b.Handle.ToString().PadLeft(16, '0')));
            return list;
        }

        /// <summary>The share the drawing lays for one floor: the laid areas of <paramref name="h"/>'s run, placed
        /// as LAY places them (<see cref="LayCount.CountFloor"/>), valid only when every one agrees on the
        /// pattern's angle, scale and placement. Returns false where they differ, and the callers fall back to the
        /// per-hatch count.</summary>
        private static bool FloorShare(Hatch h, LayRecord rec, out long pieces, out long cut, out bool estimated) {
            pieces = 0; cut = 0; estimated = false;
            Database db = h.Database;
            if (db == null) return false;
            // Outside any transaction the mates are read through a short read-only one.
            Transaction curTr = db.TransactionManager.TopTransaction;
            // Inside a running transaction it is reused; outside one, a short open-close
            // transaction is opened.
            if (curTr != null) return FloorShareIn(h, rec, curTr, out pieces, out cut, out estimated);
            using (var otr2 = db.TransactionManager.StartOpenCloseTransaction()) { var ok2 = FloorShareIn(h, rec, otr2, out pieces, out cut, out estimated); otr2.Commit(); return ok2; }
        }
        private static bool FloorShareIn(Hatch h, LayRecord rec, Transaction tr, out long pieces, out long cut, out bool estimated) {
            pieces = 0; cut = 0; estimated = false;
            var group = FloorOf(h, rec, tr);
            // A floor of one is left to the per-hatch count.
            if (group.Count < 2) return false;
            foreach (var x in group) {
                var dOrig = x.Origin - h.Origin;
                // All mates must share origin, angle, scale and pattern name, or one shared grid
                // would misplace someone's pieces.
                if (dOrig.Length > 1e-6 || Math.Abs(x.PatternAngle - h.PatternAngle) > 1e-9
                    || Math.Abs(x.PatternScale - h.PatternScale) > 1e-12 || !string.Equals(x.PatternName, h.PatternName, StringComparison.OrdinalIgnoreCase)) return false;
            }
            var files = new List<string>();
            foreach (var x in group) files.Add(HatchFp(x));
            // The memo is keyed per floor and file, and its fingerprint covers every mate, so an
            // edit to any mate invalidates the whole floor.
            string KEYF = rec.Floor + "|" + (h.Database == null ? "" : h.Database.Filename);
            string FPF = string.Join(";", files);
            string HK = h.Handle.ToString();
            lock (_memoGate) {
                FloorMemo _hit; long[] _one;
                if (_floorMemo.TryGetValue(KEYF, out _hit) && _hit.Fp == FPF && _hit.Share.TryGetValue(HK, out _one)) { pieces = _one[0]; cut = _one[1]; estimated = _hit.Est; return true; }
            }
            double mmPerU = ThumbnailService.MmPerUnitOf(h.Database);
            var polys = new List<IList<IList<LayPt>>>();
            double denom = 0;
            foreach (var x in group) {
                var loops = Loops(x, mmPerU);
                // One unreadable mate abandons the floor count.
                if (loops == null || loops.Count == 0) return false;
                polys.Add(loops);
                denom += LayCount.AreaMm2(loops);
            }
            var share = new Dictionary<string, long[]>(StringComparer.Ordinal);
            // Too many to count piece by piece, or counted by area only: each area's estimate.
            bool est = LayCount.EstimatePieces(rec.Spec, denom) > 5000000 || LayCount.CountsFromArea(rec.Spec);
            if (est) {
                for (int i = 0; i < group.Count; i++)
                    share[group[i].Handle.ToString()] = new long[] { (long)Math.Round(LayCount.EstimatePieces(rec.Spec, LayCount.AreaMm2(polys[i]))), 0 };
            } else {
                var place = new LayPlace(new LayPt(h.Origin.X * mmPerU, h.Origin.Y * mmPerU), h.PatternAngle * 180.0 / Math.PI);
                // counts[0] is left unused here; each area's count is at 1 + its index.
                var counts = LayCount.CountFloor(polys, rec.Spec, place);
                for (int i = 0; i < group.Count; i++)
                    share[group[i].Handle.ToString()] = new long[] { counts[1 + i].Pieces, counts[1 + i].Cut + counts[1 + i].Slivers };
            }
            long[] mine;
            // This hatch's share is looked up by handle.
            if (!share.TryGetValue(HK, out mine)) return false;
            lock (_memoGate) { _floorMemo[KEYF] = new FloorMemo { Fp = FPF, Share = share, Est = est }; }
            pieces = mine[0]; cut = mine[1]; estimated = est;
            return true;
        }

        private static LandscapeSuite.Core.Follow.FollowLay FollowOf(Hatch h, LayRecord rec, out LandscapeSuite.Core.Follow.FollowUnit unit) {
            unit = LandscapeSuite.Core.Follow.FollowCount.UnitOf(rec.Spec);
            Handle kh = h.Handle;
            string HFL = kh.ToString();
            double hatchArea = 0.0; try { hatchArea = h.Area; } catch { }
            // The fingerprint covers the follow choice and pattern name but not origin or angle.
            string footing = string.Join("|", new string[] { h.PatternName, h.NumberOfLoops.ToString(Inv), N(Math.Round(hatchArea, 6)),
                                                              (h.Database == null ? "" : h.Database.Filename), (rec.Follow ?? new LandscapeSuite.Core.Follow.FollowChoice()).Text(), LayPattern.PatName(rec.Spec) });
            lock (_memoGate) { FollowMemo fm; if (_followMemo.TryGetValue(HFL, out fm) && fm.Fp == footing) { unit = fm.Unit; return fm.Lay; } }
            double mmPerU = ThumbnailService.MmPerUnitOf(h.Database);
            var runs = new List<List<int[]>>();
            var bands = Loops(h, mmPerU, runs);
            if (bands == null || bands.Count == 0) return null;
            // The pass lays its pieces over the area's own loops, with the curved runs where every loop reported them.
            var lay = LandscapeSuite.Core.Follow.FollowEngine.Lay(
                (rec.Follow ?? new LandscapeSuite.Core.Follow.FollowChoice()).Input(bands, unit, runs.Count == bands.Count ? runs : null));
            lock (_memoGate) { _followMemo[HFL] = new FollowMemo { Fp = footing, Lay = lay, Unit = unit }; }
            return lay;
        }

        /// <summary>Every piece of a laid area as a tile outline, with the colour slot each piece prints in. Returns
        /// false, with <paramref name="why"/> in words, where the boundary cannot be read or there are too many pieces to
        /// print colour by colour.</summary>
        internal static bool ColourTiles(Hatch h, LayRecord rec, IList<ItemColour> colours, double mmPerU, out List<IList<LayPt>> loops, out List<IList<LayPt>> tiles, out int[] idx, out string why) {
            loops = null;
            tiles = new List<IList<LayPt>>();
            idx = new int[0];
            why = null;
            // The mix's shares are set to the given colour ids, so slot indices follow this colour
            // list.
            var ids = colours.Select(c => c.Id).ToList();
            var mix = rec.Mix != null ? rec.Mix.Copy() : new LayMixChoice();
            mix.Shares = LayMix.Start(ids, mix.Shares);
            loops = Loops(h, mmPerU);
            if (loops == null || loops.Count == 0) { why = "its boundary could not be read whole"; return false; }
            if (rec.Dir == "follow") {
                FollowUnit unit;
                var lay = FollowOf(h, rec, out unit);
                if (lay == null) { why = "its followed pieces could not be laid again"; return false; }
                // Beyond 20000 pieces colour printing is refused rather than drawing every tile.
                if (lay.Pieces.Count > 20000) {
                    why = string.Format(Inv, "{0:N0} pieces, past the {1:N0} printed colour by colour", lay.Pieces.Count, 20000);
                    return false;
                }
                int[] assigned = FollowMix.Assign(lay, unit, mix);
                var order = new List<int>();
                for (int i = 0; i < lay.Pieces.Count; i++) {
                    var piece = lay.Pieces[i];
                    // A piece's extra outlines take the same colour slot as the piece itself.
                    if (piece.Poly != null) { tiles.Add(piece.Poly); order.Add(assigned[i]); }
                    if (piece.Extra != null)
                        foreach (var extra in piece.Extra) { tiles.Add(extra); order.Add(assigned[i]); }
                }
                idx = order.ToArray();
                return true;
            }
            double estimate = LayCount.EstimatePieces(rec.Spec, LayCount.AreaMm2(loops));
            // The grid path is bounded by an estimate before any classification runs.
            if (estimate > 20000) {
                why = string.Format(Inv, "about {0:N0} pieces, past the {1:N0} printed colour by colour", estimate, 20000);
                return false;
            }
            var place = new LayPlace(new LayPt(h.Origin.X * mmPerU, h.Origin.Y * mmPerU), h.PatternAngle * 180.0 / Math.PI);
            var classified = LayCount.Classify(loops, rec.Spec, place);
            foreach (var p in classified) tiles.Add(p.Tile);
            // Sizes are passed by role only for a set.
            idx = LayMix.Assign(classified.Select(p => LayMix.Centre(p.Tile)).ToList(),
                rec.Spec.IsSet ? classified.Select(p => p.Role).ToList() : null, mix, rec.Spec.L, rec.Spec.W);
            return true;
        }

        /// <summary>A two-colour set's pieces by colour, "a|b" in the set's colour order, or "" where the area
        /// prints in one colour.</summary>
        public static string PiecesByColour(Hatch h, long pieces, bool estimated) {
            try {
                if (h == null || pieces <= 0) return "";
                // A hand-laid area returns empty here.
                if (h.GetXDataForApplication(AppName) == null) return "";   // hand-laid: the session's slice owns it
                LayRecord rec; if (!IsLaid(h, out rec)) return "";
                string den; int idsJ;
                if (!HatchPlacer.ReadHatchIdentity(h, out den, out idsJ)) return "";
                var vg = LandscapeSuite.Core.VariantColours.SlotOf(LandscapeSuite.Core.CountEngine.VariantKey(LandscapeSuite.Core.CountEngine.PlacementTags(h)) ?? "");
                if (LandscapeSuite.Core.VariantColours.Ids(vg).Count < 2) return "";
                var colours = LandscapeSuite.Core.VariantColours.Of(LandscapeSuite.Core.ItemColours.Of(LandscapeSuite.Data.Db.ItemProps(den)), vg);
                // Fewer than two colours print in one colour, so empty.
                if (colours.Count < 2) return "";                    // a full pattern, or a colour that left the item
                var ids = new List<string>(); foreach (var c in colours) ids.Add(c.Id);
                var mix = rec.Mix != null ? rec.Mix.Copy() : new LandscapeSuite.Core.Lay.LayMixChoice();
                mix.Shares = LandscapeSuite.Core.Lay.LayMix.Start(ids, mix.Shares);
                Handle IDK = h.Handle;
                string KEYHAN = IDK.ToString();
                double hatchAreaSum = 0; try { hatchAreaSum = h.Area; } catch { }
                // The key holds pieces, estimated flag, mix words and colour ids, so a change to
                // the mix or the colours forces a recount.
                string KEYLAY = string.Join("|", new string[] { h.PatternName, N(h.Origin.X), N(h.Origin.Y), N(h.PatternAngle), N(h.PatternScale),
                                                                 h.NumberOfLoops.ToString(Inv), N(Math.Round(hatchAreaSum, 6)),
                                                                 pieces.ToString(Inv), estimated ? "e" : "", string.Join(";", LandscapeSuite.Core.Lay.LayMix.Write(mix).ToArray()), string.Join("+", ids.ToArray()) });
                lock (_memoGate) { KeyValuePair<string, string> _hit; if (_colourMemo.TryGetValue(KEYHAN, out _hit) && _hit.Key == KEYLAY) return _hit.Value; }
                long[] share = null;
                if (rec.Dir == "follow") {
                    // A follow pass counts its own laid pieces.
                    LandscapeSuite.Core.Follow.FollowUnit unit;
                    var lay = FollowOf(h, rec, out unit);
                    if (lay != null) share = LandscapeSuite.Core.Follow.FollowMix.Counts(lay, unit, mix);
                } else if (!estimated) {
                    double mmPerU = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(h.Database);
                    var loops = Loops(h, mmPerU);
                    var place = new LandscapeSuite.Core.Lay.LayPlace(new LandscapeSuite.Core.Lay.LayPt(h.Origin.X * mmPerU, h.Origin.Y * mmPerU), h.PatternAngle * 180.0 / Math.PI);
                    if (loops != null && loops.Count > 0) share = LandscapeSuite.Core.Lay.LayMix.CountTiles(loops, rec.Spec, place, mix);
                }
                // Counted tiles are scaled to the area's pieces; with no count the mix's own shares divide them.
                share = share != null ? (rec.Dir == "follow" ? share : LandscapeSuite.Core.Lay.LayMix.Scale(pieces, share))
                    : LandscapeSuite.Core.Lay.LayMix.ByShares(pieces, mix.Spread == "bysize" && rec.Spec.IsSet ? LandscapeSuite.Core.Lay.LayMix.SizeWeights(rec.Spec, mix) : LandscapeSuite.Core.Lay.LayMix.Weights(mix.Shares));
                var d = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                // Missing shares or a short array leave colours out of the result.
                if (share != null) for (int i = 0; i < ids.Count && i < share.Length; i++) d[ids[i]] = share[i];
                string o = LandscapeSuite.Core.Lay.LayMix.WriteCounts(d);
                lock (_memoGate) { _colourMemo[KEYHAN] = new KeyValuePair<string, string>(KEYLAY, o); }
                return o;
            } catch (Exception ex) { Fault.Note("LayHatch.PiecesByColour — a mix's pieces per colour are not in the schedule", ex); return ""; }
        }

        /// <summary>A laid set's pieces BY THEIR DECLARED SIZE, counted from the hatch's own outline, exactly as
        /// PiecesByColour does for colours; for a drawn tile, its pieces matched to the variant's sizes. Empty where the set
        /// has no declared sizes and counts by area neither.</summary>
        public static string PiecesBySize(Hatch h, long pieces, long cut, bool estimated) {
            try {
                if (h == null || pieces <= 0) return "";
                if (h.GetXDataForApplication(AppName) == null) return "";   // hand-laid: the session's slice owns it
                LayRecord rec; if (!IsLaid(h, out rec) || rec.Spec == null) return "";
                bool hasSetSizes = rec.Spec.IsSet;
                bool typed = LandscapeSuite.Core.Lay.LayCount.CountsFromArea(rec.Spec);
                // With neither set sizes nor counting by area, there is no per-size answer.
                if (!hasSetSizes && !typed) return "";
                string labels, den, ids, rest;
                CountEngine.SplitVariantKey(CountEngine.VariantKey(CountEngine.PlacementTags(h)) ?? "", out labels, out den, out ids, out rest);
                Handle IDHS = h.Handle;
                string IDK = IDHS.ToString();
                double hatchAreaSum = 0; try { hatchAreaSum = h.Area; } catch { }
                string KEYLAY = string.Join("|", new string[] { h.PatternName, N(h.Origin.X), N(h.Origin.Y), N(h.PatternAngle), N(h.PatternScale),
                                                                 h.NumberOfLoops.ToString(Inv), N(Math.Round(hatchAreaSum, 6)),
                                                                 pieces.ToString(Inv), cut.ToString(Inv), estimated ? "e" : "",
                                                                 labels ?? "", (h.Database == null ? "" : h.Database.Filename) });
                lock (_memoGate) { KeyValuePair<string, string> _sz; if (_sizeMemo.TryGetValue(IDK, out _sz) && _sz.Key == KEYLAY) return _sz.Value; }
                string share = "";
                if (hasSetSizes) {
                    var keys = LandscapeSuite.Core.Lay.SizeSets.Parts(labels);
                    var spec0 = rec.Spec;
                    // Set sizes are only divided when the labels cover every size.
                    if (spec0.Sizes != null && keys.Count >= spec0.Sizes.Length) {
                    var roleKeys = keys.Take(spec0.Sizes.Length).ToList();
                    // A follow pass, or an estimated count, divides by the roles' shares instead.
                    var pools = new List<long[]>();                            // per ROLE: {pieces, cut}, in pack order
                    // Only an exact grid count is taken piece by piece; follow or an estimated
                    // count divides by role shares.
                    bool drawn = hasSetSizes && !estimated && rec.Dir != "follow";
                    if (drawn) {
                        double mmPerU = ThumbnailService.MmPerUnitOf(h.Database);
                        var loops = Loops(h, mmPerU);
                        var place = new LandscapeSuite.Core.Lay.LayPlace(new LandscapeSuite.Core.Lay.LayPt(h.Origin.X * mmPerU, h.Origin.Y * mmPerU), h.PatternAngle * 180.0 / Math.PI);
                        LandscapeSuite.Core.Lay.LayCountResult countRes;
                        var parts = loops == null || loops.Count == 0 ? null : LandscapeSuite.Core.Lay.LayCount.CountBySize(loops, rec.Spec, place, out countRes);
                        if (parts != null) foreach (var pt in parts) pools.Add(new long[] { pt.Pieces, pt.Cut + pt.Slivers });
                    }
                    if (pools.Count == 0)
                        foreach (double w in LandscapeSuite.Core.Lay.LayCount.RoleShares(spec0))
                            pools.Add(new long[] { (long)Math.Round(w * 1e6), 0 });
                    // Cut pieces are reported only for an exact count.
                    share = LandscapeSuite.Core.Lay.SetCount.Of(roleKeys, pools, pieces, estimated ? 0 : cut);
                    }
                } else {
                    // A drawn tile's pieces, each matched to one of the variant's sizes.
                    var dlf = LandscapeSuite.Core.Lay.DrawnTile.For(rec.Spec);
                    string brn; int idsJm;
                    if (dlf != null && dlf.Ok && dlf.PieceDims != null && dlf.PieceDims.Count > 0 && HatchPlacer.ReadHatchIdentity(h, out brn, out idsJm)) {
                        var keys = LandscapeSuite.Core.VariantChoices.Load(brn).Sizes.Select(o => new KeyValuePair<string, double[]>(o.Label, new double[] { o.L, o.W })).ToList();
                        var labelsList = new List<string>(); var poolsRh = new List<long[]>();
                        foreach (var d8 in dlf.PieceDims) {
                            // The match tolerance is the larger cell side over 1800.
                            string key = LandscapeSuite.Core.Lay.DrawnTile.MatchSize(d8, keys, Math.Max(dlf.Cw, dlf.Ch) / 1800.0) ?? "?";
                            int at = labelsList.IndexOf(key); if (at < 0) { labelsList.Add(key); poolsRh.Add(new long[2]); at = labelsList.Count - 1; }
                            poolsRh[at][0] += 1;
                        }
                        // Unmatched sizes are counted as "?"; the result is empty when nothing
                        // matched.
                        if (labelsList.Any(l => l != "?")) share = LandscapeSuite.Core.Lay.SetCount.Of(labelsList, poolsRh, pieces, 0);
                    }
                }
                // An empty answer is memoized as well.
                lock (_memoGate) { _sizeMemo[IDK] = new KeyValuePair<string, string>(KEYLAY, share); }
                return share;
            } catch (Exception ex) { Fault.Note("LayHatch.PiecesBySize — a set's pieces by size are not in the schedule", ex); return ""; }
        }

        /// <summary>The engine's own count of a laid area's pieces over its outline, as laid from the hatch's origin
        /// and angle. Null where the area is not laid or has no outline.</summary>
        public static LandscapeSuite.Core.Lay.LayCountResult CountPieces(Hatch h, double mmPerU) {
            LayRecord rec; if (!IsLaid(h, out rec)) return null;
            var loops = Loops(h, mmPerU);
            if (loops == null || loops.Count == 0) return null;
            var place = new LandscapeSuite.Core.Lay.LayPlace(new LandscapeSuite.Core.Lay.LayPt(h.Origin.X * mmPerU, h.Origin.Y * mmPerU), h.PatternAngle * 180.0 / Math.PI);
            return LandscapeSuite.Core.Lay.LayCount.CountLoops(loops, rec.Spec, place, false, null);
        }

        private sealed class UcsBack : IDisposable {
            readonly Autodesk.AutoCAD.ApplicationServices.Document _doc;
            readonly string _name;
            readonly Matrix3d _keep;
            public UcsBack(Autodesk.AutoCAD.ApplicationServices.Document doc, string name, Matrix3d keep) { _doc = doc; _name = name; _keep = keep; }
            /// <summary>
            /// Disposal never throws, so a failed UCS restore does not hide an exception already
            /// under way.
            /// </summary>
            public void Dispose() { try { LandscapeSuite.Core.UcsKeep.PutBack(_doc, _name, _keep); } catch { } }
        }

        private sealed class FollowMemo { public string Fp; public LandscapeSuite.Core.Follow.FollowLay Lay; public LandscapeSuite.Core.Follow.FollowUnit Unit; }
        private sealed class FloorMemo { public string Fp; public Dictionary<string, long[]> Share; public bool Est; }
    }
}
