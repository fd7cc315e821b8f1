using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using WpfApp = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using LandscapeSuite.Data;
using Point = System.Windows.Point;

namespace LandscapeSuite.UI
{
    public partial class ProjectItemsWindow
    {
        // ---- drop a block in to place it ---------------------------------------

        private void StartDrag(TileRef tr)
        {
            var def = tr.Def;
            if (def == null) return;
            // The tile's sub-code is stored per domain before the armed verb is looked up, so the
            // verb and the later drop see the size, variant or code that was dragged.
            _pickId = def.Id; // the drag is a pick too — armed to whatever was picked
            _picks.Set(def.Id);
            switch (DomainOf(def))
            {
                case Hard: _pickVk = tr.Sub; break;
                case Light: _pickLightId = string.IsNullOrEmpty(tr.Sub) ? null : tr.Sub; break;
                case Furn: if (!string.IsNullOrEmpty(tr.Sub)) _fzPick[def.Id] = tr.Sub; break;
            }

            var armed = ArmedVerb(def);
            if (armed == null) return; // not placeable
            var drop = new ItemDropTarget();
            // On failure _dragStarted is also cleared inside the catch, so a failed start never
            // leaves the window thinking a drag is still under way.
            try { Autodesk.AutoCAD.ApplicationServices.Application.DoDragDrop(this, "LandscapeSuite.ProjectItems",
                     System.Windows.DragDropEffects.Copy, drop); }
            catch (Exception ex) { Core.Fault.Note("ProjectItemsWindow — the drag did not start", ex); _said = null; Say("The drag did not start: " + ex.Message, true); _dragStarted = false; return; }
            // DoDragDrop returns only once the gesture has ended, so the flag is cleared here for
            // a drop and for a cancel alike.
            _dragStarted = false;
            // The pick above is already made, so even a press-and-release with no drop still
            // changes what is picked; only the drawing is skipped.
            if (!drop.Dropped) // pressed and let go where the list itself is: the separate gesture
            {
                _said = null;
                Say(Core.ItemsLaw.DropNothing(Core.ItemsLaw.Drop(armed.Key), armed.Name, false), true);
                Build();
                return;
            }
            DropAt(def, armed, drop.Screen);
        }

