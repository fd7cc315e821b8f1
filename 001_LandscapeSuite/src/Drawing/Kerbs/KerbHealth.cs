/*
 * Gathers kerb-run problems from the active AutoCAD drawing into a problem list, and carries out
 * the door strings those problems hold. Problems asks a KeptReads cache for a Laid snapshot, which
 * ReadLaid builds under a read lock in one transaction. It turns the snapshot into rows with Judge
 * and keeps them per document name in _last, so a held redo or a passed read replays the last
 * rows. ReadLaid also runs every function in Readers, and their rows follow the host rows
 * unchanged. Door splits "kerb:verb:arg" strings, handles the host verbs itself and passes any
 * other verb to the Doors table the static constructor fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing.Kerbs
{
    /// <summary>
    /// The drawing-truth producer for kerb runs: reports runs whose host
    /// moved away from them or was erased, and joins the rows of the other
    /// run checks that ride the same kept read of the drawing in front.
    /// </summary>
    public static class KerbHealth
    {
        /// <summary>
        /// Stamped as Producer on every row built here, the fault row included, and it names the
        /// KeptReads cache.
        /// </summary>
        public const string Producer = "kerbs";

        // further checks that read the drawing inside the same kept read
        internal static readonly List<Func<Database, Transaction, string,
            List<Problem>>> Readers =
            new List<Func<Database, Transaction, string, List<Problem>>>();

        /// <summary>
        /// Supplies the Laid snapshot and a pass flag; when pass is true, Problems does not judge
        /// again and reuses the rows in _last.
        /// </summary>
        static readonly KeptReads<Laid> _kept = new KeptReads<Laid>(Producer);
        /// <summary>
        /// Last judged rows per document name, compared case-insensitively; every read and write
        /// takes a lock on this dictionary.
        /// </summary>
        static readonly Dictionary<string, List<Problem>> _last =
            new Dictionary<string, List<Problem>>(
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps the second colon part of a door to its handler, matched case-sensitively; the
        /// handler gets the whole split door, so p[0] is "kerb" and any arguments start at p[2].
        /// </summary>
        internal static readonly Dictionary<string, Action<string[]>> Doors =
            new Dictionary<string, Action<string[]>>(StringComparer.Ordinal);

        /// <summary>
        /// Readers run in the order they are added here, so their rows reach More in this order;
        /// "upgrade" and "upgradeall" share one handler, which receives the split door and so still
        /// sees which verb was used.
        /// </summary>
        static KerbHealth()
        {
            Readers.Add(KerbOldRuns.Rows);
            Doors["upgrade"] = KerbOldRuns.Door;
            Doors["upgradeall"] = KerbOldRuns.Door;
            Readers.Add(KerbDetailHealth.Rows);
            Doors["redraw"] = KerbDetailHealth.Door;
            Readers.Add(KerbCheckRows.MatchRows);
            Readers.Add(KerbCheckRows.EdgeRows);
            Readers.Add(KerbCheckRows.UpstandRows);
            Doors["match"] = KerbCheckRows.MatchDoor;
            Doors["addedge"] = KerbCheckRows.AddEdgeDoor;
            Readers.Add(SiteCheckRows.Rows);
            Doors["joints"] = SiteCheckRows.JointsDoor;
            Doors["weeps"] = SiteCheckRows.WeepsDoor;
            Doors["relay"] = SiteCheckRows.RelayDoor;
            Doors["outlet"] = SiteCheckRows.OutletDoor;
            Doors["load"] = SiteCheckRows.LoadDoor;
            Readers.Add(LandscapeSuite.Drawing.Planters.PlanterRows.Rows);
            Doors["pndeep"] =
                LandscapeSuite.Drawing.Planters.PlanterRows.DeepenDoor;
            Doors["pnoutlet"] =
                LandscapeSuite.Drawing.Planters.PlanterRows.OutletDoor;
        }

        /// <summary>
        /// Never throws: any failure becomes one blocking "err:kerbs" row marked CouldNotRun, so
        /// the list shows the check did not run instead of showing no problems.
        /// </summary>
        public static void Problems(Project p, ProblemList list)
        {
            if (list == null) return;
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                List<Problem> stage;
                // Under a held redo the drawing is not read at all; the list gets the rows stored
                // for this document, or nothing if none were stored.
                if (RedoGuard.Holds())
                {
                    // while a redo is held, the last judgment stands
                    lock (_last)
                        _last.TryGetValue(doc.Name, out stage);
                }
                else
                {
                    // Worked case: on a first read pass is false, so Judge runs and its rows are
                    // stored; on a later call that reports pass, stage stays null and the stored
                    // rows are fetched instead.
                    bool pass;
                    Laid laid = _kept.Get(doc, null, null,
                        ReadLaid, out pass);
                    stage = pass ? null : Judge(laid,
                        doc.Database.Filename ?? "");
                    if (stage != null) lock (_last) _last[doc.Name] = stage;
                    else lock (_last) _last.TryGetValue(doc.Name, out stage);
                }
                // Rows are appended to the caller's list, never replacing what other producers put
                // there.
                if (stage != null) foreach (var f in stage) list.Add(f);
            }
            catch (Exception ex)
            {
                // HealthLive.Again is not sent to Fault.Note, but it still yields the fault row
                // below.
                if (!(ex is HealthLive.Again))
                    Fault.Note("KerbHealth — the drawing in front was " +
                        "not read", ex);
                list.Add(new Problem
                {
                    Producer = Producer, Family = "fault",
                    Key = "err:kerbs", Sev = Severity.Blocks,
                    CouldNotRun = true, Rank = 90, Icon = "⛔",
                    Text = "the runs' host check could not read this " +
                        "drawing — " + ex.Message
                });
            }
        }

        /// <summary>Everything the runs' host check reads from the drawing
        /// in front in one read. Hosted is the host check's own; More is
        /// the rows of the joined run checks.</summary>
        internal sealed class Laid
        {
            /// <summary>
            /// One entry per hosted run, each carrying a Verdict that Judge sorts into moved and
            /// missing.
            /// </summary>
            public List<HostedRuns.Hosted> Hosted = new List<HostedRuns.Hosted>();
            /// <summary>
            /// Drawing unit short name for the offset readouts in Judge; "mm" when the drawing
            /// gives none.
            /// </summary>
            public string Unit = "mm";
            public List<Problem> More = new List<Problem>();
        }

        static Laid ReadLaid(Document doc)
        {
            var laid = new Laid
            {
                Unit = ThumbnailService.UnitShortOf(doc.Database) ?? "mm"
            };
            // The host read and every reader share this single transaction and read lock, so all
            // rows describe the same state of the drawing.
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager
                .StartTransaction())
            {
                laid.Hosted = HostedRuns.Read(doc.Database, tr);
                // Iterates over a copy, so a reader that adds to Readers during the loop does not
                // break the enumeration.
                foreach (var reader in Readers.ToList())
                    try
                    {
                        var own = reader(doc.Database, tr,
                            doc.Database.Filename ?? "");
                        // A reader may return null to mean no rows.
                        if (own != null) laid.More.AddRange(own);
                    }
                    catch (Exception ex)
                    {
                        // one reader's own failure leaves the others reading
                        Fault.Note("KerbHealth — a runs check did not read",
                            ex);
                    }
                tr.Commit();
            }
            return laid;
        }

        /// <summary>
        /// Builds at most one "moved" row and one "missing" row, each with one line per run, then
        /// appends the joined checks' rows; a null snapshot gives an empty list.
        /// </summary>
        static List<Problem> Judge(Laid l, string path)
        {
            var raw = new List<Problem>();
            if (l == null) return raw;
            var host = l.Hosted;
            var moved = host.Where(h =>
                h.Verdict == HostVerdict.Moved).ToList();
            var missing = host.Where(h =>
                h.Verdict == HostVerdict.Missing).ToList();
            if (moved.Count > 0)
            {
                // The headline names at most three distinct runs while the count covers them all:
                // moved runs A, A, B, C, D give "A, B, C" with a count of 5.
                var names = string.Join(", ", moved.Select(h => h.Name)
                    .Distinct().Take(3).ToArray());
                var f = Row("moved", Severity.Decide,
                    KerbHealthWords.HostMoved(names,
                        moved[0].Host.Kind, moved.Count),
                    "Host Moved", moved.Count == 1
                        ? "1 run no longer at its host"
                        : moved.Count.ToString() + " runs no longer at their hosts",
                    path, "Follow All",
                    "kerb:followall");
                // Runs whose host kind is "cut" get Show in place of Follow, because following
                // does not apply to them; the tip points to Edit This Kerb Cut instead.
                f.Lines = moved.Select(h => new ProblemLine
                {
                    Text = h.Name + " · " + RunHost.Noun(h.Host.Kind),
                    Detail = h.Host.OffsetMm > 0
                        ? Core.Placing.PieceReadout.Len(h.Host.OffsetMm,
                            l.Unit) + " off its host when drawn"
                        : "against its host when drawn",
                    Word = h.Host.Kind == "cut"
                        ? "Show" : "Follow",
                    Door = h.Host.Kind == "cut"
                        ? "kerb:show:" + h.Handle
                        : "kerb:follow:" + h.Handle,
                    Tip = h.Host.Kind == "cut"
                        ? "its kerb run changed: Edit This Kerb Cut… lays the cut again on it"
                        : "one Ctrl+Z",
                    Word2 = "Keep As Is",
                    Door2 = "kerb:keep:" + h.Handle
                }).ToList();
                raw.Add(f);
            }
            if (missing.Count > 0)
            {
                var names = string.Join(", ", missing.Select(h => h.Name)
                    .Distinct().Take(3).ToArray());
                // With one missing run the main fix targets its handle; with several, the bare
                // "kerb:letgo" reaches Door with no argument, which calls LetGo(null).
                var f = Row("gone", Severity.Decide,
                    KerbHealthWords.HostMissing(names,
                        missing[0].Host.Kind, missing.Count),
                    "Host Missing", missing.Count == 1
                        ? "1 run's host is gone"
                        : missing.Count.ToString() + " runs' hosts are gone",
                    path, missing.Count == 1
                        ? "Let Go"
                        : "Let Go All",
                    missing.Count == 1
                        ? "kerb:letgo:" + missing[0].Handle
                        : "kerb:letgo");
                // name what "Let Go" does — and the door to "Show"
                f.Consequence = "the run keeps its place and forgets its gone host — one Ctrl+Z";
                f.Fix2Word = "Show";
                // All missing handles are joined by commas into one argument; Door passes it whole
                // as p[2], and Show splits it again on commas.
                f.Fix2Door = "kerb:show:"
                    + string.Join(",", missing.Select(h => h.Handle).ToArray());
                f.Fix2Tip = "the run lit and in view; nothing changes";
                f.Lines = missing.Select(h => new ProblemLine
                {
                    Text = h.Name + " · " + RunHost.Noun(h.Host.Kind),
                    Detail = "its host was erased",
                    Word = "Let Go",
                    Door = "kerb:letgo:" + h.Handle,
                    Tip = "one Ctrl+Z",
                    Word2 = "Show",
                    Door2 = "kerb:show:" + h.Handle,
                }).ToList();
                raw.Add(f);
            }
            // The joined checks' rows always come after the host rows.
            raw.AddRange(l.More);
            return raw;
        }

        /// <summary>
        /// Rank 44 and the "kerb:" key prefix are shared by every row made here; Locates is File
        /// only when a drawing path is known, and FixWord repeats fix.
        /// </summary>
        internal static Problem Row(string kind, Severity sev, string text, string subject,
            string what, string path, string fix = null, string fixDoor = null)
        {
            return new Problem
            {
                Producer = Producer, Family = "fault",
                Key = "kerb:" + kind, Sev = sev, Rank = 44,
                Icon = "⚠", Text = text, Subject = subject, What = what,
                Path = path,
                Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                Fix = fix, FixDoor = fixDoor, FixWord = fix
            };
        }

        /// <summary>
        /// Any string not starting with "kerb:" is ignored, so doors of other producers can pass
        /// through safely. Example: "kerb:keep:1A2" gives verb "keep" and one = ["1A2"];
        /// "kerb:followall" gives one = null.
        /// </summary>
        public static void Door(string door)
        {
            if (string.IsNullOrEmpty(door) ||
                !door.StartsWith("kerb:",
                    StringComparison.Ordinal)) return;
            var p = door.Split(':');
            if (p.Length < 2) return;
            // Only the third part reaches the built-in verbs; anything after it is dropped for
            // them, while Doors handlers see every part.
            var one = p.Length > 2 ? new List<string> { p[2] } : null;
            try
            {
                switch (p[1])
                {
                    case "follow":
                        ActCommands.Run("LSRUNFOLLOW",
                            () => HostedRuns.Follow(one));
                        break;
                    case "followall":
                        ActCommands.Run("LSRUNFOLLOW",
                            () => HostedRuns.Follow(null));
                        break;
                    case "keep":
                        ActCommands.Run("LSRUNKEEP",
                            () => HostedRuns.Keep(one));
                        break;
                    case "letgo":
                        ActCommands.Run("LSRUNLETGO",
                            () => HostedRuns.LetGo(one));
                        break;
                    // Show with no handle does nothing.
                    case "show": if (one != null) Show(one[0]); break;
                    default:
                        Action<string[]> own;
                        // A verb with no entry in Doors is silently ignored.
                        if (Doors.TryGetValue(p[1], out own)) own(p);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures are noted and swallowed, so a broken door never reaches the caller.
                Fault.Note("KerbHealth.Door " + door, ex);
            }
        }

        // the given runs stand alone, lit and in view
        internal static void Show(string handle)
        {
            // Collects the runs named by a comma-separated list of handles and lights them
            // together; handles not found in this drawing are skipped.
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var one = new List<ObjectId>();
            var box = new Extents3d(); var first = false;
            var plant = "";   // a planting's own key (set once)
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager
                .StartTransaction())
            {
                foreach (var h in (handle ?? "").Split(','))
                {
                    var id = RunRecords.ByHandle(doc.Database, h);
                    if (id.IsNull) continue;
                    var ent = tr.GetObject(id, OpenMode.ForRead)
                        as Entity;
                    if (ent == null) continue;
                    one.Add(id);
                    string k, plantKey;
                    // The planting key comes from the first run that yields one and is never
                    // overwritten, which gives the chip one label.
                    if (plant.Length == 0 &&
                        CountEngine.PlantIdentity(ent, out k, out plantKey))
                        plant = plantKey ?? "";
                    Extents3d e;
                    if (SafeExtents.TryGet(ent, out e))
                    {
                        if (first) box.AddExtents(e);
                        else { box = e; first = true; }
                    }
                }
                tr.Commit();
            }
            // When none of the handles resolve, the user is told instead of being shown an empty
            // light.
            if (one.Count == 0)
            {
                HostedRuns.Say(doc.Editor, "that run is not in this drawing.");
                return;
            }
            // The chip shows the planting key and the number of runs found, not the number of
            // handles asked for.
            Lights.Show(doc, one, LightCase.HealthShow,
                LightLook.ShowChip(plant, one.Count), (IList<Point3d>)null);
        }
    }
}
