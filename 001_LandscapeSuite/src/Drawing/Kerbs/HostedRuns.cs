using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Core = LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;

namespace LandscapeSuite.Drawing.Kerbs
{
    /// <summary>
    /// Seeing and settling the runs that ride something — the hosts the
    /// register has been holding AS DATA (RunHost), and the places the host
    /// changed under them.
    /// </summary>
    public static class HostedRuns
    {
        /// <summary>One run that rides something, with where it stands against its host.</summary>
        public sealed class Hosted
        {
            public ObjectId Id;
            // the host as stamped on the run
            public RunHost Host;
            public HostVerdict Verdict;
            public string Handle = "";
            public string Name = "";
            // the host's print as things stand now — what Keep As Is refreshes to
            public string PrintNow = "";
        }

        /// <summary>
        /// The card's whole read of the drawing: every element that rides a
        /// host, with where it stands against it (moved · missing · the plan
        /// changed · nothing to compare).
        /// </summary>
        public static List<Hosted> Read(Database db, Transaction tr)
        {
            var found = new List<Hosted>();
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Hosts are printed once per handle, ignoring case; a missing host is cached as null
            // so it is not looked up again.
            var printOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (!(e is Curve) && !(e is BlockReference)) continue;
                RunHost host = RunHostStamp.Read(e);
                if (host == null) continue;
                var h = new Hosted { Id = id, Handle = e.Handle.ToString(), Name = NameOf(e), Host = host };
                string print;
                if (!printOf.TryGetValue(host.Host, out print))
                {
                    Entity he = RunHostStamp.HostOf(db, tr, host.Host);
                    // A null print means the host is gone, which Judge receives as its first
                    // argument being false.
                    print = he == null ? null : RunHostStamp.Print(db, he);
                    printOf[host.Host] = print;
                }
                h.PrintNow = print ?? "";
                h.Verdict = host.Judge(print != null, print);
                found.Add(h);
            }
            return found;
        }

        private static string NameOf(Entity e)
        {
            try
            {
                string p, n;
                if (Core.CountEngine.PlantIdentity(e, out p, out n) && !string.IsNullOrEmpty(n)) return n;
            }
            catch { }
            return e is BlockReference ? "A Run" : "A Line";
        }

