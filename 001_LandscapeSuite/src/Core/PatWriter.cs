using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Writes an AutoCAD .pat hatch pattern from the lines the user drew.
    /// Format (AutoCAD's own, one family):   *NAME, description   /   angle, x, y, dx, dy [, dash...]
    /// A negative dash draws a gap; no dashes gives a solid line. x, y is a point a line passes through;
    /// dx, dy is the offset between lines, along and across the line's direction.
    /// Angles in the file are degrees; x/y are paper units at the pattern scale.
    /// </summary>
    public static class PatWriter
    {
        public sealed class Line
        {
            /// <summary>One family of parallel lines: direction, where one line passes, and the offset
            /// between lines.</summary>
            public double Angle;    // radians
            public double BaseX, BaseY;
            public double OffsetX, OffsetY;
            /// <summary>Dash lengths in paper units. Empty means a solid line.</summary>
            public double[] Dashes = new double[0];
        }

        /// <summary>The whole .pat text, given the lines and the scale/extra angle the user chose.
        /// Returns null when there is nothing to write.</summary>
        public static string Text(string name, IList<Line> lines, double patternScale, double patternAngleRadians)
        {
            if (string.IsNullOrEmpty(name) || lines == null || lines.Count == 0) return null;
            // A zero or near-zero scale falls back to 1 so the divisions below never divide by
            // zero; a negative scale acts as its positive.
            double s = Math.Abs(patternScale) > 1e-12 ? Math.Abs(patternScale) : 1.0;
            var sb = new StringBuilder();
            // Rows end in CRLF; Read splits on '\n' and trims, so it accepts this text as well as
            // LF-only text.
            sb.Append("*").Append(SafeName(name)).Append(", written by Landscape Suite from the drawing\r\n");
            // Rotating by minus the pattern angle takes drawing-frame points into the pattern's
            // frame; Read rotates by plus the angle to undo it.
            double fromX = Math.Cos(-patternAngleRadians), fromY = Math.Sin(-patternAngleRadians);
            foreach (var l in lines)
            {
                if (l == null) continue;
                // Angles are not wrapped here; Deg folds them into [0, 360) when the row is
                // printed.
                double ang = l.Angle - patternAngleRadians;          // the line's own angle relative to the pattern
                var bx = (l.BaseX * fromX - l.BaseY * fromY) / s;    // the origin point, in the pattern's frame
                var by = (l.BaseX * fromY + l.BaseY * fromX) / s;
                var ox = (l.OffsetX * fromX - l.OffsetY * fromY) / s;
                var oy = (l.OffsetX * fromY + l.OffsetY * fromX) / s;
                // Projecting the offset onto the line's direction gives the file's dx (shift along
                // the line) and dy (spacing across it); for a 0-radian line these are just ox and
                // oy.
                double id = ox * Math.Cos(ang) + oy * Math.Sin(ang);     // and the offset turned onto that angle:
                double iy = -ox * Math.Sin(ang) + oy * Math.Cos(ang);    // size along it, spacing across it
                sb.Append(N(Deg(ang))).Append(", ")
                  .Append(N(bx)).Append(",").Append(N(by)).Append(", ")
                  .Append(N(id)).Append(",").Append(N(iy));
                // Dashes scale by 1/s like the points, so a pattern drawn at scale 2 stores
                // half-length dashes and prints full length when hatched at 2.
                foreach (var d in l.Dashes ?? new double[0])
                    sb.Append(", ").Append(N(d / s));
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>The lines in a .pat text, in the drawing's own frame. Skips comment lines and the header,
        /// and rows that do not parse. Null when no line was read.</summary>
        public static List<Line> Read(string patText, double patternScale, double patternAngleRadians)
        {
            if (string.IsNullOrEmpty(patText)) return null;
            double s = Math.Abs(patternScale) > 1e-12 ? Math.Abs(patternScale) : 1.0;
            double cosA = Math.Cos(patternAngleRadians), sinA = Math.Sin(patternAngleRadians);
            var lines = new List<Line>();
            bool pattern = false;
            foreach (string raw in patText.Split('\n'))
            {
                string row = raw.Trim();
                // A semicolon starts a comment row in the .pat format.
                if (row.Length == 0 || row[0] == ';') continue;
                if (row[0] == '*')
                {
                    // Only the first pattern in the text is read - stop at the next header.
                    if (pattern) break;
                    pattern = true;
                    continue;
                }
                string[] parts = row.Split(',');
                // A row needs angle, x, y, dx and dy; fewer fields means it is not a line row and
                // it is skipped.
                if (parts.Length < 5) continue;
                var nums = new double[parts.Length];
                bool anyBad = false;
                for (int i = 0; i < parts.Length && !anyBad; i++)
                    anyBad = !double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out nums[i]);
                if (anyBad) continue;
                double ang = nums[0] * Math.PI / 180.0;
                // Spacings are along the line's own angle; move them back into the drawing's frame.
                double dx = nums[3] * Math.Cos(ang) - nums[4] * Math.Sin(ang);
                double dy = nums[3] * Math.Sin(ang) + nums[4] * Math.Cos(ang);
                var L = new Line
                {
                    Angle = ang + patternAngleRadians,
                    BaseX = (nums[1] * cosA - nums[2] * sinA) * s, BaseY = (nums[1] * sinA + nums[2] * cosA) * s,
                    OffsetX = (dx * cosA - dy * sinA) * s, OffsetY = (dx * sinA + dy * cosA) * s,
                    Dashes = new double[parts.Length - 5]
                };
                for (int i = 5; i < parts.Length; i++) L.Dashes[i - 5] = nums[i] * s;
                lines.Add(L);
            }
            return lines.Count == 0 ? null : lines;
        }

        /// <summary>The lines a .pat text holds, ready to hand to <see cref="SameLine"/>. When doubled, the text is
        /// read a second time turned a quarter turn and those lines are added. Null when nothing was read or the
        /// count is not the expected one.</summary>
        public static List<Line> LinesFor(string patText, double patternScale, double patternAngleRadians, bool doubled, int expected)
        {
            var hatch = Read(patText, patternScale, patternAngleRadians);
            if (hatch == null) return null;
            if (doubled)
            {
                // A doubled pattern is the same text laid again a quarter turn round, so its lines
                // are the single set read at angle + pi/2.
                var up = Read(patText, patternScale, patternAngleRadians + Math.PI / 2.0);
                if (up == null) return null;
                hatch.AddRange(up);
            }
            // A count other than expected gives null rather than a partial list, so callers never
            // compare against the wrong number of lines.
            return hatch.Count == expected ? hatch : null;
        }

        /// <summary>An angle turned into (-pi, pi].</summary>
        public static double Turn(double rad)
        {
            // C# % keeps the sign of the dividend, so r lies in (-2pi, 2pi) and one correction
            // brings it into (-pi, pi]; 3pi/2 becomes -pi/2.
            double r = rad % (2.0 * Math.PI);
            if (r <= -Math.PI) r += 2.0 * Math.PI; else if (r > Math.PI) r -= 2.0 * Math.PI;
            return r;
        }

        /// <summary>True when two lines have the same direction, offset and dashes, wherever their base point sits.</summary>
        public static bool SameLine(Line stored, Line read)
        {
            if (stored == null || read == null) return false;
            // Turn lets angles that differ by a whole turn, such as 0 and 2pi, count as the same
            // direction.
            if (Math.Abs(Turn(stored.Angle - read.Angle)) > 1e-6) return false;
            // The tolerance is relative to the larger offset component but never below 1e-6
            // absolute, so tiny offsets are not held to an impossible tolerance.
            double scale = Math.Max(1.0, Math.Max(Math.Abs(stored.OffsetX), Math.Abs(stored.OffsetY)));
            if (Math.Abs(stored.OffsetX - read.OffsetX) > 1e-6 * scale || Math.Abs(stored.OffsetY - read.OffsetY) > 1e-6 * scale) return false;
            double[] a = stored.Dashes ?? new double[0], b = read.Dashes ?? new double[0];
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (Math.Abs(a[i] - b[i]) > 1e-6 * Math.Max(1.0, Math.Abs(a[i]))) return false;
            return true;
        }

        /// <summary>Pattern names are capitals, digits, underscore and hyphen - anything else becomes an underscore.</summary>
        public static string SafeName(string name)
        {
            var sb = new StringBuilder();
            string t = (name ?? "").Trim().ToUpperInvariant();
            foreach (char c in t)
            {
                // The c < 128 test keeps out non-ASCII letters and digits, which also become
                // underscores.
                if (char.IsLetterOrDigit(c) && c < 128 || c == '_' || c == '-') sb.Append(c); else sb.Append('_');
            }
            return sb.ToString();
        }

        static double Deg(double rad)
        {
            double d = rad * 180.0 / Math.PI;
            // Adding 360 before the second % folds negative angles into [0, 360); -90 becomes 270.
            d = ((d % 360.0) + 360.0) % 360.0;
            // Floating error can leave a value just under 360; it is written as 0 so the same
            // direction always prints the same.
            if (Math.Abs(d - 360.0) < 1e-9) d = 0;
            return d;
        }
        static string N(double v)
        {
            // Values within 1e-10 of zero become 0 so rounding never prints a signed "-0".
            if (Math.Abs(v) < 1e-10) v = 0;
            return Math.Round(v, 8).ToString("0.########", CultureInfo.InvariantCulture);
        }
    }
}
