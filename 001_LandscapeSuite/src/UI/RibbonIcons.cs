/*
 * Draws Ribbon and menu icons entirely from vector path strings, with no bitmap art. Spec maps
 * each Id to an ordered list of layers for either a 32-unit or a 16-unit grid. The path strings
 * are built by small composers (Rect, Circ, Gear, Canopy, Canopies, PaintBoard) or written inline.
 * Render picks the grid from the requested pixel size, chooses inks from a palette and a
 * light/dark/neutral hint, draws every layer into a DrawingVisual and rasterises it to a frozen
 * square bitmap, returning null on any exception. The public, mutable Current palette is shared
 * state: every call that passes no palette reads it, and MenuIcon does too. MenuIcon converts the
 * 16-pixel rendering into a System.Drawing.Icon and caches it per Id under a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfMedia = System.Windows.Media;

namespace LandscapeSuite.UI
{
    // Vector Ribbon glyphs, rendered from Geometry path data — no bitmap art, so every
    // size is drawn from the same artwork.

    public static class RibbonIcons
    {
        /// <summary>
        /// Packs a 0xRRGGBB integer into an opaque Color. Each shift moves one channel into the low
        /// byte, and the byte cast drops the higher bits. For example, 0x7F8C98 gives R=0x7F,
        /// G=0x8C (the low byte of 0x7F8C) and B=0x98. FromRgb always sets alpha to 255, so no ink
        /// built here can be translucent.
        /// </summary>
        static Color C(int rgb) { return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb); }

        // One value per Ribbon item; the artwork for each is resolved through Spec().
        public enum Id
        {
            /// <summary>
            /// Spec has a case for every named value here, and each case returns both a 32-grid and
            /// a 16-grid layer list. MenuIcon also uses these values as its cache keys.
            /// </summary>
            Suite, LibSoft, LibHard, LibLight, LibFurn, ProjectItems, PlacePlant, PlaceHard,
            UpdateTags, Schedules, Codes, Symbols, Tag, TagPrefs, Tables, Health, Match,
            Settings, Boq, Drawings, Sheets, ProjectInfo, Test, Account, Jobs, Presentation,
            PresentationSettings, PresentationPalette, TagAll, TagSelected, TagRun, GroupTag,
            MirrorLR, MirrorUD, CheckClash, TagPlace, SuiteMark, OpenCard, SelectTagged,
            TagBack, PlaceAlong, PlaceFill, Assign, Layers, ChangeTo, TagCoords, SetOut,
            AsItPrints, Snapshots, MakeSheets, Border, LibSite,
        }

        // ===================== palette + theme =====================
        //
        // One declarative path spec per glyph; the inks decide colour per theme:
        //     Line    the strokes
        //     Mass    structure/mass: canopies, solid blocks
        //     Accent  punctuation: the highlighted part of each glyph
        //     Clash   the clashing pair; fixed colour, independent of the palette
        //     None    layer not drawn
        public static readonly RibbonIcons.Palette Steel = new RibbonIcons.Palette("Steel + green + amber",
            new RibbonIcons.Inks(C(0x7F8C98), C(0x6FA35C), C(0xD9822B)),
            new RibbonIcons.Inks(C(0x7F8C98), C(0x5E9450), C(0xC9731F)),
            new RibbonIcons.Inks(C(0xFFFFFF), C(0x7FB069), C(0xE8964A)));
        /// <summary>
        /// Uses the same three-variant layout as Steel: neutral, on-light and on-dark inks, in that
        /// order. It affects drawing only when it is assigned to Current or passed to Render.
        /// </summary>
        public static readonly RibbonIcons.Palette Blue = new RibbonIcons.Palette("Suite blue",
            new RibbonIcons.Inks(C(0x4880BC), C(0x4880BC), C(0x2F5C8F)),
            new RibbonIcons.Inks(C(0x2F5C8F), C(0x4880BC), C(0x2F5C8F)),
            new RibbonIcons.Inks(C(0x4880BC), C(0x4880BC), C(0xC6D8EC)));

        /// <summary>
        /// An immutable set of three colours for one theme. BrushOf reads Line, Mass or Accent from
        /// it according to a layer's ink; Clash and None never touch it.
        /// </summary>
        public sealed class Inks
        {
            public readonly Color Line, Mass, Accent;
            public Inks(Color line, Color mass, Color accent) { Line = line; Mass = mass; Accent = accent; }
        }

        // Live palette used when no palette is passed to Render.
        public static RibbonIcons.Palette Current = RibbonIcons.Steel;

        /// <summary>
        /// A named group of three Inks sets, one per theme signal, chosen through For. The
        /// constructor argument order (neutral, onLight, onDark) is the order Steel and Blue pass
        /// their Inks in.
        /// </summary>
        public sealed class Palette
        {
            public readonly string Name;
            public readonly RibbonIcons.Inks Neutral, OnLight, OnDark;
            public Palette(string name, RibbonIcons.Inks neutral, RibbonIcons.Inks onLight, RibbonIcons.Inks onDark)
            {
                Name = name; Neutral = neutral; OnLight = onLight; OnDark = onDark;
            }
            // null = "no signal": the neutral inks are used.
            public RibbonIcons.Inks For(bool? darkTheme)
            {
                // Maps the hint to inks: true selects OnDark and false selects OnLight. The
                // one-argument Render passes null and so gets Neutral. MenuIcon passes false and
                // so always gets OnLight.
                if (!darkTheme.HasValue) return this.Neutral;
                if (darkTheme.Value) return this.OnDark;
                return this.OnLight;
            }
        }

        // ===================== rendering =====================

        public static BitmapSource Render(Id id, int px)
        {
            // Reads Current at the moment of the call. A bitmap already returned keeps the colours
            // it was drawn with, even if Current is replaced afterwards.
            return Render(id, px, Current, null);
        }

        /// <summary>
        /// Builds the icon in three stages. It resolves inks from the palette and the theme hint,
        /// then draws each layer of Spec(id, small) into a DrawingVisual, scaled from grid units to
        /// pixels. Finally it rasterises that visual into a px-by-px RenderTargetBitmap. The result
        /// is frozen and square, and it has a transparent background wherever no layer paints.
        /// </summary>
        public static BitmapSource Render(Id id, int px, Palette palette, bool? darkTheme)
        {
            // Any exception is caught and turned into a null return, whether from Geometry.Parse
            // rejecting a path string, from drawing, or from rasterising. Callers must therefore
            // handle null rather than an exception.
            try
            {
                // A null palette falls back to Current. If Current has itself been set to null, it
                // falls back to Steel, so For is never called on a null palette.
                if (palette == null) palette = Current ?? Steel;
                var inks = palette.For(darkTheme);
                // Below 24px the 16-grid artwork is used; otherwise the 32-grid artwork,
                // scaled to the requested size.
                bool small = px < 24;
                // Worked cases: px 20 uses the 16-grid with scale 1.25. px 24 uses the 32-grid
                // with scale 0.75. px 48 uses the 32-grid with scale 1.5. px 16 and px 32 both
                // give scale 1 and draw at the artwork's native size.
                double native = small ? 16.0 : 32.0;
                double scale = px / native;
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    // The tolerance treats a scale that is effectively 1 as exact. In that case no
                    // transform is pushed, and this flag also decides whether the matching Pop
                    // runs.
                    bool scaled = Math.Abs(scale - 1.0) > 0.000001;
                    // The transform scales pen thickness as well as coordinates. A 2.0-unit stroke
                    // on the 32-grid therefore comes out 1.5 pixels wide at px 24 and 3 pixels
                    // wide at px 48.
                    if (scaled) dc.PushTransform(new ScaleTransform(scale, scale));
                    // Layers are painted in array order, so later layers cover earlier ones.
                    // CheckClash relies on this: it paints its red lens first, and the two rings
                    // are then stroked over the lens edges.
                    foreach (var ly in Spec(id, small))
                    {
                        // Each path string is parsed anew on every render; nothing is cached at
                        // this level. A leading "F0" in the string selects the even-odd fill rule,
                        // which is how Canopy cuts its centre hole. Freezing makes the geometry
                        // read-only before it is drawn.
                        var geo = WpfMedia.Geometry.Parse(ly.Path);
                        geo.Freeze();
                        // BrushOf returns null for Ink.None. DrawGeometry treats a null brush as
                        // no fill and a null pen as no outline, so a layer draws only the parts
                        // its inks name.
                        var fill = BrushOf(ly.Fill, inks);
                        Pen pen = null;
                        if (ly.Stroke != Ink.None)
                        {
                            pen = new Pen(BrushOf(ly.Stroke, inks), ly.Width);
                            // Flat caps make each stroke stop exactly at its path endpoint, so the
                            // coordinates in Spec are the visible extents. With the mitre limit at
                            // 2, a 90° corner (ratio 1/sin 45° ≈ 1.41) keeps its full sharp mitre.
                            // Joins sharper than 60° (ratio above 2) are clipped instead of
                            // spiking out.
                            pen.StartLineCap = PenLineCap.Flat; pen.EndLineCap = PenLineCap.Flat;
                            pen.LineJoin = PenLineJoin.Miter; pen.MiterLimit = 2.0;
                            // Dashed layers: 2 on / 1.6 off in logical units.
                            if (ly.Dashed && ly.Width > 0) pen.DashStyle =
                                new DashStyle(new double[] { 2.0 / ly.Width, 1.6 / ly.Width }, 0);
                            // The pen is frozen after all its properties are set; a frozen pen can
                            // no longer be changed.
                            pen.Freeze();
                        }
                        dc.DrawGeometry(fill, pen, geo);
                    }
                    // Pops the ScaleTransform pushed above. It runs under the same condition, so
                    // the push and the pop stay paired.
                    if (scaled) dc.Pop();
                }
                // At 96 DPI one device-independent unit equals one pixel, so the scaled drawing
                // maps straight onto the px-by-px target. Pbgra32 (premultiplied alpha) is the
                // format RenderTargetBitmap accepts.
                var bmp = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(dv);
                // Freezing makes the bitmap read-only, so it can be shared and read from threads
                // other than the one that rendered it.
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>
        /// Chooses a colour role per layer, separately for fill and stroke. None means that role is
        /// not drawn. Clash takes its colour from BrushOf itself rather than from any palette.
        /// </summary>
        enum Ink { None, Line, Mass, Accent, Clash }
        /// <summary>
        /// Creates a new frozen SolidColorBrush on every call, with no caching, so each layer of
        /// each render gets its own brush.
        /// </summary>
        static WpfMedia.Brush BrushOf(Ink ink, RibbonIcons.Inks inks)
        {
            Color c;
            switch (ink)
            {
                case Ink.Line:   c = inks.Line;   break;
                case Ink.Mass:   c = inks.Mass;   break;
                case Ink.Accent: c = inks.Accent; break;
                // Clash keeps a fixed warm red, independent of the palette.
                case Ink.Clash:  c = C(0xE0503C); break;
                // Ink.None, and any value outside the listed cases, yields no brush. Render reads
                // a null fill as "no fill", and it creates no pen at all when the stroke ink is
                // None.
                default: return null;
            }
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// One geometry with an optional fill ink and an optional stroke ink. The constructor
        /// accepts both together, though the L, S, F and D helpers each set only one of them.
        /// </summary>
        sealed class Layer
        {
            public readonly Ink Fill, Stroke;
            public readonly double Width;   // logical px on the grid; 0 = no stroke
            public readonly string Path;    // geometry mini-language (Geometry.Parse)
            public readonly bool Dashed;    // stroke with a 2/1.6 dash
            /// <summary>
            /// The four-argument form always builds a solid (undashed) stroke; only D passes true
            /// for the dash flag.
            /// </summary>
            public Layer(Ink fill, Ink stroke, double width, string path) : this(fill, stroke, width, path, false) { }
            public Layer(Ink fill, Ink stroke, double width, string path, bool dashed)
            { Fill = fill; Stroke = stroke; Width = width; Path = path; Dashed = dashed; }
        }

        /// <summary>
        /// Strokes the path in Line ink with no fill, the most common layer in Spec.
        /// </summary>
        static Layer L(double w, string path) { return new Layer(Ink.None, Ink.Line, w, path); }
        /// <summary>
        /// Strokes in a chosen ink, usually Accent. CheckClash and AsItPrints use it with Ink.Line
        /// to set a width on a Line-coloured ring or outline.
        /// </summary>
        static Layer S(Ink ink, double w, string path) { return new Layer(Ink.None, ink, w, path); }
        /// <summary>
        /// Fills without stroking: width 0 and Stroke None, so Render creates no pen for this
        /// layer.
        /// </summary>
        static Layer F(Ink ink, string path) { return new Layer(ink, Ink.None, 0, path); }
        /// <summary>
        /// Dashed stroke, used only by the selection box of TagSelected and the mirror axes of
        /// MirrorLR and MirrorUD.
        /// </summary>
        static Layer D(Ink ink, double w, string path) { return new Layer(Ink.None, ink, w, path, true); }

        // ------------------- path composers (Geometry mini-language) -------------------

        static string N(double v)
        {
            // Uses the invariant culture so the decimal separator is always a point. In a culture
            // that writes 12,5, the path parser would read the comma as a coordinate separator.
            // "0.###" rounds to three decimals and drops trailing zeros: 12.5 becomes "12.5", 3.0
            // becomes "3", 4.02734 becomes "4.027".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        static string Rect(double x, double y, double w, double h)
        {
            // Traces the four corners clockwise from the top-left and closes the path.
            // Rect(4,4,24,24) gives "M4,4 L28,4 L28,28 L4,28 Z".
            return "M" + N(x) + "," + N(y) + " L" + N(x + w) + "," + N(y) +
                   " L" + N(x + w) + "," + N(y + h) + " L" + N(x) + "," + N(y + h) + " Z";
        }

        static string Circ(double cx, double cy, double r)
        {
            // Draws a full circle as two 180° arcs, from the leftmost point to the rightmost point
            // and back. Circ(7,7,3.5) gives "M3.5,7 A3.5,3.5 0 1 1 10.5,7 A3.5,3.5 0 1 1 3.5,7 Z".
            return "M" + N(cx - r) + "," + N(cy) + " A" + N(r) + "," + N(r) + " 0 1 1 " +
                   N(cx + r) + "," + N(cy) + " A" + N(r) + "," + N(r) + " 0 1 1 " + N(cx - r) + "," + N(cy) + " Z";
        }

        static string Gear(double cx, double cy, double rOut, double rIn, int teeth)
        {
            var sb = new StringBuilder();
            // Each tooth takes four vertices, two on the outer radius followed by two on the inner
            // radius. Straight lines between them give flat tooth tops, flat roots and sloped
            // flanks.
            int n = teeth * 4;
            for (int i = 0; i < n; i++)
            {
                double r = (i % 4 < 2) ? rOut : rIn;   // half of each period on the outer radius
                // Vertices are spaced 2π/n apart, starting half a step clockwise from straight up
                // (y grows downward). With 8 teeth, n is 32 and the step is 11.25°, so the first
                // vertex sits at −84.375°.
                double a = -Math.PI / 2 + (i + 0.5) * 2 * Math.PI / n;
                double x = cx + r * Math.Cos(a), y = cy + r * Math.Sin(a);
                // The first vertex opens the figure with M and every later one adds a straight L
                // segment. The Z appended after the loop closes the outline back to the start.
                sb.Append(i == 0 ? "M" : " L").Append(N(x)).Append(',').Append(N(y));
            }
            sb.Append(" Z");
            return sb.ToString();
        }

        // Scalloped canopy: an n-lobe outline, even-odd filled around an optional
        // centre hole. The first point sits straight above the centre.
        static string Canopy(double cx, double cy, double R, int n, double hole)
        {
            // "F0 " selects even-odd filling. When the canopy is filled, the optional hole circle
            // is therefore left empty. Stroked canopies draw both outlines either way.
            var sb = new StringBuilder("F0 ");
            // The straight distance between neighbouring lobe points is 2R·sin(π/n); each arc's
            // radius is 0.6 of that. For R=5 and n=8 the points are about 3.83 apart and the arc
            // radius is about 2.30. Because that radius exceeds half the distance, each arc has a
            // real curve, about 0.27 of the gap deep.
            double chord = 2 * R * Math.Sin(Math.PI / n) * 0.6;
            // The loop computes n+1 points. The last point lands on the first after N's rounding,
            // so the final arc closes the outline at the top.
            for (int i = 0; i <= n; i++)
            {
                double a = -Math.PI / 2 + i * 2 * Math.PI / n;
                double x = cx + R * Math.Cos(a), y = cy + R * Math.Sin(a);
                // Canopy(10,18,5,8,1.5) starts at (10,13), five units straight above the centre,
                // and then sweeps round through eight lobes.
                if (i == 0) sb.Append("M" + N(x) + "," + N(y));
                else sb.Append(" A" + N(chord) + "," + N(chord) + " 0 0 1 " + N(x) + "," + N(y));
            }
            sb.Append(" Z");
            // A hole of zero or less adds nothing, so the outline stays solid when filled.
            if (hole > 0) sb.Append(" " + Circ(cx, cy, hole));
            return sb.ToString();
        }

        // Several canopies combined into one even-odd path: the leading fill rule is
        // kept once and stripped from the rest.
        static string Canopies(params string[] each)
        {
            // The fill rule can appear only at the very start of a path string. So "F0" is written
            // once, and each part's own "F0 " prefix is removed before appending. A part without
            // that prefix is appended unchanged. Because the fill rule is even-odd, any area where
            // two canopies overlap would be left unfilled.
            var sb = new StringBuilder("F0");
            foreach (var e in each) sb.Append(' ').Append(e.StartsWith("F0 ", StringComparison.Ordinal)
                ? e.Substring(3) : e);
            return sb.ToString();
        }

        // Painter's palette: a large arc from a1 round to a2, closed by a small inward arc.
        static string PaintBoard(double cx, double cy, double R, double a1, double a2, double rb)
        {
            // Converts an angle in degrees to a point on radius R. With y downward, increasing
            // angles move clockwise on screen.
            Func<double, string> pt = a =>
            {
                double r = a * Math.PI / 180;
                return N(cx + R * Math.Cos(r)) + "," + N(cy + R * Math.Sin(r));
            };
            // The first arc (large-arc 1, sweep 0) takes the long way round. With a1=30 and a2=75
            // that covers 315° of rim and leaves a 45° gap. The second arc (radius rb, sweep 1)
            // closes that gap from a2 back to a1. For R=13 the two gap points are about 9.95
            // apart, so rb 5.5 exceeds the half-distance of about 4.97 and the closing arc can
            // connect them.
            return "M" + pt(a1) + " A" + N(R) + "," + N(R) + " 0 1 0 " + pt(a2) +
                   " A" + N(rb) + "," + N(rb) + " 0 0 1 " + pt(a1) + " Z";
        }

        // ------------------- the glyphs (32-grid and 16-grid) -------------------

        static readonly string Pick32 =
            "M20,20 H26 V26 H20 Z M23,17 V20 M23,26 V29 M17,23 H20 M26,23 H29";

        /// <summary>
        /// The 16-grid pick cross: a 2-unit square with a tick on each side, stroked in Accent at
        /// the lower right. Pick32 is the 32-grid version. PlacePlant, PlaceHard, PlaceAlong and
        /// PlaceFill each share them.
        /// </summary>
        static readonly string Pick16 =
            "M10.5,9.5 H12.5 V11.5 H10.5 Z M11.5,7.5 V9.5 M11.5,11.5 V14 M9,10.5 H10.5 M12.5,10.5 H14";

        /// <summary>
        /// Returns a new array on every call, with coordinates in grid units (0–32, or 0–16 when
        /// small). Most 16-grid strokes are 1.0 wide on half-unit coordinates. At 16 pixels, with
        /// scale 1, a line at x=1.5 then covers exactly the pixel column from 1 to 2 instead of
        /// blurring across two.
        /// </summary>
        static Layer[] Spec(Id id, bool small)
        {
            switch (id)
            {
                case Id.Suite:
                    // One canopy beside a list on a titled sheet.
                    if (!small) return new[] {
                        F(Ink.Line, "M2,1 H30 V7 H2 Z"),
                        L(2.0, "M3,2 H29 V30 H3 Z M17,7 V29"),
                        F(Ink.Mass, Canopy(10, 18, 5, 8, 1.5)),
                        L(2.0, "M17,12 H29 M17,17 H29 M17,22 H29 M23,7 V11 M20,13 V16 M26,13 V16 M23,18 V21 M20,23 V29 M26,23 V29")
                    };
                    // The 16-grid Suite keeps the title bar, frame and list but replaces the
                    // scalloped canopy with a plain filled circle.
                    return new[] {
                        F(Ink.Line, "M1,1 H15 V4 H1 Z"),
                        L(1.0, "M1.5,1.5 H14.5 V14.5 H1.5 Z M8.5,4 V14"),
                        F(Ink.Mass, Circ(5, 9, 2.5)),
                        L(1.0, "M9,7.5 H14 M9,10.5 H14 M11.5,4 V7 M11.5,11 V14")
                    };

                case Id.LibSoft:    // plant canopy with accent ring
                    // The canopy is stroked rather than filled, so its "F0" prefix has no effect,
                    // and a hole of 0 adds no inner circle.
                    if (!small) return new[] {
                        L(2.0, Canopy(12.5, 12.5, 9.5, 8, 0)),
                        F(Ink.Line, Circ(12.5, 12.5, 1.6)),
                        S(Ink.Accent, 2.0, Circ(25, 25, 4))
                    };
                    return new[] {
                        L(1.0, Canopy(6.5, 6.5, 5, 7, 0)),
                        F(Ink.Line, Circ(6.5, 6.5, 1.0)),
                        S(Ink.Accent, 1.0, Circ(12.5, 12.5, 2.5))
                    };

                case Id.LibHard:    // paving bond
                    // The accent rectangle spans x 10–22 and y 12–20. That is the central paver of
                    // the middle course, bounded by the joints at x=10 and x=22 drawn in the layer
                    // before.
                    if (!small) return new[] {
                        L(2.0, Rect(4, 4, 24, 24)),
                        L(2.0, "M4,12 H28 M4,20 H28 M16,4 V12 M10,12 V20 M22,12 V20 M16,20 V28"),
                        S(Ink.Accent, 2.0, Rect(10, 12, 12, 8))
                    };
                    return new[] {
                        L(1.0, Rect(1.5, 2.5, 13, 12)),
                        L(1.0, "M1.5,6.5 H14.5 M1.5,10.5 H14.5 M7.5,2.5 V6.5 M4.5,6.5 V10.5 M10.5,6.5 V10.5 M7.5,10.5 V14.5"),
                        S(Ink.Accent, 1.0, Rect(4.5, 6.5, 6, 4))
                    };

                case Id.LibSite:    // bonded wall with a coping band
                    // The coping band Rect(2,6,28,5) ends at y=11, where the wall outline begins,
                    // and it overhangs the wall by 2 units on each side.
                    if (!small) return new[] {
                        L(2.0, Rect(4, 11, 24, 17)),
                        L(2.0, "M4,19.5 H28 M10,11 V19.5 M16,11 V19.5 M22,11 V19.5 M7,19.5 V28 M13,19.5 V28 M19,19.5 V28 M25,19.5 V28"),
                        S(Ink.Accent, 2.0, Rect(2, 6, 28, 5))
                    };
                    return new[] {
                        L(1.0, Rect(1.5, 5.5, 13, 9)),
                        L(1.0, "M1.5,10 H14.5 M5.5,5.5 V10 M10.5,5.5 V10 M3.5,10 V14.5 M8,10 V14.5 M12.5,10 V14.5"),
                        S(Ink.Accent, 1.0, Rect(0.5, 3, 15, 2.5))
                    };

                case Id.LibLight:   // lamp with accent band and light rays
                    // Each light ray is one line split into two dashes along the same slope. For
                    // example, (9,15)→(7.4,19) and (6.6,21)→(5,25) both step −0.4 in x per unit of
                    // y.
                    if (!small) return new[] {
                        L(2.0, "M11,3 H21 L25,10 H7 Z"),
                        F(Ink.Accent, Rect(10, 11, 12, 2)),
                        L(2.0, "M9,15 L7.4,19 M6.6,21 L5,25 M23,15 L24.6,19 M25.4,21 L27,25"),
                        L(2.0, "M2,28 H30")
                    };
                    return new[] {
                        L(1.0, "M5.5,1.5 H10.5 L12.5,4.5 H3.5 Z"),
                        F(Ink.Accent, Rect(5, 5, 6, 2)),
                        L(1.0, "M4.5,8 L3.6,10 M3.2,11 L2.3,13 M11.5,8 L12.4,10 M12.8,11 L13.7,13"),
                        L(1.0, "M1,14.5 H15")
                    };

                case Id.LibFurn:    // bench
                    // The seat is a filled Accent bar (y 15–18). The back rails above it and the
                    // legs below it are stroked separately, meeting the bar at y=15 and y=18.
                    if (!small) return new[] {
                        L(2.0, "M5,7 H27 M5,11 H27"),
                        L(2.0, "M8,5 V15 M24,5 V15"),
                        F(Ink.Accent, Rect(3, 15, 26, 3)),
                        L(2.0, "M7,18 V28 M25,18 V28")
                    };
                    return new[] {
                        L(1.0, "M2,3.5 H14 M2,5.5 H14"),
                        L(1.0, "M4.5,2 V8 M11.5,2 V8"),
                        F(Ink.Accent, Rect(1, 8, 14, 2)),
                        L(1.0, "M3.5,10 V14 M12.5,10 V14")
                    };

                case Id.ProjectItems:   // list with ring, square and dot markers
                    // The three list markers differ: an Accent ring, a stroked square and a filled
                    // dot. Each has a text line beginning at x=14.
                    if (!small) return new[] {
                        S(Ink.Accent, 2.0, Circ(7, 7, 3.5)),
                        L(2.0, "M14,7 H29"),
                        L(2.0, Rect(4, 13, 6, 6)),
                        L(2.0, "M14,16 H29"),
                        F(Ink.Line, Circ(7, 25, 2.0)),
                        L(2.0, "M14,25 H25")
                    };
                    return new[] {
                        S(Ink.Accent, 1.0, Circ(3.5, 3.5, 2.0)),
                        L(1.0, "M7,3.5 H15"),
                        L(1.0, Rect(1.5, 6.5, 4, 4)),
                        L(1.0, "M7,8.5 H15"),
                        F(Ink.Line, Circ(3.5, 13, 1.5)),
                        L(1.0, "M7,13.5 H13")
                    };

                case Id.PlacePlant:     // canopy with pick cross
                    // The filled canopy has a 2-unit hole cut out by the even-odd rule. The
                    // 16-grid version builds the same effect by hand, with "F0" before two
                    // concentric circles.
                    if (!small) return new[] {
                        F(Ink.Mass, Canopy(13, 13, 9, 8, 2)),
                        S(Ink.Accent, 2.0, Pick32)
                    };
                    return new[] {
                        F(Ink.Mass, "F0 " + Circ(6.5, 6.5, 4.5) + " " + Circ(6.5, 6.5, 1.0)),
                        S(Ink.Accent, 1.0, Pick16)
                    };

                case Id.PlaceHard:      // paver grid with pick cross
                    // The L-shaped outline leaves the lower-right area (x>15, y>13) empty, and
                    // Pick32 (x 17–29) sits there.
                    if (!small) return new[] {
                        L(2.0, "M3,3 H27 V13 H15 V27 H3 Z"),
                        L(2.0, "M3,9 H27 M3,15 H15 M3,21 H15 M11,3 V8 M19,3 V8 M7,10 V14 M23,10 V12 M11,16 V20 M7,22 V27"),
                        S(Ink.Accent, 2.0, Pick32)
                    };
                    return new[] {
                        L(1.0, "M1.5,1.5 H13.5 V6.5 H7.5 V13.5 H1.5 Z"),
                        L(1.0, "M2,4.5 H13 M2,9.5 H7 M4.5,2 V4 M9.5,2 V4 M4.5,10 V13"),
                        S(Ink.Accent, 1.0, Pick16)
                    };

                case Id.UpdateTags:     // tagged cell with sync arrow
                    // The sync arc runs from (11.5,12) to (20,20.5), both 8.5 from (20,12). With
                    // large-arc and sweep both set, it turns three quarters round the accent ring
                    // that is also centred at (20,12).
                    if (!small) return new[] {
                        L(2.0, "M3,19 H13 V29 H3 Z M5,19 L13,27 M3,23 L9,29"),
                        F(Ink.Line, Circ(8, 24, 2)),
                        L(2.0, "M8,24 L16.8,15.2"),                      // tether to the cell
                        L(2.0, "M11.5,12 A8.5,8.5 0 1 1 20,20.5"),       // sync arc
                        F(Ink.Line, "M18,20.5 L22.5,17.5 L22.5,23.5 Z"), // arrowhead
                        S(Ink.Accent, 2.0, Circ(20, 12, 4.5))
                    };
                    // This is the same construction on the 16-grid: radius 4.5 round (10.5,5.5),
                    // which is the centre of the small Accent ring.
                    return new[] {
                        L(1.0, "M1.5,8.5 H6.5 V14.5 H1.5 Z M2.5,8.5 L6.5,12.5"),
                        L(1.0, "M4,11.5 L9.1,6.4"),
                        L(1.0, "M6,5.5 A4.5,4.5 0 1 1 10.5,10"),
                        F(Ink.Line, "M9,10 L11.5,8.5 L11.5,11.5 Z"),
                        S(Ink.Accent, 1.0, Circ(10.5, 5.5, 2.0))
                    };

                case Id.Schedules:      // ringed rows of a schedule
                    // Three identical rows, each a ring with a centre dot and a split line. Only
                    // the first ring takes Accent ink; the gaps between x 23 and 26 break each
                    // line in two.
                    if (!small) return new[] {
                        S(Ink.Accent, 2.0, Circ(7, 7, 4)), F(Ink.Line, Circ(7, 7, 1.2)), L(2.0, "M14,7 H23 M26,7 H29"),
                        L(2.0, Circ(7, 16, 4)), F(Ink.Line, Circ(7, 16, 1.2)), L(2.0, "M14,16 H23 M26,16 H29"),
                        L(2.0, Circ(7, 25, 4)), F(Ink.Line, Circ(7, 25, 1.2)), L(2.0, "M14,25 H23 M26,25 H29")
                    };
                    return new[] {
                        S(Ink.Accent, 1.0, Circ(3.5, 3.5, 1.8)), L(1.0, "M7,3.5 H11 M13,3.5 H15"),
                        L(1.0, Circ(3.5, 8.5, 1.8)), L(1.0, "M7,8.5 H11 M13,8.5 H15"),
                        L(1.0, Circ(3.5, 13.5, 1.8)), L(1.0, "M7,13.5 H11 M13,13.5 H15")
                    };

                case Id.Codes:          // legend swatches with accent
                    // Three filled blocks step down diagonally, each beside an outlined label.
                    // Only the last label is drawn in Accent.
                    if (!small) return new[] {
                        F(Ink.Line, "M2,3 H8 V10 H2 Z M7,12 H13 V19 H7 Z M12,21 H18 V28 H12 Z"),
                        L(2.0, "M10,4 H19 V9 H10 Z M15,13 H24 V18 H15 Z"),
                        S(Ink.Accent, 2.0, "M20,22 H29 V27 H20 Z")
                    };
                    return new[] {
                        F(Ink.Line, "M1,1 H4 V5 H1 Z M1,6 H4 V10 H1 Z M1,11 H4 V15 H1 Z"),
                        L(1.0, "M5.5,1.5 H14.5 V4.5 H5.5 Z M5.5,6.5 H14.5 V9.5 H5.5 Z"),
                        S(Ink.Accent, 1.0, "M5.5,11.5 H14.5 V14.5 H5.5 Z")
                    };

                case Id.Symbols:        // symbol key: ring, hatched square, line types
                    // The hatching uses a thinner 1.4 stroke so it reads as texture inside the 2.0
                    // square. Its three diagonals stay within the square's bounds (x 18–29, y
                    // 4–15).
                    if (!small) return new[] {
                        S(Ink.Accent, 2.0, Circ(9, 10, 5.5)),
                        F(Ink.Line, Circ(9, 10, 1.5)),
                        L(2.0, Rect(18, 4, 11, 11)),
                        L(1.4, "M18,10 L24,4 M18,15 L29,4 M23,15 L29,9"),
                        L(2.0, "M3,25 H9 M12,25 H14 M17,25 H23 M26,25 H29")
                    };
                    // At 16 units the symbol's centre dot is a 1×1 filled square rather than a
                    // circle.
                    return new[] {
                        S(Ink.Accent, 1.0, Circ(4.5, 4.5, 3)),
                        F(Ink.Line, Rect(4, 4, 1, 1)),
                        L(1.0, Rect(9.5, 1.5, 5, 5)),
                        L(1.0, "M9.5,4.5 L12.5,1.5 M11.5,6.5 L14.5,3.5"),
                        L(1.0, "M1,12.5 H5 M7,12.5 H8 M10,12.5 H15")
                    };

                case Id.Tag:            // leader line to a tag bubble
                    // The leader ends at x=18, which is exactly the bubble's left edge (centre 24
                    // minus radius 6).
                    if (!small) return new[] {
                        F(Ink.Line, Circ(6, 27, 2)),
                        L(2.0, "M6,27 L15,18 H18"),
                        S(Ink.Accent, 2.0, Circ(24, 18, 6))
                    };
                    // The same fit on the 16-grid: the leader ends at 9, the bubble centre 12
                    // minus radius 3.
                    return new[] {
                        F(Ink.Line, Circ(3, 13, 1.25)),
                        L(1.0, "M3,13 L7.5,8.5 H9"),
                        S(Ink.Accent, 1.0, Circ(12, 8.5, 3))
                    };

                case Id.TagPrefs:       // a tag over a small frame
                    // The leader ends at 17 (bubble centre 22 minus radius 5). The frame strokes
                    // below sit clear of the bubble.
                    if (!small) return new[] {
                        F(Ink.Line, Circ(5, 21, 2)),
                        L(2.0, "M5,21 L12,14 H17"),
                        S(Ink.Accent, 2.0, Circ(22, 14, 5)),
                        L(2.0, "M12,21 V29 M17,21 V29 M9,26 H20 M10,28 L14,24 M15,28 L19,24")
                    };
                    return new[] {
                        F(Ink.Line, Circ(2.5, 10.5, 1.25)),
                        L(1.0, "M2.5,10.5 L6,7 H8.5"),
                        S(Ink.Accent, 1.0, Circ(11, 7, 2.5)),
                        L(1.0, "M2.5,12 V15 M8.5,12 V15 M1,13.5 H10 M2,14.5 L3,12.5 M8,14.5 L9,12.5")
                    };

                case Id.Tables:         // table with accent cue at the corner
                    // The Accent cue is a small square with four arm ticks centred on the table's
                    // top-left corner at (10,10).
                    if (!small) return new[] {
                        L(2.0, "M10,10 H29 V28 H10 Z M10,16 H29 M10,22 H29 M18,10 V28"),
                        S(Ink.Accent, 2.0, "M2,10 H7 M13,10 H16 M10,2 V7 M10,13 V16 M7,7 H13 V13 H7 Z")
                    };
                    return new[] {
                        L(1.0, "M5.5,5.5 H14.5 V14.5 H5.5 Z M5.5,8.5 H14.5 M5.5,11.5 H14.5 M9.5,5.5 V14.5"),
                        S(Ink.Accent, 1.0, "M1,5.5 H3.5 M7.5,5.5 H8.5 M5.5,1 V3.5 M5.5,7.5 V8.5 M3.5,3.5 H7.5 V7.5 H3.5 Z")
                    };

                case Id.Health:         // ring with check mark and accent dot
                    // The check mark is stroked at 2.4, heavier than the 2.0 ring, so it stands
                    // out inside it.
                    if (!small) return new[] {
                        L(2.0, Circ(14, 17, 11)),
                        L(2.4, "M8.5,17.5 L12.5,21.5 L19.5,12"),
                        F(Ink.Accent, Circ(26.5, 6, 3.5))
                    };
                    return new[] {
                        L(1.0, Circ(7, 9, 5.5)),
                        L(1.5, "M4.5,9.5 L6.5,11.5 L9.5,6.5"),
                        F(Ink.Accent, Circ(13.5, 2.5, 2))
                    };

                case Id.Match:          // pair with accent link
                    // The link runs from x=13 (the right edge of the left box, 3+10) to x=19 (the
                    // left edge of the filled box), touching both.
                    if (!small) return new[] {
                        L(2.0, Rect(3, 9, 10, 14)),
                        F(Ink.Mass, Rect(19, 9, 10, 14)),
                        S(Ink.Accent, 2.6, "M13,16 L19,16")
                    };
                    return new[] {
                        L(1.0, Rect(1.5, 4.5, 5, 7)),
                        F(Ink.Mass, Rect(9.5, 4.5, 5, 7)),
                        S(Ink.Accent, 1.6, "M6.5,8 L9.5,8")
                    };

                case Id.Boq:            // page with accent label
                    // The folded corner is a separate stroke (M20,2 V9 H27) over the page outline.
                    // A small filled dot sits inside the Accent label's point.
                    if (!small) return new[] {
                        L(2.0, "M5,2 H20 L27,9 V30 H5 Z"),
                        L(2.0, "M20,2 V9 H27"),
                        L(2.0, "M9,11 H16 M9,16 H23"),
                        S(Ink.Accent, 2.0, "M9,21 H19 L22,24 L19,27 H9 Z"),
                        F(Ink.Accent, Circ(18, 24, 1))
                    };
                    return new[] {
                        L(1.0, "M2.5,1.5 H9.5 L13.5,5.5 V14.5 H2.5 Z"),
                        L(1.0, "M9.5,1.5 V5.5 H13.5"),
                        L(1.0, "M4.5,6.5 H8.5"),
                        S(Ink.Accent, 1.0, "M4.5,9.5 H9.5 L11,11 L9.5,12.5 H4.5 Z")
                    };

                case Id.Drawings:       // stacked pages
                    // Layers here are unfilled, so a back page would show through the front one.
                    // Its outline is therefore an open path that stops at the front page's edges:
                    // top at y=6, right at x=25.
                    if (!small) return new[] {
                        L(2.0, "M9,6 V2 H23 L29,8 V25 H25"),
                        L(2.0, "M4,6 H18 L24,12 V29 H4 Z"),
                        L(2.0, "M18,6 V12 H24"),
                        F(Ink.Accent, Rect(7, 24, 6, 2))
                    };
                    return new[] {
                        L(1.0, "M4.5,3.5 V1.5 H11 L14.5,5 V12.5 H12"),
                        L(1.0, "M1.5,3.5 H8 L11.5,7 V14.5 H1.5 Z"),
                        L(1.0, "M8,3.5 V7 H11.5"),
                        F(Ink.Accent, Rect(3, 11, 3, 2))
                    };

                case Id.Sheets:         // titled sheet
                    // The vertical at x=21 splits off a title strip, and the horizontal at y=20
                    // marks its lower box, which holds the Accent block.
                    if (!small) return new[] {
                        L(2.0, Rect(3, 6, 26, 20)),
                        L(2.0, "M21,6 V26 M21,20 H29"),
                        F(Ink.Accent, Rect(23, 21, 5, 3)),
                        L(2.0, Circ(11.5, 16, 4)),
                        F(Ink.Line, Circ(11.5, 16, 1.2))
                    };
                    return new[] {
                        L(1.0, Rect(1.5, 3.5, 13, 10)),
                        L(1.0, "M10.5,3.5 V13.5"),
                        F(Ink.Accent, Rect(11, 10, 3, 3)),
                        F(Ink.Line, Circ(5.5, 8.5, 1.5))
                    };

                case Id.SetOut:         // ruler arm to a target cross
                    // The Accent crosshair reaches 8 units from (21,12) each way, beyond the
                    // radius-5 ring, so it reads as a target.
                    if (!small) return new[] {
                        L(2.0, "M3,29 H29"),
                        L(2.0, "M8,29 V16 M8,19 H21"),
                        S(Ink.Accent, 2.0, Circ(21, 12, 5.0)),
                        S(Ink.Accent, 2.0, "M21,4 V20 M13,12 H29")
                    };
                    return new[] {
                        L(1.0, "M1.5,14.5 H14.5"),
                        L(1.0, "M4,14.5 V8 M4,9.5 H10.5"),
                        S(Ink.Accent, 1.0, Circ(10.5, 6, 2.5)),
                        S(Ink.Accent, 1.0, "M10.5,2 V10 M6.5,6 H14.5")
                    };

                case Id.MakeSheets:     // sheet with an accent plus
                    // Both bars are centred on (26.75,14.3): 22.5+8.5/2 = 25.45+2.6/2, and
                    // 13+2.6/2 = 10.05+8.5/2. Together they form a centred plus overhanging the
                    // sheet's right edge.
                    if (!small) return new[] {
                        L(2.0, Rect(3, 6, 20, 20)),
                        L(2.0, "M17,6 V26 M17,20 H23"),
                        F(Ink.Accent, Rect(22.5, 13, 8.5, 2.6)),
                        F(Ink.Accent, Rect(25.45, 10.05, 2.6, 8.5))
                    };
                    // Same construction on the 16-grid: both bars are centred on (13.6,7.4).
                    return new[] {
                        L(1.0, Rect(1.5, 3.5, 10, 10)),
                        L(1.0, "M8.5,3.5 V13.5"),
                        F(Ink.Accent, Rect(11.6, 6.6, 4, 1.6)),
                        F(Ink.Accent, Rect(12.8, 5.4, 1.6, 4))
                    };

                case Id.Border:         // nested frames with tick marks
                    // The outer frame uses a lighter 1.2 stroke and the ticks 1.4. The ticks
                    // bridge the gap between the middle frame (6–26) and the inner frame (11–21).
                    if (!small) return new[] {
                        L(1.2, Rect(3, 3, 26, 26)),
                        S(Ink.Accent, 2.0, Rect(6, 6, 20, 20)),
                        S(Ink.Accent, 2.0, Rect(11, 11, 10, 10)),
                        L(1.4, "M13,6 V11 M19,6 V11 M13,21 V26 M19,21 V26 M6,13 H11 M6,19 H11 M21,13 H26 M21,19 H26")
                    };
                    return new[] {
                        L(0.8, Rect(1.5, 1.5, 13, 13)),
                        S(Ink.Accent, 1.0, Rect(3, 3, 10, 10)),
                        S(Ink.Accent, 1.0, Rect(5.5, 5.5, 5, 5)),
                        L(0.8, "M7,3 V5.5 M9.5,3 V5.5 M7,10.5 V13 M9.5,10.5 V13 M3,7 H5.5 M3,9.5 H5.5 M10.5,7 H13 M10.5,9.5 H13")
                    };

                case Id.ProjectInfo:    // card with an info mark and text lines
                    // The info mark is two filled Accent rects, a 3×3 dot (y 11–14) and a 3×7 stem
                    // starting at y 15, leaving a one-unit gap.
                    if (!small) return new[] {
                        L(2.0, Rect(3, 7, 26, 19)),
                        F(Ink.Accent, Rect(8, 11, 3, 3)),
                        F(Ink.Accent, Rect(8, 15, 3, 7)),
                        L(2.0, "M15,12 H25 M15,17 H25 M15,22 H21")
                    };
                    return new[] {
                        L(1.0, Rect(1.5, 3.5, 13, 10)),
                        F(Ink.Accent, Rect(4, 5, 2, 2)),
                        F(Ink.Accent, Rect(4, 8, 2, 4)),
                        L(1.0, "M8,6.5 H12 M8,9.5 H12 M8,11.5 H10.5")
                    };

                case Id.Settings:       // gear with accent hub
                    // Eight teeth between radii 12.5 and 9 give 32 vertices at 11.25° steps. The
                    // 16-grid gear below uses 6 teeth, giving 24 vertices at 15° steps.
                    if (!small) return new[] {
                        L(2.0, Gear(16, 16, 12.5, 9, 8)),
                        S(Ink.Accent, 2.0, Circ(16, 16, 3.5))
                    };
                    return new[] {
                        L(1.0, Gear(8, 8, 6.5, 4.6, 6)),
                        S(Ink.Accent, 1.0, Circ(8, 8, 2))
                    };

                case Id.Jobs:           // folder with listed entries
                    // The 32-grid folder lists two entries, the first marked in Accent. The
                    // 16-grid version has room for only one.
                    if (!small) return new[] {
                        L(2.0, "M3,27 V6 H12 L15,9 H29 V27 Z"),
                        F(Ink.Accent, Circ(9.5, 15, 2)),
                        L(2.0, "M14,15 H25"),
                        F(Ink.Line, Circ(9.5, 21, 1.5)),
                        L(2.0, "M14,21 H25")
                    };
                    return new[] {
                        L(1.0, "M1.5,13.5 V2.5 H6.5 L8,4.5 H14.5 V13.5 Z"),
                        F(Ink.Accent, Circ(4.5, 8.5, 1.5)),
                        L(1.0, "M7,8.5 H12.5")
                    };

                case Id.Presentation:   // presentation easel with picture
                    // The easel legs start at the picture's bottom edge (y=20), and the zigzag
                    // landscape stays inside the frame.
                    if (!small) return new[] {
                        L(2.0, Rect(4, 3, 24, 17)),
                        L(2.0, "M11,20 L8,30 M21,20 L24,30"),
                        F(Ink.Accent, Circ(10.5, 8.5, 2.5)),
                        L(2.0, "M5,18 L12,12 L16,15 L20,11 L27,17")
                    };
                    return new[] {
                        L(1.0, Rect(1.5, 1.5, 13, 9)),
                        L(1.0, "M5,11 L3.5,15 M11,11 L12.5,15"),
                        F(Ink.Accent, Circ(5, 4.5, 1.2)),
                        L(1.0, "M2,9.5 L6,6.5 L8,8 L10,6 L14,9.5")
                    };

                case Id.PresentationSettings:   // picture + toothed settings wheel
                    // The wheel is a radius-3.8 ring plus eight ticks running from about 4.6 to
                    // 6.4 units out from (24,23.8). TagPlace reuses the same path.
                    if (!small) return new[] {
                        L(2.0, Rect(3, 3, 19, 14)), F(Ink.Accent, Circ(8.5, 8, 2)),
                        L(2.0, "M4,15 L10,10 L13,12.5 L16,10 L21,14"),
                        L(2.0, Circ(24, 23.8, 3.8)),
                        L(2.0, "M24,17.4 V19.2 M24,28.4 V30.2 M17.6,23.8 H19.4 M28.6,23.8 H30.4 M19.5,19.3 L20.8,20.6 M27.2,27 L28.5,28.3 M19.5,28.3 L20.8,27 M27.2,20.6 L28.5,19.3")
                    };
                    return new[] {
                        L(1.0, Rect(1.5, 1.5, 8, 6)), F(Ink.Accent, Circ(4, 3.8, 1)),
                        L(1.0, "M2,7 L4.5,5 L6,6 L9.5,3.5"),
                        L(1.0, Circ(12, 11.9, 1.9)),
                        L(1.0, "M12,8.7 V9.6 M12,14.2 V15.1 M8.8,11.9 H9.7 M14.3,11.9 H15.2 M9.74,9.64 L10.38,10.28 M13.62,13.52 L14.26,14.16 M9.74,14.16 L10.38,13.52 M13.62,10.28 L14.26,9.64")
                    };

                case Id.PresentationPalette:    // paint palette with paint dots
                    // PaintBoard with the gap from 30° to 75° puts the notch at the lower right.
                    // The stroked ring at (18.5,19.5) sits just inside it as the thumb hole.
                    if (!small) return new[] {
                        L(2.0, PaintBoard(15.5, 16, 13, 30, 75, 5.5)),
                        L(2.0, Circ(18.5, 19.5, 2)),
                        F(Ink.Line, Circ(8.5, 12, 1.8)), F(Ink.Line, Circ(14.5, 7.5, 1.8)), F(Ink.Line, Circ(21.5, 10, 1.8)),
                        F(Ink.Accent, Circ(9, 20.5, 2.4))
                    };
                    return new[] {
                        L(1.0, PaintBoard(7.5, 8, 6.5, 30, 75, 3)),
                        F(Ink.Line, Circ(4.5, 6, 1)), F(Ink.Line, Circ(8, 4, 1)), F(Ink.Line, Circ(11.2, 6, 1)),
                        F(Ink.Accent, Circ(4.5, 10, 1.3))
                    };

                case Id.Account:        // person silhouette
                    // The shoulders are two quadratic curves: Q3,19 rounds the left side, and
                    // Q22,19 curves down towards the Accent badge.
                    if (!small) return new[] {
                        L(2.0, Circ(14, 10, 6)),
                        L(2.0, "M3,29 Q3,19 14,19 Q22,19 24,24"),
                        F(Ink.Accent, Circ(26, 26, 4))
                    };
                    return new[] {
                        L(1.0, Circ(7, 5, 3)),
                        L(1.0, "M1.5,14.5 Q1.5,9.5 7,9.5 Q11,9.5 12,12"),
                        F(Ink.Accent, Circ(13, 13, 2))
                    };

                case Id.Test:           // flask with accent bubble
                    // The flask's lower corners are quadratic curves, and the horizontal line at
                    // y=19 marks the liquid level.
                    if (!small) return new[] {
                        L(2.0, "M12,3 H20 M13,3 V11 L5,26 Q4,28 6,28 H26 Q28,28 27,26 L19,11 V3"),
                        L(2.0, "M10,19 H22"),
                        S(Ink.Accent, 2.0, Circ(15, 23.5, 2))
                    };
                    return new[] {
                        L(1.0, "M6,1.5 H10 M6.5,1.5 V5.5 L2.5,13 Q2,14 3,14 H13 Q14,14 13.5,13 L9.5,5.5 V1.5"),
                        L(1.0, "M5,9.5 H11"),
                        F(Ink.Accent, Circ(7.5, 11.5, 1.2))
                    };

                case Id.TagAll:         // a column of tags
                    // Each leader ends at x=19.8, the left edge of a bubble centred at 24 with
                    // radius 4.2. Only the lowest bubble is Accent.
                    if (!small) return new[] {
                        F(Ink.Line, Circ(5, 13, 1.8)), L(1.8, "M5,13 L12,5.5 H19.8"), L(1.8, Circ(24, 5.5, 4.2)),
                        F(Ink.Line, Circ(5, 22, 1.8)), L(1.8, "M5,22 L12,16 H19.8"), L(1.8, Circ(24, 16, 4.2)),
                        F(Ink.Line, Circ(8, 30, 1.8)), L(1.8, "M8,30 L13,26.5 H19.8"),
                        S(Ink.Accent, 2.0, Circ(24, 26.5, 4.2))
                    };
                    return new[] {
                        F(Ink.Line, Circ(2.5, 7, 1.1)), L(1.0, "M2.5,7 L6,3.5 H9.5"), L(1.0, Circ(12, 3.5, 2.3)),
                        F(Ink.Line, Circ(3.5, 14, 1.1)), L(1.0, "M3.5,14 L7,11.5 H9.5"),
                        S(Ink.Accent, 1.0, Circ(12, 11.5, 2.3))
                    };

                case Id.TagSelected:    // a tag from a dashed selection box
                    // The 1.3-wide dashed box gets dash multiples of about 1.54 and 1.23, which
                    // still give 2 units on and 1.6 off.
                    if (!small) return new[] {
                        D(Ink.Line, 1.3, Rect(1.5, 19.5, 13, 11)),
                        F(Ink.Line, Circ(6, 26, 2)), L(2.0, "M6,26 L15,17 H18"),
                        S(Ink.Accent, 2.0, Circ(24, 17, 6))
                    };
                    return new[] {
                        D(Ink.Line, 1.0, Rect(0.5, 9.5, 7, 6)),
                        F(Ink.Line, Circ(3, 13, 1.25)), L(1.0, "M3,13 L7.5,8.5 H9"),
                        S(Ink.Accent, 1.0, Circ(12, 8.5, 3))
                    };

                case Id.TagRun:         // a tag over a run
                    // The run is a pair of parallel lines. The tag's anchor dot at (16,27) sits
                    // midway between them.
                    if (!small) return new[] {
                        L(2.0, "M2,25 H30 M2,29 H30"),
                        F(Ink.Line, Circ(16, 27, 2)), L(2.0, "M16,27 L20,18 H22"),
                        S(Ink.Accent, 2.0, Circ(26.5, 18, 4.5))
                    };
                    return new[] {
                        L(1.0, "M1,12.5 H15 M1,14.5 H15"),
                        F(Ink.Line, Circ(8, 13.5, 1.25)), L(1.0, "M8,13.5 L10,9 H11"),
                        S(Ink.Accent, 1.0, Circ(13, 9, 2.2))
                    };

                case Id.GroupTag:       // a tag at the apex of a linked group
                    // The group's three filled nodes are linked by a shallow chevron, and the tag
                    // leader rises from the apex node at (14,21).
                    if (!small) return new[] {
                        L(2.0, "M5,26 L14,21 L23,26"),
                        F(Ink.Line, Circ(5, 26, 2.6)), F(Ink.Line, Circ(14, 21, 2.6)), F(Ink.Line, Circ(23, 26, 2.6)),
                        L(2.0, "M14,21 L18,11 H21"),
                        S(Ink.Accent, 2.2, Circ(26, 11, 5))
                    };
                    return new[] {
                        L(1.0, "M2.5,13 L7,10.5 L11.5,13"),
                        F(Ink.Line, Circ(2.5, 13, 1.3)), F(Ink.Line, Circ(7, 10.5, 1.3)), F(Ink.Line, Circ(11.5, 13, 1.3)),
                        L(1.0, "M7,10.5 L9,5.5 H10.5"),
                        S(Ink.Accent, 1.1, Circ(13, 5.5, 2.5))
                    };

                case Id.MirrorLR:       // dashed vertical axis, mirrored tags
                    // The two halves mirror about x=16: the leader bends at 10.4 and 21.6
                    // (16∓5.6), and the bubbles are centred at 5.2 and 26.8 (16∓10.8).
                    if (!small) return new[] {
                        D(Ink.Line, 2.0, "M16,2 V30"),
                        F(Ink.Line, Circ(16, 25, 2.6)), L(2.0, "M16,25 L10.4,16 H9.2"), L(2.0, Circ(5.2, 16, 4)),
                        L(2.0, "M16,25 L21.6,16 H22.8"), S(Ink.Accent, 2.2, Circ(26.8, 16, 4))
                    };
                    return new[] {
                        D(Ink.Line, 1.0, "M8,1 V15"),
                        F(Ink.Line, Circ(8, 12.5, 1.3)), L(1.0, "M8,12.5 L5.2,8 H4.6"), L(1.0, Circ(2.6, 8, 2)),
                        L(1.0, "M8,12.5 L10.8,8 H11.4"), S(Ink.Accent, 1.1, Circ(13.4, 8, 2))
                    };

                case Id.MirrorUD:       // dashed horizontal axis, mirrored tags
                    // Mirrored about y=16: the leaders bend at y 8 and 24 and the bubbles sit at
                    // the same heights. Only the upper bubble is Accent.
                    if (!small) return new[] {
                        D(Ink.Line, 2.0, "M2,16 H30"),
                        F(Ink.Line, Circ(6, 16, 2.6)), L(2.0, "M6,16 L14,8 H17.2"), S(Ink.Accent, 2.2, Circ(22, 8, 4.6)),
                        L(2.0, "M6,16 L14,24 H17.2"), L(2.0, Circ(22, 24, 4.6))
                    };
                    return new[] {
                        D(Ink.Line, 1.0, "M1,8 H15"),
                        F(Ink.Line, Circ(3, 8, 1.3)), L(1.0, "M3,8 L7,4 H8.6"), S(Ink.Accent, 1.1, Circ(11, 4, 2.3)),
                        L(1.0, "M3,8 L7,12 H8.6"), L(1.0, Circ(11, 12, 2.3))
                    };

                case Id.CheckClash:     // two overlapping tags, overlap filled
                    // The lens endpoints are the intersections of the two radius-6.6 rings centred
                    // at (12.4,13.6) and (19.6,13.6). They lie at x=16, 3.6 from each centre, and
                    // √(6.6²−3.6²) ≈ 5.532 above and below y=13.6, which gives 8.068 and 19.132.
                    if (!small) return new[] {
                        F(Ink.Line, Circ(5.2, 27.2, 2.4)), L(2.0, "M5.2,27.2 L8.8,20"),
                        F(Ink.Line, Circ(26.8, 27.2, 2.4)), L(2.0, "M26.8,27.2 L23.2,20"),
                        F(Ink.Clash, "M16,8.068 A6.6,6.6 0 0 1 16,19.132 A6.6,6.6 0 0 1 16,8.068 Z"),
                        S(Ink.Line, 2.2, Circ(12.4, 13.6, 6.6)), S(Ink.Accent, 2.2, Circ(19.6, 13.6, 6.6))
                    };
                    // The same calculation at half size: radius 3.3, centres 1.8 from x=8, and
                    // √(3.3²−1.8²) ≈ 2.766 about y=6.8, which gives 4.034 and 9.566.
                    return new[] {
                        F(Ink.Line, Circ(2.6, 13.6, 1.2)), L(1.0, "M2.6,13.6 L4.4,10"),
                        F(Ink.Line, Circ(13.4, 13.6, 1.2)), L(1.0, "M13.4,13.6 L11.6,10"),
                        F(Ink.Clash, "M8,4.034 A3.3,3.3 0 0 1 8,9.566 A3.3,3.3 0 0 1 8,4.034 Z"),
                        S(Ink.Line, 1.1, Circ(6.2, 6.8, 3.3)), S(Ink.Accent, 1.1, Circ(9.8, 6.8, 3.3))
                    };

                case Id.TagPlace:       // a tag with a toothed settings wheel
                    // This reuses the ring and tick path of PresentationSettings' wheel at the
                    // same place, with a short tag in the upper left.
                    if (!small) return new[] {
                        F(Ink.Line, Circ(4.8, 27.2, 2.2)), L(2.0, "M4.8,27.2 L9.8,17.2"),
                        S(Ink.Accent, 2.2, Circ(13.2, 10.8, 5.4)),
                        L(2.0, Circ(24, 23.8, 3.8)),
                        L(2.0, "M24,17.4 V19.2 M24,28.4 V30.2 M17.6,23.8 H19.4 M28.6,23.8 H30.4 M19.5,19.3 L20.8,20.6 M27.2,27 L28.5,28.3 M19.5,28.3 L20.8,27 M27.2,20.6 L28.5,19.3")
                    };
                    return new[] {
                        F(Ink.Line, Circ(2.4, 13.6, 1.25)), L(1.0, "M2.4,13.6 L4.9,8.6"),
                        S(Ink.Accent, 1.1, Circ(6.6, 5.4, 2.7)),
                        L(1.0, Circ(12, 11.9, 1.9)),
                        L(1.0, "M12,8.7 V9.6 M12,14.2 V15.1 M8.8,11.9 H9.7 M14.3,11.9 H15.2 M9.74,9.64 L10.38,10.28 M13.62,13.52 L14.26,14.16 M9.74,14.16 L10.38,13.52 M13.62,10.28 L14.26,9.64")
                    };

                case Id.SuiteMark:      // the bare suite mark: canopy with a tag
                    // The tag leader starts at the canopy centre (11,21), where a filled dot
                    // covers the start of the stroke.
                    if (!small) return new[] {
                        L(2.0, Canopy(11, 21, 9, 8, 0)),
                        F(Ink.Line, Circ(11, 21, 2)),
                        L(2.0, "M11,21 L18,11 H21"),
                        S(Ink.Accent, 2.0, Circ(26, 11, 5))
                    };
                    return new[] {
                        L(1.0, Canopy(5.5, 10.5, 4.5, 7, 0)),
                        F(Ink.Line, Circ(5.5, 10.5, 1.0)),
                        L(1.0, "M5.5,10.5 L9,5.5 H10.5"),
                        S(Ink.Accent, 1.0, Circ(13, 5.5, 2.5))
                    };

                case Id.OpenCard:       // card with picture inset
                    // The inset picture is the Accent rectangle. The two text lines below it have
                    // different lengths (23 versus 19).
                    if (!small) return new[] {
                        L(2.0, Rect(5, 3, 22, 26)),
                        S(Ink.Accent, 2.0, Rect(9, 7, 14, 10)),
                        L(2.0, "M9,21 H23 M9,25 H19")
                    };
                    return new[] {
                        L(1.0, Rect(2.5, 1.5, 11, 13)),
                        S(Ink.Accent, 1.0, Rect(4.5, 3.5, 7, 5)),
                        L(1.0, "M4.5,10.5 H11.5 M4.5,12.5 H9.5")
                    };

                case Id.SelectTagged:   // ring selection around a tagged item
                    // The selection is an Accent ring round the anchor dot at (10,22). The tag
                    // bubble itself is drawn in Line ink.
                    if (!small) return new[] {
                        S(Ink.Accent, 2.0, Circ(10, 22, 7)),
                        F(Ink.Line, Circ(10, 22, 2)), L(2.0, "M10,22 L17,11 H20"),
                        L(2.0, Circ(25, 11, 5))
                    };
                    return new[] {
                        S(Ink.Accent, 1.0, Circ(5, 11, 3.5)),
                        F(Ink.Line, Circ(5, 11, 1)), L(1.0, "M5,11 L8.5,5.5 H10"),
                        L(1.0, Circ(12.5, 5.5, 2.5))
                    };

                case Id.TagBack:        // tagged item with a return arrow
                    // The return arrow's shaft ends at x=19, where the arrowhead's point also
                    // lies, so head and shaft meet.
                    if (!small) return new[] {
                        L(2.0, Rect(3, 17, 12, 12)),
                        F(Ink.Line, Circ(9, 23, 2)), L(2.0, "M9,23 L16,11 H19"),
                        L(2.0, Circ(24, 11, 5)),
                        S(Ink.Accent, 2.0, "M29,18 V25 H19 M23,21 L19,25 L23,29")
                    };
                    return new[] {
                        L(1.0, Rect(1.5, 8.5, 6, 6)),
                        F(Ink.Line, Circ(4.5, 11.5, 1)), L(1.0, "M4.5,11.5 L8,5.5 H9.5"),
                        L(1.0, Circ(12, 5.5, 2.5)),
                        S(Ink.Accent, 1.0, "M14.5,9 V12.5 H10 M12,10.5 L10,12.5 L12,14.5")
                    };

                case Id.PlaceAlong:     // plants along a line, with pick cross
                    // The three canopies are centred on the line y = 27 − x: (5,22), (11,16) and
                    // (17,10). Canopies merges them into one even-odd path, and each keeps its
                    // 1-unit hole.
                    if (!small) return new[] {
                        L(2.0, "M2,25 L18,9"),
                        F(Ink.Mass, Canopies(Canopy(5, 22, 4, 7, 1),
                                             Canopy(11, 16, 4, 7, 1),
                                             Canopy(17, 10, 4, 7, 1))),
                        S(Ink.Accent, 2.0, Pick32)
                    };
                    // At 16 units the canopies become three plain circles on the line y = 13.5 −
                    // x, combined under a single "F0".
                    return new[] {
                        L(1.0, "M1,12.5 L9,4.5"),
                        F(Ink.Mass, "F0 " + Circ(2.5, 11, 2) + " " + Circ(5.5, 8, 2) + " " + Circ(8.5, 5, 2)),
                        S(Ink.Accent, 1.0, Pick16)
                    };

                case Id.PlaceFill:      // enclosed area filled with plants
                    // Five 6-lobe canopies fill the L-shaped bed, leaving the empty lower-right
                    // area for Pick32.
                    if (!small) return new[] {
                        L(2.0, "M3,3 H27 V17 H17 V27 H3 Z"),
                        F(Ink.Mass, Canopies(Canopy(8, 8, 3.2, 6, 0), Canopy(16, 8, 3.2, 6, 0),
                                             Canopy(12, 15, 3.2, 6, 0), Canopy(8, 22, 3.2, 6, 0),
                                             Canopy(22, 10, 3.2, 6, 0))),
                        S(Ink.Accent, 2.0, Pick32)
                    };
                    return new[] {
                        L(1.0, "M1.5,2.5 H12.5 V9 H8 V13.5 H1.5 Z"),
                        F(Ink.Mass, "F0 " + Circ(4, 5, 1.4) + " " + Circ(8, 5, 1.4) + " " +
                            Circ(6, 8.5, 1.4) + " " + Circ(4, 11.5, 1.2)),
                        S(Ink.Accent, 1.0, Pick16)
                    };

                case Id.Assign:         // item assigned to a canopy
                    // The elbow arrow leads from below the item square (x 3–13) to the canopy on
                    // the right, centred at (23,23), whose centre holds the Accent ring.
                    if (!small) return new[] {
                        L(2.0, Rect(3, 3, 10, 10)),
                        L(2.0, "M8,16 V23 H15 M12,19 L15,23 L12,27"),
                        L(2.0, Canopy(23, 23, 7, 8, 0)),
                        S(Ink.Accent, 2.0, Circ(23, 23, 2.5))
                    };
                    return new[] {
                        L(1.0, Rect(1.5, 1.5, 5, 5)),
                        L(1.0, "M4,8 V11.5 H7.5 M6,9.5 L7.5,11.5 L6,13.5"),
                        L(1.0, Canopy(11.5, 11.5, 3.5, 7, 0)),
                        S(Ink.Accent, 1.0, Circ(11.5, 11.5, 1.2))
                    };
                case Id.ChangeTo:       // one canopy swapped for another
                    // The source canopy is in Line ink and the replacement in Accent. A bent arrow
                    // at the upper right leads from one to the other.
                    if (!small) return new[] {
                        L(2.0, Canopy(9, 9, 6.5, 8, 0)),
                        L(2.0, "M17,5 H24 V12 M21,9 L24,12 L27,9"),
                        S(Ink.Accent, 2.0, Canopy(23, 23, 6.5, 8, 0))
                    };
                    return new[] {
                        L(1.0, Canopy(4.5, 4.5, 3.2, 7, 0)),
                        L(1.0, "M8.5,3 H12 V6.5 M10.5,5 L12,6.5 L13.5,5"),
                        S(Ink.Accent, 1.0, Canopy(11.5, 11.5, 3.2, 7, 0))
                    };
                case Id.Layers:         // stacked layers, top one accented
                    // The top layer is a closed diamond in Accent. The two lower layers are open
                    // chevrons that follow its lower edges 6 and 12 units further down.
                    if (!small) return new[] {
                        L(2.0, "M3,22 L16,28 L29,22"),
                        L(2.0, "M3,16 L16,22 L29,16"),
                        S(Ink.Accent, 2.0, "M16,4 L29,10 L16,16 L3,10 Z")
                    };
                    return new[] {
                        L(1.0, "M1.5,11.5 L8,14.5 L14.5,11.5"),
                        L(1.0, "M1.5,8 L8,11 L14.5,8"),
                        S(Ink.Accent, 1.0, "M8,1.5 L14.5,4.5 L8,7.5 L1.5,4.5 Z")
                    };

                case Id.TagCoords:      // a crosshair tag leading to a data box
                    // The data box is split by a horizontal Accent line at y=13. Thinner 1.5 lines
                    // stand in for values above and below it.
                    if (!small) return new[] {
                        L(1.8, Circ(7, 25, 3.2)), L(1.8, "M2,25 H12 M7,20 V30"),
                        L(1.8, "M7,25 L14,13 H16"),
                        S(Ink.Accent, 2.0, Rect(17, 4, 14, 18)),
                        S(Ink.Accent, 2.0, "M17,13 H31"),
                        L(1.5, "M20,8.5 H28 M20,17.5 H28")
                    };
                    return new[] {
                        L(1.0, Circ(3.5, 12.5, 2.0)), L(1.0, "M0.5,12.5 H6.5 M3.5,9.5 V15.5"),
                        L(1.0, "M3.5,12.5 L7,6.5 H8"),
                        S(Ink.Accent, 1.0, Rect(8.5, 2.5, 7, 8)),
                        S(Ink.Accent, 1.0, "M8.5,6.5 H15.5")
                    };
                case Id.AsItPrints:     // a sheet under a magnifying glass
                    // The sheet and the lens ring are stroked with S so each gets its own width;
                    // the lens is heavier, at 2.4. The handle runs from the ring's lower left
                    // inward to its centre.
                    if (!small) return new[] {
                        S(Ink.Line, 2.0, "M4,3 H21 L27,9 V29 H4 Z"),
                        S(Ink.Accent, 2.4, Circ(17, 18, 8.6)),
                        S(Ink.Line, 1.8, Circ(19.2, 15.8, 3.0)),
                        L(1.8, "M12.4,22.8 L17,18")
                    };
                    return new[] {
                        S(Ink.Line, 1.0, "M2,1.5 H10.5 L13.5,4.5 V14.5 H2 Z"),
                        S(Ink.Accent, 1.2, Circ(8.5, 9, 4.3)),
                        S(Ink.Line, 0.9, Circ(9.6, 7.9, 1.5)),
                        L(0.9, "M6.2,11.4 L8.5,9")
                    };
                case Id.Snapshots:      // stacked sheets with a clock badge
                    // The clock hands start at the badge centre (22.5,23): one goes up 3.4 units,
                    // the other right 3.1.
                    if (!small) return new[] {
                        L(2.0, "M10,6 V3 H22 L27,8 V20"),
                        L(2.0, "M4,9 H17 L22,14 V29 H4 Z"),
                        S(Ink.Accent, 2.4, Circ(22.5, 23, 6.2)),
                        L(1.8, "M22.5,19.6 V23 H25.6")
                    };
                    return new[] {
                        L(1.0, "M5,3 V1.5 H11 L13.5,4 V10"),
                        L(1.0, "M2,4.5 H8.5 L11,7 V14.5 H2 Z"),
                        S(Ink.Accent, 1.2, Circ(11.3, 11.5, 3.3)),
                        L(0.9, "M11.3,9.8 V11.5 H12.8")
                    };
            }
            // Reached only by an Id value that names no case, such as a cast integer. With no
            // layers to draw, Render then returns a fully transparent bitmap rather than null.
            return new Layer[0];
        }

        // ------------------- menu icons -------------------
        //
        // 16px artwork converted to a System.Drawing.Icon and cached for the lifetime of
        // the process; failures are cached as null.
        static readonly Dictionary<Id, System.Drawing.Icon> _menuIcons = new Dictionary<Id, System.Drawing.Icon>();

        /// <summary>
        /// Frees the native icon handle created by Bitmap.GetHicon, which the managed wrappers used
        /// below do not free.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Returns a 16-pixel icon drawn with Current's on-light inks, at most one per Id. Every
        /// later call for the same Id returns that same Icon instance, or the cached null. Because
        /// the cache is keyed by Id alone, changing Current afterwards does not recolour icons that
        /// are already cached.
        /// </summary>
        public static System.Drawing.Icon MenuIcon(Id id)
        {
            try
            {
                // The whole lookup and render runs under the lock, so concurrent callers are
                // serialised and each Id is rendered at most once.
                lock (_menuIcons)
                {
                    System.Drawing.Icon cached;
                    // A hit returns the stored entry even when it is null, so a render that failed
                    // is not retried.
                    if (_menuIcons.TryGetValue(id, out cached)) return cached;
                    System.Drawing.Icon fetched = null;
                    var src = Render(id, 16, Current, false);
                    if (src != null)
                    {
                        // PNG is used as a bridge from the WPF BitmapSource to System.Drawing, and
                        // it keeps the alpha channel.
                        var enc = new PngBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(src));
                        using (var ms = new MemoryStream())
                        {
                            enc.Save(ms);
                            // The stream is rewound so the Bitmap reads the PNG from its start.
                            // The nested using blocks keep the stream open for the Bitmap's whole
                            // lifetime, as a stream-loaded Bitmap requires.
                            ms.Position = 0;
                            // GetHicon + a clone that outlives the native handle
                            using (var bmp = new System.Drawing.Bitmap(ms))
                            {
                                // GetHicon allocates a native icon handle; the finally block
                                // releases it with DestroyIcon even if cloning throws.
                                var h = bmp.GetHicon();
                                // Icon.FromHandle wraps the handle without owning it. The wrapper
                                // is disposed at once, and only the clone is kept and cached.
                                try { using (var ico = System.Drawing.Icon.FromHandle(h)) fetched = (System.Drawing.Icon)ico.Clone(); }
                                finally { DestroyIcon(h); }
                            }
                        }
                    }
                    // Reached only when no exception was thrown. An exception goes to the catch
                    // and returns null without storing anything, so the next call for that Id
                    // tries again.
                    _menuIcons[id] = fetched;
                    return fetched;
                }
            }
            catch { return null; }
        }
    }
}