        /// <summary>
        /// A drop places the armed block where it was let go. An area drop needs a closed curve around that
        /// point, a curve drop a curve near it; when there is none, it says so and nothing is drawn.
        /// </summary>
        private void DropAt(BlockDef def, Verb armed, System.Drawing.Point screen)
        {
            var way = Core.ItemsLaw.Drop(armed.Key);
            if (way == Core.ItemsLaw.DropWay.None)
            {
                _said = null; Say(Core.ItemsLaw.DropNothing(way, armed.Name, true), true); Build();
                return;
            }

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The document is read once, when the drop lands, not when the drag starts, so the
            // drawing used is always the one active at the drop.
            if (doc == null) { _said = null; Say("No drawing is open: nothing was drawn.", true); Build(); return; }
            // A drop in the middle of a running command would be mixed into that command's input,
            // so it is turned away and the user told why.
            if (!Core.CursorRead.Free(doc))
            { _said = null; Say("Finish or Esc the command first: nothing was drawn.", true); Build(); return; }
            Point3d pt;
            try
            {
                var cp = new POINT { X = screen.X, Y = screen.Y };
                // The drag reports a screen point, but PointToWorld takes a point in the drawing
                // window's client area, so the conversion must come first.
                ScreenToClient(doc.Window.Handle, ref cp);
                pt = doc.Editor.PointToWorld(new Point(cp.X, cp.Y));
                pt = new Point3d(pt.X, pt.Y, 0);
            }
            catch (Exception ex)
            { Core.Fault.Note("ProjectItemsWindow — the drop point was not read", ex); _said = null; Say("The drop point could not be read: nothing was drawn. Use the blue button.", true); Build(); return; }

            // What is under it, and for an area drop whether that is a curve at all — one reading, held for the armed command.
            var seed = ObjectId.Null;
            if (way != Core.ItemsLaw.DropWay.Point)
            {
                try
                {
                    var db = doc.Database;
                    // The 1.0 fallback stands when either system variable cannot be read or reads
                    // zero or less, so a bad reading never leads to a division by zero.
                    double pick = 1.0; // pick distance: ten screen pixels in model units, at the current zoom
                    try
                    {
                        double vsize = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWSIZE"));
                        var scr = (Point2d)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE");
                        // Model units per pixel are the view height over the screen height in
                        // pixels; a 50-unit view on a 1000-pixel-high screen gives 0.05 per pixel,
                        // so the pick distance is 0.5.
                        if (vsize > 0 && scr.Y > 0) pick = (vsize / scr.Y) * 10.0;
                    }
                    catch { /* the default pick distance stays */ }
                    using (var ot = db.TransactionManager.StartOpenCloseTransaction())
                    {
                        // The drop point's Z is forced to 0 above, so the enclosing-curve and
                        // near-curve searches run on the flat plane whatever the view's elevation.
                        seed = way == Core.ItemsLaw.DropWay.Area
                            ? Core.DropSeed.EnclosingClosedCurve(db, ot, db.CurrentSpaceId, pt)
                            : Core.DropSeed.CurveNear(db, ot, db.CurrentSpaceId, pt, pick);
                        ot.Commit();
                    }
                }
                catch (Exception ex) { Core.Fault.Note("ProjectItemsWindow — what is under the drop was not read", ex); }
                // Reaching this point with a null seed covers both nothing found and a failed
                // read, and both end the same way: the message is given and nothing is drawn.
                if (seed.IsNull)
                {
                    _said = null; Say(Core.ItemsLaw.DropNothing(way, armed.Name, true), true); Build();
                    return;
                }
            }

            // The drop point and what lies under it are held for the armed command to read; a
            // point drop arms with a null seed.
            Core.DropSeed.Arm(pt, seed);
            try { Draw(def, armed); }
            finally { if (!Core.DropSeed.Armed) Core.DropSeed.Clear(); }
        }

        // ---- find ---------------------------------------------------------------

        /// <summary>
        /// The find is asked as the user STOPS, not on every keystroke.
        /// </summary>
        private void WireFind()
        {
            FindBox.TextChanged += (s, e) =>
            {
                var t = FindBox.Text ?? "";
                if (FindHint != null) FindHint.Visibility = t.Length == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                if (_findTimer == null)
                {
                    // The timer is created once and reused; each keystroke stops it and starts it
                    // again, so the find runs only after 250 ms with no typing.
                    _findTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
                        { Interval = TimeSpan.FromMilliseconds(250) };
                    _findTimer.Tick += (s2, e2) => ApplyFind();
                }
                _findTimer.Stop();
                // Once the text is back to the last applied find there is nothing to do, and the
                // timer stays stopped.
                if (t == _find) return; // typed and erased back
                _findTimer.Start();
            };
        }

        private void ApplyFind()
        {
            try
            {
                if (_findTimer != null) _findTimer.Stop();
                var text = (FindBox != null ? FindBox.Text : "") ?? "";
                // The same check runs again here because Enter, arrows and Esc can call this
                // directly after the timer has already applied the text.
                if (text == _find) return;
                _find = text;
                _said = null; // typing is not following a key — its line must not stand over the find result
                // The tab's blocks are rebuilt from _blocksNow on every find, so each keyboard
                // step below reads the same list the repaint shows.
                _tabBlocks = _blocksNow.Where(b => TabOf(b) == _tab).ToList();
                var ids = VisibleItemIds();
                // When the current pick no longer passes the find, the first visible row is picked
                // so that arrows and Enter still act on something shown.
                if (ids.Count > 0 && (_pickId == null || !ids.Contains(_pickId))) PickItem(ids[0]);
                Repaint();
                if (_find.Length > 0) Say(ids.Count == 0
                    ? "Nothing on this tab matches \"" + _find + "\" — Esc clears it."
                    : ids.Count + " found for \"" + _find + "\" — Esc clears it.", ids.Count == 0);
            }
            catch (Exception ex) { Core.Fault.Note("ProjectItemsWindow — the find was not applied", ex); }
        }

