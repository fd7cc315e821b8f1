using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    /// <summary>Jobs that call the host's own commands (MLEADER, UNDO, CLOSE) through Editor.Command or the
    /// command line.</summary>
    [Collection("Suite")]
    public class HostCommandTests : IClassFixture<HostCommandTests.Planted>
    {
        /// <summary>A project with one plant (Birch) on the Softscape tree; the tree is made here when the library
        /// has none yet, and taken out again at the end.</summary>
        public sealed class Planted : LibraryTrees
        {
            internal readonly string Pid, Birch;

            public Planted() : base(("Softscape", 1, "L-PLNT"))
            {
                Pid = Db.CreateProject("hc", "Host Commands", "", "").Id;
                Birch = Item("Softscape", "Birch");
            }
        }

        readonly string _birch;

        public HostCommandTests(Planted project)
        {
            Db.SetCurrentProject(project.Pid);
            _birch = project.Birch;
        }

        /// <summary>A new drawing kept on disk, open in front with a plot scale of 1:200 while the test runs;
        /// closed again afterwards (unless the test closed it).</summary>
        static void InDrawing(string file, Action<Document> test)
        {
            string path = SaveNew(file);
            OpenInFront(path, doc =>
            {
                Ink.SetTypedDenominator(path, 200);
                try { test(doc); }
                finally { Ink.SetTypedDenominator(path, 0); }
            });
        }

        /// <summary>A Birch (a circle of 500) placed at the point and stamped as the suite stamps its plants; its id.</summary>
        ObjectId Plant(Document doc, double x, double y)
        {
            Database db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                ObjectId def = CircleBlock(db, tr, "Birch", 500);
                RegisterApp(db, tr, HatchPlacer.AppName);
                var br = Add(db, tr, new BlockReference(new Point3d(x, y, 0), def));
                br.XData = HatchPlacer.IdentityXData(_birch, "Birch", null, null);
                tr.Commit();
                return br.ObjectId;
            }
        }

        static string[] Words(Entity e, string app) =>
            (e.GetXDataForApplication(app)?.AsArray() ?? new TypedValue[0]).Skip(1).Select(v => Convert.ToString(v.Value)).ToArray();

        // LSTAGONE: a suite plant picked gets its tag laid by the suite's own rules through the host's MLEADER: a
        // multileader in the suite's tag style, its arrow on the plant, on the tag layer, stamped with the plant and
        // as laid by Tag One; its undo group opens and closes through the host's UNDO. The progress strip's own thread
        // runs, and its catch notes that the strip cannot open here.
        [Fact]
        public void TagOneLaysATagOnThePickedPlant()
        {
            InDrawing("tagone.dwg", doc =>
            {
                ObjectId plant = Plant(doc, 5000, 5000);
                int before = Suite.Said.Length, faults = Fault.Count;
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSTAGONE", plant.Handle.ToString(), ""));
                string said = Suite.Said.Substring(before);
                Assert.Contains(Fault.SitesFrom(faults), f => f.StartsWith("TagProgress strip thread"));
                Assert.Contains("Tag One: 1 tag placed.", said);
                Assert.DoesNotContain("Unknown command", said);
                Database db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    MLeader tag = ModelSpace<MLeader>(db, tr).Single();
                    var styles = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);
                    Assert.Equal(styles.GetAt("LS_CALLOUT"), tag.MLeaderStyle);
                    Assert.Equal(ContentType.BlockContent, tag.ContentType);
                    Assert.Equal(new Point3d(5000, 5000, 0), tag.GetFirstVertex(tag.GetLeaderLineIndexes(tag.GetLeaderIndexes()[0])[0]));
                    Assert.Equal("L-ANNO-CALLOUT", tag.Layer);
                    Assert.Equal(new[] { _birch, "Birch" }, Words(tag, "LS_CALLOUT").Take(2));
                    Assert.Contains("how=LSTAGONE", Words(tag, "LS_TAGORIGIN"));
                }
            });
        }

        // Tag One after the plot scale changed: the new tag's built-in bubble is drawn for the new text height,
        // and the tag laid before keeps its own.
        [Fact]
        public void TagBubbleFollowsTheScaleItIsLaidAt()
        {
            InDrawing("tagscale.dwg", doc =>
            {
                Suite.RunLicensed("LSTAGONE", Plant(doc, 5000, 5000).Handle.ToString(), "");
                Ink.SetTypedDenominator(doc.Name, 100);
                Suite.RunLicensed("LSTAGONE", Plant(doc, 20000, 5000).Handle.ToString(), "");
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    double[] widths = ModelSpace<MLeader>(doc.Database, tr).OrderBy(t => t.GetFirstVertex(0).X).Select(t =>
                    {
                        var bubble = (BlockTableRecord)tr.GetObject(t.BlockContentId, OpenMode.ForRead);
                        Extents3d box = bubble.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead))
                            .OfType<Curve>().First().GeometricExtents;
                        return box.MaxPoint.X - box.MinPoint.X;
                    }).ToArray();
                    Assert.Equal(2, widths.Length);
                    Assert.Equal(widths[0] / 2, widths[1], 6);
                }
            });
        }

        // LSTAGGROUP: two Birches picked, Enter, then the host's MLEADER pauses for the landing: the count tag's
        // arrow is on the last Birch, its landing where the user clicked, it counts 2, and a line joins the two.
        [Fact]
        public void GroupTagCountsThePlantsAndLandsWhereClicked()
        {
            InDrawing("taggroup.dwg", doc =>
            {
                ObjectId a = Plant(doc, 0, 20000), b = Plant(doc, 3000, 20000);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSTAGGROUP", a.Handle.ToString(), b.Handle.ToString(), "", "6000,23000"));
                Assert.Contains("Count leader done", Suite.Said);
                Database db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    MLeader tag = ModelSpace<MLeader>(db, tr).Single();
                    int line = tag.GetLeaderLineIndexes(tag.GetLeaderIndexes()[0])[0];
                    Assert.Equal(new Point3d(3000, 20000, 0), tag.GetFirstVertex(line));
                    Assert.Equal(new Point3d(6000, 23000, 0), tag.GetVertex(line, tag.VerticesCount(line) - 1));
                    Assert.Contains("Q:2", Words(tag, "LS_CALLOUT"));
                    Polyline spine = ModelSpace<Polyline>(db, tr).Single();
                    Assert.Equal(new Point3d(0, 20000, 0), spine.GetPoint3dAt(0));
                    Assert.Equal(new Point3d(3000, 20000, 0), spine.GetPoint3dAt(1));
                }
            });
        }

        // LSASKDWGCLOSE (Save and Close It), with Many Seats on and another seat asking for the drawing in front: the
        // drawing is saved through the host's QSAVE and closed through its CLOSE, the line drawn before it kept.
        [Fact]
        public void SaveAndCloseItSavesThenClosesTheAskedDrawing()
        {
            InDrawing("asked.dwg", doc =>
            {
                string path = doc.Name, home = Db.ProjectFileOf(Db.CurrentProjectId());
                string ask = SeatAsk.AskFile(home, DrawingAsk.WhatOf(path), "00aa11bb22cc33dd");
                Directory.CreateDirectory(Path.GetDirectoryName(ask));
                File.WriteAllText(ask, "seat=00aa11bb22cc33dd\r\nname=Ann\r\n");
                ManySeats.Set(true);
                try
                {
                    using (doc.LockDocument())
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                        var line = new Line(Point3d.Origin, new Point3d(100, 0, 0));
                        ms.AppendEntity(line);
                        tr.AddNewlyCreatedDBObject(line, true);
                        tr.Commit();
                    }
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSASKDWGCLOSE"));
                    Assert.Contains("saving, then closing — Ann asked", Suite.Said);
                    Assert.DoesNotContain(doc, Application.DocumentManager);
                    using (var saved = new Database(false, true))
                    {
                        saved.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
                        using (var tr = saved.TransactionManager.StartTransaction())
                            Assert.Equal(new Point3d(100, 0, 0), ModelSpace<Line>(saved, tr).Single().EndPoint);
                    }
                }
                finally { ManySeats.Set(false); File.Delete(ask); }
            });
        }
    }
}
