using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using static LandscapeSuite.Core.HealthLive;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Access;
using LandscapeSuite.Drawing.CarParks;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing.SiteUse
{
    // ---- Health's "Site Use (Beta)" row ----
    //
    //   The object reads (SiteUseFacts) find what is in the drawing; SiteUseRules sets the rule it is
    //   held to; SiteUseChecks turns the two into findings. A read that finds nothing new keeps the
    //   last findings.
    public static class SiteUseHealth
    {
        public const string Producer = "siteuse";

        // Words Health's row wears.
        public const string ShowWord = "Show";
        public const string ProfileWord = "Change in Code Profile ▸";

        // The last rows read, by drawing name.
        private static readonly Dictionary<string, List<Problem>> _last = new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);

        // The findings behind the rows, by key, so a Door can act on the one it was given.
        private static readonly Dictionary<string, SiteUseFinding> _byKey = new Dictionary<string, SiteUseFinding>(StringComparer.Ordinal);

        // The reads kept between Health calls.
        private static readonly KeptReads<Kept> _kept = new KeptReads<Kept>("siteuse");

        private sealed class Kept
        {
            public SiteUseRead Read;
            public WorkingZoneFacts Zones;
            public string Extra = "";
            public List<UsageMoveCommand.Wait> Moved = new List<UsageMoveCommand.Wait>();
        }

        // ---- The usages re-stamped under a moved entry (Edit the Lists ▸ Usages — Move Them to…) ---
        //   One row per (from, to, kind) whose things still wear the moved usage.
        public static List<SiteUseFinding> MovedRows(IEnumerable<UsageMoveCommand.Wait> waits, Func<string, string> name)
        {
            var rows = new List<SiteUseFinding>();
            // A null sequence of waits yields no rows. Moves are grouped on from, to and kind
            // joined with ">", so two waits carrying the same move make one row.
            foreach (var g in (waits ?? Enumerable.Empty<UsageMoveCommand.Wait>())
                .SelectMany(w => w.Moves.Select(m => new { w, m }))
                .GroupBy(x => x.m.From + ">" + x.m.To + ">" + x.m.Kind))
            {
                var m = g.First().m;
                // Times counts distinct handles, so a thing listed twice for the same move is
                // counted once; for example three waits on handles A, A and B give 2.
                int things = g.Select(x => x.w.Handle).Distinct().Count();
                string what = m.Kind.Length == 0 ? "" : " (" + m.Kind + " only)";
                var f = new SiteUseFinding
                {
                    Kind = "usagemove",
                    On = (m.From + "-" + m.To + "-" + m.Kind).Replace(' ', '_'),
                    Times = things,
                    Subject = "Things Wearing a Moved Usage",
                    What = things + (things == 1 ? " thing still wears " : " things still wear ") + name(m.From) + ", moved to " + name(m.To) + what + " in Edit the Lists",
                    Consequence = "The move was kept in Edit the Lists ▸ Usages (Move Them to…). Move Them re-stamps them in this drawing as one act, one Ctrl+Z; nothing is written until you press it, and a closed drawing is told when it opens.",
                    FixWord = "Move Them", FixAct = "usagemove",
                    Detail = new List<string[]>
                    {
                        new[] { "Moved", name(m.From) + " → " + name(m.To) + what },
                        new[] { "Still Wearing It", things.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                    }
                };
                f.Handles.AddRange(g.Select(x => x.w.Handle).Distinct());
                rows.Add(f);
            }
            return rows;
        }

        // Health's Start Again: the last findings are dropped, so the next read starts from the
        // facts again.
        public static void Forget()
        {
            _kept.Clear();
            lock (_last) _last.Clear();
        }

        // ---- Health's pool -------------------------------------------------------------------------
        public static void Problems(Project p, ProblemList list)
        {
            if (p == null || list == null) return;
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                List<Problem> rows;
                // While an undo-redo guard holds, the drawing is not read again; the rows kept for
                // this drawing are replayed as they stand, since nothing has told this producer to
                // drop them.
                if (RedoGuard.Holds()) // a Ctrl+Z re-enqueue fires none of the events that would forget these
                {
                    lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                else
                {
                    rows = Rows(doc);
                    // A null from Rows means the kept read is not ready yet, so the last rows for
                    // this drawing stand in and the stored entry is left untouched; an empty list
                    // is a real answer and replaces them.
                    if (rows != null) { lock (_last) _last[doc.Name] = rows; }
                    else { lock (_last) _last.TryGetValue(doc.Name, out rows); }
                }
                if (rows != null) foreach (Problem r in rows) list.Add(r);
            }
            catch (Exception ex)
            {
                // Again is passed through without a fault note, but it still yields the blocking
                // "could not run" row, so the row never silently vanishes.
                if (!(ex is Again)) Fault.Note("SiteUseHealth — the drawing in front was not read", ex);
                list.Add(new Problem
                {
                    Producer = Producer, Family = Producer, Key = "err:siteuse",
                    Sev = Severity.Blocks, CouldNotRun = true, Rank = 90, Icon = "⛔",
                    Text = "the Site Use checks could not read this drawing — " + ex.Message,
                });
            }
        }

        // What the read depends on beside the drawing, as a string: the build-up materials that let
        // water through, the plants' crown sizes, the current project, the walk clearance and the
        // moved usages. A change in any of them reads fresh.
        private static string ExtraNow()
        {
            try
            {
                string excess = string.Join(",", Db.GetBuildUpMaterials().Where(m => m.LetsWater)
                    .Select(m => m.Id).OrderBy(x => x, StringComparer.Ordinal));
                string sizes = string.Join(",", CarParkDress.Plants()
                    .Where(x => x.CrownMm > 0)
                    .Select(x => x.Id + "=" + x.CrownMm.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                return string.Join(",", excess)
                    + "|" + sizes
                    + "|" + LandscapeSuite.Data.Db.CurrentProjectId()
                    + "|" + SiteUseRules.Resolve().WalkClearMm.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + "|" + UsageMoves.Text();
            }
            catch { return ""; }
        }

        // The read itself: the facts, then the moved usages and the working zones, whose failure
        // costs only those rows.
        private static Kept ReadAll(Document d, string extra)
        {
            // The facts read sits outside the try: if it throws, the whole read fails and Problems
            // shows the error row; only the moved usages and working zones are allowed to fail
            // quietly.
            var k = new Kept { Read = SiteUseFacts.Now(d, false, true, true), Extra = extra };
            try
            {
                List<UsageMove> moves = UsageMoves.Read();
                using (UndoGroup.ReadLock(d))
                using (Transaction t = d.Database.TransactionManager.StartTransaction())
                {
                    // Waiting is asked only when some move is kept; otherwise Moved stays the
                    // empty list it was built with.
                    if (moves.Count > 0) k.Moved = UsageMoveCommand.Waiting(d.Database, t, moves);
                    k.Zones = WorkingZoneRead.Read(d.Database, t);
                    t.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("SiteUseHealth — the moved usages and the working zones were not read", ex); }
            return k;
        }

        // ---- the rows, read or kept ----------------------------------------------------------------
        private static List<Problem> Rows(Document doc)
        {
            bool unready;
            string extra = null;
            // ExtraNow is computed at most once per call, because both the staleness key and
            // ReadAll may ask for it; the read and the key then hold the very same string.
            Func<string> extraOnce = () => extra ?? (extra = ExtraNow());
            // The kept read is reused while the extra string matches the one it was read with; any
            // change in materials, crown sizes, project, walk clearance or moved usages forces a
            // fresh ReadAll.
            Kept k = _kept.Get(doc,
                kk => extraOnce(),
                kk => kk == null ? "" : kk.Extra,
                dd => ReadAll(dd, extraOnce()),
                out unready);
            if (unready) return null;

            var rows = new List<Problem>();
            // With no kept read, or a read with no facts, the answer is an empty list, which
            // clears the rows rather than keeping old ones.
            if (k == null || k.Read == null) return rows;

            SiteUseRules rule=SiteUseRules.Resolve();

            CheckWords words = Words(doc.Database, k.Read);

            List<SiteUseFinding> findings = SiteUseChecks.Run(
                k.Read.Site == null ? null : SiteFigures.Measure(k.Read.Site.Input), rule, k.Read.Facts, words);

            // The moved usages kept in Edit the Lists.
            try { findings.AddRange(MovedRows(k.Moved, words.UsageName)); }
            catch (Exception ex) { Fault.Note("SiteUseHealth — the moved usages", ex); }

            // The working zones crossed by a clearance.
            try
            {
                if (k.Zones != null)
                    findings.AddRange(WorkingZones.Crossed(k.Zones.Pieces, k.Read.Facts.Places, ClearanceTiers.Resolve(), k.Zones.MmPerU, words));
            }
            catch (Exception ex) { Fault.Note("SiteUseHealth — the working zones", ex); }

            string path = DrawingOf.Path(doc.Database);
            // Findings are indexed by key before their rows are handed out, so a Door pressed on
            // any shown row finds its finding; entries from earlier reads are overwritten only
            // when a key repeats, never removed.
            lock (_byKey) foreach (SiteUseFinding f in findings) _byKey[f.Key] = f;

            foreach (SiteUseFinding f in findings) rows.Add(Row(f, path));
            return rows;
        }

        private static CheckWords Words(Database db, SiteUseRead r)
        {
            double areaFactor = 1d; string areaUnit = "m²";
            try
            {
                // A failure anywhere in the unit lookup falls back to square metres at factor 1,
                // so the figures are still printed rather than the checks failing.
                areaFactor = CountEngine.JobAreaPerUnitOf(db) * BillUnits.AreaFactor();
                areaUnit = BillUnits.AreaWord();
            }
            catch { areaFactor = 1.0; areaUnit = "m²"; }

            Dictionary<string, string> names = null;
            // If the usage list cannot be read, the empty dictionary makes every usage read as one
            // no longer in the list.
            try { names = Db.Usages(true).ToDictionary(u => u.Id, u => u.Name, StringComparer.Ordinal); }
            catch { names = new Dictionary<string, string>(); }

            double mmPerU = r.MmPerU; string unit = r.Unit;
            return new CheckWords
            {
                // Areas are read in the drawing unit squared and reported in the job's area unit.
                Area = raw => (raw * areaFactor).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                AreaOf = raw => raw * areaFactor,
                AreaUnit = areaUnit,
                MmPerU = mmPerU,
                Len = du => CarParkPlacer.Len(du * mmPerU, mmPerU, unit, true),
                UsageName = id => id != null && names.TryGetValue(id, out string n) ? n : "a usage no longer in the list",
            };
        }

        // A finding's Problem: Show by default, and the Code Profile when the finding names codes.
        public static Problem Row(SiteUseFinding x, string path)
        {
            return new Problem
            {
                Producer = Producer, Family = Producer, Key = x.Key,
                Sev = Severity.Decide, Rank = 45, Icon = "U",
                Subject = x.Subject, What = x.What,
                Text = x.Subject + " — " + x.What + ".",
                Consequence = x.Consequence, Detail = x.Detail, Times = x.Times,
                Go = x.GoWord ?? ShowWord, Door = "siteuse:" + (x.GoAct ?? "show") + ":" + x.Key,
                Fix = x.FixWord ?? (x.Keys.Length > 0 ? ProfileWord : null),
                FixDoor = x.FixWord != null ? "siteuse:" + (x.FixAct ?? "profile") + ":" + x.Key
                    : (x.Keys.Length > 0 ? "siteuse:profile:" + x.Key : null),
                Path = path,
                Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere
                    : x.Handles.Count > 0 ? Locates.Entity : Locates.File,
                AsOf = DateTime.Now,
            };
        }

        // The row's own commands.
        public static void Door(string door)
        {
            if (string.IsNullOrEmpty(door) || !door.StartsWith("siteuse:", StringComparison.Ordinal)) return;
            string rest = door.Substring("siteuse:".Length);
            int i = rest.IndexOf(':');
            if (i < 0) return;
            // Only the first colon after the prefix splits act from key, so a key may itself
            // contain colons.
            string act = rest.Substring(0, i), key = rest.Substring(i + 1);

            SiteUseFinding f;
            lock (_byKey) _byKey.TryGetValue(key, out f);

            try
            {
                // The Code Profile door needs no finding.
                if (act == "profile")
                {
                    string prof;
                    // A zones finding naming any "clr." code opens the furncl profile instead of
                    // this producer's own.
                    if (f != null && f.Kind == "zones" && f.Keys.Any(x => x.StartsWith("clr.", StringComparison.Ordinal)))
                        prof = "furncl";
                    else
                        prof = Producer;
                    // A missing finding still opens the profile, with no codes and no subject.
                    CodeProfileWindow.Open(prof, f == null ? new string[0] : f.Keys, f == null ? "" : f.Subject);
                    return;
                }

                // The usage move acts on the active drawing as a whole; the finding only has to
                // exist, so a row from an earlier read can still queue it.
                if (act == "usagemove" && f != null)
                {
                    UsageMoveCommand.Queue(Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument);
                    return;
                }

                // Everything from here needs the finding; without it there is nothing to act on.
                if (f == null) return;

                if (act == "show") Show(f.Handles, f.Subject);

                if (act == "walk")
                {
                    ShowWalk(f);
                }

                if (act == "follow") Follow(f);

                if (act == "removable")
                {
                    Removable(f);
                }
            }
            catch (Exception ex) { Fault.Note("SiteUseHealth.Door " + door, ex); }
        }

        // Asks about the bollards the finding names that are still in the drawing.
        private static void Removable(SiteUseFinding f)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // Handles that no longer resolve, or whose objects are erased, are dropped before
            // asking.
            ObjectId[] named = f.Handles
                .Select(h => CarParkRelay.IdOfHandle(doc.Database, h))
                .Where(o => !o.IsNull && !o.IsErased).ToArray();
            if (named.Length == 0)
            {
                try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + f.Subject + ": the bollards it names are no longer in the drawing — Read All Drawings Again in Health."); }
                catch { }
                return;
            }
            UsageMenu.AskOn(doc, "LSUSAGE", named, SiteUseChecks.Ids.Removable);
        }

        // ---- Where Are They? — the walk the check walked -------------------------------------------
        // The finding already holds the route in drawing units; the overlay draws in millimetres, so
        // the one conversion is this drawing's own MmPerUnitOf. The Show beside it lights the same
        // entities, the overlay draws the path.
        private static void ShowWalk(SiteUseFinding f)
        {
            Show(f.Handles, f.Subject);
            try
            {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            double mmPerU = 1;
            try { mmPerU = ThumbnailService.MmPerUnitOf(doc.Database); }
            catch { mmPerU = 1; }
            // A failed or non-positive scale falls back to 1, so the route is drawn unscaled
            // rather than not at all.
            if (!(mmPerU > 0)) mmPerU = 1;

            var routes = new List<AccessRoute>();
            // Each walk the finding held is one leg, with its own line and its own word.
            foreach (var leg in f.Walks)
            {
                var r = new AccessRoute { Found = true };
                r.Path.AddRange(leg.Select(p => new LayPt(p.X * mmPerU, p.Y * mmPerU)));
                // Only a leg with points gets the length marker at its start; an empty leg is
                // still added as a route with no path.
                if (leg.Count > 0)
                    r.Points.Add(new RoutePoint { Kind = "length", Sev = 1, At = r.Path[0], HasAt = true, Text = f.Subject });
                routes.Add(r);
            }
            // A ring that starts no walk is marked on its own.
            foreach (LayPt h in f.Rings)
                if (!f.Walks.Any(w => w.Count > 0 && (w[0] - h).Length < 1e-9))
                    routes.Add(new AccessRoute { Points = { new RoutePoint { Kind = "noway",
                        Sev = 0, At = new LayPt(h.X * mmPerU, h.Y * mmPerU), HasAt = true, Text = f.Subject } } });
            RouteShow.Show(doc, routes, mmPerU, true);
            }
            catch (Exception ex) { Fault.Note("SiteUseHealth — the walk was not shown", ex); }
        }

        // Follows the marker the finding names first.
        private static void Follow(SiteUseFinding f)
        {
            // With no handles, an empty handle is passed to Follow.
            string handle = f.Handles.FirstOrDefault() ?? "";
            ActCommands.Run("LSMARKFOLLOW", () => MarkerCommand.Follow(
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument, handle));
        }

        // ---- Show / Where Are They? — light the named entities up ----------------------------------
        public static void Show(List<string> handles, string what)
        {
            // Null and empty handles and repeats are dropped up front, so each entity is lit and
            // counted once.
            List<string> hs = (handles ?? new List<string>()).Where(h => !string.IsNullOrEmpty(h)).Distinct().ToList();
            ActCommands.Run("LSSITEUSESHOW", () =>
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                Editor ed = doc.Editor;
                Database db = doc.Database;
                var ids = new List<ObjectId>();
                Extents3d ext = new Extents3d(); bool got = false;
                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    foreach (string h in hs)
                    {
                        ObjectId id = CarParkRelay.IdOfHandle(db, h);
                        if (id.IsNull || id.IsErased) continue;
                        var e = t.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null) continue;
                        ids.Add(id);
                        try
                        {
                            Extents3d g = e.GeometricExtents;
                            if (!got) { ext = g; got = true; }
                            else ext.AddExtents(g);
                        }
                        catch { }
                    }
                    t.Commit();
                }
                // When nothing named is left, the user is told to read again and nothing is lit.
                if (ids.Count == 0)
                {
                    ed.WriteMessage("\n" + Brand.LinePrefix + " " + what + ": nothing it names is left in the drawing — Read All Drawings Again in Health.");
                    return;
                }

                try
                {
                    Lights.Show(doc, ids, LightCase.HealthShow, LightLook.ShowChip(what, ids.Count), (IList<Point3d>)null);
                }
                catch (Exception ex) { Fault.Note("SiteUseHealth — the Show was not lit", ex); }
                ed.WriteMessage("\n" + Brand.LinePrefix + " " + what + ": " + ids.Count + " lit — Esc clears. Nothing changed.");
            });
        }
    }
}
