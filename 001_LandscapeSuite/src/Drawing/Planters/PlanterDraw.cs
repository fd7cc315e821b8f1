using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.SetOut;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing.Planters
{
    /// <summary>
    /// Lay a Planter. A planter is a raised bed: walls, an optional coping, and soil. The soil is
    /// the BED in the drawing — a plain closed outline of the planter's inside, on the planting
    /// layer, planted with the ordinary tools. The walls are the planter's own block, and the
    /// bill lines of the card are kept in its words.
    /// <para>Three ways: a POINT places a standard shape at an angle, turned with [Turn]; a
    /// LINE lays a trough of the card's width along a picked or drawn line; an OUTLINE fits a
    /// closed outline or a picked circle as it stands.</para>
    /// <para>Every planter of a type still in the drawing can be drawn again from its card —
    /// walls, bed and words — and the plants standing inside a planter are read back.</para>
    /// </summary>
    public static class PlanterDraw
    {
        public const string App = "LS_PLNT";
        public const string BedApp = "LS_PLNTBED"; // a bed's back to its planter
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>The tab's values: the way, the sides and the fixed angle.</summary>
        public static readonly PlanterTabValues Tab = new PlanterTabValues();

        /// <summary>What the next run should draw, filled by Start: the item, the variant key,
        /// and the way. The run consumes it.</summary>
        public static Armed Next;

        public sealed class Armed
        {
            public string ItemId = "", VariantKey = "", Way = "";
        }

        /// <summary>
        /// One planter's geometry: where it stands, its angle, the points it was laid on, the
        /// radius of a round outline, and the way and side it was laid in. It is kept in the
        /// planter's words so the planter can be laid again.
        /// </summary>
        public sealed class Geometry
        {
            public LayPt At;
            public double AngRad;
            public List<LayPt> Pts;
            public double Round;
            public string Way = "point", Sits = "inside";
        }

        /// <summary>One planter of this type, read back: its words, its geometry, the plants
        /// standing in it, and the trees among them other than its centre tree.</summary>
        public sealed class Placed
        {
            public ObjectId Id;
            public string Handle = "", ItemId = "", Key = "", TreeHandle = "";
            public Geometry Geo;
            public System.Collections.Generic.List<PlantInside> Inside = new System.Collections.Generic.List<PlantInside>();
            public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, PlantInside>> Trees =
                new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, PlantInside>>();
        }

        public static void Start(string itemId, string variantKey, string way)
        {
            Next = new Armed { ItemId = itemId ?? "", VariantKey = variantKey ?? "", Way = way ?? "" };
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            QueuedCommand.Mark();
            // The two ^C characters end any command in progress before LSPLANTER starts. The final
            // true echoes the command line; the other answers from the tab pass false there.
            doc.SendStringToExecute("\x03\x03_.LSPLANTER ", true, false, true);
        }

        private static void Say(Editor ed, string s)
        {
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " " + s + "\n"); } catch { }
        }

        private static double MmPerU(Database db)
        {
            double mm = 1;
            try { mm = ThumbnailService.MmPerUnitOf(db); }
            catch { mm = 1; }
            return mm > 0 ? mm : 1;
        }

        // ══════════════════════════════════════════════════════════════════════
        // THE COMMAND — LSPLANTER draws what Start armed. The way is chosen on the tab, and
        // the tab's presses are handed to the prompt as typed keys.
        // ══════════════════════════════════════════════════════════════════════

        private static LayingTabHost _shown;
        private static Armed _armed;
        private static BlockDef _def;
        private static PlanterCard _card;

        /// <summary>Runs the armed draw: reads the card, shows the tab and draws.</summary>
        public static void Typed()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            Armed a = Next;
            // Next is cleared before anything is checked, so each Start arms exactly one run. A
            // second LSPLANTER typed by hand finds nothing armed and only prints the hint.
            Next = null;
            if (a == null || string.IsNullOrEmpty(a.ItemId) || string.IsNullOrEmpty(a.VariantKey))
            {
                Say(ed, "LSPLANTER: pick a planter type in Project Items ▸ Site Elements ▸ Planters, then Click a Point, Draw the Outline or Along a Path.");
                return;
            }
            BlockDef def = Db.BlockJobFirst(a.ItemId);
            if (def == null) { Say(ed, "LSPLANTER: that planter is not on the project."); return; }

            string vid;
            var vals = Db.VariantValsOf(a.ItemId, a.VariantKey, out vid);
            PlanterCard card = Read(a.VariantKey, vals, null);

            // The armed way wins; without one a drawn shape takes an outline and any other a
            // point.
            string way = !string.IsNullOrEmpty(a.Way) ? a.Way
                       : (card.Shape == "drawn" ? "outline" : "point");
            // An armed "point" is overridden for a drawn shape. An armed "line" is kept as it
            // stands.
            if (way == "point" && card.Shape == "drawn") way = "outline"; // a drawn outline knows no other way
            Tab.Way = way;

            ShowTab(def, a, card);
            try
            {
                DrawOn(doc, ed, a, def, vid, card, way);
            }
            finally
            {
                LayingRibbon.Hide();
                _shown = null;
            }
        }

        /// <summary>Shows the laying tab for this card.</summary>
        private static void ShowTab(BlockDef def, Armed a, PlanterCard card)
        {
            try
            {
                _armed = a;
                _def = def;
                _card = card;
                _shown = new LayingTabHost {
                    TabId = "LS_PLANTER_TAB", Title = "Placing · Planter", KeyTip = "PN",
                    ActKey = "PnFinish", CancelKey = "PnCancel", Press = Pressed };
                Fill();
                LayingRibbon.ShowNow(_shown);
            }
            catch (Exception ex) { Fault.Note("PlanterDraw — the tab did not show", ex); }
        }

        private static void Fill()
        {
            if (_shown == null || _card == null || _def == null) return;
            string how = SiteVals.Word(PlanterVals.Shapes, PlanterVals.ShapeWords, _card.Shape);
            string dims = SiteVals.Word(PlanterVals.Builds, PlanterVals.BuildWords, _card.BuiltOf) + " · "
                          + MadeUnits.Words(_card.T) + " · " + MadeUnits.Words(_card.H) + " high";
            string vk = null;
            try { vk = VariantCode.Of(_def, _armed.VariantKey); } catch { vk = null; }
            _shown.Panels = PlanterTab.Panels(_def.Name, (string.IsNullOrEmpty(vk) ? "" : vk + " · ") + "Planters",
                how, _card.Shape == "round", dims, Tab, 0, null);
        }

        private static void Pressed(string act, double? number, double step)
        {
            try
            {
                int w = Array.IndexOf(PlanterTab.WayActs, act);
                if (w >= 0)
                {   // another way: the draw starts again in it
                    string way = PlanterTab.WayValues[w];
                    // Start queues a fresh LSPLANTER with the new way. Its leading ^C cancels the
                    // prompt now open, so the current draw ends and the new one takes over.
                    if (way != Tab.Way && _armed != null) Start(_armed.ItemId, _armed.VariantKey, way);
                    return;
                }
                int s = Array.IndexOf(PlanterTab.SideActs, act);
                if (s >= 0)
                {
                    // The same side button sets LineSide for a line and OutlineSide for any other
                    // way, so each way keeps its own side.
                    if (Tab.Way == "line") Tab.LineSide = s; else Tab.OutlineSide = s;
                }
                else if (act == "PnDeg")
                {
                    if (number.HasValue) Tab.FixedDeg = number.Value;
                    else if (step != 0) Tab.FixedDeg = ((Tab.FixedDeg + step) % 360 + 360) % 360;
                }
                else if (act == PlanterTab.PickActs[1]) // [Draw] — the prompt's own keyword
                {
                    // This is typed into the open prompt as the Draw keyword, so PickOrDraw
                    // switches to point-by-point drawing.
                    Answer("_Draw ");
                }
                else if (act == "PnFinish" || act == "PnCancel")
                {   // finish or cancel ends the prompt
                    // Finish sends Enter, so the Draw loop returns None and the points drawn so far
                    // are kept. Cancel sends ^C^C, which returns Cancel and drops them.
                    Answer(act == "PnFinish" ? "\n" : "\x03\x03");
                }
                else if (act == "PnProps" && _def != null && _armed != null)
                { // the type's card
                    try { TypePropertiesWindow.Open(null, _def, _armed.VariantKey ?? ""); }
                    catch (Exception ex) { Fault.Note("PlanterDraw — the card did not open", ex); }
                }
                // The tab is refilled and shown again after every press, because the angle and the
                // sides it displays may have changed.
                Fill();
                LayingRibbon.Show(_shown);
            }
            catch (Exception ex) { Fault.Note("PlanterDraw — a press on the tab", ex); }
        }

        private static void Answer(string keys)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                QueuedCommand.Mark();
                // Sent without echo, unlike Start, so the answers from the tab do not clutter the
                // command line.
                doc.SendStringToExecute(keys, true, false, false);
            }
            catch (Exception ex) { Fault.Note("PlanterDraw — the prompt was not answered", ex); }
        }

        private static void DrawOn(Document doc, Editor ed, Armed a, BlockDef def, string vid, PlanterCard card, string way)
        {
            double mmu = MmPerU(doc.Database);
            Matrix3d ucs = UcsPlace.Ucs(ed);

            Geometry g = new Geometry { Way = way };
            if (way == "point")
            {
                // [Turn] turns the planter by 90° and says so.
                int turned = 0;
                PromptPointResult pr;
                for (;;)
                {
                    var opt = new PromptPointOptions("\nClick where " + Named(def, a.VariantKey) + " stands [Turn]: ");
                    opt.Keywords.Add("Turn");
                    opt.AppendKeywordsToMessage = false;
                    pr = ed.GetPoint(opt);
                    // Only a keyword stays in the loop. A point, a cancel or an Enter leaves it,
                    // and anything but OK ends the draw without drawing.
                    if (pr.Status != PromptStatus.Keyword) break;
                    turned++;
                    // Each Turn adds 90° and wraps, so 270 turns to 0. The value is stored on the
                    // shared Tab, so it carries over to the next planter.
                    Tab.FixedDeg = (Tab.FixedDeg + 90) % 360;
                    Fill(); LayingRibbon.Show(_shown);
                    Say(ed, "turned to " + Tab.FixedDeg.ToString("0.#", Inv) + "° from the UCS's X.");
                }
                if (pr.Status != PromptStatus.OK) return;

                Point3d w = UcsPlace.ToWcs(ucs, pr.Value);
                // From here on geometry is held in millimetres in WCS. The drawing unit times mmu
                // gives mm, so 2.5 m in a metre drawing becomes 2500.
                g.At = new LayPt(w.X * mmu, w.Y * mmu);
                // The angle is the UCS X rotation plus the fixed angle. A round shape ignores the
                // fixed angle, since turning a circle changes nothing.
                g.AngRad = UcsPlace.RotationOfUcsX(ucs) + (card.Shape == "round" ? 0 : Tab.FixedDeg * Math.PI / 180);
            }
            else
            {
                bool open = way == "line";
                double round;
                List<LayPt> got = PickOrDraw(ed, ucs, open, mmu, out round);
                if (got == null) return;

                g.Round = round;
                g.Pts = got;
                g.Sits = PlanterTab.SideValue(Tab);
            }

            // Laid first: a planter with no room inside its walls is not drawn.
            PlanterLaid laid = Lay(card, g);
            if (laid == null || !laid.Ok)
            {
                Say(ed, "LSPLANTER: that outline leaves no room inside a " + MadeUnits.Words(card.T) + " wall: nothing drawn.");
                return;
            }
            string handle = "";
            // The handle is assigned inside the callback. Only a true return means Write ran and
            // the planter exists.
            if (!CommandBridge.RunInDocument((d, tr) => handle = Write(d.Database, tr, def, a.VariantKey, vid, card, g, laid, null)))
            {
                Say(ed, "LSPLANTER: the drawing would not take it (locked?). Nothing drawn.");
                return;
            }
            List<SiteBillLine> bill = card.Bill(laid, SiteRead.PartWords);

            Say(ed, Named(def, a.VariantKey) + " drawn: " + MadeUnits.Words(card.SoilInForce) + " of soil, " + bill.Count + " lines under its row. Its inside is an empty bed outline: plant it with the ordinary tools.");
        }

        private static string Named(BlockDef def, string vk)
        {
            string vc = null;
            try { vc = VariantCode.Of(def, vk); } catch { vc = null; }
            return (string.IsNullOrEmpty(vc) ? "" : vc + " ") + def.Name;
        }

        /// <summary>Pick a drawn curve, or draw points with [Draw]. A polyline is followed vertex
        /// by vertex, its bulges sampled; a circle picked for an outline stands as a round
        /// planter; any other curve is sampled along its length.</summary>
        private static List<LayPt> PickOrDraw(Editor ed, Matrix3d ucs, bool open, double mmu, out double roundR)
        {
            roundR = 0;
            var per = new PromptEntityOptions(open ? "\nPick the trough's line or [Draw]: " : "\nPick a closed outline or [Draw]: ");
            per.Keywords.Add("Draw");
            per.AppendKeywordsToMessage = false;
            per.SetRejectMessage("\nA line or a polyline.");
            // Every Curve subclass is accepted, including arcs, splines and ellipses. Only a
            // closed shape is checked later.
            per.AddAllowedClass(typeof(Curve), false);
            PromptEntityResult er = ed.GetEntity(per);
            if (er.Status == PromptStatus.OK)
            {
                List<LayPt> got = null;
                double rr = 0;
                CommandBridge.RunInDocument((d, tr) =>
                {
                    Curve c = tr.GetObject(er.ObjectId, OpenMode.ForRead) as Curve;
                    if (c == null) return;
                    // A circle picked for an outline is a round planter: its centre and radius.
                    if (c is Circle && !open)
                    {
                        // The radius and centre go to mm. For a circle only the centre is kept in
                        // the list, and the radius travels separately as Round.
                        rr = ((Circle)c).Radius * mmu;
                        got = new List<LayPt> { new LayPt(((Circle)c).Center.X * mmu, ((Circle)c).Center.Y * mmu) };
                        return;
                    }
                    if (!open && !c.Closed)
                    {
                        Point3d s = c.StartPoint;
                        // Ends closer than 0.5 mm (0.5/mmu drawing units) count as a closed
                        // outline, so nearly closed polylines still pass.
                        if (s.DistanceTo(c.EndPoint) > 0.5 / mmu) return; // an open curve whose ends do not meet is no outline
                    }
                    got = Sample(c).Select(p => new LayPt(p.X * mmu, p.Y * mmu)).ToList();
                });
                roundR = rr;
                // && binds before ||, so this reads got == null || (too few points && not round).
                // A circle with its single centre point passes only because rr > 0.
                if (got == null || got.Count < (open ? 2 : 3) && rr <= 0)
                {
                    Say(ed, open ? "that is no line to lay a trough along." : "that line is not closed: pick a closed outline, or Draw one.");
                    return null;
                }
                return got;
            }
            if (er.Status != PromptStatus.Keyword) return null;

            var pts = new List<LayPt>();
            Point3d? last = null;
            for (;;)
            {
                var opt = new PromptPointOptions(pts.Count == 0 ? "\nFirst point: "
                          : "\nNext point" + (pts.Count >= (open ? 2 : 3) ? " (Enter to end)" : "") + ": ");
                opt.AllowNone = true;
                if (last != null) { opt.UseBasePoint = true; opt.BasePoint = last.Value; }
                PromptPointResult pr = ed.GetPoint(opt);
                if (pr.Status == PromptStatus.None) break;
                if (pr.Status != PromptStatus.OK) return null;
                last = pr.Value;
                Point3d w = UcsPlace.ToWcs(ucs, pr.Value);
                pts.Add(new LayPt(w.X * mmu, w.Y * mmu));
            }
            // Too few points count as a cancel and return null quietly, with no message, unlike a
            // bad pick.
            if (pts.Count < (open ? 2 : 3)) return null;
            return pts;
        }

        private static List<Point3d> Sample(Curve c)
        {
            var list = new List<Point3d>();
            var pl = c as Polyline;
            if (pl != null)
            {
                int n = pl.NumberOfVertices;
                // An open polyline has one segment fewer than it has vertices. The last vertex of
                // an open polyline has no outgoing segment to sample.
                int steps = pl.Closed ? n : n - 1;
                for (int i = 0; i < n; i++)
                {
                    list.Add(pl.GetPoint3dAt(i));
                    if (i < steps && Math.Abs(pl.GetBulgeAt(i)) > 1e-9)
                        for (int j = 1; j < 12; j++) list.Add(c.GetPointAtParameter(i + j / 12.0));
                }
                return list;
            }
            double p0 = c.StartParam, p1 = c.EndParam;
            // A Line needs only its two ends. Any other curve is cut into 64 equal parameter
            // steps.
            int seg = (c is Line) ? 1 : 64;
            for (int i = 0; i <= seg; i++)
            {
                // On a closed curve the end parameter repeats the start, so the closing duplicate
                // is skipped.
                if (c.Closed && i == seg) break;
                list.Add(c.GetPointAtParameter(p0 + (p1 - p0) * i / seg));
            }
            return list;
        }

        /// <summary>Laid: the point, the line or the closed outline, on its geometry.</summary>
        public static PlanterLaid Lay(PlanterCard card, Geometry g)
        {
            if (card == null || g == null) return null;
            switch (g.Way)
            {
                case "line":
                {
                    // A trough is built from the path at the card's width, offset to the chosen
                    // side. Its walls then always sit inside that band, whatever the side.
                    PlanterLaid l = PlanterGeom.Faces(PlanterGeom.Trough(g.Pts, card.Wd, g.Sits), "inside", card.T, card.Overhang);
                    // RunMm is set only for a line, as the path length in mm. It is written as the
                    // Q word, which stays 0 for points and outlines.
                    l.RunMm = PlanterGeom.Length(g.Pts);
                    return l;
                }
                case "outline":
                    // A round planter needs Round > 0 and a centre in Pts[0]. Without both, the
                    // points are treated as a polygon.
                    return PlanterGeom.Faces(g.Round > 0 && g.Pts != null && g.Pts.Count > 0
                        ? PlanterRing.Circle(g.Pts[0], g.Round) : PlanterRing.Poly(PlanterGeom.Clean(g.Pts)), g.Sits, card.T, card.Overhang);
                default:
                {   // a point — the standard shapes stand where they stand, at their angle
                    // A drawn shape has no standard at a point, so it falls back to a rectangle.
                    // Typed never lays one at a point, but stored words might still ask for it.
                    string shape = card.Shape == "drawn" ? "rect" : card.Shape;
                    return PlanterGeom.Faces(PlanterGeom.Place(
                        PlanterGeom.Standard(shape, card.L, card.Wd, card.Dia, card.LegW), g.At, g.AngRad), "inside", card.T, card.Overhang);
                }
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        // THE GEOMETRY, AS WORDS — so a planter can be laid again from its own words. The
        // points are packed into words of at most 240 characters each.
        // ══════════════════════════════════════════════════════════════════════

        private static string B64(string s)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s ?? ""));
        }

        private static string UnB64(string s)
        {
            try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s ?? "")); } catch { return ""; }
        }

        private static string N(double v)
        {
            // Coordinates are rounded to 0.001 mm, so a redraw lays back onto the same points to
            // that precision.
            return v.ToString("0.###", Inv);
        }

        public static List<string> GeometryWords(Geometry g)
        {
            var w = new List<string>
            {
                "WAY:" + g.Way,
                "SITS:" + g.Sits,
                "AT:" + N(g.At.X) + "," + N(g.At.Y) + "," + g.AngRad.ToString("R", Inv),
                "ROUND:" + N(g.Round),
            };
            if (g.Pts != null)
            {
                string all = string.Join(";", g.Pts.Select(p => N(p.X) + "," + N(p.Y)).ToArray());
                // The joined text is cut every 240 characters, even in the middle of a number.
                // GeometryOf joins the P: words back in order before splitting, so the cut does no
                // harm.
                for (int i = 0; i < all.Length; i += 240) w.Add("P:" + all.Substring(i, Math.Min(240, all.Length - i)));
            }
            return w;
        }

        public static Geometry GeometryOf(IList<string> words)
        {
            var g = new Geometry();
            var pts = new System.Text.StringBuilder();
            foreach (string x in words ?? new string[0])
            {
                if (x.StartsWith("WAY:", StringComparison.Ordinal)) g.Way = x.Substring(4);
                else if (x.StartsWith("SITS:", StringComparison.Ordinal)) g.Sits = x.Substring(5);
                else if (x.StartsWith("ROUND:", StringComparison.Ordinal)) double.TryParse(x.Substring(6), System.Globalization.NumberStyles.Float, Inv, out g.Round);
                else if (x.StartsWith("AT:", StringComparison.Ordinal))
                {
                    string[] t = x.Substring(3).Split(',');
                    double a, b, d;
                    if (t.Length >= 3 && double.TryParse(t[0], System.Globalization.NumberStyles.Float, Inv, out a)
                        && double.TryParse(t[1], System.Globalization.NumberStyles.Float, Inv, out b)
                        && double.TryParse(t[2], System.Globalization.NumberStyles.Float, Inv, out d))
                    { g.At = new LayPt(a, b); g.AngRad = d; }
                }
                else if (x.StartsWith("P:", StringComparison.Ordinal)) pts.Append(x.Substring(2));
            }
            if (pts.Length > 0)
            {
                g.Pts = new List<LayPt>();
                foreach (string pair in pts.ToString().Split(';'))
                {
                    string[] t = pair.Split(',');
                    double a, b;
                    // Pairs that do not parse are dropped silently, so the point count can shrink.
                    if (t.Length == 2 && double.TryParse(t[0], System.Globalization.NumberStyles.Float, Inv, out a)
                        && double.TryParse(t[1], System.Globalization.NumberStyles.Float, Inv, out b)) g.Pts.Add(new LayPt(a, b));
                }
            }
            return g;
        }

        private static Polyline RingLine(PlanterRing r, double mmu)
        {
            var pl = new Polyline();
            if (r.Round)
            {
                // a round ring is two half-circle arcs
                pl.AddVertexAt(0, new Point2d((r.C.X + r.R) / mmu, r.C.Y / mmu), 1, 0, 0);
                pl.AddVertexAt(1, new Point2d((r.C.X - r.R) / mmu, r.C.Y / mmu), 1, 0, 0);
            }
            else
                for (int i = 0; i < r.Pts.Count; i++)
                    pl.AddVertexAt(i, new Point2d(r.Pts[i].X / mmu, r.Pts[i].Y / mmu), 0, 0, 0);
            pl.Closed = true;
            return pl;
        }

        // ══════════════════════════════════════════════════════════════════════
        // THE DRAW.
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>The planting layer for the bed outline, for a plan or a detail.</summary>
        private static string BedLayer()
        {
            string layer = "0";
            try
            {
                bool detail = DrawingKind.ActiveIsDetail();
                layer = LayerKinds.Resolve(detail, detail ? LayerKinds.Row("Softscape", "Areas", "Detail") : "", null, LayerKinds.Row("Softscape", "Areas", "Plan"));
            }
            catch (Exception ex) { Fault.Note("PlanterDraw — the planting layer was not read; the suite's own stands", ex); }
            return PlanterLayers.Bed(layer);
        }

        private static string BodyLayer(BlockDef def)
        {
            string mapped = "0";
            try { mapped = LayerState.MappedLayer(def, Db.GetCategoriesFlat(), "Runs", DrawingKind.ActiveIsDetail()); }
            catch (Exception ex) { Fault.Note("PlanterDraw — the planter's layer was not read; L-SITE stands", ex); }
            return PlanterLayers.Body(mapped);
        }

        /// <summary>Writes one planter. A FRESH one gets a new block, a reference, a bed outline
        /// and, when the card has one, a centre tree. An EXISTING one (keep) is pointed at the
        /// new block, its old block erased when nothing places it any more, its bed outline
        /// reshaped to the new inside, and its words replaced in full.</summary>
        internal static string Write(Database db, Transaction tr, BlockDef def, string vk, string vid,
            PlanterCard card, Geometry g, PlanterLaid laid, BlockReference keep)
        {
            double mmu = MmPerU(db);
            ObjectId layer = LayerState.Ensure(db, tr, BodyLayer(def), 0);
            ObjectId bedLayer = LayerState.Ensure(db, tr, BedLayer(), 0);
            ObjectId space = db.CurrentSpaceId;

            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            // Every write gets a fresh uniquely named block. Blocks are never edited in place, so
            // two planters never share one.
            var body = new BlockTableRecord { Name = "LS_PN_" + Guid.NewGuid().ToString("N").Substring(0, 12) };
            bt.Add(body);
            tr.AddNewlyCreatedDBObject(body, true);

            // Each ring is one closed polyline in the planter's block.
            PlanterRing[] rings = { laid.Outer, laid.Inner, laid.Overhang() ? laid.CopingOut : null, laid.Overhang() ? laid.CopingIn : null };
            foreach (PlanterRing r in rings)
            {
                if (r == null) continue;
                Polyline pl = RingLine(r, mmu);
                // The entities inside the block sit on layer 0 so they take the reference's layer.
                pl.Layer = "0";
                body.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
            }

            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(space, OpenMode.ForWrite);
            BlockReference br;
            string bedH = "", treeH = "";
            if (keep != null)
            {
                br = keep;
                // keep is opened ForRead by the caller, so it must be upgraded before the block it
                // points to can be changed.
                br.UpgradeOpen();
                ObjectId old = br.BlockTableRecord;
                br.BlockTableRecord = body.ObjectId;
                try
                {
                    var t = (BlockTableRecord)tr.GetObject(old, OpenMode.ForWrite);
                    // The old block is erased only when no reference uses it any more. Any failure
                    // is swallowed, and the old block then stays.
                    if (!t.GetBlockReferenceIds(true, false).Cast<ObjectId>().Any()) t.Erase();
                }
                catch { }
                // The bed and the centre tree are read back from the old words.
                foreach (string x in SetOutStore.Words(br, App))
                {
                    if (x.StartsWith("BED:", StringComparison.Ordinal)) bedH = x.Substring(4);
                    if (x.StartsWith("TREE:", StringComparison.Ordinal)) treeH = x.Substring(5);
                }
            }
            else
            {
                br = new BlockReference(Point3d.Origin, body.ObjectId) { LayerId = layer };
                ms.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);
            }

            // THE PLANTING — a plain bed outline of the planter's inside, on the planting layer.
            Polyline bed = null;
            // A blank or stale BED handle, or an erased bed, makes a new outline. A bed the user
            // deleted comes back on redraw.
            ObjectId bedId = Handled(db, bedH);
            if (!bedId.IsNull && !bedId.IsErased) bed = tr.GetObject(bedId, OpenMode.ForWrite) as Polyline;
            Polyline bl = RingLine(laid.Inner, mmu);   // the REDUCED bed — an L is an L
            if (bed == null)
            {
                bed = bl; bed.LayerId = bedLayer;
                ms.AppendEntity(bed); tr.AddNewlyCreatedDBObject(bed, true);
            }
            else
            {
                // An existing bed takes the new inside outline and keeps its handle.
                while (bed.NumberOfVertices > 0) bed.RemoveVertexAt(bed.NumberOfVertices - 1);
                for (int i = 0; i < bl.NumberOfVertices; i++) bed.AddVertexAt(i, bl.GetPoint2dAt(i), bl.GetBulgeAt(i), 0, 0);
                bed.Closed = true;
                bl.Dispose();
            }
            bedH = bed.Handle.ToString();

            // THE CENTRE TREE — placed on a fresh planter only, its handle a word of the planter;
            // a redraw keeps the one it had.
            if (keep == null && card.Tree.Set) treeH = CentreTree(db, tr, card.Tree, Middle(laid.Inner), mmu);

            // The variant key is Base64-encoded so any '|' or ':' inside it cannot break the
            // "K:key|vid" split in KeyOf.
            var words = new List<string> { "ITEM:" + def.Id, "K:" + B64(vk) + "|" + vid, "Q:" + N(laid.RunMm), "BED:" + bedH };
            if (treeH.Length > 0) words.Add("TREE:" + treeH);
            words.AddRange(GeometryWords(g));
            foreach (SiteBillLine bk in card.Bill(laid, SiteRead.PartWords)) words.Add(SiteBill.Word(bk));
            SetOutStore.SetWords(db, tr, br, App, words, "a planter");
            // The bed points back to its planter.
            SetOutStore.SetWords(db, tr, bed, BedApp, new[] { "OF:" + br.Handle.ToString() }, "a planter's bed");
            return br.Handle.ToString();
        }

        /// <summary>
        /// A coping that is the outer ring itself does not overhang, and it is not drawn a second
        /// time.
        /// </summary>
        private static bool Overhang(this PlanterLaid l) { return l.CopingOut != null && !ReferenceEquals(l.CopingOut, l.Outer); }

        /// <summary>The middle of a ring, for the centre tree — its centroid when that lies
        /// inside, else the mean of its points; its centre when it is round.</summary>
        private static LayPt Middle(PlanterRing r)
        {
            if (r.Round) return r.C;
            var v = r.Pts;
            double area = 0, cx = 0, cy = 0;
            for (int i = 0; i < v.Count; i++)
            {
                LayPt a = v[i], b = v[(i + 1) % v.Count];
                double cross = a.X * b.Y - b.X * a.Y;
                area += cross; cx += (a.X + b.X) * cross; cy += (a.Y + b.Y) * cross;
            }
            // A ring with no area, such as a degenerate or collinear one, falls back to its first
            // point, or to the origin when it is empty.
            if (Math.Abs(area) < 1e-9) return v.Count > 0 ? v[0] : new LayPt(0, 0);
            // This is the shoelace centroid. area holds twice the signed area, so dividing by
            // 3*area equals dividing by 6A. For a 0,0 to 4,0 to 4,2 to 0,2 rectangle this gives
            // 2,1.
            var mid = new LayPt(cx / (3 * area), cy / (3 * area));
            // An L-shaped centroid can fall outside the bed. The vertex mean is then used instead,
            // though it too is not proven to lie inside.
            return r.Holds(mid) ? mid : v.Aggregate(new LayPt(0, 0), (x, y) => x + y) * (1.0 / v.Count);
        }

        /// <summary>Places the card's tree at the middle of the planter and returns its handle,
        /// or '' when the tree cannot be placed: the planter still draws without it.</summary>
        private static string CentreTree(Database db, Transaction tr, RunPart tree, LayPt atMm, double mmu)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                List<PlacingType> types = PlacingRun.Types != null ? PlacingRun.Types() : null;
                // The tree's own variant is preferred. Any variant of the same item is the
                // fallback.
                PlacingType pt = types == null ? null : (types.FirstOrDefault(x => x != null && x.ItemId == tree.ItemId && (string.IsNullOrEmpty(tree.VariantKey) || x.Pick == tree.VariantKey))
                                 ?? types.FirstOrDefault(x => x != null && x.ItemId == tree.ItemId));
                if (doc == null || pt == null) return "";
                BlockPlacer.Prepared prep = BlockPlacer.Prepare(doc, pt, BlockPlacer.UnitOfDrawing(doc));
                if (prep == null) return "";
                var made = new List<ObjectId>();
                BlockPlacer.InsertKeep(tr, db, prep,
                    new[] { new Point3d(atMm.X / mmu, atMm.Y / mmu, 0) }, made, UcsPlace.RotationOfUcsX(doc.Editor) * 180.0 / Math.PI);
                return made.Count > 0 ? tr.GetObject(made[0], OpenMode.ForRead).Handle.ToString() : "";
            }
            catch (Exception ex)
            {
                Fault.Note("PlanterDraw — the Centre Tree was not placed; the planter stands without it", ex);
                return "";
            }
        }

        /// <summary>A handle word's ObjectId, or Null when the word is blank or will not
        /// resolve.</summary>
        private static ObjectId Handled(Database db, string h)
        {
            if (string.IsNullOrEmpty(h)) return ObjectId.Null;
            // A handle is hex text. Anything unparseable or unknown in this database gives Null,
            // never an exception.
            try { var x = Convert.ToInt64(h, 16); ObjectId id; return db.TryGetObjectId(new Autodesk.AutoCAD.DatabaseServices.Handle(x), out id) ? id : ObjectId.Null; }
            catch { return ObjectId.Null; }
        }

        // ══════════════════════════════════════════════════════════════════════
        // READ BACK — from the planter's own words.
        // ══════════════════════════════════════════════════════════════════════

        public static bool Is(DBObject o)
        {
            return o is BlockReference && SetOutStore.Has(o, App);
        }

        public static string ItemOf(DBObject o)
        {
            foreach (string w in SetOutStore.Words(o, App)) if (w.StartsWith("ITEM:", StringComparison.Ordinal)) return w.Substring(5);
            return "";
        }

        public static string KeyOf(DBObject o)
        {
            // The key is the Base64 part before '|'. Bad Base64 gives "" through UnB64.
            foreach (string w in SetOutStore.Words(o, App)) if (w.StartsWith("K:", StringComparison.Ordinal)) return UnB64(w.Substring(2).Split('|')[0]);
            return "";
        }

        public static double RunMmOf(DBObject o)
        {
            foreach (string w in SetOutStore.Words(o, App))
            {
                double d;
                if (w.StartsWith("Q:", StringComparison.Ordinal) && double.TryParse(w.Substring(2), System.Globalization.NumberStyles.Float, Inv, out d)) return d;
            }
            return 0;
        }

        public static List<SiteBillLine> BillOf(DBObject o)
        {
            var c = new List<SiteBillLine>();
            foreach (string w in SetOutStore.Words(o, App)) { SiteBillLine bk = SiteBill.FromWord(w); if (bk != null) c.Add(bk); }
            return c;
        }

        public static PlanterCard Read(string vk, IDictionary<string, string> vals, List<PlantInside> inside)
        {
            PlanterCard card = PlanterCard.Of(vk, vals);
            // The soil rules and the coping are resolved fresh on every read, so a redraw picks up
            // their present values.
            card.Rules = PlanterSoilRules.Resolve();
            card.Coping = SiteRead.Coping(card.CopingPart);
            card.Inside = inside ?? new List<PlantInside>();
            return card;
        }

        /// <summary>The planters in model space, each with its geometry read from its words and
        /// the plants whose position stands inside its inside.</summary>
        public static System.Collections.Generic.List<Placed> Walk(Database db, Transaction tr)
        {
            var planters = new System.Collections.Generic.List<Placed>();
            var bt = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var roots = new System.Collections.Generic.List<System.Tuple<string, LayPt, string>>(); // item, in mm, handle

            double mmu = MmPerU(db);
            foreach (ObjectId id in bt)
            {
                // Only model space is walked, so planters and plants in paper space or inside
                // blocks are never seen.
                if (id.IsErased) continue;
                DBObject o;
                try { o = tr.GetObject(id, OpenMode.ForRead); } catch { continue; }

                if (Is(o))
                {
                    System.Collections.Generic.List<string> words = SetOutStore.Words(o, App);
                    var p = new Placed { Id = id, Handle = o.Handle.ToString(), ItemId = ItemOf(o), Key = KeyOf(o), Geo = GeometryOf(words) };
                    foreach (string x in words)
                        if (x.StartsWith("TREE:", StringComparison.Ordinal)) p.TreeHandle = x.Substring(5);
                    planters.Add(p);
                }
                else
                {
                    // A PLANT — its identity as the count reads it; its position the insertion
                    // point, or the middle of its extents.
                    string iid, key;
                    // Only objects with a plant identity count. A non-block plant is located by
                    // the centre of its extents, and one with no extents is skipped.
                    if (CountEngine.PlantIdentity(o, out iid, out key) && !string.IsNullOrEmpty(iid))
                    {
                        LayPt at;
                        var plr = o as BlockReference;
                        if (plr != null) at = new LayPt(plr.Position.X * mmu, plr.Position.Y * mmu);
                        else
                        {
                            var e = o as Entity; Extents3d ex;
                            if (e == null || !SafeExtents.TryGet(e, out ex)) continue;
                            at = new LayPt((ex.MinPoint.X + ex.MaxPoint.X) / 2 * mmu, (ex.MinPoint.Y + ex.MaxPoint.Y) / 2 * mmu);
                        }
                        roots.Add(Tuple.Create(iid, at, o.Handle.ToString()));
                    }
                }
            }
            // Planters are still returned with empty Inside when there are no plants, because the
            // redraw needs them either way.
            if (planters.Count == 0 || roots.Count == 0) return planters;

            // A plant's facts are read once per item.
            var facts = new System.Collections.Generic.Dictionary<string, PlantInside>(StringComparer.Ordinal);
            foreach (Placed p in planters)
            {
                string vid;
                var vals = Db.VariantValsOf(p.ItemId, p.Key, out vid);
                // Each planter is laid again from its present card to test containment, so a card
                // change moves what counts as inside.
                PlanterLaid laid = Lay(Read(p.Key, vals, null), p.Geo);
                if (laid == null || !laid.Ok) continue;
                foreach (var rt in roots)
                {
                    if (!laid.Inner.Holds(rt.Item2)) continue;
                    PlantInside fact;
                    // A null fact, such as a non-soft category or a missing item, is cached too,
                    // so it is looked up only once.
                    if (!facts.TryGetValue(rt.Item1, out fact)) facts[rt.Item1] = fact = Fact(rt.Item1);
                    if (fact == null) continue;
                    // Each hit gets its own copy so the CentreTree flag is per planter. The shared
                    // cached fact is never altered.
                    var inside = new PlantInside { Code = fact.Code, Name = fact.Name, Kind = fact.Kind, RootMm = fact.RootMm, CentreTree = rt.Item3 == p.TreeHandle };
                    p.Inside.Add(inside);
                    if (inside.Kind == "Tree" && !inside.CentreTree) p.Trees.Add(new System.Collections.Generic.KeyValuePair<string, PlantInside>(rt.Item3, inside));
                }
            }
            return planters;
        }

        private static PlantInside Fact(string itemId)
        {
            try
            {
                BlockDef pd = Db.BlockJobFirst(itemId);
                if (pd == null) return null;
                List<Category> cats = Db.GetCategoriesFlat();
                if (Libraries.OfCategory(pd.CategoryId, cats) != "soft") return null;
                Category cat = cats.FirstOrDefault(x => x != null && x.Id == pd.CategoryId);

                string vc = null;
                try { vc = VariantCode.Of(pd, ""); } catch { vc = null; }

                double root = 0;
                string r;
                double n;
                // The metres are turned to mm. For example, 1.2 becomes 1200. A missing,
                // unparseable or non-positive value leaves 0.
                if (pd.Attrs != null && pd.Attrs.TryGetValue("root_depth_max_m", out r) && double.TryParse(r, System.Globalization.NumberStyles.Float, Inv, out n) && n > 0)
                    root = n * 1000;

                return new PlantInside { Code = vc ?? "", Name = pd.Name ?? "", Kind = PlantKind.OfShelf(cat == null ? "" : cat.Name), RootMm = root };
            }
            catch (Exception ex) { Fault.Note("PlanterDraw — a plant's facts were not read", ex); return null; }
        }

        /// <summary>The plants standing inside this type's planters now, and how many of those
        /// planters there are.</summary>
        public static List<PlantInside> InsideOf(string itemId, IList<string> keys, out int placed)
        {
            var u = new List<PlantInside>();
            int n = 0;

            try
            {
                if (Application.DocumentManager.MdiActiveDocument == null) { placed = 0; return u; }
                // Null keys match nothing, so placed stays 0.
                CommandBridge.ReadInDocument((d, tr) => { foreach (Placed p in Walk(d.Database, tr)) if (p.ItemId == itemId && keys != null && keys.Contains(p.Key)) { n++; u.AddRange(p.Inside); } });
            }
            catch (Exception ex) { Fault.Note("PlanterDraw.InsideOf — the planters in front were not read", ex); }
            placed = n;
            return u;
        }

        /// <summary>Every planter of this type is drawn again from the card as it now stands —
        /// the shape, the bed and the bill in its words — as one command for one undo.</summary>
        public static void RedrawOfType(string itemId, IList<string> keys, string title)
        {
            ActCommands.Run("LSRUNREDRAW", () =>
            {
                int saved = 0;
                CommandBridge.RunInDocument((d, tr) =>
                {
                    BlockDef def = Db.BlockJobFirst(itemId);
                    if (def == null) return;
                    foreach (Placed p in Walk(d.Database, tr))
                    {
                        if (p.ItemId != itemId || keys == null || !keys.Contains(p.Key)) continue;
                        string vid;
                        System.Collections.Generic.Dictionary<string, string> vals = Db.VariantValsOf(itemId, p.Key, out vid);
                        var card = Read(p.Key, vals, p.Inside);
                        PlanterLaid laid = Lay(card, p.Geo);
                        // The words are left untouched too, so the planter keeps its old shape and
                        // bill.
                        if (laid == null || !laid.Ok) continue; // a card that will not fit leaves the planter as it was
                        var br = tr.GetObject(p.Id, OpenMode.ForRead) as BlockReference;
                        if (br == null) continue;
                        // Write upgrades br itself. The geometry is reused unchanged, so only the
                        // card's values alter the result.
                        Write(d.Database, tr, def, p.Key, vid, card, p.Geo, laid, br); saved++;
                    }
                });
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null) Say(doc.Editor, (title ?? "Planter Card") + " saved: " + saved + (saved == 1 ? " planter" : " planters") + " drawn again (one Ctrl+Z).");
            });
        }

        public static int CountOf(string itemId, IList<string> keys)
        {
            int n; InsideOf(itemId, keys, out n); return n;
        }
    }
}
