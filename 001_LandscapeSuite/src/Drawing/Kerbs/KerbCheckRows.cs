/*
 * Builds the kerb-check rows for a problem list. Each of its three tests reads the drawing inside
 * the caller's transaction and returns either no row or one Problem whose Lines hold one finding
 * per kerb pick, paving or run stretch. MatchRows pairs each kerb pick with the paving its spec
 * names and reports colour or finish drift. EdgeRows samples every holding curve into points and
 * asks which stretches of each paving's outer loop lie beyond a band around them. UpstandRows
 * compares each kerb run's upstand with the profile's footway height. Findings carry door strings
 * that MatchDoor and AddEdgeDoor decode, handing off to the OpenCard and AddEdge delegates a host
 * assigns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Kerbs
{
    internal static class KerbCheckRows
    {
        /// <summary>A per-finding door onto a kerb's Variant Card (item id, variant key); the seat
        /// sets it.</summary>
        internal static Action<string, string> OpenCard;

        /// <summary>
        /// The setting key whose value is the comma-separated list of building-line layer names;
        /// SetBuildingLine rewrites it sorted and EdgeRows reads it once per pass.
        /// </summary>
        internal const string BuildingLineSetting = "pj_building_line_layers";
        internal const string AddEdgeWord = "Add a Kerb or Edging…";
        /// <summary>Ask-only, never acts: the seat opens the edge dialog on this paving (its handle).</summary>
        internal static Action<string> AddEdge;
        /// <summary>
        /// parts[2] is taken as the paving handle; with fewer than three parts the handle is empty
        /// and nothing is asked, as also when AddEdge is unset.
        /// </summary>
        internal static void AddEdgeDoor(string[] parts)
        {
            string h = parts.Length > 2 ? parts[2] : "";
            if (AddEdge != null && h.Length > 0) AddEdge(h);
        }

        /// <summary>The building-line layers named in the setting (comma-separated, case-insensitive).</summary>
        internal static HashSet<string> BuildingLines()
        {
            string raw = "";
            // A missing, null or unreadable setting yields an empty set rather than a failure.
            try { raw = Db.GetSetting(BuildingLineSetting) ?? ""; } catch { raw = ""; }
            // Entries are trimmed and blanks dropped, so " A, ,b " gives {A, b}; the comparer
            // makes "A" and "a" the same layer.
            return new HashSet<string>(raw.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the setting on every call, so it sees the latest SetBuildingLine.
        /// </summary>
        internal static bool IsBuildingLine(string layer)
            => !string.IsNullOrEmpty(layer) && BuildingLines().Contains(layer);

        internal static void SetBuildingLine(string layer, bool on)
        {
            if (string.IsNullOrEmpty(layer)) return;
            HashSet<string> set = BuildingLines();
            // Adding a name already listed or removing one that is absent leaves the set as it
            // was, yet the setting is still written.
            if (on) set.Add(layer.Trim()); else set.Remove(layer.Trim());
            // Sorting case-insensitively keeps the stored text stable: turning on "b" and then "A"
            // stores "A,b".
            Db.SetSetting(BuildingLineSetting, string.Join(",", set.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray()));
        }

        // ---- kerb/paving matching ----------------------------------

        private static double MmPerU(Database db)
        {
            // millimetres per drawing unit; 1 when it cannot be read or is not positive
            double mms = 1;
            // With the fallback of 1, lengths are taken as if one drawing unit were one
            // millimetre.
            try { mms = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db); } catch { mms = 1; }
            return mms > 0 ? mms : 1;
        }

        /// <summary>A kerb that matches a paving while its colour or finish no longer does — one
        /// row, a line per kerb pick beneath it.</summary>
        internal static List<Problem> MatchRows(Database db, Transaction tr, string path)
        {
            var rows = new List<Problem>();
            var lines = new List<ProblemLine>();
            var seen = new HashSet<string>(StringComparer.Ordinal); // a pick's runs share one rule
            foreach (RunRecord r in RunRecords.ReadAll(db, tr).Where(r => r.Kind == "kerb"))
            {
                KerbRule rule = KerbRule.Parse(r.Extra);
                // The same item-and-key pair is what the Match Again door carries, so MatchDoor
                // can split it back at the first '|'.
                string once = rule.ItemId + "|" + rule.PickedKey;
                if (!seen.Add(once)) continue;
                try
                {
                    string ig;
                    var kv = Db.VariantValsOf(rule.ItemId, rule.PickedKey, out ig);
                    KerbSpec spec = KerbSpec.Of(rule.ItemId, rule.PickedKey, kv);
                    // Only a pick whose spec names a paving in Matches goes on to be compared.
                    if (string.IsNullOrEmpty(spec.Matches)) continue; // freestanding — no pairing
                    // spec.Matches names the paving's item and variant, parsed here into one
                    // RunPart.
                    RunPart paved = RunPart.Parse("matches", spec.Matches);
                    BlockDef pavedDef = Db.BlockJobFirst(paved.ItemId);
                    BlockDef setDef = Db.BlockJobFirst(rule.ItemId);
                    // Without a block definition for either item there is no variant code to show,
                    // so the pick is skipped without a note.
                    if (pavedDef == null || setDef == null) continue;
                    // The paving's spec is built with no variant values; only its Finish is read
                    // below.
                    KerbSpec pavedSpec = KerbSpec.Of(paved.ItemId, paved.VariantKey, null);
                    // A failing variant-code lookup leaves null, and the line text then falls back
                    // to the kerb's item name or the paving block's name.
                    string gotP; try { gotP = VariantCode.Of(pavedDef, paved.VariantKey); } catch { gotP = null; }
                    string gotS; try { gotS = VariantCode.Of(setDef, rule.PickedKey); } catch { gotS = null; }
                    // Each entry MatchDiffers returns is one difference; they are joined with " ·
                    // " into the line's Detail, and an empty list means the pick still matches.
                    var differs = KerbChecks.MatchDiffers(
                        spec.Finish,
                        ColourNames(rule.ItemId, rule.PickedKey),
                        pavedSpec.Finish,
                        ColourNames(paved.ItemId, paved.VariantKey),
                        gotP);
                    if (differs.Count == 0) continue;
                    lines.Add(new ProblemLine
                    {
                        Text = (gotS ?? rule.ItemName) + " matches " + (gotP ?? pavedDef.Name),
                        Detail = string.Join(" · ", differs.ToArray()),
                        Word = "Match Again",
                        Door = "kerb:match:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(once)),
                        Tip = "its Variant Card: take the paving's colour and finish"
                    });
                }
                catch (Exception ex) { Fault.Note("KerbCheckRows.MatchRows", ex); }
            }
            if (lines.Count == 0) return rows;
            // One row for all picks; the short text reads "1 kerb off its paving" for one line
            // and, for three, "3 kerbs off their paving".
            Problem p = KerbHealth.Row("match", Severity.Decide,
                "Matches Changed · " + lines.Count + " — a kerb that matches its paving no longer has"
                + " its colour or finish. Match Again opens the kerb's Variant Card; its Save carries"
                + " every run with it (one Ctrl+Z). Nothing recolours by itself.",
                "Matches Changed", lines.Count == 1 ? "1 kerb off its paving" : lines.Count + " kerbs off their paving",
                path, null, null);
            p.Lines = lines;
            rows.Add(p);
            return rows;
        }

        private static string ColourNames(string itemId, string vk)
        {
            // Colour names for the slot the variant key selects; any failure gives "", which
            // MatchDiffers then receives as that side's colours.
            try { return VariantColours.Names(ItemColours.Of(Db.ItemProps(itemId)), VariantColours.SlotOf(vk)); }
            catch { return ""; }
        }

        /// <summary>The Match Again door: decodes the kerb's item id and variant key and opens its
        /// Variant Card.</summary>
        internal static void MatchDoor(string[] parts)
        {
            // Needs the encoded pair in parts[2] and a host-set OpenCard; otherwise nothing
            // happens.
            if (parts.Length < 3 || OpenCard == null) return;
            string pair;
            // Text that is not valid Base64 ends the door quietly.
            try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2])); }
            catch { return; }
            // Splits at the first '|': "K1|red|2" opens item "K1" with key "red|2"; i > 0 also
            // turns away a missing bar or an empty item id.
            int i = pair.IndexOf('|');
            if (i > 0) OpenCard(pair.Substring(0, i), pair.Substring(i + 1));
        }

        /// <summary>The Paving Edge test: per paving, the outer loop's stretches that no holding kerb,
        /// edging or building line runs along — one row, a line per paving beneath it.</summary>
        internal static List<Problem> EdgeRows(Database db, Transaction tr, string path)
        {
            var rows = new List<Problem>();
            double mmPerU = MmPerU(db);
            // Only model space is scanned, so pavings and holding lines inside blocks or layouts
            // are not seen.
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

            // One sampled point list per holding curve, all handed to Unheld together.
            var held = new List<IList<LayPt>>();
            var pavings = new List<Hatch>();
            HashSet<string> buildingLines = BuildingLines();
            double farthest = 0; // the widest holding run's width
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                Entity e;
                // Objects that cannot be opened are skipped.
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                var hatch = e as Hatch;
                if (hatch != null)
                {
                    string item, label;
                    // A hatch needs a plant identity with an item and must not be an overlay top
                    // before it can be a paving.
                    if (CountEngine.PlantIdentity(hatch, out item, out label) && !string.IsNullOrEmpty(item)
                        && !CountEngine.IsOverlayTop(hatch))
                    {
                        string vk = CountEngine.VariantKey(CountEngine.PlacementTags(hatch));
                        // a paving: a variant-keyed hatch that is neither a run, a flight nor a border band
                        if (!string.IsNullOrEmpty(vk) && !PlacingRoads.IsRun(item, vk)
                            && !HardKind.IsFlight(item, vk) && !BorderDraw.IsBand(hatch)
                            // an application tag, where there is one, must say Paving
                            && (CountEngine.PlacementTags(hatch) == null
                                || !CountEngine.PlacementTags(hatch).TryGetValue("application", out string app)
                                || string.Equals(app, "Paving", StringComparison.OrdinalIgnoreCase)))
                            pavings.Add(hatch);
                    }
                    // Every hatch stops here, paving or not, so a hatch never counts as a holding
                    // line.
                    continue;
                }
                var c = e as Curve;
                if (c == null) continue;
                // A curve on a building-line layer counts with no further check.
                bool counts = buildingLines.Contains(c.Layer ?? "");
                if (!counts)
                {
                    // a run that holds an edge counts whatever its layer
                    string item2, label2;
                    if (CountEngine.PlantIdentity(c, out item2, out label2) && !string.IsNullOrEmpty(item2))
                    {
                        string vk2 = CountEngine.VariantKey(CountEngine.PlacementTags(c));
                        if (PlacingRoads.IsRun(item2, vk2)
                            && KerbChecks.HoldsEdge(HardKind.RunSort(item2, vk2)))
                        {
                            // The run counts even if its width cannot be read below; then it
                            // simply does not widen the band.
                            counts = true;
                            try
                            {
                                string ign;
                                var kv = LandscapeSuite.Data.Db.VariantValsOf(item2, vk2, out ign);
                                farthest = Math.Max(farthest, KerbSpec.Of(item2, vk2, kv).W.Value);
                            }
                            catch { }
                        }
                    }
                }
                if (!counts) continue;
                // Curves that yield no line are dropped and hold nothing.
                KerbLine l = KerbRun.LineOf(c, mmPerU);
                if (l == null) continue;
                var locate = new List<LayPt>();
                double len = l.Length;
                // Samples roughly every 250 along the line, between 2 and 4000 steps: a length of
                // 1000 gives 4 steps (5 points), 100 gives 2, and anything over 1,000,000 caps at
                // 4000.
                int steps = Math.Max(2, Math.Min(4000, (int)Math.Ceiling(len / 250.0)));
                // Both ends are included, since i runs from 0 to steps.
                for (int i = 0; i <= steps; i++) locate.Add(l.PointAt(len * i / steps));
                held.Add(locate);
            }
            // With no pavings there is nothing to test and the gathered lines go unused.
            if (pavings.Count == 0) return rows;
            // The band is the widest holding run plus 25, at least 175: a widest run of 300 gives
            // 325, and none readable gives 175.
            double band = Math.Max(farthest, 150) + 25;
            var pLines = new List<ProblemLine>();
            foreach (Hatch h in pavings)
            {
                List<IList<LayPt>> loops;
                // A paving whose loops cannot be read or come back empty is skipped.
                try { loops = LayHatch.Loops(h, mmPerU, null); } catch { loops = null; }
                if (loops == null || loops.Count == 0) continue;
                // the outer loop is the one with the largest area
                IList<LayPt> outer = loops.OrderByDescending(l => Math.Abs(Core.Lay.LayMath.Area(l))).First();
                // Each entry is one unheld stretch of the outer loop; only the count is used here.
                List<int> gaps = KerbChecks.Unheld(outer, held, band);
                if (gaps.Count == 0) continue;
                string ik, lbl;
                // Identity is read again only for the label; a null label becomes "A paving".
                CountEngine.PlantIdentity(h, out ik, out lbl);
                pLines.Add(new ProblemLine
                {
                    Text = lbl ?? "A paving",
                    Detail = KerbChecks.UnheldWords(null, gaps.Count).Replace("An area: ", ""),
                    Word = AddEdgeWord,
                    Door = "kerb:addedge:" + h.Handle.ToString(),
                    Tip = "Project Items: pick a kerb or an edging and its variant, then click this paving's edges (Round an Edge, one Ctrl+Z)",
                    Word2 = "Show",
                    Door2 = "kerb:show:" + h.Handle.ToString(),
                    Tip2 = "light the paving"
                });
            }
            if (pLines.Count == 0) return rows;
            Problem p = KerbHealth.Row("edge", Severity.Decide,
                "Paving Edge Not Restrained · " + pLines.Count + " — a paving's edge with no kerb,"
                + " no edging and no building line along it (a border band is paving: it holds"
                + " nothing). Add a Kerb or Edging… lays one along it (one Ctrl+Z), or name"
                + " its building line's layer (Layers and Print ▸ the layer ▸ Building Line: Yes).",
                "Paving Edge Not Restrained", pLines.Count == 1 ? "1 paving with an edge not held"
                : pLines.Count + " pavings with edges not held",
                path, null, null);
            p.Lines = pLines;
            rows.Add(p);
            return rows;
        }

        // ---- the kerb upstand test --------------------
        /// <summary>The Code Profile's footway height in mm — "kc_up_max". Falls back to a 150 mm
        /// placeholder when the profile gives none.</summary>
        internal static double MaxUpstand(out bool placeholder)
        {
            // The flag starts true, so any failure or non-positive value returns 150 marked as a
            // placeholder.
            placeholder = true;
            try
            {
                string used;
                CarParkProfile cp = CarParkProfile.Resolve(out used);
                double h = cp["kc_up_max"];
                // A positive profile value is used, marked as a placeholder only when the profile
                // calls it unconfirmed.
                if (h > 0) { placeholder = cp.Unconfirmed("kc_up_max"); return h; }
            }
            catch (Exception ex)
            {
                Fault.Note("KerbCheckRows — the Code Profile's footway height was not read; the"
                    + " placeholder stands", ex);
            }
            return 150; // placeholder
        }

        /// <summary>Per drawn kerb run: the stretches whose upstand is above the profile's footway
        /// height. Ask-only: nothing changes by itself.</summary>
        internal static List<Problem> UpstandRows(Database db, Transaction tr, string path)
        {
            var rows = new List<Problem>();
            bool ph;
            double max = MaxUpstand(out ph);
            // the access profile's ramp maximum, 12 when it cannot be read
            double cap = 12;
            try
            {
                string used;
                AccessNumbers a = AccessProfile.Resolve(out used);
                // cap only reaches HigherWords, for its wording; it plays no part in which
                // stretches are found.
                if (a != null && a.RampMax > 0) cap = a.RampMax;
            }
            catch { cap = 12; }
            double mmPerU = MmPerU(db);
            IDictionary<string, string> kv;
            var lines = new List<ProblemLine>();
            foreach (RunRecord r in RunRecords.ReadAll(db, tr).Where(x => x.Kind == "kerb"))
            {
                try
                {
                    // A run whose edge handle no longer resolves to a curve is skipped.
                    ObjectId id = RunRecords.ByHandle(db, r.EdgeHandle);
                    var c = id.IsNull ? null : tr.GetObject(id, OpenMode.ForRead) as Curve;
                    if (c == null) continue;
                    KerbRule rule = KerbRule.Parse(r.Extra);
                    string ig;
                    kv = LandscapeSuite.Data.Db.VariantValsOf(rule.ItemId, rule.PickedKey, out ig);
                    KerbSpec spec = KerbSpec.Of(rule.ItemId, rule.PickedKey, kv);
                    if (spec.IsEdging) continue; // edgings are not tested
                    // The curve's length in drawing units times millimetres per unit: 40 units at
                    // 1000 mm per unit gives 40,000.
                    double lenM = LinearPlacer.CurveLength(c) * mmPerU;
                    // Each array Higher yields becomes one line, its three entries passed to
                    // HigherWords in the order shown.
                    foreach (double[] part in KerbChecks.Higher(rule, spec.Upstand.Value, lenM, max))
                        lines.Add(new ProblemLine
                        {
                            Text = r.Name,
                            Detail = KerbChecks.HigherWords(r.Name, part[2], part[0], part[1], max, cap),
                            Word = "Show",
                            Door = "kerb:show:" + r.EdgeHandle
                        });
                }
                catch (Exception ex) { Fault.Note("KerbCheckRows.UpstandRows", ex); }
            }
            if (lines.Count == 0) return rows;
            // Graded Know rather than Decide; the height is rounded for the text, so 149.6 reads
            // as 150.
            Problem p = KerbHealth.Row("upstand", Severity.Know,
                "Kerb Higher Than the Profile · " + lines.Count + " — an upstand over the Code"
                + " Profile's footway height of " + MadeUnits.Said(Math.Round(max))
                + (ph ? " (a placeholder, Yours to Fill)" : "")
                + ". Ask-only: nothing changes by itself.",
                "Kerb Higher Than the Profile",
                lines.Count == 1 ? "1 stretch over the profile" : lines.Count + " stretches over the profile",
                path, null, null);
            p.Lines = lines;
            rows.Add(p);
            return rows;
        }
    }
}
