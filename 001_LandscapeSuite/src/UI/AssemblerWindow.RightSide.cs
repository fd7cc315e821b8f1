/*
 * Builds and repaints the right-hand column of the assembler window for one furniture piece. It
 * covers a picker that adds library sizes as child pieces and rows that count or remove them, a
 * choice per view between a parts-made view and one the user draws, a parts preview with range
 * checks and notes, and a part swap across the whole library. Most edits read a fresh Construction
 * with Cons(), change it and hand it back through SetCons(now, true). RenderRight clears and
 * recreates the section-bound controls, and LiveRight repaints whichever of them exist, in place.
 * The swap keeps its state in _swapFrom, _swapTo and the cached candidate list _swap, which is
 * dropped whenever a pick changes and after DoSwap writes to the library.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Parts;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace LandscapeSuite.UI
{
    public partial class AssemblerWindow : Window
    {
        #region — A Kid, Chosen —

        /// <summary>A searchable list of every saved size of every other furniture piece in the library,
        /// with its name, size and finish; a click adds that size as a child of this piece.</summary>
        UIElement KidPicker()
        {
            StackPanel c = new StackPanel();
            // The search box starts from the kept _kidFind text, so a rebuilt picker shows the
            // last search.
            TextBox find = Box(_kidFind, 220, null);
            StackPanel list = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Rebuilds the whole list from the library on every call, so each keystroke reads Db
            // again.
            Action fill = delegate
            {
                list.Children.Clear();
                // An empty needle matches every size, since the match test below is skipped when
                // its length is zero.
                string needle = (_kidFind ?? "").Trim().ToLowerInvariant();
                List<BlockDef> all;
                Dictionary<string, List<BlockSize>> by;
                // If the library cannot be read, the fault is noted and the list stays empty,
                // without even the "no match" line.
                try { all = Db.GetAllBlocks() ?? new List<BlockDef>(); by = Db.AllBlockSizesByCard(); }
                catch (Exception e) { Fault.Note("AssemblerWindow.KidPicker", e); return; }
                // Keeps only pieces of the "furn" domain and leaves out the piece being edited, so
                // it cannot list itself; with no _def (a new piece) nothing is left out.
                List<BlockDef> furn = all.Where(d => d != null && Domain.Of(d, _cats) == "furn" && (_def == null || d.Id != _def.Id)).ToList();
                int shown = 0;
                foreach (BlockDef d in furn.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // A piece with no saved sizes has no rows.
                    if (!by.TryGetValue(d.Id, out List<BlockSize> zs)) continue;
                    foreach (BlockSize z in zs)
                    {
                        // The match text joins name, size title and finish, so a finish word alone
                        // can find a size.
                        string words = (d.Name ?? "") + " " + FurnitureSizes.Title(z) + " " + (z.Finish ?? "");
                        if (needle.Length > 0 && words.ToLowerInvariant().IndexOf(needle, StringComparison.Ordinal) < 0) continue;
                        // shown counts matches before adding. The 41st match makes it 41 and
                        // breaks without a row, so at most 40 rows appear and shown > 40 later
                        // means more exist.
                        if (++shown > 40) break;
                        BlockDef dd = d; BlockSize zz = z;
                        list.Children.Add(Opt((dd.Name ?? "") + " · " + FurnitureSizes.Title(zz) + ((zz.Finish ?? "").Trim().Length > 0 ? " · " + zz.Finish.Trim() : ""), false, delegate
                        {
                            // Cons() is read at click time, so the click acts on the construction
                            // as it is then, not as it was when the list was built.
                            Construction now = Cons();
                            // Duplicates are judged by SizeId only; clicking a size already in the
                            // set adds nothing but still closes the picker and applies.
                            if (!now.Kids.Any(k => k.SizeId == zz.Id))
                                now.Kids.Add(new SetChild { ItemId = dd.Id, SizeId = zz.Id, Count = 1, Words = dd.Name + " " + FurnitureSizes.Title(zz) });
                            _picker = null;
                            SetCons(now, true);
                        }, false));
                    }
                    // The break above only leaves the loop over sizes; this one stops the loop
                    // over pieces too.
                    if (shown > 40) break;
                }
                if (shown == 0) list.Children.Add(new TextBlock { Text = "No piece in the library matches.", FontSize = 11, Foreground = B("HnInk3") });
                else if (shown > 40) list.Children.Add(new TextBlock { Text = "More match: type more of the name.", FontSize = 10.5, Foreground = B("HnInk3") });
            };
            find.TextChanged += delegate { _kidFind = find.Text ?? ""; fill(); };
            c.Children.Add(Line(new UIElement[] { new TextBlock { Text = "Find", FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }, find }));
            c.Children.Add(new ScrollViewer { MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list });
            fill();
            return c;
        }
        /// <summary>The set's own other pieces: each child with its count (− / ＋) and Remove, and
        /// Add a Piece… opening the picker of library sizes under the row.</summary>
        void KidRows(Grid g, Construction c)
        {
            StackPanel all = new StackPanel();
            for (int i = 0; i < c.Kids.Count; i++)
            {
                // Each row keeps its index. The handlers re-read Cons() and check the index
                // against the current count, because the list may have changed since the rows were
                // built.
                int at = i;
                SetChild k = c.Kids[i];
                WrapPanel row = new WrapPanel();
                // The count is shown only above one: "3 × Bench 1800" but just "Bench 1800" for a
                // single one.
                row.Children.Add(Answer(null, (k.Count > 1 ? k.Count + " × " : "") + (string.IsNullOrEmpty(k.Words) ? "a piece" : k.Words)));
                row.Children.Add(Opt("−", false, delegate
                {
                    Construction now = Cons();
                    if (at >= now.Kids.Count) return;
                    // The last one of a child is taken away with Remove, not by counting down to nought.
                    if (now.Kids[at].Count <= 1) return;
                    now.Kids[at].Count--; SetCons(now, true);
                }, false));
                row.Children.Add(Opt("＋", false, delegate
                {
                    Construction now = Cons();
                    if (at >= now.Kids.Count) return;
                    // There is no upper limit on a child's count.
                    now.Kids[at].Count++; SetCons(now, true);
                }, false));
                row.Children.Add(Opt("Remove", false, delegate
                {
                    Construction now = Cons();
                    if (at >= now.Kids.Count) return;
                    // Removing shifts every later child down one index; the bounds check in each
                    // handler guards rows still holding an older index.
                    now.Kids.RemoveAt(at); SetCons(now, true);
                }, true));
                all.Children.Add(row);
            }
            // The empty-set note is given only when the set has no children; otherwise that slot
            // is null.
            all.Children.Add(Line(new UIElement[]
            {
                c.Kids.Count == 0 ? new TextBlock { Text = "No other piece in this set", FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center } : null,
                ChangeBtn("pkids", "Add a Piece…")
            }));
            // The last argument builds the picker panel when it is asked for, with a fresh
            // KidPicker each time.
            Row(g, "pkids", "Pieces", all, "pkids", () => PickerPanel("A Piece of the Set", false, KidPicker()));
        }
        #endregion
        #region — Views —

        /// <summary>
        /// Each of front, section and plan is either made from the parts, meaning no OwnView is
        /// kept for it, or drawn by the user, meaning an OwnView names the kept file. Choosing
        /// Parts only drops the OwnView entry; the drawn file is not touched here.
        /// </summary>
        void ViewRows(Grid g, Construction c, AsmSize z)
        {
            StackPanel all = new StackPanel();
            // Each pair is the view's internal key and its shown label.
            foreach (string[] v in new[] { new[] { "front", "Front" }, new[] { "section", "Section" }, new[] { "plan", "Plan" } })
            {
                string view = v[0];
                OwnView own = c.Views.FirstOrDefault(x => x.View == view);
                WrapPanel row = new WrapPanel();
                row.Children.Add(new TextBlock { Text = v[1], Width = 56, FontSize = 11, Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Center });
                // Parts shows as chosen when no own view is kept, and clicking it then does
                // nothing.
                row.Children.Add(Opt("Parts", own == null, delegate
                {
                    if (own == null) return;
                    Construction now = Cons();
                    now.Views.RemoveAll(x => x.View == view); SetCons(now, true);
                }, false));
                // The ellipsis marks that a click starts a pick; when a view is already drawn,
                // picking again replaces it through KeepAView.
                row.Children.Add(Opt(own == null ? "Drawn by You…" : "Drawn by You", own != null, delegate { KeepAView(view); }, false));
                // The kept view carries the size key from when it was picked;
                // DrawnParts.NotAsItsSize flags it when the size's spec, height or seat height no
                // longer match.
                if (own != null && DrawnParts.NotAsItsSize(own, z.Spec, z.HeightMm, z.SeatHeightMm))
                    row.Children.Add(new TextBlock { Text = "drawn for the size as it was: View Not As Its Size", FontSize = 10.5, Foreground = B("HnAmber"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
                all.Children.Add(row);
            }
            all.Children.Add(new TextBlock { Text = "A view no part can make (a serpentine seat, a cast bench): drawn once by you, kept on the size, never redrawn by itself. The maker's own drawing stays kept with the size.", FontSize = 10.5, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            Row(g, "pviewsrc", "Views", all);
        }

        /// <summary>Pick in the drawing what this size's view is and keep it as a view of the size.</summary>
        void KeepAView(string view)
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            // With no active drawing there is nothing to pick from, so the refusal is shown under
            // the views row.
            if (doc == null) { Refuse("No drawing is open to pick from.", "pviewsrc", false); return; }
            AsmSize z = Sel();
            // The file id joins up to 8 characters of the piece id, or "new", with 8 hex
            // characters of a fresh GUID, so every pick gets its own file. For example, an id
            // "3fa85f64-…" gives "3fa85f64-" followed by 8 new hex digits.
            string file = DrawnParts.ViewFileId((_def == null ? "new" : _def.Id.Substring(0, Math.Min(8, _def.Id.Length))) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8), view);
            // The key records the size as it is at pick time, which ViewRows later compares
            // against.
            string key = DrawnParts.SizeKeyOf(z.Spec, z.HeightMm, z.SeatHeightMm), why;
            DrawnPart part;
            // The using block hands control to the AutoCAD editor for the pick and ends that
            // interaction once PartPick returns.
            using (doc.Editor.StartUserInteraction(this)) part = PartPick.KeepView(doc, view, file, key, out why);
            // A null part means nothing was kept; why, when given, says the reason.
            if (part == null) { Refuse(string.IsNullOrEmpty(why) ? "Nothing was kept." : why, "pviewsrc", false); return; }
            Construction c = Cons();
            // Any earlier view of the same kind is dropped first, so each view has at most one
            // OwnView.
            c.Views.RemoveAll(x => x.View == view);
            c.Views.Add(new OwnView { View = view, File = file, Key = key });
            SetCons(c, true);
            // Refuse with true shows the outcome as a success; the view belongs to the size only
            // once the piece is saved.
            Refuse(why + " Save keeps it on the size.", "pviewsrc", true);
        }
        #endregion
        #region — Draw a Part —

        /// <summary>Draw a part in the drawing and pick it for the slot.</summary>
        void DrawAPart(PartShelf shelf, PartSlot slot)
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { Refuse("No drawing is open to draw the part in.", "pslot:" + slot.Id, false); return; }
            string why;
            DrawnPart part;
            // The part is drawn for this shelf and slot, then comes back with its id or a reason
            // in why.
            using (doc.Editor.StartUserInteraction(this)) part = PartPick.DrawPart(doc, shelf.Id, slot.Id, out why);
            if (part == null) { Refuse(string.IsNullOrEmpty(why) ? "Nothing was kept." : why, "pslot:" + slot.Id, false); return; }
            Construction c = Cons();
            // The "drawn:" prefix marks the slot's choice as a drawn part rather than a kind from
            // the shelf.
            c.Pick(slot.Id, "drawn:" + part.Id);
            SetCons(c, true);
            Refuse(why, "pslot:" + slot.Id, true);
        }
        #endregion
        #region — Preview —

        /// <summary>
        /// Rebuilds the parts preview for the selected size, then lists the layout's lines, cutting
        /// list, problems, out-of-range checks and notes in that order.
        /// </summary>
        void PaintParts()
        {
            // Nothing is painted until the preview host exists and there is at least one size.
            if (_partPv == null || _sizes.Count == 0) return;
            AsmSize z = Sel();
            PartLayout lay = LayOf(z);
            // The width follows the right column less 34, uses 560 before layout gives a width,
            // and never goes below 300. For example, a column 300 wide gives 266, which is raised
            // to 300.
            double w = Math.Max(300, (RightCol.ActualWidth > 0 ? RightCol.ActualWidth : 560) - 34);
            // A corner clicked in the preview toggles that corner in the construction and applies
            // it at once.
            _partPv.Child = PartViewsPanel.Build(lay, _partLevel, w, 228, delegate(int n) { Construction now = Cons(); now.ToggleCorner(n); SetCons(now, true); });
            // The preview is painted even when there is no host for the text lines.
            if (_partLines == null) return;
            _partLines.Children.Clear();
            // With no layout the lines are cleared and left empty.
            if (lay == null) return;
            Action<string, Brush> put = delegate(string t, Brush b) { _partLines.Children.Add(new TextBlock { Text = t, FontSize = 11, Foreground = b, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) }); };
            if (lay.NoParts) put(lay.Note, B("HnInk3"));
            foreach (string line in lay.Lines) put(line, B("HnInk2"));
            foreach (string line in lay.CuttingList) put("Cutting List · " + line, B("HnInk2"));
            foreach (string line in lay.Cons.Problems()) put(line, B("HnAmber"));
            // Parts outside their range are listed; the design is kept.
            if (_partRules == null) _partRules = PartCheckRules.Resolve();
            // Checks only report; nothing in the layout is changed by them.
            List<PartCheck> outside = PartChecks.Run(lay, _partRules);
            if (outside.Count > 0)
            {
                put("Outside Their Range (kept: your design · the numbers are the Code Profile's, Furniture Parts)", B("HnInk3"));
                foreach (PartCheck chk in outside) put(chk.Words, B("HnAmber"));
            }
            List<string> notesLines = PartLines.Notes(lay);
            if (notesLines.Count > 0)
            {
                put("Notes From the Parts (the detail's)", B("HnInk3"));
                foreach (string n in notesLines) put(n, B("HnInk2"));
            }
        }
        #endregion
        #region — Swap a Part, Everywhere —

        /// <summary>Swap a part in the whole library — every size, ticked, counted before anything
        /// changes. No project is touched until it imports the library.</summary>
        UIElement SwapGroup(Construction c)
        {
            StackPanel all = new StackPanel();
            Border head = new Border { Background = B("HnHeader"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 4, 8, 4),
                Child = new TextBlock { Text = "Swap a Part Everywhere · every size in the library that has it, counted first", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk") } };
            SetG(head, "pswap");
            all.Children.Add(head);
            Grid g = Table();
            PartShelf shelf = c.ShelfDef;
            List<string> have = new List<string>();
            // Only slots with a real part are offered: kinds that are none and descriptor slots
            // are skipped.
            if (shelf != null) foreach (PartSlot sl in shelf.Slots)
            {
                PartKind kind = c.KindOf(sl.Id);
                if (kind != null && !kind.IsNone && !sl.Descriptor) { have.Add(kind.Name); }
            }
            WrapPanel pickFrom = new WrapPanel();
            foreach (string h in have)
            {
                string name = h;
                // Picking the part to replace clears the target and the cached candidates, so the
                // list is counted again for the new pick.
                pickFrom.Children.Add(Opt(name, _swapFrom == name, delegate { _swapFrom = name; _swapTo = ""; _swap = null; Render(false); Guide("pswap"); }, false));
            }
            Row(g, "pswap", "This Part", pickFrom);
            // The target row appears only once a part to replace is picked.
            if (_swapFrom.Length > 0)
            {
                WrapPanel pickTo = new WrapPanel();
                foreach (string t in PartSwap.TargetsFor(_swapFrom))
                {
                    string name = t;
                    pickTo.Children.Add(Opt(name, _swapTo == name, delegate { _swapTo = name; _swap = null; Render(false); Guide("pswap"); }, false));
                }
                Row(g, "pswap", "For", pickTo);
            }
            if (_swapFrom.Length > 0 && _swapTo.Length > 0)
            {
                if (_swap == null)
                {
                    // Built once when the pick changes, then kept until the pick changes again.
                    try
                    {
                        // Library sizes with their construction, a name per piece id (the first
                        // one if an id repeats), and how many of each size are placed in the open
                        // project.
                        List<KeyValuePair<string, BlockSize>> all2 = Db.LibrarySizesWithConstruction();
                        Dictionary<string, string> names = (Db.GetAllBlocks() ?? new List<BlockDef>()).Where(b => b != null).GroupBy(b => b.Id).ToDictionary(x => x.Key, x => x.First().Name);
                        Dictionary<string, int> placed = PlacedHere();
                        // A missing or null id gives an empty name and a placed count of zero.
                        _swap = PartSwap.Candidates(_swapFrom, _swapTo, all2, id => names.TryGetValue(id ?? "", out string n) ? n : "", id => placed.TryGetValue(id ?? "", out int q) ? q : 0);
                    }
                    catch (Exception e) { Fault.Note("AssemblerWindow.SwapGroup", e); _swap = new List<SwapCandidate>(); }
                }
                StackPanel rows = new StackPanel();
                if (_swap.Count == 0)
                    rows.Children.Add(new TextBlock { Text = "No saved size in the library has " + _swapFrom + " yet (Save this piece first to include it).", FontSize = 11, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap });
                else foreach (SwapCandidate cand in _swap)
                {
                    SwapCandidate cc = cand;
                    // A size that cannot take the target is shown greyed and disabled, with its
                    // reason after the name.
                    CheckBox cb = new CheckBox { IsChecked = cand.Ticked, IsEnabled = cand.CanTake, Margin = new Thickness(0, 2, 0, 2),
                        Content = new TextBlock { Text = cand.ItemName + " · " + cand.SizeWords + " · " + cand.SlotName + (cand.Placed > 0 ? " · " + cand.Placed + " placed here" : "") + (cand.CanTake ? "" : " · " + cand.Why),
                            FontSize = 11, Foreground = cand.CanTake ? B("HnInk") : B("HnInk3") } };
                    // The tick is kept on the cached candidate, so it survives the re-render that
                    // follows.
                    cb.Checked += delegate { cc.Ticked = true; Render(false); };
                    cb.Unchecked += delegate { cc.Ticked = false; Render(false); };
                    rows.Children.Add(cb);
                }
                Row(g, "pswap", "Where", rows);
                // The whole change is one act in the library.
                Button go = Small(PartSwap.CountWords(_swap), delegate { DoSwap(); }, true);
                // The button works only when at least one ticked size can take the target.
                go.IsEnabled = _swap.Any(x => x.Ticked && x.CanTake);
                Row(g, "pswap", "", Line(new UIElement[] { go, new TextBlock { Text = "one act in the library; a project takes it with Update From the Library (it counts first). Codes stay.", FontSize = 10.5, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap, MaxWidth = 360, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) } }));
            }
            all.Children.Add(g);
            return new Border { Background = B("HnPanel"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Margin = new Thickness(6, 4, 6, 8), Child = all };
        }

        /// <summary>How many of each library size are placed in the current project, keyed by size id.</summary>
        static Dictionary<string, int> PlacedHere()
        {
            // Keys are size ids, matched without regard to case.
            Dictionary<string, int> outWs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // With no open project nothing is placed, so the counts stay empty.
                if (Db.GetCurrentProject() == null) return outWs;
                List<CountRow> bill = JobCount.BillRows();
                if (bill == null) return outWs;
                Dictionary<string, KeyValuePair<string, BlockSize>> sizeById = Db.SizesById();
                foreach (CountRow r in bill)
                {
                    // Rows with no id or no positive quantity do not count.
                    if (r == null || string.IsNullOrEmpty(r.Id) || r.Qty <= 0) continue;
                    string tag = CountEngine.VariantKey(r.Variant);
                    // Both the row's item and its size key must match the size.
                    foreach (KeyValuePair<string, KeyValuePair<string, BlockSize>> hit in sizeById)
                        if (string.Equals(hit.Value.Key, r.Id, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(FurnitureSizes.KeyOf(hit.Value.Value), tag, StringComparison.OrdinalIgnoreCase))
                        {
                            int now = 0; outWs.TryGetValue(hit.Key, out now);
                            outWs[hit.Key] = now + r.Qty;
                        }
                }
            }
            catch (Exception e) { Fault.Note("AssemblerWindow.PlacedHere", e); }
            return outWs;
        }

        /// <summary>Write the targets back onto every size that took it — in the library.</summary>
        void DoSwap()
        {
            if (_swap == null) return;
            List<KeyValuePair<string, BlockSize>> all = Db.LibrarySizesWithConstruction();
            // changed maps each altered size's id to its new construction text; only ticked sizes
            // that can take the target are in it.
            Dictionary<string, string> changed = PartSwap.Apply(_swap, all);
            // When nothing could change, the pick and ticks are kept so the user can adjust them.
            if (changed.Count == 0) { Refuse("Nothing ticked can take " + _swapTo + ".", "pswap", false); return; }
            // rows is only reported in the message below.
            int rows = Db.SetLibraryConstructions(changed);
            // The open sizes take what is now kept.
            foreach (AsmSize z in _sizes)
            {
                // Each open size takes the new text from the first of its cells whose source
                // changed; the break stops after that one.
                foreach (AsmCell cell in z.Cells.Values)
                {
                    string now;
                    if (cell.Source != null && cell.Source.Id != null && changed.TryGetValue(cell.Source.Id, out now))
                    {
                        // Setting LoadCons as well makes the new text the size's loaded state as
                        // well as its current one.
                        z.Cons = now;
                        z.LoadCons = now;
                        break;
                    }
                }
            }
            // The names are copied before the pick is cleared, for the message.
            string from = _swapFrom, to = _swapTo;
            _swap = null;
            _swapFrom = "";
            _swapTo = "";
            Render(false);
            Refuse(from + " swapped for " + to + " in " + changed.Count + (changed.Count == 1 ? " size" : " sizes") + " of the library (" + rows + " rows). A project takes it with Update From the Library.", "pswap", true);
        }
        #endregion
        #region — Right Side, Clicked Again —

        /// <summary>The right column, rebuilt for the open section. The controls that live only while
        /// their section is showing are cleared and created again here.</summary>
        void RenderRight()
        {
            RightCol.Children.Clear();
            // References to section-bound controls are cleared, so LiveRight skips any that the
            // new section does not create again; the live rows go too.
            _cntText = null; _nameCheck = null; _varLine = null; _varLine2 = null; _bigPv = null; _notesBox = null; _compBox = null; _runGo = null; _liveRows.Clear();
            Sel();
            DockPanel head = new DockPanel { Height = 24, LastChildFill = true };
            _cntText = new TextBlock { Text = CountWords(_sec), FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(_cntText, Dock.Right); head.Children.Add(_cntText);
            head.Children.Add(new TextBlock { Text = SecName(_sec), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            StackPanel inner = new StackPanel();
            inner.Children.Add(new Border { Background = B("HnHeader"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 0, 8, 0), Child = head });
            inner.Children.Add(new TextBlock { Text = Hint(_sec), FontSize = 11, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 6, 8, 7) });
            // An unknown section shows only the header and the hint.
            switch (_sec)
            {
                case "ess": inner.Children.Add(EssScreen()); break;
                case "sizes": SizesScreen(inner); break;
                case "fin": FinScreen(inner); break;
                case "photo": inner.Children.Add(PhotoScreen()); break;
                case "parts": inner.Children.Add(PartsScreen()); break;
            }
            RightCol.Children.Add(new Border { Background = B("HnPanel"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 8), Child = inner });
            // Only the sizes section gets the picked group under its panel.
            if (_sec == "sizes") RightCol.Children.Add(PickedGroup());
        }

        string CountWords(string sec)
        {
            string c = Count(sec, false);
            // Parts and sizes show the bare count; other sections add " Filled".
            return sec == "parts" || sec == "sizes" ? c : c + " Filled";
        }

        static string Hint(string sec)
        {
            switch (sec)
            {
                case "ess": return "What the piece is, for every size of it. Add the Piece needs a shelf, a name and a shape; the rest can wait.";
                case "sizes": return "Every size of the piece. Pick a row: its shape and numbers are under the list, and only there.";
                case "fin": return "The finishes the piece is sold in, which size comes in which, and the maker's order code in each cell.";
                case "photo": return "Click Change… for a file, or Paste a picture you copied.";
                case "parts": return "A part in each slot of the shelf, with its numbers. The plan, the front and the section follow as you pick. Sizes are made here only, in the library.";
                // Unknown sections get an empty hint.
                default: return "";
            }
        }
        #endregion
        #region — Change Inside — one place —

        /// <summary>Repaint, in place, whatever a text change affects: the counter, the name check,
        /// the variant lines, the previews, the notes, the computed values, the run button and every
        /// live row. Nothing is rebuilt.</summary>
        void LiveRight()
        {
            if (_cntText != null) _cntText.Text = CountWords(_sec);
            if (_nameCheck != null) PaintNameCheck();
            int varN = Variants();
            if (_varLine != null) _varLine.Text = VariantWords();
            // Uses the same variant number as the line above, so the two lines agree.
            if (_varLine2 != null) _varLine2.Text = varN + (varN == 1 ? " variant" : " variants") + " · each its own tile in Project Items and its own row in the schedule";
            if (_bigPv != null) PaintBig();
            if (_notesBox != null) PaintNotes();
            if (_compBox != null) PaintComputed();
            if (_runGo != null) _runGo.Content = RunLabel();
            // Each live row runs on its own, so one failing row is noted and the rest still
            // repaint.
            foreach (Action row in _liveRows) { try { row(); } catch (Exception e) { Fault.Note("AssemblerWindow — a live row", e); } }
        }

        string VariantWords()
        {
            // A piece with no finishes counts as one finish, so three sizes read "3 sizes × 1
            // finish"; the total after "=" comes from Variants(), not from this product.
            int fin = Math.Max(1, _fins.Count), varN = Variants();
            return _sizes.Count + (_sizes.Count == 1 ? " size" : " sizes") + " × " + fin + (fin == 1 ? " finish" : " finishes") + " = " + varN + (varN == 1 ? " variant" : " variants");
        }

        Grid Table()
        {
            // A fixed label column 150 wide, with the value column taking the rest.
            return new Grid { Background = B("HnSunken"), Margin = new Thickness(6, 0, 6, 6),
                ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(150) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
        }
        #endregion
    }
}
