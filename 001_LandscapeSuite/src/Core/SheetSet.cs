/*
 * Stores and computes a project's sheet-set data. Category lists and key-plan records are written
 * as hand-built JSON strings into database settings, and they are read back with fallbacks when a
 * record is missing or cannot be parsed. Frames turns a KeyPlan into an ordered, labelled list of
 * cut frames, either as a row-and-column lattice or as frames walked along a road polyline.
 * BaseCells, the Gone and Extra rosters, and PathLegs all feed into Frames. A cell is an int
 * triple of row or leg, column or walk position, and shift code, and cells are compared by value
 * through Has and CellKey. CutLabel and CutCount rebuild Frames on every call, so both reflect the
 * plan as it is at that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public static partial class SheetSet
    {
        const string CatsKey = "pj_sheet_cats";
        const string KpKey = "pj_keyplan", PicKey = "pj_keyplan_pic";
        public const int Home = 5050;
        const string InfoKey = "pj_info_", NmKey = "pj_naming";
        public static Func<ProjectSheet, string> CutChange;
        public static Func<ProjectSheet, string> LookChange;
        public static Func<ProjectSheet, string> WordsChange;
        public static Func<ProjectSheet, string> LetterOf;
        public const string SiteFromOutline = "outline", SiteFromItems = "items";
        public const int LostCut = -1;
        public const string LostKeyPrefix = "pj_cutlost_";
        [System.ThreadStatic] static bool _inNumber;
        public const string PrintedId = "print:";
        public const double LegTurnDeg = 15;


        static string _offRaw;

        static OfficeStd _off;

        public const string RevBeside = "A", RevOnTabB = "B", RevInsideC = "C";

        public const string AreaWhere = "Project Info ▸ The Number ▸ Change the Pattern… ▸ Drawing Codes";

        public const string TypedCheckName = "Every Sheet Has a Number", FillFromRecipeAct = "Fill Them From the Recipe";
        const string OfficeKey = "sheet_office_standard", FromKey = "pj_sheet_std_from";

        public const int MinTitleAttrs = 2;
        public const double CoverShare = 0.8;

        const string SerialsKey = "pj_sheet_serials";
        const string RenumKey = "pj_sheet_renumbered", AnswersKey = "pj_sheet_cat_answers";
        public const string NoPieceWords = "on no piece of the key plan", PieceGoneWords = "its piece is no longer cut";
        public const string TypedOk = "ok", TypedEmpty = "empty", TypedDouble = "double";

        /// <summary>
        /// A parse failure is noted through Fault and keeps whatever was filled before the failure.
        /// f.All() still runs on empty, blank or broken settings.
        /// </summary>
        public static Cats LoadCats()
        {
            var f = new Cats();
            try
            {
                var s = LandscapeSuite.Data.Db.GetSetting(CatsKey);
                if (!string.IsNullOrWhiteSpace(s))
                {
                    var n = Json.Parse(s);
                    // Null entries become empty strings, so the lists never hold nulls.
                    var ord = n["order"]; if (ord?.Items != null) foreach (var j in ord.Items) f.Order.Add(j.AsString ?? "");
                    var job = n["job"]; if (job?.Items != null) foreach (var j in job.Items) f.Job.Add(j.AsString ?? "");
                    var codes = n["codes"]; if (codes?.Props != null) foreach (var j in codes.Props) f.Codes[j.Key] = j.Value.AsString ?? "";
                    // A cut flag reads as true only when the stored text is exactly "true". Any
                    // other value reads as false.
                    var cut = n["cut"]; if (cut?.Props != null) foreach (var j in cut.Props) f.Cut[j.Key] = j.Value.Text == "true";
                    var plan = n["plan"]; if (plan?.Props != null) foreach (var j in plan.Props) f.Plans[j.Key] = j.Value.AsString ?? "";
                }
            }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("SheetSet.LoadCats", e); }
            f.All();
            return f;
        }

        /// <summary>
        /// Writes the same five keys that LoadCats reads back. The order array is written from
        /// c.All() rather than c.Order. A null Cats writes nothing at all.
        /// </summary>
        public static void SaveCats(Cats c)
        {
            if (c == null) return;
            var sb = new StringBuilder("{");
            sb.Append("\"order\":["); Arr(sb, c.All()); sb.Append("],");
            sb.Append("\"job\":["); Arr(sb, c.Job); sb.Append("],");
            sb.Append("\"codes\":{"); var first = true;
            // Writes a comma before every entry except the first, so no trailing comma appears.
            // The cut and plan loops below follow the same pattern.
            foreach (var kv in c.Codes) { if (!first) sb.Append(','); first = false; Json.Str(sb, kv.Key); sb.Append(':'); Json.Str(sb, kv.Value ?? ""); }
            sb.Append("},\"cut\":{"); first = true;
            foreach (var kv in c.Cut) { if (!first) sb.Append(','); first = false; Json.Str(sb, kv.Key); sb.Append(':').Append(kv.Value ? "true" : "false"); }
            sb.Append("},\"plan\":{"); first = true;
            foreach (var kv in c.Plans) { if (!first) sb.Append(','); first = false; Json.Str(sb, kv.Key); sb.Append(':'); Json.Str(sb, kv.Value ?? ""); }
            sb.Append("}}");
            LandscapeSuite.Data.Db.SetSetting(CatsKey, sb.ToString());
        }

        /// <summary>
        /// Emits comma-separated JSON string literals with nulls written as empty strings. The
        /// caller supplies the surrounding brackets.
        /// </summary>
        static void Arr(StringBuilder sb, List<string> list)
        {
            var first = true;
            foreach (var s in list) { if (!first) sb.Append(','); first = false; Json.Str(sb, s ?? ""); }
        }

        // A sheet's disciplinary name: its own word first, else its drawing's category if it had one, else General.
        public static string CatOf(ProjectSheet s, Dictionary<string, string> dwgCat)
        {
            if (s == null) return "General";
            if (!string.IsNullOrWhiteSpace(s.Discipline)) return s.Discipline.Trim();
            string c;
            // The lookup uses the dictionary's own comparer. DrawingCats builds it ignoring case,
            // so a sheet path that differs only in case still finds its drawing. A whitespace-only
            // category falls through to General.
            if (dwgCat != null && !string.IsNullOrEmpty(s.Path) && dwgCat.TryGetValue(s.Path, out c) && !string.IsNullOrWhiteSpace(c)) return c.Trim();
            return "General";
        }

        // Drawings' categories by file.
        public static Dictionary<string, string> DrawingCats(List<ProjectDrawing> dwgs)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A later drawing with the same path, compared ignoring case, overwrites an earlier
            // one. A null category is stored as an empty string.
            if (dwgs != null) foreach (var p in dwgs) if (!string.IsNullOrEmpty(p.Path)) d[p.Path] = p.Category ?? "";
            return d;
        }

        // How many drawings and sheets carry this category.
        public static int CatUse(string cat, List<ProjectDrawing> dwgs, List<ProjectSheet> sheets)
        {
            // Drawings and sheets are counted together, ignoring case, so one drawing and one
            // sheet carrying the category give 2.
            var n = 0;
            if (dwgs != null) foreach (var p in dwgs) if (string.Equals(p.Category, cat, StringComparison.OrdinalIgnoreCase)) n++;
            if (sheets != null) foreach (var p in sheets) if (string.Equals(p.Discipline, cat, StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }

        // A cell is a plain int[], so comparisons are reference-based — this is its key by value.
        public static string CellKey(int[] c) => c == null ? "" : c[0] + "," + c[1] + "," + c[2];

        // The road's segments with their running lengths.
        static List<double[]> PathSegs(KeyPlan k)
        {
            // Each entry is [startX, startY, unitDx, unitDy, length, runBefore]. Steps shorter
            // than 1e-6 are skipped without adding to the run. For example,
            // (0,0),(3,4),(3,4),(6,8) gives two segments of length 5, with runs 0 and 5.
            var segs = new List<double[]>(); double run = 0;
            for (int i = 1; i < k.Path.Count; i++)
            {
                double dx = k.Path[i][0] - k.Path[i - 1][0], dy = k.Path[i][1] - k.Path[i - 1][1];
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-6) continue;
                segs.Add(new[] { k.Path[i - 1][0], k.Path[i - 1][1], dx / len, dy / len, len, run });
                run += len;
            }
            return segs;
        }

        /// <summary>
        /// Index 0 gives A, 25 gives Z, 26 gives AA, 27 gives AB and 52 gives BA. Negative indexes
        /// give A.
        /// </summary>
        public static string RunLetter(int idx) => idx < 0 ? "A" : idx < 26 ? ((char)('A' + idx)).ToString() : "" + (char)('A' + idx / 26 - 1) + (char)('A' + idx % 26);

        /// <summary>
        /// cut is 1-based. It falls back to the number's text when the plan is null, the cut is
        /// below 1, the cut is past the frame count, or the frame's label is empty.
        /// </summary>
        public static string CutLabel(KeyPlan k, int cut) { if (k == null || cut < 1) return cut.ToString(CultureInfo.InvariantCulture); var fs = Frames(k); return cut <= fs.Count && !string.IsNullOrEmpty(fs[cut - 1].Label) ? fs[cut - 1].Label : cut.ToString(CultureInfo.InvariantCulture); }

        // Saved Key Plan records and the site picture.

        public static KeyPlan LoadKeyPlan()
        {
            // k.Saved becomes true only when a non-blank record exists. Without one, the KeyPlan's
            // own initial values stand.
            var k = new KeyPlan();
            try
            {
                var s = LandscapeSuite.Data.Db.GetSetting(KpKey);
                if (!string.IsNullOrWhiteSpace(s))
                {
                    k.Saved = true;
                    var n = Json.Parse(s);
                    k.Mode = Sv(n, "mode", k.Mode); k.Cols = (int)Dv(n, "cols", k.Cols); k.Rows = (int)Dv(n, "rows", k.Rows);
                    k.Angle = Dv(n, "angle", 0); k.Overlap = Dv(n, "overlap", 10); k.Paper = Sv(n, "paper", k.Paper); k.TitleBlock = Sv(n, "tb", k.TitleBlock);
                    k.FrameW = Dv(n, "fw", 760); k.FrameH = Dv(n, "fh", 520); k.Scale = Dv(n, "scale", 200);
                    // Like every flag here, this is true only for the exact text "true".
                    k.ZonesOn = n["zonesOn"] != null && n["zonesOn"].Text == "true";
                    k.OriginX = Dv(n, "ox", 0); k.OriginY = Dv(n, "oy", 0); k.UcsAngle = Dv(n, "ucs", 0);
                    k.Drawn = n["drawn"] != null && n["drawn"].Text == "true";
                    // Zone ends are read as longs and truncated to int.
                    var zn = n["zones"]; if (zn != null && zn.Items != null) foreach (var z in zn.Items) k.ZoneEnds.Add((int)z.AsLong);
                    // A point needs at least two items. Items past the second are ignored, and
                    // shorter entries are skipped.
                    var pn = n["path"]; if (pn != null && pn.Items != null) foreach (var pt in pn.Items) if (pt.Items != null && pt.Items.Count >= 2) k.Path.Add(new[] { D(pt.Items[0].Text), D(pt.Items[1].Text) });
                    var sin = n["site"]; if (sin != null && sin.Items != null) foreach (var pt in sin.Items) if (pt.Items != null && pt.Items.Count >= 2) k.Site.Add(new[] { D(pt.Items[0].Text), D(pt.Items[1].Text) });
                    k.SiteFrom = Sv(n, "sitefrom", "");
                    // Recorded cell rosters.
                    foreach (var roster in new[] { (Key: "xtra", List: k.Extra), (Key: "gone", List: k.Gone), (Key: "fitgone", List: k.FitGone) })
                    {
                        var node = n[roster.Key]; if (node?.Items == null) continue;
                        foreach (var c in node.Items) if (c.Items != null && c.Items.Count >= 3) roster.List.Add(new[] { (int)c.Items[0].AsLong, (int)c.Items[1].AsLong, (int)c.Items[2].AsLong });
                    }
                    // A store without `fitgone` seeds it from `gone`.
                    if (n["fitgone"] == null) foreach (var g in k.Gone) k.FitGone.Add((int[])g.Clone());
                }
            }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("SheetSet.LoadKeyPlan", e); }
            // The picture is read in its own try block, so a broken picture does not discard the
            // plan, and a broken plan does not discard the picture.
            try
            {
                var s = LandscapeSuite.Data.Db.GetSetting(PicKey);
                if (!string.IsNullOrWhiteSpace(s))
                {
                    var n = Json.Parse(s);
                    if (n != null && n.Items != null) foreach (var x in n.Items) if (x.Items != null && x.Items.Count >= 4) k.Pic.Add(new[] { D(x.Items[0].Text), D(x.Items[1].Text), D(x.Items[2].Text), D(x.Items[3].Text) });
                }
            }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("SheetSet.LoadKeyPlan/picture", e); }
            // These clamps run after both reads, so even a failed load yields at least a 1×1 grid
            // and a positive scale.
            if (k.Cols < 1) k.Cols = 1;
            if (k.Rows < 1) k.Rows = 1;
            if (k.Scale <= 0) k.Scale = 200;
            return k;
        }

        /// <summary>
        /// Key names mirror those LoadKeyPlan reads. The picture is not written here;
        /// SaveSitePicture stores it under its own key.
        /// </summary>
        public static void SaveKeyPlan(KeyPlan k)
        {
            if (k == null) return;
            var sb = new StringBuilder("{");
            Json.Prop(sb, "mode", k.Mode ?? "grid", true); Json.PropNum(sb, "cols", k.Cols, true); Json.PropNum(sb, "rows", k.Rows, true);
            Num(sb, "angle", k.Angle); Num(sb, "overlap", k.Overlap); Json.Prop(sb, "paper", k.Paper ?? "", true); Json.Prop(sb, "tb", k.TitleBlock ?? "", true);
            Num(sb, "fw", k.FrameW); Num(sb, "fh", k.FrameH); Num(sb, "scale", k.Scale);
            sb.Append("\"zonesOn\":").Append(k.ZonesOn ? "true" : "false").Append(',');
            sb.Append("\"drawn\":").Append(k.Drawn ? "true" : "false").Append(',');
            Num(sb, "ox", k.OriginX); Num(sb, "oy", k.OriginY); Num(sb, "ucs", k.UcsAngle);
            Json.Prop(sb, "sitefrom", k.SiteFrom ?? "", true);
            sb.Append("\"zones\":[");
            for (int i = 0; i < k.ZoneEnds.Count; i++) { if (i > 0) sb.Append(','); sb.Append(k.ZoneEnds[i].ToString(CultureInfo.InvariantCulture)); }
            sb.Append("],\"path\":[");
            // The "R" format with invariant culture writes doubles that parse back to the same
            // values regardless of locale.
            for (int i = 0; i < k.Path.Count; i++) { if (i > 0) sb.Append(','); sb.Append('[').Append(k.Path[i][0].ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(k.Path[i][1].ToString("R", CultureInfo.InvariantCulture)).Append(']'); }
            sb.Append("],\"xtra\":[").Append(CellsJson(k.Extra));
            sb.Append("],\"gone\":[").Append(CellsJson(k.Gone));
            sb.Append("],\"fitgone\":[").Append(CellsJson(k.FitGone));
            sb.Append("],\"site\":[");
            for (int i = 0; i < k.Site.Count; i++) { if (i > 0) sb.Append(','); sb.Append('[').Append(k.Site[i][0].ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(k.Site[i][1].ToString("R", CultureInfo.InvariantCulture)).Append(']'); }
            sb.Append("]}");
            LandscapeSuite.Data.Db.SetSetting(KpKey, sb.ToString());
        }

        // The site picture as segments — four rounded numbers each.
        public static void SaveSitePicture(List<double[]> segs)
        {
            // Writes the first four values of each segment, rounded with Math.Round's default
            // to-even rule, so 2.5 becomes 2 and 3.5 becomes 4. A null list stores "[]", replacing
            // the whole saved picture.
            var sb = new StringBuilder("[");
            for (int i = 0; segs != null && i < segs.Count; i++)
            {
                if (i > 0) sb.Append(','
                );
                sb.Append('['); for (int k = 0; k < 4; k++) { if (k > 0) sb.Append(','); sb.Append(Math.Round(segs[i][k]).ToString("0", CultureInfo.InvariantCulture)); } sb.Append(']');
            }
            sb.Append(']'); LandscapeSuite.Data.Db.SetSetting(PicKey, sb.ToString());
        }
        /// <summary>
        /// Returns only the inner text, without brackets; SaveKeyPlan writes the brackets around
        /// it. A null list gives an empty string.
        /// </summary>
        internal static string CellsJson(List<int[]> cells)
        {
            var sb = new StringBuilder();
            for (int i = 0; cells != null && i < cells.Count; i++) { if (i > 0) sb.Append(','); var c = cells[i]; sb.Append('[').Append(c[0].ToString(CultureInfo.InvariantCulture)).Append(',').Append(c[1].ToString(CultureInfo.InvariantCulture)).Append(',').Append(c[2].ToString(CultureInfo.InvariantCulture)).Append(']'); }
            return sb.ToString();
        }

        // The cut count of a Key Plan, and of the saved one.

        public static int CutCount(KeyPlan k) { return Frames(k).Count; }

        public static int SavedCutCount() { string raw = null; try { raw = LandscapeSuite.Data.Db.GetSetting(KpKey); } catch { raw = null; } return SavedCutCount(raw, LoadKeyPlan); }   // kept-recipe text the database read: none → 0

        /// <summary>
        /// Blank record text or a null loader gives 0 without calling load. Only a non-blank record
        /// triggers a full load and a frame build.
        /// </summary>
        public static int SavedCutCount(string keptPlan, Func<KeyPlan> load)
        {
            return string.IsNullOrWhiteSpace(keptPlan) || load == null ? 0 : CutCount(load());
        }

        // ----- cuts: their computed order and labels ------------------------------

        public static List<Frame> Frames(KeyPlan k)
        {
            // A null plan gives an empty list.
            var list = new List<Frame>();
            if (k == null) return list;
            // A frame with no size has no cuts.
            if (k.Fw <= 0 || k.Fh <= 0) return list;

            // The cells actually built = base cells that aren't removed, plus added ones.
            var cells = new List<int[]>();
            // Removed cells drop out of the base set. An added cell is kept only if not already
            // present, so duplicates in Extra collapse to one.
            foreach (var c in BaseCells(k)) if (!Has(k.Gone, c)) cells.Add(c);
            foreach (var c in k.Extra) if (!Has(cells, c)) cells.Add(c);

            if (k.Mode == "path")
            {
                var legs = PathLegs(k);
                if (legs == null)
                {
                    // A path with no points still draws a frame — the road has to come from somewhere at the first click.
                    double fw0 = k.Fw, fh0 = k.Fh, st0 = fw0 * (1 - k.Ovf);
                    double ang0 = k.UcsAngle * Math.PI / 180, ca0 = Math.Cos(ang0), sa0 = Math.Sin(ang0);
                    // This fallback ignores the Gone and Extra rosters. Frames are spaced fw0 -
                    // st0 apart along UcsAngle; with Fw 760 and Ovf 0.1, st0 is 684, so centres
                    // sit 76 apart. They are labelled A1 to A6, each with cell [0, i, Home].
                    for (int i = 0; i < 6; i++) list.Add(new Frame { I = i + 1, Cx = k.OriginX + i * (fw0 - st0) * ca0, Cy = k.OriginY + i * (fw0 - st0) * sa0, W = fw0, H = fh0, A = k.UcsAngle, Label = "A" + (i + 1), Cell = new[] { 0, i, SheetSet.Home } });
                    return list;
                }
                // Only cells whose leg index exists on the road are framed. A null result from
                // PathCellFrame is skipped.
                foreach (var c in cells) if (c[0] >= 0 && c[0] < legs.Legs.Count) { var f = PathCellFrame(k, legs, c); if (f != null) { f.Cell = c; list.Add(f); } }
                // Order by shift (unshifted first), then along the road, then across.
                Func<int, int> code = w => { var v = w / 100 - 50; return v == 0 ? 0 : v < 0 ? -2 * v : 2 * v - 1; };
                // Ties on rank fall to the walk position Cell[1], then to the column part Cell[2]
                // % 100.
                list.Sort((p, q) => { var a = code(p.Cell[2]).CompareTo(code(q.Cell[2])); if (a != 0) return a; a = p.Cell[1].CompareTo(q.Cell[1]); return a != 0 ? a : (p.Cell[2] % 100).CompareTo(q.Cell[2] % 100); });
                // One letter per shift.
                var xOf = new Dictionary<int, int>(); int xc = 0; foreach (var f in list) if (f.Cell[2] == Home) xOf[f.Cell[1]] = ++xc;
                // Each distinct shift row takes the next letter in order of first appearance.
                // Because of the sort, the unshifted row, if present, is A.
                var runOf = new Dictionary<int, int>(); int ru = 0;
                foreach (var f in list)
                {
                    int shift = f.Cell[2] / 100 - 50, down = f.Cell[2] % 100 - 50;
                    if (!runOf.ContainsKey(shift)) runOf[shift] = ru++;
                    // A shifted frame counts from the home number at its position, or from
                    // position + 1 when that position has no home frame, and then adds its column
                    // offset.
                    int known; int pos = xOf.TryGetValue(f.Cell[1], out known) ? known : f.Cell[1] + 1;
                    // For example, cell [0, 2, 5151] has shift 1 and offset 1. If xOf[2] is 2, its
                    // number is 3, and it is labelled B3 when it is the second shift row met.
                    int num = f.Cell[2] == Home ? xOf[f.Cell[1]] : pos + down;
                    f.Label = RunLetter(runOf[shift]) + num;
                }
            }
            else
            {
                // Sorted by row, then column. Letters go to rows in order of appearance, and
                // numbers count within each row, so an emptied row or cell leaves no gap. Rows 0
                // and 2 become A and B.
                foreach (var c in cells) { var f = LatticeFrame(k, c[0], c[1]); f.Cell = c; list.Add(f); }
                list.Sort((p, q) => { var a = p.Cell[0].CompareTo(q.Cell[0]); return a != 0 ? a : p.Cell[1].CompareTo(q.Cell[1]); });
                var rowLetter = new Dictionary<int, int>(); var rowCount = new Dictionary<int, int>(); int letters = 0;
                foreach (var f in list)
                {
                    if (!rowLetter.ContainsKey(f.Cell[0])) { rowLetter[f.Cell[0]] = letters++; rowCount[f.Cell[0]] = 0; }
                    f.Label = RunLetter(rowLetter[f.Cell[0]]) + (++rowCount[f.Cell[0]]);
                }
            }
            // Number the cuts in that same reading order.
            for (int i = 0; i < list.Count; i++) list[i].I = i + 1;
            return list;
        }

        /// <summary>
        /// A linear, by-value scan over three entries, so building the cell set grows quadratically
        /// with the cell count.
        /// </summary>
        static bool Has(List<int[]> list, int[] c)
        {
            foreach (var n in list) if (n[0] == c[0] && n[1] == c[1] && n[2] == c[2]) return true;
            return false;
        }

        public static List<int[]> BaseCells(KeyPlan k)
        {
            var list = new List<int[]>();
            // In path mode there is one Home-shifted cell per walk position on each leg. With no
            // road there are six cells, matching the six fallback frames in Frames.
            if (k.Mode == "path")
            {
                var legs = PathLegs(k);
                if (legs == null) { for (int i = 0; i < 6; i++) list.Add(new[] { 0, i, Home }); return list; }
                for (int li = 0; li < legs.Legs.Count; li++)
                    for (int fi = 0; fi < legs.Legs[li].N; fi++) list.Add(new[] { li, fi, Home });   // one cut per walk position
                return list;
            }
            // Every mode other than "path", including "angle", uses Rows × Cols cells whose third
            // entry is 0 rather than Home.
            for (int r = 0; r < k.Rows; r++) for (int c = 0; c < k.Cols; c++) list.Add(new[] { r, c, 0 });
            return list;
        }

        // ----- grid mode ----------------------------------------------------------
        // The column and row steps and the frame angle.

        static void LatticeSteps(KeyPlan k, out double[] col, out double[] row, out double frameA)
        {
            // Column spacing is fw - step. In angle mode with a non-zero Angle, the direction rel
            // is measured from UcsAngle.
            double fw = k.Fw, fh = k.Fh, step = fw * (1 - k.Ovf);
            bool fit = k.Mode == "angle" && Math.Abs(k.Angle) > 1e-9;
            double rel = fit ? (k.Angle - k.UcsAngle) * Math.PI / 180 : 0, cs = Math.Cos(rel), sn = Math.Sin(rel);
            // step2 is the longest step along rel that stays within fw - step across and fh - step
            // down. At rel 0, cs is 1 and sn is 0, so the min picks fw - step.
            double step2 = fit ? Math.Min((fw - step) / Math.Max(1e-9, Math.Abs(cs)), (fh - step) / Math.Max(1e-9, Math.Abs(sn))) : fw - step;
            var a = new[] { cs * step2, sn * step2 };                       // across one width
            // When the direction is nearer horizontal, rows step straight down by fh - step.
            // Otherwise rows step sideways by fw - step, taking the sign of sn.
            var b = Math.Abs(cs) >= Math.Abs(sn) ? new[] { 0.0, -(fh - step) } : new[] { (sn > 0 ? 1 : -1) * (fw - step), 0.0 };
            double ang = k.UcsAngle * Math.PI / 180, ca = Math.Cos(ang), sa = Math.Sin(ang);
            col = new[] { a[0] * ca - a[1] * sa, a[0] * sa + a[1] * ca };
            row = new[] { b[0] * ca - b[1] * sa, b[0] * sa + b[1] * ca };
            // Both vectors are rotated by UcsAngle into site coordinates. The frame itself stays
            // at UcsAngle even in angle mode; only the stepping tilts.
            frameA = k.UcsAngle;
        }

        static Frame LatticeFrame(KeyPlan k, int r, int c)
        {
            LatticeSteps(k, out var col, out var row, out var frameA);
            double fw = k.Fw, fh = k.Fh, a = frameA * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
            // The origin is the first frame's top-left corner, and the centre is the origin plus
            // (fw/2, -fh/2) rotated by the frame angle. With UcsAngle 0, origin (0,0), fw 760 and
            // fh 520, the centre is (380, -260).
            double cx = k.OriginX + fw / 2 * ca - (-fh / 2) * sa, cy = k.OriginY + fw / 2 * sa + (-fh / 2) * ca;
            return new Frame { Cx = cx + c * col[0] + r * row[0], Cy = cy + c * col[1] + r * row[1], W = fw, H = fh, A = frameA };
        }

        // A cell's shift code: each shift clamped to ±49 and stored with a +50 offset.
        public static int ShiftCode(int dx, int dy) => (Math.Max(-49, Math.Min(49, dy)) + 50) * 100 + Math.Max(-49, Math.Min(49, dx)) + 50;

        // ----- path mode ----------------------------------------------------------

        public static Road PathLegs(KeyPlan k)
        {
            // Returns null for fewer than two points or when every segment is degenerate;
            // BaseCells and Frames treat null as having no road.
            if (k == null || k.Path.Count < 2) return null;
            var segs = PathSegs(k);
            if (segs.Count == 0) return null;
            var pts = new List<double[]>();
            foreach (var s in segs) pts.Add(new[] { s[0], s[1] });
            // pts holds each segment's start plus the last segment's end, so it is the path with
            // zero-length steps removed.
            var last = segs[segs.Count - 1]; pts.Add(new[] { last[0] + last[2] * last[4], last[1] + last[3] * last[4] });
            double fw = k.Fw, fh = k.Fh, stride = fw * (1 - k.Ovf);

            // Work in the site angle rotated flat.
            double ang = k.UcsAngle * Math.PI / 180, ca = Math.Cos(ang), sa = Math.Sin(ang);
            var P = new List<double[]>();
            // Rotating by -UcsAngle lays site-aligned frames axis-parallel. S then accumulates arc
            // length over those rotated points.
            foreach (var q in pts) P.Add(new[] { q[0] * ca + q[1] * sa, -q[0] * sa + q[1] * ca });
            var S = new List<double> { 0 };
            for (int i = 1; i < P.Count; i++) S.Add(S[i - 1] + Math.Sqrt(Math.Pow(P[i][0] - P[i - 1][0], 2) + Math.Pow(P[i][1] - P[i - 1][1], 2)));
            double total = S[S.Count - 1];

            // Anchor the first frame at the road's start.
            var W = new List<double[]>();
            // When Reach reports no anchor, one walk position is placed at the centre of the
            // road's bounding box, with span total / 2.
            if (!Reach(P, S, P[0], 0, fw / 2, fh / 2, out var anchor, out var aSpan))
            {
                // The whole road fits one sheet — one frame standing over it.
                double x0 = 1e18, y0 = 1e18, x1 = -1e18, y1 = -1e18;
                foreach (var q in P) { x0 = Math.Min(x0, q[0]); x1 = Math.Max(x1, q[0]); y0 = Math.Min(y0, q[1]); y1 = Math.Max(y1, q[1]); }
                W.Add(new[] { (x0 + x1) / 2, (y0 + y1) / 2, total / 2 });
            }
            else
            {
                W.Add(new[] { anchor[0], anchor[1], aSpan });
                var end = P[P.Count - 1];
                // The cap of 200 positions bounds the walk. It stops once the road's end lies
                // inside the current frame's half-width and half-height box, within 1e-6.
                while (W.Count < 200)
                {
                    var cur = W[W.Count - 1];
                    if (Math.Abs(end[0] - cur[0]) <= fw / 2 + 1e-6 && Math.Abs(end[1] - cur[1]) <= fh / 2 + 1e-6) break;
                    // Each further search uses the half-sizes fw - stride and fh - stride,
                    // starting from the current position's span.
                    if (!Reach(P, S, new[] { cur[0], cur[1] }, cur[2], fw - stride, fh - stride, out var nxt, out var nSpan))
                    {
                        // No step reached further along the road — step straight toward the far end.
                        double ddx = end[0] - cur[0], ddy = end[1] - cur[1], d = Math.Sqrt(ddx * ddx + ddy * ddy);
                        if (d < 1e-9) break;
                        // t is the largest distance toward the end that keeps the move within fw -
                        // stride across and fh - stride down; heading along (1,0), t is fw -
                        // stride. nSpan then becomes total.
                        double t = Math.Min((fw - stride) / Math.Max(1e-9, Math.Abs(ddx) / d), (fh - stride) / Math.Max(1e-9, Math.Abs(ddy) / d));
                        nxt = new[] { cur[0] + ddx / d * t, cur[1] + ddy / d * t };
                        nSpan = total;
                    }
                    W.Add(new[] { nxt[0], nxt[1], nSpan });
                }
            }

            // Walk positions back in the site frame.
            var walk = new List<double[]>();
            // Rotates back by +UcsAngle, keeping each position's span as the third entry.
            foreach (var w in W) walk.Add(new[] { w[0] * ca - w[1] * sa, w[0] * sa + w[1] * ca, w[2] });

            // ONE leg: the road itself.
            var legs = new List<Leg> { new Leg { A = 0, B = pts.Count - 1, T0 = 0, T1 = total, K0 = 0, N = walk.Count } };
            return new Road { Segs = segs, Pts = pts, Legs = legs, Walk = walk };
        }
    }
}
