using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// The settlement's words and ink, before anyone decides where they end up.
    /// </summary>
    public sealed class LayPicture
    {
        public readonly List<LayStroke> Strokes = new List<LayStroke>();
        public readonly List<LayLabel> Labels = new List<LayLabel>();
        public readonly List<LayChipBox> Chips = new List<LayChipBox>();
        public string Why = "";
        /// <summary>
        /// Only Add and Label change this; it can be read outside but never set.
        /// </summary>
        public int Segments { get; private set; }

        public Lay.LayPt LoupeCentre;
        public double LoupeRadius;

        public GhostLevel Level;
        public double TilePx;
        public int GrainEvery;
        public bool Capped;
        public int StripsWidened;

        public LayPt LensAt;
        public double LensMag;
        public LensSpotKind LensKind;
        public string LensWhy = "";

        public readonly List<string> Notes = new List<string>();

        // Merge a LATER thought into this one. The reason stays the first
        // that won, everything else completes.
        public void Over(LayPicture o)
        {
            if (o == null) return;
            // Strokes and labels go through Add and Label so Segments stays the sum of what was
            // kept; adding to the lists directly would skip that count.
            foreach (LayStroke s in o.Strokes) Add(s);
            foreach (LayLabel l in o.Labels) Label(l);
            // Chips are appended without filtering, so merging the same picture twice duplicates
            // them.
            Chips.AddRange(o.Chips);
            // A later loupe replaces this one only when its radius is positive; a later picture
            // without a loupe leaves the earlier loupe and all lens fields untouched.
            if (o.LoupeRadius > 0)
            {
                LoupeCentre = o.LoupeCentre; LoupeRadius = o.LoupeRadius;
                // The lens fields travel with the loupe as one group, so a merged picture never
                // pairs one picture's loupe with another's lens.
                LensAt = o.LensAt; LensMag = o.LensMag; LensWhy = o.LensWhy; LensKind = o.LensKind;
            }
            // Notes are kept once each, in first-seen order, so a repeated merge does not repeat a
            // note.
            foreach (string n in o.Notes) if (!Notes.Contains(n)) Notes.Add(n);
            // Capped is NOT absorbed.
        }

        public void Add(LayStroke s)
        {
            // Strokes that are null, have no points or have a single point are dropped, so every
            // stored stroke has at least two points and contributes its own segment count.
            if (s == null || s.Pts == null || s.Pts.Length < 2) return;
            Strokes.Add(s); Segments += s.Segments;
        }

        // A straight line goes through Add.
        public void Line(LayInk ink, LayPt a, LayPt b) => Add(new LayStroke { Ink = ink, Pts = new[] { a, b } });

        public void Poly(LayInk ink, IList<LayPt> pts, bool closed, bool filled = false)
        {
            if (pts == null || pts.Count < 2) return;
            // The points are copied into a new array, so changing the caller's list afterwards
            // does not change the stroke.
            LayPt[] a = new LayPt[pts.Count]; pts.CopyTo(a, 0);
            Add(new LayStroke { Ink = ink, Pts = a, Closed = closed, Filled = filled });
        }

        // A label counts as one segment.
        public void Label(LayInk ink, LayPt at, double height, string text)
        {
            // Empty text or a height of zero or less adds nothing and leaves Segments unchanged.
            if (string.IsNullOrEmpty(text) || height <= 0) return;
            Labels.Add(new LayLabel { Ink = ink, At = at, Height = height, Text = text });
            Segments += 1;
        }

        public void Label(LayLabel l)
        {
            // Same rule as the other overload: a null label, empty text or non-positive height is
            // ignored and not counted.
            if (l == null || string.IsNullOrEmpty(l.Text) || l.Height <= 0) return;
            Labels.Add(l);
            Segments += 1;
        }
    }

    /// <summary>One piece of a cut yard.</summary>
    public sealed class LayStripPiece
    {
        public Lay.LayPt[] Tile;
        public bool Sliver;
    }

    /// <summary>An area, lifted OUT of the tree.</summary>
    public sealed class LayCanvasArea
    {
        public LaySpec Spec;
        public string Refusal;
        public LayPlace Place;
        public List<LayStripPiece> Strips;   // the yard pose's pieces
        public long Pieces;
        public int Cut;
        public int Slivers;
        public bool Estimated;
        public double AreaM2;
        public Lay.LayPt StartCorner;
        public bool HasStartCorner;
        public LayHatchPicture Hatch;
        public string Handle = "";
        public string Name = "";

        // Which run this area belongs to.
        public int RunIndex = -1;

        public List<IList<Lay.LayPt>> Outline = new List<IList<Lay.LayPt>>();
        public List<IList<Lay.LayPt>> Field = new List<IList<Lay.LayPt>>();
        public double MmPerUnit = 1;
        public bool TrueSize = true;
        /// <summary>
        /// Stays -1 until set.
        /// </summary>
        public int StartEdge = -1;
        public List<Lay.LayPt[]> Followed;
        public List<KeyValuePair<Lay.LayPt[], int>> FollowedKinds;
        public List<KeyValuePair<Lay.LayPt[], bool>> FollowEdges;
        public List<Lay.LayPt> FollowCorners;
    }

    /// <summary>One ring around a field: its boundaries, and where its
    /// courses meet them.</summary>
    public sealed class LayCanvasRing
    {
        public LaySpec Spec;
        public readonly List<IList<Lay.LayPt>> Lines = new List<IList<Lay.LayPt>>();
        public readonly List<Lay.LayPt[]> Joints = new List<Lay.LayPt[]>();
    }

    /// <summary>One band along a line.</summary>
    public sealed class LayCanvasBand
    {
        public readonly List<LayPt[]> Pieces = new List<LayPt[]>();
        public readonly List<int> Kinds = new List<int>();
        public readonly List<IList<LayPt>> Inner = new List<IList<LayPt>>();
        public readonly List<KeyValuePair<LayPt, bool>> Marks = new List<KeyValuePair<LayPt, bool>>();
        public readonly List<LayPt[]> Going = new List<LayPt[]>();
        public string Words = "";
        public double DepthMm;
        public readonly List<LensSpot> Corners = new List<LensSpot>();
    }

    /// <summary>
    /// One shape on the floor — any kind — WITH its own standing.
    /// </summary>
    public sealed class LayCanvasShape
    {
        public int Index;
        public bool Going;
        public string Name = "";
        public LaySpec Spec;
        public LayPlace Place;
        public IList<LayPt> Loop = new List<LayPt>();
        public double MmPerUnit = 1;
        public readonly List<IList<LayPt>> Pieces = new List<IList<LayPt>>();
        public List<IList<LayPt>> FillLoops;
        public readonly List<LayCanvasRing> Rings = new List<LayCanvasRing>();
    }

    /// <summary>
    /// The whole scene — what the "just show me pieces" gesture reads
    /// from the document.
    /// </summary>
    public sealed class LayCanvasScene
    {
        public LayPart Part;
        public readonly List<LayCanvasArea> Areas = new List<LayCanvasArea>();
        public LayCanvasBand Band;
        public int LensStep;
        public List<LensSpot> LensSpots;
        public int Current = -1;

        public LayCanvasArea CurrentArea
        {
            get
            {
                // Returns null when Current is -1 or points past the end of Areas, so callers must
                // check before use.
                if (Current < 0 || Current >= Areas.Count) return null;
                return Areas[Current];
            }
        }

        public readonly List<LayChip> Chips = new List<LayChip>();
        public readonly List<LayCanvasShape> Shapes = new List<LayCanvasShape>();
        // Index of the picked shape — -1 for none.
        public int ShapePicked = -1;
        public bool Loupe = true;
        public readonly List<string> Notes = new List<string>();
        public LensSection Section;
    }
}
