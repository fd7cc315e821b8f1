using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.SiteUse;

namespace LandscapeSuite.Drawing.Kerbs
{
    /// <summary>
    /// The problems list's rows for drawn wall, fence and channel runs: panels past movement joints,
    /// retaining walls without weep holes, fence panels past post centres, channels without an outlet
    /// or below the load class of their ground (EN 1433); and the doors that act on each run.
    /// </summary>
    internal static class SiteCheckRows
    {
        /// <summary>Drawing units to mm, the card's own denomination.</summary>
        private static double MmPerU(Database db)
        {
            // One is used when the scale cannot be read or is not positive, so lengths are then
            // taken as mm already.
            double u = 1;
            try { u = ThumbnailService.MmPerUnitOf(db); } catch { u = 1; }
            return u > 0 ? u : 1;
        }

        /// <summary>The drawing's kerb runs a site card sizes, each with its line in mm, its type's values,
        /// the bill of its first piece and its job number.</summary>
        private static List<Run> Runs(Database db, Transaction tr)
        {
            var rs = new List<Run>();
            double mmPerU = MmPerU(db);
            foreach (var rec in RunRecords.ReadAll(db, tr).Where(r => r.Kind == "kerb"))
            {
                try
                {
                    var map = KerbRule.Parse(rec.Extra);
                    string sort = HardKind.RunSort(map.ItemId, map.PickedKey);
                    // A run whose sort has no site card is skipped: nothing here judges it.
                    if (SiteCards.CardOf(sort, "") == "") continue;               // not a thing this suite sizes
                    ObjectId edgeId = RunRecords.ByHandle(db, rec.EdgeHandle);
                    // An erased or missing edge, or one that is not a curve, leaves the run out
                    // instead of failing the whole list.
                    var edge = edgeId.IsNull || edgeId.IsErased ? null : tr.GetObject(edgeId, OpenMode.ForRead) as Curve;
                    if (edge is null) continue;
                    var line = KerbRun.LineOf(edge, mmPerU);
                    if (line is null) continue;
                    var r = new Run { Rec = rec, Rule = map, Sort = sort, Line = line, LenMm = line.Length, Edge = rec.EdgeHandle };
                    string claimed;
                    r.Vals = Db.VariantValsOf(map.ItemId, map.PickedKey, out claimed);
                    // The bill is read from the first piece only; a run with no pieces keeps an
                    // empty bill.
                    var first = rec.Pieces.Count > 0 ? RunRecords.ByHandle(db, rec.Pieces[0].Handle) : ObjectId.Null;
                    if (!first.IsNull && !first.IsErased) r.Bill = KerbRun.BillOf(tr.GetObject(first, OpenMode.ForRead));
                    // The type's job number: taken once, so every row and door reads its own run, not its neighbour's.
                    try { var bjd = Db.BlockJobFirst(map.ItemId); r.Code = bjd is null ? "" : VariantCode.Of(bjd, map.PickedKey) ?? ""; }
                    catch { r.Code = ""; }
                    rs.Add(r);
                }
                catch (Exception ex) { Fault.Note("SiteCheckRows — a run was not read", ex); }
            }
            return rs;
        }

        /// <summary>The job number when the run's card carries one, else its library name.</summary>
        private static string Named(Run r) => (r.Code.Length > 0 ? r.Code + " " : "") + r.Rule.ItemName;

        /// <summary>
        /// Sort names compare without case, so "wall" and "Wall" both match.
        /// </summary>
        private static bool Is(Run r, string sort) => string.Equals(r.Sort, sort, StringComparison.OrdinalIgnoreCase);

