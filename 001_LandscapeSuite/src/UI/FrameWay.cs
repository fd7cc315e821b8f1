using System;
using System.Collections.Generic;
using LandscapeSuite.Core;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Switches the title block between one shared frame and a frame per
    /// sheet: counts what the change touches, asks for confirmation, then
    /// records the new choice.
    /// </summary>
    internal static class FrameWay
    {
        /// <summary>The confirmation and the switch. Returns hint for the register, or null.</summary>
        internal static string Switch(System.Windows.Window owner, Project p, bool toShared)
        {
            // Asking for the frame already in use does nothing and returns null.
            if (p == null || toShared == TbFrame.Shared()) return null;
            // A template that cannot be read counts as none, so the question is still asked with
            // empty counts.
            TbTeaching teach = null; try { var tpl = TbStore.Current(); teach = tpl == null ? null : tpl.Teach; } catch { teach = null; }
            int onSheet, off; TbFrame.Count(teach, out onSheet, out off);
            int there = 0, gone = 0;
            try {
                foreach (var s in Db.GetSheets(p.Id) ?? new System.Collections.Generic.List<ProjectSheet>()) {
                    if (s == null || string.IsNullOrEmpty(s.Path)) continue;
                    // A sheet whose drawing cannot be opened counts as gone, and the confirmation
                    // reports it separately.
                    if (DrawingFactsReader.OpenDocFor(s.Path) != null) there++; else gone++;
                }
            } catch (System.Exception ex) { Fault.Note("FrameWay.Switch — the sheets were not counted", ex); }
            string[] ask = TbFrame.SwitchAsk(toShared, TitleFrame.Shown(p, teach), onSheet, off, there, gone);
            // Cancelling returns before anything is changed or recorded.
            if (!AskWindow.Ask(owner, ask[0], ask[1], ask[2], ask[3])) return null;
            TbFace.SetShared(toShared);
            string hint = "The Title Block: " + (toShared ? "A Shared Frame" : "Each Sheet Its Own");
            Db.LatelyAdd("titleblock", hint);
            // Only the move to a shared frame writes the frame at once; the per-sheet choice just
            // records the setting.
            if (toShared) TitleFrame.WriteNow();
            return hint;
        }
    }
}
