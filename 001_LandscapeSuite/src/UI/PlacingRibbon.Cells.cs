using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.UI
{
    /// <summary>Draws the tab's controls into the ribbon's own panels. A button raises WayPane's
    /// request; this class refreshes the panels afterwards.</summary>
    public static partial class PlacingRibbon
    {
        /// <summary>A combo's current answer, found by what it reads — the values are found by their
        /// words. A combo is filled again with the one answer when the words are not among its items.</summary>
        static void Current(RibbonCombo cb, string words, ref string filledFor)
        {
            if (cb == null) return;
            var now = cb.Current as RibbonButton;
            // Returning when the combo already shows these words avoids setting Current again,
            // which would raise its change events.
            if (now != null && now.Text == words) return;
            var found = cb.Items.OfType<RibbonButton>().FirstOrDefault(b => b.Text == words);
            if (found == null)
            {
                // The items are cleared and filledFor reset so that the next dropdown opening
                // refills the full list instead of leaving only the one answer.
                cb.Items.Clear();
                filledFor = null;
                found = new RibbonButton { Text = words, ShowText = true, ShowImage = false };
                cb.Items.Add(found);
            }
            cb.Current = found;
        }

        /// <summary>Hands the keyboard back to the drawing, where WayPane's keys are heard.</summary>
        static void Focus() { WayPane.DrawingFocus(); }

        /// <summary>A column label, its width fixed when one is given.</summary>
        static RibbonLabel Key(string text, double width)
        {
            var k = new LsKey { Text = text };
            if (width > 0) k.Width = width;
            return k;
        }

        /// <summary>A single reading, sized to its text; soft when it says anything.</summary>
        static RibbonLabel Small(string text)
        {
            return new LsText { Text = text, Soft = !string.IsNullOrEmpty(text), Width = PlacingLook.TextWidth(text, false, false) };
        }

        /// <summary>Changes a cell's text only when it differs, re-measuring a reading whose width was
        /// not settled elsewhere.</summary>
        static void Text(RibbonLabel l, string text)
        {
            if (l == null || l.Text == (text ?? "")) return;
            l.Text = text ?? "";
            var s = l as LsText;
            if (s != null && !s.Sized) s.Width = PlacingLook.TextWidth(s.Text, s.Strong, s.Mono);
        }

        /// <summary>A table's toggle: picking it runs the click, then queues a refresh. A way toggle
        /// and a segment toggle are told apart by the flag `way`.</summary>
        static RibbonToggleButton Toggle(string text, double width, string tip, Action click, bool way = false)
        {
            RibbonToggleButton b = way ? (RibbonToggleButton)new LsWay() : new LsSeg();
            b.Text = text;
            b.ShowText = true; b.ShowImage = false; b.Size = RibbonItemSize.Standard;
            b.Orientation = Orientation.Horizontal;
            b.ToolTip = tip;
            b.CommandHandler = new Press(o =>
            {
                // The tab may have closed under the action already; there is nothing to refresh then.
                if (_pane != null) click();
                // The pane is checked again after the click, since the click itself may close the
                // tab.
                if (_pane != null) Queue();
            });
            b.Width = width > 0 ? width : PlacingLook.CellWidth(text);
            return b;
        }

        /// <summary>Fills a combo when its dropdown opens.</summary>
        static void OnOpen(RibbonCombo cb, Action fill)
        {
            cb.DropDownOpened += (s, e) => fill();
            var row = cb as LsCombo;
            if (row != null) row.Opening = fill;
        }

        /// <summary>Draws a segmented toggle into a row, one cell for every choice.</summary>
        static Seg Segs(RibbonRowPanel row, string[] words, Action<int> pick)
        {
            return SegsW(row, words, 0, pick);
        }
        static Seg SegsW(RibbonRowPanel row, string[] words, double width, Action<int> pick)
        {
            var s = new Seg { Cells = new RibbonToggleButton[words.Length] };
            for (int i = 0; i < words.Length; i++)
            {
                // The loop index is copied so each cell's click picks its own choice rather than
                // the final value of i.
                int me = i;
                s.Cells[i] = Toggle(words[i], width, words[i], () => pick(me));
                row.Items.Add(s.Cells[i]);
            }
            return s;
        }

        /// <summary>A plain button that runs its click while the tab has a pane.</summary>
        static RibbonButton Plain(string text, double width, string tip, Action click)
        {
            var b = new LsStep { Text = text, ShowText = true, ShowImage = false, Size = RibbonItemSize.Standard, Width = width, ToolTip = tip, Orientation = Orientation.Horizontal };
            b.CommandHandler = new Press(o => { if (_pane != null) click(); });
            return b;
        }

        /// <summary>Draws a text box, registers it so its typing is heard, and hands its text to
        /// take.</summary>
        static Box TextBox(double width, string tip, Func<string, bool> take)
        {
            var b = new Box();
            b.Item = new LsBox { Width = width, ToolTip = tip, InvokesCommand = true,
                AcceptTextOnLostFocus = true, SelectTextOnFocus = true, IsEmptyTextValid = false, ShowImage = false };
            b.Take = take;
            _boxes[b.Item] = b;
            EnsureKeys();
            var me = b;
            b.Item.CommandHandler = new Typing(me);
            return b;
        }

        /// <summary>Hooks, once, every text box's text changes, its Enter key and its losing the
        /// keyboard.</summary>
        static void EnsureKeys()
        {
            if (_keysHooked) return;
            _keysHooked = true;
            try
            {
                var box = typeof(System.Windows.Controls.TextBox);
                // Class handlers hear every WPF TextBox in the process, not only this tab's, so
                // Heard filters by the registered boxes; _keysHooked keeps them from being
                // registered twice, as class handlers cannot be removed.
                System.Windows.EventManager.RegisterClassHandler(box, System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                    new TextChangedEventHandler((s, e) => Heard(s, null)));
                System.Windows.EventManager.RegisterClassHandler(box, System.Windows.UIElement.PreviewKeyDownEvent,
                    new System.Windows.Input.KeyEventHandler((s, e) => { if (e.Key == System.Windows.Input.Key.Return) Heard(s, "enter"); }));
                System.Windows.EventManager.RegisterClassHandler(box, System.Windows.UIElement.LostKeyboardFocusEvent,
                    new System.Windows.Input.KeyboardFocusChangedEventHandler((s, e) => Heard(s, "left")));
            }
            catch (Exception ex) { Fault.Note("PlacingRibbon — the boxes' keys are not heard", ex); }
        }
        static void Heard(object sender, string what)
        {
            try
            {
                // With no boxes registered, every other text box in the application returns here
                // at once.
                if (_boxes.Count == 0) return;
                var tb = sender as System.Windows.Controls.TextBox;
                if (tb == null) return;
                var item = ItemOf(tb);
                if (item == null) return;
                // A text change arrives with no focus both when a tab rebuild writes the box and
                // when code sets it; only changes while the user holds the keyboard count as
                // typing. Enter and losing focus carry a word and pass regardless.
                if (what == null && !tb.IsKeyboardFocusWithin) return; // a tab rebuild doing it, not the user
                Typed(item, tb.Text ?? "", what);
            }
            catch (Exception ex) { Fault.Note("PlacingRibbon — a keystroke in a box", ex); }
        }

        /// <summary>The ribbon's item a text box belongs to — the visual tree between them.</summary>
        static RibbonTextBox ItemOf(System.Windows.DependencyObject d)
        {
            // The climb stops after eight parents: the ribbon's text box sits a few levels under
            // its item's data context, and a box anywhere else in the application is ignored
            // without walking the whole tree.
            for (int i = 0; d != null && i < 8; d = System.Windows.Media.VisualTreeHelper.GetParent(d), i++)
            {
                var fe = d as System.Windows.FrameworkElement;
                var item = fe == null ? null : fe.DataContext as RibbonTextBox;
                if (item != null && _boxes.ContainsKey(item)) return item;
            }
            return null;
        }

        /// <summary>What a text box's typing does: typing hands the text on; losing the keyboard lets
        /// go of the box and refreshes; Enter does the same and hands the keyboard to the drawing.</summary>
        internal static void Typed(RibbonTextBox item, string text, string what)
        {
            Box b;
            if (item == null || !_boxes.TryGetValue(item, out b) || _pane == null) return;
            if (what == "left")
            {
                // Losing the keyboard matters only for the box being typed in; a box that was
                // never typed into, or one Enter already let go, must not clear another box's
                // typing or queue a refresh.
                if (!ReferenceEquals(_typing, b)) return;
                _typing = null;
                b.Written = null;
                Queue();
                return;
            }
            if (what == "enter")
            {
                _typing = null; b.Written = null; Queue();
                Focus();
                return;
            }
            // The box typed in is marked before its text is taken, so a refresh queued meanwhile
            // can tell which box the user is in the middle of.
            _typing = b;
            b.Take(text);
        }

        /// <summary>A non-editable combo of the given width, with a key tip where one is given.</summary>
        static RibbonCombo Combo(double width, string keyTip, string tip)
        {
            var cb = new LsCombo { Width = width, ToolTip = tip, IsEditable = false, ShowText = true, ShowImage = false };
            if (!string.IsNullOrEmpty(keyTip)) cb.KeyTip = keyTip;
            return cb;
        }

        // --- pictures -------------------------------------------------------

        /// <summary>True where COLORTHEME is the dark theme; a theme that cannot be read counts as
        /// dark.</summary>
        internal static bool DarkRibbon()
        {
            try { return ReadTheme(); } catch { return true; }
        }
        static bool ReadTheme()
        {
            object o = Application.GetSystemVariable("COLORTHEME");
            // A missing variable counts as dark, the same as a value of 0.
            return o == null || Convert.ToInt32(o) == 0;
        }

        /// <summary>A glyph drawn from path geometry in the theme's colour, built once per path, size
        /// and theme.</summary>
        static ImageSource Glyph(string path, int px)
        {
            bool dark = DarkRibbon();
            // The theme is part of the key, so a theme switch builds new glyphs in the other
            // colour instead of reusing the old ones; e.g. a 32-pixel glyph on the dark theme is
            // kept under "path|32|True".
            string key = path + "|" + px + "|" + dark;
            ImageSource cached;
            if (_glyphs.TryGetValue(key, out cached)) return cached;
            try
            {
                var br = new System.Windows.Media.SolidColorBrush(dark ? System.Windows.Media.Color.FromRgb(230, 230, 230) : System.Windows.Media.Color.FromRgb(60, 60, 60));
                var v = new System.Windows.Media.DrawingVisual();
                using (var ctx = v.RenderOpen())
                {
                    // The geometry is authored on a 16 grid; scaled to the ribbon's icon size.
                    ctx.PushTransform(new System.Windows.Media.ScaleTransform(px / 16.0, px / 16.0));
                    ctx.DrawGeometry(null, new System.Windows.Media.Pen(br, 1.6) { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round },
                        System.Windows.Media.Geometry.Parse(path));
                    ctx.Pop();
                }
                var rt = new System.Windows.Media.Imaging.RenderTargetBitmap(px, px, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rt.Render(v);
                // Freezing lets the cached bitmap be shared and used off its creating thread.
                rt.Freeze();
                _glyphs[key] = rt;
                return rt;
            }
            catch (Exception ex) { Fault.Note("PlacingRibbon — a glyph", ex); return null; }
        }

        /// <summary>An item's own picture: its photo when that is the picture the tab chooses,
        /// its picture otherwise.</summary>
        static ImageSource WhatImage(PlacingType t, out bool photo)
        {
            photo = false;
            // A file check that throws counts as the file not existing.
            string pic = PlacingTab.WhatPicture(t, f => { try { return System.IO.File.Exists(f); } catch { return false; } });
            if (t != null && !string.IsNullOrEmpty(t.Photo) && string.Equals(pic, t.Photo, StringComparison.OrdinalIgnoreCase))
            {
                ImageSource cached;
                if (_pictures.TryGetValue("photo|" + pic, out cached)) { photo = true; return cached; }
                try
                {
                    var b = new System.Windows.Media.Imaging.BitmapImage();
                    b.BeginInit(); b.UriSource = new Uri(pic, UriKind.Absolute);
                    // OnLoad reads the file in full at EndInit, so the file is not held open
                    // afterwards.
                    b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    b.DecodePixelHeight = 96; b.EndInit(); b.Freeze();
                    _pictures["photo|" + pic] = b; photo = true; return b;
                }
                catch (Exception ex) { Fault.Note("PlacingRibbon — the item's photo", ex); }
            }
            return Picture(t);
        }

        /// <summary>A catalogue item's picture: the file its row names when it exists, a glyph
        /// otherwise; built once per file.</summary>
        static ImageSource Picture(PlacingType t)
        {
            string path = t == null ? null : t.Picture;
            // Every item without a picture shares the empty key and so one fallback glyph.
            string key = string.IsNullOrEmpty(path) ? "" : path;
            ImageSource cached;
            if (_pictures.TryGetValue(key, out cached)) return cached;
            ImageSource made = null;
            try
            {
                if (key.Length > 0 && System.IO.File.Exists(path))
                {
                    var b = new System.Windows.Media.Imaging.BitmapImage();
                    b.BeginInit();
                    b.UriSource = new Uri(path, UriKind.Absolute);
                    b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    b.DecodePixelWidth = 32; b.EndInit(); b.Freeze();
                    made = b;
                }
            }
            catch (Exception ex) { Fault.Note("PlacingRibbon — the item's picture", ex); }
            if (made == null)
                made = Glyph("M8,2 A6,6 0 1 1 7.99,2 Z M8,2 L8,14 M2,8 L14,8 M3.8,3.8 L12.2,12.2 M12.2,3.8 L3.8,12.2", 32);
            // A failed load is cached too, as the glyph, so a missing file is not retried on each
            // refresh until the cache is cleared.
            _pictures[key] = made;
            return made;
        }

        // --- a fence --------------------------------------------------------

        /// <summary>Builds a fence's panel by its name; false for a panel that is not a fence's.</summary>
        static bool BuildFence(string name, RibbonPanelSource src, WayPane p)
        {
            switch (name)
            {
                case "The Fence": BuildFenceRows(src, p); return true;
                case "On the Wall": BuildOnTheWall(src, p); return true;
                case "In the Ground": BuildInTheGround(src, p); return true;
                default: return false;
            }
        }

        /// <summary>The fence's starting values for the pane's item; null when there is no item or
        /// they cannot be read.</summary>
        internal static FenceRunVals FenceNow(WayPane p)
        {
            PlacingType t = p == null ? null : p.Type;
            if (t == null) return null;
            try { return Drawing.Kerbs.KerbRun.FenceStart(t.ItemId, t.Pick ?? ""); }
            catch (Exception ex) { Fault.Note("PlacingRibbon — the fence's values were not read", ex); return null; }
        }

        /// <summary>Changes the next run's fence values and keeps them for the fence; nothing when
        /// there is no next run or it has no fence.</summary>
        static void FenceSet(Action<FenceRunVals> change)
        {
            var v = Drawing.Kerbs.KerbRun.Next;
            if (v == null || v.Fence == null) return;
            change(v.Fence);
            FenceTab.Keep(v.FenceKey, v.Fence);
        }

        /// <summary>A fence's text box: a valid, non-negative length typed is set on the fence; a
        /// refresh writes the fence's value back into it.</summary>
        static Box FenceBox(RibbonRowPanel col, double width, string tip,
            Action<FenceRunVals, double> set, Func<FenceRunVals, double> read)
        {
            var box = TextBox(width, tip, t =>
            {
                double mm;
                // !(mm >= 0) also rejects NaN, which fails every comparison. Zero passes here; the
                // height and post setters ignore it, while the offset takes it.
                if (!MadeUnits.Parse(t, out mm) || !(mm >= 0)) return false;
                FenceSet(v => set(v, mm));
                return true;
            });
            col.Items.Add(box.Item);
            _later.Add(x =>
            {
                var n = Drawing.Kerbs.KerbRun.Next;
                var f = n == null ? null : n.Fence;
                if (f != null)
                {
                    double v = read(f);
                    // A NaN value shows as an empty box rather than as text.
                    box.Say(double.IsNaN(v) ? "" : MadeUnits.Box(v));
                }
            });
            return box;
        }

        /// <summary>A fence's drop-down, one item for each word: a pick sets the fence's value when it
        /// differs; a refresh selects the item for the fence's value.</summary>
        static RibbonCombo FenceDrop(RibbonRowPanel row, string[] words, double width, string tip,
            Action<FenceRunVals, int> set, Func<FenceRunVals, int> read)
        {
            var cb = Combo(width, "", tip);
            for (int i = 0; i < words.Length; i++)
                cb.Items.Add(new RibbonButton { Text = words[i], ShowText = true, ShowImage = false, Tag = i, ToolTip = words[i] });

            Action picked = () =>
            {
                if (_quiet) return;
                try
                {
                    var item = cb.Current as RibbonButton;
                    // Next may be null here; the exception that gives is caught below and noted,
                    // and the pick does nothing.
                    var f = Drawing.Kerbs.KerbRun.Next.Fence;
                    // The pick is dropped when it already equals the fence's value, which keeps a
                    // refresh that slipped past _quiet from setting the value, queuing and moving
                    // focus again.
                    if (item == null || !(item.Tag is int) || f == null || read(f) == (int)item.Tag) return;
                    FenceSet(x => set(x, (int)item.Tag));
                    Queue();
                    Focus();
                }
                catch (Exception ex) { Fault.Note("PlacingRibbon — a fence row picked on the tab", ex); }
            };
            // Every change of the Current is the user's pick: a refresh setting it comes with _quiet set.
            cb.CurrentChanged += (s, e) => picked();
            cb.PropertyChanged += (s, e) => { if (e != null && e.PropertyName == "Current") picked(); };
            row.Items.Add(cb);
            _later.Add(x =>
            {
                var n = Drawing.Kerbs.KerbRun.Next;
                var f = n == null ? null : n.Fence;
                if (f == null) return;
                // read(f) is clamped to the item range, so a stored value past the last word
                // selects the last item and a negative one the first, rather than selecting
                // nothing.
                var pick = System.Linq.Enumerable.ElementAtOrDefault(cb.Items.OfType<RibbonButton>(), Math.Max(0, Math.Min(words.Length - 1, read(f))));
                if (pick != null && !ReferenceEquals(cb.Current, pick))
                {
                    // _quiet is set around the refresh's own assignment so the change handlers
                    // above do not take it for the user's pick and write the value back; finally
                    // clears it even when the assignment throws.
                    _quiet = true;
                    try { cb.Current = pick; } finally { _quiet = false; }
                }
            });
            return cb;
        }

        /// <summary>The fence's panel: height, post spacing, the panel layout and the last panel's
        /// reading.</summary>
        static void BuildFenceRows(RibbonPanelSource src, WayPane p)
        {
            // The value is discarded; the call is made for its effect of preparing the run's fence
            // values before the rows read them.
            FenceNow(p);

            var run = new RibbonRowPanel();
            run.Items.Add(Key("Height", 76));
            FenceBox(run, 52, "The fence's height for this run (its card's to start with; a value changed here is kept for the next run of this fence).",
                (v, mm) => { if (mm > 0) v.HeightMm = mm; },
                v => v.HeightMm);
            run.Items.Add(Small(MadeUnits.Word()));
            run.Items.Add(new RibbonRowBreak());
            run.Items.Add(Key("Posts", 76));
            FenceBox(run, 52, "The furthest two posts may stand apart on this run (its card's to start with).",
                (v, mm) => { if (mm > 0) v.CentresMm = mm; },
                v => v.CentresMm);
            run.Items.Add(Small(MadeUnits.Word()));
            run.Items.Add(new RibbonRowBreak());
            run.Items.Add(Key("Panels", 76));
            FenceDrop(run, FenceTab.PanelsWords, 96, "Equal Ends: each leg's panels equal, at or under the post spacing. From the Start: whole panels at the post spacing, the last of each leg cut.",
                (v, i) => v.LastCut = i, v => v.LastCut > 0 ? 1 : 0);
            run.Items.Add(Key("Last Panel", 62));
            var last = Small("");
            run.Items.Add(last);
            src.Items.Add(run);
            _later.Add(x =>
            {
                var n = Drawing.Kerbs.KerbRun.Next;
                var f = n == null ? null : n.Fence;
                Text(last, FenceTab.LastWords(f != null && f.LastCut > 0));
            });
        }

        /// <summary>The On the Wall panel: the fixing, the offset, the side and whether the fence
        /// follows the wall.</summary>
        static void BuildOnTheWall(RibbonPanelSource src, WayPane p)
        {
            FenceNow(p);

            var wall = new RibbonRowPanel();
            wall.Items.Add(Key("Fixing", 84));
            FenceDrop(wall, FenceTab.WallFixWords, 96, "Base Plates: every post bolted to the wall's top on a plate. Core Drilled: every post set in a hole drilled into the wall, grouted. Side Fixed: every post bracketed to the wall's face.",
                (v, i) => v.WallFix = FenceTab.WallFixes[i], FenceTab.WallFixCell);
            wall.Items.Add(new RibbonRowBreak());
            wall.Items.Add(Key("Offset", 84));
            FenceBox(wall, 52, "Offset, Face A or Face B: the posts' centres this far in from that face of the wall. Side Fixed: the posts' centres this far out from the face.",
                (v, mm) => v.FromFaceMm = mm, v => double.IsNaN(v.FromFaceMm) ? 75 : v.FromFaceMm);
            wall.Items.Add(Small(MadeUnits.Word()));
            wall.Items.Add(new RibbonRowBreak());
            wall.Items.Add(Key("Side", 84));
            FenceDrop(wall, FenceTab.SitsWords, PillsWidth, "Side: where the fence stands on the wall's top — Centred on its middle, or the Offset in from Face A or Face B.",
                (v, i) => v.Sits = FenceTab.SitsValues[i], FenceTab.SitsCell);
            wall.Items.Add(Key("Follow", 96));
            FenceDrop(wall, FenceTab.FollowsWords, 48, "On: the fence is hosted by the wall; move or stretch the wall and Health says Host Moved, Follow sets it back. Off: it stays where it was laid.",
                (v, i) => v.Follows = i == 0 ? 1 : 0, v => v.FollowsWall ? 0 : 1);
            src.Items.Add(wall);
        }
    }
}
