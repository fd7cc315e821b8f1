using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    // One place that says a bay's angle: the line through its back corners.
    public static class CarParkSurface
    {
        // The angle of the line from d to c, folded into [0, π).
        public static double HeadAngle(System.Collections.Generic.IList<LayPt> q)
        {
            double ang = Math.Atan2(q[2].Y - q[3].Y, q[2].X - q[3].X);
            // Folding into [0, π) makes a back line drawn d to c and one drawn c to d give the
            // same angle.
            ang = ang % Math.PI; if (ang < 0) ang += Math.PI;
            // A leftover just below π would otherwise make a key of 18000 instead of 0 for the
            // same line.
            if (Math.Round(ang * 180 / Math.PI * 100) >= 18000) ang = 0;            // just under π counts as 0
            return ang;
        }

        // One group per shared back line: the same angle and the same offset,
        // to the millimetre. Bays with fewer than four corners are skipped.
        public static System.Collections.Generic.List<CarParkSurfaceGroup> Groups(
            System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> quads)
        {
            var groups = new System.Collections.Generic.List<CarParkSurfaceGroup>();
            var byKey = new System.Collections.Generic.Dictionary<string, CarParkSurfaceGroup>(System.StringComparer.Ordinal);
            for (int i = 0; i < quads.Count; i++)
            {
                var q = quads[i];
                if (q == null || q.Count < 4) continue;
                double a = HeadAngle(q);
                // where the same line is, whole millimetres, and which way it runs
                double off = -q[3].X * Math.Sin(a) + q[3].Y * Math.Cos(a);
                // The angle is keyed in hundredths of a degree and the offset in whole
                // millimetres, so 30.004° and 29.996° both key as 3000.
                string key = ((long)Math.Round(a * 180 / Math.PI * 100))
                    .ToString(CultureInfo.InvariantCulture) + "|" + ((long)Math.Round(off)).ToString(CultureInfo.InvariantCulture);
                CarParkSurfaceGroup g;
                if (!byKey.TryGetValue(key, out g))
                {
                    // The first bay in each group sets its origin and angle.
                    byKey[key] = g = new CarParkSurfaceGroup { AngleRad = a, Origin = q[3] };
                    groups.Add(g);
                }
                // Indices refer to the input list, including any skipped entries.
                g.Bays.Add(i);
            }
            return groups;
        }
    }
    public sealed class CarParkSurfaceGroup
    {
        public System.Collections.Generic.List<int> Bays = new System.Collections.Generic.List<int>();
        public double AngleRad = 0;
        public LayPt Origin;
    }
}
