using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>The layer doings behind the palette's buttons: each asks first and writes only
    /// on Go.</summary>
    public static class LayerActsUi
    {
        /// <summary>The active document's file name without its type — "this drawing" when
        /// there is no active document.</summary>
        private static string DwgName()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // A document with no name gives an empty string here, not "this drawing".
                return doc == null ? "this drawing" : System.IO.Path.GetFileNameWithoutExtension(doc.Name ?? "");
            }
            catch { return "this drawing"; }
        }

        public static int AskAndBring(Window owner)
        {
            bool refused;
            return AskAndBring(owner, out refused);
        }

        public static int AskAndBring(Window owner, out bool refused)
        {
            string done;
            return AskAndBring(owner, out refused, out done);
        }

        /// <summary>Asks to bring this drawing's layers to the office standard and, on Go, does
        /// it. <paramref name="refused"/> is true when the ask was cancelled;
        /// <paramref name="done"/> is what the move reports.</summary>
        public static int AskAndBring(Window owner, out bool refused, out string done)
        {
            refused = false;
            done = "";
            var standard = StandardBook.JudgedStandard();
            // With no standard there is nothing to compare against, so the ask is skipped and 0 is
            // returned with refused left false.
            if (standard.Count == 0)
            {
                Say("Bring to Standard — no office standard yet: The Standard ▸ Import From the Office .dwt… first.");
                return 0;
            }
            var layers = LayerActs.ReadActive();
            // No readable active drawing returns 0 without a message.
            if (layers == null) return 0;

            LayerDrift.Plan plan = LayerDrift.PlanFor(layers, standard, LayerState.MapNames());
            if (plan.Nothing)
            {
                Say("Bring to Standard — " + DwgName() + "'s layers are as " + StandardBook.StandardName() + "; nothing to change.");
                return 0;
            }
            // The layer count drives both the button text and the undo line, e.g. 1 gives "Bring 1
            // Layer to Standard" and 3 gives "all 3" back.
            int n = plan.Layers;
            if (!LayerActAskWindow.Ask(owner, "Bring " + DwgName() + " to " + StandardBook.StandardTitle(),
                DwgName() + ": " + LayerDrift.Summary(plan, standard, StandardBook.StandardName()) + ".",
                LayerDrift.Lines(plan, standard),
                "Only the layer records change; nothing moves and nothing is counted again. One Ctrl+Z puts " + (n == 1 ? "it" : "all " + n) + " back.",
                "Bring " + n + (n == 1 ? " Layer" : " Layers") + " to Standard"))
            {
                // Refused is set only on Cancel, so BringAll can tell a declined ask from a
                // drawing that needed nothing.
                refused = true;
                return 0;
            }
            return LayerActs.BringToStandard(out done);
        }

        /// <summary>Brings the whole drawing to standard: the layers (after their ask), objects
        /// back on their layer, then the annotation words and marks. Says what was done on the
        /// command line.</summary>
        public static int BringAll(Window owner)
        {
            int layers = 0;
            bool cancelled = false;
            string done = "";
            // A failure in the layer step is noted and the later steps still run; only a cancelled
            // ask stops them.
            try { layers += AskAndBring(owner, out cancelled, out done); }
            catch (Exception e) { Fault.Note("LayerActsUi.BringAll — the layers", e); }
            // Cancelling the layer ask stops the whole bring, so objects and annotation are left
            // untouched too.
            if (cancelled)
            {
                Say("Bring This Drawing to Standard — not done; nothing changed.");
                return 0;
            }
            int moved = 0;
            try { moved = Put(); }
            catch (Exception e) { Fault.Note("LayerActsUi.BringAll — layer 0", e); }
            string words = null;
            try { words = AnnoStandardWriter.BringActive(); }
            catch (Exception e) { Fault.Note("LayerActsUi.BringAll — words and marks", e); }
            Say("Bring This Drawing to Standard — " + DwgName() + ": "
                + BringAllWords(done, moved, words, StandardBook.OfficeImported())
                + ". One Ctrl+Z puts it all back.");
            // The count is layers plus moved objects; the annotation step adds to the message but
            // not to the number.
            return layers + moved;
        }

        /// <summary>Puts objects back on their own layer.</summary>
        public static int Put()
        {
            return LayerActs.PutOnTheirLayer();
        }

        /// <summary>Turns the named hidden layers back on.</summary>
        public static int ShowHidden(IList<string> names)
        {
            return LayerActs.ShowHidden(names);
        }

        /// <summary>Asks, with a list of the drawing's other layers, which one "from" goes into,
        /// then merges it — one Ctrl+Z puts every thing back on "from".</summary>
        public static int Merge(Window owner, string from)
        {
            var layers = LayerActs.ReadActive();
            if (layers == null) return 0;
            // The chosen source must exist in the drawing before any ask is shown.
            var fact = layers.Find(from);
            if (fact == null) { Say("Merge Into — " + from + " is not in " + DwgName() + "."); return 0; }
            // Xref layers and the source itself are left out of the choices, compared without
            // case, and listed in case-insensitive order.
            var choices = layers.Layers
                .Where(l => !l.Xref && !string.Equals(l.Name, from, StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Name).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
            string into;
            if (!LayerActAskWindow.Ask(owner, "Merge " + from + " Into…",
                from + " holds " + LayerCensus.Words(fact) + ". Everything on it — model space, the layouts and the block definitions — moves to the layer you pick, then " + from + " is removed.",
                null, "One Ctrl+Z puts every thing back on " + from + ".",
                "Merge " + fact.Things + (fact.Things == 1 ? " Thing" : " Things"),
                choices, "", out into)) return 0;
            // The typed target is checked only after Go, since the dropdown accepts free text; a
            // refusal is reported and nothing merges.
            string why = LayerActs.MergeRefusal(from, into);
            if (why != null) { Say("Merge Into — " + why); return 0; }
            return LayerActs.MergeInto(from, into);
        }

        /// <summary>Removes this drawing's empty layers of ours outside the standard, narrowed to
        /// <paramref name="only"/> when given, after one ask. One Ctrl+Z brings them back.</summary>
        public static int RemoveEmpty(Window owner, IList<string> only)
        {
            var layers = LayerActs.ReadActive();
            if (layers == null) return 0;
            var standard = Db.GetLayerStandard(false).Select(s => s.Name).ToList();
            var candidates = LayerActs.EmptyCandidates(layers, standard, LayerState.Ours());
            // Narrowing only removes candidates; a name in only that is not already a candidate is
            // never added.
            if (only != null)
                candidates = candidates.Where(n => only.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
            if (candidates.Count == 0)
            {
                Say("Remove Empty — no empty layer of ours outside the standard in " + DwgName() + ".");
                return 0;
            }
            if (!LayerActAskWindow.Ask(owner, "Remove Empty Layers",
                candidates.Count + (candidates.Count == 1 ? " empty layer" : " empty layers")
                    + " of " + DwgName() + " will be removed. Never the standard's, never the consultant's.",
                candidates, "A layer something still names (a block, a layer state, a viewport) stays. "
                    + "One Ctrl+Z brings them back.",
                "Remove " + candidates.Count + (candidates.Count == 1 ? " Layer" : " Layers")))
                return 0;
            return LayerActs.RemoveEmpty(candidates);
        }

        /// <summary>Draws the pen test sheet for the active drawing; 1 when it was drawn.</summary>
        public static int PenTest(Window owner)
        {
            // A null result from the sheet drawing counts as not drawn.
            return PenTestSheet.Draw(LayerActs.ReadActive()) != null ? 1 : 0;
        }

        /// <summary>The line Bring This Drawing to Standard writes.</summary>
        private static string BringAllWords(string done, int moved, string words, bool judged)
        {
            return LayerDrift.BringAllWords(done, moved, words, judged);
        }

        /// <summary>Writes a line on the active document's command line, if there is one.</summary>
        private static void Say(string s)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Without an active document the message is dropped silently.
                if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + s + "\n");
            }
            catch { }
        }
    }
}
