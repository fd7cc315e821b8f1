/*
 * Lets the user choose which project items or bubbles take the library's version, then applies the
 * choices through Db. Offer asks Db to compare each item with the library and shows only the items
 * that differ, each as a ticked box with its differing fields listed beneath. OfferBubbles shows
 * every given id, with no comparison. Both fill the window by calling AddTick once per id, and
 * after the user confirms, Ticked reads the chosen ids back. A cancelled window changes nothing
 * and returns 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Update From the Library: the project's copies that differ from the library's record,
    /// each with what differs, ticked; the ticked ones take the library's version. The
    /// project's variants, hatches and codes stay as they were.
    /// </summary>
    public class UpdateFromLibraryWindow : AskWindow
    {
        /// <summary>
        /// Pairs each offered id with its box in the order they were added to Body; Regate and
        /// Ticked both read this list.
        /// </summary>
        private readonly List<KeyValuePair<string, CheckBox>> _ticks = new List<KeyValuePair<string, CheckBox>>();

        private UpdateFromLibraryWindow(Window owner, string title, string note, string go)
            : base(owner, title, note, go) { }

        /// <summary>Offer the items whose project copy differs from the library; returns how
        /// many took the library's version (0 when none differ or the user left them).</summary>
        public static int Offer(Window owner, IEnumerable<string> ids, Func<string, string> nameOf)
        {
            // Only items with at least one diff row are added here, so the window never lists an
            // unchanged item.
            var differ = new List<KeyValuePair<string, List<LibraryDiffRow>>>();
            // Null or empty ids are dropped and duplicates are compared once, e.g. ["a", "a", "",
            // "b"] compares a and b.
            foreach (string id in (ids ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.Ordinal))
            {
                List<LibraryDiffRow> rows;
                // A failed comparison is noted and that item is skipped, so the rest are still
                // compared.
                try { rows = Db.DiffWithLibrary(id); }
                catch (Exception ex) { Fault.Note("UpdateFromLibraryWindow — " + id + " was not compared", ex); continue; }
                if (rows != null && rows.Count > 0) differ.Add(new KeyValuePair<string, List<LibraryDiffRow>>(id, rows));
            }
            // Returns before any window is built when nothing differs.
            if (differ.Count == 0) return 0;

            var w = new UpdateFromLibraryWindow(owner, "Update From the Library",
                "The project's variants, hatches and codes stay as they were.",
                "Take the Library's Version");
            w.Para(differ.Count == 1
                ? "The library's record of this item has changed since the project took its copy."
                : differ.Count + " items differ from the library's record. Untick any to keep the project's copy.");
            foreach (var kv in differ)
            {
                string name = null;
                // A missing or throwing name lookup leaves name null, so the id itself becomes the
                // label in AddTick below.
                try { name = nameOf != null ? nameOf(kv.Key) : null; } catch { name = null; }
                var lines = new StackPanel { Margin = new Thickness(22, 0, 0, 6) };
                // Adds one line per differing field, e.g. a project value 2 and library value 3
                // for Height show as "Height: 2 → 3"; a null side shows as blank.
                foreach (var r in kv.Value)
                    lines.Children.Add(new TextBlock
                    {
                        Text = r.What + ": " + (r.InProject ?? "") + " → " + (r.InLibrary ?? ""),
                        FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Hn.Br(w, "HnInk3"),
                    });
                w.AddTick(kv.Key, string.IsNullOrEmpty(name) ? kv.Key : name, lines);
            }
            if (w.ShowDialog() != true) return 0;
            int n = 0;
            // Applies each ticked id separately; n counts only calls that returned true, so a
            // refused or throwing item lowers the total without stopping the others.
            foreach (string id in w.Ticked())
            {
                try { if (Db.TakeLibraryVersion(id)) n++; }
                catch (Exception ex) { Fault.Note("UpdateFromLibraryWindow — " + id + " did not take the library's version", ex); }
            }
            return n;
        }

        /// <summary>Offer the project's bubbles that differ from their library: the ticked take
        /// the library's drawing, the unticked are left (and not offered again until the
        /// library changes).</summary>
        public static int OfferBubbles(Window owner, IList<string> ids)
        {
            // Same filtering as Offer, but there is no diff step, so every surviving id is
            // offered.
            var list = (ids ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.Ordinal).ToList();
            if (list.Count == 0) return 0;
            var w = new UpdateFromLibraryWindow(owner, "Update the Project's Bubbles",
                "An unticked bubble keeps the project's drawing and is not offered again until the library changes it.",
                "Take the Library's Drawing");
            w.Para(list.Count == 1
                ? "A bubble the project wears has changed in the library."
                : list.Count + " bubbles the project wears have changed in the library.");
            foreach (string id in list) w.AddTick(id, id, null);
            if (w.ShowDialog() != true) return 0;
            var ticked = new HashSet<string>(w.Ticked(), StringComparer.Ordinal);
            int n = 0;
            // Walks the whole list rather than only the ticked set, because each unticked bubble
            // is also passed to LeaveLibraryBubble.
            foreach (string id in list)
            {
                try
                {
                    if (ticked.Contains(id)) { if (Db.TakeLibraryBubble(id)) n++; }
                    else Db.LeaveLibraryBubble(id);
                }
                catch (Exception ex) { Fault.Note("UpdateFromLibraryWindow — bubble " + id, ex); }
            }
            return n;
        }

        private void AddTick(string id, string label, UIElement below)
        {
            var cb = new CheckBox
            {
                Content = label, IsChecked = true, Foreground = Hn.Br(this, "HnInk"),
                Margin = new Thickness(0, 4, 0, 2),
            };
            // Both ticking and unticking re-run Regate, so Gate is told whether any box is still
            // ticked.
            cb.Checked += (s, e) => Regate();
            cb.Unchecked += (s, e) => Regate();
            Body.Children.Add(cb);
            if (below != null) Body.Children.Add(below);
            _ticks.Add(new KeyValuePair<string, CheckBox>(id, cb));
        }

        private void Regate()
        {
            bool any = _ticks.Any(t => t.Value.IsChecked == true);
            Gate(any, any ? null : "Tick at least one, or Cancel to keep them all.");
        }

        private List<string> Ticked()
        {
            return _ticks.Where(t => t.Value.IsChecked == true).Select(t => t.Key).ToList();
        }
    }
}
