/*
 * Plain data for drawn plant symbols: points, branches, fronds, leaves and pads, all gathered in
 * PresForm. The only behaviour is PresForm.WithOutline. It copies with MemberwiseClone, which is
 * shallow, so every other array and list is shared between a copy and its source.
 */
using System.Collections.Generic;

namespace LandscapeSuite.Core.Presentation
{
    public struct Pt
    {
        public double X, Y;
        public Pt(double x, double y) { X = x; Y = y; }
    }
    public sealed class PresBranch
    {
        public Pt[] Path;
        /// <summary>
        /// A new branch has a weight of 1 unless it is set.
        /// </summary>
        public double Weight = 1;
    }
    public sealed class PresFrond
    {
        /// <summary>
        /// Mid and Body are separate point runs. Leaflets starts empty rather than null, so callers
        /// can add to it at once.
        /// </summary>
        public Pt[] Mid, Body;
        public List<Pt[]> Leaflets = new List<Pt[]>();
    }
    public sealed class PresLeaf
    {
        public Pt[] Blade, Mid, Spine;
        public int Whorl;
    }
    public sealed class PresPad
    {
        public double X, Y, R, Notch;
        public Pt[] Outline;
        public List<Pt[]> Veins = new List<Pt[]>(), Shade = new List<Pt[]>();
    }

    /// <summary>The worked-out shapes of one plant symbol. WithOutline gives a
    /// copy on a new outline, and a new inner outline when one is given or
    /// there was none.</summary>
    public sealed class PresForm
    {
        public string Key;
        public Pt[] Outline, Inner;
        public double[][] Clusters;
        public List<PresBranch> Branches;
        public List<PresFrond> Fronds;
        public double PalmCentre;
        public Pt[] Spiral;
        public bool Hatch;
        public List<Pt[]> Tendrils;
        public double[][] Leaflets;
        public double[] Patch;
        public bool Dense;
        public double[][] Gaps;
        public List<Pt[]> Strands;
        public List<PresLeaf> Leaves;
        public double[][] Culms;
        public bool SpiralIsSkeleton;
        public bool DotCentre;
        public bool NoCentre;
        /// <summary>
        /// Lists such as Branches, Fronds and Pads are not copied, so changing one through the copy
        /// also changes the original. A null inner keeps the old Inner when there was one.
        /// </summary>
        public PresForm WithOutline(Pt[] outline, Pt[] inner) { var c = (PresForm)MemberwiseClone(); c.Outline = outline; if (inner != null || Inner == null) c.Inner = inner; return c; }
        /// <summary>
        /// Unlike the other flags, this one starts true.
        /// </summary>
        public bool HalfHatch = true;
        public List<PresPad> Pads;
        public double[] Flower;
    }
}
