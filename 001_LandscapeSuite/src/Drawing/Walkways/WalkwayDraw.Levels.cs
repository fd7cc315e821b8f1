using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Walkways;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.Drawing.Walkways
{
    /// <summary>
    /// A walkway's level changes and level marks: slope chevrons with their words, the
    /// landings of a ramp, the risers of steps, and the walkway's own level texts.
    /// The geometry is path normals throughout; every entity goes through the owner's
    /// identity put.
    /// </summary>
    public static partial class WalkwayDraw
    {

        /// <summary>Draws the steps and the marks. Nothing when there is nothing to do. Returns the handles.</summary>
        private static List<string> DrawLevels(Database db, Transaction tr, BlockTableRecord owner,
            Walkway w, WalkwayPlanResult plan, double W, CarParkProfile p, double mmPerU, double z,
            Func<Entity, string, string> put)
        {
            List<string> outH = new List<string>();
            WalkwayLine line = plan.Line;
            if (line == null || plan.Levels == null) return outH;
            // A walkway with no level change still wants its own level marks.
            if (plan.Levels.Changes.Count == 0 && w.Levels.Count == 0) return outH;
            double k = 1.0 / mmPerU;
            // A factor that is not positive, or one that cannot be read, counts as 1, so that text
            // is never zero-sized or negative.
            double factor = 1.0; try { factor = LandscapeSuite.Core.Ink.FactorOf(db); } catch { factor = 1.0; }
            if (!(factor > 0)) factor = 1.0;
            double textH = 2.5 * factor, gapMm = 1.5 * factor * mmPerU;
            string unit = LandscapeSuite.Core.ThumbnailService.UnitShortOf(db) ?? "mm";
            double ucsRad = UcsPlace.RotationOfUcsX(UcsPlace.Ucs(db));

            // Level text: turned to read upright, centred only where the font can be resolved.
            Action<string, LayPt, double, string> text = (s, at, angRad, role) =>
            {
                bool fontOk = false;
                try { fontOk = FontGuard.Resolvable(db.Textstyle); }
                catch { fontOk = false; }
                bool upsideDown = UcsPlaceMath.ReadsUpsideDown(angRad, ucsRad);
                DBText t = new DBText();
                ((Entity)t).SetDatabaseDefaults(db);
                t.TextString = s;
                t.Height = textH;
                t.Rotation = upsideDown ? angRad + Math.PI : angRad;
                t.TextStyleId = db.Textstyle;
                ((Entity)t).Layer = Level;
                ((Entity)t).ColorIndex = 256;
                // The position first, the centred anchor after.
                Point3d pos = new Point3d(at.X * k, at.Y * k, z);
                t.Position = pos;
                if (fontOk) { t.HorizontalMode = TextHorizontalMode.TextCenter; t.VerticalMode = TextVerticalMode.TextVerticalMid; t.AlignmentPoint = pos; }
                outH.Add(put(t, role));
                if (fontOk) try { t.AdjustAlignment(db); } catch (System.Exception ex) { Fault.Note("WalkwayDraw — a level text's alignment", ex); }
            };

            // A slope mark: a chevron along the path pointing up the slope, with its word beside it.
            Action<double, double, bool, string> chevron = (s0, s1, up, word) =>
            {
                // The tip sits at the upper end, so the chevron points up the slope in either
                // direction.
                double from = up ? s0 : s1, to = up ? s1 : s0;
                LayPt along = line.TangentAt(from);
                // The chevron's arms reach 80% of the half-width, so they stay inside the path's
                // edge.
                LayPt cross = new LayPt(-along.Y, along.X) * (W / 2 * 0.8);
                LayPt tip = line.PointAt(from), back = line.PointAt(to);
                // Three points: both sides at one end, the point at the other.
                Polyline arrow = Pl(new List<LayPt> { tip + cross, back, tip - cross }, null, false, k, z);
                arrow.Layer = Level; arrow.ColorIndex = 256;
                outH.Add(put(arrow, "level-mark"));
                if (string.IsNullOrEmpty(word)) return;
                // The slope word, outside the path at the midpoint's normal.
                double mid = (s0 + s1) / 2;
                LayPt m = line.TangentAt(mid); LayPt n = new LayPt(-m.Y, m.X);
                // The word is offset past the path edge by the gap plus half the text height, so
                // its middle line clears the edge.
                text(word, line.PointAt(mid) + n * (W / 2 + gapMm + textH * mmPerU / 2),
                    Math.Atan2(m.Y, m.X), "level-slope");
            };

            foreach (WalkwayLevelChange c in plan.Levels.Changes)
            {
                if (c.Pick == "gentle" || c.Pick == "ramp")
                {
                    // A rise under 1 mm is treated as flat and gets no chevron or landings.
                    if (Math.Abs(c.RiseMm) < 1.0) continue; // near-flat: no symbol
                    foreach (WalkwaySpan f in c.Flights)
                        chevron(f.S0, f.S1, c.Up, WalkwayLevels.SlopeWord(f.SlopeN));
                    // Landings use their own width from the profile, not the path width.
                    double lw = WalkwayLevels.LandingWidth(W, p); // a landing has its own width
                    foreach (WalkwaySpan l in c.Landings)
                    {
                        List<LayPt> pts; List<double> bulges;
                        line.Sub(l.S0, l.S1).Outline(lw / 2, out pts, out bulges);
                        Polyline pl = Pl(pts, bulges, true, k, z);
                        pl.Layer = Level; pl.ColorIndex = 256;
                        outH.Add(put(pl, "landing"));
                    }
                }
                else if (c.Pick == "steps" && c.Risers.Count > 0)
                {
                    // A riser across the full path width at each division.
                    foreach (double s in c.Risers)
                    {
                        LayPt along = line.TangentAt(s);
                        LayPt half = new LayPt(-along.Y, along.X) * (W / 2);
                        LayPt at = line.PointAt(s);
                        Polyline r = Pl(new List<LayPt> { at - half, at + half }, null, false, k, z);
                        r.Layer = Level; r.ColorIndex = 256;
                        outH.Add(put(r, "riser"));
                    }
                    // One chevron over all the steps, its word the number of risers.
                    double a = c.Risers.First(), b = c.Risers.Last();
                    // A chevron is drawn only when the risers span more than 1, so a single riser
                    // gets none.
                    if (b - a > 1) chevron(a, b, c.Up, c.Risers.Count + " risers");
                }
            }
            // The walkway's own level marks, one text each on the far side; a "label" level is left out.
            foreach (WalkwayLevel k2 in w.Levels)
            {
                if (k2 == null || k2.From == "label") continue;
                double s = Walkway.Nearest(line, k2.At);
                LayPt t = line.TangentAt(s); LayPt n = new LayPt(-t.Y, t.X);
                // Level texts sit on the opposite side from the slope words (−n), so the two never
                // overlap.
                text(WalkwayLevels.LevelWord(k2.LevelMm, mmPerU, unit),
                    line.PointAt(s) - n * (W / 2 + gapMm + textH * mmPerU / 2), Math.Atan2(t.Y, t.X), "level-text");
            }
            return outH;
        }

        /// <summary>The RAISED spans of a plan's runs: a flush run is skipped, adjacent runs
        /// join into one span, and a span of 10 or less is dropped.</summary>
        private static List<double[]> Raised(WalkwayPlanResult plan)
        {
            List<double[]> outS = new List<double[]>();
            foreach (WalkwayRun r in plan.Runs)
            {
                if (r.Flush) continue;
                // Runs whose ends meet within 1 are merged: for example 0–40 followed by 40.5–90
                // becomes 0–90.
                if (outS.Count > 0 && Math.Abs(outS[outS.Count - 1][1] - r.S0) < 1) outS[outS.Count - 1][1] = r.S1;
                else outS.Add(new[] { r.S0, r.S1 });
            }
            // Spans of 10 or less are dropped after merging, so short raised pieces that join up
            // are kept.
            return outS.Where(x => x[1] - x[0] > 10).ToList();
        }

    }
}
