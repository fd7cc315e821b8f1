/*
 * Lays out placement sets and drives the live previews used while placing pieces in the drawing.
 * SetPlaceState.LaySets writes the real entities: for every station and every kit, it either
 * clones a template entity or inserts a block reference. It records each new object under its kit,
 * checks it against what is already there, and finally records each kit's objects as a run. The
 * two FromPoint state classes hold the values that a point-driven placement shares between its
 * cursor monitor, its panel callbacks and its redraw, and they repaint only when a key built from
 * the computed position changes. ClumpJig and BlockRefJig are drag previews that follow the picked
 * point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcRtException = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    public static partial class BlockPlacer
    {
        private sealed partial class SetPlaceState
        {
            /// <summary>
            /// Must run inside an open transaction; the current space is opened for write once and
            /// reused for every block reference appended below.
            /// </summary>
            internal void LaySets(Document d, Transaction tr)
            {
                Database db = d.Database;
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // The application name is ensured before any XData is written, because AutoCAD
                // rejects XData whose application name is not registered in the drawing.
                HatchPlacer.EnsureRegApp(db, tr);
                // The outer loop is over stations and the inner over kits, so pieces are created
                // station by station; PlacingSets.At turns a station's first three values, the kit
                // and the drawing scale into p, an x, a y and an angle in radians used directly as
                // a rotation.
                foreach (double[] st in stations)
                {
                    for (int i = 0; i < kits.Count; i++)
                    {
                        SetKit k = kits[i];
                        double[] p = PlacingSets.At(st[0], st[1], st[2], k.M, mmPerU);
                        // Inserted blocks sit at Z 0; a template clone keeps its own Z instead
                        // (see the transform below).
                        Point3d at = new Point3d(p[0], p[1], 0);
                        Entity e = null;
                        // A kit with a template entity is copied, otherwise a kit with a prepared
                        // block becomes a new insert; a kit with neither yields no entity and is
                        // skipped at the null check.
                        if (!k.Template.IsNull)
                        {
                            IdMapping idMap = new IdMapping();
                            // Clones into the current space with deferred translation off, and the
                            // mapping then gives the clone's id for the template id.
                            db.DeepCloneObjects(new ObjectIdCollection(new ObjectId[] { k.Template }), db.CurrentSpaceId, idMap, false);
                            IdPair pair = idMap[k.Template];
                            Entity c = (Entity)tr.GetObject(pair.Value, OpenMode.ForWrite);
                            Point3d to = new Point3d(k.TemplatePos.X, k.TemplatePos.Y, k.TemplatePos.Z);
                            // The product applies the rotation first, about the template's saved
                            // position by the station angle minus the template's saved angle, then
                            // moves that position onto the station point while keeping the
                            // template's Z. Example: template at (10,0,5) with angle 0.2 and
                            // station (50,20) with angle 0.5 gives a turn of 0.3 about (10,0,5),
                            // then a shift of (40,20,0).
                            c.TransformBy(Matrix3d.Displacement(to.GetVectorTo(new Point3d(at.X, at.Y, to.Z))) *
                                Matrix3d.Rotation(p[2] - k.TemplateRot, Vector3d.ZAxis, to));
                            LeaveUsage(c);
                            e = c;
                        }
                        else if (k.Pr != null)
                        {
                            BlockTableRecord def = (BlockTableRecord)tr.GetObject(k.Pr.Btr, OpenMode.ForRead);
                            BlockReference bref = new BlockReference(at, k.Pr.Btr)
                            {
                                ScaleFactors = new Scale3d(k.Pr.Scale),
                                Rotation = p[2]
                            };
                            // The layer is only overridden when the prepared kit names one.
                            if (!k.Pr.Layer.IsNull) bref.LayerId = k.Pr.Layer;
                            btr.AppendEntity(bref);
                            tr.AddNewlyCreatedDBObject(bref, true);
                            FillAttributes(tr, def, bref, k.Pr.Def, null);
                            // The identity XData is written after the insert is appended, relying
                            // on EnsureRegApp above.
                            bref.XData = HatchPlacer.IdentityXData(k.Pr.Def.Id, k.Pr.Disp, k.Pr.Def.PlacementSize,
                                k.Pr.Def.PlacementApp, k.Pr.Def.PlacementPattern, k.Pr.Def.PlacementFinish, -1, k.Pr.Def.SymbolId,
                                HatchPlacer.VariantIdOf(k.Pr.Def), null);
                            e = bref;
                        }
                        // Only created entities are counted, so n and byMember[i] grow together,
                        // one id per piece under the index of the kit it came from.
                        if (e == null) continue;
                        byMember[i].Add(e.ObjectId);
                        n++;
                        // Clash checking is skipped when nothing is already there; otherwise this
                        // single piece position is tested under the current keep-clear rule.
                        if (there != null && there.Count > 0)
                        {
                            List<double[]> one = new List<double[]> { new double[] { p[0], p[1] } };
                            List<Clash> cl = KeepClear.Find(one, k.Piece, there, rule, mmPerU);
                            if (cl.Count > 0)
                            {
                                clashes.AddRange(cl);
                                // The ring is 15% wider than the kit's radius, with a floor of
                                // 1e-6 so that a zero radius still gives a circle; for RU 2 the
                                // radius is 2.3. Rings are only collected here.
                                Circle circ = new Circle(at, Vector3d.ZAxis, Math.Max(k.RU, 1e-6) * 1.15);
                                circ.ColorIndex = 1;        // red: a piece that does not sit clear
                                rings.Add(circ);
                            }
                        }
                    }
                }
                // Each set member is its own run.
                for (int i = 0; i < kits.Count; i++)
                    PieceRuns.Record(db, tr, byMember[i], kits[i].M.Key, "set:" + @set.Name);
            }
        }

        /// <summary>
        /// Shared state for laying a whole set from a base point: both the cursor monitor and panel
        /// changes end in a redraw through the show delegate, and the fields carry the last
        /// computed spot and the last shown key between calls.
        /// </summary>
        private sealed class SetFromPointState
        {
            public bool picking;
            public double dir;
            public PointBase b;
            public PlaceValues v;
            public Point3d cursor;
            public double ucs;
            public double mmPerU;
            public double sx;
            public double sy;
            public string shownKey;
            public SetWhereGhost ghost;
            public List<SetKit> kits;
            public double ang;
            public List<ThereNow> there;
            public KeepClear.Rule rule;
            public WayPane panel;
            public int sets;
            public string unit;
            public PlacingSet @set;
            public Action<bool> show;

            internal void Show(bool force)
            {
                // While a point is being picked, nothing is recomputed, so the ghost and the
                // readout stay as they were.
                if (picking) return;
                // Lay returns the new direction, which is fed back in as the previous one on the
                // next call, and writes the set's spot into sx and sy; the zero sits where
                // PlaceFromPoint passes the distance already placed.
                dir = FromPoint.Lay(b, v, cursor.X, cursor.Y, ucs, dir, 0, mmPerU, out sx, out sy);
                // Round-trip formatting makes any change in the coordinates, however small, count
                // as a move; with force false, an unchanged key ends the call before any redraw or
                // readout.
                string key = sx.ToString("R") + "|" + sy.ToString("R");
                if (!force && key == shownKey) return;
                shownKey = key;
                ghost.Show(SetGhostAt(kits, sx, sy, ang, mmPerU, there, rule));
                double worldDeg = FromPoint.UcsAngle(dir, ucs);
                panel.SetPointLive(worldDeg);
                string line = FromPoint.StatusLine(v.DistanceMm, v.Measure, worldDeg, sets, unit)
                    + "\n" + FromPoint.LiveLine(v.DistanceMm, v.Measure, b, worldDeg, sets, unit);
                string gap = FromPoint.GapLine(v.DistanceMm, v.Measure, b.SizeMm, 0, false, unit);
                // Only the one candidate spot, with its angle, is tested; a non-null result both
                // adds a line and flags the readout.
                string clash = SetClashWords(kits, new List<double[]> { new double[] { sx, sy, ang } }, mmPerU, there, rule, unit);
                panel.SetReadout(line + (gap != null ? "\n" + gap : "") + "\n" + SetsSoFar(@set, sets, unit)
                    + (clash != null ? "\n" + clash : ""), clash != null, null);
            }

            internal void OnChanged(string what)
            {
                // A panel value change forces a full redraw even if the spot did not move, and a
                // failure is noted instead of escaping into the panel's event.
                try { show(true); }
                catch (System.Exception ex) { Fault.Note("SetFromPoint — the value did not reach the ghost", ex); }
            }

            internal void Monitor(object s, PointMonitorEventArgs e)
            {
                // Runs on every cursor move: it stores the computed point and redraws only if the
                // key changed; any exception is discarded so the monitor event does not throw.
                try { cursor = e.Context.ComputedPoint; show(false); } catch { }
            }
        }

        /// <summary>
        /// Shared state for placing single pieces or run pieces from a base point: piece selects a
        /// facing ghost built from SpotOf, otherwise a run ghost with keep-clear rings is drawn;
        /// turn, grow stage and cursor all feed the same Show.
        /// </summary>
        private sealed class PlaceFromPointState
        {
            public PieceFacts f;
            public double ucs;
            public PlaceValues v;
            public double turn;
            public bool picking;
            public double dir;
            public PointBase b;
            public Point3d cursor;
            public double placedMm;
            public double mmPerU;
            public Point3d at;
            public bool piece;
            public PieceSpot spot;
            public Func<Point3d, double, PieceSpot> spotOf;
            public GhostGrowth grow;
            public string shownKey;
            public PieceGhost pg;
            public RunGhost ghost;
            public Prepared pr;
            public PlacingKeepClear clear;
            public PlacingType t;
            public WayPane panel;
            public PlacingOutcome o;
            public bool placedKnown;
            public string saidKey;
            public Action<bool> show;
            public Action<double> onTurn;
            public Func<int, Prepared> samePr;
            public Func<int, double> growFactor;

            internal PieceSpot SpotOf(Point3d p, double d)
            {
                // The butt angle is the UCS angle when the front lies along +X, otherwise 90
                // degrees less. Pieces without a front take it as their facing, and pieces with a
                // front add the user turn. Example: ucs 30, front not along +X, no front, gives
                // -60 before Norm.
                double butt = f.FrontIsPlusX ? ucs : ucs - 90.0;
                double deg = f.HasFront ? FromPoint.FacingDeg(v.Facing, d, butt) + turn : butt;
                return new PieceSpot { P = p, FacingDeg = RunStations.Norm(deg) };
            }

            internal void Show(bool force)
            {
                if (picking) return;
                double ax, ay;
                // placedMm is the distance already laid and goes to Lay so the next spot follows
                // on from it; the point takes the base's Z.
                dir = FromPoint.Lay(b, v, cursor.X, cursor.Y, ucs, dir, placedMm, mmPerU, out ax, out ay);
                at = new Point3d(ax, ay, b.Z);
                if (piece) spot = spotOf(at, dir);
                // Facing and grow stage are part of the key, so a turn or a grow step redraws even
                // when the cursor has not moved.
                string key = ax.ToString("R") + "|" + ay.ToString("R") + "|" + (spot != null ? spot.FacingDeg.ToString("R") : "")
                    + "|" + (grow != null ? grow.Stage : 0).ToString();
                if (force || key != shownKey)
                {
                    shownKey = key;
                    if (piece) pg.Draw(new List<PieceSpot> { spot }, null, WireKind.Off, force, 0);
                    else
                    {
                        RunResult r = new RunResult();
                        r.Pieces.Add(new RunPiece { X = ax, Y = ay });
                        // Each delegate is created once and cached in its field, and every level
                        // gets the same prepared block; the rings come from the keep-clear check
                        // for this one point.
                        ghost.Show(r, b.Z, samePr ?? (samePr = SamePr), null,
                            clear.Rings(new Point3d[] { at }, 0), growFactor ?? (growFactor = GrowFactor), 0);
                        if (force) ghost.Redraw();
                    }
                }

                double worldDeg = FromPoint.UcsAngle(dir, ucs);
                panel.SetPointLive(worldDeg);
                string line = FromPoint.StatusLine(v.DistanceMm, v.Measure, worldDeg, o.Placed, pr.Unit)
                    + "\n" + FromPoint.LiveLine(v.DistanceMm, v.Measure, b, worldDeg, o.Placed, pr.Unit);
                string gap = FromPoint.GapLine(v.DistanceMm, v.Measure, b.SizeMm, placedMm, placedKnown, pr.Unit);
                // The spread reason is shown as a clash only for runs measured as a clear gap.
                string clash = !piece && !string.IsNullOrEmpty(t.SpreadWhy) && v.Measure == PointMeasure.ClearGap
                    ? t.SpreadWhy : null;
                string read = line + (gap != null ? "\n" + gap : "") + (clash != null ? "\n" + clash : "");
                string tone = grow != null ? grow.Words(t, pr.Unit) : (f.IsLight ? f.BeamWords(pr.Unit) : null);
                // Readout text and tone together form saidKey, so the panel is touched only when
                // what it shows would change.
                string k = read + "|" + tone;
                if (k != saidKey)
                {
                    saidKey = k;
                    panel.SetReadout(read, clash != null, tone);
                }
            }

            internal Prepared SamePr(int l)
            {
                return pr;
            }

            internal double GrowFactor(int l)
            {
                // The level argument is ignored; every level gets the current grow factor for this
                // type.
                return grow.Factor(t);
            }

            internal void Stepped()
            {
                try { show(true); }
                catch (System.Exception ex) { Fault.Note("PlaceFromPoint — the ghost did not grow", ex); }
            }

            internal void Reshape(string what)
            {
                try { show(true); }
                catch (System.Exception ex) { Fault.Note("PlaceFromPoint — the value did not reach the ghost", ex); }
            }

            internal void OnTurn(double deg)
            {
                // Turns accumulate, so two quarter turns equal one half turn; SpotOf uses turn
                // only for pieces with a front.
                turn += deg;
                try { show(true); } catch { }
            }

            internal void Turn180()
            {
                // Goes through the onTurn delegate, so quarter and half turns reach whatever that
                // delegate is set to.
                onTurn(180);
            }

            internal void Turn90()
            {
                onTurn(90);
            }

            internal void Monitor(object s, PointMonitorEventArgs e)
            {
                try { cursor = e.Context.ComputedPoint; show(false); } catch { }
            }
        }
    }

    /// <summary>
    /// A ghost of the whole clump that follows the cursor: each member moved to
    /// where the cursor is plus its own offset. Tab raises the grow factor.
    /// </summary>
    internal sealed class ClumpJig : DrawJig
    {
        private readonly BlockPlacer.Prepared _pr;
        private readonly PlacingType _t;
        /// <summary>
        /// _ver rises each time Offsets is set, and _drawnVer records the version last drawn;
        /// Sampler compares them so that new offsets force a redraw even when the cursor and the
        /// grow factor are still.
        /// </summary>
        private int _ver;
        private Point3d _pos = Point3d.Origin;
        /// <summary>
        /// Grow factor at the last accepted sample, starting at 1, which means no growth.
        /// </summary>
        private double _lastF = 1.0;
        private int _drawnVer = -1;
        private List<LayPt> _offsets = new List<LayPt>();
        public Func<double> Grow;
        public double RotDeg;
        public int[] Labels;
        public IList<BlockPlacer.Prepared> Members;
        public Func<IList<Point3d>, List<Entity>> Marks;

        public ClumpJig(BlockPlacer.Prepared pr, PlacingType t, Editor ed)
        {
            _pr = pr;
            _t = t;
        }

        /// <summary>
        /// Last accepted point, the origin that every offset is added to.
        /// </summary>
        public Point3d At { get { return _pos; } }

        public List<LayPt> Offsets
        {
            get { return _offsets; }
            // A null value becomes an empty list, so the prompt count and the drawing loops never
            // see null.
            set { _offsets = value ?? new List<LayPt>(); _ver++; }
        }

        /// <summary>The packed set keeps each piece its own kit — Labels names it.</summary>
        private BlockPlacer.Prepared PrOf(int i)
        {
            // Without labels and members, or past the end of Labels, a piece uses the jig's own
            // kit; a label outside Members, or one naming a null member, returns null and that
            // piece is left out of the drawing.
            if (Labels == null || Members == null) return _pr;
            if (i >= Labels.Length) return _pr;
            int k = Labels[i];
            if (k < 0 || k >= Members.Count || Members[k] == null) return null;
            return Members[k];
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions jppo = new JigPromptPointOptions("\n" + Brand.LinePrefix + " A clump of " + _offsets.Count + " " + _pr.Disp + " — click to lay it, Tab grows the ghost (Esc ends): ");
            jppo.UserInputControls = UserInputControls.Accept3dCoordinates;
            BlockPlacer.Quiet(jppo.Keywords);
            PromptPointResult ppr = prompts.AcquirePoint(jppo);
            if (ppr.Status == PromptStatus.Cancel) return SamplerStatus.OK;
            if (ppr.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            double f = Grow != null ? Grow() : 1.0;
            // NoChange is returned only when the point, the grow factor within 1e-9 and the drawn
            // offsets version all match; for example, a grow step from 1.0 to 1.5 at the same
            // point returns OK and redraws.
            if (ppr.Value.IsEqualTo(_pos) && Math.Abs(f - _lastF) < 1e-9 && _drawnVer == _ver) return SamplerStatus.NoChange;
            _pos = ppr.Value;
            _lastF = f;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
        {
            _drawnVer = _ver;
            // The factor is read once per draw, so every member grows alike; a member with Scale
            // 0.5 drawn at factor 2 appears at scale 1.0.
            double f = Grow != null ? Grow() : 1.0;
            for (int i = 0; i < _offsets.Count; i++)
            {
                LayPt o = _offsets[i];
                BlockPlacer.Prepared pr = PrOf(i);
                if (pr == null) continue;
                try
                {
                    // A temporary reference is made per offset, then drawn and disposed without
                    // ever being added to a database; a failure for one member is dropped so the
                    // rest still draw.
                    using (BlockReference bref = new BlockReference(new Point3d(_pos.X + o.X, _pos.Y + o.Y, _pos.Z), pr.Btr))
                    {
                        // Each member to its own size (the members are not all one piece), the grow on top.
                        bref.ScaleFactors = new Scale3d(pr.Scale * f);
                        // RotDeg is in degrees; it is normalised and converted to the radians that
                        // Rotation expects, and every member shares it.
                        bref.Rotation = RunStations.Norm(RotDeg) * Math.PI / 180.0;
                        if (!pr.Layer.IsNull) bref.LayerId = pr.Layer;
                        draw.Geometry.Draw(bref);
                    }
                }
                catch { }
            }
            // The marks go over the clump where each piece will stand.
            if (Marks != null)
            {
                try
                {
                    // Marks receives the same cursor-plus-offset points as the members, and each
                    // entity it returns is disposed once it is drawn.
                    List<Point3d> pts = _offsets.Select(p => new Point3d(_pos.X + p.X, _pos.Y + p.Y, _pos.Z)).ToList();
                    foreach (Entity mk in Marks(pts))
                        using (mk) draw.Geometry.Draw(mk);
                }
                catch { }
            }
            return true;
        }
    }

    /// <summary>
    /// Drags an existing block reference: Sampler takes the picked point and Update moves the
    /// reference there; any status other than OK, Esc included, ends the drag.
    /// </summary>
    public class BlockRefJig : EntityJig
    {
        private readonly string _name;
        private Point3d _pos = Point3d.Origin;

        public BlockRefJig(BlockReference bref, string name) : base(bref)
        {
            _name = name;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions jppo = new JigPromptPointOptions("\nPlace " + _name + " (Esc to finish): ");
            jppo.UserInputControls = UserInputControls.Accept3dCoordinates;
            PromptPointResult ppr = prompts.AcquirePoint(jppo);
            if (ppr.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // The same point returns NoChange, so Update is skipped and nothing redraws.
            if (ppr.Value.IsEqualTo(_pos)) return SamplerStatus.NoChange;
            _pos = ppr.Value;
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            ((BlockReference)Entity).Position = _pos;
            return true;
        }
    }
}
