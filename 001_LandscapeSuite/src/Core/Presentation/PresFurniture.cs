using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Parts;

namespace LandscapeSuite.Core.Presentation
{
    /// <summary>
    /// One material area of a drawn furniture piece. <see cref="Hex"/> is the tone it
    /// lays in; it was RESOLVED through the drawing's own finishes palette — the layer
    /// name only carries the word.
    /// </summary>
    public sealed class FurnFill
    {
        /// <summary>
        /// Holes is only filled for the single whole-outline area; a part's area never carries
        /// holes.
        /// </summary>
        public List<ShapePt> Pts = new List<ShapePt>();
        public List<List<ShapePt>> Holes = new List<List<ShapePt>>();
        public string Mat = "";          // the chosen word, for names and the warning
        public string Hex = "";          // resolved, always "#RRGGBB"
        public string Slot = "";         // the part's slot, to tell a leg from a seat
        public double Top;               // sitting height, for the draw order
        public bool Canopy;              // the part builds its OWN shelter
    }

    /// <summary>
    /// The drawn look of one furniture selection in plan: the OUTLINE, the material
    /// AREAS and the height the ground shadow is thrown from. There is no solid and
    /// no silhouette: plan is a picture of what is DOWN there.
    /// </summary>
    public sealed class FurnLook
    {
        public List<ShapePt> Outline = new List<ShapePt>();
        public List<List<ShapePt>> Holes = new List<List<ShapePt>>();
        public List<FurnFill> Fills = new List<FurnFill>();
        public double Height;            // the tallest point of the piece — casts no shadow when 0
        public bool FromParts;           // the parts gave us the material areas
    }

    /// <summary>
    /// Drawn furniture: a PURE reading of the selected piece — its outline, its parts
    /// and its materials — turned into marks on named layers:
    ///   <c>LS-PRES-FURN-FILL-&lt;mat&gt;</c>   the real tones, one per FINISH WORD
    ///   <c>LS-PRES-FURN-CANOPY-&lt;mat&gt;</c> the tones of a part that builds its own
    ///                                   shelter — drawn see-through
    ///   <c>LS-PRES-FURN-SHADOW</c>      one ground shadow, at the hour's quarter
    ///   <c>LS-PRES-FURN-EDGE</c>        the edge of every material
    ///
    /// The material layers take the finish word as their name and carry the HEX IN
    /// THEIR DESCRIPTION (<see cref="Desc"/>), so a repaint reads the exact tone back.
    ///
    /// No geometry kernel in this file: geometry stays <see cref="ShapeGeom"/>, the
    /// parts fold through <see cref="PartViews"/>, and everything here is plain and
    /// testable.
    /// </summary>
    public static class PresFurniture
    {
        /// <summary>Our furniture overlay layers all start here.</summary>
        public const string Prefix = "LS-PRES-FURN-";

        /// <summary>The one ground shadow.</summary>
        public const string Shadow = Prefix + "SHADOW";
        /// <summary>The line around a drawn material.</summary>
        public const string Edge = Prefix + "EDGE";

        /// <summary>
        /// How see-through a material a part builds as its own shelter is drawn, in
        /// AutoCAD's transparency (0 opaque … 100 clear). A canopy is large and sits
        /// over the lawn and the beds: solid it would print darker than the piece
        /// itself. Softer, it reads as a shelter you can see through.
        /// </summary>
        public const int CanopyTransparency = 55;

        /// <summary>The version of this reading.</summary>
        public const string Version = "fn1";

