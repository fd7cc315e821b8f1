using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Core.TitleBlocks;

public static class TbLoose
{
   /// <summary>
   /// Group keys stored in TbBox.Group; the Known table repeats the same literals in its third
   /// column.
   /// </summary>
   public const string GProject = "project", GSheet = "sheet", GIssue = "issue", GPeople = "people",
                      GParties = "parties", GOffice = "office";

   public const string AskConsultant = "Whose name is under MAIN CONSULTANT?";
   public const string AskCopyright = "the same words on every sheet. Where do they come from?";
   public const string AskLogos = "Three OLE logos are now pictures. Whose is each?";

   /// <summary>
   /// Any key that is not listed, GProject included, falls through to "The Project".
   /// </summary>
   public static string GroupName(string g) => g switch
   {
      GSheet => "The Sheet", GIssue => "The Issue", GPeople => "People",
      GParties => "Parties", GOffice => "The Office", _ => "The Project"
   };

   /// <summary>
   /// Compares after Norm, so "Issued for Tender." and "ISSUED FOR TENDER" both match the prefix;
   /// "ISSUED FOR" with nothing after it does not match, because the prefix ends in a space.
   /// </summary>
   public static bool IsStatusWords(string words)
   {
      string n = Norm(words);
      return n.StartsWith("ISSUED FOR ", StringComparison.Ordinal)
          || n == "FOR APPROVAL" || n == "FOR CONSTRUCTION" || n == "FOR INFORMATION"
          || n == "FOR TENDER" || n == "FOR REVIEW" || n == "PRELIMINARY"
          || n == "NOT FOR CONSTRUCTION";
   }

