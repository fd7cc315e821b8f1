/*
 * Gathers layer names from the drawings of the open project, for the section's layer tips. One
 * read delegate walks a database's layer table into a shared, case-insensitive sorted map. It runs
 * first over each drawing open in AutoCAD, recording their full paths. It then runs over each
 * registered drawing of the current project that is neither open nor missing on disk, loaded into
 * a side database. Failures are swallowed at every step, so the list holds whatever could be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// JobLayers - every layer of every drawing the open project holds, for the section's layer tips.
    /// </summary>
    public static class JobLayers
    {
        /// <summary>The layer names of every open drawing and of every registered drawing of the project not open, sorted.</summary>
        public static List<string> Names()
        {
            // Keys compare ignoring case, so "Plants" and "PLANTS" become one entry; the key keeps
            // the casing seen first, because setting an existing key replaces only its value.
            SortedDictionary<string, string> seen = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // These are the full paths of open drawings, so a registered drawing already read live
            // is not read again from its file.
            HashSet<string> open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A failure inside one database only leaves that database's layers out.
            Action<Database> read = delegate(Database db)
            {
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                        {
                            try
                            {
                                LayerTableRecord rec = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                                if (rec != null && !string.IsNullOrEmpty(rec.Name)) seen[rec.Name] = rec.Name;
                            }
                            catch { }
                        }
                        tr.Commit();
                    }
                }
                catch { }
            };
            try
            {
                foreach (Document d in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    try { open.Add(Path.GetFullPath(d.Name ?? "")); } catch { }
                    // The live database is read, so layers not yet saved still count.
                    using (UndoGroup.ReadLock(d)) read(d.Database);
                }
            }
            catch { }
            try
            {
                Project p = Db.GetCurrentProject();
                if (p != null) foreach (ProjectDrawing d in Db.GetProjectDrawings(p.Id))
                {
                    string path = d.Path;
                    if (string.IsNullOrEmpty(path)) continue;
                    string full;
                    try { full = Path.GetFullPath(path); } catch { continue; }
                    if (open.Contains(full) || !File.Exists(full)) continue;
                    // Database(false, true) starts empty with no document; the using disposes it
                    // after its layers are read.
                    try { using (Database db = new Database(false, true)) { SafeRead.Read(db, full, FileShare.Read, true, null); read(db); } }
                    catch { }
                }
            }
            catch { }
            // The list comes out in case-insensitive order with no duplicates.
            return new List<string>(seen.Keys);
        }
    }
}
