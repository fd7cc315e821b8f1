using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LandscapeSuite.UI
{
    /// <summary>What Unassign is about to do: how many picked objects lose the item Assign To
    /// gave them, how many picked were never assigned, and each name the project remembers for
    /// them, ticked to be forgotten.</summary>
    internal sealed class UnassignQuestion
    {
        public int Count;
        public int NotAssigned;
        /// <summary>One line per remembered name that may be forgotten.</summary>
        public readonly List<string> Forget = new List<string>();
        /// <summary>After the answer: which of <see cref="Forget"/> to forget, in its order.</summary>
        public bool[] Ticked = new bool[0];
    }

    /// <summary>The question Unassign asks before it changes anything.</summary>
    internal static class UnassignAsk
    {
        /// <summary>True when the user goes ahead; the question's ticks are then set.</summary>
        public static bool Ask(ResourceDictionary kit, UnassignQuestion q)
        {
            if (q == null) return false;
            var w = new AskWindow(kit, "Unassign",
                "Each goes back to what it was before Assign To: the block it was, or its own hatch. One Ctrl+Z undoes it.",
                "Unassign " + q.Count);
            w.Para(q.Count + (q.Count == 1 ? " object was" : " objects were") + " given an item by Assign To"
                   + (q.NotAssigned > 0 ? "; " + q.NotAssigned + " picked " + (q.NotAssigned == 1 ? "was" : "were") + " not, and stay as they are" : "")
                   + ".");
            var boxes = new List<CheckBox>();
            if (q.Forget.Count > 0)
            {
                w.Para("The project remembers what these were assigned to, and Health asks about them again. Forget:");
                foreach (string line in q.Forget)
                {
                    var cb = new CheckBox { Content = line, IsChecked = true, Margin = new Thickness(0, 3, 0, 0),
                        Foreground = Hn.Br(w, "HnInk") };
                    boxes.Add(cb);
                    w.Body.Children.Add(cb);
                }
            }
            bool go = w.ShowDialog() == true;
            q.Ticked = boxes.Select(b => b.IsChecked == true).ToArray();
            return go;
        }
    }
}
