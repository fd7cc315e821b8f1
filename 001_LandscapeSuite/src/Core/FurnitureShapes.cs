using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LandscapeSuite.Data;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A table's outline as words: sixteen made-in-place shapes, each with its own fields and
    /// seat sides, and the geometry that comes out of them: an outline with bulges, its holes,
    /// its joints and its seat edges.
    /// </summary>
    public static class FurnitureShapes
    {
        /// <summary>The drawing version a shape's geometry key starts with, so a block's name
        /// changes with it.</summary>
        public const string DrawVersion = "d1";

        public static readonly List<ShapeKind> Kinds = new List<ShapeKind>
        {
            new ShapeKind { Id = "rect", Name = "Rectangle",
                Fields = new[] { F("L", "Length", 1800, "l"), F("W", "Depth", 600, "w") },
                Seats = new[] { "Front", "Both Sides", "None" }, Seat = "Front" },
            new ShapeKind { Id = "square", Name = "Square",
                Fields = new[] { F("A", "Side", 1200, "l") },
                Seats = new[] { "Front", "All Round", "None" }, Seat = "None" },
            new ShapeKind { Id = "circle", Name = "Circle",
                Fields = new[] { F("D", "Diameter Ø", 1500, "diameter") },
                Seats = new[] { "All Round", "None" }, Seat = "None" },
            new ShapeKind { Id = "ellipse", Name = "Ellipse", Fields = new[] {
                    F("A", "Length", 2400, "l"), F("B", "Width", 1400, "w") },
                Seats = new[] { "All Round", "None" }, Seat = "All Round" },
            new ShapeKind { Id = "rrect", Name = "Rounded", Fields = new[] {
                    F("L", "Length", 2400, "l"), F("W", "Depth", 900, "w"), F("R", "Corner Radius", 150, null) },
                Seats = new[] { "Front", "All Round", "None" }, Seat = "Front" },
            new ShapeKind { Id = "l", Name = "L-Shape", Fields = new[] {
                    F("A", "Long Leg", 2400, "l"), F("B", "Short Leg", 1800, "w"), F("T", "Width", 500, null) },
                Seats = new[] { "Inside", "Outside", "None" }, Seat = "Inside" },
            new ShapeKind { Id = "u", Name = "U-Shape", Fields = new[] {
                    F("A", "Across", 3000, "l"), F("B", "Legs", 2000, "w"), F("T", "Width", 500, null) },
                Seats = new[] { "Inside", "Outside", "None" }, Seat = "Inside" },
            new ShapeKind { Id = "arc", Name = "Curved", Fields = new[] {
                    F("R", "Seat Radius", 3500, null), A("G", "Angle", 70), F("T", "Depth", 600, null) },
                Seats = new[] { "Inside", "Outside" }, Seat = "Inside" },
            new ShapeKind { Id = "ring", Name = "Tree Ring", Fields = new[] {
                    F("I", "Inner Ø", 1200, null), F("O", "Outer Ø", 3000, "diameter"), N("N", "Segments", 6) },
                Seats = new[] { "Outside", "Inside" }, Seat = "Outside" },
            new ShapeKind { Id = "poly", Name = "Polygon", Fields = new[] {
                    N("N", "Sides", 6), F("F", "Across Flats", 1800, null) },
                Seats = new[] { "All Round", "None" }, Seat = "All Round" },
            new ShapeKind { Id = "irr", Name = "Irregular", Fields = new ShapeField[0],
                Seats = new[] { "Picked Edges", "None" }, Seat = "Picked Edges" },
            new ShapeKind { Id = "steps", Name = "Stepped", Fields = new[] {
                    F("R", "Front Radius", 4000, null), A("G", "Angle", 60), N("N", "Tiers", 3), F("T", "Tier Depth", 750, null) },
                Seats = new[] { "Every Tier", "Front Tier", "None" }, Seat = "Every Tier" },
            new ShapeKind { Id = "wave", Name = "Wave", Fields = new[] {
                    F("L", "Length", 6000, "l"), F("A", "Each Way", 450, null), F("D", "Depth", 500, null) },
                Seats = new[] { "Front", "Both Sides", "None" }, Seat = "Front" },
            new ShapeKind { Id = "spiral", Name = "Spiral", Fields = new[] {
                    F("R1", "Start Radius", 1500, null), F("R2", "End Radius", 3800, null), A("G", "Turn", 378), F("D", "Depth", 450, null) },
                Seats = new[] { "Outside", "Inside", "None" }, Seat = "Outside" },
            new ShapeKind { Id = "sweep", Name = "Sweep", Fields = new[] {
                    F("D", "Width", 450, null) },
                Seats = new[] { "One Side", "Both Sides", "None" }, Seat = "One Side" },
            new ShapeKind { Id = "multi", Name = "Two Levels", Fields = new[] {
                    F("L", "Length", 3600, "l"), F("W", "Depth", 600, "w"), F("S", "Seat Length", 2000, null), F("P", "Perch Height", 700, null) },
                Seats = new[] { "Front", "None" }, Seat = "Front" },
        };

        public static List<ShapePt> PickedPoints;
        public static string PickedFrom;

        /// <summary>The block a size draws: its name, its geometry, its parts laid out, and a
        /// version over the geometry and any children of a set. Null, with why, if it draws nothing.</summary>
        public static MadeBlock MadeFor(BlockSize size, out string why)
        {
            why = null;
            if (size == null) { why = "no size was chosen"; return null; }
            var spec = ReadSpec(size);
            if (spec == null) { why = "the size gives no shape, L × W or Ø to draw"; return null; }
            var geom = Geometry(spec);
            if (geom.Empty)
            {
                why = string.IsNullOrEmpty(geom.Note) ? "its shape draws nothing" : geom.Note;
                return null;
            }
            // The children are added to geom here, before the parts are laid out. If adding them
            // fails, the fault is noted and the block still draws with an empty children string.
            string children = "";
            if (!string.IsNullOrEmpty(size.Construction))
            {
                try
                {
                    children = PartSets.AddChildren(geom, size.Construction,
                        id => Db.GetBlockSizes(id) ?? new List<BlockSize>());
                }
                catch (Exception ex) { Fault.Note("FurnitureShapes.MadeFor — a set's children were not drawn", ex); }
            }
            PartLayout parts = null;
            if (!string.IsNullOrEmpty(size.Construction))
            {
                try
                {
                    var c = Construction.Parse(size.Construction);
                    if (c != null && !c.IsEmpty)
                        parts = PartRoles.Layout(c, spec, FurnitureSizes.Mm(size.Thickness), FurnitureSizes.Mm(size.SeatHeight));
                    // A layout with no parts is treated as no layout, so the caller draws the
                    // plain outline.
                    if (parts != null && parts.NoParts) parts = null;
                }
                catch (Exception ex)
                {
                    Fault.Note("FurnitureShapes.MadeFor — the size's parts were not laid out (its block draws the outline)", ex);
                    parts = null;
                }
            }
            return new MadeBlock
            {
                Name = BlockName(size.Id, spec),
                Geom = geom,
                SizeWords = FurnitureSizes.Title(size),
                SizeId = size.Id,
                Ver = Hash8(GeometryKey(spec) + children),
                Parts = parts,
            };
        }

        private static ShapeField F(string k, string label, double d, string home = null)
            => new ShapeField { Key = k, Label = label, Default = d, Home = home };

        private static ShapeField N(string k, string label, double d)
            => new ShapeField { Key = k, Label = label, Default = d, Count = true };

        private static ShapeField A(string k, string label, double d)
            => new ShapeField { Key = k, Label = label, Default = d, Angle = true };

        /// <summary>The shape asked for, by id, or null.</summary>
        public static ShapeKind Find(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            var want = id.Trim();
            return Kinds.FirstOrDefault(k => string.Equals(k.Id, want, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Its words for it: "L-Shape", or the id title-cased if this build does not know it.</summary>
        public static string NameOf(string id)
        {
            var k = Find(id);
            if (k != null) return k.Name;
            return string.IsNullOrWhiteSpace(id) ? "" : TitleWord(id.Trim()) + " (Not Known to This Build)";
        }

        private static string TitleWord(string s)
            => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>Millimetres in one of this build's length units.</summary>
        public static double MmPer(string unit)
        {
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                case "cm": return 10;
                case "m": return 1000;
                case "in": return 25.4;
                case "ft": return 304.8;
                default: return 1;
            }
        }

        /// <summary>A millimetre length shown in the chosen unit.</summary>
        public static string Show(double mm, string unit)
            => MadeUnits.PlainIn(mm, unit);

        /// <summary>A length typed in that unit, out in millimetres.</summary>
        public static bool ParseLength(string text, string unit, out double mm, out string why)
        {
            mm = 0; why = null;
            // A space between a digit and a group of three is a thousands gap and is removed, so
            // "3 000" reads 3000; any other space stays, so "8 1/2" still reads as a fraction.
            var t = Regex.Replace((text ?? "").Trim(), @"(?<=\d)\s(?=\d{3}(?!\d))", "");
            if (t.Length == 0) { why = "Type a number."; return false; }
            // "3,000" is a thousand: a separator followed by groups of three and nothing else after them.
            if (Regex.IsMatch(t, @"^[+-]?\d{1,3}(,\d{3})+([.]\d+)?(mm|cm|m|in|ft)?$", RegexOptions.IgnoreCase)) t = t.Replace(",", "");
            double v;
            // This parses t, so the separator stripping and comma removal done above are what
            // gets parsed.
            if (!MadeUnits.Parse(t, unit, out v)) { why = $"Type a number (\"{text.Trim()}\" is not one)."; return false; }
            mm = v;
            return true;
        }

        /// <summary>A plain number: a count, or an angle in degrees.</summary>
        public static bool ParsePlain(string text, out double v, out string why)
        {
            v = 0; why = null;
            // A comma becomes a point and a trailing degree sign is dropped, so "22,5°" reads as
            // 22.5. A thousands comma therefore reads as a decimal point here.
            if (!double.TryParse((text ?? "").Trim().TrimEnd('°').Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            { why = "Type a number."; return false; }
            return true;
        }

        /// <summary>An angle typed either in degrees or as an arc length ending in "L",
        /// turned into degrees off the radius.</summary>
        public static bool ParseAngle(string text, string unit, double radiusMm, out double deg, out string why)
        {
            deg = 0; why = null;
            var t = (text ?? "").Trim();
            // A trailing L marks an arc length. The degrees are length ÷ radius × 180/π, so 1000 L
            // on a 3500 radius gives about 16.37°.
            if (t.EndsWith("L", StringComparison.OrdinalIgnoreCase))
            {
                double mm;
                if (!ParseLength(t.Substring(0, t.Length - 1), unit, out mm, out why)) return false;
                // This check comes after the length is parsed, so a bad length is reported before
                // a missing radius.
                if (radiusMm <= 0) { why = "Type the seat radius first."; return false; }
                deg = mm / radiusMm * 180.0 / Math.PI;
                return true;
            }
            return ParsePlain(t, out deg, out why);
        }

        private static string Num(double v)
            => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

        // ---------------------------------------------------------------- reading a size

        /// <summary>The shape a size draws, read from its columns: SHAPE for which one, SHAPEVALS
        /// for its own measurements, L/W/Diameter for the home fields. A size with no shape
        /// comes out as a plain rectangle off its L and W, or a circle off its Ø.</summary>
        public static ShapeSpec ReadSpec(BlockSize s)
        {
            if (s == null) return null;
            var spec = new ShapeSpec
            {
                BoxL = FurnitureSizes.Mm(s.L),
                BoxW = FurnitureSizes.Mm(s.W),
                BoxD = FurnitureSizes.Mm(s.Diameter),
                RawVals = s.ShapeVals ?? "",
            };
            var shape = (s.Shape ?? "").Trim();
            if (shape.Length == 0)
            {
                // A size with no SHAPE is legacy. Its seat side is always None, whatever SeatSide
                // holds.
                spec.Legacy = true;
                if (spec.BoxL > 0 && spec.BoxW > 0)
                {
                    spec.Kind = "rect";
                    spec.Vals["L"] = spec.BoxL;
                    spec.Vals["W"] = spec.BoxW;
                }
                else if (spec.BoxD > 0) { spec.Kind = "circle"; spec.Vals["D"] = spec.BoxD; }
                else return null;     // no shape and nothing to draw it off: leave it to the caller
                spec.Seat = "None";
                return spec;
            }
            // An unknown shape keeps its text as typed, and its values are still parsed so that
            // WriteSpec and GeometryKey can carry them.
            spec.Kind = shape;
            ParseVals(s.ShapeVals, spec);
            var kind = Find(shape);
            if (kind != null)
            {
                spec.Kind = kind.Id;
                // The home fields are read off the size's own columns.
                foreach (var f in kind.Fields)
                    if (f.Home != null)
                        spec.Vals[f.Key] = f.Home == "l" ? spec.BoxL : f.Home == "w" ? spec.BoxW : spec.BoxD;
            }
            var seat = (s.SeatSide ?? "").Trim();
            // A seat side the kind does not list falls back to the kind's default. For an unknown
            // kind, the side is kept exactly as written.
            spec.Seat = kind != null
                ? (kind.Seats.FirstOrDefault(x => string.Equals(x, seat, StringComparison.OrdinalIgnoreCase)) ?? kind.Seat)
                : seat;
            return spec;
        }

        /// <summary>Writes a spec back to a size's columns: SHAPE its id (or the old one, kept,
        /// when this build does not know it), the home fields to L/W/Diameter, the rest into SHAPEVALS.</summary>
        public static void WriteSpec(BlockSize s, ShapeSpec spec)
        {
            if (s == null || spec == null) return;
            var kind = Find(spec.Kind);
            s.Shape = kind != null ? kind.Id : spec.Kind;
            s.SeatSide = spec.Seat ?? "";
            // For an unknown kind, RawVals is written back unchanged, so values this build cannot
            // read survive a round trip. L/W/Diameter are left alone.
            if (kind == null) { s.ShapeVals = spec.RawVals ?? ""; return; }   // unknown: leave its values alone
            foreach (var f in kind.Fields)
                if (f.Home != null)
                {
                    var v = Num(spec.V(f.Key));
                    if (f.Home == "l") s.L = v;
                    else if (f.Home == "w") s.W = v;
                    else s.Diameter = v;
                }
            s.ShapeVals = FormatVals(spec, kind);
        }

        /// <summary>SHAPEVALS's own text: key=value ";"-joined: the kind's own fields, every "a."
        /// value, and for an irregular or a sweep <c>P</c>, the points in millimetres, and
        /// <c>S</c>, the picked seat edges.</summary>
        public static string FormatVals(ShapeSpec spec, ShapeKind k)
        {
            var parts = new List<string>();
            foreach (var f in k.Fields)
                if (f.Home == null) parts.Add(f.Key + "=" + Num(spec.V(f.Key)));
            // Keys starting with "a." are written back in ordinal order, so extra values added
            // under that prefix survive a save.
            foreach (var kv in spec.Vals.OrderBy(x => x.Key, StringComparer.Ordinal))
                if (kv.Key.StartsWith("a.", StringComparison.Ordinal)) parts.Add(kv.Key + "=" + Num(kv.Value));
            if (k.Id == "irr" || k.Id == "sweep")
            {
                // P is written in millimetres, because a null unit gives MmPer 1 and Show in the
                // default unit.
                parts.Add("P=" + PointsText(spec.Points, null));
                if (spec.SeatEdges.Count > 0)
                    parts.Add("S=" + string.Join(",", spec.SeatEdges.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray()));
            }
            return string.Join(";", parts.ToArray());
        }

        /// <summary>Reads SHAPEVALS text into a spec, unknown keys kept. A value that will not
        /// parse is left out.</summary>
        public static void ParseVals(string text, ShapeSpec spec)
        {
            if (spec == null || string.IsNullOrWhiteSpace(text)) return;
            foreach (var part in text.Split(';'))
            {
                var eq = part.IndexOf('=');
                // A part with no "=", or one that starts with "=", is skipped.
                if (eq <= 0) continue;
                var key = part.Substring(0, eq).Trim();
                var val = part.Substring(eq + 1).Trim();
                if (key.Equals("P", StringComparison.OrdinalIgnoreCase))
                {
                    List<ShapePt> pts; string why;
                    // A P or S that fails to parse leaves the spec's earlier points or edges in
                    // place.
                    if (ParsePoints(val, null, out pts, out why)) spec.Points = pts;
                }
                else if (key.Equals("S", StringComparison.OrdinalIgnoreCase))
                {
                    List<int> edges; string why;
                    if (ParseEdges(val, out edges, out why)) spec.SeatEdges = edges;
                }
                else
                {
                    double v;
                    if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        spec.Vals[key] = v;
                }
            }
        }

        /// <summary>The corners as "x,y" (or "x,y,bulge"), space-joined, in the chosen unit.</summary>
        public static string PointsText(IList<ShapePt> pts, string unit)
        {
            if (pts == null) return "";
            var sb = new StringBuilder();
            foreach (var p in pts)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(Show(p.X, unit)).Append(',').Append(Show(p.Y, unit));
                if (Math.Abs(p.B) > 1e-9)
                    sb.Append(',').Append(p.B.ToString("0.######", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>Corner words back into millimetre points.</summary>
        public static bool ParsePoints(string text, string unit, out List<ShapePt> pts, out string why)
        {
            pts = new List<ShapePt>(); why = null;
            double per = MmPer(unit);
            foreach (var tok in (text ?? "").Split(new[] { ' ', '\t', '\n', '\r', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var xy = tok.Split(',');
                // x,y or x,y,bulge: a third word is that corner's bulge, 0 a straight side
                double x, y, b = 0;
                if (xy.Length < 2 || xy.Length > 3
                    || !double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    || (xy.Length == 3 && !double.TryParse(xy[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b)))
                { why = $"Each corner as x,y (\"{tok}\" is not one)."; pts = new List<ShapePt>(); return false; }
                pts.Add(new ShapePt(x * per, y * per, b));
            }
            // Two corners are allowed only when one of them has a bulge, because a bulged pair
            // closes into a lens. Two straight corners would enclose nothing.
            if (pts.Count < 3 && !(pts.Count == 2 && pts.Any(p => Math.Abs(p.B) > 1e-9)))
            { why = "Three corners at least, each as x,y."; return false; }
            return true;
        }

        /// <summary>Seat edge numbers ("2 3 4"), each an edge counted from one.</summary>
        public static bool ParseEdges(string text, out List<int> edges, out string why)
        {
            edges = new List<int>(); why = null;
            foreach (var tok in (text ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int n;
                if (!int.TryParse(tok, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 1)
                { why = $"Seat edges by number, from 1 (\"{tok}\" is not one)."; edges = new List<int>(); return false; }
                // Duplicate edge numbers are dropped and the first-seen order is kept. Zero and
                // negative numbers fail the whole text.
                if (!edges.Contains(n)) edges.Add(n);
            }
            return true;
        }

        /// <summary>A fresh spec for a chosen kind: its home fields from the current one's box,
        /// the rest at their defaults. An irregular or a sweep keeps the points of one of its own
        /// kind, or starts from a sample. If that does not validate, every field goes to its default.</summary>
        public static ShapeSpec Fresh(string kindId, ShapeSpec from = null)
        {
            var kind = Find(kindId);
            if (kind == null) return null;
            var spec = new ShapeSpec { Kind = kind.Id, Seat = kind.Seat };
            if (from != null) { spec.BoxL = from.BoxL; spec.BoxW = from.BoxW; spec.BoxD = from.BoxD; }
            foreach (var f in kind.Fields)
            {
                // Only a positive box value is taken over. A zero or missing box leaves the field
                // at its default.
                double home = f.Home == "l" ? spec.BoxL : f.Home == "w" ? spec.BoxW : f.Home == "diameter" ? spec.BoxD : 0;
                spec.Vals[f.Key] = home > 0 ? home : f.Default;
            }
            if (kind.Id == "irr")
            {
                // Points are reused only from a spec of the same kind that still has enough of
                // them. Otherwise the sample outline and its edges 4 and 5 are used.
                if (from != null && from.Kind == "irr" && from.Points.Count >= 3)
                { spec.Points = new List<ShapePt>(from.Points); spec.SeatEdges = new List<int>(from.SeatEdges); }
                else
                {
                    spec.Points = new List<ShapePt>
                    {
                        new ShapePt(0,0), new ShapePt(2200,-150), new ShapePt(2600,700),
                        new ShapePt(1900,1400), new ShapePt(600,1300), new ShapePt(0,700),
                    };
                    spec.SeatEdges = new List<int> { 4, 5 };
                }
            }
            if (kind.Id == "sweep")
            {
                // A sweep keeps only its path; its seat edges are not copied.
                if (from != null && from.Kind == "sweep" && from.Points.Count >= 2)
                    spec.Points = new List<ShapePt>(from.Points);
                else
                {
                    // a sample path with one 90° bend, its bulge on the second point
                    spec.Points = new List<ShapePt>
                    {
                        new ShapePt(0,0), new ShapePt(3000,0, Math.Tan(22.5*Math.PI/180)),
                        new ShapePt(5500,2500), new ShapePt(5500,4500),
                    };
                }
            }
            // The reset to defaults covers fields only. Points that fail validation are kept, so
            // an invalid carried-over shape can still be returned.
            if (Validate(spec).Length > 0)
                foreach (var f in kind.Fields) spec.Vals[f.Key] = f.Default;
            return spec;
        }

        // ---------------------------------------------------------------- validation

        /// <summary>What is wrong with a spec, in the user's words; "" if nothing. A size over
        /// 30 m is refused as Made to Measure.</summary>
        public static string Validate(ShapeSpec spec)
        {
            if (spec == null) return "No shape.";
            var kind = Find(spec.Kind);
            // An unknown kind always validates, so it still reaches Geometry and is drawn as its
            // box.
            if (kind == null) return "";                                   // unknown: nothing to check
            foreach (var f in kind.Fields)
            {
                double v = spec.V(f.Key);
                if (f.Count)
                {
                    // The count limits are 1 to 12 tiers for steps, 2 to 24 segments for a ring,
                    // and 3 to 24 sides otherwise. A fractional count is refused.
                    int min = kind.Id == "steps" ? 1 : (kind.Id == "ring" ? 2 : 3);
                    int max = kind.Id == "steps" ? 12 : 24;
                    if (v < min || v > max || Math.Abs(v - Math.Round(v)) > 1e-9)
                        return kind.Id == "steps" ? $"Between {min} and {max} tiers." : (kind.Id == "ring" ? $"Between 2 and 24 segments." : "Between 3 and 24 sides.");
                }
                else if (f.Angle)
                {
                    // A spiral may turn up to 720° and other angles up to 350°, so an arc never
                    // closes on itself.
                    double hi = kind.Id == "spiral" ? 720 : 350;
                    if (v < 5 || v > hi) return $"Between 5° and {hi.ToString(CultureInfo.InvariantCulture)}°.";
                }
                else if (!(v > 0)) return $"{f.Label}: a size must be more than 0.";
                else if (v > 30000) return $"{f.Label} over 30 m: refused. A seat wall that long is Made to Measure (SF11).";
            }
            switch (kind.Id)
            {
                case "ring":
                    if (spec.V("I") >= spec.V("O")) return $"The inner Ø must be smaller than the outer ({Num(spec.V("O"))}).";
                    break;
                case "wave":
                    // The wave's amplitude must be under half its length; for example, L 6000
                    // allows A up to 2999.
                    if (spec.V("A") * 2 >= spec.V("L")) return "Each way must be less than half the length.";
                    break;
                case "arc":
                    // The depth is limited only on the Outside seat, because the inner radius
                    // there is R − T and must stay positive.
                    if (string.Equals(spec.Seat, "Outside", StringComparison.OrdinalIgnoreCase) && spec.V("T") >= spec.V("R"))
                        return "The depth must be less than the seat radius.";
                    break;
                case "l":
                    if (spec.V("T") >= spec.V("B") || spec.V("T") >= spec.V("A")) return "A leg must be longer than its width.";
                    break;
                case "u":
                    if (spec.V("T") >= spec.V("B") || spec.V("T") * 2 >= spec.V("A")) return "A leg must be longer than its width.";
                    break;
                case "spiral":
                    if (spec.V("R1") <= spec.V("D")) return $"The start radius must be more than the depth ({Num(spec.V("D"))}).";
                    if (spec.V("R2") <= spec.V("R1")) return "The end radius must be more than the start radius.";
                    break;
                case "irr":
                {
                    if (spec.Points.Count < 3 && !(spec.Points.Count == 2 && spec.Points.Any(p => Math.Abs(p.B) > 1e-9)))
                        return "Three corners at least, each as x,y.";
                    // The wrap to index 0 also rejects a last corner that repeats the first.
                    for (int i = 0; i < spec.Points.Count; i++)
                    {
                        var a = spec.Points[i];
                        var b = spec.Points[(i + 1) % spec.Points.Count];
                        if (Math.Abs(a.X - b.X) < 0.01 && Math.Abs(a.Y - b.Y) < 0.01)
                            return $"Two corners in the same place (corner {i + 1}).";
                    }
                    foreach (var e in spec.SeatEdges)
                        if (e < 1 || e > spec.Points.Count)
                            return $"There is no edge {e} (the shape has {spec.Points.Count}).";
                    break;
                }
                case "sweep":
                {
                    if (spec.Points.Count < 2) return "A path of two points at least, each as x,y.";
                    // A sweep path is open, so only neighbouring points are compared and there is
                    // no wrap.
                    for (int i = 0; i + 1 < spec.Points.Count; i++)
                    {
                        var a = spec.Points[i];
                        var b = spec.Points[i + 1];
                        if (Math.Abs(a.X - b.X) < 0.01 && Math.Abs(a.Y - b.Y) < 0.01)
                            return $"Two points in the same place (point {i + 1}).";
                    }
                    break;
                }
                case "steps":
                    // The back tier's radius is R + N·T. For example, 4000 + 3·750 = 6250 mm is
                    // allowed.
                    if (spec.V("R") + spec.V("N") * spec.V("T") > 30000) return "The back tier past 30 m: refused.";
                    break;
                case "multi":
                    if (spec.V("S") >= spec.V("L")) return "The seat length must be less than the length: the rest is the perch.";
                    break;
            }
            return "";
        }

        // ---------------------------------------------------------------- the depth

        /// <summary>The table's own depth, by kind; for a shape with no rule of its own, half the
        /// smaller side of its drawn box.</summary>
        public static double DepthOf(ShapeSpec spec, ShapeGeom g)
        {
            if (spec == null) return 0;
            switch (spec.Kind ?? "")
            {
                case "rect": case "rrect": case "multi": return spec.V("W");
                case "square": return spec.V("A");
                case "circle": return spec.V("D") / 2;
                case "ellipse": return spec.V("B") / 2;
                case "arc": case "l": case "u": return spec.V("T");
                case "ring": return (spec.V("O") - spec.V("I")) / 2;
                case "poly": return spec.V("F") / 2;
                case "steps": return spec.V("N") * spec.V("T");
                case "wave": case "sweep": case "spiral":
                    return spec.V("D");
                default:
                    // This branch runs only for unknown kinds with no geometry. W is taken when it
                    // is set, or half the diameter if that is larger.
                    if (g == null || g.Empty) return Math.Max(spec.BoxW, spec.BoxD / 2);
                    return Math.Min(g.W, g.H) / 2;
            }
        }

        /// <summary>What is unusual about a size but still kept, as notes: longer than a
        /// catalogue bench (6000 mm), a corner radius past half the depth, an unknown shape, or
        /// a seat height outside 450 to 480 mm (Inclusive Mobility 2021).</summary>
        public static List<string> Unusual(ShapeSpec spec, double seatHeightMm)
        {
            var why = new List<string>();
            if (spec != null)
            {
                var kind = Find(spec.Kind);
                if (kind != null)
                {
                    double len = 0;
                    foreach (var f in kind.Fields)
                        if (f.Key == "L" || f.Key == "A") if (f.IsLength) len = Math.Max(len, spec.V(f.Key));
                    if (len > 6000)
                        why.Add("Longer than any catalogue bench (6 000 mm). Kept; if it is built on site it is Made to Measure (SF11).");
                    if (kind.Id == "rrect" && spec.V("R") * 2 > Math.Min(spec.V("L"), spec.V("W")))
                        why.Add("The corner radius is more than half the depth: drawn as a fully rounded end.");
                }
                else if (!string.IsNullOrEmpty(spec.Kind))
                    why.Add($"\"{spec.Kind}\" is a shape this build does not know: it is drawn as its box until the suite is updated.");
            }
            // A zero seat height means none is set, and gives no note.
            if (seatHeightMm > 0 && (seatHeightMm < 450 || seatHeightMm > 480))
                why.Add("Seat height outside 450 to 480 mm (Inclusive Mobility 2021): hard to get up from.");
            return why;
        }

        // ---------------------------------------------------------------- the bulge, and the path it walks

        private static double Rad(double deg) => deg * Math.PI / 180;

        /// <summary>An arc's start corner with its bulge (tan of a quarter of the sweep, positive
        /// counter-clockwise), and, if asked, its end corner with none.</summary>
        private static void Arc(List<ShapePt> into, double cx, double cy, double r, double a0, double a1, bool withEnd)
        {
            // The bulge is tan(sweep/4), signed, so a 90° counter-clockwise arc gives about 0.414.
            // Only the start corner carries it, and it applies to the side that starts there.
            double b = Math.Tan((a1 - a0) * Math.PI / 180 / 4);
            into.Add(new ShapePt(cx + r * Math.Cos(Rad(a0)), cy + r * Math.Sin(Rad(a0)), b));
            if (withEnd) into.Add(new ShapePt(cx + r * Math.Cos(Rad(a1)), cy + r * Math.Sin(Rad(a1)), 0));
        }

        private static ShapeLoop Circle(double r) => new ShapeLoop
        {
            Closed = true,
            Pts = new List<ShapePt> { new ShapePt(r, 0, 1), new ShapePt(-r, 0, 1) },
        };

        private static ShapeLoop Open(params double[] xy)
        {
            var l = new ShapeLoop { Closed = false };
            for (int i = 0; i + 1 < xy.Length; i += 2) l.Pts.Add(new ShapePt(xy[i], xy[i + 1]));
            return l;
        }

        /// <summary>
        /// The points are copied, so changing the seat loop later does not change the outline.
        /// </summary>
        private static ShapeLoop CloseOf(ShapeLoop o) => new ShapeLoop { Closed = true, Pts = new List<ShapePt>(o.Pts) };

        // ---------------------------------------------------------------- the geometry itself

        /// <summary>The outline, its holes, its joints and its seat edges for a spec, centred on
        /// zero. An unknown shape draws as its box, noted; one that does not validate draws
        /// nothing, with the reason as its note.</summary>
        public static ShapeGeom Geometry(ShapeSpec spec)
        {
            var g = new ShapeGeom { Kind = spec?.Kind ?? "" };
            if (spec == null) { g.Note = "No shape."; return g; }
            var kind = Find(spec.Kind);
            if (kind == null) return Unknown(spec, g);
            string why = Validate(spec);
            // An invalid spec returns with empty geometry and the reason as its note. MadeFor
            // passes that note on as why.
            if (why.Length > 0) { g.Note = why; return g; }

            var o = g.Outline; var seat = g.Seat;
            string side = string.IsNullOrEmpty(spec.Seat) ? kind.Seat : spec.Seat;
            switch (kind.Id)
            {
                case "rect":
                case "square":
                case "rrect":
                {
                    double L = kind.Id == "square" ? spec.V("A") : spec.V("L");
                    double W = kind.Id == "square" ? spec.V("A") : spec.V("W");
                    // The radius is capped at half the smaller side. At the cap, the straight part
                    // of the short side shrinks to nothing.
                    double r = kind.Id == "rrect" ? Math.Min(spec.V("R"), Math.Min(L / 2, W / 2)) : 0;
                    if (r > 1e-9)                      // rounded corners
                    {
                        Arc(o.Pts, r, r, r, 180, 270, false); o.Pts.Add(new ShapePt(r, 0));
                        Arc(o.Pts, L - r, r, r, 270, 360, false); o.Pts.Add(new ShapePt(L, r));
                        Arc(o.Pts, L - r, W - r, r, 0, 90, false); o.Pts.Add(new ShapePt(L - r, W));
                        Arc(o.Pts, r, W - r, r, 90, 180, false); o.Pts.Add(new ShapePt(0, W - r));
                        // Dedup merges the corners that meet when r reaches half a side, keeping
                        // each one's bulge.
                        o.Pts = Dedup(o.Pts);
                    }
                    else o.Pts.AddRange(new[] { new ShapePt(0, 0), new ShapePt(L, 0), new ShapePt(L, W), new ShapePt(0, W) });
                    // Front: the straight part of the long side at y = W; Both Sides: both long
                    // sides; All Round: the whole outline.
                    if (side == "Front" && L - 2 * r > 1e-9) seat.Add(Open(r, W, L - r, W));
                    else if (side == "Both Sides") { seat.Add(Open(0, W, L, W)); seat.Add(Open(0, 0, L, 0)); }
                    else if (side == "All Round") seat.Add(CloseOf(o));
                    break;
                }
                case "circle": o = g.Outline = Circle(spec.V("D") / 2); if (side != "None") seat.Add(CloseOf(o)); break;
                case "ellipse":         // 120 corners, one every 3°
                {
                    double a = spec.V("A") / 2, b = spec.V("B") / 2;
                    for (int i = 0; i < 120; i++) o.Pts.Add(new ShapePt(a * Math.Cos(Rad(i * 3)), b * Math.Sin(Rad(i * 3))));
                    if (side != "None") seat.Add(CloseOf(o));
                    break;
                }
                case "l":
                {
                    double L = spec.V("A"), A = spec.V("B"), W = spec.V("T");
                    o.Pts.AddRange(new[] { new ShapePt(0, 0), new ShapePt(L, 0), new ShapePt(L, W), new ShapePt(W, W), new ShapePt(W, A), new ShapePt(0, A) });
                    if (side == "Inside") seat.Add(Open(L, W, W, W, W, A));
                    else if (side == "Outside") seat.Add(Open(L, 0, 0, 0, 0, A));
                    break;
                }
                case "u":
                {
                    double L = spec.V("A"), A = spec.V("B"), W = spec.V("T");
                    o.Pts.AddRange(new[] { new ShapePt(0, 0), new ShapePt(L, 0), new ShapePt(L, A), new ShapePt(L - W, A), new ShapePt(L - W, W), new ShapePt(W, W), new ShapePt(W, A), new ShapePt(0, A) });
                    if (side == "Inside") seat.Add(Open(W, A, W, W, L - W, W, L - W, A));
                    else if (side == "Outside") seat.Add(Open(0, A, 0, 0, L, 0, L, A));
                    break;
                }
                case "arc":
                {
                    double r = spec.V("R"), half = spec.V("G") / 2, W = spec.V("T");
                    // The Inside seat sits on radius R with the table beyond it. The Outside seat
                    // has R as its outer edge, so the inner radius is R − T, which Validate keeps
                    // positive.
                    double ra = side == "Inside" ? r : r - W, rb = ra + W;
                    var zip = new List<ShapePt>();
                    Arc(zip, 0, 0, ra, 90 - half, 90 + half, true);
                    var inn = new List<ShapePt>();
                    // The outer arc runs backwards, so the outline's winding is consistent. Its
                    // start corner carries a negative bulge.
                    Arc(inn, 0, 0, rb, 90 + half, 90 - half, true);
                    o.Pts.AddRange(zip); o.Pts.AddRange(inn);
                    if (side == "Inside") seat.Add(new ShapeLoop { Closed = false, Pts = zip });
                    else { var outer = new List<ShapePt>(); Arc(outer, 0, 0, rb, 90 - half, 90 + half, true); seat.Add(new ShapeLoop { Closed = false, Pts = outer }); }
                    break;
                }
                case "ring":            // an outer circle with the inner one as a hole
                {
                    double O = spec.V("O") / 2, I = spec.V("I") / 2;
                    int n = (int)Math.Round(spec.V("N"));
                    o = g.Outline = Circle(O);
                    g.Holes.Add(Circle(I));
                    for (int i = 0; i < n; i++)    // one joint between each two segments
                    {
                        // Joints start at −90°, so one joint always sits straight down before the
                        // geometry is mirrored.
                        double th = Rad(i * 360.0 / n - 90);
                        g.Joints.Add(new[] { new ShapePt(I * Math.Cos(th), I * Math.Sin(th)), new ShapePt(O * Math.Cos(th), O * Math.Sin(th)) });
                    }
                    seat.Add(CloseOf(side == "Inside" ? g.Holes[0] : o));
                    break;
                }
                case "poly":
                {
                    int n = (int)Math.Round(spec.V("N"));
                    // The corner radius is the apothem over cos(π/n). For six sides and 1800
                    // across the flats, that gives R ≈ 1039.2.
                    double R = spec.V("F") / 2 / Math.Cos(Math.PI / n);     // corner radius from across the flats
                    for (int i = 0; i < n; i++)
                    {
                        // The offset of 180/n puts a flat side at the top.
                        double th = Rad(90 + 180.0 / n + i * 360.0 / n);
                        o.Pts.Add(new ShapePt(R * Math.Cos(th), R * Math.Sin(th)));
                    }
                    if (side != "None") seat.Add(CloseOf(o));
                    break;
                }
                case "irr":
                    o.Pts.AddRange(spec.Points);
                    if (side == "None") break;
                    // each picked edge, counted from one, is a seat line of its own
                    foreach (var ix in spec.SeatEdges)
                    {
                        // The modulo only wraps an edge number past the count. Validate has
                        // already refused such numbers.
                        int k = (ix - 1) % o.Pts.Count;
                        var a = o.Pts[k];
                        var c = o.Pts[(k + 1) % o.Pts.Count];
                        seat.Add(new ShapeLoop { Closed = false, Pts = { a, new ShapePt(c.X, c.Y) } });
                    }
                    break;
                case "steps":
                {
                    double R = spec.V("R"), half = spec.V("G") / 2, T = spec.V("T");
                    int n = (int)Math.Round(spec.V("N"));
                    var back = new List<ShapePt>(); Arc(back, 0, 0, R, 90 - half, 90 + half, true);
                    // The back arc at R + n·T runs backwards, closing the stepped fan as a single
                    // outline.
                    var backWhole = new List<ShapePt>(); Arc(backWhole, 0, 0, R + n * T, 90 + half, 90 - half, true);
                    o.Pts.AddRange(back); o.Pts.AddRange(backWhole);
                    if (side == "None") break;
                    for (int i = 0; i < (side == "Front Tier" ? 1 : n); i++)
                    {
                        // each tier's front edge, an arc at its own radius
                        var tier = new List<ShapePt>(); Arc(tier, 0, 0, R + i * T, 90 - half, 90 + half, true);
                        seat.Add(new ShapeLoop { Closed = false, Pts = tier });
                    }
                    break;
                }
                case "wave":
                {
                    double L = spec.V("L"), A = spec.V("A"), D = spec.V("D");
                    // a sample every 100 mm, between 12 and 240; the back is the front moved along its normal by the depth
                    int nw = Math.Max(12, Math.Min(240, (int)Math.Ceiling(L / 100.0)));
                    var ftr = new List<ShapePt>(); var btr = new List<ShapePt>();
                    for (int i = 0; i <= nw; i++)
                    {
                        double x = L * i / nw, y = A * Math.Sin(2 * Math.PI * x / L);
                        // The tangent is (1, dy/dx). The back point steps along the right-hand
                        // normal (ty, −tx), normalised, by D.
                        double tx = 1, ty = A * 2 * Math.PI / L * Math.Cos(2 * Math.PI * x / L), tl = Math.Sqrt(tx * tx + ty * ty);
                        ftr.Add(new ShapePt(x, y)); btr.Add(new ShapePt(x + ty / tl * D, y - tx / tl * D));
                    }
                    o.Pts.AddRange(ftr);
                    // The back side is added in reverse, so the outline goes out along the front
                    // and returns along the back as one loop.
                    for (int i = btr.Count - 1; i >= 0; i--) o.Pts.Add(btr[i]);
                    if (side != "None") seat.Add(new ShapeLoop { Closed = false, Pts = new List<ShapePt>(ftr) });
                    if (side == "Both Sides") { var bk = new List<ShapePt>(btr); bk.Reverse(); seat.Add(new ShapeLoop { Closed = false, Pts = bk }); }
                    break;
                }
                case "spiral":
                {
                    double R1 = spec.V("R1"), R2 = spec.V("R2"), Grv = spec.V("G"), D = spec.V("D");
                    // a sample every 3° of turn, 24 at least; the radius grows evenly from R1 to R2
                    int nsr = Math.Max(24, (int)Math.Ceiling(Grv / 3.0));
                    var ftr = new List<ShapePt>(); var btr = new List<ShapePt>();
                    for (int i = 0; i <= nsr; i++)
                    {
                        // The spiral starts at 63°. Both radius and angle grow linearly with f,
                        // and the inner side sits D inside.
                        double f = (double)i / nsr, th = Rad(63 + f * Grv), rr = R1 + (R2 - R1) * f;
                        ftr.Add(new ShapePt(rr * Math.Cos(th), rr * Math.Sin(th)));
                        btr.Add(new ShapePt((rr - D) * Math.Cos(th), (rr - D) * Math.Sin(th)));
                    }
                    o.Pts.AddRange(ftr);
                    for (int i = btr.Count - 1; i >= 0; i--) o.Pts.Add(btr[i]);
                    if (side == "Outside") seat.Add(new ShapeLoop { Closed = false, Pts = new List<ShapePt>(ftr) });
                    else if (side == "Inside") seat.Add(new ShapeLoop { Closed = false, Pts = new List<ShapePt>(btr) });
                    break;
                }
                // the path itself is one side, its offset by the width the other
                case "sweep":
                {
                    var fore = SamplePath(spec.Points);
                    var back = OffsetLeft(fore, spec.V("D"));
                    o.Pts.AddRange(fore);
                    for (int i = back.Count - 1; i >= 0; i--) o.Pts.Add(back[i]);
                    // The seat is the path as given, with its bulges, so its arcs are measured
                    // exactly. The outline uses the sampled path.
                    if (side != "None") seat.Add(new ShapeLoop { Closed = false, Pts = new List<ShapePt>(spec.Points) });
                    if (side == "Both Sides") { var bk = new List<ShapePt>(back); bk.Reverse(); seat.Add(new ShapeLoop { Closed = false, Pts = bk }); }
                    break;
                }
                case "multi":
                {
                    double L = spec.V("L"), W = spec.V("W"), S = spec.V("S");
                    o.Pts.AddRange(new[] { new ShapePt(0, 0), new ShapePt(L, 0), new ShapePt(L, W), new ShapePt(0, W) });
                    if (side == "Front")    // the seat length, then the perch beside it
                    {
                        seat.Add(Open(0, W, S, W));
                        seat.Add(Open(S, W, L, W));
                    }
                    break;
                }
            }
            // the made shapes are flipped over y; picked points and paths are kept as given
            if (kind.Id != "irr" && kind.Id != "sweep") Mirror(g);
            // Centring comes after mirroring, so the final box is centred on zero. Measure comes
            // after that, reading the final geometry.
            Centre(g);
            Measure(g, spec);
            return g;
        }

        /// <summary>Drops a corner that repeats the one before it (keeping its bulge, if it has
        /// one), and a last corner that repeats the first.</summary>
        private static List<ShapePt> Dedup(List<ShapePt> pts)
        {
            var u = new List<ShapePt>();
            foreach (var p in pts)
            {
                if (u.Count > 0)
                {
                    var a = u[u.Count - 1];
                    if (Math.Abs(a.X - p.X) < 1e-9 && Math.Abs(a.Y - p.Y) < 1e-9)
                    { if (Math.Abs(p.B) > 1e-12) u[u.Count - 1] = new ShapePt(a.X, a.Y, p.B); continue; }
                }
                u.Add(p);
            }
            if (u.Count > 1)
            {
                var f = u[0]; var l = u[u.Count - 1];
                if (Math.Abs(f.X - l.X) < 1e-9 && Math.Abs(f.Y - l.Y) < 1e-9) u.RemoveAt(u.Count - 1);
            }
            return u;
        }

        /// <summary>A shape this build cannot draw: its box, noted.</summary>
        private static ShapeGeom Unknown(ShapeSpec spec, ShapeGeom g)
        {
            g.Known = false;
            double L = spec.BoxL > 0 && spec.BoxW > 0 ? spec.BoxL : spec.BoxD;
            double W = spec.BoxL > 0 && spec.BoxW > 0 ? spec.BoxW : spec.BoxD;
            if (!(L > 0) || !(W > 0))
            { g.Note = $"The shape \"{spec.Kind}\" is not known to this build, and the size gives no L × W or Ø to draw its box."; return g; }
            g.Outline.Pts.AddRange(new[] { new ShapePt(-L / 2, -W / 2), new ShapePt(L / 2, -W / 2), new ShapePt(L / 2, W / 2), new ShapePt(-L / 2, W / 2) });
            g.Note = $"The shape \"{spec.Kind}\" is not known to this build: drawn as its {MadeUnits.PlainSet(L, W)}{(MadeUnits.Imperial() ? "" : " " + MadeUnits.Unit())} box.";
            Measure(g, spec);
            return g;
        }

        // ---------------------------------------------------------------- paths

        /// <summary>Every loop a geometry carries: the outline, the holes, the seat edges.</summary>
        private static IEnumerable<ShapeLoop> AllLoops(ShapeGeom g)
        {
            yield return g.Outline;
            foreach (var h in g.Holes) yield return h;
            foreach (var s in g.Seat) yield return s;
        }

        /// <summary>A path's points with each bulged piece walked as its arc, a point every 5°
        /// (two pieces at least); the result has no bulges.</summary>
        public static List<ShapePt> SamplePath(IList<ShapePt> pts)
        {
            var F = new List<ShapePt>();
            if (pts == null || pts.Count == 0) return F;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var p0 = pts[i]; var p1 = pts[i + 1];
                F.Add(new ShapePt(p0.X, p0.Y));
                if (ArcOf(p0, p1, out var pcx, out var pcy, out var pr, out var pa0, out var psw))
                {
                    // This takes a point every 5° with at least two pieces, so a 90° bend gives 18
                    // pieces.
                    int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(psw) * 180 / Math.PI / 5));
                    for (int k = 1; k < n; k++)
                    {
                        double t = pa0 + psw * k / n;
                        F.Add(new ShapePt(pcx + pr * Math.Cos(t), pcy + pr * Math.Sin(t)));
                    }
                }
            }
            // The last point is always added, but its bulge is dropped, as it has no following
            // piece.
            F.Add(new ShapePt(pts[pts.Count - 1].X, pts[pts.Count - 1].Y));
            return F;
        }

        /// <summary>A path moved to its left by <paramref name="d"/>: each point along the mean
        /// of its two sides' normals, stretched at a bend (four times at most) so the offset
        /// sides stay parallel to the path's.</summary>
        public static List<ShapePt> OffsetLeft(IList<ShapePt> path, double d)
        {
            var moved = new List<ShapePt>();
            int count = path.Count;
            for (int i = 0; i < count; i++)
            {
                double nx = 0, ny = 0;
                if (i > 0)
                {
                    double dx = path[i].X - path[i - 1].X, dy = path[i].Y - path[i - 1].Y, len = Math.Sqrt(dx * dx + dy * dy);
                    if (len > 1e-9) { nx += -dy / len; ny += dx / len; }
                }
                if (i + 1 < count)
                {
                    double dx = path[i + 1].X - path[i].X, dy = path[i + 1].Y - path[i].Y, len = Math.Sqrt(dx * dx + dy * dy);
                    if (len > 1e-9) { nx += -dy / len; ny += dx / len; }
                }
                double m = Math.Sqrt(nx * nx + ny * ny);
                // A point with no usable neighbour directions stays where it is.
                if (m < 1e-9) { moved.Add(new ShapePt(path[i].X, path[i].Y)); continue; }
                nx /= m; ny /= m;
                double stretch = 1;
                if (i > 0 && i + 1 < count)
                {
                    double dx = path[i + 1].X - path[i].X, dy = path[i + 1].Y - path[i].Y, len = Math.Sqrt(dx * dx + dy * dy);
                    if (len > 1e-9)
                    {
                        double cos = nx * (-dy / len) + ny * (dx / len);
                        // Dividing by the cosine keeps both offset sides at distance d. Below a
                        // cosine of 0.25 the stretch is held at 4, to limit spikes at sharp bends.
                        stretch = cos > 0.25 ? 1 / cos : 4;
                    }
                }
                moved.Add(new ShapePt(path[i].X + nx * d * stretch, path[i].Y + ny * d * stretch));
            }
            return moved;
        }

        /// <summary>Mirrors a geometry over the x axis; each bulge flips with it.</summary>
        private static void Mirror(ShapeGeom g)
        {
            foreach (var L in AllLoops(g))
                for (int i = 0; i < L.Pts.Count; i++) L.Pts[i] = new ShapePt(L.Pts[i].X, -L.Pts[i].Y, -L.Pts[i].B);
            for (int i = 0; i < g.Joints.Count; i++)
                g.Joints[i] = new[] { new ShapePt(g.Joints[i][0].X, -g.Joints[i][0].Y), new ShapePt(g.Joints[i][1].X, -g.Joints[i][1].Y) };
        }

        /// <summary>Shifts every loop and joint so the outline's box is centred on zero.</summary>
        private static void Centre(ShapeGeom g)
        {
            Bounds(g.Outline, out var x0, out var y0, out var x1, out var y1);
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            foreach (var L in AllLoops(g))
                for (int i = 0; i < L.Pts.Count; i++) L.Pts[i] = new ShapePt(L.Pts[i].X - cx, L.Pts[i].Y - cy, L.Pts[i].B);
            for (int i = 0; i < g.Joints.Count; i++)
                g.Joints[i] = new[] { new ShapePt(g.Joints[i][0].X - cx, g.Joints[i][0].Y - cy), new ShapePt(g.Joints[i][1].X - cx, g.Joints[i][1].Y - cy) };
        }

        // ---------------------------------------------------------------- the geometry the counts are made of

        /// <summary>A bulged chord's arc (the bulge tan of a quarter of the sweep, a positive sweep
        /// counter-clockwise). False for a straight side.</summary>
        public static bool ArcOf(ShapePt p0, ShapePt p1, out double cx, out double cy, out double r, out double a0, out double sweep)
        {
            cx = cy = r = a0 = sweep = 0;
            double b = p0.B;
            if (Math.Abs(b) < 1e-12) return false;
            double dx = p1.X - p0.X, dy = p1.Y - p0.Y, d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-12) return false;
            double mx = (p0.X + p1.X) / 2, my = (p0.Y + p1.Y) / 2, nx = -dy / d, ny = dx / d;
            // The centre sits sag = (d/2)(1 − b²)/(2b) along the chord's left normal. With b = 1,
            // sag is 0 and the centre lies on the midpoint.
            double sag = d / 2 * (1 - b * b) / (2 * b);
            cx = mx + nx * sag; cy = my + ny * sag;
            r = d / 2 * (1 + b * b) / (2 * Math.Abs(b));
            a0 = Math.Atan2(p0.Y - cy, p0.X - cx);
            sweep = 4 * Math.Atan(b);
            return true;
        }

        static IEnumerable<KeyValuePair<ShapePt, ShapePt>> Segments(ShapeLoop l)
        {
            int n = l.Pts.Count, segs = l.Closed ? n : n - 1;
            for (int i = 0; i < segs; i++) yield return new KeyValuePair<ShapePt, ShapePt>(l.Pts[i], l.Pts[(i + 1) % n]);
        }

        /// <summary>The box of a loop's corners, and of every bulged arc between them (its
        /// extremes where the circle reaches a cardinal angle the arc covers).</summary>
        public static void Bounds(ShapeLoop l, out double x0, out double y0, out double x1, out double y1)
        {
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            if (l == null || l.Pts.Count == 0) { x0 = y0 = x1 = y1 = 0; return; }
            foreach (var p in l.Pts)
            { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
            foreach (var s in Segments(l))
                if (ArcOf(s.Key, s.Value, out var cx, out var cy, out var r, out var a0, out var sw))
                    for (int q = -8; q <= 8; q++)
                    {
                        double ang = q * Math.PI / 2;
                        double d = sw > 0 ? Norm(ang - a0) : Norm(a0 - ang);
                        if (d > 1e-12 && d < Math.Abs(sw) - 1e-12)
                        {
                            double x = cx + r * Math.Cos(ang), y = cy + r * Math.Sin(ang);
                            x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
                        }
                    }
        }

        private static double Norm(double a) { double d = a % (2 * Math.PI); return d < 0 ? d + 2 * Math.PI : d; }

        /// <summary>A loop's length: straight sides their chord, bulges their arc.</summary>
        public static double Length(ShapeLoop l)
        {
            double sum = 0;
            foreach (var s in Segments(l))
            {
                if (ArcOf(s.Key, s.Value, out _, out _, out var r, out _, out var sw))
                    sum += r * Math.Abs(sw);
                else
                    sum += Math.Sqrt(Math.Pow(s.Value.X - s.Key.X, 2) + Math.Pow(s.Value.Y - s.Key.Y, 2));
            }
            return sum;
        }

        /// <summary>Area: the shoelace over the corners plus each bulged arc's circular segment
        /// (r²(θ - sin θ)/2, signed by the sweep), returned unsigned.</summary>
        public static double Area(ShapeLoop l)
        {
            if (l == null || l.Pts.Count < 2) return 0;
            double sum = 0; int n = l.Pts.Count;
            for (int i = 0; i < n; i++)
            {
                var a = l.Pts[i]; var b = l.Pts[(i + 1) % n];
                sum += a.X * b.Y - b.X * a.Y;
            }
            sum /= 2;
            for (int i = 0; i < n; i++)
                if (ArcOf(l.Pts[i], l.Pts[(i + 1) % n], out _, out _, out var r, out _, out var sw))
                {
                    double m = Math.Abs(sw);
                    // The circular segment is added or subtracted according to the bulge's sign,
                    // so arcs that bulge outward count as area.
                    sum += Math.Sign(sw) * r * r * (m - Math.Sin(m)) / 2;
                }
            // The absolute value makes the result independent of winding. Mirrored and picked
            // shapes may run either way.
            return Math.Abs(sum);
        }

        private static void Measure(ShapeGeom g, ShapeSpec spec)
        {
            Bounds(g.Outline, out var x0, out var y0, out var x1, out var y1);
            g.W = x1 - x0; g.H = y1 - y0;
            // Footprint: outline less holes.
            g.AreaMm2 = Area(g.Outline) - g.Holes.Sum(h => Area(h));
            g.PerimeterMm = Length(g.Outline);
            g.SeatEdgeMm = g.Seat.Sum(s => Length(s));
            g.Seats = 0;
            // An unknown shape gets no seats, although its lengths and area are still measured.
            if (!g.Known) return;
            var f = ShapeFormula.SeatsFor(g.Kind);
            foreach (var s in g.Seat)
            {
                // each seat edge is counted on its own, its length given to the formula as SeatEdge
                var vals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                    { { "SeatEdge", Length(s) }, { "Segments", spec.V("N") } };
                foreach (var kv in spec.Vals) if (!vals.ContainsKey(kv.Key)) vals[kv.Key] = kv.Value;   // a measure shadows a field of the same name
                string seatWhy;
                var n = ShapeFormula.Eval(f.Expr, vals, out seatWhy);
                // A NaN result from the formula adds nothing. Every other result is rounded per
                // seat edge before it is added.
                if (!double.IsNaN(n)) g.Seats += (int)Math.Round(n);
            }
        }

        /// <summary>A size's seat count: from its parts when it has them and they give one,
        /// otherwise from its shape.</summary>
        public static int SeatsOf(BlockSize s)
        {
            var spec = ReadSpec(s);
            if (spec == null) return 0;
            if (!string.IsNullOrEmpty(s.Construction))
                try { var _c = Construction.Parse(s.Construction);
                      var _n = TableSets.SeatsOf(spec, _c);
                      // A negative result from the parts means no answer, so it falls through to
                      // the next count.
                      if (_n >= 0) return _n;
                      var _r = SeatCount.Of(_c, spec, FurnitureSizes.Mm(s.Thickness), FurnitureSizes.Mm(s.SeatHeight));
                      if (_r != null && _r.Seats >= 0) return _r.Seats; }
                catch (Exception ex) { Fault.Note("FurnitureShapes.SeatsOf — the seats were not worked out from the parts", ex); }
            var geom = Geometry(spec);
            // An invalid shape counts zero seats, not an error.
            return geom.Empty ? 0 : geom.Seats;
        }

        /// <summary>The shape's computed values, each with how and from what it is worked out:
        /// seats, seat edge, footprint, perimeter and overall size.</summary>
        public static List<ShapeComputed> ComputedOf(ShapeSpec spec, ShapeGeom g)
        {
            var L = new List<ShapeComputed>();
            if (g == null || g.Empty) return L;
            var inv = CultureInfo.InvariantCulture;
            var f = ShapeFormula.SeatsFor(g.Kind);
            if (g.Known)
                L.Add(new ShapeComputed
                {
                    Name = "Seats",
                    Value = g.Seats.ToString(inv),
                    How = ShapeFormula.Display(f.Expr) + (g.Seat.Count > 1 ? ", each seat edge on its own" : ""),
                    Source = f.Source, Yours = f.Yours,
                });
            L.Add(new ShapeComputed { Name = "Seat Edge", Value = MadeUnits.Said(g.SeatEdgeMm), How = "the seat side's edges", Source = "the shape itself" });
            L.Add(new ShapeComputed { Name = "Footprint", Value = (g.AreaMm2 / 1e6).ToString("0.00", inv) + " m²", How = "the outline, less its holes", Source = "the shape itself" });
            L.Add(new ShapeComputed { Name = "Perimeter", Value = MadeUnits.Said(g.PerimeterMm), How = "the outline's length", Source = "the shape itself" });
            L.Add(new ShapeComputed { Name = "Overall", Value = MadeUnits.PlainSet(g.W, g.H) + (MadeUnits.Imperial() ? "" : " " + MadeUnits.Unit()), How = "its box, as placed unturned", Source = "the shape itself" });
            return L;
        }

        // ---------------------------------------------------------------- words, and the drawing's identity

        /// <summary>The size's shape as its words. An unknown shape words as its own name.</summary>
        public static string Words(ShapeSpec spec)
        {
            if (spec == null) return "";
            var kind = Find(spec.Kind);
            if (kind == null) return NameOf(spec.Kind);
            Func<string, string> n = key => Num(spec.V(key));
            switch (kind.Id)
            {
                case "rect": return "Rectangle " + n("L") + " × " + n("W");
                case "square": return "Square " + n("A");
                case "circle": return "Circle Ø" + n("D");
                case "ellipse": return "Ellipse " + n("A") + " × " + n("B");
                case "rrect": return "Rounded " + n("L") + " × " + n("W") + " · R" + n("R");
                case "l": return "L-Shape " + n("A") + " / " + n("B") + " · " + n("T") + " Wide";
                case "u": return "U-Shape " + n("A") + " Across · " + n("B") + " Legs · " + n("T") + " Wide";
                case "arc": return "Curved R" + n("R") + " · " + n("G") + "° · " + n("T") + " Deep";
                case "ring": return "Tree Ring Ø" + n("I") + " / Ø" + n("O") + " · " + n("N") + " Segments";
                case "poly": return "Polygon " + n("N") + " Sides · " + n("F") + " Across Flats";
                case "irr": return "Irregular · " + spec.Points.Count + " Points";
                case "steps": return "Stepped R" + n("R") + " · " + n("G") + "° · " + n("N") + " Tiers of " + n("T");
                case "wave": return "Wave " + n("L") + " · " + n("A") + " Each Way · " + n("D") + " Deep";
                case "spiral": return "Spiral R" + n("R1") + " to R" + n("R2") + " · " + n("G") + "° · " + n("D") + " Deep";
                case "sweep": return "Sweep · " + spec.Points.Count + " Points · " + n("D") + " Wide";
                case "multi": return "Two Levels " + n("L") + " × " + n("W") + " · Seat " + n("S") + " · Perch at " + n("P");
            }
            return kind.Name;
        }

        /// <summary>What the block's geometry is made of, as one comparable line: the drawing
        /// version, the kind, the seat side, every value at three places, the points and seat
        /// edges, and for an unknown shape its box.</summary>
        public static string GeometryKey(ShapeSpec spec)
        {
            if (spec == null) return "";
            var s = new StringBuilder();
            // The drawing version comes first, so changing DrawVersion renames every block even
            // when no value has changed. The kind is lower-cased and the values are ordered
            // without regard to case, so the same spec always gives the same key.
            s.Append(DrawVersion).Append('|').Append((spec.Kind ?? "").ToLowerInvariant()).Append('|').Append(spec.Seat ?? "");
            foreach (var kv in spec.Vals.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                s.Append('|').Append(kv.Key.ToUpperInvariant()).Append('=').Append(Math.Round(kv.Value, 3).ToString("0.###", CultureInfo.InvariantCulture));
            if (spec.Points.Count > 0) s.Append("|P=").Append(PointsText(spec.Points, null));
            if (spec.SeatEdges.Count > 0) s.Append("|S=").Append(string.Join(",", spec.SeatEdges.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray()));
            // An unknown shape draws as its box, so its box is part of its key.
            if (Find(spec.Kind) == null) s.Append("|box=").Append(Num(spec.BoxL)).Append('x').Append(Num(spec.BoxW)).Append('x').Append(Num(spec.BoxD));
            return s.ToString();
        }

        /// <summary>FNV-1a over the UTF-8 bytes, as 8 upper-case hex digits.</summary>
        public static string Hash8(string s)
        {
            // FNV-1a runs in unchecked arithmetic because the multiply overflows uint on purpose,
            // and the result must stay the same on every run and machine, since block names and
            // versions are built from it.
            unchecked
            {
                uint h = 2166136261;
                foreach (var b in Encoding.UTF8.GetBytes(s ?? ""))
                { h ^= b; h *= 16777619; }
                return h.ToString("X8", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>LS_T_{first 8 hex digits of the size id}_{hash8 of the geometry key}.</summary>
        public static string BlockName(string sizeId, ShapeSpec spec)
        {
            // Only hex digits of the size id are kept and upper-cased, so the same id gives the
            // same name whatever its case or punctuation. An id with no hex digits gets NOID, and
            // two such sizes then differ only by their geometry hash.
            string raw = new string((sizeId ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            string g = raw.Length == 0 ? "NOID" : (raw.Length <= 8 ? raw : raw.Substring(0, 8));
            string hash = Hash8(GeometryKey(spec));
            return ("LS_T_" + g + "_" + hash);
        }

        /// <summary>True the first time a kind is asked about, false after that.</summary>
        public static bool FirstSay(string kind)
        {
            // The lock is there because the set is shared by all callers.
            lock (Said) { return Said.Add(kind ?? ""); }
        }
        private static readonly HashSet<string> Said = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ---------------------------------------------------------------- a polyline, kept

        /// <summary>An irregular's corners from a polyline's vertices in drawing units: scaled to
        /// millimetres by <paramref name="mmPerUnit"/>, bulges kept as they are, a repeated last
        /// point dropped, and moved so the lowest left is zero, rounded to a tenth. Null, with
        /// <paramref name="why"/>, if they do not make a valid shape.</summary>
        public static List<ShapePt> FromPolyline(IList<ShapePt> vertsInDrawingUnits, double mmPerUnit, out string why)
        {
            why = null;
            var pts = new List<ShapePt>();
            if (vertsInDrawingUnits == null || vertsInDrawingUnits.Count == 0)
            { why = "The polyline has no corners."; return null; }
            // A scale that is not positive, or is NaN, counts as 1.
            if (!(mmPerUnit > 0)) mmPerUnit = 1;
            foreach (var v in vertsInDrawingUnits) pts.Add(new ShapePt(v.X * mmPerUnit, v.Y * mmPerUnit, v.B));
            // a repeated last point is not a corner
            if (pts.Count > 1)
            {
                var f = pts[0]; var l = pts[pts.Count - 1];
                // A tolerance of 0.05 mm drops a closing vertex that repeats the first even when
                // it is not exactly equal.
                if (Math.Abs(f.X - l.X) < 0.05 && Math.Abs(f.Y - l.Y) < 0.05) pts.RemoveAt(pts.Count - 1);
            }
            double minX = pts.Min(p => p.X); double minY = pts.Min(p => p.Y);
            for (int i = 0; i < pts.Count; i++)
                pts[i] = new ShapePt(Math.Round((pts[i].X - minX) * 10) / 10, Math.Round((pts[i].Y - minY) * 10) / 10, pts[i].B);
            // Validation runs on the rounded points, so corners that rounding merges are refused
            // here.
            var chk = Validate(new ShapeSpec { Kind = "irr", Points = pts });
            if (chk.Length > 0) { why = chk; return null; }
            return pts;
        }
    }
}
