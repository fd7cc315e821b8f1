/*
 * Checks each laid border band in the active drawing against the outline and holes it was laid on,
 * and reports outlines that moved or were erased as grouped health findings. Problems reads the
 * bands through the cached reader _kept with ReadNow, turns the result into rows with Rows, and
 * keeps the last rows per document name in _last. While RedoGuard holds, those kept rows are
 * reused and the drawing is not read. Door turns a door string into Relay, LetGo or Show. Relay
 * rebuilds each chosen band on its current outline through BorderDraw.Commit, and LetGo clears the
 * host record on each hatch of the named bands.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Drawing.Kerbs;

namespace LandscapeSuite.Drawing
{
    /// <summary>Whether each band still knows the outline it was laid
    /// on — witnessed in the open drawing by the handle recorded at
    /// laying (<see cref="BorderHostRecord"/>).</summary>
    public static class BorderHostHealth
    {
        /// <summary>
        /// Adds this check's rows to list. When no fresh rows come back, it falls back to the last
        /// rows kept for the same document name.
        /// </summary>
        public static void Problems(Data.Project p, ProblemList list)
        {
            // A null list returns at once, so not even a fault row is written.
            if (list == null) return;
            try
            {
                var doc = Acad.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                List<Problem> rows;
                // While the guard holds, the drawing is not opened; the rows from the last read of
                // this document are reused, or none if there are none.
                if (RedoGuard.Holds())
                {
                    lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                else
                {
                    bool gave;
                    // When gave is true, rows stay null and the rows kept for this document are
                    // used instead of a new conversion.
                    var read = _kept.Get(doc, null, null, ReadNow, out gave);
                    // An unsaved drawing has no filename; the empty path makes Row set
                    // Locates.Nowhere.
                    rows = gave ? null : Rows(read, doc.Database.Filename ?? "");
                    if (rows != null)
                        lock (_last) _last[doc.Name] = rows;
                    else
                        lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                if (rows != null) foreach (var r in rows) list.Add(r);
            }
            catch (Exception ex)
            {
                // HealthLive.Again is not noted to Fault, but it still adds the blocking row
                // below, as does every other exception.
                if (!(ex is LandscapeSuite.Core.HealthLive.Again))
                    Fault.Note("BorderHostHealth — the drawing in front was not read", ex);
                list.Add(new Problem
                {
                    Producer = "borderhost", Family = "fault",
                    Key = "err:borderhost",
                    Sev = Severity.Blocks, CouldNotRun = true, Rank = 90,
                    Icon = "⛔",
                    Text = "the bands' outline check could not read this drawing — "
                         + ex.Message,
                });
            }
        }

        /// <summary>
        /// Opens the drawing under a read lock and one transaction and walks the hosted bands.
        /// Bands with no record, or whose record is not Hosted, are skipped. A print is built from
        /// the host's stamp plus one entry per recorded hole: the hole's stamp, or "handle:gone"
        /// when the handle no longer resolves. The record's Judge compares that print with the one
        /// recorded at laying. When the host handle resolves nowhere, Judge gets alive false and an
        /// empty print. Only verdicts other than Fine are returned.
        /// </summary>
        private static List<Judged> ReadNow(Document doc)
        {
            var judged = new List<Judged>();
            Database db = doc.Database;
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The code context is loaded by BandCode on the first band that reaches it and
                // then shared by every later band in this read.
                object bandCtx = null;
                foreach (BorderDraw.HostedBand b in BorderDraw.HostedBands(tr, db))
                {
                    BorderHostRecord rec = b.Record;
                    if (rec == null || !rec.Hosted) continue;
                    ObjectId host = RunRecords.ByHandle(db, rec.Host);
                    bool alive = !host.IsNull;
                    string print = "";
                    if (alive)
                    {
                        Entity he = tr.GetObject(host, OpenMode.ForRead)
                            as Entity;
                        var hole = new System.Collections.Generic.List<string>();
                        foreach (string hh in rec.Holes)
                        {
                            ObjectId idh = RunRecords.ByHandle(db, hh);
                            hole.Add(idh.IsNull ? hh + ":gone" : RunHostStamp.Print(
                                db, tr.GetObject(idh, OpenMode.ForRead) as Entity));
                        }
                        print = BorderHostRecord.PrintOf(RunHostStamp.Print(db, he), hole);
                    }
                    HostVerdict v = rec.Judge(alive, print);
                    if (v == HostVerdict.Fine) continue;
                    judged.Add(new Judged
                    {
                        BorderId = b.BorderId,
                        Words = rec.Words(BandCode(tr, b, ref bandCtx)),
                        Handles = b.Handles, Verdict = v,
                    });
                }
                tr.Commit();
            }
            return judged;
        }

        /// <summary>The band in words: the variant's job code; the name
        /// only when the variant resolves to nothing.</summary>
        private static string BandCode(Transaction tr, BorderDraw.HostedBand b,
            ref object ctx)
        {
            // Any failure returns null, so a band that cannot be named is still judged and
            // reported.
            try
            {
                // With no hatches there is nothing to take an identity from, and Words gets null.
                if (b.Hatches.Count == 0) return null;
                DBObject ho = tr.GetObject(b.Hatches[0], OpenMode.ForRead);
                if (!CountEngine.PlantIdentity(ho, out string idKey, out string idName))
                    return null;
                System.Collections.Generic.Dictionary<string, string> tags =
                    CountEngine.PlacementTags(ho);
                // The context is loaded only once per pass. The ref carries it back to the
                // caller's loop.
                if (ctx == null) ctx = CalloutPlacer.LoadCodeCtx();
                // A missing variant key becomes "", and that slug is resolved against the plant's
                // identity key.
                string code = CalloutPlacer.ResolveJobCode(ctx, idKey,
                    CountEngine.VariantSlug(CountEngine.VariantKey(tags) ?? ""));
                // A blank job code falls back to the plant name; a real code is trimmed.
                return string.IsNullOrWhiteSpace(code) ? idName : code.Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// One band whose verdict is not Fine, as ReadNow found it. Handles is passed unchanged to
        /// the Show door.
        /// </summary>
        internal sealed class Judged
        {
            public string BorderId, Words, Handles;
            public HostVerdict Verdict;
        }

        /// <summary>
        /// The shared cached reader for this check, keyed "borderhost"; Problems supplies ReadNow
        /// as its read.
        /// </summary>
        private static readonly KeptReads<List<Judged>> _kept =
            new KeptReads<List<Judged>>("borderhost");
        /// <summary>
        /// The last rows per document name, compared case-insensitively. Every access is under a
        /// lock on this dictionary.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary
                <string, List<Problem>> _last =
            new System.Collections.Generic.Dictionary
                <string, List<Problem>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The rows from judged — pulled out of the
        /// document reader so the rows are provably the same in a test
        /// and on the health pass. One group per verdict, never one row
        /// per band: a project's worth of bands moving together must read
        /// as one finding to act on. A band that is fine and whole writes
        /// no row at all.</summary>
        internal static List<Problem> Rows(List<Judged> judged, string path)
        {
            var rows = new List<Problem>();
            if (judged == null) return rows;
            // Only Moved and Missing are grouped. Any other verdict writes no row.
            var moved = judged.Where(j => j.Verdict == HostVerdict.Moved).ToList();
            var gone = judged.Where(j => j.Verdict == HostVerdict.Missing).ToList();
            if (moved.Count > 0)
            {
                // The headline names at most three distinct bands, but the count passed on is
                // every moved band. For example, five bands named A, A, B, C, D give "A, B, C"
                // with count 5.
                string words = string.Join(", ",
                    moved.Select(j => j.Words).Distinct().Take(3).ToArray());
                // Re-Lay All is offered only when more than one band moved. A single band is
                // re-laid from its own line's door.
                var row = Row("bhost:moved", Severity.Decide,
                    BorderHostWords.OutOfDate(words, moved.Count), "Border Out of Date",
                    BorderHostWords.What(moved.Count, false), path,
                    moved.Count > 1 ? "Re-Lay All" : null,
                    moved.Count > 1 ? "bhost:relayall" : null);
                row.Lines = moved.Select(j => new ProblemLine
                {
                    Text = j.Words,
                    Detail = "its outline moved or changed shape since the band was laid",
                    Word = "Re-Lay", Door = BorderHostWords.RelayDoor(j.BorderId),
                    Tip = "the band back on the outline as it is now — one Ctrl+Z",
                    Word2 = "Show", Door2 = BorderHostWords.ShowDoor(j.Handles),
                    Tip2 = "the band lit and in view; nothing changes",
                }).ToList();
                rows.Add(row);
            }
            if (gone.Count > 0)
            {
                string words = string.Join(", ",
                    gone.Select(j => j.Words).Distinct().Take(3).ToArray());
                // The group's Let Go door carries every missing band's id, so one click lets them
                // all go.
                var row = Row("bhost:gone", Severity.Decide,
                    BorderHostWords.Missing(words, gone.Count), "Host Missing",
                    BorderHostWords.What(gone.Count, true), path,
                    BorderHostWords.LetGoWord(gone.Count),
                    BorderHostWords.LetGoDoor(gone.Select(j => j.BorderId)));
                row.Consequence = "the band stays where it is and forgets its outline"
                    + " — one Ctrl+Z";
                row.Fix2Word = "Show";
                row.Fix2Door = BorderHostWords.ShowDoor(gone.Select(j => j.Handles));
                row.Fix2Tip = "the band lit and in view; nothing changes";
                row.Lines = gone.Select(j => new ProblemLine
                {
                    Text = j.Words, Detail = "its outline was erased",
                    Word = "Let Go", Door = BorderHostWords.LetGoDoor(j.BorderId),
                    Tip = "the band stays where it is and forgets its outline"
                        + " — one Ctrl+Z",
                    Word2 = "Show", Door2 = BorderHostWords.ShowDoor(j.Handles),
                    Tip2 = "the band lit and in view; nothing changes",
                }).ToList();
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Every finding from this check gets rank 44 and the ⚠ icon. FixWord repeats fix, so a
        /// null fix leaves the row with no fix button.
        /// </summary>
        private static Problem Row(string key, Severity sev, string text,
            string subject, string what, string path, string fix,
            string fixDoor) => new Problem
            {
                Producer = "borderhost", Family = "fault", Kind = "borderhost",
                Key = key, Sev = sev, Rank = 44, Icon = "⚠", Text = text,
                Subject = subject, What = what, Path = path,
                Locates = string.IsNullOrEmpty(path)
                    ? Locates.Nowhere : Locates.File,
                Fix = fix, FixDoor = fixDoor, FixWord = fix,
            };

        /// <summary>Commit the door. An absent target refuses through
        /// <seealso cref="Say"/>, never quietly.</summary>
        public static void Door(string door)
        {
            string arg, verb;
            // A door that does not parse is ignored without a message.
            if (!BorderHostWords.ReadDoor(door, out verb, out arg)) return;
            try
            {
                // An unknown verb falls through and does nothing.
                switch (verb)
                {
                    case "relay":
                        // A single id is passed as an explicit list, so Relay re-lays that band
                        // even when it is still on its outline.
                        ActCommands.Run("LSBORDERRELAY",
                            () => Relay(new List<string> { arg }));
                        break;
                    case "relayall":
                        // Null asks Relay for every band whose outline no longer matches.
                        ActCommands.Run("LSBORDERRELAY",
                            () => Relay(null));
                        break;
                    case "letgo":
                        // LetGo splits arg on commas, so one door can carry several band ids.
                        ActCommands.Run("LSBORDERLETGO", () => LetGo(arg));
                        break;
                    case "show":
                        if (!string.IsNullOrEmpty(arg)) KerbHealth.Show(arg);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures are noted and not rethrown, so a failing door never takes down the
                // dialog that called it.
                Fault.Note("BorderHostHealth.Door " + door, ex);
            }
        }

        /// <summary>One line to the user through the same command-line
        /// writer our other commands use: this runs from the health
        /// dialog, not from a command line.</summary>
        private static void Say(string s)
        {
            // Every failure is swallowed, so reporting never interrupts the work it reports on.
            try
            {
                Document doc = Acad.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix
                        + " Border › " + s);
            }
            catch { }
        }

        /// <summary>Re-Lay: the band back on the outline it was laid on
        /// as it is now — through BorderDraw.Commit in one transaction.
        /// borderIds null re-lays every band whose outline moved or lost
        /// its shape; otherwise just those ids. An outline that can no
        /// longer be read leaves its band as it is.</summary>
        public static void Relay(IList<string> borderIds)
        {
            Document doc = Acad.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The drawing's own millimetres per unit, so a length never
            // reads metres in a foot drawing.
            double unit = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(doc.Database);
            // The negated test also catches NaN. Any unit that is not positive falls back to 1.0.
            if (!(unit > 0)) unit = 1.0;
            var lines = new List<string>();
            List<BorderItem> items;
            // The items are read before the document transaction. If the read fails, the list is
            // empty, and every band is then kept with the "item no longer on the project" line.
            try { items = BorderScene.Items(); }
            catch (Exception ex)
            {
                Fault.Note("BorderHostHealth.Relay — the band items were not read", ex);
                items = new List<BorderItem>();
            }
            // All bands are handled in one document transaction. The messages are only collected
            // here and are written after it ends.
            bool ran = CommandBridge.RunInDocument((d, tr) =>
            {
                Database db = d.Database;
                object bandCtx = null;
                foreach (BorderDraw.HostedBand b in BorderDraw.HostedBands(tr, db))
                {
                    BorderHostRecord rec = b.Record;
                    // A band with no recorded Lay cannot be rebuilt, so it is skipped without a
                    // line.
                    if (rec == null || !rec.Hosted || rec.Lay == null) continue;
                    if (borderIds != null && !borderIds.Contains(b.BorderId)) continue;
                    string name = rec.Words(BandCode(tr, b, ref bandCtx));
                    ObjectId hostId = RunRecords.ByHandle(db, rec.Host);
                    // An erased host is reported and left unchanged. Only LetGo clears such a
                    // record.
                    if (hostId.IsNull)
                    {
                        lines.Add(name + ": its outline is gone — Let Go forgets it.");
                        continue;
                    }
                    Entity he = tr.GetObject(hostId, OpenMode.ForRead) as Entity;
                    // The hole set is re-read here, in the same breath as
                    // the outline, and the re-laid Lay/Host are built from
                    // this set, never the one judged before this
                    // transaction opened.
                    System.Collections.Generic.List<ObjectId> gone;
                    // HostLoops returns the outer loop first and the holes after it, with arcs
                    // aligned by index. The ids it returns in gone are the ones printed and
                    // recorded as holes below.
                    var pieces = BorderDraw.HostLoops(tr, db, he, rec.Holes,
                        unit, out var holeArcs, out double[] normal,
                        out double elevation, out gone);
                    if (pieces == null || pieces.Count == 0)
                    {
                        lines.Add(name + ": its outline could not be read — kept as it is.");
                        continue;
                    }
                    string nowHsp = BorderHostRecord.PrintOf(
                        RunHostStamp.Print(db, he),
                        gone.Select(x => RunHostStamp.Print(db,
                            tr.GetObject(x, OpenMode.ForRead) as Entity)));
                    // The verdict is taken again against the outline as it reads now, not as
                    // ReadNow read it.
                    HostVerdict nowV = rec.Judge(true, nowHsp);
                    // Re-Lay All skips a band still on its outline; the one
                    // band's door still re-lays it: you asked for it.
                    if (borderIds == null && nowV == HostVerdict.Fine) continue;
                    // A record with no area uses the host handle as the area id, for both the
                    // scene and the commit maps.
                    string relayAreaId = string.IsNullOrEmpty(rec.Area)
                        ? rec.Host : rec.Area;
                    // The lay is cloned before it is changed, so the record's own Lay is not
                    // altered. From ties the new lay to this band, and Added is cleared.
                    var lay = rec.Lay.Clone();
                    lay.From = b.BorderId;
                    lay.Areas = new System.Collections.Generic.List<string> { relayAreaId };
                    lay.Added.Clear();
                    if (!items.Any(i => i.Key == lay.Item))
                    {
                        lines.Add(name + ": its band item is no longer on the"
                            + " project with a size — kept as it is.");
                        continue;
                    }
                    // pieces[0] is the outer loop, and holeArcs[0] holds the outer loop's arcs.
                    var area = new PlanArea(relayAreaId,
                        pieces[0].ToList());
                    if (holeArcs.Count > 0 && holeArcs[0] != null)
                        area.Arcs.AddRange(holeArcs[0]);
                    // HoleArcs is kept index-aligned with Holes. For example, with three pieces
                    // and two arc lists, hole 1 takes holeArcs[1] and hole 2 gets an empty list.
                    for (int h = 1; h < pieces.Count; h++)
                    {
                        area.Holes.Add(pieces[h].ToList());
                        area.HoleArcs.Add(h < holeArcs.Count && holeArcs[h] != null
                            ? holeArcs[h] : new System.Collections.Generic.List<int[]>());
                    }
                    // The draft holds just this one area and this one lay, under the key
                    // "host:<area>|".
                    var scene = new BorderDraft(
                        new[] { area },
                        new[] { new DraftArea { Id = relayAreaId,
                            Name = rec.Name, Key = "host:"
                                + relayAreaId + "|" } },
                        items, new[] { lay }, null, null);
                    scene.OpenPlaced(b.BorderId);
                    string lay0 = null;
                    // The first hatch's layer is carried over to the new band. If it cannot be
                    // read, the layer stays null.
                    try
                    {
                        if (b.Hatches.Count > 0)
                            lay0 = ((Entity)tr.GetObject(b.Hatches[0],
                                OpenMode.ForRead)).Layer;
                    }
                    catch { }
                    // The host carries the old band's id and hatch handles, and a fresh record
                    // with the current print and hole handles. The next health read then judges
                    // against the outline as it is now.
                    var host = new BorderDraw.Host
                    {
                        Id = hostId, Layer = lay0,
                        OldBorderId = b.BorderId,
                        OldBand = b.Hatches.Select(x => x.Handle.ToString()).ToList(),
                        Elevation = elevation,
                        Normal = new Vector3d(normal[0], normal[1], normal[2]),
                        Record = new BorderHostRecord
                        {
                            Host = rec.Host, Kind = rec.Kind, Print = nowHsp,
                            Area = relayAreaId, Name = rec.Name,
                            Shape = rec.Shape,
                            Holes = gone.Select(x => x.Handle.ToString()).ToList(),
                        },
                    };
                    // The area map and the host map are keyed by the same area id that the scene
                    // uses.
                    BorderDraw.Outcome done = BorderDraw.Commit(tr, db, scene,
                        new System.Collections.Generic.Dictionary<string, ObjectId>(
                            StringComparer.Ordinal)
                        {
                            { relayAreaId, ObjectId.Null },
                        }, unit,
                        new System.Collections.Generic.Dictionary<string,
                            BorderDraw.Host>(StringComparer.Ordinal)
                        { { relayAreaId, host } });
                    // The line compares the recorded length and piece count with those just drawn.
                    lines.Add(BorderHostWords.Relaid(name, rec.LengthM, done.LengthM,
                        rec.Pieces, done.Pieces));
                }
            });
            // If the transaction did not run, nothing was written, and the collected lines are not
            // shown.
            if (!ran) { Say("Re-Lay did not go through: nothing written (the command line above says why)."); return; }
            // With no lines at all, no band was chosen or every band was still Fine.
            if (lines.Count == 0)
                Say("every band is on its outline: nothing to lay again.");
            foreach (string s in lines) Say(s);
        }

        /// <summary>Let Go: forget the outline — the band reads untouched.
        /// The band itself is not altered.</summary>
        public static void LetGo(string borderId)
        {
            // Counts the matched bands, not the hatches.
            int n = 0;
            // Empty pieces are dropped, and a null argument gives an empty set that matches no
            // band.
            var ids = new System.Collections.Generic.HashSet<string>(
                (borderId ?? "").Split(',').Where(x => x.Length > 0),
                StringComparer.Ordinal);
            bool ran = CommandBridge.RunInDocument((d, tr) =>
            {
                foreach (BorderDraw.HostedBand b in BorderDraw.HostedBands(tr, d.Database))
                {
                    if (b.BorderId == null || !ids.Contains(b.BorderId)) continue;
                    // Writing null to each hatch of the band clears its host record, so later
                    // reads skip the band.
                    foreach (ObjectId h in b.Hatches)
                        BorderDraw.WriteHost(tr, tr.GetObject(h, OpenMode.ForWrite),
                            null);
                    n++;
                }
            });
            // When the transaction did not run, nothing is said here. Zero matches means every
            // named band is already gone from the drawing.
            if (ran)
                Say(n == 0 ? "that band is no longer in this drawing."
                    : BorderHostWords.LetGo(n));
        }
    }
}
