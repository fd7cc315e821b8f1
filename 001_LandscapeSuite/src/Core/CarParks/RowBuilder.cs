using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    // A whole row of a car park: the bays, the islands that break them up,
    // accessible bays grouped with their clear zones, and a row re-laid to
    // fit its line. There is no AutoCAD here, only the arithmetic.
    public static class RowBuilder
    {
        /// <summary>
        /// With no grid given, the row is laid centred between its ends rather than snapped to a
        /// grid.
        /// </summary>
        public static void Build(CarParkRow r, double a, double b, int every)
        {
            Build(r, a, b, every, double.NaN);
        }

        public static void Build(CarParkRow r, double a, double b, int every, double grid)
        {
            r.A = a;
            r.B = b;
            r.Slots = new List<CarParkSlot>();
            if (!double.IsNaN(grid))
            {
                // Stalls k0..k1 are the grid stalls whose fronts fit between the ends; k1 < k0
                // means none fit and the count is clamped to zero.
                GridRange(r, a, b, grid, out int k0, out int k1);
                var isle = EveryN(Math.Max(0, k1 - k0 + 1), every);
                for (int k = k0; k <= k1; k++)
                {
                    string t = isle[k - k0] ? "island" : "bay";
                    // Stall k's front starts at grid + k*W. Subtracting the lean bx here puts the
                    // stall's back edge, not its front, at that grid point.
                    double x = grid + k * r.W, bx = r.S * r.Lean;
                    r.Slots.Add(new CarParkSlot { T = t, Q = Para(r, x - bx, r.W, bx) });
                }
                SetEnds(r);
                return;
            }
            // The usable run leaves EndMin clear at each end and one lean's worth for the slanted
            // back edge. For example, a=0, b=30000, EndMin=500 and Lean=1000 give 28000.
            double usable = b - a - 2.0 * r.EndMin - r.Lean;
            // The 1e-9 keeps a run that is an exact multiple of W from losing a stall to rounding.
            // A negative run gives no stalls.
            int n = Math.Max(0, (int)Math.Floor(usable / r.W + 1e-9));
            // The spare length is split evenly between both ends. When the lean runs to the left
            // (S < 0), the fronts shift right by Lean so the backs stay inside the row.
            double left = a + r.EndMin + (usable - n * r.W) / 2.0 + (r.S < 0 ? r.Lean : 0.0);
            var isParkable = EveryN(n, every);
            for (int i = 0; i < n; i++)
            {
                // EveryN marks island positions, so true here means island despite the name.
                string t = isParkable[i] ? "island" : "bay";
                double x = left + i * r.W, bx = r.S * r.Lean;
                r.Slots.Add(new CarParkSlot { T = t, Q = Para(r, x, r.W, bx) });
            }
            SetEnds(r);
        }

        // Works out which stalls of a grid fall inside the row's ends. Stall
        // k sits k*W after the grid's origin.
        public static void GridRange(CarParkRow r, double a, double b, double grid,
            out int k0, out int k1)
        {
            // Clamping to the nearest whole stall uses ±1e-6 so a stall that lands exactly on a
            // limit still counts.
            double lo = a + r.EndMin, hi = b - r.EndMin;
            // A stall leaning right (S > 0) needs Lean clear on the left at its front, and a stall
            // leaning left needs it on the right.
            double minLeft = r.S > 0 ? lo + r.Lean : lo;
            double maxLeft = r.S > 0 ? hi - r.W : hi - r.W - r.Lean;
            k0 = (int)Math.Ceiling((minLeft - grid) / r.W - 1e-6);
            k1 = (int)Math.Floor((maxLeft - grid) / r.W + 1e-6);
        }

        // How many stalls the grid puts in the row.
        public static int GridCount(CarParkRow r, double a, double b, double grid)
        {
            GridRange(r, a, b, grid, out int k0, out int k1);
            return Math.Max(0, k1 - k0 + 1);
        }

        // The leftmost and the rightmost place a stall's front may start.
        public static double GridLeft(CarParkRow r, double a)
        {
            double lo = a + r.EndMin;
            return r.S > 0 ? lo + r.Lean : lo;
        }

        public static double GridRight(CarParkRow r, double b)
        {
            double hi = b - r.EndMin;
            return r.S > 0 ? hi - r.W : hi - r.W - r.Lean;
        }

        // One stall as a parallelogram: its front edge is w wide and its back
        // edge is shifted by the lean bx.
        static List<LayPt> Para(CarParkRow r, double x, double w, double bx)
        {
            // The corners run front-left, front-right, back-right, back-left. SetEnds reads
            // Q[0..3] in this order.
            return new List<LayPt> {
                new LayPt(x, r.Front), new LayPt(x + w, r.Front),
                new LayPt(x + w + bx, r.Back), new LayPt(x + bx, r.Back) };
        }

        // The end pieces between the row's two ends and its first and last
        // slots. There are none when the row has no slots.
        public static void SetEnds(CarParkRow r)
        {
            r.Ends = new List<List<LayPt>>();
            // An empty row gets no end pieces at all, not even zero-width ones.
            if (r.Slots.Count == 0) return;
            var s0 = r.Slots[0];
            var s1 = r.Slots[r.Slots.Count - 1];
            r.Ends.Add(new List<LayPt> {
                new LayPt(r.A, r.Front), s0.Q[0], s0.Q[3], new LayPt(r.A, r.Back) });
            r.Ends.Add(new List<LayPt> {
                s1.Q[1], new LayPt(r.B, r.Front), new LayPt(r.B, r.Back), s1.Q[2] });
        }

        // Re-lays a row from its items. While the items run past the row's
        // end, the last bay is dropped, along with any islands left trailing.
        // Returns how many bays were dropped, or -1 when the items still
        // don't fit.
        public static int Relay(CarParkRow r, List<RowItem> items)
        {
            if (r.Slots.Count == 0) return 0;
            // The first slot's front-left stays fixed, and everything is re-laid rightward from
            // it.
            double left = r.Slots[0].Q[0].X;
            // The right limit keeps Lean clear only when stalls lean right, matching GridRight.
            double rightEnd = r.B - r.EndMin - (r.S > 0 ? r.Lean : 0.0);
            int removed = 0;
            // The total is recomputed on each pass because items shrink inside the loop.
            Func<double> total = () => { double t = 0; foreach (var it in items) t += it.W; return t; };
            while (items.Count > 0 && left + total() > rightEnd + 1e-6)
            {
                int cut = -1;
                for (int i = items.Count - 1; i >= 0; i--)
                    if (items[i].T == "bay") { cut = i; break; }
                // If no bay is left to drop and the items still overflow, the loop stops, and the
                // check below returns -1.
                if (cut < 0) break;
                items.RemoveAt(cut);
                removed++;
                while (items.Count > 0 && items[items.Count - 1].T == "island") items.RemoveAt(items.Count - 1);
            }
            // When -1 is returned, r.Slots and the ends are left unchanged, but items may already
            // have lost bays.
            if (left + total() > rightEnd + 1e-6) return -1;
            double x = left;
            double bx = r.S * r.Lean;
            r.Slots = new List<CarParkSlot>();
            foreach (var it in items)
            {
                var z = new CarParkSlot { T = it.T, Q = Para(r, x, it.W, bx) };
                // Parts are laid from the item's own left edge and are expected to sum to its
                // width.
                if (it.Parts != null)
                {
                    double px = x;
                    z.Parts = new List<CarParkSlot>();
                    foreach (var p in it.Parts)
                    {
                        z.Parts.Add(new CarParkSlot { T = p.T, Q = Para(r, px, p.W, bx) });
                        px += p.W;
                    }
                }
                r.Slots.Add(z);
                x += it.W;
            }
            SetEnds(r);
            return removed;
        }

        // The accessible bays of a band. Each one has its clear zone on the
        // side asked, which is Right by default. Unless sharing is switched
        // off (AccZoneShare), two bays in a pair share the one zone between
        // them.
        public static List<RowItem> AccParts(int n, double sin, CarParkProfile p)
        {
            return AccParts(n, sin, p, null);
        }

        public static List<RowItem> AccParts(int n, double sin, CarParkProfile p,
            CarParkSpec spec)
        {
            var parts = new List<RowItem>();
            double zone = spec == null || spec.AccZoneMm < 0 ? p["acc_zone"] : spec.AccZoneMm;
            string side = spec == null || string.IsNullOrEmpty(spec.AccZoneSide) ? "Right" : spec.AccZoneSide;
            bool share = spec == null || spec.AccZoneShare;
            // Widths along the row are divided by the sine of the stall angle, so a square-on
            // width of 2400 at 30° becomes 4800.
            double acc = p.BayW / sin, zn = zone / sin;
            Action plain = () => {
                if (zn > 0 && (side == "Left" || side == "Both")) parts.Add(new RowItem("zone", zn));
                parts.Add(new RowItem("acc", acc));
                if (zn > 0 && (side == "Right" || side == "Both")) parts.Add(new RowItem("zone", zn));
            };
            // With no zone, or sharing off, every bay gets its own zone or zones, as plain() lays
            // them.
            if (!share || zn <= 0)
            {
                for (int j = 0; j < n; j++) plain();
                return parts;
            }
            for (int j = 0; j < n; j += 2)
            {
                // An odd last bay has no partner, so it is laid alone with its own zones.
                if (j + 1 >= n) { plain(); break; }
                // When both sides are asked, the pair also keeps a zone at each
                // of its outer ends.
                if (side == "Both") parts.Add(new RowItem("zone", zn));
                parts.Add(new RowItem("acc", acc));
                parts.Add(new RowItem("zone", zn));
                parts.Add(new RowItem("acc", acc));
                if (side == "Both") parts.Add(new RowItem("zone", zn));
            }
            return parts;
        }

        // Widens each zone so the run up to its end lands on a multiple of w.
        // The first bay's left stays put. Returns the run's length.
        public static double OnGrid(List<RowItem> parts, double w)
        {
            double x = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                double s = parts[i].W;
                // A w of 1 or less turns the snapping off.
                if (parts[i].T == "zone" && w > 1)
                {
                    // Each zone ends at the next multiple of w at or past its natural end. For
                    // example, with x=2400, s=1200 and w=2500, the zone becomes 2600, so its end
                    // lands on 5000.
                    s = Math.Ceiling((x + s) / w - 1e-6) * w - x;
                    parts[i] = new RowItem("zone", s);
                }
                x += s;
            }
            // The last zone is grown too, so the whole run ends on a multiple
            // and whatever follows starts on one.
            if (w > 1 && parts.Count > 0)
            {
                double t = Math.Ceiling(x / w - 1e-6) * w;
                // Gaps of 1 or less are ignored as rounding. The run only ends on a multiple when
                // it holds at least one zone.
                if (t - x > 1) {
                    int i = parts.FindLastIndex(q => q.T == "zone");
                    if (i >= 0) {
                        parts[i] = new RowItem("zone", parts[i].W + t - x);
                        x = t;
                    }
                }
            }
            return x;
        }

        // How many bays, not counting islands, a row of length len holds
        // when endMin is kept clear at each end.
        public static int BayCount(double len, int every, double endMin, double w)
        {
            // This matches Build's count without the lean, so it can differ from a built row by
            // one stall.
            int s = Math.Max(0, (int)Math.Floor((len - 2.0 * endMin) / w + 1e-9));
            var isle = EveryN(s, every);
            int n = 0;
            foreach (bool b in isle) if (!b) n++;
            return n;
        }

        public static bool[] EveryN(int slots, int every)
        {
            var isle = new bool[Math.Max(0, slots)];
            // Every slot is a bay when every is zero or less, or when the row holds no more than
            // every slots.
            if (every <= 0 || slots <= every) return isle;
            int f = 1;
            int half = (slots - 1) / 2;
            if (half < 1) return isle;
            while (f < half && slots / (f + 1) > every) f++;
            int reps = slots - f, g = f + 1;
            int baseN = reps / g, extra = reps % g;
            int index = 0;
            for (int i = 0; i < g; i++)
            {
                // The reps bays are split across g runs. The integer difference spreads the
                // remainder evenly, for example 10 bays over 3 runs gives 3, 3, 4.
                index += baseN + ((i + 1) * extra / g - i * extra / g);
                // An island follows every run except the last, so the row never ends in an island.
                if (i < g - 1 && index < slots) { isle[index]=true; index++; }
            }
            return isle;
        }
    }
}
