/*
 * Turns a laying picture's plan-frame strokes and labels into world coordinates and gives each
 * kind of ink its colours. LayInkWorld.Of sends every stroke point through LayInkFrame.W, widening
 * a per-axis box as it goes, then copies each label with its right-hand axis turned by the label's
 * own angle about the frame's view direction. LayInkColours answers two separate questions for an
 * ink kind: the screen colour with alpha, and the drawing colour index. The overload taking a
 * packed rgb keeps the kind's alpha and replaces only its red, green and blue.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>
    /// Where a laying picture sits in the drawing: the plane normal and elevation that
    /// <see cref="LayViewFrame.FrameToWorld"/> takes a plan point off with, and the view
    /// direction and right-hand axis that labels are turned about.
    /// </summary>
    internal sealed class LayInkFrame
    {
        /// <summary>
        /// Normal starts as the Z axis and Elevation at zero, and both are handed unchanged to
        /// LayViewFrame.FrameToWorld for every point.
        /// </summary>
        public double[] Normal = new double[] { 0, 0, 1 };
        public double Elevation;
        public Vector3d ViewDir = Vector3d.ZAxis;
        public Vector3d Right = Vector3d.XAxis;
        /// <summary>
        /// Reads the three values FrameToWorld returns as X, Y and Z, in that order.
        /// </summary>
        public Point3d W(LayPt p)
        {
            double[] w = LayViewFrame.FrameToWorld(p, Normal, Elevation);
            return new Point3d(w[0], w[1], w[2]);
        }
    }

    /// <summary>
    /// The same picture in world coordinates: its strokes and texts, its extent in all three
    /// axes, taken over the strokes in the drawing's own axes, and the plane it was viewed along.
    /// </summary>
    internal sealed class LayInkWorld
    {
        public sealed class Stroke
        {
            public LayInk Ink;
            public Point3d[] Pts;
            public bool Closed;
            public bool Filled;
            /// <summary>
            /// -1 means the stroke has no colour of its own; LayInkColours.Of replaces the kind's
            /// colour only when this is zero or more.
            /// </summary>
            public int Rgb = -1;
        }
        public sealed class Label
        {
            public LayInk Ink;
            public Point3d At;
            public double H;
            public string Text;
            public int Rgb = -1;              // an overprint's own colour (true colour); -1 keeps the kind's
            public Vector3d Right = Vector3d.XAxis;
            /// <summary>
            /// Copied from the source label as it stands; nothing in this file reads it.
            /// </summary>
            public object Face = null;
            /// <summary>The width factor of the glyphs; 1 where the source names none.</summary>
            public double Width = 1.0;
            /// <summary>How far the glyphs lean off upright, in radians.</summary>
            public double Oblique;
        }
        public readonly List<Stroke> Strokes = new List<Stroke>();
        public readonly List<Label> Texts = new List<Label>();
        /// <summary>
        /// Only stroke points widen these bounds. A label anchor lying outside the strokes leaves
        /// them unchanged.
        /// </summary>
        public Point3d Min, Max;
        public Vector3d ViewDir = Vector3d.ZAxis;
        public Vector3d Right = Vector3d.XAxis;
        public static LayInkWorld Of(LayPicture p, LayInkFrame f)
        {
            var w = new LayInkWorld { ViewDir = f.ViewDir, Right = f.Right };
            // Starting each minimum at MaxValue and each maximum at MinValue lets the first point
            // seen set both ends on every axis.
            double mnx = double.MaxValue, mny = double.MaxValue, mnz = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue, mxz = double.MinValue;
            foreach (var st in p.Strokes)
            {
                var pts = new Point3d[st.Pts.Length];
                for (int j = 0; j < pts.Length; j++)
                {
                    pts[j] = f.W(st.Pts[j]);
                    // Each axis is tracked on its own, so the box stays aligned to the world axes
                    // even when the picture's plane is tilted.
                    mnx = System.Math.Min(mnx, pts[j].X); mny = System.Math.Min(mny, pts[j].Y); mnz = System.Math.Min(mnz, pts[j].Z);
                    mxx = System.Math.Max(mxx, pts[j].X); mxy = System.Math.Max(mxy, pts[j].Y); mxz = System.Math.Max(mxz, pts[j].Z);
                }
                // Closed, Filled and Rgb carry over unchanged, and Ink is kept so the colour can
                // be looked up later.
                w.Strokes.Add(new Stroke { Ink = st.Ink, Pts = pts, Closed = st.Closed, Filled = st.Filled, Rgb = st.Rgb });
            }
            foreach (var lb in p.Labels)
            {
                // A label that is not turned keeps the frame's right-hand axis. If the rotation
                // throws, the label also falls back to this unturned axis.
                var r = f.Right;
                // A turned label turns about the view direction.
                if (System.Math.Abs(lb.TurnDeg) > 1e-9)
                    try { r = f.Right.RotateBy(lb.TurnDeg * System.Math.PI / 180.0, f.ViewDir); } catch { }
                // A width factor of zero or below falls back to 1. For example, a source factor of
                // 0 gives Width 1, while 0.8 stays 0.8.
                w.Texts.Add(new Label { Ink = lb.Ink, At = f.W(lb.At), H = lb.Height, Text = lb.Text, Rgb = lb.Rgb, Right = r, Face = lb.Face,
                    Width = lb.WidthFactor > 0 ? lb.WidthFactor : 1.0, Oblique = lb.ObliqueRad });
            }
            // mnx can only exceed mxx when no stroke point was seen, either because there are no
            // strokes or because every stroke has no points. The box then becomes the unit cube
            // from the origin.
            if (mnx > mxx) { mnx = mny = mnz = 0; mxx = mxy = mxz = 1; } // an ink that drew nothing still takes a frame to be laid
            w.Min = new Point3d(mnx, mny, mnz);
            w.Max = new Point3d(mxx, mxy, mxz);
            return w;
        }
    }

    /// <summary>
    /// Which colour a piece of ink is: its screen colour with alpha, and the colour index
    /// it takes in the drawing.
    /// </summary>
    internal static class LayInkColours
    {
        /// <summary>
        /// The rgb value is unpacked as 0xRRGGBB. For example, 0x336699 gives r 51, g 102 and b
        /// 153, with alpha left at the kind's value. A negative rgb leaves all four channels as the
        /// kind's own.
        /// </summary>
        public static void Of(LayInk k, int rgb, out byte r, out byte g, out byte b, out byte alpha)
        {
            Of(k, out r, out g, out b, out alpha);
            if (rgb >= 0) { r = (byte)((rgb >> 16) & 255); g = (byte)((rgb >> 8) & 255); b = (byte)(rgb & 255); }
        }

        /// <summary>The colour index a piece of ink takes in the drawing.</summary>
        public static short Aci(LayInk k)
        {
            // The index is chosen independently of the screen colour in the other Of. Kinds that
            // are not listed here, such as Joint or every Lens kind, fall through to 9.
            switch (k)
            {
                case LayInk.Hit: case LayInk.HitFill: return 7;     // white
                case LayInk.HitKey: return 250;
                case LayInk.Cut:
                case LayInk.Sliver:
                case LayInk.SliverCross:  return 33;
                case LayInk.Taper:        return 202;
                case LayInk.EdgeOn:
                case LayInk.StartEdge:
                case LayInk.ShapeLit:
                case LayInk.ChipRim:      return 152;
                case LayInk.OutlineLit:
                case LayInk.ChipText:
                case LayInk.Numbers:      return 7;        // white
                case LayInk.Grain:
                case LayInk.JointDim:
                case LayInk.TintLit:
                case LayInk.TintDim:
                case LayInk.BandGoing:
                case LayInk.BandDim:      return 8;
                case LayInk.Band:
                case LayInk.BandEdge:     return 32;
            }
            return 9;
        }

        /// <summary>The screen colour of a piece of ink, with its alpha.</summary>
        public static void Of(LayInk k, out byte r, out byte g, out byte b, out byte alpha)
        {
            // Alpha starts fully opaque, and only the cases that set it are see-through. For
            // example, TintLit draws at 110 out of 255 and TintDim at 80.
            alpha = 255;
            switch (k)
            {
                case LayInk.Joint:        r = 143; g = 163; b = 182; break;
                case LayInk.Grain:        r = 111; g = 130; b = 148; break;
                case LayInk.OutlineLit:   r = 230; g = 230; b = 230; break;
                case LayInk.OutlineDim:   r = 154; g = 163; b = 171; break;
                case LayInk.TintLit:      r = 58; g = 70; b = 82; alpha = 110; break;
                case LayInk.TintDim:      r = 43; g = 49; b = 56; alpha = 80; break;
                case LayInk.Cut:          r = 201; g = 168; b = 106; alpha = 200; break;
                case LayInk.Sliver:       r = 201; g = 168; b = 106; alpha = 230; break;
                case LayInk.SliverCross:  r = 122; g = 96; b = 54; break;
                case LayInk.Taper:        r = 150; g = 132; b = 182; alpha = 170; break;
                case LayInk.Band:         r = 150; g = 112; b = 68; alpha = 150; break;
                case LayInk.BandDim:      r = 104; g = 98; b = 90; alpha = 70; break;
                case LayInk.JointDim:     r = 84; g = 98; b = 112; break;
                case LayInk.BandEdge:     r = 232; g = 214; b = 176; break;
                case LayInk.BandInner:    r = 208; g = 214; b = 220; break;
                case LayInk.BandGoing:    r = 125; g = 134; b = 144; break;
                case LayInk.EdgeOn:       r = 47; g = 92; b = 143; break;
                case LayInk.EdgeOff:      r = 143; g = 163; b = 182; break;
                case LayInk.Corner:       r = 156; g = 192; b = 230; break;
                case LayInk.StartEdge:    r = 72; g = 128; b = 188; break;
                case LayInk.Shape:        r = 176; g = 176; b = 176; break;
                case LayInk.ShapeLit:     r = 72; g = 128; b = 188; break;
                case LayInk.ChipBack:     r = 31; g = 37; b = 44; alpha = 235; break;
                case LayInk.ChipRim:      r = 72; g = 128; b = 188; break;
                case LayInk.ChipText:     r = 230; g = 230; b = 230; break;
                case LayInk.Words:        r = 154; g = 163; b = 171; break;
                case LayInk.Numbers:      r = 230; g = 230; b = 230; break;
                case LayInk.LensBack:     r = 31; g = 38; b = 45; alpha = 250; break;
                case LayInk.LensRim:
                case LayInk.LensRing:
                case LayInk.LensLeader:   r = 207; g = 214; b = 220; break;
                case LayInk.LensTint:     r = 58; g = 70; b = 82; alpha = 200; break;
                case LayInk.LensJoint:    r = 143; g = 163; b = 182; break;
                case LayInk.LensGrain:    r = 111; g = 130; b = 148; break;
                case LayInk.LensCut:      r = 201; g = 168; b = 106; alpha = 220; break;
                case LayInk.LensSliver:   r = 201; g = 168; b = 106; alpha = 240; break;
                case LayInk.LensSliverCross: r = 122; g = 96; b = 54; break;
                case LayInk.LensTaper:    r = 150; g = 132; b = 182; alpha = 200; break;
                case LayInk.LensBand:     r = 150; g = 112; b = 68; alpha = 200; break;
                case LayInk.LensBandEdge: r = 232; g = 214; b = 176; break;
                case LayInk.LensEdge:     r = 230; g = 230; b = 230; break;
                case LayInk.LensStart:    r = 72; g = 128; b = 188; break;
                case LayInk.LensShape:    r = 176; g = 176; b = 176; break;
                case LayInk.PaperBack:    r = 250; g = 250; b = 248; break;
                case LayInk.PaperInk:     r = 0; g = 0; b = 0; break;
                case LayInk.SectionBand:  r = 220; g = 214; b = 200; break;
                case LayInk.SectionHatch: r = 60; g = 60; b = 60; break;
                case LayInk.SectionLine:  r = 20; g = 20; b = 20; break;
                case LayInk.SectionGround: r = 196; g = 184; b = 160; break;
                case LayInk.Hit:
                case LayInk.HitFill:      r = 255; g = 255; b = 255; break;
                case LayInk.HitKey:       r = 17; g = 22; b = 27; alpha = 180; break;
                // Any ink kind not named above is drawn in an opaque mid grey.
                default: r = 200; g = 200; b = 200; break;
            }
        }
    }
}
