using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// Planter — a hollow block, planted and drained.
    ///
    /// A planter is a Rectangle, a Round, an L-Shape or a Drawn Outline:
    /// walls outside the size, a coping or a seat edge on top, the wall
    /// height above the paving. It carries what the site queries from it:
    /// its own drainage (gravel, a drainage board, or nothing), its own soil
    /// (the deepest plant inside sets it), the plants it counts inside,
    /// LEDs, water outs, and whether it sits on a slab.
    /// </summary>
    public sealed class PlanterCard : SiteCard
    {
        public PlanterSoilRules Rules = new PlanterSoilRules();
        public CopingRead Coping;
        public PlanterLaid Sample;
        /// <summary>Placed plants this planter counts; the deepest sets the soil.</summary>
        public List<PlantInside> Inside = new List<PlantInside>();

        public static PlanterCard Of(string variantKey, IDictionary<string, string> vals)
        {
            return new PlanterCard
            {
                VariantKey = variantKey ?? "",
                Vals = vals ?? new Dictionary<string, string>()
            };
        }

        public override string Title { get { return "Planter Card"; } }

        public string Shape { get { return Choice("pn_shape"); } }
        public string BuiltOf { get { return Choice("pn_of"); } }
        public string Drain { get { return Choice("pn_drain"); } }
        public string Base { get { return Choice("pn_base"); } }
        public bool OnSlab { get { return Base == "slab"; } }
        public string Water
        {
            get
            {
                // The raw choice is kept so Warnings can still see a stale "ground" on a slab and
                // say so, while quantities read the outlet.
                string w = Choice("pn_water");
                // On a slab the water can't go into the ground: an old
                // Ground selection reads as an outlet.
                return OnSlab && w == "ground" ? "outlet" : w;
            }
        }
        public bool Seat { get { return On("pn_seat"); } }
        public bool HasMembrane { get { return On("pn_membrane"); } }
        /// <summary>
        /// Fabric with no drainage layer is never counted, even if its row says yes.
        /// </summary>
        public bool HasFabric { get { return On("pn_fabric") && Drain != "none"; } }
        public string Led { get { return Choice("pn_led"); } }
        public RunPart CopingPart { get { return RunParts.PartOf(Vals, "coping"); } }
        public RunPart Clad { get { return RunParts.PartOf(Vals, "clad_a"); } }
        public RunPart Tree { get { return RunParts.PartOf(Vals, "tree"); } }

        /// <summary>
        /// What stands on the walls: a Seat edge or a Coping, or nothing,
        /// worked out from the card.
        /// </summary>
        public string TopKind
        {
            get { return Seat ? "seat" : (CopingPart.Set ? "coping" : "none"); }
        }

        /// <summary>
        /// Falls back to 3000 when unset, so without typed or named figures this is the length; it
        /// is always the larger of the named figures, so Length never reads shorter than Width.
        /// </summary>
        public double L { get { return Num("pn_l").Value; } }
        public double Wd { get { return Num("pn_w").Value; } }
        public double Dia { get { return Num("pn_d").Value; } }
        public double LegW { get { return Num("pn_leg").Value; } }
        public double H { get { return Num("pn_h").Value; } }
        public double T { get { return Num("pn_t").Value; } }
        /// <summary>Soil Top — how far the soil stands under the top of the
        /// wall.</summary>
        public double SoilTop { get { return Num("pn_fb").Value; } }
        /// <summary>
        /// With no drainage the depth reads zero whatever is stored, so soil fits, digs and volumes
        /// never count a hidden layer.
        /// </summary>
        public double DrainD { get { return Drain == "none" ? 0 : Num("pn_drain_d").Value; } }
        public double SoilTyped { get { return Num("pn_soil").Value; } }

        /// <summary>The wall's own top: a seat or its own coping.</summary>
        public double TopT
        {
            // A seat edge is always taken as 50 thick and wins over any coping choice; a coping's
            // read thickness is used only when positive, otherwise the thickness named by its
            // variant key.
            get
            {
                if (Seat) return 50;
                if (!CopingPart.Set) return 0;
                return Coping != null && Coping.T > 0 ? Coping.T : WallCard.CopingThkFromKey(CopingPart.VariantKey);
            }
        }
        /// <summary>The coping's own overhang (Coping Properties'); without
        /// a coping read it is 40.</summary>
        public double Overhang
        {
            // Negative overhangs from the coping read are clamped to zero; with a seat or no
            // coping there is none.
            get
            {
                if (Seat || !CopingPart.Set) return 0;
                return Coping == null ? 40 : Math.Max(0, Coping.Overhang);
            }
        }

        /// <summary>
        /// Null entries are skipped; ties keep the first in list order, since OrderByDescending is
        /// stable. An empty list gives null, which SoilWorked and SoilWhy read as a shrub.
        /// </summary>
        public PlantInside Deepest { get { return Inside.Where(p => p != null).OrderByDescending(p => p.Needs(Rules)).FirstOrDefault(); } }

        /// <summary>What the plants in it need (a shrub if it's empty).</summary>
        public double SoilWorked { get { var d = Deepest; return d != null ? d.Needs(Rules) : Rules.Shrub; } }

        /// <summary>What the depth can carry on a slab: the height less the
        /// soil top, the drainage and a 20 board (on the ground there's no
        /// limit).</summary>
        public double SoilFits
        {
            // Worked number: a 600 wall with a 50 soil top and 200 gravel leaves 600 - 50 - 200 -
            // 20 = 330 of soil; a shallow wall clamps to zero rather than going negative. Off a
            // slab the limit is infinite, so Math.Min in SoilInForce always takes the typed depth.
            get { return OnSlab ? Math.Max(0, H - SoilTop - DrainD - 20) : double.PositiveInfinity; }
        }

        /// <summary>The shallower of the two — and the worked-out depth.</summary>
        public double SoilInForce { get { return Math.Min(SoilTyped, SoilFits); } }

        /// <summary>Ground only: how far the soil and drainage reach below
        /// the paving, so the ground is dug down. Zero where they fit above
        /// it.</summary>
        public double DugBelow { get { return OnSlab ? 0 : Math.Max(0, SoilTyped + DrainD - (H - SoilTop)); } }

        /// <summary>The plant that sets the depth, said as its name.</summary>
        public string SoilWhy
        {
            get
            {
                var p = Deepest;
                return p == null
                    ? "a shrub's · nothing planted yet"
                    : (p.Said + "'s · " + (p.RootMm > 0 ? "its root depth" : "a " + p.Kind.ToLowerInvariant()));
            }
        }

        public override string Summary
        {
            get
            {
                string s = SiteVals.Word(PlanterVals.Builds, PlanterVals.BuildWords, BuiltOf)
            + " · " + SizeSaid + " × " + MadeUnits.Box(H);
                if (OnSlab) s += " · On a Slab";
                return s;
            }
        }

        public string SizeSaid
        {
            get
            {
                switch (Shape)
                {
                    case "round": return "Ø " + MadeUnits.Box(Dia);
                    case "l": return MadeUnits.Box(L) + " × " + MadeUnits.Box(Wd) + " · legs " + MadeUnits.Box(LegW);
                    case "drawn": return "drawn";
                    default: return MadeUnits.Box(L) + " × " + MadeUnits.Box(Wd);
                }
            }
        }

        /// <summary>
        /// The card's figures: Length the larger and Width the smaller of
        /// the figures the size is already called by; the rest start from
        /// their own defaults.
        /// </summary>
        public override KerbNum Num(string field)
        {
            // The size figures are read on every Num call, so Length and Width follow whatever the
            // size is called by; with one figure only Length takes it and Width keeps its 1500
            // default.
            var ns = SizeNums(SizeWords);
            double first = ns.Count >= 1 ? ns.Max() : double.NaN;
            double second = ns.Count >= 2 ? ns.Min() : double.NaN;
            switch (field)
            {
                case "pn_l": return Pick(field, first, 3000);
                case "pn_w": return Pick(field, second, 1500);
                case "pn_d": return Pick(field, double.NaN, 1800);
                case "pn_leg": return Pick(field, double.NaN, 1200);
                case "pn_h": return Pick(field, double.NaN, 600);
                case "pn_t": return Pick(field, double.NaN, PlanterVals.ThicknessOf(BuiltOf));
                // The last argument lets zero stand, matching ZeroOk below: soil may sit flush
                // with the wall top.
                case "pn_fb": return Pick(field, double.NaN, 50, true);
                case "pn_drain_d": return Pick(field, double.NaN, PlanterVals.DrainDepthOf(Drain));
                // Shown as "worked" while not typed, so the card can tell a depth the user owns
                // from one that follows the plants and changes as they are placed.
                case "pn_soil":
                    // A soil depth not typed reads as worked out from the
                    // plants inside.
                    var soil = Pick(field, double.NaN, SoilWorked);
                    return !soil.Own ? new KerbNum(soil.Value, "worked") : soil;
                default: return new KerbNum(0, "start");
            }
        }

        /// <summary>
        /// Only Soil Top accepts zero; every other figure treats zero as not set.
        /// </summary>
        public override bool ZeroOk(string field) { return field == "pn_fb"; }

        public override string StartChoice(string field)
        {
            // The stored material, not the BuiltOf choice, drives the face start, so an empty
            // store falls back to brick here as well as in pn_of.
            string mat = Stored("pn_of");
            if (mat.Length == 0) mat = "brick";
            switch (field)
            {
                case "pn_shape": return "rect";
                case "pn_of": return "brick";
                case "pn_face": return PlanterVals.FaceOf(mat);
                case "pn_drain": return "gravel";
                case "pn_membrane":
                case "pn_fabric": return "yes";
                case "pn_base": return "ground";
                // Reads the stored base, not OnSlab, so the start depends only on what is saved; a
                // slab starts with an outlet because water cannot go into the ground there.
                case "pn_water": return Stored("pn_base") == "slab" ? "outlet" : "weeps";
                case "pn_irr": return "none";
                case "pn_seat": return "no";
                case "pn_led": return "none";
                case "pn_pave": return "accepts";
                // The On Top start is worked out from the seat and coping rows, so it follows them
                // rather than holding its own default.
                case "pn_top": return TopKind;
                default: return "";
            }
        }

        static CardRow N(string f, string label, string tip)
        {
            return new CardRow { Field = f, Label = label, Tip = tip, Unit = MadeUnits.Word() };
        }

        static CardRow C(string f, string label, string[] values, string[] words, string tip)
        {
            return new CardRow { Field = f, Label = label, Kind = SiteRowKind.Choice,
                Values = values, Words = words, Tip = tip };
        }

        static CardRow P(string role, string label, string tip)
        {
            return new CardRow { Field = "part_" + role, Role = role, Label = label,
                Kind = SiteRowKind.Part, Tip = tip };
        }

        /// <summary>
        /// The light(s) that show what a card line does.
        /// </summary>
        static string[] Lt(params string[] k)
        {
            return k;
        }

        /// <summary>
        /// A card line's meaning: its lights, and the picture's own hover text.
        /// </summary>
        static CardRow Lit(CardRow r, string[] lights, string guide)
        {
            r.Lights = lights;
            r.Guide = guide ?? "";
            return r;
        }

        /// <summary>
        /// The card's groups: Shape and Size, Walls, Inside, Base and Water,
        /// Extras. `part_<role>` rows pick a part of the project (the
        /// coping, a centre tree).
        /// </summary>
        public override List<CardGroup> Groups()
        {
            string len = MadeUnits.Word();
            var groups = new List<CardGroup>();

            var size = new CardGroup("Shape and Size", Shape == "round" ? "Ø " + MadeUnits.Box(Dia) : Shape == "drawn" ? "drawn" : MadeUnits.Box(L) + " × " + MadeUnits.Box(Wd));
            size.Add(Lit(new CardRow { Field = "pn_shape", Label = "Shape", Kind = SiteRowKind.Choice, Values = PlanterVals.Shapes, Words = PlanterVals.ShapeWords, Tiles = true, Tip = "Rectangle, Round and L-Shape keep their size and are placed by a click; a Drawn Outline is any closed line you draw or pick (the wall Sits Inside, Outside or Centred on it). Any shape may also be drawn Along a Path as a trough." }, Lt("shape", "size"), Shape == "drawn" ? "Any closed line you draw or pick (the Plan shows it)." : "Keeps its size and is placed by a click."));
            switch (Shape)
            {
                case "round":
                    size.Add(Lit(N("pn_d", "Diameter", "Outside the walls."), Lt("size"), "Outside the walls."));
                    break;
                case "l":
                    size.Add(Lit(new CardRow { Field = "pn_l", Field2 = "pn_w", Label = "Size", Kind = SiteRowKind.Pair, Unit = len, Tip = "The L's two outside lengths, outside the walls." }, Lt("size"), "Length × width, outside the walls."));
                    size.Add(Lit(new CardRow { Field = "pn_leg", Label = "Legs", Unit = len + " wide", Tip = "How wide each leg of the L is, outside the walls." }, Lt("size"), "How wide each leg of the L is."));
                    break;
                case "drawn":
                    break;
                default:
                    size.Add(Lit(new CardRow { Field = "pn_l", Field2 = "pn_w", Label = "Size", Kind = SiteRowKind.Pair, Unit = len, Tip = "Length × width, outside the walls. Along a Path the width is the trough's; its length is its line's." }, Lt("size"), "Length × width, outside the walls."));
                    break;
            }
            groups.Add(size);

            string builtOf = SiteVals.Word(PlanterVals.Builds, PlanterVals.BuildWords, BuiltOf);
            var walls = new CardGroup("Walls", MadeUnits.Box(T) + " × " + MadeUnits.Box(H) + " high");
            walls.Add(Lit(new CardRow { Field = "pn_of", Label = "Built Of", Kind = SiteRowKind.Choice,
                Values = PlanterVals.Builds, Words = PlanterVals.BuildWords, Tiles = true,
                Tip = "What its walls are: their thickness and face start from it." }, Lt("mat"), "Its walls are " + builtOf.ToLowerInvariant() + ": the section shows them."));
            walls.Add(Lit(N("pn_h", "Height", "Above the paving, to the top of its coping (or its seat)."), Lt("h"), "Above the paving, to the top of its coping (or seat)."));
            walls.Add(Lit(N("pn_t", "Wall Thickness", "The wall without its cladding."), Lt("mat", "t"), "The wall without its cladding."));
            var top = walls.Add(Lit(C("pn_top", "On Top", PlanterVals.Tops, PlanterVals.TopWords, "What stands on its walls: a coping, a seat edge, or nothing."), Lt("coping", "seat", "h"), Seat ? "Its top a seat: seats every " + MadeUnits.Box(600) + " counted into Seating for Everyone." : "A coping on its walls."));
            // The coping picker shows only for a coping top; a seat edge hides it even when a
            // coping part is still set.
            if (!Seat && CopingPart.Set)
            {
                top.Add(Lit(new CardRow { Field = "part_coping", Role = "coping", Label = "Coping", Kind = SiteRowKind.List, Button = "Properties…", Tip = "The coping on its walls: a coping type of the project, its overhang set in its Coping Properties (the same window a coping run opens)." }, Lt("coping"), "The coping on its walls. Properties… opens its own card."));
            }
            top.Add(Lit(new CardRow { Field = "pn_face", Role = "clad_a", Label = "Outside Face", Kind = SiteRowKind.List,
                Values = WallVals.Finishes, Words = WallVals.FinishWords,
                Tip = "Its outside face: as built, painted, rendered or board marked, or clad with a Hardscape surface of the project." }, Lt("face"), "The outside face: " + (Clad.Set ? "clad" : SiteVals.Word(WallVals.Finishes, WallVals.FinishWords, Choice("pn_face")).ToLowerInvariant()) + "."));
            groups.Add(walls);

            string drain = SiteVals.Word(PlanterVals.Drains, PlanterVals.DrainWords, Drain).ToLowerInvariant();
            var inside = new CardGroup("Inside", "soil " + MadeUnits.Box(SoilInForce) + (DrainD > 0 ? " over " + drain + " " + MadeUnits.Box(DrainD) : ""));
            inside.Add(Lit(N("pn_soil", "Soil Depth", "Worked out from the deepest plant inside its placed planters (the Code Profile's Planter Soil: groundcover, shrub, tree; a plant's own Root Depth wins)."), Lt("soil"), "Worked out from the deepest plant inside (groundcover " + MadeUnits.Box(Rules.Groundcover) + " · shrub " + MadeUnits.Box(Rules.Shrub) + " · tree " + MadeUnits.Box(Rules.Tree) + ")."));
            var soilTop = inside.Add(Lit(new CardRow { Field = "pn_fb", Label = "Soil Top", Unit = len + " below the top",
                ZeroOk = true, Tip = "How far the soil stands under the top." }, Lt("soilTop"), "How far the soil stands under the top of the wall."));
            var drainRow = soilTop.Add(Lit(new CardRow { Field = "pn_drain", Label = "Drainage", Kind = SiteRowKind.Choice,
                Values = PlanterVals.Drains, Words = PlanterVals.DrainWords,
                Inline = Drain == "none" ? "" : "pn_drain_d", InlineUnit = len,
                Tip = "Under the soil: gravel (counted in m³), a drainage board (m²) or none; and its depth." }, Lt("drain", "drainD"), Drain == "gravel" ? "Gravel under the soil, counted in m³." : Drain == "board" ? "A drainage board, counted in m²." : "No drainage layer."));
            var fabricRow = drainRow.Add(Lit(new CardRow { Field = "pn_fabric", Label = "Filter Fabric", Kind = SiteRowKind.Choice,
                Values = SiteVals.YesNo, Words = SiteVals.YesNoWords,
                Tip = "A filter fabric over the drainage (counted in m²)." }, Lt("fabric"), "Over the drainage, counted in m²."));
            var membRow = fabricRow.Add(Lit(new CardRow { Field = "pn_membrane", Label = "Membrane", Kind = SiteRowKind.Choice,
                Values = SiteVals.YesNo, Words = SiteVals.YesNoWords,
                Tip = "A membrane on the inside faces (counted in m²)." }, Lt("memb"), "On the inside faces" + (OnSlab ? " and the floor, with a protection board" : "") + ", counted in m²."));
            groups.Add(inside);

            string water = Water == "weeps" ? "Weep holes through the wall at the drainage." : Water == "outlet" ? "An outlet to the drain." : Water == "ground" ? "Into the ground (never on a slab)." : "Nowhere: Health asks.";
            var baseG = new CardGroup("Base and Water", OnSlab ? "on a slab" : "open to the ground");
            var where = baseG.Add(Lit(C("pn_base", "Base", PlanterVals.Bases, PlanterVals.BaseWords,
                "Open to the ground (the hole dug as deep as the soil needs), or on a slab (a podium: membrane and protection board, only the soil that fits)."), Lt("base"), OnSlab ? "On a slab (a podium): membrane and protection board; the soil load is noted." : "Open to the ground: dug as deep as the soil needs."));
            var water2 = where.Add(Lit(C("pn_water", "Water Out By", PlanterVals.Waters, PlanterVals.WaterOutWords,
                "Where the water goes: weep holes through the wall, an outlet to the drain, into the ground (never on a slab), or None (Health asks)."), Lt("water"), water));
            water2.Add(Lit(C("pn_irr", "Irrigation", PlanterVals.Irrs, PlanterVals.IrrWords,
                "Drip inside it, a point to the irrigation system, or none."), Lt("irr"), "Drip inside it, a point to the irrigation system, or none."));
            groups.Add(baseG);

            var extras = new CardGroup("Extras", "");
            extras.Add(Lit(new CardRow { Field = "part_tree", Role = "tree", Label = "Centre Tree",
                Kind = SiteRowKind.List, Tip = "Optional: one tree of the project (Softscape) placed at its middle with it, in the same Ctrl+Z." }, Lt("tree", "plants"), "One tree placed at its middle in the same Ctrl+Z; everything else you plant yourself."));
            var ledRow = extras.Add(Lit(C("pn_led", "LED", PlanterVals.Leds, PlanterVals.LedWords,
                "A strip under the coping (counted in metres) or one uplight (its fitting placed from Lighting)."), Lt("led", "coping", "soil"), "A strip under the coping (metres) or one uplight (placed from Lighting)."));
            // The Paving Water row appears only under 150 high, where paving runoff can reach the
            // soil.
            if (H < 150)
                ledRow.Add(Lit(C("pn_pave", "Paving Water", PlanterVals.Paves, PlanterVals.PaveWords,
                    "Under 150 high the paving's water may reach it."), Lt("pave"), "Under " + MadeUnits.Box(150) + " high the paving’s water may reach it."));
            groups.Add(extras);

            // All warnings go on the first group, Shape and Size, so they show at the top of the
            // card.
            groups[0].Warnings.AddRange(Warnings());
            return groups;
        }

        /// <summary>Notes shown on the card.</summary>
        public List<string> Warnings()
        {
            var w = new List<string>();
            if (OnSlab && Choice("pn_water") == "ground")
                w.Add("On a slab the water cannot go into the ground.");
            // The 1e-6 margin keeps a typed depth equal to what fits from warning through
            // rounding.
            if (OnSlab && SoilTyped > SoilFits + 1e-6)
                w.Add("On a slab only " + MadeUnits.Box(SoilFits) + " of soil fits under a " + MadeUnits.Box(H)
                    + " wall (" + MadeUnits.Box(SoilTop) + " top, " + MadeUnits.Box(DrainD) + " drainage, " + MadeUnits.Box(20) + " board). Raise the height or plant smaller.");
            // Fires both when a slab cuts the soil and when a typed depth is shallower than the
            // plants need.
            if (SoilInForce + 1e-6 < SoilWorked)
            {
                var d = Deepest;
                w.Add("Soil under the " + MadeUnits.Box(SoilWorked) + " a " + (d == null ? "Shrub" : d.Kind).ToLowerInvariant() + " needs.");
            }
            if (Water == "none")
                w.Add("No way out for the water.");
            return w;
        }

        /// <summary>
        /// The soil load to note for the engineer (never sized by the
        /// suite — the number belongs to the structural engineer), at
        /// 2,000 kg/m³, saturated.
        /// </summary>
        public string SoilLoadNote(PlanterLaid laid)
        {
            // Without a laid outline the load comes from the standard shape at the card's size.
            var g = laid ?? LaidSample();
            double load, knm2;
            SoilLoad(g, out load, out knm2);
            double soilM3 = g.InnerArea / 1e6 * SoilInForce / 1000.0;
            return "Soil load on the slab (never sized by the suite): " + Vol(soilM3) + " × 2,000 kg/m³ saturated = " + load.ToString("#,0", Inv)
                + " kg on " + Area(g.OuterArea / 1e6) + " ≈ " + knm2.ToString("0.0", Inv) + " kN/m². The structural engineer confirms.";
        }

        /// <summary>The soil load kg and kN/m² over the floor area.</summary>
        public void SoilLoad(PlanterLaid g, out double kg, out double knm2)
        {
            // Volume uses the inner area but the load is spread over the outer area, walls
            // included. Worked number: 2 m² inside at 500 deep is 1 m³, 2,000 kg; over 3 m²
            // outside that is 2000 × 9.81 / 1000 / 3 ≈ 6.5 kN/m². A null or zero outer area gives
            // zero, not a divide by zero.
            double soilM3 = (g == null ? 0 : g.InnerArea) / 1e6 * SoilInForce / 1000.0;
            kg = soilM3 * 2000;
            double m2 = (g == null ? 0 : g.OuterArea) / 1e6;
            knm2 = m2 > 0 ? kg * 9.81 / 1000.0 / m2 : 0;
        }

        static string Area(double m2) { return BillUnits.AreaFromM2(m2).ToString("0.00", Inv) + " " + BillUnits.AreaWord(); }

        static string Vol(double m3) { return BillUnits.VolFromM3(m3).ToString("0.00", Inv) + " " + BillUnits.VolWord(); }

        /// <summary>The block other quantities are read from: a drawn
        /// outline's own laid sample, otherwise the standard shape at its
        /// size.</summary>
        public PlanterLaid LaidSample()
        {
            // A drawn outline uses its laid sample only when present and Ok; otherwise it is
            // measured as a rectangle at L × Wd.
            if (Shape == "drawn" && Sample != null && Sample.Ok) return Sample;
            return PlanterGeom.Faces(PlanterGeom.Standard(Shape == "drawn" ? "rect" : Shape, L, Wd, Dia, LegW), "inside", T, Overhang);
        }

        /// <summary>
        /// What quantity takeoff reads off a placed planter: the coping, the
        /// LED strip and the seats along the middle line, the outside faces,
        /// the soil/drainage volumes, the membrane area, weep holes or an
        /// outlet. The card's own numbers, not a roll-up.
        /// </summary>
        /// <param name="partWords">A RunPart's own said list, so a coping's
        /// bill line states the coping's own thing.</param>
        public List<SiteBillLine> Bill(PlanterLaid g, System.Func<RunPart, string> partWords = null)
        {
            var r = new List<SiteBillLine>();
            // An unlaid or failed outline bills nothing rather than partial lines.
            if (g == null || !g.Ok) return r;
            // The part's own words, or the fallback; a part set but empty
            // lands bare.
            Func<RunPart, string, string> said = (p, fallback) =>
                !p.Set || partWords == null ? fallback : (partWords(p) ?? fallback);

            double lenM = g.MiddlePerimeter / 1000.0;          // the run along the top
            double areaM2 = g.InnerArea / 1e6;                  // the hole: soil + drainage lie inside
            double innerM = g.InnerPerimeter / 1000.0;          // a membrane's long way along
            double outerM = g.OuterPerimeter / 1000.0;          // the wall's long way out

            // One coping, along the top.
            if (!Seat && CopingPart.Set)
                r.Add(new SiteBillLine { Key = "coping",
                    Words = "coping " + said(CopingPart, "its coping"),
                    Dims = Coping != null && Coping.W > 0 ? MadeUnits.Short(new[] { Coping.W, Coping.T }) : "",
                    Unit = "m", Qty = lenM, Part = true });
            // Cladding, on the outside face: the height the cladding covers,
            // which is the wall's own — drawn top minus what the top adds.
            double wallH = Math.Max(0, H - TopT) / 1000.0;
            if (Clad.Set)
                r.Add(new SiteBillLine { Key = "face_clad",
                    Words = "faces, " + said(Clad, "clad"), Unit = "m2", Qty = outerM * wallH, Part = true });
            else
            {
                string face = Choice("pn_face");
                r.Add(new SiteBillLine { Key = "face_" + face, Words = "faces, " + SiteVals.Word(WallVals.Finishes, WallVals.FinishWords, face).ToLowerInvariant(), Unit = "m2", Qty = outerM * wallH });
            }

            // Soil: inside, over the worked depth (the hole).
            double soilM = SoilInForce / 1000.0;
            r.Add(new SiteBillLine { Key = "soil", Words = "soil, topsoil", Dims = MadeUnits.Short(new[] { SoilInForce }) + " deep", Unit = "m3", Qty = areaM2 * soilM });
            // Drainage: gravel by volume, or a board by area.
            if (Drain == "gravel" && DrainD > 0)
                r.Add(new SiteBillLine { Key = "drain", Words = "drainage, gravel",
                    Dims = MadeUnits.Short(new[] { DrainD }) + " deep", Unit = "m3", Qty = areaM2 * DrainD / 1000.0 });
            if (Drain == "board")
                r.Add(new SiteBillLine { Key = "drainboard", Words = "drainage board",
                    Dims = MadeUnits.Short(new[] { DrainD }), Unit = "m2", Qty = areaM2 });
            // Filter fabric over the drainage.
            if (HasFabric)
                r.Add(new SiteBillLine { Key = "fabric", Words = "filter fabric", Unit = "m2", Qty = areaM2 });
            // Membrane on the inside faces; on a slab, and on its floor.
            if (HasMembrane)
                r.Add(new SiteBillLine { Key = "membrane", Words = OnSlab ? "membrane and protection board, faces and floor" : "membrane, inside faces",
                    Unit = "m2", Qty = (innerM * (SoilInForce + DrainD) / 1000.0) + (OnSlab ? areaM2 : 0) });
            // Water outs: weep holes through the wall every 1,500 along the
            // middle, or one outlet to the drain.
            if (Water == "weeps")
                r.Add(new SiteBillLine { Key = "weeps", Words = "weep holes",
                    Dims = "every " + MadeUnits.Short(new[] { 1500d }), Unit = "no", Qty = WeepHoles(g) });
            if (Water == "outlet")
                r.Add(new SiteBillLine { Key = "outlets", Words = "outlets to the drain", Unit = "no", Qty = 1 });
            // A strip under the coping, counted down the middle line.
            if (Led == "coping")
                r.Add(new SiteBillLine { Key = "led", Words = "LED strip under the coping", Unit = "m", Qty = lenM });
            // Seats along the top, every 600.
            int seats = Seats(g);
            if (seats > 0)
                r.Add(new SiteBillLine { Key = "seats", Words = "seats",
                    Dims = "every " + MadeUnits.Short(new[] { 600d }), Unit = "no", Qty = seats });
            // Lines sharing a key are combined by SiteBill.Merge, so faces with the same finish
            // land as one line.
            return SiteBill.Merge(r);
        }

        /// <summary>How many weep holes a run needs: one every 1,500 along
        /// the middle.</summary>
        public int WeepHoles(PlanterLaid g)
        {
            // Rounds up so a part run still gets a hole; the 1e-9 keeps an exact multiple from
            // gaining one. Worked number: 4,500 gives 3, 4,600 gives 4.
            return g == null ? 0 : (int)Math.Ceiling(g.MiddlePerimeter / 1500 - 1e-9);
        }

        /// <summary>How many seats a Seat-topped planter counts: one every
        /// 600 along its top, whole only.</summary>
        public int Seats(PlanterLaid g)
        {
            if (!Seat || g == null) return 0;
            // Rounds down, whole seats only; the 1e-9 keeps an exact multiple from losing one
            // through floating error. Worked number: 1,799 gives 2, 1,800 gives 3.
            return (int)Math.Floor(g.MiddlePerimeter / 600 + 1e-9);
        }

        public override List<KeyValuePair<string, string>> WorkedOut()
        {
            var r = new List<KeyValuePair<string, string>>();
            var g = LaidSample();
            double area = g.InnerArea / 1e6;
            r.Add(new KeyValuePair<string, string>("Inside", Area(area)));
            r.Add(new KeyValuePair<string, string>("Soil", Vol(area * SoilInForce / 1000.0)));
            r.Add(new KeyValuePair<string, string>("Drainage", Drain == "gravel" && DrainD > 0 ? Vol(area * DrainD / 1000.0)
                : Drain == "board" ? Area(area) : "—"));
            r.Add(new KeyValuePair<string, string>("Wall Face", Area(g.OuterPerimeter / 1000.0 * Math.Max(0, H - TopT) / 1000.0)));
            r.Add(new KeyValuePair<string, string>("Dug Below the Paving", MadeUnits.Box(DugBelow)));
            r.Add(new KeyValuePair<string, string>("Weep Holes", Water == "weeps" ? WeepHoles(g) + " (every "
                + MadeUnits.Box(1500) + ")" : "—"));
            r.Add(new KeyValuePair<string, string>("Seats", Seat ? Seats(g) + " (every "
                + MadeUnits.Box(600) + ")" : "—"));
            r.Add(new KeyValuePair<string, string>("Soil Load", OnSlab ? SoilLoadKgM2().ToString("#,0", Inv)
                + " kg/m² (a note for the engineer)" : "—"));
            return r;
        }

        /// <summary>Soil's own load on the floor at 2,000 kg/m³ saturated,
        /// in whole kg/m².</summary>
        public double SoilLoadKgM2()
        {
            // Depth times density only, per m² of soil, not spread over the outer area as SoilLoad
            // is. Worked number: 450 deep gives 900 kg/m².
            return Math.Round(2000 * SoilInForce / 1000.0, MidpointRounding.AwayFromZero);
        }

        public override string Label(string field)
        {
            switch (field)
            {
                case "pn_shape": return "Shape";
                case "pn_l": return "Length";
                case "pn_w": return "Width";
                case "pn_d": return "Diameter";
                case "pn_leg": return "Legs";
                case "pn_of": return "Built Of";
                case "pn_h": return "Height";
                case "pn_t": return "Wall Thickness";
                case "pn_face": return "Outside Face";
                case "pn_top": return "On Top";
                case "pn_soil": return "Soil Depth";
                case "pn_fb": return "Soil Top";
                case "pn_drain": return "Drainage";
                case "pn_drain_d": return "Drainage Depth";
                case "pn_membrane": return "Membrane";
                case "pn_fabric": return "Filter Fabric";
                case "pn_base": return "Base";
                case "pn_water": return "Water Out By";
                case "pn_irr": return "Irrigation";
                case "pn_seat": return "Seat Edge";
                case "pn_led": return "LED";
                case "pn_pave": return "Paving Water";
                case "part_coping": return "Coping";
                case "part_clad_a": return "Outside Face";
                case "part_tree": return "Centre Tree";
                // Unknown fields show their own key, and null shows as empty.
                default: return field ?? "";
            }
        }
    }
}
