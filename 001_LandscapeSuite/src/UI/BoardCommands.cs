/*
 * Registers two AutoCAD commands that run the same guard sequence (refuse when frozen, ensure the
 * palette, require a job and a palette view) and then hand the furniture board, drawn or exported
 * to PDF, to that view.
 */
using LandscapeSuite.Core;
using Autodesk.AutoCAD.Runtime;

namespace LandscapeSuite.UI
{
    /// <summary>The furniture board commands.</summary>
    public sealed class BoardCommands
    {
        /// <summary>LSBOARD --makes this drawing's furniture board.</summary>
        [CommandMethod("LSBOARD")]
        public void Board()
        {
            if (Frozen.Refuse("LSBOARD")) return;
            PluginEntry.EnsurePalette();
            // The job check runs before the View null check, so a missing job returns before the
            // view is looked at.
            if (!PluginEntry.RequireJob("Furniture Board") || PluginEntry.View == null) return;
            PluginEntry.View.BoardMakeHere();
        }
        /// <summary>LSBOARDPDF --the same board, exported to PDF.</summary>
        [CommandMethod("LSBOARDPDF")]
        public void BoardPdf()
        {
            if (Frozen.Refuse("LSBOARDPDF")) return;
            PluginEntry.EnsurePalette();
            // The PDF command uses the same guards in the same order as LSBOARD.
            if (!PluginEntry.RequireJob("Furniture Board PDF") || PluginEntry.View == null) return;
            PluginEntry.View.BoardPdfHere();
        }
    }
}
