/*
 * Runs the setting-out commands: moving a bed edge onto the paving's joint, offsets along curves,
 * running dimensions from a datum, dimensions or labels from a hard line, and a greyed viewport
 * look. Most command entry points first look up their own name in _queued under the Gate lock and
 * hand off to Execute when it is queued. Otherwise they collect every pick on the Editor first,
 * then do the drawing work inside CommandBridge.RunInDocument with a transaction. Several set
 * Inside and Current around that work and clear them in a finally. The work returns a message
 * string that SetOutActs.Say reports, and exceptions in the commands go to Stopped with the
 * command's name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.SetOut;
using LandscapeSuite.Drawing.Laying;
using LandscapeSuite.UI;

namespace LandscapeSuite.Core
{
    public static partial class ActCommands
    {
        // ----- A BED EDGE — onto the paving's joint -----

        /// <summary>Asks first, then moves the one bed edge onto the paving's joint.</summary>
        internal static void MoveEdgeAct(Document doc, string door)
        {
            // A null document or an empty door string returns at once, with no prompt and no
            // message.
            if (doc == null || string.IsNullOrEmpty(door)) return;
            var pk = new PromptKeywordOptions(
                "\n" + Brand.LinePrefix + " Move this bed edge onto the paving's joint? Only that" +
                " edge moves; the area follows it, and the lay reads Out of Date for its Re-Lay."
                + " [Yes/No] <No>: ");
            pk.Keywords.Add("Yes");
            pk.Keywords.Add("No");
            pk.Keywords.Default = "No";
            pk.AllowNone = true;
            // The message already spells out [Yes/No] <No>, so the keywords are not appended a
            // second time.
            pk.AppendKeywordsToMessage = false;
            var kw = doc.Editor.GetKeywords(pk);
            // Only an explicit Yes goes on. Enter (None), No and a cancel all report "kept" and
            // leave the drawing untouched.
            if (kw.Status != PromptStatus.OK || kw.StringResult != "Yes")
            { SetOutActs.Say(doc, "kept — the edge stays where it is."); return; }
            // why stays null when MoveEdge succeeds. A non-null string is a reason it did not
            // move, and it is shown in place of the success text.
            string why = null;
            CommandBridge.RunInDocument((Autodesk.AutoCAD.ApplicationServices.Document d, Transaction tr) =>
                why = SetOutChecksDraw.MoveEdge(d.Database, tr, door));
            SetOutActs.Say(doc, why != null ? why
                : "the edge is on the joint; the slivers are gone from it. Health names the lay"
                  + " for its Re-Lay. One Ctrl+Z takes it back.");
        }

        // ----- SET OUT CURVES -----

        private static void SetOutCurvesCommand(Document doc)
        {
            // NaN is the signal for SetOutCurvesAct to ask for the spacing on the command line.
            SetOutCurvesAct(doc, double.NaN);
        }

        /// <summary>Offsets along the picked curves; a NaN spacing is asked for, with one metre
        /// in drawing units as the default.</summary>
        internal static string SetOutCurvesAct(Document doc, double spacing)
        {
            var ed = doc.Editor;
            // The filter goes by DXF start name, so only lightweight polylines, arcs, circles and
            // splines can be picked. It does not check whether a polyline actually has curved
            // segments.
            var sel = ed.GetSelection(new PromptSelectionOptions {
                MessageForAdding = "\n" + Brand.LinePrefix + " Select the curves to set out (arcs, circles, curved polylines, splines): " },
                new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE,ARC,CIRCLE,SPLINE") }));
            // A cancelled or empty selection returns null, and nothing is reported.
            if (sel.Status != PromptStatus.OK || sel.Value == null) return null;
            // If the unit lookup throws, the drawing is treated as having 1000 mm per unit.
            double mmPerUnit = 1000.0;
            try { mmPerUnit = ThumbnailService.MmPerUnitOf(doc.Database); }
            catch { mmPerUnit = 1000.0; }
            // every is one metre in drawing units. For example, 1 mm per unit gives 1000, 10 gives
            // 100, and 1000 gives 1. A non-positive lookup falls back to 1000, which gives 1.
            double every = 1000.0 / (mmPerUnit > 0.0 ? mmPerUnit : 1000.0);
            // The default is written with the invariant culture, so it always shows a '.' decimal
            // point. The options are built even when a spacing is passed in, but they are used
            // only for the prompt.
            var po = new PromptDoubleOptions("\n" + Brand.LinePrefix +
                " A free-form curve's offsets every (drawing units) <" +
                every.ToString(CultureInfo.InvariantCulture) + ">: ")
            { AllowNone = true, AllowNegative = false, AllowZero = false, DefaultValue = every, UseDefaultValue = true };
            // A spacing passed in by the caller skips the prompt, and it is not checked here for
            // zero or negative values.
            if (double.IsNaN(spacing))
            {
                var pr = ed.GetDouble(po);
                // Enter (None) takes the default metre. Any other non-OK status abandons the
                // command and returns null.
                if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None) return null;
                spacing = pr.Status == PromptStatus.OK ? pr.Value : every;
            }
            // The ids and the UCS turn are gathered on the editor before the document context runs
            // the write.
            var ids = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>(sel.Value.GetObjectIds());
            double turn = SetOutMarks.UcsTurn(ed);
            string line = null;
            // Current names the command SetOutDim while the write runs. The finally clears both
            // Inside and Current even if Write throws, and the exception then reaches the caller.
            Inside = true; Current = ActCommands.SetOutDim;
            try { CommandBridge.RunInDocument((Autodesk.AutoCAD.ApplicationServices.Document d, Transaction tr) =>
                line = SetOutCurvesDraw.Write(d.Database, tr, ids, spacing, turn)); }
            finally { Inside = false; Current = null; }
            SetOutActs.Say(doc, line);
            return line;
        }

        // ----- SET OUT FROM A DATUM -----

        internal static string SetOutDatumAct(Document doc)
        {
            var ed = doc.Editor;
            Point3d datum;
            string marker;
            if (!CoordTags.PickPointOrMarker(doc, "\n" + Brand.LinePrefix +
                " Pick the datum (the point the running dimensions start from)", out datum, out marker))
                return null;
            // The handle is the text after the first '|' in the marker, so "abc|def" gives "def".
            // An empty marker, or one with no '|', gives "".
            string markHandle = string.IsNullOrEmpty(marker) || marker.IndexOf('|') < 0
                ? "" : marker.Substring(marker.IndexOf('|') + 1);
            // Only points and block references can be set out from the datum.
            var sel = ed.GetSelection(new PromptSelectionOptions {
                MessageForAdding = "\n" + Brand.LinePrefix + " Select the things to set out from the datum: " },
                new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT,INSERT") }));
            if (sel.Status != PromptStatus.OK || sel.Value == null) return null;
            var ids = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>(sel.Value.GetObjectIds());
            double turn = SetOutMarks.UcsTurn(ed);
            string line = null;
            Inside = true; Current = ActCommands.SetOutDim;
            try { CommandBridge.RunInDocument((Autodesk.AutoCAD.ApplicationServices.Document d, Transaction tr) =>
                line = SetOutDatumDraw.Write(d.Database, tr, datum, turn, ids, markHandle)); }
            finally { Inside = false; Current = null; }
            SetOutActs.Say(doc, line);
            return line;
        }

        // ----- SET OUT -----

        [CommandMethod(ActCommands.SetOutDim)]
        public static void CmdSetOutDim()
        {
            // The _queued lookup is done under Gate. A queued SetOutDim runs through Execute
            // instead of this interactive path.
            bool queued; lock (Gate) queued = _queued.ContainsKey(ActCommands.SetOutDim);
            if (queued) { Execute(ActCommands.SetOutDim); return; }
            try
            {
                PluginEntry.EnsurePalette();
                if (!PluginEntry.RequireJob("Setting Out", false)) return;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // A true result from DrawingLock.Refuse stops the command before any prompt.
                if (DrawingLock.Refuse(ActCommands.SetOutDim)) return;
                // the kind first — a line, a datum or curves; one command answers all three
                var ed = doc.Editor;
                var pk = new PromptKeywordOptions("\n" + Brand.LinePrefix +
                    " Set out from [Line/Datum/Curves] <Line>: ");
                pk.Keywords.Add("Line");
                pk.Keywords.Add("Datum");
                pk.Keywords.Add("Curves");
                pk.Keywords.Default = "Line";
                pk.AllowNone = true;
                pk.AppendKeywordsToMessage = false;
                var kind = ed.GetKeywords(pk);
                // Cancel ends the command. Enter (None) falls through to the Line path, the same
                // as choosing Line.
                if (kind.Status != PromptStatus.OK && kind.Status != PromptStatus.None) return;
                if (kind.Status == PromptStatus.OK && kind.StringResult == "Datum")
                {
                    SetOutDatumAct(doc);
                    return;
                }
                if (kind.Status == PromptStatus.OK && kind.StringResult == "Curves")
                {
                    SetOutCurvesCommand(doc);
                    return;
                }
                // The UCS turn is captured before AskDim runs its prompts.
                var q = new SetOutFromActs.DimRequest { Turn = SetOutMarks.UcsTurn(ed) };
                // AskDim fills q and returns false on any cancel, so nothing is written.
                if (!AskDim(doc, q)) return;
                string msg = null;
                // Inside is set only around the write, not during the prompts above it.
                Inside = true; Current = ActCommands.SetOutDim;
                try { CommandBridge.RunInDocument((Autodesk.AutoCAD.ApplicationServices.Document d, Transaction tr) =>
                    msg = SetOutFromActs.WriteDims(d.Database, tr, q)); }
                finally { Inside = false; Current = null; }
                SetOutActs.Say(doc, msg);
            }
            catch (System.Exception ex) { Stopped(ActCommands.SetOutDim, ex); }
        }

        /// <summary>The command line's picks for setting out from a line.</summary>
        internal static bool AskDim(Document doc, SetOutFromActs.DimRequest q)
        {
            var ed = doc.Editor;
            var pe = new PromptEntityOptions("\n" + Brand.LinePrefix +
                " Select the hard line to set out from (a kerb, an edging, an area's edge): ");
            pe.SetRejectMessage("\n" + Brand.LinePrefix + " A polyline, a line, an arc or an area's hatch.");
            // With exact matching, only these classes are accepted and their subclasses are
            // rejected. Polyline is the lightweight class, so 2D and 3D polylines are turned away.
            pe.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), true);
            pe.AddAllowedClass(typeof(Line), true);
            pe.AddAllowedClass(typeof(Arc), true);
            pe.AddAllowedClass(typeof(Hatch), true);
            var er = ed.GetEntity(pe);
            if (er.Status != PromptStatus.OK) return false;
            q.Line = er.ObjectId;
            var sel = ed.GetSelection(new PromptSelectionOptions {
                MessageForAdding = "\n" + Brand.LinePrefix + " Select the things to set out from it (trees, furniture, points): " },
                new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT,INSERT") }));
            if (sel.Status != PromptStatus.OK || sel.Value == null) return false;
            // The picked ids are appended to the request's Things list.
            q.Things.AddRange(sel.Value.GetObjectIds());
            // how the things are set out, and where the chainage starts
            var mk = new PromptKeywordOptions("\n" + Brand.LinePrefix +
                " How are they set out [Dimensions/Labels/Point] <Dimensions>: ");
            mk.Keywords.Add("Dimensions");
            mk.Keywords.Add("Labels");
            mk.Keywords.Add("Point");
            mk.Keywords.Default = "Dimensions";
            mk.AllowNone = true;
            mk.AppendKeywordsToMessage = false;
            var km = ed.GetKeywords(mk);
            if (km.Status != PromptStatus.OK && km.Status != PromptStatus.None) return false;
            // Enter takes the default, Dimensions.
            var word = km.Status == PromptStatus.None ? "Dimensions" : km.StringResult;
            // "Labels" maps to Labels and "Point" to PointOnly. Any other word maps to Dimensions.
            q.Mode = word == "Labels" ? DimMode.Labels : word == "Point" ? DimMode.PointOnly : DimMode.Dimensions;
            var sk = new PromptKeywordOptions("\n" + Brand.LinePrefix +
                " Chainage starts at [Start/Point] <Start>: ");
            sk.Keywords.Add("Start");
            sk.Keywords.Add("Point");
            sk.Keywords.Default = "Start";
            sk.AllowNone = true;
            sk.AppendKeywordsToMessage = false;
            var ko = ed.GetKeywords(sk);
            if (ko.Status != PromptStatus.OK && ko.Status != PromptStatus.None) return false;
            // Only an explicit Point asks for a start point. Enter keeps FromPoint false and
            // leaves Start as it was.
            if (ko.Status == PromptStatus.OK && ko.StringResult == "Point")
            {
                var sp = ed.GetPoint("\n" + Brand.LinePrefix + " Pick where the chainage starts: ");
                if (sp.Status != PromptStatus.OK) return false;
                q.FromPoint = true;
                // GetPoint returns a point in the current UCS. Transforming it by
                // CurrentUserCoordinateSystem stores it in world coordinates.
                q.Start = sp.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            }
            return true;
        }

        [CommandMethod(ActCommands.SetOutFollow)]
        public static void CmdSetOutFollow()
        {
            // Unlike SetOutDim, this command does no palette or job check. It passes the active
            // document, which may be null, straight to Follow.
            bool queued; lock (Gate) queued = _queued.ContainsKey(ActCommands.SetOutFollow);
            if (queued) { Execute(ActCommands.SetOutFollow); return; }
            if (DrawingLock.Refuse(ActCommands.SetOutFollow)) return;
            // The catch runs before the finally, so Stopped is called while Inside and Current
            // still name this command.
            Inside = true; Current = ActCommands.SetOutFollow;
            try { SetOutFromCommands.Follow(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, null); }
            catch (System.Exception ex) { Stopped(ActCommands.SetOutFollow, ex); }
            finally { Inside = false; Current = null; }
        }

        [CommandMethod(ActCommands.SetOutKeep)]
        public static void CmdSetOutKeep()
        {
            // Same pattern as SetOutFollow, with Keep doing the work.
            bool queued; lock (Gate) queued = _queued.ContainsKey(ActCommands.SetOutKeep);
            if (queued) { Execute(ActCommands.SetOutKeep); return; }
            if (DrawingLock.Refuse(ActCommands.SetOutKeep)) return;
            Inside = true; Current = ActCommands.SetOutKeep;
            try { SetOutFromCommands.Keep(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, null); }
            catch (System.Exception ex) { Stopped(ActCommands.SetOutKeep, ex); }
            finally { Inside = false; Current = null; }
        }

        /// <summary>Opens the Setting Out window with what was picked before — from the
        /// hatch's context menu, else the implied selection.</summary>
        [CommandMethod(ActCommands.SetOutWin, CommandFlags.UsePickSet)]
        public static void CmdSetOut()
        {
            // UsePickSet on the command lets SelectImplied see what was selected before it
            // started.
            bool queued; lock (Gate) queued = _queued.ContainsKey(ActCommands.SetOutWin);
            if (queued) { Execute(ActCommands.SetOutWin); return; }
            try
            {
                PluginEntry.EnsurePalette();
                if (!PluginEntry.RequireJob("Setting Out", false)) return;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // Ids left pending by the hatch context menu take precedence over the implied
                // selection.
                Autodesk.AutoCAD.DatabaseServices.ObjectId[] pending =
                    HatchContextMenu.TakePending(doc);
                // The implied selection is read only when the menu left nothing. A throw, or an
                // empty selection, leaves pending null.
                if (pending == null) try
                {
                    var sel = doc.Editor.SelectImplied();
                    if (sel.Status == PromptStatus.OK && sel.Value != null && sel.Value.Count > 0)
                        pending = sel.Value.GetObjectIds();
                }
                catch { pending = null; }
                // The window opens even with nothing pending. pending can be null here.
                SetOutWindow.Open(doc, pending, null);
            }
            catch (System.Exception ex) { Stopped(ActCommands.SetOutWin, ex); }
        }

        /// <summary>
        /// Window-driven variant of AskDim. The caller chooses the mode and whether the chainage
        /// starts from a point, and may pass the things already picked.
        /// </summary>
        internal static string SetOutDimAct(Document doc, DimMode mode, bool fromPoint,
            Autodesk.AutoCAD.DatabaseServices.ObjectId[] picked)
        {
            var ed = doc.Editor;
            var q = new SetOutFromActs.DimRequest { Turn = SetOutMarks.UcsTurn(ed), Mode = mode };
            var pe = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions("\n" + Brand.LinePrefix +
                " Select the hard line to set out from (a kerb, an edging, an area's edge): ");
            pe.SetRejectMessage("\n" + Brand.LinePrefix + " A polyline, a line, an arc or an area's hatch.");
            pe.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), true);
            pe.AddAllowedClass(typeof(Line), true);
            pe.AddAllowedClass(typeof(Arc), true);
            pe.AddAllowedClass(typeof(Hatch), true);
            var er = ed.GetEntity(pe);
            if (er.Status != PromptStatus.OK) return null;
            q.Line = er.ObjectId;
            // the things picked before; asked for when there are none
            var named = (picked ?? new Autodesk.AutoCAD.DatabaseServices.ObjectId[0]).Where(
                i => !i.IsNull && !i.IsErased &&
                    (i.ObjectClass.DxfName == "INSERT" || i.ObjectClass.DxfName == "POINT")).ToList();
            // The selection prompt appears only when nothing usable survived the filter.
            if (named.Count == 0)
            {
                var sel = ed.GetSelection(new PromptSelectionOptions {
                    MessageForAdding = "\n" + Brand.LinePrefix + " Select the things to set out from it: " },
                    new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT,INSERT") }));
                if (sel.Status != PromptStatus.OK || sel.Value == null) return null;
                named.AddRange(sel.Value.GetObjectIds());
            }
            q.Things.AddRange(named);
            if (fromPoint)
            {
                var sp = ed.GetPoint("\n" + Brand.LinePrefix + " Pick where the chainage starts: ");
                if (sp.Status != PromptStatus.OK) return null;
                q.FromPoint = true;
                q.Start = sp.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            }
            string msg = null;
            // Unlike the command path, Inside and Current are not set around this write.
            CommandBridge.RunInDocument((Autodesk.AutoCAD.ApplicationServices.Document d, Transaction tr) =>
                msg = SetOutFromActs.WriteDims(d.Database, tr, q));
            SetOutActs.Say(doc, msg);
            return msg;
        }

        /// <summary>
        /// This command has no _queued check.
        /// </summary>
        [CommandMethod(ActCommands.SetOutLook)]
        public static void CmdSetOutLook()
        {
            try
            {
                PluginEntry.EnsurePalette();
                if (!PluginEntry.RequireJob("Setting Out Look", false)) return;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (DrawingLock.Refuse(ActCommands.SetOutLook)) return;
                var ed = doc.Editor;
                var pe = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions("\n" + Brand.LinePrefix +
                    " Select the viewport that shows the setting out (on a layout): ");
                pe.SetRejectMessage("\n" + Brand.LinePrefix + " A layout viewport.");
                // Only a Viewport entity, matched exactly, is accepted.
                pe.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Viewport), true);
                var er = ed.GetEntity(pe);
                if (er.Status != PromptStatus.OK) return;
                int layers = 0;
                Inside = true; Current = ActCommands.SetOutLook;
                try
                {
                    CommandBridge.RunInDocument((Autodesk.AutoCAD.ApplicationServices.Document d, Transaction tr) =>
                        layers = ApplyLook(d.Database, tr, er.ObjectId));
                }
                finally { Inside = false; Current = null; }
                // The count is pluralised: 1 gives "1 area layer", 3 gives "3 area layers".
                SetOutActs.Say(doc, "the Setting Out look on this viewport: " + layers +
                    " area layer" + (layers == 1 ? "" : "s") + " grey here, " + CoordFormat.Layer +
                    " in full ink; kept as the layer state \"" + SetOutLookState +
                    "\". The model is untouched. One Ctrl+Z takes it back.");
            }
            catch (System.Exception ex) { Stopped(ActCommands.SetOutLook, ex); }
        }

        /// <summary>Greys the layers of the planted hatches on this viewport only, thaws the
        /// coordinate layer there, and keeps the result as a layer state.</summary>
        internal static int ApplyLook(Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.ObjectId vpId)
        {
            // The viewport is opened for write because the coordinate layer is thawed in it below.
            var vp = (Autodesk.AutoCAD.DatabaseServices.Viewport)tr.GetObject(vpId,
                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
            // A set keeps each layer once. For example, five plant hatches on two layers give n =
            // 2.
            var layers = new HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db),
                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            // Only model space is scanned, and each entry's DXF name is read before the object is
            // opened.
            foreach (var id in ms)
            {
                string dxf;
                // An id whose class cannot be read is skipped, not allowed to fail the whole look.
                try { dxf = id.ObjectClass.DxfName; } catch { continue; }
                if (dxf != "HATCH") continue;
                var h = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                    as Autodesk.AutoCAD.DatabaseServices.Hatch;
                string ltype, sw;
                // PlantIdentity decides which hatches count as planted; its two out values are not
                // used here.
                if (h != null && CountEngine.PlantIdentity(h, out ltype, out sw))
                    layers.Add(h.LayerId);
            }
            int n = 0;
            foreach (var lid in layers)
            {
                var lay = (Autodesk.AutoCAD.DatabaseServices.LayerTableRecord)tr.GetObject(
                    lid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                // ACI 8 is set as a per-viewport colour override. The layer's own colour, and the
                // model, stay as they were.
                lay.GetViewportOverrides(vpId).Color =
                    Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 8);
                n++;
            }
            // The coordinate layer is fetched through LayerState.Ensure so there is an id to thaw.
            var coordsId = LayerState.Ensure(db, tr, CoordFormat.Layer, 0);
            try
            {
                var on = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId> { coordsId };
                // A failure to thaw is swallowed. The greying above still stands.
                vp.ThawLayersInViewport(on.GetEnumerator());
            }
            catch { }
            // one state per drawing, replaced each time
            try
            {
                var lsm = db.LayerStateManager;
                // The old state of the same name is deleted first, so saving replaces it.
                if (lsm.HasLayerState(SetOutLookState)) lsm.DeleteLayerState(SetOutLookState);
                // On, frozen and colour are saved against this viewport, so the per-viewport
                // overrides are part of the state.
                lsm.SaveLayerState(SetOutLookState,
                    Autodesk.AutoCAD.DatabaseServices.LayerStateMasks.On
                    | Autodesk.AutoCAD.DatabaseServices.LayerStateMasks.Frozen
                    | Autodesk.AutoCAD.DatabaseServices.LayerStateMasks.Color, vpId);
            }
            catch (System.Exception ex) { Fault.Note("ActCommands.LSSETOUTLOOK — the layer state was not kept", ex); }
            // The result counts layers greyed, not hatches found.
            return n;
        }

        // ----- PUT IT ON THE GRID -----

        [CommandMethod(ActCommands.ShapeGrid)]
        public static void CmdShapeGrid()
        {
            // Same queued, lock and flag pattern as the other setting-out commands, with
            // ShapeHealth.PutOnGrid doing the work.
            bool queued; lock (Gate) queued = _queued.ContainsKey(ActCommands.ShapeGrid);
            if (queued) { Execute(ActCommands.ShapeGrid); return; }
            if (DrawingLock.Refuse(ActCommands.ShapeGrid)) return;
            Inside = true; Current = ActCommands.ShapeGrid;
            try { ShapeHealth.PutOnGrid(
Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, null); }
            catch (System.Exception ex) { Stopped(ActCommands.ShapeGrid, ex); }
            finally { Inside = false; Current = null; }
        }

        // ----- CHECK IT LATER -----

        [CommandMethod(ActCommands.ShapeKeep)]
        public static void CmdShapeKeep() => Execute(ActCommands.ShapeKeep);
    }
}
