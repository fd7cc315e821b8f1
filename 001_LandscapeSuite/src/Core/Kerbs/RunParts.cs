using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Kerbs
{
    /// <summary>One part chosen for a run's role. Value is the storing word kept with the run (item id|variant key,
    /// "" for nothing); ItemId, VariantKey, Name and Code are what the pick carries.</summary>
    public sealed class RunPart
    {
    /// <summary>
    /// A part counts as picked only when it has an item id; a variant key alone does not make it
    /// set.
    /// </summary>
    public bool Set { get { return !string.IsNullOrEmpty(ItemId); } }

    /// <summary>The storing word for the run's words: nothing → "", a pick → item.id|variant key.</summary>
    public string Value { get { return !Set ? "" : ItemId + "|" + VariantKey; } }

    /// <summary>The run's storing word back into its parts.</summary>
    public static RunPart Parse(string role, string value)
    { var p = new RunPart { Role = role ?? "" };
      if (string.IsNullOrEmpty(value)) return p;
      // The split is on the first '|', so any later '|' stays in the variant key.
      int i = value.IndexOf('|');
      p.ItemId = i < 0 ? value : value.Substring(0, i);
      p.VariantKey = i < 0 ? "" : value.Substring(i + 1);
      return p; }

    public string Role = "", ItemId = "", VariantKey = "", Name = "", Code = "";
    }

    /// <summary>The run-part model: what a wall or fence run keeps besides its path, as "key=value" words, and the
    /// counts worked out from its length and legs (geometry only — nothing is placed here).</summary>
    public static class RunParts
    {
    public const string Channel = "Channel", Fence = "Fence", Wall = "Wall";
    // Wall words: height, width, ends and paint.
    public const string WallH = "wall_h", WallW = "wall_w", OpenEnds = "wall_ends", Paint = "wall_paint";
    // Fence words: post spacing, post size, height, finish and rails per panel.
    public const string PostSpacing = "fence_spacing", PostSize = "fence_post", FenceH = "fence_h", Finish = "fence_finish", FenceRails = "fence_rails";
    // A role's storing word rides under this prefix.
    public const string PartPrefix = "part_";
    public const string Coping = "coping", CladA = "clad_a", CladB = "clad_b", Post = "post", Infill = "infill", Rail = "rail", Gate = "gate";
    public const string EndsClad = "clad", EndsBare = "bare";

    /// <summary>
    /// These must match the role words in RoleWord and the keys that WallOf reads.
    /// </summary>
    public static readonly string[] WallRoles = new[] { "coping", "clad_a", "clad_b" };

    public static readonly string[] EndsWords = new[] { "Clad", "Bare" };

    /// <summary>The roles an application has parts for: a wall's coping and two claddings, a fence's post, infill,
    /// rail and gate; no other application has parts.</summary>
    public static List<string> RolesOf(string application)
    { if (string.Equals(application, Wall, StringComparison.OrdinalIgnoreCase)) return WallRoles.ToList();
      if (string.Equals(application, Fence, StringComparison.OrdinalIgnoreCase)) return FenceRoles.ToList();
      return new List<string>(); }

    /// <summary>One role's storing word as a RunPart off a dialog's vals.</summary>
    public static RunPart PartOf(IDictionary<string, string> vals, string role)
    { string v = null; if (vals != null) vals.TryGetValue(PartPrefix + role, out v); return RunPart.Parse(role, v); }

    /// <summary>
    /// A missing, unparsable or negative value takes the fallback; a value of zero is kept.
    /// </summary>
    static double Num(IDictionary<string, string> vals, string f, double fallback)
    { double d = KerbVals.Num(vals, f); return double.IsNaN(d) || d < 0 ? fallback : d; }

    /// <summary>The wall's parts as counts off its length: the coping's run length (when a coping is picked), each
    /// face's area (height less the coping, times length), whether each face is clad, and the ends of an open run.</summary>
    public static WallCount WallOf(IDictionary<string, string> vals, double lengthMm, bool closedRun, double copingThkMm)
    {
        var w = new WallCount { LengthMm = Math.Max(0, lengthMm), HeightMm = Num(vals, WallH, 900), WidthMm = Num(vals, WallW, 200), CopingThkMm = Math.Max(0, copingThkMm) };
        RunPart cp = PartOf(vals, "coping");
        w.CopingMm = cp.Set ? w.LengthMm : 0;
        // The coping's thickness comes off the face height only when a coping is picked. For
        // example, 900 high with 100 coping gives 800.
        w.FaceHeightMm = Math.Max(0, w.HeightMm - (cp.Set ? w.CopingThkMm : 0));
        w.FaceAMm2 = w.LengthMm * w.FaceHeightMm;
        // Both faces are the same size: length times face height.
        w.FaceBMm2 = w.LengthMm * w.FaceHeightMm;
        w.CladA = PartOf(vals, "clad_a").Set;
        w.CladB = PartOf(vals, "clad_b").Set;
        string ee; w.EndsClad = vals != null && vals.TryGetValue(OpenEnds, out ee) && ee == EndsClad;
        // Only an open run has exposed ends: two of them, each width by face height. For example,
        // 2 × 200 × 800 = 320000 mm².
        w.EndsMm2 = closedRun ? 0 : 2 * w.WidthMm * w.FaceHeightMm;
        // With no paint word, a placeholder is shown instead.
        string pw; w.PaintWords = vals != null && vals.TryGetValue(Paint, out pw) && !string.IsNullOrEmpty(pw) ? pw : "Paint, its colour to choose";
        return w;
    }

    public sealed class WallCount
    {
        public double LengthMm, HeightMm, WidthMm, CopingMm, CopingThkMm;
        public double FaceHeightMm, FaceAMm2, FaceBMm2, EndsMm2;
        public bool CladA, CladB, EndsClad;
        /// <summary>The area still to paint: a clad face needs none, an unclad face is painted whole.</summary>
        public double PaintMm2 { get { return (CladA ? 0 : FaceAMm2) + (CladB ? 0 : FaceBMm2); } }
        public string PaintWords = "";
    }

    // ---- the fence: posts · panels · gates ----------------------

    public sealed class FenceCount
    {
        public int Posts, Panels, Gates, CutPanels, RailsPerPanel;
        public double PanelMm, LastPanelMm, RailsMm, GatesMm;
        public string Finish = "";
    }
    public static readonly string[] FenceRoles = new[] { "post", "infill", "rail", "gate" };

    /// <summary>Full label word-form for a part role; an unknown role shows as itself.</summary>
    public static string RoleWord(string role)
    { switch (role)
      { case "coping": return "Coping"; case "clad_a": return "Cladding · Face A";
        case "clad_b": return "Cladding · Face B"; case "post": return "Posts";
        case "infill": return "Infill"; case "rail": return "Rails"; case "gate": return "Gates"; }
        return role ?? ""; }

    public static bool HasParts(string application)
    { return string.Equals(application, Wall, StringComparison.OrdinalIgnoreCase) || string.Equals(application, Fence, StringComparison.OrdinalIgnoreCase); }

    /// <summary>The fence's count over its legs: whole panels at the post spacing per leg, a cut panel for any rest
    /// over 1 mm, and a post at the end of every panel (plus the first post of an open run).</summary>
    public static FenceCount FenceOf(IDictionary<string, string> vals, System.Collections.Generic.IList<double> legsMm, bool closedRun, int gates)
    {
        var f = new FenceCount
        {
            PanelMm = Num(vals, PostSpacing, 2500),
            Gates = Math.Max(0, gates)
        };
        string fin; f.Finish = vals != null && vals.TryGetValue(Finish, out fin) ? fin ?? "" : ""; // the finish pick: "" = none
        // With no legs, or a spacing of zero or less, the counts stay zero apart from gates and
        // finish.
        if (legsMm == null || legsMm.Count == 0 || f.PanelMm <= 0) return f;
        int posts = closedRun ? 0 : 1; // an open run starts with a post; a closed run's last leg ends at its own first
        foreach (double leg in legsMm)
        {
            if (leg <= 0) continue;
            // The 1e-9 keeps an exact multiple from flooring one short after rounding. For
            // example, 5000 / 2500 gives 2.
            int whole = (int)Math.Floor(leg / f.PanelMm + 1e-9), rest = 0;
            // A rest of 1 mm or less is dropped. For example, a 5600 leg gives 2 whole panels and
            // a 600 cut panel.
            double rem = leg - whole * f.PanelMm; rest = rem > 1 ? 1 : 0;
            // LastPanelMm keeps only the last cut leg's rest, not a total.
            if (rest == 1) { f.CutPanels++; f.LastPanelMm = rem; }
            int panels = whole + rest;
            f.Panels += panels;
            // For an open 5600 run: 1 first post plus 3 panels gives 4 posts.
            posts += panels; // every panel ends at a post, whole and cut alike
        }
        f.Posts = posts;
        return f;
    }

    /// <summary>The same count off a fence's worked-out stations: posts, panels, cut panels and gates as laid, and
    /// the rails only when a rail part is picked.</summary>
    public static FenceCount FenceOf(IDictionary<string, string> vals, FenceStations s, int gates)
    {
        var f = new FenceCount { PanelMm = Num(vals, PostSpacing, 2500), Gates = Math.Max(0, gates) };
        string fin; f.Finish = vals != null && vals.TryGetValue(Finish, out fin) ? fin ?? "" : "";
        if (s == null) return f;
        f.Posts = s.Posts.Count; f.Panels = s.Panels.Count; f.CutPanels = s.CutPanels;
        // GatesMm adds up the values of the stations' gates.
        f.LastPanelMm = s.LastCutMm; f.GatesMm = s.Gates.Sum(g => g.Value);
        // The rails are counted only where the rail part is chosen.
        if (PartOf(vals, "rail").Set) { f.RailsPerPanel = RailsPerPanel(vals); f.RailsMm = s.PanelsMm * f.RailsPerPanel; }
        return f;
    }
    /// <summary>The rails per panel off the run's word, 2 when it is missing or below 1.</summary>
    public static int RailsPerPanel(IDictionary<string, string> vals)
    { double d = KerbVals.Num(vals, FenceRails); return double.IsNaN(d) || d < 1 ? 2 : (int)Math.Round(d); }

    // ---- the wall's and the fence's COUNT words --
    public static string WallWords(WallCount w, Func<double, string> len)
    {
        if (w == null) return "";
        Func<double, string> sq = mm2 => (mm2 / 1e6).ToString("0.00", CultureInfo.InvariantCulture) + " m²";
        return "Coping " + (w.CopingMm > 0 ? (len != null ? len(w.CopingMm) : (w.CopingMm / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " m") : "none")
            + " · Face A " + sq(w.FaceAMm2) + (w.CladA ? " clad" : " painted") + " · Face B " + sq(w.FaceBMm2) + (w.CladB ? " clad" : " painted")
            + " · Ends " + (w.EndsMm2 > 0 ? (w.EndsClad ? sq(w.EndsMm2) + " clad" : EndsBare) : "none");
    }
    public static string FenceWords(FenceCount f)
    {
        if (f == null) return "";
        // The rail length shown is for each rail line, RailsMm divided by rails per panel.
        return "Posts " + f.Posts + " · Panels " + f.Panels + (f.CutPanels > 0 ? " (" + f.CutPanels + " cut, " + Math.Round(f.LastPanelMm).ToString("0", CultureInfo.InvariantCulture) + ")" : "")
            + " · Gates " + f.Gates + (f.RailsMm > 0 ? " · Rails " + f.RailsPerPanel + " × " + (f.RailsMm / f.RailsPerPanel / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " m" : "")
            + (string.IsNullOrEmpty(f.Finish) ? "" : " · finish " + f.Finish);
    }

    /// <summary>Stakes for a run: lengths times stakes per length, neither below zero.</summary>
    public static int Stakes(int lengths, int perLength) { return Math.Max(0, lengths) * Math.Max(0, perLength); }

    /// <summary>End caps: two on an open run, none on a closed one.</summary>
    public static int EndCaps(bool closedRun) { return closedRun ? 0 : 2; }
    }

    /// <summary>A gate in a fence: its centre chainage and width, and the stretch it takes.</summary>
    public sealed class FenceGate
    {
    public double Chainage, WidthMm;
    /// <summary>
    /// A gate takes half its width on each side of its centre chainage: 3000 centre and 1000 wide
    /// gives 2500 to 3500.
    /// </summary>
    public double From { get { return Chainage - WidthMm / 2; } }
    public double To { get { return Chainage + WidthMm / 2; } }
    }
}
