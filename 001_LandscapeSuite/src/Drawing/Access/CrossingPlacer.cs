using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.CarParks;
using LandscapeSuite.UI;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Cp = LandscapeSuite.Core.CarParks;

namespace LandscapeSuite.Drawing.Access
{
    /// <summary>
    /// The Crossing — where a path crosses a car park aisle. LSCROSSING asks for the aisle edge,
    /// measures the aisle across, and runs the crossing jig (Tab the type, Enter lays, Window the
    /// options); laying it again REPLACES the regions of its record. A crossing is kept as its
    /// record (the place and the cells) in the drawing's LS_CROSSING dictionary; its regions carry
    /// the record's id. A sibling of the Kerb Cut, kept the same way.
    /// </summary>
    public static class CrossingPlacer
    {
        /// <summary>The crossing's layer, as the tool layers resolve it.</summary>
        public static string Layer { get { return ToolLayers.Of(ToolLayers.Crossings); } }

        /// <summary>How far across the aisle a far edge is looked for.</summary>
        private const double ProbeMm = 20000;
        /// <summary>Hits nearer than this to the start are the near edge itself.</summary>
        private const double NearMm = 10;
        /// <summary>How far from its record an aisle edge is looked for when it is judged.</summary>
        private const double ReachMm = 2000;

        private static string _pDoc;
        private static ObjectId[] _pIds;
        private static bool _pKind;
        private static DateTime _pAt;

        // ------------------------------------------------------------ words

        /// <summary>A length in mm said in the drawing's unit, with the unit.</summary>
        public static string Len(double mm, double mmPerU, string unit)
        {
            return CarParkPlacer.Len(mm, mmPerU, unit, true);
        }

