/*
 * Opens a border-laying session and turns each click into an outline the band will run round.
 * OpenBorder builds a Band-only run and picks the band from the pave choice or the band remembered
 * by KeepSeatBand. It then seeds outlines from the given ids and wires the tab host's callbacks to
 * this session. TryHost resolves a click to a closed curve, a hatch or a traced region, and
 * TakeOutline and HostFromNew decide whether that becomes a host (AddHost/HostCurve) or a laid
 * paving area (TakeHatch). A click that is refused leaves its reason in _flash and returns false.
 * HatchAt skips anything already in Targets or Hosts, so the same outline is not taken twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Follow;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using LandscapeSuite.UI;
using CoreFill = LandscapeSuite.Core.Placing.FillEngine;
using CoreMath = LandscapeSuite.Core.Lay.LayMath;
using CorePlan = LandscapeSuite.Core.Lay.ShapePlan;

namespace LandscapeSuite.Drawing.Laying
{
    /// Laying · Border — an outline sealed round with its own band: click a closed
    /// outline, or inside one, and the band is placed round that outline.
    internal sealed partial class LayRunSession
    {
        private int _traced;
        /// <summary>
        /// Cached result of BandCode, valid only while _bandCodeFor equals the current band item's
        /// key.
        /// </summary>
        private string _bandCode;
        private string _bandCodeFor;
        private List<Category> _cats;
        /// <summary>
        /// Static, so the band kept by KeepSeatBand outlives this session and seeds the next
        /// OpenBorder that has no pave item.
        /// </summary>
        private static string _seatBand;
        private static string _seatBandName;
        public Document Doc;
        public Editor Ed;
        public Database Db;
        public LayDoorRoute Route;
        public LayingRun Run;                          // Part is Band
        public BorderScene.Result Scene;
        public BorderDraft Draft;
        public string UnitWords;
        public string UnitWhole;
        public ILayCanvas Canvas;
        public LayingTabHost Host;
        public string Waiting;
        private Point3d _lineFrom;
        private double _lineUcs;
        private double _lineWasAngle;
        private LayDirection _lineWas;
        private DateTime _lineLast;

        public bool BandPlaced;
        public bool BandMoved;
        private LayEnd _end;
        private string _flash;
        public LayPress Pending;
        private DraftLay _placed;
        private bool _sceneTried;
        private string _heldRemoval;
        private string _switchTo;
        private bool _mainWaiting;
        private bool _ended;
        private const double LiveCountCap = 60000d;
        private const int TimeBoxMs = 4000;

        private string _refusalFull;
        private string _refusalSaid;

        private const string BorderOnlyWords =
            "a border run lays only its band: Round What picks the outline, Band says how it runs";

        private Core.Follow.FollowLay _follow;
        private string _followFor;
        private string _followWorking;
        private string _followGaveUp;
        private int _followRings;
        private const int FollowBudgetMs = 60000;

        private CountJob _countJob;
        private LandscapeSuite.Core.Lay.LayCountResult _count;
        private string _countFor;
        private string _countRunning;
        private string _countGaveUp;
        private CancellationTokenSource _countStop;
        private LayPlace? _best;
        private LayCountResult _bestCount;
        private string _bestFor;
        private string _bestRunning;
        private string _bestGaveUp;
        private CancellationTokenSource _bestStop;
        private DispatcherTimer _viewTimer;

        public string NewItemId, NewItemVk, NewItemName;
        public string PaveId, PaveVk, PaveName;
        private LayFacts _paveFacts;
        private string _paveH1;
        private double _paveH1Angle;
        internal string TooSmall;
        private bool _offerTried;
        internal string OfferedFrom;
        private List<LayShapeValues> _placedShapes;
        private string _askPicked;
        private CorePlan _shapePlan;
        private string _shapeFor;
        private bool _shapeLaid;

        internal static LayRunSession OpenBorder(Document doc, List<ObjectId> ids,
            LayDoorRoute route, LayPave pave) {
            LayRunSession session = new LayRunSession {
                Doc = doc, Ed = doc.Editor, Db = doc.Database, Route = route
            };
            // Mm-per-unit is read once here, and later millimetre tolerances and loop conversions
            // divide or scale by it.
            session.MmPerU = ThumbnailService.MmPerUnitOf(session.Db);
            session.Unit = ThumbnailService.UnitShortOf(session.Db) ?? "mm";
            session.Run = new LayingRun {
                Drawing = doc.Name, Part = LayPart.Band, BorderOnly = true
            };
            session.Run.Band.Where = BandWhere.Outline;
            session.Run.Lens = LensSeat.On("lay");
            LensSeat.Size();
            string bandKey, bandName;
            // If reading the items throws, the fault is noted and the session carries on with
            // whatever Items already holds.
            try {
                session.Items = BorderScene.Items();
            } catch (Exception ex) {
                Fault.Note("LayRun — the band items were not read", ex);
            }
            // A pave item counts only when it has an item id, and a null variant key is treated as
            // empty when the band key is built.
            bool fromPave = pave != null && !String.IsNullOrEmpty(pave.ItemId);
            bandKey = fromPave ? BorderItem.KeyOf(pave.ItemId, pave.VariantKey ?? "") : _seatBand;
            bandName = fromPave ? pave.Name : _seatBandName;
            // An empty key leaves the band unset without the no-size message that SetBand would
            // otherwise flash.
            if (!String.IsNullOrEmpty(bandKey)) {
                session.SetBand(bandKey, bandName);
            }
            if (ids != null) {
                foreach (ObjectId id in ids) {
                    // Ids that are null, erased or from another drawing's database are skipped
                    // rather than failing the whole seed.
                    if (!id.IsNull && !id.IsErased && id.Database == session.Db) {
                        session.TakeOutline(id);
                    }
                }
            }
            session.Clock.Mark("seed");
            // Falling back to NullLayCanvas means Canvas is never null, even when no live canvas
            // can be made.
            session.Canvas = LayingCanvas.Make() ?? new NullLayCanvas();
            session.Host = new LayingTabHost {
                TabId = "LS_LAYING_TAB",
                Title = "Laying · Border",
                KeyTip = "LY",
                Press = session.Press,
                ListFor = session.ListFor,
                Picked = session.Picked
            };
            session.Host.PictureFor = session.PanelPicture;
            return session;
        }

        /// <summary>
        /// Accepts a band only if its key matches a loaded item. Otherwise the band is cleared and,
        /// for a non-empty key, _flash names the item, or says "That item" when no name is given.
        /// </summary>
        internal void SetBand(string key, string name) {
            if (Items.Any(i => i.Key == key)) {
                Run.Band.Item = key;
                return;
            }
            Run.Band.Item = null;
            if (!String.IsNullOrEmpty(key)) {
                _flash = (String.IsNullOrEmpty(name) ? "That item" : name)
                    + " has no size here: a band needs a variant with a size on this project";
            }
        }

        /// <summary>
        /// Returns the job code for the band item and caches it per item key. A blank or failed
        /// lookup falls back to the item's name, and that fallback is cached as well, so a failed
        /// key is not retried. Returns null when no band is chosen.
        /// </summary>
        internal string BandCode() {
            BorderItem item = Items.FirstOrDefault(i => i.Key == Run.Band.Item);
            if (item == null) {
                return null;
            }
            if (_bandCodeFor == item.Key) {
                return _bandCode;
            }
            string code = null;
            try {
                code = CalloutPlacer.ResolveJobCode(CalloutPlacer.LoadCodeCtx(), item.BlockId,
                    CountEngine.VariantSlug(item.VariantKey ?? ""));
            } catch (Exception ex) {
                Fault.Note("LayRun — the band's code was not read; its name stands", ex);
            }
            _bandCodeFor = item.Key;
            _bandCode = String.IsNullOrWhiteSpace(code) ? item.Name : code.Trim();
            return _bandCode;
        }

        /// <summary>
        /// Example: code "B1" with name "Setts" gives "B1 Setts". A code equal to the name, or no
        /// code, gives just the name. No band item gives "the band".
        /// </summary>
        internal string BandWords() {
            BorderItem item = Items.FirstOrDefault(i => i.Key == Run.Band.Item);
            if (item == null) {
                return "the band";
            }
            string code = BandCode();
            if (code == null || code == item.Name) {
                return item.Name;
            }
            return code + " " + item.Name;
        }

        /// <summary>
        /// Zero areas give null, three give "3 outlines", and exactly one gives that area's own
        /// words.
        /// </summary>
        internal string RoundWords() {
            if (Run.Areas.Count == 0) {
                return null;
            }
            if (Run.Areas.Count > 1) {
                return Run.Areas.Count.ToString() + " outlines";
            }
            return WordsOf(Run.CurrentArea);
        }

        /// <summary>
        /// Looks in Hosts first. Failing that, it describes a target as paving, using its item name
        /// or else the target's name, and returns null when the id is neither.
        /// </summary>
        private string WordsOf(string id) {
            HostEntry host;
            if (id != null && Hosts.TryGetValue(id, out host)) {
                return host.Words;
            }
            LayPlacer.Target target = TargetOf(id);
            if (target == null) {
                return null;
            }
            return LayingBorder.HostWords(BorderHostKind.Paving, ItemName(target) ?? target.Name, null);
        }

        /// <summary>
        /// Only a band that still matches a loaded item is remembered, so a cleared band leaves the
        /// previous static choice in place.
        /// </summary>
        internal void KeepSeatBand() {
            BorderItem item = Items.FirstOrDefault(i => i.Key == Run.Band.Item);
            if (item != null) {
                _seatBand = item.Key;
                _seatBandName = item.Name;
            }
        }

        /// <summary>
        /// Converts the millimetre tolerance to drawing units; for example 5 mm with MmPerU 1000
        /// gives 0.005 units. In pick mode a closed curve wins, then a hatch whose edge is within
        /// tolerance, else the refusal in `why` or a default message is flashed.
        /// </summary>
        internal bool TryHost(Point3d wcs, double tolMm) {
            double tolU = tolMm / MmPerUOrOne(MmPerU);
            if (Run.NewWay == LayNewWay.PickOutlines) {
                string why;
                NewArea picked = PickOutline(wcs, tolU, out why);
                if (picked != null) {
                    return HostFromNew(picked);
                }
                ObjectId edgeHatch = HatchAt(wcs, tolU, true);
                if (!edgeHatch.IsNull) {
                    return TakeOutline(edgeHatch);
                }
                _flash = why ?? "That is not a closed outline: click on a closed polyline, circle, ellipse or spline, or Click Inside · Draw It.";
                return false;
            }
            double hatchArea;
            // In click-inside mode, the smallest qualifying hatch containing the point is weighed
            // against the region traced from the point.
            ObjectId hatch = HatchAt(wcs, tolU, false, out hatchArea);
            string traceWhy;
            NewArea traced = TraceInside(wcs, out traceWhy);
            // With no trace the area is MaxValue, so any hatch found wins the comparison below.
            double tracedArea = traced != null && traced.Outer != null
                ? Math.Abs(CoreFill.SignedArea(traced.Outer.Flat))
                : double.MaxValue;
            // The hatch is taken unless the trace is clearly smaller. Example: hatch 100 and trace
            // 99.95 (at least 99.9 of it) takes the hatch, while trace 80 means a smaller region
            // inside the hatch, so the trace is used.
            if (!hatch.IsNull && tracedArea >= hatchArea * 0.999) {
                return TakeOutline(hatch);
            }
            if (traced == null) {
                _flash = traceWhy ?? "No closed outline on screen holds that point — if part of the outline is off screen, zoom out, or use Pick Outlines · Draw It.";
                return false;
            }
            return HostFromNew(traced);
        }

        private ObjectId HatchAt(Point3d wcs, double tolU, bool edge) {
            double outerArea;
            return HatchAt(wcs, tolU, edge, out outerArea);
        }

        // The smallest plain hatch under the click (inside it, or on its edge),
        // skipping bands, the run's own targets and hosts already taken.
        private ObjectId HatchAt(Point3d wcs, double tolU, bool edge, out double outerArea) {
            ObjectId best = ObjectId.Null;
            outerArea = double.MaxValue;
            try {
                using (Transaction tr = Db.TransactionManager.StartTransaction()) {
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                    // Hatches already bound to targets or hosts are excluded so a second click
                    // cannot pick the same one again.
                    HashSet<ObjectId> taken = new HashSet<ObjectId>(
                        Targets.Where(t => !t.Id.IsNull).Select(t => t.Id)
                            .Concat(Hosts.Values.Select(h => h.Entity)));
                    double bestArea = double.MaxValue;
                    foreach (ObjectId id in space) {
                        // The DXF class name is checked from the id before the object is opened,
                        // so non-hatches cost no GetObject.
                        if (id.IsErased || id.ObjectClass == null
                            || id.ObjectClass.DxfName != "HATCH" || taken.Contains(id)) {
                            continue;
                        }
                        Hatch hatch = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                        if (hatch == null || BorderDraw.IsBand(hatch)) {
                            continue;
                        }
                        string itemId;
                        int code;
                        // An identified hatch is skipped unless its code is 0; unidentified
                        // hatches pass.
                        if (HatchPlacer.ReadHatchIdentity(hatch, out itemId, out code) && code != 0) {
                            continue;
                        }
                        Extents3d ext;
                        if (!SafeExtents.TryGet(hatch, out ext)) {
                            continue;
                        }
                        // A bounding-box test, widened by the tolerance, rejects far hatches
                        // before their loops are read.
                        if (wcs.X < ext.MinPoint.X - tolU || wcs.X > ext.MaxPoint.X + tolU
                            || wcs.Y < ext.MinPoint.Y - tolU || wcs.Y > ext.MaxPoint.Y + tolU) {
                            continue;
                        }
                        List<IList<LayPt>> loops = LayHatch.Loops(hatch, 1d, null);
                        if (loops == null || loops.Count == 0) {
                            continue;
                        }
                        // Edge mode hits within tolU of an edge or corner; inside mode uses zero
                        // tolerance and needs the point strictly inside.
                        EdgeHitKind hit = LayEdgePick.Pick(new LayPt(wcs.X, wcs.Y), loops,
                            edge ? tolU : 0d, 1d).Kind;
                        bool hits = edge
                            ? hit == EdgeHitKind.Edge || hit == EdgeHitKind.Corner
                            : hit == EdgeHitKind.Inside;
                        if (!hits) {
                            continue;
                        }
                        // The largest loop area stands for the outer boundary, and the hatch with
                        // the smallest such area wins, so a nested hatch beats the one round it.
                        double area = loops.Max(l => Math.Abs(CoreMath.Area(l)));
                        if (area < bestArea) {
                            bestArea = area;
                            best = id;
                        }
                    }
                    tr.Commit();
                    // outerArea stays MaxValue when nothing matched, which the caller compares
                    // against.
                    outerArea = bestArea;
                }
            } catch (Exception ex) {
                Fault.Note("LayRun — a hatch under the click was not read", ex);
                outerArea = double.MaxValue;
                return ObjectId.Null;
            }
            return best;
        }

        /// <summary>
        /// Sorts the entity inside one read transaction and records refusals in _flash. Band
        /// hatches and section hatches (code 2) are refused, and laid hard paving is only flagged
        /// here. Plain or unidentified hatches and closed curves become hosts.
        /// </summary>
        internal bool TakeOutline(ObjectId id) {
            try {
                bool laid = false;
                bool hosted = false;
                using (Transaction tr = Db.TransactionManager.StartTransaction()) {
                    Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    Hatch hatch = entity as Hatch;
                    if (hatch != null) {
                        if (BorderDraw.IsBand(hatch)) {
                            _flash = "That is a band already: click inside the outline it runs round.";
                        } else {
                            string itemId;
                            int code;
                            bool identified = HatchPlacer.ReadHatchIdentity(hatch, out itemId, out code);
                            // The variant key comes from the hatch's placement tags, empty when
                            // absent, and feeds the laid-paving test.
                            string variant = identified
                                ? CountEngine.VariantKey(CountEngine.PlacementTags(hatch)) ?? ""
                                : "";
                            if (identified && code == 2) {
                                _flash = "That is a section hatch: it is never a plan outline.";
                            } else if (identified && IsHard(itemId) && HardKind.IsLaid(itemId, variant)) {
                                // Taking laid paving is deferred until after this transaction
                                // commits, through TakeHatch below.
                                laid = true;
                            } else if (!identified || code == 0) {
                                List<List<int[]>> keys = new List<List<int[]>>();
                                // Loops are scaled to millimetres, and keys is filled alongside
                                // them for AddHost.
                                List<IList<LayPt>> loops = LayHatch.Loops(hatch, MmPerU, keys);
                                if (loops == null || loops.Count == 0) {
                                    _flash = "That hatch's outline could not be read whole: nothing to border.";
                                } else {
                                    // An unidentified hatch is named by its layer, but by its
                                    // pattern name when the layer is blank or "0".
                                    string name = identified ? ItemNameOf(itemId)
                                        : String.IsNullOrWhiteSpace(hatch.Layer) || hatch.Layer == "0"
                                            ? hatch.PatternName
                                            : hatch.Layer;
                                    hosted = AddHost(identified ? BorderHostKind.Paving : BorderHostKind.Hatch,
                                        hatch.ObjectId, name, null, loops, keys,
                                        new double[] { hatch.Normal.X, hatch.Normal.Y, hatch.Normal.Z },
                                        hatch.Elevation, null) != null;
                                }
                            }
                        }
                    } else {
                        Curve curve = entity as Curve;
                        // Circles and ellipses count as closed even when Closed is not set.
                        if (curve != null && (curve.Closed || curve is Circle || curve is Ellipse)) {
                            NewArea outline = OutlineOf(tr, id);
                            // A null entity sets no message and simply returns false.
                            hosted = outline != null && HostCurve(tr, curve, outline.Holes);
                            if (outline == null) {
                                _flash = "That is not a closed outline: click on a closed polyline, circle, ellipse or spline, or Click Inside · Draw It.";
                            }
                        } else if (entity != null) {
                            _flash = "That is not a closed outline: click on a closed polyline, circle, ellipse or spline, or Click Inside · Draw It.";
                        }
                    }
                    tr.Commit();
                }
                if (laid) {
                    int before = Run.Areas.Count;
                    TakeHatch(id);
                    // Success is judged by Run.Areas growing, since TakeHatch reports nothing
                    // itself.
                    if (Run.Areas.Count <= before) {
                        return false;
                    }
                    _flash = LayingBorder.Joined(WordsOf(Run.CurrentArea), Run.Areas.Count);
                    return true;
                }
                return hosted;
            } catch (Exception ex) {
                Fault.Note("LayRun — an outline was not taken", ex);
                _flash = "That outline could not be read: nothing taken.";
                return false;
            }
        }

        /// <summary>
        /// An outline backed by a live curve prefers a laid paving hatch associated with that
        /// curve, then hosts the curve itself. A traced outline with no curve becomes a Traced
        /// host.
        /// </summary>
        private bool HostFromNew(NewArea area) {
            if (area == null || area.Outer == null) {
                return false;
            }
            if (!area.Outer.Curve.IsNull && !area.Outer.Curve.IsErased) {
                ObjectId paving = PavingTiedTo(area.Outer.Curve);
                if (!paving.IsNull) {
                    return TakeOutline(paving);
                }
                using (Transaction tr = Db.TransactionManager.StartTransaction()) {
                    Curve curve = tr.GetObject(area.Outer.Curve, OpenMode.ForRead) as Curve;
                    bool hosted = curve != null && HostCurve(tr, curve, area.Holes);
                    tr.Commit();
                    return hosted;
                }
            }
            // Loops are converted to millimetres with the outer loop first, followed by the holes
            // in order.
            var loops = LayingBorder.ToMm(
                new IList<LayPt>[] { area.Outer.Flat }.Concat(area.Holes.Select(l => l.Flat)), MmPerU);
            // Only holes that still have a live curve are passed as hole curves.
            List<ObjectId> holeCurves = area.Holes
                .Where(l => !l.Curve.IsNull && !l.Curve.IsErased)
                .Select(l => l.Curve)
                .ToList();
            // Each loop gets an empty key list, and the normal is taken as +Z at the outer loop's
            // elevation.
            HostEntry host = AddHost(BorderHostKind.Traced, ObjectId.Null, null, null, loops,
                loops.Select(x => new List<int[]>()).ToList(),
                new double[] { 0d, 0d, 1d }, area.Outer.Elevation, holeCurves);
            if (host == null) {
                return false;
            }
            host.OuterToWrite = area.Outer;
            // The outer loop is set on OuterToWrite, and only the holes without a live curve are
            // added to HolesToWrite.
            host.HolesToWrite.AddRange(area.Holes.Where(l => l.Curve.IsNull || l.Curve.IsErased));
            return true;
        }

        // A laid paving hatch associated with the curve, if any.
        private ObjectId PavingTiedTo(ObjectId curveId) {
            try {
                using (Transaction tr = Db.TransactionManager.StartTransaction()) {
                    Curve curve = tr.GetObject(curveId, OpenMode.ForRead) as Curve;
                    ObjectId found = ObjectId.Null;
                    // A hatch associative with a boundary curve is registered as one of that
                    // curve's persistent reactors, so the reactor list is where tied hatches are
                    // found.
                    ObjectIdCollection reactors = curve != null ? curve.GetPersistentReactorIds() : null;
                    if (reactors != null) {
                        foreach (ObjectId id in reactors) {
                            if (id.IsNull || id.IsErased || id.ObjectClass == null
                                || id.ObjectClass.DxfName != "HATCH") {
                                continue;
                            }
                            Hatch hatch = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                            string itemId;
                            int code;
                            // Only a non-band hatch with code 0 whose item is hard and laid for
                            // its variant qualifies, and the first one found wins.
                            if (hatch != null && !BorderDraw.IsBand(hatch)
                                && HatchPlacer.ReadHatchIdentity(hatch, out itemId, out code)
                                && code == 0 && IsHard(itemId)
                                && HardKind.IsLaid(itemId,
                                    CountEngine.VariantKey(CountEngine.PlacementTags(hatch)) ?? "")) {
                                found = id;
                                break;
                            }
                        }
                    }
                    tr.Commit();
                    return found;
                }
            } catch (Exception ex) {
                // A read failure is noted and reported as no paving, so HostFromNew goes on to
                // host the curve.
                Fault.Note("LayRun — the paving tied to a curve was not read", ex);
                return ObjectId.Null;
            }
        }
    }
}
