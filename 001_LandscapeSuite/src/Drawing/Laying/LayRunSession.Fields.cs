using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>
    /// Carries the laying dialogue&#39;s rules into the one Run command
    /// without putting the decisions in two places.
    /// <para>
    /// The Count-up button and OK both produce a <c>LayRunSession</c>;
    /// every boundary rule, chase rule, supply check and counting
    /// reconciliation that the dialogue already decides stays decided
    /// there, so a modelless layout and the old flow cannot drift apart.
    /// The session holds the decided answers — nothing here reaches anything.
    /// </para>
    /// </summary>
    internal sealed partial class LayRunSession
    {
        /// <summary>drawing units in a millimetre — a metre drawing is 0.001</summary>
        public double MmPerU = 1.0;
        /// <summary>"mm", from the $INSUNITS the measuring UI saw</summary>
        public string Unit = "mm";

        /// <summary>the areas to lay, in the dialogue&#39;s order</summary>
        public List<LayPlacer.Target> Targets = new List<LayPlacer.Target>();

        /// <summary>the borders the panel saw, geometry kept as the decoders read it</summary>
        public List<BorderItem> Items = new List<BorderItem>();

        /// <summary>what every listed area holds beyond its geometry — finish,
        /// chase, joints and key — in millimetres, as the dialogue read them</summary>
        public LayingFacts Facts = new LayingFacts();

        /// <summary>
        /// All keyed maps here use ordinal comparison, so names that differ only in case stay
        /// separate keys. Lookups also do not depend on the machine's culture.
        /// </summary>
        private readonly Dictionary<string, string> _itemNames = new Dictionary<string, string>(StringComparer.Ordinal);

        private readonly Dictionary<string, int> _looks = new Dictionary<string, int>(StringComparer.Ordinal);

        private string _viewKey = "";

        /// <summary>the start-up clock — every second the presenter waits is told to the drawing</summary>
        public LayStartClock Clock = new LayStartClock();
        /// <summary>the answer Run reads back — modelless the stage keeps writing it, modal it is
        /// set directly and Settle runs before the drawing is read</summary>
        public readonly LayAnswerGate Answer = new LayAnswerGate();

        // ------------------------------------------------------------------
        // the drawing's state, captured once after a start
        // ------------------------------------------------------------------

        public string PlacedBandSig = "";
        private List<LayPlacer.Target> _touching = new List<LayPlacer.Target>();
        private readonly Dictionary<string, string> _touchOf = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>cutting left a placed area short of the areas it becomes</summary>
        public readonly HashSet<string> SplitAreas = new HashSet<string>(StringComparer.Ordinal);
        private string _canvasNote = "";
        private List<BuildUp> _paveUps = new List<BuildUp>();
        private List<ItemColour> _paveCols = new List<ItemColour>();
        private double _paveH1Scale = 1.0;
        private List<LayShapeValues> _shapeIn = new List<LayShapeValues>();
        private List<string> _shapeAreas = new List<string>();
        private List<double[]> _askArcs = new List<double[]>();

        /// <summary>
        /// Starts at 1.0, so any multiplication by it leaves values unchanged until something else
        /// sets it.
        /// </summary>
        private double _lineSign = 1.0;

        /// <summary>the whole-tile offset that beat the cut-piece count for one area</summary>
        public readonly Dictionary<string, string> Retargeted = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>a ring plan is deterministic in the answer and the shape; memo in case
        /// anything else asks again</summary>
        private sealed class RingMemo
        {
            public string Key;
            public RingsPlan Plan;
            public List<LayPt> Base;
            public List<List<LayPt[]>> Joints;
        }

        private readonly List<Point3d> _drawPts = new List<Point3d>();
        private List<DBObject> _marks = new List<DBObject>();
        private readonly Dictionary<string, List<AllocatedHatch>> _allocs = new Dictionary<string, List<AllocatedHatch>>(StringComparer.Ordinal);
        private List<DBObject> _drawGhost = new List<DBObject>();
        private readonly List<LayPt> _clicks = new List<LayPt>();
        /// <summary>
        /// Keyed by the shape values object itself, so a memo is found again only for a key that
        /// compares equal to the one stored.
        /// </summary>
        private readonly Dictionary<LayShapeValues, RingMemo> _ringMemo = new Dictionary<LayShapeValues, RingMemo>();
        private readonly Dictionary<string, LayFacts> _fillFacts = new Dictionary<string, LayFacts>(StringComparer.Ordinal);
        /// <summary>
        /// Each key maps to a pair: the hole loops, and beside them index lists kept in the same
        /// order as those loops.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<List<List<LayPt>>, List<List<int[]>>>> _baseHoles =
            new Dictionary<string, KeyValuePair<List<List<LayPt>>, List<List<int[]>>>>(StringComparer.Ordinal);
        // the border geometry as it stood when the panel opened
        internal readonly Dictionary<string, HostEntry> Hosts = new Dictionary<string, HostEntry>(StringComparer.Ordinal);
        private readonly Dictionary<string, bool> _hard = new Dictionary<string, bool>(StringComparer.Ordinal);

        internal sealed class HostEntry
        {
            public BorderHostKind Kind;
            public string Words;
            /// <summary>
            /// Stays ObjectId.Null until a drawing entity is recorded, so it can be tested against
            /// Null before any open.
            /// </summary>
            public ObjectId Entity = ObjectId.Null;
            public List<ObjectId> Holes = new List<ObjectId>();
            public string Name;

            /// <summary>snapshot</summary>
            public double[] Normal = { 0.0, 0.0, 1.0 };
            public string Shape;
            public double Elevation;
            public List<string> OldBand = new List<string>();
            public string OldBorderId;
            /// <summary>
            /// Written back only when set, and holes stay empty lists rather than null.
            /// </summary>
            public NewLoop OuterToWrite;
            public List<NewLoop> HolesToWrite = new List<NewLoop>();
        }
        private sealed class CountJob
        {
            public string Key;
            public LaySpec Spec;
            public LayPlace Place;
            /// <summary>
            /// The loops for one counting job, held as read-only lists of points.
            /// </summary>
            public List<IList<LayPt>> Loops;
        }
        internal sealed class NewLoop
        {
            /// <summary>
            /// Null until the loop exists as a curve in the drawing. The vertices and the flat
            /// points still describe it before then.
            /// </summary>
            public ObjectId Curve = ObjectId.Null;
            public List<double[]> Verts = new List<double[]>();
            public List<LayPt> Flat = new List<LayPt>();
            /// <summary>
            /// Carries the height of the loop separately, because the flat points keep only two
            /// coordinates.
            /// </summary>
            public double Elevation;
        }
        internal readonly List<NewArea> NewAreas = new List<NewArea>();
        internal sealed class NewArea
        {
            public string Handle;
            public LayPlacer.Target T;
            public NewLoop Outer;
            public List<NewLoop> Holes = new List<NewLoop>();
            /// <summary>
            /// Records whether this new area has already been put into the drawing.
            /// </summary>
            public bool Drawn;
            /// <summary>
            /// The area of the new region in square metres, kept beside it so it need not be worked
            /// out again from the loops.
            /// </summary>
            public double M2;
        }

        // ------------------------------------------------------------------
        // everything the geometry needs, already in millimetres
        // ------------------------------------------------------------------

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Returns null for a shape that is not placed, so callers must check before using the
        /// loop. The line loop is used only when it has at least three points, enough to close an
        /// area. Otherwise the plain loop is used. Either one is scaled by MmPerU.
        /// </summary>
        private IList<LayPt> LineLoopMm(LayShapeValues x)
        {
            if (!x.Placed) return null;
            IList<LayPt> u = x.LineLoop.Count >= 3 ? x.LineLoop : x.Loop;
            return LayShapes.ToMm(u, MmPerU);
        }

        /// <summary>
        /// Converts one shape into the millimetre form the geometry works in. The drawn loop and
        /// every arc value are multiplied by MmPerU.
        /// </summary>
        private ShapeIn ToShapeIn(LayShapeValues x)
        {
            return new ShapeIn
            {
                Id = x.Id,
                Name = x.Name,
                Fill = x.Fill,
                LiftWhole = x.LiftWholeTiles,
                Loop = LayShapes.ToMm(x.Drawn, MmPerU),
                Arcs = (x.Arcs == null ? new List<double[]>() : x.Arcs.Where(a => a != null && a.Length >= 3))
                    .Select(a => new ShapeArc(new LayPt(a[0] * MmPerU, a[1] * MmPerU), a[2] * MmPerU)).ToList()
            };
        }
    }
}
