// Stand-in for the AutoCAD API, host side: LIST, the drawing's entities one per line, space by space:
// type, layer, handle, main geometry, text.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace StandIn.Host
{
    public static class DrawingList
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Unlike the host's LIST, which lists only the objects the user selects, this walks every
        /// layout's space (model and paper spaces) and writes each unerased entity there, one line
        /// each, then the count.
        /// </summary>
        public static void Write(Database db, TextWriter w)
        {
            int count = 0;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId btrId in bt)
                {
                    var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                    if (!btr.IsLayout) continue;
                    foreach (ObjectId id in btr)
                    {
                        if (id.IsErased || !(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                        w.WriteLine(btr.Name + "  " + Describe(e));
                        count++;
                    }
                }
            }
            w.WriteLine(count + " entities.");
        }

        static string P(Point3d p) => string.Format(Inv, "({0:0.####},{1:0.####},{2:0.####})", p.X, p.Y, p.Z);
        static string N(double d) => d.ToString("0.####", Inv);

        public static string Describe(Entity e)
        {
            string head = e.GetType().Name + "  layer=" + e.Layer + "  handle=" + e.Handle;
            switch (e)
            {
                case Line l: return head + "  " + P(l.StartPoint) + "-" + P(l.EndPoint);
                case Circle c: return head + "  centre=" + P(c.Center) + " r=" + N(c.Radius);
                case Arc a: return head + "  centre=" + P(a.Center) + " r=" + N(a.Radius) + " angles=" + N(a.StartAngle) + ".." + N(a.EndAngle);
                case Polyline pl:
                    return head + (pl.Closed ? "  closed" : "  open") + " vertices="
                        + string.Join(" ", Enumerable.Range(0, pl.NumberOfVertices).Select(i => P(pl.GetPoint3dAt(i))));
                case DBText t: return head + "  at=" + P(t.Position) + " height=" + N(t.Height) + "  \"" + t.TextString + "\"";
                case MText m: return head + "  at=" + P(m.Location) + " height=" + N(m.TextHeight) + "  \"" + m.Contents + "\"";
                case DBPoint pt: return head + "  at=" + P(pt.Position);
                case BlockReference br: return head + "  block=" + br.Name + " at=" + P(br.Position) + " rotation=" + N(br.Rotation);
                case Hatch h: return head + "  pattern=" + h.PatternName + " loops=" + h.NumberOfLoops;
            }
            try
            {
                Extents3d x = e.GeometricExtents;
                return head + "  extents=" + P(x.MinPoint) + "-" + P(x.MaxPoint);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return head; }
        }
    }
}
