using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.Core.Placing
{
    // A Problems producer: a run that is no longer the piece it was laid as — say which
    // (path or outline moved, or gone), and give the rows to fix it.
    /// <summary>
    /// Reports runs whose path or outline moved or is gone.
    /// </summary>
    public static class RunHealth
    {
        // The producer's key, everywhere it is made.
        public const string Producer = "run";

        /// <summary>
        /// Adds the runs' problems to the list.
        /// </summary>
        public static void Problems(LandscapeSuite.Data.Project p, ProblemList list)
        {
            // With no project or list there is nothing to report into.
            if (p == null || list == null)
            {
                return;
            }

            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no drawing in front the check adds nothing, not an error row.
                if (doc == null)
                {
                    return;
                }

                List<Problem> taken;

                // During a redo the list keeps what it last said rather than going blank.
                if (RedoGuard.Holds())
                {
                    // During a redo the drawing is not read; the last rows for this drawing are
                    // given again, or nothing if none were kept.
                    lock (_last) { _last.TryGetValue(doc.Name, out taken); }
                }
                else
                {
                    // Kept rather than re-read on every tick.
                    bool held;
                    var laid = _kept.Get(doc, null, null, d => Read(d), out held);
                    // A held read yields no judgement; the last rows stand in, so the list does
                    // not blink empty.
                    taken = held ? null : Judge(laid, doc.Database.Filename ?? "");
                    if (taken != null) { lock (_last) { _last[doc.Name] = taken; } }
                    else { lock (_last) { _last.TryGetValue(doc.Name, out taken); } }
                }

                if (taken != null)
                {
                    // Only copies rows in; the list is never cleared here.
                    foreach (var p1 in taken) { list.Add(p1); }
                }
            }
            catch (Exception ex)
            {
                // A failure is noted and shown as a row of its own.
                if (!(ex is HealthLive.Again)) Fault.Note("RunHealth — the drawing in front was not read", ex);
                list.Add(new Problem {
                    Producer = Producer, Family = "runs", Key = "err:run", Sev = Severity.Blocks,
                    CouldNotRun = true, Rank = 90, Icon = "⛔",
                    Text = "the runs check could not read this drawing — " + ex.Message,
                });
            }
        }

        // The drawing's Runs and whether each stays the piece it says it is.
        private static Laid Read(Document doc)
        {
            var laid = new Laid();
            // The read lock is taken before the transaction and released after it commits.
            using (UndoGroup.ReadLock(doc))
            {
                using (var t = doc.Database.TransactionManager.StartTransaction())
                {
                    laid.Runs = LandscapeSuite.Drawing.RunRecords.Laid(doc.Database, t);

                    // Committed even though only read; the transaction is committed rather than
                    // left to abort on dispose.
                    t.Commit();
                }
            }

            return laid;
        }

        // One judgement per run.
        private static List<Problem> Judge(Laid l, string path)
        {
            var list = new List<Problem>();
            if (l == null)
            {
                return list;
            }

            foreach (var pair in l.Runs)
            {
                list.AddRange(RowsFor(pair.Key, pair.Value, path));
            }

            return list;
        }

        // The judging as rows. A run's members are its pieces still in, bins left out.
        /// <summary>
        /// Returns the rows for a run.
        /// </summary>
        /// <param name="rec">Rec.</param>
        /// <param name="stale">Stale.</param>
        /// <param name="path">Path.</param>
        /// <returns>The result.</returns>
        public static List<Problem> RowsFor(RunRecord rec, string stale, string path)
        {
            var list = new List<Problem>();
            // A run with no stale word is in good order and gets no row.
            if (rec == null || string.IsNullOrEmpty(stale))
            {
                return list;
            }

            var members = 0;
            foreach (var r in rec.Pieces)
            {
                // Pieces taken out and bins, at BinRow and above, are not counted as members.
                if (!r.Out && r.Row < RunBins.BinRow)
                {
                    members++;
                }
            }

            var subject = RunKinds.Subject(rec, members);
            var fill = rec.Kind == RunKinds.Fill || rec.Kind == RunKinds.Edge;
            // Only the exact word "missing" means gone; any other non-empty word is taken as out
            // of date.
            if (stale == "missing")
            {
                list.Add(Row(rec.Id, "missing", Severity.Decide,
                    subject + ": " + RunKinds.Gone(rec) + " — Let Go leaves the pieces as plain pieces (they still count); Show finds them.",
                    subject, fill ? "Outline Missing" : "Path Missing", path, "Let Go", "run:letgo:" + rec.Id));
            }
            else
            {
                list.Add(Row(rec.Id, "outofdate", Severity.Blocks,
                    subject + ": " + RunKinds.Moved(rec) + " — Re-Lay lays it again (one Ctrl+Z).",
                    subject, "Run Out of Date", path, "Re-Lay", "run:relay:" + rec.Id));
            }
            return list;
        }

        // One row, with its own subject, door and words.
        private static Problem Row(string id, string kind, Severity sev, string text,
            string subject, string what, string path, string fix, string fixDoor)
        {
            // The key joins id and kind, so one run can hold a missing row and an out-of-date row
            // apart. With no path the row cannot locate a point.
            return new Problem {
                Producer = Producer, Family = "runs", Key = "run:" + id + ":" + kind,
                Sev = sev, Rank = 40, Icon = "⚠", Text = text,
                Subject = subject, What = what,
                Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.Point,
                Go = "show ▸", Door = "run:show:" + id,
                Fix = fix, FixDoor = fixDoor, FixWord = fix,
                Lines = new List<ProblemLine>
                {
                    new ProblemLine {
                        Text = what, Detail = text,
                        Word = fix, Door = fixDoor, Tip = "one Ctrl+Z",
                        Word2 = "Show", Door2 = "run:show:" + id,
                    },
                },
            };
        }

        // The doors. The row is rebuilt by the next check, so a door must never depend on
        // what the row looked like — the id in it is all it needs.
        /// <summary>
        /// Opens the door.
        /// </summary>
        /// <param name="door">Door.</param>
        public static void Door(string door)
        {
            if (string.IsNullOrEmpty(door) || !door.StartsWith("run:", StringComparison.Ordinal))
            {
                return;
            }

            // Splits on every colon, so an id holding a colon is cut short at it.
            var f = door.Split(':');
            if (f.Length < 3)
            {
                return;
            }

            try
            {
                // An unknown verb does nothing.
                switch (f[1])
                {
                    case "relay":  LandscapeSuite.Drawing.RunRecords.RelayAct(f[2]);  break;
                    case "letgo":  LandscapeSuite.Drawing.RunRecords.LetGoAct(f[2]);  break;
                    case "show":   LandscapeSuite.Drawing.RunRecords.ShowAct(f[2]);   break;
                }
            }
            catch (Exception ex)
            {
                // A failing door is noted and goes no further than here.
                Fault.Note("RunHealth.Door " + door, ex);
            }
        }

        /// <summary>
        /// The last rows said, per drawing.
        /// </summary>
        private static readonly Dictionary<string, List<Problem>> _last =
            new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The kept reads.
        /// </summary>
        private static readonly KeptReads<Laid> _kept = new KeptReads<Laid>("run");

        private sealed class Laid
        {
            /// <summary>
            /// Gets or sets the runs.
            /// </summary>
            public List<System.Collections.Generic.KeyValuePair<RunRecord, string>> Runs =
                new List<System.Collections.Generic.KeyValuePair<RunRecord, string>>();
        }
    }
}
