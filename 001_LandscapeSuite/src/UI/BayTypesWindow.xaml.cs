using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Drawing.CarParks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace LandscapeSuite.UI
{
    /// <summary>Bay Types — the drawing's bay types, one tile each; click a tile then the bays it turns, or drag a tile onto one ("Make ▸ Bay Types…").</summary>
    public partial class BayTypesWindow : Window
    {
        private static BayTypesWindow _open;

        // Screen px -> client px for the drawing window the drop landed on.
        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(IntPtr hWnd, ref POINT lpPoint);

        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>"Make ▸ Bay Types…".</summary>
        public static void Run()
        {
            try
            {
                // A second Run reuses the open window and reloads it, so at most one Bay Types
                // window exists at a time.
                if (_open != null) { _open.Reload(); _open.Activate(); return; }
                var w = new BayTypesWindow();
                // Parenting to the AutoCAD main window keeps this window above the drawing; if
                // that fails the window still opens, only unowned.
                try { new WindowInteropHelper(w).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
                catch { }
                _open = w;
                // The reference check clears _open only if it still points at this window, so a
                // closing window never drops a newer one.
                w.Closed += delegate { if (ReferenceEquals(_open, w)) _open = null; };
                w.Show();
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("BayTypesWindow.Run", ex); }
        }
        public BayTypesWindow()
        {
            InitializeComponent();
            Hn.FitScreen(this);
            // Falls back to 500 ms when the system double-click time cannot be read.
            int dbl = 500; try { dbl = System.Windows.Forms.SystemInformation.DoubleClickTime; } catch { }
            // The extra 20 ms sets the pick to fire just after a second click could still arrive;
            // with a 500 ms double-click time it fires at 520 ms.
            _arm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(dbl + 20) };
            _arm.Tick += delegate {
                _arm.Stop();
                // The pending id is taken and cleared before picking starts, so a tick fires at
                // most one pick per click.
                string id = _armFor;
                _armFor = null;
                if (id != null) StartPicking(id);
            };
            Activated += delegate { if (!_dragging) Reload(); };   // a tile's silent re-draw (a copied sticky) is picked up on return
            Reload();
        }

        private List<CarParkType> _types = new List<CarParkType>();
        private Dictionary<string, Dictionary<string, int>> _counts = new Dictionary<string, Dictionary<string, int>>();
        private CarParkProfile _profile = new CarParkProfile();
        private TypeUnits _u = new TypeUnits();
        private string _sel = "cpt-bay-standard";                 // the type a click will apply
        private readonly Dictionary<string, Border> _tiles = new Dictionary<string, Border>();
        private readonly DispatcherTimer _arm;                    // a click is held back by the double-click time: a second click opens Edit instead
        private string _armFor;
        private Point? _dragFrom;                                 // a press on a tile, until the pointer has travelled far enough to be a drag
        private string _dragId;                                   // the tile being dragged onto a bay
        private bool _dragging;                                   // a drag is in flight: the window's silent re-draw is held until it ends

        /// <summary>The selected tile's type.</summary>
        private CarParkType Sel { get { return _types.FirstOrDefault(t => t.Id == _sel) ?? _types.FirstOrDefault(); } }

        /// <summary>A drawing length in the active system.</summary>
        private string Len(double mm) { return _u.Len(mm); }

        private void Reload()
        {
            // If the job's types cannot be read, the seed types are shown so the shelf is never
            // empty from a read fault.
            try { _types = CarParkTypes.ForJob(); } catch (System.Exception ex) { Core.Fault.Note("BayTypesWindow — the types", ex); _types = CarParkTypes.Seeds(); }
            string _;
            try { _profile = CarParkProfile.Resolve(out _); } catch { _profile = new CarParkProfile(); }
            _u = TypeUnits.OfActive();
            _counts = TypeUnits.CountsOfActive();
            ProfileText.Text = "Code Profile · " + (_profile.Name ?? "Default");
            var parks = _counts.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
            // The bay total per car park leaves out island types, so islands never swell the bay
            // count.
            ParkText.Text = parks.Count == 0
                ? "No car park in this drawing"
                : string.Join(" · ", parks.Select(p => p + " · " + _counts[p].Where(kv => !IsIsland(kv.Key)).Sum(kv => kv.Value) + " bays"));
            Build();
            // An existing footer message, such as the result of a drop, is kept across a reload;
            // the hint is shown only when the footer is empty.
            if (FootLine.Text.Length == 0)
                Say(parks.Count == 0
                    ? "Lay a car park first (LSCARPARK): its bays then take these types."
                    : "Click a type, then the bays in the drawing; Esc ends. Or drag a type onto a bay. Double-click a type to edit it.", false);
        }

        private bool IsIsland(string typeId)
        {
            var t = _types.FirstOrDefault(x => x.Id == typeId);
            // An id with no loaded type is judged by its prefix alone, so counts for a removed
            // island type still stay out of the bay total.
            return t == null ? typeId.StartsWith("cpt-isl", StringComparison.Ordinal) : t.IsIsland;
        }

        private void Say(string s, bool warn)
        {
            FootLine.Text = s; FootLine.ToolTip = s;
            StateDot.Fill = Hn.Br(this, warn ? "HnAmber" : "HnOk");
        }

        /// <summary>The whole type shelf.</summary>
        private void Build()
        {
            BodyHost.Children.Clear();
            _tiles.Clear();
            BodyHost.Children.Add(new TextBlock { Text = "In this drawing now, against the Code Profile. Drag a type onto a bay, or click a type and then the bays; Esc ends.", Style = (Style)FindResource("HnHint"), Margin = new Thickness(0, 0, 0, 10) });
            BodyHost.Children.Add(Head("Bay Types"));
            var bays = new WrapPanel();
            foreach (var t in _types.Where(x => !x.IsIsland)) bays.Children.Add(Tile(t));
            BodyHost.Children.Add(bays);
            BodyHost.Children.Add(Head("Island Types"));
            var islands = new WrapPanel();
            foreach (var t in _types.Where(x => x.IsIsland)) islands.Children.Add(Tile(t));
            BodyHost.Children.Add(islands);
            var sel = Sel;
            ApplyBtn.Content = sel == null ? "Click the Bays" : "Make " + (sel.IsIsland ? "Islands " : "Bays ") + sel.Name + "…";
            // Apply needs both a selected type and at least one car park in the drawing.
            ApplyBtn.IsEnabled = sel != null && _counts.Count > 0;
            ApplyBtn.ToolTip = _counts.Count == 0 ? "No car park in this drawing yet"
                : "Click the " + (sel != null && sel.IsIsland ? "islands" : "bays") + " in the drawing; Esc ends — one Ctrl+Z takes them all back";
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(ApplyBtn, true);
            EditBtn.IsEnabled = sel != null;
            DuplicateBtn.IsEnabled = sel != null;
        }

        /// <summary>Repaints the selection in place: the tiles and the Apply button.</summary>
        private void Paint()
        {
            foreach (var kv in _tiles)
            {
                bool on = kv.Key == _sel;
                kv.Value.Background = Hn.Br(this, on ? "HnSel" : "HnSunken");
                kv.Value.BorderBrush = Hn.Br(this, on ? "HnSelEdge" : "HnEdge");
                var body = kv.Value.Child as StackPanel;
                // Child order follows Tile: 0 picture, 1 name, 2 size, 3 count; the picture at 0
                // is skipped.
                if (body != null)
                    for (int i = 1; i < body.Children.Count; i++)
                    {
                        var cap = body.Children[i] as TextBlock;
                        if (cap == null) continue;
                        // Only the count line (index 3) is checked, and an empty count reads "none
                        // drawn here", shown in the fainter ink as Tile draws it.
                        bool zero = i == 3 && (cap.Text ?? "").StartsWith("none", StringComparison.Ordinal);
                        cap.Foreground = Hn.Br(this, on ? "HnSelInk" : i == 1 ? "HnInk" : (i == 2 || zero) ? "HnInk3" : "HnInk2");
                    }
            }
            var sel = Sel;
            ApplyBtn.Content = sel == null ? "Click the Bays" : "Make " + (sel.IsIsland ? "Islands " : "Bays ") + sel.Name + "…";
        }

        private UIElement Head(string text)
        {
            return new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = Hn.Br(this, "HnInk2"), Margin = new Thickness(0, 2, 0, 6) };
        }

        /// <summary>The drawing's count line for this type: "in Restaurant: 1 · in Station A: 8". None is not left out but said out loud.</summary>
        private string CountLine(CarParkType t, out bool none)
        {
            var parts = new List<string>();
            foreach (var kv in _counts.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                int n;
                // Car parks with a zero count for this type are left out, the same as ones that
                // lack the type.
                if (kv.Value.TryGetValue(t.Id, out n) && n > 0)
                    parts.Add("in " + kv.Key + ": " + n);
            }
            none = parts.Count == 0;
            return none ? "none drawn here" : string.Join(" · ", parts);
        }

        /// <summary>One type tile: its picture, its name, its size, its count; click picks it up, drag drops it onto a bay.</summary>
        private UIElement Tile(CarParkType t)
        {
            bool on = t.Id == _sel;
            var plan = t.IsIsland ? TypePictures.IslandPlan(t, _profile, 136, 106) : TypePictures.BayPlan(t, _profile, 136, 106, null);
            var body = new StackPanel();
            body.Children.Add(new Border { Height = 108, Background = Hn.Br(this, "HnShot"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1), Child = plan, ClipToBounds = true });
            body.Children.Add(new TextBlock { Text = t.Name, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0), Foreground = Hn.Br(this, on ? "HnSelInk" : "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis });
            body.Children.Add(Hn.Number(new TextBlock { Text = CarParkTypes.SizeOf(t, _profile, Len), FontSize = 10.5, Foreground = Hn.Br(this, on ? "HnSelInk" : "HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis }));
            bool none;
            string count = CountLine(t, out none);
            body.Children.Add(new TextBlock { Text = count, FontSize = 11, Margin = new Thickness(0, 3, 0, 0), Foreground = Hn.Br(this, on ? "HnSelInk" : (none ? "HnInk3" : "HnInk2")), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = count });
            var tile = new Border { Width = 150, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(6), BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                Background = Hn.Br(this, on ? "HnSel" : "HnSunken"), BorderBrush = Hn.Br(this, on ? "HnSelEdge" : "HnEdge"), Child = body,
                ToolTip = t.IsIsland ? "Click, then the islands; drag onto an island; double-click to edit the type" : "Click, then the bays; drag onto a bay; double-click to edit the type" };
            string id = t.Id;
            // A plain click PICKS the type up (then the bays are clicked); a DOUBLE-click edits it instead. The two must not race: a deferred pick honours a second click that arrives inside the double-click time.
            tile.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
                // A double-click cancels the pending pick and any drag start, so Edit opens
                // without Make Bays running as well.
                if (e.ClickCount >= 2) {
                    _arm.Stop(); _armFor = null; _dragFrom = null;
                    OpenEdit(id);
                    e.Handled = true;
                    return;
                }
                // A single click selects at once and records the press point; the pick itself
                // waits for the timer.
                _sel = id; _dragFrom = e.GetPosition(this); _dragId = id;
                Paint();
                _armFor = id;                       // ...only after the second-click window has passed: a second click on the same tile must open Edit, not run Make Bays
                // Restarting the timer makes the latest click the only pending one.
                _arm.Stop(); _arm.Start();
            };
            _tiles[t.Id] = tile;
            // A drag from a tile drops THE TYPE onto a bay.
            tile.MouseMove += delegate(object s, MouseEventArgs e) { DragMaybe(e); };
            // Releasing the button ends the drag candidate, so a later move with the button up
            // never starts a drag.
            tile.MouseLeftButtonUp += delegate { _dragFrom = null; };
            return tile;
        }

        /// <summary>Arms the picking of one type: the next CLICKED bay --or island-- makes the type; Esc ends. The tiles and the Apply button apply the same way.</summary>
        private void StartPicking(string id)
        {
            var t = _types.FirstOrDefault(x => x.Id == id);
            if (t == null) return;
            if (_counts.Count == 0) { Say("No car park in this drawing: lay one first (LSCARPARK).", true); return; }
            Say("Click the " + (t.IsIsland ? "islands" : "bays") + " to make them " + t.Name + " in the drawing; Esc ends.", false);
            ActCommands.Run("LSCARPARKAPPLYTYPE", () => {
                CarParkTypeApply.PickAndApply(id);
                try { Dispatcher.BeginInvoke(new Action(Reload)); } catch { }
            });
        }

        // ---- actions -----------------------------------------------------------------------

        private void Apply_Click(object sender, RoutedEventArgs _) { var t = Sel; if (t != null) StartPicking(t.Id); }

        /// <summary>Holds the drag back until the pointer has really moved — a click on a tile picks the type up, it does not drag it.</summary>
        private void DragMaybe(MouseEventArgs e)
        {
            if (_dragFrom == null || _dragId == null || e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(this);
            // A drag starts only once the pointer passes the system drag distance on either axis;
            // smaller moves stay a click.
            if (Math.Abs(p.X - _dragFrom.Value.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(p.Y - _dragFrom.Value.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _arm.Stop();                              // the drag owns this click: no Make Bays run arrives as well
            _armFor = null;
            string id = _dragId;
            _dragFrom = null;
            StartDrag(id);
        }

        /// <summary>
        /// Drags one TYPE onto a bay of the drawing: a drag-and-drop onto the drawing window, reading back
        /// WHERE it landed (DragEventArgs.X/Y: screen px).
        /// </summary>
        private void StartDrag(string id)
        {
            var t = _types.FirstOrDefault(x => x.Id == id);
            if (t == null) return;
            var info = new TypeDropTarget();
            // While the drag runs, Activated skips its reload so the tiles are not rebuilt under
            // the drag; finally clears the flag even when the drag fails.
            _dragging = true;
            try { Autodesk.AutoCAD.ApplicationServices.Application.DoDragDrop(this, "LandscapeSuite.CarParkType", System.Windows.DragDropEffects.Copy, info); }
            catch (System.Exception ex) { Core.Fault.Note("BayTypesWindow — the drag did not start", ex); Say("The drag did not start: " + ex.Message, true); return; }
            finally { _dragging = false; }
            // Dropped stays false unless the drawing window's OnDrop ran, so a drop elsewhere
            // changes nothing.
            if (!info.Dropped) { Say("Dropped outside the drawing: nothing changed.", true); return; }
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { Say("No drawing is open: nothing changed.", true); return; }
            Point3d wp;
            try
            {
                // The drop comes in screen pixels; PointToWorld needs pixels relative to the
                // drawing window, hence ScreenToClient first.
                var pt = new POINT { X = info.Screen.X, Y = info.Screen.Y };
                ScreenToClient(doc.Window.Handle, ref pt);
                wp = doc.Editor.PointToWorld(new System.Windows.Point(pt.X, pt.Y));
            }
            catch (System.Exception ex) { Core.Fault.Note("BayTypesWindow — the drop point was not read", ex); Say("The drop point could not be read: nothing changed. Click the type, then the bays.", true); return; }
            ObjectId bay = CarParkTypeApply.BayAt(doc.Database, wp);
            // A drop on a spot with no bay or island is refused without touching the drawing.
            if (bay.IsNull) { Say("Dropped on nothing " + t.Name + " can take: drop it inside a car park's " + (t.IsIsland ? "island" : "bay") + ".", true); return; }
            Say(t.Name + " dropped on a " + (t.IsIsland ? "piece" : "bay") + " — it is redrawn as " + t.Name + ".", false);
            // The change runs as a named command, and the shelf reloads afterwards on the UI
            // thread so its counts are fresh.
            ActCommands.Run("LSCARPARKAPPLYTYPE", () => {
                CarParkTypeApply.ApplyAt(id, bay);
                try { Dispatcher.BeginInvoke(new Action(Reload)); } catch { }
            });
        }

        /// <summary>A drop target only to read WHERE the drawing window got the drop.</summary>
        private sealed class TypeDropTarget : Autodesk.AutoCAD.Windows.DropTarget
        {
            public bool Dropped;
            public System.Drawing.Point Screen;
            /// <summary>
            /// Copy is accepted on enter and on every move so the drawing window allows the drop.
            /// </summary>
            public override void OnDragEnter(System.Windows.Forms.DragEventArgs e) { e.Effect = System.Windows.Forms.DragDropEffects.Copy; }
            public override void OnDragOver(System.Windows.Forms.DragEventArgs e) { e.Effect = System.Windows.Forms.DragDropEffects.Copy; }
            public override void OnDrop(System.Windows.Forms.DragEventArgs e)
            {
                Dropped = true;
                Screen = new System.Drawing.Point(e.X, e.Y);
            }
        }

        // ---- the type's own window --------------------------------------------------------

        /// <summary>The type's own window on this type; when the edit lands, this list redraws.</summary>
        private void OpenEdit(string id)
        {
            var t = _types.FirstOrDefault(x => x.Id == id);
            if (t == null) return;
            _sel = id;
            // Selecting the edited type and rebuilding marks its tile before the edit window
            // opens.
            Build();
            EditTypeWindow.Open(t, () => {
                try { Dispatcher.BeginInvoke(new Action(Reload)); } catch { }
            });
        }

        private void Edit_Click(object sender, RoutedEventArgs _) { var t = Sel; if (t != null) OpenEdit(t.Id); }

        private void Duplicate_Click(object sender, RoutedEventArgs _)
        {
            var t = Sel;
            if (t == null) return;
            string name = TextPrompt.Ask(this, "Duplicate Type", "The new type's name. It starts as " + t.Name + "; then give it to the " + (t.IsIsland ? "islands" : "bays") + " you want.", t.Name + " 2");
            if (string.IsNullOrWhiteSpace(name)) return;
            var copy = t.Copy();
            // The copy gets a new id and drops the built-in flag and role, so it never stands in
            // for the type it came from.
            copy.Id = CarParkTypes.NewId(t.Kind);
            copy.Name = name.Trim();
            copy.Builtin = false;
            copy.Role = "";
            copy.Sort = 100;
            // Types are stored with a project; without one the copy is discarded and the selection
            // is left as it was.
            if (!CarParkTypes.Save(copy)) { Say("No project is open — a type is kept by a project.", true); return; }
            _sel = copy.Id;
            Reload();
            Say("Duplicated as " + copy.Name + ": click it, then the " + (t.IsIsland ? "islands" : "bays") + " that take it.", false);
        }

        private void Close_Click(object sender, RoutedEventArgs _) { Close(); }
    }
}
