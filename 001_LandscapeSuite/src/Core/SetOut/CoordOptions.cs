using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core.SetOut
{
    /// <summary>
    /// How a point's numbers are read: in the drawing's own world, off the survey base, or
    /// off a UCS.
    /// </summary>
    public sealed class CoordSystem
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public ReadsIn Kind;
        public string UcsName;
        public double Ox, Oy;                 // UCS origin, in world
        public double Xx = 1, Xy = 0;         // UCS X axis, in world
        public double Yx = 0, Yy = 1;         // UCS Y axis, in world
        public double Bx, By, Be, Bn;         // base point and its easting/northing
        public double TurnDeg;                // rotation of the survey grid, in degrees
        /// <summary>A free label written with the numbers.</summary>
        public string Mark = "";

        /// <summary>The drawing's own X and Y.</summary>
        public static CoordSystem World()
        {
            return new CoordSystem { Kind = ReadsIn.World };
        }

        /// <summary>A world point in this system's eastings and northings.</summary>
        public void Read(double x, double y, out double easting, out double northing)
        {
            switch (Kind)
            {
                case ReadsIn.Base:
                {
                    // Rotating the offset from the base point by the grid turn: with TurnDeg 90 a
                    // point 1 unit world-east of the base reads easting Be + 0 and northing Bn −
                    // 1.
                    double r = TurnDeg * Math.PI / 180.0;
                    double c = Math.Cos(r), s = Math.Sin(r);
                    double dx = x - Bx, dy = y - By;
                    easting = Be + dx * c + dy * s;
                    northing = Bn + dx * (-s) + dy * c;
                    break;
                }
                case ReadsIn.Ucs:
                {
                    double xl = Math.Sqrt(Xx * Xx + Xy * Xy);
                    double yl = Math.Sqrt(Yx * Yx + Yy * Yy);
                    // A near-zero X axis falls back to world X, so a degenerate UCS never divides
                    // by zero.
                    double ax = xl > 1e-12 ? Xx / xl : 1, ay = xl > 1e-12 ? Xy / xl : 0;
                    // A near-zero Y axis falls back to X turned a quarter left, keeping the frame
                    // right-handed.
                    double by = yl > 1e-12 ? Yx / yl : -ay, bbx = yl > 1e-12 ? Yy / yl : ax;
                    double dx = x - Ox, dy = y - Oy;
                    // The world vector v reads (v·x̂, v·ŷ) in a frame whose axes are x̂ and ŷ.
                    easting = dx * ax + dy * ay;
                    // Only unit length is enforced on the axes; they are not made perpendicular,
                    // so a skewed UCS gives skewed readings.
                    northing = dx * by + dy * bbx;
                    break;
                }
                default:
                    easting = x;
                    northing = y;
                    break;
            }
        }

        /// <summary>
        /// "R" keeps enough digits for Parse to give back the same double.
        /// </summary>
        private static string R(double v) { return v.ToString("R", Inv); }

        /// <summary>"W", "B|Bx|By|Be|Bn|Turn" or "U|UcsName|Ox|Oy|Xx|Xy|Yx|Yy" — round-trip, invariant.</summary>
        public string Encode()
        {
            switch (Kind)
            {
                case ReadsIn.Base:
                    return "B|" + R(Bx) + "|" + R(By) + "|" + R(Be) + "|" + R(Bn) + "|" + R(TurnDeg);
                case ReadsIn.Ucs:
                    // A "|" in the UCS name would split the record, so it is written as "/"; the
                    // name does not round-trip exactly.
                    return "U|" + (UcsName ?? "").Replace("|", "/") + "|" + R(Ox) + "|" + R(Oy)
                        + "|" + R(Xx) + "|" + R(Xy) + "|" + R(Yx) + "|" + R(Yy);
                default:
                    return "W";
            }
        }

        /// <summary>Bad text gives null, never an error.</summary>
        public static CoordSystem Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            string[] p = s.Split('|');
            // A missing or unreadable field becomes NaN, which the sum checks below turn into a
            // null result.
            Func<int, double> d = i => i < p.Length
                && double.TryParse(p[i], NumberStyles.Float, Inv, out double v) ? v : double.NaN;
            // Fields after "W" are ignored; extra fields after a full B or U record are ignored
            // too.
            if (p[0] == "W") return World();
            if (p[0] == "B" && p.Length >= 6)
            {
                var sys = new CoordSystem { Kind = ReadsIn.Base, Bx = d(1), By = d(2), Be = d(3), Bn = d(4), TurnDeg = d(5) };
                // One NaN anywhere makes the sum NaN, so a single check covers all five fields.
                return double.IsNaN(sys.Bx + sys.By + sys.Be + sys.Bn + sys.TurnDeg) ? null : sys;
            }
            if (p[0] == "U" && p.Length >= 8)
            {
                var sys = new CoordSystem { Kind = ReadsIn.Ucs, UcsName = p[1], Ox = d(2), Oy = d(3), Xx = d(4), Xy = d(5), Yx = d(6), Yy = d(7) };
                return double.IsNaN(sys.Ox + sys.Oy + sys.Xx + sys.Xy + sys.Yx + sys.Yy) ? null : sys;
            }
            return null;
        }

        /// <summary>"World" / "Survey Base" / "UCS name", for the dialog.</summary>
        public string Words()
        {
            switch (Kind)
            {
                case ReadsIn.Base: return "Survey Base";
                case ReadsIn.Ucs:  return "UCS " + UcsName;
                default:           return "World";
            }
        }
    }

    /// <summary>Formatting and wording for coordinate tags and their run reports.</summary>
    public static class CoordFormat
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public const int DefaultDecimals = 4, MinDecimals = 0, MaxDecimals = 6;

        public const double DefaultInkMm = 2.0;

        public const string DashPrefix = "E-", EqualsPrefix = "E=";
        public const string LayerDefault = "L-ANNO-SETOUT";

        /// <summary>The layer the tags go on, resolved through ToolLayers.</summary>
        public static string Layer
        {
            get { return ToolLayers.Of(ToolLayers.SettingOut); }
        }

        /// <summary>Keys under which the tag settings are stored.</summary>
        public const string KeyBubble = "pj_coord_bubble", KeyPrefix = "pj_coord_prefix",
            KeyDecimals = "pj_coord_decimals", KeyInk = "pj_coord_ink_mm", KeySystem = "pj_coord_system";

        /// <summary>A project's coordinate tag settings, as a sweep starts with them.</summary>
        public sealed class Resolved
        {
            /// <summary>The block name of the chosen coordinate bubble; null for the plain tag.</summary>
            public string ChosenBubbleName;
        }

        /// <summary>The coordinate tag settings of the project; the open project's are the ones
        /// kept in its settings, any other reads as the plain tag.</summary>
        public static Resolved Resolve(string projectId)
        {
            var r = new Resolved();
            if (string.IsNullOrEmpty(projectId) || projectId != LandscapeSuite.Data.Db.CurrentProjectId()) return r;
            try
            {
                var b = LandscapeSuite.Data.Db.ChosenCoordBubble();
                r.ChosenBubbleName = b == null || string.IsNullOrEmpty(b.Name) ? null : b.Name;
            }
            catch (Exception ex) { Fault.Note("CoordFormat.Resolve — the chosen bubble was not read; the plain tag stands", ex); }
            return r;
        }

        /// <summary>The name used when no coordinate system is named.</summary>
        public const string OwnXY = "The Drawing's Own X, Y";

        /// <summary>The coordinate systems offered besides OwnXY. The numbers are never re-projected.</summary>
        public static readonly string[] Offered =
        {
            "UTM Zone 37N, WGS 84 (EPSG:32637)",
            "UTM Zone 38N, WGS 84 (EPSG:32638)",
            "UTM Zone 39N, WGS 84 (EPSG:32639)",
            "UTM Zone 40N, WGS 84 (EPSG:32640)",
            "Dubai Local TM (EPSG:3997)",
        };

        /// <summary>
        /// <paramref name="v"/> to <paramref name="decimals"/> places, never scientific, and never a
        /// negative zero.
        /// </summary>
        public static string Number(double v, int decimals)
        {
            // Out-of-range decimals are clamped, not rejected: 9 prints with 6 places and −2 with
            // 0.
            int d = Math.Max(MinDecimals, Math.Min(MaxDecimals, decimals));
            string f = "F" + d.ToString(Inv);
            if (double.IsNaN(v) || double.IsInfinity(v)) return "?";
            // The cast to decimal would overflow near its 7.9e28 limit, so larger values take the
            // double path, where a negative zero can still appear.
            if (Math.Abs(v) < 7.9e+27)
            {
                // Round first, so a tiny negative value does not print as "-0.0000".
                decimal rounded = Math.Round((decimal)v, d, MidpointRounding.AwayFromZero);
                // Keeps the rule that a value such as −0.00001 at 4 places prints "0.0000".
                if (rounded == 0m) rounded = 0m; // decimal zero ignores sign: +0m
                return rounded.ToString(f, Inv);
            }
            return v.ToString(f, Inv);
        }

        public static string NormalPrefix(string stored)
        {
            string s = (stored ?? "").Trim();
            // Only an exact "E=" after trimming is kept; anything else, null included, becomes
            // "E-".
            return s == CoordFormat.EqualsPrefix ? CoordFormat.EqualsPrefix : CoordFormat.DashPrefix;
        }

        /// <summary>
        /// The two lines' first words. A UCS reads X= and Y=; otherwise the grid prefix
        /// "E=" gives E= and N=, anything else E- and N-.
        /// </summary>
        public static void Prefixes(ReadsIn kind, string gridPrefix, out string first, out string second)
        {
            if (kind == ReadsIn.Ucs) { first = "X="; second = "Y="; return; }
            bool equals = NormalPrefix(gridPrefix) == CoordFormat.EqualsPrefix;
            first = equals ? CoordFormat.EqualsPrefix : CoordFormat.DashPrefix;
            second = equals ? "N=" : "N-";
        }

        public static void Lines(CoordSystem sys, double x, double y, string gridPrefix, int decimals,
            out string east, out string north)
        {
            var s = sys ?? CoordSystem.World();
            s.Read(x, y, out double e, out double n);
            string pe, pn;
            Prefixes(s.Kind, gridPrefix, out pe, out pn);
            east = pe + Number(e, decimals);
            north = pn + Number(n, decimals);
        }

        /// <summary>True when the extents' centre lies at least 10 km from the origin.</summary>
        public static bool LooksOnGrid(double x0, double y0, double x1, double y1, double mmPerUnit)
        {
            if (double.IsNaN(x0 + y0 + x1 + y1) || x0 > x1 || y0 > y1) return false;
            // A non-positive or NaN unit scale counts as metres. Example: centre (12 000 000, 0)
            // in mm at 1 mm per unit is 12 km, so it is on the grid.
            double toMetres = (mmPerUnit > 1e-12 ? mmPerUnit : 1000.0) / 1000.0;
            double cx = (x0 + x1) / 2.0 * toMetres;
            double cy = (y0 + y1) / 2.0 * toMetres;
            return Math.Max(Math.Abs(cx), Math.Abs(cy)) >= 10000.0;
        }

        /// <summary>The drawing's CGEOCS, else the project's row, else OwnXY.</summary>
        public static string SystemName(string cgeocs, string projectRow)
        {
            string drawing = (cgeocs ?? "").Trim();
            if (drawing.Length > 0) return drawing;
            string project = (projectRow ?? "").Trim();
            if (project.Length > 0) return project;
            return OwnXY;
        }

        /// <summary>Where SystemName found its answer.</summary>
        public static string SystemFrom(string cgeocs, string projectRow)
        {
            if ((cgeocs ?? "").Trim().Length > 0) return "this drawing (CGEOCS)";
            if ((projectRow ?? "").Trim().Length > 0) return "this project";
            return "";
        }

        /// <summary>A warning when the drawing and the project name different systems; null otherwise.</summary>
        public static string Disagrees(string cgeocs, string projectRow)
        {
            string drawing = (cgeocs ?? "").Trim();
            string project = (projectRow ?? "").Trim();
            if (drawing.Length == 0 || project.Length == 0) return null;
            // A match by containment either way, case ignored, counts as agreement, so
            // "EPSG:32639" agrees with "UTM Zone 39N, WGS 84 (EPSG:32639)".
            if (project.IndexOf(drawing, StringComparison.OrdinalIgnoreCase) >= 0
                || drawing.IndexOf(project, StringComparison.OrdinalIgnoreCase) >= 0) return null;
            return "this drawing is on " + drawing + "; the project's Coordinates row says " + project
                + ". Nothing is changed: the tags print the drawing's numbers.";
        }

        public static string UnitWord(double mmPerUnit)
        {
            // Metres is matched with a looser tolerance than the other units.
            if (Math.Abs(mmPerUnit - 1000.0) < 1e-6) return "metres";
            if (Math.Abs(mmPerUnit - 1.0) < 1e-9) return "millimetres";
            if (Math.Abs(mmPerUnit - 10.0) < 1e-9) return "centimetres";
            if (Math.Abs(mmPerUnit - 25.4) < 1e-9) return "inches";
            if (Math.Abs(mmPerUnit - 304.8) < 1e-9) return "feet";
            return "drawing units";
        }

        public static string UnitShort(double mmPerUnit)
        {
            if (Math.Abs(mmPerUnit - 1000.0) < 1e-6) return "m";
            if (Math.Abs(mmPerUnit - 1.0) < 1e-9) return "mm";
            if (Math.Abs(mmPerUnit - 10.0) < 1e-9) return "cm";
            if (Math.Abs(mmPerUnit - 25.4) < 1e-9) return "in";
            if (Math.Abs(mmPerUnit - 304.8) < 1e-9) return "ft";
            return "units";
        }

        /// <summary>The "Coordinates: ..." line that describes what the tags read.</summary>
        public static string GridLine(CoordSystem sys, string systemName, double mmPerUnit, int decimals)
        {
            var s = sys ?? CoordSystem.World();
            string unit = UnitWord(mmPerUnit);
            // Decimals are printed as given and are not clamped here.
            string places = decimals.ToString() + (decimals == 1 ? " decimal" : " decimals");
            string name = string.IsNullOrEmpty(systemName) ? OwnXY : systemName;
            bool named = name != OwnXY;
            switch (s.Kind)
            {
                case ReadsIn.Base:
                    return "Coordinates: " + name + " from the Survey Base · " + (named ? "grid " : "") + unit + " · " + places;
                case ReadsIn.Ucs:
                    return "Coordinates: site UCS " + s.UcsName + " · " + unit + " · " + places;
                default:
                    return "Coordinates: " + name + " · " + (named ? "grid " : "") + unit + " · " + places;
            }
        }

        public static int DecimalsOf(string stored)
        {
            if (!int.TryParse((stored ?? "").Trim(), NumberStyles.Integer, Inv, out int d)) return DefaultDecimals;
            return Math.Max(MinDecimals, Math.Min(MaxDecimals, d));
        }

        public static double InkOf(string stored)
        {
            if (!double.TryParse((stored ?? "").Trim(), NumberStyles.Float, Inv, out double mm)
                || !(mm > 0.1) || mm > 50.0) return DefaultInkMm;
            return mm;
        }

        /// <summary>A count with its thousands grouped by a space.</summary>
        public static string Count(int n)
        {
            var nf = (NumberFormatInfo)Inv.NumberFormat.Clone();
            nf.NumberGroupSeparator = " ";
            // Example: 1234567 prints as "1 234 567".
            return n.ToString("#,0", nf);
        }

        /// <summary>The one-line report of a run.</summary>
        public static string RunLine(int placed, int asked, string reads, string systemName, string prefixes,
            int decimals, int clear, int amber, int tooClose, int touching, int already, string bubble, string stop)
        {
            var parts = new List<string>();
            parts.Add(Count(placed) + " coordinate tag" + (placed == 1 ? "" : "s"));
            parts.Add("reading " + (reads ?? "World"));
            parts.Add(string.IsNullOrEmpty(systemName) ? OwnXY : systemName);
            parts.Add(prefixes ?? "E- N-");
            parts.Add(decimals.ToString() + (decimals == 1 ? " decimal" : " decimals"));
            if (!string.IsNullOrEmpty(bubble)) parts.Add("bubble " + bubble);
            parts.Add(Count(clear) + " clear");
            if (amber > 0) parts.Add(Count(amber) + " Leader Too Long (amber)");
            if (tooClose > 0) parts.Add(Count(tooClose) + " Too Close (amber)");
            if (touching > 0) parts.Add(Count(touching) + " Touching (red)");
            if (already > 0) parts.Add(Count(already) + " already tagged, left as " + (already == 1 ? "it is" : "they are"));
            // A shortfall is blamed on refused leaders only when no stop reason was given.
            if (placed < asked && string.IsNullOrEmpty(stop))
                parts.Add(Count(asked - placed) + " not drawn (AutoCAD refused the leader)");
            if (!string.IsNullOrEmpty(stop)) parts.Add("stopped: " + stop.TrimEnd('.'));
            // The undo note appears only when at least one tag was placed.
            return string.Join(" · ", parts.ToArray()) + (placed > 0 ? " · one Ctrl+Z takes the run back." : ".");
        }

        public static string FinishedEarly(int drawn, int total)
        {
            int left = Math.Max(0, total - drawn);
            return Count(drawn) + " of " + Count(total) + " drawn · run it again to tag the other "
                + Count(left) + " (tagged points are skipped)";
        }

        /// <summary>
        /// The timing line of a run. Each stage is given as the elapsed milliseconds at its end;
        /// a stage at zero or below prints a dash.
        /// </summary>
        public static string PerfLine(int points, int laid, long read, long setup, long engine, long lay, long note,
            long whole, bool cancelled, string stop)
        {
            var inv = CultureInfo.InvariantCulture;
            long last = 0;
            // The stages are cumulative marks, so each one prints the gap since the last positive
            // mark. A skipped stage prints a dash and does not move the mark. Example: read 800,
            // setup 0, engine 2000 prints 0.8 s, —, 1.2 s.
            Func<long, string> step = m =>
            {
                if (m <= 0) return "—";
                long span = m - last;
                last = m;
                return (span / 1000.0).ToString("0.0", inv) + " s";
            };
            string readS = step(read);
            string setupS = step(setup);
            string engineS = step(engine);
            // The per-tag rate needs the lay stage's own span, so its start is kept before step
            // moves last.
            long layStart = last;
            string layS = step(lay);
            string perTag = lay > 0 && laid > 0
                ? " (" + ((double)(lay - layStart) / laid).ToString("0", inv) + " ms a tag)" : "";
            string noteS = step(note);
            return "perf › coordinate tags: " + Count(points) + " points · " + Count(laid) + " laid · read " + readS
                + " · set-up " + setupS + " · engine " + engineS + " · lay " + layS + perTag + " · note " + noteS
                + " · whole " + (whole / 1000.0).ToString("0.0", inv) + " s"
                + (cancelled ? " · cancelled" : "")
                + (string.IsNullOrEmpty(stop) ? "" : " · stopped: " + stop);
        }

        /// <summary>Text height in drawing units for a printed height in millimetres.</summary>
        public static double ModelHeight(double inkMm, double plotDen, double mmPerUnit)
        {
            // A non-positive or NaN scale is treated as 1. Example: 2 mm ink at 1:200 in metres
            // gives 2·200/1000 = 0.4 units.
            if (!(mmPerUnit > 1e-12)) mmPerUnit = 1.0;
            if (!(plotDen > 1e-12)) plotDen = 1.0;
            return inkMm * plotDen / mmPerUnit;
        }
    }
}
