using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>
    /// The abutting-paving band on a bay's head or its ring. A bay is set on
    /// greenfield, so the paving is laid whole and appears exactly once
    /// — there is no tenement boundary to cut or to report back to. The
    /// width, the slabs, the random course and the cut list are planned by
    /// CarParkBorderPlan; this puts the plan on the drawing.
    /// </summary>
    public static class CarParkBorder
    {
        /// <summary>
        /// Fill the band with the bay's paving, by course, so the long joint
        /// line of a slab follows the course it lies in. The pieces of one
        /// course and angle are lit as one hatch, because the pattern must run
        /// unbroken across them.
        /// </summary>
        public static List<Hatch> DrawBand(Database db, Transaction tr,
            BlockTableRecord owner, IList<BorderPiece> pieces, BorderItem it,
            double mmPerU, double elevation, string carParkId)
        {
            // An empty list comes back for no pieces or no paving, so callers never see null.
            List<Hatch> made = new List<Hatch>();
            if (pieces == null || pieces.Count == 0 || it == null) return made;

            Dictionary<string, List<List<LayPt>>> byCourse =
                new Dictionary<string, List<List<LayPt>>>();
            Dictionary<string, double> angle = new Dictionary<string, double>();
            foreach (BorderPiece p in pieces)
            {
                // A piece with fewer than three points cannot bound a hatch loop and is skipped.
                if (p.Poly == null || p.Poly.Count < 3) continue;
                // The long-joint angle is folded into [0, 180) degrees, so a piece read one way
                // and its reverse share a course; -30 becomes 150, and 210 becomes 30.
                double a = (BorderCutList.LongAngle(p.Poly) % 180 + 180) % 180;
                // The key is the course plus the angle rounded to whole degrees with the invariant
                // culture, so pieces a fraction of a degree apart still share one hatch; the
                // unrounded angle of the first piece seen is kept for drawing.
                string key = p.Course + ":" + Math.Round(a).ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                List<List<LayPt>> l;
                if (!byCourse.TryGetValue(key, out l))
                { byCourse[key] = l = new List<List<LayPt>>(); angle[key] = a; }
                l.Add(new List<LayPt>(p.Poly));
            }
            foreach (KeyValuePair<string, List<List<LayPt>>> kv in byCourse)
            {
                // One hatch per course and angle; the angle goes over in radians, for example 150
                // degrees becomes about 2.618.
                Hatch h = CarParkDraw.ItemHatch(db, tr, owner, kv.Value, it,
                    "L-PARK-PAVE", mmPerU, elevation,
                    angle[kv.Key] * Math.PI / 180, null, 1, 0, null);
                // A hatch that could not be made is left out and the other courses are still
                // drawn.
                if (h == null) continue;
                CarParkDraw.Ident(tr, db, h, it);
                // The marker carries "CP:" plus the car park id, so a rebuild can find this car
                // park's band by its extended data.
                MarkBand(tr, db, h, "CP:" + carParkId);
                made.Add(h);
            }
            return made;
        }

        /// <summary>Record on an entity — registered once — that it is a band of
        /// a car park, so a rebuild removes this bay's paving and no other. The
        /// car park's id rides with the marker.</summary>
        internal static void MarkBand(Transaction tr, Database db,
            Entity e, string id)
        {
            try
            {
                RegAppTable rt = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                // The application name must be registered before extended data can use it, so it
                // is added only the first time.
                if (!rt.Has("LS_BORDERDRAWN"))
                {
                    rt.UpgradeOpen();
                    RegAppTableRecord r = new RegAppTableRecord();
                    r.Name = "LS_BORDERDRAWN";
                    rt.Add(r); tr.AddNewlyCreatedDBObject(r, true);
                }
                // Assigning XData replaces only the data under this application name; a null id is
                // stored as an empty string.
                e.XData = new ResultBuffer(
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LS_BORDERDRAWN"),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, id ?? ""));
            }
            catch (System.Exception x)
            {
                // A failed marker is noted and swallowed, so the hatch stays drawn but a rebuild
                // will not recognise it as a band.
                Fault.Note("CarParkBorder — a band was not marked as a band", x);
            }
        }
    }
}
