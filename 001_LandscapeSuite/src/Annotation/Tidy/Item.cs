/*
 * Plain data for the tidy layout: Pt and BoxD are value structs, and the grid-filed shapes
 * (bubbles as a disc or box, line segments and crowns) report their axis-aligned bounds through
 * Box. Item holds grid bookkeeping: a visit stamp so that one query reports an item once, and the
 * first cell it was filed under, which the parallel query uses. The other classes only hold
 * fields; Gp.With is their one method.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Annotation.Tidy
{
    // ----------------------------------------------------------------- model
    public struct Pt
    {
        public double X, Y;
        public Pt(double x, double y) { X = x; Y = y; }
    }


    public struct BoxD
    {
        /// <summary>
        /// No ordering is enforced here; BBoxOf fills X0 and Y0 with the minimums.
        /// </summary>
        public double X0, Y0, X1, Y1;
        public BoxD(double x0, double y0, double x1, double y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
    }


    internal abstract class Item
    {
        internal int Q; // visit marker for Grid.Near
        internal long Fi, Fj; // first grid cell the item is filed under
        /// <summary>
        /// Must give the minimum and maximum corners; Grid files the item under every cell this box
        /// touches.
        /// </summary>
        public abstract void Box(out double x0, out double y0, out double x1, out double y1);
    }


    internal sealed class Bub : Item
    {
        public double X, Y, HW, HH;
        public bool Round;
        public string Owner;

        /// <summary>A target's own disc: its place and its radius, owned by it.</summary>
        internal static Bub Of(Tgt t) { return new Bub { X = t.X, Y = t.Y, HW = t.R, HH = t.R, Round = true, Owner = t.Id }; }

        /// <summary>
        /// For a round bubble HH is ignored and HW serves on both axes.
        /// </summary>
        public override void Box(out double x0, out double y0, out double x1, out double y1)
        {
            x0 = X - HW;
            x1 = X + HW;
            y0 = Y - (Round ? HW : HH);
            y1 = Y + (Round ? HW : HH);
        }
    }


    internal sealed class Seg : Item
    {
        public Pt A, B;
        public string Owner;
        public bool Wire;
        public bool Stacked;
        public bool Arrow;

        /// <summary>
        /// An axis-parallel segment gets a box of zero width or height.
        /// </summary>
        public override void Box(out double x0, out double y0, out double x1, out double y1)
        {
            x0 = Math.Min(A.X, B.X);
            x1 = Math.Max(A.X, B.X);
            y0 = Math.Min(A.Y, B.Y);
            y1 = Math.Max(A.Y, B.Y);
        }
    }


    internal sealed class Crown : Item
    {
        public string Id;
        public double X, Y, R;

        /// <summary>
        /// The square that encloses the crown's circle.
        /// </summary>
        public override void Box(out double x0, out double y0, out double x1, out double y1)
        {
            x0 = X - R;
            x1 = X + R;
            y0 = Y - R;
            y1 = Y + R;
        }
    }


    internal sealed class SkT
    {
        public string Id;
        public string Code;
        public double X, Y;
        public List<Pt> Leader;
        public Pt Bend;
        public int Side;
        public Anc Anchor;
        public string Dir;
        public bool Hole;
        public bool Left;
        public bool Cross;
        public bool Changed;
        public bool Outside;
        public TTag Src;
        public BoxD? BB;
        public int Stack = -1;
    }


    internal sealed class Gp
    {
        public double Pitch;
        public double Stack;
        public double Tag;
        public double Crown;
        public string Name;
        public bool Inside;
        public bool Plants;
        public int Touch;

        /// <summary>
        /// Shallow copy through MemberwiseClone; only Touch differs, and the original is left
        /// unchanged.
        /// </summary>
        public Gp With(int touch)
        {
            var g = (Gp)MemberwiseClone();
            g.Touch = touch;
            return g;
        }
    }


    internal sealed class TRow
    {
        public double Ux, Uy;
        public double Size;
        public List<TidyTarget> Members = new List<TidyTarget>();
    }
}