        /// <summary>THE list: name → maker → the other common name(s) → every code the block is known BY.</summary>
        internal bool PassesFind(BlockDef b)
        {
            if (b == null) return true;
            if (!PassesChip(b)) return false;
            // The chip filter applies even when the find box is empty; only the text test is
            // skipped.
            if (string.IsNullOrWhiteSpace(_find)) return true;
            return Core.ItemsLaw.Finds(_find, HayOf(b));
        }

        private string[] HayOf(BlockDef b)
        {
            if (_hayCache == null)
                _hayCache = new Dictionary<string, string[]>(StringComparer.Ordinal);
            string[] h;
            // A block with no Id is never cached, so its search text is rebuilt on every call.
            if (!string.IsNullOrEmpty(b.Id) && _hayCache.TryGetValue(b.Id, out h)) return h;

            var hay = new List<string> { b.Name, MakerText(b), ItemProp(b, "common_name") };
            try
            {
                switch (DomainOf(b))
                {
                    case Hard:
                        foreach (var v in VariantsOf(b))
                        {
                            hay.Add(Core.VariantCode.Of(b, v));
                            hay.Add(VariantWords(v));
                            hay.Add(CodeOf(b, v));
                        }
                        break;
                    case Light:
                        foreach (var v in LightCodesOf(b))
                        {
                            hay.Add(v.Code);
                            hay.Add(v.Label);
                            hay.Add(CodeOf(b, Core.CountEngine.LightVariantKey(v)));
                        }
                        break;
                    default:
                        hay.Add(ItemProp(b, "code"));
                        break;
                }
            }
            catch (Exception ex) { Core.Fault.Note("ProjectItemsWindow — the find did not read the codes", ex); }

            h = hay.ToArray();
            // The cache is keyed by Id with no end of life; a change to a block's codes or names
            // shows up in the find only when _hayCache is reset.
            if (!string.IsNullOrEmpty(b.Id)) _hayCache[b.Id] = h;
            return h;
        }

        // ---- arrows, Enter, Esc -------------------------------------------------

        /// <summary>The live list rows, in the order they are shown: by category, then by name.</summary>
        private List<string> VisibleItemIds()
        {
            var ids = new List<string>();
            try
            {
                var blocks = _tabBlocks ?? new List<BlockDef>();
                var byCat = new Dictionary<string, List<BlockDef>>(StringComparer.OrdinalIgnoreCase);
                var cats = new List<string>();
                foreach (var b in blocks)
                {
                    if (b == null || !PassesFind(b)) continue;
                    // Blocks with no known category share the empty key, and the empty string
                    // sorts ahead of every other name.
                    var c = CatNameOf(b.CategoryId) ?? "";
                    List<BlockDef> bag;
                    if (!byCat.TryGetValue(c, out bag)) { bag = new List<BlockDef>(); byCat[c] = bag; cats.Add(c); }
                    bag.Add(b);
                }
                cats.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (var c in cats)
                {
                    var bag = byCat[c];
                    // The sort uses the same case-insensitive order as the list, so arrow steps
                    // follow the rows on screen; a null name counts as empty.
                    bag.Sort((a, b) => string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.OrdinalIgnoreCase));
                    foreach (var b in bag) ids.Add(b.Id);
                }
            }
            catch (Exception ex) { Core.Fault.Note("ProjectItemsWindow — the keyboard order is not known", ex); }
            return ids;
        }

