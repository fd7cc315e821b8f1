using System;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace LandscapeSuite.Drawing
{
    // Right-clicking an area hatch or a plant block offers Open Its Card, Draw More Like This,
    // Assign to…, Change to… and Unassign, rebuilt on the objects the user right-clicked.
    // Some branches appear and vanish with what was clicked.
    public static class HatchContextMenu
    {
        public static Action<string, string> OpenDataSheet;

        private static ContextMenuExtension _hatchMenu, _blockMenu;
        private static bool _registered;
        // What the user right-clicked. The command that runs asks for it back, since
        // SendStringToExecute does not deliver a selection set.
        private static string _doc;
        private static ObjectId[] _ids;
        private static DateTime _at;

        public static void Register()
        {
            // The extensions are added only once per session. Unregister resets the flag, so
            // Register can run again after it.
            if (_registered) return;
            try
            {
                _hatchMenu = BuildMenu(true);
                _blockMenu = BuildMenu(false);
                Application.AddObjectContextMenuExtension(RXClass.GetClass(typeof(Hatch)), _hatchMenu);
                Application.AddObjectContextMenuExtension(RXClass.GetClass(typeof(BlockReference)), _blockMenu);
                // The flag is set only after both extensions are added. A failure part way leaves
                // it false, and Unregister then does nothing.
                _registered = true;
            }
            catch { }
        }

        private static ContextMenuExtension BuildMenu(bool kerbCut)
        {
            var m = new ContextMenuExtension { Title = Core.Brand.Product };
            var root = new MenuItem(Core.Brand.Product);
            try { root.Icon = UI.RibbonIcons.MenuIcon(UI.RibbonIcons.Id.SuiteMark); } catch { }
            var open = new MenuItem("Open Its Card");
            try { open.Icon = UI.RibbonIcons.MenuIcon(UI.RibbonIcons.Id.OpenCard); } catch { }
            open.Click += OnOpenDataSheet;
            root.MenuItems.Add(open);
            AddHealthLook(m, root);
            var draw = new MenuItem("Draw More Like This");
            draw.Click += (s, e) => Hand("LSDRAWMORE");
            root.MenuItems.Add(draw);
            // The kerbCut argument is true for the hatch menu. The border and kerb edit items
            // appear only there.
            if (kerbCut) AddBorder(m, root);
            SiteUse.UsageMenu.AddTo(root, false);
            AddDrawAs(root, kerbCut);
            // The piece branch is added only on the block menu.
            if (!kerbCut) PieceMenu.AddTo(root);
            AddAssign(m, root);
            var set = new MenuItem("Set Out…");
            set.Click += (s, e) => Hand("LSSETOUT");
            root.MenuItems.Add(set);
            if (kerbCut)
            {
                var edit = new MenuItem("Edit This Kerb Cut…");
                edit.Click += (s, e) => Access.KerbCutPlacer.AskEdit();
                root.MenuItems.Add(edit);
                var crossing = new MenuItem("Edit This Crossing…");
                crossing.Click += (s, e) => Access.CrossingPlacer.AskEdit(false);
                root.MenuItems.Add(crossing);
                var kind = new MenuItem("Edit Its Type…");
                kind.Click += (s, e) => Access.CrossingPlacer.AskEdit(true);
                root.MenuItems.Add(kind);
            }
            m.MenuItems.Add(root);
            return m;
        }

        // The health-look branch: hidden unless exactly one object is selected and it has
        // findings to show; its text carries the count.
        internal static void AddHealthLook(ContextMenuExtension m, MenuItem root)
        {
            var look = new MenuItem(Core.HoverWords.HealthLookMenu(0)) { Visible = false };
            look.Click += (s, e) => UI.HoverInfo.HealthLookGo();
            root.MenuItems.Add(look);
            m.Popup += (s, e) =>
            {
                try
                {
                    // The item is hidden first, so any early return or failure leaves it hidden
                    // rather than carrying over a state from an earlier popup.
                    look.Visible = false;
                    // While RedoGuard is armed the popup skips the selection query and leaves the
                    // item hidden.
                    if (Core.RedoGuard.Armed) return;
                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    PromptSelectionResult r = doc.Editor.SelectImplied();
                    // The count is shown for exactly one object only. With zero or several, the
                    // item stays hidden.
                    if (r.Status != PromptStatus.OK || r.Value == null || r.Value.Count != 1) return;
                    int n = UI.HoverInfo.HealthLookCount(r.Value.GetObjectIds()[0]);
                    look.Text = Core.HoverWords.HealthLookMenu(n);
                    look.Visible = n > 0;
                }
                catch { look.Visible = false; }
            };
        }

        // Set what a kerb edging runs along. Shown only on the hatch menu, and only when the
        // selection allows it.
        private static void AddBorder(ContextMenuExtension m, MenuItem root)
        {
            var border = new MenuItem("Border\u2026");
            border.Click += (s, e) => Hand("LSBORDER");
            root.MenuItems.Add(border);
            m.Popup += (s, e) =>
            {
                try
                {
                    MenuFit.Of(Application.DocumentManager.MdiActiveDocument, out bool canBorder, out _);
                    border.Visible = canBorder;
                }
                catch { border.Visible = true; }
            };
        }

        // Draw the selected bed again: as plants from a hatch, as an area from a block.
        private static void AddDrawAs(MenuItem root, bool hatch)
        {
            var item = new MenuItem(hatch ? "Draw This Bed As Plants" : "Draw This Bed As an Area");
            string cmd = hatch ? "LSBEDPLANTS" : "LSBEDAREA";
            item.Click += (s, e) => Hand(cmd);
            root.MenuItems.Add(item);
        }

        private static void AddAssign(ContextMenuExtension m, MenuItem root)
        {
            var assign = new MenuItem("Assign To\u2026");
            try { assign.Icon = UI.RibbonIcons.MenuIcon(UI.RibbonIcons.Id.Assign); } catch { }
            assign.Click += (s, e) => Hand("LSASSIGN");
            root.MenuItems.Add(assign);
            var change = new MenuItem("Change To\u2026");
            try { change.Icon = UI.RibbonIcons.MenuIcon(UI.RibbonIcons.Id.ChangeTo); } catch { }
            change.Click += (s, e) => Hand("LSCHANGETO");
            root.MenuItems.Add(change);
            var un = new MenuItem("Unassign");
            un.Click += (s, e) => Hand("LSUNASSIGN");
            root.MenuItems.Add(un);

            m.Popup += (s, e) =>
            {
                try
                {
                    MenuFit.Of(Application.DocumentManager.MdiActiveDocument, out bool fits, out bool takes);
                    // "Assign" depends on whether the selection can take a card. "Change" and
                    // "Unassign" depend on whether it already has one.
                    assign.Visible = takes;
                    change.Visible = fits;
                    un.Visible = fits;
                }
                catch { assign.Visible = true; change.Visible = true; un.Visible = true; }
            };
        }

        // Remember what was clicked, then run the routed command. The command expects that
        // selection back; if SelectImplied finds nothing, the command falls to its own selection.
        private static void Hand(string cmd)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // The slot is cleared first, so a failed or empty implied selection leaves nothing
                // behind from an earlier click. The command then falls back to its own prompt.
                _ids = null;
                try
                {
                    PromptSelectionResult r = doc.Editor.SelectImplied();
                    if (r.Status == PromptStatus.OK && r.Value != null && r.Value.Count > 0)
                    {
                        _ids = r.Value.GetObjectIds();
                        _doc = doc.Name;
                        _at = DateTime.UtcNow;
                    }
                }
                catch { _ids = null; }
                Core.QueuedCommand.Mark();
                // The trailing space submits the command. A right-click runs between commands, so
                // no cancel prefix is sent here, unlike HandIds.
                doc.SendStringToExecute(cmd + " ", true, false, false);
            }
            catch { }
        }

        // Hand over specific objects to a command: the same slot the right-click path fills,
        // launched after cancelling whatever is running.
        public static void HandIds(Document doc, ObjectId[] ids, string cmd)
        {
            if (doc == null || ids == null || ids.Length == 0 || string.IsNullOrEmpty(cmd)) return;
            _ids = ids;
            _doc = doc.Name;
            _at = DateTime.UtcNow;
            Core.QueuedCommand.Mark();
            // The two Ctrl+C characters cancel any running command before the routed one starts.
            // The leading "_." asks for the global, undefined-safe command name. The trailing
            // space acts as Enter.
            doc.SendStringToExecute("\x0003\x0003_." + cmd + " ", true, false, true);
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
        }

        // The selection a right-click left behind, valid against this document only, and only
        // while it is fresh.
        public static ObjectId[] TakePending(Document doc)
        {
            var ids = _ids; string d = _doc; DateTime at = _at;
            // The slot is cleared on every read, even when the result is rejected. A pending
            // selection is therefore handed out at most once.
            _ids = null;
            // The document name is compared without case. A selection from another drawing is
            // never given to this one.
            if (ids == null || doc == null || !string.Equals(d, doc.Name, StringComparison.OrdinalIgnoreCase)) return null;
            // A selection older than ten seconds is dropped. This keeps a stale right-click from
            // being taken by a later, unrelated run of the same command.
            if ((DateTime.UtcNow - at).TotalSeconds > 10) return null;
            return ids;
        }

        // The card the first suitable picked object shows: a hatch or block by its block id,
        // otherwise a kerb run by its own card.
        public static bool ReadCard(Transaction tr, ObjectId[] ids, out string blockId, out string variantKey, out string picked)
        {
            blockId = null; variantKey = null; picked = null;
            foreach (ObjectId id in ids)
            {
                DBObject o = tr.GetObject(id, OpenMode.ForRead);
                if (HatchPlacer.TryReadBlockId(o, out blockId))
                {
                    try { variantKey = Core.CountEngine.VariantKey(Core.CountEngine.PlacementTags(o)); }
                    catch { }
                    picked = id.Handle.ToString(); return true;
                }
                string blk, vk;
                if (Kerbs.KerbRun.CardOf(tr, o, out blk, out vk))
                {
                    blockId = blk; variantKey = vk;
                    picked = id.Handle.ToString(); return true;
                }
                // A failed TryReadBlockId may have written to blockId. It is reset so that a false
                // return always leaves all three outputs null.
                blockId = null; // probe the rest of the pick
            }
            return false;
        }

        public static void Unregister()
        {
            if (!_registered) return;
            try { Application.RemoveObjectContextMenuExtension(RXClass.GetClass(typeof(Hatch)), _hatchMenu); } catch { }
            try { Application.RemoveObjectContextMenuExtension(RXClass.GetClass(typeof(BlockReference)), _blockMenu); } catch { }
            _registered = false;
        }

        private static void OnOpenDataSheet(object sender, EventArgs e)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // Implied selection is the object the menu was opened on - hatch or plant block.
                _ids = null;
                try
                {
                    PromptSelectionResult r = doc.Editor.SelectImplied();
                    if (r.Status == PromptStatus.OK && r.Value != null && r.Value.Count > 0)
                    {
                        _ids = r.Value.GetObjectIds();
                        _doc = doc.Name;
                        _at = DateTime.UtcNow;
                    }
                }
                catch { _ids = null; }
                Core.QueuedCommand.Mark();
                doc.SendStringToExecute("LSCARD ", true, false, false);
            }
            catch { }
        }
    }

    // Pattern changes on an existing hatch: the pattern is rebuilt on the plane the hatch sits
    // on, and the origin that was there stays there.
    internal static class HatchLook
    {
        // A held working-plane frame for one database. Disposing it restores the previous hold
        // and undoes its UCS flip.
        private sealed class HeldFrame : IDisposable
        {
            public readonly Database Db;
            public readonly double[] Axes;
            private readonly IDisposable _flip;
            private readonly HeldFrame _prev;
            private bool _done;
            public HeldFrame(Database db, double[] axes, IDisposable flip, HeldFrame prev)
            { Db = db; Axes = axes; _flip = flip; _prev = prev; }
            public void Dispose()
            {
                if (_done) return;
                _done = true;
                // Restoring the previous frame before undoing this flip lets the outer hold be
                // seen again as soon as this one ends. The _done flag makes a second Dispose do
                // nothing, so the chain is never unwound twice.
                _held = _prev; // nesting unwinds LIFO: the outer frame comes back exactly as it was
                if (_flip != null) { try { _flip.Dispose(); } catch { } }
            }
        }
        private static HeldFrame _held;

        public static bool SetPattern(Hatch h, string pattern, double scale, double? angleRad)
        {
            return SetPattern(h, null, pattern, scale, angleRad);
        }

        public static bool SetPattern(Hatch h, HatchPatternType? kind, string pattern, double scale, double? angleRad)
        {
            return SetPattern(h, kind, pattern, scale, angleRad, true);
        }

        // fromSite: do the work in the hatch's own plane.
        public static bool SetPattern(Hatch h, HatchPatternType? kind, string pattern, double scale, double? angleRad, bool fromSite)
        {
            if (h == null || string.IsNullOrEmpty(pattern)) return false;
            using (fromSite ? Site(h) : null)
            {
                // Whether a pattern was already present decides two things: whether the origin is
                // kept and whether the angle can be set before the rebuild.
                bool had = HasPattern(h);
                Point2d? o = null;
                if (had) { try { o = h.Origin; } catch { o = null; } }
                // The scale is set before SetHatchPattern, since the pattern is generated at the
                // scale current at that moment. A scale of zero or less leaves the existing one in
                // place.
                if (scale > 0) { try { h.PatternScale = scale; } catch { } }
                if (had && angleRad.HasValue) { try { h.PatternAngle = angleRad.Value; } catch { } }
                HatchPatternType type;
                if (!Build(h, kind, pattern, out type)) return false;
                After(h, scale, angleRad);
                // A pattern the hatch did not carry before is set once more so the angle applies.
                if (!had && angleRad.HasValue && Math.Abs(angleRad.Value) > 1e-12)
                {
                    try { h.SetHatchPattern(type, pattern); } catch { }
                    After(h, scale, angleRad);
                }
                // The origin is put back last, because SetHatchPattern and the scale and angle
                // changes can move it.
                if (o.HasValue) { try { h.Origin = o.Value; } catch { } }
                return true;
            }
        }

        // A hatch without a pattern name takes the angle directly; a patterned one is rebuilt
        // at its own scale with the new angle.
        public static bool SetAngle(Hatch h, double angleRad)
        {
            if (h == null) return false;
            string pattern; HatchPatternType type; double scale;
            try { pattern = h.PatternName; type = h.PatternType; }
            catch { return false; }
            // An empty pattern name has nothing to rebuild. The angle is set directly.
            if (string.IsNullOrEmpty(pattern))
            {
                try { h.PatternAngle = angleRad; return true; }
                catch { return false; }
            }
            // A scale that cannot be read becomes 0, which Rebuild treats as "leave scale
            // unchanged".
            scale = 0; try { scale = h.PatternScale; } catch { scale = 0; }
            return Rebuild(h, type, pattern, scale, angleRad);
        }

        // Rebuild a pattern at its own scale and angle; solid and unnamed fills are left alone.
        public static bool Square(Hatch h)
        {
            if (h == null) return false;
            string pattern; HatchPatternType type; double ang, scale;
            try
            {
                pattern = h.PatternName; type = h.PatternType; ang = h.PatternAngle; scale = h.PatternScale;
            }
            catch { return false; }
            // Unnamed and SOLID fills have no line pattern to realign, so they answer false.
            if (string.IsNullOrEmpty(pattern)
                || string.Equals(pattern, "SOLID", StringComparison.OrdinalIgnoreCase)) return false;
            return Rebuild(h, type, pattern, scale, ang);
        }

        // Re-pattern at the given scale and angle, keeping the origin; a user pattern keeps its
        // spacing and double-hatch. A rebuild that fails answers false.
        private static bool Rebuild(Hatch h, HatchPatternType type, string name, double scale, double ang)
        {
            using (Site(h))
            {
            Point2d oNext;
            try { oNext = h.Origin; } catch { oNext = Point2d.Origin; }
            bool user = type == HatchPatternType.UserDefined;
            double keepSpace = 0; bool keepDouble = false;
            if (user)
            {
                try { keepSpace = h.PatternSpace; } catch { keepSpace = 0; }
                try { keepDouble = h.PatternDouble; } catch { keepDouble = false; }
            }
            Action apply = () =>
            {
                try { h.PatternAngle = ang; } catch { }
                if (user)
                {
                    // A spacing of zero or less is not written back. The rebuild's own default
                    // stays.
                    if (keepSpace > 0) { try { h.PatternSpace = keepSpace; } catch { } }
                    try { h.PatternDouble = keepDouble; } catch { }
                }
                else if (scale > 0) { try { h.PatternScale = scale; } catch { } }
            };
            // The scale and angle are applied both before and after SetHatchPattern. The rebuild
            // uses the values present before it, and they are then reasserted in case it reset
            // them.
            apply();
            // Only named, non-user patterns need their definition available. A user pattern is
            // made of lines and has no file.
            if (!user) Core.JobPatternReach.Ensure(name);
            try { h.SetHatchPattern(type, name); } catch { return false; }
            apply();
            try { h.Origin = oNext; } catch { }
            return true;
            }
        }

        // Re-evaluate the hatch in its own plane.
        public static void Evaluate(Hatch h, bool underEstimate)
        {
            if (h == null) return;
            using (Site(h))
            {
                try { h.EvaluateHatch(underEstimate); }
                catch { }
            }
        }

        // ---- site frame: read/write in the hatch's own plane ------------------
        // Puts the working plane on the hatch's own frame for the duration of the returned
        // scope. A face-up hatch inside an active hold needs no flip.
        public static IDisposable Site(Hatch h)
        {
            if (h == null) return null;
            try
            {
                Database db = h.Database;
                if (db == null) return null;
                double[] hn = new[] { h.Normal.X, h.Normal.Y, h.Normal.Z };
                if (FaceUp(hn))
                {
                    // Any upward normal is snapped to exact +Z, so near-vertical noise does not
                    // give a slightly tilted frame.
                    hn = new[] { 0.0, 0.0, 1.0 };
                    // A face-up hatch inside an active hold on this database already sits in the
                    // held frame. Returning null skips a second UCS flip.
                    if (Held(db)) return null;
                }
                double? tier = SiteFrame.TurnIn(db, hn);
                // When SiteFrame yields no rotation, no frame is set and the caller works in the
                // current UCS. The null passed to using is allowed.
                if (!tier.HasValue) return null;
                // TurnIn yields degrees, while OcsUcs takes radians. For example, 90 becomes π/2,
                // about 1.5708.
                return LayHatch.OcsUcs(db, hn, tier.Value * Math.PI / 180.0);
            }
            catch { return null; }
        }

        // Opens a hold on the database's horizontal working frame, flipping the UCS onto it
        // when needed. A hold already open on the same database answers null.
        public static IDisposable Hold(Database db)
        {
            if (db == null) return null;
            try
            {
                // Holds do not nest on the same database. The inner caller gets null and runs
                // under the outer hold.
                if (_held != null && _held.Db == db) return null;
                Document doc = Application.DocumentManager.GetDocument(db);
                if (doc == null) return null;
                var hn = new[] { 0.0, 0.0, 1.0 };
                double? tier = SiteFrame.TurnIn(db, hn);
                if (!tier.HasValue) return null;
                double[] axes = Axes(LayHatch.OcsMatrix(hn, tier.Value * Math.PI / 180.0));
                IDisposable flip = null;
                if (!Core.HatchSite.SameAxes(Axes(doc.Editor.CurrentUserCoordinateSystem), axes))
                {
                    flip = LayHatch.OcsUcs(db, hn, tier.Value * Math.PI / 180.0);
                }
                // This is checked again after the flip. If the UCS still does not match, any
                // partial flip is undone and no hold is recorded, so Held never reports a frame
                // that is not in force.
                if (!Core.HatchSite.SameAxes(Axes(doc.Editor.CurrentUserCoordinateSystem), axes))
                {
                    if (flip != null) { try { flip.Dispose(); } catch { } }
                    return null;
                }
                // The new frame links to the one it replaces, and Dispose restores that link.
                return _held = new HeldFrame(db, axes, flip, _held);
            }
            catch { return null; }
        }
        private static bool Held(Database db)
        {
            HeldFrame h = _held;
            if (h == null || h.Db != db) return false;
            try
            {
                Document doc = Application.DocumentManager.GetDocument(db);
                // A hold counts only while the editor's UCS still matches it. If something moved
                // the UCS meanwhile, Site sets the frame again.
                return doc != null && Core.HatchSite.SameAxes(Axes(doc.Editor.CurrentUserCoordinateSystem), h.Axes);
            }
            catch { return false; }
        }

        private static bool FaceUp(double[] n)
        {
            // Only a normal within 1e-9 of the Z axis and pointing up counts. A downward normal
            // (0,0,-1) is not face-up and gets its own frame.
            return n != null && Math.Abs(n[0]) <= 1e-9 && Math.Abs(n[1]) <= 1e-9 && n[2] > 0;
        }

        private static double[] Axes(Matrix3d m)
        {
            CoordinateSystem3d c = m.CoordinateSystem3d;
            Vector3d xax = c.Xaxis.GetNormal(), yax = c.Yaxis.GetNormal(), zax = c.Zaxis.GetNormal();
            return new[] { xax.X, xax.Y, xax.Z, yax.X, yax.Y, yax.Z, zax.X, zax.Y, zax.Z };
        }

        // Set the pattern in the asked type, falling back to predefined and then custom.
        private static bool Build(Hatch h, HatchPatternType? first, string pattern, out HatchPatternType kind)
        {
            // With no type given, predefined is tried first.
            kind = first ?? HatchPatternType.PreDefined;
            if (first != HatchPatternType.UserDefined)
            {
                Core.JobPatternReach.Ensure(pattern);
            }
            try
            {
                h.SetHatchPattern(kind, pattern);
                return true;
            }
            catch
            {
                // The fallback order is the asked type, then predefined, then custom. Each type is
                // tried at most once, and kind always holds the type that worked.
                if (kind != HatchPatternType.PreDefined)
                {
                    try { h.SetHatchPattern(HatchPatternType.PreDefined, pattern); kind = HatchPatternType.PreDefined; return true; }
                    catch { }
                }
                // Custom has already failed at this point, so there is nothing left to try.
                if (kind == HatchPatternType.CustomDefined) return false;
                kind = HatchPatternType.CustomDefined;
                try { h.SetHatchPattern(HatchPatternType.CustomDefined, pattern); return true; }
                catch { return false; }
            }
        }

        private static void After(Hatch h, double scale, double? angleRad)
        {
            if (angleRad.HasValue) { try { h.PatternAngle = angleRad.Value; } catch { } }
            // A pattern rebuild can reset the scale; the asked value is applied again.
            if (scale > 0) { try { h.PatternScale = scale; } catch { } }
        }

        private static bool HasPattern(Hatch h)
        {
            try { return !string.IsNullOrEmpty(h.PatternName); } catch { return false; }
        }
    }
}
