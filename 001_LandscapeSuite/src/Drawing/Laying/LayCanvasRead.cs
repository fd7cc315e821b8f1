/*
 * Builds one LayCanvasScene per call to Scene from a laying run. It reads the run's areas from the
 * live session, or from the drawing while a command runs. It merges the current floor's fields and
 * works out the lay's place, its piece count or its followed courses, then adds the band's pieces
 * and chips, the shapes' fills and the build-up section. Costly results are cached under string
 * keys made from the spec, the choice and a signature of the loops, so a repeat call with the same
 * inputs reuses them. A count that overruns the first budget runs on a Task.Run worker, and
 * following always does. A worker's answer is posted to the dispatcher that created the object,
 * stored only if its key is still the working one, and then Refined is called so the caller can
 * ask for the scene again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Follow;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LandscapeSuite.Drawing.Laying
{
    // The lens's read of a laying run off the AutoCAD pass: the run's areas as drawn, their mm·unit
    // scale, the lay's place and counts, the followed courses, the band, the shapes and the
    // build-up section, put together as one scene
    internal sealed class LayCanvasRead
    {
        // The first show waits at most this long for the full count; what is still missing then is
        // drawn as a stand-in and finished on a worker, which calls Refined
        public const int FirstBudgetMs = 300;
        /// <summary>
        /// A worker's count is stopped once it runs past this many milliseconds. A stopped count is
        /// dropped without posting, so the estimate stays.
        /// </summary>
        public const int WorkerMs = 8000;
        /// <summary>
        /// Above this estimated piece count, CountNow does not count at all and the area-based
        /// estimate is what shows.
        /// </summary>
        public const double CountMaxPieces = 400000;
        /// <summary>
        /// Above this estimated piece count, FollowNow refuses to follow the edges and adds a note
        /// instead of starting a worker.
        /// </summary>
        public const double FollowCap = 60000;
        /// <summary>
        /// The time handed to FollowWork.Start. A null answer that took within 1000 ms of this is
        /// taken as a timeout and remembered as failed.
        /// </summary>
        public const int WorkerFollowMs = 60000;
        /// <summary>
        /// The drawing and the run's area handles joined. ReadAreas reads again only when this
        /// changes or nothing was read.
        /// </summary>
        private string _key;
        /// <summary>
        /// The key and result of the last finished full count. A call with an equal key returns
        /// _count as "kept".
        /// </summary>
        private string _countKey;
        /// <summary>
        /// The key of a count now on a worker. A second call with the same key starts no second
        /// worker. Stop clears it, so a late answer whose key no longer matches is dropped in Post.
        /// </summary>
        private string _countWorking;
        /// <summary>
        /// The last finished followed lay's key, with _follow and _followJoints set together with
        /// it on the UI thread.
        /// </summary>
        private string _followKey;
        /// <summary>
        /// The key being followed on a worker. It works like _countWorking.
        /// </summary>
        private string _followWorking;
        /// <summary>
        /// The key whose following threw or timed out. FollowNow answers it with a note and does
        /// not try again until the key changes.
        /// </summary>
        private string _followFailed;
        private LayCountResult _count;
        private FollowLay _follow;
        /// <summary>
        /// The joint lines for _follow: the joints from FollowJoints plus each saw line split into
        /// two-point segments, all in mm.
        /// </summary>
        private List<LayPt[]> _followJoints;
        /// <summary>
        /// One cancellation source shared by every worker started since the last Stop. Token
        /// creates it lazily; Stop cancels it and drops it, so later workers get a fresh one.
        /// </summary>
        private CancellationTokenSource _stop;
        // Called on the UI thread once a worker's answer has landed, with the generation it was asked in
        public Action<int> Refined;
        // The run's current generation, handed back through Refined
        public Func<int> Generation;
        /// <summary>
        /// Build-up section cache: the key is block, variant, build-up id and name. The section is
        /// rebuilt only when that key changes.
        /// </summary>
        private string _sectionKey;
        private LensSection _section;
        /// <summary>
        /// The session that _placedPieces and _placedGeo were read for. A different session object
        /// makes PlacedPieces read them again.
        /// </summary>
        private LayRunSession _placedFor;
        private PlanGeo _placedGeo;
        private List<LayPt[]> _placedPieces = new List<LayPt[]>();
        /// <summary>
        /// Per area handle: the key (the looks' keys plus a loops signature) and the hatch picture
        /// built for it. A changed look or field rebuilds the picture.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<string, LayHatchPicture>> _hatches = new Dictionary<string, KeyValuePair<string, LayHatchPicture>>(StringComparer.Ordinal);
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // One run's areas as drawn, read once: the geometry, the mm·unit scale, the face's normal
        private readonly Dictionary<string, AreaRead> _areas = new Dictionary<string, AreaRead>(StringComparer.Ordinal);
        /// <summary>
        /// One area as read for the lens. The loops are in mm, with the largest ring first, as
        /// OuterFirst orders them.
        /// </summary>
        private sealed class AreaRead
        {
            public string Handle;
            public LayPlacer.Target T;
            public double Elevation;
            public List<System.Collections.Generic.IList<LayPt>> Loops;
            public double[] Normal = { 0, 0, 1 };
            /// <summary>
            /// Index spans on the outer loop that belong to a curve, copied from the target's arcs
            /// for the outer ring. BandPicture uses them to place one mark per curve.
            /// </summary>
            public List<int[]> OuterArcs = new List<int[]>();
        }
        /// <summary>
        /// Placements keyed as in Place. The whole map is cleared once it holds more than 64
        /// entries, and it is also cleared whenever the areas are read again.
        /// </summary>
        private readonly Dictionary<string, LayPlace> _places = new Dictionary<string, LayPlace>(StringComparer.Ordinal);
        /// <summary>
        /// The dispatcher of the thread that constructs this object. Post sends every worker answer
        /// there, so the fields above are written only on that thread.
        /// </summary>
        private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

        // Best Cuts was asked for and has not arrived yet; the lay shows from its edge meanwhile
        public bool WaitsForBest { get; private set; }

        // Whether a command is running in the document
        private static bool InCommand(Document doc)
        {
            // Any exception reading CommandInProgress counts as no command running.
            try { return doc != null && !string.IsNullOrEmpty(doc.CommandInProgress); }
            catch { return false; }
        }
        // The live session, when it is this run's
        private static LayRunSession SessionOf(LayingRun run)
        {
            // The session counts only if its Run is the very same object. An equal but different
            // run gives null, and the drawing path is taken instead.
            LayRunSession s = LayRun.Now;
            return s != null && ReferenceEquals(s.Run, run) ? s : null;
        }
        /// <summary>
        /// True only while the last scene was shown from the edge waiting for Best Cuts and the
        /// session now holds a best place, so a new Scene call would show it. Any exception gives
        /// false.
        /// </summary>
        public bool BestArrived(LayingRun run)
        {
            if (!WaitsForBest) return false;
            LayRunSession s = SessionOf(run);
            try { return s != null && s.BestPlace().HasValue; } catch { return false; }
        }

        // ------------------------------------------------------------------ off the read

        public double MmPerU = 1;
        public double[] Normal = { 0, 0, 1 };     // the current area's normal
        public double Elevation;                  // the current area's elevation along its normal
        // The timings and sources of the last scene
        public LayShowTimes Times = new LayShowTimes();
        // The UCS angle and sense the place is worked out in, read with each scene
        private double _ucsDeg;
        private double _ucsSign = 1;
        /// <summary>
        /// Cancels every pending worker and forgets the working keys. Answers that arrive later
        /// fail their key check in Post and are not stored, though Refined is still called.
        /// </summary>
        public void Stop() { try { if (_stop != null) _stop.Cancel(); } catch { } _stop = null; _countWorking = null; _followWorking = null; }

        // The run's areas off the AutoCAD pass, keyed by their handles; read again when the run's
        // drawing or areas change
        private bool ReadAreas(Document doc, LayingRun run, LayRunSession s, List<string> notes)
        {
            // Drawing plus the handles in run order. Reordering the areas therefore also forces a
            // fresh read.
            string key = run.Drawing + "|" + string.Join(",", run.Areas);
            // A kept read returns at once and leaves MmPerU, Normal and Elevation as the last read
            // set them.
            if (key == _key && _areas.Count > 0) { Times.ReadFrom = "kept"; return true; }
            // The session's read covers an interactive run; without one the drawing is read
            // for itself, and only while a command is running
            List<LayPlacer.Target> moved = s != null ? s.Targets : null;
            // With no session and no command, the drawing is not opened. The old areas stay, _key
            // is left unchanged so the next call tries again, and the answer is whether any areas
            // remain from before.
            if (moved == null && !InCommand(doc)) { notes.Add("the areas are read at the next prompt"); return _areas.Count > 0; }
            // The places were worked out on the old loops, so they are dropped together with them.
            _areas.Clear(); _places.Clear(); _key = key;
            Database db = doc.Database;
            // The scale comes from the session when there is one, else from the drawing. A failure
            // or a value of zero or below falls back to 1.
            MmPerU = s != null ? s.MmPerU : 1;
            if (s == null) { try { MmPerU = ThumbnailService.MmPerUnitOf(db); } catch { MmPerU = 1; } }
            if (MmPerU <= 0) MmPerU = 1;
            try
            {
                if (moved == null)
                {
                    using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                    {   // no session: the areas are read from the drawing
                        // Resolve gets only the handles that parse and point at live objects (see
                        // Ids). Its own notes are discarded here.
                        moved = LayPlacer.Resolve(tr, db, Ids(db, run.Areas), MmPerU, new List<string>());
                        tr.Commit();
                    }
                    Times.ReadFrom = "read";
                }
                else Times.ReadFrom = "the run's";
                foreach (LayPlacer.Target t in moved)
                {
                    AreaRead a = new AreaRead { Handle = t.HandleText, T = t };
                    a.Normal = t.Normal ?? new[] { 0.0, 0.0, 1.0 };
                    // Outer ring leading, and its arc spans with it
                    a.Loops = OuterFirst(t.Loops, t.Arcs, a.OuterArcs);
                    _areas[a.Handle] = a;
                }
                // The first area in run order that was read supplies the plane. Its elevation is
                // read from the drawing only while a command runs.
                AreaRead first = run.Areas.Select(h => Get(h)).FirstOrDefault(x => x != null);
                if (first != null && InCommand(doc))
                    using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                    {
                        // Only a Hatch gives an elevation. Otherwise, or on any failure, the area
                        // keeps elevation 0.
                        try { Hatch h = first.T.Id.IsNull ? null : tr.GetObject(first.T.Id, OpenMode.ForRead) as Hatch; if (h != null) first.Elevation = h.Elevation; } catch { }
                        tr.Commit();
                    }
                // Normal and Elevation become the target plane for U. Every area on another plane
                // is brought into this one.
                if (first != null) { Normal = first.Normal; Elevation = first.Elevation; }
            }
            catch (Exception ex) { Fault.Note("LayCanvasRead — the run's areas were not read; the ghost shows what it has", ex); }
            return _areas.Count > 0;
        }
        /// <summary>
        /// Parses each handle as hex. Empty or unparsable handles, handles with no object, and null
        /// or erased ids are skipped without a note.
        /// </summary>
        private static List<ObjectId> Ids(Database db, IEnumerable<string> handles)
        {
            List<ObjectId> ids = new List<ObjectId>();
            foreach (string t in handles)
            {
                long v;
                if (string.IsNullOrEmpty(t) || !long.TryParse(t, NumberStyles.HexNumber, Inv, out v)) continue;
                try { ObjectId id; if (db.TryGetObjectId(new Handle(v), out id) && !id.IsNull && !id.IsErased) ids.Add(id); } catch { }
            }
            return ids;
        }
        private AreaRead Get(string handle)
        {
            if (string.IsNullOrEmpty(handle)) return null;
            // The exact string is tried first. Then the handle is compared by hex value, so "0A1"
            // and "a1" both find the area read as "A1" (161).
            AreaRead a; if (_areas.TryGetValue(handle, out a)) return a;
            long v; if (long.TryParse(handle, NumberStyles.HexNumber, Inv, out v))
                foreach (var kv in _areas) { long w; if (long.TryParse(kv.Key, NumberStyles.HexNumber, Inv, out w) && w == v) return kv.Value; }
            return null;
        }
        // Outer ring leading, and the curve spans it carries alongside; the other rings stay holes
        private static List<System.Collections.Generic.IList<LayPt>> OuterFirst(System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> loops, List<List<int[]>> arcs, List<int[]> outerArcs)
        {
            List<System.Collections.Generic.IList<LayPt>> r = new List<System.Collections.Generic.IList<LayPt>>();
            if (loops == null || loops.Count == 0) return r;
            int outer = 0; double best = -1;
            for (int i = 0; i < loops.Count; i++) { double a = Math.Abs(LayMath.Area(loops[i])); if (a > best) { best = a; outer = i; } }
            r.Add(loops[outer]);
            for (int i = 0; i < loops.Count; i++) if (i != outer) r.Add(loops[i]);
            if (arcs != null && outer < arcs.Count && arcs[outer] != null) outerArcs.AddRange(arcs[outer]);
            return r;
        }

        // ------------------------------------------------------------------ the picture

        // The scene the lens draws for the run: every area, the current floor's lay with its place,
        // count and followed courses, the band, the shapes and the build-up section. Times.Total is
        // the whole call
        public LayCanvasScene Scene(Document doc, LayingRun run)
        {
            // total times the whole call and sets the first-count budget; sw is restarted for each
            // stage's timing.
            Stopwatch total = Stopwatch.StartNew();
            Stopwatch sw = Stopwatch.StartNew();
            Times = new LayShowTimes();
            // With no run, Part is the default and ShapePicked is -1. The scene is still returned,
            // empty, below.
            LayCanvasScene sc = new LayCanvasScene { Part = run != null ? run.Part : default(LayPart), ShapePicked = run != null ? run.ShapePicked : -1 };
            List<string> notes = sc.Notes;
            // Reset on every scene. It becomes true again only if this call falls back to the edge
            // while Best Cuts is pending.
            WaitsForBest = false;
            // An empty scene is returned, with no areas and no notes, when there is nothing to
            // read.
            if (doc == null || run == null || run.Areas.Count == 0) return sc;
            LayRunSession s = SessionOf(run);
            if (!ReadAreas(doc, run, s, notes)) return sc;
            Times.Read = sw.Elapsed.TotalMilliseconds;
            Times.Areas = run.Areas.Count;
            // The UCS angle and sense for the current normal feed every placement below. A failure
            // falls back to 0° and sense 1.
            try { LayPlacer.UcsFrame(doc.Database, Normal, out _ucsDeg, out _ucsSign); }
            catch { _ucsDeg = 0; _ucsSign = 1; }
            double toU = 1 / MmPerU;
            AreaRead cur = Get(run.CurrentArea);
            // The current floor's areas that were read, without duplicates. The current area is
            // put first when the floor list leaves it out.
            List<AreaRead> floor = (run.CurrentFloor ?? new List<string>()).Select(h => Get(h)).Where(x => x != null).Distinct().ToList();
            if (cur != null && !floor.Contains(cur)) floor.Insert(0, cur);
            sw.Restart();

            // The band as it reads now, and the placed one when it goes
            BorderDraft draft = null;
            PlanGeo geo = null;
            DraftLay lay = null;
            int layIndex = -1;
            List<LayPt[]> going = null;
            string goingNote = null;
            if (s != null && s.Draft != null)
            {
                try
                {
                    // BandGeo is read even when the band is off, so the Band part can still show
                    // the plan's geometry.
                    PlanGeo bandGeo = s.BandGeo();
                    draft = s.Draft;
                    // The lay holding the current area; if none does, the first lay.
                    layIndex = draft.Lays.FindIndex(l => l.Areas.Contains(run.CurrentArea));
                    if (layIndex < 0 && draft.Lays.Count > 0) layIndex = 0;
                    lay = layIndex >= 0 ? draft.Lays[layIndex] : null;
                    // With the band on, a missing geometry only adds a note. With it off, geometry
                    // is shown only while the Band part is picked.
                    if (run.Band.HasBand)
                    {
                        geo = bandGeo;
                        if (geo == null) notes.Add("the band's item is not on the project with a size");
                    }
                    else if (run.Part == LayPart.Band && bandGeo != null) geo = bandGeo;
                    // A placed band counts as changed when its stored signature differs from the
                    // lay's current one. A null stored signature compares as "".
                    bool changed = lay != null && !string.Equals(s.PlacedBandSig ?? "", lay.Signature(), StringComparison.Ordinal);
                    // A placed band "goes" when the band was turned off or its settings changed.
                    // Its pieces are drawn as going.
                    if (s.BandPlaced && (!run.Band.HasBand || changed))
                    {
                        PlanGeo old;
                        going = PlacedPieces(s, run, out old);
                        // The islands wording is used only when the old plan has no outer ring but
                        // has boxes. With Ring.Count 0 and Boxes.Count 2 it reads "the band round
                        // 2 islands go".
                        if (!run.Band.HasBand)
                            goingNote = old == null || old.Ring.Count != 0 || old.Boxes.Count <= 0
                                ? "the placed band goes; the field grows back into its place"
                                : "the band round " + old.Boxes.Count + (old.Boxes.Count == 1 ? " island goes" : " islands go") + "; the field grows back into it";
                        else goingNote = "the placed band is laid again as set: the old one goes";
                    }
                }
                catch (Exception ex)
                {
                    // Any failure drops the whole band, including the going pieces, so the field
                    // shows alone.
                    Fault.Note("LayCanvasRead — the band was not worked out; the ghost shows the field alone", ex);
                    geo = null; draft = null; lay = null; going = null;
                }
            }
            if (goingNote != null) notes.Add(goingNote);
            Times.Band = sw.Elapsed.TotalMilliseconds;

            // The floor's fields in mm: inside the band where the band plan has the area, less the shapes' holes
            HashSet<string> inBand = new HashSet<string>(draft != null ? run.Areas.Where(h => draft.Area(h) != null) : Enumerable.Empty<string>(), StringComparer.Ordinal);
            LayPlacer.Choice choice = LayRunWriter.ChoiceOf(LayingWrite.ChoiceOf(run, MmPerU));
            bool follow = LayFieldValues.IsFollow(run.Field.Direction);
            Dictionary<string, List<System.Collections.Generic.IList<LayPt>>> fieldMm = new Dictionary<string, List<System.Collections.Generic.IList<LayPt>>>(StringComparer.Ordinal);
            // Each floor area's field in mm: the band's inner loops when the band plan has the
            // area and gives loops, else the drawn loops. The session then cuts the shapes' holes.
            // Each failure leaves the previous step's loops.
            foreach (AreaRead fa in floor)
            {
                List<System.Collections.Generic.IList<LayPt>> inside = null;
                if (draft != null && inBand.Contains(fa.Handle))
                {
                    try { inside = BorderFields.Loops(draft.Live, fa.Handle); }
                    catch (Exception ex) { Fault.Note("LayCanvasRead — the field inside the band", ex); }
                }
                fieldMm[fa.Handle] = inside != null && inside.Count > 0 ? inside : fa.Loops;
                if (s != null)
                {
                    try { fieldMm[fa.Handle] = s.Shaped(fa.Handle, fieldMm[fa.Handle]); }
                    catch (Exception ex) { Fault.Note("LayCanvasRead — the shapes' holes", ex); }
                }
            }

            // The lay's spec and place on the current floor
            LaySpec spec = null;
            string refusal = null;
            LayPlace placeMm = new LayPlace(new LayPt(0, 0), 0);
            bool placed = false;
            LayPlacer.Target ft = null;
            if (cur != null)
            {
                LayPlacer.Target t = cur.T;
                // No facts or no spec: the refusal comes from the facts when they give one, else
                // the stock sentence.
                if (t.Facts == null || t.Facts.Spec == null)
                    refusal = t.Facts != null && t.Facts.Refusal != null ? t.Facts.Refusal : "its variant has no tile to lay";
                else
                {
                    // The run's choice is applied over the variant's spec. A null result means the
                    // choice does not fit, and MisfitSentence words why.
                    spec = LayPlacer.Override(t.Facts.Spec, choice);
                    if (spec == null) refusal = LaySource.MisfitSentence(t.Facts.Spec);
                }
                // The floor target is built even when the spec was refused; it is used below only
                // when there is a spec.
                ft = FloorOf(floor, fieldMm);
                // A place is worked out only for a true-size lay that does not follow the edges,
                // and only on a floor with loops.
                if (spec != null && run.TrueSize && !follow && ft.Loops != null && ft.Loops.Count > 0)
                {
                    sw.Restart();
                    LayPlacer.Choice c = choice;
                    // The picked edge is numbered on the current area's outer loop. It is moved to
                    // the parallel edge of the merged floor's outer loop, or -1 when none is
                    // parallel.
                    c.Edge = MapEdge(cur.Loops, choice.Edge, LayPlacer.Outer(ft.Loops));
                    if (c.Start == "best")
                    {
                        // Best Cuts uses the session's best place when one is ready. Otherwise it
                        // lays from the edge, and WaitsForBest lets the caller watch for it (see
                        // BestArrived).
                        LayPlace? best = s == null ? (LayPlace?)null : s.BestPlace();
                        if (best.HasValue) { c.Place = best; Times.PlaceWas = "Best Cuts, the run's"; }
                        else
                        {
                            c.Start = "edge";
                            WaitsForBest = s != null;
                            Times.PlaceWas = "from the edge while Best Cuts is found";
                            if (WaitsForBest) notes.Add("Best Cuts is being found: the lay shows from its edge until then");
                        }
                    }
                    // A failed placement drops the spec, so no count, start marker or fill angle
                    // is drawn from a place that was never found.
                    try { placeMm = Place(ft, spec, c, string.Join(",", floor.Select(x => x.Handle))); placed = true; }
                    catch (Exception ex) { Fault.Note("LayCanvasRead — the place of the lay", ex); notes.Add("its place could not be worked out"); spec = null; }
                    Times.Place = sw.Elapsed.TotalMilliseconds;
                }
            }
            if (run.Field.Start == LayStart.OnATree) notes.Add("On a Tree: shown from the edge here");

            sw.Restart();
            LayCountResult count = null;
            if (spec != null && placed && run.TrueSize && !follow)
                count = CountNow(ft.Loops, spec, placeMm, (int)Math.Max(0L, FirstBudgetMs - total.ElapsedMilliseconds));
            Times.Count = sw.Elapsed.TotalMilliseconds;
            sw.Restart();
            FollowLay fl = null;
            // Following needs the current area itself, not the merged floor target.
            if (spec != null && run.TrueSize && follow && cur != null)
                fl = FollowNow(cur, spec, choice.Follow ?? new FollowChoice(), notes);
            Times.Follow = sw.Elapsed.TotalMilliseconds;
            // The place is kept in mm for counting and fills, and turned into drawing units for
            // the picture.
            LayPlace place = new LayPlace(placeMm.O * toU, placeMm.AngleDeg);

            // The areas, in the run's order
            for (int i = 0; i < run.Areas.Count; i++)
            {
                AreaRead a = Get(run.Areas[i]);
                if (a == null || sc.Areas.Exists(x => x.Handle == a.Handle)) continue;
                bool inFloor = floor.Contains(a);
                LayCanvasArea ca = new LayCanvasArea
                {
                    Handle = a.Handle, Name = a.T.Name ?? "the area", RunIndex = i, MmPerUnit = MmPerU,
                    TrueSize = inFloor ? run.TrueSize : OwnTrueSize(run, a.Handle), Outline = Units(OutlineOf(a, draft), a)
                };
                // Floor areas show their shaped field; others show their drawn loops.
                ca.Field = Units(inFloor ? fieldMm[a.Handle] : a.Loops, a);
                if (a == cur)
                {
                    ca.Spec = spec;
                    ca.Refusal = refusal;
                    ca.Place = place;
                    // The estimate from the field's area is set first. A finished count that was
                    // not stopped replaces it, and the cut and sliver pieces are listed for
                    // drawing.
                    double areaMm2 = Math.Max(0, LayCount.AreaMm2(fieldMm[a.Handle]));
                    ca.AreaM2 = areaMm2 / 1e6;
                    if (spec != null) { ca.Pieces = (long)Math.Round(LayCount.EstimatePieces(spec, areaMm2)); ca.Estimated = true; }
                    if (count != null && !count.Stopped)
                    {
                        ca.Pieces = count.Pieces; ca.Cut = count.Cut; ca.Slivers = count.Slivers; ca.Estimated = false;
                        ca.Strips = new List<LayStripPiece>();
                        if (count.CutTiles != null) foreach (LayPt[] tile in count.CutTiles) ca.Strips.Add(new LayStripPiece { Tile = Units(tile, a), Sliver = false });
                        if (count.SliverTiles != null) foreach (LayPt[] tile in count.SliverTiles) ca.Strips.Add(new LayStripPiece { Tile = Units(tile, a), Sliver = true });
                    }
                    if (follow && spec != null && run.TrueSize)
                    {
                        // The list is made even before an answer arrives, so an empty list still
                        // marks the area as following.
                        ca.Followed = new List<LayPt[]>();
                        if (fl != null)
                        {
                            if (_followJoints != null) foreach (LayPt[] j in _followJoints) ca.Followed.Add(Units(j, a));
                            ca.FollowedKinds = new List<KeyValuePair<LayPt[], int>>();
                            foreach (FollowPiece fp in fl.Pieces)
                                if (fp != null && fp.Poly != null && fp.Poly.Count >= 3 && fp.Kind != default(FollowKind))
                                {
                                    // Kind codes for the picture: 2 sliver, 3 taper, 1 any other
                                    // non-default kind. Pieces of the default kind and pieces
                                    // under three points are left out.
                                    int kind = fp.Kind == FollowKind.Sliver ? 2 : fp.Kind == FollowKind.Taper ? 3 : 1;
                                    ca.FollowedKinds.Add(new KeyValuePair<LayPt[], int>(Units(fp.Poly, a), kind));
                                }
                            ca.FollowEdges = new List<KeyValuePair<LayPt[], bool>>();
                            foreach (FollowEdge fe in fl.Edges)
                                if (fe.Pts != null && fe.Pts.Count >= 2) ca.FollowEdges.Add(new KeyValuePair<LayPt[], bool>(Units(fe.Pts, a), fe.Followed));
                            ca.FollowCorners = fl.Corners.Select(k => U(k.At, a)).ToList();
                            // The followed lay's piece count replaces the estimate and is marked
                            // exact.
                            ca.Pieces = fl.Pieces.Count;
                            ca.Estimated = false;
                        }
                        else if (_followWorking != null) notes.Add("the followed courses are being worked out");
                    }
                    // The start marker is drawn only for a lay that is placed, not followed, and
                    // whose first field loop has at least three points.
                    if (spec != null && ca.Field.Count > 0 && ca.Field[0] != null && ca.Field[0].Count >= 3 && !follow)
                    {
                        System.Collections.Generic.IList<LayPt> outline = ca.Field[0];
                        bool byPoint = run.Field.Start == LayStart.Point || run.Field.Start == LayStart.ByHand;
                        // The lay starts from an edge when no start is set, when it is On a Tree,
                        // when it runs along an edge, or when Best Cuts is still pending.
                        bool fromEdge = run.Field.Start == default(LayStart) || run.Field.Start == LayStart.OnATree || run.Field.Direction == LayDirection.AlongAnEdge
                            || run.Field.Start == LayStart.BestCuts && WaitsForBest;
                        // The chosen edge is mapped onto the first field loop. When no edge there
                        // is parallel, the outline's longest edge stands in.
                        int edge = MapEdge(a.Loops, choice.Edge, fieldMm[a.Handle].Count > 0 ? fieldMm[a.Handle][0] : null);
                        if (edge < 0) edge = LayCount.LongestEdge(outline);
                        ca.StartEdge = fromEdge ? edge : -1;
                        ca.HasStartCorner = true;
                        // From an edge, and not by point, the corner is the vertex at the edge
                        // index, clamped into the outline. By point with a point set, it is that
                        // point. Otherwise it is the lay's origin.
                        ca.StartCorner = fromEdge && !byPoint ? outline[Math.Max(0, Math.Min(outline.Count - 1, edge))]
                            : byPoint && run.Field.Point.HasValue ? run.Field.Point.Value : place.O;
                    }
                }
                // Only areas not at true size show as a hatch, and only with a session. Hatch
                // notes are added for the current area alone, so other areas' notes do not crowd
                // the scene.
                if (!ca.TrueSize && s != null) ca.Hatch = HatchOf(s, a, ca.Field, a == cur ? notes : null);
                sc.Areas.Add(ca);
                if (a == cur) sc.Current = sc.Areas.Count - 1;
            }

            // The band picture needs its geometry, the current area and a lay. All of its points
            // go through the current area's plane.
            if (geo != null && cur != null && lay != null) BandPicture(sc, run, draft, geo, lay, layIndex, cur);
            // Going pieces are added even when no band picture was made; an empty band holder is
            // made for them.
            if (going != null && going.Count > 0 && cur != null)
            {
                if (sc.Band == null) sc.Band = new LayCanvasBand();
                foreach (LayPt[] p in going) sc.Band.Going.Add(Units(p, cur));
            }

            // The shapes, each with its fill where it is still to be laid
            for (int i = 0; i < run.Shapes.Count; i++)
            {
                // Shapes with fewer than two points are skipped entirely: no picture and no chip.
                LayShapeValues sv = run.Shapes[i];
                if (sv == null || sv.Loop == null || sv.Loop.Count < 2) continue;
                LayCanvasShape shape = new LayCanvasShape
                {
                    Index = i, Name = sv.Name ?? "Shape " + (i + 1).ToString(Inv),
                    Loop = new List<LayPt>(sv.Loop), Going = sv.Removing, MmPerUnit = MmPerU
                };
                try
                {
                    // A shape fills only in a session, when it is new or changed, not being
                    // removed, not refused, and has at least three points.
                    bool fills = s != null && (!sv.Placed || sv.Changed) && !sv.Removing && sv.Refused == null && sv.Loop.Count >= 3;
                    LayFacts facts = fills ? s.FillFacts(sv) : null;
                    List<System.Collections.Generic.IList<LayPt>> loopsMm = facts == null ? null
                        : new List<System.Collections.Generic.IList<LayPt>> { sv.Loop.Select(q => q * MmPerU).ToList() };
                    // Each ring that was not refused is drawn with its own spec, lines and joints,
                    // matched by ring index. The middle is filled with the shape's own facts only
                    // when its Middle setting is the default and the plan has a middle. Otherwise,
                    // and when no plan comes back, no fill is laid.
                    if (fills && sv.Fill == ShapeFill.Rings)
                    {
                        List<List<LayPt[]>> ringJoints;
                        List<LayPt> ringMiddle;
                        RingsPlan plan = s.RingPlanOf(sv, out ringJoints, out ringMiddle);
                        if (plan != null)
                        {
                            for (int r = 0; r < plan.Rings.Count; r++)
                            {
                                RingOut ro = plan.Rings[r];
                                if (ro.Refused != null) continue;
                                LayCanvasRing ring = new LayCanvasRing { Spec = s.SpecOf(ro.With) };
                                foreach (List<LayPt> ln in ro.Loops) ring.Lines.Add(ln.Select(q => q * toU).ToList());
                                if (ringJoints != null && r < ringJoints.Count)
                                    foreach (LayPt[] jt in ringJoints[r]) ring.Joints.Add(jt.Select(q => q * toU).ToArray());
                                shape.Rings.Add(ring);
                            }
                            if (sv.Middle == default && plan.Middle.Count > 0)
                            {
                                facts = s.FactsOf(sv.With);
                                loopsMm = facts != null ? plan.Middle.Select(l => (System.Collections.Generic.IList<LayPt>)l).ToList() : null;
                            }
                            else facts = null;
                        }
                        else facts = null;
                    }
                    // Motif pieces with at least three points are drawn as they are, next to any
                    // fill.
                    if (fills && LayingMotifs.IsMotif(sv))
                        foreach (MotifPiece mp in sv.Motif.Pieces)
                            if (mp.Loop != null && mp.Loop.Count >= 3) shape.Pieces.Add(mp.Loop.Select(q => q * toU).ToList());
                    LaySpec fillSpec = facts != null ? facts.Spec : null;
                    // A fill is laid only with a spec whose module fits and with loops to lay it
                    // in.
                    if (fillSpec != null && LayPattern.Module(fillSpec).Fits && loopsMm != null && loopsMm.Count > 0)
                    {
                        double bondAngle = cur != null && cur.T.Facts != null ? cur.T.Facts.BondAngle : 0;
                        // The fill's angle is the lay's angle less the area's bond angle, with the
                        // bond's sign flipped under a mirrored UCS. Lay 30° with bond 45° gives
                        // -15°, or 75° when the sense is -1. With no place, no angle is passed.
                        double? angle = placed ? placeMm.AngleDeg - (_ucsSign < 0 ? -1 : 1) * bondAngle : (double?)null;
                        LayPlacer.Choice fillChoice = LayRunWriter.ChoiceOf(LayingShapes.FillChoice(sv, angle, MmPerU));
                        LayPlace fillPlace = LayPlacer.PlaceFor(new LayPlacer.Target { Loops = loopsMm, Facts = facts }, fillSpec, fillChoice, _ucsDeg, _ucsSign);
                        shape.Spec = fillSpec;
                        shape.Place = new LayPlace(fillPlace.O * toU, fillPlace.AngleDeg);
                        // FillLoops are set only for rings, where the fill is the middle and not
                        // the whole shape.
                        if (sv.Fill == ShapeFill.Rings)
                            shape.FillLoops = loopsMm.Select(l => (System.Collections.Generic.IList<LayPt>)l.Select(q => q * toU).ToList()).ToList();
                    }
                }
                catch (Exception ex) { Fault.Note("LayCanvasRead — a shape's fill in the ghost", ex); }
                sc.Shapes.Add(shape);
                // The chip sits at the centroid of a shape with three or more points, else at its
                // first point. It is added even when the fill failed.
                sc.Chips.Add(new LayChip { Key = LayChips.Shape(i), At = sv.Loop.Count >= 3 ? LayMath.Centroid(sv.Loop) : sv.Loop[0], Words = LayChips.Words(sv.Name ?? "Shape", null) });
            }

            // The lens's section through the current area's build-up
            sc.Loupe = run.Lens;
            sc.LensStep = run.LensStep;
            if (cur != null && run.Lens)
            {
                try
                {
                    LayPlacer.Target t = cur.T;
                    // The build-up is picked by the field's Laid On rule from the area's
                    // build-ups.
                    LandscapeSuite.Data.BuildUp bu = t.BuildUps != null && t.BuildUps.Count > 0 ? LaidOnRule.Pick(t.BuildUps, null, run.Field.LaidOn) : null;
                    if (bu != null && bu.Layers.Count > 0)
                    {
                        // The section is rebuilt only when block, variant, build-up id or name
                        // change; otherwise the same section object is handed out.
                        string key = t.BlockId + "|" + t.VariantKey + "|" + bu.Id + "|" + bu.Name;
                        if (key != _sectionKey || _section == null)
                        {
                            _sectionKey = key;
                            _section = new LensSection { Name = bu.Name ?? "", MmPerUnit = MmPerU, Families = n => PatHatch.LayFamilies(n) };
                            _section.Layers.AddRange(BuildUpReads.SectionLayers(t.BlockId, t.VariantKey, bu));
                        }
                        sc.Section = _section;
                    }
                }
                catch (Exception ex) { Fault.Note("LayCanvasRead — the build-up for the lens's section", ex); }
            }
            Times.Total = total.Elapsed.TotalMilliseconds;
            return sc;
        }

        // The pieces of the band already placed round the run's areas, read once per session from
        // the session's scene, with the first placed band's plan
        private List<LayPt[]> PlacedPieces(LayRunSession s, LayingRun run, out PlanGeo old)
        {
            // The placed pieces are read once per session object and kept for every later scene of
            // that session.
            if (!ReferenceEquals(_placedFor, s))
            {
                _placedFor = s;
                _placedPieces = new List<LayPt[]>();
                _placedGeo = null;
                BorderScene.Result res = s.Scene;
                if (res != null)
                {
                    // The placed band is rebuilt as a draft from the session's scene result, and
                    // its live plan is read from that draft.
                    BorderDraft placedDraft = new BorderDraft(res.Areas, res.Info, s.Items, res.Placed, res.Pairs, res.Steps);
                    PlanScene live = placedDraft.Live;
                    foreach (PlanBorder pb in live.Borders)
                    {
                        // Only borders touching one of the run's areas count. The first matching
                        // border's plan is the one handed back as old.
                        if (!pb.Areas.Any(a => run.Areas.Contains(a))) continue;
                        PlanGeo g = BorderPlan.Geo(live, pb);
                        if (_placedGeo == null) _placedGeo = g;
                        foreach (BorderPiece p in g.Pieces)
                            if (p.Poly != null && p.Poly.Count >= 3) _placedPieces.Add(p.Poly.ToArray());
                    }
                }
            }
            old = _placedGeo;
            return _placedPieces;
        }

        // An area not laid at true size shows as its hatch: the ghost is built once per look and
        // field and kept
        private LayHatchPicture HatchOf(LayRunSession s, LayCanvasRead.AreaRead a, List<System.Collections.Generic.IList<LayPt>> field, List<string> notes)
        {
            // A failure reading the looks is noted and treated as no looks, so no hatch picture is
            // made.
            List<PlanHatchLook> looks;
            try { looks = s.HatchLooksOf(a.T); }
            catch (Exception ex) { Fault.Note("LayCanvasRead — the As a Hatch looks", ex); looks = null; }
            if (looks == null || looks.Count == 0 || field == null || field.Count == 0) return null;
            // The key joins every look's key with a weighted signature of the field. A change in
            // either rebuilds the ghost.
            string key = string.Join(";", looks.Select(l => l.Key())) + "|" + LoopsKey(field);
            KeyValuePair<string, LayHatchPicture> got;
            LayHatchPicture pic;
            if (_hatches.TryGetValue(a.Handle, out got) && got.Key == key) pic = got.Value;
            else
            {
                Stopwatch sw = Stopwatch.StartNew();
                try { pic = LayHatchGhost.Build(looks, field, PatternLines, 3000); }
                catch (Exception ex)
                {
                    Fault.Note("LayCanvasRead — the As a Hatch ghost was not made; the outline shows", ex);
                    // When building fails, a picture marked unknown stands in, carrying the first
                    // look's pattern name.
                    pic = new LayHatchPicture { Unknown = true, Pattern = looks[0].Pattern ?? "" };
                }
                // kept by look and field, so a slow pattern is built once, not on every paint
                _hatches[a.Handle] = new KeyValuePair<string, LayHatchPicture>(key, pic);
                HatchTagLog.Line("laying › As a Hatch ghost " + pic.Pattern + ": " + pic.Lines.Count + " lines (" + pic.Made + " made) in " + sw.ElapsedMilliseconds + " ms" + (pic.TooDense ? " — too dense, the outline" : ""));
            }
            // The note goes out with every answer, kept or fresh
            if (notes != null)
            {
                // The notes are checked on every call, so a kept picture still words why only the
                // outline shows.
                if (pic.TooDense) notes.Add(pic.Pattern + " is too dense to preview: the outline shows, Lay writes the hatch");
                else if (pic.Unknown && !pic.Solid && pic.Lines.Count == 0) notes.Add(pic.Pattern + " is not on this PC's pattern files: the outline shows");
            }
            return pic;
        }
        /// <summary>
        /// The source of a pattern's line segments for the ghost. It is a static field, so it can
        /// be replaced.
        /// </summary>
        internal static LayHatchGhost.PatternLines PatternLines = PatHatch.Segments;
        /// <summary>
        /// Weighted sums of the points, with weights cycling 1 to 7 for x and 1 to 5 for y, so
        /// moving points between positions changes the key. For the points (1,2) and (3,4):
        /// sx=1+6=7, sy=2+8=10, giving "2:7,10".
        /// </summary>
        private static string LoopsKey(List<System.Collections.Generic.IList<LayPt>> loops)
        {
            double sx = 0, sy = 0; int n = 0;
            foreach (System.Collections.Generic.IList<LayPt> l in loops) if (l != null) foreach (LayPt p in l) { sx += p.X * (n % 7 + 1); sy += p.Y * (n % 5 + 1); n++; }
            return n.ToString(Inv) + ":" + sx.ToString("R", Inv) + "," + sy.ToString("R", Inv);
        }

        // An area outside the current floor shows at its own floor's true-size setting
        private static bool OwnTrueSize(LayingRun run, string handle)
        {
            try
            {
                // The floor holding the handle, or the handle alone. A floor without values, or
                // any failure, falls back to the run's setting.
                List<string> owns = run.Floors.FirstOrDefault(f => f.Contains(handle)) ?? new List<string> { handle };
                LayFloorValues v0 = run.ValuesOf(owns);
                return v0 != null ? v0.TrueSize : run.TrueSize;
            }
            catch { return run.TrueSize; }
        }

        /// <summary>
        /// Each area's target copies the read target but takes its loops from the shaped field. An
        /// empty floor gives a target with no loops, and a single area is used as it stands.
        /// </summary>
        private static LayPlacer.Target FloorOf(List<AreaRead> reads, Dictionary<string, List<System.Collections.Generic.IList<LayPt>>> fieldMm)
        {
            // The current floor's areas as one target on their field loops; when no union comes
            // back, the loops of all of them
            List<LayPlacer.Target> ts = reads.Select(a => new LayPlacer.Target
            {
                Id = a.T.Id, BlockId = a.T.BlockId, VariantKey = a.T.VariantKey, Name = a.T.Name, Facts = a.T.Facts, Laid = a.T.Laid, Record = a.T.Record,
                MmPerU = a.T.MmPerU, Normal = a.T.Normal, Loops = fieldMm[a.Handle].ToList()
            }).ToList();
            if (ts.Count == 0) return new LayPlacer.Target { Loops = new List<System.Collections.Generic.IList<LayPt>>() };
            if (ts.Count == 1) return ts[0];
            LayPlacer.Lay lay = new LayPlacer.Lay();
            lay.Areas.AddRange(ts);
            // FloorTarget merges the areas. When it gives no loops, all the areas' loops are laid
            // side by side instead.
            LayPlacer.Target ft = LayPlacer.FloorTarget(lay);
            if (ft.Loops == null || ft.Loops.Count == 0)
            {
                ft.Loops = new List<System.Collections.Generic.IList<LayPt>>();
                foreach (LayPlacer.Target t in ts) ft.Loops.AddRange(t.Loops);
            }
            return ft;
        }
        /// <summary>
        /// The key covers the floor's handles, the spec, every field of the choice the placement
        /// reads, the UCS frame and the loops' signature. Any change places the lay again.
        /// </summary>
        private LayPlace Place(LayPlacer.Target ft, LaySpec spec, LayPlacer.Choice c, string floorKey)
        {
            string key = floorKey + "|" + Sig(spec) + "|" + c.Dir + "|" + R(c.DirValue) + "|" + c.Start + "|" + c.Edge + "|"
                + (c.Point.HasValue ? R(c.Point.Value.X) + "," + R(c.Point.Value.Y) : "") + "|"
                + (c.Place.HasValue ? R(c.Place.Value.O.X) + "," + R(c.Place.Value.O.Y) + "," + R(c.Place.Value.AngleDeg) : "") + "|"
                + R(_ucsDeg) + "|" + R(_ucsSign) + "|" + LoopsSig(ft.Loops);
            LayPlace p; if (_places.TryGetValue(key, out p)) return p;
            // Best with nothing settled places from the edge. The key was built before this
            // change, so it is stored under "best".
            if (c.Start == "best" && !c.Place.HasValue) c.Start = "edge";   // nothing settled to tether to
            p = LayPlacer.PlaceFor(ft, spec, c, _ucsDeg, _ucsSign);
            // When the cache holds more than 64 places, it is emptied before the new one goes in.
            if (_places.Count > 64) _places.Clear();
            _places[key] = p;
            return p;
        }

        // The full count of the current floor: within the first show's budget when it fits, else
        // on a worker that calls Refined when done
        private LayCountResult CountNow(System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> loopsMm, LaySpec spec, LayPlace placeMm, int budgetMs)
        {
            // Specs counted from the area, or loops over the cap, are not counted piece by piece.
            // Null leaves the caller's estimate.
            if (LayCount.CountsFromArea(spec) || LayCount.OverCap(spec, loopsMm))
            { Times.CountWas = "from the area"; return null; }
            if (LayCount.EstimatePieces(spec, LayCount.AreaMm2(loopsMm)) > CountMaxPieces)
            { Times.CountWas = "≈, past " + CountMaxPieces.ToString("N0", Inv) + " pieces"; return null; }
            // Spec, origin, angle and loops signature make the count's key. The budget is not part
            // of it.
            string key = Sig(spec) + "|" + R(placeMm.O.X) + "," + R(placeMm.O.Y) + "," + R(placeMm.AngleDeg) + "|" + LoopsSig(loopsMm);
            if (key == _countKey && _count != null) { Times.CountWas = "kept"; return _count; }
            // An inline count is tried only with more than 20 ms left, and is stopped once the
            // budget is spent. A stopped count goes on to the worker instead.
            if (budgetMs > 20)
            {
                Stopwatch sw = Stopwatch.StartNew();
                LayCountResult c;
                using (LayCount.StopWhen(() => sw.ElapsedMilliseconds > budgetMs))
                    c = LayCount.CountLoops(loopsMm, spec, placeMm, true, null);
                if (!c.Stopped) { _countKey = key; _count = c; Times.CountWas = "counted"; return c; }
            }
            Times.CountWas = "≈ now, counted on a worker";
            // A worker is already counting this key. The caller shows the estimate until its
            // answer posts.
            if (_countWorking == key) return null;
            _countWorking = key;
            // The loops are put in new lists so the worker does not share the caller's lists.
            List<System.Collections.Generic.IList<LayPt>> loops = loopsMm.Select(l => (System.Collections.Generic.IList<LayPt>)new List<LayPt>(l)).ToList();
            CancellationToken tok = Token();
            // The generation at the time of asking goes back through Refined, so the caller can
            // tell a late answer apart.
            int gen = Generation == null ? -1 : Generation();
            Task.Run(() =>
            {
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    LayCountResult c;
                    using (LayCount.StopWhen(() => tok.IsCancellationRequested || sw.ElapsedMilliseconds > WorkerMs))
                        c = LayCount.CountLoops(loops, spec, placeMm, true, null);
                    // A stopped or cancelled count is not posted, so Refined is not called and
                    // _countWorking stays set for this key.
                    if (c.Stopped || tok.IsCancellationRequested) return;
                    // Stored only if this key is still the one being worked. After Stop or a newer
                    // request, the answer is dropped.
                    Post(() => { if (_countWorking != key) return; _countWorking = null; _countKey = key; _count = c; }, gen);
                }
                catch (Exception ex) { Fault.Note("LayCanvasRead — the count on a worker", ex); }
            });
            return null;
        }
        // The followed lay, always worked out on a worker; the answer is posted back with the
        // run's generation so a late one can be told apart
        private FollowLay FollowNow(LayCanvasRead.AreaRead a, LaySpec spec, FollowChoice fc, List<string> notes)
        {
            // Following reads the area's own loops, not the band's inside or the shaped field.
            System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> loops = a.T.Loops;
            if (loops == null || loops.Count == 0) return null;
            if (LayCount.EstimatePieces(spec, LayCount.AreaMm2(loops)) > FollowCap)
            { Times.FollowWas = "too many pieces"; notes.Add("too many pieces to follow the edges piece by piece on this area (over " + FollowCap.ToString("N0", Inv) + ")"); return null; }
            // Area, spec, follow choice text and loops signature make the follow key.
            string key = a.Handle + "|" + Sig(spec) + "|" + fc.Text() + "|" + LoopsSig(loops);
            if (key == _followKey && _follow != null)
            { Times.FollowWas = "kept"; string r0 = LayingFollow.Refusal(_follow); if (r0 != null && !notes.Contains(r0)) notes.Add(r0); string v0 = LayingFollow.SplitWords(_follow); if (v0 != null && !notes.Contains(v0)) notes.Add(v0); foreach (string c0 in LayingFollow.CourseWords(_follow)) if (!notes.Contains(c0)) notes.Add(c0); string nf0 = LayingFollow.NearFitWords(_follow); if (nf0 != null && !notes.Contains(nf0)) notes.Add(nf0); return _follow; }
            if (key == _followFailed)
            { Times.FollowWas = "could not be followed"; notes.Add("the edges could not be followed on this area"); return null; }
            Times.FollowWas = "on a worker";
            // Already being followed; the caller shows the area without followed courses until it
            // posts.
            if (_followWorking == key) return null;
            _followWorking = key;
            FollowUnit unit = FollowCount.UnitOf(spec);
            FollowInput input = fc.Input(loops.Select(l => (System.Collections.Generic.IList<LayPt>)new List<LayPt>(l)).ToList(), unit, a.T.Arcs);
            string name = a.T.Name ?? "the area";
            CancellationToken tok = Token();
            int gen = Generation == null ? -1 : Generation();
            Task.Run(() =>
            {
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    // Result blocks the worker thread until FollowWork finishes or gives up within
                    // WorkerFollowMs.
                    FollowLay f = FollowWork.Start(input, FollowWork.KeyOf(input), WorkerFollowMs).Result;
                    // On a null answer nothing is stored. When it took at least WorkerFollowMs
                    // less 1000 ms (59000 ms), the key is marked failed; a quicker null only
                    // clears the working key, so the next scene asks again.
                    if (f == null) { if (tok.IsCancellationRequested) return; bool late = sw.ElapsedMilliseconds >= WorkerFollowMs - 1000; Post(() => { if (_followWorking == key) { _followWorking = null; if (late) _followFailed = key; } }, gen); return; }
                    List<LayPt[]> joints = new List<LayPt[]>();
                    // The joints come from FollowJoints plus each saw line cut into two-point
                    // segments. A saw line of 4 points gives 3 segments.
                    if (f != null) { foreach (LayPt[] j in FollowJoints.Joints(f, input.Loops, 1, unit.Gap)) { if (j != null && j.Length >= 2) joints.Add(j); } foreach (List<LayPt> ln in f.Saw) { if (ln != null && ln.Count >= 2) for (int i = 0; i + 1 < ln.Count; i++) joints.Add(new[] { ln[i], ln[i + 1] }); } }
                    double ms = sw.Elapsed.TotalMilliseconds;
                    if (tok.IsCancellationRequested) return;
                    // The answer is stored only if its key is still being worked, then logged with
                    // its counts and trace.
                    Post(() => { if (_followWorking != key) return; _followWorking = null; _followKey = key; _follow = f; _followJoints = joints; HatchTagLog.Line("laying › the followed lay worked out in " + ms.ToString("0", Inv) + " ms on a worker: " + (f != null ? f.Pieces.Count.ToString("N0", Inv) + " pieces, " + f.Edges.Count + " edges, " + joints.Count.ToString("N0", Inv) + " joint lines" : "nothing") + " (" + name + ") · " + LayingFollow.Trace(fc, input, f)); }, gen);
                }
                catch (Exception ex)
                { Fault.Note("LayCanvasRead — the followed lay on a worker", ex); Post(() => { if (_followWorking == key) { _followWorking = null; _followFailed = key; } }, gen); }
            });
            return null;
        }
        /// <summary>
        /// Every worker started before the next Stop shares this token.
        /// </summary>
        private CancellationToken Token() { if (_stop == null) _stop = new CancellationTokenSource(); return _stop.Token; }
        /// <summary>
        /// Runs the action and then Refined on the UI thread. Exceptions there are noted, and a
        /// failure to dispatch is ignored.
        /// </summary>
        private void Post(Action a, int gen) { try { _ui.BeginInvoke(new Action(() => { try { a(); if (Refined != null) Refined(gen); } catch (Exception ex) { Fault.Note("LayCanvasRead — drawing what a worker found", ex); } }), System.Array.Empty<object>()); } catch { } }
        private static string R(double v) { return v.ToString("R", Inv); }
        /// <summary>
        /// The spec's bond, size, joint, gap and drawn flag. A null spec gives "".
        /// </summary>
        private static string Sig(LaySpec s) { return s == null ? "" : s.Bond + "|" + R(s.L) + "|" + R(s.W) + "|" + s.Joint + "|" + R(s.Gap) + "|" + s.Drawn; }
        /// <summary>
        /// The same weighting as LoopsKey, with colons between the parts. It is used in the place,
        /// count and follow keys.
        /// </summary>
        private static string LoopsSig(System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> loops)
        {
            if (loops == null) return "";
            double sx = 0, sy = 0; int n = 0;
            foreach (System.Collections.Generic.IList<LayPt> l in loops) if (l != null) foreach (LayPt p in l) { sx += p.X * (1 + (n % 7)); sy += p.Y * (1 + (n % 5)); n++; }
            return n.ToString(Inv) + ":" + R(sx) + ":" + R(sy);
        }

        // One loop's edge mapped onto the other loop: the parallel edge nearest its midpoint.
        // -1: no edge of the other loop is parallel
        private static int MapEdge(System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> fromLoops, int index, System.Collections.Generic.IList<LayPt> to)
        {
            if (index < 0 || fromLoops == null || fromLoops.Count == 0 || to == null || to.Count < 2) return -1;
            System.Collections.Generic.IList<LayPt> from = fromLoops[0];
            if (from == null || index >= from.Count) return -1;
            // Only the first (outer) loop of fromLoops is mapped. The edge runs from vertex index
            // to the next, wrapping at the end.
            LayPt a0 = from[index], a1 = from[(index + 1) % from.Count];
            LayPt mid = (a0 + a1) * 0.5;
            LayPt d = a1 - a0;
            double len = d.Length;
            if (len < 1e-9) return -1;
            int best = -1; double bestGap = double.MaxValue;
            for (int i = 0; i < to.Count; i++)
            {
                LayPt b0 = to[i], b1 = to[(i + 1) % to.Count];
                LayPt e = b1 - b0;
                double blen = e.Length;
                if (blen < 1e-9) continue;
                if (Math.Abs(d.Cross(e)) / (len * blen) > 0.02) continue;
                double gap = SegDist(mid, b0, b1);
                if (gap < bestGap) { bestGap = gap; best = i; }
            }
            return best;
        }
        /// <summary>
        /// Distance from p to the segment, with the projection clamped to its ends. A segment of
        /// zero length measures to a.
        /// </summary>
        private static double SegDist(LayPt p, LayPt a, LayPt b)
        {
            LayPt d = b - a;
            double dd = d.Dot(d);
            double t = dd <= 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(d) / dd));
            return (a + d * t - p).Length;
        }

        // mm → drawing units; an area on another plane comes through the world into the current
        // area's plane (LayViewFrame)
        private LayPt U(LayPt mm, LayCanvasRead.AreaRead a)
        {
            LayPt p = mm * (1 / MmPerU);
            if (a == null || SamePlane(a.Normal, Normal)) return p;
            return LayViewFrame.WorldToFrame(LayViewFrame.FrameToWorld(p, a.Normal, a.Elevation), Normal);
        }
        // Whether two normals point the same way; a missing one counts as the same
        private static bool SamePlane(double[] n, double[] m)
        {
            // Only normals within about 0.0045° of each other count as the same. Opposite normals
            // and a zero-length normal count as different.
            if (n == null || m == null) return true;
            double d2 = n[0] * m[0] + n[1] * m[1] + n[2] * m[2];
            double a = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
            double b = Math.Sqrt(m[0] * m[0] + m[1] * m[1] + m[2] * m[2]);
            return a > 0 && b > 0 && d2 / (a * b) > 0.999999999;
        }
        private LayPt[] Units(System.Collections.Generic.IList<LayPt> mm, LayCanvasRead.AreaRead a) { LayPt[] r = new LayPt[mm.Count]; for (int i = 0; i < r.Length; i++) r[i] = U(mm[i], a); return r; }
        private List<System.Collections.Generic.IList<LayPt>> Units(System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> mm, LayCanvasRead.AreaRead a)
        {
            List<System.Collections.Generic.IList<LayPt>> r = new List<System.Collections.Generic.IList<LayPt>>();
            if (mm == null) return r;
            // Null loops and loops under two points are dropped from the result.
            foreach (System.Collections.Generic.IList<LayPt> p in mm) if (p != null && p.Count >= 2) r.Add(Units(p, a));
            return r;
        }
        // The area's outline in mm as the band plan has it; falls back to the drawn loops
        private static List<System.Collections.Generic.IList<LayPt>> OutlineOf(LayCanvasRead.AreaRead a, BorderDraft draft)
        {
            if (draft != null)
            {
                PlanArea pl = draft.Area(a.Handle);
                if (pl != null && pl.Outer != null && pl.Outer.Count >= 3)
                {
                    List<System.Collections.Generic.IList<LayPt>> r = new List<System.Collections.Generic.IList<LayPt>> { pl.Outer };
                    foreach (List<LayPt> h in pl.Holes) if (h != null && h.Count >= 3) r.Add(h);
                    return r;
                }
            }
            return a.Loops;
        }
        private void BandPicture(LayCanvasScene sc, LayingRun run, BorderDraft draft, PlanGeo geo, DraftLay lay, int layIndex, LayCanvasRead.AreaRead cur)
        {
            LayCanvasBand b = new LayCanvasBand();
            if (run.TrueSize)
            {
                foreach (BorderPiece p in geo.Pieces)
                    if (p.Poly != null && p.Poly.Count >= 3) { b.Pieces.Add(Units(p.Poly, cur)); b.Kinds.Add(p.Kind == PieceKind.Sliver ? 2 : (p.Kind == PieceKind.Cut || p.Kind == PieceKind.Taper ? 1 : 0)); }
                try
                {
                    // Stop pieces owned by this lay are added as whole pieces. Failures here are
                    // ignored.
                    string id = BorderDraft.LayId(layIndex);
                    foreach (PlanStop st in BorderPlan.StopPieces(draft.Live))
                        if (st.Owner == id && st.Piece.Poly != null) { b.Pieces.Add(Units(st.Piece.Poly, cur)); b.Kinds.Add(0); }
                }
                catch { }
            }
            foreach (List<LayPt> h in geo.Inner) if (h != null && h.Count >= 3) b.Inner.Add(Units(h, cur));
            // One mark per edge of the outer loop, at its midpoint, lit when the band runs along
            // it. An edge inside a curve's span is marked only at the span's middle index: span
            // [4,8] is marked at 6 alone.
            if (cur.Loops.Count > 0)
            {
                System.Collections.Generic.IList<LayPt> first = cur.Loops[0];
                bool curve = LayingBand.OnByChips(run.Band.Where);
                for (int i = 0; i < first.Count; i++)
                {
                    int[] span = cur.OuterArcs.FirstOrDefault(r => i >= r[0] && i <= r[1]);
                    if (span != null && i != (span[0] + span[1]) / 2) continue;
                    bool on = LayEdgePick.HasBand(run.Band, LayEdgePick.EdgeKey(0, i), curve);
                    b.Marks.Add(new KeyValuePair<LayPt, bool>(U((first[i] + first[(i + 1) % first.Count]) * 0.5, cur), on));
                }
            }
            sc.Band = b;
            // The depth reported is the plan's own, not a setting.
            b.DepthMm = geo.Depth;   // the plan's own actual depth

            try
            {
                // Corner codes other than "butt" and "piece" fall back to mitre.
                string corner = draft.CornerCode(lay);
                BorderCorner pol = corner == "butt" ? BorderCorner.Butt : corner == "piece" ? BorderCorner.Piece : BorderCorner.Mitre;
                if (geo.Loops != null)
                    foreach (PlanLoop lp in geo.Loops)
                    {
                        if (lp == null || lp.Pts == null || lp.Pts.Count < 3) continue;
                        int m = lp.Pts.Count;
                        List<bool> on = new List<bool>(m);
                        for (int i = 0; i < m; i++)
                        {
                            LayPt a0 = lp.Pts[i], b0 = lp.Pts[(i + 1) % m];
                            // An edge is on the band when a ring segment matches it end for end
                            // within 1e-6, in the same direction.
                            on.Add(geo.Ring.Any(e => (e.A - a0).Length < 1e-6 && (e.B - b0).Length < 1e-6));
                        }
                        if (!on.Contains(true)) continue;   // a ring the band never runs along
                        foreach (KeyValuePair<LayPt, string> c in LayLens.BandCorners(lp.Pts, on, lp.Arc, pol, geo.Depth))
                            b.Corners.Add(new LensSpot { Kind = LensSpotKind.BandCorner, At = U(c.Key, cur), Words = c.Value });
                    }
            }
            catch (Exception ex) { Fault.Note("LayCanvasRead — the band's corners for the lens", ex); }
            // Rings and corners above show for every part. The chips below are only for the Band
            // part.
            if (run.Part != LayPart.Band) return;   // the chips are for the band's own part only
            // The floor seams' chips, each with its ruling as it stands
            foreach (PlanSeam s in geo.FloorSeams)
            {
                // A seam with no ruling in the lay reads "none".
                string ruling; if (!lay.Seams.TryGetValue(s.Key, out ruling)) ruling = "none";
                sc.Chips.Add(new LayChip { Key = LayChips.Seam(s.Key), At = U((s.P0 + s.P1) * 0.5, cur),
                    Words = LayChips.Words("Seam", LayChips.SeamWord(ruling, s.A == cur.Handle, cur.Handle)) });
            }
            HashSet<int> seen = new HashSet<int>();
            for (int i = 0; i < geo.NbrSeams.Count; i++)
            {
                // A seam's group, or the seam alone when grouping fails. Only the first member of
                // each group gets a chip, placed at the group's middle seam.
                List<int> group; try { group = BorderPlan.SeamGroup(geo, i); } catch { group = new List<int> { i }; }
                if (group.Count == 0 || !seen.Add(group[0])) continue;   // a split run lays one chip at the run's middle
                PlanSeam s = geo.NbrSeams[group[group.Count / 2]];
                // The connection is read at the loop's own index i, not at the group's middle.
                PlanConn c = geo.Conns[i];
                string key = c.Kind == ConnKind.Free ? s.Key : BorderPlan.PairKey(s);
                // A free connection shows its choice only when the neighbour has a band; otherwise
                // it reads "off". A paired connection keys by the pair and shows its choice.
                string ruling = c.Kind == ConnKind.Free ? (LayingBand.NeighbourHasBand(run, geo, i, run.CurrentArea) ? c.Choice : "off") : c.Choice;
                sc.Chips.Add(new LayChip { Key = LayChips.Seam(key), At = U((s.P0 + s.P1) * 0.5, cur),
                    Words = LayChips.Words(LayChips.SeamWord(ruling, s.A == cur.Handle, cur.Handle), null) });
            }
            // The width steps that touch this lay
            try
            {
                string id = BorderDraft.LayId(layIndex);
                // Width steps where either side is this lay each get a chip. The split is read
                // from the draft's steps, or null when none is set.
                foreach (WidthStep w in BorderPlan.WidthSteps(draft.Live))
                    if (w.X.Id == id || w.Y.Id == id) { string split; draft.Steps.TryGetValue(w.Key, out split); sc.Chips.Add(new LayChip { Key = LayChips.Step(w.Key), At = U(w.At, cur), Words = LayChips.Words(LayChips.StepWord(split), null) }); }
            }
            catch { }
            // One curve chip only: the first loop that has an arc, at the middle of its first run
            // of equal arc entries. Entries 3 to 7 equal give a chip at segment 5. The note about
            // open joints rides with that chip.
            foreach (PlanLoop lp in geo.Loops) if (lp.Arc != null) { int i = lp.Arc.FindIndex(t => t != null); if (i >= 0) { int j = i; while (j + 1 < lp.Arc.Count && lp.Arc[j + 1] == lp.Arc[i]) j++; int mid = (i + j) / 2; sc.Chips.Add(new LayChip { Key = "curve", At = U((lp.Pts[mid] + lp.Pts[(mid + 1) % lp.Pts.Count]) * 0.5, cur), Words = LayChips.CurveWord(run.Band.Curves) }); if (geo.CurvePastLimit) sc.Notes.Add("round the curve the joints open wider than the unit takes"); break; } }
            // Each plan corner gets a chip with no words.
            foreach (PlanCorner k in geo.Corners) sc.Chips.Add(new LayChip { Key = LayChips.Corner(k.Key), At = U(k.At, cur), Words = "" });
        }
    }
}
