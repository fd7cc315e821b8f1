/*
 * Lays a new walkway inside an existing car park. It asks for a type and width, finds the car park
 * whose site holds the first click, and lays that car park again without walkways. It then runs a
 * DrawJig, so each cursor move lays the car park again with every walkway plus the trial one, and
 * shows the bays lost, the crossings and the kerb cuts. Take, Undo and the keywords change the
 * in-hand Walk. Lay recomputes Laid, BaysOut and Plan from a copy that ends at the cursor, and
 * WorldDraw only reads them. On Enter the walkway is written through CarParkRelay.Replace in a
 * document transaction, and the result is reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Walkways;
using LandscapeSuite.Drawing.Walkways;

namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>
    /// Lay a walkway in a car park: an open line, bulges for curves, a
    /// width.  Tab cycles the crossing kind the walkway takes.
    ///
    /// Undo(U) while laying a path removes its last point, Close(C)
    /// closes what has ≥ 3 points, Enter ends the walkway, Esc changes
    /// nothing.
    /// </summary>
    public sealed class WalkwayJig : DrawJig
    {
        readonly CarParkHud _hud;
        /// <summary>
        /// The car park laid again with no walkways at all; every Lay applies the walkway paths to
        /// it afresh.
        /// </summary>
        readonly CarParkLayout _l0;
        /// <summary>
        /// The car park with only the existing walkways applied: the fallback when the trial has no
        /// engine paths, and the set of bays tested for crossing out.
        /// </summary>
        readonly CarParkLayout _base;
        /// <summary>
        /// The existing walkways, not including the one in hand.
        /// </summary>
        readonly List<Walkway> _have;
        readonly List<WalkwayType> _types;
        /// <summary>
        /// Reads an island piece for WalkwayDraw.Ground; may be null when Typed could not build it.
        /// </summary>
        readonly Func<CarParkPiece, WalkwayIsland> _islands;
        readonly CarParkSpec _spec;
        readonly CarParkProfile _p;
        /// <summary>
        /// Millimetres per drawing unit: layout coordinates are in mm, and drawing coordinates are
        /// mm divided by this.
        /// </summary>
        readonly double _mmPerU;
        /// <summary>
        /// Elevation of the car park's frame; every preview point is drawn at it.
        /// </summary>
        readonly double _z;
        readonly string _unit;
        readonly string _name;
        /// <summary>
        /// Bay count of _base, taken once, so BaysOut counts only what the walkway in hand takes.
        /// </summary>
        readonly int _baseBays;
        /// <summary>THIS walkway as being drawn.</summary>
        public readonly Walkway Walk;
        /// <summary>Arc mode — a point tangent to the run before it.</summary>
        public bool ArcMode;
        /// <summary>The car park laid with ALL the walkways, the one in
        /// hand included.</summary>
        public CarParkLayout Laid;
        /// <summary>The walkway in hand's plan of work, for the preview.</summary>
        public WalkwayPlanResult Plan;
        /// <summary>Bays the walkways took.</summary>
        public int BaysOut;
        /// <summary>
        /// Read through Walk each time, so a Width keyword that sets the walkway's WidthMm shows at
        /// once.
        /// </summary>
        public double Width
        {
            get { return Walk.Width(_types, _p); }
        }

        /// <summary>The tangent the next point would be leaving on —
        /// carried point to point.</summary>
        public LayPt Tangent = new LayPt(1, 0);

        /// <summary>
        /// Cursor in drawing units; _has stays false until the first sample, so until then no
        /// cursor point is added and the HUD sits on the start point.
        /// </summary>
        Point3d _cursor;
        bool _has;

        /// <summary>
        /// Private: only Typed builds the jig, after laying the car park and seeding Walk with its
        /// start point.
        /// </summary>
        WalkwayJig(CarParkHud hud, CarParkLayout l0, CarParkLayout bas,
                   List<Walkway> have, CarParkSpec spec, CarParkProfile p,
                   Walkway walk, List<WalkwayType> types,
                   Func<CarParkPiece, WalkwayIsland> islands, double mmPerU, string unit,
                   double z, string name)
        {
            _hud = hud; _l0 = l0; _base = bas; _have = have;
            _types = types;
            _islands = islands;
            _spec = spec; _p = p; Walk = walk;
            _mmPerU = mmPerU; _unit = unit; _z = z; _name = name;
            _baseBays = bas.C.All;
        }

        /// <summary>
        /// Formats a millimetre length in the drawing's unit for prompts and the HUD.
        /// </summary>
        string Len(double mm) { return CarParkPlacer.Len(mm, _mmPerU, _unit, true); }

        /// <summary>
        /// The prompt is rebuilt on every sample, so the keywords follow ArcMode and the point
        /// count. Close is only offered once two points exist, though the Close keyword acts only
        /// at three.
        /// </summary>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            bool first = Walk.Path.Pts.Count < 2;
            JigPromptPointOptions o = new JigPromptPointOptions(
                "\nNext point" + (ArcMode ? " of the arc" : "") +
                " (Tab: crossings " + CrossingKind +
                ") [" + (ArcMode ? "Line" : "Arc") + "/Width/Undo" +
                (first ? "" : "/Close") + "]" + (first ? "" : " <Enter: Done>") + ": ");
            o.Keywords.Add(ArcMode ? "Line" : "Arc");
            o.Keywords.Add("Width");
            o.Keywords.Add("Undo");
            if (!first) o.Keywords.Add("Close");
            o.UserInputControls =
                UserInputControls.Accept3dCoordinates |
                UserInputControls.GovernedByOrthoMode |
                UserInputControls.NullResponseAccepted;
            // The rubber band runs from the last placed point, turned from mm into drawing units.
            LayPt last = Walk.Path.Pts[Walk.Path.Pts.Count - 1];
            o.UseBasePoint = true;
            o.BasePoint = new Point3d(last.X / _mmPerU, last.Y / _mmPerU, _z);
            PromptPointResult r = prompts.AcquirePoint(o);
            // Keywords and Enter return OK, so Drag hands their status back to the loop in Typed.
            if (r.Status == PromptStatus.Keyword || r.Status == PromptStatus.None)
                return SamplerStatus.OK;
            if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // An unchanged cursor skips the relay, which saves a whole car-park layout per idle
            // sample.
            if (_has && r.Value.IsEqualTo(_cursor)) return SamplerStatus.NoChange;
            _cursor = r.Value; _has = true;
            _hud.Refresh();
            Lay();
            return SamplerStatus.OK;
        }

        /// <summary>
        /// Cursor in layout mm; with _mmPerU 1000, a cursor at (12.5, 3) is (12500, 3000).
        /// </summary>
        LayPt CursorMm
        {
            get { return new LayPt(_cursor.X * _mmPerU, _cursor.Y * _mmPerU); }
        }

        /// <summary>The crossing kind the walkway in hand takes — Tab cycles it.</summary>
        public string CrossingKind
        {
            get { return Walk.TypeIn(_types).Crossing; }
        }

        // Tab while the jig runs: the key is consumed, the crossing kind
        // cycles, and the cursor is nudged so the preview is drawn again.
        [DllImport("user32.dll")]
        static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")]
        static extern bool SetCursorPos(int x, int y);
        /// <summary>
        /// The standard Win32 key-down message and Tab virtual-key codes.
        /// </summary>
        const int WM_KEYDOWN = 0x100;
        const int VK_TAB = 9;

        /// <summary>
        /// Hooked to PreTranslateMessage only while Drag runs; any exception is dropped so nothing
        /// is thrown back into the message loop.
        /// </summary>
        void OnKey(object sender, Autodesk.AutoCAD.ApplicationServices.PreTranslateMessageEventArgs e)
        {
            try
            {
                if (e.Message.message != WM_KEYDOWN) return;
                if (e.Message.wParam.ToInt64() != VK_TAB) return;
                // Marking the message handled keeps AutoCAD from acting on the Tab itself.
                e.Handled = true;
                Walk.CycleCrossing(_types);
                Lay();
                POINT p;
                // Nudging the cursor one pixel and back changes the sampled point, so Sampler lays
                // and draws again with the new crossing kind.
                if (GetCursorPos(out p)) { SetCursorPos(p.X + 1, p.Y); SetCursorPos(p.X, p.Y); }
            }
            catch { }
        }

        /// <summary>
        /// Appends the cursor to a copy of the path, then applies the existing walkways' engine
        /// paths and the trial's together to _l0. With no trial paths yet, the car park with
        /// existing walkways is used. BaysOut is the base count less the laid count, clamped at
        /// zero: 120 base and 114 laid gives 6.
        /// </summary>
        public void Lay()
        {
            Walkway trial = Trial();
            trial.Id = Walk.Id;
            var t0 = trial.Path;
            Next(t0, _has ? (LayPt?)CursorMm : null);
            var measured = new List<CarParkWalkPath>();
            foreach (Walkway w in _have)
                measured.AddRange(w.EnginePaths(_types, _p));
            var tv = trial.EnginePaths(_types, _p);
            measured.AddRange(tv);
            int bays;
            Laid = tv.Count > 0
                ? CarParkWalkway.ApplyPaths(_l0, measured, _spec, _p, out bays)
                : _base;
            BaysOut = Math.Max(0, _baseBays - Laid.C.All);
            var all = new List<Walkway>(_have) { trial };
            var ground = WalkwayDraw.Ground(Laid, _spec.Site, _spec.Door,
                all, _types, _p, _islands, trial);
            // A plan needs a run, so one point yields none and WorldDraw skips the crossings and
            // cuts.
            Plan = trial.Path.Pts.Count >= 2
                ? WalkwayPlan.Make(trial, trial.TypeIn(_types), Width, _p,
                    ground, WalkwayCrossings.Planner, Len, 250)
                : null;
        }

        /// <summary>An in-hand path by VALUE, a bulge for every point.</summary>
        Walkway Trial()
        {
            // The path is copied too, so the cursor point Next appends never reaches Walk. Bulges
            // are padded to one per point so the last one can be indexed.
            var t = Walk.Copy();
            t.Path = Walk.Path.Copy();
            while (t.Path.Bulges.Count < t.Path.Pts.Count)
                t.Path.Bulges.Add(0);
            return t;
        }

        /// <summary>Put the path's next vertex at the given point, when it
        /// lies more than 1 mm from the last one.</summary>
        void Next(CarParkWalkPath t, LayPt? next)
        {
            // No cursor, an empty path, or a cursor within 1 mm of the last point adds nothing, so
            // no zero-length run is made.
            if (!next.HasValue || t.Pts.Count == 0
                || CarParkGeom.Dist(next.Value, t.Pts[t.Pts.Count - 1]) <= 1)
                return;
            while (t.Bulges.Count < t.Pts.Count)
                t.Bulges.Add(0);
            LayPt dummy;
            // In arc mode, after the first run, the last run's bulge comes from the tangent
            // carried so far. The outgoing tangent is thrown away because a preview never advances
            // Tangent.
            t.Bulges[t.Bulges.Count - 1] = ArcMode && t.Pts.Count >= 2
                ? CarParkWalkPath.TangentBulge(t.Pts[t.Pts.Count - 1], Tangent,
                    next.Value, out dummy)
                : 0;
            // The new tail point gets bulge 0, keeping one bulge per point.
            t.Pts.Add(next.Value);
            t.Bulges.Add(0);
        }

        /// <summary>
        /// Commits the cursor as a vertex of Walk, setting the bulge of the run into it and
        /// carrying the tangent out of it.
        /// </summary>
        public void Take()
        {
            if (!_has) return;
            var path = Walk.Path;
            LayPt next = CursorMm;
            LayPt last = path.Pts[path.Pts.Count - 1];
            // Clicks under 1 mm from the last point are ignored.
            if (CarParkGeom.Dist(next, last) < 1) return;
            LayPt t = Tangent;
            double b = 0;
            // The first run has no run before it to be tangent to, so it is always straight.
            if (ArcMode && path.Pts.Count >= 2)
                b = CarParkWalkPath.TangentBulge(last, Tangent, next, out t);
            // A straight or near-flat run leaves along its own direction: from (0,0) to
            // (3000,4000), d has length 5000 and the tangent is (0.6, 0.8).
            if (Math.Abs(b) < 1e-12) { var d = next - last; t = d * (1.0 / d.Length); }
            path.Bulges[path.Bulges.Count - 1] = b;   // close the one just shaped
            path.Pts.Add(next);
            path.Bulges.Add(0);                       // and the next has open air
            Tangent = t;
        }

        /// <summary>Pull the last point back.</summary>
        public void Undo()
        {
            // The start point is never removed.
            var path = Walk.Path;
            if (path.Pts.Count <= 1) return;
            path.Pts.RemoveAt(path.Pts.Count - 1);
            // The point and its bulge go together. The new last bulge is zeroed because the run it
            // shaped is gone.
            path.Bulges.RemoveAt(path.Bulges.Count - 1);
            path.Bulges[path.Bulges.Count - 1] = 0;
            // The tangent is taken from the end of what remains; with only the start left, the
            // previous Tangent stays.
            if (path.Pts.Count >= 2)
            {
                var l = WalkwayLine.Of(path);
                Tangent = l.TangentAt(l.Length);
            }
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            // Laid is set by the Lay call Typed makes before Drag, so this guard only covers an
            // earlier redraw.
            if (Laid == null) return true;
            try
            {
                // k turns layout mm into drawing units.
                double k = 1.0 / _mmPerU;
                // The entity colour is saved so the HUD is drawn in it once the coloured geometry
                // is done.
                short colour = draw.SubEntityTraits.Color;
                foreach (CarParkPiece pc in Laid.Pieces)
                {
                    // Pieces with fewer than three corners have no outline to draw.
                    if (pc.Q == null || pc.Q.Count < 3) continue;
                    if (CarParkTypes.IsBay(pc.Role) && pc.Q.Count >= 4)
                    {
                        draw.SubEntityTraits.Color = 4;          // bays cyan
                        // Q0, Q3, Q2, Q1 drawn open leaves the Q1–Q0 side undrawn, so each bay
                        // shows three sides.
                        Line(draw, new[] { pc.Q[0], pc.Q[3], pc.Q[2], pc.Q[1] }, k, false);
                    }
                    else if (pc.Role == "island" || pc.Role == "offer"
                        || pc.Role == "end" || pc.Role == "strip")
                    {
                        draw.SubEntityTraits.Color = 3;          // ideas green
                        Line(draw, pc.Q, k, true);
                    }
                }

                // the bays the walkway in hand takes, crossed out red
                var trial = Trial();
                var path = trial.Path;
                Next(path, _has ? (LayPt?)CursorMm : null);
                var vs = new List<List<LayPt>>();
                foreach (var p in trial.EnginePaths(_types, _p))
                    vs.AddRange(p.Pieces());
                draw.SubEntityTraits.Color = 1;           // step red
                // Bays are taken from _base, the car park with the existing walkways only. Any bay
                // overlapping a piece of the trial's engine paths gets its outline and both
                // diagonals, an X.
                foreach (CarParkPiece bay in _base.Pieces)
                {
                    if (!CarParkTypes.IsBay(bay.Role) || bay.Q == null || bay.Q.Count < 4) continue;
                    if (!vs.Any(v => CarParkGeom.QuadsOverlap(bay.Q, v, 1)))
                        continue;
                    Line(draw, bay.Q, k, true);
                    Line(draw, new[] { bay.Q[0], bay.Q[2] }, k, false);
                    Line(draw, new[] { bay.Q[1], bay.Q[3] }, k, false);
                }

                draw.SubEntityTraits.Color = 2;        // the walkways, ground
                var laid = trial.Laid(_types, _p);
                foreach (List<LayPt> poly in laid.Outline()) Line(draw, poly, k, true);
                draw.SubEntityTraits.Color = 1;         // the line itself red, centred
                Line(draw, trial.Path.Centre(5), k, false);
                var body = new List<string>();
                if (Plan != null)
                {
                    draw.SubEntityTraits.Color = 6;    // crossing dress magenta
                    foreach (WalkwayCrossing cr in Plan.Crossings)
                        foreach (WalkwayPiece pc in cr.Plan.Pieces)
                            Dashed(draw, pc.Pts, k);
                    draw.SubEntityTraits.Color = 30;   // kerb cuts circled orange
                    foreach (WalkwayCut cut in Plan.Cuts)
                        draw.Geometry.Circle(new Point3d(cut.At.X * k, cut.At.Y * k, _z),
                            350 * k, Vector3d.ZAxis);
                    // The HUD body holds the cost line, the first reason if there is one, at most
                    // two skipped notes, and then the summary line.
                    body.Add(Plan.CostLine(BaysOut, Len));
                    string why = Plan.FirstWhy();
                    if (why.Length > 0) body.Add(why);
                    foreach (string s in Plan.Skipped.Take(2)) body.Add(s);
                }
                // For example "North: 120 -> 114 bays | 4 accessible | straight".
                body.Add(_name + ": " + _baseBays + " -> " + Laid.C.All + " bays" +
                    (Laid.C.Acc > 0 ? " | " + Laid.C.Acc + " accessible" : "") +
                    " | " + (ArcMode ? "arc, tangent to the run before" : "straight"));
                draw.SubEntityTraits.Color = colour;
                // The HUD anchors at the cursor, or at the start point before any sample. The last
                // argument is true when the plan skipped anything.
                _hud.Draw(draw,
                    _has ? _cursor : new Point3d(Walk.Path.Pts[0].X * k, Walk.Path.Pts[0].Y * k, _z),
                    "Walkway | " + Walk.TypeIn(_types).Name +
                        (Walk.Own != null ? " (own settings)" : "") +
                        " | " + Len(Width) + " | crossings " + CrossingKind,
                    body,
                    "Click: next point | Tab: crossing kind | A: Arc / L: Line | " +
                    "W: width | U: undo | C: close | Enter: done | Esc: nothing changes",
                    Plan != null && Plan.Skipped.Count > 0);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Closed outlines repeat the first point; fewer than two points draws nothing.
        /// </summary>
        void Line(WorldDraw draw, IList<LayPt> pts, double k, bool closed)
        {
            var c = new Point3dCollection();
            foreach (LayPt p in pts)
                c.Add(new Point3d(p.X * k, p.Y * k, _z));
            if (closed && pts.Count > 0)
                c.Add(new Point3d(pts[0].X * k, pts[0].Y * k, _z));
            if (c.Count >= 2)
                draw.Geometry.Polyline(c, Vector3d.ZAxis, System.IntPtr.Zero);
        }

        /// <summary>
        /// Treats the points as a ring, wrapping the last point back to the first, and dashes each
        /// edge 400 mm on and 300 off from its start, clipping the last dash. An edge of 1000 mm
        /// gets dashes 0–400 and 700–1000.
        /// </summary>
        void Dashed(WorldDraw draw, IList<LayPt> pts, double k)
        {
            const double dash = 400, gap = 300;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                double len = CarParkGeom.Dist(a, b);
                if (len < 1) continue;
                var u = (b - a) * (1.0 / len);
                for (double d = 0; d < len; d += dash + gap)
                    Line(draw, new[] { a + u * d, a + u * Math.Min(len, d + dash) }, k, false);
            }
        }

        // ----------------------------------------------------- the entry

        public static void Typed()
        {
            // With no active document the command does nothing.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            var db = doc.Database;
            // The current command name, or LSWALKWAY, is passed to the lock check; a refusal ends
            // the command.
            if (Core.DrawingLock.Refuse(Core.ActCommands.Current ?? "LSWALKWAY")) return;

            string unit = Core.ThumbnailService.UnitShortOf(db);
            if (unit == null)
            {
                Say(ed, "this drawing has no unit, and neither does the project — a "
                    + "walkway cannot be laid at true size in an unknown unit. Set the "
                    + "project's unit in Project Info ▸ How It Is Drawn, or its own in "
                    + "Drawings ▸ this drawing ▸ Set Up Once ▸ Unit.");
                return;
            }
            double mmPerU = Core.ThumbnailService.MmPerUnitOf(db);

            // ---------------------------- the kind, and the width — before a click

            var types = WalkwayTypes.ForJob();
            string prof;
            CarParkProfile p = CarParkProfile.Resolve(out prof);
            int ti = 0;
            double wNew = 0;
            PromptPointResult r;
            while (true)
            {
                WalkwayType cur = types[ti % types.Count];
                double nowMm = wNew > 0 ? wNew : cur.WidthOf(p);
                PromptPointOptions o = new PromptPointOptions(
                    "\nWalkway type [" + cur.Name + "] · " + CarParkPlacer.Len(nowMm, mmPerU, unit, true) +
                    " wide · Start point, inside a car park, or [Type/Width]: ");
                o.AppendKeywordsToMessage = false;
                o.Keywords.Add("Type");
                o.Keywords.Add("Width");
                r = ed.GetPoint(o);
                if (r.Status != PromptStatus.Keyword) break;
                if (r.StringResult == "Type") ti = (ti + 1) % types.Count;
                else
                {
                    double mm;
                    if (AskWidth(ed, nowMm, mmPerU, unit, out mm)) wNew = mm;
                }
            }
            // Anything but a point, Esc included, leaves the drawing untouched.
            if (r.Status != PromptStatus.OK) return;   // Esc: nothing changes

            // The click is taken from the UCS into world coordinates before it is scaled to mm.
            Point3d click = r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            var mPt = new LayPt(click.X * mmPerU, click.Y * mmPerU);
            WalkwayType kind = types[ti % types.Count];

            CarParkRecord rec = null;
            CarParkEdits edits = null;
            List<LayPt> frame = null;
            double z = 0; string note = "";
            CarParkIslandBlock.Rounded arcs = null;
            Dictionary<string, string> existing = null;

            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                // The first record whose site polygon holds the click is used. Records with no
                // site, or under three vertices, are passed over.
                foreach (CarParkRecord r2 in CarParkRecord.ReadAll(db, t))
                {
                    if (r2.NoSite || r2.Spec == null || r2.Spec.Site == null
                        || r2.Spec.Site.Count < 3) continue;
                    if (!CarParkGeom.InPoly(mPt, r2.Spec.Site)) continue;
                    rec = r2;
                    break;
                }
                if (rec != null)
                {
                    // An erased or missing frame leaves frame null, which ends the command with a
                    // note.
                    Autodesk.AutoCAD.DatabaseServices.Polyline frm = CarParkRelay.FrameOf(db, t, rec);
                    if (frm != null && !frm.IsErased)
                    {
                        z = frm.Elevation;
                        frame = CarParkPlacer.ReadOutline(frm, mmPerU, out note);
                        arcs = CarParkPlacer.ReadArcs(frm, mmPerU);
                    }
                    // A car park with no stored edits starts from empty edits under its Id.
                    edits = CarParkRelay.ReadEdits(db, t, rec.Id) ?? new CarParkEdits { Id = rec.Id };
                    // A map that cannot be read is treated as none.
                    try { existing = CarParkTypeApply.ReadMap(db, t, rec.Id); }
                    catch { existing = null; }
                }
                t.Commit();
            }

            if (rec == null)
            {
                Say(ed, "that is not inside a car park — click inside one laid with LSCARPARK.");
                return;
            }
            if (frame == null)
            {
                Say(ed, rec.Name + "'s frame " + (note.Length > 0 ? ": " + note
                    : "is no longer in the drawing") + " — lay it again with LSCARPARK.");
                return;
            }
            var p0 = rec.Profile();

            // The work is done on a copy of the record's spec. Zone and strip read failures are
            // noted, and laying goes on without them.
            var spec = rec.Spec.Copy();
            try { CarParkType.ZoneInto(spec, CarParkTypes.ForJob()); } catch (Exception zx) { Core.Fault.Note("the accessible type's side zone was not read", zx); }
            if (arcs != null) spec.SiteArcs = arcs;
            try { CarParkType.StripInto(spec, CarParkTypes.ForJob(), p0); } catch (Exception sx) { Core.Fault.Note("the strips' path inside was not read", sx); }
            // When the frame's outline differs in vertex count, or moves its first vertex by more
            // than 1 mm, it replaces the site. The entry is then moved to the midpoint of its two
            // ends.
            if (frame.Count != spec.Site.Count
                || CarParkGeom.Dist(frame[0], spec.Site[0]) > 1)
            {
                spec.Site = frame;
                CarParkLive.MoveEntry(spec, (spec.EntryA + spec.EntryB) * 0.5);
            }
            // Saved walkways are kept, and each quad or path placeholder that can be read becomes
            // a walkway with the next free name. priorW keeps the count of real ones for the
            // closing note.
            var ch = edits.Choices();
            var all = new List<Walkway>(ch.Walkways);
            int priorW = all.Count;
            foreach (var wk in ch.Walks)
            {
                var pth = CarParkWalkPath.FromQuad(wk);
                if (pth == null) continue;
                var nw = Walkway.FromPlaceholder(pth, 0);
                nw.Name = Walkway.NextName(all);
                all.Add(nw);
            }
            foreach (var pth in ch.WalkPaths)
            {
                if (pth == null || !pth.Ok) continue;
                var nw = Walkway.FromPlaceholder(pth, 0);
                nw.Name = Walkway.NextName(all);
                all.Add(nw);
            }
            // All walkway choices are cleared, so Relay lays the car park bare. Every walkway,
            // placeholders included, is then applied from `all`.
            ch.Walks.Clear();
            ch.WalkPaths.Clear();
            ch.Walkways.Clear();
            var relay = CarParkLive.Relay(spec, p0, rec, ch,
                        new List<string>());
            if (relay.Kept == null)
            {
                Say(ed, "nothing changed — " + rec.Name + " could not be laid again ("
                    + relay.Refusal + ").");
                return;
            }
            CarParkLayout atL = relay.Kept;
            var measured = new List<CarParkWalkPath>();
            foreach (Walkway w in all)
                measured.AddRange(w.EnginePaths(types, p0));
            // This layout, with the existing walkways applied, is the jig's base.
            CarParkLayout layout = measured.Count > 0
                ? CarParkWalkway.ApplyPaths(atL, measured, spec, p0, out int _)
                : atL;

            // A failed reader stays null, and the message notes that the island kind stands in.
            Func<CarParkPiece, WalkwayIsland> reader = null;
            try { reader = WalkwayDraw.IslandReader(CarParkTypes.ForJob(), existing, atL.IslandKind); }
            catch (Exception rdr) { Core.Fault.Note("LSWALKWAY — the islands' types (the island kind stands in)", rdr); }

            // WidthMm stays 0 unless Width was set at the first prompt; the path starts with the
            // click and its open bulge.
            var drag = new Walkway { TypeId = kind.Id,
                WidthMm = wNew, Name = Walkway.NextName(all) };
            drag.Path.Pts.Add(mPt);
            drag.Path.Bulges.Add(0);            // the point in hand
            var j = new WalkwayJig(new CarParkHud(ed), atL, layout,
                                   all, spec, p0, drag, types, reader,
                                   mmPerU, unit, z, rec.Name);
            // Lay runs once before Drag, so WorldDraw has a layout from its first call.
            j.Lay();
            Autodesk.AutoCAD.ApplicationServices.Core.Application
                .PreTranslateMessage += j.OnKey;
            // The finally block unhooks OnKey on every way out, the early return on Esc included.
            try
            {
                for (; ; )
                {
                    PromptResult dr = ed.Drag(j);
                    if (dr.Status == PromptStatus.Keyword)
                    {
                        switch (dr.StringResult)
                        {
                            case "Arc": j.ArcMode = true; break;
                            case "Line": j.ArcMode = false; break;
                            case "Width":
                                double mm;
                                if (AskWidth(ed, j.Width, mmPerU, unit, out mm)) drag.WidthMm = mm;
                                break;
                            case "Undo": j.Undo(); break;
                            // Close needs three points. It zeroes the closing bulge and then ends
                            // the loop, just as Enter does.
                            case "Close":
                                if (drag.Path.Pts.Count >= 3) { drag.Path.Closed = true; drag.Path.Bulges[drag.Path.Bulges.Count - 1] = 0; }
                                break;
                        }
                        if (drag.Path.Closed) break;
                        j.Lay();
                        continue;
                    }
                    // Every keyword except Close lays again and prompts anew; Enter ends with the
                    // points taken so far.
                    if (dr.Status == PromptStatus.None) break;   // Enter: done
                    if (dr.Status != PromptStatus.OK)
                    {
                        Say(ed, "nothing changed.");
                        return;
                    }
                    // A click commits the point, then lays again from the longer path.
                    j.Take(); j.Lay();
                }
            }
            finally
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .PreTranslateMessage -= j.OnKey;
            }
            // An unusable walkway, such as a single point, saves nothing.
            if (!drag.Laid(types, p0).Ok)
            {
                Say(ed, "nothing changed — click where the walkway starts and at least one point further on.");
                return;
            }

            // The plan is built again outside the jig from the committed path, with all walkways
            // applied.
            var cand = new List<CarParkWalkPath>(measured);
            cand.AddRange(drag.EnginePaths(types, p0));
            var ground = WalkwayDraw.Ground(
                CarParkWalkway.ApplyPaths(atL, cand, spec, p0, out int _),
                spec.Site, spec.Door, new List<Walkway>(all) { drag },
                types, p0, reader, drag);
            Func<double, string> len = v => CarParkPlacer.Len(v, mmPerU, unit, true);
            var plan = WalkwayPlan.Make(drag, drag.TypeIn(types),
                drag.Width(types, p0), p0, ground,
                WalkwayCrossings.Planner, len, 100);

            // The walkway is snapshotted; the edit delegate adds a fresh copy of that snapshot
            // each time it runs.
            Walkway keep = drag.Copy();
            var change = new CarParkChange
            {
                Edits = delegate (CarParkEdits e) { e.Walkways.Add(keep.Copy()); }
            };

            var said = new List<string>();
            CarParkRelayed done = null;
            // Replace runs inside a document transaction; ended reports whether that run finished.
            bool ended = Core.CommandBridge.RunInDocument(delegate (Document d, Transaction tr)
            {
                done = CarParkRelay.Replace(d.Database, tr,
                            rec.Id, change, said);
            });
            // Bays taken come from the saved result measured against the base layout, and fall
            // back to the jig's figure when the save did not succeed.
            int baysMade = done != null && done.Ok
                ? Math.Max(0, layout.C.All - done.Result.Kept.C.All) : j.BaysOut;
            string after = "· " + drag.Name + " laid: " + plan.CostLine(baysMade, len)
                + " · one Ctrl+Z";
            CarParkRelay.Report(ed, done, said, after, mmPerU, unit);
            foreach (string nm in CarParkRelay.LastWalkNotes) Say(ed, nm);
            // The further notes and the mirror step only follow a successful save.
            if (!ended || done == null || !done.Ok) return;
            // Each distinct kind-and-beside pair is listed once.
            if (plan.Cuts.Count > 0)
                Say(ed, "the kerb cuts: " + string.Join(" · ",
                    plan.Cuts.Select(c => Core.Access.KerbCutKinds.Word(c.Kind)
                        + " (" + c.Beside + ")").Distinct()));
            if (WalkwayCrossings.Placeholder && plan.Crossings.Count > 0)
                Say(ed, "the crossings are drawn as a painted placeholder until the "
                    + "crossing tool is in (every kind: Zebra, Painted Lines, "
                    + "Raised Table, Flush).");
            // Counts only placeholders turned into walkways in this run, worded for one or many.
            if (all.Count > priorW)
                Say(ed, (all.Count - priorW) + " walkway placeholder"
                    + (all.Count - priorW == 1 ? " is" : "s are") + " now "
                    + (all.Count - priorW == 1 ? "a walkway" : "walkways")
                    + ", the same line and width.");
            var keptLayout = done.Result.Kept;
            if (keptLayout.AccPlaced < keptLayout.AccNeed)
                Say(ed, "Accessible: " + keptLayout.AccPlaced + " laid of the "
                    + keptLayout.AccNeed + " the profile asks — the walkway took "
                    + "their room.");
            CarParkRelay.Mirror(doc, rec.Id, done.Result);
        }

        /// <summary>
        /// Reads a distance in drawing units and converts it to mm: 1.8 with _mmPerU 1000 gives
        /// 1800. Enter or Esc returns false and keeps the width, and a result of 1 mm or less is
        /// also refused.
        /// </summary>
        static bool AskWidth(Editor ed, double nowMm, double mmPerU, string unit, out double mm)
        {
            mm = 0;
            PromptDistanceOptions o = new PromptDistanceOptions(
                "\nThe path's width, in " + unit + " <" + CarParkPlacer.Len(nowMm, mmPerU, unit, true) + ">: ");
            o.AllowNone = true; o.AllowNegative = false; o.AllowZero = false;
            PromptDoubleResult r = ed.GetDistance(o);
            if (r.Status != PromptStatus.OK) return false;
            mm = r.Value * mmPerU;
            return mm > 1;
        }

        /// <summary>
        /// Messages carry the brand prefix and command name; a failure to write is dropped.
        /// </summary>
        static void Say(Editor ed, string s)
        {
            try { ed.WriteMessage("\n" + Core.Brand.LinePrefix + " LSWALKWAY › " + s); }
            catch { }
        }

        /// <summary>
        /// Two ints laid out as the Win32 POINT that GetCursorPos fills.
        /// </summary>
        struct POINT
        {
            public int X;
            public int Y;
        }
    }
}
