using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing.Laying
{
    // The run's changes reach the drawing in one transaction: ShapeWriter writes the taken shapes,
    // BorderDraw works the band, then one pass over the plan's fields does the hatching.
    internal static class LayRunWriter
    {
        // the run's reading of a stored choice (the follow settings are copied only when edges are followed)
        public static LayPlacer.Choice ChoiceOf(LayChoiceData d)
        {
            // A stored choice is read into a fresh Choice; Mix is copied so later changes to the
            // run's choice do not reach the stored data.
            var c = new LayPlacer.Choice
            {
                TrueSize = d.TrueSize, Dir = d.Dir, DirValue = d.DirValue, Start = d.Start, Point = d.Point,
                Joint = d.Joint, Gap = d.Gap, Edge = d.Edge,
                Mix = d.Mix != null ? d.Mix.Copy() : null,
                LaidOn = d.LaidOn, Seed = d.Seed
            };
            // Follow stays null unless edges are followed; a missing Follow with FollowEdges set
            // gets a default FollowChoice rather than null.
            if (d.FollowEdges) c.Follow = d.Follow != null ? d.Follow.Copy() : new Core.Follow.FollowChoice();
            return c;
        }

        // the write plan of the run as it now is — what Lay will write
        static LayWritePlan PlanOf(LayRunSession s, int made = 0, double madeM2 = 0)
        {
            var run = s.Run;
            // The draft is synced first so the band and signature read below match the run as it
            // now stands.
            s.SyncDraft();
            var now = new LayWriteNow
            {
                BandPlaced = s.BandPlaced,
                PlacedSignature = s.PlacedBandSig,
                MmPerU = s.MmPerU,
                Made = made,
                MadeM2 = madeM2,
                BandMoved = s.BandMoved
            };
            // The paving holding the current area gives the signature; failing that the first
            // paving does, and with no draft the signature is empty.
            var run_paving = s.Draft == null ? null
                : s.Draft.Lays.FirstOrDefault(L => L.Areas.Contains(run.CurrentArea))
                  ?? s.Draft.Lays.FirstOrDefault();
            now.RunSignature = run_paving != null ? run_paving.Signature() : "";
            return LayingWrite.Plan(run, now);
        }

        // bands that crept onto an outline's own line come off and are put back on their lines:
        // the one layer the shapes go on is kept clear of them (the work order is then stale)
        static bool BandsOnOutline(LayRunSession s, Transaction tr, Database db, List<string> lines)
        {
            // Shared across the whole pass so Redraw can tell which bands it has already redrawn.
            var redrawn = new HashSet<string>(StringComparer.Ordinal);
            var any = false;
            foreach (var t in s.Targets.ToList())
            {
                if (t.Id.IsNull || t.Id.IsErased) continue;
                var h = tr.GetObject(t.Id, OpenMode.ForRead) as Hatch;
                var style = h != null ? BorderDraw.StyleValue(h, tr) : null;
                // Only band hatches whose style carries the "|moved" mark are touched; others stay
                // as they are.
                if (style == null || !style.Contains("|moved")) continue;
                if (BorderDraw.Redraw(tr, db, h, redrawn, out var warn)) any = true;
                // Warnings other than the routine "border redrawn" go to the command line; the
                // routine ones go only to the log.
                if (!string.IsNullOrEmpty(warn) && !warn.StartsWith("border redrawn", StringComparison.Ordinal))
                    lines.Add(warn);
                else if (!string.IsNullOrEmpty(warn)) HatchTagLog.Line("laying › " + warn);
            }
            return any;
        }

        public static void Write(LayRunSession s)
        {
            var run = s.Run;
            var fresh = s.NewAreas.Count > 0;
            var freshCount = s.NewAreas.Count;
            var freshM2 = s.NewM2;
            // Taken before any write: once the shapes move, the best start could no longer be
            // worked out from the drawing as it was.
            var best = s.BestPlace();        // decided where just the drawing stands: the
                                             // shapes may be about to move
            // the band's scene is made ready before the transaction
            if (!fresh && (run.Band.HasBand || s.BandPlaced)) s.EnsureScene();
            // With fresh areas the plan must wait until the areas exist and are renamed, so it is
            // built inside the transaction.
            LayWritePlan plan = fresh ? null : PlanOf(s);

            var lines = new List<string>();
            var tally = new LayPlacer.Tally();
            BorderDraw.Outcome band = null;
            ShapeWriter.Outcome shapes = null;
            string laidNote = null;
            var laidId = ObjectId.Null;

            if (!LandscapeSuite.Core.CommandBridge.RunInDocument((doc, tr) =>
            {
                var db = doc.Database;
                if (fresh)
                {
                    // the first writing: the new areas are created and renamed in the run — one transaction
                    var map = s.MakeNewAreas(tr, db, lines);
                    LayingNewArea.Rename(run, map);
                    // Split areas are rekeyed from their old names to the new handles so the later
                    // Contains check in the field loop still finds them.
                    var split = new HashSet<string>(s.SplitAreas.Select(x =>
                        map.TryGetValue(x, out var h2) ? h2 : x));
                    s.SplitAreas.Clear();
                    foreach (var x in split) s.SplitAreas.Add(x);
                    // what was made is now in the drawing: the run's fresh areas stand as
                    // existing areas (a second Lay hatches them, doesn't recreate them)
                    foreach (var na in s.NewAreas.Where(x => x.T.NewHandle != null).ToList())
                    {
                        // Each made area leaves Areas, its floors and Targets, and floors left
                        // empty are dropped, so no empty floor is carried on.
                        run.Areas.Remove(na.Handle);
                        foreach (var fl in run.Floors) fl.Remove(na.Handle);
                        run.Floors.RemoveAll(fl => fl.Count == 0);
                        s.Targets.Remove(na.T);
                    }
                    // with a band in play the scene is taken in the same transaction, then the plan is made
                    if (run.Band.HasBand || s.BandPlaced) s.SceneIn(tr, db);
                    // The plan carries the made count and area so the report can say what was
                    // created.
                    plan = PlanOf(s, freshCount, freshM2);
                }
                // the shape takes the plan cuts
                if (plan.Steps.Any(x => x.Kind == LayWriteKind.ShapesCut))
                {
                    shapes = ShapeWriter.Write(tr, db, s, plan);
                    s.DraftTakes(shapes);        // the taken shapes are the band's edges now
                }
                var bp = plan.Band;
                // bands that crept onto an outline's own line come off and are put back on their lines:
                // the one layer the shapes go on is kept clear of them (the work order is then stale)
                if (bp != null && bp.OnOutline && s.Draft != null && BandsOnOutline(s, tr, db, lines))
                {
                    // Cleared so the rebuilt plan does not treat the band as moved again.
                    s.BandMoved = false;
                    s.SceneIn(tr, db);
                    bp = s.Draft != null ? PlanOf(s).Band : null;
                }
                // the band, by the plan's order
                if (bp != null && bp.Writes && s.Draft != null)
                    band = bp.Kind == LayWriteKind.BandRemove
                        ? BorderDraw.Remove(tr, db, s.Draft, s.Scene.Ids, s.MmPerU)
                        : BorderDraw.Commit(tr, db, s.Draft, s.Scene.Ids, s.MmPerU);
                var stamp = s.StampNewItem(tr, db);
                if (stamp != null) lines.Add(stamp);
                // the pavings that hatch, as they are now (shapes may have been taken)
                var laid = s.Targets.Select(t => t.Id).Where(i => !i.IsErased).ToList();
                var pres = LayPlacer.Resolve(tr, db, laid, s.MmPerU);
                foreach (var step in plan.Fields)
                {
                    var lay = new LayPlacer.Lay();
                    foreach (var h in step.Areas)
                    {
                        // Plan areas with no resolved target are skipped; a field with none left
                        // is not hatched at all.
                        var r = pres.FirstOrDefault(x => x.HandleText == h);
                        if (r != null) lay.Areas.Add(r);
                    }
                    if (lay.Areas.Count == 0) continue;
                    var withfloor = lay.Areas.FirstOrDefault(x => x.Laid && x.Record != null
                                                                   && !string.IsNullOrEmpty(x.Record.Floor));
                    lay.FromFloor = withfloor != null ? withfloor.Record.Floor : "";
                    // Split is set only for a single-area field whose area was marked split.
                    lay.Split = lay.Areas.Count == 1 && s.SplitAreas.Contains(step.Areas[0]);
                    LayPlacer.UcsFrame(db, lay.Areas[0].Normal, out var ucs, out var mir);
                    var choice = ChoiceOf(step.Choice);
                    // The best place applies only to the field holding the current area.
                    if (choice.Start == "best" && best.HasValue && step.Areas.Contains(run.CurrentArea))
                        choice.Place = best;        // the picked start wins now that the drawings may have moved
                    // a true-size field whose shapes were written lies at the place ShapeWriter kept for it
                    if (shapes != null && choice.TrueSize && choice.Dir != "follow"
                        && shapes.Places.TryGetValue(ShapeWriter.FloorKey(step.Areas), out var sp))
                        choice.Place = sp;
                    // Following edges at true size is worked one area at a time; every other case
                    // lays the whole field together.
                    if (choice.TrueSize && choice.Dir == "follow")
                        foreach (var t in lay.Areas)
                            lines.AddRange(LayPlacer.ActFollowWithLegs(tr, db, t, choice, s.MmPerU,
                                ucs, mir, tally).Where(l => l != null));
                    else
                        lines.AddRange(LayPlacer.ActLay(tr, db, lay, choice, s.MmPerU, ucs, mir, tally)
                            .Where(l => l != null));
                    // Only the field holding the current area is described in the log note and
                    // read back afterwards.
                    if (step.Areas.Contains(run.CurrentArea))
                    {
                        laidNote = "laying › laid " + step.Areas.Count + (step.Areas.Count == 1 ? " area" : " areas")
                            + ": " + choice.Dir + (choice.Dir == "custom" || choice.Dir == "hand"
                                    ? " " + choice.DirValue.ToString("0.##", CultureInfo.InvariantCulture) + "°" : "")
                            + " · start " + choice.Start
                            + " · UCS " + ucs.ToString("0.##", CultureInfo.InvariantCulture) + "°" + (mir < 0 ? " (mirrored)" : "")
                            + " · " + (choice.TrueSize ? "at true size" : "as a hatch");
                        laidId = lay.Areas[0].Id;
                    }
                }
            }) || plan == null)
            { LayRun.Say(s.Ed, "Lay did not go through: nothing written (the command line above says why)."); return; }

            // the evidence line for a wrong-looking result: what was actually written as the
            // laid area's hatch
            if (laidNote != null)
                try
                {
                    // The read-back runs in its own transaction after the main one has committed;
                    // a failure here is only logged, the lay stands.
                    using (var tr = s.Db.TransactionManager.StartTransaction())
                    {
                        var h = tr.GetObject(laidId, OpenMode.ForRead) as Hatch;
                        if (h != null)
                            laidNote += " → its hatch now " + h.PatternName + " at "
                                + (h.PatternAngle * 180 / Math.PI).ToString("0.##", CultureInfo.InvariantCulture) + "°";
                        tr.Commit();
                    }
                }
                catch (System.Exception e) { LandscapeSuite.Core.Fault.Note("LayRunWriter — the laid hatch was not read back for the log", e); }

            // after the commit — nothing here may roll the bands back, and the writes are quiet
            if (laidNote != null) HatchTagLog.Line(laidNote);
            // The band message uses plan.Band's kind; after a redraw the band actually written
            // came from the rebuilt plan, whose kind is not reread here.
            if (band != null)
                LayRun.Say(s.Ed, plan.Band.Kind == LayWriteKind.BandRemove
                    ? "the band taken away — " + band.Grown + (band.Grown == 1 ? " area" : " areas")
                        + " grown back to the outline."
                    : (band.Borders == 1 ? "the band" : band.Borders + " bands") + " placed — "
                    + band.BandObjects + " band " + (band.BandObjects == 1 ? "hatch" : "hatches") + ", "
                    + band.Shrunk + (band.Shrunk == 1 ? " field" : " fields") + " on the band's line.");
            // what was taken is said in the shape takes' own lines
            if (shapes != null)
                foreach (var l in shapes.Lines) LayRun.Say(s.Ed, l);
            foreach (var l in lines) LayRun.Say(s.Ed, l);
            // the shape takes the engine left to the next lay: held, not absorbed
            foreach (var st in plan.Steps.Where(x => !x.Writes && x.Kind == LayWriteKind.ShapesHeld))
                LayRun.Say(s.Ed, st.Words);
            var areaCount = run.Areas.Count;
            // The summary is shown only when the run covers more than one area.
            if (areaCount > 1) LayRun.Say(s.Ed, LayPlacer.Summary(areaCount, plan.Fields.Count(), tally));
            LayRun.Say(s.Ed, LayingWrite.Said(plan));
            if (fresh)
            {
                var apply = run.TrueSize;
                var pieces = s.Facts != null ? s.Facts.Pieces : 0;
                // Without facts the piece count is 0 and is reported as an estimate.
                var est = s.Facts == null || s.Facts.Estimated;
                LayRun.Say(s.Ed, LayingNewArea.Laid(s.PaveName, freshCount, freshM2, pieces, est, apply));
            }
            // the paving's look follows what was laid — once, after the write, quiet:
            // a failure here is not a lost lay
            if (tally.Laid + tally.Back > 0 || band != null)
                try { var look = LandscapeSuite.Drawing.Presentation.PresEngine.FollowLine(); if (look != null) LayRun.Say(s.Ed, look); }
                catch (System.Exception e) { LandscapeSuite.Core.Fault.Note("LayRunWriter — the paving's look did not follow", e); }
        }

        // the border's writing — the outlines' own copies and the band's own entities, in one transaction
        public static void WriteBorder(LayRunSession s)
        {
            var run = s.Run;
            // A reason not to lay stops the command before anything is opened.
            var why = LayingBorder.WhyNotLay(run, s.Facts);
            if (why != null) { LayRun.Say(s.Ed, why + " — nothing written."); return; }
            // The band needs a scene and at least one paving in the draft; without them nothing is
            // written.
            if (!s.EnsureScene() || s.Draft == null || s.Draft.Lays.Count == 0)
            { LayRun.Say(s.Ed, "the band could not be worked out round these outlines: nothing written."); return; }
            s.SyncDraft();
            BorderDraw.Outcome band = null;
            var written = new List<string>();
            if (!LandscapeSuite.Core.CommandBridge.RunInDocument((doc, tr) =>
            {
                var db = doc.Database;
                var blay = s.BandLayer(tr, db);
                // The outlines' copies go onto the band layer first; HostMap then reads that same
                // layer for the outlines the band turns round.
                written = s.WriteOutlines(tr, db, blay);
                var hosts = s.HostMap(tr, db, blay);                 // the other outlines the band turns round
                band = BorderDraw.Commit(tr, db, s.Draft, s.Scene.Ids, s.MmPerU, hosts);
            }) || band == null)
            { LayRun.Say(s.Ed, "the band did not go through: nothing written (the command line above says why)."); return; }
            // Kept only after a successful commit, so a failed band keeps no seat.
            s.KeepSeatBand();
            var traced = s.Hosts.Values.Count(h => h.Kind == BorderHostKind.Traced);
            LayRun.Say(s.Ed, LayingBorder.Laid(s.BandWords(), s.RoundWords(), run.Band.Sits,
                band.LengthM, band.Pieces, band.Cut, band.Hosted, traced));
            foreach (var w in written) LayRun.Say(s.Ed, w);
            if (band.Shrunk > 0) LayRun.Say(s.Ed, band.Shrunk + (band.Shrunk == 1
                ? " paving's field sits" : " pavings' fields sit") + " on the band's line (your outline stays where it is).");
            HatchTagLog.Line("border › laid " + band.Borders + " band(s), "
                + band.BandObjects + " hatch(es), " + band.RoundHosts + " round outlines not ours ("
                + band.Hosted + " hosted), " + band.Shrunk + " field(s) shrunk");
            try { var look = LandscapeSuite.Drawing.Presentation.PresEngine.FollowLine(); if (look != null) LayRun.Say(s.Ed, look); }
            catch (System.Exception e) { LandscapeSuite.Core.Fault.Note("LayRunWriter — the band's look did not follow", e); }
        }
    }           // class LayRunWriter
}               // namespace LandscapeSuite.Drawing.Laying
