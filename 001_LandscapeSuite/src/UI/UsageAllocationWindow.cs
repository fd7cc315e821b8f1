/*
 * Builds, entirely in code, a dialog over a UsageDraft: one card per picked kind on the left, and
 * on the right three groups (Used For, What It Checks, Where They Stand) for the kind that is lit.
 * The draft holds all editable state, namely the lit kind and the ticks. Each click changes the
 * draft through Lit or Toggle and then calls Build, which clears and rebuilds both sides and the
 * foot, so no control keeps state of its own between rebuilds. Set becomes true only when the Set
 * button closes the window while the draft can set. Cancel sets it false, and any other close
 * leaves it at its default of false. Lists_Click opens the usage library and then re-reads each
 * kind's offers through the replaceable Reoffer delegate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices.Core;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.SiteUse;

namespace LandscapeSuite.UI
{
    /// <summary>Ticks what each kind of picked thing is used for. Reoffer reads
    /// the usages offered to a kind again once the lists were opened.</summary>
    public partial class UsageAllocationWindow : Window
    {
        /// <summary>
        /// The draft every builder reads. Lit and Toggle change it, and the window only renders it.
        /// </summary>
        private readonly UsageDraft _d;
        /// <summary>
        /// Read only by Checks and CheckWords: for the shown target numbers and for whether this
        /// project overrides a key.
        /// </summary>
        private readonly SiteUseRules _rules;
        /// <summary>
        /// True only after Set_Click passes its CanSet guard. Cancel sets it false, and closing the
        /// window any other way leaves it false.
        /// </summary>
        public bool Set { get; private set; }
        /// <summary>
        /// Called by Lists_Click once per kind with the first thing's pool (or "") and the kind. A
        /// null result is taken as an empty list. It is public so another reader can be put in its
        /// place.
        /// </summary>
        public Func<string, string, List<Usage>> Reoffer = UsageReadOffers;

        /// <summary>
        /// A named static method gives the field initializer a method group to take. It only
        /// forwards to UsageRead.Offered.
        /// </summary>
        private static List<Usage> UsageReadOffers(string pool, string kind)
        {
            return UsageRead.Offered(pool, kind);
        }

        /// <param name="draft">What was picked. Null when there is none.</param>
        /// <param name="drawingName">The drawing it was read out of, shown in the title.</param>
        /// <param name="rules">The targets in force in this drawing. Null makes the suite's own.</param>
        public UsageAllocationWindow(UsageDraft draft, string drawingName, SiteUseRules rules)
        {
            // Must run first: CommandChip, FootLine, LeftHost and the other named elements exist
            // only after the XAML is loaded.
            InitializeComponent();
            CommandChip.ToolTip = "The command that opens this window (or right-click ▸ " + Brand.Product + " ▸ Usage Allocation…)";
            // A null draft becomes an empty one, so no later call has to check _d for null.
            _d = draft ?? new UsageDraft(null, null, null);
            _rules = rules ?? new SiteUseRules();
            Hn.FitScreen(this);
            // Owning the dialog by the AutoCAD main window keeps it above that window. Any failure
            // is swallowed, and the window then opens without an owner.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
            catch { }
            string dn = drawingName ?? "";
            // For a TitleCount of "3 things" and the drawing "Site.dwg", this gives "Usage
            // Allocation  |  3 things  ·  Site.dwg". With a null or empty drawing name, the "  ·
            // " part is dropped.
            Title = "Usage Allocation  |  " + _d.TitleCount() + (dn.Length > 0 ? "  ·  " + dn : "");
            DwgText.Text = dn;
            // Runs last, because every builder reads _d and _rules, which are set only above.
            Build();
        }

        /// <summary>
        /// Looks up a brush by resource key through Hn.Br. Every colour in the window comes through
        /// here.
        /// </summary>
        private System.Windows.Media.Brush B(string key) { return Hn.Br(this, key); }

        /// <summary>
        /// Keeps counts and percentages formatted with a '.' and no culture grouping, whatever the
        /// user's locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The single redraw: left cards, right groups, foot text, state dot and Set button, all
        /// recomputed from the draft. It runs after every change.
        /// </summary>
        private void Build()
        {
            BuildLeft();
            BuildRight();
            bool warn;
            // Foot returns the foot line and, through warn, whether the dot shows amber instead of
            // the ok colour.
            string foot = _d.Foot(out warn);
            FootLine.Text = foot;
            FootLine.ToolTip = foot + " (LSUSAGE)";
            StateDot.Fill = B(warn ? "HnAmber" : "HnOk");
            SetBtn.Content = _d.Primary();
            // Disabled while the draft cannot set. The next line lets its tooltip still appear
            // while disabled, so the reason stays readable.
            SetBtn.IsEnabled = _d.CanSet;
            SetBtn.ToolTip = _d.CanSet ? "Writes Used For on each thing whose ticks changed — one Ctrl+Z takes it all back"
                : "Tick what a kind is for first: nothing has changed yet";
            ToolTipService.SetShowOnDisabled(SetBtn, true);
        }

        // ---- the left: what was picked, kind by kind -------------------

        private void BuildLeft()
        {
            // Cleared first because Build runs again after every click; without this, the cards
            // would pile up.
            LeftHost.Children.Clear();
            var cards = new StackPanel { Margin = new System.Windows.Thickness(8, 6, 8, 6) };
            foreach (var k in _d.Kinds) cards.Children.Add(KindCard(k));
            cards.Children.Add(new TextBlock
            {
                Text = "Only what the suite placed is here; an xref never is. A click on a kind shows only its own usages.",
                FontSize = 11, Foreground = B("HnInk3"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 6, 0, 0)
            });
            LeftHost.Children.Add(Hn.Group(this, "What You Picked", _d.PickedCount(), null, cards));
        }

        private Border KindCard(UsageKind k)
        {
            // The card is marked lit by reference identity with LitKind, not by comparing keys.
            bool selected = ReferenceEquals(_d.LitKind, k);
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock
            {
                Text = k.Title, FontWeight = FontWeights.SemiBold, FontSize = 12,
                Foreground = selected ? B("HnSelInk") : B("HnInk"),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            });
            foreach (string fact in _d.Facts(k))
                inner.Children.Add(new TextBlock
                {
                    Text = fact, FontSize = 11,
                    Foreground = selected ? B("HnSelDim") : B("HnInk3"),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    ToolTip = fact
                });
            string line = _d.KindLine(k);
            // Compares the exact wording KindLine returns. If that wording changes, an untouched
            // kind no longer shows dimmed.
            bool none = line == "nothing ticked yet";
            inner.Children.Add(new TextBlock
            {
                Text = line, FontSize = 12, Margin = new System.Windows.Thickness(0, 2, 0, 0),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = selected ? B("HnSelInk") : none ? B("HnInk3") : B("HnInk")
            });
            var card = new Border
            {
                Child = inner,
                Padding = new System.Windows.Thickness(7, 5, 7, 5),
                Margin = new System.Windows.Thickness(0, 0, 0, 4),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            card.Background = selected ? B("HnSel") : B("HnWindow");
            card.BorderBrush = selected ? B("HnSelEdge") : B("HnRowLine");
            card.BorderThickness = new System.Windows.Thickness(1);
            card.Tag = k.Key;
            card.ToolTip = "Show the usages offered to " + k.Kind;
            // Every Build makes new cards, so each handler belongs to one build and is dropped
            // with its card when the host is cleared.
            card.MouseLeftButtonUp += (s, e) =>
            {
                // Rebuilds only when the click changes the lit kind. A click on the card that is
                // already lit does nothing.
                if (_d.Lit != k.Key) { _d.Lit = k.Key; Build(); }
            };
            return card;
        }

        // ---- the right: Used For, what it checks, where things stand ----

        private void BuildRight()
        {
            RightHost.Children.Clear();
            // With no lit kind, for example an empty draft, the right side stays empty.
            var lit = _d.LitKind;
            if (lit == null) return;
            RightHost.Children.Add(Hn.Group(this, "Used For · " + lit.Kind,
                UsageDraft.OfferedWhy(lit), null, UsedFor(lit)));
            // Focus picks the usage whose checks are shown. UsageOf can return null, and Checks
            // then shows its hint line.
            string focusId = _d.Focus(lit);
            Usage one = _d.UsageOf(focusId);
            RightHost.Children.Add(Hn.Group(this,
                one == null ? "What It Checks" : "What " + one.Name + " Checks",
                "read-only · numbers from Code Profile ▸ Site Use", null, Checks(one)));
            RightHost.Children.Add(Hn.Group(this, "Where They Stand",
                "shown, never ticked here", null, Stands(lit)));
        }

        private UIElement UsedFor(UsageKind k)
        {
            var body = new StackPanel { Margin = new System.Windows.Thickness(8, 6, 8, 6) };
            string first = _d.FirstOf(k);
            // A copy, so adding the extra ticked usages below never changes k.Offered itself.
            var rows = new List<Usage>(k.Offered);
            // Appends each usage ticked on any thing of this kind that is not offered to it, once
            // per Id, so ticks made elsewhere still show and can be taken off.
            foreach (var t in k.Things)
                foreach (string id in _d.Ticks(t))
                    if (!rows.Any(u => u.Id == id))
                    {
                        var u = _d.UsageOf(id);
                        // a ticked usage no library knows any more is left out
                        if (u != null) rows.Add(u);
                    }
            // The row whose Id equals FirstOf(k) is flagged first. Rows keep their order: offered
            // usages first, then the extras.
            foreach (var u in rows) body.Children.Add(UsageRow(k, u, u.Id == first));
            if (rows.Count == 0)
            {
                // Takes the first non-empty role usage among the things. For one thing with a
                // role, the note ends "It counts as <name> by its role, a fact."; for several, it
                // uses "They count" and "their".
                var role = k.Things.Select(t => t.RoleUsageId).FirstOrDefault(r => !string.IsNullOrEmpty(r));
                body.Children.Add(Small("Nothing in Edit the Lists ▸ Usages is offered to " + k.Kind + " yet."
                    + (role == null ? "" : " " + (k.Things.Count == 1 ? "It counts" : "They count")
                    + " as " + _d.NameOf(role) + " by " + (k.Things.Count == 1 ? "its" : "their") + " role, a fact.")));
            }
            else body.Children.Add(Small(UsageDraft.TickHint(k)));
            return body;
        }

        private System.Windows.Controls.TextBlock Small(string s)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = s, FontSize = 11, Foreground = B("HnInk3"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 4, 0, 0)
            };
        }

        private Border UsageRow(UsageKind k, Usage u, bool first)
        {
            // The tick state of one usage across all things of the kind: All, Some or None. It
            // drives the box mark, the note and the tooltip.
            var st = _d.State(k, u.Id);
            var box = new Border
            {
                Width = 13, Height = 13, BorderThickness = new System.Windows.Thickness(1),
                Background = B("HnSunken"),
                BorderBrush = st == UsageDraft.Tick.None ? B("HnInkOff") : B("HnInk2"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = st == UsageDraft.Tick.All ? "✓" : st == UsageDraft.Tick.Some ? "–" : "",
                    FontSize = 10, Foreground = B("HnInk"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            var inner = new DockPanel { LastChildFill = true, MinHeight = 22 };
            DockPanel.SetDock(box, System.Windows.Controls.Dock.Left);
            inner.Children.Add(box);
            var code = new TextBlock
            {
                Text = u.Code ?? "",
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 11.5, Foreground = B("HnInk3"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(8, 0, 0, 0)
            };
            DockPanel.SetDock(code, System.Windows.Controls.Dock.Right);
            inner.Children.Add(code);
            var name = new TextBlock
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(8, 0, 0, 0),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            };
            name.Inlines.Add(new System.Windows.Documents.Run(u.Name ?? "") { Foreground = B("HnInk") });
            // The "1st · colours the plan" note shows only when the usage is first and ticked on
            // every thing. A Some state shows a count instead.
            if (first && st == UsageDraft.Tick.All)
                name.Inlines.Add(new System.Windows.Documents.Run("   1st · colours the plan")
                { Foreground = B("HnInk3"), FontSize = 11 });
            else if (st == UsageDraft.Tick.Some)
            {
                // Counts the things whose ticks hold this usage. With 2 of 5 things ticked, the
                // note reads "on 2 of 5".
                int on = k.Things.Count(t => _d.Ticks(t).Contains(u.Id));
                name.Inlines.Add(new System.Windows.Documents.Run("   on " + on.ToString(Inv) + " of " + k.Things.Count.ToString(Inv))
                { Foreground = B("HnInk3"), FontSize = 11 });
            }
            inner.Children.Add(name);
            var row = new Border
            {
                Child = inner, BorderBrush = B("HnRowLine"),
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                Padding = new System.Windows.Thickness(0, 2, 0, 2),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The tooltip follows the state: from All it says a click takes the usage off all of
            // them, and from Some or None it says a click sets it on all.
            row.ToolTip = (string.IsNullOrWhiteSpace(u.Words) ? u.Name : u.Name + " — " + u.Words)
                + (st == UsageDraft.Tick.All ? ". A click takes it off all of them." : ". A click sets it on all of them.");
            // Toggle changes the draft, and the full rebuild then updates the boxes, the kind
            // cards, the foot and the Set button together.
            row.MouseLeftButtonUp += (s, e) => { _d.Toggle(k, u.Id); Build(); };
            return row;
        }

        private UIElement Checks(Usage u)
        {
            var body = new StackPanel { Margin = new System.Windows.Thickness(8, 6, 8, 6) };
            if (u == null)
            {
                body.Children.Add(Small("Tick a usage: what it checks is shown here, read-only."));
                return body;
            }
            // The rule keys this usage is checked against. With none, the usage only colours plan
            // and figures, and a single line says so.
            string[] keys = SiteUseRules.KeysOfUsage(u.Id);
            if (keys.Length == 0)
            {
                body.Children.Add(Small(u.Name + " reads no number of Code Profile ▸ Site Use: it colours the Usage Plan and Site Figures ▸ By Usage."));
                return body;
            }
            foreach (string key in keys)
            {
                string what, val;
                CheckWords(key, out what, out val);
                // A key found in the project's Overridden map is shown amber and labelled as this
                // project's; otherwise its value is dimmed.
                bool here = _rules.Overridden.ContainsKey(key);
                var inner = new DockPanel { LastChildFill = true, MinHeight = 22 };
                var label = new TextBlock
                {
                    Text = what, Width = 150, FontSize = 11.5, Foreground = B("HnInk2"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, ToolTip = what
                };
                DockPanel.SetDock(label, System.Windows.Controls.Dock.Left);
                inner.Children.Add(label);
                var source = new TextBlock
                {
                    Text = here ? "this project's · Code Profile ▸ Site Use"
                        : "Code Profile ▸ Site Use",
                    FontSize = 11, Foreground = B("HnInk3"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(8, 0, 0, 0)
                };
                DockPanel.SetDock(source, System.Windows.Controls.Dock.Right);
                inner.Children.Add(source);
                var pair = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center };
                // The value is display only. The lock beside it points to Code Profile ▸ Site Use
                // as the place to change it.
                pair.Children.Add(new TextBlock
                {
                    Text = val, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 11.5,
                    Foreground = here ? B("HnAmber") : B("HnInkOff")
                });
                pair.Children.Add(new TextBlock
                {
                    Text = "🔒", FontSize = 10, Foreground = B("HnInk3"),
                    Margin = new System.Windows.Thickness(4, 0, 0, 0),
                    ToolTip = "Read-only here: the number lives in Code Profile ▸ Site Use"
                });
                inner.Children.Add(pair);
                body.Children.Add(new Border
                {
                    Child = inner, BorderBrush = B("HnRowLine"),
                    BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                    Padding = new System.Windows.Thickness(0, 2, 0, 2)
                });
            }
            return body;
        }

        /// <summary>The label of a check's number and the value it is shown with.</summary>
        private void CheckWords(string key, out string label, out string value)
        {
            SiteUseRules r = _rules;
            // n formats a length given in millimetres through MadeUnits.Said.
            Func<double, string> n = mm => MadeUnits.Said(mm);
            // p turns a fraction into a percent with one decimal at most: 0.35 gives "35 %", and
            // 0.1234 gives "12.3 %".
            Func<double, string> p = v => (v * 100).ToString("0.#", Inv) + " %";
            switch (key)
            {
                // With SeatEveryM2 at 1.5, this reads "1.5 m² a seat".
                case "su_seat_m2": label = "Seats in a Seating Area"; value = r.SeatEveryM2.ToString("0.#", Inv) + " m² a seat"; break;
                case "su_legroom": label = "Bench Legroom"; value = MadeUnits.Said(r.LegroomMm) + " in front"; break;
                case "su_fire_w": label = "Fire Route, Least Width"; value = n(r.FireWidthMm); break;
                case "su_fire_r": label = "Fire Route, Inner Radius"; value = n(r.FireRadiusMm) + " at least"; break;
                case "screen_setback": label = "Street Screen, Depth"; value = n(r.ScreenDepthMm); break;
                case "su_screen_cover": label = "Street Screen, Covered"; value = p(r.ScreenCover) + " at least"; break;
                case "su_play": label = "Play Impact Area"; value = r.PlayOn ? "On" : "Off"; break;
                case "su_play_margin": label = "Play Impact Margin"; value = n(r.PlayMarginMm); break;
                case "su_soft": label = "Softscape, at Least"; value = p(r.SoftTarget) + " of the plot"; break;
                case "su_perm": label = "Permeable, at Least"; value = p(r.PermTarget) + " of the plot"; break;
                case "su_shade": label = "Shade Over the Paving"; value = p(r.ShadeTarget) + " of the paving"; break;
                case "su_bin_walk": label = "A Bin Within a Walk"; value = n(r.BinWalkMm) + " walked"; break;
                case "su_walk_clear": label = "Walk, Clear Past an Obstacle"; value = n(r.WalkClearMm); break;
                // An unknown key shows as its own label with an empty value, so a new rule key
                // still appears rather than failing.
                default: label = key; value = ""; break;
            }
        }

        private UIElement Stands(UsageKind k)
        {
            var body = new StackPanel { Margin = new System.Windows.Thickness(8, 6, 8, 6) };
            // Without stands, the message depends on the kind: one for a zone kind, one when
            // AllAreas holds, and one otherwise, worded for one thing or many.
            if (k.Stands.Count == 0)
            {
                body.Children.Add(Small(k.KindFrom == "zone" ? "It lies over no area of the suite."
                    : k.AllAreas ? "No usage zone lies over " + (k.Things.Count == 1 ? "it." : "them.")
                    : (k.Things.Count == 1 ? "It stands" : "They stand") + " in no area or zone of the suite."));
                return body;
            }
            // One row for each stand: its name on the left at a fixed width, its hint on the
            // right, and its usage in the space between.
            foreach (var s in k.Stands)
            {
                var inner = new DockPanel { LastChildFill = true, MinHeight = 22 };
                var name = new TextBlock
                {
                    Text = s.Name, Width = 150, FontSize = 11.5, Foreground = B("HnInk2"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, ToolTip = s.Name
                };
                DockPanel.SetDock(name, System.Windows.Controls.Dock.Left);
                inner.Children.Add(name);
                var hint = new TextBlock
                {
                    Text = s.Hint, FontSize = 11, Foreground = B("HnInk3"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(8, 0, 0, 0)
                };
                DockPanel.SetDock(hint, System.Windows.Controls.Dock.Right);
                inner.Children.Add(hint);
                var u = new TextBlock
                {
                    Text = s.Usage, FontSize = 11.5, Foreground = B("HnInk"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
                };
                inner.Children.Add(u);
                body.Children.Add(new Border
                {
                    Child = inner, BorderBrush = B("HnRowLine"),
                    BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                    Padding = new System.Windows.Thickness(0, 2, 0, 2)
                });
            }
            return body;
        }

        // ---- the foot --------------------------------------------------

        private void Lists_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The library opens focused on the lit kind's focus usage, or on none when no kind is
            // lit.
            var lit = _d.LitKind;
            UsageDoors.OpenUsages(lit == null ? null : _d.Focus(lit), this);
            // a new usage in a library is offered at once
            try
            {
                foreach (var k in _d.Kinds)
                    k.Offered = Reoffer(k.Things.Count > 0 ? k.Things[0].Pool : "", k.Kind) ?? new List<Usage>();
                // Hands every offered usage, new ones included, to the draft through Learn.
                _d.Learn(_d.Kinds.SelectMany(x => x.Offered));
            }
            catch (Exception ex) { Fault.Note("UsageAllocationWindow — the usages were not read again", ex); }
            // Runs whether or not the re-read failed, so the window shows whatever offers now
            // stand.
            Build();
        }

        /// <summary>
        /// Set is cleared explicitly, so the result after Cancel is false however the window got
        /// here.
        /// </summary>
        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) { Set = false; Close(); }

        private void Set_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A second guard behind the disabled button, so Set can never become true for a draft
            // that cannot set.
            if (!_d.CanSet) return;
            Set = true;
            Close();
        }
    }
}
