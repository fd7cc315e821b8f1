using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Drawing;
using LandscapeSuite.UI;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Core
{
    public static partial class ActCommands
    {
        // ---- The ribbon's Tags panel, and the Health doors that erase tags ----
        // Each door name below is the one PluginEntry resumes with once a project is open.

        /// <summary>Tag One: click a plant, a hatch or a run, its tag is laid, until Esc.</summary>
        [CommandMethod(TagOne)]
        public static void CmdTagOne()
        {
            TagOrigin.Door(TagOne);
            if (!PluginEntry.RequireJob("Tag One", false)) return;
            Typed(TagOne, () => CalloutPlacer.TagOneAny(TagRuns.Kind.None));
        }

        /// <summary>Tag All: every plant, hatch and run with no tag, in one act — the palette's door.</summary>
        [CommandMethod(TagAll)]
        public static void CmdTagAll()
        {
            TagOrigin.Door(TagAll);
            PluginEntry.EnsurePalette();
            if (!PluginEntry.RequireJob("Tag All", false)) return;
            try { PluginEntry.View?.TagAllDoor(SuitePalette.TagAllRequest()); }
            catch (System.Exception ex) { Stopped(TagAll, ex); }
        }

        /// <summary>Tag Selected: what is selected, or what the ribbon handed over, or what is
        /// selected now, once — plants, hatches and runs alike, to the palette's door.</summary>
        [CommandMethod(TagSel, CommandFlags.UsePickSet)]
        public static void CmdTagSel()
        {
            TagOrigin.Door(TagSel);
            PluginEntry.EnsurePalette();
            if (!PluginEntry.RequireJob("Tag Selected", false)) return;
            try
            {
                Document doc = CoreApp.DocumentManager.MdiActiveDocument;
                if (doc == null || PluginEntry.View == null) return;
                ObjectId[] ids = null;
                PromptSelectionResult implied = doc.Editor.SelectImplied();
                if (implied.Status == PromptStatus.OK && implied.Value != null && implied.Value.Count > 0)
                    ids = implied.Value.GetObjectIds();
                if (ids == null) ids = TakeRibbonPick(doc);
                if (ids == null)
                {
                    PromptSelectionResult sel = doc.Editor.GetSelection(new PromptSelectionOptions
                    { MessageForAdding = "\n" + Brand.LinePrefix + " Select the plants, hatches and runs to tag: " });
                    if (sel.Status != PromptStatus.OK || sel.Value == null) return;
                    ids = sel.Value.GetObjectIds();
                }
                try { doc.Editor.SetImpliedSelection(new ObjectId[0]); } catch { }
                var blocks = new HashSet<ObjectId>();
                var hatches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var runs = new HashSet<ObjectId>();
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        if (id.IsNull || id.IsErased || id.Database != doc.Database) continue;
                        DBObject o = tr.GetObject(id, OpenMode.ForRead);
                        if (o is BlockReference) blocks.Add(id);
                        else if (o is Hatch) hatches.Add(o.Handle.ToString());
                        else if (o is Curve) runs.Add(id);
                    }
                    tr.Commit();
                }
                PluginEntry.View.TagSelectedDoor(blocks, hatches, null, runs);
            }
            catch (System.Exception ex) { Stopped(TagSel, ex); }
        }

        /// <summary>Group Tag: plants of one item picked, then one ×N tag on a line through them.</summary>
        [CommandMethod(TagGroup)]
        public static void CmdTagGroup()
        {
            TagOrigin.Door(TagGroup);
            if (!PluginEntry.RequireJob("Group Tag", false)) return;
            Typed(TagGroup, () => CalloutPlacer.TagCountGroup());
        }

        /// <summary>Mirror: the picked tags flip to the other side of their arrow; the arrow stays.</summary>
        [CommandMethod(TagMirrorX)]
        public static void CmdTagMirrorX()
        {
            if (!PluginEntry.RequireJob("Mirror Left–Right", false)) return;
            Typed(TagMirrorX, () => CalloutPlacer.MirrorTags(true));
        }

        [CommandMethod(TagMirrorY)]
        public static void CmdTagMirrorY()
        {
            if (!PluginEntry.RequireJob("Mirror Up–Down", false)) return;
            Typed(TagMirrorY, () => CalloutPlacer.MirrorTags(false));
        }

        /// <summary>Check Spacing: every tag judged and lit as Tag All judges it; nothing moves.</summary>
        [CommandMethod(TagClashCmd)]
        public static void CmdTagClash()
        {
            Typed(TagClashCmd, () => Line(CalloutPlacer.CheckForClash(CoreApp.DocumentManager.MdiActiveDocument)));
        }

        /// <summary>Check All Tags: every tag the suite did not make lit, a chip counting each kind.</summary>
        [CommandMethod(TagCheck)]
        public static void CmdTagCheck()
        {
            Typed(TagCheck, () => TagOriginHealth.Show(CoreApp.DocumentManager.MdiActiveDocument, "", true));
        }

        /// <summary>Opens the Placement Settings window.</summary>
        [CommandMethod(TagPlace, CommandFlags.NoUndoMarker)]
        public static void CmdTagPlace()
        {
            PluginEntry.EnsurePalette();
            if (!PluginEntry.RequireJob("Placement Settings")) return;
            try { PlacementSettingsWindow.Open(); }
            catch (System.Exception ex) { Fault.Note("ActCommands.LSTAGPLACE - the window did not open", ex); }
        }

        /// <summary>Health's removes, queued by their rows (ActCommands.Run) so each is one undo.</summary>
        [CommandMethod(TagOriginRemove)]
        public static void CmdTagOriginRemove() { Execute(TagOriginRemove); }

        [CommandMethod(TagTwiceRemove)]
        public static void CmdTagTwiceRemove() { Execute(TagTwiceRemove); }
    }
}
