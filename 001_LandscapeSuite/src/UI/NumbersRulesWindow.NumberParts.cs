/*
 * Holds the footer summary, the save, the office-standard actions and the part editor of the
 * sheet-numbers window, all working on the live naming in _ctx.Nm. _start is the snapshot that
 * Changes() compares against, so the footer and the Save button reflect the difference between the
 * two. DoSave writes the naming, refreshes stale titles, refits a changed key plan and then copies
 * the working naming into _start, which clears the pending changes. In the part editor, boxes are
 * selected, dragged, added and removed through _pick, and each edit calls Render() to rebuild the
 * view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.SheetSet;
using LandscapeSuite.Data;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Sheet Numbers — the parts the set's sheet numbers and match line labels are built from,
    /// edited, dragged into order, taken from the office standard and saved to the project.
    /// </summary>
    public sealed partial class NumbersRulesWindow : Window
    {
        /// <summary>
        /// Sets the footer text, its tooltip, the status dot and whether Save is enabled. The
        /// number count and the letter count each sit in their own try, so a failure in one leaves
        /// that count at 0 while the other still shows.
        /// </summary>
        void Foot()
        {
            var chg = Changes();
            // Several changes that fall in the same area are named only once, because FootName
            // results are made distinct.
            var areas = chg.Select(FootName).Distinct().ToList();
            int nums = 0, lets = 0;
            try
            {
                // The count compares against a context built from the start naming and the saved
                // key plan, not the working one.
                var nk = CtxOf(_start, _kpSaved);
                nums = RulesFace.Count(NumberRows(nk, _ctx)).Change;
            }
            catch (Exception ex) { Fault.Note("NumbersRulesWindow — the foot's count", ex); }

            try
            {
                // Only letter rows whose Differs flag is set are counted.
                lets = LetterRows(_start, _ctx.Nm).Count(r => r.Differs);
            }
            catch (Exception ex) { Fault.Note("NumbersRulesWindow — the foot's letters", ex); }

            var next = NumbersAndRevisions.NextIssueChange(_purposeStart, _purpose);
            // A next-issue text is shown only when HandPurpose is set. It goes after the area
            // summary, and the tooltip also lists it with a note that it is kept when the table is
            // saved.
            if (HandPurpose != null && next.Length > 0)
            {
                _foot.Text = (areas.Count > 0 ? RulesFace.Foot(areas, nums, lets) + " · " : "") + next;
                _foot.ToolTip = string.Join(" · ", chg.Concat(new[] { next + " (kept when the table is saved)" }).ToArray());
            }
            else
            {
                _foot.Text = RulesFace.Foot(areas, nums, lets);
                _foot.ToolTip = chg.Count > 0 ? string.Join(" · ", chg.ToArray()) : null;
            }

            // The dot is amber when there is any change and shows the ok colour otherwise.
            _dot.Fill = Hn.Br(this, chg.Count > 0 ? "HnAmber" : "HnOk");
            // Save also stays enabled when the saved naming's Saved flag is false, even when
            // nothing has changed.
            _save.IsEnabled = chg.Count > 0 || !_saved.Nm.Saved;
        }

        /// <summary>
        /// Returns true after every step has run. On an exception the fault is noted, the message
        /// is shown in the foot and false is returned, with _start left as it was so the changes
        /// still show as pending.
        /// </summary>
        internal bool DoSave()
        {
            try
            {
                // Nm is the live working naming, so the trimming below also changes what the
                // window shows.
                var Nm = _ctx.Nm;

                // Status words and a code that read the same as the office standard's are dropped,
                // so the project keeps following the office for them
                if (_office != null)
                {
                    var orr = IssueName.RulesOf(_office.Nm);
                    foreach (var p in IssueName.Purposes)
                    {
                        string w;
                        // A project status entry is removed when the words it produces are the
                        // same as the office's words for that purpose, so the project follows the
                        // office for them.
                        if (Nm.IssueStatus.TryGetValue(p[0], out w)
                            && string.Equals(NumbersAndRevisions.StatusWords(IssueName.RulesOf(Nm), p[0]),
                                             NumbersAndRevisions.StatusWords(orr, p[0]), StringComparison.Ordinal))
                            Nm.IssueStatus.Remove(p[0]);
                    }
                    // The code is stored as "on" or "off". For example, "on" with an office Code
                    // of true, or "off" with false, is cleared to "".
                    if (Nm.IssueCode.Length > 0 && (Nm.IssueCode == "on") == orr.Code) Nm.IssueCode = "";
                }

                // This is worked out before anything is written, because it compares _start with
                // the working naming; the words are written only when they changed.
                var words = WordsChanged(_start, Nm);
                string written;
                NumbersRulesWindow.WriteNaming(_set, _saved, nm =>
                {
                    nm.Title = Nm.Title;
                    nm.Match = Nm.Match;
                    nm.RevTab = Nm.RevTab;
                    nm.ByHand = Nm.ByHand;
                    nm.Letters = Nm.Letters;
                    nm.IssuePattern = Nm.IssuePattern; nm.IssueFirstCon = Nm.IssueFirstCon; nm.IssueCode = Nm.IssueCode;
                    // The saved naming gets its own case-insensitive copy of the status map, not
                    // the working dictionary.
                    nm.IssueStatus = new Dictionary<string, string>(Nm.IssueStatus, StringComparer.OrdinalIgnoreCase);
                    if (words) nm.Words = Nm.Words;
                }, out written);

                var parts = new List<string>();
                if (written.Length > 0) parts.Add(written);
                if (words)
                {
                    // Titles built from the words are rewritten on the sheets whose text went stale
                    var nk = SheetSet.CtxFor(_p, Db.GetSheets(_p.Id) ?? new List<ProjectSheet>(), _dwgs);
                    int n = 0;
                    // Each stale title is updated and counted. n=1 reads "1 Title" and n=3 reads
                    // "3 Titles".
                    foreach (var sh in SheetSet.StaleTitles(nk.Sheets, nk)) { Db.UpdateSheet(sh); n++; }
                    if (n > 0) parts.Add(n + " Title" + (n == 1 ? "" : "s"));
                }

                // A changed key plan is refitted, the sheets follow their frames and the plan is saved
                if (KpChanged(_kp, _kpSaved))
                {
                    // The plan is refitted first. The sheets then move from the saved plan's
                    // frames to the new frames, and only after that are the plan and its frames
                    // saved.
                    var kp = SetMade.Refit(_kp);
                    var all = Db.GetSheets(_p.Id) ?? new List<ProjectSheet>();
                    SheetSet.FollowAndWrite(SheetSet.Frames(_kpSaved), SheetSet.Frames(kp), all);
                    SheetSet.SaveKeyPlan(kp);
                    SetMadeFrames.Follow(kp);
                    parts.Add("the site is cut into " + SheetSet.CutCount(kp) + " pieces");
                    // _kpSaved and _kp get separate copies, so later edits to _kp leave the saved
                    // plan alone; _ctx.Kp is pointed at the new working copy.
                    _kpSaved = SetMade.CopyKeyPlan(kp);
                    _kp = SetMade.CopyKeyPlan(kp);
                    _ctx.Kp = _kp;
                }

                // The template path is compared ignoring case and is stored under the sheet_dwt
                // setting.
                if (!string.Equals(_tpl, _tplSaved, StringComparison.OrdinalIgnoreCase))
                {
                    Db.SetSetting("sheet_dwt", _tpl);
                    _tplSaved = _tpl;
                }

                // The purpose is kept here only when there is no HandPurpose; with one, the foot
                // reports the next issue change instead.
                if (HandPurpose == null && !string.Equals(_purpose, _purposeStart, StringComparison.Ordinal))
                {
                    NextLetters.KeepPurpose(_purpose);
                    _purposeStart = _purpose;
                }

                // A copy of the working naming becomes the new start, so Changes() is compared
                // against what was just written. Saved subscribers are told after that.
                CopyInto(SheetSet.CopyNaming(_ctx.Nm), _start);
                if (Saved != null) Saved();

                // For example: "Saved · 2 Titles · the site is cut into 6 pieces".
                _foot.Text = "Saved" + (parts.Count > 0 ? " · " + string.Join(" · ", parts.ToArray()) : "");
                return true;
            }
            catch (Exception ex)
            {
                Fault.Note("NumbersRulesWindow.Save", ex);
                _foot.Text = "Not Saved: " + ex.Message;
                return false;
            }
        }

        /// <summary>A number longer than ten characters cut to the part after its last dash.</summary>
        internal static string Short(string number)
        {
            // Null becomes "". A trimmed number of ten characters or fewer comes back unchanged.
            string t = (number ?? "").Trim();
            if (t.Length <= 10) return t;
            int cut = t.LastIndexOf('-');
            // With no dash, or a dash as the last character, the whole trimmed text is returned.
            // For example, "L-101-PLANTING-A" is 16 characters and becomes "…A".
            return cut < 0 || cut >= t.Length - 1 ? t : "…" + t.Substring(cut + 1);
        }

        /// <summary>What this window's working naming writes onto the set, word for word.</summary>
        static void CopyInto(Naming from, Naming to)
        {
            to.Title = from.Title;
            to.Match = from.Match;
            to.RevTab = from.RevTab;
            to.ByHand = from.ByHand;
            to.Letters = from.Letters;
            // Unlike the write in DoSave, Words is always copied here.
            to.Words = from.Words;
            to.IssuePattern = from.IssuePattern; to.IssueFirstCon = from.IssueFirstCon; to.IssueCode = from.IssueCode;
            // The target gets its own case-insensitive copy of the status map.
            to.IssueStatus = new Dictionary<string, string>(from.IssueStatus, StringComparer.OrdinalIgnoreCase);
        }

        // The office standard — make this naming the standard, or take its parts back from it.

        void MakeOffice()
        {
            // Asks for confirmation first; closing or declining the dialog leaves everything
            // unchanged.
            var a = new AskWindow(this, "Make This the Office Standard?",
                "Every new project starts from it. Projects that saved their own keep theirs.",
                "Make It the Office Standard");
            a.Para("The number *" + SheetSet.PatternText(_ctx.Nm.Title) + "*, the match line *" + SheetSet.PatternText(_ctx.Nm.Match) + "*, the letters, the issue's name and the status words go into the library.");
            if (a.ShowDialog() != true) return;

            // The status words and the code in effect now are written out in full
            var Nm = SheetSet.CopyNaming(_ctx.Nm);
            // The office gets full status words and an explicit code taken from RulesNow(), not
            // blanks that would follow an earlier standard.
            var rules = RulesNow();
            foreach (var p in IssueName.Purposes)
            {
                string w;
                if (rules.Status.TryGetValue(p[0], out w)) Nm.IssueStatus[p[0]] = w;
            }
            // Stored as "on" or "off", the same form DoSave compares against the office's Code.
            Nm.IssueCode = rules.Code ? "on" : "off";

            SheetSet.SaveOffice("Office Standard", Nm, _ctx.Cats);
            // The office is reloaded so that the rows which differ are worked out again against
            // the new standard.
            _office = SheetSet.LoadOffice();
            Render();
        }

        /// <summary>
        /// Does nothing when there is no office standard. It does not render, so TakeAllOffice can
        /// take several rows and render once.
        /// </summary>
        void TakeOffice(string row)
        {
            if (_office == null) return;
            // The office naming is copied, so the working lists do not share objects with the
            // office.
            var nm = SheetSet.CopyNaming(_office.Nm);
            switch (row)
            {
                case "number":       _ctx.Nm.Title = nm.Title;             break;
                case "match":        _ctx.Nm.Match = nm.Match;             break;
                case "letters":      _ctx.Nm.Letters = nm.Letters;         break;
                case "printed":      _ctx.Nm.RevTab = nm.RevTab;           break;
                case "construction": _ctx.Nm.IssueFirstCon = nm.IssueFirstCon; break;
                case "called":       _ctx.Nm.IssuePattern = nm.IssuePattern;   break;
                // Status is cleared rather than copied; with no project entry the office's words
                // apply.
                case "status":       _ctx.Nm.IssueStatus.Clear();          break;
                // Any row name not listed here clears the issue code, so the project follows the
                // office's code.
                default:             _ctx.Nm.IssueCode = "";               break;
            }
        }

        void TakeAllOffice()
        {
            foreach (var d in Differs()) TakeOffice(d.Row);
            Render();
        }

        // The parts, the name and the status words open in their own pop-up over this window.
        void Pop(string title, double w, double h, Func<UIElement> build)
        {
            // The title ends with the project code, or with the project name when the code is
            // empty.
            _pop = new NumbersRulesPop(this, title + " · " + (string.IsNullOrEmpty(_p.Code) ? _p.Name : _p.Code), w, h, build);
            // _pop is reset and the window re-rendered even if the dialog throws.
            try { _pop.ShowDialog(); }
            finally { _pop = null; Render(); }
        }

        internal void OpenParts(bool match)
        {
            _matchOpen = match;
            // The match editor opens with its number part or first non-text part selected. The
            // number editor opens with its first sequence part, or with nothing selected when
            // there is none.
            _pick = match ? FirstPart(_ctx.Nm.Match) : _ctx.Nm.Title.FirstOrDefault(s => s.K == "sequence");
            Pop(match ? "Match Lines" : "Number", 760, 330, PartsPage);
        }

        internal void OpenOwn()
        {
            // A blank pattern starts from the default "{Stage} Revision {Set Rev}" chips.
            _chips = IssueNamePicks.ChipsOf(string.IsNullOrWhiteSpace(_ctx.Nm.IssuePattern)
                ? "{Stage} Revision {Set Rev}" : _ctx.Nm.IssuePattern);
            // -1 means no chip is selected.
            _chipPick = -1; _addingWords = false;
            Pop("Name", 680, 260, () => Bar());
        }

        internal void OpenWords()
        {
            Pop("Status", 680, 210, WordsPage);
        }

        UIElement PartsPage()
        {
            var sample = Sample();
            var L = _matchOpen ? _ctx.Nm.Match : _ctx.Nm.Title;

            var col = new StackPanel();
            col.Children.Add(Boxes(L, sample, _matchOpen));
            // The part settings row appears only while the selected part is still in the list
            // being shown.
            if (_pick != null && L.Contains(_pick)) col.Children.Add(Picked(sample));
            if (_matchOpen)
            {
                // The two ways a match line takes the sheet's number: from the Discipline, or whole
                var title = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
                var num = _ctx.Nm.Match.FirstOrDefault(s => s.K == "number");
                // -1 means there is no number part, so neither pill is lit. An empty From lights
                // "The Whole Number" (1), and any other From lights "From the Discipline" (0).
                int at = num == null ? -1 : string.IsNullOrEmpty(num.From) ? 1 : 0;
                string[] wear = { "From the Discipline", "The Whole Number" };
                for (int i = 0; i < wear.Length; i++)
                {
                    int k = i;
                    var b = Hn.Pill(this, wear[k], at == k, () =>
                    {
                        // QuickStart may replace the whole list, so the selection is taken again
                        // from the new list.
                        QuickStart(_ctx.Nm.Match, k == 0);
                        _pick = FirstPart(_ctx.Nm.Match);
                        Render();
                    });
                    b.Margin = new Thickness(0, 0, 4, 0);
                    title.Children.Add(b);
                }
                col.Children.Add(title);
            }
            return col;
        }

        static Seg FirstPart(List<Seg> L)
        {
            // Prefers the number part, then the first part that is not text. Returns null for a
            // null list or one with only text parts.
            return L == null ? null : (L.FirstOrDefault(s => s.K == "number") ?? L.FirstOrDefault(s => s.K != "text"));
        }

        UIElement Boxes(List<Seg> L, ProjectSheet sample, bool label)
        {
            // The prefix ties a drag to its list, so a box from the match line cannot drop into
            // the number list. For example, the third number box carries "n:2".
            string tag = label ? "m:" : "n:";
            var wrap = new WrapPanel();
            for (int i = 0; i < L.Count; i++)
            {
                var sg = L[i];
                int at = i;
                bool txt = sg.K == "text", sel = sg == _pick;
                string v = SheetSet.SegText(sg, sample, _ctx);

                var cell = new StackPanel { Margin = new Thickness(0, 0, 4, 0), AllowDrop = true, Background = Brushes.Transparent };
                var box = new Border
                {
                    Height = 44, MinWidth = txt ? 18 : 54, Padding = new Thickness(8, 0, 8, 0),
                    Cursor = System.Windows.Input.Cursors.SizeAll,
                    Background = sel ? Hn.Br(this, "HnSel") : (txt ? Brushes.Transparent : Hn.Br(this, "HnPanel")),
                    BorderBrush = Hn.Br(this, sel ? "HnSelEdge" : "HnEdge"),
                    BorderThickness = new Thickness(txt && !sel ? 0 : 1),
                    ToolTip = SheetSet.PartName(sg) + (sg.Opt ? " · optional" : ""),
                    Child = new TextBlock
                    {
                        Text = v.Length > 0 ? v : (sg.Opt ? "–" : "?"),
                        FontFamily = new FontFamily("Consolas"), FontSize = 24,
                        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = sel ? Hn.Br(this, "HnSelInk")
                                         : (v.Length > 0 ? Hn.Br(this, txt ? "HnInk2" : "HnInk") : Hn.Br(this, "HnAmber"))
                    }
                };
                cell.Children.Add(box);

                var under = new StackPanel { Orientation = Orientation.Horizontal, Height = 13, HorizontalAlignment = HorizontalAlignment.Center };
                under.Children.Add(new TextBlock
                {
                    Text = txt ? "" : SheetSet.PartName(sg), FontSize = 10, Foreground = Hn.Br(this, "HnInk3")
                });
                if (sel)
                {
                    var x = new TextBlock
                    {
                        Text = (txt ? "" : " ") + "✕", FontSize = 10, FontWeight = FontWeights.Bold,
                        Cursor = System.Windows.Input.Cursors.Hand, Foreground = Hn.Br(this, "HnDelta"),
                        ToolTip = "Take It Out"
                    };
                    // Handled stops this click from also reaching the box beneath it.
                    x.MouseLeftButtonUp += (o, e) =>
                    {
                        e.Handled = true;
                        SheetSet.RemovePart(L, sg);
                        _pick = null;
                        Render();
                    };
                    under.Children.Add(x);
                }
                cell.Children.Add(under);

                // Dragging a box moves its part to the box it is dropped on
                Point down = default(Point);
                bool pressed = false;
                box.PreviewMouseLeftButtonDown += (o, e) => { down = e.GetPosition(wrap); pressed = true; };
                box.PreviewMouseMove += (o, e) =>
                {
                    if (!pressed || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
                    Point p = e.GetPosition(wrap);
                    // A drag starts only after the mouse moves 6 pixels or more on either axis. A
                    // smaller movement leaves pressed set, so the button release counts as a
                    // click.
                    if (Math.Abs(p.X - down.X) < 6 && Math.Abs(p.Y - down.Y) < 6) return;
                    pressed = false;
                    try { System.Windows.DragDrop.DoDragDrop(box, tag + at.ToString(CultureInfo.InvariantCulture), System.Windows.DragDropEffects.Move); }
                    catch (Exception ex) { Fault.Note("NumbersRulesWindow — drag a box", ex); }
                };
                // The part is selected only when the press was not used up by a drag.
                box.MouseLeftButtonUp += (o, e) => { if (!pressed) return; pressed = false; _pick = sg; Render(); };

                cell.Drop += (o, e) =>
                {
                    var d = e.Data.GetData(System.Windows.DataFormats.StringFormat) as string;
                    int from;
                    if (d == null || !d.StartsWith(tag, StringComparison.Ordinal)
                        || !int.TryParse(d.Substring(tag.Length),
                                         System.Globalization.NumberStyles.Integer,
                                         CultureInfo.InvariantCulture, out from)) return;
                    // The moved part is now at the drop index and becomes selected. For example,
                    // moving 0 to 2 in [A,B,C] gives [B,C,A], with A selected.
                    if (MovePart(L, from, at)) { _pick = L[at]; Render(); }
                };

                wrap.Children.Add(cell);
            }

            var add = Hn.Btn(this, "＋ Add a Part", null);
            add.Height = 44;
            add.Margin = new Thickness(4, 0, 0, 13);
            add.VerticalAlignment = VerticalAlignment.Top;
            add.Click += (o, e) => AddMenu(add, L, sample, label);
            wrap.Children.Add(add);

            var col = new StackPanel();
            col.Children.Add(wrap);
            string number = "";
            // Preview of the whole number, or the match text, for the sample sheet; any exception
            // shows "–".
            try { number = label ? SheetSet.MatchTextFor(sample, _ctx) : SheetSet.NumberFor(sample, _ctx); } catch { number = ""; }
            col.Children.Add(new TextBlock
            {
                Text = number.Length > 0 ? number : "–",
                FontFamily = new FontFamily("Consolas"), FontSize = 12,
                Foreground = Hn.Br(this, "HnInk2"), Margin = new Thickness(0, 2, 0, 0)
            });
            return col;
        }

        /// <summary>Moves a part from one position in the list to another; false when nothing moved.</summary>
        public static bool MovePart(List<Seg> L, int from, int to)
        {
            // Returns false for a null list, for the same index twice, or for either index out of
            // range.
            if (L == null || from == to || from < 0 || to < 0 || from >= L.Count || to >= L.Count) return false;
            var sg = L[from];
            L.RemoveAt(from);
            L.Insert(to, sg);
            return true;
        }

        void AddMenu(FrameworkElement at, List<Seg> L, ProjectSheet sample, bool label)
        {
            var menu = new ContextMenu { PlacementTarget = at, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var c in SheetSet.PartsToAdd(L, sample, _ctx, label))
            {
                var choice = c;
                // Each entry shows the part's name and what it would print, or "–" when it prints
                // nothing.
                var mi = new MenuItem { Header = choice.Name + "   ·   " + (choice.Prints.Length > 0 ? choice.Prints : "–") };
                DropMenu.On(mi, () =>
                {
                    // Right after the selected part, at the end otherwise
                    int ins = _pick != null && L.Contains(_pick) ? L.IndexOf(_pick) + 1 : L.Count;
                    SheetSet.InsertPart(L, ins, choice.Seg);
                    _pick = choice.Seg;
                    Render();
                });
                menu.Items.Add(mi);
            }
            // A failure in styling is ignored so the menu still opens.
            try { DarkMenu.Apply(menu, this); } catch { }
            menu.IsOpen = true;
        }

        UIElement Picked(ProjectSheet sample)
        {
            var sg = _pick;
            var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            row.Children.Add(new TextBlock
            {
                Text = SheetSet.PartName(sg), FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
            });

            if (sg.K == "text")
            {
                // Typing writes straight into the part, with null stored as "".
                var tb = Hn.Box(this, sg.V ?? "", t => sg.V = t ?? "");
                tb.Width = 80 ;tb.FontFamily = new FontFamily("Consolas");
                row.Children.Add(tb);
            }
            else if (sg.K == "sequence")
            {
                // "Per Drawing" is offered only when the part already has that scope.
                bool disc = sg.Scope == "drawing";
                string[] scopes = disc ? new[] { "catlevel", "category", "set", "drawing" }
                                       : new[] { "catlevel", "category", "set" };
                string[] lab = disc ? new[] { "Per Category and Level", "Per Category", "Over the Set", "Per Drawing" }
                                    : new[] { "Per Category and Level", "Per Category", "Over the Set" };
                // A null scope counts as "set" (index 2), and an unknown scope falls back to the
                // first choice.
                int sc = Math.Max(0, Array.IndexOf(scopes, sg.Scope ?? "set"));
                var g = Hn.Seg(this, lab, sc, i => { sg.Scope = scopes[i]; Render(); });
                g.Margin = new Thickness(0, 0, 8, 0);
                row.Children.Add(g);

                // Pad is clamped into the three choices: Pad 5 shows "4" and Pad 0 shows "2
                // Digits". Choosing index i sets Pad to i+2.
                var g2 = Hn.Seg(this, new[] { "2 Digits", "3", "4" }, Math.Max(0, Math.Min(2, sg.Pad - 2)),
                    i => { sg.Pad = i + 2; Render(); });
                g2.Margin = new Thickness(0, 0, 8, 0);
                row.Children.Add(g2);
            }
            else if (sg.K == "number")
            {
                // The number taken from the Discipline, or the sheet's whole number
                var g3 = Hn.Seg(this, new[] { "From the Discipline", "The Whole Number" },
                    string.IsNullOrEmpty(sg.From) ? 1 : 0, i => { sg.From = i == 0 ? "discipline" : ""; Render(); });
                g3.Margin = new Thickness(0, 0, 8, 0);
                row.Children.Add(g3);
            }
            else if (sg.K != "category")
            {
                var opt = new CheckBox
                {
                    Content = "Optional", IsChecked = sg.Opt, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0), Foreground = Hn.Br(this, "HnInk"),
                    ToolTip = "Left out with its separator when it has nothing to print"
                };
                opt.Checked += (o, e) => { sg.Opt = true; Render(); };
                opt.Unchecked += (o, e) => { sg.Opt = false; Render(); };
                row.Children.Add(opt);
            }

            // The owning list is the match line when it holds the part, otherwise the number.
            var owner = _ctx.Nm.Match.Contains(sg) ? _ctx.Nm.Match : _ctx.Nm.Title;
            row.Children.Add(Hn.BtnSmall(this, "Take It Out", () =>
            {
                SheetSet.RemovePart(owner, sg);
                _pick = null;
                Render();
            }));
            return row;
        }

        /// <summary>
        /// Sets how a match line takes the sheet's number: <paramref name="discipline"/> true takes it
        /// from the Discipline, false takes the whole number. A line without a number part starts over
        /// from the default match label.
        /// </summary>
        public static void QuickStart(List<Seg> match, bool discipline)
        {
            // A null list is ignored.
            if (match == null) return;
            var num = match.FirstOrDefault(s => s != null && s.K == "number");
            if (num == null)
            {
                // No number part — start from the default match label
                match.Clear();
                match.AddRange(SheetSet.DefaultMatchLabel());
                num = match.First(s => s.K == "number");
            }

            // "discipline" takes the number from the Discipline, and an empty From takes the whole
            // number.
            num.From = discipline ? "discipline" : "";
        }
    }
}
