/*
 * Places plant blocks and keeps their symbols and sizes in step. The fill routine turns each
 * picked closed outline into points and hands them, with a spacing, canopy radius and lattice, to
 * a session that previews the fill and takes edits from a panel. When the user confirms with a
 * click, one block reference is inserted at each point the session produced. A symbol swap redraws
 * the active drawing at once. For every other open drawing it queues the change in a shared table
 * keyed by document name; document and idle events then replay that queue when the drawing comes
 * in front, waiting for a quiet moment and retrying on a timer if it is busy. The resize routine
 * rescales chosen references to measure a given spread about their middle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Presentation;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    public static partial class BlockPlacer
    {
        /// <summary>Drop a block reference of <paramref name="def"/> at every lattice point inside a picked closed
        /// outline, so the filled area comes from the user's bed outline.</summary>
        public static int FillArea(LandscapeSuite.Data.BlockDef def, string insertLayer, string unitOverride, double spreadMeters,
            string displayName, double densityPerM2, string densityWhy)
        {
            // Every message names the card the user picked, not the stand-in geometry it is drawn with.
            string label = displayName ?? def.Name;
            // With no active drawing there is nothing to fill; the alert replaces any editor
            // message and zero is returned.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { Application.ShowAlertDialog("Open a drawing first."); return 0; }
            Editor ed = doc.Editor;
            // Counts references across every area filled in this call; it is the return value and
            // the figure in the closing summary.
            int placed = 0;
            try
            {
                try { Utils.SetFocusToDwgView(); } catch { }

                using (doc.LockDocument())
                {
                    // A null unit means the drawing's units could not be settled, so the fill
                    // stops before anything is drawn.
                    string drawingUnits = DrawingUnits(doc.Database, ed);
                    if (drawingUnits == null) return 0;

                    string sourceUnits = unitOverride ?? def.Units;
                    // Unitless or unknown source units keep a scale of 1, so the block comes in at
                    // its raw size.
                    double scale = 1.0;
                    if (sourceUnits != null && sourceUnits != "unitless")
                        scale = UnitScale.Factor(sourceUnits, drawingUnits);

                    // SPREAD — the symbol at block scale 1 is sized to measure this many metres across in the drawing.
                    if (spreadMeters > 0)
                    {
                        // The block's native unit is used when it is known, otherwise the drawing
                        // unit. If MetersPer gives 0.001 for millimetres, a 2 m spread multiplies
                        // the scale by 2000.
                        double mpu = (sourceUnits != null && sourceUnits != "unitless")
                            ? MetersPer(sourceUnits) : MetersPer(drawingUnits);
                        scale *= spreadMeters / mpu;
                    }

                    // Stops the fill when the layer check reports it should not go on.
                    if (!SayLayerState(ed, doc.Database, insertLayer)) return 0;

                    // Read before EnsureBlockDef runs, so SayDrawingsLook gets the symbol id from
                    // both before and after that call.
                    string symId = def.SymbolId;

                    ObjectId defId, lay;
                    bool ours;

                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // The definition and layer are committed in their own transaction before
                        // any reference is made, so later per-area transactions only read them.
                        defId = EnsureBlockDef(doc.Database, tr, def, null, out ours);
                        lay = LayerState.Ensure(doc.Database, tr, insertLayer, 0);
                        tr.Commit();
                    }

                    // A definition that could not be found or drawn is reported, and nothing is inserted.
                    if (defId.IsNull)
                    {
                        ed.WriteMessage("\n" + Brand.LinePrefix + " " + SourceMissingWords(def) + "\n");
                        return 0;
                    }

                    // With no override, sourceUnits was def.Units on entry. A difference here
                    // means EnsureBlockDef changed the definition's units, so the scale is
                    // recomputed from the new units.
                    if (unitOverride == null && !string.Equals(def.Units, sourceUnits, StringComparison.Ordinal))
                        scale = PlacementScale(def.Units, drawingUnits, spreadMeters);

                    SayDrawingsLook(ed, label, ours, symId, def.SymbolId);

                    // The canopy radius follows the mature spread, not the pick-box face; without a spread it is
                    // half the definition's own span at the placement scale.
                    double m = MetersPer(drawingUnits);

                    // Radius is in drawing units. Example: a 1.5 m spread in a metre drawing (m =
                    // 1) gives 0.75. With no spread it is half the definition's span at the
                    // placement scale.
                    double radius = spreadMeters > 0 ? spreadMeters / m / 2.0
                        : DefSpan(doc.Database, defId, null) * scale / 2.0;
                    // A zero or negative span would give a zero canopy; 0.5 drawing units keeps
                    // the session's canopy and bound tests meaningful.
                    if (radius <= 0) radius = 0.5;

                    // DENSITY MODE — with a density on the card the spacing is read from it, on the panel's lattice.
                    var lattice = LandscapeSuite.UI.SpacingToolWindow.LatticeSetting;
                    // The panel's settings are starting values only; the panel callbacks below
                    // overwrite these locals, so the next area starts from the last choice.
                    bool overhang = LandscapeSuite.UI.SpacingToolWindow.OverhangSetting;
                    bool touching = LandscapeSuite.UI.SpacingToolWindow.TouchSetting;
                    double spacing;
                    if (densityPerM2 > 0)
                    {
                        // The spacing is worked out in metres from the density and lattice, then
                        // divided by metres-per-unit to become drawing units.
                        spacing = PlantDensity.SpacingMetresFor(densityPerM2, lattice) / m;
                        ed.WriteMessage("\n" + Brand.LinePrefix + " {0} — spacing {1} m ({2}).\n",
                            densityWhy ?? ("density " + LandscapeSuite.Core.PlantDensity.Fmt(densityPerM2) + " /m²"),
                            (spacing * m).ToString("0.###", CultureInfo.InvariantCulture),
                            LandscapeSuite.Core.PlantDensity.LatticeName(lattice));
                    }
                    else
                    {
                        // NO density on the card — say so and say what will happen: the spacing falls back to the
                        // mature spread, one plant per canopy.
                        spacing = spreadMeters > 0 ? spreadMeters / m : radius * 2.0;
                        ed.WriteMessage("\n" + Brand.LinePrefix
                            + " {0} has no plants-per-m² value — spacing falls back to the MATURE SPREAD ({1} m), which is"
                            + " one plant per canopy. For groundcover that is roughly ten times too few; put a Plants per m²"
                            + " value on the card and it will never ask again.\n",
                            label, (spacing * m).ToString("0.###", CultureInfo.InvariantCulture));
                    }

                    ed.WriteMessage("\n" + Brand.LinePrefix + " {0} FILL — pick a closed area to fill. Esc to finish.\n", label);
                    ed.WriteMessage(Brand.LinePrefix + " The area is the picked outline only — an island inside it (a pool, a planter) is NOT subtracted.\n");
                    ed.WriteMessage(Brand.LinePrefix + " {0} lattice · canopies {1}. Both switchable in the panel.\n",
                        LandscapeSuite.Core.PlantDensity.LatticeName(lattice),
                        overhang ? "MAY cross the outline" : "BOUND inside the outline (fewer plants at the edges)");
                    if (touching)
                        ed.WriteMessage(Brand.LinePrefix + " CANOPIES TOUCHING is on — the spacing is the canopy diameter"
                            + " ({0:0.###} m), so the area holds the maximum number of plants and the metres-apart box is"
                            + " switched off. The density it works out to is printed with the count.\n",
                            radius * 2 * m);
                    ed.WriteMessage(Brand.LinePrefix + " Rows follow the CURRENT UCS — set the UCS before you pick, it is read once per area.\n");

                    // A curve dragged onto the command arrives as a seed and replaces the first
                    // area prompt.
                    bool seeded = DropSeed.TakeCurve(out ObjectId seedAreaA);
                    bool fromSeed = false;

                    // THE PICK LOOP. Esc at the area prompt ends the fill; a curve dragged in is filled once.
                    while (true)
                    {
                        // After the seeded curve has had its one pass, the loop ends instead of
                        // asking for another area.
                        if (seeded && fromSeed) break;

                        ObjectId areaA;
                        if (seeded)
                        {
                            areaA = seedAreaA;       // dragged onto a curve — no question to ask
                            fromSeed = true;
                        }
                        else
                        {
                            try { Utils.SetFocusToDwgView(); } catch { }
                            var peA = new PromptEntityOptions("\n" + Brand.LinePrefix
                                + " Select the CLOSED area to fill (polyline / circle)  [Esc = finish]: ");
                            peA.SetRejectMessage("\nPick a closed polyline or circle.");
                            // With exact match off, any Curve subclass is accepted here. Whether
                            // the curve is closed is checked after the pick, not by the prompt.
                            peA.AddAllowedClass(typeof(Curve), false);
                            PromptEntityResult resA = ed.GetEntity(peA);
                            // Esc or any other non-OK status at the area prompt ends the whole
                            // fill.
                            if (resA.Status != PromptStatus.OK) break;
                            areaA = resA.ObjectId;
                        }

                        var pts = new List<Point2d>();
                        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            Curve area = tr.GetObject(areaA, OpenMode.ForRead) as Curve;
                            // An open curve adds no points and falls to the "skipped" message
                            // below.
                            if (area != null && (area.Closed || area is Circle))
                            {
                                FlattenClosedCurve(area, pts);
                            }
                            tr.Commit();
                        }
                        // Fewer than three points cannot bound an area. This also catches a
                        // flatten that failed early, because that failure is swallowed.
                        if (pts.Count < 3) { ed.WriteMessage("\nThat isn't a closed area — skipped.\n"); continue; }

                        // Declared outside the try so the finally can close the panel and clear
                        // the ghost on every exit, including continue and exceptions.
                        FillAreaSession sess = null;
                        LandscapeSuite.UI.SpacingToolWindow pnl = null;
                        try
                        {
                            // Captured once per area: the flatten, the fit and the ghost all read this UCS.
                            Matrix3d? ucs = null;
                            // If the UCS cannot be read it stays null. The session gets null and
                            // the references below are not squared to any UCS.
                            try { ucs = ed.CurrentUserCoordinateSystem; } catch (System.Exception uEx) { LandscapeSuite.Core.Fault.Note("BlockPlacer.FillArea/ucs", uEx); }
                            sess = new FillAreaSession(pts, spacing, radius, m, densityPerM2, lattice, overhang, touching, ucs);

                            if (sess.UcsTilted)
                                ed.WriteMessage("\n" + Brand.LinePrefix +
                                    " The current UCS is tilted out of the drawing plane — the boundary was flattened onto it,"
                                    + " so the rows follow the WCS axes for this area.\n");

                            // The spacing is set in this panel.
                            FillAreaSession sessRef = sess;
                            try
                            {
                                // The panel's spacing box writes straight into the session through
                                // this callback.
                                pnl = new LandscapeSuite.UI.SpacingToolWindow(sess.SpacingMeters, sp => sessRef.SetSpacingMeters(sp));
                                pnl.TitleWay = "Fill an Area · " + (displayName ?? def.Name);
                                // Lattice, canopies and the canopies-touching switch live here; toggling any of them
                                // re-reads the target count at once.
                                pnl.EnableFill(lattice, overhang, touching,
                                    l => { lattice = l; return sessRef.SetLattice(l); },
                                    o => { overhang = o; sessRef.SetOverhang(o); },
                                    t => { touching = t; return sessRef.SetTouching(t); });
                                pnl.Show();

                                // The session writes its live readout to the panel; a failure there is swallowed so it
                                // never stands between the user and their Esc.
                                LandscapeSuite.UI.SpacingToolWindow shown = pnl;
                                // The readout delegate captures this panel instance; calls after
                                // the panel closes fail inside the swallowed try.
                                sessRef.Readout = (txt, warn) => { try { shown.SetReadout(txt, warn); } catch { } };
                                sessRef.PushReadout();
                            }
                            catch { }

                            try { Utils.SetFocusToDwgView(); } catch { }
                            // Only the status of this point prompt matters. The clicked location
                            // is not read; the click confirms the previewed fill.
                            PromptPointResult ppr =
                                ed.GetPoint("\n" + Brand.LinePrefix + " Set the spacing in the panel; click to PLACE the fill"
                                + (sess.TargetCount > 0 ? " (≈" + sess.TargetCount + " plants)" : "") + " (Esc cancels): ");
                            // Every value the placement and messages need is copied out of the
                            // session here, before the panel is closed and the ghost cleared.
                            var ptsList = new List<Point3d>(sess.Points);
                            double useSpacingM = sess.SpacingMeters, areaM2 = sess.AreaM2;
                            long target = sess.TargetCount; bool truncated = sess.Truncated;
                            var useLattice = sess.Lattice; bool useOverhang = sess.Overhang;
                            int boundDropped = sess.BoundDropped; bool boundBlocked = sess.BoundBlocked;
                            bool useTouching = sess.Touching; double useDensity = sess.EffectiveDensityPerM2;
                            // Nulled after closing so the finally does not close the panel a
                            // second time.
                            try { pnl.Close(); } catch { } pnl = null;
                            sess.ClearGhost();
                            // Esc here abandons this area only and returns to the area prompt;
                            // with a seeded curve the loop then ends at its top.
                            if (ppr.Status != PromptStatus.OK) continue;      // back to the area prompt
                            if (ptsList.Count == 0)
                            {
                                // An empty result is told apart: either the bed-edge binding
                                // rejected every position, or no lattice point fell inside at all.
                                if (boundBlocked)
                                    ed.WriteMessage("\n" + Brand.LinePrefix
                                        + " Nothing placed: with canopies BOUND inside the outline nothing fits — the area"
                                        + " is narrower than {0}'s canopy ({1:0.###} m across) at every point ({2} position(s) rejected)."
                                        + " Tick \"canopies may cross the edge\" in the panel, or use a smaller plant.\n",
                                        label, radius * 2 * m, boundDropped);
                                else
                                    ed.WriteMessage("\n" + Brand.LinePrefix + " Nothing placed: no lattice point landed"
                                        + " inside that outline — the area is smaller than the spacing ({0:0.###} m)."
                                        + " Tighten the spacing in the panel.\n", useSpacingM);
                                continue;
                            }

                            // All references for one area go into a single transaction and are
                            // committed together.
                            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                            {
                                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead);
                                // The current space is opened for write with erased objects
                                // excluded and the open forced even on a locked layer.
                                BlockTableRecord cs = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite, false, true);
                                // The application name must be registered in the drawing before
                                // XData naming it can be attached to the references.
                                HatchPlacer.EnsureRegApp(doc.Database, tr);
                                foreach (Point3d ip in ptsList)
                                {
                                    // Every reference gets the same uniform scale worked out
                                    // before the loop.
                                    var br = new BlockReference(ip, defId)
                                    {
                                        ScaleFactors = new Scale3d(scale)
                                    };
                                    if (ucs != null) UcsPlace.SquareToUcs(br, ucs.Value);   // rows follow the current UCS
                                    // A null layer id leaves the new reference on its default
                                    // layer.
                                    if (!lay.IsNull) br.LayerId = lay;
                                    cs.AppendEntity(br);
                                    tr.AddNewlyCreatedDBObject(br, true);
                                    // Attributes are filled only after the reference has been
                                    // appended and added to the transaction.
                                    FillAttributes(tr, btr, br, def, null);
                                    // Same identity as a single placement, so counts and swaps find the fill's plants too.
                                    br.XData = HatchPlacer.IdentityXData(def.Id, label, def.PlacementSize,
                                        def.PlacementApp, def.PlacementPattern, def.PlacementFinish,
                                        -1, def.SymbolId, HatchPlacer.VariantIdOf(def), null);
                                    placed++;
                                }
                                tr.Commit();
                            }
                            ed.UpdateScreen();
                            // Density is plants over outline area. Example: 48 plants in 12 m²
                            // gives 4 /m². A zero area prints 0 instead of dividing.
                            double density = areaM2 > 0 ? ptsList.Count / areaM2 : 0;
                            ed.WriteMessage("\n" + Brand.LinePrefix + " + {0} × {1}  (spacing {2:0.###} m {5} · ≈{3:0.##}/m² · area {4:0.#} m² — OUTLINE ONLY, islands not subtracted).\n",
                                ptsList.Count, label, useSpacingM, density, areaM2, LandscapeSuite.Core.PlantDensity.LatticeName(useLattice));
                            if (useTouching)
                                ed.WriteMessage(Brand.LinePrefix + " CANOPIES TOUCHING — spacing was the canopy diameter"
                                    + " ({0:0.###} m), so the density works out to {1} /m² on the {2}{3}.\n",
                                    useSpacingM, LandscapeSuite.Core.PlantDensity.Fmt(useDensity),
                                    LandscapeSuite.Core.PlantDensity.LatticeName(useLattice),
                                    densityPerM2 > 0 ? " (the card's " + LandscapeSuite.Core.PlantDensity.Fmt(densityPerM2) + " /m² was not used)" : "");
                            // The target line appears only when the session produced a positive
                            // target count.
                            if (target > 0)
                                ed.WriteMessage(Brand.LinePrefix + " target {0} plants ({1:0.#} m² of outline × {2} /m²) · placed {3}.\n",
                                    target, areaM2, LandscapeSuite.Core.PlantDensity.Fmt(useDensity), ptsList.Count);
                            // The count of dropped positions is reported only when canopies were
                            // bound to the outline.
                            if (!useOverhang && boundDropped > 0)
                                ed.WriteMessage(Brand.LinePrefix + " {0} more position(s) fell inside the outline but their"
                                    + " canopy crossed it — DROPPED, because the fill is bound to the bed edge."
                                    + " That is why the count sits under the target; untick the binding in the panel to allow overhang.\n",
                                    boundDropped);
                            ed.WriteMessage(Brand.LinePrefix + " That m² is the picked outline only — an island inside it (a pool, a planter) was NOT subtracted.\n");
                            // The session flags a fill cut short at its point limit; the placed
                            // count is then partial.
                            if (truncated)
                                ed.WriteMessage(Brand.LinePrefix + " STOPPED at the 200,000-point limit — THIS FILL IS INCOMPLETE. Widen the spacing or fill the area in parts.\n");
                        }
                        finally
                        {
                            // Runs on every exit from the area, so no panel or ghost outlives it.
                            if (pnl != null) { try { pnl.Close(); } catch { } }
                            if (sess != null) { try { sess.ClearGhost(); } catch { } }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure ends the whole fill with one message; references already committed
                // stay, and placed keeps its count so far.
                ed.WriteMessage("\n" + Brand.LinePrefix + " Fill failed: {0}\n", ex.Message);
            }

            // The closing summary appears only when at least one reference was placed, across all
            // areas.
            if (placed > 0)
                ed.WriteMessage("\n" + Brand.LinePrefix + " {0} × {1} placed as area fill — every area counted was its picked outline, islands not subtracted.\n", placed, label);
            return placed;
        }

        /// <summary>One picked closed curve → its outline points, with arcs sampled.</summary>
        internal static void FlattenClosedCurve(Curve crv, List<Point2d> pts)
        {
            // Any failure leaves pts with whatever was added so far; the caller treats fewer than
            // three points as not closed.
            try
            {
                // Only the lightweight polyline takes the vertex path; every other curve type,
                // including older polyline types, takes the parameter sampling below.
                Polyline pl = crv as Polyline;
                if (pl != null)
                {
                    int n = pl.NumberOfVertices;
                    // For a closed polyline the loop covers n segments, including the closing one
                    // from the last vertex back to the first.
                    int last = pl.Closed ? n : n - 1;
                    for (int i = 0; i < last; i++)
                    {
                        Point3d vp = pl.GetPoint3dAt(i % n);
                        pts.Add(new Point2d(vp.X, vp.Y));
                        // An arc segment is sampled in ten steps between the vertices it joins.
                        if (pl.GetSegmentType(i) == SegmentType.Arc)
                            for (int k = 1; k < 10; k++)
                            {
                                try
                                {
                                    // On polyline parameters, segment i runs from i to i+1.
                                    // Segment 2 is sampled at 2.1 through 2.9, nine points between
                                    // its vertices. A sample that throws is skipped on its own.
                                    Point3d a = pl.GetPointAtParameter(i + k / 10.0);
                                    pts.Add(new Point2d(a.X, a.Y));
                                }
                                catch { }
                            }
                    }
                }
                else
                {
                    // A circle, an ellipse, a spline: sample along the curve's parameter range.
                    double a0 = crv.StartParam, a1 = crv.EndParam;
                    // 180 samples from StartParam up to but not including EndParam. A closed curve
                    // ends where it starts, so the start point is not repeated. On a circle (0 to
                    // 2π) this is one point every 2 degrees.
                    const int steps = 180;
                    for (int i = 0; i < steps; i++)
                    {
                        Point3d p = crv.GetPointAtParameter(a0 + (a1 - a0) * i / steps);
                        pts.Add(new Point2d(p.X, p.Y));
                    }
                }
            }
            catch { }
        }

        /// <summary>Swap the symbol for one plant type in the active drawing; the other open drawings follow when
        /// they next come in front.</summary>
        public static int ReplacePlantSymbol(LandscapeSuite.Data.BlockDef plant, LandscapeSuite.Data.CategorySymbol newSym,
            string insertLayer, double spreadMeters)
        { string left; return ReplacePlantSymbol(plant, newSym, insertLayer, spreadMeters, out left); }

        /// <summary>The swap, and — surfaced, never silent — the other open drawings that are queued to follow it
        /// when they next become the active drawing.</summary>
        public static int ReplacePlantSymbol(LandscapeSuite.Data.BlockDef plant, LandscapeSuite.Data.CategorySymbol newSym,
            string insertLayer, double spreadMeters, out string others)
        {
            // Null unless at least one other drawing was queued, so callers can tell "nothing
            // owed" from a list.
            others = null;
            // The active drawing is redrawn at once. The other open drawings are only queued, and
            // their redraw count is not part of the return.
            int redrawn = ReplacePlantSymbolActive(plant, newSym, insertLayer, spreadMeters);

            var ownersBehind = new System.Collections.Generic.List<string>();
            try
            {
                if (plant != null && newSym != null)
                {
                    Autodesk.AutoCAD.ApplicationServices.Document active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    foreach (Autodesk.AutoCAD.ApplicationServices.Document d in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                    {
                        // The active drawing has just been redrawn, so it is never queued.
                        if (d == null || d == active) continue;
                        string key = OwedKey(d);
                        // Drawings whose name cannot be read, or is empty, get no queue entry and
                        // are not listed.
                        if (string.IsNullOrEmpty(key)) continue;
                        OweSymbol(key, plant, newSym, insertLayer, spreadMeters);
                        string nm = null;
                        // Only the file name is shown to the user, not the full path.
                        try { nm = System.IO.Path.GetFileName(d.Name ?? ""); } catch { nm = "another drawing"; }
                        ownersBehind.Add(nm);
                    }
                }
            }
            catch (System.Exception offEx)
            {
                LandscapeSuite.Core.Fault.Note("ReplacePlantSymbol — the other open drawings were not asked to follow", offEx);
            }
            // One name reads "X follows"; several are joined with commas and read "follow".
            if (ownersBehind.Count > 0) others = PlantSymbolOwedWords(ownersBehind);
            return redrawn;
        }

        /// <summary>Words naming the drawings that follow a swap when they come in front; null when there are none.</summary>
        public static string PlantSymbolOwedWords(System.Collections.Generic.IList<string> drawings)
        {
            if (drawings == null || drawings.Count == 0) return null;
            // Example: two drawings, a.dwg and b.dwg, give "a.dwg, b.dwg follow when it comes in
            // front".
            string who = drawings.Count == 1 ? drawings[0] + " follows" : string.Join(", ", drawings) + " follow";
            return who + " when it comes in front";
        }

        /// <summary>
        /// A document's key is its Name. Null comes back for a null document or when reading the
        /// name throws, and callers skip both.
        /// </summary>
        private static string OwedKey(Document d)
        {
            try { return d == null ? null : (d.Name ?? ""); } catch { return null; }
        }

        /// <summary>
        /// The inner table is keyed by plant id with case ignored. A null id is stored under an
        /// empty key.
        /// </summary>
        private static void OweSymbol(string key, BlockDef plant, CategorySymbol sym, string layer, double spread)
        {
            // Per document, per plant: the same plant asked twice keeps the last request.
            lock (_symbolOwed)
            {
                System.Collections.Generic.Dictionary<string, SymbolOwed> bucket;
                if (!_symbolOwed.TryGetValue(key, out bucket))
                    _symbolOwed[key] = bucket = new System.Collections.Generic.Dictionary<string, SymbolOwed>(System.StringComparer.OrdinalIgnoreCase);
                // Writing by key replaces any earlier request for the same plant in that drawing,
                // so only the latest symbol is applied.
                bucket[plant.Id ?? ""] = new SymbolOwed { Plant = plant, Sym = sym, Layer = layer, Spread = spread };
            }
            // The document events are hooked once per session. If hooking throws, the flag stays
            // false and the next queued swap tries again.
            if (_owedHooked) return;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentBecameCurrent +=
                    (s, e) => { ArmOwedIdle(); };
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed +=
                    (s, e) => { var k = OwedKey(e.Document); if (!string.IsNullOrEmpty(k)) lock (_symbolOwed) _symbolOwed.Remove(k); };
                _owedHooked = true;
            }
            catch (System.Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("ReplacePlantSymbol — the drawings behind will not follow this session", ex);
            }
        }

        /// <summary>
        /// Arms at most one idle handler, and only when something is queued.
        /// </summary>
        private static void ArmOwedIdle()
        {
            if (_owedIdle) return;
            lock (_symbolOwed) { if (_symbolOwed.Count == 0) return; }
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnOwedIdle; _owedIdle = true; } catch { }
        }

        /// <summary>
        /// Unhooked first, so each arming gives exactly one idle pass. A later
        /// DocumentBecameCurrent or the retry timer arms the next.
        /// </summary>
        private static void OnOwedIdle(object sender, System.EventArgs e)
        {
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnOwedIdle; } catch { }
            _owedIdle = false;
            try
            {
                var active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                string key = OwedKey(active);
                // An unnamed drawing, or one with nothing queued, ends the pass without re-arming.
                if (string.IsNullOrEmpty(key)) return;
                List<SymbolOwed> list;
                lock (_symbolOwed)
                {
                    System.Collections.Generic.Dictionary<string, SymbolOwed> bucket;
                    if (!_symbolOwed.TryGetValue(key, out bucket)) return;
                    // Not while anything is still settling: the run is re-armed a beat later instead.
                    if (!LandscapeSuite.Core.Quiescence.Quiet(active) || LandscapeSuite.Core.Quiescence.SuiteRunOn()
                        || LandscapeSuite.Core.RedoGuard.Holds()) { _owedRetry = true; return; }
                    // Removed up front, so a throw in the run cannot bring it back.
                    _symbolOwed.Remove(key);
                    // Copied out under the lock, so the redraw runs without holding it.
                    list = new System.Collections.Generic.List<SymbolOwed>(bucket.Values);
                }
                // The whole queue for this drawing runs as one LSPLANTSYMBOL command inside the
                // automatic-acts scope.
                using (LandscapeSuite.Core.ActCommands.AutomaticActs())
                {
                    LandscapeSuite.Core.ActCommands.Run("LSPLANTSYMBOL",
                        () => {
                            // Each plant is redrawn in its own try, so one failure leaves only
                            // that plant on its old symbol while the rest still change.
                            foreach (var o in list)
                                try { ReplacePlantSymbolActive(o.Plant, o.Sym, o.Layer, o.Spread); }
                                catch (System.Exception ex)
                                {
                                    LandscapeSuite.Core.Fault.Note("ReplacePlantSymbol — "
                                        + (o.Plant == null ? "" : o.Plant.Name) + " kept its old symbol here", ex);
                                }
                        });
                }
            }
            catch (System.Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("ReplacePlantSymbol — the owed symbol change", ex);
            }
            finally
            {
                // A run refused for being unsafe is RE-ARMED a beat later instead of dropped — see _owedRetry.
                if (_owedRetry) { _owedRetry = false; ArmOwedRetry(); }
            }
        }

        /// <summary>Re-arm the owed idle handler a beat after a quiescence refusal, so a run judged unsafe at one
        /// instant is still made once the instant has settled.</summary>
        private static void ArmOwedRetry()
        {
            // A single timer is shared by all retries.
            try
            {
                if (_owedTimer == null)
                {
                    // Background priority keeps the tick behind input and rendering on the
                    // dispatcher queue.
                    _owedTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
                    _owedTimer.Interval = System.TimeSpan.FromSeconds(1);
                    // The tick stops the timer so it fires once per arming, then tries to arm the
                    // idle pass again.
                    _owedTimer.Tick += (s, e) => { _owedTimer.Stop(); ArmOwedIdle(); };
                }
                // Stop then Start restarts the one-second wait, so refusals in quick succession
                // lead to a single later tick.
                _owedTimer.Stop();
                _owedTimer.Start();
            }
            catch { }
        }

        /// <summary>Rescale the block references behind <paramref name="handles"/> so each measures the given spread,
        /// about its middle. Returns how many were resized.</summary>
        public static int ResizeToSpread(IEnumerable<string> handles, double spreadMeters, bool measureAll = false)
        {
            // A null handle list or a spread that is not positive resizes nothing and returns 0.
            if (handles == null || spreadMeters <= 0) return 0;
            int sized = 0;
            // The body runs inside the document and transaction that CommandBridge supplies, and
            // sized is filled from inside the callback.
            LandscapeSuite.Core.CommandBridge.RunInDocument((Document doc, Transaction tr) =>
            {
                Database db = doc.Database;
                string drawingUnits = DrawingUnits(db, doc.Editor);
                if (drawingUnits == null) return;

                // Spans are cached per drawn definition, and the symbol-or-hatch answer per symbol
                // id, so many references of one plant are measured once.
                var spanByDef = new Dictionary<ObjectId, double>();
                var symbolSizedById = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (string handle in handles)
                {
                    ObjectId id;
                    if (!CalloutPlacer.TryHandle(db, handle, out id)) continue;
                    BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null || br.IsErased) continue;

                    // A placed symbol (not a hatch) is sized by its symbol; anything else by its definition's span.
                    bool symbolSized = false;
                    string symId = CountEngine.SymbolIdFromXData(br);
                    // A cached answer comes back through TryGetValue's out value. measureAll skips
                    // the lookup, so every reference is measured by its definition's span.
                    if (!measureAll && !string.IsNullOrEmpty(symId) && !symbolSizedById.TryGetValue(symId, out symbolSized))
                    {
                        try
                        {
                            CategorySymbol sym = Db.GetCategorySymbol(symId);
                            symbolSized = sym != null && !sym.IsHatch;
                        }
                        catch { symbolSized = false; }
                        // A lookup that throws is cached as false, so that symbol's references
                        // fall back to the definition span.
                        symbolSizedById[symId] = symbolSized;
                    }

                    // Symbol-sized references keep a span of 1 and are scaled by the spread alone.
                    double span = 1.0;
                    if (!symbolSized)
                    {
                        // A dynamic block is measured through its base definition, not the
                        // anonymous copy the reference points at.
                        ObjectId defId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                        ObjectId drawnId = defId;
                        string drawnName = null;
                        try
                        {
                            // If unwrapping fails, the id and name of the reference's own
                            // definition are used instead.
                            BlockTableRecord drawn = PresNames.Unwrap((BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead), tr, db);
                            drawnId = drawn.ObjectId;
                            drawnName = drawn.Name;
                        }
                        catch { }
                        if (!spanByDef.TryGetValue(drawnId, out span))
                        {
                            // A look definition is measured with "LS-PRES-SYMBOL" passed to
                            // DefSpan; any other definition is measured whole.
                            span = PresNames.IsLookDef(drawnName) ? DefSpan(db, drawnId, "LS-PRES-SYMBOL") : DefSpan(db, drawnId, null);
                            spanByDef[drawnId] = span;
                        }
                    }

                    double want = SpreadSize.ScaleFor(spreadMeters, MetersPer(drawingUnits), symbolSized, span);
                    // Absolute X scale, so a mirrored reference compares by size. The scaling
                    // matrix is positive, so a mirror is kept.
                    double have = Math.Abs(br.ScaleFactors.X);
                    // References with an unusable scale, or already at the wanted size as
                    // SpreadSize.Already judges it, are left alone and not counted.
                    if (want <= 0 || have <= 0 || SpreadSize.Already(have, want)) continue;
                    br.UpgradeOpen();
                    // The ratio resizes about the reference's middle, so it stays centred.
                    // Example: have 2, want 3 gives a 1.5× scaling.
                    br.TransformBy(Matrix3d.Scaling(want / have, MiddleOf(br)));
                    sized++;
                }
                // One screen update after all resizes, not one per reference.
                Application.UpdateScreen();
            });
            return sized;
        }
    }
}
