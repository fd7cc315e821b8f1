using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Drawing.Laying;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class SheetPrintTableTests
    {
        /// <summary>A drawing of its own saved on disk and opened in front; the drawing that was in front is put
        /// back afterwards.</summary>
        static void InDrawing(Action<Document, string> job)
        {
            string path = Path.Combine(TestRoot.Dir, "nd-" + Guid.NewGuid().ToString("N") + ".dwg");
            Drawings.InDrawing(path, null, doc => job(doc, path));
        }

        /// <summary>A sheet row's fix pressed in its own drawing (it queues its act), then the queued command run.</summary>
        static CommandOutcome Press(string command, SheetRow row, string fix, string path)
        {
            PaperFixes.Press(row, fix, path);
            return Suite.RunLicensed(command);
        }

        static SheetRow Row(double value, params string[] handles)
        {
            var row = new SheetRow { Sheet = "A1", Viewport = "Viewport 1", Value = value, Den = 200 };
            row.Handles.AddRange(handles);
            return row;
        }

        // LSPAPERTEXT (As It Prints' Make Them 2.5 mm): a text goes to the row's height; an MText's smallest run lands
        // on it and its other runs and whole height keep their proportion.
        [Fact]
        public void PaperTextMakesTextsPrintTheirHeight()
        {
            InDrawing((doc, path) =>
            {
                string[] h = Draw(doc, new DBText { TextString = "Oak", Height = 1 },
                    new MText { Contents = "\\H0.5;small\\P\\H2;big", TextHeight = 1 });
                Assert.Equal(CommandOutcome.Ended, Press(ActCommands.PaperText, Row(2.5, h), "text25", path));
                Assert.Contains("LSPAPERTEXT: 2 texts now print 2.5 mm at 1:200; one Ctrl+Z.", Suite.Said);
                Assert.Equal(2.5, Read<DBText>(doc, h[0]).Height, 6);
                MText mt = Read<MText>(doc, h[1]);
                Assert.Equal("\\H2.5;small\\P\\H10;big", mt.Contents);
                Assert.Equal(5, mt.TextHeight, 6);
            });
        }

        // LSPAPERMASK and LSPAPERLTS: an MText gets its background mask, a single-line text is only counted; the lines'
        // linetype scale is multiplied so a dash shows.
        [Fact]
        public void PaperMaskAndLinetypeScaleMendTheLookedAtThings()
        {
            InDrawing((doc, path) =>
            {
                string[] t = Draw(doc, new MText { Contents = "Bed A", TextHeight = 2.5 }, new DBText { TextString = "B", Height = 2.5 });
                Assert.Equal(CommandOutcome.Ended, Press(ActCommands.PaperMask, Row(0, t), "mask", path));
                Assert.Contains("LSPAPERMASK: 1 text masked; 1 single-line text has no mask of its own", Suite.Said);
                Assert.True(Read<MText>(doc, t[0]).BackgroundFill);

                string[] l = Draw(doc, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)) { LinetypeScale = 2 });
                Assert.Equal(CommandOutcome.Ended, Press(ActCommands.PaperLts, Row(4, l), "lts", path));
                Assert.Contains("LSPAPERLTS: 1 line ×4 linetype scale", Suite.Said);
                Assert.Equal(8, Read<Line>(doc, l[0]).LinetypeScale, 6);
            });
        }

        // The viewport fixes of a sheet row (LSVPLOCK, LSVPSCALE, LSVPANNO, LSVPFREEZE, LSVPON) work on the row's viewport
        // alone: locked, set to 1:50, its annotation scale matched from the scale list, the tags' layer frozen in it only
        // (a layer the drawing lacks skipped), and turned on only once its own layout is current.
        [Fact]
        public void ViewportFixesActOnTheRowsViewport()
        {
            InDrawing((doc, path) =>
            {
                ObjectId vpId, tags;
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForWrite);
                    tags = lt.Add(new LayerTableRecord { Name = "Tags" });
                    var lo = (Layout)tr.GetObject(LayoutManager.Current.CreateLayout("A1"), OpenMode.ForRead);
                    var ps = (BlockTableRecord)tr.GetObject(lo.BlockTableRecordId, OpenMode.ForWrite);
                    var vp = new Viewport { CenterPoint = new Point3d(100, 100, 0), Width = 200, Height = 150, CustomScale = 0.01, On = false };
                    vpId = ps.AppendEntity(vp);
                    tr.AddNewlyCreatedDBObject(vp, true);
                    tr.Commit();
                }
                var row = new SheetRow { Sheet = "A1", Viewport = "Viewport 1", VpHandle = vpId.Handle.ToString(), Value = 0.02, Arg = "1:50", Measure = "1:50" };
                Viewport Vp() { using (var tr = doc.Database.TransactionManager.StartTransaction()) return (Viewport)tr.GetObject(vpId, OpenMode.ForRead); }

                Assert.Equal(CommandOutcome.Ended, Press(ActCommands.VpLock, row, "lock", path));
                Assert.True(Vp().Locked);
                Assert.Equal(CommandOutcome.Ended, Press(ActCommands.VpScale, row, "setscale", path));
                Assert.Equal(0.02, Vp().CustomScale, 9);
                Assert.Contains("Viewport 1 set to 1:50; one Ctrl+Z.", Suite.Said);
                Assert.Equal(CommandOutcome.Ended, Press(ActCommands.VpAnno, row, "anno", path));
                Assert.Equal("1:50", Vp().AnnotationScale.Name);

                row.Arg = "Tags\u001FGone";
                Assert.Equal(CommandOutcome.Ended, Press(ActCommands.VpFreeze, row, "freeze", path));
                Assert.True(Vp().IsLayerFrozenInViewport(tags));
                Assert.Contains("Tags, Gone frozen in Viewport 1 only; one Ctrl+Z.", Suite.Said);

                Assert.Equal(CommandOutcome.Ended, Press(ActCommands.VpOn, row, "on", path));
                Assert.Contains("Turn It On: open the layout A1 first", Suite.Said);
                Assert.False(Vp().On);
                using (doc.LockDocument()) LayoutManager.Current.CurrentLayout = "A1";
                Assert.Equal(CommandOutcome.Ended, Press(ActCommands.VpOn, row, "on", path));
                Assert.True(Vp().On);
            });
        }

        // Presentation is frozen on a build everyone gets: its queued look (LSPRESLOOK) is refused with the later-update
        // line and the act never runs; its window doors are refused the same way before any palette is built.
        [Fact]
        public void FrozenPresentationIsRefused()
        {
            InDrawing((doc, path) =>
            {
                bool ran = false;
                ActCommands.Run(ActCommands.PresLook, () => ran = true);
                int at = Suite.Said.Length;
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.PresLook));
                Assert.False(ran);
                Assert.Contains("Presentation comes in a later update.", Suite.Said.Substring(at));
                at = Suite.Said.Length;
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSPRESSET"));
                Assert.Contains("Presentation Settings comes in a later update.", Suite.Said.Substring(at));
            });
        }

        // LSCRASHFOLDER (allowed without a licence): names the folder the crash reports are written to, a folder that is there.
        [Fact]
        public void CrashFolderNamesWhereReportsGo()
        {
            Suite.Start();
            Assert.Equal(CommandOutcome.Ended, Session.Dispatcher.Run("LSCRASHFOLDER"));
            Assert.Contains("crash reports: " + Fault.Folder, Suite.Said);
            Assert.True(Directory.Exists(Fault.Folder));
        }

        // LSPAGESETUP (a sheet row's Set the Page Setup): a layout plots with the office's table once that table is among
        // this PC's plot styles; before, it is left as it was and the line says why.
        [Fact]
        public void PageSetupGivesTheLayoutTheOfficeTable()
        {
            InDrawing((doc, path) =>
            {
                ObjectId lid;
                using (doc.LockDocument()) lid = LayoutManager.Current.CreateLayout("A1");
                var files = ((Preferences)Application.Preferences).Files;
                string was = files.PrinterStyleSheetPath, styles = Path.Combine(TestRoot.Dir, "nd-styles");
                Directory.CreateDirectory(styles);
                try
                {
                    files.PrinterStyleSheetPath = styles;
                    var row = new SheetRow { Sheet = "A1", Arg = "A1" };
                    Assert.Equal(CommandOutcome.Ended, Press(ActCommands.PageSetup, row, "ctb", path));
                    Assert.Contains("Layout A1 was not set: LS-Office.ctb is not among this PC's plot style tables", Suite.Said);
                    File.WriteAllText(Path.Combine(styles, "LS-Office.ctb"), "");
                    Assert.Equal(CommandOutcome.Ended, Press(ActCommands.PageSetup, row, "ctb", path));
                    Assert.Contains("Layout A1 plots with LS-Office.ctb.", Suite.Said);
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var lo = (Layout)tr.GetObject(lid, OpenMode.ForRead);
                        Assert.Equal("LS-Office.ctb", lo.CurrentStyleSheet);
                        Assert.True(lo.PlotPlotStyles);
                    }
                }
                finally { files.PrinterStyleSheetPath = was; }
            });
        }

        // LSSECTIONMARK typed in a project's drawing: head, Flip, end lay section A as one block on L-ANNO-SECT at the
        // head (the suite's own block, no office block set), its cut line 5000 along and its arrow looking the flipped way.
        [Fact]
        public void SectionMarkLaysOneBlock()
        {
            Suite.Start();
            LandscapeSuite.Data.Db.EnsureCreated();
            var was = LandscapeSuite.Data.Db.GetCurrentProject();
            LandscapeSuite.Data.Db.SetCurrentProject(LandscapeSuite.Data.Db.CreateProject("nd", "Sections", "", "").Id);
            try
            {
                InDrawing((doc, path) =>
                {
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSECTIONMARK", "1000,2000", "Flip", "6000,2000"));
                    Assert.Contains("Section A · one block on L-ANNO-SECT", Suite.Said);
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                        var br = (BlockReference)tr.GetObject(ms.Cast<ObjectId>().Single(), OpenMode.ForRead);
                        Assert.Equal("L-ANNO-SECT", br.Layer);
                        Assert.Equal(new Point3d(1000, 2000, 0), br.Position);
                        Assert.Contains(br.AttributeCollection.Cast<ObjectId>().Select(a => (AttributeReference)tr.GetObject(a, OpenMode.ForRead)),
                            a => a.TextString == "A");
                        var def = ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Cast<ObjectId>()
                            .Select(q => (Entity)tr.GetObject(q, OpenMode.ForRead)).ToList();
                        Assert.Contains(def.OfType<Line>(), l => l.EndPoint.IsEqualTo(new Point3d(5000, 0, 0)));
                        Extents3d arrow = def.OfType<Polyline>().Single().GeometricExtents;
                        Assert.True(arrow.MinPoint.Y < -1 && arrow.MaxPoint.Y <= 1e-9);
                    }
                });
            }
            finally { LandscapeSuite.Data.Db.SetCurrentProject(was?.Id ?? ""); }
        }
    }
}
