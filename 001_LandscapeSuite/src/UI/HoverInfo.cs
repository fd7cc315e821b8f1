using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// What the suite says about the object under the pointer: the hover settings as the user
    /// left them (read back at start), and the health findings about one object, counted for
    /// the context menu's "Look at It in Health (n)" and shown in Project Health.
    /// </summary>
    internal static class HoverInfo
    {
        /// <summary>The card opens only while Ctrl is held.</summary>
        public static bool CtrlOnly { get; private set; }
        /// <summary>The object under the pointer is lit while its card shows.</summary>
        public static bool LightIt { get; private set; } = true;

        /// <summary>The hover settings as last saved.</summary>
        public static void RestoreFromSettings()
        {
            try
            {
                CtrlOnly = Db.GetSetting(HoverGate.CtrlKey) == "1";
                string lit = Db.GetSetting(HoverGate.LitKey);
                LightIt = string.IsNullOrEmpty(lit) || lit != "0";
            }
            catch (Exception ex) { Fault.Note("HoverInfo.RestoreFromSettings", ex); }
        }

        /// <summary>How many of the project's findings are about this object.</summary>
        public static int HealthLookCount(ObjectId id)
        {
            return About(id).Count;
        }

        /// <summary>Says the selected object's findings on the command line and opens Project Health.</summary>
        public static void HealthLookGo()
        {
            try
            {
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                var view = PluginEntry.View;
                if (doc == null || view == null) return;
                PromptSelectionResult r = doc.Editor.SelectImplied();
                if (r.Status != PromptStatus.OK || r.Value == null || r.Value.Count != 1) return;
                ObjectId id = r.Value.GetObjectIds()[0];
                var found = About(id);
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + found.Count + " finding" + (found.Count == 1 ? "" : "s")
                                        + " about this object" + (found.Count > 0 ? ": " + string.Join(" · ", found.ConvertAll(p => p.Text ?? "").ToArray()) : "") + "\n");
                view.ShowProjectHealth();
            }
            catch (Exception ex) { Fault.Note("HoverInfo.HealthLookGo", ex); }
        }

        // The findings about the object: by its drawing and handle.
        private static List<Problem> About(ObjectId id)
        {
            var none = new List<Problem>();
            try
            {
                var view = PluginEntry.View;
                var list = view == null ? null : view.Problems;
                if (list == null || id.IsNull || id.Database == null) return none;
                return HoverHealth.About(list.All(), DrawingOf.Path(id.Database), id.Handle.ToString(), null, null);
            }
            catch (Exception ex) { Fault.Note("HoverInfo — the findings about an object", ex); return none; }
        }
    }
}
