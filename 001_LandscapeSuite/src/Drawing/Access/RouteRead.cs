/*
 * Turns a drawing's model space into a RouteSite, a millimetre picture of the site that a route
 * walk can use. It holds levels, paving, ramp and step areas, kerbs, walls, cuts, plants,
 * furniture footprints, accessible bays and doors. Items builds the job's item catalogue first,
 * and Read takes that catalogue, plus any access records, and walks model space once, sending each
 * entity to a reader chosen by its DXF class. Every point is multiplied by mmPerU, and arcs are
 * cut into chords that stray at most ChordMm from the curve. An entity that fails to read is
 * counted and reported in Said instead of stopping the read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Walkways;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Kerbs;
using LandscapeSuite.Drawing.Walkways;

namespace LandscapeSuite.Drawing.Access {

public static class RouteRead {
    /// <summary>
    /// The most, in millimetres, that a chord may stray from the arc it replaces; Chords sizes
    /// every arc by it.
    /// </summary>
    private const double ChordMm = 50.0;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Car park tag roles that Insert1 reads as bays; a tagged block with any other role is
    /// skipped.
    /// </summary>
    private static readonly HashSet<string> BayRoles = new HashSet<string>(new[] { "bay", "par", "ev", "fam", "acc", "zone" }, StringComparer.Ordinal);

    /// <summary>
    /// Facts read at each placed instance: CrownMm stays 0 when no spread parses, Thorny stays null
    /// when the attribute is blank, and ClearStemMm stays null when it is missing, unparsable or
    /// negative.
    /// </summary>
    public sealed class Item { public string Id = ""; public string Name = ""; public string Domain = "";
        public double CrownMm; public bool? Thorny; public double? ClearStemMm; }
    /// <summary>
    /// Keys match without regard to case. When Fault is set, the entries added before the failure
    /// stay in ById.
    /// </summary>
    public sealed class ItemFacts { public Dictionary<string, Item> ById = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase); public Exception Fault; }

    /// <summary>
    /// Reads the categories, then three library properties, then every job block. Each library
    /// lookup fails quietly to null, so a block's own attributes are still used. Only soft items
    /// get crown, thorn and clear-stem facts, and a repeated block id keeps the last one read.
    /// </summary>
    public static ItemFacts Items() {
        var f = new ItemFacts();
        try {
            var cats = Db.GetCategoriesFlat();
            Dictionary<string, string> msp = null, thorny = null, clear = null;
            // A failed library read leaves the map null, and Attr then looks only at the block's
            // own attributes.
            try { msp = Db.GetPropForAllBlocks("mature_spread_m"); } catch {}
            try { thorny = Db.GetPropForAllBlocks("thorny"); } catch {}
            try { clear = Db.GetPropForAllBlocks("clear_stem_m"); } catch {}
            foreach (var d in Db.GetJobBlocks()) {
                if (d == null || string.IsNullOrEmpty(d.Id)) continue;
                var it = new Item { Id = d.Id, Name = Pretty(d.Name), Domain = Domain.Of(d, cats) };
                if (it.Domain == "soft") {
                    string sp = Attr(d, "mature_spread_m", msp);
                    // The install spread is tried only when the mature spread is empty in both the
                    // block and the library.
                    if (string.IsNullOrEmpty(sp)) sp = Attr(d, "install_spread_m", null);
                    // For example "2-3m" gives 3 from Metres and so a crown of 3000 mm; text with
                    // no number gives 0.
                    it.CrownMm = Metres(sp) * 1000.0;
                    string th = Attr(d, "thorny", thorny);
                    // Only text starting with y (such as "Yes") gives true; any other non-blank
                    // text, "no" included, gives false.
                    if (!string.IsNullOrWhiteSpace(th)) it.Thorny = th.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
                    string clr = Attr(d, "clear_stem_m", clear);
                    // The comma becomes a decimal point, so "1,8" gives 1.8 m, a clear stem of
                    // 1800 mm.
                    if (!string.IsNullOrWhiteSpace(clr) && double.TryParse(clr.Trim().Replace(',', '.'), NumberStyles.Float, Inv, out double cm) && cm >= 0)
                        it.ClearStemMm = cm * 1000.0;
                }
                f.ById[d.Id] = it;
            }
        } catch (Exception e) { f.Fault = e; }
        return f;
    }

    /// <summary>Cheap signature of the item catalogue — the few fields RouteRead reads at each instance.</summary>
    public static string Sig(ItemFacts f) {
        // A missing or failed catalogue gives "!", which no read catalogue gives, since a read one
        // is empty or ends in ';'.
        if (f == null || f.Fault != null) return "!";
        var sb = new System.Text.StringBuilder();
        // Ordered by id so the same catalogue gives the same string whatever order the dictionary
        // holds.
        foreach (var it in f.ById.Values.OrderBy(x => x.Id, StringComparer.Ordinal)) {
            // Items that are neither soft nor furn add only their id and domain.
            if (it.Domain != "soft" && it.Domain != "furn") { sb.Append(it.Id).Append(':').Append(it.Domain).Append(';'); continue; }
            // "R" keeps every digit, so any change in crown or clear stem changes the signature.
            sb.Append(it.Id).Append(':').Append(it.Domain).Append(':').Append(it.CrownMm.ToString("R", Inv)).Append(':')
              .Append(it.Thorny.HasValue ? (it.Thorny.Value ? "y" : "n") : "?").Append(':')
              .Append(it.ClearStemMm.HasValue ? it.ClearStemMm.Value.ToString("R", Inv) : "?").Append(';');
        }
        return sb.ToString();
    }

    /// <summary>
    /// The block's own attribute is tried first. The library value, looked up by block id, is used
    /// only when the own value is null or empty and a library was given.
    /// </summary>
    private static string Attr(BlockDef d, string key, Dictionary<string, string> lib) {
        string v = null;
        if (d.Attrs != null) d.Attrs.TryGetValue(key, out v);
        if (string.IsNullOrEmpty(v) && lib != null) lib.TryGetValue(d.Id, out v);
        return v;
    }

    private static double Metres(string s) {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        double best = 0;
        foreach (var raw in s.Replace(',', '.').Split(new[] { ' ', '-', '–', '/', 'm' }, StringSplitOptions.RemoveEmptyEntries)) {
            // The largest number below 60 wins, so a range such as "2-3m" gives 3 and "1.5 m"
            // gives 1.5. The split also breaks on 'm' and '/', and a comma is read as the decimal
            // mark. No number gives 0.
            if (double.TryParse(raw, NumberStyles.Float, Inv, out double v) && v > best && v < 60) best = v;
        }
        return best;
    }

    /// <summary>
    /// Falls back to the raw block name, or "" for null, when CarParkHealth.Pretty throws.
    /// </summary>
    public static string Pretty(string block) { try { return CarParkHealth.Pretty(block); } catch { return block ?? ""; } }

    /// <summary>
    /// Gathers car park records first, so that bay blocks can name their car park. After the model
    /// space pass it adds the car parks' gathered paving, the car parks' doors and the unread
    /// count.
    /// </summary>
    public static RouteSite Read(Database db, Transaction tr, double mmPerU, ItemFacts items, IDictionary<string, AccessRecord> ramps = null) {
        var s = new RouteSite();
        // Written as !(x > 0) so that NaN is caught along with zero and negatives; all of these
        // give a scale of 1.
        if (!(mmPerU > 0)) mmPerU = 1.0;
        // With no catalogue given, an empty one is used, so no placed item matches.
        if (items == null) { items = new ItemFacts(); }
        if (items.Fault != null) s.Said.Add("the project's items were not read (" + items.Fault.Message + "): no plant, furniture or paving item is known");
        var parks = new Dictionary<string, CarParkRecord>(StringComparer.Ordinal);
        // Records with an empty id are skipped, and a repeated id keeps the last record.
        try { foreach (var r in CarParkRecord.ReadAll(db, tr)) if (!string.IsNullOrEmpty(r.Id)) parks[r.Id] = r; }
        catch (Exception e) { s.Said.Add("the car parks' records were not read: " + e.Message); }

        // Every pave and pavehole loop of a car park goes into one area, keyed by car park id.
        var pave = new Dictionary<string, RouteSite.Area>(StringComparer.Ordinal);
        // Footprint extents per block definition; a definition with no measurable entity is cached
        // as null too.
        var defBox = new Dictionary<ObjectId, Extents3d?>();
        // Counts entrance marks in drawing order, so unnamed ones become "Entrance 1", "Entrance
        // 2" and so on.
        int unread = 0, doors = 0;
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        // The sort of every kerb run the project records — read once.
        // Lazy, so a drawing whose curves name no run never opens a register.
        Dictionary<string, string> sorts = null;
        // A null id or an unknown run gives "".
        Func<string, string> runSort = id => { if (sorts == null) sorts = KerbRun.RunSorts(db, tr); return sorts.TryGetValue(id ?? "", out string sort) ? sort : ""; };
        foreach (ObjectId id in ms) {
            // An object whose class cannot be read is skipped without being counted as unread.
            string cls; try { cls = id.ObjectClass.DxfName; } catch { continue; }
            // No other class is opened at all.
            bool hit = cls == "INSERT" || cls == "HATCH" || cls == "LWPOLYLINE" || cls == "LINE" || cls == "POLYLINE" || cls == "TEXT" || cls == "MTEXT";
            if (!hit) continue;
            // An entity that cannot be opened counts as unread.
            Entity e; try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { unread++; continue; }
            if (e == null || e.IsErased) continue;
            // An entity an access tool drew records its roles; its block is not read again as a placed item.
            string aid = ""; try { aid = AccessDraw.IdOf(e); } catch { }
            if (aid.Length > 0) {
                if (!s.AccessDrawn.TryGetValue(aid, out var roles)) s.AccessDrawn[aid] = roles = new HashSet<string>(StringComparer.Ordinal);
                string rl = ""; try { rl = AccessDraw.RoleOf(e); } catch { }
                // A role that cannot be read is recorded as "".
                roles.Add(rl);
                if (e is BlockReference brt && rl == "block") {
                    // For a block the access tool drew, each entity in its definition that carries
                    // the same access id adds its own role too.
                    try { if (tr.GetObject(brt.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord bd) foreach (ObjectId lid in bd) {
                              DBObject sub = tr.GetObject(lid, OpenMode.ForRead); if (AccessDraw.IdOf(sub) == aid) roles.Add(AccessDraw.RoleOf(sub)); } }
                    catch { }
                }
                // Only the access tool's block references stop here; its other entities go on, so
                // its hatches still reach Hatch1 as ramps or steps.
                if (e is BlockReference && rl == "block") continue;
            }
            try {
                // Any exception from a reader counts the entity as unread and is noted in the
                // fault log; the walk goes on.
                if (cls == "TEXT" || cls == "MTEXT") Level(s, e, mmPerU);
                else if (cls == "HATCH") Hatch1(s, (Hatch)e, mmPerU, items, aid, ramps, ref unread);
                else if (cls == "INSERT") Insert1(s, tr, (BlockReference)e, mmPerU, items, parks, defBox, ref doors);
                else Curve1(s, e, mmPerU, pave, runSort);
            } catch (Exception ex) { unread++; Fault.Note("RouteRead — an entity was not read", ex); }
        }
        // Car park paving is added after the walk; a car park with no loops adds no area.
        foreach (var a in pave.Values) if (a.Loops.Count > 0) s.Areas.Add(a);
        // A car park whose spec gives a door becomes a route end with the id "cp-" plus the car
        // park's id.
        foreach (var r in parks.Values)
            if (r.Spec != null && r.Spec.Door.HasValue)
                s.Doors.Add(new RouteSite.End { Id = "cp-" + r.Id, Name = r.Name + "'s door", At = r.Spec.Door.Value, Owner = r.Id, OwnerName = r.Name });
        // Runs only after every kerb and level has been gathered.
        s.ReadKerbLevels();
        // For example 1 gives "1 object was not read", and 3 gives "3 objects were not read".
        if (unread > 0) s.Said.Add(unread + " object" + (unread == 1 ? " was" : "s were") + " not read (each said in the fault log): the walk does not know them");
        return s;
    }

    /// <summary>
    /// A null layer, or one that cannot be read, gives "".
    /// </summary>
    private static string Layer(Entity e) { try { return e.Layer ?? ""; } catch { return ""; } }

    // -------- the drawn levels --------

    private static void Level(RouteSite s, Entity e, double mmPerU) {
        string text; Point3d at; double h;
        if (e is DBText t) { text = t.TextString; at = t.Position; h = t.Height; }
        else if (e is MText m) { text = m.Text; at = m.Location; h = m.TextHeight; }
        else return;
        AddLevel(s, text, at, h, mmPerU);
    }

    private static void AddLevel(RouteSite s, string text, Point3d at, double h, double mmPerU) {
        // Text that LevelLabel.Mm does not accept as a level is dropped.
        if (string.IsNullOrWhiteSpace(text) || !LevelLabel.Mm(text, mmPerU, out double mm)) return;
        // With mmPerU 1000, a label at (12.5, 3) lands at (12500, 3000) mm. A negative text height
        // counts as 0.
        s.Levels.Add(new RouteSite.Level { At = new LayPt(at.X * mmPerU, at.Y * mmPerU), Mm = mm, HeightMm = Math.Max(h, 0) * mmPerU, Text = text.Trim() });
    }

    // -------- paving: an area the other tools drew --------

    private static void Hatch1(RouteSite s, Hatch h, double mmPerU, ItemFacts items, string acId,
                               IDictionary<string, AccessRecord> ramps, ref int unread) {
        // A hatch an access tool drew is read as that facility's ramp or steps.
        AccessRecord r = null; if (!string.IsNullOrEmpty(acId) && ramps != null) ramps.TryGetValue(acId, out r);
        // With a matching access record the hatch becomes a ramp or steps named by that record,
        // whatever else its XData says.
        if (r != null) {
            var loops = Loops(h, mmPerU);
            // An outline that fails to read adds nothing and counts as unread.
            if (loops == null) { unread++; return; }
            bool stair = r.Kind == "steps";
            s.Areas.Add(new RouteSite.Area { Kind = stair ? "steps" : "ramp", Name = r.Name, Id = r.Id, Loops = loops,
                SlopeN = stair ? 0 : r.N });                    // A ramp carries its own gradient; steps do not.
            return;
        }
        // Other hatches need LS_PLANT XData with at least two words.
        var words = Words(h, "LS_PLANT");
        if (words == null || words.Count < 2) return;
        // A hatch carrying the word "H:1" is left out.
        if (words.Any(w => w == "H:1")) return;
        string key = CountEngine.ItemKeyFromXData(h);
        Item it = null; if (!string.IsNullOrEmpty(key)) items.ById.TryGetValue(key, out it);
        string dom = it != null ? it.Domain : "";
        if (it == null || dom != "hard") {
            return;                                              // an unknown or non-hard item's hatch is not paving
        }
        string act = words.FirstOrDefault(w => w.StartsWith("A:", StringComparison.Ordinal));
        // For example the word "A:Steps" gives "Steps"; with no A: word this is "".
        string was = act == null ? "" : act.Substring(2).Trim();
        var loops2 = Loops(h, mmPerU);
        if (loops2 == null) { unread++; return; }
        string kind = HardKind.KindOfWordOn(key, was);
        // The placed word is kept, through PlacedAs, only when HardKind counts it as a flight;
        // otherwise it is cleared and the area reads as paving.
        if (HardKind.IsFlightBy(kind, was)) was = HardKind.PlacedAs(kind, HardKind.Shelf(HardKind.ShelfOfItem(key)), was);
        else was = "";
        // Matched without regard to case; any other word gives paving.
        string role = string.Equals(was, "Steps", StringComparison.OrdinalIgnoreCase) ? "steps"
                    : string.Equals(was, "Ramp", StringComparison.OrdinalIgnoreCase) ? "ramp" : "paving";
        s.Areas.Add(new RouteSite.Area { Kind = role, Name = it.Name, Id = h.Handle.ToString(), Loops = loops2 });
    }

    /// <summary>
    /// Each loop becomes a list of millimetre points. Polyline loops are taken vertex by vertex
    /// with bulge arcs filled in; other loops take each line's start and sample their curves. Any
    /// exception gives null for the whole hatch, never a partial outline.
    /// </summary>
    public static List<List<LayPt>> Loops(Hatch h, double mmPerU) {
        var outp = new List<List<LayPt>>();
        try {
            int n = h.NumberOfLoops;
            for (int i = 0; i < n; i++) {
                HatchLoop lp = h.GetLoopAt(i);
                var pts = new List<LayPt>();
                if (lp.IsPolyline) {
                    BulgeVertexCollection bvs = lp.Polyline;
                    int c = bvs.Count;
                    for (int j = 0; j < c; j++) {
                        // The index wraps to 0, so the last vertex's bulge arcs back to the first
                        // vertex.
                        BulgeVertex a = bvs[j], b = bvs[(j + 1) % c];
                        var pa = new LayPt(a.Vertex.X * mmPerU, a.Vertex.Y * mmPerU);
                        var pb = new LayPt(b.Vertex.X * mmPerU, b.Vertex.Y * mmPerU);
                        pts.Add(pa);
                        // Arc adds only the points between the two vertices; pb is added as the
                        // next vertex.
                        if (Math.Abs(a.Bulge) > 1e-9) Arc(pa, pb, a.Bulge, pts);
                    }
                } else {
                    foreach (Curve2d c in lp.Curves) {
                        // Only the start is taken, because the next curve begins at this one's
                        // end.
                        if (c is LineSegment2d ls) pts.Add(new LayPt(ls.StartPoint.X * mmPerU, ls.StartPoint.Y * mmPerU));
                        else {
                            // Curves other than lines and circular arcs are cut into a fixed 24
                            // segments.
                            int seg = 24;
                            // For example a 1000 mm radius sweeping pi/2 gives 3 chords.
                            if (c is CircularArc2d ca) seg = Chords(ca.Radius * mmPerU, Math.Abs(ca.EndAngle - ca.StartAngle));
                            Point2d[] sp = c.GetSamplePoints(seg + 1);
                            // The last sample is left out, since it is the next curve's start.
                            for (int k = 0; k + 1 < sp.Length; k++) pts.Add(new LayPt(sp[k].X * mmPerU, sp[k].Y * mmPerU));
                        }
                    }
                }
                // A closing point that repeats the first, within 1e-6 mm, is dropped.
                if (pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).Length < 1e-6) pts.RemoveAt(pts.Count - 1);
                // A loop with fewer than three points encloses nothing and is dropped.
                if (pts.Count >= 3) outp.Add(pts);
            }
            return outp;
        } catch (Exception ex) { Fault.Note("RouteRead.Loops — a hatch's outline was not read whole; it is not walked", ex); return null; }
    }

    // The number of chords an arc is cut into, so that no chord strays more than ChordMm from the curve.
    private static int Chords(double r, double sweep) {
        // A zero radius or zero sweep needs only one chord.
        r = Math.Abs(r); if (r < 1e-6 || sweep < 1e-9) return 1;
        // A chord spanning 2*per has a sag of r(1-cos per), so per is half the largest angle whose
        // sag is ChordMm. For r = 1000 this is acos(0.95), about 0.318 rad, so each chord spans
        // about 0.635 rad.
        double per = r <= ChordMm ? Math.PI : Math.Acos(1 - ChordMm / r);   // a radius within the chord's own sag is one chord
        // At least 1 and at most 256 chords; a full circle of radius 50 mm or less is a single
        // chord.
        return Math.Max(1, Math.Min(256, (int)Math.Ceiling(sweep / (2 * per))));
    }

    private static void Arc(LayPt a, LayPt b, double bulge, List<LayPt> outp) {
        // bulge = tan(theta/4); the arc between the two vertices.
        double theta = 4 * Math.Atan(bulge);
        double chord = (b - a).Length;                           // coincident ends add nothing
        if (chord < 1e-9) return;
        LayPt mid = (a + b) * 0.5;
        LayPt dir = (b - a) * (1.0 / chord);
        LayPt perp = new LayPt(-dir.Y, dir.X);
        // Signed distance from the chord's midpoint to the centre along perp. A bulge of 1 gives
        // 0, a half circle on the midpoint.
        double h = chord / 2 * (1 - bulge * bulge) / (2 * bulge);
        LayPt ctr = mid + perp * h;
        double r = (a - ctr).Length;
        double a0 = Math.Atan2(a.Y - ctr.Y, a.X - ctr.X);
        // For example (0,0) to (2000,0) with bulge 1: theta is pi, the radius is 1000, and Chords
        // gives 5, so four points are added between the ends.
        int n = Chords(r, Math.Abs(theta));
        // Starts at 1 and stops before n, so neither end is added here.
        for (int i = 1; i < n; i++) {
            double ang = a0 + theta * i / n;
            outp.Add(new LayPt(ctr.X + r * Math.Cos(ang), ctr.Y + r * Math.Sin(ang)));
        }
    }

    /// <summary>
    /// Reads a lightweight polyline vertex by vertex. The last vertex's bulge counts only when the
    /// polyline is closed.
    /// </summary>
    private static List<LayPt> Pts(Polyline pl, double mmPerU, out bool closed) {
        closed = pl.Closed;
        var outp = new List<LayPt>();
        int n = pl.NumberOfVertices;
        for (int i = 0; i < n; i++) {
            Point2d p = pl.GetPoint2dAt(i); var lp = new LayPt(p.X * mmPerU, p.Y * mmPerU); outp.Add(lp);
            double b = pl.GetBulgeAt(i);
            if (Math.Abs(b) > 1e-9 && (i + 1 < n || closed)) {
                Point2d q = pl.GetPoint2dAt((i + 1) % n);
                Arc(lp, new LayPt(q.X * mmPerU, q.Y * mmPerU), b, outp);
            }
        }
        if (!closed && n > 2) { // an open curve whose two ends meet is read as closed
            // Ends within 1 mm close the curve, and the repeated end point is dropped.
            if ((outp[0] - outp[outp.Count - 1]).Length < 1.0) { closed = true; outp.RemoveAt(outp.Count - 1); }
        }
        return outp;
    }

    /// <summary>
    /// The rules are tried in order: car park part, walkway paving, cut or crossing, kerb run sort,
    /// then layer name. The first that matches decides, and a curve that matches none is ignored.
    /// </summary>
    private static void Curve1(RouteSite s, Entity e, double mmPerU, Dictionary<string, RouteSite.Area> pave, Func<string, string> runSort = null) {
        List<LayPt> pts; bool closed;
        if (e is Polyline pl) pts = Pts(pl, mmPerU, out closed);
        else if (e is Line ln) {
            var p = new List<LayPt>();
            p.Add(new LayPt(ln.StartPoint.X * mmPerU, ln.StartPoint.Y * mmPerU));
            p.Add(new LayPt(ln.EndPoint.X * mmPerU, ln.EndPoint.Y * mmPerU));
            pts = p; closed = false;
        }
        else if (e is Polyline2d p2) { pts = Sampled(p2, mmPerU); closed = p2.Closed; }
        else return;
        // Anything with fewer than two points is not a curve to read.
        if (pts == null || pts.Count < 2) return;
        string layer = Layer(e), low = layer.ToUpperInvariant();

        // A part the car park tool drew is decided by its role.
        CarParkIdentity.Tag ctag = CarParkIdentity.Read(e);
        if (ctag != null) {
            // Holes go into the same area as the paving, as extra loops of that car park's one
            // area.
            if ((ctag.Role == "pave" || ctag.Role == "pavehole") && pts.Count >= 3) {
                if (!pave.TryGetValue(ctag.CarParkId, out RouteSite.Area a))
                    pave[ctag.CarParkId] = a = new RouteSite.Area { Kind = "paving", Name = "the car park's paving", Id = "cp-" + ctag.CarParkId };
                a.Loops.Add(pts);
                return;
            }
            // A car park kerb goes on to the rules below.
            if (ctag.Role != "kerb") return;                     // the car park's other parts are not on any route
        }
        // A closed walkway outline on the walkway paving layer is paving.
        if (ToolLayers.Is(ToolLayers.WalkPaving, low) && closed && pts.Count >= 3 && WalkwayIdentity.Read(e) != null) {
            s.Areas.Add(new RouteSite.Area { Kind = "paving", Name = "a walkway", Id = e.Handle.ToString(),
                Loops = new List<List<LayPt>> { pts } });
            return;
        }
        bool isCut = ToolLayers.Is(ToolLayers.KerbCuts, low);
        if (isCut || ToolLayers.Is(ToolLayers.Crossings, low) || ToolLayers.Is(ToolLayers.CrossingPaint, low) || ToolLayers.Is(ToolLayers.CrossingFrames, low)) {
            // A kerb cut or crossing is recorded both as a cut and as an area.
            if (closed && pts.Count >= 3) {
                s.Cuts.Add(new RouteSite.Shape { Name = isCut ? "a kerb cut" : "a crossing", Id = e.Handle.ToString(), Pts = pts, Closed = true });
                s.Areas.Add(new RouteSite.Area { Kind = "cut", Name = isCut ? "a kerb cut" : "a crossing", Id = e.Handle.ToString(),
                    Loops = new List<List<LayPt>> { pts } });
            }
            return;
        }
        // What kind a curve is comes first from the kerb run it is a segment of.
        string run = runSort == null ? "" : KerbRun.RunIdOf(e);
        string rsort = run.Length > 0 ? runSort(run) : "";
        if (rsort == "Kerb" || rsort == "Edging") {
            // A closed kerb gets its first point repeated at the end, so its line closes.
            s.Kerbs.Add(new RouteSite.Kerb { Name = "the " + HardKind.RunNoun(rsort) + " run on " + layer, Handle = e.Handle.ToString(), Pts = closed ? Closed(pts) : pts });
            return;
        }
        if (rsort == "Wall" || rsort == "Fence") {
            string word = "the " + HardKind.RunNoun(rsort) + " run on " + layer;
            s.Walls.Add(new RouteSite.Shape { Name = word, Id = e.Handle.ToString(), Pts = pts, Closed = closed });
            // A closed wall or fence run with three or more points is also an obstacle in Blocks.
            if (closed && pts.Count >= 3) s.Blocks.Add(new RouteSite.Shape { Name = word, Id = e.Handle.ToString(), Pts = pts, Closed = true });
            return;
        }
        // Otherwise a layer that names a kerb or a wall is read as one.
        if (low.Contains("KERB") || low.Contains("CURB")) { s.Kerbs.Add(new RouteSite.Kerb { Name = "the kerb on " + layer, Handle = e.Handle.ToString(), Pts = closed ? Closed(pts) : pts }); return; }
        if (low.Contains("WALL")) {
            s.Walls.Add(new RouteSite.Shape { Name = "the wall on " + layer, Id = e.Handle.ToString(), Pts = pts, Closed = closed });
            if (closed && pts.Count >= 3) s.Blocks.Add(new RouteSite.Shape { Name = "the wall on " + layer, Id = e.Handle.ToString(), Pts = pts, Closed = true });
        }
    }

    /// <summary>
    /// Returns a copy, leaving the input unchanged; two points or fewer are returned as they are.
    /// </summary>
    private static List<LayPt> Closed(List<LayPt> pts) {
        var n = new List<LayPt>(pts); if (n.Count > 2) n.Add(n[0]); return n;
    }

    private static List<LayPt> Sampled(Curve c, double mmPerU) {
        var outp = new List<LayPt>();
        try {
            double t0 = c.StartParam, t1 = c.EndParam;
            // Eight segments per unit of parameter, and at least two; a range of 3 gives 24
            // segments and 25 points.
            int n = Math.Max(2, (int)Math.Ceiling((t1 - t0) * 8));
            // On failure, the points gathered so far are returned; Curve1 drops the result if it
            // has fewer than two.
            for (int i = 0; i <= n; i++) { Point3d p = c.GetPointAtParameter(t0 + (t1 - t0) * i / n); outp.Add(new LayPt(p.X * mmPerU, p.Y * mmPerU)); }
        } catch { }
        return outp;
    }

    // -------- what the drivers placed on the drawing --------

    private static void Insert1(RouteSite s, Transaction tr, BlockReference br, double mmPerU, ItemFacts items,
                                Dictionary<string, CarParkRecord> parks, Dictionary<ObjectId, Extents3d?> defBox, ref int doors) {
        // Tried in order: car park tag, entrance mark, then visible attributes as levels, then the
        // job item.
        var tag = CarParkIdentity.Read(br);
        if (tag != null) {
            if (!BayRoles.Contains(tag.Role)) return;            // not a bay: not walkable, not a place
            var quad = CarParkBayBlock.QuadOf(tr, br, mmPerU, tag.Flip);
            // A bay whose outline cannot be read, or has fewer than three corners, adds nothing.
            if (quad == null || quad.Count < 3) return;
            s.Areas.Add(new RouteSite.Area { Kind = "paving", Name = "a bay", Id = br.Handle.ToString(),
                Loops = new List<List<LayPt>> { quad } });
            if (tag.Role == "acc") {                             // an accessible bay
                parks.TryGetValue(tag.CarParkId, out var r);
                string who = r != null ? r.Name : "a car park";
                // Keyed by car park id; without a record the name is "a car park".
                s.ParksWithAcc[tag.CarParkId] = who;
                // One route end per accessible bay, at its centre.
                LayPt ap = new LayPt(quad.Average(p => p.X), quad.Average(p => p.Y));
                // The bay's own id is used when set, else the block's handle.
                s.Bays.Add(new RouteSite.End { Id = string.IsNullOrEmpty(tag.BayId) ? br.Handle.ToString() : tag.BayId,
                    Name = who + " " + (string.IsNullOrEmpty(tag.BayId) ? "accessible bay" : tag.BayId), Owner = tag.CarParkId, OwnerName = who, At = ap, Poly = quad });
            }
            return;
        }
        // An entrance mark is a door.
        EntranceMark em = EntranceMark.Read(br, tr);
        if (em != null) { doors++; s.Doors.Add(new RouteSite.End { Id = em.Id, Name = string.IsNullOrEmpty(em.Name) ? "Entrance " + doors : em.Name, At = new LayPt(br.Position.X * mmPerU, br.Position.Y * mmPerU) }); return; }
        // A visible attribute may carry a level.
        try { foreach (ObjectId aid in br.AttributeCollection) { if (!(tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar) || ar.Invisible) continue;
            AddLevel(s, ar.TextString, ar.Position, ar.Height, mmPerU); } } catch { }
        // Only an item of the job is read: a plant by its own specification, furniture as an obstacle; anything else is ignored.
        string key = CountEngine.ItemKeyFromXData(br);           // the item's own key
        if (string.IsNullOrEmpty(key)) return;
        // A key missing from the catalogue is ignored, as is every key when the catalogue failed.
        if (!items.ById.TryGetValue(key, out var it)) return;
        LayPt at = new LayPt(br.Position.X * mmPerU, br.Position.Y * mmPerU);
        if (it.Domain == "soft") {
            // The crown and stem come from the catalogue at the insertion point; the block's scale
            // does not change them.
            s.Plants.Add(new RouteSite.Plant { ItemId = it.Id, Name = it.Name, At = at, CrownMm = it.CrownMm, Thorny = it.Thorny, ClearStemMm = it.ClearStemMm });
        } else if (it.Domain == "furn") {
            // Furniture whose definition has no measurable extents adds no obstacle.
            var box = Footprint(tr, br, mmPerU, defBox);
            if (box != null) s.Blocks.Add(new RouteSite.Shape { Name = it.Name, Id = br.Handle.ToString(), Pts = box, Closed = true });
        }
    }

    // The definition's own footprint, taken once per block definition.
    private static List<LayPt> Footprint(Transaction tr, BlockReference br, double mmPerU, Dictionary<ObjectId, Extents3d?> cache) {
        // Joins the extents of every entity in the definition except attribute definitions, once
        // per definition.
        if (!cache.TryGetValue(br.BlockTableRecord, out Extents3d? def)) {
            def = null;
            try {
                if (tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord btr) {
                    foreach (ObjectId id in btr) {
                        if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent)) continue;
                        if (ent is AttributeDefinition) continue;
                        if (!SafeExtents.TryGet(ent, out Extents3d ex)) continue;
                        if (def == null) def = ex; else { var d = def.Value; d.AddExtents(ex); def = d; }
                    }
                }
            } catch { def = null; }
            cache[br.BlockTableRecord] = def;
        }
        if (def == null) return null;
        Extents3d e = def.Value;
        var m = br.BlockTransform;
        var box = new List<LayPt>();
        // The definition box's four corners, at zero elevation, go through the block transform, so
        // a rotated block gives a rotated rectangle.
        foreach (var c in new[] {
            new Point3d(e.MinPoint.X, e.MinPoint.Y, 0), new Point3d(e.MaxPoint.X, e.MinPoint.Y, 0),
            new Point3d(e.MaxPoint.X, e.MaxPoint.Y, 0), new Point3d(e.MinPoint.X, e.MaxPoint.Y, 0) }) {
            Point3d w = c.TransformBy(m); box.Add(new LayPt(w.X * mmPerU, w.Y * mmPerU));
        }
        return box;
    }

    // -------- XData: the words an application attached --------

    public static List<string> Words(DBObject o, string app) {
        try {
            // Null when the object has no XData for this application or cannot be read; only ASCII
            // string values are kept, and a null string becomes "".
            using (ResultBuffer b = o.GetXDataForApplication(app)) {
                if (b == null) return null;
                var outp = new List<string>();
                foreach (TypedValue tv in b) if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString) outp.Add(tv.Value as string ?? "");
                return outp;
            }
        } catch { return null; }
    }
}
}