        private void WireKeys()
        {
            PreviewKeyDown += (s, e) =>
            {
                try
                {
                    // A key typed in any other text box is left to that box.
                    if (e.OriginalSource is TextBox && e.OriginalSource != FindBox) return;
                    var finding = FindBox != null && FindBox.IsKeyboardFocusWithin;
                    var key = (e.Key == Key.System ? e.SystemKey : e.Key).ToString();
                    // Esc while a run is running and the list has the keyboard →
                    // END the run, same as the window's X. Esc in the find box with
                    // words typed still handles the words first.
                    if (key == Key.Escape.ToString() && RunWaiting && (!finding || string.IsNullOrEmpty(FindBox.Text)))
                    {
                        e.Handled = true;
                        if (PickingForMix) { EndMixPick(false); return; }
                        EndRunHere(); return;
                    }
                    var act = Core.ItemsLaw.Key(key, finding, string.IsNullOrEmpty(FindBox.Text), _onPictures);
                    if (act == Core.ItemsLaw.KeyAct.None) return;
                    e.Handled = true;
                    // A find still waiting is applied before the key acts on the list.
                    if (act != Core.ItemsLaw.KeyAct.Clear && act != Core.ItemsLaw.KeyAct.Close
                        && _findTimer != null && _findTimer.IsEnabled) ApplyFind();
                    switch (act)
                    {
                        case Core.ItemsLaw.KeyAct.Up: if (_onPictures) StepTile(-1); else StepList(false); break;
                        case Core.ItemsLaw.KeyAct.Down: if (_onPictures) StepTile(1); else StepList(true); break;
                        case Core.ItemsLaw.KeyAct.Into: IntoPictures(); break;
                        case Core.ItemsLaw.KeyAct.Back: BackToList(); break;
                        case Core.ItemsLaw.KeyAct.Open: OpenPicked(); break;
                        case Core.ItemsLaw.KeyAct.Remove: RemovePicked(); break;
                        case Core.ItemsLaw.KeyAct.Clear: FindBox.Text = ""; ApplyFind(); FindBox.Focus(); break;
                        case Core.ItemsLaw.KeyAct.Close: Close(); break; // the window's own, whoever asked
                    }
                }
                catch (Exception ex) { Core.Fault.Note("ProjectItemsWindow — a key was not acted on", ex); }
            };
        }

        /// <summary>Down / Up on the list: pick the neighbouring block.</summary>
        private void StepList(bool down)
        {
            var ids = VisibleItemIds();
            if (ids.Count == 0) return;
            // With no current pick, Down lands on the first row and Up on the last.
            int at = ids.IndexOf(_pickId ?? "");
            if (at < 0) at = down ? -1 : 0;
            at += down ? 1 : -1;
            // Stepping past either end wraps around: Up from the first row goes to the last, and
            // Down from the last goes to the first.
            if (at < 0) at = ids.Count - 1;
            if (at >= ids.Count) at = 0;

            var was = ById(ids[at]);
            PickItem(ids[at]);
            // A block needs no hunt for its only size: a hard surface with ONE
            // variant, a light with ONE code.
            if (was != null)
            {
                switch (DomainOf(was))
                {
                    case Hard:
                    {
                        var keys = VariantsOf(was);
                        // With more than one variant or code, the previous sub-pick is kept as it
                        // was, even though it may belong to the block that was picked before.
                        if (keys.Count == 1) _pickVk = keys[0];
                        break;
                    }
                    case Light:
                    {
                        var vs = LightCodesOf(was);
                        if (vs.Count == 1) _pickLightId = vs[0].Id;
                        break;
                    }
                }
            }
            _said = null; // the arrow said what it did; that is not following a pick on the canvas
            _scrollToPick = true; // the row comes into view
            Repaint();
            CarryRunOn();
        }

        /// <summary>Right / Tab: the list steps INTO its pictures.</summary>
        private void IntoPictures()
        {
            // A multi-pick has no single set of pictures, so Right/Tab does nothing until only one
            // item is picked.
            if (_picks.Many || Picked() == null || _tiles.Count == 0) return;
            _onPictures = true;
            string cur = DomainOf(Picked()) == Furn
                ? (PickedSizeId(Picked()) ?? "") : (_pickVk ?? _pickLightId ?? "");
            // The light starts on the tile for the current size, variant or code; when none
            // matches, it falls back to the first tile.
            int at = _tiles.FindIndex(t => t.Def != null && t.Sub == cur);
            _tileAt = at < 0 ? 0 : at;
            LightTile();
        }

        /// <summary>Left / Esc: back down to the list, the row still lit.</summary>
        private void BackToList()
        {
            _onPictures = false;
            foreach (var t in _tiles) Lit(t.Host, false);
            Border row;
            if (_pickId != null && _rowOf.TryGetValue(_pickId, out row) && row != null)
                try { row.Focus(); } catch { }
        }

