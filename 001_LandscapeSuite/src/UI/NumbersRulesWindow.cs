/*
 * Edits a project's numbering and naming rules on a working copy and compares them with the
 * office's rules. Open reuses the window already open for the same project, or builds one from the
 * database's sheets, drawings and next purpose. The constructor builds two contexts from the same
 * sheets: _saved holds what was loaded and _ctx carries the edits. Snapshots taken at open
 * (_start, _kpSaved, _tplSaved, _purposeStart) are what Changes measures against. Render rebuilds
 * the head, tabs, both pages and the foot from this state each time, and ShowTab stores which tabs
 * have been seen before it redraws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Every rule for the job's numbering, in one place: a head with the project and how it stands
    /// against the office's rules, a strip of tabs, the open tab's rules on the left, a preview on
    /// the right, and Save at the foot.
    /// </summary>
    public sealed partial class NumbersRulesWindow : Window
    {
        private readonly Project _p;
        /// <summary>
        /// The project's sheets; Open passes them with nulls and sheets that SheetSet.IsOut flags
        /// already removed, and the constructor turns a null list into an empty one.
        /// </summary>
        private readonly List<ProjectSheet> _set;
        private readonly List<ProjectDrawing> _dwgs;
        /// <summary>
        /// Built from the same project, sheets and drawings as _ctx but never given the working
        /// names; CtxOf borrows its parts so trial names are previewed against the loaded sheets.
        /// </summary>
        private readonly SheetSet.Ctx _saved;
        private readonly SheetSet.Ctx _ctx;          // a copy, where the working edits live
        private readonly SheetSet.Naming _start;     // the name's words when opened
        /// <summary>
        /// _kp is the same object as _ctx.Kp, so an edit to _kp is seen by anything that reads the
        /// context.
        /// </summary>
        private SheetSet.KeyPlan _kpSaved, _kp;      // the paper · scale · overlap, and the edit
        private SheetSet.OfficeStd _office;          // the office's rules, or null
        /// <summary>
        /// Given by the caller or made by PlanNext; Facts takes its stage, number, set rev, job,
        /// transmittal and date but always uses the current _purpose.
        /// </summary>
        private readonly IssueName.Facts _f;         // the next issue

        private string _purposeStart, _purpose;      // the purpose when opened and this page's
        /// <summary>
        /// Index into RulesFace.Tabs; the constructor starts at 2 and ShowTab sends anything out of
        /// range back to 2.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Kept in the "pj_rules_seen8" setting, so tabs already looked at lose their dot in later
        /// sessions too.
        /// </summary>
        private readonly HashSet<int> _seen;         // the tabs already looked at
        private Button _save;
        /// <summary>
        /// While set, Changes leaves out the next-issue change and TakePurpose forwards each new
        /// purpose to it.
        /// </summary>
        internal Action<string> HandPurpose;         // the purpose's setter; null when standalone
        private SheetSet.Seg _pick;                  // the patch mid-edit, or null
        /// <summary>
        /// When not null, _pop is redrawn at the end of each Render.
        /// </summary>
        private NumbersRulesPop _pop;  private bool _matchOpen, _addingWords;
        public const string ChangeTheParts = "Parts…";
        private SheetRevs.Ctx _letters;
        private SheetSet.Naming _trialNm;            // a switch typed against working, before Save
        private SheetSet.KeyPlan _trialKp;           // a key-plan edit before Save
        private string _showId;                      // the sheet the right page shows
        private string _hoverShow;
        /// <summary>
        /// While true, Escape leaves the list and redraws the right page instead of closing;
        /// ShowTab resets it.
        /// </summary>
        private bool _list;

        /// <summary>
        /// Keeps one window per project Id in _open. A null project gives null, and the door string
        /// picks the tab through RulesFace.TabOf.
        /// </summary>
        public static NumbersRulesWindow Open(Project p, string door, Action onSaved = null)
        {
            if (p == null) return null;
            int want = RulesFace.TabOf(door);
            if (_open != null && _open._p != null && _open._p.Id == p.Id)
            {
                // If switching tab or activating throws, the error is swallowed and a fresh window
                // is built, which then replaces _open.
                try { _open.ShowTab(want); _open.Activate(); return _open; } catch { }
            }

            ResourceDictionary kit = null;
            // Resources come from the plugin's view when there is one; otherwise kit stays null
            // and the window keeps its own.
            try { kit = PluginEntry.View != null ? PluginEntry.View.Resources : null; } catch { }
            var set = (Db.GetSheets(p.Id) ?? new List<ProjectSheet>()).Where(s => s != null && !SheetSet.IsOut(s)).ToList();
            var dwgs = Db.GetProjectDrawings(p.Id);
            string next = NextLetters.Purpose();
            // Working names and next facts are passed as null, so the constructor falls back to
            // the saved names and to PlanNext.
            var w = new NumbersRulesWindow(kit, p, set, dwgs, null, null, next);
            w.ShowTab(want);
            if (onSaved != null) w.Saved += onSaved;
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The window is owned by AutoCAD's main window; if that fails it still shows, unowned.
            try { new System.Windows.Interop.WindowInteropHelper(w).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            _open = w;
            // _open is cleared only while it still points at this window, so a newer window
            // registered since is not forgotten.
            w.Closed += delegate { if (ReferenceEquals(_open, w)) _open = null; };
            w.Show();
            return w;
        }

        // ---- the page --------------------------------------------------------------

        private string _tplSaved = "", _tpl = "";
        public event Action Saved;
        /// <summary>
        /// Shared by all instances; Open reads it and each window's Closed handler clears it.
        /// </summary>
        private static NumbersRulesWindow _open;

        /// <summary>
        /// These layout parts are made once. Head and Tabs clear and refill the two panels, and
        /// Render swaps _left.Child on every pass.
        /// </summary>
        private readonly StackPanel _headSp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        private readonly StackPanel _tabs = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly Border _left = new Border { Width = 448, Padding = new Thickness(12, 10, 10, 6) };
        private readonly Border _right = new Border { Width = 436, Margin = new Thickness(0, 10, 8, 8), Padding = new Thickness(10, 8, 10, 8) };
        private readonly TextBlock _foot = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly Ellipse _dot = new Ellipse { Width = 7, Height = 7, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        private List<IssueNamePicks.Chip> _chips = new List<IssueNamePicks.Chip>();
        private int _chipPick = -1;
        private readonly Dictionary<string, LetterState> _letterStates = new Dictionary<string, LetterState>(StringComparer.Ordinal);
        private string _setNext = "";
        private string[] _lit = new string[0];
        private string _note = "";
        private string _listKind = "num";
        /// <summary>
        /// Cleared on each Render before the tab page is built.
        /// </summary>
        private readonly List<Action> _live = new List<Action>();

        public NumbersRulesWindow(ResourceDictionary kit, Project p, List<ProjectSheet> set,
            List<ProjectDrawing> dwgs, SheetSet.Naming working, IssueName.Facts next, string purpose,
            List<string[]> letterRows = null)
        {
            // This must come before the first Hn.Br lookup below, so the brushes resolve from the
            // plugin's resources.
            if (kit != null) Resources = kit;
            _p = p; _set = set ?? new List<ProjectSheet>();
            _dwgs = dwgs ?? new List<ProjectDrawing>();
            // A blank purpose becomes "For Approval"; any other is trimmed, so " Tender " is kept
            // as "Tender".
            _purpose = _purposeStart = String.IsNullOrWhiteSpace(purpose) ? "For Approval" : purpose.Trim();
            Title = "Rules · " + (string.IsNullOrEmpty(p.Code) ? p.Name : p.Code);
            Width = 900; Height = 640; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 12;
            ShowInTaskbar = false;
            Background = Hn.Br(this, "HnWindow"); Foreground = Hn.Br(this, "HnInk");
            _saved = SheetSet.CtxFor(p, _set, _dwgs);
            // Made by a second call rather than shared with _saved, because the edits are applied
            // to this one.
            _ctx = SheetSet.CtxFor(p, _set, _dwgs);
            // The caller's working names win over the saved names when they are given.
            _ctx.Nm = SheetSet.CopyNaming(working != null ? working : _saved.Nm);
            // Taken after the working names are applied, so Changes measures against what the
            // window opened with, not against what is saved.
            this._start = SheetSet.CopyNaming(_ctx.Nm);
            try { _office = SheetSet.LoadOffice(); }
            catch { _office = null; }                   // deliberately non-fatal
            try { _kpSaved = SheetSet.LoadKeyPlan(); }
            catch (Exception x) { Fault.Note("NumbersRulesWindow — the key plan", x); _kpSaved = new SheetSet.KeyPlan(); }
            _kp = SetMade.CopyKeyPlan(_kpSaved); _ctx.Kp = _kp;
            // The template path for new sheet files; a missing setting or a failed read leaves it
            // as "".
            try { _tplSaved = Db.GetSetting("sheet_dwt") ?? ""; }
            catch { _tplSaved = ""; }
            _tpl = _tplSaved;
            // If the seen tabs can't be read, every tab counts as unseen.
            try { _seen = RulesFace.ReadSeen(Db.GetSetting("pj_rules_seen8")); } catch { _seen = new HashSet<int>(); }
            LoadLetters();
            // This must follow the office load and the naming setup, because PlanNext builds its
            // rules from _ctx.Nm merged with _office.
            _f = next ?? PlanNext();
            _tab = 2;
            // When there is no sample sheet, the Id of a blank ProjectSheet is used instead.
            _showId = (SheetSet.SampleSheet(_set, _ctx) ?? new ProjectSheet()).Id;
            // Shell must run before Render, which fills the parts that Shell lays out and needs
            // the _save button it makes.
            Content = Shell();
            // The close guard lists pending changes through Changes and uses DoSave as its save
            // action.
            Hn.GuardClose(this, "Rules", Changes, () => DoSave());
            // Escape: from the list it goes back; otherwise it closes the window.
            KeyDown += (s, e) => { if (e.Key == Key.Escape && !e.Handled) { e.Handled = true;
                if (_list) { _list = false; RenderRight(); } else Hn.CloseQuietly(this); } };
            Render();
        }

        // Open a tab by number; out of range falls back to tab 2.
        internal void ShowTab(int tab)
        {
            // For example, tab 99 or -1 opens tab 2.
            if (tab < 0 || tab >= RulesFace.Tabs.Length) tab = 2;
            _tab = tab; _list = false; ClearHover();
            // HashSet.Add is true only on a first visit, so the setting is written once per new
            // tab; a failed write is ignored.
            if (_seen.Add(tab)) { try { Db.SetSetting("pj_rules_seen8", RulesFace.WriteSeen(_seen)); } catch { } }
            Render();
        }
        internal int Tab { get { return _tab; } }

        // The page's next-issue preview.
        private IssueName.Facts PlanNext()
        {
            // The current rules: the working names merged with the office's.
            var nr = this.RulesNow();
            try { return IssueName.Plan(_p.Id, _purpose, nr); }
            catch (Exception x)
            {
                // A soft Note (recorded, NOT a modal popup); the window still renders from this baseline.
                Fault.Note("NumbersRulesWindow — the next issue", x);
                // The fallback facts have an empty stage, number 1 and set rev "A", named by the
                // current rules.
                var pf = new IssueName.Facts { Stage = "", Number = 1, SetRev = "A", Purpose = _purpose,
                    PurposeCode = IssueName.PurposeCode(_purpose) };
                pf.Name = IssueName.NameOf(nr, pf); return pf;
            }
        }

        // ---- the shell: head, tabs, body and foot ----------------------------------

        private UIElement Shell()
        {
            // Rows are the 40-px head, the 34-px tab strip, the body filling the rest, and the
            // 50-px foot.
            var page = new Grid();
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
            page.Children.Add(new Border { Child = _headSp, Padding = new Thickness(14, 0, 14, 0), Background = Hn.Br(this, "HnPanel"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1) });

            var strip = new Border { Child = _tabs, Padding = new Thickness(6, 0, 0, 0), Background = Hn.Br(this, "HnStrip"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid.SetRow(strip, 1);
            page.Children.Add(strip);

            // LastChildFill is false, so the 448-px left page and the 436-px right page keep their
            // widths.
            var body = new DockPanel { LastChildFill = false };
            _right.Background = Hn.Br(this, "HnStatus");
            _right.BorderBrush = Hn.Br(this, "HnEdge");
            _right.BorderThickness = new Thickness(1);
            DockPanel.SetDock(_left, Dock.Left); body.Children.Add(_left);
            DockPanel.SetDock(_right, Dock.Right); body.Children.Add(_right);
            Grid.SetRow(body, 2);
            page.Children.Add(body);

            var foot = new DockPanel { Margin = new Thickness(14, 0, 14, 0), LastChildFill = true };
            // Save closes the window only while it is still open and DoSave returns true; a failed
            // save leaves it open.
            _save = Hn.Primary(this, "Save", delegate { if (Hn.IsOpen(this) && DoSave()) Hn.CloseQuietly(this); });
            _save.MinWidth = 96;
            var closeP = Hn.Btn(this, "Close", delegate { Hn.CloseQuietly(this); });
            closeP.MinWidth = 76; closeP.Margin = new Thickness(0, 0, 8, 0);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            buttons.Children.Add(closeP);
            buttons.Children.Add(_save);
            // The buttons and dot are docked before _foot is added, so the footer text, as the
            // last child, fills the width between them and is trimmed with an ellipsis.
            DockPanel.SetDock(buttons, Dock.Right); foot.Children.Add(buttons);
            DockPanel.SetDock(_dot, Dock.Left); foot.Children.Add(_dot);
            _foot.Foreground = Hn.Br(this, "HnInk2");
            foot.Children.Add(_foot);
            var footBar = new Border { Child = foot, Background = Hn.Br(this, "HnStatus"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0) };
            Grid.SetRow(footBar, 3);
            page.Children.Add(footBar);
            return page;
        }

        private ProjectSheet Sample() { return SheetSet.SampleSheet(_set, _ctx); }

        /// <summary>
        /// Null when no office rules were loaded.
        /// </summary>
        private IssueName.Rules OfficeRules() { return _office == null ? null : IssueName.RulesOf(_office.Nm); }
        private IssueName.Rules RulesNow() { return RulesOf(_ctx.Nm); }
        // The same Rules as built from ANY names.
        private IssueName.Rules RulesOf(SheetSet.Naming nm)
        {
            // The names are merged with the office's names, or with null when there is no office.
            return IssueName.Merge(nm, _office != null ? _office.Nm : null);
        }
        // The rules as they stood when opened.
        private IssueName.Rules RulesStart() { return RulesOf(_start); }
        // every name-related NRN difference vs the office
        private List<NumbersAndRevisions.Differ> Differs()
        {
            // With no office the list is empty, so the head chip and the tab dots show no
            // differences.
            return _office == null ? new List<NumbersAndRevisions.Differ>() : NumbersAndRevisions.Differs(_ctx.Nm, _office.Nm);
        }
        private NumbersAndRevisions.Differ DifferOn(string row)
        {
            // The first difference on that row, or null when the row matches.
            return Differs().FirstOrDefault(d => d.Row == row);
        }
        // A context over the saved set with the given names and key plan.
        private SheetSet.Ctx CtxOf(SheetSet.Naming nm, SheetSet.KeyPlan kp)
        {
            // Combines the loaded sheets, categories, stage and serials with the given names; a
            // null key plan falls back to the working _kp.
            return new SheetSet.Ctx { P = _saved.P, Cats = _saved.Cats, Kp = kp ?? _kp, Nm = nm,
                Sheets = _saved.Sheets, DwgCat = _saved.DwgCat, Stage = _saved.Stage, Serials = _saved.Serials };
        }
        private bool KpChanged(SheetSet.KeyPlan a, SheetSet.KeyPlan b)
        {
            // Scale and overlap count as equal within 0.01, so 100 and 100.005 are not a change.
            return a.Paper != b.Paper || SetMade.Portrait(a) != SetMade.Portrait(b)
                || Math.Abs(a.Scale - b.Scale) > 0.01 || Math.Abs(a.Overlap - b.Overlap) > 0.01;
        }
        // True when the title's words differ (their SegKeys).
        private static bool WordsChanged(SheetSet.Naming a, SheetSet.Naming b)
        {
            // The keys are joined in order, so the same words in a different order count as a
            // change.
            return String.Join(";", a.Words.Select(SheetSet.SegKey).ToArray())
                != String.Join(";", b.Words.Select(SheetSet.SegKey).ToArray());
        }

        // The pending changes, in plain words.
        internal IList<string> Changes()
        {
            var sh = SheetSet.CopyNaming(_start);
            var n2 = SheetSet.CopyNaming(_ctx.Nm);
            // NumbersAndRevisions.Changes always sees equal Typed values on both sides, so an edit to the manual
            // title-number box never lists as a change here.
            n2.Typed = sh.Typed;               // NumbersAndRevisions never owns the manual title-number box
            // The naming changes come first, followed by the title, key-plan and template entries
            // added below.
            var ch = NumbersAndRevisions.Changes(sh, n2, RulesStart(), RulesNow());
            if (WordsChanged(_start, _ctx.Nm)) ch.Add("Each Sheet's Title");
            if (_kp.Paper != _kpSaved.Paper) ch.Add("Paper " + _kp.Paper);
            if (SetMade.Portrait(_kp) != SetMade.Portrait(_kpSaved)) ch.Add(SetMade.Portrait(_kp) ? "Portrait" : "Landscape");
            // The "0" format rounds, so a scale of 250.4 is listed as "Scale 1:250".
            if (Math.Abs(_kp.Scale - _kpSaved.Scale) > 0.01) ch.Add("Scale 1:" + _kp.Scale.ToString("0"));
            if (Math.Abs(_kp.Overlap - _kpSaved.Overlap) > 0.01) ch.Add("Overlap " + _kp.Overlap.ToString("0") + " %");
            // Templates are compared ignoring case and reported by file name only.
            if (!String.Equals(_tpl, _tplSaved, StringComparison.OrdinalIgnoreCase)) ch.Add("Starts From " + System.IO.Path.GetFileName(_tpl));
            // the next-issue change counts only on this page's own save
            if (HandPurpose == null)
            {
                // Only a non-empty result is listed.
                string np = NumbersAndRevisions.NextIssueChange(_purposeStart, _purpose);
                if (np.Length > 0) ch.Add(np);
            }
            return ch;
        }
        // The footer's name for one change.
        private static string FootName(string change)
        {
            // The head is the text before the first colon, and the whole string when there is none
            // or it comes first. For example, "Scale 1:250" gives the head "Scale 1", which
            // matches "Scale"; "Paper A1" has no colon and matches "Paper".
            string c = change ?? "";
            int colon = c.IndexOf(':');
            string head = colon > 0 ? c.Substring(0, colon) : c;
            switch (head)
            {
                case "Printed": return "Where the Letter Prints";
                case "Called": return "The Issue's Name";
                case "Construction": return "The First Construction Issue";
                case "The Next Issue": return "The Next Issue";
            }
            if (head.StartsWith("Status Cell", StringComparison.Ordinal)) return "Status Words";
            if (head.StartsWith("ISO Code", StringComparison.Ordinal)) return "ISO Code";
            if (head.StartsWith("Paper", StringComparison.Ordinal)) return "Paper";
            if (head.StartsWith("Scale", StringComparison.Ordinal)) return "Scale";
            if (head.StartsWith("Overlap", StringComparison.Ordinal)) return "Overlap";
            if (head.StartsWith("Starts From", StringComparison.Ordinal)) return "New Sheet Files";
            // A head that matches nothing is shown as it is.
            return head;
        }

        // Take the Purpose, live. Returns true when it changed.
        internal bool TakePurpose(string purpose)
        {
            purpose = (purpose ?? "").Trim();
            // Blank input, or a purpose equal to the current one ignoring case ("for approval"
            // against "For Approval"), changes nothing and is not forwarded.
            if (purpose.Length == 0 || String.Equals(purpose, _purpose, StringComparison.OrdinalIgnoreCase)) return false;
            _purpose = purpose;
            if (HandPurpose != null) HandPurpose(purpose);
            return true;
        }

        // A copy of the rules with another pattern; a pattern without a part falls back to the default.
        private static IssueName.Rules WithPattern(IssueName.Rules r, string pattern)
        {
            // A pattern without a part is replaced by the default pattern; FirstCon, Code and each
            // Status entry are carried over.
            var n = new IssueName.Rules
            {
                Pattern = IssueName.HasPart(pattern) ? pattern : "{Stage} Revision {Set Rev}",
                FirstCon = r.FirstCon, Code = r.Code
            };
            foreach (var kv in r.Status) n.Status[kv.Key] = kv.Value;
            return n;
        }

        // The next issue's facts, named by the given rules.
        private IssueName.Facts Facts(IssueName.Rules rules)
        {
            // Everything but the purpose comes from _f, so a purpose change renames the next issue
            // without planning it again.
            var fc = new IssueName.Facts { Stage = _f.Stage, StageCode = _f.StageCode,
                Purpose = _purpose, PurposeCode = IssueName.PurposeCode(_purpose), SetRev = _f.SetRev,
                Job = _f.Job, Number = _f.Number, Transmittal = _f.Transmittal, Date = _f.Date };
            fc.Name = IssueName.NameOf(rules, fc);
            return fc;
        }

        /// <summary>
        /// Redraws in a fixed order: head, tabs, left page, right page, foot, then the pop-up. If
        /// any step throws, the error is noted and the left page shows a hint, while the parts not
        /// yet redrawn keep their last state.
        /// </summary>
        internal void Render()
        {
            try
            {
                Head();
                Tabs();
                _live.Clear();
                _left.Child = TabPage(_tab);
                RenderRight();
                Foot();
                if (_pop != null) _pop.Redraw();
            }
            catch (Exception x)
            {
                Fault.Note("NumbersRulesWindow.Render", x);   // soft Note: survive, NOT a blocking popup.
                _left.Child = Hn.Hint(this, "Not drawn: " + x.Message);
            }
        }

        private void Head()
        {
            _headSp.Children.Clear();
            // The project code, or the name when the code is empty.
            _headSp.Children.Add(new TextBlock { Text = String.IsNullOrEmpty(_p.Code) ? _p.Name : _p.Code,
                FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0) });
            _headSp.Children.Add(new TextBlock { Text = RulesFace.HeadLine(_p.Code, _set.Count),
                FontSize = 12, Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center, Width = 470,
                TextTrimming = TextTrimming.CharacterEllipsis });
            var diffs = Differs();                                  // the rules against the office's
            // The chip is grey when there is no office, green when nothing differs and amber when
            // something does. Its tooltip lists each differing row's name once, and clicking it
            // opens tab 7.
            var oc = new Border { Height = 22, Padding = new Thickness(10, 0, 10, 0), CornerRadius = new CornerRadius(11),
                BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                BorderBrush = Hn.Br(this, _office == null ? "HnInk3" : diffs.Count == 0 ? "HnOk" : "HnAmber"),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = RulesFace.OfficeChip(diffs.Count, _office != null), FontSize = 11.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Hn.Br(this, _office == null ? "HnInk3" : diffs.Count == 0 ? "HnOk" : "HnAmber") },
                ToolTip = diffs.Count > 0 ? String.Join(" · ", diffs.Select(x => RulesFace.OfficeRowName(x.Row)).Distinct().ToArray()) : null };
            oc.MouseLeftButtonUp += delegate(object o, MouseButtonEventArgs e) { e.Handled = true; ShowTab(7); };
            _headSp.Children.Add(oc);
        }

        private void Tabs()
        {
            _tabs.Children.Clear();
            // Tabs that own a differing row get an amber dot; this is checked first, so it wins
            // over the unseen dot, which is shown only on tabs that are not open.
            var owned = new HashSet<int>(Differs().Select(x => RulesFace.OfficeRowTab(x.Row)));
            for (int i = 0; i < RulesFace.Tabs.Length; i++)
            {
                // A copy of the index, so each click handler keeps its own tab.
                int t = i;
                bool on = i == _tab;
                var body = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                body.Children.Add(new TextBlock { Text = RulesFace.Tabs[i], FontSize = 12.5,
                    FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = on ? System.Windows.Media.Brushes.White : Hn.Br(this, "HnInk2"),
                    VerticalAlignment = VerticalAlignment.Center });
                if (owned.Contains(i)) body.Children.Add(Dot("HnAmber", "Does it its own way: the office's is beside it"));
                else if (!_seen.Contains(i) && !on) body.Children.Add(Dot("HnSelEdge", "Not looked at yet"));
                var b = new Button { Content = body, Padding = new Thickness(13, 0, 13, 0), Cursor = System.Windows.Input.Cursors.Hand,
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderBrush = on ? Hn.Br(this, "HnSelEdge") : System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0, 0, 0, 2), Focusable = true,
                    Template = Flat() };
                // The button's content is a panel, so the tab's name is given to screen readers
                // here.
                AutomationProperties.SetName(b, RulesFace.Tabs[i]);
                b.Click += delegate { ShowTab(t); };
                _tabs.Children.Add(b);
            }
        }

        private FrameworkElement Dot(string brush, string tip)
        {
            return new Ellipse { Width = 7, Height = 7, Margin = new Thickness(6, 0, 0, 0),
                Fill = Hn.Br(this, brush), VerticalAlignment = VerticalAlignment.Center, ToolTip = tip };
        }

        // Plain, over the panel: the weight carries the selection, the rule under it says where it is.
        private static ControlTemplate Flat()
        {
            // The border takes the button's background, border brush, thickness and padding and
            // shows its content; no hover or pressed look is defined.
            var t = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            bd.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            t.VisualTree = bd;
            return t;
        }
    }
}
