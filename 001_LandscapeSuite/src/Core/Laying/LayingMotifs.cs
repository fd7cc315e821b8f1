/*
 * Holds the rules and panel text for two kinds of laid shape: motifs, whose block layers each map
 * to a paving stone, and planting beds, which carry a plant, a draw mode and a density. The rule
 * methods act on a LayShapeValues and return flags or words; the editing ones work on the shape
 * LayingShapes.Picked returns for the run and refuse shapes being removed. A placed shape is
 * marked Changed only when an edit really alters its values. Dress and Live then read the same
 * rules to reshape a TabPanel's cells and to build three status lines, with every number formatted
 * in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.Core.Laying
{
    public static class LayingMotifs
    {
        /// <summary>
        /// Code doubles as the singular noun in CountWords, FilledByStones and AsItStands become
        /// tips in Dress, and Motif is the fallback name in Live.
        /// </summary>
        public const string Code = "motif";
        public const string Motif = "Motif";
        public const string FromWhere = "Motif from [Drawing/File]";
        public const string FilledByStones = "A motif is filled by its own stones: its block's pieces, each layer a stone";
        public const string AsItStands = "A motif is placed as it stands: never moved, never scaled";
        public const string NoStoneYet = "no stone yet";

        /// <summary>
        /// The invariant culture keeps decimal points and digit grouping the same whatever the
        /// user's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        #region the rules, testable apart

        /// <summary>
        /// A Motif-kind shape whose Motif is null fails this test, so every rule here treats it as
        /// an ordinary shape.
        /// </summary>
        public static bool IsMotif(LayShapeValues s)
        {
            return s != null && s.Kind == ShapeKind.Motif && s.Motif != null;
        }

        /// <summary>
        /// True for any fill LayingShapes.Built accepts, and for Planting as well.
        /// </summary>
        public static bool Takes(ShapeFill f)
        {
            return LayingShapes.Built(f) || f == ShapeFill.Planting;
        }

        /// <summary>
        /// A shape crossing the Bed line loses its plant, its draw letter and its density.
        /// </summary>
        public static void Crossing(LayShapeValues s, ShapeFill to)
        {
            if (s == null)
            {
                return;
            }
            // Must run before s.Fill takes the new value, since it compares the current fill with
            // the target; the plant fields are cleared only when exactly one side is Planting.
            if ((s.Fill == ShapeFill.Planting) != (to == ShapeFill.Planting))
            {
                s.With = null;
                s.WithName = null;
                s.PlantDraws = "";
                s.PlantPerM2 = 0d;
            }
        }

        public static LayShapeValues NewMotif(LayingRun run, MotifRun m, IEnumerable<LayPt> outlineUnits)
        {
            // Starts LeftEmpty; with a null or blockless m the shape keeps the name AddShape gave
            // it, and a null m also leaves it failing IsMotif.
            LayShapeValues sh = run.AddShape(ShapeKind.Motif, ShapeOutline.Picked, outlineUnits);
            sh.Fill = ShapeFill.LeftEmpty;
            sh.Motif = m;
            sh.Name = string.IsNullOrEmpty(m?.Block) ? sh.Name : m.Block;
            // Copies the outline into Drawn only if it is still empty after AddShape, so points
            // are never added twice.
            if (sh.Drawn.Count == 0 && outlineUnits != null)
            {
                sh.Drawn.AddRange(outlineUnits);
            }
            return sh;
        }

        /// <summary>
        /// Marks each motif's input as placed as it stands, never lifted whole.
        /// </summary>
        public static void AsPlaced(IList<ShapeIn> input, IList<LayShapeValues> from)
        {
            if (input == null || from == null)
            {
                return;
            }
            // Input and shapes are paired by index and the loop stops at the shorter list; entries
            // past it, and non-motif entries, keep their flags.
            for (int i = 0; i < input.Count && i < from.Count; i++)
            {
                if (IsMotif(from[i]))
                {
                    input[i].AsPlaced = true;
                    input[i].LiftWhole = false;
                }
            }
        }

        /// <summary>
        /// The first layer of the block still unmapped, or none.
        /// </summary>
        public static string NextLayer(LayShapeValues s)
        {
            // Null for a non-motif shape and once every layer is mapped.
            return IsMotif(s) ? s.Motif.Unmapped.FirstOrDefault() : null;
        }

        public static bool SetStone(LayingRun r, string layer, string key, string name)
        {
            LayShapeValues s = LayingShapes.Picked(r);
            // Name may be empty; only the layer and the stone key are required.
            if (!IsMotif(s) || s.Removing || string.IsNullOrEmpty(layer) || string.IsNullOrEmpty(key))
            {
                return false;
            }
            // An identical mapping returns true without touching the shape, so Changed stays as it
            // was.
            if (s.Motif.Map.With(layer) == key && s.Motif.Map.Name(layer) == name)
            {
                return true;
            }
            // The mapping is set on the result of Copy and that object is assigned back, instead
            // of calling Set on the shape's current MotifRun.
            MotifRun copy = s.Motif.Copy();
            copy.Map.Set(layer, key, name);
            s.Motif = copy;
            // Only a shape already placed is flagged Changed; an unplaced one stays unflagged.
            if (s.Placed)
            {
                s.Changed = true;
            }
            return true;
        }

        public static bool SetPlant(LayingRun r, string key, string name, string draws, double perM2)
        {
            LayShapeValues s = LayingShapes.Picked(r);
            // && binds tighter than ||, so a non-motif shape passes when its fill is Planting or
            // LayingRings.PlantedMiddle says its middle is planted.
            if (s == null || s.Removing || IsMotif(s) || s.Fill != ShapeFill.Planting && !LayingRings.PlantedMiddle(s))
            {
                return false;
            }
            // Null draws compare as an empty string and densities within 1e-12 count as equal, so
            // repeating the current values sets nothing.
            if (s.With == key && s.WithName == name && s.PlantDraws == (draws ?? "") && Math.Abs(s.PlantPerM2 - perM2) < 1e-12)
            {
                return true;
            }
            s.With = key;
            s.WithName = name;
            s.PlantDraws = draws ?? "";
            // A zero or negative density is stored as 0, which BedWords then shows as plants by
            // their card.
            s.PlantPerM2 = perM2 > 0 ? perM2 : 0;
            if (s.Placed)
            {
                s.Changed = true;
            }
            return true;
        }

        /// <summary>
        /// The text follows PlantDraws: "area" gives the area to two decimals, "plants" gives a
        /// DrawAs.BedCount estimate when a density is set, and any other value gives the generic
        /// bed line.
        /// </summary>
        public static string BedWords(LayShapeValues s, double m2)
        {
            if (s == null || string.IsNullOrEmpty(s.With))
            {
                return "pick its plant: With";
            }
            if (s.PlantDraws == "area")
            {
                return "an area: its hatch, " + m2.ToString("0.00", Inv) + " m²";
            }
            if (s.PlantDraws == "plants")
            {
                return s.PlantPerM2 > 0
                    ? "≈ " + DrawAs.BedCount(m2, s.PlantPerM2).ToString("N0", Inv) + " plants at " + PerM2(s.PlantPerM2) + " /m²"
                    : "plants, by its card";
            }
            return "a bed: Lay draws it as its card says";
        }

        /// <summary>
        /// Whole numbers from 10 up, otherwise up to two decimals: 12.3 gives "12", 2.5 gives
        /// "2.5", 2.456 gives "2.46".
        /// </summary>
        private static string PerM2(double d)
        {
            return d.ToString(d >= 10 ? "0" : "0.##", Inv);
        }

        /// <summary>
        /// A circle outline, or a single arc whose drawn area is within one percent of its circle's.
        /// </summary>
        public static bool IsCircle(LayShapeValues s)
        {
            if (s == null || IsMotif(s))
            {
                return false;
            }
            // A Press outline counts as a circle with no area test.
            if (s.Outline == ShapeOutline.Press)
            {
                return true;
            }
            // Uses Drawn when it has at least three points, else Loop.
            List<LayPt> poly = s.Drawn != null && s.Drawn.Count >= 3 ? s.Drawn : s.Loop;
            if (s.Arcs == null || s.Arcs.Count != 1 || s.Arcs[0] == null || s.Arcs[0].Length < 3 || poly == null || poly.Count < 3)
            {
                return false;
            }
            // The arc's third value is read as the radius; for r = 2 the circle area is about
            // 12.566 and the tolerance about 0.126, so a polygon area between roughly 12.44 and
            // 12.69 passes, whichever way it winds.
            double r = s.Arcs[0][2];
            double got = Math.Abs(LayMath.Area(poly));
            return r > 0 && Math.Abs(got - Math.PI * r * r) <= 0.01 * Math.PI * r * r;
        }

        public static string CountWords(IEnumerable<LayShapeValues> shapes)
        {
            // A null sequence counts as empty, and null or removing shapes are skipped.
            List<LayShapeValues> list = (shapes ?? Enumerable.Empty<LayShapeValues>()).Where(s => s != null && !s.Removing).ToList();
            if (list.Count == 0)
            {
                return "no shapes yet";
            }
            // Circles and beds overlap, so a planted circle counts in both: three shapes with one
            // planted circle and one motif give "3 shapes · 1 circle · 1 motif · 1 bed".
            int circles = list.Count(IsCircle);
            int motifs = list.Count(IsMotif);
            int beds = list.Count(s => !IsMotif(s) && s.Fill == ShapeFill.Planting);
            List<string> parts = new List<string> { Many(list.Count, "shape", "shapes") };
            if (circles > 0)
            {
                parts.Add(Many(circles, "circle", "circles"));
            }
            if (motifs > 0)
            {
                parts.Add(Many(motifs, Code, "motifs"));
            }
            if (beds > 0)
            {
                parts.Add(Many(beds, "bed", "beds"));
            }
            return string.Join(" · ", parts);
        }

        private static string Many(int n, string one, string many)
        {
            // Only exactly 1 takes the singular; 0 would take the plural.
            return n.ToString(Inv) + " " + (n == 1 ? one : many);
        }

        #endregion

        #region the face
        public static void Dress(TabPanel p, LayShapeValues s, LayingFacts f, TabCell fillSeg, TabCell withCell)
        {
            // Nothing changes without a panel or facts, or while shapes are not built.
            if (p == null || f == null || f.ShapesNotBuilt)
            {
                return;
            }
            // Unless the picked shape is being removed, the fill option at index 3 is switched
            // back on, and its tip is replaced when Tips has that slot.
            if (fillSeg != null && fillSeg.Off != null && (s == null || !s.Removing))
            {
                fillSeg.Off = fillSeg.Off.Where(i => i != 3).ToArray();
                if (fillSeg.Tips != null && fillSeg.Tips.Length > 3)
                {
                    fillSeg.Tips[3] = "A bed: the plant from Project Items (Softscape), drawn as its card's Draw As";
                }
            }
            // The add-shape tip is set on every row whether or not a shape is picked.
            foreach (List<TabCell> row in p.Rows)
            {
                foreach (TabCell c in row)
                {
                    if (c != null && c.Act == "ShapeAdd")
                    {
                        c.Tip = "Draw a shape inside the field (a circle, a rectangle, a polyline), pick a closed line, or place a Motif block";
                    }
                }
            }
            // The general tweaks above are done; picked-shape tweaks stop here for no shape, a
            // removing shape or a refused one.
            if (s == null || s.Removing || s.Refused != null)
            {
                return;
            }
            if (IsMotif(s))
            {
                List<MotifStone> stones = s.Motif.Stones;
                List<string> un = s.Motif.Unmapped;
                if (fillSeg != null)
                {
                    // A motif's fill has no selection and every option off; with no Words, four
                    // options are assumed.
                    fillSeg.Sel = -1;
                    fillSeg.Off = Enumerable.Range(0, fillSeg.Words != null ? fillSeg.Words.Length : 4).ToArray();
                    fillSeg.Tip = FilledByStones;
                    fillSeg.Tips = null;
                }
                if (p.Rows.Count > 1)
                {
                    // Row 1 becomes the stone summary, with the unmapped count appended and passed
                    // as a flag while layers remain.
                    p.Rows[1] = new List<TabCell> { TabCell.Key("Stones", 0d), TabCell.Line(LayMotif.Counts(stones) + (un.Count > 0 ? " · " + un.Count.ToString(Inv) + " to map" : ""), 0d, un.Count > 0) };
                }
                if (withCell != null)
                {
                    withCell.Disabled = false;
                    // Clip keeps 14 characters at most: a 17-character layer name shows its first
                    // 13 characters and an ellipsis.
                    withCell.Text = un.Count > 0 ? Clip(un[0], 14) + ": Its Stone…" : "Change a Stone…";
                    withCell.Tip = "Each layer of the motif is a stone: pick its paving in Project Items (kept on the block, once)";
                }
                // Every Slide cell except segments, gaps, text and the remove action is disabled,
                // so removal stays the only edit.
                foreach (List<TabCell> row in p.Slide)
                {
                    foreach (TabCell c in row)
                    {
                        if (c != null && c.Kind != CellKind.Seg && c.Kind != CellKind.Gap && c.Kind != CellKind.Text && c.Act != "ShapeRemove")
                        {
                            c.Disabled = true;
                            c.Tip = LayingMotifs.AsItStands;
                            c.Tips = null;
                        }
                    }
                }
                if (p.PicLines != null && p.PicLines.Length > 1)
                {
                    p.PicLines[1] = LayMotif.PieceCount(stones).ToString(Inv) + " pieces · " + stones.Count.ToString(Inv) + (stones.Count == 1 ? " stone" : " stones");
                }
                // Returns so the bed handling below never runs for a motif.
                return;
            }
            if (s.Fill == ShapeFill.Planting)
            {
                if (p.Rows.Count > 1)
                {
                    p.Rows[1] = new List<TabCell> { TabCell.Key("Bed", 0d), TabCell.Line(LayingMotifs.BedWords(s, f.ShapeM2), 0d, string.IsNullOrEmpty(s.With)) };
                }
                if (withCell != null)
                {
                    withCell.Disabled = false;
                    withCell.Text = string.IsNullOrEmpty(s.WithName) ? "Pick Its Plant" : s.WithName;
                    withCell.Tip = "What is planted: click to pick it in Project Items (Softscape)";
                }
            }
        }

        private static string Clip(string s, int n)
        {
            s = s ?? "";
            // The result is never longer than n; n must be at least 1 for Substring.
            return s.Length > n ? s.Substring(0, n - 1) + "…" : s;
        }

        public static LiveLine[] Live(LayingRun run, LayingFacts f)
        {
            // Null means no status lines: also for a removing or refused shape and for a shape
            // that is neither motif nor bed.
            if (run == null || f == null)
            {
                return null;
            }
            LayShapeValues s = LayingShapes.Picked(run);
            if (s == null)
            {
                // With nothing picked, the first line shows the shape count when any live shape
                // exists.
                return new[]
                {
                    new LiveLine(run.Shapes.Any(x => x != null && !x.Removing) ? Fit(CountWords(run.Shapes) + " here: click one") : "No shape yet", LiveTone.Plain, null),
                    new LiveLine("＋ Shape: a circle, a rectangle, a polyline", LiveTone.Plain, null),
                    new LiveLine("Pick a closed line, or a Motif block", LiveTone.Hint, null)
                };
            }
            if (s.Removing || !string.IsNullOrEmpty(f.ShapeRefused))
            {
                return null;
            }
            if (IsMotif(s))
            {
                List<MotifStone> stones = s.Motif.Stones;
                List<string> un = s.Motif.Unmapped;
                LiveLine head = new LiveLine(Fit((s.Name ?? LayingMotifs.Motif) + " · " + LayMotif.PieceCount(stones).ToString(Inv) + " pieces"), LiveTone.Live, null);
                LiveLine stone = new LiveLine(Fit(LayMotif.StonesWords(stones)), LiveTone.Plain, null);
                // While layers are unmapped, the third line names the count and the first such
                // layer in the Delta tone; otherwise it tells whether the motif is placed and
                // unchanged.
                LiveLine third = un.Count > 0
                    ? new LiveLine(Fit(un.Count.ToString(Inv) + (un.Count == 1 ? " layer" : " layers") + " to map: With · " + un[0]), LiveTone.Delta, null)
                    : new LiveLine(s.Placed && !s.Changed ? "in the drawing · one row, its stones under it" : "Lay cuts it round · one Ctrl+Z", LiveTone.Hint, null);
                return new[] { head, stone, third };
            }
            if (s.Fill == ShapeFill.Planting)
            {
                LiveLine head = new LiveLine(Fit((s.Name ?? "Shape") + " · " + f.ShapeM2.ToString("0.00", Inv) + " m² · " + (string.IsNullOrEmpty(s.WithName) ? "a bed" : s.WithName)), LiveTone.Live, null);
                // The line takes the Delta tone while no plant is picked.
                LiveLine set = new LiveLine(Fit(LayingMotifs.BedWords(s, f.ShapeM2)), string.IsNullOrEmpty(s.With) ? LiveTone.Delta : LiveTone.Plain, null);
                // Changed is tested before Placed, so a placed shape that was edited reports the
                // redraw.
                LiveLine third = new LiveLine(s.Changed ? "changed: Lay draws it again · one Ctrl+Z" : s.Placed ? "in the drawing · counted with the plant" : "Lay plants it · one Ctrl+Z", LiveTone.Hint, null);
                return new[] { head, set, third };
            }
            return null;
        }

        private static string Fit(string s)
        {
            s = s ?? "";
            const int max = 42;
            // Longer text is cut to 41 characters, trailing spaces trimmed, then an ellipsis
            // added, so the result never exceeds 42.
            return s.Length > max ? s.Substring(0, max - 1).TrimEnd() + "…" : s;
        }
        #endregion
    }
}
