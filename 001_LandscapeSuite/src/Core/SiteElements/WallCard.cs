/*
 * Models a retaining or free-standing wall as a card over recorded string values. Every size and
 * choice is read again through Num, Choice and On each time it is used, and Pick gets start values
 * from the size words and the body's material. The body thickness plus each face's finish layers
 * gives the finished width, which the coping's overhang and fit are measured against. The height,
 * less the top's thickness and less any soil held, gives each face's billed height. Groups turns
 * these into rows, guides and warnings, Bill turns one run length into merged quantity lines, and
 * WorkedOut gives the same figures per metre or foot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>The retaining/feature wall card. It draws the section: Face A · body · Face B,
    /// the footing under it and the soil held against one face. It also holds the wall's top
    /// (a coping, a seat or nothing), its base DPC and its movement joints, and it bills the
    /// wall in metres of run. The coping's fit check is in <see cref="CopingFit"/>.
    /// </summary>
    public sealed class WallCard : SiteCard
    {
        /// <summary>The card's coping, read once before it is used (null: none).</summary>
        public CopingRead Coping;

        // ---- the parts, read from the recorded values -------------------------------------------
        public RunPart CopingPart { get { return RunParts.PartOf(Vals, "coping"); } }
        /// <summary>
        /// Each face's cladding and the seat top are parts looked up from the recorded values by
        /// key. A face whose part is set counts as clad in SkinOf, LayersOf, the face rows and the
        /// bill, whatever its finish choice says.
        /// </summary>
        public RunPart CladA { get { return RunParts.PartOf(Vals, "clad_a"); } }
        public RunPart CladB { get { return RunParts.PartOf(Vals, "clad_b"); } }
        public RunPart SeatTop { get { return RunParts.PartOf(Vals, "seat"); } }

        /// <summary>Seat height limits (base to top); a seat wall outside them warns.</summary>
        public double SeatLo = 470;
        /// <summary>
        /// SeatHeightPast checks both limits against H with a 1e-6 tolerance. With 470 and 480, a
        /// 475 wall passes and the 900 start height warns. Setting either limit to zero or NaN
        /// turns the check off.
        /// </summary>
        public double SeatHi = 480;

        /// <summary>A seat wall: its top is a seat.</summary>
        public bool Seat { get { return On("wall_seat"); } }

        /// <summary>
        /// Added to the Retains group's notes only when the wall holds soil.
        /// </summary>
        public const string EngineerNote = "Have an engineer size it: the suite draws and counts a retaining wall, never sizes it.";

        /// <summary>Build a card from a recorded build: <paramref name="variantKey"/> is the face
        /// finish pair (spaces as "~"), <paramref name="vals"/> the recorded values.</summary>
        public static WallCard Of(string variantKey, IDictionary<string, string> vals)
        {
            // A null key becomes "" and null values become an empty dictionary, so the card holds
            // a null for neither.
            return new WallCard { VariantKey = variantKey ?? "", Vals = vals ?? new Dictionary<string, string>() };
        }

        public override string Title { get { return "Wall Card"; } }

        public string BuiltOf
        {
            // The body's material. StartChoice and Num take the start finish, DPC, base, thickness
            // and joint pitch from it.
            get { return Choice("wall_of"); }
        }

        /// <summary>
        /// Only "a" and "b" make the wall retaining. "no", or any other stored word, counts as
        /// holding no soil.
        /// </summary>
        public string Retains { get { return Choice("wall_retains"); } }   // no / a / b
        public bool Retaining { get { return Retains == "a" || Retains == "b"; } }
        public bool Dpc { get { return On("wall_dpc"); } }
        /// <summary>
        /// Weeps, drain and membrane read as off on a non-retaining wall even when their yes/no is
        /// on, which is StartChoice's start value for all three.
        /// </summary>
        public bool Weeps { get { return Retaining && On("wall_weeps"); } }
        public bool Drain { get { return Retaining && On("wall_drain"); } }
        public bool Membrane { get { return Retaining && On("wall_membrane"); } }
        public bool EndsClad { get { return Choice("wall_ends") == "clad"; } }

        /// <summary>DPC bricks / sheet DPC / none ("no").</summary>
        public string BaseKind
        {
            get
            {
                string b = Choice("wall_base");
                // Any other stored word, an unset one included, reads as "no", so the base guide
                // and the bill see only these three kinds.
                return b == "bricks" || b == "sheet" ? b : "no";
            }
        }

        /// <summary>What stands on the top: "seat", "coping" or "none".</summary>
        public string TopKind
        {
            // A seat wins over a coping: with both set the top is "seat", and TopT, Groups and
            // Bill then leave the coping out.
            get { return Seat ? "seat" : CopingPart.Set ? "coping" : "none"; }
        }

        /// <summary>How far a face's kind of finish stands off the body ('body' is 0; a cladding
        /// is its own skin plus a 10 mm bed).</summary>
        public double SkinOf(RunPart clad, string finish)
        {
            // A set cladding part decides the stand-off whatever the finish choice says. Its skin
            // is the smallest size in its variant key when the key gives three or more sizes, or
            // when its smallest size is at most 60; otherwise the skin is 20, and no sizes also
            // gives 20. The 10 mm bed is then added. Sizes 600, 300 and 25 give 25 + 10 = 35;
            // sizes 600 and 300 give 20 + 10 = 30.
            if (clad != null && clad.Set)
            {
                string vk, p1, p2, p3;
                CountEngine.SplitVariantKey(clad.VariantKey ?? "", out vk, out p1, out p2, out p3);
                List<double> dims = SizeNums(vk);
                double skin = dims.Count >= 3 || (dims.Count > 0 && dims.Min() <= 60) ? dims.Min() : 20;
                return skin + 10;
            }
            // Without cladding, render stands 20 off the body, paint 4, and any other finish 0.
            return finish == "render" ? 20 : finish == "paint" ? 4 : 0;
        }

        public double SkinA { get { return SkinOf(CladA, Choice("wall_face_a")); } }
        public double SkinB { get { return SkinOf(CladB, Choice("wall_face_b")); } }

        /// <summary>The face's finish layers, outside in: a cladding and its 10 mm bed, or a
        /// render/paint's own thickness; then a membrane and its board when this face holds the soil.</summary>
        public List<KeyValuePair<string, double>> LayersOf(string which)
        {
            // Layers are listed outside in. The membrane's 5 and its board's 6 are added only on
            // the face whose letter matches Retains, and only while the membrane is on. A wall
            // retaining on B, with a 25 skin cladding on B, gives cladding 25, bed 10, membrane 5
            // and board 6.
            var list = new List<KeyValuePair<string, double>>();
            RunPart clad = which == "A" ? CladA : CladB;
            string finish = Choice(which == "A" ? "wall_face_a" : "wall_face_b");
            double own = SkinOf(clad, finish);
            // The cladding layer is SkinOf less the bed, so the two layers always add up to
            // SkinOf.
            if (clad != null && clad.Set) { list.Add(new KeyValuePair<string, double>("cladding", own - 10)); list.Add(new KeyValuePair<string, double>("bed", 10)); }
            else if (own > 0) list.Add(new KeyValuePair<string, double>(finish == "render" ? "render" : "paint", own));
            if (Retaining && Retains == (which == "A" ? "a" : "b") && Membrane)
            { list.Add(new KeyValuePair<string, double>("membrane", 5)); list.Add(new KeyValuePair<string, double>("board", 6)); }
            return list;
        }

        /// <summary>The width of a face's whole finish: the sum of its layers.</summary>
        public double FaceOut(string which)
        {
            // A retained face with its membrane stands 11 further out than SkinOf alone. With T
            // 215, render on A (20) and the 46 of layers on B above, FinishedT is 281. A 340
            // coping then overhangs (340 − 281) / 2 = 29.5 each side, and a negative overhang
            // means the coping is short.
            double m = 0;
            foreach (KeyValuePair<string, double> l in LayersOf(which)) m += l.Value;
            return m;
        }

        /// <summary>Face A to Face B with each face's finish standing off it: the body (<see cref="T"/>)
        /// plus both faces' layers.</summary>
        public double FinishedT { get { return T + FaceOut("A") + FaceOut("B"); } }

        /// <summary>Coping overhang past each finished face (NaN without a coping width).</summary>
        public double OverhangFinished { get { return Coping != null && Coping.W > 0 ? (Coping.W - FinishedT) / 2 : double.NaN; } }

        /// <summary>
        /// These getters call Num on every read, so each use works from the recorded values and the
        /// size words again; the class keeps no cached copy.
        /// </summary>
        public double H { get { return Num("wall_h").Value; } }                 // base to the top of its coping or seat
        public double T { get { return Num("wall_w").Value; } }                 // face A to face B, the body without its cladding
        public double FootingW { get { return Num("wall_foot_w").Value; } }
        public double FootingD { get { return Num("wall_foot_d").Value; } }
        /// <summary>
        /// A pitch of 0 means no joints. ZeroOk lets only this field take zero, and JointsOn,
        /// LongestPanel and the joints row treat any pitch not above 0 as none.
        /// </summary>
        public double JointsEvery { get { return Num("wall_joints").Value; } }  // 0 for none
        /// <summary>Height of soil held against its earth side, never above the wall.</summary>
        public double SoilH { get { return Retaining ? Math.Min(H, Num("wall_soil").Value) : 0; } }
        /// <summary>
        /// SoilH, just above, is 0 unless the wall is retaining and is capped at H. FaceAH, FaceBH
        /// and the membrane area therefore never use soil higher than the wall.
        /// </summary>
        public double WeepEvery { get { return Num("wall_weep_at").Value; } }
        public double SeatEvery { get { return Num("wall_seat_at").Value; } }

        /// <summary>Thickness of what stands on the top: the seat top, or the coping.</summary>
        public double TopT
        {
            get
            {
                // On a seat wall, the top's thickness is SeatTopT (50 unless set) once a seat top
                // part is picked, otherwise 0. A seat with no top picked leaves the faces their
                // full height.
                if (Seat) return SeatTop.Set ? SeatTopT : 0;
                if (!CopingPart.Set) return 0;
                // A coping uses the read coping's own thickness when it is positive; otherwise the
                // smallest size in its variant key is used.
                return Coping != null && Coping.T > 0 ? Coping.T : CopingThkFromKey(CopingPart.VariantKey);
            }
        }

        /// <summary>A coping's thickness from its variant key: its smallest size, 0 when none.</summary>
        public static double CopingThkFromKey(string variantKey)
        {
            // The variant key is split first so that only its size part is parsed. Sizes 300 and
            // 50 give 50, and a key with no sizes gives 0.
            string vk, p1, p2, p3;
            CountEngine.SplitVariantKey(variantKey ?? "", out vk, out p1, out p2, out p3);
            List<double> dims = SizeNums(vk);
            return dims.Count != 0 ? dims.Min() : 0;
        }

        /// <summary>Ground to the underside of the top.</summary>
        public double FaceH { get { return Math.Max(0, H - TopT); } }
        /// <summary>
        /// FaceH is H less the top's thickness, floored at 0, and the face holding soil loses SoilH
        /// more. With H 900, a 50 coping and 600 of soil on A, FaceH is 850, FaceAH 250 and FaceBH
        /// 850.
        /// </summary>
        public double FaceAH { get { return Retains == "a" ? Math.Max(0, FaceH - SoilH) : FaceH; } }
        public double FaceBH { get { return Retains == "b" ? Math.Max(0, FaceH - SoilH) : FaceH; } }

        public override string Summary
        {
            get
            {
                // Reads as the build word, the thickness and the height. " · Seat" and " ·
                // Retains" with the soil height are added when they apply.
                string s = SiteVals.Word(WallVals.Builds, WallVals.BuildWords, BuiltOf) + " " + MadeUnits.Box(T) + " · " + MadeUnits.Box(H) + " high";
                if (Seat) s += " · Seat";
                if (Retaining) s += " · Retains " + MadeUnits.Box(SoilH);
                return s;
            }
        }

        /// <summary>The wall's numbers.</summary>
        public override KerbNum Num(string field)
        {
            // The size words give start sizes: their smallest number starts the thickness and
            // their largest starts the height, each NaN when too few numbers are found. The last
            // number passed to Pick is the start value. The footing width's T + 300 is the
            // thickness plus 150 each side, and the soil's H − 300 follows the current height.
            List<double> dims = SizeNums(SizeWords);
            double first = dims.Count >= 1 ? dims.Min() : double.NaN, second = dims.Count >= 2 ? dims.Max() : double.NaN;
            string of = BuiltOf;
            switch (field)
            {
                case "wall_h": return Pick(field, second, 900);
                case "wall_w": return Pick(field, first, WallVals.ThicknessOf(of));
                case "wall_foot_w": return Pick(field, double.NaN, T + 300);
                case "wall_foot_d": return Pick(field, double.NaN, 300);
                case "wall_joints": return Pick(field, double.NaN, WallVals.JointsOf(of), true);
                case "wall_soil": return Pick(field, double.NaN, Math.Max(0, H - 300));
                case "wall_weep_at": return Pick(field, double.NaN, 1500);
                case "wall_seat_at": return Pick(field, double.NaN, 600);
                // Any other field gets a zero number marked "start".
                default: return new KerbNum(0, "start");
            }
        }

        /// <summary>Only a joint pitch takes zero (joints off); every other metric refuses it.</summary>
        public override bool ZeroOk(string field) { return field == "wall_joints"; }
        /// <summary>
        /// The start finish, DPC and base follow the body's stored material, and an unset material
        /// is taken as brick.
        /// </summary>
        public override string StartChoice(string field)
        {
            string of = Stored("wall_of");
            if (of.Length == 0) of = "brick";
            switch (field)
            {
                case "wall_of": return "brick";
                case "wall_face_a": case "wall_face_b": return WallVals.FinishOf(of);
                case "wall_dpc": return WallVals.DpcOf(of);
                case "wall_joints": return "";
                case "wall_retains": return "no";
                case "wall_weeps": case "wall_drain": case "wall_membrane": return "yes";
                case "wall_weep_at": return "";
                case "wall_seat": return "no";
                case "wall_ends": return "bare";
                case "wall_base": return WallVals.BaseOf(of, OfficeBase);
                // The top's start follows what is already set: "seat" when the seat flag is on,
                // "coping" when a coping part is set, and "none" otherwise.
                case "wall_top": return TopKind;
                default: return "";
            }
        }

        /// <summary>
        /// C, L, N and Lit are short row builders. C makes a choice row, N makes a number row in
        /// the card's length unit, L packs highlight keys, and Lit adds highlight keys and guide
        /// text to a row already built.
        /// </summary>
        private static CardRow C(string f, string label, string[] values, string[] words, string tip)
        { return new CardRow { Field = f, Label = label, Kind = SiteRowKind.Choice, Values = values, Words = words, Tip = tip }; }
        private static string[] L(params string[] parts) { return parts; }
        private static CardRow N(string f, string label, string tip, string[] lights, string guide)
        { return new CardRow { Field = f, Label = label, Tip = tip, Unit = MadeUnits.Word(), Lights = lights, Guide = guide }; }
        private static CardRow Lit(CardRow r, string[] lights, string guide) { r.Lights = lights; r.Guide = guide; return r; }
        private CardRow FaceRow(string which, string finishField, string role, RunPart clad)
        {
            string finish = SiteVals.Word(WallVals.Finishes, WallVals.FinishWords, Choice(finishField));
            // True only for the face holding the soil; that face's guide then says the cladding is
            // drawn above the soil.
            bool above = Retaining && Retains == (which == "A" ? "a" : "b");
            return new CardRow
            {
                Field = finishField, Role = role, Label = "Face " + which, Kind = SiteRowKind.List,
                Values = WallVals.Finishes, Words = WallVals.FinishWords,
                Tip = "Face " + which + ": a finish (counted in m² under the wall) or a cladding, a Hardscape surface of the project.",
                Lights = new[] { "face" + which },
                Guide = "Face " + which + ": " + (clad.Set
                    ? "clad, a Hardscape surface of the project, drawn as its tiles" + (above ? " above the soil" : "") + "."
                    : finish + " (counted in " + BillUnits.AreaWord() + " under the wall).")
            };
        }

        /// <summary>The card's groups: what it is built of, its size, its top, its faces, what is
        /// below it and the soil it holds.</summary>
        public override List<CardGroup> Groups()
        {
            // Groups are built in display order. Each guide string is worked out from the values
            // at the moment of building, so it shows the card as it stood then.
            var gs = new List<CardGroup>();
            string built = BuiltOf;
            string what = SiteVals.Word(WallVals.Builds, WallVals.BuildWords, built);
            // The word for the top used in guides and labels; it is "top" when there is neither a
            // seat nor a coping.
            string top = Seat ? "seat" : CopingPart.Set ? "coping" : "top";

            gs.Add(new CardGroup("Built Of", "").Add(new CardRow
            {
                Field = "wall_of", Label = "Built Of", Kind = SiteRowKind.Choice,
                Values = WallVals.Builds, Words = WallVals.BuildWords, Tiles = true,
                Tip = "What the wall's body is: the section draws it, its thickness, joints and face finish start from it.",
                Lights = L("mat"),
                Guide = what + ": the section and the face show it; its joints and the footing start from it."
            }));

            gs.Add(new CardGroup("Size", MadeUnits.Box(T) + " × " + MadeUnits.Box(H) + " " + MadeUnits.Word())
                .Add(N("wall_h", "Height", "From the ground to the top of its coping (or its seat).", L("h"), "From the ground to the top of its " + top + "."))
                .Add(N("wall_w", "Thickness", "Face A to Face B, the body without its cladding.", L("t", "mat"), "Face A to Face B: the body without its cladding."))
                .Add(Lit(C("wall_ends", "Open Ends", new[] { "bare", "clad" }, new[] { "Bare", "Clad" },
                        "An open run's two ends: left as built, or clad like its faces (counted with them)."),
                    L("ends"), "A run's two open ends: " + (EndsClad ? "clad like its faces (counted with them)." : "left as built."))));

            var topGroup = new CardGroup("Top", Seat ? "a seat" : CopingPart.Set ? CopingName() : "nothing on top");
            topGroup.Add(Lit(C("wall_top", "On Top", WallVals.Tops, WallVals.TopWords, "What stands on its top: a coping, a seat, or nothing."),
                L("coping", "seat"),
                Seat ? "A seat wall: its top a seat, seats counted into Seating for Everyone."
                     : CopingPart.Set ? "A coping on its top, a coping type of the project." : "Nothing on its top."));
            // The coping row appears only when a coping is set and the wall is not a seat,
            // matching TopKind.
            if (!Seat && CopingPart.Set)
            {
                var copingRow = new CardRow
                {
                    Field = "part_coping", Role = "coping", Label = "Coping", Kind = SiteRowKind.List,
                    Button = "Properties…",
                    Tip = "The coping on its top: a coping type of the project; its weathering, drips and LED in its own card (Properties…).",
                    Lights = L("coping"),
                    Guide = CopingGuide()
                };
                // The row's amber text and actions come from the coping fit and any pending press;
                // see CopingPressRow.
                CopingPressRow(copingRow);
                topGroup.Add(copingRow);
            }
            topGroup.Add(Lit(C("wall_dpc", "DPC Under the Top", SiteVals.YesNo, SiteVals.YesNoWords, "The wall's own damp-proof course under its top (PR-1 A): the coping draws it."),
                L("dpc"),
                Dpc ? "A damp-proof course under the " + top + ", the wall's own (the coping draws it), counted in metres." : "No damp-proof course under its top."));
            // The seat top row, the seat pitch row and the seat height warning appear only on a
            // seat wall.
            if (Seat)
            {
                topGroup.Add(new CardRow
                {
                    Field = "part_seat", Role = "seat", Label = "Seat Top", Kind = SiteRowKind.List,
                    Tip = "The seat's top: an item of the project (timber slats, a stone slab).",
                    Lights = L("seat"),
                    Guide = "The seat's top: an item of the project" + (SeatTop.Set ? ", " + MadeUnits.Words(SeatTopT) + " thick." : "; none picked yet.")
                });
                topGroup.Add(N("wall_seat_at", "Seats Every", "How long one seat is (600 to start with): a run's length ÷ this is its seats.",
                    L("seat"), "One seat is " + MadeUnits.Words(SeatEvery) + " long: a run's length ÷ this is its seats."));
                // The warning does not block saving; its own text says save is still allowed.
                string past = SeatHeightPast();
                if (past != null) topGroup.Warnings.Add(past);
            }
            gs.Add(topGroup);

            gs.Add(new CardGroup("Faces", "ground to the " + top + ", " + MadeUnits.Words(FaceH))
                .Add(FaceRow("A", "wall_face_a", "clad_a", CladA))
                .Add(FaceRow("B", "wall_face_b", "clad_b", CladB)));

            // Footing concrete per metre, or per foot when imperial: width × depth × 1000 (or
            // 304.8) gives mm³, and dividing by 1e9 gives m³. A 515 × 300 footing gives 0.1545 m³
            // a metre.
            double footVol = FootingW * FootingD * (BillUnits.Imperial() ? 304.8 : 1000) / 1e9;
            string baseWords = BaseKind == "bricks" ? "Two courses of DPC bricks at its base"
                : BaseKind == "sheet" ? "A sheet DPC at its base, " + MadeUnits.Words(150) + " above the finished ground"
                : "No DPC at its base";
            // The "starts on" note shows only while no base is stored. Gabion and concrete walls
            // start on none, and other walls on OfficeBase.
            string startsOn = Stored("wall_base").Length > 0 ? ""
                : " · " + (built == "gabion" || built == "concrete"
                    ? what.ToLowerInvariant() + " starts on None"
                    : "your office starts on " + (OfficeBase == "bricks" ? "DPC Bricks" : "Sheet"));
            gs.Add(new CardGroup("Below", "")
                .Add(new CardRow
                {
                    Field = "wall_foot_w", Field2 = "wall_foot_d", Label = "Footing", Kind = SiteRowKind.Pair,
                    Unit = MadeUnits.Word(),
                    Lights = L("foot"),
                    Tip = "Width × depth of its strip footing (concrete, counted in m³). To start with: the thickness and 150 each side, 300 deep.",
                    Guide = "Its strip footing, width × depth, concrete counted in " + BillUnits.VolWord() + " ("
                        + BillUnits.VolFromM3(footVol).ToString("0.000", Inv) + " a " + (BillUnits.Imperial() ? "foot" : "metre") + ")."
                })
                .Add(Lit(C("wall_base", "Base", WallVals.Bases, WallVals.BaseWords,
                        "The base of the wall (PR-2 A): DPC bricks, a sheet DPC or none, as equal choices; it starts on your office's (Settings ▸ Proofing ▸ Base Starts On)."),
                    L("basedpc"), baseWords + startsOn + "."))
                .Add(new CardRow
                {
                    Field = "wall_joints", Label = "Movement Joints",
                    Unit = MadeUnits.Word() + " apart · 0 none",
                    ZeroOk = true,
                    Lights = L("joints"),
                    Tip = "A joint every this far along the run; 0 for none. Health asks when a wall's panel runs longer than its joints.",
                    Guide = JointsEvery > 0
                        ? "A joint every " + MadeUnits.Words(JointsEvery) + " along the run (the face shows one; the Plan shows them all)."
                        : "No movement joints: each run is one panel."
                }));

            // soilFace appears only in text shown while the wall is retaining, so its Face B
            // fallback for "no" is not shown.
            string soilFace = Retains == "a" ? "Face A" : "Face B";
            var retains = new CardGroup("Retains", Retaining ? "soil on " + soilFace : "holds no soil")
                .Add(Lit(C("wall_retains", "Holds Soil", WallVals.RetainsValues, new[] { "No", "On Face A", "On Face B" },
                        "Does it hold back soil, and on which face. On: weep holes, a drain and a membrane behind it."),
                    L("soil", "weeps", "drain", "memb", "base"),
                    Retaining ? "It holds soil on " + soilFace + ": weep holes, a drain and a membrane come with it." : "It holds back no soil."));
            if (Retaining)
            {
                retains.Add(N("wall_soil", "Soil Height", "How high the soil stands against it, from the ground on the open side.",
                    L("soil"), "How high the soil stands against it, from the ground on the open side."));
                // When weeps are on, the weep pitch is added inline after "every", so it has no
                // row of its own.
                CardRow weeps = Lit(C("wall_weeps", "Weep Holes", SiteVals.YesNo, SiteVals.YesNoWords,
                        "Holes through the wall " + MadeUnits.Words(75) + " above the ground so the water behind it gets out."),
                    L("weeps"),
                    Weeps ? "Holes through the wall " + MadeUnits.Words(75) + " above the ground, every " + MadeUnits.Words(WeepEvery) + ", so the water behind gets out."
                          : "No weep holes: the water behind it has no way out (Health asks).");
                if (Weeps)
                {
                    weeps.Inline = "wall_weep_at";
                    weeps.InlinePre = "every";
                    weeps.InlineUnit = MadeUnits.Word();
                }
                retains.Add(weeps);
                retains.Add(Lit(C("wall_drain", "Drain Behind", SiteVals.YesNo, SiteVals.YesNoWords,
                        "A " + MadeUnits.Words(100) + " perforated pipe at its heel, in free-draining fill (counted in metres)."),
                    L("drain"),
                    Drain ? "A " + MadeUnits.Words(100) + " perforated pipe at its heel in free-draining fill, counted in metres." : "No drain behind it."));
                retains.Add(Lit(C("wall_membrane", "Membrane", SiteVals.YesNo, SiteVals.YesNoWords, "A membrane against the soil's face (counted in m²)."),
                    L("memb"),
                    Membrane ? "A membrane against the soil's face, counted in " + BillUnits.AreaWord() + "." : "No membrane against the soil's face."));
                retains.Notes.Add(EngineerNote);
                // The missing-weeps warning is kept with the group and shown alongside the
                // engineer note.
                if (!Weeps)
                    retains.Warnings.Add("No weep holes: the water behind it has no way out. Health asks (Retaining Wall Without Weep Holes).");
            }
            gs.Add(retains);
            return gs;
        }

        private string CopingName()
        {
            // Falls back to "its coping" when no coping is read or its name is empty.
            return Coping == null || (Coping.Name ?? "").Length <= 0 ? "its coping" : Coping.Name;
        }

        private string CopingGuide()
        {
            // Without a read coping width there is no overhang to report, so the guide stays
            // general.
            if (Coping == null || !(Coping.W > 0))
                return "A coping type of the project. Properties… opens its own card.";
            double over = OverhangFinished;
            string name = ((Coping.Code ?? "").Length > 0 ? Coping.Code + " " : "") + CopingName();
            CopingFit fit = CopingFit.Of(this);
            // A negative overhang is worded by its size, as how far the coping falls short of each
            // finished face.
            return name + ": " + MadeUnits.Words(Coping.W) + " wide, "
                + (over >= 0 ? MadeUnits.Words(over) + " over each finished face" : MadeUnits.Words(-over) + " short of each finished face")
                + (fit != null ? " (" + fit.SumWords() + ")" : "")
                + ". Properties… opens its own card.";
        }

        private void CopingPressRow(CardRow row)
        {
            // With no fit, the row gets no amber text and no actions.
            CopingFit fit = CopingFit.Of(this);
            if (fit == null) return;
            // Press holds the action last pressed; "make" and "new" show the outcome instead of
            // the short-fit prompt. A set PressWho replaces the fit's own who, and a NaN
            // PressLibrary falls back to PressWas.
            if (Press == "make")
            {
                row.Amber = CopingFit.AfterMake(PressWho.Length > 0 ? PressWho : fit.Who, Coping.W, PressWas,
                    double.IsNaN(PressLibrary) ? PressWas : PressLibrary, CopingUsers);
                return;
            }
            if (Press == "new")
            {
                row.Amber = CopingFit.AfterNew(PressWho.Length > 0 ? PressWho : fit.Who, Coping.W);
                return;
            }
            // With no press pending, only a short coping gets amber text. The text is the short
            // words, then the fit summary with its first letter capitalised, then the reach across
            // CopingUsers. Two actions are keyed by the width needed.
            if (!fit.Short) return;
            string sum = fit.SumWords();
            row.Amber = fit.ShortWords() + " " + char.ToUpperInvariant(sum[0]) + sum.Substring(1) + "." + CopingFit.ReachWords(CopingUsers);
            row.ActKeys = new[] { CopingPress.Mark("make", fit.Needed), CopingPress.Mark("new", fit.Needed) };
            row.ActWords = new[] { fit.MakeWords(), fit.NewWords() };
        }

        /// <summary>A warning when a seat wall's height is outside the seat limits; null when fine.</summary>
        public string SeatHeightPast()
        {
            // No warning unless this is a seat wall with both limits positive; NaN limits count as
            // off.
            if (!Seat || !(SeatLo > 0) || !(SeatHi > 0)) return null;
            if (H >= SeatLo - 1e-6 && H <= SeatHi + 1e-6) return null;
            return "Seat height " + MadeUnits.Words(H) + ": the Code Profile's " + MadeUnits.Box(SeatLo) + "–" + MadeUnits.Words(SeatHi)
                + " (Seating for Everyone). Save is still allowed.";
        }

        /// <summary>
        /// A run that is not positive, or NaN, gives the pitch instead of a count. A 3000 run at
        /// 600 gives "5 seats on 3.00" followed by the length word.
        /// </summary>
        public string SeatsWords(double runMm)
        {
            if (!(runMm > 0)) return "a seat every " + MadeUnits.Words(SeatEvery);
            int n = Seats(runMm);
            return n + (n == 1 ? " seat" : " seats") + " on " + Metres(runMm);
        }

        private static string Metres(double mm)
        {
            // Two decimals in invariant culture, converted to the bill's length unit.
            return BillUnits.LenFromMm(mm).ToString("0.00", Inv) + " " + BillUnits.LenWord();
        }

        public int Seats(double runMm)
        {
            if (!Seat || !(SeatEvery > 0)) return 0;
            // Whole seats only. The 1e-9 nudge stops a quotient that lands a hair under a whole
            // number from losing a seat. At a 600 pitch, 3000 and 3100 both give 5.
            return (int)Math.Floor(runMm / SeatEvery + 1e-9);
        }

        public int JointsOn(double runMm)
        {
            if (!(JointsEvery > 0) || !(runMm > 0)) return 0;
            // Joints come between panels: ceil(run ÷ pitch) − 1, where the 1e-9 stops an exact
            // multiple from gaining a panel. A 12000 run at 6000 gives 1 joint, 12500 gives 2, and
            // a run no longer than the pitch gives 0.
            return Math.Max(0, (int)Math.Ceiling(runMm / JointsEvery - 1e-9) - 1);
        }

        public int WeepsOn(double runMm)
        {
            if (!Weeps || !(WeepEvery > 0) || !(runMm > 0)) return 0;
            // Any positive run gets at least one weep hole: 1000 at 1500 gives 1, and 4500 gives
            // 3.
            return Math.Max(1, (int)Math.Floor(runMm / WeepEvery + 1e-9));
        }

        /// <summary>The longest panel between joints on a run of these legs.</summary>
        public double LongestPanel(IList<double> legsMm)
        {
            // The legs are added into one run, and null counts as no legs. With no joints the
            // whole run is one panel; otherwise the run splits evenly over JointsOn + 1 panels, so
            // 12500 at 6000 gives 12500 ÷ 3 ≈ 4167.
            double total = (legsMm ?? new double[0]).Sum();
            if (!(total > 0)) return 0;
            if (!(JointsEvery > 0)) return total;
            return total / (JointsOn(total) + 1);
        }

        /// <summary>The bill for one run, in metres, with quantity per that.</summary>
        public List<SiteBillLine> Bill(double runMm, bool closed, Func<RunPart, string> partWords = null)
        {
            // Quantities are for this run: metres for linear items, m² for faces and membrane, m³
            // for the footing, and counts for joints, weeps and seats. A run that is not positive
            // gives an empty bill.
            var lines = new List<SiteBillLine>();
            if (!(runMm > 0)) return lines;
            double m = runMm / 1000;
            // pw uses the caller's words for a set part. It uses the fallback when the part is
            // unset, when no words function is given, or when the function returns null.
            Func<RunPart, string, string> pw = (p, fallback) =>
                !p.Set || partWords == null ? fallback : partWords(p) ?? fallback;

            // The coping line and the seat top line exclude each other, as in TopKind.
            if (!Seat && CopingPart.Set)
                lines.Add(new SiteBillLine
                {
                    Key = "coping", Words = "coping " + pw(CopingPart, "its coping"),
                    Dims = Coping != null && Coping.W > 0 ? MadeUnits.Short(new[] { Coping.W, Coping.T }) : "",
                    Unit = "m", Qty = m, Part = true
                });
            if (Seat && SeatTop.Set)
                lines.Add(new SiteBillLine { Key = "seattop", Words = "seat top " + pw(SeatTop, "its seat top"), Unit = "m", Qty = m, Part = true });

            // A closed run has no ends. An open run has two ends of T × FaceH, turned from mm²
            // into m²: with T 215 and FaceH 850 that is 0.3655 m², and half of it goes on each
            // face when the ends are clad.
            double ends = closed ? 0 : 2 * T * FaceH / 1e6;
            Action<string, RunPart, string, double> face = (which, clad, finish, h) =>
            {
                // Face area is the run in metres times the face's own height in metres, so a
                // retained face bills only its height above the soil. The end share uses the full
                // FaceH.
                double area = m * h / 1000 + (EndsClad ? ends / 2 : 0);
                if (!(area > 0)) return;
                string finishWord = SiteVals.Word(WallVals.Finishes, WallVals.FinishWords, finish).ToLowerInvariant();
                bool above = Retaining && Retains == (which == "A" ? "a" : "b");
                // Clad faces are billed as parts. On a retaining wall, each finished face keeps
                // its own key so the soil side stays apart; on a free-standing wall, both faces
                // share one key per finish.
                if (clad.Set)
                    lines.Add(new SiteBillLine
                    {
                        Key = "face_" + which, Words = "face " + which + (above ? " above the soil" : "") + ", " + pw(clad, "clad"),
                        Unit = "m2", Qty = area, Part = true
                    });
                else if (Retaining)
                    lines.Add(new SiteBillLine
                    {
                        Key = "face_" + which + "_" + finish, Words = "face " + which + (above ? " above the soil" : "") + ", " + finishWord,
                        Unit = "m2", Qty = area
                    });
                else
                    lines.Add(new SiteBillLine { Key = "face_" + finish, Words = "faces, " + finishWord, Unit = "m2", Qty = area });
            };
            face("A", CladA, Choice("wall_face_a"), FaceAH);
            face("B", CladB, Choice("wall_face_b"), FaceBH);

            // Footing in m³: a 5000 run with a 515 × 300 footing is 5 × 0.515 × 0.3 = 0.7725.
            if (FootingW > 0 && FootingD > 0)
                lines.Add(new SiteBillLine
                {
                    Key = "footing", Words = "footing concrete", Dims = MadeUnits.Short(new[] { FootingW, FootingD }),
                    Unit = "m3", Qty = m * FootingW / 1000 * FootingD / 1000
                });
            if (Dpc)
                lines.Add(new SiteBillLine { Key = "dpc", Words = "DPC", Unit = "m", Qty = m });
            // DPC bricks and sheet DPC are each billed per metre of run; "no" bills nothing.
            if (BaseKind == "bricks")
                lines.Add(new SiteBillLine { Key = "base_bricks", Words = "DPC bricks at the base", Dims = "2 courses", Unit = "m", Qty = m });
            else if (BaseKind == "sheet")
                lines.Add(new SiteBillLine { Key = "base_sheet", Words = "sheet DPC at the base", Dims = MadeUnits.Short(new double[] { 150 }) + " up", Unit = "m", Qty = m });

            int joints = JointsOn(runMm);
            if (joints > 0)
                lines.Add(new SiteBillLine { Key = "joints", Words = "movement joints", Dims = "every " + MadeUnits.Short(new[] { JointsEvery }), Unit = "no", Qty = joints });
            int weeps = WeepsOn(runMm);
            if (weeps > 0)
                lines.Add(new SiteBillLine { Key = "weeps", Words = "weep holes", Dims = "every " + MadeUnits.Short(new[] { WeepEvery }), Unit = "no", Qty = weeps });
            if (Drain)
                lines.Add(new SiteBillLine { Key = "drain", Words = "drain", Dims = MadeUnits.Short(new double[] { 100 }) + " Ø", Unit = "m", Qty = m });
            // Membrane area uses the soil height, not the face height: a 5000 run with 600 of soil
            // gives 3 m².
            if (Membrane && SoilH > 0)
                lines.Add(new SiteBillLine { Key = "membrane", Words = "membrane", Unit = "m2", Qty = m * SoilH / 1000 });
            int seats = Seats(runMm);
            if (seats > 0)
                lines.Add(new SiteBillLine { Key = "seats", Words = "seats", Dims = "every " + MadeUnits.Short(new[] { SeatEvery }), Unit = "no", Qty = seats });
            // The lines go through SiteBill.Merge before they are returned.
            return SiteBill.Merge(lines);
        }

        public override List<KeyValuePair<string, string>> WorkedOut()
        {
            var list = new List<KeyValuePair<string, string>>();
            // area and vol convert m² and m³ to the bill's units, then format them to two and
            // three decimals in invariant culture.
            Func<double, string> area = v => BillUnits.AreaFromM2(v).ToString("0.00", Inv) + " " + BillUnits.AreaWord();
            Func<double, string> vol = v => BillUnits.VolFromM3(v).ToString("0.000", Inv) + " " + BillUnits.VolWord();
            string per = " a " + (BillUnits.Imperial() ? "foot" : "metre");
            // Figures are per metre, or per foot (304.8 mm) when imperial.
            double unitLen = BillUnits.Imperial() ? 304.8 : 1000;

            // Faces a metre is (FaceAH + FaceBH) × 1000 / 1e6 m², so 250 + 850 gives 1.10 m². Open
            // ends are not included here.
            list.Add(new KeyValuePair<string, string>("Faces" + per,
                area((FaceAH + FaceBH) * unitLen / 1e6) + " (" + MadeUnits.Box(FaceAH) + " + " + MadeUnits.Box(FaceBH) + " high)"));
            if (FootingW > 0 && FootingD > 0)
                list.Add(new KeyValuePair<string, string>("Footing" + per,
                    vol(FootingW * FootingD * unitLen / 1e9) + " (" + MadeUnits.Set(new[] { FootingW, FootingD }) + ")"));
            list.Add(new KeyValuePair<string, string>("Panels",
                JointsEvery > 0 ? "at most " + MadeUnits.Words(JointsEvery) + " between joints" : "no joints: each run one panel"));
            list.Add(new KeyValuePair<string, string>("Weep Holes",
                Weeps ? "one every " + MadeUnits.Words(WeepEvery) + ", " + MadeUnits.Words(75) + " above the ground" : "none"));
            list.Add(new KeyValuePair<string, string>("Seats",
                Seat ? "one every " + MadeUnits.Words(SeatEvery) + " · seat height " + MadeUnits.Words(H) : "not a seat"));
            if (!Seat && Coping != null && Coping.W > 0)
            {
                // The widest finished wall the coping fits is its width less one overhang on each
                // side, floored at 0. A result within 5 of FinishedT is reported as fitting: a 340
                // coping with a 30 overhang fits 280, and a 281 wall is within that.
                double fits = Math.Max(0, Coping.W - 2 * Coping.Overhang);
                list.Add(new KeyValuePair<string, string>("Coping Fits",
                    "a wall of " + MadeUnits.Box(fits) + " (" + MadeUnits.Box(Coping.W) + " − 2 × " + MadeUnits.Box(Coping.Overhang) + ")"
                    + (Math.Abs(fits - FinishedT) > 5 ? " · this wall is " + MadeUnits.Box(FinishedT) + " finished" : " · it fits this wall")));
            }
            else
                list.Add(new KeyValuePair<string, string>("Coping Fits", "—"));
            return list;
        }

        /// <summary>
        /// Field labels for the card. An unknown field returns its own name, and null returns "".
        /// </summary>
        public override string Label(string field)
        {
            switch (field)
            {
                case "wall_of": return "Built Of";
                case "wall_h": return "Height";
                case "wall_w": return "Thickness";
                case "wall_foot_w": return "Footing Width";
                case "wall_foot_d": return "Footing Depth";
                case "wall_dpc": return "DPC Under the Top";
                case "wall_base": return "Base";
                case "wall_top": return "On Top";
                case "wall_joints": return "Movement Joints";
                case "wall_face_a": return "Face A";
                case "wall_face_b": return "Face B";
                case "wall_retains": return "Holds Soil";
                case "wall_soil": return "Soil Height";
                case "wall_weeps": return "Weep Holes";
                case "wall_weep_at": return "Weep Holes Every";
                case "wall_drain": return "Drain Behind";
                case "wall_membrane": return "Membrane";
                case "wall_seat": return "On Top";
                case "wall_seat_at": return "Seats Every";
                case "wall_ends": return "Open Ends";
                case "part_coping": return "Coping";
                case "part_clad_a": return "Face A";
                case "part_clad_b": return "Face B";
                case "part_seat": return "Seat Top";
                case "~coping_press": return "Coping Width";
                default: return field ?? "";
            }
        }

        /// <summary>
        /// The seat top's thickness, used by TopT and the seat guide once a seat top part is set.
        /// </summary>
        public double SeatTopT = 50;
        /// <summary>
        /// The office's base start, used by StartChoice for wall_base and by the base guide's note;
        /// any value but "bricks" is worded as Sheet.
        /// </summary>
        public string OfficeBase = "sheet";
        /// <summary>
        /// Press state read by CopingPressRow: the action pressed ("make", "new" or ""), who it was
        /// for, the width before, and the library width, with NaN meaning none.
        /// </summary>
        public string Press = "";
        public string PressWho = "";
        public double PressWas = double.NaN;
        public double PressLibrary = double.NaN;
        /// <summary>
        /// Passed to CopingFit for the make and reach wording; it starts empty.
        /// </summary>
        public List<string> CopingUsers = new List<string>();
    }
}
