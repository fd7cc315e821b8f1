using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// A drainage channel's card, beside the kerb family. Its rows are the load class (which sets the
    /// bed and haunch under and beside it), the body's width and depth, its top (slot, flush cover,
    /// grating, kerb drain or dish), the fall along it, where the pipe joins, the strip of paving it
    /// drains and the storm it is worked out for, and what one unit is in a run.
    /// </summary>
    public sealed class ChannelCard : SiteCard
    {
        /// <summary>The outlet's code.</summary>
        public string OutletCode = "";

        public static ChannelCard Of(string variantKey, IDictionary<string, string> vals) => new ChannelCard
        { VariantKey = variantKey ?? "", Vals = vals ?? new Dictionary<string, string>() };

        public override string Title => "Channel Card";

        /// <summary>The variant's one reading — the body and piece rules the key and the check share.</summary>
        public KerbSpec Spec => KerbSpec.Of(VariantKey, Vals);
        /// <summary>The load class: the bed and haunch follow it.</summary>
        public string Load => Choice("chan_load");
        /// <summary>The body family ("slot", "flush", "grated", "kerb", "dish").</summary>
        public string Kind => Choice("chan_kind");
        /// <summary>Where the pipe joins: at its own outlet units (billed), or inside, through a unit's knock-out (counted as connections).</summary>
        public bool Inside => Choice("chan_leaves") == "inside";
        /// <summary>Body width, mm.</summary>
        public double W => Spec.W!.Value;
        /// <summary>Body depth to the invert, mm.</summary>
        public double D => Spec.H!.Value;
        /// <summary>The width of the strip of paving draining in, mm.</summary>
        public double StripW => Num("chan_strip")!.Value;
        /// <summary>The storm, mm an hour (50 to start with).</summary>
        public int Rain => Count("chan_rain", 50);
        /// <summary>The bed's thickness, mm, by the load class.</summary>
        public double Bed => ChannelVals.BedOf(Load);
        /// <summary>What this variant is in a run ("straight", "outlet", "endcap").</summary>
        public string Piece => Spec.Piece;
        public override string Summary => Load + " · " + MadeUnits.Short(W, D) + " · " + SiteVals.Word(ChannelVals.Kinds, ChannelVals.KindWords, Kind);

        /// <summary>The rows the family is read by.</summary>
        public override string[] FamilyFields => new[] { "chan_load", "chan_kind", "chan_grate", "chan_fall", "chan_leaves", "chan_strip", "chan_rain", "kerb_w", "kerb_h" };

        public override KerbNum Num(string field)
        {
            // Spec is built anew on each read, so it is taken once here and the three body cases
            // share it.
            var s = Spec;
            switch (field)
            {
                case "kerb_w": return s.W;                //  ALWAYS the body's width
                case "kerb_h": return s.H;               //  ALWAYS the depth to the invert
                case "kerb_len": return s.L;                  //  ALWAYS one unit's length along the run
                // NaN and 8000 are passed into Pick; the 8000 mm strip matches the value the card
                // starts with.
                case "chan_strip": return Pick(field, double.NaN, 8000d, false);   //  the drained strip
                case "chan_sump": return Pick(field, double.NaN, 300d, false);     //  the outlet unit's collecting sump
                // Any field not listed comes back as zero marked "start", never null.
                default: return new KerbNum(0, "start");
            }
        }

        /// <summary>The INITIAL value of the channel's rows, by kind (loads):</summary>
        public override string StartChoice(string field)
        {
            // The default top decides where the pipe joins, so the stored kind is read first. An
            // empty kind counts as slot, which matches the kind's own start value.
            var kind = Stored("chan_kind");
            if (kind.Length == 0) kind = "slot";
            return field switch
            {
                "chan_load" => "B125",
                "chan_kind" => "slot",
                "chan_grate" => ChannelVals.Grates[0],
                "chan_fall" => ChannelVals.Falls[0],
                "chan_leaves" => kind == "slot" || kind == "flush" ? "inside" : "outlets", //  "inside" on the slot and flush families, "outlets" on the rest
                "kerb_piece" => "straight", //  every variant but the outlet is a straight bit
                "chan_rain" => 50.ToString(Inv),
                _ => "",
            };
        }

        private static string[] Lt(params string[] k) => k;

        public override List<CardGroup> Groups()
        {
            var u = MadeUnits.Word();
            var groups = new List<CardGroup>();
            groups.Add(new CardGroup("Load Class", ChannelVals.Short(Load)).Add(new CardRow
                { Field = "chan_load", Label = "Load Class", Kind = SiteRowKind.Choice, Values = ChannelVals.Loads, Words = ChannelVals.Loads, Tiles = true,
                    Lights = Lt("load", "bed"),
                    Tip = "What runs over it (EN 1433): the bed and haunch under it follow.",
                    Guide = Load + ": " + ChannelVals.Short(Load) + ". The bed and haunch follow (" + MadeUnits.Box(Bed) + ")." }));
            var channel = new CardGroup("The Channel", MadeUnits.Box(W) + " × " + MadeUnits.Box(D) + " " + u).Add(new CardRow
                { Field = "kerb_w", Field2 = "kerb_h", Label = "Width × Depth", Kind = SiteRowKind.Pair, Unit = u,
                    Lights = Lt("wd"),
                    Tip = "Its body's width and its depth to the invert. The family is read by it.",
                    Guide = "Its body's width, and its depth to the invert." })
                .Add(new CardRow { Field = "chan_kind", Label = "Kind", Kind = SiteRowKind.Choice, Values = ChannelVals.Kinds, Words = ChannelVals.KindWords, Tiles = true,
                    Lights = Lt("kind"),
                    Tip = "Its top: a slot, a flush cover, a grating, a kerb drain or a dish (the section redraws it).",
                    Guide = "Its top: the section redraws it." });
            // The material row shows only for the kinds HasGrate accepts. Any of those that is not
            // grated or flush is labelled "slot".
            if (ChannelVals.HasGrate(Kind))
                channel.Add(new CardRow { Field = "chan_grate", Label = "Top Made Of", Kind = SiteRowKind.Choice, Drop = true, Values = ChannelVals.Grates, Words = ChannelVals.GrateWords,
                    Lights = Lt("kind"), Tip = "What the top is made of.", Guide = "The " + (Kind == "grated" ? "grating" : Kind == "flush" ? "cover" : "slot") + "'s material." });
            channel.Add(new CardRow { Field = "chan_fall", Label = "Fall", Kind = SiteRowKind.Choice, Values = ChannelVals.Falls, Words = ChannelVals.FallWords,
                    Lights = Lt("fall"),
                    Tip = "Its invert: one depth all along, units with a fall built in, or a few depths in steps.",
                    Guide = "Its invert: one depth all along, units with a fall built in, or depths in steps." });
            groups.Add(channel);
            // The WATER: where the pipe joins and the strip of paving it drains.
            groups.Add(new CardGroup("The Water", Inside ? "pipe through a knock-out" : "at its outlet units").Add(new CardRow
                { Field = "chan_leaves", Label = "Pipe Joins At", Kind = SiteRowKind.Choice, Values = ChannelVals.LeavesValues, Words = ChannelVals.LeavesWords,
                    Lights = Lt("leaves"),
                    Tip = "An Outlet Unit: a unit of its own where the pipe leaves. Any Unit (Knock-Out): every unit the same, the pipe joined through a unit's knock-out (counted as connections).",
                    Guide = Inside ? "Every unit the same; after placing, right-click the run ▸ Outlet where the pipe joins." : "Its Outlet unit, clicked onto the run after placing; an End Cap on each open end." })
                .Add(new CardRow { Field = "chan_strip", Label = "Paving Draining In", Unit = u + " wide",
                    Lights = Lt("strip"),
                    Tip = "How wide a strip of paving falls to it: its drained area is this × the run's length.",
                    Guide = "How wide a strip of paving falls to it: " + MadeUnits.Box(StripW) + " × the run’s length is its area." })
                .Add(new CardRow { Field = "chan_rain", Label = "Storm", Kind = SiteRowKind.Count, Unit = "mm an hour",
                    Lights = Lt("rain"),
                    Tip = "The storm it is worked out for (50 mm an hour to start with).",
                    Guide = "Worked out for " + Rain + " mm an hour. Shown, never judged: the engineer sizes the pipe." }));
            // The PIECE and the length of the body: what this one unit is in a run — the outlet where the pipe
            // leaves, the end cap on an open end — and how long it is along it.
            var piece = new CardGroup("This Piece", KerbVals.PieceWord(Piece)).Add(new CardRow
                { Field = "kerb_piece", Label = "Piece", Kind = SiteRowKind.Choice, Values = KerbVals.ChannelPieces,
                    Words = KerbVals.ChannelPieces.Select(KerbVals.PieceWord).ToArray(),
                    Lights = Lt("piece", "leaves"),
                    Tip = "What this variant is in a run: the Straight units, the Outlet where the pipe leaves, the End Cap on an open end.",
                    Guide = "What this unit is in a run." })
                .Add(new CardRow { Field = "kerb_len", Label = "Length", Unit = u,
                    Lights = Lt("len"), Tip = "One unit's length along the run.", Guide = "One unit: " + MadeUnits.Box(Spec.L!.Value) + " along the run." });
            // The sump row is added only while this variant is the outlet piece.
            if (Piece == "outlet")
                piece.Add(new CardRow { Field = "chan_sump", Label = "Sump", Unit = u + " deep",
                    Lights = Lt("leaves"),
                    Tip = "The outlet unit's silt sump under its invert.", Guide = "The outlet unit's silt sump under its invert." });
            groups.Add(piece);
            return groups;
        }

        /// <summary>What it draws off: the drained strip of paving × the run's length, this storm, over the outlets (l/s each).</summary>
        public void Drains(double runMm, int outlets, out double areaM2, out double ls, out double perOutlet)
        {
            // Metres of strip times metres of run, in m²; a negative run counts as none. With an
            // 8000 mm strip and a 30000 mm run, 8 × 30 = 240 m².
            areaM2 = StripW / 1000 * Math.Max(0, runMm) / 1000;
            ls = ChannelVals.LitresASecond(areaM2, Rain);
            // With no outlets, or fewer than none, the whole flow is given as one outlet's share
            // and nothing is divided by zero.
            perOutlet = outlets > 0 ? ls / outlets : ls;
        }
        /// <summary>The drainage area's worked words for the check's card.</summary>
        public string DrainsWords(double runMm, int outlets)
        {
            Drains(runMm, outlets, out var a, out var ls, out var per);
            // The run is converted with BillUnits and the strip with MadeUnits, so the two lengths
            // can be in different units. The per-outlet share is printed only when there is more
            // than one outlet.
            return "a strip " + MadeUnits.Words(StripW) + " wide × " + BillUnits.LenFromMm(runMm).ToString("0.00", Inv) + " "
                + BillUnits.LenWord() + " = " + BillUnits.AreaFromM2(a).ToString("0.00", Inv) + " "
                + BillUnits.AreaWord() + " at " + Rain + " mm an hour = " + ls.ToString("0.00", Inv) + " l/s"
                + (outlets > 1 ? " · " + per.ToString("0.00", Inv) + " l/s an outlet" : "");
        }

        public override List<KeyValuePair<string, string>> WorkedOut()
        {
            var imp = BillUnits.Imperial();
            // Both runs take one outlet, so only area and total flow are read here; the per-outlet
            // share is thrown away.
            Drains(1000, 1, out var aM, out var ls1, out _); //  one metre of run
            Drains(30000, 1, out var a30, out var ls30, out _);
            // The per-metre volume is scaled by 0.3048 in imperial, so the figure below is for a
            // foot of run.
            double perM = BedAMetre() * (imp ? 0.3048 : 1);   //  the concrete under and beside a metre (or a foot) of it
            var len = Spec.L!.Value;
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("A Metre of It", BillUnits.AreaFromM2(aM).ToString("0.000", Inv) + " " + BillUnits.AreaWord() + " · " + ls1.ToString("0.000", Inv) + " l/s"),
                new KeyValuePair<string, string>("A 30 m Run", BillUnits.AreaFromM2(a30).ToString("0", Inv) + " " + BillUnits.AreaWord() + " · " + ls30.ToString("0.00", Inv) + " l/s"),
                new KeyValuePair<string, string>("Bed and Haunch", BillUnits.VolFromM3(perM).ToString("0.000", Inv) + " " + BillUnits.VolWord() + (imp ? " a foot" : " a metre")),
                new KeyValuePair<string, string>(imp ? "Units a Foot" : "Units a Metre", len > 0 ? ((imp ? 304.8 : 1000) / len).ToString("0.00", Inv) : "—"),
            };
        }

        /// <summary>Concrete laid under and beside a metre of the run, m³ — its width plus a bed each side, its depth plus a bed.</summary>
        public double BedAMetre() => (W + 2 * Bed) / 1000 * (D + Bed) / 1000;

        /// <summary>The bill's pieces, whole numbers across the run.</summary>
        public List<SiteBillLine> Bill(int outlets, int caps, double outletLenMm, double sumpMm)
        {
            var lines = new List<SiteBillLine>();
            if (outlets > 0)
            {
                // Outlet units when the pipe leaves at its own units; otherwise the pipe joins through a unit's knock-out — counted as connections.
                lines.Add(!Inside
                    ? new SiteBillLine { Key = "outlets", Words = "outlet units", Dims = (outletLenMm > 0 ? MadeUnits.Short(outletLenMm) : "") + (sumpMm > 0 ? ", sump " + MadeUnits.Short(sumpMm) : ""), Unit = "no", Qty = outlets, Part = true }
                    : new SiteBillLine { Key = "connections", Words = "connections", Dims = "through a knock-out", Unit = "no", Qty = outlets });
            }
            // End caps are counted apart from outlets, and a zero count adds no line.
            if (caps > 0)
            {
                lines.Add(new SiteBillLine { Key = "endcaps", Words = "end caps", Unit = "no", Qty = caps, Part = true });
            }
            return lines;
        }

        /// <summary>The channel's rows' words — its groups' own Fields, INCLUDING the piece's keys.</summary>
        public override string Label(string field) => field switch
        {
            "chan_load" => "Load Class",
            "kerb_w" => "Width",
            "kerb_h" => "Depth",
            "chan_kind" => "Kind",
            "chan_grate" => "Top Made Of",
            "chan_fall" => "Fall",
            "chan_leaves" => "Pipe Joins At",
            "chan_strip" => "Paving Draining In",
            "chan_rain" => "Storm",
            "kerb_piece" => "Piece",
            "kerb_len" => "Length",
            "chan_sump" => "Sump",
            _ => field ?? "",
        };
    }
}
