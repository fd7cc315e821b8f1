/*
 * Backs a two-page placement settings window, one page for blocks and one for hatches, by turning
 * stored setting cells into a PlaceState and back. Load reads each row of the static Rows table,
 * through AnnoSettings or the plain Db cells, into the page picked by the hatch flag, plus one
 * landing shared by both pages. The window then edits that state through TrackTo, StepBy, Typed
 * and Reset; each clamps to a row or track range and reports whether anything changed. Save writes
 * the state back, mostly to the keys it was read from. Fmt, AtScale, Guide and SavedLine turn the
 * numbers and the Rows and Words tables into text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.Annotation
{
    // Placement Settings: one window, two pages (Blocks and Hatches).
    //   - Save keeps both pages; nothing is placed.
    //   - Reset puts its page back to today's values.
    //   - a typed value that will not read is left alone and named.
    internal static class PlacementSettings
    {
        /// <summary>
        /// The parsing and formatting in this class go through the invariant culture, so a stored
        /// or shown number uses '.' as its decimal mark whatever the user's locale is.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv
            = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// DrawingDen and Den fall back to this denominator when the value they would otherwise use
        /// is not above 1.
        /// </summary>
        public const double ShownScale = 200;
        // The scale the captions use when the drawing has none of its own.

        public const string IncludeB = "anno.IncludeInTagAll";
        public const string IncludeH = "htag.IncludeInTagAll";
        /// <summary>
        /// The three landing keys are read with Dbl and written straight through Db, not through
        /// AnnoSettings. Both pages share them, because the landing lives on the state rather than
        /// on a page.
        /// </summary>
        public const string LandKey = "callout_landing_mm";
        public const string LandMinKey = "callout_landing_min_mm";
        public const string LandMaxKey = "callout_landing_max_mm";
        /// <summary>
        /// Load reads the hatch page's angle from this cell. Save writes it here and also copies it
        /// to htag.QuadrantBaseAngle.
        /// </summary>
        public const string HatchAngleKey = "htag_angle_deg";
        public const string SpacingKey = "htag_spacing_m";
        /// <summary>
        /// This key and HatchMixKey are plain cells. Load treats a missing value as on, and Save
        /// writes them as "1" or "0" directly through Db.
        /// </summary>
        public const string SpacingOnKey = "htag_spacing_on";
        public const string HatchMixKey = "htag_mix";
        public const string HatchNegotiateKey = "htag.NegotiateEnabled";
        /// <summary>
        /// This is the hatch angle Load uses when htag_angle_deg is missing or does not parse,
        /// before it is clamped to the angle row's 0..90.
        /// </summary>
        public const double HatchAngleDefault = 30;

        /// <summary>
        /// Gets the active drawing's plot-scale denominator from Ink.PlotDenominatorOf. It returns
        /// ShownScale when no document is open, when the denominator is not above 1, or when the
        /// lookup throws. For example, 500 gives 500, while 1 or 0 gives 200.
        /// </summary>
        private static double DrawingDen()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices
                    .Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return PlacementSettings.ShownScale;
                string inp;
                double den = LandscapeSuite.Core.Ink.PlotDenominatorOf(doc.Database, out inp);
                // The 1e-9 slack makes a denominator of exactly 1.0 fall back to 1:200, as an
                // unset or 1:1 scale would.
                return den > 1 + 1e-9 ? den : PlacementSettings.ShownScale;
            }
            catch (System.InvalidProgramException) { return PlacementSettings.ShownScale; }
            catch (System.IO.FileNotFoundException) { return PlacementSettings.ShownScale; }
            catch (System.Exception ex)
            { Core.Fault.Note("PlacementSettings.DrawingDen - the captions stay at 1:200", ex); }
            return PlacementSettings.ShownScale;
        }
        // A drawing unit's length in mm, ThumbnailService's own table,
        // which is where the drawing unit's name is named.
        private static double MmPerUnit(string unit)
        {
            return LandscapeSuite.Core.ThumbnailService.UnitNameToMm(unit);
        }
        // A drawing unit's length in mm, kept on the window's own state.
        private static double MmPerUnit(PlaceState s)
        {
            // A null state, or a unit length that is zero or negative, falls back to the table's
            // length for "m".
            return s != null && s.UnitMm > 0 ? s.UnitMm : MmPerUnit("m");
        }
        // Drawing units per millimetre on paper, at the page's scale.
        public static double PerPaperMm(PlaceState s)
        {
            // Both inputs have fallbacks (1:200 and the metre), so a null state still yields a
            // factor.
            return LandscapeSuite.Core.Ink.FactorFor(Den(s), MmPerUnit(s));
        }
        private static double Den(PlaceState s)
        {
            // Den accepts any denominator strictly above 1; otherwise it shows the page at 1:200.
            return s != null && s.ShownDen > 1 ? s.ShownDen : PlacementSettings.ShownScale;
        }
        /// <summary>
        /// Gives drawing units per metre as the metre's length in mm divided by one drawing unit's
        /// length in mm. If the table gives 1000 for "m", a millimetre project (UnitMm 1) yields
        /// 1000 and a metre project yields 1.
        /// </summary>
        public static double PerMetre(PlaceState s) { return MmPerUnit("m") / MmPerUnit(s); }

        /// <summary>
        /// Builds a row without stepper data: Step, Min, Max, Dp, Words and Unit keep their
        /// defaults, so only the id, name, control, keys, defaults and guide are set.
        /// </summary>
        static PlaceRow R(string id, string name, PlaceCtl ctl, string keyB, string keyH,
                          double defB, double defH, string guide)
        {
            return new PlaceRow { Id = id, Name = name, Ctl = ctl, KeyB = keyB, KeyH = keyH,
                                  DefB = defB, DefH = defH, Guide = guide };
        }
        /// <summary>
        /// Builds a Stepper row with its full range. Dp 0 marks a whole-number row, which Typed
        /// rounds and Save writes without decimals.
        /// </summary>
        static PlaceRow S(string id, string name, string keyB, string keyH,
                          double defB, double defH, double step, double min, double max,
                          int dp, string words, string unit, string guide)
        {
            return new PlaceRow { Id = id, Name = name, Ctl = PlaceCtl.Stepper, KeyB = keyB, KeyH = keyH,
                                  DefB = defB, DefH = defH, Step = step, Min = min, Max = max,
                                  Dp = dp, Words = words, Unit = unit, Guide = guide };
        }
        // The drag track for a one- or three-handle row. `G' is the
        // shared guidance key.
        public static PlaceTrack Track(string id, PlaceState s)
        {
            switch (id)
            {
                // The handle names come from the Rows table, so Row must find "from", "pref" and
                // "to"; renaming one of those rows renames its handle.
                case "lead": return new PlaceTrack { Id = "lead", G = "pref", Keys = new[] { "from", "pref", "to" },
                    Names = new[] { PlacementSettings.Row("from").Name, PlacementSettings.Row("pref").Name, PlacementSettings.Row("to").Name },
                    Min = 2, Max = 60, Step = 0.5, Big = 5 };
                // The middle handle's name is a literal here, unlike the row-based names around
                // it.
                case "land": return new PlaceTrack { Id = "land", G = "land", Keys = new[] { "landFrom", "land", "landTo" },
                    Names = new[] { PlacementSettings.Row("landFrom").Name, "Preferred landing", PlacementSettings.Row("landTo").Name },
                    Min = 0, Max = 30, Step = 0.5, Big = 2 };
                // The angle track has a single handle. Its 5-degree step matches the angle row's
                // own step, and its ticks fall every 15 degrees.
                case "ang": return new PlaceTrack { Id = "ang", G = "angle", Keys = new[] { "angle" },
                    Names = new[] { PlacementSettings.Row("angle").Name }, Min = 0, Max = 90, Step = 5, Big = 15,
                    Ticks = new double[] { 0, 15, 30, 45, 60, 75, 90 } };
                case "corr": return new PlaceTrack { Id = "corr", G = "corridor", Keys = new[] { "corridor" },
                    Names = new[] { PlacementSettings.Row("corridor").Name }, Min = 0, Max = 6, Step = 0.5, Big = 1,
                    Ticks = new double[] { 0, 1, 2, 3, 4, 5, 6 } };
                case "gap": return new PlaceTrack { Id = "gap", G = "gapMm", Keys = new[] { "gapMm" },
                    Names = new[] { PlacementSettings.Row("gapMm").Name }, Min = 0, Max = 6, Step = 0.5, Big = 1,
                    Ticks = new double[] { 0, 1, 2, 3, 4, 5, 6 } };
            }
            // An unknown track id gives null, which TrackTo treats as nothing changed.
            return null;
        }
        public static PlaceRow Row(string id)
        {
            // This is a linear search over Rows that returns the first row with the id, or null.
            // Callers such as Track and Save read .Name or .Key on the result directly.
            foreach (PlaceRow r in PlacementSettings.Rows) if (r.Id == id) return r;
            return null;
        }

        // A number to at most four places, without trailing zeros.
        public static string Trim0(double v)
        {
            // First rounds to four places, then the "0.####" format drops trailing zeros. For
            // example, 2.50004 becomes "2.5" and 1.23456 becomes "1.2346".
            double r = System.Math.Round(v * 10000) / 10000;
            return r.ToString("0.####", PlacementSettings.Inv);
        }
        public static string Fmt(string id, double v)
        {
            // An unknown id formats with one place. The clamp to 0..6 keeps dp inside what the six
            // '#' of the format can show.
            PlaceRow r = PlacementSettings.Row(id);
            int dp = r != null ? r.Dp : 1;
            dp = System.Math.Max(0, System.Math.Min(6, dp));
            // A half rounds away from zero, as a typed number expects,
            // not to even as .NET's default does.
            return System.Math.Round(v, dp, System.MidpointRounding.AwayFromZero).ToString("0.######",
                PlacementSettings.Inv);
        }
        public static string Len(PlaceState s, double v)
        {
            return PlacementSettings.Trim0(v) + " mm";
        }
        // A millimetre on paper as the number of drawing units it is, at the
        // page's own scale, said with the drawing's own name for the unit.
        public static string AtScale(PlaceState s, double mm)
        {
            // The paper length is scaled by PerPaperMm. The format depends on the unit's size:
            // units of 1000 mm or more get two fixed places, 10 mm or more one optional place, and
            // smaller units two optional places. If PerPaperMm were 0.2 in a metre project, 8 mm
            // would read "1.60 m at 1:200". The state must not be null, since s.Unit is read
            // directly.
            double drawn = mm * PlacementSettings.PerPaperMm(s);
            double oneU = MmPerUnit(s);
            string big = oneU >= 1000 ? "0.00" : oneU >= 10 ? "0.#" : "0.##";
            return drawn.ToString(big, PlacementSettings.Inv)
                + " " + s.Unit + " at 1:"
                + PlacementSettings.Den(s).ToString("0.##", PlacementSettings.Inv);
        }
        public static double LandMin(PlaceLanding l)
        {
            // A set lower bound never shows above the preferred length; an unset one (0) shows as
            // half of it. With Pref 8: From 0 gives 4, and From 10 gives 8.
            return l.From > 0 ? System.Math.Min(l.From, l.Pref) : l.Pref * 0.5;
        }
        public static double LandMax(PlaceLanding l)
        {
            // A set upper bound never shows below the preferred length; an unset one (0) shows as
            // 2.5 times it. With Pref 8 and To 0, the result is 20.
            return l.To > 0 ? System.Math.Max(l.To, l.Pref) : l.Pref * 2.5;
        }
        // The landing range the track's three handles show: the stored
        // three once set, otherwise the range around the preferred length.
        public static double[] LandShown(PlaceState s)
        {
            PlaceLanding l = s.Landing;
            // Load clears Set, so only a landing handle moved in this session shows the raw three
            // values. After Load the bounds go through LandMin and LandMax. For example, stored
            // From 3, Pref 8, To 12 shows {3, 8, 12}, and stored zeros show {4, 8, 20}.
            if (l.Set) return new[] { l.From, l.Pref, l.To };
            return new[] { PlacementSettings.LandMin(l), l.Pref, PlacementSettings.LandMax(l) };
        }
        // The shown leader range: From..Preferred..To. An empty column
        // falls back to the text or landing length and the page's factors.
        public static double[] Lead(PlaceState s, bool hatch)
        {
            PlacePage p = s.Page(hatch);
            PlaceLanding l = s.Landing;
            // When no preferred leader is stored, the leader falls back to the larger of the text
            // height and the preferred landing.
            double en = System.Math.Max(s.TextMm, l.Pref);
            // An unset column loads as NaN, and NaN > 0 is false, so NaN falls through to the
            // fallback just like 0 does.
            double pref = p.Pref > 0 ? p.Pref : en;
            // For example, TextMm 2.5, landing 8, FacMin 0.5, FacMax 2.0 and all three columns
            // empty give {4, 8, 16}.
            double lo = p.From > 0 ? p.From : pref * p.FacMin;
            double hi = p.To > 0 ? p.To : pref * p.FacMax;
            // Stored ends that would cross the preferred length are pulled onto it, so the three
            // values shown stay in order.
            if (lo > pref) lo = pref;
            if (hi < pref) hi = pref;
            return new[] { lo, pref, hi };
        }
        // Moves one handle of a track to a value: clamped to the track,
        // snapped to its step, and on a three-handle track kept in order
        // around the middle handle. Returns whether anything changed.
        public static bool TrackTo(PlaceState s, bool hatch, string trackId, string key, double v)
        {
            PlaceTrack tr = PlacementSettings.Track(trackId, s);
            if (tr == null) return false;
            PlacePage p = s.Page(hatch);
            // The lead and land tracks work on their shown three-value ranges; a one-handle track
            // works on the page's current value under the key, which is a row id.
            double[] shown = (trackId == "lead" ? PlacementSettings.Lead(s, hatch)
                            : trackId == "land" ? PlacementSettings.LandShown(s)
                            : new[] { p[key] });
            // A key that is not one of the track's handles changes nothing.
            int i = System.Array.IndexOf(tr.Keys, key);
            if (i < 0) return false;
            // The top limit grows to the highest shown value, so a stored value above the track's
            // Max is not pulled down just by touching the track.
            double lo = tr.Min, hi = System.Math.Max(tr.Max, shown[shown.Length - 1]);
            // The value is clamped first and then snapped to the track step. For example, 7.3 on
            // the lead track (step 0.5) becomes round(14.6) × 0.5 = 7.5.
            v = System.Math.Round(System.Math.Max(lo, System.Math.Min(hi, v)) / tr.Step) * tr.Step;
            // Rounding to three places removes floating-point noise left by the step multiply.
            v = System.Math.Round(v * 1000) / 1000;
            if (tr.Keys.Length == 3)
            {
                // The outer handles cannot pass the middle one, and the middle one stays between
                // them. For example, on {4, 8, 16}, dragging "from" to 10 gives 8.
                if (i == 0) v = System.Math.Min(v, shown[1]);
                if (i == 2) v = System.Math.Max(v, shown[1]);
                if (i == 1) v = System.Math.Max(shown[0], System.Math.Min(shown[2], v));
            }
            // When the value does not move, nothing is written, so LeadSet and the landing's Set
            // flag stay as they were.
            if (System.Math.Abs(v - shown[i]) < 1e-9) return false;
            if (trackId == "lead")
            {
                // All three shown values are copied before one is replaced, so derived ends become
                // stored ones. LeadSet then makes Save write the whole range.
                p.From = shown[0]; p.Pref = shown[1]; p.To = shown[2];
                p.LeadSet = true;
                if (i == 0) p.From = v; else if (i == 1) p.Pref = v; else p.To = v;
            }
            else if (trackId == "land")
            {
                PlaceLanding l = s.Landing;
                // The landing is on the state, not the page, so this change shows on both pages.
                // Set makes LandShown and Save use these raw values.
                l.From = shown[0]; l.Pref = shown[1]; l.To = shown[2]; l.Set = true;
                if (i == 0) l.From = v; else if (i == 1) l.Pref = v; else l.To = v;
            }
            else p[key] = v;
            return true;
        }
        // The + and – for one row, on the shown page: a step inside the
        // row's own range.
        public static bool StepBy(PlaceState s, bool hatch, string id, int dir, out string note)
        {
            // An unknown row returns false with no note.
            note = null;
            PlaceRow r = PlacementSettings.Row(id);
            PlacePage p = s.Page(hatch);
            if (r == null) return false;
            // For example, "tries" at 4 with dir +1 becomes 5. At 100 it becomes 101, the clamp
            // returns it to 100, and the "most" note is set.
            double v = System.Math.Round((p[id] + dir * r.Step) * 1000) / 1000;
            // A current value outside the row's range is pulled back inside by any step, and that
            // counts as a change.
            v = System.Math.Max(r.Min, System.Math.Min(r.Max, v));
            if (System.Math.Abs(v - p[id]) > 1e-12) { p[id] = v; return true; }
            // The note depends only on the sign of dir, so dir 0 gets the "least" wording.
            note = dir > 0 ? "That is the most it takes." : "That is the least it takes.";
            return false;
        }
        // A typed number: outside the row's range it is refused and named;
        // inside, it is taken, and a whole-number row rounds it.
        public static bool Typed(PlaceState s, bool hatch, string id, string raw, out string note, out string shown)
        {
            note = null;
            PlaceRow r = PlacementSettings.Row(id);
            PlacePage p = s.Page(hatch);
            // The current value is formatted before any check, so a refused entry can be shown
            // back unchanged. An unknown row gives "" and false.
            shown = r == null ? "" : PlacementSettings.Fmt(id, p[id]);
            if (r == null) return false;
            raw = (raw ?? "").Trim();
            double v;
            // A comma is read as the decimal mark, so "2,5" reads as 2.5. NaN and infinity are
            // tested explicitly because the invariant culture parses "NaN" and "Infinity". The
            // range check uses the unrounded value.
            if (raw.Length <= 0 || !double.TryParse(raw.Replace(',', '.'),
                NumberStyles.Float, PlacementSettings.Inv, out v)
                || double.IsNaN(v) || double.IsInfinity(v) || v < r.Min || v > r.Max)
            {
                // For example, 120 typed into Base Angle gives: Base Angle takes 0° to 90°; “120”
                // is not in it, so it stays 45. An empty entry names only the range.
                note = r.Name + " takes " + PlacementSettings.WordsOf(r, s)
                    + (raw.Length > 0 ? "; “" + raw + "” is not in it, so it stays " + shown + "." : ".");
                return false;
            }
            // A whole-number row rounds a half away from zero.
            v = double.Parse(raw.Replace(',', '.'), NumberStyles.Float, PlacementSettings.Inv);
            // For example, "2.5" typed into Lengths Tried becomes 3.
            if (r.Dp == 0) v = System.Math.Round(v, System.MidpointRounding.AwayFromZero);
            // The shown text is reformatted from the value just taken, so it follows the row's
            // places rather than what was typed.
            shown = PlacementSettings.Fmt(id, v);
            // The same answer typed back is the same number: no change mark.
            if (System.Math.Abs(v - p[id]) < 1e-12) return false;
            p[id] = v;
            return true;
        }
        static string WordsOf(PlaceRow r, PlaceState s)
        {
            // A null state substitutes "m" for {unit}; otherwise the state's unit name is used.
            return (r.Words ?? "").Replace("{unit}", s == null ? "m" : s.Unit);
        }
public static string UnitOf(PlaceRow r, PlaceState s)
        {
            // For example, the "every" row in a metre project gives "m of the same material".
            return (r.Unit ?? "").Replace("{unit}", s == null ? "m" : s.Unit);
        }

        // The guide's strips for the edited page.
        public static string Guide(PlaceState s, bool hatch, string key, string extra)
        {
            // An empty key shows the "picture" strip.
            string k = string.IsNullOrEmpty(key) ? "picture" : key;
            string has = hatch ? "hatch" : "plant";
            string has2 = hatch ? "hatches" : "blocks";
            string ent; string txt;
            PlaceRow r = PlacementSettings.Row(k);
            // A row's own guide takes precedence, then a Words entry. An unknown key falls back to
            // the picture strip, and k is reset so the landing note below is not added.
            if (r != null) txt = r.Guide;
            else if (Words.TryGetValue(k, out ent)) txt = ent;
            else { txt = Words["picture"]; k = "picture"; }
            // {kind} and {kinds} read the edited page: "plant"/"blocks" on Blocks and
            // "hatch"/"hatches" on Hatches. So the gather row on the hatch page says "near its own
            // hatch".
            txt = txt.Replace("{kind}", has).Replace("{kinds}", has2);
            // The three landing keys get an extra sentence because the landing is one value shared
            // by both pages.
            if (k == "land" || k == "landFrom" || k == "landTo")
                txt += " The same landing serves Blocks and Hatches: it is the one the tags are drawn with.";
            // Any extra text goes in front of the strip, separated by a single space.
            return string.IsNullOrEmpty(extra) ? txt : extra + " " + txt;
        }
        public static List<string> GuideKeys()
        {
            // The list holds the row ids in table order, followed by the Words keys.
            List<string> ks = new List<string>();
            foreach (PlaceRow r in PlacementSettings.Rows) ks.Add(r.Id);
            foreach (string k in Words.Keys) ks.Add(k);
            return ks;
        }

        // Put a page back to today's numbers.
        public static void Reset(PlaceState s, bool hatch)
        {
            PlacePage p = s.Page(hatch);
            // Reset never reads the stored columns; it writes today's values into the state, and
            // nothing is stored until Save.
            p.Layout = "auto";
            // The leader and landing rows and the layout are not reset
            // from the row defaults; every other row on the page is.
            // A hatch's every-N distance is 10 metres in the project's unit.
            foreach (PlaceRow r in PlacementSettings.Rows)
                if (r.On(hatch)
                    && r.Ctl != PlaceCtl.Lead && r.Ctl != PlaceCtl.Land && r.Ctl != PlaceCtl.Quick)
                    p[r.Id] = r.Def(hatch);
            // The hatch spacing is worked out from the project unit rather than the row's flat
            // default of 10. If "m" is 1000 mm, a millimetre project gets 10000.
            if (hatch) p["every"] = 10 * PlacementSettings.PerMetre(s);
            // The leader range goes back to "set by the size".
            p.From = double.NaN; p.Pref = double.NaN; p.To = double.NaN; p.LeadSet = false;
            // The landing length and its range bounds go back too.
            s.Landing.Pref = 8; s.Landing.From = 0; s.Landing.To = 0; s.Landing.Set = false;
        }

        // A stored number, or NaN when the column is empty - a bare
        // value that means "not set" is not the same as 0.
        static double Cell(string key)
        {
            // A blank value, an unparsable value, or one not above 0 gives NaN; writing !(v > 0)
            // also catches a parsed NaN. For example, "0" and "-3" both read as unset.
            string raw = LandscapeSuite.Data.Db.GetSetting(key);
            double v;
            if (string.IsNullOrWhiteSpace(raw)
                || !double.TryParse(raw, System.Globalization.NumberStyles.Any,
                    PlacementSettings.Inv, out v)
                || !(v > 0)) return double.NaN;
            return v;
        }
        static double Dbl(string key, double def)
        {
            double v;
            // A missing setting becomes "", which fails to parse and gives def. Unlike Cell, this
            // keeps 0 and negative values.
            return double.TryParse(LandscapeSuite.Data.Db.GetSetting(key) ?? "",
                                   System.Globalization.NumberStyles.Any,
                                   PlacementSettings.Inv, out v) ? v : def;
        }

        // What is in the columns, as the window sees it: AnnoSettings'
        // own clamps and defaults, the hatch page's own keys, and the
        // landing's limits.
        public static PlaceState Load()
        {
            // These two calls run before any cell is read.
            AnnoSettings.EnsurePlainCells();
            AnnoSettings.EnsureDefaults();
            PlaceState s = new PlaceState();
            // If the unit cannot be read, the state falls back to millimetres, so the formatting
            // helpers still have a unit name and length.
            try
            {
                s.Unit = AnnoSettings.CellUnitName();
                s.UnitMm = AnnoSettings.CellUnitMm();
            }
            catch { s.Unit = "mm"; s.UnitMm = 1; }
            s.TextMm = AnnoSettings.TextMm();
            // The drawing's own plot scale, or 1:200 when it has none.
            s.ShownDen = DrawingDen();
            s.Landing.Pref = Dbl(PlacementSettings.LandKey, 8);
            // Negative bounds are floored to 0, which LandMin and LandMax treat as unset.
            s.Landing.From = System.Math.Max(0, Dbl(PlacementSettings.LandMinKey, 0));
            s.Landing.To = System.Math.Max(0, Dbl(PlacementSettings.LandMaxKey, 0));
            // Set starts false, so LandShown derives any bound stored as 0 from the preferred
            // landing.
            s.Landing.Set = false;
            foreach (bool hatch in new[] { false, true })
            {
                PlacePage p = s.Page(hatch);
                p.Hatch = hatch;
                p.Layout = AnnoSettings.Layout(hatch);
                // Each page's AnnoSettings keys carry its own prefix, "anno." or "htag.".
                string pre = hatch ? "htag." : "anno.";
                // The factors that widen an empty leader range around
                // the preferred length.
                p.FacMin = AnnoSettings.Num(pre + "LeaderRangeMinFactor", 0.5, 0.05, 10.0);
                // The defaults and bounds passed are 0.5 within 0.05..10, and 2.0 within 0.05..50.
                p.FacMax = AnnoSettings.Num(pre + "LeaderRangeMaxFactor", 2.0, 0.05, 50.0);
                foreach (PlaceRow r in PlacementSettings.Rows)
                {
                    // Rows that do not belong to this page are skipped.
                    if (!r.On(hatch)) continue;
                    string key = r.Key(hatch);
                    // Quick and Land rows have no case here: the quick choice lives in p.Layout,
                    // and the landing lives in s.Landing, which was read above.
                    switch (r.Ctl)
                    {
                        case PlaceCtl.Switch:
                        case PlaceCtl.Pill:
                            // The hatch spacing and mix switches are plain
                            // cells: anything but "0" is on, and empty is on.
                            if (key == PlacementSettings.SpacingOnKey || key == PlacementSettings.HatchMixKey)
                            {
                                // For example, a missing cell reads as 1, "0" reads as 0, and any
                                // other text reads as 1.
                                p[r.Id] = (LandscapeSuite.Data.Db.GetSetting(key) ?? "1") == "0" ? 0 : 1; break;
                            }
                            p[r.Id] = AnnoSettings.Flag(key, r.Def(hatch) > 0.5) ? 1 : 0; break;
                        case PlaceCtl.Lead:
                            // An unset column stays NaN on the page, so Lead derives that end.
                            double on = Cell(key);
                            if (r.Id == "from") p.From = on; else if (r.Id == "pref") p.Pref = on;
                            else if (r.Id == "to") p.To = on;
                            break;
                        // A negative stored gap is shown as 0.
                        case PlaceCtl.Gap: p[r.Id] = System.Math.Max(0, AnnoSettings.GapMm(hatch)); break;
                        case PlaceCtl.Angle:
                            // The hatch page's angle is held in htag_angle_deg.
                            p[r.Id] = hatch ? PlacementSettings.Clamp(PlacementSettings.Dbl(PlacementSettings.HatchAngleKey, PlacementSettings.HatchAngleDefault), r) : AnnoSettings.Num(key, r.DefB, r.Min, r.Max); break;
                        case PlaceCtl.Stepper:
                            if (r.Id == "corridor") p[r.Id] = PlacementSettings.Clamp(AnnoSettings.CorridorMmOf(hatch), r);
                            else if (r.Id == "every")
                            { double ev = Cell(key); p[r.Id] = ev > 0 ? PlacementSettings.Clamp(ev, r) : 10 * PlacementSettings.PerMetre(s); }
                            else if (r.Id == "maxTries" || r.Id == "spots")
                                p[r.Id] = AnnoSettings.IntCapped(key, (int)r.Def(hatch),
                                    (int)r.Min, (int)r.Max);
                            else p[r.Id] = AnnoSettings.Num(key, r.Def(hatch), r.Min, r.Max);
                            break;
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// NaN gives the row's Blocks default; anything else is clamped to Min..Max. For example,
        /// an angle of 120 becomes 90.
        /// </summary>
        static double Clamp(double v, PlaceRow r)
        {
            return double.IsNaN(v) ? r.DefB : System.Math.Max(r.Min,
                System.Math.Min(r.Max, v));
        }

        public static void Save(PlaceState s)
        {
            foreach (bool hatch in new[] { false, true })
            {
                PlacePage p = s.Page(hatch);
                // The page's layout is written first, through AnnoSettings.Chosen.
                AnnoSettings.Set(hatch ? "htag.TagLayout" : "anno.TagLayout",
                                 AnnoSettings.Chosen(p.Layout));
                if (p.LeadSet)
                {
                    // The values written are the ones shown, derived ends included, each rounded
                    // to four places. So after a drag, the stored range matches what the user saw.
                    double[] sh = PlacementSettings.Lead(s, hatch);
                    AnnoSettings.SetNum(PlacementSettings.Row("from").Key(hatch), PlacementSettings.Round(sh[0]));
                    AnnoSettings.SetNum(PlacementSettings.Row("pref").Key(hatch), PlacementSettings.Round(sh[1]));
                    AnnoSettings.SetNum(PlacementSettings.Row("to").Key(hatch), PlacementSettings.Round(sh[2]));
                    // The leader length is now in mm on paper; recorded
                    // only when a project is open.
                    if (LandscapeSuite.Data.Db.GetCurrentProject() != null)
                        LandscapeSuite.Data.Db.SetSetting("anno.LeaderLenOnPaper", "1");
                }
                else
                {
                    // A column that reads as unset is written empty, so a page put back
                    // by Reset follows the size again.
                    string[] ids = { "from", "pref", "to" };
                    double[] vs = { p.From, p.Pref, p.To };
                    for (int i = 0; i < ids.Length; i++)
                        if (double.IsNaN(vs[i]))
                            AnnoSettings.Set(PlacementSettings.Row(ids[i]).Key(hatch), "");
                }
                // Quick, Lead and Land rows have no case in this loop: the leader range and layout
                // are written above, and the landing after the loop.
                foreach (PlaceRow r in PlacementSettings.Rows)
                {
                    if (!r.On(hatch)) continue;
                    string key = r.Key(hatch);
                    double v = p[r.Id];
                    switch (r.Ctl)
                    {
                        case PlaceCtl.Switch:
                        case PlaceCtl.Pill:
                            // These plain cells are written straight through Db; any value above
                            // 0.5 counts as on.
                            if (key == PlacementSettings.SpacingOnKey || key == PlacementSettings.HatchMixKey) { LandscapeSuite.Data.Db.SetSetting(key, v > 0.5 ? "1" : "0"); break; }
                            AnnoSettings.Set(key, v > 0.5 ? "1" : "0"); break;
                        // A gap of 0 means "off" and is kept as 0.
                        case PlaceCtl.Gap: AnnoSettings.SetNum(key, v); break;
                        // The hatch angle goes to its own cell and to the
                        // hatch page's base-angle key.
                        case PlaceCtl.Angle:
                            // "R" formatting stores a double that parses back to the same value.
                            if (hatch) { LandscapeSuite.Data.Db.SetSetting(PlacementSettings.HatchAngleKey, v.ToString("R", PlacementSettings.Inv));
                                AnnoSettings.SetNum("htag.QuadrantBaseAngle", v); }
                            else AnnoSettings.SetNum(key, v);
                            break;
                        // The every-N spacing is stored exactly; a
                        // whole-number row is written whole.
                        case PlaceCtl.Stepper:
                            // The spacing is written with "R" so it reads back exactly.
                            // Whole-number rows are rounded to the nearest integer and written
                            // without decimals.
                            if (r.Id == "every") { LandscapeSuite.Data.Db.SetSetting(key, v.ToString("R", PlacementSettings.Inv)); }
                            else if (r.Dp == 0)
                                AnnoSettings.Set(key, ((long)System.Math.Round(v)).ToString(PlacementSettings.Inv));
                            else AnnoSettings.SetNum(key, v);
                            break;
                    }
                }
            }
            // The preferred landing is written on every Save, whether or not Set is true.
            LandscapeSuite.Data.Db.SetSetting(PlacementSettings.LandKey, s.Landing.Pref.ToString(PlacementSettings.Inv));
            if (s.Landing.Set)
            {
                // A set bound is stored as a number above 0, so it reads
                // back as set.
                LandscapeSuite.Data.Db.SetSetting(PlacementSettings.LandMinKey, (s.Landing.From > 0 ? s.Landing.From : 1e-6).ToString("R", PlacementSettings.Inv));
                LandscapeSuite.Data.Db.SetSetting(PlacementSettings.LandMaxKey, (s.Landing.To > 0 ? s.Landing.To : 1e-6).ToString("R", PlacementSettings.Inv));
            }
            else
            {
                // With Set false the bounds are written as they are, and a 0 here reads back as
                // unset.
                LandscapeSuite.Data.Db.SetSetting(PlacementSettings.LandMinKey, s.Landing.From.ToString(PlacementSettings.Inv));
                LandscapeSuite.Data.Db.SetSetting(PlacementSettings.LandMaxKey, s.Landing.To.ToString(PlacementSettings.Inv));
            }
        }

        static double Round(double v)
        {
            // This uses the same four-place rounding as Trim0. For example, 7.50000001 is stored
            // as 7.5.
            return System.Math.Round(v * 10000) / 10000;
        }

        public static string LayoutName(PlacePage p)
        {
            // A null page or one where p.Is("quick") is false reads "Auto"; otherwise the quick
            // row's name is used.
            return p == null || !p.Is("quick") ? "Auto" : PlacementSettings.Row("quick").Name;
        }
        public static string SavedLine(PlaceState s)
        {
            // For example, with hatches turned out of Tag All: Placement Settings saved · Blocks:
            // Auto · Hatches: Auto, not in Tag All · then the closing words.
            return "Placement Settings saved · Blocks: " + PlacementSettings.LayoutName(s.Blocks)
                + (s.Blocks.Is("include") ? "" : ", not in Tag All")
                + " · Hatches: " + PlacementSettings.LayoutName(s.Hatches)
                + (s.Hatches.Is("include") ? "" : ", not in Tag All")
                + " · the next Tag One, Tag All and Tag Selected use them.";
        }

        // The rows, in the one order the window paints its pages, each
        // with its own key and default for Blocks and for Hatches.
        public static readonly PlaceRow[] Rows = new[] {
            // At the top: what a run checks before either layout.
            R("include", "Include in Tag All", PlaceCtl.Switch, "anno.IncludeInTagAll", "htag.IncludeInTagAll",
              1, 1, "Include in Tag All: Tag All tags plants and hatches in one act; turn this off and Tag All leaves {kinds} out. Tag Selected still tags what you select."),
            R("quick", "Quick (First Free Spot)", PlaceCtl.Quick, "anno.TagLayout", "htag.TagLayout", 0, 0,
              "Quick (First Free Spot): the old one-pass engine, very fast: each tag takes the first clear spot it finds. Off, the suite lays each group its own best way and tidies where tags crowd."),
            R("from", "May Run Between, from", PlaceCtl.Lead, "anno.LeaderLenMinMm", "htag.LeaderLenMinMm", 0, 0,
              "May Run Between, from: the shortest a leader may shrink to when there is no room at the preferred length. A leader outside this range happens only when there is no room, and is always named."),
            R("pref", "Preferred", PlaceCtl.Lead, "anno.LeaderLenPrefMm", "htag.LeaderLenPrefMm", 0, 0,
              "Preferred: the leader length a tag tries first, in mm on paper; the drawing’s length at this scale is under each number. Today it is empty, meaning the style’s own length. A leader outside May Run Between happens only when there is no room, and is always named."),
            R("to", "May Run Between, to", PlaceCtl.Lead, "anno.LeaderLenMaxMm", "htag.LeaderLenMaxMm", 0, 0,
              "May Run Between, to: the longest a leader may stretch to find room. A leader outside this range happens only when there is no room, and is always named."),
            S("tries", "Lengths Tried", "anno.LeaderRangeSteps", "htag.LeaderRangeSteps", 4, 4, 1, 1, 100, 0, "1 to 100", "jumps",
              "Lengths Tried: how many lengths, from the shortest to the longest, a tag tries in each direction; 1 to 100. Hold + or − to run, or type the number."),
            new PlaceRow { Id = "land", Name = "Landing, Preferred", Ctl = PlaceCtl.Land,
              KeyB = "callout_landing_mm", KeyH = "callout_landing_mm", DefB = 8, DefH = 8, Min = 0, Max = 30, Step = 0.5,
              Guide = "Landing, Preferred: the flat run between the leader’s bend and the bubble, in mm on paper; the drawing’s length at this scale is under each number. It moved here from Tag Settings: it decides where the bubble sits. A landing outside May Stretch Between happens only when there is no room, and is always named." },
            new PlaceRow { Id = "landFrom", Name = "May Stretch Between, from", Ctl = PlaceCtl.Land,
              KeyB = "callout_landing_min_mm", KeyH = "callout_landing_min_mm", Min = 0, Max = 30, Step = 0.5,
              Guide = "May Stretch Between, from: the shortest the landing may shrink to, when a tag has no room at the Preferred landing, or to keep a bubble’s place on a rail or a row line with its leader standing straight. A landing outside this range happens only when there is no room, and is always named." },
            new PlaceRow { Id = "landTo", Name = "May Stretch Between, to", Ctl = PlaceCtl.Land,
              KeyB = "callout_landing_max_mm", KeyH = "callout_landing_max_mm", Min = 0, Max = 30, Step = 0.5,
              Guide = "May Stretch Between, to: the longest the landing may stretch to, when a tag has no room at the Preferred landing (tried before a longer leader), or to reach its bubble’s place on a rail or a row line. A landing outside this range happens only when there is no room, and is always named." },
            new PlaceRow { Id = "gapMm", Name = "Gap Between Tags", Ctl = PlaceCtl.Gap,
              KeyB = "anno.TagGapMm", KeyH = "htag.TagGapMm", DefB = 2, DefH = 2, Min = 0, Max = 6, Step = 0.5,
              Guide = "Gap Between Tags: the space kept clear around every tag, measured from the real bubble, landing and leader. It is not part of the tag itself. Bubble to bubble it keeps the whole gap; a bubble to another tag’s leader or landing, half of it; two leaders running side by side in a comb or a stack, half of it; the stacks’ pitch follows it. In mm on paper, the drawing’s length at this scale under it. It was the Engine’s Bubble Margin (× text); the MLEADER’s own small gap at the end of its landing stays in Tag Settings." },
            new PlaceRow { Id = "angle", Name = "Base Angle", Ctl = PlaceCtl.Angle,
              KeyB = "anno.QuadrantBaseAngle", KeyH = PlacementSettings.HatchAngleKey, DefB = 45, DefH = 30,
              Min = 0, Max = 90, Step = 5, Dp = 0, Words = "0° to 90°", Unit = "°",
              Guide = "Base Angle: the slope a tag starts from, 45° being up-right, up-left, down-right and down-left; on a line of tags it is measured from that line, so 90° is square to it. Drag, use the arrow keys (5° a step) or type it." },
            R("never", "Never Bend It", PlaceCtl.Switch, "anno.AbsoluteAngle", "htag.AbsoluteAngle", 0, 1,
              "Never Bend It: a tag keeps to the base angle and never turns round the plant to find room; off, a layout leaves the angle only where nothing clear fits at it."),
            S("coarse", "Round 3 Sweep", "anno.AngleSweepCoarse", "htag.AngleSweepCoarse", 30, 30, 5, 1, 180, 0, "1° to 180°", "° then",
              "Round 3 Sweep: a tag with no room in the four directions turns round the plant, first in these coarse steps."),
            S("fine", "Round 3 Sweep, then", "anno.AngleSweepFine", "htag.AngleSweepFine", 15, 15, 1, 1, 180, 0, "1° to 180°", "°",
              "Round 3 Sweep, then: the fine steps it turns in after the coarse ones."),
            R("crowd", "Crowded Spots", PlaceCtl.Switch, null, null, 0, 0,
              "Crowded Spots: where tags crowd, the suite tidies them. It lays only the tags a run places; tags already in the drawing never move."),
            R("gather", "Gather Crowded Tags", PlaceCtl.Switch, "anno.GatherCrowded", "htag.GatherCrowded", 1, 1,
              "Gather Crowded Tags: where tags crowd (a dense bed, a bubble on a bubble, a crossing), the suite gathers them into small stacks in the nearest free room, in any direction, with room between them: a straight leader out, its landing stretched to the stack; every other tag stays near its own {kind}. Off: each tag stays near its own {kind}, with no stacks. It lays only the tags a run places."),
            R("offPlants", "Keep Leaders Off Other Plants", PlaceCtl.Switch, "anno.KeepOffPlants", "htag.KeepOffPlants", 1, 1,
              "Keep Leaders Off Other Plants: keeps leaders and bubbles off other plants, routing between them. Turn off when crossing a plant gives a shorter, clearer leader. On, a leader crosses a plant only where nothing else works, and the run counts it; rows in a dense planting comb out first; scattered plants take a clear gap inside, close to their plant, and cross plants to get out only when no gap exists."),
            R("group", "Group the Same Plant", PlaceCtl.Switch, "anno.ClumpEnabled", null, 1, 0,
              "Group the Same Plant: plants of one item standing close share one ×N tag on a wire. On, it is a rule: every run lays the clumps first, then tags the rest."),
            S("atLeast", "At Least", "anno.ClumpMinCount", null, 3, 0, 1, 2, 1000, 0, "2 to 1000", "of the same plant",
              "At Least: the fewest plants of one item that make a group."),
            S("within", "Standing Within", "anno.ClumpSpreadRatio", null, 1.5, 0, 0.1, 0, 20, 1, "0 to 20 times the spread", "× its spread",
              "Standing Within: how close counts as standing together, centre to centre, in the plant’s own spread (1.5 on a 4 m tree is 6 m)."),
            S("unreadable", "Or, Size Unreadable", "anno.ClumpDistanceM", null, 3, 0, 0.5, 0.01, 10000, 2, "0.01 m to 10000 m", "m",
              "Or, Size Unreadable: the distance used instead when a plant’s size cannot be read."),
            S("split", "Split a Clump Over", "anno.ClumpMaxExtentM", null, 30, 0, 5, 0, 100000, 0, "0 m to 100000 m", "m",
              "Split a Clump Over: a group wider than this is cut at its longest gap into two tags, so no wire runs across the plan."),
            R("repeat", "Repeat Across Big Areas", PlaceCtl.Switch, null, "htag_spacing_on", 0, 1,
              "Repeat Across Big Areas: a big hatch gets one more tag for every so much across it."),
            S("every", "Every", null, "htag_spacing_m", 0, 10, 1, 0.01, 1000000000000, 1, "any length above 0", "{unit} of the same material",
              "Every: the distance across a hatch that earns one more tag, in the project’s unit."),
            R("tightest", "Tightest First", PlaceCtl.Pill, "anno.OrderMostConstrained", "htag.OrderMostConstrained", 1, 0,
              "Tightest First: the tag with the least room chooses first."),
            R("mix", "Mix Directions", PlaceCtl.Pill, "anno.MixDirections", "htag_mix", 1, 1,
              "Mix Directions: each tag starts its four directions one step round from its neighbour’s, so they do not all lean one way."),
            R("ask", "Ask 2 Neighbours", PlaceCtl.Pill, "anno.NegotiateEnabled", "htag.NegotiateEnabled", 1, 1,
              "Ask 2 Neighbours: a tag that would be lost may ask a neighbour to step aside, once."),
            R("engine", "Engine", PlaceCtl.Switch, null, null, 0, 0,
              "Engine: the run’s limits and clearances, folded as today."),
            S("maxTries", "Max Tries per Tag", "anno.MaxCandidatesPerTag", "htag.MaxCandidatesPerTag", 500, 500, 50, 4, 100000, 0, "4 to 100,000", "positions, 4 to 100,000",
              "Max Tries per Tag: the most spots one tag tries before it takes its least-bad one."),
            S("spots", "Spots per Area", null, "htag.AnchorSpots", 0, 60, 10, 1, 400, 0, "1 to 400", "spots, 1 to 400",
              "Spots per Area: how many arrow spots inside a hatch are tried."),
            new PlaceRow { Id = "corridor", Name = "Leader Corridor", Ctl = PlaceCtl.Stepper,
              KeyB = "anno.CorridorMm", KeyH = "htag.CorridorMm", DefB = 2.5, DefH = 2.5, Step = 0.5, Min = 0, Max = 1000000, Dp = 1,
              Words = "0 mm or more", Unit = "mm on paper",
              Guide = "Leader Corridor: how wide a leader and its landing count when the engine checks a bubble against them, in mm on paper (it was in text heights: 1 × 2.5 mm text is 2.5 mm). A bubble keeps clear of this band, not just of the thin line, so a wider corridor keeps bubbles further off other leaders. While this row is pointed at, the drawing shows the leader and landing as the band they count as." },
        };

        // The guide's strips that belong to no row. {kind} reads the
        // edited page, so one key serves both pages.
        public static readonly Dictionary<string, string> Words
            = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "picture", "The drawing is one tag, not your plan: the part the row under the pointer sets is lit, drawn with that row’s numbers. Nothing is laid, so it follows every change at once. Tag All tags your drawing." },
            { "kind", "Blocks and Hatches are the two engines, each with its own page. Tag All runs both, blocks first. Tag One lays a plant by Blocks, and a hatch or a run by Hatches." },
            { "reset", "Reset puts every row of this page back to today’s value." },
            { "cancel", "Cancel closes the window and keeps what was saved." },
            { "save", "Save keeps both pages for the next Tag One, Tag All and Tag Selected, and closes the window; nothing is placed." },
        };
    }
}
