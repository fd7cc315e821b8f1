using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using KerbRule = LandscapeSuite.Core.Kerbs.KerbRule;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;

namespace LandscapeSuite.Drawing.Kerbs
{
    /// <summary>
    /// On a Wall: pick a wall run the suite laid and stand a fence down its
    /// middle, set off from the wall's line, hosted by the wall when the fence
    /// follows it.
    /// </summary>
    public static class KerbOnWall
    {
        public static bool IsBusy { get; private set; }

        /// <summary>Asks for wall runs one after another, each lay its own undo
        /// step, until Enter; onDone gets the count and the length laid.</summary>
        public static void Pick(KerbEdgeRun.Ask ask, System.Action<int, double> onDone = null)
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null || ask == null || ask.Item == null)
            { onDone?.Invoke(0, 0); return; }
            // Failing to focus the drawing view is ignored; the pick still runs.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            _ = AcApp.DocumentManager.ExecuteInCommandContextAsync(async _ =>
            {
                // IsBusy is set inside the command context and cleared in its finally, so it spans
                // the whole pick loop.
                IsBusy = true;
                var ed = doc.Editor; var db = doc.Database;
                int made = 0; double len = 0;
                try
                {
                    bool more;
                    do
                    {
                        // Each pick gets its own undo group, closed in the finally even when
                        // OneNow throws, so one Ctrl+Z undoes one fence.
                        var txn = await LandscapeSuite.Core.UndoGroup.Open(ed);
                        int got = 0; double l = 0;
                        try { more = OneNow(doc, ask, out got, out l); }
                        finally { await LandscapeSuite.Core.UndoGroup.Close(ed, txn); }
                        // Totals grow only after the group is closed; a throw skips this and ends
                        // the loop through the catch below.
                        made += got; len += l;
                    } while (more);
                }
                catch (System.Exception e) { LandscapeSuite.Core.Fault.Note("KerbOnWall.Pick", e); ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " On a Wall stopped: " + e.Message + "\n"); }
                finally { IsBusy = false; try { AcApp.UpdateScreen(); } catch { } }
                // onDone runs after IsBusy is cleared, and anything it throws is swallowed so the
                // command context is not broken.
                if (onDone != null) try { onDone(made, len); } catch { }
            }, /*state*/ null);
        }

        /// <summary>One pick of a wall run and one fence laid on it. False when
        /// the pick ends the loop.</summary>
        private static bool OneNow(Autodesk.AutoCAD.ApplicationServices.Document doc,
            KerbEdgeRun.Ask ask, out int made, out double length)
        {
            made = 0; length = 0;
            var ed = doc.Editor; var db = doc.Database;
            var pr = new PromptEntityOptions("\n" + LandscapeSuite.Core.Brand.LinePrefix + " On a Wall · "
                + ask.Item.Name + " — select the wall run it stands on (its line or its pieces), Enter when done: ");
            pr.SetRejectMessage("\nPick a wall run's line or its pieces.");
            pr.AddAllowedClass(typeof(Curve), false);
            pr.AddAllowedClass(typeof(BlockReference), false);   // a wall's pieces count as the wall too
            pr.AllowNone = true;
            var res = ed.GetEntity(pr);
            // Cancel ends the loop just as Enter does.
            if (res.Status != PromptStatus.OK) return false;   // Enter ends it, the usual pick loop

            LandscapeSuite.Core.Placing.RunRecord wall = null;
            KerbRule wallRule = null;
            string rejected = null;
            using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var h = KerbRun.RunIdOf(tr.GetObject(res.ObjectId, OpenMode.ForRead));
                wall = h.Length == 0 ? null : RunRecords.Read(db, tr, h);
                if (wall == null || wall.Kind != "kerb")
                    rejected = "that is not a run laid by the suite: pick a wall run.";
                else
                {
                    wallRule = LandscapeSuite.Core.Kerbs.KerbRule.Parse(wall.Extra);
                    if (!string.Equals(LandscapeSuite.Core.HardKind.RunSort(wallRule.ItemId, wallRule.PickedKey),
                        "Wall", System.StringComparison.OrdinalIgnoreCase))
                        rejected = "that run is "
                            + LandscapeSuite.Core.HardKind.RunNoun(LandscapeSuite.Core.HardKind.RunSort(wallRule.ItemId, wallRule.PickedKey))
                            + ", not a wall: a fence stands only on a wall.";
                }
                // The transaction only reads, and it is committed rather than aborted once the
                // reads are done.
                tr.Commit();
            }
            // A wrong pick only reports and returns true, so the loop asks again instead of
            // ending.
            if (rejected != null) { HostedRuns.Say(ed, rejected); return true; }

            // The fence goes down the middle of the wall: without fence values
            // that is the wall's offset plus half its thickness, otherwise the
            // fence values say where it sits. A negative answer flips the side.
            var ff = FenceValsFor(ask);
            double offMm = ff == null ? CentreOf(wallRule)
                : LandscapeSuite.Core.SiteElements.FenceTab.LineOffMm(ff.Sits, ff.WallFix, ff.FromFaceMm, wallRule.OffsetMm, ThickOf(wallRule));
            // A negative offset puts the fence on the wall's other side. For example, −50 mm on
            // side 1 gives side −1 with a centre of 50 mm.
            int sideNow = offMm < 0 ? -wallRule.Side : wallRule.Side;
            double centreMm = System.Math.Abs(offMm);
            // Without fence values the fence always follows its wall.
            bool follows = ff == null || ff.FollowsWall;
            double mmPerU = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db);
            // Zero, a negative or a NaN scale falls back to one millimetre per unit, so the offset
            // division below stays finite.
            if (!(mmPerU > 0)) mmPerU = 1;
            var moves = new LandscapeSuite.Core.LayerMoveFailures();
            double lenU = 0; int n = 0;
            string wallName = wall.Name ?? "the wall";

            if (!LandscapeSuite.Core.CommandBridge.RunInDocument((d, tr) =>
            {
                var faceId = RunRecords.ByHandle(d.Database, wall.EdgeHandle);
                var face = faceId.IsNull || faceId.IsErased ? null
                    : tr.GetObject(faceId, OpenMode.ForRead) as Curve;
                if (face == null) { HostedRuns.Say(ed, wallName + "'s line is gone: nothing to stand a fence on."); return; }
                var line = MiddleOf(face, centreMm / mmPerU, sideNow);
                if (line == null) { HostedRuns.Say(ed, "the middle of " + wallName
                    + " could not be set off its line — draw the fence Along a Path on it."); return; }

                // The fence goes into the same space that owns the wall's line.
                var space = (BlockTableRecord)tr.GetObject(face.OwnerId, OpenMode.ForWrite);
                LinearPlacer.PrepareRuns(d.Database, tr, ask.Layer);
                line.SetDatabaseDefaults(d.Database);
                space.AppendEntity(line); tr.AddNewlyCreatedDBObject(line, true);
                var host = LandscapeSuite.Core.Kerbs.RunHost.ForWall(
                    ((DBObject)face).Handle.ToString(),
                    RunHostStamp.Print(d.Database, face), sideNow, centreMm);
                if (ff != null) ff.WallHandle = ((DBObject)face).Handle.ToString();
                // The host stamp is written only for a fence that follows the wall; a fence that
                // stays put carries none.
                if (follows) RunHostStamp.Write(d.Database, tr, line, host);
                if (!KerbRun.LayNew(d.Database, tr, line, ask,
                        follows ? host : null, "onwall",
                        follows ? 0 : (sideNow == 0 ? 1 : sideNow)))
                    LinearPlacer.StampRun(d.Database, tr, line, ask.Item, ask.Sym, ask.Layer, moves);
                // lenU is the run in canvas units; the drawing's own unit
                // scales it at the last step.
                lenU += LinearPlacer.CurveLength(line);
                n++;
            })) return true;
            // n stays 0 when the wall's line is gone or no middle could be set off it; those cases
            // have already been reported.
            if (n == 0) return true;

            // Canvas units are turned into job units here. For example, 12.5 units at 1000 per
            // unit give 12500.
            made = n; length = lenU * LandscapeSuite.Core.CountEngine.JobPerUnitOf(db);
            PlacingRun.RoadSay(made, length);
            PlacingRun.RoadSayWords(KerbRun.LastLive);
            HostedRuns.Say(ed, "On a Wall · " + ask.Item.Name + " on " + wallName
                + " · " + KerbRun.LastLive + " · "
                + LandscapeSuite.Core.BillUnits.Said(LandscapeSuite.Core.BillUnits.Len(length), "0.##",
                    LandscapeSuite.Core.BillUnits.LenWord())
                + (follows ? " · hosted by the wall: move it and Health says Host Moved"
                           : " · it stays where it was laid (Follow: Off)")
                + " · one Ctrl+Z takes it back.");
            if (moves.Any) HostedRuns.Say(ed, moves.Sentence("run", "runs"));
            return true;
        }

        /// <summary>The fence values set for the next run, when they were set for
        /// the asked item and variant; null otherwise.</summary>
        private static LandscapeSuite.Core.SiteElements.FenceRunVals FenceValsFor(KerbEdgeRun.Ask ask)
        {
            var nx = KerbRun.Next;
            if (nx == null || nx.Fence == null || ask == null || ask.Item == null) return null;
            if (!string.Equals(nx.FenceKey, LandscapeSuite.Core.SiteElements.FenceTab.KeyOf(ask.Item.Id, ask.VariantKey), System.StringComparison.Ordinal))
                return null;
            return nx.Fence;
        }

        /// <summary>The distance in millimetres from a wall run's line to its
        /// middle: its offset, never below zero, plus half the wall's thickness.</summary>
        private static double CentreOf(LandscapeSuite.Core.Kerbs.KerbRule wallRule)
        {
            // A negative wall offset counts as zero. For example, an offset of −20 mm on a 200 mm
            // wall gives a middle 100 mm from its line.
            return System.Math.Max(0, wallRule.OffsetMm) + ThickOf(wallRule) / 2;
        }

        /// <summary>The wall's thickness in millimetres, read from its variant's
        /// values, the kerb spec's width when those read none; zero when nothing
        /// reads, never negative.</summary>
        internal static double ThickOf(LandscapeSuite.Core.Kerbs.KerbRule wallRule)
        {
            double t = 0;
            try
            {
                string ver;
                var vals = LandscapeSuite.Data.Db.VariantValsOf(wallRule.ItemId, wallRule.PickedKey, out ver);
                t = LandscapeSuite.Core.SiteElements.SiteRead.Wall(wallRule.PickedKey, vals).T;
                // The spec width is read only when the variant's values give no positive
                // thickness. A failure in either read leaves t at zero.
                if (!(t > 0)) t = LandscapeSuite.Core.Kerbs.KerbSpec.Of(wallRule.ItemId, wallRule.PickedKey, vals).W.Value;
            }
            catch (System.Exception e)
            {
                LandscapeSuite.Core.Fault.Note("KerbOnWall — the wall's thickness was not read", e);
            }
            return System.Math.Max(0, t);
        }

        /// <summary>Rebuild a fence run's line off its wall's line, set off by the
        /// fence's own values on its record. False when the face is not a wall
        /// run or no line can be set off it.</summary>
        internal static bool Restand(Autodesk.AutoCAD.DatabaseServices.Database db,
            Transaction tr, Polyline fence, KerbRule rule, Curve wallFace)
        {
            if (fence == null || rule == null || wallFace == null) return false;
            var wallRun = KerbRun.RunIdOf(wallFace);
            var wall = wallRun.Length == 0 ? null : RunRecords.Read(db, tr, wallRun);
            if (wall == null || wall.Kind != "kerb") return false;
            var wallRule = LandscapeSuite.Core.Kerbs.KerbRule.Parse(wall.Extra);
            if (!string.Equals(LandscapeSuite.Core.HardKind.RunSort(wallRule.ItemId, wallRule.PickedKey),
                "wall", System.StringComparison.OrdinalIgnoreCase))
                return false;
            // A rule without fence values is given fresh defaults, stored on the rule, so the
            // later writes to ff persist with it.
            var ff = rule.Fence ?? (rule.Fence = new LandscapeSuite.Core.SiteElements.FenceRunVals());
            double offMm = LandscapeSuite.Core.SiteElements.FenceTab.LineOffMm(ff.Sits, ff.WallFix, ff.FromFaceMm, wallRule.OffsetMm, ThickOf(wallRule));
            int side = offMm < 0 ? -wallRule.Side : wallRule.Side;
            double mmPerU = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db);
            if (!(mmPerU > 0)) mmPerU = 1;
            using (var middle = MiddleOf(wallFace, System.Math.Abs(offMm) / mmPerU, side))
            {
                if (middle == null) return false;
                // The fence may arrive opened for read; it is opened for write before its geometry
                // is rewritten.
                if (!((DBObject)fence).IsWriteEnabled) ((DBObject)fence).UpgradeOpen();
                HostedRuns.Rewrite(fence, middle);
            }
            ff.WallHandle = ((DBObject)wallFace).Handle.ToString();
            rule.Way = "onwall";   // the line has been rebuilt off the face: say so on the record
            rule.OffsetMm = 0;
            // Side 0 is stored as 1, matching the lay in OneNow.
            rule.Side = side == 0 ? 1 : side;
            // A fence that follows its wall is hosted by it again; one told to
            // stay put loses its host stamp.
            if (ff.FollowsWall) RunHostStamp.Write(db, tr, fence, LandscapeSuite.Core.Kerbs.RunHost.ForWall(
                ((DBObject)wallFace).Handle.ToString(), RunHostStamp.Print(db, wallFace), side, System.Math.Abs(offMm)));
            else RunHostStamp.Clear(db, tr, fence);
            return true;
        }

        /// <summary>The wall's line set off by offU towards the given side (either
        /// side when side is zero), as a new polyline; a copy of the line itself
        /// when the offset is nil. Null when no offset lands on that side.</summary>
        internal static Polyline MiddleOf(Curve face, double offU, int side)
        {
            if (face == null) return null;
            // Zero, a negative or a NaN offset fails this test, so the face is only copied and no
            // offset is tried.
            if (!(offU > 1e-9)) return ToPolyline(face);

            // The side that a positive offset lands on depends on which way the curve runs, so
            // both signs are tried and the side test below picks between them.
            foreach (double d in new[] { offU, -offU })
            {
                DBObjectCollection offs = null;
                try { offs = face.GetOffsetCurves(d); } catch { offs = null; }
                if (offs == null) continue;
                Curve kept = null;
                // Only the first curve an offset yields is kept; every other object is disposed
                // here, so nothing the offset made is left undisposed.
                foreach (DBObject o in offs)
                {
                    var c = o as Curve;
                    if (kept == null && c != null) kept = c;
                    else o.Dispose();
                }
                if (kept == null) continue;
                try
                {
                    // One point at the middle of the offset tells which side of
                    // the face it lies on.
                    var mid = kept.GetPointAtDist(LinearPlacer.CurveLength(kept) / 2);
                    // With side 0 the first offset that works is taken. Otherwise its middle point
                    // must fall on the asked side, compared by sign only, so any positive side
                    // means the same side.
                    if (side == 0 || PlacingHedge.SideOf(face, mid) == System.Math.Sign(side))
                        return ToPolyline(kept);
                }
                catch { }
                finally { kept.Dispose(); }
            }
            return null;
        }

        /// <summary>A polyline copy of a polyline, line or arc, its bulges and
        /// elevation kept; null for any other curve.</summary>
        private static Polyline ToPolyline(Curve c)
        {
            var p = new Polyline();
            var pl = c as Polyline;
            if (pl != null)
            {
                for (int i = 0; i < pl.NumberOfVertices; i++)
                    p.AddVertexAt(i, pl.GetPoint2dAt(i), pl.GetBulgeAt(i), 0, 0);
                p.Closed = pl.Closed; p.Elevation = pl.Elevation; p.Normal = pl.Normal;
                return p;
            }
            var ln = c as Line;
            if (ln != null)
            {
                p.AddVertexAt(0, new Point2d(ln.StartPoint.X, ln.StartPoint.Y), 0, 0, 0);
                p.AddVertexAt(1, new Point2d(ln.EndPoint.X, ln.EndPoint.Y), 0, 0, 0);
                p.Elevation = ln.StartPoint.Z;
                return p;
            }
            var ar = c as Arc;
            if (ar != null)
            {
                // The bulge is the tangent of a quarter of the sweep. A sweep that comes out
                // negative, because the arc crosses angle zero, is wrapped by a full turn first.
                // For example, a quarter arc from 0 to π/2 gives tan(π/8), about 0.414.
                double swp = ar.EndAngle - ar.StartAngle; if (swp < 0) swp += System.Math.PI * 2;
                p.AddVertexAt(0, new Point2d(ar.StartPoint.X, ar.StartPoint.Y), System.Math.Tan(swp / 4), 0, 0);
                p.AddVertexAt(1, new Point2d(ar.EndPoint.X, ar.EndPoint.Y), 0, 0, 0);
                p.Elevation = ar.Center.Z;
                return p;
            }
            // Any other curve kind yields no line, so callers see null just as when no offset
            // lands.
            p.Dispose();
            return null;
        }

        /// <summary>Set a hosted fence back on the line off the wall it follows,
        /// restamp its host and relay it. False when the wall or the fence is gone
        /// or no line can be set off the wall.</summary>
        internal static bool Follow(Autodesk.AutoCAD.DatabaseServices.Database db,
            Transaction tr, HostedRuns.Hosted h)
        {
            var wallFace = RunHostStamp.HostOf(db, tr, h.Host.Host) as Curve;
            if (wallFace == null) return false;   // the wall is gone: the fence stands where it was laid

            double mmPerU = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db);
            if (!(mmPerU > 0)) mmPerU = 1;
            using (var middle = MiddleOf(wallFace, h.Host.CentreMm / mmPerU, h.Host.Side))
            {
                if (middle == null) return false;
                var line = tr.GetObject(h.Id, OpenMode.ForWrite) as Polyline;
                if (line == null) return false;
                HostedRuns.Rewrite(line, middle);
                // The print is updated to the wall as it is now before restamping, so the same
                // wall position does not show as moved again.
                h.Host.Print = h.PrintNow;

                RunHostStamp.Write(db, tr, line, h.Host);
                // A failed relay is only noted; the line has already moved, so Follow still
                // answers true.
                try { KerbRun.RelayOn(db, tr, line); }
                catch (System.Exception e) { LandscapeSuite.Core.Fault.Note("KerbOnWall.Follow — the fence was not laid again", e); }
            }
            return true;
        }
    }
}
