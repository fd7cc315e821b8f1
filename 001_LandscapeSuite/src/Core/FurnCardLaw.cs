using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // The law — FURNCARDLAW. The Furniture Card is the whole Furniture Assembler in one
    // place: a library is pictured standing, so its standing details can be read; a size is
    // pictured in the project's plan. This file is the testable half: the card's words, its group
    // order, and the two things it may never restate — a size's numbers and a part's shape. A
    // seat count is the card's own figure, worked out from a length and a seat's own width.
    public static class FurnCardLaw
    {
        public const string CardTitle = "Furniture Card";
        public const string SizeCardTitle = "Size Card";
        public const string WhatItIs = "What It Is";
        public const string ItsSizes = "Its Sizes";
        public const string ThisSize = "This Size";
        public const string FinishesItComesIn = "Finishes It Comes In";
        public const string WhatTheMakerPublishes = "What the Maker Publishes";
        public const string OnItsShelf = "On Its Shelf";
        public static readonly string[] LibraryGroups = new string[]
        {
            WhatItIs, ItsSizes, ThisSize, FinishesItComesIn, WhatTheMakerPublishes,
        };
        public static readonly string[] SizeCardGroupsSeating = new string[]
        {
            "Its Shape", "Seats", "Finish", "Fixing", HowItDraws, WhereItIsDrawn,
        };
        public static readonly string[] SizeCardGroupsPiece = new string[]
        {
            "Its Shape", "Finish", "Fixing", HowItDraws, WhereItIsDrawn,
        };
        public const string AddASize = "＋ Add a Size";
        public const string Pictures = "Pictures";
        public const string Table = "Table";
        public const string PerPart = "per part · ";
        public const string ItsShape = "Its Shape";
        public const string SeatsGroup = "Seats";
        public const string Finish = "Finish";
        public const string Fixing = "Fixing";
        public const string HowItDraws = "How It Draws";
        public const string WhereItIsDrawn = "Where It Is Drawn";
        // A row that names the factory's own design of that part — because that part ships with no
        // finish of its own, and the Finish field shows whatever was last typed. The words are one
        // law's, so the window and the test read the same.
        public const string FromFinishes = "from Finishes It Comes In";
        public const string SizeStripAdd = "＋";
        public const string OpenTheProjectCard = "Open the Project Card";
        public const string EditItsShape = "Edit Its Shape…";
        public const string NewLikeThis = "New Like This…";
        public const string Delete = "Delete";
        public const string Rename = "Rename…";
        public const string SearchOut = "Search ↗";
        public const string More = "More ▾";
        public const string Place = "▶ Place";
        public const string Close = "Close";
        public const string SaveThisOne = "Save This One";
        public const string LibraryFoot =
            "The library’s own record. A project that takes it gets its own copy.";
        public const string PointAtARow = "Point at a row";
        public const string PointAtARowRest =
            ": its part lights in the picture, and this line says what it is, with this card’s numbers.";
        // What the card prints where the maker never gave a figure.
        public const string NotGivenByTheMaker = "not given by the maker";
        // The one line a caption has under it when there is nothing of the thing to draw. Two will
        // creep in over so long a card, so the card has one, and the test reads it from here too.
        public const string NoPhotoYet = "no photo yet · its plan is its picture";
        public const string OpensOn = "Plan";
        public const string PartsProp = "finish_parts";

        // A library's card has no tab it cannot use: only a size's card has an elevation.
        public static string[] Views(bool sizeCard)
        {
            return sizeCard ? new string[] { "Photo", OpensOn, "Elevation" }
                            : new string[] { "Photo", OpensOn };
        }

        // The type a size's shape is read as — the one AssemblerLaw keeps, and the one the
        // library's pictured standing runs. Kept here as one road, so the card and the library
        // does not read the same size two ways. The shape the card draws from — its stored one,
        // else one of the same type. It is kept on its own so the card's numbers can be read off
        // it too: a round boll is a round boll, not a square one that was never typed.
        public static string TypeOf(BlockSize z, string shelf)
        {
            return AssemblerLaw.TypeOfSpec(SpecOf(z, shelf), shelf);
        }

        public static ShapeSpec SpecOf(BlockSize z, string shelf)
        {
            if (z == null) return null;
            ShapeSpec spec = null;
            try { spec = FurnitureShapes.ReadSpec(z); }
            catch (Exception ex)
            {
                // Said, not swallowed — and marked, so the project's bug log can see whether a
                // card that would not open is the file on disk or the program's own fault.
                Fault.Note("FurnCardLaw — a size's shape was not read", ex);
            }
            if (spec == null) spec = AssemblerLaw.StandIn(z, shelf);
            if (spec == null)
            {
                // A row with no shelf behind it (a stray edited into the file) still gets a card,
                // drawn from its own size as a plain block.
                double L = FurnitureSizes.Mm(z.L), W = FurnitureSizes.Mm(z.W);
                spec = FurnitureShapes.Fresh("rect", null);
                if (L > 0) spec.Vals["L"] = L;
                if (W > 0) spec.Vals["W"] = W;
            }
            return spec;
        }

        public static AsmNumbers NumbersOf(BlockSize z, string shelf, out string type)
        {
            ShapeSpec spec = SpecOf(z, shelf);
            type = AssemblerLaw.TypeOfSpec(spec, shelf);
            bool anyPresent;
            AsmNumbers nums = AssemblerLaw.FromSpec(type, spec,
                FurnitureSizes.Mm(z == null ? null : z.Thickness),
                FurnitureSizes.Mm(z == null ? null : z.SeatHeight), out anyPresent);
            // A null size gives an empty code, never null, so the foot and strip lines can join it
            // directly.
            nums.Code = z == null ? "" : (z.Code ?? "").Trim();
            // A grate's own numbers are the tile it is shaped for and the frame's outer side, and
            // they live on the size's own columns — so the card reads the tile's diameter there when
            // the shape never went through the modal. It also says a round frame has no open flap.
            if (type == "grate" && z != null)
            {
                double od = FurnitureSizes.Mm(z.Diameter);
                // When no diameter column is given, the tile size is read from the label instead.
                if (od <= 0) od = AssemblerLaw.DiaFromLabel(z.Label);
                if (od > 0) nums.N["OD"] = od;
                // The flap is set to 0 only when the shape never recorded one, so a stored value
                // is kept.
                if (spec == null || !spec.Vals.ContainsKey("a.OP")) nums.N["OP"] = 0d;
            }
            return nums;
        }

        public static bool Seats(string type) { return AssemblerLaw.Seats(type); }
        public static int SeatCount(double lengthMm, double seatWidthMm) { return AssemblerLaw.BenchSeats(lengthMm, seatWidthMm); }

        // The seat count's own working: the arithmetic behind the number, in the drawing's units.
        public static string SeatSum(double lengthMm, double seatWidthMm, string unit)
        {
            // A zero or missing measure asks for input instead of dividing by it.
            if (lengthMm <= 0 || seatWidthMm <= 0) return "worked out: type the length and the seat width";
            return "worked out: " + MadeUnitsIn(lengthMm, unit) + " ÷ " + MadeUnitsIn(seatWidthMm, unit)
                   + " = " + SeatCount(lengthMm, seatWidthMm).ToString(Inv);
        }

        // How many seats the size lays down in a plan: a table's own count is the two edges'
        // (the end caps are the table's, and none of its measure), a bench's is the one rule.
        public static int SeatsOf(string type, AsmNumbers p)
        {
            if (!Seats(type)) return 0;
            // A table that seats on both edges counts each edge by the same rule, so a 1800 mm
            // table with 600 mm seats and 3 seats an edge shows 6.
            if (type == "table")
                return p.Pick("seats") == "One Side"
                    ? SeatCount(p["L"], p["SW"])
                    : 2 * SeatCount(p["L"], p["SW"]);
            // A bench passes its seat width as it is, leaving any zero to BenchSeats.
            return SeatCount(p["L"], p["SW"]);
        }

        public static string SeatsWord(int n) { return n == 1 ? "1 seat" : n.ToString(Inv) + " seats"; }

        // A length in millimetres, written in the drawing's units, so the card matches the drawing.
        private static string MadeUnitsIn(double mm, string unit) { return MadeUnits.BoxIn(mm, unit); }

        // A library names what it makes, of what, and how many sizes: the Maker, the Materials
        // the chart records, and the size count.
        public static string LibraryWhat(string maker, string materials, int sizes)
        {
            var what = new List<string>();
            if (!string.IsNullOrWhiteSpace(maker)) what.Add(maker.Trim());
            string made = (materials ?? "").Trim();
            // Materials split on ·, comma, semicolon or slash and come back lower-case and
            // comma-joined: "Oak / Steel" becomes "oak, steel".
            if (made.Length > 0)
                what.Add(string.Join(", ", made.Split(new char[] { '·', ',', ';', '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0).ToArray()));
            // The size count is always added, even when maker and materials are blank.
            what.Add(sizes == 1 ? "1 size" : sizes.ToString(Inv) + " sizes");
            return string.Join(" · ", what.ToArray());
        }

        public static string SizeLine(string type, AsmNumbers p, string unit)
        {
            switch (type)
            {
                // A square grate prints its side twice, 600 × 600; any other shape prints it once
                // behind Ø.
                case "grate": return (p.Pick("shape") == "Square" ? "" : "Ø")
                    + MadeUnitsIn(p["OD"], unit) + (p.Pick("shape") == "Square" ? " × " + MadeUnitsIn(p["OD"], unit) : "");
                // A round bin or boll is its diameter; a round planter is its length written once
                // as a diameter, a square one its length by its width.
                case "bin": case "boll": return (p.Pick("shape") == "Square" ? "" : "Ø") + MadeUnitsIn(p["D"], unit);
                case "plant": return (p.Pick("shape") == "Round"
                    ? "Ø" + MadeUnitsIn(p["L"], unit) : MadeUnitsIn(p["L"], unit) + " × " + MadeUnitsIn(p["W"], unit));
                case "cyc": return MadeUnitsIn(p["L"], unit) + " × " + MadeUnitsIn(p["H"], unit) + " high";
                case "table": case "wall": return MadeUnitsIn(p["L"], unit) + " × " + MadeUnitsIn(p["W"], unit);
                // Any type not named above is read as length by depth.
                default: return MadeUnitsIn(p["L"], unit) + " × " + MadeUnitsIn(p["D"], unit);
            }
        }

        // A size's title line: its numbers and what seats or wears are part of it.
        public static string SizeWhat(string type, AsmNumbers p, string unit, string seatFinish, string frameFinish)
        {
            var what = new List<string> { SizeLine(type, p, unit) };
            if (Seats(type)) what.Add(SeatsWord(SeatsOf(type, p)));
            string s = Short(seatFinish), f = Short(frameFinish);
            // A frame finish is shown only with a seat finish; alone it is dropped.
            if (s.Length > 0 && f.Length > 0) what.Add(s + " on " + f);
            else if (s.Length > 0) what.Add(s);
            return string.Join(" · ", what.ToArray());
        }

        // A finish line's first clause, the part before its first "·".
        private static string Short(string finish)
        {
            string f = (finish ?? "").Trim();
            int cut = f.IndexOf('·');
            // Cutting happens only when · is past the first character, so a finish that opens with
            // · keeps its whole text.
            return (cut > 0 ? f.Substring(0, cut) : f).Trim();
        }

        // The one line a size's strip mark carries: its name, with the seat count for a piece
        // that seats anyone; a size with no name reads as its size line.
        public static string StripWords(BlockSize z, string type, AsmNumbers p, string unit)
        {
            string name = SizeName(z);
            // A seating piece always joins the name and count, even when the name is empty, which
            // leaves the line opening with " · ".
            if (Seats(type)) return name + " · " + SeatsWord(SeatsOf(type, p));
            return name.Length > 0 ? name : SizeLine(type, p, unit);
        }

        // A size's own words for its name, where it has any: its label, unless the label only
        // gives dimensions; else its code; else the size's title.
        public static string SizeName(BlockSize z)
        {
            if (z == null) return "";
            string label = (z.Label ?? "").Trim();
            // Only a label that opens with two numbers around × or x counts as dimensions, so
            // "1800 x 600 bench" is passed over for the code.
            bool dims = System.Text.RegularExpressions.Regex.IsMatch(
                label, @"^\s*[0-9.,]+\s*[×x]\s*[0-9.,]+");
            if (label.Length > 0 && !dims) return label;
            string code = (z.Code ?? "").Trim();
            if (code.Length > 0) return code;
            // If the title cannot be made, the label comes back, including a dimensions-only one.
            try { return FurnitureSizes.Title(z); } catch { return label; }
        }

        // The card's foot lines: a project's copy, a size, and a size opened from the drawing.
        public static string ProjectFoot(int sizes, double placed)
        {
            return "This project’s own copy · " + (sizes == 1 ? "1 size" : sizes.ToString(Inv) + " sizes")
                + (placed > 0 ? " · " + placed.ToString("0.##", Inv) + " placed" : "");
        }
        public static string SizeFoot(string code, double placed, bool facesPath)
        {
            string head = (code ?? "").Trim();
            return (head.Length > 0 ? head + " · " : "")
                + placed.ToString("0.##", Inv) + " placed on the project · ▶ Place draws the next one"
                + (facesPath ? ", facing the path" : "");
        }
        public static string PlacedFoot(string setOut, string drawing)
        {
            string s = (setOut ?? "").Trim(), d = (drawing ?? "").Trim();
            return "Opened from the drawing" + (s.Length > 0 ? " · " + s + (d.Length > 0 ? " in " + d : "") : (d.Length > 0 ? " · " + d : ""));
        }

        // The parts a size of each type always carries, in the order its card groups them.
        public static string[] PartsOf(string type)
        {
            switch (type)
            {
                case "grate": return new[] { "Grate", "Frame" };
                case "bench": case "wall": case "table": return new[] { "Seat and Back", "Frame" };
                default: return new[] { "Body" };
            }
        }

        // The bolt callout a fixing line opens with ("4 bolts a side · the drawing every 1.8 m"),
        // or "" where the fixing names none. Moved with the rest of the line's reading.
        public static string BoltsOf(string fixing)
        {
            var bolts = Regex.Match(fixing ?? "", @"\d+\s+bolts?\s+a\s+\w+", RegexOptions.IgnoreCase);
            return bolts.Success ? bolts.Value : "";
        }

        // A size's parts and their materials, out of the column a size carries
        // ("part=material|material;part=…"). Every part its type always carries is there, empty
        // where the column names none.
        public static List<KeyValuePair<string, List<string>>> ReadParts(string cell, string type,
            IEnumerable<string> makerFinishes)
        {
            var parts = new List<KeyValuePair<string, List<string>>>();
            foreach (string part in (cell ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                // A part with no "=" or nothing before it is skipped.
                if (eq <= 0) continue;
                string name = part.Substring(0, eq).Trim();
                List<string> materials = part.Substring(eq + 1).Split('|')
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                // A named part with no materials is kept, empty, so it still has its own row.
                if (name.Length > 0) parts.Add(new KeyValuePair<string, List<string>>(name, materials));
            }
            // Required parts are compared without regard to case, so "frame=" in the column stops
            // a second Frame row.
            foreach (string want in PartsOf(type))
                if (!parts.Any(p => string.Equals(p.Key, want, StringComparison.OrdinalIgnoreCase)))
                    parts.Add(new KeyValuePair<string, List<string>>(want, new List<string>()));
            // Nothing anywhere names this size yet, and its library's sheet quotes finishes: those
            // are the size's to start from, on its first part. A size that wrote a
            // material keeps its own.
            if (parts.All(p => p.Value.Count == 0) && makerFinishes != null)
                parts[0].Value.AddRange(makerFinishes.Where(f => !string.IsNullOrWhiteSpace(f))
                    .Select(f => f.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));
            return parts;
        }

        // Back into the column: the part's own characters cannot break the string's two
        // separators, and a blank part is nothing chosen.
        public static string WriteParts(IEnumerable<KeyValuePair<string, List<string>>> parts)
        {
            return string.Join(";", (parts ?? new KeyValuePair<string, List<string>>[0])
                .Where(p => p.Value != null && p.Value.Count > 0)
                .Select(p => p.Key.Replace(";", ",").Replace("=", "-") + "="
                    + string.Join("|", p.Value.Select(v => v.Replace("|", "/").Replace(";", ",")))).ToArray());
        }

        /// <summary>The colour a finish's swatch is painted in, as a hex colour: a RAL number
        /// first, else a material or colour word, else a neutral grey.</summary>
        public static string SwatchHex(string finish)
        {
            string s = (finish ?? "").ToLowerInvariant();
            // Runs on the lower-cased text, so "RAL 7016" and "ral7016" both match.
            var ral = Regex.Match(s, @"ral\s*(\d{4})");
            // Any RAL number not in this table gets a fixed grey, and no word below is checked.
            if (ral.Success) switch (ral.Groups[1].Value)
            {
                case "7016": return "#383e42"; case "9005": return "#0e0e10";
                case "7021": return "#2f3234"; case "7035": return "#d7d7d7";
                case "9010": return "#f7f5ee"; case "6005": return "#0f4336";
                case "6009": return "#27352a"; case "5010": return "#13447c";
                case "3000": return "#a72920"; case "1015": return "#e6d2b5";
                case "7037": return "#7a7b7a"; case "7040": return "#9da3a6";
                case "8017": return "#45322e"; case "9006": return "#a1a1a0";
                case "9007": return "#878581"; case "7022": return "#4b4d46";
                default: return "#6b6f73";
            }
            // Order matters: the first word found wins, so "black stainless" is painted stainless
            // and "oak-look primed" primed.
            if (s.Contains("cast iron")) return "#4a4d50";
            if (s.Contains("primed")) return "#6b6b66";
            if (s.Contains("galvan")) return "#9aa0a6";
            if (s.Contains("stainless")) return "#c8ccd0";
            if (s.Contains("corten") || s.Contains("cor-ten") || s.Contains("weathering"))
                return "#8a4b2a";
            if (s.Contains("iroko")) return "#8c6a43";
            if (s.Contains("accoya")) return "#a7865c";
            // Oak comes before the general wood words, so "oak timber" gets the oak colour.
            if (s.Contains("oak")) return "#b08b5a";
            if (s.Contains("teak")) return "#9a7347";
            if (s.Contains("larch") || s.Contains("pine") ||
                s.Contains("timber") || s.Contains("wood"))
                return "#a07c52";
            if (s.Contains("concrete")) return "#8e8e8a";
            if (s.Contains("granite")) return "#77787a";
            if (s.Contains("black")) return "#151515";
            if (s.Contains("white")) return "#eeeeea";
            if (s.Contains("aluminium") || s.Contains("aluminum") || s.Contains("anodised")) return "#b4b8bc";
            return "#7b7f84";
        }

        // The groups a size's card shows: a seating piece has a Seats group, any other piece none.
        public static string[] SizeCardGroups(string type)
        {
            return Seats(type) ? SizeCardGroupsSeating : SizeCardGroupsPiece;
        }
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
