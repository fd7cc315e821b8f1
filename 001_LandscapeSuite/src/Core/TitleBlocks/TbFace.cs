using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.TitleBlocks;

/// <summary>The title block face: which part belongs to the shared frame and which to the sheet, the
/// frame file's name, the key-plan fit and the editor's box edits.</summary>
public static class TbFace
{
    /// <summary>Which sheet draws which writing: "own" draws each sheet's own parts, "frame" reads the
    /// shared face. Read on the next rebuild.</summary>
    public const string WayKey = "pj_tb_way";

    /// <summary>The setting holding the user's north, in degrees.</summary>
    public const string NorthKey = "pj_north_deg";

    /// <summary>The two values stored under <see cref="WayKey"/>.</summary>
    public const string WayOwn = "own";
    public const string WayShared = "frame";

    /// <summary>True when every sheet reads the shared face; false when the setting says otherwise or
    /// cannot be read. The part holding shared writing is Frame, everything sheet-specific is Sheet.</summary>
    public static bool Shared()
    {
        // Any read fault counts as not shared, so sheets fall back to drawing their own parts.
        try { return Db.GetSetting(WayKey) == WayShared; } catch { return false; }
    }
    public static void SetShared(bool on)
    {
        try { Db.SetSetting(WayKey, on ? WayShared : WayOwn); }
        catch (Exception e) { Fault.Note("TbFace.SetShared", e); }
    }
    public const string Frame = "F";
    public const string Sheet = "S";

    /// <summary>Which part a box belongs to. A thing carrying a sheet's number, revisions, key plan,
    /// north or bar follows the sheet (S); the rest is written once, on the frame, which every sheet
    /// reads (F).</summary>
    public static string PartOf(TbBox b)
    {
        // A missing box is put on the frame.
        if (b == null) return Frame;
        switch (b.Kind)
        {
            case "revisions":     // the table fills whatever space it is given — sheet-only
            case "number":        // the register's number is this sheet's, not the frame's
            case "keyplan":       // points at THIS sheet's cut
            case "north":         // where this sheet points north of its own drawing
            case "bar":
                return Sheet;
            // A picture stays on the frame whatever group it is in, because the kind is checked
            // before the group.
            case "picture":
                return Frame;
        }
        // boxes carrying the sheet's, the issue's or the people's words follow the sheet
        if (b.Group == "sheet" || b.Group == "issue" || b.Group == "people") return Sheet;
        return Frame;
    }

    /// <summary>The box a chip opens — caption, group, the Library entry.</summary>
    public static string[] ChipBox(string chip)
    {
        // Chip captions may end in a dropdown mark and spaces, which are removed before matching.
        // Anything unknown opens a Your Words box.
        switch ((chip ?? "").TrimEnd(' ', '▾'))
        {
            case "Project Info": return new[] { "Client Ref.", "project", "The Project ▸ Client Ref." };
            case "The Sheet": return new[] { "Paper", "sheet", "The Sheet ▸ Its Paper" };
            case "The Issue": return new[] { "Stage", "issue", "The Issue ▸ Its Stage" };
            case "People": return new[] { "Drawn By", "people", "People ▸ Drawn By" };
            case "Parties": return new[] { "Architect", "parties", "Parties ▸ Architect" };
            case "A Picture": return new[] { "Picture", "office", "A Picture" };
            case "Empty Space": return new[] { "Empty Space", "office", "Empty Space" };
            default: return new[] { "Your Words", "office", "Your Words" };
        }
    }

    /// <summary>The frame file's name — the project's code first when the project has one, then the paper.</summary>
    public static string FrameFileName(string code, string paper)
        => (string.IsNullOrWhiteSpace(code) ? "" : code.Trim() + " ") + "Title Block " + (string.IsNullOrEmpty(paper) ? "A0" : paper) + ".dwg";

    /// <summary>The frame's place beside the sheets — one file per code and paper, so two frames never share a name.</summary>
    public static string FrameRelPath(string code, string paper) => @"Sheets\" + FrameFileName(code, paper);

