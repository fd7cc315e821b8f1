using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public sealed partial class NumbersRulesWindow : Window
    {
        UIElement Bar()
        {
            var col = new StackPanel();

            // THE NAME PATTERN — the chips that print. Parts pick from the title block's own list; any other word is yours, added on
            // the spot. Dragging and clicking share one mouse-down.
            var bar = new WrapPanel();
            for (int i = 0; i < _chips.Count; i++)
            {
                // The index is copied into a local so each chip's lambdas keep their own position
                // instead of sharing the loop variable.
                var ch = _chips[i]; int at = i; bool pick = at == _chipPick;
                var in_ = new StackPanel { Orientation = Orientation.Horizontal };
                in_.Children.Add(new TextBlock
                {
                    Text = IssueNamePicks.ChipWords(ch), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                    FontStyle = ch.Part ? FontStyles.Normal : FontStyles.Italic,
                    Foreground = Hn.Br(this, pick ? "HnSelInk" : (ch.Part ? "HnInk" : "HnInk2"))
                });
                if (pick)
                {
                    // a picked chip's own ✕ — taking it out
                    var un = new TextBlock { Text = "✕", FontSize = 11, Margin = new Thickness(8, 0, 0, 0), Cursor = Cursors.Hand,
                                             VerticalAlignment = VerticalAlignment.Center, Foreground = Hn.Br(this, "HnSelInk"), ToolTip = "Take It Out" };
                    // Marking the event handled stops it bubbling to the chip's own
                    // MouseLeftButtonUp, which would otherwise re-pick a chip that was just
                    // removed.
                    un.MouseLeftButtonUp += (_, e) => { e.Handled = true; IssueNamePicks.Remove(_chips, at); _chipPick = -1; Edited(); };
                    in_.Children.Add(un);
                }
                var chip = new Border
                {
                    Child = in_, Height = 30, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 6, 4), CornerRadius = new CornerRadius(2),
                    Cursor = Cursors.SizeAll, AllowDrop = true,
                    Background = Hn.Br(this, pick ? "HnSel" : (ch.Part ? "HnPanel" : "HnSunken")),
                    BorderBrush = Hn.Br(this, pick ? "HnSelEdge" : "HnEdge"), BorderThickness = new Thickness(1)
                };
                // Each chip has its own down point and pressed flag, captured by its handlers.
                // Preview events are used so a press on the inner text or ✕ still starts the
                // gesture.
                var down = new Point();
                bool pressed = false;
                chip.PreviewMouseLeftButtonDown += (_, e) => { down = e.GetPosition(bar); pressed = true; };
                chip.PreviewMouseMove += (_, e) =>
                {
                    if (!pressed || e.LeftButton != MouseButtonState.Pressed) return;
                    var now = e.GetPosition(bar);
                    // The pointer must move 6 device-independent pixels on either axis before a
                    // press counts as a drag. Smaller jitter stays a click.
                    if (Math.Abs(now.X - down.X) < 6 && Math.Abs(now.Y - down.Y) < 6) return;
                    pressed = false;                // a drag, not a click
                    // The pressed flag is cleared before DoDragDrop, so the mouse-up that ends the
                    // drag is not read as a click that would pick or unpick the chip.
                    try { DragDrop.DoDragDrop(chip, "chip:" + at.ToString(System.Globalization.CultureInfo.InvariantCulture), DragDropEffects.Move); }
                    catch (Exception x) { Fault.Note("NumbersRulesWindow — drag a chip", x); }
                };
                chip.MouseLeftButtonUp += (_, e) =>
                {
                    if (!pressed) return;           // a drag already happened
                    pressed = false;                // a click picks the chip — again, unpicks it
                    _chipPick = _chipPick == at ? -1 : at;
                    Render();
                };
                chip.Drop += (_, e) =>
                {
                    var raw = e.Data.GetData(DataFormats.StringFormat) as string;
                    int f;
                    // Substring(5) skips the five characters of "chip:". Anything else, such as
                    // plain text dragged in from elsewhere or a malformed index, is ignored.
                    if (raw == null || !raw.StartsWith("chip:", StringComparison.Ordinal) || !int.TryParse(raw.Substring(5),
                            System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out f)) return;
                    // After a move the pick follows the chip to its new slot. MoveChip returns
                    // false for a drop onto itself, so a no-op drop does not re-render.
                    if (MoveChip(_chips, f, at)) { _chipPick = at; Edited(); }
                };
                bar.Children.Add(chip);
            }
            col.Children.Add(bar);

            // The words left to add (parts already in use grey out — a name carries each once), then more words — yours.
            var add = new WrapPanel { Margin = new Thickness(0, 6, 0, 8) };
            foreach (string p in IssueName.Parts)
            {
                string pp = p;
                bool used_ = IssueNamePicks.Used(_chips, pp);
                // Add reports whether a chip went in. Only then does the new last chip become the
                // pick and the pattern get written.
                var b = Hn.BtnSmall(this, "＋ " + pp, () => { if (IssueNamePicks.Add(_chips, pp)) { _chipPick = _chips.Count - 1; Edited(); } });
                b.Margin = new Thickness(0, 0, 4, 2);
                // A part already in the name stays visible but disabled, because a name carries
                // each part once.
                b.IsEnabled = !used_;
                add.Children.Add(b);
            }
            if (_addingWords)
            {
                var tx = new TextBox { Width = 120, Height = 22, VerticalContentAlignment = VerticalAlignment.Center,
                                       Background = Hn.Br(this, "HnSunken"), Foreground = Hn.Br(this, "HnInk"), BorderBrush = Hn.Br(this, "HnSelEdge") };
                Action put = () =>
                {
                    string w = (tx.Text ?? "").Trim();
                    _addingWords = false;
                    // An empty or all-space word closes the box without adding a chip.
                    if (w.Length == 0) { Render(); return; }
                    _chips.Add(new IssueNamePicks.Chip(false, w)); _chipPick = _chips.Count - 1; Edited();
                };
                tx.KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Return) { e.Handled = true; put(); }
                    else if (e.Key == Key.Escape) { e.Handled = true; _addingWords = false; Render(); }
                };
                // Focus is given on Loaded because the box is built fresh by each Render and
                // cannot take focus before it is in the tree.
                tx.Loaded += (_, __) => tx.Focus();
                add.Children.Add(tx);
                var ok = Hn.BtnSmall(this, "Add", put); ok.Margin = new Thickness(4, 0, 0, 2); add.Children.Add(ok);
            }
            else
            {
                var more = Hn.BtnSmall(this, "Words…", () => { _addingWords = true; Render(); });
                more.Margin = new Thickness(0, 0, 4, 2);
                add.Children.Add(more);
            }
            col.Children.Add(add);

            // The name the pattern resolves to — or, where the pattern holds no Part, a call to add one.
            var name = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            // A pattern with no Part gets a prompt instead of a resolved name.
            if (IssueName.HasPart(IssueNamePicks.PatternOf(_chips))) name.Text = Facts(RulesNow()).Name;
            else { name.Text = "Add a Part"; name.Foreground = Hn.Br(this, "HnAmber"); }
            col.Children.Add(name);
            return col;
        }

        /// <summary>One chip moved — from lands at to, the rows between sliding over. True when the row changed.</summary>
        public static bool MoveChip(List<IssueNamePicks.Chip> chips, int from, int to)
        {
            // Null, equal, negative or out-of-range indices change nothing and return false.
            if (chips == null || from == to || from < 0 || to < 0 || from >= chips.Count || to >= chips.Count) return false;
            var it_ = chips[from];
            chips.RemoveAt(from);
            chips.Insert(to, it_);
            return true;
        }

        /// <summary>The pattern as the chips stand — into Naming's IssuePattern ("" = the default).</summary>
        void Edited()
        {
            string pat = IssueNamePicks.PatternOf(_chips);
            // The default pattern is stored as "", so a pattern rebuilt to exactly the default
            // reads as the default rather than as an override.
            _ctx.Nm.IssuePattern = pat == "{Stage} Revision {Set Rev}" ? "" : pat;
            Render();
        }

        /// <summary>The STATUS boxes — each purpose's words (NumbersAndRevisions.StatusWords), written the instant each edit lands. A word that
        /// differs from the office's is edged amber.</summary>
        UIElement WordsPage()
        {
            var rules = RulesNow();
            var office = OfficeRules() ?? new IssueName.Rules();
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 2, Columns = IssueName.Purposes.Length };
            foreach (var pu in IssueName.Purposes)
                grid.Children.Add(new TextBlock { Text = pu[0], FontSize = 11, Foreground = Hn.Br(this, "HnInk2"), Margin = new Thickness(0, 0, 0, 3) });
            foreach (var pu in IssueName.Purposes)
            {
                string purpose = pu[0];
                string words = NumbersAndRevisions.StatusWords(rules, purpose);
                // The amber edge needs both this project's own entry for the purpose and words
                // that differ ordinally from the office's. An entry equal to the office's words is
                // not flagged.
                bool mine = _ctx.Nm.IssueStatus.ContainsKey(purpose) && !string.Equals(words, NumbersAndRevisions.StatusWords(office, purpose), StringComparison.Ordinal);
                var tx = new TextBox
                {
                    Text = words, Height = 28, Margin = new Thickness(0, 0, 6, 0), FontSize = 11.5, VerticalContentAlignment = VerticalAlignment.Center,
                    Background = Hn.Br(this, "HnSunken"), Foreground = Hn.Br(this, "HnInk"), BorderBrush = Hn.Br(this, mine ? "HnAmber" : "HnEdge"),
                    ToolTip = "Office: " + NumbersAndRevisions.StatusWords(office, purpose)
                };
                // Every keystroke is written straight into the naming entries. This handler does
                // not re-render, so the box being typed in is not rebuilt.
                tx.TextChanged += (_, __) => NumbersAndRevisions.KeepStatusWords(_ctx.Nm, purpose, tx.Text, office);
                grid.Children.Add(tx);
            }
            return grid;
        }

        /// <summary>THE LETTERS — every sheet's current and next letter under the office rule (SheetRevs), the set's own next, and
        /// why each sheet's letter steps up or not, judged off the file's last-save time.</summary>
        void LoadLetters()
        {
            // If loading fails, the window falls back to an empty context and carries on, so it
            // still opens.
            try { _letters = SheetRevs.Load(_p.Id); } catch (Exception x) { Fault.Note("NumbersRulesWindow — the letters", x); _letters = new SheetRevs.Ctx(); }
            // The set's next letter defaults to "", which NextUnder treats as "no set letter".
            try { _setNext = SheetOps.NextSetLetter(_p.Id, _set) ?? ""; } catch (Exception x) { Fault.Note("NumbersRulesWindow — the set's letter", x); _setNext = ""; }
            foreach (var s in _set)
            {
                var lt = new LetterState();
                try
                {
                    // Only issued sheets carry a current letter. It is trimmed and upper-cased,
                    // and null counts as none.
                    lt.Now = SheetSet.IsIssued(s) ? (s.Rev ?? "").Trim().ToUpperInvariant() : "";
                    lt.NowPrint = lt.Now.Length > 0 ? _letters.PrintNow(s) : "";
                    lt.Next = _letters.Next(s);
                    DateTime? saved = null;
                    // The last-save time is best effort. A missing path, a missing file or an IO
                    // error leaves it null, and that null is passed on to SheetSet.Since.
                    try { if (!string.IsNullOrEmpty(s.Path) && System.IO.File.Exists(s.Path)) saved = System.IO.File.GetLastWriteTime(s.Path); }
                    catch { saved = null; }
                    // A sheet that was never issued always counts as stepping up.
                    bool tick = SheetRevs.TickedForYou(SheetSet.Since(s, saved), true) || lt.Now.Length == 0;
                    lt.AutoUp = tick;
                    lt.Why = lt.Now.Length == 0 ? "never issued" : (tick ? "issued " + lt.NowPrint + " · changed" : "issued " + lt.NowPrint + " · unchanged");
                }
                catch (Exception x) { Fault.Note("NumbersRulesWindow — a sheet's letters", x); }
                // Rows are keyed by Id, with a null Id stored as "". If a step above throws, a
                // default LetterState is still stored for the sheet.
                _letterStates[s.Id ?? ""] = lt;
            }
        }

        /// <summary>
        /// An unknown or null sheet gets a blank LetterState rather than null, so callers can read its
        /// fields directly.
        /// </summary>
        LetterState LetterStateOf(ProjectSheet s) { LetterState l; return s != null && _letterStates.TryGetValue(s.Id ?? "", out l) ? l : new LetterState(); }

        /// <summary>One letter as the drawing prints it under the office settings — "" for none.</summary>
        string Print(string raw)
        {
            // With no letters context loaded, printing falls back to an empty code and the
            // "letters" style.
            return string.IsNullOrEmpty(raw) ? "" : SheetRevs.Print(raw, _letters != null ? _letters.CodeNow : "", _letters != null ? _letters.Style : "letters");
        }

        /// <summary>The letter a drawing is stamped with next under a rule: the set's letter when the set moves together, else the
        /// drawing's current letter where it does not step up, else its next.</summary>
        string NextUnder(ProjectSheet s, SheetSet.Naming nm)
        {
            var lt = LetterStateOf(s);
            // Set-wide lettering applies only when a set letter is actually known. Otherwise each
            // sheet falls through to its own letter.
            if (nm != null && nm.Letters == "set" && _setNext.Length > 0) return Print(_setNext);
            // An unchanged issued sheet keeps its printed letter. Otherwise it takes its next
            // letter, or "A" when none is known.
            return (!lt.AutoUp && lt.Now.Length > 0) ? lt.NowPrint : Print(lt.Next.Length > 0 ? lt.Next : "A");
        }

        // ─── THE ROWS — one per standing sheet ───

        /// <summary>One sheet's key word — its cut's own label, its level, the level default and its number (RulesFace.KeyOf).</summary>
        string KeyWord(ProjectSheet s, SheetSet.Ctx c)
        {
            string cut = "";
            try { cut = s.Cut > 0 ? SheetSet.CutLabel(c.Kp, s.Cut) : ""; } catch { cut = ""; }
            return RulesFace.KeyOf(cut, SheetSet.LevelOf(s, c), c.Nm != null ? c.Nm.LevelDefault : "", SheetSet.NumberFor(s, c));
        }

        /// <summary>The sheet's discipline — its plan's NAME, else its own word — and its level.</summary>
        string Group(ProjectSheet s, SheetSet.Ctx c)
        {
            string disp = "";
            try { disp = c.Cats != null ? c.Cats.PlanName(SheetSet.CatOf(s, c.DwgCat)) : ""; } catch { disp = ""; }
            if (string.IsNullOrWhiteSpace(disp)) disp = s.Discipline ?? "";
            return RulesFace.GroupOf(SheetsHome.TitleCase(disp), SheetSet.LevelOf(s, c));
        }

        /// <summary>Both rule books' sheet numbers, every sheet — Before under from, After under to.</summary>
        List<RulesFace.Row> NumberRows(SheetSet.Ctx from, SheetSet.Ctx to)
        {
            var rows = new List<RulesFace.Row>();
            foreach (var s in _set)
            {
                string before = "", after = "", now = "";
                try
                {
                    // Hand-numbered rule books take the sheet's own number; all others print from
                    // the title parts.
                    before = from.Nm.ByHand ? SheetSet.NumberFor(s, from) : SheetSet.PrintParts(from.Nm.Title, 0, s, from);
                    after = to.Nm.ByHand ? SheetSet.NumberFor(s, to) : SheetSet.PrintParts(to.Nm.Title, 0, s, to);
                    // A sheet with no number yet holds none either way.
                    if (SheetSet.NumberOf(s) <= 0) { before = ""; after = ""; }
                    // Today always shows the number under the live rules, even for a sheet with no
                    // number.
                    now = SheetSet.NumberFor(s, from);
                }
                catch (Exception x) { Fault.Note("NumbersRulesWindow — a sheet's number", x); }
                rows.Add(new RulesFace.Row
                {
                    Id = s.Id ?? "", Key = KeyWord(s, to), Title = TitleOf(s, to), Group = Group(s, to),
                    Before = before, After = after, Today = now,
                    Issued = SheetSet.IsIssued(s), Typed = SheetSet.IsTyped(s, from.Nm), Letter = LetterStateOf(s).NowPrint
                });
            }
            return rows;
        }

        /// <summary>The letter rows: the next letter under each rule, the letter it carries now, and why.</summary>
        List<RulesFace.Row> LetterRows(SheetSet.Naming from, SheetSet.Naming to)
        {
            var rows = new List<RulesFace.Row>();
            foreach (var s in _set)
            {
                var lt = LetterStateOf(s);
                rows.Add(new RulesFace.Row
                {
                    Id = s.Id ?? "", Key = KeyWord(s, _ctx), Title = TitleOf(s, _ctx), Group = Group(s, _ctx),
                    Before = NextUnder(s, from), After = NextUnder(s, to), Today = SheetSet.NumberFor(s, _ctx),
                    Issued = lt.Now.Length > 0, Letter = lt.NowPrint, Why = lt.Why
                });
            }
            return rows;
        }

        /// <summary>The tab's words — the typed title where there is one, else its name.</summary>
        string TitleOf(ProjectSheet s, SheetSet.Ctx c)
        {
            try
            {
                return SheetsHome.TileTitle(s, c, id => Core.TitleBlocks.SheetTitles.Typed(id));
            }
            catch { return s.Title ?? ""; }
        }

        // ─── THE ONE SHEET THE PAGE SHOWS — and the MOUSE OVER A RULE ───

        /// <summary>A trial rule is in place.</summary>
        bool Hovering { get { return _trialNm != null || _trialKp != null; } }

        /// <summary>The rules the picture and the numbers render: the trial where a mouse hovers, else the live entries.</summary>
        SheetSet.Naming NmNow { get { return _trialNm ?? _ctx.Nm; } }
        SheetSet.KeyPlan KpNow { get { return _trialKp ?? _kp; } }

        /// <summary>The mouse is on a line — re-render NOW with it applied. When the shown sheet would not change but another
        /// would, the page shows that other one.</summary>
        void Hover(Action<SheetSet.Naming, SheetSet.KeyPlan> apply, string lights, string note)
        {
            // The hovered choice is applied to copies, so trying a rule never touches the live
            // naming or key plan.
            var nm = SheetSet.CopyNaming(_ctx.Nm); var kp = SetMade.CopyKeyPlan(_kp);
            try { if (apply != null) apply(nm, kp); }
            catch (Exception x) { Fault.Note("NumbersRulesWindow — a choice tried", x); }
            _trialNm = nm; _trialKp = kp;
            _lit = RulesFace.Lights(lights);
            _note = note ?? "";
            // The hover target is reset before Shown() is called, so the comparison starts from
            // the browsed or sample sheet.
            _hoverShow = null;
            try
            {
                var shown = Shown();
                var before = NumberRows(_ctx, CtxOf(nm, kp));
                var mine = before.FirstOrDefault(r => r.Id == (shown != null ? shown.Id : ""));
                // The view jumps to another sheet only when the shown one would not change. It
                // picks the first row that does change, if any.
                if (mine != null && !mine.Changes)
                {
                    var moved = before.FirstOrDefault(b => b.Changes);
                    if (moved != null) _hoverShow = moved.Id;
                }
            }
            catch (Exception x) { Fault.Note("NumbersRulesWindow — the sheet a choice changes", x); }
            // Live() runs even if the apply or the comparison failed, so the page still reflects
            // whatever trial was set.
            Live();
        }

        /// <summary>Drops the trial rule and its lights.</summary>
        void ClearHover()
        {
            _trialNm = null; _trialKp = null;
            _lit = new string[0]; _note = "";
            _hoverShow = null;
        }

        void Unhover()
        {
            if (!Hovering) return;                  // nothing tried — nothing to reprint
            ClearHover();
            Live();
        }

        /// <summary>Every live line re-prints and the right corner redraws.</summary>
        void Live()
        {
            // Each live line is guarded separately, so one failing line does not stop the others
            // or the redraw.
            foreach (var a in _live)
                try { a(); }
                catch (Exception x) { Fault.Note("NumbersRulesWindow — a live line", x); }
            RenderRight();
        }

        /// <summary>The sheet the page shows: the one a hovered line would change, else the one browsed, else a sample sheet.</summary>
        ProjectSheet Shown()
        {
            string id = _hoverShow ?? _showId;
            // An Id that is null or no longer in the set falls back to a sample sheet.
            return _set.FirstOrDefault(s => s.Id == id) ?? SheetSet.SampleSheet(_set, _ctx);
        }

        /// <summary>One page or the list — a failed picture says so instead.</summary>
        void RenderRight()
        {
            try { _right.Child = _list ? ListPage() : SheetPage(); }
            catch (Exception x) { Fault.Note("NumbersRulesWindow.RenderRight", x); _right.Child = Hn.Hint(this, "Not drawn: " + x.Message); }
        }

        /// <summary>THE PAGE — the shown sheet under the rules now: its key word, the paper, the enlarged corner, the layout tabs,
        /// the set's distribution and a short note.</summary>
        UIElement SheetPage()
        {
            var s = Shown();                        // the picked sheet, or the sample
            // The trial rules are used while hovering, and the live rules otherwise.
            var c = CtxOf(NmNow, KpNow);            // the rules the picture is drawn under

            var page = new StackPanel();
            page.Children.Add(Picker());

            // The sheet's key word, above its drawing.
            var idLine = TrimmedText(KeyWord(s, c) + " · AS IT PRINTS", 9.5, "HnInk3");
            idLine.FontWeight = FontWeights.SemiBold;
            idLine.Margin = new Thickness(0, 6, 0, 4);
            page.Children.Add(idLine);

            // The picture — lit where the hovered rule touches the paper, the frame or the scale.
            string[] lit = _lit;
            var pic = new Canvas { Width = 412, Height = 150, ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Center };
            // A hovered "frame" or "scale" rule both light the frame.
            DrawPaper(pic, KpNow, lit.Contains("paper"), lit.Contains("frame") || lit.Contains("scale"));
            page.Children.Add(pic);

            // The corner block, enlarged.
            var big = TrimmedText("the corner, enlarged ↓", 10.5, "HnSelInk");
            big.HorizontalAlignment = HorizontalAlignment.Right;
            big.Margin = new Thickness(0, 0, 0, 2);
            page.Children.Add(big);
            page.Children.Add(Corner(s, c));

            // The layout tabs.
            page.Children.Add(LayoutTabs(s, c));

            // The set's distribution.
            page.Children.Add(Pdf(c));

            // A short note under it.
            if (_note.Length > 0 || _set.Count > 1)
            {
                var why = TrimmedText(_note.Length > 0 ? _note : "‹ › steps through all " + _set.Count + " · the mouse on a choice shows what it would print", 11, "HnSelInk");
                why.TextWrapping = TextWrapping.Wrap;
                why.Margin = new Thickness(0, 4, 0, 0);
                page.Children.Add(why);
            }
            return page;
        }

        TextBlock TrimmedText(string t, double size, string brush)
        {
            return new TextBlock { Text = t ?? "", FontSize = size, Foreground = Hn.Br(this, brush), TextTrimming = TextTrimming.CharacterEllipsis };
        }
    }
}
