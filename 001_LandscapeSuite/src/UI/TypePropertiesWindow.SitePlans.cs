/*
 * Draws plan pictures of fence, gate and channel types on a canvas, and runs the footer, save and
 * opening logic for the site card. Each plan scales a sample run, or the gate's own outline, into
 * the band from 15 to 345 across the canvas, and writes its labels through the caller's text
 * callback. SaveSite writes the draft's numbers to this variant and its members, then may press a
 * coping, note closed drawings, call the opener's callback, and redraw, hold or report the runs
 * drawn with the type, in that order. Open keeps one live window per definition id and variant key
 * in Open_, and Takes and ApplicationOf decide whether a type's properties are read here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class TypePropertiesWindow : Window
    {
        // A fence's plan along a sample run; where a gate is set, the same fence again close up at the gate.
        void FencePlan(Canvas cv, FenceCard f, Action<double, double, string, Brush> text)
        {
            double run = SampleRunMm(60000);
            double gate = ShelfGateMm();
            // Written as !(gate > 0) so that a NaN gate is also set to 0 along with negatives,
            // leaving "gate > 0" as the only test needed below.
            if (!(gate > 0)) gate = 0;
            // A straight axis from x = 0 to x = run, so the positions FenceStations returns can be
            // read off as plain X values; a gate is placed at mid-run.
            var ax = new Core.Access.KerbLine(new[] { new Core.Lay.LayPt(0, 0), new Core.Lay.LayPt(run, 0) },
                                 new double[2], false);
            var gates = gate > 0 ? new List<FenceGate> { new FenceGate { Chainage = run / 2, WidthMm = gate } }
                                 : new List<FenceGate>();
            var st = FenceStations.Of(ax, f.Spacing, gates, !f.LastCut);
            Action<double, double, double, double> line = (x0, x1, y, scale) => {
                // k maps the window x0..x1 onto 330 px starting at 15. For example, a 60000 run
                // gives k = 0.0055, so a point at 30000 lands at 15 + 165 = 180.
                double k = 330 / (x1 - x0);                 // 15..345 is the plan's own measure
                Func<double, double> px = v => 15 + (v - x0) * k;
                foreach (var part in st.Panels)
                {
                    // Each panel is clipped to the window, and a panel lying wholly outside it
                    // leaves b <= a and is skipped, which matters for the close-up view.
                    double a = Math.Max(x0, part.Key[0].X), b = Math.Min(x1, part.Key[1].X);
                    if (b <= a) continue;
                    // With LastCut set, a panel whose value falls more than 1 below f.Spacing is
                    // drawn amber as a cut panel. For example, 2000 against a spacing of 2400.
                    bool cut = f.LastCut && part.Value < f.Spacing - 1;
                    cv.Children.Add(new Line { X1 = px(a), Y1 = y, X2 = px(b), Y2 = y,
                        Stroke = cut ? B("HnAmber") : B("HnInk2"), StrokeThickness = 2 });
                }
                foreach (var part in st.Gates)              // the gate's run, dashed, with its swing
                {
                    double a = part.Key[0].X, b = part.Key[1].X;
                    // Gates are skipped only when they lie wholly outside the window; unlike
                    // panels they are not clipped.
                    if (b < x0 || a > x1) continue;
                    double pxw = px(b) - px(a);
                    cv.Children.Add(new Line { X1 = px(a), Y1 = y, X2 = px(b), Y2 = y,
                        Stroke = B("HnSelEdge"), StrokeThickness = 1,
                        StrokeDashArray = new DoubleCollection { 3, 2 } });
                    // The swing is drawn only when the gate is wider than 6 px. It is an arc of
                    // radius pxw from a point pxw above the hinge end a round to the far end b,
                    // plus a thick line standing for the open leaf.
                    if (pxw > 6)
                    {
                        var arc = new System.Windows.Media.PathFigure
                        { StartPoint = new Point(px(a), y - pxw) };
                        arc.Segments.Add(new System.Windows.Media.ArcSegment(
                            new Point(px(b), y), new Size(pxw, pxw), 0, false,
                            System.Windows.Media.SweepDirection.Clockwise, true));
                        var g = new System.Windows.Media.PathGeometry();
                        g.Figures.Add(arc);
                        cv.Children.Add(new System.Windows.Shapes.Path
                        { Stroke = B("HnSelEdge"), StrokeThickness = 0.8, Data = g });
                        cv.Children.Add(new Line { X1 = px(a), Y1 = y, X2 = px(a), Y2 = y - pxw,
                            Stroke = B("HnSelEdge"), StrokeThickness = 2 });
                    }
                }
                // Post squares are clamped to 3..8 px. In the full view, a 100 post at k = 0.0055
                // gives 0.55 and is drawn at 3 px; the close-up passes scale 4 to enlarge them.
                double post = Math.Max(3, Math.Min(8, f.Post * k * scale));   // the post's own size, at its measure
                foreach (var p in st.Posts)
                {
                    // A 1 unit tolerance keeps posts that sit exactly on the window's edges.
                    if (p.X < x0 - 1 || p.X > x1 + 1) continue;
                    var r = new System.Windows.Shapes.Rectangle { Width = post, Height = post,
                        Fill = B("HnInk"),
                        ToolTip = f.Plate ? "a post on its base plate" : "a post on its footing" };
                    Canvas.SetLeft(r, px(p.X) - post / 2);
                    Canvas.SetTop(r, y - post / 2);
                    cv.Children.Add(r);
                }
            };
            // The whole run, drawn at canvas height 110 at its true scale.
            line(0, run, 110, 1);
            if (gate > 0)
            {                                               // the same fence again, its gate close up
                // The close-up spans the larger of 2.5 gate widths and 2.2 panel spacings on each
                // side of mid-run. For example, a gate of 1000 with a spacing of 2400 gives half =
                // 5280, a window of 24720..35280 on a 60000 run, and k = 330/10560 = 0.03125.
                double mid = run / 2, half = Math.Max(gate * 2.5, f.Spacing * 2.2);
                line(mid - half, mid + half, 240, 4);
                text(8, 150, "nearer at the gate", B("HnInk3"));
            }
            int fence = st.Panels.Count, posts = st.Posts.Count;
            var stretches = st.Stretches;
            // Only the first stretch is described; with no stretches the words are empty and the
            // header shows a dash.
            string one = stretches.Count > 0 ? f.PanelWords(stretches[0]) : "";
            text(8, 4, BillUnits.LenFromMm(run).ToString("0.00", Inv) + " " + BillUnits.LenWord()
                      + (gate > 0 ? " with a " + MadeUnits.Words(gate) + " gate" : "")
                      + ": " + stretches.Count.ToString()
                      + (stretches.Count == 1 ? " stretch of " : " stretches of ")
                      + (stretches.Count > 0 ? BillUnits.LenFromMm(stretches[0]).ToString("0.00", Inv) + " " + BillUnits.LenWord() : "—"),
                 B("HnInk2"));
            // Removes the " · N posts" phrase from the first stretch's words, where N is that
            // stretch's panel count plus one, so that the line carries the totals for the whole
            // run instead. It is amber when the last panel is cut.
            text(8, 18, one.Replace(" · " + (stretches.Count > 0 ? f.Panels(stretches[0]).Count + 1 : 0).ToString() + " posts", "")
                      + " a stretch · " + fence.ToString() + " panels · " + posts.ToString() + " posts",
                 f.LastCut ? B("HnAmber") : B("HnInk3"));
            // The counted length is the run less the gates' widths, as FenceStations reports them.
            text(8, 274, "counted " + BillUnits.LenFromMm(run - st.GatesMm).ToString("0.00", Inv) + " " + BillUnits.LenWord()
                      + (st.GatesMm > 0 ? " (the gate's " + MadeUnits.Words(st.GatesMm) + " less)" : ""), B("HnInk3"));
        }

        // The gate's plan: its posts, the leaf or leaves, the swing dashed, and the fence's line either side.
        void GatePlanPicture(Canvas cv, GateCard g, Action<double, double, string, Brush> text)
        {
            var parts = FenceSection.GatePlan(g);
            var pts = parts.SelectMany(p => p.Pts).ToList();
            // The vertical range is widened to at least ±g.W so that a leaf's swing, up to the
            // opening's width, stays inside the picture.
            double xMin = pts.Min(p => p.X), xMax = pts.Max(p => p.X);
            double yMin = Math.Min(-g.W, pts.Min(p => p.Y)), yMax = Math.Max(g.W, pts.Max(p => p.Y));
            // The scale is the smaller of the fits into 330 px across and 220 px down. Max(1, …)
            // keeps a zero span from dividing by zero.
            double k = Math.Min(330 / Math.Max(1, xMax - xMin), 220 / Math.Max(1, yMax - yMin));
            // Centres the plan across the 330 px band.
            double ox = 15 + (330 - (xMax - xMin) * k) / 2;
            // Y is flipped so that larger plan Y is drawn higher, with the plan's top edge at
            // canvas y 52.
            Func<Core.Lay.LayPt, Point> px = p => new Point(ox + (p.X - xMin) * k, 52 + (yMax - p.Y) * k);
            foreach (var sp in parts)
            {
                // Closed parts, such as posts, are filled polygons and take no role styling.
                if (sp.Closed)
                {
                    var pg = new System.Windows.Shapes.Polygon
                    { Fill = B("HnInk3"), Stroke = B("HnInk"), StrokeThickness = 1 };
                    foreach (var p in sp.Pts) pg.Points.Add(px(p));
                    cv.Children.Add(pg);
                    continue;
                }
                // Leaves are drawn thick in the selection colour, swings thin and dashed, and any
                // other role, such as the fence line, thin.
                var pl = new Polyline { Stroke = sp.Role == "leaf" ? B("HnSelEdge") : sp.Role == "swing" ? B("HnInk3") : B("HnInk2"),
                                        StrokeThickness = sp.Role == "leaf" ? 3 : 1 };
                if (sp.Role == "swing") pl.StrokeDashArray = new DoubleCollection { 3, 2 };
                foreach (var p in sp.Pts) pl.Points.Add(px(p));
                cv.Children.Add(pl);
            }
            text(8, 4, "Its plan: " + MadeUnits.Words(g.W) + " opening, "
                + (g.Double ? "two leaves" : "one leaf hinged " + (g.HingedRight ? "right" : "left"))
                + ", swings " + (g.SwingsOut ? "out" : "in"), B("HnInk2"));
            text(8, 18, "the fence's line runs either side; it counts " + MadeUnits.Words(g.W) + " less", B("HnInk3"));
        }

        // A channel's plan along a sample run: the strip it drains shaded, its units, two knock-outs or
        // outlet units, the end caps. The numbers are the channel's own Drains.
        void ChannelPlan(Canvas cv, ChannelCard c, Action<double, double, string, Brush> text)
        {
            double run = SampleRunMm(30000);
            // Unit length is taken as at least 100, so the unit count below cannot blow up on a
            // zero or tiny length.
            double unit = Math.Max(100, c.Spec.L.Value);
            double kx = 330.0 / run;                                   // the run, for the whole picture
            // The channel's band is drawn at four times its scaled width, and never less than 4
            // px, so that it stays visible along the whole run.
            double band = 160, bandH = Math.Max(4, c.W * kx * 4);      // the channel, drawn at its own width
            // The drained strip sits directly above the band, with its height capped at 70 px.
            var strip = new System.Windows.Shapes.Rectangle
            { Width = run * kx, Height = Math.Min(70, c.StripW * kx),
              Fill = new SolidColorBrush(Color.FromArgb(40, 111, 182, 240)) };
            Canvas.SetLeft(strip, 15); Canvas.SetTop(strip, band - Math.Min(70, c.StripW * kx));
            cv.Children.Add(strip);
            // The small tolerance stops floating error from adding a unit when run is an exact
            // multiple. For example, 30000 / 1000 gives 30 units, not 31.
            int n = (int)Math.Ceiling(run / unit - 1e-9);
            for (int i = 0; i < n; i++)
            {
                // The last unit is cut back to the run's end.
                double x0 = i * unit, x1 = Math.Min(run, x0 + unit);
                var r = new System.Windows.Shapes.Rectangle
                { Width = Math.Max(1, (x1 - x0) * kx - 0.5), Height = bandH,
                  Fill = B("HnSel"), Stroke = n <= 60 ? B("HnInk") : null, StrokeThickness = 0.5 };
                Canvas.SetLeft(r, 15 + x0 * kx); Canvas.SetTop(r, band);
                cv.Children.Add(r);
            }
            // The two stations sit at a third and at two thirds of the run, and j is also the
            // count handed to Drains.
            int j = 2;                                                 // two stations along the sample run
            for (int i = 1; i <= j; i++)
            {
                double x = 15 + run * i / (j + 1) * kx;
                // A channel marked Inside shows a knock-out ring; otherwise an amber outlet unit
                // one unit long stands at the station.
                if (c.Inside)
                {
                    var k = new Ellipse { Width = 7, Height = 7, Stroke = B("HnAmber"), StrokeThickness = 1.5 };
                    Canvas.SetLeft(k, x - 3.5); Canvas.SetTop(k, band + bandH / 2 - 3.5);
                    cv.Children.Add(k);
                }
                else
                {
                    var m = new System.Windows.Shapes.Rectangle { Width = Math.Max(4, unit * kx), Height = bandH + 6,
                                                                  Fill = B("HnAmber") };
                    Canvas.SetLeft(m, x - Math.Max(4, unit * kx) / 2); Canvas.SetTop(m, band - 3);
                    cv.Children.Add(m);
                }
                cv.Children.Add(new Line { X1 = x, Y1 = band + bandH + 3, X2 = x, Y2 = band + bandH + 40,
                    Stroke = B("HnInk3"), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 2 } });
            }
            foreach (double x in new[] { 15, 15 + run * kx })           // the run's two ends, the caps' faces
                cv.Children.Add(new Line { X1 = x, Y1 = band - 3, X2 = x, Y2 = band + bandH + 3,
                    Stroke = B("HnInk"), StrokeThickness = 3 });
            text(8, 4, BillUnits.LenFromMm(run).ToString("0.00", Inv) + " " + BillUnits.LenWord()
                      + " · " + n.ToString() + " units of " + MadeUnits.Words(unit)
                      + " · " + j.ToString() + (c.Inside ? " knock-outs" : " outlet units") + " · 2 end caps", B("HnInk2"));
            double area, flow, outlet;
            // The area, flow and outlet figures come from the card itself, for the same run and
            // station count that are drawn.
            c.Drains(run, j, out area, out flow, out outlet);
            text(8, 32, BillUnits.AreaFromM2(area).ToString("0.00", Inv) + " " + BillUnits.AreaWord()
                      + " drained · " + flow.ToString("0.00", Inv) + " l/s · " + outlet.ToString("0.00", Inv)
                      + " l/s " + (c.Inside ? "a connection" : "an outlet"), B("HnInk2"));
            text(8, 18, "a strip " + MadeUnits.Words(c.StripW) + " wide at " + c.Rain.ToString() + " mm an hour", B("HnInk3"));
            text(8, band + bandH + 44, c.Inside ? "the pipe joins through a unit's knock-out, under the full-length cover"
                                                : "the pipe leaves at each outlet unit", B("HnInk3"));
            text(8, 274, "the strip it drains, shaded: shown, never judged", B("HnInk3"));
        }

        // The size part of a variant's key.
        static string SizeOfKey(string vk)
        {
            string size, tr, mat, form;
            // A null key is split as empty, and a missing size comes back as an empty string.
            CountEngine.SplitVariantKey(vk ?? "", out size, out tr, out mat, out form);
            return size ?? "";
        }
        void FillWall(WallCard w)
        {
            // Re-reads the wall from its variant key and values, and copies the read-derived
            // fields onto the card being edited.
            var fresh = SiteRead.Wall(w.VariantKey, w.Vals);
            w.Coping = fresh.Coping;
            w.SeatTopT = fresh.SeatTopT;
            w.SeatLo = fresh.SeatLo;
            w.SeatHi = fresh.SeatHi;
            w.OfficeBase = fresh.OfficeBase;
            // Keeps the window's coping field in step before PressOnWall applies the card.
            _wallCoping = fresh.Coping;
            PressOnWall(w);
        }

        void FootSite()
        {
            // Look mode has its own footer.
            if (IsLook)
            {
                FootLook();
                return;
            }
            SaveBtn.Content = IsPlanter
                ? "Save · Redraws " + RunsDrawn().ToString() +
                  (RunsDrawn() == 1 ? " Planter" : " Planters")
                : KerbProps.SaveWords(RunsDrawn());
            // Save is live according to GateDoor, from unsaved changes, a new gate, and whether a
            // save has happened yet.
            SaveBtn.IsEnabled = GateDoor.SaveLive(_draft.Changed, _newGate, _savedOnce);
            var card = CardNow(); _footCard = card;
            // Messages are chosen in order: unsaved changes first, then a new gate awaiting save,
            // then a seat height warning, then the card's summary line.
            if (_draft.Changed) { Say(SiteCards.FootWords(_draft, card), true); return; }
            if (GateDoor.TakesBack(_newGate, _savedOnce))      // a new gate never saved is taken back on Cancel
            { Say(_newCard.Length == 0 ? "A new gate for this fence: Save keeps it; Cancel takes it back."
                                       : SiteDoors.NewTypeLine(_newCard), false); return; }
            var seat = (card as WallCard)?.SeatHeightPast();
            if (seat != null) { Say(seat, true); return; }
            Say(card == null ? "" : card.Title + ": what every run of " + (this.Code(_vk) ?? _def.Name)
                + " shares. Nothing is written until Save.", false);
        }
        /// <summary>
        /// The type's name field is labelled "Name"; other fields take the card's own label, using
        /// the card cached by the footer when there is one.
        /// </summary>
        string SiteLabel(string field) => field == "type_name" ? "Name"
            : (_footCard ?? CardNow()) is SiteCard card ? card.Label(field) : field;

        // Save the site card: the numbers go to the variant and its members; a coping press makes or
        // adds a coping; then the runs drawn with the type are redrawn, held, or the closed drawings noted.
        void SaveSite()
        {
            var card = CardNow();
            var vars = FamilyKeys();
            string how;
            double copNew;
            // The coping press is a draft pseudo-field. It only acts when the card is a wall whose
            // coping part is set.
            bool pressDo = CopingPress.Read(_draft.Draft("~coping_press"), out how, out copNew);
            var wallG = card as WallCard;
            var newC = wallG != null && wallG.CopingPart.Set
                ? wallG.CopingPart : null;
            if (newC == null) pressDo = false;
            List<string> family = null;
            try
            {
                // The variant id is looked up once if it is missing; with none, nothing can be
                // written.
                if (string.IsNullOrEmpty(_vid)) _vid = Db.VariantIdFor(_def.Id, _vk) ?? "";
                if (string.IsNullOrEmpty(_vid)) throw new InvalidOperationException("the variant has no id — its numbers cannot be kept");
                // Member ids come from each member, or from a lookup by key, and are empty when
                // neither is found.
                var sibs = Members().Select(m =>
                    !string.IsNullOrEmpty(m.VariantId) ? m.VariantId : Db.VariantIdFor(_def.Id, m.VariantKey) ?? "").ToList();
                // Any write that SetVariantVal refuses aborts the save through the catch, which
                // leaves the window open with the message shown.
                foreach (var w in SiteCards.Writes(_draft, card, _vid, sibs))
                    if (w.Field != "~coping_press" && !Db.SetVariantVal(w.VariantId, w.Field, w.Value))
                        throw new InvalidOperationException("no project is open — a type's numbers are the project's");
                if (pressDo && how == "make")
                {
                    // The coping's family is captured before Make, for use by the redraw of types
                    // wearing it after the save.
                    family = CopingPressDo.Family(newC.ItemId, newC.VariantKey).Select(m => m.VariantKey).ToList();
                    if (!CopingPressDo.Make(newC.ItemId, newC.VariantKey, copNew))
                        throw new InvalidOperationException("no project is open — the coping's width is the project's");
                }
                else if (pressDo && CopingPressDo.New(newC.ItemId, newC.VariantKey, copNew, _vid) == null)
                    throw new InvalidOperationException("the new coping was not made");
                // The draft is marked saved only after every write and the press have succeeded.
                _draft.Saved();
                _savedOnce = true;
            }
            catch (Exception ex)
            {
                Fault.Note("TypePropertiesWindow.SaveSite", ex);
                Say("Not saved — " + (ex.Message ?? "").TrimEnd('.') + ".", true);
                return;
            }
            // Closed drawings are noted only after all numbers are saved; a failure here is logged
            // and does not stop the save.
            var heldRuns = ClosedDrawings();
            if (heldRuns.Count > 0)      // written only after every number saved
                try
                {
                    Core.Types.TypePropsHealth.Write(Core.Types.TypePropsHealth.Add(
                        Core.Types.TypePropsHealth.Read(), heldRuns.Keys, _def.Id, Title, this.Code(_vk) ?? _def.Name, vars));
                }
                catch (Exception ex)
                { Fault.Note("TypePropertiesWindow — the closed drawings' Health notes were not written", ex); }
            // A failing opener callback is logged and does not block the redraw.
            try { _onSaved?.Invoke(); }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — its opener did not follow the save", ex); }
            int drawn = RunsDrawn();
            string pending = CommandWaiting();
            string heldNote = heldRuns.Count == 0 ? ""
                : " " + heldRuns.Count.ToString() + (heldRuns.Count == 1 ? " closed drawing has" : " closed drawings have")
                  + " runs of it: Health asks when each opens (Drawn With Old " + Title + ").";
            if (pressDo && how == "make" && family != null)
            {
                var wears = TypesWearing(newC.ItemId, family, _def.Id, _vk);
                string jobPlan = "";
                // A failing job lookup just leaves the plan name empty.
                try { var job = Db.BlockJobFirst(newC.ItemId); jobPlan = job == null ? "" : job.Name; } catch { jobPlan = ""; }
                NoteWearersClosed(wears, newC.ItemId, jobPlan, family);
                // When RedrawWithWearers reports true, the window closes here and the type's own
                // redraw below is skipped.
                if (RedrawWithWearers(newC.ItemId, family, wears,
                    new KeyValuePair<string, IList<string>>(_def.Id, vars), heldNote))
                { Close(); return; }
            }
            // Planters redraw at once. Otherwise, while a command is waiting, kerb runs are held
            // per variant, else they are redrawn now.
            if (drawn > 0 && IsPlanter)
            {
                Drawing.Planters.PlanterDraw.RedrawOfType(_def.Id, vars, Title);
                if (heldNote.Length > 0) WriteLine(heldNote.Trim());
            }
            else if (drawn > 0 && pending.Length > 0)
            {
                // A command is in progress: the redraw waits till it ends.
                foreach (var v in vars) Drawing.Kerbs.KerbRun.HoldRedraw(_def.Id, v);
                WriteLine(Title + " saved; the " + drawn.ToString()
                    + (drawn == 1 ? " run" : " runs") + " drawn with it follow when " + pending
                    + " ends." + heldNote);
            }
            else if (drawn > 0)
            {
                Drawing.Kerbs.KerbRun.RedrawRunsOfFamily(_def.Id, vars, Title);
                if (heldNote.Length > 0) WriteLine(heldNote.Trim());
            }
            else WriteLine(Title + " saved." + heldNote);
            Close();
        }

        public static bool Takes(BlockDef def, string variantKey)
        {
            // A null definition or any exception answers false, so callers never see a throw.
            if (def == null) return false;
            try
            {
                string sort = ApplicationOf(def, variantKey);
                return KerbProps.Takes(sort) || CopingProps.Takes(sort) || FlightProps.Takes(sort)
                    || SiteCardOf(def, variantKey).Length > 0;
            }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow.Takes", ex); return false; }
        }

        // The application a type's properties are read under: a flight's where it is one, else the coping's or none.
        public static string ApplicationOf(BlockDef def, string variantKey)
        {
            try
            {
                if (def == null) return "";
                string flight = HardKind.FlightSort(def.Id, variantKey ?? "");
                // A flight's sort wins when FlightProps takes it; otherwise the coping's applies.
                // Any exception gives "".
                return FlightProps.Takes(flight) ? flight : CopingOr(def, variantKey);
            }
            catch { return ""; }
        }

        public static TypePropertiesWindow Open(Window owner, BlockDef def, string variantKey, Action onSaved = null)
        {
            if (def == null) return null;
            // k is a copy of the key captured by the Closed handler below.
            string key = def.Id + "|" + variantKey, k = key;
            // An existing loaded window for the same key is restored from minimised and activated
            // instead of opening a second one.
            if (Open_.TryGetValue(key, out var win) && win != null && win.IsLoaded)
            {
                if (onSaved != null) win._onSaved = onSaved;   // a fresh caller's callback wins
                try { if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal; win.Activate(); }
                catch { }
                return win;
            }
            win = new TypePropertiesWindow(def, variantKey) { _onSaved = onSaved };
            if (owner != null) { try { win.Owner = owner; } catch { } }
            Open_[key] = win;
            // An entry is removed only while it still points to this window, so a newer window
            // under the same key is never dropped.
            win.Closed += (s, e) => { if (Open_.TryGetValue(k, out var cur) && cur == win) Open_.Remove(k); };
            win.Show();
            return win;
        }
    }
}
