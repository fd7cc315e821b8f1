/*
 * Finds sections drawn as separate mark, cut and arrow pieces, shows them as one problem row with
 * a line per section, and turns them into single section blocks on request. Pieces reads the
 * stamped entities of every layout into Piece records, and SectionOld.Gather groups them into Old
 * sections using the UCS X rotation. Rows builds the problem, which Problems (the open drawing)
 * and Closed (a database from disk) both return. Door routes the row's show and turn actions: turn
 * recounts the sections, asks in a window, then runs Turn as a command that inserts one block per
 * section and erases its pieces in one document transaction. Problems keeps its rows per document
 * name in _last, so while RedoGuard holds, the last rows are replayed instead of the drawing being
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.SectionOld;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Kerbs;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    // The sections drawn the old way: two bubbles and three loose lines
    // each. The problems list names them, and its one answer turns each
    // section into ONE block that keeps the bubble's letter and sheet.
    public static class SectionOldHealth
    {
        // The rows, for the problems window: reads, never writes.
        public static void Problems(LandscapeSuite.Data.Project p, ProblemList list)
        {
            // With no list to fill, the drawing is not read at all.
            if (list == null) return;
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                List<Problem> rows;
                // While RedoGuard holds, the rows last built for this document name are reused; if
                // none were kept, rows stays null and nothing is added.
                if (RedoGuard.Holds())
                {
                    lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                else
                {
                    List<SectionOld.Old> olds;
                    // The read lock and transaction cover only the gathering, and the transaction
                    // is committed though nothing is written; the rows are built after both are
                    // released.
                    using (UndoGroup.ReadLock(doc))
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        olds = SectionOld.Gather(Pieces(tr, doc.Database, null), UcsPlace.RotationOfUcsX(doc.Editor));
                        tr.Commit();
                    }
                    // An unsaved drawing can have a null Filename; the empty path then makes the
                    // row locate Nowhere rather than a file.
                    rows = Rows(olds, doc.Database.Filename ?? "");
                    // The cache for this document is replaced on every read, including with an
                    // empty list when nothing is old, so a held RedoGuard replays the latest
                    // result.
                    lock (_last) _last[doc.Name] = rows;
                }
                if (rows != null) foreach (Problem row in rows) list.Add(row);
            }
            catch (Exception ex)
            {
                // HealthLive.Again is dropped without a note; any other failure is noted, and the
                // list keeps whatever rows it already had.
                if (ex is HealthLive.Again) return;
                Fault.Note("SectionOldHealth — the drawing in front was not read", ex);
            }
        }

        // The drawing as it is on disk, for CHECK: every section drawn
        // the old way, say so (PASSIVE: opened, never saved).
        internal static List<Problem> Closed(Database db, string path)
        {
            List<SectionOld.Old> olds;
            double rot = 0;
            // A closed database has no Editor, so the rotation comes from its stored UCS X
            // direction; any failure reading it leaves 0, i.e. world X.
            try { Vector3d x = db.Ucsxdir; rot = UcsPlaceMath.RotationOfXAxis(x.X, x.Y); } catch { rot = 0; }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                olds = SectionOld.Gather(Pieces(tr, db, null), rot);
                tr.Commit();
            }
            return Rows(olds, path);
        }

        // Every section's pieces, read off the drawing: the bubbles and
        // each bubble's one loose line, in the DRAWING's own units.
        internal static List<Piece> Pieces(Transaction tr, Database db, Dictionary<string, ObjectId> ids)
        {
            List<Piece> list = new List<Piece>();
            // Only layout blocks (model space and the paper spaces) are walked, so pieces nested
            // inside block definitions are never seen.
            foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (!space.IsLayout) continue;
                foreach (ObjectId eid in space)
                {
                    Entity e;
                    // An entity that cannot be opened, or an object that is not an Entity, is
                    // skipped rather than ending the walk.
                    try { e = tr.GetObject(eid, OpenMode.ForRead) as Entity; }
                    catch { continue; }
                    if (e == null) continue;
                    SectionMarkDraw.Read1 st = SectionMarkDraw.ReadStamp(e);
                    // Only entities stamped as a mark, cut or arrow become pieces; unstamped
                    // entities and other parts are ignored.
                    if (st == null || (st.Part != "mark" && st.Part != "cut" && st.Part != "arrow")) continue;

                    // Missing stamp values become empty strings, so the grouping and the row text
                    // never meet null.
                    Piece pc = new Piece {
                        Id = st.Mark ?? "", Part = st.Part, Letter = st.Letter ?? "",
                        SheetId = st.SheetId ?? "", Handle = e.Handle.ToString()
                    };
                    BlockReference br = e as BlockReference;
                    if (br != null)
                    {
                        // A block's point is its insertion point; an arrow also keeps its
                        // rotation, in radians.
                        pc.X = br.Position.X;
                        pc.Y = br.Position.Y;
                        if (st.Part == "arrow") pc.ArrowRad = br.Rotation;
                        if (br.IsDynamicBlock)
                        {
                            try
                            {
                                // The first dynamic property whose name contains "flip" in any
                                // case decides: the piece is flipped only when that property has
                                // at least two allowed values and its value, as text, equals the
                                // last one. Example: allowed {0, 1} with value 1 gives Flipped
                                // true; value 0 stops the loop with Flipped false.
                                foreach (DynamicBlockReferenceProperty p in br.DynamicBlockReferencePropertyCollection)
                                    if (p.PropertyName.IndexOf("flip", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    object[] allowed = null;
                                    try { allowed = p.GetAllowedValues(); } catch { }
                                    if (allowed == null || allowed.Length < 2
                                        || !object.Equals(Convert.ToString(p.Value),
                                            Convert.ToString(allowed[allowed.Length - 1]))) break;
                                    pc.Flipped = true;
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                    Polyline pl = e as Polyline;
                    // Only a polyline's first and last vertices are kept, as the two ends of the
                    // cut line; inner vertices are dropped, and one with fewer than two vertices
                    // gets no coordinates here.
                    if (pl != null && pl.NumberOfVertices >= 2)
                    {
                        Point3d a = pl.GetPoint3dAt(0);
                        Point3d b = pl.GetPoint3dAt(pl.NumberOfVertices - 1);
                        pc.X = a.X; pc.Y = a.Y; pc.X2 = b.X; pc.Y2 = b.Y;
                    }
                    // A stamped entity that is neither a block nor a polyline is still added, with
                    // no coordinates set here.
                    list.Add(pc);
                    // When a map is passed, each handle leads back to its object id so Turn can
                    // erase the pieces; a repeated handle keeps the last id.
                    if (ids != null) ids[pc.Handle] = eid;
                }
            }
            return list;
        }

        private static List<Problem> Rows(List<SectionOld.Old> olds, string path)
        {
            List<Problem> list = new List<Problem>();
            // All old sections go into a single problem row; with none, the empty list means no
            // row is shown.
            if (olds == null || olds.Count == 0) return list;
            Func<string, string> wordsOf = SectionMarkDraw.WordsOfNow();
            // Whether the office's own section block is set changes the explanation in What.
            bool set = SectionMarkDraw.Current().Set;
            Problem p = new Problem {
                Producer = "secold",
                Family = "fault",
                Kind = "secold",
                Key = "secold:old",
                Sev = Severity.Decide,
                Rank = 46,
                Icon = "⚠",
                Text = Row(olds.Count),
                Subject = "Sections Drawn the Old Way",
                What = What(olds.Count, set),
                Path = path,
                Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                Fix = "Turn Them Into Your Block",
                FixDoor = "secold:turn",
                FixWord = "Turn Them Into Your Block",
                Tip = "Drawn before 30 Oct, when a section was two marks and a cut line. "
                    + "Nothing else in the drawing changes.",
                Lines = olds.Select(o => new ProblemLine {
                    Text = Line(o.Letter, string.IsNullOrEmpty(o.SheetId) ? "" : wordsOf(o.SheetId)),
                    Detail = "two bubbles and a cut line, " + o.Handles.Count + " pieces",
                    Word = "Show",
                    Door = ShowDoor(string.Join(",", o.Handles)),
                    Tip = "the section's pieces lit and in view; nothing changes"
                }).ToList()
            };
            list.Add(p);
            return list;
        }

        // ---------- the row's own doors ----------
        public static void Door(string door)
        {
            string verb; string arg;
            // A door that does not parse is ignored, and so is any verb other than show and turn.
            if (!ReadDoor(door, out verb, out arg)) return;
            try
            {
                // Show with no handles does nothing; otherwise KerbHealth.Show gets the
                // comma-joined handles from the line's door.
                if (verb == "show") { if (!string.IsNullOrEmpty(arg)) KerbHealth.Show(arg); return; }
                if (verb == "turn") { TurnAsked(); return; }
            }
            catch (Exception ex) { Fault.Note("SectionOldHealth.Door " + door, ex); }
        }

        private static void TurnAsked()
        {
            // The sections are counted again from the drawing as it is now, not taken from the
            // row, so a stale row cannot ask to turn sections that are gone.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            int n;
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    n = SectionOld.Gather(Pieces(tr, doc.Database, null),
                        UcsPlace.RotationOfUcsX(doc.Editor)).Count;
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                Fault.Note("SectionOldHealth — the sections were not read", ex);
                return;
            }
            // With nothing left to turn, the command line says so and no window opens.
            if (n == 0) { Say("no section in this drawing is drawn the old way: nothing to turn."); return; }

            // ASK: a kept answer turns them at once, a No touches nothing.
            try
            {
                System.Windows.ResourceDictionary res = null;
                try
                {
                    // The palette's resources style the window when they can be had; otherwise the
                    // window opens with res null.
                    PluginEntry.EnsurePalette();
                    res = PluginEntry.View == null ? null : PluginEntry.View.Resources;
                }
                catch { }
                bool office = SectionMarkDraw.Current().Set;
                string what = n == 1 ? "1 Section" : n + " Sections";
                UI.AskWindow ask = new UI.AskWindow(res, "Turn "
                    + what + " Into " + (office ? "Your Block" : "One Block Each") + "?",
                    "One Ctrl+Z puts them back.", "Turn Them Into Your Block");
                ask.Para("Each is two bubbles and three loose lines today. It becomes ONE "
                    + (office ? "of your office's section blocks" : "section block (the suite's own: "
                        + "your office's is not set, LSSECTIONBLOCK sets it)")
                    + ", its head at its first bubble and its line to the other.");
                ask.Para("Its letter, its sheet and the side it looks to are kept. The old pieces are erased.");
                ask.Stay.Content = "Leave Them";
                // The window is owned by the AutoCAD main window where possible; a failure there
                // is ignored and the window still opens.
                try { new System.Windows.Interop.WindowInteropHelper(ask).Owner = Application.MainWindow.Handle; }
                catch { }
                // Anything but an explicit yes leaves the drawing untouched.
                if (ask.ShowDialog() != true) return;
            }
            catch (Exception ex)
            {
                Fault.Note("SectionOldHealth — the question did not open; nothing is turned", ex);
                return;
            }
            // Turn runs through ActCommands.Run under the command name LSSECTIONTURN rather than
            // being called directly.
            ActCommands.Run("LSSECTIONTURN", Turn);
        }

        public static void Turn()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            // The UCS, annotation scale, its factor k, the office settings and the sheet words are
            // read once, before the transaction, and shared by every section.
            Matrix3d ucs = UcsPlace.Ucs(ed);
            AnnotationScale ascale = null;
            try { ascale = doc.Database.Cannoscale; }
            catch { }
            // Without a current annotation scale, the factor is 1.
            double k = ascale != null ? SectionCallout.K(ascale.PaperUnits, ascale.DrawingUnits) : 1;
            SectionMarkDraw.Office office = SectionMarkDraw.Current();
            Func<string, string> wordsOf = SectionMarkDraw.WordsOfNow();
            int turned = 0;
            List<string> notes = new List<string>();
            CalloutLook readNow = null;
            bool fellBack = false;
            List<string> letters = new List<string>();
            // All inserts and erasures happen in the one transaction that RunInDocument provides;
            // when it reports failure, only the failure message is shown and nothing is counted.
            if (!CommandBridge.RunInDocument((d, tr) =>
            {
                Database db = d.Database;
                Dictionary<string, ObjectId> ids = new Dictionary<string, ObjectId>(
                    StringComparer.OrdinalIgnoreCase);
                // The pieces are gathered again inside the writing transaction, this time filling
                // ids, so the pieces erased are exactly the ones just grouped.
                foreach (SectionOld.Old o in SectionOld.Gather(Pieces(tr, db, ids),
                    UcsPlace.RotationOfUcsX(ucs)))
                {
                    double z = 0;
                    ObjectId idb;
                    // The new block takes the Z of the section's first piece when that is a block
                    // reference; otherwise it sits at 0.
                    if (ids.TryGetValue(o.Handles[0], out idb))
                    {
                        BlockReference br = tr.GetObject(idb, OpenMode.ForRead) as BlockReference;
                        if (br != null) z = br.Position.Z;
                    }
                    string w = string.IsNullOrEmpty(o.SheetId) ? "" : wordsOf(o.SheetId) ?? "";
                    // The head goes at (Hx, Hy) and the line runs to (Ex, Ey); side, letter,
                    // sheet, sheet words and the section's id are carried over.
                    SectionMarkDraw.Made made = SectionMarkDraw.InsertOne(db, tr, office,
                        new Point3d(o.Hx, o.Hy, z), new Point3d(o.Ex, o.Ey, z), o.Side,
                        false, ucs, ascale, k, o.Letter, o.SheetId, w, o.Id);
                    // Each note is kept once, in first-seen order; only the last look read
                    // survives; fellBack is true if any insert fell back.
                    if (made.Note.Length > 0 && !notes.Contains(made.Note)) notes.Add(made.Note);
                    if (made.ReadNow != null) readNow = made.ReadNow;
                    fellBack |= made.FellBack;
                    ObjectId oid;
                    // A section's pieces are erased only after its block is inserted; a handle
                    // with no id is skipped.
                    foreach (string h in o.Handles)
                        if (ids.TryGetValue(h, out oid))
                        ((Entity)tr.GetObject(oid, OpenMode.ForWrite)).Erase();
                    turned++;
                    letters.Add(o.Letter);
                }
            }))
            {
                Say("Turn Them Into Your Block did not go through: nothing written (the command line above says why).");
                return;
            }
            try
            {
                if (readNow != null)
                {
                    // The last look read replaces any saved look of the same name (compared
                    // without case), in the project setting when a project is open and the general
                    // one otherwise; a failure here is noted, but the turn already stands.
                    string key = Db.GetCurrentProject() != null
                        ? "pj_anno_secmark_dyn" : "anno_secmark_dyn";
                    List<CalloutLook> keep = SectionCallout.Unpack(Db.GetSetting(key))
                        .Where(x => !string.Equals(x.Look, readNow.Look, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    keep.Add(readNow);
                    Db.SetSetting(key, SectionCallout.Pack(keep));
                }
            }
            catch (Exception ex) { Fault.Note("SectionOldHealth.Turn reading", ex); }

            // Example: one section A gives "Section A is now one ..."; sections A and B give "2
            // sections (A, B) are now one ...".
            Say(turned == 0
                ? "no section is drawn the old way: nothing turned."
                : (turned == 1 ? "Section " + letters[0] + " is" : turned + " sections ("
                    + string.Join(", ", letters.ToArray()) + ") are")
                  + " now one " + (fellBack ? "section block" : "block of your office's") + " each, "
                  + "letter, sheet and look kept. One Ctrl+Z puts them back.");
            // Each distinct note from the inserts follows on its own line.
            foreach (string n in notes) Say(n);
        }

        /// <summary>
        /// Writes to the active document's command line with the suite's prefix; with no document,
        /// or on any failure, nothing is written.
        /// </summary>
        private static void Say(string s)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Sections › " + s + "\n");
            }
            catch { }
        }

        /// <summary>
        /// The last rows per document name, compared without case; every read and write locks on
        /// the dictionary itself.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string,
            System.Collections.Generic.List<LandscapeSuite.Core.Problem>> _last
            = new System.Collections.Generic.Dictionary<string,
            System.Collections.Generic.List<LandscapeSuite.Core.Problem>>(
                System.StringComparer.OrdinalIgnoreCase);
    }
}