    /// <summary>The shown form — the code's folder first.</summary>
    public static string FrameShown(string code, string paper)
        => (string.IsNullOrWhiteSpace(code) ? "" : code.Trim() + @"\") + FrameRelPath(code, paper);

    /// <summary>The report shown after saving the frame.</summary>
    public static string ReachesFrame(int sheets, bool boxMoved, string frameShown)
        => "Saved · " + frameShown + " written · " + sheets + " sheets see it at their next reload · "
         + "sheet parts re-laid: " + (boxMoved ? sheets + " (a box moved)" : "none, no box moved");

    /// <summary>The project's north: the stored setting first, else a turned north box from the import.
    /// <paramref name="from"/> tells where the value came from.</summary>
    public static double North(IEnumerable<TbBox> boxes, out string from)
    {
        from = "";
        try
        {
            var v = Db.GetSetting(NorthKey);
            // The value is parsed with the invariant culture, so "12.5" reads the same under any
            // regional setting.
            if (!string.IsNullOrWhiteSpace(v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var s))
            { from = "Project Info ▸ How It Is Drawn"; return Norm(s); }
        }
        catch { }
        // A turn of 0.001° or less counts as unturned, so an upright north box never overrides
        // "not set yet".
        var box = boxes == null ? null : boxes.FirstOrDefault(b => b.Kind == "north" && Math.Abs(b.Turn) > .001);
        if (box != null) { from = "read from your block at import"; return Norm(box.Turn); }
        from = "not set yet"; return 0;
    }
    /// <summary>
    /// C# % keeps the sign of the dividend, so -90 gives -90 and is lifted to 270. 720 gives 0.
    /// </summary>
    public static double Norm(double d) { d %= 360; if (d < 0) d += 360; return d; }
    public static string Deg(double d) => d.ToString("0.0", CultureInfo.InvariantCulture) + "°";

    /// <summary>The key-plan cuts and the site, scaled and moved to be centred and biggest in a w×h
    /// canvas, with each cut's label and the lit cut's index.</summary>
    public static TbKeyFit FitCuts(SheetSet.KeyPlan k, double w, double h, int litCut)
    {
        var fit = new TbKeyFit();
        if (k == null || w <= 0 || h <= 0) return fit;
        List<SheetSet.Frame> cuts; try { cuts = SheetSet.Frames(k); } catch { cuts = new List<SheetSet.Frame>(); }
        var cut = cuts.Select(Corners).ToList();
        var pts = new List<double[]>(); foreach (var c in cut) pts.AddRange(c);
        if (k.Site != null) pts.AddRange(k.Site.Where(p => p != null && p.Length >= 2));
        if (pts.Count == 0) return fit;
        double x0 = pts.Min(p => p[0]), x1 = pts.Max(p => p[0]), y0 = pts.Min(p => p[1]), y1 = pts.Max(p => p[1]);
        // A floor of 1e-6 keeps a single point or a flat line from dividing by zero.
        double bw = Math.Max(1e-6, x1 - x0), bh = Math.Max(1e-6, y1 - y0);
        // The 0.92 leaves a 4% margin on each side; the smaller of the two ratios keeps the whole
        // extent inside. A 100×50 extent in a 46×46 canvas gives min(0.4232, 0.8464) = 0.4232, so
        // width fills and height is centred.
        double scale = Math.Min(w * .92 / bw, h * .92 / bh), ox = (w - bw * scale) / 2, oy = (h - bh * scale) / 2;
        // Y is flipped: drawing Y runs up, canvas Y runs down, so the top of the extent maps to
        // oy.
        double[] Map(double[] p) => new[] { ox + (p[0] - x0) * scale, oy + (y1 - p[1]) * scale };
        if (k.Site != null) foreach (var p in k.Site) if (p != null && p.Length >= 2) fit.Site.Add(Map(p));
        for (int i = 0; i < cuts.Count; i++)
        {
            var mp = cut[i].Select(Map).ToArray();
            fit.Cuts.Add(mp);
            fit.Labels.Add(string.IsNullOrEmpty(cuts[i].Label) ? cuts[i].I.ToString(CultureInfo.InvariantCulture) : cuts[i].Label);
            fit.LabelAt.Add(new[] { mp.Average(q => q[0]), mp.Average(q => q[1]) });
            // Lit stays at its default when no cut carries the index asked for.
            if (cuts[i].I == litCut) fit.Lit = i;
        }
        // The move is the negated centre of the extent, in drawing units, so a caller can shift
        // the cuts to the origin before scaling.
        fit.Scale = scale; fit.MoveX = -(x0 + bw / 2); fit.MoveY = -(y0 + bh / 2);
        return fit;
    }

    /// <summary>The same fit for xref-backed key plans: no cut corners, only the xrefs' extent, with
    /// the drawing units per millimetre falling back to 1.</summary>
    public static TbKeyFit FitXrefs(double sx0, double sy0, double sx1, double sy1, double w, double h, double mmPerUnit)
    {
        var fit = new TbKeyFit();
        double bw = sx1 - sx0, bh = sy1 - sy0;
        if (bw <= 0 || bh <= 0 || w <= 0 || h <= 0) return fit;
        if (mmPerUnit <= 0) mmPerUnit = 1;
        // Unlike FitCuts, the extent is converted to millimetres before fitting, so a canvas in
        // millimetres gets a matching scale.
        double scale = Math.Min(w * .92 / (bw * mmPerUnit), h * .92 / (bh * mmPerUnit));
        fit.Scale = scale; fit.MoveX = -(sx0 + bw / 2); fit.MoveY = -(sy0 + bh / 2);
        return fit;
    }

    private static double[][] Corners(SheetSet.Frame f)
    {
        // The angle A is in degrees. Corners run counter-clockwise about the centre before the
        // turn.
        double r = f.A * Math.PI / 180.0, c = Math.Cos(r), s = Math.Sin(r), hw = f.W / 2, hh = f.H / 2;
        return new[] { new[] { -hw, -hh }, new[] { hw, -hh }, new[] { hw, hh }, new[] { -hw, hh } }
            .Select(p => new[] { f.Cx + p[0] * c - p[1] * s, f.Cy + p[0] * s + p[1] * c }).ToArray();
    }
    public static string Num(double d, string fmt) => d.ToString(fmt, CultureInfo.InvariantCulture);

    // ── the editor's two box edits: split and remove

    /// <summary>Break a box in two — the box keeps one part, the other part becomes a new box like it
    /// (same text size and height, a fresh Was and a label from its name).</summary>
    public static TbBox Split(List<TbBox> boxes, TbBox b, double atX, string name, string group, string comesFrom, string value)
    {
        if (boxes == null || b == null || b.W < 8) return null;
        // The cut is kept at least 4 from either edge and rounded to half millimetres: atX 10.3 on
        // a box 40 wide cuts at 10.5. The floor of 8 on W above leaves both parts at least 4 wide.
        double cut = Math.Round(Math.Max(4, Math.Min(b.W - 4, atX)) * 2) / 2;   // half millimetres
        bool right = atX >= b.W / 2;    // a cut in the right half gives the new box the right part
        int k = boxes.Count + 1;
        while (boxes.Any(o => o != null && o.Id == "x" + k + "_" + b.Id)) k++;
        var n = new TbBox
        {
            Id = "x" + k + "_" + b.Id, Name = name ?? "Your Words", Group = group ?? "office",
            ComesFrom = comesFrom ?? "Your Words", TypedIn = "this window", Value = value ?? "",
            TextMm = b.TextMm, Y = b.Y, H = b.H, Was = "(new)", Label = (name ?? "").ToUpperInvariant() + ":"
        };
        // Either way the two parts keep the old box's span: the old box shrinks and the new box
        // takes the rest on the chosen side.
        if (right) { n.X = b.X + cut; n.W = b.W - cut; b.W = cut; }
        else { n.X = b.X; n.W = cut; b.X += cut; b.W -= cut; }
        int i = boxes.IndexOf(b);
        // The new box goes right after the old one, or at the end when the old box is not in the
        // list.
        boxes.Insert(i < 0 ? boxes.Count : i + 1, n);
        return n;
    }

    /// <summary>Remove a box — a neighbour that ran to the same line and the same size takes the space over.</summary>
    public static bool Remove(List<TbBox> boxes, TbBox b)
    {
        if (boxes == null || b == null) return false;
        // Side neighbours are tried before ones above or below, so a box with both grows a
        // neighbour in the same row. The first match wins and the loop stops on removal, so the
        // list is never changed while it is still being walked.
        foreach (var o in boxes) if (o != b)
        {
            // A neighbour whose right edge meets this box's left edge, on the same row and height,
            // widens over it. The 0.05 tolerance absorbs rounding.
            if (Math.Abs(o.Y - b.Y) < .05 && Math.Abs(o.H - b.H) < .05 && Math.Abs(o.X + o.W - b.X) < .05)
            { o.W += b.W; boxes.Remove(b); return true; }
            if (Math.Abs(o.Y - b.Y) < .05 && Math.Abs(o.H - b.H) < .05 && Math.Abs(b.X + b.W - o.X) < .05)
            { o.X = b.X; o.W += b.W; boxes.Remove(b); return true; }
        }
        foreach (var o in boxes) if (o != b)
        {
            if (Math.Abs(o.X - b.X) < .05 && Math.Abs(o.W - b.W) < .05 && Math.Abs(o.Y + o.H - b.Y) < .05)
            { o.H += b.H; boxes.Remove(b); return true; }
            if (Math.Abs(o.X - b.X) < .05 && Math.Abs(o.W - b.W) < .05 && Math.Abs(b.Y + b.H - o.Y) < .05)
            { o.Y = b.Y; o.H += b.H; boxes.Remove(b); return true; }
        }
        // A box with no neighbour matching on both line and size stays in the list.
        return false;
    }

    // ── what a chip's words are made of, as part names (SheetSet.PartName's vocabulary):
    // 'Project Code', 'Originator' and 'Discipline' are project fields inside one built text;
    // 'Revision' is read from the sheet's revision table.

    /// <summary>The part name a box's words come from ("" when it names no part) — the text after
    /// the last '▸' of its source.</summary>
    public static string PartOfCell(TbBox c)
    {
        // A source that starts with "no part" names no part, even if it carries a '▸'.
        if (c == null || c.ComesFrom == null || c.ComesFrom.StartsWith("no part", StringComparison.Ordinal)) return "";
        var a = c.ComesFrom.LastIndexOf('▸');
        return a >= 0 ? c.ComesFrom.Substring(a + 1).Trim() : c.ComesFrom.Trim();
    }

    /// <summary>Does this Nomenclature segment supply that part? 'Project Code'/'Originator'/'Discipline'
    /// name the three project fields; any other part is matched by SheetSet's part name.</summary>
    public static bool Matches(SheetSet.Seg sg, string part)
    {
        if (sg == null || sg.K == "text") return false;
        if (part == "Project Code") return sg.K == "project" && sg.F == "code";
        if (part == "Originator") return sg.K == "project" && sg.F == "originator";
        if (part == "Discipline") return sg.K == "project" && sg.F == "discipline";
        return string.Equals(SheetSet.PartName(sg), part, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The sheet's value carrying that same part — "—" when the preview context holds none
    /// (no context, or a nomenclature in which the part names nothing).</summary>
    public static string PartValue(string part, ProjectSheet s, SheetSet.Ctx ctx)
    {
        if (string.IsNullOrEmpty(part) || s == null || ctx == null || ctx.Nm == null) return "—";
        try
        {
            // Revision is read from the revision table rather than from the nomenclature.
            if (part == "Revision") { var r = SheetSet.RevTextOf(s, ctx); return r.Length > 0 ? r : "—"; }
            // The first matching segment of the title wins. An empty value reads as "—" just like
            // no match.
            foreach (var sg in ctx.Nm.Title) if (Matches(sg, part)) { var v = SheetSet.SegText(sg, s, ctx); return string.IsNullOrEmpty(v) ? "—" : v; }
        }
        catch { }
        return "—";
    }

    /// <summary>The template built from the boxes: a strip whose grid falls on the top boxes' edges,
    /// with one brick per top box spanning the cells under it.</summary>
    public static TbTemplate FromBoxes(List<TbBox> boxes, string paper, TbTemplate keep)
    {
        var t = keep != null ? keep.Copy() : new TbTemplate();
        t.Shape = "strip"; t.Paper = string.IsNullOrEmpty(paper) ? (keep != null ? keep.Paper : "A0") : paper;
        t.Bricks = new List<TbBrick>();
        t.Band = new TbGridSpec();
        t.Touched.Clear();
        t.Boxes = boxes.Select(b => b.Copy()).ToList();
        // the layering test: a box that sits wholly inside another is a LAYER on it — it never cuts
        // the cells (the underlying box keeps the space and no brick is made for the small box), but
        // it is still a box: the editor shows and saves it.
        var top = boxes.Where(b => !boxes.Any(o => o != b && Inside(b, o))).ToList();
        // the face's lines fall on the union of the TOP boxes' edges (the face is a grid of their boxes),
        // each a brick spanning the cells under it
        var xs = Edges(top.SelectMany(b => new[] { b.X, b.X + b.W })); var ys = Edges(top.SelectMany(b => new[] { b.Y, b.Y + b.H }));
        t.Strip = new TbGridSpec();
        // Widths and heights are rounded to thousandths, so edges at 0, 40 and 129 give columns 40
        // and 89.
        for (int i = 1; i < xs.Count; i++) t.Strip.Cols.Add(Math.Round(xs[i] - xs[i - 1], 3));
        for (int i = 1; i < ys.Count; i++) t.Strip.Rows.Add(Math.Round(ys[i] - ys[i - 1], 3));
        // At least one cell each way, so an empty list still yields a valid array.
        var taken = new bool[Math.Max(1, xs.Count - 1), Math.Max(1, ys.Count - 1)];
        // bigger boxes first; a box over cells already taken is left out
        foreach (var b in top.OrderByDescending(q => q.W * q.H))
        {
            int c0 = Idx(xs, b.X), c1 = Idx(xs, b.X + b.W), r0 = Idx(ys, b.Y), r1 = Idx(ys, b.Y + b.H);
            // An edge that Idx cannot find, or a span of zero cells, skips the box.
            if (c0 < 0 || c1 <= c0 || r0 < 0 || r1 <= r0) continue;
            bool free = true;
            for (int x = c0; x < c1 && free; x++) for (int y = r0; y < r1; y++) if (taken[x, y]) { free = false; break; }
            if (!free) continue;
            for (int x = c0; x < c1; x++) for (int y = r0; y < r1; y++) taken[x, y] = true;
            string nm = (b.Label ?? "").TrimEnd(':', ' ');    // the box's own label, without its colon
            var x2 = new TbBrick { Id = t.NewId(), Area = "strip", Col = c0, Row = r0, ColSpan = c1 - c0, RowSpan = r1 - r0, TextMm = b.TextMm, Required = b.Must, Label = nm, ShowLabel = nm.Length > 0 };
            Dress(x2, b);
            // The brick records its box's Id so the two can be matched again later.
            x2.Opt["box"] = b.Id;
            t.Bricks.Add(x2);
        }
        TbGrid.Fill(t, "strip");
        return t;
    }
    private static bool Inside(TbBox a, TbBox o)
        => a.X >= o.X - .05 && a.Y >= o.Y - .05 && a.X + a.W <= o.X + o.W + .05 && a.Y + a.H <= o.Y + o.H + .05 && a.W * a.H < o.W * o.H - .05;
    private static List<double> Edges(IEnumerable<double> v)
    {
        var l = new List<double>();
        // Edges closer than 0.1 merge into the first of them. Idx uses the same 0.1 tolerance, so
        // every box edge finds its line.
        foreach (var d in v.OrderBy(q => q)) if (l.Count == 0 || d - l[l.Count - 1] > .1) l.Add(d);
        return l;
    }
    private static int Idx(List<double> l, double v)
    {
        for (int i = 0; i < l.Count; i++) if (Math.Abs(l[i] - v) <= .1) return i;
        return -1;
    }
    /// <summary>Dress a brick by what the box IS (the import route's rules, one place).</summary>
    private static void Dress(TbBrick br, TbBox b) => TbSources.Dress(br, b);

    /// <summary>A face with nothing on it — one empty box, 129 wide, running the paper's height
    /// less 30.</summary>
    public static List<TbBox> EmptyStrip(string paper)
    {
        // an unknown paper is read as A0
        if (!TbTemplate.PaperSize(paper, out var pw, out var ph)) { pw = 1189; ph = 841; }
        // For A0 this gives 841 − 30 = 811 high.
        return new List<TbBox> { new TbBox { Id = "e1", Name = "Empty Space", Group = "office", Kind = "words", X = 0, Y = 0, W = 129, H = Math.Round(ph - 30, 1), ComesFrom = "Empty Space", TypedIn = "this window", Was = "(new)", Must = false } };
    }
}
