/*
 * Lays kerb cuts at true size in the active AutoCAD drawing and keeps each one as a JSON record in
 * the drawing's LS_KERBCUT dictionary. Typed reads the clicked kerb, the footway depth and the
 * kerb height into a KerbCutSite, fills a KerbCutRecord and opens the modeless window. Nothing
 * touches the drawing until the window calls Lay. Lay asks KerbCutEngine for the geometry, then in
 * one document change erases the cut's earlier pieces, splits the kerb line through CutTheKerb,
 * draws the kerb pieces, prep pieces, marks and hatches, wraps them and writes the record. Every
 * drawn piece carries LS_KERBCUT XData holding the record id and a role, which IdOf and RoleOf
 * read back to find, skip or rejoin pieces. Points are scaled from drawing units to millimetres by
 * mmPerU on the way in and back on the way out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Walkways;
using LandscapeSuite.UI;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Cp = LandscapeSuite.Core.CarParks;

namespace LandscapeSuite.Drawing.Access
{
    /// <summary>
    /// The Kerb Cut — the tool that lays it, at true size, matched to its kerb line. LSKERBCUT asks where the
    /// kerb and the footway are, then opens the Kerb Cut window; "Lay the Kerb Cut" draws it, and laying it again
    /// REPLACES the one of this record. The kerb line is cut through, its flared and transition pieces drawn in
    /// its place, and the record is kept in the drawing for a later edit.
    /// </summary>
    public static class KerbCutPlacer
    {
        public const string LayerDefault = "L-ACC-KERBCUT";

        /// <summary>A selection taken by <see cref="AskEdit"/> before the command restarted, for its own
        /// LSKERBCUT to pick up.</summary>
        private static string _pDoc;
        /// <summary>
        /// The ids are only good for the drawing named in _pDoc, and only while _pAt is recent;
        /// TakePending checks both.
        /// </summary>
        private static ObjectId[] _pIds;
        /// <summary>
        /// Stamped with UtcNow and compared against UtcNow in TakePending.
        /// </summary>
        private static DateTime _pAt;

        /// <summary>
        /// The last item picks, each stored in the project's settings as key, a tab, then name;
        /// LastPicks reads them and KeepPicks writes them.
        /// </summary>
        private const string SurfaceSetting = "pj_kc_last_surface";
        private const string TactileSetting = "pj_kc_last_tactile";
        private const string FlaredSetting = "pj_kc_last_flared";
        private const string TransitionSetting = "pj_kc_last_transition";
        public const string MarkLayerDefault = "L-ANNO-ACC-RAMP";
        /// <summary>
        /// The gap in mm within which two line ends count as meeting, used by Touches and by
        /// KerbLines.Join.
        /// </summary>
        private const double JoinTolMm = 1;

        /// <summary>The kerb cut's layer, as the tool layers resolve it.</summary>
        public static string Layer { get { return ToolLayers.Of(ToolLayers.KerbCuts); } }

        /// <summary>The layer the ramp marks and their text go on.</summary>
        public static string MarkLayer { get { return ToolLayers.Of(ToolLayers.RampMarks); } }

        /// <summary>
        /// Remember the selection ahead of the command, then restart LSKERBCUT from a fresh prompt; the
        /// command picks the selection up again (within ten seconds, in the same drawing).
        /// </summary>
        public static void AskEdit()
        {
            // Every failure is swallowed. A failed read of the implied selection leaves an empty
            // array, and an empty array still restarts the command; Typed then skips the selection
            // test and asks for the kerb afresh.
            try
            {
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                ObjectId[] implied = new ObjectId[0];
                try
                {
                    PromptSelectionResult sel = doc.Editor.SelectImplied();
                    if (sel.Status == PromptStatus.OK && sel.Value != null)
                        implied = sel.Value.GetObjectIds();
                }
                catch { implied = new ObjectId[0]; }
                // The three fields are written together, so TakePending can test the drawing and
                // the age of the ids it finds.
                _pDoc = doc.Name;
                _pIds = implied;
                _pAt = DateTime.UtcNow;
                QueuedCommand.Mark();
                // The command is queued rather than run here, so it starts once the current
                // command ends; the selection reaches it through the static fields, not the
                // command line.
                doc.SendStringToExecute("\x03\x03_.LSKERBCUT ", true, false, false);
            }
            catch { }
        }

        /// <summary>
        /// Hands the remembered ids out at most once: the field is cleared before the checks, so a
        /// stale or foreign selection is dropped as well. Worked: ids stored in Site.dwg at time t
        /// and asked for by Site.dwg at t+4 s are returned; at t+11 s, or from another drawing,
        /// null comes back. The drawing names are compared ignoring case.
        /// </summary>
        private static ObjectId[] TakePending(Document doc)
        {
            ObjectId[] ids = _pIds;
            string who = _pDoc;
            DateTime at = _pAt;
            _pIds = null;
            if (ids == null || doc == null
                || !string.Equals(who, doc.Name, StringComparison.OrdinalIgnoreCase)
                || (DateTime.UtcNow - at).TotalSeconds > 10) return null;
            return ids;
        }

        /// <summary>
        /// LSKERBCUT. A selection ahead of the command that holds a kerb cut opens that cut's window; otherwise
        /// the kerb is clicked, the footway measured or clicked, the kerb height asked, and the Kerb Cut window
        /// opens — nothing is drawn before Lay the Kerb Cut.
        /// </summary>
        public static void Typed()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // A refusal from DrawingLock ends the command before anything is asked.
            if (DrawingLock.Refuse("LSKERBCUT")) return;
            // What the drawing measures in — the cut is laid at true size in these units. Nothing known: say so
            // and draw nothing.
            string unit = ThumbnailService.UnitShortOf(db);
            if (unit == null)
            {
                Say(ed, "this drawing has no unit, and neither does the project — a kerb cut cannot be laid at true size in an unknown unit. Set the project's unit in Project Info ▸ How It Is Drawn, or its own in Drawings ▸ this drawing ▸ Set Up Once ▸ Unit.");
                return;
            }
            // Millimetres per drawing unit: every point read is multiplied by it and every point
            // written is divided by it.
            double mmPerU = ThumbnailService.MmPerUnitOf(db);
            // A selection handed over by AskEdit wins over the editor's own implied selection,
            // which is only read when nothing is pending.
            ObjectId[] pending = TakePending(doc);
            ObjectId[] implied = pending;
            // A selection made before the command carries the answer.
            if (implied == null)
            {
                try
                {
                    PromptSelectionResult selImp = ed.SelectImplied();
                    if (selImp.Status == PromptStatus.OK && selImp.Value != null && selImp.Value.Count > 0)
                        implied = selImp.Value.GetObjectIds();
                }
                catch
                {
                    implied = null;
                }
            }
            if (implied != null && implied.Length > 0)
            {
                // The first object in the selection that carries a cut id decides which cut opens;
                // the implied selection is cleared before its window opens.
                string id = FirstCut(db, implied);
                if (id.Length > 0)
                {
                    ed.SetImpliedSelection(new ObjectId[0]);
                    OpenExisting(doc, id, unit, mmPerU);
                    return;
                }
                // Asked about a selection that holds no kerb cut: the walkway's own door answers it, or it is said.
                if (pending != null)
                {
                    // Only a selection handed over by AskEdit is answered here. A selection the
                    // user simply had gripped, holding no cut, falls through to the kerb prompt
                    // below.
                    if (!WalkwayEdit.RouteDoor(doc, implied, false, "kerbcut"))
                        Say(ed, "that is not part of a kerb cut.");
                    return;
                }
            }
            PromptEntityOptions peo = new PromptEntityOptions("\nClick the kerb where the kerb cut goes: ");
            peo.SetRejectMessage("\nThat is not a line — the kerb is a line, polyline or arc.");
            // Any Curve is accepted here; KerbAt decides below whether it can be read at the
            // click.
            peo.AddAllowedClass(typeof(Curve), false);
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;
            // The pick comes back in the user coordinate system and is taken into world
            // coordinates before it is measured against the kerb.
            Point3d pick = per.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem);
            LayPt at, dir; double z;
            double bulge = 0;
            string kerbWhy = "";
            string layer, at_id;
            // One read-only transaction gathers everything from the kerb: its point, direction and
            // height at the click, any bend, its layer, whether it is itself a cut piece, and the
            // sort of its kerb run.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Curve kerb = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Curve;
                bool read = KerbAt(kerb, pick, mmPerU, out at, out dir, out z);
                // A bent kerb's radius at the click, signed by the side its centre lies on.
                if (read) bulge = BendAt(kerb, pick, mmPerU);
                layer = kerb == null ? "" : kerb.Layer;
                at_id = IdOf(kerb);
                // A kerb run's own sort names what the line is.
                string at_run = kerb == null ? "" : LandscapeSuite.Drawing.Kerbs.KerbRun.RunIdOf(kerb);
                string at_sort;
                if (at_run.Length > 0 && LandscapeSuite.Drawing.Kerbs.KerbRun.RunSorts(db, tr).TryGetValue(at_run, out at_sort))
                    kerbWhy = at_sort;
                // Nothing was changed in the transaction; it is committed before the read result
                // is acted on, so the early return leaves it closed.
                tr.Commit();
                if (!read)
                {
                    Say(ed, "the kerb could not be read at that point (draw it flat, in plan).");
                    return;
                }
            }
            // A kerb cut is never laid on a kerb cut's own piece.
            if (at_id.Length > 0)
            {
                Say(ed, "that is a kerb cut's own piece — click the kerb beside it (right-click the cut ▸ Edit This Kerb Cut… changes it).");
                return;
            }
            // Kerb and Edging runs pass without a word; any other run sort is named but the line
            // is still used.
            if (kerbWhy.Length > 0 && kerbWhy != "Kerb" && kerbWhy != "Edging")
                Say(ed, "that line is a " + HardKind.RunNoun(kerbWhy) + " run, not a kerb — it is taken as the kerb.");
            // Not a kerb layer is no reason to refuse: it is said, and the line is taken as the kerb.
            bool kerbLayer = kerbWhy.Length > 0 || layer.IndexOf("KERB", StringComparison.OrdinalIgnoreCase) >= 0
                             || layer.IndexOf("CURB", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!kerbLayer)
                Say(ed, "the line is on " + layer + ", not a kerb layer — it is taken as the kerb.");

            KerbCutSite site = new KerbCutSite();
            // Side starts at 1 and is set from the footway click below; the kerb height starts
            // from the last one used.
            site.At = at; site.Dir = dir; site.Side = 1; site.KerbMm = _lastKerbMm; site.BendMm = bulge;

            PromptPointOptions ppo = new PromptPointOptions(
                "\nClick the footway's back edge [Measure]: ");
            ppo.AllowNone = false; ppo.Keywords.Add("Measure"); ppo.AppendKeywordsToMessage = false;
            ppo.UseBasePoint = true;
            // The prompt rubber-bands from the kerb point: the point is taken back from mm to
            // drawing units at the kerb's own height, then into the UCS, because a base point is
            // read in UCS.
            ppo.BasePoint = new Point3d(at.X / mmPerU, at.Y / mmPerU, z)
                .TransformBy(ed.CurrentUserCoordinateSystem.Inverse());
            PromptPointResult ppr = ed.GetPoint(ppo);
            // With Measure the click only gives the side; the depth comes from Measure, and when
            // nothing lies within 20 m it is typed in drawing units and scaled to mm.
            if (ppr.Status == PromptStatus.Keyword)
            {
                PromptPointOptions ppo2 = new PromptPointOptions("\nClick anywhere on the footway's side of the kerb: ");
                PromptPointResult ppr2 = ed.GetPoint(ppo2);
                if (ppr2.Status != PromptStatus.OK) return;
                Point3d p2 = ppr2.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                LayPt q2 = new LayPt(p2.X * mmPerU, p2.Y * mmPerU);
                site.Side = SideOf(at, dir, q2);
                double depth = Measure(db, per.ObjectId, site, mmPerU);
                if (depth > 0)
                {
                    site.FootwayMm = depth;
                    Say(ed, "the footway measured " + Len(depth, mmPerU, unit)
                        + " deep, to the next line behind the kerb.");
                }
                else
                {
                    PromptDistanceOptions pdo = new PromptDistanceOptions(
                        "\nNo line behind the kerb within 20 m — type the footway's depth: ");
                    pdo.AllowNegative = false; pdo.AllowZero = false;
                    PromptDoubleResult dres = ed.GetDistance(pdo);
                    if (dres.Status != PromptStatus.OK) return;
                    site.FootwayMm = dres.Value * mmPerU;
                }
            }
            else if (ppr.Status == PromptStatus.OK)
            {
                Point3d p2 = ppr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                LayPt q2 = new LayPt(p2.X * mmPerU, p2.Y * mmPerU);
                site.Side = SideOf(at, dir, q2);
                // The depth is the click's distance across the kerb in the site's local frame, on
                // either side. Worked: with mmPerU 1000 a click 2.4 units behind the kerb gives
                // 2400 mm; a click 0.05 units away gives 50 mm and is refused as on the kerb.
                site.FootwayMm = Math.Abs(site.ToLocal(q2).Y);
                if (site.FootwayMm < 100)
                {
                    Say(ed, "that point is on the kerb — nothing to lay.");
                    return;
                }
            }
            else return;

            // The default shown is the last height in the drawing's unit: 150 mm in a metre
            // drawing reads <0.15>, in a millimetre drawing <150>.
            PromptDoubleOptions pro2 = new PromptDoubleOptions(
                "\nThe kerb's height above the road, in " + unit + " <" + Num(_lastKerbMm / mmPerU, unit) + ">: ");
            pro2.AllowNegative = false; pro2.AllowZero = false; pro2.AllowNone = true;
            PromptDoubleResult hres = ed.GetDouble(pro2);
            // Enter keeps the default already in site.KerbMm; only Cancel stops the command.
            if (hres.Status == PromptStatus.Cancel) return;
            // Worked: in a metre drawing 0.15 gives 150 mm and passes the 10 mm to 1 m range test;
            // 2 gives 2000 mm and is refused.
            if (hres.Status == PromptStatus.OK) site.KerbMm = hres.Value * mmPerU;
            // A kerb is a sliver above the road — a height outside 10 mm to 1 m is refused.
            if (site.KerbMm < 10 || site.KerbMm > 1000)
            {
                Say(ed, "a kerb " + Math.Round(site.KerbMm) + " mm high is not a kerb — nothing laid.");
                return;
            }
            // Only a height that passed the range test is remembered for the next prompt.
            _lastKerbMm = site.KerbMm;

            // The cells come from the car park profile; the engine chooses the cut's kind and says why.
            string w;
            var profile = Cp.CarParkProfile.Resolve(out w);
            var cells = KerbCutCells.FromProfile(profile);
            string why;
            // The engine picks the cut's kind from the site and the cells, and its reason is shown
            // both in the window and in the message below.
            cells.Kind = KerbCutEngine.Choose(site, cells, v => Len(v, mmPerU, unit), out why);
            KerbCutRecord rec = new KerbCutRecord();
            // A fresh Guid ties the record to every piece it lays, through their LS_KERBCUT XData.
            rec.Id = Guid.NewGuid().ToString();
            // NextName reads the names of all records already kept in this drawing.
            rec.Name = NextName(db);
            rec.JobId = JobId();
            rec.Site = site;
            rec.Cells = cells;
            rec.Place = kerbLayer ? "the Kerb (" + layer + ")" : layer;
            rec.MmPerUnit = mmPerU;
            // The kerb line is remembered by its handle, so a relay finds it again.
            rec.KerbHandle = per.ObjectId.Handle.ToString();
            rec.KerbLayer = layer;
            // The last picks are loaded before the window opens so it starts from them; a pick
            // whose item can no longer be read comes in empty.
            LastPicks(rec);
            Open(doc, rec, profile, why, unit, mmPerU, false);
            Say(ed, "the Kerb Cut window is open — " + why
                + ". Nothing is drawn before Lay the Kerb Cut.");
        }

        /// <summary>
        /// The Kerb Cut window, modeless above the drawing; Lay the Kerb Cut lays the record in the drawing
        /// the window was opened on.
        /// </summary>
        private static void Open(Document doc, KerbCutRecord rec, Cp.CarParkProfile profile, string why,
            string unit, double mmPerU, bool again)
        {
            // The window only edits the record. Laying runs through ActCommands.Run as LSKERBCUT,
            // and win.Laid() is called only when Lay returns true.
            KerbCutWindow win = new KerbCutWindow(rec, profile, why, unit, mmPerU, again);
            win.LayIt = r => ActCommands.Run("LSKERBCUT", () =>
            {
                // The window belongs to the drawing it opened on — laid anywhere else it would be a
                // kerb cut made in a drawing nobody chose it for.
                Document now = AcApp.DocumentManager.MdiActiveDocument;
                // Compared by reference: a window opened on one drawing and pressed while another
                // is active lays nothing and says where it belongs.
                if (!ReferenceEquals(now, doc))
                {
                    Document alt = AcApp.DocumentManager.MdiActiveDocument;
                    if (alt != null) Say(alt.Editor, "the Kerb Cut window belongs to "
                        + System.IO.Path.GetFileName(doc.Name) + " — switch back to it and press Lay the Kerb Cut again.");
                    return;
                }
                if (Lay(doc, r, mmPerU)) win.Laid();
            });
            win.Show();
        }

        private static void OpenExisting(Document doc, string id, string unit, double mmPerU)
        {
            KerbCutRecord rec;
            // The record is looked up by its id; pieces whose id has no record left are reported
            // and no window opens.
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                rec = Read(doc.Database, tr, id);
                tr.Commit();
            }
            if (rec == null) { Say(doc.Editor, "this kerb cut has no record in this drawing."); return; }
            string w;
            var profile = Cp.CarParkProfile.Resolve(out w);
            // again is true, and the reason shown is "as laid" rather than a fresh choice by the
            // engine.
            Open(doc, rec, profile, "as laid", unit, mmPerU, true);
            Say(doc.Editor, rec.Name + "'s window is open — Lay the Kerb Cut replaces it (one Ctrl+Z).");
        }

        /// <summary>Lay the cut: erase what this one laid before, cut the kerb line, draw the kerb pieces, the
        /// prep pieces, marks and hatches, wrap them and keep the record — all in one change to the drawing.</summary>
        public static bool Lay(Document doc, KerbCutRecord rec, double mmPerU)
        {
            if (doc == null || rec == null) return false;
            Editor ed = doc.Editor;
            // The engine recomputes the whole geometry from the site and cells each time, so a
            // relay needs nothing but the record.
            KerbCutResult res = KerbCutEngine.Lay(rec.Site, rec.Cells);
            // These three verdicts lay nothing; the engine's own line says why, in the drawing's
            // unit or in mm when it has none.
            if (res.Verdict == "none" || res.Verdict == "narrow" || res.Verdict == "deep")
            {
                Say(ed, KerbCutEngine.Line(res, d => Len(d, mmPerU, ThumbnailService.UnitShortOf(doc.Database) ?? "mm"))
                    + " Nothing laid.");
                return false;
            }
            // The picks become items now; a pick that cannot be read stands as "no item".
            BorderItem surface = Item(rec.SurfaceKey);
            BorderItem tactile = Item(rec.TactileKey);
            BorderItem flaredIt = Item(rec.FlaredKey);
            BorderItem transIt = Item(rec.TransitionKey);
            int erased = 0, drawn = 0;
            List<string> notes = new List<string>();
            // Everything in this callback is one change to the drawing; a false return from
            // RunInDocument is reported below as not laid.
            bool ok = CommandBridge.RunInDocument((d, tr) =>
            {
                Database db = d.Database;
                // The layers and the LS_KERBCUT application name are made first: XData under an
                // application name needs that name registered, and locked layers are unlocked so
                // pieces can go onto them.
                EnsureLayer(db, tr);
                EnsureApp(db, tr);
                EnsureMarkLayer(db, tr);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // Erase this cut's own pieces first; its flared and transition kerbs are kept to rejoin the kerb line.
                List<Curve> oldKerbs = new List<Curve>();
                // Every model-space object carrying this record's id is erased, except its flared
                // and transition curves. Those go to CutTheKerb, which joins them back into the
                // kerb line between the two outer parts and erases them itself.
                foreach (ObjectId id in ms)
                {
                    if (id.IsErased) continue;
                    DBObject o = tr.GetObject(id, OpenMode.ForRead);
                    if (IdOf(o) != rec.Id) continue;
                    string role = RoleOf(o);
                    if ((role == "flared" || role == "transition") && o is Curve)
                    {
                        oldKerbs.Add((Curve)o);
                        continue;
                    }
                    o.UpgradeOpen();
                    o.Erase();
                    erased++;
                }
                // Cut the kerb line: its part under the cut is replaced by the cut's own kerb pieces.
                List<Polyline> outerMade = new List<Polyline>();
                Entity look;
                // CutTheKerb also sets rec.Split and the gap ends, which Write keeps below, and
                // hands back in look a detached polyline that carries the kerb's properties.
                List<KerbLine> realKerb = CutTheKerb(db, tr, ms, rec, res, mmPerU, oldKerbs, notes, out look, outerMade);
                // The kerb run's rule may name the flared and transition bodies; otherwise the picked ones stand.
                BorderItem bodyFlared = flaredIt, bodyTransition = transIt;
                Tuple<KerbRule, KerbFamily> cutRule = LandscapeSuite.Drawing.Kerbs.KerbRun.CutRunOf(db, tr, outerMade);
                // When the new outer parts belong to a kerb run whose family KerbCutDrops takes,
                // the bodies come from the run's item with the family's Drop and Dropped variants;
                // one that cannot be read falls back to the picked item.
                if (cutRule != null && KerbCutDrops.Takes(cutRule.Item2))
                {
                    bodyFlared = Item(cutRule.Item1.ItemId + "|" + cutRule.Item2.Drop.VariantKey) ?? flaredIt;
                    bodyTransition = Item(cutRule.Item1.ItemId + "|" + cutRule.Item2.Dropped.VariantKey) ?? transIt;
                }
                List<Polyline> run = new List<Polyline>();
                // The old kerbs were erased inside CutTheKerb, so they are counted here; any count
                // above zero words the message below as laid again.
                erased += oldKerbs.Count;
                // The kerb's own layer where it still exists; else the layer of the line it was cut from; else
                // the kerb cut's layer.
                string kerbLayer = !string.IsNullOrEmpty(rec.KerbLayer) && LayerExists(db, tr, rec.KerbLayer)
                    ? rec.KerbLayer : (look == null ? Layer : look.Layer);
                for (int i = 0; i < res.Kerbs.Count; i++)
                {
                    KerbCutKerb k = res.Kerbs[i];
                    // Each engine kerb follows the real kerb part at the same index when that part
                    // has two or more points; otherwise it is a chord from A to B with the bulge
                    // the site gives between its local ends.
                    KerbLine line = realKerb != null && i < realKerb.Count && realKerb[i].Pts.Count >= 2
                        ? realKerb[i]
                        : new KerbLine(new[] { k.A, k.B }, new[] { res.Site.BulgeOf(k.LocalA, k.LocalB), 0.0 }, false);
                    Polyline pl = ToPolyline(db, line, mmPerU, look);
                    try { pl.Layer = kerbLayer; } catch { }
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    // A flared piece takes the flared body; every other role takes the transition
                    // body.
                    BorderItem ki = k.Role == "flared" ? bodyFlared : bodyTransition;
                    if (ki != null) KerbIdent(tr, db, pl, ki);
                    // AutoCAD replaces XData per application name, so this LS_KERBCUT group goes
                    // on beside the item identity KerbIdent wrote.
                    pl.XData = XData(rec.Id, k.Role, rec.JobId);
                    run.Add(pl);
                    drawn++;
                }
                if (look != null) { if (look.ObjectId.IsNull) look.Dispose(); }
                // AfterCut is only asked when the cut made new outer parts, and its notes join the
                // messages shown after the lay.
                if (outerMade.Count > 0) foreach (string n in LandscapeSuite.Drawing.Kerbs.KerbRun.AfterCut(db, tr, outerMade, run)) notes.Add(n);
                drawn += Marks(db, tr, ms, res, rec, mmPerU);
                // Prep pieces are closed polylines at elevation zero on the cut's layer; a vertex
                // with no bulge given is straight.
                double elev = 0;
                // The kerb's heading in radians, passed to Fill for the hatches.
                double ang = Math.Atan2(rec.Site.Dir.Y, rec.Site.Dir.X);
                foreach (KerbCutPiece p in res.Pieces)
                {
                    Polyline pl = new Polyline();
                    pl.SetDatabaseDefaults(db);
                    for (int v = 0; v < p.Pts.Count; v++)
                        pl.AddVertexAt(v, new Point2d(p.Pts[v].X / mmPerU, p.Pts[v].Y / mmPerU),
                            v < p.Bulges.Count ? p.Bulges[v] : 0.0, 0, 0);
                    pl.Closed = true; pl.Elevation = elev;
                    try { pl.Layer = Layer; } catch { }
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    pl.XData = XData(rec.Id, p.Role, rec.JobId);
                    drawn++;
                }
                // Fill draws at most one hatch per call, so each of these adds 0 or 1 to drawn.
                drawn += Fill(db, tr, ms, res.Surface, res.SurfaceBulges, surface, "surface", rec, mmPerU, ang, notes);
                drawn += Fill(db, tr, ms, res.Tactile, res.TactileBulges, tactile, "tactile-fill", rec, mmPerU, ang, notes);
                // The cut's own entities, its flared and transition kerbs aside, are wrapped as one object.
                List<Entity> linked = new List<Entity>();
                // Collected after every piece is drawn. Block references are skipped so a wrapper
                // is never wrapped, and the flared and transition kerbs stay outside it, where the
                // next lay finds them as old kerbs.
                foreach (ObjectId id in ms)
                {
                    if (id.IsErased) continue;
                    Entity e2 = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e2 == null || e2 is BlockReference) continue;
                    if (IdOf(e2) != rec.Id) continue;
                    string r3 = RoleOf(e2);
                    if (r3 == "flared" || r3 == "transition") continue;
                    linked.Add(e2);
                }
                CarParks.ObjectBlock.Wrap(tr, db, ms, linked, "KerbCut", rec.Name, rec.Id, Layer, XData(rec.Id, "block", rec.JobId));
                // Written after CutTheKerb has set Split and the gap ends, so the next lay of this
                // record takes the split path.
                Write(db, tr, rec);
                return;
            });
            if (!ok) { Say(ed, "the kerb cut was not laid — the drawing refused the change (nothing was kept)."); return false; }
            string unit = ThumbnailService.UnitShortOf(doc.Database) ?? "mm";
            // The kind word and engine line use the drawing's unit, or mm when it has none.
            Say(ed, rec.Name + " " + (erased > 0 ? "laid again" : "laid") + " ("
                + KerbCutKinds.Word(rec.Cells.Kind) + "): " + KerbCutEngine.Line(res, d => Len(d, mmPerU, unit)));
            Say(ed, "the kerb through it: " + KerbWords(res, rec, d => Len(d, mmPerU, unit)) + ".");
            foreach (string n in notes) Say(ed, n);
            Say(ed, "the road side of " + rec.Name + " (the lip at the road, "
                + KerbCutCells.Mm(rec.Cells.LipMm) + " at most) is Street Work — not drawn here; the kerb through the cut is.");
            // Keeping the name in the project database is best effort; a failure there does not
            // undo the lay.
            try { Db.KeepKerbCutName(rec.Id, rec.Name, System.IO.Path.GetFileName(doc.Name)); }
            catch { }
            // The picks are kept only after a lay that went through.
            KeepPicks(rec);
            return true;
        }

        /// <summary>One footway-side cell: the pick hatched upon its own outline, with the item identity, or
        /// its outline alone when no item was picked.</summary>
        private static int Fill(Database db, Transaction tr, BlockTableRecord ms, List<List<LayPt>> loops,
            List<List<double>> bulges, BorderItem it, string role, KerbCutRecord rec, double mmPerU, double ang,
            List<string> notes)
        {
            // No cells: nothing is drawn and no note is added.
            if (loops == null || loops.Count == 0) return 0;
            string what = role == "surface" ? "surface" : "tactile";
            // No item picked: a note is added and nothing is hatched, so the cell adds nothing to
            // drawn.
            if (it == null) { notes.Add("no " + what + " item picked: its outline only, not counted (Change… in the window picks one from Project Items)."); return 0; }
            // One hatch spans all the loops with their bulges, on the cut's layer, turned by ang.
            Hatch h = CarParks.CarParkDraw.ItemHatch(db, tr, ms, loops, it, Layer, mmPerU, 0, ang, null, 1.0, 0, bulges);
            if (h == null) { notes.Add("the " + what + " could not be hatched — its outline stands."); return 0; }
            CarParks.CarParkDraw.Ident(tr, db, h, it);
            // A failed XData write is only logged; the hatch stays and still counts as drawn.
            try { h.XData = XData(rec.Id, role, rec.JobId); } catch (Exception e) { Fault.Note("KerbCutPlacer — the " + what + " hatch's cut identity", e); }
            return 1;
        }

        private static BorderItem Item(string key)
        {
            // A key is a block id, optionally followed by a bar and a variant key. Worked:
            // "abc|v1" looks up block "abc" and asks CarParkDress.Paving for variant "v1"; "abc"
            // alone asks with an empty variant. Any failure is logged and reads as no item.
            if (string.IsNullOrEmpty(key)) return null;
            try
            {
                int s = key.IndexOf('|');
                BlockDef d = Db.BlockJobFirst(s < 0 ? key : key.Substring(0, s));
                return d == null ? null : CarParks.CarParkDress.Paving(d, s < 0 ? "" : key.Substring(s + 1));
            }
            catch (Exception e) { Fault.Note("KerbCutPlacer — an item was not read", e); return null; }
        }

        /// <summary>A fresh cut starts from the last picks kept in the project's settings.</summary>
        private static void LastPicks(KerbCutRecord rec)
        {
            // Every failure is ignored; Split clears any pick whose item can no longer be read.
            try
            {
                string s = Db.GetSetting(SurfaceSetting) ?? "", t = Db.GetSetting(TactileSetting) ?? "";
                Split(s, out rec.SurfaceKey, out rec.SurfaceName);
                Split(t, out rec.TactileKey, out rec.TactileName);
                string f = Db.GetSetting(FlaredSetting) ?? "", tr = Db.GetSetting(TransitionSetting) ?? "";
                Split(f, out rec.FlaredKey, out rec.FlaredName);
                Split(tr, out rec.TransitionKey, out rec.TransitionName);
            }
            catch { }
        }

        private static void KeepPicks(KerbCutRecord rec)
        {
            // Nothing is kept while no project is current.
            if (Db.CurrentProjectId().Length == 0) return;
            try
            {
                // An empty pick leaves the setting as it was, so the last real pick survives a lay
                // without one.
                if (!string.IsNullOrEmpty(rec.SurfaceKey)) Db.SetSettingIfChanged(SurfaceSetting, rec.SurfaceKey + "\t" + rec.SurfaceName);
                if (!string.IsNullOrEmpty(rec.TactileKey)) Db.SetSettingIfChanged(TactileSetting, rec.TactileKey + "\t" + rec.TactileName);
                // Kept only when an item was picked.
                if (!string.IsNullOrEmpty(rec.FlaredKey)) Db.SetSettingIfChanged(FlaredSetting, rec.FlaredKey + "\t" + rec.FlaredName);
                if (!string.IsNullOrEmpty(rec.TransitionKey)) Db.SetSettingIfChanged(TransitionSetting, rec.TransitionKey + "\t" + rec.TransitionName);
            }
            catch (Exception e) { Fault.Note("KerbCutPlacer — the last picks were not kept", e); }
        }

        /// <summary>An item key names a live item or nothing: a row that can no longer be read reads as "no item
        /// picked".</summary>
        private static void Split(string s, out string key, out string name)
        {
            // Worked: "abc|v1", a tab, then "Paver" splits into key "abc|v1" and name "Paver";
            // with no tab the whole string is the key and the name is empty. A null string reads
            // as empty.
            int p = (s ?? "").IndexOf('\t');
            key = p < 0 ? (s ?? "") : s.Substring(0, p);
            name = p < 0 ? "" : s.Substring(p + 1);
            if (Item(key) == null) { key = ""; name = ""; }
        }

        /// <summary>The kerb at the click: the nearest point on it, its direction there and its height.</summary>
        private static bool KerbAt(Curve cv, Point3d click, double mmPerU, out LayPt at, out LayPt dir, out double z)
        {
            // The outputs are set first to a zero point, an east direction and height 0, so every
            // return leaves them set.
            at = default(LayPt);
            dir = new LayPt(1, 0);
            z = 0;
            if (cv == null) return false;
            try
            {
                // The click is moved to the kerb's start height so the closest point is sought in
                // plan at the kerb's level.
                Point3d on = cv.GetClosestPointTo(new Point3d(click.X, click.Y, cv.StartPoint.Z), false);
                Vector3d d = cv.GetFirstDerivative(on);
                // A zero tangent gives no direction, and the point is refused.
                if (Math.Abs(d.X) + Math.Abs(d.Y) < 1e-12) return false;
                at = new LayPt(on.X * mmPerU, on.Y * mmPerU);
                // The point is scaled to mm; the direction is left unscaled.
                dir = new LayPt(d.X, d.Y);
                z = on.Z;
                return true;
            }
            catch (Exception e)
            {
                Fault.Note("KerbCutPlacer.KerbAt", e);
                return false;
            }
        }

        /// <summary>The kerb's radius at the click, in mm — positive when the centre lies to the left of the
        /// kerb's direction, negative to the right, zero on a straight.</summary>
        private static double BendAt(Curve cv, Point3d click, double mmPerU)
        {
            try
            {
                Point3d on = cv.GetClosestPointTo(new Point3d(click.X, click.Y, cv.StartPoint.Z), false);
                Point3d centre;
                double radius;
                Arc arc = cv as Arc;
                Polyline pl = cv as Polyline;
                if (arc != null)
                {
                    centre = arc.Center;
                    radius = arc.Radius;
                }
                else if (pl != null)
                {
                    int n = pl.NumberOfVertices;
                    // The integer part of a polyline parameter is the segment index; at the very
                    // end of an open polyline it lands one past the last segment, so it is pulled
                    // back.
                    int seg = (int)Math.Floor(cv.GetParameterAtPoint(on));
                    int segs = pl.Closed ? n : n - 1;
                    if (seg >= segs) seg = segs - 1;
                    if (seg < 0 || pl.GetSegmentType(seg) != SegmentType.Arc) return 0;
                    CircularArc3d ca = pl.GetArcSegmentAt(seg);
                    centre = ca.Center;
                    radius = ca.Radius;
                }
                else return 0;
                Vector3d d = cv.GetFirstDerivative(on);
                // Worked: tangent (1, 0) with the centre 5 units above the point gives side = 1 ×
                // 5 − 0 = 5, so the centre is on the left and the result is positive; a radius of
                // 10 units with mmPerU 1000 returns 10000.
                double side = d.X * (centre.Y - on.Y) - d.Y * (centre.X - on.X);
                if (radius <= 0 || Math.Abs(side) < 1e-12) return 0;
                return (side > 0 ? 1 : -1) * radius * mmPerU;
            }
            catch (Exception e)
            {
                Fault.Note("KerbCutPlacer.BendAt", e);
                return 0;
            }
        }

        /// <summary>
        /// Returns +1 or −1 from the sign of dir crossed with the vector from the kerb point to q;
        /// a point exactly on the kerb line counts as +1.
        /// </summary>
        private static int SideOf(LayPt at, LayPt dir, LayPt q)
        {
            return dir.Cross(q - at) >= 0 ? 1 : -1;
        }

        /// <summary>The footway's depth: the nearest line behind the kerb, within 20 m, more than 100 mm away;
        /// 0 when there is none.</summary>
        private static double Measure(Database db, ObjectId kerbId, KerbCutSite site, double mmPerU)
        {
            // best stays 0 until a hit more than 100 mm behind the kerb is found, and 0 is what
            // callers read as none.
            double best = 0;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    // The probe runs from 1 mm to 20 m along the site's local Y as ToWorld maps
                    // it, in drawing units at height 0; it is a temporary Line, disposed after use
                    // and never added.
                    LayPt near = site.ToWorld(0, 1);
                    LayPt far = site.ToWorld(0, 20000);
                    Point3d a = new Point3d(near.X / mmPerU, near.Y / mmPerU, 0);
                    Point3d b = new Point3d(far.X / mmPerU, far.Y / mmPerU, 0);
                    using (Line probe = new Line(a, b))
                    {
                        foreach (ObjectId id in ms)
                        {
                            if (id == kerbId || id.IsErased) continue;
                            Curve cv = tr.GetObject(id, OpenMode.ForRead) as Curve;
                            // The kerb itself, rays, construction lines and the kerb cuts' own
                            // pieces are passed over.
                            if (cv == null || cv is Ray || cv is Xline || IdOf(cv).Length > 0) continue;
                            Point3dCollection hits = new Point3dCollection();
                            try
                            {
                                // A curve that cannot be intersected is skipped rather than ending
                                // the measure.
                                probe.IntersectWith(cv, Intersect.OnBothOperands, new Plane(), hits, IntPtr.Zero, IntPtr.Zero);
                            }
                            catch
                            {
                                continue;
                            }
                            foreach (Point3d h in hits)
                            {
                                double y = site.ToLocal(new LayPt(h.X * mmPerU, h.Y * mmPerU)).Y;
                                // Worked: hits at local y 80, 3100 and 2400 mm leave best at 2400;
                                // the 80 mm hit is too close to count.
                                if (y > 100 && (best <= 0 || y < best)) best = y;
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            catch (Exception e)
            {
                Fault.Note("KerbCutPlacer.Measure", e);
            }
            return best;
        }

        private static ResultBuffer XData(string id, string role, string job)
        {
            // Group 1001 names the application and each 1000 string holds one word from
            // KerbCutIdentity, which IdOf and RoleOf parse back.
            ResultBuffer rb = new ResultBuffer(new TypedValue(1001, "LS_KERBCUT"));
            foreach (string w in KerbCutIdentity.Words(id, role, job))
                rb.Add(new TypedValue(1000, w));
            return rb;
        }

        /// <summary>The kerb cut an object belongs to, or "".</summary>
        public static string IdOf(DBObject o)
        {
            if (o == null) return "";
            try
            {
                // Only 1000 strings reach the parser; a missing group, a null parse or any
                // exception reads as no cut.
                using (ResultBuffer rb = o.GetXDataForApplication("LS_KERBCUT"))
                {
                    if (rb == null) return "";
                    List<string> words = new List<string>();
                    foreach (TypedValue tv in rb)
                        if (tv.TypeCode == 1000) words.Add(tv.Value as string);
                    string role;
                    return KerbCutIdentity.Parse(words, out role) ?? "";
                }
            }
            catch { return ""; }
        }

        private static string RoleOf(DBObject o)
        {
            try
            {
                // Same parse as IdOf, keeping the role instead of the id; any failure reads as no
                // role.
                using (ResultBuffer rb = o.GetXDataForApplication("LS_KERBCUT"))
                {
                    if (rb == null) return "";
                    List<string> words = new List<string>();
                    foreach (TypedValue tv in rb)
                        if (tv.TypeCode == 1000) words.Add(tv.Value as string);
                    string role;
                    KerbCutIdentity.Parse(words, out role);
                    return role ?? "";
                }
            }
            catch { return ""; }
        }

        private static string FirstCut(Database db, ObjectId[] ids)
        {
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Null and erased ids are passed over; the first id in selection order with a
                    // cut id wins, and any failure gives "".
                    foreach (ObjectId id in ids)
                    {
                        if (id.IsNull || id.IsErased) continue;
                        string cut = IdOf(tr.GetObject(id, OpenMode.ForRead));
                        if (cut.Length > 0)
                        {
                            tr.Commit();
                            return cut;
                        }
                    }
                    tr.Commit();
                }
            }
            catch (Exception e) { Fault.Note("KerbCutPlacer.FirstCut", e); }
            return "";
        }

        private static void EnsureApp(Database db, Transaction tr)
        {
            RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // XData under LS_KERBCUT needs the name in the registered application table; it is
            // added once per drawing.
            if (rat.Has("LS_KERBCUT")) return;
            rat.UpgradeOpen();
            RegAppTableRecord app = new RegAppTableRecord();
            app.Name = "LS_KERBCUT";
            rat.Add(app);
            tr.AddNewlyCreatedDBObject(app, true);
        }

        private static void EnsureLayer(Database db, Transaction tr)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer keeps its settings but is unlocked so new pieces can be written to
            // it; a failed unlock is only logged.
            if (lt.Has(Layer))
            {
                try
                {
                    LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(lt[Layer], OpenMode.ForRead);
                    if (ltr.IsLocked)
                    {
                        ltr.UpgradeOpen();
                        ltr.IsLocked = false;
                    }
                }
                catch (Exception e) { Fault.Note("KerbCutPlacer.EnsureLayer — " + Layer + " could not be unlocked", e); }
                return;
            }
            lt.UpgradeOpen();
            LayerTableRecord rec = new LayerTableRecord();
            rec.Name = Layer;
            rec.Color = Color.FromColorIndex(ColorMethod.ByAci, 30);
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        internal static void EnsureMarkLayer(Database db, Transaction tr)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // The same steps as EnsureLayer, for the mark layer.
            if (lt.Has(MarkLayer))
            {
                try
                {
                    LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(lt[MarkLayer], OpenMode.ForRead);
                    if (ltr.IsLocked)
                    {
                        ltr.UpgradeOpen();
                        ltr.IsLocked = false;
                    }
                }
                catch (Exception e) { Fault.Note("KerbCutPlacer.EnsureMarkLayer — " + MarkLayer + " could not be unlocked", e); }
                return;
            }
            lt.UpgradeOpen();
            LayerTableRecord rec = new LayerTableRecord();
            rec.Name = MarkLayer;
            rec.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        /// <summary>Keep the record in the drawing's LS_KERBCUT dictionary, replacing the old one.</summary>
        private static void Write(Database db, Transaction tr, KerbCutRecord r)
        {
            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary dict;
            // The dictionary is made under the named objects dictionary on first use.
            if (nod.Contains("LS_KERBCUT"))
                dict = (DBDictionary)tr.GetObject(nod.GetAt("LS_KERBCUT"), OpenMode.ForWrite);
            else
            {
                nod.UpgradeOpen();
                dict = new DBDictionary();
                nod.SetAt("LS_KERBCUT", dict);
                tr.AddNewlyCreatedDBObject(dict, true);
            }
            // The old Xrecord under this id is taken out of the dictionary and erased before the
            // new one goes in, so each cut keeps one record.
            if (dict.Contains(r.Id))
            {
                ObjectId old = dict.Remove(r.Id);
                try
                {
                    if (!old.IsNull && !old.IsErased) tr.GetObject(old, OpenMode.ForWrite).Erase();
                }
                catch (Exception e) { Fault.Note("KerbCutPlacer.Write — the old record was not erased", e); }
            }
            ResultBuffer rb = new ResultBuffer();
            // The JSON is cut into chunks of 1000 characters, each kept as a group 1 string;
            // ReadAll joins them back in order.
            foreach (string chunk in BorderRecord.Chunks(r.ToJson(), 1000))
                rb.Add(new TypedValue(1, chunk));
            Xrecord xr = new Xrecord();
            xr.Data = rb;
            dict.SetAt(r.Id, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        private static List<KerbCutRecord> ReadAll(Database db, Transaction tr)
        {
            List<KerbCutRecord> all = new List<KerbCutRecord>();
            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains("LS_KERBCUT")) return all;
            DBDictionary dict = (DBDictionary)tr.GetObject(nod.GetAt("LS_KERBCUT"), OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in dict)
            {
                Xrecord xr = tr.GetObject(entry.Value, OpenMode.ForRead) as Xrecord;
                // Entries that are not Xrecords, or have no data, are skipped, and so is JSON that
                // does not parse.
                if (xr == null || xr.Data == null) continue;
                StringBuilder json = new StringBuilder();
                foreach (TypedValue tv in xr.Data)
                    if (tv.TypeCode == 1) json.Append(tv.Value as string);
                KerbCutRecord rec = KerbCutRecord.FromJson(json.ToString());
                if (rec != null) all.Add(rec);
            }
            return all;
        }

        private static KerbCutRecord Read(Database db, Transaction tr, string id)
        {
            // Every record is parsed and the first whose id matches wins; null when none does.
            foreach (KerbCutRecord rec in ReadAll(db, tr))
                if (rec.Id == id) return rec;
            return null;
        }

        private static string NextName(Database db)
        {
            // Names are compared ignoring case; a failed read leaves the set empty, and the next
            // name is chosen as if none were taken.
            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (KerbCutRecord rec in ReadAll(db, tr)) taken.Add(rec.Name);
                    tr.Commit();
                }
            }
            catch (Exception e) { Fault.Note("KerbCutPlacer.NextName", e); }
            return KerbCutRecord.NextName(taken);
        }

        private static string JobId()
        {
            // "" when there is no project to ask.
            try { return Db.CurrentProjectId(); }
            catch { return ""; }
        }

        private static string Len(double mm, double mmPerU, string unit)
        {
            return CarParks.CarParkPlacer.Len(mm, mmPerU, unit, true);
        }

        private static string Num(double v, string unit)
        {
            // Worked: 0.15 in m gives "0.15", 15 in cm gives "15.0", 150 in mm gives "150"; the
            // invariant culture keeps the decimal point a dot.
            return v.ToString(unit == "mm" ? "0" : unit == "cm" ? "0.0" : "0.00", Inv);
        }

        internal static void Say(Editor ed, string s)
        {
            // Every message is prefixed with the brand and command name; a failed write is
            // ignored.
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " LSKERBCUT › " + s); }
            catch { }
        }

        /// <summary>
        /// Cut the kerb line through the cut: the kerb (found by its handle, or through the cut's point; on a
        /// relay, the two outer pieces by the gap ends the record kept, with the cut's old kerbs between) is
        /// joined, split around the cut, its outer parts redrawn and the originals erased. Returns the parts
        /// under the cut, or null when the kerb could not be followed.
        /// </summary>
        private static List<KerbLine> CutTheKerb(Database db, Transaction tr, BlockTableRecord ms, KerbCutRecord rec,
            KerbCutResult res, double mmPerU, List<Curve> oldKerbs, List<string> notes, out Entity look,
            List<Polyline> outerMade = null)
        {
            look = null;
            List<KerbLine> parts = new List<KerbLine>();
            List<Curve> used = new List<Curve>();
            Curve before = null, after = null;
            // Split was set by an earlier lay: the original kerb is gone, so its two outer parts
            // are found by the gap ends the record kept. The first untagged open line, arc or
            // polyline with an end within 1 mm of GapA becomes before, and the first other one
            // near GapB becomes after.
            if (rec.Split)
            {
                foreach (ObjectId id in ms)
                {
                    if (id.IsErased) continue;
                    Curve cv = tr.GetObject(id, OpenMode.ForRead) as Curve;
                    if (cv == null) continue;
                    if (!(cv is Line || cv is Arc || cv is Polyline)) continue;
                    if (IdOf(cv).Length > 0) continue;
                    KerbLine l = ToLine(cv, mmPerU);
                    if (l == null || l.Closed) continue;
                    if (before == null && Touches(l, rec.GapA)) before = cv;
                    else if (after == null && Touches(l, rec.GapB)) after = cv;
                }
                // Parts are listed before, then the cut's old kerbs, then after, and Join stitches
                // them into one line at the 1 mm tolerance.
                if (before != null) { parts.Add(ToLine(before, mmPerU)); used.Add(before); }
                foreach (Curve old in oldKerbs)
                {
                    KerbLine l = ToLine(old, mmPerU);
                    if (l != null) parts.Add(l);
                }
                if (after != null) { parts.Add(ToLine(after, mmPerU)); used.Add(after); }
                look = before ?? after ?? oldKerbs.FirstOrDefault();
            }
            else
            {
                // First lay: the kerb is found by its handle, or failing that by passing within 1
                // mm of the cut's point.
                Curve kerb = KerbByHandle(db, tr, rec.KerbHandle) ?? KerbThrough(tr, ms, rec.Site.At, mmPerU);
                if (kerb != null)
                {
                    KerbLine l = ToLine(kerb, mmPerU);
                    if (l != null) { parts.Add(l); used.Add(kerb); }
                    look = kerb;
                }
            }
            // A stand-in that carries the kerb's look after the kerb itself is erased.
            Polyline style = null;
            // A detached polyline that copies the kerb's properties and height, so the pieces
            // drawn later can take its look after the kerb is erased.
            if (look != null)
            {
                style = new Polyline();
                style.SetDatabaseDefaults(db);
                try { style.SetPropertiesFrom(look); } catch { }
                style.Elevation = Z(look);
            }
            KerbLine whole = parts.Count > 0 ? KerbLines.Join(parts, JoinTolMm) : null;
            // Lengths are in mm, so under 1 mm counts as no kerb. On that path the old kerbs are
            // still erased, as Lay counts them as erased, and null tells Lay to draw chords.
            if (whole == null || whole.Length < 1)
            {
                notes.Add("the kerb line could not be followed through the cut (it is not a line, an arc or a polyline, or it has moved) — the kerb pieces are drawn along it, the kerb line is left as it is.");
                foreach (Curve old in oldKerbs)
                {
                    old.UpgradeOpen();
                    old.Erase();
                }
                look = style;
                return null;
            }
            // s is the distance along the joined line to the cut's point; points 1 mm either side
            // give the heading there. Worked: a 12 m kerb running against site.Dir with the cut
            // 3000 mm from its start is reversed, and s becomes 9000 mm.
            double s = whole.DistAt(rec.Site.At);
            LayPt along = whole.PointAt(Math.Min(whole.Length, s + 1)) - whole.PointAt(Math.Max(0, s - 1));
            if (along.Dot(rec.Site.Dir) < 0)
            {
                whole = whole.Reversed();
                s = whole.DistAt(rec.Site.At);
            }
            List<KerbLine> outer;
            // Split returns the parts under the cut, matched to res.Kerbs, and hands the parts
            // outside it back in outer.
            List<KerbLine> inner = KerbLines.Split(whole, s, res.Kerbs, out outer);
            if (inner.Any(p => p.Pts.Count < 2))
                notes.Add("the cut runs past the kerb line's end — its kerb pieces stop where the kerb does.");
            // Each outer part takes the look of the piece it came from.
            Dictionary<KerbLine, Entity> source = new Dictionary<KerbLine, Entity>();
            // With both before and after found, an outer part touching an end of before takes
            // before's look and any other takes after's; otherwise every part takes look.
            foreach (KerbLine o in outer)
            {
                Entity from = look;
                if (before != null && after != null)
                {
                    KerbLine b = ToLine(before, mmPerU);
                    from = b != null && (Touches(b, o.Start) || Touches(b, o.End)) ? before : after;
                }
                source[o] = from;
            }
            foreach (KerbLine o in outer)
            {
                // Outer parts under 0.5 mm, or with fewer than two points, are not redrawn.
                if (o.Pts.Count < 2 || o.Length < 0.5) continue;
                Entity from = source[o];
                Polyline pl = ToPolyline(db, o, mmPerU, from);
                ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                try
                {
                    // The source's own XData is copied onto the new outer part.
                    ResultBuffer xd = from == null ? null : from.XData;
                    if (xd != null) pl.XData = xd;
                }
                catch (Exception e) { Fault.Note("KerbCutPlacer — the kerb's own XData on its outer part", e); }
                if (outerMade != null) outerMade.Add(pl);
            }
            // The originals and the cut's old kerbs are erased only after the outer parts are
            // drawn from them.
            foreach (Curve cv in used)
            {
                if (cv.IsErased) continue;
                cv.UpgradeOpen();
                cv.Erase();
            }
            foreach (Curve cv in oldKerbs)
            {
                if (cv.IsErased) continue;
                cv.UpgradeOpen();
                cv.Erase();
            }
            look = style;
            KerbLine first = inner.FirstOrDefault(p => p.Pts.Count >= 2);
            KerbLine last = inner.LastOrDefault(p => p.Pts.Count >= 2);
            // Worked: inner parts from 2000 to 2900 mm and 2900 to 5100 mm along the line set GapA
            // at the 2000 mm point and GapB at the 5100 mm point, which the next lay uses to find
            // the outer parts.
            if (first != null && last != null)
            {
                rec.Split = true;
                rec.GapA = first.Start;
                rec.GapB = last.End;
            }
            return inner;
        }

        private static bool Touches(KerbLine l, LayPt p)
        {
            if (l == null || l.Pts.Count < 2) return false;
            // True when either end of the line lies within 1 mm of the point.
            return (l.Start - p).Length <= JoinTolMm || (l.End - p).Length <= JoinTolMm;
        }

        private static Curve KerbByHandle(Database db, Transaction tr, string handle)
        {
            if (string.IsNullOrEmpty(handle)) return null;
            try
            {
                // The handle is parsed as hexadecimal; only an untagged line, arc or polyline
                // comes back, and any failure gives null.
                long value = Convert.ToInt64(handle, 16);
                ObjectId id;
                if (!db.TryGetObjectId(new Handle(value), out id) || id.IsNull || id.IsErased) return null;
                Curve cv = tr.GetObject(id, OpenMode.ForRead) as Curve;
                return cv != null && (cv is Line || cv is Arc || cv is Polyline) && IdOf(cv).Length == 0 ? cv : null;
            }
            catch { return null; }
        }

        private static Curve KerbThrough(Transaction tr, BlockTableRecord ms, LayPt at, double mmPerU)
        {
            // The first untagged line, arc or polyline in model-space order passing within 1 mm of
            // the point in plan is taken.
            Point3d p = new Point3d(at.X / mmPerU, at.Y / mmPerU, 0);
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                Curve cv = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (cv == null) continue;
                if (!(cv is Line || cv is Arc || cv is Polyline)) continue;
                if (IdOf(cv).Length > 0) continue;
                try
                {
                    Point3d on = cv.GetClosestPointTo(new Point3d(p.X, p.Y, cv.StartPoint.Z), false);
                    if (Math.Sqrt((on.X - p.X) * (on.X - p.X) + (on.Y - p.Y) * (on.Y - p.Y)) * mmPerU <= 1) return cv;
                }
                catch { }
            }
            return null;
        }

        private static KerbLine ToLine(Curve cv, double mmPerU)
        {
            try
            {
                Line line = cv as Line;
                if (line != null)
                    return new KerbLine(new[] { P(line.StartPoint, mmPerU), P(line.EndPoint, mmPerU) }, null, false);
                Arc arc = cv as Arc;
                if (arc != null)
                {
                    // The sweep is wrapped into (0, 2π] and the bulge is tan(sweep / 4), signed by
                    // the arc's normal. Worked: a quarter arc sweeps π/2, giving tan(π/8) ≈ 0.414;
                    // with a downward normal it becomes −0.414.
                    double sweep = arc.EndAngle - arc.StartAngle;
                    while (sweep <= 0) sweep += 2 * Math.PI;
                    double bulge = Math.Tan(sweep / 4) * (arc.Normal.Z < 0 ? -1 : 1);
                    return new KerbLine(new[] { P(arc.StartPoint, mmPerU), P(arc.EndPoint, mmPerU) }, new[] { bulge, 0.0 }, false);
                }
                Polyline pl = cv as Polyline;
                if (pl != null && pl.NumberOfVertices >= 2)
                {
                    // Bulges are flipped on a polyline whose normal points down, so every line is
                    // read as seen from above.
                    double sign = pl.Normal.Z < 0 ? -1 : 1;
                    List<LayPt> pts = new List<LayPt>();
                    List<double> bulges = new List<double>();
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        pts.Add(P(pl.GetPoint3dAt(i), mmPerU));
                        bulges.Add(pl.GetBulgeAt(i) * sign);
                    }
                    return new KerbLine(pts, bulges, pl.Closed);
                }
            }
            catch (Exception e) { Fault.Note("KerbCutPlacer.ToLine", e); }
            return null;
        }

        private static LayPt P(Point3d p, double mmPerU)
        {
            return new LayPt(p.X * mmPerU, p.Y * mmPerU);
        }

        private static double Z(Entity e)
        {
            try
            {
                Line line = e as Line;
                if (line != null) return line.StartPoint.Z;
                Arc arc = e as Arc;
                if (arc != null) return arc.Center.Z;
                Polyline pl = e as Polyline;
                // A polyline's elevation runs along its normal, so it is negated for a normal
                // pointing down.
                if (pl != null) return pl.Normal.Z < 0 ? -pl.Elevation : pl.Elevation;
            }
            catch { }
            return 0;
        }

        private static Polyline ToPolyline(Database db, KerbLine l, double mmPerU, Entity look)
        {
            Polyline pl = new Polyline();
            pl.SetDatabaseDefaults(db);
            if (look != null)
            {
                try { pl.SetPropertiesFrom(look); } catch { }
            }
            for (int i = 0; i < l.Pts.Count; i++)
                pl.AddVertexAt(i, new Point2d(l.Pts[i].X / mmPerU, l.Pts[i].Y / mmPerU),
                    i < l.Bulges.Count && i < l.Pts.Count - 1 ? l.Bulges[i] : 0.0, 0, 0);
            pl.Closed = false;
            pl.Elevation = look != null ? Z(look) : 0;
            return pl;
        }

        private static bool LayerExists(Database db, Transaction tr, string name)
        {
            // Any failure reads as no such layer.
            try { return ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Has(name); }
            catch { return false; }
        }

        /// <summary>Give a kerb piece its item identity, so it is counted.</summary>
        private static void KerbIdent(Transaction tr, Database db, Polyline pl, BorderItem it)
        {
            // Nothing is done without an item block id.
            if (pl == null || it == null || string.IsNullOrEmpty(it.BlockId)) return;
            try
            {
                HatchPlacer.EnsureRegApp(db, tr);
                string a, b, c, d;
                // The variant key is split into its four parts for the identity XData; the variant
                // id is looked up as well, and a failed lookup leaves it null.
                CountEngine.SplitVariantKey(it.VariantKey, out a, out b, out c, out d);
                string variantId = null;
                try { variantId = Db.VariantIdFor(it.BlockId, it.VariantKey); }
                catch { }
                pl.XData = HatchPlacer.IdentityXData(it.BlockId, it.Name, a, b, c, d, 0, null, variantId, null);
            }
            catch (Exception e) { Fault.Note("KerbCutPlacer — a kerb piece was not given its item (it is not counted)", e); }
        }

        /// <summary>The ramp marks and their text, on the mark layer; the text reads left to right.</summary>
        private static int Marks(Database db, Transaction tr, BlockTableRecord ms, KerbCutResult res, KerbCutRecord rec, double mmPerU)
        {
            if (res.Marks == null || res.Marks.Count == 0) return 0;
            int drawn = 0;
            // The ink factor scales the text; a failed read, or a value that is not above zero,
            // falls back to 1.
            double ink = 1;
            try { ink = Ink.FactorOf(db); }
            catch { ink = 1; }
            if (!(ink > 0)) ink = 1;
            double height = 2.5 * ink;
            // Worked: ink 1 and mmPerU 1000 give text 2.5 units high, offset 1500 mm along each
            // mark's Away direction.
            double away = 1.5 * ink * mmPerU;
            double ang = Math.Atan2(rec.Site.Dir.Y, rec.Site.Dir.X);
            // A heading pointing left, or straight down, is turned half round so the text reads
            // left to right. Worked: 135° has a negative cosine and becomes 315°; 90° stays as it
            // is.
            bool flip = Math.Cos(ang) < -1e-9 || (Math.Abs(Math.Cos(ang)) <= 1e-9 && Math.Sin(ang) < 0);
            double rot = flip ? ang + Math.PI : ang;
            ObjectId style = db.Textstyle;
            bool aligned = false;
            try { aligned = FontGuard.Resolvable(style); }
            catch { aligned = false; }
            foreach (KerbCutMark mark in res.Marks)
            {
                Polyline pl = new Polyline();
                pl.SetDatabaseDefaults(db);
                for (int v = 0; v < mark.Pts.Count; v++)
                    pl.AddVertexAt(v, new Point2d(mark.Pts[v].X / mmPerU, mark.Pts[v].Y / mmPerU), 0, 0, 0);
                try { pl.Layer = MarkLayer; } catch { }
                ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                pl.XData = XData(rec.Id, "mark", rec.JobId);
                drawn++;
                LayPt local = mark.TextLocal + mark.Away * away;
                LayPt world = rec.Site.ToWorld(local.X, local.Y);
                Point3d pos = new Point3d(world.X / mmPerU, world.Y / mmPerU, 0);
                DBText text = new DBText();
                text.SetDatabaseDefaults(db);
                text.TextString = mark.Text;
                text.Height = height;
                text.Rotation = rot;
                text.TextStyleId = style;
                try { text.Layer = MarkLayer; } catch { }
                text.Position = pos;
                // Alignment is set only when the style's font resolves. Centred marks stay
                // centred; the others switch from left to right when the text is flipped, so they
                // keep to the same side of their point.
                if (aligned)
                {
                    text.HorizontalMode = mark.Align == 0 ? TextHorizontalMode.TextCenter
                        : flip ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft;
                    text.VerticalMode = TextVerticalMode.TextVerticalMid;
                    text.AlignmentPoint = pos;
                }
                ms.AppendEntity(text);
                tr.AddNewlyCreatedDBObject(text, true);
                if (aligned)
                {
                    // The alignment is settled once the text is in the database; a failure is
                    // logged and the text stays.
                    try { text.AdjustAlignment(db); }
                    catch (Exception e) { Fault.Note("KerbCutPlacer — the mark's text alignment", e); }
                }
                text.XData = XData(rec.Id, "mark-text", rec.JobId);
                drawn++;
            }
            return drawn;
        }

        private static string KerbWords(KerbCutResult res, KerbCutRecord rec, Func<double, string> len)
        {
            List<string> words = new List<string>();
            // Worked: two flared kerbs totalling 1800 mm read "flared kerb 2 × 900 mm"; the
            // transition is named only when its length is above zero.
            int flared = res.Kerbs.Count(k => k.Role == "flared");
            if (flared > 0)
                words.Add("flared kerb " + flared + " × " + len(res.FlaredKerbMm / flared) + " ("
                    + (string.IsNullOrEmpty(rec.FlaredKey) ? "Flared Kerb (no item)" : rec.FlaredName) + ")");
            if (res.TransitionKerbMm > 0)
                words.Add("transition kerb " + len(res.TransitionKerbMm) + " ("
                    + (string.IsNullOrEmpty(rec.TransitionKey) ? "Transition Kerb (no item)" : rec.TransitionName) + ")");
            return string.Join(", ", words);
        }

        /// <summary>The lengths of the kerb cuts' flared and transition kerbs that carry no plant item, in mm.</summary>
        public static void NoItemKerbs(Database db, Transaction tr, double mmPerU, out double flaredMm, out double transitionMm)
        {
            flaredMm = 0;
            transitionMm = 0;
            // A unit scale of zero or less is taken as 1.
            if (mmPerU <= 0) mmPerU = 1;
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // Only lightweight polylines carrying a cut id and a flared or transition role are
                // measured.
                if (id.IsErased || id.ObjectClass.DxfName != "LWPOLYLINE") continue;
                Curve cv = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (cv == null || IdOf(cv).Length == 0) continue;
                string role = RoleOf(cv);
                if (role != "flared" && role != "transition") continue;
                // A piece with any LS_PLANT XData is taken as carrying an item and skipped.
                using (ResultBuffer plant = cv.GetXDataForApplication("LS_PLANT"))
                {
                    if (plant != null) continue;
                }
                double mm;
                // The length is the distance at the end parameter, scaled to mm; a curve that
                // cannot be measured is skipped.
                try { mm = cv.GetDistanceAtParameter(cv.EndParam) * mmPerU; }
                catch { continue; }
                if (role == "flared") flaredMm += mm;
                else transitionMm += mm;
            }
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Static, so it carries across commands and drawings for the session; 150 mm is the first
        /// default.
        /// </summary>
        private static double _lastKerbMm = 150;
    }
}