        /// <summary>Left / Right on the pictures — or Tab, from anywhere.</summary>
        private void StepTile(int by)
        {
            if (_tiles.Count == 0) return;
            // The count is added before the modulo so that stepping back from 0 wraps to the last
            // tile instead of giving a negative index.
            _tileAt = (_tileAt + by + _tiles.Count) % _tiles.Count;
            LightTile();
        }

        private void LightTile()
        {
            // Every tile is unlit before the bounds check, so an index out of range leaves no tile
            // lit.
            for (int j = 0; j < _tiles.Count; j++) Lit(_tiles[j].Host, j == _tileAt);
            if (_tileAt < 0 || _tileAt >= _tiles.Count) return;
            var tr = _tiles[_tileAt];
            var d = tr.Def;
            if (d == null) return;
            switch (DomainOf(d))
            {
                case Hard: _pickVk = tr.Sub; break;
                case Light: _pickLightId = string.IsNullOrEmpty(tr.Sub) ? null : tr.Sub; break;
                case Furn:
                    if (!string.IsNullOrEmpty(tr.Sub)) _fzPick[d.Id] = tr.Sub;
                    break;
            }
            BuildActs();
            _said = null; // the tile said what it did
            SayTabLine(_blocksNow);
            try { tr.Host.BringIntoView(); tr.Host.Focus(); } catch { }
        }

        /// <summary>Open: the picked item's OWN editor, straight away — never a discussion about what to open.</summary>
        private void OpenPicked()
        {
            if (_picks.Many) return; // several picked: no one editor
            var def = Picked();
            if (def == null) return;
            // While the pictures have the keyboard, the lit tile opens its own editor, not the
            // block's.
            if (_onPictures && _tileAt >= 0 && _tileAt < _tiles.Count) { _tiles[_tileAt].Open(); return; }
            OpenDoor(def, null, false);
        }

        /// <summary>
        /// Remove: <b>Del</b> / <b>Backspace</b> take the picked block off the project — same gesture as
        /// on its top-right <b>×</b>. A <b>tile-level</b> remove (sub-code / variant / finish) still wins
        /// when the pictures have the keyboard: <c>_tiles[_tileAt].Remove()</c> runs the tile's own ask,
        /// NEVER the whole block.
        /// </summary>
        private void RemovePicked()
        {
            if (_picks.Many)
            {
                // Ids that no longer resolve to a block are dropped, and the drawn state is read
                // for each block that remains, in the same order.
                var gone = _picks.Ids.Select(ById).Where(d => d != null).ToList();
                TakeOffMany(gone, gone.Select(SafeDrawn).ToList());
                return;
            }
            var def = Picked(); if (def == null) return;
            if (_onPictures && _tileAt >= 0 && _tileAt < _tiles.Count) { _tiles[_tileAt].Remove(); return; }
            TakeOff(def);
        }

        /// <summary>The picked piece's sizes, READ ONCE PER PIECE and handed to every
        /// size tile of that piece.</summary>
        private Core.FurnitureList.Split FurnSplit(BlockDef def)
        {
            if (def == null || string.IsNullOrEmpty(def.Id)) return new Core.FurnitureList.Split();
            if (_fzSplitCache == null)
                _fzSplitCache = new Dictionary<string, Core.FurnitureList.Split>(StringComparer.Ordinal);
            Core.FurnitureList.Split s;
            // The cache is never emptied here; FurnComeback removes an entry when it brings a size
            // back.
            if (_fzSplitCache.TryGetValue(def.Id, out s)) return s;
            // The PROJECT's list: the shown half, the hidden half, and what this project keeps turned OFF.
            try { s = Core.FurnitureList.SplitOf(SizesOf(def.Id), Db.FurnitureSizesOff(def.Id), Db.FurnitureSizesHidden(def.Id)); }
            catch (Exception ex) { Core.Fault.Note("ProjectItemsWindow — the piece's sizes were not read", ex); s = new Core.FurnitureList.Split(); }
            _fzSplitCache[def.Id] = s;
            return s;
        }

