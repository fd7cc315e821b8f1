using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // The palette's small helpers: names for what the log and the drill rows say, the file
    // dialogs owned by the palette's window, and handles back to objects.
    public partial class SuitePalette
    {
        /// <summary>A symbol's name by its id; "(none)" for no symbol, the id itself when it is not filed.</summary>
        private static string SymName(string symbolId)
        {
            if (string.IsNullOrEmpty(symbolId)) return "(none)";
            try { var s = Db.GetCategorySymbol(symbolId); if (s != null && !string.IsNullOrEmpty(s.Name)) return s.Name; }
            catch { }
            return symbolId;
        }

        /// <summary>What a drawn hatch or symbol reads as, by its kind: a symbol by its name, a hatch by its style.</summary>
        private static string HatchWords(string kind, string style)
        {
            return kind == "sym" ? SymName(style) : PrettyHatchStyle(style);
        }

        /// <summary>" (its variant's words)" after an item's name in the log; "" without a variant.</summary>
        private static string VariantSuffixForLog(string variantKey)
        {
            if (string.IsNullOrEmpty(variantKey)) return "";
            string w = ProjectItemsWindow.VariantWords(variantKey);
            return string.IsNullOrEmpty(w) ? "" : " (" + w + ")";
        }

        /// <summary>A file dialog owned by the palette's window (or AutoCAD's), so it opens over it.</summary>
        private bool? ShowOwned(Microsoft.Win32.CommonDialog dlg)
        {
            if (dlg == null) return false;
            Window w = null;
            try { w = Window.GetWindow(this); } catch { w = null; }
            return w != null ? dlg.ShowDialog(w) : dlg.ShowDialog();
        }

        /// <summary>Open a file in its own program; the log says when it did not open.</summary>
        private void TryOpen(string path)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { Log("open › " + System.IO.Path.GetFileName(path ?? "") + " did not open: " + ex.Message); }
        }

        /// <summary>An item of a project library opened to merge from, not (yet) in the user's own.</summary>
        private static bool IsGuestDef(BlockDef def)
        {
            if (def == null || !ProjectLibrary.IsOpen) return false;
            try { return ProjectLibrary.Items.Any(x => x != null && x.Id == def.Id) && !Db.BlockIdExists(def.Id); }
            catch { return false; }
        }

        /// <summary>Whether AutoCAD has a drawing open.</summary>
        private static bool AnyDrawingOpen()
        {
            try { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Count > 0; }
            catch { return false; }
        }

        /// <summary>The objects of the drawing by their handles; a handle no longer there is skipped.</summary>
        private static List<ObjectId> IdsOfHandles(Document doc, IEnumerable<string> handles)
        {
            var ids = new List<ObjectId>();
            if (doc == null || handles == null) return ids;
            foreach (string h in handles)
            {
                if (string.IsNullOrWhiteSpace(h)) continue;
                string hex = h.Trim();
                int at = hex.IndexOf('@');
                if (at >= 0) hex = hex.Substring(0, at);
                long v;
                if (!long.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out v)) continue;
                ObjectId id;
                try { if (doc.Database.TryGetObjectId(new Handle(v), out id) && !id.IsNull && !id.IsErased) ids.Add(id); }
                catch { }
            }
            return ids;
        }
    }
}
