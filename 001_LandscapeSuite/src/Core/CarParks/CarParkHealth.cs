/*
 * Builds the car park findings that Diagnostics shows. Problems reads the drawing in front through
 * Rows, which takes a kept Snapshot or builds one with Live and Read in a single walk of the
 * layouts. Judge then turns that snapshot into findings, and Gather folds them into one row per
 * car park, or into one shared row for car parks whose only finding is of the same kind. The
 * project's mirror rows for other drawings get only the Accessible check. The last findings of
 * each document are kept in _last and shown again while a read is held back or given up. Door and
 * Fix2 turn the rows' "carpark:<verb>:<id>" button strings into actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using LandscapeSuite.UI;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// The car parks' findings for Diagnostics: a frame that is gone or was
    /// moved, pieces moved or erased by hand, the Code Profile's numbers
    /// (Accessible bays, shade) and what stands in the way, read from the
    /// drawing in front; the project's car parks in other drawings are read
    /// from the project's mirror.
    /// </summary>
    public static class CarParkHealth
    {
        /// <summary>
        /// Producer is the first part of every key built here ("carpark:&lt;id&gt;:&lt;kind&gt;").
        /// Gather and Fix2 compare a key's first part with it to tell this tool's rows from rows of
        /// other producers.
        /// </summary>
        public const string Producer = "carpark";
        /// <summary>
        /// The owner window handed as it is to AskWindow.Ask when Remove the Rest asks first;
        /// nothing in this class sets it.
        /// </summary>
        public static System.Windows.Window AskOwner;

        /// <summary>
        /// Used by Hex to parse handle strings independently of the user's culture.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The last findings of each drawing — they stand while a read is held
        // back or given up.
        static readonly Dictionary<string, List<Problem>> _last = new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);
        // The kept reads of the drawings.
        static readonly KeptReads<Snapshot> _kept = new KeptReads<Snapshot>(Producer);
        /// <summary>
        /// The outcome of reading the project's plants: either List or Fault. Crowns and Read check
        /// Fault before List, so a failed read is never taken for an empty list.
        /// </summary>
        sealed class PlantList { public List<LandscapeSuite.Drawing.CarParks.CarParkDress.Plant> List; public Exception Fault; }

        /// <summary>
        /// Everything one health read of a drawing collects. Judge works only from this object, so
        /// it needs no transaction and can run again on a kept snapshot.
        /// </summary>
        public sealed class Snapshot
        {
            /// <summary>
            /// Opens counts the objects this read opened. OpensBefore estimates what the separate
            /// walks would have opened. Both feed only the Perf note in Live.
            /// </summary>
            public long Opens, OpensBefore;
            public List<CarParkRecord> Recs = new List<CarParkRecord>();
            /// <summary>
            /// Unit and MmPerU keep these defaults when the drawing has no car park records,
            /// because Read returns before setting them.
            /// </summary>
            public string Unit = "mm";
            public double MmPerU = 1;
            public List<Thing> Things = new List<Thing>();            // blocks, walls and kerbs
            /// <summary>
            /// Keyed by the record's id, with a null id stored under "", the same way Read and
            /// Judge look it up.
            /// </summary>
            public Dictionary<string, Park> Parks = new Dictionary<string, Park>(StringComparer.Ordinal);
            public string Crowns = "";   // the plants' crowns, for the kept read's key
        }
        /// <summary>
        /// One car park's result from Read. A record with no frame and no pieces left gets only
        /// Deleted = true and is skipped by Judge and by Mirrors.
        /// </summary>
        public sealed class Park
        {
            public bool FrameGone, FrameMoved;
            public double Check;            // a number that moves when a piece is moved or deleted by hand
            public int StopsWithoutItem;    // wheel stops drawn without an item
            public bool ShadeRead;          // Shade was read
            public double Shade;            // the shade at maturity, 0..1 — from this drawing's plants
            public int Planted;             // the plants under the islands
            public int Left;                // pieces still drawn of a car park whose frame is gone
            public bool Deleted;            // the frame, and every piece, are gone
            /// <summary>
            /// Read replaces this with the edits kept in the drawing for the car park, or with a
            /// fresh CarParkEdits when none are read.
            /// </summary>
            public CarParkEdits E = new CarParkEdits();
        }
        /// <summary>
        /// A tagged piece found in model space, kept with its opened entity so ShadeOf can read it
        /// without opening it again; grouped by car park id in Read's own dictionary.
        /// </summary>
        sealed class Mine { public ObjectId Id; public Entity Ent; public CarParkIdentity.Tag Tag; }
        /// <summary>
        /// Something that may stand in the way, in mm: a block as its insert point, or a wall or
        /// kerb line or polyline as its vertices and segments. Kerb marks the kerb layers, which
        /// the sight check skips and the entry check uses.
        /// </summary>
        public sealed class Thing { public bool Kerb; public string Name = ""; public List<LayPt> Pts = new List<LayPt>(); public List<LayPt[]> Segs = new List<LayPt[]>(); }

        /// <summary>
        /// Adds this drawing's findings first, then the Accessible findings of the project's other
        /// drawings. Each half has its own try, so a failure in one still lets the other add its
        /// rows.
        /// </summary>
        public static void Problems(Project p, ProblemList list)
        {
            // With no project or no list, nothing is read and nothing is added.
            if (p == null || list == null) return;
            // Stays "" when no drawing is in front or its path is empty, and then no mirror row is
            // skipped as "this drawing".
            string here = "";
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    here = Norm(DrawingOf.Path(doc.Database));
                    List<Problem> rows;
                    // While RedoGuard holds, the drawing is not read: the last findings kept under
                    // this document's name are shown again, and nothing is shown if there are
                    // none.
                    if (RedoGuard.Holds()) { lock (_last) _last.TryGetValue(doc.Name, out rows); }
                    else
                    {
                        // Rows returns null when the read was given up. In that case _last is left
                        // as it was and its rows are reused.
                        rows = Rows(doc);
                        if (rows != null) lock (_last) _last[doc.Name] = rows;
                        else lock (_last) _last.TryGetValue(doc.Name, out rows);
                    }
                    // rows is still null only when this document has never been read, and then
                    // this drawing adds no findings.
                    if (rows != null) foreach (Problem pr in rows) list.Add(pr);
                }
            }
            catch (Exception ex)
            {
                // HealthLive.Again is not written to the log, but it still adds the could-not-run
                // row, with Rank 90 and Blocks severity.
                if (!(ex is HealthLive.Again)) Fault.Note("CarParkHealth — the drawing in front was not read", ex);
                list.Add(new Problem { Producer = Producer, Key = "err:carpark", Sev = Severity.Blocks, CouldNotRun = true, Rank = 90, Icon = "⛔",
                    Text = "the car park check could not read this drawing — " + ex.Message });
            }

            // The project's mirror of OTHER drawings (this drawing's own rows
            // are read just above).
            try
            {
                // Runs even when the drawing in front failed above, so the other drawings'
                // findings still appear.
                List<Db.CarParkMirrorRow> mirrors = Db.CarParkMirrors();
                // With no mirror rows the method ends here, and Gather is not called.
                if (mirrors.Count == 0) return;
                CarParkProfile now = Profile();
                List<Problem> rows = new List<Problem>();
                Dictionary<string, KeyValuePair<string, int>> bays = new Dictionary<string, KeyValuePair<string, int>>(StringComparer.Ordinal);
                foreach (Db.CarParkMirrorRow m in mirrors)
                {
                    // This drawing's own rows are skipped because Rows already judged them from
                    // the drawing itself. Both sides go through Norm so that differences in how a
                    // path is written do not count.
                    if (here.Length > 0 && Norm(m.DrawingPath) == here) continue;
                    // The bay total the Accessible share is taken of: standard, Accessible, EV and
                    // family bays. For example, 40 + 2 + 4 + 2 gives 48.
                    int n = m.Bays + m.Acc + m.Ev + m.Fam;
                    int need = CarParkLive.AccNeed(n, now);
                    // Gather uses this to name the car park on its row; the id is the key part
                    // that Row puts between "carpark:" and the kind.
                    bays[m.Id] = new KeyValuePair<string, int>(m.Name, n);
                    string file = SafeName(m.DrawingPath);
                    // When UpdatedUtc does not parse, asOf stays default(DateTime). The flags read
                    // a string without a zone as UTC.
                    DateTime asOf; DateTime.TryParse(m.UpdatedUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out asOf);
                    // The Accessible count is the only check made on another drawing, since its
                    // mirror row holds only counts.
                    if (m.Acc < need)
                        rows.Add(Row(m.Id, "acc", Severity.Decide,
                            m.Name + " has " + m.Acc + " Accessible bay" + (m.Acc == 1 ? "" : "s") + " of the " + need + " the Code Profile asks (" + Pct(now["acc_share"]) + " of " + n + ") — in " + file,
                            m.Name, "Accessible: " + m.Acc + " of the " + need + " the profile asks", m.DrawingPath, asOf, "open it ▸", "watch:" + m.DrawingPath));
                }
                // The "watch:" door on each row makes Gather give the line a single Open It button
                // instead of the usual ones.
                foreach (Problem z in Gather(rows, bays)) list.Add(z);
            }
            catch (Exception ex) { Fault.Note("CarParkHealth — the project's car parks were not read", ex); }
        }

        /// <summary>
        /// Builds a finding for another drawing's car park. It uses Rank 50, where Judge uses 40,
        /// and Locates.Nowhere when the mirror row has no path.
        /// </summary>
        static Problem Row(string id, string kind, Severity sev, string text, string subject, string what, string path, DateTime asOf, string go, string door)
        {
            return new Problem
            {
                Producer = Producer, Key = "carpark:" + id + ":" + kind, Sev = sev, Rank = 50, Icon = "⚠",
                Text = text, Subject = subject, What = what, Path = path,
                AsOf = asOf, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                Go = go, Door = door
            };
        }
        /// <summary>
        /// Resolves the Code Profile standing now; the name given out by Resolve is not used here.
        /// </summary>
        static CarParkProfile Profile() { string n; return CarParkProfile.Resolve(out n); }

        // Is any of the drawing's car parks still standing?
        internal static bool AnyStanding(Snapshot s)
        {
            if (s == null || s.Recs == null || s.Recs.Count == 0) return false;
            foreach (CarParkRecord r in s.Recs) { Park p; if (!s.Parks.TryGetValue(r.Id ?? "", out p) || p == null || !p.Deleted) return true; }
            return false;
        }

        // The drawing's car parks, judged in the drawing's unit and with the
        // Code Profile standing now.
        static List<Problem> Rows(Document doc)
        {
            // now is resolved at most once, either by the crown lambda or at the Judge call. A
            // drawing whose key never needs the fallback crown then resolves the profile only at
            // Judge.
            CarParkProfile now = null;
            Func<double> crown = () => (now ?? (now = Profile()))["crown"];
            // Hooked on every read, before the kept snapshot is looked up.
            LandscapeSuite.Drawing.CarParks.CarParkGone.Hook(doc);
            bool abandon;
            // The first key lambda reads the project's plants now, and the second gives the crowns
            // a snapshot was read with. Both give "" when nothing stands, so a drawing without
            // standing car parks never reads the plants for its key. Live is handed over as the
            // way to read a fresh snapshot.
            Snapshot s = _kept.Get(doc,
                k => AnyStanding(k) ? Crowns(ProjectPlants(), crown) : "",
                k => AnyStanding(k) ? k.Crowns : "",
                d => Live(d, crown),
                out abandon);
            if (abandon) return null;   // the read was given up: the last findings stand
            // Every car park is gone or deleted: the empty list replaces the drawing's last
            // findings in Problems.
            if (!AnyStanding(s)) return new List<Problem>();
            // now may already have been resolved by the crown lambda during the read or the key.
            return Judge(s, now ?? Profile(), DrawingOf.Path(doc.Database));
        }

        // The drawing in front, read under a read lock.
        static Snapshot Live(Document doc, Func<double> crown)
        {
            // The read lock, the transaction and the Perf scope are all released when the using
            // blocks end, even if Read throws.
            Database d = doc.Database;
            using (Perf.Scope p = Perf.Watch("car park health read"))
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = d.TransactionManager.StartTransaction())
            {
                Snapshot s = Read(d, tr, crown);
                // Nothing is changed; the transaction is committed rather than left to abort when
                // it is disposed.
                tr.Commit();
                // The Perf note records the count of records and the opens against the estimate
                // for the separate walks.
                p.Items = s.Recs.Count;
                p.Note = s.Opens + " opens (the walks before: " + s.OpensBefore + ")";
                return s;
            }
        }

        // The project's plants. A failed read is NOT an empty crown list —
        // the fault is kept.
        static PlantList ProjectPlants()
        {
            // The fault is kept rather than thrown, so Crowns can return "!" and Read can skip
            // shade instead of judging with no plants.
            PlantList r = new PlantList();
            try { r.List = LandscapeSuite.Drawing.CarParks.CarParkDress.Plants(); }
            catch (Exception ex) { r.Fault = ex; }
            return r;
        }

        // The plants' crowns as one key: each plant with its crown, then the
        // fallback crown; "!" when the plants could not be read.
        static string Crowns(PlantList pp, Func<double> fallback)
        {
            // "!" differs from the "" of an empty plant list, so a failed read and a project with
            // no plants never share a key.
            if (pp == null || pp.Fault != null || pp.List == null) return "!";
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            // Each crown is written with "R" so that any change in its value changes the key. For
            // example, a plant P1 with crown 4000 adds "P1=4000;".
            foreach (LandscapeSuite.Drawing.CarParks.CarParkDress.Plant q in pp.List) b.Append(q.Id).Append('=').Append(q.CrownMm.ToString("R", CultureInfo.InvariantCulture)).Append(';');
            // The fallback is added only when there are plants, because only a placed plant
            // without a crown of its own uses it. Calling it may resolve the profile.
            if (pp.List.Count > 0 && fallback != null) b.Append('|').Append(fallback().ToString("R", CultureInfo.InvariantCulture));
            return b.ToString();
        }

        // The health read: the records, the pieces they point to, the bays'
        // wheel stops, the blocks, walls and kerbs, and the placed plants as
        // discs, in one walk of the layouts.
        public static Snapshot Read(Database db, Transaction tr, Func<double> crownFallback)
        {
            Snapshot s = new Snapshot();
            s.Recs = CarParkRecord.ReadAll(db, tr);
            // Even with no records, Mirrors runs. With nothing standing, every mirror row of this
            // drawing is deleted.
            if (s.Recs.Count == 0) { Mirrors(db, tr, s); return s; }   // nothing to say, nothing to read in full

            s.Unit = ThumbnailService.UnitShortOf(db) ?? "mm";
            double mmPerU = ThumbnailService.MmPerUnitOf(db);
            // The negated test also catches NaN, so a unit that cannot be read is taken as 1 mm
            // per drawing unit.
            if (!(mmPerU > 0)) mmPerU = 1;
            s.MmPerU = mmPerU;

            HashSet<long> wanted = new HashSet<long>();
            // The handles the records point to, parsed from hex. Handles that do not parse are
            // left out and are looked up by string later in Checksum and ShadeOf.
            foreach (CarParkRecord r in s.Recs) foreach (string h in r.Handles) { long hv; if (Hex(h, out hv)) wanted.Add(hv); }

            // The project's plants: each plant's crown by its id.
            Dictionary<string, double> crownOf = null;
            // NaN means the fallback crown is not yet resolved. It is resolved once, at the first
            // placed plant that matches a project plant.
            double defaultCrown = double.NaN;
            PlantList pp = ProjectPlants();
            Exception crownFault = pp.Fault;
            // A throw while building the dictionary counts as a plant fault, with the same result
            // as a failed plant read.
            if (crownFault == null) try
                {
                    crownOf = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    foreach (LandscapeSuite.Drawing.CarParks.CarParkDress.Plant q in pp.List) crownOf[q.Id] = q.CrownMm;
                }
                catch (Exception ex) { crownFault = ex; }
            // The key is made from the plant read even when the dictionary above failed, so it
            // does not by itself show that fault.
            s.Crowns = Crowns(pp, crownFallback);   // every plant's crown, for the key

            List<CarParkDisc> discs = new List<CarParkDisc>();
            Dictionary<string, int> stops = new Dictionary<string, int>(StringComparer.Ordinal);
            Exception stopFault = null;
            // Each block definition's stop mark, read once per definition by Stop and reused for
            // every bay that inserts it.
            Dictionary<ObjectId, string> stopOfDef = new Dictionary<ObjectId, string>();
            Dictionary<string, List<Mine>> own = new Dictionary<string, List<Mine>>(StringComparer.Ordinal); // a park's own pieces, by its record
            // The entities the walk opened whose handles a record names, so Checksum and ShadeOf
            // use them instead of opening them again.
            Dictionary<long, Entity> byHandle = new Dictionary<long, Entity>();
            // Block names cached by definition for AddThing.
            Dictionary<ObjectId, string> names = new Dictionary<ObjectId, string>();
            // These counters feed only the OpensBefore estimate.
            long inserts = 0, polylines = 0, lines = 0, msObjects = 0, paperOpens = 0;

            ObjectId msId = SymbolUtilityServices.GetBlockModelSpaceId(db);
            foreach (ObjectId bid in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                BlockTableRecord btr = tr.GetObject(bid, OpenMode.ForRead) as BlockTableRecord;
                // Only layouts are walked (model space and paper space layouts); other block
                // definitions are only opened when a block in a layout points to them.
                if (btr == null || !btr.IsLayout) continue;
                bool inMs = bid == msId;
                foreach (ObjectId oid in btr)
                {
                    // Every model space object is counted, including those of classes that are
                    // never opened, because the estimate assumes a walk for each sited car park.
                    if (inMs) msObjects++;
                    string cls;
                    // When an object's class cannot be read, the object is skipped; only the first
                    // such fault is kept, and it counts as a stop fault.
                    try { cls = oid.ObjectClass.DxfName; } catch (Exception ex) { if (stopFault == null) stopFault = ex; continue; }
                    bool isBlock = cls == "INSERT";
                    bool isPl = cls == "LWPOLYLINE";
                    bool isLn = cls == "LINE";
                    if (!inMs)
                    {
                        // A paper space layout: only the bays' wheel stops are read.
                        if ((isBlock || isPl) && stopFault == null) try
                            {
                                Entity e0 = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                                s.Opens++; paperOpens++;
                                if (e0 != null && !e0.IsErased) Stop(tr, e0, CarParkIdentity.Read(e0), stops, stopOfDef);
                            }
                            catch (Exception ex) { stopFault = ex; }
                    }
                    else if (isBlock || isPl || isLn)
                    {
                        // Only these three classes are opened in model space; every other class is
                        // passed over without being opened.
                        if (isBlock) inserts++; else if (isPl) polylines++; else lines++;
                        Entity ent = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                        s.Opens++;
                        if (ent == null) continue;
                        CarParkIdentity.Tag tag = CarParkIdentity.Read(ent);
                        long hv = ent.Handle.Value;
                        if (wanted.Contains(hv)) byHandle[hv] = ent;
                        // Untagged entities may stand in the way. AddThing keeps blocks, and lines
                        // or polylines on wall or kerb layers.
                        if (tag == null) AddThing(tr, ent, mmPerU, s.Things, names);
                        // A placed plant of the project, read as a disc of its
                        // crown; a plant without a crown of its own takes the
                        // fallback crown.
                        if (isBlock && crownFault == null && crownOf != null && crownOf.Count > 0) try
                        {
                            BlockReference br0 = ent as BlockReference;
                            string key = br0 == null ? null : CountEngine.ItemKeyFromXData(br0);
                            double v;
                            if (key != null && crownOf.TryGetValue(key, out v))
                            {
                                // A null fallback gives 0, so such a plant adds a disc of zero
                                // crown.
                                if (double.IsNaN(defaultCrown)) defaultCrown = crownFallback == null ? 0 : crownFallback();
                                // Positions are converted to mm. For example, an insert at (12, 3)
                                // in a metre drawing (1000 mm per unit) gives a disc at (12000,
                                // 3000). A crown of 0 or less takes the fallback.
                                discs.Add(new CarParkDisc(new LayPt(br0.Position.X * mmPerU, br0.Position.Y * mmPerU), v > 0 ? v : defaultCrown));
                            }
                        }
                        catch (Exception ex) { crownFault = ex; }
                        // Lines are never a car park's pieces for stops or shade, and untagged
                        // entities belong to no car park.
                        if (tag == null || isLn) continue;
                        if (stopFault == null) try
                            {
                                if (!ent.IsErased) Stop(tr, ent, tag, stops, stopOfDef);
                            }
                            catch (Exception ex) { stopFault = ex; }
                        List<Mine> mine;
                        // Pieces whose tag has no car park id are grouped under "", the same key
                        // Read uses for a record with a null id.
                        if (!own.TryGetValue(tag.CarParkId ?? "", out mine)) own[tag.CarParkId ?? ""] = mine = new List<Mine>();
                        mine.Add(new Mine { Id = oid, Ent = ent, Tag = tag });
                    }
                }
            }

            // After a plant fault the discs are dropped entirely rather than kept in part, and no
            // car park's shade is read, so no shade finding is made from half a read.
            if (crownFault != null) { Fault.Note("CarParkHealth — the placed plants were not read", crownFault); discs = new List<CarParkDisc>(); }
            // After a stop fault all counts are dropped, so no record gets a wheel stop finding
            // from half a walk.
            if (stopFault != null) { Fault.Note("CarParkHealth — the car parks' stops were not read", stopFault); stops.Clear(); }

            // What the separate walks this one replaces would have opened.
            int sited = s.Recs.Count(r => !r.NoSite);
            // The sum: the model space entities once; the inserts again when plants are read;
            // inserts, polylines and paper opens for the stop walk; every model space object once
            // per sited car park; and two opens per recorded handle of each sited car park.
            s.OpensBefore = inserts + polylines + lines + (crownOf != null && crownOf.Count > 0 ? inserts : 0) + (inserts + polylines + paperOpens) + msObjects * sited
                + 2L * s.Recs.Where(r => !r.NoSite).Sum(r => (long)r.Handles.Count);

            foreach (CarParkRecord r in s.Recs)
            {
                Park p = new Park();
                s.Parks[r.Id ?? ""] = p;
                int st;
                if (stops.TryGetValue(r.Id ?? "", out st)) p.StopsWithoutItem = st;
                // Reads the edits kept for the car park, such as the checksum at laying, the sight
                // triangle, the crossover and the layout's own judgments.
                p.E = LandscapeSuite.Drawing.CarParks.CarParkRelay.ReadEdits(db, tr, r.Id) ?? new CarParkEdits();
                // A record with no site has no frame, so frame stays null for it.
                Polyline frame = r.NoSite ? null : LandscapeSuite.Drawing.CarParks.CarParkRelay.FrameOf(db, tr, r);
                // Counted only for sited records, since only they open a frame.
                if (!r.NoSite) s.Opens++;   // the frame, opened for its vertices
                // Also reached for records with no site. Such a record with nothing left drawn is
                // marked Deleted, just like one whose frame was erased.
                if (frame == null)
                {
                    p.Left = LandscapeSuite.Drawing.CarParks.CarParkGone.Left(db, r, p.E);
                    if (p.Left == 0) { p.Deleted = true; continue; }   // a record with nothing left: nothing to fix
                }
                if (!r.NoSite)
                {
                    if (frame == null) p.FrameGone = true;
                    else
                    {
                        string why;
                        // The outline is read in mm and compared with the site the record was laid
                        // with. An outline that cannot be read counts as moved.
                        List<LayPt> fp = LandscapeSuite.Drawing.CarParks.CarParkPlacer.ReadOutline(frame, mmPerU, out why);
                        if (fp == null || !SameOutline(fp, r.Spec.Site)) p.FrameMoved = true;
                        // Only a car park whose frame still stands gets a checksum, so Check stays
                        // 0 for one whose frame is gone.
                        p.Check = Checksum(db, tr, r.Handles, byHandle, s);   // the hand-move check
                        // Shade is read only when the plants were read in full. The car park's own
                        // pieces are passed when the walk found any. A failure here drops only
                        // this car park's shade.
                        if (crownFault == null) try { int pl; p.Shade = ShadeOf(db, tr, r, mmPerU, discs, own.TryGetValue(r.Id ?? "", out List<Mine> m) ? m : null, byHandle, s, out pl); p.Planted = pl; p.ShadeRead = true; }
                        catch (Exception ex) { Fault.Note("CarParkHealth — " + r.Name + "'s shade was not read", ex); }
                    }
                }
            }
            // Runs after the Parks are filled in, because Mirrors judges which car parks stand
            // from their Deleted flags.
            Mirrors(db, tr, s);
            return s;
        }
        // Brings the project's mirror of THIS drawing in line: the rows of
        // car parks no longer standing go, and a standing car park of the
        // current project without a row is mirrored in. Other drawings' rows
        // are never touched.
        static void Mirrors(Database db, Transaction tr, Snapshot s)
        {
            // Any failure is logged and the mirror is left as far as it got, without affecting the
            // snapshot.
            try
            {
                string here = Norm(DrawingOf.Path(db));
                // A drawing without a path has no mirror rows to compare with, so nothing is
                // changed.
                if (here.Length == 0) return;
                List<Db.CarParkMirrorRow> held = Db.CarParkMirrors().Where(m => Norm(m.DrawingPath) == here).ToList();
                // Here a record stands only when it has a Park that is not Deleted. When Read
                // returned early, Parks is empty, so none stand and all of this drawing's rows are
                // deleted.
                HashSet<string> standing = new HashSet<string>((s.Recs ?? new List<CarParkRecord>())
                    .Where(r => s.Parks.TryGetValue(r.Id ?? "", out Park p) && !p.Deleted).Select(r => r.Id), StringComparer.Ordinal);
                // Deletes the mirror rows of car parks that are gone or deleted, matched by id.
                foreach (Db.CarParkMirrorRow m in held) if (!standing.Contains(m.Id)) Db.CarParkMirrorDelete(m.Id);
                HashSet<string> rowed = new HashSet<string>(held.Select(m => m.Id), StringComparer.Ordinal);
                string cur = Db.CurrentProjectId() ?? "";
                // Only standing car parks with no mirror row yet are mirrored in; existing rows
                // are not rewritten here.
                foreach (CarParkRecord r in s.Recs) if (standing.Contains(r.Id) && !rowed.Contains(r.Id))
                    {
                        // Records of another project, or read while no project is current, are not
                        // mirrored.
                        if (cur.Length == 0 || r.ProjectId != cur) continue;   // only the current project's
                        LandscapeSuite.Drawing.CarParks.CarParkRelay.MirrorIn(db, tr, r.Id);
                    }
            }
            catch (Exception ex) { Fault.Note("CarParkHealth — the project's mirror of this drawing's car parks was not brought in line", ex); }
        }

        /// <summary>
        /// Reads a handle written in hex; for example "2A" gives 42. Null, empty or non-hex text
        /// gives false with v = 0.
        /// </summary>
        static bool Hex(string h, out long v)
        {
            v = 0;
            return !string.IsNullOrEmpty(h) && long.TryParse(h, NumberStyles.HexNumber, Inv, out v);
        }

        // A bay's wheel stop, read from its block definition's comments and
        // kept per definition: a bay whose stop has no item is counted into
        // its car park.
        static void Stop(Transaction tr, Entity ent, CarParkIdentity.Tag tag, Dictionary<string, int> stops, Dictionary<ObjectId, string> stopOfDef)
        {
            // Only pieces with a bay role are looked at.
            if (tag == null || !CarParkTypes.IsBay(tag.Role)) return;
            if (CarParkTakeoff.KindOf(tag.Role, tag.TypeId) == null) return;   // a bay with no bay type counts nothing
            BlockReference br = ent as BlockReference;
            if (br == null) return;
            // null = no stop mark; "" = a stop with no item; a name = a stop
            // with its item.
            string stop;
            // The definition's comments are read once per definition id and cached in stopOfDef,
            // so many bays inserting the same definition cost one read.
            if (!stopOfDef.TryGetValue(br.BlockTableRecord, out stop))
            {
                stop = null;
                try
                {
                    BlockTableRecord btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    string kind;
                    // A stop mark with no kind is stored as "", which marks a stop drawn without
                    // an item.
                    if (btr != null && CarParkBayBlock.StopOf(btr.Comments, out kind)) stop = kind ?? "";
                }
                // A definition that cannot be read is no stop — said in the log.
                catch (Exception ex) { Fault.Note("CarParkTakeoff.Read — a bay's wheel stop", ex); }
                // null is cached too, so a definition without a stop, or one that failed to read,
                // is not read again.
                stopOfDef[br.BlockTableRecord] = stop;
            }
            // Only stops without an item are counted. For example, three bays of one car park
            // inserting a definition whose stop has no item add 3 to that car park.
            if (stop != null && stop.Length == 0)
            {
                int c; stops.TryGetValue(tag.CarParkId ?? "", out c);
                stops[tag.CarParkId ?? ""] = c + 1;
            }
        }

        // The move check: each recorded handle's ends, summed (a polyline:
        // its vertices; a point block: its insert point and rotation). A
        // handle that no longer resolves says so at once (-1).
        static double Checksum(Database db, Transaction tr, IEnumerable<string> handles, Dictionary<long, Entity> byHandle, Snapshot snap)
        {
            // The sum is in drawing units, not mm, and is compared with the checksum kept in the
            // car park's edits.
            double sum = 0;
            foreach (string h in handles)
            {
                long hv; Entity fromWalk; DBObject o;
                // Entities the walk already opened are reused; other handles are resolved through
                // the relay.
                if (Hex(h, out hv) && byHandle.TryGetValue(hv, out fromWalk)) o = fromWalk;
                else
                {
                    ObjectId id = LandscapeSuite.Drawing.CarParks.CarParkRelay.IdOfHandle(db, h);
                    // A handle that no longer resolves, or one that resolves to an erased object,
                    // ends the check at once with -1, whatever the other handles hold.
                    if (id.IsNull || id.IsErased) return -1;
                    // Opened with erased objects allowed, so an erased piece gives -1 instead of
                    // throwing.
                    o = tr.GetObject(id, OpenMode.ForRead, true);
                    snap.Opens++;   // a handle the walk did not open
                    if (o.IsErased) return -1;
                }
                Polyline pl = o as Polyline;
                // For example, a polyline with vertices (0,0), (10,0) and (10,5) adds 25; a block
                // at (3,4) rotated 0.5 rad adds 7.5. Other kinds of entity add nothing.
                if (pl != null) for (int i = 0; i < pl.NumberOfVertices; i++) { Point2d q = pl.GetPoint2dAt(i); sum += q.X + q.Y; }
                else { BlockReference br = o as BlockReference; if (br != null) sum += br.Position.X + br.Position.Y + br.Rotation; }
            }
            // Rounded to three decimals so that floating noise does not read as a move.
            return Math.Round(sum, 3);
        }

        // The findings of each car park against its kept work and the Code
        // Profile: frame gone, wheel stops without an item, out of date,
        // Accessible bays, the sight triangle, the entry's kerb, bays skipped
        // on a bend, tight bends, narrow aisle meetings, shade, and the
        // profile changed since laying — then gathered per car park.
        public static List<Problem> Judge(Snapshot s, CarParkProfile now, string path)
        {
            // Findings are gathered into rows, then Gather folds them. The result is empty when
            // the snapshot is null or has no records.
            List<Problem> rows = new List<Problem>();
            Dictionary<string, KeyValuePair<string, int>> bays = new Dictionary<string, KeyValuePair<string, int>>(StringComparer.Ordinal);
            if (s == null || s.Recs.Count == 0) return rows;
            List<CarParkRecord> recs = s.Recs;
            List<Thing> things = s.Things;
            double mmPerU = s.MmPerU;
            string unit = s.Unit;
            // The drawing's bay total, for the grouping line's count.
            foreach (CarParkRecord r in recs) bays[r.Id] = new KeyValuePair<string, int>(r.Name, r.Std + r.Acc + r.Ev + r.Fam + r.Par);
            foreach (CarParkRecord r in recs)
            {
                // A record with no Park still gets the checks below, up to the point where a
                // missing Park ends them.
                Park p; s.Parks.TryGetValue(r.Id ?? "", out p);
                if (p != null && p.Deleted) continue;
                // Every finding built here shares this key form, Rank 40, a Show door and this
                // drawing's path; the kind is the third part of the key that Gather groups by.
                Func<string, Severity, string, string, Problem> add = (kind, sev, text, what) =>
                {
                    Problem pr = new Problem
                    {
                        Producer = Producer, Key = "carpark:" + r.Id + ":" + kind, Sev = sev, Rank = 40, Icon = "⚠",
                        Text = text, Subject = r.Name, What = what,
                        Path = path, Locates = Locates.File, Go = "show ▸", Door = "carpark:show:" + r.Id
                    };
                    rows.Add(pr);
                    return pr;
                };
                // The frame was deleted: the pieces still drawn are said once,
                // with the doors that remove them or draw the frame again.
                if (p != null && p.FrameGone)
                {
                    int left = p.Left;
                        rows.Add(new Problem
                        {
                            Producer = Producer, Key = "carpark:" + r.Id + ":framegone", Sev = Severity.Decide, Rank = 40, Icon = "⚠",
                            Text = "Car Park " + r.Name + ": Frame Deleted — its frame was erased and " + left + " of its piece" + (left == 1 ? " is" : "s are") + " still drawn. Remove the Rest erases " + (left == 1 ? "it" : "them") + "; Draw Its Frame Again puts its frame back where it was laid.",
                            Subject = r.Name, What = "Frame Deleted (" + left + " piece" + (left == 1 ? "" : "s") + " left)",
                            Path = path, Locates = Locates.File, Go = "show ▸", Door = "carpark:show:" + r.Id
                        });
                    continue;
                }
                // Wheel stops drawn with no item.
                if (p != null && p.StopsWithoutItem > 0)
                {
                    int left = p.StopsWithoutItem;
                        rows.Add(new Problem
                        {
                            Producer = Producer, Key = "carpark:" + r.Id + ":stopitem", Sev = Severity.Decide, Rank = 40, Icon = "⚠",
                            Text = r.Name + " has " + left + " wheel stop" + (left == 1 ? "" : "s") + " with no item — drawn at the Code Profile's size and counted as Wheel Stop With No Item; pick its item in the bay type's Edit Type ▸ Wheel Stop.",
                            Subject = r.Name, What = "Wheel stops without an item (" + left + ")",
                            Path = path, Locates = Locates.File, Go = "show ▸", Door = "carpark:show:" + r.Id
                        });
                }

                // Records with no site, or with no Park, stop after the wheel stop finding, since
                // every check below measures against a laid site.
                if (r.NoSite || p == null) continue;
                CarParkEdits e = p.E ?? new CarParkEdits();
                string id = r.Id;

                // Out of date.
                if (p != null)
                {
                    List<string> why = new List<string>();
                    if (p.FrameGone) why.Add("its frame is gone");
                    else if (p.FrameMoved) why.Add("its frame was moved or reshaped");
                    // The checksum: -1 when a recorded handle stopped
                    // resolving (a piece was erased by hand); otherwise it
                    // moved when a piece's ends did.
                    double ck = p.Check;
                    // With 20 recorded handles, the tolerance is 0.02 drawing units. A kept
                    // checksum of 0 means no checksum was kept, so no move is reported.
                    if (ck < 0) why.Add("a piece was deleted");
                    else if (Math.Abs(ck - e.Check) > 0.001 * Math.Max(1, r.Handles.Count) && e.Check != 0) why.Add("a piece was moved by hand");
                    // Laid by an older version of the layout engine.
                    if (r.Engine < 12) why.Insert(0, "laid by an older engine");
                    if (why.Count > 0)
                    {
                        // Blocks severity: Gather raises any row that holds this finding to
                        // Blocks.
                        Problem pr = add("outofdate", Severity.Blocks,
                            r.Name + " is out of date: " + string.Join(", ", why) + " — Re-Lay lays it again from its frame; Keep As Edited keeps it as it stands.",
                            "Out of date: " + string.Join(", ", why));
                        // Only offered when the frame stands, since Re-Lay lays it again from its
                        // frame.
                        if (!p.FrameGone) { pr.Fix = "Re-Lay"; pr.FixDoor = "carpark:relay:" + id; pr.FixWord = "Re-Lay"; pr.Fix2Word = "Keep As Edited"; pr.Fix2Tip = "keep the car park as it stands — it is no longer out of date"; }
                    }

                    // Accessible — the count the profile asks.
                    int total = r.Std + r.Acc + r.Ev + r.Fam;
                    int acc = r.Acc;
                    int need = CarParkLive.AccNeed(total, now);
                    if (acc < need)
                        add("acc", Severity.Decide,
                            r.Name + " has " + acc + " Accessible bay" + (acc == 1 ? "" : "s") + " of the " + need + " the Code Profile asks (" + Pct(now["acc_share"]) + " of " + total + (now.Overridden.ContainsKey("acc_share") ? ", your own number" : "") + ") — right-click a bay ▸ Bay Type ▸ Accessible.",
                            "Accessible: " + acc + " of the " + need + " the profile asks");

                    // Something stands in the sight triangle.
                    if (e.Sight.Count >= 3)
                    {
                        Dictionary<string, int> inside = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        // Only blocks and walls are checked, and one point inside is enough.
                        // Things are counted by their name, ignoring case, so two benches give
                        // "Bench ×2".
                        foreach (Thing t in things) if (!t.Kerb && t.Pts.Any(q2 => CarParkLive.Inside(e.Sight, q2))) { int c; inside.TryGetValue(t.Name, out c); inside[t.Name] = c + 1; }
                        if (inside.Count > 0)
                        {
                            // Sorted by name so that the text stays the same from read to read.
                            List<string> bits = inside.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                                .Select(kv => kv.Key + " ×" + kv.Value).ToList();
                            add("sight", Severity.Decide, "Something Stands in " + r.Name + "'s Sight Triangle: " + string.Join(", ", bits) + " — the driver leaving cannot see " + LandscapeSuite.Drawing.CarParks.CarParkPlacer.Len(r.Profile()["sight_b"], mmPerU, unit) + " along the street.",
                                "Something Stands in the Sight Triangle");
                        }
                    }

                    // The entry meets no kerb run.
                    if (e.Cross.Count == 4)
                    {
                        LayPt[] outer = { e.Cross[2], e.Cross[3] };
                        // The reach is the profile's splay plus 1000 mm. A kerb point, or a kerb
                        // segment, nearer than this to either outer end counts as met.
                        double reach = r.Profile()["splay"] + 1000;
                        if (!things.Any(t => t.Kerb && t.Pts.Any(q2 => outer.Any(o => CarParkGeom.Dist(o, q2) < reach)) || (t.Kerb && t.Segs.Any(sgs => outer.Any(o => CarParkGeom.SegDist(o, sgs[0], sgs[1]) < reach)))))
                        {
                            // Said only when the drawing has at least one kerb line, so a drawing
                            // with no kerbs drawn at all gets no entry finding.
                            if (things.Any(t => t.Kerb)) add("kerb", Severity.Know, r.Name + "'s entry meets no kerb run: no kerb line where its crossover meets the street — draw the kerb (a line on a KERB layer) or check the entry's place.", "The Entry Meets No Kerb Run");
                        }
                    }

                    // The layout's own judgments, each with its list of places.
                    if (e.Skips.Count > 0)
                        add("skipped", Severity.Know, r.Name + ": " + e.Skips.Count + " bay" + (e.Skips.Count == 1 ? "" : "s") + " not drawn on a bend — never a bay under " + LandscapeSuite.Drawing.CarParks.CarParkPlacer.Len(r.Profile().BayW, mmPerU, unit) + "; their room is offered as islands.",
                            "Bays Skipped on a Bend")
                            .Detail = e.Skips.Take(40).Select(sk => new[] { "Bay " + sk.BayNo, "not drawn", LandscapeSuite.Drawing.CarParks.CarParkPlacer.Len(sk.InsideMm, mmPerU, unit) + " at the inside of the bend" }).ToList();
                    if (e.TightBends.Count > 0)
                    {
                        // Lengths here are written in the drawing's unit without the last
                        // argument's default, the same way for text and detail.
                        Func<double, string> len = v => LandscapeSuite.Drawing.CarParks.CarParkPlacer.Len(v, mmPerU, unit, false);
                        List<string> how = e.TightBends.Select(b => CarParkAisles.Words(b, len)).ToList();
                        int more = how.Count;
                        // The text gives only the first bend, plus a count of the others; the
                        // detail lists up to 40.
                        add("bend", Severity.Decide, r.Name + ": " + more + " aisle bend" + (more == 1 ? "" : "s") + " tighter than the Code Profile allows — " + how[0] + (more > 1 ? " (and " + (more - 1) + " more)" : "") + ". The site leaves no more room there: the bend is laid as tight as it fits; widen the outline there, or keep it as it is.",
                            "Aisle Bend Too Tight")
                            .Detail = e.TightBends.Take(40).Select(b => new[] { CarParkAisles.Words(b, len), "the " + b.Kind, "at " + LandscapeSuite.Drawing.CarParks.CarParkPlacer.Len(b.At.X, mmPerU, unit) + ", " + LandscapeSuite.Drawing.CarParks.CarParkPlacer.Len(b.At.Y, mmPerU, unit) }).ToList();
                    }
                    if (e.Narrow.Count > 0)
                    {
                        Func<double, string> len = v => LandscapeSuite.Drawing.CarParks.CarParkPlacer.Len(v, mmPerU, unit, false);
                        Func<AisleMeet, string> deg = m => Math.Round(m.Deg, 1).ToString("0.#", CultureInfo.InvariantCulture) + "°";
                        int more = e.Narrow.Count;
                        AisleMeet first = e.Narrow[0];
                        // Whether Re-Lay would lay it the same.
                        bool same = e.Narrow.All(m => !string.IsNullOrEmpty(m.Why));
                        Problem pr = add("merge", Severity.Decide,
                            r.Name + ": " + (more == 1 ? "an aisle runs" : more + " aisles run") + " into the ring at a narrow angle — at " + deg(first) + " the two share " + len(first.StretchMm) + " of paving with no line between them" + (more > 1 ? " (and " + (more - 1) + " more)" : "") + ". " +
                            (same ? "Re-Lay lays it the same: " + first.Why + "; add a cross aisle past the meeting or move the outline there." : "Re-Lay lays it as a row along the ring: the aisle ends at its cross aisle and the ring takes a row on its inner side."),
                            "Aisles Meet at " + deg(first) + ", Merged over " + len(first.StretchMm));
                        pr.Detail = e.Narrow.Take(40).Select(m => new[] { "Aisles meet at " + deg(m), "merged over " + len(m.StretchMm), string.IsNullOrEmpty(m.Why) ? "Re-Lay: a row along the ring" : m.Why }).ToList();
                        // Re-Lay is offered only when it would change it.
                        if (!same) { pr.Fix = "Re-Lay"; pr.FixDoor = "carpark:relay:" + id; pr.FixWord = "Re-Lay"; }
                    }

                    // The shade under the profile's target.
                    if (p.ShadeRead)
                    {
                        int planted = p.Planted; double shade = p.Shade; double target = now["shade_share"];
                        // A target of 0 asks for nothing. For example, a shade of 0.42 against a
                        // target of 0.5 reads "Shade 42 % of 50 %".
                        if (target > 0 && shade < target - 1e-9)
                            add("shade", Severity.Decide,
                                "Shade " + Pct(shade) + " of " + Pct(target) + ": " + r.Name + "'s paving is " + Pct(shade) + " shaded at maturity, the Code Profile asks " + Pct(target) + " — " +
                                (planted == 0
                                    ? "its islands are empty planting beds: plant them with the suite's tools (trees, shrubs, any of the project's plants); the shade is read from what is planted."
                                    : planted + " plant" + (planted == 1 ? "" : "s") + " in its islands shade it; plant more, or larger crowns."),
                                "Shade Under the Profile's Target");
                    }

                    // The profile's numbers changed since laying.
                    CarParkProfile withw = r.Profile();
                    List<string[]> parts = new List<string[]>();
                    // Both the main keys and the aisle keys are compared. Each number that differs
                    // gives a detail line of its label, the value then and the value now.
                    for (int pi = 0; pi < 2; pi++) foreach (string k in pi == 0 ? CarParkProfile.Keys : CarParkProfile.AisleKeys)
                            if (Math.Abs(withw[k] - now[k]) > 1e-9) parts.Add(new[] { Label(k), Show(k, withw[k], mmPerU, unit), Show(k, now[k], mmPerU, unit) });
                    // The profile itself counts as changed only when the record names one and its
                    // id differs from the profile standing now.
                    bool def = !string.IsNullOrEmpty(r.ProfileId) && r.ProfileId != now.Id;
                    if (def || parts.Count > 0)
                    {
                        Problem pr = add("profile", Severity.Decide,
                            r.Name + " was laid with " + (string.IsNullOrEmpty(r.ProfileName) ? "a Code Profile" : r.ProfileName) + (def ? "; the project's profile is now " + now.Name : "") + (parts.Count > 0 ? " — " + parts.Count + " number" + (parts.Count == 1 ? "" : "s") + " changed since" : "") + ". Re-Lay lays it with the profile as it is now.",
                            "Code Profile Changed Since Laying");
                        pr.Detail = parts;
                        // This Re-Lay uses the relayprofile door, which lays the car park with the
                        // profile as it is now.
                        pr.Fix = "Re-Lay"; pr.FixDoor = "carpark:relayprofile:" + id; pr.FixWord = "Re-Lay";
                    }
                }
            }
            // The bay totals let Gather add the count to each car park's row.
            return Gather(rows, bays);
        }

        // One row per car park with its findings as lines; car parks that
        // each have one finding of the same kind share one row. Rows that are
        // not this tool's pass through as they are.
        public static List<Problem> Gather(List<Problem> points, Dictionary<string, KeyValuePair<string, int>> bays)
        {
            List<Problem> left = new List<Problem>();
            if (points == null) return left;
            if (bays == null) bays = new Dictionary<string, KeyValuePair<string, int>>(StringComparer.Ordinal);
            Dictionary<string, List<Problem>> byId = new Dictionary<string, List<Problem>>(StringComparer.Ordinal);
            List<string> order = new List<string>();
            foreach (Problem pr in points)
            {
                // For example, "carpark:P1:acc" gives P1 as the id and acc as the kind.
                string[] k = (pr.Key ?? "").Split(':');
                // Not this tool's key: the row stands for itself.
                if (k.Length < 3 || k[0] != Producer) { left.Add(pr); continue; }
                List<Problem> g;
                if (!byId.TryGetValue(k[1], out g)) { byId[k[1]] = g = new List<Problem>(); order.Add(k[1]); }
                g.Add(pr);
            }
            // A key with fewer than three parts gives the kind "", which falls to the default Show
            // button.
            Func<string, string> kindOf = key => { string[] p = (key ?? "").Split(':'); return p.Length >= 3 ? p[2] : ""; };
            // A car park missing from bays is named by its id.
            Func<string, string> nameOf = id => { KeyValuePair<string, int> bk; return bays.TryGetValue(id, out bk) ? bk.Key : id; };
            // One finding's line, with its buttons by kind.
            Func<string, Problem, ProblemLine> line = (id, x) =>
            {
                string kk = kindOf(x.Key);
                // What, capitalised, is the line's short text, and the finding's full text goes in
                // its detail.
                ProblemLine ln = new ProblemLine { Text = Cap(x.What ?? ""), Detail = x.Text };
                switch (kk)
                {
                    case "framegone":
                        ln.Word = "Remove the Rest"; ln.Door = "carpark:rest:" + id; ln.Tip = "erase what is left of it (it asks first) — one Ctrl+Z";
                        ln.Word2 = "Draw Its Frame Again"; ln.Door2 = "carpark:frame:" + id; ln.Tip2 = "its frame where it was laid — one Ctrl+Z";
                        break;
                    case "outofdate":
                        ln.Word = "Re-Lay"; ln.Door = "carpark:relay:" + id; ln.Tip = "lay it again from its frame — one Ctrl+Z";
                        ln.Word2 = "Keep As Edited"; ln.Door2 = "carpark:keep:" + id; ln.Tip2 = "keep it as it stands";
                        break;
                    case "profile":
                        ln.Word = "Re-Lay"; ln.Door = "carpark:relayprofile:" + id; ln.Tip = "lay it again with the Code Profile as it is now";
                        ln.Word2 = "Show"; ln.Door2 = "carpark:show:" + id;
                        break;
                    case "stopitem":
                        ln.Word = "Pick an Item…"; ln.Door = "carpark:types:" + id; ln.Tip = "the bay type's Edit Type ▸ Wheel Stop";
                        ln.Word2 = "Show"; ln.Door2 = "carpark:show:" + id;
                        break;
                    case "merge":
                        // A merge finding carries a FixDoor only when Re-Lay would change the
                        // layout; otherwise the line offers only Show.
                        if (!string.IsNullOrEmpty(x.FixDoor))
                        {
                            ln.Word = "Re-Lay"; ln.Door = x.FixDoor; ln.Tip = "lay it again: the aisle ends at its cross aisle and the ring takes a row on its inner side — one Ctrl+Z";
                            ln.Word2 = "Show"; ln.Door2 = "carpark:show:" + id;
                            break;
                        }
                        ln.Word = "Show"; ln.Door = "carpark:show:" + id;
                        break;
                    case "acc":
                        ln.Word = "Set the Count…"; ln.Door = "carpark:window:" + id; ln.Tip = "its window: the Accessible count";
                        ln.Word2 = "Show"; ln.Door2 = "carpark:show:" + id;
                        break;
                    default:
                        ln.Word = "Show"; ln.Door = "carpark:show:" + id;
                        break;
                }
                if (ln.Text.Length == 0) ln.Text = x.Text;   // never a row without words
                // A finding from another drawing opens that drawing.
                if (x.Door != null && x.Door.StartsWith("watch:", StringComparison.Ordinal))
                {
                    ln.Word = "Open It"; ln.Door = x.Door; ln.Tip = "open the drawing"; ln.Word2 = null; ln.Door2 = null;
                }
                return ln;
            };
            // The car parks with a single finding, by its kind.
            Dictionary<string, List<string>> byKind = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Only car parks with exactly one finding can share a row with others.
            foreach (string id in order) if (byId[id].Count == 1)
                {
                    string kk = kindOf(byId[id][0].Key);
                    List<string> l;
                    if (!byKind.TryGetValue(kk, out l)) byKind[kk] = l = new List<string>();
                    l.Add(id);
                }
            HashSet<string> grouped = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in order)
            {
                if (grouped.Contains(id)) continue;
                List<Problem> set = byId[id];
                List<string> alike = null;
                // Shared when at least two car parks have a single finding of the same kind. For
                // example, P1 and P2, each with only "acc", become one row keyed
                // "carpark:P1+P2:acc".
                if (set.Count == 1 && byKind.TryGetValue(kindOf(set[0].Key), out alike) && alike.Count > 1)
                {
                    foreach (string a in alike) grouped.Add(a);
                    // The first car park in order supplies the shared row's words, path and door.
                    Problem head = byId[alike[0]][0];
                    left.Add(new Problem
                    {
                        Producer = Producer, Family = "carparks",
                        Key = "carpark:" + string.Join("+", alike) + ":" + kindOf(head.Key),
                        Sev = alike.Any(a2 => byId[a2][0].Sev == Severity.Blocks) ? Severity.Blocks : Severity.Decide,
                        Rank = 40, Icon = "⚠",
                        Subject = string.Join(" · ", alike.Select(nameOf)),
                        What = "the same one point: " + Low(Bare(head.What)),
                        Text = string.Join(" · ", alike.Select(nameOf)) + ": " + Low(Bare(head.What)) + ".",
                        Path = head.Path, Locates = head.Locates, Go = head.Go, Door = head.Door, AsOf = head.AsOf,
                        Lines = alike.Select(a2 => { ProblemLine ln = line(a2, byId[a2][0]); ln.Text = nameOf(a2) + " · " + ln.Text; return ln; }).ToList()
                    });
                    continue;
                }
                grouped.Add(id);
                KeyValuePair<string, int> bk;
                // When the car park is not in bays, bk stays default with a count of 0, and no bay
                // count is shown.
                bays.TryGetValue(id, out bk);
                Problem r = new Problem
                {
                    Producer = Producer, Family = "carparks", Key = "carpark:" + id + ":points",
                    Sev = set.Any(x => x.Sev == Severity.Blocks) ? Severity.Blocks : Severity.Decide,
                    Rank = 40, Icon = "⚠",
                    Subject = nameOf(id) + (bk.Value > 0 ? " · " + bk.Value.ToString("#,0", CultureInfo.InvariantCulture) + " bays" : ""),
                    What = set.Count == 1 ? Low(set[0].What) : set.Count + " points: " + string.Join(" · ", set.Select(x => Low(x.What))),
                    Text = nameOf(id) + ": " + string.Join("; ", set.Select(x => x.Text)),
                    Path = set[0].Path, Locates = set[0].Locates, Go = set[0].Go, Door = set[0].Door, AsOf = set[0].AsOf,
                    Lines = set.Select(x => line(id, x)).ToList()
                };
                // The row's own detail joins the findings' details, at most 40 lines in all.
                var sayings = set.Where(x => x.Detail != null).SelectMany(x => x.Detail).Take(40).ToList();
                if (sayings.Count > 0) r.Detail = sayings;   // the row's own "more" list
                // The out-of-date finding lifts its buttons to the row.
                Problem auto = set.FirstOrDefault(x => kindOf(x.Key) == "outofdate");
                if (auto != null)
                {
                    r.Fix = auto.Fix; r.FixDoor = auto.FixDoor; r.FixWord = auto.FixWord;
                    r.Fix2Word = auto.Fix2Word; r.Fix2Tip = auto.Fix2Tip;
                }
                left.Add(r);
            }
            return left;
        }

        /// <summary>
        /// Upper-cases the first character only; null or empty gives "".
        /// </summary>
        static string Cap(string s) { return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1); }
        /// <summary>
        /// Lower-cases the first character only, so a capitalised short text reads on inside a
        /// sentence.
        /// </summary>
        static string Low(string s) { return string.IsNullOrEmpty(s) ? "" : char.ToLowerInvariant(s[0]) + s.Substring(1); }
        // The text without its trailing parenthesis (" (23 of the profile's 45)").
        static string Bare(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            int i = s.LastIndexOf(" (", StringComparison.Ordinal);
            return i > 0 && s.EndsWith(")", StringComparison.Ordinal) ? s.Substring(0, i) : s;
        }

        /// <summary>
        /// The outlines must match in count and in order, each vertex within 1 mm of its match, so
        /// the same outline starting at another vertex reads as moved.
        /// </summary>
        static bool SameOutline(List<LayPt> a, List<LayPt> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (CarParkGeom.Dist(a[i], b[i]) > 1.0) return false;
            return true;
        }

        // The shade at maturity over the car park's bays and paving, from the
        // plants standing in its islands. planted = the plants under the
        // islands (0 = the islands hold nothing).
        static double ShadeOf(Database db, Transaction tr, CarParkRecord rec, double mmPerU, List<CarParkDisc> plants, List<Mine> own, Dictionary<long, Entity> byHandle, Snapshot snap, out int planted)
        {
            // With no plant discs the shade is 0 and planted is 0.
            planted = 0;
            if (plants == null || plants.Count == 0) return 0;
            // The car park's own pieces, read by the drawing's reader.
            LandscapeSuite.Drawing.CarParks.CarParkDraw.Drawn d0 = new LandscapeSuite.Drawing.CarParks.CarParkDraw.Drawn();
            // Each piece is read through the drawing's reader, which sorts it into typed pieces by
            // role.
            if (own != null) foreach (Mine m0 in own) LandscapeSuite.Drawing.CarParks.CarParkDraw.ReadOne(tr, m0.Id, m0.Ent, m0.Tag, mmPerU, d0, false);
            var bays = new List<IList<LayPt>>();
            var beds = new List<List<LayPt>>();
            foreach (LandscapeSuite.Drawing.CarParks.CarParkDraw.TypedPiece pc in d0.Pieces)
            {
                if (CarParkTypes.IsBay(pc.Role)) bays.Add(pc.Q);
                else if (CarParkTypes.IsIsland(pc.Role)) beds.Add(pc.Q);
            }
            // A plant counts when its centre lies in any island bed; its crown may still reach
            // beyond the bed.
            List<CarParkDisc> under = plants.Where(d2 => beds.Any(b2 => CarParkGeom.InPoly(d2.At, b2))).ToList();
            planted = under.Count;
            // When no plant stands in its islands, the car park's shade is 0 and the paving is not
            // read.
            if (planted == 0) return 0;   // a car park with no plants shades nothing
            // The paving: the ring and its second piece, paved pieces and
            // paving holes.
            List<LayPt> ring = null; List<LayPt> spine = null;
            List<IList<LayPt>> pav = new List<IList<LayPt>>();
            // The recorded pieces are read again for paving, with the polylines opened by the walk
            // reused.
            foreach (string h in rec.Handles)
            {
                long hv;
                Entity fromWalk;
                Polyline q;
                if (Hex(h, out hv) && byHandle.TryGetValue(hv, out fromWalk)) q = fromWalk as Polyline;
                else
                {
                    ObjectId id = LandscapeSuite.Drawing.CarParks.CarParkRelay.IdOfHandle(db, h);
                    if (id.IsNull || id.IsErased) continue;
                    // Opened without erased objects; an erased handle was already skipped above.
                    q = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    snap.Opens++;   // a handle the walk did not open
                }
                if (q == null) continue;
                // Untagged polylines are not the car park's paving.
                CarParkIdentity.Tag tag = CarParkIdentity.Read(q);
                if (tag == null) continue;
                bool r1 = tag.Role == "ring", hole = tag.Role == "pave" || tag.Role == "pavehole";
                if (!(r1 || hole || CarParkShade.PavedRoles.Contains(tag.Role))) continue;
                List<LayPt> v = new List<LayPt>();
                for (int i = 0; i < q.NumberOfVertices; i++) { Point2d p = q.GetPoint2dAt(i); v.Add(new LayPt(p.X * mmPerU, p.Y * mmPerU)); }
                // A piece with fewer than three vertices encloses no area and is skipped.
                if (v.Count < 3) continue;
                // Both "pave" and "pavehole" pieces go to the paving list. Other paved roles are
                // added to the bays, the first ring piece becomes the ring, and any later one
                // becomes the spine.
                if (hole) pav.Add(v);
                else if (!r1) bays.Add(v);
                else if (ring == null) ring = v;
                else spine = v;
            }
            // The ring is the larger of the two ring pieces.
            if (ring != null && spine != null && CarParkGeom.Area(spine) > CarParkGeom.Area(ring))
            { List<LayPt> sw = ring; ring = spine; spine = sw; }
            double unshaded;
            // The share of the bays and paving shaded by the discs under the islands; the unshaded
            // amount is not used here.
            return CarParkShade.Share(bays, ring, spine, under, out unshaded, pav);
        }

        /// <summary>
        /// Blocks are kept whatever their layer; any other entity is kept only when its layer names
        /// a wall or a kerb.
        /// </summary>
        static void AddThing(Transaction tr, Entity ent, double mmPerU, List<Thing> o, Dictionary<ObjectId, string> names)
        {
            // A block by its name; a wall or a kerb by its layer's name
            // (WALL, KERB or CURB), as its points and segments.
            string layer = (ent.Layer ?? "").ToUpperInvariant();
            BlockReference br = ent as BlockReference;
            if (br != null)
            {
                string nm = null;
                try
                {
                    // A dynamic block is named by its dynamic definition, so all its variants
                    // share one name.
                    ObjectId rid = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                    // Each definition's name is read once and cached in names.
                    if (!names.TryGetValue(rid, out nm))
                    {
                        nm = Pretty(((BlockTableRecord)tr.GetObject(rid, OpenMode.ForRead)).Name);
                        names[rid] = nm;
                    }
                }
                catch { nm = Pretty(br.Name); }
                o.Add(new Thing { Name = nm, Pts = { new LayPt(br.Position.X * mmPerU, br.Position.Y * mmPerU) } });
                return;
            }
            // Matched anywhere in the layer name, so a layer such as "L-WALL-LOW" counts as a
            // wall.
            bool wall2 = layer.Contains("WALL"), kerb2 = layer.Contains("KERB") || layer.Contains("CURB");
            if (!wall2 && !kerb2) return;
            Thing thing = new Thing { Name = "a wall on " + ent.Layer, Kerb = kerb2 };
            if (ent is Polyline pl)
            {
                for (int i = 0; i < pl.NumberOfVertices; i++) { Point2d q = pl.GetPoint2dAt(i); thing.Pts.Add(new LayPt(q.X * mmPerU, q.Y * mmPerU)); }
                for (int i = 0; i + 1 < thing.Pts.Count; i++) thing.Segs.Add(new[] { thing.Pts[i], thing.Pts[i + 1] });
                // A closed polyline also gets its closing segment, provided it has more than two
                // points.
                if (pl.Closed && thing.Pts.Count > 2) thing.Segs.Add(new[] { thing.Pts[thing.Pts.Count - 1], thing.Pts[0] });
            }
            if (ent is Line ln)
            {
                LayPt a = new LayPt(ln.StartPoint.X * mmPerU, ln.StartPoint.Y * mmPerU), b = new LayPt(ln.EndPoint.X * mmPerU, ln.EndPoint.Y * mmPerU);
                thing.Pts.Add(a); thing.Pts.Add(b);
                thing.Segs.Add(new[] { a, b });   // one segment, so a through-line is caught between its ends
            }
            // A layer that holds both words counts as a kerb.
            if (kerb2) thing.Name = "a kerb on " + ent.Layer;
            o.Add(thing);
        }
        /// <summary>
        /// Returns the definition's name, or the dynamic definition's for a dynamic block. It falls
        /// back to the reference's own name when the definition cannot be read.
        /// </summary>
        static string NameOf(BlockReference br, Transaction tr)
        {
            try
            {
                ObjectId rid = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                return ((BlockTableRecord)tr.GetObject(rid, OpenMode.ForRead)).Name;
            }
            catch { return br.Name; }
        }

        // A block's name made readable: up to two short upper-case prefixes
        // dropped, the rest joined by spaces. Plain names pass through whole.
        public static string Pretty(string block)
        {
            if (string.IsNullOrEmpty(block)) return "a block";
            string[] t = block.Split('-');
            int i = 0;
            while (i < t.Length - 1 && i < 2 && t[i].Length <= 3 && t[i] == t[i].ToUpperInvariant()) i++;
            List<string> rest = t.Skip(i).Where(w => w.Length > 0).ToList();
            // When only empty parts are left, for example "--", the name is returned as it was
            // given.
            if (rest.Count == 0) return block;
            string w2 = string.Join(" ", rest);
            return rest.Count > 1 ? rest[0] + " " + string.Join(" ", rest.Skip(1)).ToLowerInvariant() : w2;
        }

        // A drawing path in the form it is compared in (as it is where it
        // cannot be normalized).
        static string Norm(string path)
        {
            // An empty path gives "". This is also the value that Problems and Mirrors take as "no
            // drawing path".
            if (string.IsNullOrEmpty(path)) return "";
            // When Normalize throws, the path is compared upper-cased instead.
            try { return DrawingPath.Normalize(path); }
            catch { return path.ToUpperInvariant(); }
        }
        static string SafeName(string path)
        {
            // When the path cannot be parsed, the whole path is shown instead of the file name.
            try { return System.IO.Path.GetFileName(path); }
            catch { return path ?? ""; }
        }

        /// <summary>
        /// For example, 0.125 gives "12.5 %" and 0.5 gives "50 %".
        /// </summary>
        static string Pct(double v) { return Math.Round(v * 100, 1).ToString("0.#", CultureInfo.InvariantCulture) + " %"; }

        /// <summary>
        /// The words shown for each profile key in the changed-profile detail. An unknown key is
        /// shown as the key itself.
        /// </summary>
        public static string Label(string key)
        {
            switch (key)
            {
                case "bay_w": return "Bay Width";
                case "bay_l": return "Bay Length";
                case "bay_l_par": return "Parallel Bay Length";
                case "aisle_90": return "Aisle at 90°, Two-Way";
                case "aisle_60": return "Aisle at 60°, One-Way";
                case "aisle_45": return "Aisle at 45°, One-Way";
                case "aisle_par": return "Aisle by Parallel Bays";
                case "bay_w_max": return "A Bay on a Bend, Widest End";
                case "acc_share": return "Accessible Bays Needed";
                case "acc_zone": return "Accessible Bay's Side Zone";
                case "screen_setback": return "Street Screen Setback";
                case "shade_share": return "Shade Asked";
                case "crown": return "Island Tree's Crown";
                case "walk_w": return "Walkway";
                case "walk_w_2": return "Walkway, Wider";
                case "walk_w_3": return "Walkway, Widest";
                case "sight_a": return "Sight Triangle, Set Back";
                case "sight_b": return "Sight Triangle, Along the Street";
                case "splay": return "Crossover Splay";
                case "cross_aisle_bays": return "Cross Aisle Every";
                case "island_every": return "An Island Every";
                case "end_island_min": return "End Island, Least";
                case "island_fillet": return "Island Corner Fillet";
                case "strip_w": return "Planting Strip Between the Rows";
                case "aisle_1w": return "Straight Lane, One-Way";
                case "aisle_kerb": return "Side Kerb Strip";
                case "aisle_paint": return "Painted Strip Instead";
                case "bend_1w": return "Lane on a Bend, One-Way";
                case "bend_2w": return "Lanes on a Bend, Two-Way";
                case "bend_kerb_in": return "Inner Kerb Strip on a Bend";
                case "bend_kerb_out": return "Outer Kerb Strip on a Bend";
                case "bend_r_in": return "Inner Radius, Least";
                case "bend_r_out_1w": return "Outer Radius, One-Way";
                case "bend_r_out_2w": return "Outer Radius, Two-Way";
                case "bend_divider": return "Middle Divider";
                case "bend_widen_below_r": return "Widen a Bend Tighter Than";
                case "island_min": return "Least Island, Width";
                case "island_gap": return "Least Gap Between Islands";
                case "island_start": return "Narrow Island Starts At";
                case "notch_run_bays": return "Least Run in an Island's Notch";
                case "island_min_l": return "Least Island, Length";
                case "aisle_meet_deg": return "Least Angle Where Aisles Meet";
                case "ws_l": return "Wheel Stop, Length";
                case "ws_w": return "Wheel Stop, Width";
                case "ws_h": return "Wheel Stop, Height";
                case "ws_off": return "Wheel Stop, From the Head";
                default: return key;
            }
        }
        /// <summary>
        /// The key's suffix chooses the format. For example, "shade_share" 0.3 gives "30 %",
        /// "aisle_meet_deg" 30 gives "30°", "island_every" 8 gives "8 bays", and any other key is
        /// shown as a length in the drawing's unit.
        /// </summary>
        public static string Show(string key, double v, double mmPerU, string unit)
        {
            if (key.EndsWith("_share", StringComparison.Ordinal)) return Pct(v);
            if (key.EndsWith("_deg", StringComparison.Ordinal)) return Math.Round(v, 1).ToString("0.#", CultureInfo.InvariantCulture) + "°";
            if (key.EndsWith("_bays", StringComparison.Ordinal) || key.EndsWith("_every", StringComparison.Ordinal)) return Math.Round(v).ToString(CultureInfo.InvariantCulture) + " bays";
            return LandscapeSuite.Drawing.CarParks.CarParkPlacer.Len(v, mmPerU, unit);
        }

        // ---- doors (carpark:<verb>:<id>) --------------------------------

        public static void Door(string door)
        {
            // Doors of other tools, and strings with fewer than three parts, are ignored.
            if (string.IsNullOrEmpty(door) || !door.StartsWith("carpark:", StringComparison.Ordinal)) return;
            string[] p = door.Split(':');
            if (p.Length < 3) return;
            // For example, "carpark:relay:P1" gives the verb relay and the id P1. An unknown verb
            // does nothing.
            string verb = p[1], id = p[2];
            try
            {
                switch (verb)
                {
                    case "relay":
                        // A null change means it is laid again with its own kept settings.
                        LandscapeSuite.Drawing.CarParks.CarParkRelay.RelayAct(id, null, "laid again from its frame");
                        break;
                    case "relayprofile":
                        LandscapeSuite.Drawing.CarParks.CarParkRelay.RelayAct(id, new LandscapeSuite.Drawing.CarParks.CarParkChange { CurrentProfile = true }, "laid again with the Code Profile as it is now");
                        break;
                    case "keep":
                        LandscapeSuite.Drawing.CarParks.CarParkRelay.KeepAsEditedAct(id);
                        break;
                    case "rest":   // asks, then erases what is left of a frameless car park
                        // Nothing is erased unless the user agrees.
                        if (!AskRemoveRest(id)) return;
                        LandscapeSuite.Drawing.CarParks.CarParkGone.RemoveRestAct(id);
                        break;
                    case "frame":  // its frame back where it was laid
                        LandscapeSuite.Drawing.CarParks.CarParkGone.FrameAgainAct(id);
                        break;
                    case "show":
                        LandscapeSuite.Drawing.CarParks.CarParkContextMenu.ShowAct(id);
                        break;
                    case "types":
                        // Opens the bay types window; the id is not used.
                        LandscapeSuite.UI.BayTypesWindow.Run();
                        break;
                    case "window":
                        LandscapeSuite.Drawing.CarParks.CarParkPlacer.OpenWindowFor(id);
                        break;
                }
            }
            catch (Exception ex) { Fault.Note("CarParkHealth.Door " + door, ex); }
        }

        // Asks before Remove the Rest, with the car park's name and the count
        // of pieces it erases.
        static bool AskRemoveRest(string id)
        {
            // The name and count are read so the question can name them; the defaults are never
            // shown, because every failure returns before asking.
            string nm = "the car park";
            int left = 0;
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no drawing in front, the answer is no, so nothing is erased.
                if (doc == null) return false;
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    CarParkRecord rec = CarParkRecord.Read(doc.Database, tr, id);
                    // The transaction is committed before the early return; with no record, the
                    // answer is no.
                    if (rec == null) { tr.Commit(); return false; }
                    nm = rec.Name;
                    // The same count of pieces left that Read uses for the frame-gone finding.
                    left = LandscapeSuite.Drawing.CarParks.CarParkGone.Left(doc.Database, rec, LandscapeSuite.Drawing.CarParks.CarParkRelay.ReadEdits(doc.Database, tr, id));
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("CarParkHealth — Remove the Rest could not read the car park", ex); return false; }
            // The answer is the user's: true only when they choose Remove the Rest.
            return AskWindow.Ask(AskOwner, "Remove the Rest of " + nm + "?",
                "Its frame was deleted. The " + left + " piece" + (left == 1 ? "" : "s") + " still drawn (bays, islands, paving, its entry) will be erased, and " + nm + " leaves the project.",
                "One Ctrl+Z brings them back.", "Remove the Rest");
        }

        // Keep As Edited — the out-of-date finding's second button.
        public static void Fix2(string key)
        {
            // Only a key of exactly three parts, of this tool and of the out-of-date kind, leads
            // to Keep As Edited; any other key does nothing.
            string[] k = (key ?? "").Split(':');
            if (k.Length == 3 && k[0] == Producer && k[2] == "outofdate")
                Door("carpark:keep:" + k[1]);
        }
    }
}
