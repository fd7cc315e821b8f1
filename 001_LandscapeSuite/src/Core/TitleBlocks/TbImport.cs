/*
 * Reads an already drawn title block from its lines and texts and builds a template of bricks laid
 * on grids. Read runs the whole import in order: it snaps near-square lines exact and finds a
 * right strip and/or bottom band from the long ruling lines. It then infers paper and margins, and
 * CellsIn cuts each area into closed cells that receive the texts. MergeTables folds a revision
 * table into one cell, BuildArea lays a spacer brick per cell, and Guess names each brick through
 * KindOf, Dress and NumberRuns before the grids are filled, collapsed and checked. Answer is
 * called afterwards to settle a question left on a brick, and all steps share the tolerance Tol.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core.TitleBlocks
{
    // A title block already drawn, read into a template. What the import does, and what
    // stops it:
    //   - it reads the lines and texts of the block and names the cells, using what they
    //     print: the words of their labels, and the tags of the attributes they carry.
    //     When the cell is not clear a question is raised on the brick; Answer settles it
    //     and clears the question so that it is not asked twice.
    //   - it reads a rectangle that is wholly cells into one grid and records the paper
    //     and each area's margins, so the block is a template and not a picture.
    //   - it finds the revision table (a run of identical rows beside a description
    //     header) and makes it a living table — rows, direction, columns.
    public static class TbImport
    {
        /// <summary>
        /// Two coordinates closer than this count as the same line; grouping lines, matching cell
        /// edges to grid lines and joining cells into rows all use it, so raising it merges ruling
        /// lines that are drawn closer together than the new value.
        /// </summary>
        private const double Tol = 0.3;
        /// <summary>
        /// Share of a grid edge that drawn segments must cover for Covered to treat it as a wall;
        /// an edge whose segments leave more than a tenth of it open is not a wall, and the two
        /// grid boxes beside it join into one cell.
        /// </summary>
        private const double Cover = 0.9;

        /// <summary>
        /// Returns a result with Refused set and Template not assigned when the lines cannot give
        /// cells: no lines, fewer than four square lines, neither a strip nor a band, or no closed
        /// cells. Otherwise Template, Cells and Notes are filled, and a grid that fails
        /// TbGrid.Check is only noted, not refused.
        /// </summary>
        public static TbImportResult Read(TbImportInput inp)
        {
            TbImportResult res = new TbImportResult();
            if (inp == null || inp.Lines == null || inp.Lines.Count == 0)
            {
                res.Refused = "no lines were found — a title block is read from its lines.";
                return res;
            }

            List<TbSeg> square = new List<TbSeg>();
            List<TbSeg> diag = new List<TbSeg>();
            foreach (TbSeg seg in inp.Lines)
            {
                // Segments shorter than 0.5 are dropped before sorting, so very short marks never
                // become walls or count as diagonals.
                if (seg.Length < 0.5)
                    continue;
                // A segment counts as square when its run across is within 2% of its run along
                // (0.02 at least): a vertical 100 long may lean by 2 in x. Square snaps these
                // exact; the rest go to diag, which is read again only in Dress to spot a triangle
                // in a revision letter cell.
                if (Math.Abs(seg.X1 - seg.X2) <= 0.02 * Math.Max(1d, Math.Abs(seg.Y1 - seg.Y2))
                    || Math.Abs(seg.Y1 - seg.Y2) <= 0.02 * Math.Max(1d, Math.Abs(seg.X1 - seg.X2)))
                    square.Add(Square(seg));
                else
                    diag.Add(seg);
            }
            // Four is the fewest lines that can close a single box, so fewer cannot give a cell.
            if (square.Count < 4)
            {
                res.Refused = "too few square lines to make cells from.";
                return res;
            }

            // Attribute texts are only counted for the result here; the count plays no part in
            // finding cells.
            foreach (TbText text in inp.Texts)
            {
                if (text != null && text.IsAttr)
                    res.Attributes++;
            }

            // The bounding box is taken over square lines only, so diagonals and texts never widen
            // the block.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (TbSeg seg in square)
            {
                minX = Math.Min(minX, Math.Min(seg.X1, seg.X2));
                maxX = Math.Max(maxX, Math.Max(seg.X1, seg.X2));
                minY = Math.Min(minY, Math.Min(seg.Y1, seg.Y2));
                maxY = Math.Max(maxY, Math.Max(seg.Y1, seg.Y2));
            }
            double width = maxX - minX;
            double height = maxY - minY;

            // Ruling lines, as {position, from, to}: verticals whose longest merged run reaches
            // 80% of the height and horizontals reaching 60% of the width. Only these are used to
            // find the strip, the band and the frame around them.
            List<double[]> verticals = Longs(square, true, 0.8 * height);
            List<double[]> horizontals = Longs(square, false, 0.6 * width);
            verticals.Sort((a, b) => a[0].CompareTo(b[0]));
            horizontals.Sort((a, b) => a[0].CompareTo(b[0]));

            // Both are {x1, y1, x2, y2}: strip is a column on the right, band a row along the
            // bottom; either may stay null.
            double[] strip = null;
            double[] band = null;

            // Strip search: each pair of neighbouring long verticals 15 to 35% of the width apart
            // is a candidate, scored by horizontal lines lying wholly inside it and crossing at
            // least a quarter of its width. The score must beat best, which starts at 2, so three
            // dividers are the fewest. Example: width 400, verticals at 300 and 380 give w 80,
            // within 15..140, and five dividers make the strip {300, y1, 380, y2}.
            int best = 2;
            for (int i = 0; i + 1 < verticals.Count; i++)
            {
                double x1 = verticals[i][0];
                double x2 = verticals[i + 1][0];
                double w = x2 - x1;
                if (w < 15d || w > 0.35 * width)
                    continue;
                // The candidate runs from the lower bottom to the higher top of its two verticals.
                double y1 = Math.Min(verticals[i][1], verticals[i + 1][1]);
                double y2 = Math.Max(verticals[i][2], verticals[i + 1][2]);
                int count = 0;
                foreach (TbSeg seg in square)
                {
                    if (IsH(seg) && seg.Y1 > y1 + Tol && seg.Y1 < y2 - Tol
                        && Math.Min(seg.X1, seg.X2) >= x1 - Tol && Math.Max(seg.X1, seg.X2) <= x2 + Tol
                        && Math.Abs(seg.X2 - seg.X1) >= 0.25 * w)
                        count++;
                }
                // On an equal score with a strip already found, the candidate further right
                // replaces it.
                if (count > best || count == best && strip != null && x1 > strip[0])
                {
                    best = count;
                    strip = new double[] { x1, y1, x2, y2 };
                }
            }

            // Band search mirrors the strip: neighbouring long horizontals 15 to 35% of the height
            // apart, scored by verticals inside. Best starts at 1, so two dividers are the fewest,
            // and because horizontals are sorted upward and only a higher score replaces, a tie
            // keeps the lower band.
            best = 1;
            for (int i = 0; i + 1 < horizontals.Count; i++)
            {
                double y1 = horizontals[i][0];
                double y2 = horizontals[i + 1][0];
                double h = y2 - y1;
                if (h < 15d || h > 0.35 * height)
                    continue;
                double x1 = Math.Min(horizontals[i][1], horizontals[i + 1][1]);
                double x2 = Math.Max(horizontals[i][2], horizontals[i + 1][2]);
                // The band is cut at the strip's left edge, so the strip's own dividers are not
                // counted as the band's.
                if (strip != null)
                    x2 = Math.Min(x2, strip[0]);
                int count = 0;
                foreach (TbSeg seg in square)
                {
                    if (IsV(seg) && seg.X1 > x1 + Tol && seg.X1 < x2 - Tol
                        && Math.Min(seg.Y1, seg.Y2) >= y1 - Tol && Math.Max(seg.Y1, seg.Y2) <= y2 + Tol
                        && Math.Abs(seg.Y2 - seg.Y1) >= 0.25 * h)
                        count++;
                }
                // A candidate is taken only when its lower line lies below minY + Tol × height,
                // that is within 0.3 of the block's height above its bottom.
                if (count > best && y1 < minY + Tol * height)
                {
                    best = count;
                    band = new double[] { x1, y1, x2, y2 };
                }
            }

            // When no ruling lines gave either area, the block's proportions decide: at least 1.8
            // times taller than wide is a strip, at least 2.5 times wider than tall is a band, and
            // between these the import is refused. Example: 60 wide and 400 tall gives 400 ≥ 108,
            // so the whole box is a strip.
            if (strip == null && band == null)
            {
                if (height >= 1.8 * width)
                    strip = new double[] { minX, minY, maxX, maxY };
                else if (width >= 2.5 * height)
                    band = new double[] { minX, minY, maxX, maxY };
                else
                {
                    res.Refused = "no strip on the right and no band along the bottom could be told from the lines.";
                    return res;
                }
            }

            // The strip is narrowed vertically to the lowest and highest long horizontal that
            // crosses its full width, but only when those two lines are more than 15 apart.
            if (strip != null)
            {
                double lo = double.MaxValue;
                double hi = double.MinValue;
                foreach (double[] hz in horizontals)
                {
                    if (hz[1] <= strip[0] + Tol && hz[2] >= strip[2] - Tol && hz[0] >= strip[1] - Tol && hz[0] <= strip[3] + Tol)
                    {
                        lo = Math.Min(lo, hz[0]);
                        hi = Math.Max(hi, hz[0]);
                    }
                }
                if (hi - lo > 15d)
                    strip = new double[] { strip[0], lo, strip[2], hi };
            }
            // With both areas, the strip is extended down to the band's bottom so the two share
            // one bottom edge.
            if (strip != null && band != null)
                strip = new double[] { strip[0], Math.Min(strip[1], band[1]), strip[2], strip[3] };

            // Each import gets a fresh Guid as its id, so importing the same file twice gives two
            // templates.
            TbTemplate template = new TbTemplate
            {
                Id = Guid.NewGuid().ToString(),
                Name = NameFrom(inp.FileName),
                ImportedFrom = FileOnly(inp.FileName)
            };
            // "both" when a strip and a band were found, otherwise the one that was.
            template.Shape = strip != null && band != null ? "both" : strip != null ? "strip" : "band";

            // Paper comes from the input when known; a zero, negative or NaN size is treated as
            // unknown below.
            double paperW = inp.PaperW;
            double paperH = inp.PaperH;
            double paperX = inp.PaperX;
            double paperY = inp.PaperY;
            double left = minX;
            double right = maxX;
            double bottom = minY;
            double top = maxY;
            // For a strip, the frame's left edge is the nearest long vertical more than 15 left of
            // the strip that spans its height within 1.5. When none exists and a band was found,
            // the band's left edge is used, else the bounding box's.
            if (strip != null)
            {
                right = strip[2];
                bottom = strip[1];
                top = strip[3];
                double gap = double.MaxValue;
                foreach (double[] vt in verticals)
                {
                    if (vt[0] < strip[0] - 15d && vt[1] <= strip[1] + 1.5 && vt[2] >= strip[3] - 1.5 && strip[0] - vt[0] < gap)
                    {
                        gap = strip[0] - vt[0];
                        left = vt[0];
                    }
                }
                if (gap == double.MaxValue && band != null)
                    left = band[0];
            }
            else if (band != null)
            {
                // For a band, the frame's top is the first long horizontal more than 15 above the
                // band that spans its width within 1.5; horizontals are sorted upward, so the
                // lowest such line wins.
                left = band[0];
                right = band[2];
                bottom = band[1];
                foreach (double[] hz in horizontals)
                {
                    if (hz[0] > band[3] + 15d && hz[1] <= band[0] + 1.5 && hz[2] >= band[2] - 1.5)
                    {
                        top = hz[0];
                        break;
                    }
                }
            }

            // Without a paper size, A4 up to A0 are tried in turn and the first that holds the
            // frame within 0.5 and is no more than about 1.67 times its width is taken, with the
            // frame centred on it. Example: frame 400 wide on a sheet 420 wide gives paperX = left
            // − 10.
            if (!(paperW > 0d) || !(paperH > 0d))
            {
                double frameW = right - left;
                double frameH = top - bottom;
                foreach (string size in new string[] { "A4", "A3", "A2", "A1", "A0" })
                {
                    double pw, ph;
                    TbTemplate.PaperSize(size, out pw, out ph);
                    if (pw + 0.5 >= frameW && ph + 0.5 >= frameH && frameW >= 0.6 * pw)
                    {
                        paperW = pw;
                        paperH = ph;
                        paperX = left - (pw - frameW) / 2d;
                        paperY = bottom - (ph - frameH) / 2d;
                        break;
                    }
                }
            }
            // Margins are the distances from paper edges to the frame, rounded to 0.01 and never
            // negative; an empty name from PaperOf falls back to A1.
            if (paperW > 0d && paperH > 0d)
            {
                string paper = TbTemplate.PaperOf(paperW, paperH);
                template.Paper = paper.Length > 0 ? paper : "A1";
                template.MarginL = Math.Max(0d, Round(left - paperX));
                template.MarginR = Math.Max(0d, Round(paperX + paperW - right));
                template.MarginB = Math.Max(0d, Round(bottom - paperY));
                template.MarginT = Math.Max(0d, Round(paperY + paperH - top));
            }

            // Strip cells come before band cells; that order sets the cell indices used by
            // BuildArea, Guess and NumberRuns.
            List<TbFoundCell> cells = new List<TbFoundCell>();
            if (strip != null)
                cells.AddRange(CellsIn(square, strip, "strip"));
            if (band != null)
                cells.AddRange(CellsIn(square, band, "band"));
            if (cells.Count == 0)
            {
                res.Refused = "the lines make no closed cells.";
                return res;
            }

            // Each text goes to the first cell whose box holds its point within 0.01; a text on a
            // shared edge goes to whichever cell comes first, and a text outside every cell is not
            // kept.
            foreach (TbText text in inp.Texts)
            {
                if (text == null)
                    continue;
                foreach (TbFoundCell cell in cells)
                {
                    if (text.X >= cell.X1 - 0.01 && text.X <= cell.X2 + 0.01 && text.Y >= cell.Y1 - 0.01 && text.Y <= cell.Y2 + 0.01)
                    {
                        cell.Texts.Add(text);
                        break;
                    }
                }
            }

            // MergeTables needs the texts already placed, since it finds tables by their header
            // words; it returns a new list in which each table's cells are replaced by one cell,
            // and all later indices refer to this list.
            cells = MergeTables(cells, res);
            res.Cells = cells;
            if (strip != null)
                BuildArea(template, template.Strip, cells, strip, "strip");
            if (band != null)
                BuildArea(template, template.Band, cells, band, "band");
            // Guess needs the bricks from BuildArea, each tagged with its cell index; TbGrid.Fill
            // then runs on the strip in every case and on the band only when the template has one.
            Guess(template, cells, inp, diag, res);
            TbGrid.Fill(template, "strip");
            if (template.HasBand)
                TbGrid.Fill(template, "band");
            res.Template = template;

            // A grid that does not check out is kept and only reported in Notes.
            string problem = TbGrid.Check(template);
            if (problem != null)
                res.Notes.Add("the cells did not make a clean grid: " + problem);
            return res;
        }

        /// <summary>
        /// Cuts the region reg {x1, y1, x2, y2} into cells: square segments are clipped to it,
        /// their positions give grid lines, each grid edge is a wall when Covered says so, and
        /// boxes joined through open edges are flood-filled into regions. A region inside another
        /// region's bounding box joins it, and each joined region is cut into rectangles, each
        /// returned as a cell carrying area and whether it framed another region.
        /// </summary>
        internal static List<TbFoundCell> CellsIn(List<TbSeg> segs, double[] reg, string area)
        {
            double x1 = reg[0];
            double y1 = reg[1];
            double x2 = reg[2];
            double y2 = reg[3];

            List<TbSeg> vs = new List<TbSeg>();
            List<TbSeg> hs = new List<TbSeg>();
            foreach (TbSeg seg in segs)
            {
                if (IsV(seg))
                {
                    // Verticals more than Tol outside the region are skipped; the rest are clipped
                    // to its height, and pieces of 0.2 or less are dropped.
                    if (seg.X1 < x1 - Tol || seg.X1 > x2 + Tol)
                        continue;
                    double lo = Math.Max(Math.Min(seg.Y1, seg.Y2), y1);
                    double hi = Math.Min(Math.Max(seg.Y1, seg.Y2), y2);
                    if (hi - lo > 0.2)
                        vs.Add(new TbSeg(seg.X1, lo, seg.X1, hi));
                }
                else if (IsH(seg) && !(seg.Y1 < y1 - Tol) && !(seg.Y1 > y2 + Tol))
                {
                    // Horizontals lying within Tol of the region's height are clipped to its width
                    // in the same way.
                    double lo = Math.Max(Math.Min(seg.X1, seg.X2), x1);
                    double hi = Math.Min(Math.Max(seg.X1, seg.X2), x2);
                    if (hi - lo > 0.2)
                        hs.Add(new TbSeg(lo, seg.Y1, hi, seg.Y1));
                }
            }

            // The region's own edges are always grid lines; AddUnique folds positions within Tol
            // of one already listed.
            List<double> xs = new List<double> { x1, x2 };
            List<double> ys = new List<double> { y1, y2 };
            foreach (TbSeg seg in vs)
                AddUnique(xs, seg.X1);
            foreach (TbSeg seg in hs)
                AddUnique(ys, seg.Y1);
            xs.Sort();
            ys.Sort();
            // Trim removes an outer line within 1 of its neighbour: a region edge at 100 with a
            // rule at 100.6 gives one line, not a 0.6 sliver of a column.
            Trim(xs);
            Trim(ys);

            // nx columns and ny rows of grid boxes; with no inner lines this is one box and one
            // cell.
            int nx = xs.Count - 1;
            int ny = ys.Count - 1;
            if (nx < 1 || ny < 1)
                return new List<TbFoundCell>();

            // vWall[ix, iy] is the vertical edge at xs[ix] between ys[iy] and ys[iy + 1];
            // hWall[ix, iy] is the horizontal edge at ys[iy] between xs[ix] and xs[ix + 1]. Outer
            // edges are walls always, so a fill cannot leave the grid.
            bool[,] vWall = new bool[nx + 1, ny];
            bool[,] hWall = new bool[nx, ny + 1];
            for (int ix = 0; ix <= nx; ix++)
                for (int iy = 0; iy < ny; iy++)
                    vWall[ix, iy] = ix == 0 || ix == nx || Covered(vs, true, xs[ix], ys[iy], ys[iy + 1]);
            for (int ix = 0; ix < nx; ix++)
                for (int iy = 0; iy <= ny; iy++)
                    hWall[ix, iy] = iy == 0 || iy == ny || Covered(hs, false, ys[iy], xs[ix], xs[ix + 1]);

            // -1 marks a box not yet given a region.
            int[,] ids = new int[nx, ny];
            for (int ix = 0; ix < nx; ix++)
                for (int iy = 0; iy < ny; iy++)
                    ids[ix, iy] = -1;

            // Flood fill with an explicit stack: each box still at -1 starts region number count.
            // A box is numbered when pushed, so none is pushed twice.
            int count = 0;
            Stack<int[]> stack = new Stack<int[]>();
            for (int ix = 0; ix < nx; ix++)
            {
                for (int iy = 0; iy < ny; iy++)
                {
                    if (ids[ix, iy] >= 0)
                        continue;
                    ids[ix, iy] = count;
                    stack.Push(new int[] { ix, iy });
                    while (stack.Count > 0)
                    {
                        int[] at = stack.Pop();
                        int cx = at[0];
                        int cy = at[1];
                        // Moving right crosses vWall[cx + 1], left vWall[cx], up hWall[cx, cy + 1]
                        // and down hWall[cx, cy].
                        if (cx + 1 < nx && !vWall[cx + 1, cy] && ids[cx + 1, cy] < 0)
                        {
                            ids[cx + 1, cy] = count;
                            stack.Push(new int[] { cx + 1, cy });
                        }
                        if (cx - 1 >= 0 && !vWall[cx, cy] && ids[cx - 1, cy] < 0)
                        {
                            ids[cx - 1, cy] = count;
                            stack.Push(new int[] { cx - 1, cy });
                        }
                        if (cy + 1 < ny && !hWall[cx, cy + 1] && ids[cx, cy + 1] < 0)
                        {
                            ids[cx, cy + 1] = count;
                            stack.Push(new int[] { cx, cy + 1 });
                        }
                        if (cy - 1 >= 0 && !hWall[cx, cy] && ids[cx, cy - 1] < 0)
                        {
                            ids[cx, cy - 1] = count;
                            stack.Push(new int[] { cx, cy - 1 });
                        }
                    }
                    count++;
                }
            }

            // Bounding box per region in grid indices, as {minX, minY, maxX, maxY}.
            int[][] boxes = new int[count][];
            for (int id = 0; id < count; id++)
                boxes[id] = new int[] { int.MaxValue, int.MaxValue, -1, -1 };
            for (int ix = 0; ix < nx; ix++)
            {
                for (int iy = 0; iy < ny; iy++)
                {
                    int[] box = boxes[ids[ix, iy]];
                    box[0] = Math.Min(box[0], ix);
                    box[1] = Math.Min(box[1], iy);
                    box[2] = Math.Max(box[2], ix);
                    box[3] = Math.Max(box[3], iy);
                }
            }

            // A region whose box lies strictly inside another's on all four sides is joined to the
            // first such outer region, provided the outer region does not fill its own box; that
            // outer one is marked framed. A box drawn inside a ring-shaped zone thus becomes part
            // of the zone rather than a cell of its own.
            int[] parent = new int[count];
            bool[] framed = new bool[count];
            for (int id = 0; id < count; id++)
                parent[id] = id;
            for (int inner = 0; inner < count; inner++)
            {
                for (int outer = 0; outer < count; outer++)
                {
                    if (inner == outer)
                        continue;
                    int[] ib = boxes[inner];
                    int[] ob = boxes[outer];
                    // Rect is true when the outer region fills its box, meaning the inner one
                    // cannot sit in a hole of it.
                    if (ib[0] > ob[0] && ib[2] < ob[2] && ib[1] > ob[1] && ib[3] < ob[3] && !Rect(ids, ob, outer))
                    {
                        parent[inner] = outer;
                        framed[outer] = true;
                        break;
                    }
                }
            }
            // An outer region may itself be inner to another, so each chain is followed to its
            // root and every region is pointed straight at it.
            for (int id = 0; id < count; id++)
            {
                int root = id;
                while (parent[root] != root)
                    root = parent[root];
                parent[id] = root;
            }

            // Each root is handled once through seen: its boxes are marked and cut into
            // rectangles, so a non-rectangular region gives several cells, all with the root's
            // framed flag. Grid index r[2] + 1 turns the last box into its right edge line.
            List<TbFoundCell> found = new List<TbFoundCell>();
            HashSet<int> seen = new HashSet<int>();
            for (int id = 0; id < count; id++)
            {
                int root = parent[id];
                if (!seen.Add(root))
                    continue;
                bool[,] mine = new bool[nx, ny];
                for (int ix = 0; ix < nx; ix++)
                    for (int iy = 0; iy < ny; iy++)
                        mine[ix, iy] = parent[ids[ix, iy]] == root;
                foreach (int[] r in Rectangles(mine, nx, ny))
                {
                    found.Add(new TbFoundCell
                    {
                        X1 = xs[r[0]],
                        Y1 = ys[r[1]],
                        X2 = xs[r[2] + 1],
                        Y2 = ys[r[3] + 1],
                        Area = area,
                        Framed = framed[root]
                    });
                }
            }
            return found;
        }

        /// <summary>
        /// Only the two end lines are checked, and only when at least three lines exist, so two
        /// lines always remain; close pairs inside the list stay.
        /// </summary>
        private static void Trim(List<double> l)
        {
            if (l.Count >= 3 && l[1] - l[0] < 1d)
                l.RemoveAt(0);
            if (l.Count >= 3 && l[l.Count - 1] - l[l.Count - 2] < 1d)
                l.RemoveAt(l.Count - 1);
        }

        /// <summary>
        /// True when every grid box within the bounding box belongs to region id.
        /// </summary>
        private static bool Rect(int[,] ids, int[] box, int id)
        {
            for (int ix = box[0]; ix <= box[2]; ix++)
                for (int iy = box[1]; iy <= box[3]; iy++)
                    if (ids[ix, iy] != id)
                        return false;
            return true;
        }

        /// <summary>
        /// Cuts the marked boxes into rectangles greedily, scanning rows upward and boxes left to
        /// right: from each unused box it goes right as far as boxes are free, then up while the
        /// whole span is free. Example: boxes (0,0), (1,0) and (0,1) give {0,0,1,0} and then
        /// {0,1,0,1}.
        /// </summary>
        private static List<int[]> Rectangles(bool[,] mine, int nx, int ny)
        {
            List<int[]> rects = new List<int[]>();
            bool[,] used = new bool[nx, ny];
            for (int iy = 0; iy < ny; iy++)
            {
                for (int ix = 0; ix < nx; ix++)
                {
                    if (!mine[ix, iy] || used[ix, iy])
                        continue;
                    int endX = ix;
                    while (endX + 1 < nx && mine[endX + 1, iy] && !used[endX + 1, iy])
                        endX++;
                    int endY = iy;
                    while (endY + 1 < ny)
                    {
                        bool full = true;
                        for (int x = ix; x <= endX; x++)
                        {
                            if (!mine[x, endY + 1] || used[x, endY + 1])
                            {
                                full = false;
                                break;
                            }
                        }
                        if (!full)
                            break;
                        endY++;
                    }
                    for (int x = ix; x <= endX; x++)
                        for (int y = iy; y <= endY; y++)
                            used[x, y] = true;
                    rects.Add(new int[] { ix, iy, endX, endY });
                }
            }
            return rects;
        }

        /// <summary>
        /// Tells whether segments at position at (within Tol) cover at least Cover of the span
        /// a..b. Pieces are clipped to the span, sorted, joined across gaps of 0.05 or less, and
        /// summed. Example: span 0..20 with pieces 0..9 and 9.03..19 joins to 0..19, and 19 ≥ 18 is
        /// a wall; with 0..9 and 11..19 the total is 17, open. A span of zero length or less counts
        /// as covered.
        /// </summary>
        private static bool Covered(List<TbSeg> segs, bool vertical, double at, double a, double b)
        {
            double length = b - a;
            if (length <= 0d)
                return true;

            List<double[]> spans = new List<double[]>();
            foreach (TbSeg seg in segs)
            {
                if (Math.Abs((vertical ? seg.X1 : seg.Y1) - at) > Tol)
                    continue;
                double lo = vertical ? Math.Min(seg.Y1, seg.Y2) : Math.Min(seg.X1, seg.X2);
                double hi = vertical ? Math.Max(seg.Y1, seg.Y2) : Math.Max(seg.X1, seg.X2);
                double from = Math.Max(a, lo);
                double to = Math.Min(b, hi);
                if (to > from)
                    spans.Add(new double[] { from, to });
            }
            if (spans.Count == 0)
                return false;

            spans.Sort((p, q) => p[0].CompareTo(q[0]));
            double total = 0d;
            double start = spans[0][0];
            double end = spans[0][1];
            for (int i = 1; i < spans.Count; i++)
            {
                if (spans[i][0] <= end + 0.05)
                {
                    end = Math.Max(end, spans[i][1]);
                }
                else
                {
                    total += end - start;
                    start = spans[i][0];
                    end = spans[i][1];
                }
            }
            total += end - start;
            return total >= Cover * length;
        }

        /// <summary>
        /// Finds revision tables and replaces each with one cell of Kind revTable. A table starts
        /// at an untaken cell whose words hold DESCRIPTION or DESC.; rows are grown above and below
        /// with the header's column edges, and at least two rows are needed. Direction, row count,
        /// column keys and numbering style are packed into BrickId as dir|rows|keys|style for Dress
        /// to unpack; the tables come first in the result, then every cell not taken.
        /// </summary>
        private static List<TbFoundCell> MergeTables(List<TbFoundCell> cells, TbImportResult res)
        {
            HashSet<TbFoundCell> taken = new HashSet<TbFoundCell>();
            List<TbFoundCell> result = new List<TbFoundCell>();
            foreach (TbFoundCell head in cells)
            {
                if (taken.Contains(head) || !HasWord(head, "DESCRIPTION", "DESC."))
                    continue;

                // The header row is every untaken cell in the same area with the same bottom and
                // top as the description cell; the table spans from its left edge to its right.
                List<TbFoundCell> header = Band(cells, head.Area, head.Y1, head.Y2, taken);
                double tx1 = double.MaxValue;
                double tx2 = double.MinValue;
                foreach (TbFoundCell cell in header)
                {
                    tx1 = Math.Min(tx1, cell.X1);
                    tx2 = Math.Max(tx2, cell.X2);
                }

                List<double> cols = Edges(header);
                // A lone header cell gives no column edges, so they are taken from the first
                // neighbouring row below, else above, that lies within the table's width and has
                // two or more cells; with neither, that description cell starts no table.
                if (header.Count < 2)
                {
                    cols = null;
                    foreach (bool above in new bool[] { false, true })
                    {
                        TbFoundCell next = null;
                        foreach (TbFoundCell cell in cells)
                        {
                            if (taken.Contains(cell) || cell.Area != head.Area)
                                continue;
                            if (Math.Abs((above ? cell.Y1 : cell.Y2) - (above ? head.Y2 : head.Y1)) <= Tol && cell.X1 >= tx1 - Tol && cell.X2 <= tx2 + Tol)
                            {
                                next = cell;
                                break;
                            }
                        }
                        if (next == null)
                            continue;
                        List<TbFoundCell> row = Band(cells, head.Area, next.Y1, next.Y2, taken);
                        row.RemoveAll(c => c.X1 < tx1 - Tol || c.X2 > tx2 + Tol);
                        if (row.Count >= 2)
                        {
                            cols = Edges(row);
                            break;
                        }
                    }
                    if (cols == null)
                        continue;
                }

                // Grow starts above from the header's top and below from its bottom.
                List<List<TbFoundCell>> up = Grow(cells, head.Area, head.Y2, true, tx1, tx2, cols, taken);
                List<List<TbFoundCell>> down = Grow(cells, head.Area, head.Y1, false, tx1, tx2, cols, taken);
                if (up.Count + down.Count < 2)
                    continue;

                List<TbFoundCell> parts = new List<TbFoundCell>(header);
                foreach (List<TbFoundCell> row in up)
                    parts.AddRange(row);
                foreach (List<TbFoundCell> row in down)
                    parts.AddRange(row);

                // The direction is the side with more rows; a tie goes down. One more cell with no
                // text, the table's exact width and at most 12 tall, touching the far edge of the
                // chosen rows, is added as an extra row.
                int extra = 0;
                bool upward = up.Count > down.Count;
                List<List<TbFoundCell>> rows = upward ? up : down;
                double edge = rows.Count > 0
                    ? (upward ? rows[rows.Count - 1][0].Y2 : rows[rows.Count - 1][0].Y1)
                    : (upward ? head.Y2 : head.Y1);
                foreach (TbFoundCell cell in cells)
                {
                    if (taken.Contains(cell) || parts.Contains(cell) || cell.Area != head.Area || cell.Texts.Count > 0
                        || Math.Abs(cell.X1 - tx1) > Tol || Math.Abs(cell.X2 - tx2) > Tol || cell.Y2 - cell.Y1 > 12d)
                        continue;
                    if (Math.Abs((upward ? cell.Y1 : cell.Y2) - edge) <= Tol)
                    {
                        parts.Add(cell);
                        extra = 1;
                        break;
                    }
                }

                // The table's vertical extent covers the header, all grown rows on both sides and
                // the extra row.
                double lo = double.MaxValue;
                double hi = double.MinValue;
                foreach (TbFoundCell cell in parts)
                {
                    lo = Math.Min(lo, cell.Y1);
                    hi = Math.Max(hi, cell.Y2);
                }

                // A full-width cell just above or below naming REVISION, ISSUE, AMENDMENT or
                // RECORD joins the table, and its words become the table's label.
                string title = "";
                foreach (TbFoundCell cell in cells)
                {
                    if (taken.Contains(cell) || parts.Contains(cell) || cell.Area != head.Area
                        || Math.Abs(cell.X1 - tx1) > Tol || Math.Abs(cell.X2 - tx2) > Tol)
                        continue;
                    if ((Math.Abs(cell.Y1 - hi) <= Tol || Math.Abs(cell.Y2 - lo) <= Tol)
                        && HasWord(cell, "REVISION", "ISSUE", "AMENDMENT", "RECORD"))
                    {
                        parts.Add(cell);
                        title = Words(cell);
                        lo = Math.Min(lo, cell.Y1);
                        hi = Math.Max(hi, cell.Y2);
                        break;
                    }
                }

                // The table cell takes every part's texts, and the parts are marked taken so no
                // later description cell or Band call picks them up.
                TbFoundCell table = new TbFoundCell { X1 = tx1, Y1 = lo, X2 = tx2, Y2 = hi, Area = head.Area, Kind = "revTable", Label = title };
                foreach (TbFoundCell cell in parts)
                {
                    taken.Add(cell);
                    table.Texts.AddRange(cell.Texts);
                }

                // Column keys come from the header cells' words, left to right, through ColKey. A
                // lone header instead splits its plain texts into words sorted by x, keeping each
                // key once and "no" only as the first. Example: "REV DESCRIPTION DATE BY" gives
                // no,desc,date,by.
                List<string> keys = new List<string>();
                List<TbFoundCell> sorted = new List<TbFoundCell>(header);
                sorted.Sort((p, q) => p.X1.CompareTo(q.X1));
                if (sorted.Count >= 2)
                {
                    foreach (TbFoundCell cell in sorted)
                        keys.Add(ColKey(Words(cell)));
                }
                else
                {
                    List<TbText> texts = new List<TbText>();
                    foreach (TbText text in head.Texts)
                    {
                        if (!text.IsAttr && !string.IsNullOrWhiteSpace(text.Text))
                            texts.Add(text);
                    }
                    texts.Sort((p, q) => p.X.CompareTo(q.X));
                    foreach (TbText text in texts)
                    {
                        foreach (string word in text.Text.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string key = ColKey(word);
                            if (word.Trim().Length > 0 && (key != "no" || keys.Count == 0) && !keys.Contains(key))
                                keys.Add(key);
                        }
                    }
                }

                // The first column of the chosen rows sets the style: numbers when every non-blank
                // text there parses as an integer, letters when any does not, and letters also
                // when all are blank.
                bool numbers = false;
                bool letters = false;
                double firstEdge = cols.Count >= 2 ? cols[1] : tx1;
                foreach (List<TbFoundCell> row in rows)
                {
                    foreach (TbFoundCell cell in row)
                    {
                        if (cell.X2 > firstEdge + Tol)
                            continue;
                        foreach (TbText text in cell.Texts)
                        {
                            string s = (text.Text ?? "").Trim();
                            if (s.Length == 0)
                                continue;
                            int n;
                            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                                numbers = true;
                            else
                                letters = true;
                        }
                    }
                }

                table.Asked = "";
                table.Label = title;
                // The extra row counts toward the rows, e.g. three rows below plus an extra give
                // BrickId "down|4|no,desc,date,by|letters".
                int rowCount = up.Count + down.Count + extra;
                table.BrickId = (upward ? "up" : "down") + "|" + rowCount.ToString(CultureInfo.InvariantCulture) + "|"
                    + string.Join(",", keys.ToArray()) + "|" + (numbers && !letters ? "numbers" : "letters");
                result.Add(table);
                res.Notes.Add("a revision table of " + rowCount.ToString() + " rows, " + (upward ? "bottom-up (the header at its foot)" : "top-down") + ".");
            }

            foreach (TbFoundCell cell in cells)
            {
                if (!taken.Contains(cell))
                    result.Add(cell);
            }
            return result;
        }

        /// <summary>
        /// One row: untaken cells of the area whose bottom and top both match within Tol, so cells
        /// of another height are left out.
        /// </summary>
        private static List<TbFoundCell> Band(List<TbFoundCell> cells, string area, double y1, double y2, HashSet<TbFoundCell> taken)
        {
            List<TbFoundCell> row = new List<TbFoundCell>();
            foreach (TbFoundCell cell in cells)
            {
                if (!taken.Contains(cell) && cell.Area == area && Math.Abs(cell.Y1 - y1) <= Tol && Math.Abs(cell.Y2 - y2) <= Tol)
                    row.Add(cell);
            }
            return row;
        }

        /// <summary>
        /// Distinct left and right edges of a row, sorted; three touching cells give four edges.
        /// </summary>
        private static List<double> Edges(List<TbFoundCell> row)
        {
            List<double> edges = new List<double>();
            foreach (TbFoundCell cell in row)
            {
                AddUnique(edges, cell.X1);
                AddUnique(edges, cell.X2);
            }
            edges.Sort();
            return edges;
        }

        /// <summary>
        /// Walks away from the header one row at a time: it finds a cell whose near edge meets the
        /// current line within the table's width and takes that cell's whole row. It stops at a row
        /// that does not fill the width within 0.6, is taller than 12, has other column edges than
        /// cols, or holds a header word; each accepted row's far edge becomes the next line.
        /// </summary>
        private static List<List<TbFoundCell>> Grow(List<TbFoundCell> cells, string area, double from, bool up, double x1, double x2, List<double> cols, HashSet<TbFoundCell> taken)
        {
            List<List<TbFoundCell>> rows = new List<List<TbFoundCell>>();
            double at = from;
            while (true)
            {
                TbFoundCell next = null;
                foreach (TbFoundCell cell in cells)
                {
                    if (taken.Contains(cell) || cell.Area != area)
                        continue;
                    if (Math.Abs((up ? cell.Y1 : cell.Y2) - at) <= Tol && cell.X1 >= x1 - Tol && cell.X2 <= x2 + Tol)
                    {
                        next = cell;
                        break;
                    }
                }
                if (next == null)
                    break;

                List<TbFoundCell> row = Band(cells, area, next.Y1, next.Y2, taken);
                row.RemoveAll(c => c.X1 < x1 - Tol || c.X2 > x2 + Tol);
                double filled = 0d;
                foreach (TbFoundCell cell in row)
                    filled += cell.X2 - cell.X1;
                // The fill test compares summed widths, so a row with a gap or a missing cell ends
                // the table.
                if (Math.Abs(filled - (x2 - x1)) > 0.6 || next.Y2 - next.Y1 > 12d)
                    break;

                // Same edge count and each edge within Tol of its column, in order, is required; a
                // row with one cell across the width fails this.
                List<double> edges = Edges(row);
                bool same = edges.Count == cols.Count;
                if (same)
                {
                    for (int i = 0; i < edges.Count; i++)
                    {
                        if (Math.Abs(edges[i] - cols[i]) > Tol)
                        {
                            same = false;
                            break;
                        }
                    }
                }
                if (!same)
                    break;

                // A row holding DESCRIPTION, REVISION or ISSUE belongs to the table's header or
                // title and ends the growth.
                bool isHeader = false;
                foreach (TbFoundCell cell in row)
                {
                    if (HasWord(cell, "DESCRIPTION", "REVISION", "ISSUE"))
                        isHeader = true;
                }
                if (isHeader)
                    break;

                rows.Add(row);
                at = up ? next.Y2 : next.Y1;
            }
            return rows;
        }

        /// <summary>
        /// Lays an area's cells on a grid: every distinct cell edge is a line, columns run left to
        /// right and rows top down, with sizes rounded to 0.01. Each cell whose edges meet the
        /// lines becomes a spacer brick tagged in _cell with its index in cells. Example: x edges
        /// 300, 340, 380 give columns 40 and 40, and a cell 300..380 is col 0 with span 2.
        /// </summary>
        private static void BuildArea(TbTemplate t, TbGridSpec g, List<TbFoundCell> cells, double[] reg, string area)
        {
            List<double> xs = new List<double>();
            List<double> ys = new List<double>();
            foreach (TbFoundCell cell in cells)
            {
                if (cell.Area != area)
                    continue;
                AddUnique(xs, cell.X1);
                AddUnique(xs, cell.X2);
                AddUnique(ys, cell.Y1);
                AddUnique(ys, cell.Y2);
            }
            xs.Sort();
            ys.Sort();
            // Rows are read top down, so a cell's first row comes from its top Y2 and its end from
            // its bottom Y1.
            ys.Reverse();

            g.Cols.Clear();
            g.Rows.Clear();
            for (int i = 0; i + 1 < xs.Count; i++)
                g.Cols.Add(Round(xs[i + 1] - xs[i]));
            for (int i = 0; i + 1 < ys.Count; i++)
                g.Rows.Add(Round(ys[i] - ys[i + 1]));

            foreach (TbFoundCell cell in cells)
            {
                if (cell.Area != area)
                    continue;
                int col = Index(xs, cell.X1);
                int colEnd = Index(xs, cell.X2);
                int row = Index(ys, cell.Y2);
                int rowEnd = Index(ys, cell.Y1);
                // A cell whose edges match no line gets no brick and is skipped by Guess.
                if (col >= 0 && colEnd > col && row >= 0 && rowEnd > row)
                {
                    TbBrick brick = TbBricks.New(t, "spacer", area, col, row, colEnd - col, rowEnd - row);
                    // For a revision table BrickId still holds the packed table data, copied to
                    // _table; other cells have it cleared.
                    if (cell.Kind != "revTable")
                        cell.BrickId = "";
                    brick.Opt["_cell"] = cells.IndexOf(cell).ToString(CultureInfo.InvariantCulture);
                    if (cell.Kind == "revTable")
                        brick.Opt["_table"] = cell.BrickId;
                    t.Bricks.Add(brick);
                }
            }
        }

        /// <summary>
        /// First line within Tol of v, or -1.
        /// </summary>
        private static int Index(List<double> l, double v)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (Math.Abs(l[i] - v) <= Tol)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Turns each spacer brick into its guessed kind. byCell maps cell index to brick through
        /// _cell and is built before Dress blanks _cell; NumberRuns reads the same map. Afterwards
        /// the first revTable brick hands its _dir and _style to the template, the working tags
        /// _cell, _table, _dir and _style are removed from every brick, while _from and _framed
        /// stay, and each grid is collapsed.
        /// </summary>
        private static void Guess(TbTemplate t, List<TbFoundCell> cells, TbImportInput inp, List<TbSeg> diag, TbImportResult res)
        {
            Dictionary<int, TbBrick> byCell = new Dictionary<int, TbBrick>();
            foreach (TbBrick brick in t.Bricks)
            {
                int index;
                if (int.TryParse(brick.Option("_cell", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
                    byCell[index] = brick;
            }

            for (int i = 0; i < cells.Count; i++)
            {
                TbBrick brick;
                if (!byCell.TryGetValue(i, out brick))
                    continue;
                TbFoundCell cell = cells[i];
                string kind, label, asked;
                // A revision table keeps the label from MergeTables and raises no question.
                if (cell.Kind == "revTable")
                {
                    kind = "revTable";
                    label = cell.Label;
                    asked = "";
                }
                else
                {
                    KindOf(cell, out kind, out label, out asked);
                }
                cell.Kind = kind;
                cell.Label = label;
                cell.Asked = asked;
                Dress(t, brick, cell, kind, label, asked, diag);
            }

            // NumberRuns runs after every brick is dressed, so it can override a number cell's
            // neighbours.
            NumberRuns(t, cells, byCell, inp.ConventionParts, res);

            // Only the first revTable brick sets RevDir and RevStyle; any value but up or numbers
            // gives down or letters.
            foreach (TbBrick brick in t.Bricks)
            {
                if (brick.Kind == "revTable")
                {
                    t.RevDir = brick.Option("_dir", "down") == "up" ? "up" : "down";
                    t.RevStyle = brick.Option("_style", "letters") == "numbers" ? "numbers" : "letters";
                    brick.Opt.Remove("_dir");
                    brick.Opt.Remove("_style");
                    break;
                }
            }
            foreach (TbBrick brick in t.Bricks)
            {
                brick.Opt.Remove("_cell");
                brick.Opt.Remove("_table");
                brick.Opt.Remove("_dir");
                brick.Opt.Remove("_style");
            }

            TbGrid.Collapse(t, "strip");
            if (t.HasBand)
                TbGrid.Collapse(t, "band");
        }

        /// <summary>
        /// Rebuilds brick b as kind while keeping its place: Kind, Required and the default options
        /// are copied from a brick TbBricks.New makes at the same spot. Label, question, text
        /// heights and kind-specific options then come from the cell; attribute texts set TextMm
        /// and plain texts LabelMm.
        /// </summary>
        private static void Dress(TbTemplate t, TbBrick b, TbFoundCell c, string kind, string label, string asked, List<TbSeg> diag)
        {
            TbBrick fresh = TbBricks.New(t, kind, b.Area, b.Col, b.Row, b.ColSpan, b.RowSpan);
            b.Kind = fresh.Kind;
            b.Required = fresh.Required;
            b.Opt.Clear();
            foreach (KeyValuePair<string, string> kv in fresh.Opt)
                b.Opt[kv.Key] = kv.Value;
            // _cell is left blank here; the index-to-brick map already exists in Guess.
            b.Opt["_cell"] = "";
            b.Label = label ?? "";
            b.ShowLabel = !string.IsNullOrEmpty(b.Label);
            b.Asked = asked ?? "";

            double labelH = 0d;
            double attrH = 0d;
            int attrs = 0;
            foreach (TbText text in c.Texts)
            {
                if (text.IsAttr)
                {
                    attrs++;
                    attrH = Math.Max(attrH, text.H);
                }
                else
                {
                    labelH = Math.Max(labelH, text.H);
                }
            }
            // Without attributes, a brick other than a spacer takes its text size from the label
            // height, at least 1.8, when one was read, else the fresh default.
            if (labelH > 0d)
                b.LabelMm = Round1(labelH);
            if (attrH > 0d)
                b.TextMm = Round1(attrH);
            else if (kind != "spacer")
                b.TextMm = b.LabelMm > 0d && labelH > 0d ? Math.Max(1.8, Round1(labelH)) : fresh.TextMm;

            switch (kind)
            {
                case "revTable":
                    {
                        // BrickId is dir|rows|cols|style from MergeTables; dir and style go to
                        // _dir and _style for Guess to move onto the template.
                        string[] parts = (c.BrickId ?? "").Split('|');
                        if (parts.Length >= 4)
                        {
                            b.Opt["rows"] = parts[1];
                            b.Opt["cols"] = parts[2];
                            b.Opt["_dir"] = parts[0];
                            b.Opt["_style"] = parts[3];
                        }
                        if (string.IsNullOrEmpty(b.Label))
                        {
                            b.Label = "";
                            b.ShowLabel = false;
                        }
                        if (c.Texts.Count > 0)
                        {
                            double maxH = 0d;
                            foreach (TbText text in c.Texts)
                                maxH = Math.Max(maxH, text.H);
                            if (maxH > 0d)
                                b.TextMm = Round1(maxH);
                        }
                        break;
                    }
                case "freeText":
                    {
                        // Tags of the attribute texts, joined by semicolons, in the order of the
                        // cell's texts.
                        List<string> tags = new List<string>();
                        foreach (TbText text in c.Texts)
                        {
                            if (text.IsAttr)
                                tags.Add(text.Tag);
                        }
                        if (tags.Count > 0)
                            b.Opt["tags"] = string.Join(";", tags.ToArray());
                        break;
                    }
                case "people":
                    {
                        // Roles come from the label in title case; several attributes number them,
                        // e.g. "DRAWN BY" with two gives "Drawn By 1;Drawn By 2", and an empty
                        // label with one attribute or none gives "Drawn By".
                        string role = TitleCase(label);
                        if (attrs > 1)
                        {
                            List<string> roles = new List<string>();
                            for (int i = 1; i <= attrs; i++)
                                roles.Add(role + " " + i.ToString(CultureInfo.InvariantCulture));
                            b.Opt["roles"] = string.Join(";", roles.ToArray());
                        }
                        else
                        {
                            b.Opt["roles"] = role.Length > 0 ? role : "Drawn By";
                        }
                        break;
                    }
                case "client":
                case "party":
                    {
                        b.Opt["role"] = TitleCase(label);
                        int lines = 0;
                        foreach (TbText text in c.Texts)
                        {
                            if (!text.IsAttr && !string.IsNullOrWhiteSpace(text.Text)
                                && (label ?? "").IndexOf(text.Text.Trim(), StringComparison.Ordinal) < 0)
                                lines++;
                        }
                        if (lines > 0)
                            b.Opt["lines"] = Math.Min(4, Math.Max(0, lines - 1)).ToString(CultureInfo.InvariantCulture);
                        // The smallest plain text, not less than 1.2, sets the text size.
                        if (labelH > 0d)
                            b.TextMm = Math.Max(1.2, Round1(SmallestText(c)));
                        break;
                    }
                case "number":
                    b.Opt["split"] = "one";
                    break;
                case "title":
                    // One line per attribute, clamped to 1..3; with no attributes, 2.
                    b.Opt["lines"] = attrs >= 1 ? Math.Min(3, Math.Max(1, attrs)).ToString(CultureInfo.InvariantCulture) : "2";
                    break;
                case "projectName":
                    if (attrs >= 2)
                        b.Opt["lines"] = "2";
                    break;
                case "revLetter":
                    {
                        // Two or more diagonal segments with midpoints in the cell are read as a
                        // drawn triangle.
                        int inside = 0;
                        foreach (TbSeg seg in diag)
                        {
                            double mx = (seg.X1 + seg.X2) / 2d;
                            double my = (seg.Y1 + seg.Y2) / 2d;
                            if (mx >= c.X1 && mx <= c.X2 && my >= c.Y1 && my <= c.Y2)
                                inside++;
                        }
                        if (inside >= 2)
                            b.Opt["look"] = "triangle";
                        break;
                    }
            }

            // _from keeps the attribute tags the brick was read from, and _framed marks a cell
            // whose region held another in CellsIn.
            List<string> from = new List<string>();
            foreach (TbText text in c.Texts)
            {
                if (text.IsAttr)
                    from.Add(text.Tag);
            }
            if (from.Count > 0)
                b.Opt["_from"] = string.Join(";", from.ToArray());
            if (c.Framed)
                b.Opt["_framed"] = "1";
        }

        /// <summary>
        /// Decides kind, label and question for one cell. The label starts as all plain texts
        /// joined, but when some texts match a kind by their words it becomes only those texts.
        /// Word matches win; only when none matched is the first attribute tag that maps to a kind
        /// used, and anything still unmatched falls to the size rules below.
        /// </summary>
        internal static void KindOf(TbFoundCell c, out string kind, out string label, out string asked)
        {
            StringBuilder all = new StringBuilder();
            List<string> tags = new List<string>();
            foreach (TbText text in c.Texts)
            {
                if (text.IsAttr)
                {
                    tags.Add(text.Tag);
                    continue;
                }
                string s = (text.Text ?? "").Trim();
                if (s.Length == 0)
                    continue;
                if (all.Length > 0)
                    all.Append(' ');
                all.Append(s);
            }
            label = all.ToString().Trim();
            asked = "";

            // Each text is split by SplitLabel and every part is matched, so one text can name two
            // kinds.
            List<string> kinds = new List<string>();
            StringBuilder named = new StringBuilder();
            foreach (TbText text in c.Texts)
            {
                if (text.IsAttr || string.IsNullOrWhiteSpace(text.Text))
                    continue;
                bool matched = false;
                foreach (string part in SplitLabel(text.Text))
                {
                    string k = KindOfWords(part);
                    if (k != null)
                    {
                        matched = true;
                        if (!kinds.Contains(k))
                            kinds.Add(k);
                    }
                }
                if (matched)
                {
                    if (named.Length > 0)
                        named.Append(' ');
                    named.Append(text.Text.Trim());
                }
            }
            if (named.Length > 0)
                label = named.ToString();

            // Only one tag's kind is taken, the first that maps.
            if (kinds.Count == 0)
            {
                foreach (string tag in tags)
                {
                    string k = KindOfTag(tag);
                    if (k != null && !kinds.Contains(k))
                    {
                        kinds.Add(k);
                        break;
                    }
                }
            }

            // One kind is taken as read; STAGE with PHASE in the label still asks, since phase and
            // stage are both matched as stage.
            if (kinds.Count == 1)
            {
                kind = kinds[0];
                if (kind == "stage" && label.ToUpperInvariant().Contains("PHASE"))
                    asked = "\"" + label + "\" — is this the Stage?";
                return;
            }
            // Several kinds take the first found and ask which it is, naming them through
            // TbBricks.NameOf.
            if (kinds.Count > 1)
            {
                kind = kinds[0];
                List<string> names = new List<string>();
                foreach (string k in kinds)
                    names.Add(TbBricks.NameOf(k));
                asked = "\"" + label + "\" reads as " + string.Join(" and ", names.ToArray()) + " — which is it?";
                return;
            }

            // With no kind, shape decides in this order: under 8 tall and over three times as wide
            // with no attributes is a spacer; framed is a projectImage with a question; 40 or
            // taller is notes with a question; attributes alone give freeText; anything else is a
            // spacer, asked about only at 10 × 10 or more. Example: 60 × 45, unframed, no texts
            // gives notes.
            double w = c.X2 - c.X1;
            double h = c.Y2 - c.Y1;
            if (h < 8d && w > 3d * h && tags.Count == 0)
            {
                kind = "spacer";
                return;
            }
            if (c.Framed)
            {
                kind = "projectImage";
                asked = "A framed zone with no label — a Project Image, the office Logo, or a Key Map?";
                return;
            }
            if (h >= 40d)
            {
                kind = "notes";
                asked = "An empty box " + Round1(w).ToString() + " × " + Round1(h).ToString() + " mm — General Notes, a Key Map, a Project Image, or left empty?";
                return;
            }
            if (tags.Count > 0)
            {
                kind = "freeText";
                asked = "Words with no label (" + string.Join(", ", tags.ToArray()) + ") — what do they print?";
                return;
            }
            kind = "spacer";
            if (h >= 10d && w >= 10d)
                asked = "A cell with no label " + Round1(w).ToString() + " × " + Round1(h).ToString() + " mm — the Revision Letter, a North Arrow, or empty?";
        }

        /// <summary>
        /// Splits on middle dots, newlines and bars, trimming each part and dropping blanks, so
        /// "DRAWN · CHECKED" gives two parts matched apart.
        /// </summary>
        private static List<string> SplitLabel(string label)
        {
            List<string> parts = new List<string>();
            if (string.IsNullOrWhiteSpace(label))
                return parts;
            foreach (string part in label.Split(new char[] { '·', '\n', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Trim().Length > 0)
                    parts.Add(part.Trim());
            }
            return parts;
        }

        /// <summary>
        /// Upper-cases, turns dots, colons and hyphens into spaces, collapses runs of spaces and
        /// pads both ends, so a key with a leading space matches at a word start and one spaced on
        /// both sides matches a whole word. Example: "Drawing No.:" becomes " DRAWING NO " and
        /// returns number.
        /// </summary>
        internal static string KindOfWords(string words)
        {
            string w = " " + (words ?? "").ToUpperInvariant().Replace('.', ' ').Replace(':', ' ').Replace('-', ' ') + " ";
            while (w.Contains("  "))
                w = w.Replace("  ", " ");
            if (w.Trim().Length == 0)
                return null;

            // The first matching check wins, so the order sets precedence: "REVISED BY" reaches
            // people before the " REV " check, and " TITLE " is tried before any people word.
            if (Has(w, " DRAWING NO", " DWG NO", " DRG NO", " DRAWING NUMBER", " SHEET NO", " DRAWING NUM"))
                return "number";
            if (Has(w, " DRAWING TITLE", " SHEET TITLE", " TITLE "))
                return "title";
            if (Has(w, " KEY PLAN", " KEY MAP", " KEYPLAN", " LOCATION PLAN"))
                return "keyMap";
            if (Has(w, " GENERAL NOTES", " NOTES ", " LEGEND "))
                return "notes";
            if (Has(w, " NORTH "))
                return "northArrow";
            if (Has(w, " STAMP", " SIGNATURE", " SEAL "))
                return "stamp";
            if (Has(w, " SCALE "))
                return "scale";
            // People words give people unless CONSULTANT appears too; PREPARED BY gives party.
            if (Has(w, " DRAWN", " CHECKED", " APPROVED", " DESIGNED", " REVISED BY", " TEAM ", " MANAGER", " COORDINATOR", " DIRECTOR", " PREPARED BY ")
                && !Has(w, " CONSULTANT"))
                return w.Contains(" PREPARED BY ") ? "party" : "people";
            if (Has(w, " REV ", " REVISION "))
                return "revLetter";
            if (Has(w, " DATE "))
                return "date";
            if (Has(w, " STAGE", " STATUS", " PURPOSE", " ISSUED FOR", " PHASE"))
                return "stage";

            // PROJECT with DESCRIPTION is freeText; otherwise project wins when no client word
            // comes before it. Example: " CLIENT / PROJECT " has CLIENT first and gives client.
            int project = w.IndexOf(" PROJECT", StringComparison.Ordinal);
            int client = IndexOfAny(w, " CLIENT", " OWNER", " EMPLOYER", " DEVELOPER");
            if (project >= 0 && w.Contains(" DESCRIPTION"))
                return "freeText";
            if (project >= 0 && (client < 0 || project < client))
                return "projectName";
            if (client >= 0)
                return "client";
            if (Has(w, " CONSULTANT", " ARCHITECT", " ENGINEER", " CONTRACTOR", " LANDSCAPE ", " DESIGNER"))
                return "party";
            if (Has(w, " DESCRIPTION"))
                return "freeText";
            return null;
        }

        /// <summary>
        /// Tags are upper-cased with dots and hyphens turned to underscores, then tested by
        /// substring in order, first match winning.
        /// </summary>
        internal static string KindOfTag(string tag)
        {
            string t = (tag ?? "").ToUpperInvariant().Replace('.', '_').Replace('-', '_');
            if (t.Length == 0)
                return null;
            if (t.Contains("TITLE"))
                return "title";
            if (t.Contains("SCALE"))
                return "scale";
            if (t.Contains("DATE"))
                return "date";
            if (t.Contains("STAGE") || t.Contains("PHASE") || t.Contains("STATUS"))
                return "stage";
            if (t.Contains("DESC"))
                return "freeText";
            if (t.Contains("TEAM") || t.Contains("MANAGER") || t.Contains("MGR") || t.Contains("COORD") || t.Contains("DIR")
                || t.Contains("DRAWN") || t.Contains("CHECK") || t.Contains("APPROV") || t.Contains("REV_BY") || t.Contains("REVISED"))
                return "people";
            if (t.Contains("PROJ") && t.Contains("NAME"))
                return "projectName";
            if (t.Contains("CLIENT") || t.Contains("OWNER"))
                return "client";
            // REV counts only at the start; REV_BY and REVISED were already taken as people above.
            if (t.StartsWith("REV", StringComparison.Ordinal))
                return "revLetter";
            // This last check takes any tag holding NO, NUM, ABB or DISC, e.g. DWG_NO gives
            // number.
            if (t.Contains("NO") || t.Contains("NUM") || t.Contains("ABB") || t.Contains("DISC"))
                return "number";
            return null;
        }

        /// <summary>
        /// Handles a drawing number written across a run of small cells under or over its label
        /// cell. For each number cell it looks below and then above for three or more empty cells
        /// touching it, inside its width, each at most 15 wide and 12 tall, side by side on one
        /// line. The first used of them merge into one number brick split by convention, spare
        /// cells become revLetter bricks with a question, the label cell becomes freeText labelling
        /// the number, and an empty cell to its right as tall as label and run becomes a revLetter.
        /// </summary>
        private static void NumberRuns(TbTemplate t, List<TbFoundCell> cells, Dictionary<int, TbBrick> byCell, int parts, TbImportResult res)
        {
            // The loop runs over a copy of the list; Kind is changed on cells during it, so cells
            // set to number here are met later as heads too.
            foreach (TbFoundCell head in new List<TbFoundCell>(cells))
            {
                if (head.Kind != "number")
                    continue;

                // Below is tried first; the break after a run is used stops the other side from
                // being tried.
                foreach (bool below in new bool[] { true, false })
                {
                    List<int> run = new List<int>();
                    for (int i = 0; i < cells.Count; i++)
                    {
                        TbFoundCell cell = cells[i];
                        if (ReferenceEquals(cell, head) || cell.Area != head.Area)
                            continue;
                        bool touches = below ? Math.Abs(cell.Y2 - head.Y1) <= Tol : Math.Abs(cell.Y1 - head.Y2) <= Tol;
                        if (touches && cell.X1 >= head.X1 - Tol && cell.X2 <= head.X2 + Tol
                            && cell.X2 - cell.X1 <= 15d && cell.Y2 - cell.Y1 <= 12d && Words(cell).Length == 0)
                            run.Add(i);
                    }
                    if (run.Count < 3)
                        continue;

                    // Sorted by left edge, each cell must start where the previous ends and share
                    // the first cell's bottom, or the run is not used.
                    run.Sort((a, b) => cells[a].X1.CompareTo(cells[b].X1));
                    bool contiguous = true;
                    for (int i = 1; i < run.Count; i++)
                    {
                        if (Math.Abs(cells[run[i]].X1 - cells[run[i - 1]].X2) > Tol || Math.Abs(cells[run[i]].Y1 - cells[run[0]].Y1) > Tol)
                        {
                            contiguous = false;
                            break;
                        }
                    }
                    if (!contiguous)
                        continue;

                    // The convention's part count applies only when it is above zero and below the
                    // run's length, else every cell is used. Example: five cells with three parts
                    // use three and ask about the other two.
                    int used = parts > 0 && parts < run.Count ? parts : run.Count;
                    TbBrick first;
                    if (!byCell.TryGetValue(run[0], out first))
                        continue;

                    List<string> tags = new List<string>();
                    for (int i = 0; i < used; i++)
                    {
                        foreach (TbText text in cells[run[i]].Texts)
                        {
                            if (text.IsAttr)
                                tags.Add(text.Tag);
                        }
                    }
                    first.Kind = "number";
                    first.Required = true;
                    first.Opt.Clear();
                    first.Opt["split"] = "convention";
                    first.Opt["cells"] = used.ToString(CultureInfo.InvariantCulture);
                    if (tags.Count > 0)
                        first.Opt["_from"] = string.Join(";", tags.ToArray());
                    first.Label = "";
                    first.ShowLabel = false;
                    first.Asked = "";

                    double maxH = 0d;
                    for (int i = 0; i < used; i++)
                    {
                        foreach (TbText text in cells[run[i]].Texts)
                            maxH = Math.Max(maxH, text.H);
                    }
                    if (maxH > 0d)
                        first.TextMm = Round1(maxH);
                    cells[run[0]].Kind = "number";

                    // The merged brick spans the summed column spans, and the other bricks are
                    // removed from the template.
                    for (int i = 1; i < used; i++)
                    {
                        TbBrick other;
                        if (byCell.TryGetValue(run[i], out other))
                        {
                            first.ColSpan += other.ColSpan;
                            t.Bricks.Remove(other);
                            cells[run[i]].Kind = "number";
                        }
                    }

                    // Cells past the convention's parts become plain revision letters with a
                    // question.
                    for (int i = used; i < run.Count; i++)
                    {
                        TbBrick spare;
                        if (byCell.TryGetValue(run[i], out spare))
                        {
                            spare.Kind = "revLetter";
                            spare.Required = true;
                            spare.Opt.Clear();
                            spare.Opt["look"] = "plain";
                            spare.Label = "";
                            spare.ShowLabel = false;
                            spare.Asked = "A spare number cell after the convention's " + parts.ToString() + " parts — the Revision Letter (A, B, C…)?";
                            cells[run[i]].Kind = "revLetter";
                        }
                    }

                    // The label cell stays as freeText showing its label for the number, with
                    // empty text filled per job.
                    TbBrick labelBrick;
                    if (byCell.TryGetValue(cells.IndexOf(head), out labelBrick))
                    {
                        labelBrick.Kind = "freeText";
                        labelBrick.Required = false;
                        labelBrick.Opt.Clear();
                        labelBrick.Opt["text"] = "";
                        labelBrick.Opt["per"] = "job";
                        labelBrick.Opt["labelOf"] = "number";
                        labelBrick.ShowLabel = true;
                        labelBrick.Asked = "";
                        head.Kind = "freeText";
                    }

                    // The cell to the right of the label must match the full height of label plus
                    // run, from the lower bottom to the higher top.
                    double lo = Math.Min(cells[run[0]].Y1, head.Y1);
                    double hi = Math.Max(cells[run[0]].Y2, head.Y2);
                    for (int i = 0; i < cells.Count; i++)
                    {
                        TbFoundCell beside = cells[i];
                        TbBrick besideBrick;
                        if (beside.Area == head.Area && Math.Abs(beside.X1 - head.X2) <= Tol
                            && Math.Abs(beside.Y1 - lo) <= Tol && Math.Abs(beside.Y2 - hi) <= Tol
                            && Words(beside).Length == 0 && byCell.TryGetValue(i, out besideBrick))
                        {
                            besideBrick.Kind = "revLetter";
                            besideBrick.Required = true;
                            besideBrick.Opt.Clear();
                            besideBrick.Opt["look"] = "plain";
                            besideBrick.Label = "";
                            besideBrick.ShowLabel = false;
                            besideBrick.Asked = "The cell beside the number has no label — the Revision Letter or the North Arrow (choosable)?";
                            beside.Kind = "revLetter";
                            beside.Asked = besideBrick.Asked;
                        }
                    }

                    res.Notes.Add("the number in " + run.Count.ToString() + " cells: " + used.ToString() + " parts by the convention"
                        + (run.Count > used ? ", the spare " + (run.Count - used).ToString() + " asked" : "") + ".");
                    break;
                }
            }
        }

        /// <summary>
        /// Settles a brick's question with the chosen kind. Returns null for no template, an
        /// unknown brick, an unknown kind or a failed swap. The same kind only clears Asked, so the
        /// question is not raised again; another kind swaps the brick and carries over the label,
        /// its visibility and both text sizes.
        /// </summary>
        public static TbBrick Answer(TbTemplate t, string brickId, string kind)
        {
            TbBrick brick = t == null ? null : t.Find(brickId);
            if (brick == null || TbBricks.Of(kind) == null)
                return null;
            if (brick.Kind == kind)
            {
                brick.Asked = "";
                return brick;
            }

            string label = brick.Label;
            bool showLabel = brick.ShowLabel;
            double textMm = brick.TextMm;
            double labelMm = brick.LabelMm;
            // Label and sizes are read before the swap so they can be put back on the swapped
            // brick.
            TbBrick swapped = TbGrid.Swap(t, brickId, kind);
            if (swapped == null)
                return null;
            if (!string.IsNullOrEmpty(label))
            {
                swapped.Label = label;
                swapped.ShowLabel = showLabel;
            }
            swapped.TextMm = textMm;
            swapped.LabelMm = labelMm;
            swapped.Asked = "";
            // Party and client get role from the old label, set to empty when there was none;
            // people get roles only when a label exists.
            if (kind == "party" || kind == "client")
                swapped.Opt["role"] = TitleCase(label);
            if (kind == "people" && !string.IsNullOrWhiteSpace(label))
                swapped.Opt["roles"] = TitleCase(label);
            return swapped;
        }

        /// <summary>
        /// Snaps a near-square segment to an exact axis line at the mean of its ends, ordered low
        /// to high; a segment leaning less in x than its run in y becomes vertical. Example: (10,
        /// 0)-(10.4, 50) gives (10.2, 0)-(10.2, 50).
        /// </summary>
        private static TbSeg Square(TbSeg s)
        {
            if (Math.Abs(s.X1 - s.X2) <= Math.Abs(s.Y1 - s.Y2))
            {
                double x = (s.X1 + s.X2) / 2d;
                return new TbSeg(x, Math.Min(s.Y1, s.Y2), x, Math.Max(s.Y1, s.Y2));
            }
            double y = (s.Y1 + s.Y2) / 2d;
            return new TbSeg(Math.Min(s.X1, s.X2), y, Math.Max(s.X1, s.X2), y);
        }

        /// <summary>
        /// Exact test, true only for segments already snapped by Square or clipped from them;
        /// zero-length segments are neither vertical nor horizontal.
        /// </summary>
        private static bool IsV(TbSeg s)
        {
            return Math.Abs(s.X1 - s.X2) < 1e-09 && Math.Abs(s.Y2 - s.Y1) > 0d;
        }

        private static bool IsH(TbSeg s)
        {
            return Math.Abs(s.Y1 - s.Y2) < 1e-09 && Math.Abs(s.X2 - s.X1) > 0d;
        }

        /// <summary>
        /// The first match wins, so "CHECKED BY" is chk rather than by; words matching nothing give
        /// no.
        /// </summary>
        private static string ColKey(string words)
        {
            string w = (words ?? "").ToUpperInvariant();
            if (w.Contains("DESC"))
                return "desc";
            if (w.Contains("DATE"))
                return "date";
            if (w.Contains("CHK") || w.Contains("CHECK"))
                return "chk";
            if (w.Contains("BY") || w.Contains("INIT"))
                return "by";
            return "no";
        }

        /// <summary>
        /// Falls back to 2.5 when no plain text has a height.
        /// </summary>
        private static double SmallestText(TbFoundCell c)
        {
            double smallest = double.MaxValue;
            foreach (TbText text in c.Texts)
            {
                if (!text.IsAttr && text.H > 0d)
                    smallest = Math.Min(smallest, text.H);
            }
            return smallest != double.MaxValue ? smallest : 2.5;
        }

        /// <summary>
        /// Groups axis segments by position within Tol, keyed by the first segment seen, joins each
        /// group's spans across gaps of 0.5 or less, and keeps the longest joined run. Groups whose
        /// run reaches min are returned as {position, from, to}, sorted. Example: at x 300, spans
        /// 0..50 and 50.3..140 join to 0..140 and pass a min of 120.
        /// </summary>
        private static List<double[]> Longs(List<TbSeg> segs, bool vertical, double min)
        {
            List<KeyValuePair<double, List<double[]>>> groups = new List<KeyValuePair<double, List<double[]>>>();
            foreach (TbSeg seg in segs)
            {
                if (vertical ? !IsV(seg) : !IsH(seg))
                    continue;
                double at = vertical ? seg.X1 : seg.Y1;
                double lo = vertical ? Math.Min(seg.Y1, seg.Y2) : Math.Min(seg.X1, seg.X2);
                double hi = vertical ? Math.Max(seg.Y1, seg.Y2) : Math.Max(seg.X1, seg.X2);
                List<double[]> spans = null;
                foreach (KeyValuePair<double, List<double[]>> group in groups)
                {
                    if (Math.Abs(group.Key - at) <= Tol)
                    {
                        spans = group.Value;
                        break;
                    }
                }
                if (spans == null)
                {
                    spans = new List<double[]>();
                    groups.Add(new KeyValuePair<double, List<double[]>>(at, spans));
                }
                spans.Add(new double[] { lo, hi });
            }

            List<double[]> result = new List<double[]>();
            foreach (KeyValuePair<double, List<double[]>> group in groups)
            {
                List<double[]> spans = group.Value;
                spans.Sort((p, q) => p[0].CompareTo(q[0]));
                double start = spans[0][0];
                double end = spans[0][1];
                double bestLo = 0d;
                double bestHi = -1d;
                // Running to spans.Count closes the last joined run inside the loop, so it is
                // compared like the others.
                for (int i = 1; i <= spans.Count; i++)
                {
                    if (i < spans.Count && spans[i][0] <= end + 0.5)
                    {
                        end = Math.Max(end, spans[i][1]);
                    }
                    else
                    {
                        if (end - start > bestHi - bestLo)
                        {
                            bestLo = start;
                            bestHi = end;
                        }
                        if (i < spans.Count)
                        {
                            start = spans[i][0];
                            end = spans[i][1];
                        }
                    }
                }
                if (bestHi - bestLo >= min)
                    result.Add(new double[] { group.Key, bestLo, bestHi });
            }
            result.Sort((a, b) => a[0].CompareTo(b[0]));
            return result;
        }

        /// <summary>
        /// A value within Tol of one already listed is dropped, so among close values the first
        /// added survives.
        /// </summary>
        private static void AddUnique(List<double> l, double v)
        {
            foreach (double existing in l)
            {
                if (Math.Abs(existing - v) <= Tol)
                    return;
            }
            l.Add(v);
        }

        /// <summary>
        /// Substring match against the upper-cased plain words, so DESC. also matches DESC.: and
        /// DESCRIPTION matches DESCRIPTIONS.
        /// </summary>
        private static bool HasWord(TbFoundCell c, params string[] words)
        {
            string w = Words(c).ToUpperInvariant();
            foreach (string word in words)
            {
                if (w.Contains(word))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Plain non-blank texts, trimmed, joined by single spaces in the cell's order; attributes
        /// are left out.
        /// </summary>
        private static string Words(TbFoundCell c)
        {
            StringBuilder sb = new StringBuilder();
            foreach (TbText text in c.Texts)
            {
                if (text.IsAttr || string.IsNullOrWhiteSpace(text.Text))
                    continue;
                if (sb.Length > 0)
                    sb.Append(' ');
                sb.Append(text.Text.Trim());
            }
            return sb.ToString();
        }

        private static bool Has(string w, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (w.Contains(key))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Earliest position of any key, or -1 when none occurs.
        /// </summary>
        private static int IndexOfAny(string w, params string[] keys)
        {
            int first = -1;
            foreach (string key in keys)
            {
                int at = w.IndexOf(key, StringComparison.Ordinal);
                if (at >= 0 && (first < 0 || at < first))
                    first = at;
            }
            return first;
        }

        /// <summary>
        /// Lower-cases, then capitalises each word except small joining words after the first.
        /// Example: "GENERAL NOTES AND LEGEND" gives "General Notes and Legend".
        /// </summary>
        internal static string TitleCase(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return "";
            string[] words = s.Trim().ToLowerInvariant().Split(' ');
            HashSet<string> small = new HashSet<string> { "of", "and", "the", "by", "for", "&" };
            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i];
                if (word.Length == 0)
                    continue;
                // "by" is in the small set but is capitalised anyway, so "DRAWN BY" gives "Drawn
                // By".
                if (i == 0 || !small.Contains(word) || word == "by")
                    words[i] = char.ToUpperInvariant(word[0]).ToString() + word.Substring(1);
            }
            return string.Join(" ", words);
        }

        /// <summary>
        /// Math.Round rounds midpoints to the even digit by default.
        /// </summary>
        private static double Round(double v)
        {
            return Math.Round(v, 2);
        }

        private static double Round1(double v)
        {
            return Math.Round(v, 1);
        }

        /// <summary>
        /// Path.GetFileName can throw on a malformed path; the path is then returned as given.
        /// </summary>
        private static string FileOnly(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "";
            try
            {
                return Path.GetFileName(path);
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// No file name gives the name "Brought In"; otherwise the name without its extension.
        /// </summary>
        private static string NameFrom(string path)
        {
            string file = FileOnly(path);
            if (file.Length == 0)
                return "Brought In";
            try
            {
                return Path.GetFileNameWithoutExtension(file);
            }
            catch
            {
                return file;
            }
        }
    }
}
