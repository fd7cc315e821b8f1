/*
 * Reads, writes and removes the shapes a laying run cuts into hatch fields. Read walks each target
 * field's holes and band outline for lines that carry an LS_SHAPE record, parses each record once,
 * and rebuilds its outline in drawing units by dividing the stored mm values by k. Write first
 * takes out the shapes being removed, then works floor by floor: it resolves the fields again,
 * picks the shapes whose centre lies in the floor, and cuts them all at once with
 * LayShapes.CutKeeping. Changed shapes are taken out before they are cut again, and CutShape then
 * draws each hole as a tagged polyline, ties it into the field and its twin, fills it, and writes
 * the record on every line. One Outcome gathers counts, report lines, places, holes and gone
 * outlines across the whole write, and the outlines TakeOut adds to Gone feed the band fields of
 * later floors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Follow;
using LandscapeSuite.Core.Laying;
using ShapeKind = LandscapeSuite.Core.Laying.ShapeKind;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>
    /// A laying run's shapes in the drawing: each shape is cut as a hole into the fields it overlaps, drawn as the suite's
    /// own closed polyline on the field's layer and tagged with an LS_SHAPE record, filled with its item, rings, motif or
    /// planting, and taken out again when it is removed or changed.
    /// </summary>
    internal static class ShapeWriter
    {
        /// <summary>
        /// The registered application name of the XData tag that marks a shape's lines and hatches;
        /// Tag writes it and IsShape, Role and Untag read it.
        /// </summary>
        public const string App = "LS_SHAPE";
        /// <summary>
        /// The extension-dictionary key under which a shape line keeps its record text; it has the
        /// same text as App but names a dictionary entry, not XData.
        /// </summary>
        public const string DictKey = "LS_SHAPE";
        /// <summary>
        /// The role written as the second XData string on the hatch that fills a ring-filled
        /// shape's thin bits; Role returns it.
        /// </summary>
        public const string BitsRole = "bits";

        /// <summary>What writing a session's shapes amounts to: the counts cut, removed and changed, and the lines to report.</summary>
        public sealed class Outcome
        {
            /// <summary>
            /// Cut counts only shapes cut for the first time, Removed counts shapes taken out in
            /// the removal pass, and Changed counts placed shapes taken out so they can be cut
            /// again.
            /// </summary>
            public int Cut;
            public int Removed;
            public int Changed;
            /// <summary>
            /// Report lines in the order they arise: failed or finished removals, then known
            /// refusals, then each floor's refusals and cuts.
            /// </summary>
            public readonly List<string> Lines = new List<string>();

            /// <summary>Where each floor was laid, by its floor key (its areas' handles joined), in drawing mm and drawn degrees.</summary>
            public readonly Dictionary<string, LayPlace> Places =
                new Dictionary<string, LayPlace>(StringComparer.Ordinal);

            /// <summary>The holes the shapes cut, per field handle: each hole's dense loop with its runs, in write order.</summary>
            public readonly Dictionary<string, List<KeyValuePair<List<LayPt>, List<int[]>>>> Holes =
                new Dictionary<string, List<KeyValuePair<List<LayPt>, List<int[]>>>>(StringComparer.Ordinal);

            /// <summary>The outlines of the shapes taken out in this write, in drawing mm.</summary>
            public readonly List<IList<LayPt>> Gone = new List<IList<LayPt>>();
        }

        // ---------------------------------------------------------------------------------------------- reading

        /// <summary>
        /// The shapes the given fields hold, in the dialog's own numbers — each record read once from the lines the fields'
        /// holes and bands bear, its outline from its own line (or the field's hole it ties), and how it is held: 0 by a
        /// field's tied hole, 1 by a hole matching its outline, 2 by a band.
        /// </summary>
        public static List<LayShapeValues> Read(Transaction tr, Database db,
            IEnumerable<LayPlacer.Target> targets, double mmPerU)
        {
            // Millimetres per drawing unit; zero or a negative value falls back to 1 so the
            // divisions stay finite. For example, with 1000 a stored 2500 mm becomes 2.5 units.
            double k = mmPerU > 0 ? mmPerU : 1;
            var outs = new List<LayShapeValues>();
            // Record ids already listed, so a shape whose lines sit in several fields, or in both
            // a hole and a band, appears only once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Every field read, with its raw loops, kept for the HeldBy pass that runs after all
            // records are read.
            var floats = new List<KeyValuePair<Hatch, List<RawLoop>>>();
            // The band records found on the fields, also kept for the HeldBy pass.
            var bands = new List<BorderRecord>();
            foreach (var t in targets)
            {
                Hatch h;
                // A target that cannot be opened or is not a hatch is skipped without a note.
                try { h = tr.GetObject(t.Id, OpenMode.ForRead) as Hatch; } catch { continue; }
                if (h == null) continue;
                // Loop 0 is taken as the field's outer loop throughout, which is why only Skip(1)
                // is searched for the shape lines tied to holes.
                var loops = BorderDraw.RawLoops(h);
                floats.Add(new KeyValuePair<Hatch, List<RawLoop>>(h, loops));
                var bl = BorderDraw.Read(tr, h);
                if (bl != null) bands.Add(bl);
                // The candidate lines are the handles tied to the field's holes plus those of its
                // band outline, de-duplicated so each is looked up once per field.
                var handles = loops.Skip(1).SelectMany(l => l.Handles)
                    .Concat(bl != null ? bl.Outline.SelectMany(l => l.Handles) : Enumerable.Empty<string>())
                    .Distinct().ToList();
                foreach (var hd in handles)
                {
                    // RecordOf gives null for a handle that is gone or carries no record, such as
                    // a field's own boundary line, so only tagged lines make shapes.
                    var sr = RecordOf(tr, db, hd);
                    if (sr == null || !seen.Add(sr.Id)) continue;    // one record, counted once, however many lines bear it
                    // A nameless record is named by its place in the list: the third shape read
                    // with no name becomes "Shape 3". A record that lists no lines falls back to
                    // the handle it was found by.
                    var sv = new LayShapeValues { Id = sr.Id,
                        Name = string.IsNullOrEmpty(sr.Name) ? "Shape " + (outs.Count + 1).ToString(Inv) : sr.Name,
                        Kind = ShapeKind.Inlay, Outline = ShapeOutline.Picked,
                        Fill = ShapeRecord.FillOf(sr.Fill), With = sr.With, WithName = sr.WithName, FillHatch = sr.FillHatch,
                        Lines = new List<string>(sr.Lines.Count > 0 ? sr.Lines : new List<string> { hd }),
                        LiftWholeTiles = sr.LiftWhole,
                        PickedLine = string.IsNullOrEmpty(sr.Picked) ? null : sr.Picked, PickedCircle = sr.PickedCircle };
                    // The own point is stored in mm and becomes dialog units by multiplying with
                    // 1/k.
                    LayingShapes.ReadOwn(sv, sr.OwnDir, sr.OwnStart,
                        sr.OwnPoint.HasValue ? sr.OwnPoint.Value * (1d / k) : (LayPt?)null);
                    // Each arc is stored as centre x, centre y and radius in mm; all three are
                    // divided by k. With k = 10, {500, 200, 50} becomes {50, 20, 5}.
                    foreach (var a in sr.Arcs) sv.Arcs.Add(new[] { a[0] / k, a[1] / k, a[2] / k });
                    foreach (var d in sr.Drawn) sv.Drawn.Add(d * (1d / k));
                    // Its outline from its own line, sampled through the line's bulges.
                    foreach (var ln in sv.Lines)
                    {
                        List<LayPt> linePts; List<double> lineBulges;
                        // The sampling tolerance of 0.5/k units is half a millimetre.
                        if (!LineGeom(tr, db, ln, h.Normal, out linePts, out lineBulges)) continue;
                        var lineLoop = LayShapes.SampleBulges(linePts, lineBulges, 0.5 / k);
                        // Only the first line that yields at least three points sets LineLoop and
                        // Loop; later lines are still read but do not replace it.
                        if (lineLoop.Count >= 3 && sv.LineLoop.Count == 0) { sv.LineLoop = lineLoop; sv.Loop = new List<LayPt>(lineLoop); }
                    }
                    // No line left to read: the field's hole the shape ties is its outline.
                    if (sv.Loop.Count < 3)
                    {
                        // The first hole of this field that is tied to the handle the record was
                        // found by.
                        var tied = loops.Skip(1).FirstOrDefault(l => l.Handles.Contains(hd));
                        if (tied != null)
                        {
                            sv.LineLoop = ShapeTie.Pts(tied, 0.5 / k);
                            sv.Loop = new List<LayPt>(sv.LineLoop);
                        }
                    }
                    // The rings are cloned, so editing the dialog's values leaves the parsed
                    // record untouched.
                    sv.RingList = sr.Rings.Select(g => g.Clone()).ToList();
                    // An unset middle defaults to another tile, and a middle stored as rings is
                    // turned into another tile too, so a ring fill never nests rings in its
                    // middle.
                    sv.Middle = string.IsNullOrEmpty(sr.Middle) ? ShapeFill.AnotherTile : ShapeRecord.FillOf(sr.Middle);
                    if (sv.Middle == ShapeFill.Rings) sv.Middle = ShapeFill.AnotherTile;
                    sv.RingHatches = new List<string>(sr.RingHatches);
                    if (sv.Fill == ShapeFill.Rings) LayingRings.Ensure(sv);
                    // A line moved or resized since it was laid is told; a move carries the drawn outline and arcs along.
                    if (sv.LineLoop.Count >= 3)
                    {
                        var lineMm = LayShapes.ToMm(sv.LineLoop, k);
                        var mv = ShapeMove.Of(sr, lineMm, lineMm[0]);
                        if (mv != null && mv.Any)
                        {
                            // The drawing's short unit name, or "mm" when it has none, is used for
                            // the lengths in the message.
                            var unit = ThumbnailService.UnitShortOf(db) ?? "mm";
                            sv.MovedSinceLaid = (sv.Name ?? "the shape") + " " + mv.Words(x => PieceReadout.Len(Math.Round(x), unit), null, null) + " since it was laid";
                            // For a plain move, each drawn point and arc centre is taken to mm,
                            // moved and brought back, while arc radii stay as they are; a resize
                            // instead makes the line's own outline the drawn one.
                            if (!mv.Resized)
                            {
                                sv.Drawn = sv.Drawn.Select(p => mv.Apply(p * k) * (1d / k)).ToList();
                                foreach (var ar in sv.Arcs)
                                {
                                    var moved = mv.Apply(new LayPt(ar[0] * k, ar[1] * k)) * (1d / k);
                                    ar[0] = moved.X;
                                    ar[1] = moved.Y;
                                }
                            }
                            else
                                sv.Drawn = new List<LayPt>(sv.LineLoop);
                        }
                    }
                    ShapeKindsWriter.ReadInto(tr, db, sv, sr, h.Normal, k);
                    outs.Add(sv);
                }
            }
            // HeldBy is settled only after every field is read, because a shape's lines may be
            // tied into a field read later. It is 0 when any field hole is tied to one of its
            // lines, 1 when no tie exists but a hole's points match its LineLoop within 1/k units
            // (1 mm), 2 when a band outline carries one of its lines, and 0 otherwise.
            foreach (var sv in outs)
            {
                var lines = new HashSet<string>(sv.Lines, StringComparer.Ordinal);
                if (floats.Any(f => f.Value.Skip(1).Any(l => l.Handles.Any(lines.Contains))))
                    sv.HeldBy = 0;
                else if (sv.LineLoop.Count >= 3 && floats.Any(f => f.Value.Skip(1)
                             .Any(l => LayShapes.SameOutline(ShapeTie.Pts(l, 0.5 / k), sv.LineLoop, 1 / k))))
                    sv.HeldBy = 1;
                else
                    sv.HeldBy = bands.Any(r => r.Outline.Any(l => l.Handles.Any(lines.Contains))) ? 2 : 0;
            }
            return outs;
        }

        /// <summary>
        /// A shape line's outline in MM, sampled through its bulges; null when the line is gone or carries no shape tag.
        /// </summary>
        internal static List<LayPt> LineMm(Transaction tr, Database db, string handle, Vector3d normal, double mmPerU)
        {
            // The same mm-per-unit fallback as Read.
            double k = mmPerU > 0 ? mmPerU : 1;
            var id = IdOf(db, handle);
            if (id.IsNull) return null;
            // A live object without the App tag also gives null, so untagged lines never yield an
            // outline.
            try { if (!IsShape(tr.GetObject(id, OpenMode.ForRead))) return null; } catch { return null; }
            List<LayPt> pts; List<double> bulges;
            if (!LineGeom(tr, db, handle, normal, out pts, out bulges)) return null;
            var loop = LayShapes.SampleBulges(pts, bulges, 0.5 / k);   // the REAL outline — a bulged polyline is an arc
            // Multiplying by k turns the sampled points from drawing units into mm.
            return loop.Select(p => p * k).ToList();
        }

        /// <summary>A shape's line's geometry: polyline points as DRAWING UNITS with their bulges, or a circle as its two diameter points.</summary>
        internal static bool LineGeom(Transaction tr, Database db, string handle, Vector3d normal,
            out List<LayPt> v, out List<double> b)
        {
            // Both lists start empty, so a caller that reads them after a false result sees empty
            // lists, not null.
            v = new List<LayPt>(); b = new List<double>();
            var id = IdOf(db, handle);
            if (id.IsNull) return false;
            try
            {
                var ent = tr.GetObject(id, OpenMode.ForRead);
                var pl = ent as Polyline;
                if (pl != null)
                {
                    // The points are the polyline's own 2D vertices, and bulge i belongs to the
                    // segment from vertex i to the next. Fewer than two vertices counts as
                    // failure.
                    for (int i = 0; i < pl.NumberOfVertices; i++) { var p = pl.GetPoint2dAt(i); v.Add(new LayPt(p.X, p.Y)); b.Add(pl.GetBulgeAt(i)); }
                    return v.Count >= 2;
                }
                var ci = ent as Circle;
                if (ci != null)
                {
                    // The centre is taken into the plane of the given normal, and two opposite
                    // points with bulge 1 each make two half circles. Centre (10, 0) with radius 5
                    // gives (15, 0) and (5, 0).
                    var c = ci.Center.TransformBy(Matrix3d.WorldToPlane(normal));
                    v.Add(new LayPt(c.X + ci.Radius, c.Y)); v.Add(new LayPt(c.X - ci.Radius, c.Y));
                    b.Add(1); b.Add(1);
                    return true;
                }
            }
            catch (Exception ex) { Core.Fault.Note("ShapeWriter.LineGeom — a shape's line was not read", ex); }
            // Any other kind of entity, a missing handle or a failed read gives false.
            return false;
        }

        /// <summary>The record a shape line carries, read from its LS_SHAPE dictionary entry.</summary>
        internal static ShapeRecord RecordOf(Transaction tr, Database db, string handle)
        {
            var id = IdOf(db, handle);
            if (id.IsNull) return null;
            try
            {
                var o = tr.GetObject(id, OpenMode.ForRead);
                // An object with no extension dictionary has no record.
                if (o == null || o.ExtensionDictionary.IsNull) return null;
                var ed = tr.GetObject(o.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                if (ed == null || !ed.Contains(DictKey)) return null;
                var xr = tr.GetObject(ed.GetAt(DictKey), OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) return null;
                // WriteRecord splits the text into several Text values, so they are joined in
                // order before parsing; values with other type codes are ignored.
                var sb = new System.Text.StringBuilder();
                foreach (TypedValue tv in xr.Data)
                    if (tv.TypeCode == (int)DxfCode.Text) sb.Append(tv.Value as string);
                return ShapeRecord.Parse(sb.ToString());
            }
            catch (Exception ex) { Core.Fault.Note("ShapeWriter.RecordOf — a shape's record could not be read", ex); return null; }
        }

        /// <summary>
        /// The FLOOR KEY for a placement group's tagged areas: their handles sorted, joined ("a,b") — ascending ordinal.
        /// </summary>
        public static string FloorKey(System.Collections.Generic.IEnumerable<string> areas)
        { return string.Join(",", areas.OrderBy(x => x, StringComparer.Ordinal)); }

        // -------------------------------------------------------------------------------------------- writing

        /// <summary>
        /// Takes the removed shapes out, tells the refused changes, then cuts every shape of the run into its floor's fields:
        /// a changed laid shape is taken out and cut again, a kept one is told, a new one is cut for the first time.
        /// </summary>
        public static Outcome Write(Transaction tr, Database db, LayRunSession s, LayWritePlan plan)
        {
            var o = new Outcome();
            var run = s.Run;
            // The same fallback as Read: a non-positive scale counts as 1.
            double k = s.MmPerU > 0 ? s.MmPerU : 1;
            // bandWrites means the plan lays a band in this Lay. bandField also needs the band not
            // to be removed and a draft to exist, and only then are field loops taken from the
            // session's band geometry.
            bool bandWrites = plan.Band != null && plan.Band.Writes;
            bool bandField = bandWrites && plan.Band.Kind != LayWriteKind.BandRemove && s.Draft != null;
            // Removals run first, so their holes are closed and their outlines are in o.Gone
            // before any floor is cut. A failed take-out only reports its reason and counts
            // nothing.
            foreach (var sh in run.Shapes.Where(x => x.Placed && x.Removing).ToList())
            {
                string fail;
                if (!TakeOut(tr, db, s, sh, k, bandWrites, o, out fail))
                    o.Lines.Add(fail);
                else
                    o.Removed++;
            }
            // Placed shapes whose change already carries a refusal are reported here.
            foreach (var sh in run.Shapes.Where(x => x.Placed && x.Changed && !x.Removing && x.Refused != null))
                o.Lines.Add((sh.Name ?? "a shape") + ": the change is refused — " + LayingShapes.KeptWords(sh.Refused) + ".");
            var cut = LayingWrite.ToCut(run);
            // When nothing is to be cut, the outcome holds only the removals and refusals.
            if (cut.Count == 0) return o;

            // A floor is a group of area handles; a run without groups makes each area its own
            // floor.
            var floors = run.Floors.Count > 0 ? run.Floors : run.Areas.Select(a => new List<string> { a }).ToList();
            // The fields are resolved again from the targets still alive, so their loops reflect
            // the holes just closed by the removals.
            var again = LayPlacer.Resolve(tr, db, s.Targets.Select(t => t.Id).Where(i => !i.IsErased).ToList(), k, null);
            foreach (var floor in floors)
            {
                // Handles that no longer resolve, or whose fields have no loops, are dropped, and
                // a floor left with none is skipped.
                var areas = floor.Select(h => again.FirstOrDefault(x => x.Id.Handle.ToString() == h)).Where(x => x != null && x.Loops != null && x.Loops.Count > 0).ToList();
                if (areas.Count == 0) continue;
                // A shape belongs to this floor when its centre, scaled to mm, lies in any of the
                // floor's areas; the drawn outline is used when it has at least three points, else
                // the loop. Placed shapes sort first and the stable OrderBy keeps the run's order
                // within each group.
                var mine = cut.Where(x => areas.Any(a => InArea(a, Centre(x.Drawn.Count >= 3 ? x.Drawn : x.Loop) * k)))
                    .OrderBy(x => x.Placed ? 0 : 1).ToList();
                if (mine.Count == 0) continue;
                // The field plan whose areas overlap this floor gives the laying choice; without
                // one it is derived from the run.
                var form = plan.Fields.FirstOrDefault(f => f.Areas.Intersect(floor).Any());
                var ch = LayRunWriter.ChoiceOf(form != null ? form.Choice : LayingWrite.ChoiceOf(run, k));
                // The floor's place at true size: the shapes are cut to the grid the floor is laid on.
                var lay = new LayPlacer.Lay();
                lay.Areas.AddRange(areas);
                var floorTarget = lay.Floor;
                double ucs, sign;
                LayPlacer.UcsFrame(db, areas[0].Normal, out ucs, out sign);
                LaySpec spec = null;
                LayPlace? place = null;
                // A place is worked out only for true-size laying with a known spec and a
                // direction other than "follow"; otherwise spec and place stay null and the shapes
                // are cut without a grid.
                if (ch.TrueSize && floorTarget.Facts != null && floorTarget.Facts.Spec != null && ch.Dir != "follow")
                {
                    spec = LayPlacer.Override(floorTarget.Facts.Spec, ch);
                    if (spec != null)
                    {
                        // For a "best" start, the session's best place is used when this floor
                        // holds the current area; otherwise, when every area is already laid, the
                        // first area's hatch origin and angle are used.
                        if (ch.Start == "best" && floor.Contains(run.CurrentArea) && s.BestPlace().HasValue)
                            ch.Place = s.BestPlace();
                        else if (ch.Start == "best" && areas.All(a => a.Laid))
                            ch.Place = HatchPlace(tr, db, areas[0], k);
                        place = LayPlacer.PlaceFor(floorTarget, spec, ch, ucs, sign);
                        o.Places[FloorKey(floor)] = place.Value;
                    }
                }
                // The placed angle with the bond angle taken back out, its sign flipped for a
                // mirrored frame. Angle 30 and bond 45 give -15 when sign is positive and 75 when
                // it is negative; fieldDir is null without a place.
                double? fieldDir = place.HasValue
                    ? place.Value.AngleDeg - (sign < 0 ? -1 : 1) * (floorTarget.Facts != null ? floorTarget.Facts.BondAngle : 0)
                    : (double?)null;
                // Each shape's present outline in mm when it is already placed, else null; its
                // index matches mine and shapes.
                var standing = mine.Select(x => x.Placed
                    ? (IList<LayPt>)LayShapes.ToMm(x.LineLoop.Count >= 3 ? x.LineLoop : x.Loop, k)
                    : null).ToList();
                // The outlines that the old placements leave as holes in the fields.
                var wasMm = standing.Where(w => w != null).ToList();
                // Each shape goes to the cutter in mm, its arcs scaled centre and radius alike;
                // null arc entries and those with fewer than three numbers are dropped.
                var shapes = mine.Select(x => new ShapeIn
                {
                    Id = x.Id, Name = x.Name, Fill = x.Fill, LiftWhole = x.LiftWholeTiles,
                    Loop = LayShapes.ToMm(x.Drawn.Count >= 3 ? x.Drawn : x.Loop, k),
                    Arcs = (x.Arcs ?? new List<double[]>()).Where(a => a != null && a.Length >= 3)
                        .Select(a => new ShapeArc(new LayPt(a[0] * k, a[1] * k), a[2] * k)).ToList()
                }).ToList();
                LayingMotifs.AsPlaced(shapes, mine);
                // Each field's loops lose the holes matching a placed shape's old outline, so that
                // shape can be cut afresh. With bandField, the session's band geometry, given the
                // outlines taken out so far and these, is used instead whenever it returns loops.
                var fields = areas.Select(a =>
                {
                    var h = a.Id.Handle.ToString();
                    var banded = bandField ? s.BandFieldMm(h, o.Gone.Concat(wasMm).ToList()) : null;
                    return new ShapeArea { Handle = h, Loops = banded ?? WithoutLines(a.Loops, wasMm) };
                }).ToList();
                // CutKeeping returns one cut per shape in input order, and both loops below rely
                // on cuts.Shapes[i] belonging to mine[i].
                var cuts = LayShapes.CutKeeping(fields, shapes, standing, spec, place, true);
                // When the session's Ringed returns true, the cut is run once more with the same
                // arguments.
                if (bandField && spec != null && s.Ringed(cuts, fields, shapes, o.Gone.Concat(wasMm).ToList()))
                    cuts = LayShapes.CutKeeping(fields, shapes, standing, spec, place, true);
                // The first pass looks only at placed shapes. A kept shape that now stands outside
                // its field has its hole untied and is told of it; the outside message is given
                // only when Untie emptied at least one field, otherwise the plain refusal is told.
                // Any other kept shape is refused, and the rest are taken out before being cut
                // again.
                for (int i = 0; i < cuts.Shapes.Count; i++)
                {
                    var sc = cuts.Shapes[i]; var sv = mine[i];
                    if (!sv.Placed) continue;
                    if (sc.Kept && sc.Refused == "it is outside its field" && Untie(tr, db, s, sv, k) > 0)
                        o.Lines.Add(OutsideWords(sv.Name));
                    else if (sc.Kept)
                        o.Lines.Add((sv.Name ?? "a shape") + ": the change is refused — " + LayingShapes.KeptWords(sc.Refused) + ".");
                    else
                    {
                        string fail;
                        if (!TakeOut(tr, db, s, sv, k, bandWrites, o, out fail))
                        { o.Lines.Add(fail); sc.Refused = fail; sc.Kept = true; }
                        else o.Changed++;
                    }
                }
                // The second pass draws every cut still not kept. Refused ones are reported
                // instead, and only new shapes add to Cut, since changed ones were counted in the
                // first pass.
                for (int i = 0; i < cuts.Shapes.Count; i++)
                {
                    var sc = cuts.Shapes[i]; var sv = mine[i];
                    if (sc.Kept) continue;
                    if (sc.Refused != null) { o.Lines.Add((sv.Name ?? "a shape") + " was not cut: " + sc.Refused + "."); continue; }
                    o.Lines.Add(CutShape(tr, db, areas, sv, sc, ch, fieldDir, ucs, sign, k, o));
                    if (!sv.Placed) o.Cut++;
                }
            }
            return o;
        }

        /// <summary>The line told for a shape that now stands outside its field.</summary>
        internal static string OutsideWords(string name)
        {
            return (name ?? "a shape") + " stands outside its field now: its hole is taken out of the field and nothing is paved where it stands; move it back inside and Re-Lay to cut it again.";
        }

        /// <summary>
        /// Takes a shape's hole out of every field that ties it, leaving its lines and record in place; the number of fields
        /// that lost it.
        /// </summary>
        private static int Untie(Transaction tr, Database db, LayRunSession s, LayShapeValues sh, double k)
        {
            // The shape's line handles, matched against the handles tied to the field loops.
            var held = new HashSet<string>(sh.Lines ?? new List<string>(), StringComparer.Ordinal);
            var sl = sh.LineLoop != null && sh.LineLoop.Count >= 3 ? sh.LineLoop : sh.Loop;
            // Without an outline of at least three points there is nothing to untie, and the count
            // is 0.
            if (sl == null || sl.Count < 3) return 0;
            var hole = new List<IList<LayPt>> { sl };
            var holeMm = new List<IList<LayPt>> { LayShapes.ToMm(sl, k) };
            int n = 0;
            foreach (var t in s.Targets)
            {
                if (t.Id.IsErased) continue;
                var h = tr.GetObject(t.Id, OpenMode.ForRead) as Hatch;
                if (h == null) continue;
                // ShapeTie.Remove drops this shape's holes from the field's raw loops, by its
                // lines and by its outline at the 0.5 mm tolerance, and counts them in lost.
                int lost; var loops = ShapeTie.Remove(BorderDraw.RawLoops(h), held, hole, 0.5 / k, out lost);
                bool marks = lost > 0;
                // Because of the short-circuit, ShapeHole runs only on fields that lost a hole
                // here, unlike in TakeOut.
                bool shaped = marks && BorderDraw.ShapeHole(tr, db, h, holeMm, null, held, false, 1);
                // The twin hatch loses the same holes from its own loops; n counts fields, not
                // twins.
                if (marks) { var sib = Sibling(tr, db, h); Apply(tr, db, h, loops);
                    if (sib != null) { var su = ShapeTie.Remove(BorderDraw.RawLoops(sib), held, hole, 0.5 / k, out _); Apply(tr, db, sib, su); }
                    n++; }
                // The laid field's record learns its new outline whenever its loops or its shape
                // hole changed.
                if (marks || shaped) ReStamp(tr, db, h, k);
            }
            return n;
        }

        /// <summary>A field's loops without the holes that match one of the given outlines; the outer loop always stays.</summary>
        private static List<IList<LayPt>> WithoutLines(IList<IList<LayPt>> loops, IList<IList<LayPt>> lines)
        {
            // Loop 0 is always kept. A later loop is dropped when it matches any given outline
            // within 1, which is 1 mm since both sides are in mm. Loops [outer, A, B] with lines
            // [B'] ≈ B give [outer, A].
            var kept = new List<IList<LayPt>>();
            for (int i = 0; i < loops.Count; i++)
                if (i == 0 || !lines.Any(g => LayShapes.SameOutline(loops[i], g, 1)))
                    kept.Add(loops[i]);
            return kept;
        }

        /// <summary>
        /// Takes a shape out of the drawing: its hole closed in every field, its lines, fill and ring hatches erased (a
        /// picked line of his own is given back instead), its outline added to the gone ones. False with the reason when
        /// the band round it is not laid again.
        /// </summary>
        private static bool TakeOut(Transaction tr, Database db, LayRunSession s, LayShapeValues sh, double k,
            bool bandWrites, Outcome o, out string why)
        {
            why = null;
            string name = sh.Name ?? "the shape";
            // A band-held shape can only go when its band is laid again in this Lay; otherwise
            // nothing is changed and the reason is returned.
            if (sh.HeldBy == 2 && !bandWrites)
            {
                why = name + " was not " + (sh.Removing ? "removed" : "changed") + ": the band round it is not laid again in this Lay.";
                return false;
            }
            var held = new HashSet<string>(sh.Lines, StringComparer.Ordinal);
            // The line's own outline is preferred to the dialog loop, the same choice Untie makes.
            var sl = sh.LineLoop != null && sh.LineLoop.Count >= 3 ? sh.LineLoop : sh.Loop;
            var hole = new List<IList<LayPt>> { sl };
            var holeMm = new List<IList<LayPt>> { LayShapes.ToMm(sl, k) };
            int fields = 0;
            foreach (var t in s.Targets)
            {
                var h = tr.GetObject(t.Id, OpenMode.ForRead) as Hatch;
                if (h == null) continue;
                int lost;
                var loops = ShapeTie.Remove(BorderDraw.RawLoops(h), held, hole, 0.5 / k, out lost);
                // Unlike Untie, ShapeHole runs on every field, and either result makes the field
                // restamped.
                bool shaped = BorderDraw.ShapeHole(tr, db, h, holeMm, null, held, false, 1);
                if (lost > 0)
                {
                    var sib = Sibling(tr, db, h);
                    Apply(tr, db, h, loops);
                    // The twin hatch loses the same hole from its own raw loops.
                    if (sib != null) Apply(tr, db, sib, ShapeTie.Remove(BorderDraw.RawLoops(sib), held, hole, 0.5 / k, out lost));
                    fields++;
                }
                if (lost > 0 || shaped) ReStamp(tr, db, h, k);
            }
            // Every line but the user's own picked line is erased. His line is given back only on
            // removal; on a change it stays for CutShape to reuse.
            foreach (var line in sh.Lines)
            {
                if (line == sh.PickedLine)
                {
                    if (sh.Removing) GiveBack(tr, db, line, sh.PickedCircle);
                }
                else Erase(tr, db, line);
            }
            // The fill hatch and ring hatches are erased by handle, and handles no longer alive
            // are skipped inside Erase.
            if (!string.IsNullOrEmpty(sh.FillHatch)) Erase(tr, db, sh.FillHatch);
            foreach (var ring in sh.RingHatches ?? new List<string>()) Erase(tr, db, ring);
            ShapeKindsWriter.Out(tr, db, sh);
            // The outline in mm joins Gone, and later floors pass Gone to the session's band
            // geometry.
            o.Gone.Add(holeMm[0]);
            // Only removals report here; a changed shape is reported when it is cut again. A shape
            // in two fields, not held by a band, reads "Bed removed: 2 fields back on their own
            // loops."
            if (sh.Removing)
                o.Lines.Add(name + " removed: "
                    + (sh.HeldBy == 2 ? "its hole closes and the band round it goes too"
                        : fields.ToString() + (fields == 1 ? " field" : " fields") + " back on their own loops")
                    + (sh.PickedLine != null ? " · your own line stays, untagged" : "") + ".");
            return true;
        }

        // ------------------------------------------------------------------------------------------ one shape

        /// <summary>
        /// One shape cut into its fields: per field its holes drawn as the shape's lines (the owner's first, where his own
        /// picked line becomes the shape's line), tied into the field and its sibling, then its fill — its own item hatch,
        /// its rings, a motif or a planting — and its record on every line. Returns the line for the run's report.
        /// </summary>
        private static string CutShape(Transaction tr, Database db, List<LayPlacer.Target> areas, LayShapeValues sv,
            ShapeCut sc, LayPlacer.Choice c, double? fieldDir, double ucs, double sign, double k, Outcome o)
        {
            // The item is kept in the record for another-tile fills, and for ring fills whose
            // middle is a tile or a planting; any other fill clears With and WithName.
            bool keepsItem = sv.Fill == ShapeFill.AnotherTile
                || (sv.Fill == ShapeFill.Rings && (sv.Middle == ShapeFill.AnotherTile || sv.Middle == ShapeFill.Planting));
            var r = new ShapeRecord
            {
                Id = sv.Placed && !string.IsNullOrEmpty(sv.Id) ? sv.Id : "D6" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant(),
                Name = sv.Name ?? "Shape",
                Fill = ShapeRecord.FillCode(sv.Fill),
                With = keepsItem ? sv.With ?? "" : "",
                WithName = keepsItem ? sv.WithName ?? "" : "",
                Owner = sc.Owner >= 0 && sc.Owner < areas.Count ? areas[sc.Owner].Id.Handle.ToString() : "",
                OnGrid = sc.OnGrid,
                Drawn = LayShapes.ToMm(sv.Drawn.Count >= 3 ? sv.Drawn : sv.Loop, k)
                    .Select(p => sc.Moved.X != 0 || sc.Moved.Y != 0 ? p + sc.Moved : p).ToList(),
                OwnDir = LayingShapes.OwnDirCode(sv), OwnStart = LayingShapes.OwnStartCode(sv), LiftWhole = sv.LiftWholeTiles
            };
            if (sv.OwnPoint.HasValue) r.OwnPoint = sv.OwnPoint.Value * k;
            // The cut's arcs are already in mm and are stored as centre x, centre y and radius.
            r.Arcs = sc.Arcs.Select(a => new[] { a.C.X, a.C.Y, a.R }).ToList();
            // Rings and a middle are recorded only for ring fills; other fills store none.
            r.Rings = (sv.Fill == ShapeFill.Rings
                ? (sv.RingList ?? new List<LayRingValues>()).Select(g => g.Clone()).ToList()
                : new List<LayRingValues>());
            r.Middle = sv.Fill == ShapeFill.Rings ? ShapeRecord.FillCode(sv.Middle) : "";

            var lines = new List<ObjectId>();
            Hatch host = null;
            string pickedWords = null;
            // The user's picked line, alive or Null. It is used at most once, because it is reset
            // after its first use.
            var picked = string.IsNullOrEmpty(sv.PickedLine) ? ObjectId.Null : IdOf(db, sv.PickedLine);
            var circle = sv.PickedCircle;
            // The owner's holes come first, so the picked line goes to the owner's field and host
            // ends up as the owner's field, or as the first field when no hole belongs to the
            // owner.
            foreach (var w in sc.Holes.OrderBy(x => x.Key == sc.Owner ? 0 : 1))
            {
                var area = areas[w.Key];
                // Each area here is expected to be a hatch, and it is opened for write because its
                // loops are rebuilt below.
                var field = (Hatch)tr.GetObject(area.Id, OpenMode.ForWrite);
                if (host == null || w.Key == sc.Owner) host = field;
                var tied = new List<RawLoop>();
                var dense = new List<IList<LayPt>>();
                foreach (var holeMm in w.Value)
                {
                    // Bulged turns the mm hole and the cut's arcs into vertices with bulges
                    // (tolerance 0.6), plus a dense loop and its runs; ToUnits divides by k.
                    var bl = LayShapes.Bulged(holeMm, sc.Arcs, 0.6);
                    var units = LayShapes.ToUnits(bl.V, k);
                    var id = ObjectId.Null;
                    // Only the owner's first hole may take over the picked line; when UsePicked
                    // returns Null a new polyline is drawn instead.
                    if (!picked.IsNull && w.Key == sc.Owner)
                    {
                        double[] was;
                        id = UsePicked(tr, db, picked, field, bl, units, k, out pickedWords, out was);
                        // was is set only when a picked circle was replaced by a polyline, and it
                        // is kept so the circle can be given back later.
                        if (was != null) circle = was;
                        picked = ObjectId.Null;
                    }
                    if (id.IsNull) id = Line(tr, db, field, units, bl.B).ObjectId;
                    Tag(tr, db, (Entity)tr.GetObject(id, OpenMode.ForWrite), r.Id);
                    // r.Picked is set once, to the first line made while pickedWords is set, which
                    // is the line that took over the user's picked line.
                    if (!string.IsNullOrEmpty(sv.PickedLine) && pickedWords != null && string.IsNullOrEmpty(r.Picked))
                        r.Picked = id.Handle.ToString();
                    lines.Add(id);
                    // The hole is tied to its new line by handle, with vertices in drawing units.
                    tied.Add(ShapeTie.Hole(id.Handle.ToString(), units, bl.B));
                    dense.Add(bl.Dense);
                    List<KeyValuePair<List<LayPt>, List<int[]>>> holes;
                    // Outcome.Holes is keyed by field handle, and each hole's dense loop and runs
                    // are appended in write order.
                    if (!o.Holes.TryGetValue(area.Id.Handle.ToString(), out holes))
                        o.Holes[area.Id.Handle.ToString()] = holes = new List<KeyValuePair<List<LayPt>, List<int[]>>>();
                    holes.Add(new KeyValuePair<List<LayPt>, List<int[]>>(bl.Dense, bl.Runs));
                }
                var sib = Sibling(tr, db, field);
                // The field and its twin both get the new holes added to their raw loops, so the
                // twin's pattern stops at the shape as well.
                Apply(tr, db, field, ShapeTie.Add(BorderDraw.RawLoops(field), tied));
                if (sib != null) Apply(tr, db, sib, ShapeTie.Add(BorderDraw.RawLoops(sib), tied));
                // ShapeHole is given the dense loops and the new ties, and then the laid record
                // learns the new outline.
                BorderDraw.ShapeHole(tr, db, field, dense, tied, null, true, 1);
                ReStamp(tr, db, field, k);
                // The fields cut are listed in owner-first order, like the lines.
                r.Areas.Add(area.Id.Handle.ToString());
            }
            // The line handles are listed in owner-first order too, and the first one is the line
            // the record stamps.
            r.Lines = lines.Select(i => i.Handle.ToString()).ToList();
            // The circle comes from the dialog's values unless UsePicked replaced it just now.
            r.PickedCircle = circle;

            // The default words, which each fill below overwrites when it succeeds.
            string said = sv.Fill == ShapeFill.LeftEmpty ? "left empty: nothing counted" : "no item picked: a hole for now";
            // The shape's own item hatch is drawn only for another-tile fills that name an item
            // and have at least one line.
            if (sv.Fill == ShapeFill.AnotherTile && !string.IsNullOrEmpty(sv.With) && host != null && lines.Count > 0)
            {
                try
                {
                    var fill = FillHatch(tr, db, host, sv, lines);
                    if (fill != null)
                    {
                        Tag(tr, db, fill, r.Id);
                        r.FillHatch = fill.ObjectId.Handle.ToString();
                        // The cut area in mm² becomes m² with two decimals: 2,345,000 mm² reads
                        // "2.35 m²".
                        said = (sv.WithName ?? "its item") + " " + (sc.AreaMm2 / 1e6).ToString("0.00", Inv) + " m²";
                        // At true size the new fill hatch is resolved as a target and laid by the
                        // choice LayingShapes.FillChoice derives from the shape and fieldDir; the
                        // laying's words are appended.
                        if (c.TrueSize)
                        {
                            var fillTarget = LayPlacer.Resolve(tr, db, new List<ObjectId> { fill.ObjectId }, k, null).FirstOrDefault();
                            if (fillTarget != null && fillTarget.Facts != null && fillTarget.Facts.Spec != null)
                            {
                                var fillChoice = LayRunWriter.ChoiceOf(LayingShapes.FillChoice(sv, fieldDir, k));
                                var laid = LayPlacer.Act(tr, db, fillTarget, fillChoice, k, ucs, sign, null, null, false, null);
                                if (!string.IsNullOrEmpty(laid)) said = said + " · " + laid;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On failure the lines and holes already drawn stay, and only the words
                    // change.
                    Core.Fault.Note("ShapeWriter — a shape's own hatch was not drawn (the hole stands)", ex);
                    said = "its own hatch could not be drawn: a hole for now";
                }
            }
            if (sv.Fill == ShapeFill.Rings && host != null)
            {
                try { said = Rings(tr, db, host, sv, sc, r, c, fieldDir, ucs, sign, k); }
                catch (Exception ex)
                {
                    Core.Fault.Note("ShapeWriter — a shape's rings were not drawn (the hole stands)", ex);
                    said = "its rings could not be drawn: a hole for now";
                }
            }
            // The record keeps the first line's outline in mm as it now stands.
            if (lines.Count > 0 && host != null)
                r.StampLine(LineMm(tr, db, lines[0].Handle.ToString(), host.Normal, k));
            // A motif takes precedence over a planting and sets the record's fill to "motif".
            if (host != null && lines.Count > 0 && (LayingMotifs.IsMotif(sv) || sv.Fill == ShapeFill.Planting))
            {
                try
                {
                    if (LayingMotifs.IsMotif(sv))
                    {
                        r.Fill = "motif";
                        said = ShapeKindsWriter.Motif(tr, db, host, sv, r, lines);
                    }
                    else said = ShapeKindsWriter.Plant(tr, db, host, sv, r, sc, lines, k);
                }
                catch (Exception ex)
                {
                    Core.Fault.Note("ShapeWriter — a motif or a planted shape was not drawn (the hole stands)", ex);
                    said = "its fill could not be drawn: a hole for now";
                }
            }
            // The record is written last onto every line, so it carries the fill hatch, ring
            // hatches, picked handle and stamp set above.
            foreach (var line in lines) WriteRecord(tr, (Entity)tr.GetObject(line, OpenMode.ForWrite), r);

            // The report parts: two holes and one given bit read "Bed cut out of 2 fields (it
            // belongs to the one holding most): … · 1 thin bit given to it."
            string fields = sc.Holes.Count > 1 ? " cut out of " + sc.Holes.Count.ToString() + " fields (it belongs to the one holding most)" : "";
            string given = sc.Given > 0 ? " · " + sc.Given.ToString() + (sc.Given == 1 ? " thin bit" : " thin bits") + " given to it" : "";
            string named = sc.Named.Count > 0 ? " · " + sc.Named.Count.ToString() + (sc.Named.Count == 1 ? " thin bit" : " thin bits") + " left in the field, named" : "";
            string grid = sc.OnGrid ? " · on the grid (" + sc.GridWords + ")" : "";
            return (sv.Name ?? "the shape") + (sv.Placed ? " cut again" : " cut") + fields + ": " + said + given + named + grid
                + (pickedWords != null ? " · " + pickedWords : "") + ".";
        }

        /// <summary>The tile spec a ring's item key names, or null.</summary>
        private static LaySpec SpecOf(string withKey)
        {
            // An empty key has no spec; reading failures are noted and give null.
            if (string.IsNullOrEmpty(withKey)) return null;
            try
            {
                string blockId, variantKey;
                SplitWith(withKey, out blockId, out variantKey);
                var facts = LaySource.For(blockId, variantKey);
                return facts != null ? facts.Spec : null;
            }
            catch (Exception ex) { Core.Fault.Note("ShapeWriter — a ring's tile was not read", ex); return null; }
        }

        /// <summary>
        /// A ring-filled shape's rings, the thin bits cut to the edge in the outer ring's unit, and its middle; the words for
        /// each, joined.
        /// </summary>
        private static string Rings(Transaction tr, Database db, Hatch field, LayShapeValues sv, ShapeCut sc, ShapeRecord rec,
            LayPlacer.Choice c, double? fieldDir, double ucs, double sign, double k)
        {
            // The rings are planned on the record's drawn outline and the cut outline, both in mm.
            // inner is what is left inside the rings, and round, when set, supplies the centre
            // used to draw ring edges as whole circles.
            List<LayPt> inner; ShapeArc round;
            var plan = ShapeRings.PlanOn(rec.Drawn, sc.Outline.Cast<IList<LayPt>>(), sc.Arcs,
                LayingRings.Inputs(sv, SpecOf, CurveRule.ByUnit), out inner, out round);
            // With less than three points of room inside, no ring is drawn.
            if (inner.Count < 3) return "its rings have no room: a hole for now";
            var words = new List<string>();
            RingOut outer = null;
            // Every ring, refused or not, adds its words, but only unrefused rings are drawn.
            // outer is the first unrefused ring.
            foreach (var ring in plan.Rings)
            {
                words.Add(ShapeRings.Words(ring));
                if (ring.Refused != null) continue;
                if (outer == null) outer = ring;
                // For a round shape, loop 0 is drawn as a circle of ROut and the other loops of
                // RIn; otherwise every loop keeps its straight-edged vertices.
                var loops = ring.Loops.Select((l, i) => LoopOf(l, round != null ? (i == 0 ? ring.ROut : ring.RIn) : double.NaN, round, k)).ToList();
                var h = ItemHatch(tr, db, field, ring.With, ring.Name, loops, rec.Id, null);
                if (h == null) continue;
                rec.RingHatches.Add(h.ObjectId.Handle.ToString());
                // At true size a ring's hatch follows all its edges, laid as soldiers when the
                // ring's lay says so.
                if (c.TrueSize)
                    Lay(tr, db, h, new LayPlacer.Choice
                    {
                        TrueSize = true, Dir = "follow", Start = "edge",
                        Follow = new FollowChoice { AllEdges = true, Soldier = ring.Lay == BorderLay.Soldier }
                    }, ucs, sign, k);
            }
            if (outer != null)
            {
                // The thin bits ShapeRings gives between the inner room and the cut outline are
                // hatched in the outer ring's item, tagged with BitsRole, and laid at angle 0
                // centred.
                var bits = ShapeRings.GivenBits(inner, sc.Outline.Cast<IList<LayPt>>());
                if (bits.Count > 0)
                {
                    var bh = ItemHatch(tr, db, field, outer.With, outer.Name,
                        bits.Select(b => LoopOf(b, double.NaN, null, k)).ToList(), rec.Id, BitsRole);
                    if (bh != null)
                    {
                        rec.RingHatches.Add(bh.ObjectId.Handle.ToString());
                        if (c.TrueSize)
                            Lay(tr, db, bh, new LayPlacer.Choice { TrueSize = true, Dir = "0", Start = "centred" }, ucs, sign, k);
                        words.Add(bits.Count.ToString() + (bits.Count == 1 ? " thin bit" : " thin bits") + " in "
                            + (string.IsNullOrEmpty(outer.Name) ? "the outer ring's unit" : outer.Name) + ", cut to the edge");
                    }
                }
            }
            if (plan.Middle.Count > 0)
            {
                // For a round shape, the middle's radius is the RIn of the last unrefused ring
                // with a positive RIn, or the shape's own radius when there is none; rings with
                // RIn 800 then 600 give 600. It is NaN otherwise, so the middle is drawn with
                // straight edges.
                double rIn = round == null ? double.NaN
                    : plan.Rings.Where(x => x.Refused == null && !double.IsNaN(x.RIn) && x.RIn > 0).Select(x => x.RIn)
                        .DefaultIfEmpty(round.R).Last();
                // A planted middle is drawn by ShapeKindsWriter.PlantOn, and its hatch, when one
                // is made, joins the ring hatches to be erased with the shape.
                if (sv.Middle == ShapeFill.Planting)
                {
                    Hatch planted;
                    words.Add("the middle " + ShapeKindsWriter.PlantOn(tr, db, field, sv, rec, plan.Middle, plan.MiddleMm2,
                        plan.Middle.Select(l => LoopOf(l, rIn, round, k)).ToList(), null, k, out planted));
                    if (planted != null) rec.RingHatches.Add(planted.ObjectId.Handle.ToString());
                }
                else if (sv.Middle == ShapeFill.AnotherTile && !string.IsNullOrEmpty(sv.With))
                {
                    var mh = ItemHatch(tr, db, field, sv.With, sv.WithName,
                        plan.Middle.Select(l => LoopOf(l, rIn, round, k)).ToList(), rec.Id, null);
                    if (mh != null)
                    {
                        rec.RingHatches.Add(mh.ObjectId.Handle.ToString());
                        // A tile middle is laid at true size by the same fill choice as a plain
                        // another-tile shape.
                        string laid = c.TrueSize ? Lay(tr, db, mh, LayRunWriter.ChoiceOf(LayingShapes.FillChoice(sv, fieldDir, k)), ucs, sign, k) : null;
                        words.Add("the middle " + (sv.WithName ?? "its tile") + " " + (plan.MiddleMm2 / 1e6).ToString("0.00", Inv) + " m²"
                            + (string.IsNullOrEmpty(laid) ? "" : " (" + laid + ")"));
                    }
                }
                else
                    words.Add(sv.Middle == ShapeFill.LeftEmpty ? "the middle left empty" : "the middle: no tile picked");
            }
            // Each ring, the bits and the middle become one line joined by " · ".
            return string.Join(" · ", words.ToArray());
        }

        /// <summary>
        /// A loop in drawing units with its bulges: a round ring's edge as a whole circle (two points, bulge 1) when a radius
        /// is given, else the mm loop's vertices with straight edges.
        /// </summary>
        internal static KeyValuePair<List<LayPt>, List<double>> LoopOf(List<LayPt> loopMm, double rMm, ShapeArc round, double k)
        {
            // A whole circle is used only for a round shape with a positive radius that is not
            // NaN. Centre (1000, 0) mm, radius 500 and k = 10 give (150, 0) and (50, 0) units,
            // each with bulge 1.
            if (round != null && !double.IsNaN(rMm) && rMm > 0)
            {
                var centre = round.C;
                return new KeyValuePair<List<LayPt>, List<double>>(
                    new List<LayPt> { (centre + new LayPt(rMm, 0)) * (1d / k), (centre - new LayPt(rMm, 0)) * (1d / k) },
                    new List<double> { 1, 1 });
            }
            // Otherwise the mm vertices are divided by k and every bulge is 0.
            return new KeyValuePair<List<LayPt>, List<double>>(LayShapes.ToUnits(loopMm, k), loopMm.Select(_ => 0d).ToList());
        }

        /// <summary>A hatch of an item over the given loops (the first the outer), beside the field, tagged to the shape.</summary>
        private static Hatch ItemHatch(Transaction tr, Database db, Hatch field, string withKey, string withName,
            IList<KeyValuePair<List<LayPt>, List<double>>> loops, string shapeId, string role = null)
        {
            string blockId, variantKey;
            SplitWith(withKey, out blockId, out variantKey);
            // Nothing is created when the key names no block or there are no loops.
            if (string.IsNullOrEmpty(blockId) || loops == null || loops.Count == 0) return null;
            var space = (BlockTableRecord)tr.GetObject(field.OwnerId, OpenMode.ForWrite);
            var h = new Hatch();
            h.SetDatabaseDefaults(db);
            space.AppendEntity(h);
            tr.AddNewlyCreatedDBObject(h, true);
            h.Normal = field.Normal;
            h.Elevation = field.Elevation;
            // A layer the hatch cannot take is ignored, and the hatch keeps its default.
            try { h.Layer = field.Layer; } catch { }
            using (LayHatch.OcsUcs(db, new[] { field.Normal.X, field.Normal.Y, field.Normal.Z }))
            {
                // When the item's look cannot be applied, the hatch falls back to a solid fill.
                if (HatchPlacer.ApplyAllocationLook(tr, db, h, blockId, variantKey, false) == null)
                {
                    try { h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID"); } catch { }
                }
                h.Associative = false;
                for (int i = 0; i < loops.Count; i++)
                {
                    var pts = loops[i].Key;
                    var bulges = loops[i].Value;
                    // Loops with fewer than two points are skipped.
                    if (pts == null || pts.Count < 2) continue;
                    var vs = new Point2dCollection();
                    var bs = new DoubleCollection();
                    for (int q = 0; q < pts.Count; q++)
                    {
                        vs.Add(new Point2d(pts[q].X, pts[q].Y));
                        bs.Add(bulges != null && q < bulges.Count ? bulges[q] : 0);
                    }
                    // Each loop is closed by repeating its first point, so the last real vertex's
                    // bulge shapes the closing edge. Two points with bulges 1, 1 make two half
                    // circles, then a zero-length closing segment.
                    vs.Add(new Point2d(pts[0].X, pts[0].Y));
                    bs.Add(0);
                    // The first loop is the external boundary, and the rest are ordinary loops
                    // inside it.
                    h.AppendLoop(i == 0 ? HatchLoopTypes.External : HatchLoopTypes.Default, vs, bs);
                }
                try { h.EvaluateHatch(true); }
                catch (Exception ex) { Core.Fault.Note("ShapeWriter — a ring's hatch did not evaluate", ex); }
            }
            HatchPlacer.EnsureRegApp(db, tr);
            string part1, part2, part3, part4;
            CountEngine.SplitVariantKey(variantKey, out part1, out part2, out part3, out part4);
            string variantId = null;
            try { variantId = Db.VariantIdFor(blockId, variantKey); } catch { }
            // The item's identity XData is set first and the shape tag after it, under its own
            // application name.
            h.XData = HatchPlacer.IdentityXData(blockId, withName ?? "", part1, part2, part3, part4, 0, null, variantId, null);
            Tag(tr, db, h, shapeId, role);
            return h;
        }

        /// <summary>A hatch laid at true size by the given choice; the words the laying returns, or null.</summary>
        private static string Lay(Transaction tr, Database db, Hatch h, LayPlacer.Choice choice, double ucs, double sign, double k)
        {
            try
            {
                var target = LayPlacer.Resolve(tr, db, new List<ObjectId> { h.ObjectId }, k, null).FirstOrDefault();
                // A hatch that does not resolve to a target with a spec is not laid, and the
                // result is null.
                if (target == null || target.Facts == null || target.Facts.Spec == null) return null;
                return LayPlacer.Act(tr, db, target, choice, k, ucs, sign, null, null, false, null);
            }
            catch (Exception ex)
            {
                Core.Fault.Note("ShapeWriter — a ring's hatch was not laid at true size (it stands as a hatch)", ex);
                return null;
            }
        }

        /// <summary>
        /// His picked line made the shape's line: a circle that still is the shape stays, one that is not becomes a polyline
        /// on its layer (the circle kept in numbers to give back), a polyline takes the hole's vertices. Null when it could not.
        /// </summary>
        private static ObjectId UsePicked(Transaction tr, Database db, ObjectId id, Hatch field, BulgeLoop bl, List<LayPt> v,
            double k, out string words, out double[] circle)
        {
            // The default words hold while the picked line is used as it is.
            words = "your line is its line";
            circle = null;
            try
            {
                var picked = tr.GetObject(id, OpenMode.ForWrite);
                var ci = picked as Circle;
                if (ci != null)
                {
                    var c = ci.Center.TransformBy(Matrix3d.WorldToPlane(field.Normal));
                    // A circle still matching the new hole within 0.5 mm stays the shape's line
                    // unchanged; the centre and radius are scaled by k to compare in mm.
                    if (LayShapes.IsWholeCircle(bl, new ShapeArc(new LayPt(c.X * k, c.Y * k), ci.Radius * k), 0.5)) return id;
                    var pl = Line(tr, db, field, v, bl.B);
                    pl.SetPropertiesFrom(ci);
                    pl.Thickness = ci.Thickness;
                    // The seven numbers are centre x, y, z, radius and normal x, y, z, the layout
                    // GiveBack expects.
                    circle = new[] { ci.Center.X, ci.Center.Y, ci.Center.Z, ci.Radius, ci.Normal.X, ci.Normal.Y, ci.Normal.Z };
                    ci.Erase();
                    words = "your circle is a polyline now (the field's edge or its thin bits changed its outline), on its layer";
                    return pl.ObjectId;
                }
                var own = picked as Polyline;
                if (own != null)
                {
                    // The user's polyline takes the hole's vertices one by one: existing vertices
                    // are moved, missing ones added, and surplus ones removed from the end.
                    for (int i = 0; i < v.Count; i++)
                    {
                        var p = new Point2d(v[i].X, v[i].Y);
                        double bulge = i < bl.B.Count ? bl.B[i] : 0;
                        if (i < own.NumberOfVertices) { own.SetPointAt(i, p); own.SetBulgeAt(i, bulge); }
                        else own.AddVertexAt(i, p, bulge, 0, 0);
                    }
                    while (own.NumberOfVertices > v.Count) own.RemoveVertexAt(own.NumberOfVertices - 1);
                    own.Closed = true;
                    own.Elevation = field.Elevation;
                    return id;
                }
            }
            catch (Exception ex)
            {
                // Any other kind of entity, or a failure, returns Null with no words, and CutShape
                // then draws a polyline of its own.
                Core.Fault.Note("ShapeWriter — his picked line could not become the shape's line: the suite draws one", ex);
            }
            words = null;
            return ObjectId.Null;
        }

        /// <summary>His picked line given back: the circle it was, drawn again in its place, or the line simply untagged.</summary>
        private static void GiveBack(Transaction tr, Database db, string handle, double[] circle)
        {
            // Without seven saved numbers, the line is only untagged.
            if (circle == null || circle.Length != 7) { Untag(tr, db, handle); return; }
            var id = IdOf(db, handle);
            if (id.IsNull) return;
            try
            {
                var line = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                var space = (BlockTableRecord)tr.GetObject(line.OwnerId, OpenMode.ForWrite);
                // The circle is rebuilt from the saved centre, normal and radius, takes the line's
                // properties and, from a polyline, its thickness; the line is erased only after
                // the circle is added.
                var ci = new Circle(new Point3d(circle[0], circle[1], circle[2]), new Vector3d(circle[4], circle[5], circle[6]), circle[3]);
                ci.SetDatabaseDefaults(db);
                ci.SetPropertiesFrom(line);
                var pl = line as Polyline;
                if (pl != null) ci.Thickness = pl.Thickness;
                space.AppendEntity(ci);
                tr.AddNewlyCreatedDBObject(ci, true);
                line.Erase();
            }
            catch (Exception ex)
            {
                Core.Fault.Note("ShapeWriter — his circle was not given back: his line stays, untagged", ex);
                Untag(tr, db, handle);
            }
        }

        /// <summary>A line's shape tag and record taken off.</summary>
        private static void Untag(Transaction tr, Database db, string handle)
        {
            var id = IdOf(db, handle);
            if (id.IsNull) return;
            try
            {
                var e = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                // A buffer holding only the application name removes that application's XData,
                // which takes the shape tag off.
                e.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, App));
                if (!e.ExtensionDictionary.IsNull)
                {
                    var ed = (DBDictionary)tr.GetObject(e.ExtensionDictionary, OpenMode.ForWrite);
                    // The record entry is removed from the dictionary and its xrecord erased.
                    if (ed.Contains(DictKey))
                    {
                        var xr = tr.GetObject(ed.GetAt(DictKey), OpenMode.ForWrite);
                        ed.Remove(DictKey);
                        xr.Erase();
                    }
                }
            }
            catch (Exception ex) { Core.Fault.Note("ShapeWriter — his line kept its shape's tag", ex); }
        }

        /// <summary>A closed polyline of the given vertices and bulges, in the field's space, plane and layer.</summary>
        private static Polyline Line(Transaction tr, Database db, Hatch field, IList<LayPt> units, IList<double> bulges)
        {
            var space = (BlockTableRecord)tr.GetObject(field.OwnerId, OpenMode.ForWrite);
            var pl = new Polyline();
            // Each vertex takes its bulge when one is given, else 0, and the polyline lies in the
            // field's plane at the field's elevation.
            for (int i = 0; i < units.Count; i++)
                pl.AddVertexAt(i, new Point2d(units[i].X, units[i].Y), bulges != null && i < bulges.Count ? bulges[i] : 0, 0, 0);
            pl.Closed = true;
            pl.SetDatabaseDefaults(db);
            pl.Normal = field.Normal;
            pl.Elevation = field.Elevation;
            try { pl.Layer = field.Layer; } catch { }
            space.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            return pl;
        }

        /// <summary>The shape's own item hatch, associative to its lines.</summary>
        private static Hatch FillHatch(Transaction tr, Database db, Hatch field, LayShapeValues sv, IList<ObjectId> lines)
        {
            string blockId, variantKey;
            SplitWith(sv.With, out blockId, out variantKey);
            // Without a block in the item key no hatch is made.
            if (string.IsNullOrEmpty(blockId)) return null;
            var space = (BlockTableRecord)tr.GetObject(field.OwnerId, OpenMode.ForWrite);
            var h = new Hatch();
            h.SetDatabaseDefaults(db);
            space.AppendEntity(h);
            tr.AddNewlyCreatedDBObject(h, true);
            h.Normal = field.Normal;
            h.Elevation = field.Elevation;
            try { h.Layer = field.Layer; } catch { }
            using (LayHatch.OcsUcs(db, new[] { field.Normal.X, field.Normal.Y, field.Normal.Z }))
            {
                if (HatchPlacer.ApplyAllocationLook(tr, db, h, blockId, variantKey, false) == null)
                {
                    try { h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID"); } catch { }
                }
                // Each line becomes its own outermost loop and is opened for write, so the
                // associative hatch can attach itself to it.
                h.Associative = true;
                foreach (var line in lines)
                {
                    tr.GetObject(line, OpenMode.ForWrite);
                    h.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection(new[] { line }));
                }
                try { h.EvaluateHatch(true); }
                catch (Exception ex) { Core.Fault.Note("ShapeWriter — a shape's hatch did not evaluate", ex); }
            }
            HatchPlacer.EnsureRegApp(db, tr);
            string part1, part2, part3, part4;
            CountEngine.SplitVariantKey(variantKey, out part1, out part2, out part3, out part4);
            string variantId = null;
            try { variantId = Db.VariantIdFor(blockId, variantKey); } catch { }
            // Unlike ItemHatch, this hatch is not tagged here; CutShape tags it after it is made.
            h.XData = HatchPlacer.IdentityXData(blockId, sv.WithName ?? "", part1, part2, part3, part4, 0, null, variantId, null);
            return h;
        }

        /// <summary>An item key "block|variant" split in two; a key without a bar is a block with an empty variant.</summary>
        public static void SplitWith(string with, out string blockId, out string variantKey)
        {
            // "B12|V3" gives "B12" and "V3", "B12" gives "B12" and "", and a null or empty key
            // leaves both null.
            blockId = variantKey = null;
            if (string.IsNullOrEmpty(with)) return;
            int bar = with.IndexOf('|');
            if (bar < 0) { blockId = with; variantKey = ""; return; }
            blockId = with.Substring(0, bar);
            variantKey = with.Substring(bar + 1);
        }

        /// <summary>A hatch's loops set anew — tied to their lines where every line is there, else from their vertices.</summary>
        internal static void Apply(Transaction tr, Database db, Hatch h, IList<RawLoop> loops)
        {
            if (!h.IsWriteEnabled) h.UpgradeOpen();
            // Each loop's tied handles are resolved, and a handle that is no longer alive becomes
            // Null.
            var tied = loops.Select(l => l.Handles.Select(x => IdOf(db, x)).ToList()).ToList();
            // The hatch is made associative when at least one loop has all its lines alive.
            bool tie = tied.Any(t => t.Count > 0 && t.All(x => !x.IsNull));
            try { Rebuild(tr, h, loops, tied, tie); }
            catch (Exception ex)
            {
                Core.Fault.Note("ShapeWriter — the field would not take a tie beside an untied loop: rebuilt from its vertices", ex);
                // A failed tied rebuild is retried untied, from the loops' vertices.
                Rebuild(tr, h, loops, tied, false);
            }
        }

        private static void Rebuild(Transaction tr, Hatch h, IList<RawLoop> loops, List<List<ObjectId>> tied, bool tie)
        {
            // Old associations are dropped and every loop is removed before any loop is appended.
            try { if (h.Associative) h.RemoveAssociatedObjectIds(); }
            catch (Exception ex) { Core.Fault.Note("ShapeWriter — the field kept its tie while its loops were set", ex); }
            h.Associative = false;
            while (h.NumberOfLoops > 0) h.RemoveLoopAt(0);
            if (tie) h.Associative = true;
            for (int i = 0; i < loops.Count; i++)
            {
                var loop = loops[i];
                // A loop whose lines are all alive is appended by their ids; any other loop is
                // rebuilt from its vertices and closed by repeating its first point.
                if (tie && tied[i].Count > 0 && tied[i].All(x => !x.IsNull))
                {
                    foreach (var id in tied[i]) tr.GetObject(id, OpenMode.ForWrite);
                    h.AppendLoop((HatchLoopTypes)loop.Type, new ObjectIdCollection(tied[i].ToArray()));
                    continue;
                }
                var vs = new Point2dCollection();
                var bs = new DoubleCollection();
                for (int j = 0; j < loop.Count; j++)
                {
                    vs.Add(new Point2d(loop.X[j], loop.Y[j]));
                    bs.Add(j < loop.Bulge.Count ? loop.Bulge[j] : 0);
                }
                vs.Add(new Point2d(loop.X[0], loop.Y[0]));
                bs.Add(0);
                h.AppendLoop((HatchLoopTypes)loop.Type, vs, bs);
            }
            h.EvaluateHatch(true);
        }

        /// <summary>A laid field's record taught its new outline.</summary>
        internal static void ReStamp(Transaction tr, Database db, Hatch h, double mmPerU)
        {
            try
            {
                LayRecord rec;
                // Only laid fields carry a record to update.
                if (!LayHatch.IsLaid(h, out rec) || rec == null) return;
                var loops = LayHatch.Loops(h, mmPerU, null);
                // A field with no loops gets an empty fingerprint.
                rec.Fp = loops == null || loops.Count == 0 ? "" : LayHatch.OutlineFp(loops);
                LayHatch.Write(tr, db, h, rec);
            }
            catch (Exception ex) { Core.Fault.Note("ShapeWriter — a laid field's record did not learn its new outline", ex); }
        }

        /// <summary>Where a laid hatch stands: its origin in mm and its drawn angle in degrees.</summary>
        private static LayPlace? HatchPlace(Transaction tr, Database db, LayPlacer.Target t, double mmPerU)
        {
            try
            {
                var h = tr.GetObject(t.Id, OpenMode.ForRead) as Hatch;
                if (h == null) return null;
                // The origin is scaled to mm and the drawn angle turned from radians to degrees:
                // 0.5236 rad reads 30°.
                return new LayPlace(new LayPt(h.Origin.X * mmPerU, h.Origin.Y * mmPerU), LayHatch.DrawnAngle(h) * 180 / Math.PI);
            }
            catch { return null; }
        }

        /// <summary>The field's twin hatch, open for write, or null.</summary>
        private static Hatch Sibling(Transaction tr, Database db, Hatch h)
        {
            try
            {
                string blockId;
                int kind;
                // Only hatches whose identity reads with kind 0 have a twin here.
                if (!HatchPlacer.ReadHatchIdentity(h, out blockId, out kind) || kind != 0) return null;
                var sib = LayPlacer.Sibling(tr, db, h, blockId, 1);
                // The twin is opened for write, because Apply rebuilds its loops.
                if (sib != null && !sib.IsWriteEnabled) sib.UpgradeOpen();
                return sib;
            }
            catch { return null; }
        }

        /// <summary>Whether a point (mm) lies in an area: inside an odd number of its loops, or inside its outer loop.</summary>
        private static bool InArea(LayPlacer.Target a, LayPt mm)
        {
            int n = 0;
            // A point inside an odd number of loops is inside the outer loop and not in any hole.
            foreach (var l in a.Loops) if (l != null && l.Count >= 3 && LayMath.Inside(l, mm)) n++;
            // The second test also accepts points inside a hole, such as the centre of a shape
            // already cut as a hole in this area.
            return (n & 1) == 1 || (a.Loops.Count > 0 && LayMath.Inside(LayPlacer.Outer(a.Loops), mm));
        }

        private static LayPt Centre(IList<LayPt> l)
        {
            // An empty outline centres at the origin, and one or two points give the first point.
            if (l == null || l.Count == 0) return new LayPt(0, 0);
            return l.Count < 3 ? l[0] : LayMath.Centroid(l);
        }

        /// <summary>The live object a hex handle names, or Null.</summary>
        internal static ObjectId IdOf(Database db, string handle)
        {
            try
            {
                long value;
                // Handles are hex: "1A3" parses to 419. A handle that does not parse gives Null.
                if (!long.TryParse(handle, NumberStyles.HexNumber, Inv, out value)) return ObjectId.Null;
                ObjectId id;
                // Unknown and erased objects both give Null.
                return db.TryGetObjectId(new Handle(value), out id) && !id.IsErased ? id : ObjectId.Null;
            }
            catch { return ObjectId.Null; }
        }

        internal static void Erase(Transaction tr, Database db, string handle)
        {
            var id = IdOf(db, handle);
            if (id.IsNull) return;
            try
            {
                // The object is opened even if erased and erased only when it is not already.
                var o = tr.GetObject(id, OpenMode.ForWrite, false, true);
                if (!o.IsErased) o.Erase();
            }
            catch (Exception ex) { Core.Fault.Note("ShapeWriter — a shape's object was not erased", ex); }
        }

        /// <summary>Whether an object carries the shape tag.</summary>
        public static bool IsShape(DBObject o)
        {
            try
            {
                // Any XData under App, whatever it holds, counts as the tag.
                using (var rb = o == null ? null : o.GetXDataForApplication(App))
                    return rb != null;
            }
            catch { return false; }
        }

        /// <summary>The role a shape's object is tagged with, or null.</summary>
        public static string Role(DBObject o)
        {
            try
            {
                using (var rb = o == null ? null : o.GetXDataForApplication(App))
                {
                    if (rb == null) return null;
                    int n = 0;
                    foreach (TypedValue tv in rb)
                        if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString && n++ == 1) return tv.Value as string;
                }
            }
            catch { }
            return null;
        }

        /// <summary>An entity tagged with its shape's id, and its role when it has one.</summary>
        internal static void Tag(Transaction tr, Database db, Entity e, string id, string role = null)
        {
            var apps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // The application name is added to the RegAppTable once, before any XData uses it.
            if (!apps.Has(App))
            {
                apps.UpgradeOpen();
                var app = new RegAppTableRecord { Name = App };
                apps.Add(app);
                tr.AddNewlyCreatedDBObject(app, true);
            }
            if (!e.IsWriteEnabled) e.UpgradeOpen();
            // The tag holds the application name, then the id, with empty standing in for null,
            // and the role only when one is given.
            e.XData = string.IsNullOrEmpty(role)
                ? new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, App),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, id ?? ""))
                : new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, App),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, id ?? ""),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, role));
        }

        /// <summary>A shape's record written to an entity's LS_SHAPE dictionary entry, in text chunks.</summary>
        internal static void WriteRecord(Transaction tr, Entity e, ShapeRecord r)
        {
            if (!e.IsWriteEnabled) e.UpgradeOpen();
            if (e.ExtensionDictionary.IsNull) e.CreateExtensionDictionary();
            var ed = (DBDictionary)tr.GetObject(e.ExtensionDictionary, OpenMode.ForWrite);
            Xrecord xr;
            // An existing record entry is overwritten; otherwise a new dictionary and xrecord are
            // created.
            if (ed.Contains(DictKey))
                xr = (Xrecord)tr.GetObject(ed.GetAt(DictKey), OpenMode.ForWrite);
            else
            {
                xr = new Xrecord();
                ed.SetAt(DictKey, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
            // The record text is cut into chunks of 1000 characters, which RecordOf joins again in
            // order.
            xr.Data = new ResultBuffer(BorderRecord.Chunks(r.ToText(), 1000)
                .Select(ch => new TypedValue((int)DxfCode.Text, ch)).ToArray());
        }

        /// <summary>
        /// The invariant culture keeps hex parsing and the m² figures independent of the user's
        /// locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
