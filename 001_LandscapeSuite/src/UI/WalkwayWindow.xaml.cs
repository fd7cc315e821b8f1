/*
 * A WPF window that edits one of two things: a walkway type shared by many paths, or one walkway's
 * own settings. Each edit changes a working copy of the type. After every edit, Build redraws both
 * panes from scratch, and Changes compares the working copy against a baseline copy to fill the
 * footer and enable Save. ReadDrawing scans the active drawing's car parks once per opened type to
 * list the paths it affects and total their facts. Save hands the result to WalkwayEdit and closes
 * the window, which was shown modeless over the AutoCAD main window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Walkways;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.CarParks;
using LandscapeSuite.Drawing.Walkways;

namespace LandscapeSuite.UI
{
    /// <summary>The walkway window: edits a walkway type (many paths may share it)
    /// or one walkway's own settings.</summary>
    public partial class WalkwayWindow : Window
    {
        /// <summary>
        /// _before is the baseline that Changes compares against; _t is the working copy that every
        /// control edits in place. Both are copies, so the shared type object is never touched
        /// before Save.
        /// </summary>
        private WalkwayType _before, _t;
        private readonly Action _onSaved;
        private readonly TypeUnits _u;
        private CarParkProfile _profile;
        /// <summary>
        /// Holds the type's name as it was before the first rename, or null when the name matches
        /// it. Changes reads this to list a "Name: old → new" line.
        /// </summary>
        private string _renamedFrom;
        /// <summary>
        /// The group last edited. Its group box is opened or highlighted, and the pictures paint
        /// its parts amber; an empty string lights nothing.
        /// </summary>
        private string _lit = "";
        /// <summary>
        /// Both are null in type mode; _cpName is turned into "" by the constructor.
        /// </summary>
        private readonly string _cp, _cpName;
        /// <summary>
        /// Null in type mode; One and every one-walkway branch test this field.
        /// </summary>
        private readonly Walkway _walk;
        /// <summary>
        /// Path width in mm, with the value at opening kept as a baseline. A value of 1 or less is
        /// treated as "no own width", and WidthNow then falls back to the type's width.
        /// </summary>
        private double _widthBefore, _width;
        /// <summary>
        /// Whether the walkway has its own settings now and at opening. Changed turns _own on, and
        /// Back_Click turns it off.
        /// </summary>
        private bool _ownBefore, _own;
        /// <summary>
        /// Pairs of car park name and path name for every matched path, filled by ReadDrawing and
        /// grouped by car park in the Used By box.
        /// </summary>
        private List<KeyValuePair<string, string>> _usedBy = new List<KeyValuePair<string, string>>();
        private WalkwayCount _count = new WalkwayCount();

        /// <summary>
        /// When no type is given, this opens the job's type resolved from the id "wkt-main".
        /// </summary>
        public static WalkwayWindow OpenType(WalkwayType type, Action onSaved) =>
            Show(new WalkwayWindow(type ?? Core.Walkways.WalkwayTypes.Resolve(Core.Walkways.WalkwayTypes.ForJob(), "wkt-main"), null, null, null, onSaved));

        /// <summary>
        /// Returns null and opens nothing when walkway is null. Otherwise it edits the type the
        /// walkway resolves to among the job's types.
        /// </summary>
        public static WalkwayWindow OpenOwn(string carParkId, string carParkName, Walkway walkway, Action onSaved)
        {
            if (walkway == null) return null;
            return Show(new WalkwayWindow(walkway.TypeIn(Core.Walkways.WalkwayTypes.ForJob()),
                carParkId, carParkName, walkway, onSaved));
        }

        /// <summary>
        /// Parents the window to the AutoCAD main window so it stays above it, ignoring any
        /// failure. Show is modeless, so the command that opened it returns at once.
        /// </summary>
        private static WalkwayWindow Show(WalkwayWindow w)
        {
            try { new WindowInteropHelper(w).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            w.Show();
            return w;
        }

        private WalkwayWindow(WalkwayType t, string cp, string cpName, Walkway walk, Action onSaved)
        {
            // FitScreen runs right after InitializeComponent, before any content is built.
            InitializeComponent();
            Hn.FitScreen(this);
            // Two separate copies: later edits to _t leave _before, and the caller's type,
            // untouched.
            _before = t.Copy();
            _t = t.Copy();
            _onSaved = onSaved;
            _cp = cp;
            _cpName = cpName ?? "";
            _walk = walk;
            _u = TypeUnits.OfActive();
            // If the profile cannot be resolved, a default CarParkProfile is used so the window
            // still opens.
            try { _profile = CarParkProfile.Resolve(out _); } catch { _profile = new CarParkProfile(); }
            if (_walk != null)
            {
                // Records the walkway's state at opening in both fields, so Changes finds nothing
                // until an edit differs.
                _ownBefore = _own = _walk.Own != null;
                _widthBefore = _width = _walk.WidthMm;
            }
            // Must run before Build, because Build and the footer read _usedBy and _count.
            ReadDrawing();
            ProfileText.Text = "Code Profile · " + (_profile.Name ?? "Default");
            UnitFact.Text = _u.Fact;
            bool one = _walk != null;
            // Switching, duplicating and renaming types only make sense in type mode, so these
            // buttons are hidden for a single walkway.
            TypesBtn.Visibility = one ? Visibility.Collapsed : Visibility.Visible;
            DuplicateBtn.Visibility = one ? Visibility.Collapsed : Visibility.Visible;
            RenameBtn.Visibility = one ? Visibility.Collapsed : Visibility.Visible;
            Build();
        }

        private string Len(double mm) => _u.Len(mm);
        private bool One => _walk != null;

        /// <summary>
        /// Rebuilds the usage list and count from the drawing. It reads every car park's stored
        /// edits inside a document lock and an open-close transaction. If there is no active
        /// document, or any read throws, the lists stay empty or partly filled, and the error goes
        /// to Fault.Note without reaching the user.
        /// </summary>
        private void ReadDrawing()
        {
            _usedBy = new List<KeyValuePair<string, string>>();
            _count = new WalkwayCount();
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                Database db = doc.Database;
                var live = Core.Walkways.WalkwayTypes.Known;
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (var rec in CarParkRecord.ReadAll(db, tr))
                    {
                        CarParkEdits e = CarParkRelay.ReadEdits(db, tr, rec.Id);
                        // A car park with no stored edits, or with no walkways, adds nothing.
                        if (e == null || e.Walkways.Count == 0) continue;
                        foreach (var x in e.Walkways)
                            if (One ? x.Id == _walk.Id : x.TypeId == _t.Id && x.Own == null)
                            {
                                _usedBy.Add(new KeyValuePair<string, string>(rec.Name, x.Name));
                                // Paths with null Facts still appear in Used By but add nothing to
                                // the count.
                                if (x.Facts != null) _count.Add(x.Facts);
                            }
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Core.Fault.Note("WalkwayWindow — the drawing's paths were not read", ex); }
        }

        /// <summary>
        /// Redraws the whole window from the current state: title, name line, own-settings chip,
        /// pictures, every group, Used By and footer. Every edit goes through here, so nothing is
        /// patched in place.
        /// </summary>
        private void Build()
        {
            Title = One ? "Edit This Walkway · " + _walk.Name : "Edit Type · Walkway · " + _t.Name;
            NameText.Text = One
                ? _walk.Name + " · " + (_t.Name.Replace("Own Settings", _walk.TypeOf(Core.Walkways.WalkwayTypes.Known).Name)) + " · " + Len(WidthNow)
                : _t.Name + " · " + Len(_t.WidthOf(_profile));

            OwnChip.Visibility = One && _own ? Visibility.Visible : Visibility.Collapsed;
            BackBtn.Visibility = One && _own ? Visibility.Visible : Visibility.Collapsed;
            BuildPictures();
            RightHost.Children.Clear();
            BuildGroups();

            int n = _usedBy.Count;
            string names = n == 0 ? "none in this drawing"
                : string.Join(" · ", _usedBy.GroupBy(x => x.Key)
                    .Select(gr => gr.Key + ": " + string.Join(", ", gr.Select(x => x.Value))));
            RightHost.Children.Add(Hn.Group(this, "Used By", n + (n == 1 ? " path" : " paths"), null,
                Hn.Hint(this, One ? "This path only — " + names + ". Its type's other paths are not touched."
                    : n == 0 ? "No path of this type is drawn here yet: Save keeps the type for the next one (LSWALKWAY)."
                    : names + ". A path with its own settings is not changed by its type.")));
            Foot();
        }

        /// <summary>
        /// In type mode this is the type's width under the profile. For a single walkway it is its
        /// own width when above 1 mm, otherwise the type's width.
        /// </summary>
        private double WidthNow => !One ? _t.WidthOf(_profile) : _width > 1 ? _width : _t.WidthOf(_profile);

        /// <summary>
        /// Builds the list of pending changes shown in the footer; an empty list disables Save. A
        /// walkway that neither has nor had own settings reports no type differences, only width
        /// changes. Each Insert(0) puts its line in front, so the final order is name, then width,
        /// then own-settings toggle, then the type's own differences.
        /// </summary>
        private List<string> Changes()
        {
            var fresh = One && !_own && !_ownBefore ? new List<string>() : _t.Changes(_before, _profile, Len);
            if (One)
            {
                if (_own != _ownBefore) fresh.Insert(0, _own ? "Own Settings: on" : "Back to Its Type");
                // Width counts as changed only past half a millimetre. The old value shown is the
                // walkway's own width, or the baseline type's width when it had none (1 mm or
                // less).
                if (Math.Abs(_width - _widthBefore) > 0.5)
                    fresh.Insert(0, "Width: " + Len(_widthBefore > 1 ? _widthBefore : _before.WidthOf(_profile))
                        + " → " + Len(WidthNow));
            }
            if (_renamedFrom != null) fresh.Insert(0, "Name: " + _renamedFrom + " → " + _t.Name);
            return fresh;
        }

        /// <summary>
        /// Fills the footer and the Save button from Changes and _usedBy. The dot is amber while
        /// anything is pending. The Save label counts the paths that will be laid again.
        /// </summary>
        private void Foot()
        {
            var ch = Changes();
            bool any = ch.Count > 0;
            StateDot.Fill = Hn.Br(this, any ? "HnAmber" : "HnOk");
            int n = _usedBy.Count;
            FootLine.Text = any
                ? string.Join(" · ", ch) + (One ? " · " + _walk.Name + " to lay again." : n > 0 ? " · " + n + (n == 1 ? " path" : " paths") + " to lay again." : ".")
                : One ? _walk.Name + (_own ? " has its own settings." : " follows its type, " + _walk.TypeOf(Core.Walkways.WalkwayTypes.Known).Name + ".")
                : "Nothing changed · every part from Project Items.";
            FootLine.ToolTip = FootLine.Text;
            SaveBtn.Content = One ? "Save · Re-Lays " + _walk.Name
                : n == 0 ? "Save" : "Save · Re-Lays " + n + (n == 1 ? " Path" : " Paths");
            // Save stays disabled until at least one change is pending.
            SaveBtn.IsEnabled = any;
            SaveBtn.ToolTip = !any ? "Nothing changed yet"
                : "Writes it and lays its car park" + (One || n == 1 ? "" : "s")
                  + " again in one act — one Ctrl+Z takes it back";
            // Without this, WPF would hide the "Nothing changed yet" tooltip while Save is
            // disabled.
            ToolTipService.SetShowOnDisabled(SaveBtn, true);
        }

        /// <summary>
        /// Every control's setter calls this after writing to _t or _width. In one-walkway mode,
        /// any edit except Width turns on the walkway's own settings. Width does not, because a
        /// path always carries its own width.
        /// </summary>
        private void Changed(string group)
        {
            if (One && group != "Width") _own = true;   // an edited cell becomes the path's own
            _lit = group;
            Build();
        }

        // ---- controls in the hub's sunken boxes ---------------------------------
        private Grid Table() => Hn.Table(this, 120);

        private UIElement Pad(UIElement e) => new Border { Margin = new Thickness(0, 0, 0, 6), Child = e };

        /// <summary>
        /// A value not in the array falls back to index 0, the first choice.
        /// </summary>
        private static int Index(string[] a, string v) { int i = Array.IndexOf(a, v); return i < 0 ? 0 : i; }

        /// <summary>One length box in the drawing's units, taken back on Enter or
        /// leave and held between min and max.</summary>
        private UIElement LenBox(double mm, Action<double> set, double min, double max)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal };
            var box = Hn.Box(this, _u.Num(mm));
            box.Width = 70;
            Hn.NumericOnly(box);
            Action commit = () =>
            {
                if (!_u.TryParse(box.Text, out double v)) { box.Text = _u.Num(mm); return; }
                v = Math.Max(min, Math.Min(max, v));
                if (Math.Abs(v - mm) < 0.01) { box.Text = _u.Num(mm); return; }
                set(v);
            };
            box.LostKeyboardFocus += (s, e) => commit();
            // Marks Enter as handled after committing so the key goes no further.
            box.KeyDown += (s, e) => { if (e.Key == Key.Return) { commit(); e.Handled = true; } };
            p.Children.Add(box);
            p.Children.Add(new TextBlock { Text = _u.Unit, FontSize = 11, Foreground = Hn.Br(this, "HnInk3"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
            return p;
        }

        /// <summary>
        /// A read-only name with a Change… button docked right. An empty name shows the greyed
        /// "empty" text in its place.
        /// </summary>
        private UIElement PickCell(string name, string empty, Action change)
        {
            var d = new DockPanel { LastChildFill = true };
            var ch = Hn.BtnSmall(this, "Change…", change);
            ch.ToolTip = "pick from the project's items (Project Items)";
            DockPanel.SetDock(ch, Dock.Right);
            d.Children.Add(ch);
            d.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(name) ? empty : name, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Hn.Br(this, string.IsNullOrEmpty(name) ? "HnInk3" : "HnInk") });
            return d;
        }

        private UIElement Text(string s, bool grey = false) => new TextBlock { Text = s, FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Foreground = Hn.Br(this, grey ? "HnInk3" : "HnInk") };

        /// <summary>
        /// Adds a group to the right pane; it is drawn opened or lit when lit matches the last
        /// edited group.
        /// </summary>
        private void Add(string title, string count, UIElement body, string lit)
            => RightHost.Children.Add(Pad(Hn.Group(this, title, count, null, body, _lit == lit)));

        /// <summary>
        /// Builds the seven setting groups in a fixed order. Each group writes straight into _t and
        /// calls Changed, which rebuilds everything. Rows that only show profile values are plain
        /// text and cannot be edited here.
        /// </summary>
        private void BuildGroups()
        {
            var t = _t;
            // 1 Width
            {
                var body = new StackPanel();
                var t3 = Table();
                // The default profile width key depends on the type's role: "walk_w" for "strip",
                // and "walk_w_2" for anything else.
                double prof = _profile[t.Role == "strip" ? "walk_w" : "walk_w_2"];
                if (One)
                    // a path ALWAYS has its own width: the cell carries it, a number that
                    // is not the type's is the path's own from then on (drawing only)
                    Hn.RowCell(this, t3, "Width", LenBox(WidthNow, v =>
                    { _width = v; Changed("Width"); }, 600, 10000));
                else
                    Hn.RowCell(this, t3, "Width", LenBox(t.WidthOf(_profile), v =>
                    { t.WidthMm = Math.Abs(v - prof) < 0.5 ? 0 : v; Changed("Width"); }, 600, 10000));
                // A zero or negative profile value gives way to the 1200 mm default. The same
                // profile-or-default pattern is used for the crossing, tactile and level values
                // below.
                double least = _profile["walk_least"] > 0 ? _profile["walk_least"] : 1200;
                Hn.RowCell(this, t3, "Least Clear", Text(Len(least) + " (Code Profile)", true));
                // A result of 0 is shown as "not needed" at the current width. Any other result
                // points the user to placing passing places by hand.
                int pass = WalkwayChecks.PassingAsked(100000, WidthNow, _profile);
                Hn.RowCell(this, t3, "Passing Places", Text(
                    pass == 0 ? "not needed at " + Len(WidthNow)
                    : "asked one every " + Len(_profile["walk_pass_every"]) + " — placed by you (right-click ▸ Add Passing Place)", true));
                body.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = t3 });
                body.Children.Add(Hn.Hint(this, One
                    ? "this path's own width (the cell on the path); the rest of its type's settings stay its type's unless you change one"
                    : "the width a new path of this type takes (" + (t.Role == "strip" ? "Strip Path" : "Main Route") + " " + Len(prof) + " from the Code Profile); a path keeps its own width when it has one"));
                Add("Width", Len(WidthNow) + (One ? "" : t.WidthMm > 0 ? " (yours)" : " (profile)"), body, "Width");
            }

            // 2 Surface
            {
                var body = new StackPanel();
                var t3 = Table();
                Hn.RowCell(this, t3, "Paving", PickCell(t.SurfaceName, "None — the outline only, not counted",
                    () => Pick("surface")));
                Hn.RowCell(this, t3, "Laid", Hn.Seg(this, new[] { "As a Hatch", "Lay at True Size" },
                    t.TrueSize ? 1 : 0, i => { t.TrueSize = i == 1; Changed("Surface"); }));
                // The curve rounding choice appears only when the surface is laid at true size.
                if (t.TrueSize)
                {
                    var rk = new[] { "ByUnit", "Whole", "Tapered" };
                    Hn.RowCell(this, t3, "Round a Curve", Hn.Seg(this, new[] { "By the Unit", "Whole", "Tapered" },
                        Math.Max(0, Array.IndexOf(rk, t.Curves ?? "ByUnit")), i => { t.Curves = rk[i]; Changed("Surface"); }));
                }
                body.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = t3 });
                body.Children.Add(Hn.Hint(this, t.TrueSize
                    ? "real units: a straight run by the Lay engine (the variant's tile, joint and laying pattern, square to the path); on a curve the courses bend with the path — by the unit, whole while the joint opening (≈ L × depth ÷ R) stays within setts 15 / blocks 5 / flags 5 mm, tapered past it. Counted in m² under its paving item; the units are said"
                    : "a hatch square to the path at every segment, counted in m² under its paving item"));
                Add("Surface", string.IsNullOrEmpty(t.SurfaceName) ? "None"
                    : t.SurfaceName + " · " + (t.TrueSize ? "True Size" : "As a Hatch"), body, "Surface");
            }

            // 3 Edging
            {
                var body = new StackPanel();
                var t3 = Table();
                Hn.RowCell(this, t3, "Beside Planting", PickCell(t.EdgePlantingName, "Edging units (no item)",
                    () => Pick("planting")));
                Hn.RowCell(this, t3, "Beside an Aisle", PickCell(t.EdgeAisleName, "Raised kerb (no item)",
                    () => Pick("aisle")));
                Hn.RowCell(this, t3, "Beside Paving", Text("None", true));
                body.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = t3 });
                body.Children.Add(Hn.Hint(this, "laid by itself edge by edge from what is beside it (planting, an aisle or a bay, paving); counted in metres under each item"));
                Add("Edging", "by what is beside", body, "Edging");
            }

            // 4 Crossings
            {
                var body = new StackPanel();
                var t3 = Table();
                Hn.RowCell(this, t3, "On an Aisle", Hn.Seg(this, WalkwayTypes.Crossings,
                    Index(WalkwayTypes.Crossings, t.Crossing), i => { t.Crossing = WalkwayTypes.Crossings[i]; Changed("Crossings"); }));
                double profW = _profile["walk_cross_w"] > 0 ? _profile["walk_cross_w"] : 2400;
                // Like Width, a crossing width within 0.5 mm of the profile's (2400 by default) is
                // stored as 0.
                Hn.RowCell(this, t3, "Width", LenBox(t.CrossingOf(_profile), v => { t.CrossingMm = Math.Abs(v - profW) < 0.5 ? 0 : v; Changed("Crossings"); }, 1200, 10000));
                body.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = t3 });
                body.Children.Add(Hn.Hint(this, (WalkwayTypes.CutsAtEnds(t.Crossing)
                    ? "a kerb cut each side where the path comes down to the aisle"
                    : "the path stays at its level: no kerb cuts, tactile each side")
                    + (WalkwayCrossings.Placeholder ? ". Drawn as a painted placeholder until the crossing tool is in; each crossing's own window (Edit This Crossing…) comes with it" : "")));
                Add("Crossings", t.Crossing + " · " + Len(t.CrossingOf(_profile)), body, "Crossings");
            }

            // 5 Kerb Cuts
            {
                var body = new StackPanel();
                var t3 = Table();
                Hn.RowCell(this, t3, "Kind", Text("Picked by Where", false));
                body.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = t3 });
                body.Children.Add(Hn.Hint(this, "One-Way beside planting · Two Flares beside paving · Three Sides at a nose open three ways · Lowered when the footway is too shallow — the suite says why on the command line. Only where your path meets a kerb. The look is the Code Profile's Kerb Cuts; right-click a cut ▸ Edit This Kerb Cut… gives that one its own settings, Edit Its Type… opens the profile's look"));
                Add("Kerb Cuts", "picked by where", body, "Cuts");
            }

            // 6 Tactile
            {
                var body = new StackPanel();
                var t3 = Table();
                Hn.RowCell(this, t3, "Tactile", PickCell(t.TactileName, "No item — the band's outline only",
                    () => Pick("tactile")));
                double profT = _profile["kc_tactile"] > 0 ? _profile["kc_tactile"] : 600;
                // The tactile depth is clamped to 300–1500 mm. A value within 0.5 mm of the
                // profile's (600 by default) is stored as 0.
                Hn.RowCell(this, t3, "Depth", LenBox(t.TactileOf(_profile), v => { t.TactileMm = Math.Abs(v - profT) < 0.5 ? 0 : v; Changed("Tactile"); }, 300, 1500));
                body.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = t3 });
                body.Children.Add(Hn.Hint(this, "wherever the path meets cars flush: the foot of every cut, each side of a raised table or a flush crossing; counted in m² under its item"));
                Add("Tactile", (string.IsNullOrEmpty(t.TactileName) ? "No item" : t.TactileName) + " · " + Len(t.TactileOf(_profile)), body, "Tactile");
            }

            // 7 Levels
            {
                var body = new StackPanel();
                var t3 = Table();
                // Returns the profile value for key k when positive, else the default d. The slope
                // ratios are written with no decimals in invariant culture, e.g. "1:20".
                Func<string, double, double> P = (k, d) => _profile[k] > 0 ? _profile[k] : d;
                Hn.RowCell(this, t3, "Gentle Path", Text("1:" + P("walk_gentle", 20).ToString("0", CultureInfo.InvariantCulture) + " (no rails, no landings)", true));
                Hn.RowCell(this, t3, "Ramp", Text("1:" + P("walk_ramp", 12).ToString("0", CultureInfo.InvariantCulture), true));
                Hn.RowCell(this, t3, "A Landing After", Text(Len(P("walk_land_rise", 500)) + " of rise or " + Len(P("walk_land_after", 9000)) + " of ramp", true));
                Hn.RowCell(this, t3, "Landing", Text(Len(P("walk_land_l", 1500)) + " long × " + Len(P("walk_land_w", 1500)) + " wide (never narrower than the path)", true));
                Hn.RowCell(this, t3, "Steps", Text("risers " + Len(P("walk_step_rise", 150)) + " at most · goings " + Len(P("walk_step_going", 300)), true));
                body.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = t3 });
                body.Children.Add(Hn.Hint(this, "you pick a gentle path, a ramp or steps at each change of level — the path never tries by itself. Right-click a path ▸ Walkway ▸ Levels…: click where a level is (a level label under the click is read, else you type it, the last one offered), then pick the change. The path shows its slope and landings; what does not fit is said in Health. The numbers are the Code Profile's Walkways part (placeholders, no country)"));
                Add("Levels", "you pick", body, "Levels");
            }
        }

        // ---- the picture: a section across it, a plan at it meeting an aisle -----
        private void BuildPictures()
        {
            LeftHost.Children.Clear();
            LeftHost.Children.Add(Pad(Hn.Group(this, "Section", "across the path", null, Shot(Section(362, 120), 128))));
            LeftHost.Children.Add(Pad(Hn.Group(this, "Plan", "meeting an aisle", null, Shot(Plan(362, 150), 158))));
            var words = _count.Words(Len);
            var body = new StackPanel { Margin = new Thickness(6, 4, 6, 4) };
            foreach (string w in words)
                body.Children.Add(new TextBlock { Text = w, FontSize = 11, Foreground = Hn.Br(this, "HnInk2"), TextWrapping = TextWrapping.Wrap });
            LeftHost.Children.Add(Hn.Group(this, One ? "This Path, Counted" : "This Type, Counted",
                _count.Paths + (_count.Paths == 1 ? " path" : " paths"), null, body));
        }

        private UIElement Shot(UIElement pic, double h) => new Border
        {
            Margin = new Thickness(6), Height = h, Background = Hn.Br(this, "HnShot"),
            BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
            Child = pic, ClipToBounds = true
        };

        /// <summary>Section across the path — the suite's colours, true arithmetic.</summary>
        private Canvas Section(double w, double h)
        {
            var cv = new Canvas { Width = w, Height = h };
            double path = WidthNow, strip = path + 2400;
            double k = (w - 40) / strip, x0 = 20;
            double top = h * 0.55;
            var ink2 = Hn.Br(this, "HnInk2");
            var amber = Hn.Br(this, "HnAmber");
            var dust = new SolidColorBrush(Color.FromRgb(107, 90, 62));
            var ink3 = Hn.Br(this, "HnInk3");
            double Sx(double mm) => x0 + mm * k;

            cv.Children.Add(Box(Sx(0), top, Sx(1200) - Sx(0), 30, dust, null));                       // the planting
            cv.Children.Add(Box(Sx(1200), top, Sx(1200 + path) - Sx(1200), 8, ink3,
                _lit == "Surface" ? amber : null));                                                    // the paving
            // The aisle is drawn 15 px lower than the paving, so the kerb reads as a step down.
            cv.Children.Add(Box(Sx(1200 + path), top + 15, Sx(strip) - Sx(1200 + path), 8, ink2, null)); // the aisle
            // edging units at the path's sides
            cv.Children.Add(Box(Sx(1200) - 4, top - 6, 4, 34, _lit == "Edging" ? amber : ink2, null));
            cv.Children.Add(Box(Sx(1200 + path), top - 2, 6, 30, _lit == "Edging" ? amber : ink2, null));
            Label(cv, "planting · " + (string.IsNullOrEmpty(_t.EdgePlantingName) ? "edging units" : _t.EdgePlantingName), Sx(0), top - 34);
            Label(cv, Len(path), Sx(1200 + path / 2) - 14, top + 14);
            Label(cv, "aisle · kerb", Sx(1200 + path) + 10, top - 16);
            return cv;
        }

        /// <summary>Plan where the path meets an aisle: the crossing and, where it
        /// has them, its cuts.</summary>
        private Canvas Plan(double w, double h)
        {
            var cv = new Canvas { Width = w, Height = h };
            var ink2 = Hn.Br(this, "HnInk2");
            var amber = Hn.Br(this, "HnAmber");
            var ink3 = Hn.Br(this, "HnInk3");
            double road = w * 0.45, xing = w * 0.3;
            double top = h / 2, pw = Math.Max(10, Math.Min(40, WidthNow / 60));

            cv.Children.Add(Box(road, 0, xing, h, null, ink3));                                       // the aisle
            cv.Children.Add(Box(10, top - pw / 2, road - 10, pw, null,
                _lit == "Surface" || _lit == "Width" ? amber : ink2));                                    // the path
            cv.Children.Add(Box(road + xing, top - pw / 2, w - road - xing - 10, pw, null, ink2));
            // the crossing: zebra bars or a band
            double xw = Math.Max(pw, Math.Min(60, _t.CrossingOf(_profile) / 60));
            if (_t.Crossing == "Zebra")
                for (double x = road + 4; x + 8 <= road + xing; x += 16)
                    cv.Children.Add(Box(x, top - xw / 2, 8, xw, _lit == "Crossings" ? amber : ink2, null));
            else
                cv.Children.Add(Box(road, top - xw / 2, xing, xw, null, _lit == "Crossings" ? amber : ink2));
            if (WalkwayTypes.CutsAtEnds(_t.Crossing))
                foreach (double sx in new[] { road - 24, road + xing })
                    cv.Children.Add(Box(sx, top - pw / 2, 24, pw, _lit == "Cuts" ? amber : ink3, null));
            Label(cv, _t.Crossing + (WalkwayTypes.CutsAtEnds(_t.Crossing) ? " · a cut each side" : " · level, no cuts"), 10, 6);
            return cv;
        }

        /// <summary>
        /// Sizes are held to at least 1 px. Stroke thickness is 0 when no stroke brush is given, so
        /// an outline-free box has no border.
        /// </summary>
        private static System.Windows.Shapes.Rectangle Box(double x, double y, double w, double h, Brush fill, Brush stroke)
        {
            var r = new System.Windows.Shapes.Rectangle { Width = Math.Max(1, w), Height = Math.Max(1, h), Fill = fill, Stroke = stroke, StrokeThickness = stroke != null ? 1 : 0 };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
            return r;
        }

        private void Label(Canvas cv, string s, double x, double y)
        {
            var l = new TextBlock { Text = s, FontSize = 10, Foreground = Hn.Br(this, "HnInk2") };
            Canvas.SetLeft(l, x); Canvas.SetTop(l, y);
            cv.Children.Add(l);
        }

        // ---- the suite's real pickers, one choice, one act -----------------------
        private void Pick(string what)
        {
            var pal = PluginEntry.View;
            string title = what == "surface" ? "Walkway Paving"
                : what == "planting" ? "Edging Beside Planting"
                : what == "aisle" ? "Kerb Beside an Aisle" : "Tactile Paving";
            string detail = what == "surface" ? "The path's paving — a project hardscape variant, counted in m² under its own item."
                : what == "tactile" ? "The tactile paving — a project hardscape variant, counted in m² under its own item."
                : "The edge's item — a project hardscape variant, counted in metres under its own item.";
            BorderItem it;
            if (pal != null)
            {
                // The predicate only accepts entries whose variant key is not empty.
                var v = pal.PickFromProject("hard", title, detail, "", "Use This Item", this, (bd, vk) => !string.IsNullOrEmpty(vk));
                if (v == null) return;
                it = CarParkDress.Paving(v.Item1, v.Item2);
            }
            else
            {
                List<BorderItem> all;
                try { all = CarParkDress.Pavings(); } catch { all = new List<BorderItem>(); }
                var rows = all.Select(p => new TypePicker.Row { Key = p.Key, Title = p.Name, Sub = p.Variant ?? "" }).ToList();
                string key = TypePicker.Show(this, title, detail, rows, null, "Use This Item");
                if (key == null) return;
                it = all.First(p => p.Key == key);
            }
            if (it == null) return;
            // The stored name is "Name · Variant", or just the name when there is no variant.
            string name = it.Name + (string.IsNullOrEmpty(it.Variant) ? "" : " · " + it.Variant);
            switch (what)
            {
                case "surface": _t.Surface = it.Key; _t.SurfaceName = name; Changed("Surface"); break;
                case "planting": _t.EdgePlanting = it.Key; _t.EdgePlantingName = name; Changed("Edging"); break;
                case "aisle": _t.EdgeAisle = it.Key; _t.EdgeAisleName = name; Changed("Edging"); break;
                // Any value other than the three named ones, in practice "tactile", sets the
                // tactile item.
                default: _t.Tactile = it.Key; _t.TactileName = name; Changed("Tactile"); break;
            }
        }

        /// <summary>
        /// Opens a different type from the job's list and drops any unsaved edits to the current
        /// one. Choosing the same type, or cancelling, does nothing. Both copies are reset and the
        /// drawing is read again, because Used By depends on the type id.
        /// </summary>
        private void Types_Click(object sender, RoutedEventArgs e)
        {
            var all = Core.Walkways.WalkwayTypes.ForJob();
            var rows = all.Select(x => new TypePicker.Row { Key = x.Id, Title = x.Name, Sub = Len(x.WidthOf(_profile)) + " · " + x.Crossing }).ToList();
            string pick = TypePicker.Show(this, "Walkway Types", "The project's walkway types.", rows, _t.Id, "Open This Type");
            if (pick == null || pick == _t.Id) return;
            var p = Core.Walkways.WalkwayTypes.Resolve(all, pick);
            _before = p.Copy();
            _t = p.Copy();
            _renamedFrom = null;
            _lit = "";
            ReadDrawing();
            Build();
        }

        /// <summary>
        /// Saves a copy under a new id and trimmed name as a non-builtin type with sort 100, then
        /// makes it both the baseline and the working type, so nothing is pending. If Save returns
        /// false, the message is shown and the current type stays open.
        /// </summary>
        private void Duplicate_Click(object sender, RoutedEventArgs e)
        {
            string name = TextPrompt.Ask(this, "Duplicate Type", "The new type's name. It starts as this one; draw the paths that need it with it.", _t.Name + " 2");
            if (string.IsNullOrWhiteSpace(name)) return;
            var n = _t.Copy();
            n.Id = Core.Walkways.WalkwayTypes.NewId();
            n.Name = name.Trim();
            n.Builtin = false;
            n.Sort = 100;
            if (!Core.Walkways.WalkwayTypes.Save(n))
            {
                FootLine.Text = "No project is open — a type is kept by a project.";
                StateDot.Fill = Hn.Br(this, "HnAmber");
                return;
            }
            _before = n.Copy();
            _t = n;
            _renamedFrom = null;
            _lit = "";
            ReadDrawing();
            Build();
            // Set after Build, so it replaces the footer text that Build just wrote.
            FootLine.Text = "Duplicated as " + n.Name + ": no path uses it yet — pick it with LSWALKWAY ▸ Type.";
        }

        /// <summary>
        /// Keeps the first original name in _renamedFrom. Renaming back to it clears the marker, so
        /// "Main" → "Main A" → "Main" leaves no name change pending. A blank or unchanged name does
        /// nothing.
        /// </summary>
        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            string name = TextPrompt.Ask(this, "Rename Type", "The type's name, as LSWALKWAY and Health show it.", _t.Name);
            if (string.IsNullOrWhiteSpace(name) || name.Trim() == _t.Name) return;
            if (_renamedFrom == null) _renamedFrom = _t.Name;
            _t.Name = name.Trim();
            if (_renamedFrom == _t.Name) _renamedFrom = null;
            Changed("");
        }

        /// <summary>Off a walkway's own settings: back to its type.</summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (!One) return;
            _own = false;
            _t = _walk.TypeOf(Core.Walkways.WalkwayTypes.Known).Copy();
            _before = _ownBefore ? _before : _t.Copy();
            _lit = "";
            Build();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// One-walkway mode passes a copy of _t when own settings are on, or null when they are
        /// off, along with _width and a message chosen from the own-settings state. Type mode hands
        /// _t and the onSaved callback to SaveType. Either way the window closes afterwards.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (One)
            {
                Core.Walkways.WalkwayType own = _own ? _t.Copy() : null;
                double w = _width;
                string said = _own ? _walk.Name + "'s own settings saved and laid again"
                    : _ownBefore ? _walk.Name + " back to its type, laid again"
                    : _walk.Name + " laid again at its width";
                WalkwayEdit.SaveOwn(_cp, _walk.Id, own, w, said);
            }
            else
                WalkwayEdit.SaveType(_t, _onSaved);
            Close();
        }
    }
}
