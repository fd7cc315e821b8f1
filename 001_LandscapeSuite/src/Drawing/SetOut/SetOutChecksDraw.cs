using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;      // CountEngine, Fault, Severity
using LsPt = LandscapeSuite.Core.Lay.LayPt;

namespace LandscapeSuite.Drawing.SetOut
{
    // Health's Setting Out checks that read the drawing: an Area Fill massed over a Plant makes the
    // Plants that show are not decoration the quantity is taken elsewhere from; a Sliver is a bed edge sitting closer to
    // another edge than to the Setting Around's Spacing, fixed by moving that bed edge to the Joint the edge already has.
    // Read-only on Health's side  --  Health never changes a drawing; the fix asks first in its own doors.
    public static class SetOutChecksDraw
    {
        // The Area Fill a Plant is inside of: handle -> fill name, for the Plants a fill plants itself over.
        internal static Dictionary<string, string> Massed(Database db, Transaction tr)
        {
            var massed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var f in FillRecord.All(db, tr))
                    foreach (var id in f.Plants)
                    {
                        if (id.IsNull || id.IsErased) continue;
                        // A Plant listed by more than one fill keeps the last fill's name.
                        massed[id.Handle.ToString()] = f.Name ?? "";
                    }
            }
            catch (Exception e) { Fault.Note("SetOutChecks.Massed — the fills were not read", e); }
            return massed;
        }

        // Health's "Massed under an Area Fill" rows  --  Decide (a Health tick deletes a control a person asked for, so
        // asks first to fix), one row per Plant, the step the door does carried on the row.
        internal static List<LandscapeSuite.Core.SetOut.SetOutRow> MassedRows(Database db, Transaction tr, double mmPerU)
        {
            var rows = new List<LandscapeSuite.Core.SetOut.SetOutRow>();
            try
            {
                foreach (var f in FillRecord.All(db, tr))
                {
                    // Only records of kind "fill" give massed rows.
                    if (f["kind"] != "fill") continue;
                    var plants = f.Plants.Where(i => !i.IsNull && !i.IsErased).ToList();
                    if (plants.Count == 0) continue;
                    var species = new Dictionary<string, int>(StringComparer.Ordinal);
                    foreach (var id in plants)
                    {
                        string b, label;
                        if (CountEngine.PlantIdentity(tr.GetObject(id, OpenMode.ForRead), out b, out label))
                        { int n; species.TryGetValue(label ?? "", out n); species[label ?? ""] = n + 1; }
                    }
                    double spacing, setback;
                    // A missing or unreadable value leaves spacing or setback at zero.
                    double.TryParse(f["spacing_mm"] ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out spacing);
                    double.TryParse(f["setback_mm"] ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out setback);
                    rows.Add(new LandscapeSuite.Core.SetOut.SetOutRow
                    {
                        Kind = 'F', Handle = f.Name ?? "",
                        What = string.Join(", ", species.Select(kv => (kv.Key.Length == 0 ? "Plants" : kv.Key) + " ×" + kv.Value).ToArray()),
                        From = LandscapeSuite.Core.SetOut.SetOutChecks.MassedWords(f["grid"], spacing, setback, mmPerU),
                    });
                }
            }
            catch (Exception e) { Fault.Note("SetOutChecks.MassedRows", e); }
            return rows;
        }

        // --- "only part of it got planted": an area with Plants still bare, carried on its own row so its door is on THIS
        //     Health row, not joined to the other rows' fix — Decide, not Sweep (computed
        //     geometry — "an outline not drawn clean" — so it carries both doors, and never fixes unasked).
        internal static void HealthRead(Database db, Transaction tr, SetOutHealthRead h, string path)
        {
            var r = h.Reading;
            if (r == null || r.Shows == 0) return;
            // The tolerance is one millimetre in drawing units; when the reading has no scale it
            // falls back to 1000 mm per unit, so 0.001.
            double tol = 1.0 / (r.MmPerU > 0 ? r.MmPerU : 1000.0);
            var ground = SetOutRead.ReadGround(db, tr, r.MmPerU);
            var massed = Massed(db, tr);
            var couldnt = new HashSet<string>(r.Things.Select(t => t.Handle), StringComparer.OrdinalIgnoreCase);

            // "Bare" is a Plant of ours the Count can find but the Thing list left out  --  ours and not counted:
            // a third-party Plant and a half-drawn community one are not something to plant again (an
            // undocumented plant must never read as bare).
            var datums = SetOutDatumDraw.Datums(db, tr);
            var bare = new List<string>();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            ObjectId point = ObjectId.Null;
            try { var bt2 = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead); if (bt2.Has("LS_SETOUT_POINT")) point = bt2["LS_SETOUT_POINT"]; }
            catch { }
            foreach (ObjectId id in ms)
            {
                string oc;
                // Reading the class can throw for an object that is not fully loaded; such objects
                // are skipped rather than ending the scan.
                try { oc = id.ObjectClass.DxfName; } catch { continue; }
                if (oc != "INSERT") continue;
                var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                // The Setting Out point block is itself an insert and must not be read as a Plant.
                if (br == null || br.BlockTableRecord == point) continue;
                string base_, label;
                if (!CountEngine.PlantIdentity(br, out base_, out label)) continue;
                string hv = br.Handle.ToString();
                // A Plant that was listed as not set out, is massed under a fill, or is a datum is
                // left out of the bare list, so no Plant is reported on two rows.
                if (couldnt.Contains(hv) || massed.ContainsKey(hv) || datums.ContainsKey(hv)) continue;
                bare.Add(hv);
            }

            // An area that shares no edge with the hard ground and holds none of the own-numbered points.
            var key = new List<LsPt>();                                 // the own-numbered Setting Out Points
            foreach (var mk in r.Markers)
                if (LandscapeSuite.Core.SetOut.PointKinds.OwnNumber(mk.Mark.Kind)) key.Add(new LsPt(mk.X, mk.Y));
            int messy = 0; var messyHand = new List<string>();
            foreach (var area in ground.Soft)
            {
                // An area sharing more than a tolerance of edge with hard ground is not counted as
                // unplanted.
                if (LandscapeSuite.Core.SetOut.SetOutGeom.Read(area, ground.Hard, tol).Shared > tol) continue;
                // A point counts for an area when it is inside one of its loops or within two
                // tolerances of a loop edge, so points placed on the outline still count.
                bool planted = key.Any(p => area.Loops.Any(l => l.Count >= 3 && (LandscapeSuite.Core.Lay.LayMath.Inside(l, p) || NearLoop(l, p, tol * 2))));
                if (planted) continue;
                messy++;
                messyHand.Add(area.Key);
            }

            if (bare.Count + messy > 0)
            {
                var onceHand = LandscapeSuite.Core.SetOut.SetOutChecks.CantHead(bare.Count + messy) + " — " + LandscapeSuite.Core.SetOut.SetOutChecks.CantWords(bare.Count, messy)
                    + " Set Them Out… opens the Setting Out window on just those.";
                // The door carries at most 400 handles, bare Plants first and then areas, while
                // Times still reports the full count.
                var bareRow = SetOutHealth.Row("cant", Severity.Decide, onceHand, "Setting Out", "Can't Be Set Out", path, "Set Them Out…", "setout:setthem:" + string.Join(",", bare.Concat(messyHand).Take(400).ToArray()));
                bareRow.Times = bare.Count + messy;
                bareRow.Go = "show ▸"; bareRow.Door = "setout:show:" + string.Join(",", bare.Concat(messyHand).Take(400).ToArray());
                h.More.Add(bareRow);
            }

            // --- a Sliver at a bed edge: a bed-to-bed edge sitting closer to another edge than to the Spacing.
            //     Decide with two doors  --  the drawing's owner decides which edge is runnable.
            var fieldOf = new Dictionary<string, Tuple<LandscapeSuite.Core.SetOut.FieldGrid, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var hz in ground.Hard)
            {
                if (fieldOf.ContainsKey(hz.Key)) continue;
                var hat = SetOutActs.OpenAny(db, tr, hz.Key, OpenMode.ForRead) as Hatch;
                LayRecord rec;
                // Only laid hatches in a straight grid are used: a bond other than zero, or a
                // direction that follows the outline, has no single joint grid to move an edge to.
                if (hat == null || !LayHatch.IsLaid(hat, out rec) || rec.Spec == null || rec.Spec.Bond != 0 || rec.Dir == "follow") continue;
                fieldOf[hz.Key] = Tuple.Create(
                    new LandscapeSuite.Core.SetOut.FieldGrid { Ox = hat.Origin.X, Oy = hat.Origin.Y, AngleRad = hat.PatternAngle, PitchAlong = (rec.Spec.L + rec.Spec.EffGap) / (r.MmPerU > 0 ? r.MmPerU : 1000.0), PitchAcross = (rec.Spec.W + rec.Spec.EffGap) / (r.MmPerU > 0 ? r.MmPerU : 1000.0) },
                    hz.Name);
            }
            var slivers = new List<LandscapeSuite.Core.SetOut.SliverEdge>();
            if (fieldOf.Count > 0)
                foreach (var area in ground.Soft)
                    for (int li = 0; li < area.Loops.Count; li++)
                        foreach (var sv in Slivers(area, li, ground.Hard.Where(x => fieldOf.ContainsKey(x.Key)).ToList(), fieldOf, tol))
                            slivers.Add(sv);
            if (slivers.Count > 0)
            {
                var first = slivers[0];
                var sliver = SetOutHealth.Row("sliver", Severity.Decide,
                    "Slivers at a Bed Edge · " + slivers.Count + " — " + LandscapeSuite.Core.SetOut.SetOutChecks.SliverWords(first, first.Soft, first.Field, r.MmPerU)
                    + " Move the Edge to the Joint asks first and moves only that edge (LSSOEDGE, one Ctrl+Z).", "Setting Out", "Slivers at a Bed Edge", path, null, null);
                sliver.Times = slivers.Count;
                // At most 100 lines are listed; the row's count still gives every sliver.
                sliver.Lines = slivers.Take(100).Select(sv => new LandscapeSuite.Core.ProblemLine
                {
                    Text = sv.Soft, Detail = LandscapeSuite.Core.SetOut.SetOutChecks.SliverWords(sv, sv.Soft, sv.Field, r.MmPerU),
                    Word = "Move the Edge to the Joint", Door = "setout:edge:" + Encode(sv), Tip = "asks first · one Ctrl+Z",
                }).ToList();
                h.More.Add(sliver);
            }
        }

        // whether the point lies within tol of any edge of the loop
        private static bool NearLoop(IList<LsPt> l, LsPt p, double tol)
        {
            for (int i = 0; i < l.Count; i++)
            {
                var a = l[i]; var b = l[(i + 1) % l.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
                // A zero-length edge is treated as its start point so the projection never divides
                // by zero; t is clamped so the nearest point stays on the segment.
                double t = len2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
                double ex = p.X - (a.X + t * dx), ey = p.Y - (a.Y + t * dy);
                if (ex * ex + ey * ey <= tol * tol) return true;
            }
            return false;
        }

        // --- "Move the Edge to the Joint" (LSSOEDGE — asks first, one undo)
        private static IEnumerable<LandscapeSuite.Core.SetOut.SliverEdge> Slivers(LandscapeSuite.Core.SetOut.SoftArea s, int li, List<LandscapeSuite.Core.SetOut.HardLine> fieldLines, Dictionary<string, Tuple<LandscapeSuite.Core.SetOut.FieldGrid, string>> fieldOf, double tol)
        {
            var loop = s.Loops[li];
            if (loop.Count < 3) yield break;
            var runs = LandscapeSuite.Core.SetOut.SetOutGeom.Shared(loop, fieldLines, tol, li);
            if (runs.Count == 0) yield break;       // an edge the bed does not share with a field line is not for us
            double per = LandscapeSuite.Core.SetOut.SetOutGeom.Perimeter(loop), at = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                var A = loop[i]; var B = loop[(i + 1) % loop.Count];
                double len = (B - A).Length, mid = at + len / 2; at += len;
                // Edges shorter than ten tolerances are skipped; at 1 mm per unit that is any edge
                // under 10 mm.
                if (len < 10 * tol) continue;       // a kink of the build, not a sliver
                // The run covers this edge when the edge midpoint falls in the run's span, either
                // directly or shifted by one perimeter for a run that wraps past the loop's start,
                // or when the run covers the whole loop.
                var run = runs.FirstOrDefault(rn => (mid >= rn.From && mid <= rn.To) || (mid + per >= rn.From && mid + per <= rn.To) || rn.Length >= per - tol);
                if (run == null || !fieldOf.TryGetValue(run.Hard, out var f)) continue;
                double ux = (B.X - A.X) / len, uy = (B.Y - A.Y) / len;      // unit along the edge; (-uy,ux) is 90° left of it
                var m = new LsPt((A.X + B.X) / 2, (A.Y + B.Y) / 2);
                // a point a small step off the edge's midpoint, on the side away from the bed
                var left = new LsPt(m.X - uy * 5 * tol, m.Y + ux * 5 * tol);
                // If the left probe lands inside the bed, the right side is the side away from it;
                // the probe sits five tolerances off the midpoint.
                var other = LandscapeSuite.Core.Lay.LayMath.Inside(loop, left) ? new LsPt(m.X + uy * 5 * tol, m.Y - ux * 5 * tol) : left;
                // The sliver limit is a third of the smaller pitch: with 600 along and 300 across,
                // both including the gap, a strip under 100 counts as a sliver.
                double want = Math.Min(f.Item1.PitchAlong, f.Item1.PitchAcross) / 3.0;
                var sv = LandscapeSuite.Core.SetOut.SetOutChecks.Sliver(A.X, A.Y, B.X, B.Y, f.Item1, other.X, other.Y, want, tol);
                if (sv == null) continue;
                sv.Soft = string.IsNullOrEmpty(s.Name) ? "A Bed" : s.Name;
                sv.Field = f.Item2; sv.Loop = li; sv.Edge = i; sv.Key = s.Key;
                yield return sv;
            }
        }

        // door: "setout:edge:" + pipe-joined: handle | x0 | y0 | x1 | y1 | shift    (drawing units)
        private static string Encode(LandscapeSuite.Core.SetOut.SliverEdge s)
        {
            var inv = CultureInfo.InvariantCulture;
            // Round-trip format with the invariant culture, so MoveEdge parses back the exact
            // coordinates whatever the machine's locale.
            return s.Key + "|" + s.X0.ToString("R", inv) + "|" + s.Y0.ToString("R", inv) + "|" + s.X1.ToString("R", inv) + "|" + s.Y1.ToString("R", inv) + "|" + s.Shift.ToString("R", inv);
        }

        internal static string MoveEdge(Database db, Transaction tr, string door)
        {
            var d = (door ?? "").Split('|');
            // Fewer than six fields means the door cannot give a handle, four coordinates and a
            // shift.
            if (d.Length < 6) return "the edge could not be read.";
            var inv = CultureInfo.InvariantCulture;
            double x0, y0, x1, y1, shift;
            if (!double.TryParse(d[1], NumberStyles.Float, inv, out x0) || !double.TryParse(d[2], NumberStyles.Float, inv, out y0) ||
                !double.TryParse(d[3], NumberStyles.Float, inv, out x1) || !double.TryParse(d[4], NumberStyles.Float, inv, out y1) ||
                !double.TryParse(d[5], NumberStyles.Float, inv, out shift)) return "the edge could not be read.";
            var hatch = SetOutActs.OpenAny(db, tr, d[0], OpenMode.ForRead) as Hatch;
            if (hatch == null) return "the area is gone.";
            double mmPerU = 1000.0;
            // If the scale cannot be read, 1000 mm per unit is assumed, matching the fallback used
            // when the slivers were found.
            try { mmPerU = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db); } catch { }
            double tol = 1.0 / mmPerU;
            double len = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            // The offset is the unit left normal times shift, so a positive shift moves the edge
            // to its left and a negative one to its right; the same left normal is used when the
            // sliver was found.
            double nx = -(y1 - y0) / len * shift, ny = (x1 - x0) / len * shift;            // 90° left of the edge
            ObjectIdCollection assoc = null;
            try { assoc = hatch.GetAssociatedObjectIds(); } catch { assoc = null; }
            if (assoc != null)
                foreach (ObjectId id in assoc)
                {
                    var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline; if (pl == null) continue;
                    int n = pl.NumberOfVertices;
                    for (int i = 0; i < n; i++)
                    {
                        var p = pl.GetPoint2dAt(i); var q = pl.GetPoint2dAt((i + 1) % n);
                        // Both directions are matched because the polyline may run its vertices
                        // the other way from the loop the edge was read from.
                        bool fwd = Math.Abs(p.X - x0) <= tol && Math.Abs(p.Y - y0) <= tol && Math.Abs(q.X - x1) <= tol && Math.Abs(q.Y - y1) <= tol;
                        bool rev = Math.Abs(p.X - x1) <= tol && Math.Abs(p.Y - y1) <= tol && Math.Abs(q.X - x0) <= tol && Math.Abs(q.Y - y0) <= tol;
                        if (!fwd && !rev) continue;
                        pl.UpgradeOpen();
                        pl.SetPointAt(i, new Point2d(p.X + nx, p.Y + ny));
                        pl.SetPointAt((i + 1) % n, new Point2d(q.X + nx, q.Y + ny));
                        // Only the first matching edge is moved, and both of its end vertices
                        // shift by the same offset, so the neighbouring edges stretch to follow.
                        return null;
                    }
                }
            // Reaching here means no associated polyline held that edge, so nothing was opened for
            // write and the drawing is unchanged.
            return "its outline is not one polyline the area follows — move that edge by hand (nothing was changed).";
        }
    }
}