        internal static List<Problem> Rows(Database db, Transaction tr, string path)
        {
            var rows = new List<Problem>();
            var runs = Runs(db, tr);
            if (runs.Count == 0) return rows;

            var joints = new List<ProblemLine>();
            var weeps = new List<ProblemLine>();
            var relay = new List<ProblemLine>();
            var outlet = new List<ProblemLine>();
            var loadClass = new List<ProblemLine>();
            var engineer = new List<ProblemLine>();
            List<Ground> grounds = null;               // the drawn ground, taken once when a channel asks
            foreach (var r in runs)
            {
                try
                {
                    if (Is(r, "Wall"))
                    {
                        var f = LandscapeSuite.Core.SiteElements.SiteRead.Wall(r.Rule.PickedKey, r.Vals);
                        string why = SiteChecks.PanelPastJoints(f, r.LenMm);
                        if (why != null) joints.Add(Line(r, why, "Turn On Joints", "joints",
                            "the wall type's movement joints back to " + MadeUnits.Words(SiteChecks.AdvisedJoints(f)) + "; its runs drawn again (one Ctrl+Z)"));
                        why = SiteChecks.NoWeepHoles(f, r.LenMm);
                        if (why != null) weeps.Add(Line(r, why, "Turn Them On", "weeps",
                            "the wall type's weep holes on again; its runs drawn again (one Ctrl+Z)"));
                        why = SiteChecks.EngineerWords(f);
                        // The engineer row only shows the run; the suite never sizes a retaining
                        // wall, so there is nothing to fix.
                        if (why != null) engineer.Add(new ProblemLine { Text = Named(r), Detail = why, Word = "Show", Door = "kerb:show:" + r.Edge });
                    }
                    else if (Is(r, "Fence"))
                    {
                        var f = FenceCard.Of(r.Rule.PickedKey, r.Vals);
                        string why = SiteChecks.PanelPastCentres(f, SiteChecks.LongestPanelMm(r.Bill));
                        if (why != null) relay.Add(Line(r, why, "Re-Lay", "relay",
                            "the run laid again at its card's post centres (one Ctrl+Z)"));
                    }
                    else if (Is(r, "Channel"))
                    {
                        var f = ChannelCard.Of(r.Rule.PickedKey, r.Vals);
                        string why = SiteChecks.NoOutlet(f, SiteChecks.Outlets(r.Bill), r.LenMm);
                        if (why != null) outlet.Add(Line(r, why, "Place One…", "outlet",
                            "LSRUNPIECE: click where on the run, then Outlet (one Ctrl+Z)"));
                        // The ground is gathered only once, at the first channel, and only if the
                        // drawing has channels, since walking model space costs a full pass.
                        if (grounds is null) grounds = Grounds(db, tr);
                        // The load check receives every usage the channel stands in; needed is the
                        // class to offer on the row and in its door argument.
                        string drop = SiteChecks.LoadBelow(f.Load, GroundsOf(r, f.W, grounds), out string needed);
                        if (drop != null) loadClass.Add(Line(r, drop, "Change to " + needed, "load",
                            "the channel family's load class " + needed + "; its runs drawn again (one Ctrl+Z)", needed));
                    }
                }
                catch (Exception ex) { Fault.Note("SiteCheckRows — " + (r.Rec.Name ?? "a run") + " was not judged", ex); }
            }
            Add(rows, "joints", "a Panel Longer Than Its Joints", joints, path,
                "a wall run whose panels between movement joints are longer than its build is advised: it will crack where it moves. Turn On Joints puts its type's joints back.");
            Add(rows, "weeps", "Retaining Wall Without Weep Holes", weeps, path,
                "a wall that holds back soil with its weep holes off: the water behind it has no way out. Turn Them On puts them back on its type.");
            Add(rows, "panel", "a Fence Panel Longer Than Its Post Centres", relay, path,
                "a fence run drawn with panels longer than its card's post centres now. Re-Lay sets its posts out again.");
            Add(rows, "outlet", "a Channel Without an Outlet", outlet, path,
                "a channel run the water cannot leave: no outlet unit and no connection clicked on it. Place One… puts one where you click.");
            Add(rows, "load", "a Load Class Below Its Ground", loadClass, path,
                "a channel lying in ground whose usage asks a higher load class than its own (EN 1433). Change raises its family's class.");
            if (engineer.Count > 0)
            {
                var e = KerbHealth.Row("engineer", Severity.Know,
                    "Have an engineer size it: the suite draws and counts a retaining wall, never sizes it.",
                    "Retaining Walls, Sized by an Engineer", engineer.Count == 1 ? "1 retaining wall" : engineer.Count + " retaining walls", path);
                e.Icon = "ⓘ";
                e.Lines = engineer;
                rows.Add(e);
            }
            return rows;
        }

        private static ProblemLine Line(Run r, string detail, string act, string door, string tip, string arg = null)
            => new ProblemLine
            {
                Text = Named(r) + " · " + r.Rec.Name,
                Detail = detail,
                Word = act,
                Door = "kerb:" + door + ":" + r.Edge + (arg != null ? ":" + arg : ""),
                Tip = tip,
                Word2 = "Show",
                // Every row can look first: lit on the run, in view, nothing changed — so the act means its act.
                Door2 = "kerb:show:" + r.Edge,
                Tip2 = "the run lit and in view; nothing changes"
            };