        /// <summary>True for a layer <see cref="PresWorker.Clear"/> may remove and the
        /// inspector may recolour.</summary>
        public static bool IsOurs(string layer)
        {
            return layer != null
                && layer.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The layer a material's tone belongs on: one per finish WORD, so the
        /// drawing can put its own tone on it.</summary>
        public static string FillLayer(string mat)
        {
            return "LS-PRES-FURN-FILL-" + PresLayers.Safe(Word(mat));
        }

        /// <summary>Same, for a part's own shelter.</summary>
        public static string CanopyLayer(string mat)
        {
            return "LS-PRES-FURN-CANOPY-" + PresLayers.Safe(Word(mat));
        }

        /// <summary>What the layer description carries: our tag, whether the area
        /// is its SHELTER or its BODY, and the exact tone. The hex is the whole point
        /// of it — the layer is named by the word.</summary>
        public static string Desc(bool canopy, string hex)
        {
            // A null hex is written as the default tone, so the description always has three
            // space-separated words and ReadDesc accepts it.
            return "furn " + (canopy ? "canopy" : "fill") + " " + (hex ?? "#8A8A86");
        }

        /// <summary>Reads a layer's description. False when it isn't one of ours, so a
        /// layer someone else described differently is left alone.</summary>
        public static bool ReadDesc(string desc, out bool canopy, out string hex)
        {
            canopy = false;
            hex = null;
            // Splitting on single spaces means a hex that held a space would give more than three
            // words and be rejected as not ours.
            string[] t = (desc ?? "").Split(new[] { ' ' });
            if (t.Length != 3 || t[0] != "furn"
                || (t[1] != "fill" && t[1] != "canopy") || !t[2].StartsWith("#"))
            {
                return false;
            }
            canopy = t[1] == "canopy";
            hex = t[2];
            return true;
        }

        /// <summary>The layer-safe word a material's tone sits under: the first finish
        /// named, as one word, at most 24 characters.</summary>
        public static string Word(string mat)
        {
            // Only the first non-blank finish names the layer: "Oak, Steel" becomes "Oak". A null
            // or all-separator string becomes "Unknown".
            string first = (mat ?? "").Split(new[] { ',', ';', '|', '/' },
                                 StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0) ?? "";
            if (first.Length == 0) { first = "Unknown"; }
            // Cut to 24 characters before Safe upper-cases and replaces punctuation, so two long
            // words sharing their first 24 characters share one layer.
            return first.Length <= 24 ? first : first.Substring(0, 24);
        }

        /// <summary>A material's tone through the drawing's finishes palette, then a
        /// small table of words a pack doesn't carry yet. Matched whole, then as a
        /// stem inside a longer word ("weathering" → "Corten").</summary>
        public static string MaterialHex(PresPalette pal, string words)
        {
            string used;
            return MaterialHex(pal, words, out used);
        }

        /// <summary>Same, and says WHICH word answered — so the drawing is named by the
        /// thing the selection says it is, and a piece that fell through to the default
        /// never pretends it found a material.</summary>
        public static string MaterialHex(PresPalette pal, string words, out string word)
        {
            // Set before any return, so a caller given the default tone always sees "Unknown"
            // rather than a word that matched nothing.
            word = "Unknown";
            if (string.IsNullOrWhiteSpace(words)) { return "#8A8A86"; }
            // With no palette, an empty case-insensitive table leaves only the aliases to answer.
            var fin = pal != null ? pal.Finish
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Words are tried in the order written, and the first that resolves wins, even when a
            // later word would match exactly.
            foreach (var raw in words.Split(new[] { ',', ';', '|', '/' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                string w = raw.Trim();
                if (w.Length == 0) { continue; }
                string h = WordHex(fin, w);
                if (h != null) { word = w; return h; }
            }
            return "#8A8A86";
        }

        /// <summary>One word through the drawing's finishes — exact, then a finish
        /// inside the word, then the word inside a finish — and then the aliases a
        /// pack doesn't carry yet ("galvanised" → "Steel", "weathering" → "Corten"),
        /// through the drawing's finishes and then the shipped ones.</summary>
        private static string WordHex(Dictionary<string, string> fin, string w)
        {
            // An exact key whose value is not a seven-character "#" tone is skipped, and the word
            // falls through to the looser matches.
            if (fin.TryGetValue(w, out var h) && Hex(h)) { return h; }
            // Longest keys first, so "Stainless steel" inside a word beats "Steel". Keys under
            // three characters are skipped so short keys never match by accident.
            foreach (var kv in fin.OrderByDescending(x => x.Key.Length))
            {
                if (kv.Key.Length < 3) { continue; }
                if (w.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0 && Hex(kv.Value))
                {
                    return kv.Value;
                }
            }
            // Within this loop the word never changes, so a word under three characters skips
            // every key and reaches the aliases.
            foreach (var kv in fin.OrderByDescending(x => x.Key.Length))
            {
                if (w.Length < 3) { continue; }
                if (kv.Key.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0 && Hex(kv.Value))
                {
                    return kv.Value;
                }
            }
            // Aliases are tried in table order and matched as stems inside the word. An alias
            // whose finish is in neither palette is passed over, and the next alias gets its turn.
            foreach (var al in Aliases)
            {
                if (w.IndexOf(al[0], StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                // An alias that is already a tone is returned without palette lookup or the Hex
                // check.
                if (al[1].StartsWith("#")) { return al[1]; }
                if (fin.TryGetValue(al[1], out var ah) && Hex(ah)) { return ah; }
                if (PresPalette.Shipped().Finish.TryGetValue(al[1], out var sh) && Hex(sh))
                {
                    return sh;
                }
            }
            return null;
        }

        // A tone is a "#" and six more characters: never any other text.
        private static bool Hex(string v)
        {
            return !string.IsNullOrEmpty(v) && v.StartsWith("#") && v.Length == 7;
        }

        /// <summary>
        /// The level the parts are read at: a drawing level of <c>Drawing</c> reads
        /// them at Medium; every other level is used as it is.
        /// </summary>
        public static PartLevel LevelFor(PartLevel drawing)
        {
            // Drawing level is read as Medium, so plan parts are never read at the drawing's own
            // level.
            return drawing == PartLevel.Drawing ? PartLevel.Medium : drawing;
        }

        /// <summary>The slot that builds what a piece shelters beneath — a pergola's
        /// <c>canopy</c>, a shelter's <c>roof</c>.</summary>
        public static bool IsCanopySlot(string slot)
        {
            return string.Equals(slot, "canopy", StringComparison.OrdinalIgnoreCase)
                || string.Equals(slot, "roof", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The material PARTS — each one's footprint flattened to the plan and tinted
        /// by the tone of its own material (<c>PartStroke.Mat</c>): a chair's seat,
        /// rail and back each in their own material rather than one flat tone.
        ///
        /// The parts are read through <see cref="PartViews.Draw"/> at
        /// <see cref="LevelFor"/>; outlines, screen-only, dashed and access marks,
        /// clearance zones and kids' equipment are not material (<see cref="Fills"/>).
        /// When nothing drew a material, the whole outline becomes one area in the
        /// piece's own material.
        /// </summary>
        public static FurnLook Plan(ShapeGeom g, PartLayout lay, PartLevel level,
            string sizeMaterial, bool canopyShelf, double heightMm, PresPalette pal)
        {
            var look = new FurnLook();
            // A null or empty geometry gives an empty look with zero height, so no shadow is
            // thrown.
            if (g == null || g.Empty) { return look; }
            look.Outline = PartViews.Flat(g.Outline);
            foreach (var h in g.Holes) { look.Holes.Add(PartViews.Flat(h)); }

            if (lay != null && !lay.NoParts)
            {
                List<PartStroke> strokes;
                // A failure reading the parts is noted and treated as no parts, so the piece falls
                // back to one whole-outline area instead of failing the plan.
                try { strokes = PartViews.Draw(lay, PartView.Plan, LevelFor(level)); }
                catch (Exception ex)
                {
                    Fault.Note("PresFurniture.Plan — the parts were not read (the piece is one colour)", ex);
                    strokes = new List<PartStroke>();
                }
                int rank = 0;
                var keyed = new List<KeyValuePair<int, FurnFill>>();
                foreach (PartStroke s in strokes)
                {
                    // Counted before the filter, so the rank keeps each part's place in the full
                    // drawn order, skipped parts included.
                    rank++;                                  // the order the parts were drawn in
                    if (!Fills(s)) { continue; }
                    List<ShapePt> pts = Sampled(s.Pts);
                    // Checked again after Sampled, because flattening can return fewer than three
                    // points.
                    if (pts.Count < 3) { continue; }
                    bool canopy = IsCanopySlot(s.Slot);
                    string done;
                    string hx = MaterialHex(pal, s.Mat, out done);
                    keyed.Add(new KeyValuePair<int, FurnFill>(rank, new FurnFill
                    {
                        Pts = pts, Mat = done, Hex = hx,
                        Slot = s.Slot ?? "", Top = s.Top, Canopy = canopy,
                    }));
                }
                // A canopy is mounted ON the posts, so the posts must land first or the
                // shelter reads as floating above the head. Within each band the order
                // is by height, then the one the parts were drawn in, so no two parts
                // change which one is on top just because the fills are re-laid.
                look.Fills = keyed.OrderBy(kv => kv.Value.Canopy ? 1 : 0)
                                 .ThenBy(kv => kv.Value.Top).ThenBy(kv => kv.Key)
                                 .Select(kv => kv.Value).ToList();
                // True only when at least one part gave an area; the fallback below leaves it
                // false.
                look.FromParts = look.Fills.Count > 0;
            }

            if (look.Fills.Count == 0)
            {
                // No parts, or none that drew a material: ONE area over the whole
                // outline in one material, so a piece with nothing to be divided
                // into is drawn whole.
                string done;
                // The fallback takes the piece's size material and the caller's canopy flag,
                // because there is no part slot to test.
                string hx = MaterialHex(pal, sizeMaterial, out done);
                var solid = new FurnFill
                {
                    Pts = look.Outline, Mat = done, Hex = hx,
                    Slot = "piece", Top = heightMm, Canopy = canopyShelf,
                };
                solid.Holes.AddRange(look.Holes);
                // An outline under three points adds no area, so Fills can stay empty and Height
                // then depends on heightMm alone.
                if (solid.Pts.Count >= 3) { look.Fills.Add(solid); }
            }

            // Max of part tops is used only when heightMm is not positive. Example: parts topping
            // at 450 and 2400 with heightMm 0 give Height 2400.
            double top = look.Fills.Count == 0 ? 0
                : look.Fills.Max(x => x.Top);
            look.Height = heightMm > 0 ? heightMm : top;
            return look;
        }

        /// <summary>True for a part that is a material you could put a tone on.</summary>
        public static bool Fills(PartStroke s)
        {
            if (s == null || s.Pts == null || s.Pts.Count < 3 || !s.Closed) { return false; }
            if (s.Outline || s.ScreenOnly || s.Dashed || s.Access) { return false; }
            // The clearance bubble is a zone AROUND the piece, and kids' furniture draws
            // the equipment as a plan symbol — tinting either with a material would be a lie.
            if (string.Equals(s.Slot, "kids", StringComparison.OrdinalIgnoreCase)) { return false; }
            // A slot of "view" is treated as the clearance zone and gets no material.
            if (string.Equals(s.Slot, "view", StringComparison.OrdinalIgnoreCase)) { return false; }
            return true;
        }

        /// <summary>
        /// A part as a ring we can lay a material on: an already-flat ring passes
        /// through unchanged, any other is flattened as a closed loop.
        /// </summary>
        public static List<ShapePt> Sampled(List<ShapePt> pts)
        {
            if (pts == null || pts.Count == 0) { return new List<ShapePt>(); }
            // B near zero on every point means no arc bulges, so the ring can be copied as it is.
            bool flat = pts.All(p => Math.Abs(p.B) < 1e-12);
            if (flat) { return new List<ShapePt>(pts); }
            return PartViews.Flat(new ShapeLoop { Pts = new List<ShapePt>(pts), Closed = true });
        }

        /// <summary>
        /// How far the shadow falls from the feet: the hour's quarter's
        /// <see cref="PresLayers.ShadowKOf"/> times the height, in the quarter's
        /// <see cref="PresLayers.ShadowDir"/> — so a piece and a tree at one hour are
        /// lit from one place. Zero when there is no height to throw.
        /// </summary>
        public static ShapePt ShadowShift(double heightUnits, int hour)
        {
            // Written as !(x > 0) so NaN also gives no shift, along with zero and negatives.
            if (!(heightUnits > 0)) { return new ShapePt(0, 0); }
            string q = PresLayers.QuarterOf(hour);
            double d = PresLayers.ShadowDir(q);
            // Example: hour 12 is NOON, k 0.28, so 1000 units of height throw 280 units along +Y.
            double len = PresLayers.ShadowKOf(q) * heightUnits;
            return new ShapePt(
                Math.Round(len * Math.Cos(d), 9),
                Math.Round(len * Math.Sin(d), 9));
        }

        /// <summary>
        /// The ground shadow as ONE closed ring. For a convex footprint it is the
        /// convex hull of the footprint and the footprint moved by the shift — what a
        /// solid mass's shadow is. With no shift, or a concave outline, it is the
        /// moved footprint alone, rather than a crossed loop.
        /// </summary>
        public static List<ShapePt> ShadowLoop(List<ShapePt> outline, ShapePt shift)
        {
            if (outline == null || outline.Count < 3) { return new List<ShapePt>(); }
            var lean = outline.Select(p => new ShapePt(p.X + shift.X, p.Y + shift.Y)).ToList();
            if (Math.Abs(shift.X) < 1e-12 && Math.Abs(shift.Y) < 1e-12) { return lean; }
            // A hull of a concave footprint would fill its notches, so a concave outline casts
            // only the moved copy.
            if (!IsConvex(outline)) { return lean; }
            return Hull(outline.Concat(lean));
        }

        /// <summary>True when every corner turns the same way.</summary>
        public static bool IsConvex(List<ShapePt> p)
        {
            if (p == null || p.Count < 3) { return false; }
            double sign = 0;
            int n = p.Count;
            for (int i = 0; i < n; i++)
            {
                ShapePt a = p[i], b = p[(i + 1) % n], c = p[(i + 2) % n];
                double cr = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
                // Near-straight corners are skipped so collinear points neither set nor flip the
                // turn sign.
                if (Math.Abs(cr) < 1e-9) { continue; }
                int s = cr > 0 ? 1 : -1;
                if (sign == 0) { sign = s; }
                else if (s != sign) { return false; }
            }
            // All corners collinear leaves sign 0, and the ring is then not convex.
            return sign != 0;
        }

        /// <summary>
        /// The convex hull of a set of points — Andrew's monotone chain, counter-
        /// clockwise. The output ring reuses the input points' coordinates unchanged.
        /// </summary>
        public static List<ShapePt> Hull(IEnumerable<ShapePt> pts)
        {
            // Points are copied as bare X and Y, so any bulge on the input is dropped.
            var p = pts.Select(q => new ShapePt(q.X, q.Y)).OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
            // Under three points the sorted copy is returned as is, not as a closed hull.
            if (p.Count < 3) { return p; }
            var h = new List<ShapePt>();
            Func<ShapePt, ShapePt, ShapePt, double> cross = (o, a, b) =>
                (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            foreach (var q in p)
            {
                // The tolerance pops collinear points too, so the hull keeps only true corners.
                while (h.Count >= 2 && cross(h[h.Count - 2], h[h.Count - 1], q) <= 1e-12)
                { h.RemoveAt(h.Count - 1); }
                h.Add(q);
            }
            // Keeps the lower chain's points from being popped while the upper chain is built.
            int lower = h.Count + 1;
            for (int i = p.Count - 2; i >= 0; i--)
            {
                var q = p[i];
                while (h.Count >= lower && cross(h[h.Count - 2], h[h.Count - 1], q) <= 1e-12)
                { h.RemoveAt(h.Count - 1); }
                h.Add(q);
            }
            // The last point repeats the first, so it is dropped to leave an open ring.
            h.RemoveAt(h.Count - 1);
            return h;
        }

        // -------- the layer table ---------------------------------------------

        /// <summary>
        /// The furniture reading as a layer table, in the drawing's own palette: the
        /// edge always, the material areas unless the record draws only the joints
        /// (<see cref="PresPaving.JointsOnly"/>), and the ground shadow — never in
        /// joints-only, and never at night (<c>hour ≥ 20</c>): there's no sun to
        /// throw it. Only our own layers are returned.
        /// </summary>
        public static Dictionary<string, LayerProps> Table(PresRecord r,
            IEnumerable<KeyValuePair<string, string>> layers, int hour, double shadowDepth)
        {
            var t = new Dictionary<string, LayerProps>(StringComparer.OrdinalIgnoreCase);
            if (r == null || layers == null) { return t; }
            // In joints-only, material areas and shadow go off, and the edge gets heavier (0.13
            // instead of 0.09).
            bool works = PresPaving.JointsOnly(r);
            // Hours 20 and later count as night; early hours do not.
            bool night = hour >= 20;
            foreach (var kv in layers)
            {
                if (!IsOurs(kv.Key)) { continue; }
                bool c; string hx;
                if (string.Equals(kv.Key, Shadow, StringComparison.OrdinalIgnoreCase))
                {
                    // Soft shadows: depth 0.3 gives transparency 70. Depth is capped at 0.45, so
                    // transparency never drops below 55. Hard is a fixed 50.
                    int h = r.ShadowKind == "hard" ? 50
                        : (int)Math.Round(100 - Math.Min(45, shadowDepth * 100)); // depth 1 − tranPct
                    t[kv.Key] = new LayerProps { On = !works && !night && r.ShadowKind != "none" }
                        .Set(r.Shadow, -1, Math.Max(0, Math.Min(90, h)));
                }
                else if (string.Equals(kv.Key, Edge, StringComparison.OrdinalIgnoreCase))
                {
                    t[kv.Key] = new LayerProps { On = true }
                        .Set(r.Line, works ? 0.13 : 0.09, 0);
                }
                else if (ReadDesc(kv.Value, out c, out hx))
                {
                    t[kv.Key] = new LayerProps { On = !works }
                        // A part's own shelter sits muted — never hidden. The body is
                        // opaque; a solid tone over the lawn would print darker than
                        // the seat and bury whatever the furniture stands in.
                        .Set(PresPaving.HandTone(r, hx), -1, c ? CanopyTransparency : 0);
                }
            }
            return t;
        }

        // A material word a drawn issue should resolve to a tone. Deliberately small:
        // a word that matches NOTHING still lands on the default tone, where the warning
        // finds it. This list exists because a pack doesn't carry these finishes yet.
        private static readonly string[][] Aliases = new[]
        {
            new[] { "galvani", "Steel" }, new[] { "zinc", "Steel" }, new[] { "metal", "Steel" },
            new[] { "inox", "Stainless steel" }, new[] { "iron", "Cast iron" },
            new[] { "alumin", "Aluminium" }, new[] { "cor-ten", "Corten" },
            new[] { "weathering", "Corten" }, new[] { "oak", "Hardwood" },
            new[] { "iroko", "Hardwood" }, new[] { "teak", "Hardwood" }, new[] { "larch", "Timber" },
            new[] { "pine", "Timber" }, new[] { "wood", "Timber" }, new[] { "slat", "Timber" },
            new[] { "granite", "Stone" }, new[] { "marble", "Stone" }, new[] { "porphyr", "Stone" },
            new[] { "brick", "Terracotta" }, new[] { "hdpe", "Recycled plastic" },
            new[] { "polyeth", "Plastic" }, new[] { "wpc", "Composite" },
            new[] { "utc", "Concrete" }, new[] { "hpc", "Concrete" }, new[] { "cement", "Concrete" },
            new[] { "powder", "Powder-coated" }, new[] { "fabric", "#E6DDC8" }, new[] { "canvas", "#E6DDC8" },
            new[] { "sail", "#E6DDC8" }, new[] { "membrane", "#E6DDC8" }, new[] { "soil", "#6F9E57" },
            new[] { "green", "#6F9E57" }, new[] { "rubber", "#3C3C3A" }, new[] { "acrylic", "#CFE0E4" },
        };
    }
}
