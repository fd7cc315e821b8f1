/*
 * Lists what needs attention about the crossings on the drawing in front, writing nothing to it.
 * Problems takes the active document and, unless RedoGuard holds, calls Rows. Rows gets a kept
 * read through _kept and turns it into problem rows with Judge. Each drawing's last rows are kept
 * in _last, so a guarded pass or a stale read shows the same rows as before. Every row carries
 * door strings that Door later splits and hands to the placer's actions.
 */
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// What should be looked at about the crossings laid on this drawing — called each time the
    /// Problems list reads the drawing in front, writing nothing.
    /// </summary>
    public static class CrossingHealth
    {
        public const string Producer = "crossing";

        /// <summary>
        /// The last rows per drawing, keyed by document name with case ignored; every access in
        /// this class locks on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, List<Problem>> _last =
            new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);

        public static void Problems(Data.Project p, ProblemList list)
        {
            if (p == null || list == null) return;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                List<Problem> rows;
                // While the guard holds, the drawing is not read at all. The last rows are
                // replayed, or none if this drawing was never read.
                if (RedoGuard.Holds())
                {
                    lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                else
                {
                    rows = Rows(doc);
                    // Null means the read was stale, so the rows shown before are kept instead of
                    // the list going empty.
                    if (rows != null)
                        lock (_last) _last[doc.Name] = rows;
                    else
                        lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                if (rows != null) foreach (var row in rows) list.Add(row);
            }
            catch (Exception ex)
            {
                // HealthLive.Again is not noted as a fault, but it still yields the could-not-run
                // row below.
                if (!(ex is HealthLive.Again)) Fault.Note("CrossingHealth — the drawing in front was not read", ex);
                // One blocking row with a fixed key, so the list shows that the check could not
                // run rather than showing nothing.
                list.Add(new Problem
                {
                    Producer = Producer, Family = "carparks", Key = "err:crossing",
                    Sev = Severity.Blocks, CouldNotRun = true, Rank = 90, Icon = "⛔",
                    Text = "the crossings check could not read this drawing — " + ex.Message,
                });
            }
        }

        private static List<Problem> Rows(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            bool stale;
            var l = _kept.Get(doc, null, null, Read, out stale);
            if (stale) return null;   // a draw holds the database — keep what was last shown
            // The drawing's path only decides whether each row locates to a file.
            return Judge(l, DrawingOf.Path(doc.Database));
        }

        /// <summary>One drawing's laid crossings and which of them are moved.</summary>
        private sealed class Laid
        {
            public List<CrossingRecord> Recs = new List<CrossingRecord>();
            /// <summary>
            /// Index-aligned with Recs; an empty string means that crossing is in place.
            /// </summary>
            public List<string> Moved = new List<string>();
            public string Unit = "mm";
            public double MmPerU = 1.0;
        }

        /// <summary>Read once and kept while the drawing's writes and its view hold still.</summary>
        private static readonly KeptReads<Laid> _kept = new KeptReads<Laid>("crossing");

        /// <summary>
        /// Reads under the undo group's read lock and one transaction, which is committed on both
        /// the empty exit and the full one.
        /// </summary>
        private static Laid Read(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var l = new Laid();
            var _db = doc.Database;
            using (UndoGroup.ReadLock(doc))
            using (var tr = _db.TransactionManager.StartTransaction())
            {
                var recs = Drawing.Access.CrossingPlacer.Laid(_db, tr);
                if (recs.Count == 0) { tr.Commit(); return l; }
                string unit = ThumbnailService.UnitShortOf(_db) ?? "mm";
                double mmPerU = ThumbnailService.MmPerUnitOf(_db);
                // The negated test also catches NaN, so any scale that is not positive falls back
                // to 1.
                if (!(mmPerU > 0.0)) mmPerU = 1.0;
                l.Unit = unit; l.MmPerU = mmPerU;
                Func<double, string> len = v => Drawing.Access.CrossingPlacer.Len(v, mmPerU, unit);
                // The curves are met once, here, for every crossing that is bent to an edge.
                Drawing.Access.CrossingPlacer.Curves curves = null;
                bool met = false;
                foreach (var rec in recs)
                {
                    // The curves are loaded at most once, and only when some record is bent to an
                    // edge by handle or layer. If loading throws, met stays true, so there is no
                    // retry and Stale gets null curves.
                    if (!met && (!string.IsNullOrEmpty(rec.EdgeHandle) || !string.IsNullOrEmpty(rec.EdgeLayer)))
                    {
                        met = true;
                        try { curves = Drawing.Access.CrossingPlacer.Curves.Of(_db, tr, true); }
                        catch (Exception exC)
                        {
                            Fault.Note("CrossingHealth — the curves were not met once (each crossing walks them)", exC);
                            curves = null;
                        }
                    }
                    l.Recs.Add(rec);
                    // Stale's text for this record goes into Moved at the same index as the record
                    // added just above.
                    l.Moved.Add(Drawing.Access.CrossingPlacer.Stale(_db, tr, rec, mmPerU, len, curves));
                }
                tr.Commit();
            }
            return l;
        }

        private static List<Problem> Judge(Laid l, string path)
        {
            var rows = new List<Problem>();
            if (l == null || l.Recs.Count == 0) return rows;
            string unit = l.Unit;
            double mmPerU = l.MmPerU;
            Func<double, string> len = v => Drawing.Access.CrossingPlacer.Len(v, mmPerU, unit);
            // The current cells of each type, built once per Judge, so ten crossings of one type
            // cost a single TypeCells call.
            var def = new Dictionary<CrossingType, CrossingCells>();
            for (int i = 0; i < l.Recs.Count; i++)
            {
                CrossingRecord rec = l.Recs[i];
                string subj = rec.Name + " (" + CrossingTypes.Word(rec.Cells.Type) + ")";
                string moved = l.Moved[i];
                // For example, a Moved entry of "its aisle edge moved 12 mm" gives a Blocks row
                // whose fix door is "crossing:type:"-free "crossing:relay:<id>".
                if (!string.IsNullOrEmpty(moved))
                    rows.Add(Row(rec.Id, "outofdate", Severity.Blocks,
                        subj + " is out of date: " + moved + " — Re-Lay lays it again on the aisle as it is now (one Ctrl+Z).",
                        subj, "Out of date: " + moved, path, "Re-Lay", "crossing:relay:" + rec.Id));
                // Only crossings the owner has not worked are compared with their type.
                if (!rec.Own)
                {
                    CrossingCells dt;
                    if (!def.TryGetValue(rec.Cells.Type, out dt))
                        def[rec.Cells.Type] = dt = Drawing.Access.CrossingPlacer.TypeCells(rec.Cells.Type, null);
                    // The row is raised by comparing the record against the type, but its text
                    // lists the comparison made the other way, from the type to the record.
                    if (rec.Cells.Changes(dt, len).Count > 0)
                        rows.Add(Row(rec.Id, "type", Severity.Decide,
                            subj + " follows its type, and the " + CrossingTypes.Word(rec.Cells.Type) + " type was changed since: "
                            + string.Join(" · ", dt.Changes(rec.Cells, len).ToArray())
                            + " — Re-Lay lays it as its type now.",
                            subj, "Not as its type", path, "Re-Lay", "crossing:type:" + rec.Id));
                }
            }
            return rows;
        }

        private static Problem Row(string id, string kind, Severity sev, string text,
            string subject, string what, string path, string fix, string fixDoor)
        {
            // The key ends in the kind, so one crossing can carry both an out-of-date row and a
            // type row without them clashing.
            return new Problem
            {
                Producer = Producer, Family = "carparks", Key = "crossing:" + id + ":" + kind,
                Sev = sev, Rank = 40, Icon = "⚠", Text = text,
                Subject = subject, What = what, Path = path,
                Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                Go = "show ▸", Door = "crossing:show:" + id, Fix = fix, FixDoor = fixDoor, FixWord = fix,
                Lines = new List<ProblemLine> { new ProblemLine
                {
                    Text = what, Detail = text, Word = fix, Door = fixDoor, Tip = "one Ctrl+Z",
                    Word2 = "Show", Door2 = "crossing:show:" + id,
                }},
            };
        }

        /// <summary>"crossing:relay:id", "crossing:show:id" or "crossing:type:id".</summary>
        public static void Door(string door)
        {
            if (string.IsNullOrEmpty(door) || !door.StartsWith("crossing:", StringComparison.Ordinal)) return;
            // For example, "crossing:show:abc" splits into {crossing, show, abc}, and ShowAct gets
            // "abc".
            string[] p = door.Split(':');
            if (p.Length < 3) return;
            try
            {
                // An unknown verb does nothing, and a failing action is noted rather than thrown.
                switch (p[1])
                {
                    case "relay": Drawing.Access.CrossingPlacer.RelayAct(p[2]); break;
                    case "type": Drawing.Access.CrossingPlacer.RelayAsTypeAct(p[2]); break;
                    case "show": Drawing.Access.CrossingPlacer.ShowAct(p[2]); break;
                }
            }
            catch (Exception ex) { Fault.Note("CrossingHealth.Door " + door, ex); }
        }
    }
}