        private static void Add(List<Problem> rows, string kind, string title, List<ProblemLine> lines, string path, string why)
        {
            // A check with no runs adds no row at all.
            if (lines.Count == 0) return;
            var row = KerbHealth.Row(kind, Severity.Decide,
                char.ToUpperInvariant(title[0]) + title.Substring(1) + " · " + lines.Count + " — " + why,
                title, lines.Count == 1 ? "1 run" : lines.Count + " runs", path);
            row.Lines = lines;
            rows.Add(row);
        }

        private sealed class Run
        {
            public RunRecord Rec;
            public KerbRule Rule;
            public KerbLine Line;
            public double LenMm;
            public IDictionary<string, string> Vals;
            public string Sort = "";
            public string Code = "";
            public string Edge = "";
            public List<SiteBillLine> Bill = new List<SiteBillLine>();
        }

        /// <summary>One closed loop carrying a ground hatch or a closed curve's usage stamp, as drawn:
        /// a channel's load class wants the class of the ground it is laid in (EN 1433).</summary>
        private sealed class Ground
        {
            public List<LayPt> Loop;
            public List<string> Usages = new List<string>();
        }

        /// <summary>Every drawn hatch or closed curve carrying a usage stamp the checks judge, as its largest
        /// loop in mm; each usage is read as its judged key.</summary>
        private static List<Ground> Grounds(Database db, Transaction tr)
        {
            var grounds = new List<Ground>();
            var judged = SiteChecks.ById();
            double mmPerU = MmPerU(db);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                if (id.IsErased) continue;
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (!(e is Hatch || e is Curve)) continue;
                List<string> us;
                // Only usages the checks know are kept, each mapped to its judged key; an entity
                // whose stamp cannot be read is skipped.
                try { us = UsageStamp.Read(e).Where(judged.ContainsKey).Select(u => judged[u].Key).ToList(); } catch { continue; }
                if (us is null || us.Count == 0) continue;
                // Its LARGEST loop — an island in a hatch is not where the channel stands.
                List<LayPt> loop = null;
                try
                {
                    if (e is Hatch h)
                    {
                        var loops = LayHatch.Loops(h, mmPerU, null);
                        if (loops != null && loops.Count > 0)
                            loop = loops.OrderByDescending(l => Math.Abs(LayMath.Area(l))).First().ToList();
                    }
                    else if (((Curve)e).Closed)
                    {
                        var pline = KerbRun.LineOf((Curve)e, mmPerU);           // the same loop KerbRun reads, in mm
                        if (pline != null) loop = pline.Pts.ToList();
                    }
                }
                catch { loop = null; }
                // Fewer than three points encloses nothing, so such a loop is left out rather than
                // tested against.
                if (loop != null && loop.Count >= 3) grounds.Add(new Ground { Loop = loop, Usages = us });
            }
            return grounds;
        }

        /// <summary>The usages of every drawn ground the run stands in. The run is walked at intervals of about
        /// a metre, each point taken with its offsets half the card's width to either side, and a ground counts
        /// when any of those points lies inside its loop.</summary>
        private static List<string> GroundsOf(Run r, double widthMm, List<Ground> grounds)
        {
            var us = new List<string>();
            if (grounds is null || grounds.Count == 0 || r.Line is null) return us;
            double total = r.Line.Length;
            // About one sample per metre, at least 2 and at most 400 intervals: a 3.5 m run gives
            // 4 intervals, so 5 stations; a 1 km run is capped at 400, about 2.5 m apart.
            int n = Math.Max(2, Math.Min(400, (int)Math.Ceiling(total / 1000.0)));
            // Half the card's width to either side, but never under 10 mm, so a run with no width
            // still probes beside its line.
            double off = Math.Max(10, widthMm / 2.0);
            var pts = new List<LayPt>();
            for (int i = 0; i <= n; i++)
            {
                double t = total * i / n;
                var p = r.Line.PointAt(t);
                // The direction is taken one mm ahead; at the run's end this reaches the same
                // point, so the last station adds no offsets and only its centre point is tested.
                var dir = r.Line.PointAt(Math.Min(total, t + 1)) - p;
                double len = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
                pts.Add(p);
                if (len > 1e-9)
                {
                    // The unit normal scaled to the offset: a 300 mm wide channel puts points 150
                    // mm to the left and right of each station.
                    var n1 = new LayPt(-dir.Y / len * off, dir.X / len * off);
                    pts.Add(p + n1);
                    pts.Add(p - n1);
                }
            }
            foreach (var g in grounds)
                if (pts.Any(p => LayMath.Inside(g.Loop, p))) us.AddRange(g.Usages);
            // One ground or two overlapping ones may carry the same usage; duplicates are dropped
            // before the load check compares classes.
            return us.Distinct().ToList();
        }

