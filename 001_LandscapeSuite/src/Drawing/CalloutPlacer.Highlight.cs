/*
 * Highlights suspect entities and faulty hatches, clears those highlights when Esc is pressed,
 * supplies rectangle and segment tests for placing callouts, and reads and writes the bed-tag
 * stamps kept in XData. Both highlighters gather object ids inside a read lock and a transaction,
 * then hand them to Lights.Show with a chip caption. Esc handling shares _flags, _escWatch,
 * _escHooked and _escClearOwed. A 150 ms timer and a PreTranslateMessage hook both feed
 * ClearOnIdle, which does the clearing on the host's next Idle event. Bed membership is rebuilt
 * from the stamp, the fill record in the named-objects dictionary and the current claims.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using AcGeom = Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Windows;
using WinForms = System.Windows.Forms;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        // ─────────────────────────────────────────────────────────────────────────
        // HIGHLIGHTER
        // ─────────────────────────────────────────────────────────────────────────

        public static int HighlightSuspects(
            Document doc, List<ObjectId> ids, LightCase c, string row,
            IList<AcGeom.Point2d[]> rims, int rimCount, out List<Point3d> pts)
        {
            // The out list is set before any early return, so callers always get a list. A null
            // ids list is treated as empty. The method returns 0 when there is no document, or
            // when there are neither ids nor rims.
            pts = new List<Point3d>();
            ids = ids ?? new List<ObjectId>();
            bool haveRims = rims != null && rims.Count > 0;
            if (doc == null || (ids.Count == 0 && !haveRims)) return 0;
            // Without rims, rimCount is forced to 0 so that neither the chip total nor the count
            // adjustment below includes rims that are absent.
            if (!haveRims) rimCount = 0;

            var left = new List<ObjectId>();
            int put;
            try
            {
                // SweepFlags sits inside the try, so if it throws, the scan below is skipped and
                // only the rims reach Show.
                SweepFlags();
                using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (var id in ids)
                    {
                        Entity ent = null;
                        // Ids that fail to open, are not entities, or are erased are dropped. Only
                        // the survivors add fit points and go into left, so the chip total counts
                        // live entities only.
                        try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                        if (ent == null || ent.IsErased) continue;
                        FitPointsOf(ent, tr, pts);
                        left.Add(id);
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Fault.Note("CalloutPlacer.HighlightSuspects", ex); }

            // Rim vertices are appended after the entity points with Z set to 0, and null rims are
            // skipped. This runs even when the transaction above failed.
            if (haveRims)
                foreach (var rim in rims)
                    if (rim != null)
                        foreach (var p in rim)
                            pts.Add(new Point3d(p.X, p.Y, 0.0));

            put = 0;
            int total = left.Count + rimCount;
            // MissingTagsShow gets the missing-tags chip; every other case gets the row's chip.
            // Both receive the combined total.
            string prose = (c == LandscapeSuite.Core.LightCase.MissingTagsShow)
                ? LightLook.MissingChip(total)
                : LightLook.ShowChip(row, total);
            // When rims were passed and Show placed something, one is taken off and rimCount is
            // added. For example, Show returning 4 with rimCount 3 gives 4 − 1 + 3 = 6. A failing
            // Show leaves put at 0.
            try { put = Lights.Show(doc, left, c, prose, null, haveRims ? rims : null); if (haveRims && put > 0) put = put - 1 + rimCount; }
            catch (System.Exception ex) { Fault.Note("CalloutPlacer.HighlightSuspects — the Show", ex); }
            return put;
        }

        public static int HighlightBadHatches()
        {
            int put = 0;
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return 0;
                var left = new List<ObjectId>();
                using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    // Only model space is scanned. A hatch is kept when it carries a non-empty
                    // block id and CountEngine judges it bad.
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                    {
                        Hatch h;
                        // Objects that cannot be opened are skipped, and anything that is not a
                        // Hatch comes back null and is ignored.
                        try { h = tr.GetObject(id, OpenMode.ForRead) as Hatch; } catch { continue; }
                        string block;
                        if (h != null && LandscapeSuite.Drawing.HatchPlacer.TryReadBlockId(h, out block)
                            && !String.IsNullOrEmpty(block) && CountEngine.IsBadHatch(h)) left.Add(id);
                    }
                    tr.Commit();
                }
                // The hatches are shown under HealthShow even when none were found, with a caption
                // built from the word "fault" and the count. Any exception leaves put at 0.
                put = Lights.Show(doc, left, LandscapeSuite.Core.LightCase.HealthShow,
                    LightLook.ShowChip(DeltaFamily.Word("fault"), left.Count), null);
            }
            catch (System.Exception ex) { Fault.Note("CalloutPlacer.HighlightBadHatches", ex); }
            return put;
        }

        /// <summary>Watch for Esc and clear (call on tool start; idempotent).</summary>
        internal static void WatchEscToClear()
        {
            try
            {
                // The timer is created only once. On each tick, it stops and unhooks everything
                // when nothing is flagged and Lights.EscUp is false. Otherwise, an owed clear or a
                // fresh Esc press stops it and defers the clear to Idle.
                if (_escWatch == null)
                {
                    _escWatch = new WinForms.Timer { Interval = 150 };
                    _escWatch.Tick += (s, e) =>
                    {
                        if (_flags.Count == 0 && !Lights.EscUp) { _escWatch.Stop(); _escClearOwed = false; UnhookEscKey(); return; }
                        if (_escClearOwed || EscPressed()) { _escWatch.Stop(); ClearOnIdle(); }
                    };
                }
                // The hook and the timer are armed only while there is something to clear. Calling
                // this again while the timer runs leaves a single timer.
                if (_flags.Count > 0 || Lights.EscUp) { HookEscKey(); _escWatch.Start(); }
            }
            catch { }
        }

        private static void HookEscKey()
        {
            if (_escHooked) return;
            // _escHooked is set only after the subscription succeeds, so a failure leaves Esc
            // detection to the EscPressed poll in the tick handler.
            try { AcApp.PreTranslateMessage += EscKey; _escHooked = true; }
            catch (System.Exception ex) { Fault.Note("CalloutPlacer.HookEscKey — Esc is watched by the poll only", ex); }
        }
        private static void UnhookEscKey()
        {
            if (!_escHooked) return;
            // The flag is reset even if unsubscribing throws, so a later HookEscKey can subscribe
            // again.
            try { AcApp.PreTranslateMessage -= EscKey; } catch { }
            _escHooked = false;
        }

        private static void EscKey(object sender, PreTranslateMessageEventArgs e)
        {
            try
            {
                // The message hook only records that a clear is owed and restarts the timer if it
                // had stopped. The clearing itself runs from the tick and Idle path, not inside
                // message handling.
                if (AuditRules.IsEscKeyDown(e.Message.message, (long)e.Message.wParam))
                {
                    if (_flags.Count > 0 || Lights.EscUp) { _escClearOwed = true; if (_escWatch != null && !_escWatch.Enabled) _escWatch.Start(); }
                }
            }
            catch { }
        }

        /// <summary>Clears on the host's Idle event. One-shot, unhooked on arrival; the poll re-arms if work is still owed.</summary>
        private static void ClearOnIdle()
        {
            EventHandler h = null;
            h = (s, e) =>
            {
                // Unsubscribing first makes the handler run once per ClearOnIdle call.
                try { AcApp.Idle -= h; } catch { }
                // While the host is busy, the clear stays owed and the timer restarts. Its next
                // tick sees _escClearOwed and calls ClearOnIdle again.
                if (Quiescence.Busy()) { _escClearOwed = true; try { if (_escWatch != null) _escWatch.Start(); } catch { } return; }
                _escClearOwed = false;
                ClearHighlights();
                Lights.ClearEsc();
                ForgetSpacingWhy();
                // The key hook is dropped once nothing is flagged and Lights.EscUp is off, which
                // matches the tick handler's stop condition.
                if (_flags.Count == 0 && !Lights.EscUp) UnhookEscKey();
            };
            // In that fallback, only ClearHighlights runs. Lights.ClearEsc and ForgetSpacingWhy
            // are not called there.
            try { AcApp.Idle += h; } catch { ClearHighlights(); }   // no idle to wait for — sweep now
        }

        // ─────────────────────────────────────────────────────────────────────────
        // GEOMETRY
        // ─────────────────────────────────────────────────────────────────────────

        private static double[] RectAt(Point3d c, double hw, double hh) { return new double[] { c.X - hw, c.Y - hh, c.X + hw, c.Y + hh }; }

        // Shrink a rect about its own centre by factor f (0.8 = the 80% box width/height).
        private static double[] ShrinkRect(double[] r, double f)
        {
            // For example, [0, 0, 10, 4] with f 0.8 has centre (5, 2), hw 4 and hh 1.6, which
            // gives [1, 0.4, 9, 3.6].
            double cx = (r[0] + r[2]) / 2.0, cy = (r[1] + r[3]) / 2.0;
            double hw = (r[2] - r[0]) / 2.0 * f, hh = (r[3] - r[1]) / 2.0 * f;
            return new double[] { cx - hw, cy - hh, cx + hw, cy + hh };
        }

        private static double[] RectOfExtents(Extents3d e)
        {
            return new double[] { e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y };
        }

        private static bool RectsOverlap(double[] a, double[] b)
        {
            // The comparisons are strict, so rects that only share an edge do not overlap. For [0,
            // 0, 2, 2] and [2, 0, 4, 2], the test 2 < 2 fails.
            return a[0] < b[2] && a[2] > b[0] && a[1] < b[3] && a[3] > b[1];
        }

        // Does rectangle r overlap ANY rect in the list?
        private static bool OverlapsAny(double[] r, List<double[]> rects)
        {
            foreach (double[] b in rects) if (RectsOverlap(r, b)) return true;
            return false;
        }

        private static bool PtInRect(double x, double y, double[] r)
        {
            // The test is inclusive, so a point on the border counts as inside.
            return x >= r[0] && x <= r[2] && y >= r[1] && y <= r[3];
        }

        // Does segment a–b cross rectangle r (end inside, or a side crossed)?
        private static bool SegHitsRect(Point3d a, Point3d b, double[] r)
        {
            // Only the end point is tested here. The callers test the start themselves.
            if (PtInRect(b.X, b.Y, r)) return true;          // END inside the rect (start may not be)
            var c1 = new AcGeom.Point2d(r[0], r[1]); var c2 = new AcGeom.Point2d(r[2], r[1]);
            var c3 = new AcGeom.Point2d(r[2], r[3]); var c4 = new AcGeom.Point2d(r[0], r[3]);
            var p = new AcGeom.Point2d(a.X, a.Y); var q = new AcGeom.Point2d(b.X, b.Y);
            // The sides go through the strict SegSeg test, so a segment that only touches a corner
            // or runs along a side does not count as crossing.
            return SegSeg(p, q, c1, c2) || SegSeg(p, q, c2, c3) ||
                   SegSeg(p, q, c3, c4) || SegSeg(p, q, c4, c1);
        }

        // Does the leader a–b cross any of the rects (start or end inside a rect, or a side crossed)?
        private static bool LeaderCrosses(Point3d a, Point3d b, List<double[]> rects)
        {
            foreach (var r in rects)
            {
                // The start is checked here because SegHitsRect only tests the end point.
                if (PtInRect(a.X, a.Y, r)) return true;
                if (SegHitsRect(a, b, r)) return true;
            }
            return false;
        }

        // Does the leader a–b overlap ANY of the (already padded) rects — either the straight chord
        // crosses it, or an end sits INSIDE it?
        private static bool SegHitsRectAny(Point3d a, Point3d b, List<double[]> rects)
        {
            foreach (var r in rects)
                if (PtInRect(a.X, a.Y, r) || SegHitsRect(a, b, r)) return true;
            return false;
        }

        // Does the leader a–b cross ANY of the given segments (proper crossing)?
        private static bool SegHitsAnySeg(Point3d a, Point3d b, List<Point3d[]> segs)
        {
            var p = new AcGeom.Point2d(a.X, a.Y); var q = new AcGeom.Point2d(b.X, b.Y);
            foreach (var s in segs)
            {
                var s1 = new AcGeom.Point2d(s[0].X, s[0].Y); var s2 = new AcGeom.Point2d(s[1].X, s[1].Y);
                if (SegSeg(p, q, s1, s2)) return true;
            }
            return false;
        }

        // Does rect r overlap any of the segments (either endpoint inside, or a segment crosses a rect edge)?
        private static bool RectHitsAnySeg(double[] r, List<Point3d[]> segs)
        {
            foreach (var s in segs)
            {
                // Both endpoints are tested, since SegHitsRect would miss a segment whose start
                // alone lies inside.
                if (PtInRect(s[0].X, s[0].Y, r) || PtInRect(s[1].X, s[1].Y, r)) return true;
                if (SegHitsRect(s[0], s[1], r)) return true;
            }
            return false;
        }

        private static double Cross(AcGeom.Point2d o, AcGeom.Point2d p, AcGeom.Point2d q)
        {
            // This is the Z of (p − o) × (q − o), positive when q lies left of the ray o→p. For
            // example, o (0, 0), p (1, 0) and q (0, 1) give 1.
            return (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        }

        private static bool SegSeg(AcGeom.Point2d p1, AcGeom.Point2d p2, AcGeom.Point2d p3, AcGeom.Point2d p4)
        {
            // Each segment must strictly straddle the other's line. For (0, 0)–(2, 2) against (0,
            // 2)–(2, 0), d1 = −4 and d2 = 4. Touching or collinear cases give a zero and return
            // false.
            double d1 = Cross(p3, p4, p1), d2 = Cross(p3, p4, p2);
            double d3 = Cross(p1, p2, p3), d4 = Cross(p1, p2, p4);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        private static double DistSq(Point3d a, Point3d b)
        {
            // Z is ignored, and the squared value lets callers compare distances without taking a
            // square root.
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        // SHORTEST angular difference between two angles (rad), in [0, π].
        private static double AngDiff(double a, double b)
        {
            // For example, a = 0.1 and b = 6.2 give d = 6.1, which is more than π, so the result
            // is 2π − 6.1 ≈ 0.183.
            double d = Math.Abs(a - b) % (2.0 * Math.PI);
            return d > Math.PI ? (2.0 * Math.PI - d) : d;
        }

        // Representative point of an entity (block insertion → its position; else its midpoint).
        private static Point3d EntityPoint(Entity ent)
        {
            var br = ent as BlockReference;
            if (br != null) return br.Position;
            var c = ent as Curve;
            // Hatches are kept out of the curve path. For other curves, the point at half of the
            // total length (the distance at EndParam) is used.
            if (c != null && !(ent is Hatch))
            {
                // If the length lookup fails, the code falls through to the centre of the extents.
                try { double d = c.GetDistanceAtParameter(c.EndParam) / 2.0; return c.GetPointAtDist(d); }
                catch { }
            }
            try
            {
                // The throw sends the no-extents case into the catch, which returns
                // Point3d.Origin.
                Extents3d e; if (!LandscapeSuite.Core.SafeExtents.TryGet(ent, out e)) throw new InvalidOperationException("no extents");
                return new Point3d((e.MinPoint.X + e.MaxPoint.X) / 2.0,
                                   (e.MinPoint.Y + e.MaxPoint.Y) / 2.0,
                                   (e.MinPoint.Z + e.MaxPoint.Z) / 2.0);
            }
            catch { return Point3d.Origin; }
        }

        internal static void SweepList(List<Flag> list)
        {
            // A null or empty list returns without touching the transient manager, and any failure
            // during the sweep is swallowed.
            if (list == null || list.Count == 0) return;
            try
            {
                var tm = TransientManager.CurrentTransientManager;
                var empty = new IntegerCollection();
                Sweep(list, tm, empty);
            }
            catch { }
        }

        internal static int MarkAmber(Document doc, IList<ObjectId> ids)
        {
            // Both markers wrap Lights.Judged with a fixed case. Any exception is logged and
            // reported as 0 marked.
            try { return Lights.Judged(doc, ids, LandscapeSuite.Core.LightCase.PastLimits); }
            catch (System.Exception ex) { Fault.Note("CalloutPlacer.MarkAmber", ex); return 0; }
        }

        internal static int MarkNoRoom(Document doc, IList<ObjectId> ids)
        {
            try { return Lights.Judged(doc, ids, LandscapeSuite.Core.LightCase.Touching); }
            catch (System.Exception ex) { Fault.Note("CalloutPlacer.MarkNoRoom", ex); return 0; }
        }

        /// <summary>Read a tag's XDATA stamp.</summary>
        internal static LandscapeSuite.Core.BedTagLaw.Stamp ReadBedStamp(Entity e)
        {
            var strings = new List<string>();
            try
            {
                // Only ASCII-string entries are collected, in their stored order, so the
                // registered-app name is skipped and the "TAG" marker comes first. A null entity
                // or a read failure passes an empty list to BedTagLaw.Read.
                ResultBuffer xd = (e == null) ? null : e.GetXDataForApplication(GroupAppName);
                if (xd != null)
                {
                    var it = xd.GetEnumerator();
                    while (it.MoveNext())
                    {
                        var tv = it.Current;
                        if (tv.TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                            strings.Add(tv.Value as string);
                    }
                }
            }
            catch { }
            return LandscapeSuite.Core.BedTagLaw.Read(strings);
        }

        /// <summary>Is this entity a bed tag at all — by its stamp.</summary>
        internal static bool IsBedTag(Entity e) { return ReadBedStamp(e).IsBed; }

        /// <summary>Writes a stamp onto a tag as XData and refreshes the tag's origin stamp.</summary>
        internal static bool StampBed(Entity tag, Database db, Transaction tr, LandscapeSuite.Core.BedTagLaw.Stamp s)
        {
            // Only a stamp that reports IsBed is written. Null or non-bed input returns false
            // without writing.
            if (tag == null || s == null || !s.IsBed) return false;
            try
            {
                // The application must be registered before XData naming it can be set.
                EnsureRegApp(db, tr, GroupAppName);
                // The layout is the app name, then the "TAG" marker, then the strings from
                // BedTagLaw.Write in order, matching what ReadBedStamp collects.
                var vals = new List<TypedValue>
                {
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, GroupAppName),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, "TAG")
                };
                foreach (string str in LandscapeSuite.Core.BedTagLaw.Write(s))
                    vals.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, str));
                bool ok = LandscapeSuite.Core.XDataGuard.Set(tag, new ResultBuffer(vals.ToArray()), "a bed tag's stamp");
                // The origin stamp is refreshed even when Set reports false, and that result is
                // still what the method returns.
                TagOriginStamp.Fresh(tag, db, tr);
                return ok;
            }
            catch (System.Exception ex) { Fault.Note("CalloutPlacer.StampBed", ex); return false; }
        }

        /// <summary>THE BED'S LIVE RECORD, OFF ITS NAME — the dictionary the drawing keeps, the entry under the name. Null when there is none.</summary>
        internal static FillRecord BedRecord(Database db, Transaction tr, string name)
        {
            if (db == null || tr == null || string.IsNullOrEmpty(name)) return null;
            try
            {
                // The lookup path is named-objects dictionary, then the LS_FILLS dictionary, then
                // the entry under the bed's name as an Xrecord. A miss at any step returns null.
                var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!named.Contains("LS_FILLS")) return null;
                var store = (DBDictionary)tr.GetObject(named.GetAt("LS_FILLS"), OpenMode.ForRead);
                if (!store.Contains(name)) return null;
                var rec = tr.GetObject(store.GetAt(name), OpenMode.ForRead) as Xrecord;
                return rec == null ? null : FillRecord.Read(name, rec);
            }
            catch (System.Exception ex) { Fault.Note("CalloutPlacer.BedRecord", ex); return null; }
        }

        /// <summary>THE PLANTS STILL UNDER A BED, RECORDED AT THE TIME, AS HANDLE↔BLOCK. Erased plants, plants of another drawing
        /// and plants without a block id fall away here.</summary>
        internal static List<System.Collections.Generic.KeyValuePair<string, string>> BedAlive(Database db, Transaction tr, FillRecord rec)
        {
            var outp = new List<System.Collections.Generic.KeyValuePair<string, string>>();
            if (rec == null) return outp;
            foreach (ObjectId id in rec.Plants)
            {
                try
                {
                    // Plants from another database are skipped, as are null or erased ids, before
                    // anything is opened in this transaction.
                    if (id.IsNull || id.IsErased || id.Database != db) continue;
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null || br.IsErased) continue;
                    string blk; if (!HatchPlacer.TryReadBlockId(br, out blk)) continue;
                    // Handles are keyed as strings, and a null block id becomes an empty string.
                    outp.Add(new System.Collections.Generic.KeyValuePair<string, string>(br.Handle.ToString(), blk ?? ""));
                }
                catch { /* one soft entity never sinks the rest */ }
            }
            return outp;
        }

        /// <summary>Recomputes this bed's member set from the drawing, from the plants its record still holds and the current claims.</summary>
        internal static List<string> BedMembers(Database db, Transaction tr, LandscapeSuite.Core.BedTagLaw.Stamp s)
        {
            if (s == null || !s.IsBed) return new List<string>();
            // A null or non-bed stamp yields an empty list. Otherwise, the live plants of the
            // named record are combined with ClaimsFor.
            return LandscapeSuite.Core.BedTagLaw.Expected(s, BedAlive(db, tr, BedRecord(db, tr, s.Bed)), ClaimsFor(db, tr));
        }

        /// <summary>The bed's CURRENT membership as the drawing stands now. When a transaction is already running it is
        /// used as-is; when none is, an open-close transaction is used for the read.</summary>
        private static List<string> BedMembersNow(Entity tag, LandscapeSuite.Core.BedTagLaw.Stamp s)
        {
            try
            {
                Database db = tag.Database;
                if (db == null) return new List<string>();
                // A running top transaction is reused so the read sees objects as already opened
                // there. Otherwise, an open-close transaction is started.
                var top = db.TransactionManager.TopTransaction;
                if (top != null) { return BedMembers(db, top, s); }
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // This branch supplies BedClaims(db, tr, null) as the claims, while the
                    // top-transaction branch goes through BedMembers and ClaimsFor. A null tag or
                    // stamp throws, which the catch turns into an empty list.
                    var outp = LandscapeSuite.Core.BedTagLaw.Expected(s, BedAlive(db, tr, BedRecord(db, tr, s.Bed)), BedClaims(db, tr, null));
                    tr.Commit();
                    return outp;
                }
            }
            catch (System.Exception ex) { Fault.Note("CalloutPlacer.BedMembersNow", ex); return new List<string>(); }
        }
    }
}