        private bool HasSizes(BlockDef def)
        {
            var s = FurnSplit(def);
            // Sizes that are off or hidden still count, so a piece whose every size is turned off
            // is still drawn as sizes, not as the bare block.
            return s.Shown.Count + s.Hidden.Count + s.Off.Count > 0;
        }

        /// <summary>The picked size of this piece — or the first shown.</summary>
        private BlockSize PickedSize(BlockDef def)
        {
            if (def == null) return null;
            var l = FurnSplit(def).Shown;
            if (l.Count == 0) return null;
            string cur;
            if (_fzPick.TryGetValue(def.Id ?? "", out cur))
            {
                // A remembered pick that is no longer on the shown list is ignored, and the first
                // shown size is used instead.
                var hit = l.FirstOrDefault(s => s.Id == cur);
                if (hit != null) return hit;
            }
            return l[0];
        }

        private string PickedSizeId(BlockDef def)
        {
            var s = PickedSize(def);
            return s == null ? null : s.Id;
        }

        /// <summary>How much of EACH size is on the drawing — whatever key the block was put down under.</summary>
        private Dictionary<string, double> FurnPlaced(BlockDef def)
        {
            var placed = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var kv in PlacedMapFor(def))
                if (kv.Key.Length > 0) placed[kv.Key] = kv.Value.Total;
            return placed;
        }

        private double PlacedOfSize(BlockDef def, BlockSize z)
        {
            return Core.FurnitureList.PlacedOf(z, FurnPlaced(def));
        }

        /// <summary>A size turned off or hidden that is drawn anyway comes back on the list, and says so.</summary>
        private void FurnComeback(BlockDef def)
        {
            try
            {
                // This runs before the split is read in WhatYouDrawFurniture, so a size brought
                // back here shows up in the same pass.
                var back = Db.BringBackDrawnSizes(def.Id, FurnPlaced(def), DateTime.Now);
                if (back.Count == 0) return;
                if (_fzSplitCache != null) _fzSplitCache.Remove(def.Id); // the split just changed under the cache
                var one = SizesOf(def.Id).FirstOrDefault(s => s.Id == back[0].SizeId);
                _said = null;
                Say((one == null ? "A size" : Core.FurnitureList.SizeName(def.Name, one))
                    + " was " + (back[0].WasOff ? "off this project" : "hidden") + "; "
                    + Num(back[0].Placed) + " no. turned up in the drawings, so it is back on the list"
                    + (back.Count > 1 ? " (and " + (back.Count - 1) + " more)" : "") + ".", true);
            }
            catch (Exception ex) { Core.Fault.Note("ProjectItemsWindow — a drawn size was not brought back", ex); }
        }

        /// <summary>Sizes that came back, to be marked on their own tile: noted without a day, or today.</summary>
        private HashSet<string> BackIds(BlockDef def)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                var today = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                foreach (var n in Db.FurnitureBackNotes(def.Id))
                    if (string.IsNullOrEmpty(n.SaidOn) || n.SaidOn == today) ids.Add(n.SizeId);
            }
            catch (Exception ex) { Core.Fault.Note("ProjectItemsWindow — what came back is not marked", ex); }
            return ids;
        }

        /// <summary>The sheet's unit, cached across one pass of picture tiles.</summary>
        private static string Unit()
        {
            return _unitCache ?? (_unitCache = SizeCardWindow.ResolveUnit());
        }

        /// <summary>What the canvas puts down for this piece — or the reason it had to put its own name down.</summary>
        private string WhatYouDrawFurniture(BlockDef def, StackPanel body, WrapPanel wrap)
        {
            // Clearing the unit here means every tile in this pass shares one reading of the unit,
            // and the next pass reads it fresh.
            _unitCache = null; // a new pass re-asks the sheet: a changed unit repaints like a pick does
            FurnComeback(def);
            var split = FurnSplit(def);
            var full = split.Shown.Count + split.Hidden.Count + split.Off.Count;
            if (full == 0)
            {
                wrap.Children.Add(TileSelf(def, Furn)); // no sizes: the block itself, one frame
                return "the piece, as it draws";
            }
            // The multi-size picks belong to one piece and are dropped as soon as a different
            // piece is drawn.
            if (_fzPicksOf != def.Id) { _fzPicks.Clear(); _fzPicksOf = def.Id; }
            // ONE scale for every frame, fitted over all sizes, so small sizes keep their
            // relative size instead of each being stretched to fill the box.
            var k = MadeShapeView.FitScale(split.Shown.Concat(split.Hidden).Concat(split.Off)
                .Select(MadeShapeView.GeomOf).ToList(), 102, PicH, 12);
            var back = BackIds(def);
            foreach (var z in split.Shown) wrap.Children.Add(TileSize(def, z, k, back.Contains(z.Id)));
            if (split.Off.Count > 0) OffSizes(body, def, split);
            if (split.Hidden.Count > 0) HiddenSizes(body, def, split);
            return Core.FurnitureList.HeadCount(split.Shown.Count, split.Off.Count, split.Hidden.Count);
        }

        private Border TileSize(BlockDef def, BlockSize z, double k, bool cameBack)
        {
            var on = PickedSize(def);
            // A tile is lit only on the picked piece: by the multi-size picks when there are
            // several, otherwise by the one picked size.
            var three = def.Id == _pickId && (_fzPicks.Many ? _fzPicks.Contains(z.Id) : on != null && on.Id == z.Id);
            double metres = PlacedOfSize(def, z); // 0 on a fresh list
            var code = CodeOf(def, Core.FurnitureSizes.KeyOf(z));

            // The finish's colour is a swatch on the name's own row.
            var nameLine = new DockPanel { LastChildFill = true };
            if (!string.IsNullOrWhiteSpace(z.Finish))
            {
                var sw = new Border
                {
                    Width = 9, Height = 9, Margin = new Thickness(0, 0, 4, 0),
                    Background = Paint(Core.FurnitureList.SwatchHex(z.Finish)),
                    BorderBrush = Paint("#555555"), BorderThickness = new Thickness(1),
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(sw, Dock.Left);
                nameLine.Children.Add(sw);
            }
            var finishLine = Core.FurnitureList.FinishLine(z);
            nameLine.Children.Add(new TextBlock
            {
                Text = finishLine, FontSize = 10,
                Foreground = three ? Paint("#2E4258") : B("HnInk3"),
                ToolTip = finishLine, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            // A size that came back on its own SAYS so: a word on its own tile.
            UIElement cameBackBadge = null;
            if (cameBack)
                cameBackBadge = new Border
                {
                    Height = 18, Padding = new Thickness(6, 0, 6, 0), CornerRadius = new CornerRadius(2),
                    Background = B("HnOk"),
                    Child = new TextBlock
                    {
                        Text = "Back", FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                        Foreground = Paint("#111111"), VerticalAlignment = VerticalAlignment.Center
                    },
                    ToolTip = "It was off this project or hidden, and turned up drawn: it is back on the list (Project Health says so once)."
                };

            var tr = new TileRef
            {
                Def = def, Sub = z.Id,
                Pick = () => SizeTileClicked(def, z),
                Open = () => OpenSize(def, z),
                Remove = () => FurnTakeOff(def, new List<BlockSize> { z }, false)
            };
            var name = Core.FurnitureList.TileMain(z);
            var hoverWords = Core.FurnitureList.HoverWords(def.Name, z);
            var tile = Tile(tr, MadeShapeView.Picture(this, def, z, 102, PicH, k, 12, 2, false, Unit(), true), name,
                Core.FurnitureList.TileCodes(code, z, def.Name), nameLine, metres, "no.",
                three, cameBackBadge,
                () => SizeMenu(def, z), () => SizePeek(def, z), false,
                name + (hoverWords.Length > 0 ? "\n" + hoverWords : ""), null);
            // This only records that a right-click happened; the handler that reads _rightClick is
            // elsewhere.
            tile.PreviewMouseRightButtonUp += (s, e) => _rightClick = true;
            return tile;
        } // end TileSize
    }
}
