using System;

namespace LandscapeSuite.Core.SetOut
{
    /// <summary>The points of one coordinate tag, in drawing units.</summary>
    public sealed class CoordTagGeom
    {
        public double AX, AY, AZ;        // the anchor
        public double WX, WY, WZ;        // the elbow: the anchor plus the leader along its bearing
        public double FX, FY, FZ;        // the elbow moved by the shift
        public double NX, NY, NZ;        // the dog-leg's end, off the elbow
        public double DX, DY, DZ;        // the dog-leg's direction, Side × the baseline
        public double Dog;               // the dog-leg's length
        public double BX, BY, BZ;        // the block's base
        /// <summary>
        /// Bhw shifts the block so the bubble's extent centre, not its insertion point, sits half a
        /// width past the dog-leg.
        /// </summary>
        public double Side, Bhw;         // ±1 and the bubble's half width less Side × its extent's centre
        public double Rotation;          // bearing of the baseline's X axis
    }

    public static class CoordLayGeom
    {
        /// <summary>
        /// The number of tags laid per batch, as reported by StepLine.
        /// </summary>
        public const int Batch = 100;

        /// <summary>
        /// Where the tag's points lie for an anchor, a leader bearing and length, a side, and
        /// the plane axes <paramref name="x"/> and <paramref name="y"/>.
        /// </summary>
        public static CoordTagGeom Plan(double ax, double ay, double az,           // the anchor
                                        double angle, double len, int side, double landing,
                                        double sessionDogleg,                      // used when no landing is given
                                        double[] x, double[] y,                    // the plane's axes
                                        double bubbleHalfW,                        // half the bubble's width
                                        double[] bubExt,                           // the bubble's extent: four numbers
                                        double shiftU, double shiftV)              // the shift along x and y
        {
            var g = new CoordTagGeom { AX = ax, AY = ay, AZ = az };
            // A zero or negative landing falls back to the session's dog-leg length.
            double dog = landing > 0 ? landing : sessionDogleg;
            // Any side of zero or more counts as east (+1).
            double s = side >= 0 ? 1 : -1;
            // An extent must have exactly four numbers, with X at indices 0 and 2; otherwise its
            // centre counts as 0.
            double mid = bubExt != null && bubExt.Length == 4 ? (bubExt[0] + bubExt[2]) / 2.0 : 0;
            g.Side = s;
            g.Dog = dog;
            g.Bhw = bubbleHalfW - s * mid;

            // The angle is measured in the plane of x and y, and both are taken to be unit length
            // and perpendicular.
            double c = Math.Cos(angle), sn = Math.Sin(angle);
            g.WX = ax + (x[0] * c + y[0] * sn) * len;
            g.WY = ay + (x[1] * c + y[1] * sn) * len;
            g.WZ = az + (x[2] * c + y[2] * sn) * len;
            g.FX = g.WX + x[0] * shiftU + y[0] * shiftV;
            g.FY = g.WY + x[1] * shiftU + y[1] * shiftV;
            g.FZ = g.WZ + x[2] * shiftU + y[2] * shiftV;
            // The dog-leg starts at the unshifted elbow W, while the block hangs off the shifted
            // point F.
            g.NX = g.WX + x[0] * dog * s;
            g.NY = g.WY + x[1] * dog * s;
            g.NZ = g.WZ + x[2] * dog * s;
            g.DX = x[0] * s;
            g.DY = x[1] * s;
            g.DZ = x[2] * s;
            // The block base lies past the dog-leg by the half width, on the chosen side.
            double reach = s * (dog + g.Bhw);
            g.BX = g.FX + x[0] * reach;
            g.BY = g.FY + x[1] * reach;
            g.BZ = g.FZ + x[2] * reach;
            g.Rotation = Math.Atan2(x[1], x[0]);
            return g;
        }

        /// <summary>The shift, along x and y, that a block drawn at the given base implies.</summary>
        public static void ShiftOf(double blockX, double blockY, double blockZ, CoordTagGeom g,
            double[] x, double[] y, out double u, out double v)
        {
            // ShiftOf is the reverse of the BX/BY/BZ step in Plan, so for the same x and y it
            // gives back shiftU and shiftV.
            double reach = g.Side * (g.Dog + g.Bhw);
            double dx = blockX - x[0] * reach - g.WX;
            double dy = blockY - x[1] * reach - g.WY;
            double dz = blockZ - x[2] * reach - g.WZ;
            // These projections are exact only when x and y are orthonormal.
            u = dx * x[0] + dy * x[1] + dz * x[2];
            v = dx * y[0] + dy * y[1] + dz * y[2];
        }

        /// <summary>True when the error is within 0.3 % of the length.</summary>
        public static bool Exact(double err, double len)
        {
            // The 1e-9 floor keeps a zero length from demanding a zero error. Example: a length of
            // 10 allows 0.03.
            return err <= Math.Max(len * 0.003, 1e-9);
        }

        /// <summary>The timing line of one batch of laid tags.</summary>
        public static string StepLine(int from, int to, long ms, int copied, int corrected, int native)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // At least 1, so an empty or reversed range cannot divide by zero.
            int n = Math.Max(1, to - from + 1);
            return "perf › coordinate tags · lay " + from.ToString(inv) + "–" + to.ToString(inv)
                + " · " + (ms / 1000.0).ToString("0.00", inv) + " s ("
                + ((double)ms / n).ToString("0", inv) + " ms a tag) · copied " + copied.ToString(inv)
                + " · corrected " + corrected.ToString(inv) + " · by the command " + native.ToString(inv);
        }
    }
}
