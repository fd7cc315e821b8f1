/*
 * Shows the project's sheets as clickable rows in a dialog and returns the one clicked, and routes
 * context-menu picks so each action runs after its menu has closed. In the dialog, the constructor
 * stores the rows and the current sheet id, sets the head and foot text, and Fill builds one
 * bordered row per sheet; a click stores that row in Chosen and ends the dialog with true. In
 * DropMenu, each menu gets one State record in a weak table. Item clicks go through Run, which
 * hands the action to the menu's MenuPick with two callbacks: one closes the menu, and the other
 * queues the action on the dispatcher or holds it until Closed fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>Picks the sheet a drawing is drawn on, from the project's sheets.</summary>
    public partial class DrawnOnWindow
    {
        private readonly List<SectionOld.SheetRow> _rows;
        private readonly string _now;

        /// <summary>
        /// Stays null when the dialog ends through Cancel, since only a row click sets it.
        /// </summary>
        public SectionOld.SheetRow Chosen { get; private set; }

        public DrawnOnWindow(string letter, List<SectionOld.SheetRow> rows, string nowSheetId)
        {
            InitializeComponent();
            // An un-owned dialog opens behind AutoCAD when AutoCAD is raised.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            // A null list is treated as empty, so Count and All below need no null check; with no
            // rows Fill shows only the hint.
            _rows = rows ?? new List<SectionOld.SheetRow>();
            // A null id becomes empty, so the comparison in Row needs no null check.
            _now = nowSheetId ?? "";
            HeadText.Text = SectionOld.DrawnOnHead(letter);
            // Only rows not marked NotYet are counted: three real sheets give "3 sheets in the
            // project", and one gives "1 sheet in the project".
            int real = _rows.Count(r => !r.NotYet);
            FootText.Text = real == 0 ? "The project has no sheets yet"
                                      : real + (real == 1 ? " sheet" : " sheets") + " in the project";
            Fill();
        }

        private void Fill()
        {
            ListHost.Children.Clear();
            foreach (var r in _rows) ListHost.Children.Add(Row(r));
            // All is true on an empty list too, so the hint appears both when there are no rows
            // and when every row is NotYet.
            if (_rows.All(r => r.NotYet))
                ListHost.Children.Add(Hn.Hint(this, "The project has no sheets yet: Sheets ▸ Set Up the Sheets makes them."));
        }

        private System.Windows.UIElement Row(SectionOld.SheetRow r)
        {
            // The row whose Id equals the current sheet id gets the selected colours and tooltip;
            // it can still be clicked and chosen again.
            bool now = r.Id == _now;
            var t = new System.Windows.Controls.TextBlock
            {
                Text = r.Words, FontSize = 11.5,
                FontWeight = r.NotYet ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.SemiBold,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                Margin = new System.Windows.Thickness(10, 6, 10, 6),
                Foreground = now ? Hn.Br(this, "HnSelInk") : r.NotYet ? Hn.Br(this, "HnInk3") : Hn.Br(this, "HnInk")
            };
            var b = new System.Windows.Controls.Border { Child = t };
            b.Background = now ? Hn.Br(this, "HnSel") : System.Windows.Media.Brushes.Transparent;
            b.Cursor = System.Windows.Input.Cursors.Hand;
            b.BorderBrush = Hn.Br(this, "HnRowLine");
            b.BorderThickness = new System.Windows.Thickness(0, 0, 0, 1);
            // The current sheet's tooltip wins, then NotYet rows, which show no DWG-NO, then the
            // sheet's Number.
            b.ToolTip = now ? "Drawn on this now" : r.NotYet ? "Its DWG-NO reads —" : "Its DWG-NO reads " + r.Number;
            // Each handler captures its own r, so the clicked border returns its own row as
            // Chosen.
            b.MouseLeftButtonUp += (s, e) => { Chosen = r; Hn.EndDialog(this, new System.Nullable<bool>(true)); };
            return b;
        }
        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) { Hn.EndDialog(this, new System.Nullable<bool>(false)); }
    }

    /// <summary>
    /// Right-click menus whose picks run once, after the menu has closed, with any fault noted.
    /// </summary>
    internal static class DropMenu
    {
        /// <summary>
        /// Weak keys let a menu be collected together with its record, and GetValue builds each
        /// record once, so the Opened and Closed hooks are attached once per menu.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Controls.ContextMenu, State> States
            = new System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Controls.ContextMenu, State>();

        private sealed class State
        {
            /// <summary>
            /// Closed is reset on each opening and set on closing, so together the two flags tell
            /// whether the menu is up now.
            /// </summary>
            public bool Opened, Closed;
            /// <summary>
            /// Holds one action at most; a second held pick overwrites the first before Closed
            /// fires.
            /// </summary>
            public System.Action Pending;
            public MenuPick Pick = new MenuPick();
        }

        // One record per menu, hooked to its Opened and Closed the first time it is seen.
        // A pick held while the menu was up runs once the menu has closed.
        private static State Of(System.Windows.Controls.ContextMenu menu)
        {
            return States.GetValue(menu, m => {
                var st = new State();
                // Each opening starts a fresh MenuPick, so picks from an earlier opening do not
                // carry over.
                m.Opened += (a, b) => { st.Opened = true; st.Closed = false; st.Pick = new MenuPick(); };
                m.Closed += (a, b) => {
                    st.Closed = true;
                    // The held action is cleared before it is queued, so a repeated Closed event
                    // cannot run it twice.
                    var held = st.Pending; st.Pending = null;
                    if (held != null) Later(m, held);
                };
                return st;
            });
        }

        // Registers a menu up front, so its Opened and Closed are watched from the start.
        internal static void Watch(System.Windows.Controls.ContextMenu menu)
        {
            if (menu != null) Of(menu);
        }

        // Hooks an item's Click to run the action through the menu's pick; the click is marked handled.
        public static System.Windows.Controls.MenuItem On(System.Windows.Controls.ContextMenu menu,
                                                           System.Windows.Controls.MenuItem item, System.Action act)
        {
            if (item == null) return null;
            if (menu != null) Of(menu);
            item.Click += (s, e) => { e.Handled = true; Run(menu, act); };
            return item;
        }

        public static System.Windows.Controls.MenuItem On(System.Windows.Controls.MenuItem item, System.Action act)
        {
            if (item == null) return null;
            // The menu is looked up at click time, so the item may be placed into a menu after
            // this call. A menu first met here has not recorded Opened, so Run queues the action
            // at once instead of holding it.
            item.Click += (s, e) => { e.Handled = true; Run(MenuOf(item), act); };
            return item;
        }

        // The menu an item sits in, looked for up to eight steps up. None found returns null,
        // and Run runs the action directly.
        private static System.Windows.Controls.ContextMenu MenuOf(System.Windows.Controls.MenuItem item)
        {
            System.Windows.DependencyObject d = item;
            // The item itself is the first of the eight nodes checked; each step takes the logical
            // parent, or else the ItemsControl holding the item as a container.
            for (int i = 0; d != null && i < 8; i++)
            {
                if (d is System.Windows.Controls.ContextMenu c) return c;
                d = System.Windows.LogicalTreeHelper.GetParent(d)
                    ?? System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(d);
            }
            return null;
        }

        public static System.Windows.Controls.MenuItem Item(System.Windows.Controls.ContextMenu menu,
                                                            string header, System.Action act, bool on = true, object tip = null)
        {
            // Passing false shows the item disabled; a tooltip is set only when one is given.
            var it = new System.Windows.Controls.MenuItem { Header = header, IsEnabled = on };
            if (tip != null) it.ToolTip = tip;
            return On(menu, it, act);
        }

        public static void Open(System.Windows.Controls.ContextMenu menu, System.Windows.UIElement anchor, System.Windows.FrameworkElement owner)
        {
            if (menu == null) return;
            // Registered before IsOpen is set, so this opening's Opened event is caught.
            Of(menu);
            // A styling failure is ignored, so the menu still opens.
            try { DarkMenu.Apply(menu, owner); } catch { }
            menu.PlacementTarget = anchor;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        internal static bool Run(System.Windows.Controls.ContextMenu menu, System.Action act)
        {
            // With no menu there is nothing to close or wait for, so the action runs at once and
            // Run reports true.
            if (menu == null) { Safe(act); return true; }
            var st = Of(menu);
            // The first callback closes the menu if it is still open. The second queues the action
            // when this menu was never seen opening or has already closed, and otherwise holds it
            // as Pending for the Closed handler.
            return st.Pick.Pick(
                () => { try { if (menu.IsOpen) menu.IsOpen = false; } catch { } },
                a => { if (!st.Opened || st.Closed) Later(menu, a); else st.Pending = a; },
                act);
        }

        private static void Later(System.Windows.Controls.ContextMenu menu, System.Action a)
        {
            // ContextIdle runs the action after the dispatcher's higher-priority work, such as
            // input and layout, so the menu's closing has been processed first.
            menu.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                new System.Action(() => {
                    // A failure clearing the anchor does not stop the action from running.
                    try { menu.PlacementTarget = null; } catch { }
                    Safe(a);
                }));
        }

        private static void Safe(System.Action a)
        {
            if (a == null) return;
            // Exceptions from the action are noted through Core.Fault.Note and not rethrown, so a
            // failing pick does not escape the dispatcher callback or the click handler.
            try { a.Invoke(); }
            catch (Exception ex) { Core.Fault.Note("A menu's pick", ex); }
        }
    }
}
