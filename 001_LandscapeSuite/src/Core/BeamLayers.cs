using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Data;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The beam layers this application draws: their names, what is on them, and
    /// hiding or showing them.
    /// </summary>
    public static class BeamLayers
    {
        /// <summary>The legacy default prefix, kept so an older drawing still counts as ours.</summary>
        public const string PrefixDefault = "L-LITE-BEAM";

        /// <summary>Whether beams are drawn: on unless the project setting says "0".</summary>
        public static bool DrawOn
        {
            get
            {
                try
                {
                    // A missing setting reads as on; only the exact string "0" turns beams off,
                    // and a failed read also leaves them on.
                    return (Db.GetSetting("pj_beam_on") ?? "1") != "0";
                }
                catch { return true; }
            }
        }

        /// <summary>The beam layer prefix, taken from the tool layer settings.</summary>
        public static string Prefix => ToolLayers.Of(ToolLayers.Cones);

        /// <summary>One layer per category, so each can carry its own colour.</summary>
        public static string NameFor(string categoryName)
            => ToolLayers.Named(ToolLayers.Cones, SuffixFor(categoryName));

        /// <summary>A layer-name-safe suffix for a category.</summary>
        private static string SuffixFor(string categoryName)
        {
            // Lowercased so the word table and the fallback pattern, both lowercase, match any
            // casing.
            string n = (categoryName ?? "").ToLowerInvariant();
            // A known word in the category decides what the layer is called.
            foreach (var kv in Words)
                if (n.Contains(kv.Key)) return kv.Value;
            // Anything else keeps its own word, so it still reads as itself.
            var m = Regex.Match(n, "[a-z0-9]+");
            // The first run of letters or digits, e.g. "Hanging lamp" gives "hanging"; a name with
            // none, or an empty one, gives OTHER.
            string w = m.Success ? m.Value : "OTHER";
            // At most eight characters: "decorative" becomes "DECORATI".
            if (w.Length > 8) w = w.Substring(0, 8);
            return LayerState.SafeLayerName(w.ToUpperInvariant());
        }
        /// <summary>
        /// Order matters: the first key found anywhere in the name wins, so "wall spot" becomes
        /// WALL only if WALL came first; here "spot" is listed earlier, so it becomes SPOT.
        /// "in-groun" without the final d still matches "in-ground".
        /// </summary>
        private static readonly KeyValuePair<string, string>[] Words =
        {
            new KeyValuePair<string, string>("bollard", "BOLLARD"),
            new KeyValuePair<string, string>("flood", "FLOOD"),
            new KeyValuePair<string, string>("spot", "SPOT"),
            new KeyValuePair<string, string>("down", "DOWN"),
            new KeyValuePair<string, string>("uplight", "UP"),
            new KeyValuePair<string, string>("wall", "WALL"),
            new KeyValuePair<string, string>("pole", "POLE"),
            new KeyValuePair<string, string>("street", "POLE"),
            new KeyValuePair<string, string>("linear", "LINEAR"),
            new KeyValuePair<string, string>("step", "STEP"),
            new KeyValuePair<string, string>("garden", "GARDEN"),
            new KeyValuePair<string, string>("path", "GARDEN"),
            new KeyValuePair<string, string>("pendant", "PENDANT"),
            new KeyValuePair<string, string>("feature", "FEATURE"),
            new KeyValuePair<string, string>("floor", "FLOOR"),
            new KeyValuePair<string, string>("portable", "PORTABLE"),
            new KeyValuePair<string, string>("in-groun", "INGROUND"),
            new KeyValuePair<string, string>("inground", "INGROUND"),
            new KeyValuePair<string, string>("recess", "RECESS"),
        };

        /// <summary>True when a layer name is one this application owns.</summary>
        public static bool IsBeamLayer(string layerName)
            => PrefixOf(layerName) != null;

        /// <summary>The prefix a name answers to, or null. The project's own prefix and the
        /// old default both count.</summary>
        public static string PrefixOf(string layerName)
        {
            string n = layerName ?? "";
            // The project prefix is tried before the old default, so when both match, the
            // project's form is returned.
            foreach (string p in new[] { Prefix, PrefixDefault })
            {
                // An empty prefix would make every name starting with "-" count as a beam layer,
                // so it is skipped.
                if (string.IsNullOrEmpty(p)) continue;
                // A name counts when it equals the prefix or continues it after a hyphen;
                // "L-LITE-BEAMS" does not match "L-LITE-BEAM". A trailing hyphen on the prefix is
                // ignored, so "L-LITE-BEAM-" and "L-LITE-BEAM" behave alike.
                if (n.Equals(p, StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith(p.TrimEnd('-') + "-", StringComparison.OrdinalIgnoreCase))
                    return p.TrimEnd('-');
            }
            return null;
        }

        /// <summary>The category a beam layer names, ready to show: L-LITE-BEAM-LINEAR →
        /// "Linear". A bare prefix layer has none.</summary>
        public static string LabelOf(string layerName)
        {
            if (!IsBeamLayer(layerName)) return "";
            string n = layerName ?? "";
            string p = PrefixOf(n) ?? Prefix;
            // Relies on PrefixOf returning the prefix without its trailing hyphen, so p.Length + 1
            // steps past exactly one '-'. "L-LITE-BEAM-" is length 12 against 11 + 1, so it has no
            // category.
            if (n.Length <= p.Length + 1) return ""; // the bare layer, no category
            string w = n.Substring(p.Length + 1);    // past the prefix and its '-'
            if (w.Length == 0) return "";
            // Only the first letter stays upper: "INGROUND" shows as "Inground".
            return w.Substring(0, 1).ToUpperInvariant() + w.Substring(1).ToLowerInvariant();
        }

        /// <summary>The default spread in degrees and throw distance a fitting of this
        /// category draws with.</summary>
        public static void SeedFor(string categoryName, out double degrees, out double throwDist)
        {
            // Checked in order, so a name matching several words takes the first branch: "wall
            // spot" gets the wall default of 180° and 2500, not the spot one.
            string n = (categoryName ?? "").ToLowerInvariant();
            if (n.Contains("bollard")) { degrees = 360; throwDist = 800; return; }
            if (n.Contains("pole") || n.Contains("street")) { degrees = 360; throwDist = 6000; return; }
            if (n.Contains("garden") || n.Contains("path")) { degrees = 360; throwDist = 1500; return; }
            if (n.Contains("wall")) { degrees = 180; throwDist = 2500; return; }
            if (n.Contains("step")) { degrees = 180; throwDist = 1200; return; }
            if (n.Contains("linear")) { degrees = 180; throwDist = 1500; return; }
            if (n.Contains("uplight") || n.Contains("inground") || n.Contains("in-groun")) { degrees = 45; throwDist = 3000; return; }
            if (n.Contains("spot")) { degrees = 30; throwDist = 4000; return; }
            if (n.Contains("flood")) { degrees = 60; throwDist = 6000; return; }
            if (n.Contains("down") || n.Contains("recess")) { degrees = 60; throwDist = 3000; return; }
            if (n.Contains("pendant")) { degrees = 120; throwDist = 2500; return; }
            // An unrecognised or empty category draws a full circle reaching 3000.
            degrees = 360; throwDist = 3000;
        }

        /// <summary>Every beam layer the open drawing has, with how many fittings are on it
        /// and what colour it is.</summary>
        public static List<BeamLayer> InDrawing()
        {
            var list = new List<BeamLayer>();
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return list;
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    LayerTable lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                    var byId = new Dictionary<ObjectId, BeamLayer>();
                    foreach (ObjectId id in lt)
                    {
                        var rec = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                        if (rec == null || !IsBeamLayer(rec.Name)) continue;
                        var b = new BeamLayer
                        {
                            Name = rec.Name,
                            Category = LabelOf(rec.Name),
                            Frozen = rec.IsFrozen,
                            Off = rec.IsOff,
                        };
                        // A colour that cannot be read as RGB leaves R, G and B at their defaults
                        // rather than dropping the layer.
                        try { var c = rec.Color.ColorValue; b.R = c.R; b.G = c.G; b.B = c.B; }
                        catch { }
                        byId[id] = b;
                        list.Add(b);
                    }
                    // With no beam layers there is nothing to count, so the block and model space
                    // scans are skipped.
                    if (list.Count == 0) { tr.Commit(); return list; }
                    // One pass over the block definitions: a block belongs to the beam layer of
                    // the first of its entities that sits on one.
                    var defLayer = new Dictionary<ObjectId, BeamLayer>();
                    foreach (ObjectId bid in (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead))
                    {
                        var bt = tr.GetObject(bid, OpenMode.ForRead) as BlockTableRecord;
                        // Layout blocks are model and paper space themselves; counting them as
                        // definitions would tie every entity in them to one beam layer.
                        if (bt == null || bt.IsLayout) continue;
                        foreach (ObjectId oid in bt)
                        {
                            var e = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                            if (e == null) continue;
                            BeamLayer known;
                            // Only the first entity found on a beam layer decides; a block with
                            // entities on two beam layers counts for one only.
                            if (byId.TryGetValue(e.LayerId, out known)) { defLayer[bid] = known; break; }
                        }
                    }
                    // One pass over the model space.
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                    foreach (ObjectId oid in ms)
                    {
                        var e = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                        if (e == null) continue;
                        BeamLayer hit;
                        var br = e as BlockReference;
                        // A block reference counts under its definition's beam layer, whatever
                        // layer the reference itself sits on. Only model space is counted;
                        // fittings in paper space or nested inside other blocks are not.
                        if (br != null && defLayer.TryGetValue(br.BlockTableRecord, out hit)) hit.Fittings++;
                        else if (byId.TryGetValue(e.LayerId, out hit)) hit.Fittings++;
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("BeamLayers.InDrawing — the beam panel will say this drawing has no beam layers", ex); }
            // Current-prefix layers come before legacy ones, then by category and name. After a
            // failure the list may be partly filled and is still returned sorted.
            return list.OrderBy(b => b.IsLegacy ? 1 : 0).ThenBy(b => b.Category, StringComparer.OrdinalIgnoreCase)
                       .ThenBy(b => b.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>How many of this drawing's beam layers are currently hidden — frozen or
        /// off — for the ◔ Beam badge.</summary>
        public static int HiddenCount()
        {
            int n = 0;
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return 0;
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    LayerTable lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId id in lt)
                    {
                        var rec = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                        if (rec == null || !IsBeamLayer(rec.Name)) continue;
                        if (rec.IsFrozen || rec.IsOff) n++;
                    }
                    tr.Commit();
                }
            }
            // No count just leaves the badge off; say why.
            catch (Exception ex) { Fault.Note("BeamLayers.HiddenCount — the ◔ Beam badge shows no count", ex); }
            return n;
        }

        /// <summary>Freeze or unfreeze the named beam layers in the open drawing. Returns
        /// how many were changed. The current layer cannot be frozen, so it is turned off
        /// instead and the caller is told which, in <paramref name="note"/>.</summary>
        public static int SetHidden(IEnumerable<string> names, bool hidden, out string note)
        {
            note = "";
            // Names are matched without regard to case, and duplicates collapse, so a layer is
            // changed at most once.
            var want = new HashSet<string>(names ?? new string[0], StringComparer.OrdinalIgnoreCase);
            // An empty or null list changes nothing and never opens the drawing.
            if (want.Count == 0) return 0;
            int changed = 0;
            var offInstead = new List<string>();
            CommandBridge.RunInDocument((doc, tr) =>
            {
                var db = doc.Database;
                string current = "";
                // If the current layer cannot be read, no layer is treated as current and every
                // match is frozen.
                try { var cur = tr.GetObject(db.Clayer, OpenMode.ForRead) as LayerTableRecord; if (cur != null) current = cur.Name; }
                catch { }
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in lt)
                {
                    var rec = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                    if (rec == null || !want.Contains(rec.Name)) continue;
                    bool isCurrent = string.Equals(rec.Name, current, StringComparison.OrdinalIgnoreCase);
                    if (hidden)
                    {
                        if (isCurrent) // AutoCAD refuses to freeze the current layer
                        {
                            // Counted as a change only when it was not already off, so repeating
                            // the call returns 0.
                            if (!rec.IsOff) { rec.UpgradeOpen(); rec.IsOff = true; offInstead.Add(rec.Name); changed++; }
                        }
                        else if (!rec.IsFrozen) { rec.UpgradeOpen(); rec.IsFrozen = true; changed++; }
                    }
                    else if (rec.IsFrozen || rec.IsOff)
                    {
                        rec.UpgradeOpen();
                        // The current layer's frozen flag is left as it is.
                        if (rec.IsFrozen && !isCurrent) rec.IsFrozen = false;
                        if (rec.IsOff) rec.IsOff = false;
                        changed++;
                    }
                }
            });
            // The note is empty unless the current layer had to be turned off.
            if (offInstead.Count > 0)
                note = string.Join(", ", offInstead) + " is the current layer, so it was turned OFF rather than frozen — AutoCAD will not freeze the layer you are drawing on.";
            if (changed > 0)
            {
                // Regenerate so the change shows at once.
                try { var doc = Application.DocumentManager.MdiActiveDocument; if (doc != null) doc.Editor.Regen(); }
                // The change still took; a later REGEN shows it.
                catch (Exception ex) { Fault.Note("BeamLayers.SetHidden — the layers changed but the drawing did not regenerate; REGEN shows it", ex); }
            }
            return changed;
        }
    }
}
