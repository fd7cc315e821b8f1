using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Types;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class SetOutFixTests : IClassFixture<SetOutFixTests.Items>
    {
        /// <summary>The project the jobs run in: a bench on a Furniture tree (made when the library has none yet).</summary>
        public sealed class Items : LibraryTrees
        {
            internal readonly string Pid, Bench;

            public Items() : base(("Furniture", 2, "L-FURN"))
            {
                Pid = Db.CreateProject("sof", "Set Out and Fixings", "", "").Id;
                Bench = Item("Furniture", "Bench Oak");
            }
        }

        readonly string _bench;

        public SetOutFixTests(Items project)
        {
            Db.SetCurrentProject(project.Pid);
            _bench = project.Bench;
        }

        /// <summary>A bench piece of an 1800 × 600 seat size whose Construction is root fixed, its block made as a
        /// symbol cell makes it (MadeFor, SizeBlockDefs.Ensure) and wearing its size's id; the reference's id.</summary>
        ObjectId RootFixedBench(Database db)
        {
            Assert.True(Db.SetJobBlockSizes(_bench, new List<BlockSize> { new BlockSize
                { Id = "b1800", L = "1800", W = "600", Thickness = "450", Unit = "mm", Construction = "shelf=seat\nslot.fix=root" } }));
            BlockSize size = Db.GetBlockSizes(_bench).Single();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var made = FurnitureShapes.MadeFor(size, out string why);
                Assert.True(made != null, why);
                var def = new BlockDef { Id = _bench, CategoryId = Db.BlockJobFirst(_bench).CategoryId, Name = "Bench Oak", Domain = "furn", MadeBlock = made };
                var br = Add(db, tr, new BlockReference(Point3d.Origin, SizeBlockDefs.Ensure(db, tr, def)));
                SizePieces.WriteTags(db, tr, br, _bench, "Bench Oak", new[] { "V:b1800", "FR:ext" });
                tr.Commit();
                return br.ObjectId;
            }
        }

        static List<string> Tags(Database db, ObjectId piece)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                SizePieces.ReadTags(tr.GetObject(piece, OpenMode.ForRead), out _, out _, out List<string> tags);
                return tags;
            }
        }

        // LSFIXCHANGE (Health's Change the fixing, queued as its row queues it; Surface Bolted answered): the
        // root-fixed bench on the extended root is stamped bolted (FX:bolted) and leaves the extended root.
        [Fact]
        public void FixChangeStampsAPieceWithAnotherFixing()
        {
            InDrawing("fixchange.dwg", db =>
            {
                ObjectId piece = RootFixedBench(db);
                SizeHealth.Door("sizes:fixchange:" + HandleOf(piece));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSFIXCHANGE", "SurfaceBolted"));
                List<string> tags = Tags(db, piece);
                Assert.Contains("FX:bolted", tags);
                Assert.DoesNotContain("FR:ext", tags);
                Assert.Contains("1 piece is now Surface Bolted — its size is unchanged", Suite.Said);
            });
        }
    }
}
