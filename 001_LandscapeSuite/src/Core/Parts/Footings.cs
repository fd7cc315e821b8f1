using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Parts
{
    /// <summary>The ground under anything an installer fixes, entered once and read everywhere else.</summary>
    public sealed class Ground
    {
        /// <summary>FALSE when the suite has no area under this spot — an empty board is not a paving.</summary>
        public bool Known;
        public bool Paved;
        /// <summary>True when the covering is a yielding, impact-absorbing surface.</summary>
        public bool Soft;
        /// <summary>The area's own name, for the procedure.</summary>
        public string Where = "";
        public string Handle = "";

        /// <summary>Every layer of the ground, the surface first. The concrete base among them is where a
        /// fixed object is anchored, and everything above it is the bed it was laid on.</summary>
        public List<GroundLayer> Layers = new List<GroundLayer>();

        /// <summary>A ground the suite knows nothing about.</summary>
        public static Ground Unknown()
        {
            return new Ground();
        }

        /// <summary>The index of the concrete base below the top layer — or -1 when there is none.</summary>
        public int BaseIndex
        {
            get
            {
                // The search starts at 1, so a concrete top layer is never the base. A base must
                // have a bed above it.
                for (int i = 1; i < Layers.Count; i++)
                    if (Layers[i].Concrete) return i;
                return -1;
            }
        }

        /// <summary>True when the ground has a concrete base below its top layer that a fixed object can be
        /// anchored into.</summary>
        public bool HasBase
        {
            get { return BaseIndex > 0; }
        }

        /// <summary>The depth of a paving's bed: the layers above the concrete base, or the top two layers
        /// when there is no base. 0 when the ground is not paved or has no layers.</summary>
        public double PavingBedMm
        {
            get
            {
                if (!Paved || Layers.Count == 0) return 0;
                int b = BaseIndex;
                // With layers 30 paver, 40 sand and 150 concrete, the base index is 2 and the bed
                // is 70. With no base, the bed is the top two layers (or the only one).
                int n = b > 0 ? b : Math.Min(2, Layers.Count);
                double sum = 0;
                // A negative layer depth counts as 0.
                for (int i = 0; i < n; i++) sum += Math.Max(0, Layers[i].Mm);
                return sum;
            }
        }

        /// <summary>The layers the bed depth comes from, in the numbers a man checks it by.</summary>
        public string PavingBedWords
        {
            get
            {
                if (!Paved || Layers.Count == 0) return "";
                int b = BaseIndex;
                int n = b > 0 ? b : Math.Min(2, Layers.Count);
                var parts = Layers.Take(n).Select(l => (l.Name ?? "").Trim() + " " + Footings.Mm(l.Mm)).ToArray();
                // The total is shown only for more than one layer, for example "Paver 30 + Sand 40
                // = 70".
                return string.Join(" + ", parts) + (n > 1 ? " = " + Footings.Mm(PavingBedMm) : "");
            }
        }
    }

    /// <summary>One layer of an area's ground, measured off the drawing.</summary>
    public sealed class GroundLayer
    {
        public double Mm;
        /// <summary>True for the CONCRETE base a fixed object stands in, and anchors into.</summary>
        public bool Concrete;
        public string Name = "";

        public GroundLayer()
        {
        }

        public GroundLayer(string name, double mm, bool concrete)
        {
            Name = name ?? "";
            Mm = mm;
            Concrete = concrete;
        }
    }

    /// <summary>One area of ground: its loops, outer boundary and holes, and the layers laid there.</summary>
    public sealed class GroundArea
    {
        /// <summary>Every loop, outer or hole, in drawing order.</summary>
        public List<List<LayPt>> Loops = new List<List<LayPt>>();
        public bool Paved;
        /// <summary>True when the suite lays this area as a yielding, impact-absorbing surface.</summary>
        public bool Soft;
        /// <summary>The area's own name, so the procedure can say where the numbers came from.</summary>
        public string Where = "";
        public string Handle = "";

        /// <summary>Every layer of the ground the suite laid there, the surface first.</summary>
        public List<GroundLayer> Layers = new List<GroundLayer>();

        public double MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue;
        public double Area;

        /// <summary>Record the bounds of every loop and the AREA of the largest one, once Loops is in.</summary>
        public void Seal()
        {
            foreach (List<LayPt> l in Loops)
                foreach (LayPt p in l)
                {
                    if (p.X < MinX) MinX = p.X;
                    if (p.Y < MinY) MinY = p.Y;
                    if (p.X > MaxX) MaxX = p.X;
                    if (p.Y > MaxY) MaxY = p.Y;
                }
            // Area is the largest loop's absolute area, whatever its winding, and At uses it to
            // rank overlapping areas.
            Area = Loops.Count == 0 ? 0 : Loops.Max(l => Math.Abs(Shoelace(l)));
        }

        /// <summary>True when the point is ON the area — inside the outer boundary and OUTSIDE every
        /// hole (the even-odd rule).</summary>
        public bool Holds(LayPt p)
        {
            // Until Seal has run, MinX is larger than MaxX, so every point is rejected here. Seal
            // must follow filling Loops.
            if (p.X < MinX || p.X > MaxX || p.Y < MinY || p.Y > MaxY) return false;
            bool inside = false;
            foreach (List<LayPt> loop in Loops)
                if (loop.Count >= 3 && LayMath.Inside(loop, p)) inside = !inside;
            return inside;
        }

        private static double Shoelace(List<LayPt> l)
        {
            double a = 0;
            // The shoelace sum pairs each point with the one before it, wrapping from the last
            // point to the first.
            for (int i = 0, j = l.Count - 1; i < l.Count; j = i++) a += l[j].X * l[i].Y - l[i].X * l[j].Y;
            return a / 2.0;
        }
    }

    /// <summary>One fixed thing's footing — a ROOT into a concrete footing, the PADS or ANCHORS under a
    /// SURFACE bolt, or an IN-GROUND set — decided from the way it is fixed and the ground it stands on.</summary>
    public sealed class Footing
    {
        /// <summary>The way this one kind is put down, from its KIND alone.</summary>
        public FixWay Way;

        /// <summary>The mark's own root depth, and the depth the root is drawn to.</summary>
        public double RootMm;
        public double RootDrawnMm;
        /// <summary>A root's concrete footing depth: one and a half times the drawn root.</summary>
        public double FootDepthMm;

        /// <summary>A root's concrete footing width, square.</summary>
        public double FootWMm;

        /// <summary>The top of the concrete base, from finished level DOWN — the ground's bed depth.</summary>
        public double TopMm;
        /// <summary>The anchor's depth below finished level: the bed plus the fixed embed into the base.</summary>
        public double AnchorMm;

        /// <summary>The pads drawn under a surface bolt on a ground WITHOUT a concrete base.</summary>
        public int Pads;
        public double PadL, PadW, PadD;

        /// <summary>True when the ground's bed is deeper than a third of the root, so the extended root is
        /// asked for; and whether it is drawn.</summary>
        public bool NeedsExtended;
        public bool Extended;
        /// <summary>True when a surface bolt stands on known soft ground.</summary>
        public bool OnSoft;

        /// <summary>The concrete this one footing takes up, in m³ (0 where there is none).</summary>
        public double ConcreteM3;

        /// <summary>The kind's own id and display name.</summary>
        public string KindId = "";
        public string KindName = "";

        /// <summary>The one sentence the procedure writes about this footing.</summary>
        public string Words = "";
    }

    /// <summary>The one place a fixed thing's footing is decided, so every window that reads the same
    /// quantities reports the same numbers.</summary>
    public static class Footings
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>A figure in whole millimetres.</summary>
        public static string Mm(double v)
        {
            // Rounding uses .NET's default banker's rounding, so 2.5 gives "2".
            return Math.Round(v).ToString("0", Inv);
        }

        public const double AnchorEmbedMm = 120;
        // A pad's length is the given depth plus this.
        public const double PadExtraMm = 150;

        /// <summary>A pad's own width and depth, fixed.</summary>
        public const double PadWidthMm = 300;
        public const double PadDepthMm = 200;

        /// <summary>How much deeper an extended root is drawn than the mark's number.</summary>
        public const double RootDepthFactor = 1.5;

        public const double ExtendedRootFactor = 1.5;

        /// <summary>The extended root is asked for when the bed is deeper than the root divided by this.</summary>
        public const double RootThirdDivisor = 3;

        /// <summary>How far an in-ground item is set below finished level.</summary>
        public const double InGroundSinkMm = 150;

        /// <summary>The blinding an in-ground item stands on.</summary>
        public const double BlindingMm = 100;

        /// <summary>How far wall anchor bolts go into the wall.</summary>
        public const double WallBoltMm = 100;

        /// <summary>The tag naming the kind a part was placed with.</summary>
        public const string TagOwnKind = "FX:";
        /// <summary>The tag carrying the kind's root depth.</summary>
        public const string TagRoot = "FR:";
        /// <summary>The tag naming what a cut must keep clear of.</summary>
        public const string TagKeep = "FK:";

        public const string Extended = "ext";

        public const string KeepRoot = "root";
        public const string KeepSoft = "soft";

        /// <summary>The way a catalog kind is fixed, from its id and form.</summary>
        public static FixWay WayOf(PartKind k)
        {
            if (k == null) return FixWay.None;
            // The ids "wall" and "none" decide the way before the form is looked at.
            if (string.Equals(k.Id, "wall", StringComparison.OrdinalIgnoreCase)) return FixWay.Wall;
            if (string.Equals(k.Id, "none", StringComparison.OrdinalIgnoreCase)) return FixWay.None;
            switch (k.Form)
            {
                case PartForm.Bolt: return FixWay.Surface;
                case PartForm.Root: case PartForm.Socket: return FixWay.Root;
                case PartForm.Strip: return FixWay.InGround;
                default: return FixWay.Free; // a solid or a decoration: it stands on its own
            }
        }

        /// <summary>The slot a shelf fixes its bottom with: the first Below slot that offers a Surface or
        /// Root kind.</summary>
        public static PartSlot FixSlotOf(Construction c)
        {
            var sh = c == null ? null : c.ShelfDef;
            if (sh == null) return null;
            // Only the first qualifying Below slot is used, even when several offer a fixing.
            return sh.Slots.FirstOrDefault(s => s.Role == PartRole.Below
                && s.Kinds.Any(k => WayOf(k) == FixWay.Root || WayOf(k) == FixWay.Surface));
        }

        /// <summary>THIS construction's own footing, read from the kind it carries and the mark's own
        /// numbers. NULL when the shelf fixes nothing.</summary>
        public static Footing For(Construction c, double depthMm, Ground g, bool extended, string ownKind = null)
        {
            var slot = FixSlotOf(c); if (slot == null) return null;
            // The kind the mark was placed with, when it names one in this slot; otherwise the slot's own.
            PartKind k = null;
            if (!string.IsNullOrEmpty(ownKind))
                k = slot.Kinds.FirstOrDefault(x => string.Equals(x.Id, ownKind, StringComparison.OrdinalIgnoreCase));
            // When the mark's own kind is missing or not offered by this slot, the construction's
            // current kind for the slot is used.
            if (k == null) k = c.KindOf(slot.Id);
            if (k == null) return null;
            // "R" feeds the root depth and "F" the footing width, both read from this slot.
            var f = For(WayOf(k), c.Num(slot.Id, "R"), c.Num(slot.Id, "F"), depthMm, g, extended);
            f.KindId = k.Id ?? "";
            f.KindName = k.Name ?? "";
            f.Words = WordsOf(f, g);
            return f;
        }

        /// <summary>The one place that reads WAY + ROOT/FOOT + GROUND into a footing.</summary>
        public static Footing For(FixWay way, double rootMm, double footMm, double depthMm, Ground g, bool extended)
        {
            // A null ground is treated as unknown ground, which is neither paved nor has a base.
            g = g ?? Ground.Unknown();
            var x = new Footing { Way = way, RootMm = Math.Max(0, rootMm) };
            double bed = g.PavingBedMm;
            switch (way)
            {
                case FixWay.Root:
                    // The extended root is asked for when the paved bed is deeper than a third of the root;
                    // when drawn, the root is one and a half times the mark's number.
                    x.NeedsExtended = g.Paved && x.RootMm > 0 && bed > x.RootMm / RootThirdDivisor + 1e-9;
                    x.Extended = extended;
                    // NeedsExtended only reports the test. The drawn depth follows the caller's
                    // flag alone.
                    x.RootDrawnMm = x.RootMm * (extended ? RootDepthFactor : 1);
                    // A footing width of 0 or less falls back to 300.
                    x.FootWMm = footMm > 0 ? footMm : 300;
                    x.FootDepthMm = x.RootDrawnMm * 1.5;
                    x.TopMm = bed;
                    // A drawn root of 600 gives a depth of 900, and a 300 × 300 × 900 footing is
                    // 0.081 m³.
                    x.ConcreteM3 = x.FootWMm * x.FootWMm * x.FootDepthMm / 1e9;
                    break;
                case FixWay.Surface:
                    // A concrete base: anchors bolt INTO it, no pad. No base: two pads.
                    x.OnSoft = g.Known && g.Soft;
                    // Anchors need a paved ground with a base. A base under unpaved ground still
                    // gets pads.
                    if (g.Paved && g.HasBase)
                    {
                        // A bed of 70 gives anchors 190 below finished level.
                        x.AnchorMm = bed + AnchorEmbedMm;
                    }
                    else
                    {
                        x.Pads = 2;
                        // A depth of 400 gives pads 550 long. Two pads of 550 × 300 × 200 come to
                        // 0.066 m³.
                        x.PadL = Math.Max(0, depthMm) + PadExtraMm;
                        x.PadW = PadWidthMm; x.PadD = PadDepthMm;
                        x.TopMm = bed;
                        x.ConcreteM3 = x.Pads * x.PadL * x.PadW * x.PadD / 1e9;
                    }
                    break;
                case FixWay.InGround:
                    // Set 150 below finished level on 100 of blinding.
                    x.TopMm = 150;
                    x.FootDepthMm = 100;
                    break;
            }
            return x;
        }

        /// <summary>One sentence a site hand can read: the way, the ground's own numbers beside the test
        /// they went through, the extended or standard root, the pads themselves.</summary>
        public static string WordsOf(Footing f, Ground g)
        {
            if (f == null) return "";
            g = g ?? Ground.Unknown();
            // Unknown ground, paved ground with its bed arithmetic and unpaved ground each get
            // their own wording.
            string where = !g.Known ? "the ground under it is not one of the suite's areas"
                : g.Paved ? (g.Where.Length > 0 ? g.Where + ": " : "") + g.PavingBedWords
                : (g.Where.Length > 0 ? g.Where : "a planting bed or a lawn") + " (not a paving)";
            // A fixed thing names its own footing, falling back on the way.
            string name = f.KindName.Length > 0 ? f.KindName : f.Way.ToString();
            switch (f.Way)
            {
                case FixWay.Root:
                    string w = name + " · root " + Mm(f.RootDrawnMm) + (f.Extended ? " (extended)" : "") + " into a footing " + Mm(f.FootWMm) + " × " + Mm(f.FootWMm) + " × " + Mm(f.FootDepthMm) + " · " + M3(f.ConcreteM3) + " m³ each · on " + where;
                    if (g.Paved && f.RootMm > 0)
                    {
                        double third = f.RootMm / RootThirdDivisor, bed = g.PavingBedMm;
                        // With root 600 and bed 250 the text reads "250 > 200". Otherwise the
                        // standard root is reported as "≤".
                        w += f.NeedsExtended
                            ? " · " + Mm(bed) + " > " + Mm(third) + " (a third of the " + Mm(f.RootMm) + " root): " + (f.Extended ? "the extended root is drawn" : "the extended root " + Mm(f.RootMm * RootDepthFactor) + ", footing " + Mm(f.RootMm * RootDepthFactor * RootDepthFactor) + " deep")
                            : " · " + Mm(bed) + " ≤ " + Mm(third) + " (a third of the " + Mm(f.RootMm) + " root): the standard root";
                    }
                    return w;
                case FixWay.Surface:
                    return f.Pads > 0
                        ? name + " · no concrete base: a pad per end, " + Mm(f.PadL) + " × " + Mm(f.PadW) + " × " + Mm(f.PadD) + " · " + M3(f.ConcreteM3) + " m³ · on " + where
                        : name + " · M12 anchors " + Mm(AnchorEmbedMm) + " into the concrete base (" + Mm(f.AnchorMm) + " below FFL), no pad · on " + where;
                case FixWay.InGround:
                    return name + " · set " + Mm(150) + " below FFL on " + Mm(100) + " blinding · on " + where;
                case FixWay.Free:
                    return name + " · stands on its own weight, no footing";
                case FixWay.Wall:
                    return name + " · a bracket, 2 × M12 " + Mm(WallBoltMm) + " into the wall; the wall has its own detail";
                default:
                    return name;
            }
        }

        static string M3(double v)
        {
            // Small volumes keep three decimals, so 0.081 shows as "0.081" while 0.25 shows as
            // "0.25".
            return v.ToString(v >= 0.1 ? "0.00" : "0.000", Inv);
        }

        public static Ground At(IList<GroundArea> areas, LayPt p)
        {
            GroundArea best = null;
            if (areas != null)
                foreach (var a in areas)
                    if (a != null && a.Holds(p) && (best == null || a.Area < best.Area)) best = a;
            if (best == null) return Ground.Unknown();
            // The layers are copied, so changes to the returned Ground never reach the area.
            return new Ground { Known = true, Paved = best.Paved, Soft = best.Soft, Where = best.Where ?? "", Handle = best.Handle ?? "",
                Layers = best.Layers.Select(l => new GroundLayer(l.Name, l.Mm, l.Concrete)).ToList() };
        }

        /// <summary>True when the name or the function says the layer is CONCRETE.</summary>
        public static bool IsConcrete(string name, string function)
        {
            // The match is a case-insensitive substring, so "Reinforced Concrete" and "concrete
            // slab" both count.
            return (name ?? "").IndexOf("concrete", StringComparison.OrdinalIgnoreCase) >= 0
                || (function ?? "").IndexOf("concrete", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
