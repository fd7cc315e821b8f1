using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Lay
{

    public sealed class ShapeArea
    {
        public string Handle = "";
        public IList<IList<LayPt>> Loops = new List<IList<LayPt>>();
    }

    // One closed boundary traced in the drawing, with the fill it takes.
    public sealed class ShapeIn
    {
        public string Id = "";
        public string Name = "";
        public IList<LayPt> Loop = new List<LayPt>();     // drawing order
        public List<ShapeArc> Arcs = new List<ShapeArc>();// the arc segments the original loop carried
        public LandscapeSuite.Core.Laying.ShapeFill Fill;   // what holds it
        public bool LiftWhole;
        public bool AsPlaced;
        // The real ring, when `Loop` is a summary of it; null when there is none.
        public IList<LayPt> Ring;
    }

    // One arc an original loop carried: its centre and radius.
    public sealed class ShapeArc
    {
        public LayPt C;
        public double R;

        public ShapeArc() { }

        public ShapeArc(LayPt c, double r)
        {
            C = c;
            R = r;
        }
    }

    // A loop of vertices `V` with a bulge `B` per vertex, its dense samples and the vertex runs.
    public sealed class BulgeLoop
    {
        public List<LayPt> V = new List<LayPt>();
        public List<double> B = new List<double>();
        // Whether the loop carries any arc at all.
        public bool HasArcs => B.Any(b => Math.Abs(b) > 1e-12);
        public List<LayPt> Dense = new List<LayPt>();
        public List<int[]> Runs = new List<int[]>();
    }

    // A boundary cut out for its fill.
    public sealed class ShapeCut
    {
        public LandscapeSuite.Core.Laying.ShapeFill Fill;
        public string Id = "";
        public string Name = "";
        /// <summary>
        /// -1 means the area belongs to no face.
        /// </summary>
        public int Owner = -1;            // whose face this area is, or -1 for none
        public List<LayPt[]> Named = new List<LayPt[]>();
        // The reason a field was refused, if it was.
        public string Refused;
        public bool OnGrid;
        public LayPt Moved;
        public string GridWords;
        public int Given;
        public double GivenMm2;
        public double AreaMm2;
        public int Lifted;
        public bool Kept;
        public double RingMm;
        public List<List<LayPt>> Outline = new List<List<LayPt>>();   // the cut-out
        public Dictionary<int, List<List<LayPt>>> Holes = new Dictionary<int, List<List<LayPt>>>();
        public List<ShapeArc> Arcs = new List<ShapeArc>();
    }

    // The cut boundaries, the count per field, and the areas drawn against.
    public sealed class ShapePlan
    {
        public readonly List<ShapeCut> Shapes = new List<ShapeCut>();
        public LayCountResult[] Count;             // one per count field, for the dialog
        public double[] FieldMm2 = Array.Empty<double>();   // each field's area
        /// <summary>
        /// One list of loops per draw area; the renderer clips each area's segments against its own
        /// loops.
        /// </summary>
        public readonly List<List<IList<LayPt>>> AreaLoops = new List<List<IList<LayPt>>>(); // the draw areas, for the renderer
        public IEnumerable<LayPt[]> Named => Shapes.SelectMany(s => s.Named);
    }

    // One row — one field.
    public sealed class ShapeRow
    {
        public LandscapeSuite.Core.Laying.ShapeFill Fill;
        public string With;
        /// <summary>
        /// The words come from the geometry only, so two rows with the same bond may still read
        /// differently.
        /// </summary>
        public string Words = "";    // named from the geometry, never a bond's own name
        public bool Counted;
        /// <summary>
        /// Square metres here, while the cuts and fields measure in square millimetres.
        /// </summary>
        public double M2;            // the net plan area of a count field, in m²
        public LayCountResult Pieces; // what the counter found, for a count field
    }

}
