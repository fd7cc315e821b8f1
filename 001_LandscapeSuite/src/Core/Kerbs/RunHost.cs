using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Kerbs
{
    /// <summary>What a laid run remembers of the line or area it was drawn from: the host, the host's print at the
    /// time, the kind of run, its offset, side and centre, and the edges it ran along. Stored as "XX:value" words.
    /// When the host's print no longer matches, the host has moved; when the host is not found, it is missing.</summary>
    public sealed class RunHost
    {
    /// <summary>
    /// The names of the stored words each start with a two-letter key and a colon, which Parse
    /// relies on.
    /// </summary>
    public const string App = "LS_HOST";
    public const string Hedge = "hedge", Kerb = "kerb", Edging = "edging", Cut = "cut", OnWall = "onwall";

    /// <summary>
    /// Side is kept as -1, 0 or +1; OffsetMm and CentreMm are in millimetres.
    /// </summary>
    public string Host = "", Print = "", Kind = ""; public double OffsetMm, CentreMm; public int Side; public List<string> Edges = new List<string>();
    // An inside run, written as IN:1.
    public bool Inside;
    public bool Hosted { get { return !string.IsNullOrEmpty(Host); } }

    public List<string> Words()
    { var w = new List<string> { "HO:" + Host, "OF:" + N(OffsetMm), "SD:" + Side.ToString(Inv), "CO:" + N(CentreMm), "HP:" + Print, "HK:" + Kind };
      if (Edges != null && Edges.Count > 0) w.Add("HE:" + string.Join(",", Edges.ToArray()));
      if (Inside) w.Add("IN:1");
      return w; }

    static string N(double v) { return Math.Round(v, 3).ToString("0.###", Inv); }

    public static RunHost Parse(IEnumerable<string> words)
    {
    // Null comes back both for no words and for words without a host, so a caller treats both as
    // an unhosted run.
    if (words == null) return null;
    RunHost h = null;
    foreach (var kv in words)
    {
        // Words whose third character is not a colon are skipped, and unknown keys fall through
        // the switch.
        if (string.IsNullOrEmpty(kv) || kv.Length < 3 || kv[2] != ':') continue;
        string k = kv.Substring(0, 3), v = kv.Substring(3);
        if (h == null) h = new RunHost();
        double d;
        switch (k)
        {
            case "HO:": h.Host = v; break;
            case "OF:": if (double.TryParse(v, NumberStyles.Float, Inv, out d)) h.OffsetMm = d; break;
            case "CO:": if (double.TryParse(v, NumberStyles.Float, Inv, out d)) h.CentreMm = d; break;
            // Only the sign of SD is kept, so "SD:5" reads as side 1.
            case "SD:": int sd; if (int.TryParse(v, NumberStyles.Integer, Inv, out sd)) h.Side = Math.Sign(sd); break;
            case "HP:": h.Print = v; break;
            case "HK:": h.Kind = v; break;
            case "IN:": h.Inside = v == "1"; break;
            case "HE:": h.Edges = v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(); break;
        }
    }
    // A word list with no HO word, or an empty one, counts as unhosted.
    return h == null || !h.Hosted ? null : h;
    }

    /// <summary>A hedge laid along its host; against a wall it takes a side and sits half its band off the line.</summary>
    public static RunHost ForHedge(string host, string print, bool againstWall, int side, double bandMm)
    { return new RunHost { Host = host ?? "", Print = print ?? "", Kind = Hedge, OffsetMm = 0, Side = againstWall ? Math.Sign(side) : 0,
        CentreMm = againstWall ? Math.Max(0, bandMm) / 2 : 0 }; }

    /// <summary>A kerb or edging along picked edges of its host: the offset, and the centre beyond it by the width.</summary>
    public static RunHost ForKerb(string host, string print, IEnumerable<string> edges, double widthMm, double offsetMm, string kind = Kerb, bool inside = false)
    { return new RunHost { Inside = inside, Host = host ?? "", Print = print ?? "", Kind = string.IsNullOrEmpty(kind) ? Kerb : kind, OffsetMm = Math.Max(0, offsetMm), Side = 1,
        CentreMm = Math.Max(0, offsetMm) + Math.Max(0, widthMm), Edges = (edges ?? Enumerable.Empty<string>()).ToList() }; }

    /// <summary>A fence laid on a wall: the side of the wall's line it sits on, and its centre off that line.</summary>
    public static RunHost ForWall(string host, string print, int side, double centreMm)
    { return new RunHost { Host = host ?? "", Print = print ?? "", Kind = OnWall, OffsetMm = 0, Side = Math.Sign(side), CentreMm = Math.Max(0, centreMm) }; }

    public HostVerdict Judge(bool hostFound, string printNow)
    { if (!Hosted) return HostVerdict.Fine;
      if (!hostFound) return HostVerdict.Missing;
      // The prints must match exactly, case included; any outline change that survives rounding
      // reads as Moved.
      if (!string.Equals(Print ?? "", printNow ?? "", StringComparison.Ordinal)) return HostVerdict.Moved;
      return HostVerdict.Fine; }

    /// <summary>The words the row and the cards use for a hosted run.</summary>
    public static string Noun(string kind)
    { switch (kind) { case Hedge: return "hedge"; case Edging: return "edging"; case Cut: return "kerb cut"; case OnWall: return "fence on a wall"; }
      // Kinds other than the four named here go to HardKind for their noun.
      return HardKind.RunNoun(kind); }
    public static string KindOf(KerbSpec s)
    { if (s == null) return Kerb; if (s.IsEdging) return Edging; return HardKind.RunNoun(s.Application); }
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    }

    /// <summary>The health words for hosted runs: a run whose host moved, and a run whose host is gone.</summary>
    public static class KerbHealthWords
    {
    public static string HostMoved(string name, string kind, int n)
    { string t = n == 1 ? "1 " + RunHost.Noun(kind) + " no longer at its host" : n.ToString() + " runs no longer at their hosts";
      return "Host Moved: " + t + " (" + name + ") — the line or area it was drawn from changed. Follow lays it again "
        + "at its offset from the host as it is now (one Ctrl+Z); Keep As Is leaves it where it is and takes the host as it stands."; }
    public static string HostMissing(string name, string kind, int n)
    { string t = n == 1 ? "1 " + RunHost.Noun(kind) + "'s host is gone" : n.ToString() + " runs' hosts are gone";
      return "Host Missing: " + t + " (" + name + ") — the run stays where it is. Let Go forgets the host "
        + "(one Ctrl+Z); Show finds it."; }
    }

    /// <summary>A host's print: its outline's points rounded to the tolerance and hashed, so a changed outline prints differently.</summary>
    public static class KerbHostPrint
    {
    public static string OfLoops(IList<IList<LayPt>> loops, double tol)
    {
        // A tolerance of zero, below zero or NaN falls back to 0.001 so the division never blows
        // up.
        if (!(tol > 0)) tol = 0.001;
        var sb = new StringBuilder();
        int count = 0;
        foreach (var loop in loops ?? new List<IList<LayPt>>())
        {
            if (loop == null) continue;
            foreach (var p in loop)
            {
                // Points are snapped to multiples of tol: with tol 1, x 10.4 and 10.6 give 10 and
                // 11.
                sb.Append(Math.Round(p.X / tol).ToString("0", CultureInfo.InvariantCulture)).Append(',')
                  .Append(Math.Round(p.Y / tol).ToString("0", CultureInfo.InvariantCulture)).Append(';');
                count++;
            }
            // A '|' closes each loop, so the same points split into loops differently give a
            // different print.
            sb.Append('|');
        }
        // This is the 64-bit FNV-1a hash over the snapped text.
        ulong hash = 1469598103934665603UL;
        foreach (char c in sb.ToString()) { hash ^= c; hash *= 1099511628211UL; }
        // The point count leads the print, as in "A12:…", so outlines with different point counts
        // never share a print.
        return "A" + count.ToString(CultureInfo.InvariantCulture) + ":" + hash.ToString("x16");
    }
    }
}
