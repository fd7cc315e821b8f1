using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The build-up: the pavement as a CROSS-SECTION, drawn to a scale.
    ///
    /// Stack the layers up in the order given, dimension each one, label it, and
    /// show the subgrade below with break marks. Every size here is worked out in
    /// PAPER millimetres and turned into model units through the scale factor, so
    /// the column prints the same size at any scale.
    ///
    /// Membranes are layers drawn as a line: they sit on the boundary above the
    /// next band and are labelled like any other layer.
    /// </summary>
    public static class BuildUpSection
    {
        /// <summary>
        /// The scale a drawing is printed at when none is given: 1:10.
        /// </summary>
        public const double DefaultScale = 10.0;

        /// <summary>
        /// The column's drawn WIDTH, in PAPER millimetres — a fixed paper size, so
        /// the column doesn't grow with the drawing scale.
        /// </summary>
        public const double StripPaperMm = 120.0;

        /// <summary>
        /// The text height on the drawing, in PAPER millimetres. Sized in paper
        /// space, it is the same size at 1:5 and 1:10.
        /// </summary>
        public const double TextPaperMm = 2.5;

        /// <summary>
        /// How far apart two labels sit on the paper, so two thin layers can't print
        /// their text on top of each other. Paper millimetres.
        /// </summary>
        public const double LabelPitchPaperMm = 4.0;

        /// <summary>The depth of the ground band under the column, PAPER mm.</summary>
        public const double GroundPaperMm = 6.0;

        /// <summary>
        /// The hatch repeat, in PAPER millimetres, for a layer that doesn't set its
        /// own hatch scale.
        /// </summary>
        public const double AutoRepeatPaperMm = 2.5;

        /// <summary>A label gap, in PAPER millimetres.</summary>
        public const double LabelGapPaperMm = 6.0;

        /// <summary>
        /// How far the dimension lines sit from the column, PAPER mm. Offsets, tick
        /// and break are PAPER millimetre sizes like every other on the drawing, so
        /// they hold one size at any scale.
        /// </summary>
        public const double DimOffsetPaperMm = 8.0;
        /// <summary>
        /// Twice DimOffsetPaperMm, so the total dimension sits outside the per-layer ones.
        /// </summary>
        public const double TotalOffsetPaperMm = 16.0;
        public const double TickPaperMm = 1.2;

        /// <summary>The size of the break marks at the ends of the ground band.</summary>
        public const double BreakPaperMm = 3.0;

        /// <summary>
        /// A membrane has no thickness for anything to work out — it's a line, and
        /// the line is 0.35mm wide on the paper unless the layer says otherwise.
        /// It's scaled by the drawing scale.
        /// </summary>
        public const double MembraneDefaultPaperMm = 0.35;


        /// <summary>The hatch on the ground band below the column: the AutoCAD ACAD.PAT soil pattern.</summary>
        public const string GroundPattern = "EARTH";

        /// <summary>The number as it appears in a label and on a dimension.</summary>
        public static string Number(double mm, string unit) => FurnitureShapes.Show(mm, unit);

        /// <summary>
        /// What a layer says: its thickness and its name. A membrane says its name
        /// and that it is a line; a layer with no name is called "Layer".
        /// </summary>
        public static string LabelText(SectionLayer l, string unit)
        {
            // A null layer gets an empty label rather than throwing.
            if (l == null) return "";
            string name = (l.Name ?? "").Trim();
            // A membrane shows no thickness, since it has none to show.
            if (l.Membrane)
                return (name.Length > 0 ? name : "Membrane") + " (a line)";
            return Number(l.ThicknessMm, unit) + " " + (name.Length > 0 ? name : "Layer");
        }

        /// <summary>
        /// A HATCH SCALE for a band. If the layer carries its OWN hatch scale it wins
        /// outright: ScaleMm ÷ mm-per-unit. Every other layer gets a 2.5mm-PAPER
        /// repeat, scaled by the factor and divided by the pattern's own repeat
        /// (`period`, in drawing units) where that is known.
        /// </summary>
        public static double HatchScale(SectionLayer l, double factor, double mmPerU, double period)
        {
            // Guards the division below against zero or negative units per millimetre.
            if (mmPerU <= 1e-12) mmPerU = 1.0;
            // A layer's own ScaleMm is converted by mmPerU only. It ignores the drawing scale, so
            // it prints at a different size at 1:5 and 1:20.
            if (l != null && l.ScaleMm > 0)
                return l.ScaleMm / mmPerU;          // the layer's own hatch mark, where it has one
            double legacy = AutoRepeatPaperMm * factor;   // 2.5mm on paper
            // The negated test also sends a NaN period to the fallback, not just zero or negative
            // values.
            if (!(period > 1e-9)) return legacy;
            // With a factor of 10 and a pattern period of 5, the 2.5mm paper repeat gives 25 model
            // units, so the hatch scale is 25 ÷ 5 = 5.
            return legacy / period;
        }

        /// <summary>
        /// Sizes the column, PAPER space first. factor = model units per paper
        /// millimetre at the given scale: it is where every drawn size comes from.
        ///
        /// `periodOf` answers a pattern's repeat spacing in MODEL units (the
        /// library, via the caller), so the column's hatch runs to the period
        /// rather than to a constant. Without it — or for a pattern it doesn't
        /// know — a pattern falls back to the 2.5mm-paper repeat.
        /// </summary>
        public static Plan Make(System.Collections.Generic.IList<SectionLayer> layers, double den, double mmPerU, string unit,
                                Func<string, double> periodOf = null)
        {
            if (layers == null)
                return null;
            // A zero or negative scale denominator would give a useless factor, so it falls back
            // to 1:10.
            if (den <= 0)
                den = DefaultScale;
            if (mmPerU <= 1e-12)
                mmPerU = 1.0;

            // A missing unit defaults to "mm" for the numbers on labels and dimensions. It does
            // not change how thicknesses are converted, which uses mmPerU alone.
            Plan p = new Plan { Den = den, MmPerU = mmPerU, Unit = string.IsNullOrEmpty(unit) ? "mm" : unit };
            // Every drawn size below is a paper-mm constant times this factor. If the factor were
            // 10, the strip would be 1200 units wide and the text 25 units high.
            p.Factor = Ink.FactorFor(den, mmPerU);                  // model units per paper mm
            p.Length = BuildUpSection.StripPaperMm * p.Factor;      // a fixed PAPER width: it doesn't grow with the drawing
            p.TextHeight = BuildUpSection.TextPaperMm * p.Factor;   // stays 2.5mm on the paper at any scale

            Func<string, double> period = delegate(string s)
            {
                if (string.IsNullOrEmpty(s) || periodOf == null) return 0.0;
                // A failing lookup counts as an unknown period (0), so HatchScale falls back to
                // the fixed paper repeat instead of aborting the whole section.
                try { return periodOf(s); } catch { return 0.0; }
            };

            double depth = 0;
            double depthMm = 0;
            int bands = 0;
            List<SectionLayer> pending = new List<SectionLayer>();   // membranes waiting for the band below them

            foreach (SectionLayer l in layers)
            {
                if (l == null)
                    continue;
                if (l.Membrane)
                {
                    // A membrane has no depth of its own. It waits here until the next drawn band
                    // fixes its Y at that band's top, so a membrane listed first lands at Y = 0.
                    pending.Add(l);
                    continue;
                }
                // A zero or negative thickness would give a band with no height or an inverted
                // one. It is skipped with a note, and any waiting membranes carry on to the next
                // band.
                if (l.ThicknessMm <= 0)
                {
                    p.Notes.Add((l.Name ?? "a layer") + " has no thickness — not drawn.");
                    continue;
                }
                // Thickness is in millimetres, while the column is in model units. With 1000 mm
                // per unit, a 150 mm layer is 0.15 units deep.
                double h = l.ThicknessMm / mmPerU;
                // Waiting membranes sit on the top of this band.
                foreach (SectionLayer m in pending) p.Membranes.Add(MembraneAt(m, depth, p));
                pending.Clear();
                Band band = new Band
                {
                    Layer = l,
                    X0 = 0,
                    X1 = p.Length,
                    YTop = depth,
                    YBottom = depth - h,
                    AngleDeg = l.AngleDeg
                };
                if (!string.IsNullOrWhiteSpace(l.Pattern))
                {
                    band.Pattern = l.Pattern.Trim();
                    band.PatternScale = HatchScale(l, p.Factor, mmPerU, period(band.Pattern));
                }
                else
                    p.Notes.Add((l.IsItem ? "Layer 1 (" + (l.Name ?? "the piece") + ")" : (l.Name ?? "a layer")) + " has no section hatch — drawn plain.");
                p.Bands.Add(band);
                // Y runs downward from 0 at the top of the column, so depth is never positive.
                // Each band's top is the previous band's bottom, which leaves no gap and no
                // overlap.
                depth -= h;
                // The total is summed from the millimetre thicknesses, not from the model depth,
                // so the total dimension reads exactly the sum of the layer numbers.
                depthMm += l.ThicknessMm;
                bands++;
            }

            // Membranes after the last band, or in a stack with no band at all, sit on the bottom
            // of the stack, which is the ground line.
            foreach (SectionLayer m in pending) p.Membranes.Add(MembraneAt(m, depth, p));

            // A stack of membranes alone still returns a plan, with zero depth and no total
            // dimension. Only a stack with nothing drawable returns null.
            if (bands == 0 && p.Membranes.Count == 0)
                return null;

            // Depth is stored positive, while the drawing coordinates below stay negative.
            p.Depth = -depth;
            p.DepthMm = depthMm;
            p.GroundLine = new Line { X0 = 0, X1 = p.Length, Y = depth };
            // The subgrade below the lowest band, same x-range as the column —
            // a 6 paper mm band under the line.
            p.Ground = new Band
            {
                X0 = 0,
                X1 = p.Length,
                YTop = depth,
                YBottom = depth - BuildUpSection.GroundPaperMm * p.Factor,
                Pattern = BuildUpSection.GroundPattern,
                PatternScale = HatchScale(null, p.Factor, mmPerU, period(BuildUpSection.GroundPattern))
            };

            // Break marks — a zig-zag line at each end, from the top of the column to the bottom of the ground band.
            double gTop = 0.0, gBot = p.Ground.YBottom;
            // The ends of the break line overshoot the top of the column and the bottom of the
            // ground band by 1.5 paper mm. The zig-zag spans one BreakPaperMm either side of the
            // middle.
            double kink = 1.5 * p.Factor, drop = BuildUpSection.BreakPaperMm * p.Factor;
            foreach (double bx in new[] { 0.0, p.Length })
            {
                // The middle is taken over the whole height, column plus ground band, so it does
                // not depend on which layer lies there.
                double mid = (gTop + gBot) / 2;
                // Twelve numbers make six x,y points: down the edge, a jog left and a jog right of
                // drop/2, then down to below the ground.
                p.Breaks.Add(new[]
                {
                    bx, gTop + kink, bx, mid + drop, bx - drop / 2, mid + drop / 3, bx + drop / 2, mid - drop / 3,
                    bx, mid - drop, bx, gBot - kink
                });
            }

            // Labels — reading from the top of the stack, each one at the middle of
            // its band (or on its membrane line), stepped DOWN at least a fixed
            // pitch below the one above so the text does NOT COLLIDE.
            List<KeyValuePair<double, SectionLayer>> anchors = new List<KeyValuePair<double, SectionLayer>>();
            foreach (Band b in p.Bands)
                anchors.Add(new KeyValuePair<double, SectionLayer>((b.YTop + b.YBottom) / 2, b.Layer));
            foreach (Line m in p.Membranes)
                anchors.Add(new KeyValuePair<double, SectionLayer>(m.Y, m.Layer));
            // Sorts anchors by Y, highest first, so the stepping below runs from the top of the
            // stack downwards. List.Sort is not stable, so a membrane and a band midpoint at the
            // same Y may come out in either order.
            anchors.Sort(delegate(KeyValuePair<double, SectionLayer> a, KeyValuePair<double, SectionLayer> b) { return b.Key.CompareTo(a.Key); });

            double labelGapMin = BuildUpSection.LabelPitchPaperMm * p.Factor;
            double prevTextY = double.PositiveInfinity;
            double anchorX = p.Length - BuildUpSection.DefaultScale * p.Factor;
            double elbowX = p.Length + 3.0 * p.Factor;
            double textX = p.Length + 6.0 * p.Factor;
            foreach (KeyValuePair<double, SectionLayer> a in anchors)
            {
                // Math.Min only ever moves text down: a label stays level with its anchor unless
                // that would bring it within one pitch of the label above. With a factor of 1 and
                // anchors at -10 and -12, the second text drops to -14.
                double textY = Math.Min(a.Key, prevTextY - labelGapMin);
                p.Labels.Add(new Label { Text = LabelText(a.Value, p.Unit), AnchorX = anchorX, AnchorY = a.Key, ElbowX = elbowX, TextX = textX, TextY = textY });
                prevTextY = textY;
            }

            // Dimensions: each layer, and the total — placed PAPER mm outside the
            // column (so they hold a readable size at any scale), which is the
            // convention a building drawing uses: dimensions live outside the
            // things they measure.
            double dimX = -BuildUpSection.DimOffsetPaperMm * p.Factor;
            foreach (Band b in p.Bands)
                p.Dims.Add(new Dim { X = dimX, Y0 = b.YTop, Y1 = b.YBottom, Text = Number(b.Layer.ThicknessMm, p.Unit) });
            // With no bands there is no depth to dimension, so the total is added only when at
            // least one band was drawn.
            if (p.Bands.Count > 0)
                p.Dims.Add(new Dim { X = -BuildUpSection.TotalOffsetPaperMm * p.Factor, Y0 = 0, Y1 = depth, Text = Number(depthMm, p.Unit), Total = true });

            return p;
        }

        /// <summary>
        /// A membrane is nothing to lay down, work out or dimension — it is the
        /// LINE: drawn where it sits, in its linetype. Its width is PAPER mm,
        /// scaled with everything else.
        /// </summary>
        private static Line MembraneAt(SectionLayer m, double y, Plan p)
        {
            // A zero or negative width falls back to 0.35 paper mm, which is then scaled like
            // everything else.
            double w = m.WidthPaperMm > 0 ? m.WidthPaperMm : BuildUpSection.MembraneDefaultPaperMm;
            // A null linetype becomes an empty string, which means BYLAYER.
            return new Line { Layer = m, X0 = 0, X1 = p.Length, Y = y, Linetype = (m.Linetype ?? "").Trim(), Width = w * p.Factor };
        }

        /// <summary>
        /// The linetype scale a membrane line needs to read the same at every
        /// scale: through the drawing scale in model space, or 1 ÷ LTSCALE when
        /// paper-space linetype scaling is on.
        /// </summary>
        public static double LinetypeScale(bool psltscale, double ltscale, double den, double mmPerU)
        {
            if (ltscale <= 1e-12) ltscale = 1.0;
            // With PSLTSCALE on, the viewport already scales the linetype by the drawing scale, so
            // only LTSCALE is cancelled. Otherwise the drawing scale is applied here. A zero
            // LTSCALE is treated as 1 to avoid dividing by zero.
            return psltscale ? 1.0 / ltscale : Ink.FactorFor(den <= 0 ? DefaultScale : den, mmPerU) / ltscale;
        }

        /// <summary>The scale, as it is written on the drawing: "1:10", "1:5".</summary>
        public static string ScaleWord(double den) => "1:" + den.ToString("0.##", Inv);

        /// <summary>The scales the form offers.</summary>
        public static readonly double[] Scales = new[] { 5.0, 10.0, 20.0 };

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// One layer of the stack, in MODEL units, with its hatch pattern and scale.
        /// </summary>
        public sealed class Band
        {
            public SectionLayer Layer;
            /// <summary>
            /// Positive as long as YTop is above YBottom, which the build guarantees for thickness
            /// &gt; 0.
            /// </summary>
            public double Depth { get { return YTop - YBottom; } }
            public double X0;           // MODEL units
            public double X1;
            public double YTop;
            public double YBottom;
            /// <summary>
            /// An empty pattern leaves the band unhatched.
            /// </summary>
            public string Pattern = "";     // the hatch rides only if non-empty
            public double PatternScale = 1.0;   // MODEL units, already factored
            public double AngleDeg;     // hatch angle
        }

        public sealed class Line
        {
            public SectionLayer Layer;
            public double X0;           // MODEL units
            public double X1;
            public double Y;
            public double Width;        // MODEL units — the line's own width when the host has one
            public string Linetype = "";    // a MEMBRANE rides as the line itself (BYLAYER when this is empty)
        }

        /// <summary>Text with a dogleg leader from a point on the column's right.</summary>
        public sealed class Label
        {
            public double AnchorX;      // where the fine line starts — inside the column
            public double AnchorY;
            public double ElbowX;       // the dogleg's horizontal leg
            public double TextX;
            public double TextY;
            public string Text = "";
        }

        public sealed class Dim    // a building-style dimension set at the column edge
        {
            public double X;            // MODEL units
            public double Y0;
            public double Y1;
            public string Text = "";
            public bool Total;          // the overall depth, not one layer's
        }

        public sealed class Plan
        {
            public double Den;
            public double MmPerU;
            public double Factor;       // model units per paper mm
            public double Length;       // MODEL units, as drawn
            public double Depth;        // MODEL units, below the top of the column
            /// <summary>
            /// This is summed from ThicknessMm and is not divided by mmPerU.
            /// </summary>
            public double DepthMm;      // the overall depth, in the project's length units
            public double TextHeight;   // MODEL units, as drawn (2.5mm paper × factor)
            public Line GroundLine;
            public Band Ground;         // the subgrade band
            public string Unit = "mm";
            public readonly List<Band> Bands = new List<Band>();
            public readonly List<Line> Membranes = new List<Line>();
            public readonly List<double[]> Breaks = new List<double[]>();   // the wiggle, x,y pairs
            public readonly List<Label> Labels = new List<Label>();
            public readonly List<Dim> Dims = new List<Dim>();
            public readonly List<string> Notes = new List<string>();
        }
    }
}
