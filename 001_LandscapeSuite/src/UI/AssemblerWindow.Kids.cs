using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class AssemblerWindow
    {
        /// <summary>The set's own other pieces, where it left them: each named with where it
        /// stands and its turn, and a way to take it out of the set.</summary>
        void KidRows(Grid g, Construction c)
        {
            if (c == null || c.Kids == null || c.Kids.Count == 0) return;
            var all = new StackPanel();
            var inv = CultureInfo.InvariantCulture;
            for (int i = 0; i < c.Kids.Count; i++)
            {
                int at = i;
                SetChild k = c.Kids[i];
                string name = k.ItemId;
                try { var d = Db.BlockJobFirst(k.ItemId); if (d != null) name = d.Name; } catch { }
                var row = new WrapPanel();
                row.Children.Add(new TextBlock
                {
                    Text = name + " · at " + k.X.ToString("0.#", inv) + ", " + k.Y.ToString("0.#", inv)
                           + (k.Rot != 0 ? " · turned " + k.Rot.ToString("0.#", inv) + "°" : ""),
                    FontSize = 11, Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
                });
                row.Children.Add(Opt("Take Out", false, () =>
                {
                    Construction now = Cons();
                    if (at < now.Kids.Count) { now.Kids.RemoveAt(at); SetCons(now, true); }
                }));
                all.Children.Add(row);
            }
            Row(g, "pkids", "Its Pieces", all);
        }
    }
}
