/*
 * Plain data types for parametric shapes. ShapeKind and ShapeField describe which numbers a shape
 * takes, ShapeSpec holds the numbers chosen for one shape, and ShapeGeom holds the resulting
 * outline, holes and measured totals. MadeBlock ties a drawn block's name and size text to its
 * geometry and part layout. Only Copy, V and two computed properties hold any logic.
 */
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    public struct ShapePt
    {
        public double X, Y, B;
        /// <summary>
        /// The two-argument form leaves B at 0, so points built this way carry no B value.
        /// </summary>
        public ShapePt(double x, double y) { X = x; Y = y; B = 0; }
        public ShapePt(double x, double y, double b) { X = x; Y = y; B = b; }
    }

    public sealed class ShapeLoop
    {
        public bool Closed;
        public List<ShapePt> Pts = new List<ShapePt>();
    }

    // one of the numbers a shape takes: a length unless it is a count or an angle
    public sealed class ShapeField
    {
        public string Key;
        public string Label;
        public double Default;
        public bool Count;
        public bool Angle;
        public string Home;
        public bool IsLength { get { return !Count && !Angle; } }
    }

    public sealed class ShapeKind
    {
        public string Id, Name;
        public ShapeField[] Fields;
        public string[] Seats;
        public string Seat;
    }

    public sealed class ShapeSpec
    {
        public double BoxL, BoxW, BoxD;
        public bool Legacy;
        public string Kind = "";
        /// <summary>
        /// Keys compare case-insensitively, so "Width" and "width" name the same entry, and Copy
        /// keeps this comparer.
        /// </summary>
        public Dictionary<string, double> Vals = new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
        public List<ShapePt> Points = new List<ShapePt>();
        public List<int> SeatEdges = new List<int>();
        public string Seat = "";
        public string RawVals = "";
        /// <summary>
        /// A missing key gives 0 rather than an error, and a null key is looked up as the empty
        /// string.
        /// </summary>
        public double V(string key) { double v; return Vals.TryGetValue(key ?? "", out v) ? v : 0; }
        public ShapeSpec Copy()
        {
            // MemberwiseClone shares every reference field, so the three collections are rebuilt
            // below so that edits to the copy do not reach the original. Strings stay shared
            // because they cannot be changed.
            var c = (ShapeSpec)MemberwiseClone();
            c.Vals = new Dictionary<string, double>(Vals, System.StringComparer.OrdinalIgnoreCase);
            c.Points = new List<ShapePt>(Points);
            c.SeatEdges = new List<int>(SeatEdges);
            return c;
        }
    }

    public sealed class ShapeGeom
    {
        public string Kind = "";
        public double W, H;                    // bounding box
        public bool Known = true;
        /// <summary>
        /// The geometry counts as empty with fewer than two outline points, or with a width or
        /// height at or below 1e-9. For example, W = 100 and H = 0 gives true.
        /// </summary>
        public bool Empty => W <= 1e-9 || H <= 1e-9 || Outline.Pts.Count < 2;
        public string Note = "";
        public double AreaMm2, PerimeterMm, SeatEdgeMm;
        public int Seats;
        public ShapeLoop Outline = new ShapeLoop { Closed = true };
        public List<ShapeLoop> Holes = new List<ShapeLoop>();
        public List<ShapeLoop> Seat = new List<ShapeLoop>();
        public List<ShapePt[]> Joints = new List<ShapePt[]>();
        public List<ShapeLoop> Kids = new List<ShapeLoop>();
    }

    public sealed class ShapeComputed
    {
        public string Name;
        public string Value;
        public string How;
        public string Source;
        public bool Yours;
    }

    // A block the tool has drawn, with the geometry it was built from.
    public sealed class MadeBlock
    {
        public string Name;
        public ShapeGeom Geom;
        public string SizeWords;
        public string SizeId;
        public string Ver;
        public LandscapeSuite.Core.Parts.PartLayout Parts;
        public string Units = "mm";
    }
}
