/*
 * Builds several parts of the plant card: the drawing helpers, the gloss line under the tile, the
 * photo and shelf strips, the Photo/Hatch tile switch, and the foot that reports and saves edits.
 * Pending edits live in _typed and _nameTyped. Type records or drops each edit, and every change
 * calls FootNow, which rewrites the foot line and the state dot from Typed and ChangeNames.
 * Primary_Click acts by tier: Placed saves through _thisOne, Card closes and raises
 * PlaceRequested, and other tiers go through SaveTyped. SaveTyped merges the edits into the props,
 * writes them, clears the pending state and reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using WpfApp = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfEllipse = System.Windows.Shapes.Ellipse;
using WpfLine = System.Windows.Shapes.Line;
using WpfPath = System.Windows.Shapes.Path;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace LandscapeSuite.UI
{
    public partial class PlantCardWindow : Window
    {
        // a compass rose: a ring, sixteen spokes, a dot on each and a hub
        private void Spokes(Canvas c, Point p, double r)
        {
            var ink = B("HnInk");
            // The ring has a diameter of 2r, and its margin offsets it by r from p, which centres
            // it on p inside the Canvas.
            c.Children.Add(new WpfEllipse { Width = 2 * r, Height = 2 * r, Stroke = ink, StrokeThickness = 1.4, Margin = new Thickness(p.X - r, p.Y - r, 0, 0) });
            for (int i = 0; i < 16; i++)
            {
                // Sixteen steps of π/8 make a full turn. For example, i = 4 gives t = π/2, which
                // points straight down because canvas y grows downward.
                double t = i * Math.PI / 8;
                // Each spoke stops at 92% of the radius, so it ends just inside the ring. With r =
                // 50 it reaches 46 units out.
                c.Children.Add(new WpfLine { X1 = p.X, Y1 = p.Y, X2 = p.X + r * 0.92 * Math.Cos(t), Y2 = p.Y + r * 0.92 * Math.Sin(t), Stroke = ink, StrokeThickness = 0.9 });
                // Each dot sits at 70% of the radius. Subtracting 2, half of its 4-unit width,
                // centres it on the spoke.
                c.Children.Add(new WpfEllipse { Width = 4, Height = 4, Fill = ink, Margin = new Thickness(p.X + r * 0.7 * Math.Cos(t) - 2, p.Y + r * 0.7 * Math.Sin(t) - 2, 0, 0) });
            }
            // The 8-unit hub is added last, so it lies on top of the point where the spokes meet.
            c.Children.Add(new WpfEllipse { Width = 8, Height = 8, Fill = ink, Margin = new Thickness(p.X - 4, p.Y - 4, 0, 0) });
        }

        // a dimension line with end ticks and its words above the start
        private static void Dim(Canvas c, double x1, double y, double x2, double y2, string words, Brush ink)
        {
            // The line runs from (x1, y) to (x2, y2), so it slants whenever y and y2 differ.
            c.Children.Add(new WpfLine { X1 = x1, Y1 = y, X2 = x2, Y2 = y2, Stroke = ink, StrokeThickness = 0.8 });
            // Each end tick is 8 units tall and centred on its own end. This one is centred on y,
            // and the next one is centred on y2.
            c.Children.Add(new WpfLine { X1 = x1, Y1 = y - 4, X2 = x1, Y2 = y + 4, Stroke = ink, StrokeThickness = 0.8 });
            c.Children.Add(new WpfLine { X1 = x2, Y1 = y2 - 4, X2 = x2, Y2 = y2 + 4, Stroke = ink, StrokeThickness = 0.8 });
            var label = new TextBlock { Text = words, FontSize = 10.5, Foreground = ink };
            // The label sits 6 units right of the start and 15 units above y, wherever the far end
            // of the line lies.
            Canvas.SetLeft(label, x1 + 6);
            Canvas.SetTop(label, y - 15);
            c.Children.Add(label);
        }

        // the lit row's meaning, written out under the tile
        private UIElement GlossLine()
        {
            var text = new TextBlock { FontSize = 12, Foreground = B("HnInk2"), TextWrapping = TextWrapping.Wrap, LineHeight = 17 };
            string bold, rest;
            // GlossWords may leave either part empty, and an empty part adds no run.
            GlossWords(out bold, out rest);
            if (bold.Length > 0) text.Inlines.Add(new Run(bold) { FontWeight = FontWeights.SemiBold, Foreground = B("HnLitInk") });
            // The leading space separates the rest from the bold run. When bold is empty, the text
            // simply begins with that space.
            if (rest.Length > 0) text.Inlines.Add(new Run(" " + rest));
            // The height is fixed at 54 and the border clips its content, so a long gloss is cut
            // off instead of growing the row.
            return new Border { Height = 54, BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 5, 0, 0), Child = text, ClipToBounds = true };
        }

        private void GlossWords(out string bold, out string rest)
        {
            // Both parts start empty. A lit row that no case handles keeps them empty unless the
            // size-label fallback at the end sets bold.
            bold = "";
            rest = "";
            // Only the height and spread cases use this example. The literal "1.8" is passed
            // through Show for mature_height_m in the current _unit, then through Three and
            // WithWord.
            string example = Core.PlantUnits.WithWord(Core.PlantUnits.Three(Core.PlantUnits.Show("1.8", "mature_height_m", _unit), _unit), _unit);
            // A null lit row is treated as an empty string. That matches no case and falls through
            // to the label fallback.
            switch (_litRow ?? "")
            {
                case "mature_height_m":
                    bold = "Mature Height";
                    // The height and spread cases differ only in the bold title and in the pair of
                    // keys passed to Span.
                    rest = Core.PlantCardLaw.Gloss(_litRow, Span("mature_height_min_m", "mature_height_m"), example, null);
                    return;
                case "mature_spread_m":
                    bold = "Mature Spread";
                    rest = Core.PlantCardLaw.Gloss(_litRow, Span("mature_spread_min_m", "mature_spread_m"), example, null);
                    return;
                case "planting":
                    // For the planting row, the bold part is the planting line itself, built from
                    // the project code and the look name, rather than a fixed title.
                    bold = Core.PlantCardLaw.PlantingLine(ProjectCodeNow(), LookName());
                    rest = Core.PlantCardLaw.Gloss("planting", null, null, null);
                    return;
                case "symbol":
                    var sym = Symbol();
                    bold = "Symbol";
                    // The symbol row has three outcomes. With a look, the look's pattern is named
                    // as the bed hatch. Without a look but with a symbol, Gloss describes the
                    // symbol and its shelf. With neither, the row says nothing is chosen yet.
                    rest = _look != null
                        ? "— " + LookName() + ", the area hatch every placed " + ProjectCodeNow() + " bed draws with."
                        : sym != null
                            ? Core.PlantCardLaw.Gloss("symbol", sym.Name, SymbolShelf(sym), ProjectCodeNow())
                            : "— Not chosen yet. Its door picks it from the shelf of symbols.";
                    return;
            }
            // Only keys found in Frame.Keys get a title-cased size label; any other lit key leaves
            // the label empty.
            string label = Frame.Keys.Contains(_litRow ?? "") ? Core.TitleCase.Of(Core.PlantCardLaw.SizeLabel(_litRow)) : "";
            // A label identical to the raw key adds nothing, so bold stays empty in that case.
            if (label.Length > 0 && label != _litRow) bold = label;
        }

        // how many of the four photographs are on disk, and a row that opens them
        private UIElement PhotoStrip()
        {
            // Slots 0 to 3 are counted only when a path is recorded and its file exists now. A
            // recorded path whose file has gone is not counted.
            int count = 0;
            for (int i = 0; i < 4; i++)
            {
                string path;
                if (_photos.TryGetValue(i, out path) && !string.IsNullOrEmpty(path) && File.Exists(path)) count++;
            }
            // The transparent background makes the whole row take mouse input, not just its text.
            var row = new DockPanel { LastChildFill = true, Background = Brushes.Transparent, Cursor = Cursors.Hand };
            // The chevron docks to the right. Because LastChildFill is true, the label added next
            // takes the remaining width and trims with an ellipsis.
            var go = new TextBlock { Text = "›", FontSize = 17, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, -3, 2, 0) };
            DockPanel.SetDock(go, Dock.Right);
            row.Children.Add(go);
            row.Children.Add(new TextBlock { Text = Core.PlantCardLaw.PhotosRow(count, DrawsHere), FontSize = 12, Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            AutomationProperties.SetName(row, "Photos");
            // Marking the event handled keeps the click from reaching enclosing elements before it
            // is passed to EditAt with the "photos" key.
            row.MouseLeftButtonUp += (s, e) => { e.Handled = true; EditAt("photos", null, null); };
            row.MouseEnter += (s, e) => go.Foreground = B("HnLit");
            row.MouseLeave += (s, e) => go.Foreground = B("HnInk3");
            return new Border { Height = 30, BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 1, 0, 0), Child = row };
        }

        // where the card draws: this planting and another look; elsewhere: the plant's shelf mates
        private UIElement ShelfStrip()
        {
            var wrap = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            wrap.Children.Add(new TextBlock { Text = Core.PlantCardLaw.StripLabel(Door), FontSize = 11, Foreground = B("HnInk3"), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            // When the card draws here, the strip shows the current planting as a selected chip
            // plus an "Another Look" chip. Otherwise it lists the plant's shelf mates.
            if (DrawsHere)
            {
                wrap.Children.Add(Frame.StripChip(Core.PlantCardLaw.PlantingLine(ProjectCodeNow(), LookName()), true, false, null));
                var another = Frame.StripChip("＋ Another Look", false, true, () =>
                {
                    // This chip creates nothing. It only explains in the foot and turns the dot
                    // amber. When the project code is empty, NameNow is used in its place.
                    FootLine.Text = "A second look for " + (ProjectCodeNow().Length > 0 ? ProjectCodeNow() : NameNow()) + " is its own planting: Change… sets this one's.";
                    StateDot.Fill = B("HnAmber");
                });
                another.ToolTip = "A second planting of this plant, drawn its own way";
                wrap.Children.Add(another);
            }
            else
            {
                // ShelfMates puts this plant first, so whenever the list is not empty the first
                // chip is this plant.
                var mates = ShelfMates();
                int shown = 0;
                foreach (var mate in mates)
                {
                    // After two chips, the remaining mates are gathered into one "+ N more" chip.
                    // For example, seven mates give two chips and "+ 5 more".
                    if (shown == 2)
                    {
                        var rest = mates.Skip(2).ToList();
                        // more is declared before it is assigned so the click lambda can use it as
                        // the menu's placement target.
                        Border more = null;
                        more = Frame.StripChip("+ " + rest.Count + " more", false, true, () =>
                        {
                            var menu = new ContextMenu { PlacementTarget = more, Placement = PlacementMode.Top };
                            foreach (var other in rest)
                            {
                                var item = new MenuItem { Header = other.Name };
                                item.Click += (s, e) =>
                                {
                                    try
                                    {
                                        // Each mate opens in its own new card at Library tier,
                                        // sharing _cats and this card's Saved handler.
                                        var card = new PlantCardWindow(other, _cats, Tier.Library) { Saved = Saved };
                                        // The owner is this card's own owner when it has one,
                                        // otherwise this card. Any failure while setting it is
                                        // ignored so the new card still shows.
                                        try { card.Owner = Owner ?? this; } catch { }
                                        card.Show();
                                    }
                                    catch (Exception ex) { Core.Fault.Note("PlantCardWindow — a shelf mate did not open", ex); }
                                };
                                menu.Items.Add(item);
                            }
                            menu.IsOpen = true;
                        });
                        wrap.Children.Add(more);
                        // Once the "more" chip is added, the loop stops, and those mates get no
                        // chip of their own.
                        break;
                    }
                    shown++;
                    // This plant's own chip is drawn as selected and gets no action, so clicking
                    // it does nothing.
                    bool isThis = mate.Id == _def.Id;
                    wrap.Children.Add(Frame.StripChip(mate.Name, isThis, false, isThis ? null : new Action(() =>
                    {
                        try
                        {
                            var card = new PlantCardWindow(mate, _cats, Tier.Library) { Saved = Saved };
                            try { card.Owner = Owner ?? this; } catch { }
                            card.Show();
                        }
                        catch (Exception ex) { Core.Fault.Note("PlantCardWindow — a shelf mate did not open", ex); }
                    })));
                }
            }
            return new Border { MinHeight = 30, BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 5, 0, 0), Child = wrap };
        }

        // this plant first, then up to six others from its library category, by name
        private List<BlockDef> ShelfMates()
        {
            var list = new List<BlockDef>();
            try
            {
                // The shelf is every library block in the same category, sorted by name without
                // regard to case.
                var shelf = Db.Library.Blocks()
                    .Where(b => b != null && b.CategoryId == _def.CategoryId)
                    .OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The match is the first record in name order that shares the id or, ignoring
                // case, the name. A record with another id but the same name can therefore stand
                // in for this plant.
                var me = shelf.FirstOrDefault(b => b.Id == _def.Id || string.Equals(b.Name, _def.Name, StringComparison.OrdinalIgnoreCase));
                // The first entry always carries _def.Id. Its name comes from the matched record
                // when there is one, otherwise from NameNow.
                list.Add(me != null
                    ? new BlockDef { Id = _def.Id, Name = me.Name, CategoryId = me.CategoryId }
                    : new BlockDef { Id = _def.Id, Name = NameNow(), CategoryId = _def.CategoryId });
                // Excluding the match by reference drops only that one record. At most six others
                // follow, so the list holds at most seven.
                list.AddRange(shelf.Where(b => !ReferenceEquals(b, me)).Take(6));
            }
            catch (Exception e)
            {
                // On failure the list is returned as it stood at that point, which may be empty or
                // hold only this plant.
                Core.Fault.Note("PlantCardWindow — the shelf's plants", e);
            }
            return list;
        }

        #region The doors

        /// <summary>
        /// The result is true only with a look, a def, and a true entry in TileHatch for this id. A
        /// missing entry counts as Photo.
        /// </summary>
        private bool TileIsHatch() { bool h; return _look != null && _def != null && TileHatch.TryGetValue(_def.Id, out h) && h; }

        // the look's hatch picture, else the symbol's thumbnail, else a dash
        private System.Windows.UIElement LookPicture(int size)
        {
            string p = _look != null ? PlanHatchPicture(_look) : null;
            var a = Symbol();
            // The symbol's thumbnail is tried when there is no hatch picture path or its file is
            // missing.
            if (p == null || !File.Exists(p)) if (a != null) p = a.ThumbPath;
            if (!string.IsNullOrEmpty(p) && File.Exists(p)) try
            {
                return new System.Windows.Controls.Image { Source = Core.ImageCache.Get(p, size * 2), Stretch = Stretch.Uniform, Margin = new Thickness(2) };
            }
            catch { }
            return new TextBlock { Text = "—", Foreground = B("HnInkOff"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        // This document's project code, read once per window.
        private string ProjectCodeNow()
        {
            // A null _codeNow means the code has not been read yet. The Card tier caches an empty
            // string, so ProjectCode is never called there.
            if (_codeNow == null) _codeNow = _tier == Tier.Card ? "" : ProjectCode();
            return _codeNow;
        }
        /// <summary>
        /// Typed is true when any field edit is pending or the name has changed.
        /// </summary>
        internal bool Typed { get { return _typed.Count > 0 || NameChanged; } }
        /// <summary>
        /// The name counts as changed only when the trimmed typed name is not empty and differs,
        /// case-sensitively, from NameNow. Retyping the same name with extra spaces is not a
        /// change.
        /// </summary>
        private bool NameChanged { get { return _nameTyped != null && _nameTyped.Trim().Length > 0 && !string.Equals(_nameTyped.Trim(), NameNow(), StringComparison.Ordinal); } }
        /// <summary>
        /// A pending typed value overrides P(key) for the same key.
        /// </summary>
        private string Now(string key) { string v; return _typed.TryGetValue(key, out v) ? v : P(key); }
        private void Type(string key, string stored)
        {
            // the library's own value again is not a change
            if (string.Equals((stored ?? "").Trim(), P(key), StringComparison.Ordinal)) _typed.Remove(key);
            else _typed[key] = (stored ?? "").Trim();
            // Every recorded or dropped edit refreshes the foot, so its changes line follows
            // _typed.
            FootNow();
        }

        #endregion

        #region Nothing the card shows goes stale under it


        private string LookName()
        {
            // A look's pattern takes precedence, then the symbol's name. A missing name in either
            // gives an empty string.
            if (_look != null) return _look.Pattern ?? "";
            var sym = Symbol();
            return sym != null ? sym.Name ?? "" : "";
        }

        private string PlantingWords()
        {
            return LandscapeSuite.Core.PlantCardLaw.PlantingSub(_look != null, Sz("mature_spread_m"), OnJob());
        }

        #endregion

        private string NamesLine()
        {
            var parts = new List<string>();
            // Empty parts are skipped, so a plant with only a genus shows "Genus …" with no
            // separators.
            if (P("genus").Length > 0) parts.Add("Genus " + P("genus"));
            if (P("species").Length > 0) parts.Add("Species " + P("species"));
            string family = A("Family");
            if (family.Length > 0) parts.Add("Family " + family);
            return string.Join(" · ", parts);
        }

        private UIElement CustomProperties()
        {
            var own = new List<Db.OwnColumn>();
            // A read failure is noted and leaves the list empty, so the header then reads "0
            // columns".
            try { own = Db.OwnColumns("soft"); }
            catch (Exception e) { Core.Fault.Note("PlantCardWindow — this project's own columns are not read", e); }
            var host = new StackPanel();
            // The host is stored in _ownHost before OwnTile is called, and OwnTile is called only
            // on the Job and Placed tiers.
            _ownHost = host;
            if (_tier == Tier.Job || _tier == Tier.Placed) OwnTile();
            int n = own.Count;
            // n == 1 gives "1 column". Every other count, zero included, is plural.
            return Group("Custom Properties", n.ToString() + (n == 1 ? " column" : " columns"), host, true);
        }

        // a known density that is not "touching" shows as its spacing; otherwise the mature spread
        private string SpacingShown()
        {
            var density = Core.PlantDensity.FromProps(_props);
            // The spacing is formatted with at most four decimals in the invariant culture, so the
            // decimal point is a dot whatever the locale. It is then shown in _unit as mature
            // spread would be.
            if (density.Known && !Core.PlantDensity.IsTouching(P("spacing_mode")))
                return Core.PlantUnits.Three(Core.PlantUnits.Show(Core.PlantCardLaw.SpacingOf(density.PerM2).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), "mature_spread_m", _unit), _unit);
            return Sz("mature_spread_m");
        }

        // writes straight to the project's copy of this plant as the user chooses
        private void SaveAsYouChoose(Dictionary<string, string> vals, string said)
        {
            try
            {
                // Only a job copy is written here. For any other plant nothing is stored, and the
                // foot says so in amber.
                if (_def == null || !Db.IsJobCopy(_def.Id))
                {
                    FootLine.Text = "Not kept: " + NameNow() + " is not on the project's list.";
                    StateDot.Fill = B("HnAmber");
                    return;
                }
                Db.SetJobItemProps(_def.Id, vals);
                // The written values are mirrored into _props so the card shows them without a
                // reload.
                foreach (var kv in vals) _props[kv.Key] = kv.Value;
                FootLine.Text = said + " · kept on this project's copy";
                StateDot.Fill = B("HnOk");
                // Saved is raised only after the write has succeeded.
                if (Saved != null) Saved(_def);
            }
            catch (Exception e)
            {
                Core.Fault.Note("PlantCardWindow — saves as you choose", e);
                // On failure the exception's message is shown directly in the foot.
                FootLine.Text = "Not kept: " + e.Message;
                StateDot.Fill = B("HnAmber");
            }
        }

        private string FootRest()
        {
            int w = 0;
            // w counts the fields for which Over returns true. On the Card tier no field is
            // checked, so w stays 0.
            if (_tier != Tier.Card) foreach (var fl in Core.PlantFields.All) if (Over(fl.Key)) w++;
            // The Placed tier builds its foot through CardLaw.PlantFoot with zeros for the other
            // counts. Every other tier uses PlantCardLaw.Foot.
            return _tier == Tier.Placed
                ? LandscapeSuite.Core.CardLaw.PlantFoot(LandscapeSuite.Core.CardLaw.Tier.Placed, 0, 0, 0, w)
                : Core.PlantCardLaw.Foot(Door, ProjectCodeNow(), OnJob(), w);
        }

        internal List<string> ChangeNames()
        {
            var names = new List<string>();
            // The name change is listed first, then one label for each typed key. Keys that share
            // a label appear only once, so the list can be shorter than _typed.
            if (NameChanged) names.Add(CardFrame.NameChangeWords(NameNow(), _nameTyped.Trim()));
            foreach (var key in _typed.Keys)
            {
                string label = LabelOf(key);
                if (!names.Contains(label)) names.Add(label);
            }
            return names;
        }

        private void FootNow()
        {
            try
            {
                // FootNow returns quietly until PrimaryBtn exists, so an edit recorded earlier
                // changes nothing on screen.
                if (PrimaryBtn == null) return;
                PrimaryBtn.Content = CardFrame.PrimaryWords(FrameTier, false);
                PrimaryBtn.IsEnabled = true;
                if (Typed)
                {
                    // With pending edits the foot turns amber. The suffix tells the Card tier,
                    // which edits the library's record, apart from the others, which edit the
                    // project's copy.
                    FootLine.Text = Core.PlantCardLaw.ChangesLine(ChangeNames()) + (_tier == Tier.Card ? " · the library's record" : " · this project's copy · the library is not touched");
                    FootLine.Foreground = B("HnAmber");
                    StateDot.Fill = B("HnAmber");
                }
                else
                {
                    FootLine.Text = FootRest();
                    FootLine.Foreground = B("HnInk");
                    StateDot.Fill = B("HnOk");
                }
            }
            catch (Exception e)
            {
                Core.Fault.Note("PlantCardWindow — the foot", e);
            }
        }

        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_tier == Tier.Placed)
                {
                    // On the Placed tier the button only asks _thisOne to save, if it is set.
                    // Nothing else on the card changes.
                    if (_thisOne != null) _thisOne.SaveNow();
                    return;
                }
                if (_tier == Tier.Card)
                {
                    // The handler and the def are captured before Close so they are still in hand
                    // when the place request is raised after the window has closed.
                    var place = PlaceRequested;
                    var def = _def;
                    Close();
                    if (place != null) place(def, 0);
                    return;
                }
                // A false result can mean no def, nothing typed, or a tier that SaveTyped does not
                // write. Each of these is reported as "Nothing changed yet".
                if (!SaveTyped())
                {
                    FootLine.Text = "Nothing changed yet · " + FootRest();
                    StateDot.Fill = B("HnOk");
                }
            }
            catch (Exception ex)
            {
                Core.Fault.Note("PlantCardWindow — the primary", ex);
                FootLine.Text = "Could not do that — " + ex.Message;
                StateDot.Fill = B("HnAmber");
            }
        }

        // the library's record on the card tier, the project's copy on the job tier
        internal bool SaveTyped()
        {
            // Only the Job and Card tiers are written, and only when there is a def and something
            // is pending.
            if (_def == null || !Typed || (_tier != Tier.Job && _tier != Tier.Card)) return false;
            // The copy ignores case, so a typed key replaces an existing prop even when the letter
            // case differs.
            var props = new Dictionary<string, string>(_props, StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _typed) props[kv.Key] = kv.Value;
            string name = null;
            if (NameChanged)
            {
                name = _nameTyped.Trim();
                // The name is split at its first space into at most two parts. For example, "Acer
                // palmatum Dissectum" gives genus "Acer" and species "palmatum Dissectum".
                var parts = name.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                props["botanical_name"] = name;
                props["genus"] = parts.Length > 0 ? parts[0] : "";
                props["species"] = parts.Length > 1 ? parts[1] : "";
            }
            // The change count is taken before _typed is cleared, because ChangeNames reads the
            // pending edits.
            int n = ChangeNames().Count;
            if (_tier == Tier.Job)
            {
                // The Job tier writes the merged props to the project's copy and then renames the
                // job block. The Card tier renames the library block first, then writes its props.
                Db.SetJobItemProps(_def.Id, props);
                if (name != null) Db.UpdateJobBlock(_def.Id, name, _def.CategoryId, null, null);
            }
            else
            {
                if (name != null) Db.UpdateBlock(_def.Id, _def.CategoryId, name, _def.SourceRelPath, _def.Description, _def.Units, _def.IsDynamic);
                Db.SetBlockProps(_def.Id, props);
            }
            // _def takes the new name, so the Saved handler below receives the renamed def.
            if (name != null) _def.Name = name;
            // All pending state is cleared before Reload, so Typed is false from here on.
            _typed.Clear();
            _nameTyped = null;
            Reload();
            FootLine.Text = "Saved · " + n + (n == 1 ? " change" : " changes") + (_tier == Tier.Card ? " · the library's record" : " · this project's own · the library is not touched");
            FootLine.Foreground = B("HnInk");
            StateDot.Fill = B("HnOk");
            if (Saved != null)
            {
                // A fault in a Saved handler is only noted. The save stays done and the method
                // still returns true.
                try { Saved(_def); }
                catch (Exception e) { Core.Fault.Note("PlantCardWindow — after Save", e); }
            }
            return true;
        }

        internal void TypeForTest(string key, string stored)
        {
            // This helper skips Type's comparison, so even the library's own value counts as a
            // pending edit.
            _typed[key] = stored;
            FootNow();
        }

        internal void NameForTest(string name)
        {
            _nameTyped = name;
            FootNow();
        }

        internal void LightForTest(string key)
        {
            _litRow = key;
            // Lighting a row rebuilds the whole card so the gloss line follows the new row.
            Build();
        }

        // the plan's own hatch for this plant, else one made from a hatch symbol
        private AllocatedHatch HatchLook(CategorySymbol sym, out bool owned)
        {
            owned = false;
            // The Card tier and a missing def never get a hatch.
            if (_tier == Tier.Card || _def == null) return null;
            // A symbol that is not a hatch rules out any hatch, even the plan's own. A null symbol
            // still allows the plan's own hatch.
            if (sym != null && !sym.IsHatch) return null;
            var own = PlanHatch();
            // owned is true only when the plan's own hatch is the one returned.
            if (own != null) { owned = true; return own; }
            if (sym == null || string.IsNullOrEmpty(sym.HatchPattern)) return null;
            // A hatch built from the symbol takes slot 0, and a scale of 0 or less becomes 1.
            return new AllocatedHatch { Slot = 0, Pattern = sym.HatchPattern, Scale = sym.HatchScale > 0 ? sym.HatchScale : 1, Angle = sym.HatchAngle, Color = sym.HatchColor };
        }

        private UIElement MainTile()
        {
            // Every tile reference is reset on each build. In the shown code only _tileBox is set
            // again, and only when there is a look.
            _tileBox = null;
            _tileUnder = null;
            _stage = null;
            _layer = null;
            _readout = null;
            _fScale = null;
            _fTransp = null;
            _fAngle = null;
            var photo = Slot(0, 4);
            // Without a look there is no Photo/Hatch switch, and the photo slot alone is the tile.
            if (_look == null) return photo;
            var grid = new Grid();
            // The switch shares the grid cell with the tile and overlays its top-left corner
            // through its alignment and margin.
            grid.Children.Add(TileIsHatch() ? HatchTile() : photo);
            grid.Children.Add(TileSwitch());
            _tileBox = grid;
            return grid;
        }

        private UIElement TileSwitch()
        {
            bool hatch = TileIsHatch();
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(SegBtn("Photo", !hatch, () => TurnTile(false)));
            row.Children.Add(new Border { Width = 1, Background = B("HnEdge") });
            row.Children.Add(SegBtn("Hatch", hatch, () => TurnTile(true)));
            return new Border
            {
                BorderBrush = B("HnEdge"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                ClipToBounds = true,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8),
                Child = row,
                ToolTip = SetsHere
                    ? "The plant's photograph, or the hatch its placed ones wear — Ctrl + wheel to size it, drag it to move"
                    : "The plant's photograph, or the hatch its placed ones wear — to look at; change it on a placed plant"
            };
        }

        private UIElement SegBtn(string text, bool on, Action act)
        {
            // The segment that is already on gets no hand cursor, and a click on it does nothing.
            var b = new Border { Background = on ? B("HnSel") : B("HnHeader"), Padding = new Thickness(14, 3, 14, 3), Cursor = on ? null : Cursors.Hand };
            b.Child = new TextBlock { Text = text, FontSize = 11.5, Foreground = on ? B("HnSelInk") : B("HnInk2") };
            b.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                if (on) return;
                try { act(); }
                catch (Exception ex) { Core.Fault.Note("PlantCardWindow — the tile did not turn", ex); }
            };
            return b;
        }

        private void TurnTile(bool hatch)
        {
            if (_def == null || _look == null) return;
            // Turning back to Photo ends any running hatch session first.
            if (!hatch) EndHatchSession();
            // The choice is kept per plant id in TileHatch, which TileIsHatch reads on the next
            // build.
            TileHatch[_def.Id] = hatch;
            // Turning to Hatch snapshots the current look into _atTurn. Turning to Photo clears
            // the snapshot.
            _atTurn = hatch ? Copy(_look) : null;
            _readState = "idle";
            _followed = -1;
            // Rebuilding redraws MainTile and TileSwitch with the new choice.
            Build();
        }
    }
}