   /// <summary>
   /// Upper-cases, turns every non-letter, non-digit into a space and collapses the runs: "Rev.
   /// No:" gives "REV NO". Null gives "".
   /// </summary>
   public static string Norm(string s)
   {
      var sb = new StringBuilder();
      foreach (char c in (s ?? "").ToUpperInvariant())
      {
         sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
      }

      return string.Join(" ", sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
   }

   /// <summary>
   /// A word counts as a label if it is underlined or ends in a colon after trimming.
   /// </summary>
   private static bool IsLabel(TbLooseWord w)
      => w.Underlined || ((w.Text ?? "").Trim().EndsWith(":", StringComparison.Ordinal));

   /// <summary>
   /// Matches only landscape ISO A0–A3 within 2 units on each side, with width against the long
   /// edge: 420.5 × 297.3 gives "A3", and a portrait 297 × 420 gives "".
   /// </summary>
   public static string PaperOf(double w, double h)
   {
      string[] names = { "A0", "A1", "A2", "A3" };
      double[,] size = { { 1189, 841 }, { 841, 594 }, { 594, 420 }, { 420, 297 } };
      for (int i = 0; i < 4; i++)
      {
         if (Math.Abs(w - size[i, 0]) < 2.0 && Math.Abs(h - size[i, 1]) < 2.0)
         {
            return names[i];
         }
      }

      return "";
   }

   public static TbCameIn Read(TbLooseInput inp)
   {
      var r = new TbCameIn { FileName = inp.FileName ?? "" };
      // Near-level segments longer than 0.5 are kept and rebuilt with X1 ≤ X2 at Y1; the verticals
      // below are rebuilt the same way with Y1 ≤ Y2.
      var horiz = inp.Lines.Where(s => Math.Abs(s.Y1 - s.Y2) < 0.05 && s.Length > 0.5)
                           .Select(s => new TbSeg(Math.Min(s.X1, s.X2), s.Y1, Math.Max(s.X1, s.X2), s.Y1)).ToList();
      var vert = inp.Lines.Where(s => Math.Abs(s.X1 - s.X2) < 0.05 && s.Length > 0.5)
                          .Select(s => new TbSeg(s.X1, Math.Min(s.Y1, s.Y2), s.X1, Math.Max(s.Y1, s.Y2))).ToList();
      if (horiz.Count == 0 || vert.Count == 0)
      {
         r.Refused = "no square lines: nothing reads as boxes";
         return r;
      }

      // Only horizontals are joined, so a row line drawn in pieces can still span the whole strip
      // in the count below.
      horiz = Join(horiz, true);
      // Frame extents come from every line, sloped ones included.
      double fx0 = inp.Lines.Min(s => Math.Min(s.X1, s.X2));
      double fx1 = inp.Lines.Max(s => Math.Max(s.X1, s.X2));
      double fy0 = inp.Lines.Min(s => Math.Min(s.Y1, s.Y2));
      double fy1 = inp.Lines.Max(s => Math.Max(s.Y1, s.Y2));
      r.FrameW = fx1 - fx0;
      r.FrameH = fy1 - fy0;
      r.Paper = PaperOf(r.FrameW, r.FrameH);
      // INSUNITS 4 means millimetres and 6 means metres in DXF; 4 and negative values give no
      // remark.
      string irem = inp.InsUnits == 6 ? "Your drawing says metres (INSUNITS 6); said once, not used."
                  : inp.InsUnits == 4 ? "" : inp.InsUnits >= 0 ? $"INSUNITS {inp.InsUnits}; said once, not used." : "";
      // Each summary row is status code, count or tick, title, detail and remark; "am" marks a
      // frame that matches no paper size.
      r.Rows.Add(new[] { r.Paper.Length > 0 ? "ok" : "am", "✓",
                         "The Frame · " + (r.Paper.Length > 0 ? r.Paper : "Not a Paper Size"),
                         F(r.FrameW) + " × " + F(r.FrameH) + (r.Paper.Length > 0 ? ", read as paper millimetres by its own size." : ": no paper is that size."),
                         irem });

      // Strip edges are taken from verticals taller than 60% of the frame. Every pair 40 to 300
      // apart is scored by the horizontals spanning it within 0.3, and the strict ">" keeps the
      // first best pair in left-to-right order.
      var xs = vert.Where(v => v.Y2 - v.Y1 > r.FrameH * 0.6).Select(v => v.X1).Distinct().OrderBy(x => x).ToList();
      double sx0 = 0, sx1 = 0;
      int most = 0;
      for (int i = 0; i < xs.Count; i++)
      {
         for (int j = i + 1; j < xs.Count; j++)
         {
            double a = xs[i], b = xs[j];
            if (b - a < 40 || b - a > 300) continue;
            int n = horiz.Count(h => h.X1 <= a + 0.3 && h.X2 >= b - 0.3);
            if (n > most) { most = n; sx0 = a; sx1 = b; }
         }
      }

      // Fewer than three spanning lines means there are no boxes between the edges, so nothing is
      // read.
      if (most < 3)
      {
         r.Refused = "no title strip: no two long lines with boxes between them";
         return r;
      }

      var stripYs = horiz.Where(h => h.X1 <= sx0 + 0.3 && h.X2 >= sx1 - 0.3)
                         .Select(h => Math.Round(h.Y1, 2)).Distinct().OrderByDescending(y => y).ToList();
      // The longest vertical at the left edge gives the strip's top and bottom; First cannot fail,
      // because sx0 was taken from vert.
      var sSeg = vert.Where(v => Math.Abs(v.X1 - sx0) < 0.3).OrderByDescending(v => v.Y2 - v.Y1).First();
      double sTop = Math.Round(sSeg.Y2, 2);
      double sBot = Math.Round(sSeg.Y1, 2);
      // The strip's own ends are added as row lines, then every level outside them (allowing 0.3)
      // is dropped.
      if (!stripYs.Contains(sTop)) stripYs.Add(sTop);
      if (!stripYs.Contains(Math.Round(sBot, 2))) stripYs.Add(Math.Round(sBot, 2));
      stripYs = stripYs.Where(y => y <= sTop + 0.3 && y >= sBot - 0.3).Distinct().OrderByDescending(y => y).ToList();
      r.StripW = sx1 - sx0;
      r.StripH = sTop - sBot;
      r.StripX0 = sx0;
      r.StripTop = sTop;

      var words = inp.Words.Where(w => w.X >= sx0 - 1 && w.X <= sx1 + 1).ToList();
      var rows = new List<double[]>();
      // Each row is [bottom, top], taken from consecutive levels in top-down order.
      for (int i = 0; i + 1 < stripYs.Count; i++) rows.Add(new[] { stripYs[i + 1], stripYs[i] });

      var square = new List<double[]>();
      // Runs of rows under 6 tall are merged when three or more are consecutive, and flagged 1.0
      // as a revision table. Heights 10, 4, 4, 4, 20 give k=1 and a=3, so rows 1–3 become one row
      // spanning from row 3's bottom to row 1's top.
      for (int k = 0; k < rows.Count; k++)
      {
         int a = k;
         while (a + 1 < rows.Count && rows[a + 1][1] - rows[a + 1][0] < 6 && rows[a][1] - rows[a][0] < 6) a++;
         if (a - k >= 2)
         {
            square.Add(new[] { rows[a][0], rows[k][1], 1.0 });
            k = a;
         }
         else square.Add(new[] { rows[k][0], rows[k][1], 0.0 });
      }

      // id numbers every box made here; prevNum and prevY0 remember the last sheet-number row so
      // one blank row under it can be folded in.
      int id = 0;
      TbBox prevNum = null;
      double prevY0 = 0;

      // Converts drawing coordinates to strip-relative ones: with sTop=200 and y1=180, the box's Y
      // is 20 down from the strip top.
      TbBox B(double x0, double y0, double x1, double y1)
      {
         return new TbBox { Id = "b" + (++id), X = x0 - sx0, Y = sTop - y1, W = x1 - x0, H = y1 - y0 };
      }

      foreach (double[] row in square)
      {
         double a = row[0], bb = row[1];
         // Only words strictly inside the row's band belong to it.
         var rowWords = words.Where(w => w.Y > a && w.Y < bb).ToList();
         if (row[2] > 0)
         {
            var box = B(sx0, a, sx1, bb);
            box.Name = "Revision Table";
            box.Group = GIssue;
            box.Kind = "revisions";
            box.ComesFrom = "The Issue ▸ This Sheet's Revisions";
            box.TypedIn = "Issue";
            // Was keeps the table's entries left to right without its REV, DATE and DESCRIPTION
            // headings.
            box.Was = string.Join(" · ", rowWords.Where(w => !IsHeadWord(w.Text)).OrderBy(w => w.X).Select(w => w.Text.Trim()));
            r.Boxes.Add(box);
            continue;
         }

         // An interior vertical divides this row if it starts at or below the row's bottom line
         // and rises at least min(5, half the row height) into it.
         var stripV = vert.Where(v => v.X1 > sx0 + 0.3 && v.X1 < sx1 - 0.3 && v.Y1 <= a + 0.3
                                      && v.Y2 >= a + Math.Min(5, (bb - a) * 0.5))
                          .Select(v => Math.Round(v.X1, 2)).Distinct().OrderBy(x => x).ToList();
         var xs2 = new List<double> { sx0 };
         xs2.AddRange(stripV);
         xs2.Add(sx1);
         // A number row needs at least six cells and at least six words whose normalised text is a
         // prefix of a NumberWords entry, so "PROJECT" on its own line still counts towards
         // "PROJECT NUMBER".
         if (xs2.Count - 1 >= 6 && rowWords.Count(w => NumberWords.Any(n =>
                 Norm(w.Text).Length > 0 && n.StartsWith(Norm(w.Text), StringComparison.Ordinal))) >= 6)
         {
            for (int c = 0; c + 1 < xs2.Count; c++)
            {
               // A cell's label is its words read top-down, without the "SHEET NUMBER" heading,
               // and joined. "ORIGIN ATOR" is rejoined so it can match NumberWords; idx stays -1
               // on no match.
               var lab = rowWords.Where(w => w.X >= xs2[c] - 0.5 && w.X < xs2[c + 1] && Norm(w.Text) != "SHEET NUMBER")
                                 .OrderByDescending(w => w.Y)
                                 .Select(w => Norm(w.Text)).ToList();
               string lw = string.Join(" ", lab).Replace("ORIGIN ATOR", "ORIGINATOR");
               int idx = Array.FindIndex(NumberWords, n => n == lw);
               var box = B(xs2[c], a, xs2[c + 1], bb);
               box.Kind = "number";
               box.Cell = c;
               box.Group = GSheet;
               box.Label = lw;
               box.Name = "Number · " + TbImport.TitleCase(lw.Length > 0 ? lw : "Cell " + (c + 1));
               // Entries with an empty part (PHASE, BUILDING NAME, SUB) or no match print a dash;
               // the "no part" prefix is counted again in the summary.
               box.ComesFrom = idx >= 0 && NumberParts[idx].Length > 0 ? "The Sheet ▸ Its Number ▸ " + NumberParts[idx] : "no part · prints —";
               box.TypedIn = "Sheets ▸ The Sheet Number";
               box.Was = "empty cell";
               r.Boxes.Add(box);
            }

            // Remembers the row's last cell and bottom line for the check on the next, lower row.
            prevNum = r.Boxes.Last();
            prevY0 = a;
            continue;
         }
         // A row directly under the number row, with no dividers and no words, is absorbed: every
         // number cell grows by its height. prevNum is then cleared, so only one such row is
         // absorbed.
         if (prevNum != null && Math.Abs(bb - prevY0) < 0.3 && stripV.Count == 0 && rowWords.Count == 0)
         {
            foreach (var b in r.Boxes.Where(b => b.Kind == "number"))
            {
               b.H += bb - a;
            }

            prevNum = null;
            continue;
         }

         for (int c = 0; c + 1 < xs2.Count; c++)
         {
            var cellWords = rowWords.Where(w => w.X >= xs2[c] - 0.5 && w.X < xs2[c + 1])
                                       .OrderByDescending(w => w.Y)
                                       .ToList();
            // With two or more labels, the cell is cut at the second label's Y plus twice its
            // height (Y 150 and H 2.5 give a cut at 155). Words above the cut go to the upper box
            // and the rest to the lower.
            var labs = cellWords.Where(IsLabel).ToList();
            if (labs.Count >= 2)
            {
               double cut = labs[1].Y + labs[1].H * 2.0;
               AddBox(r, B(xs2[c], cut, xs2[c + 1], bb), cellWords.Where(w => w.Y > cut).ToList(), inp, sx0, sTop);
               AddBox(r, B(xs2[c], a, xs2[c + 1], cut), cellWords.Where(w => w.Y <= cut).ToList(), inp, sx0, sTop);
            }
            else
            {
               AddBox(r, B(xs2[c], a, xs2[c + 1], bb), cellWords, inp, sx0, sTop);
            }
         }
      }

      var copyWords = inp.Words.Where(w => w.X >= sx0 && w.X <= sx1 && w.Y < sBot && w.Y > fy0).ToList();
      if (copyWords.Count > 0)
      {
         // The box reaches down to the nearest full-width horizontal under the strip, or to the
         // frame bottom if there is none.
         double topOfText = horiz.Where(h => h.Y1 < sBot - 0.3 && h.X1 <= sx0 && h.X2 >= sx1)
                                 .Select(h => h.Y1).DefaultIfEmpty(fy0).Max();
         var box = B(sx0, topOfText, sx1, sBot);
         box.Name = "Copyright";
         box.Group = GOffice;
         // Value is the tallest word's text, while Was keeps every word left to right.
         box.Value = copyWords.OrderByDescending(w => w.H).First().Text.Trim();
         box.TextMm = Round(copyWords.Max(w => w.H));
         var biggest = copyWords.OrderByDescending(w => w.H).First();
         box.SitAlign = biggest.Align;
         box.SitHeight = biggest.H;
         box.SitStyle = biggest.Style ?? "";
         box.SitWidth = biggest.Wf > 0 ? biggest.Wf : 1.0;
         SitWhere(box, biggest, sx0, sTop);
         box.ComesFrom = "Your Words · in the frame";
         box.TypedIn = "this window";
         box.Was = string.Join(" ", copyWords.OrderBy(w => w.X).Select(w => w.Text.Trim()));
         box.Asked = box.Value + ": the same words on every sheet. Where do they come from?";
         box.AskKey = "copy";
         r.Boxes.Add(box);
      }

      var logos = r.Boxes.Where(b => b.Group == GParties && b.Kind == "words").ToList();
      int li = 0;
      var shift = new Dictionary<TbBox, double>();
      // Unplaced OLE things carry width and height in X2 and Y2. The first goes into the first
      // party box and all later ones into the second, or the only one. Each sits 5 in from the
      // box's left edge, with its bottom 8 above the box bottom; further pictures in the same box
      // move right by their width plus 5.
      foreach (var t in inp.Things.Where(t => t.Ole && t.Name == "OLE?"))
      {
         var logo = logos.Count == 0 ? null : logos[Math.Min(li == 0 ? 0 : 1, logos.Count - 1)];
         li++;
         if (logo == null) continue;
         double w = t.X2, h = t.Y2;
         // TryGetValue leaves loaded at 0 for a box with nothing placed yet.
         shift.TryGetValue(logo, out double loaded);
         double nx1 = sx0 + logo.X + 5 + loaded;
         double ny1 = sTop - (logo.Y + logo.H - h - 8);
         shift[logo] = loaded + w + 5;
         t.X1 = nx1;
         t.X2 = nx1 + w;
         t.Y2 = ny1;
         t.Y1 = ny1 - h;
         t.Name = "OLE";
      }

      foreach (var t in inp.Things)
      {
         if (t.X2 < sx0 - 1 || t.X1 > sx1 + 1) continue;
         double cx = (t.X1 + t.X2) / 2, cy = (t.Y1 + t.Y2) / 2;
         // The thing's centre picks the smallest non-number box that contains it, with
         // strip-relative boxes turned back into drawing coordinates.
         var cell = r.Boxes.Where(b => b.Kind != "number" && cx >= sx0 + b.X && cx <= sx0 + b.X + b.W
                                                              && cy <= sTop - b.Y && cy >= sTop - b.Y - b.H)
                          .OrderBy(b => b.W * b.H).FirstOrDefault();
         // Every OLE thing inside the strip becomes a numbered logo box, including those placed
         // above.
         if (t.Ole)
         {
            r.Oles++;
            var box = B(t.X1, t.Y1, t.X2, t.Y2);
            box.Kind = "picture";
            box.Group = GParties;
            box.Name = "Logo " + r.Oles;
            box.ComesFrom = "Parties ▸ its party ▸ Logo";
            box.TypedIn = "Project Info ▸ Team";
            box.Was = "OLE " + F(t.X2 - t.X1) + " × " + F(t.Y2 - t.Y1);
            box.Asked = AskLogos;
            box.AskKey = "logos";
            r.Boxes.Add(box);
         }
         else if (t.Name.StartsWith("*U", StringComparison.OrdinalIgnoreCase) && cell != null)
         {
            r.Grips++;
            double h = Math.Min(cell.H * 0.5, Math.Max(10, 2.5 * (cy - (sTop - cell.Y - cell.H))));
            var bar = new TbBox { Id = "b" + (++id), X = cell.X, W = cell.W, H = h, Y = cell.Y + cell.H - h,
                                  Kind = "bar", Group = GSheet, Name = "Scale Bar", ComesFrom = "The Sheet ▸ Its Scale",
                                  TypedIn = "Drawings ▸ Scale", Was = "dynamic block, its states" };
            cell.H -= h;
            r.Boxes.Add(bar);
         }
         else if (cell != null && cell.Kind == "keyplan" && Math.Abs(t.Rot) > 0.01)
         {
            r.Grips++;
            var box = B(t.X1, t.Y1, t.X2, t.Y2);
            box.Kind = "north";
            box.Group = GSheet;
            box.Name = "North Arrow";
            box.ComesFrom = "The Project ▸ North on the Sheets";
            box.TypedIn = "Project Info ▸ How It Is Drawn";
            box.Was = t.Name + " at " + F(t.Rot) + "°";
            box.Turn = t.Rot;
            r.Boxes.Add(box);
         }
      }

      // Number cells are counted separately, so they are left out of the label count.
      r.Labels = r.Boxes.Count(b => b.Label.Length > 0 && b.Kind != "number");
      int numCells = r.NumberCells;
      // Parts printed excludes both dash cells and the revision cell, which gets its own remark.
      int numParts = r.Boxes.Count(b => b.Kind == "number" && !b.ComesFrom.StartsWith("no part", StringComparison.Ordinal)
                                                            && !b.ComesFrom.EndsWith("Revision", StringComparison.Ordinal));
      var noParts = r.Boxes.Where(b => b.Kind == "number" && b.ComesFrom.StartsWith("no part", StringComparison.Ordinal))
                          .Select(b => b.Label).ToList();
      r.Rows.Add(new[] { "ok", r.Labels.ToString(), "Labels and Values",
                         $"{r.Labels} labels, each told from the value typed in its box. What your master printed is kept beside each value.", "" });
      if (numCells > 0)
      {
         r.Rows.Add(new[] { "ok", numCells.ToString(), "The Number",
                            $"{numCells} labelled cells matched to the Sheet Number's parts: {numParts} print a part" + (noParts.Count > 0 ? ", " + string.Join(" · ", noParts) + " print a dash" : "") + ".",
                            r.Boxes.Any(b => b.Kind == "number" && b.ComesFrom.EndsWith("Revision", StringComparison.Ordinal)) ? "REV. NO. prints the revision beside the number." : "" });
      }

      if (r.Grips > 0) r.Rows.Add(new[] { "gr", r.Grips.ToString(), "Grips, Flattened",
                                          "The scale bar's states → the suite's own bar · the arrow's turn → the project's north.", "" });
      int asked = r.AskedCount;
      // Questions are listed once per AskKey: logos share one key, while each unknown label asks
      // on its own.
      if (asked > 0) r.Rows.Add(new[] { "am", asked.ToString(), "Asked",
                                        string.Join(" · ", r.Boxes.Where(b => b.Asked.Length > 0).GroupBy(b => b.AskKey).Select(g => g.First().Asked)),
                                        "Answered on the block, after Keep It." });
      return r;
   }

   /// <summary>
   /// Groups segments by their level rounded to 1 decimal, sorts each group along the line, and
   /// merges pieces that overlap or are within 0.05 of touching. Pieces 0–50 and 50.03–120 give
   /// 0–120, while 0–50 and 60–80 stay as two.
   /// </summary>
   private static List<TbSeg> Join(List<TbSeg> segs, bool horizontal)
   {
      var o = new List<TbSeg>();
      foreach (var g in segs.GroupBy(s => Math.Round(horizontal ? s.Y1 : s.X1, 1)))
      {
         var line = g.OrderBy(s => horizontal ? s.X1 : s.Y1).ToList();
         double a0 = horizontal ? line[0].X1 : line[0].Y1, a1 = horizontal ? line[0].X2 : line[0].Y2;
         double at = horizontal ? line[0].Y1 : line[0].X1;
         Action flush = () => o.Add(horizontal ? new TbSeg(a0, at, a1, at) : new TbSeg(at, a0, at, a1));
         for (int i = 1; i < line.Count; i++)
         {
            double s0 = horizontal ? line[i].X1 : line[i].Y1, s1 = horizontal ? line[i].X2 : line[i].Y2;
            if (s0 <= a1 + 0.05) a1 = Math.Max(a1, s1);
            else
            {
               flush();
               a0 = s0;
               a1 = s1;
            }
         }

         flush();
      }

      return o;
   }

   private static bool IsHeadWord(string s)
   {
      string n = Norm(s);
      return n == "REV" || n == "DATE" || n == "DESCRIPTION";
   }

   private static void AddBox(TbCameIn r, TbBox b, List<TbLooseWord> ws, TbLooseInput inp, double sx0, double sTop)
   {
      // The first label-like word names the box and every other word is its value.
      var lab = ws.FirstOrDefault(IsLabel);
      var val = ws.Where(w => w != lab).ToList();
      b.Label = lab == null ? "" : lab.Text.Trim();
      b.Value = string.Join(" ", val.Select(w => w.Text.Trim()));
      b.Was = val.Count == 0 ? "(empty in your master)" : b.Value;
      if (val.Count > 0)
      {
         b.TextMm = Round(val.Max(w => w.H));
         var biggest = val.OrderByDescending(w => w.H).First();
         b.SitAlign = biggest.Align;
         b.SitHeight = biggest.H;
         b.SitStyle = biggest.Style ?? "";
         b.SitWidth = biggest.Wf > 0 ? biggest.Wf : 1.0;
         SitWhere(b, biggest, sx0, sTop);
      }

      // Known is matched on the normalised label: "Drawn By:" matches "DRAWN BY". An entry with an
      // empty source, here MAIN CONSULTANT, turns the box into a question.
      var known = Known.FirstOrDefault(x => Norm(b.Label) == x[0]);
      if (known != null)
      {
         b.Name = known[1];
         b.Group = known[2];
         b.ComesFrom = known[3];
         b.TypedIn = known[4];
         if (known[0] == "KEY PLAN") b.Kind = "keyplan";
         if (known[3].Length == 0)
         {
            b.Asked = AskConsultant;
            b.AskKey = "cons";
            b.ComesFrom = "asked";
         }
      }
      else if (b.Label.Length > 0)
      {
         b.Name = TbImport.TitleCase(b.Label.TrimEnd(':'));
         b.ComesFrom = "Your Words";
         b.TypedIn = "this window";
         b.Asked = "What does " + b.Label.Trim() + " print?";
         b.AskKey = b.Id;
      }
      else if (val.Count > 0 && IsStatusWords(b.Value))
      {
         b.Name = "Status";
         b.Group = GIssue;
         b.ComesFrom = "The Issue ▸ Its Status";
         b.TypedIn = "Issue";
      }
      else if (val.Count > 0)
      {
         b.Name = "Your Words";
         b.ComesFrom = "Your Words";
         b.TypedIn = "this window";
      }
      else
      {
         b.Name = "Empty Space";
         b.ComesFrom = "Empty Space";
         b.Must = false;
      }

      r.Boxes.Add(b);
   }

   /// <summary>
   /// Align is a 0–8 grid (row = Align / 3, col = Align % 3). From the anchor's depth below the box
   /// top, mid finds the text's middle, and the box third holding that middle becomes the new row.
   /// The inset from the side the text hugs, or from the top or bottom for centre-column text, is
   /// rounded to 0.5 and held between 0.5 and min(3, the smaller side / 4). Middle-centre text sets
   /// no edge.
   /// </summary>
   private static void SitWhere(TbBox b, TbLooseWord w, double sx0, double sTop)
   {
      if (w.Align < 0 || b.H <= 0) return;
      double ins = w.X - sx0 - b.X;
      double bot = sTop - w.Y - b.Y;
      int row0 = w.Align / 3;
      int col = w.Align % 3;
      double mid = row0 == 1 ? bot : row0 == 0 ? bot + w.H / 2 : bot - w.H / 2;
      int row = mid < b.H / 3 ? 0 : mid < 2 * b.H / 3 ? 1 : 2;
      b.SitAlign = row * 3 + col;
      double cut = col == 2 ? b.W - ins : col == 0 ? ins : (row == 2 ? b.H - (mid + w.H / 2) : row == 0 ? mid - w.H / 2 : -1);
      if (cut >= 0) b.SitEdge = Math.Max(0.5, Math.Min(Math.Min(3, Math.Min(b.W, b.H) / 4), Math.Round(cut * 2) / 2));
   }

   /// <summary>
   /// Snaps to the nearest of 1.8, 2.5, 3.5 and 5.0: 2.2 gives 2.5, and a tie keeps the smaller
   /// height because OrderBy keeps list order.
   /// </summary>
   private static double Round(double h)
   {
      return new[] { 1.8, 2.5, 3.5, 5.0 }.OrderBy(x => Math.Abs(x - h)).First();
   }

   /// <summary>
   /// Values within 0.05 of a whole number print bare, others with one decimal: 841.02 gives "841"
   /// and 420.46 gives "420.5".
   /// </summary>
   internal static string F(double d)
   {
      return d.ToString(Math.Abs(d - Math.Round(d)) < 0.05 ? "0" : "0.0", CultureInfo.InvariantCulture);
   }

   public static readonly string[] Groups = { GProject, GSheet, GIssue, GPeople, GParties, GOffice };

   /// <summary>
   /// NumberWords and NumberParts are read by the same index, so their order and length must stay
   /// matched.
   /// </summary>
   public static readonly string[] NumberWords =
      { "PROJECT NUMBER", "ORIGINATOR", "PHASE", "BUILDING NAME", "TRADE", "SUB", "TYPE", "LEVEL", "PART NO", "REV NO" };

   private static readonly string[] NumberParts =
      { "Project Code", "Originator", "", "", "Discipline", "", "Category", "Level", "Serial", "Revision" };

   /// <summary>
   /// Columns are normalised label, name, group key, where the value comes from, and where it is
   /// typed in. An empty third-from-last column makes the box ask AskConsultant.
   /// </summary>
   private static readonly string[][] Known =
   {
      new[] { "PROJECT OWNER", "Project Owner", "parties", "Parties ▸ The Owner", "Project Info ▸ Team" },
      new[] { "MAIN CONSULTANT", "Main Consultant", "parties", "", "Project Info ▸ Team" },
      new[] { "PROJECT NAME", "Project Name", "project", "The Project ▸ Its Name", "Project Info" },
      new[] { "PROJECT ADDRESS", "Project Address", "project", "The Project ▸ Its Address", "Project Info" },
      new[] { "KEY PLAN", "Key Plan", "sheet", "The Sheet ▸ Its Cut", "Sheets ▸ How the Site Is Cut" },
      new[] { "NOTES", "Notes", "project", "The Project ▸ General Notes", "Project Info ▸ Notes" },
      new[] { "DISCIPLINE", "Discipline", "sheet", "The Sheet ▸ Its Discipline", "Sheets ▸ The Sheet Number" },
      new[] { "DRAWING TITLE", "Drawing Title", "sheet", "The Sheet ▸ Its Title", "Sheets" },
      new[] { "DESIGNED BY", "Designed By", "people", "People ▸ Designed By", "Issue (picked)" },
      new[] { "CHECKED BY", "Checked By", "people", "People ▸ Checked By", "Issue (picked)" },
      new[] { "APPROVED BY", "Approved By", "people", "People ▸ Approved By", "Issue (picked)" },
      new[] { "DRAWN BY", "Drawn By", "people", "People ▸ Drawn By", "Project Info ▸ Team" },
      new[] { "DATE", "Date", "issue", "The Issue ▸ Its Date", "Issue" },
      new[] { "SCALE", "Scale", "sheet", "The Sheet ▸ Its Scale", "Drawings ▸ Scale" },
      new[] { "DRAWING NO", "Drawing Number", "sheet", "The Sheet ▸ Its Number", "Sheets ▸ The Sheet Number" },
      new[] { "DRAWING NUMBER", "Drawing Number", "sheet", "The Sheet ▸ Its Number", "Sheets ▸ The Sheet Number" },
      new[] { "REV", "Revision", "issue", "The Issue ▸ Its Revision", "Issue" },
      new[] { "STAGE", "Stage", "issue", "The Issue ▸ Its Stage", "Issue" },
      new[] { "STATUS", "Status", "issue", "The Issue ▸ Its Status", "Issue" },
      new[] { "ISSUE STATUS", "Status", "issue", "The Issue ▸ Its Status", "Issue" },
      new[] { "PURPOSE OF ISSUE", "Status", "issue", "The Issue ▸ Its Status", "Issue" }
   };
}
