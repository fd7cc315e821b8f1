using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing.Laying
{
    // the As It Prints commands: toggle, the panel's doors, and back to the sheet
    public sealed class LensPrintCommand
    {
        /// <summary>
        /// The same names appear in the CommandMethod attributes below; the two must be changed
        /// together.
        /// </summary>
        public const string Name = "LSLENS";
        public const string BackName = "LSLENSBACK";

        [CommandMethod("LSLENS", CommandFlags.NoUndoMarker)]
        public void AsItPrintsToggle()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = null;
            // A failure reading the active document is treated as having no document: the command
            // does nothing.
            try { doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } catch { }
            if (doc == null) return;
            try { AsItPrints.Typed(doc); }
            catch (System.Exception ex) { Fault.Note("LSLENS — As It Prints", ex); }
        }

        // LSLENSGO: the As It Prints door, reading the drawing's typed scale
        [CommandMethod("LSLENSGO", CommandFlags.NoHistory)]
        public void AsItPrintsGo()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = null;
            try { doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } catch { }
            if (doc == null) return;
            // true makes Go read the drawing's typed scale; LSLENSHERE passes false to use the
            // drawing as it stands.
            try { AsItPrints.Go(doc, true); }
            catch (System.Exception ex) { Fault.Note("LSLENSGO — As It Prints' door", ex); }
        }

        // LSLENSHERE — the same door for the drawing as it stands (no typed scale put over it)
        [CommandMethod("LSLENSHERE", CommandFlags.NoHistory | CommandFlags.NoUndoMarker)]
        public void AsItPrintsHere()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = null;
            try { doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } catch { }
            if (doc == null) return;
            try { AsItPrints.Go(doc, false); }
            catch (System.Exception ex) { Fault.Note("LSLENSHERE — As It Prints' door", ex); }
        }

        // LSLENSBACK — back to the sheet
        [CommandMethod("LSLENSBACK", CommandFlags.NoUndoMarker)]
        public void AsItPrintsBack()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = null;
            try { doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } catch { }
            // There is no null check here: Back is called even without an active document.
            try { AsItPrints.Back(doc); }
            catch (System.Exception ex) { Fault.Note("LSLENSBACK — back to the sheet", ex); }
        }

        // the drawing's plot scale denominator; 0 when there is neither a typed scale nor a
        // plot scale above 1:1
        internal static double ScaleOf(Database db, out string said)
        {
            var n = Ink.PlotDenominatorOf(db, out var view);
            double typed = 0;
            // A missing or unreadable typed scale counts as none (0).
            try { typed = Ink.TypedDenominator(LandscapeSuite.Core.DrawingOf.Path(db)); }
            catch { typed = 0; }
            said = view;
            // Example: a typed scale of 0 and a plot denominator of 1 return 0; a typed scale of
            // 200 with a plot denominator of 1 returns 1. The typed value only decides whether 0
            // is returned; the result is always the plot denominator.
            if (typed <= 0 && n <= 1.000000001) return 0;      // the blank: no considered scale at all
            return n;
        }
    }
}
