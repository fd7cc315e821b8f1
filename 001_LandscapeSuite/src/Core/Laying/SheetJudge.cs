/*
 * Turns one read drawing into a sorted, numbered list of print-check rows. Judge picks the sheet
 * layouts and their printing plan viewports and records each sheet's facts. For each layout it
 * then either reuses cached rows or runs JudgeWindow on every viewport, followed by SheetChecks
 * for the page setup and the viewports and PaperRows for what is drawn on the paper itself. Model
 * pieces and tags that no window showed are judged again on the model through ModelVp, and Finish
 * drops the rows left alone, sorts the rest and numbers them per sheet. Marks, Caption, KindOrder
 * and ChipWord turn finished rows into page marks, captions, an order and chip names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    // Judges how a drawing's sheets will print: each viewport's drawing is
    // measured on the paper it lands on, each sheet's own setup is checked,
    // and what fails becomes a row.
    public static class SheetJudge
    {
        /// <summary>
        /// Every number that goes into a key, signature or sentence is formatted with the invariant
        /// culture, so keys built on one machine match those built on another whatever its locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// A finding before grouping. P is the piece, Mm a measured paper value (text height, hatch
        /// share, pen weight or shortest dash), and Ink an ink value or pattern length. Look is the
        /// text that groups like findings into one row, and Name is the words the row shows.
        /// </summary>
        sealed class Cand
        {
            public PaperPrim P;
            public double Mm, Ink;
            public string Look = "", Name = "";
        }

        /// <summary>
        /// Used as the sheet name of rows judged on the model; Finish replaces the fixes of such
        /// rows with the single "notpaper" fix.
        /// </summary>
        public const string NotOnSheet = "Not on Any Sheet";
        public const string NoSheet    = "No Sheet Yet";
        /// <summary>
        /// The viewport word PaperRows gives to rows found on a layout's own paper.
        /// </summary>
        public const string ItsPaper   = "Its Paper";


        // ================ The Rules' words ================

        public static string Mm(double v) { return v.ToString(v < 10 ? "0.##" : "0.#", Inv) + " mm"; }
        /// <summary>
        /// Counts with the right noun: N(1, "tag", "tags") gives "1 tag" and N(3, "tag", "tags")
        /// gives "3 tags".
        /// </summary>
        static string N(int n, string one, string many) { return n.ToString(Inv) + " " + (n == 1 ? one : many); }
        /// <summary>
        /// A scale denominator in words with the same rounding as Mm: 50 gives "1:50" and 2.5 gives
        /// "1:2.5".
        /// </summary>
        static string Den(double d)
        {
            return "1:" + d.ToString(d < 10 ? "0.##" : "0.#", Inv);
        }

        // ================ The drawing, judged ================

        // A tag sized for a scale more than this share off the viewport's is
        // sized for another scale; scale fixes also round up in this step.
        public const double SizedShare = 0.25;

        // A line thinner than this is lost on the print.
        public const double ThinMm    = 0.13;
        public const double MaskInkPct = 15;
        // The share of a text's box a hatch must cover before a mask is asked for.
        public const double MaskShare  = 0.20;
        // A symbol this small reads as a dot.
        public const double SymbolMm  = 2;
        // A dash shorter than this on the paper does not show.
        public const double DashMm    = 0.5;

        // A colour inked less than this prints near white.
        public const double NearWhitePct   = 15;
        // A scale this close to a standard one is that scale.
        public const double ScaleOffShare = 0.001;

        // Two texts overlapping by more than this on the paper lie on each other.
        public const double TextOverMm = 0.3;
        // Two viewports overlapping by more than this on the paper are flagged.
        public const double VpOverMm   = 5;

        // ================ The whole drawing ================

        // Judges every sheet of the drawing. limitsOf gives the limits for a
        // viewport type; a cache, when given, reuses the rows of a layout
        // whose signature has not changed and that no dirty area touches.
        public static SheetResult Judge(SheetRead r, Func<SheetType, PaperLimits> limitsOf = null,
            SheetCache cache = null)
        {
            // A null read gives back an empty result with an empty path instead of failing.
            var res = new SheetResult { Path = r != null ? (r.Path ?? "") : "" };
            if (r == null) return res;
            // Limits for a viewport type. A null limitsOf, one that throws, or one that answers
            // null all fall back to PaperLimits.Default(t), so a bad callback never stops the
            // judging.
            Func<SheetType, PaperLimits> L = t =>
            {
                PaperLimits got = null;
                try { got = limitsOf != null ? limitsOf(t) : null; }
                catch { got = null; }
                return got ?? PaperLimits.Default(t);
            };
            // A null model list counts as empty, and null pieces are dropped once here so no later
            // step has to check for them.
            var model = (r.Model ?? new List<PaperPrim>()).Where(p => p != null).ToList();
            // A grid index over the model pieces. Each window queries it with the bounds of its
            // model outline to get candidates, and InWindow then does the exact test.
            var index = new PaperIndex(model, CellFor(r));
            // Handles of the tags. A piece whose Source is in this set belongs to a tag, which
            // TagRows judges, so the text, line and near-white rules skip it. Matching ignores
            // case.
            var tagHandles = new HashSet<string>((r.Tags ?? new List<TagSpacing.Tag>())
                .Where(t => t != null && !string.IsNullOrEmpty(t.Handle)).Select(t => t.Handle),
                StringComparer.OrdinalIgnoreCase);
            // Sheets are taken in tab order, and AddSheet appends them in this order, so this is
            // the order Finish sorts sheets by.
            var sheets = r.Layouts.Where(x => x != null && x.IsSheet).OrderBy(x => x.Tab).ToList();
            // A window is a viewport that prints: on, plan, on a printing layer, with a positive
            // scale and a clip of at least three points. The same filter is used again per layout
            // and in Facts.
            var windows = new List<KeyValuePair<SheetLayout, SheetVp>>();
            foreach (var lo in sheets)
                foreach (var vp in lo.Vps)
                    if (vp != null && vp.On && vp.Plan && vp.LayerPrints && vp.CustomScale > 0 && vp.Clip.Count >= 3)
                        windows.Add(new KeyValuePair<SheetLayout, SheetVp>(lo, vp));
            // Facts run before any rule, so res.Info is filled even when there is no window to
            // judge.
            Facts(res, r, sheets, model);
            bool anySheet = sheets.Count > 0;
            // With no sheet or no printing window nothing can be judged through viewports. The
            // model is judged only when other drawings show it, and each sheet still gets its own
            // checks.
            if (!anySheet || windows.Count == 0)
            {
                res.NoSheet = !anySheet;
                // Without a positive model scale the model is not judged at all. The no-scale note
                // is raised only when other drawings show this one.
                if (!(r.ModelDen > 0))
                {
                    if (r.ShownElsewhere.Count > 0)
                        res.NoScale = "This drawing has no plot scale: set it in Drawings ▸ this drawing ▸ Set Up Once ▸ Scale; the paper is not guessed.";
                }
                else if (r.ShownElsewhere.Count > 0)
                {
                    // Shown through other drawings' sheets: only what none of
                    // them shows is judged here, on the model.
                    res.NoSheet = false;
                    // ShownBy names are compared case-insensitively; the first four are listed,
                    // and "…" is added when there are more.
                    var by = r.ShownBy.Distinct(StringComparer.OrdinalIgnoreCase);
                    res.Note = "Judged through " + string.Join(", ", by.Take(4).ToArray())
                        + (by.Count() > 4 ? " …" : "") + ": their sheets list what they show";
                    // A model point counts as seen when it lies inside any other drawing's window
                    // outline that has at least three points.
                    Func<LayPt, bool> seen = p => r.ShownElsewhere.Any(w => w != null && w.Length >= 3 && LayMath.Inside(w, p));
                    // Only pieces whose middle no other drawing shows, and that lie outside every
                    // not-for-paper area, are judged here.
                    var rest = model.Where(p => !seen(Mid(p)) && !NotForPaper(r, Mid(p))).ToList();
                    // Tag indices into r.Tags whose middle can be found and that no other drawing
                    // shows. They are passed as onlyTags, so TagRows names no other tag.
                    var tags = Enumerable.Range(0, r.Tags.Count).Where(i =>
                    {
                        LayPt c;
                        return r.Tags[i] != null && TagMid(r.Tags[i], out c) && !seen(c);
                    }).ToList();
                    // A null layout makes JudgeWindow treat the window as the model: annotative
                    // pieces are all measured and the rows are greyed.
                    var rows = JudgeWindow(r, null, ModelVp(r), rest, null, L(SheetType.Plan), tagHandles,
                        NotOnSheet, NotOnSheet, true, tags);
                    // NotOnSheet is listed as a sheet only when the model pass raised rows.
                    if (rows.Count > 0)
                    {
                        res.Sheets.Add(NotOnSheet);
                        res.SheetWords[NotOnSheet] = NotOnSheet;
                        res.Rows.AddRange(rows);
                    }
                }
                // Sheets without a printing window are still listed and still get their
                // page-setup, viewport and paper rows.
                foreach (var lo in sheets)
                {
                    AddSheet(res, lo);
                    res.Rows.AddRange(SheetChecks(r, lo, model, index, L));
                    res.Rows.AddRange(PaperRows(r, lo, L(SheetType.Plan), tagHandles));
                }
                return Finish(res, r);
            }

            // shown collects every model piece that any window put inside its outline, frozen or
            // not; tagShown collects tag indices. Whatever stays out of both is judged on the
            // model at the end.
            var shown = new HashSet<PaperPrim>();
            var tagShown = new HashSet<int>();
            // Names of the layouts judged in this run, used afterwards to drop cache entries of
            // layouts that are gone.
            var seenLayouts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each window, taken back into every resolved Xref's own model.
            foreach (var w in windows)
                foreach (var x in r.Xrefs)
                {
                    // Only resolved Xrefs with a path get window outlines. Each window's model
                    // outline is taken through the inverse of x.M into that Xref's coordinates and
                    // stored per Xref path, together with the names of the sheets that show it.
                    if (x == null || !x.Resolved || string.IsNullOrEmpty(x.Path)) continue;
                    var back = x.M.Inverse();
                    var patch = w.Value.Patch().Select(pt => back.Apply(pt)).ToArray();
                    List<LayPt[]> list;
                    if (!res.Windows.TryGetValue(x.Path, out list))
                        res.Windows[x.Path] = list = new List<LayPt[]>();
                    list.Add(patch);
                    HashSet<string> names;
                    if (!res.WindowSheets.TryGetValue(x.Path, out names))
                        res.WindowSheets[x.Path] = names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    names.Add(w.Key.Name);
                }
            foreach (var lo in sheets)
            {
                AddSheet(res, lo);
                seenLayouts.Add(lo.Name);
                // The signature is built only when a cache is given, since building it walks every
                // paper piece and viewport.
                string sig = cache == null ? null : LayoutSig(r, lo, L);
                SheetCache.Entry kept;
                // A layout is reused only when its signature is unchanged and no dirty box touches
                // one of its windows. Its rows, shown pieces and tag handles are then restored
                // without judging.
                if (cache != null && cache.Layouts.TryGetValue(lo.Name, out kept) && kept.Sig == sig && !DirtyIn(cache, lo))
                {
                    res.Rows.AddRange(kept.Rows);
                    foreach (var p in kept.Shown) shown.Add(p);
                    // Cached tags are stored as handles and matched back to indices here, so a tag
                    // without a handle is never restored as shown.
                    for (int i = 0; i < r.Tags.Count; i++)
                        if (r.Tags[i] != null && r.Tags[i].Handle != null && kept.Tags.Contains(r.Tags[i].Handle))
                            tagShown.Add(i);
                    cache.Reused++;
                }
                else
                {
                    var rows = new List<SheetRow>();
                    var seenHere = new HashSet<PaperPrim>();
                    var tagsHere = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Viewports of this sheet already judged. A piece whose paper middle falls
                    // inside an earlier one's clip is judged only there, so a piece is not
                    // reported twice on one sheet.
                    var earlier = new List<SheetVp>();
                    foreach (var vp in lo.Vps)
                    {
                        // The same filter as the windows list, applied again because this loop
                        // walks every viewport of the layout.
                        if (vp == null || !vp.On || !vp.Plan || !vp.LayerPrints
                            || !(vp.CustomScale > 0) || vp.Clip.Count < 3) continue;
                        double x0, y0, x1, y1;
                        // The index is queried with the bounds of the window's model outline;
                        // InWindow then drops candidates that only share the box.
                        LayMath.Bounds(vp.Patch(), out x0, out y0, out x1, out y1);
                        var prims = new List<PaperPrim>();
                        foreach (var p in index.Query(x0, y0, x1, y1))
                        {
                            if (!InWindow(vp, p)) continue;
                            // The piece is marked seen before the frozen check, so a piece on a
                            // frozen layer still counts as shown and is not judged again on the
                            // model.
                            seenHere.Add(p);
                            if (vp.Frozen.Contains(p.Layer ?? "")) continue;
                            // What an earlier window of the sheet already covers is judged there.
                            var q = vp.ToPaper(Mid(p));
                            if (!earlier.Any(e => e.Clip.Count >= 3 && LayMath.Inside(e.Clip, q)))
                                prims.Add(p);
                        }
                        // Tags this window shows are marked shown for the model pass and stored by
                        // handle for the cache entry. JudgeWindow gets onlyTags as null, and
                        // TagRows then picks this window's tags itself.
                        for (int i = 0; i < r.Tags.Count; i++)
                        {
                            var t = r.Tags[i];
                            LayPt c;
                            if (t != null && TagMid(t, out c) && vp.Shows(c))
                            {
                                tagShown.Add(i);
                                if (t.Handle != null) tagsHere.Add(t.Handle);
                            }
                        }
                        // Limits follow the viewport's type. Layout rows are not greyed, apart
                        // from those NewRow greys for others' Xrefs.
                        rows.AddRange(JudgeWindow(r, lo, vp, prims, earlier, L(vp.Type), tagHandles,
                            lo.Name, lo.Words, false, null));
                        // The viewport is added only after it has been judged, so it never
                        // excludes its own pieces.
                        earlier.Add(vp);
                    }
                    // The sheet checks and paper rows are part of the cached rows, so a reused
                    // layout brings them back too.
                    rows.AddRange(SheetChecks(r, lo, model, index, L));
                    rows.AddRange(PaperRows(r, lo, L(SheetType.Plan), tagHandles));
                    res.Rows.AddRange(rows);
                    foreach (var p in seenHere) shown.Add(p);
                    if (cache != null)
                    {
                        // The entry replaces any older one for the name and holds the rows of this
                        // run as they are.
                        cache.Layouts[lo.Name] = new SheetCache.Entry { Sig = sig, Rows = rows, Shown = seenHere, Tags = tagsHere };
                        cache.Judged++;
                    }
                }
            }
            if (cache != null)
            {
                // The stale names are copied with ToList first, because the dictionary cannot be
                // changed while its keys are being enumerated.
                foreach (var gone in cache.Layouts.Keys.Where(k => !seenLayouts.Contains(k)).ToList())
                    cache.Layouts.Remove(gone);
                // Dirty boxes are cleared only after every layout has been tested against them.
                cache.Dirty.Clear();
            }
            // What no sheet shows is judged on the model.
            if (r.ModelDen > 0)
            {
                // Unlike the shown-elsewhere branch, pieces of Xrefs are left out here, as are
                // pieces inside not-for-paper areas.
                var rest = model.Where(p => !shown.Contains(p) && string.IsNullOrEmpty(p.Xref)
                    && !NotForPaper(r, Mid(p))).ToList();
                // A tag whose index lies past the end of TagXref, or whose TagXref entry is empty,
                // belongs to the drawing itself and is judged.
                var tags = Enumerable.Range(0, r.Tags.Count).Where(i => !tagShown.Contains(i)
                    && (i >= r.TagXref.Count || string.IsNullOrEmpty(r.TagXref[i]))).ToList();
                var rows = JudgeWindow(r, null, ModelVp(r), rest, null, L(SheetType.Plan), tagHandles,
                    NotOnSheet, NotOnSheet, true, tags);
                if (rows.Count > 0)
                {
                    res.Sheets.Add(NotOnSheet);
                    res.SheetWords[NotOnSheet] = NotOnSheet;
                    res.Rows.AddRange(rows);
                }
            }
            return Finish(res, r);
        }

        // Everything a layout's rows depend on, so a cached layout is judged
        // again only when one of them changes.
        public static string LayoutSig(SheetRead r, SheetLayout lo, Func<SheetType, PaperLimits> L)
        {
            // The "R" format round-trips each double, so any change in a scale or size changes the
            // string and the layout is judged again.
            var sb = new StringBuilder();
            sb.Append(lo.Name).Append('|').Append(lo.StyleSheet).Append('|').Append(lo.PlotStyles)
                .Append('|').Append(r.ModelDen.ToString("R", Inv)).Append('|').Append(r.Mm.ToString("R", Inv))
                .Append('|').Append(r.TagGapMm.ToString("R", Inv)).Append(r.TagCorridorMm.ToString("R", Inv))
                .Append('|').Append(r.Left.Count).Append('|').Append(r.Scales.Count).Append('|').Append(r.OfficeCtb);
            // Each Xref's name and its resolved state (+ or -), so loading or losing an Xref
            // judges the layout again.
            foreach (var x in r.Xrefs) sb.Append(x.Name).Append(x.Resolved ? '+' : '-');
            // Others' drawings are sorted before they are appended, so the same set in another
            // order gives the same signature.
            foreach (var name in r.Theirs.OrderBy(x => x)) sb.Append('!').Append(name);
            double sum = 0;
            // The paper pieces are folded into a count and a weighted sum instead of being listed
            // one by one. Moving a piece one unit in x adds 1 + 7 = 8 to the sum, and one unit in
            // y adds 3 + 11 = 14.
            foreach (var p in lo.Paper)
                sum += p.X0 + p.Y0 * 3 + p.X1 * 7 + p.Y1 * 11 + p.Height + p.WeightMm;
            sb.Append('|').Append(lo.Paper.Count).Append(':').Append(sum.ToString("R", Inv));
            foreach (var vp in lo.Vps)
            {
                sb.Append('#').Append(vp.Handle).Append(',').Append(vp.CustomScale.ToString("R", Inv))
                    .Append(',').Append(vp.TwistRad.ToString("R", Inv))
                    .Append(',').Append(vp.ModelCentre).Append(',').Append(vp.PaperCentre)
                    .Append(',').Append(vp.On).Append(vp.Plan).Append(vp.Locked).Append(vp.LayerPrints)
                    .Append(',').Append(vp.AnnoScale.ToString("R", Inv))
                    .Append(',').Append((int)vp.Type).Append(vp.AskEnlargement);
                // Every clip point is appended, so reshaping a viewport's window changes the
                // signature.
                foreach (var c in vp.Clip) sb.Append(c).Append(';');
                // Frozen and greyed layer names are sorted, so their order does not matter.
                foreach (var f in vp.Frozen.OrderBy(x => x)) sb.Append('f').Append(f);
                foreach (var g in vp.Greyed.OrderBy(x => x)) sb.Append('g').Append(g);
                // The limits of each viewport's type are part of the signature, so changing a
                // limit judges the layout again.
                var lim = L(vp.Type);
                sb.Append('L').Append(lim.TextMm).Append(',').Append(lim.GreyMm).Append(',').Append(lim.MergeMm);
            }
            return sb.ToString();
        }

        // Whether a changed area of the model touches any window of the layout.
        static bool DirtyIn(SheetCache cache, SheetLayout lo)
        {
            // With no dirty box, the layout is untouched.
            if (cache.Dirty.Count == 0) return false;
            foreach (var vp in lo.Vps)
            {
                // Viewports without a clip or a positive scale have no model outline to test.
                if (vp == null || vp.Clip.Count < 3 || !(vp.CustomScale > 0)) continue;
                double x0, y0, x1, y1;
                LayMath.Bounds(vp.Patch(), out x0, out y0, out x1, out y1);
                // Dirty boxes are [x0, y0, x1, y1]. The comparisons are negated, so boxes that
                // only touch count as overlapping, and so does a box with a NaN bound. For
                // example, a window from 0 to 10 in x and a dirty box from 10 to 12 touch.
                foreach (var d in cache.Dirty)
                    if (d != null && d.Length >= 4 && !(d[2] < x0) && !(d[0] > x1)
                        && !(d[3] < y0) && !(d[1] > y1))
                        return true;
            }
            return false;
        }

        static void AddSheet(SheetResult res, SheetLayout lo)
        {
            // A name already listed is not added twice. The first layout of a name keeps its
            // words.
            if (res.Sheets.Contains(lo.Name)) return;
            res.Sheets.Add(lo.Name);
            res.SheetWords[lo.Name] = lo.Words;
        }

        // ================ The sheets' facts ================

        // What is known about every sheet before any rule: its paper, the
        // scale of its largest window, and which drawings each window shows
        // and over what patch.
        public static void Facts(SheetResult res, SheetRead r,
            IList<SheetLayout> sheets, IList<PaperPrim> model)
        {
            // HasInfo is set and Info cleared before the null checks, so even a null read leaves
            // an empty list that is marked as present.
            res.HasInfo = true; res.Info.Clear();
            if (r == null || sheets == null) return;
            // Each drawing's footprint in the model, keyed by its Xref name
            // ("" for the drawing itself).
            var footprint = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            // One union box per drawing: each piece widens the box of its Xref name, and pieces of
            // the drawing itself widen the box under "".
            if (model != null)
                foreach (var p in model)
                {
                    // Pieces with NaN coordinates or inverted boxes would spoil the union, so they
                    // are skipped.
                    if (p == null || double.IsNaN(p.X0) || double.IsNaN(p.Y1)) continue;
                    if (p.X1 < p.X0 || p.Y1 < p.Y0) continue;
                    var key = p.Xref ?? "";
                    double[] f;
                    if (!footprint.TryGetValue(key, out f))
                        footprint[key] = new[] { p.X0, p.Y0, p.X1, p.Y1 };
                    else
                    {
                        f[0] = Math.Min(f[0], p.X0); f[1] = Math.Min(f[1], p.Y0);
                        f[2] = Math.Max(f[2], p.X1); f[3] = Math.Max(f[3], p.Y1);
                    }
                }
            foreach (var lo in sheets)
            {
                if (lo == null) continue;
                var s = new SheetInfo {
                    Name = lo.Name ?? "", Words = lo.Words, Tab = lo.Tab,
                    PaperW = lo.PaperW, PaperH = lo.PaperH,
                    Paper = PaperSheets.PaperName(lo.Media, lo.PaperW, lo.PaperH) ?? ""
                };
                // The sheet's Den is taken from its largest printing window, first by WidthMm
                // times HeightMm, then by its clip's bounds when that area is not positive. For
                // windows of 100×80 and 200×50 the areas are 8000 and 10000, so the second one
                // wins; on a tie the first one stays.
                double best = -1;
                foreach (var vp in lo.Vps)
                {
                    if (vp == null || !vp.On || !vp.Plan || !vp.LayerPrints
                        || !(vp.CustomScale > 0) || vp.Clip.Count < 3) continue;
                    var area = vp.WidthMm * vp.HeightMm;
                    if (!(area > 0))
                    {
                        double ax0, ay0, ax1, ay1;
                        LayMath.Bounds(vp.Clip, out ax0, out ay0, out ax1, out ay1);
                        area = (ax1 - ax0) * (ay1 - ay0);
                    }
                    if (area > best) { best = area; s.Den = vp.Den; }
                    // Which drawings this window shows, and over what patch
                    // of each; others' Xrefs are left out.
                    foreach (var fp in footprint)
                    {
                        string path;
                        // The drawing itself is filed under r.Path. An Xref is filed under its
                        // XrefPaths entry and is skipped when it is one of theirs or has no path.
                        if (fp.Key.Length == 0) path = r.Path;
                        else if (r.Theirs.Contains(fp.Key)
                            || !r.XrefPaths.TryGetValue(fp.Key, out path)) continue;
                        if (string.IsNullOrEmpty(path)) continue;
                        // The drawing's footprint box is clipped to this window on the paper, and
                        // a window that shows none of it adds nothing.
                        var around = PatchOn(vp, fp.Value);
                        if (around.Count == 0) continue;
                        var got = s.ShowsOf(path, true);
                        foreach (var a in around) got.Patches.Add(a);
                    }
                    // An unresolved Xref is shown where its insertion point lies.
                    foreach (var x in r.Xrefs)
                    {
                        // An unresolved Xref has no pieces, so its insertion point alone decides
                        // whether this window shows it. Others' Xrefs are left out.
                        if (x == null || x.Resolved || string.IsNullOrEmpty(x.Path)) continue;
                        if (r.Theirs.Contains(x.Name ?? "")) continue;
                        if (vp.Shows(x.At)) s.ShowsOf(x.Path, true);
                    }
                }
                res.Info.Add(s);
            }
        }

        // The part of a viewport's window that shows a model box: the box
        // taken onto the paper and clipped by the window, in paper units.
        public static List<LayPt[]> PatchOn(SheetVp vp, double[] box)
        {
            var res = new List<LayPt[]>();
            // A null viewport or box, a box of fewer than four numbers, or a clip of fewer than
            // three points gives an empty list.
            if (vp == null || box == null || box.Length < 4 || vp.Clip.Count < 3) return res;
            double w = Math.Abs(box[2] - box[0]), h = Math.Abs(box[3] - box[1]);
            // Only a box with neither width nor height is dropped; a box that is flat in one
            // direction still goes through.
            if (!(w > 0) && !(h > 0)) return res;
            // The corners are taken onto the paper in turn around the box, so they stay one loop
            // even when the viewport is twisted.
            var quad = new List<LayPt> { vp.ToPaper(new LayPt(box[0], box[1])),
                vp.ToPaper(new LayPt(box[2], box[1])), vp.ToPaper(new LayPt(box[2], box[3])),
                vp.ToPaper(new LayPt(box[0], box[3])) };
            // The quad is wrapped as a list of loops because PaperClip.Intersect takes loops.
            // Pieces of fewer than three points are dropped.
            var reversed = new List<IList<LayPt>> { quad };
            foreach (var piece in PaperClip.Intersect(reversed, vp.Clip))
                if (piece != null && piece.Count >= 3) res.Add(piece.ToArray());
            return res;
        }

        // ================ The ruler, and the chips ================

        // The grid cell of the model's index.
        static double CellFor(SheetRead r)
        {
            // Missing scale values fall back to 1:100 and 1. With a denominator of 100 and Mm of 1
            // the cell is 170 × 100 / 1 = 17000 model units.
            double den = r.ModelDen > 0 ? r.ModelDen : 100, mm = r.Mm > 0 ? r.Mm : 1;
            return 170 * den / mm;
        }

        // A viewport standing for the model itself, at the drawing's own scale.
        public static SheetVp ModelVp(SheetRead r)
        {
            // CustomScale is Mm over the denominator: 1:200 with Mm 1 gives 0.005. Index 0 makes
            // Finish sort its rows after the numbered viewports.
            double den = r.ModelDen > 0 ? r.ModelDen : 100, mm = r.Mm > 0 ? r.Mm : 1;
            return new SheetVp { Index = 0, CustomScale = mm / den, MmPerPaperUnit = 1,
                Den = den, Type = SheetType.Plan, AnnoScale = 0 };
        }

        static LayPt Mid(PaperPrim p)
        {
            // A text is placed at its insertion point; any other piece at the centre of its box.
            if (p.Kind == PaperKind.Text) return p.At;
            return new LayPt((p.X0 + p.X1) / 2, (p.Y0 + p.Y1) / 2);
        }
        /// <summary>
        /// The middle of the tag's quad, whose eight numbers are four x,y pairs: (0,0,4,0,4,2,0,2)
        /// gives (2,1). Without a quad the arrow point is used. A tag with neither gives false and
        /// (0,0).
        /// </summary>
        static bool TagMid(TagSpacing.Tag t, out LayPt c)
        {
            c = new LayPt(0, 0);
            var q = t.Quad;
            if (q != null && q.Length >= 8)
            { c = new LayPt((q[0] + q[2] + q[4] + q[6]) / 4, (q[1] + q[3] + q[5] + q[7]) / 4); return true; }
            if (t.HasArrow) { c = new LayPt(t.Ax, t.Ay); return true; }
            return false;
        }

        // Whether a piece shows in a viewport's window: its middle, or for a
        // hatch any of its first vertices, or the window's centre inside it.
        public static bool InWindow(SheetVp vp, PaperPrim p)
        {
            // A viewport without a clip outline counts every piece as inside.
            if (vp.Clip.Count < 3) return true;
            if (vp.Shows(Mid(p))) return true;
            // A large hatch can cover a window while its middle lies outside, so its vertices are
            // also tested, up to 257 of them across all loops.
            if (p.Kind == PaperKind.Hatch && p.Loops != null)
            {
                int seen = 0;
                foreach (var l in p.Loops)
                {
                    foreach (var v in l)
                    { if (vp.Shows(v)) return true; if (++seen > 256) break; }
                    if (seen > 256) break;
                }
                // The window's paper centre is taken into the model through vp.Layer2.FromPaper. A
                // first loop that holds it counts as shown, which catches a hatch that covers the
                // whole window with no vertex inside.
                var c = vp.Layer2.FromPaper(vp.PaperCentre);
                if (p.Loops.Count > 0 && LayMath.Inside(p.Loops[0], c)) return true;
            }
            return false;
        }

        // Whether a point lies in one of the drawing's areas not meant for paper.
        static bool NotForPaper(SheetRead r, LayPt p)
        {
            // Boxes of fewer than four numbers are ignored, and points on a box's edge count as
            // inside.
            return r.NotForPaper.Any(b => b != null && b.Length >= 4
                && p.X >= b[0] && p.X <= b[2] && p.Y >= b[1] && p.Y <= b[3]);
        }

        // ================ Rows for one window ================

        // onlyTags: the tag indices a tag row may name; null means every tag.
        static List<SheetRow> JudgeWindow(SheetRead r, SheetLayout lo, SheetVp vp,
            List<PaperPrim> prims, List<SheetVp> earlier, PaperLimits lim,
            HashSet<string> tagHandles, string sheet, string sheetWords, bool grey,
            List<int> onlyTags = null)
        {
            // cell turns model units into paper mm at this viewport's scale. Zero, negative or NaN
            // gives no rows at all.
            var rows = new List<SheetRow>();
            double cell = vp.PaperMmPerUnit;
            if (!(cell > 0)) return rows;
            bool model = lo == null;
            // On the model the rows read "the model"; on a layout they use the viewport's label.
            string vpWords = model ? (sheet == NotOnSheet ? "the model" : "the model")
                                   : vp.Label;

            // Findings are grouped by kind, Look and Xref, and each group becomes one row through
            // RowOf, which reads the kind back from the number before the first '|'.
            var grp = new Dictionary<string, List<Cand>>(StringComparer.Ordinal);
            Action<SheetKind, Cand> add = (k, c) =>
            {
                // The Xref is part of the key, so pieces of different drawings never share a row;
                // a null Xref joins as "".
                var key = ((int)k).ToString(Inv) + "|" + c.Look + "|" + c.P.Xref;
                List<Cand> l;
                if (!grp.TryGetValue(key, out l)) grp[key] = l = new List<Cand>();
                l.Add(c);
            };
            bool annotative = false;
            var shown = new List<PaperPrim>();
            var ownTexts = new List<PaperPrim>();
            // Every hatch with line families, together with its ink share, whether or not it
            // prints grey; the text-over-hatch check reads them all.
            var layered = new List<KeyValuePair<PaperPrim, double>>();

            foreach (var p in prims)
            {
                // Masks raise no rows of their own; they are looked up later as covers between a
                // hatch and a text.
                if (p == null || p.Mask) continue;
                bool wantedHere = !string.IsNullOrEmpty(p.Source)
                    && tagHandles.Contains(p.Source);
                // Pieces marked Foreign are still measured, and their texts still count for
                // overlaps, but they raise no rows of their own.
                bool body = !p.Foreign;
                // An annotative piece prints only at the scales it carries;
                // on a layout it is measured only where one of them is the
                // viewport's.
                double at = 1;
                if (p.AnnoScales != null && p.AnnoScales.Length > 0)
                {
                    annotative = true;
                    if (!model)
                    {
                        // On a layout an annotative piece is skipped entirely when the viewport
                        // has no annotation scale, or when none of its scales is within 1e-6
                        // (relative, or absolute below 1) of it. On the model every annotative
                        // piece is measured.
                        if (!(vp.AnnoScale > 0)) continue;
                        if (!p.AnnoScales.Any(s => Math.Abs(s - vp.AnnoScale)
                            <= 1e-6 * Math.Max(1, vp.AnnoScale))) continue;
                    }
                }
                if (p.Kind == PaperKind.Text)
                {
                    // The smallest run of a text is what is measured.
                    double h = p.SmallRunH > 0 && p.SmallRunH < p.Height ? p.SmallRunH : p.Height;
                    // On a layout an annotative text prints at its paper height over the
                    // annotation scale, times cell, cut by the run's share of the height. For
                    // example, 2.5 / 0.02 × 0.02 gives 2.5 mm, and 1.25 mm for a run of half
                    // height. Other texts are height times cell: 250 units at 0.01 give 2.5 mm.
                    double mm = p.AnnoScales != null && p.AnnoPaperH > 0 && vp.AnnoScale > 0 && !model
                        ? p.AnnoPaperH / vp.AnnoScale * cell * (h / Math.Max(1e-12, p.Height))
                        : h * cell * at;
                    if (!wantedHere)
                    { shown.Add(p); if (body) ownTexts.Add(p); }
                    // Zero heights are skipped. The Look joins the layer, the height rounded to
                    // 0.01 mm and a dimension flag, so texts on one layer printing at one size
                    // make one row.
                    if (!wantedHere && body && mm > 0 && mm < lim.TextMm - 1e-6)
                    {
                        add(SheetKind.SmallText, new Cand {
                            P = p, Mm = mm,
                            Look = (p.Layer ?? "") + "|" + Math.Round(mm, 2).ToString(Inv)
                                   + (p.InDimension ? "|dim" : ""),
                            Name = p.Layer ?? ""
                        });
                    }
                }
                else if (p.Kind == PaperKind.Hatch && p.Families != null && p.Families.Count > 0)
                {
                    double share, ink;
                    // InkRule.Grey tells whether the hatch prints as tone at this scale and pen,
                    // and gives back the share and ink that the row later shows.
                    bool tones = InkRule.Grey(p.Families, cell, Pen(p), lim.GreyMm, lim.InkPct,
                        out share, out ink);
                    layered.Add(new KeyValuePair<PaperPrim, double>(p, ink));
                    // A hatch is allowed to print grey when the limits allow grey, or on a layout
                    // when its layer is greyed in this viewport.
                    bool okAtLimit = lim.GreyAllowed
                        || (!model && vp.Greyed.Contains(p.Layer ?? ""));
                    if (tones && !okAtLimit && body)
                    {
                        // A hatch is named by its item, or else by its pattern (or "A hatch") and
                        // its layer.
                        var name = !string.IsNullOrEmpty(p.Item) ? p.Item
                            : (string.IsNullOrEmpty(p.Pattern) ? "A hatch" : p.Pattern) + " on " + p.Layer;
                        add(SheetKind.GreyHatch, new Cand {
                            P = p, Mm = share, Ink = ink,
                            Look = (p.Laid ? "laid|" : "") + p.ItemId + "|" + p.Pattern + "|"
                                   + Math.Round(p.PatScale, 6).ToString(Inv) + "|" + p.Layer,
                            Name = name
                        });
                    }
                }
                else if (p.Kind == PaperKind.Line && body && !wantedHere)
                {
                    // Only a positive weight under ThinMm counts; the weight rounded to 0.001 mm
                    // is part of the Look, so every line in a group has the same weight.
                    if (p.WeightMm > 0 && p.WeightMm < ThinMm - 1e-9)
                        add(SheetKind.ThinLine, new Cand {
                            P = p, Mm = p.WeightMm,
                            Look = (p.Layer ?? "") + "|" + Math.Round(p.WeightMm, 3).ToString(Inv),
                            Name = p.Layer ?? ""
                        });
                    // A dash too short to show, or a pattern longer than the
                    // whole line, prints solid.
                    if (p.Dashes != null && p.Dashes.Length > 0)
                    {
                        double mmShort, mmLen;
                        DashOnPaper(r, model, vp, p, out mmShort, out mmLen);
                        double linePaper = LineLengthMm(p, cell);
                        // For example, a shortest dash of 0.3 mm raises the row, and so does a 40
                        // mm pattern on a 25 mm line. A line whose length cannot be found skips
                        // the pattern test.
                        if ((mmShort > 0 && mmShort < DashMm - 1e-9)
                            || (mmLen > 0 && linePaper > 0 && mmLen > linePaper))
                            add(SheetKind.SmallDashes, new Cand {
                                P = p, Mm = mmShort, Ink = mmLen,
                                Look = p.Layer ?? "", Name = p.Layer ?? ""
                            });
                    }
                }
                // Near white: a solid fill is not judged for its colour.
                if (p.Kind == PaperKind.Fill) continue;
                // A colour under NearWhitePct percent ink is flagged. Yellow, 0xFFFF00, has a
                // luminance of (0.3 × 255 + 0.59 × 255) / 255 = 0.89, which is 11 % ink, so it is
                // flagged.
                if (!wantedHere && body && InkPct(p.Rgb) < NearWhitePct - 1e-9)
                    add(SheetKind.NearWhite, new Cand {
                        P = p, Ink = InkPct(p.Rgb),
                        Look = p.Layer + "|" + p.Rgb.ToString(Inv), Name = p.Layer ?? ""
                    });
            }

            // Text over a hatch with no mask: the hatch is drawn before the
            // text, so its strokes go over the letters unless a mask drawn
            // between them covers the text.
            foreach (var t in ownTexts)
            {
                // A text with its own mask is skipped.
                if (t.Masked) continue;
                var tb = Corners(t);
                foreach (var h in layered)
                {
                    // The hatch's ink is a share from 0 to 1, so it is turned into a percent
                    // before being compared with NearWhitePct.
                    if (h.Value * 100 < NearWhitePct - 1e-9) continue;
                    // A hatch drawn after the text has a higher Order and is left out; only
                    // hatches drawn earlier count.
                    if (h.Key.Order > t.Order) continue;
                    // A cheap test of the boxes rules out hatches far from the text before the
                    // sampling in ShareInside.
                    if (h.Key.X1 < t.X0 || h.Key.X0 > t.X1
                        || h.Key.Y1 < t.Y0 || h.Key.Y0 > t.Y1) continue;
                    // With 15 samples, 3 inside gives a share of 0.2, which equals MaskShare and
                    // raises the row.
                    if (ShareInside(tb, h.Key.Loops) + 1e-9 < MaskShare) continue;
                    // A mask counts as a cover only when it is drawn between the hatch and the
                    // text and holds the text's middle.
                    bool covered = prims.Any(m => m.Mask && m.Order > h.Key.Order
                        && m.Order < t.Order && m.Pts != null && m.Pts.Length >= 3
                        && LayMath.Inside(m.Pts, Mid(t)));
                    if (covered) continue;
                    add(SheetKind.TextOverHatch, new Cand {
                        P = t, Ink = h.Value,
                        Look = t.Layer ?? "", Name = t.Layer ?? ""
                    });
                    // One row entry per text, even when several hatches lie under it.
                    break;
                }
            }
            // Texts that belong to tags were kept out of shown, so tags never clash here.
            foreach (var t in TextsOnEachOther(shown, vp, model))
            {
                if (t.Foreign) continue;
                add(SheetKind.TextOverText, new Cand { P = t, Look = "", Name = "" });
            }

            // Each group becomes one row.
            foreach (var kv in grp)
                rows.Add(RowOf(r, lo, vp, kv.Value, kv.Key, sheet, sheetWords, vpWords, grey, lim));

            // ---------- Symbols under 2mm ----------
            // A symbol printed smaller than this reads as a dot; one row per
            // block name and drawing.
            var smallSyms = new List<SymbolRec>();
            foreach (var s in r.Symbols)
            {
                // Corners[0] to [1] and [0] to [3] are used as the symbol's two sides, so fewer
                // than four corners cannot be measured.
                if (s == null || s.Corners == null || s.Corners.Length < 4) continue;
                var mid = new LayPt(s.Corners.Average(x => x.X), s.Corners.Average(x => x.Y));
                if (!model)
                {
                    // On a layout a symbol must lie in the window and its layer must not be frozen
                    // there.
                    if (!vp.Shows(mid)) continue;
                    if (vp.Frozen.Contains(s.Layer ?? "")) continue;
                }
                // In the model pass (onlyTags is set) a symbol that any printing window shows is
                // skipped, because that window reports it.
                if (model && onlyTags != null && printingShows(r, mid)) continue;
                var c = s.Corners.Select(x => vp.ToPaper(x)).ToArray();
                double w = (c[1] - c[0]).Length, h = (c[3] - c[0]).Length;
                // The shorter side taken onto the paper is the size: a 1.5 by 4 mm symbol measures
                // 1.5 mm and is flagged.
                double mm = Math.Min(w, h);
                if (mm > 0 && mm < SymbolMm - 1e-9) smallSyms.Add(s);
            }
            // One row per block name and drawing. Its size is read from the first symbol of the
            // group, and every symbol adds a spot and its handle.
            foreach (var same in smallSyms.GroupBy(s => s.Name + "|" + s.Xref))
            {
                var list = same.ToList();
                var s0 = list[0];
                var c = s0.Corners.Select(x => vp.ToPaper(x)).ToArray();
                double mm = Math.Min((c[1] - c[0]).Length, (c[3] - c[0]).Length);
                var row = NewRow(r, lo, vp, SheetKind.SmallSymbol, sheet, sheetWords, grey, s0.Xref);
                row.Count = list.Count;
                row.Look = s0.Name;
                row.Word = "Symbol Under " + Mm(SymbolMm);
                row.Measure = Mm(mm) + " on Paper";
                row.Sentence = N(list.Count, "symbol", "symbols") + " of "
                    + (string.IsNullOrEmpty(s0.Name) ? "a block" : s0.Name)
                    + " print " + Mm(mm) + " on " + vpWords;
                row.Need = "under " + Mm(SymbolMm) + " a symbol reads as a dot · its card sets its size";
                foreach (var s in list)
                {
                    if (!string.IsNullOrEmpty(s.Handle)) row.Handles.Add(s.Handle);
                    row.Spots.Add(new LayPt(s.Corners.Average(x => x.X),
                                            s.Corners.Average(x => x.Y)));
                }
                row.At = row.Spots[0];
                row.Fixes.Add("door:card");
                rows.Add(row);
            }

            // ---------- tags ----------
            if (lim.TagsJudged && r.Tags.Count > 0)
                rows.AddRange(TagRows(r, lo, vp, sheet, sheetWords, vpWords, grey, onlyTags));

            // An annotative drawing in a viewport whose annotation scale is
            // not its own scale prints its annotations at the wrong size.
            if (!model && annotative && vp.AnnoScale > 0
                && Math.Abs(vp.AnnoScale - vp.CustomScale) > ScaleOffShare * vp.CustomScale)
            {
                var row = NewRow(r, lo, vp, SheetKind.AnnoScale, sheet, sheetWords, grey, "");
                row.SheetCheck = true; row.Count = 1;
                row.Word = "Annotation Scale Not the Viewport's";
                row.Measure = (string.IsNullOrEmpty(vp.AnnoName) ? "?" : vp.AnnoName) + " · " + vp.ScaleWords;
                row.Sentence = vp.Label + "'s annotation scale is "
                    + (string.IsNullOrEmpty(vp.AnnoName) ? "another" : vp.AnnoName)
                    + ", its scale " + vp.ScaleWords + ": its annotative things print at the wrong size";
                row.Need = "Match the Viewport sets its annotation scale to " + vp.ScaleWords;
                row.Fixes.Add("anno");
                row.At = vp.ModelCentre;
                rows.Add(row);
            }
            return rows;
        }

        // Whether any printing window of any sheet shows a model point.
        static bool printingShows(SheetRead r, LayPt c)
        {
            // Viewports of every sheet layout are tested, with the printing filter but without the
            // scale test.
            foreach (var lo in r.Layouts)
            {
                if (lo == null || !lo.IsSheet) continue;
                foreach (var vp in lo.Vps)
                    if (vp.On && vp.Plan && vp.LayerPrints && vp.Clip.Count >= 3 && vp.Shows(c))
                        return true;
            }
            return false;
        }


        /// <summary>
        /// A pen without a positive weight is taken as 0.18 mm.
        /// </summary>
        static double Pen(PaperPrim p)
        {
            return p.WeightMm > 0 ? p.WeightMm : 0.18;
        }

        // ================ Near white ================

        /// <summary>How much ink a colour lays, 0 for white to 100 for
        /// black, from its luminance.</summary>
        public static double InkPct(int rgb)
        {
            // rgb is packed as 0xRRGGBB, and the channels are weighted 0.3, 0.59 and 0.11. White
            // gives 0, black 100, and 0x808080 gives a luminance of about 0.502, so about 50 %
            // ink.
            double lum = (0.3 * ((rgb >> 16) & 255)
                + 0.59 * ((rgb >> 8) & 255) + 0.11 * (rgb & 255)) / 255.0;
            return (1.0 - lum) * 100.0;
        }

        // A line's dashes on the paper: smallestMm is its shortest dash,
        // patternMm one pattern's whole length. On a layout with PSLTSCALE
        // the pattern scales with the paper, otherwise with the viewport.
        public static void DashOnPaper(SheetRead r, bool model, SheetVp vp, PaperPrim p,
            out double smallestMm, out double patternMm)
        {
            // Both values are 0 when the line has no dashes.
            smallestMm = 0; patternMm = 0;
            if (p.Dashes == null || p.Dashes.Length == 0) return;
            double lt;
            // With PSLTSCALE on a layout the pattern is Ltscale over LtFactorModel (or 1 when that
            // is not positive), times the viewport's MmPerPaperUnit; otherwise it scales with the
            // model through PaperMmPerUnit.
            if (!model && r.Psltscale) lt = (r.LtFactorModel > 0 ? r.Ltscale / r.LtFactorModel : 1) * vp.MmPerPaperUnit;
            else lt = vp.PaperMmPerUnit;
            double small = double.MaxValue, len = 0;
            // Gaps (negative values) count toward the pattern's length but never toward the
            // shortest dash, and neither do dots. With [5, -2.5] at 0.02, the shortest dash is 0.1
            // mm and the pattern 0.15 mm.
            foreach (var d in p.Dashes)
            { double v = Math.Abs(d) * lt; len += v; if (d > 1e-12 && v < small) small = v; }
            smallestMm = small == double.MaxValue ? 0 : small;
            patternMm = len;
        }

        // A polyline's length in paper mm.
        static double LineLengthMm(PaperPrim p, double ppu)
        {
            // Fewer than two points give 0. A closed polyline adds its closing segment.
            if (p.Pts == null || p.Pts.Length < 2) return 0;
            double len = 0;
            for (int i = 1; i < p.Pts.Length; i++) len += (p.Pts[i] - p.Pts[i - 1]).Length;
            if (p.Closed) len += (p.Pts[0] - p.Pts[p.Pts.Length - 1]).Length;
            return len * ppu;
        }

        // ================ Texts ================

        // A text's box as four model corners, from its height, length,
        // width factor, rotation and alignment.
        static LayPt[] Corners(PaperPrim t)
        {
            // The width is estimated as characters × height × 0.9 × width factor, with at least
            // one character: "AB" at height 2.5 gives 4.5.
            double w = Math.Max(1, (t.Text ?? "").Length) * t.Height * 0.9
                * (t.WidthFactor > 0 ? t.WidthFactor : 1);
            double rad = t.RotDeg * Math.PI / 180.0;
            var ux = new LayPt(Math.Cos(rad), Math.Sin(rad));
            var uy = new LayPt(-ux.Y, ux.X);
            // HAlign 0 keeps At at the left end, 1 centres the box on it and 2 puts it at the
            // right end. LensPrint.UpShare gives how far below At the box starts for its vertical
            // alignment.
            var o = t.At + ux * (-w * t.HAlign / 2) + uy * (-t.Height * LensPrint.UpShare(t.VAlign));
            return new[] { o, o + ux * w, o + ux * w + uy * t.Height, o + uy * t.Height };
        }

        // The share of a box inside a hatch's loops, sampled on a 5 by 3
        // grid; a point inside an even number of loops is in a hole.
        static double ShareInside(LayPt[] box, List<IList<LayPt>> loops)
        {
            // No loops give a share of 0.
            if (loops == null || loops.Count == 0) return 0;
            int hit = 0, total = 0;
            for (int i = 0; i < 5; i++)
            for (int j = 0; j < 3; j++)
            {
                // Samples sit at the middle of each grid cell, at u = 0.1, 0.3 … 0.9 and v = 1/6,
                // 1/2, 5/6, so 15 points in all.
                double u = (i + 0.5) / 5, v = (j + 0.5) / 3;
                var q = box[0] + (box[1] - box[0]) * u + (box[3] - box[0]) * v;
                int inside = 0;
                foreach (var ring in loops)
                    if (ring != null && ring.Count >= 3 && LayMath.Inside(ring, q)) inside++;
                total++;
                // An odd count of loops holding the point means it is in the fill and not in a
                // hole.
                if (inside % 2 == 1) hit++;
            }
            return total == 0 ? 0.0 : (double)hit / total;
        }

        // The texts whose paper boxes overlap another's by more than
        // TextOverMm both ways; texts of the same source never clash.
        static System.Collections.Generic.List<PaperPrim> TextsOnEachOther(
            System.Collections.Generic.List<PaperPrim> texts, SheetVp vp, bool model)
        {
            var hit = new HashSet<PaperPrim>();
            // With fewer than two texts nothing can overlap.
            if (texts.Count < 2) return new List<PaperPrim>();
            // Each text's model corners are taken onto the paper and bounded, so the overlap is
            // measured in paper mm.
            var box = texts.Select(t => {
                double a0, a1, a2, a3;
                LayMath.Bounds(Corners(t).Select(c => vp.ToPaper(c)).ToList(),
                    out a0, out a1, out a2, out a3);
                return new double[] { a0, a1, a2, a3 };
            }).ToList();
            // 20 mm bins on the paper, so only near texts are compared.
            var bins = new Dictionary<long, List<int>>();
            for (int i = 0; i < texts.Count; i++)
            {
                var b = box[i];
                // A text is filed in every 20 mm bin its box touches and is compared with the
                // texts already there; a pair met in several bins is only added to the set again.
                for (long gx = (long)Math.Floor(b[0] / 20.0); gx <= (long)Math.Floor(b[2] / 20.0); gx++)
                for (long gy = (long)Math.Floor(b[1] / 20.0); gy <= (long)Math.Floor(b[3] / 20.0); gy++)
                {
                    // The bin key packs the two grid numbers with the multiplier 2000003.
                    long key = gx * 2000003L + gy;
                    List<int> l;
                    if (!bins.TryGetValue(key, out l)) bins[key] = l = new List<int>();
                    foreach (var j in l)
                    {
                        // Texts of the same non-empty source never clash; texts without a source
                        // are always compared.
                        if (!string.Equals(texts[i].Source, texts[j].Source, StringComparison.Ordinal)
                            || string.IsNullOrEmpty(texts[i].Source))
                        {
                            var b2 = box[j];
                            double ox = Math.Min(b[2], b2[2]) - Math.Max(b[0], b2[0]);
                            double oy = Math.Min(b[3], b2[3]) - Math.Max(b[1], b2[1]);
                            // The overlap must pass 0.3 mm both ways: boxes crossing by 0.5 mm in
                            // x and 0.2 mm in y do not count.
                            if (ox > TextOverMm && oy > TextOverMm) { hit.Add(texts[i]); hit.Add(texts[j]); }
                        }
                    }
                    // A bin keeps at most 64 texts. Later texts are still compared against those
                    // 64 but are not filed.
                    if (l.Count < 64) l.Add(i);
                }
            }
            return hit.ToList();
        }

        // ================ One row ================

        // A new row for a viewport. FixIn is the file its changes write back
        // to: the Xref's file where the row belongs to an Xref, else the
        // drawing's own. Rows of others' Xrefs are greyed.
        static SheetRow NewRow(SheetRead r, SheetLayout lo, SheetVp vp, SheetKind k,
            string sheet, string sheetWords, bool grey, string xref)
        {
            // Den, the handle and the index come from the viewport, so a row sorts and keys under
            // the window it was found in.
            var row = new SheetRow {
                Sheet = sheet, SheetWords = sheetWords, Kind = k, Grey = grey,
                Den = vp.Den,
                Viewport = lo == null ? (sheet == NotOnSheet ? "The Model" : "The Model")
                                      : vp.Label,
                VpHandle = vp.Handle, VpIndex = vp.Index, Xref = xref ?? ""
            };
            string fix;
            // With an Xref that has an XrefPaths entry the fix goes to that file; otherwise, and
            // for the drawing itself, it goes to r.Path.
            row.FixIn = !string.IsNullOrEmpty(row.Xref)
                && r.XrefPaths.TryGetValue(row.Xref, out fix) ? fix : r.Path;
            row.Theirs = !string.IsNullOrEmpty(row.Xref) && r.Theirs.Contains(row.Xref);
            // A row of others' drawings is always greyed, whatever grey was passed.
            if (row.Theirs) row.Grey = true;
            return row;
        }
        // The drawing a row belongs to, as words: its Xref, or "" for the
        // drawing itself.
        static string FileWord(SheetRead r, SheetRow row)
        {
            if (string.IsNullOrEmpty(row.Xref)) return "";
            return row.Xref;
        }

        static SheetRow RowOf(SheetRead r, SheetLayout lo, SheetVp vp, List<Cand> cs,
            string key, string sheet, string sheetWords, string vpWords, bool grey,
            PaperLimits lim)
        {
            // The kind is the number before the first '|' of the group key built in JudgeWindow.
            var kind = (SheetKind)int.Parse(key.Substring(0, key.IndexOf('|')), Inv);
            var c0 = cs[0];
            var row = NewRow(r, lo, vp, kind, sheet, sheetWords, grey, c0.P.Xref);
            // Pieces of one source count once; nested ones each count.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int n = 0;
            foreach (var c in cs)
            {
                string src = string.IsNullOrEmpty(c.P.Source) ? null
                    : c.P.Source + (c.P.Nested ? "#" + n.ToString() : "");
                if (src == null || seen.Add(src)) n++;
                // A non-nested piece lists its source's handle and any other piece its own handle,
                // each once.
                if (!string.IsNullOrEmpty(c.P.Source) && !c.P.Nested && !row.Handles.Contains(c.P.Source))
                    row.Handles.Add(c.P.Source);
                else if (!string.IsNullOrEmpty(c.P.OwnHandle) && !row.Handles.Contains(c.P.OwnHandle))
                    row.Handles.Add(c.P.OwnHandle);
                // The first piece with an XSource also sets XAt, the place shown for the row in
                // the other drawing.
                if (!string.IsNullOrEmpty(c.P.XSource) && !row.XHandles.Contains(c.P.XSource))
                {
                    row.XHandles.Add(c.P.XSource);
                    if (!row.HasXAt) { row.XAt = c.P.XMid; row.HasXAt = true; }
                }
                // Spots closer on the paper than MergeMm are one spot.
                var m = Mid(c.P);
                var pm = vp.ToPaper(m);
                // A spot is kept only if no kept spot lies within MergeMm of it on the paper: with
                // MergeMm at 5, middles 3 mm apart make one spot.
                if (!row.Spots.Any(s => (vp.ToPaper(s) - pm).Length <= lim.MergeMm))
                    row.Spots.Add(m);
            }
            // Count is at least 1 even when every piece shares one source.
            row.Count = Math.Max(1, n);
            row.At = row.Spots.Count > 0 ? row.Spots[0] : Mid(c0.P);

            string where = string.IsNullOrEmpty(row.Xref) ? "" : " in " + row.Xref;
            switch (kind)
            {
                case SheetKind.GreyHatch:
                {
                    // The finest positive spacing and the highest ink over the group; with no
                    // spacing the least is 0.
                    double least = cs.Where(c => c.Mm > 0).Select(c => c.Mm).DefaultIfEmpty(0).Min();
                    double most  = cs.Max(c => c.Ink);
                    row.Look = c0.Name;
                    row.Word = "Hatch Prints Grey";
                    row.ItemId = c0.P.ItemId ?? "";
                    row.Loops = cs.Where(c => c.P.Loops != null)
                        .SelectMany(c => c.P.Loops.Where(l => l != null && l.Count >= 3).Select(l => l.ToArray()))
                        .ToList();
                    // When the finest spacing is under GreyMm the row shows the spacing; otherwise
                    // it shows the ink.
                    bool rows_ = least > 0 && least < lim.GreyMm - 1e-9;
                    row.Measure = rows_ ? "Lines " + Mm(least) + " Apart"
                                        : Pct(most) + " Ink";
                    if (c0.P.Laid)
                    {
                        // A hatch laid at true size is the real tiles: it is
                        // named with its tile size on the paper, never scaled.
                        row.Laid = true;
                        // A hatch laid at true size is greyed and gets no scale fix.
                        row.Grey = true;
                        string tile = TrueSizeLook.OnPaper(c0.P.TileL, c0.P.TileW, vp.Den);
                        row.Sentence = c0.Name + " is laid at true size: " + tile
                            + " (" + (rows_ ? Mm(least) + " apart" : Pct(most) + " inked") + ")";
                        row.Need = "they are the real tiles, never scaled"
                            + (string.IsNullOrEmpty(row.ItemId) ? "" : " · how its colours print is on its card (Prints As)");
                        if (!string.IsNullOrEmpty(row.ItemId)) row.Fixes.Add("door:card");
                    }
                    else
                    {
                        row.Sentence = c0.Name + " prints grey on " + vpWords + ": "
                            + (rows_ ? Mm(least) + " apart" : Pct(most) + " of the paper inked")
                            + ", " + N(row.Count, "piece", "pieces");
                        // InkRule.ScaleToRead finds a pattern scale that reads at this viewport; 0
                        // or less means none, and then only the hatch door is offered.
                        double ok = InkRule.ScaleToRead(c0.P.PatScale > 0 ? c0.P.PatScale : 1,
                            c0.P.Families, vp.PaperMmPerUnit, Pen(c0.P),
                            lim.GreyMm, lim.InkPct, SizedShare);
                        double used = c0.P.PatScale > 0 ? c0.P.PatScale : 1;
                        if (ok > 0)
                        {
                            // factor is the new scale over the one in use: going from 1 to 1.5
                            // gives ×1.5, and a spacing of 0.4 mm becomes 0.6 mm.
                            double factor = ok / used;
                            double after = least * factor;
                            row.Need = "needs " + Mm(lim.GreyMm)
                                + (lim.InkPct > 0 ? " or under " + Pct(lim.InkPct / 100) + " ink" : "")
                                + " · ×" + Num(factor) + " reads"
                                + (after > 0 ? " (" + Mm(after) + ")" : "");
                            row.Value = factor;
                            row.Arg = ok.ToString("R", Inv);
                            row.Fixes.Add("scale");
                        }
                        else row.Need = "needs " + Mm(lim.GreyMm) + " apart or under "
                            + Pct(lim.InkPct / 100) + " ink";
                        row.Fixes.Add("door:hatch");
                    }
                    break;
                }
                case SheetKind.SmallText:
                {
                    double least = cs.Min(c => c.Mm);
                    row.Look = c0.Name;
                    row.Word = "Text Under " + Mm(lim.TextMm);
                    row.Measure = Mm(least) + " High";
                    row.Sentence = N(row.Count, "text", "texts") + " on "
                        + (string.IsNullOrEmpty(c0.Name) ? "a layer" : c0.Name)
                        + " print " + Mm(least) + " on " + vpWords;
                    // The model height that prints 2.5 mm: at 0.01 mm per unit that is 250 units,
                    // which the text25 fix uses as row.Value.
                    double size = 2.5 / vp.PaperMmPerUnit;
                    row.Need = "needs " + Mm(lim.TextMm) + " · 2.5 mm = " + Num(size) + " units" + where;
                    row.Value = size;
                    // A dimension's text is set by its dimension style.
                    if (c0.P.InDimension)
                    {
                        row.Fixes.Add("door:dimstyle");
                    }
                    else row.Fixes.Add("text25");
                    break;
                }
                case SheetKind.ThinLine:
                    // All lines in the group share their weight to 0.001 mm, so the first one's
                    // weight stands for the row.
                    row.Look = c0.Name;
                    row.Word = "Line Thinner Than the Pen";
                    row.Measure = Mm(c0.Mm) + " Pen";
                    row.Sentence = N(row.Count, "line", "lines") + " on " + c0.Name
                        + " print " + Mm(c0.Mm) + ", thinner than a pen prints";
                    row.Need = "under " + Mm(ThinMm) + " a line is lost on the print · The Standard ▸ Layers sets its weight";
                    row.Fixes.Add("door:layers");
                    break;
                case SheetKind.SmallDashes:
                {
                    // A group can hold both short dashes and patterns longer than their lines; the
                    // sentence names dashes when any dash is shorter than DashMm.
                    double least = cs.Where(c => c.Mm > 0).Select(c => c.Mm).DefaultIfEmpty(0).Min();
                    row.Look = c0.Name;
                    row.Word = "Dashes Too Small to Show";
                    row.Measure = least > 0 ? "Dashes " + Mm(least) : "Pattern Longer Than the Line";
                    row.Sentence = N(row.Count, "line", "lines") + " on " + c0.Name
                        + (least > 0 && least < DashMm
                            ? ": dashes " + Mm(least) + " on " + vpWords + ", they print solid"
                            : ": the pattern is longer than the line, it prints solid");
                    row.Need = "a dash under " + Mm(DashMm) + " does not show";
                    if (least > 0)
                    {
                        // The factor is DashMm over the shortest dash, rounded up by
                        // InkRule.RoundUp: a 0.2 mm dash gives 2.5 before rounding. Only the
                        // short-dash case gets the "lts" fix.
                        row.Value = InkRule.RoundUp(DashMm / least, SizedShare);
                        row.Fixes.Add("lts");
                    }
                    break;
                }
                case SheetKind.NearWhite:
                    // The group key holds the colour, so the first piece's ink stands for the
                    // whole row.
                    row.Look = c0.Name;
                    row.Word = "Prints Near White";
                    row.Measure = Pct(c0.Ink / 100) + " Ink";
                    row.Sentence = N(row.Count, "thing", "things") + " on " + c0.Name
                        + " print near white (" + Pct(c0.Ink / 100) + " ink)";
                    row.Need = "under " + Pct(NearWhitePct / 100) + " ink is lost on a copy · The Standard ▸ Pens and Ink says each colour's ink";
                    row.Fixes.Add("door:pens");
                    break;
                case SheetKind.TextOverHatch:
                    row.Look = c0.Name;
                    row.Word = "Text Over a Hatch, No Mask";
                    row.Measure = Pct(cs.Max(c => c.Ink)) + " Ink Under";
                    row.Sentence = N(row.Count, "text", "texts")
                        + " stand on a hatch with no mask on " + vpWords;
                    row.Need = "a hatch of " + Pct(NearWhitePct / 100) + " ink or more under "
                        + Pct(MaskShare) + " of a text's box";
                    row.Fixes.Add("mask");
                    break;
                case SheetKind.TextOverText:
                    row.Word = "Text Over Text";
                    row.Measure = N(row.Count, "Text", "Texts");
                    row.Sentence = N(row.Count, "text", "texts") + " lie on each other on " + vpWords;
                    row.Need = "more than " + Mm(TextOverMm) + " of one on another · moved by hand";
                    break;
            }
            if (row.Theirs)
            {
                // Others' drawings are not changed here: on a layout the fix
                // is freezing their layers in the viewport.
                row.Fixes.Clear();
                if (lo != null)
                {
                    row.Fixes.Add("freeze");
                    row.Arg = string.Join("\u001F", cs.Select(c => c.P.Layer ?? "")
                        .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
                }
            }
            // The key joins the group key, so one kind of finding on one viewport can be left
            // alone separately for each Look.
            row.Key = KeyOf(r, row, key);
            return row;
        }

        /// <summary>
        /// A share given as a percent: 0.153 gives "15 %".
        /// </summary>
        static string Pct(double share) { return Math.Round(share * 100).ToString("0", Inv) + " %"; }
        static string Num(double v)
        {
            // Up to two decimals under 10, one under 1000, none above: 1.257 gives "1.26", 250
            // gives "250", 1234.4 gives "1234".
            return v.ToString(v < 10 ? "0.##" : v < 1000 ? "0.#" : "0", Inv);
        }

        public static string KeyOf(SheetRead r, SheetRow row, string look)
        {
            // The path is lower-cased; the sheet, viewport handle, kind number and look complete
            // the key Finish matches against r.Left.
            return "paper:" + (r.Path ?? "").ToLowerInvariant() + "|" + row.Sheet
                + "|" + row.VpHandle + "|" + ((int)row.Kind).ToString(Inv) + "|" + look;
        }

        // ================ Tag rows ================
        // The tags a window shows, judged for spacing at the window's scale.
        // Tags sized for another scale get one row of their own and are
        // judged no further.
        static List<SheetRow> TagRows(SheetRead r, SheetLayout lo, SheetVp vp,
            string sheet, string sheetWords, string vpWords, bool grey,
            List<int> onlyTags)
        {
            var rows = new List<SheetRow>();
            bool model = lo == null;
            var idx = new List<int>();
            for (int i = 0; i < r.Tags.Count; i++)
            {
                var t = r.Tags[i];
                LayPt mid;
                // Tags without a quad or arrow cannot be placed and are skipped, as are tags
                // outside onlyTags.
                if (t == null || !TagMid(t, out mid)) continue;
                if (onlyTags != null && !onlyTags.Contains(i)) continue;
                // On a layout only tags in the window on unfrozen layers are judged; a tag without
                // a TagLayers entry has the layer "".
                if (!model && !vp.Shows(mid)) continue;
                var layer = i < r.TagLayers.Count ? (r.TagLayers[i] ?? "") : "";
                if (!model && vp.Frozen.Contains(layer)) continue;
                idx.Add(i);
            }
            if (idx.Count == 0) return rows;
            // cell is r.Mm, or 1 when that is not positive; K below is a denominator over it.
            double cell = r.Mm > 0 ? r.Mm : 1;
            // A tag's own denominator when it has a positive one, else the drawing's.
            Func<int, double> denOf = i => i < r.TagDen.Count && r.TagDen[i] > 0
                ? r.TagDen[i] : r.ModelDen;

            // The one drawing a set of tags belongs to, or "" when several.
            Func<IEnumerable<int>, string> drawingOf = l =>
            {
                var xs = l.Select(i => i < r.TagXref.Count ? (r.TagXref[i] ?? "") : "")
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return xs.Count == 1 ? xs[0] : "";
            };
            // On a layout, tags whose denominator differs from the viewport's by more than
            // SizedShare are split off. A 1:100 tag at 1:50 gives a ratio of 2, off by 1.0, while
            // 1:110 at 1:100 is off by 0.1 and stays.
            var sized = model ? new List<int>() : idx.Where(i =>
                denOf(i) > 0 && vp.Den > 0 && Math.Abs(denOf(i) / vp.Den - 1) > SizedShare).ToList();
            if (sized.Count > 0)
            {
                // One row for all of them, not one per tag.
                double k0 = denOf(sized[0]) / vp.Den;
                var row = NewRow(r, lo, vp, SheetKind.SizedForAnotherScale,
                    sheet, sheetWords, grey, drawingOf(sized));
                row.Count = sized.Count;
                row.Word = "Tags Sized for Another Scale";
                row.Measure = "×" + Num(k0) + " · " + (k0 > 1 ? "+" : "") + Math.Round((k0 - 1) * 100).ToString("0", Inv) + " %";
                row.Sentence = N(sized.Count, "tag", "tags") + " sized for 1:"
                    + Num(denOf(sized[0])) + " print ×" + Num(k0) + " on " + vpWords
                    + " (" + vp.ScaleWords + ")";
                // Their spacing rows are counted here, folded under this one.
                var v0 = JudgeTags(r, sized, vp.Den / cell);
                row.Folded = v0.Touch.Count + v0.Close.Count + v0.TooLongCount;
                row.Need = "Tag Settings' size × " + Num(k0)
                    + (row.Folded > 0 ? " · its " + N(row.Folded, "spacing row", "spacing rows") + " folded under it" : "");
                foreach (var i in sized)
                {
                    if (!string.IsNullOrEmpty(r.Tags[i].Handle)) row.Handles.Add(r.Tags[i].Handle);
                    // Spots are capped at 64.
                    LayPt c; if (TagMid(r.Tags[i], out c) && row.Spots.Count < 64) row.Spots.Add(c);
                }
                row.At = row.Spots.Count > 0 ? row.Spots[0] : vp.ModelCentre;
                var layerNames = sized.Select(i => i < r.TagLayers.Count ? r.TagLayers[i] : "").Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                row.Arg = string.Join("\u001F", layerNames.ToArray());
                row.FixIn = r.Path;
                row.Fixes.Add("freeze");
                row.Key = KeyOf(r, row, "");
                rows.Add(row);
                // The sized tags are judged no further; when none are left there are no spacing
                // rows.
                idx = idx.Except(sized).ToList();
                if (idx.Count == 0) return rows;
            }
            double den = model ? r.ModelDen : vp.Den;
            // K turns paper mm into model units: at 1:100 with a cell of 1, a 2 mm gap is 200
            // units.
            double K = den / cell;
            // The window's tags are judged together at this window's scale.
            var verdict = JudgeTags(r, idx, K);
            // The verdict's indices are positions in idx, not indices into r.Tags, so handles and
            // middles are read through this list.
            var subset = idx.Select(i => r.Tags[i]).ToList();
            Func<IEnumerable<int>, string> xrefOf = l =>
                drawingOf(l);

            Action<SheetRow> attach = row0 =>
            {
                // On an Xref's row the tag handles are also listed as handles in that Xref.
                if (!string.IsNullOrEmpty(row0.Xref))
                    foreach (var h in row0.Handles)
                        if (!row0.XHandles.Contains(h)) row0.XHandles.Add(h);
            };
            if (verdict.Touch.Count > 0)
            {
                var row = NewRow(r, lo, vp, SheetKind.Touching, sheet, sheetWords, grey, xrefOf(idx));
                row.Count = verdict.Touch.Count;
                row.Word = "Touching";
                row.Measure = "0 mm Between";
                row.Sentence = N(verdict.Touch.Count, "pair", "pairs")
                    + " of tags touch on " + vpWords;
                row.Need = "nothing between their bubbles";
                foreach (var pr in verdict.Touch)
                {
                    Hs(row, subset, pr.A, pr.B);
                    row.Spots.Add(new LayPt(pr.X, pr.Y));
                }
                row.At = row.Spots[0];
                row.Fixes.Add("relay");
                attach(row);
                row.Key = KeyOf(r, row, "");
                rows.Add(row);
            }
            if (verdict.Close.Count > 0 || verdict.Alone.Count > 0)
            {
                var row = NewRow(r, lo, vp, SheetKind.TooClose, sheet, sheetWords, grey, xrefOf(idx));
                // The row counts distinct tags from the close pairs and from the tags with no
                // clear spot, so a tag in several pairs counts once.
                var seen = new HashSet<int>();
                foreach (var pr in verdict.Close) { seen.Add(pr.A); seen.Add(pr.B); }
                foreach (var i in verdict.Alone) seen.Add(i);
                row.Count = seen.Count;
                row.Word = "Too Close";
                double least = verdict.Close.Where(p => p.Mm > 0).Select(p => p.Mm).DefaultIfEmpty(0).Min();
                // The largest limit any pair was held to, or TagGapMm when there are no pairs;
                // with no measured spacing the row shows "No Clear Spot".
                double need = verdict.Close.Select(p => p.LimitMm).DefaultIfEmpty(r.TagGapMm).Max();
                row.Measure = least > 0 ? Mm(least) + " Apart" : "No Clear Spot";
                row.Sentence = N(row.Count, "tag", "tags") + " Too Close on " + vpWords
                    + (least > 0 ? ": " + Mm(least) + " apart" : "");
                row.Need = "Gap Between Tags asks " + Mm(need > 0 ? need : r.TagGapMm);
                foreach (var pr in verdict.Close)
                {
                    Hs(row, subset, pr.A, pr.B);
                    row.Spots.Add(new LayPt(pr.X, pr.Y));
                }
                foreach (var i in verdict.Alone)
                {
                    Hs(row, subset, i, i);
                    LayPt at;
                    if (TagMid(subset[i], out at)) row.Spots.Add(at);
                }
                row.At = row.Spots.Count > 0 ? row.Spots[0] : vp.ModelCentre;
                row.Fixes.Add("relay");
                attach(row);
                row.Key = KeyOf(r, row, "");
                rows.Add(row);
            }
            int long_ = 0;
            // The row is built before counting and added only when at least one leader is too
            // long; a tag that touches another is not counted again here.
            var lr = NewRow(r, lo, vp, SheetKind.LeaderTooLong, sheet, sheetWords, grey, xrefOf(idx));
            for (int i = 0; i < verdict.TooLong.Length; i++)
            {
                if (!verdict.TooLong[i] || verdict.Touching[i]) continue;
                long_++;
                Hs(lr, subset, i, i);
                LayPt at;
                if (TagMid(subset[i], out at)) lr.Spots.Add(at);
            }
            if (long_ > 0)
            {
                lr.Count = long_;
                lr.Word = "Leader Too Long";
                lr.Measure = N(long_, "Leader", "Leaders");
                lr.Sentence = N(long_, "leader runs", "leaders run")
                    + " past your Leader Length on " + vpWords;
                lr.Need = "Placement Settings' To";
                lr.At = lr.Spots.Count > 0 ? lr.Spots[0] : vp.ModelCentre;
                lr.Fixes.Add("relay");
                attach(lr);
                lr.Key = KeyOf(r, lr, "");
                rows.Add(lr);
            }
            return rows;
        }

        static void Hs(SheetRow row, List<TagSpacing.Tag> sub, int a, int b)
        {
            // Positions out of range and null tags are skipped, and a handle is added once.
            // Passing the same position twice adds a single tag.
            foreach (var i in new[] { a, b })
            {
                if (i < 0 || i >= sub.Count || sub[i] == null) continue;
                if (!string.IsNullOrEmpty(sub[i].Handle) && !row.Handles.Contains(sub[i].Handle))
                    row.Handles.Add(sub[i].Handle);
            }
        }

        // ---------- tag spacing ----------

        // Judges the spacing of the given tags, with gaps and corridors
        // taken from paper mm to model units by K; area tags use their own.
        public static TagSpacing.Verdict JudgeTags(SheetRead r, List<int> idx, double K)
        {
            var sub = new List<TagSpacing.Tag>();
            foreach (var i in idx)
            {
                var t = r.Tags[i];
                bool area = i < r.TagIsArea.Count && r.TagIsArea[i];
                sub.Add(new TagSpacing.Tag {
                    Key = t.Key, Handle = t.Handle, Name = t.Name,
                    Quad = t.Quad, Segs = t.Segs, FromArrow = t.FromArrow,
                    Ax = t.Ax, Ay = t.Ay, HasArrow = t.HasArrow,
                    Gap = (area ? r.TagGapMmArea : r.TagGapMm) * K,
                    Corridor = (area ? r.TagCorridorMmArea : r.TagCorridorMm) * K,
                    NoRoom = t.NoRoom, LongLeader = t.LongLeader,
                    LongWords = t.LongWords, Stack = t.Stack
                });
            }
            // The rules carry the non-area gap and corridor; area tags carry their own on each
            // copy.
            var rules = new TagSpacing.Rules {
                K = K, Gap = r.TagGapMm * K,
                Corridor = r.TagCorridorMm * K
            };
            return TagSpacing.Judge(sub, rules, null);
        }

        // ================ The sheet's own checks ================

        static List<SheetRow> SheetChecks(SheetRead r, SheetLayout lo, List<PaperPrim> model,
            PaperIndex index, Func<SheetType, PaperLimits> L)
        {
            var rows = new List<SheetRow>();
            string sty = (lo.StyleSheet ?? "").Trim();
            // The plot style check runs only when the office has a table.
            if (!string.IsNullOrEmpty(r.OfficeCtb))
            {
                bool office = string.Equals(sty, r.OfficeCtb, StringComparison.OrdinalIgnoreCase);
                bool presentation = !string.IsNullOrEmpty(r.PresentationCtb)
                    && string.Equals(sty, r.PresentationCtb, StringComparison.OrdinalIgnoreCase);
                // The row is raised when the table is neither the office's nor the presentation's,
                // or when plot styles are off even with the right table.
                if (!office && !presentation || !lo.PlotStyles)
                {
                    var spec = new SheetVp { Index = 0, Den = 1, CustomScale = 1 };
                    var row = NewRow(r, lo, spec, SheetKind.PlotStyle, lo.Name, lo.Words, false, "");
                    row.Viewport = "The Page Setup";
                    row.SheetCheck = true;
                    row.Count = 1;
                    row.Word = "Plot Style Not " + System.IO.Path.GetFileNameWithoutExtension(r.OfficeCtb);
                    row.Measure = string.IsNullOrEmpty(sty) ? "No Table" : sty;
                    row.Sentence = "Layout " + lo.Name + " prints with "
                        + (string.IsNullOrEmpty(sty) ? "no plot style table" : sty)
                        + (lo.PlotStyles ? "" : ", plot styles off") + "; the office prints with " + r.OfficeCtb;
                    row.Need = "greys and pens print otherwise · Use " + r.OfficeCtb + " sets the page setup, one Ctrl+Z";
                    row.Arg = lo.Name;
                    row.Fixes.Add("ctb");
                    row.Key = KeyOf(r, row, "");
                    rows.Add(row);
                }
            }
            var vps = lo.Vps.Where(v => v != null).ToList();
            // Each viewport, printing or not, is checked. The first reason it prints nothing wins:
            // Off, then a layer that does not print, then an empty window.
            for (int i = 0; i < vps.Count; i++)
            {
                var vp = vps[i];
                string why = null;
                if (!vp.On) why = "it is Off";
                else if (!vp.LayerPrints) why = "its layer " + vp.Layer + " does not print";
                else if (vp.Plan && vp.CustomScale > 0 && vp.Clip.Count >= 3)
                {
                    // Empty when nothing unfrozen in the index shows in its window.
                    double a2, a3, a4, a5;
                    LayMath.Bounds(vp.Patch(), out a2, out a3, out a4, out a5);
                    // The window counts as empty when no unfrozen piece from the index lies in it,
                    // Xref pieces included.
                    bool any = index.Query(a2, a3, a4, a5)
                        .Any(p => !vp.Frozen.Contains(p.Layer ?? "")
                            && InWindow(vp, p));
                    if (!any) why = "its window is empty";
                }
                if (why != null)
                {
                    var row = NewRow(r, lo, vp, SheetKind.PrintsNothing, lo.Name,
                        lo.Words, false, "");
                    row.SheetCheck = true; row.Count = 1;
                    row.Word = "Viewport Prints Nothing";
                    row.Measure = Cap(why);
                    row.Sentence = vp.Label + " prints nothing: " + why;
                    row.Need = "an empty box on the sheet";
                    // Only a viewport that is Off gets a fix; the other reasons get none.
                    if (!vp.On) row.Fixes.Add("on");
                    row.At = vp.ModelCentre;
                    row.Key = KeyOf(r, row, "");
                    rows.Add(row);
                }
                else if (vp.Plan)
                {
                    foreach (var x in r.Xrefs)
                    {
                        if (x == null || x.Resolved) continue;
                        if (r.Theirs.Contains(x.Name ?? "")) continue;
                        // An unresolved Xref is found by its insertion point or by any point of
                        // its box inside the window.
                        bool hit = vp.Shows(x.At) || (x.Box != null && x.Box.Any(vp.Shows));
                        if (!hit) continue;
                        var row = NewRow(r, lo, vp, SheetKind.XrefMissing, lo.Name,
                            lo.Words, false, "");
                        row.SheetCheck = true; row.Count = 1; row.Look = x.Name;
                        row.Word = "Xref " + (string.IsNullOrEmpty(x.Status) ? "Missing" : x.Status);
                        row.Measure = x.Name;
                        row.Sentence = "Xref " + x.Name + " is "
                            + (string.IsNullOrEmpty(x.Status) ? "not loaded" : x.Status.ToLowerInvariant())
                            + " where " + vp.Label + " looks";
                        row.Need = "it prints nothing there · External References finds or reloads it";
                        row.Fixes.Add("door:xrefs");
                        row.At = x.At;
                        row.Key = KeyOf(r, row, x.Name);
                        rows.Add(row);
                    }
                    StdScale bestSc = null;
                    double bestDev = double.MaxValue;
                    // The nearest standard scale by relative deviation: 0.0201 against 1:50 (0.02)
                    // is 0.005 off and is not nameable, while 0.02001 is 0.0005 off and is.
                    foreach (var s in r.Scales)
                        if (s.Ratio > 0)
                        {
                            double dev = Math.Abs(vp.CustomScale - s.Ratio) / s.Ratio;
                            if (dev < bestDev) { bestDev = dev; bestSc = s; }
                        }
                    bool nameable = bestSc != null && bestDev <= ScaleOffShare;

                    // A viewport with no standard scales to compare gets neither this row nor the
                    // lock row.
                    if (bestSc != null && !nameable)
                    {
                        var row = NewRow(r, lo, vp, SheetKind.OffScale, lo.Name, lo.Words,
                            false, "");
                        row.SheetCheck = true; row.Count = 1;
                        row.Word = "Not at a Standard Scale";
                        row.Measure = vp.ScaleWords;
                        row.Sentence = vp.Label + " is at " + vp.ScaleWords
                            + ", not a standard scale";
                        row.Need = "a wheel turn inside the viewport · Set to " + bestSc.Name
                            + " (the nearest)";
                        row.Value = bestSc.Ratio;
                        row.Arg = bestSc.Name;
                        row.Fixes.Add("setscale");
                        row.At = vp.ModelCentre;
                        row.Key = KeyOf(r, row, "");
                        rows.Add(row);
                    }
                    // Only a viewport at a standard scale is asked to be locked.
                    if (nameable && !vp.Locked)
                    {
                        var row = NewRow(r, lo, vp, SheetKind.NotLocked, lo.Name,
                            lo.Words, false, "");
                        row.SheetCheck = true; row.Count = 1;
                        row.Word = "Viewport Not Locked";
                        row.Measure = vp.ScaleWords;
                        row.Sentence = vp.Label
                            + (vp.Type == SheetType.KeyPlan ? " (Key Plan)" : "") + " is not locked";
                        row.Need = "one wheel turn inside it changes its " + vp.ScaleWords;
                        row.Fixes.Add("lock");
                        row.At = vp.ModelCentre;
                        row.Key = KeyOf(r, row, "");
                        rows.Add(row);
                    }
                    // The question row is greyed, with two fixes for the two answers.
                    if (vp.AskEnlargement)
                    {
                        var row = NewRow(r, lo, vp, SheetKind.AskEnlargement, lo.Name,
                            lo.Words, true, "");
                        row.SheetCheck = true; row.Count = 1;
                        row.Word = "Enlargement?";
                        row.Measure = vp.ScaleWords;
                        row.Sentence = vp.Label + " is " + vp.ScaleWords + ", finer than the drawing's 1:"
                            + Num(r.ModelDen) + ": is it an Enlargement?";
                        row.Need = "asked once, never guessed · its limits follow the answer";
                        row.Fixes.Add("isenl");
                        row.Fixes.Add("isplan");
                        row.Key = KeyOf(r, row, "");
                        rows.Add(row);
                    }
                    // Each pair is checked once, from the earlier viewport. It must overlap more
                    // than VpOverMm both ways on the paper, and the two model outlines' bounds
                    // must also touch.
                    for (int j = i + 1; j < vps.Count; j++)
                    {
                        var o = vps[j];
                        if (o == null || !o.On || !o.Plan || o.Clip.Count < 3 || vp.Clip.Count < 3) continue;
                        double oa, ob;
                        if (!BoxOverlap(vp.Clip, o.Clip, out oa, out ob)) continue;
                        if (oa <= VpOverMm || ob <= VpOverMm) continue;
                        var pa = vp.Patch(); var pb = o.Patch();
                        double a1b0, a1b1, a1b2, a1b3, a2b0, a2b1, a2b2, a2b3;
                        LayMath.Bounds(pa, out a1b0, out a1b1, out a1b2, out a1b3);
                        LayMath.Bounds(pb, out a2b0, out a2b1, out a2b2, out a2b3);
                        bool touch = !(a1b2 < a2b0 || a2b2 < a1b0
                            || a1b3 < a2b1 || a2b3 < a1b1);
                        if (!touch) continue;
                        var row = NewRow(r, lo, vp, SheetKind.Overlap, lo.Name, lo.Words,
                            false, "");
                        row.SheetCheck = true; row.Count = 2;
                        row.Word = "Two Viewports Over the Same Spot";
                        row.Measure = Mm(Math.Min(oa, ob)) + " Overlap";
                        row.Sentence = vp.Label + " and " + o.Label
                            + " overlap on the paper and print the same model";
                        row.Need = "the same paving printed twice · more than " + Mm(VpOverMm);
                        row.Arg = o.Handle;
                        row.At = vp.ModelCentre;
                        row.Key = KeyOf(r, row, o.Handle);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Only the first letter is raised: "it is Off" gives "It is Off".
        /// </summary>
        static string Cap(string s) { return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1); }

        // The overlap of two outlines' bounding boxes, in width and height.
        static bool BoxOverlap(List<LayPt> a, List<LayPt> b, out double w, out double h)
        {
            double a0, a1, a2, a3;
            LayMath.Bounds(a, out a0, out a1, out a2, out a3);
            double b0, b1, b2, b3;
            LayMath.Bounds(b, out b0, out b1, out b2, out b3);
            // Boxes that are apart give negative widths or heights, and only a positive overlap
            // both ways returns true.
            w = Math.Min(a2, b2) - Math.Max(a0, b0);
            h = Math.Min(a3, b3) - Math.Max(a1, b1);
            return w > 0 && h > 0;
        }

        // What is drawn on the layout's own paper, judged through a
        // one-to-one viewport.
        static List<SheetRow> PaperRows(SheetRead r, SheetLayout lo, PaperLimits lim,
            HashSet<string> tagHandles)
        {
            // A 1:1 viewport over the paper, with the layout's mm per paper unit (or 1) and the
            // handle "paper", so the rows key apart from any real viewport.
            var spec = new SheetVp { Index = 0, CustomScale = 1,
                MmPerPaperUnit = lo.MmPerPaperUnit > 0 ? lo.MmPerPaperUnit : 1,
                Den = 1, Handle = "paper" };
            // The proxy read carries only the path, scales of 1, the office table and the Xref
            // paths, so the paper is judged without the drawing's model settings.
            var proxy = new SheetRead { Path = r.Path, ModelDen = 1, Mm = 1,
                OfficeCtb = r.OfficeCtb };
            foreach (var kv in r.XrefPaths) proxy.XrefPaths[kv.Key] = kv.Value;
            var rows = JudgeWindow(proxy, lo, spec,
                lo.Paper.Where(p => p != null).ToList(), null, lim, tagHandles,
                lo.Name, lo.Words, false);
            foreach (var row in rows)
            {
                row.Viewport = ItsPaper;
                row.Den = 1;
                // Sentences that name "Viewport 0" are turned to the layout's paper.
                if (row.Kind == SheetKind.SmallText) row.Sentence = row.Sentence.Replace(" on Viewport 0", " on the layout's paper");
                row.Sentence = row.Sentence.Replace("Viewport 0", "its paper");
                row.Key = KeyOf(r, row, row.Look);
                if (row.Kind == SheetKind.SmallText)
                {
                    // 2.5 mm in paper units: with 1 mm per unit, the text fix uses a height of
                    // 2.5.
                    row.Value = 2.5 / spec.MmPerPaperUnit;
                    row.Need = "needs " + Mm(lim.TextMm) + " · the layout's paper";
                }
            }
            return rows;
        }

        // ================ End ================

        // Drops rows left alone, sorts the rest by sheet, then viewport and
        // kind, and numbers them within each sheet.
        static SheetResult Finish(SheetResult res, SheetRead r)
        {
            // Null rows and rows whose key is in r.Left are dropped before sorting.
            res.Rows.RemoveAll(x => x == null || r.Left.Contains(x.Key));
            foreach (var row in res.Rows)
                if (row.Sheet == NotOnSheet)
                { row.Fixes.Clear(); row.Fixes.Add("notpaper"); }
            var order = res.Sheets.Select((s, i) => new { s, i })
                .ToDictionary(x => x.s, x => x.i, StringComparer.OrdinalIgnoreCase);
            // Rows sort by sheet order (unknown sheets last, at 999), then drawing rows before
            // sheet checks, then viewport index with index 0 (the model, page setup and paper)
            // last, then KindOrder, then larger counts first.
            var sorted = res.Rows.OrderBy(x => order.ContainsKey(x.Sheet) ? order[x.Sheet] : 999)
                .ThenBy(x => x.SheetCheck ? 1 : 0)
                .ThenBy(x => x.VpIndex == 0 ? 999 : x.VpIndex)
                .ThenBy(x => KindOrder(x.Kind))
                .ThenByDescending(x => x.Count).ToList();
            res.Rows.Clear();
            res.Rows.AddRange(sorted);
            // Numbers restart at 1 on each sheet; sheet names are compared ignoring case.
            foreach (var g in res.Rows.GroupBy(x => x.Sheet, StringComparer.OrdinalIgnoreCase))
            {
                int n = 0;
                foreach (var x in g) x.Number = ++n;
            }
            return res;
        }

        /// <summary>Rows as page marks: a row with loops is one mark over
        /// them, a row without spots one mark at its anchor, and every other
        /// row one mark per spot.</summary>
        public static System.Collections.Generic.List<PaperProblem> Marks(
            System.Collections.Generic.IEnumerable<SheetRow> rows)
        {
            var list = new System.Collections.Generic.List<PaperProblem>();
            if (rows == null) return list;
            foreach (var x in rows)
            {
                if (x == null) continue;
                // Touching, TooClose, LeaderTooLong and SmallText map to 0, 1, 2 and 3; every
                // other kind maps to 4.
                var kind = (PaperProblemKind)(x.Kind == SheetKind.Touching ? 0
                    : x.Kind == SheetKind.TooClose ? 1
                    : x.Kind == SheetKind.LeaderTooLong ? 2
                    : x.Kind == SheetKind.SmallText ? 3 : 4);
                // Each mark gets its own copy of the row's handles, and its tip is the sentence
                // with the need on a second line.
                Func<LayPt, System.Collections.Generic.List<LayPt[]>, PaperProblem> one = (at, loops)
                    => new PaperProblem {
                        Kind = kind, At = at, Words = x.Word, Measure = x.Measure,
                        Tip = x.Sentence + (string.IsNullOrEmpty(x.Need) ? "" : "\n" + x.Need),
                        Handles = new System.Collections.Generic.List<string>(x.Handles),
                        Loops = loops, Number = x.Number, Row = x, Key = x.Key
                    };
                if (x.Loops != null && x.Loops.Count > 0)
                    list.Add(one(x.At, x.Loops));
                else if (x.Spots.Count == 0)
                    list.Add(one(x.At, null));
                else foreach (var s in x.Spots)
                    list.Add(one(s, null));
            }
            return list;
        }

        public static string Caption(SheetRow x)
        {
            if (x == null) return "";
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(x.Look)) parts.Add(x.Look);
            if (!string.IsNullOrEmpty(x.Measure)) parts.Add(x.Measure);
            // A count above 1 is named "pieces" for grey hatches, "pairs" for touching tags and
            // "things" otherwise.
            if (x.Count > 1) parts.Add(x.Count.ToString(Inv) + (x.Kind == SheetKind.GreyHatch ? " pieces" : x.Kind == SheetKind.Touching ? " pairs" : " things"));
            // The last part is the Xref, marked "(theirs)" when it is one of theirs, or else the
            // viewport's word.
            parts.Add(string.IsNullOrEmpty(x.Xref) ? x.Viewport : x.Xref + (x.Theirs ? " (theirs)" : ""));
            return string.Join(" · ", parts.ToArray());
        }

        public static int KindOrder(SheetKind k)
        {
            // Tag kinds come first, then grey hatches and small text. Other kinds follow at 10
            // plus their enum value, so they keep the enum's order after these.
            switch (k)
            {
                case SheetKind.Touching:              return 0;
                case SheetKind.SizedForAnotherScale:  return 1;
                case SheetKind.TooClose:              return 2;
                case SheetKind.LeaderTooLong:         return 3;
                case SheetKind.GreyHatch:             return 4;
                case SheetKind.SmallText:             return 5;
                default:                              return 10 + (int)k;
            }
        }

        public static string ChipWord(SheetKind k)
        {
            switch (k)
            {
                case SheetKind.GreyHatch:             return "Grey Hatches";
                case SheetKind.SmallText:             return "Small Text";
                case SheetKind.Touching:              return "Touching";
                case SheetKind.TooClose:              return "Too Close";
                case SheetKind.LeaderTooLong:         return "Leader Too Long";
                case SheetKind.SizedForAnotherScale:  return "Sized for Another Scale";
                case SheetKind.AskEnlargement:        return "Questions";
                default:
                    // Kinds found on the drawing itself share the "Drawing Checks" chip; the other
                    // kinds fall under "Sheet".
                    return (k == SheetKind.ThinLine || k == SheetKind.TextOverHatch
                        || k == SheetKind.SmallSymbol || k == SheetKind.SmallDashes
                        || k == SheetKind.NearWhite || k == SheetKind.TextOverText) ? "Drawing Checks" : "Sheet";
            }
        }
    }
}
