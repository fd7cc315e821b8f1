using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Drawing.Laying;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The tile editor IN the Block Editor, on top of AutoCAD's own Block Editor — the editor's
    /// rules, colours, keys and tools stay AutoCAD's. Landscape Suite's part is only:
    ///   • the tile as its own edit block, with its boundary on a locked guide layer that is
    ///     never saved with the tile;
    ///   • the neighbour copies of the tile, the joint margin, a cross at the base point and the
    ///     tile's sizes as TRANSIENT graphics — or as lines on the locked guide layer when no
    ///     temporary graphics can be shown;
    ///   • on close, the tile read back from the block, saved with its pattern file, and the
    ///     areas wearing it re-laid; one Ctrl+Z takes the save back.
    /// Two ways to open the editor: through lisp, or AutoCAD's command line.
    /// </summary>
    public static class TileEditorRoom
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static readonly string[] Ways = { "lisp", "dash" };

        static System.Windows.Threading.DispatcherTimer _wayTimer;

        sealed class Session
        {
            public Document Doc;
            public TileAsk Ask;
            public DrawnTileDef Def;
            public LaySpec Bond;
            public string WasBase;          // the kept drawing's earlier file name, to forget after a Save with a new one
            public bool Opened;
            public bool SavePressed;
            public bool BeditStarted;
            public string DocName = "";      // the drawing the tile was asked from
            public string BlockName = "";    // the tile's OWN edit block, never a shared one
            public ObjectId BtrId = ObjectId.Null;
            public string SigOpened = "";    // the drawn tile's lines when it opened: its starting shape
            public int Way = -1;             // the ways tried one by one while it does not open: lisp, then dash
            public Matrix3d UcsBefore = Matrix3d.Identity; // the user coordinate system set back on Done
            public List<string> Areas = new List<string>();
        }

        // The tile the Block Editor has OPEN, or null: only one at a time, so an earlier session
        // that never confirmed closing cannot leave an open tile that the next Done saves instead
        static Session _s;

        public static bool Busy { get { return _s != null; } }

        public static bool EditorOpenNow { get { return Sv("BLOCKEDITOR") == "1"; } }

        static string Sv(string n)
        {
            try { return Convert.ToString(Application.GetSystemVariable(n), Inv) ?? ""; } catch { return ""; }
        }

        public static bool TryOpen(TileAsk a, out string why)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            why = TileRoomRules.WhyNotTheEditor(
                doc != null, doc != null && doc.IsReadOnly,
                Sv("BLOCKEDITOR") == "1", Sv("REFEDITNAME").Trim().Length > 0,
                Environment.GetEnvironmentVariable("LS_TILE_FRAME") == "1");
            if (why != null) return false;
            if (_s != null)
            {
                // Only one Block Editor session at a time: a Done would save whichever tile was
                // open, so an older session that nobody confirmed closing is dropped as left off
                if (_s.Opened) { why = "another tile is open in the Block Editor: close it first"; return false; }
                Drop(_s, "a new tile asked for");
            }
            var h = PieceRun.NewHandoff(doc.Name, a);
            if (h == null) { why = "the tile could not be read"; return false; }
            var s = new Session
            {
                Doc = doc, DocName = doc.Name ?? "", Ask = a,
                Def = h.Def, Bond = h.Bond, WasBase = h.WasBase,
                Areas = new List<string>(a.Areas ?? new List<string>()),
            };
            // The edit block's name comes from the tile's id, so reopening the same tile finds and
            // reuses or renames its earlier block.
            s.BlockName = TileRoomRules.EditBlockName(s.Def.Id);
            string note = null;
            if (!CommandBridge.RunInDocument((d, tr) => { s.BtrId = MakeBlock(d.Database, tr, s, out note); }) || s.BtrId.IsNull)
            { why = "the block for the edit was not made" + (note != null ? " (" + note + ")" : ""); return false; }
            string sg;
            // The signature taken here is the tile's starting shape; Done compares it with the
            // shape at close to tell an unchanged tile from an edited one.
            ReadBlock(s, out sg, out _);
            s.SigOpened = sg ?? "";
            // Read before Room switches to the world UCS, so Done can put back the user's own
            // coordinate system.
            try { s.UcsBefore = doc.Editor.CurrentUserCoordinateSystem; } catch { s.UcsBefore = Matrix3d.Identity; } // restored when the tile is confirmed closed
            _s = s;
            // Hooks are attached before the first BEDIT is sent, so the editor opening cannot be
            // missed.
            Hook(doc);
            if (note != null) Say(doc.Editor, note);
            NextWay();
            return true;
        }

        /// <summary>
        /// The tile as its OWN BLOCK for AutoCAD's Block Editor. The kept drawing is brought in
        /// whole, or the tile's lines are made from its numbers when the kept file is missing or
        /// unreadable; the boundary rectangle goes on the guide layer, so it is never saved with
        /// the tile. Returns the block's id.
        /// </summary>
        static ObjectId MakeBlock(Database db, Transaction tr, Session s, out string note)
        {
            note = null;
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(s.BlockName))
            {
                var old = (BlockTableRecord)tr.GetObject(bt[s.BlockName], OpenMode.ForRead);
                // Lines are kept only for a block that no reference uses; a block placed somewhere
                // in the drawing is renamed aside like any other leftover.
                if (_keepLines.Contains(s.BlockName) && old.GetBlockReferenceIds(true, false).Count == 0)
                {
                    // The previous editor's Save was refused: its lines went back into this very block.
                    // Keep them — the saved file is untouched, the next Save retries
                    _keepLines.Remove(s.BlockName);
                    note = "your lines from the Save that was refused are back in the tile";
                    return old.ObjectId;
                }
                // a block left over from before: moved aside under a name no tile takes, and erased when unused
                old.UpgradeOpen();
                // Renamed before it is erased, so the name is free for the new block even when the
                // old one stays because references still use it. Six hex characters from a new
                // Guid keep two leftovers from colliding.
                old.Name = s.BlockName + "_OLD_" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
                if (old.GetBlockReferenceIds(true, false).Count == 0) old.Erase();
            }
            EnsureGuideLayer(db, tr);
            var id = ObjectId.Null;
            string file = null;
            // A tile with no pattern file name has no kept drawing, and its lines are made from
            // its segments.
            try { file = s.Def != null && !string.IsNullOrEmpty(s.Def.PatBase) ? Data.Db.DrawnTileFile(s.Def) : null; }
            catch (Exception ex) { Core.Fault.Note("TileEditorRoom — the tile's file was not found; its lines come from its numbers", ex); }
            if (file != null && System.IO.File.Exists(file))
            {
                try
                {
                    using (var tdb = new Database(false, true))
                    {
                        // A copy of the kept file is read into its own database and brought in
                        // whole as the block; a throw here falls back to building the lines from
                        // the numbers.
                        Core.SafeRead.Read(tdb, file, FileOpenMode.OpenForReadAndAllShare, true, null);
                        id = db.Insert(s.BlockName, tdb, true); // a copy of a drawing, brought into AutoCAD
                    }
                }
                catch (Exception ex)
                {
                    Core.Fault.Note("TileEditorRoom — the kept tile could not be read; its lines come from its numbers", ex);
                    id = ObjectId.Null;
                    note = "the kept drawing could not be read, so its lines came back as lines";
                }
            }
            BlockTableRecord rec;
            if (id.IsNull)
            {
                bt.UpgradeOpen();
                rec = new BlockTableRecord { Name = s.BlockName, Origin = Point3d.Origin };
                id = bt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                if (s.Def != null && s.Def.Segs != null)
                    foreach (var sg in s.Def.Segs)
                    {
                        // A segment needs two points; null or shorter entries are skipped, not
                        // thrown on.
                        if (sg == null || sg.Length < 2) continue;
                        var ln = new Line(new Point3d(sg[0].X, sg[0].Y, 0), new Point3d(sg[1].X, sg[1].Y, 0));
                        ln.Layer = "0";   // no fixed colour: ByLayer like any hand-drawn AutoCAD lines
                        rec.AppendEntity(ln);
                        tr.AddNewlyCreatedDBObject(ln, true);
                    }
            }
            else
            {
                // A copy of the kept drawing: opened for the units and origin set below
                rec = (BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite);
            }
            // Units are tried and ignored on failure; the tile is always read as millimetres, as
            // KeepFromBlock also sets.
            try { rec.Units = UnitsValue.Millimeters; } catch { }
            // The origin is forced to zero both for a new block and for a brought-in drawing, so
            // the tile's corner sits at the base point the neighbours and the cross are drawn
            // around.
            rec.Origin = Point3d.Origin;
            // The boundary is added after the lines, on the guide layer, so ReadBlock's signature
            // and KeepFromBlock both leave it out.
            var bound = Rect(0, 0, s.Def.W, s.Def.H);
            bound.Layer = "LS-TILE-GUIDE"; // the edit's own boundary, on the guide layer
            rec.AppendEntity(bound);
            tr.AddNewlyCreatedDBObject(bound, true);
            return id;
        }

        /// <summary>The locked, unplotted colour-8 guide layer: what lies on it is never saved
        /// with the tile.</summary>
        static void EnsureGuideLayer(Database db, Transaction tr)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has("LS-TILE-GUIDE"))
            {
                lt.UpgradeOpen();
                var lr = new LayerTableRecord { Name = "LS-TILE-GUIDE", IsPlottable = false, IsLocked = true,
                    Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 8) };
                lt.Add(lr);
                tr.AddNewlyCreatedDBObject(lr, true);
            }
            else
            {
                var lr = (LayerTableRecord)tr.GetObject(lt["LS-TILE-GUIDE"], OpenMode.ForRead);
                // A guide layer already present is set back to locked, unplotted, thawed and on,
                // whatever the user changed, so the boundary stays visible and cannot be picked.
                if (!lr.IsLocked || lr.IsPlottable || lr.IsFrozen || lr.IsOff)
                {
                    lr.UpgradeOpen(); lr.IsLocked = true; lr.IsPlottable = false; lr.IsFrozen = false; lr.IsOff = false;
                }
            }
        }

        /// <summary>
        /// Read the tile's block: a signature of its lines (guide layers excluded) and the tile read from it.
        /// </summary>
        static bool ReadBlock(Session s, out string sig, out TileRead r)
        {
            string sg = null;
            var read = new TileRead();
            bool ok = CommandBridge.RunInDocument((d, tr) =>
            {
                var rec = (BlockTableRecord)tr.GetObject(s.BtrId, OpenMode.ForRead);
                var bits = new List<string>();
                foreach (ObjectId id in rec)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Guide entities are skipped so the boundary added by MakeBlock never counts
                    // as a change.
                    if (e == null || DrawnTile.IsGuideLayer(e.Layer)) continue; // the tile layer is the tile's own; ANY guide layer is excluded
                    bits.Add(Words(e));
                }
                sg = TileRoomRules.Signature(bits);
                DrawnTileDraw.ReadFromBlock(tr, rec, read, s.Def.W, s.Def.H, s.Def.IsLook);
            });
            // A failed read gives a null signature, which Verdict receives in place of a real one.
            sig = ok ? sg : null; r = read;
            return ok;
        }

        // One entity as words — its kind, layer and geometry — for the signature
        static string Words(Entity e)
        {
            // Kind and layer lead the words, so moving a line to another layer also changes the
            // signature.
            string s = e.GetType().Name + "@" + e.Layer + ":";
            try
            {
                var pl = e as Polyline;
                if (pl != null)
                {
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        var q = pl.GetPoint2dAt(i);
                        // Each vertex carries its bulge, so turning a straight side into an arc
                        // changes the signature.
                        s += TileRoomRules.P(q.X) + "," + TileRoomRules.P(q.Y) + "," + TileRoomRules.P(pl.GetBulgeAt(i)) + " ";
                    }
                    return s;
                }
                var c = e as Curve;
                if (c != null)
                    return s + TileRoomRules.P(c.StartPoint.X) + "," + TileRoomRules.P(c.StartPoint.Y) + ">"
                              + TileRoomRules.P(c.EndPoint.X) + "," + TileRoomRules.P(c.EndPoint.Y) + ":" + TileRoomRules.P(c.GetDistanceAtParameter(c.EndParam));
                Extents3d ex;
                // Entities that are not curves are known only by their extents; one whose extents
                // cannot be read adds just its kind and layer.
                if (Core.SafeExtents.TryGet(e, out ex)) return s + TileRoomRules.P(ex.MinPoint.X) + "," + TileRoomRules.P(ex.MinPoint.Y) + "/" + TileRoomRules.P(ex.MaxPoint.X) + "," + TileRoomRules.P(ex.MaxPoint.Y);
            }
            catch { return s + "!"; }
            return s;
        }

        /// <summary>Open the Block Editor on the tile's block, the next way each time: through
        /// lisp first, then as the -BEDIT command line. When no way worked, the piece frame
        /// takes over.</summary>
        static void NextWay()
        {
            if (_s == null) return;
            // Way starts at -1, so the first call tries "lisp" (0), the next "dash" (1), and a
            // third gives up to the frame.
            _s.Way++;
            // Reset for each way, so a BEDIT start seen on an earlier way does not stop the timer
            // from moving on.
            _s.BeditStarted = false;
            if (_s.Way >= Ways.Length)
            {
                ToFrame(_s, "AutoCAD did not open its Block Editor on the tile's block (no way worked)");
                return;
            }
            // The lisp way passes the name as a quoted string to the command; the dash way types
            // it on the command line.
            string text = Ways[_s.Way] == "lisp" ? "(command \"_.BEDIT\" \"" + _s.BlockName + "\")\n" : "_-BEDIT " + _s.BlockName + "\n";
            try { QueuedCommand.Mark(); _s.Doc.SendStringToExecute(text, true, false, false); }
            catch (Exception ex) { Core.Fault.Note("TileEditorRoom — BEDIT was not sent", ex); NextWayLater(); return; }
            if (_wayTimer == null)
            {
                // The timer is made once and reused. After 8 seconds with no editor opened and no
                // BEDIT started, the next way is tried.
                _wayTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(8) };
                _wayTimer.Tick += (o, e) =>
                {
                    _wayTimer.Stop();
                    var s = _s;
                    if (s == null || s.Opened || s.BeditStarted) return;
                    // While a command runs or a modal dialog is up the wait starts over, so a slow
                    // or asked-for open is not overtaken by the next way.
                    if (!string.IsNullOrEmpty(SafeCmd(s.Doc)) || System.Windows.Interop.ComponentDispatcher.IsThreadModal)
                    { _wayTimer.Start(); return; }
                    NextWayLater();
                };
            }
            _wayTimer.Stop(); _wayTimer.Start();
        }

        /// <summary>
        /// Wait until the command line is free, then go on.
        /// </summary>
        static void NextWayLater()
        {
            EventHandler tick = null;
            tick = (a, b) =>
            {
                var s = _s;
                if (s == null) { try { Application.Idle -= tick; } catch { } return; }
                // Only moves on while no command is in progress; a command still running keeps the
                // handler waiting for the next idle.
                if (!string.IsNullOrEmpty(SafeCmd(s.Doc))) return;
                try { Application.Idle -= tick; } catch { }
                NextWay();
            };
            // Hooked to Idle so that the next way is sent from outside any command or event
            // handler that is still running.
            try { Application.Idle += tick; } catch { }
        }

        /// <summary>
        /// Give up on the Block Editor: the tile is asked again from the piece frame, which also
        /// drops the edit block.
        /// </summary>
        static void ToFrame(Session s, string why)
        {
            try { if (_wayTimer != null) _wayTimer.Stop(); } catch { }
            // Cleared before the frame is queued, so hooks and idle handlers that see no session
            // stop acting on this tile.
            _s = null;
            var a = s.Ask ?? new TileAsk();
            a.FrameOnly = true;
            a.FrameWhy = why;
            a.DropBlock = s.BlockName; // the edit block still in the drawing has to go when the frame reopens it
            TileRoom.QueueFrame(a);
        }

        public static void DropBlock(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            CommandBridge.RunInDocument((d, tr) => EraseBlock(d.Database, tr, name, ObjectId.Null));
        }

        static void Drop(Session s, string why)
        {
            try { if (_wayTimer != null) _wayTimer.Stop(); } catch { }
            EraseLights();
            TileEditorPanel.Remove(); // a tile gone: its floating panel does not stay
            // Only the current session is cleared; dropping an older one leaves a newer one in
            // place.
            if (ReferenceEquals(_s, s)) _s = null;
        }

        /// <summary>Erase an edit block left behind. Only when no reference uses it — a block
        /// still in use just stays.</summary>
        static void EraseBlock(Database db, Transaction tr, string name, ObjectId id)
        {
            try
            {
                if (id.IsNull)
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    if (!bt.Has(name)) return;
                    id = bt[name];
                }
                // An id already erased, as after an undo, has nothing left to erase.
                if (id.IsErased) return;
                var rec = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                // A block still used by a reference stays whole, guide lines included.
                if (rec.GetBlockReferenceIds(true, false).Count > 0) return;
                foreach (ObjectId eid in rec)
                {
                    var e = tr.GetObject(eid, OpenMode.ForRead) as Entity;
                    // Guide entities lie on a locked layer, so they are opened with
                    // forceOpenOnLockedLayer to be erased.
                    if (e != null && DrawnTile.IsGuideLayer(e.Layer)) tr.GetObject(eid, OpenMode.ForWrite, false, true).Erase();
                }
                rec.UpgradeOpen(); rec.Erase();
                // The guide layer goes too, when it is not the current layer and nothing uses it any more
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (lt.Has("LS-TILE-GUIDE") && db.Clayer != lt["LS-TILE-GUIDE"])
                {
                    var one = new ObjectIdCollection { lt["LS-TILE-GUIDE"] };
                    // Purge leaves in the collection only what nothing uses; a count of one means
                    // the guide layer can go.
                    db.Purge(one);
                    if (one.Count == 1) tr.GetObject(lt["LS-TILE-GUIDE"], OpenMode.ForWrite).Erase();
                }
            }
            catch (Exception ex) { Core.Fault.Note("TileEditorRoom — the edit block stays in the drawing", ex); }
        }

        // How the Block Editor is learnt to close: AutoCAD's own EDITBLOCKCLOSE arrives through
        // CommandEnded of either drawing, and the BLOCKEDITOR system variable (watched whenever it
        // changes) covers the exit that sends no command.
        static readonly HashSet<Document> _hooked = new HashSet<Document>();

        static void Hook(Document doc)
        {
            // Each drawing is hooked once; _hooked keeps the same handlers from being added twice.
            if (doc == null || _hooked.Contains(doc)) return;
            _hooked.Add(doc);
            doc.CommandWillStart += OnCmdStart;
            doc.CommandEnded += OnCmdEnd; doc.CommandCancelled += OnCmdEnd; doc.CommandFailed += OnCmdEnd;
            // A drawing that closes with its session still open drops that session
            doc.BeginDocumentClose += (o, e) =>
            {
                _hooked.Remove(doc);
                if (_s != null && ReferenceEquals(_s.Doc, doc)) Drop(_s, "the drawing closed");
            };
            // The application-wide variable watch is added with the first hooked drawing only, so
            // it runs once however many drawings are hooked.
            if (_hooked.Count == 1) Application.SystemVariableChanged += OnSysVar;
        }

        /// <summary>The plain command word of whatever began: a leading "_" or "." is
        /// an AutoCAD command FLAG, never part of the name ("_-BEDIT" is the editor's own)</summary>
        static string Bare(string n)
        {
            n = (n ?? "").Trim().ToUpperInvariant();
            while (n.StartsWith("_") || n.StartsWith(".")) n = n.Substring(1);
            return n;
        }

        static bool IsBedit(string n) { n = Bare(n); return n == "BEDIT" || n == "-BEDIT"; }

        static void OnCmdStart(object o, CommandEventArgs e)
        {
            var s = _s;
            // Only commands in the tile's own drawing count; a BEDIT in another drawing is
            // ignored.
            if (s == null || e == null || !ReferenceEquals(o, s.Doc)) return;
            if (IsBedit(e.GlobalCommandName))
            {
                s.BeditStarted = true; // AutoCAD is opening the editor
                try { if (_wayTimer != null) _wayTimer.Stop(); } catch { } // AutoCAD IS opening: the next way is not needed
            }
        }

        static void OnCmdEnd(object o, CommandEventArgs e)
        {
            string n = Bare(e == null ? "" : e.GlobalCommandName);
            var doc = o as Document;
            // Every command that ends in the tile's drawing checks the Block Editor state; a BEDIT
            // that ended without opening the editor moves on to the next way
            var s = _s;
            if (s != null && ReferenceEquals(doc, s.Doc))
            {
                string be = Sv("BLOCKEDITOR");
                // The variable is read again at every command end in case its change event was
                // missed.
                Saw(be);
                // A BEDIT that ended with the editor still closed tries the next way once the
                // command line is free.
                if (IsBedit(n) && !s.Opened && be != "1") NextWayLater();
            }
            // The suite's own undos are not the user's: they never take a Save back
            if (RedoGuard.SuiteUndoNow()) return;
            if (n == "U" || n == "UNDO") AfterUndo(doc);
            else if (n == "REDO" || n == "MREDO") AfterRedo(doc);
        }

        static void OnSysVar(object o, SystemVariableChangedEventArgs e)
        {
            if (e == null || !string.Equals(e.Name, "BLOCKEDITOR", StringComparison.OrdinalIgnoreCase)) return;
            if (_s == null) return;
            Saw(Sv("BLOCKEDITOR"));
        }

        static void Saw(string v)
        {
            var s = _s;
            if (s == null) return;
            // Only a change of state acts, so repeated reports of the same value queue nothing
            // twice.
            if (v == "1" && !s.Opened)
            {
                s.Opened = true;
                // AutoCAD is in the editor: the room is set up by its own command once AutoCAD is free
                try { if (_wayTimer != null) _wayTimer.Stop(); } catch { }
                Queue("LSTILESTEPROOM", ref _roomOwed, () => _roomSent = true);
            }
            else if (v == "0" && s.Opened)
            {
                s.Opened = false;
                EraseLights();
                TileEditorPanel.Remove(); // the floating panel closes with the editor
                // The editor closed: the Done command reads what was drawn once AutoCAD is free
                Queue("LSTILESTEPDONE", ref _doneOwed, () => _doneSent = true);
            }
        }

        /// <summary>
        /// Send the command once AutoCAD is idle with the tile's drawing active and no command running.
        /// </summary>
        static void Queue(string cmd, ref bool owed, Action mark)
        {
            // The owed flag keeps a second idle handler from queuing the same command while the
            // first still waits.
            if (owed) return;
            owed = true;
            bool room = cmd == "LSTILESTEPROOM";
            EventHandler tick = null;
            tick = (a, b) =>
            {
                var s = _s;
                // With the session gone the handler removes itself and clears the owed flag, so a
                // later session can queue again.
                if (s == null) { try { Application.Idle -= tick; } catch { } if (room) _roomOwed = false; else _doneOwed = false; return; }
                // Waits while another drawing is active, since the command is sent to the tile's
                // drawing only.
                if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, s.Doc)) return;
                if (!string.IsNullOrEmpty(SafeCmd(s.Doc))) return;
                try { Application.Idle -= tick; } catch { }
                if (room) _roomOwed = false; else _doneOwed = false;
                // The sent flag is set before sending, so the command can take it with
                // TakeRoomSent or TakeDoneSent as soon as it runs.
                mark();
                try { QueuedCommand.Mark(); s.Doc.SendStringToExecute("_." + cmd + " ", true, false, false); }
                catch (Exception ex) { Core.Fault.Note("TileEditorRoom — " + cmd + " was not queued", ex); }
            };
            try { Application.Idle += tick; } catch { owed = false; }
        }

        static string SafeCmd(Document d)
        {
            try { return d == null ? "" : (d.CommandInProgress ?? ""); } catch { return ""; }
        }

        static bool _roomOwed, _doneOwed, _roomSent, _doneSent;

        public static bool TakeRoomSent()
        {
            // Read-and-clear: true only once per send.
            bool b = _roomSent; _roomSent = false; return b;
        }

        public static bool TakeDoneSent()
        {
            bool b = _doneSent; _doneSent = false; return b;
        }

        /// <summary>The Block Editor is open on the tile: world UCS, the neighbour copies and the
        /// joint as temporary graphics (as lines on the locked guide layer when none can be
        /// shown), a zoom to the tile, the panel and the opening line.</summary>
        public static void Room()
        {
            var s = _s;
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Acts only in the tile's drawing and only while a session is open.
            if (s == null || doc == null || !ReferenceEquals(doc, s.Doc)) return;
            var ed = doc.Editor;
            try
            {
                // Inside the editor the tile is seen with AutoCAD's own world axes, however the
                // drawing lay when the tile opened
                if (!ed.CurrentUserCoordinateSystem.IsEqualTo(Matrix3d.Identity)) ed.CurrentUserCoordinateSystem = Matrix3d.Identity;
            }
            catch (Exception ex) { Core.Fault.Note("TileEditorRoom — the UCS inside the editor stays as AutoCAD set it", ex); }
            double W = s.Def.W, H = s.Def.H;
            // the joint between neighbours, for a look with a bond only
            double j = s.Def.IsLook && s.Bond != null ? s.Bond.EffGap : 0;
            bool running = s.Def.IsLook && s.Bond != null &&
                           (s.Bond.Bond == LayBond.Run2 || s.Bond.Bond == LayBond.Run3 || s.Bond.Bond == LayBond.Run4);
            // Temporary graphics first; when none could be shown, lines on the locked guide layer
            if (DrawLights(s, W, H, j, running) == 0)
            {
                int viaLines = 0;
                CommandBridge.RunInDocument((d, tr) => { viaLines = GuideInstead(d.Database, tr, s, W, H, j, running); });
                // Named in the command line: a tile viewed with NO light at all is otherwise a
                // room with bits missing the user cannot tell apart from a fault
                Say(ed, "the neighbours and the joint are drawn on the locked guide layer (" + viaLines.ToString() + " lines): they are never part of the tile.");
            }
            // a zoom to the tile
            try { DrawnTileDraw.Zoom(new TileFrame { X0 = 0, Y0 = 0, W = W, H = H, MmPerUnit = 1 }); } catch { }
            // The panel's Save only sets SavePressed; Done reads it when the editor closes.
            bool shown = TileEditorPanel.Show(() => { if (_s != null) _s.SavePressed = true; });
            Say(ed, TileRoomRules.OpenLine(s.Ask != null ? s.Ask.ItemName : s.Def.Name, W, H));
            // With no panel, the user is told how to save with AutoCAD's own commands.
            if (!shown) Say(ed, "save it with AutoCAD's Save Block, then Close Block Editor (or close and pick Save Changes).");
        }

        /// <summary>
        /// Show neighbouring tiles as temporary lines and text, not saved entities.
        /// </summary>
        static int DrawLights(Session s, double W, double H, double j, bool running)
        {
            // Earlier graphics are cleared first, so setting the room up again does not pile
            // copies on top of each other.
            EraseLights();
            TransientManager tm;
            try { tm = TransientManager.CurrentTransientManager; }
            catch (Exception ex) { Core.Fault.Note("TileEditorRoom — no temporary graphics", ex); return 0; }
            var ints = new IntegerCollection();
            int n = 0;
            double big = Math.Max(W, H);
            foreach (var o in TileRoomRules.Neighbours(W, H, j, running))
            {
                if (Light(tm, ints, Rect(o[0], o[1], o[0] + W, o[1] + H), 8)) n++;
                // the copy's lines, grey, at most 200 of them
                if (s.Def.Segs != null)
                    foreach (var sg in s.Def.Segs.Take(200))
                    {
                        if (sg == null || sg.Length < 2) continue;
                        if (Light(tm, ints, new Line(new Point3d(o[0] + sg[0].X, o[1] + sg[0].Y, 0), new Point3d(o[0] + sg[1].X, o[1] + sg[1].Y, 0)), 253)) n++;
                    }
            }
            // the joint margin, dashed
            double x0 = -j / 2, y0 = -j / 2, x1 = W + j / 2, y1 = H + j / 2, d = big / 40;
            var dplusm = new Point3d[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0) };
            // With no joint the margin coincides with the tile edge, and seg would be zero, so
            // nothing is dashed.
            if (j > 0)
                for (int e = 0; e < 4; e++)
                {
                    double seg = dplusm[e].DistanceTo(dplusm[e + 1]);
                    var step = (dplusm[e + 1] - dplusm[e]) * (1.0 / seg);
                    for (double q = 0; q < seg; q += 2 * d)
                        if (Light(tm, ints, new Line(dplusm[e] + step * q, dplusm[e] + step * Math.Min(seg, q + d)), 9)) n++;
                }
            // Cross arms are a 25th of the larger side: 16 each way for a 400 tile. Text height is
            // an 18th: about 22.2.
            double li = big / 25;
            // a red cross at the tile's base point
            if (Light(tm, ints, new Line(new Point3d(-li, 0, 0), new Point3d(li, 0, 0)), 1)) n++;     // red X
            if (Light(tm, ints, new Line(new Point3d(0, -li, 0), new Point3d(0, li, 0)), 1)) n++;     // red Y
            double th = big / 18;
            if (Light(tm, ints, new DBText { TextString = N(W), Height = th, Position = new Point3d(W / 2, -th * 2.2, 0),
                HorizontalMode = TextHorizontalMode.TextCenter, AlignmentPoint = new Point3d(W / 2, -th * 2.2, 0) }, 4)) n++;
            if (Light(tm, ints, new DBText { TextString = N(H), Height = th, Rotation = Math.PI / 2, Position = new Point3d(-th * 1.2, H / 2, 0),
                HorizontalMode = TextHorizontalMode.TextCenter, AlignmentPoint = new Point3d(-th * 1.2, H / 2, 0) }, 4)) n++;
            return n;
        }

        /// <summary>Put up one temporary graphic in the given colour; kept until EraseLights.</summary>
        static bool Light(TransientManager tm, IntegerCollection ints, Entity e, short aci)
        {
            try
            {
                e.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, aci);
                // The integer collection is left empty, so the graphic is drawn in every viewport.
                bool ok = tm.AddTransient(e, TransientDrawingMode.DirectShortTerm, 128, ints);
                // A graphic that is refused is disposed of here; an accepted one is kept to be
                // erased and disposed of later.
                if (ok) _lights.Add(e); else e.Dispose();
                return ok;
            }
            catch (Exception ex) { Core.Fault.Note("TileEditorRoom — a temporary graphic was refused", ex); try { e.Dispose(); } catch { } return false; }
        }

        /// <summary>Clear the temporary graphics and dispose of them.</summary>
        static void EraseLights()
        {
            // Nothing shown: the transient manager is not touched.
            if (_lights.Count == 0) return;
            try
            {
                var tm = TransientManager.CurrentTransientManager;
                var ints = new IntegerCollection();
                foreach (var e in _lights)
                {
                    try { tm.EraseTransient(e, ints); } catch { }
                    try { e.Dispose(); } catch { }
                }
            }
            catch { }
            _lights.Clear();
        }

        static readonly List<Entity> _lights = new List<Entity>();

        /// <summary>
        /// Draw the neighbours and the joint margin as lines on the locked guide layer in the
        /// current space, when no temporary graphics could be shown.
        /// </summary>
        static int GuideInstead(Database db, Transaction tr, Session s, double W, double H, double j, bool running)
        {
            int n = 0;
            // Drawn in the current space, which inside the Block Editor is the block being edited,
            // so guide lines there are dropped when the tile is kept.
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            EnsureGuideLayer(db, tr);
            Action<Polyline> put = p =>
            { p.Layer = "LS-TILE-GUIDE"; p.ColorIndex = 8; ms.AppendEntity(p); tr.AddNewlyCreatedDBObject(p, true); n++; };
            foreach (var o in TileRoomRules.Neighbours(W, H, j, running)) put(Rect(o[0], o[1], o[0] + W, o[1] + H));
            if (j > 0) put(Rect(-j / 2, -j / 2, W + j / 2, H + j / 2));
            return n;
        }

        /// <summary>
        /// The Block Editor has closed: save the tile when it was saved there, or drop the edit block.
        /// </summary>
        public static void Done()
        {
            var s = _s;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (s == null || doc == null) return;
            var ed = doc.Editor;
            // The session stays open, so Done can run again once its own drawing is active.
            if (!ReferenceEquals(doc, s.Doc)) { Say(ed, "the tile was open in another drawing: go back to it."); return; }
            // Cleared before any save step, so a Done that fails part way still leaves no open
            // session behind.
            _s = null;
            try { if (!ed.CurrentUserCoordinateSystem.IsEqualTo(s.UcsBefore)) ed.CurrentUserCoordinateSystem = s.UcsBefore; }
            catch (Exception ex) { Core.Fault.Note("TileEditorRoom — the UCS before the editor was not put back", ex); }
            if (s.BtrId.IsNull || s.BtrId.IsErased)
            { Say(ed, "the tile's block is not in the drawing any more: nothing kept."); return; }
            string sig; TileRead rd; bool readOk = ReadBlock(s, out sig, out rd);
            // The verdict comes from comparing the shape at opening with the shape at close, and
            // from whether Save was pressed.
            var verdict = TileRoomRules.Verdict(s.SigOpened, readOk ? sig : null, s.SavePressed);
            if (verdict != TileClose.Save)
            {
                // nothing to save: the edit block goes
                CommandBridge.RunInDocument((d, tr) => EraseBlock(d.Database, tr, s.BlockName, s.BtrId));
                Say(ed, verdict == TileClose.Unchanged ? "nothing was drawn or changed in the tile: it stays as it was." : "closed without saving: the tile stays as it was.");
                // The unchanged tile goes back to laying the same areas it was asked from.
                PieceRun.BackToLay(doc, s.Areas); return;
            }
            if (!rd.Ok)
            { KeepForNext(s); Say(ed, "not saved: " + rd.Error + " · LSTILEEDIT opens it again with your lines."); return; }
            var def = s.Def;
            // The definition is changed in place; a later refusal leaves those lines on this
            // definition object.
            def.Segs = rd.Segs;                 // the lines as read from the block
            DrawnBuild built;
            try { built = def.IsLook ? DrawnTile.BuildLook(def, s.Bond) : DrawnTile.BuildPieces(def); }
            catch (Exception ex) { Core.Fault.Note("TileEditorRoom — the tile was not built", ex); built = null; }
            if (built == null || !built.Ok)
            { KeepForNext(s); Say(ed, "not saved: " + (built != null ? built.Error : "the tile could not be read") + " · LSTILEEDIT opens it again with your lines."); return; }
            if (!def.IsLook)
            {
                // a pieces tile for an item with sizes: its pieces are matched to the item's sizes
                if (!string.IsNullOrEmpty(s.Ask != null ? s.Ask.BlockId : ""))
                    try
                    {
                        var sizes = Core.VariantChoices.Load(s.Ask.BlockId).Sizes
                            .Select(o => new KeyValuePair<string, double[]>(o.Label, new[] { o.L, o.W })).ToList();
                        var setWords = TileRoomRules.SetWords(DrawnTile.MatchPieces(built, sizes), s.Ask.ItemName);
                        if (setWords != null) Say(ed, setWords.Item1);
                    }
                    catch (Exception ex) { Core.Fault.Note("TileEditorRoom — the item's sizes were not read for its pieces", ex); }
            }
            // Pattern and block names are worked out from the built definition before anything is
            // written, so the file, the database and the relay all use the same names.
            def.PatBase = DrawnTile.PatBaseFor(def);
            def.BlockName = DrawnTile.TileFileName(def);
            string err = null; int relaid = 0;
            var lines = new List<string>();
            bool dbok = CommandBridge.RunInDocument((d, tr) =>
            {
                var db0 = d.Database;
                // The file is kept first; with no kept file, no database record is written.
                if (KeepFromBlock(db0, tr, s.BtrId, def, out err) == null) { err = err ?? "the tile's drawing was not kept"; return; }
                // a look or a tile of a pattern is saved as a drawn tile; otherwise as a new laying pattern
                if (def.IsLook || !string.IsNullOrEmpty(def.PatternId)) Data.Db.SaveDrawnTile(def);
                else Data.Db.AddDrawnLayingPattern(def);
                DrawnTile.Register(def);
                // when the tile's file name changed, the old one is forgotten and the areas wearing it are laid again
                if (!string.IsNullOrEmpty(s.WasBase) && !string.Equals(s.WasBase, def.PatBase, StringComparison.OrdinalIgnoreCase))
                {
                    DrawnTile.Forget(s.WasBase);
                    relaid = DrawnTileDraw.ReLayWorn(db0, tr, s.WasBase, lines);
                }
                if (def.IsLook)
                {
                    // the areas laying the item are laid again with the saved tile
                    relaid += DrawnTileDraw.ReLayToLook(db0, tr, !string.IsNullOrEmpty(def.BlockId) ? def.BlockId : (s.Ask != null ? s.Ask.BlockId : null), def.PatBase, lines);
                }
                // The edit block is erased inside the same run as the save, so it goes only when
                // the save ran through.
                EraseBlock(db0, tr, s.BlockName, s.BtrId);
            });
            if (!dbok || err != null)
            { KeepForNext(s); Say(ed, "not saved: " + (err ?? "the drawing refused it") + " · LSTILEEDIT opens it again with your lines."); return; }
            // The tile's laying pattern is written into AutoCAD's own pattern file at the size the
            // tile is saved at
            try
            {
                LaySpec pat;
                // A pieces tile becomes a stacked pattern with one-line joints and zero gap; a
                // look keeps its bond, joint and gap.
                if (!def.IsLook) pat = new LaySpec(LayBond.Stack, def.W, def.H, LayJoint.OneLine, 0) { Drawn = def.PatBase };
                else { pat = new LaySpec(s.Bond.Bond, def.W, def.H, s.Bond.Joint, s.Bond.Gap) { Drawn = def.PatBase }; }
                Core.Lay.LayPatFile.Ensure(pat);
            }
            catch (Exception ex) { Core.Fault.Note("TileEditorRoom — the .PAT is written when the tile is first laid", ex); }
            // AutoCAD's Ctrl+Z puts the drawing back but our database is not its drawing: the save
            // is remembered so the next undo of the drawing also puts the database back
            _last = new LastSave { DocName = doc.Name ?? "", BtrId = s.BtrId, Def = def, Who = WhoWords(s, def) };
            foreach (var l in lines) Say(ed, l);
            // the name the user typed, or the tile's own
            var shownName = s.Ask != null && !string.IsNullOrWhiteSpace(s.Ask.ItemName) ? s.Ask.ItemName.Trim() : def.Name;
            Say(ed, (def.IsLook
                ? "the tile is saved on " + shownName + " " + N(def.W) + " × " + N(def.H)
                : "the laying pattern " + def.Name + " is saved · in the list for any item")
                + (relaid > 0 ? " · " + relaid + (relaid == 1 ? " area" : " areas") + " in this drawing re-laid" : "")
                + " · closed drawings wearing it are named in Health · one Ctrl+Z takes it back.");
            try { if (s.Ask != null && s.Ask.Saved != null) s.Ask.Saved(def); } catch (Exception ex) { Core.Fault.Note("TileEditorRoom — the door was not told", ex); }
            PieceRun.BackToLay(doc, s.Areas);
        }

        // A tile whose Save was REFUSED keeps its lines: its block is left as it stands, so the
        // next LSTILEEDIT opens them
        static readonly HashSet<string> _keepLines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static void KeepForNext(Session s) { _keepLines.Add(s.BlockName); }

        /// <summary>Wblock the tile's block to a scratch drawing in TEMP, guide lines removed, and
        /// keep it as the tile's file; a block with nothing drawn is refused.</summary>
        static string KeepFromBlock(Database db, Transaction tr, ObjectId btrId, DrawnTileDef d, out string error)
        {
            error = null;
            string scratch = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Landscape Suite Tiles", "write");
            try
            {
                System.IO.Directory.CreateDirectory(scratch);
                // The scratch file name comes from the tile's block name, and an earlier file of
                // that name is deleted before the write.
                string tmp = System.IO.Path.Combine(scratch, d.BlockName + "_lswrite.tmp.dwg");
                // Wblock copies the block into its own database as model space, so its guide
                // entities are erased there and the drawing's own block is left as it is.
                using (var wdb = db.Wblock(btrId))
                {
                    using (var tr2 = wdb.TransactionManager.StartTransaction())
                    {
                        var ms = (BlockTableRecord)tr2.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(wdb), OpenMode.ForRead);
                        int n = 0;
                        foreach (ObjectId id in ms)
                        {
                            var e = tr2.GetObject(id, OpenMode.ForRead) as Entity;
                            if (e == null) continue;
                            if (DrawnTile.IsGuideLayer(e.Layer)) tr2.GetObject(id, OpenMode.ForWrite, false, true).Erase();
                            else n++;
                        }
                        tr2.Commit();
                        // A block with only guide entities is refused before anything is written.
                        if (n == 0) { error = "nothing is drawn inside the tile"; return null; }
                    }
                    wdb.Insunits = UnitsValue.Millimeters;   // every tile is mm
                    if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp);
                    if (!Core.SafeDwg.SaveNew(wdb, tmp, out error)) return null;     // not written: nothing reads as a tile
                }
                // A file that does not read as a DWG is deleted, so it is never taken as the tile.
                if (!Core.SafeDwg.LooksLikeDwg(tmp)) { try { System.IO.File.Delete(tmp); } catch { } error = "the kept tile did not write as a DWG"; return null; }
                return Data.Db.KeepTileFile(d, tmp, out error);
            }
            catch (Exception ex) { Core.Fault.Note("TileEditorRoom.KeepFromBlock — the tile's drawing was not kept", ex); error = ex.Message; return null; }
        }

        // Ctrl+Z in the tile's drawing takes the suite's Save back too, by one reversible step:
        // AutoCAD's own undo only ever put back the drawing, the tile stayed as it was saved.
        // A Save is remembered here so one undo of the drawing also takes the database back;
        // none is left when the tile's own block is gone. A REDO of the drawing after an undone
        // Save re-saves the tile.
        sealed class LastSave { public DrawnTileDef Def; public bool Undone; public string DocName = ""; public ObjectId BtrId = ObjectId.Null; public string Who = ""; }
        static LastSave _last;

        static void AfterUndo(Document doc)
        {
            var ls = _last;
            // One undo per save: Undone stops a second Ctrl+Z from taking the database back again.
            if (ls == null || ls.Undone || doc == null || !string.Equals(doc.Name ?? "", ls.DocName, StringComparison.OrdinalIgnoreCase)) return;
            // With the edit block never recorded, the drawing's undo did not touch this save, so
            // the database is left as it is.
            if (ls.BtrId.IsNull || ls.BtrId.IsErased) return;
            ls.Undone = true;
            try
            {
                bool had = Data.Db.PutBackPreviousDrawnTile(ls.Def.Id);
                DrawnTile.Forget(ls.Def.PatBase);
                var back = had ? Data.Db.DrawnTileById(ls.Def.Id) : null;
                if (back != null) DrawnTile.Register(back);
                // with no earlier tile, a first drawn tile is taken back
                bool killedDim = !had && (ls.Def.IsLook || !string.IsNullOrEmpty(ls.Def.PatternId)) && Data.Db.TakeBackFirstDrawnTile(ls.Def);
                Say(doc.Editor, had
                    ? "Ctrl+Z: the tile is back as it was before its Save."
                    : killedDim
                        ? "Ctrl+Z: the tile is taken back with the drawing; " + ls.Who + " has no drawn tile again (REDO brings it back)."
                        : "Ctrl+Z: the drawing is back; the tile had no earlier drawing, so it stays kept as saved.");
            }
            catch (Exception ex) { Core.Fault.Note("TileEditorRoom — the tile before its Save was not put back", ex); }
        }

        static void AfterRedo(Document doc)
        {
            var ls = _last;
            if (ls == null || !ls.Undone || doc == null || !string.Equals(doc.Name ?? "", ls.DocName, StringComparison.OrdinalIgnoreCase)) return;
            // The edit block erased by the save is erased again once the redo has run; an id that
            // is not erased means the redo brought back the editor's block, not the saved state.
            if (!ls.BtrId.IsErased) return;   // the editor's own block put back: this is not the suite's redo
            ls.Undone = false;
            try
            {
                Data.Db.SaveDrawnTile(ls.Def);
                DrawnTile.Register(ls.Def);
                Say(doc.Editor, "REDO: the tile is saved again.");
            }
            catch (Exception ex) { Core.Fault.Note("TileEditorRoom — the tile was not saved again on REDO", ex); }
        }

        static Polyline Rect(double x0, double y0, double x1, double y1)
        {
            var p = new Polyline(4);
            p.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0);
            p.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
            p.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0);
            p.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);
            p.Closed = true;
            return p;
        }

        static void Say(Editor ed, string s)
        {
            try { ed.WriteMessage("\n" + Core.Brand.LinePrefix + " The Tile › " + s); } catch { }
        }

        /// <summary>
        /// Rounded to one decimal with invariant digits: 400.04 shows as "400", 199.96 as "200",
        /// 12.25 as "12.3" or "12.2" by banker's rounding.
        /// </summary>
        static string N(double v) { return Math.Round(v, 1).ToString("0.#", Inv); }

        /// <summary>The tile's name for the undo line: the item's name and, for a block, its
        /// variant code.</summary>
        static string WhoWords(Session s, DrawnTileDef def)
        {
            var a = s != null ? s.Ask : null;
            string item = a != null && !string.IsNullOrWhiteSpace(a.ItemName) ? a.ItemName.Trim() : (def.Name ?? "the item");
            string who = item;
            try
            {
                var b = a != null && !string.IsNullOrEmpty(a.BlockId) ? LandscapeSuite.Data.Db.BlockJobFirst(a.BlockId) : null;
                var code = b == null ? null : Core.VariantCode.Of(b, a.VariantKey);
                if (!string.IsNullOrWhiteSpace(code)) who = item + " " + code.Trim();
            }
            catch (Exception ex) { Core.Fault.Note("TileEditorRoom — the variant's code was not read for the undo line", ex); }
            return who;
        }
    }
}
