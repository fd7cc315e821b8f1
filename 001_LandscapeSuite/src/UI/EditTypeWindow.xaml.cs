/*
 * Edits one car park type in a modeless window and writes it back to the project. The constructor
 * keeps two copies of the type: `_before`, the baseline, and `_t`, the working copy. It also reads
 * the code profile, the project's pavings and the counts of pieces per type, then calls Build.
 * Build recreates every control from those fields: the section and plan pictures on the left, and
 * on the right the bay groups or the island groups, then Used By, then the footer. Each control's
 * handler writes into `_t` and calls Changed, which notes the group to light and runs Build again.
 * The footer compares `_t` with `_before` to list the changes and to word and enable Save, which
 * copies `_t` and saves and redraws it inside one named act.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Walkways;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.UI
{
    /// <summary>Car Parks ▸ Edit Type: every one of a type's properties —
    /// for a bay its paving and border, lines, symbol or word, wheel stop
    /// and side zone; for an island its kerb, fill and the path inside its
    /// strips — beside two pictures: the section and the plan. Save writes
    /// the type to the project and redraws every piece of it in one act.</summary>
    public partial class EditTypeWindow
    {
        /// <summary>Opens the window on a copy of the type, owned by
        /// AutoCAD's main window.</summary>
        public static EditTypeWindow Open(CarParkType type, System.Action onSaved)
        {
            // A null type opens nothing, and the caller gets null back instead of a window.
            if (type == null) return null;
            var win = new EditTypeWindow(type, onSaved);
            // Owning the window to the host's main window keeps it tied to that window; if this
            // throws, the exception is swallowed and the window opens unowned.
            try { new System.Windows.Interop.WindowInteropHelper(win).Owner
                = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
            catch { }
            // Show, not ShowDialog, so Open returns at once; the caller hears of a save or a
            // duplicate only through onSaved.
            win.Show();
            return win;
        }
        /// <summary>The type as it was opened: the footer names what was
        /// changed against it.</summary>
        private CarParkType _before;
        /// <summary>
        /// The working copy that every handler mutates; Save writes a further copy of it, and
        /// Cancel simply drops it.
        /// </summary>
        private CarParkType _t;
        /// <summary>
        /// Invoked after a Duplicate and inside the Save act; an exception from it is caught and
        /// noted, not rethrown.
        /// </summary>
        private readonly System.Action _onSaved;
        private readonly TypeUnits _u;        // the drawing's unit, as the boxes show and read lengths
        /// <summary>
        /// Gives the defaults read here by key (ws_off, acc_zone, walk_bumper) and the bay size for
        /// the plans; a new default profile stands in when Resolve throws.
        /// </summary>
        private CarParkProfile _profile;
        /// <summary>
        /// The pool PavingOf searches by key first; PickPaving and PickStop append any picked item
        /// whose key is not yet in it, so the next Build finds it without a database read.
        /// </summary>
        private List<BorderItem> _pavings;
        /// <summary>
        /// Outer key: the place name shown in Used By as "n in key"; inner map: type id to the
        /// number of pieces drawn there.
        /// </summary>
        private Dictionary<string, Dictionary<string, int>> _counts;
        private string _renamedFrom;          // the name before a rename, for the footer
        /// <summary>
        /// Rows and side zones found by ZoneFacts, only for the accessible type; for any other type
        /// both stay 0, so the footer's zone wording never applies.
        /// </summary>
        private int _zoneRows;
        private int _zoneCount;
        /// <summary>
        /// Lets the Surface row stay open with its picker while `_t.Surface` is still empty;
        /// choosing None clears it.
        /// </summary>
        private bool _surfaceOpen;            // Surface set to Paving before a paving is chosen
        /// <summary>
        /// Handed to CountsOfActive; BuildPaving only asks whether the type's id is in it, and only
        /// then offers the On a Bend choice for the border.
        /// </summary>
        private readonly HashSet<string> _fanned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Every field Build reads (`_u`, `_profile`, `_pavings`, `_counts`, the zone facts) is set
        /// before Build is called on the constructor's last line.
        /// </summary>
        public EditTypeWindow(CarParkType type, System.Action onSaved)
        {
            InitializeComponent();
            Hn.FitScreen(this);
            // Two separate copies: edits to `_t` touch neither the baseline nor the caller's own
            // object.
            _before = type.Copy();
            _t = type.Copy();
            _onSaved = onSaved;
            _u = TypeUnits.OfActive();
            // Resolve's out value is discarded; any exception falls back to a default profile so
            // the window still opens.
            try { _profile = CarParkProfile.Resolve(out _); }
            catch { _profile = new CarParkProfile(); }
            try { _pavings = CarParkDress.Pavings(); }
            catch { _pavings = new List<BorderItem>(); }
            // Counts are read once per window; they are not refreshed after a Save, because the
            // window then closes.
            _counts = TypeUnits.CountsOfActive(_fanned);
            // The accessible type: how many rows and side zones are drawn,
            // so the footer can say what a change to the zone would touch.
            if (type.Id == "cpt-bay-accessible")
                try
                {
                    // With no active document the zone counts are left at 0 and the zone-specific
                    // footer wording is skipped.
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                        CarParkTypeApply.ZoneFacts(doc.Database, out _zoneRows, out _zoneCount);
                }
                catch (System.Exception e) { Fault.Note("EditTypeWindow — the side zones were not counted", e); }
            // A profile with no name is shown as "Default".
            ProfileText.Text = "Code Profile · " + (_profile.Name ?? "Default");
            UnitFact.Text = _u.Fact;
            Build();
        }

        /// <summary>
        /// Formats a millimetre length in the drawing's unit; it is passed as a delegate to the
        /// CarParkType and TypePictures helpers so every label shares one format.
        /// </summary>
        private string Len(double mm) => _u.Len(mm);

        /// <summary>
        /// n == 1 gives the singular and any other n the plural, so Noun(0) gives "Bays" or
        /// "Islands".
        /// </summary>
        private string Noun(int n) => _t.IsIsland ? (n == 1 ? "Island" : "Islands") : (n == 1 ? "Bay" : "Bays");

        /// <summary>
        /// Sums this type's count over every place and skips zeros. For example, counts {A: {id:
        /// 3}, B: {id: 2}} give 5 and "3 in A · 2 in B". With no entries the result is 0 and "none
        /// in this drawing".
        /// </summary>
        private int UsedBy(out string where)
        {
            int total = 0; var bits = new List<string>();
            foreach (var c in _counts)
                if (c.Value.TryGetValue(_t.Id, out int n) && n != 0)
                { total += n; bits.Add(n + " in " + c.Key); }
            where = bits.Count == 0 ? "none in this drawing" : string.Join(" · ", bits);
            return total;
        }
        /// <summary>
        /// A full rebuild: BuildPictures clears the left side and this method clears the right, so
        /// every control is new after each change and keeps no state of its own.
        /// </summary>
        private void Build()
        {
            // For an island with Fill "Planting" the title reads "Edit Type · Planting Island";
            // with an empty Fill it reads "Edit Type · Island".
            Title = "Edit Type · " + (_t.IsIsland ? (string.IsNullOrEmpty(_t.Fill) ? "" : _t.Fill + " ") + "Island" : "Parking Bay");
            NameText.Text = _t.Name + " · " + CarParkTypes.SizeOf(_t, _profile, Len);
            BuildPictures();
            RightHost.Children.Clear();
            if (_t.IsIsland) BuildIsland(); else BuildBay();
            int used = UsedBy(out var where);
            // Used By is added after the type's own groups, so it sits at the bottom; its hint
            // depends on whether any piece of the type is drawn.
            RightHost.Children.Add(Hn.Group(this, "Used By", where, null,
                Hn.Hint(this, used == 0
                    ? "No " + Noun(2).ToLowerInvariant() + " of this type are drawn here yet: Save keeps the type for the next car park."
                    : "Every " + _t.Name + " " + Noun(1).ToLowerInvariant()
                      + " here. Want a change in some only? Duplicate first, then give the copy to those with Bay Types.")));
            // The count from UsedBy is passed on, so the footer and the Used By group show the
            // same number.
            Foot(used);
        }

        /// <summary>The footer: the changed values and what a Save does
        /// with them; Save is enabled only once something has changed.</summary>
        private void Foot(int used)
        {
            // One described line per changed value, with lengths formatted through Len; an empty
            // list means the type matches the baseline.
            var changes = _t.Changes(_before, Len);
            // A rename is listed first; `_renamedFrom` holds the name from before the first rename
            // in this window.
            if (_renamedFrom != null) changes.Insert(0, "Name: " + _renamedFrom + " → " + _t.Name);
            bool changed = changes.Count > 0;
            StateDot.Fill = Hn.Br(this, changed ? "HnAmber" : "HnOk");
            // Only the results "move" and "look" are acted on below; any other value falls through
            // to the plain redraw wording.
            string zc = CarParkType.ZoneChange(_before, _t);
            // The `changed` guard matters: All over an empty list is true, so without it an
            // unchanged type would count as zone-only.
            bool onlyZone = changed && changes.All(c => c.StartsWith("Side Zone", StringComparison.Ordinal));
            bool moves = zc == "move" && _zoneRows > 0;                                   // the zones are drawn: the bays beside them stand again
            bool looksAlike = zc == "look" && onlyZone && _zoneCount > 0;                 // only the zones' look changed: redrawn where they are
            // For example, zc "move" with 2 drawn rows gives " · the bays beside the zones move: 2
            // rows to lay again."; a plain change to a bay type used 3 times gives " · 3 bays to
            // redraw."; an unused type gives ".".
            string what = moves
                ? " · the bays beside the zones move: " + _zoneRows + (_zoneRows == 1 ? " row" : " rows") + " to lay again."
                : looksAlike ? " · " + _zoneCount + (_zoneCount == 1 ? " zone" : " zones") + " to redraw in place."
                : used > 0 ? " · " + used + " " + Noun(used).ToLowerInvariant() + " to redraw." : ".";
            // When nothing has changed, the footer states the usage instead, for example "Standard
            // is used by 4 bays in this drawing."
            FootLine.Text = changed ? string.Join(" · ", changes) + what
                : _t.Name + " is used by " + used + " " + Noun(used).ToLowerInvariant() + " in this drawing.";
            // the line can be long: it shows whole in a hover.
            FootLine.ToolTip = FootLine.Text;
            // SaveWord receives an empty zone change when nothing has changed, so the
            // zone-specific labels cannot appear on a disabled button.
            SaveBtn.Content = CarParkType.SaveWord(changed ? zc : "", onlyZone, _zoneRows, _zoneCount, used,
                Noun(1), Noun(2));
            // This check runs after the label and footer are set, so a changed path overrides both
            // of them.
            if (changed && CarParkTypeApply.PathChanged(_before, _t))
            {
                SaveBtn.Content = "Save · Re-Lays Its Car Parks";       // a changed path lays its car parks again
                FootLine.Text = string.Join(" · ", changes) + " · every car park whose strips are of this type is laid again (the strips at the width the path asks).";
                FootLine.ToolTip = FootLine.Text;
            }
            // Save stays disabled until Changes or a rename yields at least one line.
            SaveBtn.IsEnabled = changed;
            SaveBtn.ToolTip = !changed ? "Nothing changed yet"
                : moves
                  ? "Writes the type to the project and lays the rows with accessible bays again in one act (the bays move to the new zones) — one Ctrl+Z takes it back"
                  : looksAlike
                    ? "Writes the type to the project and redraws the side zones where they are in one act — one Ctrl+Z takes it back"
                    : "Writes the type to the project and redraws every piece of it in one act — one Ctrl+Z takes it back";
            // Without ShowOnDisabled, WPF shows no tooltip on a disabled button, and "Nothing
            // changed yet" would never appear.
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(SaveBtn, true);
        }
        /// <summary>The group last changed: its group and the picture
        /// where the change shows are lit.</summary>
        private string _lit = "";            // "Lines" · "Stop" · "Kerb" … — the group last changed
        /// <summary>
        /// Every handler calls this after writing to `_t`; the rebuild is what makes the new value
        /// show everywhere, including the footer and the pictures.
        /// </summary>
        private void Changed(string group) { _lit = group; Build(); }

        /// <summary>
        /// A missing or null value maps to 0, so an unknown stored value selects the first segment;
        /// for example, Index({"None","Head","Around"}, null) gives 0.
        /// </summary>
        private static int Index(string[] a, string v) { int i = System.Array.IndexOf(a, v); return i < 0 ? 0 : i; }

        private System.Windows.Controls.Grid Table() => Hn.Table(this, 120);

        /// <summary>
        /// Adds a 6-pixel gap below a group so stacked groups do not touch.
        /// </summary>
        private UIElement Pad(UIElement e) => new System.Windows.Controls.Border
        { Margin = new Thickness(0, 0, 0, 6), Child = e };

        /// <summary>A length box in the drawing's unit: typed as written,
        /// committed on Enter or when the box is left; the drawing's own format
        /// shows back, with its unit at the right.</summary>
        private UIElement LenBox(double mm, System.Action<double> set, double min, double max)
        {
            // A box 70 pixels wide, followed by the drawing's unit name in dimmer ink.
            var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // `mm` is captured as it was at build time; because each commit rebuilds the window,
            // it matches the stored value while this box exists.
            var box = Hn.Box(this, _u.Num(mm), null); box.Width = 70;
            Hn.NumericOnly(box);
            // The value is committed only on Enter or when focus leaves the box; typing alone
            // changes nothing in `_t`.
            System.Action commit = () =>
            {
                // Unparsable text is replaced by the current value, and nothing is set.
                if (!_u.TryParse(box.Text, out double v)) { box.Text = _u.Num(mm); return; }
                // The value is clamped, not rejected: with bounds 50 to 300 mm, typing 500 mm
                // stores 300.
                v = Math.Max(min, Math.Min(max, v));
                // A value within 0.01 mm of the current one counts as no edit, so leaving an
                // untouched box does not trigger a rebuild.
                if (Math.Abs(v - mm) < 0.01) { box.Text = _u.Num(mm); return; }
                set(v);
            };
            box.LostKeyboardFocus += (s, e) => commit();
            // Enter is marked handled so the key does not travel on to other controls in the
            // window.
            box.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { commit(); e.Handled = true; } };
            row.Children.Add(box);
            row.Children.Add(new System.Windows.Controls.TextBlock
            { Text = _u.Unit, FontSize = 11, Foreground = Hn.Br(this, "HnInk3"),
              VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
            return row;
        }

        /// <summary>A project paving as it stands in a Pick cell: its own
        /// thumbnail and its size, or the words when none is chosen.</summary>
        private UIElement PickCell(string name, string empty, System.Action change,
            BorderItem it = null, string sub = null)
        {
            // The Change… button is docked right; the remaining space shows either the item's
            // thumbnail and two text lines or one line of text.
            var dock = new System.Windows.Controls.DockPanel { LastChildFill = true };
            var btn = Hn.BtnSmall(this, "Change…", change);
            btn.ToolTip = "pick from the project's items (Project Items): the item and its variant, as their pictures";
            System.Windows.Controls.DockPanel.SetDock(btn, System.Windows.Controls.Dock.Right);
            dock.Children.Add(btn);
            // Both are needed for the rich cell: a found item and a stored name. Otherwise the
            // plain line shows the name, or the placeholder in dimmer ink.
            if (it != null && !string.IsNullOrEmpty(name))
            {
                var shot = new System.Windows.Controls.Border
                { Width = 30, Height = 30, Margin = new Thickness(0, 0, 6, 0), Background = Hn.Br(this, "HnShot"),
                  BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1) };
                try
                {
                    // A missing or nonexistent thumbnail file leaves the 30-pixel frame empty; any
                    // exception is noted and the cell still shows.
                    string png = LandscapeSuite.Core.ThumbnailService.OverlayThumbCached(it.BlockId, it.VariantKey);
                    if (!string.IsNullOrEmpty(png) && System.IO.File.Exists(png))
                    {
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        // OnLoad caching reads the whole image at EndInit, so the bitmap does not
                        // keep the file open afterwards.
                        bmp.BeginInit(); bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        // The Uri is built absolute from the full path, because a relative file
                        // path would not resolve here.
                        bmp.UriSource = new System.Uri(System.IO.Path.GetFullPath(png), System.UriKind.Absolute); bmp.EndInit();
                        shot.Child = new System.Windows.Controls.Image { Source = bmp, Stretch = System.Windows.Media.Stretch.UniformToFill };
                    }
                }
                catch (System.Exception e) { Fault.Note("EditTypeWindow — a paving's picture", e); }
                System.Windows.Controls.DockPanel.SetDock(shot, System.Windows.Controls.Dock.Left);
                dock.Children.Add(shot);
                var txt = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
                txt.Children.Add(new System.Windows.Controls.TextBlock { Text = name, FontSize = 11.5, Foreground = Hn.Br(this, "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis });
                // An explicit `sub` wins; otherwise the item's length × width is shown when L > 0,
                // and "no size on its variant" otherwise.
                txt.Children.Add(new System.Windows.Controls.TextBlock { Text = sub ?? (it.L > 0 ? Len(it.L) + " × " + Len(it.W) : "no size on its variant"), FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis });
                dock.Children.Add(txt);
                return dock;
            }
            dock.Children.Add(new System.Windows.Controls.TextBlock
            { Text = string.IsNullOrEmpty(name) ? empty : name, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
              TextTrimming = TextTrimming.CharacterEllipsis,
              Foreground = Hn.Br(this, string.IsNullOrEmpty(name) ? "HnInk3" : "HnInk") });
            return dock;
        }

        /// <summary>
        /// Keys are split at the first '|' into a block id and a variant key. For example, "abc|v2"
        /// gives block "abc" and variant "v2", and "abc" alone gives variant "". An empty key, no
        /// block definition or any exception gives null.
        /// </summary>
        private BorderItem PavingOf(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // The pool is searched first; a database read happens only for keys not in it, and the
            // result is not added back to the pool.
            var found = _pavings.FirstOrDefault(p => p.Key == key);
            if (found != null) return found;
            try
            {
                int p = key.IndexOf('|');
                BlockDef d = Db.BlockJobFirst(p < 0 ? key : key.Substring(0, p));
                return d == null ? null : CarParkDress.Paving(d, p < 0 ? "" : key.Substring(p + 1));
            }
            catch { return null; }
        }

        // --- Bay ---
        private void BuildBay()
        {
            // The lambdas below capture this local; after Duplicate swaps `_t`, Build runs again,
            // so new lambdas bind to the new object.
            CarParkType t = _t;
            // The Paving group is built first, so it heads the bay's groups.
            BuildPaving(t);
            {
                var lines = new System.Windows.Controls.StackPanel();
                var tbl = Table();
                // The line width is clamped between 50 and 300 mm.
                Hn.RowCell(this, tbl, "Width", LenBox(t.LineMm, v => { t.LineMm = v; Changed("Lines"); }, 50, 300));
                lines.Children.Add(new System.Windows.Controls.Border { Margin = new Thickness(6, 6, 6, 0), Child = tbl });
                string[] lcols = { "White", "Yellow", "Blue" };
                // A stored colour outside the three listed shows as White until one is chosen.
                lines.Children.Add(Hn.Seg(this, lcols, Index(lcols, t.LineColour), i => { t.LineColour = lcols[i]; Changed("Lines"); }));
                string[] paints = { "Road Paint", "Thermoplastic", "Cold Plastic" };
                lines.Children.Add(Hn.Seg(this, paints, Index(paints, t.Paint), i => { t.Paint = paints[i]; Changed("Lines"); }));
                // Segment 1 is Closed, so picking it stores true and picking "Open at the Aisle"
                // stores false.
                lines.Children.Add(Hn.Seg(this, new[] { "Open at the Aisle", "Closed" }, t.LineClosed != false ? 1 : 0, i => { t.LineClosed = i == 1; Changed("Lines"); }));
                lines.Children.Add(Hn.Hint(this, "the painted lines; their length is counted as the car park's line paint"));
                RightHost.Children.Add(Pad(Hn.Group(this, "Lines", Len(t.LineMm) + " " + t.LineColour.ToLowerInvariant(), null,
                    lines, _lit == "Lines")));
            }
            {
                var mark = new System.Windows.Controls.StackPanel();
                string[] marks = { "None", "Symbol", "Word" };
                // Switching to Word with a blank word seeds it from the type's name in capitals,
                // so a type named "Ev Charging" gets "EV CHARGING".
                mark.Children.Add(Hn.Seg(this, marks, Index(marks, t.Mark), i => { t.Mark = marks[i]; if (t.Mark == "Word" && string.IsNullOrWhiteSpace(t.Word)) t.Word = t.Name.ToUpperInvariant(); Changed("Mark"); }));
                // The word box appears only while the mark is Word; the stored word is kept when
                // another mark is chosen.
                if (t.Mark == "Word")
                {
                    var tbl = Table();
                    var wbox = Hn.Box(this, t.Word, null); wbox.Width = 140;
                    // The word is committed when its field is left or Enter
                    // is pressed.
                    void SetWord()
                    {
                        string w = (wbox.Text ?? "").Trim();
                        if (w.Length > 0 && w != t.Word) { t.Word = w; Changed("Mark"); }
                    }
                    wbox.LostKeyboardFocus += (s, e) => SetWord();
                    wbox.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { SetWord(); e.Handled = true; } };
                    Hn.RowCell(this, tbl, "Word", wbox);
                    mark.Children.Add(new System.Windows.Controls.Border { Margin = new Thickness(6, 6, 6, 0), Child = tbl });
                }
                // The Word hint gives the 600 mm letter height in the drawing's unit.
                mark.Children.Add(Hn.Hint(this, t.Mark == "Symbol" ? "the accessible symbol, 1.50 square, in the middle of the bay"
                    : t.Mark == "Word" ? "painted across the bay, " + Len(600) + " high, reading as you drive in"
                    : "a Standard bay carries neither; Accessible and EV types do"));
                RightHost.Children.Add(Pad(Hn.Group(this, "Symbol and Word", CarParkType.MarkWord(t), null,
                    mark, _lit == "Mark")));
                var stop = new System.Windows.Controls.StackPanel();
                // Turning the stop on from off resets the distance from the head to the profile's
                // ws_off, when that value is above 0; turning it off keeps StopMm.
                stop.Children.Add(Hn.Seg(this, new[] { "None", "Wheel Stop" }, t.Stop != false ? 1 : 0, i => { bool was = t.Stop; t.Stop = i == 1; if (t.Stop && !was && _profile["ws_off"] > 0) t.StopMm = _profile["ws_off"]; Changed("Stop"); }));
                var ss = StopSizeNow();   // the item's size, or the profile's — never stored beside the item
                // The summary is length × width × height from StopSizeNow, so it follows the
                // picked item or the profile.
                string how = Len(ss.L) + " × " + Len(ss.W) + " × " + Len(ss.H);
                if (t.Stop)
                {
                    var tbl = Table();
                    // Null when no item is stored or its key cannot be resolved; PickCell then
                    // shows the profile-size placeholder.
                    var picked = PavingOf(t.StopItem);   // its size and material are the item's
                    Hn.RowCell(this, tbl, "Item", PickCell(t.StopName,
                        "No item — the Code Profile's " + how + ", " + ss.Material.ToLowerInvariant(), PickStop, picked, null));
                    // The distance from the head is clamped between 300 and 2000 mm.
                    Hn.RowCell(this, tbl, "From the head", LenBox(t.StopMm, v => { t.StopMm = v; Changed("Stop"); }, 300, 2000));
                    stop.Children.Add(new System.Windows.Controls.Border { Margin = new Thickness(6, 6, 6, 0), Child = tbl });
                }
                stop.Children.Add(Hn.Hint(this, !t.Stop ? "a kerb or an island at the head stops the wheel"
                    : string.IsNullOrEmpty(t.StopItem) ? "no item picked: drawn at the Code Profile's Wheel Stops size and counted as Wheel Stop (no item) — Health asks for one"
                    : "its size and material are the item's" + (ss.FromItem ? "" : " (its card has no size: the Code Profile's stand in)") + "; counted under " + t.StopName + " in the take-off"));
                // The group summary reads "name · L × W × H" when an item is picked, only the size
                // when none is, and "None" with no stop.
                RightHost.Children.Add(Pad(Hn.Group(this, "Wheel Stop", t.Stop ? (string.IsNullOrEmpty(t.StopName) ? "" : t.StopName + " · ") + how : "None", null,
                    stop, _lit == "Stop")));
            }
            // The side zone: for a type that has one, and always for the accessible role;
            // a width equal to the profile's is stored as none (the profile's).
            if (t.Zone || t.Role == "acc")
            {
                var zone = new System.Windows.Controls.StackPanel();
                var tbl = Table();
                // The profile's zone width; it is shown whenever the type stores 0.
                double prof = _profile["acc_zone"];
                // A typed width within 0.5 mm of the profile's is stored as 0. With a profile of
                // 1200, typing 1200 stores 0 and typing 1500 stores 1500. Any width edit also sets
                // Zone on.
                Hn.RowCell(this, tbl, "Width", LenBox(t.ZoneMm > 0 ? t.ZoneMm : prof, v => { t.ZoneMm = Math.Abs(v - prof) < 0.5 ? 0 : v; t.Zone = true; Changed("Zone"); }, 600, 3600));
                string[] zsides = { "Left", "Right", "Both" };
                // A null side shows as Right; the same default pattern applies below to Share,
                // Stripes and White.
                Hn.RowCell(this, tbl, "Side", Hn.Seg(this, zsides, Index(zsides, t.ZoneSide ?? "Right"), i => { t.ZoneSide = zsides[i]; Changed("Zone"); }));
                string[] shares = { "Share", "Own" };
                // The labels differ from the stored keys: "Share One Zone" stores "Share" and
                // "Each Its Own" stores "Own".
                Hn.RowCell(this, tbl, "Two Bays", Hn.Seg(this, new[] { "Share One Zone", "Each Its Own" }, Index(shares, t.ZoneShare ?? "Share"), i => { t.ZoneShare = shares[i]; Changed("Zone"); }));
                string[] marks = { "Stripes", "Outline", "None" };
                Hn.RowCell(this, tbl, "Marking", Hn.Seg(this, new[] { "Stripes", "Outline Only", "None" }, Index(marks, t.ZoneMark ?? "Stripes"), i => { t.ZoneMark = marks[i]; Changed("Zone"); }));
                string[] zcols = { "White", "Yellow", "Blue" };
                Hn.RowCell(this, tbl, "Paint", Hn.Seg(this, zcols, Index(zcols, t.ZonePaint ?? "White"), i => { t.ZonePaint = zcols[i]; Changed("Zone"); }));
                // The stripe rows appear only when ZoneMark is stored as "Stripes".
                if (t.ZoneMark == "Stripes")
                {
                    Hn.RowCell(this, tbl, "Stripes", LenBox(t.StripeMm, v => { t.StripeMm = v; Changed("Zone"); }, 50, 300));
                    Hn.RowCell(this, tbl, "Every", LenBox(t.StripeEvery, v => { t.StripeEvery = v; Changed("Zone"); }, 200, 2000));
                    string[] angles = { "30", "45", "60" };
                    // The stored angle is rounded and matched as invariant text: 44.6 becomes "45"
                    // and selects 45°, while 50 matches nothing and selects 30°. The choice is
                    // parsed back with the invariant culture.
                    Hn.RowCell(this, tbl, "At", Hn.Seg(this, new[] { "30°", "45°", "60°" }, Index(angles, Math.Round(t.StripeDeg).ToString(System.Globalization.CultureInfo.InvariantCulture)), i => { t.StripeDeg = double.Parse(angles[i], System.Globalization.CultureInfo.InvariantCulture); Changed("Zone"); }));
                }
                zone.Children.Add(new System.Windows.Controls.Border { Margin = new Thickness(6, 6, 6, 0), Child = tbl });
                // The first clause follows ZoneShare: "Own" gives the per-bay wording, and
                // anything else the shared wording.
                zone.Children.Add(Hn.Hint(this, (t.ZoneShare == "Own" ? "every accessible bay has its own zone on its side"
                    : "two accessible bays side by side share one zone between them (a zone's width saved a pair)")
                    + "; a shared zone is a block of its own, a bay's own zone is drawn inside its block; the stripes count as the car park's line paint. Width, Side and Two Bays change where the bays stand: they take effect when a car park is laid again (Re-Lay)"));
                // ZoneWord receives the profile width so the summary can describe a stored 0 in
                // its terms.
                RightHost.Children.Add(Pad(Hn.Group(this, "Side Zone", CarParkType.ZoneWord(t, Len, prof), null,
                    zone, _lit == "Zone")));
            }
        }

        /// <summary>One row of a section: its name in the left column, the
        /// control after it — rows stay level whatever a control's height.</summary>
        private void PavingRow(System.Windows.Controls.Grid g, string label, UIElement cell)
        {
            // Each call appends an Auto-height row, so rows appear in call order; an empty label
            // makes a continuation row under the one before.
            int row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            var head = new System.Windows.Controls.TextBlock
            {
                Text = label, FontSize = 11.5, Foreground = Hn.Br(this, "HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 6, 3)
            };
            (cell as FrameworkElement)?.SetValue(MarginProperty, new Thickness(0, 3, 0, 3));
            System.Windows.Controls.Grid.SetRow(head, row); System.Windows.Controls.Grid.SetColumn(head, 0);
            g.Children.Add(head);
            System.Windows.Controls.Grid.SetRow(cell, row); System.Windows.Controls.Grid.SetColumn(cell, 1);
            g.Children.Add(cell);
        }

        /// <summary>
        /// A 1-pixel rule spanning both columns that separates the surface, border and laying
        /// parts.
        /// </summary>
        private void PavingRule(System.Windows.Controls.Grid g)
        {
            int row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            var rule = new System.Windows.Controls.Border
            { Height = 1, Background = Hn.Br(this, "HnEdge"), Margin = new Thickness(0, 5, 0, 3) };
            System.Windows.Controls.Grid.SetRow(rule, row); System.Windows.Controls.Grid.SetColumnSpan(rule, 2);
            g.Children.Add(rule);
        }

        /// <summary>The Paving group: the surface paving inside the bay with
        /// its build-up read from the variant, the border band along the head
        /// or around the bay (its corners and its shared sides, and on a bend
        /// how it follows the curve), and whether both are laid at true size
        /// or as a hatch.</summary>
        private void BuildPaving(CarParkType t)
        {
            // Inset from the group's edges.
            var tbl = new System.Windows.Controls.Grid { Margin = new Thickness(8, 6, 8, 2) };
            // A fixed 86-pixel label column, with the controls taking the remaining width.
            tbl.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(86) });
            tbl.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Surface: None hides the paving row (a type carries its paving
            // or not); Paving chooses one.
            bool surfaceShown = !string.IsNullOrEmpty(t.Surface) || _surfaceOpen;
            PavingRow(tbl, "Surface", Hn.Seg(this, new[] { "None", "Paving" }, surfaceShown ? 1 : 0, i =>
            {
                // None clears the key, name and flag. Paving only opens the row and leaves `_t` as
                // it was, so the footer shows no change until a paving is picked.
                if (i == 0) { t.Surface = ""; t.SurfaceName = ""; _surfaceOpen = false; }
                else _surfaceOpen = true;
                Changed("Paving");
            }));
            if (surfaceShown)
            {
                // The continuation row under Surface, with the picker for the surface paving.
                PavingRow(tbl, "", PickCell(t.SurfaceName, "Choose a project paving",
                    () => PickPaving(false), PavingOf(t.Surface)));
            }
            if (surfaceShown && !string.IsNullOrEmpty(t.Surface))       // the build-up: from the variant, never typed
            {
                // BuildUpWord formats the layers BuildUpOf reads from the variant, with
                // thicknesses through Len.
                PavingRow(tbl, "Build-Up", new System.Windows.Controls.TextBlock
                {
                    Text = "from the variant: " + CarParkType.BuildUpWord(BuildUpOf(t.Surface), Len),
                    FontSize = 11, TextWrapping = TextWrapping.Wrap,
                    Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center
                });
            }
            PavingRule(tbl);

            // The band: at the head, or round the whole bay. The size is the
            // item variant's own width — a paving whose variant carries no
            // size cannot size a band, and says so on its own row.
            string[] ways = { "None", "Head", "Around" };
            // Only "Head" and "Around" count as on; null, "None" or any other value leaves the
            // band off.
            bool bandOn = t.Border == "Head" || t.Border == "Around";
            PavingRow(tbl, "Border", Hn.Seg(this, new[] { "None", "Along the Head", "Around the Bay" },
                Index(ways, t.Border), i => { t.Border = ways[i]; Changed("Paving"); }));
            // No paving is looked up while the band is off; bw is tested for > 0 before it is
            // shown anywhere.
            BorderItem band = bandOn ? PavingOf(t.BorderItem) : null;
            double bw = CarParkBorderPlan.WidthOf(band);
            if (bandOn)
            {
                // The sub line shows the band width when it is known; otherwise PickCell falls
                // back to the item's size or "no size on its variant".
                PavingRow(tbl, "", PickCell(t.BorderName, "Choose a project paving with a size",
                    () => PickPaving(true), band,
                    bw > 0 ? Len(bw) + " wide · one course of the variant" : null));
                if (t.Border == "Around")
                {
                    // Stored keys are lower case; a null corner style shows as mitre.
                    string[] corners = { "mitre", "butt", "piece" };
                    PavingRow(tbl, "Corners", Hn.Seg(this, new[] { "Mitre", "Butt", "Corner Piece" },
                        Index(corners, t.BorderCorner ?? "mitre"),
                        i => { t.BorderCorner = corners[i]; Changed("Paving"); }));
                    // The stored value is normalised by SharedOf, and a choice writes back
                    // SharedKeys[i], so the labels are read in SharedKeys' order.
                    string sh = CarParkType.SharedOf(t.BorderShared);
                    var shseg = Hn.Seg(this, new[] { "Centred", "Own Band", "None" },
                        Index(CarParkType.SharedKeys, sh),
                        i => { t.BorderShared = CarParkType.SharedKeys[i]; Changed("Paving"); });
                    shseg.ToolTip = "the band on a side two bays share: One Band, Centred · Each Bay Its Own Band · No Band on Shared Sides";
                    PavingRow(tbl, "Shared Side", shseg);
                    // With bw = 100 mm: "Own" gives 200 between the bays, "None" lets the surface
                    // run to the shared line, and any other value gives 50 each side of the line.
                    PavingRow(tbl, "", new System.Windows.Controls.TextBlock
                    {
                        Text = CarParkType.SharedWord(sh)
                            + (bw > 0 ? (sh == "Own" ? " · " + Len(2 * bw) + " between the bays"
                                : sh == "None" ? " · the surface runs to the shared line"
                                : " · " + Len(bw / 2) + " each side of the line") : ""),
                        FontSize = 11, TextWrapping = TextWrapping.Wrap,
                        Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center
                    });
                }
                // Only types in `_fanned` get the bend choice; a null BorderCurves shows as "By
                // the Unit".
                if (_fanned.Contains(t.Id))
                {
                    string[] curves = { "ByUnit", "Whole", "Tapered" };
                    PavingRow(tbl, "On a Bend", Hn.Seg(this, new[] { "By the Unit", "Whole", "Tapered" },
                        Index(curves, t.BorderCurves), i => { t.BorderCurves = curves[i]; Changed("Paving"); }));
                }
            }
            // Laying: true size, or a hatch.
            if (surfaceShown || bandOn)
            {
                PavingRule(tbl);
                PavingRow(tbl, "Laid", Hn.Seg(this, new[] { "As a Hatch", "Lay at True Size" },
                    t.TrueSize != false ? 1 : 0, i => { t.TrueSize = i == 1; Changed("Paving"); }));
            }
            var body = new System.Windows.Controls.StackPanel();
            body.Children.Add(tbl);
            // There are three hints: nothing laid, true size, and hatch.
            body.Children.Add(Hn.Hint(this, !surfaceShown && !bandOn
                ? "a project hardscape variant inside each bay, and a band of other paving at the head or round the bay; none leaves the asphalt as it is"
                : t.TrueSize
                  ? "laid at true size inside each bay: the surface as real tiles by the Lay engine, the border as its real units by the Borders engine; each counted under its own item"
                  : "each one hatch inside the bay at its paving's true pattern size (along the long sides in an angled bay); the surface stops at the band's inner line; each counted under its own item"));
            // PavingWord receives bw so the group summary can state the band width.
            RightHost.Children.Add(Pad(Hn.Group(this, "Paving",
                CarParkType.PavingWord(t, Len, bw), null, body, _lit == "Paving")));
        }

        // --- Island ---
        private void BuildIsland()
        {
            CarParkType t = _t;
            {
                var kerb = new System.Windows.Controls.StackPanel();
                string[] kerbs = { "Upstand", "Flush", "None" };
                // Choosing Upstand with no height seeds 150 mm. Choosing Flush or None sets the
                // height to 0, so returning to Upstand starts again at 150.
                kerb.Children.Add(Hn.Seg(this, kerbs, Index(kerbs, t.Kerb), i => { t.Kerb = kerbs[i]; if (t.Kerb == "Upstand" && t.KerbMm <= 0) t.KerbMm = 150; if (t.Kerb != "Upstand") t.KerbMm = 0; Changed("Kerb"); }));
                if (t.Kerb == "Upstand")
                {
                    var tbl = Table();
                    // The kerb height is clamped between 25 and 300 mm.
                    Hn.RowCell(this, tbl, "Height", LenBox(t.KerbMm, v => { t.KerbMm = v; Changed("Kerb"); }, 25, 300));
                    kerb.Children.Add(new System.Windows.Controls.Border { Margin = new Thickness(6, 6, 6, 0), Child = tbl });
                }
                // The 150 mm kerb width in these hints is fixed text in the drawing's unit, not a
                // stored value.
                kerb.Children.Add(Hn.Hint(this, t.Kerb == "Flush" ? "level with the bays: water runs in, a wheel can cross — " + Len(150) + " wide"
                    : t.Kerb == "Upstand" ? "a kerb " + Len(150) + " wide round the island, standing " + Len(t.KerbMm) + " above the bays"
                    : "no kerb: the island is painted on the asphalt"));
                RightHost.Children.Add(Pad(Hn.Group(this, "Kerb", CarParkType.KerbWord(t, Len), null,
                    kerb, _lit == "Kerb")));
            }
            var fill = new System.Windows.Controls.StackPanel();
            // Only a Paving fill has controls here; the kind of fill is not editable in this
            // window, and the hint points to Duplicate instead.
            if (t.Fill == "Paving")
            {
                var tbl = Table();
                Hn.RowCell(this, tbl, "Paving", PickCell(t.SurfaceName, "Choose a project paving",
                    () => PickPaving(false), PavingOf(t.Surface)));
                // A change here lights the Fill group, and the island section is not highlighted
                // for it.
                Hn.RowCell(this, tbl, "Laid", Hn.Seg(this, new[] { "As a Hatch", "Lay at True Size" },
                    t.TrueSize != false ? 1 : 0, i => { t.TrueSize = i == 1; Changed("Fill"); }));
                // Its build-up is the variant's own, never typed here.
                Hn.RowCell(this, tbl, "Build-Up", new System.Windows.Controls.TextBlock
                {
                    Text = string.IsNullOrEmpty(t.Surface) ? "—" : "from the variant: " + CarParkType.BuildUpWord(BuildUpOf(t.Surface), Len),
                    FontSize = 11, TextWrapping = TextWrapping.Wrap,
                    Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center
                });
                fill.Children.Add(new System.Windows.Controls.Border { Margin = new Thickness(6, 6, 6, 0), Child = tbl });
            }
            fill.Children.Add(Hn.Hint(this, (t.Fill == "Planting"
                ? "an empty planting bed: plant it with the suite's own tools (trees, shrubs, any mix of the project's plants); the shade is read from what you plant, crowns at maturity"
                : t.Fill == "Paving"
                    ? "paved inside the kerb, counted under its own item; the build-up is the variant's own (never typed here); it shades nothing"
                    : "hatched paint on the asphalt; it shades nothing")
                + ". This is the " + t.Fill + " type: to make another kind, Duplicate the type you want."));
            // For a paving fill: the picked name or "no paving chosen", plus " · true size" when
            // TrueSize is set. Any other fill is worded by FillWord.
            string fillWord = t.Fill == "Paving" ? (string.IsNullOrEmpty(t.SurfaceName) ? "no paving chosen" : t.SurfaceName)
                + (t.TrueSize ? " · true size" : "") : CarParkType.FillWord(t);
            // A paving fill's group is titled "Paving"; any other fill is titled with the fill's
            // own name.
            RightHost.Children.Add(Pad(Hn.Group(this, t.Fill == "Paving" ? "Paving" : t.Fill, fillWord, null, fill, _lit == "Fill")));
            BuildPathInside(t);           // the path inside the type's strips
        }

        /// <summary>The type's path: none, or a walkway of a chosen walkway
        /// type along the middle or one side of every strip of this type.
        /// The strip's width is read from the path and its edges, never typed;
        /// the walkway's parts are edited in its own window. The islands of
        /// this type are not touched.</summary>
        private void BuildPathInside(CarParkType t)
        {
            var g = new System.Windows.Controls.StackPanel();
            string[] ways = { "None", "Middle", "OneSide" };
            // The stored value is matched against the keys, and null or unknown values select
            // None.
            g.Children.Add(Hn.Seg(this, new[] { "None", "Along the Middle", "Along One Side" },
                System.Math.Max(0, System.Array.IndexOf(ways, t.PathInside ?? "None")), i =>
            {
                t.PathInside = ways[i];
                // Choosing a path with no walkway type seeds "wkt-strip"; going back to None keeps
                // PathType for the next time.
                if (t.PathInside != "None" && string.IsNullOrEmpty(t.PathType)) t.PathType = "wkt-strip";
                Changed("Path");
            }));
            string label = CarParkType.PathInsideWord(t);
            // The walkway rows appear only when HasPath reports a path for the type.
            if (CarParkType.HasPath(t))
            {
                // The walkway's type, its edges, and the strip's width as it comes out.
                var wtypes = WalkwayTypes.ForJob();
                var tbl = Table();
                // The index of the stored walkway type, or of "wkt-strip" when none is stored; an
                // id not in the list selects the first type.
                int pi = System.Math.Max(0, wtypes.FindIndex(x => x.Id == (string.IsNullOrEmpty(t.PathType) ? "wkt-strip" : t.PathType)));
                Hn.RowCell(this, tbl, "Walkway Type", Hn.Seg(this, wtypes.Select(x => x.Name).ToArray(),
                    pi, i => { t.PathType = wtypes[i].Id; Changed("Path"); }));
                string[] edges = { "Planted", "Paved" };
                Hn.RowCell(this, tbl, "Edges", Hn.Seg(this, new[] { "Planted", "The Whole Strip Paved" },
                    t.PathEdges == "Paved" ? 1 : 0, i => { t.PathEdges = edges[i]; Changed("Path"); }));
                // The same walkway type feeds the width breakdown and the Edit Type… button.
                var wt = wtypes[pi];
                double wkw = wt.WidthOf(_profile);
                // A profile walk_bumper of 0 or less falls back to 600 mm.
                double bump = _profile["walk_bumper"] > 0 ? _profile["walk_bumper"] : 600;
                double wsW = CarParkType.StripWithPath(t, _profile, wtypes);
                // The breakdown is strip = bumper + walkway + the remainder found by subtraction.
                // For example, 3000, 600 and 1500 show as "3000 = 600 + 1500 + 900" in the
                // drawing's unit.
                Hn.RowCell(this, tbl, "Width", new System.Windows.Controls.TextBlock
                {
                    Text = Len(wsW) + " = " + Len(bump) + " + " + Len(wkw) + " + " + Len(wsW - bump - wkw)
                        + (t.PathEdges == "Paved" ? " · all paved" : t.PathInside == "OneSide" ? " · the path to one side, the planting bed beside it" : " · planted edges"),
                    FontSize = 11, TextWrapping = TextWrapping.Wrap,
                    Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "read from the path and its edges (the bumper kept clear each side, the Code Profile's walk_bumper) — never typed while a path is inside"
                });
                // Its parts belong to the walkway type's own window.
                var edits = new System.Windows.Controls.Button
                {
                    Content = "Edit Type…",
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // Opens the walkway type's own window with no callback; a failure to open is noted
                // and this window carries on.
                edits.Click += (s, e) =>
                {
                    try { WalkwayWindow.OpenType(wt, null); }
                    catch (System.Exception ex) { Fault.Note("EditTypeWindow — the walkway type did not open", ex); }
                };
                Hn.RowCell(this, tbl, "Its Parts", edits);
                g.Children.Add(new System.Windows.Controls.Border { Margin = new Thickness(6, 6, 6, 0), Child = tbl });
            }
            g.Children.Add(Hn.Hint(this, CarParkType.HasPath(t)
                ? "every Between-the-Rows strip of this type carries the path (the strips in line one path): at each end a cut down and a crossing on (its walkway type's kind). Planted: the bumpers hang over low planting, never over the path; the whole strip paved: they hang over paving. Right-click a strip ▸ No Path Here for one. The islands of this type are not touched"
                : "a strip of this type is a planting bed between the rows; Along the Middle or Along One Side puts a path inside every strip of the type (you choose it; nothing is laid by itself)"));
            RightHost.Children.Add(Pad(Hn.Group(this, "Path Inside", label, null, g, _lit == "Path")));
        }

        /// <summary>The build-up (layers) of a paving item's variant, by name
        /// and thickness, membranes left out. Empty when none.</summary>
        private static List<KeyValuePair<string, double>> BuildUpOf(string surfaceKey)
        {
            // Uses the same '|' split as PavingOf, reads only the first build-up group, and drops
            // null layers and membranes; a null layer name becomes "".
            var output = new List<KeyValuePair<string, double>>();
            if (string.IsNullOrEmpty(surfaceKey)) return output;
            try
            {
                int p = surfaceKey.IndexOf('|');
                string blockId = p < 0 ? surfaceKey : surfaceKey.Substring(0, p);
                string variantKey = p < 0 ? "" : surfaceKey.Substring(p + 1);
                var BuildUps = Db.GroupBuildUps(Db.GetVariantLayers(blockId, variantKey));
                if (BuildUps.Count > 0)
                    foreach (var L in BuildUps[0].Layers)
                        if (L != null && L.Kind != "membrane")
                            output.Add(new KeyValuePair<string, double>(L.Name ?? "", L.ThicknessMm));
            }
            catch (System.Exception e) { Fault.Note("EditTypeWindow — a variant's build-up was not read", e); }
            return output;
        }

        /// <summary>The pictures: the section and the plan of the type, the
        /// part last changed lit.</summary>
        private void BuildPictures()
        {
            // The amber brush is passed as the highlight only when `_lit` names that picture's
            // part, and as null otherwise.
            LeftHost.Children.Clear();
            var grid = Hn.Br(this, "HnAmber");
            if (_t.IsIsland)
            {
                // The island section is lit for Kerb and gets the build-up only when the fill is
                // Paving.
                LeftHost.Children.Add(Pad(Hn.Group(this, "Section", "across the island", null,
                    Shot(TypePictures.IslandSection(_t, _profile, 362, 170,
                        _lit == "Kerb" ? grid : null, Len,
                        _t.Fill == "Paving" ? BuildUpOf(_t.Surface) : null), 178))));
                // The island plan's caption uses the profile's bay width × length.
                LeftHost.Children.Add(Hn.Group(this, "Plan", Len(_profile.BayW) + " × " + Len(_profile.BayL), null,
                    Shot(TypePictures.IslandPlan(_t, _profile, 362, 230), 238)));
            }
            else
            {
                // The stop size is computed once, so the section and the plan draw the same stop.
                var sz = StopSizeNow();
                LeftHost.Children.Add(Pad(Hn.Group(this, "Section", "along the bay · a generic car", null,
                    Shot(TypePictures.BaySection(_t, _profile, 362, 150,
                        _lit == "Stop" ? grid : null, Len, sz, BuildUpOf(_t.Surface)), 158))));
                // The bay plan lights for a Stop or a Paving change; the section lights only for
                // Stop.
                LeftHost.Children.Add(Hn.Group(this, "Plan", CarParkTypes.SizeOf(_t, _profile, Len), null,
                    Shot(TypePictures.BayPlan(_t, _profile, 362, 250,
                        (_lit == "Stop" || _lit == "Paving") ? grid : null, sz), 258)));
            }
        }
        /// <summary>
        /// A fixed-height frame that clips the picture to its bounds.
        /// </summary>
        private UIElement Shot(UIElement pic, double h) => new System.Windows.Controls.Border
        { Margin = new Thickness(6), Height = h, Background = Hn.Br(this, "HnShot"),
          BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
          Child = pic, ClipToBounds = true };

        // --- actions ---

        /// <summary>Picks the surface or border paving: from the project
        /// through the palette's picker, else from this window's pavings.
        /// A border's paving must have a size.</summary>
        private void PickPaving(bool border)
        {
            // Current key and name for the slot being picked; the name feeds the picker's "Now:"
            // line.
            string current = border ? _t.BorderItem : _t.Surface;
            string curName = border ? _t.BorderName : _t.SurfaceName;
            BorderItem it = null;
            // With no palette view, the fallback is a plain list built from this window's pool.
            var view = PluginEntry.View;
            if (view != null)
            {
                // A variant is offered when it has a key; for a border only when
                // its variant has a size.
                System.Func<BlockDef, string, bool> read = (d, vk) =>
                {
                    if (!border) return !string.IsNullOrEmpty(vk);
                    // Any exception while reading a variant's size leaves that variant out of the
                    // list.
                    try { return Db.SizeOfVariant(d.Id, vk, out double wmm, out double hmm, out _)
                        && wmm > 0 && hmm > 0; } catch { return false; }
                };
                var pick = view.PickFromProject("hard",
                    border ? "Border Paving" : (_t.IsIsland ? "Island Paving" : "Surface Paving"),
                    border ? "The band's paving — a project hardscape variant with a size: the band is one course of it, its own size across." : "The " + (_t.IsIsland ? "island's" : "bay's") + " paving — a project hardscape variant, counted under its own item.",
                    string.IsNullOrEmpty(curName) ? "" : "Now: " + curName, "Use This Paving", this, read);
                // A cancelled pick returns without touching the type.
                if (pick == null) return;
                // The pick is made into a BorderItem by the same CarParkDress.Paving call that
                // PavingOf uses for keys outside the pool.
                it = CarParkDress.Paving(pick.Item1, pick.Item2);
            }
            else
            {
                // A border offers only pavings with both a length and a width; a surface offers
                // the whole pool.
                var pool = border ? _pavings.Where(p => p.L > 0 && p.W > 0).ToList() : _pavings;
                var rows = pool.Select(p => new TypePicker.Row
                {
                    Key = p.Key, Title = p.Name,
                    Sub = p.Variant + (p.L > 0 ? " · " + Len(p.L) + " × " + Len(p.W) : "")
                }).ToList();
                string pick = TypePicker.Show(this,
                    border ? "Border Paving" : "Surface Paving",
                    "A project hardscape variant.", rows, current, "Use This Paving");
                if (pick == null) return;
                // The key comes from this pool's own rows, so First finds it.
                it = pool.First(p => p.Key == pick);
            }
            // Adding the item to the pool lets PavingOf resolve it on the coming rebuild.
            if (!_pavings.Any(p => p.Key == it.Key)) _pavings.Add(it);
            // For example, "Setts" with variant "Grey" becomes "Setts · Grey"; with no variant it
            // stays "Setts".
            string nm = it.Name + (string.IsNullOrEmpty(it.Variant) ? "" : " · " + it.Variant);
            if (border)
            {
                _t.BorderItem = it.Key;
                _t.BorderName = nm;
                _t.BorderMm = CarParkBorderPlan.WidthOf(it);   // its size is the band's own
            }
            else
            {
                _t.Surface = it.Key;
                _t.SurfaceName = nm;
            }
            // A border lights Paving; a surface lights Fill on an island and Paving on a bay.
            Changed(border ? "Paving" : _t.IsIsland ? "Fill" : "Paving");
        }

        /// <summary>The wheel stop's size as this window has it: the chosen
        /// paving's variant size and name when there is one, the Code
        /// Profile's standard otherwise — never stored in the type.</summary>
        private CarParkStopSize StopSizeNow()
        {
            // With no item, 0 length, 0 width and a null name are passed, leaving the size to the
            // profile inside StopSizeOf.
            var it = PavingOf(_t.StopItem);
            return CarParkTypes.StopSizeOf(_profile, it != null ? it.L : 0, it != null ? it.W : 0, it != null ? it.Name : null);
        }

        /// <summary>
        /// It follows the border path of PickPaving: only sized variants are offered, and the
        /// item's key and name are stored in the type.
        /// </summary>
        private void PickStop()
        {
            BorderItem it = null;
            var view = PluginEntry.View;
            if (view != null)
            {
                var pick = view.PickFromProject("hard", "Wheel Stop",
                    "The wheel stop — a project hardscape variant with a size: its card gives the stop's size and material, and every stop of this type is counted under it.",
                    string.IsNullOrEmpty(_t.StopName) ? "Now: no item (the Code Profile's size)" : "Now: " + _t.StopName,
                    "Use This Wheel Stop", this, (d, vk) =>
                    { try { return Db.SizeOfVariant(d.Id, vk, out double wmm, out double hmm, out _)
                        && wmm > 0 && hmm > 0; } catch { return false; } });
                if (pick == null) return;
                it = CarParkDress.Paving(pick.Item1, pick.Item2);
            }
            else
            {
                // The fallback pool is restricted to pavings with both a length and a width.
                var pool = _pavings.Where(p => p.L > 0 && p.W > 0).ToList();
                var rows = pool.Select(p => new TypePicker.Row
                {
                    Key = p.Key, Title = p.Name,
                    Sub = p.Variant + " · " + Len(p.L) + " × " + Len(p.W)
                }).ToList();
                string pick = TypePicker.Show(this, "Wheel Stop",
                    "A project hardscape variant with a size.", rows, _t.StopItem, "Use This Wheel Stop");
                if (pick == null) return;
                it = pool.First(p => p.Key == pick);
            }
            // The item is added to the pool so PavingOf and StopSizeNow find it on the rebuild.
            if (!_pavings.Any(p => p.Key == it.Key)) _pavings.Add(it);
            _t.StopItem = it.Key;
            _t.StopName = it.Name + (string.IsNullOrEmpty(it.Variant) ? "" : " · " + it.Variant);
            Changed("Stop");
        }

        private void Duplicate_Click(object sender, RoutedEventArgs e)
        {
            // The suggested name is the current one with " 2" appended.
            string nm = TextPrompt.Ask(this, "Duplicate Type",
                "The new type's name. It starts as this one; give it to some " + Noun(2).ToLowerInvariant()
                + " with Bay Types.", _t.Name + " 2");
            if (string.IsNullOrWhiteSpace(nm)) return;
            // The copy carries every unsaved edit made so far, and those edits are saved with it;
            // the type as opened is left as it was stored.
            var copy = _t.Copy();
            // A new id by kind, not built-in, no role and sort 100, so the copy cannot take the
            // original's place.
            copy.Id = CarParkTypes.NewId(_t.Kind);
            copy.Name = nm.Trim();
            copy.Builtin = false;
            copy.Role = "";              // a copy has no role of its own
            copy.Sort = 100;
            // A failed save leaves the window editing the original and shows why in the footer.
            if (!CarParkTypes.Save(copy))
            {
                FootLine.Text = "No project is open — a type is kept by a project.";
                StateDot.Fill = Hn.Br(this, "HnAmber");
                return;
            }
            try { _onSaved?.Invoke(); } catch (Exception ex) { Fault.Note("EditTypeWindow — Bay Types did not refresh", ex); }
            // From here the window edits the copy.
            _before = copy.Copy();
            _t = copy;
            _renamedFrom = null;
            _lit = "";
            Build();
            // Set after Build, because Build's footer would otherwise overwrite this line.
            FootLine.Text = "Duplicated as " + copy.Name + ": no " + Noun(2).ToLowerInvariant() + " use it yet — give it to them with Bay Types.";
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            string nm = TextPrompt.Ask(this, "Rename Type",
                "The type's name, as Bay Types and the take-off show it.", _t.Name);
            // A blank name or the same name is ignored; the rename is written only by Save.
            if (string.IsNullOrWhiteSpace(nm) || nm.Trim() == _t.Name) return;
            // Only the first rename records the old name, so renaming A to B and then to C lists
            // "A → C".
            if (_renamedFrom == null) _renamedFrom = _t.Name;
            _t.Name = nm.Trim();
            // Renaming back to the first name removes the rename from the changes.
            if (_renamedFrom == _t.Name) _renamedFrom = null;
            Changed("");   // the name changes, no group is lit
        }

        /// <summary>
        /// Nothing is written: the working copy is dropped with the window.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The type is saved and every piece of it redrawn under one
            // named act, so one undo takes it all back.
            var t = _t.Copy();
            // The callback is captured into a local so the closure does not read the field.
            var after = _onSaved;
            LandscapeSuite.Core.ActCommands.Run(
                "LSCARPARKTYPESAVE",
                () =>
                {
                    // The save and the redraw run inside the act, and the callback is notified
                    // there; a failure in the callback is noted only.
                    CarParkTypeApply.SaveAndRedraw(t);
                    try { after?.Invoke(); } catch (Exception e) { Fault.Note("EditTypeWindow — Bay Types did not refresh", e); }
                });
            // The window closes once Run returns.
            Close();
        }
    }
}
