using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.TitleBlocks
{
    // The write, seated. Planning is pure; the host opens the block and applies.
    public sealed class TbRevGrid
    {
        public List<double[]> Rows = new List<double[]>();   // [y0,y1] per row, header first
        // [y0,y1] per issue row, header excluded.
        public List<double[]> Data
        {
            get
            {
                var d = new List<double[]>();
                // With no header found (-1), every row counts as data.
                for (int i = 0; i < Rows.Count; i++) if (i != Header) d.Add(Rows[i]);
                return d;
            }
        }
        public int Header = -1;                               // the row holding the REV/DATE/DESC headings
        public double[] Rev, Date, Desc;                      // [x0,x1] the three cells share
    }

    public sealed class TbWritePlan
    {
        public List<TbWriteBox> Boxes = new List<TbWriteBox>();
        public string Sig = "";                                // hash of what was taught and written
        public IEnumerable<TbWriteBox> NotFit { get { return Boxes.Where(b => !b.Fits); } }
    }

    public static class TbWrite
    {
        public const int RevRows = 8;        // the table's room, five millimetres a row
        public const double RevPitch = 5.0;

        // Seam, named: tests override these hooks.
        public static Func<string, string> SettingForTests;     // setting reader
        public static Func<ProjectSheet, string> TitleForTests; // sheet title reader

        static string Setting(string key)
        {
            if (SettingForTests != null) return SettingForTests(key) ?? "";
            try { return Db.GetSetting(key) ?? ""; } catch { return ""; }
        }
        // Setting keys, per block.
        public const string KeySig = "pj_tb_wsig_";    // + kid: sign of the last print
        public const string KeyNoFit = "pj_tb_nofit_";  // + kid: name TAB reason, one a line

        // The setting key a taught box speaks from, or null.
        public static string CellKeyOf(TbTaught b)
        {
            if (b == null) return null;
            string lab = TbLoose.Norm(b.Label ?? ""), box = TbLoose.Norm(b.Name ?? "");
            foreach (var cell in TbProjectWords.Cells)
                if (lab == cell[1] || box == cell[1] || box == TbLoose.Norm(cell[2]))
                    return cell[0];
            return null;
        }
        // Written by covering, like the cells: the project's list of its general notes.
        public static bool IsNotes(TbTaught b)
        {
            if (b == null || !b.IsWords) return false;
            if (TbSources.Canon(b.From ?? "") == "The Project ▸ General Notes") return true;
            return b.Kind == "words" && TbLoose.Norm(b.Label ?? "").Contains("GENERAL NOTES");
        }
        // Written, never asked: the issue record as the reader sees it on the sheet.
        public static bool IsRevisions(TbTaught b)
        {
            if (b == null) return false;
            return b.Kind == "revisions" || TbSources.Canon(b.From ?? "") == "The Issue ▸ This Sheet's Revisions";
        }
        // Written, never asked: the cut the sheet takes of its parent.
        public static bool IsKeyPlan(TbTaught b)
        {
            if (b == null) return false;
            return b.Kind == "keyplan" || TbSources.Canon(b.From ?? "") == "The Sheet ▸ Its Cut";
        }

        // What goes in a box: the sheet's own words first, then the project's, then nothing.
        public static string WordsFor(TbTaught b, TbSheetCtx c)
        {
            if (b == null || b.IsLogo) return "";
            if (b.Prints == "same") return b.SameWords ?? "";
            string key = CellKeyOf(b);
            // A box tied to a project cell always speaks from that setting, even when empty, and
            // never falls through to the sheet or teaching words.
            if (key != null) return Setting(key).Trim();
            if (TbSources.Canon(b.From ?? "") == "The Sheet ▸ Its Title")
            {
                // No project behind it would read as a stale project's title.
                if (c != null && c.Sheet != null)
                    return (TitleForTests != null ? TitleForTests(c.Sheet) : SheetTitles.For(c.Sheet, c.Ctx)) ?? "";
                return "";
            }
            return TbTeachWords.For(b, c) ?? "";   // the way it is words at that place
        }

        // Numbered: a missing note does not shift the rest.
        public static List<string> Numbered(IList<TbNote> notes)
        {
            var r = new List<string>();
            int n = 0;
            if (notes != null) foreach (var nt in notes)
            {
                if (nt == null || string.IsNullOrWhiteSpace(nt.Text)) continue;
                // The number is only raised for a note that prints, so a blank or null note leaves
                // no gap: notes A, blank, C print as "1. A" and "2. C".
                r.Add((++n).ToString(CultureInfo.InvariantCulture) + ". " + nt.Text.Trim());
            }
            return r;
        }

        // The ledger, raised by ISSUED and never writable by the draft on paper. The letter is
        // styled and the date is words; the description is built where the events are decoded.
        public static List<string[]> RevisionRows(IList<SheetRevs.Step> steps, string style, out string earlier)
        {
            return RevisionRows(steps, style, 0, out earlier);
        }
        // The ledger, fitted to its box: as many rows as it has, at most eight; where more
        // are issued, one row names the rest as earlier issues, see the Issue Record.
        public static List<string[]> RevisionRows(IList<SheetRevs.Step> steps, string style, int slots, out string earlier)
        {
            earlier = "";
            var rows = new List<string[]>();
            if (steps != null) foreach (var st in steps)
            {
                if (st == null) continue;
                string lab = SheetRevs.Print(st.Letter ?? "", st.Code ?? "", style ?? "stage+letter");
                var rv = st.Rev;
                rows.Add(new[] { lab, rv != null ? DateWords(rv.Date) : "",
                                 rv != null ? TbValues.Describe(rv) ?? "" : "" });
            }
            // After the reverse, the last step given sits in the top row.
            rows.Reverse();
            int keep = RevRows;
            // With slots, every row is kept when all fit in min(slots, 8); otherwise one slot is
            // held back for the earlier-issues line. Example: ten steps in six slots keep five,
            // and the sixth slot names the other five. One slot still keeps one row. With no
            // slots, eight rows are kept and no room is reserved for that line.
            if (slots > 0) keep = rows.Count <= Math.Min(slots, RevRows) ? rows.Count
                                      : Math.Max(1, Math.Min(RevRows, slots - 1));
            if (rows.Count <= keep) return rows;
            // The kept rows are the newest, since the list was reversed; out8 holds the older
            // ones, newest first, so out8[last] is the oldest label and out8[0] the most recent
            // one left out. Example: twelve steps and no slots keep eight, and earlier reads
            // "oldest – fourth oldest: earlier issues…".
            var out8 = rows.Skip(keep).ToList();       // the ones the ledger carries on
            earlier = out8[out8.Count - 1][0]
                      + (out8.Count > 1 ? " – " + out8[0][0] : "")
                      + ": earlier issues, see the Issue Record";
            return rows.Take(keep).ToList();
        }
        static string DateWords(string iso)
        {
            DateTime d;
            // A date that does not parse is printed as given.
            return DateTime.TryParse(iso ?? "", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                ? d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : (iso ?? "");
        }

        // measure(text, heightMm) -> text width in millimetres, the pdf-ruler seam; null measures.
        public static TbWritePlan Plan(TbTeaching t, TbSheetCtx c, Func<string, double, double> measure = null,
            IList<TbNote> notes = null, Func<string, string> logoOf = null, Func<TbTaught, TbRevGrid> revGrid = null)
        {
            var plan = new TbWritePlan();
            if (t == null) return plan;
            var meas = measure ?? TbSeat.ArialMm;
            var sig = new StringBuilder();
            // The sign starts with the teaching's hash, so a change to any taught box changes Sig
            // even if the words stay the same.
            try { sig.Append(TbFollow.Hash(t.ToJson())).Append('\n'); } catch { }
            foreach (TbTaught b in t.Boxes)
            {
                if (b == null) continue;
                // Boxes still being asked are left out of the sign, so teaching one does not
                // change the sign until it is written.
                if (b.State == "asked") continue;          // still asked; no write yet
                var wb = new TbWriteBox { Box = b };
                try
                {
                    if (b.IsLogo)
                    {
                        // The project's own, or a redrawable file with the page's line colour.
                        string pid = c != null && c.P != null ? c.P.Id : "";
                        // A supplied logoOf is given the logo role as stored; the default resolves
                        // it through LogoRole for this project.
                        wb.Logo = logoOf != null ? logoOf(b.LogoOf) : TbLogos.Of(pid, TbTaught.LogoRole(b.LogoOf));
                        sig.Append(b.Id).Append("=logo:").Append(wb.Logo ?? "").Append('\n');
                    }
                    else if (IsKeyPlan(b))
                    {
                        wb.KeyPlan = true;                 // the cut in place, by number
                        sig.Append(b.Id).Append("=kp:").Append(c != null && c.Sheet != null ? c.Sheet.Cut : 0).Append('\n');
                    }
                    else if (IsRevisions(b))
                    {
                        Revisions(wb, c, meas, revGrid != null ? revGrid(b) : null);
                    }
                    else if (IsNotes(b))
                    {
                        Notes(wb, c, meas, notes);
                    }
                    else
                    {
                        // North arrows and scale bars are skipped before being added, so they are
                        // absent from both the plan and the sign.
                        if (b.Kind == "north" || b.Kind == "bar") continue;   // unwritten: left, asked someday
                        wb.Words = WordsFor(b, c);
                        // One line: its height, clamped at the places it is set.
                        var seat = TbSeat.Place(b, wb.Words, 0, meas);
                        wb.Fits = seat.Fits;
                        wb.Why = seat.Why;
                        // The same clamp and mod 3 as the notes: 0 left, 1 middle, 2 right.
                        int just = Math.Max(0, Math.Min(8, b.Sit.Align)) % 3;
                        for (int li = 0; li < seat.Lines.Count; li++)
                        {
                            if (string.IsNullOrEmpty(seat.Lines[li])) continue;
                            wb.Lines.Add(new TbWriteLine
                            {
                                Text = seat.Lines[li], X = seat.LineX[li], Y = seat.LineY[li],
                                Height = seat.Height, Width = b.Sit.Width > 0 ? b.Sit.Width : 1.0,
                                Just = just, Style = b.Sit.Style ?? "", Room = seat.Room
                            });
                        }
                    }
                    // Every written box adds its id and words. A logo or key plan has no words,
                    // and its own line above carries what it prints.
                    sig.Append(b.Id).Append('|').Append(wb.Words ?? "").Append('\n');
                }
                catch (Exception ex) { Fault.Note("TbWrite.Plan " + b.Name, ex); wb.Fits = true; }
                plan.Boxes.Add(wb);
            }
            plan.Sig = TbFollow.Hash(sig.ToString());
            return plan;
        }

        static string Num(double d) { return d.ToString("0.##", CultureInfo.InvariantCulture); }

        // The notes as the block taught them: numbered, wrapped to the box's width, one line
        // below the other, and where they overrun the box's height the miss is named.
        static void Notes(TbWriteBox w, TbSheetCtx c, Func<string, double, double> m,
            IList<TbNote> notes)
        {
            TbTaught b = w.Box;
            TbSit s = b.Sit;
            if (notes == null)
            {
                var all = TbProjectWords.LoadNotes();
                notes = TbProjectWords.NotesFor(c != null && c.Sheet != null ? c.Sheet.Id : "", all);
            }
            var nums = Numbered(notes);
            w.Words = string.Join("\n", nums.ToArray());
            {
                double height = s.Height > 0 ? s.Height : 2.5;
                double wf = s.Width > 0 ? s.Width : 1.0;
                double room = b.W - s.L - s.R;
                double mh = b.H - s.T - s.B;

                // measure(text, h) is the millimetres at the font's own width: the box's
                // width stretch is applied on top of it.
                Func<string, double, double> m2 = (x, h) => m(x, h) * wf;

                // Seated as the notes are set: the first line at the height, each next a
                // line down, each one placed as its own word span — left, middle or right.
                double top = b.Y + s.T + height / 2;
                // Align is clamped to 0..8 and taken mod 3: 0 sets from the left inset, 1 from the
                // middle of the room, 2 from the right inset. Example: Align 5 sets from the
                // right.
                int just = Math.Max(0, Math.Min(8, s.Align)) % 3;   // who the notes set from
                double left = just == 1 ? b.X + s.L + room / 2
                                        : (just == 0 ? b.X + s.L : b.X + b.W - s.R);
                foreach (string n in nums)
                    foreach (string line in TbSeat.Wrap(n, height, room, m2))
                    {
                        w.Lines.Add(new TbWriteLine
                        {
                            Text = line, X = left, Y = top, Height = height, Width = wf,
                            Just = just, Style = s.Style ?? "", Room = room
                        });
                        // The pitch is 1.6 text heights, and the fit test below assumes the same
                        // pitch.
                        top += 1.6 * height;
                    }
                // The first line takes one text height and each later line 1.6 heights. Example:
                // height 2.5 and four lines need 2.5 + 3 × 4 = 14.5 mm, compared with the box
                // height less its top and bottom insets.
                double used = w.Lines.Count == 0 ? 0 : height + 1.6 * height * (w.Lines.Count - 1);
                if (used > mh + 1e-6)
                {
                    w.Fits = false;
                    w.Why = nums.Count.ToString(CultureInfo.InvariantCulture) + " notes need " + Num(used)
                          + " mm, the box has " + Num(mh) + " mm";
                }
            }
        }

        // A finished sheet's own block already carries its record as a table whose cells know
        // their own rectangles: the host lists those rectangles and they win, and where
        // the block is not of that kind the route is named and the words go where the box is.
        static void Revisions(TbWriteBox w, TbSheetCtx c, Func<string, double, double> m, TbRevGrid g)
        {
            TbTaught b = w.Box;
            TbSit s = b.Sit;
            string earlier;
            // Steps win when there are any. Otherwise each plain revision becomes a step lettered
            // by its Rev, with no code.
            var steps = c != null && c.Steps != null && c.Steps.Count > 0 ? c.Steps
                      : (c != null && c.Revs != null ? c.Revs.Select(r => new SheetRevs.Step { Rev = r, Letter = r.Rev ?? "" }).ToList()
                                                     : new List<SheetRevs.Step>());
            // The grid is used only when it has data rows and a description column; otherwise the
            // fixed 12/22/66 layout is used and named in Note.
            if (g != null && g.Data.Count > 0 && g.Desc != null)
            {
                var r0 = RevisionRows(steps, c != null ? c.RevStyle : "stage+letter", g.Data.Count, out earlier);
                RevisionsOnGrid(w, g, r0, earlier, m);
                return;
            }
            var rows = RevisionRows(steps, c != null ? c.RevStyle : "stage+letter", out earlier);
            w.Note = "Revision Table: no table lines in your block — rows of " + Num(RevPitch)
                   + " mm and columns 12 / 22 / 66 % of the box";
            // The box states its rectangle: its rows down to their height, the columns held.
            int rowsMax = Math.Max(1, (int)Math.Floor(b.H / RevPitch + 1e-6 - 0)); // whole rows that fit the height
            double rowH = b.H / rowsMax;
            // The text is at most 60 % of the row, so a 5 mm row caps it at 3 mm.
            double hh = Math.Min(s.Height > 0 ? s.Height : 2.5, rowH * 0.6);   // a comfortable footprint in its row
            double wf = s.Width > 0 ? s.Width : 1.0;
            // The columns are 12 %, 22 % and the remaining 66 % of the box width. Example: W 100
            // gives 12, 22 and 66 mm.
            double x0 = b.X, aa = b.W * 0.12, bb = b.W * 0.22, cc = b.W - aa - bb;
            var all = new List<string[]>();
            // The earlier-issues line takes the top row, ahead of the kept rows, so it counts
            // against rowsMax.
            if (earlier.Length > 0) all.Add(new[] { "", "", earlier });   // the older issues, named on the sheet
            all.AddRange(rows);
            // Rows beyond rowsMax are not drawn, but they stay in Words below.
            if (all.Count > rowsMax) { w.Fits = false; w.Why = all.Count.ToString() + " rows, the table has room for " + rowsMax.ToString(); }
            for (int i = 0; i < all.Count && i < rowsMax; i++)
            {
                double y = b.Y + rowH * i + rowH / 2;
                var r = all[i];
                if (r[0].Length > 0) w.Lines.Add(new TbWriteLine { Text = r[0], X = x0 + aa / 2, Y = y, Height = hh,
                    Width = wf, Just = 1, Style = s.Style ?? "", Room = aa - 1 });
                if (r[1].Length > 0) w.Lines.Add(new TbWriteLine { Text = r[1], X = x0 + aa + bb / 2, Y = y, Height = hh,
                    Width = wf, Just = 1, Style = s.Style ?? "", Room = bb - 1 });
                if (r[2].Length > 0)
                {
                    // The earlier issues are named in the top cell across the whole width;
                    // every other description sits in its own column.
                    bool first = earlier.Length > 0 && i == 0;
                    // A description in the top row with earlier issues starts at the box's left
                    // edge and uses the full width less 1 mm each side.
                    double sx = first ? x0 + 1 : x0 + aa + bb + 1;
                    double room = first ? b.W - 2 : cc - 2;
                    string desc = r[2];
                    double wh = hh;
                    while (m(desc, wh) * wf > room && wh > TbSit.Ladder[0] + 1e-6) wh = Math.Max(TbSit.Ladder[0], wh - 0.25);
                    while (desc.Length > 4 && m(desc, wh) * wf > room) desc = desc.Substring(0, desc.Length - 2).TrimEnd() + "…";
                    w.Lines.Add(new TbWriteLine { Text = desc, X = sx, Y = y, Height = wh,
                        Width = wf, Just = 0, Style = s.Style ?? "", Room = room });
                }
            }
            w.Words = string.Join("\n", all.Select(r => string.Join(" · ", r.Where(x2 => x2.Length > 0).ToArray())).ToArray());
        }

        // The host's table writes its own words into the rectangles it found: the reader's
        // grid decides the words, column and row, not where the empty pitch falls.
        static void RevisionsOnGrid(TbWriteBox w, TbRevGrid g, List<string[]> rows, string earlier,
            Func<string, double, double> m)
        {
            TbSit s = w.Box.Sit;
            double wf = s.Width > 0 ? s.Width : 1.0;
            var all = new List<string[]>();
            if (earlier.Length > 0) all.Add(new[] { "", "", earlier });
            all.AddRange(rows);
            var data = g.Data;
            // Surplus rows are flagged but left out of the lines; the row count is kept in Words.
            if (all.Count > data.Count) { w.Fits = false; w.Why = all.Count.ToString() + " rows, your table has " + data.Count.ToString(); }
            // A row naming earlier issues spans from the leftmost of the three found columns to
            // the end of the description column.
            double dCol0 = g.Desc[0];
            if (g.Rev != null) dCol0 = Math.Min(dCol0, g.Rev[0]);
            if (g.Date != null) dCol0 = Math.Min(dCol0, g.Date[0]);
            for (int i = 0; i < all.Count && i < data.Count; i++)
            {
                var r = all[i];
                double[] cy = data[i];
                // Each row's text is capped at 60 % of that row's own height, so rows of unequal
                // heights get their own sizes.
                double y = (cy[0] + cy[1]) / 2, hh0 = (cy[1] - cy[0]);
                double hh = Math.Min(s.Height > 0 ? s.Height : 2.5, hh0 * 0.6);
                bool first = earlier.Length > 0 && i == 0;
                // The top earlier-issues row writes no REV or DATE cell; its description covers
                // those columns.
                if (!first && g.Rev != null && r[0].Length > 0) Cell(w, r[0], g.Rev, y, hh, wf, 1, m, s);
                if (!first && g.Date != null && r[1].Length > 0) Cell(w, r[1], g.Date, y, hh, wf, 1, m, s);
                if (r[2].Length > 0) Cell(w, r[2], first ? new[] { dCol0, g.Desc[1] } : g.Desc, y, hh, wf, 0, m, s);
            }
            w.Words = string.Join("\n", all.Select(r => string.Join(" · ", r.Where(x2 => x2.Length > 0).ToArray())).ToArray());
        }
        static void Cell(TbWriteBox w, string words, double[] col, double y, double hh, double wf, int just, Func<string, double, double> m, TbSit s)
        {
            // 1 mm is kept clear on each side of the cell's lines.
            double room = col[1] - col[0] - 2;
            double wh = hh;
            while (m(words, wh) * wf > room && wh > TbSit.Ladder[0] + 1e-6) wh = Math.Max(TbSit.Ladder[0], wh - 0.25);
            while (words.Length > 4 && m(words, wh) * wf > room) words = words.Substring(0, words.Length - 2).TrimEnd() + "…";
            double x = just == 1 ? (col[0] + col[1]) / 2 : col[0] + 1;
            w.Lines.Add(new TbWriteLine { Text = words, X = x, Y = y, Height = wh,
                Width = wf, Just = just, Style = s.Style ?? "", Room = room });
        }

        // The table's own lines and words, taken inside its box, as draft-frame rectangles:
        // the rows lie between the lines that cross the box, the columns between the lines
        // that cross a whole row, and the REV / DATE / DESCRIPTION headings name their cells.
        // Without headings the widest column is the description.
        public static TbRevGrid ReadRevGrid(TbTaught box, IList<TbSeg> lines, IList<TbText> words)
        {
            if (box == null || lines == null) return null;
            double l = box.X, r = box.X + box.W, b = box.Y, t = box.Y + box.H;
            var ys = new List<double> { b, t };
            foreach (var s in lines)
                if (Math.Abs(s.Y1 - s.Y2) <= 0.05 && s.Y1 >= b + 0.3 && s.Y1 <= t - 0.3
                    && Math.Min(r, Math.Max(s.X1, s.X2)) - Math.Max(l, Math.Min(s.X1, s.X2)) >= box.W * 0.6)
                    ys.Add(s.Y1);
            ys = Merge(ys);
            // Both box edges are always present, so fewer than three positions means no inner line
            // was found.
            if (ys.Count < 3) return null;
            var g = new TbRevGrid();
            // Gaps of 1.5 mm or less are not counted as rows. At least two rows are needed, a
            // header and one entry.
            for (int i = 0; i + 1 < ys.Count; i++) if (ys[i + 1] - ys[i] > 1.5) g.Rows.Add(new[] { ys[i], ys[i + 1] });
            if (g.Rows.Count < 2) return null;
            var xs = new List<double> { l, r };
            double tall = g.Rows.Min(rr => rr[1] - rr[0]);
            foreach (var s in lines)
                if (Math.Abs(s.X1 - s.X2) <= 0.05 && s.X1 >= l + 0.3 && s.X1 <= r - 0.3
                    && Math.Min(t, Math.Max(s.Y1, s.Y2)) - Math.Max(b, Math.Min(s.Y1, s.Y2)) >= tall * 0.8)
                    xs.Add(s.X1);
            xs = Merge(xs);
            var cols = new List<double[]>(); // every column, the outer ones too
            for (int i = 0; i + 1 < xs.Count; i++) if (xs[i + 1] - xs[i] > 1.5) cols.Add(new[] { xs[i], xs[i + 1] });
            // REV / DATE / DESCRIPTION name their own columns and the header row.
            if (words != null) foreach (var tx in words)
            {
                if (tx == null || tx.X < l - 0.3 || tx.X > r + 0.3 || tx.Y < b - 0.3 || tx.Y > t + 0.3) continue;
                string wd = TbLoose.Norm(tx.Text ?? "").Trim().TrimEnd('.', ':');
                string role = wd == "REV" || wd == "REVISION" || wd == "NO" || wd == "REV NO" ? "rev"
                    : wd.StartsWith("DATE", StringComparison.Ordinal) ? "date"
                    : (wd.StartsWith("DESC", StringComparison.Ordinal) || wd.Contains("DESCRIPTION") || wd.StartsWith("AMENDMENT", StringComparison.Ordinal)) ? "desc" : null;
                if (role == null) continue;
                // Each heading word sets the header again, so the last heading found decides it.
                // IndexOf on the array finds the same array instance.
                foreach (var rr in g.Rows) if (tx.Y >= rr[0] - 0.3 && tx.Y <= rr[1] + 0.3) { g.Header = Array.IndexOf(g.Rows.ToArray(), rr); break; }
                var hit = cols.FirstOrDefault(cc => tx.X >= cc[0] - 0.3 && tx.X <= cc[1] + 0.3);
                if (hit == null) continue;
                // The first heading found for a role keeps its column.
                if (role == "rev" && g.Rev == null) g.Rev = hit;
                else if (role == "date" && g.Date == null) g.Date = hit;
                else if (role == "desc" && g.Desc == null) g.Desc = hit;
            }
            // With no description heading, the columns are ranked by width: the widest is the
            // description, the narrowest the revision, and the second narrowest the date. Each is
            // filled only if still unset.
            if (g.Desc == null && cols.Count >= 1)
            {   // no heading in reach: the widest column describes, the narrowest holds the revision
                var byW = cols.OrderBy(cc => cc[1] - cc[0]).ToList();
                g.Desc = byW[byW.Count - 1];
                if (g.Rev == null && byW.Count >= 2) g.Rev = byW[0];
                if (g.Date == null && byW.Count >= 3) g.Date = byW[1];
            }
            return g;
        }

        // Everything in the box's own frame, read as it lies in the drawing there is, carried into the strip the host reads.
        public static void ToStrip(IList<TbSeg> lines, IList<TbText> words, double sx0, double sTop,
            List<TbSeg> outLines, List<TbText> outWords)
        {
            if (lines != null) foreach (var s in lines)
                    outLines.Add(new TbSeg(s.X1 - sx0, sTop - s.Y1, s.X2 - sx0, sTop - s.Y2));
            if (words != null) foreach (var t in words)
                    if (t != null) outWords.Add(new TbText { X = t.X - sx0, Y = sTop - t.Y, H = t.H, Text = t.Text, Tag = t.Tag });
        }

        // Positions three tenths of a millimetre apart are one line.
        static List<double> Merge(List<double> v)
        {
            var u = new List<double>();
            // Each value is compared with the last value kept, not the previous input. Example:
            // 10.0, 10.2 and 10.4 become 10.0 and 10.4.
            foreach (double y in v.OrderBy(q => q)) if (u.Count == 0 || y - u[u.Count - 1] > 0.3) u.Add(y);
            return u;
        }

        public static string NoFitText(TbWritePlan plan)
        {
            var sb = new StringBuilder();
            foreach (var b in plan.NotFit)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(b.Box.Name ?? "Box").Append('\t').Append(b.Why ?? "");
            }
            return sb.ToString();
        }

        public static List<string[]> NoFitRead(string raw)
        {
            var r = new List<string[]>();
            foreach (string line in (raw ?? "").Replace("\r", "").Split('\n'))
            {
                if (line.Trim().Length == 0) continue;
                string[] f = line.Split('\t');
                // Only the first two tab fields are read: a name and a reason. A line with no tab
                // gets an empty reason.
                r.Add(new[] { f[0], f.Length > 1 ? f[1] : "" });
            }
            return r;
        }

        // "sign|scale".
        public static void SigRead(string raw, out string sig, out string scale)
        {
            sig = ""; scale = "";
            if (string.IsNullOrEmpty(raw)) return;
            // Splits at the first '|' only, so the scale keeps any further bars. With no bar, the
            // whole text is the sign.
            int i = raw.IndexOf('|');
            if (i < 0) { sig = raw; return; }
            sig = raw.Substring(0, i);
            scale = raw.Substring(i + 1);
        }
    }
}
