using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using ClosedXML.Excel;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Comments;
using LandscapeSuite.Data;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class CoreDataTests
    {
        // Another seat on the same project: Ann at her desk.
        const string Ann = "00aa11bb22cc33dd", AnnLabel = "ann@desk-7";

        static string Utc() => SeatClock.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        static JobSeats.Claim AnnsClaim() => new JobSeats.Claim { SeatId = Ann, Label = AnnLabel, SinceUtc = Utc(), BeatUtc = Utc(), N = "7" };

        /// <summary>A job run on a new project of a client and town (<see cref="Drawings.OnNewProject"/>).</summary>
        static void OnNewProject(string code, bool manySeats, Action<string, string> job) =>
            Drawings.OnNewProject(code, manySeats, job, "Client", "Town");

        static string[] Handles(string layer) => OnLayer(Suite.Drawing.Database, layer).Select(e => e.Handle.ToString()).ToArray();

        // Opening a project claims it for this seat under the folder's write lease, handed back at once;
        // switching away lets the claim go.
        [Fact]
        public void OpeningAProjectClaimsItAndLeavingLetsItGo()
        {
            Suite.Start();
            string before = Db.CurrentProjectId();
            Project p = Db.CreateProject("JA1", "JA1 Seats", "Client", "Town");
            string home = Db.ProjectFileOf(p.Id);
            JobSeats.Claim claim = JobSeats.ReadClaim(home);
            Assert.Equal(Seat.Id, claim.SeatId);
            Assert.Equal(Seat.Label, claim.Label);
            Assert.True(ProjectClaim.Read(p.Id).Mine);
            Assert.False(JobSeats.Has(home, "writing.lease"));

            Db.SetCurrentProject(before ?? "");
            Assert.Null(JobSeats.ReadClaim(home));
        }

        // LSASKJOB leaves this seat's ask beside the file of a project another seat holds; LSASKBACK takes it back.
        [Fact]
        public void AskForTheProjectIsLeftForItsHolderAndTakenBack()
        {
            OnNewProject("JA2", true, (pid, home) =>
            {
                JobSeats.WriteClaim(home, AnnsClaim());
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSASKJOB"));
                Assert.Contains("asked ann for JA2.", Suite.Said);
                Assert.True(JobAsk.Asked(home));

                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSASKBACK"));
                Assert.Contains("your ask for JA2 is taken back.", Suite.Said);
                Assert.False(JobAsk.Asked(home));
            });
        }

        // LSHANDOVER gives the claim to the seat that asked, logs the hand-over, and this PC then only reads.
        [Fact]
        public void HandOverGivesTheClaimToTheAsker()
        {
            OnNewProject("JA3", true, (pid, home) =>
            {
                Directory.CreateDirectory(SeatAsk.DirOf(home));
                File.WriteAllText(SeatAsk.AskFile(home, "job", Ann),
                    "seat=" + Ann + "\r\nname=Ann Lee\r\nlabel=" + AnnLabel + "\r\nwhat=job\r\nutc=" + Utc() + "\r\n");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSHANDOVER"));
                Assert.Contains("JA3 is handed over to Ann Lee", Suite.Said);
                Assert.Equal(Ann, JobSeats.ReadClaim(home).SeatId);
                Assert.StartsWith("You handed it to ann", ProjectClaim.TakeOverLog(pid)[0]);
                Assert.True(Db.DeniesJobWrites(pid));
            });
        }

        // Take It Over: refused while the holder is writing the project back; once the holder's write lease is
        // handed back the claim is taken and the take-over is logged.
        [Fact]
        public void TakeItOverWaitsOutTheHoldersWriteThenTakesTheClaim()
        {
            OnNewProject("JA4", false, (pid, home) =>
            {
                JobSeats.WriteClaim(home, AnnsClaim());
                Assert.True(JobSeats.TryTakeWriting(home, Ann, AnnLabel, TimeSpan.FromMinutes(2), out _, out _));
                Assert.False(ProjectClaim.Take(pid));
                Assert.Equal(Ann, JobSeats.ReadClaim(home).SeatId);

                JobSeats.ReleaseWriting(home, Ann);
                Assert.True(ProjectClaim.Take(pid));
                Assert.Equal(Seat.Id, JobSeats.ReadClaim(home).SeatId);
                Assert.StartsWith("You took it from ann", ProjectClaim.TakeOverLog(pid)[0]);
            });
        }

        // The write-back of this PC's copy waits while another seat holds the write lease, then writes.
        [Fact]
        public void WriteBackWaitsForAnotherSeatsWriteThenWrites()
        {
            OnNewProject("JA5", false, (pid, home) =>
            {
                Db.SetSetting("pj_unit", "m");
                Assert.True(JobSeats.TryTakeWriting(home, Ann, AnnLabel, TimeSpan.FromMinutes(2), out _, out _));
                Db.WriteBackOutcome o = Db.WriteBack(pid, "saved");
                Assert.Equal(Db.WriteBackResult.Busy, o.Result);
                Assert.Contains(AnnLabel + " is writing it", o.Said);

                JobSeats.ReleaseWriting(home, Ann);
                Assert.Equal(Db.WriteBackResult.Written, Db.WriteBack(pid, "saved").Result);
                Assert.False(JobSeats.Has(home, "writing.lease"));
            });
        }

        // LSACCRELAY lays a flight of steps again from the JSON record LSSTEPS kept in the drawing.
        [Fact]
        public void StepsAreLaidAgainFromTheirRecord()
        {
            Suite.Start();
            string[] before = Handles("L-ACC-STEPS");
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSTEPS", "-80000,0", "0", "-80000,2000", "450", "-79000,1000"));
            string flight = Handles("L-ACC-STEPS").Except(before).First();
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSACCRELAY", flight));
            Assert.Matches(@"LSACCRELAY › ST-\d+ laid again: Steps 3 × 150 mm .* levels ±0 -> \+450", Suite.Said);
        }

        // LSCOMMENTSHEET reads the comments back from their JSON lines beside the project file: the words go on
        // the sheet as they were written.
        [Fact]
        public void CommentSheetCarriesTheCommentAsWritten()
        {
            OnNewProject("JA6", true, (pid, home) =>
            {
                CommentLine snap = CommentStore.NewLine(CommentLine.Snap);
                snap.Words = "Move the \"Oak\" bench 2\\3 m\n\tleft — café";
                snap.Spots.Add(new CommentSpot { Drawing = "Plan.dwg", X0 = 1.5, Y0 = -2.25, X1 = 1e-7, Y1 = 12345.678 });
                Assert.NotNull(CommentStore.Create(home, snap, null, null, out string why));

                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCOMMENTSHEET"));
                Match written = Regex.Match(Suite.Said, @"the Comment Response Sheet is written: (.+) \(1 comment\)\.");
                Assert.True(written.Success, Suite.Said);
                using (var book = new XLWorkbook(written.Groups[1].Value))
                {
                    IXLWorksheet sheet = book.Worksheet("Comments");
                    Assert.Equal(snap.Words, sheet.Cell(4, 4).GetString());
                    Assert.Equal("Plan", sheet.Cell(4, 2).GetString());
                }
            });
        }

        // What the suite writes with Json.Str/Prop/PropNum (and by hand beside them) reads back as written:
        // escapes, nesting, numbers as their text, NaN as null, the order of the properties.
        [Fact]
        public void JsonReadsBackWhatTheSuiteWrites()
        {
            string words = "a \"quote\", a \\ and /, lines\r\n\ttabbed, \u0001\u001f separators, café ✓";
            var sb = new StringBuilder("{");
            Json.Prop(sb, "words", words);
            Json.PropNum(sb, "count", 12L);
            Json.PropNum(sb, "x", 0.1 + 0.2);
            Json.PropNum(sb, "nan", double.NaN);
            Json.Str(sb, "list"); sb.Append(":[1e3, true ,null,{\"in\":[\"deep\",-2.5E-3]}],");
            Json.Prop(sb, "last", null, false);
            sb.Append('}');

            Json.Node n = Json.Parse("\uFEFF" + sb + "\r\n");
            Assert.Equal(words, n["words"].AsString);
            Assert.Equal(12, n["count"].AsLong);
            Assert.Equal(0.1 + 0.2, double.Parse(n["x"].Text, CultureInfo.InvariantCulture));
            Assert.Equal(Json.Kind.Null, n["nan"].Kind);
            Json.Node list = n["list"];
            Assert.Equal("1e3", list.Items[0].Text);
            Assert.Equal(1000, list.Items[0].AsLong);
            Assert.Equal(Json.Kind.Bool, list.Items[1].Kind);
            Assert.Equal(Json.Kind.Null, list.Items[2].Kind);
            Assert.Equal("deep", list.Items[3]["in"].Items[0].AsString);
            Assert.Equal("-2.5E-3", list.Items[3]["in"].Items[1].Text);
            Assert.Equal("", n["last"].AsString);
            Assert.Equal(new[] { "words", "count", "x", "nan", "list", "last" }, n.Props.Keys.ToArray());
            Assert.Null(n["missing"]);

            Assert.Equal("café /", Json.Parse("\"caf\\u00e9 \\/\"").AsString);
            Assert.Null(Json.Parse(" \r\n"));
        }

        // Text that is not JSON is refused with a FormatException, which the suite's readers catch.
        [Fact]
        public void MalformedJsonIsRefused()
        {
            foreach (string bad in new[] { "{\"a\":1", "{\"a\" 1}", "{a:1}", "[1 2]", "\"open", "{\"a\":1} {}",
                                           "\"\\q\"", "\"\\u12\"", "-", "tru", "[1,]x" })
                Assert.Throws<FormatException>(() => Json.Parse(bad));
        }

        // A claim is made once; only its holder lets it go; a claim file left empty is nobody's. A write lease
        // holds until it runs out or its holder gives it back.
        [Fact]
        public void ClaimsAndWriteLeasesKeepToTheirHolder()
        {
            Suite.Start();
            string home = Path.Combine(TestRoot.Dir, "Share", "P9.ls");
            var mine = new JobSeats.Claim { SeatId = Seat.Id, Label = Seat.Label, SinceUtc = Utc(), BeatUtc = Utc(), N = "1" };

            Assert.True(JobSeats.TryCreateClaim(home, AnnsClaim()));
            Assert.False(JobSeats.TryCreateClaim(home, mine));
            Assert.False(JobSeats.DeleteClaimIfMine(home, Seat.Id));
            Assert.Equal(AnnLabel, JobSeats.ReadClaim(home).Label);
            Assert.True(JobSeats.DeleteClaimIfMine(home, Ann));
            File.WriteAllText(Path.Combine(JobSeats.DirOf(home), "claim.txt"), "");
            Assert.Null(JobSeats.ReadClaim(home));
            Assert.True(JobSeats.TryCreateClaim(home, mine));
            Assert.True(Seat.IsMe(" " + JobSeats.ReadClaim(home).SeatId.ToUpperInvariant()));
            Assert.False(Seat.IsMe(Ann));

            string writing; bool busy;
            Assert.True(JobSeats.TryTakeWriting(home, Ann, AnnLabel, TimeSpan.FromMinutes(2), out writing, out busy));
            Assert.False(JobSeats.TryTakeWriting(home, Seat.Id, Seat.Label, TimeSpan.FromMinutes(2), out writing, out busy));
            Assert.True(busy);
            Assert.Equal(AnnLabel, writing);
            JobSeats.ReleaseWriting(home, Seat.Id);
            Assert.False(JobSeats.TryTakeWriting(home, Seat.Id, Seat.Label, TimeSpan.FromMinutes(2), out writing, out busy));
            try
            {
                SeatClock.Offset = TimeSpan.FromMinutes(3);
                Assert.True(JobSeats.TryTakeWriting(home, Seat.Id, Seat.Label, TimeSpan.FromMinutes(2), out writing, out busy));
            }
            finally { SeatClock.Offset = TimeSpan.Zero; }
            JobSeats.ReleaseWriting(home, Seat.Id);
            Assert.False(JobSeats.Has(home, "writing.lease"));
        }

        static Category Shelf(string id, string name, string parent) => new Category { Id = id, Name = name, ParentId = parent };

        // An item's domain is its root's: the root's name decides it (a path by its first word), a broken or
        // looping chain stops where it is, and an item's own stamp wins.
        [Fact]
        public void DomainIsTheRootOfTheShelfChain()
        {
            var cats = new List<Category>
            {
                Shelf("s", "Softscape", null), Shelf("t", "Trees", "s"), Shelf("tn", "Native", "t"),
                Shelf("i", "Irrigation", null), Shelf("o", "Orphan", "gone"),
                Shelf("x", "Loop A", "y"), Shelf("y", "Loop B", "x"),
            };
            Assert.Equal(Domain.Soft, Domain.OfCategory("tn", cats));
            Assert.Equal("Softscape", Domain.RootName("tn", cats));
            Assert.Equal("Trees", Domain.SubName("tn", cats));
            Assert.Null(Domain.SubName("s", cats));
            Assert.Null(Domain.OfCategory("i", cats));
            Assert.Equal("none", Domain.KnownOrNone("Irrigation"));
            Assert.Equal("Orphan", Domain.RootName("o", cats));
            Assert.Equal("Loop B", Domain.RootName("x", cats));
            Assert.Null(Domain.RootName("nowhere", cats));
            Assert.Equal(Domain.Soft, Domain.FromRoot("Softscape ▸ Trees"));
            Assert.Equal(Domain.Site, Domain.FromRoot(" Site Elements"));
            Assert.Equal(Domain.Furn, Domain.Of(new BlockDef { CategoryId = "tn", Domain = " Furn " }, cats));
        }
    }
}
