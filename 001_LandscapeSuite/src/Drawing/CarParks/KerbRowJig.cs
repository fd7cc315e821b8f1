/*
 * Lays a row of bays, or a lay-by, along a kerb curve that is already drawn. Typed reads the
 * picked curve through ReadKerb into a list of points in model millimetres. It then asks for the
 * side and the start point and runs this jig. Each new pointer position goes through Sampler to
 * Lay, which asks KerbRow for a fresh plan, and WorldDraw previews that plan. On acceptance one
 * document transaction draws the plan and writes a record, then messages are printed and a project
 * mirror row is upserted. Drawing units times mmPerU gives millimetres, and k = 1/mmPerU converts
 * back.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace LandscapeSuite.Drawing.CarParks
{
    // ROWS AND STOP BAYS
    //
    // Pick the kerb line, pick where the run starts and ends, and the model
    // does the geometry, WITH A NUMBERED REASON FOR EVERY BAY IT LEAVES OUT.
    // Bays go on the line as it is drawn.

    /// <summary>Follow the kerb, see the run as it grows, get the count and how
    /// many bays are not drawn before a key is pressed.</summary>
    public sealed class KerbRowJig : DrawJig
    {
        readonly List<LayPt> _kerb;
        /// <summary>
        /// Cumulative distances along _kerb, computed once here so every Project and Slice call
        /// during the drag reuses them.
        /// </summary>
        readonly double[] _cum;
        /// <summary>
        /// Start of the run as a distance along the kerb in mm, fixed before the drag begins.
        /// </summary>
        readonly double _s0;
        /// <summary>
        /// Millimetres per drawing unit: cursor points are multiplied by it, and preview geometry
        /// is scaled by its inverse.
        /// </summary>
        readonly double _mmPerU;
        /// <summary>
        /// Elevation taken from the kerb's start point; every preview point and polyline is drawn
        /// at it.
        /// </summary>
        readonly double _z;
        readonly CarParkProfile _p;
        /// <summary>
        /// Passed only to KerbRow.Row, so it has no effect while Layby is true.
        /// </summary>
        readonly int _every;
        readonly string _unit;
        readonly CarParkHud _hud;
        /// <summary>
        /// Only its sign is read here (positive shows "left"); the Side keyword in Typed negates
        /// it.
        /// </summary>
        public int Side;
        public bool Layby;
        public KerbRowPlan Plan;
        /// <summary>
        /// End of the run in mm along the kerb; it equals _s0 until the first sample, so the run
        /// starts empty.
        /// </summary>
        public double S1;
        Point3d _cursor;
        /// <summary>
        /// Stays false until the first pointer sample; until then WorldDraw draws nothing and Typed
        /// does not call Lay.
        /// </summary>
        bool _has;

        KerbRowJig(Editor ed, List<LayPt> kerb, double s0, int side, bool layby,
                   CarParkProfile p, int every, double mmPerU, string unit, double z)
        {
            _kerb = kerb;
            _cum = KerbRow.Cum(kerb);
            _s0 = s0;
            Side = side;
            Layby = layby;
            _p = p;
            _every = every;
            _mmPerU = mmPerU;
            _unit = unit;
            _z = z;
            _hud = new CarParkHud(ed);
            S1 = s0;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var opt = new JigPromptPointOptions("\nFollow the kerb and click where the "
                                                + (Layby ? "lay-by" : "row") + " ends [Side/Kind]: ");
            opt.Keywords.Add("Side");
            opt.Keywords.Add("Kind");
            opt.AppendKeywordsToMessage = false;
            opt.UserInputControls = UserInputControls.Accept3dCoordinates
                                  | UserInputControls.GovernedByOrthoMode;
            var r = prompts.AcquirePoint(opt);
            // A keyword ends the drag with Keyword status, and the loop in Typed handles Side and
            // Kind.
            if (r.Status == PromptStatus.Keyword) return SamplerStatus.OK;
            if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // An unchanged point returns NoChange, so the plan is not rebuilt and the preview is
            // not redrawn.
            if (_has && r.Value.IsEqualTo(_cursor)) return SamplerStatus.NoChange;
            _cursor = r.Value;
            _has = true;
            _hud.Refresh();
            Lay();
            return SamplerStatus.OK;
        }

        /// <summary>Put the run's end where the pointer stands.</summary>
        public void Lay()
        {
            // The cursor is converted to mm and projected onto the kerb; the result is its
            // distance along the run, and the segment and offset outputs are dropped.
            S1 = KerbRow.Project(_kerb, _cum,
                new LayPt(_cursor.X * _mmPerU, _cursor.Y * _mmPerU), out _, out _);
            // _s0 and S1 are passed in pick order, not sorted, so S1 may lie before _s0.
            Plan = Layby
                ? KerbRow.Layby(_kerb, _s0, S1, Side, _p)
                : KerbRow.Row(_kerb, _s0, S1, Side, _p, _every);
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            // Returning true with nothing drawn keeps the drag going before the first sample or
            // before any plan exists.
            if (!_has || Plan == null) return true;
            try
            {
                double k = 1.0 / _mmPerU;
                // The incoming colour is saved and put back after the coloured parts, before the
                // heads-up text is drawn.
                short col = draw.SubEntityTraits.Color;
                draw.SubEntityTraits.Color = 2;
                if (Plan.Run != null && Plan.Run.Pts.Count >= 2)
                    Arcs(draw, Plan.Run, k);                        // the run's centreline, sweeping its own bends
                else
                    Line(draw, KerbRow.Slice(_kerb, _cum, Math.Min(_s0, S1), Math.Max(_s0, S1)), k, false);
                foreach (var pc in Plan.Pieces)
                {
                    // AutoCAD colour index 3 (green) for islands and 4 (cyan) for every other
                    // piece.
                    draw.SubEntityTraits.Color = (short)(pc.Role == "island" ? 3 : 4);
                    if (pc.Open)
                    {
                        // Open pieces draw three sides of the quad: a "par" piece leaves out edge
                        // Q[2]–Q[3], and any other role leaves out edge Q[0]–Q[1].
                        Line(draw, pc.Role == "par"
                            ? new List<LayPt> { pc.Q[3], pc.Q[0], pc.Q[1], pc.Q[2] }
                            : new List<LayPt> { pc.Q[0], pc.Q[3], pc.Q[2], pc.Q[1] },
                            k, false);
                    }
                    else
                        Line(draw, pc.Q, k, true);
                }

                // the worked lay-by's new kerb
                if (Plan.CutKerbArcs != null)
                {
                    // The rounded cut kerb takes precedence; the straight CutKerb points are drawn
                    // only when no arcs exist.
                    draw.SubEntityTraits.Color = 6;
                    Arcs(draw, Plan.CutKerbArcs, k);
                }
                else if (Plan.CutKerb != null)
                {
                    draw.SubEntityTraits.Color = 6;
                    Line(draw, Plan.CutKerb, k, false);
                }
                draw.SubEntityTraits.Color = 1;
                foreach (var sk in Plan.Skips)
                {
                    // Each skipped bay gets a 400 mm ring, scaled by k into drawing units.
                    var c = new Point3d(sk.At.X * k, sk.At.Y * k, _z);     // ring where the bay would not fit
                    draw.Geometry.Circle(c, 400 * k, Vector3d.ZAxis);
                }
                draw.SubEntityTraits.Color = col;

                string head = (Layby ? "Lay-by" : "Kerb Row") + " | "
                            + (Side > 0 ? "left" : "right") + " of the kerb's direction";
                var lines = new List<string>();
                // "short" is the one reason that replaces the count line with the needed length.
                if (Plan.Why == "short")
                    lines.Add("too short: " + (Layby ? "a lay-by" : "a bay") + " needs "
                              + CarParkPlacer.Len(Plan.NeedMm, _mmPerU, _unit, true) + " of kerb");
                else
                {
                    string body = Plan.Bays + " bay" + (Plan.Bays == 1 ? "" : "s");
                    if (Plan.Islands > 0) body += " | " + Plan.Islands + " island" + (Plan.Islands == 1 ? "" : "s");
                    lines.Add(body + " | " + CarParkPlacer.Len(Plan.LengthMm, _mmPerU, _unit, true) + " along the kerb");
                    if (Plan.Skips.Count > 0)
                        lines.Add(Plan.Skips.Count + " not drawn on the bend (named when laid)");
                    if (Layby)
                        lines.Add("kerb cut back " + CarParkPlacer.Len(KerbRow.LaybyDepth(_p), _mmPerU, _unit, true)
                                  + ", " + CarParkPlacer.Len(KerbRow.LaybyTaper(_p), _mmPerU, _unit, true)
                                  + " tapers | the new kerb is Street Work");
                }

                // The final flag is true whenever any bay was skipped or the plan carries a
                // reason.
                _hud.Draw(draw, _cursor, head, lines,
                    "Click: ends here | S: other side | K: " + (Layby ? "row behind the kerb" : "lay-by")
                    + " | Esc: nothing laid",
                    Plan.Skips.Count > 0 || Plan.Why != "");
            }
            catch { /* geometry runs on every redraw */ }
            return true;
        }

        // A drawable built from the run's own fillets, held only for the
        // length of the call.
        void Arcs(WorldDraw draw, CarParkIslandBlock.Rounded r, double k)
        {
            // The temporary polyline is disposed once it has been drawn.
            using (var pl = KerbRowDraw.PlArcs(r, k))
            {
                pl.Elevation = _z;
                draw.Geometry.Draw(pl);
            }
        }

        void Line(WorldDraw draw, IList<LayPt> pts, double k, bool closed)
        {
            var c = new Point3dCollection();
            foreach (var p in pts)
                c.Add(new Point3d(p.X * k, p.Y * k, _z));
            // Closing repeats the first point, so a four-corner quad becomes five points and the
            // outline closes.
            if (closed && pts.Count > 0) c.Add(new Point3d(pts[0].X * k, pts[0].Y * k, _z));
            // Fewer than two points draws nothing.
            if (c.Count >= 2) draw.Geometry.Polyline(c, Vector3d.ZAxis, IntPtr.Zero);
        }

        // ---- the typed path --------------------------------------

        /// <summary>LSCARPARKROW: place a kerb-row or a lay-by on a line
        /// already drawn — as one Ctrl+Z entry, a record on the drawing and a
        /// mirror row for the project.</summary>
        public static void Typed()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            // Refuse returns true when the command must not run on this drawing.
            if (DrawingLock.Refuse("LSCARPARKROW")) return;
            // A null unit stops the command, because the mm conversion would have no basis.
            string unit = ThumbnailService.UnitShortOf(db);
            if (unit == null)
            {
                Say(ed, "this drawing has no unit, and neither does the project — a row cannot be laid at"
                      + " true size in an unknown unit. Set the project's unit in Project Info ▸ How It Is"
                      + " Drawn, or its own in Drawings ▸ this drawing ▸ Set Up Once ▸ Unit.");
                return;
            }
            double mmPerU = ThumbnailService.MmPerUnitOf(db);
            // hint is true only when the kerb was picked at the prompt, not taken from a
            // preselection.
            var kerbId = PickKerb(ed, out var picked, out bool hint);
            if (kerbId.IsNull) return;
            List<LayPt> run; string why; double[] cum; int start;
            double z;
            bool closed;
            // A read-only transaction, used just to sample the curve.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                run = ReadKerb(tr.GetObject(kerbId, OpenMode.ForRead) as Curve,
                               mmPerU, out z, out closed, out why);
                tr.Commit();
            }
            if (run == null) { Say(ed, why); return; }
            cum = KerbRow.Cum(run);
            // The default side value when there is no usable pick point.
            start = 1;
            if (hint)
            {
                // A pick off the line itself gives the default side for the bays.
                KerbRow.Project(run, cum, new LayPt(picked.X * mmPerU, picked.Y * mmPerU), out var seg, out var off);
                // When the pick lies more than 1e-6 mm off the line, the segment index returned by
                // Project replaces the default.
                if (off > 1e-6) start = seg;
            }

            var so = new PromptKeywordOptions(
                "\nBays on which side of the kerb? [This side/Other side] <This side>: ");
            so.AppendKeywordsToMessage = false;
            so.AllowNone = true;
            so.Keywords.Add("This", "This", "This side");
            so.Keywords.Add("Other", "Other", "Other side");
            so.Keywords.Default = "This";
            var sr = ed.GetKeywords(so);
            // Enter (None) is accepted and keeps the default, "This".
            if (sr.Status != PromptStatus.OK && sr.Status != PromptStatus.None) return;
            // "Other" negates the value; any other answer keeps it as it is.
            int side = sr.Status == PromptStatus.OK && sr.StringResult == "Other" ? -start : start;

            bool layby = false;
            PromptPointResult pr;
            // Each Kind keyword toggles between row and lay-by and asks again; any other status
            // leaves the loop.
            while (true)
            {
                var po = new PromptPointOptions("\nClick where the " + (layby ? "lay-by" : "row")
                                                + " starts on the kerb [Kind] <" + (layby ? "Lay-by" : "Row behind the kerb") + ">: ");
                po.Keywords.Add("Kind");
                pr = ed.GetPoint(po);
                if (pr.Status != PromptStatus.Keyword) break;
                layby = !layby;
            }
            if (pr.Status != PromptStatus.OK) return;
            // The point arrives in UCS and is moved to world coordinates to match the kerb
            // samples.
            var pw = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // The start pick is projected to its distance along the kerb, the same way Lay
            // projects the end.
            double s0 = KerbRow.Project(run, cum, new LayPt(pw.X * mmPerU, pw.Y * mmPerU), out _, out _);
            var profile = CarParkProfile.Resolve(out string src);

            // The jig's S1 starts equal to s0, so a plan exists only after the pointer moves.
            var jig = new KerbRowJig(ed, run, s0, side, layby, profile, profile.IslandEvery, mmPerU, unit, z);
            PromptResult res;
            // Side and Kind during the drag flip the side and the kind; the
            // run is laid again at the same pointer.
            while (true)
            {
                res = ed.Drag(jig);
                if (res.Status != PromptStatus.Keyword) break;
                if (res.StringResult == "Side") jig.Side = -jig.Side;
                else jig.Layby = !jig.Layby;
                // Re-laying at the same pointer shows the flipped side or kind at once; before any
                // sample there is nothing to re-lay.
                if (jig._has) jig.Lay();
            }
            if (res.Status != PromptStatus.OK) { Say(ed, "nothing laid."); return; }
            var plan = jig.Plan;
            // Nothing is drawn when there is no plan, when the plan is "short", or when zero bays
            // fit.
            if (plan == null || plan.Why == "short" || plan.Bays == 0)
            {
                Say(ed, "nothing laid — " + (plan?.Why == "short"
                    ? (jig.Layby ? "a lay-by needs " : "a bay needs ") + CarParkPlacer.Len(plan.NeedMm, mmPerU, unit, true)
                      + " of kerb; this run is " + CarParkPlacer.Len(plan.LengthMm, mmPerU, unit, true) + "."
                    : "no bay fits along this run."));
                return;
            }

            // ---- the lay: one Ctrl+Z entry, everything inside ------
            string id = Guid.NewGuid().ToString();
            string name = "", jobId = "", kerbNote = "";
            // If the project id cannot be read, the row is laid with an empty project id.
            try { jobId = Db.CurrentProjectId(); } catch { jobId = ""; }
            // Sorted ends in mm; they are divided by mmPerU so CutOld works in drawing units.
            double a = Math.Min(s0, jig.S1), b = Math.Max(s0, jig.S1);
            // Everything in the delegate shares one transaction, hence one Ctrl+Z; a false result
            // returns before any message.
            if (!CommandBridge.RunInDocument(delegate (Document d, Transaction tr)
            {
                var db2 = d.Database;
                var cv = (Curve)tr.GetObject(kerbId, OpenMode.ForRead);
                name = CarParkRecord.NextName(db2, tr);
                // The new objects go into the same owner space as the kerb.
                var ids = KerbRowDraw.Draw(db2, tr, cv.OwnerId, plan, mmPerU, z, id, jobId);
                if (plan.Layby)
                    kerbNote = KerbRowDraw.CutOld(tr, cv, a / mmPerU, b / mmPerU, closed);
                var rec = new CarParkRecord
                {
                    Id = id, Name = name, ProjectId = jobId ?? "",
                    ProfileId = profile.Id, ProfileName = profile.Name, ProfileJson = profile.ToJson(),
                    Layout = plan.Layby ? "Lay-by" : "Kerb Row",
                    Way = plan.Layby ? plan.Par + " parallel bays in a lay-by"
                                     : "a row behind the kerb, fanned on its bends",
                    Std = plan.Std, Par = plan.Par, Islands = plan.Islands,
                    Skipped = plan.Skips.Count, LineMm = plan.LineMm, MmPerUnit = mmPerU,
                    LaidUtc = Iso.Second(DateTime.UtcNow)
                };
                // Handles of every drawn object are stored in the record.
                foreach (var t in ids) rec.Handles.Add(t.Handle.ToString());
                CarParkRecord.Write(db2, tr, rec);
            }))
                return;
            // Said only now, once the lay took.
            string tail = " · Code Profile " + profile.Name + (string.IsNullOrEmpty(src) ? "" : " (" + src + ")") + " · one Ctrl+Z.";
            // The bay size comes from bay_l_par for a lay-by and from BayL for a row, with BayW as
            // the width in both.
            string what = name + " · " + (plan.Layby ? "Lay-by" : "Kerb Row") + " · " + plan.Bays
                + " bay" + (plan.Bays == 1 ? "" : "s")
                + (plan.Layby
                    ? " (Parallel, " + CarParkPlacer.Len(profile.BayW, mmPerU, unit, false) + " × "
                          + CarParkPlacer.Len(profile["bay_l_par"], mmPerU, unit, true) + ")"
                    : " (" + CarParkPlacer.Len(profile.BayW, mmPerU, unit, false) + " × "
                          + CarParkPlacer.Len(profile.BayL, mmPerU, unit, true) + ")")
                + (plan.Islands > 0 ? " · " + plan.Islands + " island" + (plan.Islands == 1 ? "" : "s") : "")
                + " · " + CarParkPlacer.Len(plan.LengthMm, mmPerU, unit, true) + " of kerb"
                + " · line paint " + CarParkPlacer.Len(plan.LineMm, mmPerU, unit, true);
            Say(ed, what + tail);
            // One line per skipped bay gives its number, the room left at the inside of the bend,
            // and the least length needed.
            foreach (var sk in plan.Skips)
                Say(ed, "Bay " + sk.BayNo + " not drawn: " + CarParkPlacer.Len(sk.InsideMm, mmPerU, unit, true)
                      + " at the inside of the bend (" + CarParkPlacer.Len(plan.Layby ? profile["bay_l_par"] : profile.BayW, mmPerU, unit, true)
                      + " is the least, the bay may open no wider than the profile allows)"
                      + (plan.Layby ? " — its room stays the lay-by's." : " — its room is an island."));
            if (plan.Layby)
            {
                Say(ed, "The lay-by's new kerb (" + CarParkPlacer.Len(plan.CutKerbMm, mmPerU, unit, true)
                      + ", cut back " + CarParkPlacer.Len(KerbRow.LaybyDepth(profile), mmPerU, unit, true)
                      + " with " + CarParkPlacer.Len(KerbRow.LaybyTaper(profile), mmPerU, unit, true)
                      + " tapers) and its recess are Street Work: drawn on layer L-STREET-KERB.");
                if (kerbNote.Length > 0)
                {
                    Say(ed, kerbNote);
                }
            }

            // ---- the mirror in the project ---------------------------
            try
            {
                // The mirror is written only for a saved drawing inside a project; a failure is
                // only noted, because the drawing already holds the record.
                if (doc.IsNamedDrawing && Db.CurrentProjectId().Length > 0)
                    Db.CarParkMirrorUpsert(new Db.CarParkMirrorRow
                    {
                        Id = id, Name = name, DrawingPath = DrawingOf.Path(db),
                        ProfileId = profile.Id,
                        Layout = plan.Layby ? "Lay-by" : "Kerb Row",
                        Bays = plan.Std, Par = plan.Par, Islands = plan.Islands, LineMm = plan.LineMm,
                        Stops = CarParkRelay.StopRows(doc, id)
                    });
            }
            catch (Exception ex) { Fault.Note("KerbRowJig — the project's mirror of the row was not written (the drawing has it)", ex); }
        }

        // ---- picking / reading the kerb -------------------------

        static ObjectId PickKerb(Editor ed, out Point3d picked, out bool known)
        {
            picked = Point3d.Origin;
            known = false;
            var pre = ed.SelectImplied();
            // Only a preselection of exactly one object is used, and it is cleared whether or not
            // it is a curve.
            if (pre.Status == PromptStatus.OK && pre.Value != null && pre.Value.Count == 1)
            {
                var id = pre.Value.GetObjectIds()[0];
                ed.SetImpliedSelection(Array.Empty<ObjectId>());           // consumed -- later prompts pick fresh
                // A preselected curve is returned without a pick point, so known stays false and
                // no side hint is made.
                if (id.ObjectClass.IsDerivedFrom(Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Curve))))
                    return id;
            }
            var peo = new PromptEntityOptions("\nSelect the kerb (a polyline, line or arc), on the side the bays go: ");
            peo.SetRejectMessage("\nThat is not a line — the kerb is a polyline, line, arc or spline.");
            // The prompt filters to these four classes, including subclasses is off.
            peo.AddAllowedClass(typeof(Polyline), false);
            peo.AddAllowedClass(typeof(Line), false);
            peo.AddAllowedClass(typeof(Arc), false);
            peo.AddAllowedClass(typeof(Spline), false);
            var per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return ObjectId.Null;
            // The pick point is converted from UCS to world coordinates, for the side hint in
            // Typed.
            picked = per.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem);
            known = true;
            return per.ObjectId;
        }

        /// <summary>The kerb as a straight-vertexed run in model mm, sampled
        /// along the curve so a kerb on an arc or spline is followed too.</summary>
        static List<LayPt> ReadKerb(Curve cv, double mmPerU, out double z, out bool closed, out string why)
        {
            why = "";
            z = 0;
            closed = false;
            if (cv == null) { why = "the kerb is not a line."; return null; }
            try
            {
                var pl = cv as Polyline;
                if (pl != null)
                {
                    var v = pl.Normal;
                    // Only polylines are checked: the normal must point along ±Z, or the kerb is
                    // refused.
                    if (Math.Abs(Math.Abs(v.Z) - 1) > 1e-6) { why = "the kerb is not flat in the World plane — draw it in plan."; return null; }
                }
                closed = cv.Closed;
                // Length in drawing units, measured up to the end parameter.
                double len = cv.GetDistanceAtParameter(cv.EndParam);
                // A kerb under 500 mm is refused; with mmPerU = 1000, that means under 0.5 units.
                if (len * mmPerU < 500) { why = "the kerb is shorter than 0.5 m."; return null; }
                z = cv.StartPoint.Z;
                var dists = new List<double>();
                // 250 mm on the line, or finer steps than that on a long kerb.
                double step = Math.Max(250 / mmPerU, len / 4000);
                for (double d = 0; d < len; d += step) dists.Add(d);
                // The exact end is always added, because the loop stops short of len.
                dists.Add(len);
                // Polyline vertices are added so corners fall exactly on sample points; Math.Min
                // keeps the parameter within EndParam.
                if (pl != null)
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                        dists.Add(cv.GetDistanceAtParameter(Math.Min(i, cv.EndParam)));

                // Sorting merges the vertex distances into the regular steps.
                dists.Sort();
                var run = new List<LayPt>();
                double last = -1;
                foreach (double d in dists)
                {
                    // Distances within 1e-9 of the previous one are dropped, so a vertex landing
                    // on a step makes one point, not two.
                    if (d - last < 1e-9 && run.Count > 0) continue;
                    last = d;
                    // Clamped to len so rounding cannot ask for a point past the curve's end.
                    var p = cv.GetPointAtDist(Math.Min(d, len));
                    run.Add(new LayPt(p.X * mmPerU, p.Y * mmPerU));
                }
                return run.Count >= 2 ? run : null;
            }
            catch (Exception ex)
            {
                Fault.Note("KerbRowJig.ReadKerb", ex);
                why = "the kerb could not be read as a line.";
                return null;
            }
        }

        static void Say(Editor ed, string s)
        {
            // Write failures are ignored, for example when no editor is available.
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " LSCARPARKROW › " + s); } catch { /* no editor */ }
        }
    }
}
