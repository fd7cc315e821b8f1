using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Data;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    // What a piece of the drawing is, and whether a piece of a new run would
    // stand on one. The kind of an item is its shelf, read where the
    // index is; the drawing's own pieces are the block references actually
    // standing in the space, read the way HatchChildren reads them, each one's
    // kind read the once. Every wall a read that faults is kept — a red ring
    // left off is better than an exception in the middle of placing.
    internal static class PlacingKinds
    {
        /// <summary>
        /// Caches per item id, ordinal. A failed read is stored too, as three empty strings, so it
        /// is not retried until Fresh runs.
        /// </summary>
        private static readonly Dictionary<string, string[]> _of =
            new Dictionary<string, string[]>(StringComparer.Ordinal);

        private static List<Category> _cats;

        // The panel forgets its kinds each time it is put out, so an item edited
        // or moved between two trips is not kept against it.
        internal static void Fresh() { _cats = null; _of.Clear(); }

        // [0] the name, [1] the pool — "hs" hardscape, "ss" plant, "sf" site —
        // [2] the shelf name as its group will be kept, no path mark to tell.
        internal static string[] Of(string itemId)
        {
            // Null or empty ids are never cached, and a new array is returned each time.
            if (string.IsNullOrEmpty(itemId)) return new[] { "", "", "" };
            string[] r;
            if (_of.TryGetValue(itemId, out r)) return r;
            r = new[] { "", "", "" };
            try
            {
                if (_cats == null) _cats = Db.GetCategoriesFlat() ?? new List<Category>();
                // One read of the block; all three values off the one reading.
                var b = Db.BlockJobFirst(itemId);
                // A missing block leaves all three slots empty, the pool included, so the item
                // falls in no pool instead of defaulting to hardscape.
                if (b != null) r = new[] { b.Name ?? "", PoolOf(Domain.Of(b, _cats)), Domain.SubName(b.CategoryId, _cats) };
            }
            catch (Exception ex) { Fault.Note("PlacingKinds — " + itemId + " was not read", ex); }
            _of[itemId] = r;
            return r;
        }

        /// <summary>
        /// Any domain not listed, null included, falls to "hs".
        /// </summary>
        internal static string PoolOf(string domain)
        {
            switch (domain)
            {
                case "soft": return "ss";
                case "furn": return "sf";
                case "light": return "lt";
                default: return "hs";
            }
        }
    }

    // The pick — the ghost's ring, the walk's pool, the kerb's spine, the
    // Dash mark — held here in the manager rather than decorated in. Decorating
    // a pick overrode the subclass's own overrides, and subclassing is
    // barred.
    //
    // Keep clear is how a NEW piece may stand: NEW = TRUE
    // and which rule is PLACING-TIME — an area standing on a
    // twenty-year tree is a quote to rework. The rule is the Code Profile's
    // clearances for the pair, through SiteUseRules.Clearance — the one userTop
    // asks. A clearance not yet written is not asked until someone
    // writes it: the defending rules are where a piece mid-build REFUSES
    // (ConstructionBuffer) and the interior wash into the home it serves
    // (StructureZones.DefaultCompatibility) — the sentence these two
    // classes were webbed in before these methods existed.
    internal sealed class PlacingKeepClear
    {
        private readonly WayPane _panel;
        private string _live;
        private readonly string _unit;
        private readonly double _mmPerU;
        private readonly NewPiece _piece;
        private readonly List<ThereNow> _there;
        private readonly KeepClear.Rule _rule;
        private readonly BlockPlacer.Prepared _pr;
        private readonly Document _doc;
        // The last call's highlit count, and the END-OF-RUN line once it is done.
        public int Highlighted { get; private set; }

        private string _lastWords;

        private PlacingKeepClear(Document doc, WayPane panel, NewPiece piece,
            List<ThereNow> there, KeepClear.Rule rule, BlockPlacer.Prepared pr)
        {
            _doc = doc;
            _panel = panel;
            _piece = piece;
            _there = there;
            _rule = rule;
            _pr = pr;
            _unit = pr != null ? pr.Unit : "mm";
            _mmPerU = FurnitureShapes.MmPer(_unit);
            // The negated test also catches NaN. An unknown unit falls back to a factor of 1
            // rather than dividing by zero or NaN later.
            if (!(_mmPerU > 0.0)) _mmPerU = 1.0;
            // Left dim from a run before, until this one says otherwise.
            try { if (panel != null) panel.SetClear(null); } catch { }
        }

        internal static PlacingKeepClear For(Document doc, WayPane panel, PlacingType t, BlockPlacer.Prepared pr)
        {
            try
            {
                PlacingKinds.Fresh();
                var k = PlacingKinds.Of(t == null ? null : t.ItemId);
                var piece = new NewPiece(t != null ? t.Name : k[0], k[1], k[2], pr != null ? pr.GhostR : 0.0);
                // Fresh runs before the kinds are read, so the piece and every ThereNow share one
                // freshly built cache.
                return new PlacingKeepClear(doc, panel, piece, ReadThere(doc), ListRule(), pr);
            }
            catch (Exception ex)
            {
                Fault.Note("PlacingKeepClear — the check was not set up", ex);
                // On failure, a check with nothing already there is returned. Every Check then
                // finds no clash, and Any is false.
                return new PlacingKeepClear(doc, panel, new NewPiece(), new List<ThereNow>(), null, pr);
            }
        }

        // A LIST has no footprint radius, so the hull of a run is short and the
        // rule's own floor lifts it.
        internal static KeepClear.Rule ListRule()
        {
            try
            {
                string family;
                var prof = Core.CarParks.CarParkProfile.Resolve(out family);
                // With no profile the rule is null, and KeepClear.Find receives it as null.
                if (prof == null) return null;
                return (lib, shelf, oLib, oShelf) =>
                    SiteUseRules.Clearance(prof, lib, shelf, KeepClear.What(oLib, oShelf), null);
            }
            catch (Exception ex)
            {
                Fault.Note("PlacingKeepClear — the Code Profile's clearances were not read", ex);
                return null;
            }
        }

        internal static List<ThereNow> ReadThere(Document doc)
        {
            var th = new List<ThereNow>();
            if (doc == null) return th;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId,
                             OpenMode.ForRead))
                {
                    try
                    {
                        // The class is tested from the ObjectId before opening, so other entities
                        // are never opened.
                        if (!id.ObjectClass.IsDerivedFrom(Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(BlockReference)))) continue;
                        var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null || br.IsErased) continue;
                        string bid;
                        if (!HatchPlacer.TryReadBlockId(br, out bid) || string.IsNullOrEmpty(bid)) continue;
                        double r = 0.0;
                        Extents3d h;
                        if (SafeExtents.TryGet(br, out h))
                            r = Math.Max(h.MaxPoint.X - h.MinPoint.X, h.MaxPoint.Y - h.MinPoint.Y) / 2.0;
                        var k = PlacingKinds.Of(bid);
                        th.Add(new ThereNow(br.Position.X, br.Position.Y, r, k[0], k[1], k[2]) { Handle = br.Handle.ToString() });
                    }
                    catch { }
                }
                tr.Commit();
            }
            return th;
        }

        private static List<double[]> Xy(IEnumerable<Point3d> pts)
        {
            return pts.Select(p => new[] { p.X, p.Y }).ToList();
        }

        internal List<Clash> Check(IEnumerable<Point3d> pts)
        {
            try { return KeepClear.Find(Xy(pts), _piece, _there, _rule, _mmPerU); }
            catch (Exception ex)
            {
                Fault.Note("PlacingKeepClear — the check", ex);
                return new List<Clash>();
            }
        }

        internal static NewPiece PieceOf(PlacingType t, BlockPlacer.Prepared pr)
        {
            var k = PlacingKinds.Of(t == null ? null : t.ItemId);
            return new NewPiece(t != null ? t.Name : k[0], k[1], k[2], pr != null ? pr.GhostR : 0.0);
        }

        // Each MODE'S OWN piece per vertex. A wall, a bed
        // and a plant move face one run in turns; judged against the LATEST
        // alone, a bed would be cleared against the wall that will never be
        // built over it.
        internal List<Clash> Check(IList<Point3d> pts, IList<NewPiece> pieces)
        {
            // With no per-vertex list, every vertex is judged as the placer's single piece.
            if (pieces == null) return Check(pts);
            try
            {
                return KeepClear.FindEach(Xy(pts),
                    i => i < pieces.Count ? pieces[i] : null, _piece, _there, _rule, _mmPerU);
            }
            catch (Exception ex)
            {
                Fault.Note("PlacingKeepClear — the check", ex);
                return new List<Clash>();
            }
        }

        // A ring around the piece OVER THE VERTEX IT IS OVER: each mode's
        // ghost has its own footprint (a plant's clears, a wall's is 300 wide).
        private double RingR(IList<NewPiece> pieces, int i)
        {
            var p = pieces != null && i >= 0 && i < pieces.Count ? pieces[i] : null;
            if (p != null && p.R > 0) return p.R;
            // A piece without a radius falls back to the ghost radius, or 1 when nothing was
            // prepared.
            return _pr == null ? 1.0 : _pr.GhostR;
        }

        internal List<Entity> Rings(IList<Point3d> pts, IList<NewPiece> pieces)
        {
            var rings = new List<Entity>();
            // With nothing already drawn there is nothing to clash with. The live line is still
            // cleared, so an old warning does not linger.
            if (_there.Count == 0 || pts == null || pts.Count == 0) { SayLive(null); return rings; }
            var clash = Check(pts, pieces);
            foreach (var c in clash)
                rings.Add(Ring(new Point3d(c.X, c.Y, pts[Math.Min(c.Index, pts.Count - 1)].Z), RingR(pieces, c.Index)));
            SayLive(KeepClear.LiveWords(clash, _unit));
            return rings;
        }

        internal int Placed(IList<Point3d> pts, IList<NewPiece> pieces)
        {
            if (pieces == null) return Placed(pts);
            if (pts == null || pts.Count == 0) return 0;
            var clash = Check(pts, pieces);
            // Every point is added to what is there, clashing or not, so later points and runs are
            // judged against this one too. The check runs before the adds, so a run never clashes
            // with itself.
            for (int i = 0; i < pts.Count; i++)
            {
                // Each piece is kept as ITS OWN (fail-loud): when a
                // mode's call did not reach the list, the placer's latest
                // piece is what that mode placed.
                var p = i < pieces.Count && pieces[i] != null ? pieces[i] : _piece;
                _there.Add(new ThereNow(pts[i].X, pts[i].Y, RingR(pieces, i), p.Name, p.Lib, p.Shelf));
            }
            // Highlighted and the last words change only when something clashed.
            if (clash.Count == 0) return 0;
            Highlighted += clash.Count;
            try
            {
                CalloutPlacer.KeepUntilEsc(clash.Select(c => Ring(new Point3d(
                        c.X, c.Y, pts[Math.Min(c.Index, pts.Count - 1)].Z), RingR(pieces, c.Index))).ToList<Entity>());
            }
            catch (Exception ex) { Fault.Note("PlacingKeepClear — the red rings were not drawn", ex); }
            // Writing to the command line is best effort; losing that message does not undo the
            // placing.
            try { _doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + KeepClear.Placed(clash, _unit) + "\n"); }
            catch { }
            _lastWords = KeepClear.Words(clash, _unit);
            return clash.Count;
        }

        // The red ring over one clash — its footprint wherever there is
        // one, back to the ghost's own span only where there is nothing to give.
        // So every caller says its radius or hands over no body rather
        // than passing one no clash has a radius for.
        internal Entity Ring(Point3d p, double r)
        {
            // The ring is drawn 15% wider than the footprint. Example: r = 300 gives a circle of
            // radius 345. The floor of 1e-6 keeps a zero radius from making a degenerate circle.
            var c = new Circle(p, Vector3d.ZAxis, Math.Max(r, 1e-6) * 1.15);
            c.ColorIndex = 1; // red
            return c;
        }

        internal bool Any { get { return _there.Count > 0; } }

        internal List<Entity> Rings(IList<Point3d> pts, double r = 0.0)
        {
            var rings = new List<Entity>();
            if (_there.Count == 0 || pts == null || pts.Count == 0) { SayLive(null); return rings; }
            var clash = Check(pts);
            double rr = r > 0 ? r : (_pr != null ? _pr.GhostR : 1.0);
            foreach (var c in clash)
                rings.Add(Ring(new Point3d(c.X, c.Y, pts[Math.Min(c.Index, pts.Count - 1)].Z), rr));
            SayLive(KeepClear.LiveWords(clash, _unit));
            return rings;
        }

        // LIVE — what the run's END says, through Brand.StatusVerb
        // and the Place line set in stone; the tone only warns.
        private void SayLive(string words)
        {
            // SayLive pushes to the panel only when the text changes, so repeated cursor moves
            // with the same text do not redraw it.
            if (words == _live) return;
            _live = words;
            try { if (_panel != null) _panel.SetClear(words); }
            catch (Exception ex) { Fault.Note("PlacingKeepClear — Live's line was not said", ex); }
        }

        // The run ended — silence again.
        internal void Done() { SayLive(null); }

        // The SIZE the outline is staked at — the shape's own radius, in the
        // drawing's own unit. Open runs judge the outline's own pieces
        // inside this; closed fills judge the patch's copies inside it.
        internal double GhostR { get { return _pr == null ? 1.0 : _pr.GhostR; } }

        // What a fill would place at this one spot, if that spot clashes: one
        // staked outline's outlines plus red ring, or null — the fill places
        // the patch's copies here, each carrying the outline's own size
        //, so the outline IS what the spot clashes.
        internal IList<Entity> GhostAt(Point3d p)
        {
            // Null means nothing to draw: either nothing is there to clash with, or there is no
            // prepared block to ghost.
            if (_there.Count == 0 || _pr == null) return null;
            if (Check(new[] { p }).Count == 0) return null;
            var list = BlockPlacer.GhostEntities(p, _pr.GhostR, _pr.Btr, _pr.Scale, _pr.Layer, 0);
            list.Add(Ring(p, _pr.GhostR));
            return list;
        }

        // A run's end belongs to its home screen: the seat subscribes to
        // the session and says what becomes of the clear pieces INTO its own
        // ended/cancelled, in one blank-free block — `Done` is reached on the Esc
        // road too. The clear's own stake is the outline and returns ON
        // any run's END.
        internal void Watch(PathPlaceSession s)
        {
            // The session is left untouched when nothing is there. Past that, _pr is used without
            // a null check.
            if (s == null || _there.Count == 0) return;
            s.GhostsAt = GhostAt;
            var inner = s.Readout;
            s.Readout = (txt, warn) =>
            {
                var w = KeepClear.Words(Check(s.Points), _unit);
                // The clearance words go on a line below the session's own text and force the warn
                // flag; with no words, the text and flag pass through as they came.
                if (inner != null) inner(w == null ? txt : txt + "\n" + w, warn || w != null);
            };
            s.GhostBlock(_pr.Btr, _pr.Scale, _pr.Layer);
        }

        // A fill's GhostAt sizes its own per span and STANDS CLEAR of a
        // blocked spot, and both measure the STAKE —
        // so the ghost the guard is handed is the patch's own, already
        // checked by this same test, and judging it again here answers for
        // nothing that comes back. Pieces still stand or
        // fail on the patch's own pieces through Place. Only the
        // inner panel line is recolored amber, as the path role does.
        internal void Watch(FillAreaSession s)
        {
            if (s == null || _there.Count == 0) return;
            s.GhostsAt = GhostAt;
            var inner = s.Readout;
            s.Readout = (txt, warn) =>
            {
                var w = KeepClear.Words(Check(s.Points), _unit);
                if (inner != null) inner(w == null ? txt : txt + "\n" + w, warn || w != null);
            };
            s.GhostBlock(_pr.Btr, _pr.Scale, _pr.Layer);
        }

        // Judged at the spot and, finding it anyway, remembers it — a ring per
        // clash, ONE summary line, added to the history so the next run's
        // judgment is the WORLD we now leave (StreetTook's own shape).
        internal int Placed(IList<Point3d> pts)
        {
            if (pts == null || pts.Count == 0) return 0;
            var clash = Check(pts);
            foreach (var p in pts)
                _there.Add(new ThereNow(p.X, p.Y, _pr != null ? _pr.GhostR : 0.0, _piece.Name, _piece.Lib, _piece.Shelf));
            if (clash.Count == 0) return 0;
            Highlighted += clash.Count;
            // Red rings that STAY where the piece was put, while the loop
            // asks the next point and after — dashed, to the Esc.
            try
            {
                CalloutPlacer.KeepUntilEsc(clash
                    .Select(c => Ring(new Point3d(c.X, c.Y, pts[Math.Min(c.Index, pts.Count - 1)].Z),
                        _pr != null ? _pr.GhostR : 1.0)).ToList<Entity>());
            }
            catch (Exception ex) { Fault.Note("PlacingKeepClear — the red rings were not drawn", ex); }
            try { _doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + KeepClear.Placed(clash, _unit) + "\n"); }
            catch { }
            _lastWords = KeepClear.Words(clash, _unit);
            return clash.Count;
        }

        // The run's END, as its home screen will say it — a run that met
        // grass says what became of the grass, not a silence. The screen
        // owns its own blank lines; Place owns the run's counts
        // and its rings.
        internal string PlaceLine()
        {
            // Null means this run placed nothing inside a clearance. The count covers the whole
            // run, while the words come from the last placing that clashed.
            if (Highlighted == 0) return null;
            return Highlighted.ToString() + (Highlighted == 1 ? " piece" : " pieces")
                + " of this run inside a clearance, placed and highlighted (red until Esc)"
                + (_lastWords != null ? "\n" + _lastWords : "");
        }
    }

    // The red rings, TAKEN AWAY WHEN THE GHOST GOES —
    // the rings were once held here and taken away only on the run's END, so
    // Esc on an EMPTY run left the ring behind: the screen drops its ghost and
    // erases its OWN entities, and this class's rings are the same red on
    // their way there. Holder and taker keep the rewind's own order:
    // the rings are given back BEFORE the drop says the list came down, and
    // they are each other's line between the END and THE TURN-OFF.
    internal sealed class ClashGhost : IDisposable
    {
        private readonly PlacingKeepClear _clear;
        private readonly List<Entity> _g = new List<Entity>();
        internal ClashGhost(PlacingKeepClear clear) { _clear = clear; }

        internal int Red { get { return _g.Count; } }

        // The red rings at the clashing spots — and NOTHING where a footprint
        // is set and no clash reaches it.
        internal void At(IList<Point3d> pts, double r = 0.0)
        {
            try
            {
                // The old rings always come down first, so an early return leaves none on screen.
                Clear();
                if (_clear == null || pts == null || pts.Count == 0) return;
                var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
                var none = new Autodesk.AutoCAD.Geometry.IntegerCollection();
                foreach (var e in _clear.Rings(pts, r > 0 ? r : _clear.GhostR))
                {
                    // Transients are drawn DirectShortTerm with subdrawing mode 128 and an empty
                    // viewport list, which shows them in every viewport.
                    tm.AddTransient(e, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectShortTerm, 128, none);
                    _g.Add(e);
                }
            }
            catch (Exception ex) { Fault.Note("ClashGhost — the ghost's red ring", ex); }
        }

        internal void At(Point3d p) { At(new[] { p }, 0.0); }

        private void Clear()
        {
            if (_g.Count == 0) return;
            var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            var none = new Autodesk.AutoCAD.Geometry.IntegerCollection();
            foreach (var e in _g) TransientGraveyard.EraseAndBury(tm, e, none);
            _g.Clear();
        }

        public void Dispose()
        {
            // A ring that will not come down must not take its neighbour with it.
            try { Clear(); if (_clear != null) _clear.Done(); }
            catch (Exception ex) { Fault.Note("ClashGhost — the rings were not taken away", ex); }
        }
    }
}
