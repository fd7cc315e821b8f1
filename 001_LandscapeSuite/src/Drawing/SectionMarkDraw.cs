/*
 * Places section marks as block inserts and later keeps their sheet attributes in step with the
 * project's sheets. Current resolves the office block from project or global settings, and
 * SetOfficeBlock records that block and the role of each of its attributes. Place gets a head and
 * a line end through a jig, then runs InsertOne inside a document transaction. InsertOne either
 * brings in an annotative copy of the office block (CopyDef) and drives its grips, or builds the
 * suite's own block (FallbackDef); it then fills the attributes (Words) and writes LS_SECMARK
 * xdata (Stamp), after EnsureApp has registered that application in the same transaction.
 * ReadStamp reads this xdata back for ReadBackLetters, Stale, Follow and OnSettle, which rewrite
 * sheet attributes whose text differs from the words WordsOfNow gives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing {

    /*
     * SectionMarkDraw.cs — a section mark is one block insert: the office's own
     * callout block (an annotative copy of it, the original never changed) or,
     * when none is set, the suite's own plain section block. Its letter and the
     * sheet it is drawn on are written into its attributes, and the mark is
     * stamped with xdata so its sheet number can follow the project's sheets.
     */
    public static class SectionMarkDraw {
        /// <summary>
        /// Tags of the two attributes that FallbackDef creates. InsertOne maps them to Letter and
        /// Sheet so that Words fills them without guessing.
        /// </summary>
        private const string FbLetterTag = "NO";
        private const string FbSheetTag = "DWG-NO";

        /// <summary>
        /// Computed on every read through ToolLayers. InsertOne makes sure the layer exists, and
        /// Place names it in its message.
        /// </summary>
        public static string Layer {
            get {
                return ToolLayers.Of(ToolLayers.SectionMarks);
            }
        }

        /// <summary>
        /// Inside a project the pj_ keys are used. If the project has no block yet but a global one
        /// is set, the global block, source path and map are copied into the project keys once, so
        /// later reads find them there; the dyn key is not copied. Outside a project only the
        /// global keys are read. On any exception the fault is noted and the Office built so far is
        /// returned, so callers always get a non-null object, whose Block may be empty (Set false).
        /// </summary>
        public static Office Current() {
            Office office = new Office();
            try {
                bool inProject = Db.GetCurrentProject() != null;
                // block is null outside a project, so the adoption step below runs only when a
                // project is open.
                string block = inProject ? Db.GetSetting("pj_anno_secmark_block") : null;
                if (inProject && string.IsNullOrEmpty(block)) {
                    string global = Db.GetSetting("anno_secmark_block");
                    if (!string.IsNullOrEmpty(global)) {
                        Db.SetSetting("pj_anno_secmark_block", global);
                        Db.SetSetting("pj_anno_secmark_from", Db.GetSetting("anno_secmark_from") ?? "");
                        Db.SetSetting("pj_anno_secmark_map", Db.GetSetting("anno_secmark_map") ?? "");
                        block = global;
                    }
                }
                if (inProject) {
                    office.Block = block ?? "";
                    office.From = Db.GetSetting("pj_anno_secmark_from") ?? "";
                    office.Map = SectionMarks.UnpackMap(Db.GetSetting("pj_anno_secmark_map"));
                    office.Dyn = SectionCallout.Unpack(Db.GetSetting("pj_anno_secmark_dyn"));
                } else {
                    office.Block = Db.GetSetting("anno_secmark_block") ?? "";
                    office.From = Db.GetSetting("anno_secmark_from") ?? "";
                    office.Map = SectionMarks.UnpackMap(Db.GetSetting("anno_secmark_map"));
                    office.Dyn = SectionCallout.Unpack(Db.GetSetting("anno_secmark_dyn"));
                }
            } catch (Exception ex) {
                Fault.Note("SectionMarkDraw.Current", ex);
            }
            return office;
        }

        /// <summary>
        /// Any exception from the editor is swallowed, so a failed message never aborts the command
        /// it reports for.
        /// </summary>
        private static void Say(Editor ed, string words) {
            try {
                ed.WriteMessage("\n" + Brand.LinePrefix + " " + words + "\n");
            } catch {
            }
        }

        /// <summary>
        /// Reads the picked block's definition name, annotative state and non-constant attribute
        /// tags with their prompts. For a dynamic block it also reads the allowed values of every
        /// property whose name contains "visib". Each attribute gets a source role: first guessed,
        /// then asked by keyword when the guess is null. Cancelling a prompt leaves before anything
        /// is saved. The result goes to the global keys and, when a project is open, to the pj_
        /// keys as well.
        /// </summary>
        public static void SetOfficeBlock(Document doc) {
            if (doc == null) {
                return;
            }
            Editor ed = doc.Editor;
            PromptEntityOptions peo = new PromptEntityOptions("\n" + Brand.LinePrefix + " Your Office's Section Block · pick one of your office's callout blocks placed in this drawing: ");
            peo.SetRejectMessage("\nPick a block (your office's section, detail or elevation marker).");
            peo.AddAllowedClass(typeof(BlockReference), true);
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) {
                return;
            }
            string blockName = "";
            bool annotative = false;
            List<string> looks = new List<string>();
            List<KeyValuePair<string, string>> atts = new List<KeyValuePair<string, string>>();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction()) {
                BlockReference br = (BlockReference)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                // A dynamic insert can point to an anonymous record; DynamicBlockTableRecord gives
                // the named definition, and that name is what gets stored.
                ObjectId defId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                BlockTableRecord def = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead);
                blockName = def.Name;
                try {
                    // An exception here leaves annotative false; the value only changes the
                    // message at the end.
                    annotative = def.Annotative == AnnotativeStates.True;
                } catch {
                }
                foreach (ObjectId id in def) {
                    AttributeDefinition ad = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                    // Constant attributes carry no per-insert text, so they are given no role.
                    if (ad != null && !ad.Constant) {
                        atts.Add(new KeyValuePair<string, string>(ad.Tag, ad.Prompt ?? ""));
                    }
                }
                if (br.IsDynamicBlock) {
                    foreach (DynamicBlockReferenceProperty prop in br.DynamicBlockReferencePropertyCollection) {
                        // Every matching property adds its values, so a block with several
                        // visibility-like properties lists all of their values in looks.
                        if (prop.PropertyName.IndexOf("visib", StringComparison.OrdinalIgnoreCase) >= 0) {
                            object[] allowed = null;
                            try {
                                allowed = prop.GetAllowedValues();
                            } catch {
                            }
                            if (allowed != null) {
                                // Invariant culture keeps the look names free of locale
                                // formatting.
                                looks.AddRange(allowed.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
                            }
                        }
                    }
                }
                tr.Commit();
            }
            // sectionLook only feeds the message; null means no look matched "Section".
            string sectionLook = SectionMarks.LookFor("Section", looks);
            // The keys are case-insensitive, so two tags that differ only by case share one entry
            // and the later role wins.
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> att in atts) {
                string source = SectionMarks.GuessSource(att.Key, att.Value);
                if (source == null) {
                    PromptKeywordOptions pko = new PromptKeywordOptions("\n" + Brand.LinePrefix + " What does your block's attribute " + att.Key + (att.Value.Length > 0 ? " (\"" + att.Value + "\")" : "") + " hold?");
                    foreach (string s in SectionMarks.Sources) {
                        pko.Keywords.Add(s);
                    }
                    pko.Keywords.Default = "Blank";
                    PromptResult pr = ed.GetKeywords(pko);
                    // Cancel returns before any setting is written, so a half-filled map is never
                    // stored. Any other non-OK status, or an answer that is not in Sources, falls
                    // back to Blank.
                    if (pr.Status == PromptStatus.Cancel) {
                        return;
                    }
                    source = pr.Status == PromptStatus.OK && SectionMarks.Sources.Contains(pr.StringResult) ? pr.StringResult : "Blank";
                }
                map[att.Key] = source;
            }
            // from is empty for an unsaved drawing; CopyDef can then find the block only in a
            // drawing that already holds it.
            string from = DrawingPath.Saved(doc.Name) ?? "";
            string packed = SectionMarks.PackMap(map);
            Db.SetSetting("anno_secmark_block", blockName);
            Db.SetSetting("anno_secmark_from", from);
            Db.SetSetting("anno_secmark_map", packed);
            // The dyn readings belong to the previous block, so they are cleared together with the
            // block they were probed on.
            Db.SetSetting("anno_secmark_dyn", "");
            if (Db.GetCurrentProject() != null) {
                Db.SetSetting("pj_anno_secmark_block", blockName);
                Db.SetSetting("pj_anno_secmark_from", from);
                Db.SetSetting("pj_anno_secmark_map", packed);
                Db.SetSetting("pj_anno_secmark_dyn", "");
            }
            // Example: the map {NO: Letter, SHT: Sheet, REV: Blank} gives taken "NO ← the letter,
            // SHT ← the sheet" and a blanks count of 1.
            List<string> taken = map.Where(kv => kv.Value != "Blank").Select(kv => kv.Key + " ← the " + kv.Value.ToLowerInvariant()).ToList();
            int blanks = map.Count(kv => kv.Value == "Blank");
            Say(ed, "Your office's section mark is now '" + blockName + "'"
                + (looks.Count == 0 ? " (one look)" : sectionLook != null ? " · its look " + sectionLook : " · it has no Section look (its looks: " + string.Join(", ", looks.ToArray()) + "): it is placed in the look it is drawn in")
                + (annotative ? "" : " · it is not annotative: the suite keeps an annotative copy of it in each drawing, so its bubble prints at its paper size at every scale (your file is never changed)")
                + " · " + (taken.Count == 0 ? "no attribute takes the mark's words" : string.Join(", ", taken.ToArray()))
                + (blanks > 0 ? ", " + blanks.ToString() + " left blank" : "")
                + (from.Length > 0 ? " · read from " + Path.GetFileName(from) : " · this drawing is not saved: other drawings can place it only once it is")
                + ". LSSECTIONMARK places it.");
        }

        /// <summary>
        /// Asks for the head point, then runs SectionJig for the end, side and partial flag. It
        /// inserts one mark through CommandBridge, and only once that succeeds does it write the
        /// project record and any new probe reading.
        /// </summary>
        public static void Place(Document doc) {
            if (doc == null) {
                return;
            }
            Editor ed = doc.Editor;
            Database db = doc.Database;
            Matrix3d ucs = UcsPlace.Ucs(ed);
            AnnotationScale cs = null;
            try {
                cs = db.Cannoscale;
            } catch {
            }
            // With no current annotation scale, k is 1 and lengths stay in drawing units.
            double k = cs != null ? SectionCallout.K(cs.PaperUnits, cs.DrawingUnits) : 1d;
            // UsedLetters first pulls the letters back from the drawing, so a letter attribute
            // edited by hand counts before the next letter is chosen.
            Dictionary<string, string> used = UsedLetters(doc);
            string letter = SectionMarks.NextLetter(used.Values);
            PromptPointOptions ppo = new PromptPointOptions("\n" + Brand.LinePrefix + " Section " + letter + " · its head (the bubble): ");
            PromptPointResult ppr = ed.GetPoint(ppo);
            if (ppr.Status != PromptStatus.OK) {
                return;
            }
            // GetPoint returns UCS coordinates; everything below is built in world coordinates.
            Point3d head = UcsPlace.ToWcs(ucs, ppr.Value);
            SectionJig jig = new SectionJig(ed, head, k, letter, ucs);
            if (!jig.Run()) {
                return;
            }
            // The end keeps the head's Z, so the line lies at the head's elevation whatever Z the
            // jig returned.
            Point3d end = new Point3d(jig.End.X, jig.End.Y, head.Z);
            // A line of zero length has no direction, so nothing is drawn.
            if (end.DistanceTo(head) < 1e-09) {
                Say(ed, "Section · the line's end is the head itself: nothing drawn.");
                return;
            }
            // Current can write settings while it adopts the global block, so calling it only
            // after the jig means a cancelled placement changes no settings.
            Office office = Current();
            // The 32-hex-digit GUID keys the project record pj_secmark_<id>. It is also the first
            // xdata string, and its first 8 characters name a fallback block.
            string id = Guid.NewGuid().ToString("N");
            Made made = null;
            // If the bridge fails or made stays null, Place returns before any record is written,
            // so no record exists for a mark that was not drawn.
            if (!CommandBridge.RunInDocument((Document d, Transaction tr) => {
                made = InsertOne(d.Database, tr, office, head, end, jig.Side, jig.Partial, ucs, cs, k, letter, "", "", id);
            }) || made == null) {
                return;
            }
            try {
                if (Db.GetCurrentProject() != null) {
                    // A new record has an empty sheet. sheetId was passed as "" as well, so Stale
                    // skips this mark until a sheet id is stamped on it.
                    Db.SetSetting("pj_secmark_" + id, SectionMarks.PackRecord(letter, ""));
                }
                // A fresh probe reading is saved under the active scope's dyn key, so later
                // placements can reuse it.
                if (made.ReadNow != null) {
                    KeepReading(made.ReadNow);
                }
            } catch (Exception ex) {
                Fault.Note("SectionMarkDraw.Place record", ex);
            }
            Say(ed, "Section " + letter + " · one block on " + Layer + (jig.Partial ? ", Section - Partial" : "") + " · its sheet reads — until its view is on a sheet (right-click ▸ " + Brand.Product + " ▸ Drawn On… sets it by hand) · one Ctrl+Z takes it back.");
            if (made.FellBack) {
                Say(ed, "Drawn with the suite's own section block: your office's is not set. Type LSSECTIONBLOCK and pick your office's callout block in a drawing that holds it.");
            }
            if (made.Note.Length > 0) {
                Say(ed, made.Note);
            }
            if (made.How.Length > 0) {
                Fault.Act("SectionMarkDraw.Place " + letter + " by " + made.How);
            }
        }

        /// <summary>
        /// Builds one mark in the current space inside the caller's transaction and never commits.
        /// dirIn and lookIn are angles in the UCS plane: the UCS X rotation is subtracted from the
        /// world angle before Norm. Returns a Made carrying the insert's id, the messages and any
        /// new reading.
        /// </summary>
        internal static Made InsertOne(Database ddb, Transaction tr, Office office, Point3d head, Point3d end, int side, bool partial, Matrix3d ucs, AnnotationScale cs, double k, string letter, string sheetId, string sheetWords, string id) {
            Made made = new Made();
            string look = partial ? "Section - Partial" : "Section";
            double ucsRot = UcsPlace.RotationOfUcsX(ucs);
            EnsureApp(ddb, tr);
            ObjectId layerId = LayerState.Ensure(ddb, tr, Layer, 0);
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(ddb.CurrentSpaceId, OpenMode.ForWrite);
            Vector3d along = end - head;
            // Example: a line along world +Y under the world UCS gives atan2(1, 0) = π/2 and
            // ucsRot 0, so π/2 goes into Norm.
            double dirIn = SectionCallout.Norm(Math.Atan2(along.Y, along.X) - ucsRot);
            double lookX, lookY;
            SectionCallout.LookVector(head.X, head.Y, end.X, end.Y, side, out lookX, out lookY);
            double lookIn = SectionCallout.Norm(Math.Atan2(lookY, lookX) - ucsRot);
            double lenPaper = along.Length / k;
            string note = "";
            // CopyDef runs only when an office block is named. A Null result, together with its
            // note, sends this mark to the fallback block.
            ObjectId defId = office.Set ? CopyDef(ddb, tr, office, out note) : ObjectId.Null;
            made.Note = note ?? "";
            BlockReference br;
            Dictionary<string, string> map = office.Map;
            if (!defId.IsNull) {
                br = new BlockReference(head, defId);
                br.LayerId = layerId;
                br.Normal = UcsPlace.NormalOfUcs(ucs);
                UcsPlace.SquareToUcs(br, ucs);
                space.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                // The insert is already in the database and the transaction when the scale context
                // and the dynamic properties are set.
                GiveScale(br, cs);
                if (br.IsDynamicBlock) {
                    // A null result means the block has no such look; the insert keeps the look it
                    // was drawn in, and a note says so.
                    if (SectionBlockProbe.SetLook(br, look) == null) {
                        made.Note += (made.Note.Length > 0 ? " " : "") + "Your block has no " + look + " look: it is placed in the look it is drawn in.";
                    }
                    // The stored reading for this look is tried first. If Fits rejects it, the
                    // block is probed again. The old entry for the look is removed from office.Dyn
                    // even when the new probe returns null, and ReadNow carries the new reading
                    // back so that Place can save it.
                    CalloutLook reading = SectionCallout.For(look, office.Dyn);
                    if (!SectionBlockProbe.Fits(br, reading)) {
                        List<string> trace = new List<string>();
                        reading = SectionBlockProbe.Read(tr, br, look, k, trace);
                        made.ReadNow = reading;
                        office.Dyn.RemoveAll(x => string.Equals(x.Look, look, StringComparison.OrdinalIgnoreCase));
                        if (reading != null) {
                            office.Dyn.Add(reading);
                        }
                        Fault.Act("SectionMarkDraw probe " + look + ": " + string.Join(" · ", trace.ToArray()));
                    }
                    if (reading != null) {
                        SectionBlockProbe.Apply(br, reading, dirIn, lenPaper, lookIn, k);
                        // How joins the reading's non-empty parts with " · " for the action log.
                        made.How = reading.Distance + (reading.Angle.Length > 0 ? " · " + reading.Angle : "") + (reading.Flip.Length > 0 ? " · " + reading.Flip : "");
                    } else {
                        made.Note += (made.Note.Length > 0 ? " " : "") + "No grip of your block stretches its " + look + " line: it is placed as drawn, at the head.";
                    }
                } else {
                    made.Note = made.Note + (made.Note.Length > 0 ? " " : "") + "Your block is not dynamic: it is placed as drawn, at the head.";
                }
            } else {
                // A fallback block is built for each mark, with its direction baked in. The map is
                // replaced so that its own two tags get Letter and Sheet whatever the office map
                // says.
                made.FellBack = true;
                defId = FallbackDef(ddb, tr, id, dirIn, lenPaper, lookIn, partial);
                map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { FbLetterTag, "Letter" }, { FbSheetTag, "Sheet" } };
                br = new BlockReference(head, defId);
                br.LayerId = layerId;
                br.Normal = UcsPlace.NormalOfUcs(ucs);
                UcsPlace.SquareToUcs(br, ucs);
                space.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                GiveScale(br, cs);
            }
            // Words returns the tags that hold the sheet. They are stored comma-joined in the
            // xdata so that Stale knows which attributes to rewrite.
            List<string> sheetTags = Words(ddb, tr, br, map, letter, sheetWords, k);
            Stamp(br, id, letter, sheetId, "section", string.Join(",", sheetTags.ToArray()));
            made.Id = br.ObjectId;
            return made;
        }

        /// <summary>
        /// Removes any saved reading whose look name matches case-insensitively and appends the new
        /// one, so the new reading supersedes the old one for that look.
        /// </summary>
        private static void KeepReading(CalloutLook look) {
            string key = Db.GetCurrentProject() != null ? "pj_anno_secmark_dyn" : "anno_secmark_dyn";
            List<CalloutLook> kept = SectionCallout.Unpack(Db.GetSetting(key))
                .Where(x => !string.Equals(x.Look, look.Look, StringComparison.OrdinalIgnoreCase))
                .ToList();
            kept.Add(look);
            Db.SetSetting(key, SectionCallout.Pack(kept));
        }

        /// <summary>
        /// Creates one AttributeReference for each non-constant definition. The transform, applied
        /// right to left, moves the definition origin to the origin, scales by k, rotates by the
        /// insert's rotation, lays the result into the insert's plane, then moves it to the
        /// insert's position. A tag missing from the map gets a guessed role, or Blank when there
        /// is no guess. Letter and Sheet roles take their text from WordsFor; every other role
        /// keeps the definition's default text.
        /// </summary>
        private static List<string> Words(Database db, Transaction tr, BlockReference br, Dictionary<string, string> map, string letter, string sheetWords, double k) {
            BlockTableRecord def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            Matrix3d xf = Matrix3d.Displacement(br.Position - Point3d.Origin)
                * Matrix3d.PlaneToWorld(new Plane(Point3d.Origin, br.Normal))
                * Matrix3d.Rotation(br.Rotation, Vector3d.ZAxis, Point3d.Origin)
                * Matrix3d.Scaling(k, Point3d.Origin)
                * Matrix3d.Displacement(Point3d.Origin - def.Origin);
            List<string> sheetTags = new List<string>();
            foreach (ObjectId id in def) {
                AttributeDefinition ad = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                if (ad == null || ad.Constant) {
                    continue;
                }
                string source;
                if (!map.TryGetValue(ad.Tag, out source)) {
                    source = SectionMarks.GuessSource(ad.Tag, ad.Prompt) ?? "Blank";
                }
                // Tags are kept once, compared case-insensitively, so the list stored in xdata has
                // no repeats.
                if (source == "Sheet" && !sheetTags.Contains(ad.Tag, StringComparer.OrdinalIgnoreCase)) {
                    sheetTags.Add(ad.Tag);
                }
                AttributeReference ar = new AttributeReference();
                ar.SetAttributeFromBlock(ad, xf);
                ar.Visible = ad.Visible;
                ar.TextString = source == "Letter" || source == "Sheet" ? SectionMarks.WordsFor(source, letter, sheetWords, "", "") : ad.TextString;
                br.AttributeCollection.AppendAttribute(ar);
                tr.AddNewlyCreatedDBObject(ar, true);
                try {
                    // Realigns justified text after its text changes. An exception is ignored, so
                    // one attribute cannot stop the rest.
                    ar.AdjustAlignment(db);
                } catch {
                }
            }
            return sheetTags;
        }

        /// <summary>
        /// Adds the current annotation scale only when the entity lacks it. With no scale it does
        /// nothing, and an exception is noted, not thrown.
        /// </summary>
        private static void GiveScale(Entity e, AnnotationScale cs) {
            if (cs == null) {
                return;
            }
            try {
                if (!e.HasContext(cs)) {
                    e.AddContext(cs);
                }
            } catch (Exception ex) {
                Fault.Note("SectionMarkDraw.GiveScale", ex);
            }
        }

        /// <summary>
        /// Returns the id of the annotative copy named by CopyName. A copy already in the drawing
        /// is reused. Otherwise the office block is cloned into a scratch database, from this
        /// drawing when it holds the block or else from the saved From drawing. There it is
        /// renamed, marked annotative and given undefined units, then cloned back into this
        /// drawing. The original definition is never opened for write. Any failure returns Null
        /// with a note.
        /// </summary>
        public static ObjectId CopyDef(Database db, Transaction tr, Office office, out string note) {
            note = "";
            string copyName = SectionCallout.CopyName(office.Block);
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(copyName)) {
                return bt[copyName];
            }
            try {
                // scratch is built with default contents so it has a block table to clone into.
                // source below starts empty and is filled by reading the file.
                using (Database scratch = new Database(true, true)) {
                    ObjectId here = bt.Has(office.Block) ? bt[office.Block] : ObjectId.Null;
                    if (!here.IsNull) {
                        // DuplicateRecordCloning.Ignore keeps records that already exist in the
                        // target, such as layers or nested blocks of the same name.
                        db.WblockCloneObjects(new ObjectIdCollection { here }, scratch.BlockTableId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
                    } else {
                        if (string.IsNullOrEmpty(office.From) || !File.Exists(office.From)) {
                            note = "Your office's section block '" + office.Block + "' is not in this drawing and its drawing " + (string.IsNullOrEmpty(office.From) ? "was never saved" : "is not at " + office.From) + ": the suite's own section block was drawn. LSSECTIONBLOCK sets it again.";
                            return ObjectId.Null;
                        }
                        using (Database source = new Database(false, true)) {
                            SafeRead.Read(source, office.From, FileShare.Read, true, "");
                            ObjectId there = ObjectId.Null;
                            using (Transaction str = source.TransactionManager.StartTransaction()) {
                                BlockTable sbt = (BlockTable)str.GetObject(source.BlockTableId, OpenMode.ForRead);
                                if (sbt.Has(office.Block)) {
                                    there = sbt[office.Block];
                                }
                                str.Commit();
                            }
                            // The saved drawing no longer holds a block of that name, so the
                            // fallback block is used.
                            if (there.IsNull) {
                                note = "'" + office.Block + "' is no longer in " + Path.GetFileName(office.From) + ": the suite's own section block was drawn.";
                                return ObjectId.Null;
                            }
                            source.WblockCloneObjects(new ObjectIdCollection { there }, scratch.BlockTableId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
                        }
                        note = "Your office's section block was read from " + Path.GetFileName(office.From) + " (the file untouched).";
                    }
                    // The rename happens in scratch, so the copy arrives under its new name and
                    // the office block already in this drawing stays as it was.
                    ObjectId renamed = ObjectId.Null;
                    using (Transaction ctr = scratch.TransactionManager.StartTransaction()) {
                        BlockTable cbt = (BlockTable)ctr.GetObject(scratch.BlockTableId, OpenMode.ForRead);
                        if (cbt.Has(office.Block)) {
                            BlockTableRecord copy = (BlockTableRecord)ctr.GetObject(cbt[office.Block], OpenMode.ForWrite);
                            copy.Name = copyName;
                            copy.Units = UnitsValue.Undefined;
                            copy.Comments = "Landscape Suite · an annotative copy of your office's '" + office.Block + "' for sections (AN1-S2); yours is never changed";
                            copy.Annotative = AnnotativeStates.True;
                            renamed = copy.ObjectId;
                        }
                        ctr.Commit();
                    }
                    if (renamed.IsNull) {
                        note = "'" + office.Block + "' could not be copied: the suite's own section block was drawn.";
                        return ObjectId.Null;
                    }
                    // Cloning back uses Ignore, but an existing copy of that name was already
                    // returned at the top, so this clone adds a new record.
                    scratch.WblockCloneObjects(new ObjectIdCollection { renamed }, db.BlockTableId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
                }
                // The block table is read again to find the record just cloned in under copyName.
                bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (bt.Has(copyName)) {
                    return bt[copyName];
                }
            } catch (Exception ex) {
                Fault.Note("SectionMarkDraw.CopyDef", ex);
            }
            // Reached after an exception, or when the clone left no record named copyName.
            note = "'" + office.Block + "' could not be copied into this drawing: the suite's own section block was drawn.";
            return ObjectId.Null;
        }

        /// <summary>
        /// Builds a new annotative block for one mark, named LS-SECTION- plus the id's first 8
        /// characters in upper case. Its geometry is drawn in paper units around the origin, with
        /// the line direction, length and looking side baked in. It holds a radius-5 bubble, a
        /// diameter line, the section line out to len, a closed triangle, an optional end tick and
        /// two attributes.
        /// </summary>
        private static ObjectId FallbackDef(Database db, Transaction tr, string id, double dirIn, double lenPaper, double lookIn, bool partial) {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            BlockTableRecord def = new BlockTableRecord();
            def.Name = "LS-SECTION-" + id.Substring(0, 8).ToUpperInvariant();
            def.Origin = Point3d.Origin;
            def.Units = UnitsValue.Undefined;
            def.Comments = "Landscape Suite · section (AN1-S2), the suite's own block";
            ObjectId defId = bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);
            Vector3d dir = new Vector3d(Math.Cos(dirIn), Math.Sin(dirIn), 0d);
            Vector3d lookDir = new Vector3d(Math.Cos(lookIn), Math.Sin(lookIn), 0d);
            Vector3d side = new Vector3d(-dir.Y, dir.X, 0d);
            // side starts as the left perpendicular of dir and is flipped when it points away from
            // the look direction, so the triangle and the tick fall on the looking side. Example:
            // dir (1,0) gives side (0,1); with a look of (0,-1) the dot product is -1, so side
            // becomes (0,-1).
            if (side.DotProduct(lookDir) < 0d) {
                side = side.Negate();
            }
            // len is never below 5.5, so the line always reaches past the bubble's radius of 5.
            // Example: a lenPaper of 2 gives a len of 5.5.
            double len = Math.Max(5.5, lenPaper);
            Point3d o = Point3d.Origin;
            Add(tr, def, new Circle(o, Vector3d.ZAxis, 5d));
            Add(tr, def, new Line(o - dir * 5d, o + dir * 5d));
            Add(tr, def, new Line(o + dir * 5d, o + dir * len));
            Polyline arrow = new Polyline();
            // The triangle runs from -dir through the side point to +dir, so it spans the bubble
            // on its looking side.
            arrow.AddVertexAt(0, new Point2d(-dir.X * 7.0741, -dir.Y * 7.0741), 0d, 0d, 0d);
            arrow.AddVertexAt(1, new Point2d(side.X * 7.0741, side.Y * 7.0741), 0d, 0d, 0d);
            arrow.AddVertexAt(2, new Point2d(dir.X * 7.0741, dir.Y * 7.0741), 0d, 0d, 0d);
            arrow.Closed = true;
            Add(tr, def, arrow);
            // A partial section gets a 3-unit tick at the line's far end, on the looking side.
            if (partial) {
                Add(tr, def, new Line(o + dir * len, o + dir * len + side * 3d));
            }
            // The letter sits 2.165 above the centre and the sheet 2.165 below it.
            FbAtt(db, tr, def, FbLetterTag, "Section letter", new Point3d(0d, 2.165, 0d));
            FbAtt(db, tr, def, FbSheetTag, "Sheet it is drawn on", new Point3d(0d, -2.165, 0d));
            // If this fails, the fault is noted and the block is still returned, just not
            // annotative.
            try {
                def.Annotative = AnnotativeStates.True;
            } catch (Exception ex) {
                Fault.Note("SectionMarkDraw.FallbackDef annotative", ex);
            }
            return defId;
        }

        /// <summary>
        /// Layer "0" and colour 0 (ByBlock) let the parts take the insert's layer and colour.
        /// </summary>
        private static void Add(Transaction tr, BlockTableRecord btr, Entity e) {
            e.Layer = "0";
            e.ColorIndex = 0;
            btr.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }

        /// <summary>
        /// Middle-centre justification with equal position and alignment points centres the text on
        /// at. LockPositionInBlock keeps the attribute from being moved apart from its block. The
        /// current text style is used when it can be read.
        /// </summary>
        private static void FbAtt(Database db, Transaction tr, BlockTableRecord btr, string tag, string prompt, Point3d at) {
            AttributeDefinition ad = new AttributeDefinition { Tag = tag, Prompt = prompt, TextString = "", Height = 2d };
            ad.Layer = "0";
            ad.ColorIndex = 0;
            ad.Justify = AttachmentPoint.MiddleCenter;
            ad.Position = at;
            ad.AlignmentPoint = at;
            ad.LockPositionInBlock = true;
            try {
                ad.TextStyleId = db.Textstyle;
            } catch {
            }
            btr.AppendEntity(ad);
            tr.AddNewlyCreatedDBObject(ad, true);
        }

        /// <summary>
        /// Keys are the full pj_secmark_ setting keys and values are letters; records without a
        /// letter are left out. A failure in ReadBackLetters is noted and the records are still
        /// read.
        /// </summary>
        private static Dictionary<string, string> UsedLetters(Document doc) {
            Dictionary<string, string> used = new Dictionary<string, string>(StringComparer.Ordinal);
            try {
                ReadBackLetters(doc);
            } catch (Exception ex) {
                Fault.Note("SectionMarkDraw.ReadBackLetters", ex);
            }
            try {
                foreach (string key in Db.SettingKeysWithPrefix("pj_secmark_")) {
                    string letter, sheet;
                    SectionMarks.UnpackRecord(Db.GetSetting(key), out letter, out sheet);
                    if (letter.Length > 0) {
                        used[key] = letter;
                    }
                }
            } catch (Exception ex) {
                Fault.Note("SectionMarkDraw.UsedLetters", ex);
            }
            return used;
        }

        /// <summary>
        /// Prefers the number SheetSet builds with "discipline". It falls back to the sheet's own
        /// Number when there is no context, an exception occurs or the result is empty; a null
        /// sheet gives "".
        /// </summary>
        public static string SheetWords(ProjectSheet s, SheetSet.Ctx ctx) {
            if (s == null) {
                return "";
            }
            string words = "";
            try {
                words = ctx != null ? SheetSet.NumberFrom(s, ctx, "discipline") : "";
            } catch (Exception ex) {
                Fault.Note("SectionMarkDraw.SheetWords", ex);
            }
            if (string.IsNullOrEmpty(words)) {
                words = s.Number ?? "";
            }
            return words;
        }

        /// <summary>
        /// Scans block references in every layout record, so model and paper spaces are covered but
        /// inserts nested in other blocks are not. For each section-stamped mark, a visible
        /// attribute whose role is Letter, from the map or guessed from its tag alone, gives a
        /// cleaned letter under the stamp's mark id; a later attribute overwrites an earlier one.
        /// Project records whose letter differs are then rewritten, keeping their sheet part.
        /// </summary>
        private static void ReadBackLetters(Document doc) {
            if (doc == null || Db.GetCurrentProject() == null) {
                return;
            }
            Dictionary<string, string> map = Current().Map;
            Dictionary<string, string> found = new Dictionary<string, string>(StringComparer.Ordinal);
            using (UndoGroup.ReadLock(doc)) {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction()) {
                    BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId btrId in bt) {
                        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                        if (!btr.IsLayout) {
                            continue;
                        }
                        foreach (ObjectId id in btr) {
                            // The class is checked on the id before opening, so other entities are
                            // never opened.
                            if (id.ObjectClass == null || !id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(BlockReference)))) {
                                continue;
                            }
                            BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                            Read1 stamp = br == null ? null : ReadStamp(br);
                            if (stamp == null || stamp.Part != "section") {
                                continue;
                            }
                            foreach (ObjectId attId in br.AttributeCollection) {
                                AttributeReference ar = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                                if (ar == null || !ar.Visible) {
                                    continue;
                                }
                                string source;
                                if (!map.TryGetValue(ar.Tag, out source)) {
                                    source = SectionMarks.GuessSource(ar.Tag, "");
                                }
                                if (source != "Letter") {
                                    continue;
                                }
                                string letter = SectionMarks.CleanLetter(ar.TextString);
                                if (letter.Length > 0) {
                                    found[stamp.Mark] = letter;
                                }
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            // Settings are written only after the lock and transaction are released.
            foreach (KeyValuePair<string, string> kv in found) {
                string letter, sheet;
                SectionMarks.UnpackRecord(Db.GetSetting("pj_secmark_" + kv.Key), out letter, out sheet);
                if (letter != kv.Value) {
                    Db.SetSetting("pj_secmark_" + kv.Key, SectionMarks.PackRecord(kv.Value, sheet));
                }
            }
        }

        /// <summary>
        /// The table is upgraded to write only when LS_SECMARK is missing.
        /// </summary>
        internal static void EnsureApp(Database db, Transaction tr) {
            RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (rat.Has("LS_SECMARK")) {
                return;
            }
            rat.UpgradeOpen();
            RegAppTableRecord app = new RegAppTableRecord();
            app.Name = "LS_SECMARK";
            rat.Add(app);
            tr.AddNewlyCreatedDBObject(app, true);
        }

        /// <summary>
        /// The xdata holds the application name, then five strings in a fixed order: mark id,
        /// letter, sheet id, part and comma-joined sheet tags. ReadStamp reads them back by
        /// position 1 to 5, so the two must change together. Nulls are written as "".
        /// </summary>
        internal static void Stamp(Entity e, string id, string letter, string sheetId, string part, string sheetTags) {
            ResultBuffer rb = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LS_SECMARK"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, id ?? ""),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, letter ?? ""),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, sheetId ?? ""),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, part ?? ""),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, sheetTags ?? ""));
            XDataGuard.Set(e, rb, "section mark");
        }

        /// <summary>
        /// Returns null when there is no LS_SECMARK xdata or fewer than six values. Id comes from
        /// the entity, not from the xdata. Example: tags "SHT,SHEET2" split into two entries, and
        /// an empty string gives an empty array.
        /// </summary>
        internal static Read1 ReadStamp(Entity e) {
            ResultBuffer rb = null;
            try {
                rb = e.GetXDataForApplication("LS_SECMARK");
            } catch {
            }
            if (rb == null) {
                return null;
            }
            TypedValue[] values = rb.AsArray();
            if (values.Length < 6) {
                return null;
            }
            Read1 read = new Read1();
            read.Id = e.ObjectId;
            read.Mark = Convert.ToString(values[1].Value);
            read.Letter = Convert.ToString(values[2].Value);
            read.SheetId = Convert.ToString(values[3].Value);
            read.Part = Convert.ToString(values[4].Value);
            read.SheetTags = Convert.ToString(values[5].Value).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return read;
        }

        /// <summary>
        /// Read-only pass. For each stamp whose part is mark or section and that has sheet tags and
        /// a sheet id, wordsOf gives the expected text: null, an unknown sheet, skips the mark, and
        /// "" becomes an em dash. It returns, per insert, tag → new text for the sheet attributes
        /// whose text differs.
        /// </summary>
        private static Dictionary<ObjectId, Dictionary<string, string>> Stale(Database db, Transaction tr, Func<string, string> wordsOf) {
            Dictionary<ObjectId, Dictionary<string, string>> stale = new Dictionary<ObjectId, Dictionary<string, string>>();
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId btrId in bt) {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                if (!btr.IsLayout) {
                    continue;
                }
                foreach (ObjectId id in btr) {
                    if (id.ObjectClass == null || !id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(BlockReference)))) {
                        continue;
                    }
                    BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) {
                        continue;
                    }
                    Read1 stamp = ReadStamp(br);
                    if (stamp == null || (stamp.Part != "mark" && stamp.Part != "section")) {
                        continue;
                    }
                    if (stamp.SheetTags.Length == 0 || string.IsNullOrEmpty(stamp.SheetId)) {
                        continue;
                    }
                    string words = wordsOf(stamp.SheetId);
                    if (words == null) {
                        continue;
                    }
                    if (words.Length == 0) {
                        words = "—";
                    }
                    foreach (ObjectId attId in br.AttributeCollection) {
                        AttributeReference ar = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                        if (ar != null && stamp.SheetTags.Contains(ar.Tag, StringComparer.OrdinalIgnoreCase) && ar.TextString != words) {
                            Dictionary<string, string> changes;
                            if (!stale.TryGetValue(id, out changes)) {
                                stale[id] = changes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            }
                            changes[ar.Tag] = words;
                        }
                    }
                }
            }
            return stale;
        }

        /// <summary>
        /// Takes a snapshot of sheet words when called. With no project, every id maps to null, so
        /// Stale finds nothing. Sheets sharing an id use the first one. ctx stays null after an
        /// exception, and SheetWords then falls back to each sheet's Number.
        /// </summary>
        internal static Func<string, string> WordsOfNow() {
            Project project = Db.GetCurrentProject();
            if (project == null) {
                return id => null;
            }
            List<ProjectSheet> sheets = Db.GetSheets(project.Id);
            SheetSet.Ctx ctx = null;
            try {
                ctx = SheetSet.CtxFor(project, sheets, null);
            } catch (Exception ex) {
                Fault.Note("SectionMarkDraw.WordsOfNow", ex);
            }
            Dictionary<string, string> by = sheets
                .Where(s => !string.IsNullOrEmpty(s.Id))
                .GroupBy(s => s.Id)
                .ToDictionary(g => g.Key, g => SheetWords(g.First(), ctx), StringComparer.Ordinal);
            return id => {
                string words;
                if (!by.TryGetValue(id ?? "", out words)) {
                    return null;
                }
                return words;
            };
        }

        /// <summary>
        /// Rewrites the stale attributes inside CommandBridge's transaction and returns the number
        /// of marks changed; it returns 0 when doc is null or the bridge fails. said is a sorted
        /// set, so each line appears once in ordinal order.
        /// </summary>
        public static int Follow(Document doc, bool sayNothingWhenNone) {
            if (doc == null) {
                return 0;
            }
            Func<string, string> wordsOf = WordsOfNow();
            int n = 0;
            SortedSet<string> said = new SortedSet<string>(StringComparer.Ordinal);
            if (!CommandBridge.RunInDocument((Document d, Transaction tr) => {
                foreach (KeyValuePair<ObjectId, Dictionary<string, string>> kv in Stale(d.Database, tr, wordsOf)) {
                    BlockReference br = (BlockReference)tr.GetObject(kv.Key, OpenMode.ForRead);
                    Read1 stamp = ReadStamp(br);
                    foreach (ObjectId attId in br.AttributeCollection) {
                        AttributeReference ar = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                        string words;
                        if (ar != null && kv.Value.TryGetValue(ar.Tag, out words)) {
                            ar.UpgradeOpen();
                            ar.TextString = words;
                            try {
                                ar.AdjustAlignment(d.Database);
                            } catch {
                            }
                            if (stamp != null) {
                                said.Add(stamp.Letter + " now reads " + words);
                            }
                        }
                    }
                    // n counts marks, not attributes.
                    n++;
                }
            })) {
                return 0;
            }
            if (n > 0) {
                Say(doc.Editor, "Section marks follow their sheets: " + string.Join(" · ", said.ToArray()) + " (" + n.ToString() + " mark" + (n == 1 ? "" : "s") + ") · one Ctrl+Z puts them back.");
            } else if (!sayNothingWhenNone) {
                Say(doc.Editor, "Section marks: every mark in this drawing already reads its sheet's number.");
            }
            return n;
        }

        /// <summary>
        /// Stops early when no project is open, the suite is busy, a guard holds, the drawing is
        /// locked, read-only or unsaved, or writing is refused. The key joins the drawing path key,
        /// the identity hash of the Database object and a hash of every sheet's current words, so
        /// each drawing and sheet state is checked once per process; a renumbered sheet changes the
        /// key and triggers a new check.
        /// </summary>
        public static void OnSettle() {
            try {
                Project project = Db.GetCurrentProject();
                if (project == null) {
                    return;
                }
                if (Quiescence.Busy() || Quiescence.SuiteRunOn() || RedoGuard.Holds() || DrawingLock.LockedHere() || !ReadOnlyGate.MayWriteFront("section marks follow")) {
                    return;
                }
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null || doc.IsReadOnly) {
                    return;
                }
                string path = DrawingPath.Saved(doc.Name);
                if (string.IsNullOrEmpty(path)) {
                    return;
                }
                Func<string, string> wordsOf = WordsOfNow();
                List<ProjectSheet> sheets = Db.GetSheets(project.Id);
                string state = string.Join("|", sheets.Select(s => s.Id + "=" + wordsOf(s.Id)).ToArray());
                string key = (DrawingPath.Key(path) ?? path) + "#" + RuntimeHelpers.GetHashCode(doc.Database).ToString() + "|" + state.GetHashCode().ToString();
                lock (_tried) {
                    if (!_tried.Add(key)) {
                        return;
                    }
                }
                int staleCount;
                // Only a count is taken under the read lock; the writing is left to Follow, run as
                // LSSECTIONFOLLOW with sayNothingWhenNone set.
                using (UndoGroup.ReadLock(doc)) {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction()) {
                        staleCount = Stale(doc.Database, tr, wordsOf).Count;
                        tr.Commit();
                    }
                }
                if (staleCount == 0) {
                    return;
                }
                ActCommands.Run("LSSECTIONFOLLOW", () => {
                    Follow(Application.DocumentManager.MdiActiveDocument, true);
                });
            } catch (Exception ex) {
                Fault.Note("SectionMarkDraw.OnSettle", ex);
            }
        }

        /// <summary>
        /// Keys already tried by OnSettle; every access goes through lock(_tried).
        /// </summary>
        private static readonly HashSet<string> _tried = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Set is true only when Block is non-empty. Map holds tag → role, and Dyn holds the grip
        /// readings per look.
        /// </summary>
        public sealed class Office {
            public bool Set {
                get {
                    return Block.Length > 0;
                }
            }
            public string Block = "";
            public string From = "";
            public Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<CalloutLook> Dyn = new List<CalloutLook>();
        }

        /// <summary>
        /// Result of InsertOne. FellBack marks use of the suite's own block, ReadNow holds a fresh
        /// reading for Place to save, Note collects user messages and How feeds the action log.
        /// </summary>
        internal sealed class Made {
            public ObjectId Id;
            public bool FellBack;
            public CalloutLook ReadNow;
            public string Note = "";
            public string How = "";
        }

        /// <summary>
        /// Positional view of a stamp as ReadStamp builds it: Mark, Letter, SheetId, Part and
        /// SheetTags come from xdata values 1 to 5.
        /// </summary>
        internal sealed class Read1 {
            public ObjectId Id;
            public string Mark;
            public string Letter;
            public string SheetId;
            public string Part;
            public string[] SheetTags;
        }
    }
}
