/*
 * Reads the active drawing's tags against their origin stamps and turns the result into one
 * Project Health row, a hover word, and the show and remove actions. Readings are kept per
 * document in _kept and compared against a signature built from the kept-list setting and the
 * project id. Problems and HoverKind both ask _kept for that reading, and Problems also stores its
 * last rows in _last so they still stand while a redo holds. Show always reads fresh in its own
 * transaction. Remove reads, asks the user, and then runs Erase as a command, which reads again
 * inside the document's transaction before erasing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>Where the suite's own tags come from, read off the tags themselves.
    /// Every tag a door lays carries its own stamp, and this one place turns a
    /// drawing into "the n tags the suite did not make", grouped by kind, for the
    /// health row, the hover, and the show and remove doors.</summary>
    public static class TagOriginHealth
    {
        /// <summary>
        /// One drawing's result: the handles grouped by kind in ByKind, the handle-to-ObjectId map
        /// in Ids, and the signature it was read under.
        /// </summary>
        internal sealed class Reading
        {
            /// <summary>
            /// Total across every kind; for example, kinds holding 3 and 2 handles give 5.
            /// </summary>
            public int Count { get { return ByKind.Sum(k => k.Value.Count); } }

            /// <summary>
            /// Gives the stored list itself for a known kind, so a caller that changes it changes
            /// the reading; an unknown kind gets a new empty list.
            /// </summary>
            public List<string> Of(string kind)
            {
                // A null or empty kind means every kind, flattened in ByKind order.
                if (string.IsNullOrEmpty(kind)) return ByKind.SelectMany(k => k.Value).ToList();
                // Kind keys are compared ordinally and with case, unlike the handle comparison in
                // KindOf.
                foreach (var k in ByKind) if (k.Key == kind) return k.Value;
                return new List<string>();
            }

            /// <summary>
            /// Returns the first kind whose list holds the handle, compared ignoring case; "" means
            /// the handle is in no kind.
            /// </summary>
            public string KindOf(string handle)
            {
                if (string.IsNullOrEmpty(handle)) return "";
                foreach (var k in ByKind)
                    foreach (var h in k.Value)
                        if (string.Equals(h, handle, StringComparison.OrdinalIgnoreCase))
                            return k.Key;
                return "";
            }

            public List<KeyValuePair<string, List<string>>> ByKind = new List<KeyValuePair<string, List<string>>>();
            /// <summary>
            /// Keyed ignoring case, so handle lookups match KindOf's comparison.
            /// </summary>
            public Dictionary<string, ObjectId> Ids = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Compared with SigNow by _kept to tell whether this reading still holds.
            /// </summary>
            public string Sig = "";
        }

        static readonly KeptReads<Reading> _kept = new KeptReads<Reading>("tagorigin");
        /// <summary>
        /// Last health rows per document name; every access goes through lock(_last).
        /// </summary>
        static readonly Dictionary<string, List<Problem>> _last = new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>What one tag under the cursor is, for the hover: the kept
        /// reading's word when it is ready, else the tag's own stamp judged here.</summary>
        internal static string HoverKind(Document doc, MLeader ml, Transaction tr)
        {
            // Any missing input yields no word.
            if (doc == null || ml == null || tr == null) return "";
            string handle;
            try { handle = ml.Handle.ToString(); }
            catch { return ""; }
            bool known = false;
            string kind = "";
            // While a redo holds, the kept reading is skipped and the tag is judged from its own
            // stamp below.
            if (!RedoGuard.Holds())
            {
                try
                {
                    // The signature is taken once, so the key handed to Get and the one later
                    // stored in the reading are the same string.
                    var sig = SigNow();
                    bool fresh;
                    Reading r;
                    using (HealthLive.Defer())
                        r = _kept.Get(doc, x => sig, x => x == null ? "" : x.Sig, ReadNow, out fresh);
                    // Only a reading that Get does not report as fresh, and is not null, counts as
                    // known; an exception also falls back to the tag's own stamp.
                    if (!fresh && r != null) { known = true; kind = r.KindOf(handle); }
                }
                catch { known = false; }
            }
            OriginHere here = null;
            OriginFacts facts = null;
            // The drawing context and the tag's quick facts are gathered only on fallback, so a
            // ready kept reading costs no per-tag read.
            if (!known)
            {
                here = Here(doc.Database, tr);
                facts = CalloutPlacer.OriginQuick(ml, tr);
            }
            return TagOrigin.HoverJudge(known, kind, facts, here);
        }

        static string DrawingKey(Document doc)
        {
            // The saved file name is preferred over the document name, and a null key becomes "".
            return DrawingPath.Key(doc.Database.Filename ?? doc.Name ?? "") ?? "";
        }

        /// <summary>The kept reading is stale once the kept list or the project changes.</summary>
        static string SigNow()
        {
            // Keeps "a,b" and project "P1" give "a,b|P1"; a change to either makes a kept
            // reading's Sig differ.
            return KeepsRaw() + "|" + TagOriginStamp.ProjectId();
        }

        static string KeepsRaw()
        {
            // A failing setting read counts as an empty kept list.
            try { return Db.GetSetting("pj_tagtwice_keep") ?? ""; }
            catch { return ""; }
        }

        /// <summary>One row for Project Health, and nothing when every tag in this
        /// drawing was made here. While a redo holds, the last rows stand.</summary>
        public static void Problems(Project p, ProblemList list)
        {
            if (list == null) return;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                List<Problem> rows;
                // During a redo, rows come only from _last; with nothing stored, rows stays null
                // and nothing is added.
                if (RedoGuard.Holds()) { lock (_last) _last.TryGetValue(doc.Name, out rows); }
                else
                {
                    var sig = SigNow();
                    bool fresh;
                    var r = _kept.Get(doc, x => sig, x => x == null ? "" : x.Sig, ReadNow, out fresh);
                    // An empty list from Rows is not null, so it replaces the stored rows and
                    // clears the health row. When Get reports fresh, rows is null and the last
                    // stored rows are shown instead.
                    rows = fresh ? null : Rows(r, doc.Database.Filename ?? "");
                    if (rows != null) lock (_last) _last[doc.Name] = rows;
                    else lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                if (rows != null) foreach (var row in rows) list.Add(row);
            }
            catch (Exception ex)
            {
                // HealthLive.Again ends the call silently; every other failure is noted.
                if (ex is HealthLive.Again) return;
                Fault.Note("TagOriginHealth — the drawing in front was not read", ex);
            }
        }

        /// <summary>Reads what the tags were made of, in their own transaction.</summary>
        static Reading ReadNow(Document doc)
        {
            // The read lock and the transaction surround the whole read; the transaction is
            // committed once the reading is built.
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var r = Read(doc, tr);
                tr.Commit();
                return r;
            }
        }

        /// <summary>The project and drawing a tag's stamp is judged against.</summary>
        internal static OriginHere Here(Database db, Transaction tr)
        {
            return new OriginHere {
                Project = TagOriginStamp.ProjectId(),
                DrawingId = ProjectStamp.IdWithin(db, tr) ?? "",
                DrawingKey = TagOriginStamp.DrawingKey(db)
            };
        }

        static Reading Read(Document doc, Transaction tr)
        {
            Dictionary<string, ObjectId> ids;
            // OriginRead gets this drawing's context and the handles kept for this drawing's key,
            // and fills ids; its result is grouped by kind.
            var kind = CalloutPlacer.OriginRead(doc.Database, tr, Here(doc.Database, tr),
                TagTwice.KeptIn(KeepsRaw(), DrawingKey(doc)), out ids);
            return new Reading { ByKind = TagOrigin.ByKind(kind), Ids = ids, Sig = SigNow() };
        }

        /// <summary>One row for a drawing's reading, with one line per kind.</summary>
        internal static List<Problem> Rows(Reading r, string path)
        {
            var rows = new List<Problem>();
            // A null or empty reading gives an empty list, so health shows no row.
            if (r == null || r.Count == 0) return rows;
            int n = r.Count;
            // A single row for the whole drawing, whose text, What and Times use the total n; it
            // locates a file only when the path is non-empty.
            var row = new Problem {
                Producer = "tagorigin", Family = "fault", Kind = "tagorigin",
                Key = "tagorigin:row",
                Sev = Severity.Decide, Rank = 44, Icon = "⚠",
                Text = TagOrigin.Row(n),
                Subject = "Tags Not Made by the Suite", What = TagOrigin.What(n),
                Path = path,
                Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                Tip = "A suite tag remembers the door that made it, its own handle, its "
                    + "plant, its project and its drawing. A copy carries the stamp of the "
                    + "tag it was copied from; a tag made by hand carries none. Tags made "
                    + "before the suite remembered this are judged by what can be judged.",
                Fix = "Remove Them All", FixDoor = TagOrigin.RemoveAllDoor,
                FixWord = "Remove Them All", Go = "show ▸",
                Door = TagOrigin.ShowDoor(""),
                Times = n
            };
            // One line per kind in ByKind order, each with a show door and a remove door for that
            // kind.
            row.Lines = r.ByKind.Select(k => new ProblemLine {
                Text = TagOrigin.Line(k.Key, k.Value.Count),
                Detail = TagOrigin.LineDetail(k.Key),
                Word = "Show", Door = TagOrigin.ShowDoor(k.Key),
                Tip = "those tags lit whole, bubble and leader; nothing changes",
                Word2 = "Remove These " + k.Value.Count + "…", Door2 = TagOrigin.RemoveDoor(k.Key),
                Tip2 = "asks first; only the suite's tags stay; one Ctrl+Z"
            }).ToList();
            rows.Add(row);
            return rows;
        }

        /// <summary>Answers the show, remove and remove-all doors of the row.</summary>
        public static void Door(string door)
        {
            string action, kind;
            // A door string that cannot be read is ignored.
            if (!TagOrigin.ReadDoor(door, out action, out kind)) return;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                switch (action)
                {
                    case "show": Show(doc, kind, false); break;
                    case "remove": Remove(doc, kind); break;
                    // Remove-all passes "", which Of and the kind filter treat as every kind.
                    case "removeall": Remove(doc, ""); break;
                }
            }
            catch (Exception ex) { Fault.Note("TagOriginHealth.Door " + door, ex); }
        }

        /// <summary>Lights the tags of one kind — or of every kind — read fresh from
        /// the drawing. Read-only: nothing changes.</summary>
        internal static string Show(Document doc, string kind, bool check)
        {
            Reading r; List<ObjectId> ids = new List<ObjectId>();
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                r = Read(doc, tr);
                foreach (var h in r.Of(kind)) {
                    ObjectId id;
                    // Handles with no id, a null or erased id, or an id already listed are
                    // skipped.
                    if (r.Ids.TryGetValue(h, out id) && !id.IsNull && !id.IsErased && !ids.Contains(id)) ids.Add(id);
                }
                tr.Commit();
            }
            // With check set, an empty result means every tag is suite-made; otherwise the tags
            // are gone since the row was drawn. The message is both said and returned.
            if (ids.Count == 0) {
                var none = check ? "every tag here was made by the suite."
                                 : "those tags are not in this drawing any more.";
                Say(doc, none);
                return none;
            }
            var shown = string.IsNullOrEmpty(kind)
                ? r.ByKind
                : r.ByKind.Where(k => k.Key == kind).ToList();
            Lights.Show(doc, ids, LightCase.HealthShow,
                LightLook.ShowChip(TagOrigin.Chip(shown), ids.Count), null);
            // The leading count is the live id count, while Counts(shown) reports the reading's
            // per-kind counts, so the two can differ.
            var words = TagOrigin.Row(ids.Count) + (shown.Count > 0 ? " · " + TagOrigin.Counts(shown) : "")
                + " · Esc clears";
            // The summary is printed only in check mode, but always returned.
            if (check) Say(doc, words);
            return words;
        }

        /// <summary>The gate before a remove: the user is asked first, and the erase
        /// then runs as a command.</summary>
        static void Remove(Document doc, string kind)
        {
            Reading r;
            // This read only sizes the question; Erase reads again, so the number asked about can
            // differ from the number erased.
            try { r = ReadNow(doc); }
            catch (Exception ex) { Fault.Note("TagOriginHealth.Remove — the tags were not read", ex); return; }
            var shown = string.IsNullOrEmpty(kind)
                ? r.ByKind
                : r.ByKind.Where(a => a.Key == kind).ToList();
            // Kinds holding 4 and 1 with kind "" give n = 5.
            int n = shown.Sum(g => g.Value.Count);
            if (n == 0) { Say(doc, "no tag left to remove: every tag here was made by the suite."); return; }
            if (!Ask(n, shown)) return;
            // A non-null copy of the kind is captured for the deferred command.
            var k = kind ?? "";
            ActCommands.Run("LSTAGORIGINREMOVE", () => Erase(k));
        }

        /// <summary>The question for a mass remove. Nothing is removed when it does
        /// not open.</summary>
        static bool Ask(int n, IList<KeyValuePair<string, List<string>>> shown)
        {
            try
            {
                // Host resources are optional; if the palette cannot be made, the window opens
                // with null.
                System.Windows.ResourceDictionary hostRes = null;
                try {
                    PluginEntry.EnsurePalette();
                    hostRes = PluginEntry.View != null ? PluginEntry.View.Resources : null;
                } catch {}
                var win = new LandscapeSuite.UI.AskWindow(hostRes, TagOrigin.AskTitle(n),
                    "One Ctrl+Z puts them back.",
                    "Remove Them");
                win.Para(TagOrigin.Counts(shown) + ".");
                win.Para("Only the suite's tags stay. No plant, piece or area moves; Missing Tags "
                    + "then names what is left untagged.");
                win.Danger();
                win.Stay.Content = "Cancel";
                // The window is owned by the AutoCAD main window when possible; failure is
                // ignored.
                try { new System.Windows.Interop.WindowInteropHelper(win).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch {}
                // Only an explicit true counts as yes; a closed or cancelled window removes
                // nothing.
                return (win.ShowDialog() == true);
            }
            catch (Exception ex)
            {
                Fault.Note("TagOriginHealth — the question did not open; nothing is removed", ex);
                return false;
            }
        }

        /// <summary>Erases the tags of one kind — or of every kind — read again inside
        /// the document's own transaction, so one Ctrl+Z puts them back. The bed
        /// claims are forgotten afterwards.</summary>
        public static void Erase(string kind)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            int gone = 0;
            // The read and the erases share the document's transaction; gone counts only entities
            // actually erased.
            bool ran = CommandBridge.RunInDocument((d, tr) =>
            {
                var r = Read(d, tr);
                foreach (var h in r.Of(kind)) {
                    ObjectId id;
                    if (r.Ids.TryGetValue(h, out id) && !id.IsNull && !id.IsErased) {
                        // Each entity is opened for write and checked for erasure again before
                        // Erase.
                        var e = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        if (e != null && !e.IsErased) { e.Erase(); gone++; }
                    }
                }
            });
            // Bed claims are forgotten whether or not the command ran.
            CalloutPlacer.ForgetBedClaims();
            // Worked wording: gone = 1 gives "1 tag … puts it back", and gone = 3 gives "3 tags …
            // puts them back".
            if (!ran) Say(doc, "nothing was removed: the drawing refused it (the command line above says why).");
            else Say(doc, gone == 0 ? "no tag left to remove."
                                    : (gone == 1 ? "1 tag" : gone + " tags")
                                      + " not made by the suite removed; only the suite's tags stay · one Ctrl+Z puts " + (gone == 1 ? "it" : "them") + " back.");
        }

        static void Say(Document doc, string s)
        {
            // Every message goes on a new line after the brand prefix; a failing write is
            // swallowed.
            try { if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Tags Not Made by the Suite › " + s); }
            catch {}
        }
    }
}
