using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Access
{
    /// <summary>
    /// LSACCRELAY — lay a ramp or a flight of steps again: the record's levels
    /// re-read from their picked labels where they came from one, the item's
    /// current values and the access profile fitted again, and the result laid
    /// as one undo. A label that cannot be read keeps its level and is said.
    /// </summary>
    public static class AccessRelay
    {
        /// <summary>
        /// The command name heads every message said here and is the key the drawing lock is asked
        /// with.
        /// </summary>
        private const string Cmd = "LSACCRELAY";

        /// <summary>
        /// The command: the pre-selection is asked first, else one entity is
        /// picked; whatever belongs to a ramp or a flight of steps is relaid.
        /// </summary>
        public static void Typed()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            Editor ed = doc.Editor;
            // A refused lock ends the command before any prompt, so nothing is picked or changed.
            if (DrawingLock.Refuse(Cmd))
                return;

            // the pre-selection first; when nothing in it belongs to a ramp
            // or a flight, fall to the entity pick below
            string found = "";
            // Any failure reading the pre-selection is taken as an empty one, so the command falls
            // to the pick rather than stopping.
            try
            {
                PromptSelectionResult sel = ed.SelectImplied();
                if (sel.Status == PromptStatus.OK && sel.Value != null)
                    found = FirstId(doc.Database, sel.Value.GetObjectIds());
            }
            catch { found = ""; }

            // An empty id means no pre-selected entity belonged to a ramp or a flight.
            if (found.Length == 0)
            {
                PromptEntityOptions opts = new PromptEntityOptions(
                    "\nPick a ramp or a flight of steps to lay again: ");
                PromptEntityResult pr = ed.GetEntity(opts);
                if (pr.Status != PromptStatus.OK)
                    return;
                found = FirstId(doc.Database, new ObjectId[] { pr.ObjectId });
                if (found.Length == 0)
                {
                    AccessPlace.Say(ed, Cmd, "that is not part of a ramp or a flight of steps.");
                    return;
                }
            }

            // clear the pre-selection so it is not picked up again
            try { ed.SetImpliedSelection(new ObjectId[0]); } catch { }
            Relay(doc, found);
        }

        /// <summary>
        /// The access id of the first of `ids` that belongs to a ramp or a
        /// flight of steps, or "". Opened ForRead: this is a question.
        /// </summary>
        private static string FirstId(Database db, IEnumerable<ObjectId> ids)
        {
            // Only read here; the commit ends the transaction without a write, whichever way the
            // loop leaves.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId oid in ids)
                {
                    // Null or erased ids are skipped, so a stale pre-selection does not throw.
                    if (oid.IsNull || oid.IsErased)
                        continue;
                    string aid = AccessDraw.IdOf(tr.GetObject(oid, OpenMode.ForRead));
                    if (aid.Length > 0)
                    {
                        tr.Commit();
                        return aid;
                    }
                }
                tr.Commit();
            }
            return "";
        }

        /// <summary>
        /// Every mirror row kept for an item's variant, in any drawing.
        /// </summary>
        public static List<Db.AccessMirrorRow> MirrorsOf(string itemId, string variantKey)
        {
            List<Db.AccessMirrorRow> list = new List<Db.AccessMirrorRow>();
            try
            {
                // Rows from every drawing are read; the filter by drawing is left to the callers.
                foreach (Db.AccessMirrorRow m in Db.AccessMirrors())
                {
                    if (m == null)
                        continue;
                    // A null item id matches only rows whose BlockId is "", while a null variant
                    // key on either side counts as "".
                    if (m.BlockId != (itemId ?? ""))
                        continue;
                    if ((m.VariantKey ?? "") != (variantKey ?? ""))
                        continue;
                    list.Add(m);
                }
            }
            catch (Exception ex) { Fault.Note("AccessRelay.MirrorsOf", ex); }
            // On a failure the rows gathered so far are returned, so a caller may see a partial
            // list.
            return list;
        }

        /// <summary>
        /// Drawings are matched by file name alone, ignoring case and folder, so two drawings of
        /// the same name in different folders count as one.
        /// </summary>
        private static bool InDrawing(Db.AccessMirrorRow m, Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            return doc != null && string.Equals(m.Drawing ?? "",
                System.IO.Path.GetFileName(doc.Name), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>How many of a variant's landings are IN the open drawing.</summary>
        public static int CountInFront(string itemId, string variantKey)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            int n = 0;
            foreach (Db.AccessMirrorRow m in MirrorsOf(itemId, variantKey))
                if (InDrawing(m, doc)) n++;
            return n;
        }

        /// <summary>The landings of a variant held in OTHER drawings — drawing → count.</summary>
        public static Dictionary<string, int> ElsewhereOf(string itemId, string variantKey)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Dictionary<string, int> d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (Db.AccessMirrorRow m in MirrorsOf(itemId, variantKey))
            {
                // Rows with no drawing name are not counted anywhere.
                if (InDrawing(m, doc) || string.IsNullOrEmpty(m.Drawing))
                    continue;
                int prev;
                d.TryGetValue(m.Drawing, out prev);
                d[m.Drawing] = prev + 1;
            }
            return d;
        }

        /// <summary>
        /// Every landing of the variant IN the open drawing, relaid one by
        /// one. A landing that no longer fits is said by the relay itself; a
        /// failure is noted and the next one goes on. Returns how many landed.
        /// </summary>
        public static int RelayVariantInline(string itemId, string variantKey)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return 0;
            int n = 0;
            foreach (Db.AccessMirrorRow m in MirrorsOf(itemId, variantKey))
            {
                if (!InDrawing(m, doc))
                    continue;
                // A throw on one landing is noted and the loop goes on, so one bad landing does
                // not stop the rest of the variant.
                try { if (Relay(doc, m.Id)) n++; }
                catch (Exception ex) { Fault.Note("AccessRelay.RelayVariantInline — " + m.Name, ex); }
            }
            return n;
        }

        /// <summary>
        /// The relay itself — the record read fresh, the levels read again
        /// where a picked label carries them, the item's values and the
        /// profile fitted, then the landing laid. On refusal nothing of the
        /// landing has changed — every fit is done before the first write.
        /// Returns true when it was laid.
        /// </summary>
        public static bool Relay(
            Autodesk.AutoCAD.ApplicationServices.Document doc, string id)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // With no short unit name the messages fall back to "mm".
            string unit = ThumbnailService.UnitShortOf(db) ?? "mm";
            double mmPerU = ThumbnailService.MmPerUnitOf(db);
            Func<double, string> len = (v => AccessPlace.Len(v, mmPerU, unit));

            AccessRecord rec;
            // The record is read in its own transaction and committed before any prompt or fit, so
            // no transaction is held open while labels are probed.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                rec = AccessDraw.Read(db, tr, id);
                tr.Commit();
            }
            if (rec == null)
            {
                AccessPlace.Say(ed, Cmd, "it has no record in this drawing — nothing changed.");
                return false;
            }

            // both levels re-read where a picked label carries one. A label
            // that cannot be read (gone, or off the screen) keeps its level
            // and is said.
            double za = rec.ZA;
            double zb = rec.ZB;
            List<string> said = new List<string>();
            // On a swapped record the first level belongs to the high end's click, so the message
            // names it that way.
            za = Again(doc, rec.A, rec.FromA, za, mmPerU, unit,
                 rec.Swapped ? "the high end's first click" : "the low end", said);
            zb = Again(doc, rec.B, rec.FromB, zb, mmPerU, unit, "the high end", said);

            // the item the landing was laid from must still be on the project
            AccessPlace.Item it = null;
            // A record with no item id is relaid on the profile alone, and its values are cleared
            // without refilling them.
            if (!string.IsNullOrEmpty(rec.BlockId))
            {
                it = AccessPlace.ItemOf(rec.BlockId, rec.VariantKey);
                if (it == null)
                {
                    AccessPlace.Say(ed,
                        Cmd,
                        rec.Name + "'s item (" + rec.ItemName + ") is no longer on this project — nothing changed.");
                    return false;
                }
            }
            string key;
            AccessNumbers n = AccessProfile.Resolve(out key);

            // The trial is a copy made through JSON, so a refusal at any fit below leaves rec, and
            // the drawing, untouched.
            AccessRecord trial = AccessRecord.FromJson(rec.ToJson());
            // The levels are ordered low then high whichever label was higher. For example, labels
            // reading 1200 and 800 give ZA 800 and ZB 1200.
            trial.ZA = Math.Min(za, zb);
            trial.ZB = Math.Max(zb, za);
            trial.Vals.Clear();
            if (it != null)
                foreach (KeyValuePair<string, string> kv in it.Vals)
                    trial.Vals[kv.Key] = kv.Value;
            trial.Snapshot(n);
            // The rise is always positive after the ordering; for 800 and 1200 it is 400.
            trial.RiseMm = Math.Abs(trial.ZB - trial.ZA);

            AccessDraw.Plan geo;
            string headline;
            if (trial.Kind == "ramp")
            {
                string why;
                RampFit fit = AccessShapes.Ramp(trial, n, len, out why);
                if (fit == null)
                {
                    AccessPlace.Say(ed,
                        Cmd,
                        rec.Name + " no longer fits as laid: " + why + " — nothing changed (LSRAMP lays a new one).");
                    return false;
                }
                trial.WalkMm = fit.WalkMm;
                trial.AreaMm2 = fit.AreaMm2;
                trial.RailsMm = fit.RailsMm;
                trial.Flights = fit.Flights;
                trial.Words = fit.Words;
                geo = AccessDraw.Plan.From(fit, trial.A, trial.B);
                // The spaces are taken out of the length, so a rise shown as "400 mm" reads "400mm
                // UP" on the label.
                RampPlacer.Label(geo, trial.Name + "  " + RampEngine.Slope(fit.N) + "  "
                                      + len(trial.RiseMm).Replace(" ", "") + " UP");
                headline = fit.Words;
            }
            else
            {
                StepsFit fit = AccessShapes.Steps(trial, n, len);
                // A fit that exists but does not fit is refused the same as no fit at all.
                if (fit == null || !fit.Fits)
                {
                    AccessPlace.Say(ed,
                        Cmd,
                        rec.Name + " no longer fits as laid: "
                        + (fit == null ? "no record" : fit.Why)
                        + " — nothing changed.");
                    return false;
                }
                trial.WalkMm = fit.LengthMm;
                trial.AreaMm2 = fit.AreaMm2;
                trial.RailsMm = fit.RailsMm;
                trial.Flights = fit.FlightRisers.Count;
                trial.Risers = fit.Risers;
                trial.RiserMm = fit.RiserMm;
                trial.GoingMm = fit.GoingMm;
                trial.Words = fit.Words;
                geo = AccessDraw.Plan.From(fit, trial.A, trial.B);
                RampPlacer.Label(geo, trial.Name + "  " + fit.Risers + " x "
                                      + fit.RiserMm.ToString("0.#", CultureInfo.InvariantCulture) + "  UP");
                headline = fit.Words;
            }

            List<string> moved;
            // Every fit is done before this point, so this is the first write; when it is refused
            // the message says nothing was kept.
            if (!AccessDraw.Lay(doc, trial, geo, it, mmPerU, trial.Elev, Cmd, out moved))
            {
                AccessPlace.Say(ed,
                    Cmd,
                    rec.Name + " was not laid again — the drawing refused the change (nothing was kept).");
                return false;
            }
            AccessPlace.Say(ed,
                Cmd,
                rec.Name + " laid again: " + headline + " · levels "
                + AccessPlace.Lv(trial.ZA, mmPerU, unit) + " -> "
                + AccessPlace.Lv(trial.ZB, mmPerU, unit) + " · one Ctrl+Z.");
            // The label messages come after the headline, so the result is said first and then the
            // levels that moved.
            foreach (string s in said)
                AccessPlace.Say(ed, Cmd, s);
            foreach (string s in moved)
                AccessPlace.Say(ed, Cmd, s);
            return true;
        }

        private static double Again(Autodesk.AutoCAD.ApplicationServices.Document doc,
            LayPt at, string from, double was, double mmPerU, string unit, string which,
            List<string> said)
        {
            // Only levels taken from a label are re-read; a typed or clicked level is returned as
            // it was.
            if (from != "label")
                return was;
            Database db = doc.Database;
            double sc = 1.0;
            try { sc = Ink.FactorOf(db); } catch { sc = 1.0; }
            // The search radius is the larger of 5 scaled units and 300 mm. For example, at 1 mm
            // per unit and a scale of 1 it is max(5, 300) = 300 units.
            double radius = Math.Max(5.0 * (sc > 0.0 ? sc : 1.0), 300.0 / mmPerU);
            string text;
            double level;
            using (Transaction rd = db.TransactionManager.StartTransaction())
            {
                // The label point is stored in mm and turned into drawing units; Z is set to 0 for
                // the search.
                level = Walkways.WalkwayEdit.LabelAt(db, rd, doc.Editor,
                    new Autodesk.AutoCAD.Geometry.Point3d(at.X / mmPerU, at.Y / mmPerU, 0),
                    radius, mmPerU, out text);
                rd.Commit();
            }
            // NaN stands for a label that could not be read; the old level is kept and the reason
            // goes into the message list.
            if (double.IsNaN(level))
            {
                said.Add("the label at " + which + " was not read (gone, or off the screen: a label is read where it shows) — its level "
                         + AccessPlace.Lv(was, mmPerU, unit) + " is kept.");
                return was;
            }
            // Changes of 0.5 or less are not reported, but the new level is still returned.
            if (Math.Abs(level - was) > 0.5)
                said.Add(which + ": " + AccessPlace.Lv(was, mmPerU, unit) + " -> "
                         + AccessPlace.Lv(level, mmPerU, unit) + " (the label \"" + text + "\").");
            return level;
        }
    }
}
