/*
 * Builds furniture health rows, resolves library root categories, keeps the health view current
 * after the suite's commands, and opens drawings to run one health act or a whole group of them.
 * Furniture rows come from blocks that are in the job and classed as "furn", checked against the
 * job's bill rows when there are any. A document hook marks a refresh as owed when one of the
 * suite's commands ends, and the work is done on the next AutoCAD idle. For a health group, the
 * rows are sorted into drawings, the user confirms, and the batch fields are set before BeginBatch
 * starts the run. An Issue Record file is written from the same problem list and plan.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Exception = System.Exception;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Returns health rows for furniture in the current job: blocks from BlocksJobFirst that
        /// are not null, whose Id is in the job item set, and whose domain is "furn". Unlike
        /// FurniturePartRows it does not check for a current project first.
        /// </summary>
        private List<LandscapeSuite.Core.Problem> FurnitureBackRows()
        {
            HashSet<string> jobIds = LandscapeSuite.Data.Db.GetJobItems();
            List<LandscapeSuite.Data.BlockDef> items = Enumerable.ToList<LandscapeSuite.Data.BlockDef>(
                Enumerable.Where<LandscapeSuite.Data.BlockDef>(
                    LandscapeSuite.Data.Db.BlocksJobFirst(),
                    new Func<LandscapeSuite.Data.BlockDef, bool>(delegate(LandscapeSuite.Data.BlockDef b)
                    {
                        return b != null
                            && jobIds.Contains(b.Id)
                            && LandscapeSuite.Core.Domain.Of(b, _cats) == "furn";
                    })));
            // With no furniture in the job it returns an empty list, so the bill is never read.
            if (items.Count == 0)
            {
                return new List<LandscapeSuite.Core.Problem>();
            }
            // BillRows may be null, and then the reconcile step is skipped. SayRows still builds
            // rows from the items alone.
            List<LandscapeSuite.Core.CountRow> bill = LandscapeSuite.Core.JobCount.BillRows();
            if (bill != null)
            {
                // Reconcile gets the full current time, while SayRows on the next line gets
                // today's date at midnight.
                LandscapeSuite.Core.FurnitureList.ReconcileJob(items, bill, DateTime.Now);
            }
            return LandscapeSuite.Core.FurnitureList.SayRows(items, DateTime.Today);
        }

        /// <summary>
        /// Returns part rows for job furniture. Each item is expanded into one (item, size) pair
        /// per stored size, and these give the view rows. When a bill exists, each bill row is
        /// matched to one of its item's sizes by variant key, and the counted pairs give the access
        /// rows. It returns an empty list when no project is current or no furniture is in the job.
        /// </summary>
        private List<LandscapeSuite.Core.Problem> FurniturePartRows()
        {
            List<LandscapeSuite.Core.Problem> rows = new List<LandscapeSuite.Core.Problem>();
            if (LandscapeSuite.Data.Db.GetCurrentProject() == null)
            {
                return rows;
            }
            HashSet<string> jobIds = LandscapeSuite.Data.Db.GetJobItems();
            List<LandscapeSuite.Data.BlockDef> items = Enumerable.ToList<LandscapeSuite.Data.BlockDef>(
                Enumerable.Where<LandscapeSuite.Data.BlockDef>(
                    LandscapeSuite.Data.Db.BlocksJobFirst(),
                    new Func<LandscapeSuite.Data.BlockDef, bool>(delegate(LandscapeSuite.Data.BlockDef b)
                    {
                        return b != null
                            && jobIds.Contains(b.Id)
                            && LandscapeSuite.Core.Domain.Of(b, _cats) == "furn";
                    })));
            if (items.Count == 0)
            {
                return rows;
            }
            List<KeyValuePair<LandscapeSuite.Data.BlockDef, LandscapeSuite.Data.BlockSize>> pairs =
                new List<KeyValuePair<LandscapeSuite.Data.BlockDef, LandscapeSuite.Data.BlockSize>>();
            // The map is case-insensitive, so a bill row Id that differs only in letter case still
            // finds its item's sizes.
            Dictionary<string, List<LandscapeSuite.Data.BlockSize>> sizesById =
                new Dictionary<string, List<LandscapeSuite.Data.BlockSize>>(StringComparer.OrdinalIgnoreCase);
            List<LandscapeSuite.Core.CountRow> bill;
            foreach (LandscapeSuite.Data.BlockDef item in items)
            {
                // A null size list becomes an empty list, so the item is still in sizesById. Its
                // bill rows then find no matching size and are dropped.
                List<LandscapeSuite.Data.BlockSize> sizes = LandscapeSuite.Data.Db.GetBlockSizes(item.Id)
                    ?? new List<LandscapeSuite.Data.BlockSize>();
                // A repeated item Id replaces the earlier list in the map, but pairs keeps the
                // sizes of both.
                sizesById[item.Id] = sizes;
                foreach (LandscapeSuite.Data.BlockSize size in sizes)
                {
                    pairs.Add(new KeyValuePair<LandscapeSuite.Data.BlockDef, LandscapeSuite.Data.BlockSize>(item, size));
                }
            }
            // View rows come before access rows in the result, and they are added even when there
            // is no bill.
            rows.AddRange(LandscapeSuite.Core.Parts.PartLines.ViewRows(pairs));
            bill = LandscapeSuite.Core.JobCount.BillRows();
            if (bill != null)
            {
                List<KeyValuePair<LandscapeSuite.Data.BlockSize, int>> counted =
                    new List<KeyValuePair<LandscapeSuite.Data.BlockSize, int>>();
                foreach (LandscapeSuite.Core.CountRow row in bill)
                {
                    string key;
                    List<LandscapeSuite.Data.BlockSize> itemSizes;
                    // A bill row is skipped if it is null, its quantity is zero or less, its Id is
                    // empty, or its Id is not a job furniture item.
                    if (row != null && row.Qty > 0 && !string.IsNullOrEmpty(row.Id) && sizesById.TryGetValue(row.Id, out itemSizes))
                    {
                        // Example: a row for item "B1" with quantity 3 whose variant key equals,
                        // ignoring case, the KeyOf of one of B1's sizes adds that size with 3.
                        // Only the first matching size is used.
                        key = LandscapeSuite.Core.CountEngine.VariantKey(row.Variant);
                        LandscapeSuite.Data.BlockSize match = Enumerable.FirstOrDefault<LandscapeSuite.Data.BlockSize>(
                            itemSizes,
                            new Func<LandscapeSuite.Data.BlockSize, bool>(delegate(LandscapeSuite.Data.BlockSize s)
                            {
                                return s != null
                                    && string.Equals(
                                        LandscapeSuite.Core.FurnitureSizes.KeyOf(s),
                                        key,
                                        StringComparison.OrdinalIgnoreCase);
                            }));
                        // When no size of the item matches the variant key, the bill row adds
                        // nothing and no message is given.
                        if (match != null)
                        {
                            counted.Add(new KeyValuePair<LandscapeSuite.Data.BlockSize, int>(match, row.Qty));
                        }
                    }
                }
                rows.AddRange(LandscapeSuite.Core.Parts.PartLines.AccessRows(counted));
            }
            return rows;
        }

        /// <summary>
        /// Logs how to use the divide tool, then opens PolyDivideWindow for this palette inside the
        /// LSDIVIDESHAPE command that ActCommands.Run starts.
        /// </summary>
        internal void DividePoly_Click(object sender, RoutedEventArgs e)
        {
            Log("divide › select the closed outline (or have it selected): the cuts are drawn on it as you choose.");
            // The palette is copied into a local so the delegate refers to it when the command
            // calls back.
            SuitePalette self = this;
            LandscapeSuite.Core.ActCommands.Run("LSDIVIDESHAPE", new Action(delegate()
            {
                PolyDivideWindow.Run(self);
            }));
        }

        /// <summary>
        /// Allows only one close-area run at a time. While BoundaryBuilder reports busy, the click
        /// only logs a message.
        /// </summary>
        internal void CloseArea_Click(object sender, RoutedEventArgs e)
        {
            if (LandscapeSuite.Drawing.BoundaryBuilder.IsBusy)
            {
                Log("close area › finish the current one first.");
                return;
            }
            Log("close area › select the messy lines, pick a point inside, set the gap…");
            LandscapeSuite.Drawing.BoundaryBuilder.Run();
        }

        /// <summary>
        /// GapFinder reports through the palette's Log method, which is passed in as its message
        /// callback.
        /// </summary>
        internal void FindGaps_Click(object sender, RoutedEventArgs e)
        {
            LandscapeSuite.Drawing.GapFinder.Run(new Action<string>(Log));
        }

        /// <summary>
        /// Id of the top-level "Softscape" category, chosen by RootNamed when more than one exists.
        /// Null when there is none.
        /// </summary>
        private string SoftscapeRootId()
        {
            return RootNamed("Softscape");
        }

        /// <summary>
        /// Finds the Id of the top-level category (no parent) whose name matches, ignoring case. It
        /// returns null when the name is empty, categories are not loaded, or nothing matches. With
        /// several matches, each is scored as direct child categories × 1000 + blocks filed on it
        /// or on a direct child, and the highest score wins. Example: a root with 3 children and 10
        /// blocks scores 3010, which beats an empty twin at 0.
        /// </summary>
        private string RootNamed(string name)
        {
            if (string.IsNullOrEmpty(name) || _cats == null)
            {
                return null;
            }
            List<LandscapeSuite.Data.Category> roots = Enumerable.ToList<LandscapeSuite.Data.Category>(
                Enumerable.Where<LandscapeSuite.Data.Category>(_cats, delegate(LandscapeSuite.Data.Category c)
                {
                    return c.ParentId == null && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase);
                }));
            if (roots.Count == 0)
            {
                return null;
            }
            // A single match is returned at once, with no scoring and no duplicate message.
            if (roots.Count == 1)
            {
                return roots[0].Id;
            }
            string bestId = null;
            // Starting at -1 means the first root always beats it, since every score is at least
            // 0. Because the comparison is strict, a tie keeps the earlier root.
            int bestScore = -1;
            using (List<LandscapeSuite.Data.Category>.Enumerator rootIt = roots.GetEnumerator())
            {
                while (rootIt.MoveNext())
                {
                    LandscapeSuite.Data.Category root = rootIt.Current;
                    int children = Enumerable.Count<LandscapeSuite.Data.Category>(
                        _cats,
                        new Func<LandscapeSuite.Data.Category, bool>(delegate(LandscapeSuite.Data.Category c)
                        {
                            return c.ParentId == root.Id;
                        }));
                    int held = 0;
                    int score;
                    // Without loaded blocks, held stays 0 and the choice rests on child counts
                    // alone.
                    if (_blocks != null)
                    {
                        using (List<LandscapeSuite.Data.BlockDef>.Enumerator blockIt = _blocks.GetEnumerator())
                        {
                            while (blockIt.MoveNext())
                            {
                                LandscapeSuite.Data.BlockDef b = blockIt.Current;
                                if (b != null && b.CategoryId != null)
                                {
                                    // Only the root and its direct children count. Blocks in
                                    // deeper subcategories add nothing to held.
                                    if (b.CategoryId == root.Id || Enumerable.Any<LandscapeSuite.Data.Category>(
                                        _cats,
                                        new Func<LandscapeSuite.Data.Category, bool>(delegate(LandscapeSuite.Data.Category c)
                                        {
                                            return c.Id == b.CategoryId && c.ParentId == root.Id;
                                        })))
                                    {
                                        held++;
                                    }
                                }
                            }
                        }
                    }
                    // The weight of 1000 lets one child category outweigh up to 999 blocks. For
                    // example, 1 child and 0 blocks scores 1000, which beats 0 children and 999
                    // blocks. But 1500 blocks with no children (1500) beats that single child.
                    score = children * 1000 + held;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestId = root.Id;
                    }
                }
            }
            // The message is given only when there were several matches, after the choice has been
            // made.
            SayDuplicateRoot(name, roots.Count);
            return bestId;
        }

        /// <summary>
        /// Logs the duplicate-root note only the first time a name is added to _saidDupRoot. Any
        /// exception while logging is ignored, so root lookup never fails because of it.
        /// </summary>
        private void SayDuplicateRoot(string name, int n)
        {
            try
            {
                if (!_saidDupRoot.Add(name))
                {
                    return;
                }
                Log("library › " + n.ToString()
                    + " top-level categories are called \"" + name
                    + "\" — using the one that holds the items. This usually means a library was restored onto a database that had already seeded its own categories; the empty one can be deleted in the category editor.");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tells whether a category is the given root or lies under it, by walking up through
        /// ParentId in _catById. It returns false if either Id is null, an Id in the chain is not
        /// in the map, or the chain ends first. The walk checks at most 12 Ids, so a loop in the
        /// parent links cannot run forever. Example: C → B → R returns true on the third check.
        /// </summary>
        private bool InRootOf(string catId, string rootId)
        {
            if (rootId == null || catId == null)
            {
                return false;
            }
            int steps = 0;
            string id = catId;
            while (id != null && steps++ < 12)
            {
                if (id == rootId)
                {
                    return true;
                }
                LandscapeSuite.Data.Category cat;
                if (!_catById.TryGetValue(id, out cat) || cat == null)
                {
                    return false;
                }
                id = cat.ParentId;
            }
            return false;
        }

        /// <summary>
        /// Opens the library window for the item's root category and brings the item up in it.
        /// Errors from the lookup are logged, not thrown.
        /// </summary>
        internal void ShowInLibrary(LandscapeSuite.Data.BlockDef d)
        {
            try
            {
                if (d == null)
                {
                    return;
                }
                // An empty root Id means the item's category leads to no root in this database.
                // The user is told, and no window is opened.
                string rootId = RootIdOfCategory(d.CategoryId);
                if (string.IsNullOrEmpty(rootId))
                {
                    Log("library › that item's library is not in this database.");
                    return;
                }
                ShowLibraryRoot(rootId);
                LibraryFinderWindow win;
                // The item is shown only if a window for that root is loaded after
                // ShowLibraryRoot. Otherwise nothing more happens.
                if (_libWins.TryGetValue(rootId, out win) && win != null && win.IsLoaded)
                {
                    bool exists = false;
                    // A failed existence check counts as "not in the library", so the user sees
                    // the own-copy message rather than an error.
                    try
                    {
                        exists = LandscapeSuite.Data.Db.BlockIdExists(d.Id);
                    }
                    catch
                    {
                    }
                    if (exists)
                    {
                        win.ShowItem(d.Id);
                    }
                    else
                    {
                        Log("library › " + d.Name + " is this project's own copy — the library no longer has it.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log("library › " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the standard window at chapter 0 with no layer.
        /// </summary>
        internal void ShowLayers()
        {
            ShowStandard(0, null);
        }

        internal void ShowStandard(int chapter, string layer)
        {
            ShowStandard(chapter, layer, false);
        }

        /// <summary>
        /// Opens the standard window as a modal dialog at the given chapter and layer. If import is
        /// true, it asks for an import to start when the window is shown. The window gets a
        /// callback that refreshes the library, and any failure in that refresh is ignored.
        /// </summary>
        internal void ShowStandard(int chapter, string layer, bool import)
        {
            try
            {
                StandardWindow window = new StandardWindow(new Action(delegate()
                {
                    try
                    {
                        EnsureLibraryFresh();
                    }
                    catch
                    {
                    }
                    return;
                } ));
                // OpenOn and ImportWhenShown are called before ShowDialog, because ShowDialog
                // blocks until the window closes.
                window.OpenOn(chapter, layer);
                if (import)
                {
                    window.ImportWhenShown();
                }
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                // A failure to open is recorded with Fault.Note and also logged for the user.
                Fault.Note("SuitePalette — The Standard did not open", ex);
                Log("standard › " + ex.Message);
            }
        }

        /// <summary>
        /// Runs once. It hooks every document that is open now, each document created later, and
        /// removes documents from the hooked set as they are destroyed.
        /// </summary>
        private void HookHealthAfterAct()
        {
            if (_healthActInstalled)
            {
                return;
            }
            // The flag is set before the try, so a failed install is noted once and not tried
            // again.
            _healthActInstalled = true;
            try
            {
                DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                docs.DocumentCreated += new DocumentCollectionEventHandler(delegate(object s, DocumentCollectionEventArgs e)
                {
                    HealthActHook(e.Document);
                    return;
                });
                docs.DocumentToBeDestroyed += new DocumentCollectionEventHandler(delegate(object s, DocumentCollectionEventArgs e)
                {
                    // Removing the document on destroy keeps the set from holding closed
                    // documents.
                    _healthActHooked.Remove(e.Document);
                    return;
                });
                foreach (Autodesk.AutoCAD.ApplicationServices.Document doc in docs)
                {
                    HealthActHook(doc);
                }
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.HookHealthAfterAct — Health does not follow the suite's acts", ex);
            }
        }

        /// <summary>
        /// Subscribes to CommandEnded on a document once. The Add call returns false for a document
        /// already in the set, so it is never subscribed twice. When one of the suite's own
        /// commands ends and the health view exists, a health refresh is asked for.
        /// </summary>
        private void HealthActHook(Autodesk.AutoCAD.ApplicationServices.Document d)
        {
            if (d == null || !_healthActHooked.Add(d))
            {
                return;
            }
            try
            {
                d.CommandEnded += new CommandEventHandler(delegate(object s, CommandEventArgs e)
                {
                    try
                    {
                        // Any exception in the handler is ignored, so a health failure cannot
                        // disturb the command that just ended.
                        if (_health != null && Quiescence.Ours(e.GlobalCommandName))
                        {
                            HealthLiveAfterAct();
                        }
                    }
                    catch
                    {
                    }
                    return;
                });
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.HealthActHook", ex);
            }
        }

        /// <summary>
        /// Schedules one health refresh for the next AutoCAD idle. _healthActOwed merges several
        /// requests into one pending handler. The handler puts the refresh off again while AutoCAD
        /// is busy or a suite run is going on. It does nothing while RedoGuard holds or no project
        /// is current.
        /// </summary>
        private void HealthLiveAfterAct()
        {
            if (_health == null || _healthActOwed)
            {
                return;
            }
            _healthActOwed = true;
            // The handler is set to null first so that the delegate can refer to itself and
            // unsubscribe, which makes it run once per idle request.
            EventHandler tick = null;
            tick = new EventHandler(delegate(object sender, EventArgs args)
            {
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= tick;
                }
                catch
                {
                }
                // The flag is cleared before any other work, so the call on the re-arm path passes
                // the guard at the top and subscribes again.
                _healthActOwed = false;
                try
                {
                    if (Quiescence.Busy() || Quiescence.SuiteRunOn())
                    {
                        // Busy or mid-run: the same refresh is asked for again on a later idle,
                        // not dropped.
                        HealthLiveAfterAct();
                        return;
                    }
                    if (RedoGuard.Holds() || _health == null)
                    {
                        return;
                    }
                    LandscapeSuite.Data.Project project = LandscapeSuite.Data.Db.GetCurrentProject();
                    if (project == null)
                    {
                        return;
                    }
                    // Problems are recollected inside the Defer scope. Painting happens after the
                    // scope has been disposed.
                    using (HealthLive.Defer())
                    {
                        _problems = RecollectDrawingFamilies(project, true);
                    }
                    PaintHealth(project, _problems);
                }
                catch (Exception ex)
                {
                    Fault.Note("SuitePalette.HealthLiveAfterAct", ex);
                }
            });
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += tick;
            }
            catch
            {
                // If subscribing to Idle fails, the flag is reset so that a later command can try
                // again.
                _healthActOwed = false;
            }
        }

        /// <summary>
        /// Opens the project health window and moves it to the given landing.
        /// </summary>
        internal void ShowHealthAt(LandscapeSuite.Core.HealthLanding at)
        {
            ProjectHealthWindow.ShowAndLand(this, at);
        }

        /// <summary>
        /// Runs a health act (inner) in the drawing at path, opening the drawing if needed. True
        /// means the act was set to run once the drawing is open and active, not that it has run.
        /// False means nothing was started, and the reason is shown with Flash.
        /// </summary>
        private bool DoorOpenThen(string path, string inner)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(inner))
            {
                return false;
            }
            string file = System.IO.Path.GetFileName(path);
            // These prefixes mark acts that only look at the drawing. They may open it read-only,
            // and the messages say "look at it there" instead of "do it there".
            bool look = inner.StartsWith("dshow:", StringComparison.Ordinal)
                || inner.StartsWith("inarray:", StringComparison.Ordinal)
                || inner.StartsWith("inblock:", StringComparison.Ordinal)
                || inner.StartsWith("hlbad:", StringComparison.Ordinal)
                || inner.StartsWith("carpark:show:", StringComparison.Ordinal)
                || inner.StartsWith("paper:", StringComparison.Ordinal)
                || inner.StartsWith("paperrow:show|", StringComparison.Ordinal);
            Autodesk.AutoCAD.ApplicationServices.Document open = LandscapeSuite.Core.DrawingFactsReader.OpenDocFor(path);
            DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            // If the drawing is already open, it is made active and the act runs through
            // WhenOpenAndActive with 10. There is no read-only check and no delta-map refresh on
            // this path.
            if (open != null)
            {
                if ((object)docs.MdiActiveDocument != (object)open)
                {
                    docs.MdiActiveDocument = open;
                }
                WhenOpenAndActive(path, 10, new Action<Autodesk.AutoCAD.ApplicationServices.Document>(
                    delegate(Autodesk.AutoCAD.ApplicationServices.Document doc)
                    {
                        RunInner(inner);
                    }));
                return true;
            }
            if (!System.IO.File.Exists(path))
            {
                Flash(file + " is missing — the file is not where the list says.");
                return false;
            }
            bool readOnly;
            try
            {
                // A drawing held by another AutoCAD is not opened. If the lock cannot be checked
                // at all, it is not opened either.
                if (SafeDwg.HeldElsewhere(path))
                {
                    Flash(file + " is open in another AutoCAD — " + (look ? "look at it there" : "do it there")
                        + ", or when it is closed.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Flash("its lock could not be checked (" + ex.Message + ") — not opened.");
                return false;
            }
            readOnly = false;
            try
            {
                // If the attributes cannot be read, readOnly stays false and the open goes ahead
                // as writable.
                readOnly = (System.IO.File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
            }
            catch
            {
            }
            // A drawing that is read-only on disk is opened only for look acts.
            if (readOnly && !look)
            {
                Flash(file + " is read-only on disk — this needs it open for writing.");
                return false;
            }
            try
            {
                // The read-only flag from disk is passed on, so only look acts ever reach this
                // line with it set.
                DocumentCollectionExtension.Open(docs, path, readOnly);
            }
            catch (Exception ex)
            {
                Flash("could not open it: " + ex.Message);
                return false;
            }
            Log("Δ › opened " + file + ".");
            // After a fresh open, the act waits through WhenOpenAndActive with 90 instead of the
            // 10 used for a drawing that was already open. A null document there means the open
            // did not finish.
            WhenOpenAndActive(path, 90, new Action<Autodesk.AutoCAD.ApplicationServices.Document>(
                delegate(Autodesk.AutoCAD.ApplicationServices.Document doc)
                {
                    if (doc == null)
                    {
                        Log("Δ › " + file + " did not open — nothing done.");
                        return;
                    }
                    bool openedReadOnly = false;
                    try
                    {
                        openedReadOnly = doc.IsReadOnly;
                    }
                    catch
                    {
                    }
                    // The open can still come back read-only even when the file attribute was
                    // clear. Acts that change the drawing then stop here.
                    if (openedReadOnly && !look)
                    {
                        Log("Δ › it opened read-only — nothing can be done in it until it is free.");
                        return;
                    }
                    try
                    {
                        // The delta map is rebuilt and _deltaLast is cleared before the act, so
                        // that it works from the newly opened drawing's state.
                        RefreshDeltaMap(true);
                    }
                    catch
                    {
                    }
                    _deltaLast = null;
                    RunInner(inner);
                    return;
                }));
            return true;
        }

        /// <summary>
        /// Sends the act string to the delta-door runner, or else to the project-need click
        /// handler, which reads the string from a TextBlock's Tag. Any failure is recorded with the
        /// act string.
        /// </summary>
        private void RunInner(string inner)
        {
            try
            {
                if (IsDeltaDoor(inner))
                {
                    // A door that ran and is not "dshow:" reloads health with LoadHealth(). Any
                    // other delta door, including one that did not run, calls LoadHealth(false).
                    if (RunDoor(inner) && _health != null && !inner.StartsWith("dshow:", StringComparison.Ordinal))
                    {
                        LoadHealth();
                    }
                    else if (_health != null)
                    {
                        LoadHealth(false);
                    }
                    return;
                }
                PjNeedGo_Click(new TextBlock{ Tag = inner }, null);
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.RunInner — " + inner, ex);
            }
        }

        /// <summary>
        /// Applies one health group's act to every drawing it touches, as a single confirmed batch.
        /// It refuses when a batch is already running or when the group cannot be batched. It
        /// returns false when there is nothing to do or the user says No. Otherwise it sets the
        /// batch command and the prep, act and summary delegates, then returns the result of
        /// BeginBatch.
        /// </summary>
        private bool DoorGroupAll(string groupKey)
        {
            if (_unitBatch != null)
            {
                Flash("a batch is running — Esc stops it after the current drawing.");
                return false;
            }
            if (!HealthPlan.Batches(groupKey))
            {
                Flash("this group's act needs a choice — row by row.");
                return false;
            }
            LandscapeSuite.Data.Project project = LandscapeSuite.Data.Db.GetCurrentProject();
            // The problem list already collected is used if there is one. Otherwise problems are
            // collected only when a project is current.
            ProblemList problems = _problems ?? (project == null ? null : CollectProblems(project, "DoorGroupAll"));
            if (problems == null)
            {
                Flash("nothing to do.");
                return false;
            }
            LandscapeSuite.Core.HealthGroup group = null;
            List<string> waiting;
            List<string> paths;
            List<string> openNow;
            List<string> toOpen;
            string word;
            StringBuilder text;
            List<string> order;
            LandscapeSuite.Core.Problem first;
            // The group is found by key in a plan built with the current holds, so it reflects
            // what is held now.
            foreach (LandscapeSuite.Core.HealthGroup candidate in HealthPlan.Plan(problems.All(), HoldsNow()))
            {
                if (candidate.Key == groupKey)
                {
                    group = candidate;
                    break;
                }
            }
            if (group == null || group.Rows.Count == 0)
            {
                Flash("nothing left in that group.");
                return false;
            }
            Dictionary<string, List<string>> keysOf = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<string>> layoutsOf = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            waiting = new List<string>();
            paths = new List<string>();
            foreach (LandscapeSuite.Core.HealthRow row in group.Rows)
            {
                if (string.IsNullOrEmpty(row.Path))
                {
                    continue;
                }
                string key;
                List<string> keys;
                // Rows waiting for the drawing's unit are kept out of the batch and listed by file
                // name only, each name once.
                if (row.Leg != null && row.Leg.Why == "fix the unit first")
                {
                    string name = System.IO.Path.GetFileName(row.Path);
                    if (!waiting.Contains(name))
                    {
                        waiting.Add(name);
                    }
                }
                else
                {
                    // Paths equal under SamePath share one key, the spelling seen first. So one
                    // drawing reached by two spellings gets one entry in paths and one key list.
                    key = HealthPlan.HasPath(paths, row.Path) ? FindPath(paths, row.Path) : row.Path;
                    if (!HealthPlan.HasPath(paths, row.Path))
                    {
                        paths.Add(row.Path);
                    }
                    if (!keysOf.TryGetValue(key, out keys))
                    {
                        keys = new List<string>();
                        keysOf[key] = keys;
                    }
                    if (!keys.Contains(row.P.Key))
                    {
                        keys.Add(row.P.Key);
                    }
                    // For the plot group, the layout names are collected per drawing from each
                    // line's Door.
                    if (groupKey == "plot" && row.P.Lines != null)
                    {
                        List<string> layouts;
                        if (!layoutsOf.TryGetValue(key, out layouts))
                        {
                            layouts = new List<string>();
                            layoutsOf[key] = layouts;
                        }
                        foreach (LandscapeSuite.Core.ProblemLine line in row.P.Lines)
                        {
                            string door = line == null ? null : line.Door;
                            // The layout is the text after the last '|'. The check needs text on
                            // both sides, so "a|Layout1" gives "Layout1", while "|x" and "a|" give
                            // nothing.
                            int bar = door == null ? -1 : door.LastIndexOf('|');
                            if (bar > 0 && bar < door.Length - 1)
                            {
                                string layout = door.Substring(bar + 1);
                                if (!layouts.Contains(layout))
                                {
                                    layouts.Add(layout);
                                }
                            }
                        }
                    }
                }
            }
            // If every row was waiting or had no path, the message says which of these two cases
            // it is.
            if (paths.Count == 0)
            {
                Flash(waiting.Count > 0
                    ? "every drawing in it waits for its unit — Set the Drawing's Unit first."
                    : "nothing to do.");
                return false;
            }
            openNow = new List<string>();
            toOpen = new List<string>();
            // Drawings already open are listed apart, because the message says they are left open
            // and not saved.
            foreach (string drawing in paths)
            {
                if (LandscapeSuite.Core.DrawingFactsReader.OpenDocFor(drawing) != null)
                {
                    openNow.Add(drawing);
                }
                else
                {
                    toOpen.Add(drawing);
                }
            }
            word = HealthPlan.BatchWord(groupKey, paths.Count);
            text = new StringBuilder();
            text.Append(HealthPlan.ActOf(groupKey)).Append(" — ").Append(paths.Count).Append(" drawing")
             .Append(paths.Count == 1 ? "" : "s").Append("\n\n");
            text.Append("Each drawing is opened in AutoCAD in front of you, ").Append(WhatItDoes(groupKey))
             .Append(" — one Ctrl+Z each — then SAVED and closed, one after another.\n\n");
            foreach (string openPath in openNow)
            {
                text.Append("  · ").Append(System.IO.Path.GetFileName(openPath))
                 .Append("  (open — done and left open, not saved)\n");
            }
            foreach (string closedPath in toOpen)
            {
                text.Append("  · ").Append(System.IO.Path.GetFileName(closedPath))
                 .Append("  (opened, done, saved, closed)\n");
            }
            if (waiting.Count > 0)
            {
                text.Append("\nLeft out, they wait for their unit: ").Append(string.Join(", ", waiting.ToArray())).Append(".\n");
            }
            text.Append("\nEsc stops after the current one. Go ahead?");
            if (MessageBox.Show(text.ToString(), LandscapeSuite.Core.Brand.Product,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }
            // Drawings already open come first in the run, then the ones that must be opened.
            order = new List<string>(openNow);
            order.AddRange(toOpen);
            // For groups other than plot and layer0, the first row's problem picks the command for
            // the whole batch.
            first = group.Rows[0].P;
            switch (groupKey)
            {
            case "plot":
                _batchCommand = "LSPAGESETUP";
                _batchPrep = null;
                // Plot act: sets the page setup on each layout collected for this drawing and
                // returns how many succeeded. A drawing with no layouts stored returns 0.
                _batchAct = new Func<Autodesk.AutoCAD.ApplicationServices.Document, string, int>(
                    delegate(Autodesk.AutoCAD.ApplicationServices.Document doc, string path)
                    {
                        List<string> names;
                        if (!layoutsOf.TryGetValue(FindKey<List<string>>(layoutsOf, path), out names))
                        {
                            return 0;
                        }
                        int done = 0;
                        foreach (string layoutName in names)
                        {
                            if (LandscapeSuite.Drawing.PageSetupAct.Set(layoutName))
                            {
                                done++;
                            }
                        }
                        return done;
                    });
                _batchSay = new Func<int, string>(delegate(int n)
                {
                    return n.ToString() + (n == 1 ? " layout" : " layouts")
                        + " set to the office's plot style table";
                });
                break;
            case "layer0":
                _batchCommand = "LSLAYERPUT";
                _batchPrep = null;
                _batchAct = new Func<Autodesk.AutoCAD.ApplicationServices.Document, string, int>(
                    delegate(Autodesk.AutoCAD.ApplicationServices.Document doc, string path)
                    {
                        // Layer0 act: the count comes from LayerActsUi.Put, and the path is not
                        // used.
                        return LayerActsUi.Put();
                    });
                _batchSay = new Func<int, string>(delegate(int n)
                {
                    return n.ToString() + (n == 1 ? " thing" : " things") + " put on their layer";
                });
                break;
            default:
                _batchCommand = CommandFor(first);
                // Before each drawing, the delta map is rebuilt and _deltaLast is cleared so the
                // fix works from that drawing's state. A failed rebuild is ignored.
                _batchPrep = new Action<string>(delegate(string path)
                {
                    try
                    {
                        RefreshDeltaMap(true);
                    }
                    catch
                    {
                    }
                    _deltaLast = null;
                    return;
                });
                _batchAct = new Func<Autodesk.AutoCAD.ApplicationServices.Document, string, int>(
                    delegate(Autodesk.AutoCAD.ApplicationServices.Document doc, string path)
                    {
                        List<string> rowKeys;
                        // FindKey maps the batch's path back to the stored spelling. An unknown
                        // path gives 0 done.
                        if (!keysOf.TryGetValue(FindKey<List<string>>(keysOf, path), out rowKeys))
                        {
                            return 0;
                        }
                        int done = 0;
                        // All fixes for a drawing run inside one ActLock on that document, which
                        // matches the "one Ctrl+Z each" promised in the message.
                        using (LandscapeSuite.Core.UndoGroup.ActLock(doc))
                        {
                            foreach (string findingKey in rowKeys)
                            {
                                LandscapeSuite.Core.Problem finding = FindingFor(findingKey);
                                LandscapeSuite.Core.DeltaLeg leg = LegOf(finding, path);
                                // A finding counts as done only if its leg in this drawing is open
                                // and fixable and FixOne returns a value of 0 or more.
                                if (finding != null && leg != null && leg.IsOpen && leg.CanFix
                                    && FixOne(finding, doc, false, true) >= 0)
                                {
                                    done++;
                                }
                            }
                        }
                        return done;
                    });
                _batchSay = new Func<int, string>(delegate(int n)
                {
                    return n.ToString() + (n == 1 ? " row" : " rows") + " done";
                });
                break;
            }
            _batchZeroIsNothing = true;
            // Any trailing '…' characters are trimmed from the batch word before it is passed to
            // BeginBatch.
            return BeginBatch(order, word.TrimEnd(new char[] { '…' }));
        }

        /// <summary>
        /// Describes the act for the confirmation message. Keys not listed get a generic phrase.
        /// </summary>
        private static string WhatItDoes(string group)
        {
            switch (group)
            {
            case "layer":
                return "its things moved to the project's layer";
            case "bylayer":
                return "its typed properties set back to ByLayer";
            case "scale":
                return "its symbols reset to an even scale";
            case "borders":
                return "its borders laid again on the outline as it is now";
            case "tagcode":
                return "its tags updated to the schedule's codes";
            case "plot":
                return "each layout set to the office's plot style table";
            case "layer0":
                return "the suite's things on layer 0 put on their layer";
            default:
                return "the group's act done";
            }
        }

        /// <summary>
        /// Returns the entry in the list that SamePath treats as equal to path, or path itself when
        /// there is none.
        /// </summary>
        private static string FindPath(List<string> l, string path)
        {
            foreach (string known in l)
            {
                if (HealthPlan.SamePath(known, path))
                {
                    return known;
                }
            }
            return path;
        }

        /// <summary>
        /// Returns the dictionary key that SamePath treats as equal to path. With no match it
        /// returns path, and a null path becomes "", so the caller's TryGetValue never gets a null
        /// key and throws.
        /// </summary>
        private static string FindKey<T>(Dictionary<string, T> d, string path)
        {
            foreach (string key in d.Keys)
            {
                if (HealthPlan.SamePath(key, path))
                {
                    return key;
                }
            }
            return path ?? "";
        }

        /// <summary>
        /// Writes the project's Issue Record as a UTF-8 text file in the "Issues" export shelf and
        /// returns its full path. It returns null when no project is current or any step fails, and
        /// the reason is flashed. When show is true the file is opened with the shell's default
        /// program, and a failure there is ignored.
        /// </summary>
        internal string WriteIssueRecord(string why, bool show, string issue = null, string sheets = null, string transmittal = null)
        {
            try
            {
                LandscapeSuite.Data.Project project = LandscapeSuite.Data.Db.GetCurrentProject();
                if (project == null)
                {
                    Flash("no project selected.");
                    return null;
                }
                ProblemList problems = _problems ?? CollectProblems(project, "WriteIssueRecord");
                // Plan is called here without the holds argument that DoorGroupAll passes.
                List<HealthGroup> groups = HealthPlan.Plan(problems.All());
                HealthFacts facts = HealthFactsNow(project, 0, 0, problems);
                HealthVerdict verdict = HealthPlan.Verdict(
                    groups,
                    !string.IsNullOrEmpty(facts.Ran),
                    new Func<HealthRow, string>(delegate(HealthRow r)
                    {
                        return HealthPlan.Sentence(r.P, r.Path)
                            + (string.IsNullOrEmpty(r.Path) ? "" : " — in " + HealthPlan.Sheet(r.Path));
                    }));
                List<string[]> mutes = new List<string[]>();
                int healed;
                DateTime now;
                string record;
                string file;
                foreach (MuteEntry mute in ParseMutes())
                {
                    // A mute with no When value is written as an empty string, so each entry is
                    // always a pair.
                    mutes.Add(new string[] { mute.Display, mute.When ?? "" });
                }
                healed = 0;
                try
                {
                    // Healed counts the non-null entries for today. If Read throws, the count
                    // stays at whatever it had reached, often 0, and the record is still written.
                    foreach (AutoFix.Healed heal in AutoFix.Read(DateTime.Today) ?? new List<AutoFix.Healed>())
                    {
                        if (heal != null)
                        {
                            healed++;
                        }
                    }
                }
                catch
                {
                }
                now = DateTime.Now;
                record = IssueRecord.Build(project.Code, project.Name, facts.Rev, now, verdict, groups, mutes, facts.Ran, healed, why, issue, sheets, transmittal);
                string folder = ExportFolder.Shelf("Issues");
                // CreateDirectory does nothing when the folder already exists, so it is safe to
                // call on every write.
                Directory.CreateDirectory(folder);
                file = System.IO.Path.Combine(folder, IssueRecord.FileName(ProjectHomes.Word(project), now));
                // WriteAllText replaces any file that already has the same name.
                // UTF8Encoding(true) puts a byte-order mark at the start.
                System.IO.File.WriteAllText(file, record, new UTF8Encoding(true));
                Flash("Issue Record written → " + System.IO.Path.GetFileName(file));
                if (show)
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file)
                        {
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                    }
                }
                return file;
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.WriteIssueRecord", ex);
                Flash("could not write the Issue Record: " + ex.Message);
                return null;
            }
        }

    }
}
