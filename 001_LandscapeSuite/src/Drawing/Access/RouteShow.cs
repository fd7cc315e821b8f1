/*
 * Draws walked access routes as temporary on-screen marks and reports them at the command line,
 * without ever writing to the drawing. Show clears any earlier marks and builds a polyline and
 * dots for each route, keeping every object in the shared _marks list. It then zooms to their
 * combined extents and starts an idle-time watcher. That watcher polls the Escape key and calls
 * Clear, which hands each kept mark to the graveyard and empties the list. Typed walks the routes
 * once, prints a summary, one line per route and any notes, and then passes the same routes to
 * Show.
 */
namespace LandscapeSuite.Drawing.Access
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.GraphicsInterface;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Runtime;
    using LandscapeSuite.Core;
    using LandscapeSuite.Core.Access;
    using LandscapeSuite.Core.Lay;
    using LandscapeSuite.Core.Types;
    using LandscapeSuite.Drawing.CarParks;
    using ACad = Autodesk.AutoCAD.ApplicationServices.Application;

    /// <summary>
    /// Showing walked routes on the open drawing — and LSROUTES, the plain command that walks every route
    /// and says the verdict of each. A route draws as a transient polyline along its path in its tone, with
    /// a dot at each point worth noting; Esc clears them.
    /// </summary>
    public static class RouteShow
    {
        /// <summary>
        /// Counts the marks now on screen, so it is zero after Clear or before any Show.
        /// </summary>
        public static int Count { get { return _marks.Count; } }

        /// <summary>
        /// Maps a severity to an AutoCAD colour index: 0 or below gives 1 (red), 1 gives 2
        /// (yellow), and anything higher gives 3 (green).
        /// </summary>
        static short Tone(int sev) { return (short)(sev <= 0 ? 1 : sev == 1 ? 2 : 3); }
        /// <summary>
        /// Holds every transient drawn by Show, so that Clear can erase them later and the Esc
        /// watcher can tell whether anything is still showing.
        /// </summary>
        static readonly List<DBObject> _marks = new List<DBObject>();

        /// <summary>
        /// Draws the routes and zooms to them — transient, so the drawing is never dirtied: a polyline along
        /// each route in its worst tone, and a dot at each red or amber point in that point's tone. Esc clears.
        /// </summary>
        public static void Show(Document doc, IList<AccessRoute> routes, double mmPerU, bool zoom)
        {
            // Earlier marks are removed first, so a second Show replaces the first one instead of
            // stacking on it.
            Clear();
            if (doc == null || routes == null || routes.Count == 0) { return; }
            if (!(mmPerU > 0)) { mmPerU = 1; }
            // S turns millimetres into drawing units; at 1000 mm per unit, a point at 2500 mm
            // lands at 2.5.
            double S = 1d / mmPerU, dot = 4d;
            // The dot radius is 1.2% of the current view height, so a view 50 units tall gives
            // dots of 0.6. If the view cannot be read, the radius stays at 4.
            try { using (ViewTableRecord v = doc.Editor.GetCurrentView()) { dot = v.Height * 0.012; } } catch { }
            if (!(dot > 0)) { dot = 4d; }
            TransientManager tm = TransientManager.CurrentTransientManager;
            IntegerCollection none = new IntegerCollection();
            Extents3d box = new Extents3d();
            bool any = false;
            foreach (AccessRoute r in routes)
            {
                try
                {
                    if (r.Path.Count >= 2)
                    {
                        Autodesk.AutoCAD.DatabaseServices.Polyline pl = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                        for (int i = 0; i < r.Path.Count; i++) { pl.AddVertexAt(i, new Point2d(r.Path[i].X * S, r.Path[i].Y * S), 0, 0, 0); }
                        // A Worst of 2 or more becomes severity 3, which is green. Worst 0 gives
                        // red and 1 gives yellow, matching the RED, AMBER and OK words in Typed.
                        pl.ColorIndex = Tone(Math.Min(r.Worst, 2) == 2 ? 3 : r.Worst);
                        // The line width is a quarter of the dot radius, so it scales with the
                        // zoom level along with the dots.
                        pl.ConstantWidth = dot * 0.25;
                        // The same empty viewport collection and draw mode are used here as when
                        // Clear erases the mark.
                        tm.AddTransient(pl, TransientDrawingMode.DirectShortTerm, 128, none);
                        _marks.Add(pl);
                        foreach (LayPt p in r.Path) { Grow(ref box, ref any, new Point3d(p.X * S, p.Y * S, 0)); }
                    }
                    // Only red or amber points that carry a location get a dot; points with
                    // severity 2 or higher stay unmarked.
                    foreach (RoutePoint pt in r.Points.Where(x => x.HasAt && x.Sev <= 1))
                    {
                        Circle c = new Circle(new Point3d(pt.At.X * S, pt.At.Y * S, 0), Vector3d.ZAxis, dot);
                        // A marker takes its own point's tone.
                        c.ColorIndex = Tone(pt.Sev);
                        tm.AddTransient(c, TransientDrawingMode.DirectShortTerm, 128, none);
                        _marks.Add(c);
                        Grow(ref box, ref any, c.Center);
                    }
                }
                catch (System.Exception ex) { Fault.Note("RouteShow — a route was not drawn", ex); }
            }
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen(); } catch { }
            if (zoom && any)
            {
                // The zoom window is padded by four dot radii on every side, so the outermost dots
                // are not cut off at the edge.
                Vector3d back = new Vector3d(dot * 4, dot * 4, 0);
                CarParkContextMenu.ZoomTo(doc.Editor, new Extents3d(box.MinPoint - back, box.MaxPoint + back));
            }
            // Esc watching starts only after the marks exist, because the watcher unhooks itself
            // as soon as _marks is empty.
            WatchEsc();
        }

        /// <summary>The plain command — walk them, say them, and draw them.</summary>
        public static void Typed()
        {
            Document doc = ACad.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // A null unit stops the command, because lengths could not be converted into a named
            // unit.
            string unit = ThumbnailService.UnitShortOf(db);
            if (unit == null) { Say(ed, "this drawing has no unit, and neither does the project — the routes cannot be measured in an unknown unit. Set the project's unit in Project Info ▸ How It Is Drawn, or its own in Drawings ▸ this drawing ▸ Set Up Once ▸ Unit."); return; }
            double mmPerU = ThumbnailService.MmPerUnitOf(db);
            AccessHealth.Kept kept;
            // If the walk throws, the error is logged and said at the command line, and nothing is
            // drawn.
            try { kept = AccessHealth.WalkNow(doc); }
            catch (System.Exception ex) { Fault.Note("RouteShow.Typed — the routes were not walked", ex); Say(ed, "the routes were not walked: " + ex.Message); return; }
            Func<double, string> ln = v => CarParkPlacer.Len(v, mmPerU, unit, true);
            // A null walk is replaced by an empty one, which then takes the "nothing to walk" or
            // no-entrance branch below.
            RouteWalk w = kept.Walk ?? new RouteWalk();
            if (!string.IsNullOrEmpty(w.NoGround)) { Say(ed, "no route was walked: " + w.NoGround + "."); return; }
            if (w.Routes.Count == 0)
            {
                // An empty walk is explained by whether any entrance door is marked at all.
                Say(ed, kept.Site.Doors.Count == 0 ? "no accessible entrance is marked in this drawing — LSACCDOOR marks one." : "nothing to walk.");
                return;
            }
            // Ms is in milliseconds, so 1530 prints as "1.53 s"; the route count and the fail
            // count are pluralised separately.
            Say(ed, w.Routes.Count + " route" + (w.Routes.Count == 1 ? "" : "s") + " walked (" + (w.Ms / 1000d).ToString("0.00", CultureInfo.InvariantCulture) + " s, cells of " + ln(w.CellMm) + "): " + (w.Failing == 0 ? "none fails." : w.Failing + " fail" + (w.Failing == 1 ? "s" : "") + " (Project Health lists them)."));
            foreach (AccessRoute r in w.Routes)
            {
                string tone = r.Worst == 0 ? "RED  " : r.Worst == 1 ? "AMBER" : "OK   ";
                List<string> named = r.Points.Where(x => x.Sev <= 1).Select(x => x.Text).ToList();
                // Length and narrowest width appear only for routes that were found, and the width
                // is left out when it is NaN.
                string head = "  " + tone + " " + r.Name + (r.Found ? " · " + ln(r.LengthMm) + (double.IsNaN(r.MinWidthMm) ? "" : " · narrowest " + ln(r.MinWidthMm)) : "");
                try { ed.WriteMessage("\n" + head + (named.Count > 0 ? ": " + string.Join("; ", named) : "")); } catch { }
                // Points with severity 2 are not in the joined list above; each one gets its own
                // indented line instead.
                foreach (RoutePoint fail in r.Points.Where(x => x.Sev == 2)) { try { ed.WriteMessage("\n          " + fail.Text); } catch { } }
            }
            foreach (string s in w.Said) { try { ed.WriteMessage("\n  Said: " + s + "."); } catch { } }
            if (w.Unknown.Count > 0) { try { ed.WriteMessage("\n  Plant facts not known: " + string.Join(", ", w.Unknown.Values.Select(g => g.Name)) + " (Thorny / Clear Stem on the card, Plant Editor ▸ Advanced)."); } catch { } }
            // Drawing happens after all the text, with zoom on, so the user sees the routes framed
            // on screen.
            Show(doc, w.Routes, mmPerU, true);
            Say(ed, "the routes are shown in their tone (green nothing to say · amber · red) — Esc clears them.");
        }

        static void Say(Editor ed, string s) { try { ed.WriteMessage("\n" + Brand.LinePrefix + " LSROUTES › " + s); } catch { } }

        /// <summary>
        /// The any flag seeds the box from the first real point, so the box never starts from
        /// Extents3d's default value.
        /// </summary>
        static void Grow(ref Extents3d box, ref bool any, Point3d p)
        {
            if (!any) { box = new Extents3d(p, p); any = true; return; }
            box.AddPoint(p);
        }

        /// <summary>Erases the marks and buries them.</summary>
        public static void Clear()
        {
            if (_marks.Count == 0) { return; }
            TransientManager tm = TransientManager.CurrentTransientManager;
            IntegerCollection none = new IntegerCollection();
            foreach (DBObject m in _marks) { TransientGraveyard.EraseAndBury(tm, m, none); }
            _marks.Clear();
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen(); } catch { }
        }

        /// <summary>
        /// This guard keeps at most one idle handler hooked at a time.
        /// </summary>
        static bool _watching;

        static void WatchEsc()
        {
            if (_watching) { return; }
            _watching = true;
            EventHandler idle = null;
            // On each idle tick, the handler removes itself once the marks are gone or no document
            // is open. Otherwise it clears everything when Escape is held down.
            idle = delegate
            {
                if (_marks.Count == 0 || Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= idle;
                    _watching = false;
                    return;
                }
                try
                {
                    if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.Escape))
                    {
                        Clear();
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= idle;
                        _watching = false;
                    }
                }
                catch { }
            };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += idle;
        }
    }
}
