using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core.Laying;
using GI = Autodesk.AutoCAD.GraphicsInterface;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>
    /// Shows a picture through a drawable overrule registered on <see cref="Line"/>. One
    /// marker line is added as a transient, and the overrule draws the picture's strokes,
    /// filled areas and texts in place of that marker. Every other line draws as usual.
    /// Each step runs inside its own guard, and a fault is noted.
    /// </summary>
    internal sealed class LayInkOverrule : ILayInk
    {
        /// <summary>The marker line (colour 8, grey) the overrule draws for.</summary>
        private Line _marker;
        private LayInkOverruleRule _rule;
        private bool _registered;
        private readonly IntegerCollection _ints = new IntegerCollection();
        private readonly LayInkFrame _frame;

        public LayInkOverrule(LayInkFrame frame)
        {
            _frame = frame;
        }

        /// <summary>The number of pictures pushed to the screen.</summary>
        public int Pushes { get; private set; }
        /// <summary>The number of times the marker was drawn; 0 while there is no rule.</summary>
        public int Draws => _rule != null ? _rule.Draws : 0;
        /// <summary>1 while the marker is on the screen.</summary>
        public int Live => _marker != null ? 1 : 0;

        public void Show(LayPicture p)
        {
            if (p == null)
                return;
            var w = LayInkWorld.Of(p, _frame);
            try
            {
                var tm = TransientManager.CurrentTransientManager;
                if (_rule == null)
                    _rule = new LayInkOverruleRule();
                // The world is swapped before any redraw, so the next WorldDraw of the marker
                // shows this picture.
                _rule.World = w;
                if (!_registered)
                {
                    // The custom filter makes the rule ask IsApplicable for each line, so only the
                    // marker is overruled; it is set once, before the first registration.
                    _rule.SetCustomFilter();
                    Overrule.AddOverrule(RXClass.GetClass(typeof(Line)), _rule, false);
                    LayGhostRegistry.RuleAdded(RXClass.GetClass(typeof(Line)), _rule);
                    _registered = true;
                    // Registration alone does not draw; overruling stays on afterwards, since
                    // other overrules may rely on it.
                    if (!Overrule.Overruling)
                        Overrule.Overruling = true;
                }
                if (_marker == null)
                {
                    // The marker spans the picture's Min to Max, so its extents cover what the
                    // overrule draws in its place; a marker smaller than the picture could be left
                    // out of a redraw.
                    _marker = new Line(w.Min, w.Max) { ColorIndex = 8 };
                    // The rule recognises the marker by this unmanaged address alone, so it must
                    // be set before the marker is added and drawn.
                    _rule.Marker = _marker.UnmanagedObject;
                    // Added once and then only updated, so later pictures reuse one transient
                    // rather than stacking new ones.
                    tm.AddTransient(_marker, TransientDrawingMode.DirectShortTerm, 128, _ints);
                    LayGhostRegistry.Added(_marker, _ints);
                }
                else
                {
                    // A failed move keeps the old extents; the new picture is still drawn through
                    // UpdateTransient below.
                    try
                    {
                        _marker.StartPoint = w.Min;
                        _marker.EndPoint = w.Max;
                    }
                    catch
                    {
                    }
                    tm.UpdateTransient(_marker, _ints);
                }
                Pushes++;
            }
            catch (System.Exception e)
            {
                LandscapeSuite.Core.Fault.Note("LayInkOverrule.Show — the ghost was not pushed", e);
            }
            // The screen is repainted even when the push failed, so a partial state is shown
            // rather than a stale one.
            try
            {
                Application.UpdateScreen();
            }
            catch
            {
            }
        }

        public void Clear()
        {
            try
            {
                if (_marker != null)
                {
                    // The field is cleared before erasing, so a fault in Erase still leaves Live
                    // at 0 and the next Show adds a fresh marker.
                    var m = _marker;
                    _marker = null;
                    LayGhostRegistry.Erase(m, _ints);
                }
            }
            catch (System.Exception e)
            {
                LandscapeSuite.Core.Fault.Note("LayInkOverrule.Clear — the ghost's transient", e);
            }
            try
            {
                if (_registered)
                {
                    Overrule.RemoveOverrule(RXClass.GetClass(typeof(Line)), _rule);
                    LayGhostRegistry.RuleRemoved(_rule);
                    _registered = false;
                }
            }
            catch (System.Exception e)
            {
                LandscapeSuite.Core.Fault.Note("LayInkOverrule.Clear — the overrule", e);
            }
            // With the marker address cleared, Mine is false for every line, so a rule still
            // registered after a failed removal draws nothing of its own.
            if (_rule != null)
            {
                _rule.Marker = IntPtr.Zero;
                _rule.World = null;
            }
            try
            {
                Application.UpdateScreen();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The overrule itself — registered on Line, applicable only to the marker, and drawing
    /// the picture in its place. Everything else falls through to base.WorldDraw.
    /// </summary>
    internal sealed class LayInkOverruleRule : DrawableOverrule
    {
        /// <summary>The marker's unmanaged address.</summary>
        public IntPtr Marker;
        /// <summary>The picture drawn for the marker: its strokes, filled areas and texts.</summary>
        public LayInkWorld World;
        /// <summary>The number of times the marker was drawn.</summary>
        public int Draws;

        /// <summary>Set once a drawing fault has been noted, so it is noted only once.</summary>
        private static bool _noted;
        /// <summary>
        /// True only for the marker: a zero Marker never matches, and any fault reading the address
        /// counts as not the marker.
        /// </summary>
        private bool Mine(RXObject o)
        {
            try
            {
                var w = o as DisposableWrapper;
                return w != null && Marker != IntPtr.Zero && w.UnmanagedObject == Marker;
            }
            catch
            {
                return false;
            }
        }

        public override bool IsApplicable(RXObject overruledSubject)
        {
            return Mine(overruledSubject);
        }

        public override bool WorldDraw(Drawable drawable, WorldDraw wd)
        {
            if (!Mine(drawable))
            {
                // Anything but the marker draws as it would without the overrule.
                try
                {
                    return base.WorldDraw(drawable, wd);
                }
                catch
                {
                    // A fault in the normal draw reports the line as drawn, so one failing line
                    // does not stop the rest.
                    return true;
                }
            }
            Draws++;
            var w = World;
            // With no world the marker draws nothing, not even itself.
            if (w == null)
                return true;
            try
            {
                var traits = wd.SubEntityTraits;
                var g = wd.Geometry;
                foreach (var s in w.Strokes)
                {
                    byte r, gg, b, a;
                    LayInkColours.Of(s.Ink, s.Rgb, out r, out gg, out b, out a);
                    traits.TrueColor = new EntityColor(r, gg, b);
                    // Fewer than three points cannot form an area, so such a "filled" stroke falls
                    // through and draws as lines.
                    if (s.Filled && s.Pts.Length >= 3)
                    {
                        try
                        {
                            traits.Transparency = new Transparency(a);
                        }
                        catch
                        {
                        }
                        // a filled area, drawn as one polygon
                        traits.FillType = FillType.FillAlways;
                        g.Polygon(new Point3dCollection(s.Pts));
                        // Fill and transparency are reset after each area, since traits carry over
                        // to later strokes and the texts.
                        traits.FillType = FillType.FillNever;
                        if (a != 255)
                        {
                            try
                            {
                                traits.Transparency = new Transparency((byte)255);
                            }
                            catch
                            {
                            }
                        }
                        continue;
                    }
                    for (int i = 0; i + 1 < s.Pts.Length; i++)
                        g.WorldLine(s.Pts[i], s.Pts[i + 1]);
                    // A closed stroke of two points already has its one segment; closing it would
                    // draw it twice.
                    if (s.Closed && s.Pts.Length > 2)
                        g.WorldLine(s.Pts[s.Pts.Length - 1], s.Pts[0]);
                }
                foreach (var t in w.Texts)
                {
                    byte r, gg, b, a;
                    LayInkColours.Of(t.Ink, t.Rgb, out r, out gg, out b, out a);
                    traits.TrueColor = new EntityColor(r, gg, b);
                    LayInkFonts.Text(g, t, w.ViewDir);
                }
            }
            catch (System.Exception e)
            {
                // what was drawn stays; the fault is noted once
                if (!_noted)
                {
                    _noted = true;
                    LandscapeSuite.Core.Fault.Note("LayInkOverruleRule.WorldDraw — the ghost drew part of itself", e);
                }
            }
            // True tells the graphics system the drawing is complete, with no viewport-specific
            // pass.
            return true;
        }
    }
}
