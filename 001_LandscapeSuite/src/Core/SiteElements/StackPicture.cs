using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// Draws a build-up as a vertical section card: one band per course,
    /// shaded by the look its name and material suggest, with a depth
    /// scale beside it, a leader label for each course and the total depth
    /// underneath.
    /// </summary>
    public static class StackPicture
    {
        /// <summary>one course of the pile, outermost first</summary>
        public sealed class Band
        {
            public double Mm;
            public bool IsItem;
            public bool Membrane;
            public string Name = "";
            public string Material = "";

            public Band()
            {
            }
        }

        /// <summary>
        /// Which look a course is drawn with. Membrane and the manufactured
        /// item answer first; then soil, sub-base, bed, sand, brick, block
        /// and timber are tried before the stone list; anything else is
        /// drawn as concrete.
        /// </summary>
        public static string LookOf(Band b)
        {
            if (b == null)
            {
                return "concrete";
            }
            if (b.Membrane)
            {
                return "membrane";
            }
            if (b.IsItem)
            {
                return "slab";
            }
            // Name and material are searched together in lower case, so a word in either one
            // decides the look. The tests run in order and the first match wins: "sand bed" counts
            // as mortar, and "clay brick" is drawn as soil.
            var w = (b.Name + " " + b.Material).ToLowerInvariant();
            if (Has(w, "subgrade", "sub-grade", "soil", "earth", "formation", "ground", "clay"))
            {
                return "soil";
            }
            // The plain "mot" is matched anywhere in the text, so any name that contains those
            // three letters is drawn as gravel.
            if (Has(w, "sub-base", "subbase", "sub base", "gravel", "aggregate",
                "type 1", "hardcore", "crushed", "granular", "mot"))
            {
                return "gravel";
            }
            if (Has(w, "mortar", "screed", "adhesive", "grout", "bed"))
            {
                return "mortar";
            }
            if (Has(w, "sand", "grit"))
            {
                return "sand";
            }
            if (Has(w, "brick"))
            {
                return "brick";
            }
            if (Has(w, "block"))
            {
                return "block";
            }
            if (Has(w, "timber", "wood", "deck"))
            {
                return "timber";
            }
            if (Has(w, "granite", "marble", "stone", "basalt", "limestone",
                "porcelain", "tile", "slate", "travertine", "paver", "paving", "flag"))
            {
                return "stone";
            }
            return "concrete";
        }

        /// <summary>
        /// The match is an ordinal substring test on text that is already in lower case, so a short
        /// key word also matches inside longer words.
        /// </summary>
        static bool Has(string w, params string[] any)
        {
            return any.Any(a => w.Contains(a));
        }

        /// <summary>
        /// Splits a label into lines of at most <paramref name="max"/>
        /// characters, breaking between words.
        /// </summary>
        public static List<string> Wrap(string text, int max = 22)
        {
            var lines = new List<string>();
            var cur = "";
            // Runs of spaces give no empty words. A single word longer than max is kept whole on
            // its own line and is never split.
            foreach (var raw in (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (cur.Length == 0)
                {
                    cur = raw;
                }
                else if (cur.Length + 1 + raw.Length <= max)
                {
                    cur = cur + ' ' + raw;
                }
                else
                {
                    lines.Add(cur);
                    cur = raw;
                }
            }
            if (cur.Length > 0)
            {
                lines.Add(cur);
            }
            return lines;
        }

        /// <summary>
        /// The wording under the card, e.g. "0.300 m total".
        /// </summary>
        public static string TotalWords(string depth, string unit)
        {
            return depth + ' ' + unit + " total";
        }

        /// <summary>
        /// The whole card in one call. With no bands, or no thickness
        /// among them, the card carries only a note.
        /// </summary>
        public static CardPic Of(IList<Band> bands, string slabColour, double slabTileMm,
            Func<double, string> box, string unit)
        {
            var card = new CardPic();
            // Null entries are dropped first, so a null list and a list of nulls both lead to the
            // note-only card.
            var all = (bands ?? new List<Band>()).Where(b => b != null).ToList();
            // Only courses that are not membranes count toward the depth, and a negative thickness
            // counts as zero. This sum sets the scale and is also the total printed under the
            // card.
            var sand = all.Where(b => !b.Membrane).Sum(b => Math.Max(0.0, b.Mm));
            if (box == null)
            {
                box = v => (v / 1000.0).ToString("0.000", CultureInfo.InvariantCulture);
            }
            // Checking for a positive sum here keeps the division on the next line from ever
            // dividing by zero.
            if (all.Count == 0 || sand <= 0)
            {
                card.Note = "no build-up on this variant yet";
                return card;
            }
            // The whole pile is fitted into 238 drawing units. A 300 mm build-up gives S ≈ 0.793,
            // so a 100 mm course is about 79 units tall.
            var S = 238.0 / sand;

            var scale = new PicPart();
            scale.Shapes.Add(PicKit.Ln(46, 22, 46, 22 + sand * S, "#6f7883", 1));
            // The tick step grows with the depth so the scale labels do not crowd. A 300 mm pile
            // gets a tick every 50 mm, and a 500 mm pile gets one every 100 mm.
            var step = sand > 400 ? 100.0 : sand > 150 ? 50.0 : 25.0;
            // The 0.001 slack lets a total that falls exactly on a step still get its closing
            // tick, despite the small error from adding floating-point steps.
            for (var v = 0.0; v <= sand + 0.001; v += step)
            {
                var y = 22 + v * S;
                scale.Shapes.Add(PicKit.Ln(42, y, 46, y, "#6f7883", 1));
                scale.Shapes.Add(PicKit.Tx(39, y + 4, box(v), "sm", "end"));
            }
            card.Parts.Add(scale);

            var y0 = 22.0;
            var above = 0.0;
            // The seed moves on by 7 for each drawn course, so courses that share a look still get
            // different texture patterns. Membranes skip this step, so they leave the seed
            // unchanged.
            var seed = 11L;
            foreach (var b in all)
            {
                var part = new PicPart { Keys = new[] { "base" } };
                if (b.Membrane)
                {
                    // A membrane has no thickness in the pile: it is drawn
                    // as a dashed line only.
                    var mark = PicKit.Ln(54, y0, 204, y0, "#e8b04a", 1.4);
                    mark.Dash = new[] { 4.0, 3.0 };
                    part.Shapes.Add(mark);
                    // The label sits at a single height because the membrane takes up no depth. It
                    // is still passed the running "above" value, so it cannot overlap the label
                    // before it.
                    above = Label(part, b.Name.Length == 0 ? "membrane" : b.Name,
                        null, y0, y0, 214, 204, above);
                    card.Parts.Add(part);
                    continue;
                }
                // Every course is at least 2 units tall, so a very thin course stays visible.
                // Because of this floor, the bands can add up to slightly more than the 238 the
                // scale covers.
                var h = Math.Max(2.0, b.Mm * S);
                var look = LookOf(b);
                List<PicShape> shapes;
                switch (look)
                {
                    case "slab":
                        shapes = PicKit.Tiles(54, y0, 150, h, 1,
                            Math.Max(12, (slabTileMm > 0 ? slabTileMm : 400) * S * .25),
                            h, slabColour ?? "#9a9a94", seed, false);
                        break;
                    case "stone":
                        shapes = PicKit.Tiles(54, y0, 150, h, 1, Math.Max(14, 300 * S * .25), h,
                            FaceLook.ColourOf(b.Name + ' ' + b.Material), seed, false);
                        break;
                    case "mortar":
                        shapes = PicKit.Concrete(54, y0, 150, h, 1, seed, "#b3ada1");
                        break;
                    case "sand":
                        shapes = new List<PicShape>
                        {
                            PicKit.R(54, y0, 150, h, "#c9b994", null, 1)
                        };
                        shapes.AddRange(PicKit.Speckle(54, y0, 150, h, seed));
                        break;
                    case "gravel":
                        shapes = PicKit.Gravel(54, y0, 150, h, seed);
                        break;
                    case "soil":
                        shapes = PicKit.Soil(54, y0, 150, h, seed);
                        shapes.AddRange(PicKit.Earth(54, y0, 150, h));
                        break;
                    case "brick":
                    case "block":
                    case "timber":
                        // The 1000 mm is passed at the card's scale, so the unit pattern shrinks
                        // along with the depth.
                        shapes = PicKit.Body(look, 54, y0, 150, h, 1000.0 * S, seed, true);
                        break;
                    default:
                        shapes = PicKit.Concrete(54, y0, 150, h, 1, seed);
                        break;
                }
                // Any shape that has no clip of its own is clipped to its band, so texture cannot
                // spill into the next course.
                var fence = new[] { 54.0, y0, 150.0, h };
                foreach (var c in shapes)
                {
                    if (c.Clip == null)
                    {
                        c.Clip = fence;
                    }
                }
                part.Shapes.AddRange(shapes);
                part.Shapes.Add(PicKit.R(54, y0, 150, h, null, "#d8dde2", .8));
                part.Shapes.Add(PicKit.OL(54, y0, 150, h));
                above = Label(part, b.Name, box(b.Mm) + ' ' + unit, y0, y0 + h, 214, 204, above);
                card.Parts.Add(part);
                y0 += h;
                seed += 7;
            }

            var total = new PicPart();
            total.Shapes.Add(PicKit.Tx(46, 288, TotalWords(box(sand), unit), "sm", "start"));
            card.Parts.Add(total);
            return card;
        }

        /// <summary>
        /// Places a course's label beside the card, centred on the course
        /// but never above the end of the previous label, with a leader
        /// back to the card edge. Returns where this label ends.
        /// </summary>
        static double Label(PicPart part, string name, string thick,
            double y0, double y1, double lx, double edge, double above)
        {
            // A blank name still gets a "layer" label, so every course shows a line of text next
            // to its leader.
            var lines = Wrap(string.IsNullOrWhiteSpace(name) ? "layer" : name);
            // Each label line takes 13 units, and the thickness line adds 12 more.
            var height = lines.Count * 13.0 + (thick == null ? 0 : 12);
            var mid = (y0 + y1) / 2;
            // The label is centred on its course, but it starts no less than 3 units below the end
            // of the previous label. This stacks the labels of thin courses downward instead of
            // letting them overlap.
            var dy = Math.Max(mid - height / 2, above + 3);
            for (var i = 0; i < lines.Count; i++)
            {
                part.Shapes.Add(PicKit.Tx(lx, dy + 10 + i * 13, lines[i], "lb"));
            }
            if (thick != null)
            {
                part.Shapes.Add(PicKit.Tx(lx, dy + 10 + lines.Count * 13 - 1, thick, "sm"));
            }
            var elbow = dy + 6;
            part.Shapes.Add(PicKit.Ln(edge + 2, mid, lx - 4,
                Math.Abs(elbow - mid) < 2 ? mid : elbow, "#6f7883", .8));
            return dy + height;
        }
    }
}
