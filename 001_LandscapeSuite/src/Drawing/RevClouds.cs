using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    // Revision clouds around what changed inside the cuts of the drawing's
    // issued sheets. A sheet file gets its clouds in the paper space of the
    // sheet's layout; any other drawing gets them in model space. The layer
    // and the tag carry the next issue's letter. One Ctrl+Z takes the lot
    // back. The drawing must be the project's (the stamp says so).
    public static class RevClouds
    {
        // XData on the cloud entities, so the next proposal can tell its own
        // bubbles from the things the draughter drew themself.
        public const string App = "LS_REVCLOUD";

        public static string Last { get; private set; }
        private static void Say(Document doc, string s)
        {
            Last = s;
            try { if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + s + "\n"); }
            catch { }
        }

        // Propose the clouds, returning how many were drawn (negative when
        // nothing could be done — Last and the command line say why).
        public static int ProposeHere()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return -1;
            Project p = Db.GetCurrentProject();
            if (p == null) { Say(doc, "no project is open — the clouds read the project's issues."); return -1; }
            string mismatch;
            if (!ProjectStamp.ActiveDrawingIsJobs(out mismatch)) { Say(doc, mismatch ?? "the drawing in front is not this project's."); return -1; }
            string path = DrawingPath.Saved(doc.Name);
            if (path == null) { Say(doc, "save the drawing first — its sheets are read by its file."); return -1; }
            bool sheetFile = DrawingRole.IsSheet(path);
            DrawingFacts facts = SheetFiles.FactsOf(path);
            if (facts == null) { Say(doc, "the drawing could not be read."); return -1; }
            // The project's drawings, for telling which xrefs on a sheet are
            // the project's own.
            List<string> placed = new List<string>();
            try
            {
                // Failing to list the project's drawings leaves the list empty rather than
                // stopping the proposal. Xrefs can then not be matched as the project's own.
                foreach (ProjectDrawing w in Db.GetProjectDrawings(p.Id))
                    if (w != null) placed.Add(w.Path);
            }
            catch { }
            List<SheetFiles.Shown> shown = sheetFile ? SheetFiles.ShownBy(facts, placed) : null;
            // The issued sheets of this drawing that have a layout.
            List<ProjectSheet> sheets = new List<ProjectSheet>();
            foreach (ProjectSheet s in Db.GetSheets(p.Id))
                if (s != null && SheetSet.IsIssued(s) && DrawingFactsReader.SamePath(s.Path ?? "", path)
                    && !string.IsNullOrEmpty(s.Layout)) sheets.Add(s);
            int drawn = 0, changed = 0;
            var layers = new List<string>();
            bool ok = CommandBridge.RunInDocument(delegate(Document d, Transaction tr)
            {
                Database db = d.Database;
                LayoutManager lm = LayoutManager.Current;
                foreach (ProjectSheet s in sheets)
                {
                    string cut;
                    // Any failure in reading the setting is treated the same as having no cut: the
                    // sheet is skipped.
                    try { cut = Db.GetSetting("pj_issue_cut_" + s.Id); } catch { cut = null; }
                    if (string.IsNullOrEmpty(cut)) continue;
                    Dictionary<string, List<string[]>> theirs = IssueFiles.ReadCutItems(cut);
                    Dictionary<string, List<string[]>> mine = sheetFile
                        ? IssueFiles.InCutItems(facts, s.Layout, shown, x => Db.GetDrawingCounts(x))
                        : IssueFiles.OwnCutItems(facts, path, s.Layout, x => Db.GetDrawingCounts(x));
                    // A layout that has gone can still hold a listing in
                    // the data but have nowhere left to draw — skip it
                    // rather than fail the whole proposal.
                    if (!lm.LayoutExists(s.Layout)) continue;
                    Layout lay = (Layout)tr.GetObject(lm.GetLayoutId(s.Layout), OpenMode.ForRead);
                    Viewport main = MainViewport(tr, lay);
                    // CustomScale is paper units per model unit; it scales the offsets and margins
                    // below, so a zero or negative value would divide by zero at the model-space
                    // unit factor or flip the geometry. A sheet with no such viewport is skipped,
                    // not failed.
                    if (main == null || main.CustomScale <= 0) continue;  // no drawn look yet — nothing meaningful to ring
                    var pts = new List<double[]>();
                    // Case-insensitive union of the keys from both sides. A listing found on only
                    // one side still gets its changed spots, so things that were added or removed
                    // are ringed too; the other side's list comes back null from TryGetValue.
                    HashSet<string> listed = new HashSet<string>(theirs.Keys, StringComparer.OrdinalIgnoreCase);
                    foreach (string fk2 in mine.Keys) listed.Add(fk2);
                    foreach (string fk in listed)
                    {
                        List<string[]> nowList;
                        theirs.TryGetValue(fk, out nowList);
                        List<string[]> firstList;
                        mine.TryGetValue(fk, out firstList);
                        // The project's own xref of this listing, whose
                        // frame the changed spots are brought to the host by.
                        XrefFact own = null;
                        if (sheetFile && shown != null)
                            foreach (SheetFiles.Shown sh in shown)
                                if (!sh.Theirs && XrefPaths.SamePath(sh.Listed, fk)) { own = sh.Xref; break; }
                        foreach (double[] pt in RevCloudPlan.ChangedSpots(nowList, firstList))
                        {
                            // On paper the spots go through the viewport;
                            // otherwise they are already drawing units.
                            double px = pt[0], py = pt[1];
                            // Spots of a listing shown through the project's own xref are in the
                            // xref's coordinates. They are first carried into the host drawing's
                            // frame, and only then through the viewport. Listings with no matching
                            // own xref keep their coordinates.
                            if (own != null) own.ToHost(pt[0], pt[1], out px, out py);
                            if (sheetFile)
                            {
                                double ux, uy;
                                SheetSet.ToPaper(px, py, main.ViewTarget.X, main.ViewTarget.Y,
                                                 main.TwistAngle, main.ViewCenter.X, main.ViewCenter.Y, main.CustomScale,
                                                 main.CenterPoint.X, main.CenterPoint.Y, out ux, out uy);
                                // A spot's third value is a size in drawing units. On paper it is
                                // multiplied by the viewport scale to get paper units, the same
                                // conversion the position has just gone through.
                                pts.Add(new double[] { ux, uy, pt.Length > 2 ? pt[2] * main.CustomScale : 0 });
                            }
                            else
                                pts.Add(new double[] { px, py, pt.Length > 2 ? pt[2] : 0 });
                        }
                    }
                    // The letter is the project's next revision, taken from the replaceable
                    // NextLetter; "X" is used when it gives null.
                    string letter = NextLetter(s) ?? "X";
                    // The layer carries the NEXT issue's letter — the
                    // cloud marks the change that issue will contain.
                    var plan = new Plan { Sheet = s, Letter = letter, OnPaper = sheetFile, Scale = main.CustomScale };
                    // In a sheet file the clouds are drawn on paper, so sizes stay in paper units.
                    // Otherwise sizes are divided by the viewport scale, so a cloud looks the same
                    // size on the printed sheet: at a scale of 0.01 (1:100), a margin of 4 becomes
                    // 400 model units.
                    double u = sheetFile ? 1.0 : 1.0 / main.CustomScale;  // model units per drawing unit
                    plan.Boxes = RevCloudPlan.Boxes(pts, 4 * u);
                    // Erase our own bubbles with the same tag from a
                    // previous proposal first — only ours.
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(
                        sheetFile ? lay.BlockTableRecordId
                                  : SymbolUtilityServices.GetBlockModelSpaceId(db),
                        OpenMode.ForWrite);
                    // Erasing happens before the empty-boxes check, so a sheet whose changes are
                    // all gone loses its stale clouds and gets none new. Only entities tagged with
                    // this sheet id and this letter are erased; clouds for another letter stay.
                    EraseOurs(tr, space, s.Id, letter);
                    // A sheet counts as changed only if at least one box was planned for it.
                    if (plan.Boxes.Count == 0) continue;
                    changed++;
                    RegApp(db, tr);
                    string layer = RevCloudPlan.Layer(letter);
                    ObjectId layerId = EnsureLayer(db, tr, layer);
                    if (!layers.Contains(layer)) layers.Add(layer);
                    ObjectId styleId = TitleBlockWriter.EnsureStyle(db, tr, "Arial");
                    foreach (double[] b in plan.Boxes)
                    {
                        Cloud(db, tr, space, b, 6 * u, 5 * u, letter, layerId, styleId, s.Id);
                        drawn++;
                    }
                }
            });
            // RunInDocument failing means nothing was committed. The counts gathered inside the
            // delegate are not reported then.
            if (!ok) { Say(doc, "the clouds were not proposed (the command line said why)."); return -1; }
            Say(doc, drawn == 0
                ? "nothing came, went or moved inside the cuts of " + System.IO.Path.GetFileNameWithoutExtension(path) + "'s issued sheets — no cloud proposed."
                : drawn.ToString() + " cloud" + (drawn == 1 ? "" : "s") + " proposed on " + changed.ToString() + " sheet" + (changed == 1 ? "" : "s") + " (" + string.Join(", ", layers.ToArray()) + ") — keep them or erase the ones you do not want; one Ctrl+Z takes them all back.");
            return drawn;
        }

        // The sheet's main drawing window — the biggest non-overall viewport.
        static Viewport MainViewport(Transaction tr, Layout lay)
        {
            // The viewport listed first is the layout's overall view. It is excluded so that the
            // real drawing window is the one chosen.
            ObjectId overall = PaperViewport.ListedFirst(lay);
            Viewport best = null; double bestArea = 0;
            BlockTableRecord ps = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead);
            RXClass vc = RXObject.GetClass(typeof(Viewport));
            foreach (ObjectId id in ps)
            {
                if (!id.ObjectClass.IsDerivedFrom(vc)) continue;
                Viewport v = tr.GetObject(id, OpenMode.ForRead) as Viewport;
                if (v == null || v.IsErased || PaperViewport.Is(v, overall)) continue;
                double a = v.Width * v.Height;
                // Strict greater-than, so among equal areas the first one met is kept. A zero-area
                // viewport is never chosen, and a layout with none gives null.
                if (a > bestArea) { bestArea = a; best = v; }
            }
            return best;
        }

        // A revision-cloud bubble: a closed polyline of bulged arcs plus a
        // letter in a triangle at its corner. All tagged with our XData.
        static void Cloud(Database db, Transaction tr, BlockTableRecord space,
                          double[] box, double arc, double tri, string letter,
                          ObjectId layerId, ObjectId styleId, string sheetId)
        {
            var verts = RevCloudPlan.Outline(box, arc);
            if (verts.Count < 3) return;
            var pl = new Polyline(verts.Count);
            for (int i = 0; i < verts.Count; i++)
                pl.AddVertexAt(i, new Point2d(verts[i][0], verts[i][1]), verts[i][2], 0, 0);
            pl.Closed = true;
            pl.SetDatabaseDefaults(db);
            pl.LayerId = layerId;
            space.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
            Mark(pl, sheetId, letter);
            // The triangle and letter sit off the corner.
            double cx = box[2] - tri * 1.2, cy = box[3] + tri * 0.3;
            var tri3 = new Polyline(3);
            tri3.AddVertexAt(0, new Point2d(cx - tri / 2, cy), 0, 0, 0);
            tri3.AddVertexAt(1, new Point2d(cx + tri / 2, cy), 0, 0, 0);
            // 0.866 is the height of an equilateral triangle of side 1 (√3/2).
            tri3.AddVertexAt(2, new Point2d(cx, cy + tri * 0.866), 0, 0, 0);
            tri3.Closed = true;
            tri3.SetDatabaseDefaults(db);
            tri3.LayerId = layerId;
            space.AppendEntity(tri3); tr.AddNewlyCreatedDBObject(tri3, true);
            Mark(tri3, sheetId, letter);
            var txt = new DBText();
            txt.SetDatabaseDefaults(db);
            txt.LayerId = layerId;
            txt.TextStyleId = styleId;
            txt.Height = tri * 0.45;
            txt.TextString = letter;
            txt.HorizontalMode = TextHorizontalMode.TextCenter;
            txt.VerticalMode = TextVerticalMode.TextVerticalMid;
            // With centred, middle alignment AutoCAD places the text by AlignmentPoint, so both
            // points are set and AdjustAlignment recomputes the geometry.
            var at = new Point3d(cx, cy + tri * 0.32, 0);
            txt.Position = at; txt.AlignmentPoint = at;
            space.AppendEntity(txt); tr.AddNewlyCreatedDBObject(txt, true);
            try { txt.AdjustAlignment(db); } catch { }
            Mark(txt, sheetId, letter);
        }

        // Erase this drawing's own clouds (same tag) from the space.
        static void EraseOurs(Transaction tr, BlockTableRecord space, string sheetId, string letter)
        {
            var ids = new List<ObjectId>();
            // The ids are copied first so that erasing inside the loop does not change the table
            // while it is being walked.
            foreach (ObjectId id in space) ids.Add(id);
            foreach (ObjectId id in ids)
            {
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                catch { continue; }
                if (e == null || e.IsErased) continue;
                ResultBuffer rb = null;
                try { rb = e.GetXDataForApplication(App); } catch { rb = null; }
                if (rb == null) continue;
                bool mine;
                using (rb)
                {
                    TypedValue[] v = rb.AsArray();
                    // The XData layout is the one Mark writes: the app name, then the sheet id,
                    // then the letter. Records that are shorter are left alone.
                    mine = v.Length >= 3
                        && Convert.ToString(v[1].Value) == sheetId
                        && Convert.ToString(v[2].Value) == letter;
                }
                // The entity was opened read-only, so it must be upgraded before it can be erased.
                if (mine) { e.UpgradeOpen(); e.Erase(); }
            }
        }

        static void Mark(Entity e, string sheetId, string letter)
        {
            // 1001 is the registered app name and 1000 is an ASCII string. Writing XData needs App
            // in the RegApp table, so RegApp must run before any Mark.
            using (ResultBuffer rb = new ResultBuffer(
                new TypedValue(1001, App),
                new TypedValue(1000, sheetId ?? ""),
                new TypedValue(1000, letter ?? "")))
                e.XData = rb;
        }

        static void RegApp(Database db, Transaction tr)
        {
            RegAppTable t = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (t.Has(App)) return;
            t.UpgradeOpen();
            RegAppTableRecord r = new RegAppTableRecord();
            r.Name = App;
            t.Add(r); tr.AddNewlyCreatedDBObject(r, true);
        }

        // The revision layer — red.
        static ObjectId EnsureLayer(Database db, Transaction tr, string name)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is reused as it stands, and its colour is not reset. Only a new
            // layer gets ACI 1 (red).
            if (lt.Has(name)) return lt[name];
            lt.UpgradeOpen();
            LayerTableRecord rec = new LayerTableRecord();
            rec.Name = name;
            rec.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
            ObjectId id = lt.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
            return id;
        }
        // The drawings of the issued sheets whose cut reports changes, with
        // the number of such sheets for each drawing.
        public static List<KeyValuePair<string, int>> DrawingsWithChanges(Project p, IEnumerable<ProjectSheet> sheets)
        {
            var map = new List<KeyValuePair<string, int>>();
            if (p == null) return map;
            foreach (ProjectSheet s in sheets ?? new ProjectSheet[0])
            {
                if (s == null || string.IsNullOrEmpty(s.Path) || !SheetSet.IsIssued(s)) continue;
                string cut; try { cut = IssueFiles.ChangedInCut(s); } catch { cut = null; }
                if (string.IsNullOrEmpty(cut)) continue;
                // A sheet's path is matched with XrefPaths.SamePath rather than plain string
                // equality, so differently written forms of one file add to the same entry. The
                // first spelling seen is the one kept.
                int at = map.FindIndex(kv => XrefPaths.SamePath(kv.Key, s.Path));
                if (at < 0) map.Add(new KeyValuePair<string, int>(s.Path, 1));
                else map[at] = new KeyValuePair<string, int>(map[at].Key, map[at].Value + 1);
            }
            return map;
        }

        // The project's next revision letter — replaceable, so it can be
        // supplied without a database.
        public static Func<ProjectSheet, string> NextLetter = delegate(ProjectSheet s)
        { try { return Db.NextRev(Db.CurrentProjectId()); } catch { return "X"; } };

        sealed class Plan
        {
            public ProjectSheet Sheet;
            public string Letter;
            public bool OnPaper;
            public double Scale;
            public List<double[]> Boxes = new List<double[]>();
        }
    }
}
