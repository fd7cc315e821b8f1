/*
 * Builds the detail pane for the picked item in the project items window and hands that item to
 * the palette to be drawn. BuildDetail clears the pane, then Head lays out the head card and
 * WhatYouDraw adds one tile per way of drawing, chosen by the item's domain (hard, light,
 * furniture or soft). Draw reads the placed count before the draw into _news. TellDrawn later
 * compares it with the count after and reports the difference once. Counts come through PlacedOf
 * and PlacedCell, variants through a per-window cache, and the picked variant, light code and size
 * live in window fields (_pickVk, _pickLightId, _sizePick) that both the tiles and the draw read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using PlacingKinds = LandscapeSuite.Core.Placing.PlacingKinds;
using MessageBox = System.Windows.MessageBox;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// PROJECT ITEMS — the detail pane for the picked item: its head card (picture,
    /// classification, what is placed on this project) and every way of drawing it.
    /// </summary>
    public partial class ProjectItemsWindow : Window
    {
        /// <summary>Hands the picked item and way to the palette's draw. A drawing that
        /// is not the right kind is refused before anything is asked of the palette, and
        /// the count before the draw is kept so the news can say what it changed.</summary>
        private void Draw(BlockDef def, Verb v)
        {
            // CheckDrawing sets _dwgOk and _dwgWhy; a drawing that fails it gets the guard built
            // and the reason said, and the palette is never called.
            CheckDrawing();
            if (!_dwgOk)
            {
                BuildGuard();
                _said = null;
                Say(_dwgWhy, true);
                TellRefused();
                return;
            }
            // The item must also be ready for the chosen way (v.Key); otherwise the reason from
            // NotReadyWhy is said and nothing is drawn.
            if (!ReadyToDraw(def, v.Key))
            {
                _said = null;
                Say(NotReadyWhy(def), true);
                return;
            }
            // The handler is copied to a local, so the null check and the call further down both
            // use the same delegate.
            var draw = DrawRequested;
            if (draw == null)
            {
                MessageBox.Show(this, "Drawing runs from the palette — this window was opened without it.",
                    Brand.Product, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            // The pick handed to the palette depends on the domain: the light code id for lights,
            // the variant key for hard items, the picked size id (or "") for furniture, and the
            // soft size for plants.
            HidePeek();
            string dom = DomainOf(def);
            string pick;
            if (dom == Light) pick = _pickLightId;
            else if (dom == Hard) pick = _pickVk;
            else if (dom == Furn) pick = PickedSizeId(def) ?? "";
            else pick = SoftSizeOf(def);

            try
            {
                // The sub-key scopes the before-count: the hard variant key, or the light code's
                // variant key when a code is picked. Anything else gets null, which counts the
                // whole item.
                string sub = dom == Hard ? _pickVk
                    : dom == Light ? (PickedCode(def) == null ? null : CountEngine.LightVariantKey(PickedCode(def)))
                    : null;
                // The count before the draw is kept with its unit and time. TellDrawn subtracts it
                // from the later count, so 4 before and 7 after reads as 3 placed.
                PlacedOf(def, sub, out double before, out string unit);
                _news = new DrawNews
                {
                    DefId = def.Id, Sub = sub, Name = DrawName(def),
                    Unit = unit, Before = before, At = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — the count before the draw was not read", ex);
                // With no before-count there is nothing to compare against, so TellDrawn stays
                // silent for this draw.
                _news = null;
            }
            _said = null;
            // The line is said before the draw starts. When the item is not placed on this
            // project, that warning is said instead of the "in the drawing now" line.
            string notHere = NotPlacedHere();
            if (notHere != null) Say(notHere, true);
            else Say(v.Name + " · " + DrawName(def) + " — in the drawing now.");
            try
            {
                draw(def, pick, v.Key);
            }
            catch (Exception ex)
            {
                // When the palette throws, the failure replaces the line just said and focus is
                // not handed to the drawing.
                Fault.Note("ProjectItemsWindow — the draw did not start", ex);
                Say("Could not start it: " + ex.Message, true);
                return;
            }
            // Focus moves to the drawing only once the draw has started.
            WayPane.DrawingFocus();
        }

        /// <summary>Tells once what the last draw put down (or erased), then stays
        /// silent; news older than half an hour is dropped unsaid.</summary>
        private void TellDrawn()
        {
            // The news is read into a local, so the later steps work on one object even though
            // _news is cleared along the way.
            var news = _news;
            if (news == null) return;
            // The 30-minute limit is measured from the moment Draw recorded the before-count.
            if ((DateTime.Now - news.At).TotalMinutes > 30)
            {
                _news = null;
                return;
            }
            try
            {
                var def = ById(news.DefId);
                // An item no longer found by id ends the news with nothing said.
                if (def == null)
                {
                    _news = null;
                    return;
                }
                PlacedOf(def, news.Sub, out double now, out string unit);
                double moved = now - news.Before;
                // No change yet keeps _news, so a later call can still report the draw once the
                // count moves.
                if (Math.Abs(moved) < 1e-9) return;
                // PlacedOf falls back to "no." when nothing is placed, so after everything is
                // erased the unit recorded before the draw is used instead. For example, 12 m
                // before and 0 after reads as erased 12 m.
                if (now <= 0 && !string.IsNullOrEmpty(news.Unit)) unit = news.Unit;
                _news = null;
                _said = null;
                // A rise goes to ItemsLaw.PlacedLine; a fall is said as "Erased" with the amount
                // made positive and the new total.
                Say(moved > 0
                    ? ItemsLaw.PlacedLine(moved, unit, news.Name, DrawingName(), now)
                    : "Erased " + Num(-moved) + " " + unit + " of " + news.Name + " · " + Num(now) + " " + unit + " on the project");
                // The total just said is remembered with its item and sub-key in _saidCount.
                _saidCount = new SaidCount { DefId = news.DefId, Sub = news.Sub, Total = now };
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the draw's news was not read", ex); }
        }

        private void FromLibrary_Click(object sender, RoutedEventArgs e)
        {
            // The library opens only when a handler is wired and a tab is set, and it is passed
            // that tab; otherwise a warning points to the ribbon.
            if (OpenLibraryRequested != null && !string.IsNullOrEmpty(_tab))
            { OpenLibraryRequested(_tab); _said = null; Say("Pick what you want in the library window — it lands on this list."); }
            else Say("The library window is not wired to this list — open it from the ribbon.", true);
        }

        // ===================================================================
        // THE WAY OF DRAWING. The armed way is the one remembered for the item,
        // else the item kind's default way, else the first.
        private Verb ArmedVerb(BlockDef def)
        {
            // Picking order: the way remembered for this item id (matched by its own key or by the
            // placing engine's id for it, skipping ways that are off), then the kind's default
            // way, then the first in the list.
            var vs = VerbsFor(def);
            if (vs.Count == 0) return null;
            // A null item looks up the empty id.
            if (_verb.TryGetValue(def != null ? def.Id ?? "" : "", out string armed))
            {
                // FromItemsVerb maps the remembered key to a placing way, so a way stored under
                // either its items key or its engine id still matches a listed way.
                var eng = PlacingWays.FromItemsVerb(armed);
                foreach (var v in vs)
                    if (!v.Off && (v.Key == armed || (eng != null && v.Key == eng.Id)))
                        return v;
            }
            var want = PlacingKinds.DefaultWay(ItemKind(def), def.Id);
            foreach (var v in vs)
                if (v.Key == want) return v;
            // The fallback takes the first way even when it is marked off; only the remembered-way
            // match checks Off.
            return vs[0];
        }

        /// <summary>The item's real variants — declared and allocated, read from the
        /// library once per window.</summary>
        private List<string> VariantsOf(BlockDef def)
        {
            // A null item gets a fresh empty list, and nothing is cached for it.
            var varsOut = new List<string>();
            if (def == null) return varsOut;
            // The cache lives for the window, so variants added in the library after the first
            // read here are not seen until the window is rebuilt.
            if (_variantsCache == null)
                _variantsCache = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // The cached list itself is returned, not a copy.
            if (!string.IsNullOrEmpty(def.Id) && _variantsCache.TryGetValue(def.Id, out var cached))
                return cached;
            try
            {
                // Declared variants come first, then allocated ones. Empty keys and keys already
                // listed are skipped, so a variant that is both declared and allocated appears
                // once.
                foreach (var vk in Db.GetDeclaredVariants(def.Id))
                    if (!string.IsNullOrEmpty(vk) && !varsOut.Contains(vk)) varsOut.Add(vk);
                foreach (var vk in Db.GetAllocatedVariants(def.Id))
                    if (!string.IsNullOrEmpty(vk) && !varsOut.Contains(vk)) varsOut.Add(vk);
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the variants are not listed", ex); }
            // ordinal order, so the strip reads the same run after run.
            varsOut.Sort(StringComparer.Ordinal);
            // An item with an empty id is never cached and is read again on each call.
            if (!string.IsNullOrEmpty(def.Id)) _variantsCache[def.Id] = varsOut;
            return varsOut;
        }

        /// <summary>The job's bill rows when there is a bill (kept for the window),
        /// else a scan of the drawing.</summary>
        private List<CountRow> JobOrDrawingRows()
        {
            // Only the job's bill is cached; a drawing scan is not, so without a bill each call
            // scans again.
            if (_rowsCache != null) return _rowsCache;
            var bill = LandscapeSuite.Core.JobCount.BillRows();
            if (bill != null) return _rowsCache = bill;

            try
            {
                // The scan takes the blocks (job blocks first) and the flat category list; a
                // failed scan yields an empty list rather than an exception.
                return CountEngine.Scan(false, Db.BlocksJobFirst(), Db.GetCategoriesFlat());
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — nothing is counted", ex);
                return new List<CountRow>();
            }
        }

        /// <summary>
        /// This overload is for callers that do not need to know whether the count was unread.
        /// </summary>
        private void PlacedOf(BlockDef def, string variantKey,
            out double qty, out string unit)
            => PlacedOf(def, variantKey, out qty, out unit, out _);

        /// <summary><c>unread</c> says the count could not be read, so a zero for that
        /// reason is never shown as a real zero.</summary>
        private void PlacedOf(BlockDef def, string variantKey,
            out double qty, out string unit, out bool unread)
        {
            // Defaults for a null item: 0 of "no." and not unread.
            qty = 0;
            unit = "no.";
            unread = false;
            if (def == null) return;
            var p = PlacedCell(def, variantKey);
            qty = p.Total;
            // The cell's unit is used only when the cell holds at least one kind; otherwise the
            // unit stays "no.".
            if (p.Kinds > 0) unit = p.Unit;
            unread = p.Unread;
        }

        // The live drawing in the bill's units: area, else length, else count.
        private double InThisDrawing(BlockDef def)
        {
            // The sum comes from the live drawing rows, not from the bill.
            double q = 0;
            try
            {
                // Only registered rows that CountEngine.RowIs ties to this item count. Each row
                // adds its area when it has one, else its length, else its quantity, converted to
                // bill units by BillUnits.
                foreach (var r in LiveCount.Rows() ?? new List<CountRow>())
                    if (r != null && r.Registered && CountEngine.RowIs(r, def))
                        q += r.AreaM2 > 0 ? BillUnits.Area(r.AreaM2) : r.LengthM > 0 ? BillUnits.Len(r.LengthM) : r.Qty;
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — the drawing's count was not read", ex); }
            return q;
        }

        /// <summary>The job code a variant carries on this project, or null.</summary>
        private string CodeOf(BlockDef def, string vk)
        {
            try
            {
                // Without a code context there is no job code to look up, so null is returned.
                var solid = CodeCtx();
                if (solid == null) return null;
                // The lookup is exact on item id and variant key.
                return CalloutPlacer.ResolveJobCodeExact(solid, def.Id, vk);
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — a variant's code is not shown", ex); return null; }
        }

        // --- the draw ---

        /// <summary>The item's name for the sheet: its picked variant's code.</summary>
        private string DrawName(BlockDef def)
        {
            // A null item has no name.
            if (def == null) return "";
            switch (DomainOf(def))
            {
                // A hard item with no variant picked gets no name. Otherwise the variant's job
                // code on this project is used, falling back to VariantCode.Of for the variant.
                case Hard:
                {
                    if (string.IsNullOrEmpty(_pickVk)) return "";
                    string code = CodeOf(def, _pickVk);
                    return !string.IsNullOrEmpty(code) ? code : VariantCode.Of(def, _pickVk);
                }

                // With no light code picked, the plain item name is used only when the item has no
                // codes and not every code is off. With a code picked, the result is "job code ·
                // light code", with either part falling back as needed: for example a job code L2
                // on light code A reads "L2 · A".
                case Light:
                {
                    var c = PickedCode(def);
                    if (c == null)
                        return LightCodesOf(def).Count == 0 && !AllCodesOff(def)
                            ? def.Name : "";
                    string code = CodeOf(def, CountEngine.LightVariantKey(c));
                    return (!string.IsNullOrEmpty(code) ? code + " · " : "")
                        + (!string.IsNullOrEmpty(c.Code) ? c.Code : def.Name);
                }

                // Furniture names come from FurnDrawName.
                case Furn:
                    return FurnDrawName(def);

                // Soft items read as the name plus " · size" when a size has been picked for the
                // item id.
                default:
                    _sizePick.TryGetValue(def.Id ?? "", out string vs);
                    return def.Name + (string.IsNullOrEmpty(vs) ? "" : " · " + vs);
            }
        }

        /// <summary>The picked light code, if it still reads on this design; null = the honest row.</summary>
        private LightVariant PickedCode(BlockDef def)
        {
            // The picked code counts only while it is still among the item's current codes
            // (ordinal id match), so a code taken off the project makes this return null.
            if (string.IsNullOrEmpty(_pickLightId)) return null;
            foreach (var v in LightCodesOf(def))
                if (v != null && string.Equals(v.Id, _pickLightId, StringComparison.Ordinal))
                    return v;
            return null;
        }

        // ===================================================================
        // THE DETAIL — an item: a head card with its picture and its doors,
        // then the ways it is drawn.

        private void BuildDetail()
        {
            // Both hosts and the tile list are cleared first, so every rebuild starts from an
            // empty pane.
            DetailHost.Children.Clear();
            HeadHost.Children.Clear();
            _tiles.Clear();
            // More than one pick shows the many-items pane instead of a single item's detail.
            if (_picks.Many) { BuildMany(); return; }
            var def = Picked();
            if (def == null)
            {
                DetailHost.Children.Add(Hn.Hint(this, "Pick something on the left.\n\nWhat you draw with it — and every way of drawing it — appears here."));
                return;
            }
            var dom = DomainOf(def);

            // ----- the head card: what the thing IS, in the detail pane
            Head(def, dom);

            // ----- the ways it is drawn, one box per way
            WhatYouDraw(def, dom);
        }

        /// <summary>THE HEAD CARD — the thing, its picture, its classification, what is
        /// placed on this project, and the doors to its cards.</summary>
        private void Head(BlockDef def, string dom)
        {
            // The head card shows the item's total count (null sub-key), along with whether that
            // count was unread.
            PlacedOf(def, null, out double qi, out string ui, out bool unread);
            var head = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // Three columns: the picture, the words (which take the spare width), and the buttons
            // on the right.
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // the object
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // the doors

            var pic = IdentityPicture(def);
            Grid.SetColumn(pic, 0);
            head.Children.Add(pic);

            var words = new StackPanel { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(new TextBlock
            {
                Text = def.Name, FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnInk"), TextWrapping = TextWrapping.Wrap
            });

            // The classification line shows the common name for soft items and the maker text for
            // the rest. It is added only when not blank.
            string classified = dom == Soft ? ItemProp(def, "common_name") : MakerText(def);
            words.Children.Add(new TextBlock
            {
                Text = RootNameOf(def.CategoryId) + " › " + CatNameOf(def.CategoryId) +
                       (string.IsNullOrWhiteSpace(classified) ? "" : " · " + classified.Trim()),
                FontSize = 11.5, Foreground = B("HnInk3"),
                Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap
            });
            var placed = new TextBlock
            {
                FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0), Foreground = B("HnInk2")
            };
            // The placed line and the id it belongs to are kept on the window, so the line can be
            // found again for this item.
            _headPlaced = placed; _headPlacedOf = def.Id;
            // The band length comes from the same total cell as the count.
            SayPlaced(placed, qi, ui, unread, PlacedCell(def, null).Band);
            words.Children.Add(placed);
            Grid.SetColumn(words, 1);
            head.Children.Add(words);

            // -------- the doors, upright
            var card = Hn.Btn(this, "Open the Project Card", () => OpenDoor(def, null, false));
            card.ToolTip = "This project's copy of " + def.Name;
            var doors = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
            doors.Children.Add(card);
            var symbol = SymbolDoor();
            if (symbol != null) doors.Children.Add(symbol);
            var favourite = SiteCardDoor(def);
            if (favourite != null) doors.Children.Add(favourite);
            Grid.SetColumn(doors, 2);
            head.Children.Add(doors);

            HeadHost.Children.Add(head);
        }

        /// <summary>The door to the type's site card: the picked variant first, gates
        /// last; the first variant that has a card gets the door.</summary>
        private Button SiteCardDoor(BlockDef def)
        {
            try
            {
                // Declared and allocated variants are merged in that order without empties or
                // repeats, the same way VariantsOf does, but read fresh.
                var keys = new List<string>();
                foreach (var k in (Db.GetDeclaredVariants(def.Id) ?? new List<string>())
                             .Concat(Db.GetAllocatedVariants(def.Id) ?? new List<string>()))
                    if (!string.IsNullOrEmpty(k) && !keys.Contains(k)) keys.Add(k);
                // Rank 0 is the picked variant (only when this item is the picked one), rank 2 is
                // gates, and rank 1 is everything else. OrderBy keeps the merged order within a
                // rank.
                keys = keys.OrderBy(k =>
                    def.Id == _pickId && string.Equals(k, _pickVk, StringComparison.Ordinal) ? 0
                    : LandscapeSuite.Core.SiteElements.GateDoor.IsGate(k) ? 2 : 1).ToList();
                // Only the first variant whose site card is not empty gets a button, so at most
                // one button is made.
                foreach (var vk in keys)
                {
                    // A variant with an empty site card is skipped.
                    if (TypePropertiesWindow.SiteCardOf(def, vk).Length == 0) continue;
                    string title = TypePropertiesWindow.TitleFor(def, vk);
                    var door = Hn.Btn(this, title + "…", () =>
                    {
                        try { TypePropertiesWindow.Open(this, def, vk, null); }
                        catch (Exception ex) { Fault.Note("ProjectItemsWindow — the card did not open", ex); }
                    });
                    door.Margin = new Thickness(0, 4, 0, 0);
                    // The tooltip names the variant through VariantWords.
                    door.ToolTip = title + ": what every run of " + def.Name + " shares (" + VariantWords(vk) + ")";
                    return door;
                }
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the type's card door was not read", ex); }
            return null;
        }

        private void SayPlaced(TextBlock placed, double qi, string ui, bool unread = false, double band = 0d)
        {
            // The line is rebuilt from empty on every call, so repeated calls on the kept text
            // block do not pile up.
            placed.Inlines.Clear();
            // A line is shown when there is a count or a band length; with neither, it reads as
            // not drawn yet.
            if (qi > 0d || band > 0d)
            {
                // With only a band, the line is treated as measured.
                bool measured = qi > 0d ? BillUnits.IsMeasureWord(ui) : true;
                // When the count could not be read, a measured count and the band show "—" instead
                // of a number, so an unread zero is never shown as zero. A plain count still shows
                // its number.
                bool blind = unread || BillUnits.Unread();
                placed.Inlines.Add(new Run("Placed "));
                if (qi > 0d)
                {
                    // For example, 12 of unit u with a band of 3 reads "Placed 12 u + 3 … of band
                    // on this project", with the band in BillUnits' length word.
                    var drawn = new Run((measured && blind ? "—" : Num(qi)) + " " + ui) { FontWeight = FontWeights.SemiBold, Foreground = B("HnInk") };
                    placed.Inlines.Add(drawn);
                }
                if (band > 0d)
                {
                    if (qi > 0d) placed.Inlines.Add(new Run(" + "));
                    placed.Inlines.Add(new Run((blind ? "—" : Num(band)) + " " + BillUnits.LenWord()) { FontWeight = FontWeights.SemiBold, Foreground = B("HnInk") });
                    placed.Inlines.Add(new Run(" of band"));
                }
                placed.Inlines.Add(new Run(" on this project"));
                // no unit was chosen when it was placed, so N means N of whatever —
                // say that, instead of counting it as so many metres.
                string why = measured ? BillUnits.NoUnitLine(DrawingInFront()) : null;
                if (why != null)
                { placed.Inlines.Add(new LineBreak()); placed.Inlines.Add(new Run(why) { Foreground = B("HnAmber") }); }
            }
            else placed.Inlines.Add(new Run("Not drawn on this project yet"));
        }

        /// <summary>Which drawing is open, by file name; null when there is none.</summary>
        private static string DrawingInFront()
        {
            // Any failure reaching the host's document manager is treated as no drawing open.
            try
            { var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
              return d == null || string.IsNullOrEmpty(d.Name) ? null : System.IO.Path.GetFileName(d.Name); }
            catch { return null; }
        }

        /// <summary>A picture that fills its space and KEEPS its shape; an honest blank
        /// where there is none. A picture with a flat ground has its box filled in that
        /// colour.</summary>
        private UIElement IdentityPicture(BlockDef def)
        {
            // The box is fixed at 54 by 54 and clips, so a large image cannot grow the head card.
            var pic = new Grid { Width = 54, Height = 54, Background = B("HnShot"), ClipToBounds = true };
            try
            {
                var path = PictureOf(def);
                if (!string.IsNullOrEmpty(path))
                {
                    // An image that cannot be loaded leaves the box empty, and the placeholder
                    // text below fills it.
                    var img = LandscapeSuite.Core.ImageCache.Get(path, 240);
                    if (img != null)
                    {
                        // A flat-ground picture has the box painted in its ground colour, so the
                        // gaps that Uniform stretch leaves match the picture.
                        var fill = LandscapeSuite.Core.PictureFill.Of(img as BitmapSource);
                        if (fill != null && fill.Flat)
                            pic.Background = new SolidColorBrush(fill.Colour);
                        var shown = new Image { Source = img, Stretch = Stretch.Uniform };
                        RenderOptions.SetBitmapScalingMode(shown, BitmapScalingMode.HighQuality);
                        pic.Children.Add(shown);
                    }
                }
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the item's picture is blank", ex); }
            // The placeholder covers every empty case: no path, no image, or a failure while
            // loading.
            if (pic.Children.Count == 0)
                pic.Children.Add(new TextBlock
                {
                    Text = "no picture", FontSize = 10.5, Foreground = B("HnInkOff"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                });
            return new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Top, Child = pic };
        }

        // --------------------------------------------------------------------
        // WHAT YOU DRAW — one box per way the item is drawn; one arms it.
        // --------------------------------------------------------------------

        private void WhatYouDraw(BlockDef def, string dom)
        {
            // Tiles go into the row. Some branches add pickers to the body before the row, and
            // those branches add the row themselves so it sits under the pickers.
            var body = new StackPanel();
            var row = new WrapPanel { Margin = new Thickness(6, 6, 0, 2) };

            string headSay;
            if (dom == Hard)
            {
                // The full variant count is kept before ChipVariants narrows the list to the
                // variants held by the chip.
                var before = VariantsOf(def);
                int all = before.Count;
                var held = ChipVariants(def, before, out var chip);
                // With the chip on and some variants held, kerb families get a type picker with
                // band tiles under it, or plain tiles for each held variant.
                if (ChipOn() && chip.Count > 0)
                {
                    if (KerbFamilies(def, held, body, out var chipBands))
                    {
                        body.Children.Add(row); // the type picker draws them
                        foreach (var vk2 in chipBands) row.Children.Add(TileHard(def, vk2));
                    }
                    else foreach (var vk2 in held) row.Children.Add(TileHard(def, vk2));
                }
                else if (MixedParts(def, body))
                {
                    // Mixed-part items put their own part picker in the body; the row follows it.
                    body.Children.Add(row); // the part picker draws the path options
                }
                else if (KerbFamilies(def, held, body, out var bands))
                {
                    body.Children.Add(row); // the type picker draws them
                    foreach (var vk2 in bands) row.Children.Add(TileHard(def, vk2));
                }
                else foreach (var vk in held) row.Children.Add(TileHard(def, vk));
                // The new-variant tile always comes last in the row, whatever branch filled it.
                row.Children.Add(NewVariantTile(def)); // the block is made HERE, not by a click badge

                // Site elements say their count through SiteDoors; other items say "none yet" or
                // "N variant(s) · pick one".
                var site = SiteHeadOfItem(def) != null;
                headSay = site ? LandscapeSuite.Core.SiteElements.SiteDoors.CountLine(held.Count)
                    : held.Count == 0 ? "none yet" : held.Count + (held.Count == 1 ? " variant" : " variants") + " · pick one";
                if (ChipOn() && chip.Count > 0)
                {
                    // With the chip filtering, the head reads like "3 of 8 variants · chip", with
                    // "types" for site elements.
                    headSay = held.Count + " of " + all
                        + (site ? " types · " : " variants · ") + Chip();
                    var more = ChipMoreLine(chip);
                    if (more != null) body.Children.Add(more);
                }
                var mulch = MulchVariant(def, held);
                // The bed rule row needs both a mulch variant among the held ones and an open
                // project.
                if (mulch != null && !string.IsNullOrEmpty(LandscapeSuite.Data.Db.CurrentProjectId()))
                    body.Children.Add(BedRuleRow(def, mulch));
            }
            else if (dom == Light)
            {
                // every code the design carries gets a way-tile
                var codes = LightCodesOf(def);
                // One tile per light code; with no codes, a single uncoded tile appears unless
                // every code is off.
                if (codes.Count > 0)
                {
                    foreach (var v in codes)
                        row.Children.Add(TileLight(def, v));
                }
                else if (!AllCodesOff(def))
                {
                    // an honest row, never an invented list
                    row.Children.Add(TileLight(def, null));
                }
                headSay = codes.Count > 0 ? codes.Count + (codes.Count == 1 ? " code" : " codes") + " · pick one"
                    : AllCodesOff(def) ? "every code off" : "comes one way";
            }
            else if (dom == Furn)
            {
                // The row is put in place before WhatYouDrawFurniture runs, so the furniture
                // builder can add after it.
                body.Children.Add(row);
                headSay = WhatYouDrawFurniture(def, body, row);
            }
            else
            {
                // SOFT IS DRAWABLE: the item's own word is its way of drawing.
                row.Children.Add(TileSelf(def, dom));
                headSay = "the plant, as it draws";
            }
            // A row no branch has placed goes to the top of the body.
            if (row.Parent == null) body.Children.Insert(0, row);
            // The off list and the size choices come after the tiles.
            if (dom == Light) OffList(body, def); // a code off is a known code, and reappears
            if (dom == Soft) SizeChips(body, def); // whole sizes, none between

            // The Drawing/Presentation switch is added only for hard items.
            DetailHost.Children.Add(Hn.Titled(this, "What You Draw", headSay, null, body,
                dom == Hard ? PresSwitch() : null));
        }

        // The Drawing / Presentation switch: a window setting and a rebuild of the
        // detail, the same boxes shown as printed or in colour.
        private UIElement PresSwitch()
        {
            var sw = new StackPanel { Orientation = Orientation.Horizontal };
            // Two buttons, Drawing then Presentation; the one matching _pres shows as selected.
            foreach (bool pres in new[] { false, true })
            {
                bool on = _pres == pres;
                var b = new Button
                {
                    Content = pres ? "Presentation" : "Drawing",
                    Height = 18, FontSize = 10, MinWidth = 0,
                    Padding = new Thickness(7, 0, 7, 0),
                    Margin = new Thickness(0),
                    Style = (Style)FindResource("HnBtnSmall"),
                    Background = on ? B("HnSel") : B("HnSunken"),
                    BorderBrush = on ? B("HnSelEdge") : B("HnEdge"),
                    Foreground = on ? B("HnSelInk") : B("HnInk2"),
                    ToolTip = pres ? "The variants in colour, as the Presentation shows them" : "The variants as printed: joints in ink"
                };
                // A click stores the mode and rebuilds the whole detail, tiles and head card
                // included.
                b.Click += (s, e) => { _pres = pres; BuildDetail(); };
                sw.Children.Add(b);
            }
            return sw;
        }

        /// <summary>The sizes a plant is drawn at — whole sizes, none between.</summary>
        private void SizeChips(System.Windows.Controls.StackPanel body, BlockDef def)
        {
            List<LandscapeSuite.Data.BlockSize> sizes;
            // When the sizes cannot be read, no size row is shown.
            try { sizes = SizesOf(def.Id); } catch (Exception sx) { Fault.Note("ProjectItemsWindow — the sizes are not shown", sx); return; }
            var ordered = LandscapeSuite.Core.Types.PlantSizes.LabelsInOrder(sizes);
            // A plant with no sizes gets no row.
            if (ordered.Count == 0) return;
            var pick = SoftSizeOf(def);
            var row = new WrapPanel { Margin = new Thickness(8, 4, 8, 8) };
            row.Children.Add(new TextBlock { Text = "At a size",
                FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 4) });
            foreach (var s in ordered)
            {
                double q = 0; string u = "no.";
                // Each size shows its own placed count. A plain count reads "· N drawn"; a
                // measured one reads "· N unit".
                PlacedOfSize(def, s, out q, out u);
                // A plant with a single size always shows it as picked. Otherwise the picked size
                // is matched ignoring case.
                bool on = ordered.Count == 1 || string.Equals(pick, s, StringComparison.OrdinalIgnoreCase);
                var b = Hn.Pill(this, s + (q > 0 ? " · " + Num(q) + (u == "no." ? " drawn" : " " + u) : ""), on,
                    () => { _sizePick[def.Id] = s; _said = null; Repaint(); CarryRunOn(); });
                b.ToolTip = "Draw it at " + s + ": the placement does not ask";
                row.Children.Add(b);
            }
            // The mid-run note appears only when WholeOnTab is set.
            if (WholeOnTab)
                row.Children.Add(new TextBlock { Text = "a size picked mid-run carries the run on",
                    FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 0, 0, 4) });
            body.Children.Add(row);
        }

        // -------- OFF THIS PROJECT is a place the architect can see ----
        /// <summary>The light codes taken off this project, each with a door to put it back.</summary>
        private void OffList(System.Windows.Controls.StackPanel body, BlockDef def)
        {
            List<LandscapeSuite.Data.LightVariant> off;
            // A null result is taken as no codes off; a failed read shows nothing.
            try { off = LandscapeSuite.Data.Db.HiddenLightVariants(def.Id) ?? new List<LandscapeSuite.Data.LightVariant>(); }
            catch (Exception ex)
            { Fault.Note("ProjectItemsWindow — the off-project codes are not listed", ex); return; }
            if (off.Count == 0) return; // nothing is off here — the list asks no place
            var box = new StackPanel { Margin = new Thickness(8, 4, 8, 8) };
            // When no live codes are left, the heading says that nothing can be placed and turns
            // amber.
            bool all = LightCodesOf(def).Count == 0;
            var head = Hn.Hint(this, all
                ? "Every code is off this project, so there is nothing to place. Put one back to place it · " + off.Count
                : "Off this project · " + off.Count);
            head.Margin = new Thickness(0, 0, 0, 4);
            head.TextWrapping = TextWrapping.Wrap;
            if (all) head.Foreground = B("HnAmber");
            box.Children.Add(head);
            foreach (var lv in off)
            {
                // Null entries are skipped.
                if (lv == null) continue;
                var r = new DockPanel { Margin = new Thickness(0, 0, 0, 3), LastChildFill = true };
                // Each row docks Put Back to the right and the code at a fixed 110 width to the
                // left. The description fills the rest and is trimmed with an ellipsis.
                var back = Hn.BtnSmall(this, "↺ Put Back", () => RestoreCode(def, lv));
                back.ToolTip = "Put it back on the project";
                DockPanel.SetDock(back, Dock.Right);
                r.Children.Add(back);
                var code = Hn.Mono(this, lv.Code ?? "");
                code.Foreground = B("HnInkOff");
                code.Width = 110;
                DockPanel.SetDock(code, Dock.Left);
                r.Children.Add(code);
                // the fields behind it, read from its own record
                var words = Hn.Value(this, LightWords(lv));
                words.Foreground = B("HnInkOff");
                words.TextTrimming = TextTrimming.CharacterEllipsis;
                r.Children.Add(words);
                box.Children.Add(r);
            }
            body.Children.Add(box);
        }
    }
}
