using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Laying;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class HardscapeRunTests
    {
        // ---- jobs ----

        // LSLAYPIECES, queued as the Laid Area tab's Explode queues it: a 1800 × 1300 area laid in 600 × 600 stack
        // bond is drawn as its pieces on the area's -PIECES layer (6 full, 3 cut), each carrying the area's handle,
        // and nothing stays queued; typed, Remove takes them off again.
        [Fact]
        public void LayPiecesDrawsAndRemovesTheTiles()
        {
            InDrawing("laypieces.dwg", db =>
            {
                ObjectId area = HardscapeArea(db, 0, 0, 1800, 1300, new LaySpec(LayBond.Stack, 600, 600));
                Func<Polyline, bool> piece = p => p.Layer == LayPieces.PiecesLayer("0");
                Assert.Equal(CommandOutcome.Ended, Act(ActCommands.LayPieces, () => LayPieces.ExplodeThese(new[] { area })));
                Assert.False(ActCommands.Pending(ActCommands.LayPieces));
                Assert.Equal(9, InModel(db, piece).Count);
                Assert.Equal(6, InModel(db, piece).Count(p => Math.Abs(p.Area - 360000) < 1e-6));
                Assert.Contains("LSLAYPIECES › Slab: 9 pieces drawn on 0-PIECES — 6 full, 3 cut (numbered 1–3).", Suite.Said);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSLAYPIECES", HandleOf(area), "Remove"));
                Assert.Empty(InModel(db, piece));
            });
        }

        // LSLAY, queued as Health's Re-Lay queues it (LayPlacer.OpenOn): the laying run opens on the area handed
        // over, with no pick asked for, and reads its variant; Esc keeps it as it is, and nothing stays queued.
        [Fact]
        public void LayRunsTheQueuedPressOnTheAreaHandedOver()
        {
            ProjectOpen("hr", "Hardscape Runs");
            InDrawing("lay.dwg", db =>
            {
                LayPlacer.OpenOn(db, new[] { HardscapeArea(db, 0, 0, 1800, 1300, null) }, LayDoor.HealthReLay);
                Assert.Equal(CommandOutcome.Cancelled, Suite.RunLicensed(ActCommands.Lay, AnswerInput.Cancel));
                Assert.False(ActCommands.Pending(ActCommands.Lay));
                Assert.Contains("LSLAY › This variant has no laying pattern, so there is no bond to lay.", Suite.Said);
            });
        }

        // LSGHOSTCLEAR: a laying ghost left on the screen of the drawing in front comes off the transient
        // manager and out of the registry, and the drawing is left as it was.
        [Fact]
        public void GhostClearTakesLeftGhostsOffTheScreen()
        {
            Suite.Start();
            var ghost = new Line(Point3d.Origin, new Point3d(1000, 0, 0));
            var ints = new IntegerCollection();
            TransientManager.CurrentTransientManager.AddTransient(ghost, TransientDrawingMode.DirectShortTerm, 128, ints);
            LayGhostRegistry.Added(ghost, ints);
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSGHOSTCLEAR"));
            Assert.Equal(0, LayGhostRegistry.Live);
            Assert.False(TransientManager.CurrentTransientManager.EraseTransient(ghost, ints));
            Assert.Contains("LSGHOSTCLEAR › the laying ghost is off the screen (1 drawing taken off)", Suite.Said);
        }
    
        // LSSIZEPOLY: a closed L-shaped polyline's corners are read for the furniture card (in mm, as the card
        // keeps them) and said at the prompt; an open one is refused and leaves the points read before.
        [Fact]
        public void SizePolyReadsAClosedPolylinesCorners()
        {
            InDrawing("sizepoly.dwg", db =>
            {
                ObjectId l = DrawPolyline(db, true, 0, 0, 2000, 0, 2000, 600, 600, 600, 600, 1500, 0, 1500);
                ObjectId open = DrawPolyline(db, false, 0, 0, 1000, 0, 1000, 1000);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSIZEPOLY", HandleOf(l)));
                Assert.Equal(6, FurnitureShapes.PickedPoints.Count);
                Assert.Contains("Read 6 corners, 2000 × 1500", Suite.Said);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSIZEPOLY", HandleOf(open)));
                Assert.Contains("That polyline is open", Suite.Said);
                Assert.Equal(6, FurnitureShapes.PickedPoints.Count);
            });
        }

        // LSSHAPEKEEP (Health's Keep As Is, queued as its row queues it): a shape moved 130 since it was laid
        // keeps where it stands: its record's drawn outline and laid line follow the move, so Health is quiet.
        [Fact]
        public void ShapeKeepTakesAMovedShapeAsLaidWhereItStands()
        {
            InDrawing("shapekeep.dwg", db =>
            {
                ObjectId field = HardscapeArea(db, 0, 0, 6000, 6000, new LaySpec(LayBond.Stack, 600, 600));
                ObjectId line = MovedShape(db, field, "s1", "Bench pad", 1200, 1200, 1800, 1800, new Vector3d(130, 0, 0));
                ActCommands.Run(ActCommands.ShapeKeep, () => ShapeHealth.Keep(Application.DocumentManager.MdiActiveDocument, null));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.ShapeKeep));
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    ShapeRecord kept = ShapeWriter.RecordOf(tr, db, HandleOf(line));
                    Assert.Equal(1330, kept.LineFirst.Value.X, 6);
                    Assert.Equal(1330, kept.Drawn[0].X, 6);
                }
                Assert.Contains("Keep As Is · 1 shape is kept where it stands", Suite.Said);
            });
        }
    }
}

