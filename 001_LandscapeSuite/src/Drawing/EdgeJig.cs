using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Mouse jig that places a block against the nearest edge: the block is pulled toward
    /// the nearest edge and turned to face it. Where no edge is found it faces the angle
    /// it was given.
    /// </summary>
    internal sealed class EdgeJig : EntityJig
    {
        private readonly string _name;
        private readonly NearestEdge _edges;
        private double _setBackU;
        private readonly double _frontU;
        private readonly double _noEdgeDeg;
        private double _extra;

        /// <summary>The last place and the edge it was taken against.</summary>
        public EdgeFace Face { get; private set; }
        public double Extra { get { return _extra; } }

        /// <param name="bref">The block to move; it is already in the drawing.</param>
        /// <param name="edges">The nearest-edge index, or null.</param>
        /// <param name="setBackU">Drawing units it stands back from the edge.</param>
        /// <param name="frontU">Drawing units its front is thick.</param>
        /// <param name="extra">The extra turn applied to the facing.</param>
        /// <param name="noEdgeDeg">What it faces when no edge is found.</param>
        public EdgeJig(BlockReference bref, string name, NearestEdge edges,
            double setBackU, double frontU, double extra, double noEdgeDeg) : base(bref)
        {
            _name = name;
            _edges = edges;
            _setBackU = setBackU;
            _frontU = frontU;
            _extra = extra;
            _noEdgeDeg = noEdgeDeg;
        }

        /// <summary>Turns the block by the given degrees; the next sample redraws it.</summary>
        public void Turn(double deg)
        {
            _extra = RunStations.Norm(_extra + deg);
            _turned = true;
        }

        /// <summary>Sets how far the block stands back from the edge (never below zero);
        /// the next sample redraws it.</summary>
        public void SetBack(double u) { _setBackU = Math.Max(0, u); _turned = true; }

        /// <summary>Called with the new face on every update.</summary>
        public Action<EdgeFace> Moved;

        /// <summary>Called with the block on every update.</summary>
        public Action<BlockReference> GhostMoved;

        /// <summary>True when Turn or SetBack changed the block since the last sample, so the
        /// next sample counts even without a mouse move.</summary>
        private bool _turned;

        private Point3d _cur = Point3d.Origin;

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var jo = new JigPromptPointOptions("\n" + Brand.LinePrefix + " Place " + _name + " (it faces the nearest edge; " +
                "Space turns it 90°, Tab flips it; Esc ends): ");
            jo.UserInputControls = UserInputControls.Accept3dCoordinates;
            BlockPlacer.Quiet(jo.Keywords);
            PromptPointResult pr = prompts.AcquirePoint(jo);
            // A keyword result still returns OK so the prompt keeps running; the keywords are
            // handed to BlockPlacer.Quiet before the point is asked for.
            if (pr.Status == PromptStatus.Keyword) return SamplerStatus.OK;
            if (pr.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // NoChange without a mouse move would leave a Turn or SetBack unseen until the cursor
            // moved, so a pending change forces a redraw even at the same point.
            if (pr.Value.IsEqualTo(_cur) && !_turned) return SamplerStatus.NoChange;
            _turned = false;
            _cur = pr.Value;
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            var bref = (BlockReference)Entity;
            // With no index every sample goes to NearestEdge.Face with a null edge, which the
            // class summary says makes it face the given angle.
            var nearest = _edges == null ? null : _edges.Nearest(_cur.X, _cur.Y);
            EdgeFace face = NearestEdge.Face(_cur.X, _cur.Y, nearest, _setBackU, _frontU, _extra, _noEdgeDeg);
            Face = face;
            // Only X and Y come from the face; the height stays that of the cursor.
            bref.Position = new Point3d(face.X, face.Y, _cur.Z);
            // The facing is in degrees and is turned to radians here because Rotation takes
            // radians.
            bref.Rotation = RunStations.RotationFor(face.FacingDeg, false) * Math.PI / 180;
            var mv = Moved;
            // The handlers are copied to a local before the null test, and any throw in them is
            // swallowed so one failing listener cannot end the jig.
            if (mv != null) { try { mv(face); } catch { } }
            var gm = GhostMoved;
            if (gm != null) { try { gm(bref); } catch { } }
            return true;
        }
    }

    /// <summary>
    /// Mouse jig that turns a block where it stands to face the way the surveyor clicks;
    /// Enter keeps it as drawn.
    /// </summary>
    internal sealed class FaceJig : EntityJig
    {
        private readonly Point3d _at;
        private readonly string _name;
        private readonly bool _plusX;
        private double _facing;

        /// <summary>Fires on every update, with the block.</summary>
        public Action<BlockReference> GhostMoved;

        /// <summary>The way the surveyor chose.</summary>
        public double FacingDeg { get { return _facing; } }
        /// <summary>Whether they chose one at all; false is "leave it as drawn".</summary>
        public bool Clicked { get; private set; }

        /// <summary>The base point of the prompt; the block's own point when unset.</summary>
        public Point3d? BaseUcs { get; set; }

        public FaceJig(BlockReference bref, Point3d at, string name, double facingDeg, bool frontIsPlusX)
            : base(bref)
        {
            _at = at;
            _name = name;
            _facing = facingDeg;
            _plusX = frontIsPlusX;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var jo = new JigPromptPointOptions("\n" + Brand.LinePrefix + " Turn " + _name + " with the mouse: " +
                "click the way it faces (Enter keeps it as drawn): ");
            jo.UserInputControls = UserInputControls.NullResponseAccepted |
                                   UserInputControls.Accept3dCoordinates;
            // The rubber band starts at BaseUcs when set, because the prompt's base point is taken
            // in UCS while _at is used in world terms for the angle.
            jo.BasePoint = BaseUcs ?? _at;
            jo.UseBasePoint = true;
            BlockPlacer.Quiet(jo.Keywords);
            PromptPointResult pr = prompts.AcquirePoint(jo);
            if (pr.Status == PromptStatus.Keyword) return SamplerStatus.OK;
            // Enter gives status None; the jig ends with OK and Clicked false, which the caller
            // reads as "leave it as drawn".
            if (pr.Status == PromptStatus.None) { Clicked = false; return SamplerStatus.OK; }
            if (pr.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            Vector3d d = pr.Value - _at;
            // A click closer than 1e-9 to the block's point gives no usable direction, so the last
            // facing stands.
            if (d.Length < 1e-9) return SamplerStatus.NoChange;    // right on top of it: no angle to take
            // Atan2 gives radians from -180 to 180 degrees; Norm brings the angle into the range
            // the RunStations helpers use.
            double chosen = RunStations.Norm(Math.Atan2(d.Y, d.X) * 180 / Math.PI);
            Clicked = true;
            // A turn under 1e-6 degrees counts as no change, yet Clicked is already true, so
            // clicking on the present facing still counts as a choice.
            if (Math.Abs(RunStations.Turn(_facing, chosen)) < 1e-6) return SamplerStatus.NoChange;
            _facing = chosen;
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            var bref = (BlockReference)Entity;
            bref.Rotation = RunStations.RotationFor(_facing, _plusX) * Math.PI / 180;
            var g = GhostMoved;
            if (g != null) { try { g(bref); } catch { } }
            return true;
        }
    }

    /// <summary>What a placing loop came to: the keyword that ended it, how many blocks it
    /// placed, whether Escape ended it and whether it placed or turned anything.</summary>
    public sealed class PlacingOutcome
    {
        public string Keyword;
        public int Placed;
        public bool Cancelled;
        public bool Acted;
        /// <summary>Centre-to-centre gap; 0 when none was drawn.</summary>
        public double SpacingMm;
    }

    /// <summary>
    /// The jig that follows the cursor with one block: sampled points, Update moves the block.
    /// When Grow is set, the block's scale is asked for between samples.
    /// </summary>
    internal class PanelBlockJig : EntityJig
    {
        private readonly string _name;
        internal Func<double> Grow;      // the scale factor the cursor asks for now
        internal Action<Point3d> Moved;   // every accepted sample
        private Point3d _pos = Point3d.Origin;
        internal double BaseScale = 1d;   // the block as drawn; Grow is asked for as a factor on it
        private double _lastF = 1d;

        public PanelBlockJig(BlockReference bref, string name) : base(bref) { _name = name; }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var jo = new JigPromptPointOptions("\n" + Brand.LinePrefix + " Place " + _name + " (Esc ends): ");
            jo.UserInputControls = UserInputControls.Accept3dCoordinates;
            BlockPlacer.Quiet(jo.Keywords);
            PromptPointResult pr = prompts.AcquirePoint(jo);
            if (pr.Status == PromptStatus.Keyword) return SamplerStatus.OK;
            if (pr.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // Grow is read here in the sampler, not in Update, so the factor that decides NoChange
            // is the same one Update applies.
            double f = Grow != null ? Grow() : 1;
            // A sample counts as new when either the point moved or the Grow factor changed by
            // 1e-9 or more, so the scale can grow while the mouse stands still.
            if (pr.Value.IsEqualTo(_pos) && Math.Abs(f - _lastF) < 1e-9) return SamplerStatus.NoChange;
            _lastF = f;
            _pos = pr.Value;
            // Moved fires only for accepted samples, after _pos is set, and a throw from it is
            // swallowed.
            if (Moved != null) { try { Moved(_pos); } catch { } }
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            ((BlockReference)Entity).Position = _pos;
            // The scale is always the drawn BaseScale times the factor, never compounded; with
            // BaseScale 2 and a factor of 1.5 the block stands at 3.
            if (Grow != null) ((BlockReference)Entity).ScaleFactors =
                new Scale3d(BaseScale * _lastF);
            return true;
        }
    }

    /// <summary>
    /// Mouse jig for turning a block to face the way the surveyor points: the block stands
    /// where it was picked and turns to follow the cursor. <see cref="AngleDeg"/> is the
    /// direction taken from the block's own point to the cursor (CAD angle), and on Enter
    /// <see cref="Clicked"/> is false: the angle shown is kept.
    /// </summary>
    internal sealed class MouseTurnJig : EntityJig
    {
        private readonly Point3d _at;
        private readonly Point3d _baseUcs;
        private readonly string _name;
        private readonly double _offsetDeg;
        private double _deg;

        /// <summary>The direction the surveyor pointed, in CAD degrees; the angle as found until
        /// he points.</summary>
        public double AngleDeg { get { return _deg; } }
        /// <summary>Whether a mouse click ended the sweep; false on Enter, the angle shown
        /// is what stands then.</summary>
        public bool Clicked { get; private set; }

        public MouseTurnJig(BlockReference bref, Point3d atWcs, Point3d baseUcs, string name,
            double seedDeg, double offsetDeg = 0)
            : base(bref)
        {
            _at = atWcs;
            _baseUcs = baseUcs;
            _name = name;
            _deg = RunStations.Norm(seedDeg);
            _offsetDeg = offsetDeg;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var jo = new JigPromptPointOptions(PlaceTurn.Prompt(_name));
            jo.UserInputControls = UserInputControls.NullResponseAccepted |
                                   UserInputControls.Accept3dCoordinates;
            jo.BasePoint = _baseUcs;
            jo.UseBasePoint = true;
            BlockPlacer.Quiet(jo.Keywords);
            PromptPointResult pr = prompts.AcquirePoint(jo);
            if (pr.Status == PromptStatus.Keyword) return SamplerStatus.OK;
            // On Enter the angle is left as last shown, so AngleDeg holds the angle kept.
            if (pr.Status == PromptStatus.None) { Clicked = false; return SamplerStatus.OK; }
            if (pr.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // PlaceTurn.AngleDeg is given the current angle as well as the two points, so it can
            // fall back on it.
            double chosen = PlaceTurn.AngleDeg(_at.X, _at.Y, pr.Value.X, pr.Value.Y, _deg);
            Clicked = true;
            if (Math.Abs(RunStations.Turn(_deg, chosen)) < 1e-6) return SamplerStatus.NoChange;
            _deg = chosen;
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            ((BlockReference)Entity).Rotation = RunStations.Norm(_deg + _offsetDeg) * Math.PI / 180;
            return true;
        }
    }

    /// <summary>
    /// A transient preview of a whole run: the guide path, every piece at its own place,
    /// rotation and block scale, and any marks. Rebuilt on every Show; the old one is erased.
    /// Past <see cref="Limit"/> pieces the rest stand as dots.
    /// </summary>
    internal sealed class RunGhost
    {
        /// <summary>How many a preview draws as blocks before the rest stand as dots.</summary>
        private const int Limit = 500;

        private readonly System.Collections.Generic.List<DBObject> _g = new System.Collections.Generic.List<DBObject>();
        private readonly GhostDotLayer _dots = new GhostDotLayer();
        /// <summary>How many blocks the last Show drew (the rest are dots).</summary>
        public int Full { get; private set; }
        /// <summary>How many the last Show stood as dots.</summary>
        public int Dots { get { return _dots.Shown; } }
        /// <summary>The angle used for pieces that carry none.</summary>
        public double RotDeg;

        public void Show(RunResult res, double z,
                         Func<int, BlockPlacer.Prepared> prOf,
                         RunPath guide,
                         System.Collections.Generic.IList<Autodesk.AutoCAD.DatabaseServices.Entity> marks = null,
                         Func<int, double> grow = null,
                         double spacingU = 0)
        {
            // The old preview is cleared without a repaint, since the new one is drawn straight
            // after.
            Clear(false);
            var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            var vf = new Autodesk.AutoCAD.Geometry.IntegerCollection();
            // A guide with one point or none cannot make a polyline, so no path is drawn.
            if (guide != null && guide.Count > 1)
            {
                try
                {
                    var mp = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                    for (int i = 0; i < guide.Count; i++)
                        mp.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(guide.X(i), guide.Y(i)),
                            0, 0, 0);
                    mp.Elevation = z;
                    mp.ColorIndex = 8;   // gray, distinct from the block being placed
                    // Every transient uses the same mode, the subdrawing code 128 and an empty
                    // viewport list, here and for pieces and marks alike.
                    tm.AddTransient(mp, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectShortTerm,
                        128, vf);
                    // Everything added is kept in _g so the next Show or Clear can erase exactly
                    // what this one drew.
                    _g.Add(mp);
                }
                catch { }
            }
            int full = 0;
            foreach (RunPiece p in res.Pieces)
            {
                // The count goes up before the try, so a piece whose block fails still uses one of
                // the Limit places and is not drawn as a dot either.
                if (full >= Limit) break;
                full++;
                try
                {
                    BlockPlacer.Prepared pp = prOf(p.Letter);
                    double f = grow != null ? grow(p.Letter) : 1;
                    foreach (Autodesk.AutoCAD.DatabaseServices.Entity e in BlockPlacer.GhostEntities(
                        new Autodesk.AutoCAD.Geometry.Point3d(p.X, p.Y, z), pp.GhostR * f,
                        pp.Btr, pp.Scale * f, pp.Layer, double.IsNaN(p.RotDeg) ? RotDeg : p.RotDeg))
                    {
                        tm.AddTransient(e, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectShortTerm,
                            128, vf);
                        _g.Add(e);
                    }
                }
                catch { }   // a preview is best-effort; one missing block does not end it
            }
            Full = full;
            // Only the pieces past the first Limit go to the dot layer; with 620 pieces, 500 are
            // blocks and 120 are dots.
            if (res.Pieces.Count > full)
                _dots.Draw(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Skip(res.Pieces, full),
                              p => new Autodesk.AutoCAD.Geometry.Point3d(p.X, p.Y, z))),
                           0, spacingU);
            if (marks != null)
                foreach (Autodesk.AutoCAD.DatabaseServices.Entity e in marks)
                    try
                    {
                        tm.AddTransient(e, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectShortTerm,
                            128, vf);
                        _g.Add(e);
                    }
                    catch { }   // a mark the preview cannot take does not end it
        }

        public void Redraw()
        {
            // A failed screen update is swallowed; the preview is only a display aid.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen(); }
            catch { }
        }

        public void Clear() { Clear(true); }

        private void Clear(bool repaint)
        {
            var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            var vf = new Autodesk.AutoCAD.Geometry.IntegerCollection();
            // Each transient is handed to TransientGraveyard.EraseAndBury with the same manager
            // and viewport list it was added with.
            foreach (DBObject e in _g) TransientGraveyard.EraseAndBury(tm, e, vf);
            _g.Clear();
            _dots.Clear();
            Full = 0;
            if (repaint) Redraw();
        }
    }

    /// <summary>
    /// A thin entry point that hands the whole placing loop to BlockPlacer.PanelSet.
    /// </summary>
    static class PlacingSetRun
    {
        internal static PlacingOutcome Run(Autodesk.AutoCAD.ApplicationServices.Document doc,
            LandscapeSuite.UI.WayPane panel, string wayId,
            PlacingType t, string unit)
        {
            return BlockPlacer.PanelSet(doc, panel, wayId, t, unit);
        }
    }
}
