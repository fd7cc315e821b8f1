/*
 * Builds the Cuts page and carries out its edits to the key plan _k: the laying mode (Grid, Angle
 * or Path), columns, rows, angle, overlap, cuts added or removed by hand, which categories are
 * cut, and zones. Most edits follow one order: read SheetSet.Frames, change _k, give the old and
 * new frames to Follow so sheets stay with their cells, then call Edited, which saves, sets the
 * stale flag and renders again. Picks in the open drawing go through Picking, which hides the
 * window around an ActCommands command. _sel, the picked cut, is pulled back into range whenever
 * the cut count drops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // Page 2 — The Cuts: the site, covered by frames at the set's scale, the plans that are
    // cut, and the zones. A drawing belongs to one category, always the whole drawing.
    public partial class SetUpTheSetWindow
    {
        /// <summary>
        /// The canvas the key plan is painted on. RenderCuts makes a new one on every render, and
        /// PaintPlan does nothing while it is still null.
        /// </summary>
        private Canvas _plan;
        /// <summary>
        /// Settings key of the stale flag. Edited writes a short line into it saying what changed,
        /// and only a successful DrawFrames clears it back to empty.
        /// </summary>
        private const string StaleKey = "pj_keyplan_stale";
        /// <summary>
        /// A one-shot footer line left by a successful fit or path pick. IdleCuts shows it once and
        /// sets it back to null, so the next idle shows the stale flag or the counts.
        /// </summary>
        private string _fitLine;
        /// <summary>
        /// The picked cut as a 1-based index into SheetSet.Frames(_k), so cut 1 is fs[0]. Render,
        /// add, remove and mode changes pull it back into range when it falls outside.
        /// </summary>
        private int _sel = 1;
        /// <summary>
        /// Whether the Zones group is folded. It starts folded, and the group's callback stores
        /// each fold or unfold, so a re-render keeps the user's choice.
        /// </summary>
        private bool _foldZones = true;

        /// <summary>
        /// Five frozen brushes for the zone swatches. Zone z takes entry z mod 5, so a sixth zone
        /// shares the first zone's colour. Fz freezes each brush, which lets one static brush serve
        /// every render.
        /// </summary>
        private static readonly Brush[] ZoneCol =
        {
            Fz(Color.FromRgb(59, 90, 122)), Fz(Color.FromRgb(90, 74, 42)), Fz(Color.FromRgb(63, 90, 63)),
            Fz(Color.FromRgb(90, 63, 90)), Fz(Color.FromRgb(90, 90, 63))
        };

        // The stale flag: what changed since the frames were last drawn, "" when they are current.
        private string StaleWhat()
        {
            // A missing setting and any read failure both count as current, so a database error
            // does not raise the amber warning.
            try { return Db.GetSetting(StaleKey) ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Sets the primary button and the footer for the Cuts page. The footer shows the first of
        /// these that applies: a fresh fit line, then the stale flag's text in amber, then the
        /// counts of cuts and cut plans.
        /// </summary>
        private void IdleCuts()
        {
            string what = StaleWhat();
            PrimaryBtn.Content = what.Length > 0 ? "Redraw the Frames ▸" : "Draw the Frames ▸";
            // A null mode is read as grid here, as it is in RenderCuts and Mode.
            string mode = _k.Mode ?? "grid";
            // The tooltip follows the branches of DrawFrames. Path mode draws along the path.
            // Three or more site points mean the frames are fitted and nothing needs picking.
            // Otherwise Angle asks for a base point and a second point, and Grid asks for a base
            // point.
            PrimaryBtn.ToolTip = mode == "path" ? "Draws the frames along the picked path on layer L-KEYPLAN, in the open project drawing."
                          : _k.Site.Count >= 3 ? "Draws the fitted frames on layer L-KEYPLAN, in the open project drawing."
                          : mode == "angle" ? "Pick the base point and a second point for the angle; the frames are drawn on layer L-KEYPLAN."
                          : "Pick the base point in the open project drawing; the frames are drawn on layer L-KEYPLAN.";
            int cuts = SheetSet.CutCount(_k);
            int plans = 0;
            // CutPlans is a lazy iterator with no Count, so it is walked once just to count. Each
            // walk scans the drawings and sheets again.
            foreach (string c in CutPlans()) plans++;
            // Fit to the Site's sentence for a pick that just changed the frames, else the stale flag's own words.
            if (_fitLine != null) { Foot("ok", _fitLine); _fitLine = null; return; }
            if (what.Length > 0) { Foot("amber", what + " · the frames in the drawing are out of date"); return; }
            // Example: 6 cuts and 1 cut plan give "6 cuts · 1 plan cut · …". A count of exactly 1
            // drops the plural s.
            Foot("ok", cuts + " cut" + (cuts == 1 ? "" : "s") + " · " + plans + " plan" + (plans == 1 ? "" : "s") + " cut · a sheet on a cut carries the cut as a fact · re-cut the plan and the sheets follow");
        }

        // Each cut category that carries a drawing or a sheet, once, in the category table's order.
        private IEnumerable<string> CutPlans()
        {
            // Categories come in the table's order from _ctx.Cats.All(), and ones not marked as
            // cut are skipped. A cut category is yielded only when some drawing or sheet uses it.
            foreach (string cat in _ctx.Cats.All())
            {
                if (!_ctx.Cats.IsCut(cat)) continue;
                bool any = false;
                foreach (ProjectDrawing d in _dwgs)
                {
                    // A drawing whose path has no entry in DwgCat counts as the empty category.
                    // The comparison ignores case.
                    string dc = _ctx.DwgCat.ContainsKey(d.Path ?? "") ? _ctx.DwgCat[d.Path] : "";
                    if (string.Equals(dc, cat, StringComparison.OrdinalIgnoreCase)) { any = true; break; }
                }
                // Sheets are searched only when no drawing matched, since one match is enough.
                // SheetSet.CatOf gives a sheet's category from the drawing-category map.
                if (!any) foreach (ProjectSheet s in _ctx.Sheets)
                {
                    if (string.Equals(SheetSet.CatOf(s, _ctx.DwgCat), cat, StringComparison.OrdinalIgnoreCase)) { any = true; break; }
                }
                if (any) yield return cat;
            }
        }

        /// <summary>
        /// Builds the toolbar, the plan canvas, its caption, the plans table and the zones group on
        /// the left, then paints the plan and the picked-cut panels. Render clears both hosts
        /// before calling this.
        /// </summary>
        private void RenderCuts()
        {
            int count = SheetSet.CutCount(_k);
            SheetSet.ReflowZones(_k);                    // a cut added elsewhere counts now
            // The count was read before ReflowZones. A picked cut beyond it, or below 1, goes back
            // to cut 1. With no cuts at all, PaintPicked shows a hint instead of a frame.
            if (_sel > count || _sel < 1) _sel = 1;

            WrapPanel tools = new WrapPanel { Margin = new Thickness(6, 4, 6, 4), VerticalAlignment = VerticalAlignment.Center };

            // Fit the cuts to the site: pick the outline, the fewest cuts that cover it at the scale
            // are laid, and a cut that holds no site is dropped.
            Button fit = Hn.BtnSmall(this, "Fit to the Site ▸", () => FitToSite());
            fit.ToolTip = "Pick the site's outline in the open project drawing: the fewest cuts that cover it at the scale are laid, and a cut with no site in it is dropped.";
            fit.Margin = new Thickness(0, 0, 8, 0);
            tools.Children.Add(fit);

            // MODES. Grid lays the plan as a lattice; Angle steps it along an entered angle; Path walks
            // the frames along a picked line. The three never mix.
            string m = _k.Mode ?? "grid";
            // Segment index 0, 1 and 2 stand for grid, angle and path. Any stored mode other than
            // grid or angle shows as Path, and the callback maps the index back before calling
            // Mode.
            Grid modeSeg = Hn.Seg(this, new[] { "Grid", "Angle", "Path" }, m == "grid" ? 0 : m == "angle" ? 1 : 2,
                i => Mode(i == 1 ? "angle" : i == 0 ? "grid" : "path"));
            modeSeg.Width = 150;
            modeSeg.Margin = new Thickness(0, 0, 8, 0);
            modeSeg.VerticalAlignment = VerticalAlignment.Center;
            tools.Children.Add(modeSeg);

            // Columns and rows belong to the lattice, so path mode hides them.
            if (m != "path")
            {
                // Columns × Rows: a refit of the lattice, the frames and their sheets following.
                tools.Children.Add(ToolLabel("Columns × Rows", 0));
                tools.Children.Add(Cell(_k.Cols.ToString(CultureInfo.InvariantCulture), 34, v =>
                {
                    // A commit callback returns null to accept, or a message to refuse; on a
                    // refusal Cell puts the old text back and shows the message. Frames are read
                    // before the assignment so Follow can compare the layout before and after the
                    // new count.
                    int n; if (!int.TryParse(v, out n) || n < 1 || n > 59) return "Columns are 1 to 59."; int was = _k.Cols;
                    var before = SheetSet.Frames(_k); _k.Cols = n; Follow(before, SheetSet.Frames(_k)); Edited("Columns " + was + " → " + n); return null;
                }));
                tools.Children.Add(Dim("×"));
                tools.Children.Add(Cell(_k.Rows.ToString(CultureInfo.InvariantCulture), 34, v =>
                {
                    // Rows follow the same rule and order as columns: 1 to 59, with frames read
                    // before the change.
                    int n; if (!int.TryParse(v, out n) || n < 1 || n > 59) return "Rows are 1 to 59."; int was = _k.Rows;
                    var before = SheetSet.Frames(_k); _k.Rows = n; Follow(before, SheetSet.Frames(_k)); Edited("Rows " + was + " → " + n); return null;
                }));
            }

            if (m == "angle")
            {
                tools.Children.Add(ToolLabel("Angle", 8));
                TextBox ang = Cell(_k.Angle.ToString("0.#", CultureInfo.InvariantCulture), 44, v =>
                {
                    // CellNum takes a comma or a point as the decimal mark, so "12,5" is 12.5.
                    // Values outside −360 to 360 are refused.
                    double a; if (!CellNum(v, out a) || a < -360 || a > 360) return "The angle is −360° to 360°.";
                    var before = SheetSet.Frames(_k); double was = _k.Angle; _k.Angle = a; Follow(before, SheetSet.Frames(_k)); Edited("Angle " + was.ToString("0.#") + " → " + a.ToString("0.#") + "°"); return null;
                });
                ang.ToolTip = "The frames stay straight; their places step along the angle."; tools.Children.Add(ang);
                tools.Children.Add(Dim("°"));
            }

            if (m == "path")
            {
                // Passing frames: true makes Picking keep the success line as _fitLine and go
                // through Edited, so the new path is saved and the stale flag is set. The line
                // counts the frames after the pick.
                Button pick = Hn.BtnSmall(this, "Pick the Path ▸", () => Picking("LSKEYPLANPATH", () => KeyPlanDraw.PickPath(_k), () => "The path is picked · " + SheetSet.CutCount(_k) + " frames along it", true));
                pick.ToolTip = "Pick a polyline in the open project drawing; the frames step along it.";
                tools.Children.Add(pick);
            }

            {   // The overlap between cuts as a share of a frame — down to zero, edge next to edge.
                tools.Children.Add(ToolLabel("Overlap", 8));
                tools.Children.Add(Cell(_k.Overlap.ToString("0.#", CultureInfo.InvariantCulture), 34, v =>
                {
                    // Any value from 0 up to but not including 90 is accepted, so 89.9 passes.
                    double p; if (!CellNum(v, out p) || p < 0 || p >= 90) return "The overlap is 0 to 89 %.";
                    double was = _k.Overlap; var before = SheetSet.Frames(_k); _k.Overlap = p; Follow(before, SheetSet.Frames(_k)); Edited("Overlap changed " + was.ToString("0.#") + " → " + p.ToString("0.#") + " %"); return null;
                }));
                tools.Children.Add(Dim("%"));
            }

            // Cuts added or removed by hand: one press puts back what the fit, path or lattice lays.
            if (_k.Extra.Count > 0 || _k.Gone.Count > 0)
            {
                // fitted means a site outline of at least three points is stored. IdleCuts and
                // DrawFrames use the same test.
                bool fitted = _k.Site.Count >= 3;
                Button back = Hn.BtnSmall(this, fitted ? "Back to the Fit" : "Back to the " + (m == "path" ? "Path" : m == "angle" ? "Lattice" : "Grid"), () =>
                {
                    var before = SheetSet.Frames(_k);
                    // Outside path mode, a fitted plan is refitted to the stored outline; if the
                    // refit is refused, nothing is changed or saved. Otherwise, including path
                    // mode with a site stored, the hand-made additions and removals are cleared.
                    if (fitted && m != "path") { SheetSet.FitResult res = SheetSet.FitToSite(_k, _k.Site, 1); if (res.Refused != null) { Foot("bad", res.Refused); return; } }
                    else { _k.Extra.Clear(); _k.Gone.Clear(); }
                    // Follow runs after either branch, and the picked cut returns to 1 if it no
                    // longer exists.
                    Follow(before, SheetSet.Frames(_k));
                    if (_sel > SheetSet.CutCount(_k)) _sel = 1;
                    Edited(fitted ? "Back to the fit" : "Back to what the " + (m == "path" ? "path" : "lattice") + " lays");
                });
                back.Margin = new Thickness(8, 0, 0, 0);
                // Example: 2 added and 1 removed in grid mode give "2 added · 1 removed · puts
                // back what the lattice lays". A side with a zero count is left out, and the
                // separating dot appears only when both are present.
                back.ToolTip = (_k.Extra.Count > 0 ? _k.Extra.Count + " added" : "") + (_k.Extra.Count > 0 && _k.Gone.Count > 0 ? " · " : "")
                    + (_k.Gone.Count > 0 ? _k.Gone.Count + " removed" : "") + " · puts back what the " + (fitted ? "fit" : m == "path" ? "path" : "lattice") + " lays";
                tools.Children.Add(back);
            }

            // A fixed 664 × 300 dark canvas. It is clipped so anything painted outside it does not
            // spill over the toolbar or the caption.
            _plan = new Canvas { Width = 664, Height = 300, ClipToBounds = true,
                Background = new SolidColorBrush(Color.FromRgb(31, 31, 31)) };

            StackPanel left = new StackPanel();
            left.Children.Add(new Border { Child = tools,
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1) });
            left.Children.Add(_plan);
            left.Children.Add(new TextBlock
            {
                Text = _k.Site.Count >= 3
                    ? "The site as the drawing draws it, the picked boundary green · + beside the picked cut adds one there, ✕ takes it off · its sheets follow their cell"
                    : "No site picked yet: Fit to the Site ▸ reads it from the drawing · + beside the picked cut adds one there, ✕ takes it off",
                FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 8, 6)
            });
            LeftHost.Children.Add(Hn.Group(this, "The Cuts", "click a cut · + beside it adds one · ✕ takes it off",
                null, left));

            // Which plans are cut, one per line.
            LeftHost.Children.Add(Hn.Group(this, "Plans That Are Cut", PlansSummary(), null, PlansTable()));
            // Zones: groups of whole cuts, each lettered.
            LeftHost.Children.Add(Hn.Group(this, "Zones", _k.ZonesOn ? ZoneSummary() : "off · for huge projects only", null, ZonesGroup(), false, _foldZones, (z) => { _foldZones = z; }));
            // Painting comes after _plan is in the tree and the groups exist. PaintPlan draws into
            // the new canvas, and PaintPicked fills the right host.
            PaintPlan();
            PaintPicked();
        }

        /// <summary>
        /// A small grey label placed before a toolbar cell. left sets the gap before it, for
        /// example 8 for Angle and Overlap and 0 for the first label.
        /// </summary>
        private TextBlock ToolLabel(string t, double left)
        {
            return new TextBlock { Text = t, FontSize = 11, Foreground = Hn.Br(this, "HnInk3"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(left, 0, 4, 0) };
        }

        // Switching the mode lays the cuts afresh; cuts added or removed by hand go, so that asks first.
        private void Mode(string mode)
        {
            // Picking the current mode again does nothing, and a null mode counts as grid.
            if ((_k.Mode ?? "grid") == mode) return;
            if (_k.Extra.Count > 0 || _k.Gone.Count > 0)
            {
                string to = mode == "grid" ? "Grid" : mode == "angle" ? "Angle" : "Path";
                // If the user declines, Render rebuilds the page so the segment control shows the
                // old mode again. Example message: 2 added and none removed give "2 added cuts
                // belong to the way …".
                if (!AskWindow.Ask(this, "Switch to " + to + "?",
                    (_k.Extra.Count > 0 ? _k.Extra.Count + " added" : "") + (_k.Extra.Count > 0 && _k.Gone.Count > 0 ? " and " : "") + (_k.Gone.Count > 0 ? _k.Gone.Count + " removed" : "") + " cut" + (_k.Extra.Count + _k.Gone.Count == 1 ? "" : "s") + " belong to the way the plan is laid now, and go when it changes.",
                    "Sheets on the cuts that are still there keep them.", "Switch to " + to)) { Render(); return; }
            }
            // Frames are read before the hand-made lists are cleared and the mode is changed, so
            // Follow sees the whole change at once.
            var before = SheetSet.Frames(_k);
            _k.Extra.Clear(); _k.Gone.Clear();
            _k.Mode = mode;
            Follow(before, SheetSet.Frames(_k));
            // The new mode may lay fewer cuts, so the pick goes back to cut 1 if it now runs past
            // the end.
            if (_sel > SheetSet.CutCount(_k)) _sel = 1;
            Edited("Laid by " + (mode == "grid" ? "Grid" : mode == "angle" ? "Angle" : "Path"));
        }

        private void FitToSite()
        {
            // If DrawingLock.Refuse returns true, the fit stops before any pick starts.
            if (DrawingLock.Refuse("Fit to the Site")) return;
            SheetSet.FitResult res = null;
            // Frames are read before the pick. Follow runs inside the pick only when PickSite
            // reports success by returning null.
            var before = SheetSet.Frames(_k);
            Picking("LSKEYPLANFIT", () =>
            {
                // PickSite fills res through its out parameter. The done callback reads res, and
                // it runs only when this returns null.
                string nothing = KeyPlanDraw.PickSite(_k, out res);
                if (nothing == null) Follow(before, SheetSet.Frames(_k));
                return nothing;
            }, () =>
            {
                _sel = 1;
                // Example: res.Laid 8, two labels in res.Dropped and res.Kept 6 give "Fitted to
                // the site boundary: 8 laid, <label>, <label> have no site in them → 6 cuts". With
                // nothing dropped, the middle part is left out.
                _fitLine = "Fitted to the site boundary: " + res.Laid + " laid" + (res.Dropped.Count > 0 ? ", " + string.Join(", ", res.Dropped.ToArray()) + (res.Dropped.Count == 1 ? " has" : " have") + " no site in " + (res.Dropped.Count == 1 ? "it" : "them") : "") + " → " + res.Kept + " cut" + (res.Kept == 1 ? "" : "s");
                return _fitLine;
            }, frames: true);
        }

        // Draw the Frames: if the path, or the base point, is not picked yet, this press picks it
        // first; then the frames are drawn.
        private void DrawFrames()
        {
            if (DrawingLock.Refuse("Key Plan draw")) return;
            Picking("LSKEYPLANDRAW", () =>
            {
                // In path mode, the path is picked first when it has fewer than two points. In the
                // other modes a base point is picked (plus a second point for Angle) unless a site
                // outline of three or more points is stored. A null from the pick means success,
                // and the drawing follows in the same press.
                string need = _k.Mode == "path"
                    ? (_k.Path.Count < 2 ? KeyPlanDraw.PickPath(_k) : null)
                    : (_k.Site.Count >= 3 ? null : KeyPlanDraw.PickBase(_k, _k.Mode == "angle"));
                // A non-null answer says why the pick failed or was cancelled. Picking shows it in
                // red and nothing is drawn.
                if (need != null) return need;
                return KeyPlanDraw.Draw(_k);
            }, () =>
            {
                // The stale flag leaves only when the frames are drawn.
                try { Db.SetSetting(StaleKey, ""); } catch (Exception ex) { Fault.Note("SetUpTheSetWindow stale clear", ex); }
                // frames: false makes Picking save the key plan itself and not call Edited, so the
                // stale flag just cleared stays clear.
                return "The frames are drawn on " + KeyPlanDraw.Layer + " · each exactly the frame at the scale";
            }, frames: false);
        }

        // Picking by a command: hide, let the command take the pick, show again, say what the pick
        // did. A pick that fails or is cancelled says why.
        private void Picking(string command, Func<string> act, Func<string> done, bool frames)
        {
            // ActCommands.Run runs the action under the named command. act returns null on success
            // or a message on failure, and done builds the success line.
            ActCommands.Run(command, () =>
            {
                string nothing;
                // The window hides so the user can pick in the drawing. An exception from act
                // becomes the failure message. The finally block shows and activates the window
                // again even then, ignoring any error from doing so.
                try { Hide(); nothing = act(); }
                catch (Exception ex) { nothing = ex.Message; }
                finally { try { Show(); Activate(); } catch { } }
                if (nothing == null)
                {
                    string made = done();
                    // Frame-changing picks go through Edited, whose Render lets IdleCuts show
                    // _fitLine. Other picks save the key plan only if the window's project is
                    // still the current one, then render and show the line in green.
                    if (frames) { _fitLine = made; Edited(made); }
                    else
                    {
                        if (JobStillHere()) SheetSet.SaveKeyPlan(_k);   // the new mode / base / angle outlives the window
                        Render(); Foot("ok", made);
                    }
                }
                else { Render(); Foot("bad", nothing); }
            });
        }

        // The sheets follow their cuts when the frames change.
        private void Follow(List<SheetSet.Frame> before, List<SheetSet.Frame> after)
        {
            // If carrying the sheets to the new frames fails, the error is logged and swallowed,
            // so the edit that called Follow still saves and renders.
            try { SheetSet.FollowAndWrite(before, after, _ctx.Sheets); }
            catch (Exception ex) { Fault.Note("SetUpTheSetWindow.Follow", ex); }
        }

        private void PaintPlan()
        {
            // Does nothing until RenderCuts has made a canvas.
            if (_plan == null) return;
            var taken = new HashSet<int>();
            // taken holds the cut numbers that at least one sheet sits on. Cut 0 means no cut and
            // is left out.
            foreach (ProjectSheet s in _ctx.Sheets) if (s.Cut > 0) taken.Add(s.Cut);
            // A click on a frame only changes _sel and repaints this canvas and the right panel,
            // so nothing is saved or marked stale.
            KeyPlanPicture.View view = KeyPlanPicture.Paint(this, _plan, _k, new KeyPlanPicture.Opts
            {
                Taken = taken, Picked = _sel, Pad = 30, FontMax = 14,
                Click = i => { _sel = i; PaintPlan(); PaintPicked(); }
            });
            // A null view means nothing was painted, so the + and ✕ controls, which need view.Of,
            // are skipped.
            if (view == null) return;

            // On the picked cut: a + beside each side where the next cell is free, and an ✕ that
            // takes the cut off.
            var fs = SheetSet.Frames(_k);
            // Without a picked cut in range, no + or ✕ is added.
            if (_sel < 1 || _sel > fs.Count) return;
            SheetSet.Frame f = fs[_sel - 1];
            // A is converted from degrees to radians, and each side offset (dx, dy) in the frame's
            // own axes is rotated by it. At A = 90, the right offset (W/2, 0) becomes (0, W/2).
            double ang = f.A * Math.PI / 180.0, cs = Math.Cos(ang), sn = Math.Sin(ang);
            // Each entry holds a side's name for CellNext and the offset of that side's midpoint
            // from the frame centre: half the width across, or half the height up or down.
            var sides = new[] { new object[] { "right", f.W / 2, 0.0 }, new object[] { "left", -f.W / 2, 0.0 },
                                new object[] { "up", 0.0, f.H / 2 }, new object[] { "down", 0.0, -f.H / 2 } };
            foreach (var s in sides)
            {
                string side = (string)s[0];
                int[] cellx = SheetSet.CellNext(_k, f, side);
                // A side gets a + only when CellNext finds a cell there and that cell is not
                // already on.
                if (cellx == null || SheetSet.CellOn(_k, cellx)) continue;
                double dx = (double)s[1], dy = (double)s[2];
                Point c2 = view.Of(f.Cx + dx * cs - dy * sn, f.Cy + dx * sn + dy * cs);
                Point bc = view.Of(f.Cx, f.Cy);
                // ddx, ddy is the screen direction from the frame centre to the side midpoint, and
                // dl is its length. dl has a floor of 1e-6 so a frame painted as a point cannot
                // divide by zero.
                double ddx = c2.X - bc.X, ddy = c2.Y - bc.Y, dl = Math.Max(1e-6, Math.Sqrt(ddx * ddx + ddy * ddy));
                Border plus = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(2),
                    Background = Hn.Br(this, "HnSel"), BorderBrush = Hn.Br(this, "HnSelEdge"),
                    BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Add a cut " + side + " of " + f.Label + " — the next cell of the " + (_k.Mode == "path" ? "road" : "lattice") + " that way",
                    Child = new TextBlock { Text = "+", FontSize = 12, FontWeight = FontWeights.SemiBold,
                        Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -2, 0, 0) } };
                // The 16 px button is centred 12 px beyond the side midpoint along that direction.
                // Subtracting 8, half its size, turns that centre into its top-left corner.
                Canvas.SetLeft(plus, c2.X + (ddx / dl) * 12 - 8); Canvas.SetTop(plus, c2.Y + (ddy / dl) * 12 - 8);
                Panel.SetZIndex(plus, 30);
                // Each + keeps its own copy of the side for its handler.
                string msSide = side;
                // Setting Handled stops the release from bubbling on to the canvas after the cut
                // is added.
                plus.MouseLeftButtonUp += (o, e) => { e.Handled = true; AddAct(msSide); };
                _plan.Children.Add(plus);
            }
            Point cp = view.Of(f.Cx, f.Cy);
            Border x = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(Color.FromRgb(46, 34, 34)),
                BorderBrush = Hn.Br(this, "HnDelta"), BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Remove " + f.Label + " — its sheets lose their cut",
                Child = new TextBlock { Text = "✕", FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Foreground = Hn.Br(this, "HnDelta"), HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center } };
            // The ✕ sits 10 px to the right of and 22 px above the frame centre.
            Canvas.SetLeft(x, cp.X + 10); Canvas.SetTop(x, cp.Y - 22);
            Panel.SetZIndex(x, 30);
            x.MouseLeftButtonUp += (o, e) => { e.Handled = true; RemoveAct(); };
            _plan.Children.Add(x);
        }

        private void AddAct(string side)
        {
            // The frames before the add are kept in fs and passed to Follow as the old layout.
            var fs = SheetSet.Frames(_k);
            if (_sel < 1 || _sel > fs.Count) return;
            SheetSet.Frame picked = fs[_sel - 1];
            int[] nextLattice = SheetSet.CellNext(_k, picked, side);
            // CellNext returns null when there is no next cell in that direction, which the
            // message ties to a path not yet picked.
            if (nextLattice == null) { Foot("bad", "Pick the path first · a cut is added along it"); return; }
            // AddCell returns false when the cell is already on, and then nothing changes.
            if (!SheetSet.AddCell(_k, nextLattice)) { Foot("bad", "That cut is there already"); return; }
            var after = SheetSet.Frames(_k);
            Follow(fs, after);
            // The new frame is found by its cell key and becomes the picked cut. If none matches,
            // made stays empty and _sel is unchanged.
            string made = ""; foreach (SheetSet.Frame g in after) if (g.Key == SheetSet.CellKey(nextLattice)) { _sel = g.I; made = g.Label; }
            SheetSet.ReflowZones(_k);                    // the new cut goes where its cell is
            Edited("Cut " + made + " added " + side + " of " + picked.Label);
        }

        private void RemoveAct()
        {
            // Removes the picked cut after the checks below. If SheetSet.RemoveCell refuses, the
            // method stops without a message.
            var fs = SheetSet.Frames(_k);
            if (_sel < 1 || _sel > fs.Count) return;
            SheetSet.Frame f = fs[_sel - 1];
            // A removed cut takes its sheets off it; the last cut stays.
            if (fs.Count <= 1) { Foot("bad", "The last cut stays"); return; }
            int on = 0;
            // Counts the sheets whose Cut equals the frame's I. The user is asked only when at
            // least one sheet sits on the cut, and cancelling changes nothing.
            foreach (ProjectSheet s in _ctx.Sheets) if (s.Cut == f.I) on++;
            if (on > 0 && !AskWindow.Ask(this, "Remove Cut " + f.Label + "?",
                    on + " sheet" + (on == 1 ? "" : "s") + " sit" + (on == 1 ? "s" : "") + " on it — " + (on == 1 ? "it loses its" : "they lose their") + " cut, viewport and match lines. The other cuts keep their labels.",
                    "Redraw the Frames takes it off the drawing. Back to the Grid puts every removed cut back.", "Remove " + f.Label)) return;
            if (!SheetSet.RemoveCell(_k, f.Cell)) return;
            var after = SheetSet.Frames(_k);
            Follow(fs, after);
            // The pick stays on the same number unless that was the last cut, in which case it
            // moves to the new last one. For example, removing cut 5 of 5 picks cut 4.
            if (_sel > after.Count) _sel = after.Count;
            SheetSet.ReflowZones(_k);
            Edited("Cut " + f.Label + " removed" + (on > 0 ? " · " + on + " sheet" + (on == 1 ? "" : "s") + " off it" : ""));
        }

        // ---- plan category table ---------------------------------------------------------
        private string PlansSummary()
        {
            // Counts only categories that some drawing or sheet uses. Example: three used
            // categories, two of them cut, give "2 cut · 1 with their own sheets".
            int cut = 0, own = 0;
            foreach (string c in _ctx.Cats.All()) { if (!Used(c)) continue; if (_ctx.Cats.IsCut(c)) cut++; else own++; }
            return cut + " cut" + (own > 0 ? " · " + own + " with their own sheets" : "");
        }

        private bool Used(string cat)
        {
            // A category is used when any drawing maps to it through DwgCat, or any sheet's
            // category from SheetSet.CatOf matches it, ignoring case.
            foreach (ProjectDrawing d in _dwgs) { string c; if (_ctx.DwgCat.TryGetValue(d.Path ?? "", out c) && string.Equals(c, cat, StringComparison.OrdinalIgnoreCase)) return true; }
            foreach (ProjectSheet s in _ctx.Sheets) { if (string.Equals(SheetSet.CatOf(s, _ctx.DwgCat), cat, StringComparison.OrdinalIgnoreCase)) return true; }
            return false;
        }

        private UIElement PlansTable()
        {
            StackPanel host = new StackPanel();
            Grid head = new Grid { Height = 22, Background = Hn.Br(this, "HnHeader") };
            // Column widths are 44, 130, 44, star and 110, where a 0 in the list means star. The
            // header and the rows use the same list so the columns line up.
            foreach (double w in new[] { 44, 130, 44, 0, 110 }) head.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
            // In each row, column 0 holds the switch under the "Cut" header, and the four values
            // follow in columns 1 to 4.
            string[] hd = new[] { "Cut", "Plan", "Code", "Its Drawings", "Sheets" };
            for (int i = 0; i < hd.Length; i++)
            {
                TextBlock h = new TextBlock { Text = hd[i], FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) };
                Grid.SetColumn(h, i); head.Children.Add(h);
            }
            host.Children.Add(head);

            int rows = 0;
            foreach (string c in _ctx.Cats.All())
            {
                if (!Used(c)) continue;
                // cat is the switch handler's own copy of c.
                string cat = c;
                bool cut = _ctx.Cats.IsCut(c);
                List<string> files = new List<string>();
                int n = 0, onCut = 0;
                // Each file name is listed once, even if several drawings share it.
                foreach (ProjectDrawing d in _dwgs)
                    { string dc; if (_ctx.DwgCat.TryGetValue(d.Path ?? "", out dc) && string.Equals(dc, c, StringComparison.OrdinalIgnoreCase) && !files.Contains(d.FileName)) files.Add(d.FileName); }
                // n counts the category's sheets, and onCut counts those that sit on a cut (Cut
                // above 0).
                foreach (ProjectSheet s in _ctx.Sheets)
                    if (string.Equals(SheetSet.CatOf(s, _ctx.DwgCat), c, StringComparison.OrdinalIgnoreCase)) { n++; if (s.Cut > 0) onCut++; }

                Grid row = new Grid { MinHeight = 22 };
                foreach (double w in new[] { 44, 130, 44, 0, 110 }) row.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
                // The switch flips the category's cut flag and saves the categories at once, but
                // only for the window's own project. It does not call Edited, so the key plan is
                // not saved and the stale flag is not set.
                FrameworkElement sw = (FrameworkElement)Switch(cut, () => { if (!JobStillHere()) return; _ctx.Cats.Cut[cat] = !_ctx.Cats.IsCut(cat); SheetSet.SaveCats(_ctx.Cats); Render(); Raise(); Foot("ok", cat + (_ctx.Cats.IsCut(cat) ? " is cut · its sheets come from the cuts" : " has its own sheets · no cuts, no match lines")); });
                sw.Margin = new Thickness(6, 0, 0, 0); sw.HorizontalAlignment = HorizontalAlignment.Left;
                Grid.SetColumn(sw, 0); row.Children.Add(sw);
                // Example: a cut category with 5 sheets, 3 of them on cuts, shows "3 of 5 on
                // cuts". A category with its own sheets shows "5 · their own".
                string[] vals = new[] { c, _ctx.Cats.Code(c), files.Count > 0 ? string.Join(" · ", files.ToArray()) : "—", cut ? onCut + " of " + n + " on cuts" : n + " · their own" };
                for (int i = 0; i < vals.Length; i++)
                {
                    // The code and the drawings (values 1 and 2) are set in Consolas, and the
                    // category name uses the brighter ink.
                    TextBlock t = new TextBlock { Text = vals[i], FontSize = 11, FontFamily = (i == 1 || i == 2) ? new FontFamily("Consolas") : SystemFonts.MessageFontFamily,
                        Foreground = Hn.Br(this, i == 0 ? "HnInk" : "HnInk2"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                    Grid.SetColumn(t, i + 1); row.Children.Add(t);
                }
                host.Children.Add(new Border { Child = row, BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) });
                rows++;
            }
            // With no used category, the table keeps its header and adds a hint below it.
            if (rows == 0) host.Children.Add(new TextBlock { Text = "No drawing in the project has a category yet — set it on the drawing in Drawings ▸.", FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(8, 6, 8, 6), TextWrapping = TextWrapping.Wrap });
            return host;
        }

        // ---- the picked cut --------------------------------------------------------------
        private void PaintPicked()
        {
            // Clears the right host and builds two groups: the picked cut's facts, and the sheets
            // it carries.
            RightHost.Children.Clear();
            // With no cuts, only a hint is shown. Past this point the code reads Frames at _sel −
            // 1, so _sel must already be in range.
            if (SheetSet.CutCount(_k) == 0) { RightHost.Children.Add(Hn.Hint(this, "No cut yet.")); return; }
            int i = _sel;
            SheetSet.Frame f = SheetSet.Frames(_k)[i - 1];
            Grid t = Hn.Table(this, 86);
            TextBlock head = new TextBlock { Margin = new Thickness(8, 6, 8, 4) };
            head.Inlines.Add(new System.Windows.Documents.Run("Cut ") { FontSize = 11.5, Foreground = Hn.Br(this, "HnInk2") });
            head.Inlines.Add(new System.Windows.Documents.Run(f.Label) { FontFamily = new FontFamily("Consolas"), FontSize = 13,
                FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk") });
            // The paper name shows only when PaperIndex matches a standard paper; a typed frame
            // shows "own sheet".
            head.Inlines.Add(new System.Windows.Documents.Run("   1:" + _k.Scale.ToString("0") + " · " + (PaperIndex() >= 0 ? _k.Paper : "own sheet")) { FontSize = 11, Foreground = Hn.Br(this, "HnInk3") });
            // An empty zone string means the cut is in no zone, and the zone text is left out.
            string zone = SheetSet.ZoneOf(_k, i);
            if (zone.Length > 0) head.Inlines.Add(new System.Windows.Documents.Run("  zone " + zone) { FontSize = 11, Foreground = Hn.Br(this, "HnInk2") });
            // For example, a 760 × 520 mm frame at 1:500 covers 380 × 260 m.
            double[] cm = CutSizeM();
            Hn.Row(this, t, "Covers", cm[0].ToString("0") + " × " + cm[1].ToString("0") + " m");
            // A neighbour number above 0 means there is a cut on that side. Each one adds a name
            // and a match line, so a cut with neighbours to the left and above reports 2 match
            // lines.
            SheetSet.Neighbours cc = SheetSet.NeighboursOf(_k, i);
            List<string> ns = new List<string>();
            int match = 0;
            if (cc.Left > 0) { ns.Add(SheetSet.CutLabel(_k, cc.Left) + " left"); match++; }
            if (cc.Right > 0) { ns.Add(SheetSet.CutLabel(_k, cc.Right) + " right"); match++; }
            if (cc.Up > 0) { ns.Add(SheetSet.CutLabel(_k, cc.Up) + " above"); match++; }
            if (cc.Down > 0) { ns.Add(SheetSet.CutLabel(_k, cc.Down) + " below"); match++; }
            Hn.Row(this, t, "Neighbours", ns.Count > 0 ? string.Join(" · ", ns.ToArray()) : "none");
            Hn.Row(this, t, "Match Lines", match.ToString(CultureInfo.InvariantCulture));
            StackPanel bx = new StackPanel();
            bx.Children.Add(head); bx.Children.Add(t);
            RightHost.Children.Add(Hn.Group(this, "The Picked Cut", "", null, bx));

            // Which sheets carry this cut, one row per cut plan; a plan with no sheet here yet
            // offers one by hand.
            StackPanel tab = new StackPanel();
            int ok = 0, all = 0;
            // One row per cut plan from CutPlans. all counts the plans, and ok counts those that
            // already have a sheet on this cut.
            foreach (string c in CutPlans())
            {
                all++;
                string pc = c;
                // SheetOn finds the sheet of category c on cut i. Null means there is none yet,
                // and the row gets the Put One Here button instead.
                ProjectSheet s = SheetSet.SheetOn(_ctx.Sheets, _ctx.DwgCat, i, c);
                DockPanel row = new DockPanel { Margin = new Thickness(8, 2, 8, 2), LastChildFill = true };
                if (s == null)
                {
                    Button put = Hn.BtnSmall(this, "Put One Here…", null);
                    put.Height = 18; put.FontSize = 10; put.Padding = new Thickness(6, 0, 6, 0);
                    // The handler captures i and pc, so the menu puts the chosen sheet on this cut
                    // and lists only this category.
                    put.Click += (o, e) => PutMenu(put, i, pc);
                    put.ToolTip = "A " + c + " sheet drawn by hand goes on " + f.Label + ". Make the Sheets will make them for you, in a later step.";
                    DockPanel.SetDock(put, Dock.Right); row.Children.Add(put);
                }
                else ok++;
                TextBlock tt = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                if (s != null)
                {
                    tt.Inlines.Add(new System.Windows.Documents.Run(SheetSet.NumberFor(s, _ctx)) { FontFamily = new FontFamily("Consolas"), Foreground = Hn.Br(this, "HnInk") });
                    tt.Inlines.Add(new System.Windows.Documents.Run("  " + SheetSet.TitleFor(s, _ctx)) { Foreground = Hn.Br(this, "HnInk2") });
                }
                else
                {
                    tt.Inlines.Add(new System.Windows.Documents.Run(c) { Foreground = Hn.Br(this, "HnInk2") });
                    tt.Inlines.Add(new System.Windows.Documents.Run("  none yet") { FontStyle = FontStyles.Italic, Foreground = Hn.Br(this, "HnInkOff") });
                }
                row.Children.Add(tt); tab.Children.Add(row);
            }
            if (all == 0) tab.Children.Add(new TextBlock { Text = "No plan is cut yet — switch one on under Plans That Are Cut.", FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(8, 4, 8, 6), TextWrapping = TextWrapping.Wrap });
            // Example header: "2 of 3" means two of the three cut plans have a sheet on this cut.
            RightHost.Children.Add(Hn.Group(this, "Sheets It Carries", ok + " of " + all, null, tab));
        }

        // The existing sheets of the category, any of which can be put on the picked cut.
        private void PutMenu(Button anchor, int i, string cat)
        {
            // Lists every sheet of the category, including sheets already on another cut; for
            // those, the item names their current cut.
            var items = new ContextMenu();
            int n = 0;
            foreach (ProjectSheet ss in _ctx.Sheets)
            {
                if (!string.Equals(SheetSet.CatOf(ss, _ctx.DwgCat), cat, StringComparison.OrdinalIgnoreCase)) continue;
                ProjectSheet s = ss;
                var it = new MenuItem { Header = SheetSet.NumberFor(ss, _ctx) + "  " + SheetSet.TitleFor(ss, _ctx) + (ss.Cut > 0 ? "  · on " + SheetSet.CutLabel(_k, ss.Cut) : "") };
                DropMenu.On(it, () => {
                    if (!JobStillHere()) return;
                    // Choosing a sheet writes its new cut to the database, reloads the sheets and
                    // repaints the plan and the panel, but only for the window's own project. The
                    // key plan itself is unchanged, so Edited is not called and the stale flag
                    // stays as it was.
                    int was = s.Cut; s.Cut = i; Db.UpdateSheet(s); ReloadSheets(); PaintPlan(); PaintPicked(); Raise();
                    // If the sheet was on another cut, the footer names the cut it left.
                    Foot("ok", SheetSet.NumberFor(s, _ctx) + " is on " + SheetSet.CutLabel(_k, i) + (was > 0 && was != i ? " · it left " + SheetSet.CutLabel(_k, was) : "") + " · the Sheets window follows");
                });
                items.Items.Add(it); n++;
            }
            // A disabled item tells the user when the category has no sheets.
            if (n == 0) items.Items.Add(new MenuItem { Header = "No " + cat + " sheet in the set yet", IsEnabled = false });
            // A styling failure is ignored, and the menu still opens beneath the button.
            try { DarkMenu.Apply(items, this); } catch { }
            items.PlacementTarget = anchor; items.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; items.IsOpen = true;
        }

        // ---- zones -------------------------------------------------------------------------
        // A zone is a run of whole cuts; the last zone always ends with the last cut.
        private static Brush Fz(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        // Each zone's letter and its cut range.
        private string ZoneSummary()
        {
            var n = new List<string>();
            // ZoneEnds holds the last cut of each zone, in order. Each entry pairs the zone's
            // letter with ZoneStart and its stored end. With no zones, the summary is just "on".
            for (int z = 0; z < _k.ZoneEnds.Count; z++)
                n.Add(SheetSet.ZoneLetter(z) + " = cuts " + SheetSet.ZoneStart(_k, z) + "–" + _k.ZoneEnds[z]);
            return n.Count > 0 ? string.Join(" · ", n.ToArray()) : "on";
        }

        // The Zones group: the switch, then one row per zone — its colour, its cut range with the
        // end typed in (the last zone runs to the last cut), its cut and sheet counts, and an ✕.
        private UIElement ZonesGroup()
        {
            var host = new StackPanel();
            var flagRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 6) };
            // Turning zones on with none stored makes one zone that ends at the last cut. Turning
            // them off keeps the stored ends.
            flagRow.Children.Add(Switch(_k.ZonesOn, () =>
            {
                _k.ZonesOn = !_k.ZonesOn;
                if (_k.ZonesOn && _k.ZoneEnds.Count == 0) _k.ZoneEnds.Add(SheetSet.CutCount(_k));
                Edited(_k.ZonesOn ? "Zones on" : "Zones off");
            }));
            flagRow.Children.Add(new TextBlock { Text = _k.ZonesOn ? "On · " + _k.ZoneEnds.Count.ToString() + " zone" + (_k.ZoneEnds.Count == 1 ? "" : "s") + " over the cuts · numbering stays continuous" : "Off · a small project has one set",
                FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
            host.Children.Add(flagRow);
            // While zones are off, only the switch and its line are shown.
            if (!_k.ZonesOn) return host;
            int cuts = SheetSet.CutCount(_k);
            var table = Hn.Table(this, 86);
            for (int z = 0; z < _k.ZoneEnds.Count; z++)
            {
                int zz = z;                                     // the closure's own copy
                bool last = z == _k.ZoneEnds.Count - 1;
                // from is where ZoneStart says zone z begins, and to is its stored end.
                int from = SheetSet.ZoneStart(_k, z), to = _k.ZoneEnds[z];
                int sheets = 0;
                // Counts the sheets on a cut whose zone letter is this zone's letter. Sheets with
                // cut 0 are skipped.
                foreach (ProjectSheet s in _ctx.Sheets) if (s.Cut > 0 && SheetSet.ZoneOf(_k, s.Cut) == SheetSet.ZoneLetter(z)) sheets++;
                var row = new DockPanel { LastChildFill = true };
                // The ✕ appears only when there is more than one zone, so the only zone cannot be
                // removed here.
                if (_k.ZoneEnds.Count > 1)
                {
                    Button rm = Hn.BtnSmall(this, "✕", () =>
                    {
                        if (!AskWindow.Ask(this, "Remove Zone " + SheetSet.ZoneLetter(zz) + "?",
                            "Cuts " + from + "–" + to + " keep their numbers and their sheets; the zone after it takes them over (or the one before, if it was last).",
                            "Zones are lettered again. Nothing in any drawing changes.", "Remove Zone " + SheetSet.ZoneLetter(zz))) return;
                        // The end is removed at the captured index zz, then ReflowZones settles
                        // the rest.
                        _k.ZoneEnds.RemoveAt(zz);
                        SheetSet.ReflowZones(_k);
                        Edited("Zone " + SheetSet.ZoneLetter(zz) + " removed");
                    });
                    rm.Foreground = Hn.Br(this, "HnDelta"); DockPanel.SetDock(rm, Dock.Right); row.Children.Add(rm);
                }
                var strip = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                strip.Children.Add(new Rectangle { Width = 10, Height = 10, Fill = ZoneCol[z % ZoneCol.Length], VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
                strip.Children.Add(Dim("cuts " + from + " to "));
                // The last zone's end is shown as the current cut count, not typed.
                if (last) strip.Children.Add(Dim(cuts + " · the last cut"));
                else
                {
                    var end = Cell(to.ToString(CultureInfo.InvariantCulture), 40, v =>
                    {
                        // An end may run from the zone's first cut to one before the last cut,
                        // which leaves the last cut for the zones after it. For example, a zone
                        // from cut 3 with 10 cuts may end anywhere from 3 to 9.
                        int e; if (!int.TryParse(v, out e) || e < from || e >= cuts) return "Zone " + SheetSet.ZoneLetter(zz) + " ends between cut " + from + " and cut " + (cuts - 1) + ".";
                        _k.ZoneEnds[zz] = e; SheetSet.ReflowZones(_k); Edited("Zone " + SheetSet.ZoneLetter(zz) + " ends at cut " + e); return null;
                    });
                    end.ToolTip = "Type where zone " + SheetSet.ZoneLetter(z) + " ends · Enter · the next zone starts right after";
                    strip.Children.Add(end);
                }
                // Example: cuts 5 to 9 give "5 cuts". The sheet count comes from the loop above.
                strip.Children.Add(Dim(" · " + (to - from + 1) + " cut" + (to - from + 1 == 1 ? "" : "s") + " · " + sheets + " sheet" + (sheets == 1 ? "" : "s")));
                row.Children.Add(strip);
                Hn.RowCell(this, table, "Zone " + SheetSet.ZoneLetter(z), row);
            }
            host.Children.Add(table);
            Button add = Hn.BtnSmall(this, "＋ Add Zone", () =>
            {
                // Zones are capped at one per cut.
                if (_k.ZoneEnds.Count >= cuts) return;          // every cut has a zone already
                int last = _k.ZoneEnds.Count - 1, prev = SheetSet.ZoneStart(_k, last);
                // A new zone is split off the end of the last zone, so the last zone needs at
                // least two cuts. For example, a last zone running from 7 to 7 cannot be split.
                if (_k.ZoneEnds[last] <= prev) { Foot("bad", "No room for another zone · shorten an earlier zone first"); return; }
                // The last zone ends one cut earlier, and the new zone ends at the last cut. For
                // example, ends [4, 10] with 10 cuts become [4, 9, 10].
                _k.ZoneEnds[last] = _k.ZoneEnds[last] - 1;
                _k.ZoneEnds.Add(cuts);                          // the new letter takes the last cut
                SheetSet.ReflowZones(_k);
                Edited("Zone " + SheetSet.ZoneLetter(_k.ZoneEnds.Count - 1) + " added");
            });
            add.HorizontalAlignment = HorizontalAlignment.Left; add.Margin = new Thickness(8, 6, 8, 2);
            add.ToolTip = "The next letter takes the last cut; then type where the zone before it ends.";
            host.Children.Add(add);
            return host;
        }
    }
}
