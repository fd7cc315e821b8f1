using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The Build-Ups tab apart from drawing the pictures: settling a layer's section hatch, knowing whether a layer is still
    /// its material, taking a material, copying the variants, the depth of each picture layer, and the lists of changes.
    /// </summary>
    public static class BuildUps
    {
        /// <summary>The thinnest a band's picture is allowed to be, in pixels.</summary>
        public const double MinBandPx = 14.0;

        /// <summary>A thickness in millimetres, to one decimal at most.</summary>
        public static string Mm(double v)
        {
            // InvariantCulture keeps the decimal point a dot whatever the machine's culture, so
            // 12.5 reads "12.5" and a whole 40 reads "40" with no trailing ".0".
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>A paper width in millimetres, to two decimals at most.</summary>
        public static string PaperMm(double v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>The scale this plan draws at: 1 paper mm stands for this many drawing units. The variant picture draws at the same scale, so this is the factor between a build-up's hatch scale and a [Hatch] that holds the hatch another way.</summary>
        public static double MmPerUnit()
        {
            try
            {
                double f = ThumbnailService.HatchRenderMmPerUnit();
                // A zero or negative factor would zero or flip every scale multiplied by it, so
                // anything not above zero falls back to 1.
                return f > 0 ? f : 1.0;
            }
            catch (System.Exception ex)
            {
                // One is the plan's normal scale, and a build-up whose hatch scale goes untested is still a build-up.
                Fault.Note("BuildUps.MmPerUnit — the factor reads 1", ex);
                return 1.0;
            }
        }

        /// <summary>
        /// The section hatch a build-up layer is drawn with, settled in the order a person expects: the hatch layer 1's
        /// build-up carries, then the hatch the layer's own material carries, then the material the write-up names. None of the
        /// three means the layer is drawn with no hatch. The path is drawn out of the rings, so only a hatch fills it.
        ///
        /// The scale comes back in drawing units. The Excel tool filled it in paper millimetres at the plan's scale, and a picture
        /// that draws a unit as a millimetre of paper would widen a section three-fold, so the units each draws in are changed here.
        /// <param name="mmPerUnit">The plan's scale, from <see cref="MmPerUnit"/>; 0 or less is the usual 1.</param>
        /// </summary>
        public static Section SectionOf(BuildUpLayer l, AllocatedHatch sectionSlot,
                                        Func<string, string, BuildUpMaterial> find, double mmPerUnit)
        {
            var s = new Section();
            // A membrane is drawn as a line, never a hatch, so it comes back with no pattern and
            // From left at None.
            if (l == null || l.IsMembrane) return s;
            // Example: with a factor of 3, a material scale of 2 becomes a hatch scale of 6
            // drawing units.
            double f = mmPerUnit > 0 ? mmPerUnit : 1.0;

            // An item layer never falls through to its own pattern or its material; with no slot
            // pattern it stays unhatched.
            if (l.IsItem)
            {
                // The item's layer draws only the hatch its variant's Section slot holds.
                if (sectionSlot != null && !string.IsNullOrEmpty(sectionSlot.Pattern))
                {
                    s.Pattern = sectionSlot.Pattern;
                    // The slot holds paper millimetres, so it is multiplied into drawing units
                    // like a material's scale.
                    s.Scale = (sectionSlot.Scale > 0 ? sectionSlot.Scale : 1.0) * f;
                    s.Angle = sectionSlot.Angle;
                    s.From = SectionFrom.Variant;
                }
                return s;
            }

            if (!string.IsNullOrEmpty(l.Pattern))
            {
                s.Pattern = l.Pattern;
                // A layer's own scale is not multiplied: TakeMaterial and SpreadSection write it
                // already in drawing units.
                s.Scale = (l.Scale > 0 ? l.Scale : 1.0);
                s.Angle = l.Angle;
                s.From = SectionFrom.Layer;
                return s;
            }
            BuildUpMaterial m = null;
            // A failed lookup is noted and treated as no material, so the layer is drawn unhatched
            // rather than stopping the picture.
            try { if (find != null) m = find(l.MaterialId, l.Name); }
            catch (Exception ex) { Fault.Note("BuildUps.SectionOf — the material was not read", ex); }
            if (m != null && !m.IsMembrane && !string.IsNullOrEmpty(m.Pattern))
            {
                s.Pattern = m.Pattern;
                s.Scale = (m.Scale > 0 ? m.Scale : 1.0) * f;
                s.Angle = m.Angle;
                s.From = SectionFrom.Material;
            }
            return s;
        }
        /// <summary>Reads a variant's own section rows first, then settles the picture layer the usual way. It is what the thumbnail path calls, so a picture shows the section a variant named and a print layer names none.</summary>
        public static Section SectionOf(string blockId, string variantKey, BuildUpLayer l)
        {
            AllocatedHatch own = null;
            if (l != null && l.IsItem)
            {
                try
                {
                    // Only the first row in slot 2 that names a pattern is used; later rows in
                    // that slot are ignored.
                    foreach (var ah in Db.GetBlockHatches(blockId, variantKey ?? ""))
                        if (ah != null && ah.Slot == 2 && !string.IsNullOrEmpty(ah.Pattern)) { own = ah; break; }
                }
                catch (Exception ex)
                {
                    Fault.Note("BuildUps.SectionOf — the variant's Section slot was not read", ex);
                }
            }
            // The slot is handed on even when it is null, and SectionOf then leaves an item layer
            // unhatched.
            return SectionOf(l, own, Db.FindBuildUpMaterial, MmPerUnit());
        }

        /// <summary>
        /// Whether a layer is still the material it was taken from, so the usual-build-up line follows its usual through
        /// the scale and the colour. A thickness that has been typed in out of kilter is what OutOfKilter catches, so it is not
        /// this test's business. A membrane matches on its line alone.
        /// </summary>
        /// <param name="mmPerUnit">The plan's scale; the material's scale is multiplied by it before the two are compared. 0 or less is the usual 1.
        /// A layer that draws no pattern is taken as usual.</param>
        public static bool IsUsual(BuildUpLayer l, BuildUpMaterial m, double mmPerUnit)
        {
            if (l == null || m == null) return false;
            // If either side is a membrane, only the linetypes are compared, ignoring case; a band
            // against a membrane material therefore matches on two empty linetypes.
            if (l.IsMembrane || m.IsMembrane)
                return string.Equals(l.Linetype ?? "", m.Linetype ?? "", StringComparison.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(l.Pattern)) return true;
            double f = mmPerUnit > 0 ? mmPerUnit : 1.0;
            if (!string.Equals(l.Pattern, m.Pattern ?? "", System.StringComparison.OrdinalIgnoreCase)) return false;
            // The material side is scaled before comparing. Example: material scale 2 at a factor
            // of 3 matches a layer scale of 6 to within 1e-6.
            if (Math.Abs((l.Scale > 0 ? l.Scale : 1.0) - (m.Scale > 0 ? m.Scale : 1.0) * f) >= 1e-6) return false;
            return Math.Abs(l.Angle - m.Angle) < 1e-6;
        }

        /// <summary>
        /// Takes the material's picture, but keeps the thickness that stands against it. A thickness that was typed in is never
        /// overwritten; one that still said the material's usual is moved to the new material's usual, because holding the old
        /// number would begin the layer out of kilter. A membrane's thickness is set to zero; a band keeps any thickness that has stood.
        ///
        /// Only a material's own picture is written — the line, its weight, or the hatch, scale and angle a band had of its own.
        /// It belongs to the build-up before anything else, so its Description is taken as well.
        /// </summary>
        public static void TakeMaterial(BuildUpLayer l, BuildUpMaterial m, double mmPerUnit)
        {
            // The item's own layer is never re-materialed; its picture comes from the variant's
            // slot.
            if (l == null || m == null || l.IsItem) return;
            double f = mmPerUnit > 0 ? mmPerUnit : 1.0;
            double now = l.ThicknessMm;
            // This test must run before MaterialId is overwritten below, since it reads the old
            // material by the old identity.
            bool wasUsual = l.ThicknessMm <= 0; // nothing stands at zero
            try
            {
                if (!wasUsual && !string.IsNullOrEmpty(l.MaterialId))
                {
                    BuildUpMaterial old = Db.FindBuildUpMaterial(l.MaterialId, null);
                    // A thickness counts as usual only if it equals the old material's usual
                    // within 1e-9; an unreadable old material leaves it counted as typed in.
                    wasUsual = old != null && Math.Abs(old.UsualMm - now) < 1e-9;
                }
            }
            catch (Exception ex) { Fault.Note("BuildUps.TakeMaterial — the old material was not read", ex); }

            l.MaterialId = m.Id;
            l.Name = m.Name;
            l.Kind = m.IsMembrane ? "membrane" : "band";
            l.Function = m.IsMembrane ? "Membrane" : "";
            l.Description = m.Words;
            if (m.IsMembrane)
            {
                l.ThicknessMm = 0;
                l.Pattern = null;
                // An empty material linetype falls back to DASHED and an unset paper width to 0.35
                // mm, so a membrane always has a visible line.
                l.Linetype = string.IsNullOrEmpty(m.Linetype) ? "DASHED" : m.Linetype;
                l.PaperMm = m.PaperMm > 0 ? m.PaperMm : 0.35;
            }
            else
            {
                l.Linetype = null;
                l.PaperMm = 0;
                l.Pattern = string.IsNullOrEmpty(m.Pattern) ? null : m.Pattern;
                // Stored in drawing units, the same scale SectionOf and IsUsual expect on a
                // layer's own pattern.
                l.Scale = (m.Scale > 0 ? m.Scale : 1.0) * f;
                l.Angle = m.Angle;
                l.Shapes = 0;
                // Example: old usual 40, layer at 40, new usual 60 gives 60; a layer typed at 45
                // stays 45.
                if (wasUsual && m.UsualMm > 0) l.ThicknessMm = m.UsualMm;
            }
        }

        /// <summary>
        /// The layer that is not stacked with the rest but cut with the item: its kind, its name, and its function. Every
        /// variant's build-up holds this one line first, so it has one home.
        /// </summary>
        public static BuildUpLayer PieceLayer(string itemName, double thicknessMm)
        {
            // A negative thickness is stored as 0.
            return new BuildUpLayer { Kind = "band", IsItem = true, Name = itemName ?? "", Function = "Finish",
                                      ThicknessMm = thicknessMm > 0 ? thicknessMm : 0 };
        }

        /// <summary>
        /// Puts the item at the base of a build-up. A person's build-up that names the item is redrawn in line with the item's
        /// notes, because that is what those lines are drawn for; one that does not is the empty build-up a new block is given,
        /// and takes its two layers first instead.
        /// </summary>
        public static void EnsurePiece(VariantBuildUp b, string itemName, double thicknessMm)
        {
            if (b == null) return;
            var first = b.Layers.Count > 0 ? b.Layers[0] : null;
            if (first != null && first.IsItem)
            {
                first.Kind = "band";
                // A null item name keeps the name already there.
                first.Name = itemName ?? first.Name;
                if (thicknessMm > 0) first.ThicknessMm = thicknessMm;
                // Only the first layer may stay the item, so any later flag is cleared and exactly
                // one item line remains.
                for (int i = 1; i < b.Layers.Count; i++) if (b.Layers[i] != null) b.Layers[i].IsItem = false;
                return;
            }
            // Clearing the flags first means the inserted layer is the only item line.
            foreach (var l in b.Layers) if (l != null) l.IsItem = false;
            b.Layers.Insert(0, PieceLayer(itemName, thicknessMm));
        }

        /// <summary>
        /// Every variant's build-up, called build-up 1 2 or 3, so a block's other variants can be given the same first one. The
        /// item goes first in each, so the copy begins with the layer a different item is drawn from; a variant that does not name
        /// one keeps only the rest of what it drew.
        /// </summary>
        public static List<VariantBuildUp> CopyFrom(List<VariantBuildUp> source, BuildUpLayer mine)
        {
            var outDxx = new List<VariantBuildUp>();
            if (source == null) return outDxx;
            foreach (var b in source)
            {
                // At most three build-ups are copied; later ones are skipped, and Index follows
                // the copied count, so skipped nulls leave no gaps.
                if (b == null || outDxx.Count >= 3) continue;
                var copy = new VariantBuildUp { Index = outDxx.Count, Name = b.Name };
                var first = mine == null ? null : mine.Copy();
                // The copy's Id is cleared so it is stored as a new layer and not as the source
                // row.
                if (first != null) { first.Id = null; first.IsItem = true; first.Kind = "band"; }
                bool had = false;
                foreach (var l in b.Layers)
                {
                    if (l == null) continue;
                    // Only the first item line is carried over; later item lines in the source are
                    // dropped.
                    if (l.IsItem) { if (!had) { copy.Layers.Add(first ?? Fresh(l)); had = true; } continue; }
                    copy.Layers.Add(Fresh(l));
                }
                // A source with no item line still gets this variant's item first, when one was
                // given.
                if (!had && first != null) copy.Layers.Insert(0, first);
                outDxx.Add(copy);
            }
            return outDxx;
        }
        /// <summary>
        /// Clearing Id makes each copied layer a new record, so edits to the copy never land on the
        /// source.
        /// </summary>
        static BuildUpLayer Fresh(BuildUpLayer l) { var c = l.Copy(); c.Id = null; return c; }

        /// <summary>
        /// Whether two build-up layers are the same material, which is how one layer's section hatch is spread to the rest: its
        /// identity, else its name. The item's own line is left alone, since that piece is drawn with what was wanted of it.
        ///
        /// A record with neither, or with no name at all, is not the same layer merely because the other has none either.
        /// </summary>
        public static bool SameLayer(BuildUpLayer a, BuildUpLayer b)
        {
            // Membranes and item lines never match, so a hatch spread never reaches them.
            if (a == null || b == null || a.IsItem || b.IsItem || a.IsMembrane || b.IsMembrane) return false;
            if (!string.IsNullOrEmpty(a.MaterialId) && !string.IsNullOrEmpty(b.MaterialId))
                return a.MaterialId == b.MaterialId;
            string na = (a.Name ?? "").Trim();
            return na.Length > 0 && string.Equals(na, (b.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Carries one layer's section hatch into every other variant's copy of the same material, because a wall's build-ups are
        /// the same section in every case and the hatch draws once for all of them. Its thickness and words stay that variant's
        /// own. The item's line is left alone: that piece is drawn with what was wanted of it.
        ///
        /// Every layer the material appears in is given the hatch. Returns the variants that had one written, for the row that
        /// says what was done.
        /// </summary>
        public static List<string> SpreadSection(IDictionary<string, List<VariantBuildUp>> others, BuildUpLayer like,
                                                 string pattern, double scaleMm, double angle)
        {
            var done = new List<string>();
            if (others == null || like == null || string.IsNullOrEmpty(pattern)) return done;
            foreach (var byVariant in others)
            {
                bool wrote = false;
                foreach (var b in byVariant.Value ?? new List<VariantBuildUp>())
                    foreach (var l in b.Layers)
                    {
                        if (!SameLayer(like, l)) continue;
                        // Shapes is reset along with the hatch, as TakeMaterial also does, and a
                        // scale of zero or less is written as 1.
                        l.Pattern = pattern; l.Scale = scaleMm > 0 ? scaleMm : 1.0; l.Angle = angle; l.Shapes = 0;
                        wrote = true;
                    }
                // A variant is listed once, however many of its layers were written.
                if (wrote) done.Add(byVariant.Key);
            }
            return done;
        }

        /// <summary>How many other variants carry the material a layer is, so the row that spreads its section hatch says how many it reached and knows when there is none.</summary>
        public static int VariantsWithLayer(IDictionary<string, List<VariantBuildUp>> all, BuildUpLayer like)
        {
            int n = 0;
            if (all == null || like == null) return 0;
            foreach (var kv in all)
                if ((kv.Value ?? new List<VariantBuildUp>()).Exists(
                    b => b.Layers.Exists(l => SameLayer(like, l)))) n++;
            return n;
        }

        /// <summary>
        /// A name for a build-up the person adds, suggested in order and skipping any she has used — down here, where a test
        /// can check it, rather than behind every handler.
        /// </summary>
        public static string NextName(IEnumerable<VariantBuildUp> have)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names are trimmed and compared ignoring case, so " build-up 2" blocks "Build-Up 2".
            if (have != null) foreach (var b in have) if (b != null && b.Name != null) used.Add(b.Name.Trim());
            foreach (string s in VariantBuildUp.Suggested) if (!used.Contains(s)) return s;
            // Once every suggested name is used, numbering starts at 2 and takes the first free
            // number.
            int n = 2; while (used.Contains("Build-Up " + n)) n++;
            return "Build-Up " + n;
        }

        /// <summary>
        /// Whether another build-up can be added: at most three per variant.
        /// </summary>
        public static bool CanAdd(ICollection<VariantBuildUp> have)
        {
            // A null list counts as empty, so adding is allowed.
            return have == null || have.Count < 3;
        }

        /// <summary>
        /// How deep each layer's picture is drawn, so every band is a readable strip of the section.
        ///
        /// Each band is drawn in proportion to its thickness: a wall's render shows what a wall is. The 14 px floor is met by
        /// sharing what is left among the rest in proportion to their thickness, in a second pass, and a membrane takes no picture
        /// of its own.
        /// </summary>
        public static double[] PictureDepths(IList<BuildUpLayer> layers, double availPx)
        {
            int n = layers == null ? 0 : layers.Count;
            var d = new double[n];
            if (n == 0) return d;

            double total = 0; int bands = 0;
            // Negative thicknesses count as zero, and null layers and membranes take no share.
            for (int i = 0; i < n; i++) if (layers[i] != null && !layers[i].IsMembrane) { bands++; total += Math.Max(0, layers[i].ThicknessMm); }
            if (bands == 0) return d;

            // The space is widened when it is too small for every band at the floor, so the floors
            // always fit.
            double avail = Math.Max(availPx, bands * MinBandPx);
            var floored = new bool[n];

            // Each pass either floors at least one more band or stops, so n + 1 passes are enough.
            // Example: bands 100, 10 and 10 mm in 120 px draw 100, 10 and 10 px; both 10s floor at
            // 14, and the next pass gives the 100 mm band 120 − 28 = 92 px.
            for (int pass = 0; pass < n + 1; pass++)
            {
                double room = avail, freeTotal = 0;
                for (int i = 0; i < n; i++)
                {
                    if (layers[i] == null || layers[i].IsMembrane) continue;
                    if (floored[i]) room -= MinBandPx; else freeTotal += Math.Max(0, layers[i].ThicknessMm);
                }
                bool floorsNow = false;
                for (int i = 0; i < n; i++)
                {
                    if (layers[i] == null || layers[i].IsMembrane) { d[i] = 0; continue; }
                    if (floored[i]) { d[i] = MinBandPx; continue; }
                    double t = Math.Max(0, layers[i].ThicknessMm);
                    // If every free band is zero-thick, the room is split evenly among all bands.
                    double drawn = freeTotal > 0 ? room * t / freeTotal : room / Math.Max(1, bands);
                    if (drawn < MinBandPx) { floored[i] = true; floorsNow = true; d[i] = MinBandPx; }
                    else d[i] = drawn;
                }
                if (!floorsNow) break;
            }
            return d;
        }

        /// <summary>
        /// What changed between two sets of build-ups, in the record's own field names: build-ups added, renamed or removed,
        /// each layer's changes, and a change of order.
        /// </summary>
        public static List<string> Changes(List<VariantBuildUp> was, List<VariantBuildUp> now)
        {
            var outDxx = new List<string>();
            was = was ?? new List<VariantBuildUp>();
            now = now ?? new List<VariantBuildUp>();

            foreach (var b in now)
            {
                // Build-ups are matched by name, ignoring case; an unmatched one is a rename only
                // if the build-up at the same position has a name that is gone.
                var old = was.Find(x => x != null && string.Equals(x.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                if (old == null)
                {
                    int at = now.IndexOf(b);
                    var same = at < was.Count ? was[at] : null;
                    if (same != null && !now.Exists(x => string.Equals(x.Name, same.Name, StringComparison.OrdinalIgnoreCase)))
                    { outDxx.Add(same.Name + " renamed " + b.Name); old = same; }
                    else { outDxx.Add(b.Name + " added (" + Layers(b.Layers.Count) + ")"); continue; }
                }
                var changes = LayerChanges(old, b);
                // The per-layer comparison runs against the renamed build-up too, so a rename and
                // its edits both show.
                if (changes.Count > 0) outDxx.Add(b.Name + ": " + string.Join(", ", changes));
            }
            foreach (var w in was) if (w != null && !now.Exists(x => string.Equals(x.Name, w.Name, StringComparison.OrdinalIgnoreCase))
                && !outDxx.Exists(t => t.StartsWith(w.Name + " renamed ", StringComparison.Ordinal))) outDxx.Add(w.Name + " removed");
            // Reordering is reported only when nothing else changed and the counts agree; it
            // compares names position by position, case-sensitively.
            if (outDxx.Count == 0 && was.Count == now.Count)
                for (int i = 0; i < now.Count; i++)
                    if (!string.Equals(was[i].Name, now[i].Name, StringComparison.Ordinal)) { outDxx.Add("the order of the build-ups"); break; }
            return outDxx;
        }

        /// <summary>
        /// Plain words for what was put into a build-up, without the jargon it is stored in. The changes keep
        /// the record's raw field names so an admin recognises their own build-up; this is the version a designer reads in the
        /// Changes box.
        /// </summary>
        public static List<string> PlainChanges(List<VariantBuildUp> was, List<VariantBuildUp> now, bool sectionChanged)
        {
            var outDxx = new List<string>();
            was = was ?? new List<VariantBuildUp>();
            now = now ?? new List<VariantBuildUp>();
            var others = new List<string>();

            // Layer 1 is the section, and is put in with its own words rather than as layer 1's hatch.
            bool firstDone = !sectionChanged;

            for (int i = 0; i < now.Count; i++)
            {
                var b = now[i];
                var old = was.Find(x => x != null && string.Equals(x.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                if (old == null && i < was.Count && !now.Exists(x => string.Equals(x.Name, was[i].Name, StringComparison.OrdinalIgnoreCase)))
                { old = was[i]; others.Add("you renamed " + old.Name + " to " + b.Name); }
                if (old == null) { others.Add("you added " + b.Name); continue; }

                var acted = LayerActs(old, b);
                // The section change joins the first build-up's sentence; if that build-up was
                // added or produced no sentence, it is put in front on its own.
                if (!firstDone && i == 0) { acted.Add("changed layer 1's section hatch"); firstDone = true; }
                if (acted.Count > 0) outDxx.Add(b.Name + ": you " + Join(acted) + ".");
            }
            if (!firstDone) outDxx.Insert(0, "You changed layer 1's section hatch.");
            foreach (var old in was) if (old != null && !now.Exists(x => string.Equals(x.Name, old.Name, StringComparison.OrdinalIgnoreCase))
                && !others.Exists(t => t.StartsWith("you renamed " + old.Name + " to ", StringComparison.Ordinal))) others.Add("you removed " + old.Name);
            // The renames, additions and removals become one sentence with its first letter
            // raised.
            if (others.Count > 0) outDxx.Add(char.ToUpperInvariant(Join(others)[0]) + Join(others).Substring(1) + ".");
            if (outDxx.Count == 0 && was.Count == now.Count)
                for (int i = 0; i < now.Count; i++)
                    if (!string.Equals(was[i].Name, now[i].Name, StringComparison.Ordinal)) { outDxx.Add("You changed which build-up comes first."); break; }
            return outDxx;
        }

        static string Join(List<string> parts)
        {
            // One part comes back bare; more are joined by commas with "and" before the last. An
            // empty list is never passed.
            if (parts.Count == 1) return parts[0];
            return string.Join(", ", parts.GetRange(0, parts.Count - 1)) + " and " + parts[parts.Count - 1];
        }
        static string Layers(int n) { return n == 1 ? "1 layer" : n + " layers"; }
        static List<string> LayerActs(VariantBuildUp w, VariantBuildUp b)
        {
            var outDxx = new List<string>();
            // Added: a layer that carries no identity of one that was there, or carries one that was not.
            var before = new List<string>();
            foreach (var l in w.Layers) if (l != null && !string.IsNullOrEmpty(l.Id)) before.Add(l.Id);

            int added = 0;
            var names = new List<string>(); var afterShared = new List<string>();
            foreach (var l in b.Layers)
            {
                if (l == null) continue;
                // A layer with no Id, or an Id not seen before, counts as added, as copied layers
                // with cleared Ids do.
                if (string.IsNullOrEmpty(l.Id) || !before.Contains(l.Id)) { added++; continue; }
                afterShared.Add(l.Id);
                var was = w.Layers.Find(x => x != null && x.Id == l.Id);
                if (was != null && Differs(was, l)) names.Add(l.IsItem ? "layer 1" : string.IsNullOrWhiteSpace(l.Name) ? "a layer" : l.Name);
            }
            int removed = 0;
            foreach (string id in before) if (!b.Layers.Exists(x => x != null && x.Id == id)) removed++;
            if (added > 0) outDxx.Add("added " + Layers(added));
            if (removed > 0) outDxx.Add("took out " + Layers(removed));
            // More than three changed layers are given as a count rather than by name.
            if (names.Count > 0) outDxx.Add("changed " + (names.Count <= 3 ? Join(names) : names.Count + " layers"));

            // Order: the layers kept are in the same order they were, or they were moved.
            var kept = before.FindAll(afterShared.Contains);
            for (int i = 0; i < kept.Count && i < afterShared.Count; i++)
                if (kept[i] != afterShared[i]) { outDxx.Add("moved layers up or down"); break; }
            return outDxx;
        }
        static bool Differs(BuildUpLayer a, BuildUpLayer c)
        {
            return !(string.Equals(a.Name ?? "", c.Name ?? "", StringComparison.Ordinal)
                && (c.IsMembrane || Math.Abs(a.ThicknessMm - c.ThicknessMm) <= 1e-9)
                && string.Equals(a.Pattern ?? "", c.Pattern ?? "", StringComparison.OrdinalIgnoreCase)
                && Math.Abs(a.Scale - c.Scale) <= 1e-9 && Math.Abs(a.Angle - c.Angle) <= 1e-9
                && string.Equals(a.Linetype ?? "", c.Linetype ?? "", StringComparison.OrdinalIgnoreCase)
                && Math.Abs(a.PaperMm - c.PaperMm) <= 1e-9
                && string.Equals(a.Description ?? "", c.Description ?? "", StringComparison.Ordinal)
                && string.Equals(a.MaterialId ?? "", c.MaterialId ?? "", StringComparison.Ordinal));
        }

        static List<string> LayerChanges(VariantBuildUp w, VariantBuildUp b)
        {
            var outDxx = new List<string>();
            int m = Math.Max(w.Layers.Count, b.Layers.Count);
            // Different counts give only the count change, since layers cannot be paired by
            // position.
            if (w.Layers.Count != b.Layers.Count)
            {
                outDxx.Add(w.Layers.Count + " → " + b.Layers.Count + " layers");
                return outDxx;
            }
            for (int i = 0; i < m; i++)
            {
                var a = w.Layers[i]; var c = b.Layers[i];
                string n = string.IsNullOrEmpty(c.Name) ? "layer " + (i + 1) : c.Name;
                // A renamed layer is reported once by name, and its other fields are not compared.
                if (!string.Equals(a.Name ?? "", c.Name ?? "", StringComparison.Ordinal))
                { outDxx.Add("layer " + (i + 1) + " " + a.Name + " → " + c.Name); continue; }
                if (!c.IsMembrane && Math.Abs(a.ThicknessMm - c.ThicknessMm) > 1e-9)
                    outDxx.Add(n + " " + Mm(a.ThicknessMm) + " → " + Mm(c.ThicknessMm));
                // The item's hatch is not reported here, because it comes from the variant's slot.
                if (!c.IsItem && !string.Equals(a.Pattern ?? "", c.Pattern ?? "", StringComparison.OrdinalIgnoreCase))
                { outDxx.Add(n + "'s section hatch " + (a.Pattern ?? "none") + " → " + (c.Pattern ?? "none")); }
                else if (!c.IsItem && (Math.Abs(a.Scale - c.Scale) > 1e-9 || Math.Abs(a.Angle - c.Angle) > 1e-9))
                    outDxx.Add(n + "'s section hatch scale or angle");
                if (c.IsMembrane && (!string.Equals(a.Linetype ?? "", c.Linetype ?? "", StringComparison.OrdinalIgnoreCase)
                                     || Math.Abs(a.PaperMm - c.PaperMm) > 1e-9)) outDxx.Add(n + "'s line");
                if (!string.Equals(a.Description ?? "", c.Description ?? "", StringComparison.Ordinal))
                    outDxx.Add(n + "'s words");
            }
            return outDxx;
        }

        /// <summary>A layer's settled section hatch and where it came from.</summary>
        public sealed class Section
        {
            public string Pattern;
            public double Angle;
            public SectionFrom From;
            public bool IsSet { get { return !string.IsNullOrEmpty(Pattern); } }
            /// <summary>
            /// Scale starts at 1 so an unset section still carries a usable scale.
            /// </summary>
            public double Scale = 1.0;
        }

        public enum SectionFrom { None, Variant, Layer, Material }
    }
}
