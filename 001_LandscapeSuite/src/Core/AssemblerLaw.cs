/*
 * Holds the assembler's wording, its type table and its sizing rules, and turns a piece's numbers
 * into what the wizard shows and what gets stored. A piece is a type id plus an AsmNumbers of
 * named numbers and named choices, which Defaults or MakerDefaults fill first. Count works out the
 * seats or count, and TabLabel and FootLine word it; Groups builds the parts pages and calls Count
 * for their headers. ToSpec writes the numbers into a ShapeSpec: the drawn sizes go in as plain
 * keys, and every number and each choice listed in Choices goes in again under "a." keys. FromSpec
 * reads them back, after TypeOfSpec has picked the type. StandIn and DiaFromLabel build a plain
 * circle or rectangle for a library size of a type that seats no one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Core
{
    /// <summary>The Assembler, rule by rule. What the wizard shows
    /// is this file: its words, its decisions, its end state. The drawing of a piece is
    /// the drawing's law; the wizard never promises what that law would not draw.</summary>
    public static class AssemblerLaw
    {
        /// <summary>
        /// Formats and parses numbers with a dot decimal whatever the machine's culture, so worked
        /// sums and label reads match everywhere.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Fixed wording kept as constants so each phrase is typed once; FootLine builds its
        /// closing words from AddToTheLibrary and Save.
        /// </summary>
        public const string Rename = "Rename…";
        public const string DrawnFrom = "Drawn From";
        public const string ItsNumbers = "Its Numbers";
        public const string AMakersBlock = "A Maker’s Block";
        public const string AddASize = "＋ Add a Size";
        public const string ARun = "A Run…";
        public const string TypeWord = "Type";
        public const string AddToTheLibrary = "Add to the Library";
        public const string Save = "Save";
        public const string Cancel = "Cancel";
        public const string NewInTheLibrary = "new in the library";
        public const string TheLibrarysPiece = "the library’s piece";
        public const string TrueProportion = "true proportion · ";
        public const string PointAtARow = "Point at a row";
        public const string PointAtARowRest = ": its part lights in the drawing, and this line says what it is, with this size’s numbers.";
        public const string EditItsShape = "Edit Its Shape…";

        /// <summary>The eight types, by id, name, noun and shelf. A piece's shelf
        /// header may name its type and its size after it (Sample_library.lsuproj);
        /// TypeOf reads the name.</summary>
        public static readonly List<AsmType> Types = new List<AsmType>
        {
            new AsmType { Id = "bench", Name = "Bench", Noun = "Bench", Shelf = "Benches" },
            new AsmType { Id = "wall", Name = "Seat Wall Top", Noun = "Seat Top", Shelf = "Seat Walls and Steps" },
            new AsmType { Id = "grate", Name = "Tree Grate", Noun = "Grate", Shelf = "Tree Grilles" },
            new AsmType { Id = "bin", Name = "Bin", Noun = "Bin", Shelf = "Bins" },
            new AsmType { Id = "boll", Name = "Bollard", Noun = "Bollard", Shelf = "Bollards" },
            new AsmType { Id = "cyc", Name = "Cycle Stand", Noun = "Stand", Shelf = "Cycle Parking" },
            new AsmType { Id = "plant", Name = "Planter", Noun = "Planter", Shelf = "Planters" },
            new AsmType { Id = "table", Name = "Table", Noun = "Table", Shelf = "Tables With Seats" },
        };

        /// <summary>A type by its id; the first, a bench, when none matches.</summary>
        public static AsmType Type(string id) =>
            Types.FirstOrDefault(t => t.Id == id) ?? Types[0];
        /// <summary>
        /// Maps a shelf name to a type id by keyword, and returns empty when nothing matches. The
        /// tests run in a fixed order and the first hit wins. "Seat Walls and Steps" holds both
        /// "wall" and "seat", and it yields wall because the wall test comes before the bench test.
        /// "Tables With Seats" yields table the same way. A null shelf is read as an empty name and
        /// returns empty.
        /// </summary>
        public static string TypeOf(string shelf)
        {
            string s = (shelf ?? "").ToLowerInvariant();
            // Cuts at whichever of the three separator marks comes last. For example, "Street ›
            // Bins" leaves " bins". With no mark, cut is -1 and the whole name is tested.
            int cut = Math.Max(s.LastIndexOf('▸'), Math.Max(s.LastIndexOf('›'), s.LastIndexOf('>')));
            if (cut >= 0) s = s.Substring(cut + 1);   // the shelf's own name, not its library
            if (s.Contains("grille") || s.Contains("grate") || s.Contains("tree guard")) return "grate";
            if (s.Contains("bin") || s.Contains("litter") || s.Contains("waste")) return "bin";
            if (s.Contains("bollard")) return "boll";
            if (s.Contains("cycle") || s.Contains("bike")) return "cyc";
            if (s.Contains("planter")) return "plant";
            if (s.Contains("table") || s.Contains("picnic")) return "table";
            if (s.Contains("wall") || s.Contains("step")) return "wall";
            if (s.Contains("bench") || s.Contains("seat")) return "bench";
            return "";   // no type named by the shelf
        }
        /// <summary>Benches, wall tops and tables seat people; the rest do not.</summary>
        public static bool Seats(string type) => type == "bench" || type == "wall" || type == "table";

        /// <summary>The foundation's own: a bench 2.0 m, a bin Ø520, a Sheffield
        /// cycle stand.</summary>
        public static AsmNumbers Defaults(string type)
        {
            // Builds fresh numbers on each call. d sets a number and c sets a choice word, and
            // every word written here is in the matching Choices list, so ToSpec can store it as
            // an index.
            var n = new AsmNumbers();
            Action<string, double> d = (k, v) => n.N[k] = v;
            Action<string, string> c = (k, v) => n.S[k] = v;
            switch (type)
            {
                case "wall":
                    d("L", 3000); d("W", 450); d("T", 60); d("OH", 30); d("SH", 450);
                    d("SW", 600);
                    c("seat", "Front"); c("fix", "Bedded");
                    break;
                case "grate":
                    c("shape", "Round"); d("OD", 1500); d("OP", 450); d("NR", 3);
                    d("T", 30); d("FW", 40);
                    c("frame", "Angle"); c("guard", "None");
                    // Only the grate and bench defaults set an order code here.
                    n.Code = "AGAL1500";
                    break;
                case "bin":
                    c("shape", "Round"); d("D", 520); d("H", 780); d("cap", 80);
                    c("lid", "Hooded"); c("fix", "Root Fixed");
                    break;
                case "boll":
                    c("shape", "Round"); d("D", 140); d("H", 900);
                    c("head", "Dome"); c("band", "None"); c("fix", "Fixed");
                    break;
                case "cyc":
                    c("kind", "Sheffield"); d("L", 750); d("H", 800); d("TD", 60);
                    c("fix", "Root Fixed");
                    break;
                case "plant":
                    c("shape", "Rectangle"); d("L", 2000); d("W", 500); d("H", 450);
                    d("WT", 60); c("top", "Plain");
                    break;
                case "table":
                    d("L", 2000); d("W", 800); d("TH", 750); d("SW", 600);
                    c("seats", "Both Sides"); c("wc", "None");
                    break;
                // Any id not listed above, including an empty one, gets a bench's numbers.
                default:   // bench
                    d("L", 2000); d("D", 600); d("SH", 450); d("BT", 820); d("SW", 600);
                    c("back", "Low"); c("arms", "Between Seats");
                    c("legs", "Frames"); c("fix", "Bolted");
                    n.Code = "LB-2000";
                    break;
            }
            return n;
        }

        /// <summary>A maker's block's start: a bin's numbers until its boxes
        /// are read.</summary>
        public static AsmNumbers MakerDefaults() => new AsmNumbers
        {
            N = { ["D"] = 520, ["H"] = 780, ["cap"] = 80, ["PL"] = 600, ["PW"] = 600 },
            S = { ["insAt"] = "Centre of Its Plan", ["faces"] = "Down" },
        };

        /// <summary>Seat count = ⌊length ÷ seat width⌋; a bench seats (length/seatWidth)
        /// people, to the millimetre.</summary>
        public static int BenchSeats(double lengthMm, double seatWidthMm)
        {
            // A length or seat width of zero or less gives no seats, which also keeps the division
            // below from running on a zero width. For example, 2000 ÷ 600 = 3.33 floors to 3, and
            // 1800 ÷ 600 stays 3.
            if (lengthMm <= 0 || seatWidthMm <= 0) return 0;
            // A hair's tolerance keeps an exact fit from flooring to one seat fewer.
            return Math.Max(0, (int)Math.Floor(lengthMm / seatWidthMm + 1e-9));
        }

        // Lengths in the project's own unit.
        public static string L(double mm, string unit) => Types_.MadeUnitsBox(mm, unit);
        /// <summary>
        /// Two decimals with a dot, used for the worked quotients and areas; 3000 ÷ 600 prints as
        /// 5.00.
        /// </summary>
        static string R2(double v) => v.ToString("0.00", Inv);

        /// <summary>The count, its word and its working — what the seats page shows.</summary>
        public static AsmCount Count(string type, AsmNumbers p, bool maker, string unit)
        {
            // Each branch sets Big (the figure shown large), Word (its unit word) and one or two
            // worked lines, then returns. A bench falls through the switch to the code after it.
            // The asterisks wrap each result figure.
            var c = new AsmCount();
            if (maker)
            {   // the schedule bills the capacity; the footprint is read from the drawing
                // A maker's block is counted as one piece whatever the type. Both footprint sides
                // show the plan diameter D.
                c.Big = 1; c.Word = "no."; c.Sum1 = "a bin: no seats · *" + Whole(p["cap"]) + " l* typed · footprint read from its";
                c.Sum2 = "plan " + L(p["D"], unit) + " × " + L(p["D"], unit);
                return c;
            }
            switch (type)
            {
                case "wall":
                {
                    int sl = BenchSeats(p["L"], p["SW"]);
                    // Both Sides gives 2 sides and None gives 0; any other pick, Front included,
                    // gives 1. With the defaults, 3000 ÷ 600 = 5 seats on one side gives Big 5,
                    // and Both Sides would give 10.
                    int sides = p.Pick("seat") == "Both Sides" ? 2 : p.Pick("seat") != "None" ? 1 : 0;
                    c.Big = sl * sides;
                    c.Word = "seats";
                    // the rule's own arithmetic, shown
                    c.Sum1 = L(p["L"], unit) + " ÷ " + L(p["SW"], unit) + " = " + R2(p["SW"] > 0 ? p["L"] / p["SW"] : 0) + " → " + sl
                        + (sides == 2 ? " × 2 sides" : "") + " = *" + (sl * sides) + "*";
                    return c;
                }
                case "table":
                {
                    int sl = BenchSeats(p["L"], p["SW"]);
                    // Two sides unless One Side is picked, so the default 2000 ÷ 600 = 3 per side
                    // shows 6 places. This sum shows no decimal quotient.
                    int sides = p.Pick("seats") == "One Side" ? 1 : 2;
                    c.Big = sl * sides;
                    c.Word = "places";
                    c.Sum1 = L(p["L"], unit) + " ÷ " + L(p["SW"], unit) + " = " + sl
                        + (sides == 2 ? " × 2 sides" : "") + " = *" + (sl * sides) + "*";
                    return c;
                }
                case "grate":
                {
                    // Any shape but Square counts as round. The default Ø1500 gives π × 1500² ÷ 4
                    // ÷ 1e6 = 1.77 m², and a square of side 1500 would give 2.25 m².
                    bool round = p.Pick("shape") != "Square";
                    double od = p["OD"];
                    double area = round ? Math.PI * od * od / 4 / 1e6 : od * od / 1e6;
                    // Each ring adds 150 to the opening's diameter, twice the 75 ring width named
                    // in the Groups guide. The defaults give 450 + 150 × 3 = 900 at the last ring.
                    double last = p["OP"] + 150 * p["NR"];
                    c.Big = 1; c.Word = "no.";
                    c.Sum1 = "no seats · counts pieces · footprint " + (round ? "Ø" + L(od, unit) : L(od, unit) + " × " + L(od, unit)) + " = " + R2(area) + " m²";
                    c.Sum2 = "opening Ø" + L(p["OP"], unit) + ", " + Whole(p["NR"]) + " rings → *Ø" + L(last, unit) + "* at the last";
                    return c;
                }
                case "plant":
                    if (p.Pick("top") == "Seat Cap")
                    {
                        // Seat-cap seats use a fixed 600 share rather than SW, so a 2000 planter
                        // gives 2 × 3 = 6 seats.
                        int capSeats = 2 * BenchSeats(p["L"], 600);
                        c.Big = capSeats; c.Word = "seats";
                        c.Sum1 = "seat cap both long sides: 2 × ⌊" + L(p["L"], unit) + " ÷ " + L(600, unit) + "⌋ = *" + capSeats + "*";
                    }
                    else
                    {
                        c.Big = 1; c.Word = "no.";
                        // Volume in m³ from the inside plan, with a wall taken off each side, and
                        // the height less 100. The defaults give 1880 × 380 × 350 ÷ 1e9 = 0.25 m³.
                        double soil = (p["L"] - 2 * p["WT"]) * (p["W"] - 2 * p["WT"]) * (p["H"] - 100) / 1e9;
                        c.Sum1 = "no seats · soil " + soil.ToString("0.00", Inv) + " m³";
                    }
                    return c;
                case "bin":
                    c.Big = 1; c.Word = "no.";
                    c.Sum1 = "no seats · *" + Whole(p["cap"]) + " l* · Ø" + L(p["D"], unit) + " × " + L(p["H"], unit);
                    return c;
                case "cyc":
                    // Shows 2 bikes whatever the stand's kind or size.
                    c.Big = 2; c.Word = "bikes";
                    c.Sum1 = "a Sheffield stand parks *2*, one each side · " + L(1000, unit) + " apart";
                    return c;
                case "boll":
                    c.Big = 1; c.Word = "no."; c.Sum1 = "no seats · Ø" + L(p["D"], unit) + " × " + L(p["H"], unit);
                    c.Sum2 = L(1000, unit) + "–" + L(1200, unit) + " clear between (Inclusive Mobility)";
                    return c;
            }
            // Reached by a bench and by any type id not handled above, an empty one included.
            int seats = BenchSeats(p["L"], p["SW"]);
            c.Big = seats;
            // Only one seat reads "seat"; zero and more read "seats".
            c.Word = seats == 1 ? "seat" : "seats";
            c.Sum1 = L(p["L"], unit) + " ÷ " + L(p["SW"], unit) + " = " + R2(p["SW"] > 0 ? p["L"] / p["SW"] : 0) + " → *" + seats + "*";
            string arms = p.Pick("arms");
            // The bay length divides by the seat count held to at least 1, so a zero-seat bench
            // never divides by zero. The defaults give 2000 ÷ 3 = 666.67 per bay. Any arms pick
            // other than Between Seats or None reads as arms at the ends.
            c.Sum2 = arms == "Between Seats" ? "arms between: " + seats + " bays of " + L(p["L"] / Math.Max(seats, 1), unit) + ", a seat each"
                   : arms == "None" ? "no arms: a perch line, " + seats + " places" : "arms at the ends";
            return c;
        }
        /// <summary>
        /// Rounds to a whole number for litres and ring counts. Math.Round's default sends halves
        /// to the even side, so 80.5 prints as 80.
        /// </summary>
        static string Whole(double v) => Math.Round(v).ToString("0", Inv);

        /// <summary>The shelf's tab label — a Seat Wall tile's tab reads its length.</summary>
        public static string TabLabel(string type, AsmNumbers p, bool maker, string unit)
        {
            // A maker's tab reads its diameter and litres, worded like a bin's.
            if (maker) return "Ø" + L(p["D"], unit) + " · " + Whole(p["cap"]) + " l";
            switch (type)
            {
                case "wall": return L(p["L"], unit);
                case "grate": return p.Pick("shape") == "Square" ? L(p["OD"], unit) : "Ø" + L(p["OD"], unit);
                case "bin": return "Ø" + L(p["D"], unit) + " · " + Whole(p["cap"]) + " l";
                case "boll": return "Ø" + L(p["D"], unit) + " × " + L(p["H"], unit);
                case "cyc": return L(p["L"], unit);
                case "plant": return L(p["L"], unit) + " × " + L(p["W"], unit);
                // Places come from Count, so the tab and the seats page agree; the default table
                // shows 6 places.
                case "table": return L(p["L"], unit) + " · " + Count(type, p, false, unit).Big + " places";
            }
            // A bench, or any unlisted id, shows its length and its seat count, which is 3 with
            // the defaults.
            return L(p["L"], unit) + " · " + BenchSeats(p["L"], p["SW"]) + " seats";
        }

        // --- the parts pages — the same rules, typed -------------------

        static AsmRow RN(string k, string lab, string part, string g, string unit = "m") => new AsmRow { T = 'n', Key = k, Label = lab, Part = part, Guide = g, Unit = unit };
        /// <summary>
        /// Opts are the words offered. A word that Choices lacks under the same key is not stored
        /// by ToSpec. The bench back row passes "BT" as its Extra.
        /// </summary>
        static AsmRow RS(string k, string lab, string[] opts, string part, string g, string extra = null) => new AsmRow { T = 's', Key = k, Label = lab, Opts = opts, Part = part, Guide = g, Extra = extra };
        static AsmRow RL(string k, string lab, string part, string g) => new AsmRow { T = 'l', Key = k, Label = lab, Part = part, Guide = g };
        static AsmRow RT(string k, string lab, string part, string g) => new AsmRow { T = 't', Key = k, Label = lab, Part = part, Guide = g };
        static AsmRow RR(string k, string lab, string read, string part, string g, string act = null) => new AsmRow { T = 'r', Key = k, Label = lab, Read = read, Part = part, Guide = g, Act = act };
        /// <summary>
        /// A group is its title, the short line beside it (Em) and its rows, in the order given.
        /// </summary>
        static AsmGroup G(string t, string em, params AsmRow[] rows) { var g = new AsmGroup { Title = t, Em = em }; g.Rows.AddRange(rows); return g; }

        /// <summary>Every type's group pages, in order — size first, then shape,
        /// then the type's own numbers, the finishes last.</summary>
        public static List<AsmGroup> Groups(string type, AsmNumbers p, bool maker, string unit,
            string file = null, string block = null)
        {
            // Worked out first so the Seats, Places and What It Counts headers carry the current
            // figure.
            var c = Count(type, p, maker, unit);
            if (maker)
            {
                // A maker's block replaces the shape fields: its file and block,
                // the two boxed views, how it places, and what it counts.
                string tagFile = string.IsNullOrWhiteSpace(file) ? "no file yet" : Path.GetFileName(file.Trim());
                string tagBlk = string.IsNullOrWhiteSpace(block) ? "no block yet" : block.Trim() + " · plan and front in one block";
                // A view reads as boxed once its sizes are above zero: the plan needs PL and PW,
                // the front needs H. MakerDefaults sets all three, so a fresh maker's block shows
                // both views as boxed.
                bool tagP = p["PL"] > 0 && p["PW"] > 0, tagF = p["H"] > 0;
                return new List<AsmGroup>
                {
                    G("The Maker’s Block", tagFile,
                        RR("file", "File", tagFile, "body",
                            "File — the maker’s DWG, copied into the library’s Drawn folder; the original is kept with the size.", "Pick a File…"),
                        RR("block", "Block", tagBlk, "body", "Block — the block in that file. Its lines are placed as they are: nothing is redrawn.", "Change…")),
                    G("Which Lines Are Which", "two boxes",
                        RR("tagp", "Plan", tagP ? "✓ boxed · " + L(p["PL"], unit) + " × " + L(p["PW"], unit) : "not boxed yet",
                            "tagp", "Plan — box the lines that are the plan. This is what the drawing places; the box gives the footprint.", "Box It Again…"),
                        RR("tagf", "Front", tagF ? "✓ boxed · " + L(p["H"], unit) + " high" : "not boxed yet",
                            "tagf", "Front — box the lines that are the front. Details and sections take this; its box gives the height.", "Box It Again…")),
                    G("Insertion and Front", "how it places",
                        RS("insAt", "Insertion", new[] { "Centre of Its Plan", "Its Base Point", "Pick…" },
                            "ins", "Insertion — the point the cursor holds when you place it. The maker’s base point is often a corner; the centre is how every built piece places."),
                        RS("faces", "Front Faces", new[] { "Down", "Up", "Left", "Right" },
                            "front", "Front Faces — which way the maker drew its front. Placing turns it so the front faces the path.")),
                    G("What It Counts", c.Big + " " + c.Word + " · " + Whole(p["cap"]) + " l",
                        RR("fp", "Footprint", L(p["D"], unit) + " × " + L(p["D"], unit) + "|read from its plan",
                            "body", "Footprint — read from the boxed plan’s lines (not the box): what clearances and Health use."),
                        RR("ht", "Height", L(p["H"], unit) + "|read from its front",
                            "h", "Height — read from the boxed front."),
                        RN("cap", "Capacity", "body",
                            "Capacity — the bin’s own number, from the maker’s sheet. The schedule bills it.", "l"),
                        RR("seats", "Seats", "none · a bin seats no one",
                            "body", "Seats — a block has no numbers to work seats out from, so a seating block types its count here."),
                        RT("code", "Order Code", "body", "Order Code — the maker’s code for this size.")),
                    G("Finish", "every size",
                        RL("finA", "Body", "body", "Body — from the finishes the library card lists for this maker.")),
                };
            }
            // Each type's number and choice rows use only keys its Defaults sets, so every one of
            // them starts with a value. Any id not listed falls to the bench list after the
            // switch.
            switch (type)
            {
                case "wall":
                    return new List<AsmGroup>
                    {
                        G("Size", "this size",
                            RN("L", "Length", "len", "Length — of the seat top."),
                            RN("W", "Width", "w", "Width — front to back, overhang included."),
                            RN("T", "Thickness", "top", "Thickness — of the top.")),
                        G("Seats", c.Big + " seats, worked out",
                            RN("SH", "Seat Height", "sh", "Seat Height — ground to the top: the wall is this less the top."),
                            RN("SW", "Seat Width", "sw", "Seat Width — one person’s share."),
                            RS("seat", "Seats On", new[] { "Front", "Both Sides", "None" },
                                "sw", "Seats On — the side people sit on.")),
                        G("Fixing and Finish", "every size",
                            RN("OH", "Overhang", "wall", "Overhang — past the wall each side."),
                            RS("fix", "Fixing", new[] { "Bedded", "Bracketed" }, "wall", "Fixing — on the wall."),
                            RL("finA", "Top", "top", "Top — its finish.")),
                    };
                // The OD label is fixed when the list is built: a Square grate labels it Side, and
                // any other shape Outer Ø. The ring row passes an empty unit.
                case "grate":
                    return new List<AsmGroup>
                    {
                        G("Size", "this size",
                            RS("shape", "Shape", new[] { "Round", "Square" }, "od",
                                "Shape — round or square; the opening is always round."),
                            RN("OD", p.Pick("shape") == "Square" ? "Side" : "Outer Ø", "od", "Outer Ø — the grate and its frame, edge to edge."),
                            RN("OP", "Opening Ø", "open", "Opening Ø — the hole the trunk stands in, before any ring is knocked out."),
                            RN("NR", "Knock-Out Rings", "rings", $"Knock-Out Rings — each {L(75, unit)} wide; knocked out one by one as the trunk grows.", ""),
                            RN("T", "Thickness", "t", "Thickness — of the grate; it sits flush with the paving."),
                            RT("code", "Order Code", "od", "Order Code — the maker’s code for this size.")),
                        G("Frame and Guard", "every size",
                            RS("frame", "Frame", new[] { "Angle", "Precast Kerb" }, "frame", "Frame — what the grate sits in."),
                            RN("FW", "Frame Width", "frame", "Frame Width — seen in plan round the grate."),
                            RS("guard", "Guard", new[] { "None", "Cage", "Hoops" }, "guard", $"Guard — a cage {L(600, unit)} square round the trunk, drawn dashed in plan.")),
                        G("Finish", "every size",
                            RL("finA", "Grate and Frame", "grate", "Grate and Frame — from the finishes the library card lists.")),
                    };
                case "bin":
                    return new List<AsmGroup>
                    {
                        G("Size", "this size",
                            RS("shape", "Shape", new[] { "Round", "Square" }, "body", "Shape — of the body."),
                            RN("D", "Ø", "d", "Ø — of the body."),
                            RN("H", "Height", "h", "Height — ground to the lid’s top."),
                            RN("cap", "Capacity", "body", "Capacity — billed by the schedule.", "l"),
                            RT("code", "Order Code", "body", "Order Code — the maker’s code for this size.")),
                        G("Lid and Fixing", "every size",
                            RS("lid", "Lid", new[] { "Flat", "Hooded", "Ash Top" }, "lid", "Lid — the top and its opening."),
                            RS("fix", "Fixing", new[] { "Root Fixed", "Bolted", "On a Post" }, "fix", "Fixing — how it meets the ground."),
                            RL("finA", "Body", "body", "Body — its finish.")),
                    };
                case "boll":
                    return new List<AsmGroup>
                    {
                        G("Size", "this size",
                            RS("shape", "Shape", new[] { "Round", "Square" }, "shaft", "Shape — of the shaft."),
                            RN("D", "Ø", "shaft", "Ø — of the shaft."),
                            RN("H", "Height", "h", "Height — above the paving."),
                            RT("code", "Order Code", "shaft", "Order Code — the maker’s code for this size.")),
                        G("Head, Band and Fixing", "every size",
                            RS("head", "Head", new[] { "Dome", "Flat", "Chamfered" }, "head", "Head — its top."),
                            RS("band", "Band", new[] { "None", "Reflective" }, "band", $"Band — a contrasting band at {L(760, unit)}."),
                            RS("fix", "Fixing", new[] { "Fixed", "Removable", "Rising" }, "base", "Fixing — a removable one is billed with its socket and key."),
                            RL("finA", "Finish", "shaft", "Finish — its finish.")),
                    };
                case "cyc":
                    return new List<AsmGroup>
                    {
                        G("Size", "this size",
                            RS("kind", "Kind", new[] { "Sheffield", "M-Stand", "Flat Bar" }, "hoop", "Kind — the stand’s shape."),
                            RN("L", "Length", "len", "Length — along the bikes."),
                            RN("H", "Height", "h", "Height — to the top of the tube."),
                            RN("TD", "Tube Ø", "hoop", "Tube Ø — of the tube."),
                            RT("code", "Order Code", "hoop", "Order Code — the maker’s code for this size.")),
                        G("Fixing and Finish", "every size",
                            RS("fix", "Fixing", new[] { "Root Fixed", "Flange Plate" }, "hoop", "Fixing — how it meets the ground."),
                            RL("finA", "Finish", "hoop", "Finish — its finish.")),
                    };
                // A Seat Cap top changes the figure Count gives, not the rows listed here.
                case "plant":
                    return new List<AsmGroup>
                    {
                        G("Size", "this size",
                            RS("shape", "Shape", new[] { "Rectangle", "Round" }, "shell", "Shape — of the shell."),
                            RN("L", "Length", "len", "Length — outside."),
                            RN("W", "Width", "w", "Width — outside."),
                            RN("H", "Height", "h", "Height — above the paving."),
                            RT("code", "Order Code", "shell", "Order Code — the maker’s code for this size.")),
                        G("Walls and Top", "every size",
                            RN("WT", "Wall", "shell", "Wall — thickness of the shell."),
                            RS("top", "On Top", new[] { "Plain", "Cap", "Seat Cap" }, "cap", "On Top — a Seat Cap makes both long sides seats."),
                            RL("finA", "Shell", "shell", "Shell — its finish.")),
                    };
                // The Places header shows Count's figure, 6 for the default table.
                case "table":
                    return new List<AsmGroup>
                    {
                        G("Size", "this size",
                            RN("L", "Length", "len", "Length — of the top."),
                            RN("W", "Width", "top", "Width — of the top."),
                            RN("TH", "Top Height", "th", $"Top Height — {L(740, unit)}–{L(760, unit)}."),
                            RT("code", "Order Code", "top", "Order Code — the maker’s code for this size.")),
                        G("Places", c.Big + " places, worked out",
                            RN("SW", "Place Width", "sw", "Place Width — one person’s share."),
                            RS("seats", "Benches", new[] { "Both Sides", "One Side" }, "seats", "Benches — fixed to the frame."),
                            RS("wc", "Wheelchair", new[] { "None", "One End" }, "seats", "Wheelchair — a place at an end, the bench cut back.")),
                        G("Finish", "per part",
                            RL("finA", "Top and Seats", "top", "Top and Seats — their finish."),
                            RL("finB", "Frame", "frame", "Frame — its finish.")),
                    };
            }
            // bench
            return new List<AsmGroup>
            {
                G("Size", "this size",
                    RN("L", "Length", "len", "Length — end to end. The seats are worked out from it, so a longer size seats more."),
                    RN("D", "Depth", "dep", "Depth — the seat and the back together, front to back."),
                    RT("code", "Order Code", "len", "Order Code — the maker’s code for this size.")),
                G("Seats", c.Big + " seats, worked out",
                    RN("SH", "Seat Height", "sh", $"Seat Height — ground to the seat top. {L(450, unit)}–{L(480, unit)} suits most people (BS 8300-1)."),
                    RN("SW", "Seat Width", "sw", $"Seat Width — one person’s share of the length, {L(600, unit)} by default. Length ÷ seat width, rounded down, is the count."),
                    RS("back", "Back", new[] { "None", "Low", "High" }, "back", "Back — None makes a perch line; Low and High set the slats; the box is the back’s top.", "BT"),
                    RS("arms", "Arms", new[] { "None", "Ends", "Between Seats" }, "arms", "Arms — Between Seats cuts the bench into bays, one fixed seat each (SF53); the count stays the length’s.")),
                G("Legs and Fixing", "every size",
                    RS("legs", "Legs", new[] { "Frames", "Plinth", "Cantilever" }, "legs", $"Legs — frames are spaced at most {L(1600, unit)} apart, a third past that (Woodscape)."),
                    RS("fix", "Fixing", new[] { "Bolted", "Root Fixed", "Freestanding" }, "legs", "Fixing — how it meets the ground; the footing comes with it in a section.")),
                G("Finish", "per part · every size",
                    RL("finA", "Seat and Back", "seat", "Seat and Back — from the finishes the library card lists. Two finishes ticked there make two variants of each size."),
                    RL("finB", "Frame and Arms", "arms", "Frame and Arms — the metal parts’ finish.")),
            };
        }

        /// <summary>The fresh open's own finish, a or b: each type starts on its
        /// head finish; only a bench has a second one. A maker's block starts galvanised.</summary>
        public static string StartFinish(string type, bool partB, bool maker)
        {
            // A maker's block and every type in the switch return an empty second finish. A bench
            // and a table, which the switch leaves out, get two finishes.
            if (maker) return partB ? "" : "Galvanised · RAL 6005";
            switch (type)
            {
                case "grate": return partB ? "" : "Cast Iron · raw";
                case "bin": return partB ? "" : "Galvanised · RAL 6005";
                case "boll": return partB ? "" : "RAL 7016 Anthracite";
                case "cyc": return partB ? "" : "Stainless · brushed";
                case "plant": return partB ? "" : "Corten";
                case "wall": return partB ? "" : "Iroko Hardwood · oiled";
            }
            return partB ? "RAL 7016 Anthracite" : "Iroko Hardwood · oiled";
        }

        /// <summary>The numbers as a shape spec: the drawn dimensions land as
        /// before; the extra numbers ride along under a.-prefixed keys.</summary>
        public static ShapeSpec ToSpec(string type, AsmNumbers p, bool maker, out double heightMm, out double seatHeightMm)
        {
            // Both heights start at zero, so a branch that sets only one leaves the other at 0.
            // Only the wall and bench branches set a seat height.
            heightMm = 0; seatHeightMm = 0;
            // Builders for the three plain shapes; each starts from FurnitureShapes.Fresh and sets
            // the size values that shape reads: L and W, D, or A.
            Func<double, double, ShapeSpec> rect = (l, w) =>
            {
                var s = FurnitureShapes.Fresh("rect");
                s.Vals["L"] = l; s.Vals["W"] = w; return s;
            };
            Func<double, ShapeSpec> circ = d => { var s = FurnitureShapes.Fresh("circle"); s.Vals["D"] = d; return s; };
            Func<double, ShapeSpec> sq = a => { var s = FurnitureShapes.Fresh("square"); s.Vals["A"] = a; return s; };

            ShapeSpec sp;
            if (maker)   // a bin's shape is a cylinder of its plan diameter
            {
                // A diameter of zero or less falls back to 520, the bin default.
                sp = circ(p["D"] > 0 ? p["D"] : 520); sp.Seat = "None";
                heightMm = p["H"];
            }
            else switch (type)
            {
                case "wall":
                    sp = rect(p["L"], p["W"]);
                    // Any seat pick but Both Sides or None is drawn as Front.
                    sp.Seat = p.Pick("seat") == "Both Sides" ? "Both Sides" : p.Pick("seat") == "None" ? "None" : "Front";
                    heightMm = p["SH"]; seatHeightMm = p["SH"];
                    break;
                case "grate":
                    sp = p.Pick("shape") == "Square" ? sq(p["OD"]) : circ(p["OD"]); sp.Seat = "None";
                    heightMm = p["T"];
                    break;
                case "bin":
                    sp = p.Pick("shape") == "Square" ? sq(p["D"]) : circ(p["D"]); sp.Seat = "None";
                    heightMm = p["H"];
                    break;
                case "boll":
                    sp = p.Pick("shape") == "Square" ? sq(p["D"]) : circ(p["D"]); sp.Seat = "None";
                    heightMm = p["H"];
                    break;
                case "cyc":
                    // A rectangle as long as the stand and as wide as its tube, with the width
                    // held to at least 1.
                    sp = rect(p["L"], Math.Max(p["TD"], 1)); sp.Seat = "None";
                    heightMm = p["H"];
                    break;
                case "plant":
                    sp = p.Pick("shape") == "Round" ? circ(p["L"]) : rect(p["L"], p["W"]); sp.Seat = "None";
                    heightMm = p["H"];
                    break;
                case "table":
                    sp = rect(p["L"], p["W"]);
                    sp.Seat = p.Pick("seats") == "One Side" ? "Front" : "Both Sides";
                    heightMm = p["TH"];
                    break;
                default:   // bench
                    sp = rect(p["L"], p["D"]); sp.Seat = "Front";
                    // With no back the drawn height is the seat height; otherwise it is the back's
                    // top BT, 820 by default.
                    heightMm = p.Pick("back") == "None" ? p["SH"] : p["BT"];
                    seatHeightMm = p["SH"];
                    break;
            }
            // Stores the type's place in Types, so 0 is bench and 7 is table. An id not in Types
            // stores -1, which TypeOfSpec ignores. Reordering Types would change what every stored
            // index reads as.
            sp.Vals["a.TY"] = Types.FindIndex(t => t.Id == type);
            if (maker) sp.Vals["a.MK"] = 1;   // a maker bin rides the
                                              // universal a.-prefixed dimensions too
            foreach (var kv in p.N) sp.Vals[ValPrefix + kv.Key] = kv.Value;
            // Numbers went in just above under "a." keys. Each choice word goes in as its index
            // under "a.s." plus the key, so back Low becomes a.s.back = 1. A word missing from its
            // list, or a key Choices lacks, is not stored.
            foreach (var kv in p.S)
                if (Choices.TryGetValue(kv.Key, out var opts))
                {
                    // The index is the word's position and the match is exact, so reordering a
                    // Choices list, or inserting into the middle of one, changes what stored specs
                    // read back.
                    int i = Array.IndexOf(opts, kv.Value);
                    if (i >= 0) sp.Vals[ValPrefix + "s." + kv.Key] = i;
                }
            return sp;
        }

        /// <summary>A spec into its numbers: the extras ride their keys; the
        /// drawn dimensions fold back from the shape law; choices → english
        /// behind nonempty guards.</summary>
        public static AsmNumbers FromSpec(string type, ShapeSpec spec, double heightMm, double seatHeightMm, out bool maker)
        {
            // A spec marks a maker's block by a.MK above zero; a null spec is never a maker.
            maker = spec != null && spec.V("a.MK") > 0;
            // Starts from defaults so any key the spec lacks keeps its default value. The code is
            // then cleared, and a null spec returns those defaults with no code.
            AsmNumbers n = maker ? MakerDefaults() : Defaults(type);
            n.Code = "";
            if (spec == null) return n;
            // mine is true once any "a." key is present, as ToSpec writes them. It later decides
            // whether a bench may take BT from the drawn height.
            bool mine = spec.Vals.Keys.Any(k => k.StartsWith(ValPrefix, StringComparison.Ordinal));
            if (mine)
                foreach (var kv in spec.Vals)
                {
                    if (!kv.Key.StartsWith(ValPrefix, StringComparison.Ordinal)) continue;
                    string key = kv.Key.Substring(ValPrefix.Length);
                    // The type index and the maker mark are not numbers of the piece, so they are
                    // skipped.
                    if (key == "TY" || key == "MK") continue;
                    if (key.StartsWith("s.", StringComparison.Ordinal))
                    {
                        string ck = key.Substring(2);
                        // Indexes are rounded and bounds-checked; one out of range leaves the
                        // default word. For example, a.s.back = 2 reads back as High.
                        int ci = (int)Math.Round(kv.Value);
                        if (Choices.TryGetValue(ck, out var opts) && ci >= 0 && ci < opts.Length)
                            n.S[ck] = opts[ci];
                    }
                    else n.N[key] = kv.Value;
                }
            // The plain shape values are applied after the "a." keys, so for the sizes they set
            // they override the copies read above.
            double L = spec.V("L"), W = spec.V("W"), D = spec.V("D"), A = spec.V("A");
            if (maker)   // the cylinder is its diameter (in mm)
            {
                // Only values above zero replace a number; zero leaves it as it is.
                if (D > 0) n.N["D"] = D;
                if (heightMm > 0) n.N["H"] = heightMm;
                return n;
            }
            switch (type)
            {
                case "grate":
                    // D means round and A means square; an L alone keeps the shape already chosen.
                    // The first positive value in that order wins.
                    if (D > 0) { n.N["OD"] = D; n.S["shape"] = "Round"; }
                    else if (A > 0) { n.N["OD"] = A; n.S["shape"] = "Square"; }
                    else if (L > 0) n.N["OD"] = L;
                    if (heightMm > 0) n.N["T"] = heightMm;   // the plate kept across a cross-type open
                    break;
                case "bin": case "boll":
                    if (D > 0) { n.N["D"] = D; n.S["shape"] = "Round"; }
                    else if (A > 0) { n.N["D"] = A; n.S["shape"] = "Square"; }
                    if (heightMm > 0) n.N["H"] = heightMm;
                    break;
                case "plant":
                    if (D > 0) { n.N["L"] = D; n.S["shape"] = "Round"; }
                    else { if (L > 0) n.N["L"] = L; if (W > 0) n.N["W"] = W; }
                    if (heightMm > 0) n.N["H"] = heightMm;
                    break;
                case "cyc": if (L > 0) n.N["L"] = L; if (heightMm > 0) n.N["H"] = heightMm; break;
                case "table": if (L > 0) n.N["L"] = L; if (W > 0) n.N["W"] = W; if (heightMm > 0) n.N["TH"] = heightMm; break;
                case "wall": if (L > 0) n.N["L"] = L; if (W > 0) n.N["W"] = W; if (seatHeightMm > 0) n.N["SH"] = seatHeightMm; break;
                default:
                    if (L > 0) n.N["L"] = L; if (W > 0) n.N["D"] = W;
                    if (seatHeightMm > 0) n.N["SH"] = seatHeightMm;
                    // A bench takes BT from the drawn height only when the spec has no "a." keys
                    // and the height is more than 100 above the seat height. Seat 450 with height
                    // 820 sets BT to 820; height 500 leaves the default.
                    if (!mine && heightMm > 0 && heightMm > n["SH"] + 100) n.N["BT"] = heightMm;
                    break;
            }
            return n;
        }

        /// <summary>Which type an open is: the picked type when the spec knows it, else the
        /// shelf name as the foundation writes it, else a bench.</summary>
        public static string TypeOfSpec(ShapeSpec spec, string shelf)
        {
            // A stored index, rounded and in range, wins. Otherwise the shelf name is tried, and a
            // bench is the last fallback.
            if (spec != null && spec.Vals.ContainsKey(ValPrefix + "TY"))
            {
                int i = (int)Math.Round(spec.V(ValPrefix + "TY"));
                if (i >= 0 && i < Types.Count) return Types[i].Id;
            }
            string t = TypeOf(shelf);
            return t.Length > 0 ? t : "bench";
        }

        /// <summary>The pick card's stand-in: a round or rectangular shape for a
        /// named size of a type that seats no one; null for a seat, or when the shelf
        /// names no type.</summary>
        public static ShapeSpec StandIn(LandscapeSuite.Data.BlockSize row, string shelf)
        {
            string type = TypeOf(shelf);
            if (type.Length == 0 || Seats(type)) return null;   // legacy open / a seat: no stand-in
            // The type comes from the shelf alone. A null row passes null to each size read.
            double dia = FurnitureSizes.Mm(row?.Diameter);
            // A size with no diameter of its own reads one from its label.
            if (dia <= 0 && row != null) dia = DiaFromLabel(row.Label);
            double L = FurnitureSizes.Mm(row?.L), W = FurnitureSizes.Mm(row?.W);
            ShapeSpec s;
            // && binds tighter than ||, so a planter becomes a circle only when it has no length;
            // grates, bins and bollards always do.
            if (type == "grate" || type == "bin" || type == "boll" || type == "plant" && L <= 0)
            {
                // A stand-in borrows the size's diameter and defers the shape.
                if (dia <= 0) dia = L > 0 ? L : Defaults(type)[type == "grate" ? "OD" : type == "plant" ? "L" : "D"];
                s = FurnitureShapes.Fresh("circle"); s.Vals["D"] = dia;
                s.BoxD = dia;
            }
            else
            {
                // Reached by a cycle stand and by a planter with a length. Missing sizes take the
                // type's defaults, and the width takes the larger of the default W and TD, so a
                // cycle stand's width can come from its tube.
                var d0 = Defaults(type);
                s = FurnitureShapes.Fresh("rect");
                s.Vals["L"] = L > 0 ? L : d0["L"];
                s.Vals["W"] = W > 0 ? W : Math.Max(d0["W"], d0["TD"]);
            }
            s.Seat = "None";   // a stand-in's end state: a boxed size seats no one
            return s;
        }

        /// <summary>
        /// Finds the first diameter mark, any spaces, a number with an optional dot or comma
        /// decimal, and an optional unit. Group 1 is the number and group 2 the unit. "mm" is tried
        /// before "m", so a millimetre unit is read whole.
        /// </summary>
        static readonly Regex DiaInLabel = new Regex(@"[ØøΦ⌀]\s*([0-9]+(?:[.,][0-9]+)?)\s*(mm|cm|m)?", RegexOptions.Compiled);
        /// <summary>A diameter read from a label: a Ø and a number, in mm, cm or m. A bare
        /// number under 20 reads as metres, a larger one as millimetres; an explicit unit
        /// is trusted as labelled.</summary>
        public static double DiaFromLabel(string label)
        {
            var m = DiaInLabel.Match(label ?? "");
            if (!m.Success) return 0;
            // A comma becomes a dot before the parse, so "Ø0,6" reads as 0.6. A failed parse or a
            // value of zero or less returns 0, which StandIn treats as no diameter.
            if (!double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, Inv, out double v) || v <= 0) return 0;
            string u = m.Groups[2].Value.ToLowerInvariant();
            // "Ø0.6" → 600, "Ø0.6 m" → 600, "Ø60 cm" → 600, "Ø600" → 600. An "mm" unit falls
            // through and returns the number as it is.
            if (u == "m" || (u.Length == 0 && v < 20)) return v * 1000;
            if (u == "cm") return v * 10;
            return v;
        }

        /// <summary>The foot's left words: the naming review's "N sizes · …"
        /// line. Sizes, by the rows' own save; the count, the word and how a block is
        /// drawn; a new name writes the library's record while a saved name keeps its ids.</summary>
        public static string FootLine(int sizes, AsmCount c, bool maker, string file, bool isNew)
        {
            // One new bench size gives "1 size · 3 seats on this size · Add to the Library writes
            // the library’s record; nothing is drawn". The store word appears only on the new
            // path.
            string store = isNew ? AddToTheLibrary : Save;
            return sizes + (sizes == 1 ? " size" : " sizes") + " · "
                + (maker ? "drawn from " + (string.IsNullOrWhiteSpace(file) ? "a maker’s block" : Path.GetFileName(file.Trim())) + ", its lines as the maker drew them"
                         : c.Big + " " + c.Word + " on this size")
                + (isNew ? " · " + store + " writes the library’s record; nothing is drawn"
                         : " · Save keeps every size’s id, so pieces already drawn keep theirs");
        }

        // --- the wording no page may show, nor any control's tip
        public static readonly string[] NeverHere = new[]
        {
            "Layer", "How It Prints", "Print Look", "Plot Style", "Basics", "Advanced",
            "Typed In", "‹ Back", "Next ›",
        };

        /// <summary>
        /// ToSpec writes "a.TY" and "a.MK" as literals, while TypeOfSpec and the loops build keys
        /// from this constant, so the prefix and those literals change together.
        /// </summary>
        public const string ValPrefix = "a.";   // the extra numbers' keys on a spec
        public static readonly string FinishPropA = "asm_finish_a";
        public static readonly string FinishPropB = "asm_finish_b";

        // each choice's words, by key; a spec stores the index
        static readonly Dictionary<string, string[]> Choices = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "back", new[] { "None", "Low", "High" } },
            { "arms", new[] { "None", "Ends", "Between Seats" } },
            { "legs", new[] { "Frames", "Plinth", "Cantilever" } },
            { "fix", new[] { "Bolted", "Root Fixed", "Freestanding", "Bedded", "Bracketed", "On a Post", "Fixed", "Removable", "Rising", "Flange Plate" } },
            { "seat", new[] { "Front", "Both Sides", "None" } },
            { "shape", new[] { "Round", "Square", "Rectangle" } },
            { "frame", new[] { "Angle", "Precast Kerb" } },
            { "guard", new[] { "None", "Cage", "Hoops" } },
            { "lid", new[] { "Flat", "Hooded", "Ash Top" } },
            { "head", new[] { "Dome", "Flat", "Chamfered" } },
            { "band", new[] { "None", "Reflective" } },
            { "kind", new[] { "Sheffield", "M-Stand", "Flat Bar" } },
            { "top", new[] { "Plain", "Cap", "Seat Cap" } },
            { "seats", new[] { "Both Sides", "One Side" } },
            { "wc", new[] { "None", "One End" } },
            { "insAt", new[] { "Centre of Its Plan", "Its Base Point", "Pick…" } },
            { "faces", new[] { "Down", "Up", "Left", "Right" } },
        };

        /// <summary>
        /// Inside AssemblerLaw a bare Types names the list field, so the unit formatter is reached
        /// by its full namespace path through this forwarder. L calls it for every length shown.
        /// </summary>
        static class Types_
        {
            public static string MadeUnitsBox(double mm, string unit) => LandscapeSuite.Core.Types.MadeUnits.BoxIn(mm, unit);
        }
    }
}
