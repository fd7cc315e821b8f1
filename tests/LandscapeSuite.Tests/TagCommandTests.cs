using System;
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
    [Collection("Suite")]
    public class TagCommandTests
    {
        // ---- drawing helpers ----

        /// <summary>A new drawing kept on disk, open in front while the test runs, with a project open (the
        /// Tags panel's doors ask for one); closed again afterwards.</summary>
        static void InDrawing(string file, Action<Document> test)
        {
            ProjectOpen("tc", "Tag Commands");
            Drawings.InDrawing(file, null, test);
        }

        /// <summary>Oak's tag as the suite lays it: a bubble (a circle of 400) at the given point, its arrow 1000
        /// left of and 1500 below it; with more XData (a stamp) when given. Its id.</summary>
        static ObjectId Tag(Document doc, double x, double y, Func<string, TypedValue[]> more = null)
        {
            Database db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (string app in new[] { "LS_CALLOUT", "LS_TAGORIGIN", BlockTagPlacerApp }) RegisterApp(db, tr, app);
                ObjectId bubble = CircleBlock(db, tr, "LS_BUBBLE", 400);
                var ml = Add(db, tr, new MLeader());
                ml.ContentType = ContentType.BlockContent;
                ml.BlockContentId = bubble;
                ml.BlockPosition = new Point3d(x, y, 0);
                ml.AddLeaderLine(new Point3d(x - 1000, y - 1500, 0));
                ml.XData = new ResultBuffer(new[] { new TypedValue(1001, "LS_CALLOUT"), new TypedValue(1000, "oak"), new TypedValue(1000, "Oak") }
                    .Concat(more == null ? new TypedValue[0] : more(ml.Handle.ToString())).ToArray());
                tr.Commit();
                return ml.ObjectId;
            }
        }

        static string BlockTagPlacerApp => LandscapeSuite.Annotation.BlockTagPlacer.AppName;

        /// <summary>The origin stamp a tag door writes: the tag laid under this handle in this project.</summary>
        static TypedValue[] Laid(string own, string project) =>
            new[] { new TypedValue(1001, "LS_TAGORIGIN") }
                .Concat(new OriginStamp { How = "LSTAGONE", Own = own, Project = project }.Write().Select(s => new TypedValue(1000, s))).ToArray();

        // ---- jobs ----

        // LSTAGMIRRORX / LSTAGMIRRORY: the picked tag flips to the other side of its arrow, left to right or
        // up and down; the arrow stays where it is.
        [Fact]
        public void MirrorFlipsTheTagAboutItsArrow()
        {
            InDrawing("mirror.dwg", doc =>
            {
                ObjectId lr = Tag(doc, 1000, 1500), ud = Tag(doc, 11000, 1500);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSTAGMIRRORX", lr.Handle.ToString()));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSTAGMIRRORY", ud.Handle.ToString()));
                MLeader a = Read<MLeader>(doc.Database, lr), b = Read<MLeader>(doc.Database, ud);
                Assert.Equal(new Point3d(-1000, 1500, 0), a.BlockPosition);
                Assert.Equal(new Point3d(0, 0, 0), a.GetFirstVertex(0));
                Assert.Equal(new Point3d(11000, -1500, 0), b.BlockPosition);
                Assert.Equal(new Point3d(10000, 0, 0), b.GetFirstVertex(0));
            });
        }

        // LSTAGCLASH (Check Spacing): two bubbles on each other are judged touching over the whole drawing and
        // lit red; a tag standing clear is not.
        [Fact]
        public void CheckSpacingLightsTouchingTagsRed()
        {
            InDrawing("spacing.dwg", doc =>
            {
                ObjectId a = Tag(doc, 0, 0), b = Tag(doc, 600, 0), clear = Tag(doc, 30000, 0);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSTAGCLASH"));
                Assert.Contains("Check for a clash: 1 touching", Suite.Said);
                Lights.LightSet red = Lights._sets[(int)Lights.Set.Red];
                Assert.True(red.ById.ContainsKey(a) && red.ById.ContainsKey(b));
                Assert.False(red.ById.ContainsKey(clear));
                Lights.ClearEsc();
            });
        }

        // Health's Show lights a text note and a dimension by their boxes, as it lights a tag.
        [Fact]
        public void ShowLightsATextNoteAndADimension()
        {
            InDrawing("shownote.dwg", doc =>
            {
                ObjectId note, dim;
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var ml = Add(doc.Database, tr, new MLeader());
                    ml.ContentType = ContentType.MTextContent;
                    ml.MText = new MText { Contents = "Oak", TextHeight = 250, Location = new Point3d(0, 0, 0) };
                    ml.AddLeaderLine(new Point3d(-1000, -1500, 0));
                    note = ml.ObjectId;
                    dim = Add(doc.Database, tr, new RotatedDimension(0, new Point3d(5000, 0, 0), new Point3d(8000, 0, 0),
                        new Point3d(6500, 1000, 0), "", doc.Database.Dimstyle)).ObjectId;
                    tr.Commit();
                }
                Assert.Equal(2, Lights.Show(doc, new[] { note, dim }, LightCase.HealthShow, "show"));
                Lights.ClearEsc();
            });
        }

        // LSTAGCHECK (Check All Tags) lights the tag brought in from another project, not the ones this project
        // laid; Health's Remove Them All (LSTAGORIGINREMOVE) erases it and leaves the suite's own.
        [Fact]
        public void TagsNotMadeByTheSuiteAreLitThenRemoved()
        {
            InDrawing("origin.dwg", doc =>
            {
                string here = Db.CurrentProjectId();
                ObjectId ours = Tag(doc, 0, 0, h => Laid(h, here)), old = Tag(doc, 5000, 0);
                ObjectId brought = Tag(doc, 10000, 0, h => Laid(h, "another-project"));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSTAGCHECK"));
                Assert.Contains("Tags Not Made by the Suite › Tags Not Made by the Suite · 1 · 1 from another project", Suite.Said);
                Assert.Equal(new[] { brought }, Lights._sets[(int)Lights.Set.Show].ById.Keys);
                Lights.ClearEsc();

                Assert.Equal(CommandOutcome.Ended, Act(ActCommands.TagOriginRemove, () => TagOriginHealth.Erase("")));
                Assert.Contains("1 tag not made by the suite removed", Suite.Said);
                Assert.True(brought.IsErased);
                Assert.False(ours.IsErased || old.IsErased);
            });
        }

        // LSTAGTWICEREMOVE (Health's Remove the Newer): of two suite tags laid for the same plant, the newer is
        // erased and the older stays.
        [Fact]
        public void TaggedTwiceRemovesTheNewer()
        {
            InDrawing("twice.dwg", doc =>
            {
                string here = Db.CurrentProjectId();
                Func<string, TypedValue[]> forPlant = h => Laid(h, here)
                    .Concat(new[] { new TypedValue(1001, BlockTagPlacerApp), new TypedValue(1000, "BLOCKTAG"), new TypedValue(1000, "oak"), new TypedValue(1000, "7F0") }).ToArray();
                ObjectId older = Tag(doc, 0, 0, forPlant), newer = Tag(doc, 3000, 0, forPlant);
                Assert.Equal(CommandOutcome.Ended, Act(ActCommands.TagTwiceRemove, () => TagTwiceHealth.Erase(null)));
                Assert.Contains("Tagged Twice › 1 newer tag removed; the older stay", Suite.Said);
                Assert.True(newer.IsErased);
                Assert.False(older.IsErased);
            });
        }
    }
}
