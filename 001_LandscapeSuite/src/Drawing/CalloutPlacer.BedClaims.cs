using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing
{
    // Send each of the plants that are still unlabeled into a short tidy row down a clear
    // stretch of space on Plantings, the style's bubble with the code in it beside each one,
    // a thin leader to its crown, and each spot's grid square (A-12; the same sum as the
    // trees) stamped beside its code. Every row's dog-leg comes out horizontal, parallel
    // and level, so each of the codes and its outline is on the same horizontal as the
    // next row along - to find the codes by eye. The takeoff keys loops to plants by the
    // handles here, so it sees every callout just like a block tag.
    public static partial class CalloutPlacer
    {
        // Every plant Landscape Suite already has a callout for: by a BEDBOX
        // leader's member list, and (old drawings) by the old ten-tall box of leaders
        // resting on the bedline exactly where the new ones will go; and by a tag's OWN
        // mark - an area tag's square sits square on a plant's peg, so a plant it covers
        // already wears one. Handles of plants (always) and of bed edges (legacy boxes). A
        // walk per label, on purpose.
        internal static HashSet<string> BedClaims(Database db, Transaction tr, ICollection<ObjectId> skip)
        {
            HashSet<string> claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With no drawing or transaction the result is an empty set.
            if (db == null || tr == null) return claimed;
            List<Point3d> oldBoxes = new List<Point3d>(); // start points of legacy-box leaders
            try
            {
                foreach (ObjectId id in ModelSpaceRead(db, tr))
                {
                    if (skip != null && skip.Contains(id)) continue;
                    if (IsMLeaderId(id))
                    {
                        MLeader ml;
                        try { ml = tr.GetObject(id, OpenMode.ForRead) as MLeader; }
                        catch { continue; }
                        if (ml == null || ml.IsErased || IsBedTag(ml)) continue; // a note's claims come from its own row
                        string text, qty;
                        if (!ReadCallout(ml, out text, out qty)) continue;
                        if (IsAreaTag(ml)) continue; // the square sits square on its plant - the per-plant
                        //   test below covers it, and its rule-line corners are bed geometry, never a marker
                        bool claimedMembers = false;
                        foreach (string hcode in ReadTagMembers(ml)) // the style's own member list
                            if (!string.IsNullOrEmpty(hcode)) { claimed.Add(hcode); claimedMembers = true; }
                        string owner = null; // a block tag's own wiring - the tag it labels IS
                        try { owner = BlockTagPlacer.OwnerHandle(ml); }
                        catch { owner = null; } // a wiring READ never may throw
                        if (!string.IsNullOrEmpty(owner)) { claimed.Add(owner); claimedMembers = true; }
                        // A leader that claimed nothing through a member list or wiring, and is
                        // not a count tag, adds its arrow point. The second walk below matches
                        // plants against those points.
                        if (!claimedMembers && !IsCountTag(ml)) // an unwired count tagger claims like an old row
                        {
                            Point3d? at = ReadCalloutArrow(ml);  // — covering the plant it points at
                            if (at.HasValue) oldBoxes.Add(at.Value);
                        }
                    }
                    else if (MayBePolyline(id))
                    {
                        Polyline pl;
                        try { pl = tr.GetObject(id, OpenMode.ForRead) as Polyline; }
                        catch { continue; }
                        if (pl == null || pl.IsErased) continue;
                        string bed; List<string> members;
                        if (!ReadGroup(pl, out bed, out members)) continue;
                        // A group polyline claims its members only while its bed's count tag still
                        // exists. Deleting that tag frees the plants.
                        if (!CountTagAlive(db, tr, bed)) continue;
                        foreach (string m in members) if (!string.IsNullOrEmpty(m)) claimed.Add(m);
                    }
                }
                // The second model-space walk only runs when some unwired leader left an arrow
                // point.
                if (oldBoxes.Count > 0)
                {
                    foreach (ObjectId id in ModelSpaceRead(db, tr))
                    {
                        BlockReference br;
                        try { br = tr.GetObject(id, OpenMode.ForRead) as BlockReference; }
                        catch { continue; }
                        if (br == null || br.IsErased) continue;
                        // A block is claimed when its insertion point is within Tol of an arrow
                        // point on both X and Y. The break stops the search at the first matching
                        // point.
                        foreach (Point3d p in oldBoxes)
                            if (Math.Abs(p.X - br.Position.X) < Tol && Math.Abs(p.Y - br.Position.Y) < Tol)
                            { claimed.Add(br.Handle.ToString()); break; }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure partway through still returns the handles gathered up to that point.
                Fault.Note("CalloutPlacer.BedClaims", ex);
            }
            return claimed;
        }

        // The claims of one transaction on one drawing, walked once and cached until the
        // transaction or the drawing changes, or ForgetBedClaims clears them.
        internal static HashSet<string> ClaimsFor(Database db, Transaction tr)
        {
            // The cache holds only while both the transaction instance and the drawing match.
            // Callers get the cached set itself, so anything added to it is seen by later calls in
            // the same transaction.
            if (_claims != null && ReferenceEquals(_claimsTr, tr) && Core.SameDrawing.SameWrapper(_claimsDb, db)) return _claims;
            HashSet<string> c = BedClaims(db, tr, null);
            _claimsTr = tr; _claimsDb = db; _claims = c;
            return c;
        }

        /// <summary>
        /// After this call, the next ClaimsFor walks the drawing again.
        /// </summary>
        internal static void ForgetBedClaims() { _claims = null; _claimsTr = null; _claimsDb = null; }

        // Which plants a BED plant tag (Attach B) will carry: plant handle -> bed name, from the
        // Plantings attachments - each bed record's Plants are the plants wired to it, so a bed
        // counts its plants by REMEMBERED MEMBERSHIP even beyond the tag's bedline.
        internal static Dictionary<string, string> BedOfPlants(Database db, Transaction tr)
        {
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (FillRecord f in FillRecord.All(db, tr))
                    if (BedTagLaw.IsBedKind(f["kind"]))
                        foreach (ObjectId pid in f.Plants)
                            try
                            {
                                // Null, erased and foreign-database ids are skipped. The per-plant
                                // catch keeps one bad id from dropping the rest of the bed.
                                if (pid.IsNull || pid.IsErased || pid.Database != db) continue;
                                string h = pid.Handle.ToString();
                                // When two bed records list the same plant, the one met first in
                                // FillRecord.All's order keeps it.
                                if (!m.ContainsKey(h)) m[h] = f.Name;  // first bed claiming a plant is its bed
                            }
                            catch { }
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPlacer.BedOfPlants", ex);
            }
            return m;
        }

        internal static Dictionary<string, List<BedTagLaw.P[]>> BedOutlines(Database db, Transaction tr)
        {
            Dictionary<string, List<BedTagLaw.P[]>> m = new Dictionary<string, List<BedTagLaw.P[]>>(StringComparer.Ordinal);
            try
            {
                foreach (FillRecord f in FillRecord.All(db, tr))
                    if (BedTagLaw.IsBedKind(f["kind"]))
                    {
                        List<BedTagLaw.P[]> rings = new List<BedTagLaw.P[]>();
                        foreach (List<Core.Lay.LayPt> ring in f.Outers)  // every outer ring - BED(2)
                            if (ring != null && ring.Count >= 2)
                                rings.Add(ring.Select(q => new BedTagLaw.P(q.X, q.Y)).ToArray());
                        // Keys are case-sensitive here, unlike the case-blind handle keys above. A
                        // repeated name keeps only the last record's rings.
                        m[f.Name] = rings;                 // the record name IS the bed's joint key
                    }
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPlacer.BedOutlines", ex);
            }
            return m;
        }

        // The bed-tag keys the drawing's own labels carry - the tag audit's live-set.
        // Reads only.
        internal static HashSet<string> BedTagKeys(Database db, Transaction tr)
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                foreach (ObjectId id in ModelSpaceRead(db, tr))
                {
                    if (!IsMLeaderId(id)) continue;
                    MLeader ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                    if (ml == null || ml.IsErased) continue;
                    BedTagLaw.Stamp s = ReadBedStamp(ml);
                    if (s.IsBed) keys.Add(s.Key);
                }
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPlacer.BedTagKeys", ex);
            }
            return keys;
        }

        // One MLeader class lookup for the whole pass - the walk asks every model-space entity the
        // same question, and the type lookup is the one thing worth paying once.
        private static bool IsMLeaderId(ObjectId id)
        {
            try
            {
                if (id.IsNull || id.IsErased) return false;
                // The class is looked up once and kept in a static field for later calls.
                if (_clsMLeader == null) _clsMLeader = RXObject.GetClass(typeof(MLeader));
                RXClass cls = id.ObjectClass;
                // A null class counts as a possible MLeader. The later open with "as MLeader" then
                // sorts it out, the same as the catch below.
                return cls == null || cls.IsDerivedFrom(_clsMLeader);
            }
            catch { return true; } // unreadable class: let the open decide
        }

        // Attach B's tag style, from the settings - the leader by default. Read fresh at
        // draw time, so a style change lands on the next save.
        internal static BedLook BedLookNow()
        {
            // An unreadable or unparsable setting falls back to the leader look.
            try { return BedTagLaw.ParseLook(Db.GetSetting("pj_bed_tag_look")); }
            catch { return BedLook.Leader; }
        }

        // --- The tag box ---
        // Walks the drawing's bed tags and repairs them: a box is re-laid, a plant tag whose
        // count, wiring or size no longer holds is rewritten. Returns how many were redone.
        internal static int SyncBedTags(Database db, Transaction tr, Kit kit, Ctx ctx)
        {
            int done = 0;
            if (db == null || tr == null) return 0;
            // Tags are gathered first and only repaired in the loop below, so no rewrite happens
            // while model space is being enumerated.
            List<ObjectId> tags = new List<ObjectId>();
            try
            {
                foreach (ObjectId id in ModelSpaceRead(db, tr))
                {
                    if (!IsMLeaderId(id)) continue;
                    MLeader m = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                    if (m == null || m.IsErased) continue;
                    if (IsBedTag(m)) tags.Add(id);
                }
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPlacer.SyncBedTags — the walk", ex);
            }
            foreach (ObjectId tagId in tags)
            {
                try
                {
                    MLeader ml = tr.GetObject(tagId, OpenMode.ForRead) as MLeader;
                    if (ml == null || ml.IsErased) continue; // what the walk saw is already gone
                    BedTagLaw.Stamp stamp = ReadBedStamp(ml);
                    if (stamp.IsBox)
                    {
                        // The box is always re-laid: a bed that grew or lost a row gets the
                        // table re-fit at the next save.
                        ml.UpgradeOpen();
                        if (RewriteBox(db, tr, kit, ctx, ml, stamp)) done++;
                        continue;
                    }
                    // — the plant tag: its count must match the bed's members.
                    List<string> member = BedMembers(db, tr, stamp);
                    int qty;
                    // A missing count reads as "" and fails the parse, which forces a rewrite. The
                    // parse uses the invariant culture, so "3" with three members passes.
                    bool qtyOk = int.TryParse(ReadCalloutQty(ml) ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out qty) && qty == member.Count;
                    // A tag whose own wiring points at one of its members is WIRED.
                    string ownerRow = null;
                    try { ownerRow = BlockTagPlacer.OwnerHandle(ml); } catch { ownerRow = null; }
                    bool wired = !string.IsNullOrEmpty(ownerRow)
                        && member.Contains(ownerRow, StringComparer.OrdinalIgnoreCase);
                    // A plant tag is left alone only when its parsed count equals the member
                    // count, its wiring names one of the members, and the bed has at least two
                    // members. A bed with zero or one member therefore gets its tag rewritten on
                    // every pass.
                    if (qtyOk && wired && member.Count >= 2) continue; // healthy, still true, wired — silent
                    ml.UpgradeOpen();
                    RewriteClump(db, tr, kit, ctx, tagId, ml, member);
                    done++; // a member count the bed's live tags no longer back
                }
                catch (Exception ex)
                {
                    Fault.Note("CalloutPlacer.SyncBedTags — one tag", ex);
                }
            }
            if (done > 0)
            {
                // Any rewrite makes the cached bubble sizes stale, so they are cleared.
                ForgetBubbleSizes();
            }
            return done;
        }

        // The box's rows, top to bottom: every live plant of the bed, counted per code
        // (BoxRows' rule), each row a symbol of ONE of its plants plus its text. `claimed`
        // (nullable) holds handles that are left out of the rows. Sets sample[code] to one
        // block reference walked for that code's symbol.
        private static List<BedTagLaw.BoxRow> BoxRowsOf(Database db, Transaction tr, Ctx ctx, FillRecord rec,
            ICollection<string> claimed, out Dictionary<string, BlockReference> sample)
        {
            sample = new Dictionary<string, BlockReference>(StringComparer.Ordinal);
            var ord = new List<KeyValuePair<string, int>>();
            var idx = new Dictionary<string, int>(StringComparer.Ordinal);
            var names = new Dictionary<string, string>(StringComparer.Ordinal); // pid -> a plant name (attach-A head text)
            // When claimed is null, every live plant of the bed is counted.
            foreach (var kv in BedAlive(db, tr, rec).Where(x => claimed == null || !claimed.Contains(x.Key)))
            {
                // Codes keep their first-seen order and each one's count grows in place. For
                // example, codes A, B, A give [(A,2), (B,1)].
                int i; if (!idx.TryGetValue(kv.Value, out i)) { idx[kv.Value] = i = ord.Count; ord.Add(new KeyValuePair<string, int>(kv.Value, 0)); }
                ord[i] = new KeyValuePair<string, int>(kv.Value, ord[i].Value + 1);
                ObjectId th;
                // Only the first plant of each code that resolves to a block reference becomes the
                // sample and supplies the name.
                if (!sample.ContainsKey(kv.Value) && TryHandle(db, kv.Key, out th)
                    && tr.GetObject(th, OpenMode.ForRead) is BlockReference b)
                {
                    sample[kv.Value] = b;
                    string bname, bmat;
                    if (ReadPlant(b, out bname, out bmat)) names[kv.Value] = bmat;
                }
            }
            // Without a ctx the row text is the sampled plant name, otherwise CodeOnly's text.
            return BedTagLaw.BoxRows(ord, pid => { string nm; names.TryGetValue(pid, out nm);
                return ctx == null ? nm : CodeOnly(ctx, pid, nm, null); });
        }

        // Draw the box's definition inside its block table record, from the record's own
        // origin (0,0): a frame, a rule between rows, and per row a symbol of one of its
        // plants plus the row's text. An existing record of the box's name is emptied and
        // redrawn; else the table is upgraded for the add.
        private static ObjectId DrawBoxBlock(Database db, Transaction tr, string bed,
            IList<BedTagLaw.BoxRow> rows, Dictionary<string, BlockReference> sample,
            double rowH, double textH, out double w, out double h)
        {
            BedTagLaw.BoxSize(rows, rowH, textH, out w, out h);
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            string bname = BedBoxPrefix + bed;
            BlockTableRecord btr;
            if (bt.Has(bname))
            {
                btr = (BlockTableRecord)tr.GetObject(bt[bname], OpenMode.ForWrite);
                // Each old entity is erased under its own try, so one failure does not stop the
                // redraw.
                foreach (ObjectId oid in btr)
                {
                    try { DBObject dbo = tr.GetObject(oid, OpenMode.ForWrite); if (!dbo.IsErased) dbo.Erase(); }
                    catch { /* one stubborn entity - the rest still draw */ }
                }
            }
            else
            {
                // The table is upgraded only when a record has to be added.
                bt.UpgradeOpen();
                btr = new BlockTableRecord();
                btr.Name = bname;
                btr.Origin = Point3d.Origin;
                bt.Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
            }
            Action<Entity> add = e =>
            {
                e.SetDatabaseDefaults(db);
                e.LayerId = db.LayerZero;
                e.ColorIndex = 0;   // ByBlock - the box borrows each block's own colour
                btr.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
            };
            var frame = new Polyline();
            // The frame runs from (0,0) to (w,-h), so the box hangs down and to the right from its
            // insertion point.
            frame.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            frame.AddVertexAt(1, new Point2d(w, 0), 0, 0, 0);
            frame.AddVertexAt(2, new Point2d(w, -h), 0, 0, 0);
            frame.AddVertexAt(3, new Point2d(0, -h), 0, 0, 0);
            frame.Closed = true;
            add(frame);
            for (int i = 0; rows != null && i < rows.Count; i++)
            {
                // This is the middle of row i. With rowH = 10, row 0 is centred at -5 and row 1 at
                // -15.
                double my = -(i + 0.5) * rowH;
                // The first row needs no rule because the frame's top edge already bounds it.
                if (i > 0) add(new Line(new Point3d(0, -i * rowH, 0), new Point3d(w, -i * rowH, 0)));
                // the row's symbol - a scaled copy of one of its plants
                BlockReference tmpl;
                if (sample.TryGetValue(rows[i].Pid ?? "", out tmpl) && tmpl != null)
                {
                    try
                    {
                        // The symbol is centred 0.7*rowH in from the left and fitted to 0.8*rowH.
                        // With rowH = 10 it spans x 3..11, clear of the text at 14.
                        BlockReference sym = SymbolIn(db, tr, tmpl, new Point3d(rowH * 0.7, my, 0), rowH * 0.8);
                        if (sym != null) { sym.SetDatabaseDefaults(db); sym.LayerId = db.LayerZero; btr.AppendEntity(sym); tr.AddNewlyCreatedDBObject(sym, true); }
                    }
                    catch (Exception ex) { Fault.Note("CalloutPlacer.DrawBoxBlock — a symbol", ex); }
                }
                var txt = new DBText { TextString = rows[i].Text, Height = textH,
                    Position = new Point3d(rowH * 1.4, my - textH / 2, 0) };
                try { txt.TextStyleId = db.Textstyle; } catch { }
                add(txt);
            }
            return btr.ObjectId;
        }

        // A copy of one plant's block, centred on `at` and fitted so its larger side is
        // `size`. The plant is measured by its plan outline when it has one, else by its
        // extents. The source is never touched.
        private static BlockReference SymbolIn(Database db, Transaction tr, BlockReference br, Point3d at, double size)
        {
            // A dynamic block is copied from its dynamic definition, not from the anonymous record
            // its insert points at.
            ObjectId recId = br.BlockTableRecord;       // anonymous tmp name for dynamics —
            try { if (br.IsDynamicBlock) recId = br.DynamicBlockTableRecord; } catch { } // use the dynamic block's own record
            if (recId.IsNull) return null;
            // width = the plan outline's extent, else the extents, divided by |scale|
            double[] bd = Annotation.BlockOutline.WorldRectIfDressed(br, tr);
            if (bd == null) { Extents3d ge; if (!LandscapeSuite.Core.SafeExtents.TryGet(br, out ge)) return null; bd = new[] { ge.MinPoint.X, ge.MinPoint.Y, ge.MaxPoint.X, ge.MaxPoint.Y }; }
            double sc = 1.0; try { sc = Math.Abs(br.ScaleFactors.X); } catch { sc = 1.0; }
            // A zero or near-zero scale is treated as 1, which avoids dividing by it.
            if (sc <= 1e-12) sc = 1.0;
            // The extent is in block units. A plant 20 wide in world at scale 2 measures 10.
            double extent = Math.Max(bd[2] - bd[0], bd[3] - bd[1]) / sc;
            // A degenerate outline yields no symbol rather than an infinite scale.
            if (extent <= 1e-12) return null;
            // For example, a size of 8 over an extent of 10 gives a scale of 0.8.
            double s = size / extent;                   // NET factor — ScaleFactors is absolute
            double rot = 0; try { rot = br.Rotation; } catch { }
            // the block's WORLD centre offset from its insert point → the local offset vector
            // (rotate by -rot), SCALED — block definitions are authored in their OWN units, and a
            // block would collapse onto its anchor under an unscaled copy
            double gcx = (bd[0] + bd[2]) / 2.0, gcy = (bd[1] + bd[3]) / 2.0;
            double dx = gcx - br.Position.X, dy = gcy - br.Position.Y;
            double lx = (dx / sc) * Math.Cos(-rot) - (dy / sc) * Math.Sin(-rot), ly = (dx / sc) * Math.Sin(-rot) + (dy / sc) * Math.Cos(-rot);
            // The insert point is shifted back by the scaled local offset, so the copy's centre
            // lands on `at`. For example, dx = 4, sc = 2, rot = 0 gives lx = 2, and with s = 0.8
            // the copy is inserted 1.6 left of `at`. The copy carries no rotation.
            return new BlockReference(new Point3d(at.X - lx * s, at.Y - ly * s, 0), recId)
            {
                ScaleFactors = new Scale3d(s),
            };
        }

        // -- rotation helpers --

        // The WCS angle of the current UCS's +X axis - the frame a "flat" callout lies in.
        internal static double UcsAngle(Document doc)
        {
            try
            {
                // The current UCS X axis is taken into world and its angle measured. Any failure
                // reads as 0.
                Vector3d x = Vector3d.XAxis.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                return Math.Atan2(x.Y, x.X);
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Rotates by -ang into the callout frame. ToWorld undoes it.
        /// </summary>
        private static BedTagLaw.P ToLocal(double x, double y, double ang)
        {
            double c = Math.Cos(-ang), s = Math.Sin(-ang);
            return new BedTagLaw.P(x * c - y * s, x * s + y * c);
        }

        private static Point3d ToWorld(double x, double y, double ang)
        {
            double c = Math.Cos(ang), s = Math.Sin(ang);
            return new Point3d(x * c - y * s, x * s + y * c, 0);
        }

        /// <summary>
        /// r is [minX, minY, maxX, maxY] in world. All four corners are turned into the local frame
        /// and boxed again, so at angles off a right angle the result is larger than r.
        /// </summary>
        private static BedTagLaw.Rect LocalRect(double[] r, double ang)
        {
            BedTagLaw.P a = ToLocal(r[0], r[1], ang), b = ToLocal(r[2], r[1], ang);
            BedTagLaw.P c = ToLocal(r[2], r[3], ang), d = ToLocal(r[0], r[3], ang);
            return new BedTagLaw.Rect(Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)), Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)),
                                      Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X)), Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)));
        }
    }
}
