using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Placing
{

// The bed (Fill). Placed on the whole bed, or filling a boundary your way. The area's own
// values are the plant (Pick), the gap, the arrangement, the mix, the spread and the seed.
// Its spacing isn't — it follows the one set at the top, so switching plants can't orphan it.
public sealed class FillValues : WayValues
{
    public const double DefaultGapMm = 500.0;
    public const int DefaultSeed = 1234;

    private FillPick   _pick;
    private double     _gapMm = DefaultGapMm;
    private double     _setbackMm;          // millimetres off the edge, when typed
    private bool       _setbackTyped;       // set me back by this, or to a quarter of my spacing
    private FillGrid   _grid;
    private FillRows   _rows;
    private List<MixShare> _mix = new List<MixShare>();
    private string     _spread = "drifts";
    private int        _seed   = DefaultSeed;
    private PlantDensity.Lattice _lat;
    private bool       _touch;
    private bool       _overhang;
    private double     _mm;
    private bool       _card;

    public FillPick Pick { get { return _pick; } }
    public double   GapMm { get { return _gapMm; } }
    public FillGrid Grid { get { return _grid; } }
    public FillRows Rows { get { return _rows; } }

    // From the edge: what I've typed, else a quarter of my spacing
    public double SetBackMm { get { return _setbackTyped ? _setbackMm : SpacingMm * EdgeShare; } }

    public bool TouchingRows { get { return _grid != FillGrid.Natural; } }

    public bool SetBackTyped { get { return _setbackTyped; } }
    public List<MixShare> Mix { get { return _mix; } }
    public bool IsMix { get { return _mix.Count > 1; } }
    public string Spread { get { return _spread; } }
    public int    Seed { get { return _seed; } }
    public const double EdgeShare = 0.25;             // the share of my spacing, as a set back

    /// <summary>
    /// Setting the same plant again raises nothing, so listeners only hear of real changes.
    /// </summary>
    public void SetPick(FillPick p)
    {
        if (p == _pick) return;
        _pick = p;
        Raise("pick");
    }
    public void SetGap(double mm)
    {
        // The negated test also turns away NaN as well as negative gaps. A change smaller than
        // 1e-9 mm counts as no change.
        if (!(mm >= 0) || Math.Abs(mm - _gapMm) < 1e-9) return;
        _gapMm = mm;
        Raise("gap");
    }
    public void SetRows(FillRows r)
    {
        if (r == _rows) return;
        _rows = r;
        Raise("rows");
    }
    public void SetSeed(int seed)
    {
        if (seed == _seed) return;
        _seed = seed;
        Raise("seed");
    }
    public void SetSpread(string spread)
    {
        string s = FillEngine.Spreads.Contains(spread ?? "") ? spread : "drifts";
        if (s == _spread) return;
        _spread = s;
        Raise("spread");
    }
    public void SetGrid(FillGrid g)
    {
        if (g == _grid) return;
        _grid = g;
        // Square gets the square lattice. Every other grid, Natural included, gets the offset
        // lattice.
        var l = g == FillGrid.Square ? PlantDensity.Lattice.Square : PlantDensity.Lattice.Staggered;
        if (l != Lattice) SetLattice(l);
        Raise("grid");
    }
    public void SetSetBack(double mm)
    {
        // A negative value means nothing is typed. The set back then falls back to a quarter of
        // the spacing, so a 400 mm spacing sits 100 mm in from the edge.
        bool typed = mm >= 0;
        if (typed == _setbackTyped && (!typed || Math.Abs(mm - _setbackMm) < 1e-9)) return;
        _setbackTyped = typed;
        _setbackMm    = typed ? mm : 0;
        Raise("setback");
    }
    public void SetMix(IEnumerable<MixShare> mix)
    {
        // Entries are copied, and any null or unnamed ones are dropped, so the caller's list can't
        // change this mix afterwards.
        _mix = (mix ?? Enumerable.Empty<MixShare>()).Where(m => m != null && !string.IsNullOrEmpty(m.Id))
            .Select(m => new MixShare { Id = m.Id, Share = m.Share, Locked = m.Locked }).ToList();
        Raise("mix");
    }

    // The plant that opened the command leads the mix — at all times after. If it arrives
    // late (picking began before the place form was live), it joins, whatever shares the
    // mix came with (a project's remembered mix, a clump's one) — the tab is where it leads.
    public void Anchor(string typeKey)
    {
        if (string.IsNullOrEmpty(typeKey)) return;
        // This is a no-op when the plant already leads. Anchor raises no change of its own.
        if (_mix.Count == 0 || _mix[0].Id != typeKey)
        {
            _mix.RemoveAll(m => m.Id == typeKey);
            // The plant comes out of any later place first, so it never appears twice.
            _mix.Insert(0, new MixShare { Id = typeKey, Share = _mix.Count == 0 ? 100 : 0 });
            if (_mix.Count == 1) _mix[0].Share = 100;
            else LayMix.SetShare(_mix, 0, Math.Max(_mix[0].Share, 100 / _mix.Count));
        }
    }
    public void AddToMix(string typeKey)
    {
        // A plant already in the mix is not added again.
        if (string.IsNullOrEmpty(typeKey) || _mix.Any(m => m.Id == typeKey)) return;
        _mix.Add(new MixShare { Id = typeKey, Share = 0 });
        // The newcomer asks for an even share, so a fourth kind asks for 25, and LayMix.SetShare
        // takes it from the others.
        LayMix.SetShare(_mix, _mix.Count - 1, 100 / _mix.Count);
        Raise("mix");
    }
    public void RemoveFromMix(string typeKey)
    {
        int i = _mix.FindIndex(m => m.Id == typeKey);
        // Index 0 is never removed, so the lead survives every removal.
        if (i <= 0) return;                           // off, or the plant that leads
        _mix.RemoveAt(i);
        // A lone plant left behind takes the whole bed and can't stay locked.
        if (_mix.Count == 1) { _mix[0].Share = 100; _mix[0].Locked = false; }
        else VariantColours.Rebalance(_mix, -1);
        Raise("mix");
    }
    public void SetShare(string typeKey, int pct)
    {
        int i = _mix.FindIndex(m => m.Id == typeKey);
        if (i < 0) return;
        LayMix.SetShare(_mix, i, pct);
        Raise("mix");
    }
    public void SetLocked(string typeKey, bool on)
    {
        MixShare m = _mix.FirstOrDefault(x => x.Id == typeKey);
        if (m == null || m.Locked == on) return;
        m.Locked = on;
        Raise("mix");
    }

    // A mix reads back off a single setting — "Code=41;Code=41" — so it survives with the
    // plant, the project, and back.
    public static string WriteMix(IList<MixShare> mix)
    {
        // In an id, ";" becomes "," and "=" becomes ":", so the text splits back on the same
        // marks. For example, "A=60;B=40!" holds B locked at 40.
        return string.Join(";", (mix ?? new List<MixShare>()).Select(
            m => m.Id.Replace(";", ",").Replace("=", ":")
                 + "=" + m.Share.ToString(CultureInfo.InvariantCulture) + (m.Locked ? "!" : "")).ToArray());
    }
    public static List<MixShare> ReadMix(string text)
    {
        var outList = new List<MixShare>();
        foreach (string part in (text ?? "").Split(';'))
        {
            // The last "=" is the split, and an entry with no id before it is skipped.
            int eq = part.LastIndexOf('=');
            if (eq <= 0) continue;
            string tail = part.Substring(eq + 1).Trim();
            bool locked = tail.EndsWith("!", StringComparison.Ordinal);
            // Entries whose share isn't a whole number are dropped. Shares are clamped to 0–100.
            if (int.TryParse(tail.TrimEnd('!'), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int pct))
                outList.Add(new MixShare { Id = part.Substring(0, eq).Trim(),
                    Share = Math.Max(0, Math.Min(100, pct)), Locked = locked });
        }
        return outList;
    }

    // This project's own mix of a plant — kept under this project's settings, beside
    // the gap, the rows and the seed. Null when it has none, the lead not matching.
    public const string MixPrefix = "pj_place_mix_";
    public static List<MixShare> KeptMix(string typeKey)
    {
        if (string.IsNullOrEmpty(typeKey)) return null;
        try
        {
            List<MixShare> m = ReadMix(Db.GetSetting(MixPrefix + typeKey));
            // A mix of one, or one led by another plant, counts as none.
            return m.Count > 1 && m[0].Id == typeKey ? m : null;
        }
        catch (Exception ex) { Fault.Note("FillValues.KeptMix — the project's mix was not read", ex); return null; }
    }
    public static void KeepMix(string typeKey, IList<MixShare> mix)
    {
        if (string.IsNullOrEmpty(typeKey) || mix == null) return;
        try
        {
            // Nothing kept while it is only this plant, until it is a mix.
            Db.SetSettingIfChanged(MixPrefix + typeKey, mix.Count > 1 ? WriteMix(mix) : "");
        }
        catch (Exception ex) { Fault.Note("FillValues.KeepMix — the mix was not kept on the project", ex); }
    }

    public PlantDensity.Lattice Lattice { get { return _lat; } }
    public bool   Touching { get { return _touch; } }
    public bool   Overhang { get { return _overhang; } }
    public double SpacingMm { get { return _mm; } }

    public void SetLattice(PlantDensity.Lattice l)
    {
        if (l == _lat) return;
        _lat = l;
        Raise("lattice");
    }
    public void SetTouching(bool on)
    {
        if (on == _touch) return;
        _touch = on;
        // Touching and card can't both be on.
        if (on) _card = false;
        Raise("touch");
    }
    public FillClose Close
    {
        // Touch wins over card, and with neither on the spacing is the typed one.
        get { return _touch ? FillClose.Touch : (_card ? FillClose.Card : FillClose.Typed); }
    }
    public void SetClose(FillClose c)
    {
        if (c == Close) return;
        // Exactly one of the three ways is left on.
        _touch = c == FillClose.Touch;
        _card  = c == FillClose.Card;
        Raise("touch");
    }
    public void SetOverhang(bool on)
    {
        if (on == _overhang) return;
        _overhang = on;
        Raise("overhang");
    }
    public void SetSpacing(double mm)
    {
        // Nonpositive and NaN spacings are refused.
        if (!(mm > 0) || Math.Abs(mm - _mm) < 1e-9) return;
        _mm = mm;
        Raise("spacing");
    }

    // Takes the spacing set at the top, without raising a change
    public void Follow(double mm)
    {
        // Nonpositive values are ignored, and nothing is raised, so following the top spacing
        // doesn't look like an edit.
        if (mm > 0) _mm = mm;
    }

    public FillValues Copy()
    {
        var v = new FillValues { _lat = _lat, _touch = _touch, _card = _card, _overhang = _overhang, _mm = _mm };
        CopyArea(v);
        return v;
    }
    private void CopyArea(FillValues to)
    {
        to._pick         = _pick;
        to._gapMm        = _gapMm;
        to._setbackMm    = _setbackMm;
        to._setbackTyped = _setbackTyped;
        to._grid         = _grid;
        to._rows         = _rows;
        to._spread       = _spread;
        to._seed         = _seed;
        // The mix is copied entry by entry, so share and lock edits on the copy stay off the
        // original.
        to._mix = _mix.Select(m => new MixShare { Id = m.Id, Share = m.Share, Locked = m.Locked }).ToList();
    }
}

// A clump: its count, shape and spacing, and — when there are other plants too —
// each one's count and how they stand.
public sealed class ClumpValues : WayValues
{
    private double _mm;
    private int    _n = 5;
    private string _shape = "natural";
    private List<ClumpPart> _parts = new List<ClumpPart>();
    private string _arrange = "mixed";

    public int    Count   { get { return _n; } }
    public string Shape   { get { return _shape; } }
    public double SpacingMm { get { return _mm; } }

    public void SetCount(int n)
    {
        // A mix's count is the sum of its parts, so a single count can't be set over it.
        if (IsMix) return;                            // A mix sets its counts together
        // The count is held to 1–99.
        n = Math.Max(1, Math.Min(99, n));
        if (n == _n) return;
        _n = n;
        Raise("count");
    }
    public void SetShape(string s)
    {
        s = FillEngine.ClumpShapes.Contains(s ?? "") ? s : "natural";
        if (s == _shape) return;
        _shape = s;
        Raise("shape");
    }
    public void SetSpacing(double mm)
    {
        if (!(mm > 0) || Math.Abs(mm - _mm) < 1e-9) return;
        _mm = mm;
        Raise("spacing");
    }

    public List<ClumpPart> Parts { get { return _parts; } }
    public bool IsMix { get { return _parts.Count > 1; } }
    public string Arrange { get { return _arrange; } }

    // The plant that opened the command leads the mix. The first other plant splits the
    // clump's count with it; each one after joins with a count of one.
    public void AddPart(string ownKey, string key)
    {
        // A plant already in is refused, and so is the own plant once parts exist.
        if (string.IsNullOrEmpty(key) || _parts.Any(p => p.Key == key)
            || (key == ownKey && _parts.Count > 0)) return;
        if (_parts.Count == 0)
        {
            if (key == ownKey) return;                // nothing to lead it with
            // The own plant gets the larger half and the newcomer the rest. A clump of 5 splits 3
            // and 2, and a clump of 1 becomes 1 and 1, making 2.
            int half = Math.Max(1, (_n + 1) / 2), rest = Math.Max(1, _n - half);
            _parts.Add(new ClumpPart(ownKey, half));
            _parts.Add(new ClumpPart(key, rest));
        }
        else _parts.Add(new ClumpPart(key, 1));
        // The clump's count follows the parts.
        _n = _parts.Sum(p => p.Count);
        Raise("mix");
    }
    public void RemovePart(string key)
    {
        int i = _parts.FindIndex(p => p.Key == key);
        // Index 0 is never removed, so the lead stays.
        if (i <= 0) return;                           // off, or the plant that leads
        _parts.RemoveAt(i);
        _n = Math.Max(1, _parts.Sum(p => p.Count));
        // Once one part is left it isn't a mix any more. The count stays at what that part held.
        if (_parts.Count == 1) _parts.Clear();
        Raise("mix");
    }
    public void SetPartCount(string key, int n)
    {
        ClumpPart p = _parts.FirstOrDefault(x => x.Key == key);
        n = Math.Max(1, Math.Min(99, n));
        if (p == null || p.Count == n) return;
        p.Count = n;
        // The total is clamped too, so many parts can't push the count past 99.
        _n = Math.Max(1, Math.Min(99, _parts.Sum(x => x.Count)));
        Raise("mix");
    }
    public void SetArrange(string a)
    {
        a = ClumpArrange.All.Contains(a ?? "") ? a : "mixed";
        if (a == _arrange) return;
        _arrange = a;
        Raise("arrange");
    }

    public ClumpValues Copy()
    {
        return new ClumpValues { _n = _n, _shape = _shape, _mm = _mm, _arrange = _arrange,
            _parts = _parts.Select(p => new ClumpPart(p.Key, p.Count)).ToList() };
    }
}

// One kind in a clump's mix — its plant and how many of it, in the clump's own count.
public sealed class ClumpPart
{
    public string Key   { get; private set; }
    public int    Count { get; set; }
    public ClumpPart(string key, int count) { Key = key; Count = count; }
}

// Which kind stands at each spot: MIXED shuffles them; TOGETHER runs the kinds in order
// round the clump from a bearing the seed picks; FIRST IN THE MIDDLE puts the first plant
// at the spot nearest the centre, the rest shuffled round it. The same seed always gives
// the same result.
public static class ClumpArrange
{
    public const string Mixed = "mixed", Together = "together", Middle = "middle";
    public static readonly string[] Names = { "Mixed", "Together", "First in the Middle" };
    public static readonly string[] All = { Mixed, Together, Middle };

    public static int[] Assign(IList<LayPt> spots, IList<int> counts, string arrange, int seed)
    {
        int n = spots == null ? 0 : spots.Count;
        int[] o = new int[n];
        // Fewer than two kinds puts every spot on kind 0.
        if (n == 0 || counts == null || counts.Count < 2) return o;
        var slots = new List<int>();
        for (int k = 0; k < counts.Count; k++) for (int m = 0; m < counts[k]; m++) slots.Add(k);
        while (slots.Count < n) slots.Add(0);
        if (slots.Count > n) slots.RemoveRange(n, slots.Count - n);
        double cx = spots.Average(p => p.X), cy = spots.Average(p => p.Y);
        // The seeded Random makes the shuffle, the bearing and the middle's neighbours repeat for
        // the same seed.
        var rnd = new Random(seed);
        Action<List<int>> shuffle = l =>
        {
            // This is a Fisher–Yates shuffle over the list in place.
            for (int k = l.Count - 1; k > 0; k--)
            {
                int j = rnd.Next(k + 1); int t = l[k]; l[k] = l[j]; l[j] = t;
            }
        };

        if (arrange == Together)
        {
            // Counted round from a bearing each clump picks for itself, so the runs of
            // two clumps don't all start the same way.
            double start = rnd.NextDouble() * 2 * Math.PI;
            List<int> order = Enumerable.Range(0, n).OrderBy(i =>
            {
                double dx = spots[i].X - cx, dy = spots[i].Y - cy;
                // A spot sitting on the centre has no bearing. Returning -1 puts it before every
                // angle.
                if (dx * dx + dy * dy < 1e-12) return -1.0;     // the one at the middle first
                double ang = Math.Atan2(dy, dx) - start;
                while (ang < 0) ang += 2 * Math.PI;
                return ang;
            }).ToList();
            // The slots are still in kind order here, so each kind gets one unbroken run round the
            // clump.
            for (int i = 0; i < n; i++) o[order[i]] = slots[i];
            return o;
        }
        if (arrange == Middle)
        {
            // The first plant at the spot nearest the middle, then the rest round it, shuffled.
            int pick = Enumerable.Range(0, n).OrderBy(i =>
                (spots[i].X - cx) * (spots[i].X - cx) + (spots[i].Y - cy) * (spots[i].Y - cy)).First();
            // Only one of the first plant's slots is taken out. It goes to the middle spot, and
            // the remaining slots fill the others.
            slots.Remove(0);                          // one of the first plant's
            shuffle(slots);
            int j = 0;
            // j runs over the shuffled slots for every spot except the middle one.
            for (int i = 0; i < n; i++) o[i] = i == pick ? 0 : slots[j++];
            return o;
        }
        shuffle(slots);
        for (int i = 0; i < n; i++) o[i] = slots[i];
        return o;
    }
}

// The last clump the user placed, per plant — what the next clump of that plant opens
// with, this session only.
public static class ClumpMemory
{
    static readonly Dictionary<string, ClumpValues> _clump =
        new Dictionary<string, ClumpValues>(StringComparer.Ordinal);

    public static ClumpValues Last(string typeKey)
    {
        ClumpValues v;
        // A copy is handed out, so editing the opened clump doesn't rewrite the memory.
        return typeKey != null && _clump.TryGetValue(typeKey, out v) ? v.Copy() : null;
    }
    public static void Keep(string typeKey, ClumpValues v)
    {
        // A copy is kept, so later edits to v don't reach the memory.
        if (typeKey != null && v != null) _clump[typeKey] = v.Copy();
    }
}

// The words that'll say what's there once it's in — the plant or the mix.
public static class MixWords
{
    static readonly string[] Nums = { "", "One", "Two", "Three", "Four", "Five",
        "Six", "Seven", "Eight", "Nine", "Ten" };

    public static string MixOf(int n)
    {
        // Counts above ten are shown in digits.
        return "A Mix of " + (n >= 0 && n < Nums.Length ? Nums[n] : n.ToString(CultureInfo.InvariantCulture));
    }
    // The kinds' codes — "LO-SIL-ALL · BEB · NAH" — the first code's prefix, up to its
    // last dash, standing once for all that share it.
    public static string Codes(IEnumerable<string> codes)
    {
        var left = new List<string>();
        string lead = null;
        foreach (string raw in codes)
        {
            string c = (raw ?? "").Trim();
            if (c.Length == 0) continue;
            int dash = c.LastIndexOf('-');
            // The prefix includes its dash. A dash at position 0 gives no prefix.
            string pre = dash > 0 ? c.Substring(0, dash + 1) : null;
            // Only the first code sets the prefix. For example, "LO-SIL-ALL" and "LO-SIL-BEB" give
            // "LO-SIL-ALL · BEB".
            if (left.Count == 0) { lead = pre; left.Add(c); }
            else left.Add(pre != null && pre == lead ? c.Substring(dash + 1) : c);
        }
        return string.Join(" · ", left.ToArray());
    }
}
}
