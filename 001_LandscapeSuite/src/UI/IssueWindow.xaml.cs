/*
 * Checks the picked sheets and records a new issue for the project, in one modal window that runs
 * in one of two modes. With _c.Own, each sheet goes out at its own planned letter; otherwise one
 * typed set letter in _rev stamps every picked sheet. Run builds the SheetOps.IssueCheck, and the
 * constructor plans the name, reads the title blocks, runs The Check and the names, then Build
 * paints every group. Validate enables Issue only when nothing stops it. Go_Click saves dirty
 * drawings first or commits at once, then StartWrites runs the title blocks, the PDF and the Issue
 * Record. CheckAgain refreshes _c in place, so every painter reads the same shared check.
 */
using LandscapeSuite.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Windows = System.Windows;
namespace LandscapeSuite.UI
{
    public partial class IssueWindow : Windows.Window
    {
        private System.Windows.Controls.TextBlock _nameText;
        private System.Windows.Controls.TextBlock _nameHint;
        private System.Windows.Controls.TextBox _clientRef;
        /// <summary>
        /// The last result of The Check; null when it could not run, which SendCheckRow shows as
        /// "Not checked" and which makes OpenSendCheck run it again before opening.
        /// </summary>
        private LandscapeSuite.Core.SendOut.SendCheck.Result _sendCheck;
        /// <summary>
        /// Set by The Check window's Open &amp; Fix act while that dialog is up. It is read once
        /// after the dialog closes, then cleared, and it makes this window close and open that
        /// drawing.
        /// </summary>
        private string _openAfter;
        /// <summary>
        /// Null when the project has no title block template, when a registered drawing blocks the
        /// issue, or when judging failed. The title block rows, ReadTargets and TbStops all read
        /// it.
        /// </summary>
        private LandscapeSuite.Core.TitleBlocks.TbCheck.SheetsCheck _tbCheck;
        /// <summary>
        /// Set by TbRead even when judging stops early. ReadNames reads its Teach for the roles,
        /// and Build adds the names group only when it is set.
        /// </summary>
        private LandscapeSuite.Core.TitleBlocks.TbTemplate _tbTemplate;
        /// <summary>
        /// Host of "What It Writes". PaintWrites clears and refills it on every Validate, so the
        /// sentences follow the typed letter and the purpose.
        /// </summary>
        private System.Windows.Controls.StackPanel _writes;
        private LandscapeSuite.Core.IssueName.Facts _nameFacts;
        private LandscapeSuite.Core.IssueName.Rules _rules;
        /// <summary>
        /// The reference is readonly, but CheckAgain replaces most of its members in place, so
        /// every painter reads the latest check through the same object.
        /// </summary>
        private readonly SheetOps.IssueCheck _c;
        /// <summary>
        /// The purpose of the first revision row, which this window treats as the last issue. It
        /// seeds _purpose and the hint under the purpose pills.
        /// </summary>
        private readonly string _lastPurpose;
        /// <summary>
        /// The letter of the latest full-set revision, as Db.LatestFull picks it. It is shown in
        /// the job line and in the partial issue's "The Set" row.
        /// </summary>
        private readonly string _lastRev;
        private System.Windows.Controls.TextBox _rev;
        private System.Windows.Controls.TextBox _note;
        private System.Windows.Controls.TextBlock _revHint;
        private System.Windows.Controls.Primitives.UniformGrid _pills;
        private System.Windows.Controls.StackPanel _checks;
        private System.Windows.Controls.StackPanel _goingHost;
        /// <summary>
        /// Rebuilt on every paint of Going Out, so the tick is read from the live checkbox only
        /// when the snapshot is taken or the writes start.
        /// </summary>
        private System.Windows.Controls.CheckBox _snapFirst;
        /// <summary>
        /// Carries the snapshot tick across repaints: PaintGoing copies the old checkbox's state
        /// here before it clears the host, then seeds the new one from it.
        /// </summary>
        private bool _snapWanted = true;
        /// <summary>
        /// The send's own choices, its left-out rows and its repoints. They live as long as this
        /// window, so a Check Again keeps them and a new window starts empty.
        /// </summary>
        private readonly LandscapeSuite.Core.SendOut.SendCheck.Send _send
            = new LandscapeSuite.Core.SendOut.SendCheck.Send();
        /// <summary>
        /// The title block writes the issue plans, from ReadTargets. An empty list makes
        /// PaintWrites say that nothing is written into the drawings.
        /// </summary>
        private List<LandscapeSuite.Core.IssueWrites.Target> _targets
            = new List<LandscapeSuite.Core.IssueWrites.Target>();
        /// <summary>
        /// The PDF's pages, from PdfPages; when there are none, no PDF is named on the record.
        /// </summary>
        private List<LandscapeSuite.Core.IssuePdf.Page> _pages
            = new List<LandscapeSuite.Core.IssuePdf.Page>();
        /// <summary>
        /// One reason per sheet left out of the PDF, filled by PdfPages when ReadTargets runs.
        /// </summary>
        private List<string> _pagesLeft = new List<string>();
        /// <summary>
        /// Each drawing that changed inside its cut, paired with how many of its sheets changed.
        /// PaintWrites sums the values as sheets and counts the pairs as drawings.
        /// </summary>
        private List<KeyValuePair<string, int>> _clouds = new List<KeyValuePair<string, int>>();

        /// <summary>
        /// Each entry holds the purpose's stored words at [0] and its shown code at [1]; _purpose
        /// indexes this array throughout the window.
        /// </summary>
        public static readonly string[][] Purposes = LandscapeSuite.Core.IssueName.Purposes;

        // ─── Going Out ──────────────────────────────────────────────────────

