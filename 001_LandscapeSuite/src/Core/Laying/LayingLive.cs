using System;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>Lays's live reading, the same words as a string: what's on the bench and what will happen. Text, nothing
    /// more: no WPF, no AutoCAD, so it is tested here, and LayingTab only shows it next to the buttons. What a drawn shape amounts
    /// to comes in as a number: the shapes stay behind Shapes in a Field. The figures are as of the last pick, Lay counts again.</summary>
    public static class LayingLive
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public const double LiveWidth = 236d;
        public const string TakeIt = "Take It";
        public const string NoBandYet = "No band yet";
        public const string PickItFirst = "pick it: click the band's picture";
        public const string ThenRound = "Round: The Outline, The Holes, Seams";
        public const string OfferedOff = "Round: None until you pick The Outline";
        public const string WhatOpened = "Project Items: pick another paving and its variant, Lay With This — Lay lays it, one Ctrl+Z";

        public static string N0(double v) { return Math.Round(v).ToString("N0", Inv); }
        public static string N2(double v) { return v.ToString("0.00", Inv); }
        /// <summary>One number in the unit the register picked: every read says it once, from one place, so a read that forgets
        /// to say the switch is wrong.</summary>
        public static string A2(double m2) { return (BillUnits.Unread() ? "—" : N2(BillUnits.AreaFromM2(m2))) + " " + BillUnits.AreaWord(); }
        public static string L2(double m) { return (BillUnits.Unread() ? "—" : N2(BillUnits.LenFromMm(m * 1000.0))) + " " + BillUnits.LenWord(); }
        public static string Pct(double share) { return Math.Round(share * 100).ToString("0", Inv); }
        static string Many(int n, string one, string many) { return n.ToString(Inv) + " " + (n == 1 ? one : many); }
        /// <summary>The register's word for a laying pattern, one spelling wherever the reading needs it.</summary>
        public static string BondWords(LayBond b) { return LayPattern.BondName(b).Replace(" Bond", " bond"); }

        public static LiveLine[] Lines(LayingRun run, LayingFacts f)
        {
            return UnitSaid(LinesNow(run, f), f);
        }

        /// <summary>The reading's first line is a real count of pieces, so it says its unit or says nothing.</summary>
        public static LiveLine[] UnitSaid(LiveLine[] l, LayingFacts f)
        {
            // Nothing changes without unit words; otherwise the first line becomes the unit, and
            // whatever it said before moves into its tooltip below the unit's full name.
            if (l == null || l.Length == 0 || f == null || string.IsNullOrWhiteSpace(f.UnitWords)) return l;
            var body = l[0] == null || string.IsNullOrEmpty(l[0].Text) ? null : l[0].Text;
            l[0] = new LiveLine(f.UnitWords.Trim(), LiveTone.Delta) { Tip = (string.IsNullOrWhiteSpace(f.UnitWhole) ? f.UnitWords.Trim() : f.UnitWhole.Trim()) + (body != null ? "\n" + body : "") };
            return l;
        }

        static LiveLine[] LinesNow(LayingRun run, LayingFacts f)
        {
            // With no run or no facts the reading is three empty lines, never null, so the panel
            // always has three rows to show.
            if (run == null || f == null) return Three("", "", "");
            if (run.BorderOnly) return LayingBorder.Lines(run, f);
            if (run.Areas.Count == 0) return LayingNewArea.NoAreaLines(run.NewWay);
            // An outline moved since Lay overrides the Field and Band readings only; Piece and
            // Shape keep their own lines.
            if (run.OutOfDate && (run.Part == LayPart.Field || run.Part == LayPart.Band)) return OutOfDate();
            switch (run.Part)
            {
                case LayPart.Band: return Band(run, f);
                case LayPart.Piece: return Piece(f);
                case LayPart.Shape: return f.ShapesNotBuilt ? ShapeNotBuilt() : f.DrawingShape ? ShapeDrawing(f) : f.ShapeEngine ? ShapeCut(run, f) : Shape(f);
                default:
                    // Order matters: hatch-only runs are read before any refusal, and a refusal
                    // before the multi-area or follow readings, so each state shows one reading
                    // only.
                    if (!run.TrueSize) return NewSaid(AsHatch(f), f);
                    if (f.Refusal != null) return Refused(f);
                    if (run.Areas.Count > 1) return NewSaid(Floor(f), f);
                    if (LayFieldValues.IsFollow(run.Field.Direction)) return Followed(f, run.Field.Direction);
                    return run.Field.Start == LayStart.Point ? LayingMix.Said(AtPoint(f), run, f) : NewSaid(LayingMix.Said(run.Field.BestTaken ? BestTaken(f) : Field(f), run, f), f);
            }
        }

        /// <summary>The second line's first new area names the new one and its m²: never when the line carries
        /// Best Cuts's Take It, the one words a button sits under.</summary>
        public static LiveLine[] NewSaid(LiveLine[] l, LayingFacts f)
        {
            // The second line is replaced only when it has no button, so Best Cuts's Take It is
            // never overwritten by the new-area line.
            if (l == null || l.Length < 2 || f == null || !f.NewHere || l[1].Button != null) return l;
            l[1] = new LiveLine(LayingNewArea.NewLine(f.NewM2), LiveTone.Plain);
            return l;
        }

        public static LiveLine[] AsHatch(LayingFacts f)
        {
            return Three(LayHatchGhost.Words(f.HatchPattern, A2(f.AreaM2)), "no pieces: the hatch is the area", "At True Size lays the tiles");
        }

        public static LiveLine[] Refused(LayingFacts f)
        {
            return new[]
            {
                new LiveLine(f.Refusal, LiveTone.Delta),
                new LiveLine(f.RefusalFix ?? "", LiveTone.Plain),
                new LiveLine("Lay leaves this area as it is", LiveTone.Hint)
            };
        }

        /// <summary>Follow the Edges's own reading: the pieces, the working line or the course's words, and what a click does.</summary>
        public static LiveLine[] Followed(LayingFacts f)
        {
            var pieces = PiecesLine(f);
            var course = string.IsNullOrEmpty(f.FollowWorking) ? f.FollowWords ?? "Follow the Edges" : f.FollowWorking;
            return Three(pieces, course, "click an edge: follow it or not");
        }

        /// <summary>The line the courses follow, said in words: the follower's own
        /// words, never the diagonal line it used to be labelled with.</summary>
        public static string FollowName(LayDirection d)
        {
            switch (d)
            {
                case LayDirection.Circular: return "Circular";
                case LayDirection.Arcs: return "Segmental Arcs";
                case LayDirection.Scallops: return "Scallops";
                case LayDirection.FollowACurve: return "Follow a Curve";
                default: return "Follow the Edges";
            }
        }

        /// <summary>The working-it-out line, naming the course it's working for. A ring count of 0 has no rings to count
        /// yet, so the line says "the courses…".</summary>
        public static string FollowWorking(LayDirection d, int rings)
        {
            return FollowName(d) + ": working out " + (d == LayDirection.Circular && rings > 0 ? rings.ToString(System.Globalization.CultureInfo.InvariantCulture) + (rings == 1 ? " ring" : " rings") : "the courses") + "…";
        }

        /// <summary>The count stops after a fixed interval; the register says what it meant,
        /// in the course's own words, never just an em dash for twenty seconds and then nothing.</summary>
        public static string FollowGaveUp(LayDirection d, int seconds)
        {
            return FollowName(d) + ": past " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " s — ≈ shown, Lay lays it";
        }

        /// <summary>The line each course's own reading wears, the same shape at every size of the bench. While a course is being
        /// worked out (FollowWorking set) this line names which course is being worked out.</summary>
        public static LiveLine[] Followed(LayingFacts f, LayDirection d)
        {
            if (!string.IsNullOrEmpty(f.FollowWorking) && d != LayDirection.FollowTheEdges)
            {
                var pieces = PiecesLine(f);
                var noted = f.FollowWorking;
                var aim = d == LayDirection.FollowACurve ? "click the edge the courses follow"
                    : d == LayDirection.Circular ? "click: the rings' centre"
                    : "click: where the rows start";
                return Three(pieces, noted, aim);
            }
            switch (d)
            {
                case LayDirection.Circular: return Three(PiecesLine(f), "Circular: rings round its centre", "click: the rings' centre");
                case LayDirection.Arcs: return Three(PiecesLine(f), "Segmental Arcs: rows of arcs", "click: where the rows start");
                case LayDirection.Scallops: return Three(PiecesLine(f), "Scallops: fans in rows", "click: where the rows start");
                case LayDirection.FollowACurve: return Three(PiecesLine(f), "Follow a Curve: one edge", "click the edge the courses follow");
                default: return Followed(f);
            }
        }

        /// <summary>A line the register can wear, not a whole RefusalReason: the refusal is said before it, so only its first
        /// sentence is kept. A set worn through a counted-off think of the modulus comes back in set words, not millimetres its
        /// own think never made.</summary>
        public static string ShortRefusal(LaySpec laid, string refusal)
        {
            // A set that doesn't fit is said in the set's own words before any millimetre sizes
            // are tried.
            if (laid != null && laid.IsSet && !LayPattern.Module(laid).Fits) return SetFitOf(laid).Short;
            if (laid != null && laid.L > 0 && laid.W > 0 && !LayPattern.Module(laid).Fits)
                return LayPattern.BondName(laid.Bond) + ": " + Mm(laid.L) + " × " + Mm(laid.W) + " does not close"
                    + (laid.Joint == LayJoint.TwoLines && laid.Gap > 0 ? " with a " + MadeUnits.Said(laid.Gap) + " joint" : "");
            var one = (refusal ?? "").Trim();
            // Only the first sentence is kept, ending at the first ". ", then it is clipped to 52
            // characters: 51 characters plus "…".
            var stop = one.IndexOf(". ", StringComparison.Ordinal);
            if (stop > 0) one = one.Substring(0, stop);
            return one.Length <= 52 ? one : one.Substring(0, 51).TrimEnd() + "…";
        }

        public static string RefusalFix(LaySpec laid)
        {
            if (laid == null) return LayingLive.NoTrueSize;
            if (laid.IsSet)
            {
                var fit = SetFitOf(laid);
                return fit.Fits ? "" : fit.Fix;
            }
            // Suggests One Line only when that same bond and size fits with no joint gap, so the
            // advice given is one that would lay.
            if (laid.Joint == LayJoint.TwoLines && laid.Gap > 0 && LayPattern.Module(new LaySpec(laid.Bond, laid.L, laid.W, LayJoint.OneLine, 0)).Fits)
                return "Piece ▸ One Line lays it";
            return "its laying pattern: the Variant Card";
        }

        static string Mm(double v) { return Math.Round(v, 1).ToString("0.#", Inv); }

        /// <summary>A set keeps its own repeat, the directions mean another: named back in the items' words.</summary>
        public static bool SetCannotFollow(LaySpec laid, LayDirection dir) { return laid != null && laid.IsSet && LayFieldValues.IsFollow(dir); }
        public const string SetFollowFix = "Follow the Edges lays one size: 0°, 90°, 45° or Along an Edge";
        public static string SetFollowRefusal(LaySpec laid) { return LayPattern.BondName(laid.Bond) + " keeps its own repeat"; }

        /// <summary>The fit settled in kind and metres, the one test every words are drawn from.</summary>
        public static SetFit SetFitOf(LaySpec laid)
        {
            var kind = SizeSets.KindOf(laid.Bond);
            // Without explicit sizes, the set's sizes are derived from the lead length and width.
            return SizeSets.Fit(kind, laid.Sizes ?? SizeSets.SizesFromLead(kind, laid.L, laid.W), laid.EffGap);
        }

        /// <summary>Follow the Edges found how many go: the count line in full. The three parts still add up to the
        /// pieces, the same parts the count gave are what stand.</summary>
        public static string FollowedPieces(long pieces, int cut, int thin)
        {
            // Example: 1240 pieces, 96 cut, 0 thin reads "1,240 pieces · 96 cut · none under a
            // third".
            return N0(pieces) + " pieces · " + N0(cut) + " cut · " + (thin > 0 ? N0(thin) + " under a third" : "none under a third");
        }

        /// <summary>How the pieces run when it follows the edges: reads EVERY area the way it lays them — nothing
        /// shown in advance is the sign it doesn't fit anywhere — and shown once the count settles on the whole run. Settled
        /// pieces and slivers go now, ≈ while a count still runs. FollowCounted stays false while an area refused, the field
        /// line saying so instead. A straight area keeps its own same-shape-same-count line.</summary>
        public static string PiecesLine(LayingFacts f)
        {
            // A settled follow count wins, then a running count, then an area estimate; only a
            // plain count shows slivers.
            if (f.FollowCounted) return FollowedPieces(f.Pieces, f.FollowCut, f.FollowThin);
            if (f.Counting) return "≈ " + N0(f.Pieces) + " pieces · counting…";
            if (f.Estimated) return "≈ " + N0(f.Pieces) + " pieces · counted from the area";
            return N0(f.Pieces) + " pieces · " + Many(f.Slivers, "sliver", "slivers");
        }

        public static LiveLine[] Field(LayingFacts f)
        {
            string best;
            string take = null;
            var tone = LiveTone.Hint;
            if (f.Counting)
                best = "Best Cuts: after the count";
            else if (f.BestNotTried)
                best = "Best Cuts: not tried, it took too long";
            else if (f.Estimated && !f.BestKnown)
                best = TooManyToTry(f.Pieces);
            else if (!f.BestKnown)
                best = "comparing with Best Cuts…";
            else if (f.BestSlivers == f.Slivers && Pct(f.BestSmallest) == Pct(f.Smallest))
                best = "Best Cuts gives the same start";
            else
            {
                // Only this branch carries the Take It button and the Live tone; every other Best
                // Cuts state is a plain hint.
                best = "Best Cuts: " + Many(f.BestSlivers, "sliver", "slivers") + " · " + Pct(f.BestSmallest) + " %";
                take = TakeIt;
                tone = LiveTone.Live;
            }
            return new[]
            {
                new LiveLine(PiecesLine(f), LiveTone.Live),
                new LiveLine(best, tone, take),
                new LiveLine("click an edge: lay from it", LiveTone.Hint)
            };
        }

        /// <summary>Said where Best Cuts has to tell the user to take it off: why it isn't being tried.</summary>
        public static string TooManyToTry(long pieces) { return "Best Cuts: too many pieces to try (" + N0(pieces) + ")"; }

        /// <summary>A point has been picked: the run starts there, and the word for what the click does.</summary>
        public static LiveLine[] AtPoint(LayingFacts f)
        {
            var l = Field(f);
            // Reuses the field reading and replaces only the third line, so the count and the Best
            // Cuts line stay the same as without a point.
            l[2] = new LiveLine("starts from your click · click to move it", LiveTone.Hint);
            return l;
        }

        /// <summary>Best Cuts is on: the reading is against these, Lay lays from the corner that stands last.</summary>
        public static LiveLine[] BestTaken(LayingFacts f)
        {
            return Three(PiecesLine(f), "Best Cuts · the smallest " + Pct(f.Smallest) + " %", "taken · Ctrl+Z after Lay undoes");
        }

        /// <summary>The Band: its own piece count, full against cut — a thin full piece is read as cut too — and the area to
        /// an inch. A held band says what it sits as; work reads as the part's own line: Band is no F3, and a circle is no band.</summary>
        public static LiveLine[] Band(LayingFacts f)
        {
            return Three(
                "Band " + L2(f.BandLengthM) + " · " + N0(f.BandPieces) + " pieces",
                N0(f.BandFull) + " full · " + N0(f.BandCut) + " cut · " + A2(f.BandM2),
                f.HoverUnheld ? "the band does not hold this edge"
                    : (!string.IsNullOrEmpty(f.BandSits) ? f.BandSits : "an edge: band on or off"));
        }

        /// <summary>Band names the band's own item first, never the field's: a picture where no item is taken says that
        /// instead of reading the field, the region's commonest mistake.</summary>
        public static LiveLine[] Band(LayingRun run, LayingFacts f)
        {
            var band = run?.Band;
            // An empty band item comes first: with no item the band is not read from the field's
            // figures.
            if (band != null && string.IsNullOrEmpty(band.Item)) return new[] { new LiveLine("No band yet", LiveTone.Plain), new LiveLine("pick it: click the band's picture", LiveTone.Plain), new LiveLine("Round: The Outline, The Holes, Seams", LiveTone.Hint) };
            // A band offered from an earlier area is shown only while no band is held here.
            if (band != null && !band.HasBand && !string.IsNullOrEmpty(f.BandOfferedFrom)) return new[] { new LiveLine(Offered(f.Item), LiveTone.Live), new LiveLine("Round: None until you pick The Outline", LiveTone.Plain), new LiveLine("click an edge: band on or off", LiveTone.Hint) };
            if (band != null && !band.HasBand) return new[] { new LiveLine("No band yet · " + (f.BandItem ?? "the band picked"), LiveTone.Plain), new LiveLine("Round: The Outline, The Holes, Seams", LiveTone.Plain), new LiveLine("or click an edge: a band there", LiveTone.Hint) };
            return Band(f);
        }

        /// <summary>What the offer has on offer was a band on the last area laid, through Laying's own path.</summary>
        public static string Offered(string item) { return "offered: the band " + ShortName(item) + " was laid with"; }

        /// <summary>What a Record's sameas names is words, not a pointer: "" for a band beside the first area laid, the area's
        /// own words beside a later one — named back to the register here, where the register's words live.</summary>
        public static string OfferedFrom(string area) { return "as on " + (string.IsNullOrWhiteSpace(area) ? "the last area laid" : area.Trim()); }

        public static string OnPaving(bool stays) { return "on this paving now · " + (stays ? "click: another band" : "goes when you Lay"); }

        /// <summary>
        /// The item's first word, or the whole trimmed item when it has no space; a blank item
        /// becomes "this paving".
        /// </summary>
        public static string ShortName(string item) { var s = (item ?? "").Trim(); var cut = s.IndexOf(' '); return s.Length == 0 ? "this paving" : cut > 0 ? s.Substring(0, cut) : s; }

        /// <summary>Every item-change line names the area's item and says what Lay does, or that the area stays: the word
        /// "keep" is gone from the register.</summary>
        public static string ItemKept(string name) { return "the area stays " + (string.IsNullOrEmpty(name) ? "its item" : name); }

        public static string ItemRefused(string name, string why)
        {
            return (string.IsNullOrEmpty(name) ? "That item" : name) + (string.IsNullOrEmpty(why) ? " has no tile to lay" : ": " + why) + " — the area stays as it was";
        }

        public static string ItemTaken(string name, LaySpec spec, int areas)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Sizes are rounded to one decimal, dropping a trailing .0: 200 × 100 reads "200 ×
            // 100", and 199.96 reads "200".
            string size = spec == null ? "" : " " + Math.Round(spec.L, 1).ToString("0.#", inv) + " × " + Math.Round(spec.W, 1).ToString("0.#", inv);
            return "laid as " + (string.IsNullOrEmpty(name) ? "the picked item" : name) + size + " at Lay: " + areas.ToString(inv) + (areas == 1 ? " area takes it" : " areas take it") + ", one Ctrl+Z";
        }

        /// <summary>What sits the band says: the drop-down's own words (BandSits.Centred), the claim the post fits to.
        /// 'border on the outside' is gone: the line names the band and its width beside it, from the picture.</summary>
        public static string SitsLine(BandSits s)
        {
            switch (s)
            {
                case BandSits.Centred: return "sits centred · half each side";
                case BandSits.Outside: return "sits outside · the field keeps its m²";
                default: return null;
            }
        }

        /// <summary>The one tile behind Piece ▸ Edit the Tile: the size from the frame, the bond behind it, the drawn look next to
        /// the paving.</summary>
        public static LiveLine[] Piece(LayingFacts f)
        {
            return Three(f.LookLines > 0 ? Many(f.LookLines, "line", "lines") + " in the tile" : "a plain piece: no tile drawn",
                "on every " + f.Item + " " + f.Size, "Edit the Tile: draw it beside");
        }

        /// <summary>A shape named and on the field: its own measures and what it comes to, at modest sizes.</summary>
        public static LiveLine[] Shape(LayingFacts f)
        {
            return Three(N0(f.ShapePieces) + " " + f.ShapeUnit + " · " + N0(f.ShapeWhole) + " whole",
                N0(f.ShapeTapered) + " tapered · centre stone " + N0(f.CentreStones),
                "a shape: click it · ＋ Shape");
        }

        /// <summary>Shapes in a Field's register: the picked shape's own words, the cut at Lay said as a cost and a result, and
        /// the refusal named with what to change, never a message box.</summary>
        public static LiveLine[] ShapeCut(LayingRun run, LayingFacts f)
        {
            var m = LayingMotifs.Live(run, f);
            if (m != null) return m;
            var s = LayingShapes.Picked(run);
            if (s == null) return new[] { new LiveLine(f.ShapesInRun > 0 ? Many(f.ShapesInRun, "shape", "shapes") + " here: click one" : "No shape yet", LiveTone.Plain),
                new LiveLine("＋ Shape: a circle, a rectangle, a polyline", LiveTone.Plain), new LiveLine("or Pick: a closed line inside", LiveTone.Hint) };
            // A null ring list is said as "1 ring", the same as a list with one ring.
            var fill = s.Fill == ShapeFill.LeftEmpty ? "left empty" : s.Fill == ShapeFill.AnotherTile ? (string.IsNullOrEmpty(s.WithName) ? "pick its item" : s.WithName) : s.Fill == ShapeFill.Rings ? (s.RingList == null || s.RingList.Count == 1 ? "1 ring" : s.RingList.Count + " rings") : "planting: S7";
            var ware = new LiveLine(Clip((s.Name ?? "Shape") + " · " + A2(f.ShapeM2) + " · " + fill), LiveTone.Live);
            if (f.ShapeRemoving || s.Removing)
                return new[] { ware, new LiveLine("goes at Lay: " + (s.HeldBy == 2 ? "removes its band too" : "its hole closes"), LiveTone.Delta), new LiveLine("Remove again: it stays", LiveTone.Hint) };
            if (s.Placed && s.Changed && !string.IsNullOrEmpty(f.ShapeRefused))
                return new[] { new LiveLine((s.Name ?? "Shape") + ": the change is refused", LiveTone.Delta), new LiveLine(Clip(LayingShapes.KeptWords(f.ShapeRefused)), LiveTone.Delta), new LiveLine("change it back, or Remove it", LiveTone.Hint) };
            if (!string.IsNullOrEmpty(f.ShapeRefused))
                return new[] { new LiveLine((s.Name ?? "Shape") + ": not cut", LiveTone.Delta), new LiveLine(Clip(f.ShapeRefused), LiveTone.Delta), new LiveLine("draw it inside the field", LiveTone.Hint) };
            // An unchanged placed shape is already cut; before the field is laid there are no
            // tiles to count as lifted.
            var cut = s.Placed && !s.Changed ? "in the drawing: its hole is cut" : !f.FieldLaid ? "a hole: pieces once laid" : Many(f.ShapeLifted, "tile", "tiles") + " lifted · " + Many(f.ShapeGiven, "thin bit", "thin bits") + " given";
            if (!string.IsNullOrEmpty(s.MovedSinceLaid) && !s.Changed)
                return new[] { ware, new LiveLine(Clip(s.MovedSinceLaid), LiveTone.Delta), new LiveLine("change it, or Health's Re-Lay: Lay cuts it where it stands", LiveTone.Hint) };
            // A ring line replaces the cut line only when no thin bits are named, since named bits
            // take priority.
            if (s.Fill == ShapeFill.Rings && !string.IsNullOrEmpty(f.ShapeRingsLine) && f.ShapeNamed == 0) cut = Clip(f.ShapeRingsLine);
            var left = f.ShapeNamed > 0 ? Many(f.ShapeNamed, "thin bit", "thin bits") + " named: left in the field" : s.Changed ? "changed: Lay cuts it again · one Ctrl+Z" : s.Placed ? "in the drawing · Remove: the slide-out" : "Lay cuts it · one Ctrl+Z";
            return new[] { ware, new LiveLine(cut, LiveTone.Plain), new LiveLine(left, f.ShapeNamed > 0 ? LiveTone.Delta : LiveTone.Hint) };
        }

        /// <summary>The held drawing is none's, or none can lay it now: no claim it's built or cuts anything, at any size.</summary>
        public static LiveLine[] ShapeNotBuilt()
        {
            return new[]
            {
                new LiveLine("Shapes in a Field: not built yet", LiveTone.Plain),
                new LiveLine("nothing here is laid or cut", LiveTone.Plain),
                new LiveLine("Lay lays the field and its band", LiveTone.Hint)
            };
        }

        /// <summary>A picture of a shape in the run being drawn from its centre or first corner.</summary>
        public static LiveLine[] ShapeDrawing(LayingFacts f)
        {
            // A null DrawingWhat falls back to "circle" and asks for the centre, like "circle"
            // itself.
            return Three("Shape: the " + (f.DrawingWhat ?? "circle") + "'s " + (f.DrawingWhat == "circle" || f.DrawingWhat == null ? "centre" : "first corner"),
                "Esc: no shape, the run goes on", "a circle, a rectangle, a polyline");
        }

        /// <summary>The outline moved since Lay: field and band lay again, and Lay is one Ctrl+Z for both.</summary>
        public static LiveLine[] OutOfDate()
        {
            return new[] { new LiveLine("Out of Date: the outline moved", LiveTone.Delta), new LiveLine("field and band lay again", LiveTone.Delta), new LiveLine("Lay = one Ctrl+Z for both", LiveTone.Hint) };
        }

        public static LiveLine[] Floor(LayingFacts f)
        {
            return Three(Many(f.AreaCount, "area", "areas") + " · " + Many(f.FloorCount, "floor", "floors"),
                "this floor: " + Many(f.ThisFloorAreas, "area", "areas") + (f.ThisFloorAreas > 1 ? ", one grid" : ""),
                "click another area to set it");
        }

        /// <summary>The piece drawing's three lines: what it printed, worn by how many areas, what its own Save does.</summary>
        public static LiveLine[] DrawingThePiece(LayingFacts f)
        {
            return Three(Many(f.LinesRead, "line", "lines") + " read",
                "worn by " + Many(f.WornBy, "area", "areas") + " in this drawing",
                "Save re-lays it · then back to Lay");
        }

        /// <summary>
        /// Keeps a shape line within 42 characters, 41 plus "…", so it fits beside the buttons.
        /// </summary>
        static string Clip(string s) { s = s ?? ""; const int MaxW = 42; return s.Length <= MaxW ? s : s.Substring(0, MaxW - 1).TrimEnd() + "…"; }
        static LiveLine[] Three(string a, string b, string c) { return new[] { new LiveLine(a, LiveTone.Live), new LiveLine(b, LiveTone.Plain), new LiveLine(c, LiveTone.Hint) }; }

        /// <summary>The two lines the card opens with (and the number of areas), from the record, the ground left
        /// how the area opened: nothing about the drawing behind, those are defaults. Only the bottom line becomes a read
        /// when no true size is asked for.</summary>
        public static string[] What(LayingRun run, LayingFacts f)
        {
            var item = f.Item;
            var variant = f.Size + " · " + BondWords(f.Bond);
            if (run != null && run.Part == LayPart.Shape && f.ShapeEngine) return new[] { item, variant, LayingMotifs.CountWords(run.Shapes) };
            // The area count is passed only when every area in the run is new; otherwise the run's
            // total m² is used.
            var newOf = run == null || run.Part == LayPart.Band ? null : LayingNewArea.WhatLine(run.Areas.Count, f.NewAreas, f.NewAreas == run.Areas.Count ? f.NewM2 : f.RunM2);
            if (newOf != null) return new[] { item, variant, newOf };
            if (run != null && run.Areas.Count > 1) return new[] { item, f.AreaCount.ToString(Inv) + (f.AreaCount == 1 ? " area" : " areas") + (f.RunM2 > 0 ? " · " + A2(f.RunM2) : "") + " · " + (f.FloorCount.ToString(Inv) + (f.FloorCount == 1 ? " floor" : " floors")), "this one: " + A2(f.AreaM2) };
            var area = Many(f.AreaCount, "area", "areas") + " · " + A2(f.AreaM2);
            if (run != null && run.OutOfDate) area = "Out of Date: field + band";
            else if (run != null && run.Part == LayPart.Band) area = "band " + L2(f.BandLengthM) + " · field " + A2(f.FieldM2);
            return new[] { item, variant, area };
        }

        /// <summary>When there is no bench card: Laying's own kind, over what's said about the loose tile, in a short card
        /// above the tile — the tile says what it is, never which edition, and a simply-drawn tile is its routine
        /// reading, not a warning.</summary>
        public static string[] WhatDrawingThePiece(LayingFacts f) { return new[] { "The Tile", f.Item + " " + f.Size, "read from the frame" }; }

        /// <summary>The no-true-size panel's own words, one source.</summary>
        public const string NoTrueSize = "its variant can't lay at true size";

        /// <summary>What Run laid is on the bench now, not its plan in the state paragraph.</summary>
        public static string LaidLine(LayingRun run, out bool amber)
        {
            amber = false;
            return "field and band";
        }

        /// <summary>One line against its width on the master sheet: the line and its button.</summary>
        public static bool Fits(LiveLine line, Func<string, double> measure)
        {
            if (line == null) return true;
            // With no measure given, the panel's page estimate is used; a button adds its cell
            // width plus 6 units of gap, and the total must stay within LiveWidth, 236.
            measure = measure ?? LayingTab.PageEstimate;
            return measure(line.Text) + (line.Button != null ? LayingTab.CellWidth(line.Button, measure) + 6 : 0) <= LiveWidth;
        }
    }
}
