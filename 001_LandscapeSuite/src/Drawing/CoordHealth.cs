/*
 * Reads the active drawing's coordinate tags through a kept reader, turns each reading into health
 * rows, answers "coord:" door strings from cards, and on settle updates tags whose points moved.
 * Problems and OnSettle both call _kept.Get with Read. When that call reports queued or returns no
 * reading, Problems reuses the rows last stored for the drawing and OnSettle does nothing. Each
 * drift OnSettle acts on is recorded in _tried, so the same drift is not sent to Update twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The health check's eyes on the coordinate tags: out of date, pointing at nothing, printing
    /// another system, copied, without our stamp (CoordRows words them); their doors; and the
    /// quiet settle that lets tags follow their points when fixes run on their own.
    /// </summary>
    public static class CoordHealth
    {
        /// <summary>
        /// Read is handed in as the way to take a reading; Get may report queued instead, and
        /// callers then build nothing from it.
        /// </summary>
        private static readonly KeptReads<CoordReading> _kept = new KeptReads<CoordReading>(CoordRows.Producer);
        /// <summary>
        /// The last rows for each drawing name, compared without case, are reused while RedoGuard
        /// holds or no reading came back; every access locks it.
        /// </summary>
        private static readonly Dictionary<string, List<Problem>> _last = new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the keys of drifts already handed to Update; Add returning false stops a second
        /// try for the same key.
        /// </summary>
        private static readonly HashSet<string> _tried = new HashSet<string>(StringComparer.Ordinal);

        private static CoordReading Read(Document doc)
        {
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                Dictionary<string, ObjectId> ids;
                // Judge builds the reading inside this transaction, which is committed before the
                // reading is returned.
                var r = CoordTags.Judge(doc.Database, tr, out ids);
                tr.Commit();
                return r;
            }
        }

        /// <summary>The drawing's coordinate tag rows, for the health page.</summary>
        public static void Problems(Project p, ProblemList list)
        {
            if (list == null) return;
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                List<Problem> rows;
                // While RedoGuard holds the drawing is not read; the last rows stand.
                if (RedoGuard.Holds()) lock (_last) _last.TryGetValue(doc.Name, out rows);
                else
                {
                    bool queued;
                    var r = _kept.Get(doc, null, null, Read, out queued);
                    // No rows are built when the read was queued or empty, so the drawing's stored
                    // rows are used instead; a freshly built list replaces them.
                    rows = queued || r == null ? null
                        : CoordRows.RowsFor(r, doc.Database.Filename ?? "", CoordTags.Cgeocs(), CoordTags.ProjectSystem());
                    if (rows != null) lock (_last) _last[doc.Name] = rows;
                    else lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                if (rows != null) foreach (var row in rows) list.Add(row);
            }
            catch (Exception ex)
            {
                // HealthLive.Again passes without a note; any other failure is noted, and no rows
                // are added.
                if (!(ex is HealthLive.Again)) Fault.Note("CoordHealth — the drawing in front was not read", ex);
            }
        }

        /// <summary>Answers a card's "coord:" door.</summary>
        public static void Door(string door)
        {
            if (string.IsNullOrEmpty(door) || !door.StartsWith("coord:", StringComparison.Ordinal)) return;
            // Splitting into at most three parts keeps any further colons in the argument:
            // "coord:update:1A,2B" gives verb "update" and handles 1A and 2B, while "coord:remove"
            // gives a null argument and null handles.
            var bits = door.Split(new[] { ':' }, 3);
            string arg = bits.Length > 2 ? bits[2] : null;
            var handles = string.IsNullOrEmpty(arg) ? null
                : arg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {
                // An unknown verb does nothing; "show" is not wrapped in ActCommands.Run and
                // receives the raw argument.
                switch (bits[1])
                {
                    case "update":
                        ActCommands.Run(ActCommands.CoordUpdate, () => CoordTags.Update(AcApp.DocumentManager.MdiActiveDocument, handles, false));
                        break;
                    case "keep":
                        ActCommands.Run(ActCommands.CoordKeep, () => CoordTags.Keep(AcApp.DocumentManager.MdiActiveDocument, handles));
                        break;
                    case "remove":
                        ActCommands.Run(ActCommands.CoordRemove, () => CoordTags.Remove(AcApp.DocumentManager.MdiActiveDocument));
                        break;
                    case "sysall":
                        ActCommands.Run(ActCommands.CoordSysAll, () => CoordTags.ChangeSystem(AcApp.DocumentManager.MdiActiveDocument));
                        break;
                    case "syskeep":
                        ActCommands.Run(ActCommands.CoordSysKeep, () => CoordTags.KeepSystem(AcApp.DocumentManager.MdiActiveDocument));
                        break;
                    case "show":
                        CoordTags.Show(AcApp.DocumentManager.MdiActiveDocument, arg);
                        break;
                }
            }
            catch (Exception ex) { Fault.Note("CoordHealth.Door " + door, ex); }
        }

        /// <summary>
        /// The quiet settle: when fixes run on their own and the drawing may be written, the tags
        /// whose points moved follow them — at most once for the same drift of the same drawing.
        /// </summary>
        public static void OnSettle()
        {
            try
            {
                // Returns when AutoFix.Asks is true for this producer, so a move is followed here
                // only when fixes run without asking.
                if (AutoFix.Asks(CoordRows.Producer)) return;
                if (Db.GetCurrentProject() == null) return;
                // Any busy state, a held redo guard, a lock here, a running tag operation or a
                // refusal to write the front drawing stops the settle.
                if (Quiescence.Busy() || RedoGuard.Holds() || DrawingLock.LockedHere() || CoordTags.IsBusy
                    || !ReadOnlyGate.MayWriteFront("Coordinate Tags Follow")) return;
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                bool queued;
                var r = _kept.Get(doc, null, null, Read, out queued);
                if (queued || r == null) return;
                var stale = r.Tags.Where(j => j.Verdict == CoordVerdict.Moved).Select(j => j.Handle).ToList();
                if (stale.Count == 0) return;
                // The key is the drawing name plus each moved tag's handle with X and Y in
                // round-trip form, e.g. "Site.dwg|2A;10.5;3"; if the same tags move again, the key
                // changes and another update is allowed.
                string key = doc.Name + "|" + string.Join(",", r.Tags.Where(j => j.Verdict == CoordVerdict.Moved)
                    .Select(j => j.Handle + ";" + j.X.ToString("R") + ";" + j.Y.ToString("R")).ToArray());
                if (!_tried.Add(key)) return;
                // Update gets true as its third argument here, where the card's "update" door
                // passes false.
                ActCommands.Run(ActCommands.CoordUpdate, () =>
                    CoordTags.Update(AcApp.DocumentManager.MdiActiveDocument, stale, true));
            }
            catch (Exception ex) { Fault.Note("CoordHealth.OnSettle", ex); }
        }
    }
}
