/*
 * Builds and drives the Automatic Fixes board, where each AutoFix rule is switched between
 * Automatic (false) and Ask First (true), and the "Put Right on Its Own" ledger group of this
 * week's automatic acts. EnterBoard and LeaveBoard swap the body through PaintAll, and
 * PaintBoardTools and PaintBoard build the controls, recording each rule's button pair and dot in
 * _afSwitch and _afDot. A press only stages a value in _afPending and then calls AfPaint and
 * AfMark, which read the staged value first and the saved AutoFix.Asks value otherwise. AfSave is
 * the only writer: it calls AutoFix.SetAsks for each staged value that differs, clears the staging
 * and, if any rule returned to Automatic, queues HealNow for one AutoCAD Idle. LedgerGroup reads
 * the last seven days from AutoFix.Read through LedgerActs and lays out one row per act.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Core;
using Wpf = System.Windows.Controls;
using DColor = System.Drawing.Color;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcEd = Autodesk.AutoCAD.EditorInput;

namespace LandscapeSuite.UI
{
    /// <summary>PROJECT HEALTH: the findings grouped and read as lines, the Automatic Fixes board that switches each rule between Automatic and Ask First, and the ledger of what was put right on its own this week.</summary>
    public partial class ProjectHealthWindow : Window
    {
        // === Automatic Fixes, one tab deeper ================================
        // The switches for the automatic fixes sit on this window too. A press
        // only stages a value (_afPending); nothing is written until Save the
        // Switches, which asks AutoFix.SetAsks for each value that differs from
        // what is saved. When a rule goes back to Automatic, HealNow fires once
        // on the next idle.
        private bool _board;                          // the body shows the rules board instead of the list
        /// <summary>
        /// Built by PaintBoard and filled by AfMark; it stays null until the board has been painted
        /// once, which is why AfMark checks it.
        /// </summary>
        private TextBlock _afState;                   // "7 automatic · 3 ask first"
        private TextBlock _afWarn;                    // the staged-switch line, amber-led like the other flags
        /// <summary>
        /// Enabled by AfMark only while AfDirty is above zero, so there is nothing to press when
        /// every staged value matches what is saved.
        /// </summary>
        private Button _afSave;
        private Button _afDiscard;                    // drops a half-flipped board back to what is saved — Leave Without Saving in one press
        // the board's ink colours
        private const string InkHex = "#E6E6E6";
        private const string Ink2Hex = "#B0B0B0";
        private const string Ink3Hex = "#828282";
        private const string InkOffHex = "#5E5E5E";
        private const string OkHex = "#6FAE72";
        private const string ShowTip = "Lights them where they stand under the veil, one chip naming the row — no selection, nothing changes; Esc clears.";
        private const string OpenShowTip = "Opens the drawing in front of you, then lights them under the veil — nothing changes; Esc clears.";
        private string _batch;
        private List<string> _acted;
        /// <summary>
        /// Also the minimum height of the title bar that BoardShell builds.
        /// </summary>
        internal const double RowH = 24;
        internal const double LineH = 20;
        private DateTime _lastPress;
        private string _lastDoor;
        private DispatcherTimer _litTimer;
        private DateTime _litT0;
        private Color _litInk;
        private string _pendingLight;
        private DateTime _pendingAt;
        private HealthLanding _pendingLand;
        internal const double FullW = 900;
        internal const double FullH = 720;
        internal const double WalkW = 420;
        internal const double WalkH = 720;
        internal const string SkipWord = "Skip ›";
        private bool _walking;
        private int _walkAt;
        private string _walkId;
        public Action Recheck;
        public Action ReadAll;
        public Action WritePreIssue;
        public Action<string> OpenDoor;
        public Action HealNow;
        public Action<string, string> MuteCheck;
        public Action<string> UnmuteCheck;
        public Func<string, string> PictureOf;
        public Func<string, string[]> CategoryOf;
        private bool _loaded;
        private const string JobKey = "\u0001job";
        private const string MutedKey = "\u0001muted";
        private string _open;
        private bool _showMuted;
        private string _baseJob;
        private int _baseAll;
        private TextBox _findBox;
        internal ContextMenu _lastMore;
        public static Action<string> KeepAsComment;
        public static Action<int> OpenComment;
        private const string CommentHex = "#A371F7";
        private const string BackHex = "#D3A03F";
        private bool _footHeld;
        private PressInfo _pressed;

        // the board's own truth: a staged value wins, the rule's store answers otherwise
        private bool AfAsks(string key)
        {
            bool pending;
            return _afPending.TryGetValue(key, out pending) ? pending : AutoFix.Asks(key);
        }

        // how many switches differ from what is saved (staged and not yet pressed)
        private int AfDirty()
        {
            // Counts only staged entries that disagree with the store: pressing Ask First and then
            // Automatic on a rule saved as Automatic leaves an entry in _afPending but adds
            // nothing here.
            int n = 0;
            foreach (KeyValuePair<string, bool> kv in _afPending)
                if (kv.Value != AutoFix.Asks(kv.Key)) n++;
            return n;
        }

        // the Rules button — body-only; the verdict and the foot stay as they are
        private void EnterBoard()
        {
            if (_walking) return;                     // the walk owns the body until it ends
            _board = true;
            // Leaving the muted view off and dropping the foot hold that AfMark and AfSave set,
            // before PaintAll rebuilds the body as the board.
            _showMuted = false;
            _footHeld = false;
            // Repaint first, then scroll, so the board opens at its top rather than at the list's
            // old scroll offset.
            PaintAll();
            BodyScroll.ScrollToTop();
        }

        // Back to the List — false when the staged switches keep the board on screen
        private bool LeaveBoard()
        {
            // Not on the board means there is nothing staged to guard, so the caller may carry on.
            if (!_board) return true;
            if (!AfMayLeave())
            {
                return false;                          // the board keeps the board
            }
            // Reached only after AfMayLeave has emptied _afPending, either by saving or by
            // dropping the staged values.
            _board = false;
            _footHeld = false;
            PaintAll();
            BodyScroll.ScrollToTop();
            return true;
        }

        // staged switches: save them, throw them away, or keep editing
        private bool AfMayLeave()
        {
            // With no flipped rules the question is skipped and the code goes straight to clearing
            // the entries that only match what is saved.
            List<string> flipped = AfFlipped();
            if (flipped.Count > 0)
            {
                string first;
                AskAnswer pick = Ask.Three(this, "Leave Without Saving?",
                    CloseGuard.Sentence("Automatic Fixes", flipped.Count),
                    CloseGuard.NamesLine(flipped, out first),
                    "Save the Switches", "Throw Them Away", "Keep Editing");
                // No keeps the board and every staged value; Act saves; any other answer falls
                // through and drops the staging.
                if (pick == AskAnswer.No) return false;
                if (pick == AskAnswer.Act)
                {
                    AfSave();
                    return AfDirty() == 0;             // a failed write keeps the board
                }
            }
            // Clearing here means the next visit to the board starts again from the saved values.
            _afPending.Clear();
            return true;
        }

        // the flipped rules' names, for the guard's line
        private List<string> AfFlipped()
        {
            // A key with no matching rule, or a rule whose name is blank, is listed under its raw
            // key so the guard still counts it.
            var names = new List<string>();
            foreach (KeyValuePair<string, bool> kv in _afPending)
            {
                if (kv.Value == AutoFix.Asks(kv.Key)) continue;
                AutoFix.Rule rule = AutoFix.RuleOf(kv.Key);
                names.Add(rule != null && !string.IsNullOrWhiteSpace(rule.Name) ? rule.Name : kv.Key);
            }
            return names;
        }

        // the board's toolbar row: ← Back, the title, and the doors —
        // Reset to Defaults, Discard and Save the Switches (the primary)
        private void PaintBoardTools()
        {
            // Docked to the right and added to ToolsHost before the left group holding Back and
            // the title.
            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Stages each rule's DefaultAsk without writing anything; a rule already at its
            // default adds nothing to the dirty count, so Save can stay disabled after a reset.
            Button reset = Small("Reset to Defaults",
                "Every rule back to its own default (Automatic for the seven heals, Ask First for the rest) — "
                + "written when you press Save the Switches.", () =>
                {
                    foreach (AutoFix.Rule rule in AutoFix.Rules)
                    {
                        _afPending[rule.Key] = rule.DefaultAsk;
                        AfPaint(rule.Key);
                    }
                    AfMark();
                });
            right.Children.Add(reset);
            // Emptying _afPending makes AfAsks fall back to the store for every key, so repainting
            // every rule shows the saved state again and AfMark hides this button.
            _afDiscard = Small("Discard", "Puts every switch back to what was saved.", () =>
            {
                _afPending.Clear();
                foreach (AutoFix.Rule rule in AutoFix.Rules) AfPaint(rule.Key);
                AfMark();
            });
            _afDiscard.Margin = new Thickness(6, 0, 0, 0);
            right.Children.Add(_afDiscard);                                     // shown only while something differs
            _afSave = new Wpf.Button { Content = "Save the Switches", Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Writes the flipped switches — the only door that does (the switches follow you, not the project)." };
            // Takes the first style found among the three keys; if none resolves, the cast of null
            // leaves the button with its default look.
            _afSave.Style = (Style)(TryFindResource("HnPrimarySmall") ?? TryFindResource("HnBtnSmall") ?? TryFindResource("HnBtn"));
            // Goes through Safe with a label for the action, not straight to AfSave.
            _afSave.Click += (_, __) => Safe("save the switches", AfSave);
            right.Children.Add(_afSave);
            DockPanel.SetDock(right, Dock.Right);
            ToolsHost.Children.Add(right);
            var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // LeaveBoard's answer is discarded here: when it returns false the board simply stays
            // on screen.
            left.Children.Add(Small("← Back to the List",
                "Back to the list. Only Save the Switches writes them — with a switch flipped, it asks first.",
                () => LeaveBoard()));
            left.Children.Add(new TextBlock
            {
                Text = "Automatic Fixes", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Br(InkHex), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            });
            ToolsHost.Children.Add(left);
        }

        // the board itself: the lede, the rules (name, what it does, its
        // switch), and the Ask-First note
        private FrameworkElement PaintBoard()
        {
            // Emptied first so a repaint leaves no buttons or dots from an earlier board, which
            // AfPaint and AfMark would otherwise keep updating.
            _afSwitch.Clear();
            _afDot.Clear();
            var stack = new StackPanel();
            var lede = new StackPanel { Margin = new Thickness(4, 2, 4, 8) };
            var say = new TextBlock { FontSize = 11.5, Foreground = Br(Ink2Hex), TextWrapping = TextWrapping.Wrap };
            say.Inlines.Add(new Run("Automatic") { FontWeight = FontWeights.SemiBold, Foreground = Br(InkHex) });
            say.Inlines.Add(new Run(" — put right as you work, said on the command line and listed in Put Right on Its Own, the list's last group.  "));
            say.Inlines.Add(new Run("Ask First") { FontWeight = FontWeights.SemiBold, Foreground = Br(InkHex) });
            say.Inlines.Add(new Run(" — a row in the list; nothing changes until you press."));
            lede.Children.Add(say);
            var counts = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // Both lines start empty and are filled by the AfMark call at the end of PaintBoard,
            // once every row exists.
            _afState = new TextBlock { FontSize = 11, Foreground = Br(Ink3Hex), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 14, 0) };
            _afWarn = new TextBlock { FontSize = 11, Foreground = AmberBrush, TextWrapping = TextWrapping.Wrap };
            counts.Children.Add(_afState);
            counts.Children.Add(_afWarn);
            lede.Children.Add(counts);
            stack.Children.Add(lede);

            var list = new StackPanel();
            // The first row gets no top border, so lines appear only between rows.
            bool first = true;
            foreach (AutoFix.Rule rule in AutoFix.Rules)
            {
                // Copied to a local that the two click handlers close over, so each row's buttons
                // stage their own rule.
                string key = rule.Key;
                Grid row = new Grid { Margin = new Thickness(0, 0, 12, 0), MinHeight = 34 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var dot = new TextBlock                                         // changed-not-saved: amber, present only then
                {
                    Text = "●", FontSize = 8, Foreground = Brushes.Transparent,
                    VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetColumn(dot, 0);
                row.Children.Add(dot);
                var line = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 6, 12, 6) };
                line.Inlines.Add(new Run((rule.Name ?? "") ) { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Br(InkHex) });
                if (!string.IsNullOrEmpty(rule.What))
                    line.Inlines.Add(new Run("    " + rule.What) { FontSize = 11.5, Foreground = Br(Ink2Hex) });
                if (!string.IsNullOrEmpty(rule.When))
                    line.Inlines.Add(new Run(" · " + rule.When) { FontSize = 11, Foreground = Br(Ink3Hex) });
                Grid.SetColumn(line, 1);
                row.Children.Add(line);
                var seg = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var auto = new Wpf.Button { Content = "Automatic",
                    ToolTip = "Put right as you work; said on the command line and listed in Put Right on Its Own." };
                var asks = new Wpf.Button { Content = "Ask First",
                    ToolTip = "Nothing changes on its own: the case shows in the list with Show and its act." };
                auto.Style = asks.Style = (Style)(TryFindResource("Seg") ?? TryFindResource("HnBtnSmall") ?? TryFindResource("HnBtn"));
                // Automatic stages false and Ask First stages true, and each press then repaints
                // this one pair and the totals, dots and foot.
                auto.Click += (_, __) => { _afPending[key] = false; AfPaint(key); AfMark(); };
                asks.Click += (_, __) => { _afPending[key] = true; AfPaint(key); AfMark(); };
                seg.Children.Add(auto);
                seg.Children.Add(asks);
                Grid.SetColumn(seg, 2);
                row.Children.Add(seg);
                // The order matters: AfPaint treats index 0 as the Automatic button and index 1 as
                // Ask First.
                _afSwitch[key] = new[] { auto, asks };
                _afDot[key] = dot;
                var edge = new Border
                {
                    Child = row, BorderBrush = Br("#2E2E2E"),
                    BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0)
                };
                list.Children.Add(edge);
                first = false;
                // Painted as soon as the pair is recorded, so a rule with a staged value shows it
                // at once.
                AfPaint(key);
            }
            list.Children.Add(GreyLine("Everything else always asks.", true));
            // The count in the title bar is the length of AutoFix.Rules, so it follows however
            // many rules the store holds.
            stack.Children.Add(BoardShell("The Rules", AutoFix.Rules.Length + " rules · the switches follow you, not the project", list));
            // Called after every row is built so every dot and the Save and Discard states reflect
            // any staging carried over.
            AfMark();
            return stack;
        }

        // a group with a title bar and a count — the board's one group
        private Border BoardShell(string title, string count, UIElement content)
        {
            // The count is docked right and added first, so the title takes the remaining width
            // and can wrap.
            var head = new DockPanel { LastChildFill = true, MinHeight = RowH };
            var cnt = new TextBlock
            {
                Text = count, FontSize = 11, Foreground = Br(Ink3Hex),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0)
            };
            DockPanel.SetDock(cnt, Dock.Right);
            head.Children.Add(cnt);
            head.Children.Add(new TextBlock
            {
                Text = title, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Br(InkHex),
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 4)
            });
            // The title bar sits above the content inside one outer bordered box, with an 8-unit
            // gap below it.
            Border bar = new Border
            {
                Background = Br("#434343"), BorderBrush = Br("#212121"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(9, 0, 9, 0), Child = head
            };
            return new Border
            {
                Background = Br("#383838"), BorderBrush = Br("#212121"), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 8),
                Child = new StackPanel { Children = { bar, content } }
            };
        }

        // one rule's two buttons: the state tint plus bold on whichever
        // button is active; the Ask First button reads amber
        private void AfPaint(string key)
        {
            // Keys without recorded buttons are skipped, so a call made before the board is
            // painted does nothing.
            Button[] pair;
            if (!_afSwitch.TryGetValue(key, out pair)) return;
            bool asks = AfAsks(key);
            // When the rule asks, the Automatic button is sunken and normal weight while Ask First
            // turns amber and bold; otherwise Automatic takes the selection colours and Ask First
            // sinks.
            pair[0].Background = asks ? Hn.Br(this, "HnSunken") : Hn.Br(this, "HnSel");
            pair[0].Foreground = asks ? Hn.Br(this, "HnInk2") : Hn.Br(this, "HnSelInk");
            pair[0].FontWeight = asks ? FontWeights.Normal : FontWeights.SemiBold;
            pair[1].Background = asks ? Br("#7A5A1E") : Hn.Br(this, "HnSunken");
            pair[1].Foreground = asks ? Br("#FFE2A8") : Hn.Br(this, "HnInk2");
            pair[1].FontWeight = asks ? FontWeights.SemiBold : FontWeights.Normal;
        }

        // the count line, the staged-switch amber line, the buttons, the dots
        private void AfMark()
        {
            // Each rule counts once, under whatever AfAsks reports, so staged values show in the
            // totals before they are saved.
            int automatic = 0, asking = 0;
            foreach (AutoFix.Rule rule in AutoFix.Rules)
                if (AfAsks(rule.Key)) asking++; else automatic++;
            int dirty = AfDirty();
            // These three controls are null until the board has been painted, hence each check.
            if (_afState != null)
                _afState.Text = automatic + " automatic · " + asking + " ask first";
            if (_afWarn != null)
                _afWarn.Text = dirty > 0
                    ? dirty + (dirty == 1 ? " switch" : " switches")
                      + " flipped, not saved — Save the Switches writes " + (dirty == 1 ? "it" : "them") + ", Discard puts " + (dirty == 1 ? "it" : "them") + " back"
                    : "";
            if (_afSave != null) _afSave.IsEnabled = dirty > 0;
            if (_afDiscard != null) _afDiscard.Visibility = dirty > 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (KeyValuePair<string, TextBlock> kv in _afDot)
            {
                bool pending;
                // The dot is amber only when a staged value exists and differs from the store; a
                // value staged back to what is saved clears it.
                bool changed = _afPending.TryGetValue(kv.Key, out pending) && pending != AutoFix.Asks(kv.Key);
                kv.Value.Foreground = changed ? AmberBrush : Brushes.Transparent;
            }
            // With nothing dirty the foot is left untouched, so AfSave's own foot line is not
            // overwritten when it calls AfMark.
            if (dirty > 0)
            {
                Foot(dirty + " Automatic Fixes " + (dirty == 1 ? "switch" : "switches")
                     + " flipped · not saved yet — Save the Switches writes " + (dirty == 1 ? "it" : "them"), false);
                _footHeld = true;                        // the typed foot text stands until Save the Switches writes it
            }
        }

        // the only door that writes: AutoFix.SetAsks per changed value; then
        // one heal pass (HealNow), once, when a rule went back to Automatic
        private void AfSave()
        {
            // healNow records whether any rule went back to Automatic; saved counts the writes for
            // the foot line.
            bool healNow = false;
            int saved = 0;
            foreach (KeyValuePair<string, bool> kv in _afPending)
            {
                AutoFix.Rule rule = AutoFix.RuleOf(kv.Key);
                // Keys with no rule and values that already match the store are skipped, so only
                // real changes are written.
                if (rule == null || kv.Value == AutoFix.Asks(kv.Key)) continue;
                AutoFix.SetAsks(kv.Key, kv.Value);
                saved++;
                // The log line and command-line message are wrapped so a failure there neither
                // stops the loop nor undoes the write just made; an exception from SetAsks itself
                // leaves AfSave before _afPending is cleared, so those staged values remain.
                try
                {
                    Fault.Act("automatic fixes › " + rule.Name + " — " + (kv.Value ? "Ask First" : "Automatic"));
                    // With no active document there is no editor, and the message is skipped.
                    AcEd.Editor ed = AcApp.DocumentManager.MdiActiveDocument?.Editor;
                    if (ed != null) ed.WriteMessage("\n" + Brand.LinePrefix + " " + rule.Name + ": "
                        + (kv.Value ? "asks first now — it shows in Project Health." : "automatic again.") + "\n");
                }
                catch { }
                if (!kv.Value) healNow = true;           // back to Automatic — fire once below
            }
            // Cleared only after the loop, then every rule is repainted from the store so the
            // buttons show what was written.
            _afPending.Clear();
            foreach (AutoFix.Rule rule in AutoFix.Rules) AfPaint(rule.Key);
            AfMark();
            // For one write this reads "1 Automatic Fixes switch saved · on this PC"; it is
            // written even when the count is 0.
            Foot(saved + " Automatic Fixes " + (saved == 1 ? "switch" : "switches") + " saved · on this PC", true);
            _footHeld = true;
            if (healNow)
            {
                // once, on the next idle
                EventHandler once = null;
                // The handler unhooks itself before calling HealNow, so it runs once even if
                // HealNow throws; the variable is declared null first so the lambda can refer to
                // itself.
                once = (_, __) =>
                {
                    try { AcApp.Idle -= once; } catch { }
                    try { if (HealNow != null) HealNow(); }
                    catch (Exception ex) { Fault.Note("ProjectHealthWindow — heal now", ex); }
                };
                // If hooking Idle fails, the failure is noted and no heal is queued.
                try { AcApp.Idle += once; }
                catch (Exception ex) { Fault.Note("ProjectHealthWindow — heal now (Idle)", ex); }
            }
        }

        // the ledger's acts since a date — a share that cannot be read lists
        // nothing, and the group head's 0 says nothing; the dialog never dies
        private List<AutoFix.Healed> LedgerActs(DateTime since)
        {
            // A null result from Read is treated the same as an empty ledger.
            try { return AutoFix.Read(since) ?? new List<AutoFix.Healed>(); }
            catch (Exception ex) { Fault.Note("ProjectHealthWindow — the ledger", ex); return new List<AutoFix.Healed>(); }
        }

        // today's acts, read from the same ledger
        private int HealedToday()
        {
            // Since midnight today; null entries in the ledger are not counted.
            int n = 0;
            foreach (AutoFix.Healed h in LedgerActs(DateTime.Today))
                if (h != null) n++;
            return n;
        }

        // the ledger of what AutoFix put right this past week: each act with
        // its sheet, time, rule, and state — "not saved yet", "saved" or
        // "discarded" — and a Show button that lights what it touched
        private Border LedgerGroup()
        {
            // Today minus six days at midnight gives seven calendar days including today, so on a
            // Thursday the window opens at midnight on the previous Friday.
            DateTime cut = DateTime.Today.AddDays(-6);
            List<AutoFix.Healed> acts = LedgerActs(cut);
            int today = 0;
            // Only the acts dated today, which feed the "today" part of the group's count.
            foreach (AutoFix.Healed h in acts) if (h != null && h.At.Date == DateTime.Today) today++;

            var body = new StackPanel();
            bool firstEdge = true;
            foreach (AutoFix.Healed h in acts)
            {
                if (h == null) continue;
                var grid = new Grid { Margin = new Thickness(0, 0, 8, 0) };
                // Columns: a 46-wide sheet swatch, 92 for the time, the star column for the rule
                // and text, 96 for the state, and the Show button at its natural width.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var swatch = new Border
                {
                    Background = Br("#2B2B2B"), BorderBrush = Br("#2E2E2E"),
                    BorderThickness = new Thickness(0, 0, 1, 0),
                    Child = new TextBlock
                    {
                        Text = HealthPlan.Sheet(h.Path),
                        FontFamily = new FontFamily("Consolas"), FontSize = 11,
                        FontWeight = FontWeights.SemiBold, Foreground = Br(InkHex),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    ToolTip = h.Path
                };
                Grid.SetColumn(swatch, 0);
                grid.Children.Add(swatch);

                var when = new TextBlock
                {
                    Text = h.At.Date == DateTime.Today ? h.At.ToString("HH:mm") : h.At.ToString("ddd HH:mm"),
                    FontFamily = new FontFamily("Consolas"), FontSize = 11, Foreground = Br(Ink3Hex),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 0)
                };
                Grid.SetColumn(when, 1);
                grid.Children.Add(when);

                AutoFix.Rule rule = AutoFix.RuleOf(h.Rule);
                var what = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 5, 10, 5)
                };
                // A rule key that no longer resolves is shown as the raw key.
                what.Inlines.Add(new Run(((rule != null ? rule.Name : h.Rule) + " · "))
                    { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Br(InkHex) });
                what.Inlines.Add(new Run(h.What ?? "") { FontSize = 12, Foreground = Br(Ink2Hex) });
                if (!string.IsNullOrEmpty(h.Who))
                    what.Inlines.Add(new Run(" · " + h.Who) { FontSize = 11, Foreground = Br(Ink3Hex) });
                Grid.SetColumn(what, 2);
                grid.Children.Add(what);

                var state = new TextBlock
                {
                    Text = h.State == "saved" ? "saved" : h.State == "discarded" ? "discarded" : "not saved yet",
                    FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = h.State == "saved" ? Br("#7FC99A")
                        : h.State == "discarded" ? Br("#6B727A") : AmberBrush
                };
                if (h.State == "discarded") state.TextDecorations = TextDecorations.Strikethrough;
                Grid.SetColumn(state, 3);
                grid.Children.Add(state);

                // The act rides in Tag so the shared Show_Click handler knows which record to
                // light.
                var show = new Button
                {
                    Content = "Show", Tag = h, VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Lights what it touched, green, in the drawing — it must be open. Esc clears."
                };
                show.Style = (Style)(TryFindResource("HnBtnSmall") ?? TryFindResource("HnBtn"));
                show.Click += Show_Click;
                // An act with no handles or one that was discarded cannot be lit; the button is
                // disabled but its tooltip still shows why.
                if (string.IsNullOrEmpty(h.Handles) || h.State == "discarded")
                {
                    show.IsEnabled = false;
                    show.ToolTip = h.State == "discarded"
                        ? "Closed without saving — nothing of it is in the file."
                        : "A whole-drawing act: nothing single to light.";
                    ToolTipService.SetShowOnDisabled(show, true);
                }
                Grid.SetColumn(show, 4);
                grid.Children.Add(show);

                body.Children.Add(new Border
                {
                    MinHeight = 28, BorderBrush = Br("#2E2E2E"),
                    BorderThickness = new Thickness(0, firstEdge ? 0 : 1, 0, 0), Child = grid
                });
                firstEdge = false;
            }
            // The closing grey line depends only on whether the read returned any entries, and
            // both versions point to the Automatic Fixes switches.
            if (acts.Count == 0)
                body.Children.Add(GreyLine("Nothing was put right on its own this week. "
                    + "Each rule's switch — Automatic or Ask First — is under Automatic Fixes.", true));
            else
                body.Children.Add(GreyLine("Kept with the project for 30 days. "
                    + "Each rule's switch — Automatic or Ask First — is under Automatic Fixes.", true));

            // Two acts today out of five in the window reads "2 today · 5 this week"; with none
            // today, only "5 this week".
            string count = (today > 0 ? today + " today · " : "") + acts.Count + " this week";
            // the Automatic Fixes door sits in the group bar
            Button rulesDoor = Small("Automatic Fixes",
                "The " + AutoFix.Rules.Length + " switches, Automatic or Ask First, in place of the list — only Save the Switches writes them.",
                EnterBoard);
            // The group is built under the "healed" key, the same key passed to Shut, with the
            // Automatic Fixes button placed in its title bar.
            return GroupShell("healed", "Put Right on Its Own", null, count, body, Shut("healed", true), rulesDoor);
        }
    }
}
