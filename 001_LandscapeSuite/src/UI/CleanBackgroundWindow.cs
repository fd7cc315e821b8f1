/*
 * Runs a WPF window that sets up the background cleaner and launches it on the active drawing. The
 * left panel holds eight numbered operations and an editable list of layer-mapping rules, and the
 * right panel previews what happens to each layer. Every user edit goes through Changed, which
 * stores the screen in the settings at once and restarts a 350 ms timer whose tick calls Read, so
 * a burst of edits costs one preview. Read turns the controls into an Options through ReadOptions,
 * gets a report from BackgroundCleaner.Preview and rebuilds the right side from it. Loading a
 * profile rebuilds the left panel from the profile, and saving a profile writes out what the
 * controls show; the _loading flag silences Changed and the profile handler while the window sets
 * controls itself. Clean_Click confirms the list of steps, runs the cleaner, and then re-reads the
 * drawing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CleanerProfile = LandscapeSuite.Data.Db.CleanerProfile;
using Options = LandscapeSuite.Drawing.BackgroundCleaner.Options;
using CleanerReport = LandscapeSuite.Drawing.BackgroundCleaner.Report;
using LayerFate = LandscapeSuite.Drawing.BackgroundCleaner.LayerFate;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Clean Background — one work table: the operations of the cleaner down the left,
    /// resolved layer by layer on the right. What is ticked, and the rules below, redraw
    /// that right side, so a rule that catches nothing is seen to catch nothing. The
    /// profile is only storage — the controls are the truth, and the clean reads them;
    /// picking a profile loads it into the controls and saving writes them back.
    /// </summary>
    public partial class CleanBackgroundWindow : Window
    {
        // ---------------------------------------------------------------- left side

        private CheckBox _audit, _junk, _flatten, _units, _map, _grey, _lock, _purge;
        private ComboBox _unitsCombo, _greyCombo;
        private StackPanel _ruleRows;
        private TextBlock _mapWords;
        /// <summary>
        /// _rules is the model behind the rule rows. PaintRules builds rows from it and the text
        /// box handlers write back into it, so Mappings and ReadOptions read this list rather than
        /// the text boxes.
        /// </summary>
        private readonly List<Rule> _rules = new List<Rule>();
        private readonly DispatcherTimer _later;
        /// <summary>
        /// Starts true so that building the left panel in the constructor does not store anything
        /// or schedule a preview. It is set again around profile loads and reloads; while it is
        /// set, Changed and Profile_Changed return at once.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Only the file name of the active document, or null when there is none or reading it
        /// throws; the labels fall back to generic words then.
        /// </summary>
        private string _dwg;
        private CleanerProfile _shown;   // the profile last loaded, to tell a switch from an edit

        /// <summary>One rule: the layers it takes, and the layer they go onto.</summary>
        private sealed class Rule
        {
            /// <summary>
            /// Both start empty for a new row, and the text handlers store them trimmed.
            /// </summary>
            public string Pat = "", Tgt = "";
            public TextBlock Catch;      // how many layers the rule catches, in its row
        }

        public CleanBackgroundWindow()
        {
            InitializeComponent();
            Hn.FitScreen(this);
            // Makes AutoCAD's main window the owner of this window; any failure is swallowed and
            // the window opens unowned.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = AcadApp.MainWindow.Handle; } catch { }

            // One pass for a burst of changes instead of one drawing read per click.
            _later = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            // Stopping first makes the timer one-shot: each Changed restarts it, so only the last
            // edit in a 350 ms quiet spell reaches Read.
            _later.Tick += (s, e) => { _later.Stop(); Read(); };

            try
            {
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                // GetFileName drops the folder, so a drawing at folder\site.dwg is shown as
                // site.dwg.
                if (doc != null) _dwg = System.IO.Path.GetFileName(doc.Name);
            }
            catch { }
            DwgName.Text = _dwg ?? "";
            CleanBtn.Content = "Clean " + (string.IsNullOrEmpty(_dwg) ? "the Drawing" : _dwg) + "…";

            // Restores the last screen from three settings. Mapping counts as on unless the stored
            // flag is exactly "0", so a missing setting turns it on. A missing mappings setting
            // becomes an empty string, which yields no rules.
            BuildLeft(Options.Parse(Db.GetSetting("cleaner_last_options")),
                      Db.GetSetting("cleaner_last_mappings") ?? "",
                      Db.GetSetting("cleaner_last_mapon") != "0");
            // Runs before the SelectionChanged handler is attached and while _loading is still
            // true, so selecting the remembered profile here does not load it over the restored
            // controls.
            ReloadProfiles();
            ProfileCombo.SelectionChanged += Profile_Changed;
            _loading = false;
            // The first preview waits for Loaded, so the right panel and its scroll viewer exist
            // when it draws.
            Loaded += (s, e) => Read();
        }

        // ---------------------------------------------- left: the controls themselves

        /// <summary>The eight operations, numbered like the cleaner runs them, and the
        /// rule table under them. Built again on every profile load.</summary>
        private void BuildLeft(Options o, string mappings, bool mapOn)
        {
            // Every checkbox and combo field is replaced here, so after a profile load the fields
            // point at the new controls.
            LeftPanel.Children.Clear();

            var ops = new StackPanel();
            _audit   = Op(ops, 1, "Audit and Fix Drawing Errors",
                              "AutoCAD's own AUDIT, as its own step (not undone with the rest)", o.Audit, null);
            _junk    = Op(ops, 2, "Remove Zero-Length Lines and Empty Text",
                              "Proxy objects are kept", o.Junk, null);
            _flatten = Op(ops, 3, "Flatten to Z = 0", "Every object in Model", o.FlattenZ, null);

            // Only INSUNITS 6 selects metres (index 1); any other stored value shows millimetres,
            // and ReadOptions turns index 0 back into 4.
            _unitsCombo = Combo(new[] { "mm", "m" }, o.Insunits == 6 ? 1 : 0, 64);
            _units = Op(ops, 4, "Set the Drawing Units to", "The drawing's INSUNITS", o.SetUnits, _unitsCombo);

            // This tick comes from the separate mapOn flag, not from the Options.
            _map     = Op(ops, 5, "Move Layers by the Mapping",
                                  "The rules below; a layer no rule catches stays where it is", mapOn, null);
            // Only colour 253 selects Light Grey; any other stored colour shows as Dark Grey and
            // is read back as 8.
            _greyCombo = Combo(new[] { "8 · Dark Grey", "253 · Light Grey" },
                                o.GreyColor == 253 ? 1 : 0, 130);
            _grey    = Op(ops, 6, "Grey the Background to",
                                  "Suite objects and our layers (the standard's, L-*, LS-*) are never touched",
                                  o.Grey, _greyCombo);
            _lock    = Op(ops, 7, "Lock the Background Layers",
                                  "Our layers, layer 0 and the current layer stay open; LS-B-* is the background's",
                                  o.Lock, null);
            _purge   = Op(ops, 8, "Purge Until Nothing Is Left", "Blocks, layers, linetypes, styles, regapps — last",
                                  o.Purge, null);

            LeftPanel.Children.Add(Hn.Group(this, "What It Does, in This Order", "",
                null, ops));

            // Rules — the ruleset of the cleaner, shown next to the layers.
            _rules.Clear();
            // Each line of the form pattern=target becomes a rule, split at the first '=' and
            // trimmed on both sides. "A-WALL* = BG-WALLS" gives pattern A-WALL* and target
            // BG-WALLS, while a line without '=' or starting with '=' is dropped.
            if (mappings != null)
                foreach (var part in mappings.Split('\n'))
                {
                    var r = part.Trim();
                    int eq = r.IndexOf('=');
                    if (eq > 0) _rules.Add(new Rule { Pat = r.Substring(0, eq).Trim(), Tgt = r.Substring(eq + 1).Trim() });
                }

            var rs = new StackPanel();
            var head = new Grid { Height = 22 };
            // The widths 132, star, 64 and 26 match the rows PaintRules builds, so the headings
            // sit over pattern, target and count; the fourth column holds the remove button and
            // has no heading.
            foreach (double w in new[] { 132.0, 0, 64, 26 })
                head.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = w == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });
            string[] heads = { "Layers Matching", "Move To", "Catches" };
            for (int i = 0; i < 3; i++)
            {
                var t = new TextBlock { Text = heads[i], FontSize = 11, Foreground = Hn.Br(this, "HnInk2"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0),
                    HorizontalAlignment = i == 2 ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left };
                Grid.SetColumn(t, i); head.Children.Add(t);
            }
            rs.Children.Add(new Border { Child = head, Background = Hn.Br(this, "HnHeader"),
                BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) });

            _ruleRows = new StackPanel();
            rs.Children.Add(_ruleRows);

            // A new rule starts empty, so Mappings leaves it out until both sides are filled.
            // Adding a rule does not call Changed.
            var add = Hn.BtnSmall(this, "＋ Add a Rule", () => { _rules.Add(new Rule()); PaintRules(); });
            add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            rs.Children.Add(new Border { Padding = new Thickness(8, 4, 8, 2), Child = add });
            _mapWords = new TextBlock { FontSize = 11, Foreground = Hn.Br(this, "HnInk3"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 2, 8, 7),
                Text = "Wildcards * and ? match any letters. A rule needs the layer it moves to." };
            rs.Children.Add(_mapWords);

            LeftPanel.Children.Add(Hn.Group(this, "Layer Mapping", "", null, rs));
            PaintRules();
        }

        /// <summary>One numbered operation: the check, the words, and what it needs.</summary>
        private CheckBox Op(StackPanel host, int n, string title, string words, bool on, ComboBox extra)
        {
            // The step number is docked on the left, and the checkbox, with its optional combo,
            // fills the rest of the row.
            var row = new DockPanel { MinHeight = 26 };
            var num = Hn.Number(new TextBlock { Text = n.ToString(), Width = 18, FontSize = 11,
                Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(num, Dock.Left);
            row.Children.Add(num);

            var content = new StackPanel { Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center };
            var cb = new CheckBox { IsChecked = on, Content = title, FontSize = 11.5,
                Foreground = Hn.Br(this, on ? "HnInk" : "HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, ToolTip = words };
            // Click fires on user clicks. It recolours the title to match the tick and then stores
            // the screen and schedules a preview through Changed.
            cb.Click += (s, e) =>
            {
                cb.Foreground = Hn.Br(this, cb.IsChecked == true ? "HnInk" : "HnInk2");
                Changed();
            };
            content.Children.Add(cb);
            if (extra != null)
            {
                extra.Margin = new Thickness(8, 0, 0, 0);
                // The handler is attached after Combo has set SelectedIndex, so the initial
                // selection does not call Changed.
                extra.SelectionChanged += (s, e) => Changed();
                content.Children.Add(extra);
            }
            row.Children.Add(content);

            host.Children.Add(new Border { Child = row, BorderBrush = Hn.Br(this, "HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 0, 8, 0) });
            return cb;
        }

        private static ComboBox Combo(string[] items, int sel, double w)
        {
            var cb = new ComboBox { Width = w, Height = 22, VerticalAlignment = VerticalAlignment.Center };
            foreach (var i in items) cb.Items.Add(i);
            cb.SelectedIndex = sel;
            return cb;
        }

        /// <summary>The rule rows — layers matching, moved to, and what the rule catches
        /// in this drawing.</summary>
        private void PaintRules()
        {
            _ruleRows.Children.Clear();
            // Rebuilds every row from _rules. Each rule gets a new Catch block, which is why Read
            // writes its counts into r.Catch after each repaint.
            foreach (var r in _rules.ToArray())
            {
                var row = new Grid { Height = 26 };
                foreach (double w in new[] { 132.0, 0, 64, 26 })
                    row.ColumnDefinitions.Add(new ColumnDefinition
                        { Width = w == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });

                // The hints only appear as tooltips; the boxes start with the rule's own text.
                var pat = Box(r.Pat, "A-WALL*"); pat.Margin = new Thickness(4, 2, 4, 2);
                var tgt = Box(r.Tgt, "BG-WALLS"); tgt.Margin = new Thickness(4, 2, 4, 2);
                r.Catch = new TextBlock { FontSize = 11, Foreground = Hn.Br(this, "HnInk2"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };

                // Edits update the rule in place without rebuilding the rows, so the text box
                // keeps focus. The trimmed text is what RuleTone and Mappings see.
                pat.TextChanged += (s, e) => { r.Pat = (pat.Text ?? "").Trim(); RuleTone(r, tgt); Changed(); };
                tgt.TextChanged += (s, e) => { r.Tgt = (tgt.Text ?? "").Trim(); RuleTone(r, tgt); Changed(); };
                RuleTone(r, tgt);

                // Removing a rule repaints the rows and then calls Changed. The counts of the
                // remaining rules stay blank until the scheduled preview fills them.
                var rm = Hn.RowAct(this, "✕", "Take this rule out", null, () =>
                {
                    _rules.Remove(r);
                    PaintRules();
                    Changed();
                });

                Grid.SetColumn(tgt, 1);
                Grid.SetColumn(r.Catch, 2);
                Grid.SetColumn(rm, 3);
                row.Children.Add(pat);
                row.Children.Add(tgt);
                row.Children.Add(r.Catch);
                row.Children.Add(rm);
                _ruleRows.Children.Add(new Border { Child = row, BorderBrush = Hn.Br(this, "HnRowLine"),
                    BorderThickness = new Thickness(0, 0, 0, 1) });
            }
            // With no rules, a hint row stands in for the empty table.
            if (_rules.Count == 0)
                _ruleRows.Children.Add(Hn.Hint(this, "No rules — every background layer stays where it is."));
        }

        private TextBox Box(string text, string hint)
        {
            return new TextBox { Text = text ?? "", FontFamily = new FontFamily("Consolas"),
                FontSize = 11, VerticalContentAlignment = VerticalAlignment.Center,
                Background = Hn.Br(this, "HnSunken"), Foreground = Hn.Br(this, "HnInk"),
                BorderBrush = Hn.Br(this, "HnEdge"), ToolTip = "For example " + hint };
        }

        private void RuleTone(Rule r, TextBox tgt)
        {
            // A rule is half-filled when it has a pattern but no target. Its target box turns
            // amber and its count reads "needs a layer". A row empty on both sides gets a blank
            // count, and a complete rule leaves its count for Read to fill.
            bool half = r.Pat.Length > 0 && r.Tgt.Length == 0;
            tgt.BorderBrush = Hn.Br(this, half ? "HnAmber" : "HnEdge");
            tgt.ToolTip = half ? "This rule needs the layer it moves to" : "For example BG-WALLS";
            if (r.Catch != null)
            {
                if (r.Pat.Length == 0 || r.Tgt.Length == 0)
                { r.Catch.Text = half ? "needs a layer" : ""; r.Catch.Foreground = Hn.Br(this, "HnAmber"); }
            }
        }

        /// <summary>The rules as the cleaner reads them: one "pattern=layer" per line,
        /// half-filled rows left out.</summary>
        private string Mappings()
        {
            var lines = new List<string>();
            // A rule is written only when both sides are non-empty and neither contains '=',
            // because '=' separates pattern from layer on each line. Rules A*→BG-A and B*→(empty)
            // give just "A*=BG-A".
            foreach (var r in _rules)
                if (r.Pat.Length > 0 && r.Tgt.Length > 0 && r.Pat.IndexOf('=') < 0 && r.Tgt.IndexOf('=') < 0)
                    lines.Add(r.Pat + "=" + r.Tgt);
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>The operations as the controls show them — the truth the clean reads,
        /// whatever a profile said about them a moment ago.</summary>
        private Options ReadOptions()
        {
            // Index 1 of the combos means metres (INSUNITS 6) and colour 253, index 0 means
            // millimetres (4) and colour 8. Mappings is empty when step 5 is unticked, and the
            // preview and the clean both read an empty value as no moves.
            return new Options
            {
                Audit    = _audit.IsChecked == true,
                Purge    = _purge.IsChecked == true,
                Junk     = _junk.IsChecked == true,
                FlattenZ = _flatten.IsChecked == true,
                SetUnits = _units.IsChecked == true,
                Insunits = _unitsCombo.SelectedIndex == 1 ? 6 : 4,
                Grey     = _grey.IsChecked == true,
                GreyColor = _greyCombo.SelectedIndex == 1 ? 253 : 8,
                Lock     = _lock.IsChecked == true,
                Mappings = _map.IsChecked == true ? Mappings() : ""
            };
        }

        // ------------------------------------------------------ the screen's own store

        /// <summary>What is on screen is the last memory — switching tools and coming back
        /// finds it as it was, and the next clean runs it as it was.</summary>
        private void Persist()
        {
            // The options hold the mappings only while step 5 is ticked, so the rules and the tick
            // are also stored on their own. Unticking mapping therefore keeps the rules for the
            // next session. A failing store is noted and otherwise ignored.
            try
            {
                var o = ReadOptions();
                Db.SetSetting("cleaner_last_options", o.Serialize());
                Db.SetSetting("cleaner_last_mappings", Mappings());
                Db.SetSetting("cleaner_last_mapon", _map.IsChecked == true ? "1" : "0");
            }
            catch (Exception ex) { Fault.Note("CleanBackgroundWindow — the ticks were not remembered", ex); }
        }

        private void Changed()
        {
            // While _loading is set nothing is stored or previewed. Otherwise the screen is stored
            // at once, and the preview is pushed back by restarting the timer.
            if (_loading) return;
            Persist();
            _later.Stop();
            _later.Start();
        }

        // ------------------------------------------------------ right side: what changes

        /// <summary>Read the open drawing — no write — and resolve every layer through the
        /// controls as they stand. The drawing is the source of truth; what is shown is its
        /// own resolution, redrawn whenever a tick or a rule moves.</summary>
        private void Read()
        {
            var opt = ReadOptions();
            CleanerReport r;
            // A thrown preview becomes a report that carries the message, so the failure branch
            // below handles it like any report that is not Ok.
            try { r = LandscapeSuite.Drawing.BackgroundCleaner.Preview(opt); }
            catch (Exception ex) { Fault.Note("CleanBackgroundWindow preview", ex); r = new CleanerReport { Error = ex.Message }; }

            // The scroll position is taken before the panel is cleared and restored at the end, so
            // each redraw keeps the list where the user left it.
            double keep = RightScroll.VerticalOffset;
            RightPanel.Children.Clear();

            if (!r.Ok)
            {
                RightPanel.Children.Add(Hn.Warn(this, "The drawing could not be read: " + r.Error, "amber", null, null));
                Say("Not read — " + r.Error, true);
                return;
            }

            // What each complete rule catches, as the preview counted it.
            int rn = 0;
            // Hit counts are keyed by the rule's position among the complete rules, so rn advances
            // only for rules with both sides filled. With rules A (complete), B (no target) and C
            // (complete), A reads key 0 and C reads key 1. A missing key leaves caught at 0.
            foreach (var rule in _rules)
            {
                if (rule.Catch == null || rule.Pat.Length == 0 || rule.Tgt.Length == 0) continue;
                int caught; r.RuleHits.TryGetValue(rn++, out caught);
                // With mapping unticked each complete rule shows "off"; a rule that catches
                // nothing while mapping is on turns amber.
                rule.Catch.Text = _map.IsChecked == true ? caught + " layer" + (caught == 1 ? "" : "s") : "off";
                rule.Catch.Foreground = Hn.Br(this, caught == 0 && _map.IsChecked == true ? "HnAmber" : "HnInk2");
            }

            // Tally first: how many things are moving, onto how many layers.
            var lt = Hn.Table(this, 150);
            // moved counts layers with a target, moving sums their objects, and into counts
            // distinct targets ignoring case. Two layers with 10 and 5 objects, both moving onto
            // BG-WALLS, read "2 layers onto 1 (15 objects)". unruled counts plain or current
            // layers with no target, and only while mappings are in force.
            int moved = 0, moving = 0;
            var into = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int unruled = 0;
            foreach (var fate in r.Layers)
            {
                if (fate.Target != null) { moved++; moving += fate.Objects; into.Add(fate.Target); }
                else if (fate.Kind == "" || fate.Kind == "current")
                { if (opt.Mappings.Length > 0) unruled++; }
            }
            if (opt.Audit) Hn.Row(this, lt, "Audited", "AutoCAD's AUDIT first, as its own step");
            if (opt.Junk) Hn.Row(this, lt, "Removed", r.ZeroLen + " zero-length line" + (r.ZeroLen == 1 ? "" : "s")
                + " · " + r.EmptyText + " empty text" + (r.EmptyText == 1 ? "" : "s"));
            // Proxy objects are listed whenever the report finds any, even if Junk is unticked.
            if (r.Proxies > 0) Hn.Row(this, lt, "Kept", r.Proxies + " proxy object" + (r.Proxies == 1 ? "" : "s")
                + " — their program is not on this machine", true);
            if (opt.FlattenZ) Hn.Row(this, lt, "Flattened", "Every object in Model to Z = 0");
            if (opt.SetUnits) Hn.Row(this, lt, "Units", "Set to " + (opt.Insunits == 6 ? "m" : "mm"));
            if (opt.Mappings.Length > 0)
                Hn.Row(this, lt, "Moved", moved == 0 ? "No layer is caught by a rule"
                    : moved + " layer" + (moved == 1 ? "" : "s") + " onto " + into.Count + " (" + moving.ToString("N0") + " objects)",
                    false, moved == 0 ? "amber" : null);
            if (opt.Grey || opt.Lock)
                Hn.Row(this, lt, opt.Grey && opt.Lock ? "Greyed and Locked" : opt.Grey ? "Greyed" : "Locked",
                    "Every layer but ours (the standard's, L-*, LS-*), layer 0" + (opt.Lock ? " and the current one" : "")
                    + (opt.Grey ? " · colour " + opt.GreyColor : ""));
            if (opt.Purge) Hn.Row(this, lt, "Purged", "Whatever is left unused, last");
            // If no step added a row, a single Nothing row says the clean would change nothing.
            if (lt.RowDefinitions.Count == 0) Hn.Row(this, lt, "Nothing", "Nothing is ticked — the clean would change nothing");
            RightPanel.Children.Add(Hn.Group(this,
                "What Will Change in " + (string.IsNullOrEmpty(_dwg) ? "This Drawing" : _dwg), "read just now", null, lt));

            var t = new StackPanel();
            var head = new Grid { Height = 22 };
            foreach (double w in new[] { 150.0, 64, 0 })
                head.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = w == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });
            string[] heads = { "Layer", "Objects", "What Happens to It" };
            for (int i = 0; i < 3; i++)
            {
                var h = new TextBlock { Text = heads[i], FontSize = 11, Foreground = Hn.Br(this, "HnInk2"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0),
                    HorizontalAlignment = i == 1 ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left };
                Grid.SetColumn(h, i); head.Children.Add(h);
            }
            t.Children.Add(new Border { Child = head, Background = Hn.Br(this, "HnHeader"),
                BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) });

            // Sorting a copy leaves the report's own list in its original order.
            var layers = new List<LayerFate>(r.Layers);
            // Sorts by Rank and then by name, ignoring case. Uncaught layers come first, then
            // moved ones, then the rest, and suite layers come last.
            layers.Sort((a, b) =>
            {
                int ra = Rank(a, opt), rb = Rank(b, opt);
                return ra != rb ? ra.CompareTo(rb)
                                : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            foreach (var l in layers)
            {
                string tone;
                // Fate returns the row's wording and sets the tone its text is drawn in.
                string act = Fate(l, opt, out tone);
                var row = new Grid { Height = 22 };
                foreach (double w in new[] { 150.0, 64, 0 })
                    row.ColumnDefinitions.Add(new ColumnDefinition
                        { Width = w == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });

                // A layer whose fate is amber also gets its name in amber, so uncaught layers
                // stand out at the top.
                var nm = new TextBlock { Text = l.Name, FontFamily = new FontFamily("Consolas"), FontSize = 11,
                    Foreground = Hn.Br(this, tone == "HnAmber" ? "HnAmber" : "HnInk"), VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = l.Name };
                var nc = Hn.Number(new TextBlock { Text = l.Objects.ToString("N0"), FontSize = 11,
                    Foreground = Hn.Br(this, "HnInk2"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
                var dt = new TextBlock { Text = act, FontSize = 11.5, Foreground = Hn.Br(this, tone),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = act };
                Grid.SetColumn(nc, 1);
                Grid.SetColumn(dt, 2);
                row.Children.Add(nm);
                row.Children.Add(nc);
                row.Children.Add(dt);
                t.Children.Add(new Border { Child = row, BorderBrush = Hn.Br(this, "HnRowLine"),
                    BorderThickness = new Thickness(0, 0, 0, 1) });
            }
            RightPanel.Children.Add(Hn.Group(this, "Layers",
                r.Layers.Count + (unruled > 0 ? " · " + unruled + " with no rule" : ""),
                unruled > 0 ? "amber" : null, t));

            RightScroll.ScrollToVerticalOffset(keep);
            // The footer either counts the uncaught layers in amber, with singular or plural
            // wording, or says that nothing has changed yet.
            Say(unruled > 0
                ? unruled + " layer" + (unruled == 1 ? "" : "s") + " no rule catches — add a rule, or leave "
                  + (unruled == 1 ? "it" : "them") + " where " + (unruled == 1 ? "it is" : "they are")
                : "Nothing changed yet · the right side follows every tick and rule", unruled > 0);
        }

        /// <summary>Action first, the untouched last — the layer list shows the action on top.</summary>
        private static int Rank(LayerFate l, Options o)
        {
            // Rank 0 is a plain or current layer with no target while mappings are in force; with
            // mappings off such a layer falls through to 2. Any layer with a target is 1, suite
            // layers are 3, and everything else is 2.
            if (l.Target == null) { if (l.Kind == "" || l.Kind == "current") { if (o.Mappings.Length > 0) return 0; } }
            if (l.Target != null) return 1;   // a rule takes it
            if (l.Kind == "suite") return 3;
            return 2;
        }

        /// <summary>What the clean does to one layer, with the tick state applied — so
        /// unticking Lock rewrites the lines that said Locked.</summary>
        private static string Fate(LayerFate l, Options o, out string tone)
        {
            tone = "HnInk";
            // Suite layers are settled first, so no tick changes their line.
            if (l.Kind == "suite") { tone = "HnInk3"; return "Suite layer · untouched"; }
            var more = new List<string>();
            if (o.Grey) more.Add("greyed");
            // goes marks plain layers and layers a rule moves. A current layer is listed as locked
            // only when a rule moves it, and other kinds with no target are never listed as
            // locked.
            bool goes = l.Kind == "" || l.Target != null;
            if (o.Lock && goes) { if (l.Kind != "current" || l.Target != null) more.Add("locked"); }
            string tail = more.Count > 0 ? " · " + string.Join(" · ", more.ToArray()) : "";
            // A default-kind layer returns here, before the target check, so it reads "Stays
            // open", with greyed added only when Grey is ticked.
            if (l.Kind == "default") { tone = "HnInk2"; return "Stays open" + (o.Grey ? " · greyed" : ""); }
            if (l.Target != null) return "→ " + l.Target + tail;
            // While mappings are in force, any remaining layer with no target is amber, the
            // current layer included. The current layer gets its own wording only when mappings
            // are off.
            if (o.Mappings.Length > 0) { tone = "HnAmber"; return "No rule catches it · stays where it is" + tail; }
            if (l.Kind == "current") { tone = "HnInk2"; return "The current layer · stays open" + (o.Grey ? " · greyed" : ""); }
            tone = "HnInk2"; return "Stays where it is" + tail;
        }

        /// <summary>
        /// Sets the footer text and the colour of its dot: amber for warnings, otherwise the ok
        /// colour.
        /// </summary>
        public void Say(string text, bool amber)
        {
            FootLine.Text = text;
            FootDot.Fill = Hn.Br(this, amber ? "HnAmber" : "HnOk");
        }

        // ---------------------------------------------------------------- profiles

        private void ReloadProfiles()
        {
            try
            {
                // Binds the stored profiles to the combo and selects the one named in
                // cleaner_last_profile, matched exactly, also making it _shown. Callers hold
                // _loading so that this selection does not load the profile into the controls.
                var list = Db.GetCleanerProfiles();
                ProfileCombo.ItemsSource = list;
                string last = Db.GetSetting("cleaner_last_profile");
                if (!string.IsNullOrEmpty(last))
                    foreach (var p in list)
                        if (p.Name == last) { ProfileCombo.SelectedItem = p; _shown = p; break; }
            }
            catch (Exception ex) { Fault.Note("CleanBackgroundWindow — the profiles were not read", ex); }
        }

        /// <summary>Whether the screen shows this profile as it was saved, so picking
        /// another one over unsaved work can ask first.</summary>
        private bool ScreenIs(CleanerProfile p)
        {
            // A null profile never matches. The profile's mappings, with carriage returns removed
            // and trimmed, must equal the rules on screen exactly. The options must serialize
            // identically, unless the profile stores none, in which case any ticks match.
            if (p == null) return false;
            var o = ReadOptions();
            return string.Equals((p.Mappings ?? "").Replace("\r", "").Trim(), Mappings().Trim(), StringComparison.Ordinal)
                && (string.IsNullOrEmpty(p.Options) || p.Options == o.Serialize());
        }

        private void Profile_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            var p = ProfileCombo.SelectedItem as CleanerProfile;
            if (p == null) return;
            // Asks only when the screen has rules and matches neither the last loaded profile nor
            // the picked one. Declining puts the previous selection back under _loading, so this
            // handler does not run again for it.
            if (Mappings().Length > 0 && !ScreenIs(_shown) && !ScreenIs(p)
                && !Ask.Act(this, "Use the Profile", "Replace what is on screen with the profile \"" + p.Name + "\"?",
                    "Its ticked operations and its rules take the place of the ones shown now.", "Use " + p.Name, "Keep What Is Shown",
                    "What is shown now is not kept unless you save it as a profile first."))
            { _loading = true; ProfileCombo.SelectedItem = _shown; _loading = false; return; }
            _loading = true;
            // A profile with no stored options keeps the current ticks, and loading a profile
            // always ticks mapping on.
            var o = string.IsNullOrEmpty(p.Options) ? ReadOptions() : Options.Parse(p.Options);
            // Rebuilding under _loading keeps the new controls from storing or previewing one by
            // one; Persist and Read then run once for the whole profile.
            BuildLeft(o, p.Mappings ?? "", true);
            _loading = false;
            _shown = p;
            try { Db.SetSetting("cleaner_last_profile", p.Name); }
            catch (Exception ex) { Fault.Note("CleanBackgroundWindow — the profile was not remembered", ex); }
            Persist();
            Read();
            Say("The profile \"" + p.Name + "\" is on screen", false);
        }

        private void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            // Prefills the name of the profile on screen, so saving again under that name leads to
            // the replace question.
            ProfileName.Text = _shown != null ? _shown.Name : "";
            NamePop.IsOpen = true;
            ProfileName.Focus();
            ProfileName.SelectAll();
        }

        private void NameSave_Click(object sender, RoutedEventArgs e)
        {
            string name = (ProfileName.Text ?? "").Trim();
            if (name.Length == 0) { Say("Give the profile a name first", true); return; }
            CleanerProfile existing = null;
            // Names match exactly, case included. If the profiles cannot be read, the save goes
            // ahead as if the name were new.
            try { foreach (var p in Db.GetCleanerProfiles()) if (string.Equals(p.Name, name, StringComparison.Ordinal)) { existing = p; break; } }
            catch { }
            // The popup closes before the replace question, so declining leaves no popup open.
            NamePop.IsOpen = false;
            if (existing != null && !Ask.Act(this, "Replace the Profile", "Replace the profile \"" + name + "\"?",
                "Its rules and its ticked operations are overwritten by what is on screen now. To keep both, keep it and type a different name.", "Replace " + name, "Keep It", "The old ones cannot be recovered from here."))
                return;
            try
            {
                var o = ReadOptions();
                // Saves what the controls show: the rules from Mappings whatever the mapping tick,
                // and options whose own mappings are empty when step 5 is unticked.
                Db.SaveCleanerProfile(name, Mappings(), o.Serialize());
                Db.SetSetting("cleaner_last_profile", name);
                // ReloadProfiles reselects the saved profile by name and makes it _shown; _loading
                // keeps that selection from reloading the controls.
                _loading = true;
                ReloadProfiles();
                _loading = false;
                Say("Profile \"" + name + "\" " + (existing != null ? "replaced" : "saved"), false);
            }
            catch (Exception ex) { Fault.Note("CleanBackgroundWindow — the profile was not saved", ex); Say("Not saved — " + ex.Message, true); }
        }

        // ------------------------------------------------------------------ do it

        private void Clean_Click(object sender, RoutedEventArgs e)
        {
            var opt = ReadOptions();
            // Remember this exact screen first.
            Persist();
            var what = new List<string>();
            if (opt.Audit) what.Add("· AUDIT and fix drawing errors");
            if (opt.Junk) what.Add("· ERASE zero-length lines and empty text (proxy objects are kept)");
            if (opt.FlattenZ) what.Add("· FLATTEN every object in Model to Z = 0");
            if (opt.SetUnits) what.Add("· SET the drawing units to " + (opt.Insunits == 6 ? "m" : "mm"));
            int rules = 0;
            // Counts the lines that hold '=' after their first character. Mappings writes one
            // complete rule per line, so this is the number of rules that will run, and it is zero
            // when mapping is unticked.
            foreach (var line in (opt.Mappings ?? "").Split('\n')) if (line.IndexOf('=') > 0) rules++;
            if (rules > 0) what.Add("· MOVE layers onto others — " + rules + " rule" + (rules == 1 ? "" : "s"));
            if (opt.Grey) what.Add("· GREY the background to colour " + opt.GreyColor
                + " (suite objects and our layers untouched: the standard's, L-*, LS-*)");
            if (opt.Lock) what.Add("· LOCK the background layers");
            if (opt.Purge) what.Add("· PURGE until nothing is left");
            // With nothing to do, the confirmation is skipped and the cleaner never runs; a ticked
            // mapping with no complete rules adds no step.
            if (what.Count == 0) { Say("Nothing is ticked — nothing to do", true); return; }

            if (!Ask.Act(this, "Clean the Drawing",
                "Clean " + (string.IsNullOrEmpty(_dwg) ? "the active drawing" : "\"" + _dwg + "\"") + "?",
                "This changes the drawing itself:\n" + string.Join("\n", what.ToArray()),
                "Clean It", "Leave It",
                "AUDIT runs as its own step; everything after it reverts with a single Ctrl+Z."))
                return;

            Say("Cleaning…", false);
            // Run reports through a callback. BeginInvoke carries the report onto the window's
            // dispatcher before any control is touched.
            LandscapeSuite.Drawing.BackgroundCleaner.Run(opt, rep =>
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // The footer turns amber on failure, or when the report has steps that were
                    // not done.
                    Say(rep.Ok ? "Cleaned — " + rep.Text(false).Replace("\n", " · ")
                               : "Not cleaned — " + rep.Error,
                        !rep.Ok || rep.NotDone > 0);
                    // Re-read what is left, so the window tells the truth about the drawing.
                    if (rep.Ok)
                    {
                        try
                        {
                            // Read writes its own footer message, so the cleaned summary is put
                            // back into FootLine after it; the dot keeps the colour Read chose.
                            Read();
                            FootLine.Text = "Cleaned — " + rep.Text(false).Replace("\n", " · ");
                        }
                        catch (Exception ex) { Fault.Note("CleanBackgroundWindow re-read", ex); }
                    }
                })));
        }

        /// <summary>
        /// Closes the window. The screen was already stored by Changed, so nothing is lost on
        /// closing.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
