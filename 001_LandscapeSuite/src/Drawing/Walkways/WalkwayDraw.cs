using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Walkways;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Access;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.Drawing.Walkways
{
    /// <summary>
    /// Draws walkways: the measured line, the paving, the edgings, the crossings, the
    /// kerb cuts, the tactile bands and the level marks. Every entity carries the
    /// walkway's identity, and a walkway's drawing is made one block.
    /// </summary>
    public static partial class WalkwayDraw
    {
        /// <summary>
        /// Each layer name is read through ToolLayers.Of on every access, so the Layers table below
        /// is rebuilt on each read and is never cached.
        /// </summary>
        public static string Line { get { return ToolLayers.Of(ToolLayers.WalkLines); } }
        public static string Pave { get { return ToolLayers.Of(ToolLayers.WalkPaving); } }
        public static string Edge { get { return ToolLayers.Of(ToolLayers.WalkEdges); } }
        public static string Cross { get { return ToolLayers.Of(ToolLayers.WalkCrossings); } }
        public static string Tactile { get { return ToolLayers.Of(ToolLayers.Tactile); } }
        public static string Level { get { return ToolLayers.Of(ToolLayers.WalkLevels); } }
        /// <summary>
        /// Each row is { name, ACI colour as short, plottable }. EnsureLayers unboxes these
        /// positions with casts, so a row in another order or with an int colour throws there.
        /// </summary>
        public static object[][] Layers
        {
            get
            {
                return new[]
                {
                    new object[] { Line, (short)2, false }, new object[] { Pave, (short)8, true }, new object[] { Edge, (short)9, true },
                    new object[] { Cross, (short)7, true }, new object[] { Tactile, (short)50, true },
                    new object[] { KerbCutLayer, (short)3, true },
                    new object[] { Level, (short)7, true },
                };
            }
        }
        /// <summary>Where a Cut through's surface goes — its own layer, never a tactile layer.</summary>
        private static string KerbCutLayer { get { return KerbCutPlacer.Layer; } }

        /// <summary>
        /// Creates any missing walkway layer, and unlocks any existing one so that entities can be
        /// appended to it. The colour and plot flag of an existing layer are left as they are.
        /// </summary>
        public static void EnsureLayers(Database db, Transaction tr)
        {
            LayerTable t = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (object[] L in Layers)
            {
                string name = (string)L[0];
                // An existing layer is only unlocked.
                if (t.Has(name))
                {
                    // A layer that fails to unlock is noted and passed over, so the remaining
                    // layers are still ensured.
                    try
                    {
                        LayerTableRecord r = (LayerTableRecord)tr.GetObject(t[name], OpenMode.ForRead);
                        if (r.IsLocked) { r.UpgradeOpen(); r.IsLocked = false; }
                    }
                    catch (System.Exception ex) { Fault.Note("WalkwayDraw.EnsureLayers — " + name + " could not be unlocked", ex); }
                    continue;
                }
                // The table is opened for write only when a layer must be added, and only once,
                // since a second UpgradeOpen is not attempted on an already write-enabled table.
                if (!t.IsWriteEnabled) t.UpgradeOpen();
                LayerTableRecord r2 = new LayerTableRecord
                {
                    Name = name,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, (short)L[1]),
                    IsPlottable = (bool)L[2],
                };
                t.Add(r2);
                tr.AddNewlyCreatedDBObject(r2, true);
            }
        }

        /// <summary>What a car park places on its island edges — read from its OWN saved
        /// types and mapping only, never from a walkway store.</summary>
        public static Func<CarParkPiece, WalkwayIsland> IslandReader(IList<CarParkType> types, Dictionary<string, string> applied, string islandKind)
        {
            // The piece's own mapping is used first. When the piece has no id or no mapping, the
            // key stays null and Resolve falls back on the role and the island kind.
            return pc =>
            {
                string key = null;
                if (applied != null && !string.IsNullOrEmpty(pc.Id)) applied.TryGetValue(pc.Id, out key);
                CarParkType t = CarParkTypes.Resolve(types, key, pc.Role, islandKind);
                if (t == null) return null;
                // An island has a kerb unless its type says "None" (in any case) or its fill is
                // "Painted". A kerb with no set height counts as 150 mm; no kerb gives 0.
                bool kerb = !string.Equals(t.Kerb, "None", StringComparison.OrdinalIgnoreCase) && t.Fill != "Painted";
                return new WalkwayIsland
                {
                    Fill = string.IsNullOrEmpty(t.Fill) ? "Planting" : t.Fill,
                    KerbMm = kerb ? (t.KerbMm > 0 ? t.KerbMm : 150.0) : 0,
                };
            };
        }


        /// <summary>
        /// What is already there: the site, the door, every OTHER walkway's outline (so a
        /// path does not cut through another that was drawn first), and what each car park
        /// places on its islands.
        /// </summary>
        public static WalkwayGround Ground(CarParkLayout L, IList<LayPt> site, LayPt? door,
            IList<Walkway> all, IList<WalkwayType> types, CarParkProfile p,
            Func<CarParkPiece, WalkwayIsland> islands, Walkway except)
        {
            List<List<LayPt>> keep = new List<List<LayPt>>();
            // The walkway being drawn is skipped both by reference and by Id, so a copy of it in
            // the list is not taken as ground that it collides with itself.
            foreach (Walkway o in all ?? new List<Walkway>())
                if (o != null && !ReferenceEquals(o, except) && (except == null || o.Id != except.Id))
                    foreach (var p2 in o.Laid(types, p).Outline()) keep.Add(p2);
            return WalkwayGround.Of(L, site, door, keep, islands);
        }

        /// <summary>Draws them. Appends to `notes` anything left unplaced. Returns their
        /// handles (the car park's thumbnail asks which handles its drawing owns).</summary>
        public static List<string> DrawAll(Database db, Transaction tr, BlockTableRecord owner,
            string carParkId, string job, CarParkLayout L, IList<LayPt> site, LayPt? door,
            IList<Walkway> walkways, CarParkProfile p, double mmPerU, double z,
            Func<CarParkPiece, WalkwayIsland> islands, List<string> notes)
        {
            List<string> handles = new List<string>();
            // Nothing is drawn when there are no walkways, and layers and the app are not even
            // ensured.
            if (walkways == null || walkways.Count == 0) return handles;
            EnsureLayers(db, tr);
            WalkwayIdentity.EnsureApp(db, tr);
            List<WalkwayType> types = WalkwayTypes.Known;
            string unit = ThumbnailService.UnitShortOf(db) ?? "mm";
            // Lengths are written in the drawing's short unit, with "mm" used when none can be
            // read.
            Func<double, string> Mm = v => CarParkPlacer.Len(v, mmPerU, unit, true);

            // A true-size pick is read once per surface into its fitted unit; a pick that
            // cannot be laid at true size stays its hatch.
            Dictionary<string, TrueUnit> heads = new Dictionary<string, TrueUnit>(StringComparer.Ordinal);

            foreach (Walkway w in walkways)
            {
                if (w == null) continue;
                WalkwayType t = w.TypeIn(types);
                double width = w.Width(types, p);
                // The ground is rebuilt for each walkway from all the others, so every path sees
                // every other path's outline, not only the ones drawn before it.
                WalkwayGround ground = Ground(L, site, door, walkways, types, p, islands, w);
                TrueUnit tu = null;
                // One surface key is read once and shared by every walkway that uses it. A failed
                // read is stored as null too, so it is not retried and its note is not added
                // twice.
                if (t.TrueSize && !string.IsNullOrEmpty(t.Surface) && !heads.TryGetValue(t.Surface, out tu))
                    heads[t.Surface] = tu = TrueUnit.Of(t.Surface, notes, t.Name);
                // The surface result is only usable when tu is not null, because a null unit is
                // passed when the surface is laid by hatch.
                WalkwayPlanResult plan = WalkwayPlan.Make(w, t, width, p, ground,
                    WalkwayCrossings.Planner, Mm, 100.0, tu != null ? tu.Unit : null);
                // The plan's facts, kept on the walkway.
                w.Facts = WalkwayFacts.Of(plan);
                // If one walkway fails, this is noted and the rest are still drawn. Handles
                // already appended for the failed walkway are not returned.
                try { handles.AddRange(DrawOne(db, tr, owner, carParkId, job, w, t, width, plan, p, mmPerU, z, notes, tu)); }
                catch (System.Exception ex) { Fault.Note("WalkwayDraw — " + w.Name + " was not drawn whole", ex); if (notes != null) notes.Add(w.Name + " was not drawn whole: " + ex.Message); }
                if (notes != null && plan.Surface.Count > 0) notes.Add(w.Name + ": " + plan.SurfaceWords() + ".");
            }
            return handles;
        }

        private static List<string> DrawOne(Database db, Transaction tr, BlockTableRecord owner,
            string cp, string job, Walkway w, WalkwayType t, double W, WalkwayPlanResult plan,
            CarParkProfile p, double mmPerU, double z, List<string> notes, TrueUnit tu = null)
        {
            List<string> handles = new List<string>();
            // Plan coordinates are in mm. With k = 1/mmPerU, 1000 mm at 1 mm per unit is 1000
            // units, and at 1000 mm per unit it is 1 unit.
            double k = 1.0 / mmPerU;
            // Appends the entity, registers it with the transaction, and then tags it. The entity
            // is kept even when the tag cannot be written, and its handle is still returned.
            Func<Entity, string, string> put = (e, role) =>
            {
                ObjectId id = owner.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                var rb = WalkwayIdentity.XData(w.Id, role, cp, job);
                try { e.XData = rb; }
                catch (System.Exception ex) { Fault.Note("WalkwayDraw — an identity", ex); }
                return id.Handle.ToString();
            };

            // THE MEASURED LINE — vertices and bulges, one path.
            Polyline line = Pl(w.Path.Pts, w.Path.Bulges, w.Path.Closed, k, z);
            line.Layer = Line; line.ColorIndex = 256;
            // The line's handle is saved on the walkway, so that OneBlock can leave it out of the
            // block.
            w.LineHandle = put(line, "line");
            handles.Add(w.LineHandle);

            // The laid line — nothing more is drawn without it.
            WalkwayLine exclude = plan.Line;
            // Without a laid line only the measured line is drawn. It is returned as loose
            // handles, without a block.
            if (exclude == null) return handles;

            BorderItem surface = Item(t.Surface), tactile = Item(t.Tactile);
            bool padWarned = false;
            int level = 0;

            // THE RAISED RUNS — an outline each, and the paving over it.
            foreach (double[] seg in Raised(plan))
            {
                WalkwayLine run = exclude.Sub(seg[0], seg[1]);
                // plan.Surface is indexed by the order of the raised spans. The index goes up for
                // every span, even one that uses no surface, so the two lists stay aligned.
                WalkwaySurfaceResult land = tu != null && level < plan.Surface.Count ? plan.Surface[level] : null;
                level++;
                List<LayPt> outline; List<double> bulges;
                // The outline is offset by half the width on each side, so a 2000 mm path spans
                // 1000 mm each side of its centre line.
                run.Outline(W / 2, out outline, out bulges);
                Polyline pl = Pl(outline, bulges, true, k, z);
                pl.Layer = Pave; pl.ColorIndex = 256;
                handles.Add(put(pl, "outline"));
                if (surface == null)
                {
                    // The missing-paving note is added once per walkway, not once per run.
                    if (!padWarned && notes != null) { notes.Add(w.Name + ": no paving picked on " + t.Name + " — its outline only, not counted (the Walkway window: Surface ▸ Change…)."); padWarned = true; }
                    continue;
                }
                // One hatch per LEG, not one per run: each straight leg gets its own bond
                // angle and its own true-size landing.
                int spI = 0;
                while (spI < run.Segs.Count)
                {
                    WalkwaySeg sp = run.Segs[spI];
                    WalkwayLine one = new WalkwayLine { Segs = { sp } };
                    List<LayPt> clo; List<double> blg;
                    one.Outline(W / 2, out clo, out blg);
                    LayPt ta = sp.TangentAt(0.5);
                    // The plan's segment indexes refer to the legs within this run, so spI is
                    // matched against su.Index.
                    WalkwaySurfaceSeg su = land != null ? land.Segs.FirstOrDefault(x => x.Index == spI) : null;
                    Hatch h = null;
                    // A leg whose units are counted to it lays its joints where the plan did.
                    if (su != null && (su.Way == "whole" || su.Way == "tapered" || su.Way == "mixed") && su.Joints.Count > 0)
                        h = JointsHatch(db, tr, owner, clo, blg, su.Joints, mmPerU, z);
                    if (h == null)
                    {
                        h = CarParkDraw.ItemHatch(db, tr, owner, new List<List<LayPt>> { clo },
                            surface, Pave, mmPerU, z, Math.Atan2(ta.Y, ta.X), null, 1, 0, new List<List<double>> { blg });
                        // True-size laying is applied only to the plain hatch. A joints hatch
                        // already carries its units.
                        if (h != null && su != null) LayTiles(db, tr, h, tu, su, mmPerU, notes, w.Name);
                    }
                    // A leg that cannot be hatched is skipped but not noted. Its outline is
                    // already drawn above.
                    if (h == null) { spI++; continue; }
                    CarParkDraw.Ident(tr, db, h, surface);
                    // A run the plan lays unit by unit is stamped `surface-units`; a hatch run stays `surface`.
                    try { h.XData = WalkwayIdentity.XData(w.Id, su != null ? "surface-units" : "surface", cp, job); } catch { }
                    handles.Add(h.Handle.ToString());
                    spI++;
                }
            }

            // THE PASSING STRIPS — paving again, NO edging, no crossing, no tactile.
            foreach (CarParkWalkPath strip in w.PassingStrips(p))
            {
                WalkwayLine pipeIne = WalkwayLine.Of(strip);
                List<LayPt> outline; List<double> bulges;
                pipeIne.Outline(strip.Width / 2, out outline, out bulges);
                Polyline pl = Pl(outline, bulges, true, k, z);
                pl.Layer = Pave; pl.ColorIndex = 256;
                handles.Add(put(pl, "passing"));
                if (surface != null)
                {
                    LayPt ta = pipeIne.TangentAt(0);
                    Hatch h = CarParkDraw.ItemHatch(db, tr, owner, new List<List<LayPt>> { outline },
                        surface, Pave, mmPerU, z, Math.Atan2(ta.Y, ta.X), null, 1, 0, new List<List<double>> { bulges });
                    if (h != null)
                    {
                        CarParkDraw.Ident(tr, db, h, surface);
                        try { h.XData = WalkwayIdentity.XData(w.Id, "passing-surface", cp, job); } catch { }
                        handles.Add(h.Handle.ToString());
                    }
                }
            }

            // THE SURFACE A CUT KEEPS — paving again, NO edging, no crossing, no tactile —
            // the passing strips' contract.
            foreach (System.Collections.Generic.List<LandscapeSuite.Core.Lay.LayPt> pieces in plan.EndCuts)
            {
                if (pieces == null || pieces.Count < 3) continue;
                // A corner end has no arc, so every bulge is 0.
                List<double> nb = new List<double>(pieces.Select(_ => 0.0));
                Polyline pl = Pl(pieces, nb, true, k, z);
                pl.Layer = Pave; pl.ColorIndex = 256;
                handles.Add(put(pl, "cut-through"));
                if (surface != null)
                {
                    // The bond angle follows the tangent of the laid line at the point nearest the
                    // piece's centroid, so the cut's surface lines up with the path beside it.
                    LayPt ta = exclude.TangentAt(Walkway.Nearest(exclude, LandscapeSuite.Core.CarParks.CarParkGeom.Centroid(pieces)));
                    Hatch h = CarParkDraw.ItemHatch(db, tr, owner, new List<List<LayPt>> { pieces },
                        surface, Pave, mmPerU, z, Math.Atan2(ta.Y, ta.X), null, 1, 0, new List<List<double>> { nb });
                    if (h != null)
                    {
                        CarParkDraw.Ident(tr, db, h, surface);
                        try { h.XData = WalkwayIdentity.XData(w.Id, "cut-through-surface", cp, job); } catch { }
                        handles.Add(h.Handle.ToString());
                    }
                }
            }
            // THE EDGING RUNS — a polyline of the laid path offset to its side, planting or kerb.
            BorderItem plant = Item(t.EdgePlanting), kerb = Item(t.EdgeAisle);

            foreach (WalkwayEdge g in plan.Edges)
            {
                // Paving edges need no line of their own, because the neighbouring paving already
                // bounds them.
                if (g.Kind == "paving") continue;
                List<LayPt> side; List<double> blg;
                // Side is a signed multiplier, so the edge falls at ±W/2 from the laid line.
                exclude.Sub(g.S0, g.S1).Side(g.Side * W / 2, out side, out blg);
                // An offset with fewer than two points cannot form a polyline.
                if (side.Count < 2) continue;
                Polyline pl = Pl(side, blg, false, k, z);
                pl.Layer = Edge; pl.ColorIndex = 256;
                BorderItem it = g.Kind == "planting" ? plant : kerb;
                string h = put(pl, g.Kind == "planting" ? "edge-planting" : "edge-kerb");
                if (it != null) ItemIdent(tr, db, pl, it, w.Id, g.Kind == "planting" ? "edge-planting" : "edge-kerb", cp, job);
                handles.Add(h);
            }
            // THE CROSSINGS — on a regeneration the old set is erased first, so stranded
            // crossings do not keep counting.
            if (w.CrossingsStale)
            {
                WalkwayCrossingStub.EraseCrossings(db, tr, w.Crossings);
                w.Crossings = new List<string>();
                // The stub stands in when no crossing layer is registered.
                ICrossingLayer layer = WalkwayCrossings.Layer
                    ?? new WalkwayCrossingStub(WalkwayPlan.StartKind(w, t), w.Id, cp, job);
                // The path's centre points, sampled at a step of 5.
                List<LayPt> ext = w.Path.Centre(5.0);
                foreach (WalkwayCrossing cr in plan.Crossings)
                {
                    LayPt aisle = cr.Span.EdgeB - cr.Span.EdgeA; double aL = aisle.Length;
                    LayPt local = exclude.TangentAt((cr.S0 + cr.S1) / 2);
                    // Slope is the span length times the sine of the angle between the path and
                    // the aisle, that is, the length of the path's run across the aisle. Spans of
                    // 1 or less give 0 and avoid the division.
                    double slope = aL > 1 ? cr.Span.LengthMm * Math.Abs(local.Cross(aisle * (1 / aL))) : 0;
                    string why;
                    string h = layer.Lay(db, tr, cr.Span.EdgeA, cr.Span.EdgeB, ext, t.CrossingMm, out why,
                        slope, WalkwayPlan.StartKind(w, t));
                    if (!string.IsNullOrEmpty(h)) w.Crossings.Add(h);
                    else if (notes != null) notes.Add(w.Name + ": no crossing laid where it crosses the aisle — " + why + ".");
                    // A strip's crossing through an aisle island gets the island written onto it.
                    if (!string.IsNullOrEmpty(h) && w.IsStrip && WalkwayCrossings.Layer != null)
                    {
                        double across; double isl = WalkwayPlan.IslandAcrossAt(plan, cr, out across);
                        if (isl > 0)
                            try { CrossingPlacer.SetIsland(db, tr, h, isl, W, across, w.Name); }
                            catch (System.Exception ex) { Fault.Note("WalkwayDraw — the crossing's island was not written", ex); }
                    }
                }
                // The path is recorded as words, so that later changes to the path can be detected
                // against it.
                w.CrossingsFor = w.Path.ToWord();
            }

            // THE KERB CUTS — each cut's pieces on the cut layer, its ramp marks, its kerbs
            // on the edging layer, then its surface and tactile hatches.
            foreach (WalkwayCut cut in plan.Cuts)
            {
                LandscapeSuite.Core.Access.KerbCutResult ck = cut.Result;
                double h;
                foreach (LandscapeSuite.Core.Access.KerbCutPiece piece in ck.Pieces)
                {
                    Polyline rp = Pl(piece.Pts, piece.Bulges, true, k, z);
                    rp.Layer = KerbCutLayer; rp.ColorIndex = 256;
                    handles.Add(put(rp, "cut-" + KerbCutKinds.Code(cut.Kind) + "-" + piece.Role));
                }
                // The ramp marks, in their own annotation layer.
                try { handles.AddRange(CutMarks(db, tr, owner, ck, w.Id, cp, job, mmPerU, z, put)); }
                catch (System.Exception ex) { Fault.Note("WalkwayDraw — a cut's ramp mark was not drawn", ex); }
                foreach (LandscapeSuite.Core.Access.KerbCutKerb ker in ck.Kerbs)
                {
                    // Only the first vertex has a bulge, which is taken from the site's local
                    // points, so the kerb follows the arc. The closing bulge is 0.
                    Polyline rp = Pl(new List<LayPt> { ker.A, ker.B }, new List<double> { ck.Site.BulgeOf(ker.LocalA, ker.LocalB), 0 }, false, k, z);
                    rp.Layer = Edge; rp.ColorIndex = 256;
                    handles.Add(put(rp, "cut-" + ker.Role));
                }
                // The surface and tactile hatches of a cut are both angled along the site's
                // direction.
                h = Math.Atan2(ck.Site.Dir.Y, ck.Site.Dir.X);
                if (surface != null && ck.Surface.Count > 0)
                {
                    Hatch hh = CarParkDraw.ItemHatch(db, tr, owner, ck.Surface, surface, KerbCutLayer, mmPerU, z, h, null, 1, 0, ck.SurfaceBulges);
                    if (hh != null) { CarParkDraw.Ident(tr, db, hh, surface); try { hh.XData = WalkwayIdentity.XData(w.Id, "cut-surface", cp, job); } catch { } handles.Add(hh.Handle.ToString()); }
                }
                if (tactile != null && ck.Tactile.Count > 0)
                {
                    Hatch hh = CarParkDraw.ItemHatch(db, tr, owner, ck.Tactile, tactile, KerbCutLayer, mmPerU, z, h, null, 1, 0, ck.TactileBulges);
                    if (hh != null) { CarParkDraw.Ident(tr, db, hh, tactile); try { hh.XData = WalkwayIdentity.XData(w.Id, "cut-tactile", cp, job); } catch { } handles.Add(hh.Handle.ToString()); }
                }
            }

            // THE TACTILE BANDS — an outline each on the tactile layer, hatched along the
            // band's first edge when a tactile item is picked.
            foreach (System.Collections.Generic.List<LandscapeSuite.Core.Lay.LayPt> band in plan.Tactile)
            {
                Polyline pl = Pl(band, null, true, k, z);
                pl.Layer = Tactile; pl.ColorIndex = 256;
                handles.Add(put(pl, "tactile"));
                if (tactile == null) continue;
                // A band needs at least two points, since band[1] is read to get the hatch's axis.
                LayPt axis = band[1] - band[0];
                Hatch hh = CarParkDraw.ItemHatch(db, tr, owner, new List<List<LayPt>> { band },
                    tactile, Tactile, mmPerU, z, Math.Atan2(axis.Y, axis.X),
                    null, 1, 0, null);
                if (hh != null)
                {
                    CarParkDraw.Ident(tr, db, hh, tactile);
                    try { hh.XData = WalkwayIdentity.XData(w.Id, "tactile-fill", cp, job); } catch { }
                    handles.Add(hh.Handle.ToString());
                }
            }
            // THE LEVELS: slope marks, landings, risers and level texts.
            try { handles.AddRange(DrawLevels(db, tr, owner, w, plan, W, p, mmPerU, z, put)); }
            catch (System.Exception ex) { Fault.Note("WalkwayDraw — " + w.Name + "'s levels were not drawn", ex); if (notes != null) notes.Add(w.Name + ": its levels were not drawn — " + ex.Message); }
            // The skipped notes and the level notes are added after the levels are drawn, even
            // when the levels failed.
            if (notes != null) foreach (string note in plan.Skipped) notes.Add(w.Name + ": " + note + ".");
            if (notes != null) foreach (string say in plan.Levels.Say) notes.Add(w.Name + ": " + say + ".");
            // A walkway is one counted object, so its drawing is one block.
            return OneBlock(db, tr, owner, w, cp, job, handles);
        }


        /// <summary>Makes one walkway's entities ONE block. Falls back to the loose
        /// entities if the wrap cannot be made.</summary>
        private static List<string> OneBlock(Database db, Transaction tr, BlockTableRecord owner,
            Walkway w, string cp, string job, List<string> handles)
        {
            try
            {
                List<Entity> parts = new List<Entity>();
                List<string> skipped = new List<string>();
                foreach (string h in handles)
                {
                    Entity e = null;
                    try
                    {
                        // Stored handles are hexadecimal strings and are parsed back in base 16.
                        ObjectId id = db.GetObjectId(false, new Handle(Convert.ToInt64(h, 16)), 0);
                        if (!id.IsNull && !id.IsErased) e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    }
                    catch { e = null; }
                    if (e == null) continue;
                    // The measured line stays loose, and so does anything already counted on its own.
                    if (e.Handle.ToString() == w.LineHandle || ObjectBlock.Counted(e)) { skipped.Add(h); continue; }
                    parts.Add(e);
                }
                ObjectId? blockId = ObjectBlock.Wrap(tr, db, owner, parts, "Walk", w.Name, w.Id, Pave,
                    WalkwayIdentity.XData(w.Id, "block", cp, job));
                if (blockId.HasValue) skipped.Add(blockId.Value.Handle.ToString());
                else return handles;
                return skipped;
            }
            catch (System.Exception ex)
            {
                Fault.Note("WalkwayDraw — " + w.Name + " was not made one block (drawn as pieces)", ex);
                return handles;
            }
        }

        /// <summary>A cut's ramp marks — a polyline callout and its text per mark.</summary>
        private static List<string> CutMarks(Database db, Transaction tr, BlockTableRecord owner,
            LandscapeSuite.Core.Access.KerbCutResult res, string wid, string cp, string job,
            double mmPerU, double z, Func<Entity, string, string> put)
        {
            List<string> outH = new List<string>();
            if (res == null || res.Marks == null || res.Marks.Count == 0) return outH;
            LandscapeSuite.Drawing.Access.KerbCutPlacer.EnsureMarkLayer(db, tr);
            double factor = 1.0; try { factor = LandscapeSuite.Core.Ink.FactorOf(db); } catch { factor = 1.0; }
            if (!(factor > 0)) factor = 1.0;
            // The text height is 2.5 drawing units times the ink factor. The gap is 1.5 × factor
            // in units, turned into mm by mmPerU, because the mark's points are in mm.
            double textH = 2.5 * factor, gapMm = 1.5 * factor * mmPerU;
            double k = 1.0 / mmPerU;
            double ang0 = Math.Atan2(res.Site.Dir.Y, res.Site.Dir.X);
            // The text is turned 180° when the site's direction would read upside down in the
            // current UCS.
            bool upsideDown = UcsPlaceMath.ReadsUpsideDown(ang0, UcsPlace.RotationOfUcsX(UcsPlace.Ucs(db)));
            bool fontOk = false;
            // Alignment is only set when the text style's font resolves. Otherwise the text stays
            // left-aligned at its position.
            try { fontOk = FontGuard.Resolvable(db.Textstyle); }
            catch { fontOk = false; }
            foreach (LandscapeSuite.Core.Access.KerbCutMark mk in res.Marks)
            {
                Polyline pl = Pl(mk.Pts, null, false, k, z);
                pl.Layer = LandscapeSuite.Drawing.Access.KerbCutPlacer.MarkLayer; pl.ColorIndex = 256;
                outH.Add(put(pl, "cut-mark"));
                LayPt tlLocal = mk.TextLocal + mk.Away * gapMm;
                LayPt tw = res.Site.ToWorld(tlLocal.X, tlLocal.Y);
                Point3d pos = new Point3d(tw.X * k, tw.Y * k, z);
                DBText txt = new DBText();
                ((Entity)txt).SetDatabaseDefaults(db);
                txt.TextString = mk.Text; txt.Height = textH;
                txt.Rotation = upsideDown ? ang0 + Math.PI : ang0;
                txt.TextStyleId = db.Textstyle;
                ((Entity)txt).Layer = LandscapeSuite.Drawing.Access.KerbCutPlacer.MarkLayer;
                ((Entity)txt).ColorIndex = 256;
                txt.Position = pos;
                // Centred when the mark says so, else anchored on its side; always middle vertically.
                if (fontOk)
                {
                    // Align 0 centres the text. Other values anchor it on the side facing away,
                    // and that side flips with the turn.
                    txt.HorizontalMode = mk.Align == 0 ? TextHorizontalMode.TextCenter : (upsideDown ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft);
                    txt.VerticalMode = TextVerticalMode.TextVerticalMid;
                    txt.AlignmentPoint = pos;
                }
                outH.Add(put(txt, "cut-mark-text"));
                // AdjustAlignment is called only after the text is in the database, which is why
                // it comes after put.
                if (fontOk) try { txt.AdjustAlignment(db); } catch (System.Exception ex) { Fault.Note("WalkwayDraw — a cut mark's text alignment", ex); }
            }
            return outH;
        }

        /// <summary>A polyline of the points at scale k, on elevation z.</summary>
        private static Polyline Pl(IList<LayPt> pts, IList<double> bulges, bool closed, double k, double z)
        {
            Polyline pl = new Polyline();
            for (int i = 0; i < pts.Count; i++)
                pl.AddVertexAt(i, new Point2d(pts[i].X * k, pts[i].Y * k), bulges != null && i < bulges.Count ? bulges[i] : 0, 0, 0);
            pl.Closed = closed;
            pl.Elevation = z;
            return pl;
        }
    }
}
