using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Codes;
using LandscapeSuite.Core.Comments;
using LandscapeSuite.Data;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    /// <summary>Jobs of Many Seats and the comments, the project's codes, the item blocks' Health doors, the shell's
    /// own queued commands and the planters.</summary>
    [Collection("Suite")]
    public class SeatsBlocksCodesTests
    {
        // Another seat on the same project: Ann at her desk.
        const string Ann = "00aa11bb22cc33dd";

        /// <summary>Ann's ask for <paramref name="what"/> (the project, or a drawing), left beside the project's file as
        /// her seat leaves it.</summary>
        static string AnnAsks(string home, string what)
        {
            string ask = SeatAsk.AskFile(home, what, Ann);
            Directory.CreateDirectory(Path.GetDirectoryName(ask));
            File.WriteAllText(ask, "seat=" + Ann + "\r\nname=Ann Lee\r\nlabel=ann@desk-7\r\nwhat=" + what + "\r\nutc="
                + SeatClock.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\r\n");
            return ask;
        }

        // LSCODEPUTBACK, queued as Close the Gaps queues it: TR-3 went out on Rev A, so it cannot be put back until it
        // is let go; once let go it goes back to 1, and TR-1 and TR-2 each slide up one.
        [Fact]
        public void ACodeLetGoIsPutBackAndTheCodesBelowSlideUp()
        {
            OnNewProject("PA1", false, (pid, home) =>
            {
                Db.RecordProjectCodes(new List<Db.CodeAssignment> { new Db.CodeAssignment { BlockId = "pa-c", Code = "TR-3", ItemName = "Cherry" } });
                Db.StampCodeRevision("A");
                Db.RecordProjectCodes(new List<Db.CodeAssignment>
                {
                    new Db.CodeAssignment { BlockId = "pa-a", Code = "TR-1", ItemName = "Ash" },
                    new Db.CodeAssignment { BlockId = "pa-b", Code = "TR-2", ItemName = "Beech" },
                });
                string key = PlantCode.CodeKey("pa-c", "");
                GapResult res = null;
                ActCommands.Run("LSCODEPUTBACK", () => res = Db.PutBack(key, 1));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCODEPUTBACK"));
                Assert.Equal("TR-3 went out on Rev A; Let It Go first.", res.Blocked);

                ActCommands.Run("LSCODELETGO", () => res = Db.LetGo("TR-3"));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCODELETGO"));
                ActCommands.Run("LSCODEPUTBACK", () => res = Db.PutBack(key, 1));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCODEPUTBACK"));
                Assert.True(res.Ok, res.Blocked);
                Assert.Equal("Cherry put back at TR-1 · 2 codes slid up", res.Line);
                Assert.Equal(new Dictionary<string, string> { ["pa-a"] = "TR-2", ["pa-b"] = "TR-3", ["pa-c"] = "TR-1" }, Codes());
            });
        }

        // LSCODEPUTBACK onto the number of an item taken out of the drawing (its code a gap, never issued): the code
        // put back takes that number over, and the gap's row goes; nothing else slides.
        [Fact]
        public void ACodePutBackOntoAGapTakesItsNumber()
        {
            OnNewProject("PA11", false, (pid, home) =>
            {
                var gone = new Db.CodeAssignment { BlockId = "pa-g", Code = "TR-2", ItemName = "Gone" };
                Db.RecordProjectCodes(new List<Db.CodeAssignment>
                {
                    new Db.CodeAssignment { BlockId = "pa-a", Code = "TR-1", ItemName = "Ash" }, gone,
                    new Db.CodeAssignment { BlockId = "pa-c", Code = "TR-3", ItemName = "Cherry" },
                });
                Db.SetCodeRetired(new List<Db.CodeAssignment> { gone }, true);
                GapResult res = null;
                ActCommands.Run("LSCODEPUTBACK", () => res = Db.PutBack(PlantCode.CodeKey("pa-c", ""), 2));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCODEPUTBACK"));
                Assert.True(res.Ok, res.Blocked);
                Assert.Equal("Cherry put back at TR-2", res.Line);
                Assert.Equal(new Dictionary<string, string> { ["pa-a"] = "TR-1", ["pa-c"] = "TR-2" }, Codes());
            });
        }

        // LSASKANSWER typed, on a project this seat holds that Ann asked for: Not Now is written beside the project's
        // file as the answer to her very ask.
        [Fact]
        public void AnAskForTheProjectIsAnsweredNotNow()
        {
            OnNewProject("PA2", true, (pid, home) =>
            {
                AnnAsks(home, SeatAsk.Job);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSASKANSWER", "NotNow"));
                Assert.Contains("Ann Lee is told Not Now within about 10 s; PA2 stays yours.", Suite.Said);
                SeatAsk.Answer a = SeatAsk.Answers(home, SeatAsk.Job).Single();
                Assert.Equal(Ann, a.Asker);
                Assert.True(a.IsNotNow);
                Assert.Same(a, SeatAsk.AnswerTo(new[] { a }, JobAsk.Read(home).Single()));
            });
        }

        // LSASKDWG typed in a drawing Ann holds (her .dwl names her, and her AutoCAD keeps it open): this seat's ask
        // for it is left beside the project's file, naming the drawing and its holder.
        [Fact]
        public void AnAskIsLeftForADrawingAnotherSeatHolds()
        {
            OnNewProject("PA3", true, (pid, home) => InDrawing("pa-held.dwg", null, doc =>
            {
                string dwl = Path.ChangeExtension(doc.Name, ".dwl");
                File.WriteAllText(dwl, "ann\nDESK-7\n");
                try
                {
                    using (new FileStream(dwl, FileMode.Open, FileAccess.Read, FileShare.Read))
                        Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSASKDWG"));
                    Assert.Contains("asked ann for pa-held.", Suite.Said);
                    Assert.True(DrawingAsk.Asked(home, doc.Name));
                    string text = File.ReadAllText(SeatAsk.AskFile(home, DrawingAsk.WhatOf(doc.Name), Seat.Id));
                    Assert.Contains("holder=ann", text);
                    Assert.Contains("title=pa-held", text);
                }
                finally { File.Delete(dwl); }
            }, readOnly: true));
        }

        // LSCOMMENTGO, pressed from a comment (its card sets the comment to go to): the comment's drawing comes in
        // front with the view and UCS it was snapped in, and the comment turns hot. LSCOMMENTLAYERS then turns the
        // layers kept with it on and all others off (the current layer stays on), in one step.
        [Fact]
        public void GoThereShowsTheSnappedViewAndLayersAsSnappedFollowIt()
        {
            OnNewProject("PA5", true, (pid, home) => InDrawing("pa-go.dwg", (db, tr) =>
            {
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                foreach (string name in new[] { "PA-KEEP", "PA-BACK", "PA-OFF" })
                {
                    var l = new LayerTableRecord { Name = name, IsOff = name == "PA-BACK" };
                    lt.Add(l);
                    tr.AddNewlyCreatedDBObject(l, true);
                }
            }, doc =>
            {
                CommentLine snap = CommentStore.NewLine(CommentLine.Snap);
                snap.Words = "Move the bench";
                snap.Spots.Add(new CommentSpot
                {
                    Drawing = doc.Name, X0 = 1000, Y0 = 2000, X1 = 5000, Y1 = 4000,
                    ViewCx = 3000, ViewCy = 3000, ViewH = 4000, ViewW = 6400,
                    Ucs = "0,0,0,0,1,0,-1,0,0", Layers = "PA-KEEP|PA-BACK",
                });
                Comment c = CommentStore.Create(home, snap, null, null, out string why);
                Assert.True(c != null, why);
                Application.DocumentManager.MdiActiveDocument = Application.DocumentManager.Cast<Document>().First(d => d != doc);

                Drawing.CommentGo.Next = c;
                Drawing.CommentGo.NextSpot = 0;
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCOMMENTGO"));
                Assert.Contains(c.No + " · the view as snapped · Layers as Snapped: LSCOMMENTLAYERS.", Suite.Said);
                Assert.Same(doc, Suite.Drawing);
                ViewTableRecord view = doc.Editor.GetCurrentView();
                Assert.Equal(new Point2d(3000, 3000), view.CenterPoint);
                Assert.True(view.Height >= 4000 && view.Width >= 6400);
                Assert.Equal(Vector3d.YAxis, doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis);
                Assert.Equal(c.Number, Drawing.CommentPins.Hot);

                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCOMMENTLAYERS"));
                Assert.Contains(c.No + ": 2 layers turned as snapped", Suite.Said);
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                    Func<string, bool> off = n => ((LayerTableRecord)tr.GetObject(lt[n], OpenMode.ForRead)).IsOff;
                    Assert.Equal(new[] { false, false, false, true }, new[] { "0", "PA-KEEP", "PA-BACK", "PA-OFF" }.Select(off));
                }
                Drawing.CommentGo.Last = null;
                Drawing.CommentPins.Hot = 0;
            }));
        }

        // LSCOMMENTGO for a comment snapped in a drawing that is not open: the drawing is opened (to write: nobody
        // holds it) and shown with the snapped view.
        [Fact]
        public void GoThereOpensTheCommentsDrawing()
        {
            OnNewProject("PA10", true, (pid, home) =>
            {
                string path = Path.Combine(TestRoot.Dir, "pa-closed.dwg");
                using (var db0 = new Database(true, true)) db0.SaveAs(path, DwgVersion.Current);
                CommentLine snap = CommentStore.NewLine(CommentLine.Snap);
                snap.Words = "Widen the steps";
                snap.Spots.Add(new CommentSpot { Drawing = path, X0 = 0, Y0 = 0, X1 = 100, Y1 = 100, ViewCx = 700, ViewCy = 800, ViewH = 300, ViewW = 480 });
                Comment c = CommentStore.Create(home, snap, null, null, out string why);
                Assert.True(c != null, why);
                Document front = Suite.Drawing;
                Drawing.CommentGo.Next = c;
                Drawing.CommentGo.NextSpot = 0;
                try
                {
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCOMMENTGO"));
                    Assert.Contains(c.No + " · pa-closed opened · the view as snapped.", Suite.Said);
                    Document doc = Suite.Drawing;
                    Assert.True(DrawingPath.Same(path, doc.Name));
                    Assert.False(doc.IsReadOnly);
                    Assert.Equal(new Point2d(700, 800), doc.Editor.GetCurrentView().CenterPoint);
                }
                finally
                {
                    foreach (Document d in Application.DocumentManager) if (DrawingPath.Same(d.Name, path)) d.CloseAndDiscard();
                    Application.DocumentManager.MdiActiveDocument = front;
                    Drawing.CommentGo.Last = null;
                    Drawing.CommentPins.Hot = 0;
                }
            });
        }

        // LSCOMMENTGO with Bind following it (the Comments list's Bind for a drawing open behind another): the drawing
        // comes in front with its view, its UCS left as it is, and the queued LSCOMMENTBIND binds the comment there.
        [Fact]
        public void GoThereThenBindBindsInTheDrawingGoneTo()
        {
            OnNewProject("PA13", true, (pid, home) => InDrawing("pa-gobind.dwg", null, doc =>
            {
                CommentLine snap = CommentStore.NewLine(CommentLine.Snap);
                snap.Words = "Move the lamp";
                snap.Spots.Add(new CommentSpot { Drawing = doc.Name, X0 = 1000, Y0 = 1000, X1 = 3000, Y1 = 2000, ViewCx = 2000, ViewCy = 1500, ViewH = 2000, Ucs = "0,0,0,0,1,0,-1,0,0" });
                Comment c = CommentStore.Create(home, snap, null, null, out string why);
                Assert.True(c != null, why);
                Application.DocumentManager.MdiActiveDocument = Application.DocumentManager.Cast<Document>().First(d => d != doc);
                try
                {
                    Drawing.CommentBind.Next = new List<Comment> { c };
                    Drawing.CommentBind.NextLetter = "A";
                    Drawing.CommentGo.Next = c;
                    Drawing.CommentGo.NextSpot = 0;
                    Drawing.CommentGo.BindAfter = true;
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCOMMENTGO"));
                    Assert.Same(doc, Suite.Drawing);
                    Assert.Equal(new Point2d(2000, 1500), doc.Editor.GetCurrentView().CenterPoint);
                    Assert.Equal(Vector3d.XAxis, doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis);
                    Assert.Contains("1 comment bound into pa-gobind as Rev A", Suite.Said);
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                        Assert.True(ModelSpace<Entity>(doc.Database, tr).OfType<Polyline>().Single(e => e.GetXDataForApplication("LS_COMMENT") != null).Closed);
                }
                finally { Drawing.CommentGo.Last = null; Drawing.CommentPins.Hot = 0; Drawing.CommentBind.Next = null; }
            }));
        }

        // LSCOMMENTPINS toggles this PC's comment clouds on the plan: off, the open comment's pin is no longer lit
        // (nothing to click); on again, it is lit at the comment's spot (seen from afar, folded to one pin there).
        [Fact]
        public void CommentPinsGoOffThePlanAndComeBack()
        {
            OnNewProject("PA6", true, (pid, home) => InDrawing("pa-pins.dwg", null, doc =>
            {
                CommentLine snap = CommentStore.NewLine(CommentLine.Snap);
                snap.Words = "Check the levels";
                snap.Spots.Add(new CommentSpot { Drawing = doc.Name, X0 = 5000, Y0 = 5000, X1 = 6000, Y1 = 6000 });
                Comment c = CommentStore.Create(home, snap, null, null, out string why);
                Assert.True(c != null, why);
                using (var v = new ViewTableRecord { CenterPoint = new Point2d(5500, 5500), Height = 100000, Width = 160000 })
                    doc.Editor.SetCurrentView(v);
                var spot = new Point3d(5500, 5500, 0);
                try
                {
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCOMMENTPINS"));
                    Assert.Contains("the comments are off the plan, for you only", Suite.Said);
                    Assert.False(Drawing.CommentPins.On);
                    Assert.Equal(0, Drawing.Lights.CommentAt(doc, spot));

                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCOMMENTPINS"));
                    Assert.Contains("the comments are on the plan again (for you).", Suite.Said);
                    Assert.True(Drawing.CommentPins.On);
                    Assert.Equal(c.Number, Drawing.Lights.CommentAt(doc, spot));
                }
                finally { Drawing.CommentPins.On = true; Drawing.Lights.ClearComments(); }
            }));
        }

        // The comments list (CommentStore.ReadAll) read while another seat's line was still being written, its file
        // empty: once the file is whole, the next list read carries the line.
        [Fact]
        public void ALineHalfWrittenWhenTheListWasReadIsInItOnceWhole()
        {
            OnNewProject("PA14", true, (pid, home) =>
            {
                CommentLine snap = CommentStore.NewLine(CommentLine.Snap);
                snap.Words = "Check the levels";
                Comment c = CommentStore.Create(home, snap, null, null, out string why);
                Assert.True(c != null, why);
                CommentLine edit = CommentStore.NewLine(CommentLine.Edit);
                edit.Words = "Check the levels at the steps";
                string line = Path.Combine(CommentStore.FolderOf(home, c.Number), CommentStore.LineName(edit));
                File.WriteAllText(line, "");
                Assert.Equal("Check the levels", CommentStore.ReadAll(home).Single().Text);

                File.WriteAllText(line, CommentStore.ToJson(edit));
                Assert.Equal("Check the levels at the steps", CommentStore.ReadAll(home).Single().Text);
            });
        }

        // LSSHOWIT draws a finished act's view, posted by RunView (as the lights post their fit): the view is fitted
        // to the act's points in a command of its own, and a stray LSSHOWIT after it finds nothing to draw again.
        [Fact]
        public void ShowItDrawsThePostedViewOnce()
        {
            InDrawing("pa-show.dwg", null, doc =>
            {
                var pts = new List<Point3d> { new Point3d(10000, 20000, 0), new Point3d(12000, 21000, 0) };
                ActCommands.RunView(doc, () => Drawing.CalloutPlacer.FitViewTo(doc, pts));
                Assert.Equal(new Point2d(0, 0), doc.Editor.GetCurrentView().CenterPoint);

                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSHOWIT"));
                ViewTableRecord view = doc.Editor.GetCurrentView();
                Assert.True(view.CenterPoint.GetDistanceTo(new Point2d(11000, 20500)) < 1e-6);
                Assert.True(view.Width >= 2000 && view.Height >= 1000 && view.Height < 2000);

                using (var v = new ViewTableRecord { CenterPoint = new Point2d(-500, -500), Height = 100, Width = 160 })
                    doc.Editor.SetCurrentView(v);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSHOWIT"));
                Assert.Equal(new Point2d(-500, -500), doc.Editor.GetCurrentView().CenterPoint);
            });
        }

        // LSDRAWINGID, queued by ProjectStamp when a stamped drawing is given a new id (a copy of a drawing): the new
        // id lands in the drawing's stamp, and the project it is stamped with stays.
        [Fact]
        public void DrawingIdIsWrittenIntoTheStamp()
        {
            OnNewProject("PA7", false, (pid, home) => InDrawing("pa-id.dwg", null, doc =>
            {
                Assert.True(ProjectStamp.Write(pid, null, out string first));
                string id = DrawingId.New();
                Assert.True(ProjectStamp.WriteId(id, true));
                Assert.True(ProjectStamp.TryReadBoth(doc.Database, out string stamp, out string was));
                Assert.Equal(first, was);

                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSDRAWINGID"));
                Assert.True(ProjectStamp.TryReadBoth(doc.Database, out stamp, out string now));
                Assert.Equal(id, now);
                Assert.Equal(pid, stamp);
            }));
        }

        // A listed drawing whose file holds no id yet is recognised by its path: the file takes the row's id.
        [Fact]
        public void FileWithoutIdTakesItsRowsId()
        {
            InProjectDrawing("ri", "Row Id", "ri.dwg", "Plan", (p, path, doc) =>
            {
                var rec = DrawingRecognise.Of(path, null, Db.ListedDrawings(p.Id), File.Exists, null);
                Assert.Equal(Recognised.TakeRowId, rec.Kind);
                Assert.NotNull(rec.Row.Id);
            });
        }

        /// <summary>The first tree of the library (one is made when the library has none, and taken out again after
        /// the job).</summary>
        static void WithTree(Action<string> job)
        {
            using (new LibraryTrees(("Hardscape", 1, "L-SITE"))) job(Db.GetCategoriesFlat().First(c => c.ParentId == null).Id);
        }

        /// <summary>An item of the library, on the open project, under the first tree there is.</summary>
        static void WithItem(string name, Action<string> job) => WithTree(tree =>
        {
            string id = Db.RegisterBlock(tree, name, null, null, null, null, false, null, "mm");
            Db.CopyItemIntoJob(id, true);
            job(id);
        });

        /// <summary>A drawing holding one placed "PA Ash", its definition marked for the item and the symbol the item
        /// wears on a new project (a 500 circle and a line, in a file of its own, filed in the project's own copy).
        /// Changed: the symbol moved on since the block was made (an older version, a 300 circle). Edited: made from
        /// the symbol as it is, then a circle drawn into it. Twin: a second copy of the same look ("PA Ash 2"), placed
        /// once too.</summary>
        static void AshIn(string file, bool edited, Action<Document, string, string> test, bool twin = false) =>
            OnNewProject("PB-" + file, false, (pid, home) => WithItem("PA Ash", item =>
        {
            string lib = Path.Combine(TestRoot.Dir, file + "-sym.dwg");
            using (var src = new Database(true, true))
            {
                using (var tr = src.TransactionManager.StartTransaction())
                {
                    Add(src, tr, new Circle(Point3d.Origin, Vector3d.ZAxis, 500));
                    Add(src, tr, new Line(new Point3d(-500, 0, 0), new Point3d(500, 0, 0)));
                    tr.Commit();
                }
                src.SaveAs(lib, DwgVersion.Current);
            }
            string sym = "pa-sym-" + file;
            Assert.True(Db.AddJobOnlySymbol(new CategorySymbol { Id = sym, CategoryId = "", Kind = "block", Name = "PA Ash", SourceRelPath = lib, Units = "mm" }));
            Db.SetBlockSymbol(item, sym);
            string ver = SymbolVersion.Of(lib, true);
            InDrawing(file, (db, tr) =>
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                foreach (string name in twin ? new[] { "PA Ash", "PA Ash 2" } : new[] { "PA Ash" })
                {
                    var def = new BlockTableRecord { Name = name };
                    ObjectId id = bt.Add(def);
                    tr.AddNewlyCreatedDBObject(def, true);
                    var mark = new PlacementDefs.Mark { Item = item, Sym = sym, Units = "mm", Ver = edited ? ver : "0123456789ABCDEF" };
                    Add(db, tr, new Circle(Point3d.Origin, Vector3d.ZAxis, edited ? 500 : 300), id);
                    if (edited)
                    {
                        Add(db, tr, new Line(new Point3d(-500, 0, 0), new Point3d(500, 0, 0)), id);
                        mark.Geo = Drawing.PlacementDefinitions.GeoSignature(tr, def);
                        Add(db, tr, new Circle(Point3d.Origin, Vector3d.ZAxis, 100), id);
                    }
                    def.Comments = mark.Format();
                    Add(db, tr, new BlockReference(new Point3d(name == "PA Ash" ? 1000 : 3000, 0, 0), id));
                }
            }, doc => test(doc, item, ver));
        }));

        /// <summary>The placed block's definition: its mark, what it draws (circle radii, then how many lines), and
        /// what Health reads of it now (changed items, edited items).</summary>
        static void ReadAsh(Document doc, Action<PlacementDefs.Mark, string, Drawing.PlacementDefinitions.Reading> read)
        {
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var def = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead))["PA Ash"], OpenMode.ForRead);
                var parts = def.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
                string draws = string.Join(" ", parts.OfType<Circle>().Select(c => c.Radius.ToString(CultureInfo.InvariantCulture)).OrderBy(r => r))
                    + " + " + parts.OfType<Line>().Count();
                read(PlacementDefs.Mark.Parse(def.Comments), draws, Drawing.PlacementDefinitions.Read(doc.Database, tr, doc.Name, false, true));
            }
        }

        // LSBLOCKUPDATE typed, where the library's symbol changed since the block (and a copy of it) was made: the
        // definition is drawn again from the symbol's file, its mark takes the symbol's version, the copy merges into
        // it (its placed one re-pointed, not moved), and Health reads nothing changed.
        [Fact]
        public void UpdateThemRedefinesAChangedBlockFromTheLibrary()
        {
            AshIn("pa-update.dwg", false, (doc, item, ver) =>
            {
                ReadAsh(doc, (mark, draws, health) => Assert.Equal(item, health.Changed.Single().Item));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSBLOCKUPDATE"));
                Assert.Contains("LSBLOCKUPDATE: 2 placed ones wear the project's symbol now — one Ctrl+Z.", Suite.Said);
                ReadAsh(doc, (mark, draws, health) =>
                {
                    Assert.Equal("500 + 1", draws);
                    Assert.Equal(ver, mark.Ver);
                    Assert.Empty(health.Changed);
                });
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    Assert.False(bt.Has("PA Ash 2"));
                    Assert.Equal(new[] { 1000.0, 3000.0 }, ModelSpace<Entity>(doc.Database, tr).OfType<BlockReference>()
                        .Where(r => r.BlockTableRecord == bt["PA Ash"]).Select(r => r.Position.X).OrderBy(x => x));
                }
            }, twin: true);
        }

        // LSBLOCKKEEP, queued by the Health row's Keep the Old Look: the block keeps its look, its mark keeps the
        // library's symbol and version it was shown, and Health says nothing more of it.
        [Fact]
        public void KeepTheOldLookKeepsAChangedBlockAsItIs()
        {
            AshIn("pa-keep.dwg", false, (doc, item, ver) =>
            {
                Drawing.BlockNamesHealth.Door("blocknames:keep:" + item);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSBLOCKKEEP"));
                Assert.Contains("LSBLOCKKEEP: the block keeps the old look", Suite.Said);
                ReadAsh(doc, (mark, draws, health) =>
                {
                    Assert.Equal("300 + 0", draws);
                    Assert.Equal(PlacementDefs.KeepOf(mark.Sym, ver), mark.Keep);
                    Assert.Empty(health.Changed);
                });
            });
        }

        // LSBLOCKPUTBACK, queued by the Health row's Put It Back for a block edited in the drawing: the definition is
        // drawn again from the library's symbol (the added circle goes), and Health reads it unedited.
        [Fact]
        public void PutItBackRedrawsAnEditedBlockFromTheLibrary()
        {
            AshIn("pa-putback.dwg", true, (doc, item, ver) =>
            {
                ReadAsh(doc, (mark, draws, health) => Assert.Equal(item, health.Edited.Single().Item));
                Drawing.BlockNamesHealth.Door("blocknames:putback:" + item);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSBLOCKPUTBACK"));
                Assert.Contains("LSBLOCKPUTBACK: 1 placed one wears the project's symbol again — one Ctrl+Z.", Suite.Said);
                ReadAsh(doc, (mark, draws, health) =>
                {
                    Assert.Equal("500 + 1", draws);
                    Assert.Empty(health.Edited);
                });
            });
        }

        // LSBLOCKKEEPEDIT, queued by the Health row's Keep It: the edited block stays as drawn, its mark keeps its
        // shape now, and Health says nothing more of it.
        [Fact]
        public void KeepItKeepsAnEditedBlockAsDrawn()
        {
            AshIn("pa-keepedit.dwg", true, (doc, item, ver) =>
            {
                Drawing.BlockNamesHealth.Door("blocknames:keepedit:" + item);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSBLOCKKEEPEDIT"));
                Assert.Contains("LSBLOCKKEEPEDIT: the edited block stays as they are", Suite.Said);
                ReadAsh(doc, (mark, draws, health) =>
                {
                    Assert.Equal("100 500 + 1", draws);
                    Assert.False(string.IsNullOrEmpty(mark.Kept));
                    Assert.Empty(health.Edited);
                });
            });
        }

        // LSVARIANT, queued as the Variant Card queues it (LSVARSAVE queues the same rename): the variant 600x300 of
        // a paving becomes 600x600; the hatch drawn as the old one in the open drawing is re-tagged as the new one
        // (keeping the variant's id), and the item's declared variants follow.
        [Fact]
        public void AVariantChangeRetagsWhatIsDrawnAsIt()
        {
            OnNewProject("PA8", false, (pid, home) => WithItem("PA Slab", item =>
            {
                string oldKey = CountEngine.VariantKeyOf("600x300", "", "", ""), newKey = CountEngine.VariantKeyOf("600x600", "", "", "");
                Db.AddBlockVariant(item, oldKey);
                InDrawing("pa-variant.dwg", (db, tr) =>
                {
                    var h = new Hatch();
                    Add(db, tr, h);
                    h.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, Drawing.HatchPlacer.AppName),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, item), new TypedValue((int)DxfCode.ExtendedDataAsciiString, "PA Slab"),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, "S:600x300"));
                }, doc =>
                {
                    VariantRename.Outcome o = null;
                    ActCommands.Run("LSVARIANT", () => o = VariantRename.Run(item, "PA Slab", oldKey, newKey));
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSVARIANT"));
                    Assert.True(o.Renamed);
                    Assert.Equal(1, o.Retagged);
                    Assert.False(o.KeptOld);
                    Assert.Equal(new[] { newKey }, Db.GetDeclaredVariants(item));
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var h = (Hatch)tr.GetObject(((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead)).Cast<ObjectId>().Single(), OpenMode.ForRead);
                        Assert.Equal(new[] { item, "PA Slab", "S:600x600", "V:" + Db.VariantIdFor(item, newKey) }, h.GetXDataForApplication(Drawing.HatchPlacer.AppName).AsArray().Skip(1).Select(v => (string)v.Value));
                    }
                });
            }));
        }

        // LSDWGPROPS, queued as a drawing's card queues a unit edit (a drawing that keeps its own unit): the unit is
        // written into the open drawing in front, under the act's one undo step, to be saved by the user.
        [Fact]
        public void DrawingPropertiesWriteTheUnitIntoTheOpenDrawing()
        {
            InDrawing("pa-props.dwg", (db, tr) => db.Insunits = UnitsValue.Millimeters, doc =>
            {
                bool ok = false; string how = null, error = null;
                ActCommands.Run("LSDWGPROPS", () =>
                {
                    using (UndoGroup.ActLock(doc)) ok = DrawingFactsReader.SetDeclaredUnit(doc.Name, UnitsValue.Meters, out how, out error);
                });
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSDWGPROPS"));
                Assert.True(ok, error);
                Assert.Equal("changed in the open drawing — save it to keep the new declared unit.", how);
                Assert.Equal(UnitsValue.Meters, doc.Database.Insunits);
            });
        }

        // LSPLANTER, with a planter type chosen in Project Items (armed as its window arms it, to Click a Point): the
        // planter's walls (1200 x 600 outside) stand centred on the point clicked, and its inside (the walls' 215
        // taken off) is an empty closed bed outline tied back to it.
        [Fact]
        public void APlanterIsDrawnWhereThePointIsClicked()
        {
            OnNewProject("PA9", false, (pid, home) => WithItem("PA Planter", item => InDrawing("pa-planter.dwg", null, doc =>
            {
                string key = CountEngine.VariantKeyOf("1200x600", "", "", "");
                Db.AddBlockVariant(item, key);
                Drawing.Planters.PlanterDraw.Start(item, key, "point");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSPLANTER", "10000,5000"));
                Assert.Contains("PP12060 PA Planter drawn: 450 mm of soil, 6 lines under its row.", Suite.Said);
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var planter = Drawing.Planters.PlanterDraw.Walk(doc.Database, tr).Single();
                    Assert.Equal(new[] { item, key, "point" }, new[] { planter.ItemId, planter.Key, planter.Geo.Way });
                    Assert.Equal(new[] { 10000.0, 5000.0 }, new[] { planter.Geo.At.X, planter.Geo.At.Y });
                    var walls = (BlockReference)tr.GetObject(planter.Id, OpenMode.ForRead);
                    Assert.Equal(new Point3d(9400, 4700, 0), walls.GeometricExtents.MinPoint);
                    Assert.Equal(new Point3d(10600, 5300, 0), walls.GeometricExtents.MaxPoint);
                    var bed = ModelSpace<Entity>(doc.Database, tr).OfType<Polyline>().Single();
                    Assert.True(bed.Closed);
                    Assert.Equal(770 * 170, bed.Area, 6);
                    Assert.Equal("OF:" + walls.Handle, (string)bed.GetXDataForApplication(Drawing.Planters.PlanterDraw.BedApp).AsArray()[1].Value);
                }
            })));
        }

        // LSPLANTER armed to Draw the Outline, with a closed outline picked: the planter's walls stand inside it
        // ("inside" the outline, the tab's side) and its bed is the outline less the walls.
        [Fact]
        public void APlanterIsFittedToAPickedOutline()
        {
            OnNewProject("PA12", false, (pid, home) => WithItem("PA Trough", item => InDrawing("pa-outline.dwg", (db, tr) =>
            {
                var pl = new Polyline { Closed = true };
                foreach (var p in new[] { new Point2d(0, 0), new Point2d(3000, 0), new Point2d(3000, 2000), new Point2d(0, 2000) })
                    pl.AddVertexAt(pl.NumberOfVertices, p, 0, 0, 0);
                Add(db, tr, pl);
            }, doc =>
            {
                string outline;
                using (var tr = doc.Database.TransactionManager.StartTransaction()) outline = ModelSpace<Entity>(doc.Database, tr).Single().Handle.ToString();
                string key = CountEngine.VariantKeyOf("drawn", "", "", "");
                Db.AddBlockVariant(item, key);
                Drawing.Planters.PlanterDraw.Start(item, key, "outline");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSPLANTER", outline));
                Assert.Contains("PT PA Trough drawn: 450 mm of soil", Suite.Said);
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var planter = Drawing.Planters.PlanterDraw.Walk(doc.Database, tr).Single();
                    Assert.Equal("outline", planter.Geo.Way);
                    Assert.Equal(4, planter.Geo.Pts.Count);
                    var walls = (BlockReference)tr.GetObject(planter.Id, OpenMode.ForRead);
                    Assert.Equal(new Point3d(0, 0, 0), walls.GeometricExtents.MinPoint);
                    Assert.Equal(new Point3d(3000, 2000, 0), walls.GeometricExtents.MaxPoint);
                    var bed = ModelSpace<Entity>(doc.Database, tr).OfType<Polyline>().Single(p => p.GetXDataForApplication(Drawing.Planters.PlanterDraw.BedApp) != null);
                    Assert.Equal(new Point3d(215, 215, 0), bed.GeometricExtents.MinPoint);
                    Assert.Equal(2570 * 1570, bed.Area, 6);
                }
            })));
        }

        // LSASKDWGREOPEN typed in a drawing opened read-only: while Ann holds it, it stays read-only; once nobody
        // holds it, the read-only copy is closed and the same file is opened again, to write.
        [Fact]
        public void AReadOnlyDrawingNobodyHoldsIsReopenedToWrite()
        {
            OnNewProject("PA4", true, (pid, home) => InDrawing("pa-reopen.dwg",
                (db, tr) => Add(db, tr, new Line(Point3d.Origin, new Point3d(100, 0, 0))), doc =>
            {
                Assert.True(doc.IsReadOnly);
                string dwl = Path.ChangeExtension(doc.Name, ".dwl");
                File.WriteAllText(dwl, "ann\nDESK-7\n");
                using (new FileStream(dwl, FileMode.Open, FileAccess.Read, FileShare.Read))
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSASKDWGREOPEN"));
                File.Delete(dwl);
                Assert.Contains("ann has pa-reopen now: it stays read-only here; your ask can wait for them.", Suite.Said);
                Assert.Contains(doc, Application.DocumentManager);

                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSASKDWGREOPEN"));
                Assert.Contains("pa-reopen is open to write here.", Suite.Said);
                Assert.DoesNotContain(doc, Application.DocumentManager);
                Document now = Suite.Drawing;
                Assert.True(DrawingPath.Same(doc.Name, now.Name));
                Assert.False(now.IsReadOnly);
                using (var tr = now.Database.TransactionManager.StartTransaction())
                    Assert.Single(((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(now.Database), OpenMode.ForRead)).Cast<ObjectId>());
            }, readOnly: true));
        }
    }
}
