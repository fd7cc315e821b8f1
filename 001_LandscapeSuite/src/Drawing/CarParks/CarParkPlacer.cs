/*
 * Runs the LSCARPARK command, which either lays a new car park inside a picked closed polyline or
 * reopens the window of one already drawn. Points come in as drawing units and are multiplied by
 * mmPerU into millimetres. They go into a CarParkSpec, which is enriched with zone, strip and
 * island-crown data from the job's types and the resolved profile, and then handed to
 * CarParkWindow. Nothing is drawn until the window's Lay fires. Lay routes to LayNew, which draws
 * through Place, or to LayAgain, which replaces the record. Report and Len turn the millimetre
 * results back into the drawing's unit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Walkways;
using LandscapeSuite.UI;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>
    /// LSCARPARK — a car park laid to the code profile's numbers inside a site outline,
    /// chosen in the Car Park window and drawn when that window lays it.
    /// </summary>
    public static class CarParkPlacer
    {
        /// <summary>
        /// Invariant culture keeps report numbers written with a '.' decimal whatever the user's
        /// locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The command entry. Each prompt cancelled, or each refusal, returns before anything is
        /// drawn. The only lasting effect here is the window, whose Lay callback does the drawing
        /// later.
        /// </summary>
        public static void Typed()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            // These two registrations run before the lock check, so they take place even when the
            // drawing refuses the command.
            CarParkGrips.Ensure();
            CarParkContextMenu.Ensure();
            if (DrawingLock.Refuse("LSCARPARK")) return;

            string unit = ThumbnailService.UnitShortOf(db);
            if (unit == null) { Say(ed, "this drawing has no unit, and neither does the project — a car park cannot be laid at true size in an unknown unit. Set the project's unit in Project Info ▸ How It Is Drawn, or its own in Drawings ▸ this drawing ▸ Set Up Once ▸ Unit."); return; }
            // Every point read below is multiplied by this factor, so the spec is always in
            // millimetres whatever the drawing's unit.
            double mmPerU = ThumbnailService.MmPerUnitOf(db);

            // A car park's balloon went to this command, so reopen that one's window.
            // Else the pickfirst set or a pick decide.
            var pending = CarParkContextMenu.TakePending(doc, "open");
            // A pending balloon request wins over the pickfirst set. ExistingPicked returns ""
            // rather than null when nothing matched, and IsNullOrEmpty covers both cases.
            string id = pending != null ? pending.CarParkId : ExistingPicked(doc);
            if (!string.IsNullOrEmpty(id)) { OpenExisting(doc, id, unit, mmPerU); return; }

            var outlineId = PickOutline(ed);
            if (outlineId.IsNull) return;

            List<LayPt> pts; string why;
            CarParkIslandBlock.Rounded archs;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The 'as' cast leaves pl null for a non-polyline, and ReadOutline then reports
                // that through 'why' instead of throwing.
                var pl = tr.GetObject(outlineId, OpenMode.ForRead) as Polyline;
                pts = ReadOutline(pl, mmPerU, out why);
                // ReadArcs reruns ReadOutline's checks, so archs is null exactly when pts is null.
                archs = ReadArcs(pl, mmPerU);
                tr.Commit();
            }
            if (pts == null) { Say(ed, why); return; }

            LayPt? a = ClickOnOutline(db, ed, outlineId, mmPerU, "\nClick one side of the entry, on the outline: ", null);
            if (a == null) return;
            // The first entry point is passed as 'from' and becomes the base point of this
            // prompt's rubber band.
            LayPt? b = ClickOnOutline(db, ed, outlineId, mmPerU, "\nClick the other side of the entry: ", a);
            if (b == null) return;

            LayPt? door = null;
            var po = new PromptPointOptions("\nClick the building's door (Enter for none): ") { AllowNone = true };
            var pr = ed.GetPoint(po);
            if (pr.Status == PromptStatus.Cancel) return;
            // Enter gives status None, which leaves door null and carries on. Only Cancel ends the
            // command.
            if (pr.Status == PromptStatus.OK)
            {
                // The picked point is in the current UCS, so it is moved to WCS before scaling to
                // millimetres, as the entry clicks are.
                var p = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                door = new LayPt(p.X * mmPerU, p.Y * mmPerU);
            }

            var profile = CarParkProfile.Resolve(out string profileWhy);
            var spec = new CarParkSpec { Site = pts, SiteArcs = archs, EntryA = a.Value, EntryB = b.Value, Door = door };
            // Each enrichment step has its own try, so one failing is noted and the window still
            // opens with whatever the spec holds.
            try { CarParkType.ZoneInto(spec, CarParkTypes.ForJob()); }
            catch (Exception ex) { Fault.Note("the accessible type's side zone was not read", ex); }
            try
            {
                WalkwayTypes.ForJob();
                CarParkType.StripInto(spec, CarParkTypes.ForJob(), profile);
            }
            catch (Exception ex) { Fault.Note("the strips' path inside was not read", ex); }
            // The island type's crown; the profile's 'crown' stands in where no island
            // type matches.
            try
            {
                // The first island type whose Fill matches the spec's island kind is used. When
                // none matches, isl stays null and CrownMm falls back to the profile's value.
                CarParkType isl = null;
                foreach (var ct in CarParkTypes.ForJob())
                    if (ct.IsIsland && ct.Fill == spec.IslandKind) { isl = ct; break; }
                spec.IslandCrownMm = CarParkTypes.CrownMm(isl, profile["crown"]);
            }
            catch (Exception ex) { Fault.Note("CarParkPlacer - the island type's crown was not read; the profile's stands in", ex); }

            // The lay callback captures outlineId, so a new car park is always drawn against the
            // outline picked in this run.
            Open(doc, spec, profile, profileWhy, unit, mmPerU, null, null,
                (res, edits) => LayNew(doc, outlineId, res, edits, profileWhy));
            Say(ed, "the Car Park window is open — choose, then Lay the Car Park (nothing is drawn before that).");
        }

        // The CarParkWindow, with the records' round trip wired in: its Lay takes the
        // window (and any inspector changes riding it) to the right job — a new car
        // park, or a rebuild of the one the window took apart.
        static void Open(Document doc, CarParkSpec spec, CarParkProfile profile,
                         string profileWhy, string unit, double mmPerU,
                         CarParkRecord rec, CarParkEdits edits,
                         Action<CarParkResult, CarParkEdits> lay)
        {
            // LayIt is run through ActCommands.Run under the LSCARPARK name, so the drawing work
            // happens as a command rather than directly from the window's event.
            new CarParkWindow(spec, profile, profileWhy, unit, mmPerU, rec, edits)
            {
                LayIt = (res, ed2) => ActCommands.Run("LSCARPARK", () =>
                {
                    var now = AcApp.DocumentManager.MdiActiveDocument;
                    // The callback captures doc, along with the outline or record in it. If
                    // another drawing has become active since the window opened, laying is refused
                    // rather than writing into the wrong database.
                    if (now != doc)
                    {
                        var n = AcApp.DocumentManager.MdiActiveDocument;
                        // The message goes to the editor of the drawing now active, because that
                        // is where the user pressed Lay.
                        if (n != null) Say(n.Editor,
                            "the Car Park window belongs to " + System.IO.Path.GetFileName(doc.Name)
                            + " — switch back to it and press Lay the Car Park again.");
                        return;
                    }
                    lay(res, ed2);
                })
            }.Show();
        }

        /// <summary>
        /// Runs when a new car park's window lays it. Time may have passed while the window was
        /// open, so the outline is checked again for being erased before drawing.
        /// </summary>
        static void LayNew(Document doc, ObjectId outlineId, CarParkResult res, CarParkEdits edits, string profileWhy)
        {
            var ed = doc.Editor; var db = doc.Database;
            if (outlineId.IsNull || outlineId.IsErased) { Say(ed, "the site outline is gone from the drawing — nothing laid."); return; }
            double mmPerU = ThumbnailService.MmPerUnitOf(db);
            // The "mm" fallback only affects how the report is worded. The geometry already comes
            // from res in millimetres.
            string unit = ThumbnailService.UnitShortOf(db) ?? "mm";
            string id = Place(doc, outlineId, res, mmPerU, out string name, edits);
            // A null id means Place failed, so there is no report and no mirror.
            if (id == null) return;
            foreach (var line in Report(res, name, mmPerU, unit, profileWhy)) Say(ed, line);
            CarParkRelay.Mirror(doc, id, res);
        }

        /// <summary>Draw a laid result for a boundary — the shared path.</summary>
        public static string Place(Document doc, ObjectId outlineId, CarParkResult res, double mmPerU, out string name)
            => Place(doc, outlineId, res, mmPerU, out name, null);
        /// <summary>
        /// DrawNew runs inside CommandBridge.RunInDocument, and its id and name come out through
        /// the captured locals.
        /// </summary>
        public static string Place(Document doc, ObjectId outlineId, CarParkResult res, double mmPerU, out string name, CarParkEdits edits)
        {
            string id = null; string nm = "";
            bool ok = CommandBridge.RunInDocument((d, tr) =>
            {
                var outline = (Polyline)tr.GetObject(outlineId, OpenMode.ForRead);
                id = CarParkRelay.DrawNew(d.Database, tr, outline, res, edits, mmPerU, out nm);
            });
            // name is set even on failure, to whatever DrawNew left (possibly ""), but the id is
            // returned only when RunInDocument reports success.
            name = nm;
            return ok ? id : null;
        }

        // ------- Work out who was meant ------------------------------------------

        static string ExistingPicked(Document doc)
        {
            // Returns the car park id of the first pickfirst entity that CarParkRelay.IdOf
            // recognises (a non-empty id). Any exception is noted, and "" is returned.
            try
            {
                var sel = doc.Editor.SelectImplied();
                if (sel.Status != PromptStatus.OK || sel.Value == null || sel.Value.Count == 0) return "";
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (var id in sel.Value.GetObjectIds())
                    {
                        var ent = tr.GetObject(id, OpenMode.ForRead);
                        string cid = CarParkRelay.IdOf(ent);
                        // The pickfirst set is cleared once an id is found, so the selection does
                        // not carry into the next command.
                        if (cid.Length > 0) { tr.Commit(); doc.Editor.SetImpliedSelection(new ObjectId[0]); return cid; }
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("CarParkPlacer — the pickfirst set was not read", ex); }
            return "";
        }

        /// <summary>The window of the record the balloon named, on the active drawing.</summary>
        public static void OpenWindowFor(string id)
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null || string.IsNullOrEmpty(id)) return;
            double mmPerU = ThumbnailService.MmPerUnitOf(doc.Database);
            // The negated test also catches NaN, not only zero or negative values. The drawing
            // factor then becomes 1 and the unit "mm". Unlike Typed, a drawing with no unit is not
            // refused here.
            if (!(mmPerU > 0)) mmPerU = 1;
            OpenExisting(doc, id, ThumbnailService.UnitShortOf(doc.Database) ?? "mm", mmPerU);
        }

        /// <summary>
        /// Reads the record, its edits, its frame polyline and that frame's outline and arcs in one
        /// transaction. It then opens the window bound to LayAgain for that id.
        /// </summary>
        static void OpenExisting(Document doc, string id, string unit, double mmPerU)
        {
            var db = doc.Database; var ed = doc.Editor;
            CarParkRecord rec = null; CarParkEdits edits = null;
            List<LayPt> site = null; string why = "";
            CarParkIslandBlock.Rounded archs = null;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                rec = CarParkRecord.Read(db, tr, id);
                if (rec != null)
                {
                    // A record with no stored edits gets an empty set carrying its id, so LayAgain
                    // always has an edits object to compare.
                    edits = CarParkRelay.ReadEdits(db, tr, id) ?? new CarParkEdits { Id = id };
                    var pl = CarParkRelay.FrameOf(db, tr, rec);
                    // When the frame is gone, site stays null and why stays "". The message below
                    // then says the frame is gone instead of quoting a reason.
                    site = pl == null ? null : ReadOutline(pl, mmPerU, out why);
                    archs = pl == null ? null : ReadArcs(pl, mmPerU);
                }
                tr.Commit();
            }
            if (rec == null) { Say(ed, "this car park has no record in this drawing."); return; }
            if (site == null) { Say(ed, rec.Name + "'s frame cannot be read" + (why.Length > 0 ? ": " + why : " — it is gone from the drawing.")); return; }

            // The window works on a copy, so the record's own spec is left as read until LayAgain
            // replaces it.
            var spec0 = rec.Spec.Copy();
            try { CarParkType.ZoneInto(spec0, CarParkTypes.ForJob()); }
            catch (Exception ex) { Fault.Note("the accessible type's side zone was not read", ex); }
            // The site comes from the frame as it is now, so an edited frame is laid to its
            // current shape rather than the stored one.
            spec0.Site = site;
            if (archs != null) spec0.SiteArcs = archs;
            // MoveEntry is given the midpoint of the stored entry sides. For example, A(0,0) and
            // B(6000,0) give (3000,0).
            CarParkLive.MoveEntry(spec0, (spec0.EntryA + spec0.EntryB) * 0.5);
            // The layout it was drawn as, not one try-everything thinks best — opening a
            // window does not rearrange the job.
            spec0.Force = rec.Layout;
            CarParkProfile profile = CarParkProfile.Resolve(out string profileWhy);
            try
            {
                WalkwayTypes.ForJob();
                CarParkType.StripInto(spec0, CarParkTypes.ForJob(), profile);
            }
            catch (Exception ex) { Fault.Note("the strips' path inside was not read", ex); }
            // LayAgain captures the record and edits as read here, so any later change to the
            // stored record is not seen by this window.
            Open(doc, spec0, profile, profileWhy, unit, mmPerU, rec, edits,
                (res, e2) => LayAgain(doc, id, rec, edits, res, e2));
            Say(ed, rec.Name + "'s window is open — Lay the Car Park Again replaces it (one Ctrl+Z).");
        }

        // The layout as the window put it, and the inspector's changes with it. The
        // latter riding along are the whole point — one Enter that changed both the
        // geometry and a per-bay type must not take them apart.
        static void LayAgain(Document doc, string id, CarParkRecord rec, CarParkEdits old, CarParkResult res, CarParkEdits fromWindow)
        {
            bool currentProfile = res.Kept != null && res.Kept.Name == rec.Layout;
            var change = new CarParkChange();
            var said = new List<string>();
            if (currentProfile)
            {
                var laid = res.Spec;
                change.Spec = sp =>
                {
                    // Only these settings are carried from the window. Fields not named here, such
                    // as Site and the entry points, stay as sp already holds them.
                    sp.Angle = laid.Angle; sp.IslandsEvery = laid.IslandsEvery;
                    sp.IslandKind = laid.IslandKind; sp.Accessible = laid.Accessible;
                    sp.Ev = laid.Ev; sp.Family = laid.Family; sp.Door = laid.Door;
                    sp.Force = laid.Force; sp.LoneIsland = laid.LoneIsland;
                };
                // The tree overrides ride from the window; bay type edits persist as
                // the record's, untouched.
                change.Edits = e =>
                {
                    // Only the tree id, name and crown are taken from the window, so bay types and
                    // cuts already on e stay as they are.
                    e.TreeId = fromWindow.TreeId; e.TreeName = fromWindow.TreeName;
                    e.CrownMm = fromWindow.CrownMm;
                };
                change.CurrentProfile = true;
            }
            else
            {
                change.Laid = res; change.LaidEdits = fromWindow;
                // With 3 bay types and 1 cut on the old layout, lost is 4, which gives "4 changes
                // made on …". With one, the plural "s" is dropped.
                int lost = (old == null ? 0 : old.BayTypes.Count) +
                           (old == null ? 0 : old.Cuts.Count);
                if (lost > 0) said.Add(lost + " change" + (lost == 1 ? "" : "s")
                    + " made on " + rec.Layout + " (bay types, pulled-in row ends) "
                    + "belonged to that way — " + res.Kept.Name + " is laid without them.");
            }
            var ed = doc.Editor; var db = doc.Database;
            CarParkRelayed re = null;
            bool ok = CommandBridge.RunInDocument((d, tr) =>
            {
                // Replace may add its own lines to 'said', and those are printed by the report
                // that follows.
                re = CarParkRelay.Replace(d.Database, tr, id, change, said);
            });
            // The report is printed whether or not the run succeeded, while mirroring happens only
            // when both the bridge and Replace report success.
            CarParkRelay.Report(ed, re, said, "laid again from its window",
                ThumbnailService.MmPerUnitOf(db), ThumbnailService.UnitShortOf(db));
            if (ok && re != null && re.Ok) CarParkRelay.Mirror(doc, id, re.Result);
        }

        // ------- The report --------------------------------------------------------

        /// <summary>Lines to print — counted in the drawing's own unit.</summary>
        public static List<string> Report(CarParkResult res, string name, double mmPerU,
                                          string unit, string profileWhy)
        {
            // The first line sums the kept layout. With Acc 2, Ev 0 and Fam 1, classes becomes " ·
            // 2 Accessible · 1 Family". A Margin of 3 over a runner-up prints "(+3 over …)".
            var r = new List<string>();
            var lay = res.Kept; var c = lay.C; var p = res.Profile;
            string classes = c.Acc > 0 ? " · " + c.Acc + " Accessible" : "";
            classes += c.Ev > 0 ? " · " + c.Ev + " EV" : "";
            classes += c.Fam > 0 ? " · " + c.Fam + " Family" : "";
            r.Add(name + " · " + c.All + " bays" + classes + " · " + c.Islands + " island" + (c.Islands == 1 ? "" : "s")
                + " · " + res.Tried + " layouts tried, " + lay.Name + " kept"
                + (string.IsNullOrEmpty(res.RunnerUp) ? "" : " (" + (res.Margin >= 0 ? "+" : "") + res.Margin + " over " + res.RunnerUp + ")"));
            // The aisle a bay of the kept angle stands off.
            var geo = BayGeo.Of(p, lay.Angle);
            // BayW is printed without a unit, so "2500 × 5000 mm" reads as one dimension. Angles
            // of 90 or more are called two-way aisles, and smaller ones one-way.
            r.Add("Bays " + Len(p.BayW, mmPerU, unit, false) + " × " + Len(p.BayL, mmPerU, unit)
                + ", aisles " + Len(geo.A, mmPerU, unit) + (lay.Angle >= 90 ? " two-way" : " one-way")
                + " · " + lay.Way + " · Code Profile " + p.Name
                + (string.IsNullOrEmpty(profileWhy) ? "" : " (" + profileWhy + ")"));
            // The shortfall line appears only when fewer accessible bays were placed than the
            // profile asks for.
            if (lay.AccPlaced < lay.AccNeed)
                r.Add("Accessible: " + lay.AccPlaced + " laid of the " + lay.AccNeed + " the profile asks (" + Pct(p["acc_share"]) + ") — no row had room for more.");
            if (lay.C.Turn > 0)
                r.Add(lay.C.Turn + " bay" + (lay.C.Turn == 1 ? "" : "s") + " kept clear as turning heads at " + lay.C.DeadEnds + " dead end" + (lay.C.DeadEnds == 1 ? "" : "s") + ".");
            int widened = 0; var tightWords = new List<string>();
            foreach (var bd in lay.Bends)
            {
                if (bd.Widened) widened++;
                // Tight bends are worded by CarParkAisles.Words, with lengths passed unitless
                // through Len.
                if (bd.Tight) tightWords.Add(CarParkAisles.Words(bd, v => Len(v, mmPerU, unit, false)));
            }
            if (lay.Bends.Count > 0)
                r.Add(lay.Bends.Count + " aisle bend" + (lay.Bends.Count == 1 ? "" : "s") + ": "
                    + widened + " widened, every inner edge rounded at R "
                    + Len(p["bend_r_in"], mmPerU, unit)
                    + (tightWords.Count > 0 ? " where the site gives the room — too tight: " + string.Join("; ", tightWords) + "." : "."));
            // At most 24 skipped bays are listed. With 30 skips, 24 lines print, and the 25th pass
            // adds "… and 6 more" and stops.
            int shown = 0;
            foreach (var sk in lay.Skips)
            {
                if (shown++ >= 24) { r.Add("… and " + (lay.Skips.Count - 24) + " more bays not drawn on the bends."); break; }
                r.Add("Bay " + sk.BayNo + " not drawn: " + Len(sk.InsideMm, mmPerU, unit) + " at the inside of the bend (" + Len(p.BayW, mmPerU, unit) + " is the least, " + Len(p.BayWMax, mmPerU, unit) + " the most a fanned bay may open) — its room is an island.");
            }
            // A negative Shade leaves the shade line out. The empty-beds note is added only when
            // no plants are laid.
            if (lay.Shade >= 0) r.Add("Shade at maturity: " + Pct(lay.Shade) + " of the paving (the profile asks " + Pct(p["shade_share"]) + ")"
                + (lay.Plants.Count == 0 ? " — nothing is planted yet: the islands are empty beds; plant them and Project Health reads the shade from what is planted" : "")
                + " · line paint " + Len(lay.C.LineMm, mmPerU, unit) + ".");
            // Every way of entry, counted.
            var shares = new List<string>();
            // At most eight ways are listed, and a trailing "…" marks more. A way that failed
            // shows its reason after a dash instead of a bay count.
            foreach (var w in res.Ways.Take(8))
                shares.Add(w.Name + " " + (w.Ok ? w.Bays.ToString(Inv) : "— " + w.Why));
            r.Add("Every way, counted: " + string.Join(" · ", shares) + (res.Ways.Count > 8 ? " · …" : "") + ".");
            return r;
        }

        /// <summary>
        /// The fraction is turned into a whole percent with Math.Round's default to-even rounding.
        /// For example, 0.125 gives 12.5, which rounds to "12 %".
        /// </summary>
        static string Pct(double v) => Math.Round(v * 100).ToString(Inv) + " %";

        public static string Len(double mm, double mmPerU, string unit, bool withUnit = true)
        {
            // A non-positive factor counts as 1. Decimals follow the unit: none for mm, one for
            // cm, two for any other. For example, 2500 mm with a factor of 1000 and unit "m" gives
            // "2.50 m".
            double v = mm / (mmPerU <= 0 ? 1 : mmPerU);
            string n = unit == "mm" ? "0" : (unit == "cm" ? "0.0" : "0.00");
            return v.ToString(n, Inv) + (withUnit ? " " + unit : "");
        }

        // ------- Clicks ------------------------------------------------------------

        static ObjectId PickOutline(Editor ed)
        {
            // Pickfirst first: a single polyline selected before LSCARPARK ran is the
            // answer — no nag.
            var implied = ed.SelectImplied();
            // Exactly one pickfirst entity is needed. The set is cleared before the class test, so
            // a wrong pick still leaves an empty selection before the prompt.
            if (implied.Status == PromptStatus.OK && implied.Value != null && implied.Value.Count == 1)
            {
                var io = implied.Value.GetObjectIds()[0];
                ed.SetImpliedSelection(new ObjectId[0]);
                // Only a lightweight polyline is taken from pickfirst. Closedness is checked later
                // by ReadOutline, not here.
                if (io.ObjectClass.DxfName == "LWPOLYLINE") return io;
            }
            var opts = new PromptEntityOptions("\nSelect the car park's site outline (one closed polyline): ");
            opts.SetRejectMessage("\nThat is not a polyline — the outline is one closed polyline.");
            // The 'true' means an exact class match, so only Polyline entities are accepted at the
            // prompt.
            opts.AddAllowedClass(typeof(Polyline), true);
            var res = ed.GetEntity(opts);
            if (res.Status != PromptStatus.OK) return ObjectId.Null;
            return res.ObjectId;
        }

        /// <summary>
        /// Returns the point on the outline nearest the click, in millimetres, or null on any
        /// status but OK.
        /// </summary>
        static LayPt? ClickOnOutline(Database db, Editor ed, ObjectId outlineId, double mmPerU, string prompt, LayPt? from)
        {
            var opts = new PromptPointOptions(prompt);
            if (from != null)
            {
                opts.UseBasePoint = true;
                // 'from' is in millimetres, so it is divided back into drawing units before it
                // becomes the base point.
                var base3 = new Autodesk.AutoCAD.Geometry.Point3d(from.Value.X / mmPerU, from.Value.Y / mmPerU, 0);
                // The base is a WCS point; the prompt wants it in the current UCS.
                opts.BasePoint = base3.TransformBy(ed.CurrentUserCoordinateSystem.Inverse());
            }
            var res = ed.GetPoint(opts);
            if (res.Status != PromptStatus.OK) return null;
            var p = res.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // The click lands on the outline's nearest point.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var pl = (Polyline)tr.GetObject(outlineId, OpenMode.ForRead);
                // The pick is projected at the outline's elevation along Z. With 'extend' false,
                // the result stays on the outline's own segments.
                var cp = pl.GetClosestPointTo(new Autodesk.AutoCAD.Geometry.Point3d(p.X, p.Y, pl.Elevation), Autodesk.AutoCAD.Geometry.Vector3d.ZAxis, false);
                tr.Commit();
                return new LayPt(cp.X * mmPerU, cp.Y * mmPerU);
            }
        }

        // ------- Reading the outline -------------------------------------------------

        /// <summary>The boundary's corners and their bulges, read as the boundary is
        /// drawn, in millimetres.</summary>
        public static CarParkIslandBlock.Rounded ReadArcs(Polyline pl, double mmPerU)
        {
            // Refusing whatever ReadOutline refuses keeps arcs and points coming from the same
            // accepted outlines.
            if (pl == null || ReadOutline(pl, mmPerU, out _) == null) return null;
            // Every corner once, with the bulge that leaves it.
            int nn = pl.NumberOfVertices;
            // A last vertex lying on the first is a closing duplicate, so it is dropped and each
            // corner appears once.
            if (nn > 2 && pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(nn - 1)) < 1e-9) nn--;
            // A polyline whose normal points down has its bulges negated, so arc direction is read
            // as seen from above.
            double normal = pl.Normal.Z < 0 ? -1 : 1;
            var cr = new CarParkIslandBlock.Rounded();
            for (int i = 0; i < nn; i++)
            {
                var a = pl.GetPoint3dAt(i);
                cr.Pts.Add(new LayPt(a.X * mmPerU, a.Y * mmPerU));
                cr.Bulges.Add(pl.GetBulgeAt(i) * normal);
            }
            return cr;
        }

        /// <summary>Outline vertices in millimetres. A rounded corner is its arc spelled
        /// in straights.</summary>
        public static List<LayPt> ReadOutline(Polyline pl, double mmPerU, out string why)
        {
            why = "";
            if (pl == null) { why = "the outline is not a polyline."; return null; }
            // The normal must be ±Z within 1e-6. A tilted outline is refused.
            if (Math.Abs(Math.Abs(pl.Normal.Z) - 1) > 1e-6) { why = "the outline is not flat in the World plane — draw it in plan."; return null; }
            int n = pl.NumberOfVertices;
            // A last vertex within 1e-9 of the first counts as closing even when the Closed flag
            // is off.
            bool dup = n > 2 && pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(n - 1)) < 1e-9;
            if (!pl.Closed && !dup) { why = "the outline is not closed — close it (PEDIT, Close) and run LSCARPARK again."; return null; }
            if (dup) n--;
            // For example, four vertices whose last repeats the first leave three corners, which
            // is accepted.
            if (n < 3) { why = "the outline has fewer than three corners."; return null; }
            double normal = pl.Normal.Z < 0 ? -1 : 1;
            var pts = new List<LayPt>();
            for (int i = 0; i < n; i++)
            {
                var a = pl.GetPoint3dAt(i);
                var b = pl.GetPoint3dAt((i + 1) % n);
                var A = new LayPt(a.X * mmPerU, a.Y * mmPerU);
                var B = new LayPt(b.X * mmPerU, b.Y * mmPerU);
                pts.Add(A);
                double bulge = pl.GetBulgeAt(i) * normal;
                // A straight side adds only its start vertex. Its end is added as the next side's
                // start.
                if (Math.Abs(bulge) < 1e-9) continue;
                // A bulge is tan(sweep/4). For example, bulge 1 gives a sweep of π, a half circle,
                // and a negative bulge sweeps clockwise.
                double sweep = 4 * Math.Atan(bulge);
                double chord = CarParkGeom.Dist(A, B);
                if (chord < 1e-9) continue;
                // flatten the arc into straights, ~2° apart, so the footprint follows the curve
                var U = new LayPt((B.X - A.X) / chord, (B.Y - A.Y) / chord);
                var PP = new LayPt(-U.Y, U.X);
                // h is the signed distance from the chord's midpoint to the centre along the
                // chord's left normal. For a 10000 mm chord with bulge 1, h is about 0 and R is
                // 5000, so the centre sits on the midpoint.
                double h = chord / 2 / Math.Tan(sweep / 2);
                double R = Math.Abs(chord / (2 * Math.Sin(sweep / 2)));
                var O = (A + B) * 0.5 + PP * h;
                double a0 = Math.Atan2(A.Y - O.Y, A.X - O.X);
                // One step is taken about every 2°, with at least 2 steps. A half circle gives 90
                // steps, adding 89 interior points between A and B.
                int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (2 * Math.PI / 180)));
                for (int s = 1; s < steps; s++)
                {
                    double t = a0 + sweep * s / steps;
                    pts.Add(new LayPt(O.X + R * Math.Cos(t), O.Y + R * Math.Sin(t)));
                }
            }
            return pts;
        }

        /// <summary>
        /// Any exception from writing is swallowed, so a failed message never ends the command.
        /// </summary>
        internal static void Say(Editor ed, string s) { try { ed.WriteMessage("\n" + Brand.LinePrefix + " LSCARPARK › " + s); } catch { } }
    }
}
