/*
 * Holds the table of lay-command acts and the logic that reads input for them. Each act records a
 * key, its words, an optional part, a panel, a kind, an optional body run on a LayingRun and a
 * slide flag. The table is built once; lookups by key fall back to the colour acts of LayingMix
 * and the ring acts of LayingRings. Prompt picks the command-line text from a waiting state first
 * and then from the run's state. FieldClick and LineAngle turn clicks into a start edge, a start
 * point or a direction. The remaining helpers cycle build-ups, place the band, split or join
 * floors and read typed sizes and numbers; act bodies and callers share them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Follow;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>Every act the lay command answers to, with its prompts and the reading of typed values.</summary>
    public static class LayingKeys
    {
        /// <summary>The two-click ask for a line the courses follow.</summary>
        public const string LineFirst = "Direction: click the first point of a line the courses will follow";
        /// <summary>
        /// Shown instead of LineFirst once the ByHand wait has taken one click; the three-argument
        /// Prompt makes that switch.
        /// </summary>
        public const string LineSecond = "Now the second point — the lay turns with your line (Esc keeps the old direction)";
        /// <summary>
        /// Returned by Prompt when the field starts at a point and no waiting state, border-only
        /// run or other part takes over first.
        /// </summary>
        public const string PointPrompt = "Click inside the field: the lay starts there (an edge: lay from it)";
        /// <summary>
        /// Returned by FieldClick after a click inside the outline has moved the start point.
        /// </summary>
        public const string PointWords = "the lay starts from the point you click — click again to move it";
        public const string PointLive = "starts from your click · click to move it";

        /// <summary>Every act, in the order the panels list them.</summary>
        public static IList<LayAct> All => _all;

        /// <summary>The act's record by key, also among the colour and ring acts.</summary>
        public static LayAct Of(string key)
        {
            // The table is searched first, ignoring case. LayingMix and then LayingRings are asked
            // only when no key there matches, so a table key shadows any colour or ring act with
            // the same name. The result is null when none of the three knows the key.
            return _all.FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase))
                ?? LayingMix.ActOf(key) ?? LayingRings.ActOf(key);
        }

        /// <summary>The part a keyword switches to; null for any other keyword.</summary>
        public static LayPart? PartOf(string key)
        {
            // Case is ignored, so "field", "Field" and "FIELD" all give LayPart.Field.
            if (string.Equals(key, "Field", StringComparison.OrdinalIgnoreCase)) return LayPart.Field;
            if (string.Equals(key, "Band", StringComparison.OrdinalIgnoreCase)) return LayPart.Band;
            if (string.Equals(key, "Piece", StringComparison.OrdinalIgnoreCase)) return LayPart.Piece;
            if (string.Equals(key, "Shape", StringComparison.OrdinalIgnoreCase)) return LayPart.Shape;
            return null;
        }

        /// <summary>True when a part keyword names another part than the run's, outside a border-only run.</summary>
        public static bool AsksAgain(LayingRun run, string key)
        {
            // Example: with run.Part Field, "Band" gives true and "Field" gives false. "Lay" gives
            // false because PartOf returns null, and a null run or a border-only run also gives
            // false.
            var p = PartOf(key);
            return p != null && run != null && !run.BorderOnly && p.Value != run.Part;
        }

        /// <summary>The acts for a part: its own and those of no part, plus the colour or ring acts;
        /// listedOnly leaves out the slide acts and the colour and ring acts.</summary>
        public static List<LayAct> For(LayPart part, bool listedOnly = false)
        {
            // Acts with no part pass for every part. Example: For(Piece) gives the no-part acts
            // such as Lay, Field and Hatch, then OneLine, TwoLines, Gap and EditPiece. With
            // listedOnly, slide acts such as WayLay, What and Lens are dropped, and so are the
            // colour and ring lists.
            return _all.Where(a => (!a.Part.HasValue || a.Part == part) && (!listedOnly || !a.Slide))
                .Concat(part == LayPart.Field && !listedOnly ? LayingMix.ColourActs() : Enumerable.Empty<LayAct>())
                .Concat(part == LayPart.Shape && !listedOnly ? LayingRings.Acts() : Enumerable.Empty<LayAct>())
                .ToList();
        }

        /// <summary>The keywords of a part's acts.</summary>
        public static List<string> Keywords(LayPart part) { return For(part).Select(a => a.Key).ToList(); }

        /// <summary>Runs the act's own body; false when there is none.</summary>
        public static bool Apply(LayingRun run, string key, LayActContext ctx)
        {
            // Acts with no body, such as Lay, Cancel, What, More and Join, give false, so the
            // caller must handle them itself.
            var a = Of(key);
            if (a == null || a.Apply == null || run == null) return false;
            // A null context is replaced by an empty one, so bodies can read c.Number, c.OriginNow
            // and the other values without a null check.
            a.Apply(run, ctx ?? new LayActContext());
            return true;
        }

        /// <summary>What the command line asks next.</summary>
        public static string Prompt(LayingRun run, string waiting)
        {
            // Waiting states are checked before the run, so their prompts show even when run is
            // null.
            switch (waiting)
            {
                case "AlongEdge": return "Click the edge the courses run along";
                case "ByHand": return LineFirst;
                case "DrawBand": return "Click the band's points, Enter ends the band";
                case "Join": return "Click another area of this variant: it joins this floor";
                case "ShapeStartPoint": return "Click inside the shape: its own tile starts there";
                case "DrawIt": return "Draw It: click the outline's first corner (Esc: no area)";
                default: break;
            }

            // From here the order decides the prompt: no run, a border-only run, no areas yet, a
            // non-Field part, a point start, one area, then the general prompt.
            if (run == null) return "Lay";
            if (run.BorderOnly) return LayingBorder.Prompt(run);
            if (run.Areas.Count == 0) return LayingNewArea.FirstPrompt(run.PaveName, run.NewWay);
            // LayPart.Field has no case, so a Field run falls through to the start and area checks
            // below.
            switch (run.Part)
            {
                case LayPart.Band: return "Click an edge: band on or off, a corner: the other leg runs to the end";
                case LayPart.Piece: return "Edit the Tile… draws it beside the drawing; Enter lays";
                case LayPart.Shape: return "Click a shape to pick it · ＋ Shape draws one inside the field; Enter lays";
            }
            // Example: a Field run with two areas and an Edge start skips this check and the next
            // one, and gets the final prompt.
            if (run.Field.Start == LayStart.Point) return PointPrompt;
            if (run.Areas.Count <= 1) return LayingNewArea.NextPrompt(run.NewWay);
            return "Click inside another outline, an edge to lay from it, another area to set it, or Enter to Lay";
        }

        /// <summary>The same, counting the clicks already taken for a line or a drawn outline.</summary>
        public static string Prompt(LayingRun run, string waiting, int clicks)
        {
            // A click count of 0 falls back to the first-click prompt from the two-argument
            // overload.
            if (waiting == "ByHand" && clicks >= 1) return LineSecond;
            if (waiting == "DrawIt" && clicks >= 1) return "Draw It: the next corner, Enter closes the outline (Esc: no area)";
            return Prompt(run, waiting);
        }

        /// <summary>What a click on the field does: an edge of the outline becomes the start edge, a point
        /// inside becomes the start point of a lay that starts at one. Null: the click meant nothing to the lay.</summary>
        public static string FieldClick(LayingRun r, IList<LayPt> outer, LayPt clickMm, double tolMm, double mmPerU)
        {
            // Fewer than three points cannot enclose anything, so the click is reported as meaning
            // nothing.
            if (r == null || outer == null || outer.Count < 3) return null;
            // Only this one ring is handed to the picker, so edges of any other ring cannot be
            // picked here.
            var hit = LayEdgePick.Pick(clickMm, new List<IList<LayPt>> { outer }, tolMm, 1);
            // An edge hit and a corner hit are handled the same way: hit.Index becomes the start
            // edge.
            if (hit.Kind == EdgeHitKind.Edge || hit.Kind == EdgeHitKind.Corner)
            {
                r.Field.Edge = hit.Index;
                // The start changes to Edge only when it is not already Edge. The default point is
                // passed because an edge start does not use one.
                if (r.Field.Start != LayStart.Edge) r.SetStart(LayStart.Edge, default(LayPt));
                // When the courses run along an edge, the direction edge follows the start edge,
                // so the courses run along the edge they start from.
                if (r.Field.Direction == LayDirection.AlongAnEdge) r.Field.DirEdge = hit.Index;
                return "the lay starts from that edge";
            }
            // A click inside the outline counts only while the field starts at a point. With an
            // Edge start, a click inside returns null.
            if (r.Field.Start != LayStart.Point || !FollowGeom.Inside(outer, clickMm)) return null;
            // Converts millimetres to drawing units, with a zero or negative factor treated as 1.
            // Example: a click at (2500, 1000) mm with mmPerU 1000 gives a point at (2.5, 1.0).
            r.Field.Point = clickMm * (1.0 / (mmPerU > 0 ? mmPerU : 1));
            return PointWords;
        }

        /// <summary>Two clicks become the direction, in UCS degrees (LayFrame.ToUcs), rounded to half a
        /// degree. Null when the two points are one place.</summary>
        public static double? LineAngle(LayPt a, LayPt b, double ucsDeg, double ucsSign)
        {
            var d = b - a;
            // Two points closer than 1e-6 give no direction, so the caller keeps the old one.
            if (d.Length < 1e-6) return null;
            // Atan2 gives the world angle in the range −180° to 180°; it is converted to the UCS
            // and then normalised by LayFrame.
            var world = Math.Atan2(d.Y, d.X) * 180.0 / Math.PI;
            var off = LayFrame.Norm180(LayFrame.ToUcs(ucsDeg, ucsSign, world));
            // Rounds to half a degree: 37.3 doubles to 74.6, rounds to 75 and halves to 37.5.
            // Math.Round rounds a midpoint to the even number, so 37.25 gives 74.5, then 74, then
            // 37.0.
            return Math.Round(off * 2) / 2;
        }

        /// <summary>Puts back the direction and angle held before the first click.</summary>
        public static void LineLetGo(LayingRun r, LayDirection was, double wasAngle)
        {
            // Writes both values straight onto the field; the caller must have kept them from
            // before the first click.
            if (r == null) return;
            r.Field.Direction = was;
            r.Field.Angle = wasAngle;
        }

        /// <summary>A record, built in one line — what each act is.</summary>
        private static LayAct A(string key, string words, LayPart? part, string panel, LayActKind kind,
                                Action<LayingRun, LayActContext> apply, bool slide = false)
        {
            // Slide defaults to false, so only acts that pass true are left out of listed panels.
            return new LayAct { Key = key, Words = words, Part = part, Panel = panel, Kind = kind,
                Apply = apply, Slide = slide };
        }

        /// <summary>Every act, in the order the panels list them.</summary>
     private static List<LayAct> Build()
        {
            // Acts are added in the order the panels list them, and For and Keywords keep that
            // order.
            var list = new List<LayAct>();
            // img is a null part, so the acts that use it appear under every part.
            LayPart? img = null;
            LayPart? fld = LayPart.Field, bnd = LayPart.Band, pce = LayPart.Piece;
            list.Add(A("Lay", "Lay", img, "Finish", LayActKind.Ends, null));
            list.Add(A("WayLay", "Lay", img, "Way", LayActKind.Ends, null, true));
            list.Add(A("WayBorder", "Border", img, "Way", LayActKind.Ends, null, true));
            // These four keys are the ones PartOf and AsksAgain recognise.
            list.Add(A("Field", "Field", img, "Part", LayActKind.Value, (r, c) => r.SetPart(LayPart.Field)));
            list.Add(A("Band", "Band", img, "Part", LayActKind.Value, (r, c) => r.SetPart(LayPart.Band)));
            list.Add(A("Piece", "Piece", img, "Part", LayActKind.Value, (r, c) => r.SetPart(LayPart.Piece)));
            list.Add(A("Shape", "Shape", img, "Part", LayActKind.Value, (r, c) => r.SetPart(LayPart.Shape)));
            // Hatch and TrueSize set one flag in opposite ways.
            list.Add(A("Hatch", "As a Hatch", img, "The Area", LayActKind.Value, (r, c) => r.TrueSize = false));
            list.Add(A("TrueSize", "At True Size", img, "The Area", LayActKind.Value,
                (r, c) => r.TrueSize = true));
            list.Add(A("ClickInside", "Click Inside", img, "The Area", LayActKind.Value,
                (r, c) => r.NewWay = LayNewWay.ClickInside));
            list.Add(A("PickOutlines", "Pick Outlines", img, "The Area", LayActKind.Value,
                (r, c) => r.NewWay = LayNewWay.PickOutlines));
            list.Add(A("DrawIt", "Draw It", img, "The Area", LayActKind.Click,
                (r, c) => r.NewWay = LayNewWay.DrawIt));
            list.Add(A("What", "What", img, "What", LayActKind.Opens, null, true));
            list.Add(A("Cancel", "Cancel", img, "Finish", LayActKind.Ends, null));
            // Direction
            list.Add(A("Zero", "0°", fld, "Field", LayActKind.Value, (r, c) => r.SetDirection(LayDirection.Zero, c.AngleNowInUcs)));
            list.Add(A("Ninety", "90°", fld, "Field", LayActKind.Value, (r, c) => r.SetDirection(LayDirection.Ninety, c.AngleNowInUcs)));
            list.Add(A("FortyFive", "45°", fld, "Field", LayActKind.Value, (r, c) => r.SetDirection(LayDirection.FortyFive, c.AngleNowInUcs)));
            list.Add(A("AlongEdge", "Along an Edge", fld, "Field", LayActKind.Click, (r, c) => r.SetDirection(LayDirection.AlongAnEdge, c.AngleNowInUcs)));
            list.Add(A("More", "More ▾", fld, "Field", LayActKind.Opens, null));
            list.Add(A("Custom", "Custom", fld, "Field", LayActKind.Value, (r, c) => r.SetDirection(LayDirection.Custom, c.AngleNowInUcs), true));
            list.Add(A("ByHand", "Along a Line", fld, "Field", LayActKind.Click, (r, c) => r.SetDirection(LayDirection.ByHand, c.AngleNowInUcs), true));
            // Also makes sure a follow choice exists, as Follows does, so later follow acts find
            // one.
            list.Add(A("FollowEdges", "Follow the Edges", fld, "Field", LayActKind.Value,
                (r, c) => { r.SetDirection(LayDirection.FollowTheEdges, c.AngleNowInUcs); if (r.Field.Follow == null) r.Field.Follow = new FollowChoice(); }, true));
            list.Add(A("Circular", "Circular", fld, "Field", LayActKind.Value, (r, c) => r.SetDirection(LayDirection.Circular, c.AngleNowInUcs), true));
            list.Add(A("Arcs", "Segmental Arcs", fld, "Field", LayActKind.Value, (r, c) => r.SetDirection(LayDirection.Arcs, c.AngleNowInUcs), true));
            list.Add(A("Scallops", "Scallops", fld, "Field", LayActKind.Value, (r, c) => r.SetDirection(LayDirection.Scallops, c.AngleNowInUcs), true));
            list.Add(A("FollowCurve", "Follow a Curve", fld, "Field", LayActKind.Value, (r, c) => r.SetDirection(LayDirection.FollowACurve, c.AngleNowInUcs), true));
            // Span is clamped to between 300 and 10000: 200 becomes 300 and 12000 becomes 10000.
            // Zero or negative input and a missing follow choice change nothing; this body does
            // not create a choice.
            list.Add(A("Span", "Span", fld, "Field", LayActKind.Number, (r, c) =>
                { if (r.Field.Follow != null && c.Number > 0) r.Field.Follow.Span = Math.Max(300, Math.Min(10000, c.Number)); }, true));
            // Follows creates the follow choice when it is missing, so these acts work before
            // FollowEdges has run.
            list.Add(A("FollowSuggested", "Suggested", fld, "Field", LayActKind.Value, (r, c) => Follows(r).AllEdges = false, true));
            list.Add(A("FollowAll", "All Edges", fld, "Field", LayActKind.Value, (r, c) => Follows(r).AllEdges = true, true));
            // Emptying both lists drops every hand toggle and swap; AllEdges is left as it is.
            list.Add(A("FollowReset", "Back to the Suggestion", fld, "Field", LayActKind.Value,
                (r, c) => { var f = Follows(r); f.Toggled.Clear(); f.Swapped.Clear(); }, true));
            list.Add(A("FollowCurveA", "Whole Wedges", fld, "Field", LayActKind.Value, (r, c) => Follows(r).CurveWay = BandCurve.A, true));
            list.Add(A("FollowCurveB", "Half Wedges", fld, "Field", LayActKind.Value, (r, c) => Follows(r).CurveWay = BandCurve.B, true));
            list.Add(A("FollowCurveC", "Curved Cut", fld, "Field", LayActKind.Value, (r, c) => Follows(r).CurveWay = BandCurve.C, true));
            // Typing an angle while the direction is, say, 0° switches it to Custom first. ByHand
            // keeps its mode and only takes the new angle.
            list.Add(A("Angle", "Angle", fld, "Field", LayActKind.Number, (r, c) =>
                { if (r.Field.Direction != LayDirection.Custom && r.Field.Direction != LayDirection.ByHand) r.SetDirection(LayDirection.Custom, c.AngleNowInUcs);
                  r.SetAngle(c.Number); }, true));
            // Start
            list.Add(A("StartEdge", "Edge", fld, "Field", LayActKind.Value, (r, c) => r.SetStart(LayStart.Edge, c.OriginNow)));
            list.Add(A("StartPoint", "Point", fld, "Field", LayActKind.Value, (r, c) => r.SetStart(LayStart.Point, c.OriginNow)));
            list.Add(A("Centred", "Centred", fld, "Field", LayActKind.Value, (r, c) => r.SetStart(LayStart.Centred, c.OriginNow)));
            list.Add(A("BestCuts", "Best Cuts", fld, "Field", LayActKind.Value, (r, c) => r.SetStart(LayStart.BestCuts, c.OriginNow)));
            // With no tree in the context, the start stays as it was.
            list.Add(A("OnTree", "On a Tree", fld, "Field", LayActKind.Value, (r, c) => { if (c.HasTree) r.SetStart(LayStart.OnATree, c.OriginNow); }));
            // Each use steps to the next build-up in the context's list; see NextBuildUp.
            list.Add(A("LaidOn", "Laid On", fld, "Field", LayActKind.Value,
                (r, c) => r.Field.LaidOn = NextBuildUp(c.BuildUps, r.Field.LaidOn)));
            list.Add(A("TakeIt", "Take It", fld, "Live", LayActKind.Value, (r, c) => r.TakeBestCuts()));
            list.Add(A("Lens", "Lens", img, "Live", LayActKind.Value, (r, c) => r.Lens = !r.Lens, true));
            // Has a body, unlike Join below, which Apply reports as unhandled so the caller can
            // run JoinFloor.
            list.Add(A("Separately", "Lay Separately", fld, "Field", LayActKind.Value, (r, c) => SplitFloor(r), true));
            list.Add(A("Join", "Join Another Area", fld, "Field", LayActKind.Click, null, true));
            // Each use replaces the seed with the next one from LayMix.
            list.Add(A("RlShuffle", "↻", fld, "Field", LayActKind.Value, (r, c) => r.Field.RlSeed = LayMix.NextSeed(r.Field.RlSeed)));
            // The colour acts for the Field panel sit here in the table, between the start acts
            // and the band acts.
            list.AddRange(LayingMix.Acts("Field"));
            // The Band
            list.Add(A("BandItem", "The Band's Item", bnd, "Band", LayActKind.Opens, null));
            list.Add(A("Outline", "The Outline", bnd, "Band", LayActKind.Value, (r, c) => SetWhere(r, BandWhere.Outline)));
            // Holes and Seams change nothing when the context reports no islands or no seams.
            list.Add(A("Holes", "The Holes", bnd, "Band", LayActKind.Value, (r, c) => { if (c.HasIslands) SetWhere(r, BandWhere.Holes); }));
            list.Add(A("Seams", "Seams", bnd, "Band", LayActKind.Value, (r, c) => { if (c.HasSeams) SetWhere(r, BandWhere.Seams); }));
            list.Add(A("NoBand", "None", bnd, "Band", LayActKind.Value, (r, c) => SetWhere(r, BandWhere.None)));
            // SetWhere clears the edges switched on and off whenever the placement actually
            // changes.
            list.Add(A("DrawBand", "Draw…", bnd, "Band", LayActKind.Click, (r, c) => SetWhere(r, BandWhere.Draw)));
            list.Add(A("Soldier", "Soldier", bnd, "Band", LayActKind.Value, (r, c) => r.Band.Runs = BorderLay.Soldier));
            list.Add(A("Stretcher", "Stretcher", bnd, "Band", LayActKind.Value, (r, c) => r.Band.Runs = BorderLay.Stretcher));
            list.Add(A("Row1", "1 Row", bnd, "Band", LayActKind.Value, (r, c) => r.SetRows(1)));
            list.Add(A("Row2", "2 Rows", bnd, "Band", LayActKind.Value, (r, c) => r.SetRows(2)));
            list.Add(A("Row3", "3 Rows", bnd, "Band", LayActKind.Value, (r, c) => r.SetRows(3)));
            list.Add(A("Mitre", "Mitre", bnd, "Band", LayActKind.Value, (r, c) => r.Band.Corner = BorderCorner.Mitre));
            list.Add(A("Butt", "Butt", bnd, "Band", LayActKind.Value, (r, c) => r.Band.Corner = BorderCorner.Butt));
            list.Add(A("CornerPiece", "Corner Piece", bnd, "Band", LayActKind.Value, (r, c) => r.Band.Corner = BorderCorner.Piece));
            list.Add(A("SitsInside", "Inside", bnd, "Band", LayActKind.Value, (r, c) => r.Band.Sits = BandSits.Inside));
            list.Add(A("SitsOutside", "Outside", bnd, "Band", LayActKind.Value, (r, c) => r.Band.Sits = BandSits.Outside));
            list.Add(A("SitsCentred", "Centred", bnd, "Band", LayActKind.Value, (r, c) => r.Band.Sits = BandSits.Centred));
            // A null JointMax means the joint comes from the unit; the three acts below set fixed
            // limits of 5, 10 and 15.
            list.Add(A("JointByUnit", "By the Unit", bnd, "Band", LayActKind.Value, (r, c) => r.Band.JointMax = null, true));
            list.Add(A("Joint5", "5 mm", bnd, "Band", LayActKind.Value, (r, c) => r.Band.JointMax = 5, true));
            list.Add(A("Joint10", "10 mm", bnd, "Band", LayActKind.Value, (r, c) => r.Band.JointMax = 10, true));
            list.Add(A("Joint15", "15 mm", bnd, "Band", LayActKind.Value, (r, c) => r.Band.JointMax = 15, true));
            list.Add(A("CutOnSite", "On Site", bnd, "Band", LayActKind.Value, (r, c) => r.Band.CutToSize = false, true));
            list.Add(A("CutToSize", "To Size", bnd, "Band", LayActKind.Value, (r, c) => r.Band.CutToSize = true, true));
            list.Add(A("NoCornerUnit", "None", bnd, "Band", LayActKind.Value, (r, c) => r.Band.CornerUnit = false, true));
            list.Add(A("HasCornerUnit", "Has One", bnd, "Band", LayActKind.Value, (r, c) => r.Band.CornerUnit = true, true));
            list.Add(A("CurvesByUnit", "By the Unit", bnd, "Band", LayActKind.Value, (r, c) => r.Band.Curves = CurveRule.ByUnit, true));
            list.Add(A("CurvesWhole", "Whole", bnd, "Band", LayActKind.Value, (r, c) => r.Band.Curves = CurveRule.Whole, true));
            list.Add(A("CurvesTapered", "Tapered", bnd, "Band", LayActKind.Value, (r, c) => r.Band.Curves = CurveRule.Tapered, true));
            list.Add(A("NewVariant", "＋ New Variant…", bnd, "Band", LayActKind.Opens, null, true));
            // The Piece
            list.Add(A("OneLine", "One Line", pce, "One Piece", LayActKind.Value, (r, c) => r.Piece.SetJoint(LayJoint.OneLine)));
            list.Add(A("TwoLines", "Two Lines", pce, "One Piece", LayActKind.Value, (r, c) => r.Piece.SetJoint(LayJoint.TwoLines)));
            // The typed number goes straight to SetGap; IsSize lists Gap as a length.
            list.Add(A("Gap", "Gap", pce, "One Piece", LayActKind.Number, (r, c) => r.Piece.SetGap(c.Number)));
            list.Add(A("EditPiece", "Edit the Tile…", pce, "One Piece", LayActKind.Ends, null));
            // Shapes
            LayPart? shp = LayPart.Shape;
            list.Add(A("FillTile", "Another Tile", shp, "Shape", LayActKind.Value, (r, c) => LayingShapes.SetFill(r, ShapeFill.AnotherTile)));
            list.Add(A("FillRings", "Rings", shp, "Shape", LayActKind.Value, (r, c) => LayingShapes.SetFill(r, ShapeFill.Rings)));
            list.Add(A("FillEmpty", "Left Empty", shp, "Shape", LayActKind.Value, (r, c) => LayingShapes.SetFill(r, ShapeFill.LeftEmpty)));
            list.Add(A("FillPlanting", "Planting", shp, "Shape", LayActKind.Value, (r, c) => LayingShapes.SetFill(r, ShapeFill.Planting)));
            list.Add(A("ShapeWith", "With", shp, "Shape", LayActKind.Opens, null));
            list.Add(A("ShapeAdd", "＋ Shape", shp, "Shape", LayActKind.Click, null));
            list.Add(A("ShapeRemove", "Remove This Shape", shp, "Shape", LayActKind.Click, null, true));
            list.Add(A("MeetsByShape", "By the Shape", shp, "Shape", LayActKind.Value, (r, c) => LayingShapes.SetLiftWhole(r, false), true));
            list.Add(A("MeetsLiftWhole", "Lift Whole Tiles", shp, "Shape", LayActKind.Value, (r, c) => LayingShapes.SetLiftWhole(r, true), true));
            // A null own direction puts the shape back on the field's direction.
            list.Add(A("ShapeDirField", "Field's Direction", shp, "Shape", LayActKind.Value, (r, c) => LayingShapes.SetOwnDir(r, null)));
            list.Add(A("ShapeDir0", "0°", shp, "Shape", LayActKind.Value, (r, c) => LayingShapes.SetOwnDir(r, LayDirection.Zero)));
            list.Add(A("ShapeDir90", "90°", shp, "Shape", LayActKind.Value, (r, c) => LayingShapes.SetOwnDir(r, LayDirection.Ninety)));
            list.Add(A("ShapeDir45", "45°", shp, "Shape", LayActKind.Value, (r, c) => LayingShapes.SetOwnDir(r, LayDirection.FortyFive)));
            list.Add(A("ShapeStartCentred", "Centred", shp, "Shape", LayActKind.Value, (r, c) => LayingShapes.SetOwnStart(r, LayStart.Centred, null)));
            list.Add(A("ShapeStartEdge", "Edge", shp, "Shape", LayActKind.Value, (r, c) => LayingShapes.SetOwnStart(r, LayStart.Edge, null)));
            // Has no body, so the click for the point is handled by the caller while the
            // ShapeStartPoint prompt shows.
            list.Add(A("ShapeStartPoint", "At a Point…", shp, "Shape", LayActKind.Click, null, true));
            return list;
        }

        /// <summary>The field's follow choice, created when there is none yet.</summary>
        public static FollowChoice Follows(LayingRun r)
        {
            // The choice is created on first use and kept on the field, so later calls return the
            // same object.
            if (r.Field.Follow == null) r.Field.Follow = new FollowChoice();
            return r.Field.Follow;
        }

        /// <summary>The build-up after the current one in the list, wrapping round; the first when the
        /// current one is not listed.</summary>
        public static string NextBuildUp(IList<string> stacks, string now)
        {
            // A list of none or one entry leaves the current build-up unchanged, even when it is
            // not in the list.
            if (stacks == null || stacks.Count < 2) return now;
            var idx = -1;
            for (var i = 0; i < stacks.Count; i++)
                if (string.Equals(stacks[i], now ?? "", StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            // Example: with [A, B, C], "b" gives C and "C" wraps to A. A name not in the list
            // keeps idx at −1, and (−1 + 1 + 3) % 3 gives A. A null name is compared as an empty
            // string.
            return stacks[(idx + 1 + stacks.Count) % stacks.Count];
        }

        /// <summary>Where the band goes; a change clears the edges switched on and off.</summary>
        public static void SetWhere(LayingRun r, BandWhere w)
        {
            // Choosing the current placement again keeps the edge choices; any real change clears
            // them, since they were made for the old placement.
            if (r.Band.Where == w) return;
            r.Band.Where = w;
            r.Band.On.Clear();
            r.Band.Off.Clear();
        }

        /// <summary>Lay Separately: each area of the current floor becomes a floor of its own, in the
        /// floor's order.</summary>
        public static void SplitFloor(LayingRun r)
        {
            var floor = r.CurrentFloor;
            // A floor of fewer than two areas has nothing to split.
            if (floor.Count < 2) return;
            // The floor is found through the current area and replaced in place, so the new floors
            // keep its position. Example: [[a], [b, c, d], [e]] with current area b becomes [[a],
            // [b], [c], [d], [e]].
            var i = r.Floors.FindIndex(x => x.Contains(r.CurrentArea));
            if (i < 0) return;
            r.Floors.RemoveAt(i);
            r.Floors.InsertRange(i, floor.Select(h => new List<string> { h }));
        }

        /// <summary>＋Join: the clicked area's floor joins the current floor when both areas have the same
        /// key; false when the area is already on it, unknown, or of another key.</summary>
        public static bool JoinFloor(LayingRun r, string handle, Func<string, string> keyOf)
        {
            var mine = r.CurrentFloor;
            if (mine.Contains(handle) || !r.Areas.Contains(handle)) return false;
            // With a null keyOf the key check is skipped and any known area may join.
            if (keyOf != null && keyOf(handle) != keyOf(r.CurrentArea)) return false;
            // An area not held by any floor is treated as a floor of its own.
            var other = r.Floors.FirstOrDefault(x => x.Contains(handle)) ?? new List<string> { handle };
            var at = r.Floors.FindIndex(x => x.Contains(r.CurrentArea));
            // When the current area sits in no floor, its floor is appended first so there is a
            // slot to merge into.
            if (at < 0) { r.Floors.Add(mine); at = r.Floors.Count - 1; }
            // The current floor's order comes first, followed by the other floor's areas not
            // already in it. Example: [[a, b], [c, d]] with current area a and a click on c gives
            // [[a, b, c, d]].
            r.Floors[at] = mine.Concat(other.Where(h => !mine.Contains(h))).ToList();
            // The old floor is removed by reference. A single-area list made above was never in
            // Floors, so nothing is removed for it.
            r.Floors.Remove(other);
            return true;
        }

        /// <summary>True for the acts that take a length.</summary>
        public static bool IsSize(string act)
        {
            // Gap and Span are the lay's own length acts; the fence tab decides for its own.
            return act == "Gap" || act == "Span" || SiteElements.FenceTab.IsSizeAct(act);
        }

        /// <summary>A length as the unit reader takes it; null when it is not a number.</summary>
        public static double? ReadSize(string text)
        {
            double v;
            // A value the unit reader accepts is still refused when it is NaN or infinite.
            if (!MadeUnits.Parse(text, out v) || double.IsNaN(v) || double.IsInfinity(v)) return null;
            return v;
        }

        /// <summary>A plain number, with "mm" and "°" dropped and a comma read as the decimal point; null
        /// when it is not a number.</summary>
        public static double? ReadNumber(string text)
        {
            double v;
            // The invariant culture makes the dot the decimal point whatever the machine's
            // settings. Example: " 12,5 mm " becomes "12.5" and reads as 12.5; "45°" reads as 45.
            if (!double.TryParse((text ?? "").Trim().Replace("mm", "").Replace("°", "").Replace(',', '.').Trim(),
                    NumberStyles.Float, Inv, out v) || double.IsNaN(v) || double.IsInfinity(v)) return null;
            return v;
        }

        /// <summary>
        /// Steps by one increment and snaps to a multiple of step. Example: 12.3 with step 5 gives
        /// 15 going up (17.3 / 5 = 3.46, rounded to 3) and 5 going down. A sign of 0 only snaps to
        /// the nearest multiple.
        /// </summary>
        public static double Stepped(double now, double step, int sign)
        {
            return Math.Round((now + sign * step) / step) * step;
        }

        /// <summary>
        /// Used by ReadNumber.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Built when the class is first touched.</summary>
        private static readonly List<LayAct> _all = Build();
    }
}
