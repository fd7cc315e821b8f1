/*
 * Turns a laid-out title block into flat drawing data: lines, placed words, attribute placements
 * and picture boxes. It also fits a key plan's site and frames into a box. Of draws the frame,
 * then walks each placed brick: it draws the brick's four edges and then picks a placement rule by
 * brick kind, handing revision tables to DrawTable. Every line goes through AddLine, which merges
 * coincident edges and skips segments lying on a frame line, so the frame must be added before the
 * bricks. KeyFit returns only a scale and centre, while KeyMap returns the shapes already mapped
 * into box coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>Pure geometry behind the drawing itself: the box lines, texts, table rules, key fit.</summary>
    public static class TbDraw
    {
        public static TbDrawing Of(TbTemplate t, TbLaid L, int parts)
        {
            var dw = new TbDrawing();
            // A null template or layout gives an empty drawing instead of an exception.
            if (t == null || L == null) return dw;

            // Frame holds x, y, width and height. It is drawn first so its lines carry the Frame
            // mark, and brick edges lying on it are then dropped by AddLine.
            if (t.FrameOn && L.Frame != null)
            {
                double fx = L.Frame[0], fy = L.Frame[1], fw = L.Frame[2], fh = L.Frame[3];
                AddLine(dw, fx, fy, fx + fw, fy, true);
                AddLine(dw, fx + fw, fy, fx + fw, fy + fh, true);
                AddLine(dw, fx + fw, fy + fh, fx, fy + fh, true);
                AddLine(dw, fx, fy + fh, fx, fy, true);
            }

            // Field values are built once for the whole template, and each brick takes its own
            // share by BrickId further down.
            var fields = TbValues.Fields(t, parts);
            foreach (var p in L.Bricks)
            {
                var b = p.Brick;
                // A placed entry without a brick gets no edges and no content.
                if (b == null) continue;
                // Neighbouring bricks share edges; AddLine merges the duplicates so each shared
                // border is emitted once.
                AddLine(dw, p.X, p.Y, p.X + p.W, p.Y, false);
                AddLine(dw, p.X + p.W, p.Y, p.X + p.W, p.Y + p.H, false);
                AddLine(dw, p.X + p.W, p.Y + p.H, p.X, p.Y + p.H, false);
                AddLine(dw, p.X, p.Y + p.H, p.X, p.Y, false);
                double bottom = p.Y + p.H;

                bool label = b.ShowLabel && !string.IsNullOrWhiteSpace(b.Label);
                // Heights are floored at 1 so a zero or negative size still gives visible text.
                double lh = Math.Max(1, b.LabelMm), th = Math.Max(1, b.TextMm);
                if (label) dw.Words.Add(new TbWord { X = p.X + 1, Y = bottom - 1 - lh, H = lh, Text = b.Label.Trim() });
                // The edge content starts from, after the label and its margins. Example: Y=0,
                // H=20, lh=2.5 puts the label at 16.5 and below at 15.3.
                double below = label ? bottom - 1 - lh - 1.2 : bottom - 1;
                var mine = fields.FindAll(f => f.BrickId == b.Id);
                string kind = b.Kind;

                switch (kind)
                {
                    // continue moves on to the next brick, so a spacer keeps the edges already
                    // drawn but places no fields.
                    case "spacer": continue;
                    case "number":
                    {
                        // Only fields with a non-negative Index count as numbered cells.
                        int live = 0;
                        foreach (var f in mine) if (f.Index >= 0) live++;
                        // With zero or one numbered field there are no dividers, and every field,
                        // numbered or not, is centred in the brick.
                        if (live <= 1)
                        {
                            foreach (var f in mine)
                                dw.Attrs.Add(new TbAttrPlace { Field = f, X = p.X + p.W / 2, Y = Mid(p, label, lh) - th / 2,
                                    H = th, Just = "C", Width = p.W - 2 });
                            break;
                        }
                        // Equal cells: W=30 with 3 live fields gives w=10, dividers at X+10 and
                        // X+20, and Index 1 centred at X+15. With a label, dividers stop 0.6 past
                        // below so they do not cross the label.
                        double w = p.W / live;
                        for (int i = 1; i < live; i++) AddLine(dw, p.X + i * w, p.Y, p.X + i * w,
                                                               label ? below + 0.6 : bottom, false);
                        // Only numbered fields have a cell to sit in.
                        foreach (var f in mine.Where(g => g.Index >= 0))
                            dw.Attrs.Add(new TbAttrPlace { Field = f, X = p.X + (f.Index + 0.5) * w,
                                Y = p.Y + Math.Max(0.8, ((label ? below : bottom) - p.Y - th) / 2),
                                H = th, Just = "C", Width = w - 0.8 });
                        break;
                    }
                    // These kinds show one centred value at the middle of the content area from
                    // Mid.
                    case "scale": case "date": case "revLetter":
                    {
                        foreach (var f in mine)
                            dw.Attrs.Add(new TbAttrPlace { Field = f, X = p.X + p.W / 2, Y = Mid(p, label, lh) - th / 2,
                                H = th, Just = "C", Width = p.W - 2 });
                        // A triangle around a revision letter on the drawing.
                        if (kind == "revLetter" && b.Option("look", "plain") == "triangle")
                        {
                            // The side is 80% of the shorter brick side, and 0.866 (√3/2) gives an
                            // equilateral height. Putting the base 0.33·s below the middle roughly
                            // centres the triangle on the letter. Example: W=10, H=8 gives s=6.4
                            // and a height of about 5.54.
                            double cx = p.X + p.W / 2, s = Math.Min(p.W, p.H) * 0.8, y0 = Mid(p, label, lh) - s * 0.33;
                            AddLine(dw, cx - s / 2, y0, cx + s / 2, y0, false);
                            AddLine(dw, cx + s / 2, y0, cx, y0 + s * 0.866, false);
                            AddLine(dw, cx, y0 + s * 0.866, cx - s / 2, y0, false);
                        }
                        break;
                    }
                    case "people":
                    {
                        int k = mine.Count;
                        // The row pitch shares the content height among the fields, clamped
                        // between 1.6 and 2.4 text heights, with the 1.6 floor applied last.
                        // Example: th=2.5, 12 units free, k=3 gives 4, which lies inside [4, 6].
                        double lr = Math.Max(th * 1.6, Math.Min((below - p.Y - 0.8) / Math.Max(1, k), th * 2.4));
                        // Without a brick label, each row shows its field key as a word on the
                        // left, with the value starting at 45% of the width.
                        bool inline = !label;
                        for (int i = 0; i < k; i++)
                        {
                            double py = below - th - i * lr;
                            if (inline)
                            {
                                dw.Words.Add(new TbWord { X = p.X + 1, Y = py, H = Math.Min(lh, th), Text = mine[i].Key });
                                dw.Attrs.Add(new TbAttrPlace { Field = mine[i], X = p.X + p.W * 0.45, Y = py, H = th, Width = p.W * 0.55 - 1 });
                            }
                            else
                                dw.Attrs.Add(new TbAttrPlace { Field = mine[i], X = p.X + 1.5, Y = py, H = th, Width = p.W - 3 });
                        }
                        break;
                    }
                    case "revTable":
                        DrawTable(dw, t, b, p, mine, label, lh, th, below);
                        break;
                    case "notes":
                    {
                        foreach (var f in mine)
                            dw.Attrs.Add(new TbAttrPlace { Field = f, X = p.X + 1.5, Y = below - th, H = th, Width = p.W - 3 });
                        break;
                    }
                    case "client": case "party":
                    {
                        // The logo option defaults to "right", and "none" turns the logo off. With
                        // a logo the text is narrowed to 58% of the width, and for "left" it
                        // starts at 40%.
                        bool logo = b.Option("logo", "right") != "none";
                        double txw = logo ? p.W * 0.58 : p.W - 3;
                        double txx = logo && b.Option("logo", "right") == "left" ? p.X + p.W * 0.4 : p.X + 1.5;
                        double y = below - th * 1.2;
                        foreach (var f in mine)
                        {
                            // The name line is 1.2 times taller, and each next line steps by 1.55
                            // times the height just used.
                            double h = f.What == "name" ? th * 1.2 : th;
                            dw.Attrs.Add(new TbAttrPlace { Field = f, X = txx, Y = y, H = h, Width = txw });
                            y -= h * 1.55;
                        }
                        if (logo)
                        {
                            double lw = p.W * 0.36;
                            double lx = b.Option("logo", "right") == "left" ? p.X + 1.5 : p.X + p.W - lw - 1.5;
                            // The logo fills 36% of the width on the chosen side, and its height
                            // is floored at 2.
                            dw.Pictures.Add(new TbPic { Kind = "partyLogo", Brick = b, X = lx, Y = p.Y + 1.5, W = lw, H = Math.Max(2, below - p.Y - 2) });
                        }
                        break;
                    }
                    case "keyMap": case "stamp": case "logo": case "projectImage": case "northArrow":
                        // Picture boxes are inset by 1.5, and width and height are floored at 1 so
                        // a tiny brick still gets a box.
                        dw.Pictures.Add(new TbPic { Kind = b.Kind, Brick = b, X = p.X + 1.5, Y = p.Y + 1.5,
                            W = Math.Max(1, p.W - 3), H = Math.Max(1, (label ? below : bottom - 1) - p.Y - 1.5) });
                        break;
                    default:
                    {
                        // Any other kind stacks its fields from the content edge at 1.6 text
                        // heights apart.
                        int k = mine.Count;
                        double lr = th * 1.6;
                        for (int i = 0; i < k; i++)
                            dw.Attrs.Add(new TbAttrPlace { Field = mine[i], X = p.X + 1.5, Y = below - th - i * lr, H = th, Width = p.W - 3 });
                        break;
                    }
                }
            }
            return dw;
        }

        static void DrawTable(TbDrawing d, TbTemplate t, TbBrick b, TbPlaced p, List<TbField> mine,
                              bool label, double lh, double th, double below)
        {
            var cols = TbValues.Cols(b);
            // Row count is clamped to 1..30 and defaults to 6.
            int rows = Math.Max(1, Math.Min(30, b.OptionInt("rows", 6)));
            double y0 = p.Y, y1 = label ? below + 0.2 : p.Y + p.H;
            // rows+1 bands, one of them the header. Example: 14 units high with 6 rows gives rh=2.
            double rh = (y1 - y0) / (rows + 1);
            // In both directions revision row 0 sits next to the header. With "up" the header is
            // at y0; otherwise it is at the far end.
            bool up = t.RevDir == "up";

            // Column widths: no/date narrow, desc takes the rest.
            double[] wide = new double[cols.Count]; double tot = 0;
            for (int c = 0; c < cols.Count; c++)
            {
                // Width weights are no 0.12, date 0.22 and any other column 0.12; desc starts at 0
                // and takes the remainder below.
                wide[c] = cols[c] == "no" ? 0.12 : cols[c] == "date" ? 0.22 : cols[c] == "desc" ? 0 : 0.12;
                tot += wide[c];
            }
            // Example: no, date, desc, by totals 0.46, so desc gets 0.54. If the fixed columns
            // pass 1, desc still keeps 0.2, and the division by sum rescales everything.
            for (int c = 0; c < cols.Count; c++) if (cols[c] == "desc") wide[c] = Math.Max(0.2, 1 - tot);
            double sum = 0; foreach (double v in wide) sum += v;
            double[] x = new double[cols.Count + 1]; x[0] = p.X;
            // x holds column edges, so the last one ends at p.X + p.W.
            for (int c = 0; c < cols.Count; c++) x[c + 1] = x[c] + p.W * wide[c] / sum;

            // The cell lines run to the edges of the box.
            for (int r = 1; r <= rows; r++) AddLine(d, p.X, y0 + r * rh, p.X + p.W, y0 + r * rh, false);
            if (label) AddLine(d, p.X, y1, p.X + p.W, y1, false);
            for (int c = 1; c < cols.Count; c++) AddLine(d, x[c], y0, x[c], y0 + (y1 - y0), false);

            // Header row.
            double hy = up ? y0 : y0 + rows * rh;
            // Header text is capped at 55% of a row so it fits inside its band.
            double ht = Math.Min(th, rh * 0.55);
            for (int c = 0; c < cols.Count; c++)
                d.Words.Add(new TbWord { X = (x[c] + x[c + 1]) / 2, Y = hy + (rh - ht) / 2, H = ht,
                    Text = TbValues.ColName(cols[c]), Just = "C" });

            // Revisions.
            foreach (var f in mine)
            {
                int ci = cols.IndexOf(f.Key);
                // A field whose Key is not a table column is not placed.
                if (ci < 0) continue;
                // Example: rows=6, Row=0 with "up" lands at y0+rh, just past the header; otherwise
                // it lands at y0+5·rh, just before the header at y0+6·rh.
                double ry = up ? y0 + (f.Row + 1) * rh : y0 + (rows - 1 - f.Row) * rh;
                // Descriptions are left-justified with a 1-unit inset; other columns are centred,
                // and every cell loses 1.5 of width.
                bool left = f.Key == "desc";
                d.Attrs.Add(new TbAttrPlace { Field = f, X = left ? x[ci] + 1 : (x[ci] + x[ci + 1]) / 2,
                    Y = ry + (rh - ht) / 2, H = ht, Just = left ? "L" : "C", Width = (x[ci + 1] - x[ci]) - 1.5 });
            }
        }

        // === The sheet layers the set adds on the plan =========================================

        /// <summary>Scale the site and its cut frames to the box.</summary>
        public static bool KeyFit(SheetSet.KeyPlan k, double w, double h, out double s, out double cx, out double cy)
        {
            s = 0; cx = 0; cy = 0;
            // Boxes of 2 or less are refused because one unit of margin is kept on each side.
            if (k == null || w <= 2 || h <= 2) return false;
            var all = new List<double[]>();
            // The site counts only with at least three points, and points with fewer than two
            // coordinates are dropped.
            if (k.Site != null && k.Site.Count >= 3)
                all.AddRange(k.Site.Where(p => p != null && p.Length >= 2));
            // If frames cannot be built, the fit proceeds from the site alone.
            List<SheetSet.Frame> fr; try { fr = SheetSet.Frames(k); } catch { fr = new List<SheetSet.Frame>(); }
            foreach (var f in fr)
            {
                // A is in degrees. Each frame corner is rotated about the frame centre Cx, Cy.
                double a = f.A * Math.PI / 180, cs = Math.Cos(a), sn = Math.Sin(a);
                foreach (var c in new double[][] { new double[]{-1,-1}, new double[]{1,-1}, new double[]{1,1}, new double[]{-1,1} })
                {
                    double fx = c[0] * f.W / 2, fy = c[1] * f.H / 2;
                    all.Add(new[] { f.Cx + fx*cs - fy*sn, f.Cy + fx*sn + fy*cs });
                }
            }
            if (all.Count == 0) return false;
            double x0 = all.Min(p => p[0]), x1 = all.Max(p => p[0]), y0 = all.Min(p => p[1]), y1 = all.Max(p => p[1]);
            double ex = x1 - x0, ey = y1 - y0;
            // A set of points lying on one horizontal or vertical line has no extent to scale by,
            // so the fit fails.
            if (ex <= 0 || ey <= 0) return false;
            // The smaller ratio keeps both directions inside the box. Example: extent 100×50 in a
            // 42×32 box gives min(0.4, 0.6) = 0.4.
            s = Math.Min((w - 2) / ex, (h - 2) / ey);
            // The centre stays in plan coordinates; only the scale relates to the box.
            cx = (x0 + x1) / 2; cy = (y0 + y1) / 2;
            return true;
        }

        /// <summary>
        /// The small outline of the site and each cut's frame, fitted to the box. mine is the index
        /// of this cut's frame, -1 if it has none.
        /// </summary>
        public static List<List<double[]>> KeyMap(SheetSet.KeyPlan k, int cut, double w, double h, out int mine)
        {
            mine = -1;
            var outR = new List<List<double[]>>();
            if (k == null || w <= 2 || h <= 2) return outR;

            // Shapes of this plan's coordinates first, then fit the whole thing to the box.
            var shapes = new List<List<double[]>>();
            // When present, the site is shape 0, so frame shapes are shifted by one.
            if (k.Site != null && k.Site.Count >= 3)
                shapes.Add(new List<double[]>(k.Site));
            List<SheetSet.Frame> fr;
            try { fr = SheetSet.Frames(k); } catch { fr = new List<SheetSet.Frame>(); }
            for (int i = 0; i < fr.Count; i++)
            {
                var f = fr[i];
                double a = f.A * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
                var ring = new List<double[]>();
                foreach (var cn in new double[][]{new double[]{-1,-1}, new double[]{1,-1}, new double[]{1,1}, new double[]{-1,1}})
                {
                    double x = cn[0] * f.W / 2, y = cn[1] * f.H / 2;
                    ring.Add(new[] { f.Cx + x*c - y*s, f.Cy + x*s + y*c });
                }
                // cut is 1-based and mine indexes shapes. Example: with a site present, cut=2
                // matches frame 1 and gives mine=2.
                if (i + 1 == cut) mine = shapes.Count;
                shapes.Add(ring);
            }
            if (shapes.Count == 0) return outR;

            // Bounding box over every point of every shape.
            double xx0 = double.MaxValue, yy0 = double.MaxValue, xx1 = double.MinValue, yy1 = double.MinValue;
            foreach (var s in shapes) foreach (var p in s)
            {
                xx0 = Math.Min(xx0, p[0]); yy0 = Math.Min(yy0, p[1]);
                xx1 = Math.Max(xx1, p[0]); yy1 = Math.Max(yy1, p[1]);
            }
            double dx = xx1 - xx0, dy = yy1 - yy0;
            if (dx <= 0 || dy <= 0) return outR;
            double s2 = Math.Min((w - 2) / dx, (h - 2) / dy);
            // Example: a 100×50 extent in a 42×32 box gives s2=0.4, ox=1 and oy=6, so the scaled
            // 40×20 sits centred.
            double ox = (w - dx * s2) / 2, oy = (h - dy * s2) / 2;   // centred in the box
            foreach (var s in shapes)
            {
                var out1 = new List<double[]>();
                // The lowest corner of the extent maps to (ox, oy), and every other point scales
                // from it.
                foreach (var p in s) out1.Add(new[] { ox + (p[0] - xx0) * s2, oy + (p[1] - yy0) * s2 });
                outR.Add(out1);
            }
            return outR;
        }

        static double Mid(TbPlaced p, bool label, double lh)
        {
            // The content bottom is pulled in by the label height plus 1.6 when labelled. Example:
            // Y=0, H=20, lh=2.5 gives 15.9 and a middle of 7.95.
            double bottom = p.Y + p.H - (label ? lh + 1.6 : 0);
            return (p.Y + bottom) / 2;
        }

        static void AddLine(TbDrawing d, double x1, double y1, double x2, double y2, bool frame)
        {
            // Zero-length segments are dropped.
            if (Math.Abs(x1 - x2) < 1e-6 && Math.Abs(y1 - y2) < 1e-6) return;
            // A line already there only takes on the frame mark; one lying on a frame line
            // is not drawn again.
            foreach (var e in d.Lines)
            {
                // A duplicate in either direction is not added again, but a frame call still
                // upgrades it to a frame line.
                if (Same(e, x1, y1, x2, y2)) { if (frame) e.Frame = true; return; }
                // A segment whose two ends both lie on an existing frame line is covered by it and
                // skipped.
                if (e.Frame && OnLine(e, x1, y1) && OnLine(e, x2, y2)) return;
            }
            d.Lines.Add(new TbLine { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Frame = frame });
        }

        /// <summary>
        /// Endpoints match within 0.01 in the same or the reversed order.
        /// </summary>
        static bool Same(TbLine l, double x1, double y1, double x2, double y2)
            => (Math.Abs(l.X1 - x1) < 0.01 && Math.Abs(l.Y1 - y1) < 0.01 && Math.Abs(l.X2 - x2) < 0.01 && Math.Abs(l.Y2 - y2) < 0.01)
            || (Math.Abs(l.X1 - x2) < 0.01 && Math.Abs(l.Y1 - y2) < 0.01 && Math.Abs(l.X2 - x1) < 0.01 && Math.Abs(l.Y2 - y1) < 0.01);

        /// <summary>
        /// A cheap box test with 0.01 slack comes first, then the perpendicular distance
        /// |cross|/length must be under 0.01; a zero-length line never matches.
        /// </summary>
        static bool OnLine(TbLine l, double x, double y)
        {
            double minx = Math.Min(l.X1, l.X2) - 0.01, maxx = Math.Max(l.X1, l.X2) + 0.01;
            double miny = Math.Min(l.Y1, l.Y2) - 0.01, maxy = Math.Max(l.Y1, l.Y2) + 0.01;
            if (x < minx || x > maxx || y < miny || y > maxy) return false;
            double cross = (l.X2 - l.X1) * (y - l.Y1) - (l.Y2 - l.Y1) * (x - l.X1);
            double len = Math.Sqrt((l.X2 - l.X1) * (l.X2 - l.X1) + (l.Y2 - l.Y1) * (l.Y2 - l.Y1));
            return len > 0 && Math.Abs(cross) / len < 0.01;
        }
    }
}
