using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The band near-fit notes (read from the bands' records, shown and re-laid) and the
    /// build-up doors (each opens the variant's Build-Up window).
    /// </summary>
    public partial class SuitePalette : UserControl
    {
        /// <summary>Each band laid a few mm off whole courses, from its record on the project, as a note.</summary>
        private void BandFitProblems(ProblemList list)
        {
            Project p = Db.GetCurrentProject();
            if (p == null) return;
            var pathOfKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in Db.GetProjectDrawings(p.Id))
                if (d != null && !string.IsNullOrEmpty(d.Path)) pathOfKey[DrawingPath.Key(d.Path)] = d.Path;
            foreach (string k in Db.SettingKeysWithPrefix(BandFitHealth.KeyPrefix))
            {
                Problem row = BandFitHealth.FromRecord(k, Db.GetSetting(k), dk => { string path; return pathOfKey.TryGetValue(dk, out path) ? path : null; });
                if (row == null || list.Muted(row.Key)) continue;
                list.Add(row);
            }
        }

        /// <summary>
        /// A band note's doors: Show lights the band where it stands; Make the Band opens the
        /// Border window on it, where the band is laid again at the whole courses' width.
        /// </summary>
        private void BandFitDoor(string door)
        {
            string kind, path, handle;
            if (!BandFitHealth.DoorParts(door, out kind, out path, out handle)) return;
            if (DrawingFactsReader.OpenDocFor(path) == null && !File.Exists(path)) { Flash(Path.GetFileName(path) + " is not where the note says."); return; }
            WatchOpen(path);
            RunWhenActive(path, kind == "make" ? "make ▸" : "show ▸", () =>
            {
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                List<ObjectId> ids = IdsOfHandles(doc, new List<string> { handle });
                if (ids.Count == 0) { Flash("that band is not in " + Path.GetFileName(path) + " any more — the note goes at the next read."); return; }
                if (kind == "make")
                {
                    LayPlacer.OpenOn(doc.Database, ids, LayDoor.HealthBorder);
                    return;
                }
                Lights.Show(doc, ids, LightCase.HealthShow, LightLook.ShowChip(BandFitHealth.Subject, ids.Count), null);
                FocusDrawing();
            });
        }

        /// <summary>A build-up door: the variant's Build-Up window, where its build-ups, section hatch and layers are set.</summary>
        private void BuildUpDoor(string door)
        {
            string kind, itemId, variantKey;
            if (!BuildUpHealth.SplitDoor(door, out kind, out itemId, out variantKey)) return;
            BlockDef def = DefById(itemId) ?? Db.BlockJobFirst(itemId);
            if (def == null) { Flash("that item is not on this project any more."); return; }
            try
            {
                if (!BuildUpWindow.Open(System.Windows.Window.GetWindow(this), def, variantKey))
                    Flash("the Build-Up window did not open.");
                else AfterHealthChange();
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.BuildUpDoor — " + door, ex);
                Log("build-up › " + ex.Message);
            }
        }
    }
}
