/*
 * Previews where hatch tags would go without creating any. It builds the same plan the real pass
 * uses (HatchTagPlan.Build) and draws each planned footprint into ModelSpace as coloured outlines,
 * leaders, leader corridors and index numbers on a preview layer. Every drawn entity carries XData
 * under MarkerApp so that Marks can find and erase it. Preview first erases the previous markers,
 * then plans, then draws, and leaves its summary in LastNote and LastDrifted for callers to read
 * afterwards. Clear and ClearMarkers remove the markers again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;

namespace LandscapeSuite.Drawing
{
    public static class HatchTagX
    {
        /// <summary>
        /// Registered application name stamped on every marker this class draws; it is also handed
        /// to BlockTagX.DrawDrift, so drift marks carry the same application name.
        /// </summary>
        public const string MarkerApp = "LSUITE_HTAGX";
        public const string MarkerLayer = "L-ANNO-HTAG-PREVIEW";

        /// <summary>
        /// Shared marker bookkeeping keyed by MarkerApp: EraseIn removes markers, ActLaid is called
        /// after a preview that found areas, and Reset is called after Clear.
        /// </summary>
        public static readonly LandscapeSuite.Core.PreviewMarks Marks =
            new LandscapeSuite.Core.PreviewMarks(MarkerApp);

        /// <summary>
        /// Drift count from the most recent preview; reset to 0 at the start, so a refused or empty
        /// run reports 0.
        /// </summary>
        public static int LastDrifted { get; private set; }
        /// <summary>
        /// Message of the most recent preview (refusal, stop, empty plan or summary); null until
        /// the run writes one.
        /// </summary>
        public static string LastNote { get; private set; }

        // selectionOnly = false previews every hatch in ModelSpace; true only the user's picks.
        public static void Preview(bool selectionOnly, Action<int, int, int, int, int> onDone,
                                   HashSet<string> given = null)
        {
            // A preview must not stay saying an old answer.
            LastNote = null;
            LastDrifted = 0;
            // ok counts tags with a winning spot and bad counts tags without one; r1, moved, r2
            // and r3 split ok by phase, and asked counts the moved-aside tags. They are written
            // inside the document callback and read at the end of Preview.
            int ok = 0, bad = 0, r1 = 0, r2 = 0, r3 = 0, moved = 0, asked = 0, drifted = 0;
            Stopwatch sw = null;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document the callback still fires, with zeros, and no markers are
            // touched.
            if (doc == null) { onDone?.Invoke(0, 0, 0, 0, 0); return; }
            Editor ed = doc.Editor;

            // Null means no scope restriction is passed to the planner.
            HashSet<string> selHandles = null;
            // A given handle set takes priority over selectionOnly, so no prompt is shown.
            if (given != null)
            {
                // The standalone tool's own scope, carried through unchanged instead of being
                // opened for a second pick.
                selHandles = new HashSet<string>(given, StringComparer.Ordinal);
            }
            else if (selectionOnly)
            {
                // Focus failures are ignored so the selection prompt still appears.
                try { Utils.SetFocusToDwgView(); } catch { }

                // The DXF start-code filter lets only HATCH entities into the pick.
                var filt = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "HATCH") });
                var pso = new PromptSelectionOptions
                {
                    MessageForAdding = "\n" + LandscapeSuite.Core.Brand.LinePrefix
                                     + " Select the hatches to preview: "
                };
                PromptSelectionResult psr = ed.GetSelection(pso, filt);
                // A cancelled or failed pick reports zeros before any marker is erased or any
                // preview is remembered.
                if (psr.Status != PromptStatus.OK) { onDone?.Invoke(0, 0, 0, 0, 0); return; }
                selHandles = new HashSet<string>(StringComparer.Ordinal);
                // Handles are read under a read lock in a short transaction that is committed once
                // the reading is done.
                using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in psr.Value.GetObjectIds())
                    {
                        // Each object is read inside its own try, so an unreadable one only drops
                        // its own handle.
                        try
                        {
                            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent != null) selHandles.Add(ent.Handle.ToString());
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }

            // Each preview draws a new salt and hands it to Build; this is what lets a rerun give
            // a different arrangement, as the message below tells the user.
            int salt = HatchTagPlan.NextSalt();
            // Remember which picture is on screen, so the apply button can refuse a scope
            // that has changed under it.
            HatchTagPlan.RememberPreview(HatchTagPlan.Fingerprint(doc, selHandles));
            // The stopwatch is passed into Build and also read for the scoreboard time.
            sw = Stopwatch.StartNew();
            LandscapeSuite.Core.CommandBridge.RunInDocument((Document d, Transaction tr) =>
            {
                var db = d.Database;
                HatchTagLog.Banner("HATCH TAG — DRY RUN (untagged areas only; no tags created, none deleted)");
                // Old markers are erased before planning, so even a refused or empty run leaves no
                // stale picture behind.
                int erasedM = EraseMarkers(db, tr);
                if (erasedM > 0) HatchTagLog.Line("cleared " + erasedM + " old marker(s)");
                // One plan, so the preview can never show a layout the real pass wouldn't make.
                HatchTagPlanResult Res = HatchTagPlan.Build(d, tr, selHandles, 0, 0, 0, salt, sw, true);
                // A broken roll call returns before any layer is created or anything is drawn; ok
                // and bad stay 0, so ActLaid is not called.
                if (Res.RollCallBroken)
                {
                    // Say it rather than silently going on without it.
                    LastNote = "REFUSED — the existing tags could not be accounted for ("
                             + (Res.RollCallWhy ?? "reason not recorded") + "). Tagging could then put a"
                             + " second tag on top of a first, so nothing was previewed. Check the tag"
                             + " layer is unlocked and thawed, then try again.";
                    d.Editor.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " " + LastNote + "\n");
                    HatchTagLog.Line("SCOREBOARD [HTAG:dryrun] REFUSED — " + Res.RollCallWhy);
                    return;
                }
                // A safety stop with no tags reports StopWhy on its own, in place of the
                // empty-plan wording.
                if (Res.Tags.Count == 0 && Res.Stopped && LandscapeSuite.Annotation.TidyBridge.IsSafetyStop(Res.StopWhy))
                {
                    LastNote = Res.StopWhy;
                    d.Editor.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " " + LastNote + "\n");
                    HatchTagLog.Line("SCOREBOARD [HTAG:dryrun] SAFETY STOP — " + LastNote);
                    return;
                }
                // An empty plan uses FillNote as the reason when there is one.
                if (Res.Tags.Count == 0)
                {
                    LastNote = (Res.FillNote ?? "no area came out of the plan") + " — there is"
                             + " nothing to tag. Nothing was previewed and nothing was changed.";
                    d.Editor.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " " + LastNote + "\n");
                    HatchTagLog.Line("SCOREBOARD [HTAG:dryrun] nothing to tag — " + LastNote);
                    return;
                }
                // The preview layer is ensured only here, after every early return, so refused
                // runs never create it.
                ObjectId layer = LandscapeSuite.Core.LayerState.EnsureQuiet(db, tr, MarkerLayer, 0);
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                foreach (HatchPlannedTag P in Res.Tags)
                {
                    // A tag with no winner is counted as bad and drawn from its LeastBad footprint
                    // in colour 40; if LeastBad is null, DrawFoot returns and nothing is drawn.
                    if (P.Win == null)
                    {
                        bad++;
                        DrawFoot(ms, tr, db, layer, P.LeastBad != null ? P.LeastBad.Foot : null, 40, P.Index);
                        continue;
                    }
                    ok++;
                    short c;
                    // Phase picks both the counter and the colour; any phase other than 1–3 falls
                    // into r3, for example a phase of 5 counts as a swept angle and is drawn in
                    // colour 6.
                    switch (P.Phase)
                    {
                        case 1: r1++; c = 3; break;    // green — first try
                        case 2: moved++; c = 4; break; // cyan — MOVED to another placeholder spot
                        case 3: r2++; c = 2; break;    // yellow — another leader length
                        default: r3++; c = 6; break;   // magenta — another angle
                    }
                    // The phase counter has already been bumped, so a moved-aside tag is counted
                    // both in its phase bucket and in asked; only its colour is overridden.
                    if (P.MovedAside)
                    {
                        // Stepped aside for a stuck tag: drawn in a colour of its own.
                        c = 5;
                        asked++;
                    }
                    DrawFoot(ms, tr, db, layer, P.Win.Foot, c, P.Index);
                }
                drifted = LandscapeSuite.Annotation.BlockTagX.DrawDrift(ms, tr, db, layer, Res.AdriftTags, MarkerApp);
                LastDrifted = drifted;
                // A stop that still produced tags is reported here as a partial preview; safety
                // stops print StopWhy without the STOPPED prefix.
                if (Res.Stopped)
                    d.Editor.WriteMessage(LandscapeSuite.Annotation.TidyBridge.IsSafetyStop(Res.StopWhy)
                        ? "\n" + LandscapeSuite.Core.Brand.LinePrefix + " " + Res.StopWhy + "\n"
                        : "\n" + LandscapeSuite.Core.Brand.LinePrefix + " STOPPED by " + Res.StopWhy + " — PARTIAL preview.\n");
                // The area count is placeable plus ringed. For example, ok=3, bad=1 and drifted=2
                // with no other notes gives "4 untagged area(s) found · 2 drifted — will be
                // re-laid. Every other tag…".
                LastNote = (ok + bad).ToString() + " untagged area(s) found"
                         + (Res.FillNote != null ? " · " + Res.FillNote : "")
                         + (drifted > 0 ? " · " + drifted.ToString() + " drifted — will be re-laid" : "")
                         + (Res.AdriftUnjudged > 0
                            ? " · " + Res.AdriftUnjudged + " could not be judged for drift and are left alone"
                            : "")
                         + (Res.AdriftFailed != null
                            ? " · the drift check did NOT run (" + Res.AdriftFailed + ") — no tag will be removed"
                            : "")
                         + ". Every other tag already in the drawing stays exactly where it is.";
                d.Editor.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " " + LastNote + "\n");
                // The colour legend in this message mirrors the colour choices made in the loop
                // above.
                d.Editor.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix
                    + " hatch tag dry run: " + ok + " placeable — " + r1 + " first try · " + moved
                    + " moved to another spot · " + r2 + " changed length · " + r3 + " swept angle; "
                    + bad + " will be RINGED (no clean spot)"
                    + (Res.Negotiated > 0 ? " · " + Res.Negotiated + " only fitted because a NEIGHBOUR stepped aside" : "")
                    + (drifted > 0 ? " · " + drifted + " DRIFTED — will be re-laid" : "")
                    + ". NO tags were created and nothing has been deleted.\n"
                    + "green=first try  cyan=MOVED to another placeholder  yellow=shorter/longer leader"
                    + "  magenta=swept angle  blue=STEPPED ASIDE for a stuck tag  amber=NO CLEAN SPOT (Too Close) — will be placed anyway  orange=DRIFTED off its area — will be removed and re-laid\n"
                    + "Run it again for a different arrangement of THESE tags; ▶ Tag for real uses the"
                    + " last one. Tags already in the drawing never move — the orange ones are the"
                    + " only ones confirming will touch.\n");
                // The layout line is printed only when the plan carried an engine.
                if (Res.Engine != null)
                    d.Editor.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " Laid with " + LandscapeSuite.Annotation.Tidy.TidyLayouts.NameOf(Res.Layout)
                        + " — green fits where asked · amber Past Your Limits (yellow: its leader outside Leader Length; amber: no clear spot, Too Close) · red Touching (Check Spacing names it once laid)."
                        + (Res.LimitsLine != null ? "\n" + LandscapeSuite.Core.Brand.LinePrefix + " " + Res.LimitsLine + "." : "") + "\n");
                HatchTagLog.Line($"SCOREBOARD [HTAG:dryrun] placeable={ok} drifted={drifted} firstTry={r1} moved={moved} length={r2} swept={r3} negotiated={Res.Negotiated} steppedAside={asked} willRing={bad} engineSkipped={Res.EngineSkipped} unreadable={Res.Unreadable} salt={salt} time={sw.ElapsedMilliseconds}ms");
            });
            // The stopwatch is stopped after the document run, once its time has been logged
            // inside the callback.
            sw.Stop();
            // Marks are flagged as laid only when at least one area was counted, placeable or
            // ringed.
            if (ok + bad > 0) Marks.ActLaid();
            // Only five counts go back to the caller; moved, asked and drifted are not passed,
            // although drifted remains readable through LastDrifted.
            onDone?.Invoke(ok, bad, r1, r2, r3);
        }

        /// <summary>
        /// Erases the markers inside a document run, then resets Marks whatever the count; onDone
        /// receives the number erased.
        /// </summary>
        public static void Clear(Action<int> onDone)
        {
            int erased = 0;
            LandscapeSuite.Core.CommandBridge.RunInDocument((Document doc, Transaction tr) =>
            {
                erased = EraseMarkers(doc.Database, tr);
                doc.Editor.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " cleared " + erased
                                      + " hatch preview marker(s).\n");
            });
            Marks.Reset();
            onDone?.Invoke(erased);
        }

        /// <summary>The leader CORRIDOR at the width the leader is really drawn at.</summary>
        private static void DrawCorridor(BlockTableRecord ms, Transaction tr, Database db,
            ObjectId layer, Point2d a, Point2d b, double half, short color)
        {
            // Any failure here skips just this corridor.
            try
            {
                // A non-positive half width or a zero-length segment draws no corridor.
                if (half <= 1e-9) return;
                if (Math.Abs(b.X - a.X) < 1e-9 && Math.Abs(b.Y - a.Y) < 1e-9) return;
                var q = LandscapeSuite.Annotation.Geo.SegAsQuad(a, b, half);
                if (q == null || q.Length != 4) return;
                var pl = new Polyline(4);
                for (int i = 0; i < 4; i++) pl.AddVertexAt(i, q[i], 0, 0, 0);
                pl.Closed = true;
                // The corridor is drawn in index 9 when the tag colour is 1 and in index 8
                // otherwise, never in the tag colour itself.
                Stamp(ms, tr, db, layer, pl, color == 1 ? (short)9 : (short)8);
            }
            catch { }
        }

        /// <summary>
        /// Draws one footprint: its outline, its TrueQuad when there is one, a two-segment leader
        /// with a corridor around each segment, and a "#n" label.
        /// </summary>
        private static void DrawFoot(BlockTableRecord ms, Transaction tr, Database db,
                                     ObjectId layer,
                                     LandscapeSuite.Annotation.Footprint foot, short color, int number)
        {
            // A null footprint, such as a missing LeastBad, draws nothing.
            if (foot == null) return;
            try
            {
                var pl = new Polyline(4);
                // Without a four-corner Quad, the outline is the axis box of Bubble, read as [x0,
                // y0, x1, y1]; Bubble {0, 0, 10, 4} gives corners (0,0), (10,0), (10,4) and (0,4).
                if (foot.Quad != null && foot.Quad.Length == 4)
                {
                    for (int i = 0; i < 4; i++)
                        pl.AddVertexAt(i, foot.Quad[i], 0, 0, 0);
                }
                else
                {
                    pl.AddVertexAt(0, new Point2d(foot.Bubble[0], foot.Bubble[1]), 0, 0, 0);
                    pl.AddVertexAt(1, new Point2d(foot.Bubble[2], foot.Bubble[1]), 0, 0, 0);
                    pl.AddVertexAt(2, new Point2d(foot.Bubble[2], foot.Bubble[3]), 0, 0, 0);
                    pl.AddVertexAt(3, new Point2d(foot.Bubble[0], foot.Bubble[3]), 0, 0, 0);
                }
                pl.Closed = true;
                // When a TrueQuad exists, the outer outline is drawn in index 9 or 8 and the
                // TrueQuad takes the tag colour, so the true shape stands out.
                Stamp(ms, tr, db, layer, pl,
                    foot.TrueQuad != null && foot.TrueQuad.Length == 4
                        ? (color == 1 ? (short)9 : (short)8) : color);

                if (foot.TrueQuad != null && foot.TrueQuad.Length == 4)
                {
                    var tq = new Polyline(4);
                    for (int i = 0; i < 4; i++) tq.AddVertexAt(i, foot.TrueQuad[i], 0, 0, 0);
                    tq.Closed = true;
                    Stamp(ms, tr, db, layer, tq, color);
                }
                // The leader runs LeaderA to LeaderB, then LeaderB to LandingB, and each leg gets
                // its own corridor below.
                Stamp(ms, tr, db, layer, new Line(
                    new Point3d(foot.LeaderA.X, foot.LeaderA.Y, 0),
                    new Point3d(foot.LeaderB.X, foot.LeaderB.Y, 0)), color);
                Stamp(ms, tr, db, layer, new Line(
                    new Point3d(foot.LeaderB.X, foot.LeaderB.Y, 0),
                    new Point3d(foot.LandingB.X, foot.LandingB.Y, 0)), color);

                DrawCorridor(ms, tr, db, layer, foot.LeaderA, foot.LeaderB, foot.CorridorHalf, color);
                DrawCorridor(ms, tr, db, layer, foot.LeaderB, foot.LandingB, foot.CorridorHalf, color);

                // The label follows TrueQuad when it has four corners, otherwise Quad.
                var corners = foot.TrueQuad != null && foot.TrueQuad.Length == 4
                    ? foot.TrueQuad : foot.Quad;
                // Bubble height (index 3 minus index 1), floored at 1e-6; a height of 4 gives text
                // height 1.8, placed 0.8 right and 1.12 up from the box's low corner.
                double bw = Math.Max(1e-6, foot.Bubble[3] - foot.Bubble[1]);
                // Without corners the label stays horizontal and is squared to the current UCS.
                if (corners == null || corners.Length != 4)
                {
                    // No roll recorded: horizontal.
                    var num = new DBText
                    {
                        TextString = "#" + number,
                        Height = bw * 0.45,
                        Position = new Point3d(foot.Bubble[0] + bw * 0.2, foot.Bubble[1] + bw * 0.28, 0),
                    };
                    UcsPlace.SquareToUcs(num, UcsPlace.Ucs(db));
                    Stamp(ms, tr, db, layer, num, color);
                    return;
                }
                // Along the roll, so the number stays inside the sweep instead of next to it.
                double ex = corners[1].X - corners[0].X, ey = corners[1].Y - corners[0].Y;
                double el = Math.Sqrt(ex * ex + ey * ey);
                if (el < 1e-12) { ex = 1; ey = 0; el = 1; }
                ex /= el; ey /= el;
                double nx = -ey, ny = ex;                       // across the roll
                // Text height is 0.45 of edge 0→3. For corners (0,0), (10,0), (10,4), (0,4):
                // e=(1,0), n=(0,1), height 1.8, rotation 0, position (0.72, 0.9).
                double bt = Math.Max(1e-6, Math.Sqrt(
                    (corners[0].X - corners[3].X) * (corners[0].X - corners[3].X) +
                    (corners[0].Y - corners[3].Y) * (corners[0].Y - corners[3].Y))) * 0.45;
                Stamp(ms, tr, db, layer, new DBText
                {
                    TextString = "#" + number,
                    Height = bt,
                    Rotation = Math.Atan2(ey, ex),
                    Position = new Point3d(
                        corners[0].X + ex * bt * 0.4 + nx * bt * 0.5,
                        corners[0].Y + ey * bt * 0.4 + ny * bt * 0.5, 0),
                }, color);
            }
            catch { }
        }

        /// <summary>
        /// Appends one entity to ModelSpace as a marker: layer, colour, transaction registration,
        /// then the MarkerApp XData that EraseIn relies on; errors are swallowed.
        /// </summary>
        private static void Stamp(BlockTableRecord ms, Transaction tr, Database db,
                                   ObjectId layer, Entity e, short color)
        {
            try
            {
                // A null layer id leaves the entity on its default layer.
                if (!layer.IsNull) e.LayerId = layer;
                e.ColorIndex = color;
                ms.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                // The application must be registered before XData naming it can be attached.
                EnsureRegApp(db, tr, MarkerApp);
                e.XData = new ResultBuffer(
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, MarkerApp),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, "HTAGPREVIEW"));
            }
            catch { }
        }

        /// <summary>Erase markers directly (not a separate read->write transaction)
        /// so this only ever joins an already-open one.</summary>
        public static int ClearMarkers(Database db, Transaction tr)
        {
            // Clear the leader highlight too.
            try { CalloutPlacer.ClearHighlights(); } catch { }
            // Joins the caller's open transaction and clears leader highlights first; a highlight
            // failure does not block the erase.
            return EraseMarkers(db, tr);
        }

        private static int EraseMarkers(Database db, Transaction tr)
        {
            // Returns the number of markers Marks.EraseIn removed.
            return Marks.EraseIn(db, tr);
        }

        /// <summary>
        /// Opens the table for read and upgrades it only when the name is missing, so repeated
        /// calls from Stamp cost just a lookup.
        /// </summary>
        private static void EnsureRegApp(Database db, Transaction tr, string app)
        {
            var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (rat.Has(app)) return;
            rat.UpgradeOpen();
            var rec = new RegAppTableRecord { Name = app };
            rat.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }
    }
}
