/*
 * Reports the old tile frames in the active drawing as a single health row, with one Show line per
 * frame, and tidies them away on request. Problems gets a frame reading through the _kept cache
 * and turns it into rows with Rows. It keeps the latest rows per document in _last, so a pass that
 * cannot read still reports something. Door routes a row's actions: "show" goes to KerbHealth.Show
 * with the frame's handles, and "tidy" goes to Tidy. Tidy reads the frames afresh, asks once
 * through Ask, then runs Erase under the LSTILETIDY command. Erase may read each frame's lines
 * into its tile before erasing the frame parts, and reports the counts on the command line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Old tile frames left in the drawing. They are counted as one health
    /// row, each can be shown, and after one question they are tidied away:
    /// the frames only, or with the lines drawn in them taken into their
    /// tile first. One undo puts it all back.
    /// </summary>
    public static class TileFrameHealth
    {
        /// <summary>
        /// Caches the frame reading per document. Get tells the caller, through made, whether it
        /// produced the reading now or returned a kept one.
        /// </summary>
        static readonly KeptReads<List<Seen>> _kept =
            new KeptReads<List<Seen>>("tileframes");

        /// <summary>
        /// Holds the last rows built for each document name, with names compared
        /// case-insensitively. Both branches of Problems touch it, so every access is locked.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<LandscapeSuite.Core.Problem>> _last
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<LandscapeSuite.Core.Problem>>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One frame as read: Name is empty and Known is false when its tile is not in the project,
        /// W and H are 0 when the frame has no rectangle, Inside counts the entities inside it, and
        /// Handles joins its own parts' handles with commas.
        /// </summary>
        internal sealed class Seen
        {
            public string TileId = "", Name = "", Handles = "";
            public double W, H;
            public int Inside;
            public bool Known;
        }

        /// <summary>The frame health's rows, from the SAME reading.</summary>
        public static void Problems(Project p, ProblemList list)
        {
            if (list == null) return;
            try
            {
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                System.Collections.Generic.List<LandscapeSuite.Core.Problem> held;
                // While RedoGuard holds, the drawing is not read at all; the rows kept from the
                // last read are reported, or nothing if none were kept.
                if (RedoGuard.Holds())
                {
                    lock (_last) { _last.TryGetValue(doc.Name, out held); }
                }
                else
                {
                    bool made;
                    var now = _kept.Get(doc, null, null, ReadNow, out made);
                    // When Get sets made, its result is not turned into rows here. held stays
                    // null, and the next line falls back to the last rows kept for this document.
                    held = made ? null : Rows(now, doc.Database.Filename ?? "");
                    if (held != null) lock (_last) _last[doc.Name] = held;
                    else lock (_last) _last.TryGetValue(doc.Name, out held);
                }
                // Rows are added only at the end, so a failed read adds none.
                if (held != null) foreach (var row in held) list.Add(row);
            }
            catch (System.Exception ex)
            {
                // HealthLive.Again is let pass quietly; any other failure is noted and the list
                // gets no rows.
                if (!(ex is HealthLive.Again)) Fault.Note("TileFrameHealth — the drawing in front was not read", ex);
            }
        }

        static List<Seen> ReadNow(Document doc)
        {
            var now = new List<Seen>();
            var db = doc.Database;
            // The read lock and one transaction cover every frame, so the whole list comes from
            // the same state of the drawing.
            using (UndoGroup.ReadLock(doc))
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var f in DrawnTileDraw.OldFrames(db, tr))
                {
                    DrawnTileDef t = null;
                    // A failed tile lookup is treated as a tile that is not in the project, so one
                    // bad id cannot stop the count.
                    try { t = Db.DrawnTileById(f.TileId); } catch { }
                    now.Add(new Seen
                    {
                        TileId = f.TileId,
                        Name = t != null ? t.Name : "",
                        Known = t != null,
                        W = f.Frame != null ? f.Frame.W : 0, H = f.Frame != null ? f.Frame.H : 0,
                        Inside = f.Inside.Count,
                        Handles = string.Join(",", f.Parts.Select(x => x.Handle.ToString()).ToArray())
                    });
                }
                tr.Commit();
            }
            return now;
        }

        internal static System.Collections.Generic.List<LandscapeSuite.Core.Problem> Rows(System.Collections.Generic.List<Seen> seen, string path)
        {
            var rows = new System.Collections.Generic.List<LandscapeSuite.Core.Problem>();
            // No frames gives no row at all, rather than a row that says zero.
            if (seen == null || seen.Count == 0) return rows;
            // Counts the frames that still hold drawn lines. For example, three frames of which
            // only one has entities inside give holding = 1, and What is built from (3, 1).
            int holding = seen.Count(s => s.Inside > 0);
            var p = new LandscapeSuite.Core.Problem
            {
                Producer = "tileframes", Family = "fault", Kind = "tileframes", Key = "tframe:old",
                Sev = LandscapeSuite.Core.Severity.Know, Rank = 46, Icon = "⚠",
                Text = LandscapeSuite.Core.Lay.TileFrameWords.Row(seen.Count),
                Subject = "Old Tile Frames",
                What = LandscapeSuite.Core.Lay.TileFrameWords.What(seen.Count, holding),
                Path = path, Locates = string.IsNullOrEmpty(path) ? LandscapeSuite.Core.Locates.Nowhere : LandscapeSuite.Core.Locates.File,
                Fix = "Tidy Them", FixDoor = "tframe:tidy", FixWord = "Tidy Them",
                Tip = "Only the frames the suite drew (its marked rectangle, shading and label) are counted. Lines left by an earlier Save are yours to erase: they carry no mark, so the suite never guesses at them."
            };
            // One line per frame, each carrying a Show action built from that frame's part
            // handles.
            p.Lines = seen.Select(s => new LandscapeSuite.Core.ProblemLine
            {
                Text = LandscapeSuite.Core.Lay.TileFrameWords.Line(s.Name, s.W, s.H, s.Inside),
                Detail = s.Known ? "its tile is in the project" : "its tile was never saved",
                Word = "Show",
                Door = LandscapeSuite.Core.Lay.TileFrameWords.ShowDoor(s.Handles),
                Tip = "the frame lit and in view; nothing changes"
            }).ToList();
            rows.Add(p);
            return rows;
        }

        public static void Door(string door)
        {
            string kind, arg;
            // A door that TileFrameWords cannot read is ignored.
            if (!LandscapeSuite.Core.Lay.TileFrameWords.ReadDoor(door, out kind, out arg)) return;
            try
            {
                if (kind == "show")
                {
                    // Show only lights the frame, and an empty handle list does nothing.
                    if (!string.IsNullOrEmpty(arg)) LandscapeSuite.Drawing.Kerbs.KerbHealth.Show(arg);
                    return;
                }
                if (kind == "tidy") { Tidy(); return; }
            }
            catch (System.Exception ex) { Fault.Note("TileFrameHealth.Door " + door, ex); }
        }

        /// <summary>Ask once: take the lines into the tile, erase the frames
        /// only, or leave all. Then ONE undo puts it all back.</summary>
        static void Tidy()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            List<Seen> now;
            // Reads the drawing anew rather than using the cache, so the question and Erase act on
            // the frames that are there now.
            try { now = ReadNow(doc); }
            catch (System.Exception ex) { Fault.Note("TileFrameHealth.Tidy — the frames were not read", ex); return; }
            if (now.Count == 0) { Say("no old tile frames in this drawing."); return; }
            int holding = now.Count(s => s.Inside > 0);
            // known counts the holding frames whose tile is in the project. For example, holding 2
            // and known 1 means only one frame's lines could be taken into a tile. Offer picks
            // from these two counts whether "take" is offered.
            int known = now.Count(s => s.Inside > 0 && s.Known);
            string offer = LandscapeSuite.Core.Lay.TileFrameWords.Offer(holding, known);
            bool take;
            // "Leave Them", closing the window, or a failure to open it returns false, and then
            // nothing is erased.
            if (!Ask(now.Count, holding, known, offer, out take)) return;
            // Erase runs inside the named command, so the whole tidy is one command step.
            LandscapeSuite.Core.ActCommands.Run("LSTILETIDY", () => Erase(take));
        }

        static bool Ask(int n, int holding, int known, string offer, out bool take)
        {
            take = false;
            try
            {
                System.Windows.ResourceDictionary res = null;
                // Palette resources are optional; without them the window opens with null
                // resources.
                try { PluginEntry.EnsurePalette(); res = PluginEntry.View != null ? PluginEntry.View.Resources : null; }
                catch { }
                string noun = n == 1 ? "1 Old Tile Frame" : n.ToString() + " Old Tile Frames";
                var w = new LandscapeSuite.UI.AskWindow(res, "Tidy " + noun + "?",
                    "One Ctrl+Z puts them back.", offer == "take" ? "Take Them Into the Tile" : "Tidy Them");
                w.Para("These frames were left beside your drawing when tiles were drawn in model space. The tile now lives in the project file, so the frames are not needed.");
                if (holding > 0)
                    w.Para("*" + holding.ToString() + (holding == 1 ? " frame still holds" : " frames still hold") + "* lines you drew"
                        + (offer == "take"
                            ? ": *Take Them Into the Tile* reads them into " + (known == 1 ? "its tile" : "their tiles") + " first, then takes the frame and the lines away. Erase the Frames Only takes only the frames, your lines stay."
                            : ": their tiles were never saved, so only the frames go; your lines stay."));
                w.Para("Lines left by an earlier Save carry no mark: they are yours to erase.");
                // When taking is offered, the second button means frames only; otherwise the
                // single action button is styled as dangerous.
                if (offer == "take") w.AddSecond("Erase the Frames Only", false); else w.Danger();
                w.Stay.Content = "Leave Them";
                try { new System.Windows.Interop.WindowInteropHelper(w).Owner = AcadApp.MainWindow.Handle; } catch { }
                bool ok = w.ShowDialog() == true;
                // take is true only when the user confirmed, taking was offered, and the second
                // button was not the one chosen.
                take = ok && offer == "take" && !w.Second;
                return ok;
            }
            catch (System.Exception ex)
            {
                Fault.Note("TileFrameHealth — the question did not open; nothing is erased", ex);
                return false;
            }
        }

        public static void Erase(bool take)
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            int frames = 0, parts = 0, taken = 0, relaid = 0;
            var lines = new System.Collections.Generic.List<string>();
            var notes = new System.Collections.Generic.List<string>();
            var resolverSaved = new System.Collections.Generic.List<DrawnTileDef>();
            // Everything below runs in one document transaction. A false return means nothing was
            // changed, and only the refusal message is written.
            if (!CommandBridge.RunInDocument((d, tr) =>
            {
                var db = d.Database;
                foreach (var f in DrawnTileDraw.OldFrames(db, tr))
                {
                    // Lines are taken only for a frame that has a rectangle and entities inside,
                    // whose tile exists and still has the frame's size. Any other frame just loses
                    // its parts.
                    if (take && f.Frame != null && f.Inside.Count > 0)
                    {
                        DrawnTileDef t = Db.DrawnTileById(f.TileId);
                        if (t != null && DrawnTileDraw.SameSize(f.Frame.W, f.Frame.H, t.W, t.H))
                        {
                            var read = new TileRead();
                            ReadFrame(db, tr, f.Frame, t.IsLook, read);
                            // If nothing readable was found, the tile is left unchanged, but its
                            // frame parts are still erased below.
                            if (read.Segs.Count > 0)
                            {
                                // The old pattern base is kept before PatBase and BlockName are
                                // derived afresh from the new segments.
                                string oldBase = t.PatBase;
                                t.Segs = read.Segs;
                                t.PatBase = DrawnTile.PatBaseFor(t);
                                t.BlockName = DrawnTile.TileFileName(t);
                                string warn;
                                // Only when KeepBlock returns a block are the tile saved and
                                // registered and the drawn lines erased. Otherwise the lines stay
                                // and the warning is reported.
                                if (DrawnTileDraw.KeepBlock(db, tr, f.Frame, t, out warn, null) != null)
                                {
                                    Db.SaveDrawnTile(t);
                                    DrawnTile.Register(t);
                                    resolverSaved.Add(t);
                                    // A renamed tile leaves the areas laid
                                    // under its old name: lay them again
                                    // under that name, once.
                                    if (!string.IsNullOrEmpty(oldBase)
                                        && !string.Equals(oldBase, t.PatBase, System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        DrawnTile.Forget(oldBase);
                                        relaid += DrawnTileDraw.ReLayWorn(
                                            db, tr, oldBase, lines);
                                    }
                                    // The lines are erased only after the tile holding them was
                                    // saved, so they are never lost without a copy.
                                    foreach (var id in f.Inside)
                                    {
                                        ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
                                        parts++;
                                    }
                                    taken++;
                                }
                                else notes.Add((t.Name ?? "a tile") + ": its lines were not kept (" + warn + "), so they stay");
                            }
                        }
                    }
                    // Every frame's own parts are erased whether or not its lines were taken,
                    // skipping any part already erased.
                    foreach (var id in f.Parts)
                        if (!id.IsErased)
                            ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
                    frames++;
                }
            }))
            {
                Say("nothing was tidied: the drawing refused it (the command line above says why).");
                return;
            }
            // Relay messages and per-tile notes are written first, then the summary. For example,
            // 2 frames with 1 tile taken and 3 areas relaid gives "2 old tile frames taken away ·
            // 1 tile took the lines drawn in its frame, 3 areas re-laid · one Ctrl+Z puts them
            // back."
            foreach (var line in lines) Say(line);
            foreach (var note in notes) Say(note);
            Say((frames == 1 ? "1 old tile frame" : frames.ToString() + " old tile frames") + " taken away"
                + (taken > 0
                    ? " · " + taken.ToString() + (taken == 1 ? " tile" : " tiles") + " took the lines drawn in " + (taken == 1 ? "its frame" : "their frames")
                      + (relaid > 0 ? ", " + relaid.ToString() + " areas re-laid" : "")
                    : "")
                + " · one Ctrl+Z puts them back.");
        }

        /// <summary>
        /// Gathers the ids inside the frame, then reads them into the tile's segments as look lines
        /// or as pieces, following the tile's IsLook.
        /// </summary>
        static void ReadFrame(Database db, Transaction tr, TileFrame f, bool look, TileRead into)
        {
            var ids = DrawnTileDraw.InsideIds(db, tr, f, null);
            DrawnTileDraw.ReadIds(into, db, tr, f, look, ids);
        }

        /// <summary>
        /// Writes one prefixed message line to the active document's command line. A missing
        /// document or a failed write is silently skipped.
        /// </summary>
        static void Say(string s)
        {
            try
            {
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Old Tile Frames › " + s);
            }
            catch { }
        }
    }
}
