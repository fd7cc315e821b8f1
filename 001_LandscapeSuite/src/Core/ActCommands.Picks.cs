using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using LandscapeSuite.UI;

namespace LandscapeSuite.Core
{
    public static partial class ActCommands
    {
        /// <summary>The commands that read the pick-first set, by name; read once from their
        /// CommandMethod attributes.</summary>
        private static HashSet<string> _pickFirst;

        /// <summary>A command that failed: the fault is noted and the command line says it
        /// stopped, and why.</summary>
        public static void Stopped(string command, Exception ex)
        {
            Fault.Note("ActCommands." + command, ex);
            Say(command + " stopped: " + (ex == null ? "it could not go on" : ex.Message));
        }

        /// <summary>Whether a command a ribbon button sends reads the pick-first set, so the
        /// selection must be handed over before the string is queued.</summary>
        public static bool TakesPickFirst(string command)
        {
            if (TagsSection.TakesPickFirst(command)) return true;
            string word = (command ?? "").Trim().TrimStart('\u0003').TrimStart('_', '.').Trim();
            int sp = word.IndexOf(' ');
            if (sp >= 0) word = word.Substring(0, sp);
            if (word.Length == 0) return false;
            if (_pickFirst == null)
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (MethodInfo m in typeof(ActCommands).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    foreach (CommandMethodAttribute a in m.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                        if ((a.Flags & CommandFlags.UsePickSet) != 0 && !string.IsNullOrEmpty(a.GlobalName)) names.Add(a.GlobalName);
                _pickFirst = names;
            }
            return _pickFirst.Contains(word);
        }

        /// <summary>Freezes the drawing's current selection for the command a ribbon button is
        /// about to send: once the string reaches the command line the selection is gone.</summary>
        public static void HandRibbonPick(Document doc)
        {
            if (doc == null) return;
            ObjectId[] ids = null;
            try
            {
                PromptSelectionResult implied = doc.Editor.SelectImplied();
                if (implied.Status == PromptStatus.OK && implied.Value != null && implied.Value.Count > 0)
                    ids = implied.Value.GetObjectIds();
            }
            catch (Exception ex) { Fault.Note("ActCommands.HandRibbonPick — the selection was not read", ex); }
            lock (PickGate)
            {
                _ribbonPick = ids;
                _ribbonPickDoc = doc.Name;
                _ribbonPickAt = DateTime.Now;
            }
        }

        /// <summary>The selection a ribbon button handed over, taken once: null when none was
        /// handed, it was handed in another drawing, or it has gone stale.</summary>
        public static ObjectId[] TakeRibbonPick(Document doc)
        {
            lock (PickGate)
            {
                ObjectId[] ids = _ribbonPick;
                bool fresh = doc != null && TagsSection.RibbonPickFresh(_ribbonPickAt, DateTime.Now, _ribbonPickDoc, doc.Name);
                _ribbonPick = null; _ribbonPickDoc = null; _ribbonPickAt = DateTime.MinValue;
                if (!fresh || ids == null) return null;
                // Objects erased since the hand-over are left out.
                ids = ids.Where(id => !id.IsNull && !id.IsErased && id.Database == doc.Database).ToArray();
                return ids.Length == 0 ? null : ids;
            }
        }

        /// <summary>The tags an act works on: the pick-first set, else the ribbon's hand-over,
        /// else the tags the person selects now. Null when the pick is cancelled or empty.</summary>
        public static ObjectId[] TagsForAct(Document doc, string what)
        {
            if (doc == null) return null;
            Editor ed = doc.Editor;
            try
            {
                PromptSelectionResult implied = ed.SelectImplied();
                if (implied.Status == PromptStatus.OK && implied.Value != null && implied.Value.Count > 0)
                {
                    try { ed.SetImpliedSelection(new ObjectId[0]); } catch { }
                    return implied.Value.GetObjectIds();
                }
            }
            catch (Exception ex) { Fault.Note("ActCommands.TagsForAct — the pick-first set", ex); }
            ObjectId[] handed = TakeRibbonPick(doc);
            if (handed != null) return handed;
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "MULTILEADER") });
            PromptSelectionResult sel = ed.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = "\n" + Brand.LinePrefix + " Select the tags " + (what ?? "") + ": "
            }, filter);
            if (sel.Status != PromptStatus.OK || sel.Value == null || sel.Value.Count == 0) return null;
            return sel.Value.GetObjectIds();
        }

        /// <summary>Runs an act on the palette once the given command has ended; nothing runs
        /// when the palette is not open.</summary>
        public static void AfterTheCommand(string command, Action<SuitePalette> act)
        {
            if (act == null) return;
            After(command, () =>
            {
                SuitePalette p = PluginEntry.View;
                if (p != null) act(p);
                else Say("the palette is not open: open it and ask again.");
            });
        }

        /// <summary>Sends the tile's read step, the one way it may run.</summary>
        public static void SendTileRead()
        {
            Document doc = CoreApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            _tileReadSent = true;
            try
            {
                QueuedCommand.Mark();
                doc.SendStringToExecute("\u0003\u0003_." + TileRead + " ", true, false, true);
            }
            catch
            {
                // A step not sent must not stay open for a typed one.
                _tileReadSent = false;
                throw;
            }
        }
    }
}
