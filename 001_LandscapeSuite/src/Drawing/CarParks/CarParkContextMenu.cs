/*
 * Adds a right-click group to AutoCAD polylines and block references and turns each click into a
 * deferred typed command. Ask stores the implied selection, the document name, the time and, for
 * some items, the cursor point in one static Pending slot, then queues the command. BayTypeTyped
 * and SelectTyped claim that slot through TakePending, which accepts it only for the same action
 * and document within ten seconds, and otherwise fall back to prompting. BayTypeTyped groups the
 * picked bays by car park and relays each car park; SelectNow collects a car park's entities, or
 * one row's, sets them as the implied selection and frames them with ZoomTo.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Core;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.UI;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;
using Editor = Autodesk.AutoCAD.EditorInput.Editor;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;


namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>The right-click menu on car park bays: change the bay type of the row, re-lay
    /// its dead ends, open the car park, and select the whole row a bay belongs to.
    ///
    /// A right-click carries no selection through to the command it starts, so the menu
    /// remembers what was picked (and, where asked, the cursor point) until the command
    /// takes it.</summary>
    public static class CarParkContextMenu
    {
        static ContextMenuExtension _menu;      // on a car park piece (the bay menu)
        static ContextMenuExtension _blockMenu; // on a bay that is a block
        /// <summary>
        /// Set only after both menus are registered, so a failure leaves it false and a later call
        /// tries the whole registration again.
        /// </summary>
        static bool _on;

        /// <summary>
        /// Called at startup and again by each command; the _on guard makes repeat calls return at
        /// once, and a failure is only noted, so the typed commands still run.
        /// </summary>
        public static void Ensure()
        {
            if (_on) return;
            try
            {
                _menu = Build(true);
                AcApp.AddObjectContextMenuExtension(
                    Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Polyline)), _menu);
                _blockMenu = Build(false);
                AcApp.AddObjectContextMenuExtension(
                    Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(BlockReference)), _blockMenu);
                _on = true;
            }
            catch (Exception ex)
            {
                Fault.Note("CarParkContextMenu.Ensure — no right-click on car parks (the typed " +
                    "commands still work)", ex);
            }

        }

        /// <summary>
        /// Both menus share bay type, dead ends, screen, no path, open and select row; kerbCut true
        /// adds the kerb cut, crossing, walkway and usage items for polylines, false adds "Not an
        /// Entrance" for blocks.
        /// </summary>
        static ContextMenuExtension Build(bool kerbCut)
        {
            var ext = new ContextMenuExtension { Title = Brand.Product };
            var root = new MenuItem(Brand.Product);   // the brand mark, like every right-click group
            // An icon that fails to load is ignored, so the group still shows without it.
            try { root.Icon = RibbonIcons.MenuIcon(RibbonIcons.Id.SuiteMark); } catch { }

            var type = new MenuItem("Bay Type");
            // Each pair is the label shown and the code sent as Arg; BayTypeTyped maps its typed
            // keywords to these same codes.
            foreach (var pair in new[] { new[] { "Standard", "bay" }, new[] { "Accessible", "acc" },
                                          new[] { "EV", "ev" }, new[] { "Family", "fam" } })
            {
                // The local holds this item's code for its click handler.
                string arg = pair[1];
                var it = new MenuItem(pair[0]);
                it.Click += (s, e) => Ask("type", arg, "LSCARPARKBAYTYPE");
                type.MenuItems.Add(it);
            }
            root.MenuItems.Add(type);

            var relay = new MenuItem("Dead Ends");
            {
                var head = new MenuItem("Turning Head");
                head.Click += (s, e) => Ask("relay", "head", "LSCARPARKRELAY");
                var loop = new MenuItem("Loop");
                loop.Click += (s, e) => Ask("relay", "loop", "LSCARPARKRELAY");
                relay.MenuItems.Add(head);
                relay.MenuItems.Add(loop);
            }
            root.MenuItems.Add(relay);

            var screen = new MenuItem("Needs a Screen");
            // Passing true also records the last cursor point, which the relay can read from
            // Pending.Point.
            screen.Click += (s, e) => Ask("relay", "screen", "LSCARPARKRELAY", true);
            root.MenuItems.Add(screen);

            var nopath = new MenuItem("No Path Here");
            nopath.Click += (s, e) => Ask("relay", "nopath", "LSCARPARKRELAY", true);
            root.MenuItems.Add(nopath);

            var open = new MenuItem("Open the Car Park…");
            // Arg stays empty here; TakePending matches on Act alone.
            open.Click += (s, e) => Ask("open", "", "LSCARPARK");
            root.MenuItems.Add(open);

            // Only the block menu offers this, so it appears only over bays drawn as blocks.
            if (!kerbCut)
            {
                var entr = new MenuItem("Not an Entrance");
                entr.Click += (s, e) => Access.EntrancePlacer.AskRemove();
                root.MenuItems.Add(entr);
            }

            var row = new MenuItem("Select Its Row");
            row.Click += (s, e) => Ask("row", "", "LSCARPARKSELECT");
            root.MenuItems.Add(row);

            if (kerbCut)
            {
                var edit = new MenuItem("Edit This Kerb Cut…");
                edit.Click += (s, e) => Access.KerbCutPlacer.AskEdit();
                root.MenuItems.Add(edit);
                var cross = new MenuItem("Edit This Crossing…");
                cross.Click += (s, e) => Access.CrossingPlacer.AskEdit(false);
                root.MenuItems.Add(cross);
                var ctype = new MenuItem("Edit Its Type…");
                ctype.Click += (s, e) => Access.CrossingPlacer.AskEdit(true);
                root.MenuItems.Add(ctype);
                var wk = new MenuItem("Walkway");
                foreach (var p in new[] { new[] { "Edit This Walkway…", "own" },
                                           new[] { "Edit Its Type…", "type" },
                                           new[] { "Add Passing Place", "passing" },
                                           new[] { "Levels…", "level" },
                                           new[] { "Cut a Refuge Here…", "refuge" },
                                           new[] { "Re-Lay From Its Line", "relay" },
                                           new[] { "Remove Walkway…", "remove" } })
                {
                    string act = p[1];
                    var it = new MenuItem(p[0]);
                    it.Click += (s, e) => Walkways.WalkwayEdit.Ask(act);
                    wk.MenuItems.Add(it);
                }
                root.MenuItems.Add(wk);
                // The usage items join the polyline menu only.
                SiteUse.UsageMenu.AddTo(root, true);
            }

            ext.MenuItems.Add(root);
            return ext;
        }

        /// <summary>What the right-click was over, the choice made, and the moment — it is
        /// only taken within ten seconds.</summary>
        public sealed class Pending
        {
            /// <summary>
            /// CarParkId starts empty; TakePending fills it from the first picked object that
            /// carries a car park id.
            /// </summary>
            public string Act = "", Arg = "", CarParkId = "", Doc = "";
            public ObjectId[] Ids = new ObjectId[0];
            public DateTime At;
            public Point3d? Point;     // the right-click point
        }
        /// <summary>
        /// A single slot: a newer click replaces an unclaimed one, and TakePending clears it once
        /// the action matches.
        /// </summary>
        static Pending _p;

        /// <summary>
        /// Every failure is swallowed, so a click that goes wrong simply starts no command.
        /// </summary>
        static void Ask(string act, string arg, string command, bool withPoint = false)
        {
            try
            {
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // What the cursor was over — a right-click carries no selection.
                ObjectId[] ids;
                try
                {
                    // A non-OK status or a throw yields no ids, and TakePending then reports that
                    // nothing of a car park was picked.
                    PromptSelectionResult psr = doc.Editor.SelectImplied();
                    ids = psr.Status == PromptStatus.OK && psr.Value != null
                        ? psr.Value.GetObjectIds() : new ObjectId[0];
                }
                catch { ids = new ObjectId[0]; }
                _p = new Pending { Act = act, Arg = arg, Ids = ids, Doc = doc.Name, At = DateTime.UtcNow };
                // Point is set only when LastCursor returns true; otherwise it stays null.
                if (withPoint && DoubleClickHook.LastCursor(out Point3d where, 30000))
                    _p.Point = where;
                QueuedCommand.Mark();
                // The two Ctrl+C characters cancel any running command, "_." asks for the global,
                // undefined-proof command name, and the trailing space ends the command line like
                // Enter.
                doc.SendStringToExecute("\x03\x03_." + command + " ", true, false, false);
            }
            catch { }
        }

        /// <summary>The car park the right-click meant, or null with a line saying so — nothing
        /// was picked, or it is not part of one.</summary>
        public static Pending TakePending(Document doc, string act)
        {
            // The slot is cleared as soon as the action matches, even if the document or age check
            // then fails, so a stale pick is never used twice. Example: clicked at 12:00:00 and
            // run at 12:00:11 gives 11 seconds, over 10, so null is returned.
            Pending p = _p;
            // A different action leaves the slot for the command it belongs to.
            if (p == null || doc == null || p.Act != act) return null;
            _p = null;
            if (!string.Equals(p.Doc, doc.Name, StringComparison.OrdinalIgnoreCase)
                || (DateTime.UtcNow - p.At).TotalSeconds > 10) return null;
            // The id comes from the car park tag, or failing that from a walkway's tag; the loop
            // stops at the first object that yields one.
            if (string.IsNullOrEmpty(p.CarParkId))
            {
                try
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in p.Ids)
                        {
                            if (id.IsNull || id.IsErased) continue;
                            DBObject o = tr.GetObject(id, OpenMode.ForRead);
                            string cif = CarParkRelay.IdOf(o);
                            if (cif.Length == 0)
                            {
                                Walkways.WalkwayIdentity.Tag wwc = Walkways.WalkwayIdentity.Read(o);
                                if (wwc != null) cif = wwc.CarParkId ?? "";
                            }
                            if (cif.Length > 0)
                            {
                                p.CarParkId = cif;
                                break;
                            }
                        }
                        tr.Commit();
                    }
                }
                catch (Exception ex) { Fault.Note("CarParkContextMenu.TakePending", ex); }
            }
            // A pending pick that resolves to no car park prints this line and returns null, so
            // the caller goes on to its own prompt.
            if (string.IsNullOrEmpty(p.CarParkId))
            {
                try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " that is not part of a car park."); }
                catch { }
                return null;
            }
            return p;
        }

        /// <summary>Change the type of the bays picked from the right-click, or of bays chosen
        /// by selection and a typed keyword; each row is re-arranged.</summary>
        public static void BayTypeTyped()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // Deferred from boot — see CarParkGrips.
            CarParkGrips.Ensure();
            Ensure();
            if (DrawingLock.Refuse("LSCARPARKBAYTYPE")) return;
            Editor ed = doc.Editor;
            // A claimed right-click supplies both the bays and the type code; otherwise both are
            // asked for.
            Pending pend = TakePending(doc, "type");
            ObjectId[] ids;
            string arg;
            if (pend != null)
            {
                ids = pend.Ids;
                arg = pend.Arg;
            }
            else
            {
                var selOpts = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect the bays to change: "
                };
                PromptSelectionResult selRes = ed.GetSelection(selOpts);
                if (selRes.Status != PromptStatus.OK) return;
                ids = selRes.Value.GetObjectIds();
                var keys = new PromptKeywordOptions("\nBay type [Standard/Accessible/EV/Family]: ")
                {
                    AppendKeywordsToMessage = false
                };
                foreach (string k in new[] { "Standard", "Accessible", "EV", "Family" })
                    keys.Keywords.Add(k);
                keys.AllowNone = false;
                PromptResult bt = ed.GetKeywords(keys);
                if (bt.Status != PromptStatus.OK) return;
                // Standard, the only keyword left, falls through to the "bay" code.
                arg = bt.StringResult == "Accessible" ? "acc"
                    : bt.StringResult == "EV" ? "ev"
                    : bt.StringResult == "Family" ? "fam" : "bay";
            }
            // Bay ids grouped by car park, without repeats, in the order picked. Example: two
            // pieces of bay B3 and one of B7 in car park K give K mapped to [B3, B7]; objects with
            // no bay id are skipped.
            var rows = new Dictionary<string, List<string>>();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    if (id.IsNull || id.IsErased) continue;
                    CarParkIdentity.Tag cif = CarParkIdentity.Read(tr.GetObject(id, OpenMode.ForRead));
                    if (cif == null || string.IsNullOrEmpty(cif.BayId)) continue;
                    if (!rows.TryGetValue(cif.CarParkId, out List<string> bays))
                        rows[cif.CarParkId] = bays = new List<string>();
                    if (!bays.Contains(cif.BayId)) bays.Add(cif.BayId);
                }
                tr.Commit();
            }
            if (rows.Count == 0)
            {
                ed.WriteMessage("\n" + Brand.LinePrefix + " no car park bay in the selection — click "
                    + "inside a bay, or window several.");
                return;
            }
            // The bays are gathered per car park before any change is made.
            foreach (var kv in rows)
            {
                List<string> bays = kv.Value;
                // Each car park gets one change whose edits set the new type on each of its bays
                // and whose ClearApplied lists those same bays, then RelayNow re-lays that car
                // park.
                string ty = arg;
                var ch = new CarParkChange
                {
                    Edits = e =>
                    {
                        foreach (string bid in bays) e.BayTypes[bid] = ty;
                    },
                    ClearApplied = bays
                };
                // The message joins the bay ids, then the type word with any "the " removed.
                CarParkRelay.RelayNow(kv.Key, ch,
                    string.Join(", ", bays) + " made " + CarParkLive.Word(arg).Replace("the ", "")
                    + ", the row re-arranged");
            }
        }

        /// <summary>Select the whole row the bay was drawn in — deferred, since picking the car
        /// park may open a dialog.</summary>
        public static void SelectTyped()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // Deferred from boot — see CarParkGrips.
            CarParkGrips.Ensure();
            Ensure();
            // A right-click narrows the selection to the picked bay's row; the typed path picks a
            // car park and passes no ids, selecting all of it. An empty id from PickCarPark means
            // nothing was chosen.
            Pending pend = TakePending(doc, "row");
            if (pend != null) SelectNow(doc, pend.CarParkId, pend.Ids);
            else
            {
                string id = CarParkRelay.PickCarPark(doc);
                if (id.Length > 0) SelectNow(doc, id, null);
            }
        }

        // Select a car park from the viewer — run as the LSCARPARKSELECT command on the
        // active document.
        public static void ShowAct(string id)
        {
            // With no picked ids, the whole car park is selected.
            ActCommands.Run("LSCARPARKSELECT", () =>
            {
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc != null) SelectNow(doc, id, null);
            });
        }

        /// <summary>Select a car park's whole row from its id — the deferred caller picks the row,
        /// a bay of it, or a piece of it.</summary>
        public static void SelectNow(Document doc, string id, ObjectId[] picked)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            var parts = new List<ObjectId>();
            string info = "";
            Extents3d box = new Extents3d();
            bool any = false;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                CarParkRecord rec = CarParkRecord.Read(db, tr, id);
                // A car park with no record in this drawing selects nothing.
                if (rec == null) { tr.Commit(); ed.WriteMessage("\n" + Brand.LinePrefix + " this car park has no record in this drawing."); return; }
                // Missing edits count as empty, so no rows exist and any pick ends in the "not in
                // a row" message below.
                CarParkEdits ed2 = CarParkRelay.ReadEdits(db, tr, id) ?? new CarParkEdits();
                // A bay picked by hand narrows the selection to that one row; without a pick
                // the whole car park is selected.
                HashSet<string> oneRow = null;
                // The first picked bay that belongs to this car park and appears in one of its
                // rows decides the row; later picks are ignored.
                if (picked != null)
                {
                    foreach (ObjectId pid in picked)
                    {
                        if (pid.IsNull || pid.IsErased) continue;
                        CarParkIdentity.Tag c2 = CarParkIdentity.Read(
                            tr.GetObject(pid, OpenMode.ForRead));
                        if (c2 == null || c2.CarParkId != id || string.IsNullOrEmpty(c2.BayId)) continue;
                        foreach (var rowKv in ed2.Rows)
                            if (rowKv.Value.Contains(c2.BayId))
                            {
                                oneRow = new HashSet<string>(rowKv.Value);
                                info = rowKv.Key + " of " + rec.Name + " · " + rowKv.Value.Count
                                    + " bays";
                                break;
                            }
                        if (oneRow != null) break;
                    }
                }
                // A pick that matches no row stops here instead of widening to the whole car park.
                if (picked != null && oneRow == null)
                {
                    tr.Commit();
                    ed.WriteMessage("\n" + Brand.LinePrefix
                        + " pick a bay of the row (click inside it) — that piece is not in a row.");
                    return;
                }
                // A copy, so adding the frame and extras leaves the record's list unchanged.
                var handles = new List<string>(rec.Handles);
                if (oneRow == null)
                {
                    // The frame and the things added by hand go with the whole car park.
                    handles.Add(rec.FrameHandle);
                    handles.AddRange(ed2.Extra);
                    // The count is the sum of the four bay type totals on the record.
                    info = rec.Name + " · " + (rec.Std + rec.Acc + rec.Ev + rec.Fam) + " bays";
                }
                foreach (string h2 in handles)
                {
                    // Handles that no longer resolve, or whose objects are erased, are skipped.
                    ObjectId x = CarParkRelay.IdOfHandle(db, h2);
                    if (x.IsNull || x.IsErased) continue;
                    Entity e = tr.GetObject(x, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    // In one-row mode only entities whose bay tag is in that row are kept; the
                    // frame and extras were never added.
                    if (oneRow != null)
                    {
                        CarParkIdentity.Tag tb = CarParkIdentity.Read(e);
                        if (tb == null || !oneRow.Contains(tb.BayId)) continue;
                    }
                    parts.Add(x);
                    Polyline pl = e as Polyline;
                    // Only the polyline's vertices count toward the box.
                    if (pl != null)
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                        {
                            Point3d p = pl.GetPoint3dAt(i);
                            // The first point starts the box; any records whether one has been set
                            // yet.
                            if (!any) { box = new Extents3d(p, p); any = true; }
                            else box.AddPoint(p);
                        }
                    BlockReference bbb = e as BlockReference;
                    if (bbb != null)
                    {
                        // A bay drawn as a block adds the corners of its quad.
                        CarParkIdentity.Tag tg = CarParkIdentity.Read(bbb);
                        // The block's quad is read at scale 1.0, flipped when its tag says so, and
                        // placed at the block's own Z.
                        List<LayPt> q = CarParkBayBlock.QuadOf(tr, bbb, 1.0, tg != null && tg.Flip);
                        if (q != null)
                            foreach (LayPt pt in q)
                            {
                                Point3d p = new Point3d(pt.X, pt.Y, bbb.Position.Z);
                                if (!any) { box = new Extents3d(p, p); any = true; }
                                else box.AddPoint(p);
                            }
                    }
                }
                tr.Commit();
            }
            // Only when no handle resolves to a live entity does nothing get selected.
            if (parts.Count == 0) { ed.WriteMessage("\n" + Brand.LinePrefix + " nothing of it is left in the drawing."); return; }
            // If setting the selection fails, the zoom and message still follow.
            try { ed.SetImpliedSelection(parts.ToArray()); }
            catch (Exception ex) { Fault.Note("CarParkContextMenu — the selection was not set", ex); }
            // Zooms only when some polyline vertex or block quad corner was gathered.
            if (any) ZoomTo(ed, box);
            ed.WriteMessage("\n" + Brand.LinePrefix + " selected: " + info + ".");
        }

        /// <summary>Frame a box of the drawing in the current view.</summary>
        internal static void ZoomTo(Editor ed, Extents3d box)
        {
            try
            {
                using (ViewTableRecord v = ed.GetCurrentView())
                {
                    // This composition maps display coordinates to world, built from the view's
                    // direction, target and twist; its inverse takes the box corners into the view
                    // plane.
                    Matrix3d wcs = Matrix3d.Rotation(-v.ViewTwist, v.ViewDirection, v.Target)
                        * Matrix3d.Displacement(v.Target - Point3d.Origin)
                        * Matrix3d.PlaneToWorld(v.ViewDirection);
                    Matrix3d inv = wcs.Inverse();
                    Point3d lo = box.MinPoint.TransformBy(inv), hi = box.MaxPoint.TransformBy(inv);
                    // Width and height come from the two transformed corners of the box.
                    double w = Math.Abs(hi.X - lo.X), h = Math.Abs(hi.Y - lo.Y);
                    // A box with no width or no height, such as a single point, leaves the view as
                    // it was.
                    if (w < 1e-9 || h < 1e-9) return;   // nothing with a size to frame
                    v.CenterPoint = new Point2d((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2);
                    // Example: a row 40 wide and 10 high gives a view 48 by 12 centred on it.
                    v.Width = w * 1.2;                   // a little air round the row, no more
                    v.Height = h * 1.2;
                    ed.SetCurrentView(v);
                }
            }
            catch (Exception ex) { Fault.Note("CarParkContextMenu — the car park was not brought in view", ex); }
        }
    }
}
