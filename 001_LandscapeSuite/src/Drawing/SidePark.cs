using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Hold a side drawing's database ALIVE until the host command has finished.
    ///
    /// A parked database and its temporary copies are let go on the first Idle
    /// at which no command is running: the database is disposed (unless it is
    /// still the working database) and the folders of the copies are deleted.
    /// </summary>
    internal static class SidePark
    {
        /// <summary>
        /// Every access to the list goes through lock(_parked); _hooked is not guarded by the lock.
        /// </summary>
        private static readonly List<Parked> _parked = new List<Parked>();
        private static bool _hooked;

        private sealed class Parked { public Database Db; public List<string> Copies; public string What; }

        /// <summary>Sheets parked and not yet let go.</summary>
        internal static int Count { get { lock (_parked) return _parked.Count; } }

        /// <summary>
        /// Park a side database about to be left. <paramref name="db"/> may be null
        /// when only file copies are to be swept; those go at the same Idle.
        /// </summary>
        internal static void Leave(Database db, List<string> copies, string what)
        {
            try
            {
                if (db == null && (copies == null || copies.Count == 0)) return;
                lock (_parked) _parked.Add(new Parked
                {
                    Db = db,
                    Copies = copies != null ? new List<string>(copies) : new List<string>(),
                    What = what ?? ""
                });
                Fault.Act("SidePark: " + (what ?? "a side drawing") + " kept alive until the command ends");
                // The Idle handler is added only once, however many drawings are parked.
                if (_hooked) return;
                _hooked = true;
                Application.Idle += OnIdle;
            }
            catch (Exception ex) { _hooked = false; Fault.Note("SidePark.Leave", ex); }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            try
            {
                // Nothing is released while a command is running; SideParkRule.MayLetGo decides
                // from each document's command and CMDACTIVE, and either input may be null.
                if (!SideParkRule.MayLetGo(CommandsNow(), CmdActive())) return;
                List<Parked> batch;
                // The list is taken and cleared under the lock, so a drawing parked while this
                // batch is released waits for the next Idle.
                lock (_parked) { batch = new List<Parked>(_parked); _parked.Clear(); }
                // The handler is removed before the batch is released; a later Leave adds it
                // again.
                Unhook();
                var named = new List<string>();
                foreach (Parked p in batch)
                {
                    if (p.Db != null && !p.Db.IsDisposed)
                    {
                        // Put the working database back first; a database that is still
                        // the working one is kept, and the copies go.
                        try
                        {
                            if (WorkingKeep.Is(p.Db))
                            {
                                Database front = SheetFileMake.FrontDb();
                                if (front != null) WorkingKeep.Back(front, "SidePark · " + p.What);
                            }
                        }
                        catch (Exception ex) { Fault.Note("SidePark — the working database put back", ex); }
                        // A database that is still the working one after the attempt to put the
                        // front one back is never disposed, and its copies stay on disk.
                        if (WorkingKeep.Is(p.Db))
                        {
                            Fault.Act("SidePark: " + p.What + " still the working database — kept, never freed while working");
                            continue;
                        }
                        try { p.Db.Dispose(); }
                        catch (Exception ex) { Fault.Note("SidePark — " + p.What + " let go", ex); }
                    }
                    foreach (string f in p.Copies)
                        try { Directory.Delete(Path.GetDirectoryName(f), true); } catch { }
                    named.Add(p.What);
                }
                Fault.Act(SideParkRule.LetGoLine(named));
            }
            catch (Exception ex) { Unhook(); Fault.Note("SidePark.OnIdle", ex); }
        }

        private static void Unhook()
        {
            if (!_hooked) return;
            _hooked = false;
            try { Application.Idle -= OnIdle; } catch { }
        }

        /// <summary>Every open document's command-in-progress — an empty string for a
        /// document running none; null when the documents cannot be read.</summary>
        private static List<string> CommandsNow()
        {
            try
            {
                var names = new List<string>();
                foreach (Document d in Application.DocumentManager)
                    if (d != null && !d.IsDisposed) names.Add(d.CommandInProgress ?? "");
                return names;
            }
            catch { return null; }
        }

        private static int? CmdActive()
        {
            try { return Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE"), CultureInfo.InvariantCulture); }
            catch { return null; }
        }
    }
}