        // ----- the doors: each resolves its run again at ITS run, never its neighbour's -----

        private static RunRecord RecByEdge(Database db, Transaction tr, string edge)
            => RunRecords.ReadAll(db, tr).FirstOrDefault(r => r.Kind == "kerb"
                && string.Equals(r.EdgeHandle, edge, StringComparison.OrdinalIgnoreCase));

        private static RunRecord RecOf(string[] parts)
        {
            // A door string is kind:door:edge, so fewer than three parts names no run.
            if (parts == null || parts.Length < 3) return null;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;
            RunRecord rec = null;
            // The run is found again by its edge handle at click time, not held from when the list
            // was built, so a door acts on the current record of its own run.
            CommandBridge.RunInDocument((d, tr) => rec = RecByEdge(d.Database, tr, parts[2]));
            return rec;
        }

        /// <summary>Writes one sizing datum to the run's type (or every type of its family), then redraws
        /// the runs of that family.</summary>
        private static void SetAndRedraw(RunRecord rec, string field, string value, bool family, string title)
        {
            if (rec == null) return;
            var map = KerbRule.Parse(rec.Extra);
            var fam = KerbRun.FamilyOf(map.ItemId, map.PickedKey);
            var keys = new List<string> { map.PickedKey };
            try
            {
                // Load class is raised across the whole family, so every type in it ends with the
                // same class; joints and weeps touch only the picked type.
                if (family && fam != null)             // every type of the family
                    keys = fam.Members.Select(m => m.VariantKey).Where(k => k != null).Distinct().ToList();
                foreach (string k in keys)
                {
                    string vid = Db.VariantIdFor(map.ItemId, k) ?? "";
                    // A type with no stored id is passed over; a write that fails stops the loop,
                    // so a family can be left part-written with nothing redrawn.
                    if (vid.Length != 0 && !Db.SetVariantVal(vid, field, value))
                        throw new InvalidOperationException("no project is open — a type's numbers are the project's");
                }
            }
            catch (Exception ex)
            {
                Fault.Note("SiteCheckRows — " + title + " was not written", ex);
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null) HostedRuns.Say(doc.Editor, title + " was not written: " + ex.Message);
                return;
            }
            // Redraw happens only after every write succeeded, so the drawing never shows numbers
            // the project did not take.
            KerbRun.RedrawRunsOfFamily(map.ItemId, keys, title);
        }

        internal static void JointsDoor(string[] parts)
            => SetAndRedraw(RecOf(parts), "wall_joints", "", false, "Wall Card · Movement Joints");

        internal static void WeepsDoor(string[] parts)
            => SetAndRedraw(RecOf(parts), "wall_weeps", "", false, "Wall Card · Weep Holes");

        internal static void LoadDoor(string[] parts)
        {
            // The load door carries the target class as a fourth part; without it the empty string
            // fails the rank check.
            string to = parts.Length > 3 ? parts[3] : "";
            // A class the channel values do not rank is refused before anything is written, so a
            // damaged door string never reaches the type's data.
            if (ChannelVals.Rank(to) < 0) return;
            SetAndRedraw(RecOf(parts), "chan_load", to, true, "Channel Card · Load Class " + to);
        }

        internal static void RelayDoor(string[] parts)
        {
            var rec = RecOf(parts);
            if (rec == null) return;
            ActCommands.Run("LSRUNREDRAW", () =>
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                KerbRun.Relay(doc, rec, r => "its posts set out again at the card's post centres");
            });
        }

        /// <summary>The pick-and-make door: LSRUNPIECE places the outlet where the user clicks.</summary>
        internal static void OutletDoor(string[] parts)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            HostedRuns.Say(doc.Editor, "Place One… · click where on the channel run, then Outlet.");
            // Marked before sending, so the queued command can be told apart from one the user
            // typed.
            QueuedCommand.Mark();
            // Two cancels clear any command in progress before LSRUNPIECE starts; the trailing
            // space submits it.
            doc.SendStringToExecute("\x03\x03_.LSRUNPIECE ", true, false, true);
        }
    }
}
