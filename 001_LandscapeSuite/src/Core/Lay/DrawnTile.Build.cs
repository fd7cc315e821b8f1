using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LandscapeSuite.Core.Lay
{
    /// <summary>
    /// A pattern the architect draws. Two kinds and no third: pieces of a pattern — one tile the
    /// hatch repeats; and a look of a pattern — the look the pattern gives the paving: the tile in the
    /// pattern's own lattice plus whatever the pattern carries into its joints.
    /// A look has no seam line and repeats by <see cref="RepeatRects"/>.
    /// </summary>
    public static class DrawnTile
    {
        public const int MaxLines = 200;
        /// <summary>The pattern's resolver, set by the add-in (it reads the .sqlite); the Core does not
        /// know the database. An unknown pattern yields null and its course stays a paused gap.</summary>
        public static Func<string, DrawnTileDef> Resolve;
        public const double ChordTol = 0.5;
        /// <summary>The AutoCAD layer a marked guide line is drawn on (File → Draw a pattern). A marked
        /// line on it completes a drawn pattern; it is not datum work, and the suite's saves leave it be.</summary>
        public const string GuideLayer = "LS-TILE-GUIDE";

        public static string RuleName(string r) { switch (r) { case "alt90": return "Alternate 90°"; case "pinwheel": return "Pinwheel"; case "mirror": return "Mirrored"; default: return "The Same Every Time"; } }
        public static string LattName(string l) { switch (l) { case "brick": return "Running"; case "halfdrop": return "Half-Drop"; default: return "Grid"; } }

        public static int ChordCount(double r, double sweep)
        {
            // This is the angle one chord may span so that its sagitta stays within ChordTol: half
            // of it is acos(1 − tol/r). Radii under 1 are treated as 1 so the acos argument stays
            // in range. For example, r = 100 gives acos(0.995) ≈ 0.1 rad, so step ≈ 0.2 rad.
            double step = 2 * Math.Acos(Math.Max(-1, Math.Min(1, 1 - ChordTol / Math.Max(r, 1.0))));
            // The count is clamped to 2..96 chords, and step is floored at 0.05 rad. For example,
            // a full turn at r = 100 needs 2π / 0.2 ≈ 31.4, so 32 chords; very large radii stop at
            // 96.
            return Math.Max(2, Math.Min(96, (int)Math.Ceiling(Math.Abs(sweep) / Math.Max(step, 0.05))));
        }

        public static List<LayPt[]> Circle(double cx, double cy, double r)
        {
            // A full circle gets at least 12 chords, even where the tolerance would allow fewer.
            int n = Math.Max(12, ChordCount(r, 2 * Math.PI)); var segs = new List<LayPt[]>();
            for (int i = 0; i < n; i++) { double a = 2 * Math.PI * i / n, b = 2 * Math.PI * (i + 1) / n; segs.Add(new[] { new LayPt(cx + r * Math.Cos(a), cy + r * Math.Sin(a)), new LayPt(cx + r * Math.Cos(b), cy + r * Math.Sin(b)) }); }
            return segs;
        }
        public static List<LayPt[]> Arc(double cx, double cy, double r, double a0, double sweep)
        {
            int n = ChordCount(r, sweep); var segs = new List<LayPt[]>();
            for (int i = 0; i < n; i++) { double a = a0 + sweep * i / n, b = a0 + sweep * (i + 1) / n; segs.Add(new[] { new LayPt(cx + r * Math.Cos(a), cy + r * Math.Sin(a)), new LayPt(cx + r * Math.Cos(b), cy + r * Math.Sin(b)) }); }
            return segs;
        }

        /// <summary>Complete a partial drawing by the pattern's own rule — the drawing is half or a quarter.
        /// none: drawn as given. half: touching its mirror across the length. quarter: two mirrors (square
        /// tiles). rot4: the drawing is the NE triangle of a square-in-square; three 90°-turn images about
        /// the tile centre complete it to the shared square.</summary>
        public static List<LayPt[]> Complete(IList<LayPt[]> segs, string sym, double w, double h)
        {
            // The drawn segments always come first in the result, and the completed images follow
            // them.
            var all = new List<LayPt[]>(segs);
            // The mirror across x = w/2 keeps y. It is used for the half and quarter completions.
            Func<LayPt[], LayPt[]> mx = s => new[] { new LayPt(w - s[0].X, s[0].Y), new LayPt(w - s[1].X, s[1].Y) };
            Func<LayPt[], LayPt[]> my = s => new[] { new LayPt(s[0].X, h - s[0].Y), new LayPt(s[1].X, h - s[1].Y) };
            switch (sym)
            {
                case "half": all.AddRange(segs.Select(mx)); break;
                // A quarter is mirrored across x, and then everything so far, including those
                // mirrors, is mirrored across y, giving four images. It returns early so the final
                // return is not reached with the unmirrored list.
                case "quarter": all.AddRange(segs.Select(mx)); var mirrored = new List<LayPt[]>(all); mirrored.AddRange(all.Select(my)); return mirrored;
                case "rot4":
                    // This maps (x, y) to (w − y·w/h, x·h/w). On a square tile it is (w − y, x), a
                    // quarter turn that keeps the centre (w/2, w/2) fixed. The w/h factors stretch
                    // the turn to a non-square frame.
                    Func<LayPt, LayPt> tq = p => new LayPt(w - p.Y * w / h, p.X * h / w);   // about (w/2,h/2)
                    var cur = new List<LayPt[]>(segs);
                    // Each pass turns the previous pass's images, not the drawing, so the three
                    // passes give the 90°, 180° and 270° images.
                    for (int turns = 0; turns < 3; turns++)
                    {
                        cur = cur.Select(s => new[] { tq(s[0]), tq(s[1]) }).ToList();
                        all.AddRange(cur);
                    }
                    break;
            }
            return all;
        }

        /// <summary>
        /// Each entry pairs a cell position, in whole tiles, with its transform in how[i] at the
        /// same index. sx × sy is the repeat's size in tiles: 2×2 for the turned rules, 2×1 for
        /// mirror, 1×1 for same.
        /// </summary>
        static int[][] Cells(string rule, out int sx, out int sy, out string[] how)
        {
            switch (rule)
            {
                case "alt90": sx = 2; sy = 2; how = new[] { "i", "r90", "r90", "i" }; return new[] { new[] { 0, 0 }, new[] { 1, 0 }, new[] { 0, 1 }, new[] { 1, 1 } };
                // Pinwheel walks the 2×2 cells anticlockwise so that each step adds another
                // quarter turn.
                case "pinwheel": sx = 2; sy = 2; how = new[] { "i", "r90", "r180", "r270" }; return new[] { new[] { 0, 0 }, new[] { 1, 0 }, new[] { 1, 1 }, new[] { 0, 1 } };
                case "mirror": sx = 2; sy = 1; how = new[] { "i", "mx" }; return new[] { new[] { 0, 0 }, new[] { 1, 0 } };
                default: sx = 1; sy = 1; how = new[] { "i" }; return new[] { new[] { 0, 0 } };
            }
        }

        static Func<LayPt, LayPt> Turn(string how, double w, double h)
        {
            double cx = w / 2, cy = h / 2;
            // Each step maps (x, y) to (−y, x) about the tile centre, a 90° anticlockwise turn,
            // and k repeats it. This is exact only for a square tile, which TurnRefusal demands
            // for the turned rules.
            Func<int, Func<LayPt, LayPt>> rot = k => (LayPt p) => { double x = p.X - cx, y = p.Y - cy; for (int i = 0; i < k; i++) { double nx = x; x = -y; y = nx; } return new LayPt(x + cx, y + cy); };
            switch (how)
            {
                case "r90": return rot(1);
                case "r180": return rot(2);
                case "r270": return rot(3);
                case "mx": return (LayPt p) => new LayPt(w - p.X, p.Y);
                default: return (LayPt p) => p;
            }
        }

        /// <summary>A turned repeat has to be square: you cannot quarter-turn a 600×900 edit into 900×600.
        /// Returns the reason when the size is refused, null when it will do.</summary>
        public static string TurnRefusal(string rule, double w, double h)
        {
            // The squareness test allows 1e-6 of difference, so sizes that only differ by rounding
            // still pass.
            if ((rule == "alt90" || rule == "pinwheel") && Math.Abs(w - h) > 1e-6)
                return "A tile turned by 90° in its lay has to be square: " + w.ToString("0.###", Inv) + " × " + h.ToString("0.###", Inv) + " is not. Choose Mirrored or The Same Every Time.";
            return null;
        }

        /// <summary>The repeat's own lattice in tile mm — grid, running bond or half-drop.</summary>
        public static void Lattice(string latt, double w, double h, out LayPt A, out LayPt B)
        {
            // Running bond shifts the second row by half a length (B = (w/2, h)). Half-drop shifts
            // the second column by half a height (A = (w, h/2)).
            if (latt == "brick") { A = new LayPt(w, 0); B = new LayPt(w / 2, h); }
            else if (latt == "halfdrop") { A = new LayPt(w, h / 2); B = new LayPt(0, h); }
            else { A = new LayPt(w, 0); B = new LayPt(0, h); }
        }

        /// <summary>A same-tile pattern already carries its own lattice inside; a turned one repeats the
        /// TURNED part on its own lattice — each cell is the tile turned then placed in its cell.</summary>
        static List<LayPt[]> IntoCells(IList<LayPt[]> tile, string rule, double w, double h, double pw, double ph, double inset)
        {
            // sx, sy and how are filled by Cells, but only the cell list and the transforms are
            // used here.
            int sx, sy; string[] how;
            var lines = new List<LayPt[]>();
            var cells = Cells(rule, out sx, out sy, out how);
            for (int i = 0; i < cells.Length; i++)
            {
                Func<LayPt, LayPt> f = Turn(how[i], w, h);
                // pw and ph are the cell pitch, which can be larger than the tile (tile plus
                // joint). The inset moves every cell's contents by the same amount, such as the
                // half-joint of a look.
                double ox = cells[i][0] * pw + inset, oy = cells[i][1] * ph + inset;
                foreach (var s in tile) { var a = f(s[0]); var b = f(s[1]); lines.Add(new[] { new LayPt(a.X + ox, a.Y + oy), new LayPt(b.X + ox, b.Y + oy) }); }
            }
            return lines;
        }

        /// <summary>Build the pieces of a pattern for size and fit. Two consumers: the gauge and fit
        /// telling (truth about what the pattern IS) and the file's .pat writer (what to write).</summary>
        public static DrawnBuild BuildPieces(DrawnTileDef d)
        {
            var b = new DrawnBuild();
            // The line count is taken after completion, so MaxLines applies to the completed tile,
            // not to what was drawn.
            var all = Complete(d.Segs, d.Sym, d.W, d.H); b.TileLines = all.Count;
            if (d.W <= 0 || d.H <= 0) { b.Error = "The repeat has no size."; return b; }
            if (b.TileLines > MaxLines) { b.Error = TooRich(b.TileLines); return b; }
            b.Error = TurnRefusal(d.Rule, d.W, d.H); if (b.Error != null) return b;

            List<LayPt[]> full;
            // A turned rule always repeats on the grid whatever lattice the definition names. The
            // same lr goes to the piece measuring, so measuring agrees with the families.
            string lr = d.Rule == "same" ? d.Latt : "grid";   // the turned variants repeat on a grid (a running bond of a turned tile is not a lay)
            if (d.Rule == "same")
            {
                full = all; Lattice(lr, d.W, d.H, out b.A, out b.B); b.Cw = d.W; b.Ch = d.H;
            }
            else
            {
                int sx, sy; string[] how; Cells(d.Rule, out sx, out sy, out how);
                full = IntoCells(all, d.Rule, d.W, d.H, d.W, d.H, 0);
                // For a turned rule, the repeat spans sx × sy tiles, e.g. 2 × 2 tiles of 300 give
                // a 600 × 600 repeat.
                b.A = new LayPt(sx * d.W, 0); b.B = new LayPt(0, sy * d.H); b.Cw = sx * d.W; b.Ch = sy * d.H;
            }
            var fam = LayFamilies.FromSegments(full, b.A, b.B);
            b.Families = fam.Families; b.Notes = fam.Notes;
            Snaps(b);
            b.PieceDims = PieceDimsOf(full, lr, b.A, b.B, b.Cw, b.Ch);
            // Pieces is the area column of PieceDims, so the two lists always line up by index.
            b.Pieces = b.PieceDims.Select(d2 => d2[0]).ToList();
            return b;
        }

        public static string TooRich(int lines) { return "Over " + MaxLines + " lines: " + lines + ". A tile this rich waits for tile cells (Slice 5)."; }

        /// <summary>A look of a pattern — the tile in the pattern's own lattice, carrying whatever the
        /// pattern gives the paving into its joints.
        /// Unlike a piece it has no seam line and usually no fit set: its .pat is stacked from
        /// zero so the parallelogram being the shape of the pattern's repeat IS the tile's length and width
        /// (AutoCAD puts no seam line at y=0), and it repeats by <see cref="RepeatRects"/> — the bond's A-Rect.</summary>
        public static string BondRefusal(string rule, LayBond bond)
        {
            // Only stack bond and the ½, ⅓ and ¼ running bonds pass this check; every other bond
            // is refused.
            if (bond != LayBond.Stack && bond != LayBond.Run2 && bond != LayBond.Run3 && bond != LayBond.Run4)
                return "A drawn look lays on Stack Bond or a Running Bond: " + LayPattern.BondName(bond) + " turns its tiles. Change this variant's laying pattern on its Variant Card.";
            // A turned look is built on its own grid of sx × sy cells, so only stack bond matches
            // it.
            if (rule != "same" && bond != LayBond.Stack) return "A look laid " + RuleName(rule) + " repeats on a grid, so it lays on Stack Bond; this variant is laid " + LayPattern.BondName(bond) + ". Choose The Same Every Time, or change the laying pattern on its Variant Card.";
            return null;
        }

        public static DrawnBuild BuildLook(DrawnTileDef d, LaySpec s)
        {
            var b = new DrawnBuild();
            var all = Complete(d.Segs, d.Sym, d.W, d.H); b.TileLines = all.Count;
            if (b.TileLines > MaxLines) { b.Error = TooRich(b.TileLines); return b; }
            b.Error = TurnRefusal(d.Rule, s.L, s.W) ?? BondRefusal(d.Rule, s.Bond);
            if (b.Error != null) return b;
            // The look's size IS the bond's A-Rect: the drawing is scaled to the tile's
            // length and width, and the .pat is stacked from zero.
            double len = s.L, wid = s.W;
            // The drawing is stretched independently in x and y to the variant's length and width.
            // A zero drawn side leaves that axis unscaled instead of dividing by zero.
            double kx = d.W > 0 ? len / d.W : 1, ky = d.H > 0 ? wid / d.H : 1;
            // The scaling is skipped when both factors are within 1e-9 of 1, so unscaled drawings
            // keep their own coordinates.
            if (Math.Abs(kx - 1) > 1e-9 || Math.Abs(ky - 1) > 1e-9)
                all = all.Select(q => new[] { new LayPt(q[0].X * kx, q[0].Y * ky), new LayPt(q[1].X * kx, q[1].Y * ky) }).ToList();
            // Each cell is the tile plus one full gap, and the tile sits half a gap in from each
            // edge. For example, 200 × 100 with a 10 mm gap gives a 210 × 110 cell with the tile's
            // corner at (5, 5).
            double g = s.EffGap, cellW = len + g, cellH = wid + g, jo = g / 2;
            int sx, sy; string[] how; Cells(d.Rule, out sx, out sy, out how);
            // the gap is the BODY's pencil square (a one-unit line outside every tile's boundary, so
            // adjacent tiles draw TWO clear squares and leave the mortar between them)
            var scratch = new List<LayPt[]>();
            if (g > 0)
            {
                // The outline is the tile's own rectangle shifted by the half-gap. With the
                // neighbours' outlines, the joint shows as two lines a gap apart.
                LayPt B0 = new LayPt(jo, jo), B1 = new LayPt(len + jo, jo), B2 = new LayPt(len + jo, wid + jo), B3 = new LayPt(jo, wid + jo);
                scratch.Add(new[] { B0, B1 }); scratch.Add(new[] { B1, B2 }); scratch.Add(new[] { B2, B3 }); scratch.Add(new[] { B3, B0 });
            }
            else
            {
                // With no gap, only the bottom and left edges are drawn, because each neighbour's
                // copy supplies the top and right edges. Four edges here would draw every seam
                // twice.
                scratch.Add(new[] { new LayPt(0, 0), new LayPt(len, 0) });
                scratch.Add(new[] { new LayPt(0, 0), new LayPt(0, wid) });
            }
            var full = new List<LayPt[]>();
            if (d.Rule == "same")
            {
                // The same rule takes its repeat vectors from the bond's A-Rect, rebuilt from the
                // spec's own values, so a running bond offsets the look like the bond's own hatch.
                LayPt ra, rb; LayPattern.RepeatRects(new LaySpec(s.Bond, s.L, s.W, s.Joint, s.Gap), out ra, out rb);
                b.A = ra; b.B = rb; b.Cw = cellW; b.Ch = cellH;
                full.AddRange(scratch);
                // The drawn lines get the same half-gap shift as the outline so they stay inside
                // the tile.
                foreach (var sq in all) full.Add(new[] { new LayPt(sq[0].X + jo, sq[0].Y + jo), new LayPt(sq[1].X + jo, sq[1].Y + jo) });
            }
            else
            {
                b.A = new LayPt(sx * cellW, 0); b.B = new LayPt(0, sy * cellH); b.Cw = sx * cellW; b.Ch = sy * cellH;
                // Cells is called again only for its list. The outline is copied into every cell,
                // untransformed, because a rectangle looks the same after the square turns or the
                // mirror.
                foreach (var c2 in Cells(d.Rule, out sx, out sy, out how))
                    foreach (var q in scratch) full.Add(new[] { new LayPt(q[0].X + c2[0] * cellW, q[0].Y + c2[1] * cellH), new LayPt(q[1].X + c2[0] * cellW, q[1].Y + c2[1] * cellH) });
                // The drawn lines are turned within len × wid and then placed on the cell pitch
                // with the half-gap inset.
                full.AddRange(IntoCells(all, d.Rule, len, wid, cellW, cellH, jo));
            }
            var fam = LayFamilies.FromSegments(full, b.A, b.B);
            b.Families = fam.Families; b.Notes = fam.Notes;
            Snaps(b);
            return b;
        }

        static void Snaps(DrawnBuild b)
        {
            // "line i → nearest straight (X° off)" and "... no straight within tolerance (Y mm over)"
            foreach (var n in b.Notes)
            {
                // This reads the number between the last "(" and "° off" in a note. Notes that do
                // not match leave MostDeg unchanged.
                int i = n.LastIndexOf('('), p = n.IndexOf("° off", i > 0 ? i : 0, StringComparison.Ordinal);
                if (i > 0 && p > i && double.TryParse(n.Substring(i + 1, p - i - 1), NumberStyles.Float, Inv, out double d)) b.MostDeg = Math.Max(b.MostDeg, d);
                // This reads the number between ", " and " mm over". The " mm over" search starts
                // at the beginning of the note, not after the bracket.
                int j = n.IndexOf(", ", i > 0 ? i : 0, StringComparison.Ordinal), k = n.IndexOf(" mm over", StringComparison.Ordinal);
                if (j > 0 && k > j && double.TryParse(n.Substring(j + 2, k - j - 2), NumberStyles.Float, Inv, out d)) b.MostMm = Math.Max(b.MostMm, d);
            }
        }

        /// <summary>The connected pieces in one repeat — areas, biggest first (square mm = pixels × cellArea
        /// ÷ N²). Recurring pieces count once; rarities below a small share of the repeat are dropped.
        /// The pieces are found by filling a raster of the repeat.</summary>
        public static List<double> PiecesOf(IList<LayPt[]> all, string latt, LayPt A, LayPt B, double cw, double ch, int n = 1800)
        { return PieceDimsOf(all, latt, A, B, cw, ch, n).Select(d => d[0]).ToList(); }

        /// <summary>Area and bounding size of each piece of one repeat. Dimensions tell the eye whether
        /// a loose piece is the reused body (long) or a cut sliver of the edge (short beside an equal area).
        /// The same tile on a grid needs only its own square — its neighbours sit behind it — so the repeat
        /// window is the cell; on a lattice the neighbour fans only touch it, so it is two cells plus one
        /// shifted copy of the tile, as the hatch itself sees it.</summary>
        public static List<double[]> PieceDimsOf(IList<LayPt[]> all, string latt, LayPt A, LayPt B, double cw, double ch, int n = 1800)
        {
            LayPt atw;
            // A rectangular lattice (A along x, B along y) needs no extra window. Rastering the
            // cell itself already wraps every piece on the torus.
            if (latt == "grid" || (Math.Abs(A.Y) < 1e-9 && Math.Abs(B.X) < 1e-9))
                return Raster(all, A, B, cw, ch, n);   // cell centred on the tile — its neighbours sit behind it
            LayPt B2, A2;
            // For a sheared lattice, the window is an axis-aligned pair of repeats: two rows high
            // for running bond, two columns wide for half-drop. The second copy is the tile moved
            // by the shearing vector.
            if (latt == "brick") { B2 = new LayPt(cw, 0); A2 = new LayPt(0, 2 * ch); atw = B; }
            else { B2 = new LayPt(2 * cw, 0); A2 = new LayPt(0, ch); atw = A; }
            var win = new List<LayPt[]>(all);
            // LayPt's + operator adds the offset to both ends of each line.
            win.AddRange(all.Select(s => new[] { s[0] + atw, s[1] + atw }));
            // The window's own vectors are B2 and A2, so the torus wraps at the window's edges,
            // not the sheared lattice.
            var raw = Raster(win, B2, A2, B2.X, A2.Y, n);
            // The window holds two repeats: a piece found twice (same area within 3 %) is one piece of the
            // repeat; a piece found once was cut at the window's line, so it counts half its area.
            var halved = new List<double[]>();
            while (raw.Count > 0)
            {
                var d = raw[0]; raw.RemoveAt(0);
                // The 3 % tolerance is relative to the piece taken first. For example, an area of
                // 10 000 matches anything from 9 700 to 10 300.
                int k = raw.FindIndex(q => Math.Abs(q[0] - d[0]) <= 0.03 * d[0]);
                if (k >= 0) { raw.RemoveAt(k); halved.Add(d); }
                else halved.Add(new[] { d[0] / 2, 0.0, 0.0 });
            }
            halved.Sort((x, y) => y[0].CompareTo(x[0]));
            return halved;
        }

        /// <summary>Recognise a measured piece among known sizes — area AND bounding box, and the right
        /// way up (a 50×190 piece is a 190×50 one on its side, so the pair or its swap matches). Returns
        /// the size's identity or null. A piece whose box does not account for its area is accepted only
        /// when EXACTLY ONE size agrees with it by area; otherwise it stays a count.
        /// Sizes are {name, {w,h}} in any consistent unit.</summary>
        /// <param name="cell">How much bigger the repeat cell is than the tile, in the same units as a
        /// dimension; it widens the two-unit grace for the box match. 0 keeps the
        /// flat grace.</param>
        public static string MatchSize(double[] dim, IEnumerable<KeyValuePair<string, double[]>> sizes, double cell = 1.0)
        {
            if (dim == null || sizes == null) return null;
            // The base grace is two units, widened by twice the cell allowance. The default cell =
            // 1 gives 4; a negative cell counts as 0.
            double grace = 2 + 2 * Math.Max(0, cell);
            var ss = sizes.ToList();
            // A piece is whole when its area fills its box within 3 %. For example, a 100 × 200
            // box holding an area of 19 500 is whole.
            bool whole = dim[1] > 0 && dim[2] > 0 && Math.Abs(dim[0] - dim[1] * dim[2]) <= 0.03 * dim[0];
            if (whole)
                foreach (var s in ss)
                    if ((Math.Abs(dim[1] - s.Value[0]) <= grace && Math.Abs(dim[2] - s.Value[1]) <= grace) || (Math.Abs(dim[1] - s.Value[1]) <= grace && Math.Abs(dim[2] - s.Value[0]) <= grace)) return s.Key;
            // A whole piece that matched no size by box gets no area match either.
            if (whole) return null;   // a full piece measured its own way is itself — never melded into another size
            // The area tolerance is twice the size's perimeter, a band two units wide all round.
            // For example, a 100 × 200 size accepts areas within 1 200 of 20 000.
            var cand = ss.Where(s => Math.Abs(dim[0] - s.Value[0] * s.Value[1]) <= (s.Value[0] + s.Value[1]) * 2 * 2).ToList();
            // Zero or several area candidates both give null, so an ambiguous piece is never
            // assigned a size.
            return cand.Count == 1 ? cand[0].Key : null;
        }

        static List<double[]> Raster(IList<LayPt[]> segs, LayPt A, LayPt B, double cw, double ch, int n)
        {
            // Ink every line of the repeat and its eight neighbours into an n × n torus, then label the
            // empty pixels into pieces with an explicit work stack, so no size runs out of call depth.
            bool[] ink = new bool[n * n];
            // f and h convert mm to pixels on each axis, so a rectangular cell is stretched to the
            // square n × n raster.
            double f = n / cw, h = n / ch;
            foreach (var s in segs)
            {
                for (int k = -1; k <= 1; k++) for (int l = -1; l <= 1; l++)
                    {
                        // Each line is drawn once for each of the nine offsets k·A + l·B, so lines
                        // from neighbouring repeats that cross the cell are inked too.
                        double x1 = (s[0].X + (A * k + B * l).X) * f, y1 = (s[0].Y + (A * k + B * l).Y) * h, x2 = (s[1].X + (A * k + B * l).X) * f, y2 = (s[1].Y + (A * k + B * l).Y) * h;
                        // There are two samples per pixel of length, plus one, so a line leaves no
                        // holes between its inked pixels.
                        int st = (int)Math.Ceiling(Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) * 2) + 1;
                        for (int t = 0; t <= st; t++)
                        {
                            double x = x1 + (x2 - x1) * t / st, y = y1 + (y2 - y1) * t / st;
                            // Samples more than a pixel outside the window are skipped; the copy
                            // shifted by a lattice vector inks them instead.
                            if (x < -1 || x > n || y < -1 || y > n) continue;
                            // Double modulo keeps negative rounded coordinates in 0..n−1.
                            int px = ((int)Math.Round(x) % n + n) % n, py = ((int)Math.Round(y) % n + n) % n;
                            ink[py * n + px] = true;
                        }
                    }
            }
            // Explicit-stack 4-connected labelling; each pixel keeps its unwrapped position so a piece that
            // crosses the torus seam still gets its true bounding box.
            int[] lab = new int[n * n]; for (int i = 0; i < lab.Length; i++) lab[i] = -1;
            // sx and sy hold each pixel's unwrapped coordinates, which can go below 0 or beyond n,
            // so the box of a piece across the seam stays contiguous.
            int[] sx = new int[n * n], sy = new int[n * n];
            var area = new List<double>(); var box = new List<int[]>();
            var work = new Stack<int>();
            for (int u = 0; u < n * n; u++)
            {
                if (ink[u] || lab[u] >= 0) continue;
                int id = area.Count; double cnt = 0;
                lab[u] = id; work.Push(u); sx[u] = u % n; sy[u] = u / n;
                int cxmin = sx[u], cxmax = sx[u], cymin = sy[u], cymax = sy[u];
                while (work.Count > 0)
                {
                    int v = work.Pop(); int vx = v % n, vy = v / n; cnt++;
                    int ux = sx[v], uy = sy[v];
                    if (ux < cxmin) cxmin = ux; if (ux > cxmax) cxmax = ux; if (uy < cymin) cymin = uy; if (uy > cymax) cymax = uy;
                    // The neighbours wrap in both directions, so a piece continues across the
                    // torus seam.
                    int[] nb = { vy * n + (vx + 1) % n, vy * n + (vx - 1 + n) % n, ((vy + 1) % n) * n + vx, ((vy - 1 + n) % n) * n + vx };
                    int[] dx = { 1, -1, 0, 0 }, dy = { 0, 0, 1, -1 };
                    for (int q = 0; q < 4; q++)
                    {
                        int w = nb[q]; if (ink[w] || lab[w] >= 0) continue;
                        // A neighbour takes its parent's unwrapped position plus the step, not its
                        // own wrapped index.
                        lab[w] = id; sx[w] = ux + dx[q]; sy[w] = uy + dy[q]; work.Push(w);
                    }
                }
                area.Add(cnt);
                // Two pixels are added to each span for the ink rows bounding the piece, and the
                // span is capped at n, a full window.
                box.Add(new[] { Math.Min(n, cxmax - cxmin + 2), Math.Min(n, cymax - cymin + 2) });
            }
            // Each inked pixel's area is shared among the pieces within two pixels of it.
            var near = new HashSet<int>();
            for (int z = 0; z < n * n; z++)
            {
                if (!ink[z]) continue;
                int ux = z % n, uy = z / n; near.Clear();
                // Each ink pixel looks in a 5 × 5 neighbourhood that wraps on the torus. Its one
                // pixel is split equally among the pieces it finds, so line pixels add to the
                // piece areas instead of being lost.
                for (int di = -2; di <= 2; di++) for (int dj = -2; dj <= 2; dj++)
                    { int lab2 = lab[(uy + di + n) % n * n + (ux + dj + n) % n]; if (lab2 >= 0) near.Add(lab2); }
                foreach (int lab2 in near) area[lab2] += 1.0 / near.Count;
            }
            // One pixel is cw·ch / n² square mm. For example, a 600 × 600 cell at n = 1800 gives
            // 0.111… mm² per pixel.
            double fullArea = cw * ch, scaleA = fullArea / ((double)n * n), cwpx = cw / n, chpx = ch / n;
            // Pieces at or below 0.4 % of the cell's area are dropped; at 600 × 600 that is 1 440
            // mm².
            var dims = new List<double[]>(); for (int i = 0; i < area.Count; i++) if (area[i] * scaleA > fullArea * 0.004) dims.Add(new[] { area[i] * scaleA, (double)box[i][0] * cwpx, (double)box[i][1] * chpx });
            return dims.OrderByDescending(d => d[0]).ToList();
        }

        /// <summary>The pattern name of a drawing: up to six letters of its name and a short hash of
        /// everything that shapes it.</summary>
        public static string PatBaseFor(DrawnTileDef d)
        {
            var key = new StringBuilder();   // everything that makes this drawing this pattern
            // The key holds every input that shapes the pattern, with numbers rounded by N. The
            // same drawing with the same settings always gives the same code.
            key.Append(d.Kind).Append('|').Append(N(d.W)).Append('|').Append(N(d.H)).Append('|').Append(d.Sym).Append('|')
               .Append(d.Rule).Append('|').Append(d.IsLook ? "" : d.Latt).Append('|');   // a look's lattice IS its bond code
            key.Append(SegsText(d.Segs));
            string code;
            // The first three SHA-1 bytes make six hex digits.
            using (var sha = SHA1.Create()) code = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key.ToString())), 0, 3).Replace("-", "");
            var alpha = new StringBuilder();
            foreach (char c in (d.Name ?? "").ToUpperInvariant())
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) { alpha.Append(c); if (alpha.Length == 6) break; }
            if (alpha.Length == 0) alpha.Append("TILE");
            // The longest result is "LS_DT_" + 6 letters + "_" + 6 hex, 19 characters.
            return "LS_DT_" + alpha + "_" + code;   // ≤ 31 chars
        }

        /// <summary>The pattern a chosen drawing writes under (what the variant card shows). A look's lattice
        /// is its bond's code — part of what makes it THIS pattern, so a piece under a running bond is not
        /// the same pattern as one under a stack bond, and the one keyed on its bond code resolves the other.</summary>
        public static string PatName(LaySpec s)
        {
            var d = Find(s.Drawn);
            // A pieces pattern keeps its base name. A look, or a name that cannot be found, gets
            // the bond code appended, and a "_G" gap suffix when there is an effective gap.
            return d != null && !d.IsLook ? s.Drawn : s.Drawn + "_" + LayPattern.BondCode(s.Bond) + (s.EffGap > 0 ? "_G" + LayPattern.NameNum(s.EffGap) : "");
        }

        /// <summary>The families of the drawn pattern a hatch names — accurate lines the hatch follows so
        /// the seams lie on the drawing; empty where it is not.</summary>
        public static List<PatFamily> Families(LaySpec s)
        {
            var b = For(s); return b != null && b.Ok ? b.Families : new List<PatFamily>();
        }

        /// <summary>The drawn pattern a chosen hatch writes, by name.</summary>
        public static DrawnBuild For(LaySpec s)
        {
            var d = Find(s.Drawn);
            if (d == null) return null;
            // The cache key adds the length and width to the pattern name, because a look is
            // scaled to them.
            var key = PatName(s) + "|" + N(s.L) + "x" + N(s.W);
            lock (_builds) { DrawnBuild v; if (_builds.TryGetValue(key, out v)) return v; }
            // The build runs outside the lock; another thread can build the same key at the same
            // time, and the last write stays.
            var b = d.IsLook ? BuildLook(d, s) : BuildPieces(d);
            lock (_builds) _builds[key] = b;
            return b;
        }

        /// <summary>A pattern's variant-card word: "drawn" says it IS a drawn pattern (shown on the
        /// Lay/Patterns tabs beside the jointed families), never that this tile is one.</summary>
        public static string Describe(LaySpec s)
        {
            var d = Find(s.Drawn);
            string what = d == null ? "a drawn tile" : (d.IsLook ? "a drawn look" : "drawn pieces");
            return what + " " + LayPattern.NameNum(s.L).Replace('p', '.') + " x " + LayPattern.NameNum(s.W).Replace('p', '.')
                + (d != null && d.IsLook ? " on " + LayPattern.BondName(s.Bond).Replace("½", "1/2").Replace("⅓", "1/3").Replace("¼", "1/4") : "")
                + (s.EffGap > 0 ? ", gap " + LayPattern.Num(s.EffGap, 3) + " mm" : "")
                + " (Landscape Suite)";
        }

        /// <summary>Recover the laying pattern from a drawn pattern's name (a fresh session, or a hatch
        /// placed without it). "LS_DT_{code}_{6hex}" is a pieces tile (the builder); "LS_DT_{code}_{6hex}
        /// _{lattice}[_G{mm}]" is a look of a pattern — the lattice segment is its bond's code ("1" one
        /// line, "2"/"3"/"4" a running bond at ½ / ⅓ / ¼), so a running-bond look still births running.</summary>
        public static LaySpec ParseName(string name)
        {
            if (string.IsNullOrEmpty(name) || !name.StartsWith("LS_DT_", StringComparison.OrdinalIgnoreCase)) return null;
            var p = name.Split('_');
            if (p.Length < 4) return null;
            // The base name is the first four "_" parts (LS, DT, letters, hex), the key Register
            // and Find use.
            var d = Find(string.Join("_", p, 0, 4));
            if (d == null) return null;
            // A pieces pattern comes back as a stack bond, one-line joint, zero gap, at the
            // drawing's own size.
            if (!d.IsLook) return new LaySpec(LayBond.Stack, d.W, d.H, LayJoint.OneLine, 0) { Drawn = d.PatBase };   // pieces ARE stack-bond work
            if (p.Length < 5) return null;
            // A sixth part means the name carried a gap, so the joint is "two"; otherwise "one".
            var s = LaySource.SpecFromBondCode(p[4], d.W, d.H, p.Length >= 6 ? "two" : "one", 0);
            if (s == null) return null;
            // The gap text follows its leading letter, with "p" as the decimal point, e.g. "G2p5"
            // gives 2.5.
            if (p.Length >= 6 && p[5].Length > 1 && double.TryParse(p[5].Substring(1).ToLowerInvariant().Replace('p', '.'), NumberStyles.Float, Inv, out double g)) s.Gap = g;
            s.Drawn = d.PatBase; return s;
        }

        /// <summary>Make a drawn pattern findable by name.</summary>
        public static void Register(DrawnTileDef d) { if (d == null) return; if (string.IsNullOrEmpty(d.PatBase)) d.PatBase = PatBaseFor(d); lock (_known) _known[d.PatBase] = d; }

        public static DrawnTileDef Find(string patBase)
        {
            if (string.IsNullOrEmpty(patBase)) return null;
            lock (_known) { DrawnTileDef d; if (_known.TryGetValue(patBase, out d)) return d; }
            // A successful resolve is cached in _known. A null result is not cached, so the
            // resolver is asked again next time; a throwing resolver is noted and treated as
            // unknown.
            try { var d = Resolve == null ? null : Resolve(patBase); if (d != null) lock (_known) _known[patBase] = d; return d; }
            catch (Exception ex) { Fault.Note("DrawnTile.Find — the drawn tile " + patBase + " could not be read", ex); return null; }
        }

        /// <summary>Drop a drawn pattern and every build made under its name, so an edited tile is built
        /// afresh.</summary>
        public static void Forget(string patBase)
        {
            if (string.IsNullOrEmpty(patBase)) return;
            lock (_known) _known.Remove(patBase);
            // Build keys begin with PatName, which begins with the base name, so a
            // case-insensitive prefix test removes every build of this pattern.
            lock (_builds) foreach (var k in _builds.Keys.Where(k => k.StartsWith(patBase, StringComparison.OrdinalIgnoreCase)).ToList()) _builds.Remove(k);
        }

        /// <summary>
        /// Four-decimal rounding is used both for the hash key and for line identity in Tidy, so
        /// near-equal coordinates compare equal.
        /// </summary>
        static string N(double v) { return Math.Round(v, 4).ToString("0.####", Inv); }
        public static string SegsText(IList<LayPt[]> segs) { return string.Join(";", segs.Select(s => N(s[0].X) + "," + N(s[0].Y) + "," + N(s[1].X) + "," + N(s[1].Y))); }
        public static List<LayPt[]> ParseSegs(string text)
        {
            var segs = new List<LayPt[]>();
            foreach (var part in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            { var v = part.Split(','); if (v.Length == 4 && double.TryParse(v[0], NumberStyles.Float, Inv, out double a) && double.TryParse(v[1], NumberStyles.Float, Inv, out double b) && double.TryParse(v[2], NumberStyles.Float, Inv, out double c) && double.TryParse(v[3], NumberStyles.Float, Inv, out double e)) segs.Add(new[] { new LayPt(a, b), new LayPt(c, e) }); }
            return segs;
        }

        // ── The AutoCAD side, same shapes ─────────────────────────────────────
        /// <summary>A drawing point in tile mm: its offset from the frame's placement, scaled by the
        /// millimetres per drawing unit.</summary>
        public static LayPt ToTileMm(double x, double y, double frameX, double frameY, double mmPerUnit)
        {
            return new LayPt((x - frameX) * mmPerUnit, (y - frameY) * mmPerUnit);
        }

        /// <summary>Whether a layer is the one marked completion lines live on.</summary>
        public static bool IsGuideLayer(string layer)
        {
            return !string.IsNullOrEmpty(layer) && string.Equals(layer.Trim(), GuideLayer, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The name a drawn pattern is STORED under on the File: "LS_TILE_" and the first twelve
        /// hex digits of its id (zeros when it has none).</summary>
        public static string TileFileName(DrawnTileDef d)
        {
            var code = new StringBuilder();
            // Only hex characters of the id are kept, lower-cased, and the first twelve are used.
            foreach (char c in (d?.Id ?? "").ToLowerInvariant())
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')) { code.Append(c); if (code.Length == 12) break; }
            if (code.Length == 0) code.Append("000000000000");
            return "LS_TILE_" + code;
        }

        // ── Resize matching ───────────────────────────────
        /// <summary>The size's identity for each measured piece — by WHOLE SIZE agreement first, because a
        /// non-conforming tile's cut sliver can meet a known size by area within grace.</summary>
        public static List<string> MatchPieces(DrawnBuild b, IList<KeyValuePair<string, double[]>> sizes)
        {
            var matched = new List<string>();
            if (b == null || !b.Ok || b.Pieces == null || sizes == null || sizes.Count == 0) return matched;
            // The cell allowance is one raster pixel at the default n = 1800, e.g. 600 / 1800 ≈
            // 0.33 mm.
            double cell = Math.Max(b.Cw, b.Ch) / 1800.0;
            for (int i = 0; i < b.Pieces.Count; i++)
            {
                // Without a dims entry, the piece is passed as area only, with a zeroed box, so it
                // can only match by area.
                double[] d = b.PieceDims != null && i < b.PieceDims.Count ? b.PieceDims[i] : new[] { b.Pieces[i], 0.0, 0.0 };
                matched.Add(MatchSize(d, sizes, cell));
            }
            return matched;
        }

        /// <summary>Millimetres to drawing units — unchanged when the drawing declares no unit.</summary>
        public static double ToUnits(double mm, double mmPerUnit) { return mmPerUnit > 0 ? mm / mmPerUnit : mm; }

        /// <summary>Every line once: specks shorter than half a unit go, a line drawn both ways round counts
        /// once, and for a look — a solid, its tile being the cell — the lines on the cell's own edges go.</summary>
        public static List<LayPt[]> Tidy(IList<LayPt[]> segs, double w, double h, bool look)
        {
            var out2 = new List<LayPt[]>(); var seen = new HashSet<string>();
            // A coordinate within 0.05 of an edge counts as on it.
            Func<double, double, bool> at = (v, edge) => Math.Abs(v - edge) < 0.05;
            foreach (var s in segs)
            {
                if ((s[1] - s[0]).Length < 0.5) continue;
                bool onEdge = (at(s[0].X, 0) && at(s[1].X, 0)) || (at(s[0].X, w) && at(s[1].X, w)) ||
                              (at(s[0].Y, 0) && at(s[1].Y, 0)) || (at(s[0].Y, h) && at(s[1].Y, h));
                // Only lines running along a cell edge are dropped; lines that merely touch an
                // edge stay.
                if (look && onEdge) continue;   // a look is a solid: its tile is the cell, its mating sides butt
                string key = N(s[0].X) + "," + N(s[0].Y) + ">" + N(s[1].X) + "," + N(s[1].Y);
                string back = N(s[1].X) + "," + N(s[1].Y) + ">" + N(s[0].X) + "," + N(s[0].Y);
                // The first drawing of a line wins; its reverse counts as the same line.
                if (seen.Contains(key) || seen.Contains(back)) continue;
                seen.Add(key); out2.Add(s);
            }
            return out2;
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static readonly string[] Syms = { "none", "half", "quarter", "rot4" };
        public static readonly string[] Rules = { "same", "alt90", "pinwheel", "mirror" };
        public static readonly string[] Latts = { "grid", "brick", "halfdrop" };
        static readonly Dictionary<string, DrawnBuild> _builds = new Dictionary<string, DrawnBuild>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, DrawnTileDef> _known = new Dictionary<string, DrawnTileDef>(StringComparer.OrdinalIgnoreCase);
    }
}
