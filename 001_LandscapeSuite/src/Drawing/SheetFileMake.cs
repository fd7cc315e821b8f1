using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Data;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Make Their Files: every sheet of a plan given its own file in Sheets. Each new file is made
    /// from the sheet template (or a plain drawing), takes the plan's work files as overlays in
    /// Model, and holds one layout per sheet: its paper set, one viewport on its cut at the set's
    /// scale, and the project's title block where there is one. The work files are only read.
    /// </summary>
    public static class SheetFileMake
    {
        /// <summary>One file to make, and the sheets (layouts) it holds.</summary>
        public sealed class Job
        {
            public string File = "";
            public string Category = "";
            public List<SheetMakerPlan.Row> Rows = new List<SheetMakerPlan.Row>();
            public List<string> Work = new List<string>();
            public List<string> Notes = new List<string>();
        }

        /// <summary>What a make did: the files made, the ones not made (with why), and notes.</summary>
        public sealed class Result
        {
            public List<string> Made = new List<string>();
            public List<string> Left = new List<string>();
            public List<string> Notes = new List<string>();
        }

        /// <summary>The words for the first work file still held open, or null when none is.</summary>
        public static string HeldNow(IEnumerable<string> work)
        {
            foreach (string w in work ?? new List<string>())
            {
                try { if (SafeDwg.HeldNow(w)) return SafeDwg.HeldWords(w); }
                catch { }
            }
            return null;
        }

        /// <summary>The rows to make, gathered by the file they go into, in the order they came;
        /// each job overlays the plan's work files. Rows without a file are named in
        /// <paramref name="notes"/> and left out.</summary>
        public static List<Job> Jobs(List<SheetMakerPlan.Row> rows, string category, List<string> work, List<string> notes)
        {
            var jobs = new List<Job>();
            foreach (SheetMakerPlan.Row r in rows ?? new List<SheetMakerPlan.Row>())
            {
                if (r == null) continue;
                if (string.IsNullOrEmpty(r.File)) { if (notes != null) notes.Add((r.Label ?? "a sheet") + " has no file to go into"); continue; }
                Job j = jobs.FirstOrDefault(x => string.Equals(x.File, r.File, StringComparison.OrdinalIgnoreCase));
                if (j == null)
                {
                    j = new Job { File = r.File, Category = category ?? "" };
                    j.Work.AddRange((work ?? new List<string>()).Where(w => !string.IsNullOrEmpty(w)));
                    if (notes != null) j.Notes = notes;
                    jobs.Add(j);
                }
                j.Rows.Add(r);
            }
            return jobs;
        }

        /// <summary>Every job's file made: <paramref name="scale"/> is the set's 1:N, the frame the
        /// viewport's size on paper in mm, <paramref name="mmPerUnit"/> the work files' unit.</summary>
        public static Result Make(Project p, List<Job> jobs, string dwt, double scale, double frameW, double frameH, double mmPerUnit)
        {
            var res = new Result();
            if (jobs == null) return res;
            TbTemplate tb = null;
            try { tb = TbStore.Current(); if (tb != null && TbGrid.Check(tb) != null) tb = null; } catch { tb = null; }
            bool fromDwt = !string.IsNullOrEmpty(dwt) && File.Exists(dwt);
            if (!string.IsNullOrEmpty(dwt) && !fromDwt) res.Notes.Add("the sheet template " + Path.GetFileName(dwt) + " was not found: the files are plain drawings");
            foreach (Job j in jobs)
            {
                string name = Path.GetFileName(j.File);
                try
                {
                    if (File.Exists(j.File)) { res.Left.Add(name + " is there already"); continue; }
                    using (var db = new Database(!fromDwt, true))
                    {
                        if (fromDwt) db.ReadDwgFile(dwt, FileShare.Read, true, "");
                        db.Insunits = UnitOf(mmPerUnit);
                        using (WorkingKeep.Hold("SheetFileMake · " + name))
                        {
                            HostApplicationServices.WorkingDatabase = db;
                            using (Transaction tr = db.TransactionManager.StartTransaction())
                            {
                                Overlay(db, tr, j, res);
                                foreach (SheetMakerPlan.Row r in j.Rows)
                                    Sheet(p, db, tr, j, r, tb, scale, frameW, frameH, mmPerUnit, res);
                                tr.Commit();
                            }
                        }
                        string why;
                        if (!SafeDwg.SaveNew(db, j.File, out why)) { res.Left.Add(name + ": " + why); continue; }
                    }
                    res.Made.Add(j.File);
                }
                catch (Exception ex)
                {
                    Fault.Note("SheetFileMake — " + name, ex);
                    res.Left.Add(name + ": " + ex.Message);
                }
            }
            foreach (Job j in jobs) foreach (string n in j.Notes) if (!res.Notes.Contains(n)) res.Notes.Add(n);
            return res;
        }

        /// <summary>The drawing in front's database: the one the working database goes back to.</summary>
        public static Database FrontDb()
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                return doc == null ? null : doc.Database;
            }
            catch { return null; }
        }

        /// <summary>A layout put on the paper named (A3, A1 …): the media the layout's device
        /// lists for it, the long way up; said in <paramref name="notes"/> when none serves.</summary>
        public static void PageSetup(Layout lay, string paper, List<string> notes)
        {
            if (lay == null) return;
            try
            {
                var pv = PlotSettingsValidator.Current;
                pv.RefreshLists(lay);
                var media = new List<string>();
                foreach (string m in pv.GetCanonicalMediaNameList(lay)) media.Add(m);
                string pick = SheetMakerPlan.MediaFor(media, paper);
                if (pick == null)
                {
                    if (notes != null) notes.Add(lay.LayoutName + ": the plotter lists no " + (paper ?? "A1") + " paper — the layout keeps its own");
                    return;
                }
                if (!lay.IsWriteEnabled) lay.UpgradeOpen();
                pv.SetCanonicalMediaName(lay, pick);
            }
            catch (Exception ex)
            {
                Fault.Note("SheetFileMake.PageSetup — " + lay.LayoutName, ex);
                if (notes != null) notes.Add(lay.LayoutName + ": the paper was not set (" + ex.Message + ")");
            }
        }

        // ---------------------------------------------------------------- inside one file

        /// <summary>The plan's work files, each an overlay at the origin of Model.</summary>
        private static void Overlay(Database db, Transaction tr, Job j, Result res)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            foreach (string w in j.Work)
            {
                string bname = SheetMakerPlan.Clean(Path.GetFileNameWithoutExtension(w));
                if (bname.Length == 0 || bt.Has(bname)) continue;
                var x = new BlockTableRecord { Name = bname, PathName = w, IsFromOverlayReference = true };
                ObjectId xid = bt.Add(x);
                tr.AddNewlyCreatedDBObject(x, true);
                var br = new BlockReference(Point3d.Origin, xid);
                br.SetDatabaseDefaults(db);
                ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
            }
            if (j.Work.Count == 0) j.Notes.Add(Path.GetFileName(j.File) + " has no work file to show");
            try { db.ResolveXrefs(false, true); }
            catch (Exception ex) { res.Notes.Add("the work files were not read into " + Path.GetFileName(j.File) + " (" + ex.Message + ")"); }
        }

        /// <summary>One sheet: its layout, paper, viewport on its cut and title block.</summary>
        private static void Sheet(Project p, Database db, Transaction tr, Job j, SheetMakerPlan.Row r, TbTemplate tb,
            double scale, double frameW, double frameH, double mmPerUnit, Result res)
        {
            string name = string.IsNullOrEmpty(r.Layout) ? (r.Label ?? "Sheet") : r.Layout;
            LayoutManager lm = LayoutManager.Current;
            ObjectId lid = lm.LayoutExists(name) ? lm.GetLayoutId(name) : lm.CreateLayout(name);
            var lay = (Layout)tr.GetObject(lid, OpenMode.ForWrite);
            PageSetup(lay, tb != null ? tb.Paper : "A1", j.Notes);

            double pw, ph, u; Point3d corner;
            TitleBlockWriter.Paper(lay, out pw, out ph, out corner, out u);
            if (!(u > 0)) u = 1;
            if (!(pw > 0) || !(ph > 0)) TbTemplate.PaperSize(tb != null ? tb.Paper : "A1", out pw, out ph);
            // The drawing area: inside the title block's bands where there is one, else the
            // paper with a 10 mm gutter.
            double ax = 10, ay = 10, aw = pw - 20, ah = ph - 20;
            if (tb != null)
            {
                double[] da = TbReflow.Lay(tb, pw, ph).DrawingArea;
                if (da != null && da.Length >= 4 && da[2] > 10 && da[3] > 10) { ax = da[0]; ay = da[1]; aw = da[2]; ah = da[3]; }
            }
            if (r.Frame != null)
            {
                double cx, cy, twist, paperPerUnit;
                SheetMakerPlan.ViewOf(r.Frame, mmPerUnit, scale, out cx, out cy, out twist, out paperPerUnit);
                double[] size = SheetMakerPlan.FitIn(aw, ah, frameW, frameH, 4);
                var space = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
                var vp = new Viewport
                {
                    CenterPoint = new Point3d(corner.X + (ax + aw / 2) * u, corner.Y + (ay + ah / 2) * u, 0),
                    Width = size[0] * u,
                    Height = size[1] * u,
                };
                vp.SetDatabaseDefaults(db);
                space.AppendEntity(vp);
                tr.AddNewlyCreatedDBObject(vp, true);
                vp.ViewDirection = Vector3d.ZAxis;
                vp.ViewTarget = new Point3d(cx, cy, 0);
                vp.ViewCenter = Point2d.Origin;
                vp.TwistAngle = twist;
                vp.CustomScale = paperPerUnit * u;
                vp.Locked = true;
                SheetVpOn.Mark(db, vp.ObjectId, j.File, name);
            }
            else j.Notes.Add(name + " has no cut: its layout is made without a view");

            if (tb != null)
            {
                try
                {
                    var sheet = new ProjectSheet { Path = j.File, Layout = name, Number = r.Number ?? "", Title = r.Title ?? "", Cut = r.Cut };
                    var ctx = TbContext.For(p, sheet, scale > 0 ? "1:" + scale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "NTS");
                    TitleBlockWriter.Done d = TitleBlockWriter.Write(db, tr, lay, tb, ctx, false);
                    foreach (string n in d.Notes) j.Notes.Add(name + ": " + n);
                }
                catch (Exception ex) { j.Notes.Add("the title block was not put on " + name + " (" + ex.Message + ")"); }
            }
        }

        /// <summary>The drawing unit a number of millimetres names; millimetres where none fits.</summary>
        private static UnitsValue UnitOf(double mm)
        {
            if (Math.Abs(mm - 1000) < 1e-6) return UnitsValue.Meters;
            if (Math.Abs(mm - 10) < 1e-9) return UnitsValue.Centimeters;
            if (Math.Abs(mm - 25.4) < 1e-9) return UnitsValue.Inches;
            if (Math.Abs(mm - 304.8) < 1e-6) return UnitsValue.Feet;
            return UnitsValue.Millimeters;
        }
    }
}
