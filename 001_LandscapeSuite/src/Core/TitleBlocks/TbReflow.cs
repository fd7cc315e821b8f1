using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>
    /// Where every brick goes on a paper size. One template serves every paper. Nobody
    /// draws a block for a smaller sheet: the rows and columns are fitted to the frame,
    /// the strip wraps into columns when it is taller than the paper, and what cannot
    /// fit says so in the notes.
    /// </summary>
    public static class TbReflow
    {
        public const double PictureMin = 20;

        /// <summary>Lay a template out on a paper size, in paper order: x from the left,
        /// y up from the bottom, in mm.</summary>
        public static TbLaid Lay(TbTemplate t, string paper)
        {
            double pw, ph;
            // A paper name that TbTemplate.PaperSize does not know falls back to the template's
            // own paper. The fallback's result is not checked, so pw and ph are whatever PaperSize
            // leaves when neither name is known.
            if (!TbTemplate.PaperSize(paper, out pw, out ph)) TbTemplate.PaperSize(t.Paper, out pw, out ph);
            return Lay(t, pw, ph);
        }

        public static TbLaid Lay(TbTemplate t, double pw, double ph)
        {
            // Paper is named back from the size, so a size given in mm still finds the
            // hand-touched layout stored under that paper's name.
            var L = new TbLaid { PaperW = pw, PaperH = ph, Paper = TbTemplate.PaperOf(pw, ph) };
            // With no template the result holds only the paper size. It has no frame, no bricks
            // and no drawing area.
            if (t == null) return L;

            double x0 = t.MarginL, y0 = t.MarginB;
            // The frame is the paper less its four margins. For example, 420 x 297 with
            // 20/10/10/10 margins gives a frame 390 wide and 277 high.
            double w = pw - t.MarginL - t.MarginR, h = ph - t.MarginT - t.MarginB;
            L.Frame = new[] { x0, y0, w, h };

            TbTouch hand;
            // Hand touches are kept per paper name. A null paper looks up "", so only a touch
            // stored under "" would apply.
            t.Touched.TryGetValue(L.Paper ?? "", out hand);

            double stripW = t.HasStrip ? t.Strip.Width : 0;
            double sRight = x0 + w, sTop = y0 + h;
            double bandH = 0;

            if (t.HasStrip)
            {
                var rows = new List<double>(t.Strip.Rows);
                // Hand-set row lengths are used only while the template still has the same number
                // of rows. After a row is added or removed they are ignored and the rows are
                // fitted again.
                if (hand != null && hand.StripRows != null && hand.StripRows.Count == rows.Count)
                { rows = new List<double>(hand.StripRows); L.ByHand = true; }
                else
                    rows = Fit(t, "strip", rows, h, L);

                double sum = 0; foreach (var r in rows) sum += r;
                // The 0.01 mm tolerance absorbs rounding from Fit. Only a strip that is really
                // taller than the frame gets wrapped into columns.
                if (sum <= h + 0.01) PlaceGrid(t, "strip", t.Strip.Cols, rows, sRight - stripW, sTop, L);
                else { L.Compact = true; stripW = Compact(t, rows, sRight, y0, h, stripW, L); }
            }

            if (t.HasBand)
            {
                // The band stops where the strip begins, so after Compact it is shortened by every
                // strip column, not just one.
                double bandRight = sRight - stripW;
                var cols = new List<double>(t.Band.Cols);
                if (hand != null && hand.BandCols != null && hand.BandCols.Count == cols.Count)
                { cols = new List<double>(hand.BandCols); L.ByHand = true; }
                else cols = Fit(t, "band", cols, bandRight - x0, L);

                double bsum = 0;
                foreach (var c in cols) bsum += c;
                // Fit may leave the band longer than the room when nothing can give way. The band
                // is still placed, running past the frame, and a note says so.
                if (bsum > bandRight - x0 + 0.01)
                    L.Notes.Add("the band is " + Math.Round(bsum) + " mm long for " + Math.Round(bandRight - x0) +
                        " mm of paper — it runs past the frame; touch it by hand on this paper.");

                // The band's top is y0 + Height. Its rows are placed downward from there to the
                // bottom margin.
                PlaceGrid(t, "band", cols, t.Band.Rows, x0, y0 + t.Band.Height, L);
                bandH = t.Band.Height;
            }

            // The drawing area is what the frame leaves above the band and left of the strip. It
            // is clamped at zero so a strip or band larger than the frame never yields a negative
            // size.
            L.DrawingArea = new[] { x0, y0 + bandH, Math.Max(0, sRight - stripW - x0), Math.Max(0, h - bandH) };
            return L;
        }

        /// <summary>Return the lengths of each row or column fitted to the room: padded to fill
        /// what is left over, or, when the room is shorter than the block asked, taken back from
        /// the spacer rows down to half a millimetre. A brick allowed to stretch None is never
        /// touched.</summary>
        internal static List<double> Fit(TbTemplate t, string area, List<double> sizes, double room, TbLaid L)
        {
            // Work on a copy so the template's own lengths stay untouched for the next paper.
            var lens = new List<double>(sizes);
            double sum = 0; foreach (var l in lens) sum += l;
            double left = room - sum;                               // the space the block was not near reaching

            // Within 0.01 mm the block already fits and is returned unchanged.
            if (Math.Abs(left) < 0.01) return lens;
            bool rowsWay = area == "strip";
            var how = new int[lens.Count];
            // Stretch levels: 3 marks a spacer (or a row with no brick), 2 pictures and notes, 1
            // the revision table, and 0 a brick that never changes.
            for (int i = 0; i < lens.Count; i++) how[i] = StretchOf(t, area, rowsWay, i);

            if (left > 0)                                           // the room is longer: pad
            {
                // Extra length goes only to the highest level that has any length. It is shared in
                // proportion to length: 10 mm over rows of 5 and 15 at level 3 gives them 2.5 and
                // 7.5.
                foreach (int lim in new[] { 3, 2, 1 })              // the explicit stretchers first: a strip's spacer row, then pictures and notes
                {
                    double got = 0;
                    for (int i = 0; i < lens.Count; i++)
                        if (how[i] >= lim) got += lens[i];
                    // A level whose rows all have zero length cannot take a share in proportion,
                    // so the next level down is tried.
                    if (got <= 0) continue;
                    for (int i = 0; i < lens.Count; i++)
                        if (how[i] >= lim) lens[i] += left * lens[i] / got;
                    if (lim < 3)
                        L.Notes.Add("no spacer to grow: the " + (lim == 2 ? "pictures and notes" : "revision table") +
                            " took the extra " + Math.Round(left) + " mm.");
                    // Only one level is ever padded. Lower levels keep their lengths even when a
                    // higher level took everything.
                    return lens;
                }
                // When no row can stretch, the whole surplus goes to index 0, even if a brick
                // there is marked None.
                lens[0] += left;                                    // nothing chosen to stretch: the first row has to take it
                L.Notes.Add("nothing to grow: the " + (rowsWay ? "top row" : "first column") +
                    " took the extra " + Math.Round(left) + " mm.");
                return lens;
            }

            double need = -left;                                    // the paper is shorter: take it back
            // Shortening touches spacer rows only, and each keeps at least 0.5 mm. With 4 mm
            // needed and spacers holding 2 and 6 mm of spare, 1 and 3 mm are taken.
            foreach (int lim in new[] { 3 })                        // the spacer rows only, never a word
            {
                if (need <= 0.01) break;
                double free = 0;
                var spare = new double[lens.Count];
                for (int i = 0; i < lens.Count; i++)
                {
                    if (how[i] != lim) continue;
                    // Only the lim == 3 branch of this expression is reached, because the loop
                    // runs just that level.
                    double keep = lim == 3 ? 0.5 : Math.Max(lim == 2 ? PictureMin : 0, NeedOf(t, area, rowsWay, i));
                    spare[i] = Math.Max(0, lens[i] - keep);
                    free += spare[i];
                }
                if (free <= 0) continue;
                // No more is taken than the spacers can spare. Any shortfall stays in need and the
                // block comes out longer than the room.
                double give = Math.Min(free, need);
                for (int i = 0; i < lens.Count; i++)
                    if (spare[i] > 0) lens[i] -= give * spare[i] / free;
                need -= give;
            }
            return lens;                                            // anything left over stays: a row may run past
        }

        /// <summary>How far a brick may stretch: the least generous brick in the cell (None for none).</summary>
        private static int StretchOf(TbTemplate t, string area, bool rowsWay, int i)
        {
            // The least stretch of every brick covering the row or column wins. One None brick in
            // a span pins the whole row.
            int best = 3; bool any = false;
            foreach (var br in t.Bricks)
            {
                if (br == null || br.Area != area) continue;
                bool covers = rowsWay ? (i >= br.Row && i < br.Row + br.RowSpan) : (i >= br.Col && i < br.Col + br.ColSpan);
                if (!covers) continue;
                any = true;
                // A brick kind TbBricks does not know counts as 0, so it is never stretched or
                // shrunk.
                var k = TbBricks.Of(br.Kind);
                best = Math.Min(best, k == null ? 0 : k.Stretch);
            }
            // A row or column no brick covers counts as a spacer and stretches first.
            return any ? best : 3;
        }

        /// <summary>The least length of this row / column that any brick on it needs.</summary>
        private static double NeedOf(TbTemplate t, string area, bool rowsWay, int i)
        {
            double need = 0;
            foreach (var br in t.Bricks)
            {
                if (br == null || br.Area != area) continue;
                bool covers = rowsWay ? (i >= br.Row && i < br.Row + br.RowSpan) : (i >= br.Col && i < br.Col + br.ColSpan);
                if (!covers) continue;
                // Rows take the brick's least height. Columns use a flat 10 mm.
                double lo = rowsWay ? TbBricks.MinHeight(br) : 10;
                // A spanning brick's need is split evenly across its rows. A 12 mm brick over 2
                // rows asks 6 mm of each.
                need = Math.Max(need, lo / (rowsWay ? br.RowSpan : br.ColSpan));
            }
            return need;
        }

        /// <summary>
        /// Bricks are placed from the top down. top is the upper edge and Y is stored as the bottom
        /// edge, because paper y runs up.
        /// </summary>
        private static void PlaceGrid(TbTemplate t, string area, List<double> cols, List<double> rows, double x0, double top, TbLaid L)
        {
            foreach (var b in t.Bricks)
            {
                if (b == null || b.Area != area) continue;
                double x = x0, yTop = top, bw = 0, bh = 0;
                for (int i = 0; i < cols.Count; i++)
                {
                    // Columns before the brick move it right; columns inside its span add to its
                    // width. Columns past the span are ignored.
                    if (i < b.Col) x += cols[i];
                    else if (i < b.Col + b.ColSpan) bw += cols[i];
                }
                for (int i = 0; i < rows.Count; i++)
                {
                    if (i < b.Row) yTop -= rows[i];
                    else if (i < b.Row + b.RowSpan) bh += rows[i];
                }
                L.Bricks.Add(new TbPlaced { Brick = b, X = x, Y = yTop - bh, W = bw, H = bh });
            }
        }

        /// <summary>Wrap the strip into columns of its own width, a band never split from its
        /// own bricks; the strip's right edge stays where it was.</summary>
        private static double Compact(TbTemplate t, List<double> rows, double right, double bottom, double room, double stripW, TbLaid L)
        {
            // A band break falls between rows that no strip brick straddles, so a spanning brick
            // is never split across two strip columns.
            var bands = new List<int>(); bands.Add(0);              // row indices where a band starts
            int R = rows.Count;
            for (int i = 1; i < R; i++)
            {
                bool cut = false;
                foreach (var br in t.Bricks)
                    if (br != null && br.Area == "strip" && br.Row < i && br.Row + br.RowSpan > i) { cut = true; break; }
                if (!cut) bands.Add(i);
            }
            bands.Add(R);
            var groups = new List<int[]>();                         // [from, to) row ranges, in band order
            for (int k = 0; k + 1 < bands.Count; k++) groups.Add(new[] { bands[k], bands[k + 1] });
            // Bands are stacked from the bottom of the frame upward. The last band in row order
            // goes first, at the bottom of the rightmost column.
            groups.Reverse();                                       // the bottom band is the first column

            int col = 0; double y = bottom;
            // Rows are copied, because a band taller than the frame is shortened here only for
            // this paper.
            rows = new List<double>(rows);
            foreach (var g in groups)
            {
                double gh = 0;
                for (int i = g[0]; i < g[1]; i++) gh += rows[i];
                // A single band taller than the frame cannot be helped by more columns. Only its
                // pictures and notes shrink, down to PictureMin or their bricks' need.
                if (gh > room + 0.01)
                {
                    // the pictures and notes give way first — they are what shortens
                    double spare = 0;
                    var give = new double[R];
                    for (int i = g[0]; i < g[1]; i++)
                        if (StretchOf(t, "strip", true, i) >= 2)
                        { give[i] = Math.Max(0, rows[i] - Math.Max(PictureMin, NeedOf(t, "strip", true, i))); spare += give[i]; }
                    // No more is taken than the overflow. Any rest stays, and the first note below
                    // reports it.
                    double take = Math.Min(spare, gh - room);
                    if (take > 0) for (int i = g[0]; i < g[1]; i++) if (give[i] > 0) rows[i] -= take * give[i] / spare;
                    gh = 0;
                    for (int i = g[0]; i < g[1]; i++) gh += rows[i];
                    if (gh > room + 0.01)
                        L.Notes.Add("a band of the strip is taller than this paper's frame — touch it by hand on this paper.");
                    else
                        L.Notes.Add("on this paper the pictures and notes were made shorter to fit a column.");
                }
                bool words = true;
                foreach (var br in t.Bricks)
                    if (br != null && br.Area == "strip" && br.Row >= g[0] && br.Row < g[1] && br.Kind != "spacer") { words = false; break; }
                // Such a band is skipped and keeps no place in any column.
                if (words) continue;                                  // a band of spacing only takes no place
                // When the next band would pass the frame top, a new column starts at the bottom.
                // A column still empty keeps the band even if it overflows, so the loop never
                // spins on a band too tall for any column.
                if (y + gh > bottom + room + 0.01 && y > bottom + 0.01) { col++; y = bottom; }

                // Each new column sits one strip width further left of the strip's right edge.
                double left = right - (col + 1) * stripW, yg = y + gh;
                foreach (var br in t.Bricks)                        // each word kept its own proportion
                {
                    if (br == null || br.Area != "strip" || br.Row < g[0] || br.Row >= g[1]) continue;
                    double x = left, top = yg, bw = 0, bh = 0;
                    for (int i = 0; i < t.Strip.Cols.Count; i++)
                    {
                        if (i < br.Col) x += t.Strip.Cols[i];
                        else if (i < br.Col + br.ColSpan) bw += t.Strip.Cols[i];
                    }
                    // Starting at the band's first row makes top fall only by the rows of this
                    // band above the brick.
                    for (int i = g[0]; i < rows.Count; i++)
                    {
                        if (i < br.Row) top -= rows[i];
                        else if (i < br.Row + br.RowSpan) bh += rows[i];
                    }
                    L.Bricks.Add(new TbPlaced { Brick = br, X = x, Y = top - bh, W = bw, H = bh });
                }
                y += gh;
            }
            L.Columns = col + 1;
            L.Notes.Add("compact: the strip in " + L.Columns + " columns of " + Math.Round(stripW, 1) + " mm (touch it by hand on this paper if you want it otherwise).");
            // The strip now covers this many widths. Lay uses it to shorten the band and the
            // drawing area.
            return L.Columns * stripW;
        }
    }

    /// <summary>Where a brick's words may come from. Every place is spelled as one word
    /// ("group ▸ place"); "Your Words" takes what is written in the brick, "Empty Space"
    /// leaves it blank. A brick picks where its words come from from this table.</summary>
    public static class TbSources
    {
        public const string ProjectName     = "The Project ▸ Its Name";
        public const string ProjectAddress  = "The Project ▸ Its Address";
        public const string Notes           = "The Project ▸ General Notes";
        public const string ProjectPicture  = "The Project ▸ Its Picture";
        public const string SheetTitle      = "The Sheet ▸ Its Title";
        public const string SheetNumber     = "The Sheet ▸ Its Number";
        public const string SheetScale      = "The Sheet ▸ Its Scale";
        public const string SheetDiscipline = "The Sheet ▸ Its Discipline";
        public const string IssueDate       = "The Issue ▸ Its Date";
        public const string IssueStage      = "The Issue ▸ Its Stage";
        public const string IssueRevision   = "The Issue ▸ Its Revision";
        public const string IssueStatus     = "The Issue ▸ Its Status";
        public const string Owner           = "Parties ▸ The Owner";
        public const string Stamp           = "The Office ▸ A Stamp";
        public const string KeyPlan         = "The Sheet ▸ Its Cut";
        public const string North           = "The Project ▸ North on the Sheets";
        public const string Revisions       = "The Issue ▸ This Sheet's Revisions";
        public const string OfficeLogo      = "The Office ▸ Its Logo";
        public const string YourWords       = "Your Words";
        public const string EmptySpace      = "Empty Space";

        /// <summary>One entry of the table: the place, its friendly name, its group, the brick
        /// kind that shows it, where it is typed in, and the brick options it sets.</summary>
        private static Src S(string from, string name, string group, string brick, string typed, params string[] opt)
        {
            return new Src { From = from, Name = name, Group = group, Brick = brick, TypedIn = typed, Opt = opt ?? new string[0] };
        }
        /// <summary>
        /// A prefix entry answers every place that begins with its spelling, so longer spellings
        /// under IssueDate all resolve to it.
        /// </summary>
        private static Src P(Src s) { s.Prefix = true; return s; }     // answers every place that starts with it
        /// <summary>
        /// A hidden entry is still found by ByFrom and ByBrick but is left out of Choices.
        /// </summary>
        private static Src H(Src s) { s.Choice = false; return s; }    // kept for reading; the brick does not offer it

        /// <summary>
        /// Options come in key, value pairs. The first freeText entry with a matching source option
        /// is the one ByBrick returns, so each source value should appear once.
        /// </summary>
        public static readonly Src[] All = {
            S(ProjectName,    "Project Name",          "project", "projectName", "Project Info"),
            S(ProjectAddress, "Project Address",       "project", "freeText", "Project Info", "source", "project.location"),
            S(Notes,          "Notes",                 "project", "notes", "Project Info ▸ Notes"),
            S(SheetTitle,     "Drawing Title",         "sheet",   "title", "Sheets"),
            S(SheetNumber,    "Drawing Number",        "sheet",   "number", "Sheets ▸ The Sheet Number"),
            S(SheetScale,     "Scale",                 "sheet",   "scale", "Drawings ▸ Scale"),
            S(SheetDiscipline,"Discipline",            "sheet",   "freeText", "Sheets ▸ The Sheet Number", "source", "info.discipline"),
            P(S(IssueDate, "Date", "issue", "date", "Issue")),
            S(IssueStage,     "Stage",                 "issue",   "stage", "Issue"),
            S(IssueRevision,  "Revision",              "issue",   "revLetter", "Issue"),
            S(IssueStatus,    "Status",                "issue",   "stage", "Issue", "from", "purpose"),
            S(Owner,          "Project Owner",         "parties", "client", "Project Info ▸ Team", "role", "Client", "lines", "0", "logo", "none"),
            H(S(ProjectPicture, "Project Image",        "project", "projectImage", "Project Info")),
            H(S(Stamp,        "Stamp",                  "office",  "stamp", "this window")),
        };

        public sealed class Src { public string From, Name, Group, Brick, TypedIn; public bool Prefix;
            public string[] Opt = new string[0]; public bool Choice = true; }
        public static Src ByFrom(string from)
        {
            if (string.IsNullOrEmpty(from)) return null;
            // Exact spellings are tried before prefixes, and prefixes before the old brick names.
            // An exact entry is never taken for a prefix one.
            foreach (var s in All) if (s.From == from) return s;                // a word already canonical
            foreach (var s in All) if (s.Prefix && from.StartsWith(s.From, StringComparison.Ordinal)) return s;
            // freeText entries are skipped here, since many places share that kind and an old name
            // cannot tell them apart.
            foreach (var s in All) if (s.Brick != "freeText" && Legacy(s.Brick) == from) return s; // an old template, by its brick's name
            return null;
        }

        public static Src ByBrick(TbBrick br)
        {
            if (br == null) return null;
            if (br.Kind == "freeText")
            {
                string src = br.Option("source", "");
                // A freeText brick with no source is the user's own words and has no entry.
                if (src.Length > 0) return All.FirstOrDefault(s => s.Brick == "freeText" && Opt(s, "source") == src);
                return null;                                            // Your Words
            }
            // A client brick always maps to Owner, whatever its options say.
            if (br.Kind == "client") return All.First(s => s.From == Owner);
            // A stage brick reading from purpose is the Status entry. Every other stage brick
            // falls through to the Stage entry, which is listed first.
            if (br.Kind == "stage" && br.Option("from", "stage") == "purpose") return All.First(s => s.From == IssueStatus);
            return All.FirstOrDefault(s => s.Brick == br.Kind);
        }

        private static string Opt(Src s, string key)
        {
            // A trailing key with no value is ignored.
            for (int i = 0; i + 1 < s.Opt.Length; i += 2) if (s.Opt[i] == key) return s.Opt[i + 1];
            return "";
        }

        /// <summary>What a brick may be, by where to look: every offered place of the table,
        /// the landscape consultant's role row, Your Words and Empty Space.</summary>
        public static IEnumerable<string> Choices()
        {
            foreach (var s in All) if (s.Choice) yield return s.From;
            // The consultant's role has no entry in the table, so it is offered by name and read
            // back through the "Parties ▸ " branch of Dress.
            yield return "Parties ▸ Landscape Consultant";
            yield return YourWords;
            yield return EmptySpace;
        }

        /// <summary>Turn an imported cell into a brick, by what the box is and where its words
        /// come from.</summary>
        public static void Dress(TbBrick br, TbBox b)
        {
            string from = b.ComesFrom ?? "";
            switch (b.Kind)
            {
                case "number":                            // one part of the sheet number
                    // The part of the sheet number is taken from the box and stored as a "number."
                    // source. Name strips that prefix off again.
                    br.Kind = "freeText"; br.Opt["source"] = "number." + TbFace.PartOfCell(b); br.Opt["per"] = "sheet";
                    return;
                case "picture":                           // one party's logo, or the office one
                    br.Kind = "logo"; br.Opt["party"] = from;
                    return;
                case "north":    br.Kind = "northArrow"; return;
                case "keyplan":  br.Kind = "keyMap";     return;
                case "revisions":br.Kind = "revTable";   return;
                case "bar":      br.Kind = "spacer"; br.Opt["draws"] = "scalebar"; return; // the scale bar draws where the words were
                // Any other kind is decided by where its words come from. An Empty Space box
                // becomes a spacer with no options.
                default: if (from == EmptySpace) { br.Kind = "spacer"; return; } break;
            }
            // Every spelling that starts with Your Words keeps the box's typed value as job-wide
            // text.
            if (from.StartsWith(YourWords, StringComparison.Ordinal)) { br.Kind = "freeText"; br.Opt["text"] = b.Value ?? ""; br.Opt["per"] = "job"; return; }

            var src = ByFrom(from);
            if (src != null)
            {
                br.Kind = src.Brick;
                // The entry's options are copied onto the brick, overwriting options of the same
                // name.
                for (int i = 0; i + 1 < src.Opt.Length; i += 2) br.Opt[src.Opt[i]] = src.Opt[i + 1];
                if (src.Brick == "notes") br.Opt["text"] = b.Value ?? "";
                return;
            }
            // 9 is the length of "People ▸ ". Whatever follows is the role list, which Name splits
            // on ';'.
            if (from.StartsWith("People ▸ ", StringComparison.Ordinal)) { br.Kind = "people"; br.Opt["roles"] = from.Substring(9).Trim(); br.ShowLabel = false; return; }

            if (from.StartsWith("Parties ▸ ", StringComparison.Ordinal))                  // a role on this project's team
            { br.Kind = "party"; br.Opt["role"] = from.Substring(10).Trim(); br.Opt["lines"] = "0"; br.Opt["logo"] = "none"; return; }

            // A place nothing here knows keeps its typed value as plain words for the job.
            br.Kind = "freeText"; br.Opt["text"] = b.Value ?? "";                // a sheet of somebody else's wording
            br.Opt["per"] = "job";
        }

        /// <summary>Tell a box what a brick is, and where its words come from.</summary>
        public static void Name(TbBox b, TbBrick br)
        {
            string kind = br.Kind ?? "";
            string label = TbImport.TitleCase((br.Label ?? "").Trim().TrimEnd(':'));
            switch (kind)
            {
                case "keyMap":     Set(b, "keyplan", "Key Plan", "sheet", KeyPlan, "Sheets ▸ How the Site Is Cut"); return;
                case "northArrow": Set(b, "north", "North Arrow", "sheet", North, "Project Info ▸ How It Is Drawn"); return;
                case "revTable":   Set(b, "revisions", "Revision Table", "issue", Revisions, "Issue"); return;
                case "logo":
                    string party = br.Option("party", "");
                    // A logo with no party, or with the office logo, is filed under the office
                    // group. Any other party's logo is filed under parties.
                    Set(b, "picture", "Logo", party.Length > 0 && party != OfficeLogo ? "parties" : "office", party.Length > 0 ? party : OfficeLogo, "Project Info ▸ Team");
                    return;
                case "spacer":     if (br.Option("draws", "") == "scalebar") { Set(b, "bar", "Scale Bar", "sheet", SheetScale, "Drawings ▸ Scale"); return; }
                                   // An empty space is never required, so a blank one is not
                                   // reported.
                                   Set(b, "words", EmptySpace, "office", EmptySpace, "this window"); b.Must = false; return;
                case "people":     { var r0 = br.Option("roles", "");
                                     // The box is named after the first role in the list, or
                                     // "People" when the list is empty.
                                     Set(b, "words", r0.Length > 0 ? r0.Split(';')[0].Trim() : "People", "people", "People ▸ " + r0, "Project Info ▸ Team"); return; }
                case "party":      { var role = br.Option("role", "Consultant"); Set(b, "words", role, "parties", "Parties ▸ " + role, "Project Info ▸ Team"); return; }
            }
            // A part of the sheet number is a freeText brick whose source starts with "number.".
            if (kind == "freeText" && br.Option("source", "").StartsWith("number.", StringComparison.Ordinal))
            {
                // 7 is the length of "number.". An empty part shows as having no part.
                string part = br.Option("source", "").Substring(7);
                Set(b, "number", "Drawing Number", "sheet", part.Length > 0 ? "The Sheet ▸ Its Number ▸ " + part : "no part · prints —", "Sheets ▸ The Sheet Number");
                return;
            }
            var my = ByBrick(br);                                       // the brick's recorded words, or a sheet of your own
            if (my != null) { Set(b, "words", my.Name, my.Group, my.From, my.TypedIn);
                               // For notes the brick's text is the content itself, so it is shown
                               // in the box.
                               if (my.Brick == "notes") b.Value = br.Option("text", ""); return; }          // the box typed is the note's words
            Set(b, "words", label.Length > 0 ? label : YourWords, "project", YourWords, "this window");
            b.Value = br.Option("text", "");
        }

        private static void Set(TbBox b, string kind, string name, string group, string from, string typed)
        { b.Kind = kind; b.Name = name; b.Group = group; b.ComesFrom = from; b.TypedIn = typed; }

        /// <summary>The place an old template named a brick kind by, as "Group ▸ Friendly place".</summary>
        private static string Legacy(string kind)
        {
            string k = (kind ?? "");
            return TbLoose.GroupName(LegacyGroup(k)) + " ▸ " + TbImport.TitleCase(k.Replace('_', ' ').Replace('-', ' '));
        }

        /// <summary>The group an old template's word would have looked in.</summary>
        private static string LegacyGroup(string k)
        {
            k = (k ?? "").ToLowerInvariant();
            // The first group whose keyword appears wins, so this order settles overlaps.
            // "revision_date" is read as issue before "date" is ever tested.
            if (k.Contains("rev") || k.Contains("issue") || k.Contains("date") || k.Contains("status")) return "issue";
            if (k.Contains("by") || k.Contains("people") || k.Contains("drawn") || k.Contains("checked")) return "people";
            if (k.Contains("client") || k.Contains("consult") || k.Contains("owner") || k.Contains("party") || k.Contains("logo")) return "parties";
            if (k.Contains("office") || k.Contains("copyright") || k.Contains("stamp")) return "office";
            if (k.Contains("number") || k.Contains("title") || k.Contains("scale") || k.Contains("key") || k.Contains("north") || k.Contains("sheet") || k.Contains("disc")) return "sheet";
            return "project";
        }

        /// <summary>The one spelling of a place: a canonical word stays as it is, an old
        /// brick name is translated through the table; anything else is returned unchanged.</summary>
        public static string Canon(string from)
        {
            if (string.IsNullOrEmpty(from)) return from;
            foreach (var s in All)
                if (s.From == from || (s.Prefix && from.StartsWith(s.From, StringComparison.Ordinal))) return from;   // already canonical
            // Only an old brick name is translated. A spelling nothing recognises is returned as
            // given.
            var x = ByFrom(from);                                       // an old brick name
            return x != null ? x.From : from;
        }

    }

    /// <summary>The library on disk: the project's own copies of title blocks and the
    /// office shelf. A copy remembers which shelf entry it was taken from, and what that
    /// entry looked like then, so a change on the shelf can be told.</summary>
    public static class TbStore
    {
        /// <summary>The project's own copy of what is in use today, read from this project's
        /// title-block library; null when the project keeps none.</summary>
        public static TbTemplate Current()
        {
            try
            {
                var row = Data.Db.TbJobCurrent();
                return row == null ? null : Parse(row);
            }
            catch (Exception ex) { Fault.Note("TbStore.Current", ex); return null; }
        }

        /// <summary>The project's current copy as it is on disk, so a place to write it is to hand.</summary>
        public static Data.TbJobRow CurrentRow()
        {
            try { return Data.Db.TbJobCurrent(); }
            catch (Exception ex) { Fault.Note("TbStore.CurrentRow", ex); return null; }
        }

        public static TbTemplate Parse(Data.TbJobRow r)
        {
            if (r == null) return null;
            var t = TbTemplate.FromJson(r.Body);
            // The row's Id always replaces the Id inside the body, and the row's name is used when
            // the body has none.
            t.Id = r.Id;
            if (string.IsNullOrEmpty(t.Name)) t.Name = r.Name ?? "";
            return t;
        }

        /// <summary>Put t away as the project's copy; makeCurrent also makes it what new sheets get.</summary>
        public static string Save(TbTemplate t, bool makeCurrent)
        {
            if (t == null) return "nothing to save.";
            if (Data.Db.GetCurrentProject() == null) return "no project is open — a title block lives in a project.";
            // A template that fails TbGrid.Check is never written, and the check's message is
            // returned instead.
            string msg = TbGrid.Check(t);
            if (msg != null) return msg;
            // A new template gets its Id here, so the lookup below either finds its row or makes a
            // new one.
            if (string.IsNullOrEmpty(t.Id)) t.Id = Guid.NewGuid().ToString();
            var all = Data.Db.TbJob();
            Data.TbJobRow row = null;
            foreach (var r in all) if (r.Id == t.Id) { row = r; break; }
            if (row == null) row = new Data.TbJobRow { Id = t.Id };
            row.Name = string.IsNullOrWhiteSpace(t.Name) ? "Title Block" : t.Name.Trim();
            row.Body = t.ToJson();
            // The first title block a project keeps always becomes current, even when makeCurrent
            // is false.
            if (!Data.Db.TbJobSave(row, makeCurrent || Data.Db.TbJob().Count == 0))
                return "the project file did not take it.";
            return null;
        }

        /// <summary>If this project keeps no title block of its own yet and the office has a standard,
        /// take a copy of the standard into this project; a project that already has its own is
        /// left as it is.</summary>
        public static bool TakeOfficeStandard()
        {
            if (Data.Db.GetCurrentProject() == null) return false;
            // A project with any title block of its own, current or not, is never given the
            // standard.
            if (Data.Db.TbJob().Count > 0) return false;          // the job has its own; touch nothing
            var office = Data.Db.TbShelfOffice();
            if (office == null) return false;
            bool _;
            // The standard counts as taken when UseFromLibrary returns no message. That includes
            // the case where a copy already exists, which the earlier count check rules out.
            return UseFromLibrary(office.Id, out _) == null;
        }

        /// <summary>Put a shelf template into use: if this project already keeps a copy of that
        /// shelf entry, update=true and nothing is written; otherwise a copy is made for this project.
        /// A copy taken from the shelf remembers the entry and what it looked like then.</summary>
        public static string UseFromLibrary(string shelfId, out bool update)
        {
            update = false;
            if (Data.Db.GetCurrentProject() == null) return "no project is open.";
            var shelf = Data.Db.TbShelfGet(shelfId);
            if (shelf == null) return "that template is not on the shelf any more.";
            foreach (var r in Data.Db.TbJob())
                if (r.ShelfId == shelf.Id) { update = true; return null; }     // already this project's: say so, write nothing
            var t = TbTemplate.FromJson(shelf.Body);
            var row = new Data.TbJobRow
            {
                Id = Guid.NewGuid().ToString(),
                Name = string.IsNullOrWhiteSpace(shelf.Name) ? "Title Block" : shelf.Name,
                ShelfId = shelf.Id, ShelfName = shelf.Name ?? "", ShelfBody = shelf.Body ?? "",
            };
            t.Id = row.Id; t.Name = row.Name;
            row.Body = t.ToJson();
            // The signature is computed from a fresh parse of the shelf body, not from t, because
            // t's Id and name were just changed. ShelfMoved computes its signature the same way.
            row.ShelfSig = TbTemplate.FromJson(shelf.Body).Signature();
            // A copy taken into a project with no title block becomes current. Any other copy is
            // added without changing what is current.
            bool makeCurrent = Data.Db.TbJob().Count == 0;
            if (!Data.Db.TbJobSave(row, makeCurrent))
                return "the project file did not take it.";
            return null;
        }

        /// <summary>The title block this project already keeps for a shelf entry, or null.</summary>
        public static Data.TbJobRow CopyOf(string shelfId)
        {
            foreach (var r in Data.Db.TbJob())
                if (r.ShelfId == shelfId) return r;
            return null;
        }

        /// <summary>The ways the project's copy would change if it took in what the shelf holds
        /// now.</summary>
        public static List<string> WhatUpdateChanges(Data.TbJobRow job)
        {
            if (job == null) return new List<string>();
            var shelf = Data.Db.TbShelfGet(job.ShelfId);
            if (shelf == null) return new List<string>();
            // This compares the copy as it stands, including local edits, against the shelf now.
            // Differs compares it against the shelf as it was when taken.
            return TbDiff.Of(Parse(job), TbTemplate.FromJson(shelf.Body));
        }

        /// <summary>Take in the shelf entry this project's copy came from: the copy's body is
        /// replaced by the shelf's, keeping its own Id and name, and it records what the shelf
        /// looks like now.</summary>
        public static string Update(Data.TbJobRow job)
        {
            if (job == null) return "no template.";
            var shelf = Data.Db.TbShelfGet(job.ShelfId);
            if (shelf == null) return "the shelf copy it came from is gone.";
            var t = TbTemplate.FromJson(shelf.Body);
            // Only the Id and name survive an update. Any local edits to the body are replaced by
            // the shelf's.
            t.Id = job.Id;                                      // keep the name the project gave it this time
            t.Name = job.Name;
            job.Body = t.ToJson();
            job.ShelfBody = shelf.Body ?? "";
            job.ShelfName = shelf.Name ?? "";
            // Recording the shelf's signature now clears ShelfMoved until the shelf changes again.
            job.ShelfSig = TbTemplate.FromJson(shelf.Body).Signature();
            if (!Data.Db.TbJobSave(job, false)) return "the project file did not take it.";
            return null;
        }

        /// <summary>Put a copy of t on the shelf under name (or t's own name), as a new entry or
        /// over the entry replaceShelfId; the project's copy that is t then remembers it.
        /// Returns the Id of the shelf entry written.</summary>
        public static string AddToLibrary(TbTemplate t, string name, bool office, string replaceShelfId)
        {
            if (t == null) return null;
            // Passing a shelf Id overwrites that entry in place. Without one, a fresh entry is
            // made.
            string id = string.IsNullOrEmpty(replaceShelfId) ? Guid.NewGuid().ToString() : replaceShelfId;
            var copy = t.Copy();
            copy.Id = id;
            copy.Name = !string.IsNullOrWhiteSpace(name) ? name.Trim() : (t.Name ?? "Title Block");
            var json = copy.ToJson();
            // The shelf is written first. A failure in updating the project copy below is only
            // noted, so the shelf entry stays even then.
            Data.Db.TbShelfPut(id, copy.Name, json, office);
            try                                                 // a project using that copy now knows it is on the shelf
            {
                foreach (var r in Data.Db.TbJob())
                {
                    // Only the project row whose Id matches t is marked as coming from the shelf.
                    // The body is stored as the snapshot that Differs later compares against.
                    if (r.Id == t.Id)
                    {
                        r.ShelfId = id; r.ShelfName = copy.Name; r.ShelfBody = json;
                        r.ShelfSig = copy.Signature();
                        Data.Db.TbJobSave(r, false);
                        break;
                    }
                }
            }
            catch (Exception ex) { Fault.Note("TbStore.AddToLibrary — the project's copy does not know it is on the shelf", ex); }
            return id;
        }

        /// <summary>How this project's copy differs from the shelf entry it came from, as it was
        /// when taken; empty when it did not come from one. shelfName says which entry that is.</summary>
        public static List<string> Differs(Data.TbJobRow job, out string shelfName)
        {
            shelfName = job?.ShelfName ?? "";
            // A copy made in this project with no shelf snapshot has nothing to compare, and so
            // shows no differences.
            if (job == null || string.IsNullOrEmpty(job.ShelfBody)) return new List<string>();
            return TbDiff.Of(TbTemplate.FromJson(job.ShelfBody), Parse(job));
        }

        /// <summary>Has the shelf entry this project's copy came from changed since the copy
        /// was taken or last updated?</summary>
        public static bool ShelfMoved(Data.TbJobRow job)
        {
            if (job == null || string.IsNullOrEmpty(job.ShelfId)) return false;
            var shelf = Data.Db.TbShelfGet(job.ShelfId);
            // A shelf entry that has been removed counts as not moved. Update reports it as gone
            // instead.
            return shelf != null && !string.Equals(TbTemplate.FromJson(shelf.Body).Signature(), job.ShelfSig ?? "", StringComparison.Ordinal);
        }
    }
}