        /// <summary>
        /// Follow Host on the named runs (null = every moved one): each is laid
        /// again on its host's new place — a hedge along its bound, a wall fence
        /// under the same wall, any other in its own way; a cut is not followed —
        /// and the host's print is refreshed. Returns how many were followed.
        /// </summary>
        public static int Follow(IList<string> handles)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            Database db = doc.Database;
            int done = 0, put = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (Hosted h in Read(db, tr))
                {
                    if (h.Verdict != HostVerdict.Moved) continue;
                    // A null handle list follows every moved run; otherwise only the named handles
                    // are followed, with case ignored.
                    if (handles != null && !handles.Contains(h.Handle, StringComparer.OrdinalIgnoreCase)) continue;
                    bool ok;
                    try
                    {
                        // A cut host is never followed and counts among the runs that stay put.
                        ok = h.Host.Kind == "hedge" ? FollowHedge(db, tr, h)
                            : h.Host.Kind == "cut" ? false
                            : h.Host.Kind == "onwall" ? KerbOnWall.Follow(db, tr, h)
                            : KerbEdgeRun.FollowHost(db, tr, h);
                    }
                    // a failed follow must never abort the lot: say the run stays put, move on
                    catch (System.Exception ex) { Core.Fault.Note("HostedRuns.Follow — " + h.Name, ex); ok = false; }
                    // Every run that is moved and named and not followed counts as put, whether it
                    // failed, threw or is a cut.
                    if (ok) done++; else put++;
                }
                // The runs that did follow are committed even when others failed.
                tr.Commit();
            }
            Say(doc.Editor, "Follow · " + (done == 1 ? "1 run is" : done + " runs are") + " back at " + (done == 1 ? "its host" : "their hosts")
                + (put > 0 ? " · " + put + " could not be laid again (Show finds them)" : "") + " · one Ctrl+Z takes it back.");
            return done;
        }

        /// <summary>
        /// A hedge follows: its host is a closed bound, and the run is rewritten
        /// onto the bound's band — or, for a run standing off to one side, onto
        /// that side's ring at the host's centre gap — and the stamp takes the
        /// host's print as it stands. false when the bound, the ring or the run
        /// is gone — Show finds it.
        /// </summary>
        private static bool FollowHedge(Database db, Transaction tr, Hosted h)
        {
            Curve cv = RunHostStamp.HostOf(db, tr, h.Host.Host) as Curve;
            if (cv == null) return false;
            double mmPerUnit = Core.ThumbnailService.MmPerUnitOf(db);
            // Millimetre side offsets are turned into drawing units with this factor; a
            // non-positive factor is treated as 1.
            if (!(mmPerUnit > 0)) mmPerUnit = 1;
            // the band on the host's bound (PlacingHedge.BandOn)
            using (Polyline bnd = PlacingHedge.BandOn(cv))
            {
            if (bnd == null) return false;
            Polyline src = bnd;
            Dictionary<int, Polyline> rings = new Dictionary<int, Polyline>();
            try
            {
                // a run off to one side rides that side's ring at the centre gap;
                // otherwise the band itself
                if (h.Host.Side != 0 && h.Host.CentreMm > 0)
                {
                    // Example: a 300 mm centre gap in a metre drawing (1000 mm per unit) is 0.3
                    // units.
                    PlacingHedge.WallBands(bnd, h.Host.CentreMm / mmPerUnit, rings);
                    Polyline ring;
                    // A side that has no ring leaves the run and its stamp as they were.
                    if (!rings.TryGetValue(h.Host.Side, out ring)) return false;
                    src = ring;
                }
                Polyline pl = tr.GetObject(h.Id, OpenMode.ForWrite) as Polyline;
                if (pl == null) return false;
                Rewrite(pl, src);
                // The stamp takes the host's current print only after the run is rewritten, so a
                // failed follow leaves the run still judged Moved.
                h.Host.Print = h.PrintNow;
                RunHostStamp.Write(db, tr, pl, h.Host);
                return true;
            }
            finally
            {
                // The rings are disposed here whether the follow succeeds or not; the band is
                // disposed by its using block.
                foreach (Polyline ring in rings.Values)
                { try { ring.Dispose(); } catch { } }
            }
            }
        }

        /// <summary>
        /// Reshape the polyline onto the source's vertices: the source's points
        /// and bulges are added after the old vertices, the old ones removed,
        /// the closed flag taken from the source and the constant width kept.
        /// </summary>
        internal static void Rewrite(Polyline pl, Polyline src)
        {
            // A polyline with no constant width throws on read; that is taken as zero, and a width
            // of zero is not written back.
            double width = 0;
            try { width = pl.ConstantWidth; } catch { width = 0; }
            int old = pl.NumberOfVertices, asked = src.NumberOfVertices;
            for (int i = 0; i < asked; i++)
                pl.AddVertexAt(pl.NumberOfVertices, src.GetPoint2dAt(i), src.GetBulgeAt(i), 0, 0);
            // The first vertex is removed each time because the old vertices stay at the front as
            // each one goes.
            for (int i = 0; i < old; i++) pl.RemoveVertexAt(0);
            pl.Closed = src.Closed;
            if (width > 0) { try { pl.ConstantWidth = width; } catch { } }
        }

        /// <summary>Keep As Is: the named runs (null = all) keep their place and become their own — stamp refreshed on the print as it stands.</summary>
        public static int Keep(IList<string> handles)
        {
            // Keep acts only on runs judged Moved.
            return Each(handles, HostVerdict.Moved, delegate(Database db, Transaction tr, Hosted h, Entity e)
            {
                h.Host.Print = h.PrintNow;
                RunHostStamp.Write(db, tr, e, h.Host);
            }, delegate(int n) { return "Keep As Is · " + (n == 1 ? "1 run stays" : n + " runs stay") + " where " + (n == 1 ? "it is" : "they are") + "; the host as it stands now is the one kept."; });
        }

        /// <summary>Let Go: the named runs keep their place and lose their host — stamp cleared.</summary>
        public static int LetGo(IList<string> handles)
        {
            // Let Go acts only on runs judged Missing, whose host is gone.
            return Each(handles, HostVerdict.Missing, delegate(Database db, Transaction tr, Hosted h, Entity e)
            {
                RunHostStamp.Clear(db, tr, e);
            }, delegate(int n) { return "Let Go · " + (n == 1 ? "1 run keeps its place" : n + " runs keep their place") + " and no longer has a host."; });
        }

        private static int Each(IList<string> handles, HostVerdict want, Action<Database, Transaction, Hosted, Entity> act, Func<int, string> words)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            int n = 0;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (Hosted h in Read(doc.Database, tr))
                {
                    if (h.Verdict != want) continue;
                    if (handles != null && !handles.Contains(h.Handle, StringComparer.OrdinalIgnoreCase)) continue;
                    // A run that cannot be opened as an entity is skipped and not counted.
                    Entity e = tr.GetObject(h.Id, OpenMode.ForWrite) as Entity;
                    if (e == null) continue;
                    act(doc.Database, tr, h, e);
                    n++;
                }
                tr.Commit();
            }
            Say(doc.Editor, words(n) + " One Ctrl+Z takes it back.");
            return n;
        }

        internal static void Say(Editor ed, string what)
        {
            // A failed message write is ignored so it cannot undo a change already committed.
            try { ed.WriteMessage("\n" + Core.Brand.LinePrefix + " " + what + "\n"); } catch { }
        }
    }
}
