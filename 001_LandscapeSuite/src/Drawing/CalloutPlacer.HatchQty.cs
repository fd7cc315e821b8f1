/*
 * Re-measures the area quantity shown on hatch-tag multileaders and rewrites the tag text where it
 * changed, either inside one transaction or across every open drawing of a project, and works out
 * where each tag's bubble sits on the sheet. RefreshHatchTagAreasEverywhere locks each open
 * drawing, runs RefreshHatchQtyCore in its own transaction, commits, and then records the
 * drawing's tag-unit state. The bubble-geometry helpers all start from RealBubDefExt, whose
 * per-block extents are cached in _bubDefExt until ForgetBubbleSizes clears it. RealBubRect,
 * RealTagCorners and ReadTagGeom place those extents using the leader's block position, scale and
 * rotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        // Re-measures every tagged hatch in the drawing and rewrites its tag's qty attribute
        // when the measured text differs. Never moves the placement or the leader.
        private static int RefreshHatchQtyCore(Database db, Transaction tr, Ctx ctx, out bool sawQty)
        {
            // sawQty is set before the early returns so every exit path assigns it; it becomes
            // true when any stored qty text carries a unit, even if that tag is skipped later.
            sawQty = false;
            int n = 0;
            if (!HasHatchTag(db, tr)) return 0;
            Kit kit = BuildKit(db, tr, ctx.P);
            if (!kit.AnyQty) return 0;
            string unit = BillUnits.UnitOf(db);
            // The factor turns raw hatch area into the bill unit: if JobAreaPerUnitOf gives 1.0
            // and AreaFactorIn gives 0.5, a hatch measuring 200 is billed as 100.
            double perUnit = CountEngine.JobAreaPerUnitOf(db) * BillUnits.AreaFactorIn(unit);
            string word = BillUnits.AreaWordIn(unit);
            bool unread = BillUnits.UnreadIn(unit);
            foreach (ObjectId id in ModelSpace(db, tr))
            {
                MLeader ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                if (ml == null || ml.IsErased) continue;
                bool tagged;
                // A failed XData read skips the entity rather than aborting the whole refresh.
                try { tagged = ml.GetXDataForApplication("LSUITE_HTAG") != null; }
                catch { continue; }
                if (!tagged) continue;
                string oldQty = ReadCalloutQty(ml);
                // Only tags that already show a qty are rewritten; a tag with an empty qty is
                // never given one here.
                if (string.IsNullOrEmpty(oldQty)) continue;
                if (QtyCarriesUnit(oldQty)) sawQty = true;
                string tagKey, tagName;
                // Key, name, arrow and vslug are read before the write-open so StampCallout can
                // re-stamp the tag with the same values.
                if (!ReadCallout(ml, out tagKey, out tagName)) continue;
                Point3d? arrow = ReadCalloutArrow(ml);
                string vslug = ReadCalloutVSlug(ml);
                string handle = HatchTagAll.TaggedHatchHandle(ml);
                if (string.IsNullOrEmpty(handle)) continue;
                Hatch hatch = null;
                try
                {
                    // The hatch handle is stored as hex text; a malformed handle or a missing
                    // object throws here, leaving hatch null so the tag is skipped.
                    ObjectId hid = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
                    hatch = tr.GetObject(hid, OpenMode.ForRead) as Hatch;
                }
                catch { }
                if (hatch == null || hatch.IsErased) continue;
                double area = CountEngine.HatchArea(hatch, tr) * perUnit;
                // A zero or negative measured area leaves the old text in place.
                if (area <= 0.0) continue;
                string newQty = FmtQty(area, word, unread) + BedPlantsSuffix(hatch, tr);
                // Ordinal comparison means unchanged tags are never opened for write, so n counts
                // only tags whose text really changed.
                if (string.Equals(newQty, oldQty, StringComparison.Ordinal)) continue;
                // The fourth argument force-opens the leader even when it sits on a locked layer.
                MLeader wml = tr.GetObject(id, OpenMode.ForWrite, false, true) as MLeader;
                if (wml == null) continue;
                // A null attribute definition means the tag's block has no qty attribute, so there
                // is nothing to write.
                ObjectId qtyDef = kit.ForTag(wml).QtyAttDef;
                if (qtyDef.IsNull) continue;
                // Rotation is saved before the attribute write and put back afterwards; a failure
                // while restoring it is ignored.
                double rot = wml.BlockRotation;
                SetOneAttr(wml, tr, qtyDef, newQty);
                try { wml.BlockRotation = rot; } catch { }
                StampCallout(wml, db, tr, tagKey, tagName, newQty, arrow, vslug);
                WornPrimeQty(wml.ObjectId, newQty);
                n++;
            }
            return n;
        }

        // Refreshes the tagged hatches' qty tags in every open drawing of the project;
        // closed drawings are reported and left unwritten.
        public static int RefreshHatchTagAreasEverywhere(string projectId,
            out List<string> report)
        {
            report = new List<string>();
            int n = 0;
            // -1 is returned both when busy and when the project register cannot be read, keeping
            // it apart from a valid count of 0.
            if (IsBusy) return -1;
            List<ProjectDrawing> recs;
            Ctx ctx;
            HashSet<string> seen;
            try
            {
                recs = Db.GetProjectDrawings(projectId);
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPlacer.RefreshEverywhere/register", ex);
                return -1;
            }
            ctx = LoadCtx(false);
            // Paths are compared case-insensitively after normalising, so records "C:\a\B.dwg" and
            // "c:\A\b.dwg" are processed once.
            seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ProjectDrawing r in recs)
            {
                if (r == null || string.IsNullOrEmpty(r.Path)) continue;
                // If the path cannot be normalised, the raw stored path is used instead.
                string path; try { path = System.IO.Path.GetFullPath(r.Path); } catch { path = r.Path; }
                if (!seen.Add(path)) continue;
                string label = System.IO.Path.GetFileName(path);
                if (!System.IO.File.Exists(path)) { report.Add("✗ " + label + " — file not found"); continue; }
                // A null result means the drawing is not open in the editor and falls through to
                // the closed-drawing report.
                var open = DrawingFactsReader.OpenDocFor(path);
                if (open != null)
                {
                    string openUnit = UnitOf(open.Database, path);
                    // A non-null unit result means the drawing is reported and skipped without any
                    // write.
                    if (openUnit != null) { report.Add("✗ " + label + " — declares " + openUnit + ", left alone: fix its unit first (Health)"); continue; }
                    try
                    {
                        int c; bool sawOwn;
                        // The document lock is held for the whole transaction that writes its
                        // tags.
                        using (open.LockDocument())
                        {
                            using (Transaction tr = open.Database.TransactionManager.StartTransaction())
                            {
                                c = RefreshHatchQtyCore(open.Database, tr, ctx, out sawOwn);
                                tr.Commit();
                            }
                        }
                        // Drawings that changed are marked pending; unchanged ones only get their
                        // unit fact stamped, and both calls receive whether a unit-bearing qty was
                        // seen.
                        if (c > 0) StampTagUnitPendingFor(open, path, sawOwn);
                        else StampTagUnitFactIfClean(open, path, sawOwn);
                        n += c;
                        // If the setting cannot be read, now stays null and the report shows
                        // "unknown".
                        string now = null; try { now = Db.GetSetting(TagUnitKeyFor(path)); } catch { }
                        report.Add((c > 0 ? "✓ " : "· ") + label + " — " + (c > 0
                            ? c + " re-measured (open — save it)" : "nothing to change")
                            + " · pending " + (PendingTagUnit(path) ?? "none")
                            + " · file stamped " + (string.IsNullOrEmpty(now) ? "unknown" : now));
                    }
                    catch (Exception e) { report.Add("✗ " + label + " — " + CountEngine.Brief(e)); }
                    // Open drawings always end here, so only closed ones reach the report line
                    // below.
                    continue;
                }
                report.Add("· " + label + " — closed, lands when opened (a closed drawing is never written)");
            }
            return n;
        }

        private static bool EscPressed()
        {
            // 27 is the Escape virtual-key code; the 0x8000 bit is set while the key is down. Any
            // failure reads as not pressed.
            try { return (GetAsyncKeyState(27) & 0x8000) != 0; }
            catch { return false; }
        }

        // Drops the cached bubble-definition extents so the next reads re-scan the geometry.
        internal static void ForgetBubbleSizes()
        {
            // The clear is done under a lock on the cache dictionary itself.
            lock (_bubDefExt) _bubDefExt.Clear();
        }

        /// <summary>
        /// Returns the axis-aligned rectangle, not the rotated corners.
        /// </summary>
        public static double[] RealTagRect(MLeader ml) { return RealBubRect(ml); }

        // The bubble's four corners (x,y pairs): from the exploded tag's own block transform
        // when its text style resolves, otherwise composed from position, scale and rotation.
        public static double[] RealTagCorners(MLeader ml)
        {
            try
            {
                double[] ext = RealBubDefExt(ml);
                // The exact path needs cached extents, a block content and a resolvable text
                // style; otherwise it drops to the composed fallback.
                if (ext != null && !ml.BlockContentId.IsNull && FontGuard.Resolvable(ml.TextStyleId))
                {
                    double[] corners = null;
                    using (DBObjectCollection parts = new DBObjectCollection())
                    {
                        // Explode returns temporary objects; every one is disposed in the loop,
                        // matched or not.
                        ml.Explode(parts);
                        foreach (DBObject o in parts)
                        {
                            BlockReference br = o as BlockReference;
                            // Only the first block reference drawn from the bubble's own
                            // definition supplies the transform.
                            if (corners == null && br != null && br.BlockTableRecord == ml.BlockContentId)
                            {
                                Matrix3d xf = br.BlockTransform;
                                corners = new double[8];
                                for (int i = 0; i < 4; i++)
                                {
                                    // Corners go counter-clockwise: (minX,minY), (maxX,minY),
                                    // (maxX,maxY), (minX,maxY), stored as x,y at indexes 2i and
                                    // 2i+1.
                                    Point3d p = new Point3d((i == 0 || i == 3) ? ext[0] : ext[2],
                                        (i == 0 || i == 1) ? ext[1] : ext[3], 0.0).TransformBy(xf);
                                    corners[i * 2] = p.X;
                                    corners[i * 2 + 1] = p.Y;
                                }
                            }
                            o.Dispose();
                        }
                    }
                    if (corners != null) return corners;
                }
            }
            catch { }
            // Reached when the exact path threw or found no matching block reference.
            try
            {
                double[] e = RealBubDefExt(ml);
                if (e == null) return null;
                Point3d bp = ml.BlockPosition;
                double sx = 1.0;
                try { sx = Math.Abs(ml.BlockScale.X); } catch { }
                // Only the X scale is used, for both axes; a near-zero scale is treated as 1.
                if (sx <= 1e-9) sx = 1.0;
                double ang = 0.0; try { ang = ml.BlockRotation; } catch { }
                double c = Math.Cos(ang), s = Math.Sin(ang);
                double[] pts = new double[8];
                for (int i = 0; i < 4; i++)
                {
                    double lx = ((i == 0 || i == 3) ? e[0] : e[2]) * sx, ly = ((i == 0 || i == 1) ? e[1] : e[3]) * sx;
                    // This rotates about the block position: with a 90° angle, a local point (2,0)
                    // lands at (bp.X, bp.Y+2).
                    pts[i * 2] = bp.X + lx * c - ly * s;
                    pts[i * 2 + 1] = bp.Y + lx * s + ly * c;
                }
                return pts;
            }
            catch { return null; }
        }

        // Extents of ML's own bubble definition (its block table record), cached per record.
        // NEVER throws; null on any miss.
        private static double[] RealBubDefExt(MLeader ml)
        {
            try
            {
                ObjectId rec = ml.BlockContentId;
                if (rec.IsNull) return null;
                double[] hit;
                // Only successful scans are cached; a null result is rescanned on the next call.
                if (_bubDefExt.TryGetValue(rec, out hit)) return hit;
                using (Transaction tr = ml.Database.TransactionManager.StartTransaction())
                {
                    var btr = tr.GetObject(rec, OpenMode.ForRead) as BlockTableRecord;
                    // The transaction is committed even on a miss, since it only read.
                    if (btr == null) { tr.Commit(); return null; }
                    Extents3d ext = new Extents3d();
                    bool any = false;
                    foreach (ObjectId id in btr)
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity; Extents3d ee;
                        // Entities whose extents cannot be read are left out of the union.
                        if (e == null || !SafeExtents.TryGet(e, out ee)) continue;
                        try { ext.AddExtents(ee); any = true; } catch { }
                    }
                    tr.Commit();
                    if (!any) return null;
                    // Stored as minX, minY, maxX, maxY in the definition's own coordinates, before
                    // any scale or rotation.
                    hit = new double[] { ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y };
                    _bubDefExt[rec] = hit;
                    return hit;
                }
            }
            catch { return null; }
        }

        // The bubble's axis-aligned rectangle: its definition extents composed with the
        // MLeader's block position, scale and rotation. NEVER throws; null on any miss.
        private static double[] RealBubRect(MLeader ml)
        {
            try
            {
                Point3d bp = ml.BlockPosition;
                double[] e = RealBubDefExt(ml);
                if (e == null) return null;
                double sx = 1.0;
                try { sx = Math.Abs(ml.BlockScale.X); } catch { }
                if (sx <= 1e-9) sx = 1.0;
                double ang = 0.0; try { ang = ml.BlockRotation; } catch { }
                double c = Math.Cos(ang), s = Math.Sin(ang);
                // The min/max over the rotated corners gives the axis-aligned bounds: extents
                // -1..1 by -0.5..0.5 turned 90° yield a box 1 wide and 2 high.
                double mnX = double.MaxValue, mnY = double.MaxValue, mxX = double.MinValue, mxY = double.MinValue;
                for (int i = 0; i < 4; i++)
                {
                    double lx = ((i == 0 || i == 3) ? e[0] : e[2]) * sx, ly = ((i == 0 || i == 1) ? e[1] : e[3]) * sx;
                    double wx = bp.X + lx * c - ly * s, wy = bp.Y + lx * s + ly * c;
                    if (wx < mnX) mnX = wx; if (wx > mxX) mxX = wx;
                    if (wy < mnY) mnY = wy; if (wy > mxY) mxY = wy;
                }
                return new double[] { mnX, mnY, mxX, mxY };
            }
            catch { return null; }
        }

        // The tag's true geometry: its leader/knee polylines plus its REAL bubble rectangle,
        // falling back to a rectangle of the given half sizes at BlockPosition.
        private static TagGeom ReadTagGeom(MLeader ml, double bhw, double bhh)
        {
            // Segs holds two-point segments covering every leader line.
            TagGeom g = new TagGeom { Id = ml.ObjectId, Segs = new List<Point3d[]>() };
            Point3d? arr = ReadCalloutArrow(ml);
            Point3d bc0; try { bc0 = ml.BlockPosition; } catch { bc0 = Point3d.Origin; }
            // Without a stored arrow point, the arrow collapses onto the bubble centre.
            g.Arrow = arr.HasValue ? arr.Value : bc0;
            g.BubCtr = bc0;
            try
            {
                foreach (int li in ml.GetLeaderIndexes())
                foreach (int ln in ml.GetLeaderLineIndexes(li))
                {
                    int nv = ml.VerticesCount(ln);
                    for (int k = 0; k + 1 < nv; k++) g.Segs.Add(new Point3d[] { ml.GetVertex(ln, k), ml.GetVertex(ln, k + 1) });
                    // After the leader's own vertices, one more segment joins its last vertex to
                    // the block position.
                    if (nv > 0) g.Segs.Add(new Point3d[] { ml.GetVertex(ln, nv - 1), bc0 });   // knee → bubble
                }
            }
            catch { }
            // If no leader vertices could be read, a single segment runs from the arrow to the
            // bubble.
            if (g.Segs.Count == 0) g.Segs.Add(new Point3d[] { g.Arrow, bc0 });                 // straight leader
            // The half sizes are used only when the real bubble rectangle cannot be computed.
            g.Bub = RealBubRect(ml) ?? RectAt(bc0, bhw, bhh);
            return g;
        }

        public static Dictionary<string, CoverCounts> CoverageIn(Database db, Transaction tr,
            Func<Entity, string, string> keyOf)
        {
            // Same as the fuller overload, with no suspect list collected.
            return CoverageIn(db, tr, keyOf, (List<SuspectTag>)null);
        }

        public static Dictionary<string, CoverCounts> CoverageIn(Database db, Transaction tr,
            Func<Entity, string, string> keyOf, List<SuspectTag> suspectsOut)
        {
            // Passes no group evidence to the full overload.
            return CoverageIn(db, tr, keyOf, suspectsOut, (GroupEvidence)null);
        }
    }
}
