using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Gi = Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core.Laying;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>
    /// <para>Shows a picture as transient lines and texts — <see cref="ILayInk"/> over the
    /// transient manager. Each stroke becomes a run of lines, each text a DBText.</para>
    /// </summary>
    internal sealed class LayInkLines : ILayInk
    {
        private readonly LayInkFrame _frame;

        /// <summary>The number of transients on the screen.</summary>
        public int Live => _g.Count;

        private readonly List<DBObject> _g = new List<DBObject>();
        private readonly IntegerCollection _ints = new IntegerCollection();

        public LayInkLines(LayInkFrame frame)
        {
            _frame = frame;
        }

        public void Show(LayPicture p)
        {
            // Without repaint, since the new picture repaints once at the end.
            Clear(false); // the previous picture goes first
            if (p == null)
                return;
            TransientManager tm;
            try
            {
                tm = TransientManager.CurrentTransientManager;
            }
            catch (System.Exception e)
            {
                LandscapeSuite.Core.Fault.Note("LayInkLines.Show", e);
                return;
            }
            // An entity that cannot be added is disposed and not tracked, so _g holds only
            // transients that are on the screen.
            void Add(Entity e)
            {
                try
                {
                    tm.AddTransient(e, TransientDrawingMode.DirectShortTerm, 128, _ints);
                    _g.Add(e);
                    LayGhostRegistry.Added(e, _ints);
                }
                catch
                {
                    try
                    {
                        e.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            var w = LayInkWorld.Of(p, _frame);
            foreach (var s in w.Strokes)
            {
                short col = LayInkColours.Aci(s.Ink);
                // A two-point stroke is one line, with no closing segment even when marked closed
                // or filled.
                if (s.Pts.Length == 2)
                    Add(new Line(s.Pts[0], s.Pts[1]) { ColorIndex = col });
                else
                {
                    for (int i = 0; i + 1 < s.Pts.Length; i++)
                        Add(new Line(s.Pts[i], s.Pts[i + 1]) { ColorIndex = col });
                    // Filled areas have no fill here; they show only as their outline.
                    if (s.Closed || s.Filled) // the closing segment, last point to first
                    {
                        if (s.Pts.Length > 2)
                            Add(new Line(s.Pts[s.Pts.Length - 1], s.Pts[0]) { ColorIndex = col });
                    }
                }
            }
            foreach (var t in w.Texts)
            {
                try
                {
                    // Plain turns × into x and › into >, since DBText here uses no chip style.
                    var d = new DBText { Normal = w.ViewDir, Position = t.At, Height = t.H, TextString = LayInkFonts.Plain(t.Text) };
                    d.ColorIndex = (int)LayInkColours.Aci(t.Ink);
                    try
                    {
                        // along the text's own direction, measured in the view plane
                        double[] h, v2;
                        LandscapeSuite.Core.Lay.LayFrame.Axes(new double[] { w.ViewDir.X, w.ViewDir.Y, w.ViewDir.Z }, out h, out v2);
                        // Rotation is the angle of t.Right within the view plane: atan2 of its
                        // components on the plane's vertical and horizontal axes. For example,
                        // Right along h gives 0, and along v2 gives π/2.
                        d.Rotation = Math.Atan2(t.Right.X * v2[0] + t.Right.Y * v2[1] + t.Right.Z * v2[2], t.Right.X * h[0] + t.Right.Y * h[1] + t.Right.Z * h[2]);
                    }
                    catch
                    {
                    }
                    Add(d);
                }
                catch
                {
                }
            }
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
            Clear(true);
        }

        private void Clear(bool repaint)
        {
            if (_g.Count > 0)
            {
                try
                {
                    // Reads the current manager first, so a fault with no drawing open is caught
                    // here rather than during erasing.
                    _ = TransientManager.CurrentTransientManager;
                }
                catch
                {
                }
                foreach (var e in _g)
                {
                    LayGhostRegistry.Erase(e, _ints);
                }
                _g.Clear();
            }
            if (repaint)
            {
                try
                {
                    Application.UpdateScreen();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// <para>The ink's text drawing. A text drawn with its own declared face keeps that
    /// face. A text with no face that holds a non-ASCII mark (×, ·, ›) is drawn with the
    /// Arial chip. Where drawing with a face fails, the text is drawn plain.</para>
    /// </summary>
    internal static class LayInkFonts
    {
        private static TextStyle _chip;
        private static bool _chipTried;

        /// <summary>The Arial text style, built once; null when arial.ttf is not in the
        /// fonts folder or the style cannot be built.</summary>
        public static TextStyle Chip
        {
            get
            {
                // Tried once only, so a missing font is not looked up again on every text.
                if (_chipTried)
                    return _chip;
                _chipTried = true;
                try
                {
                    string fonts = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
                    if (string.IsNullOrEmpty(fonts) || !System.IO.File.Exists(System.IO.Path.Combine(fonts, "arial.ttf")))
                        return null; // no chip: texts are drawn plain
                    // Character set 34 and size 1.0; the real size, width and slant are set on
                    // each draw.
                    _chip = new TextStyle { Font = new FontDescriptor("Arial", false, false, 0, 34), TextSize = 1.0 };
                }
                catch
                {
                  _chip = null;
                }
                return _chip;
            }
        }

        /// <summary>True when the text holds ×, · or ›.</summary>
        public static bool Wide(string s)
        {
            // Only ×, · and › count; · has no Plain substitute and so is drawn as it is.
            return s != null && (s.IndexOf('\u00D7') >= 0 || s.IndexOf('\u00B7') >= 0 || s.IndexOf('\u203A') >= 0);
        }

        /// <summary>The text with × as x and › as >; empty for null.</summary>
        public static string Plain(string s)
        {
            if (s == null)
                return "";
            return s.Replace('\u00D7', 'x').Replace('\u203A', '>');
        }

        /// <summary>Draws one text at its own size: with its declared face, or the chip
        /// where it has none and needs one, and otherwise as plain text.</summary>
        public static void Text(Autodesk.AutoCAD.GraphicsInterface.Geometry g, LayInkWorld.Label t, Vector3d normal)
        {
            // A declared face is used even when the text has no wide marks.
            var chip = t.Face as TextStyle; // the graphics interface's TextStyle, not the database's
            var plain = t.Text ?? "";
            if (chip == null && Wide(plain))
                chip = Chip;
            if (chip != null)
            {
                try
                {
                    // The shared chip is changed for each text, so every draw must set all three
                    // values before calling Text.
                    chip.TextSize = t.H;
                    chip.XScale = t.Width;
                    chip.ObliquingAngle = t.Oblique;
                    g.Text(t.At, normal, t.Right, plain, true, chip);
                    return;
                }
                catch
                {
                    // a face that will not draw falls back to the plain text below
                }
            }
            // Plain text is drawn at the same height, width and slant as the face would have used.
            g.Text(t.At, normal, t.Right, t.H, t.Width, t.Oblique, Plain(plain));
        }
    }
}
