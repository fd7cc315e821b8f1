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
        /// <summary>What a drawn hatch or symbol reads as, by its kind: a symbol by its name, a hatch by its style.</summary>
        private static string HatchWords(string kind, string style)
        {
            return kind == "sym" ? SymName(style) : PrettyHatchStyle(style);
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

        /// <summary>A line for the log that Project Health says too, when it is open.</summary>
        private void TellHealth(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            Log(line);
            try { if (_health != null) _health.ShowSaid(line); }
            catch (Exception ex) { Fault.Note("SuitePalette.TellHealth", ex); }
        }
    }
}
