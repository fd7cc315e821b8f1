/*
 * Turns left-button mouse messages in the AutoCAD window into plan actions, using cursor data that
 * a point monitor records between messages. Install registers one filter and keeps that monitor
 * attached to the active document's editor. The monitor writes the world point, raw point, screen
 * position and tick into static fields, and the filter reads them. Single down/up clicks are
 * offered to OnSingleClick, then to OnSingleClickComments, and a taken down also eats its matching
 * up. A double-click on exactly one preselected entity either reopens a registered tile frame
 * through OnTileFrame or, for an entity with an LS_PLANT id or a kerb run, passes that entity or
 * the smallest matching hatch under the cursor to the LSCARD command.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Registered as a message filter only by Install, so it sees messages before they are
    /// dispatched to their window.
    /// </summary>
    public class DoubleClickHook : IMessageFilter
    {
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;

        /// <summary>
        /// Non-null once Install has run, which keeps a second call from registering a second
        /// filter.
        /// </summary>
        private static DoubleClickHook _instance;
        private static Point3d _lastWorld;
        /// <summary>
        /// Starts far in the past so clicks before any cursor movement count as stale, e.g.
        /// TickCount 5000 gives an age of 105000 ms, well over the 600 ms limit.
        /// </summary>
        private static int _lastTick = -100000;

        public static System.Func<Point3d, bool> OnSingleClick;
        // asked about a single click (maintenance comments) when OnSingleClick
        // did not take it
        public static System.Func<Point3d, bool> OnSingleClickComments;

        /// <summary>Drawn tile frames with their extents, keyed by entity id.
        /// A double-click on a frame reopens the tile.</summary>
        public static readonly System.Collections.Generic.Dictionary<ObjectId, Extents3d> TileFrames =
            new System.Collections.Generic.Dictionary<ObjectId, Extents3d>();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsChild(IntPtr parent, IntPtr child);
        /// <summary>
        /// Raw point handed to the single-click hooks, and the screen position at that same monitor
        /// event.
        /// </summary>
        private static Point3d _lastRaw;
        private static Point _lastScreen;
        /// <summary>
        /// Set when a down-click was consumed, so that only its own up-click is eaten.
        /// </summary>
        private static bool _eatUp;
        /// <summary>
        /// Editor currently feeding the monitor; while null, single clicks pass through and
        /// LastCursor reports false.
        /// </summary>
        private static Editor _monited;
        public static System.Action<string, string> OnOpenCard;
        public static System.Action<ObjectId> OnTileFrame;
        /// <summary>After every primary click: the plan view pulls its
        /// maintenance hook ring back onto the cursor station then.</summary>
        public static System.Action OnMouseUp;

        public static void Install()
        {
            if (_instance != null) return;
            _instance = new DoubleClickHook();
            try { System.Windows.Forms.Application.AddMessageFilter(_instance); } catch { }
            try
            {
                // Re-attaches on every activation so the recorded cursor always comes from the
                // active document.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated +=
                    (s, e) => Attach(e.Document);
                Attach(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
            }
            catch { }
        }

        // every cursor move updates the watched point — a double-click almost
        // always arrives with fresh position data, so the last one is enough
        private static void Attach(Document doc)
        {
            try
            {
                // The previous editor is detached first, so only one editor writes to the shared
                // fields.
                if (_monited != null) { try { _monited.PointMonitor -= OnPointMonitor; } catch { } _monited = null; }
                if (doc == null) return;
                _monited = doc.Editor;
                _monited.PointMonitor += OnPointMonitor;
            }
            catch { }
        }

        /// <summary>Latest cursor world position if it is recent.</summary>
        public static bool LastCursor(out Point3d p, int maxAgeMs)
        {
            // p is filled even when false is returned. With a last event 250 ms ago, maxAgeMs 500
            // gives true, and unchecked subtraction keeps the age correct across a TickCount wrap.
            p = _lastWorld;
            if (_monited == null) return false;
            return unchecked(Environment.TickCount - _lastTick) <= maxAgeMs;
        }

        private static void OnPointMonitor(object s, PointMonitorEventArgs e)
        {
            // Separate try blocks, so a failure reading the computed point still lets the raw and
            // screen positions update.
            try { _lastWorld = e.Context.ComputedPoint; _lastTick = Environment.TickCount; } catch { }
            try { _lastRaw = e.Context.RawPoint; _lastScreen = Cursor.Position; } catch { }
        }

        // down/up clicks taken by the single-click or comments hook are eaten,
        // so the editor never starts a pick under them
        private static bool SingleClick(ref Message m)
        {
            // a primary click only: mouse up is eaten only when its own
            // down-click was handled here, so no stray and no dangling pair
            if (m.Msg == WM_LBUTTONUP)
            {
                if (!_eatUp) return false;
                _eatUp = false;
                return true;
            }
            // A new down clears any leftover flag, so an up is never eaten for an earlier click.
            _eatUp = false;

            var cb = OnSingleClick;
            var cbComments = OnSingleClickComments;
            if ((cb == null && cbComments == null) || _monited == null) return false;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // While a command runs, clicks belong to that command.
                if (doc == null || !string.IsNullOrEmpty(doc.CommandInProgress)) return false;
                var acad = doc.Window.Handle;
                // Only messages for the document window or one of its child windows are
                // considered.
                if (m.HWnd != acad && !IsChild(acad, m.HWnd)) return false;
                // pan / zoom drags move the screen point
                var now = Cursor.Position;
                // A move of more than 2 pixels counts as a drag, e.g. from (400,300) to (403,300)
                // gives 3 and the click passes through.
                if (Math.Abs(now.X - _lastScreen.X) > 2 || Math.Abs(now.Y - _lastScreen.Y) > 2) return false;
                // The comments hook is asked only when the first hook is missing or declined the
                // click.
                bool ok = cb != null && cb(_lastRaw);
                if (!ok && cbComments != null) ok = cbComments(_lastRaw);
                if (!ok) return false;
                _eatUp = true;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returning true removes the message, so AutoCAD never sees it.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            // zero cost without consumers
            if (m.Msg == WM_LBUTTONUP && OnMouseUp != null)
                try { OnMouseUp(); } catch { }
            // Down and up are fully decided by SingleClick, and OnMouseUp has already run for
            // every up, eaten or not.
            if (m.Msg == WM_LBUTTONDOWN || m.Msg == WM_LBUTTONUP)
                return SingleClick(ref m);
            if (m.Msg != WM_LBUTTONDBLCLK) return false;
            try
            {
                // prevent stale clicks from triggering (>600ms old)
                if (unchecked(Environment.TickCount - _lastTick) > 600) return false;

                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                // do not interfere with an active command
                if (!string.IsNullOrEmpty(doc.CommandInProgress)) return false;

                ObjectId[] ids;
                // Acts only when the preselection was read and holds exactly one entity.
                if (PickFirst.ReadImplied(doc, out ids, true) != PickFirst.Gate.Read || ids == null || ids.Length != 1)
                    return false;

                // a frame of a drawn count tile reopens the tile.
                // A click off the frame never opens it.
                {
                    var tileId = ids[0];
                    Extents3d fe;
                    if (OnTileFrame != null && TileFrames.TryGetValue(tileId, out fe))
                    {
                        // Erased frames are dropped from the dictionary only when they are next
                        // double-clicked.
                        if (tileId.IsErased) { TileFrames.Remove(tileId); return false; }
                        double fw = fe.MaxPoint.X - fe.MinPoint.X, fh = fe.MaxPoint.Y - fe.MinPoint.Y;
                        // The tolerance band is 15% of the larger side: for a 100×40 frame, band
                        // 15 accepts X from MinX−15 to MaxX+15.
                        double bandF = Math.Max(fw, fh) * 0.15;
                        var cf = _lastWorld;
                        if (cf.X < fe.MinPoint.X - bandF || cf.X > fe.MaxPoint.X + bandF ||
                            cf.Y < fe.MinPoint.Y - bandF || cf.Y > fe.MaxPoint.Y + bandF)
                            return false;
                        OnTileFrame(tileId);
                        return true;
                    }
                }

                string pid = null, vkey = null;
                string cardHandle = ids[0].Handle.ToString();
                string cardType = "?";
                bool insideCar = false;
                var targetId = ids[0];
                // The transaction only reads, and committing it ends it normally.
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var ent = tr.GetObject(ids[0], OpenMode.ForRead) as Entity;
                    if (ent != null)
                    {
                        cardType = ent.GetType().Name;
                        pid = ReadId(ent);
                        string runCard, runVkey;
                        // kerb run double-click → open the Kerbs card of the run
                        if (pid == null && Drawing.Kerbs.KerbRun.CardOf(tr, ent, out runCard, out runVkey))
                        {
                            pid = runCard; vkey = runVkey;
                            cardType = "a kerb run";
                            insideCar = CursorInside(ent);
                        }
                        else if (pid != null)
                        {
                            insideCar = CursorInside(ent);
                            try { vkey = CountEngine.VariantKey(CountEngine.PlacementTags(ent)); } catch { }
                            string arHandle, arVkey; ObjectId arHatch;
                            // For a non-hatch with a plant id, the target becomes the smallest
                            // hatch with the same id under the cursor. Its variant key is used
                            // only when the entity's own key is empty.
                            if (insideCar && !(ent is Hatch) &&
                                AreaUnderCursor(tr, doc.Database, pid, out arHandle, out arVkey, out arHatch))
                            {
                                cardHandle = arHandle; targetId = arHatch;
                                if (string.IsNullOrEmpty(vkey)) vkey = arVkey;
                            }
                        }
                    }
                    tr.Commit();
                }
                // No id, or a cursor outside the band, leaves the double-click to AutoCAD.
                if (pid == null || !insideCar) return false;

                // A null OnOpenCard also ends handling here, although the target is passed to
                // HandIds.
                if (OnOpenCard == null) return false;
                try
                {
                    // Diagnostic line only: any failure is ignored and the card still opens.
                    Drawing.HatchTagLog.Line("card · double-click on " + cardType +
                        " → " + (cardHandle == ids[0].Handle.ToString()
                            ? "itself" : "the area " + cardHandle) +
                        (string.IsNullOrEmpty(vkey) ? " · no variant" : ""));
                }
                catch { }
                // double-click opens that very galaxy, even a duplicated one
                Drawing.HatchContextMenu.HandIds(doc, new[] { targetId }, "LSCARD");
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the same 15% band as tile frames, with a 1e-6 floor so zero-size extents still
        /// match a cursor exactly on them. Missing extents count as outside.
        /// </summary>
        private static bool CursorInside(Entity ent)
        {
            try
            {
                Extents3d ext;
                if (!SafeExtents.TryGet(ent, out ext)) throw new InvalidOperationException("no extents");
                double ew = ext.MaxPoint.X - ext.MinPoint.X, eh = ext.MaxPoint.Y - ext.MinPoint.Y;
                double band = Math.Max(Math.Max(ew, eh) * 0.15, 1e-6);
                return _lastWorld.X >= ext.MinPoint.X - band && _lastWorld.X <= ext.MaxPoint.X + band &&
                       _lastWorld.Y >= ext.MinPoint.Y - band && _lastWorld.Y <= ext.MaxPoint.Y + band;
            }
            catch { return false; }
        }

        // smallest area galaxy (hatch with the same plant id) under the cursor,
        // and its variant key — a locked area holds its own variant/name
        private static bool AreaUnderCursor(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.Database db, string pid,
            out string handle, out string vkey, out ObjectId hatchId)
        {
            handle = null; vkey = null; hatchId = ObjectId.Null;
            try
            {
                // Scans whichever space is current, not always model space.
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                double best = double.MaxValue;
                foreach (ObjectId oid in ms)
                {
                    // The DXF class name is checked before opening, so non-hatch objects are never
                    // opened.
                    if (!oid.ObjectClass.DxfName.Equals("HATCH", StringComparison.OrdinalIgnoreCase)) continue;
                    var h = tr.GetObject(oid, OpenMode.ForRead) as Hatch;
                    if (h == null || h.IsErased || !string.Equals(ReadId(h), pid, StringComparison.OrdinalIgnoreCase)) continue;
                    Extents3d ae;
                    if (!SafeExtents.TryGet(h, out ae)) continue;
                    // Unlike CursorInside there is no band here: the cursor must lie inside the
                    // bounding box itself.
                    if (_lastWorld.X < ae.MinPoint.X || _lastWorld.X > ae.MaxPoint.X || _lastWorld.Y < ae.MinPoint.Y || _lastWorld.Y > ae.MaxPoint.Y) continue;
                    // Compares bounding-box areas, not hatch areas: a 10×20 box (200) beats a
                    // 30×30 one (900), and a tie keeps the hatch found first.
                    double area = (ae.MaxPoint.X - ae.MinPoint.X) * (ae.MaxPoint.Y - ae.MinPoint.Y);
                    if (area < best)
                    {
                        best = area;
                        handle = h.Handle.ToString();
                        hatchId = oid;
                        // A failure reading the variant still selects the hatch, just with a null
                        // key.
                        try { vkey = CountEngine.VariantKey(CountEngine.PlacementTags(h)); } catch { vkey = null; }
                    }
                }
            }
            catch { handle = null; }
            return handle != null;
        }

        /// <summary>
        /// Returns the first string value (code 1000) in the LS_PLANT xdata, or null when there is
        /// no xdata or no string.
        /// </summary>
        private static string ReadId(Entity ent)
        {
            try
            {
                var xd = ent.GetXDataForApplication("LS_PLANT");
                if (xd == null) return null;
                foreach (TypedValue tv in xd)
                    if (tv.TypeCode == 1000) return tv.Value as string;
            }
            catch { }
            return null;
        }
    }
}
