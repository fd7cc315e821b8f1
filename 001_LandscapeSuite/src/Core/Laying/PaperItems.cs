/*
 * Holds one primitive to be drawn on paper: its kind, its vertices or hatch loops, its style and
 * its text attributes. Boxed turns these into an axis-aligned bounding box in X0..Y1. For text,
 * which has no vertices, it estimates the box from the text's length, height, rotation and
 * alignment. It returns the same instance, so a call can be chained after the fields are set.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Laying
{
    public sealed class PaperPrim
    {
        public PaperKind Kind;
        public LayPt[] Pts;        // Polyline/Hatch/Solid vertices
        public bool Closed;
        public double WeightMm;
        public int Rgb;
        public LayPt At;           // Text insertion, Block/Instance insertion
        public double Height;      // Text cap height
        public double RotDeg;
        public object Face;
        public double ObliqueRad;
        public System.Collections.Generic.List<System.Collections.Generic.IList<LandscapeSuite.Core.Lay.LayPt>> Loops;
        public System.Collections.Generic.List<LandscapeSuite.Core.Lay.PatFamily> Families;
        public double[] Dashes;
        // Geometry bounds, filled by Boxed().
        public double X0, Y0, X1, Y1;
        public int Order;
        public bool Mask;
        public bool Shx;
        public System.Collections.Generic.List<LtText> LtTexts;
        public int LtShapes;
        public int HAlign, VAlign;
        public bool Nested;
        public bool ByOwnLines;
        public double PatScale;
        public bool Laid;
        public double TileL, TileW;
        public bool Masked;
        public double SmallRunH;
        public double[] AnnoScales;
        public double AnnoPaperH;
        public LayPt XMid;
        public bool InDimension;
        public bool Foreign;
        internal System.Collections.Generic.List<LandscapeSuite.Core.Lay.LayPt[]> FillPieces;

        // Sets X0..Y1 from the points, the loops and, for text, the text's estimated box.
        public PaperPrim Boxed()
        {
            // Vertices and every non-null loop go into one list, so a hatch with several loops is
            // bounded by all of them.
            var cs = new System.Collections.Generic.List<LandscapeSuite.Core.Lay.LayPt>();
            if (Pts != null) { cs.AddRange(Pts); }
            if (Loops != null) { foreach (var l in Loops) { if (l != null) { cs.AddRange(l); } } }
            if (Kind == PaperKind.Text)
            {
                // A rough advance of 0.9 height per character, with at least one character.
                // Example: "AB" at height 2.5 and WidthFactor 1 gives 2 × 2.5 × 0.9 = 4.5. A width
                // factor of zero or less counts as 1.
                double adv = Math.Max(1, Text.Length) * Height * 0.9 * (WidthFactor > 0 ? WidthFactor : 1.0);
                double rt = RotDeg * Math.PI / 180.0;
                // by is bx turned a quarter turn counter-clockwise, so the box follows the rotated
                // baseline.
                LayPt bx = new LayPt(Math.Cos(rt), Math.Sin(rt)), by = new LayPt(-bx.Y, bx.X);
                // HAlign 0 starts the box at At, 1 centres it on At, and 2 ends it there.
                LayPt corner = At + bx * (-adv * HAlign / 2.0) + by * (-Height * LensPrint.UpShare(VAlign));
                cs.Add(corner);
                cs.Add(corner + bx * adv);
                cs.Add(corner + by * Height);
                cs.Add(corner + bx * adv + by * Height);
            }
            // With no points at all, the bounds collapse to the origin.
            if (cs.Count == 0) { X0 = Y0 = X1 = Y1 = 0; return this; }
            LayMath.Bounds(cs, out X0, out Y0, out X1, out Y1);
            return this;
        }
        public double WidthFactor = 1.0;
        public string Text = "";
        public string Font = "";
        public string Layer = "";  // the entity's layer
        public string Source = "";
        public string Xref = "";
        public string Pattern = "";
        public string ItemId = "";
        public string Item = "";
        public string XSource = "";
        public string OwnHandle = "";
    }
    /// <summary>
    /// One text piece carried by a linetype, with its rotation in radians.
    /// </summary>
    public sealed class LtText { public int Index; public double Height, RotRad, Ox, Oy; public bool Absolute, Shx; public string Text = "", Font = ""; }
}
