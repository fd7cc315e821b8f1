/*
 * Lays a car park's drawn pieces beside its closed frame polyline from a settled layout, and
 * re-lays an existing car park from what the drawing holds about it. DrawNew mints an id and a
 * frame, then hands over to Lay. Replace reads the record, the frame and the stored edits back. It
 * either takes a result the caller already laid or reads the frame's outline and relays the spec,
 * then erases the old handles and calls Lay again. Lay writes the record, the edits (JSON in text
 * chunks in a named-dictionary Xrecord keyed by car park id, with a checksum of the drawn pieces)
 * and the frame's identity and grip words. The command entry points build a CarParkChange and go
 * through RelayNow, which reports to the command line and mirrors the result to the project;
 * LastWalkNotes is shared static state that Lay clears and refills and RelayNow prints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Walkways;
using LandscapeSuite.Drawing.Walkways;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>
    /// Laying and re-laying a car park from its frame (one closed polyline
    /// that carries the car park's identity), and the data written with
    /// it onto the drawing: the record, the edits, and the frame's grip
    /// words.
    /// </summary>
    public static class CarParkRelay
    {
        /// <summary>
        /// Role strings stamped into the identity xdata of the two closed polylines Lay adds beside
        /// the pieces: the sight line and the entry's crossover.
        /// </summary>
        public const string SightRole = "sight";   // the sight line's white
        public const string CrossRole = "crossover"; // the entry's crossover stripes

        /// <summary>
        /// FrameRole is stamped on the frame by WriteGrips; WalkRole is the role DrawnWalks matches
        /// when it recovers drawn walks, so a polyline with any other role is never read back as a
        /// walk.
        /// </summary>
        public const string FrameRole = "frame";
        public const string WalkRole = "walkway";
        public const string GEntry = "G:e:";
        public const string GRow = "G:r:";
        public const string GDead = "G:d:";
        public const string GCost = "G:c:"; // the dead ends' other way

        /// <summary>The notes the last lay left about the strips' paths and the walkways.</summary>
        public static readonly List<string> LastWalkNotes = new List<string>();

        /// <summary>
        /// Laying a car park afresh from its frame. Mints the id, lays the
        /// frame, draws, and writes: the frame's identity and grips, the
        /// record, and the edits with their checksum.
        /// </summary>
        public static string DrawNew(Database db, Transaction tr, Polyline outline,
            CarParkResult res, CarParkEdits edits, double mmPerU, out string name)
        {
            // A fresh GUID is the car park's id for good: the frame, every piece and the edits'
            // Xrecord key are tied to it. JobId gives an empty string when the project id cannot
            // be read.
            string id = Guid.NewGuid().ToString(), job = JobId();
            name = CarParkRecord.NextName(db, tr);
            // Layers and the xdata application are ensured before the frame and the pieces are
            // created, because both are given identity xdata straight away.
            CarParkDraw.EnsureLayers(db, tr);
            CarParkIdentity.EnsureApp(db, tr);
            ObjectId frame = CarParkDraw.Frame(db, tr, outline, id, job);
            // The frame is reopened for write because Lay ends in WriteGrips, which sets its xdata
            // and its extension dictionary.
            Polyline fr = (Polyline)tr.GetObject(frame, OpenMode.ForWrite);
            // Null edits become an empty set, so Lay can set their Id, Extra and Check without
            // checks.
            Lay(db, tr, fr, id, name, job, res, edits ?? new CarParkEdits(), mmPerU);
            return id;
        }

        /// <summary>
        /// Drawing the settled car park beside its frame: the refuges cut,
        /// the pieces, the entry's crossover and sight line, the strips'
        /// paths and the walkways it owns; then the record, the edits and
        /// the frame's grips are written.
        /// </summary>
        private static void Lay(Database db, Transaction tr, Polyline frame, string id, string name,
            string job, CarParkResult res, CarParkEdits edits, double mmPerU)
        {
            // Lay needs res.Kept to be non-null; Replace returns before calling Lay when the relay
            // kept nothing.
            CarParkLayout lay = res.Kept;
            double elev = frame.Elevation;
            // Edit points are in millimetres and the drawing in its own units: with mmPerU = 1000
            // (a metre drawing), a point at X = 5000 mm lands at 5.0.
            double toUnits = 1.0 / mmPerU;
            var walkNotes = new List<string>();
            // A failure while cutting the refuges is noted and carried into the walk notes, but
            // the lay goes on and draws the layout as it stands.
            try { WalkwayRefuges.Cut(lay, edits.Walkways, WalkwayTypes.Known, res.Profile, walkNotes); }
            catch (Exception ex)
            {
                Fault.Note("CarParkRelay — the refuges were not cut", ex);
                walkNotes.Add("the refuges were not cut: " + ex.Message);
            }
            // Pieces go into the frame's own space (its OwnerId) at the frame's elevation; the
            // returned ids become the record's handles and the input to the checksum.
            List<ObjectId> drawn = CarParkDraw.Draw(db, tr, frame.OwnerId, lay, mmPerU, elev, id, job, res.Profile);
            // The id must be set before WriteEdits, which keys the Xrecord by it.
            edits.Id = id;
            CarParkLive.Leave(edits, res.Spec, res.Profile, lay);
            // Only DeadEndCost is guarded: if it throws, the lay still completes without its
            // count, whereas a failure in Leave stops Lay.
            try { CarParkLive.DeadEndCost(edits, res.Spec, res.Profile, lay); }
            catch (Exception ex) { Fault.Note("CarParkRelay — the dead ends' other way was not counted", ex); }
            // Extra is rebuilt on every lay and lists only what this lay adds outside the record
            // (crossover, sight line, walkways), so the next Replace erases exactly those.
            edits.Extra = new List<string>();
            var space = (BlockTableRecord)tr.GetObject(frame.OwnerId, OpenMode.ForWrite);

            // Two passes with the same steps, each with its own source list, role and layer.
            foreach (var part in new[]
            {
                new { Q = edits.Cross, Role = CrossRole, Layer = "L-PARK-ENTRY" },
                new { Q = edits.Sight, Role = SightRole, Layer = "L-PARK-SIGHT" },
            })
            {
                // A null list means the edits have none; fewer than three points cannot close an
                // area, so it is not drawn.
                if (part.Q == null || part.Q.Count < 3) continue;
                var pl = new Polyline();
                // Each point is scaled from millimetres to drawing units, as in the toUnits
                // example.
                for (int i = 0; i < part.Q.Count; i++)
                    pl.AddVertexAt(i, new Point2d(part.Q[i].X * toUnits, part.Q[i].Y * toUnits), 0, 0, 0);
                pl.Closed = true;
                pl.Layer = part.Layer;
                // 256 is the ByLayer colour, so the entity takes the colour of its L-PARK layer.
                pl.ColorIndex = 256;
                pl.Elevation = elev;
                // The entity is appended and registered with the transaction before its xdata is
                // set; its handle goes into Extra for the next relay's erasure.
                ObjectId added = space.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                pl.XData = CarParkIdentity.XData(new CarParkIdentity.Tag
                    { CarParkId = id, Role = part.Role, JobId = job });
                edits.Extra.Add(added.Handle.ToString());
            }

            // The notes from an earlier lay are dropped here; from now on the strip paths and
            // DrawAll append to LastWalkNotes directly, after the refuge notes.
            LastWalkNotes.Clear();
            LastWalkNotes.AddRange(walkNotes);

            // With no spec, site and door are null and the walkway ground is built without them.
            List<LayPt> site = res.Spec != null ? res.Spec.Site : null;
            LayPt? door = res.Spec != null ? res.Spec.Door : (LayPt?)null;
            try
            {
                // The strip type is resolved from the job's types with the layout's island kind,
                // and its name heads the summary note below.
                CarParkType strip = CarParkTypes.Resolve(CarParkTypes.ForJob(), null, "strip", lay.IslandKind);
                WalkwayGround ground = WalkwayGround.Of(lay, site, door, null, null);
                // Plan leaves out the strips at edits.NoPathAt. Sync reconciles edits.Walkways
                // with the planned paths and yields the walkways no longer planned, whose drawn
                // crossings are erased here.
                List<WalkwayStrips.StripPath> paths = WalkwayStrips.Plan(lay, res.Spec, res.Profile, strip,
                    WalkwayTypes.Known, edits.NoPathAt, ground);
                foreach (Walkway gone in WalkwayStrips.Sync(edits.Walkways, paths))
                    WalkwayCrossingStub.EraseCrossings(db, tr, gone.Crossings);
                if (paths.Count > 0)
                {
                    // Example: 2 paths over 5 strips, with 1 point in NoPathAt, gives "<strip
                    // name>'s Path Inside: 2 paths along 5 strips (1 strip with No Path Here).";
                    // one path over one strip gives no plural s.
                    int strips = paths.Sum(x => x.Strips);
                    int shut = edits.NoPathAt.Count;
                    LastWalkNotes.Add(strip.Name + "'s Path Inside: " + paths.Count + " path" + (paths.Count == 1 ? "" : "s")
                        + " along " + strips + " strip" + (strips == 1 ? "" : "s")
                        + (shut > 0 ? " (" + shut + " strip" + (shut == 1 ? "" : "s") + " with No Path Here)" : "")
                        + ".");
                }
            }
            catch (Exception ex)
            {
                // Any failure in the strip paths is noted and told to the user, and the lay
                // continues to the walkways and the record.
                Fault.Note("CarParkRelay — the strips' paths were not laid", ex);
                LastWalkNotes.Add("the strips' paths were not laid: " + ex.Message);
            }

            if (edits.Walkways.Count > 0)
            {
                // islandOf stays null if the type map cannot be read; DrawAll is then called with
                // null, and the note records that the island kind stands in.
                Func<CarParkPiece, WalkwayIsland> islandOf = null;
                try
                {
                    islandOf = WalkwayDraw.IslandReader(CarParkTypes.ForJob(),
                        CarParkTypeApply.ReadMap(db, tr, id), lay.IslandKind);
                }
                catch (Exception ex)
                {
                    Fault.Note("CarParkRelay — the islands' types were not read for the walkways (the island kind stands in)", ex);
                }
                // DrawAll appends its own notes to LastWalkNotes and yields the handles it drew,
                // which join Extra so the next relay erases them.
                foreach (string h in WalkwayDraw.DrawAll(db, tr, space, id, job, lay, site, door,
                    edits.Walkways, res.Profile, mmPerU, elev, islandOf, LastWalkNotes))
                    edits.Extra.Add(h);
            }

            // FrameHandle ties the record back to its frame; FrameOf follows it when the car park
            // is re-laid.
            CarParkRecord rec = CarParkRecord.Of(res, id, name, job, mmPerU);
            rec.FrameHandle = frame.Handle.ToString();
            foreach (ObjectId o in drawn)
                rec.Handles.Add(o.Handle.ToString());
            // The checksum covers the record's handles only, not Extra, and is taken after drawing
            // but before anything is written, so it matches the pieces as drawn.
            edits.Check = Checksum(db, tr, rec.Handles);
            CarParkRecord.Write(db, tr, rec);
            WriteEdits(db, tr, edits);
            WriteGrips(tr, frame, id, job, edits, res.Spec, mmPerU);
        }

        // --------------------------------------------------------- Replace

        /// <summary>
        /// Re-lays a car park from its frame: the drag, the vertex resize,
        /// and the whole-profile relay go through this one method. The
        /// change sets the spec, the edits, or the profile; what follows —
        /// read the outline again, lay it afresh, refuse if nothing fits,
        /// erase the old pieces, lay the new — is the same code.
        /// </summary>
        public static CarParkRelayed Replace(Database db, Transaction tr,
            string id, CarParkChange change, List<string> said)
        {
            // done starts with Ok unset; every early return hands it back that way, with the
            // reason in said.
            var done = new CarParkRelayed();
            // A null said is replaced by a local list, so the reasons still collect but the caller
            // never sees them.
            said = said ?? new List<string>();
            CarParkRecord rec = CarParkRecord.Read(db, tr, id);
            if (rec == null) { said.Add("this car park has no record in this drawing — it cannot be laid again."); return done; }
            // A record with NoSite has no outline to relay from, so it is refused with a pointer
            // to the row command.
            if (rec.NoSite)
            {
                said.Add(rec.Name + " is a " + rec.Layout.ToLowerInvariant()
                    + ", not a lot - it has no site to lay again; draw it again with LSCARPARKROW.");
                return done;
            }
            done.Name = rec.Name;
            // Before sums the record's four bay counts; After is set from the new layout at the
            // end, and Report shows the difference.
            done.Before = rec.Std + rec.Acc + rec.Ev + rec.Fam;

            // A missing, erased or non-polyline frame stops the relay before anything is erased.
            Polyline frame = FrameOf(db, tr, rec);
            if (frame == null) { said.Add(rec.Name + "'s frame is gone from the drawing — lay it again with LSCARPARK."); return done; }
            double mmPerU = ThumbnailService.MmPerUnitOf(db);
            // The !(x > 0) form also catches NaN; the fallback is the record's own scale, then 1.
            if (!(mmPerU > 0)) mmPerU = rec.MmPerUnit > 0 ? rec.MmPerUnit : 1;

            // Edits that carry no walks, walk paths or walkways get their walks from the drawn
            // pieces with the walk role, so walks survive a relay even when the edits lack them.
            CarParkEdits edits = ReadEdits(db, tr, id) ?? new CarParkEdits();
            if (edits.Walks.Count == 0 && edits.WalkPaths.Count == 0 && edits.Walkways.Count == 0)
                edits.Walks = DrawnWalks(db, tr, rec.Handles, mmPerU);
            // ForJob is called only to load the walkway types; a failure is noted and the relay
            // continues.
            try { WalkwayTypes.ForJob(); } catch (Exception ex) { Fault.Note("CarParkRelay — the walkway types were not read", ex); }
            // Each walkway's drawn line is read back into the edits before Choices is taken, so
            // the copy below includes it.
            foreach (var w in edits.Walkways)
                LandscapeSuite.Drawing.Walkways.WalkwayEdit.ReadLineBack(db, tr, w, mmPerU, said);

            // The change callbacks and the new lay work on kept; edits stays as read, because its
            // Extra lists what must be erased.
            CarParkEdits kept = edits.Choices();
            CarParkResult fresh;
            // With a caller-laid result, the frame's outline is not read and the spec is not
            // relayed here.
            if (change != null && change.Laid != null)
            {
                // Already laid by the caller: the car park as it stands now,
                // and the edits that came with it.
                fresh = change.Laid;
                // If the caller's edits carry no walks, paths or walkways, those from the stored
                // edits are added through new lists and Copy, so they are not lost in the new lay.
                if (change.LaidEdits != null) kept = change.LaidEdits.Choices();
                if (kept.Walks.Count == 0 && kept.WalkPaths.Count == 0 && kept.Walkways.Count == 0)
                {
                    foreach (var w in edits.Walks)
                        kept.Walks.Add(new List<LayPt>(w));
                    foreach (var p in edits.WalkPaths)
                        kept.WalkPaths.Add(p.Copy());
                    foreach (var w in edits.Walkways)
                        kept.Walkways.Add(w.Copy());
                }
                CarParkLive.KeepWalks(fresh, kept, said);
            }
            else
            {
                string why;
                // The outline is read in millimetres; a null outline stops with the reason
                // ReadOutline gives, before anything is erased.
                List<LayPt> outline = CarParkPlacer.ReadOutline(frame, mmPerU, out why);
                if (outline == null) { said.Add(rec.Name + "'s frame: " + why); return done; }
                CarParkIslandBlock.Rounded rounded = CarParkPlacer.ReadArcs(frame, mmPerU);

                // The changes below go to the result of rec.Spec.Copy(), not to rec.Spec directly.
                CarParkSpec spec = rec.Spec.Copy();
                try { CarParkType.ZoneInto(spec, CarParkTypes.ForJob()); }
                catch (Exception ex) { Fault.Note("the accessible type's side zone was not read", ex); }
                // A resize replaces the outline; a moved outline takes its entry
                // along, so the entry stays where the outline now is.
                bool moved = !Same(outline, spec.Site);
                spec.Site = outline;
                if (rounded != null) spec.SiteArcs = rounded;
                if (moved) CarParkLive.MoveEntry(spec, (spec.EntryA + spec.EntryB) * 0.5);
                // The callbacks run in order (Spec, Edits, then SpecAndEdits), all after the
                // outline is in place, so a click can be matched against the frame as it now
                // stands.
                if (change != null && change.Spec != null) change.Spec(spec);
                if (change != null && change.Edits != null) change.Edits(kept);
                if (change != null && change.SpecAndEdits != null) change.SpecAndEdits(spec, kept, mmPerU);
                string profNote = "";
                // CurrentProfile asks for the profile resolved now; otherwise the record's own
                // profile is used.
                CarParkProfile prof = change != null && change.CurrentProfile
                    ? CarParkProfile.Resolve(out profNote) : rec.Profile();
                try { CarParkType.StripInto(spec, CarParkTypes.ForJob(), prof); }
                catch (Exception ex) { Fault.Note("the strips' path inside was not read", ex); }
                // Relay works on kept. When nothing fits, the return below comes before the
                // erasure, so the drawing keeps the old pieces and the caller learns why through
                // said.
                fresh = CarParkLive.Relay(spec, prof, rec, kept, said);
                if (fresh.Kept == null)
                {
                    said.Add("nothing fits " + (moved ? "the moved outline" : "this outline") + " — " + fresh.Refusal
                        + ". " + rec.Name + " is left as it was" + (moved ? " (Out of Date)." : "."));
                    return done;
                }
            }

            // Handles named in ClearApplied are taken out of the car park's type map, which is
            // written back only if at least one was actually there.
            if (change != null && change.ClearApplied != null && change.ClearApplied.Count > 0)
            {
                // The map is read by the car park's id, so only this car park's applied types can
                // be cleared.
                var map = CarParkTypeApply.ReadMap(db, tr, id);
                bool had = false;
                foreach (string h in change.ClearApplied) had |= map.Remove(h);
                if (had) CarParkTypeApply.WriteMap(db, tr, id, map);
            }

            // The old pieces, out: the record's own pieces and the edits'
            // extras (the crossover stripes, the sight line, the walkways).
            // A handle that does not resolve is skipped (Erase).
            foreach (string h in rec.Handles.Concat(edits.Extra))
                Erase(db, tr, h);

            // The old pieces above are erased before Lay draws again; the frame itself was opened
            // for read by FrameOf and must be writable for WriteGrips.
            if (!frame.IsWriteEnabled) frame.UpgradeOpen();
            // The record's project id is kept when it has one, so a relay does not move the car
            // park to the current project.
            Lay(db, tr, frame, id, rec.Name,
                string.IsNullOrEmpty(rec.ProjectId) ? JobId() : rec.ProjectId, fresh, kept, mmPerU);

            done.Ok = true;
            done.Result = fresh;
            // After counts the new layout's bays, to set against Before.
            done.After = fresh.Kept.C.All;
            return done;
        }

        /// <summary>
        /// A drawn walk is a polyline that carries this car park's id and
        /// the walk role — so re-laying reads it back as the walk to keep,
        /// without the record having carried its vertices. Only
        /// four-cornered ones are taken.
        /// </summary>
        private static List<List<LayPt>> DrawnWalks(Database db, Transaction tr,
            IEnumerable<string> handles, double mmPerU)
        {
            // Each handle is tried on its own, so one unreadable piece is noted and the rest are
            // still read.
            var walks = new List<List<LayPt>>();
            foreach (string h in handles)
            {
                try
                {
                    ObjectId id = IdOfHandle(db, h);
                    if (id.IsNull || id.IsErased) continue;
                    // Only polylines tagged with this car park's walk role count, whatever else
                    // the record's handles hold.
                    Polyline pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    if (pl == null) continue;
                    CarParkIdentity.Tag tag = CarParkIdentity.Read(pl);
                    if (tag == null || tag.Role != WalkRole) continue;
                    var w = new List<LayPt>();
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    { Point2d p = pl.GetPoint2dAt(i); w.Add(new LayPt(p.X * mmPerU, p.Y*mmPerU)); }
                    // A walk is four-cornered; polylines with any other vertex count are passed
                    // over.
                    if (w.Count == 4) walks.Add(w);
                }
                catch (Exception ex) { Fault.Note("CarParkRelay — an old walkway was not read (" + h+")", ex); }
            }
            return walks;
        }

        private static bool Same(List<LayPt> a, List<LayPt> b)
        {
            // A null list on either side or a different vertex count counts as moved, so a record
            // without a site is always treated as a moved outline.
            if (a == null || b == null || a.Count != b.Count) return false;
            // Vertices are compared by index, so the same shape started at a different corner
            // reads as moved.
            const double tol = 1.0; // 1 mm: an unmoved outline reads back the same
            for (int i = 0; i < a.Count; i++)
                if (CarParkGeom.Dist(a[i], b[i]) > tol) return false;
            return true;
        }

        /// <summary>
        /// A handle that does not parse, does not resolve or is already erased is skipped, and any
        /// failure is only noted, so the erasure loop in Replace never stops on one piece.
        /// </summary>
        private static void Erase(Database db, Transaction tr, string handle)
        {
            try
            {
                ObjectId id = IdOfHandle(db, handle);
                if (id.IsNull || id.IsErased) return;
                // openErased is false and IsErased was checked just before; the second check
                // guards the object as actually opened.
                DBObject o = tr.GetObject(id, OpenMode.ForWrite, false);
                if (!o.IsErased) o.Erase();
            }
            catch (Exception ex) { Fault.Note("CarParkRelay — an old piece was not erased (" + handle + ")", ex); }
        }

        /// <summary>
        /// Handles are stored as hex strings from Handle.ToString(), and are parsed back in hex
        /// with the invariant culture: "2A3" becomes 675. An empty or unparsable string gives
        /// ObjectId.Null, and so does an unknown handle, whose lookup throws and is caught.
        /// </summary>
        public static ObjectId IdOfHandle(Database db, string handle)
        {
            long h;
            if (string.IsNullOrEmpty(handle)
                || !long.TryParse(handle, NumberStyles.HexNumber, Inv, out h))
                return ObjectId.Null;
            try { return db.GetObjectId(false, new Handle(h), 0); }
            catch { return ObjectId.Null; }
        }

        /// <summary>
        /// Returns null for a missing record, an unresolved or erased handle, or an object that is
        /// not a polyline; callers treat any of these as a lost frame.
        /// </summary>
        public static Polyline FrameOf(Database db, Transaction tr, CarParkRecord rec)
        {
            if (rec == null) return null;
            ObjectId id = IdOfHandle(db, rec.FrameHandle);
            if (id.IsNull || id.IsErased) return null;
            return tr.GetObject(id, OpenMode.ForRead) as Polyline;
        }

        /// <summary>
        /// An object with no identity tag gives an empty id, which the pickers take as not part of
        /// a car park.
        /// </summary>
        public static string IdOf(DBObject o)
        {
            CarParkIdentity.Tag t = CarParkIdentity.Read(o);
            return t == null ? "" : t.CarParkId;
        }

        // --------------------------------------------------------- edits

        public static CarParkEdits ReadEdits(Database db, Transaction tr, string id)
        {
            try
            {
                // Edits live in the named objects dictionary under EDITS, one Xrecord per car park
                // id. Any missing level returns null, which callers turn into empty edits.
                DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!nod.Contains(EDITS)) return null;
                DBDictionary all = tr.GetObject(nod.GetAt(EDITS), OpenMode.ForRead) as DBDictionary;
                if (all == null || string.IsNullOrEmpty(id) || !all.Contains(id)) return null;
                Xrecord xr = tr.GetObject(all.GetAt(id), OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) return null;
                var sb = new StringBuilder();
                ResultBufferEnumerator e = xr.Data.GetEnumerator();
                // Only Text values are joined, in stored order, rebuilding the JSON that
                // WriteEdits split into chunks.
                while (e.MoveNext())
                {
                    TypedValue tv = e.Current;
                    if (tv.TypeCode == (int)DxfCode.Text) sb.Append(tv.Value as string);
                }
                return CarParkEdits.FromJson(sb.ToString());
            }
            catch (Exception ex) { Fault.Note("CarParkRelay.ReadEdits", ex); return null; }
        }

        public static void WriteEdits(Database db, Transaction tr, CarParkEdits e)
        {
            // The named objects dictionary is upgraded to write only when the EDITS dictionary has
            // to be created.
            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary all;
            if (nod.Contains(EDITS)) all = (DBDictionary)tr.GetObject(nod.GetAt(EDITS), OpenMode.ForWrite);
            else
            {
                nod.UpgradeOpen();
                all = new DBDictionary();
                nod.SetAt(EDITS, all);
                tr.AddNewlyCreatedDBObject(all, true);
            }
            // An existing entry is removed and its Xrecord erased before the new one is set, so
            // each id keeps a single Xrecord; a failed erase is only noted.
            if (all.Contains(e.Id))
            {
                ObjectId prev = all.Remove(e.Id);
                try { if (!prev.IsNull && !prev.IsErased) tr.GetObject(prev, OpenMode.ForWrite).Erase(); }
                catch (Exception ex) { Fault.Note("CarParkRelay.WriteEdits — the old edits were not erased", ex); }
            }
            var buf = new ResultBuffer();
            // The JSON is split by BorderRecord.Chunks into pieces of at most 1000 characters,
            // each stored as a Text value that ReadEdits joins back in order.
            foreach (string chunk in LandscapeSuite.Core.Borders.BorderRecord.Chunks(e.ToJson(), 1000))
                buf.Add(new TypedValue((int)DxfCode.Text, chunk));
            var xr = new Xrecord { Data = buf };
            all.SetAt(e.Id, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        /// <summary>
        /// EDITS is a key in the named objects dictionary shared by every car park; GRIPS is a key
        /// in each frame's own extension dictionary.
        /// </summary>
        private const string EDITS = "LS_CARPARK_EDITS";
        private const string GRIPS = "LS_CARPARK_GRIPS";

        /// <summary>
        /// A public way into WriteGrips, for callers that only refresh the frame's identity and
        /// grip words.
        /// </summary>
        public static void FrameWords(Transaction tr, Polyline frame, string id, string job,
            CarParkEdits e, CarParkSpec spec, double mmPerU)
        {
            WriteGrips(tr, frame, id, job, e, spec, mmPerU);
        }

        /// <summary>
        /// The frame's identity in its xdata, and the grip words in its
        /// extension dictionary.
        /// </summary>
        private static void WriteGrips(Transaction tr, Polyline frame, string id, string job,
            CarParkEdits e, CarParkSpec spec, double mmPerU)
        {
            // The identity is set through XDataGuard, with a label for what is being written.
            XDataGuard.Set(frame, CarParkIdentity.XData(new CarParkIdentity.Tag
                { CarParkId = id, Role = FrameRole, JobId = job }),
                "the car park frame's identity");
            // The grip words are built from the edits and the spec at this scale and replace
            // whatever the frame held.
            WriteGripStore(tr, frame, CarParkGripWords.Build(e, spec, mmPerU));
        }

        /// <summary>One key, one text value per word.</summary>
        internal static void WriteGripStore(Transaction tr, DBObject frame, List<string> words)
        {
            // The extension dictionary is created on first use; after that the GRIPS Xrecord's
            // data is replaced in place rather than a new Xrecord being added.
            if (frame.ExtensionDictionary.IsNull) frame.CreateExtensionDictionary();
            var gx = (DBDictionary)tr.GetObject(frame.ExtensionDictionary, OpenMode.ForWrite);
            var gb = new ResultBuffer();
            // A null word is stored as an empty string, so the words keep their positions.
            foreach (string s in words) gb.Add(new TypedValue((int)DxfCode.Text, s ?? ""));
            if (gx.Contains(GRIPS))
                ((Xrecord)tr.GetObject(gx.GetAt(GRIPS), OpenMode.ForWrite)).Data = gb;
            else
            {
                var g = new Xrecord { Data = gb };
                gx.SetAt(GRIPS, g);
                tr.AddNewlyCreatedDBObject(g, true);
            }
        }

        /// <summary>
        /// The sum of every drawn piece's vertices (and of each block's
        /// position and rotation) — the number stored when the car park
        /// was last laid, and that anything changed afterwards changes.
        /// Rounded so the drawing's own round trip does not disagree;
        /// -1 once a piece is gone.
        /// </summary>
        public static double Checksum(Database db, Transaction tr, IEnumerable<string> handles)
        {
            // The sum adds X + Y for every polyline vertex and X + Y + rotation for every block
            // reference; other entities add nothing. Example: a polyline (0,0),(10,0),(10,5) gives
            // 25, and a block at (3,4) rotated 0.5 adds 7.5, for 32.5.
            double sum = 0;
            foreach (string h in handles)
            {
                ObjectId id = IdOfHandle(db, h);
                // -1 as soon as any handle is missing or erased, however the rest compare.
                if (id.IsNull || id.IsErased) return -1;
                // Erased objects are opened too (openErased is true), so an erased piece reaches
                // the IsErased check instead of throwing.
                DBObject o = tr.GetObject(id, OpenMode.ForRead, true);
                if (o.IsErased) return -1;
                Polyline pl = o as Polyline;
                if (pl != null)
                {
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    { Point2d p = pl.GetPoint2dAt(i); sum += p.X + p.Y; }
                }
                else
                {
                    BlockReference br = o as BlockReference;
                    if (br != null) sum += br.Position.X + br.Position.Y + br.Rotation;
                }
            }
            // Rounded to three decimals, so 32.5004 and 32.4996 both read 32.5 after the drawing's
            // round trip.
            return Math.Round(sum, 3);
        }

        /// <summary>
        /// The UI's version: re-lays the car park in the active drawing,
        /// reports the bill on the command line, and mirrors the result to
        /// the project.
        /// </summary>
        public static void RelayAct(string id, CarParkChange change, string word)
        { ActCommands.Run("LSCARPARKRELAY", () => RelayNow(id, change, word)); }

        /// <summary>
        /// Units and scale are read before the transaction, for the report after it.
        /// </summary>
        public static void RelayNow(string id, CarParkChange change, string word)
        {
            Document doc = Acad.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var said = new List<string>();
            CarParkRelayed done = null;
            string unit = ThumbnailService.UnitShortOf(doc.Database);
            double mmPerU = ThumbnailService.MmPerUnitOf(doc.Database);
            // Replace runs inside RunInDocument's transaction; the report, the walk notes and the
            // mirror come after, so they see the outcome of the whole run.
            bool ok = CommandBridge.RunInDocument((d, tr) =>
            {
                done = Replace(d.Database, tr, id, change, said);
            });
            Report(doc.Editor, done, said, word, mmPerU, unit);
            // Printed after the report, each prefixed with the car park's name; a failed write is
            // swallowed.
            foreach (string w in LastWalkNotes)
            { try { doc.Editor.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " " + (done != null && done.Name.Length > 0
                ? done.Name + " › " : "") + w); } catch { } }
            // The mirror is written only when the document run succeeded and the relay set Ok.
            if (ok && done != null && done.Ok) Mirror(doc, id, done.Result);
        }

        /// <summary>The re-lay's bill, to the command line.</summary>
        public static void Report(Editor ed, CarParkRelayed done, List<string> said, string word,
            double mmPerU, string unit)
        {
            // Any failure to write to the command line is swallowed, so a report cannot undo a
            // relay.
            try
            {
                if (done != null && done.Ok)
                {
                    CarParkCounts c = done.Result.Kept.C;
                    // Example: Before 40 and After 43 prints "(+3)"; After 38 prints "(-2)". The
                    // accessible, EV and family parts are printed only when their count is above
                    // zero.
                    int diff = done.After - done.Before;
                    ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " " + done.Name
                        + " " + (word ?? "laid again")
                        + " · " + c.All + " bays (" + (diff >= 0 ? "+" : "") + diff + ")"
                        + (c.Acc > 0 ? " · " + c.Acc + " Accessible" : "")
                        + (c.Ev > 0 ? " · " + c.Ev + " EV" : "")
                        + (c.Fam > 0 ? " · " + c.Fam + " Family" : "")
                        + " · " + c.Islands + " islands · line paint "
                        + CarParkPlacer.Len(c.LineMm, mmPerU, unit ?? "mm", true));
                }
                foreach (string s in said)
                    ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " "
                        + (done != null && done.Name.Length > 0 ? done.Name + " › " : "") + s);
            }
            catch { }
        }

        /// <summary>
        /// Writes the car park's row to the project's register, in its own
        /// read transaction on a named drawing with a current project.
        /// </summary>
        public static void Mirror(Document doc, string id, CarParkResult res)
        {
            // Nothing is mirrored without a result that kept a layout, a saved (named) drawing and
            // a current project id.
            try
            {
                if (doc == null || res == null || res.Kept == null
                    || !doc.IsNamedDrawing || Data.Db.CurrentProjectId().Length == 0) return;
                Data.Db.CarParkMirrorRow row;
                // The row is built under a read lock in its own transaction, which is committed;
                // the upsert runs after it has closed.
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    row = MirrorRowOf(doc.Database, tr, id, res);
                    tr.Commit();
                }
                if (row != null) Data.Db.CarParkMirrorUpsert(row);
            }
            catch (Exception ex) { Fault.Note("CarParkRelay — the project's mirror of the car park was not written (the drawing has it)", ex); }
        }
        /// <summary>
        /// The same mirror, from inside a transaction that is already open.
        /// </summary>
        public static void MirrorIn(Database db, Transaction tr, string id, CarParkResult res = null)
        {
            // Used when a transaction is already open: no lock or transaction of its own, and the
            // document is found from the database to check that it is named.
            try
            {
                if (db == null || tr == null || string.IsNullOrEmpty(id)
                    || Data.Db.CurrentProjectId().Length == 0) return;
                Document doc = Acad.DocumentManager.GetDocument(db);
                if (doc == null || !doc.IsNamedDrawing) return;
                Data.Db.CarParkMirrorRow row = MirrorRowOf(db, tr, id, res);
                if (row != null) Data.Db.CarParkMirrorUpsert(row);
            }
            catch (Exception ex) { Fault.Note("CarParkRelay.MirrorIn — the project's mirror of the car park was not written (the drawing has it)", ex); }
        }

        /// <summary>
        /// Counts from the new result win over the record's; with no result the record supplies
        /// them all.
        /// </summary>
        private static Data.Db.CarParkMirrorRow MirrorRowOf(Database db, Transaction tr, string id, CarParkResult res)
        {
            CarParkRecord rec = CarParkRecord.Read(db, tr, id);
            bool haveRes = res != null && res.Kept != null;
            // Without a record the name is empty and the profile id can come only from the result.
            if (rec == null && !haveRes) return null; // no record, and nothing laid: nothing to mirror
            var row = new Data.Db.CarParkMirrorRow
            {
                Id = id,
                Name = rec != null ? rec.Name : "",
                DrawingPath = DrawingOf.Path(db),
            };
            if (haveRes)
            {
                CarParkLayout lay = res.Kept;
                // The result's profile id is preferred, then the record's, then empty.
                row.ProfileId = res.Profile != null ? res.Profile.Id : (rec != null ? rec.ProfileId : "");
                row.Layout = lay.Name;
                // Std goes into Bays; Par is filled only from the record, so a result-based row
                // leaves it unset.
                row.Bays = lay.C.Std;
                row.Acc = lay.C.Acc;
                row.Ev = lay.C.Ev;
                row.Fam = lay.C.Fam;
                row.Islands = lay.C.Islands;
                row.LineMm = lay.C.LineMm;
            }
            else
            {
                // The record holds everything a mirror needs.
                row.ProfileId = rec.ProfileId;
                row.Layout = rec.Layout;
                row.Bays = rec.Std;
                row.Acc = rec.Acc;
                row.Ev = rec.Ev;
                row.Fam = rec.Fam;
                row.Par = rec.Par;
                row.Islands = rec.Islands;
                row.LineMm = rec.LineMm;
            }
            // The stops are read in the same transaction, whichever source supplied the counts.
            row.Stops = StopRowsIn(db, tr, id, rec);
            return row;
        }

        /// <summary>
        /// The car park's wheel stops for the mirror, read in the caller's
        /// transaction: the same rows the takeoff makes
        /// (CarParkTakeoff.StopRows).
        /// </summary>
        internal static List<Data.Db.CarParkStopRow> StopRowsIn(Database db, Transaction tr,
            string id, CarParkRecord rec)
        {
            try
            {
                // The scale comes from the record when positive, else from the drawing, else 1
                // (the !(x > 0) form also catches NaN).
                double mmPerU = rec != null && rec.MmPerUnit > 0 ? rec.MmPerUnit : ThumbnailService.MmPerUnitOf(db);
                if (!(mmPerU > 0)) mmPerU = 1;
                // The takeoff is read for every car park in the drawing and the one with this id
                // is kept; if none matches, StopRows gets null.
                CarParkTally t = CarParkTakeoff.Read(db, tr, mmPerU)
                    .FirstOrDefault(x => x.Id == id);
                return CarParkTakeoff.StopRows(t);
            }
            catch (Exception ex)
            {
                Fault.Note("CarParkRelay — a car park's wheel stops were not read for the project's mirror", ex);
                return new List<Data.Db.CarParkStopRow>();
            }
        }

        /// <summary>
        /// The same reading, in its own read transaction.
        /// </summary>
        internal static List<Data.Db.CarParkStopRow> StopRows(Document doc, string id)
        {
            // The same read in its own read-locked transaction, for callers without one; failures
            // give an empty list.
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    List<Data.Db.CarParkStopRow> rows = StopRowsIn(doc.Database, tr, id,
                        CarParkRecord.Read(doc.Database, tr, id));
                    tr.Commit();
                    return rows;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("CarParkRelay — a row's wheel stops were not read for the project's mirror", ex);
                return new List<Data.Db.CarParkStopRow>();
            }
        }

        /// <summary>
        /// The grid said out of date, but this is what the car park is
        /// now: the outline becomes the frame's, the record is rewritten,
        /// and the checksum is taken of the drawing as it stands.
        /// </summary>
        public static void KeepAsEditedAct(string id)
        {
            // Nothing is re-laid: the record and the checksum are brought up to date with the
            // drawing as it now stands.
            ActCommands.Run("LSCARPARKRELAY", () =>
            {
                Document doc = Acad.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                string nm = "";
                CommandBridge.RunInDocument((d, tr) =>
                {
                    Database db = d.Database;
                    CarParkRecord rec = CarParkRecord.Read(db, tr, id);
                    if (rec == null) return;
                    nm = rec.Name;
                    Polyline frame = FrameOf(db, tr, rec);
                    double mmPerU = ThumbnailService.MmPerUnitOf(db);
                    string why;
                    // With no frame or an unreadable outline, the record keeps its old site and
                    // arcs, but the handles and the checksum are still refreshed.
                    List<LayPt> outline = frame == null ? null : CarParkPlacer.ReadOutline(frame, mmPerU, out why);
                    if (outline != null)
                    {
                        rec.Spec.Site = outline;
                        CarParkIslandBlock.Rounded arcs = CarParkPlacer.ReadArcs(frame, mmPerU);
                        if (arcs != null) rec.Spec.SiteArcs = arcs;
                    }
                    // Pieces the user has erased since the last lay are no longer
                    // there: the record keeps what remains, and forgets the rest.
                    rec.Handles = rec.Handles.Where(h =>
                    {
                        ObjectId o = IdOfHandle(db, h);
                        return !o.IsNull && !o.IsErased;
                    }).ToList();
                    CarParkRecord.Write(db, tr, rec);
                    // Existing edits are kept and only their Id and Check change; without any, a
                    // new set with this id is written.
                    CarParkEdits e = ReadEdits(db, tr, id) ?? new CarParkEdits { Id = id };
                    e.Id = id;
                    // The checksum is taken over the filtered handles, so erased pieces no longer
                    // force the -1 result.
                    e.Check = Checksum(db, tr, rec.Handles);
                    WriteEdits(db, tr, e);
                });
                try
                {
                    doc.Editor.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " " + nm + " kept as edited — it is the car park's own now; Re-Lay lays it again from its frame.");
                }
                catch { }
            });
        }

        // --------------------------------------------- typed commands

        /// <summary>
        /// The relay command: the car park from the context menu's pending
        /// pick or from a selection, then its way of re-laying.
        /// </summary>
        public static void Typed()
        {
            // The grips and the context menu are set up on every run before the drawing lock is
            // checked.
            Document doc = Acad.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            CarParkGrips.Ensure();
            CarParkContextMenu.Ensure();
            if (DrawingLock.Refuse("LSCARPARKRELAY")) return;
            // A pending pick from the car park's context menu carries the car
            // park and the way of re-laying.
            CarParkContextMenu.Pending pend = CarParkContextMenu.TakePending(doc, "relay");
            // A pending pick from the context menu wins; otherwise the user is asked to pick a car
            // park, and an empty id ends the command.
            string id = pend != null ? pend.CarParkId : PickCarPark(doc);
            if (string.IsNullOrEmpty(id)) return;
            CarParkChange change = null;
            string word = "laid again on its frame";
            // The screen toggle is a change applied inside Replace, after the frame's outline has
            // been read.
            if (pend != null && pend.Arg == "screen")
            {
                // A click on an edge, from the menu or asked for here; a click
                // near no edge changes nothing.
                Point3d at;
                if (pend.Point.HasValue) at = pend.Point.Value;
                else
                {
                    var pr = doc.Editor.GetPoint(new PromptPointOptions("\nClick near the edge that needs a screen (or no longer does): "));
                    if (pr.Status != PromptStatus.OK) return;
                    // A prompted point is moved from the user's coordinate system into world
                    // coordinates, then to millimetres in the callback.
                    at = pr.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                }
                string said = "";
                // said is filled inside the callback and printed after RelayNow; a click near no
                // edge still re-lays the car park, with the edges unchanged.
                change = new CarParkChange { SpecAndEdits = (spec, e, mmPerU) =>
                {
                    var p = new LayPt(at.X * mmPerU, at.Y * mmPerU);
                    int s = CarParkScreens.SideOf(spec.Site, p);
                    if (s < 0) { said = "that click is near no edge of it (within "
                        + 3.0 + " m) - nothing changed"; return; }
                    // Toggle flips the screen at the clicked side and reports whether that side
                    // now needs one, which picks the message.
                    bool needed = CarParkScreens.Toggle(spec.Site, e.Screens, p);
                    said = CarParkScreens.SideName(spec.Site, s) + (needed
                        ? " needs a screen: the profile's setback kept there as a screen island"
                        : " no longer needs a screen: bays laid to its line");
                } };
                RelayNow(id, change, "laid again");
                if (said.Length > 0)
                    try { doc.Editor.WriteMessage("\n" + Core.Brand.LinePrefix + " " + said + "."); } catch { }
                return;
            }
            if (pend != null && pend.Arg == "nopath")
            {
                // No Path Here has its own flow and re-lays only if something changes.
                NoPathHere(doc, id, pend);
                return;
            }
            if (pend != null)
            {
                // Head or loop becomes the edits' DeadEnds, with the matching word; any other
                // argument re-lays with no change.
                if (pend.Arg == "head" || pend.Arg == "loop")
                {
                    string way = pend.Arg;
                    change = new CarParkChange { Edits = e => e.DeadEnds = way };
                    word = way == "loop" ? "laid again with a Loop at its dead ends"
                        : "laid again with Turning Heads at its dead ends";
                }
            }
            RelayNow(id, change, word);
        }

        // No Path Here from the context menu: a pick on one of this car park's strip
        // walkways adds the point to its no-path list; a click inside an island whose
        // strip opted out takes those points back.
        private static void NoPathHere(Document doc, string id, CarParkContextMenu.Pending pending)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // Scale falls back to 1 when missing or NaN, so the point still converts.
            double mmPerU = ThumbnailService.MmPerUnitOf(db); if (!(mmPerU > 0)) mmPerU = 1;
            Point3d at;
            if (pending.Point.HasValue) at = pending.Point.Value;
            else
            {
                var pr = ed.GetPoint(new PromptPointOptions("\nClick inside the strip: "));
                if (pr.Status != PromptStatus.OK) return;
                at = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            }
            LayPt pt = new LayPt(at.X * mmPerU, at.Y * mmPerU);
            bool onStripPath = false;
            var back = new List<LayPt>();
            string way = "";
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                CarParkEdits edits = ReadEdits(db, tr, id) ?? new CarParkEdits();
                // The picked objects are checked for a walkway tag that matches one of this car
                // park's strip walkways; the first match wins.
                foreach (ObjectId oid in pending.Ids)
                {
                    if (oid.IsNull || oid.IsErased) continue;
                    WalkwayIdentity.Tag tag = WalkwayIdentity.Read(tr.GetObject(oid, OpenMode.ForRead));
                    Walkway w = tag == null ? null : edits.Walkways.FirstOrDefault(x => x.Id == tag.WalkwayId);
                    if (w != null && w.IsStrip) { onStripPath = true; way = w.Name; break; }
                }
                // Otherwise the click is looked up among this car park's island pieces, and every
                // No Path point inside an island that holds the click is gathered to be taken
                // back.
                if (!onStripPath)
                {
                    CarParkRecord rec = CarParkRecord.Read(db, tr, id);
                    Polyline frame = rec == null ? null : FrameOf(db, tr, rec);
                    var lot = frame == null ? null : tr.GetObject(frame.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                    if (lot != null)
                        foreach (CarParkDraw.TypedPiece pc in CarParkDraw.Read(tr, lot, id, mmPerU).Pieces)
                        {
                            if (pc.Q == null || !LandscapeSuite.Core.CarParks.CarParkTypes.IsIsland(pc.Role)
                                || !CarParkGeom.InPoly(pt, pc.Q)) continue;
                            back.AddRange(edits.NoPathAt.Where(q => CarParkGeom.InPoly(q, pc.Q)));
                        }
                }
                // The transaction only reads; it is committed and closed before the relay opens
                // its own.
                tr.Commit();
            }
            if (!onStripPath && back.Count == 0)
            { ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix
                + " there is no strip path there to take out, and no strip there that opted out — nothing changed."); return; }
            // Points to take back are matched within 1 mm, so a point that moved slightly through
            // a round trip is still removed.
            CarParkChange change = new CarParkChange { Edits = e =>
            {
                if (onStripPath) e.NoPathAt.Add(pt);
                else e.NoPathAt.RemoveAll(q => back.Any(b => CarParkGeom.Dist(b, q) < 1));
            } };
            // The message names the walkway that no longer runs through the strip, when it has a
            // name.
            RelayNow(id, change, onStripPath
                ? "laid again with No Path Here on that strip" + (way.Length > 0 ? " (" + way + " no longer runs through it)" : "")
                : "laid again with that strip's path back");
        }

        /// <summary>
        /// Prompts for a drawn car park: the implied selection, or a pick of
        /// any of its pieces or its frame. Returns its id, or empty.
        /// </summary>
        public static string PickCarPark(Document doc)
        {
            // An implied selection is used first, and only its first object; otherwise one entity
            // is prompted for.
            Editor ed = doc.Editor;
            ObjectId picked = ObjectId.Null;
            PromptSelectionResult sel = ed.SelectImplied();
            if (sel.Status == PromptStatus.OK && sel.Value != null && sel.Value.Count > 0)
                picked = sel.Value.GetObjectIds()[0];
            if (picked.IsNull)
            {
                PromptEntityResult pe = ed.GetEntity("\nSelect a car park (any of its bays, aisles or its frame): ");
                if (pe.Status != PromptStatus.OK) return "";
                picked = pe.ObjectId;
            }
            string id = "";
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The id comes from the picked object's identity tag, so a frame, a bay or an
                // extra piece all lead to the same car park.
                id = IdOf(tr.GetObject(picked, OpenMode.ForRead));
                tr.Commit();
            }
            if (id.Length == 0)
                ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " that is not part of a car park.");
            return id;
        }

        // ---------------------------------------------------- plumbing

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// An empty project id stands when the project id cannot be read, so drawing can go on
        /// without a project.
        /// </summary>
        private static string JobId() { try { return Data.Db.CurrentProjectId(); } catch { return ""; } }
    }
}
