using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Access;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// Project Health for the step-free routes:
    ///
    ///   Know    "No accessible entrance is marked" — where the building has accessible
    ///            bays but no accessible door, so the routes end at the building's edge.
    ///   Decide  "A route fails: …" — a walked route with a point that does not pass,
    ///            each point told with what stopped it and the door that fixes it.
    ///
    /// Ramps, steps and kerb cuts are judged against the Code Profile as well.
    /// Read-only: nothing is written (the counting-discipline rule).  A drawing
    /// that could not be read is one Severity.Blocks line naming the error.
    /// </summary>
    public static class AccessHealth
    {
        public const string Producer = "access";
        const string RelayCmd = "LSACCRELAY", LedCmd = "LSACCLED", RampCmd = "LSRAMP", StepsCmd = "LSSTEPS";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Dictionary<string, List<Problem>> _last
            = new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);
        static readonly KeptReads<Kept> _kept = new KeptReads<Kept>("access");

        public static void Problems(Project p, ProblemList list)
        {
            if (p == null || list == null) return;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                List<Problem> next;
                // While the redo guard holds, the last rows kept for this document are repainted
                // as they stand and the drawing is not queried.
                if (RedoGuard.Holds())
                { lock (_last) { _last.TryGetValue(doc.Name, out next); } }     // keep painting; query nothing
                else { next = Rows(doc); if (next != null) lock (_last) _last[doc.Name] = next; else lock (_last) _last.TryGetValue(doc.Name, out next); }
                if (next != null) foreach (var r in next) list.Add(r);
            }
            catch (Exception ex)
            {
                // HealthLive.Again is not noted as a fault, yet still produces the Blocks row
                // below, so the pane shows the check did not run rather than showing nothing.
                if (!(ex is HealthLive.Again)) Fault.Note("AccessHealth — the drawing in front was not read", ex);
                // One Severity.Blocks row under a fixed key stands in for every finding this check
                // would have made; CouldNotRun marks it as a failure to read, not as a finding.
                list.Add(new Problem { Producer = Producer, Family = Producer, Key = "err:access", Sev = Severity.Blocks,
                    CouldNotRun = true, Rank = 90, Icon = "⛔", Text = "the accessible routes check could not read this drawing — " + ex.Message });
            }
        }

        /// <summary>The routes' word-for-letter facts: the Code Profile
        /// reached as through LSPROFILE — so a server's copy of the choice serves here too.</summary>
        public static RouteRules Rules()
        {
            // The Code Profile is resolved the same way LSPROFILE resolves it; a setting that
            // throws reads as null, so a failing store falls back to the rules' own defaults
            // instead of stopping the check.
            string src; return RouteRules.From(CarParkProfile.Resolve(out src), key =>
            {
                try { return Db.GetSetting(key); }
                catch { return null; }
            });
        }

        static List<Problem> Rows(Document doc)
        {
            // Items and rules are read lazily and at most once per call: the kept read asks for
            // them only when it must build a key or walk again.
            RouteRead.ItemFacts items = null; RouteRules rules = null;
            Func<RouteRead.ItemFacts> its = () => items ?? (items = RouteRead.Items());
            Func<RouteRules> rl = () => rules ?? (rules = Rules());
            // The key of a kept read is its Facts string; a drawing with nothing to judge keeps
            // its old key, so an empty drawing is not walked again on every poll.
            var mine = _kept.Get(doc, d => NothingToJudge(d) ? d.Facts : Facts(its(), rl()), d => d == null ? "" : d.Facts,
                (d => Read(d, its(), rl())), out bool again);
            // Read-lock the reads: these 600 ms poll paints scan model space and
            // read xrecords where the LSPLACE alert thread may be writing.
            if (again) return null;       // the read could not lock: repaint what the chip carries, query later
            // A null read gives an empty list, not null, so the caller stores it and stops
            // repainting stale rows.
            if (mine == null) return new List<Problem>();
            // The read is kept per document name before judging, so the doors (show, re-lay, kerb
            // cut) act on the same walk the pane shows.
            lock (_shown) _shown[doc.Name ?? ""] = mine;
            if (NothingToJudge(mine)) return new List<Problem>();
            // Judge is pure; the drawing's path only decides whether a row can locate itself on a
            // thumbnail.
            return Judge(mine, DrawingOf.Path(doc.Database));
        }

        /// <summary>The facts behind the last read (null until Health walked a drawing).</summary>
        public static Kept Last(Document doc)
        {
            // Null until Rows or WalkNow has stored a read for this document name; a null name is
            // stored under the empty string.
            if (doc == null) return null;
            Kept kept;
            lock (_shown) _shown.TryGetValue(doc.Name ?? "", out kept);
            return kept;
        }

        /// <summary>
        /// Keyed by document name, ignoring case, and shared with the poll, so every access takes
        /// the lock.
        /// </summary>
        static readonly Dictionary<string, Kept> _shown = new Dictionary<string, Kept>(StringComparer.OrdinalIgnoreCase);

        /// <summary>What one drawing read brought back (kept for the doors).</summary>
        public sealed class Kept
        {
            public RouteSite Site;
            public RouteWalk Walk;
            public RouteRules Rules;
            public List<KerbCutRecord> Cuts = new List<KerbCutRecord>();
            /// <summary>
            /// Compared with the next read's key: any change in the items or in the profile's key
            /// makes the drawing be walked again.
            /// </summary>
            public string Facts = "";           // every input the walk depended on, for the new-key check
            public string Unit = "mm";
            /// <summary>
            /// Drawing units to millimetres; never zero or negative, since Read falls back to 1.0.
            /// </summary>
            public double MmPerU = 1.0;
            /// <summary>
            /// Ink factor times MmPerU; 1.0 when the ink factor cannot be read.
            /// </summary>
            public double PaperMm = 1.0;
            /// <summary>
            /// Only records with at least one piece standing in model space, as RouteRead reports
            /// in AccessDrawn.
            /// </summary>
            public List<AccessRecord> Ramps = new List<AccessRecord>();   // every records an access reaches (designs only)
        }

        /// <summary>A walk is worth keeping when the drawing could judge it: something to walk
        /// (a door, or a bay with an accessible door to reach) or something already marked.</summary>
        internal static bool NothingToJudge(Kept k)
        {
            // A missing site counts as nothing to judge, so a failed read never produces rows.
            if (k == null || k.Site == null) return true;
            var s = k.Site;
            // Every collection must be empty before the drawing is skipped; a single ramp, cut,
            // route or unknown plant is enough to judge it.
            if (s.Bays.Count == 0 && s.Doors.Count == 0 && s.ParksWithAcc.Count == 0
                && (k.Ramps == null || k.Ramps.Count == 0) && (k.Cuts == null || k.Cuts.Count == 0)
                && (k.Walk == null || (k.Walk.Routes.Count == 0 && k.Walk.Unknown.Count == 0))) return true;
            return false;
        }

        /// <summary>What the walk depends on: the drawing's items and the Code Profile's
        /// steepness (the step-free fact flips on the latter).</summary>
        static string Facts(RouteRead.ItemFacts items, RouteRules rules)
            => RouteRead.Sig(items) + "#" + (rules == null ? "" : rules.Key());

        /// <summary>LSROUTES's path: one read now, kept for the doors.</summary>
        public static Kept WalkNow(Document doc)
        {
            // Unlike the poll, this always reads fresh items and rules and never reuses the kept
            // read.
            var items = RouteRead.Items();
            var rules = Rules();
            var kept = Read(doc, items, rules);
            // keep what this walk knows: Health's next 600 ms read judges what LSROUTES looked at
            lock (_shown) _shown[doc.Name ?? ""] = kept;
            return kept;
        }

        static Kept Read(Document doc, RouteRead.ItemFacts items, RouteRules rules)
        {
            var db = doc.Database;
            // Facts is worked out from the same items and rules the walk uses, so the key matches
            // what was judged.
            var k = new Kept { Rules = rules, Facts = Facts(items, rules) };
            k.Unit = ThumbnailService.UnitShortOf(db) ?? "mm";
            // A unit scale that is zero, negative or NaN becomes 1.0; the comparison is written
            // !(x > 0) so NaN is caught too.
            double mmPerU = ThumbnailService.MmPerUnitOf(db); if (!(mmPerU > 0)) mmPerU = 1.0;
            k.MmPerU = mmPerU;
            // PaperMm goes into the label reach in RampRows; a failure to get the ink factor
            // leaves it at 1.0 instead of ending the read.
            try { k.PaperMm = Ink.FactorOf(db) * mmPerU; } catch { k.PaperMm = 1.0; }

            using (var perf = Perf.Watch("access health read"))
            {
                // Both the lock and the transaction cover every read below; the transaction is
                // only read from, and commits at the end.
                using (UndoGroup.ReadLock(doc))     // the poll reads model space
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // the drawing's access set first — the ramps the walk counts as
                    // standing, and a flight's paired run whose groove nothing goes down
                    var ramps = new Dictionary<string, AccessRecord>(StringComparer.Ordinal);
                    try
                    {
                        // Records with an empty id are dropped, and a later record with the same
                        // id replaces an earlier one.
                        foreach (var rec in AccessDraw.ReadAll(db, tr))
                            if (rec != null && !string.IsNullOrEmpty(rec.Id)) ramps[rec.Id] = rec;
                    }
                    catch (Exception ex) { Fault.Note("AccessHealth — the ramps and steps were not read", ex); }

                    // The ramps go in so the site can tell which records still have pieces drawn
                    // (AccessDrawn).
                    k.Site = RouteRead.Read(db, tr, mmPerU, items, ramps);
                    foreach (var rec in ramps.Values)
                        if (k.Site.AccessDrawn.ContainsKey(rec.Id)) k.Ramps.Add(rec);
                    // Read inside the same transaction, so the cuts match the model space the site
                    // was read from.
                    k.Cuts = Cuts(db, tr);
                    tr.Commit();
                }

                string Unit(double mm) => CarParkPlacerLen(mm, mmPerU, k.Unit);
                // nothing to walk without a bay or an accessible door (five minutes and 20k
                // allocations in a thousand-sign survey drawing with no building in it)
                bool worth = k.Site.Bays.Count > 0 || k.Site.Doors.Count > 0;
                // Without a bay or a door an empty walk is kept, so the route rows and the route
                // count are zero.
                k.Walk = worth ? RouteWalker.Walk(k.Site, rules, Unit) : new RouteWalk();
                perf.Items = k.Walk.Routes.Count;
                perf.Note = k.Walk.Cells + " cells, " + k.Walk.Ms + " ms walking";
            }
            return k;
        }

        static string CarParkPlacerLen(double mm, double mmPerU, string unit)
            => CarParkPlacer.Len(mm, mmPerU, unit, true);

        /// <summary>The drawing's kerb cuts whose pieces still stand in model space.</summary>
        static List<KerbCutRecord> Cuts(Database db, Transaction tr)
        {
            var kept = new List<KerbCutRecord>();
            // The NOD is opened for read only; a drawing without an LS_KERBCUT dictionary has no
            // cuts.
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains("LS_KERBCUT")) return kept;
            var store = (DBDictionary)tr.GetObject(nod.GetAt("LS_KERBCUT"), OpenMode.ForRead);
            var recs = new List<KerbCutRecord>();
            foreach (DBDictionaryEntry de in store)
            {
                var xr = tr.GetObject(de.Value, OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) continue;
                var json = new StringBuilder();
                // Only group code 1 strings are joined in order; a long JSON record is split over
                // several of them.
                foreach (TypedValue tv in xr.Data)
                    if (tv.TypeCode == 1) json.Append(tv.Value as string);
                var rec = KerbCutRecord.FromJson(json.ToString());
                // Records that do not parse, or have no id, are skipped without notice.
                if (rec != null && !string.IsNullOrEmpty(rec.Id)) recs.Add(rec);
            }
            // With no records, model space is not scanned at all.
            if (recs.Count == 0) return kept;

            // a record counts only while one of its pieces stands
            var drawn = new HashSet<string>(StringComparer.Ordinal);
            // The DXF name is checked from the ObjectId first, so only polylines and hatches are
            // ever opened.
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                try
                {
                    string dxf = id.ObjectClass.DxfName;
                    if (dxf != "LWPOLYLINE" && dxf != "HATCH") continue;
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                    if (ent == null || ent.IsErased) continue;
                    string cut = KerbCutPlacer.IdOf(ent);
                    if (cut.Length > 0) drawn.Add(cut);
                }
                catch { }
            }
            // A record whose pieces were all erased is left out, so no row is raised for a cut no
            // longer on the plan.
            foreach (var rec in recs)
                if (drawn.Contains(rec.Id)) kept.Add(rec);
            return kept;
        }

        // ---- the judging (pure: the walk's steps into Project pane rows) ---------

        /// <summary>Three surface kinds, two grooves, every judgement's trigger and door named.
        /// A fact whose
        /// record stood at the create and differs now tells its old and new value, with the one
        /// thing that brings it back; a label the user cleaned off the plan is told once, never
        /// confused with the drawing saying the levels are unknown.</summary>
        internal static List<Problem> Judge(Kept k, string path)
        {
            var rows = new List<Problem>();
            if (k == null || k.Site == null) return rows;
            // Lengths are written in the drawing's own unit, from the scale kept with the read.
            Func<double, string> Len = mm => CarParkPlacerLen(mm, k.MmPerU, k.Unit);
            var walk = k.Walk ?? new RouteWalk();

            // (1) the building by accessible bays with no accessible door on it
            if (k.Site.Doors.Count == 0)
            {
                foreach (var kv in k.Site.ParksWithAcc)
                    rows.Add(Row("noentrance", kv.Key, Severity.Know,
                        kv.Value + " has accessible bays and no accessible entrance is marked in this drawing — mark the door the routes go to (LSACCDOOR).",
                        kv.Value, "No accessible entrance marked", path,
                        Line("No accessible entrance marked: the routes from its accessible bays cannot be walked", null,
                             "Mark an Entrance…", Producer + ":door:", "click the door on the building's edge — one Ctrl+Z")));
            }

            // the walk could not run over the drawing's ground
            if (!string.IsNullOrEmpty(walk.NoGround) && k.Site.Bays.Count > 0 && k.Site.Doors.Count > 0)
                rows.Add(Row("noground", "walk", Severity.Know,
                    "The accessible routes could not be walked: " + walk.NoGround + ".", "Accessible Routes",
                    "Could not be walked", path,
                    Line("Could not be walked: " + walk.NoGround, null,
                         "Accessible Routes", Producer + ":routes:", "LSROUTES says more")));

            // the walk's own notices that belong under every route: told once each,
            // in the routes' own words
            string tail = walk.Said.Count == 0 ? null : string.Join(" · ", walk.Said);

            // every failing point, led with its reason and what fixes it
            foreach (var rt in walk.Routes)
            {
                if (!rt.Fails) continue;
                // Points of severity 0 or 1 are the failures each given a line; severity 2 points
                // go into the consequence only.
                var errs = rt.Points.Where(x => x.Sev <= 1).ToList();
                var lines = new List<ProblemLine>();
                foreach (var x in errs) lines.Add(RouteLine(rt, x));
                var detail = rt.Points.Where(x => x.Sev == 2).Select(x => x.Text).ToList();
                if (tail != null) detail.Add(tail);
                string subject = rt.Name;
                var pr = new Problem
                {
                    Producer = Producer, Family = Producer, Key = Producer + ":route:" + rt.Key,
                    Sev = Severity.Decide, Rank = 42, Icon = rt.Worst == 0 ? "⛔" : "⚠",
                    Subject = subject,
                    What = errs.Count == 1 ? Low(errs[0].Text) : errs.Count + " points: " + string.Join(" · ", errs.Select(x => Low(x.Text))),
                    Text = "A route fails: " + subject + (rt.Found ? " (" + Len(rt.LengthMm) + ")" : "") + ": "
                        + string.Join("; ", errs.Select(x => x.Text)) + ".",
                    Consequence = detail.Count == 0 ? null : string.Join(" · ", detail),
                    Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                    Go = "show ▸", Door = Producer + ":show:" + rt.Key,
                    Lines = lines,
                    AsOf = DateTime.Now
                };
                // The text does not depend on its arguments; the lambda captures this row.
                pr.TextFor = (pp, n) => pr.Text;
                rows.Add(pr);
            }

            // the plants the routes could not judge: the thorny and the clear stem need the
            // card — one row per plant — sorted by name
            foreach (var gap in walk.Unknown.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                var whats = new List<string>();
                // Both flags may be set; then the texts join with "and" and "or", e.g. "Thorny and
                // Clear Stem not filled".
                if (gap.NoThorny) whats.Add("Thorny"); if (gap.NoClearStem) whats.Add("Clear Stem");
                string what = string.Join(" and ", whats) + " not filled";
                string text = gap.Name + " stands over or beside " + gap.Routes.Count + " accessible route"
                    + (gap.Routes.Count == 1 ? "" : "s") + " (" + gap.Placed + " placed) and its card does not say "
                    + string.Join(" or ", whats.Select(m => m == "Thorny" ? "whether it is thorny" : "its clear stem"))
                    + " — the routes cannot judge it (fill it on its card, Plant Editor ▸ Advanced).";
                // The key falls back to the plant's name when it has no item id; the card door
                // then ends in an empty id.
                rows.Add(Row("plantfacts", string.IsNullOrEmpty(gap.ItemId) ? gap.Name : gap.ItemId,
                    Severity.Decide, text, gap.Name, what, path,
                    Line(what + " (" + gap.Placed + " beside the routes)", text,
                         "Its Card…", Producer + ":card:" + gap.ItemId,
                         "Plant Editor ▸ Advanced: Thorny under Care and Warnings, Clear Stem under Size")));
            }

            CutRows(k, rows, path, Len);
            RampRows(k, rows, path, Len);
            return rows;
        }

        /// <summary>A row's three-slot line: the failing point's own words, with the word that
        /// brings it back and, where one exists, the word that shows it on the plan (picked
        /// through), spelt with its inputs.
        /// A point no write fixes takes only its Show.</summary>
        static ProblemLine RouteLine(AccessRoute rt, RoutePoint x)
        {
            // Show is the second slot by default; cases below fill the first slot with the fixing
            // command.
            var line = new ProblemLine { Text = Cap(x.Text), Detail = x.Text, Word2 = "Show",
                Door2 = Producer + ":show:" + rt.Key, Tip2 = "the route on the screen — Esc clears" };
            // Coordinates in the "R" round-trip format with invariant culture, so KerbCutAt parses
            // back the same doubles.
            string at = x.HasAt ? x.At.X.ToString("R", Inv) + "," + x.At.Y.ToString("R", Inv) : "";
            switch (x.Act)
            {
                case "kerbcut":
                    line.Word = "Make It a Kerb Cut…"; line.Door = Producer + ":kerbcut:" + at;
                    line.Tip = "LSKERBCUT at the place: click the kerb there; the routes walk again by themselves"; break;
                case "move":
                    line.Word = "Move Them…"; line.Door = Producer + ":move:" + rt.CarParkId;
                    line.Tip = "pick bays nearer the door and make them Accessible (LSCARPARKAPPLYTYPE) — one Ctrl+Z"; break;
                case "card":
                    line.Word = "Its Card…"; line.Door = Producer + ":card:" + x.ItemId;
                    line.Tip = "its Clear Stem (Plant Editor ▸ Advanced ▸ Size)"; break;
                // a pinch and a place no route reaches say what no write fixes
                default:
                    line.Word = "Show"; line.Door = Producer + ":show:" + rt.Key;
                    line.Tip = "the route on the screen — Esc clears"; line.Word2 = null; line.Door2 = null; line.Tip2 = null;
                    break;
            }
            return line;
        }

        /// <summary>Ramps, steps and landings, judged against the Code Profile:
        /// a fact that changed since the laying tells the old slice and the new one; one whose
        /// level label the user removed is told once, plainly, with the re-lay that restores it.</summary>
        static void RampRows(Kept k, List<Problem> rows, string path, Func<double, string> len)
        {
            // Profile resolved once per judging, not per record.
            if (k.Ramps.Count == 0) return;
            string src; AccessNumbers now = AccessProfile.Resolve(out src);
            // Label reach: five paper millimetres at the drawing's ink scale, never less than 300
            // mm; e.g. PaperMm 100 gives 500 mm.
            double reach = Math.Max(5d * k.PaperMm, 300d);
            Func<double, string> lv = mm => LandscapeSuite.Core.Walkways.WalkwayLevels.LevelWord(mm, k.MmPerU, k.Unit);

            foreach (var rec in k.Ramps)
            {
                // One record that throws is noted and skipped; the others are still judged.
                try { RampRowsFor(k, rec, now, reach, rows, path, len, lv); }
                catch (Exception ex) { Fault.Note("AccessHealth — " + rec.Name + " was not judged", ex); }
            }
        }

        static void RampRowsFor(Kept k, AccessRecord rec, AccessNumbers now, double reach, List<Problem> rows,
                              string path, Func<double, string> len, Func<double, string> lv)
        {
            bool steps = rec.Kind == "steps";
            string what = string.IsNullOrEmpty(rec.Name) ? (steps ? "a flight of steps" : "a ramp") : rec.Name;
            // The numbers the record was laid with, to set against today's profile.
            var laid = AccessShapes.NumbersOf(rec);
            // Keys already told by a specific row; the catch-all "profile" row at the end leaves
            // them out so no number is told twice.
            var told = new HashSet<string>(StringComparer.Ordinal);         // the numbers the move or the fit has named
            string show = Producer + ":rshow:" + rec.Id;
            string relay = Producer + ":relay:" + rec.Id;

            // the labels again: ends the walk could not tell, whether a label was removed
            // or its level changed
            RouteSite.Level a = rec.FromA == "label" ? LabelNear(k.Site, rec.A, reach) : null;
            RouteSite.Level b = rec.FromB == "label" ? LabelNear(k.Site, rec.B, reach) : null;
            // A label must differ by over 0.5 mm to count as changed, so rounding in the text does
            // not raise a row.
            bool changedA = a != null && Math.Abs(a.Mm - rec.ZA) > 0.5;
            bool changedB = b != null && Math.Abs(b.Mm - rec.ZB) > 0.5;
            var gone = new List<string>();
            if (rec.FromA == "label" && a == null) gone.Add("the low end's (" + lv(rec.ZA) + ")");
            if (rec.FromB == "label" && b == null) gone.Add("the high end's (" + lv(rec.ZB) + ")");
            // A changed label takes the place of a gone one: the labelgone row appears only when
            // no level has changed.
            if (changedA || changedB)
            {
                // A copy through JSON, so trying the new levels leaves the kept record untouched.
                var now2 = AccessRecord.FromJson(rec.ToJson());
                if (changedA) now2.ZA = a.Mm;
                if (changedB) now2.ZB = b.Mm;
                // The ends are swapped so A stays the low end when the new levels turn the rise
                // around.
                if (now2.ZA > now2.ZB)
                {
                    var swap = now2.A; now2.A = now2.B; now2.B = swap;
                    double z = now2.ZA; now2.ZA = now2.ZB; now2.ZB = z;
                }
                string had = "";
                // a ramp's shape is its slope; a flight of steps has risers instead
                bool ok;
                if (steps)
                {
                    StepsFit sf = AccessShapes.Steps(now2, laid, len);
                    ok = sf != null && sf.Fits;
                    if (!ok && sf != null) had = sf.Why;
                }
                else ok = AccessShapes.Ramp(now2, laid, len, out had) != null;
                string why = had;
                var diffs = new List<string>();
                if (changedA) diffs.Add(lv(rec.ZA) + " → " + a.Text.Trim());
                if (changedB) diffs.Add(lv(rec.ZB) + " → " + b.Text.Trim());
                // Rise from the trial copy, so it reflects the new labels and any swap.
                var rise = len(Math.Abs(now2.ZB - now2.ZA));
                string said = what + "'s level labels changed (" + string.Join(", ", diffs) + "): the rise is " + rise + " now — "
                    + (ok
                        ? "on the same path" + (steps ? "" : " at " + RouteVerdicts.Slope(rec.N))
                          + " it fits: Re-Lay lays it for the new rise."
                        : "on the same path" + (steps ? "" : " at " + RouteVerdicts.Slope(rec.N)) + " it no longer fits"
                          + (string.IsNullOrEmpty(why) ? "" : " (" + why + ")")
                          + "; " + (steps ? StepsCmd : RampCmd) + " lays a new one.");
                rows.Add(Row("nolongerfits", rec.Id, Severity.Decide, said, what,
                    steps ? "Steps no longer fit" : "Ramp no longer fits", path,
                    ok ? Line("Its levels changed: " + string.Join(", ", diffs), said,
                              "Re-Lay", relay, "the same fit laid again with today's levels and numbers (LSACCRELAY) — one Ctrl+Z",
                              "Show", show)
                       : Line("Its levels changed: " + string.Join(", ", diffs) + " — it no longer fits", said,
                              "Show", show, "its pieces selected and in view")));
            }
            else if (gone.Count > 0)
                rows.Add(Row("labelgone", rec.Id, Severity.Know,
                    what + "'s level label" + (gone.Count == 1 ? " " : "s ") + string.Join(" and ", gone)
                    + (gone.Count == 1 ? " is" : " are") + " gone from where it was clicked: the recorded level stands (a re-lay keeps it).",
                    what, "Level label gone", path,
                    Line("Level label gone: " + string.Join(", ", gone), null,
                         "Show", show, "its pieces selected and in view")));

            // steeper than the Code Profile's steepest ramp (a ramp's finish is the profile's)
            if (!steps && rec.N > 0 && now.RampMax > 0 && rec.N + 1e-6 < now.RampMax)
            {
                told.Add("walk_ramp");
                string said = what + " is laid at " + RouteVerdicts.Slope(rec.N) + ", steeper than the Code Profile's steepest ramp "
                    + RouteVerdicts.Slope(now.RampMax) + " — LSRAMP lays one that fits.";
                rows.Add(Row("rampsteep", rec.Id, Severity.Decide, said, what, "Ramp steeper than the profile", path,
                    Line("Steeper than the profile: " + RouteVerdicts.Slope(rec.N) + " (the profile's "
                         + RouteVerdicts.Slope(now.RampMax) + ")", said, "Show", show,
                         "its pieces selected and in view")));
            }

            // a landing short of the size the profile asks: a combined ramp's,
            // or a steps' where a flight turns; telling the new size against the old starts the chain
            var lands = new List<string>();
            if (!steps)
            {
                // Only combined or switchback ramps have landings to judge; a zero laid size means
                // none was recorded and is not told.
                if ((rec.Flights > 1 || rec.FitKind == "switchback")
                    && laid.LandL > 0 && now.LandL > laid.LandL + 0.5)
                { lands.Add(len(laid.LandL) + " long (the profile asks " + len(now.LandL) + ")"); told.Add("walk_land_l"); }
                if ((rec.Flights > 1 || rec.FitKind == "switchback")
                    && laid.LandW > 0 && now.LandW > laid.LandW + 0.5)
                { lands.Add(len(laid.LandW) + " wide (the profile asks " + len(now.LandW) + ")"); told.Add("walk_land_w"); }
            }
            if (steps && rec.Flights > 1)
            {
                // Step landings are judged only where the flight turns (more than one flight), by
                // the step_land_l key.
                double av = laid["step_land_l"], nv = now["step_land_l"];
                if (av > 0 && nv > av + 0.5) { lands.Add(len(av) + " long (the profile asks " + len(nv) + ")"); told.Add("step_land_l"); }
            }
            if (lands.Count > 0)
            {
                string said = what + "'s landings are " + string.Join(" and ", lands) + ".";
                rows.Add(Row("landing", rec.Id, Severity.Decide, said, what, "Landing short", path,
                    Line("Landing short: " + string.Join(", ", lands), said, "Re-Lay", relay,
                         "the same fit laid again with today's levels and numbers (LSACCRELAY) — one Ctrl+Z", "Show", show)));
            }

            // rails where the rise needs them: the turn the profile asks, and
            // its own threshold — a rail under level flight passes the audit untouched
            string railsKey = steps ? "step_rails_from" : "ramp_rails_from";
            // Rails are judged on the recorded rise, not on changed labels, within 0.5 mm of the
            // threshold.
            double rise2 = Math.Abs(rec.ZB - rec.ZA), askedRails = now[railsKey];
            if (askedRails > 0 && rise2 + 0.5 >= askedRails && !(rec.RailsMm > 0))
            {
                told.Add(railsKey);
                var vals = rec.Vals; string flag;
                // A variant value of "0" for rails means the user chose none; the text then points
                // to the variant before the re-lay.
                bool pinned = vals != null && vals.TryGetValue("rails", out flag) && flag == "0";
                string s = what + " rises " + len(rise2) + " and has no rail; the profile asks rails from a rise of "
                    + len(askedRails) + (pinned ? " (its variant says no rails: set them on the variant, then Re-Lay)." : ".");
                rows.Add(Row("rails", rec.Id, Severity.Decide, s, what, "Rails missing from a rise of " + len(askedRails), path,
                    Line("No rail on a rise of " + len(rise2) + " (rails from " + len(askedRails) + ")", s, "Re-Lay", relay,
                         "the same fit laid again with today's levels and numbers (LSACCRELAY) — one Ctrl+Z", "Show", show)));
            }

            // a riser over the profile's biggest
            if (steps && rec.RiserMm > 0 && now.RiserMax > 0 && rec.RiserMm > now.RiserMax + 0.5)
            {
                told.Add("walk_step_rise");
                var vals = rec.Vals;
                // Any riser value on the variant counts as pinned, whatever it is.
                bool pinned = vals != null && vals.ContainsKey("riser");
                string s = what + " has " + rec.Risers + " risers of " + len(rec.RiserMm) + ", over the profile's "
                    + len(now.RiserMax) + (pinned ? " — the riser is its variant's: change it there, then Re-Lay." : " — Re-Lay lays them with today's riser.");
                rows.Add(Row("riser", rec.Id, Severity.Decide, s, what, "Riser over the profile", path,
                    Line("Risers " + len(rec.RiserMm) + " (the profile's " + len(now.RiserMax) + ")", s, "Re-Lay", relay,
                         "the same fit laid again with today's levels and numbers (LSACCRELAY) — one Ctrl+Z", "Show", show)));
            }

            // a paired run's groove nothing goes down: the missing step of ones already done
            if (!string.IsNullOrEmpty(rec.Groove) && rec.Groove != "none"
                && k.Site.AccessDrawn.TryGetValue(rec.Id, out var drawn) && drawn.Contains("groove") && !drawn.Contains("led"))
            {
                string said = what + " has an LED groove along its " + rec.Groove + " and no LED run is laid in it — LED Along the Groove… lays the project's linear LED there (counted under Lighting).";
                rows.Add(Row("groove", rec.Id, Severity.Know, said, what, "Groove with no LED run", path,
                    Line("Groove with no LED run (" + rec.Groove + ")", said,
                         "LED Along the Groove…", Producer + ":led:" + rec.Id, "LSACCLED on its groove — the Lighting run's own Ctrl+Z",
                         null, null)));
            }

            // any other judging number the profile no longer has
            var rest = rec.ChangedSince(now).Where(x => !told.Contains(x)).ToList();
            if (rest.Count > 0)
            {
                var words = rest.Select(x => AccessProfile.Word(x) + " "
                    + (AccessProfile.IsSlope(x) ? RouteVerdicts.Slope(laid[x]) + " → " + RouteVerdicts.Slope(now[x])
                                                : len(laid[x]) + " → " + len(now[x]))).ToList();
                string said = "The Code Profile changed since " + what + " was laid: " + string.Join(" · ", words)
                    + " — Re-Lay lays it with today's numbers.";
                rows.Add(Row("profile", rec.Id, Severity.Decide, said, what, "Code Profile changed since laying", path,
                    Line("Changed since laying: " + string.Join(" · ", words), said,
                         "Re-Lay", relay, "the same fit laid again with today's levels and numbers (LSACCRELAY) — one Ctrl+Z",
                         "Show", show)));
            }
        }

        /// <summary>The kerb cuts, judged: steeper than the Code Profile, something standing
        /// in the cut, or laid on a kerb's bend.</summary>
        static void CutRows(Kept k, List<Problem> rows, string path, Func<double, string> len)
        {
            // Profile resolved once per judging; every cut is measured against the same numbers.
            if (k.Cuts.Count == 0) return;
            string src;
            KerbCutCells prof = KerbCutCells.FromProfile(CarParkProfile.Resolve(out src));
            foreach (var rec in k.Cuts)
            {
                string name = string.IsNullOrEmpty(rec.Name) ? "a kerb cut" : rec.Name;
                // steeper than the current Code Profile: its ramp's slope is
                // the profile's first number (cut_ramp_slope), not a tolerance
                var over = new List<string>();
                // Kerb cut slopes are ratios too, smaller being steeper; flares and lowered ends
                // are judged only for the kind that has them.
                if (rec.Cells.RampSlope + 1e-6 < prof.RampSlope) over.Add("its ramp " + KerbCutCells.Slope(rec.Cells.RampSlope)
                    + " (the profile's " + KerbCutCells.Slope(prof.RampSlope) + ")");
                if (rec.Cells.Kind == KerbCutKind.TwoFlares && rec.Cells.FlareSlope + 1e-6 < prof.FlareSlope)
                    over.Add("its flares " + KerbCutCells.Slope(rec.Cells.FlareSlope) + " (the profile's " + KerbCutCells.Slope(prof.FlareSlope) + ")");
                if (rec.Cells.Kind == KerbCutKind.Lowered && rec.Cells.LoweredSlope + 1e-6 < prof.LoweredSlope)
                    over.Add("its lowered ends " + KerbCutCells.Slope(rec.Cells.LoweredSlope) + " (the profile's " + KerbCutCells.Slope(prof.LoweredSlope) + ")");
                if (over.Count > 0)
                {
                    string said = name + " is steeper than the Code Profile: " + string.Join(", ", over) + ".";
                    rows.Add(Row("kcsteep", rec.Id, Severity.Decide, said, name, "Steeper than the profile", path,
                        Line("Steeper than the profile: " + string.Join(", ", over), said,
                             "Re-Lay at the Profile's Slope", Producer + ":kcslope:" + rec.Id,
                             "laid again with the profile's slopes, the rest as it is — one Ctrl+Z",
                             "Show", Producer + ":kcshow:" + rec.Id)));
                }

                // a part under it
                KerbCutResult res = null;
                // The outline is worked out again from the record rather than read from the
                // drawing; if this fails, only the standing check is skipped.
                try { res = KerbCutEngine.Lay(rec.Site, rec.Cells); }
                catch (Exception ex) { Fault.Note("AccessHealth — " + name + "'s outline was not worked out", ex); }
                if (res != null)
                {
                    var onIt = new List<string>();
                    // Pieces with fewer than three points have no area and cannot hold anything.
                    var outlines = res.Pieces.Where(x => x.Pts != null && x.Pts.Count >= 3).Select(x => x.Pts).ToList();
                    foreach (var pl in k.Site.Plants)
                        if (outlines.Any(o => RouteGeom.Inside(pl.At, o)) && !onIt.Contains(pl.Name)) onIt.Add(pl.Name);
                    // A block counts when a corner lies inside an outline or an outline corner
                    // lies inside the block, so either one covering the other is caught.
                    foreach (var b in k.Site.Blocks)
                        if (b.Pts.Any(q => outlines.Any(o => RouteGeom.Inside(q, o))) || outlines.Any(o => o.Any(q => RouteGeom.Inside(q, b.Pts))))
                            if (!onIt.Contains(b.Name)) onIt.Add(b.Name);
                    if (onIt.Count > 0)
                    {
                        string said = "Something stands in " + name + ": " + string.Join(", ", onIt) + " — a kerb cut is kept clear.";
                        rows.Add(Row("kcstands", rec.Id, Severity.Decide, said, name, "Something stands in it", path,
                            Line("Something stands in it: " + string.Join(", ", onIt), said, "Show",
                                 Producer + ":kcshow:" + rec.Id, "the cut selected and in view")));
                    }
                }
                // laid on a bend: the mark stays put — the Streets study will move it to the
                // tangents; the Kerbs study has no such move, and that is said plainly
                if (rec.Site.Bent)
                {
                    string said = name + " is laid on a kerb's bend (radius " + len(Math.Abs(rec.Site.BendMm))
                        + "). The Kerbs study moves a cut to the tangents; that move is the Streets study's and is not built (the study is unsigned).";
                    rows.Add(Row("kcradius", rec.Id, Severity.Know, said, name, "On a radius", path,
                        Line("On a radius: " + len(Math.Abs(rec.Site.BendMm)), said, "Show",
                             Producer + ":kcshow:" + rec.Id, "the cut selected and in view")));
                }
            }
        }

        /// <summary>One access line: the words GOT rendered, the detail, the one row door.</summary>
        internal static ProblemLine Line(string text, string detail, string word, string door, string tip,
                                          string word2 = null, string door2 = null)
            => new ProblemLine { Text = Cap(text), Detail = detail ?? text, Word = word, Door = door, Tip = tip,
                                 Word2 = word2, Door2 = door2 };

        /// <summary>One access row's frame in the landscape mono.</summary>
        internal static Problem Row(string kind, string id, Severity sev, string text, string subject,
                                     string what, string path, ProblemLine line)
        {
            // Rank 43 follows the route failures; Know rows take the info icon, everything else
            // the warning icon.
            var r = new Problem
            {
                Producer = Producer, Family = Producer, Key = Producer + ":" + kind + ":" + id,
                Sev = sev, Rank = 43, Icon = sev == Severity.Know ? "ℹ" : "⚠",
                Text = text, Subject = subject, What = what,
                Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                // the fact's own door (the sizing-door rule, attributed-colour pass 3): the
                // door printed on the chip is the door the row carries — never the old empty one
                Go = line != null ? line.Word : null,
                Door = line != null ? line.Door : null,
                Lines = line == null ? null : new List<ProblemLine> { line }, AsOf = DateTime.Now
            };
            // The text is fixed when the row is built; the lambda captures the row itself.
            r.TextFor = (pp, n) => r.Text;
            return r;
        }

        // ---- the doors, write the doctrine words ---------------

        static string Cap(string s) => string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);
        static string Low(string s) => string.IsNullOrEmpty(s) ? "" : char.ToLowerInvariant(s[0]) + s.Substring(1);

        public static void Door(string door)
        {
            // At most three parts, so the argument may hold colons; anything not led by "access"
            // is ignored.
            var parts = (door ?? "").Split(new[] { ':' }, 3);
            if (parts.Length < 2 || parts[0] != Producer) return;
            string act = parts[1], arg = parts.Length > 2 ? parts[2] : "";
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                switch (act)
                {
                    case "show": ShowRoute(doc, arg); break;
                    case "routes":
                        // Two Ctrl+C characters cancel any running command first; the trailing
                        // space runs it; Mark records that a queued command was sent.
                        QueuedCommand.Mark(); doc.SendStringToExecute("\u0003\u0003_.LSROUTES ", true, false, true); break;
                    case "door":
                        QueuedCommand.Mark(); doc.SendStringToExecute("\u0003\u0003_.LSACCDOOR ", true, false, true); break;
                    case "move":                      // the bay's own type dialog
                        QueuedCommand.Mark(); doc.SendStringToExecute("\u0003\u0003_.LSCARPARKAPPLYTYPE ", true, false, true); break;
                    case "kerbcut":                   // the point in a fail row's reason names the cut that fixes it
                        KerbCutAt(doc, arg); break;
                    case "kcshow":                    // one kerb cut, where it lies
                        CutShow(doc, arg); break;
                    case "kcslope":                   // the PRODUCER-NAMED fix for "steeper than the profile":
                        CutAtProfileSlope(doc, arg); break;   // lay it again with the profile's slopes
                    // Every act not listed, including an unknown one, goes to RampDoor, where
                    // unknown acts are dropped silently.
                    default:
                        // an access record's own door: show the fit on the screen, or lay SAVED numbers
                        // again
                        RampDoor(doc, act, arg); break;
                }
            }
            catch (Exception ex) { Fault.Note("AccessHealth.Door " + door, ex); }
        }

        static void ShowRoute(Document doc, string key)
        {
            // Acts on the last kept read, so a route key from an older walk may no longer be
            // there.
            var kept = Last(doc);
            if (kept == null || kept.Walk == null) { Say(doc, "the routes are not walked yet — LSROUTES walks them."); return; }
            // An empty key shows every route.
            var rt = string.IsNullOrEmpty(key) ? kept.Walk.Routes
                     : kept.Walk.Routes.Where(r => r.Key == key).ToList();
            if (rt.Count == 0) { Say(doc, "that route is not in this drawing any more (Health walks again when the drawing changes)."); return; }
            RouteShow.Show(doc, rt, kept.MmPerU, true);
            Say(doc, rt.Count == 1 ? rt[0].Name + " shown — Esc clears it." : rt.Count + " routes shown — Esc clears them.");
        }

        /// <summary>The place a fail row names, ringed and in view, then LSKERBCUT to lay the
        /// cut there.</summary>
        static void KerbCutAt(Document doc, string at)
        {
            // Malformed coordinates skip the ring and zoom; LSKERBCUT is still started.
            var xy = (at ?? "").Split(',');
            double x, y;
            if (xy.Length == 2 && double.TryParse(xy[0], NumberStyles.Float, Inv, out x)
                && double.TryParse(xy[1], NumberStyles.Float, Inv, out y))
            {
                var kept = Last(doc);
                double mmPerU = kept != null ? kept.MmPerU : ThumbnailService.MmPerUnitOf(doc.Database);
                if (!(mmPerU > 0)) mmPerU = 1.0;
                var ring = new AccessRoute { Found = true };
                var pt = new LayPt(x, y);
                ring.Path.Add(pt);
                ring.Points.Add(new RoutePoint { Kind = "kerb", Sev = 0, At = pt, HasAt = true });
                RouteShow.Show(doc, new List<AccessRoute> { ring }, mmPerU, false);
                // Half the view is four route widths (1500 mm if there are no rules) in drawing
                // units; e.g. a 1500 mm width at 1 mm per unit gives 6000 each way.
                double half = (kept != null && kept.Rules != null ? kept.Rules.W : 1500.0) * 4.0 / mmPerU;
                // Points from the walk are in millimetres; they are divided into drawing units
                // here.
                var centre = new Point3d(x / mmPerU, y / mmPerU, 0);
                CarParkContextMenu.ZoomTo(doc.Editor,
                    new Extents3d(centre - new Vector3d(half, half, 0), centre + new Vector3d(half, half, 0)));
            }
            Say(doc, "LSKERBCUT: click the kerb at the ringed place, where the route crosses it.");
            QueuedCommand.Mark();
            doc.SendStringToExecute("\u0003\u0003_.LSKERBCUT ", true, false, true);
        }

        /// <summary>One kerb cut's pieces, picked: the ramp and flares it
        /// draws, which is what marks the kerb.</summary>
        static void CutShow(Document doc, string id)
        {
            var ids = new List<ObjectId>();
            Extents3d ext = new Extents3d();
            bool any = false;
            // Read under the same lock as the poll, as the poll may be reading at the same time.
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id2 in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead))
                {
                    if (id2.IsErased) continue;
                    var ent = tr.GetObject(id2, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                    if (ent == null || KerbCutPlacer.IdOf(ent) != id) continue;
                    ids.Add(id2);
                    if (SafeExtents.TryGet(ent, out var e)) { if (any) ext.AddExtents(e); else { ext = e; any = true; } }
                }
                tr.Commit();
            }
            if (ids.Count == 0) { Say(doc, "that kerb cut has no pieces in this drawing."); return; }
            Lights.Show(doc, ids, LightCase.HealthShow, LightLook.ShowChip("Kerb Cut", ids.Count));
        }

        /// <summary>The producer-named fix for "steeper than the profile":
        /// lay the cut again with the profile's slopes where the profile is HIGHER than the cut,
        /// the rest of its cells as they are.</summary>
        static void CutAtProfileSlope(Document doc, string id)
        {
            var kept = Last(doc);
            // Only cuts from the last kept read can be laid again; the door does nothing if Health
            // has not read this cut.
            KerbCutRecord rec = kept == null ? null : kept.Cuts.FirstOrDefault(c => c.Id == id);
            if (rec == null) { Say(doc, "that kerb cut is not in this drawing any more."); return; }
            string src; KerbCutCells prof = KerbCutCells.FromProfile(CarParkProfile.Resolve(out src));
            var cells = rec.Cells.Copy();
            // Max keeps the cut's own slope where it is already shallower than the profile (larger
            // ratio), so only steeper slopes change.
            cells.RampSlope = Math.Max(cells.RampSlope, prof.RampSlope);
            cells.FlareSlope = Math.Max(cells.FlareSlope, prof.FlareSlope);
            cells.LoweredSlope = Math.Max(cells.LoweredSlope, prof.LoweredSlope);
            // the record with the chosen cells, on the drawing's unit
            var again = KerbCutRecord.FromJson(rec.ToJson()); again.Cells = cells;
            double mm = kept.MmPerU;
            // The active document is read again inside the command, since it may be another one by
            // the time the command runs.
            ActCommands.Run("LSKERBCUT", () =>
            {
                var doc2 = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc2 == null) return;
                bool ok = KerbCutPlacer.Lay(doc2, again, mm);
                Say(doc2, ok ? again.Name + " laid again at the profile's slopes (one Ctrl+Z)." : again.Name + " was not laid again (see the command line).");
            });
        }

        internal static void Say(Document doc, string s)
        { try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Access › " + s); } catch { } }

        /// <summary>The level label nearest a point within reach; null when none is.</summary>
        static RouteSite.Level LabelNear(RouteSite s, LayPt at, double reach)
        {
            RouteSite.Level best = null; double bd = double.MaxValue;
            foreach (var lev in s.Levels)
            {
                // The nearest label within reach wins; on an equal distance the first one found is
                // kept.
                double d = (lev.At - at).Length;
                if (d <= reach && d < bd) { bd = d; best = lev; }
            }
            return best;
        }

        /// <summary>An access record's doors: its pieces shown, or SELECTED and handed to the
        /// re-lay or the LED command, or a new ramp.</summary>
        static void RampDoor(Document doc, string act, string id)
        {
            switch (act)
            {
                case "rshow": PiecesShow(doc, id, null, false); break;
                case "relay":
                    // The re-lay runs only when pieces were found and the mark holds; a missing
                    // record was already told by PiecesShow.
                    if (PiecesShow(doc, id, null, true) && QueuedCommand.Marked())   // the fault is already told
                        doc.SendStringToExecute("\u0003\u0003_.LSACCRELAY ", true, false, true);
                    break;
                case "led":                           // the door next to a groove fact: the Lighting command
                    if (PiecesShow(doc, id, "groove", true) && QueuedCommand.Marked())   // beneath WHERE it is
                        doc.SendStringToExecute("\u0003\u0003_.LSACCLED ", true, false, true);
                    break;
                case "ramp": QueuedCommand.Mark(); doc.SendStringToExecute("\u0003\u0003_.LSRAMP ", true, false, true); break;
            }
        }

        /// <summary>One access record's pieces in the drawing (all of them when role is null).
        /// Pick: the document's own selection; otherwise shown with the health light.</summary>
        static bool PiecesShow(Document doc, string id, string role, bool pick)
        {
            var ids = new List<ObjectId>();
            Extents3d ext = new Extents3d(); bool any = false;
            using (UndoGroup.ReadLock(doc))                    // read pass
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id2 in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead))
                {
                    if (id2.IsErased) continue;
                    if (!(tr.GetObject(id2, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity ent)) continue;
                    if (AccessDraw.IdOf(ent) != id) continue;
                    // Pieces with the "block" role are always included along with the role asked
                    // for.
                    if (role != null && AccessDraw.RoleOf(ent) != role && AccessDraw.RoleOf(ent) != "block") continue;
                    ids.Add(id2);
                    if (SafeExtents.TryGet(ent, out var e)) { if (any) ext.AddExtents(e); else { ext = e; any = true; } }
                }
                tr.Commit();
            }
            if (ids.Count == 0) { Say(doc, "that " + (role ?? "ramp or flight") + " has no pieces in this drawing."); return false; }
            // Picking puts the pieces into the implied selection for the command that follows;
            // otherwise they are only lit.
            if (pick) doc.Editor.SetImpliedSelection(ids.ToArray());
            else Lights.Show(doc, ids, LightCase.HealthShow, LightLook.ShowChip("Ramp or Steps", ids.Count));
            return true;
        }
    }
}
