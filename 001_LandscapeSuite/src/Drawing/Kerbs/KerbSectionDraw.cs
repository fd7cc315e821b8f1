using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Kerbs
{
    /// <summary>
    /// Run section to a 1:10 detail (session 193). Pick a kerb or PCC run
    /// and it is <b>drawn from the build-up</b> on its own section layer —
    /// centreline on top, toe offset out, each layer's thickness down:
    /// no section block to maintain.
    /// NOT a stamp — nothing is written to the run.
    /// </summary>
    public static class KerbSectionDraw
    {
        public const string LayerDefault = "L-DETL-KERB";

        /// <summary>The layer the section draws on — the Tool Layers registry (0.11.2).</summary>
        public static string Layer => LandscapeSuite.Core.ToolLayers.Of(
            LandscapeSuite.Core.ToolLayers.KerbSections);

        /// <summary>
        /// Which run this command was started for (0.13.3) — set by
        /// <c>Start</c>, consumed by the very next <c>Typed</c>. The word
        /// the user clicked is what the prompt and the detail title SHOW:
        /// every run flows through here, so a switch that kept saying
        /// "Kerb section" hid the truth on every section for two releases.
        /// </summary>
        private static string _startedFor;

        /// <summary>The registered doorway: arm the reader for this run. Deferred
        /// one cycle (QueuedCommand, 0.16.3) — 0.16.2 arrived here from the
        /// doorway's own menu and fired mid-command, so the pick was ALREADY
        /// made before this ran and "Pick a run" became "Pick a picture".</summary>
        public static void Start(string sort)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // A null sort is stored as empty so Typed never has to test for null.
            _startedFor = sort ?? "";
            QueuedCommand.Mark();
            // The two cancel characters end whatever command is active before the section command
            // runs; the trailing space submits it.
            doc.SendStringToExecute("\x03\x03_.LSRUNSECTION ", true, false, true);
        }

        /// <summary>
        /// The site card of whatever a run is built on (0.15.16) — read the
        /// way Measure/Quote/Schedule read it, so Sections can cut a parked
        /// shed's plan and a wall's leg cycle. Null for anything without a
        /// card, or when the card can't be reached.
        /// </summary>
        internal static LandscapeSuite.Core.SiteElements.SiteCard SiteCardOf(KerbRule rule)
        {
            if (rule == null) return null;
            try
            {
                string category = LandscapeSuite.Core.SiteElements.SiteRead.CardOf(rule.ItemId, rule.PickedKey);
                if (string.IsNullOrEmpty(category)) return null;
                string pickedCode;
                var pick = Db.VariantValsOf(rule.ItemId, rule.PickedKey, out pickedCode);
                // Walls are read through their own reader; every other category goes through the
                // general card table.
                return category == "Wall"
                    ? LandscapeSuite.Core.SiteElements.SiteRead.Wall(rule.PickedKey, pick)
                    : LandscapeSuite.Core.SiteElements.SiteCards.Of(category, rule.PickedKey, pick);
            }
            catch (System.Exception ex)
            {
                // The card is how a run WITH one gets cut (0.16.1) — losing it
                // must not be invisible, or a card-cut runs as a
                // strip detail with nothing said.
                LandscapeSuite.Core.Fault.Note("KerbSectionDraw — the run's card was not read; the kerb section stands", ex);
                return null;
            }
        }

        /// <summary>The pick, then the drawing.</summary>
        public static void Typed()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            string forSort = _startedFor ?? "";      // the doorway's word, used once
            // Clearing the word here means a later call that did not pass through Start reads it
            // as empty rather than reusing the previous run's word.
            _startedFor = null;

            // The word this run answers to, from the single wording table —
            // every straight line that follows says the same word.
            var eo = new PromptEntityOptions(
                "\n" + Brand.LinePrefix + " " + RunSectionWords.Pick(forSort));
            eo.SetRejectMessage("\nThat is not a run.");
            eo.AddAllowedClass(typeof(Curve), false);
            eo.AddAllowedClass(typeof(BlockReference), false);
            var pr = ed.GetEntity(eo);
            if (pr.Status != PromptStatus.OK) return;

            KerbRule rule = null;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                string id = KerbRun.RunIdOf(tr.GetObject(pr.ObjectId, OpenMode.ForRead));
                // An entity with no run id yields an empty id, and no record is looked up for it.
                var rec = id.Length == 0 ? null : RunRecords.Read(db, tr, id);
                if (rec != null) rule = KerbRule.Parse(rec.Extra);
                tr.Commit();
            }
            // A missing record and a record whose Extra does not parse both end here with the same
            // message.
            if (rule == null)
            {
                HostedRuns.Say(ed, RunSectionWords.NotARun(forSort));
                return;
            }

            // The run's own sort names the detail: a manual line asked for a
            // KERB section is still a kerb, whatever the locale reported —
            // the 0.13.3 report that manual kerbs read "Slab Section".
            string sort = "";
            try { sort = HardKind.RunSort(rule.ItemId, rule.PickedKey); }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("KerbSectionDraw — the run's sort was not read", ex); }
            // When the run's own sort cannot be read, the doorway's word is used, and "Kerb" only
            // when neither gives a name.
            if (sort.Length == 0) sort = forSort.Length > 0 ? forSort : "Kerb";

            BlockDef def = Db.BlockJobFirst(rule.ItemId);
            if (def == null)
            {
                HostedRuns.Say(ed, RunSectionWords.Title(sort) + ": " + rule.ItemName + " is not on the project.");
                return;
            }

            KerbSpec spec = KerbSpec.Of(rule.ItemId, rule.PickedKey, Db.VariantValsOf(rule.ItemId, rule.PickedKey, out string variantCode));

            // Build-up under the nose — edges / bands, top down, the edge wash out.
            var bands = new List<KerbSectionLayer>();
            try
            {
                var bu = (Db.GetVariantBuildUps(rule.ItemId, rule.PickedKey) ?? new List<VariantBuildUp>()).FirstOrDefault();
                if (bu != null)
                    foreach (var l in bu.Layers.Where(x => x.Kind == "band").OrderBy(x => x.Sort))
                        bands.Add(new KerbSectionLayer { Name = string.IsNullOrEmpty(l.Name) ? "Layer" : l.Name, ThicknessMm = l.ThicknessMm });
                // Only drop the first band when another remains, so a single-band build-up still
                // draws that band rather than an empty section.
                if (bands.Count > 1) bands.RemoveAt(0);   // band 0 is the extruded top — the curb is the nose
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("KerbSectionDraw — the build-up was not read", ex); }

            // What the V says this cut is — so the detail can rebuild to the V's rise.
            string shape;
            try { shape = VariantCode.Of(def, rule.PickedKey); } catch { shape = null; }

            // A COPING detail (0.13.3) has its own anatomy — slab / groove /
            // wall / cutback against the arrows — built from the CHANNEL's
            // groove width, read the same way the channel marks read
            // it. A kerb asks with their defaults, so a kerb cut reads nothing.
            double grooveWidth = 20.0;
            double grooveDepth = 15.0;
            if (spec.IsCoping)
            {
                try
                {
                    string p;
                    var r = AccessProfile.Resolve(out p);
                    // The groove is taken from the profile only when its width is positive; a zero
                    // depth keeps the 15 mm default while the width still applies.
                    if (r != null && r["groove_w"] > 0)
                    {
                        grooveWidth = r["groove_w"];
                        grooveDepth = r["groove_d"] > 0 ? r["groove_d"] : grooveDepth;
                    }
                }
                catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("KerbSectionDraw — the Code Profile's groove was not read", ex); }
            }
            LandscapeSuite.Core.Kerbs.SectionDrawn sec = spec.IsCoping
                ? CopingSection.Of(CopingSpec.Of(spec, Db.VariantValsOf(rule.ItemId, rule.PickedKey, out _), grooveWidth, grooveDepth), shape)
                : KerbSection.Of(spec, shape, bands);
            // This follows the coping section build so the title and prompt say "Coping" even when
            // the run's sort said otherwise.
            if (spec.IsCoping) sort = "Coping";     // the detail reads as a coping's, whatever the shop calls the picked code

            // A cut run (0.15.16) is NOT (just) a kerb profile: when its card
            // says how it is CUT — a wall, a parked shed, a built terrace —
            // the card's own section is the drawing, and the profile cut is
            // the fallback for a run no card describes. Both answer to the
            // one card, the card to the V's code.
            var card = SiteCardOf(rule);
            if (card != null)
            {
                string coping = null;
                if (card is LandscapeSuite.Core.SiteElements.WallCard wall && wall.Coping != null
                    && !string.IsNullOrEmpty(wall.Coping.Code))
                    coping = wall.Coping.Code;
                var cardSec = LandscapeSuite.Core.SiteElements.SiteSection.Drawn(card, shape, coping);
                // A card that yields no section leaves the profile cut in place, so every run
                // still gets a drawing.
                if (cardSec != null) sec = cardSec;
            }

            string title = RunSectionWords.Title(sort);
            var pt = ed.GetPoint("\n" + Brand.LinePrefix + " " + RunSectionWords.Where(sort));
            if (pt.Status != PromptStatus.OK) return;
            var ucs = ed.CurrentUserCoordinateSystem;
            var ins = pt.Value.TransformBy(ucs);
            var xAxis = Vector3d.XAxis.TransformBy(ucs);
            // The UCS X axis in world terms gives the section's turn, so the detail lies square to
            // the user's current coordinate system rather than to world X.
            double turn = Math.Atan2(xAxis.Y, xAxis.X);
            double mmPerU = ThumbnailService.MmPerUnitOf(db);
            // A zero, negative or NaN scale would divide every point by nothing, so the scale
            // falls back to one millimetre per unit.
            if (!(mmPerU > 0)) mmPerU = 1.0;

            var place = new LayPlace(new LayPt(ins.X, ins.Y), turn * 180.0 / Math.PI);
            Func<LayPt, Point2d> P = q =>
            {
                var w = place.ToWorld(new LayPt(q.X / mmPerU, q.Y / mmPerU));
                // The section is built in millimetres; mmPerU converts to drawing units, so at 1
                // mm per unit a 150 mm step is 150 units, at 1000 mm per unit it is 0.15.
                return new Point2d(w.X, w.Y);
            };

            int created = 0;
            // All entities are added in one transaction inside the document, which is why one undo
            // removes the whole detail.
            CommandBridge.RunInDocument((d, tr) =>
            {
                var space = (BlockTableRecord)tr.GetObject(d.Database.CurrentSpaceId, OpenMode.ForWrite);
                var layer = LayerState.Ensure(d.Database, tr, Layer);
                Action<List<LayPt>, bool> surface = (pts, closed) =>
                {
                    var poly = new Polyline();
                    poly.SetDatabaseDefaults(d.Database);
                    for (int i = 0; i < pts.Count; i++) poly.AddVertexAt(i, P(pts[i]), 0, 0, 0);
                    poly.Closed = closed;
                    poly.Elevation = ins.Z;
                    // A null layer id leaves each entity on the database's current layer from
                    // SetDatabaseDefaults.
                    if (!layer.IsNull) poly.LayerId = layer;
                    space.AppendEntity(poly);
                    tr.AddNewlyCreatedDBObject(poly, true);
                    created++;
                };
                foreach (var c in sec.Closed) surface(c, true);
                foreach (var c in sec.Open) surface(c, false);
                foreach (var w in sec.Words)
                {
                    var txt = new DBText();
                    txt.SetDatabaseDefaults(d.Database);
                    var p = P(w.Key);
                    txt.Position = new Point3d(p.X, p.Y, ins.Z);
                    // Text is 25 mm tall at drawing scale, so on a 1 mm per unit drawing it is 25
                    // units high.
                    txt.Height = 25.0 / mmPerU;
                    txt.Rotation = turn;
                    txt.TextString = w.Value;
                    if (!layer.IsNull) txt.LayerId = layer;
                    space.AppendEntity(txt);
                    tr.AddNewlyCreatedDBObject(txt, true);
                    created++;
                }
            });
            // The shape code names the detail when it was read; otherwise the item's name is
            // shown.
            HostedRuns.Say(ed, title + " · " + (shape ?? rule.ItemName)
                + " drawn for a 1:10 detail (" + created + " objects on " + Layer + ") · one Ctrl+Z takes it back.");
        }
    }

    /// <summary>
    /// The free link from a run to whatever it sits on (0.13.1): a
    /// <c>LS_HOST</c> stamp holding the host's HANDLE, a print of its
    /// SHAPE, and an area's loops — so ribbon movement can carry the run
    /// and the runs can carry an area out, wherever the host went.
    /// Query.cs's WriteHost/ClearHost/AreasTan/HostLengths stay the
    /// single-host path its export and in-dialog nudge use; these add
    /// the multi-host and detach cases its model didn't have.
    /// </summary>
    public static class RunHostStamp
    {
        /// <summary>The run's host stamp → the parsed link; null when absent.</summary>
        public static LandscapeSuite.Core.Kerbs.RunHost Read(DBObject run)
        {
            if (run == null) return null;
            try
            {
                return RunHost.Parse(SetOut.SetOutStore.Words(run, "LS_HOST"));
            }
            catch { return null; }
        }

        /// <summary>Stamp a host link onto a run inside a transaction —
        /// unhosted links leave the run untouched.</summary>
        public static bool Write(Database db, Transaction tr, DBObject run,
            LandscapeSuite.Core.Kerbs.RunHost host)
        {
            // An unhosted link writes nothing and reports false, so a stale stamp is never
            // overwritten by an empty one.
            if (run == null || host == null || !host.Hosted) return false;
            return SetOut.SetOutStore.SetWords(db, tr, run, "LS_HOST", host.Words(), "a run's host");
        }

        /// <summary>Take a run's host stamp off — its ARA is left (a run whose
        /// host is gone keeps its record; Query labels it detached).</summary>
        public static void Clear(Database db, Transaction tr, DBObject run)
        {
            // A run without the stamp is left untouched, so clearing twice does nothing.
            if (run == null || !SetOut.SetOutStore.Has(run, "LS_HOST")) return;
            // The application name must be registered before xdata under it can be set.
            SetOut.SetOutStore.EnsureApp(db, tr, "LS_HOST");
            // Writing the application name with no values removes this run's LS_HOST data while
            // leaving other xdata alone.
            XDataGuard.Set(run, new ResultBuffer(new TypedValue(1001, "LS_HOST")), "a run's host let go");
        }

        /// <summary>The host entity opened for read, or null when it is gone.</summary>
        public static Autodesk.AutoCAD.DatabaseServices.Entity HostOf(Database db, Transaction tr, string handle)
        {
            var id = RunRecords.ByHandle(db, handle);
            if (id.IsNull) return null;
            // A handle that resolves to an erased or non-entity object gives null, the same as a
            // missing host.
            try { return tr.GetObject(id, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity; }
            catch { return null; }
        }

        /// <summary>What to stamp as the host's SHAPE — the handle's mirror:
        /// a curve's span and window, an area's loops. "" when
        /// the host can't be read as a line or an area.</summary>
        public static string Print(Database db, Autodesk.AutoCAD.DatabaseServices.Entity host)
        {
            if (host == null) return "";
            double mmPerU = 1.0;
            try { mmPerU = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db); } catch { mmPerU = 1.0; }
            if (!(mmPerU > 0)) mmPerU = 1.0;
            // The fingerprint grain is 0.1 mm in drawing units, so at 1000 mm per unit it is
            // 0.0001.
            double grain = 0.1 / mmPerU;
            try
            {
                if (host is Curve curve)
                {
                    var path = BlockPlacer.PathOf(curve);
                    return path == null ? "" : path.Fingerprint(grain);
                }
                if (host is Hatch hatch)
                {
                    var loops = LayHatch.Loops(hatch, 1.0,
                        null);
                    return loops == null ? "" : KerbHostPrint.OfLoops(loops, grain);
                }
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("RunHostStamp.Print — the host's shape was not read", ex); }
            return "";
        }

        /// <summary>An area's loops — a hatch's boundary loops as points, or a
        /// closed polygon read as one loop. Empty when the host is not an
        /// area, so AreasTan can carry it and Areas can cut it
        /// (0.13.1/0.13.2: the link now works both ways).</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.IList<LandscapeSuite.Core.Lay.LayPt>>
            AreaLoops(Autodesk.AutoCAD.DatabaseServices.Entity area)
        {
            var loopsOut = new System.Collections.Generic.List<System.Collections.Generic.IList<LandscapeSuite.Core.Lay.LayPt>>();
            if (area is Hatch hatch)
            {
                var hl = LayHatch.Loops(hatch, 1.0, null);
                if (hl != null) loopsOut.AddRange(hl);
                return loopsOut;
            }
            if (area is Curve curve)
            {
                var path = BlockPlacer.PathOf(curve);
                if (path == null) return loopsOut;
                var pts = new System.Collections.Generic.List<LayPt>();
                for (int i = 0; i < path.Count; i++) pts.Add(new LayPt(path.X(i), path.Y(i)));
                // A closing vertex that repeats the first within 1e-9 is dropped so the loop does
                // not hold the same corner twice.
                if (pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).Length < 1e-9) pts.RemoveAt(pts.Count - 1);
                // Fewer than three distinct points enclose no area, so such a curve returns no
                // loop.
                if (pts.Count >= 3) loopsOut.Add(pts);
            }
            return loopsOut;
        }
    }
}
