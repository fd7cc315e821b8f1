using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // The card's small readers: the plant's values (its own, the library's, shown in the
    // card's unit), its text rows, the photo slots and the right column's extras.
    public partial class PlantCardWindow
    {
        private int _slotShown;

        private Brush B(string key) { return Hn.Br(this, key); }

        /// <summary>The card's stored value of a field, trimmed; "" when it has none.</summary>
        private string P(string key)
        {
            string v;
            return _props != null && key != null && _props.TryGetValue(key, out v) ? (v ?? "").Trim() : "";
        }

        // The library's value of a field.
        private string LibOf(string key)
        {
            string v;
            return _lib != null && key != null && _lib.TryGetValue(key, out v) ? (v ?? "").Trim() : "";
        }

        /// <summary>A size field as the card shows it: in the card's unit, to three figures.</summary>
        private string Sz(string key)
        {
            string now = Now(key);
            if (now.Length == 0) return "";
            return PlantUnits.Three(PlantUnits.Show(now, key, _unit), _unit);
        }

        /// <summary>Whether this project holds its own value of the field, other than the library's.</summary>
        private bool Over(string key)
        {
            if (_tier != Tier.Job && _tier != Tier.Placed) return false;
            return !string.Equals(P(key), LibOf(key), StringComparison.Ordinal);
        }

        /// <summary>A field's text as a row's value; a dash when it has none.</summary>
        private TextBlock T(string key)
        {
            string v = Now(key);
            var tb = Text(v.Length > 0 ? v : "—");
            if (v.Length == 0) tb.Foreground = B("HnInk3");
            return tb;
        }

        /// <summary>Words as a row's value.</summary>
        private TextBlock Text(string s)
        {
            return new TextBlock { Text = s ?? "", FontSize = 12, Foreground = B("HnInk"), TextWrapping = TextWrapping.Wrap, LineHeight = 16 };
        }

        /// <summary>The width a label takes when laid out.</summary>
        private static double LabelW(TextBlock tb)
        {
            if (tb == null) return 0;
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return tb.DesiredSize.Width;
        }

        /// <summary>The shelf the plant sits on.</summary>
        private string ShelfName()
        {
            if (_def == null || _cats == null) return "";
            var c = _cats.FirstOrDefault(x => x != null && x.Id == _def.CategoryId);
            return c == null ? "" : c.Name ?? "";
        }

        /// <summary>Read the plant again (the project's own values on a project card, the
        /// library's record otherwise, and its photos), then build the card.</summary>
        private void Reload()
        {
            try
            {
                if (_def != null && !string.IsNullOrEmpty(_def.Id))
                {
                    _lib = Db.GetBlockProps(_def.Id) ?? new Dictionary<string, string>();
                    _props = _tier == Tier.Job || _tier == Tier.Placed ? (Db.ItemProps(_def.Id) ?? new Dictionary<string, string>()) : _lib;
                    _photos = Db.GetBlockPhotoSlots(_def.Id) ?? new Dictionary<int, string>();
                }
            }
            catch (Exception ex) { Fault.Note("PlantCardWindow — the plant was not read again", ex); }
            if (_props == null) _props = new Dictionary<string, string>();
            if (_lib == null) _lib = new Dictionary<string, string>();
            if (_photos == null) _photos = new Dictionary<int, string>();
            Build();
        }

        /// <summary>Add to the card's right column.</summary>
        private void AddRight(UIElement e)
        {
            if (e != null) Host.Children.Add(e);
        }

        /// <summary>This project's own columns on the plant, one tile each, in the Custom Properties group.</summary>
        private void OwnTile()
        {
            if (_ownHost == null) return;
            _ownHost.Children.Clear();
            List<Db.OwnColumn> own;
            try { own = Db.OwnColumns("soft"); }
            catch (Exception e) { Fault.Note("PlantCardWindow — this project's own columns are not read", e); own = new List<Db.OwnColumn>(); }
            if (own.Count == 0) { _ownHost.Children.Add(Small("None yet: Project Items adds the project's own columns.")); return; }
            var wrap = new WrapPanel();
            foreach (var c in own.OrderBy(x => x.Sort))
            {
                string v = P(c.Key);
                var tile = new Border
                {
                    BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Padding = new Thickness(6, 3, 6, 4),
                    Margin = new Thickness(0, 0, 6, 6), MinWidth = 90,
                    Child = new StackPanel { Children = { Small(c.Header()), Text(v.Length > 0 ? v : "—") } },
                };
                wrap.Children.Add(tile);
            }
            _ownHost.Children.Add(wrap);
        }

        /// <summary>The photo at slot <paramref name="at"/> large, the first <paramref name="count"/>
        /// slots as thumbs under it; a thumb shows its photo.</summary>
        private UIElement Slot(int at, int count)
        {
            int shown = _slotShown >= 0 && _slotShown < Math.Max(1, count) ? _slotShown : at;
            var panel = new StackPanel();
            string path;
            var big = new Border { Height = 220, Background = B("HnShot") };
            if (_photos != null && _photos.TryGetValue(shown, out path) && !string.IsNullOrEmpty(path) && File.Exists(path))
                big.Child = new Image { Source = ImageCache.Get(path, 720), Stretch = Stretch.Uniform };
            else
                big.Child = new TextBlock { Text = "no photo of its " + (shown < PlantFields.PhotoSlots.Length ? PlantFields.PhotoSlots[shown].ToLowerInvariant() : "slot") + " yet",
                    Foreground = B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(big);
            var strip = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            for (int i = 0; i < count && i < PlantFields.PhotoSlots.Length; i++)
            {
                int me = i;
                var thumb = new Border
                {
                    Width = 46, Height = 34, Margin = new Thickness(0, 0, 4, 0), Background = B("HnShot"), Cursor = System.Windows.Input.Cursors.Hand,
                    BorderBrush = me == shown ? B("HnSelEdge") : B("HnEdge"), BorderThickness = new Thickness(me == shown ? 2 : 1),
                    ToolTip = PlantFields.PhotoSlots[me],
                };
                if (_photos != null && _photos.TryGetValue(me, out path) && !string.IsNullOrEmpty(path) && File.Exists(path))
                    thumb.Child = new Image { Source = ImageCache.Get(path, 120), Stretch = Stretch.UniformToFill };
                thumb.MouseLeftButtonUp += (s, e) => { _slotShown = me; Build(); };
                strip.Children.Add(thumb);
            }
            panel.Children.Add(strip);
            return panel;
        }
    }
}
