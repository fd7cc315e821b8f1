using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying {
    /// <summary>
    /// The run's shapes: a list of them, one picked, the actions on the Shape tab, and the three
    /// decisions after the way in. The tab, the dialog, the viewer and the plan set what a decision
    /// returns and repaint; none decides it.
    /// </summary>
    public static class LayingShapes {
        public const string RingsLater = "Rings come with the next slice (S3)";
        public const string PlantingLater = "Planting comes with its own slice (S7)";
        public const string AtAPoint = "At a Point…";
        public const string RemovesItsBand = "removes its band too";
        public const string Prompt = "Click a shape to pick it · ＋ Shape draws one inside the field; Enter lays";
        public const string AskKind = "Shape [Circle/Rectangle/Polyline/Pick/Motif]";
        public const string RemoveAsk = "Remove the shape: its hole closes, its line and hatch go [Yes/No]";
        public const string RemoveAskBand = "Remove the shape and the band round it: its hole closes, its line, hatch and band go [Yes/No]";
        public const string PickRefused = "That is not a closed, flat polyline or circle in the field's plane: a picked shape must be one.";
        public const string PickedStays = "your own line stays, untagged";

        public static bool Built(ShapeFill f) {
            // Only these three fills are drawn today; NewShape moves any other fill to
            // AnotherTile.
            return f == ShapeFill.AnotherTile || f == ShapeFill.LeftEmpty || f == ShapeFill.Rings;
        }

        public static string Why(ShapeFill f) {
            // A fill a motif takes has no reason to be refused.
            if (LayingMotifs.Takes(f)) {
                return null;
            }
            switch (f) {
                case ShapeFill.Planting:
                    return PlantingLater;
                case ShapeFill.Rings:
                    return RingsLater;
                default:
                    return null;
            }
        }

        /// <summary>
        /// A shape picked from a line: a closed polyline or a circle, in field units. A round shape
        /// that is not a circle kind takes rings; rings on any outline but a circle cross to another
        /// tile, and what is not built crosses to another tile too.
        /// </summary>
        public static LayShapeValues NewShape(LayingRun run, ShapeKind kind, ShapeOutline outline, IEnumerable<LayPt> loop,
            bool round = false) {
            LayShapeValues s = run.AddShape(kind, outline, loop);
            // round picked wins for round: a round outline is the same thing named twice, and
            // Circle is added under its name so it appears once and lands as a circle
            if (round && kind != ShapeKind.Circle) {
                s.Fill = ShapeFill.Rings;
            } else if (s.Fill == ShapeFill.Rings && outline != ShapeOutline.Circle) {
                s.Fill = ShapeFill.AnotherTile;
            }
            // This runs after the Rings rules, so a fill that is still not built ends as
            // AnotherTile.
            if (!Built(s.Fill)) {
                s.Fill = ShapeFill.AnotherTile;
            }
            if (s.Fill == ShapeFill.Rings) {
                // Rings need their own settings filled in before the shape is used.
                LayingRings.Ensure(s);
            }
            // The drawn outline is filled from the loop only when AddShape left it empty.
            if (s.Drawn.Count == 0 && loop != null) {
                s.Drawn.AddRange(loop);
            }
            return s;
        }

        public static LayShapeValues Picked(LayingRun r) {
            return r == null || r.ShapePicked < 0 || r.ShapePicked >= r.Shapes.Count ? null : r.Shapes[r.ShapePicked];
        }

        private static LayShapeValues Changeable(LayingRun r) {
            LayShapeValues s = Picked(r);
            // A shape marked for removal cannot be changed until the removal is undone.
            return s == null || s.Removing ? null : s;
        }

        private static void Touch(LayShapeValues s) {
            // drawn shapes move to the new decision on the next look at them: a fill taken down
            // or another taken up still shows the first shape where the run says the other one
            if (s.Placed) {
                s.Changed = true;
            }
        }

        public static void SetFill(LayingRun r, ShapeFill f) {
            LayShapeValues s = Changeable(r);
            // A shape that already is a motif, or a fill no motif takes, leaves the fill as it
            // was.
            if (s == null || !LayingMotifs.Takes(f) || s.Fill == f || LayingMotifs.IsMotif(s)) {
                return;
            }
            // Crossing sees the old fill still on the shape, so it runs before the new fill is
            // set.
            LayingMotifs.Crossing(s, f);
            s.Fill = f;
            Touch(s);
            if (f == ShapeFill.Rings) {
                LayingRings.Ensure(s);
            }
        }

        public static void SetLiftWhole(LayingRun r, bool on) {
            LayShapeValues s = Changeable(r);
            if (s == null || s.LiftWholeTiles == on) {
                return;
            }
            s.LiftWholeTiles = on;
            Touch(s);
        }

        /// <summary>What takes a second fill in the middle while the first is around the edge.</summary>
        public static bool SetWith(LayingRun r, string key, string name) {
            LayShapeValues s = Changeable(r);
            // An empty shape takes no second fill, and Rings takes one only when its middle is
            // Planting.
            if (s == null || s.Fill == ShapeFill.LeftEmpty || (s.Fill == ShapeFill.Rings && s.Middle != ShapeFill.Planting)) {
                return false;
            }
            // The same choice again reports success without marking the shape changed.
            if (s.With == key && s.WithName == name) {
                return true;
            }
            s.With = key;
            s.WithName = name;
            Touch(s);
            return true;
        }

        /// <summary>Its reading of the way in; null puts the field's back.</summary>
        public static void SetOwnDir(LayingRun r, LayDirection? d) {
            LayShapeValues s = Changeable(r);
            if (s == null) {
                return;
            }
            bool asF = !d.HasValue;
            // With null, the shape keeps its own direction and only goes back to the field's, so
            // choosing a direction later restores it.
            LayDirection dir = d ?? s.OwnDirection;
            if (s.DirAsField == asF && s.OwnDirection == dir) {
                return;
            }
            s.DirAsField = asF;
            s.OwnDirection = dir;
            Touch(s);
        }

        /// <summary>What grows from the shape's own side of the way in.</summary>
        public static void SetOwnStart(LayingRun r, LayStart st, LayPt? point = null) {
            LayShapeValues s = Changeable(r);
            if (s == null) {
                return;
            }
            // A point is stored only with the Point start, yet passing one always marks the shape
            // changed, even when the start is unchanged.
            if (st == LayStart.Point && point.HasValue) {
                s.OwnPoint = point;
            }
            if (s.OwnStart == st && !point.HasValue) {
                return;
            }
            s.OwnStart = st;
            Touch(s);
        }

        public static readonly string[] OwnDirWords = { "Field", "0°", "90°", "45°" };
        public static readonly string[] OwnStartWords = { "Centred", "Edge", "Point" };

        public static int OwnDirIndex(LayShapeValues s) {
            if (s == null || s.DirAsField) return 0;
            // Index order follows OwnDirWords: 0 Field, 1 0°, 2 90°, 3 45°.
            return s.OwnDirection == LayDirection.Ninety ? 2 : s.OwnDirection == LayDirection.FortyFive ? 3 : 1;
        }

        public static int OwnStartIndex(LayShapeValues s) {
            if (s == null) return 0;
            return s.OwnStart == LayStart.Edge ? 1 : s.OwnStart == LayStart.Point ? 2 : 0;
        }

        public static string OwnDirCode(LayShapeValues s) {
            if (s == null || s.DirAsField) return "field";
            return s.OwnDirection == LayDirection.Ninety ? "90" : s.OwnDirection == LayDirection.FortyFive ? "45" : "0";
        }

        public static string OwnStartCode(LayShapeValues s) {
            if (s == null) return "centred";
            return s.OwnStart == LayStart.Edge ? "edge" : s.OwnStart == LayStart.Point ? "point" : "centred";
        }

        /// <summary>Takes the dialog's two readings; the point is kept whatever the start says, so a pick is not lost.</summary>
        public static void ReadOwn(LayShapeValues s, string dir, string start, LayPt? pointUnits) {
            // Any text other than "0", "90" or "45" reads as following the field, null included.
            s.DirAsField = dir != "0" && dir != "90" && dir != "45";
            s.OwnDirection = dir == "90" ? LayDirection.Ninety : dir == "45" ? LayDirection.FortyFive : LayDirection.Zero;
            s.OwnStart = start == "edge" ? LayStart.Edge : start == "point" ? LayStart.Point : LayStart.Centred;
            s.OwnPoint = pointUnits;
        }

        /// <summary>The readings the choice dialog asks with: the drawing's units turn into run millimetres at the start point.</summary>
        public static LayChoiceData FillChoice(LayShapeValues s, double? fieldDirDeg, double mmPerU = 1.0) {
            LayChoiceData d = new LayChoiceData { TrueSize = true, Edge = -1 };
            string own = OwnDirCode(s);
            // Following the field with a known angle is passed as a hand angle; with no angle it
            // falls back to 0.
            if (own == "field") {
                if (fieldDirDeg.HasValue) {
                    d.Dir = "hand";
                    d.DirValue = fieldDirDeg.Value;
                } else {
                    d.Dir = "0";
                }
            } else {
                d.Dir = own;
            }
            d.Start = OwnStartCode(s);
            if (d.Start == "point") {
                if (s.OwnPoint.HasValue) {
                    // A scale of zero or less is treated as 1, so a point is never collapsed to
                    // the origin; 100 units at 10 mm per unit gives 1000 mm.
                    d.Point = s.OwnPoint.Value * (mmPerU > 0 ? mmPerU : 1);
                } else {
                    // A Point start with no point stored is asked as Centred.
                    d.Start = "centred";
                }
            }
            return d;
        }

        /// <summary>
        /// Writes a shape book's holes back onto its ground: the holes it was read from, less the ones
        /// going, and then the extra ones. False when there is no such area, or when the holes that
        /// would be written are the ones already there, so nothing is written. The holes are in
        /// millimetres.
        /// </summary>
        public static bool SetHoles(BorderDraft d, string areaId,
            IList<List<LayPt>> baseHoles, IList<List<int[]>> baseArcs,
            IList<IList<LayPt>> goingMm, IList<KeyValuePair<List<LayPt>, List<int[]>>> extra, double tolMm = 1.0) {
            PlanArea a = d == null ? null : d.Area(areaId);
            if (a == null) {
                return false;
            }
            List<List<LayPt>> keptHoles = new List<List<LayPt>>();
            List<List<int[]>> keptArcs = new List<List<int[]>>();
            for (int i = 0; i < (baseHoles != null ? baseHoles.Count : 0); i++) {
                List<LayPt> h = baseHoles[i];
                // A base hole drops out when it matches any going outline within tolMm.
                if (goingMm == null || !goingMm.Any(g => LayShapes.SameOutline(h, g, tolMm))) {
                    keptHoles.Add(new List<LayPt>(h));
                    // Arcs stay at the same index as their hole; each int array is cloned so the
                    // area never shares the caller's arrays.
                    keptArcs.Add(baseArcs != null && i < baseArcs.Count && baseArcs[i] != null
                        ? new List<int[]>(baseArcs[i].Select(x => (int[])x.Clone())) : new List<int[]>());
                }
            }
            if (extra != null) {
                foreach (KeyValuePair<List<LayPt>, List<int[]>> h in extra) {
                    keptHoles.Add(new List<LayPt>(h.Key));
                    keptArcs.Add(h.Value != null ? new List<int[]>(h.Value.Select(x => (int[])x.Clone())) : new List<int[]>());
                }
            }
            // The test looks at points only, within 1e-9; a change of arcs alone with equal points
            // writes nothing.
            if (keptHoles.Count == a.Holes.Count
                && keptHoles.Zip(a.Holes, (x, y) => x.Count == y.Count
                    && x.Zip(y, (p, q) => Math.Abs(p.X - q.X) < 1e-9 && Math.Abs(p.Y - q.Y) < 1e-9).All(z => z)).All(z => z)) {
                return false;
            }
            a.Holes.Clear();
            a.Holes.AddRange(keptHoles);
            a.HoleArcs.Clear();
            a.HoleArcs.AddRange(keptArcs);
            // The draft is marked changed only after holes and arcs are both replaced.
            d.Changed();
            return true;
        }

        public static string KeptWords(string why) {
            return (why ?? "the change is refused") + ": kept as it was";
        }

        public static string Remove(LayingRun r) {
            LayShapeValues s = Picked(r);
            if (s == null) {
                return "no shape picked: click one first";
            }
            // A shape that was never drawn leaves the run at once, and the pick is cleared because
            // the indices move.
            if (!s.Placed) {
                r.Shapes.Remove(s);
                r.ShapePicked = -1;
                return (s.Name ?? "the shape") + " taken out of the run: nothing was drawn";
            }
            // For a drawn shape each call flips the mark, so a second call undoes the first.
            s.Removing = !s.Removing;
            if (!s.Removing) {
                return (s.Name ?? "the shape") + " stays";
            }
            // The band note is added only when HeldBy is 2.
            return (s.Name ?? "the shape") + " goes at Lay: its hole closes, its line and hatch go" + (s.HeldBy == 2 ? " — " + RemovesItsBand : "");
        }
    }
}
