using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// What a section callout block is made of: the names of its dynamic parameters and the
    /// measures its grips need. Kept apart from the drawing code, so it runs without AutoCAD.
    /// </summary>
    public sealed class CalloutLook
    {
        /// <summary>The length the leader has when the distance is nothing.</summary>
        public double LineBase;

        public double Distance0;

        /// <summary>Paper units one unit of the distance parameter moves the leg by.</summary>
        public double Stretch = 1;

        /// <summary>The leader's direction, in block coordinates.</summary>
        public double LineDir = Math.PI;

        /// <summary>The way the look points, in block coordinates.</summary>
        public double LookDir = Math.PI / 2;

        /// <summary>A copy of this one.</summary>
        public CalloutLook Copy() { return (CalloutLook)MemberwiseClone(); }

        /// <summary>The callout's look, by name (Section, Section - Partial).</summary>
        public string Look = "";

        /// <summary>The names of the block's distance, angle and flip parameters.</summary>
        public string Distance = "";

        public string Angle = "";

        public string Flip = "";

        /// <summary>
        /// A callout needs a look name and a distance parameter; Pack writes no others.
        /// </summary>
        public bool Usable { get { return Look.Length > 0 && Distance.Length > 0; } }
    }

    public static class SectionCallout
    {
        public const string Section = "Section";
        public const string Partial = "Section - Partial";

        /// <summary>Where the office's and the project's callout looks are kept.</summary>
        public const string OfficeDynKey    = "anno_secmark_dyn";
        public const string ProjectDynKey = "pj_anno_secmark_dyn";

        /// <summary>The office's own call-out block, for the jobs they don't give one.</summary>
        public const string FallbackBlock = "LS-SECTION";

        /// <summary>What a drawing's own copy of a callout block is named for one scale.</summary>
        public static string CopyName(string officeBlock) { return officeBlock + " (LS Annotative)"; }

        /// <summary>One line per usable callout, its fields tab-separated.</summary>
        public static string Pack(IEnumerable<CalloutLook> looks)
        {
            // One callout per line, nine tab-separated fields in a fixed order that Unpack reads
            // by position. Numbers use "R" in the invariant culture so they read back to the same
            // double.
            return string.Join("\n",
                (looks ?? Enumerable.Empty<CalloutLook>())
                .Where(l => l != null && l.Usable)
                .Select(l => string.Join("\t",
                    l.Look, l.Distance, l.Angle ?? "", l.Flip ?? "",
                    F(l.LineBase), F(l.LineDir), F(l.LookDir), F(l.Distance0),
                    F(l.Stretch)))
                .ToArray());
        }

        /// <summary>One line per callout: name, distance word, pointer, flip, then the long leg, the leader line, the look and the measured distance.</summary>
        public static List<CalloutLook> Unpack(string text)
        {
            var kept = new List<CalloutLook>();
            foreach (var line in (text ?? "").Split('\n'))
            {
                var f = line.Split('\t');
                // Lines with fewer than eight fields, or no name or no distance word, are skipped.
                // An unreadable number reads as 0.
                if (f.Length < 8 || f[0].Length == 0 || f[1].Length == 0) continue;
                kept.Add(new CalloutLook { Look = f[0], Distance = f[1], Angle = f[2], Flip = f[3],
                    LineBase = D(f[4]), LineDir = D(f[5]), LookDir = D(f[6]), Distance0 = D(f[7]),
                    // Older lines carry no stretch, and read 1.
                    Stretch = f.Length > 8 && Math.Abs(D(f[8])) > 1e-12 ? D(f[8]) : 1 });
            }
            return kept;
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static readonly CalloutLook OfficeSection = new CalloutLook
        {
            Look = "Section", Distance = "Distance6", Angle = "Angle4", Flip = "Flip state2",
            LineBase = 7.07410, LineDir = Math.PI, LookDir = Math.PI / 2,
            Distance0 = 26.29890,
        };

        public static readonly CalloutLook OfficePartial = new CalloutLook
        {
            Look = "Section - Partial", Distance = "Distance7", Angle = "Angle5", Flip = "Flip state9",
            LineBase = 7.07410, LineDir = Math.PI, LookDir = Math.PI / 2,
            Distance0 = 26.29890,
        };

        /// <summary>The kept callout of that look, else a copy of the office's own.</summary>
        public static CalloutLook For(string look, IEnumerable<CalloutLook> kept)
        {
            var m = (kept ?? Enumerable.Empty<CalloutLook>())
                .FirstOrDefault(l => string.Equals(l.Look, look, StringComparison.OrdinalIgnoreCase));
            // A kept callout is returned as it is, so changes to it show in the kept list. The
            // office ones are returned as copies.
            if (m != null) return m;
            if (string.Equals(look, Section, StringComparison.OrdinalIgnoreCase)) return OfficeSection.Copy();
            if (string.Equals(look, Partial, StringComparison.OrdinalIgnoreCase)) return OfficePartial.Copy();
            return null;
        }

        public static double AngleFor(CalloutLook l, double dirInBlock)
        {
            // The angle parameter is the wanted direction less the leader's resting direction,
            // brought into [0, 2π).
            return Norm(dirInBlock - l.LineDir);
        }

        /// <summary>Paper units one unit of distance moves the leg, at drawing scale k.</summary>
        public static double PaperPerUnit(CalloutLook l, double k)
        {
            // Stretch divided by k: stretch 1 at k 2 gives 0.5 paper per unit. A zero stretch or a
            // zero k counts as 1.
            return (l == null || Math.Abs(l.Stretch) < 1e-12 ? 1 : l.Stretch)
                 / (k > 1e-12 ? k : 1);
        }

        public static double DistanceFor(CalloutLook l, double lengthPaper, double k)
        {
            // At least 0.5 paper units beyond the base. LineBase 7.0741, length 20, k 1 gives
            // 12.9259, and a length of 5 gives 0.5.
            return Math.Max(0.5, lengthPaper - l.LineBase) / PaperPerUnit(l, k);
        }

        public static double LengthFor(CalloutLook l, double distance, double k)
        {
            // The inverse of DistanceFor but with no lower bound, so a short distance can give a
            // leg shorter than the base plus 0.5.
            return l.LineBase + distance * PaperPerUnit(l, k);
        }

        /// <summary>
        /// How far the leg moves on paper per unit of distance, from a measured move — NaN
        /// where the step is nothing, and callers decide what that leaves alone.
        /// </summary>
        public static double StretchFrom(double movedPaper, double valueStep, double k)
        {
            if (Math.Abs(valueStep) < 1e-12) return double.NaN;    // no number to divide
            // Paper moved per unit of value, scaled back by k: 5 paper for a step of 10 at k 2
            // gives 1.
            return movedPaper / valueStep * (k > 1e-12 ? k : 1);
        }

        /// <summary>
        /// The leader's base length, from the far end's paper distance and the distance
        /// value it was set to.
        /// </summary>
        public static double LineBaseFrom(double farEndPaper, double value, double stretch, double k)
        {
            // Takes the leg the value accounts for off the far end, with the same zero guards as
            // PaperPerUnit.
            return farEndPaper - value * (Math.Abs(stretch) < 1e-12 ? 1 : stretch) / (k > 1e-12 ? k : 1);
        }

        /// <summary>Whether the callout must be flipped to look the way wanted.</summary>
        public static bool FlipFor(CalloutLook l, double angleValue, double wantLookInBlock)
        {
            var look = l.LookDir + angleValue;
            // A negative cosine means the turned look is more than 90° from the wanted one, so a
            // flip brings it nearer.
            return Math.Cos(wantLookInBlock - look) < 0;
        }

        /// <summary>The way the look points after a turn, flipped or not.</summary>
        public static double LookAfter(CalloutLook l, double angleValue, bool flipped)
        {
            double line = l.LineDir + angleValue, look = l.LookDir + angleValue;
            if (!flipped) return Norm(look);
            // A flip mirrors the look across the leader line: 2·line − look.
            return Norm(2 * line - look);
        }

        /// <summary>How many drawing units one paper unit is — 1 when either is unknown.</summary>
        public static double K(double paperUnits, double drawingUnits)
        {
            // Drawing units per paper unit. Zero or negative inputs give 1, so callers never
            // divide by zero.
            return paperUnits > 1e-12 && drawingUnits > 0 ? drawingUnits / paperUnits : 1;
        }

        /// <summary>
        /// A unit vector across the line from a to b — turned left, or right when side is
        /// negative.
        /// </summary>
        public static void LookVector(double ax, double ay, double bx, double by, int side,
                                     out double dx, out double dy)
        {
            var dxp = bx - ax; var dyp = by - ay;
            var n = Math.Sqrt(dxp * dxp + dyp * dyp);
            // Two equal points fall back to the x axis, giving (0, 1) when turned left.
            if (n < 1e-12) { dxp = 1; dyp = 0; n = 1; }
            dxp /= n; dyp /= n;
            dx = -dyp * (side >= 0 ? 1 : -1);
            dy = dxp * (side >= 0 ? 1 : -1);
        }

        /// <summary>
        /// Into [0, 2π). Values within 1e-12 below 2π snap to 0 so a full turn reads as none.
        /// </summary>
        public static double Norm(double a) { a %= (2 * Math.PI); if (a < 0) a += 2 * Math.PI; if (a >= 2 * Math.PI - 1e-12) a = 0; return a; }

        static double D(string s) { double v; return double.TryParse(s, NumberStyles.Float, Inv, out v) ? v : 0; }
        static string F(double v) { return v.ToString("R", Inv); }
    }
}
