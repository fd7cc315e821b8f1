using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using LandscapeSuite.Core;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LandscapeSuite.Drawing.SiteUse
{
    /// <summary>
    /// The site-use doors on a right-click and from the panels: the things picked are handed to
    /// the usage command (LSUSAGE, LSZONE, LSUSAGECARD, LSZONEUNDER), which takes them once, in
    /// the same drawing, within ten seconds — and, where a check named it, the usage to offer first.
    /// </summary>
    public static class UsageMenu
    {
        private static string _doc, _cmd, _first;
        private static ObjectId[] _ids;
        private static DateTime _at;

        /// <summary>Hands the things to a usage command and starts it from a fresh prompt.</summary>
        public static void Hand(Document doc, ObjectId[] ids, string command)
        {
            if (doc == null || string.IsNullOrEmpty(command)) return;
            _doc = doc.Name; _cmd = command; _ids = ids; _at = DateTime.UtcNow;
            try
            {
                QueuedCommand.Mark();
                // Two cancels end whatever runs, so the command starts from its own prompt.
                doc.SendStringToExecute("\x03\x03_." + command + " ", true, false, false);
            }
            catch (Exception ex) { Fault.Note("UsageMenu — " + command + " was not started", ex); }
        }

        /// <summary>Hands the things on, with the usage the card is to offer first.</summary>
        public static void AskOn(Document doc, string command, ObjectId[] ids, string firstUsageId)
        {
            _first = firstUsageId;
            Hand(doc, ids, command);
        }

        /// <summary>The things handed to this command in this drawing, once; null when none (or too old).</summary>
        public static ObjectId[] TakePending(Document doc, string command)
        {
            var ids = _ids;
            _ids = null;
            if (ids == null || doc == null || !string.Equals(_doc, doc.Name, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_cmd, command, StringComparison.OrdinalIgnoreCase)
                || (DateTime.UtcNow - _at).TotalSeconds > 10) return null;
            return ids;
        }

        /// <summary>The usage to offer first, once; null when none was named.</summary>
        public static string TakeFirst()
        {
            var f = _first;
            _first = null;
            return f;
        }

        /// <summary>The Usage branch of a right-click: allocate, its card, what lies under, and (not on a car park) make a zone.</summary>
        public static void AddTo(MenuItem root, bool carPark)
        {
            if (root == null) return;
            var usage = new MenuItem("Usage");
            Action<string, string> add = (words, cmd) =>
            {
                var it = new MenuItem(words);
                it.Click += (s, e) => FromPick(cmd);
                usage.MenuItems.Add(it);
            };
            add("Usage Allocation…", ActCommands.UsageAllocate);
            if (!carPark) add("Make It a Zone…", ActCommands.UsageZone);
            add("Its Usage Card…", ActCommands.UsageCard);
            add("What the Zone Lies Over", ActCommands.UsageUnder);
            root.MenuItems.Add(usage);
        }

        /// <summary>The right-click's pick, handed to the command.</summary>
        private static void FromPick(string command)
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            ObjectId[] ids = null;
            try
            {
                var sel = doc.Editor.SelectImplied();
                if (sel.Status == PromptStatus.OK && sel.Value != null && sel.Value.Count > 0) ids = sel.Value.GetObjectIds();
            }
            catch { ids = null; }
            Hand(doc, ids, command);
        }
    }
}
