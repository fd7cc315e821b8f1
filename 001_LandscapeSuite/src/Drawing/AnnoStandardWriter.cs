using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.Snapshots;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The writers that only reshape THIS drawing — its own text-style,
    /// dimension-style, leader-style and table-style stores — onto the saved
    /// recipe.
    /// </summary>
    public static class AnnoStandardWriter
    {
        /// <summary>
        /// The snapshot note when the user pulls the drawing back onto the
        /// standard.
        /// </summary>
        public const string BringAct = "Bringing the Annotation Styles to the Office Standard";

        /// <summary>
        /// Write every saved style onto the open drawing. Additive: an existing
        /// style of the same name is READ and corrected only where it differs,
        /// never deleted, never renamed. Text styles go first so a dimension or
        /// leader style that points at one can find it. Returns how many were
        /// written; an item that cannot be written is filed and skipped.
        /// </summary>
        public static int Write(Database db, Transaction tr, IList<AnnoStyle> std)
        {
            // Any missing input gives zero written and touches nothing, so a caller can pass the
            // standard straight from storage without checking it.
            if (db == null || tr == null || std == null) return 0;

            int n = 0;
            // Saved text-style names are matched without regard to case, the same way the
            // drawing's style tables match names.
            var textIds = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

            foreach (var a in std)
            {
                // First pass: text styles only. Dimension, leader and table styles look up their
                // Words in textIds, so every text style must be written before the second pass
                // starts.
                if (a == null || a.Family != "Text") continue;
                try
                {
                    bool did;
                    // The id is kept even when nothing changed, so a style that already matches
                    // the standard can still be pointed at.
                    textIds[a.Name] = Text(db, tr, a, out did);
                    if (did) n++;
                }
                catch (Exception e)
                {
                    // One bad text style is logged and skipped, not fatal. Styles that name it
                    // then fall back to the drawing's current text style.
                    Fault.Note("AnnoStandardWriter — text style " + a.DrawingName + " was not written", e);
                }
            }

            // The Words a dimension or a leader points at — the saved text style
            // when it exists in the file by then, otherwise the text style that
            // is already here.
            Func<AnnoStyle, ObjectId> words = a0 => !string.IsNullOrWhiteSpace(a0.TextStyle)
                                            && textIds.TryGetValue(a0.TextStyle, out ObjectId w)
                                              ? w : db.Textstyle;

            // Second pass: every family except Text. Text entries match none of the branches below
            // and fall through untouched.
            foreach (var a in std)
            {
                if (a == null) continue;
                try
                {
                    if (a.Family == "Dimension")
                    {
                        // Each helper returns true only when it created or changed something, so n
                        // counts writes, not entries.
                        if (Dim(db, tr, a, words(a))) n++;
                    }
                    else if (a.Family == "Leader")
                    {
                        if (Leader(db, tr, a, words(a))) n++;
                    }
                    else if (a.Family == "Table")
                    {
                        if (TableStyleOf(db, tr, a, words(a))) n++;
                    }
                    else if (a.Family == "Line")
                    {
                        // Linetypes take no text style, so no Words id is passed.
                        if (LineOf(db, tr, a)) n++;
                    }
                }
                catch (Exception e)
                {
                    Fault.Note("AnnoStandardWriter — " + a.Family + " style " + a.DrawingName + " was not written", e);
                }
            }

            // The font cache is cleared after both passes. A failure here must not cost the count
            // already earned.
            try { FontGuard.Clear(); } catch { }
            return n;
        }

        // One text style, by name — found by name and written only where the
        // font, the width or the annotative flag is not what the standard says;
        // made when it is not there, with no height set. Never renamed, never
        // removed. `changed` comes back true when something was written.
        // Returns its ObjectId.
        private static ObjectId Text(Database db, Transaction tr, AnnoStyle a, out bool changed)
        {
            changed = false;

            // The table is opened for read and upgraded only when a style has to be added, so a
            // style that already matches leaves the table untouched.
            var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId,
                                                      Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            string name = a.DrawingName;

            TextStyleTableRecord rec;
            if (table.Has(name))
            {
                rec = (TextStyleTableRecord)tr.GetObject(table[name],
                      Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            }
            else
            {
                // Only this branch needs the table open for write.
                table.UpgradeOpen();
                rec = new TextStyleTableRecord { Name = name };
                // Zero height keeps the height prompt; a new style starts at
                // width one.
                rec.TextSize = 0;
                // XScale starts at 1 so the width check below compares against a known value.
                rec.XScale   = 1;
                // The record is added to the table and then registered with the transaction; a
                // record left unregistered would not be committed with the transaction.
                table.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                changed = true;
            }

            // The font. No font named is Arial.
            string fontNm = string.IsNullOrWhiteSpace(a.Font) ? "Arial" : a.Font.Trim();
            string curTf  = "";
            bool   curB   = false;
            // Reading Font can throw on some records. An empty typeface then forces a rewrite
            // below.
            try { curTf = rec.Font.TypeFace ?? ""; curB = rec.Font.Bold; } catch { curTf = ""; }
            if (!string.Equals(curTf, fontNm, StringComparison.OrdinalIgnoreCase) || curB != a.Bold)
            {
                if (!rec.IsWriteEnabled) rec.UpgradeOpen();
                try
                {
                    // The font is rewritten when either the typeface (compared without case) or
                    // the bold flag differs.
                    rec.Font = new FontDescriptor(fontNm, a.Bold, false, 0, 34);  // ANSI charset
                }
                catch { rec.FileName = "arial.ttf"; }
                changed = true;
            }

            // The width factor.
            double want = a.Width > 0 ? a.Width : 1.0;
            // The tolerance keeps rounding noise in the stored width from counting as a change on
            // every run.
            if (Math.Abs(rec.XScale - want) > 1e-6)
            {
                if (!rec.IsWriteEnabled) rec.UpgradeOpen();
                rec.XScale = want;
                changed = true;
            }

            // Annotative, written only where the standard says what it is.
            if (a.Annotative >= 0)
            {
                // Annotative below zero means the standard leaves the flag alone, and that case is
                // skipped above.
                var s = a.Annotative == 1 ? AnnotativeStates.True : AnnotativeStates.False;
                if (rec.Annotative != s)
                {
                    if (!rec.IsWriteEnabled) rec.UpgradeOpen();
                    rec.Annotative = s;
                    changed = true;
                }
            }

            return rec.ObjectId;
        }

        // One dimension style, by name — found by name, written only where a
        // value is not what the standard says, made when it is not there.
        // The arrow size is written only when the standard gives one; the
        // dimension annotative flag is left as the drawing has it.
        private static bool Dim(Database db, Transaction tr, AnnoStyle a, ObjectId words)
        {
            var table = (DimStyleTable)tr.GetObject(db.DimStyleTableId,
                                                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            string name = a.DrawingName;
            bool changed = false;

            DimStyleTableRecord rec;
            if (table.Has(name))
            {
                rec = (DimStyleTableRecord)tr.GetObject(table[name],
                      Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
            }
            else
            {
                table.UpgradeOpen();
                var made = new DimStyleTableRecord { Name = name };
                rec = made;
                table.Add(made);
                tr.AddNewlyCreatedDBObject(made, true);

                // Placement the standard leaves alone: extension offset and
                // overshoot, text gap, text above the line and aligned with it.
                // Written only when the style was created just now — an
                // existing style's spaces belong to it.
                rec.Dimexo = 1.0; rec.Dimexe = 1.25; rec.Dimgap = 0.8;
                rec.Dimtad = 1;   rec.Dimtih = false; rec.Dimtoh = false; rec.Dimzin = 0;

                changed = true;
            }

            // Dimtxt always takes the standard's paper height. The arrow and the text style follow
            // only when the standard supplies them.
            if (Math.Abs(rec.Dimtxt - a.PaperMm) > 1e-9) { rec.Dimtxt = a.PaperMm; changed = true; }
            // An arrow of zero or less means the standard does not set one, so the drawing's arrow
            // size stays.
            if (a.Arrow > 0 && Math.Abs(rec.Dimasz - a.Arrow) > 1e-9) { rec.Dimasz = a.Arrow; changed = true; }
            // A null Words id, when the drawing has no current text style to fall back on, leaves
            // Dimtxsty as it is.
            if (!words.IsNull && rec.Dimtxsty != words) { rec.Dimtxsty = words; changed = true; }

            return changed;
        }

        // One multileader style, by name — corrected where it differs, made
        // when it is not there. A post that gives back no id counts as not
        // written.
        private static bool Leader(Database db, Transaction tr, AnnoStyle a, ObjectId words)
        {
            var dict = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId,
                                                  Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            string name = a.DrawingName;

            if (dict.Contains(name))
            {
                var rec = (MLeaderStyle)tr.GetObject(dict.GetAt(name),
                          Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                // Nothing is opened for write unless at least one figure differs, so a matching
                // leader style is reported as not written.
                bool changed = Math.Abs(rec.TextHeight - a.PaperMm) > 1e-9
                            || (a.Arrow > 0 && Math.Abs(rec.ArrowSize - a.Arrow) > 1e-9)
                            || (!words.IsNull && rec.TextStyleId != words);
                if (!changed) return false;

                // The style is upgraded only after a difference is found. All three figures are
                // then written together, each under the same conditions as the check.
                rec.UpgradeOpen();
                rec.TextHeight = a.PaperMm;
                if (a.Arrow > 0) rec.ArrowSize = a.Arrow;
                if (!words.IsNull) rec.TextStyleId = words;
                return true;
            }

            // A new leader style gets fixed landing and dogleg values and MText content. An
            // existing style keeps its own.
            var made = new MLeaderStyle();
            made.TextHeight = a.PaperMm;
            if (a.Arrow > 0) made.ArrowSize = a.Arrow;
            if (!words.IsNull) made.TextStyleId = words;
            made.LandingGap    = 1.0;
            made.DoglegLength  = 3.0;
            made.ContentType   = ContentType.MTextContent;

            // The post names the style and files it in the leader-style dictionary. Registration
            // with the transaction comes after it.
            ObjectId post = made.PostMLeaderStyleToDb(db, name);
            tr.AddNewlyCreatedDBObject(made, true);
            return !post.IsNull;
        }

        // One table style, by name — made when it is not there; an existing
        // one is left as it is.
        private static bool TableStyleOf(Database db, Transaction tr, AnnoStyle a, ObjectId words)
        {
            var dict = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId,
                                                  Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            string name = a.DrawingName;

            if (dict.Contains(name))
            {
                // An existing table style is not rewritten: a schedule block
                // may be using it.
                return false;
            }

            var made = new TableStyle();
            // The Words style applies to data, title and header rows together as one combined row
            // mask.
            int all = (int)(RowType.DataRow | RowType.TitleRow | RowType.HeaderRow);
            if (!words.IsNull) made.SetTextStyle(words, all);
            made.SetTextHeight(a.PaperMm, (int)RowType.DataRow);
            made.SetTextHeight(a.PaperMm, (int)RowType.HeaderRow);
            // The title row is never smaller than 3.5.
            made.SetTextHeight(Math.Max(a.PaperMm, 3.5), (int)RowType.TitleRow);

            // The post puts the style in the table-style dictionary under the drawing name. It
            // always counts as written.
            made.PostTableStyleToDatabase(db, name);
            tr.AddNewlyCreatedDBObject(made, true);
            return true;
        }

        // The linetype the standard names, brought into the drawing when it is
        // not there yet. Returns true when it was added.
        private static bool LineOf(Database db, Transaction tr, AnnoStyle a)
        {
            string name = (a.Linetype ?? "").Trim();
            // An entry with no linetype name writes nothing.
            if (name.Length == 0) return false;
            var table = (LinetypeTable)tr.GetObject(db.LinetypeTableId,
                                                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            // A linetype that is already loaded is never reloaded or changed.
            if (table.Has(name)) return false;                  // already there — nothing to write
            // Only a non-null id from EnsureLinetype counts as added.
            return !LayerState.EnsureLinetype(db, tr, name).IsNull;
        }

        /// <summary>
        /// Read the drawing's own stores against the saved standard, one entry
        /// for each saved style — the drawing is not changed. A name not there
        /// at all is marked missing; otherwise the figures the drawing carries
        /// are read back.
        /// </summary>
        public static List<AnnoStandard.Held> Read(Database db, Transaction tr, IList<AnnoStyle> std)
        {
            // Missing input gives an empty list, not null.
            var head = new List<AnnoStandard.Held>();
            if (db == null || tr == null || std == null) return head;

            var texts = (TextStyleTable)tr.GetObject(db.TextStyleTableId,
                                                     Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var dims  = (DimStyleTable)tr.GetObject(db.DimStyleTableId,
                                                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var lead  = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId,
                                                   Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var tables = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId,
                                                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var lines  = (LinetypeTable)tr.GetObject(db.LinetypeTableId,
                                                     Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

            foreach (var a in std)
            {
                if (a == null) continue;
                var h = new AnnoStandard.Held { Family = a.Family, Name = a.DrawingName };
                try
                {
                    string key = a.DrawingName;
                    if (a.Family == "Text")
                    {
                        // A text style only records whether it exists and which font it has. Width
                        // and annotative are not read back.
                        if (!texts.Has(key)) h.Missing = true;
                        else
                        {
                            var rec = (TextStyleTableRecord)tr.GetObject(texts[key],
                                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                            try { h.Font = rec.Font.TypeFace; h.Bold = rec.Font.Bold; } catch { h.Font = ""; }
                            // When the face name is empty, the font file name without its
                            // extension stands in, so a shape-font style still reports a font.
                            if (string.IsNullOrEmpty(h.Font)) h.Font = System.IO.Path.GetFileNameWithoutExtension(rec.FileName ?? "");
                        }
                    }
                    else if (a.Family == "Dimension")
                    {
                        if (!dims.Has(key)) h.Missing = true;
                        else
                        {
                            var rec = (DimStyleTableRecord)tr.GetObject(dims[key],
                                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                            h.PaperMm = rec.Dimtxt; h.Arrow = rec.Dimasz;
                        }
                    }
                    else if (a.Family == "Leader")
                    {
                        if (!lead.Contains(key)) h.Missing = true;
                        else
                        {
                            var rec = (MLeaderStyle)tr.GetObject(lead.GetAt(key),
                                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                            h.PaperMm = rec.TextHeight; h.Arrow = rec.ArrowSize;
                        }
                    }
                    else if (a.Family == "Table")
                    {
                        // Table styles are only checked for presence, matching Write, which never
                        // changes an existing one.
                        h.Missing = !tables.Contains(key);
                    }
                    else if (a.Family == "Line")
                    {
                        // The saved name is reported only when the drawing holds it. An empty
                        // string means absent.
                        h.Linetype = lines.Has((a.Linetype ?? "").Trim()) ? a.Linetype : "";
                    }
                }
                catch (Exception e)
                {
                    Fault.Note("AnnoStandardWriter.Read — " + a.DrawingName, e);
                    // An entry that could not be read is reported as missing rather than dropped,
                    // so the drift still lists it.
                    h.Missing = true;
                }
                head.Add(h);
            }
            return head;
        }

        /// <summary>
        /// The differences between the drawing and the saved standard — one
        /// sentence each, none when nothing differs.
        /// </summary>
        public static List<string> DriftOf(Database db)
        {
            // Null here means no drawing, as opposed to an empty list, which means nothing
            // differs.
            if (db == null) return null;
            var std = Db.GetAnnoStandard();
            // An open-close transaction is enough for read-only work.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var held = Read(db, tr, std);
                // Committing a read-only transaction writes nothing.
                tr.Commit();
                return AnnoStandard.Drift(std, held);
            }
        }

        /// <summary>
        /// Bring the ACTIVE drawing to the saved standard. The drawing's own
        /// styles are read against the saved standard and the differences
        /// written, in one Undo step, after an automatic snapshot (a failed
        /// snapshot stops it without a change). Layers are not touched. Returns
        /// what was said of the step, never null.
        /// </summary>
        public static string BringActive()
        {
            int switched = 0;
            var std = Db.GetAnnoStandard();
            Autodesk.AutoCAD.ApplicationServices.Document doc = null;
            try { doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; }
            catch { doc = null; }

            DateTime t0 = DateTime.UtcNow;

            // What the drawing differs by now, WITHOUT changing it. Nothing
            // differing ends the step here.
            List<string> before = null;
            // A failed drift read leaves before null and does not stop the write. Only a list that
            // is both present and empty ends the step early.
            try { before = doc == null ? null : DriftOf(doc.Database); }
            catch (Exception e) { Fault.Note("AnnoStandardWriter.BringActive — the drift before", e); }
            // Nothing differs, so no snapshot is taken and nothing is written. The report still
            // says zero were brought.
            if (before != null && before.Count == 0)
            {
                string empty = AnnoStandard.Brought(0);
                Say(doc, empty);
                return empty;
            }

            string snapped = null;
            // A snapshot first, of a drawing that is saved on disk, so the step
            // is reversible by more than Undo.
            try
            {
                // Only a drawing saved on disk gets a snapshot. An unsaved one goes straight to
                // the write.
                string file = doc == null ? null : DrawingPath.Saved(doc.Name);
                if (!string.IsNullOrEmpty(file) && System.IO.File.Exists(file))
                {
                    string why;
                    Snap snap = SnapshotTake.Automatic(new[] { file }, BringAct, out why);
                    // A null snapshot with a reason stops the step. A null snapshot with no reason
                    // lets the write go ahead without one.
                    if (snap == null && why != null)
                    {
                        string stopped = "Write the Annotation Styles: nothing changed — the snapshot " +
                                         "before it could not be taken (" + why + ").";
                        Say(doc, stopped);
                        return stopped;
                    }
                    if (snap != null)
                        snapped = "a snapshot first: " + snap.Shown;
                }
            }
            catch (Exception e)
            {
                Fault.Note("AnnoStandardWriter.BringActive — the snapshot before Bring to Standard", e);
            }

            DateTime t1 = DateTime.UtcNow;

            // The write runs inside the document's own command context, which makes it a single
            // Undo step. ran is false when it did not complete.
            bool ran = CommandBridge.RunInDocument((docC, tr) =>
            {
                switched = Write(docC.Database, tr, std);
            });
            DateTime t2 = DateTime.UtcNow;

            // When the write did not run, the report says nothing changed, and it carries no
            // snapshot or read-back text.
            string said = ran
                ? AnnoStandard.Brought(switched)
                : "Write the Annotation Styles did not finish — nothing changed.";
            // The closing full stop is trimmed so the snapshot note joins the same sentence.
            if (ran && snapped != null)
                said = said.TrimEnd('.') + " · " + snapped + ".";

            // The read back: whatever still differs between the drawing and the
            // standard is kept for the drawing and added to the report.
            List<string> after = null;
            // A read back only follows a write that ran.
            if (ran && doc != null)
            {
                try
                {
                    after = DriftOf(doc.Database);
                    string afterFile = DrawingPath.Saved(doc.Name);
                    // The remaining drift is kept even when it is empty, so the stored state
                    // clears once the drawing matches.
                    if (afterFile != null)
                        LayerHealthLive.KeepAnnoDrift(afterFile, after);
                    // Only four differences are listed. For example, 6 left reads as the first 4
                    // followed by "; + 2 more".
                    if (after != null && after.Count > 0)
                        said = said + " Still differing: " + string.Join("; ", System.Linq.Enumerable.ToArray(
                            System.Linq.Enumerable.Take(after, 4))) + (after.Count > 4 ? "; + " + (after.Count - 4) + " more" : "") + ".";
                }
                catch (Exception e)
                {
                    Fault.Note("AnnoStandardWriter.BringActive — the read back", e);
                }
            }

            // Timings for the log: snapshot, write and read back, each in whole milliseconds.
            Fault.Act("LSANNOFIX › " + switched + " written · snapshot " + (t1 - t0).TotalMilliseconds.ToString("0") +
                      " ms · write " + (t2 - t1).TotalMilliseconds.ToString("0") + " ms · read back " +
                      (DateTime.UtcNow - t2).TotalMilliseconds.ToString("0") + " ms");

            Say(doc, said);
            return said;
        }

        private static void Say(Autodesk.AutoCAD.ApplicationServices.Document d, string said)
        {
            // Messages to the command line never throw, so a closed or busy editor cannot fail the
            // step.
            try { if (d != null) d.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + said + "\n"); }
            catch { }
        }

    }
}
