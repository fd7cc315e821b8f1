using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The act of a Sheet Look: every layer of the drawing shown, greyed or hidden in one paper
    /// layout's viewports, the plot style table made current, the transparency switched on where
    /// a grey layer needs it, and the result saved as a layer state so a second click restores
    /// the drawing.
    /// </summary>
    public static class SheetLookAct
    {
        /// <summary>A layer's own name — its last "Parent|Child" segment, the way the suite keeps a child.</summary>
        public static string OwnName(string layer)
        {
            // A null name reads as empty, so an empty string comes back rather than a throw.
            var l = layer ?? "";
            // Only the last bar counts: "A|B|C" gives "C". A trailing bar, as in "A|", keeps the
            // whole name because no segment follows it.
            int bar = l.LastIndexOf('|');
            return bar >= 0 && bar < l.Length - 1 ? l.Substring(bar + 1) : l;
        }

        /// <summary>The outcome of a dressing, for the message line.</summary>
        public sealed class Dressed
        {
            public int Viewports;
            public int Shown, Grey, Hidden;
            public string TableWhy;   // set when the company plot table could not be chosen
            public string Refused;
            public ObjectId FirstViewport = ObjectId.Null;    // for the layer state
        }

        /// <summary>
        /// Dress one layout: every layer of the drawing's census classified by the catalogue; the
        /// look's state on every listed viewport — grey overrides, cleared overrides, or freeze
        /// where hiding — then the plot style table and the transparency. Per layout.
        /// </summary>
        public static Dressed Dress(Database db, Transaction tr, Layout lo, SheetLook look, string path)
        {
            var r = new Dressed();
            if (lo == null || look == null) { r.Refused = "nothing to dress"; return r; }
            if (lo.ModelType) { r.Refused = "a Sheet Look is for a paper layout; the Model tab stays as it is."; return r; }
            var ours = LayerState.Ours();
            var domains = LayerState.MapDomains();
            var first = PaperViewport.ListedFirst(lo);
            var vps = new List<Viewport>();
            // The layout's own block holds its viewports. The one PaperViewport picks out as the
            // listed first is left out of the dressing.
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(lo.BlockTableRecordId, OpenMode.ForRead))
                if (tr.GetObject(id, OpenMode.ForRead) is Viewport vp && !PaperViewport.Is(vp, first)) vps.Add(vp);
            // A layout that has never been opened can carry no viewports, so there is nothing to
            // override and nothing to save.
            if (vps.Count == 0)
            {
                r.Refused = "Layout " + lo.LayoutName + " has no viewport to dress yet (open it once, or add one).";
                return r;
            }
            r.Viewports = vps.Count;
            // The first dressed viewport is the one whose overrides the layer state later records.
            r.FirstViewport = vps[0].ObjectId;

            var look2 = LandscapeSuite.Core.LayerCensus.Read(db, tr, path);
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            var off = new ObjectIdCollection();
            var thaw = new ObjectIdCollection();
            foreach (var lf in look2.Layers)
            {
                var name = OwnName(lf.Name);
                // A name missing from the map leaves domain null, and it is passed on as an empty
                // string.
                string domain; domains.TryGetValue(name, out domain);
                var grp = LayerGroups.Of(name, ours.Has(name), LayerGroups.MostDomain(lf), domain ?? "");
                var kind = SheetLooks.GroupOf(name, grp, LayerState.TagDomainOf(name), lf.Plot);
                // Layers the look does not classify are left as they are, and so is a census name
                // the layer table lacks. Neither is counted.
                if (kind == null || !lt.Has(lf.Name)) continue;
                var ltr = lt[lf.Name];
                char state = look.StateOf(kind);
                // A hidden layer gets no overrides. It is only frozen in the viewports further
                // down.
                if (state == 'H') { off.Add(ltr); r.Hidden++; continue; }
                // Every shown or grey layer is thawed explicitly, so a layer a previous look froze
                // comes back.
                thaw.Add(ltr);
                var layer = (LayerTableRecord)tr.GetObject(ltr, OpenMode.ForWrite);
                foreach (Viewport vp in vps)
                {
                    var ovr = layer.GetViewportOverrides(vp.ObjectId);
                    if (state == 'G')
                    {
                        // Grey is colour index 8 with transparency 128, applied per viewport so
                        // the layer's own colour stays untouched elsewhere.
                        ovr.Color = Color.FromColorIndex(ColorMethod.ByAci, 8);
                        ovr.Transparency = new Transparency(128);
                    }
                    else if (layer.HasViewportOverrides(vp.ObjectId)) ovr.RemoveOverrides();
                }
                if (state == 'G') r.Grey++; else r.Shown++;
            }
            // the viewports thaw the shown layers first, then freeze the hidden ones
            foreach (Viewport vp in vps)
            {
                vp.UpgradeOpen();
                // Both calls are skipped on an empty collection, so a look with nothing to thaw or
                // freeze leaves the viewport alone.
                if (thaw.Count > 0) vp.ThawLayersInViewport(thaw.GetEnumerator());
                if (off.Count > 0) vp.FreezeLayersInViewport(off.GetEnumerator());
            }
            // the layout's settings — read, then write
            lo.UpgradeOpen();
            var pv = PlotSettingsValidator.Current;
            // RefreshLists is called before reading the style sheet list, so the names offered
            // match this layout's device.
            pv.RefreshLists(lo);
            var have = new List<string>();
            foreach (string t in pv.GetPlotStyleSheetList()) have.Add(t);
            // A null refusal means the look's table is available. Otherwise the current table
            // stays and the reason goes to the message line.
            r.TableWhy = PageSetupAct.Refusal(have, look.PlotStyle);
            if (r.TableWhy == null)
            {
                pv.SetCurrentStyleSheet(lo, look.PlotStyle);
                lo.PlotPlotStyles = true;
            }
            // A grey layer relies on transparency, so plotting transparency is forced on whenever
            // any layer went grey, even if the look leaves it off.
            lo.PlotTransparency = look.Transparency || r.Grey > 0;
            return r;
        }

        /// <summary>
        /// Save the dressed state as the look's layer state — on/off, freeze, colour and
        /// transparency, with the viewport overrides of the first viewport — so a restore brings
        /// the dressing back.
        /// </summary>
        public static void SaveState(Database db, SheetLook look, ObjectId firstVp)
        {
            // Without a dressed viewport there are no per-viewport overrides to capture, so
            // nothing is saved.
            if (db == null || look == null || firstVp.IsNull) return;
            try
            {
                var mgr = db.LayerStateManager;
                var stateName = SheetLooks.StateName(look.Name);
                // Any state of the same name is deleted first, so a re-dress replaces it rather
                // than failing.
                if (mgr.HasLayerState(stateName)) mgr.DeleteLayerState(stateName);
                mgr.SaveLayerState(stateName,
                    LayerStateMasks.On | LayerStateMasks.Frozen | LayerStateMasks.Color |
                    LayerStateMasks.CurrentViewport | LayerStateMasks.Transparency, firstVp);
            }
            catch (System.Exception ex) { Fault.Note("SheetLookAct — the layer state was not saved", ex); }
        }

        /// <summary>Dress a layout with a Sheet Look, remember which layout wears it, and say the result on the message line.</summary>
        public static bool Apply(SheetLook look, string layoutName)
        {
            if (look == null) return false;
            string said = null;
            bool done = false;
            Dressed d = null;
            // The second delegate runs after the transaction and saves the layer state only when
            // the dressing completed.
            bool ok = CommandBridge.RunInDocument(
                delegate(Document doc, Transaction tr)
                {
                    var db = doc.Database;
                    // the layout the identifier named — the focused tab can be another
                    // drawing's layout; the app's tab only when none was named.
                    var wantLayout = string.IsNullOrEmpty(layoutName)
                        ? System.Convert.ToString(Application.GetSystemVariable("CTAB")) : layoutName;
                    var lays = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                    if (!lays.Contains(wantLayout))
                    {
                        said = "the layout \"" + wantLayout + "\" is not in this drawing.";
                        return;
                    }
                    var lo = (Layout)tr.GetObject(lays.GetAt(wantLayout), OpenMode.ForRead);
                    d = Dress(db, tr, lo, look, doc.Name);
                    if (d.Refused != null) { said = d.Refused; return; }
                    said = "\"" + look.Name + "\" on Layout " + wantLayout + " (" + d.Viewports + (d.Viewports == 1 ? " viewport" : " viewports") + "): " + d.Shown + " shown, " + d.Grey + " grey, " + d.Hidden + " hidden" + (d.TableWhy == null ? ", " + look.PlotStyle : "; the table stays: " + d.TableWhy);
                    done = true;
                },
                delegate(Document doc)
                {
                    // A refused or missing layout leaves done false, so no layer state is written.
                    if (!done || d == null) return;
                    SaveState(doc.Database, look, d.FirstViewport);
                });
            if (ok && done)
            {
                try
                {
                    // The look is remembered only for a drawing that has a saved path, keyed by
                    // that path and the layout name.
                    var saved = DrawingPath.Saved(Application.DocumentManager.MdiActiveDocument.Name);
                    if (saved != null)
                        Db.SetSetting(SheetLooks.OnKey(saved, string.IsNullOrEmpty(layoutName)
                            ? System.Convert.ToString(Application.GetSystemVariable("CTAB")) : layoutName), look.Name);
                }
                catch (System.Exception ex) { Fault.Note("SheetLookAct — which layout wears the look was not kept", ex); }
            }
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null && said != null)
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " LSSHEETLOOK: " + said +
                        (done ? " Saved as the layer state \"" + SheetLooks.StateName(look.Name) + "\" — one undo." : "") + "\n");
            }
            catch { }
            // True only when the document command ran and the layout was actually dressed.
            return ok && done;
        }
    }
}
