namespace LandscapeSuite.Core.CarParks
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>One row of the Car Park Type Library: a Bay or an Island, with the
    /// rest of its brief kept as JSON.</summary>
    public sealed class CarParkType
    {
        public string Id = "";
        public string Kind = "bay";                 // bay | island
        public string Name = "";
        public string Role = "";
        public string Surface = "";
        public string SurfaceName = "";
        public bool TrueSize;                       // Lay Pavings at True Size
        public double LineMm = 100;
        public string LineColour = "White";
        public string Paint = "Road Paint";
        public bool LineClosed;                     // the markings close the bay's mouth end
        public string Mark = "None";
        public string Word = "";
        public int Sort;
        public bool Builtin;

        // Wheel Stop — how far it lies from the head, and the item that draws it.
        public bool Stop;
        public double StopMm = 750;                 // how far the stop lies from the head
        public string StopItem = "";
        public string StopName = "";

        // Border — a band of paving in from the line: a ring around the bay, or a
        // strip across its head.
        public string Border = "None";              // None | Head | Around
        public string BorderItem = "";
        public string BorderName = "";
        public double BorderMm = 300;
        public string BorderCorner = "mitre";
        public string BorderCurves = "ByUnit";
        public string BorderShared = "Centred";     // what a Bay shares lies on: Centred | Own | None

        // Islands
        public string Kerb = "Upstand";
        public double KerbMm = 150;
        public string Fill = "Planting";
        public string Tree = "";
        public string TreeName = "";

        // Island paths — middle is a walking strip between two banks of planting;
        // one side is a strip hard against the kerb with one bank of planting left.
        public string PathInside = "None";

        /// <summary>The Walkway type that paves the path.</summary>
        public string PathType = "";

        /// <summary>Whether the whole strip is paved ("Paved") or its edges are
        /// planted ("Planted").</summary>
        public string PathEdges = "Planted";

        // Side Zone — the hatched strip beside the bay.
        public bool Zone;
        public double ZoneMm;
        public string ZoneSide = "Right";            // Right | Left
        public string ZoneShare = "Share";           // Share | Own
        public string ZoneMark = "Stripes";          // Stripes | Outline | None
        public string ZonePaint = "White";
        public double StripeMm = 100;                // width of a stripe across the lean
        public double StripeEvery = 500;             // one stripe per this length
        public double StripeDeg = 45;                // how far across the zone they lean

        public double TreeCrownMm;

        /// <summary>
        /// SharedWords follows the same order as SharedKeys, and SharedWord picks by index, so the
        /// two arrays must be reordered together.
        /// </summary>
        public static readonly string[] SharedKeys = new[] { SharedCentred, SharedOwn, SharedNone };
        public static readonly string[] SharedWords =
        {
            "One Band, Centred", "Each Bay Its Own Band", "No Band on Shared Sides"
        };

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Makes any value, null included, into one of the three SharedKeys, so the index in
        /// SharedWord can never be -1.
        /// </summary>
        public static string SharedOf(string s) =>
            s == SharedOwn || s == SharedNone ? s : SharedCentred;

        public static string SharedWord(string s) =>
            SharedWords[Array.IndexOf(SharedKeys, SharedOf(s))];

        // How a band around a Bay treats the sides it shares.
        public const string SharedCentred = "Centred";
        public const string SharedOwn = "Own";
        public const string SharedNone = "None";

        // The advertised size of a built-in item.
        public const double StopL = 1800, StopW = 150, StopH = 100, KerbWidthMm = 150, WordMm = 600;

        public bool IsIsland => Kind == "island";

        public CarParkType Copy()
        {
            // The JSON brief carries neither Id, Kind, Name, Sort nor Builtin, so the round trip
            // alone would drop them; they are set back by hand. A field added to the class must
            // also go into ToJson and FromJson, or Copy loses it.
            var t = FromJson(ToJson());
            t.Id = Id;
            t.Kind = Kind;
            t.Name = Name;
            t.Sort = Sort;
            t.Builtin = Builtin;
            return t;
        }

        // ---------------------------------------------------------------- brief

        public string ToJson()
        {
            var sb = new StringBuilder("{");
            Json.Prop(sb, "role", Role);
            Json.Prop(sb, "surface", Surface);
            Json.Prop(sb, "surface_name", SurfaceName);
            N(sb, "true_size", TrueSize ? 1 : 0);
            N(sb, "line_mm", LineMm);
            Json.Prop(sb, "line_colour", LineColour);
            Json.Prop(sb, "paint", Paint);
            N(sb, "line_closed", LineClosed ? 1 : 0);
            Json.Prop(sb, "mark", Mark);
            Json.Prop(sb, "word", Word);
            N(sb, "stop", Stop ? 1 : 0);
            N(sb, "stop_mm", StopMm);
            Json.Prop(sb, "stop_item", StopItem);
            Json.Prop(sb, "stop_name", StopName);
            Json.Prop(sb, "border", Border);
            Json.Prop(sb, "border_item", BorderItem);
            Json.Prop(sb, "border_name", BorderName);
            N(sb, "border_mm", BorderMm);
            Json.Prop(sb, "border_corner", BorderCorner);
            Json.Prop(sb, "border_curves", BorderCurves);
            Json.Prop(sb, "border_shared", SharedOf(BorderShared));
            Json.Prop(sb, "kerb", Kerb);
            N(sb, "kerb_mm", KerbMm);
            Json.Prop(sb, "fill", Fill);
            Json.Prop(sb, "tree", Tree);
            Json.Prop(sb, "tree_name", TreeName);
            N(sb, "zone", Zone ? 1 : 0);
            N(sb, "zone_mm", ZoneMm);
            Json.Prop(sb, "zone_side", ZoneSide);
            Json.Prop(sb, "zone_share", ZoneShare);
            Json.Prop(sb, "zone_mark", ZoneMark);
            Json.Prop(sb, "zone_paint", ZonePaint);
            N(sb, "stripe_mm", StripeMm);
            N(sb, "stripe_every", StripeEvery);
            N(sb, "stripe_deg", StripeDeg);
            Json.Prop(sb, "path_inside", PathInside);
            Json.Prop(sb, "path_type", PathType);
            Json.Prop(sb, "path_edges", PathEdges);
            // The last property is written by hand, with no comma after it, because N always adds
            // a trailing comma and the object would then end ",}".
            Json.Str(sb, "tree_crown_mm");
            sb.Append(':').Append(TreeCrownMm.ToString("R", Inv));
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Writes "key":number, with a trailing comma. The "R" round-trip format in the invariant
        /// culture gives a double that reads back the same whatever the machine's locale is, so a
        /// decimal comma never reaches the file.
        /// </summary>
        private static void N(StringBuilder sb, string k, double v)
        {
            Json.Str(sb, k);
            sb.Append(':').Append(v.ToString("R", Inv)).Append(',');
        }

        /// <summary>
        /// Lays a saved brief onto onto, or onto a new type when onto is null. Empty JSON, JSON
        /// that fails to parse, or a root with no properties hands the target back untouched, so a
        /// bad row keeps its defaults and never throws. A key that is missing keeps the value the
        /// target already had, so a partial brief only overrides what it carries.
        /// </summary>
        public static CarParkType FromJson(string json, CarParkType onto = null)
        {
            var t = onto ?? new CarParkType();
            if (string.IsNullOrWhiteSpace(json)) return t;
            Json.Node r;
            try { r = Json.Parse(json); }
            catch (Exception e) { Fault.Note("CarParkType.FromJson", e); return t; }
            if (r == null || r.Props == null) return t;

            t.Role = S(r, "role", t.Role);
            t.Surface = S(r, "surface", t.Surface);
            t.SurfaceName = S(r, "surface_name", t.SurfaceName);
            // True size is kept if any of the three keys is non-zero, so once an older brief sets
            // it through border_true_size or border_ts, it stays on after it is saved again under
            // true_size.
            t.TrueSize = D(r, "true_size", t.TrueSize ? 1 : 0) != 0
                         || D(r, "border_true_size", 0) != 0   // an old Bay's hatch basis,
                         || D(r, "border_ts", 0) != 0;        // which the pavings carry now
            t.LineMm = D(r, "line_mm", t.LineMm);
            t.LineColour = S(r, "line_colour", t.LineColour);
            t.Paint = S(r, "paint", t.Paint);
            t.LineClosed = D(r, "line_closed", t.LineClosed ? 1 : 0) != 0;
            t.Mark = S(r, "mark", t.Mark);
            t.Word = S(r, "word", t.Word);
            t.Stop = D(r, "stop", t.Stop ? 1 : 0) != 0;
            t.StopMm = D(r, "stop_mm", t.StopMm);
            t.StopItem = S(r, "stop_item", t.StopItem);
            t.StopName = S(r, "stop_name", t.StopName);
            t.Border = S(r, "border", t.Border);
            t.BorderItem = S(r, "border_item", t.BorderItem);
            t.BorderName = S(r, "border_name", t.BorderName);
            t.BorderMm = D(r, "border_mm", t.BorderMm);
            t.BorderCorner = S(r, "border_corner", t.BorderCorner);
            t.BorderCurves = S(r, "border_curves", t.BorderCurves);
            // A brief saved before a corner word existed just has no word — and no
            // word is the word it always lay with, so the file is read, not rejected.
            if (string.IsNullOrEmpty(t.BorderCorner)) t.BorderCorner = "mitre";
            // Any border_shared word other than Own or None reads as Centred, so an unknown or
            // misspelt value still lands on one of the three keys and SharedWord can always find
            // it.
            t.BorderShared = SharedOf(S(r, "border_shared", t.BorderShared));
            t.Kerb = S(r, "kerb", t.Kerb);
            t.KerbMm = D(r, "kerb_mm", t.KerbMm);
            t.Fill = S(r, "fill", t.Fill);
            t.Tree = S(r, "tree", t.Tree);
            t.TreeName = S(r, "tree_name", t.TreeName);
            t.TreeCrownMm = D(r, "tree_crown_mm", t.TreeCrownMm);
            // What the inside strip is — "Middle", "OneSide" or "None", read from any
            // saved spelling.
            t.PathInside = PathWord(S(r, "path_inside", t.PathInside));
            t.PathType = S(r, "path_type", t.PathType);
            string pe = S(r, "path_edges", t.PathEdges);
            // Only the exact word "Paved" counts; every other value, including a different case,
            // falls back to Planted.
            t.PathEdges = pe == "Paved" ? "Paved" : "Planted";

            // Side Zone — an accessible bay has one unless the brief says otherwise.
            t.Zone = D(r, "zone", t.Zone || t.Role == "acc" ? 1 : 0) != 0;
            t.ZoneMm = D(r, "zone_mm", t.ZoneMm);
            t.ZoneSide = S(r, "zone_side", t.ZoneSide);
            t.ZoneShare = S(r, "zone_share", t.ZoneShare);
            t.ZoneMark = S(r, "zone_mark", t.ZoneMark);
            t.ZonePaint = S(r, "zone_paint", t.ZonePaint);
            t.StripeMm = D(r, "stripe_mm", t.StripeMm);
            t.StripeEvery = D(r, "stripe_every", t.StripeEvery);
            t.StripeDeg = D(r, "stripe_deg", t.StripeDeg);
            return t;
        }

        /// <summary>
        /// A key that is there but has null text counts as missing. An empty string does not, and
        /// it replaces the default.
        /// </summary>
        private static string S(Json.Node n, string k, string dflt) =>
            n[k] != null && n[k].Text != null ? n[k].Text : dflt;

        /// <summary>
        /// Reads a number only in invariant form. A missing key, a null text, or text that will not
        /// parse gives dflt, so a garbled number falls back to the target's value and does not read
        /// as zero.
        /// </summary>
        private static double D(Json.Node n, string k, double dflt)
        {
            var v = n[k];
            return v == null || v.Text == null ||
                   !double.TryParse(v.Text, NumberStyles.Float, Inv, out var d) ? dflt : d;
        }

        // ---------------------------------------------------------------- reading

        /// <summary>The brief in the same words everywhere it is shown.</summary>
        public List<string> Changes(CarParkType before, Func<double, string> len)
        {
            var c = new List<string>();
            if (before == null) return c;
            Func<CarParkType, string> sr = t => string.IsNullOrEmpty(t.Surface)
                ? "None" : t.SurfaceName ?? "a paving";

            if (!IsIsland)
            {
                if (before.Surface != Surface) c.Add("Surface: " + sr(before) + " → " + sr(this));
                if (before.LineMm != LineMm || before.LineColour != LineColour ||
                    before.Paint != Paint || before.LineClosed != LineClosed)
                    c.Add("Lines: " + LinesWord(before, len) + " → " + LinesWord(this, len));
                if (before.Mark != Mark || before.Word != Word)
                    c.Add("Symbol and Word: " + MarkWord(before) + " → " + MarkWord(this));
                // Stop distance and item only count while this type has a stop, so editing them on
                // a bay with the stop off adds no line.
                if (before.Stop != Stop || (Stop && (before.StopMm != StopMm
                    || before.StopItem != StopItem)))
                    c.Add("Wheel Stop: " + StopWord(before, len) + " → " + StopWord(this, len));
                if (before.Border != Border || before.BorderItem != BorderItem
                    || before.BorderMm != BorderMm || before.BorderCorner != BorderCorner
                    || before.BorderCurves != BorderCurves
                    || SharedOf(before.BorderShared) != SharedOf(BorderShared))
                    c.Add("Border: " + BorderWord(before, len) + " → " + BorderWord(this, len));
                // Zone changes are listed only while this bay has a zone. Turning the zone on or
                // off by itself adds no line here.
                if (Zone && (before.ZoneMm != ZoneMm || before.ZoneSide != ZoneSide
                    || before.ZoneShare != ZoneShare || before.ZoneMark != ZoneMark
                    || before.ZonePaint != ZonePaint || before.StripeMm != StripeMm
                    || before.StripeEvery != StripeEvery || before.StripeDeg != StripeDeg))
                    c.Add("Side Zone: " + ZoneWord(before, len, 0) + " → " + ZoneWord(this, len, 0));
                // The Laid switch is reported only when one side or the other lays paving;
                // otherwise it has no visible effect.
                if (before.TrueSize != TrueSize && (HasPaving(before) || HasPaving(this)))
                    c.Add("Laid: " + LaidWord(before) + " → " + LaidWord(this));
            }
            else
            {
                if (before.Kerb != Kerb || before.KerbMm != KerbMm)
                    c.Add("Kerb: " + KerbWord(before, len) + " → " + KerbWord(this, len));
                if (before.Fill != Fill || before.Surface != Surface)
                    c.Add("Fill: " + FillWord(before) + " → " + FillWord(this));
                if (before.Tree != Tree)
                    c.Add("Tree: " + (string.IsNullOrEmpty(before.TreeName) ? "None" : before.TreeName)
                        + " → " + (string.IsNullOrEmpty(TreeName) ? "None" : TreeName));
                if (before.PathInside != PathInside || (HasPath(this)
                    && (before.PathType != PathType || before.PathEdges != PathEdges)))
                    c.Add("Path Inside: " + PathInsideWord(before) + " → " + PathInsideWord(this));
            }
            return c;
        }

        // ---------------------------------------------------------------- islands

        /// <summary>Reads any saved spelling of where the path lies as one of three
        /// words: Middle, OneSide or None.</summary>
        public static string PathWord(string s)
        {
            // Case and spaces are dropped before matching, so "Along the Middle", "middle" and
            // "AlongTheMiddle" all read as Middle. Anything unrecognised, null included, reads as
            // None.
            string k = (s ?? "").Trim().ToLowerInvariant().Replace(" ", "");
            return k == "middle" || k == "alongthemiddle" ? "Middle" : k == "oneside" || k == "alongoneside" ? "OneSide" : "None";
        }

        public static bool HasPath(CarParkType t) =>
            t != null && t.IsIsland && (t.PathInside == "Middle" || t.PathInside == "OneSide");

        /// <summary>What each strip word means, out loud — and which paving walks it.</summary>
        public static string PathInsideWord(CarParkType t)
        {
            // Returns the shared "None" word so that a type with no path reads the same as the
            // other pickers.
            if (!HasPath(t)) return CarParkType.SharedNone;
            var w = Walkways.WalkwayTypes.Resolve(Walkways.WalkwayTypes.Known,
                string.IsNullOrEmpty(t.PathType) ? "wkt-strip" : t.PathType);
            return (t.PathInside == "OneSide" ? "Along One Side" : "Along the Middle") + " · "
                + w.Name + " · " + (t.PathEdges == "Paved"
                                        ? "the whole strip paved"
                                        : "planted edges");
        }

        /// <summary>The width an island needs to carry its path, or 0 when it has none.</summary>
        public static double StripWithPath(CarParkType t, CarParkProfile p,
                                           IList<Walkways.WalkwayType> walkTypes = null,
                                           double stripMm = 0)
        {
            if (!HasPath(t)) return 0;
            var w = Walkways.WalkwayTypes.Resolve(walkTypes ?? Walkways.WalkwayTypes.Known,
                string.IsNullOrEmpty(t.PathType) ? "wkt-strip" : t.PathType);
            // The gap beside the path is the profile's walk_bumper when that is positive, and
            // otherwise WordMm, 600.
            double gap = p != null && p["walk_bumper"] > 0 ? p["walk_bumper"] : WordMm;
            // A path along one side with planted edges has a gap on the kerb side and one bank of
            // planting, which is at least as wide as the gap. Say gap 600, path 1200 and strip
            // 1500: 600 + 1200 + 1500 = 3300. In every other case the path sits between two gaps:
            // 1200 + 2×600 = 2400.
            if (t.PathInside == "OneSide" && t.PathEdges != "Paved")
            {
                // The strip width falls back from the caller's stripMm to the profile's strip_w,
                // then to 1500 mm.
                double strip = stripMm > 0 ? stripMm
                             : (p != null && p["strip_w"] > 0 ? p["strip_w"] : 1500);
                return gap + w.WidthOf(p) + Math.Max(gap, strip);
            }
            return w.WidthOf(p) + 2 * gap;
        }

        /// <summary>Saves on the spec, for each island fill, the strip width its path
        /// needs — so an island is never judged thinner than its path.</summary>
        public static void StripInto(CarParkSpec spec, IEnumerable<CarParkType> types,
                                     CarParkProfile p)
        {
            if (spec == null || types == null) return;
            var list = new List<CarParkType>(types);
            var strips = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Only fills that need a positive width are stored, so a fill whose island has no path
            // keeps no entry and the spec falls back to its own strip width.
            foreach (string sf in new[] { "Planting", "Paving", "Painted" })
            {
                CarParkType t = CarParkTypes.Resolve(list, null, "strip", sf);
                // spec.StripMm is handed on so the one-side case measures planting against the
                // spec's strip, not the profile's.
                double w = StripWithPath(t, p, stripMm: spec.StripMm);
                if (w > 0) strips[sf] = w;
            }
            spec.StripPaths = strips;
        }

        /// <summary>The spelling of a Line, shared by both pickers and the chat.</summary>
        public static string LinesWord(CarParkType t, Func<double, string> len) =>
            len(t.LineMm) + " " + (t.LineColour ?? "White").ToLowerInvariant() + " " +
            (t.Paint ?? "").ToLowerInvariant() + (t.LineClosed ? ", closed" : "");

        public static string MarkWord(CarParkType t) =>
            t.Mark == "Word" ? "Word \"" + t.Word + "\"" : t.Mark ?? "None";

        /// <summary>How a brief's wheel stop reads to an estimator.</summary>
        public static string StopWord(CarParkType t, Func<double, string> len) =>
            t.Stop ? (string.IsNullOrEmpty(t.StopItem)
                          ? "no item"
                          : (string.IsNullOrEmpty(t.StopName) ? "an item" : t.StopName)) + ", " + len(t.StopMm) + " from the head"
                   : "None";

        /// <summary>How a brief's border reads: where it runs, its paving, its width and,
        /// for a band around the bay, how it treats shared sides.</summary>
        public static string BorderWord(CarParkType t, Func<double, string> len) =>
            t.Border != "Head" && t.Border != "Around"
                ? "None"
                : ((t.Border == "Head" ? "Along the Head" : "Around the Bay")
                       + " · " + (string.IsNullOrEmpty(t.BorderName)
                                      ? "no paving chosen"
                                      : t.BorderName) + " · " + len(t.BorderMm)
                       + (t.Border == "Around" && SharedOf(t.BorderShared) != SharedCentred
                              ? " · shared sides: " + SharedWord(t.BorderShared) : ""));

        /// <summary>Whether a brief lays any paving: a surface or a border.</summary>
        public static bool HasPaving(CarParkType t) => t != null
            && (!string.IsNullOrEmpty(t.Surface) || t.Border == "Head" || t.Border == "Around");

        /// <summary>The Laid switch in words.</summary>
        public static string LaidWord(CarParkType t) =>
            t != null && t.TrueSize ? "Lay at True Size" : "As a Hatch";

        public static string ZoneWord(CarParkType t, Func<double, string> len, double profileMm)
        {
            if (t == null || !t.Zone) return "None";
            // A ZoneMm of 0 or less falls back to profileMm. If that is also 0, the width is left
            // out of the words.
            double d = t.ZoneMm > 0 ? t.ZoneMm : profileMm;
            string mark = t.ZoneMark == "Stripes"
                ? ((t.ZonePaint ?? "White").ToLowerInvariant() + " stripes")
                : t.ZoneMark == "Outline" ? "outline only" : "unmarked";
            return (d > 0 ? len(d) + " · " : "") +
                   (t.ZoneShare == "Share" ? "shared" : "each its own") +
                   (t.ZoneSide == "Right" ? "" : " · " + (t.ZoneSide ?? "").ToLowerInvariant()) +
                   " · " + mark;
        }

        public static string BuildUpWord(IList<KeyValuePair<string, double>> layers,
                                         Func<double, string> len = null)
        {
            // A null or empty layer list returns a fixed sentence, so callers never get an empty
            // string.
            if (layers == null || layers.Count == 0) return "no build-up on this variant";
            var parts = new List<string>();
            foreach (var l in layers)
                parts.Add((string.IsNullOrEmpty(l.Key) ? "a layer" : l.Key)
                          + (l.Value > 0 ? " " + (len != null ? len(l.Value) : Math.Round(l.Value).ToString(Inv)) : ""));
            return string.Join(" · ", parts);
        }

        // ----------------------------------------------------------- Side Zone

        /// <summary>Hands the accessible bay's Side Zone to the spec. A ZoneMm of -1
        /// stands for the profile's own zone width.</summary>
        public static void ZoneInto(CarParkSpec spec, IEnumerable<CarParkType> types)
        {
            if (spec == null || types == null) return;
            CarParkType t = null;
            // Only the type with Id cpt-bay-accessible feeds the spec. If it is absent, the spec's
            // Acc fields are left as they were.
            foreach (var x in types) if (x.Id == "cpt-bay-accessible") { t = x; break; }
            if (t == null) return;
            // A zone with no width of its own is sent as -1, which stands for the profile's zone
            // width, while 0 means there is no zone at all.
            spec.AccZoneMm = t.Zone ? (t.ZoneMm > 0 ? t.ZoneMm : -1) : 0;
            spec.AccZoneSide = string.IsNullOrEmpty(t.ZoneSide) ? "Right" : t.ZoneSide;
            // Any share word other than Own counts as shared, null included.
            spec.AccZoneShare = t.ZoneShare != CarParkType.SharedOwn;
            spec.AccZoneMark = string.IsNullOrEmpty(t.ZoneMark) ? "Stripes" : t.ZoneMark;
            // The spacing of 1 mm or less falls back to 500, which keeps the stripe count finite.
            spec.AccStripeEvery = t.StripeEvery > 1 ? t.StripeEvery : 500;
            spec.AccStripeDeg = t.StripeDeg;
            spec.AccStripeMm = t.StripeMm;
        }

        /// <summary>What a brief change means for a Save button's number — "move" when
        /// the hatch has to move, "look" when it only has to be drawn again.</summary>
        public static string ZoneChange(CarParkType before, CarParkType after)
        {
            // Only the accessible bay's zone is tracked here; for any other type, or a null side,
            // the result is "" and Save uses the plain used count.
            if (before == null || after == null || after.Id != "cpt-bay-accessible") return "";
            // Width, side, share or on/off all change where the hatch lies, so those come first
            // and win over the "look" changes below. Nulls take their default words so that null
            // and the default do not count as a change. Numbers are compared within 0.01 mm so
            // that rounding is ignored.
            if (before.Zone != after.Zone || Math.Abs(before.ZoneMm - after.ZoneMm) > 0.01
                || (before.ZoneSide ?? "Right") != (after.ZoneSide ?? "Right")
                || (before.ZoneShare ?? "Share") != (after.ZoneShare ?? "Share"))
                return "move";
            if ((before.ZoneMark ?? "Stripes") != (after.ZoneMark ?? "Stripes")
                || (before.ZonePaint ?? "White") != (after.ZonePaint ?? "White")
                || Math.Abs(before.StripeMm - after.StripeMm) > 0.01
                || Math.Abs(before.StripeEvery - after.StripeEvery) > 0.01
                || Math.Abs(before.StripeDeg - after.StripeDeg) > 0.01)
                return "look";
            return "";
        }

        /// <summary>Save's label, said plainly — how many rows it re-lays, or how many
        /// zones or items it redraws.</summary>
        public static string SaveWord(string zoneChange, bool onlyZone,
                                      int rows, int zones, int used, string nounOne, string nounMany)
        {
            // "move" only names rows when there are rows to re-lay; otherwise it falls through to
            // the redraw count.
            if (zoneChange == "move" && rows > 0)
                return "Save · Re-Lays " + rows + (rows == 1 ? " Row" : " Rows");
            if (zoneChange == "look" && onlyZone && zones > 0)
                return "Save · Redraws " + zones + (zones == 1 ? " Zone" : " Zones");
            // With no items in use the label is just "Save".
            return used <= 0 ? "Save" : "Save · Redraws " + used + " " + (used == 1 ? nounOne : nounMany);
        }

        /// <summary>Which paving a border brief draws, if any — a surface on the brief,
        /// or a band that reaches clear of the line.</summary>
        public static string PavingWord(CarParkType t, Func<double, string> len,
                                        double bandMm = 0)
        {
            if (!HasPaving(t)) return "None";
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(t.Surface))
                parts.Add(string.IsNullOrEmpty(t.SurfaceName) ? "a paving" : t.SurfaceName);
            if (t.Border == "Head" || t.Border == "Around")
                parts.Add("border " + (t.Border == "Head" ? "Along the Head" : "Around the Bay")
                          + " " + len(bandMm > 0 ? bandMm : t.BorderMm));
            if (t.TrueSize) parts.Add("true size");
            return string.Join(" · ", parts);
        }

        public static string KerbWord(CarParkType t, Func<double, string> len) =>
            t.Kerb == "Upstand" ? "Upstand " + len(t.KerbMm) : t.Kerb ?? "None";

        public static string FillWord(CarParkType t) =>
            t.Fill == "Paving" ? "Paving" + (string.IsNullOrEmpty(t.SurfaceName) ? "" : " · " + t.SurfaceName)
                : t.Fill ?? "Planting";
    }

    /// <summary>The box a Wheel Stop occupies, in millimetres, with the built-ins'
    /// advertised size as its default.</summary>
    public sealed class CarParkStopSize
    {
        /// <summary>Whether the size comes from the item itself.</summary>
        public bool FromItem;

        public double L = CarParkType.StopL;   // along the bay's head
        public double W = CarParkType.StopW;   // across the pitch
        public double H = CarParkType.StopH;   // how far it stands off its base

        public string Material = "";
        public string Colour = "";
    }
}
