using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The plant's card: what it reads (the plant's values, the library's, its photographs), the
    /// small builders the other parts call, and the project's own columns.
    /// </summary>
    public partial class PlantCardWindow : Window
    {
        // The photograph the picture column shows large; -1 for the view's own.
        private int _slotShown = -1;

        private Brush B(string key) { return Hn.Br(this, key); }

        /// <summary>The plant's stored value, trimmed; a missing key reads as an empty string.</summary>
        private string P(string key)
        {
            string v; return key != null && _props != null && _props.TryGetValue(key, out v) ? (v ?? "").Trim() : "";
        }

        /// <summary>What the library's own record says about this key.</summary>
        private string L(string key)
        {
            string v; return key != null && _lib != null && _lib.TryGetValue(key, out v) ? (v ?? "").Trim() : "";
        }

        /// <summary>A size as the card shows it (typed, else stored), in the card's unit to three
        /// decimals at most.</summary>
        private string Sz(string key)
        {
            return PlantUnits.Three(PlantUnits.Show(Now(key), key, _unit), _unit);
        }

        /// <summary>A field this project's copy holds off the library's own line; never on the library's
        /// own tiers, where the card reads the library itself.</summary>
        private bool Over(string key)
        {
            if (_tier == Tier.Library || _tier == Tier.Card) return false;
            return !string.Equals(P(key), L(key), StringComparison.Ordinal);
        }

        /// <summary>The plant's text for a key (typed, else stored), as a wrapped line; a dash when there is none.</summary>
        private TextBlock T(string key) { return Text(Now(key)); }

        private TextBlock Text(string s)
        {
            bool none = string.IsNullOrEmpty(s);
            return new TextBlock
            {
                Text = none ? "—" : s, FontSize = 12, LineHeight = 16,
                Foreground = none ? B("HnInkOff") : B("HnInk"), TextWrapping = TextWrapping.Wrap
            };
        }

        /// <summary>The width a label takes on its own line.</summary>
        private static double LabelW(TextBlock t)
        {
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return t.DesiredSize.Width;
        }

        /// <summary>The plant's shelf name; empty when its shelf is not among the card's shelves.</summary>
        private string ShelfName()
        {
            Category c = _def == null ? null : _cats.FirstOrDefault(x => x != null && x.Id == _def.CategoryId);
            return c == null ? "" : c.Name ?? "";
        }

        /// <summary>The photograph of slot <paramref name="at"/> shown large, with the first
        /// <paramref name="count"/> slots as thumbnails under it; a thumbnail pressed is shown large.
        /// A slot without a file on disk reads as not there yet.</summary>
        private UIElement Slot(int at, int count)
        {
            int n = Math.Min(Math.Max(1, count), PlantFields.PhotoSlots.Length);
            int shown = _slotShown >= 0 && _slotShown < n ? _slotShown : at;
            var col = new DockPanel { LastChildFill = true };
            var strip = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            for (int i = 0; i < n; i++)
            {
                int me = i;
                string p = PhotoOf(me);
                var thumb = new Border
                {
                    Width = 46, Height = 34, Margin = new Thickness(0, 0, 4, 0), Background = B("HnShot"), Cursor = Cursors.Hand,
                    BorderBrush = me == shown ? B("HnSelEdge") : B("HnEdge"), BorderThickness = new Thickness(me == shown ? 2 : 1),
                    ToolTip = PlantFields.PhotoSlots[me], ClipToBounds = true
                };
                if (p != null) { try { thumb.Child = new Image { Source = ImageCache.Get(p, 120), Stretch = Stretch.UniformToFill }; } catch { } }
                thumb.MouseLeftButtonUp += (s, e) => { e.Handled = true; _slotShown = me; LeftNow(); };
                strip.Children.Add(thumb);
            }
            DockPanel.SetDock(strip, Dock.Bottom);
            col.Children.Add(strip);
            var big = new Border { MinHeight = 120, Background = B("HnShot"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), ClipToBounds = true };
            string path = PhotoOf(shown);
            if (path != null)
            {
                try { big.Child = new Image { Source = ImageCache.Get(path, 640), Stretch = Stretch.Uniform }; big.ToolTip = Path.GetFileName(path); }
                catch (Exception e) { Fault.Note("PlantCardWindow — a photograph did not decode", e); }
            }
            if (big.Child == null)
                big.Child = new TextBlock
                {
                    Text = "no " + (shown < PlantFields.PhotoSlots.Length ? PlantFields.PhotoSlots[shown].ToLowerInvariant() : "") + " photograph yet",
                    FontSize = 11, Foreground = B("HnInkOff"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
            col.Children.Add(big);
            return col;
        }

        // A slot's photograph file, or null when it has none on disk.
        private string PhotoOf(int slot)
        {
            string p;
            return _photos != null && _photos.TryGetValue(slot, out p) && !string.IsNullOrEmpty(p) && File.Exists(p) ? p : null;
        }

        /// <summary>One more block in the card's right column.</summary>
        private void AddRight(UIElement e) { Host.Children.Add(e); }

        /// <summary>
        /// Reads the plant again (its values, the library's, its photographs, where it is placed) and
        /// builds the card from them: the head, the body and the foot.
        /// </summary>
        private void Reload()
        {
            _unit = PlantUnits.SizeUnitFor(SizeCardWindow.ResolveUnit());
            var lib = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var photos = new Dictionary<int, string>();
            if (_def != null && !string.IsNullOrEmpty(_def.Id))
            {
                try { foreach (var kv in Db.GetBlockProps(_def.Id)) lib[kv.Key] = kv.Value; }
                catch (Exception e) { Fault.Note("PlantCardWindow — the library's values", e); }
                // The library's own tiers read the library's record; the others the project's copy.
                if (_tier == Tier.Library || _tier == Tier.Card) foreach (var kv in lib) props[kv.Key] = kv.Value;
                else
                {
                    try { foreach (var kv in Db.ItemProps(_def.Id)) props[kv.Key] = kv.Value; }
                    catch (Exception e) { Fault.Note("PlantCardWindow — the plant's values", e); }
                }
                try { foreach (var kv in Db.GetBlockPhotoSlots(_def.Id)) photos[kv.Key] = kv.Value; }
                catch (Exception e) { Fault.Note("PlantCardWindow — the photographs", e); }
            }
            _lib = lib;
            _props = props;
            _photos = photos;
            CountPlaced();
            HeadNow();
            Build();
            FootNow();
        }

        /// <summary>
        /// The project's own columns with this plant's values: typed on a project's copy, read on a
        /// placed one; and, on a project's copy, the row that adds a column.
        /// </summary>
        private void OwnTile()
        {
            if (_ownHost == null || _def == null) return;
            _ownHost.Children.Clear();
            var cols = new List<Db.OwnColumn>();
            try { cols = Db.OwnColumns("soft"); }
            catch (Exception e) { Fault.Note("PlantCardWindow — this project's own columns are not read", e); }
            bool types = _tier == Tier.Job;
            var t = Hn.Table(this, 150);
            foreach (var c in cols)
            {
                var col = c;
                string v = "";
                try { v = Db.OwnValue(_def.Id, null, col.Key); }
                catch (Exception e) { Fault.Note("PlantCardWindow — a custom column's value", e); }
                if (types)
                    Hn.RowCell(this, t, col.Header(), Hn.Box(this, v, s =>
                    {
                        try { Db.SetOwnValue(_def.Id, null, col.Key, s); }
                        catch (Exception e) { Fault.Note("PlantCardWindow — a custom column's value was not kept", e); NotWritten("Not kept: " + e.Message); }
                    }));
                else Hn.Row(this, t, col.Header(), v.Length > 0 ? v : "—", true);
            }
            if (cols.Count > 0) _ownHost.Children.Add(t);
            if (!types) return;
            if (!_ownAdding)
            {
                var add = Hn.BtnSmall(this, "+ Add a Column…", () => { _ownAdding = true; OwnTile(); });
                add.HorizontalAlignment = HorizontalAlignment.Left;
                add.Margin = new Thickness(0, 6, 0, 0);
                _ownHost.Children.Add(add);
                return;
            }
            var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 6, 0, 0) };
            var name = Hn.Box(this, "");
            var cancel = Hn.BtnSmall(this, "Cancel", () => { _ownAdding = false; OwnTile(); });
            var keep = Hn.BtnSmall(this, "Add", () =>
            {
                string said = Db.AddOwnColumn("soft", name.Text, "");
                if (said != null) { NotWritten(said); return; }
                _ownAdding = false;
                OwnTile();
            });
            keep.Margin = new Thickness(4, 0, 0, 0);
            cancel.Margin = new Thickness(4, 0, 0, 0);
            DockPanel.SetDock(cancel, Dock.Right);
            DockPanel.SetDock(keep, Dock.Right);
            row.Children.Add(cancel);
            row.Children.Add(keep);
            row.Children.Add(name);
            _ownHost.Children.Add(row);
            name.Focus();
        }
    }
}
