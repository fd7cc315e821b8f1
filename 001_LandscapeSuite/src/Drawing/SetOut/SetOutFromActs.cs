/*
 * Sets out landscape things by chainage and offset from a picked line, and judges, follows or
 * keeps those setting outs once the line or the thing has moved. WriteDims measures each picked
 * block reference or point against the line's path. It numbers the thing if it has no number,
 * writes an encoded from-stamp on it and replaces its marks. Judge parses each thing's stamp and
 * reads the line it names, giving a verdict that HealthRead turns into two Health rows. Follow and
 * Keep act on the same verdicts, and both rebuild the stamp and marks through Redraw. All work
 * happens inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SetOut;

namespace LandscapeSuite.Drawing.SetOut
{
    /// <summary>
    /// The side-effect bodies behind the from-a-line rows (judge, follow,
    /// keep) and the dimension write, beside their verdicts in the Core.
    /// </summary>
    public static class SetOutFromActs
    {
        /// <summary>
        /// Uses the plant identity's name when there is a non-empty one, then falls back by type. A
        /// null object, and any entity that is neither a block reference nor a point, comes out as
        /// "A Line".
        /// </summary>
        private static string NameOf(DBObject o)
        {
            string sn, name;
            if ((object)o != null && CountEngine.PlantIdentity(o, out sn, out name)
                && !string.IsNullOrEmpty(name)) return name;
            if (o is BlockReference) return "A Block";
            if (o is DBPoint) return "A Point";
            return "A Line";
        }

        /// <summary>
        /// Only block references and points have a position here; anything else gets NaN in both
        /// coordinates, which WriteDims tests to skip the thing.
        /// </summary>
        private static void PosOf(Entity e, out double x, out double y)
        {
            var br = e as BlockReference;
            if (br != null) { x = br.Position.X; y = br.Position.Y; return; }
            var dp = e as DBPoint;
            if (dp != null) { x = dp.Position.X; y = dp.Position.Y; return; }
            x = y = double.NaN;
        }

        /// <summary>One thing to dimension: where, from which stamp, in what mode.</summary>
        public sealed class DimRequest
        {
            /// <summary>
            /// The entity the path is read from; its handle goes into every stamp.
            /// </summary>
            public ObjectId Line;
            public DimMode Mode;
            /// <summary>
            /// When true the stamp basis is 'P' with Start's X and Y; when false the basis is null.
            /// </summary>
            public bool FromPoint;
            public Point3d Start;
            /// <summary>
            /// Passed unchanged to the mark drawing and to the follow step.
            /// </summary>
            public double Turn;
            /// <summary>
            /// Erased or null ids in this list are skipped without being counted.
            /// </summary>
            public readonly List<ObjectId> Things = new List<ObjectId>();
        }

        /// <summary>
        /// Chainage and offset dimensions for the picked things, between the
        /// line and the thing, each thing stamped with where it stands.
        /// </summary>
        internal static string WriteDims(Database db, Transaction tr, DimRequest q)
        {
            double mmPerU;
            // A failed read falls back to 1000 mm per drawing unit.
            try { mmPerU = ThumbnailService.MmPerUnitOf(db); } catch { mmPerU = 1000; }
            double drawingTol;
            try { drawingTol = Ink.FactorOf(db); } catch { drawingTol = 1.0; }
            // With 1000 mm per unit this gives 0.001 units, which is one millimetre.
            double tol = 1.0 / mmPerU;              // one mm, in drawing units
            var line = tr.GetObject(q.Line, OpenMode.ForRead) as Entity;
            bool closed;
            // Leaves before anything is written, so a line that cannot be read changes neither the
            // shows setting nor any thing.
            var path = SetOutDimsDraw.PathOf(line, mmPerU, out closed);
            if (path.Count < 2) return "the line could not be read — nothing set out.";
            string h = line.Handle.ToString(), lineName = NameOf(line);

            FromStamp basis = q.FromPoint
                ? new FromStamp { Basis = 'P', PX = q.Start.X, PY = q.Start.Y }
                : null;
            // Every setting out has a number; things without one get the next free one.
            if (SetOutStore.ShowsOf(db, tr) == SetOutShows.Tags)
                SetOutStore.SetShows(db, tr, SetOutShows.Both);   // numbers are shown from now on
            // Taken from one reading before the loop. Water and taken are updated after each new
            // number, so two things in one run never get the same number from a stale high water.
            var read = SetOutRead.Read(db, tr);
            int water = read.HighWater;
            var taken = read.Numbers();
            int done = 0, dims = 0, faults = 0, noPoint = 0;
            foreach (var id in q.Things)
            {
                if (id.IsNull || id.IsErased) continue;
                var t = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                double x, y;
                PosOf(t, out x, out y);
                // A thing with no position and a thing the plan cannot place both count as no
                // point.
                if (double.IsNaN(x)) { noPoint++; continue; }
                var plan = SetOutDims.Plan(path, closed, basis, x, y,
                    q.Mode, 6 * drawingTol, tol, mmPerU);
                if (!plan.At.Found) { noPoint++; continue; }
                // A thing that already has a number keeps it; only zero or less gets the next free
                // one.
                if (SetOutStore.NumberOf(t) <= 0)
                {
                    int n = SpNumbers.Next(water, taken);
                    water = n;
                    taken.Add(n);
                    SetOutStore.SetNumber(db, tr, t, n);
                }
                var stamp = SetOutDims.Stamp(h, path, closed, basis, plan.At);
                SetOutStore.SetFrom(db, tr, t, stamp.Encode());
                // The thing's old marks are erased first, so setting out the same thing again does
                // not leave two sets of dimensions.
                foreach (var old in SetOutDimsDraw.MarksOf(db, tr, t.Handle.ToString()))
                    tr.GetObject(old, OpenMode.ForWrite).Erase();
                int d, f;
                SetOutDimsDraw.Draw(db, tr, plan, t.Handle.ToString(), h, q.Mode, q.Turn, out d, out f);
                dims += d; faults += f; done++;
            }
            // The stored high water is only ever raised, once, after the whole loop.
            if (water > SetOutStore.HighWater(db, tr)) SetOutStore.SetHighWater(db, tr, water);
            // Reads the drawing again so the follow plan sees the stamps just written.
            SetOutActs.ApplyFollow(db, tr,
                SetOutActs.PlanFollow(db, tr, SetOutRead.Read(db, tr)), q.Turn);
            // In point-only mode every thing done is also reported as a point-only count.
            return SetOutDims.Line(done, lineName, dims, faults,
                q.Mode == DimMode.PointOnly ? done : 0, noPoint);
        }

        // ------------------------------------------------------ the health act

        // How each thing stands against its line. The Health rows and
        // Follow / Keep share this reading.
        internal static List<FromJudged> Judge(Database db, Transaction tr, SetOutReading r)
        {
            var rows = new List<FromJudged>();
            if (r == null) return rows;
            // One millimetre in drawing units, with 1000 mm per unit when the reading gives none.
            double tol = 1.0 / (r.MmPerU > 0 ? r.MmPerU : 1000d);
            // The line each thing stands from is read the once.
            var judged = new Dictionary<string, Tuple<List<LayPt>, bool, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in r.Things)
            {
                var st = FromStamp.Parse(t.From);
                // Things without a parsable stamp give no row, so Health, Follow and Keep never
                // see them.
                if (st == null) continue;
                Tuple<List<LayPt>, bool, string> l;
                if (!judged.TryGetValue(st.Line, out l))
                {
                    var ln = SetOutActs.OpenAny(db, tr, st.Line, OpenMode.ForRead) as Entity;
                    bool loop = false;
                    l = Tuple.Create(ln == null ? null : SetOutDimsDraw.PathOf(ln, r.MmPerU, out loop),
                        loop, ln == null ? "" : NameOf(ln));
                    judged[st.Line] = l;
                }
                Station now;
                // The second argument tells the verdict whether the line is still readable as a
                // path of two or more points.
                var v = SetOutFrom.Judge(st, l.Item1 != null && l.Item1.Count >= 2, l.Item1, l.Item2,
                    t.X, t.Y, tol, out now);
                rows.Add(new FromJudged
                {
                    Handle = t.Handle,
                    What = string.IsNullOrEmpty(t.Name) ? "A Point" : t.Name,
                    LineName = l.Item3,
                    Stamp = st,
                    Verdict = v,
                    Now = now,
                    Why = SetOutFrom.Why(v,
                        string.IsNullOrEmpty(t.Name) ? "A Point" : t.Name, l.Item3, st, now, r.MmPerU)
                });
            }
            return rows;
        }

        /// <summary>Add the from-a-line problem lines, if there are any.</summary>
        internal static void HealthRead(Database db, Transaction tr, SetOutHealthRead h, string path)
        {
            var judged = Judge(db, tr, h.Reading);
            // Line-moved and thing-moved go into one row, and line-gone into another. Any other
            // verdict adds nothing.
            var moved = judged.Where(j =>
                j.Verdict == FromVerdict.LineMoved || j.Verdict == FromVerdict.ThingMoved).ToList();
            var missing = judged.Where(j => j.Verdict == FromVerdict.LineGone).ToList();

            if (moved.Count > 0)
            {
                // The heading shows the count and uses the first row's reason as its sample text.
                var p = SetOutHealth.Row("moved", Severity.Decide,
                    "Set Out From a Moved Line · " + moved.Count + " — " + moved[0].Why
                    + " Follow puts them back at their chainage and offset from the line as it is"
                    + " now (LSSETOUTFOLLOW, one Ctrl+Z); Keep As Is takes the new offset.",
                    "Setting Out", "From a Moved Line", path, "Follow", "setout:follow1");
                p.Times = moved.Count;
                p.Go = "show ▸";
                // The show link names every handle, while the per-thing lines stop at 200; Times
                // still counts them all.
                p.Door = "setout:show:" + string.Join(",", moved.Select(m => m.Handle).ToArray());
                p.Lines = moved.Take(200).Select(j => new ProblemLine
                {
                    Text = j.What,
                    Detail = j.Why,
                    Word = "Follow", Door = "setout:follow1:" + j.Handle, Tip = "one Ctrl+Z",
                    Word2 = "Keep As Is", Door2 = "setout:keep:" + j.Handle,
                    Tip2 = "the offset as it stands is the setting out now",
                }).ToList();
                h.More.Add(p);
            }
            if (missing.Count > 0)
            {
                var p = SetOutHealth.Row("missing", Severity.Decide,
                    "Set Out From a Missing Line · " + missing.Count + " — " + missing[0].Why
                    + " Keep As Is takes its stamp off; the thing stays a point by its coordinates.",
                    "Setting Out", "From a Missing Line", path, "Keep As Is", "setout:keep");
                p.Times = missing.Count;
                p.Go = "show ▸";
                p.Door = "setout:show:" + string.Join(",", missing.Select(m => m.Handle).ToArray());
                p.Lines = missing.Take(200).Select(j => new ProblemLine
                {
                    Text = j.What,
                    Detail = j.Why,
                    Word = "Show", Door = "setout:show:" + j.Handle,
                    Word2 = "Keep As Is", Door2 = "setout:keep:" + j.Handle,
                }).ToList();
                h.More.Add(p);
            }
        }

        /// <summary>
        /// Put the things that moved back at their chainage and offset from
        /// the line as it is now, redraw their dimensions, draw the moves.
        /// </summary>
        internal static int Follow(Database db, Transaction tr,
            ICollection<string> handles, double turn)
        {
            // The same reading feeds both the verdicts and the mm-per-unit scale below.
            var reading = SetOutRead.Read(db, tr);
            double mmPerU = reading.MmPerU;
            double drawingTol;
            try { drawingTol = Ink.FactorOf(db); } catch { drawingTol = 1; }
            double tol = 1.0 / mmPerU;
            int done = 0;
            foreach (var j in Judge(db, tr, reading))
            {
                // Only moved setting outs are followed. A null or empty handle list means all of
                // them.
                if (j.Verdict != FromVerdict.LineMoved && j.Verdict != FromVerdict.ThingMoved) continue;
                if (handles != null && handles.Count > 0 && !handles.Contains(j.Handle)) continue;
                var line = SetOutActs.OpenAny(db, tr, j.Stamp.Line, OpenMode.ForRead) as Entity;
                bool closed;
                var path = SetOutDimsDraw.PathOf(line, mmPerU, out closed);
                double nx, ny;
                // The target is the stamped chainage and offset on the line as it is now; if that
                // cannot be placed, the thing is left where it is.
                if (!SetOutFrom.PointAt(path, closed, j.Stamp.Along, j.Stamp.Off, out nx, out ny)) continue;
                var thing = SetOutActs.OpenAny(db, tr, j.Handle, OpenMode.ForWrite) as Entity;
                if (thing == null) continue;
                double fx, fy;
                PosOf(thing, out fx, out fy);
                // Moves the thing by the difference between where it stands and the target. For
                // example, from (10, 5) to (12, 4) is a move of (2, −1).
                thing.TransformBy(Matrix3d.Displacement(new Vector3d(nx - fx, ny - fy, 0)));
                // Redraws at the target coordinates, so the new stamp matches where the thing now
                // stands.
                Redraw(db, tr, thing, line, path, closed, j.Stamp, nx, ny, turn, drawingTol, tol, mmPerU);
                done++;
            }
            SetOutActs.ApplyFollow(db, tr, SetOutActs.PlanFollow(db, tr, SetOutRead.Read(db, tr)), turn);
            return done;
        }

        /// <summary>Keep As Is for the from-a-line rows; unstamps the gone.</summary>
        internal static int Keep(Database db, Transaction tr, ICollection<string> handles, double turn)
        {
            var reading = SetOutRead.Read(db, tr);
            double drawingTol;
            try { drawingTol = Ink.FactorOf(db); } catch { drawingTol = 1; }
            double tol = 1.0 / reading.MmPerU;
            int done = 0;
            foreach (var j in Judge(db, tr, reading))
            {
                // Every verdict but Fresh is kept, including both moved kinds and a gone line.
                if (j.Verdict == FromVerdict.Fresh) continue;
                if (handles != null && handles.Count > 0 && !handles.Contains(j.Handle)) continue;
                var thing = SetOutActs.OpenAny(db, tr, j.Handle, OpenMode.ForWrite) as Entity;
                if (thing == null) continue;
                if (j.Verdict == FromVerdict.LineGone)
                {
                    // When the line is gone only the stamp is cleared; nothing is redrawn, since
                    // there is no path to draw from.
                    SetOutStore.SetFrom(db, tr, thing, null);
                    done++;
                    continue;
                }
                var line = SetOutActs.OpenAny(db, tr, j.Stamp.Line, OpenMode.ForRead) as Entity;
                bool closed;
                var path = SetOutDimsDraw.PathOf(line, reading.MmPerU, out closed);
                double fx, fy;
                PosOf(thing, out fx, out fy);
                // Uses the thing's present position, so its current offset from the line becomes
                // the stamp.
                Redraw(db, tr, thing, line, path, closed, j.Stamp, fx, fy, turn,
                    drawingTol, tol, reading.MmPerU);
                done++;
            }
            return done;
        }

        /// <summary>
        /// Rebuilds one thing's stamp and marks against the current path at (x, y), shared by
        /// Follow and Keep. The mode comes from the old marks, read before they are erased.
        /// Dimensions beat labels, and labels beat point-only, whatever order the marks come in:
        /// marks tagged K:L then K:D give Dimensions. The point basis of the old stamp is carried
        /// over; any other basis becomes null.
        /// </summary>
        private static void Redraw(Database db, Transaction tr, Entity e, Entity line,
            List<LayPt> path, bool closed, FromStamp old, double x, double y, double turn,
            double k, double tol, double mmPerU)
        {
            // Read what the drawing showed before the old marks go.
            var old_marks = SetOutDimsDraw.MarksOf(db, tr, e.Handle.ToString());
            // A thing with no old marks is redrawn as point only.
            var mode = DimMode.PointOnly;
            foreach (var id in old_marks)
            {
                var m = tr.GetObject(id, OpenMode.ForWrite);
                var w = SetOutStore.Words(m, "LS_SETOUT");
                if (w.Contains("K:D")) mode = DimMode.Dimensions;
                else if (w.Contains("K:L") && mode == DimMode.PointOnly) mode = DimMode.Labels;
                m.Erase();
            }
            var basis = old.Basis == 'P'
                ? new FromStamp { Basis = 'P', PX = old.PX, PY = old.PY } : null;
            var plan = SetOutDims.Plan(path, closed, basis, x, y, mode,
                6 * k, tol, mmPerU);
            var stamp = SetOutDims.Stamp(line.Handle.ToString(), path, closed, basis, plan.At);
            SetOutStore.SetFrom(db, tr, e, stamp.Encode());
            int d, f;
            SetOutDimsDraw.Draw(db, tr, plan, e.Handle.ToString(), line.Handle.ToString(),
                mode, turn, out d, out f);
        }
    }
}
