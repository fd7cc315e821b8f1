/*
 * Finds things in the active drawing that carry more than one tag the suite made, and offers one
 * health-board row for them with Show, Remove the Newer and Keep Both actions. Problems builds the
 * row from a reading that ReadNow and Read take under the read lock, and caches the rows per
 * drawing so a held redo or a waiting read shows the last ones again. Every action arrives through
 * Door as a verb and argument and reads the drawing again, so handles resolve to current ids.
 * Removal asks first, then runs as a named command whose Erase reads once more and erases only the
 * copies still found. Keep choices are written to one setting and feed back into every later read
 * through the drawing key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.UI;
using AcCore = Autodesk.AutoCAD.ApplicationServices.Core;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing
{
    /// <summary>Health reports something twice: a thing Tag One was pressed on
    /// twice. The row offers to remove the newer tags or to keep both.</summary>
    public static class TagTwiceHealth
    {
        /// <summary>
        /// Handed the current keeps, the keeps the last read saw and ReadNow as its reader; it can
        /// answer "wait" instead of a reading.
        /// </summary>
        static readonly KeptReads<Reading> _kept = new KeptReads<Reading>("tagtwice");
        /// <summary>
        /// Rows last built, keyed by document name without regard to case; read back whenever no
        /// fresh rows are built, under a lock on the dictionary itself.
        /// </summary>
        static readonly Dictionary<string, List<Problem>> _last =
            new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);
        // The keeps last read, per drawing.
        static readonly Dictionary<string, string> _keepsOf =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One read of a drawing: the sections tagged twice, the things they tag, and the
        /// ids by handle.</summary>
        internal sealed class Reading
        {
            /// <summary>
            /// One entry per section tagged twice; empty means the row does not show.
            /// </summary>
            public List<TwiceLine> Lines = new List<TwiceLine>();
            /// <summary>
            /// Display details by handle; Thing falls back to a bare key when a handle is missing.
            /// </summary>
            public Dictionary<string, TwiceThing> Things =
                new Dictionary<string, TwiceThing>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Handle to ObjectId as the read found them; actions look up handles here rather than
            /// trusting ids from an earlier read.
            /// </summary>
            public Dictionary<string, ObjectId> Ids =
                new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An unsaved drawing has no file name, so its document name stands in; a null key becomes
        /// empty.
        /// </summary>
        static string DrawingKey(Document doc) =>
            DrawingPath.Key(doc.Database.Filename ?? doc.Name ?? "") ?? "";

        /// <summary>The keeps setting; empty when it cannot be read.</summary>
        static string KeepsRaw()
        {
            // Any failure or null reads as no keeps, so a missing setting never stops the row.
            try { return Db.GetSetting("pj_tagtwice_keep") ?? ""; } catch { return ""; }
        }

        public static void Problems(Project p, ProblemList list)
        {
            // With no list to fill there is nothing to do, and the drawing is not read.
            if (list == null) return;
            try
            {
                Document doc = AcCore.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                List<Problem> rows;
                // A redo the suite is holding is no refresh: the board keeps what it last read,
                // and the rows follow on the next pass.
                if (RedoGuard.Holds())
                {
                    // Takes the cached rows unchanged; if none were cached, rows stays null and
                    // nothing is added.
                    lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                else
                {
                    // Read before the call so the selector lambdas compare one fixed value rather
                    // than reading the setting twice.
                    var keeps = KeepsRaw();
                    // The second selector returns what Read last stored in _keepsOf, or empty for
                    // a drawing never read.
                    var read = _kept.Get(doc, x => keeps,
                            x => _keepsOf.ContainsKey(doc.Name ?? "") ? _keepsOf[doc.Name ?? ""] : "",
                            ReadNow, out bool wait);
                    // Rows never returns null, so null here means only that the read is waiting.
                    rows = wait ? null : Rows(read, doc.Database.Filename ?? "");
                    // Fresh rows replace the cache; while waiting, the last rows stand, so the
                    // board does not blink empty.
                    if (rows != null) lock (_last) _last[doc.Name] = rows;
                    else lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                if (rows != null)
                    foreach (var pr in rows) list.Add(pr);
            }
            // A HealthLive.Again is the board's live retry asking for a repaint:
            // no row is wrong; let it travel to the board, not into the trace.
            catch (Exception ex) { if (!(ex is HealthLive.Again)) Fault.Note("TagTwiceHealth — the drawing in front was not read", ex); }
        }

        /// <summary>Reads the drawing under the read lock, in a transaction of its own.</summary>
        static Reading ReadNow(Document doc)
        {
            // Commit ends a transaction used only to read; the reading leaves the using block
            // already built.
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var r = Read(doc, tr);
                tr.Commit();
                return r;
            }
        }

        /// <summary>One read of the drawing: the ordered tags, the keeps for this drawing, and the
        /// tags whose origin is not the suite's.</summary>
        static Reading Read(Document doc, Transaction tr)
        {
            // Also returns each thing by handle, a verb per tag and the ids, which FindSuiteMade
            // and the actions both use.
            var tags = CalloutPlacer.TwiceRead(doc.Database, tr,
                out Dictionary<string, TwiceThing> things, out Dictionary<string, string> verb,
                out Dictionary<string, ObjectId> ids);
            var keeps = KeepsRaw();
            // Recorded so the next Problems pass can tell whether the keeps changed since this
            // read.
            _keepsOf[doc.Name ?? ""] = keeps;
            // Only keeps filed under this drawing's key count, so a Keep in one drawing never
            // hides a line in another.
            var kept = TagTwice.KeptIn(keeps, DrawingKey(doc));
            HashSet<string> movers;
            try
            {
                var origins = CalloutPlacer.OriginRead(doc.Database, tr,
                    TagOriginHealth.Here(doc.Database, tr), kept, out Dictionary<string, ObjectId> gone);
                // Tags judged not made by the suite are passed to FindSuiteMade as movers, so
                // copied tags are not counted as doubles.
                movers = TagTwice.NotOurs(origins);
            }
            catch (Exception ex)
            {
                // The origin read can fail on a drawing: the row then waits with no lines.
                Fault.Note("TagTwiceHealth — the tags' origin was not judged; the row waits", ex);
                return new Reading { Things = things, Ids = ids };
            }
            // Keeps are applied here, so a kept section yields no line.
            var lines = TagTwice.FindSuiteMade(tags, movers, verb, kept);
            return new Reading { Lines = lines, Things = things, Ids = ids };
        }

        /// <summary>The board's ⚠ row, one line per section tagged twice.</summary>
        internal static List<Problem> Rows(Reading r, string path)
        {
            var list = new List<Problem>();
            // An empty list removes the row; a null reading is treated like one with no lines.
            if (r == null || r.Lines.Count == 0) return list;
            // Every tagged thing across all lines goes in, so the noun can speak for the whole
            // row.
            var rowNoun = TagTwice.RowNoun(r.Lines.SelectMany(l => l.Things).Select(k => Thing(r, k)).ToList());
            // Counts only the newer tags: two lines with one and two copies give extra 3, which
            // picks the plural FixWord.
            int extra = r.Lines.Sum(l => l.Copies.Count);
            // One Problem for all sections, with a line per section; the Show door is capped at
            // 800 distinct handles and the lines at 200.
            list.Add(new Problem
            {
                Producer = "tagtwice", Family = "fault", Kind = "tagtwice",
                Key = "tagtwice:row", Sev = Severity.Decide, Rank = 45, NoLeave = true, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                Icon = "⚠", Text = TagTwice.Row(rowNoun, r.Lines.Count),
                Subject = rowNoun + " Tagged Twice",
                What = TagTwice.What(rowNoun, r.Lines.Count, extra), Path = path,
                Tip = "Only tags the suite made count here, and only what a tag records by handle: the plant, piece or area it was laid for, a clump's members, a bed. A bed tag ×N is one tag for its bed, never a double; two items' tags standing together are not one either; a copied tag is listed under Tags Not Made by the Suite instead.",
                Fix = "Remove the Newer", Times = r.Lines.Count, FixDoor = TagTwice.RemoveAllDoor,
                FixWord = extra == 1 ? "Remove the Newer" : "Remove the Newer Tags",
                Go = "show ▸", Door = TagTwice.ShowDoor(string.Join(",", r.Lines.SelectMany(l => l.Things.Concat(l.Tags)).Distinct().Take(800))),
                Fix2Word = "Keep Both", Fix2Door = TagTwice.KeepAllDoor,
                Fix2Tip = r.Lines.Count == 1
                    ? "both tags stay as they are; the row speaks again only for another tag made twice"
                    : "every pair here stays as it is; the row speaks again only for another tag made twice",
                Lines = r.Lines.Take(200).Select(l => new ProblemLine
                {
                    Text = TagTwice.Line(l.Things.Select(k => Thing(r, k)).ToList(), l.Copies.Count + 1),
                    Detail = TagTwice.Detail(l.Copies.Count),
                    Word = "Show",
                    Door = TagTwice.ShowDoor(string.Join(",", l.Things.Concat(l.Tags))),
                    Tip = "the thing and its tags lit whole; nothing changes",
                    Word2 = "Remove the Newer", Door2 = TagTwice.RemoveDoor(string.Join(",", l.Copies.ToArray())),
                    Tip2 = "asks first; the older tag stays; one Ctrl+Z",
                    Word3 = "Keep Both", Door3 = TagTwice.KeepDoor(l.Sig),
                    Tip3 = "both tags stay as they are; the row speaks again only for another tag made twice",
                }).ToList(),
            });
            return list;
        }

        /// <summary>
        /// A handle missing from Things still yields a thing carrying its key, so line text never
        /// meets null.
        /// </summary>
        static TwiceThing Thing(Reading r, string k) =>
            r.Things.TryGetValue(k, out TwiceThing t) ? t : new TwiceThing { Key = k };

        public static void Door(string door)
        {
            // A door that does not parse is ignored before the drawing is touched.
            if (!TagTwice.ReadDoor(door, out string verb, out string arg)) return;
            try
            {
                Document doc = AcCore.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                switch (verb)
                {
                    case "show": Show(doc, arg); break;
                    // "remove" limits removal to the listed copies, while "removeall" passes null,
                    // which Copies reads as every copy.
                    case "remove": Remove(doc, Split(arg)); break;
                    case "removeall": Remove(doc, null); break;
                    case "keep": Keep(doc, arg); break;
                    case "keepall": KeepAll(doc); break;
                }
            }
            catch (Exception ex) { Fault.Note("TagTwiceHealth.Door " + door, ex); }
        }

        /// <summary>
        /// Empty pieces are dropped, so "a,,b" gives two handles and a null string gives none.
        /// </summary>
        static List<string> Split(string s) =>
            (s ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        /// <summary>The section's tags lit whole, with what they tag. The door carries handles;
        /// the drawing is read again, so each handle finds its current ObjectId.</summary>
        static void Show(Document doc, string handles)
        {
            var out_ = new List<ObjectId>();
            string name = "";
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var r = Read(doc, tr);
                foreach (var h in Split(handles))
                {
                    // Handles that the fresh read no longer finds, erased ids and repeats are
                    // skipped, so the highlight holds each entity once.
                    if (!r.Ids.TryGetValue(h, out ObjectId id) || id.IsNull || id.IsErased
                        || out_.Contains(id)) continue;
                    out_.Add(id);
                    // The first handle with a named thing gives the chip its name; later names are
                    // ignored.
                    if (name.Length == 0 && r.Things.TryGetValue(h, out TwiceThing t) && !string.IsNullOrEmpty(t.Name)) name = t.Name;
                }
                tr.Commit();
            }
            if (out_.Count == 0) { Say(doc, "those tags are not in this drawing any more."); return; }
            // The chip reads "Name · Tagged Twice" when a tagged thing has a name.
            Lights.Show(doc, out_, LightCase.HealthShow, LightLook.ShowChip(name.Length > 0 ? name + " · Tagged Twice" : "Tagged Twice", out_.Count));
        }

        /// <summary>Removes the newer tags: the named copies, or every copy (Remove All), after
        /// asking.</summary>
        static void Remove(Document doc, List<string> copies)
        {
            Reading r;
            try { r = ReadNow(doc); }
            catch (Exception ex) { Fault.Note("TagTwiceHealth.Remove — the tags were not read", ex); return; }
            // Counted before asking, so the question names the real number of copies and an empty
            // result never opens it.
            var all = Copies(r, copies);
            if (all.Count == 0)
            {
                Say(doc, "no second tag left to remove: every thing here has one suite tag.");
                return;
            }
            // A declined or failed question leaves the drawing as it was.
            if (!Ask(all.Count)) return;
            // The list passed on is a filter, not ids: Erase reads again inside the command and
            // erases what still matches.
            ActCommands.Run("LSTAGTWICEREMOVE", () => Erase(copies));
        }

        static List<string> Copies(Reading r, List<string> only)
        {
            // Null keeps every copy; otherwise only listed handles survive, matched without regard
            // to case.
            var want = only == null ? null
                : new HashSet<string>(only, StringComparer.OrdinalIgnoreCase);
            // A copy in two lines is counted once, so one handle is never erased twice.
            return r.Lines
                .SelectMany(l => l.Copies).Where(c => want == null || want.Contains(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        static bool Ask(int n)
        {
            try
            {
                ResourceDictionary res = null;
                try
                {
                    PluginEntry.EnsurePalette();
                    // Without the palette the window opens with no resources rather than failing.
                    res = PluginEntry.View != null ? PluginEntry.View.Resources : null;
                }
                catch { }
                string yes = n == 1 ? "Remove the Newer" : "Remove the " + n + " Newer Tags";
                var ask = new AskWindow(res, n == 1 ? "Remove the Newer Tag?" : "Remove " + n + " Newer Tags?",
                    "One Ctrl+Z puts them back.", yes);
                ask.Para("Each of these things carries two tags the suite made (Tag One pressed twice, say). The older stays (the tag the thing's own record names, else the older one); "
                    + (n == 1 ? "the newer goes." : "the newer ones go."));
                ask.Para("Nothing else changes: no plant, piece or area moves, and the original keeps its number.");
                ask.Danger();
                ask.Stay.Content = "Leave Them";
                // Ties the dialog to AutoCAD's main window when it can; a failure still lets it
                // open unowned.
                try { new WindowInteropHelper(ask).Owner = AcCore.Application.MainWindow.Handle; }
                catch { }
                // Only an explicit yes returns true; closing the window returns false.
                return ask.ShowDialog() == true;
            }
            catch (Exception ex)
            {
                Fault.Note("TagTwiceHealth — the question did not open; nothing is removed", ex);
                return false;
            }
        }

        /// <summary>The removal itself: reads the drawing again, erases the named newer tags, says
        /// what it did.</summary>
        public static void Erase(List<string> only)
        {
            Document doc = AcCore.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            int removed = 0;
            // ran is false when the document refuses the command; removed then stays 0.
            bool ran = CommandBridge.RunInDocument((d, tr) =>
            {
                Reading r = Read(d, tr);
                foreach (string c in Copies(r, only))
                {
                    if (!r.Ids.TryGetValue(c, out ObjectId id) || id.IsNull || id.IsErased) continue;
                    // Checked again after opening, so an entity erased since the read is not
                    // counted.
                    if (tr.GetObject(id, OpenMode.ForWrite) is Entity e && !e.IsErased)
                    { e.Erase(); removed++; }
                }
            });
            // Runs whether or not the command ran, so bed claims are read anew next time.
            CalloutPlacer.ForgetBedClaims();
            if (!ran)
            { Say(doc, "nothing was removed: the drawing refused it (the command line above says why)."); return; }
            Say(doc, removed == 0
                ? "no second tag left to remove."
                : (removed == 1 ? "1 newer tag" : removed + " newer tags")
                    + " removed; the older stay · one Ctrl+Z puts " + (removed == 1 ? "it" : "them") + " back.");
        }

        /// <summary>Keeps one section: the tags stay, and its line does not speak again.</summary>
        static void Keep(Document doc, string sig)
        {
            if (string.IsNullOrEmpty(sig)) return;
            // Adds this section's signature under the drawing key; on failure nothing is said and
            // the line stays.
            try { Db.SetSetting("pj_tagtwice_keep", TagTwice.WithKeep(KeepsRaw(), DrawingKey(doc), sig)); }
            catch (Exception ex) { Fault.Note("TagTwiceHealth.Keep — not remembered", ex); return; }
            Say(doc, "kept: those tags stay as they are, and this line goes.");
        }

        /// <summary>Keep Both on the health board: every section the row reads is kept, for this
        /// drawing.</summary>
        static void KeepAll(Document doc)
        {
            Reading r;
            try { r = ReadNow(doc); }
            catch (Exception ex) { Fault.Note("TagTwiceHealth.KeepAll — the tags were not read", ex); return; }
            if (r.Lines.Count == 0) { Say(doc, "nothing to keep: every thing here has one tag."); return; }
            var keeps = KeepsRaw();
            string key = DrawingKey(doc);
            // Every signature is added in memory first, so the setting is written once for all
            // sections.
            foreach (var l in r.Lines) keeps = TagTwice.WithKeep(keeps, key, l.Sig);
            // If this write fails, none of the sections is kept.
            try { Db.SetSetting("pj_tagtwice_keep", keeps); }
            catch (Exception ex) { Fault.Note("TagTwiceHealth.KeepAll — not remembered", ex); return; }
            Say(doc, "kept: " + (r.Lines.Count == 1 ? "those tags stay" : "the " + r.Lines.Count + " pairs stay")
                + " as they are, and the row goes.");
        }

        static void Say(Document doc, string s)
        {
            // Any failure writing to the command line is ignored; the leading newline starts the
            // message on a line of its own.
            try { if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Tagged Twice › " + s); }
            catch { }
        }
    }
}