        internal static void Say(Editor ed, string s)
        {
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " LSCROSSING › " + s); }
            catch { }
        }

        /// <summary>The laying job — the project open now, or "".</summary>
        public static string JobId()
        {
            try { return Db.CurrentProjectId(); }
            catch { return ""; }
        }

        /// <summary>The cells a crossing of a type is laid with: the project's saved type, else the profile's.</summary>
        public static CrossingCells TypeCells(CrossingType t, Cp.CarParkProfile profile)
        {
            if (profile == null)
            {
                string why;
                try { profile = Cp.CarParkProfile.Resolve(out why); } catch { profile = null; }
            }
            return CrossingTypeCells.Get(t, profile, k => Db.GetSetting(k));
        }

        // ------------------------------------------------------------ the record

        /// <summary>Every crossing kept in the drawing.</summary>
        public static List<CrossingRecord> ReadAll(Database db, Transaction tr)
        {
            var all = new List<CrossingRecord>();
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(CrossingRecord.Dict)) return all;
            var dict = (DBDictionary)tr.GetObject(nod.GetAt(CrossingRecord.Dict), OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in dict)
            {
                var xr = tr.GetObject(entry.Value, OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) continue;
                var json = new StringBuilder();
                foreach (TypedValue tv in xr.Data)
                    if (tv.TypeCode == 1) json.Append(tv.Value as string);
                // A record whose JSON does not read is skipped.
                var rec = CrossingRecord.FromJson(json.ToString());
                if (rec != null) all.Add(rec);
            }
            return all;
        }

        /// <summary>The crossings laid in the drawing that still have a region in it.</summary>
        public static List<CrossingRecord> Laid(Database db, Transaction tr)
        {
            var recs = ReadAll(db, tr);
            if (recs.Count == 0) return recs;
            var drawn = new HashSet<string>(Regions(db, tr, null).Select(kv => kv.Key), StringComparer.Ordinal);
            return recs.Where(r => drawn.Contains(r.Id)).ToList();
        }

        /// <summary>Each laid crossing with the engine's answer for it, for the takeoffs.</summary>
        public static List<KeyValuePair<CrossingRecord, CrossingResult>> Results(Database db, Transaction tr)
        {
            return Laid(db, tr).Select(r => new KeyValuePair<CrossingRecord, CrossingResult>(r, CrossingEngine.Lay(r.Site, r.Cells))).ToList();
        }

        private static CrossingRecord Read(Database db, Transaction tr, string id)
        {
            return ReadAll(db, tr).FirstOrDefault(r => r.Id == id);
        }

        private static void Write(Database db, Transaction tr, CrossingRecord r)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary dict;
            if (nod.Contains(CrossingRecord.Dict))
                dict = (DBDictionary)tr.GetObject(nod.GetAt(CrossingRecord.Dict), OpenMode.ForWrite);
            else
            {
                nod.UpgradeOpen();
                dict = new DBDictionary();
                nod.SetAt(CrossingRecord.Dict, dict);
                tr.AddNewlyCreatedDBObject(dict, true);
            }
            if (dict.Contains(r.Id))
            {
                var old = dict.Remove(r.Id);
                if (!old.IsNull && !old.IsErased) tr.GetObject(old, OpenMode.ForWrite).Erase();
            }
            var rb = new ResultBuffer();
            // In chunks of 1000 characters, joined again by ReadAll.
            foreach (string chunk in BorderRecord.Chunks(r.ToJson(), 1000))
                rb.Add(new TypedValue(1, chunk));
            var xr = new Xrecord { Data = rb };
            dict.SetAt(r.Id, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        /// <summary>Writes the island a crossing is cut through onto its record, so Re-Lay keeps it.</summary>
        public static void SetIsland(Database db, Transaction tr, string id, double islandMm, double pathMm,
            double kerbMm, string pathName)
        {
            var rec = Read(db, tr, id);
            if (rec == null) return;
            rec.IslandMm = Math.Max(0, islandMm);
            rec.PathMm = pathMm;
            rec.KerbMm = kerbMm;
            rec.PathName = pathName ?? "";
            Write(db, tr, rec);
        }

        // ------------------------------------------------------------ the regions

        /// <summary>The crossing an object belongs to, or null; with its role.</summary>
        private static string IdOf(DBObject o, out string role)
        {
            role = "";
            try
            {
                using (var rb = o.GetXDataForApplication(CrossingIdentity.AppName))
                {
                    if (rb == null) return null;
                    var words = new List<string>();
                    foreach (TypedValue tv in rb) if (tv.TypeCode == 1000) words.Add(tv.Value as string);
                    return CrossingIdentity.Parse(words, out role);
                }
            }
            catch { return null; }
        }

        /// <summary>The regions in model space by the crossing they belong to (one crossing, or all with null).</summary>
        private static List<KeyValuePair<string, ObjectId>> Regions(Database db, Transaction tr, string only)
        {
            var list = new List<KeyValuePair<string, ObjectId>>();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                var o = tr.GetObject(id, OpenMode.ForRead);
                if (o == null || o.IsErased) continue;
                string role;
                string cr = IdOf(o, out role);
                if (cr != null && (only == null || cr == only)) list.Add(new KeyValuePair<string, ObjectId>(cr, id));
            }
            return list;
        }

        /// <summary>
        /// Draws the crossing of the record into the space, replacing the regions it had, and keeps
        /// the record. What the engine refuses or fits short is said in <paramref name="warn"/>.
        /// </summary>
        public static CrossingResult Draw(Database db, Transaction tr, BlockTableRecord ms, CrossingRecord rec,
            double mmPerU, List<string> warn)
        {
            if (!(mmPerU > 0)) mmPerU = 1;
            foreach (var kv in Regions(db, tr, rec.Id)) tr.GetObject(kv.Value, OpenMode.ForWrite).Erase();
            var res = CrossingEngine.Lay(rec.Site, rec.Cells);
            if (!res.Fits && warn != null) warn.Add(CrossingEngine.Line(res, v => Len(v, mmPerU, ThumbnailService.UnitShortOf(db) ?? "mm")));
            BlockPlacer.EnsureApp(db, tr, CrossingIdentity.AppName);
            var layer = LayerState.Ensure(db, tr, Layer, 30);
            if (!ms.IsWriteEnabled) ms.UpgradeOpen();
            double du = 1.0 / mmPerU;
            foreach (var p in res.Pieces)
            {
                if (p.Pts == null || p.Pts.Count < 2) continue;
                var pl = new Polyline();
                pl.SetDatabaseDefaults(db);
                for (int i = 0; i < p.Pts.Count; i++) pl.AddVertexAt(i, new Point2d(p.Pts[i].X * du, p.Pts[i].Y * du), 0, 0, 0);
                pl.Closed = true;
                pl.LayerId = layer;
                pl.ColorIndex = RoleColour(p.Role, rec.Cells);
                ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                var rb = new ResultBuffer(new TypedValue(1001, CrossingIdentity.AppName));
                foreach (var w in CrossingIdentity.Words(rec.Id, p.Role, rec.Cells.Type, rec.JobId)) rb.Add(new TypedValue(1000, w));
                pl.XData = rb;
            }
            rec.MmPerUnit = mmPerU;
            Write(db, tr, rec);
            return res;
        }

        /// <summary>The colour a piece is drawn in — as the jig previews it.</summary>
        private static int RoleColour(string role, CrossingCells c)
        {
            switch (role)
            {
                case "band": case "surface": return 8;
                case "bar": case "dash": return CrossingCells.Aci(c.Paint);
                case "tactile": return 40;
                default: return 30;
            }
        }

        // ------------------------------------------------------------ the aisle as it stands

        /// <summary>The curves an aisle edge is looked for among, met once for many crossings.</summary>
        public sealed class Curves
        {
            public readonly List<Curve> Items = new List<Curve>();

            /// <summary>The curves of model space (and, unless modelOnly, of the layouts), not the crossings' own regions.</summary>
            public static Curves Of(Database db, Transaction tr, bool modelOnly)
            {
                var c = new Curves();
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var model = SymbolUtilityServices.GetBlockModelSpaceId(db);
                foreach (ObjectId bid in bt)
                {
                    var btr = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
                    if (!btr.IsLayout || (modelOnly && bid != model)) continue;
                    foreach (ObjectId id in btr)
                    {
                        var cv = tr.GetObject(id, OpenMode.ForRead) as Curve;
                        if (cv == null || cv.IsErased) continue;
                        string role;
                        if (IdOf(cv, out role) != null) continue;
                        c.Items.Add(cv);
                    }
                }
                return c;
            }
        }

        private static LayPt P(Point3d p, double mmPerU) { return new LayPt(p.X * mmPerU, p.Y * mmPerU); }

        /// <summary>
        /// The nearest point on a curve to a place (mm), and the curve's direction there; only
        /// curves of the handle (when it names one), else of the layer (when given), are looked at.
        /// </summary>
        private static bool Nearest(IEnumerable<Curve> curves, LayPt a, double mmPerU, string handle, string layer,
            double reachMm, out Curve best, out LayPt at, out LayPt dir)
        {
            best = null; at = a; dir = new LayPt(1, 0);
            double bestD = reachMm;
            var q = new Point3d(a.X / mmPerU, a.Y / mmPerU, 0);
            foreach (var cv in curves)
            {
                if (!string.IsNullOrEmpty(handle)) { if (!string.Equals(cv.Handle.ToString(), handle, StringComparison.OrdinalIgnoreCase)) continue; }
                else if (!string.IsNullOrEmpty(layer) && !string.Equals(cv.Layer, layer, StringComparison.OrdinalIgnoreCase)) continue;
                Point3d on;
                try { on = cv.GetClosestPointTo(q, false); } catch { continue; }
                double d = Math.Sqrt((on.X - q.X) * (on.X - q.X) + (on.Y - q.Y) * (on.Y - q.Y)) * mmPerU;
                if (d > bestD) continue;
                Vector3d t;
                try { t = cv.GetFirstDerivative(cv.GetParameterAtPoint(on)); } catch { continue; }
                if (t.Length < 1e-12) continue;
                bestD = d; best = cv; at = P(on, mmPerU);
                dir = new LayPt(t.X / t.Length, t.Y / t.Length);
            }
            return best != null;
        }

        /// <summary>
        /// Looks across from a place (mm) along a direction for the first edge beyond the near
        /// one, within 20 m: the distance to it in mm, or 0 when none is found.
        /// </summary>
        public static double ProbeIn(Database db, Transaction tr, LayPt a, LayPt march, double mmPerU)
        {
            if (!(mmPerU > 0)) mmPerU = 1;
            double l = march.Length;
            if (l < 1e-9) return 0;
            var u = new LayPt(march.X / l, march.Y / l);
            var ray = new Line(new Point3d(a.X / mmPerU, a.Y / mmPerU, 0),
                new Point3d((a.X + u.X * ProbeMm) / mmPerU, (a.Y + u.Y * ProbeMm) / mmPerU, 0));
            var plane = new Plane(Point3d.Origin, Vector3d.ZAxis);
            double best = 0;
            foreach (var cv in Curves.Of(db, tr, true).Items)
            {
                var pts = new Point3dCollection();
                try { ray.IntersectWith(cv, Intersect.OnBothOperands, plane, pts, IntPtr.Zero, IntPtr.Zero); }
                catch { continue; }
                foreach (Point3d p in pts)
                {
                    double d = (P(p, mmPerU) - a).Dot(u);
                    if (d > NearMm && (best <= 0 || d < best)) best = d;
                }
            }
            return best;
        }

        /// <summary>The kerb line under the place clicked (mm): its handle and layer, or empty for none.</summary>
        public static void EdgeUnder(Database db, Transaction tr, LayPt a, double mmPerU, out string handle, out string layer)
        {
            handle = ""; layer = "";
            Curve c; LayPt at, dir;
            if (!Nearest(Curves.Of(db, tr, true).Items, a, mmPerU, null, null, NearMm, out c, out at, out dir)) return;
            handle = c.Handle.ToString();
            layer = c.Layer ?? "";
        }

        /// <summary>
        /// How a laid crossing stands against its aisle edge as the drawing has it now: "" in
        /// place, else what moved. <paramref name="curves"/> may be null (the curves are met here).
        /// </summary>
        public static string Stale(Database db, Transaction tr, CrossingRecord rec, double mmPerU,
            Func<double, string> len, Curves curves)
        {
            if (rec == null) return "";
            if (!(mmPerU > 0)) mmPerU = 1;
            LayPt at, dir; double aisle;
            bool found = EdgeNow(db, tr, rec, mmPerU, curves, out at, out dir, out aisle);
            return CrossingCheck.Judge(rec.Site, found, at, dir, aisle, len);
        }

        private static bool EdgeNow(Database db, Transaction tr, CrossingRecord rec, double mmPerU, Curves curves,
            out LayPt at, out LayPt dir, out double aisle)
        {
            aisle = 0;
            var items = (curves ?? Curves.Of(db, tr, true)).Items;
            Curve c;
            // The edge by its handle first; a handle that is gone falls back to the edge's layer.
            bool found = Nearest(items, rec.Site.A, mmPerU, rec.EdgeHandle, rec.EdgeLayer, ReachMm, out c, out at, out dir);
            if (!found && !string.IsNullOrEmpty(rec.EdgeHandle))
                found = Nearest(items, rec.Site.A, mmPerU, null, rec.EdgeLayer, ReachMm, out c, out at, out dir);
            if (!found) return false;
            // The edge keeps the way the record's aisle runs.
            if (dir.Dot(rec.Site.Dir) < 0) dir = new LayPt(-dir.X, -dir.Y);
            var site = rec.Site.Copy(); site.A = at; site.Dir = dir;
            aisle = ProbeIn(db, tr, at, site.V, mmPerU);
            return true;
        }

        // ------------------------------------------------------------ the acts

        /// <summary>Re-Lay: the crossing laid again on its aisle edge as it is now.</summary>
        public static void RelayAct(string id) { Relay(id, false); }

        /// <summary>Re-Lay as its type: the crossing takes its type's cells now, and is laid again.</summary>
        public static void RelayAsTypeAct(string id) { Relay(id, true); }

        private static void Relay(string id, bool asType)
        {
            ActCommands.Run("LSCROSSING", () =>
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null || string.IsNullOrEmpty(id)) return;
                string said = null;
                CommandBridge.RunInDocument((d, tr) =>
                {
                    var db = d.Database;
                    var rec = Read(db, tr, id);
                    if (rec == null) { said = "that crossing has no record in this drawing."; return; }
                    double mmPerU = ThumbnailService.MmPerUnitOf(db);
                    if (!(mmPerU > 0)) mmPerU = 1;
                    LayPt at, dir; double aisle;
                    if (EdgeNow(db, tr, rec, mmPerU, null, out at, out dir, out aisle))
                    {
                        rec.Site.A = at; rec.Site.Dir = dir;
                        if (aisle > 0) rec.Site.AisleMm = aisle;
                    }
                    if (asType)
                    {
                        double width = rec.Cells.WidthMm;
                        rec.Cells = TypeCells(rec.Cells.Type, null).Copy();
                        rec.Own = false;
                        if (width > 0) rec.Cells.WidthMm = width;
                    }
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    var warn = new List<string>();
                    Draw(db, tr, ms, rec, mmPerU, warn);
                    said = rec.Name + " laid again" + (asType ? " as its type" : "") + " — one Ctrl+Z takes it back."
                        + (warn.Count > 0 ? " " + string.Join(" ", warn.ToArray()) : "");
                });
                if (said != null) Say(doc.Editor, said);
            });
        }

        /// <summary>Shows a crossing's regions: selected, the view on them.</summary>
        public static void ShowAct(string id)
        {
            ActCommands.Run("LSCROSSING", () =>
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                var ids = new List<ObjectId>();
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    ids.AddRange(Regions(doc.Database, tr, id).Select(kv => kv.Value));
                    tr.Commit();
                }
                if (ids.Count == 0) { Say(doc.Editor, "that crossing has nothing drawn in this drawing."); return; }
                Lights.Show(doc, ids, LightCase.HealthShow, LightLook.ShowChip("Crossing", ids.Count), null);
            });
        }

        /// <summary>
        /// Remember the selection ahead of the command (and whether its type is to be edited),
        /// then restart LSCROSSING from a fresh prompt, which picks it up.
        /// </summary>
        public static void AskEdit(bool kind)
        {
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                var implied = new ObjectId[0];
                try
                {
                    var sel = doc.Editor.SelectImplied();
                    if (sel.Status == PromptStatus.OK && sel.Value != null) implied = sel.Value.GetObjectIds();
                }
                catch { implied = new ObjectId[0]; }
                _pDoc = doc.Name; _pIds = implied; _pKind = kind; _pAt = DateTime.UtcNow;
                QueuedCommand.Mark();
                doc.SendStringToExecute("\x03\x03_.LSCROSSING ", true, false, false);
            }
            catch { }
        }

        /// <summary>The selection AskEdit left, once, in the same drawing, within ten seconds.</summary>
        private static ObjectId[] TakePending(Document doc, out bool kind)
        {
            var ids = _pIds; kind = _pKind;
            _pIds = null;
            if (ids == null || doc == null || !string.Equals(_pDoc, doc.Name, StringComparison.OrdinalIgnoreCase)
                || (DateTime.UtcNow - _pAt).TotalSeconds > 10) return null;
            return ids;
        }

        /// <summary>
        /// LSCROSSING. A crossing selected ahead (Edit This Crossing / Edit Its Type) opens its
        /// window; otherwise the aisle edge is clicked, the aisle measured across, and the jig
        /// lays the crossing where the path goes.
        /// </summary>
        public static void Typed()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor; var db = doc.Database;
            if (DrawingLock.Refuse("LSCROSSING")) return;
            string unit = ThumbnailService.UnitShortOf(db);
            if (unit == null)
            {
                Say(ed, "this drawing has no unit, and neither does the project — a crossing cannot be laid at true size in an unknown unit.");
                return;
            }
            double mmPerU = ThumbnailService.MmPerUnitOf(db);
            if (!(mmPerU > 0)) mmPerU = 1;
            string why;
            Cp.CarParkProfile profile;
            try { profile = Cp.CarParkProfile.Resolve(out why); } catch { profile = new Cp.CarParkProfile(); }

            bool kind;
            var pending = TakePending(doc, out kind);
            if (pending == null)
            {
                var sel = ed.SelectImplied();
                if (sel.Status == PromptStatus.OK && sel.Value != null) pending = sel.Value.GetObjectIds();
            }
            if (pending != null && pending.Length > 0)
            {
                CrossingRecord rec = null;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var pid in pending)
                    {
                        if (pid.IsNull || pid.IsErased) continue;
                        string role;
                        string cr = IdOf(tr.GetObject(pid, OpenMode.ForRead), out role);
                        if (cr != null) { rec = Read(db, tr, cr); if (rec != null) break; }
                    }
                    tr.Commit();
                }
                if (rec != null)
                {
                    if (kind) OpenType(doc, rec.Cells.Type, profile, unit, mmPerU);
                    else Open(doc, rec, profile, unit, mmPerU, true);
                    return;
                }
            }

            // ---- the aisle edge ----
            var pe = new PromptEntityOptions("\n" + Brand.LinePrefix + " Click the aisle edge where the path crosses it: ");
            pe.SetRejectMessage("\nan aisle edge is a line, an arc or a polyline.");
            pe.AddAllowedClass(typeof(Curve), false);
            var per = ed.GetEntity(pe);
            if (per.Status != PromptStatus.OK) { Say(ed, "nothing laid."); return; }
            var where = new CrossingWhere();
            string edgeHandle = "", edgeLayer = "";
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var cv = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Curve;
                var click = per.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem);
                var on = cv.GetClosestPointTo(click, false);
                var t = cv.GetFirstDerivative(cv.GetParameterAtPoint(on));
                if (t.Length < 1e-12) { tr.Commit(); Say(ed, "that edge has no direction there — nothing laid."); return; }
                var a = P(on, mmPerU);
                var dir = new LayPt(t.X / t.Length, t.Y / t.Length);
                where.Z = on.Z;
                where.Site = new CrossingSite { A = a, Dir = dir, Side = 1, PathDir = new LayPt(-dir.Y, dir.X) };
                where.Assumed = profile != null && profile["aisle_90"] > 0 ? profile["aisle_90"] : 6000.0;
                where.AcrossLeft = ProbeIn(db, tr, a, new LayPt(-dir.Y, dir.X), mmPerU);
                where.AcrossRight = ProbeIn(db, tr, a, new LayPt(dir.Y, -dir.X), mmPerU);
                edgeHandle = cv.Handle.ToString(); edgeLayer = cv.Layer ?? "";
                tr.Commit();
            }
            where.Site.AisleMm = where.WidthOn(where.Site.Side);

            var cells = TypeCells(CrossingCells.FromProfile(profile).Type, profile);
            var jig = new CrossingJig(ed, where, cells, ty => TypeCells(ty, profile), mmPerU, unit);
            var outcome = jig.Run();
            if (outcome == CrossingJig.Outcome.Cancel) return;
            var record = new CrossingRecord
            {
                Id = Guid.NewGuid().ToString(),
                JobId = JobId(),
                Site = jig.Site,
                Cells = jig.Cells,
                MmPerUnit = mmPerU,
                EdgeHandle = edgeHandle,
                EdgeLayer = edgeLayer,
            };
            using (var tr = db.TransactionManager.StartTransaction())
            {
                record.Name = CrossingRecord.NextName(new HashSet<string>(ReadAll(db, tr).Select(r => r.Name), StringComparer.OrdinalIgnoreCase));
                tr.Commit();
            }
            if (outcome == CrossingJig.Outcome.Window) { Open(doc, record, profile, unit, mmPerU, false); return; }
            Lay(doc, record, mmPerU, unit);
        }

        /// <summary>Draws a record as one act and says what was laid.</summary>
        private static void Lay(Document doc, CrossingRecord rec, double mmPerU, string unit)
        {
            var warn = new List<string>();
            CrossingResult res = null;
            bool done = CommandBridge.RunInDocument((d, tr) =>
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(d.Database), OpenMode.ForWrite);
                res = Draw(d.Database, tr, ms, rec, mmPerU, warn);
            });
            if (!done || res == null) { Say(doc.Editor, "the drawing refused the change — nothing laid."); return; }
            Say(doc.Editor, rec.Name + " · " + CrossingTypes.Word(rec.Cells.Type) + " · "
                + CrossingEngine.Line(res, v => Len(v, mmPerU, unit)) + " — one Ctrl+Z takes it back."
                + (warn.Count > 0 ? " " + string.Join(" ", warn.ToArray()) : ""));
        }

        private static void Open(Document doc, CrossingRecord rec, Cp.CarParkProfile profile, string unit, double mmPerU, bool again)
        {
            var win = new CrossingWindow(rec, profile, unit, mmPerU, again, t => TypeCells(t, profile));
            win.LayIt = r => { r.Own = true; Lay(doc, r, mmPerU, unit); win.Laid(); };
            win.EditType = t => OpenType(doc, t, profile, unit, mmPerU);
            AcApp.ShowModalWindow(win);
        }

        /// <summary>The type's window: Apply to Every keeps the type's cells and lays again every crossing that follows it.</summary>
        private static void OpenType(Document doc, CrossingType t, Cp.CarParkProfile profile, string unit, double mmPerU)
        {
            int follow = 0, own = 0;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var r in Laid(doc.Database, tr))
                    if (r.Cells.Type == t) { if (r.Own) own++; else follow++; }
                tr.Commit();
            }
            var win = CrossingWindow.ForType(TypeCells(t, profile), CrossingCells.FromProfile(profile, t), profile, unit, mmPerU, follow, own);
            win.ApplyType = cells =>
            {
                cells.Type = t;
                try { Db.SetSetting(CrossingTypeCells.Key(t), cells.ToJson()); }
                catch (Exception ex) { Fault.Note("CrossingPlacer — the type's cells were not kept", ex); return; }
                var ids = new List<string>();
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    ids.AddRange(Laid(doc.Database, tr).Where(r => r.Cells.Type == t && !r.Own).Select(r => r.Id));
                    tr.Commit();
                }
                foreach (var id in ids) RelayAsTypeAct(id);
                win.Laid();
            };
            AcApp.ShowModalWindow(win);
        }
    }
}
