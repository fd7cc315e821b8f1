using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Core {

    /// <summary>
    /// Coloured drawing tabs: a drawing's tab wears the colour of its
    /// category (set on its Drawings card, or read from its file name),
    /// and a marker beside it shows a known state. Layout tabs show
    /// whether they are a sheet of the set, issued, or changed since
    /// their last issue. The palette lives in the suite's settings: the
    /// office's list, or the current project's own copy once it has one.
    /// </summary>
    public static class TabColours {

        // The office's starting list, then the current project's own list
        // once the job has one of its own. The list itself is a JSON array
        // of name/code/colour/words rows.
        public const string OfficeKey = "dwg_cats_office";
        public const string JobKey = "pj_dwg_cats";
        // One switch for the whole feature and one for the marks.
        public const string SwitchColour = "tabs_colour";
        public const string SwitchMarks = "tabs_marks";
        // Set once the note has been shown.
        public const string NoteKey = "tabs_note_said";

        /// <summary>
        /// Share of the category colour left on an unpicked tab, over the strip colour.
        /// </summary>
        public const double MutedShare = 0.30;

        // The Δ on a layout tab's mark.
        public const string DeltaGlyph = "Δ";

        // The chip for a drawing that is not on this job's list.
        public const string NotListedChip = "Not on the List";

        /// <summary>
        /// The glyphs here and in MarksLegend must stay in step with StateGlyph and LayoutTab,
        /// which draw them.
        /// </summary>
        public const string Note = "Coloured tabs: a drawing tab wears its "
            + "drawing's category colour (the picked one full and bold, the "
            + "others muted); ⊘ = the suite is locked out of that drawing · "
            + "○ = the drawing is in no project · a grey number = its Health "
            + "rows · on a layout tab □ = a sheet in the set, ■ A = issued at "
            + "A, ■ A Δ = changed since it went out at A. Settings ▸ While "
            + "You Draw turns them off.";

        public const string MarksLegend = "⊘ locked out · ○ in no project · "
            + "□ a sheet in the set · ■ A issued at A · ■ A Δ changed since "
            + "its last issue";

        // ---------- the palette itself ----------

        /// <summary>The built-in starting list: names, two-digit codes,
        /// colours and the words a file name may use.</summary>
        public static List<DwgCat> Defaults() {
            return new List<DwgCat> {
                C("Base / Survey",    "00", "#A3A8AF", "BASE, SURVEY, TOPOGRAPHIC, TOPO, EXISTING"),
                C("Grading and Levels","10","#A4B04F", "GRADING, LEVELS"),
                C("Setting Out",      "20", "#8086EA", "SETTING OUT, SETOUT, SETTING-OUT"),
                C("Hardscape",        "30", "#BCAE93", "HARDSCAPE, PAVING"),
                C("Softscape",        "40", "#3DB596", "SOFTSCAPE, PLANTING"),
                C("Lighting",         "50", "#E4D45C", "LIGHTING"),
                C("Furniture",        "60", "#B18AE6", "FURNITURE"),
                C("Irrigation",       "71", "#4DB6E0", "IRRIGATION"),
                C("Drainage",         "72", "#5D8DE6", "DRAINAGE"),
                C("Fire and Life Safety","80","#DB6CB4", "FIRE"),
                C("Details",          "90", "#93A0B5", "DETAIL, DETAILS"),
                C("Presentation",     "",  "#CF8FD8", "PRESENTATION, RENDER, RENDERED"),
                C("Coordination / MEP","", "#8A9099", "MEP, COORDINATION"),
            };
        }

        private static DwgCat C(string n, string code, string col, string words) {
            return new DwgCat { Name = n, Code = code, Colour = col, Words = words };
        }

        // ---------- list <-> JSON ----------

        /// <summary>JSON array of name/code/colour/words rows.</summary>
        public static string ToJson(List<DwgCat> list) {
            var sb = new System.Text.StringBuilder("[");
            bool first = true;
            // A null list writes "[]" and null rows are skipped, so a list with holes still writes
            // valid rows.
            foreach (DwgCat c in list ?? new List<DwgCat>()) {
                if (c == null) { continue; }
                if (!first) { sb.Append(','); }
                first = false;
                sb.Append('{');
                Json.Prop(sb, "name",   (c.Name ?? "").Trim(), true);
                Json.Prop(sb, "code",   (c.Code ?? "").Trim(), true);
                Json.Prop(sb, "colour", (c.Colour ?? "").Trim(), true);
                Json.Prop(sb, "words",  (c.Words ?? "").Trim(), false);
                sb.Append('}');
            }
            return sb.Append(']').ToString();
        }

        /// <summary>The list a raw value holds, or null when it holds no
        /// usable list (so a read can fall to the fallback).</summary>
        public static List<DwgCat> FromJson(string raw) {
            if (string.IsNullOrWhiteSpace(raw)) { return null; }
            try {
                Json.Node n = Json.Parse(raw);
                if (n == null || n.Items == null) { return null; }
                var list = new List<DwgCat>();
                foreach (Json.Node it in n.Items) {
                    string name = Sv(it, "name");
                    // Rows without a name are dropped; a bad or missing colour falls to a neutral
                    // grey instead of dropping the row.
                    if (name.Length == 0) { continue; }
                    list.Add(new DwgCat {
                        Name = name, Code = Sv(it, "code"),
                        Colour = NormHex(Sv(it, "colour")) ?? "#9AA3AD",
                        Words = Sv(it, "words"),
                    });
                }
                // A list with no named rows reads as none, so an empty saved list falls back like
                // a missing one.
                return list.Count == 0 ? null : list;
            } catch {
                return null;
            }
        }

        private static string Sv(Json.Node n, string k) {
            Json.Node v = n == null ? null : n[k];
            return v == null ? "" : (v.AsString ?? "").Trim();
        }

        /// <summary>The first thing wrong with a list, in words, or null:
        /// a missing or repeated name, a bad or repeated code, a missing
        /// colour, or a colour that reads as a warning.</summary>
        public static string Problem(List<DwgCat> list) {
            // Names and codes are compared without case; checks run in order and only the first
            // problem is returned.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DwgCat c in list ?? new List<DwgCat>()) {
                string n = (c.Name ?? "").Trim();
                if (n.Length == 0) { return "A category has no name yet."; }
                if (!names.Add(n)) { return n + " is in the list twice."; }
                string code = (c.Code ?? "").Trim();
                if (code.Length > 0) {
                    // The length is tested before the digits, so "400" fails on length and "4a" on
                    // digits; empty codes are allowed and never collide.
                    if (code.Length > 2 || !IsDigits(code)) {
                        return n + "'s code is one or two digits (40), or nothing.";
                    }
                    if (!codes.Add(NormCode(code))) {
                        return "Two categories have the code " + NormCode(code) + ".";
                    }
                }
                if (NormHex(c.Colour) == null) {
                    return n + " has no colour.";
                }
                // A warning-like colour is refused so a category never reads as a lock, health or
                // issue state.
                if (IsSeverity(c.Colour)) {
                    return n + "'s colour reads as a warning (a strong red, "
                        + "amber or green): pick a quieter one.";
                }
            }
            return null;
        }

        public static string NormHex(string hex) {
            byte r, g, b;
            if (!TryHex(hex, out r, out g, out b)) { return null; }
            return Hex(r, g, b);
        }

        // ---------- colour arithmetic ----------

        public static bool TryHex(string hex, out byte r, out byte g, out byte b) {
            r = g = b = 0;
            string h = (hex ?? "").Trim().TrimStart('#');
            // An eight-digit value is read as alpha then colour, so its first two digits are
            // dropped: "#FF3DB596" reads as "#3DB596". Any other length but six fails.
            if (h.Length == 8) { h = h.Substring(2); }
            if (h.Length != 6) { return false; }
            int v;
            // HexNumber takes hex digits only, with no sign or prefix, so "0x3DB596" or a stray
            // space inside the value fails here rather than parsing to something else.
            if (!int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) {
                return false;
            }
            r = (byte)((v >> 16) & 0xFF);
            g = (byte)((v >> 8) & 0xFF);
            b = (byte)(v & 0xFF);
            return true;
        }

        public static string Hex(byte r, byte g, byte b) {
            return "#" + r.ToString("X2", CultureInfo.InvariantCulture)
                + g.ToString("X2", CultureInfo.InvariantCulture)
                + b.ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>Colour mixing in straight sRGB (share = how much of
        /// over remains on top of under).</summary>
        public static string Mix(string over, string under, double share) {
            byte r1, g1, b1, r2, g2, b2;
            // A bad colour on either side gives the other one normalised, or null when both are
            // bad.
            if (!TryHex(over, out r1, out g1, out b1)) { return NormHex(under); }
            if (!TryHex(under, out r2, out g2, out b2)) { return NormHex(over); }
            // Share is clamped to 0..1, so a caller's out-of-range share gives the pure over or
            // pure under colour, never a wrapped byte.
            share = Math.Max(0, Math.Min(1, share));
            // Each channel is under + (over − under) × share, rounded to the nearest byte with
            // midpoints going to the even one: black at 0.35 over 0x3D (61) gives 61 − 61 × 0.35 =
            // 39.65, so 40 (0x28).
            Func<byte, byte, byte> mix = (a, z) =>
                (byte)Math.Round(z + (a - z) * share);
            return Hex(mix(r1, r2), mix(g1, g2), mix(b1, b2));
        }

        /// <summary>HSL from a colour, hue in degrees.</summary>
        public static void Hsl(string hex, out double h, out double s,
            out double l) {
            h = s = l = 0;
            byte r, g, b;
            if (!TryHex(hex, out r, out g, out b)) { return; }
            double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
            double mx = Math.Max(rf, Math.Max(gf, bf));
            double mn = Math.Min(rf, Math.Min(gf, bf));
            l = (mx + mn) / 2;
            // A grey has equal channels and would divide by zero below; it keeps hue and
            // saturation at 0, so IsSeverity never flags a grey.
            if (mx == mn) { return; }
            double d = mx - mn;
            // The HSL saturation rule divides by the distance from the nearer end of lightness,
            // keeping s in 0..1 on both halves.
            s = l > 0.5 ? d / (2 - mx - mn) : d / (mx + mn);
            // When red is the largest and blue beats green the hue would come out negative; adding
            // 6 sextants keeps it in 0..360 once multiplied by 60.
            if (mx == rf) { h = (gf - bf) / d + (gf < bf ? 6 : 0); }
            else if (mx == gf) { h = (bf - rf) / d + 2; }
            else { h = (rf - gf) / d + 4; }
            h *= 60;
        }

        /// <summary>True when a colour reads as a state colour: saturation
        /// over 0.35 and a red or amber hue (up to 50, or from 340) or a
        /// green one (95 to 150).</summary>
        public static bool IsSeverity(string hex) {
            if (NormHex(hex) == null) { return false; }
            double h, s, l;
            Hsl(hex, out h, out s, out l);
            // Low saturation is tested first, so a muted red such as a dusty pink still passes as
            // a category colour.
            if (s <= 0.35) { return false; }
            // Red and amber wrap round 0: hues from 340 up to 360 and from 0 to 50 both count.
            if (h <= 50 || h >= 340) { return true; }
            return h >= 95 && h <= 150;
        }

        /// <summary>Relative luminance, for the mark's ink.</summary>
        public static double Luminance(string hex) {
            byte r, g, b;
            if (!TryHex(hex, out r, out g, out b)) { return 0; }
            Func<byte, double> ch = v => {
                double x = v / 255.0;
                // This is the sRGB relative-luminance curve: channels at or under 0.03928 are
                // linear, the rest are raised through the 2.4 gamma.
                return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
            };
            return 0.2126 * ch(r) + 0.7152 * ch(g) + 0.0722 * ch(b);
        }

        /// <summary>What a colour should be on the current theme: darkened
        /// by a 35% black mix on a light theme, the colour itself on a
        /// dark one.</summary>
        public static string ForTheme(string hex, bool light) {
            string n = NormHex(hex);
            // Null comes back for an unreadable colour on either theme; on a light theme the
            // colour is 35% black over it, so "#3DB596" becomes "#28765F".
            return n == null || !light ? n : Mix("#000000", n, 0.35);
        }

        /// <summary>The picked tab's ink: the strip's dark ink when it
        /// contrasts with the fill at least as well as white would,
        /// otherwise white.</summary>
        public static string PickedInk(string fill) {
            double wLum = Luminance(fill);
            double darkLum = Luminance("#15181C"); // the strip's own ink
            // Contrast of white (luminance 1) on the fill, as (1 + 0.05) / (L + 0.05).
            double contrast = 1.05 / (wLum + 0.05);
            // The dark ink wins ties, so a mid fill where both contrasts are equal gets the dark
            // ink.
            bool blackSafe = (wLum + 0.05) / (darkLum + 0.05) >= contrast;
            return blackSafe ? "#15181C" : "#FFFFFF";
        }

        // ---------- a drawing's tab ----------

        /// <summary>The drawing tab with its open comments and an ask
        /// marker (◇) for a drawing of this project.</summary>
        public static TabLook DrawingTab(TabCat cat, bool picked, bool hover,
            TabState state, string stateWhy, int health, bool switchOn,
            bool light, string strip, int comments, string askWords) {
            // The ask marker is added after the comment count, so the tab's words read category,
            // mark, badge, comments, then the question.
            TabLook tab = DrawingTab(cat, picked, hover, state, stateWhy, health,
                switchOn, light, strip, comments);
            // The ask marker and the comment count (below) only show on a drawing of this project
            // with the switch on; a locked-out or unlisted drawing never gets them.
            if (switchOn && !string.IsNullOrEmpty(askWords) && state == TabState.ThisProject) {
                tab.Ask = "◇";
                tab.AskWords = askWords;
                tab.Words = tab.Words + " · " + askWords;
            }
            return tab;
        }

        /// <summary>The drawing tab with its open comments counted, for a
        /// drawing of this project.</summary>
        public static TabLook DrawingTab(TabCat cat, bool picked, bool hover,
            TabState state, string stateWhy, int health, bool switchOn,
            bool light, string strip, int comments) {
            TabLook tab = DrawingTab(cat, picked, hover, state, stateWhy, health,
                switchOn, light, strip);
            if (switchOn && comments > 0 && state == TabState.ThisProject) {
                tab.Comments = comments.ToString(CultureInfo.InvariantCulture);
                tab.CommentWords = comments + (comments == 1 ? " comment is" : " comments are")
                    + " open on this drawing: Comments lists "
                    + (comments == 1 ? "it" : "them") + ".";
                tab.Words = tab.Words + " · " + tab.CommentWords;
            }
            return tab;
        }

        /// <summary>The look of a drawing tab. With the switch off, a
        /// blank look.</summary>
        public static TabLook DrawingTab(TabCat cat, bool picked, bool hover,
            TabState state, string stateWhy, int health, bool switchOn,
            bool light, string strip) {
            var tab = new TabLook();
            if (!switchOn) { return tab; }
            DwgCat c = cat == null ? null : cat.Cat;
            // An unreadable category colour leaves the tab unfilled but its mark, badge and words
            // are still set below.
            string the = c == null ? null : ForTheme(c.Colour, light);
            if (the != null) {
                // A missing or unreadable strip colour falls back to a fixed strip grey per theme,
                // so the muted mix always has two colours.
                string stripHex = NormHex(strip) ?? (light ? "#D9DDE2" : "#222933");
                // Only the picked tab wears the full colour; the others keep MutedShare (30%) of
                // it over 70% of the strip.
                string fill = picked ? the : Mix(the, stripHex, MutedShare);
                // Hover lifts it a touch: a shade darker on light, lighter on dark.
                if (hover) {
                    // Hover is mixed after the mute, so it darkens or lightens the colour the tab
                    // actually shows.
                    fill = light ? Mix("#000000", fill, 0.10) : Mix("#FFFFFF", fill, 0.15);
                }
                tab.Fill = fill;
                // Bold and ink are only set on a filled picked tab; without a fill the tab keeps
                // the strip's own look.
                if (picked) { tab.Bold = true; tab.Ink = PickedInk(fill); }
            }
            tab.Mark = StateGlyph(state);
            tab.MarkWords = tab.Mark == null ? null : StateWords(state, stateWhy);
            if (health > 0) {
                tab.Badge = health.ToString(CultureInfo.InvariantCulture);
                tab.BadgeWords = health + (health == 1 ? " Health row is" : " Health rows are")
                    + " about this drawing: Project Health lists "
                    + (health == 1 ? "it" : "them") + ".";
            }
            var words = new List<string>();
            // When c is not null, cat is not null either, so cat.From is only read on a real
            // TabCat.
            words.Add(c != null
                ? c.Name + (cat.From == TabSource.Card
                    ? " (set on its Drawings card)" : " (read from its name)")
                : (cat != null && cat.From == TabSource.Asks
                    ? "no colour yet: " + cat.Words
                    : "no category, no colour"));
            if (tab.MarkWords != null) { words.Add(tab.MarkWords); }
            if (tab.BadgeWords != null) { words.Add(tab.BadgeWords); }
            tab.Words = string.Join(" · ", words.ToArray());
            return tab;
        }

        /// <summary>Whether a tab may take colour, by the same gate the
        /// Health rows use.</summary>
        public static bool ColourAllowed(bool projectOpen, TabState state) {
            // Colour follows the same rule as the Health rows, so a tab never takes colour where
            // its Health rows would not count.
            return HealthGate.IsProjects(projectOpen, state == TabState.LockedOut,
                state == TabState.ThisProject);
        }

        // ---------- a layout tab ----------

        /// <summary>A layout tab's marks: □ for a sheet of the set not yet
        /// issued, ■ A for one issued at A.</summary>
        public static TabLook LayoutTab(bool switchOn, bool inSet, bool issued,
            string letter) { return LayoutTab(switchOn, inSet, issued, letter, 0); }

        /// <summary>The same tab with a count of the rows on this sheet
        /// that will not read on paper.</summary>
        public static TabLook LayoutTab(bool switchOn, bool inSet, bool issued,
            string letter, int paperRows) { return LayoutTab(switchOn, inSet, issued, letter, paperRows, false, null); }

        /// <summary>The full tab: changed = the sheet is issued and the
        /// drawing changed since, changedWhy its reason (■ A Δ).</summary>
        public static TabLook LayoutTab(bool switchOn, bool inSet, bool issued,
            string letter, int paperRows, bool changed, string changedWhy) {
            var tab = new TabLook();
            if (!switchOn) { return tab; }
            var words = new List<string>();
            if (inSet) {
                // The letter is trimmed once here so a blank letter shows "■" alone and the words
                // drop "at".
                letter = (letter ?? "").Trim();
                // Δ is only set on an issued sheet: a changed sheet that has not gone out keeps
                // the plain □.
                tab.Delta = issued && changed;
                tab.Mark = issued
                    ? "■" + (letter.Length > 0 ? " " + letter : "") + (tab.Delta ? " " + DeltaGlyph : "")
                    : "□";
                tab.MarkWords = LayoutChip(issued, letter, tab.Delta) + " · "
                    + (issued
                        ? "Issued" + (letter.Length > 0 ? " at " + letter
                            : "") + ": a sheet of the set that has gone out"
                        : "In the Set: a sheet of the set, not issued yet");
                if (tab.Delta) { tab.MarkWords = tab.MarkWords + " · " + ChangedWords(letter, changedWhy); }
                words.Add(tab.MarkWords);
            }
            // The paper count shows on any layout tab, whether or not it is a sheet of the set.
            if (paperRows > 0) {
                tab.Badge = paperRows.ToString(CultureInfo.InvariantCulture);
                tab.BadgeWords = PaperCountWords(paperRows);
                words.Add(tab.BadgeWords);
            }
            tab.Words = string.Join(" · ", words.ToArray());
            return tab;
        }

        // The chip for a lock-out, read from the words of its reason.
        public static string LockChip(string why) {
            string w = (why ?? "").Trim();
            string low = w.ToLowerInvariant();
            // The tests run in this order and the first match wins, so a reason that names another
            // project and read-only shows the other-project chip.
            if (low.Contains("another project")) { return DrawingsList.ChipWords(DwgState.OtherProject, null, null, null); }
            if (low.Contains("not stamped") || low.Contains("unstamped") || low.Contains("no stamp")) { return DrawingsList.ChipWords(DwgState.NotStamped, null, null, null); }
            if (low.Contains("read-only") || low.Contains("read only")) { return DrawingsList.ChipWords(DwgState.ReadOnly, null, null, null); }
            // " holds " must have text before it; that text is passed on as whoever holds the
            // drawing. A reason starting with it falls through to the plain chip.
            int at = w.IndexOf(" holds ", StringComparison.Ordinal);
            if (at > 0) { return DrawingsList.ChipWords(DwgState.OpenElsewhere, w.Substring(0, at), null, null); }
            return "Locked Out";
        }

        /// <summary>The issue state's chip: Not Issued, Rev A, or the
        /// changed-since-issue chip.</summary>
        public static string LayoutChip(bool issued, string letter, bool changed) {
            letter = (letter ?? "").Trim();
            if (!issued) { return "□ Not Issued"; }
            if (changed) { return "■ " + DrawingsList.ChipWords(
                DwgState.ChangedSinceIssue, null, letter, null); }
            return "■ " + (letter.Length > 0 ? "Rev " + letter : "Issued");
        }

        /// <summary>The changed state's sentence.</summary>
        public static string ChangedWords(string letter, string why) {
            letter = (letter ?? "").Trim();
            why = (why ?? "").Trim();
            return "Δ Changed Since Its Last Issue"
                + (letter.Length > 0 ? " (" + letter + ")" : "")
                + (why.Length > 0 ? ": " + why : "")
                + " — Sheets ticks it for the next issue";
        }

        /// <summary>The words for the count of rows that will not read
        /// on paper.</summary>
        public static string PaperCountWords(int n) {
            return n + (n == 1 ? " row" : " rows") + " on this sheet will not read on paper: a press opens this sheet with As It Prints on, "
                + (n == 1 ? "its mark" : "the marks") + " on the paper, and drops the list.";
        }

        // ---------- the marker ----------

        /// <summary>The marker's glyph for drawing tabs: ⊘ for the suite
        /// locked out, ○ for a drawing in no project, nothing otherwise.</summary>
        public static string StateGlyph(TabState s) {
            switch (s) {
                case TabState.LockedOut: return "⊘";
                case TabState.NoProject: return "○";
                default: return null;
            }
        }

        // The marker's words: its chip and what it means.
        public static string StateWords(TabState s, string why) {
            switch (s) {
                case TabState.LockedOut:
                    return "⊘ " + LockChip(why)
                        + " · Locked Out: the suite will not change this drawing here"
                        + (string.IsNullOrWhiteSpace(why)
                            ? "" : " (" + why.Trim().TrimEnd('.') + ")");
                case TabState.NoProject:
                    return "○ Not on the List · In No Project: the open project's Drawings does not list it";
                default: return null;
            }
        }

        /// <summary>True when a command does not change a drawing: the
        /// view commands, undo and redo, or no command at all.</summary>
        public static bool DeltaQuietCommand(string globalCommandName) {
            // Leading underscores, dots and quote marks are stripped so the global, undefined and
            // transparent forms of a command name read the same: "'_ZOOM" becomes "ZOOM".
            string n = (globalCommandName ?? "").Trim().TrimStart('_', '.', '\'')
                .ToUpperInvariant();
            // No command at all counts as quiet.
            if (n.Length == 0) { return true; }
            return RedoGuard.IsViewCommand(n)
                || n == "U" || n == "UNDO" || n == "REDO" || n == "MREDO";
        }

        /// <summary>The project's issued sheets for one drawing, keyed by
        /// lower-case layout name; sheets marked out or with no layout
        /// are skipped.</summary>
        public static Dictionary<string, LandscapeSuite.Data.ProjectSheet>
            IssuedSheetsOf(IEnumerable<LandscapeSuite.Data.ProjectSheet> sheets,
                string path, Func<string, string, bool> samePath) {
            var map = new Dictionary<string, LandscapeSuite.Data.ProjectSheet>(
                StringComparer.OrdinalIgnoreCase);
            if (sheets == null || string.IsNullOrEmpty(path) || samePath == null) {
                return map;
            }
            foreach (LandscapeSuite.Data.ProjectSheet s in sheets) {
                // Sheets without a layout cannot be keyed, so they are skipped rather than stored
                // under an empty name.
                if (s == null || string.IsNullOrEmpty(s.Layout)) { continue; }
                if (SheetSet.IsOut(s) || !SheetSet.IsIssued(s)) { continue; }
                if (!samePath(s.Path ?? "", path)) { continue; }
                // A later sheet on the same layout replaces an earlier one, so the last issued
                // sheet in the list is the one kept.
                map[s.Layout.Trim().ToLowerInvariant()] = s;
            }
            return map;
        }

        // ---------- the reading ----------

        // Upper case, letters and digits only, one space between runs.
        public static string Plain(string s) {
            var b = new System.Text.StringBuilder();
            bool sep = false;
            // Char.IsLetterOrDigit also passes accented letters and non-Latin digits; every run of
            // other characters becomes one space: "Hardscape & Paving-01" gives "HARDSCAPE PAVING
            // 01".
            foreach (char ch in (s ?? "").ToUpperInvariant()) {
                if (Char.IsLetterOrDigit(ch)) { b.Append(ch); sep = false; }
                else if (!sep && b.Length > 0) { b.Append(' '); sep = true; }
            }
            return b.ToString().Trim();
        }

        /// <summary>
        /// Empty is not digits, and char.IsDigit also passes digits from other scripts.
        /// </summary>
        private static bool IsDigits(string s) {
            foreach (char c in s) { if (!char.IsDigit(c)) { return false; } }
            return s.Length > 0;
        }

        // A one-digit code is its tens: 4 = 40.
        public static string NormCode(string code) {
            code = (code ?? "").Trim();
            // Only a single digit is widened, so "4" becomes "40" while "04" stays "04"; this is
            // why Problem treats "4" and "40" as the same code.
            return code.Length == 1 && IsDigits(code) ? code + "0" : code;
        }

        /// <summary>The category holding an exact code, or, for an office
        /// code that no category holds, the only category sharing its tens
        /// digit; otherwise null.</summary>
        public static DwgCat ByCode(string code, CatContext ctx) {
            // The code is normalised before the empty test, so "4" finds the category coded "40".
            code = NormCode(code);
            if (code.Length == 0 || ctx == null) { return null; }
            foreach (DwgCat c in ctx.Cats) {
                if (string.Equals(NormCode(c.Code), code, StringComparison.OrdinalIgnoreCase)) {
                    return c;
                }
            }
            // Two or more categories on the same tens digit: no answer.
            if (ctx.OfficeNameOfCode == null
                || string.IsNullOrEmpty(SafeCall(ctx.OfficeNameOfCode, code))
                || code.Length != 2) { return null; }
            DwgCat son = null;
            int sons = 0;
            foreach (DwgCat c in ctx.Cats) {
                string k = NormCode(c.Code);
                if (k.Length == 2 && k[0] == code[0]) { son = c; sons++; }
            }
            return sons == 1 ? son : null;
        }

        private static string SafeCall(Func<string, string> f, string a) {
            try { return f(a); } catch { return null; }
        }

        // Case and punctuation folded, "&" and "/" read as "and", so
        // "Hardscape & Paving" meets "Hardscape and Paving".
        private static string NameKey(string s) {
            return Plain((s ?? "").Replace("&", " and ").Replace("/", " and "));
        }

        public static DwgCat ByCategoryName(string name, CatContext ctx) {
            string key = NameKey(name);
            if (key.Length == 0 || ctx == null) { return null; }
            foreach (DwgCat c in ctx.Cats) {
                if (NameKey(c.Name) == key) { return c; }
            }
            // A name may also match one side of an "and": "Grading" finds "Grading and Levels",
            // and "Survey" finds "Base / Survey".
            foreach (DwgCat c in ctx.Cats) {
                foreach (string part in NameKey(c.Name).Split(new[] { " AND " },
                        StringSplitOptions.RemoveEmptyEntries)) {
                    if (part.Trim() == key) { return c; }
                }
            }
            string code = ctx.CodeOf == null ? null : SafeCall(ctx.CodeOf, name);
            // "??" is the Sheets lookup's answer for no code, so it is not read as a code.
            if (!string.IsNullOrEmpty(code) && code != "??") {
                DwgCat c = ByCode(code, ctx);
                if (c != null) { return c; }
            }
            return null;
        }

        public static NameRead ReadName(string fileName, CatContext ctx) {
            var r = new NameRead();
            if (ctx == null) { return r; }
            string base0 = fileName ?? "";
            try { base0 = System.IO.Path.GetFileNameWithoutExtension(base0) ?? base0; } catch { }
            // (A) the number after a discipline marker in the name.
            var keys = new List<string>();
            foreach (string mk in ctx.Markers) {
                string t = (mk ?? "").Trim();
                // Markers are kept upper-cased, once each, and only up to eight characters, so
                // they can be joined into one pattern.
                if (t.Length > 0 && t.Length <= 8 && !keys.Contains(t.ToUpperInvariant())) {
                    keys.Add(t.ToUpperInvariant());
                }
            }
            if (keys.Count > 0) {
                var alts = new List<string>();
                foreach (string k in keys) { alts.Add(System.Text.RegularExpressions.Regex.Escape(k)); }
                // The marker must not follow a letter, may be followed by one space, dot,
                // underscore or dash, and takes one or two digits with no third digit after: in
                // "P12-LS-40-Plan" the match is "LS-40", so code 40.
                var rx = new System.Text.RegularExpressions.Regex(
                    "(?<![A-Za-z])(?:" + string.Join("|", alts.ToArray())
                    + ")[ ._-]?(\\d{1,2})(?!\\d)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                var m = rx.Match(base0);
                // Only the first match in the name is tried; a number that names no category
                // leaves ByNumber empty instead of trying a later match.
                if (m.Success) {
                    DwgCat c = ByCode(m.Groups[1].Value, ctx);
                    if (c != null) { r.ByNumber = c; r.NumberText = m.Value; }
                }
            }
            // (B) the words a category uses; the earliest in the name wins.
            string tok = " " + Plain(base0) + " ";
            int first = Int32.MaxValue;
            foreach (DwgCat c in ctx.Cats) {
                foreach (string w in c.WordList()) {
                    int at = tok.IndexOf(" " + w + " ", StringComparison.Ordinal);
                    // The comparison is strict, so when two categories' words start at the same
                    // place, the one earlier in the list keeps it.
                    if (at >= 0 && at < first) { first = at; r.ByWords = c; r.WordsText = w; }
                }
            }
            return r;
        }

        /// <summary>The drawing's tab category: the Drawings card's own
        /// category first, then the name's two cues, which must agree.</summary>
        public static TabCat Resolve(string cardCategory, string fileName, CatContext ctx) {
            var r = new TabCat();
            // A card category always wins, even one that names no category: the file name is then
            // not read at all and the tab has no colour.
            if (!string.IsNullOrWhiteSpace(cardCategory)) {
                r.From = TabSource.Card;
                r.Cat = ByCategoryName(cardCategory, ctx);
                r.Words = r.Cat != null
                    ? r.Cat.Name + " · set on its Drawings card"
                    : "its Drawings card says " + cardCategory.Trim()
                        + ", which is no drawing category: no colour";
                return r;
            }
            NameRead nr = ReadName(fileName, ctx);
            r.Read = nr;
            // A number and words naming different categories give no colour and ask instead of
            // picking one.
            if (nr.Disagree) {
                r.From = TabSource.Asks;
                r.Words = "the name's number (" + nr.NumberText + ") says "
                    + nr.ByNumber.Name + " but its words ("
                    + nr.WordsText + ") say " + nr.ByWords.Name
                    + ": which is it?";
                return r;
            }
            r.Cat = nr.Cat;
            if (r.Cat == null) {
                r.From = TabSource.None;
                r.Words = "its name says no category: no colour";
                return r;
            }
            r.From = TabSource.Name;
            var bits = new List<string>();
            if (nr.ByNumber != null) { bits.Add(nr.NumberText); }
            if (nr.ByWords != null) { bits.Add(nr.WordsText); }
            r.Words = r.Cat.Name + " · read from the name (" + string.Join(" · ", bits.ToArray()) + ")";
            return r;
        }

        /// <summary>The sheet register's name for a category: the same
        /// name, else the first register category with the same code,
        /// else the category's own name.</summary>
        public static string ToRegisterName(DwgCat cat, IEnumerable<string> sheetCats,
            Func<string, string> codeOf) {
            if (cat == null) { return ""; }
            var cats = new List<string>(sheetCats ?? new string[0]);
            // A register name matches by the same folded key, so "Hardscape & Paving" matches
            // "Hardscape and Paving".
            foreach (string c in cats) {
                if (NameKey(c) == NameKey(cat.Name)) { return c; }
            }
            string code0 = NormCode(cat.Code);
            if (code0.Length > 0 && codeOf != null) {
                foreach (string c in cats) {
                    // A failing code lookup counts as no code for that register category, so the
                    // search goes on.
                    string k = SafeCall(codeOf, c);
                    if (!string.IsNullOrEmpty(k) && NormCode(k) == code0) {
                        return c;
                    }
                }
            }
            return cat.Name;
        }

        /// <summary>How many rows name each drawing, a row counted once
        /// per drawing; key folds a path to its map key.</summary>
        public static Dictionary<string, int> CountByDrawing(IEnumerable<Problem> rows,
            Func<string, string> key) {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (rows == null) { return counts; }
            foreach (Problem p in rows) {
                // Rows with no family are not counted at all.
                if (p == null || string.IsNullOrEmpty(p.Family)) { continue; }
                // Seen is per row, so a row naming the same drawing twice, or by two paths that
                // fold to one key, adds one.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string path in p.AllPaths()) {
                    string k = key == null ? path : key(path);
                    if (string.IsNullOrEmpty(k) || !seen.Add(k)) { continue; }
                    int n;
                    counts.TryGetValue(k, out n);
                    counts[k] = n + 1;
                }
            }
            return counts;
        }

        // ---------- the book's own lists and switches ----------

        /// <summary>The list in play: the project's own copy when it has
        /// one, otherwise the office's.</summary>
        public static List<DwgCat> Load() {
            try {
                if (LandscapeSuite.Data.Db.CurrentProjectId().Length > 0) {
                    // A project copy that is blank, unreadable or holds no named rows reads as
                    // null, so the office list shows instead.
                    List<DwgCat> job = FromJson(LandscapeSuite.Data.Db.GetSetting(JobKey));
                    if (job != null) { return job; }
                }
            } catch (Exception e) {
                // A failure reading the project copy is noted and the office list stands, so a
                // broken project setting never empties the palette.
                Fault.Note("TabColours.Load — the project's copy was not read; the office's stands", e);
            }
            return LoadOffice();
        }

        /// <summary>The office's list, or the built-in one.</summary>
        public static List<DwgCat> LoadOffice() {
            try {
                List<DwgCat> office = FromJson(LandscapeSuite.Data.Db.GetSetting(OfficeKey));
                if (office != null) { return office; }
            } catch (Exception e) {
                Fault.Note("TabColours.LoadOffice — the starting list stands", e);
            }
            // The built-in list is the last step, so Load always returns a list.
            return Defaults();
        }

        /// <summary>
        /// True only when a project is open and its copy parses to at least one named category.
        /// </summary>
        public static bool JobHasOwn() {
            try {
                return LandscapeSuite.Data.Db.CurrentProjectId().Length > 0
                    && FromJson(LandscapeSuite.Data.Db.GetSetting(JobKey)) != null;
            } catch {
                return false;
            }
        }

        /// <summary>Saves to the project's copy when a project is open,
        /// otherwise to the office's list.</summary>
        public static void Save(List<DwgCat> list) {
            // No catch here: a failed write reaches the caller, which can tell the user the list
            // was not saved.
            if (LandscapeSuite.Data.Db.CurrentProjectId().Length > 0) {
                // With a project open the office list is never written by Save; SaveOffice is the
                // way to change it then.
                LandscapeSuite.Data.Db.SetSetting(JobKey, ToJson(list));
                return;
            }
            LandscapeSuite.Data.Db.SetSetting(OfficeKey, ToJson(list));
        }

        public static void SaveOffice(List<DwgCat> list) {
            LandscapeSuite.Data.Db.SetSetting(OfficeKey, ToJson(list));
        }

        /// <summary>Drops the project's own copy, so the office's list
        /// shows again.</summary>
        public static void BackToOffice() {
            // With no project open nothing is dropped, so the office list is never removed this
            // way.
            if (LandscapeSuite.Data.Db.CurrentProjectId().Length > 0) {
                LandscapeSuite.Data.Db.DropSetting(JobKey);
            }
        }

        // On unless set to "0".
        public static bool SwitchOn(string key) {
            try {
                // Any value but "0", a missing one included, reads as on; a failed read also reads
                // as on.
                return LandscapeSuite.Data.Db.GetSetting(key) != "0";
            } catch {
                return true;
            }
        }

        public static void SetSwitch(string key, bool on) {
            LandscapeSuite.Data.Db.SetSetting(key, on ? "1" : "0");
        }

        /// <summary>The reading's context: the list in play, the
        /// discipline markers, and the code lookups of the Sheets
        /// categories and the office list.</summary>
        public static CatContext Context() {
            var ctx = new CatContext { Cats = Load() };
            try {
                SheetSet.Naming naming = SheetSet.LoadNaming();
                string disc;
                if (naming != null && naming.Fields.TryGetValue("discipline", out disc)
                    && !string.IsNullOrWhiteSpace(disc)) {
                    // The convention's discipline goes first, before the fixed markers, so
                    // ReadName tries it in the same pattern.
                    ctx.Markers.Add(disc.Trim());
                }
            } catch (Exception e) {
                Fault.Note("TabColours.Context — the convention's discipline", e);
            }
            // Contains here is case-sensitive; a convention marker "ls" still adds "LS", and
            // ReadName drops the repeat when it upper-cases them.
            if (!ctx.Markers.Contains("LS")) { ctx.Markers.Add("LS"); }
            if (!ctx.Markers.Contains("LND")) { ctx.Markers.Add("LND"); }
            SheetSet.Cats sc = null;
            try {
                sc = SheetSet.LoadCats();
            } catch (Exception e) {
                Fault.Note("TabColours.Context — the Sheets categories", e);
            }
            // The Sheets categories' lookup answers when they loaded, with "??" turned into null;
            // the office code is only asked when they failed to load.
            ctx.CodeOf = name => {
                if (sc != null) {
                    string code = sc.Code(name);
                    return code == "??" ? null : code;
                }
                return SheetSet.OfficeCode(name);
            };
            List<string[]> office;
            try {
                office = SheetSet.OfficeList();
            } catch {
                // A failed office list leaves an empty one, so OfficeNameOfCode answers null and
                // ByCode's tens-digit fallback never runs.
                office = new List<string[]>();
            }
            ctx.OfficeNameOfCode = code => {
                foreach (string[] row in office) {
                    // Both codes are normalised, so an office row coded "4" answers for "40".
                    if (row.Length >= 2 && string.Equals(NormCode(row[1]), NormCode(code),
                            StringComparison.Ordinal)) {
                        return row[0];
                    }
                }
                return null;
            };
            return ctx;
        }

        public static List<string> SheetCategories() {
            try {
                return SheetSet.LoadCats().All();
            } catch (Exception e) {
                Fault.Note("TabColours.SheetCategories", e);
                return new List<string>();
            }
        }
    }
}
