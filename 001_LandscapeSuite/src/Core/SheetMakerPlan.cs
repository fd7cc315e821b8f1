using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>What the Sheet Maker does, worked out where nothing is drawn — so it can be
    /// checked without a sheet set to draw it in, and so the dialog, the card and the
    /// summary read one set of numbers.</summary>
    public static class SheetMakerPlan
    {
        /// <summary>How the new sheets gather: one file for the whole cut (the default), or one
        /// file per category, with the cuts of that category as layouts in it. Kept with the
        /// project.</summary>
        public const string ModeKey = "pj_sheetfiles_mode";
        public const string PerSheet = "sheet";
        public const string PerCategory = "category";
        public const string DwtKey = "sheet_dwt";
        public const string FolderName = "Sheets";

        /// <summary>The mode in force — kept with the project. Anything unrecognised is the
        /// old behaviour, which is what a project that never asked for this always had.</summary>
        public static string Mode()
        {
            // Only the exact text "category" selects per category. Anything else, or a read
            // failure, means per sheet.
            try { return Db.GetSetting(ModeKey) == PerCategory ? PerCategory : PerSheet; }
            catch { return PerSheet; }
        }

        /// <summary>Sets the mode. Per Sheet clears the record rather than storing it — it is
        /// the one every project is already on, so writing it down would make an ordinary
        /// project look as though someone had chosen it.</summary>
        public static void SetMode(string mode)
        {
            try
            {
                if (mode == PerCategory) Db.SetSetting(ModeKey, PerCategory);
                else Db.DropSetting(ModeKey);
            }
            catch (Exception ex) { Fault.Note("SheetMakerPlan.SetMode", ex); }
        }
        public static string Words(string title)
        {
            // The dots and bars used as separators become spaces. "PLANTING · PLAN" gives
            // "Planting Plan".
            string[] pts = (title ?? "").Replace("·", " ").Replace("|", " ")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> o = new List<string>();
            foreach (string w in pts)
            {
                if (w.Length == 0) continue;
                // A word of letters only is recased, so "plan" becomes "Plan" as well. A word with
                // a digit or hyphen, or a single letter, is kept as written.
                bool caps = w.All(c => char.IsLetter(c));   // a drawing's own caps are shouting at itself
                o.Add(caps && w.Length > 1
                    ? char.ToUpperInvariant(w[0]) + w.Substring(1).ToLowerInvariant() : w);
            }
            return string.Join(" ", o.ToArray());
        }

        /// <summary>The file a sheet is written to when no file has been given it.</summary>
        public static string FileForSheet(string number, string title)
        {
            string t = Words(title);
            // Number "L-101" with title "PLANTING PLAN" gives "L-101 Planting Plan.dwg". When both
            // are empty, the name is "Sheet.dwg".
            string bits = Clean((Clean(number) + " " + t).Trim());
            return (bits.Length > 0 ? bits : "Sheet") + ".dwg";
        }

        /// <summary>The one file a whole category gathers into. The project's own code goes
        /// with the category name, so different projects' files never collide in the single
        /// Sheets folder the way they never do inside their own project folder.</summary>
        public static string FileForCategory(string projectCode, string category)
        {
            // Code "P12" with "Softscape" gives "P12 Softscape Sheets.dwg". A null code leaves
            // just the category part.
            return Clean((projectCode + " " + Words(category) + " Sheets").Trim()) + ".dwg";
        }
        public static string Clean(string s)
        {
            char[] bad = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder();
            string t = (s ?? "").Trim();
            for (int i = 0; i < t.Length; i++)
                sb.Append(Array.IndexOf(bad, t[i]) >= 0 ? ' ' : t[i]);
            string r = sb.ToString();
            while (r.Contains("  ")) r = r.Replace("  ", " ");
            // Trailing dots are removed, so "Plan/Part." becomes "Plan Part".
            return r.Trim().TrimEnd('.');
        }

        /// <summary>Works out the cuts the sheet set should hold, and what each one would become
        /// — WITHOUT drawing. This is the single decision, so a dry run and a live run cannot
        /// disagree about which sheet each cut is. The set the decision is made against is an
        /// in-memory copy — a dry run must not insert a sheet, a title block or a tab.</summary>
        public static List<Row> For(Project p, SheetSet.Ctx ctx, string category,
            IList<int> cuts, string mode, string sheetsFolder, Func<string, bool> exists)
        {
            // Any missing input gives no rows rather than a partial plan.
            if (p == null || ctx == null || cuts == null || cuts.Count == 0
                || string.IsNullOrEmpty(sheetsFolder)) return new List<Row>();
            // With no check given, the real disk is asked.
            exists = exists ?? new Func<string, bool>(File.Exists);
            return Plan(p, ctx, category, cuts,
                c => Path.Combine(sheetsFolder, "new " + c + ".dwg"),
                (r, num, title) => Path.Combine(sheetsFolder,
                    mode == PerCategory ? FileForCategory(p.Code, category)
                    : FileForSheet(num, title.Length > 0 ? title : category + " Plan Part " + r.Label)),
                r => exists(r.File));
        }

        /// <summary>The one decision, with the naming, the placement and the existence check
        /// passed in.</summary>
        private static List<Row> Plan(Project p, SheetSet.Ctx ctx, string category,
            IList<int> cuts, Func<int, string> newPath,
            Func<Row, string, string, string> fileOf, Func<Row, bool> existsOf)
        {
            List<Row> rows = new List<Row>();
            List<SheetSet.Frame> rx = SheetSet.Frames(ctx.Kp);
            List<ProjectSheet> sheets = new List<ProjectSheet>();
            // Copies are used so that Settle, working on the copy of the set, changes nothing in
            // ctx.Sheets.
            foreach (ProjectSheet s in ctx.Sheets ?? new List<ProjectSheet>()) sheets.Add(Copy(s));
            List<ProjectSheet> added = new List<ProjectSheet>();
            // New sheets sort after the last one. With a highest sort of 7, they take 8, 9 and so
            // on.
            int sort = sheets.Count == 0 ? 0 : sheets.Max(s => s.Sort) + 1;

            // A sheet in the set that already holds a cut keeps it — what is asked for is the
            // sheets, not another copy of items that have them. Matched within the category,
            // since a category gathers on its own.
            Dictionary<int, ProjectSheet> held = new Dictionary<int, ProjectSheet>();
            // Only the first live sheet of this category for a cut is kept for it.
            foreach (ProjectSheet x in sheets)
                if (x != null && x.Cut > 0 && !SheetSet.IsOut(x) && !held.ContainsKey(x.Cut)
                    && string.Equals(SheetSet.CatOf(x, ctx.DwgCat), category, StringComparison.OrdinalIgnoreCase))
                    held[x.Cut] = x;

            // A sheet of this category whose piece has gone still holds the cut its piece
            // names, so that cut is not made again here.
            foreach (ProjectSheet x in sheets)
            {
                if (x == null || !SheetSet.LostPiece(x, ctx)) continue;
                if (!string.Equals(SheetSet.CatOf(x, ctx.DwgCat), category, StringComparison.OrdinalIgnoreCase)) continue;
                SheetSet.Frame rli = null;
                if (x.Cut < 0) rli = SheetSet.LostFrameOf(x.Id);
                int pan = SheetSet.HeldPiece(x, rli, rx);
                // A sheet already holding the cut keeps it; a lost piece never displaces it.
                if (pan > 0 && !held.ContainsKey(pan)) held[pan] = x;
            }

            List<ProjectSheet> want = new List<ProjectSheet>();
            // Repeated cuts are made once, in rising order. A new layout is a zero-padded
            // placeholder, such as "~cut 007".
            foreach (int cut2 in cuts.Distinct().OrderBy(x => x))
            {
                ProjectSheet reuse;
                if (held.TryGetValue(cut2, out reuse)) { want.Add(reuse); continue; }
                ProjectSheet nw = new ProjectSheet
                {
                    Id = "new:" + cut2, Path = newPath(cut2),
                    Layout = "~cut " + cut2.ToString("D3", CultureInfo.InvariantCulture), Number = "", Title = "",
                    Discipline = category, Cut = cut2, TitlePattern = true, Sort = sort++
                };
                added.Add(nw); sheets.Add(nw);
                want.Add(nw);
            }

            SheetSet.Ctx sim = new SheetSet.Ctx {
                P = ctx.P, Cats = ctx.Cats, Kp = ctx.Kp, Nm = ctx.Nm, Sheets = sheets,
                DwgCat = ctx.DwgCat, Stage = ctx.Stage, Serials = ctx.Serials, WorkByCat = ctx.WorkByCat };
            // If numbering fails, it is noted and the rows are still made with whatever numbers
            // the copy holds.
            try { SheetSet.Settle(sheets, sim); }
            catch (Exception ex) { Fault.Note("SheetMakerPlan.For — the new sheets were not numbered", ex); }
            foreach (ProjectSheet x in want)
            {
                bool fresh = !added.Contains(x);
                string num = SheetSet.NumberFor(x, sim);
                string title = SheetSet.TitleFor(x, sim);
                // This may find no frame. The label then comes from CutLabel.
                SheetSet.Frame f = rx.FirstOrDefault(y => y.I == x.Cut);

                // A sheet that has LOST its cut is made again under the cut it was held for,
                // so the row names that cut and its frame, and is flagged as lost.
                bool lost = fresh && !(x.Cut > 0);
                int cutNo = x.Cut;
                // The cut is found again by reference, since the sheet was stored under the cut it
                // holds.
                if (lost)
                    foreach (KeyValuePair<int, ProjectSheet> h in held)
                        if (ReferenceEquals(h.Value, x)) { cutNo = h.Key; break; }
                if (lost) f = rx.FirstOrDefault(y => y.I == cutNo);
                rows.Add(new Row
                {
                    Cut    = lost ? cutNo : x.Cut,
                    Lost   = lost,
                    Label  = f != null ? f.Label : SheetSet.CutLabel(ctx.Kp, lost ? cutNo : x.Cut),
                    Number = num, Serial = x.Number ?? "", Title = title,
                    Layout = fresh && !string.IsNullOrEmpty(x.Layout) ? x.Layout : Clean(num.Length > 0 ? num : "Cut " + x.Cut),
                    Frame  = f
                });
                Row last = rows[rows.Count - 1];
                // The file is named only when the sheet records no path of its own.
                last.File    = fresh && !string.IsNullOrEmpty(x.Path) ? x.Path : fileOf(last, num, title);
                // Existence is asked only where fresh is false; otherwise it stays false.
                last.Exists  = !fresh && existsOf(last);
                last.InSet   = fresh;
                last.OwnPath = fresh ? (x.Path ?? "") : null;
            }
            return rows;
        }

        /// <summary>A copy of a sheet — so the simulation cannot put back what a dry run
        /// never changed. Written out by hand, because a new field left out would make the
        /// dry run and the live run disagree about it.</summary>
        private static ProjectSheet Copy(ProjectSheet s)
        {
            // Every field must be listed here. One left out reaches the copy as its default.
            return new ProjectSheet
            {
                Id = s.Id, Path = s.Path, Layout = s.Layout, Number = s.Number,
                Title = s.Title, Discipline = s.Discipline, Scale = s.Scale, Rev = s.Rev,
                Status = s.Status, Issued = s.Issued, Sort = s.Sort, Cut = s.Cut,
                TitleOwn = s.TitleOwn, IssuedNumber = s.IssuedNumber, IssuedTitle = s.IssuedTitle,
                Level = s.Level, TitlePattern = s.TitlePattern
            };
        }

        /// <summary>The rows as the sheet set would hold them, without writing to its set.
        /// Based on the sheet a row matches, where there is one; a row with no sheet behind
        /// it gets the facts it was made with.</summary>
        public static List<ProjectSheet> ToJudge(IEnumerable<Row> rows, string category, SheetSet.Ctx ctx)
        {
            List<ProjectSheet> o = new List<ProjectSheet>();
            foreach (Row r in rows ?? new List<Row>())
            {
                if (r == null) continue;
                ProjectSheet match = null;
                if (r.InSet && ctx != null && ctx.Sheets != null)
                    match = ctx.Sheets.FirstOrDefault(x => x != null && x.Cut == r.Cut
                        && !SheetSet.IsOut(x)
                        && string.Equals(SheetSet.CatOf(x, ctx.DwgCat), category, StringComparison.OrdinalIgnoreCase));
                // A row with no matching sheet becomes a new sheet with id "make:" plus the cut,
                // as in "make:5", numbered by its serial.
                ProjectSheet s = match == null
                    ? new ProjectSheet { Id = "make:" + r.Cut.ToString(CultureInfo.InvariantCulture),
                        Number = SerialText(r), Layout = r.Layout ?? "", Cut = r.Cut, TitlePattern = true }
                    : Copy(match);
                s.Path = r.File ?? "";
                s.Discipline = category;            // the category the card is asking about
                o.Add(s);
            }
            return o;
        }

        /// <summary>The serial a row carries — its own serial where it has one, the number
        /// in the set otherwise.</summary>
        public static string SerialText(Row r)
        {
            return r == null ? "" : (string.IsNullOrEmpty(r.Serial) ? (r.Number ?? "") : r.Serial);
        }

        /// <summary>The drawings whose work goes on THIS category's sheets. A sheet is never
        /// one of them, and missing ones are left out — they have nothing to collect.</summary>
        public static List<string> WorkFor(string category, IEnumerable<ProjectDrawing> dwgs,
            Func<string, bool> isSheet)
        {
            List<string> o = new List<string>();
            foreach (ProjectDrawing d in dwgs ?? new List<ProjectDrawing>())
            {
                if (d == null || string.IsNullOrEmpty(d.Path) || d.Missing) continue;
                if (isSheet != null && isSheet(d.Path)) continue;   // a sheet collects no work, even one whose title names the category
                if (string.Equals((d.Category ?? "").Trim(), (category ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    o.Add(d.Path);
            }
            return o;
        }
        /// <summary>The size a frame would be drawn at, fitted into the paper's drawing area
        /// (and not above its own size).</summary>
        public static double[] FitIn(double areaW, double areaH, double frameW, double frameH, double gap)
        {
            // The gap is taken from each side, with at least 10 kept. An 841×594 area with gap 10
            // and a 900×500 frame gives 821×500.
            double w = Math.Max(10.0, areaW - 2 * gap), h = Math.Max(10.0, areaH - 2 * gap);
            // A frame of zero or less takes the whole area on that side.
            double aw = frameW > 0 ? Math.Min(frameW, w) : w;
            double ah = frameH > 0 ? Math.Min(frameH, h) : h;
            return new[] { aw, ah };
        }

        /// <summary>The media size that will hold a paper, taken from the names the media list
        /// reports and not invented. Full bleed is preferred, and the long way up; where none
        /// of that is named, the first match is used.</summary>
        public static string MediaFor(IEnumerable<string> media, string paper)
        {
            // A missing paper means A1. Full-bleed names are tried before plain ones.
            string want = (paper ?? "A1").Trim().ToUpperInvariant();
            foreach (string pfx in new[] { "ISO_full_bleed_" + want + "_(", "ISO_" + want + "_(" })
            {
                string lng = null;
                foreach (string m in media ?? new string[0])
                {
                    if (m == null || !m.StartsWith(pfx, StringComparison.OrdinalIgnoreCase)) continue;
                    double w, h;
                    if (Dims(m, out w, out h))
                    {
                        // Within one prefix, the first landscape entry wins. Otherwise the first
                        // portrait or unmeasured entry is used.
                        if (w >= h) return m;                 // the long way — what the user does
                        if (lng == null) lng = m;
                    }
                    else if (lng == null) lng = m;            // no measurements to judge by
                }
                if (lng != null) return lng;
            }
            return null;
        }
        private static bool Dims(string media, out double w, out double h)
        {
            w = h = 0;
            // The size is read from a bracket such as "(841.00_x_594.00_MM)", which gives w 841
            // and h 594.
            int a = media.IndexOf('('), b = media.IndexOf(')');
            if (a < 0 || b < a) return false;
            string[] pt = media.Substring(a + 1, b - a - 1).Split(new[] { "_x_" }, StringSplitOptions.None);
            if (pt.Length != 2) return false;
            string wtxt = pt[0], htxt = pt[1].Split('_')[0];
            return double.TryParse(wtxt, NumberStyles.Float, CultureInfo.InvariantCulture, out w)
                && double.TryParse(htxt, NumberStyles.Float, CultureInfo.InvariantCulture, out h);
        }


        /// <summary>The look a category's sheets carry, where the office has one of the same name.</summary>
        public static string LookNamed(IEnumerable<string> looks, string category)
        {
            List<string> list = (looks ?? new string[0]).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            string want = (category ?? "").Trim();
            string hit = list.FirstOrDefault(l => string.Equals(l.Trim(), want, StringComparison.OrdinalIgnoreCase));
            // Softscape falls back to a look called "Planting", the starter's name for it.
            if (hit == null && string.Equals(want, "Softscape", StringComparison.OrdinalIgnoreCase))
                hit = list.FirstOrDefault(l => string.Equals(l.Trim(), "Planting", StringComparison.OrdinalIgnoreCase));
            return hit;
        }

        /// <summary>Turns a cut's centre into what the shaping step takes — the centre in
        /// drawing units, the view's twist in radians, and the scale the sheet prints at.
        /// The centre is divided by the drawing's own units. The angle is inverted, because
        /// the view's x axis runs DOWN the sheet.</summary>
        public static void ViewOf(SheetSet.Frame f, double mmPerUnit, double scaleN, out double cx, out double cy,
            out double twist, out double paperPerUnit)
        {
            // For example, 1000 mm per unit turns a centre at x 5000 mm into 5 units.
            double mm = mmPerUnit > 0 ? mmPerUnit : 1.0;   // a drawing there is no count for is in millimetres
            cx = f.Cx / mm; cy = f.Cy / mm;
            // The view's x axis runs DOWN the sheet, which reverses the sign of the rotation.
            double twMm = f.A * Math.PI / 180.0;
            // The twist is kept in the range 0 to 2π. An angle of 30° gives about 5.76 radians,
            // and 0° gives 0.
            twist = -twMm; while (twist < 0) twist += Math.PI * 2;
            // At 1000 mm per unit and a scale of 100, each unit prints at 10.
            paperPerUnit = scaleN > 0 ? mm / scaleN : 1.0;
        }

        /// <summary>One cut, and what would become of it. OwnPath is where the sheet in the set
        /// (if any) records itself as living — null when nothing is in the set for that cut.</summary>
        public sealed class Row
        {
            public int Cut;
            public string Label;
            public string Number;
            public string Serial;
            public string Title;
            public string Layout;
            public string File;
            public bool Exists;
            public bool InSet;
            public string OwnPath;
            public bool Lost;
            public SheetSet.Frame Frame;
        }
    }
}
