using System;
using System.Globalization;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    // The fix ids, and the words a person knows each fix by, so a fix is always
    // named the same way.
    public static class SheetFixes
    {
        public const string ScaleToRead      = "scale";
        public const string TextTo25         = "text25";
        public const string ReLay            = "relay";
        public const string LockIt           = "lock";
        public const string SetScale         = "setscale";
        public const string MatchAnno        = "anno";
        public const string FreezeHere       = "freeze";
        public const string Mask             = "mask";
        public const string LinetypeScale    = "lts";
        public const string TurnOn           = "on";
        public const string UseOfficeCtb     = "ctb";
        public const string AnswerEnlargement = "isenl";
        public const string AnswerPlan        = "isplan";
        public const string NotForPaper       = "notpaper";
        public const string DoorPickHatch    = "door:hatch";
        public const string DoorDimStyle     = "door:dimstyle";
        public const string DoorLayers       = "door:layers";
        public const string DoorPens         = "door:pens";
        public const string DoorCard         = "door:card";
        public const string DoorXrefs        = "door:xrefs";
        public const string Sep              = "\x1F";

        /// <summary>
        /// Ordinal, so only the exact lower-case "door:" prefix marks a fix that opens another
        /// window.
        /// </summary>
        public static bool IsDoor(string id) =>
            id != null && id.StartsWith("door:", StringComparison.Ordinal);

        public static string Words(string id, SheetRow row)
        {
            switch (id)
            {
                // The multiplier is shown with at most two decimals under 10 and one from 10 up;
                // it is blank when there is no row.
                case ScaleToRead:   return "Scale It to Read · ×" +
                        (row == null ? "" : row.Value.ToString(row.Value < 10 ? "0.##" : "0.#",
                            CultureInfo.InvariantCulture));
                case TextTo25:      return "Make Them 2.5 mm";
                case ReLay:         return row != null && row.Kind == SheetKind.LeaderTooLong
                        ? "Re-Lay These Tags" : "Re-Lay These Tags";
                case LockIt:        return "Lock It";
                case SetScale:      return "Set to " + (row == null ? "the Nearest" : row.Arg);
                case MatchAnno:     return "Match the Viewport";
                case FreezeHere:    return "Freeze the Tags Here";
                case Mask:          return "Turn On Their Mask";
                case LinetypeScale: return "Set Its Linetype Scale";
                case TurnOn:        return "Turn It On";
                case UseOfficeCtb:  return "Use the Office's Table";
                case AnswerEnlargement: return "Yes, an Enlargement";
                case AnswerPlan:    return "No, a Plan";
                case NotForPaper:   return "Not Meant for Paper";
                case DoorPickHatch: return "Pick Another Hatch…";
                case DoorDimStyle:  return "Open Its Dimension Style…";
                case DoorLayers:    return "The Standard ▸ Its Layer…";
                case DoorPens:      return "The Standard ▸ Pens and Ink…";
                case DoorCard:      return "Open Its Card…";
                case DoorXrefs:     return "External References…";
                // An unknown id is shown as it stands; null shows as blank.
                default:            return id ?? "";
            }
        }
    }

    // One viewport, as the sheet sees it.
    public sealed class SheetVp
    {
        public string Handle = "";
        public int Index;
        public string Label => "Viewport " + Index.ToString(CultureInfo.InvariantCulture);
        // The scale as the viewport stores it.
        public double CustomScale;
        public double Den;
        public string ScaleWords => "1:" + Den.ToString(Den < 10 ? "0.##" : "0.#",
            CultureInfo.InvariantCulture);
        public double MmPerPaperUnit = 1;     // millimetres per paper unit of the layout
        // Printed millimetres per model unit.
        public double PaperMmPerUnit => CustomScale * MmPerPaperUnit;
        public LayPt ModelCentre;             // the model point on its centre
        public LayPt PaperCentre;             // …and where that lands
        public double TwistRad;
        public System.Collections.Generic.List<LayPt> Clip = new System.Collections.Generic.List<LayPt>();
        // The paper ↔ model map this viewport shows, made once.
        private PaperLayer _layer;
        /// <summary>
        /// Built on first use and kept; fields set after that, such as Clip, Frozen or the scale,
        /// do not reach the cached map.
        /// </summary>
        public PaperLayer Layer2 => _layer ?? (_layer = new PaperLayer
        {
            MmPerUnit = PaperMmPerUnit, TurnRad = TwistRad,
            Origin = ModelCentre, PaperAt = PaperCentre, Clip = Clip, Frozen = Frozen
        });
        // Its clip, mapped through the layer's FromPaper.
        public System.Collections.Generic.List<LayPt> Patch()
        {
            var l = Layer2;
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(Clip, l.FromPaper));
        }
        public double WidthMm, HeightMm, AnnoScale;
        public System.Collections.Generic.HashSet<string> Frozen =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Layers carrying a viewport override.
        public System.Collections.Generic.HashSet<string> Greyed =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string AnnoName = "";
        public bool On = true;
        public bool Locked;
        public bool Plan = true;
        public SheetType Type;
        public bool AskEnlargement;
        public bool LayerPrints = true;       // the viewport's own LayerPrint
        public string Layer = "";
        // Model point → sheet.
        public LayPt ToPaper(LayPt model) => Layer2.ToPaper(model);

        /// <summary>
        /// A clip of fewer than three points encloses nothing, so no point counts as shown.
        /// </summary>
        public bool Shows(LayPt model) => Clip.Count >= 3 && LayMath.Inside(Clip, ToPaper(model));
    }

    public sealed class SheetLayout
    {
        public int Tab;
        public string Name = "";
        public bool IsSheet = true;
        public double PaperW, PaperH;              // mm
        public double MmPerPaperUnit = 1;
        public string Media = "";
        // The layout's name, with its paper's name where there is one.
        public string Words
        {
            get
            {
                string n = PaperSheets.PaperName(Media, PaperW, PaperH);
                return string.IsNullOrEmpty(n) ? Name : Name + " (" + n + ")";
            }
        }
        public string StyleSheet = "";
        public bool PlotStyles = true;
        public readonly System.Collections.Generic.List<SheetVp> Vps =
            new System.Collections.Generic.List<SheetVp>();
        public readonly System.Collections.Generic.List<PaperPrim> Paper =
            new System.Collections.Generic.List<PaperPrim>();
    }

    // A symbol block as the sheet reads it.
    public sealed class SymbolRec
    {
        public string Handle = "";
        public string Name = "";        // block name
        public string Layer = "";
        public string Xref = "";
        // Its own extent corners.
        public LayPt[] Corners;
    }

    // An attached drawing, and where it sits on this sheet.
    public sealed class XrefRec
    {
        public string Name = "";                 // how the drawing references it
        public string Path = "";
        public string Status = "";
        public string Handle = "";
        public Xf2 M = Xf2.Identity;
        public bool Resolved;
        public LayPt At;                         // its origin, where it is put
        public LayPt[] Box;                      // its outline
        public System.Collections.Generic.List<LayPt> Clip;
    }

    // One of the drawing's standard scales.
    public sealed class StdScale
    {
        public string Name = "";
        public double Ratio;
    }

    public sealed class SheetRead
    {
        public string Path = "";
        public string Name = "";
        public double Mm = 1;
        public readonly System.Collections.Generic.List<SheetLayout> Layouts =
            new System.Collections.Generic.List<SheetLayout>();
        public System.Collections.Generic.List<PaperPrim> Model =
            new System.Collections.Generic.List<PaperPrim>();

        // The tags, for the tag spacing check.
        public System.Collections.Generic.List<TagSpacing.Tag> Tags =
            new System.Collections.Generic.List<TagSpacing.Tag>();

        // Which tags are areas.
        public System.Collections.Generic.List<bool> TagIsArea =
            new System.Collections.Generic.List<bool>();
        // Which layer each tag is drawn on.
        public System.Collections.Generic.List<string> TagLayers =
            new System.Collections.Generic.List<string>();
        // The scale each tag is drawn at.
        public System.Collections.Generic.List<double> TagDen =
            new System.Collections.Generic.List<double>();
        // Which attached file each tag is drawn in, where it is one.
        public System.Collections.Generic.List<string> TagXref =
            new System.Collections.Generic.List<string>();

        public double TagGapMm;         // the smallest tag-to-tag distance, in mm of print
        public double TagCorridorMm;
        public double TagGapMmArea;     // the area-tag twin of the two above
        public double TagCorridorMmArea;

        // The office's plot style table: "" none.
        public string OfficeCtb = "";

        // The drawing's own plot style table.
        public string PresentationCtb = "";

        public double Ltscale = 1;

        public double LtFactorModel = 1;
        public bool Psltscale = true;
        public readonly System.Collections.Generic.List<StdScale> Scales =
            new System.Collections.Generic.List<StdScale>();

        public readonly System.Collections.Generic.List<SymbolRec> Symbols =
            new System.Collections.Generic.List<SymbolRec>();
        public readonly System.Collections.Generic.List<XrefRec> Xrefs =
            new System.Collections.Generic.List<XrefRec>();
        public readonly System.Collections.Generic.Dictionary<string, string> XrefPaths =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly System.Collections.Generic.HashSet<string> Theirs =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public double ModelDen;

        // The keys of what was left as it is.
        public readonly System.Collections.Generic.HashSet<string> Left =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        // Boxes marked as not meant for paper, as min x, min y, max x, max y.
        public readonly System.Collections.Generic.List<double[]> NotForPaper =
            new System.Collections.Generic.List<double[]>();

        // Areas shown by other drawings, and which drawing shows each.
        public readonly System.Collections.Generic.List<LayPt[]> ShownElsewhere =
            new System.Collections.Generic.List<LayPt[]>();
        public readonly System.Collections.Generic.List<string> ShownBy =
            new System.Collections.Generic.List<string>();
    }

    // The limits a sheet is judged by, as numbers in paper mm.
    public sealed class PaperLimits
    {
        public double TextMm = 1.8;
        public double GreyMm = 0.5;
        public double InkPct = 50;        // ink at this share of the page reads as grey
        public double MergeMm = 3;
        public bool TextOnlyIfShown;
        public bool GreyAllowed;
        public bool TagsJudged = true;
        public const string TextKey = "text";
        public const string GreyKey = "grey";
        public const string MergeKey = "merge";
        public const string OfficePrefix = "paperlimit_office:";
        public const string ProjectPrefix = "pj_paperlimit:";

        public PaperLimits Copy() => (PaperLimits)MemberwiseClone();

        public static PaperLimits Default(SheetType t)
        {
            // One rule for every type; a section, a key plan and a presentation
            // each turn some of it off or on.
            var p = new PaperLimits();
            // Sections and key plans do not judge tags; key plans and presentations allow grey,
            // and a key plan judges text only where it is shown.
            if (t == SheetType.Section) { p.TagsJudged = false; }
            if (t == SheetType.KeyPlan) { p.GreyAllowed = true; p.TagsJudged = false;
                p.TextOnlyIfShown = true; }
            if (t == SheetType.Presentation) p.GreyAllowed = true;
            return p;
        }

        // The project's value, then the office's, then the fallback.
        public static double Resolve(string projectValue, string officeValue, double fallback)
        {
            // A blank or unreadable project value falls through to the office's, not to the
            // fallback.
            if (TryMm(projectValue, out var p)) return p;
            if (TryMm(officeValue, out var o)) return o;
            return fallback;
        }

        static bool TryMm(string s, out double v)
        {
            v = 0;
            // Only a number strictly between 0 and 100 counts, and a comma is read as a decimal
            // point, so "2,5" and "2.5" agree; anything else falls through to the next source.
            return !string.IsNullOrWhiteSpace(s)
                && double.TryParse(s.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v)
                && v > 0 && v < 100;
        }

        // One reader for every caller: the type's defaults, with each limit
        // resolved from the project's and the office's settings.
        public static PaperLimits For(SheetType t, System.Func<string, string> project,
                System.Func<string, string> office)
        {
            var p = Default(t);
            // Both readers may be null, and that source is then skipped; keys are per type, as in
            // "plan|text".
            string P(string k) => project?.Invoke(PaperLimits.KeyOf(t, k));
            string O(string k) => office?.Invoke(PaperLimits.KeyOf(t, k));
            // Only text, grey and merge are read from settings; InkPct and the on/off flags always
            // come from the type's defaults.
            p.TextMm = Resolve(P(TextKey), O(TextKey), p.TextMm);
            p.GreyMm = Resolve(P(GreyKey), O(GreyKey), p.GreyMm);
            p.MergeMm = Resolve(P(MergeKey), O(MergeKey), p.MergeMm);
            return p;
        }

        /// <summary>
        /// The type name is lower-cased so stored keys don't depend on the enum's casing.
        /// </summary>
        public static string KeyOf(SheetType t, string limit) => t.ToString().ToLowerInvariant() + "|" + limit;

        public static string TypeWords(SheetType t)
        {
            switch (t)
            {
                case SheetType.Enlargement: return "Enlargement";
                case SheetType.Section:    return "Section or Detail";
                case SheetType.KeyPlan:     return "Key Plan";
                case SheetType.Presentation:return "Presentation";
                default:                    return "Plan";
            }
        }
    }

    // Whether a hatch prints grey: its lines too close together, or too much ink.
    public static class InkRule
    {
        // One family of lines at scale ppu: the share of a cell the lines ink.
        public static double FamilyInk(PatFamily f, double ppu, double penMm)
        {
            if (f == null || !(ppu > 0)) return 0;
            // Lines of a family repeat every |Dy| pattern units; at ppu paper mm per unit that is
            // the printed gap between neighbouring lines.
            double step = Math.Abs(f.Dy) * ppu;
            if (!(step > 1e-9)) return 0;
            double w = Math.Max(0, penMm);
            // A continuous line inks a strip one pen wide in every step, so the share is pen over
            // step, capped at 1: a 0.25 mm pen on lines 0.5 mm apart inks half the cell.
            if (f.Dashes == null || f.Dashes.Length == 0) return Math.Min(1, w / step);
            // Positive dashes are drawn, negative ones are gaps, and zero is a dot; all of them
            // count toward the length of the repeat.
            double len = 0, ink = 0;
            foreach (double d in f.Dashes)
            {
                double a = Math.Abs(d) * ppu;
                len += a;
                if (d > 0) ink += a * w;
                // A dot — a zero-length dash — is a circle the pen traces, not a stroke.
                else if (Math.Abs(d) < 1e-12) ink += Math.PI * (w / 2) * (w / 2);
            }
            // The ink falls in a cell one step high and one repeat long; with no length at all it
            // is treated as a continuous line.
            return len > 1e-9 ? Math.Min(1, ink / (step * len)) : Math.Min(1, w / step);
        }

        public static bool Continuous(PatFamily f) =>
            f == null ? false : (f.Dashes == null || f.Dashes.Length == 0
                || System.Linq.Enumerable.All(f.Dashes, d => d > 0));

        // The whole hatch: families overlaid multiply the ink not covered by each.
        public static double Ink(System.Collections.Generic.IList<PatFamily> fams,
            double ppu, double penMm)
        {
            // Each family leaves 1 − ink of the paper bare and the bare shares multiply, so two
            // families of 0.5 each give 1 − 0.25 = 0.75, not 1.0.
            if (fams == null) return 0;
            double keep = 1;
            foreach (var f in fams) keep *= 1 - FamilyInk(f, ppu, penMm);
            return 1 - keep;
        }

        // The closest spacing of the continuous families, in paper mm; dashed and
        // dotted families are not judged.
        public static double ClosestContinuousMm(
            System.Collections.Generic.IList<PatFamily> fams, double ppu)
        {
            // With no continuous family this stays at MaxValue and 0 comes back, which Grey reads
            // as nothing to judge by spacing.
            double best = double.MaxValue;
            if (fams != null) foreach (var f in fams)
            {
                if (!Continuous(f)) continue;
                double gap = Math.Abs(f.Dy) * ppu;       // paper mm between one line and the next
                if (gap > 1e-9 && gap < best) best = gap;
            }
            return best != double.MaxValue ? best : 0;
        }

        // Grey when the continuous lines are closer than greyMm, or the ink share
        // reaches inkPct. Pure.
        public static bool Grey(System.Collections.Generic.IList<PatFamily> fams,
            double ppu, double penMm, double greyMm, double inkPct,
            out double apartMm, out double inkShare)
        {
            apartMm = ClosestContinuousMm(fams, ppu);
            inkShare = Ink(fams, ppu, penMm);
            // Spacing counts only when there is some, and the 1e-9 margins stop a value sitting
            // exactly on a limit from flipping either way on rounding.
            if (apartMm > 0 && apartMm < greyMm - 1e-9) return true;
            return inkShare * 100 >= inkPct - 1e-9;
        }

        // The smallest hatch scale, rounded up to step, at which the hatch no
        // longer prints grey; 0 where none up to 64 times the old one does.
        public static double ScaleToRead(double oldScale,
            System.Collections.Generic.IList<PatFamily> fams,
            double ppu, double penMm, double greyMm, double inkPct,
            double step = 0.25)
        {
            // A scale of zero, negative or NaN, or a hatch with no families, has no answer and
            // gives 0.
            if (!(oldScale > 0) || fams == null || fams.Count == 0) return 0;
            Func<double, bool> isGrey = f => Grey(Scaled(fams, f), ppu, penMm,
                greyMm, inkPct, out _, out _);
            // Already readable at its own scale, so the old scale is kept and never shrunk.
            if (!isGrey(1)) return oldScale;           // no need for a bigger scale
            double lo = 1, hi = 2;
            // Doubles the factor until the hatch reads, so lo is always grey and hi always reads;
            // by 128 it stops with 0.
            while (isGrey(hi))
            {
                lo = hi;
                hi *= 2;
                if (hi > 64) return 0;                 // gives up past 64
            }
            // Fifty halvings pin the edge far below the rounding step while keeping hi on the side
            // that reads.
            for (int i = 0; i < 50; i++)
            {
                double m = (lo + hi) / 2;
                if (isGrey(m)) lo = m; else hi = m;
            }
            double need = oldScale * hi;
            // Rounded up to the step so the result is never below what reads: an old scale of 1
            // needing 1.3 gives 1.5 at the default 0.25.
            double r = Math.Ceiling(need / step - 1e-9) * step;
            if (r < need - 1e-12) r += step;
            return r;
        }

        // The families scaled by f: offsets, spacing and dashes alike. Pure.
        public static System.Collections.Generic.List<PatFamily> Scaled(
            System.Collections.Generic.IList<PatFamily> fams, double f)
        {
            // Offsets, spacing and dashes are all multiplied by f, the same way a larger hatch
            // scale prints; the angle stays. A null dash list is read as continuous.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(fams,
                x => new PatFamily(x.Angle, x.X0 * f, x.Y0 * f,
                    x.Dx * f, x.Dy * f, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                        x.Dashes ?? new double[0], d => d * f)))));
        }

        public static double RoundUp(double v, double step = 0.25) =>
            !(v > 0) ? step : Math.Ceiling(v / step - 1e-9) * step;
    }

    // The answers given about a drawing, kept with its project.
    public static class SheetPrefs
    {
        // Keys use the normalized, lower-cased path.
        static string P(string path)
        {
            // Keys are lower-cased so two spellings of one path share answers; when normalizing
            // throws, the raw path is used instead.
            try { return (DrawingPath.Normalize(path) ?? path ?? "").ToLowerInvariant(); }
            catch { return (path ?? "").ToLowerInvariant(); }
        }
        public static string LeftKey(string path) => "pj_paperleft:" + P(path);
        public static string NotKey(string path) => "pj_papernot:" + P(path);

        // Whether a viewport is an enlargement, asked until someone answers.
        public static string EnlKey(string path, string layout, string handle) =>
            "pj_paperenl:" + P(path) + "|" + layout + "|" + handle;

        static string Get(string key)
        {
            // The project's setting where a project is open; this session's otherwise.
            try
            {
                // With a project open its setting is the answer even when null; the session's
                // store is read only when there is no project or the lookup throws.
                if (LandscapeSuite.Data.Db.GetCurrentProject() != null)
                    return LandscapeSuite.Data.Db.GetSetting(key);
            }
            catch { }
            lock (_session) return _session.TryGetValue(key, out var v) ? v : null;
        }

        // Boxes as "x0,y0,x1,y1;…", each read into minimum and maximum.
        public static System.Collections.Generic.List<double[]> Boxes(string v)
        {
            var r = new System.Collections.Generic.List<double[]>();
            if (string.IsNullOrEmpty(v)) return r;
            foreach (var part in v.Split(';'))
            {
                var n = part.Split(',');
                if (n.Length != 4) continue;
                var d = new double[4];
                bool ok = true;
                // A box is kept only when all four numbers parse; "1,2,3" or a word is skipped
                // without ending the rest.
                for (int k = 0; ok && k < 4; k++)
                    ok &= double.TryParse(n[k],
                        System.Globalization.NumberStyles.Float, Inv, out d[k]);
                // Corners are put in min then max order, so a box saved with reversed corners
                // still reads right.
                if (ok) r.Add(new[] { Math.Min(d[0], d[2]), Math.Min(d[1], d[3]),
                                      Math.Max(d[0], d[2]), Math.Max(d[1], d[3]) });
            }
            return r;
        }

        // "1" for an enlargement, "0" for a plan, null when not answered.
        public static string Enlargement(string path, string layout, string handle)
        {
            var v = Get(EnlKey(path, layout, handle));
            // Anything other than "1" or "0" reads as not yet answered, so the question is asked
            // again.
            return v == "1" || v == "0" ? v : null;
        }
        public static void AnswerEnlargement(string path, string layout, string handle, bool yes) =>
            Put(EnlKey(path, layout, handle), yes ? "1" : "0");

        static void Put(string key, string value)
        {
            // When the project write throws, the value is still kept in the session store, so the
            // answer lasts until the session ends.
            try { if (LandscapeSuite.Data.Db.GetCurrentProject() != null) { LandscapeSuite.Data.Db.SetSettingIfChanged(key, value); return; } }
            catch (Exception ex) { Fault.Note("SheetPrefs — kept for this session only", ex); }
            lock (_session) _session[key] = value;       // where there is no project
        }

        public static void Apply(SheetRead s)
        {
            if (s == null) return;
            // Cleared first so an answer removed from the settings does not linger from an earlier
            // read.
            s.Left.Clear(); s.NotForPaper.Clear();
            foreach (var k in Split(Get(LeftKey(s.Path)))) { s.Left.Add(k); }
            foreach (var b in Boxes(Get(NotKey(s.Path)))) { s.NotForPaper.Add(b); }
        }

        static System.Collections.Generic.IEnumerable<string> Split(string v) =>
            string.IsNullOrEmpty(v) ? System.Linq.Enumerable.Empty<string>()
                : System.Linq.Enumerable.Where(v.Split('\n'), x => x.Length > 0);

        public static void LeaveIt(string path, string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            var l = System.Linq.Enumerable.ToList(Split(Get(LeftKey(path))));
            // A key already left is not written again, so the list holds no duplicates.
            if (l.Contains(key)) return;
            l.Add(key);
            Put(LeftKey(path), string.Join("\n", l.ToArray()));
        }

        // Adds a box to those not meant for paper.
        public static void NotMeantForPaper(string path, double x0, double y0, double x1, double y1)
        {
            var cur = Get(NotKey(path)) ?? "";
            string box = string.Join(",", System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(new[] { x0, y0, x1, y1 }, x => x.ToString("R", Inv))));
            Put(NotKey(path), cur.Length > 0 ? cur + ";" + box : box);
        }
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        // The office's number for a limit, or the fallback.
        public static double OfficeLimit(SheetType t, string limit, double fallback) =>
            PaperLimits.Resolve(null, Office(PaperLimits.KeyOf(t, limit)), fallback);

        // The project's number for a limit, then the office's, then the fallback.
        public static double ProjectLimit(SheetType t, string limit, double fallback) =>
            PaperLimits.Resolve(Project(PaperLimits.KeyOf(t, limit)),
                Office(PaperLimits.KeyOf(t, limit)), fallback);

        static string Office(string tail)
        {
            try { return LandscapeSuite.Data.Db.GetSetting("paperlimit_office:" + tail); }
            catch { return null; }
        }
        static string Project(string tail)
        {
            try
            {
                // A project value counts only when it is marked as the project's own override;
                // otherwise null lets the office's value show through.
                return LandscapeSuite.Data.Db.GetCurrentProject() != null && LandscapeSuite.Data.Db.IsProjectOverride("pj_paperlimit:" + tail)
                    ? LandscapeSuite.Data.Db.GetSetting("pj_paperlimit:" + tail) : null;
            }
            catch { return null; }
        }
        public static PaperLimits Limits(SheetType t) =>
            PaperLimits.For(t, Project, Office);
        public static void SetOffice(SheetType t, string limit, double mm)
        {
            try { LandscapeSuite.Data.Db.SetSettingIfChanged("paperlimit_office:" + PaperLimits.KeyOf(t, limit), mm.ToString("R", Inv)); }
            catch (Exception ex) { Fault.Note("SheetPrefs — the office's limit was not kept", ex); }
        }
        public static void SetProject(SheetType t, string limit, double mm)
        {
            try { LandscapeSuite.Data.Db.SetSettingIfChanged("pj_paperlimit:" + PaperLimits.KeyOf(t, limit), mm.ToString("R", Inv)); }
            catch (Exception ex) { Fault.Note("SheetPrefs — the project's limit was not kept", ex); }
        }
        // A project's own limit removed, so it falls back to the office's.
        public static void ClearProject(SheetType t, string limit)
        {
            try { LandscapeSuite.Data.Db.ClearProjectOverride("pj_paperlimit:" + PaperLimits.KeyOf(t, limit)); }
            catch (Exception ex) { Fault.Note("SheetPrefs — the project's limit was not cleared", ex); }
        }

        // The effective values of every type, as a string.
        public static string LimitStamp()
        {
            var b = new System.Text.StringBuilder();
            foreach (SheetType t in System.Enum.GetValues(typeof(SheetType)))
            { var l = Limits(t); b.Append(l.TextMm).Append(',').Append(l.GreyMm)
                .Append(',').Append(l.MergeMm).Append(';'); }
            return b.ToString();
        }
        static readonly System.Collections.Generic.Dictionary<string, string> _session =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
    }
}