        /// <summary>The sheets going out, each with the letter it prints now and
        /// the letter it goes out at, then the rest of the set staying home.</summary>
        private void PaintGoing()
        {
            // Nothing to paint before Build has created the host, which happens only for an own
            // issue.
            if (_goingHost == null) return;
            // The old checkbox is about to be discarded by the Clear below, so its tick is kept
            // first; without this, a purpose change would reset the user's choice.
            if (_snapFirst != null) _snapWanted = _snapFirst.IsChecked == true;
            _goingHost.Children.Clear();
            LandscapeSuite.Core.SheetSet.Ctx ctx = null;
            // A failed context stays null; NumberOf and Words then fall back to the sheet's own
            // stored values.
            try { ctx = LandscapeSuite.Core.SheetSet.CtxFor(_c.P, LandscapeSuite.Data.Db.GetSheets(_c.P.Id), null); } catch { ctx = null; }
            var body = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(8, 4, 8, 4) };
            // The number column is shared across every row, so the numbers
            // line up.
            System.Windows.Controls.Grid.SetIsSharedSizeScope(body, true);
            // One row per planned sheet. Up means the letter moves: a FromPrint of "B" and a
            // ToPrint of "C" shows "B → C", an empty FromPrint shows "new → C", and a sheet that
            // is not going up shows no arrow and is dimmed.
            foreach (var gg in _c.Going)
            {
                string pull = gg.Up
                    ? (gg.FromPrint.Length == 0 ? "new" : gg.FromPrint) : "";
                body.Children.Add(GoRow(
                    SheetOps.NumberOf(gg.Sheet, ctx), Words(gg.Sheet, ctx),
                    gg.Up ? pull + " → " : "",
                    gg.ToPrint, gg.Why, gg.Kind == "new", !gg.Up));
            }
            // The shown files of the sheet drawings are said once for the whole set; an empty line
            // adds nothing.
            string said = ShownLineForSet();
            if (said.Length > 0)
                body.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = said, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 4, 0, 2),
                });
            // The written record: what the last issue printed stays.
            string frozen = FrozenLine();
            // FrozenLine returns null on the first issue and on a failed read, so the line is left
            // out then.
            if (frozen != null)
                body.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = frozen, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 4, 0, 2),
                });
            // A fresh checkbox on each paint, seeded from _snapWanted rather than defaulting to
            // ticked.
            _snapFirst = new System.Windows.Controls.CheckBox
            {
                Content = "Take a Snapshot of the Set First",
                IsChecked = _snapWanted, Foreground = Hn.Br(this, "HnInk"),
                Margin = new System.Windows.Thickness(0, 6, 0, 2),
            };
            // The tooltip names _issueName as it stands at paint time, so it changes when the
            // purpose changes the plan.
            _snapFirst.ToolTip = "Every listed drawing and the project file copied into the project's "
                                 + "snapshots folder (\"<Project> Snapshots\\<date> Before "
                                 + _issueName + "\\\", beside the project file) before "
                                 + "the issue is recorded.";
            body.Children.Add(_snapFirst);
            _goingHost.Children.Add(Hn.Group(this, "Going Out",
                "each at its own next letter", null, body));

            // The rest of the set rides along so the staying can be seen — but
            // it is said apart: nothing here moves.
            var rest = _c.Set.Where(s => s != null && !_c.Picked.Exists(x => x.Id == s.Id)).ToList();
            // The set's sheets that were not picked, matched by Id; when every sheet was picked,
            // the Staying Home group is left out.
            if (rest.Count > 0)
            {
                var sb = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(8, 4, 8, 4) };
                System.Windows.Controls.Grid.SetIsSharedSizeScope(sb, true);
                foreach (var s in rest)
                {
                    LandscapeSuite.Core.SheetSet.SinceLine since;
                    // A sheet with no since line leaves since null, which gives it an empty reason
                    // below.
                    _c.Since.TryGetValue(s.Id ?? "", out since);
                    string letter;
                    // Without a letter service the stored Rev is shown; otherwise the letter the
                    // sheet prints now.
                    if (_c.Letters == null) { letter = s.Rev ?? ""; }
                    else { letter = _c.Letters.PrintNow(s); }
                    // A sheet never issued says so, a changed one gives its reason, and any other
                    // reads "in step".
                    string said2 = since == null ? ""
                        : (since.Never ? "never issued · not sent"
                        : (since.Changed ? "changed, not ticked · " + since.Why : "in step"));
                    // An empty letter is shown as an em dash so the column never looks blank.
                    string letD = letter.Length == 0 ? "—" : letter;
                    // For a changed sheet that has a letter, the next letter is shown with an
                    // asterisk, e.g. "B · C*", and the reason says the sheet keeps printing B
                    // until C goes out. If the next letter fails or is empty, the plain row stays.
                    if (since != null && since.Changed && letter.Length > 0)
                    {
                        string nxt = "";
                        try { nxt = _c.Letters != null ? _c.Letters.PrintNext(s) : ""; }
                        catch { nxt = ""; }
                        if (nxt.Length > 0)
                        {
                            letD = letter + " · " + nxt + "*";
                            said2 = "changed since " + SinceIssue(s) + ", not ticked · "
                                + "its sheet prints " + letter + " until " + nxt + " goes out"
                                + (string.IsNullOrEmpty(since.Why) ? "" : " · " + since.Why);
                        }
                    }
                    // Staying sheets take no arrow and are always drawn dim.
                    sb.Children.Add(GoRow(SheetOps.NumberOf(s, ctx), Words(s, ctx), "", letD, said2, false, true));
                }
                _goingHost.Children.Add(Hn.Group(this, "Staying Home",
                    "not sent", null, sb));
            }
        }

        /// <summary>The issue a sheet last went out on, or its own issue letter
        /// where none is on record.</summary>
        string SinceIssue(LandscapeSuite.Data.ProjectSheet s)
        {
            // The history's last entry is the issue the sheet last went out on; any failure falls
            // through to the sheet's stored letter.
            try
            {
                var chain = _c.Letters != null ? _c.Letters.History(s) : null;
                var last = chain != null && chain.Count > 0 ? chain[chain.Count - 1].Rev : null;
                if (last != null)
                {
                    string said = IssueLabel(last);
                    // An issue with no short name and no label gives "", which also falls through
                    // to the stored letter.
                    if (!string.IsNullOrEmpty(said)) return said;
                }
            }
            catch { }
            return "its issue " + s.Rev;
        }

        /// <summary>A sheet's words: the title typed for it, then the set's
        /// title for it, then the stored title, then the layout name.</summary>
        static string Words(LandscapeSuite.Data.ProjectSheet s, LandscapeSuite.Core.SheetSet.Ctx ctx)
        {
            // A title typed for the sheet wins even when the set's context is missing; a failed
            // read of it is skipped.
            string w;
            try
            {
                string typed = LandscapeSuite.Core.TitleBlocks.SheetTitles.Typed(s.Id);
                if (!string.IsNullOrEmpty(typed)) return typed;
            }
            catch { }
            // With no context the stored title is used directly; otherwise the set's title for the
            // sheet.
            w = ctx == null ? (s.Title ?? "") : LandscapeSuite.Core.SheetSet.TitleFor(s, ctx);
            if (!string.IsNullOrEmpty(w)) return w;
            // The last fallback, the layout name, is reached only when the title is null.
            return s.Title ?? s.Layout ?? "";
        }

        /// <summary>One sheet of going out, all of it legible without a hover:
        /// the number it prints, its name, where it comes from and what it
        /// becomes, and why.</summary>
        System.Windows.UIElement GoRow(string number, string title, string from, string to,
                                       string why, bool fresh, bool dim)
        {
            // Grid, with the number column shared across every row.
            var g = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 0) };
            // The shared size group makes this column as wide as the widest number in every row
            // under the same SetIsSharedSizeScope panel, with 70 as its minimum.
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                { Width = System.Windows.GridLength.Auto, SharedSizeGroup = "IssueNo", MinWidth = 70 });
            // The name takes whatever width is left, so long titles are trimmed with an ellipsis
            // rather than pushing the letters out.
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                { Width = System.Windows.GridLength.Auto });
            // Two rows: the number, the name and the letters on top, and the reason beneath,
            // spanning the name and letters columns.
            g.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            g.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            string ink = dim ? "HnInk3" : "HnInk";
            // NumberFit shortens the number to at most 18 characters for the column; the full
            // number is kept in the tooltip.
            var num = new System.Windows.Controls.TextBlock
            {
                Text = LandscapeSuite.Core.IssueWords.NumberFit(number, 18),
                ToolTip = string.IsNullOrEmpty(number) ? null : number,
                MaxWidth = 140,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 11, Foreground = Hn.Br(this, ink),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            };
            var name = new System.Windows.Controls.TextBlock
            {
                Text = title,
                ToolTip = string.IsNullOrEmpty(title) ? null : title,
                FontSize = 11.5, Foreground = Hn.Br(this, ink),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(4, 0, 8, 0),
            };
            var letters = new System.Windows.Controls.TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            // The "from" run appears only for sheets going up, in a lighter ink than the
            // destination letter.
            if (from.Length > 0)
                letters.Inlines.Add(new System.Windows.Documents.Run(from)
                    { Foreground = Hn.Br(this, "HnInk2") });
            // The destination letter is semibold in the selection ink, unless the row is dimmed.
            letters.Inlines.Add(new System.Windows.Documents.Run(to)
            {
                Foreground = Hn.Br(this, dim ? "HnInk3" : "HnSelEdge"),
                FontWeight = dim ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.SemiBold,
            });
            var why_ = new System.Windows.Controls.TextBlock
            {
                Text = why ?? "", FontSize = 10.5,
                Foreground = Hn.Br(this, "HnInk3"),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                Margin = new System.Windows.Thickness(4, 0, 0, 0),
            };
            System.Windows.Controls.Grid.SetColumn(num, 0);
            System.Windows.Controls.Grid.SetColumn(name, 1);
            System.Windows.Controls.Grid.SetColumn(letters, 2);
            System.Windows.Controls.Grid.SetRow(why_, 1);
            System.Windows.Controls.Grid.SetColumn(why_, 1);
            System.Windows.Controls.Grid.SetColumnSpan(why_, 2);
            g.Children.Add(num);
            g.Children.Add(name);
            g.Children.Add(letters);
            g.Children.Add(why_);
            // Sheets of kind "new" get a translucent tinted background; all others have none. Each
            // row has a bottom rule only.
            return new System.Windows.Controls.Border
            {
                Child = g, Padding = new System.Windows.Thickness(4, 3, 4, 3),
                BorderBrush = Hn.Br(this, "HnRowLine"),
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                Background = fresh
                    ? new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(26, 95, 184, 110))
                    : null,
            };
        }

        /// <summary>The shown line for the set: the files each sheet drawing
        /// shows, ours and theirs, said once.</summary>
        string ShownLineForSet()
        {
            // Non-sheet drawings and empty paths are skipped. The project's drawing list is read
            // lazily, once, at the first sheet drawing; a failed read leaves it empty, and the
            // shown files are still split into ours and theirs by the Theirs flag.
            var named = new System.Collections.Generic.List<string>();
            var theirs = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> all = null;
            foreach (var f in Files())
            {
                if (string.IsNullOrEmpty(f) || !LandscapeSuite.Core.DrawingRole.IsSheet(f)) continue;
                if (all == null)
                {
                    all = new System.Collections.Generic.List<string>();
                    try { foreach (var d in LandscapeSuite.Data.Db.GetProjectDrawings(_c.P.Id)) all.Add(d.Path); }
                    catch { }
                }
                foreach (var s in LandscapeSuite.Core.SheetFiles.ShownBy(
                             LandscapeSuite.Core.SheetFiles.FactsOf(f), all))
                    (s.Theirs ? theirs : named).Add(s.Name);
            }
            return LandscapeSuite.Core.IssueWords.ShownLine(named, theirs);
        }

        /// <summary>
        /// Builds the name cell and keeps its two text blocks in fields, so PaintName can rewrite
        /// them whenever Rename runs.
        /// </summary>
        System.Windows.UIElement IssueNumberCell()
        {
            var row = new System.Windows.Controls.DockPanel { LastChildFill = true };
            _nameText = new System.Windows.Controls.TextBlock
            {
                FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = Hn.Br(this, "HnInk"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(8, 0, 8, 0),
            };
            var nameBox = new System.Windows.Controls.Border
            {
                MinWidth = 40, Height = 24,
                Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new System.Windows.Thickness(1), Child = _nameText,
            };
            System.Windows.Controls.DockPanel.SetDock(nameBox, System.Windows.Controls.Dock.Left);
            row.Children.Add(nameBox);
            _nameHint = new System.Windows.Controls.TextBlock
            {
                Margin = new System.Windows.Thickness(10, 0, 0, 0), FontSize = 10.5,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = Hn.Br(this, "HnInk3"),
            };
            row.Children.Add(_nameHint);
            PaintName();
            return row;
        }

        /// <summary>
        /// The name box shows the planned issue name. The hint reads e.g. "Issue 3 · the letter
        /// typed above, in &lt;stage&gt;" for a set revision, or "the project has no stage yet"
        /// when the stage is empty. The number is formatted with the invariant culture.
        /// </summary>
        void PaintName()
        {
            if (_nameText != null) _nameText.Text = _issueName;
            if (_nameHint != null)
                _nameHint.Text = "Issue " + _issueNo.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                 + (_nameFacts != null && _nameFacts.Stage.Length > 0
                                      ? (_c.Own ? " · the next set revision in " : " · the letter typed above, in ")
                                        + _nameFacts.Stage
                                      : " · the project has no stage yet")
                                 + " · given, not typed · Sheets ▸ Numbers and Revisions names it";
            // The status words depend on the planned facts, so they are refreshed with the name.
            SayStatus();
        }

        /// <summary>The words the status cell prints for this issue.</summary>
        string StatusNow()
        {
            // Before any plan exists, facts made from the purpose's words and code alone stand in.
            // Any failure is noted and gives "", so the status cell never throws.
            try
            {
                var rules = _rules ?? LandscapeSuite.Core.IssueName.Current();
                var now = _nameFacts ?? new LandscapeSuite.Core.IssueName.Facts
                {
                    Purpose = Purposes[_purpose][0], PurposeCode = Purposes[_purpose][1],
                };
                return LandscapeSuite.Core.IssueName.StatusCell(rules, now);
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow.StatusNow", ex); return ""; }
        }

        /// <summary>Plan the issue's name from the office's settings, the purpose
        /// and the typed letter.</summary>
        void Rename()
        {
            // An own issue, or a window whose letter box is not built yet, plans without a typed
            // letter; otherwise the typed letter is trimmed and uppercased.
            try
            {
                string typedRev = _c.Own || _rev == null ? null
                                  : (_rev.Text ?? "").Trim().ToUpperInvariant();
                _nameFacts = LandscapeSuite.Core.IssueName.Plan(_c.P.Id, Purposes[_purpose][0], _rules, typedRev);
                // An issue plan is project-wide and sheet-independent.
                _issueName = _nameFacts.Name;
                _issueNo = _nameFacts.Number;
                Title = LandscapeSuite.Core.IssueName.WindowTitle(_issueName, _c.Own, _c.Partial);
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow.Rename", ex); }
            // Painted even when planning failed, so the name cell shows the last good plan.
            PaintName();
        }

        /// <summary>The status cell and the client reference, inside "The Issue".</summary>
        private void NamingRows(System.Windows.Controls.Grid g)
        {
            // The status cell goes first; the client reference is read back in Go_Click through
            // Hn.RealText, which the placeholder text does not fill.
            Hn.RowCell(this, g, "Status Cell", StatusCell());
            // CLIENT REF: the client's reference, printed under our
            // transmittal number, blank until filled in.
            _clientRef = new System.Windows.Controls.TextBox
            {
                Height = 22, FontSize = 11.5,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new System.Windows.Thickness(4, 0, 4, 0),
                Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new System.Windows.Thickness(1),
                Foreground = Hn.Br(this, "HnInk"),
            };
            Hn.Placeholder(this, _clientRef,
                           "optional · printed under our transmittal number");
            Hn.RowCell(this, g, "Client Ref.", _clientRef);
            // Refreshes the name hint and the status words now that the rows exist.
            PaintName();
        }

        /// <summary>What goes out, in words: the sheets per new letter, the new
        /// ones, and the reissued ones at their own letter.</summary>
        string GoingWords()
        {
            // Groups the sheets going up (other than new ones) by their letter, then the new
            // sheets by their letter, then counts the sheets not going up. For example, 3 up to C,
            // 1 new at A and 2 staying gives "3 sheets to C, 1 new at A, 2 reissued at their
            // letter".
            var parts = new System.Collections.Generic.List<string>();
            foreach (var g in _c.Going.Where(g => g.Up && g.Kind != "new")
                                      .GroupBy(g => g.ToPrint))
                parts.Add(g.Count() + " sheet" + (g.Count() == 1 ? "" : "s") + " to " + g.Key);
            foreach (var g in _c.Going.Where(g => g.Kind == "new").GroupBy(g => g.ToPrint))
                parts.Add(g.Count() + " new at " + g.Key);
            int back = _c.Going.Count(g => !g.Up);
            if (back > 0) parts.Add(back + " reissued at " + (back == 1 ? "its" : "their") + " letter");
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>A new purpose is a new letter on every sheet going out, even
        /// where its own file did not change: re-plan, then show what now goes
        /// out at it.</summary>
        void PurposeChanged()
        {
            // An open editor holds the old purpose's words, so it is closed before the plan
            // changes.
            if (_statusEditing) { _statusEditing = false; PaintStatus(); }
            Rename();
            // A set revision only renames; an own issue also re-plans each sheet's letter for the
            // new purpose and repaints.
            if (!_c.Own) return;
            SheetOps.PlanOwn(_c, Purposes[_purpose][0]);
            PaintWhat();
            PaintGoing();
            // What is to be written changes with the purpose the title block
            // carries — revalidate rather than wait for the next edit.
            try { ReadTargets(); }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow.PurposeChanged", ex); }
        }

        // ─── Recording ──────────────────────────────────────────────────────

        /// <summary>The sheets of this issue, as the Issue Record lists them.</summary>
        string RecordSheets(string letter)
        {
            try
            {
                LandscapeSuite.Core.SheetSet.Ctx ctx = null;
                try
                {
                    ctx = LandscapeSuite.Core.SheetSet.CtxFor(
                        _c.P, LandscapeSuite.Data.Db.GetSheets(_c.P.Id), null);
                }
                catch { ctx = null; }
                // An own issue records its plan as it stands; a set revision builds the plan from
                // the typed letter. A failure is noted and gives null.
                var plan = _c.Own ? _c.Going : SheetOps.PlanSet(_c, letter);
                return SheetOps.RecordSheets(plan, _c.Set, _c.Letters, ctx);
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow.RecordSheets", ex); return null; }
        }
        // ─── The Check ───────────────────────────────────────────────────────

        /// <summary>Everything on The Check at this moment — on entry and on Check Again.</summary>
        void RunSendCheck()
        {
            // The wait cursor is restored in the finally block even when The Check throws.
            var prior = System.Windows.Input.Mouse.OverrideCursor;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            // The Check reads the picked sheets, the project's listed drawings and this window's
            // send choices, so left-out rows and repoints count at each run.
            try { _sendCheck = LandscapeSuite.Drawing.SendCheckRead.Check(SendSheets(), Listed(), _send); }
            catch (System.Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("IssueWindow.RunSendCheck — the Check did not run", ex);
                // The row then reads "Not checked" rather than passing.
                _sendCheck = null;   // unverified, never silently passed
            }
            finally { System.Windows.Input.Mouse.OverrideCursor = prior; }
        }

        /// <summary>The sheets going out, as the Check reads them.</summary>
        System.Collections.Generic.List<LandscapeSuite.Core.SendOut.SendCheck.SheetIn> SendSheets()
        {
            var list = new System.Collections.Generic.List<LandscapeSuite.Core.SendOut.SendCheck.SheetIn>();
            // Sheets without a drawing path cannot be read and are left out.
            foreach (var s in _c.Picked)
                if (s != null && !string.IsNullOrEmpty(s.Path))
                    list.Add(new LandscapeSuite.Core.SendOut.SendCheck.SheetIn(s.Path, s.Layout, s.Number));
            return list;
        }

        /// <summary>The project's own drawings, for the unlisted-xref check.</summary>
        System.Collections.Generic.List<string> Listed()
        {
            var list = new System.Collections.Generic.List<string>();
            try
            {
                // A failed read gives an empty list rather than stopping The Check.
                foreach (var d in LandscapeSuite.Data.Db.GetProjectDrawings(_c.P.Id))
                    if (d != null && !string.IsNullOrEmpty(d.Path)) list.Add(d.Path);
            }
            catch { }
            return list;
        }

        /// <summary>Whether The Check holds the issue back.</summary>
        bool SendStops()
        {
            // A check that did not run holds nothing back here; its row shows as "off" instead.
            return _sendCheck != null && _sendCheck.AnyStops;
        }

        /// <summary>The Check, as a checks row: its counts, and The Check itself.</summary>
        void SendCheckRow(System.Windows.Controls.Grid g)
        {
            // The act button sits on every state of the row, including the row for a check that
            // did not run.
            var open = Hn.BtnSmall(this, "The Check ›", OpenSendCheck);
            open.ToolTip = "Every xref of every sheet going out with its state, the fonts, the plot style, "
                           + "names past 255 and clashes — and the acts to put each right.";
            // With no result the row is "off" and the method stops there.
            if (_sendCheck == null)
            { Hn.RowCell(this, g, "Xrefs and Fonts", Check("off",
                "Not checked: the sheet files could not be read", "Check Again reads them again", null)); return; }
            // The tone is "bad" for any stop, "amber" for any amber count, else "ok".
            var stops = _sendCheck.All.Where(r => r.Tone == LandscapeSuite.Core.SendOut.SendCheck.Tone.Stop).ToList();
            string tone = stops.Count > 0 ? "bad" : (_sendCheck.Amber > 0 ? "amber" : "ok");
            string word;
            if (stops.Count > 0)
            {
                // Up to three stop sentences are shown; with 5 stops the text shows 3 and adds
                // "and 2 more in The Check".
                var lines = stops.Take(3).Select(LandscapeSuite.Core.SendOut.SendCheck.Sentence).ToList();
                if (stops.Count > 3) lines.Add("and " + (stops.Count - 3) + " more in The Check");
                word = string.Join("\n", lines.ToArray())
                     + "\nput them right in The Check (Point to the File…, Leave It Out of This Send), then Check Again";
            }
            else
                word = LandscapeSuite.Core.SendOut.SendCheck.CheckedLine(_sendCheck)
                     + (_sendCheck.Amber > 0 ? " · amber goes as described and is listed on the transmittal" : "");
            Hn.RowCell(this, g, "Xrefs and Fonts", Check(tone, LandscapeSuite.Core.SendOut.SendCheck.CountLine(_sendCheck), word, open));
        }

        /// <summary>Open The Check — which acts on the Check, and what an Open & Fix did after.</summary>
        void OpenSendCheck()
        {
            // Opening The Check needs a result, so one is read first if none is held.
            if (_sendCheck == null) RunSendCheck();
            var report = LandscapeSuite.Core.SendOut.SendReport.FromCheck(
                LandscapeSuite.Core.ProjectHomes.Word(_c.P), _issueName, _nameFacts != null ? _nameFacts.TransmittalNo : "", _sendCheck);
            // The acts let The Check window re-run the check, leave rows out, repoint files and
            // ask for a drawing to be opened, all against this window's state.
            var acts = new SendCheckWindow.Acts
            {
                Again = () => { RunSendCheck(); return _sendCheck; },
                LeaveOut = r => LeaveOut(r),
                PointTo = (owner, r) => PointTo(owner, r),
                OpenFix = r => { _openAfter = r.HeldIn; },
            };
            // The window is given this window's resources so it resolves the same brushes.
            var w = new SendCheckWindow(report, acts, Resources);
            try { w.Owner = this; } catch { }
            w.ShowDialog();
            // A re-run inside The Check window replaces the held result, so the stops seen here
            // match what was last shown there.
            if (w.Report.Check != null) _sendCheck = w.Report.Check;
            // After Open & Fix this window closes unissued and the drawing opens on a later
            // dispatcher turn, once the dialog has unwound; the paint below is skipped.
            if (!string.IsNullOrEmpty(_openAfter))
            {
                var held = _openAfter; _openAfter = null;
                Hn.EndDialog(this, false);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { if (PluginEntry.View != null) PluginEntry.View.OpenProjectDrawing(held); }
                    catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow — Open & Fix from The Check", ex); }
                }));
                return;
            }
            // Otherwise the checks and the Issue button are brought in line with the new result.
            PaintChecks();
            Validate();
        }

        /// <summary>Leave a row out of the send, or put it back — for THIS issue
        /// only; the next send reads afresh and asks again.</summary>
        string LeaveOut(LandscapeSuite.Core.SendOut.SendCheck.Row r)
        {
            if (r == null) return null;
            // A toggle: a key already left out is put back; otherwise it is added. The returned
            // sentence tells The Check window which way it went.
            if (_send.LeftOut.Remove(r.Key)) return r.File + " goes with this send again";
            _send.LeftOut.Add(r.Key);
            return r.File + " is left out of this send · named on the transmittal · the next send asks again";
        }

        /// <summary>Point the missing file, ours or theirs: theirs only in this
        /// send's copy, ours for good once asked.</summary>
        string PointTo(System.Windows.Window owner, LandscapeSuite.Core.SendOut.SendCheck.Row r)
        {
            if (r == null) return null;
            // Only existing .dwg files can be picked, and the dialog starts on the file's own
            // name.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Point " + r.XrefName + " to the File",
                Filter = "Drawings (*.dwg)|*.dwg",
                CheckFileExists = true,
                FileName = r.File,
            };
            try
            {
                // A missing xref starts the browse in its holder's folder, otherwise in its own
                // folder; a folder that does not exist is ignored.
                string dir = System.IO.Path.GetDirectoryName(r.Missing ? r.HeldIn : r.Path);
                if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir)) dlg.InitialDirectory = dir;
            }
            catch { }
            // Cancelling the dialog returns null, so nothing is said or changed.
            if (dlg.ShowDialog(owner) != true) return null;
            string path = dlg.FileName, file = System.IO.Path.GetFileName(path);
            // The holder's file name without ".dwg", used in the sentences below.
            string host = LandscapeSuite.Core.SendOut.SendCheck.FileName(r.HeldIn).Replace(".dwg", "");
            // A holder that is not ours is repointed only in this send's copy, through _send; the
            // file itself is not written.
            if (!r.HolderOurs)
            {
                LandscapeSuite.Drawing.SendCheckFix.RepointTheirs(_send, r, path);
                return r.XrefName + " points at " + file + " in this send's copy only — " + host + " is theirs and is never written";
            }
            string word = LandscapeSuite.Drawing.SendCheckFix.PathToWrite(r.HeldIn, path);
            // Whether the holder is open here decides which consequence the question describes.
            bool open = LandscapeSuite.Core.DrawingFactsReader.OpenDocFor(r.HeldIn) != null;
            bool yes = AskWindow.Ask(owner, "Point " + r.XrefName + " to This File?",
                host + " is ours: its xref *" + r.XrefName + "* will point at *" + word + "* for good, so every send and every seat finds it there.",
                open
                    ? "Open here: changed in the drawing in front, one Ctrl+Z puts it back; save it to keep it (The Check reads the saved file)."
                    : "Closed: read, changed and written whole by the safe writer — the old file is kept until the new one is whole. Refused if another seat has it open.",
                "Point It There");
            // Declining returns null and leaves the drawing as it was.
            if (!yes) return null;
            string said;
            // A refusal comes back as a sentence starting with "!"; success names the file and
            // what the writer said.
            string refusal = LandscapeSuite.Drawing.SendCheckFix.RepointOurs(r.HeldIn, r.XrefName, path, out said);
            return refusal != null ? "!" + r.XrefName + " was not repointed: " + refusal
                                   : r.XrefName + " now points at " + file + " · " + said;
        }

        /// <summary>Propose clouds on this window's changed drawings: this
        /// window closes and the clouds are proposed on the changed drawings;
        /// issuing again is one click.</summary>
        void ProposeClouds()
        {
            // Nothing is done without a palette view or with no changed drawings.
            var view = LandscapeSuite.PluginEntry.View;
            if (view == null || _clouds.Count == 0) return;
            var paths = new System.Collections.Generic.List<string>();
            foreach (var kv in _clouds) paths.Add(kv.Key);
            // The window closes unissued first; the clouds start on a later dispatcher turn so the
            // modal loop has ended.
            Hn.EndDialog(this, false);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { view.StartProposeClouds(paths); }
                catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow.ProposeClouds", ex); }
            }));
        }

        /// <summary>
        /// Each call resets every list first, so stale targets, pages or clouds never outlive a
        /// re-read.
        /// </summary>
        void ReadTargets()
        {
            _targets = new List<LandscapeSuite.Core.IssueWrites.Target>();
            _pagesLeft = new List<string>();
            // What the PDF will hold — what is named, found on disk, with a
            // page size — and the rest it will not, with the reason. Knowing
            // them here is what lets the record name the PDF only when there
            // is one.
            try { _pages = PdfPages(_pagesLeft); }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("IssueWindow.ReadTargets — the PDF's pages", ex);
                _pages = new List<LandscapeSuite.Core.IssuePdf.Page>();
            }
            // A failure leaves the clouds empty, so the Clouds row simply disappears.
            try { _clouds = LandscapeSuite.Drawing.RevClouds.DrawingsWithChanges(_c.P, _c.Picked); }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("IssueWindow.ReadTargets — the changed cuts", ex);
                _clouds = new List<System.Collections.Generic.KeyValuePair<string, int>>();
            }
            // Without a template or a judged check, no title block write is planned and _targets
            // stays empty.
            if (_tbCheck == null || _tbTemplate == null) return;
            try
            {
                // Each target's state is judged with a predicate that treats a drawing open here
                // as open, so the write sentence can tell open drawings from closed ones.
                _targets = LandscapeSuite.Core.IssueWrites.Targets(UpSheets(), _tbCheck.Carrying,
                    p => LandscapeSuite.Core.IssueWrites.StateOf(
                             p, x => LandscapeSuite.Core.DrawingFactsReader.OpenDocFor(x) != null));
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow.ReadTargets", ex); }
        }

        /// <summary>The group that says out loud what pressing Issue will write.</summary>
        private System.Windows.UIElement WritesGroup()
        {
            // Builds the host and fills it once; Validate repaints it after each change.
            _writes = new System.Windows.Controls.StackPanel();
            PaintWrites();
            return Hn.Group(this, "What It Writes", "when you press Issue", null, _writes);
        }

        /// <summary>What pressing Issue will write, said before the click, so the
        /// sentence never promises what will not happen.</summary>
        void PaintWrites()
        {
            // Safe to call before the group exists; it returns until WritesGroup has built the
            // host.
            if (_writes == null) return;
            _writes.Children.Clear();
            var t = Hn.Table(this, 120);
            // The typed letter, trimmed and uppercased, or "" for an own issue, which has no box.
            string stamp = _rev != null ? (_rev.Text ?? "").Trim().ToUpperInvariant() : "";
            // The record row names the planned issue for an own issue, or "Rev" and the typed
            // letter, with "…" while the box is empty.
            if (_c.Own)
                Hn.RowCell(this, t, "The Record", Check("ok",
                    _issueName + " in Issues: each sheet with its own letter, what went out, "
                    + "the counts, the shown files", "kept in the project file", null));
            else
                Hn.RowCell(this, t, "The Record", Check("ok",
                    "Rev " + (stamp.Length > 0 ? stamp : "…") + " in Issues: what went out, "
                    + "the counts, the shown files", "kept in the project file", null));
            // Title Blocks is judged in order: no template, not judged yet, nothing to write
            // (which an own issue with no sheet going up words differently), then the planned
            // writes.
            if (_tbTemplate == null)
                Hn.RowCell(this, t, "Title Blocks", Check("off",
                    "The project has no title block — nothing is written into the drawings", null, null));
            else if (_tbCheck == null)
                Hn.RowCell(this, t, "Title Blocks", Check("off",
                    "Read once the drawings are closed", null, null));
            else if (_targets.Count == 0)
                Hn.RowCell(this, t, "Title Blocks", Check("off",
                    _c.Own && UpSheets().Count == 0
                        ? "Every sheet going out is reissued unchanged — no drawing is written"
                        : "No sheet going out carries the suite's title block — nothing is written into the drawings",
                    null, null));
            else
            {
                string waiting = LandscapeSuite.Core.IssueWrites.Waiting(_targets);
                // The tone is amber when nothing is writable or when something is waiting, and ok
                // only when some drawing is writable and nothing waits.
                bool any = _targets.Exists(x => x.Writable);
                string said = LandscapeSuite.Core.IssueWrites.TitleBlocksLine(_targets,
                    _c.Own ? "each sheet's own letter" : stamp);
                if (_c.Own)
                {
                    // Say which drawings are not opened, rather than leaving
                    // the list implying every title block will be stamped.
                    string held = LandscapeSuite.Core.IssueWrites.NotOpened(_c.Picked, UpSheets());
                    // For an own issue the drawings not opened are named, so the sentence does not
                    // imply every title block is stamped.
                    if (held.Length > 0) said += " · " + held;
                }
                Hn.RowCell(this, t, "Title Blocks", Check(any ? (waiting.Length > 0 ? "amber" : "ok") : "amber",
                    said, waiting.Length > 0 && any ? waiting : "cells typed by hand are kept and named", null));
            }
            // The clouds the issue asks for: the drawings changed inside their
            // cut since they last went out, said here, before pressing Issue.
            if (_clouds.Count > 0)
            {
                // Sums the changed sheets over the drawings: pairs (a, 2) and (b, 1) give "3
                // sheets in 2 drawings".
                int n = 0; foreach (var kv in _clouds) n += kv.Value;
                var row = new System.Windows.Controls.StackPanel
                    { Orientation = System.Windows.Controls.Orientation.Horizontal };
                var btn = Hn.BtnSmall(this, "Propose the Clouds", () => ProposeClouds());
                btn.ToolTip = "Closes this window and draws a cloud round each change "
                    + "inside the cuts (LSREVCLOUDS, one Ctrl+Z per drawing), each "
                    + "drawing left open for you to keep or erase them; then Issue "
                    + "again — the PDF prints the clouds you kept.";
                row.Children.Add(btn);
                Hn.RowCell(this, t, "Clouds", Check("amber",
                    n + " sheet" + (n == 1 ? "" : "s") + " in " + _clouds.Count + " drawing"
                    + (_clouds.Count == 1 ? "" : "s") + " changed inside their cut since "
                    + "they last went out", "not drawn by the issue: propose them first, "
                    + "keep or erase each, then Issue", null));
                Hn.RowCell(this, t, "", row);
            }
            try
            {
                var left = _pagesLeft ?? new List<string>();
                var pages = _pages ?? new List<LandscapeSuite.Core.IssuePdf.Page>();
                // The PDF is named by the planned issue name when there is one, otherwise by the
                // typed letter, or "…" while none is typed; today's date is used.
                string pdfWhat = !string.IsNullOrEmpty(_issueName)
                    ? LandscapeSuite.Core.IssuePdf.FileNameOf(LandscapeSuite.Core.ProjectHomes.Word(_c.P), _issueName, DateTime.Now)
                    : LandscapeSuite.Core.IssuePdf.FileName(LandscapeSuite.Core.ProjectHomes.Word(_c.P), stamp.Length > 0 ? stamp : "…", DateTime.Now);
                // With no pages the row is "off" and gives the first reason one was left out, or
                // "none".
                if (pages.Count == 0)
                    Hn.RowCell(this, t, "PDF", Check("off",
                        "No sheet going out can be published (" + (left.Count > 0 ? left[0] : "none") + ")",
                        null, null));
                else
                    Hn.RowCell(this, t, "PDF", Check(left.Count > 0 ? "amber" : "ok",
                        LandscapeSuite.Core.IssuePdf.Line(pdfWhat, pages.Count),
                        left.Count > 0 ? "left out: " + string.Join("; ", left.ToArray()) : "on the Issues shelf · each sheet with its own page setup",
                        null));
            }
            catch (Exception ex)
            {
                // If naming the PDF fails, the issue still goes out without it.
                LandscapeSuite.Core.Fault.Note("IssueWindow.PaintWrites — the PDF", ex);
            }
            // A failure to name the record falls back to the generic words.
            string record;
            try { record = LandscapeSuite.Core.IssueRecord.FileName(LandscapeSuite.Core.ProjectHomes.Word(_c.P), DateTime.Now); }
            catch { record = "the Issue Record"; }
            Hn.RowCell(this, t, "Issue Record", Check("ok", record,
                (_pages != null && _pages.Count > 0 ? "written once the PDF is finished (a PUBLISH that fails writes none) · " : "") +
                "on the Issues shelf beside the project file: Project Health's list as it stands, what was left and when", null));
            // The transmittal row appears only when the plan gave a positive transmittal count.
            if (_nameFacts != null && _nameFacts.Transmittal > 0)
                Hn.RowCell(this, t, "Transmittal", Check("ok",
                    _nameFacts.TransmittalNo,
                    "the project's running count of every sending, never reused · on the Issue Record, a Client Ref. under it when given",
                    null));
            _writes.Children.Add(t);
        }
        /// <summary>Read the title blocks of the sheets going out and judge
        /// them, once. Null when the project carries no title block of the
        /// suite, or they have not been read; then nothing is stamped, and the
        /// issue still goes.</summary>
        void TbRead()
        {
            // Reset first, so every early return leaves the check unjudged.
            _tbCheck = null;
            try
            {
                // The template is kept even if judging stops below, which lets the rows tell "no
                // title block" from "not judged yet".
                _tbTemplate = LandscapeSuite.Core.TitleBlocks.TbStore.Current();
                if (_tbTemplate == null) return;
                // Not judged while a drawing stands in the way.
                if (_c.Registered && _c.Blockers.Count > 0) return;
                // Each picked sheet's facts are read through SheetOps.ReadFacts.
                _tbCheck = LandscapeSuite.Core.TitleBlocks.TbCheck.Sheets(_c.P, _tbTemplate, _c.Picked, p => SheetOps.ReadFacts(p));
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("IssueWindow.TbRead — the title blocks were not judged", ex);
                _tbCheck = null;
            }
        }

        /// <summary>True when a finding must hold the issue back.</summary>
        bool TbStops()
        {
            // An unjudged check never stops the issue; only a finding that stops does.
            return _tbCheck != null && LandscapeSuite.Core.TitleBlocks.TbCheck.AnyStops(_tbCheck.Findings);
        }

        /// <summary>The "Title Blocks" row inside The Check group.</summary>
        void TitleBlockRow(System.Windows.Controls.Grid g)
        {
            // Three "off" states come before any judgement: no template, not judged, or no sheet
            // carrying the title block. For the last, the first sheet without one is named along
            // with a count of the rest, e.g. "X · and 2 more".
            if (_tbTemplate == null)
            { Hn.RowCell(this, g, "Title Blocks", Check("off", "The project has no title block", "Sheets ▸ The Title Block makes one", null)); return; }
            if (_tbCheck == null)
            { Hn.RowCell(this, g, "Title Blocks", Check("off", "Judged once the drawings are closed", null, null)); return; }
            if (_tbCheck.Checked == 0)
            { Hn.RowCell(this, g, "Title Blocks", Check("off", "No sheet going out carries the suite's title block",
                  _tbCheck.Without.Count > 0 ? _tbCheck.Without[0] + (_tbCheck.Without.Count > 1 ? " · and " + (_tbCheck.Without.Count - 1) + " more" : "") : null, null)); return; }

            var btns = new System.Windows.Controls.StackPanel
            { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Fill Them is offered only when some drawing has cells to fill.
            if (_tbCheck.ToFill.Count > 0)
            {
                var fill = Hn.BtnSmall(this, "Fill Them", () => FillThem());
                fill.ToolTip = "Closes this window and brings the title blocks of " + _tbCheck.ToFill.Count
                               + " drawing" + (_tbCheck.ToFill.Count == 1 ? "" : "s")
                               + " up to their sources, each opened in front of you, saved and closed. "
                               + "Cells typed by hand are kept. Then Issue again.";
                btns.Children.Add(fill);
            }
            var why = Hn.BtnSmall(this, "Why It's Flagged", () => WriteWhy(true));
            why.Margin = new System.Windows.Thickness(4, 0, 0, 0);
            why.ToolTip = "Writes the rules and every flagged cell to the project's "
                          + "Exports folder, to explain to the office.";
            btns.Children.Add(why);

            // Bad when any finding stops the issue, ok when there are none, amber otherwise.
            var tone = TbStops() ? "bad" : (_tbCheck.Findings.Count == 0 ? "ok" : "amber");
            var lines = new List<string>();
            foreach (var f in _tbCheck.Findings)
            {
                // At most four findings are shown, then "and N more"; 6 findings give 4 lines and
                // "and 2 more".
                if (lines.Count >= 4) break;
                lines.Add(f.Layout + " · " + f.Sentence + (f.Stops ? " — stops the issue" : ""));
            }
            if (_tbCheck.Findings.Count > 4)
                lines.Add("and " + (_tbCheck.Findings.Count - 4) + " more (Why It's Flagged lists them)");
            // The key line pairs the finding count with the sheets checked, e.g. "… · 3 sheets".
            string key = LandscapeSuite.Core.TitleBlocks.TbCheck.Count(_tbCheck.Findings) + " · "
                         + _tbCheck.Checked + " sheet" + (_tbCheck.Checked == 1 ? "" : "s");
            // With no findings, the text says how many sheets carry no title block, or else what
            // the issue itself writes.
            string word = lines.Count > 0 ? string.Join("\n", lines.ToArray())
                          : (_tbCheck.Without.Count > 0
                              ? _tbCheck.Without.Count + " sheet(s) carry no title block of the suite"
                              : "the date, the letter and the revision row are written by the issue");
            Hn.RowCell(this, g, "Title Blocks", Check(tone, key, word, null));
            Hn.RowCell(this, g, "", btns);
        }

        /// <summary>Close this window and hand the drawings to the title block
        /// batch, which fills them — each drawing opened in front of you and
        /// left saved and closed.</summary>
        void FillThem()
        {
            // Needs the palette view and at least one drawing to fill.
            var view = LandscapeSuite.PluginEntry.View;
            if (view == null || _tbCheck == null || _tbCheck.ToFill.Count == 0) return;
            // A copy of the list is taken before the window closes, so the batch works on the
            // drawings as judged now.
            var paths = new List<string>(_tbCheck.ToFill);
            Hn.EndDialog(this, false);
            // The batch starts on a later dispatcher turn, after this modal window has ended.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { view.StartTitleBlockBatch(paths, "Fill the Title Blocks Before It Goes"); }
                catch (Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow.FillThem", ex); }
            }));
        }

        /// <summary>Write the findings where the office can open them — the
        /// project's Issues shelf — so the person fixing the drawings is not
        /// the person who ran the issue. Returns the path, and opens it when asked.</summary>
        string WriteWhy(bool show)
        {
            try
            {
                // Nothing to write without a judged check.
                if (_tbCheck == null) return null;
                var now = DateTime.Now;
                string folder = LandscapeSuite.Core.ExportFolder.Shelf("Issues");
                // The Issues shelf is created if it does not exist yet.
                System.IO.Directory.CreateDirectory(folder);
                string path = System.IO.Path.Combine(folder,
                    LandscapeSuite.Core.TitleBlocks.TbCheck.RecordFileName(LandscapeSuite.Core.ProjectHomes.Word(_c.P), now));
                // The text is written with a UTF-8 byte order mark, which UTF8Encoding(true)
                // emits.
                System.IO.File.WriteAllText(path,
                    LandscapeSuite.Core.TitleBlocks.TbCheck.Record(_c.P.Code, _c.P.Name, now,
                                                                   _tbCheck.Findings, _tbCheck.Checked),
                    new System.Text.UTF8Encoding(true));
                Foot("ok", "Why It's Flagged written → " + System.IO.Path.GetFileName(path));
                // It opens the file only when the user asked; after an issue it is written
                // silently.
                if (show) LandscapeSuite.Core.OpenOutside.File(path);
                return path;
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("IssueWindow.WriteWhy", ex);
                Foot("bad", "could not write Why It's Flagged: " + ex.Message);
                return null;
            }
        }

        // ─── Writing, after the save ────────────────────────────────────────

        /// <summary>What to say once the issue is recorded: its names and
        /// status words frozen into its row, any flags written to Why It's
        /// Flagged, and the title blocks' receipt.</summary>
        string AfterIssue(string letter)
        {
            // Any failure is noted and gives an empty tail, so the receipt still reads.
            string tail = "";
            try
            {
                // THIS issue's row — a later issue may share the letter.
                LandscapeSuite.Data.ProjectRevision rev = null;
                // Matches by revision id when the commit set one, otherwise by the letter,
                // ignoring case and taking the first row that matches.
                foreach (var r in LandscapeSuite.Data.Db.GetRevisions(_c.P.Id))
                    if (!string.IsNullOrEmpty(_c.RevisionId)
                        ? r.Id == _c.RevisionId
                        : string.Equals((r.Rev ?? "").Trim(), letter, StringComparison.OrdinalIgnoreCase)) { rev = r; break; }
                // The names and the status words are THIS issue's: frozen into
                // its own row, so the next issue never edits what was printed.
                if (rev != null) KeepIssued(rev);
                // Flags are written to Why It's Flagged without opening the file.
                if (_tbCheck != null && _tbCheck.Findings.Count > 0) WriteWhy(false);
                // The targets are read again after the commit, so the receipt reflects the
                // drawings' states now.
                ReadTargets();
                tail = LandscapeSuite.Core.IssueWrites.ReceiptTail(_targets,
                    _c.Own ? _c.IssueName : letter);
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow.AfterIssue", ex); }
            return tail;
        }

        /// <summary>Write what this issue writes once it is recorded — its
        /// title blocks, its PDF and its Issue Record — through the palette's
        /// batch.</summary>
        void StartWrites(string letter, string purpose, string note, bool snapTaken)
        {
            // Without the palette view nothing is written.
            var view = LandscapeSuite.PluginEntry.View;
            if (view == null) return;
            // Only writable targets are passed to the batch.
            var paths = LandscapeSuite.Core.IssueWrites.Writable(_targets);
            // ArmBinding can add drawings to paths and sets SuitePalette.IssueExtra, so it runs
            // before the batch sees the list.
            ArmBinding(paths);   // the at-issue clouds ride the same writes
            // The targets are captured now, since the batch's callback runs later and _targets may
            // be re-read by then.
            var targets = _targets;
            var left = new List<string>();
            // The pages are read afresh; left collects the reasons for pages left out, and the
            // callback adds more to it.
            var pages = PdfPages(left);
            // What the issue is called in the lines said: the issue name for an own issue, else
            // the letter.
            string said = _c.Own ? (_c.IssueName ?? _issueName) : letter;
            string named = !string.IsNullOrEmpty(_c.IssueName) ? _c.IssueName : (_c.Own ? _issueName : null);
            // The PDF's name, read from today's date, named only when this
            // issue has pages to publish.
            string pdf = null;
            // On failure pdf stays null and no PDF is published or named.
            try { pdf = System.IO.Path.Combine(LandscapeSuite.Core.ExportFolder.Shelf("Issues"),
                       named != null
                           ? LandscapeSuite.Core.IssuePdf.FileNameOf(LandscapeSuite.Core.ProjectHomes.Word(_c.P), named, DateTime.Now)
                           : LandscapeSuite.Core.IssuePdf.FileName(LandscapeSuite.Core.ProjectHomes.Word(_c.P), letter, DateTime.Now)); }
            catch (Exception ex)
            { LandscapeSuite.Core.Fault.Note("IssueWindow.StartWrites — the PDF's name", ex); }
            // The PDF is named in the record only when there are pages to publish.
            string pdfName = pdf != null && pages.Count > 0 ? System.IO.Path.GetFileName(pdf) : null;
            // The Issue Record's reason line, rebuilt later if a page is left
            // out of the PDF.
            Func<string, string, string> whyOf = (pf, nt) =>
                _c.Facts != null
                    ? LandscapeSuite.Core.IssueName.RecordTail(pf, nt)
                    : (_c.Own
                        ? LandscapeSuite.Core.IssueWrites.RecordWhyOwn(said, purpose, _c.Picked.Count, _c.SetCount, nt)
                        : LandscapeSuite.Core.IssueWrites.RecordWhy(letter, purpose, _c.Picked.Count, _c.Partial, nt))
                    + (pf != null ? " · PDF " + pf : "");
            // The reason line is first built from the PDF name and the note; it is rebuilt if
            // pages are dropped later.
            string why = whyOf(pdfName, note);
            // The Issue Record the issue names — what was issued, the sheet
            // index and the shown files, read now with the rest of THIS issue.
            var written = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The sheet list is read now, before the writes, so it describes this issue's plan.
            string sheets = RecordSheets(letter);
            // The record's heading: an own issue's name; for a set revision the issue name gets "
            // · Rev C" unless its short name already ends with "Rev C"; with no issue name, none.
            string issueHead = _c.Own ? said
                : string.IsNullOrEmpty(_c.IssueName) ? null
                : LandscapeSuite.Core.IssueName.Short(_c.IssueName).EndsWith("Rev " + letter, StringComparison.Ordinal)
                    ? _c.IssueName : _c.IssueName + " · Rev " + letter;
            // Transmittal lines exist only with planned facts; a failure is noted and leaves them
            // null.
            string trLines = null;
            try
            {
                if (_c.Facts != null)
                    trLines = LandscapeSuite.Core.IssueName.RecordLines(
                        _c.Facts, _c.Picked.Count, _c.SetCount, _c.ClientRef)
                        + "\n" + LandscapeSuite.Core.IssueName.TransmittalLine(_c.Facts, _c.Picked.Count, null, false);
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow.StartWrites — the transmittal lines", ex); }
            // The Issue Record is written once the PDF — when there is one — is
            // finished, so an unfinished PDF is never named in it.
            Action writeRecord = () =>
            {
                // Written through the view, once; a failure is noted and does not stop the rest.
                try { view.WriteIssueRecord(why, false, issueHead, sheets, trLines); }
                catch (Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow.StartWrites — the Issue Record", ex); }
            };
            // The writes run after this window's event has returned, not from
            // inside it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The batch calls back with the counts and notes once the title block writes
                    // end.
                    view.StartIssueWrites(paths, said, snapTaken, (done, skipped, notes) =>
                    {
                        // A summary is said only when title blocks were planned.
                        if (targets.Count > 0)
                        {
                            var heldFor = new List<string>();
                            // Targets that could not be written are named as missing or as open in
                            // another session.
                            foreach (var t in targets)
                                if (!t.Writable)
                                    heldFor.Add(t.Name + (t.State == "missing" ? " (missing)" : " (open in another session)"));
                            int recorded = 0;
                            // A note ending "nothing left to do in it" counts as recorded; others
                            // are named as held. Done 3 with one such note is said as 4 of the
                            // targets.
                            foreach (var n in notes ?? new List<string>())
                            {
                                if (n != null && n.EndsWith("nothing left to do in it", StringComparison.Ordinal))
                                    recorded++;
                                else
                                    heldFor.Add(n);
                            }
                            view.SayLine(LandscapeSuite.Core.IssueWrites.Summary(said, done + recorded, targets.Count, heldFor));
                        }

                        var leftOut = new List<string>();
                        // Pages whose title block was not written are dropped and their reasons
                        // are gathered in leftOut.
                        pages = LandscapeSuite.Core.IssueWrites.PagesWritten(pages, targets, written, notes, leftOut);
                        left.AddRange(leftOut);
                        bool willPdf = pdf != null && pages.Count > 0;
                        // A page whose title block was not written is left out
                        // of the PDF rather than published unstamped.
                        if (leftOut.Count > 0)
                        {
                            // The dropped pages are added to the note, and the reason line is
                            // rebuilt with or without the PDF's name.
                            string gone = "left out of the PDF, the title block was not written: " + string.Join("; ", leftOut.ToArray());
                            why = whyOf(willPdf ? System.IO.Path.GetFileName(pdf) : null,
                                        string.IsNullOrWhiteSpace(note) ? gone : note.Trim() + " · " + gone);
                            if (!willPdf)
                                view.SayLine(LandscapeSuite.Core.IssueWrites.What(said)
                                             + " · no PDF: " + gone + ".");
                        }
                        // With no PDF to publish, the record is written now and nothing else
                        // follows.
                        if (!willPdf) { writeRecord(); return; }

                        // The Issue Record goes out the moment the PDF is
                        // finished — never before.
                        var t0 = DateTime.UtcNow;
                        // The publish is started, and its answer decides whether a record will
                        // follow at all.
                        string after = LandscapeSuite.Drawing.IssuePublish.Publish(pages, pdf);
                        // A publish that did not start writes no record; only the reason is said.
                        if (LandscapeSuite.Core.SendOut.PdfFinish.When(willPdf, after)
                            == LandscapeSuite.Core.SendOut.PdfFinish.RecordWhen.Never)
                        {
                            view.SayLine(LandscapeSuite.Core.SendOut.PdfFinish.NotStartedLine(
                                LandscapeSuite.Core.IssueWrites.What(said), after));
                            return;
                        }
                        // Said before the publish finishes: the page count and anything left out.
                        view.SayLine(LandscapeSuite.Core.IssueWrites.What(said)
                                     + " · the PDF goes through AutoCAD's PUBLISH → " + System.IO.Path.GetFileName(pdf)
                                     + " (" + pages.Count + " page" + (pages.Count == 1 ? "" : "s") + ")"
                                     + (left.Count > 0 ? " · left out: " + string.Join("; ", left.ToArray()) : "")
                                     + " — the Issue Record is written once the PDF is finished");
                        string file = System.IO.Path.GetFileName(pdf);
                        // The record is written only when the PDF is reported finished; a failed
                        // finish says so and writes none.
                        LandscapeSuite.Drawing.IssuePublish.WhenFinished(pdf, pages.Count, t0,
                            (finished, how) =>
                            {
                                if (finished) { writeRecord(); view.SayLine(LandscapeSuite.Core.SendOut.PdfFinish.FinishedLine(
                                    LandscapeSuite.Core.IssueWrites.What(said), file, how)); return; }
                                view.SayLine(LandscapeSuite.Core.SendOut.PdfFinish.FailedLine(
                                    LandscapeSuite.Core.IssueWrites.What(said), file, how));
                            });
                    }, written);
                }
                catch (Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow.StartWrites — the title blocks", ex); }
            }));
        }

        /// <summary>Every sheet of the issue as a PDF page, named by its number
        /// and title. A sheet whose drawing is not found on disk is left out,
        /// with the reason in <paramref name="left"/>.</summary>
        System.Collections.Generic.List<LandscapeSuite.Core.IssuePdf.Page> PdfPages(
            System.Collections.Generic.List<string> left)
        {
            // A failed context leaves pages unnamed instead of failing.
            LandscapeSuite.Core.SheetSet.Ctx ctx = null;
            try
            {
                ctx = LandscapeSuite.Core.SheetSet.CtxFor(
                    _c.P, LandscapeSuite.Data.Db.GetSheets(_c.P.Id), null);
            }
            catch { ctx = null; }
            // Pages whose drawing is not on disk go to left with their reason.
            return LandscapeSuite.Core.IssuePdf.Pages(
                _c.Picked, p => System.IO.File.Exists(p),
                s => {
                    if (ctx == null) return null;
                    string n = LandscapeSuite.Core.SheetSet.NumberFor(s, ctx);
                    string t = LandscapeSuite.Core.SheetSet.TitleFor(s, ctx);
                    // A page is named by number and title, trimmed, so a missing part leaves no
                    // stray space; without a context the name is null.
                    return (n + " " + t).Trim();
                }, left);
        }

        /// <summary>What the window said once the issue went out, for the
        /// caller to show.</summary>
        public string Receipt { get; private set; }

        /// <summary>Check the picked sheets and plan a new issue for the
        /// project, modally. Returns the window's receipt.</summary>
        public static string Run(System.Windows.Window owner, Project p, System.Collections.Generic.List<ProjectSheet> picked,
                                 bool partial, int setCount,
                                 System.Func<System.Collections.Generic.List<BlockDef>> blocksF,
                                 System.Func<System.Collections.Generic.List<Category>> catsF,
                                 System.Func<System.Collections.Generic.List<LandscapeSuite.Core.CountRow>> countsF)
        {
            // No project or no picked sheet opens nothing and returns null.
            if (p == null || picked == null || picked.Count == 0) return null;
            SheetOps.IssueCheck first;
            {
                var prior = System.Windows.Input.Mouse.OverrideCursor;
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                // The first check runs under a wait cursor, restored even if it throws.
                try { first = SheetOps.CheckIssue(p, picked, partial, setCount, blocksF, catsF, countsF); }
                finally { System.Windows.Input.Mouse.OverrideCursor = prior; }
            }

            var w = new IssueWindow(first);
            // A refused owner is ignored and the window still opens.
            if (owner != null) { try { w.Owner = owner; } catch { } }
            w.ShowDialog();
            // Receipt is set only by Go_Click, so a cancelled or failed issue returns null.
            return w.Receipt;
        }

        private IssueWindow(SheetOps.IssueCheck c)
        {
            InitializeComponent();
            _c = c;
            // At this point the WPF owner is unset, so the AutoCAD main window becomes the native
            // owner; Run may still set a WPF owner afterwards.
            if (Owner == null)
            {
                try
                {
                    new System.Windows.Interop.WindowInteropHelper(this).Owner =
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                }
                catch { }
            }
            var revs = LandscapeSuite.Data.Db.GetRevisions(c.P.Id);
            // The first revision row is treated as the last issue; its purpose becomes the default
            // pill.
            _lastPurpose = revs.Count > 0 ? revs[0].Purpose : null;
            var full = LandscapeSuite.Data.Db.LatestFull(revs);
            _lastRev = full != null ? full.Rev : null;
            // A last purpose that matches a known one selects it; otherwise the field's default
            // index stays.
            if (!string.IsNullOrEmpty(_lastPurpose))
                for (int i = 0; i < Purposes.Length; i++)
                    if (Purposes[i][0] == _lastPurpose) { _purpose = i; break; }
            // A purpose asked for through NextLetters overrides the last issue's when it is
            // non-empty.
            string asked = LandscapeSuite.Core.NextLetters.Purpose();
            if (asked.Length > 0)
                for (int i = 0; i < Purposes.Length; i++)
                    if (Purposes[i][0] == asked) { _purpose = i; break; }
            // A failure to read the office's rules leaves default rules, so planning can still
            // run.
            try { _rules = LandscapeSuite.Core.IssueName.Current(); }
            catch { _rules = new LandscapeSuite.Core.IssueName.Rules(); }
            // A set revision plans with the next set letter; an own issue plans without a letter.
            _nameFacts = LandscapeSuite.Core.IssueName.Plan(c.P.Id, Purposes[_purpose][0], _rules,
                c.Own ? null : SheetOps.NextSetLetter(c.P.Id, c.Picked));
            _issueName = _nameFacts.Name;
            _issueNo = _nameFacts.Number;
            // An own issue's per-sheet plan is made before any painter reads _c.Going.
            if (c.Own) SheetOps.PlanOwn(c, Purposes[_purpose][0]);
            // The title blocks are read first: TbRead sets _tbTemplate, which ReadNames reads; ReadNames
            // then feeds the names group.
            TbRead();
            // The Check runs before Build because SendCheckRow and Validate read its result.
            RunSendCheck();
            ReadNames();
            int drawings = Files().Count;
            Title = LandscapeSuite.Core.IssueName.WindowTitle(_issueName, c.Own, c.Partial);
            if (c.Own)
            {
                var last = revs.Count > 0 ? revs[0] : null;
                PaintWhat();
                // The job line shows the last issue's label and date, or that nothing was issued.
                JobLine.Text = c.P.Code + (last != null
                    ? " · last: " + last.Label + " · " + LandscapeSuite.Core.Iso.Short(last.Date)
                    : " · nothing issued yet");
            }
            else
            {
                // E.g. a partial issue of 3 sheets in 2 drawings reads "Partial · 3 Sheets in 2
                // Drawings".
                WhatLine.Text = (c.Partial ? "Partial · " : "Full Set · ") + c.Picked.Count + " Sheet"
                                + (c.Picked.Count == 1 ? "" : "s") + " in " + drawings + " Drawing"
                                + (drawings == 1 ? "" : "s");
                JobLine.Text = c.P.Code + (_lastRev != null ? " · set at Rev " + _lastRev : " · nothing issued yet");
            }
            // Build needs the plan, the title block check and the names read above.
            Build();
            Loaded += (_, __) =>
            {
                // On load the letter box, when there is one, is focused and selected so a letter
                // can be typed at once.
                if (_rev != null) { _rev.Focus(); _rev.SelectAll(); }
            };
        }

        /// <summary>The heading line of an own issue: the sheets, the reissued
        /// ones, and the ones staying at their letter.</summary>
        private void PaintWhat()
        {
            // The reissued count comes from sheets not going up. Those staying are the set's count
            // minus the picked sheets found in the set, never below zero: a set of 10 with 4
            // picked and 1 not going up reads "4 Sheets · 1 Reissued · 6 Stay at Their Letter".
            int n = _c.Picked.Count;
            int back = _c.Going.Count(g => !g.Up);
            int stay = System.Math.Max(0, _c.Set.Count - _c.Picked.Count(s => _c.Set.Exists(x => x.Id == s.Id)));
            WhatLine.Text = n + " Sheet" + (n == 1 ? "" : "s")
                            + (back > 0 ? " · " + back + " Reissued" : "")
                            + (stay > 0 ? " · " + stay + " Stay" + (stay == 1 ? "s" : "") + " at Their Letter" : "");
        }

        /// <summary>The sheets whose letter moves: all of them for a set
        /// revision, the ones going up for an own issue.</summary>
        private System.Collections.Generic.List<LandscapeSuite.Data.ProjectSheet> UpSheets()
        {
            // For a set revision every picked sheet moves; for an own issue only those going up.
            if (!_c.Own) return _c.Picked;
            return _c.Going.Where(g => g.Up).Select(g => g.Sheet).ToList();
        }

        private string IssueWords(string letter)
        {
            // How the lines name this issue: "Rev" and the letter, or the issue name.
            if (!_c.Own) return "Rev " + letter;
            return _c.IssueName ?? _issueName;
        }

        private void Build()
        {
            // Build runs once from the constructor; later changes repaint the parts instead.
            Host.Children.Clear();
            if (_c.Own)
            {
                _goingHost = new System.Windows.Controls.StackPanel();
                PaintGoing();
                Host.Children.Add(_goingHost);
            }
            else
                Host.Children.Add(Hn.Group(this, "Going Out",
                    _c.Partial ? _c.Picked.Count + " of " + _c.SetCount + " · partial" : "the whole set",
                    null, GoingOut()));
            // The checks host must exist before PaintChecks fills it.
            _checks = new System.Windows.Controls.StackPanel();
            var again = Hn.BtnSmall(this, "Check Again", () => CheckAgain());
            again.ToolTip = "Reads the drawings, the tags and the counts again, as they are now.";
            Host.Children.Add(Hn.Group(this, "Before It Goes", "checked just now", null, _checks,
                false, false, null, again));
            PaintChecks();
            // ReadTargets runs before WritesGroup, whose rows read the targets, the pages and the
            // clouds.
            ReadTargets();
            Host.Children.Add(WritesGroup());
            // The names group appears only when the project has a title block template.
            if (_tbTemplate != null) Host.Children.Add(NamesGroup());
            Host.Children.Add(TheIssue());
            // Validate comes last because it reads the letter box built by TheIssue.
            Validate();
        }

        /// <summary>The drawings of the picked sheets, each once.</summary>
        private System.Collections.Generic.List<string> Files()
        {
            // Paths are compared ignoring case; a sheet without a path adds "" once.
            var list = new System.Collections.Generic.List<string>();
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in _c.Picked)
                if (seen.Add(s.Path ?? "")) list.Add(s.Path ?? "");
            return list;
        }

        /// <summary>The set revision's going out: each drawing with its sheets.</summary>
        private System.Windows.UIElement GoingOut()
        {
            var body = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(8, 6, 8, 4) };
            foreach (var f in Files())
            {
                // The sheets on this drawing, matched ignoring case.
                var onIt = _c.Picked.FindAll(s => string.Equals(s.Path ?? "", f, StringComparison.OrdinalIgnoreCase));
                var head = new System.Windows.Controls.TextBlock { Margin = new System.Windows.Thickness(0, 2, 0, 4) };
                head.Inlines.Add(new System.Windows.Documents.Run(
                    string.IsNullOrEmpty(f) ? "(no drawing)" : System.IO.Path.GetFileNameWithoutExtension(f))
                {
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = 11, Foreground = Hn.Br(this, "HnInk2"),
                });
                head.Inlines.Add(new System.Windows.Documents.Run(
                    " · " + onIt.Count + " sheet" + (onIt.Count == 1 ? "" : "s"))
                { FontSize = 11, Foreground = Hn.Br(this, "HnInk3") });
                body.Children.Add(head);
                var chips = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 4) };
                foreach (var s in onIt)
                {
                    // A sheet whose number reads as zero or less is shown as "no number" with an
                    // amber border.
                    bool blank = LandscapeSuite.Core.SheetSet.NumberOf(s) <= 0;
                    var chip = Hn.Chip(this, (blank ? "no number" : s.Number) + "  "
                                             + (string.IsNullOrEmpty(s.Title) ? s.Layout : s.Title), true);
                    chip.Margin = new System.Windows.Thickness(0, 0, 4, 4);
                    if (blank) chip.BorderBrush = Hn.Br(this, "HnAmber");
                    chips.Children.Add(chip);
                }
                body.Children.Add(chips);
            }
            string said = ShownLineForSet();
            if (said.Length > 0)
                body.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = said, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 0, 0, 6),
                });
            // In this mode the snapshot starts ticked each time the group is built.
            _snapFirst = new System.Windows.Controls.CheckBox
            {
                Content = "Take a Snapshot of the Set First",
                IsChecked = true, Foreground = Hn.Br(this, "HnInk"),
                Margin = new System.Windows.Thickness(0, 2, 0, 2),
            };
            _snapFirst.ToolTip = "Every listed drawing and the project file copied into the project's snapshots folder "
                                 + "(NEW Snapshots\\<date> Before Issue Rev <letter>\\, beside the project file) "
                                 + "before the issue is recorded.";
            body.Children.Add(_snapFirst);
            return body;
        }

        /// <summary>The checks: our drawings first, then the sheets.</summary>
        private void PaintChecks()
        {
            // The first table covers our drawings: drawings, tags, counts and comments.
            _checks.Children.Clear();
            var t = Hn.Table(this, 120);
            // Drawings reads as ok when nothing is registered, as closed when nothing is open, as
            // ok with save and elsewhere lines when nothing blocks, and as bad with the blockers.
            if (!_c.Registered)
                Hn.RowCell(this, t, "Drawings", Check("ok", "No registered drawings",
                    "the counts are read from the open drawing", null));
            else if (_c.Blockers.Count == 0 && _c.SaveFirst.Count == 0 && _c.Elsewhere.Count == 0)
                Hn.RowCell(this, t, "Drawings", Check("ok",
                    Files().Count == 1 ? "Closed" : Files().Count == 2 ? "Both closed" : "All closed",
                    "read from disk at this moment", null));
            else if (_c.Blockers.Count == 0)
            {
                var lines = new List<string>();
                foreach (var f in _c.SaveFirst)
                    lines.Add(LandscapeSuite.Core.IssueGate.SaveLine(f) + (Dirty(f) ? "" : " (no changes to save)"));
                foreach (var l in _c.Elsewhere)
                    lines.Add(LandscapeSuite.Core.IssueGate.ElsewhereLine(l));
                Hn.RowCell(this, t, "Drawings", Check("ok", string.Join("\n", lines.ToArray()),
                    "Save and Issue saves the drawings open here; one open on another PC is never written — "
                    + "its title block takes the letter at its next LSTBUPDATE", null));
            }
            else
                Hn.RowCell(this, t, "Drawings", Check("bad", string.Join("\n", _c.Blockers.ToArray()),
                    "put them right (a missing file found, a work file a sheet shows saved and closed), then Check Again", null));

            // Tags and counts are not judged while a drawing blocks.
            if (_c.Registered && _c.Blockers.Count > 0)
                Hn.RowCell(this, t, "Tags", Check("off", "Checked once nothing stands in the way", null, null));
            else if (_c.TagLine == null)
                Hn.RowCell(this, t, "Tags", Check("ok", "Every placed item tagged", null, null));
            else
            {
                System.Windows.Controls.Button show = null;
                // The Show button appears only when the check made a tag report.
                if (_c.TagReport != null)
                {
                    var rep = _c.TagReport;
                    show = Hn.BtnSmall(this, "Show", () => ShowTagReport(rep));
                    show.ToolTip = "Writes the tag report on the Issues shelf and opens it: which items are untagged, in which drawing.";
                }
                Hn.RowCell(this, t, "Tags", Check("amber", _c.TagLine, "your call · the issue can still go", show));
            }

            if (_c.Registered && _c.Blockers.Count > 0)
                Hn.RowCell(this, t, "Counts", Check("off", "Read once nothing stands in the way", null, null));
            else if (_c.CountsBad != null)
                Hn.RowCell(this, t, "Counts", Check("bad", "Could not be trusted: " + _c.CountsBad,
                    "put the drawings right, then Check Again", null));
            else
                Hn.RowCell(this, t, "Counts", Check("ok",
                    _c.Registered
                        ? "Read from " + (Files().Count == 1 ? "the drawing" : Files().Count == 2 ? "both drawings" : "every drawing")
                        : "Read from the open drawing",
                    "kept with the issue for the next comparison", null));
            // The comment rows go in the same table and also reset the Done comments the issue can
            // bind.
            CommentRows(t);
            _checks.Children.Add(ChecksHead("In Our Drawings"));
            _checks.Children.Add(t);

            // The second table covers the sheets: numbers, sheet files, The Check, print and title
            // blocks.
            t = Hn.Table(this, 120);
            NumbersRow(t);
            SheetFilesRow(t);
            SendCheckRow(t);
            var printed = PrintCounts();
            string line = LandscapeSuite.Core.Laying.SheetHealth.SheetsLine(printed);
            // A null line means no sheet has marks: ok when any sheet was judged, off otherwise.
            if (line == null)
                Hn.RowCell(this, t, "Print", Check(printed.Count == 0 && !AnyJudged() ? "off" : "ok",
                    AnyJudged() ? "Every sheet going out reads on paper" : "Not judged yet: open the sheets' drawings once",
                    null, null));
            else
            {
                // The first layout with marks, and the first picked drawing that carries it, are
                // what Look at Them opens.
                string first = printed.First(kv => kv.Value > 0).Key;
                string firstPath = _c.Picked
                    .Where(s => string.Equals(s.Layout, first, StringComparison.OrdinalIgnoreCase))
                    .Select(s => s.Path)
                    .FirstOrDefault(p => !string.IsNullOrEmpty(p));
                var look = Hn.BtnSmall(this, "Look at Them", () =>
                {
                    try { LandscapeSuite.Drawing.Laying.AsItPrints.SheetOn(firstPath, first); }
                    catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow — Look at Them", ex); }
                });
                look.ToolTip = first + " with As It Prints on: its marks on the sheet, its drawing in front "
                               + "(an open drawing; a closed one is said).";
                Hn.RowCell(this, t, "Print", Check("amber", line,
                    "Look at them, or issue as they are: the record says so", look));
            }
            TitleBlockRow(t);
            _checks.Children.Add(ChecksHead("On the Sheets"));
            _checks.Children.Add(t);
            _checks.Children.Add(RestLine());
        }

        /// <summary>The "Sheet Numbers" row: blanks and stopping problems
        /// first, then the rest.</summary>
        private void NumbersRow(System.Windows.Controls.Grid g)
        {
            // Blanks and problems that block the issue come first; stops is set when any line
            // exists by then.
            var numbers = _c.Numbers ?? new List<LandscapeSuite.Core.Problem>();
            var lines = new List<string>();
            if (_c.Blanks.Count > 0)
                lines.Add(_c.Blanks.Count + " without a number: " + string.Join(", ", _c.Blanks.ToArray()));
            foreach (var r in numbers.Where(x => x != null && x.BlocksIssue))
                lines.Add(NumberLine(r));
            bool stops = lines.Count > 0;
            foreach (var r in numbers.Where(x => x != null && !x.BlocksIssue))
                lines.Add(NumberLine(r));
            if (lines.Count == 0)
            {
                Hn.RowCell(this, g, "Sheet Numbers", Check("ok", "Every sheet numbered", null, null));
                return;
            }
            // Problems that block are ordered first and their key loses its "sheetnumber:" prefix,
            // e.g. "sheetnumber:X" opens at "X"; with no key "unique" is used.
            string key = numbers.Where(x => x != null)
                                .OrderByDescending(x => x.BlocksIssue)
                                .Select(x => (x.Key ?? "").Replace("sheetnumber:", ""))
                                .FirstOrDefault() ?? "unique";
            var open = Hn.BtnSmall(this, "Open the Numbers", () =>
            {
                try { NumbersRulesWindow.OpenFromHealth(key); }
                catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow — Open the Numbers", ex); }
            });
            string said = string.Join("\n", lines.ToArray());
            // A stop is bad with the advice to renumber; otherwise amber, and the issue can still
            // go.
            if (stops)
            {
                Hn.RowCell(this, g, "Sheet Numbers", Check("bad", said,
                    "give each sheet its own number, then Check Again", open));
                return;
            }
            Hn.RowCell(this, g, "Sheet Numbers", Check("amber", said, "your call · the issue can still go", open));
        }

        internal static string NumberLine(LandscapeSuite.Core.Problem r)
        {
            // A problem is its subject, then its text after " · " when there is one.
            if (r == null) return "";
            return r.Subject + (string.IsNullOrEmpty(r.Text) ? "" : " · " + r.Text);
        }

        private System.Windows.UIElement ChecksHead(string text)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = text, FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 11.5,
                Margin = new System.Windows.Thickness(0, 6, 0, 3),
                Foreground = Hn.Br(this, "HnInk"),
            };
        }

        /// <summary>The "Sheet Files" row, as Sheets reads them.</summary>
        private void SheetFilesRow(System.Windows.Controls.Grid g)
        {
            List<LandscapeSuite.Core.Problem> rows = null;
            // Without the palette view or on failure no Sheet Files row is added at all.
            try { rows = PluginEntry.View != null ? PluginEntry.View.SheetFileRows(_c.P) : null; }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow — the sheet files", ex); }
            if (rows == null) return;
            // A row stops when it blocks the issue or its severity is Blocks.
            var stops = rows.Where(r => r.BlocksIssue || r.Sev == LandscapeSuite.Core.Severity.Blocks).ToList();
            var open = Hn.BtnSmall(this, "Open Sheets", () =>
            {
                try { if (PluginEntry.View != null) PluginEntry.View.ShowSheets(); }
                catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow — Open Sheets", ex); }
            });
            // With nothing stopping, the Open Sheets button is offered only when there are rows to
            // look at.
            if (stops.Count == 0)
            {
                Hn.RowCell(this, g, "Sheet Files", Check("ok",
                    rows.Count == 0 ? "Nothing to put right" : "Nothing stops the issue · " + rows.Count + " to look at in Sheets",
                    null, rows.Count == 0 ? null : open));
                return;
            }
            Hn.RowCell(this, g, "Sheet Files", Check("bad",
                string.Join("\n", stops.Select(r => r.Subject + (string.IsNullOrEmpty(r.What) ? "" : " · " + r.What)).ToArray()),
                "put them right in Sheets ▸ Needs a Look, then Check Again", open));
        }

        private System.Windows.UIElement RestLine()
        {
            var line = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 6, 0, 0),
            };
            line.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Everything else waits in Project Health and in Sheets",
                FontSize = 11, Foreground = Hn.Br(this, "HnInk3"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            var health = Hn.BtnSmall(this, "Project Health ›", () =>
            {
                try { if (PluginEntry.View != null) PluginEntry.View.ShowProjectHealth(); }
                catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow — Health", ex); }
            });
            health.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            var sheets = Hn.BtnSmall(this, "Sheets ›", () =>
            {
                try { if (PluginEntry.View != null) PluginEntry.View.ShowSheets(); }
                catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow — Sheets", ex); }
            });
            sheets.Margin = new System.Windows.Thickness(6, 0, 0, 0);
            line.Children.Add(health);
            line.Children.Add(sheets);
            return line;
        }

        /// <summary>Per layout going out, how many marks the sheet judge has on
        /// it, from the live judgement or the kept one.</summary>
        private List<KeyValuePair<string, int>> PrintCounts()
        {
            // One entry per layout name: the live judgement is used, else the kept one, and a
            // layout already listed is skipped.
            var list = new List<KeyValuePair<string, int>>();
            foreach (var s in _c.Picked)
            {
                if (string.IsNullOrEmpty(s.Path) || string.IsNullOrEmpty(s.Layout)) continue;
                var judged = LandscapeSuite.Core.Laying.SheetStore.Of(s.Path);
                if (judged == null)
                {
                    System.DateTime when;
                    judged = LandscapeSuite.Core.Laying.SheetStore.Kept(s.Path, out when);
                }
                if (judged == null) continue;
                int n = judged.CountOf(s.Layout);
                if (!list.Any(kv => kv.Key == s.Layout))
                    list.Add(new KeyValuePair<string, int>(s.Layout, n));
            }
            return list;
        }

        private bool AnyJudged()
        {
            // True at the first picked drawing with a live or kept judgement.
            foreach (var s in _c.Picked)
            {
                if (string.IsNullOrEmpty(s.Path)) continue;
                if (LandscapeSuite.Core.Laying.SheetStore.Of(s.Path) != null) return true;
                System.DateTime when;
                if (LandscapeSuite.Core.Laying.SheetStore.Kept(s.Path, out when) != null) return true;
            }
            return false;
        }

        /// <summary>One check: its mark, its line, what to do, and an act.</summary>
        private System.Windows.UIElement Check(string tone, string text, string sub, System.Windows.Controls.Button act)
        {
            // The act is added first and docked right, so the words fill the rest of the row.
            var row = new System.Windows.Controls.DockPanel { LastChildFill = true };
            if (act != null)
            {
                act.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                act.Margin = new System.Windows.Thickness(8, 0, 0, 0);
                System.Windows.Controls.DockPanel.SetDock(act, System.Windows.Controls.Dock.Right);
                row.Children.Add(act);
            }
            // Tones map to mark and brush: ok, amber and bad each have their own, and any other
            // tone, such as "off", gets the dash and the off ink.
            string mark = tone == "ok" ? "✓" : tone == "amber" ? "!" : tone == "bad" ? "✕" : "–";
            string ink = tone == "ok" ? "HnOk" : tone == "amber" ? "HnAmber" : tone == "bad" ? "HnDelta" : "HnInkOff";
            var dot = new System.Windows.Controls.TextBlock
            {
                Text = mark, Width = 14, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = Hn.Br(this, ink),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
            };
            System.Windows.Controls.DockPanel.SetDock(dot, System.Windows.Controls.Dock.Left);
            row.Children.Add(dot);
            var words = new System.Windows.Controls.StackPanel();
            // Off text is dim, ok text uses the plain ink, and amber or bad text takes the tone's
            // ink.
            words.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = text, FontSize = 11.5, TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = tone == "off" ? Hn.Br(this, "HnInk3") : tone == "ok" ? Hn.Br(this, "HnInk") : Hn.Br(this, ink),
            });
            if (!string.IsNullOrEmpty(sub))
                words.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = sub, FontSize = 10.5, TextWrapping = System.Windows.TextWrapping.Wrap,
                    Foreground = Hn.Br(this, "HnInk3"),
                });
            row.Children.Add(words);
            return row;
        }

        /// <summary>"The Issue": the letter or name, the purpose, the status,
        /// the client reference, the note and the reply expected.</summary>
        private System.Windows.UIElement TheIssue()
        {
            var t = Hn.Table(this, 120);
            // An own issue has only its name; a set revision has a letter box first.
            if (_c.Own)
                Hn.RowCell(this, t, "Name", IssueNumberCell());
            else
            {
                var line = new System.Windows.Controls.DockPanel { LastChildFill = true };
                // The box is seeded with the next set letter, forced to upper case and at most
                // three characters.
                _rev = new System.Windows.Controls.TextBox
                {
                    Text = SheetOps.NextSetLetter(_c.P.Id, _c.Picked),
                    Width = 40, Height = 24,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                    CharacterCasing = System.Windows.Controls.CharacterCasing.Upper,
                    MaxLength = 3,
                    Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"),
                    Foreground = Hn.Br(this, "HnInk"),
                    BorderThickness = new System.Windows.Thickness(1),
                };
                // Each keystroke re-plans the name and revalidates; the handler is attached after
                // the seed, so the seed does not fire it.
                _rev.TextChanged += (_, __) => { Rename(); Validate(); };
                System.Windows.Controls.DockPanel.SetDock(_rev, System.Windows.Controls.Dock.Left);
                line.Children.Add(_rev);
                _revHint = new System.Windows.Controls.TextBlock
                {
                    Margin = new System.Windows.Thickness(10, 0, 0, 0), FontSize = 10.5,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                };
                line.Children.Add(_revHint);
                Hn.RowCell(this, t, "Revision", line);
                Hn.RowCell(this, t, "Name", IssueNumberCell());
            }
            var purposes = new System.Windows.Controls.StackPanel();
            _pills = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            PaintPills();
            purposes.Children.Add(_pills);
            purposes.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = _c.Own
                    ? "a new purpose is a new letter, even for a sheet that did not change · the words are stored, the code is shown"
                    : (_lastPurpose != null && _lastRev != null ? "as Rev " + _lastRev + " went out · " : "")
                      + "the words are stored, the code is shown",
                TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 10.5,
                Foreground = Hn.Br(this, "HnInk3"),
                Margin = new System.Windows.Thickness(0, 3, 0, 1),
            });
            Hn.RowCell(this, t, "Purpose", purposes);
            NamingRows(t);
            _note = new System.Windows.Controls.TextBox
            {
                Height = 22, FontSize = 11.5,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new System.Windows.Thickness(4, 0, 4, 0),
                Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new System.Windows.Thickness(1),
                Foreground = Hn.Br(this, "HnInk"),
            };
            Hn.Placeholder(this, _note, "goes with the revision · optional");
            Hn.RowCell(this, t, "Note", _note);
            // The reply is due 14 days from now, shown as day and short month with the invariant
            // culture.
            var due = System.DateTime.Now.AddDays(14);
            var reply = new System.Windows.Controls.StackPanel();
            reply.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Expected within 14 days", FontSize = 11.5,
                FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk"),
            });
            reply.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "by " + due.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture)
                       + " · Sheets says when it is late, and Issues takes the reply",
                FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
            });
            Hn.RowCell(this, t, "Reply", reply);
            // A partial set revision says which letter the set stays at.
            if (_c.Partial && !_c.Own)
                Hn.Row(this, t, "The Set", "stays at " + (_lastRev != null ? "Rev " + _lastRev : "no revision")
                       + " · a partial issue keeps its letter but does not move the set", true, null);
            var group = Hn.Group(this, "The Issue", "", null, t);
            group.Margin = new System.Windows.Thickness(0);
            return group;
        }

        private void PaintPills()
        {
            _pills.Children.Clear();
            for (int i = 0; i < Purposes.Length; i++)
            {
                // A copy of the loop index is captured so each pill selects its own purpose.
                int ii = i;
                var pill = Hn.Pill(this, Purposes[i][0] + "  (" + Purposes[i][1] + ")", i == _purpose, () =>
                {
                    // The pill state is repainted before re-planning, then the issue is
                    // revalidated.
                    _purpose = ii;
                    PaintPills();
                    PurposeChanged();
                    Validate();
                });
                pill.Margin = new System.Windows.Thickness(0, 2, 4, 2);
                pill.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                _pills.Children.Add(pill);
            }
        }

        /// <summary>Judge the letter typed, say what Issue will do, and enable
        /// it only when nothing stops the issue.</summary>
        private void Validate()
        {
            // An own issue is validated without a letter.
            if (_c.Own) { ValidateOwn(); return; }
            if (_rev == null || _revHint == null) return;
            string letter = (_rev.Text ?? "").Trim().ToUpperInvariant();
            // A refusal colours the hint and the box red; otherwise the hint lists the letters
            // used.
            string refusal = SheetOps.LetterRefusal(_c.P.Id, letter, _c.Picked);
            if (refusal != null)
            {
                _revHint.Text = refusal;
                _revHint.Foreground = Hn.Br(this, "HnDelta");
                _rev.BorderBrush = Hn.Br(this, "HnDelta");
            }
            else
            {
                var used = new List<string>(SheetOps.UsedLetters(_c.P.Id));
                used.Sort(StringComparer.OrdinalIgnoreCase);
                // Whether the typed letter is the next one decides "the next letter" or "a letter
                // of your own".
                bool next = string.Equals(letter, SheetOps.NextSetLetter(_c.P.Id, _c.Picked), StringComparison.OrdinalIgnoreCase);
                _revHint.Text = (next ? "the next letter" : "a letter of your own")
                                + (used.Count == 0 ? " · the first issue"
                                   : " · " + Join(used) + (used.Count == 1 ? " is" : " are") + " used")
                                + " · a used letter is refused here";
                _revHint.Foreground = Hn.Br(this, "HnInk3");
                _rev.BorderBrush = Hn.Br(this, "HnEdge");
            }
            // The writes depend on the typed letter, so they are repainted here.
            PaintWrites();
            int n = _c.Picked.Count;
            // With drawings to save the button reads e.g. "Save and Issue Rev C · 4 Sheets".
            GoBtn.Content = (DirtyOnes().Count > 0 ? "Save and Issue " : "Issue ")
                            + (letter.Length > 0 ? "Rev " + letter : "") + " · " + n + " Sheet" + (n == 1 ? "" : "s");
            bool can = refusal == null && _c.Ready && !TbStops() && !SendStops();
            GoBtn.IsEnabled = can;
            // Lets the tooltip explain the stop even while the button is disabled.
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(GoBtn, true);
            GoBtn.ToolTip = can ? null : (refusal ?? Stopper());
            // The foot says the first thing that applies: a stop, a refused letter, untagged
            // items, or ready.
            if (!_c.Ready || TbStops() || SendStops()) { Foot("bad", Stopper()); return; }
            if (refusal != null) { Foot("bad", refusal); return; }
            if (_c.TagLine != null) { Foot("amber", _c.TagLine + " · your call, the issue can still go"); return; }
            Foot("ok", "Ready · " + _issueName + " goes out " + Purposes[_purpose][0].ToLowerInvariant()
                       + " to " + n + " sheet" + (n == 1 ? "" : "s"));
        }

        private void ValidateOwn()
        {
            PaintWrites();
            int n = _c.Picked.Count;
            GoBtn.Content = (DirtyOnes().Count > 0 ? "Save and " : "") + _issueName + " · " + n + " Sheet" + (n == 1 ? "" : "s");
            // An own issue also needs at least one sheet.
            bool can = _c.Ready && !TbStops() && !SendStops() && n > 0;
            GoBtn.IsEnabled = can;
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(GoBtn, true);
            GoBtn.ToolTip = can ? null : Stopper();
            if (!_c.Ready || TbStops() || SendStops()) { Foot("bad", Stopper()); return; }
            if (_c.TagLine != null) { Foot("amber", _c.TagLine + " · your call, the issue can still go"); return; }
            Foot("ok", "Ready · " + _issueName + " goes out " + Purposes[_purpose][0].ToLowerInvariant() + ": " + GoingWords());
        }

        /// <summary>A, B and C; a long run as its first to its last.</summary>
        private static string Join(List<string> l)
        {
            // Zero items give "", one gives itself, up to six give "A, B and C", and more than six
            // give "A to G".
            if (l.Count <= 1) return l.Count == 1 ? l[0] : "";
            if (l.Count > 6) return l[0] + " to " + l[l.Count - 1];
            return string.Join(", ", l.GetRange(0, l.Count - 1).ToArray()) + " and " + l[l.Count - 1];
        }

        /// <summary>What holds the issue back, first thing first.</summary>
        private string Stopper()
        {
            // The first stop wins, in this order: blockers, blanks, numbers, counts, title blocks,
            // The Check.
            if (_c.Blockers.Count > 0)
                return "Before it goes: " + _c.Blockers.Count + " drawing" + (_c.Blockers.Count == 1 ? "" : "s") + " in the way";
            if (_c.Blanks.Count > 0)
                return "Before it goes: " + _c.Blanks.Count + " sheet" + (_c.Blanks.Count == 1 ? "" : "s") + " to number";
            if (_c.NumbersStop)
                return "Before it goes: " + NumberLine(_c.Numbers.First(r => r != null && r.BlocksIssue));
            if (_c.CountsBad != null)
                return "Before it goes: the counts could not be trusted";
            if (TbStops())
                return "Before it goes: title block cells Issue cannot fill (the title, the number, the scale) — Fill Them, or put them right by hand";
            if (SendStops())
                return "Before it goes: " + LandscapeSuite.Core.SendOut.SendCheck.StopLine(_sendCheck) + " The Check › puts it right.";
            return "";
        }

        private void Foot(string tone, string text)
        {
            FootLine.Text = text;
            // Any tone other than ok or amber paints the dot as bad.
            FootDot.Fill = Hn.Br(this, tone == "ok" ? "HnOk" : tone == "amber" ? "HnAmber" : "HnDelta");
        }

        /// <summary>Read the drawings, the tags and the counts again, then
        /// repaint the checks.</summary>
        private void CheckAgain()
        {
            var prior = System.Windows.Input.Mouse.OverrideCursor;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                // A fresh check is read, and its parts are copied into _c because _c is readonly.
                var fresh = SheetOps.CheckIssue(_c.P, _c.Picked, _c.Partial, _c.SetCount, _c.BlocksF, _c.CatsF, _c.CountsF);
                _c.Blockers = fresh.Blockers;
                _c.Blanks = fresh.Blanks;
                _c.Numbers = fresh.Numbers;
                _c.TagLine = fresh.TagLine;
                _c.TagReport = fresh.TagReport;
                _c.SaveFirst = fresh.SaveFirst;
                _c.Elsewhere = fresh.Elsewhere;
                _c.ShownWork = fresh.ShownWork;
                _c.Counts = fresh.Counts;
                _c.CountsBad = fresh.CountsBad;
                // Stamps and Since are refilled in place, so anything holding those dictionaries
                // sees the new entries.
                _c.Stamps.Clear();
                foreach (var kv in fresh.Stamps) _c.Stamps[kv.Key] = kv.Value;
                _c.Letters = fresh.Letters;
                _c.Set = fresh.Set;
                _c.Since.Clear();
                foreach (var kv in fresh.Since) _c.Since[kv.Key] = kv.Value;
                // An own issue's plan depends on the fresh letters, so it is re-planned and Going
                // Out repainted.
                if (_c.Own)
                {
                    SheetOps.PlanOwn(_c, Purposes[_purpose][0]);
                    PaintWhat();
                    PaintGoing();
                }
                TbRead();
                ReadTargets();
                RunSendCheck();
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow.CheckAgain", ex); }
            finally { System.Windows.Input.Mouse.OverrideCursor = prior; }
            // Repainted even if the re-read failed, so the window shows what is held.
            PaintChecks();
            Validate();
        }

        private void ShowTagReport(LandscapeSuite.Core.TagAudit.Report rep)
        {
            string path;
            // A failed write is said in the foot and nothing opens.
            try { path = LandscapeSuite.Core.TagAudit.Write(rep); }
            catch (System.Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("IssueWindow.ShowTagReport — the tag report", ex);
                Foot("bad", "The tag report could not be written · " + ex.Message);
                return;
            }
            // OpenOutside returns a sentence when there is something to say; its tone depends on
            // Sandboxed.
            string said = LandscapeSuite.Core.OpenOutside.File(path);
            if (said != null)
                Foot(LandscapeSuite.Core.OpenOutside.Sandboxed(null) ? "ok" : "bad",
                     "The tag report is written" + (LandscapeSuite.Core.OpenOutside.Sandboxed(null) ? "" : " but did not open")
                     + " · " + path + " · " + said);
        }

        /// <summary>Whether a drawing is open here with changes; unknown counts
        /// as changed.</summary>
        private bool Dirty(string path)
        {
            // A failed query counts the drawing as changed, so a save is asked for rather than
            // skipped.
            var view = PluginEntry.View;
            try { return view != null && view.OpenWithChanges(path); }
            catch { return true; }
        }

        private System.Collections.Generic.List<string> DirtyOnes()
        {
            // Only the drawings listed to save first are asked about.
            var list = new System.Collections.Generic.List<string>();
            foreach (var f in _c.SaveFirst)
                if (Dirty(f)) list.Add(f);
            return list;
        }

        /// <summary>Take the snapshot of the set when it is ticked. False, with
        /// the reason, when it could not be taken.</summary>
        private bool SnapFirst(string letter, out string why)
        {
            why = null;
            // An unticked snapshot lets the issue go on.
            if (_snapFirst == null || _snapFirst.IsChecked != true) return true;
            // A set revision without a usable letter returns without a snapshot; the commit that
            // follows judges the letter.
            if (!_c.Own && (string.IsNullOrEmpty(letter)
                            || SheetOps.LetterRefusal(_c.P.Id, letter, _c.Picked) != null))
                return true;
            string said;
            LandscapeSuite.Core.Snapshots.Snap snap = null;
            var prior = System.Windows.Input.Mouse.OverrideCursor;
            try
            {
                var files = new List<string>();
                // Every project drawing on disk goes into the snapshot, not only the picked ones.
                foreach (var d in LandscapeSuite.Data.Db.GetProjectDrawings(_c.P.Id))
                    if (d != null && !d.Missing && !string.IsNullOrEmpty(d.Path)) files.Add(d.Path);
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                // The snapshot is labelled with the issue name, or "Before Issue Rev" and the
                // letter.
                snap = LandscapeSuite.Core.SnapshotTake.ByHand(files, true, true,
                    _c.Own ? "Before " + _issueName : "Before Issue Rev " + letter, false, out said);
            }
            catch (System.Exception ex) { said = ex.Message; }
            finally { System.Windows.Input.Mouse.OverrideCursor = prior; }
            // A taken snapshot lets the issue go; otherwise the reason tells how to issue without
            // one.
            if (snap != null) return true;
            why = "Not issued — the snapshot of the set could not be taken (" + said
                  + "). Untick Take a Snapshot of the Set First to issue without one.";
            return false;
        }

        /// <summary>The issue, once Save and Issue's save has landed.</summary>
        private void IssueAfterSave(string letter, string purpose, string note, int skipped, List<string> notes)
        {
            // Runs after the save batch, once this window has closed, so every result is said on
            // the command line.
            var view = PluginEntry.View;
            if (view == null) return;
            // Any skipped save means nothing is issued.
            if (skipped > 0)
            {
                view.SayLine(IssueWords(letter) + " did not go out — "
                             + string.Join("; ", (notes ?? new List<string>()).ToArray())
                             + ". Nothing was issued: save it, then Issue again.");
                return;
            }
            // The Check is run again against the saved files before the commit.
            RunSendCheck();
            if (SendStops())
            {
                view.SayLine(IssueWords(letter) + " did not go out — " + LandscapeSuite.Core.SendOut.SendCheck.StopLine(_sendCheck)
                             + " Nothing was issued: put it right (Issue ▸ The Check ›), then Issue again.");
                return;
            }
            string why;
            if (!SnapFirst(letter, out why)) { view.SayLine(why); return; }
            bool ok;
            string said;
            // A thrown commit counts as failed and its message is said.
            try { said = SheetOps.CommitIssue(_c, letter, purpose, note, out ok); }
            catch (System.Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("IssueWindow.IssueAfterSave", ex);
                said = ex.Message;
                ok = false;
            }
            if (!ok) { view.SayLine(IssueWords(letter) + " did not go out — " + said); return; }
            // The receipt is said, history listeners are told, and the writes start.
            view.SayLine(said.TrimEnd('.') + AfterIssue(letter) + ".");
            HistoryWindow.RaiseIssuesChanged();
            StartWrites(letter, purpose, note, _snapFirst != null && _snapFirst.IsChecked == true);
        }

        private void Go_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // An own issue has no letter; a set revision takes the typed one, trimmed and
            // uppercased.
            string letter = _c.Own || _rev == null ? "" : (_rev.Text ?? "").Trim().ToUpperInvariant();
            // The client reference is stored on the check for the commit and the record.
            _c.ClientRef = _clientRef == null ? "" : Hn.RealText(_clientRef).Trim();
            var prior = System.Windows.Input.Mouse.OverrideCursor;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            var dirty = DirtyOnes();
            // With changed drawings open, the save runs first and the issue follows once it lands.
            if (dirty.Count > 0)
            {
                // Save and Issue: the save first, the issue once it lands.
                System.Windows.Input.Mouse.OverrideCursor = prior;
                string refusal = _c.Own ? null : SheetOps.LetterRefusal(_c.P.Id, letter, _c.Picked);
                // A refused letter stops here, before the window closes.
                if (refusal != null) { Foot("bad", refusal); return; }
                string purpose = Purposes[_purpose][0];
                // The note, with any bound comments, is read now, while the window's boxes still
                // exist.
                string note = NoteWithComments(Hn.RealText(_note).Trim());
                var view = PluginEntry.View;
                if (view == null) { Foot("bad", "The suite's engine is not ready — nothing was issued."); return; }
                // The receipt is set before the window closes, since the issue itself finishes
                // later.
                Receipt = "Saving " + string.Join(", ", dirty.Select(p => System.IO.Path.GetFileNameWithoutExtension(p)).ToArray())
                          + " first — then " + IssueWords(letter) + " goes out (the command line says each step).";
                Hn.EndDialog(this, true);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // StartIssueSave returns false while another batch runs; then nothing is
                        // issued and the line says so.
                        if (!view.StartIssueSave(dirty, (saved, skipped, notes) =>
                                IssueAfterSave(letter, purpose, note, skipped, notes)))
                            view.SayLine(IssueWords(letter) + " did not go out — the drawings could not be saved first "
                                         + "(a batch is running). Issue again once it has ended.");
                    }
                    catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow — Save and Issue", ex); }
                }));
                return;
            }
            // The commit is given this window's dirty test for the drawings.
            _c.Dirty = Dirty;
            // The Check is run again at the moment of issuing, so a stop found now holds the issue
            // back.
            RunSendCheck();
            if (SendStops())
            {
                System.Windows.Input.Mouse.OverrideCursor = prior;
                PaintChecks();
                Validate();
                Foot("bad", Stopper());
                return;
            }
            string why;
            // A snapshot that failed stops the issue and says why in the foot.
            if (!SnapFirst(letter, out why))
            {
                System.Windows.Input.Mouse.OverrideCursor = prior;
                Foot("bad", why);
                return;
            }
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            string said;
            bool ok;
            try
            {
                // The note is joined with the bound comment numbers before the commit records it.
                said = SheetOps.CommitIssue(_c, letter, Purposes[_purpose][0],
                    NoteWithComments(Hn.RealText(_note).Trim()), out ok);
            }
            catch (System.Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("IssueWindow.Go_Click", ex);
                said = ex.Message;
                ok = false;
            }
            finally { System.Windows.Input.Mouse.OverrideCursor = prior; }
            // A failed commit repaints the checks and shows the reason, and the window stays open.
            if (!ok)
            {
                PaintChecks();
                Validate();
                Foot("bad", said);
                return;
            }
            Receipt = said.TrimEnd('.') + AfterIssue(letter) + ".";
            // The writes are started before the window closes, with the snapshot tick as it stood.
            StartWrites(letter, Purposes[_purpose][0], NoteWithComments(Hn.RealText(_note).Trim()),
                        _snapFirst != null && _snapFirst.IsChecked == true);
            Hn.EndDialog(this, true);
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Closing unissued leaves Receipt null.
            Hn.EndDialog(this, false);
        }
    }
}
