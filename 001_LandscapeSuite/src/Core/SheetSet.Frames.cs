/*
 * Handles a sheet set's key-plan frames: which frame (piece) each sheet sits on, and how sheets
 * that lost their frame are found again. HeldPiece, ByPlace and ByName pick a piece by overlap, by
 * the old centre point or by a part label, using the rotated-box tests InsideFrame and
 * OverlapShare. FollowAndWrite saves re-followed sheets and keeps or forgets a lost sheet's old
 * frame as semicolon text in a Db setting; LostFrameOf reads that text back. It also places seam
 * lines and their labels on paper, and edits the Seg lists that build sheet numbers, dropping a
 * separator next to any part that prints empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LandscapeSuite.Data;
namespace LandscapeSuite.Core {
  public static partial class SheetSet {
    /// <summary>
    /// A negative Cut is always lost and a positive Cut never is. With Cut == 0, the sheet counts
    /// as lost only when its category is a cut category in ctx.Cats and a part name can be read
    /// from it.
    /// </summary>
    public static bool LostPiece(ProjectSheet s, Ctx ctx) {
      if (s == null || IsOut(s)) return false;
      if (s.Cut < 0) return true;
      if (s.Cut > 0 || ctx == null || ctx.Cats == null) return false;
      var cat = CatOf(s, ctx.DwgCat);
      if (!ctx.Cats.IsCut(cat)) return false;
      return PartNamed(s) != null;
    }
    /// <summary>
    /// Looks in Title, then Layout, then the file name without extension, and returns the first
    /// hit. GetFileNameWithoutExtension can throw on a bad path, so a failure counts as an empty
    /// file name.
    /// </summary>
    public static string PartNamed(ProjectSheet s) {
      if (s == null) return null;
      string file;
      try { file = string.IsNullOrEmpty(s.Path)
        ? "" : Path.GetFileNameWithoutExtension(s.Path) ?? ""; }
      catch { file = ""; }
      foreach (var words in new[] { s.Title, s.Layout, file }) {
        var got = PartIn(words);
        if (got != null) return got;
      }
      return null;
    }
    public static string PartIn(string words) {
      if (string.IsNullOrWhiteSpace(words)) return null;
      var m = PartRx.Match(words);
      if (!m.Success) return null;
      // Spaces are removed and the text is upper-cased, so a group 1 of "b 2" gives "B2".
      return m.Groups[1].Value.Replace(" ", "").ToUpperInvariant();
    }
    public static Frame FrameLabelled(List<Frame> frames, string label) {
      if (frames == null || string.IsNullOrEmpty(label)) return null;
      foreach (var f in frames) {
        if (f == null) continue;
        var pointedAt = string.IsNullOrEmpty(f.Label)
          ? f.I.ToString(CultureInfo.InvariantCulture) : f.Label;
        if (string.Equals(pointedAt, label, StringComparison.OrdinalIgnoreCase)) return f;
      }
      return null;
    }
    public static bool InsideFrame(Frame f, double x, double y) {
      if (f == null) return false;
      // Turns the point's offset from the centre into the frame's own axes, with A converted from
      // degrees. Example: W=10, H=4, A=90, centre (0,0), point (0,4) gives along=4 and across=0,
      // which is inside. The 1e-6 margin lets points on the edge count.
      var rad = f.A * Math.PI / 180.0;
      var cos = Math.Cos(rad); var sin = Math.Sin(rad);
      var dx = x - f.Cx; var dy = y - f.Cy;
      var along  = dx * cos + dy * sin;
      var across = -dx * sin + dy * cos;
      return Math.Abs(along) <= f.W / 2 + 1e-6 && Math.Abs(across) <= f.H / 2 + 1e-6;
    }
    /// <summary>
    /// Estimates the share of a's area that lies in b by testing 121 cell-centre points on an 11×11
    /// grid over a. For example, 60 points inside gives about 0.496, just under ByPlace's 0.5 bar.
    /// A null frame, or an a with no size, gives 0.
    /// </summary>
    public static double OverlapShare(Frame a, Frame b) {
      if (a == null || b == null || a.W <= 0 || a.H <= 0) return 0;
      var rad = a.A * Math.PI / 180.0;
      var cos = Math.Cos(rad); var sin = Math.Sin(rad);
      const int n = 11; var in_ = 0;
      for (var i = 0; i < n; i++)
        for (var j = 0; j < n; j++) {
          var u = ((i + 0.5) / n) * a.W - a.W / 2;
          var v = ((j + 0.5) / n) * a.H - a.H / 2;
          var x = a.Cx + u * cos - v * sin;
          var y = a.Cy + u * sin + v * cos;
          if (InsideFrame(b, x, y)) in_++;
        }
      return in_ / (double)(n * n);
    }
    internal static int ByPlace(Frame old, List<Frame> after) {
      if (old == null || after == null) return 0;
      int best = 0; double bestShare = 0;
      foreach (var f in after) {
        if (f == null) continue;
        var share = OverlapShare(old, f);
        var keepsTheCentre = InsideFrame(f, old.Cx, old.Cy);
        // A frame qualifies with at least half of old inside it, or with a quarter when it also
        // holds old's centre.
        var holds = share >= 0.5 || (share >= 0.25 && keepsTheCentre);
        if (!holds) continue;
        // Only a strictly larger share replaces the best, so on a tie the earlier frame in the
        // list is kept. The result is 0 when no frame qualifies.
        if (share <= bestShare + 1e-9) continue;
        bestShare = share; best = f.I;
      }
      return best;
    }
    internal static int ByName(string label, List<Frame> after, Frame old) {
      var f = FrameLabelled(after, label);
      if (f == null) return 0;
      // A name match is refused when the named frame neither overlaps old nor holds old's centre,
      // so a label reused far away is not followed.
      if (old != null && OverlapShare(old, f) <= 0
        && !InsideFrame(f, old.Cx, old.Cy)) return 0;
      return f.I;
    }
    public static int HeldPiece(ProjectSheet s, Frame old, List<Frame> frames) {
      if (s == null || frames == null) return 0;
      // Placement wins first. If no frame qualifies, the first frame that holds old's centre is
      // used. Only after both fail does the sheet's part label decide, and 0 means no piece was
      // found.
      var here = ByPlace(old, frames);
      if (here <= 0 && old != null)
        foreach (var f in frames)
          if (f != null && InsideFrame(f, old.Cx, old.Cy)) { here = f.I; break; }
      if (here > 0) return here;
      var f2 = FrameLabelled(frames, PartNamed(s));
      return f2 != null ? f2.I : 0;
    }
    public static List<Rematch> NameMatches(List<Frame> frames, IEnumerable<ProjectSheet> lost) {
      return NameMatches(frames, lost, null, null);
    }
    public static List<Rematch> NameMatches(List<Frame> frames,
      IEnumerable<ProjectSheet> lost, IEnumerable<ProjectSheet> set,
      Func<ProjectSheet, string> planOf) {
      var found = new List<Rematch>();
      if (frames == null || lost == null) return found;
      // Without planOf every sheet falls in one plan "", so keys are only "|cut".
      Func<ProjectSheet, string> plan = x =>
        (planOf == null ? "" : (planOf(x) ?? "")).ToUpperInvariant();
      var done = new HashSet<string>(StringComparer.Ordinal);
      var isLost = new HashSet<string>(StringComparer.Ordinal);
      foreach (var L in lost) if (L != null) isLost.Add(L.Id ?? "");
      // Pieces already held by placed sheets that are not in the lost list are claimed up front. A
      // lost sheet is then not matched onto them, and two lost sheets in one plan cannot share a
      // piece: the first claim wins.
      if (set != null)
        foreach (var s in set)
          if (s != null && s.Cut > 0 && !IsOut(s) && !isLost.Contains(s.Id ?? ""))
            done.Add(plan(s) + "|" + s.Cut);
      foreach (var s in lost) {
        if (s == null) continue;
        var f = FrameLabelled(frames, PartNamed(s));
        if (f == null) continue;
        var k = plan(s) + "|" + f.I;
        if (!done.Add(k)) continue;
        found.Add(new Rematch { S = s, Cut = f.I,
          Label = string.IsNullOrEmpty(f.Label)
            ? f.I.ToString(CultureInfo.InvariantCulture) : f.Label });
      }
      return found;
    }
    public static string LostFrameText(Frame f) {
      if (f == null) return "";
      // "R" round-trips the doubles, and semicolons are removed from the label so LostFrameParse
      // can split the text. Example: label "B2", centre (10,20), size 30×40, angle 0 gives
      // "B2;10;20;30;40;0".
      Func<double, string> N = x => x.ToString("R", CultureInfo.InvariantCulture);
      return (f.Label ?? "").Replace(";", "") + ";" + N(f.Cx) + ";" + N(f.Cy)
        + ";" + N(f.W) + ";" + N(f.H) + ";" + N(f.A);
    }
    public static Frame LostFrameParse(string text) {
      if (string.IsNullOrWhiteSpace(text)) return null;
      var p = text.Split(new[] { ';' });
      // Six fields are needed, and width and height must be positive. The parsed frame gets I = 0
      // because it no longer names a piece.
      if (p.Length < 6) return null;
      var c = CultureInfo.InvariantCulture;
      double cx, cy, w, h, a;
      if (!double.TryParse(p[1], NumberStyles.Float, c, out cx)
        || !double.TryParse(p[2], NumberStyles.Float, c, out cy)
        || !double.TryParse(p[3], NumberStyles.Float, c, out w)
        || !double.TryParse(p[4], NumberStyles.Float, c, out h)
        || !double.TryParse(p[5], NumberStyles.Float, c, out a)
        || w <= 0 || h <= 0) return null;
      return new Frame { I = 0, Label = p[0], Cx = cx, Cy = cy, W = w, H = h, A = a };
    }
    public static Frame LostFrameOf(string sheetId) {
      if (string.IsNullOrEmpty(sheetId)) return null;
      // A read failure is noted through Fault.Note and treated as no stored frame.
      try { return LostFrameParse(Db.GetSetting(LostKeyPrefix + sheetId)); }
      catch (Exception ex) { Fault.Note("SheetSet.LostFrameOf", ex); return null; }
    }
    static void KeepLostFrame(string sheetId, Frame f) {
      if (string.IsNullOrEmpty(sheetId) || f == null) return;
      try { Db.SetSetting(LostKeyPrefix + sheetId, LostFrameText(f)); }
      catch (Exception ex) { Fault.Note("SheetSet.KeepLostFrame", ex); }
    }
    static void ForgetLostFrame(string sheetId) {
      if (string.IsNullOrEmpty(sheetId)) return;
      try {
        // Writes "" only when something was stored, so a sheet with nothing saved causes no write.
        var had = Db.GetSetting(LostKeyPrefix + sheetId);
        if (!string.IsNullOrEmpty(had)) Db.SetSetting(LostKeyPrefix + sheetId, "");
      }
      catch (Exception ex) { Fault.Note("SheetSet.ForgetLostFrame", ex); }
    }
    public static List<ProjectSheet> FollowAndWrite(List<Frame> before,
      List<Frame> after, List<ProjectSheet> sheets) {
      // frameOf is handed to Refollow and read afterwards for each moved sheet's old frame, keyed
      // by Id.
      var frameOf = new Dictionary<string, Frame>(StringComparer.Ordinal);
      var moved = Refollow(before, after, sheets, frameOf);
      foreach (var s in moved) {
        Db.UpdateSheet(s);
        // A sheet that became lost keeps its old frame so it can be matched again later. A placed
        // one has its saved frame cleared. Cut == 0 leaves the setting as it is.
        if (s.Cut < 0) {
          Frame old;
          if (frameOf.TryGetValue(s.Id ?? "", out old))
            KeepLostFrame(s.Id, old);
        }
        else if (s.Cut > 0) ForgetLostFrame(s.Id);
      }
      return moved;
    }
    public static void PutOnPiece(ProjectSheet s, int cut) {
      if (s == null || cut <= 0) return;
      s.Cut = cut;
      Db.UpdateSheet(s);
      ForgetLostFrame(s.Id);
    }
    public static Seam SeamBetween(Frame a, Frame b) {
      if (a == null || b == null) return null;
      var rad = a.A * Math.PI / 180.0;
      var cos = Math.Cos(rad); var sin = Math.Sin(rad);
      // b's centre is expressed in a's axes. b is then treated as a box lined up with a, and its
      // extents are intersected with a's half-sizes.
      var dx = b.Cx - a.Cx; var dy = b.Cy - a.Cy;
      var ex = dx * cos + dy * sin;
      var ey = -dx * sin + dy * cos;
      // Frames turned by more than 45° from a's axes, modulo 180°, have their width and height
      // swapped, so b's size is measured along a's axes. For example, a at 0° and b at 90° are swapped.
      var turn = Math.Abs(b.A - a.A) % 180.0;
      bool sideways = turn > 45 && turn < 135;
      double hb = sideways ? b.H : b.W, vb = sideways ? b.W : b.H;
      double L = Math.Max(-a.W / 2, ex - hb / 2), R = Math.Min(a.W / 2, ex + hb / 2);
      double B = Math.Max(-a.H / 2, ey - vb / 2), T = Math.Min(a.H / 2, ey + vb / 2);
      // Frames that only touch or miss each other give no seam. Example: a and b both 10×10 at
      // A=0, with b's centre at (8,0): L=3, R=5, B=-5, T=5.
      if (R <= L + 1e-9 || T <= B + 1e-9) return null;
      double lx, ly, rx, ry;
      // When b lies more to the side than above or below, measured against a's proportions, the
      // seam runs across at the middle of the overlap. In the example it runs from (4,-5) to (4,5)
      // in a's axes, and W maps that back to world coordinates.
      if (Math.Abs(ex) / a.W >= Math.Abs(ey) / a.H) { rx = lx = (L + R) / 2; ly = B; ry = T; }
      else { ry = ly = (B + T) / 2; lx = L; rx = R; }
      Func<double, double, double[]> W = (u, v) => new[] {
        a.Cx + u * cos - v * sin, a.Cy + u * sin + v * cos };
      var one = W(lx, ly); var other = W(rx, ry);
      return new Seam { A = a.I, B = b.I,
        X1 = one[0], Y1 = one[1], X2 = other[0], Y2 = other[1] };
    }
    public static List<Seam> Seams(KeyPlan k) {
      var seen = new List<Seam>();
      if (k == null) return seen;
      var all = Frames(k);
      var done = new HashSet<long>();
      foreach (var f in all) {
        var hood = NeighboursOf(k, f.I);
        foreach (var m in new[] { hood.Left, hood.Right, hood.Up, hood.Down }) {
          // Neighbour numbers index the frame list from 1, so anything outside 1..Count is
          // skipped.
          if (m <= 0 || m > all.Count) continue;
          // An order-free pair key means each seam is built once. Frames 3 and 7 give 300007 from
          // either side.
          var key = (long)Math.Min(f.I, m) * 100000 + Math.Max(f.I, m);
          if (!done.Add(key)) continue;
          var w = SeamBetween(f, all[m - 1]);
          if (w != null) seen.Add(w);
        }
      }
      return seen;
    }
    public static List<Seam> SeamsOf(KeyPlan k, int cut) {
      var seen = new List<Seam>();
      if (k == null || cut < 1) return seen;
      var all = Frames(k);
      if (cut > all.Count) return seen;
      var hood = NeighboursOf(k, cut);
      foreach (var m in new[] { hood.Left, hood.Right, hood.Up, hood.Down }) {
        if (m <= 0 || m > all.Count) continue;
        var w = SeamBetween(all[cut - 1], all[m - 1]);
        if (w != null) seen.Add(w);
      }
      return seen;
    }
    public static void ToPaper(double wx, double wy,
      double targetX, double targetY, double twist,
      double viewCx, double viewCy, double scale,
      double paperCx, double paperCy, out double px, out double py) {
      // Shifts by the target, rotates by twist (in radians, as Math.Cos takes), then scales about
      // the view and paper centres. Example: twist 0, target (100,50), view centre (0,0), scale 2,
      // paper centre (5,5) maps (101,51) to (7,7).
      var cos = Math.Cos(twist); var sin = Math.Sin(twist);
      var ux = wx - targetX; var uy = wy - targetY;
      var rx = cos * ux - sin * uy;
      var ry = sin * ux + cos * uy;
      px = paperCx + (rx - viewCx) * scale;
      py = paperCy + (ry - viewCy) * scale;
    }
    public static bool Clip(ref double x1, ref double y1,
      ref double x2, ref double y2,
      double minX, double minY, double maxX, double maxY) {
      // Clips the segment to the box by narrowing the parameter range [tIn, tOut] along it, one
      // box edge at a time (the Liang–Barsky method). A segment parallel to an edge and outside
      // it, or a range that becomes empty, returns false and leaves the points untouched.
      double tIn = 0, tOut = 1;
      var dx = x2 - x1; var dy = y2 - y1;
      var p = new[] { -dx, dx, -dy, dy };
      var q = new[] { x1 - minX, maxX - x1, y1 - minY, maxY - y1 };
      for (var i = 0; i < 4; i++) {
        if (Math.Abs(p[i]) < 1e-12) { if (q[i] < 0) return false; continue; }
        var r = q[i] / p[i];
        if (p[i] < 0) { if (r > tOut) return false; if (r > tIn) tIn = r; }
        else { if (r < tIn) return false; if (r < tOut) tOut = r; }
      }
      // Example: (-5,5)–(15,5) in the box 0..10 gets tIn = 0.25 and tOut = 0.75, which gives
      // (0,5)–(10,5).
      var nx1 = x1 + tIn * dx; var ny1 = y1 + tIn * dy;
      var nx2 = x1 + tOut * dx; var ny2 = y1 + tOut * dy;
      x1 = nx1; y1 = ny1; x2 = nx2; y2 = ny2;
      return true;
    }
    public static void LabelPlace(double x1, double y1, double x2, double y2,
      double nx, double ny, double h, int words, bool outside,
      out double tx, out double ty, out double angle, out double[] tri) {
      var len = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
      // A zero-length seam falls back to the x axis, so there is no division by zero.
      var tux = len > 0 ? (x2 - x1) / len : 1; var tuy = len > 0 ? (y2 - y1) / len : 0;
      var nox = -tuy; var noy = tux;
      var mx = (x1 + x2) / 2; var my = (y1 + y2) / 2;
      // The normal is flipped to point from the seam's midpoint toward (nx,ny). outside then sends
      // the label that way, and false sends it the opposite way.
      if ((nx - mx) * nox + (ny - my) * noy < 0) { nox = -nox; noy = -noy; }
      double ox = outside ? nox : -nox, oy = outside ? noy : -noy;
      angle = Readable(Math.Atan2(tuy, tux));
      var hx = -Math.Sin(angle); var hy = Math.Cos(angle);
      var ex = Math.Cos(angle); var ey = Math.Sin(angle);
      var half = CoverShare * h;
      // When the text's up direction points back toward the seam, the label moves one extra height
      // out.
      var stacked = hx * ox + hy * oy > 0 ? half : half + h;
      tx = mx + ox * stacked; ty = my + oy * stacked;
      // Text width is estimated at 0.62·h per word, with at least one word. The triangle of size
      // 0.45·h sits before the text's start, and its tip points along the flipped normal, toward
      // (nx,ny).
      var wide = Math.Max(1, words) * h * 0.62;
      var left = mx - ex * (wide / 2 + 1.2 * h) + ox * (half + h / 2);
      var right = my - ey * (wide / 2 + 1.2 * h) + oy * (half + h / 2);
      var s = 0.45 * h;
      tri = new[] { left + nox * s, right + noy * s,
        left - nox * s - ex * s, right - noy * s - ey * s,
        left - nox * s + ex * s, right - noy * s + ey * s };
    }
    /// <summary>
    /// Folds an angle into (-π/2, π/2] so text never reads upside down. Example: 3π/4 becomes -π/4.
    /// </summary>
    public static double Readable(double a) {
      while (a <= -Math.PI / 2 + 1e-9) a += Math.PI;
      while (a > Math.PI / 2 + 1e-9) a -= Math.PI;
      return a;
    }
    internal static string NeighbourNumber(ProjectSheet s, Ctx ctx) {
      if (s == null) return "";
      // Temporary sheets made by MatchTextForNeighbour carry an Id starting with PrintedId, and
      // they return their printed number as typed.
      if ((s.Id ?? "").StartsWith(PrintedId, StringComparison.Ordinal))
        return (s.Number ?? "").Trim();
      if (NumberOf(s) <= 0 || ctx == null) return "";
      // _inNumber makes a nested call during NumberFor return "" instead of entering NumberFor
      // again. The finally block resets it even when NumberFor throws.
      if (_inNumber) return "";
      _inNumber = true;
      try { return NumberFor(s, ctx); }
      finally { _inNumber = false; }
    }
    public static string MatchTextForNeighbour(int cut, string cat,
      string path, string printed, Ctx ctx) {
      if (ctx == null) return "";
      ProjectSheet placed = null;
      var list = ctx.Sheets ?? new List<ProjectSheet>();
      foreach (var x in list) {
        if (x == null || x.Cut != cut || IsOut(x)) continue;
        if (string.Equals(CatOf(x, ctx.DwgCat), cat ?? "", StringComparison.OrdinalIgnoreCase))
        { placed = x; break; }
      }
      if (placed != null) return MatchTextFor(placed, ctx);
      // If no sheet in that category sits on the cut, a temporary sheet is built that holds the
      // printed number. NeighbourNumber recognises it by its PrintedId prefix.
      return MatchTextFor(new ProjectSheet { Id = PrintedId + cut,
        Cut = cut, Discipline = cat ?? "",
        Path = path ?? "", Number = printed ?? "" }, ctx);
    }
    public static bool IsSeparator(Seg sg) {
      // Any text part of at most one character, an empty one included, counts as a separator.
      return sg != null && sg.K == "text" && (sg.V ?? "").Length <= 1;
    }
    public static string SeparatorOf(List<Seg> L) {
      if (L == null) return "";
      foreach (var sg in L) if (IsSeparator(sg)) return sg.V ?? "";
      return "";
    }
    public static void InsertPart(List<Seg> L, int at, Seg part) {
      if (L == null || part == null) return;
      at = Math.Max(0, Math.Min(L.Count, at));
      var sep = SeparatorOf(L);
      var before = at > 0 ? L[at - 1] : null;
      var after = at < L.Count ? L[at] : null;
      // The list's first separator is reused to keep one separator between non-text parts.
      // Example: inserting C at the end of [A,"-",B] gives [A,"-",B,"-",C], and inserting at 0
      // gives [C,"-",A,"-",B].
      if (part.K == "text" || sep.Length == 0) { L.Insert(at, part); return; }
      if (before != null && !IsSeparator(before)) {
        L.Insert(at, new Seg { K = "text", V = sep });
        L.Insert(at + 1, part);
      }
      else {
        L.Insert(at, part);
        if (after != null && !IsSeparator(after))
          L.Insert(at + 1, new Seg { K = "text", V = sep });
      }
    }
    public static void RemovePart(List<Seg> L, Seg part) {
      if (L == null || part == null) return;
      var i = L.IndexOf(part);
      if (i < 0) return;
      L.RemoveAt(i);
      if (part.K == "text") return;
      // The separator before the removed part goes first, otherwise the one after it. Removing B
      // from [A,"-",B] leaves [A].
      if (i - 1 >= 0 && IsSeparator(L[i - 1])) L.RemoveAt(i - 1);
      else if (i < L.Count && IsSeparator(L[i])) L.RemoveAt(i);
    }
    public static ProjectSheet SampleSheet(IEnumerable<ProjectSheet> set, Ctx ctx) {
      var L = set == null ? new List<ProjectSheet>()
        : set.Where(x => x != null && !IsOut(x)).ToList();
      // Prefers a placed sheet that has a number, then any numbered sheet, then the fixed StandIn
      // sheet.
      foreach (var s in L) if (s.Cut > 0 && NumberOf(s) > 0) return s;
      foreach (var s in L) if (NumberOf(s) > 0) return s;
      return StandIn();
    }
    public static ProjectSheet StandIn() {
      return new ProjectSheet { Id = "sample", Number = "001",
        Layout = "Layout1", Path = "", Cut = 1, Discipline = "Softscape" };
    }
    public static string PrintParts(List<Seg> L, int start, ProjectSheet s, Ctx ctx) {
      if (L == null || ctx == null) return "";
      if (start < 0) start = 0;
      int n = L.Count;
      var texts = new string[n];
      var dead = new bool[n];
      for (int i = start; i < n; i++) texts[i] = SegText(L[i], s, ctx) ?? "";
      for (int i = start; i < n; i++) {
        var sg = L[i];
        // A non-text part that prints empty is dropped together with one neighbouring separator,
        // preferring the one that follows it.
        if (sg == null || sg.K == "text" || texts[i].Length > 0) continue;
        dead[i] = true;
        if (i + 1 < n && IsSeparator(L[i + 1]) && !dead[i + 1]) dead[i + 1] = true;
        else if (i - 1 >= start && IsSeparator(L[i - 1]) && !dead[i - 1]) dead[i - 1] = true;
      }
      var b = new StringBuilder();
      string key = null;
      for (int i = start; i < n; i++) {
        if (dead[i] || texts[i].Length == 0) continue;
        // A separator is written only after some text and never twice in a row, and a trailing one
        // is cut at the end. Example: [Area,"-",Code,"-",Num] with Code empty prints "Area-Num".
        if (IsSeparator(L[i])) { if (key == null && b.Length > 0) { b.Append(texts[i]); key = texts[i]; } }
        else { b.Append(texts[i]); key = null; }
      }
      if (key != null) b.Length -= key.Length;
      return b.ToString();
    }
    public static string GapMark(Seg sg) {
      return "[" + PartName(sg) + "?]";
    }
    public static string MissingPart(ProjectSheet s, Ctx ctx) {
      if (s == null || ctx == null || ctx.Nm == null || ctx.Cats == null) return null;
      // A typed number means nothing is missing. In hand mode nothing is derived, so only the
      // typed number counts.
      if (TypedNumber(s, ctx.Nm) != null) return null;
      if (ctx.Nm.ByHand) return "No number typed for it yet";
      return MissingCode(s, ctx);
    }
    public static string MissingCode(ProjectSheet s, Ctx ctx) {
      if (s == null || ctx == null || ctx.Nm == null || ctx.Cats == null) return null;
      foreach (var sg in ctx.Nm.Title) {
        if (sg == null || sg.Opt) continue;
        if (sg.K != "category") continue;
        var cat = CatOf(s, ctx.DwgCat);
        var code = ctx.Cats.Code(cat);
        // An empty code and "??" are both reported as missing for a required category part.
        if (string.IsNullOrEmpty(code) || code == "??")
          return (string.IsNullOrEmpty(cat) ? "Its category" : cat)
            + " has no category code yet";
      }
      return null;
    }
    public static string AreaSource(ProjectSheet s, Ctx ctx) {
      if (s == null) return "";
      var path = s.Path ?? "";
      string stored;
      // The order of choice is: the sheet's own path if it has a stored drawing code; then its own
      // path if any category lists it as a work file; then a work file of its category that has a
      // stored code; then that category's first file.
      if (ctx != null && ctx.Nm != null && path.Length > 0
        && ctx.Nm.DwgCodes.TryGetValue(path, out stored)
        && !string.IsNullOrEmpty(stored)) return path;
      var work = WorkFiles(ctx);
      if (work != null && work.Count > 0) {
        foreach (var row in work.Values)
          if (path.Length > 0 && row.Any(w => XrefPaths.SamePath(w, path))) return path;
        List<string> mine;
        // When its category has no work files, the sheet's own path is used only if DwgCat knows
        // it, else "".
        if (!work.TryGetValue(CatOf(s, ctx.DwgCat), out mine) || mine == null
          || mine.Count == 0) {
          return ctx.DwgCat != null && path.Length > 0
            && ctx.DwgCat.ContainsKey(path) ? path : "";
        }
        if (ctx.Nm != null)
          foreach (var f in mine)
            if (ctx.Nm.DwgCodes.TryGetValue(f, out stored)
              && !string.IsNullOrEmpty(stored)) return f;
        return mine[0];
      }
      return path;
    }
    public static Dictionary<string, List<string>> WorkFiles(Ctx ctx) {
      if (ctx == null) return null;
      // Computed once and cached on ctx. Later changes to DwgCat are not seen until WorkByCat is
      // cleared.
      if (ctx.WorkByCat != null) return ctx.WorkByCat;
      if (ctx.DwgCat == null) return null;
      ctx.WorkByCat = WorkByCategory(ctx.DwgCat, IsSheetFileSafe);
      return ctx.WorkByCat;
    }
    public static Dictionary<string, List<string>> WorkByCategory(
      IEnumerable<KeyValuePair<string, string>> dwgCat, Func<string, bool> isSheet) {
      // Keys ignore case, so "Softscape " and "softscape" group together after trimming. The first
      // spelling seen becomes the key.
      var work = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
      foreach (var row in dwgCat ?? new Dictionary<string, string>()) {
        if (string.IsNullOrEmpty(row.Key)) continue;
        if (isSheet != null && isSheet(row.Key)) continue;
        var cat = (row.Value ?? "").Trim();
        if (cat.Length == 0) continue;
        List<string> files;
        if (!work.TryGetValue(cat, out files)) {
          files = new List<string>(); work[cat] = files;
        }
        files.Add(row.Key);
      }
      return work;
    }
    static bool IsSheetFileSafe(string path) {
      // A file whose role can't be read counts as a work file rather than a sheet.
      try { return DrawingRole.IsSheet(path); } catch { return false; }
    }
    public static string WaitLine(List<string> empty) {
      if (empty == null || empty.Count == 0) return "";
      var gives = new List<string>();
      // The Number hint is added when any empty part is not Area, and the Drawing Codes hint when
      // Area is empty.
      if (empty.Any(x => x != "Area"))
        gives.Add("Project Info ▸ The Number gives them one");
      if (empty.Contains("Area"))
        gives.Add("the plan's work file gives the Area"
          + " · Project Info ▸ The Number ▸ Change the Pattern… ▸ Drawing Codes");
      return EmptyPartsLine(empty) + " · the files wait: "
        + string.Join(" · ", gives);
    }
    public static int DisciplineIndex(List<Seg> title) {
      if (title == null) return -1;
      for (int i = 0; i < title.Count; i++) {
        var sg = title[i];
        if (sg != null && sg.K == "project"
          && string.Equals(sg.F, "discipline", StringComparison.OrdinalIgnoreCase))
          return i;
      }
      return -1;
    }
    public static string NumberFrom(ProjectSheet s, Ctx ctx, string from) {
      var full = NumberFor(s, ctx);
      if (full.Length == 0 || string.IsNullOrEmpty(from)
        || ctx == null || ctx.Nm == null) return full;
      return CutFrom(full, s, ctx, from);
    }
    static string CutFrom(string full, ProjectSheet s, Ctx ctx, string from) {
      if (!string.Equals(from, "discipline", StringComparison.OrdinalIgnoreCase))
        return full;
      var i = DisciplineIndex(ctx.Nm.Title);
      // Only "discipline" is supported. If the discipline part is missing or first, nothing is
      // cut.
      if (i <= 0) return full;
      var before = new StringBuilder();
      for (int k = 0; k < i; k++) before.Append(SegText(ctx.Nm.Title[k], s, ctx));
      var cut = before.ToString();
      // Strips the text of the parts before the discipline. Example: parts "LS","-",discipline
      // "PL" with full "LS-PL-101" give "PL-101". Failing that, the number is cut from the first
      // place the discipline text appears, or returned whole.
      if (cut.Length > 0 && full.StartsWith(cut, StringComparison.Ordinal))
        return full.Substring(cut.Length);
      var d = SegText(ctx.Nm.Title[i], s, ctx);
      var at = d.Length > 0 ? full.IndexOf(d, StringComparison.Ordinal) : -1;
      return at < 0 ? full : full.Substring(at);
    }
  }
}
