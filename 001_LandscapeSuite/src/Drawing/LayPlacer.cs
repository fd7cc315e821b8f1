using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Data;
using LandscapeSuite.UI;
using LC = LandscapeSuite.Core.Lay.LayCount;
using LF = LandscapeSuite.Core.Lay.LayFrame;
using LP = LandscapeSuite.Core.Lay.LayPt;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Lays the hardscape the library placed. A laid area is drawn at the true
    /// size of its material, along a direction you choose, from a start you
    /// choose, with its pieces counted. Touching areas of the same variant are
    /// laid as one floor on one grid. Not laying a laid area puts the hatches
    /// back the way the library made them. Where the new size needs so many
    /// lines that AutoCAD would draw the area solid, nothing is laid.
    /// </summary>
    public static class LayPlacer
    {
        /// <summary>
        /// All numbers written to the record or to messages use the invariant culture, so they read
        /// back the same on any machine.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>A hatch the picker chose, resolved back to what made it.</summary>
        public sealed class Target
        {
            public ObjectId Id;
            /// <summary>A handle that stands for the area instead of the Id's own; null means the Id's handle.</summary>
            public string NewHandle;
            public string HandleText => NewHandle ?? Id.Handle.ToString();
            public string BlockId;
            public string VariantKey;
            public string Name;
            /// <summary>The variant's facts — its laying at true size, or why it has none.</summary>
            public LayFacts Facts;
            /// <summary>The area's outline and holes, millimetres. Null when it cannot be read whole.</summary>
            public List<IList<LP>> Loops;
            /// <summary>For a part split off a followed area: the area it came from.</summary>
            public Target SplitFrom;
            /// <summary>The arcs of the boundary, in the same order as Loops.</summary>
            public List<List<int[]>> Arcs;
            /// <summary>The pattern H1 carries — from the laying's record when the area is laid, else the hatch's own.</summary>
            public string H1Pattern;
            public double H1Scale = 1;
            public double H1Angle;
            public LP H1Origin;
            public double MmPerU = 1;
            public double[] Normal = { 0, 0, 1 };
            /// <summary>The variant's colours.</summary>
            public List<ItemColour> Colours = new List<ItemColour>();
            /// <summary>H2 as the drawing holds it; null when the area has no second hatch.</summary>
            public string H2Pattern;
            public double H2Scale = 1;
            public double H2Angle;
            public LP H2Origin;
            public bool Laid;
            public LayRecord Record;
            /// <summary>The variant's named Build-Ups — the ones the Laid On choice picks from.</summary>
            public List<BuildUp> BuildUps = new List<BuildUp>();
            /// <summary>The Laid On XData the area already carries — Id and name.</summary>
            public string LaidOnId = "";
            public string LaidOnName = "";
        }

        /// <summary>One coherent group of areas - the facts every area shares, so laying it true produces one floor.</summary>
        public sealed class Lay
        {
            public readonly List<Target> Areas = new List<Target>();
            public string FromFloor = "";
            public string Key => Areas.Count == 0 ? "" : KeyOf(Areas[0]);

            /// <summary>Areas of the floor that were not in the pick but were brought in with it.</summary>
            public readonly List<Target> Added = new List<Target>();

            /// <summary>Unlaid areas joined to a floor already laid.</summary>
            public readonly List<Target> Joined = new List<Target>();

            public bool Split;
            public string H1;
            /// <summary>The area's H2, as the allocation gives it.</summary>
            public string H2;

            public string Names()
            {
                var names = new List<string>();
                foreach (var t in Areas) names.Add(t.Name ?? "the area");
                return string.Join(" + ", names);
            }

            Target _floor;

            /// <summary>The floor as one field of areas — the grid started once and the count counted over the WHOLE floor, so a tile across an inner seam is counted once. A lay of one is its own area.</summary>
            public Target Floor => _floor ?? (_floor = LayPlacer.FloorTarget(this));
        }

        // Recorded before every AutoCAD call at the one drawing, so a crash
        // lands in the log beside where it happened.
        internal static Action<string> Crumb;
        /// <summary>
        /// Crumb is read once into a local, so a handler cleared between the test and the call is
        /// still safe to invoke.
        /// </summary>
        static void C(string s) { var crumb = Crumb; if (crumb != null) crumb(s); }

        static List<ObjectId> _next;
        static Database _nextDb;

        /// <summary>Read the second hatch of the area, so the window can picture it.</summary>
        internal static void FillH2(Transaction tr, Database db, Target t)
        {
            try
            {
                var h1 = tr.GetObject(t.Id, OpenMode.ForRead) as Hatch;
                var h2 = h1 == null ? null : Sibling(tr, db, h1, t.BlockId, 1);
                if (h2 == null) return;
                t.H2Pattern = h2.PatternName;
                t.H2Scale = h2.PatternScale;
                t.H2Angle = LayHatch.DrawnAngle(h2);
                t.H2Origin = new LP(h2.Origin.X, h2.Origin.Y);
            }
            catch (Exception e) { Fault.Note("LayPlacer.FillH2 — the picture shows the area's H2 as its tone alone", e); }
        }

        /// <summary>Lay the areas just picked on the given drawing.</summary>
        public static void OpenOn(Database db, IList<ObjectId> ids) => OpenOn(db, ids, LayDoor.Typed);

        /// <summary>The same Lay, from the door the caller names.</summary>
        public static void OpenOn(Database db, IList<ObjectId> ids, LayDoor door)
            => LandscapeSuite.Drawing.Laying.LayRun.OpenOn(db, ids, door);

        /// <summary>Open the Lay window on the given areas, as the typed command would.</summary>
        public static void WindowOn(Database db, IList<ObjectId> ids)
        {
            // Nothing is stored for an empty or missing pick, so the next LSLAY asks the user
            // instead.
            if (db == null || ids == null || ids.Count == 0) return;
            _next = new List<ObjectId>(ids);
            _nextDb = db;
            Typed();
        }

        static List<ObjectId> TakeNext(Database db)
        {
            var next = _next;
            var nextDb = _nextDb;
            _next = null; _nextDb = null;
            // The stored pick is taken once and cleared whatever happens. It is used only on the
            // drawing it was stored for, and only its ids that are still live in that drawing.
            if (next == null || !SameDrawing.Is(nextDb, db)) return null;
            var live = new List<ObjectId>();
            foreach (var id in next)
                if (!id.IsNull && !id.IsErased && id.Database == db) live.Add(id);
            // When nothing is usable this returns null, so the caller falls back to asking the
            // user to pick.
            return live.Count > 0 ? live : null;
        }

        public static void Typed()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            // DrawingLock may refuse the command before anything is read or written.
            if (DrawingLock.Refuse("LSLAY")) return;
            // Without a known unit, no millimetre size can be turned into drawing units, so
            // nothing goes further.
            if (ThumbnailService.UnitShortOf(db) == null)
            {
                Say(ed, "this drawing has no unit, and neither does the project — a tile cannot be laid at true size in an unknown unit. Set the project's unit in Project Info ▸ How It Is Drawn, or its own in Drawings ▸ this drawing ▸ Set Up Once ▸ Unit.");
                return;
            }
            var ids = TakeNext(db) ?? Pick(ed);
            // Both sources return a list, never null: TakeNext returns null only when it has
            // nothing, and Pick then returns an empty list.
            if (ids.Count == 0) return;

            var skipped = new List<string>();
            var mmPerU = ThumbnailService.MmPerUnitOf(db);
            List<Target> targets;
            List<Lay> lays;
            var added = new HashSet<ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                targets = Resolve(tr, db, ids, mmPerU, skipped);
                // A picked area of a laid floor brings the rest of its floor
                // with it.
                var trail = new List<ObjectId>();
                foreach (var t in targets)
                    if (t.Laid && t.Record != null && !string.IsNullOrEmpty(t.Record.Floor))
                    {
                        var area = tr.GetObject(t.Id, OpenMode.ForRead) as Hatch;
                        if (area == null) continue;
                        foreach (var h in LayHatch.FloorOf(area, t.Record, tr))
                        {
                            var seen = trail.Contains(h.ObjectId);
                            // An area already in the pick or already on the trail is not added
                            // twice.
                            foreach (var x in targets) if (x.Id == h.ObjectId) seen = true;
                            if (!seen) trail.Add(h.ObjectId);
                        }
                    }
                if (trail.Count > 0)
                    foreach (var t in Resolve(tr, db, trail, mmPerU, null))
                    {
                        targets.Add(t);
                        added.Add(t.Id);
                    }
                lays = Lays(targets, added);
                // Only each lay's first area gets its H2 read; the window pictures a lay by that
                // area.
                foreach (var lay in lays) FillH2(tr, db, lay.Areas[0]);
                tr.Commit();
            }
            // The skipped lines are said only here, when nothing at all resolved. Otherwise they
            // are held back and said after laying.
            if (targets.Count == 0)
            {
                foreach (var s in skipped) Say(ed, s);
                Say(ed, "no placed hardscape area in the selection — nothing to lay.");
                return;
            }
            // Each lay gets the allocation's H1 and H2 patterns, so the window
            // opens showing them.
            foreach (var lay in lays)
                try
                {
                    foreach (var h in LandscapeSuite.Data.Db.GetBlockHatches(lay.Areas[0].BlockId, lay.Areas[0].VariantKey))
                    {
                        if (h.Slot == 0) lay.H1 = h.Pattern;
                        else if (h.Slot == 1) lay.H2 = h.Pattern;
                    }
                }
                catch (Exception e) { Fault.Note("LayPlacer.Typed — the allocation could not be read for the window", e); }

            // The window opens with the frame and view of the first target's plane. Each lay is
            // measured again in its own plane when it is acted on.
            LayPlacer.UcsFrame(db, targets[0].Normal, out var startDeg, out var ucsSign);
            LayPlacer.ViewBasis(ed, targets[0].Normal, out var xRight, out var yUp);
            var window = new LayWindow(lays, targets.Count, startDeg,
                ThumbnailService.UnitShortOf(db), xRight, yUp, ucsSign);
            window.BorderOf = lay => BorderPlacer.Describe(db, lay.Areas.ConvertAll(a => a.Id));
            // The border run, started from inside this window, reopens it on
            // what came out, joined back into one lay.
            int bordered = 0;
            window.BorderRoundTrip = lay =>
            {
                var ids2 = lay.Areas.ConvertAll(a => a.Id);
                // When the border run does not complete, null goes back to the window and the lay
                // is left as it was.
                if (!BorderPlacer.RunOn(ed, db, ids2)) return null;
                bordered++;
                // The areas are read again after the border run, because it may have changed them.
                // They are rejoined into one lay that keeps the window's H1, H2 and Split.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var targets2 = Resolve(tr, db, ids2, mmPerU, null);
                    var lays2 = targets2.Count == 0 ? null : Lays(targets2, new HashSet<ObjectId>());
                    if (lays2 != null) foreach (var l in lays2) FillH2(tr, db, l.Areas[0]);
                    tr.Commit();
                    return Rejoin(lays2, lay);
                }
            };
            var result = Application.ShowModalWindow(window);
            if (result != true || window.Results == null)
            {
                // A border made from the window is already in the drawing, so closing without
                // laying says so.
                Say(ed, bordered > 0
                    ? "closed — nothing laid. The border you set from Its Border stays in the drawing; one Ctrl+Z takes it back."
                    : "closed — nothing laid.");
                return;
            }

            var laysOut = window.Lays;
            var choices = window.Results;
            int placed = 0;
            var tally = new Tally();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Lays and choices are paired by position; any lay without a matching choice is
                // not acted on.
                for (int li = 0; li < laysOut.Count && li < choices.Count; li++)
                {
                    var lay = laysOut[li];
                    placed += lay.Areas.Count;
                    var t0 = lay.Areas[0];
                    // A part split off a followed area is drawn only now, and only when its
                    // parent's choice still asks for a true-size follow with Split. Otherwise it
                    // is reported and left out.
                    if (t0.SplitFrom != null)
                    {
                        // The part is laid only if its parent's choice comes
                        // back followed and split; otherwise it is left out.
                        var pi = laysOut.FindIndex(x => x.Areas.Contains(t0.SplitFrom));
                        var lch = pi >= 0 && pi < choices.Count ? choices[pi] : null;
                        if (lch == null || !lch.TrueSize || lch.Dir != "follow" || lch.Follow == null || !lch.Follow.Split)
                        {
                            skipped.Add((t0.Name ?? "a part") + ": not laid — its area is no longer followed and split.");
                            continue;
                        }
                        // MakePart gives the part its own hatch and Id, so ActLay below writes to
                        // the part and not to its parent.
                        if (!MakePart(tr, db, t0, mmPerU))
                        {
                            skipped.Add((t0.Name ?? "a part") + ": could not be drawn — left out.");
                            continue;
                        }
                    }
                    // Each lay is measured in the frame of its own plane, which may differ from
                    // the one the window opened with.
                    LayPlacer.UcsFrame(db, lay.Areas[0].Normal,
                        out var deg, out var sign);
                    skipped.AddRange(ActLay(tr, db, lay, choices[li], mmPerU, deg, sign, tally));
                }
                tr.Commit();
            }
            foreach (var s in skipped) if (s != null) Say(ed, s);
            // The summary line is said only when more than one area was handled; a single area's
            // own line says enough.
            if (placed > 1) Say(ed, Summary(placed, laysOut.Count, tally));
            // When a fill changed, the presentation's own line goes out too.
            if (tally.Laid + tally.Back > 0)
            {
                var line = LandscapeSuite.Drawing.Presentation.PresEngine.FollowLine();
                if (line != null) Say(ed, line);
            }
        }

        /// <summary>One laying: laid at true size, reported however many they were.</summary>
        internal static string Summary(int nAreas, int nLays, Tally t)
        {
            // A null tally, or one where every area was laid, gives the short line. Otherwise each
            // outcome is listed, and "nothing changed" is said only when none were laid or put
            // back.
            if (t == null || t.Laid == nAreas)
                return nAreas + " areas" + (nLays > 1 ? " in " + nLays + " lays" : ", one floor")
                       + " · one Ctrl+Z takes it all back.";
            var parts = new List<string>();
            if (t.Laid > 0) parts.Add(t.Laid + " laid at true size");
            if (t.Back > 0) parts.Add(t.Back + " back to Hatch");
            if (t.Kept > 0) parts.Add(t.Kept + (t.Kept == 1 ? " stays" : " stay") + " as Hatch");
            if (t.Left > 0) parts.Add(t.Left + " could not be laid");
            return nAreas + " areas: " + string.Join(" · ", parts) + (t.Laid + t.Back > 0 ? " · one Ctrl+Z takes it all back." : " · nothing changed.");
        }

        /// <summary>The block and variant an area was placed from; areas of one key may lay as one floor.</summary>
        public static string KeyOf(Target t)
            => t.BlockId + "|" + t.VariantKey;

        /// <summary>
        /// The laying's units, in the order the picks first touched each one:
        /// laid areas of one floor make one lay; an unlaid area joins the lay
        /// of its variant it touches, and where it touches several, they are
        /// merged into one. An area that touches none is its own lay.
        /// </summary>
        public static List<Lay> Lays(List<Target> targets, ICollection<ObjectId> added)
        {
            var lays = new List<Lay>();
            var floors = new Dictionary<string, Lay>(StringComparer.Ordinal);
            foreach (var t in targets)
            {
                // Unlaid areas are placed in the second pass, beside what they touch.
                if (!t.Laid || t.Record == null) continue;
                var floor = t.Record.Floor ?? "";
                if (floor.Length > 0 && floors.TryGetValue(floor, out var known))
                {
                    known.Areas.Add(t);
                    if (added != null && added.Contains(t.Id)) known.Added.Add(t);
                    continue;
                }
                var lay = new Lay { FromFloor = floor };
                lay.Areas.Add(t);
                if (added != null && added.Contains(t.Id)) lay.Added.Add(t);
                if (floor.Length > 0) floors[floor] = lay;
                lays.Add(lay);
            }
            foreach (var t in targets)
            {
                if (t.Laid && t.Record != null) continue;
                var joining = new List<Lay>();
                foreach (var lay in lays)
                {
                    // An unlaid area joins only lays of its own block and variant. It never joins
                    // a split lay, and joins only a lay with an area whose loops touch its own.
                    if (lay.Split || lay.Key != KeyOf(t)) continue;
                    foreach (var have in lay.Areas)
                        if (LayFloor.Touches(have.Loops, t.Loops)) { joining.Add(lay); break; }
                }
                // An area touching nothing becomes a lay of its own, in the order it was met.
                if (joining.Count == 0) { var only = new Lay(); only.Areas.Add(t); lays.Add(only); continue; }
                var into = joining[0];
                into.Areas.Add(t);
                // An area joining a floor already laid is marked as joined.
                var wasLaid = false;
                foreach (var have in into.Areas) if (have.Laid) wasLaid = true;
                // When any area of the lay it joins was laid, the newcomer is recorded as Joined.
                if (wasLaid)
                    into.Joined.Add(t);
                // An area touching several lays merges them into the first one met. The others are
                // removed along with their Added and Joined lists, so the lays stay disjoint.
                for (int o = 1; o < joining.Count; o++)
                {
                    into.Areas.AddRange(joining[o].Areas);
                    into.Added.AddRange(joining[o].Added);
                    into.Joined.AddRange(joining[o].Joined);
                    lays.Remove(joining[o]);
                }
            }
            return lays;
        }

        /// <summary>
        /// The lays that came back from a rebuild, joined into one, carrying the
        /// choices of the lay they came from. Null when none came back.
        /// </summary>
        internal static Lay Rejoin(List<Lay> back, Lay was)
        {
            // The first lay is reused and the rest are folded into it. H1, H2 and Split come from
            // the lay the window held, not from the rebuilt ones.
            if (back == null || back.Count == 0) return null;
            var outLay = back[0];
            for (int o = 1; o < back.Count; o++)
            {
                outLay.Areas.AddRange(back[o].Areas);
                outLay.Added.AddRange(back[o].Added);
                outLay.Joined.AddRange(back[o].Joined);
            }
            if (was != null)
            {
                outLay.H1 = was.H1;
                outLay.H2 = was.H2;
                outLay.Split = was.Split;
            }
            return outLay;
        }

        /// <summary>The floor as one field of areas — its joined outline, laid only when every area is.</summary>
        public static Target FloorTarget(Lay lay)
        {
            var first = lay.Areas[0];
            // A lay of one area returns that same area object, so the floor and the area share
            // Loops and Laid.
            if (lay.Areas.Count == 1) return first;
            var sets = new List<IList<IList<LP>>>();
            bool all = true;
            foreach (var t in lay.Areas)
                if (t.Loops == null || t.Loops.Count == 0) all = false;
                else sets.Add(t.Loops);
            // The merged outline is tried first; when it cannot be made, the areas' loops are set
            // side by side.
            var joined = all ? LayFloor.Outline(sets) ?? LayFloor.Together(sets) : null;
            bool laid = true;
            // The floor counts as laid only when every one of its areas is.
            foreach (var t in lay.Areas) if (!t.Laid) laid = false;
            // Everything but the name, loops and laid state is taken from the first area, which
            // assumes the areas share one variant.
            return new Target
            {
                Id = first.Id, NewHandle = first.NewHandle, BlockId = first.BlockId, VariantKey = first.VariantKey,
                Name = lay.Names(), Facts = first.Facts, Loops = joined, Laid = laid,
                Record = first.Record,
                H1Pattern = first.H1Pattern, H1Scale = first.H1Scale, H1Angle = first.H1Angle, H1Origin = first.H1Origin,
                MmPerU = first.MmPerU, Normal = first.Normal, Colours = first.Colours,
                H2Pattern = first.H2Pattern, H2Scale = first.H2Scale, H2Angle = first.H2Angle, H2Origin = first.H2Origin
            };
        }

        /// <summary>Each of the floor's own areas as a boundary.</summary>
        public static List<IList<IList<LP>>> AreaLoops(Lay lay)
        {
            var sets = new List<IList<IList<LP>>>();
            // A missing boundary becomes an empty set, so the positions still line up with
            // lay.Areas when counts are read by index.
            foreach (var t in lay.Areas) sets.Add(t.Loops ?? new List<IList<LP>>());
            return sets;
        }

        static string NewFloorId()
            => Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// Lay one lay. A lay of one area, a plain hatch or a followed one is
        /// laid area by area; a floor of several areas is laid on one grid from
        /// the floor's own outline, and counted once over the whole floor.
        /// </summary>
        public static List<string> ActLay(Transaction tr, Database db, Lay lay, Choice c,
                                          double mmPerU, double ucsDeg, double ucsSign = 1,
                                          Tally tally = null)
        {
            var report = new List<string>();
            // A single area, a put-back to Hatch and a follow are all handled area by area, with
            // no shared floor id or grid.
            if (lay.Areas.Count == 1 || !c.TrueSize || c.Dir == "follow")
            {
                foreach (var t in lay.Areas)
                    report.Add(Act(tr, db, t, c, mmPerU, ucsDeg, ucsSign, null, null, false, tally));
                return report;
            }
            var who = lay.Names();
            var floor = lay.Floor;
            if (floor.Facts == null || floor.Facts.Spec == null)
            {
                Left(tally, lay.Areas.Count);
                report.Add(who + ": " + (floor.Facts != null ? floor.Facts.Refusal : "not readable") + " Left as they were.");
                return report;
            }
            if (floor.Loops == null || floor.Loops.Count == 0)
            {
                Left(tally, lay.Areas.Count);
                report.Add(who + ": a boundary could not be read whole. Left as they were.");
                return report;
            }

            var spec = Override(floor.Facts.Spec, c);
            if (spec == null)
            {
                Left(tally, lay.Areas.Count);
                report.Add(who + ": " + LaySource.MisfitSentence(floor.Facts.Spec) + " Left as they were.");
                return report;
            }
            var place = LayPlacer.PlaceFor(floor, spec, c, ucsDeg, ucsSign);
            // An existing floor keeps its id unless the lay was split, which always gets a new
            // one.
            var floorId = lay.FromFloor.Length > 0 && !lay.Split ? lay.FromFloor : NewFloorId();
            var handles = new List<string>();
            // The handles are the areas' own Id handles, not NewHandle.
            foreach (var t in lay.Areas) handles.Add(t.Id.Handle.ToString());
            // Every area is laid from the floor's one place.
            var atPlace = new Choice
            {
                TrueSize = true, Dir = c.Dir, DirValue = c.DirValue, Start = c.Start,
                Point = c.Point, Joint = c.Joint, Gap = c.Gap, Edge = c.Edge, Place = place,
                Mix = c.Mix, LaidOn = c.LaidOn, Follow = c.Follow
            };
            foreach (var t in lay.Areas)
            {
                var mates = new List<string>();
                // Each area's mates are every other area of the floor, without itself, joined with
                // commas.
                foreach (var handle in handles)
                    if (handle != t.Id.Handle.ToString()) mates.Add(handle);
                // Every area is laid from the one place worked out for the whole floor, so the
                // grid runs on across seams. Quiet mode drops the per-area lines in favour of the
                // one floor line below.
                var line = Act(tr, db, t, atPlace, mmPerU, ucsDeg, ucsSign, floorId, string.Join(",", mates), true, tally);
                if (line != null) report.Add(line);
            }
            var estimate = LC.EstimatePieces(spec, LC.AreaMm2(floor.Loops));
            // Past five million estimated pieces, or for patterns counted from their area, the
            // floor is reported with an estimate and not counted piece by piece.
            if (estimate > 5e6 || LC.CountsFromArea(spec))
            {
                report.Add(string.Format(Inv, "{0}: one floor of {1} areas laid at true size on one grid — {2} · ≈ {3:N0} pieces, from the area.",
                    who, lay.Areas.Count, LayPattern.PatName(spec), estimate));
                return report;
            }
            // In the counts, index 0 is the whole floor and index 1 + v is area v. This is why a
            // tile crossing a seam is counted once in the total.
            var counts = LC.CountFloor(AreaLoops(lay), spec, place);
            var each = new List<string>();
            for (int v = 0; v < lay.Areas.Count; v++)
                each.Add((lay.Areas[v].Name ?? "an area") + " " + counts[1 + v].Pieces.ToString("N0", Inv));
            report.Add(string.Format(Inv, "{0}: one floor of {1} areas laid at true size on one grid — {2} · {3:N0} pieces · {4:N0} full · {5:N0} cut · {6:N0} sliver{7} ({8}); a tile across a seam is counted once.",
                who, lay.Areas.Count, LayPattern.PatName(spec), counts[0].Pieces, counts[0].Full, counts[0].Cut, counts[0].Slivers,
                counts[0].Slivers == 1 ? "" : "s", string.Join(" · ", each)));
            return report;
        }

        /// <summary>Read what the hatch carries of its own and wrap it.</summary>
        static LandscapeSuite.Core.Lay.LayMixChoice KeptMix(Hatch h)
        {
            // A mix that cannot be read is taken as none, and the hatch is still laid.
            try { var f = LayHatch.Read(h); return f?.Mix?.Copy(); }
            catch { return null; }
        }

        static void Left(Tally t, int n)
        {
            if (t != null) t.Left += n;
        }

        /// <summary>Write the chosen Laid On build-up to the area, unless it already carries it.</summary>
        static void WriteLaidOn(Transaction tr, Database db, Hatch h, Target t, string name)
        {
            if (name == null || t == null) return;
            try
            {
                // The Laid On is written only when the chosen name resolves to a build-up with
                // that same name, ignoring case and surrounding spaces. Nothing is written when
                // the area already carries both that name and that Id.
                var pick = LaidOnRule.Pick(t.BuildUps, null, name);
                if (pick == null || !string.Equals(pick.Name ?? "", name.Trim(), StringComparison.OrdinalIgnoreCase)) return;
                if (LaidOnRule.ToWrite(pick.Name, t.LaidOnName) == null
                    && string.Equals(pick.Id ?? "", t.LaidOnId ?? "", StringComparison.Ordinal)) return;
                LaidOnStore.Write(tr, db, h, pick.Id, pick.Name);
                // The target is updated as well, so a later write in the same pass sees the new
                // values.
                t.LaidOnId = pick.Id ?? "";
                t.LaidOnName = pick.Name ?? "";
            }
            catch (Exception e) { Fault.Note("LayPlacer — the area's Laid On was not kept", e); }
        }

        /// <summary>The hatches already selected, or else the ones the user picks.</summary>
        internal static List<ObjectId> Pick(Editor ed, string prompt = "\nSelect the hardscape areas to lay: ")
        {
            var ids = new List<ObjectId>();
            // Only hatches can be picked at the prompt; the implied selection is not filtered
            // here.
            var filter = new SelectionFilter(new[] { new TypedValue(0, "HATCH") });
            // A selection made before the command is used first; the prompt runs only when there
            // is none.
            var res = ed.SelectImplied();
            if (res.Status != PromptStatus.OK || res.Value == null || res.Value.Count == 0)
                res = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = prompt }, filter);
            if (res.Status == PromptStatus.OK && res.Value != null)
                ids.AddRange(res.Value.GetObjectIds());
            return ids;
        }

        /// <summary>
        /// The picked hatches as areas: an H2 stands for its H1, each area once,
        /// with what it was placed from and how it is laid now. Hatches the
        /// library did not place are counted into the report.
        /// </summary>
        public static List<Target> Resolve(Transaction tr, Database db, IList<ObjectId> ids, double mmPerU, List<string> report = null)
        {
            var targets = new List<Target>();
            var seen = new HashSet<ObjectId>();
            int foreign = 0;
            foreach (var id in ids)
            {
                C("resolve get");
                var h = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                if (h == null) continue;
                C("resolve identity");
                if (!HatchPlacer.ReadHatchIdentity(h, out string blockId, out int slot)) { foreign++; continue; }
                // A slot-2 hatch is never an area of its own and is passed over.
                if (slot == 2) continue;
                C("resolve slot " + slot);
                // An H2 is swapped for its H1 before the de-duplication below. Picking both
                // hatches of one area therefore yields one target, and an H2 with no H1 yields
                // none.
                if (slot == 1)
                {
                    h = SiblingH1(tr, db, h, blockId);
                    if (h == null) continue;
                }
                C("resolve h1");
                // Only the first pick of an H1 is kept, so each area appears once in the targets.
                if (!seen.Add(h.ObjectId)) continue;
                var t = new Target
                {
                    Id = h.ObjectId, BlockId = blockId,
                    VariantKey = CountEngine.VariantKey(CountEngine.PlacementTags(h)) ?? ""
                };
                C("resolve record");
                t.Name = NameOf(h);
                t.Laid = LayHatch.IsLaid(h, out var rec);
                t.Record = rec;
                t.MmPerU = mmPerU;
                try
                {
                    var n = h.Normal;
                    t.Normal = new[] { n.X, n.Y, n.Z };
                }
                catch { }
                C("resolve look");
                try
                {
                    if (t.Laid && rec != null && !string.IsNullOrEmpty(rec.H1Pattern))
                    {
                        UcsFrame(db, t.Normal, out var deg, out _);
                        t.H1Pattern = rec.H1Pattern;
                        t.H1Scale = rec.H1Scale;
                        // The record keeps H1's angle apart from the drawing's frame. The frame's
                        // degrees are turned into radians and added back, so the window shows the
                        // angle as it is drawn.
                        t.H1Angle = rec.H1Angle + deg * Math.PI / 180.0;
                        t.H1Origin = new LP(rec.H1Ox, rec.H1Oy);
                        try
                        {
                            // For a laid area, the allocation's slot-0 pattern and a positive
                            // scale win over the record's. A failed read keeps the record's
                            // values.
                            foreach (var a in LandscapeSuite.Data.Db.GetBlockHatches(t.BlockId, t.VariantKey))
                                if (a.Slot == 0 && !string.IsNullOrEmpty(a.Pattern))
                                {
                                    t.H1Pattern = a.Pattern;
                                    if (a.Scale > 0) t.H1Scale = a.Scale;
                                    break;
                                }
                        }
                        catch { }
                    }
                    else
                    {
                        t.H1Pattern = h.PatternName;
                        t.H1Scale = h.PatternScale;
                        t.H1Angle = LayHatch.DrawnAngle(h);
                        t.H1Origin = new LP(h.Origin.X, h.Origin.Y);
                    }
                }
                catch { }
                C("resolve facts");
                t.Facts = LaySource.For(blockId, t.VariantKey);
                C("resolve buildups");
                t.BuildUps = BuildUpReads.Of(blockId, t.VariantKey);
                C("resolve laidon");
                var laidOn = LaidOnStore.Read(h);
                t.LaidOnId = laidOn.Key;
                t.LaidOnName = laidOn.Value;
                C("resolve colours");
                try
                {
                    t.Colours = VariantColours.Of(ItemColours.Of(LandscapeSuite.Data.Db.ItemProps(blockId)), VariantColours.SlotOf(t.VariantKey));
                }
                catch (Exception e) { Fault.Note("LayPlacer — the variant's colours were not read; the Lay window shows no mix", e); }
                C("resolve loops");
                var arcs = new List<List<int[]>>();
                t.Loops = LayHatch.Loops(h, mmPerU, arcs);
                t.Arcs = arcs;
                // A Loops count of -1 in the crumb means the boundary could not be read whole.
                C("resolve done " + (t.Loops == null ? -1 : t.Loops.Count));
                targets.Add(t);
            }
            if (foreign > 0 && report != null)
                report.Add(foreign + " hatch" + (foreign == 1 ? " is" : "es are") + " not a placed hardscape area, and "
                           + (foreign == 1 ? "was" : "were") + " left as " + (foreign == 1 ? "it was" : "they were") + ".");
            return targets;
        }

        /// <summary>The area's name, from the second text of its xdata.</summary>
        static string NameOf(Hatch h)
        {
            try
            {
                var rb = h.GetXDataForApplication("LS_PLANT");
                int i = 0;
                if (rb != null)
                    foreach (TypedValue tv in rb)
                        if (tv.TypeCode == 1000 && i++ == 1) return tv.Value as string;
            }
            catch { }
            return "the area";
        }

        static Hatch SiblingH1(Transaction tr, Database db, Hatch h2, string blockId)
            => Sibling(tr, db, h2, blockId, 0);

        /// <summary>The hatch of the given slot placed with this one: same block, same variant, same extents.</summary>
        internal static Hatch Sibling(Transaction tr, Database db, Hatch h2, string blockId, int slot)
        {
            try
            {
                var key = CountEngine.VariantKey(CountEngine.PlacementTags(h2)) ?? "";
                if (!SafeExtents.TryGet(h2, out Extents3d box)) return null;
                var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in space)
                {
                    // The DxfName test skips anything that is not a hatch without opening it, and
                    // the hatch passed in is never returned as its own sibling.
                    if (id.ObjectClass.DxfName != "HATCH" || id == h2.ObjectId) continue;
                    var other = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                    // A sibling must match on all of these: slot, block, variant key and extents.
                    // Two areas of one variant drawn at the same extents cannot be told apart, and
                    // the first one found is returned.
                    if (other == null || !HatchPlacer.ReadHatchIdentity(other, out string otherBlock, out int otherSlot)
                        || otherSlot != slot || otherBlock != blockId) continue;
                    if ((CountEngine.VariantKey(CountEngine.PlacementTags(other)) ?? "") != key
                        || !SafeExtents.TryGet(other, out Extents3d otherBox)) continue;
                    // The extents may differ by up to one ten-thousandth of the box's diagonal,
                    // with 1e-6 as a floor for tiny boxes. For example, a diagonal of 50,000 units
                    // allows 5 units at each corner.
                    var tol = Math.Max(1e-6, (box.MaxPoint - box.MinPoint).Length * 1e-4);
                    if ((otherBox.MinPoint - box.MinPoint).Length <= tol && (otherBox.MaxPoint - box.MaxPoint).Length <= tol)
                        return other;
                }
            }
            catch (Exception e) { Fault.Note("LayPlacer.SiblingH1 — an H2 was picked and its H1 was not found", e); }
            return null;
        }

        /// <summary>Screen right and up in the plane of the area, from the current view.</summary>
        public static void ViewBasis(Editor ed, double[] normal, out LP x, out LP y)
        {
            x = new LP(1, 0);
            y = new LP(0, 1);
            try
            {
                using (var view = ed.GetCurrentView())
                {
                    var dir = view.ViewDirection;
                    LF.ViewBasis(normal, new[] { dir.X, dir.Y, dir.Z }, view.ViewTwist, out x, out y);
                }
            }
            catch
            {
                x = new LP(1, 0);
                y = new LP(0, 1);
            }
        }

        /// <summary>The drawing's own direction in the plane of the area — the site frame's, else the current UCS's.</summary>
        public static void UcsFrame(Database db, double[] normal, out double deg, out double sign)
        {
            deg = 0;
            sign = 1;
            try
            {
                if (!SiteFrame.Axes(db, out Vector3d xAxis, out Vector3d zAxis, out var frame))
                {
                    xAxis = db.Ucsxdir;
                    zAxis = xAxis.CrossProduct(db.Ucsydir);
                }
                LF.UcsIn(normal, new[] { xAxis.X, xAxis.Y, xAxis.Z }, new[] { zAxis.X, zAxis.Y, zAxis.Z }, out deg, out sign);
            }
            catch
            {
                deg = 0;
                sign = 1;
            }
        }

        /// <summary>The name of the frame the laying is measured in; empty when none.</summary>
        public static string UcsNameFor(Database db)
        {
            try
            {
                // The site frame's name wins. The current UCS is named only when this drawing is
                // the active document; otherwise the result is empty.
                if (SiteFrame.Axes(db, out Vector3d _, out Vector3d _, out var frame) && frame != null)
                    return NamedUcsMath.CleanRecordName(frame.Name);
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null || doc.Database != db) return "";
                return NamedUcsMath.CleanRecordName(UcsKeep.NameNow(doc));
            }
            catch { return ""; }
        }

        public static double UcsAngleDeg(Editor ed)
        {
            try
            {
                var x = ed.CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis;
                return Math.Atan2(x.Y, x.X) * 180.0 / Math.PI;
            }
            catch { return 0; }
        }

        /// <summary>Where and at what angle the grid starts, from the choice.</summary>
        public static LayPlace PlaceFor(Target t, LaySpec spec, Choice c, double ucsDeg, double ucsSign = 1)
        {
            if (c.Place.HasValue) return c.Place.Value;
            var outer = Outer(t.Loops);
            // An edge outside the outer loop, including -1, falls back to the longest edge.
            int edge = c.Edge >= 0 && c.Edge < outer.Count ? c.Edge : LC.LongestEdge(outer);
            var p0 = outer[edge];
            var p1 = outer[(edge + 1) % outer.Count];
            double edgeDeg = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X) * 180.0 / Math.PI;
            double dir;
            switch (c.Dir)
            {
                case "90": dir = LF.FromUcs(ucsDeg, ucsSign, 90); break;
                case "45": dir = LF.FromUcs(ucsDeg, ucsSign, 45); break;
                case "edge": dir = edgeDeg; break;
                case "custom": dir = LF.FromUcs(ucsDeg, ucsSign, c.DirValue); break;
                case "hand": dir = c.DirValue; break;
                default: dir = ucsDeg; break;
            }
            // The bond's own angle is turned the other way when the frame is mirrored, so that it
            // reads the same way on screen.
            double angle = dir + (t.Facts != null ? (ucsSign < 0 ? -1 : 1) * t.Facts.BondAngle : 0);
            LP origin;
            switch (c.Start)
            {
                case "point":
                case "hand":
                    // "point" and "hand" start from the chosen point, or from the edge's first
                    // point when none was given.
                    origin = c.Point ?? p0;
                    break;
                case "centred":
                    origin = LC.CentredOrigin(outer, spec, angle);
                    break;
                default:
                    origin = p0;
                    break;
            }
            var place = new LayPlace(origin, angle);
            // Best Cuts searches for a better start only when the field is under the counting cap;
            // the search result is then used in place of the start chosen above.
            if (c.Start == "best" && !LC.OverCap(spec, t.Loops))
                place = LC.SolveLoops(t.Loops, spec, place, 6).Best;
            // KeepOn has the last say over every start worked out here. A Place handed in from
            // outside is returned above, before any of this.
            return LC.KeepOn(t.Loops, spec, place);
        }

        /// <summary>The loop of largest area.</summary>
        public static IList<LP> Outer(IList<IList<LP>> loops)
        {
            // Returns null for no loops; callers only reach this with at least one loop.
            IList<LP> outer = null;
            double best = -1;
            foreach (var l in loops)
            {
                // Loops may wind either way, so the area's absolute value is compared.
                var area = Math.Abs(LayMath.Area(l));
                if (area > best) { best = area; outer = l; }
            }
            return outer;
        }

        /// <summary>Lay one area, or put it back as a plain hatch, and say what became of it.</summary>
        public static string Act(Transaction tr, Database db, Target t, Choice c, double mmPerU, double ucsDeg,
                                 double ucsSign = 1, string floor = null, string mates = null, bool quiet = false,
                                 Tally tally = null)
        {
            var who = t.Name ?? "the area";
            // The Laid On is written first, so it is kept even when the area is refused below.
            var h = (Hatch)tr.GetObject(t.Id, OpenMode.ForWrite);
            WriteLaidOn(tr, db, h, t, c.LaidOn);
            if (!c.TrueSize)
            {
                // When Restore reports nothing to put back, the area is counted Kept and its fills
                // and H2 are left alone.
                if (!LayHatch.Restore(h))
                {
                    if (tally != null) tally.Kept++;
                    return who + " stays as Hatch.";
                }
                try { PrintFill.Erase(tr, db, h); }
                catch (Exception e) { Fault.Note("LayPlacer.Act — the area's Prints As fills were not erased", e); }
                if (tally != null) tally.Back++;
                var look = HatchPlacer.ApplyAllocationLook(tr, db, h, t.BlockId, t.VariantKey);
                // Back to plain Hatch needs H2 back too.
                var top = Sibling(tr, db, h, t.BlockId, 1) == null
                    ? HatchPlacer.RebuildTopHatch(tr, db, h, t.BlockId, t.VariantKey)
                    : null;
                return who + " is a Hatch again — " + (look ?? "H1 as it was (the variant has no Background Hatch to follow)")
                       + (top != null ? ", and its Overlay Hatch " + top : "") + ".";
            }
            if (t.Facts == null || t.Facts.Spec == null)
            {
                Left(tally, 1);
                return who + ": " + (t.Facts != null ? t.Facts.Refusal : "not readable") + " Left as it was.";
            }
            if (t.Loops == null || t.Loops.Count == 0)
            {
                Left(tally, 1);
                return who + ": its boundary could not be read whole. Left as it was.";
            }

            C("act spec");
            var spec = Override(t.Facts.Spec, c);
            if (spec == null)
            {
                Left(tally, 1);
                return who + ": " + LaySource.MisfitSentence(t.Facts.Spec) + " Left as it was.";
            }
            if (c.Dir == "follow")
                return ActFollow(tr, db, t, c, spec, h, who, mmPerU, ucsDeg, ucsSign, quiet, tally);

            var place = PlaceFor(t, spec, c, ucsDeg, ucsSign);
            C("act place " + place.O + " " + place.AngleDeg);
            // The line count is checked before anything is written, so a refused area is left
            // exactly as it was.
            var lines = Lines(t.Loops, spec);
            var max = HpMaxLines();
            double area = 0;
            foreach (var l in t.Loops) area += Math.Abs(LayMath.Area(l));
            C("act lines " + lines.ToString("0", Inv) + " limit " + max.ToString("0", Inv) + " area " + area.ToString("0", Inv));
            // Refuse at 80 % of HPMAXLINES, before AutoCAD reaches its own limit and fills the
            // area solid. With HPMAXLINES at 1,000,000, anything over 800,000 estimated lines is
            // left as a Hatch and counted as Left.
            if (lines > 0.8 * max)
            {
                Left(tally, 1);
                return string.Format(Inv,
                    "{0}: about {1:N0} lines, {2:0}% of AutoCAD's limit (HPMAXLINES {3:N0}) — AutoCAD would draw it as a solid. Left as a Hatch; lay it in parts, or with One Line.",
                    who, lines, 100.0 * lines / max, max);
            }
            var rec = new LayRecord
            {
                Spec = spec, Dir = c.Dir, DirValue = c.DirValue, Start = c.Start,
                StartEdge = c.Edge, UcsDeg = ucsDeg, UcsSign = ucsSign < 0 ? -1 : 1,
                UcsName = UcsNameFor(db), Floor = floor ?? "", Mates = mates ?? "",
                Mix = c.Mix != null ? c.Mix.Copy() : KeptMix(h)
            };
            // The start point is written with "R", so it reads back to the same doubles in
            // ChoiceOf.
            if (c.Point.HasValue) rec.StartRef = c.Point.Value.X.ToString("R", Inv) + "," + c.Point.Value.Y.ToString("R", Inv);
            var overlay = Sibling(tr, db, h, t.BlockId, 1);
            if (overlay != null)
            {
                // The Overlay Hatch is erased before laying. When that fails, the fault is noted
                // and laying goes on.
                try { overlay.UpgradeOpen(); overlay.Erase(); }
                catch (Exception e) { Fault.Note("LayPlacer.Act — the area's Overlay Hatch was not dropped", e); }
            }
            C("act apply");
            LayHatch.Apply(tr, db, h, rec, place, mmPerU, t.Normal);
            var prints = Prints(tr, db, h, rec, t, mmPerU);
            if (tally != null) tally.Laid++;
            // After laying, a quiet floor member returns null; the floor's own line reports it.
            if (quiet) return null;

            C("act count");
            var estimate = LC.EstimatePieces(spec, LC.AreaMm2(t.Loops));
            if (LC.CountsFromArea(spec))
                return string.Format(Inv,
                    "{0}: laid at true size — {1} · ≈ {2:N0} pieces, from the area (a drawn laying pattern's pieces are its repeats × its pieces per repeat).",
                    who, LayPattern.PatName(spec), estimate);
            // Past five million estimated tiles nothing is counted one by one. Best Cuts was
            // already skipped by PlaceFor's cap, and the line says so.
            if (estimate > 5e6)
                return string.Format(Inv,
                    "{0}: laid at true size — {1} · ≈ {2:N0} pieces, from the area (past five million tiles are not counted one by one){3}{4}.",
                    who, LayPattern.PatName(spec), estimate,
                    c.Start == "best" && !c.Place.HasValue ? " · Best Cuts is not run on a field this big: laid from its edge" : "",
                    prints);
            var count = LC.CountLoops(t.Loops, spec, place, false, null);
            return string.Format(Inv,
                "{0}: laid at true size — {1} · {2:N0} pieces · {3:N0} full · {4:N0} cut · {5:N0} sliver{6}{7}.",
                who, LayPattern.PatName(spec), count.Pieces, count.Full, count.Cut, count.Slivers,
                count.Slivers == 1 ? "" : "s", prints);
        }

        /// <summary>
        /// Redraw the area's colour fills for the new laying and write the
        /// laying's record; what could not be printed is said, not thrown.
        /// </summary>
        static string Prints(Transaction tr, Database db, Hatch h, LayRecord rec, Target t, double mmPerU)
        {
            // Fills are redrawn before the record is written. If either throws, the laying itself
            // stays and the failure goes into the line.
            try { C("act prints"); var summary = PrintFill.Redraw(tr, db, h, rec, t.BlockId, t.VariantKey, mmPerU); LayHatch.Write(tr, db, h, rec); return summary; }
            catch (Exception e) { Fault.Note("LayPlacer — the area's colours were not printed as greys or patterns", e); return " · its colours were not printed as greys or patterns (" + e.Message + ")"; }
        }

        /// <summary>Duplicate the area the part was split from and give the duplicate the part's outline.</summary>
        static bool MakePart(Transaction tr, Database db, Target t, double mmPerU)
        {
            try
            {
                var from = tr.GetObject(t.SplitFrom.Id, OpenMode.ForRead) as Hatch;
                if (from == null || t.Loops == null || t.Loops.Count == 0) return false;
                // The part starts as a clone of its parent, so it keeps its layer and look, and is
                // then given only the part's outline.
                var part = (Hatch)from.Clone();
                var owner = (BlockTableRecord)tr.GetObject(from.OwnerId, OpenMode.ForWrite);
                owner.AppendEntity(part);
                tr.AddNewlyCreatedDBObject(part, true);
                LayHatch.SetLoops(part, t.Loops, mmPerU);
                // Id is replaced with the new hatch's, so everything after this acts on the part.
                t.Id = part.ObjectId;
                return true;
            }
            catch (Exception e)
            {
                Fault.Note("LayPlacer.MakePart — a part split off a followed area was not drawn", e);
                return false;
            }
        }

        /// <summary>Lay a followed area split from its parts, then each part along its longest edge.</summary>
        internal static List<string> ActFollowWithLegs(Transaction tr, Database db, Target t, Choice c,
                                                        double mmPerU, double ucsDeg, double ucsSign, Tally tally)
        {
            var report = new List<string>();
            // The split is read ahead; with nothing to split off, the area is
            // laid as chosen.
            LandscapeSuite.Core.Follow.FollowLay speak = null;
            try
            {
                // The split is worked out ahead only for a true-size follow with a usable spec and
                // boundary. Any failure falls back to laying the area as chosen.
                var spec = t.Facts != null && t.Facts.Spec != null ? Override(t.Facts.Spec, c) : null;
                if (spec != null && c.TrueSize && c.Dir == "follow" && t.Loops != null && t.Loops.Count > 0)
                    speak = LandscapeSuite.Core.Follow.FollowWork.Lay(
                        WithAngle(c.Follow ?? new LandscapeSuite.Core.Follow.FollowChoice(), ucsDeg)
                            .Input(t.Loops, LandscapeSuite.Core.Follow.FollowCount.UnitOf(spec), t.Arcs));
            }
            catch (Exception e) { Fault.Note("LayPlacer.ActFollowWithLegs — the follow was not read ahead", e); }
            if (speak == null || speak.Main == null || speak.Parts.Count == 0)
            {
                report.Add(Act(tr, db, t, c, mmPerU, ucsDeg, ucsSign, null, null, false, tally));
                return report;
            }

            var choice = (c.Follow ?? new LandscapeSuite.Core.Follow.FollowChoice()).Copy();
            // Split is forced on, so the parent hatch is cut to the main part before being laid.
            choice.Split = true;
            var full = new Choice
            {
                TrueSize = c.TrueSize, Dir = c.Dir, DirValue = c.DirValue, Start = c.Start,
                Point = c.Point, Joint = c.Joint, Gap = c.Gap, Edge = c.Edge, Place = c.Place,
                Mix = c.Mix, LaidOn = c.LaidOn,
                Follow = choice
            };
            report.Add(Act(tr, db, t, full, mmPerU, ucsDeg, ucsSign, null, null, false, tally));

            for (int i = 0; i < speak.Parts.Count; i++)
            {
                var loop = speak.Parts[i];
                var pt = new Target
                {
                    BlockId = t.BlockId, VariantKey = t.VariantKey, Name = (t.Name ?? "the area") + " · Part " + (i + 1),
                    Facts = t.Facts, Loops = new List<IList<LP>> { loop },
                    H1Pattern = t.H1Pattern, H1Scale = t.H1Scale, H1Angle = t.H1Angle, H1Origin = t.H1Origin,
                    MmPerU = t.MmPerU, Normal = t.Normal, Colours = t.Colours, SplitFrom = t
                };
                if (!MakePart(tr, db, pt, mmPerU)) { report.Add(pt.Name + ": could not be drawn — left out."); continue; }
                var part = new Choice
                {
                    TrueSize = true, Dir = "edge", Start = "best",
                    Edge = LandscapeSuite.Core.Follow.FollowEngine.LongestEdge(loop), Joint = c.Joint, Gap = c.Gap, Mix = c.Mix, LaidOn = c.LaidOn
                };
                report.Add(Act(tr, db, pt, part, mmPerU, ucsDeg, ucsSign, null, null, false, tally));
            }
            return report;
        }

        /// <summary>A follow with no angle of its own meets the drawing's.</summary>
        static LandscapeSuite.Core.Follow.FollowChoice WithAngle(LandscapeSuite.Core.Follow.FollowChoice fc, double ucsDeg)
        {
            // A NaN angle means the follow has no angle of its own. Only then is a copy given the
            // drawing's angle, and the caller's object is never changed.
            if (fc == null || string.IsNullOrEmpty(fc.Pattern) || !double.IsNaN(fc.Angle)) return fc;
            var copy = fc.Copy();
            copy.Angle = ucsDeg;
            return copy;
        }

        static string ActFollow(Transaction tr, Database db, Target t, Choice c, LaySpec spec,
                                        Hatch h, string who, double mmPerU, double ucsDeg, double ucsSign,
                                        bool quiet, Tally tally)
        {
            C("act follow");
            var unit = LandscapeSuite.Core.Follow.FollowCount.UnitOf(spec);
            var choice = c.Follow ?? new LandscapeSuite.Core.Follow.FollowChoice();
            // A pattern with no angle of its own takes the drawing's; the
            // caller's choice stays as it was.
            if (!string.IsNullOrEmpty(choice.Pattern) && double.IsNaN(choice.Angle)) { choice = choice.Copy(); choice.Angle = ucsDeg; }
            var lay = LandscapeSuite.Core.Follow.FollowWork.Lay(choice.Input(t.Loops, unit, t.Arcs));
            // When nothing is followed, the area is left untouched and the follow's notes say why.
            if (lay.Pieces.Count == 0) { Left(tally, 1); return who + ": nothing is followed — " + string.Join("; ", lay.Notes.ToArray()) + ". Left as it was."; }
            var rings = t.Loops;
            // Split: the hatch keeps only the main part's outline.
            if (choice.Split && lay.Main != null && lay.Parts.Count > 0)
            {
                rings = new List<IList<LP>> { lay.Main };
            }
            var families = LandscapeSuite.Core.Follow.FollowJoints.Families(lay, rings, unit.Gap);
            var hpmax = HpMaxLines();
            // Every joint family counts against HPMAXLINES, with the same 80 % limit as straight
            // laying.
            if (families.Count > 0.8 * hpmax)
            {
                Left(tally, 1);
                return string.Format(Inv,
                    "{0}: {1:N0} joints, {2:0}% of AutoCAD's limit (HPMAXLINES {3:N0}) — AutoCAD would draw it as a solid. Left as it was; lay it in parts.",
                    who, families.Count, 100.0 * families.Count / hpmax, hpmax);
            }
            if (!ReferenceEquals(rings, t.Loops)) LayHatch.SetLoops(h, rings, mmPerU);
            var patName = BandPattern.Name(families);
            // The band pattern is made and cached under its name before ApplyFollow uses that
            // name.
            PatternCache.Band(patName, BandPattern.Text(patName, families));
            var rec = new LayRecord
            {
                Spec = spec, Dir = "follow", DirValue = 0, Start = "edge", StartEdge = -1,
                UcsDeg = ucsDeg, UcsSign = ucsSign < 0 ? -1 : 1, Floor = "", Mates = "", Mix = c.Mix != null ? c.Mix.Copy() : KeptMix(h),
                Follow = choice.Copy(), FollowPat = patName
            };

            var top = Sibling(tr, db, h, t.BlockId, 1);
            if (top != null) { try { top.UpgradeOpen(); top.Erase(); } catch (Exception e) { Fault.Note("LayPlacer.ActFollow — the area's Overlay Hatch was not dropped", e); } }

            C("act follow apply");
            LayHatch.ApplyFollow(tr, db, h, rec, rec.FollowPat, mmPerU, t.Normal);
            var prints = Prints(tr, db, h, rec, t, mmPerU);
            if (tally != null) tally.Laid++;
            if (quiet) return null;
            // Drawing units per millimetre give the unit word: 1000 → m, 10 → cm, 25.4 → in, 304.8
            // → ft, and anything else shows as mm.
            var unitWord = Math.Abs(mmPerU - 1000) < 1e-6 ? "m" : Math.Abs(mmPerU - 10) < 1e-6 ? "cm"
                : Math.Abs(mmPerU - 25.4) < 1e-6 ? "in" : Math.Abs(mmPerU - 304.8) < 1e-6 ? "ft" : "mm";
            var cuts = LandscapeSuite.Core.Follow.FollowCount.CutList(lay, unit);
            // At most three cutting-list entries are shown, and entries starting "Full" are left
            // out.
            var bits = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(cuts, kv => !kv.Key.StartsWith("Full", StringComparison.Ordinal)), 3),
                kv => kv.Key + " × " + kv.Value));
            return who + ": laid following its edges — " + LandscapeSuite.Core.Follow.FollowCount.RunPhrase(lay, unitWord)
                    + " · " + LandscapeSuite.Core.Follow.FollowCount.Words(lay) + (bits.Length > 0 ? " · cutting list: " + string.Join("; ", bits) : "") + prints + ".";
        }

        /// <summary>Apply the choices to the variant's picture — the user's joint and gap replace the pattern's.</summary>
        public static LaySpec Override(LaySpec s, Choice c)
        {
            // A random-length picture takes the window's seed when it changed.
            if (s.Bond == LayBond.RandomLength && c.Seed.HasValue && c.Seed.Value != s.Seed)
            {
                s = s.WithJoint(s.Joint, s.Gap);
                s.Seed = c.Seed.Value;
            }
            if (c.Joint == null && !c.Gap.HasValue)
            {
                // With no joint or gap chosen, the variant's spec is used as it stands, but only
                // if its module fits.
                if (!LayPattern.Module(s).Fits) return null;
                return s;
            }
            var joint = c.Joint ?? (s.Joint == LayJoint.TwoLines ? "two" : "one");
            // A pattern whose pieces are counted from its area always gets one line, whatever
            // joint was asked for.
            if (LC.CountsFromArea(s)) joint = "one"; // a drawn pattern is laid with one line
            // With two lines and no gap above zero, 3 is taken as the gap. For example, Joint
            // "two" with Gap null and a spec gap of 0 lays with a gap of 3.
            var home = s.IsSet
                ? s.WithJoint(joint == "two" ? LayJoint.TwoLines : LayJoint.OneLine,
                              joint == "two" && !((c.Gap ?? s.Gap) > 0) ? 3 : (c.Gap ?? s.Gap))
                // No picture: the spec is made from the bond's stock pattern.
                : LaySource.SpecFromBondCode(LayPattern.BondCode(s.Bond), s.L, s.W,
                      joint, c.Gap ?? s.Gap);
            var spec = home;
            // Drawn is carried onto the rebuilt spec, so the spec still knows whether its pattern
            // is drawn.
            if (spec != null) spec.Drawn = s.Drawn;
            // A spec whose module does not fit is refused as null; every caller turns null into a
            // "Left as it was" line.
            if (spec == null || !LayPattern.Module(spec).Fits) return null;
            return spec;
        }

        /// <summary>Tile lines needed to lay the area over its outer boundary.</summary>
        public static double Lines(IList<IList<LP>> loops, LaySpec spec)
        {
            double area = 0; var all = new List<LP>();
            foreach (var l in loops) { all.AddRange(l); area += Math.Abs(LayMath.Area(l)); }
            LayMath.Bounds(all, out double x0, out double y0, out double x1, out double y1);
            return LayPattern.EstimateLines(LayPattern.Families(spec), area, x1 - x0, y1 - y0);
        }

        public static double LineShare(IList<IList<LP>> loops, LaySpec spec)
        {
            var max = HpMaxLines();
            // A limit of zero or less gives a share of 0.
            return max <= 0 ? 0 : Lines(loops, spec) / max;
        }

        /// <summary>The direction, start and joint the first laying used, as the window opens with them.</summary>
        public static Choice ChoiceOf(LayRecord rec)
        {
            var c = new Choice
            {
                TrueSize = true, Dir = rec.Dir ?? "0", DirValue = rec.DirValue,
                Start = rec.Start ?? "edge",
                Joint = rec.Spec != null && rec.Spec.Joint == LayJoint.TwoLines ? "two" : "one",
                Gap = rec.Spec != null ? (double?)rec.Spec.Gap : null, Edge = rec.StartEdge
            };
            if (rec.Spec != null && rec.Spec.Bond == LayBond.RandomLength) c.Seed = rec.Spec.Seed;
            if (rec.Dir == "follow") c.Follow = rec.Follow != null ? rec.Follow.Copy() : new LandscapeSuite.Core.Follow.FollowChoice();
            var ref2 = (rec.StartRef ?? "").Split(',');
            // The start point is restored only when both halves parse as invariant numbers.
            if (ref2.Length == 2 && double.TryParse(ref2[0], NumberStyles.Float, Inv, out var rx)
                && double.TryParse(ref2[1], NumberStyles.Float, Inv, out var ry)) c.Point = new LP(rx, ry);
            return c;
        }

        /// <summary>Lay it again the way it was laid, from what the drawing now is — called when the scale's one pass moves a hatch.</summary>
        public static bool ReLay(Transaction tr, Database db, Hatch h, out string line)
        {
            line = null;
            var res = LayPlacer.Resolve(tr, db, new List<ObjectId> { h.ObjectId },
                ThumbnailService.MmPerUnitOf(db), null);
            if (res.Count == 0) { line = "not a placed hardscape area"; return false; }
            var t = res[0];
            // An area that is no longer laid is not an error, so true is returned with a line
            // saying so.
            if (!t.Laid || t.Record == null) { line = (t.Name ?? "the area") + " is not laid any more — nothing to re-lay."; return true; }
            // An area of a floor laid together is laid together again, from
            // the floor's own outline.
            if (!string.IsNullOrEmpty(t.Record.Floor) && LayHatch.MatesOf(t.Record).Count > 0)
            {
                var members = LayHatch.FloorOf(h, t.Record, tr);
                if (members.Count > 1)
                {
                    var ids2 = new List<ObjectId>();
                    foreach (var m in members) ids2.Add(m.ObjectId);
                    var lay = new Lay { FromFloor = t.Record.Floor };
                    lay.Areas.AddRange(Resolve(tr, db, ids2, ThumbnailService.MmPerUnitOf(db), null));
                    var c2 = ChoiceOf(t.Record);
                    var floor = lay.Floor;
                    var spec = floor.Facts != null && floor.Facts.Spec != null
                        ? Override(floor.Facts.Spec, c2) : null;
                    bool enough = floor.Loops != null && floor.Loops.Count > 0;
                    bool over = false;
                    if (spec != null)
                        foreach (var m in lay.Areas)
                            if (m.Loops != null && LineShare(m.Loops, spec) > 0.8) over = true;
                    if (spec == null || !enough || over)
                    {
                        var why = spec == null
                            ? (floor.Facts != null && floor.Facts.Refusal != null ? floor.Facts.Refusal : "the variant no longer lays at true size")
                            : !enough ? "a boundary could not be read whole"
                            : "laid again an area would pass 80 % of AutoCAD's line limit";
                        // When the floor cannot be laid again, it is put back to Hatch and the
                        // reason is added, not left at a size that no longer fits.
                        line = string.Join(" ", ActLay(tr, db, lay,
                            new Choice { TrueSize = false }, ThumbnailService.MmPerUnitOf(db), 0, 1)) + " (" + why + ")";
                        return true;
                    }
                    line = string.Join(" ", ActLay(tr, db, lay,
                        c2, ThumbnailService.MmPerUnitOf(db),
                        double.IsNaN(t.Record.UcsDeg) ? 0 : t.Record.UcsDeg, t.Record.UcsSign));
                    return true;
                }
            }
            var choice = ChoiceOf(t.Record);
            var spec2 = t.Facts != null && t.Facts.Spec != null ? Override(t.Facts.Spec, choice) : null;
            bool ok = t.Loops != null && t.Loops.Count > 0;
            if (spec2 == null || !ok || LineShare(t.Loops, spec2) > 0.8)
            {
                var why = spec2 == null
                    ? (t.Facts != null && t.Facts.Refusal != null ? t.Facts.Refusal : "the variant no longer lays at true size")
                    : !ok ? "its boundary could not be read whole"
                    : "laid again it would pass 80 % of AutoCAD's line limit";
                line = Act(tr, db, t, new Choice { TrueSize = false }, ThumbnailService.MmPerUnitOf(db), 0, 1) + " (" + why + ")";
                return true;
            }
            line = Act(tr, db, t, choice, ThumbnailService.MmPerUnitOf(db),
                       double.IsNaN(t.Record.UcsDeg) ? 0 : t.Record.UcsDeg, t.Record.UcsSign);
            return true;
        }

        /// <summary>AutoCAD's limit on hatch lines, HPMAXLINES.</summary>
        public static double HpMaxLines()
        {
            // When HPMAXLINES cannot be read, 1,000,000 is taken as the limit, so the 80 % checks
            // still have a number to test against.
            try { return Convert.ToDouble(Application.GetSystemVariable("HPMAXLINES"), Inv); }
            catch { return 1e6; }
        }

        static void Say(Editor ed, string s)
        {
            // A failed message is dropped, so a report never stops a laying.
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " LSLAY › " + s); }
            catch { }
        }

        public sealed class Choice
        {
            public bool TrueSize = true;
            public string Dir = "0";            // "0" along the drawing, "90", "45", "edge", "custom", "hand", "follow"
            public double DirValue;             // degrees when Dir is "custom" or "hand"
            public LP? Point;                   // the start when Start is "point" or "hand"
            public string Start = "edge";       // "edge", "centred", "best", "point" or "hand"
            /// <summary>
            /// The edge index counts into the outer loop, the one of largest area.
            /// </summary>
            public int Edge = -1;               // the outer loop's edge to lay from; -1 takes the longest
            public string Joint;                // null keeps the variant's own
            public double? Gap;                 // null keeps the variant's own
            /// <summary>
            /// When Place is set, PlaceFor returns it unchanged, ignoring direction and start.
            /// </summary>
            public LayPlace? Place;             // a place already worked out, laid as it stands
            /// <summary>The window's own mix pick, written with the laying's record. Null keeps the mix the hatch carries.</summary>
            public LandscapeSuite.Core.Lay.LayMixChoice Mix;
            /// <summary>The Laid On choice the window kept, written as the area's Laid On XData.</summary>
            public string LaidOn;
            public int? Seed;                   // the random-length picture's, when the window changed it
            public LandscapeSuite.Core.Follow.FollowChoice Follow;
        }

        /// <summary>What became of the areas of one pass.</summary>
        public sealed class Tally { public int Laid, Back, Kept, Left; }
    }
}
