/*
 * Holds the background search for a better laying origin (the "grain"), the watch on the AutoCAD
 * view, the taking of a picked item, the stamping of swapped items into the drawing, the panel
 * pictures, and the reading of a motif block. The grain search keeps its state in _best, _bestFor,
 * _bestRunning, _bestGaveUp and _bestStop, all keyed by BestKey(), and posts its result back to
 * the dispatcher of the thread that started it. TakeItem records in Retargeted and the NewItem
 * fields what StampNewItem later writes inside the caller's transaction. AskMotif asks whether to
 * read the motif from this drawing or from a file, then checks the read pieces with
 * LayMotif.Outline before adding them to the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using LandscapeSuite.UI;
using Autodesk.AutoCAD.ApplicationServices;
using Input = System.Windows.Input;
using Media = System.Windows.Media;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>The run's one session: what the panel binds to, what the methods at the command
    /// line answer from, and the things that must end when the run ends.</summary>
    internal sealed partial class LayRunSession
    {
        /// <summary>The best grain is hunted behind the count: another worker does it while the
        /// panel keeps its word, and what it finds replaces the grain the count reported.
        /// A grain the worker gives up on is not retried: the key it was asked under holds
        /// until the areas change.</summary>
        void StartBest()
        {
            // A failure anywhere in setting up the search is noted and the run goes on without a
            // search.
            try
            {
                // The search runs only at true size, on a count that is finished, not estimated
                // and not refused, so the worker never starts from areas the count has not
                // settled.
                if (!Run.TrueSize || Facts.Estimated || Facts.Counting || Facts.Refusal != null)
                    return;
                // A field direction that IsFollow accepts gets no search.
                if (LayFieldValues.IsFollow(Run.Field.Direction))
                    return;
                var key = BestKey();
                // These three guards are all keyed by BestKey(): a grain already found for it, a
                // search already running for it, or one given up on it. Any change in the areas
                // changes the key and lets a new search start.
                if (_bestFor == key || _bestRunning == key || _bestGaveUp == key)
                    return;
                var b = FloorTarget();
                if (b == null || b.Facts == null || b.Facts.Spec == null || b.Loops == null || b.Loops.Count == 0)
                    return;
                // The search is seeded with the placement the run's own choice gives once its
                // Start is forced to "edge". That placement is also what the worker hands back if
                // it cannot improve on it.
                var choice = LayRunWriter.ChoiceOf(LayingWrite.ChoiceOf(Run, MmPerU));
                choice.Start = "edge";
                var spl = LayPlacer.Override(b.Facts.Spec, choice);
                if (spl == null) return;
                double ox, oy;
                // UcsFrame fills ox and oy for the area's normal, and PlaceFor uses them to find
                // the starting place.
                LayPlacer.UcsFrame(Db, b.Normal, out ox, out oy);
                var start = LayPlacer.PlaceFor(b, spl, choice, ox, oy);
                // Everything the worker uses is built here on the calling thread and captured by
                // the lambda: loops, spl, start, stop and key.
                var loops = Copy(ShapedFloor(b.Loops));
                // Any earlier search's token is cancelled first, and a throw from that cancel is
                // ignored.
                try { if (_bestStop != null) _bestStop.Cancel(); } catch { }
                var stop = new System.Threading.CancellationTokenSource();
                // The time box: once TimeBoxMs has passed, the token cancels and the StopWhen
                // check inside the solver ends the solve.
                stop.CancelAfter(TimeBoxMs);
                _bestStop = stop;
                // Set before the task starts, so a second StartBest for the same key returns at
                // the guard, and the callback can tell it is still the current search.
                _bestRunning = key;
                // Captured on the calling thread so the result is posted back to it. BeginInvoke
                // queues the callback without blocking the worker.
                var disp = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                System.Threading.Tasks.Task.Run(() =>
                {
                    LayCount.SolveResult r = null;
                    // best defaults to the seed placement. It only reaches _best when the solve
                    // finished without being stopped.
                    var best = start;
                    try
                    {
                        // The solver stops as soon as the time box runs out
                        using (LayCount.StopWhen(() => stop.IsCancellationRequested))
                            r = LayCount.SolveLoops(loops, spl, start, 6);
                        // A stopped or cancelled solve is not passed to KeepOn, so a partial
                        // result is never applied.
                        if (r != null && !r.Stopped && !stop.IsCancellationRequested)
                            best = LayCount.KeepOn(loops, spl, r.Best);
                    }
                    catch (Exception e) { Fault.Note("LayRun — Best Cuts off the thread", e); r = null; }
                    // Checked again here because the time box can expire between the end of the
                    // solve and this line.
                    bool done = r != null && !r.Stopped && !stop.IsCancellationRequested;
                    disp.BeginInvoke(new Action(() =>
                    {
                        // The result is dropped if the run was replaced or if _bestRunning no
                        // longer holds this key, for instance after CancelBest cleared it or a
                        // search for a newer key took over.
                        if (LayRun.Now != this || _bestRunning != key)
                            return;
                        _bestRunning = null;
                        // For example, if the time box runs out, r.Stopped is true or the token is
                        // cancelled, so done is false and the key goes into _bestGaveUp. That
                        // grain is not tried again until BestKey() changes.
                        if (done) { _best = best; _bestCount = r.BestCount; _bestFor = key; }
                        else _bestGaveUp = key;
                        // Quiet runs whether the search found a grain or gave up.
                        Quiet();
                    }));
                });
            }
            catch (Exception e) { Fault.Note("LayRun — Best Cuts was not started", e); }
        }

        /// <summary>
        /// Cancels both the grain search and the count, and clears their running keys. A
        /// grain-search callback still queued then finds _bestRunning null and throws its result
        /// away.
        /// </summary>
        void CancelBest()
        {
            try { if (_bestStop != null) _bestStop.Cancel(); }
            catch { }
            try { if (_countStop != null) _countStop.Cancel(); }
            catch { }
            _bestStop = null; _bestRunning = null;
            _countStop = null; _countRunning = null;
        }

        /// <summary>The grain Best Cuts found, held only while the areas it counted still stand.</summary>
        public LayPlace? BestPlace()
        {
            // The held place is not cleared when the areas change. It is just hidden while
            // BestKey() differs from the key it was found under, so if the key comes back to that
            // value, the place shows again.
            if (!_best.HasValue || _bestFor != BestKey())
                return null;
            return _best;
        }

        /// <summary>
        /// Turning the watch on records the current view key, then hooks PointMonitor and starts a
        /// 120 ms timer, both of which call CheckView. Turning it off unhooks the handler and stops
        /// the timer, so each on call wants a matching off call.
        /// </summary>
        void HookView(bool on)
        {
            try
            {
                if (on)
                {
                    _viewKey = ViewKey();
                    Ed.PointMonitor += OnMonitor;
                    _viewTimer = new System.Windows.Threading.DispatcherTimer
                    { Interval = TimeSpan.FromMilliseconds(120) };
                    // The timer catches pans and zooms made while the cursor is still, when
                    // PointMonitor does not fire.
                    _viewTimer.Tick += (s, e) => CheckView();
                    _viewTimer.Start();
                }
                else
                {
                    try { Ed.PointMonitor -= OnMonitor; } catch { }
                    if (_viewTimer != null) { _viewTimer.Stop(); _viewTimer = null; }
                }
            }
            catch (Exception ex) { Fault.Note("LayRun — the view watch", ex); }
        }

        void OnMonitor(object s, PointMonitorEventArgs e) { CheckView(); }

        void CheckView()
        {
            try
            {
                // The view key is compared as a string, so only a change in centre, size or twist
                // reaches the canvas.
                var view = ViewKey();
                if (view == _viewKey)
                    return;
                _viewKey = view;                     // one report per view however many ticks
                Canvas.ViewChanged();
            }
            catch (Exception ex) { Fault.Note("LayRun — the view changed", ex); }
        }

        /// <summary>
        /// Joins VIEWCTR, VIEWSIZE and VIEWTWIST, each written with the Inv culture and split by
        /// "|". If reading them fails, "" is returned.
        /// </summary>
        static string ViewKey()
        {
            try
            {
                return Convert.ToString(Application.GetSystemVariable("VIEWCTR"), Inv) + "|" +
                       Convert.ToString(Application.GetSystemVariable("VIEWSIZE"), Inv) + "|" +
                       Convert.ToString(Application.GetSystemVariable("VIEWTWIST"), Inv);
            }
            catch { return ""; }
        }

        // — messages ———————————————————————————————————————————————

        string ItemKey()
        {
            var t = Current;
            // "" when no area is current.
            return t == null ? "" : LayPlacer.KeyOf(t);
        }
        /// <summary>
        /// Returns the message for the command line, or null when nothing was taken. With no
        /// current area, the pick becomes the pave. Otherwise every area in the run that shares the
        /// current area's item moves to the pick.
        /// </summary>
        string TakeItem(string blockId, string vk, string name)
        {
            var t = Current;
            // An empty block id takes nothing and returns no message.
            if (string.IsNullOrEmpty(blockId))
                return null;
            // A null variant key is made "" so that it matches stored keys, which are compared
            // with ?? "" as well.
            vk = vk ?? "";
            if (t == null)
            {
                // No area yet: the pick is what new areas are paved with
                if (PaveId != null
                    && string.Equals(PaveId, blockId, StringComparison.Ordinal)
                    && string.Equals(PaveVk ?? "", vk, StringComparison.Ordinal))
                {
                    return LayingLive.ItemKept(name);
                }
                LayFacts f;
                // A throw while reading the tile is treated as "no facts", so the pick is refused
                // rather than half-taken.
                try { f = LaySource.For(blockId, vk); }
                catch (Exception ex) { Fault.Note("LayRun — the picked item's tile was not read", ex); f = null; }
                if (f == null || f.Spec == null)
                    return LayingLive.ItemRefused(name, f == null ? null : f.Refusal);
                // The laid-on choice and the mix belonged to the earlier item and are cleared. The
                // joint and gap come from the new tile's spec.
                SetPave(blockId, vk, name);
                Run.Field.LaidOn = null;
                Run.Field.Mix = null;
                Run.Piece.VariantJoint = f.Spec.Joint;
                Run.Piece.VariantGap = f.Spec.Gap;
                return "new areas are paved as " + (name ?? "the picked item") + ": click inside an outline";
            }
            string selKey = LayPlacer.KeyOf(t);        // which row of the stack is being taken
            if (string.Equals(t.BlockId, blockId, StringComparison.Ordinal)
                && string.Equals(t.VariantKey ?? "", vk, StringComparison.Ordinal))
            {
                // Already paved with this one: say so, and do not arm or stamp anything
                return LayingLive.ItemKept(name);
            }
            LayFacts got;
            // This read is handled as in the no-area path: any failure becomes a refusal message.
            try { got = LaySource.For(blockId, vk); }
            catch (Exception ex) { Fault.Note("LayRun — the picked item's tile was not read", ex); got = null; }
            if (got == null || got.Spec == null)
                return LayingLive.ItemRefused(name, got == null ? null : got.Refusal);
            // The picked item's build-ups and colours go with the areas that take it
            List<BuildUp> placerBuildUps;
            // Build-ups and colours fall back to empty lists on failure, so the swap still goes
            // ahead without them.
            try { placerBuildUps = BuildUpReads.Of(blockId, vk); }
            catch (Exception ex) { Fault.Note("LayRun — the picked item's build-ups", ex); placerBuildUps = new List<BuildUp>(); }
            List<ItemColour> placerColours;
            try
            {
                placerColours = VariantColours.Of(ItemColours.Of(LandscapeSuite.Data.Db.ItemProps(blockId)),
                                                  VariantColours.SlotOf(vk));
            }
            catch (Exception ex) { Fault.Note("LayRun — the picked item's colours", ex); placerColours = new List<ItemColour>(); }
            // A taken item moves every area in the run that is paved
            // with the same item being given up; styling and block name follow the pick
            int moved = 0;
            // Example: three areas in the run, two of them paved with the current area's item.
            // moved ends at 2, and the third area keeps its own item.
            foreach (var c in Targets)
            {
                if (!Run.Areas.Contains(c.HandleText))
                    continue;
                if (LayPlacer.KeyOf(c) != selKey)
                    continue;                           // a different item: its own choice stands
                // Only existing areas (NewHandle null) are remembered, and only on their first
                // swap. A second swap keeps the first old id, so StampNewItem looks up the overlay
                // under the item the area really has in the drawing.
                if (c.NewHandle == null && !Retargeted.ContainsKey(c.HandleText))
                    Retargeted[c.HandleText] = c.BlockId;   // remembered before the move
                c.BlockId = blockId;
                c.VariantKey = vk;
                c.Name = name ?? c.Name;
                c.Facts = got;
                c.BuildUps = placerBuildUps;
                c.Colours = placerColours;
                c.LaidOnId = "";      // a laid-on choice made under the old item
                c.LaidOnName = "";    // does not carry
                moved++;
            }
            if (moved == 0)
                return null;          // nothing carried was here to take
            SetPave(blockId, vk, name);               // the fresh default is this item's
            // New areas now on this item take the pave hatch pattern, scale and angle held in the
            // _paveH1 fields.
            foreach (var c in Targets.Where(x => x.NewHandle != null && x.BlockId == blockId))
            {
                c.H1Pattern = _paveH1; c.H1Scale = _paveH1Scale; c.H1Angle = _paveH1Angle;
            }
            // These fields, together with Retargeted, are what StampNewItem writes when the run is
            // laid.
            NewItemId = blockId; NewItemVk = vk; NewItemName = name;
            Run.Field.LaidOn = null;                     // what the old item was laid on does not carry
            Run.Field.Mix = null;                 // nor what it was drawn as
            return LayingLive.ItemTaken(name, got.Spec, moved);
        }
        /// <summary>The picture a panel page shows: What and One Piece picture the area's item, or
        /// the pave before there is an area; Band pictures the band's item.</summary>
        internal System.Windows.Media.ImageSource PanelPicture(string title)
        {
            try
            {
                // A border-only run: What pictures the band's item
                if (Run != null && Run.BorderOnly && title == "What")
                {
                    // Looked up by the band's item key, and pictured with true as the third
                    // argument, as "What" is.
                    var bd = Items.FirstOrDefault(i => i.Key == Run.Band.Item);
                    return bd == null ? null : LayingPictures.Of(bd.BlockId, bd.VariantKey, true);
                }
                if (title == "What" || title == "One Piece")
                {
                    var t = Current;
                    if (t == null)
                        return string.IsNullOrEmpty(PaveId) ? null
                            : LayingPictures.Of(PaveId, PaveVk, title == "What");
                    // The third argument is true only for the "What" page.
                    return LayingPictures.Of(t.BlockId, t.VariantKey, title == "What");
                }
                if (title == "Band")
                {
                    var b = Items.FirstOrDefault(i => i.Key == PanelBandKey());
                    return b == null ? null : LayingPictures.Of(b.BlockId, b.VariantKey, true);
                }
            }
            catch (Exception ex) { Fault.Note("LayRun — a panel's picture", ex); }
            // Any other title, or a fault, shows no picture.
            return null;
        }
        /// <summary>Writes the picked item onto every area whose item was swapped during the run,
        /// together with each area's overlay hatch.</summary>
        internal string StampNewItem(Transaction tr, Database db)
        {
            // Nothing is written unless an item was taken and at least one existing area was
            // swapped.
            if (NewItemId == null || Retargeted.Count == 0)
                return null;
            var def = LandscapeSuite.Data.Db.BlockJobFirst(NewItemId);
            if (def == null)
                return "the picked item is no longer on the project: the areas were laid as they were";
            var hatchIds = new List<ObjectId>();
            foreach (var t in Targets)
            {
                string oldId;
                // Retargeted is keyed by handle text. An area not in it, or already erased, is
                // skipped.
                if (!Retargeted.TryGetValue(t.Id.Handle.ToString(), out oldId)) continue;
                if (t.Id.IsErased) continue;
                hatchIds.Add(t.Id);
                try
                {
                    if (tr.GetObject(t.Id, OpenMode.ForRead) is Hatch h)
                    {
                        // The overlay hatch is looked up under the old item id, so this has to
                        // happen before the stamp replaces the item.
                        var ov = LayPlacer.Sibling(tr, db, h, oldId, 1);
                        if (ov != null) hatchIds.Add(ov.ObjectId);
                    }
                }
                catch (Exception ex) { Fault.Note("LayRun — an area's Overlay Hatch was not found for the new item", ex); }
            }
            // All the collected ids are stamped in one call with the new item and its variant key.
            var issues = AssignEngine.StampInPlace(db, tr, hatchIds, def, NewItemVk, null, null);
            int moved = Retargeted.Count;
            // moved counts every Retargeted entry, including areas skipped as erased. Example: 2
            // areas plus 2 overlays gives 4 ids; with 3 issues the text ends "(1 could not be
            // opened)".
            return moved + (moved == 1 ? " area is " : " areas are ") + (NewItemName ?? def.Name) + " now"
                 + (issues.Count < hatchIds.Count ? " (" + (hatchIds.Count - issues.Count) + " could not be opened)" : "");
        }

        /// <summary>A motif: a block of closed pieces the run places whole over the area. Its block
        /// is picked in this drawing or read from a drawing file.</summary>
        private void AskMotif(LayPlacer.Target t)
        {
            // Enter (PromptStatus.None) takes the default Drawing path.
            var pk = new PromptKeywordOptions("\nMotif from [Drawing/File] <Drawing>: ") { AllowNone = true };
            pk.AppendKeywordsToMessage = false;
            pk.Keywords.Add("Drawing");
            pk.Keywords.Add("File");
            pk.Keywords.Default = "Drawing";
            var kw = Ed.GetKeywords(pk);
            // Escape or any other status leaves a message and returns; the run itself goes on.
            if (kw.Status != PromptStatus.OK && kw.Status != PromptStatus.Keyword && kw.Status != PromptStatus.None)
            { _flash = "no motif: the run goes on"; return; }
            // Only the File keyword reads from a file. OK, a keyword or Enter on Drawing read from
            // this drawing.
            bool fromFile = (kw.Status == PromptStatus.OK || kw.Status == PromptStatus.Keyword) && kw.StringResult == "File";

            MotifRun mr = null;
            string why = null;
            int nested = 0;
            // A throw from either reader becomes a plain message, and no motif is made.
            try { mr = fromFile ? MotifFromFile(t, out why, out nested) : MotifFromDrawing(t, out why, out nested); }
            catch (System.Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("LayRun — a motif was not read", ex);
                why = "the motif could not be read";
            }
            if (mr == null) { _flash = why ?? "no motif: the run goes on"; return; }
            string refusal;
            var mp = LayMotif.Outline(mr.Pieces, out refusal, 10);
            // Outline returns null with a refusal when the pieces do not form a motif.
            if (mp == null)
            { _flash = (mr.Block ?? "that block") + " is not a motif: " + refusal; return; }
            // The outline is turned into drawing units through MmPerU before the motif is added to
            // the run.
            var outV = LayShapes.ToUnits(mp, MmPerU);
            var made = LayingMotifs.NewMotif(Run, mr, outV);
            _shapeFor = null;
            ShapePreview();

            var stones = mr.Stones;
            var unmapped = mr.Unmapped;
            // Example: a motif of 12 pieces with one nested block and unmapped layers gives "Name:
            // 12 pieces — <stone words> (1 block inside it not read: …) · pick each layer's stone:
            // With · Lay cuts it round, one Ctrl+Z".
            _flash = made.Refused != null ? made.Name + " is not cut: " + made.Refused
                : made.Name + ": " + LayMotif.PieceCount(stones).ToString(CultureInfo.InvariantCulture) + " pieces — "
                  + LayMotif.StonesWords(stones)
                  + (nested > 0 ? " (" + nested + (nested == 1 ? " block" : " blocks")
                        + " inside it not read: a motif's pieces are its own lines)" : "")
                  + (unmapped.Count > 0 ? " · pick each layer's stone: With" : "")
                  + " · Lay cuts it round, one Ctrl+Z";
        }

        /// <summary>A block already in the drawing.</summary>
        private MotifRun MotifFromDrawing(LayPlacer.Target t, out string why, out int nested)
        {
            // Every null return sets why, so AskMotif always has a message to show.
            why = null; nested = 0;
            var pe = new PromptEntityOptions("\nMotif: pick its block in the drawing: ");
            pe.SetRejectMessage("\nThat is not a block: a motif is a block of closed pieces.");
            pe.AddAllowedClass(typeof(BlockReference), false);
            var peRes = Ed.GetEntity(pe);
            if (peRes.Status != PromptStatus.OK)
            { why = "no motif: the run goes on"; return null; }
            // Each early exit commits the read-only transaction before returning null.
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var br = tr.GetObject(peRes.ObjectId, OpenMode.ForRead) as BlockReference;
                if (br == null) { tr.Commit(); why = "that is not a block"; return null; }
                // A reference that is already a motif, or one this run already holds, is refused
                // before its definition is opened.
                if (ShapeKindsWriter.IsMotifRef(br))
                { tr.Commit(); why = "that block is a motif already: click its shape to pick it"; return null; }
                if (Run.Shapes.Any(x => x.Motif != null && x.Motif.Ref == br.Handle.ToString()))
                { tr.Commit(); why = "that block is in this run already"; return null; }
                var bt = (BlockTableRecord)tr.GetObject(ShapeKindsWriter.DefOf(br), OpenMode.ForRead);
                if (bt.IsFromExternalReference || bt.IsLayout)
                { tr.Commit(); why = "an xref is not a motif: a motif is a block of closed pieces"; return null; }
                // A target without a normal is taken as world Z. A dot product of 0.999999 allows
                // a tilt of about 0.0014 rad, roughly 0.08°.
                Vector3d nrm = t.Normal == null ? Vector3d.ZAxis
                    : new Vector3d(t.Normal[0], t.Normal[1], t.Normal[2]).GetNormal();
                if (br.Normal.GetNormal().DotProduct(nrm) < 0.999999)
                { tr.Commit(); why = "the block does not lie in the field's plane"; return null; }
                // factor converts the block's units to the drawing's. OwnSize decides from the
                // three scale factors and this factor whether the reference is usable, and if not,
                // notReal carries the message.
                double factor = ShapeKindsWriter.UnitFactor(bt.Units, ShapeKindsWriter.ReadIn(Db));
                string notReal;
                if (!LayMotif.OwnSize(br.ScaleFactors.X, br.ScaleFactors.Y, br.ScaleFactors.Z, factor, out notReal))
                { tr.Commit(); why = notReal; return null; }
                var outer = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                var pieces = ShapeKindsWriter.Pieces(tr, outer, br.BlockTransform,
                    p => Mm(t, p), Math.Abs(br.ScaleFactors.X) * MmPerUOrOne(MmPerU), out nested);
                // His true with Ref set to the reference's handle marks a motif taken from this
                // drawing. The Ref check above stops the same reference being taken twice.
                var mrr = new MotifRun
                {
                    Block = bt.Name, His = true,
                    Ref = br.Handle.ToString(), Pieces = pieces,
                    Layers = MotifRun.LayersOf(pieces),
                    Map = ShapeKindsWriter.MapOf(tr, bt),
                };
                tr.Commit();
                return mrr;
            }
        }

        /// <summary>A block that is not picked in this drawing: a drawing file read as-is — its own
        /// base point and units — placed at the point and turn asked for.</summary>
        private MotifRun MotifFromFile(LayPlacer.Target t, out string why, out int nested)
        {
            why = null; nested = 0;
            var po = new PromptOpenFileOptions("Motif: the drawing file of its block");
            po.Filter = "Drawing (*.dwg)|*.dwg";
            // The file dialog starts in the block library, else in the project folder, else in its
            // own default.
            string bd = DialogStart.Library(LandscapeSuite.Core.LibraryHome.Kind.Blocks)
                     ?? DialogStart.ProjectFolder();
            if (bd != null) po.InitialDirectory = bd;
            var pfRes = Ed.GetFileNameForOpen(po);
            if (pfRes.Status != PromptStatus.OK || string.IsNullOrEmpty(pfRes.StringResult))
            { why = "no motif: the run goes on"; return null; }
            string file = pfRes.StringResult;
            // The sanitized file name becomes the block name. If nothing is left of it, the file
            // is refused.
            string name = LandscapeSuite.Core.BlockHarvester.Sanitize(System.IO.Path.GetFileNameWithoutExtension(file));
            if (string.IsNullOrEmpty(name))
            { why = "that file's name is no block name"; return null; }
            var ppRes = Ed.GetPoint(new PromptPointOptions("\nMotif: where its base point goes: "));
            if (ppRes.Status != PromptStatus.OK)
            { why = "no motif: the run goes on"; return null; }
            var pa = new PromptAngleOptions("\nMotif: its turn <0>: ");
            pa.BasePoint = ppRes.Value; pa.UseBasePoint = true; pa.AllowNone = true;
            pa.DefaultValue = 0; pa.UseDefaultValue = true;
            var paRes = Ed.GetAngle(pa);
            // Enter keeps the turn at 0.
            if (paRes.Status != PromptStatus.OK && paRes.Status != PromptStatus.None)
            { why = "no motif: the run goes on"; return null; }
            double ang = paRes.Status == PromptStatus.OK ? paRes.Value : 0;
            var ucs = Ed.CurrentUserCoordinateSystem;
            // The point is moved from UCS to world, and the turn gains the angle of the UCS X axis
            // in world XY. Example: a UCS turned 90° about Z with turn 0 gives rt = (0,1,0) and
            // rot = π/2.
            var atW = ppRes.Value.TransformBy(ucs);
            var rt = Vector3d.XAxis.TransformBy(ucs);
            double rot = ang + Math.Atan2(rt.Y, rt.X);
            var mmr = new MotifRun
            {
                Block = name, His = false, File = file,
                At = new[] { atW.X, atW.Y, atW.Z }, Turn = rot,
            };
            // A block of that name already in this drawing is read from here, and the file is not opened
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForRead);
                // The existing definition is used with its own Origin as the base point, while
                // File stays recorded on the motif.
                if (bt.Has(name))
                {
                    var cur = (BlockTableRecord)tr.GetObject(bt[name], OpenMode.ForRead);
                    mmr.Factor = ShapeKindsWriter.UnitFactor(cur.Units, ShapeKindsWriter.ReadIn(Db));
                    var place = Place(atW, rot, mmr.Factor, cur.Origin);
                    mmr.Pieces = ShapeKindsWriter.Pieces(tr, cur, place,
                        p => Mm(t, p), mmr.Factor * MmPerUOrOne(MmPerU), out nested);
                    mmr.Map = ShapeKindsWriter.MapOf(tr, cur);
                    tr.Commit();
                    mmr.Layers = MotifRun.LayersOf(mmr.Pieces);
                    return mmr;
                }
                tr.Commit();
            }
            // Built with no default drawing and no document. CloseInput(true) reads the whole file
            // in before the transaction starts.
            var db = new Database(false, true);
            using (db)
            {
                SafeRead.Read(db, file, FileOpenMode.OpenForReadAndAllShare, true);
                db.CloseInput(true);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The file's model space is the motif, with INSBASE as its base point and
                    // INSUNITS as its units.
                    var outer = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    mmr.Factor = ShapeKindsWriter.UnitFactor(db.Insunits, ShapeKindsWriter.ReadIn(Db));
                    var place = Place(atW, rot, mmr.Factor, db.Insbase);
                    mmr.Pieces = ShapeKindsWriter.Pieces(tr, outer, place,
                        p => Mm(t, p), mmr.Factor * MmPerUOrOne(MmPerU), out nested);
                    tr.Commit();
                }
            }
            mmr.Layers = MotifRun.LayersOf(mmr.Pieces);
            return mmr;
        }

        /// <summary>
        /// Read from right to left: move the base point to the origin, scale by factor (a factor of
        /// 0 or less becomes 1), turn about world Z, then move to at. Example: base (10,0), factor
        /// 2, rot 90°, at (100,100) takes (11,0) to (1,0), (2,0), (0,2), and finally (100,102).
        /// </summary>
        static Matrix3d Place(Point3d at, double rot, double factor, Point3d basePoint)
        {
            return Matrix3d.Displacement(at.GetAsVector())
                 * Matrix3d.Rotation(rot, Vector3d.ZAxis, Point3d.Origin)
                 * Matrix3d.Scaling(factor > 0 ? factor : 1, Point3d.Origin)
                 * Matrix3d.Displacement(basePoint.GetAsVector().Negate());
        }
        /// <summary>Takes what a click on a shape turned up: a motif picks its stone, a planting
        /// shape picks its plant; anything else is left to the caller.</summary>
        private bool PickWithOwn()
        {
            var sh = LandscapeSuite.Core.Laying.LayingShapes.Picked(Run);
            // A shape that is being removed is left to the caller.
            if (sh == null || sh.Removing)
                return false;
            if (LayingMotifs.IsMotif(sh))
            {
                PickStone(sh);
                return true;
            }
            // A planting shape is one with Planting fill, or one whose middle PlantedMiddle
            // reports as planted.
            if (sh.Fill == ShapeFill.Planting || LayingRings.PlantedMiddle(sh))
            {
                PickPlant();
                return true;
            }
            return false;
        }
    }
}
