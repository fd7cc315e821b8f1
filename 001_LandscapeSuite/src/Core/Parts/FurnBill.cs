/*
 * Keeps each furniture size's bill of footing concrete and impact-area surfacing as a short
 * semicolon text, and builds the problem rows for that size. FurnBill parses the text into a Bill,
 * merges counts of equal rounded footings, adds or scales bills and writes them back in a fixed
 * order. It also turns a size row's bill into its concrete and impact BOQ lines. FurnLevel maps
 * drawing scales and stored codes to a detail level and says whether drawn blocks are stale.
 * FurnRows builds the rows for out-of-date detail, short roots and surface fixings on soft ground,
 * and reads FK: tags to leave kept pieces out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Parts {

// What the shelf counts of itself, in one line it keeps on the size row: "f:AxBxC=N;f:…;i=3.2" —
// N footings per distinct A x B x C mm, and i= the impact area for the whole size.
public static class FurnBill {
/// <summary>
/// Used as the KeySuffix of the two BOQ lines that Lines adds.
/// </summary>
public const string ConcreteSuffix = "|footing";
public const string ImpactSuffix = "|impact";
public const string ConcreteWords = "Footing Concrete";
public const string ImpactWords = "Impact Area Surfacing (EN 1177)";

/// <summary>
/// Rounds to whole millimetres before formatting, with Math.Round's default round-half-to-even:
/// 449.6 gives "450", 450.5 gives "450" and 451.5 gives "452".
/// </summary>
private static string Mm(double v) => Math.Round(v).ToString("0", Inv);

// ---- reading and writing -------------------------------------------------------------------------
public static Bill Parse(string text) {
    // Null or blank text gives an empty bill. Each "f:" entry goes through One, so repeated keys
    // merge: "f:450x450x600=2;f:450x450x600=3;i=3.2" reads as one footing with N = 5 and Impact
    // 3.2. Malformed entries are skipped.
    var b = new Bill();
    foreach (var raw in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
        var r = raw.Trim();
        if (r.StartsWith("f:", StringComparison.Ordinal)) {
            // Needs exactly one '=', so "f:1x2x3=4=5" is dropped.
            var kv = r.Substring(2).Split('=');
            if (kv.Length != 2) continue;
            var dims = kv[0].Split('x');
            // Dimensions may carry decimals; One rounds them, so "450.4x450x600" joins the
            // 450x450x600 count.
            if (dims.Length == 3 && double.TryParse(dims[0], NumberStyles.Float, Inv, out var a)
                && double.TryParse(dims[1], NumberStyles.Float, Inv, out var bb)
                && double.TryParse(dims[2], NumberStyles.Float, Inv, out var c)
                && int.TryParse(kv[1], NumberStyles.Integer, Inv, out var n) && n > 0)
                One(b, a, bb, c, n);
        } else if (r.StartsWith("i=", StringComparison.Ordinal)
            && double.TryParse(r.Substring(2), NumberStyles.Float, Inv, out var imp) && imp > 0)
            b.Impact += imp;
        // anything else is ignored
    }
    return b;
}

/// <summary>
/// Footings are sorted ordinally by key, so the same bill always writes the same text whatever
/// order it was built in. Note that "1000x…" sorts before "450x…". Impact keeps at most six
/// decimals and is left out when not positive.
/// </summary>
public static string Text(Bill b) {
    if (b == null || b.Empty) return "";
    var parts = b.Footings.OrderBy(f => f.Key, StringComparer.Ordinal)
        .Select(f => "f:" + f.Key + "=" + f.N.ToString(Inv)).ToList();
    if (b.Impact > 0) parts.Add("i=" + b.Impact.ToString("0.######", Inv));
    return string.Join(";", parts.ToArray());
}

// ---- bill building -------------------------------------------------------------------------------
public static void One(Bill b, double a, double bb, double c, int n) {
    // The !(x > 0) form turns away zero, negatives and NaN alike, so "f:NaNx1x1=2" adds nothing.
    if (b == null || n <= 0 || !(a > 0) || !(bb > 0) || !(c > 0)) return;
    // Built exactly as FootingCount.Key is, so the lookup compares rounded keys with rounded keys.
    var key = Mm(a) + "x" + Mm(bb) + "x" + Mm(c);
    var f = b.Footings.FirstOrDefault(x => x.Key == key);
    if (f == null) b.Footings.Add(new FootingCount { A = Math.Round(a), B = Math.Round(bb), C = Math.Round(c), N = n });
    else f.N += n;
}

/// <summary>
/// Multiplies only the impact area by k2; footings are kept as they are. Text is returned unchanged
/// when k2 is 1 or there is no impact. Otherwise it is rewritten through Text, which also merges
/// and sorts the footings: "i=2" with k2 = 4 gives "i=8".
/// </summary>
public static string ScaledImpact(string text, double k2) {
    if (string.IsNullOrEmpty(text) || k2 == 1) return text ?? "";
    var b = Parse(text);
    if (!(b.Impact > 0)) return text;
    b.Impact *= k2;
    return Text(b);
}

// two bills summed by one key
public static string Add(string a, string b) {
    // An empty side returns the other text as given, without parsing or normalising it.
    if (string.IsNullOrEmpty(a)) return b ?? "";
    if (string.IsNullOrEmpty(b)) return a;
    var x = Parse(a);
    var y = Parse(b);
    // Folds b's footings into a's through One, so equal keys sum: "f:450x450x600=2" plus
    // "f:450x450x600=3;i=1" gives "f:450x450x600=5;i=1".
    foreach (var f in y.Footings) One(x, f.A, f.B, f.C, f.N);
    x.Impact += y.Impact;
    return Text(x);
}

/// <summary>
/// A root fixing adds one square footing of FootWMm by FootWMm by FootDepthMm per root, at least
/// one. A surface fixing adds Pads footings of PadL × PadW × PadD. Any other way, or missing sizes,
/// adds nothing.
/// </summary>
public static void Piece(Bill b, Footing f, int roots) {
    if (b == null || f == null) return;
    if (f.Way == FixWay.Root && f.FootWMm > 0 && f.FootDepthMm > 0)
        One(b, f.FootWMm, f.FootWMm, f.FootDepthMm, Math.Max(1, roots));
    else if (f.Way == FixWay.Surface && f.Pads > 0)
        One(b, f.PadL, f.PadW, f.PadD, f.Pads);
}

// how many root pits go with one piece: its fixing slot's count of parts
public static int RootsOf(PartLayout lay, Construction c) {
    var slot = Footings.FixSlotOf(c);
    if (lay == null || slot == null) return 1;
    // Slot ids match case-insensitively. The result is at least 1 even when no layout, no fixing
    // slot or no matching part is found.
    var n = lay.Parts.Count(p => string.Equals(p.Slot, slot.Id, StringComparison.OrdinalIgnoreCase));
    return Math.Max(1, n);
}

// the item slot's FH number and, where an impact kind is picked, the impact slot's IA number; 0 otherwise
public static void PlayOf(Construction c, out double fallMm, out double impactMm) {
    // Both outputs are zeroed first, so every early return leaves 0 and 0.
    fallMm = impactMm = 0;
    if (c == null || c.IsEmpty) return;
    var shelf = c.ShelfDef;
    if (shelf == null) return;
    var item = shelf.Slot("item");
    // The fall height is read only when the item slot defines an FH box.
    if (item != null && item.Num("FH") != null) fallMm = c.Num("item", "FH");
    if (shelf.Slot("impact") != null) {
        var kind = c.KindOf("impact");
        // A kind whose form is None counts as no surfacing, so impactMm stays 0.
        if (kind != null && !kind.IsNone) impactMm = c.Num("impact", "IA");
    }
}

// the size's concrete, grouped like a schedule — «5 × 450 × 450 × 600, 3 × …», biggest group first;
// the unit is left off in feet
public static string ConcreteLineWords(Bill b) {
    // With no footings the line is just the heading words.
    if (b == null || b.Footings.Count == 0) return ConcreteWords;
    // Groups are ordered by count, largest first, and ties keep their bill order. Counts 3 and 5
    // give "Footing Concrete · 5 × …, 3 × …", followed by the unit unless the units are imperial.
    return ConcreteWords + " · " + string.Join(", ", b.Footings.OrderByDescending(f => f.N).Select(f =>
        f.N.ToString(Inv) + " × " + MadeUnits.Plain(f.A) + " × " + MadeUnits.Plain(f.B) + " × " + MadeUnits.Plain(f.C)).ToArray())
        + (MadeUnits.Imperial() ? "" : " " + MadeUnits.Unit());
}

// ---- the BOQ: the two lines a size's bill adds ------------------------------------------------------
public static void Lines(CountRow c, List<PlantBeds.BoqLine> o) {
    if (c == null || o == null || string.IsNullOrEmpty(c.FurnBill)) return;
    var b = Parse(c.FurnBill);
    // The volume sums A·B·C/1e9·N in m³, converts it with BillUnits and rounds to three decimals.
    // A total that rounds to 0 adds no concrete line.
    var m3 = Math.Round(BillUnits.VolFromM3(b.ConcreteM3), 3);
    if (m3 > 0) o.Add(new PlantBeds.BoqLine { KeySuffix = ConcreteSuffix, Unit = BillUnits.VolWord(),
        Qty = m3, Words = ConcreteLineWords(b) });
    // The impact area is converted and rounded to two decimals. It is added only when positive.
    if (b.Impact > 0) o.Add(new PlantBeds.BoqLine { KeySuffix = ImpactSuffix, Unit = BillUnits.AreaWord(),
        Qty = Math.Round(BillUnits.Area(b.Impact), 2), Words = ImpactWords });
}

/// <summary>
/// Every number in the bill text uses the invariant culture, so a decimal point is always '.'
/// whatever the machine's locale.
/// </summary>
private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

/// <summary>
/// One group of equal footings: A, B and C in whole millimetres and N of them.
/// </summary>
public sealed class FootingCount {
    public double A;
    public double B;
    public double C;
    public int N;
    public string Key => Mm(A) + "x" + Mm(B) + "x" + Mm(C);
    /// <summary>
    /// Cubic millimetres over 1e9 give m³: 450 × 450 × 600 with N = 2 is 0.243.
    /// </summary>
    public double M3 => A * B * C / 1e9 * N;
}

public sealed class Bill {
    public double Impact;
    public double ConcreteM3 => Footings.Sum(f => f.M3);
    /// <summary>
    /// A bill with no footings and no positive impact writes as "".
    /// </summary>
    public bool Empty => Footings.Count == 0 && !(Impact > 0);
    public List<FootingCount> Footings = new List<FootingCount>();
}
}

/// <summary>
/// Maps between detail levels, their stored codes and their words.
/// </summary>
public static class FurnLevel {

// ---- the detail level the blocks are drawn at ------------------------------------------------------
public static PartLevel Of(double denominator) => FromCode(KerbLevel.Of(denominator));

/// <summary>
/// Any level other than coarse or fine is stored as "medium".
/// </summary>
public static string Code(PartLevel l) {
    switch (l) { case PartLevel.Coarse: return "coarse"; case PartLevel.Fine: return "fine"; default: return "medium"; }
}

/// <summary>
/// Case-insensitive, and null or unknown codes read as Medium, so Code and FromCode round-trip.
/// </summary>
public static PartLevel FromCode(string code) {
    if (string.Equals(code, "coarse", StringComparison.OrdinalIgnoreCase)) return PartLevel.Coarse;
    if (string.Equals(code, "fine", StringComparison.OrdinalIgnoreCase)) return PartLevel.Fine;
    return PartLevel.Medium;
}

// the level's word, as the kerbs word it, and the level's description with its scale
public static string Word(PartLevel l) => KerbLevel.Word(Code(l));
public static string Words(PartLevel l, double denominator) {
    // The scale is shown only for a positive denominator, rounded: 499.6 gives " at 1:500".
    var s = denominator > 0 ? " at 1:" + Math.Round(denominator).ToString("0", CultureInfo.InvariantCulture) : "";
    switch (l) {
        case PartLevel.Coarse: return "Coarse" + s + ": the outline only";
        case PartLevel.Fine: return "Fine" + s + ": every part, every slat, the fixing dashed below";
        default: return "Medium" + s + ": the outline, the seat edge and the main parts";
    }
}

// the level the drawn blocks carry against the one drawn now; sizes drawn before detail levels carry
// none, and read stale unless the level is medium and the size has no parts
public static bool Stale(string drawn, PartLevel now, bool sizeHasParts) {
    // Blocks with no stored level count as medium with no parts. With now Medium they are stale
    // only when sizeHasParts is true. With a stored code, "FINE" against Fine is not stale.
    if (string.IsNullOrEmpty(drawn)) return now != PartLevel.Medium || sizeHasParts;
    return FromCode(drawn) != now;
}

public static string DrawnWord(string drawn)
    => string.IsNullOrEmpty(drawn) ? "drawn before detail levels" : "drawn " + Word(FromCode(drawn));
}

public static class FurnRows {
// the problem rows this producer raises: one per finding, on out-of-date detail, short roots and
// surface fixings on soft ground
public const string Producer = "sizes";
/// <summary>
/// Row keys take the file path after these prefixes, so each path gets one row of each kind.
/// </summary>
public const string KeyDetail = "sizes:detail";
public const string KeyRoot = "sizes:fixroot";
public const string KeySoft = "sizes:fixsoft";

static string N(int n) => n.ToString(CultureInfo.InvariantCulture);

/// <summary>
/// A null list gives "", and null or empty handles are dropped before the comma join, which the
/// door strings carry.
/// </summary>
static string Join(IEnumerable<string> h) => string.Join(",", (h ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).ToArray());

/// <summary>
/// One stale size: how many pieces are placed, the level stored on them and their handles.
/// </summary>
public sealed class LevelStale {
    public int Placed;
    public string ItemId = "";
    public string ItemName = "";
    public string SizeId = "";
    public string SizeWords = "";
    public string Drawn = "";          // the level it is drawn at ("" = before detail levels)
    public List<string> Handles = new List<string>();
}

/// <summary>
/// Returns null when nothing is stale. Piece counts are summed over sizes, so sizes with 3 and 4
/// placed read "2 sizes, 7 pieces". The row's Show door carries every size's handles, each line
/// only its own.
/// </summary>
public static Problem DetailRow(string path, PartLevel now, double den, IList<LevelStale> stale) {
    if (stale == null || stale.Count == 0) return null;
    var pieces = stale.Sum(s => s.Placed);
    return new Problem {
        Producer = Producer, Family = "style", Key = "sizes:detail:" + path, Sev = Severity.Decide,
        Rank = 50, Icon = "≡", Subject = "Detail Level Out of Date",
        What = stale.Count == 1 ? "1 furniture size drawn at another scale" : N(stale.Count) + " furniture sizes drawn at another scale",
        Text = "Detail Level Out of Date · " + N(stale.Count) + (stale.Count == 1 ? " size" : " sizes") + ", " + N(pieces) + (pieces == 1 ? " piece" : " pieces")
            + " — the drawing reads " + FurnLevel.Words(now, den) + " now. Redraw draws " + (stale.Count == 1 ? "its block" : "their blocks")
            + " so, in place: nothing moves, the pieces are counted the same either way, one Ctrl+Z (LSDETAIL).",
        Fix = "Redraw", FixWord = "Redraw", FixDoor = Producer + ":detail", Go = "Show", Door = Producer + ":detailshow:" + Join(stale.SelectMany(s => s.Handles)),
        Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File, Times = pieces,
        Lines = stale.Select(s => new ProblemLine {
            Text = (s.ItemName + " " + s.SizeWords).Trim() + " · " + N(s.Placed) + (s.Placed == 1 ? " piece" : " pieces"),
            Detail = FurnLevel.DrawnWord(s.Drawn) + ", now " + FurnLevel.Word(now),
            Word = "Show", Door = Producer + ":detailshow:" + Join(s.Handles)
        }).ToList()
    };
}

/// <summary>
/// One piece that raised a fixing finding, with its footing, the ground under it and its handle.
/// </summary>
public sealed class FixFinding {
    public Footing Footing;
    public Ground Ground;
    public string ItemId = "";
    public string ItemName = "";
    public string SizeWords = "";
    public string Handle = "";
}

/// <summary>
/// Reads Footing.RootMm of every finding, so each must carry a footing; SoftRow accepts a missing
/// one. The summary names only the first finding and counts the rest as "and N more".
/// </summary>
public static Problem RootRow(string path, IList<FixFinding> found) {
    if (found == null || found.Count == 0) return null;
    // The row-level doors act on every piece's handle at once. The "root|" keep word is the one
    // RaisesRoot later checks through Keeps.
    var pieces = Join(found.Select(f => f.Handle));
    var f0 = found[0];
    // The limit shown is a third of the root. Each line's detail gives the extended root as root ×
    // 1.5 and its footing as root × 2.25: a 600 root reads "> 200", root 900, footing 1350.
    var what = (f0.ItemName + " " + f0.SizeWords).Trim() + " on " + (f0.Ground == null || f0.Ground.Where.Length == 0 ? "its paving" : f0.Ground.Where)
        + " (" + (f0.Ground == null ? "" : f0.Ground.PavingBedWords) + " > " + Footings.Mm(f0.Footing.RootMm / 3) + ")";
    return new Problem {
        Producer = Producer, Family = "style", Key = KeyRoot + ":" + path, Sev = Severity.Decide,
        Rank = 51, Icon = "≡", Subject = "Root Too Short for Its Paving",
        What = found.Count == 1 ? "1 piece" : N(found.Count) + " pieces",
        Text = "Root Too Short for Its Paving · " + N(found.Count) + " — " + what + (found.Count > 1 ? " and " + N(found.Count - 1) + " more" : "")
            + ": the paving and its bed are deeper than a third of the root. Use the Extended Root gives " + (found.Count == 1 ? "the piece" : "them")
            + " the root × 1.5 and its footing (LSFIXEXTEND, one Ctrl+Z); Keep As Is leaves " + (found.Count == 1 ? "it" : "them") + " so (LSFIXKEEP).",
        Fix = "Use the Extended Root", FixWord = "Use the Extended Root", FixDoor = Producer + ":fixext:" + pieces,
        Fix2Word = "Keep As Is", Fix2Door = Producer + ":fixkeep:root|" + pieces, Fix2Tip = "the standard root stays; the row goes for these pieces",
        Go = "Show", Door = Producer + ":fixshow:" + pieces,
        Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File, Times = found.Count,
        Lines = found.Select(f => new ProblemLine {
            Text = (f.ItemName + " " + f.SizeWords).Trim() + " on " + (f.Ground == null || f.Ground.Where.Length == 0 ? "its paving" : f.Ground.Where),
            Detail = (f.Ground == null ? "" : f.Ground.PavingBedWords) + " > " + Footings.Mm(f.Footing.RootMm / 3) + ": the extended root "
                + Footings.Mm(f.Footing.RootMm * 1.5) + ", footing " + Footings.Mm(f.Footing.RootMm * 1.5 * 1.5) + " deep",
            Word = "Use the Extended Root", Door = Producer + ":fixext:" + f.Handle, Word2 = "Show", Door2 = Producer + ":fixshow:" + f.Handle,
            Word3 = "Keep As Is", Door3 = Producer + ":fixkeep:root|" + f.Handle
        }).ToList()
    };
}

// a surface fixing on soft ground
public static Problem SoftRow(string path, IList<FixFinding> found) {
    if (found == null || found.Count == 0) return null;
    var pieces = Join(found.Select(f => f.Handle));
    // Groups findings by item-and-size words plus ground name joined by '|'. The summary names the
    // first group and counts the rest: 3 benches on one lawn and 2 bins elsewhere read "3 × …
    // stand on …, and 2 more".
    var groups = found.GroupBy(f => (f.ItemName + " " + f.SizeWords).Trim() + "|" + (f.Ground == null ? "" : f.Ground.Where)).ToList();
    var what = N(groups[0].Count()) + " × " + groups[0].Key.Split('|')[0] + " stand on " + (groups[0].Key.Split('|')[1].Length > 0 ? groups[0].Key.Split('|')[1] : "a planting bed or a lawn")
        + " (not on a paved area)";
    return new Problem {
        Producer = Producer, Family = "style", Key = KeySoft + ":" + path, Sev = Severity.Decide,
        Rank = 51, Icon = "≡", Subject = "Surface Fixing on Soft Ground",
        What = found.Count == 1 ? "1 piece" : N(found.Count) + " pieces",
        Text = "Surface Fixing on Soft Ground · " + N(found.Count) + " — " + what + (groups.Count > 1 ? ", and " + N(found.Count - groups[0].Count()) + " more" : "")
            + ": a surface-bolted piece needs a slab to bolt to. Change Fixing gives " + (found.Count == 1 ? "the piece" : "them")
            + " another of its size's fixings (LSFIXCHANGE, one Ctrl+Z); Keep As Is leaves " + (found.Count == 1 ? "it" : "them") + " on pads (LSFIXKEEP).",
        Fix = "Change Fixing", FixWord = "Change Fixing", FixDoor = Producer + ":fixchange:" + pieces,
        Fix2Word = "Keep As Is", Fix2Door = Producer + ":fixkeep:soft|" + pieces, Fix2Tip = "they stay surface bolted on pads; the row goes for these pieces",
        Go = "Show", Door = Producer + ":fixshow:" + pieces,
        Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File, Times = found.Count,
        Lines = found.Select(f => new ProblemLine {
            Text = (f.ItemName + " " + f.SizeWords).Trim() + " on " + (f.Ground == null || f.Ground.Where.Length == 0 ? "a planting bed or a lawn" : f.Ground.Where),
            Detail = f.Footing == null ? "" : f.Footing.KindName + " · no slab under it",
            Word = "Show", Door = Producer + ":fixshow:" + f.Handle,
            Word2 = "Change Fixing", Door2 = Producer + ":fixchange:" + f.Handle,
            Word3 = "Keep As Is", Door3 = Producer + ":fixkeep:soft|" + f.Handle
        }).ToList()
    };
}

// whether a piece raises a finding: a root fixing that needs the extended root and has not got it, or a
// surface fixing on soft ground — unless the piece keeps that way as it is
public static bool RaisesRoot(Footing f, Ground g, IList<string> tags) {
    // Only a root fixing that needs the extended root and has not got it, with ground known, can
    // raise. An FK: tag naming "root" silences it.
    if (f == null || g == null || f.Way != FixWay.Root || !f.NeedsExtended || f.Extended) return false;
    return !Keeps(tags, "root");
}

public static bool RaisesSoft(Footing f, Ground g, IList<string> tags) {
    // Only a surface fixing on soft ground raises, unless an FK: tag names "soft".
    if (f == null || g == null || f.Way != FixWay.Surface || !f.OnSoft) return false;
    return !Keeps(tags, "soft");
}

// whether the piece's FK: tag names this keep
public static bool Keeps(IList<string> tags, string what) {
    var keep = SizeStamp.TagOf(tags, "FK:");
    if (string.IsNullOrEmpty(keep)) return false;
    // The FK: value is a comma list matched trimmed and case-insensitively: "Root, soft" keeps
    // both.
    return keep.Split(',').Any(x => string.Equals(x.Trim(), what, StringComparison.OrdinalIgnoreCase));
}

// adds a keep, leaving the others
public static string KeepWith(IList<string> tags, string what) {
    // Returns only the new list text. Empty entries are dropped, and a word already present in any
    // case is not added again: "root" with "ROOT" stays "root", while "root" with "soft" gives
    // "root,soft".
    var xs = (SizeStamp.TagOf(tags, "FK:") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    if (!xs.Any(x => string.Equals(x, what, StringComparison.OrdinalIgnoreCase))) xs.Add(what);
    return string.Join(",", xs.ToArray());
}
}
}
