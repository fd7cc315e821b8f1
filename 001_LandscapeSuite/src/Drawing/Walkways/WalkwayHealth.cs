/*
 * Builds the walkway rows of a drawing-health problem list and carries out the action strings
 * those rows hold. Problems reads the active document through a kept read, grades each laid
 * walkway of each car park into one Problem through Row, and stores the rows per document name in
 * _last so a held pass or a held drawing hands back the previous answer. Each row line carries a
 * door string "walkway:<act>:<car park id>:<walkway id>". Door splits that string back into its
 * parts and dispatches to Show, Re-Lay or one of the walkway questions. AskOn selects the
 * walkway's line before asking, and ShowAct lights the walkway's tagged paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Walkways;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.Drawing.Walkways
{
    // The walkway slice of Drawing Health. Per CarPark·walkway with the
    // per-point Show/Fix, and one Door string that never rots across a
    // re-lay: "walkway:relay:CP3F2A:W1".
    public static class WalkwayHealth
    {
        /// <summary>
        /// First segment of every door string Row builds; Door ignores any string whose first
        /// segment differs.
        /// </summary>
        public const string Producer = "walkway";

        // what each doc's last producer pass gave — handed back while a
        // pass is held or the drawing could not be read
        static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Problem>>
            _last = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Problem>>(
            System.StringComparer.OrdinalIgnoreCase);

        static readonly KeptReads<Paths> _kept = new KeptReads<Paths>("walkway");

        public static void Problems(Project p, ProblemList list)
        {
            // A null project or list adds nothing.
            if (p == null || list == null) return;
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // while a pass is held the last answer is handed back and
                // never re-kept
                System.Collections.Generic.List<Problem> rows;
                // While the guard holds, no read is made: the cached rows for this document name
                // are reused, and if none were cached, rows stays null and nothing is added.
                if (RedoGuard.Holds())
                {
                    lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                else
                {
                    rows = Rows(doc);
                    // A null from Rows means the drawing was held, so the cached rows are used
                    // instead; any non-null list, even an empty one, replaces the cache.
                    if (rows != null) lock (_last) _last[doc.Name] = rows;
                    else lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                if (rows != null) foreach (Problem r in rows) list.Add(r);
            }
            catch (Exception ex)
            {
                // HealthLive.Again is not logged, but it still falls through to the blocking error
                // row below.
                if (!(ex is HealthLive.Again))
                    Fault.Note("WalkwayHealth — the drawing in front was not read", ex);
                // A failed read becomes one row flagged CouldNotRun at rank 90, so the list shows
                // that the check did not run rather than showing no walkways.
                list.Add(new Problem
                {
                    Producer = Producer, Family = "walkways",
                    Key = "err:walkway", Sev = Severity.Blocks,
                    CouldNotRun = true, Rank = 90, Icon = "⛔",
                    Text = "the walkway check could not read this drawing — " + ex.Message
                });
            }
        }

        // read one pass: every laid walkway of every car park, graded.
        // null = the drawing is held, keep what we had.
        static System.Collections.Generic.List<Problem> Rows(Document doc)
        {
            bool held;
            // Read is the reader handed to the kept read; held tells this pass to return null so
            // Problems keeps its last rows.
            Paths p = _kept.Get(doc, null, null, Read, out held);
            if (held) return null;
            var rows = new System.Collections.Generic.List<Problem>();
            // An empty list, not null, so Problems caches "no walkways" and drops rows from an
            // earlier pass.
            if (p == null || p.All.Count == 0) return rows;
            string unit = p.Unit;
            double mpu = p.MmPerU;
            // Every length in the point texts is formatted with this drawing's unit name and its
            // millimetres per unit.
            Func<double, string> L = v => CarParkPlacer.Len(v, mpu, unit, true);
            string why;
            CarParkProfile cp = CarParkProfile.Resolve(out why);
            System.Collections.Generic.List<WalkwayType> types = WalkwayTypes.ForJob();
            string path = DrawingOf.Path(doc.Database);
            foreach (Path1 w in p.All)
            {
                // A walkway without kept facts gets no checks, only the single "unread" point
                // below; that point's Sev 1 grades the row Decide.
                System.Collections.Generic.List<WalkwayPoint> pts = w.W.Facts != null
                    ? WalkwayChecks.Points(w.W, w.W.TypeIn(types), w.W.Facts, cp, L)
                    : new System.Collections.Generic.List<WalkwayPoint>();
                if (w.W.Facts == null) pts.Add(new WalkwayPoint {
                    Kind = "unread", Sev = 1, Act = "relay",
                    Text = "laid before its checks were kept — Re-Lay reads it" });
                // The "moved" point goes to the front, so it becomes the first line and its relay
                // door becomes the row's Door. With Sev 1 it is never filtered out by Row.
                if (w.Moved)
                {
                    // its line or its ends were moved by grip: the kept facts
                    // no longer describe it, so the stale verdicts are dropped
                    // and the one true prompt is the whole of this row.
                    pts.RemoveAll(q => q.Kind == "ok");
                    pts.Insert(0, new WalkwayPoint {
                        Kind = "moved", Sev = 1, Act = "relay",
                        Text = "its line was moved by its grips — Re-Lay lays " +
                               "its crossings, cuts and bays along it" });
                }
                // The type is looked up again for its name; the row is keyed by car park id and
                // walkway id.
                rows.Add(Row(w.Cp, w.CpName, w.W, w.W.TypeIn(types).Name, pts, path));
            }
            return rows;
        }

        /// <summary>
        /// One read's result: every walkway found, plus the unit name and scale used for lengths.
        /// </summary>
        sealed class Paths
        {
            public System.Collections.Generic.List<Path1> All
                = new System.Collections.Generic.List<Path1>();
            public string Unit = "mm";
            public double MmPerU = 1;
        }
        /// <summary>
        /// One walkway of one car park; W is the stored walkway, not the copy that was read back,
        /// and Moved is the read-back answer.
        /// </summary>
        sealed class Path1
        {
            public string Cp = "";
            public string CpName = "";
            public Walkway W;
            public bool Moved;
        }

        /// <summary>
        /// The unit falls back to "mm", and a scale that is zero, negative or NaN falls back to 1,
        /// since !(m &gt; 0) is true for all three.
        /// </summary>
        static Paths Read(Document doc)
        {
            var p = new Paths();
            Database db = doc.Database;
            p.Unit = ThumbnailService.UnitShortOf(db) ?? "mm";
            double m = ThumbnailService.MmPerUnitOf(db);
            if (!(m > 0)) m = 1;
            p.MmPerU = m;
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (CarParkRecord rec in CarParkRecord.ReadAll(db, tr))
                {
                    CarParkEdits e = CarParkRelay.ReadEdits(db, tr, rec.Id);
                    if (e == null || e.Walkways.Count == 0) continue;
                    foreach (Walkway w in e.Walkways)
                    {
                        // ReadLineBack is given a copy, and the row keeps the stored walkway w.
                        Walkway at = w.Copy();
                        // a copy is read back against its line in the drawing;
                        // the answer says whether it was moved
                        bool mv = WalkwayEdit.ReadLineBack(db, tr, at, m, null);
                        p.All.Add(new Path1 { Cp = rec.Id, CpName = rec.Name,
                                              W = w, Moved = mv });
                    }
                }
                // The transaction only reads; committing closes it.
                tr.Commit();
            }
            return p;
        }

        // One walkway's grid row. Its Problem.Door is "walkway:passing:CP3F2A
        // :W1" — never a name, never a point, so a re-lay leaves it intact.
        public static Problem Row(string cp, string cpName, Walkway w, string typeName,
                                   System.Collections.Generic.List<WalkwayPoint> pts, string path)
        {
            // The lowest point severity grades the row: 0 is Blocks, 1 is Decide, anything else is
            // Know. With no points, low is 3, so the row is Know. For example, points of Sev 2 and
            // 1 give low 1, which is Decide.
            int low = pts.Count == 0 ? 3 : pts.Min(x => x.Sev);
            Severity s = low == 0 ? Severity.Blocks : low == 1 ? Severity.Decide : Severity.Know;
            System.Collections.Generic.List<WalkwayPoint> kept = pts.Where(x => x.Sev < 3 || pts.Count == 1).ToList();
            if (kept.Count == 0) kept = pts;
            var lines = new System.Collections.Generic.List<ProblemLine>();
            // The ":cp:walkwayId" tail makes every door split into the four parts Door expects.
            string id = ":" + cp + ":" + w.Id;
            foreach (WalkwayPoint x in kept)
            {
                string act = x.Act;
                // The grid line shows the text with a capital first letter, and Detail keeps it as
                // written.
                var L = new ProblemLine { Text = Cap(x.Text), Detail = x.Text };
                switch (act)
                {
                    case "passing": L.Word = "Add Passing Place"; L.Door = "walkway:passing" + id;
                        L.Tip = "click on the path where it goes — one Ctrl+Z";
                        L.Word2 = "Show"; L.Door2 = "walkway:show" + id; break;
                    case "edit": L.Word = "Edit This Walkway…"; L.Door = "walkway:edit" + id;
                        L.Tip = "its own width and settings";
                        L.Word2 = "Show"; L.Door2 = "walkway:show" + id; break;
                    case "level": L.Word = "Pick the Change…"; L.Door = "walkway:level" + id;
                        L.Tip = "click its levels, pick Gentle, Ramp or Steps — one Ctrl+Z";
                        L.Word2 = "Show"; L.Door2 = "walkway:show" + id; break;
                    case "refuge": L.Word = "Cut a Refuge Here…"; L.Door = "walkway:refuge" + id;
                        L.Tip = "split the narrow island with a 1.40 gap at aisle level — your choice, one Ctrl+Z";
                        L.Word2 = "Show"; L.Door2 = "walkway:show" + id; break;
                    case "relay": L.Word = "Re-Lay"; L.Door = "walkway:relay" + id;
                        L.Tip = "laid again along its line — one Ctrl+Z";
                        L.Word2 = "Show"; L.Door2 = "walkway:show" + id; break;
                    // Any act not named above, such as "ok", gets only a Show door.
                    default: L.Word = "Show"; L.Door = "walkway:show" + id;
                        L.Tip = "the path selected and in view"; break;
                }
                lines.Add(L);
            }
            string name = cpName + " · " + w.Name + " · " + typeName;
            // Key repeats the car park and walkway ids, so the row keeps its identity across
            // passes. What lower-cases each kept text, giving for example "2 points: a · b". The
            // fallback Door applies only when there are no points, because then kept and lines are
            // both empty.
            return new Problem
            {
                Producer = Producer, Family = "walkways",
                Key = "walkway:" + cp + ":" + w.Id,
                Sev = s, Icon = s == Severity.Know ? "✓" : s == Severity.Decide ? "⚠" : "⛔",
                Rank = 41, Subject = name,
                What = kept.Count == 1 ? Low(kept[0].Text)
                        : kept.Count + " points: " + string.Join(" · ", kept.Select(x => Low(x.Text))),
                Text = name + ": " + string.Join("; ", kept.Select(x => x.Text)) + ".",
                Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                Door = lines.Count > 0 ? lines[0].Door : ("walkway:show:" + cp + ":" + w.Id),
                Lines = lines, AsOf = DateTime.Now
            };
        }

        static string Cap(string s)
        {
            // An empty or null string gives "".
            return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        static string Low(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        public static void Door(string door)
        {
            // A null door is treated as "", which splits into one part and is ignored. Parts past
            // the fourth are ignored, and an unknown act falls through the switch and does
            // nothing.
            string[] p = (door ?? "").Split(':');
            if (p.Length < 4 || p[0] != Producer) return;
            string act = p[1], cp = p[2], wk = p[3];
            try
            {
                switch (act)
                {
                    case "show": ShowAct(cp, wk); break;
                    case "relay":
                        // Re-Lay runs WalkwayEdit.Change with an edit that changes nothing, so the
                        // walkway is laid again exactly as it is stored.
                        WalkwayEdit.Change(cp, wk, w => { }, "laid again along its line", true, false);
                        break;
                    case "passing": AskOn(cp, wk, "passing"); break;
                    // The "edit" door asks the walkway's "own" question, which covers its width
                    // and settings.
                    case "edit": AskOn(cp, wk, "own"); break;
                    case "level": AskOn(cp, wk, "level"); break;
                    case "refuge": AskOn(cp, wk, "refuge"); break;
                }
            }
            catch (Exception ex) { Fault.Note("WalkwayHealth.Door " + door, ex); }
        }

        // put the asker on the walkway first — its line, selected — then run
        // its question. Without a line left in the drawing it says so and stops.
        static void AskOn(string cp, string wk, string act)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            ObjectId line = ObjectId.Null;
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                CarParkEdits e = CarParkRelay.ReadEdits(doc.Database, tr, cp);
                // The first walkway in this car park's edits with the matching id is used.
                Walkway at = e == null ? null : e.Walkways.FirstOrDefault(x => x.Id == wk);
                // the asker's grips sit on the path's own line — select it
                // exactly so its rings show and "go where it goes" reads
                if (at != null && !string.IsNullOrEmpty(at.LineHandle))
                    line = CarParkRelay.IdOfHandle(doc.Database, at.LineHandle);
                tr.Commit();
            }
            // Without a stored line handle, or with a handle that no longer resolves, the user is
            // told to Re-Lay and no question is asked.
            if (line.IsNull)
            {
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix
                    + " that walkway's line is no longer in the drawing — Re-Lay draws it again.");
                return;
            }
            // A failed selection is swallowed, and the question is still asked.
            try { doc.Editor.SetImpliedSelection(new ObjectId[] { line }); }
            catch { }
            WalkwayEdit.Ask(act);
        }

        /// <summary>
        /// Command name handed to ActCommands.Run for the Show act.
        /// </summary>
        const string ShowLine = "LSCARPARKSELECT";

        /// <summary>
        /// Light one walkway's paths in the drawing for Health's Show door.
        /// Erased stragglers are left out; Esc clears.
        /// </summary>
        public static void ShowAct(string cp, string wk)
        {
            ActCommands.Run(ShowLine, delegate
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                Editor ed = doc.Editor;
                Database db = doc.Database;
                var ids = new System.Collections.Generic.List<ObjectId>();
                Extents3d seen = new Extents3d();
                bool have = false;
                string nm = "";
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    CarParkEdits e = CarParkRelay.ReadEdits(db, tr, cp);
                    // A missing car park or walkway leaves ids empty, which produces the "nothing
                    // left" message below.
                    Walkway a = e == null ? null : e.Walkways.FirstOrDefault(x => x.Id == wk);
                    if (a != null)
                    {
                        nm = a.Name;
                        // walk every path the edits carry, keep this walkway's
                        foreach (string h in e.Extra)
                        {
                            ObjectId id = CarParkRelay.IdOfHandle(db, h);
                            if (id.IsNull || id.IsErased) continue;
                            Entity en = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            WalkwayIdentity.Tag tg = WalkwayIdentity.Read(en);
                            if (tg == null || tg.WalkwayId != wk) continue;
                            ids.Add(id);
                            Polyline pl = en as Polyline;
                            if (pl != null)
                                for (int i = 0; i < pl.NumberOfVertices; i++)
                                {
                                    Autodesk.AutoCAD.Geometry.Point3d pt = pl.GetPoint3dAt(i);
                                    // The first vertex seeds the extents, because an empty
                                    // Extents3d cannot simply be grown from.
                                    if (!have) { seen = new Extents3d(pt, pt); have = true; }
                                    else seen.AddPoint(pt);
                                }
                        }
                    }
                    tr.Commit();
                }
                if (ids.Count == 0)
                {
                    ed.WriteMessage("\n" + Brand.LinePrefix + " nothing of that walkway is left in the drawing.");
                    return;
                }
                try
                {
                    // If lighting fails, the fault is noted, and the "shown" message below is
                    // still written.
                    Lights.Show(doc, ids,
                        LightCase.HealthShow,
                        LightLook.ShowChip(nm, ids.Count), null);
                }
                catch (System.Exception fe) { Fault.Note("WalkwayHealth — the Show was not lit", fe); }
                ed.WriteMessage("\n" + Brand.LinePrefix + " shown: " + nm + " — Esc clears.");
            });
        }
    }
}
