using System;
using System.Globalization;

namespace LandscapeSuite.Annotation {
    /// <summary>
    /// Moves a saved gap or corridor setting from a factor of the tag's text height into absolute units of Size. A saved value that
    /// still equals the old stored default counts as never changed, so it adopts the default in force instead of being converted.
    /// </summary>
    public static class TagMigration {
        /// <summary>2 × factor × the tag's text height.</summary>
        public static double GapFromMargin(double factor, double textMm) {
            // Worked example: a saved factor of 0.6 with 2.5 mm text gives a gap of 2 × 0.6 × 2.5
            // = 3.0 mm.
            return 2.0 * factor * textMm;
        }

        /// <summary>factor × the tag's text height.</summary>
        public static double CorridorFromFactor(double factor, double textMm) {
            // Worked example: a saved factor of 1.0 with 2.5 mm text gives a corridor of 2.5 mm.
            return factor * textMm;
        }

        /// <summary>The gap rule, by pipeline.</summary>
        public static Rule GapOf(bool hatch) {
            // Only the old default differs by pipeline; both pipelines share the same new default
            // and conversion.
            return new Rule { OldDefault = hatch ? 0.6 : 0.25, NewDefault = 2.0, Convert = GapFromMargin };
        }

        /// <summary>The corridor rule, by pipeline.</summary>
        public static Rule CorridorOf(bool hatch) {
            return new Rule { OldDefault = 1.0, NewDefault = 2.5, Convert = CorridorFromFactor };
        }

        /// <summary>
        /// The value the search reads, settled: the job's new value, then the job's old factor if it was changed, then the library's
        /// new value, then the library's old factor if it was changed, then the default in force. A missing or non-positive text height
        /// converts at 2.5.
        /// </summary>
        public static double Resolve(string jobNew, string jobOld, string libNew, string libOld, Rule r, double textMm) {
            // The order of the four checks is the precedence: a job value of either kind beats any
            // library value, and a new value beats an old factor at the same level.
            double v;
            if (Num(jobNew, out v)) {
                return v;
            }

            // An old factor equal to its stored default falls through rather than converting, so
            // the next level or the new default decides.
            if (Num(jobOld, out v) && Decided(v, r)) {
                return r.Convert(v, textMm > 0 ? textMm : 2.5);
            }

            if (Num(libNew, out v)) {
                return v;
            }

            if (Num(libOld, out v) && Decided(v, r)) {
                return r.Convert(v, textMm > 0 ? textMm : 2.5);
            }

            // Reached when nothing usable is stored, or when every old factor found still equals
            // its old default.
            return r.NewDefault;
        }

        /// <summary>Whether the saved value moves: an unchanged value is "adopt the default", never "keep what was there".</summary>
        private static bool Decided(double v, Rule r) {
            // The 1e-9 tolerance lets a factor that round-tripped through text still count as
            // unchanged.
            return Math.Abs(v - r.OldDefault) > 1e-9;
        }

        private static bool Num(string s, out double v) {
            v = 0;
            // Parsing is culture-invariant, so "0,6" does not read as 0.6. Negative, NaN-free
            // infinite and blank values count as absent, and zero is accepted as a real value.
            return !string.IsNullOrWhiteSpace(s)
                && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && v >= 0.0 && !double.IsInfinity(v);
        }

        /// <summary>One setting's migration: what an unchanged saved value means, and how to read a changed one.</summary>
        public sealed class Rule {
            /// <summary>The factor a save stores when the value was never moved — its own stored default, by pipeline.</summary>
            public double OldDefault;

            /// <summary>The value when nothing is stored at all.</summary>
            public double NewDefault;

            /// <summary>factor and the tag's text height -> units of Size.</summary>
            public Func<double, double, double> Convert;
        }
    }

    /// <summary>
    /// A string's width the way the scene draws it: measured with a DBText in the given text style, or estimated when the style
    /// cannot be measured. Keyed by style, size and string.
    /// </summary>
    public static class TextMetrics {
        private static readonly System.Collections.Generic.Dictionary<string, double> _widths = new System.Collections.Generic.Dictionary<string, double>();

        /// <summary>
        /// A string's width the way the scene draws it. <paramref name="styleId"/> names the style; a null id leaves the text's
        /// default style.
        /// </summary>
        public static double Width(Autodesk.AutoCAD.DatabaseServices.ObjectId styleId, double h, string s) {
            // Empty text or a near-zero height has no width and is neither measured nor cached.
            if (string.IsNullOrEmpty(s) || h <= 1e-9) {
                return 0;
            }

            // Height is rounded to four decimals in the key, so heights closer than 0.0001 share
            // one cached width.
            string key = styleId.ToString() + "|" + h.ToString("0.####") + "|" + s;
            double memo;
            // The lock is released while measuring, so two threads may measure the same key; the
            // last write simply wins.
            lock (_widths) {
                if (_widths.TryGetValue(key, out memo)) {
                    return memo;
                }
            }

            double measured = -1;

            // A real DBText in the real style, measured across its geometric extents.
            bool resolvable = false;
            try {
                // Any failure to check the style is treated as unmeasurable and leads to the
                // estimate.
                resolvable = LandscapeSuite.Core.FontGuard.Resolvable(styleId);
            } catch {
                resolvable = false;
            }

            if (resolvable) {
                try {
                    using (var dt = new Autodesk.AutoCAD.DatabaseServices.DBText()) {
                        if (!styleId.IsNull) {
                            dt.TextStyleId = styleId;
                        }

                        dt.Height = h;
                        dt.TextString = s;
                        Autodesk.AutoCAD.DatabaseServices.Extents3d e = dt.GeometricExtents;
                        measured = e.MaxPoint.X - e.MinPoint.X;
                    }
                } catch {
                    measured = -1;
                }
            }

            // A style that cannot be measured gets an estimated average advance per character.
            double fallback = s.Length * h * 0.62;
            // A zero, negative, NaN or infinite measurement is replaced by the estimate. The
            // estimate is cached under the same key, so a style that becomes measurable later
            // still returns the estimate until Clear.
            if (measured <= 1e-9 || double.IsNaN(measured) || double.IsInfinity(measured)) {
                // Worked example: 10 characters at height 2.5 give an estimate of 10 × 2.5 × 0.62
                // = 15.5.
                measured = fallback;
            }

            lock (_widths) {
                _widths[key] = measured;
            }

            return measured;
        }

        /// <summary>The widest of several lines, by <see cref="Width"/>.</summary>
        public static double WidestOf(Autodesk.AutoCAD.DatabaseServices.ObjectId styleId, double h, params string[] lines) {
            double most = 0;
            // A null array gives 0, and so does a list made only of empty strings, because most
            // starts at 0.
            if (lines == null) {
                return 0;
            }

            for (int i = 0; i < lines.Length; i++) {
                double w = Width(styleId, h, lines[i]);
                if (w > most) {
                    most = w;
                }
            }

            return most;
        }

        public static void Clear() {
            lock (_widths) {
                _widths.Clear();
            }
        }
    }
}
