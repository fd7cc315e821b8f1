using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core {

    /// <summary>
    /// Raises a finding for steps items whose rows were drawn and counted as paving (m²), and
    /// offers two answers: re-lay the item as a flight, or keep it as paving. A kept answer is
    /// recorded in the project's meta and leaves that item's rows out from then on.
    /// </summary>
    public static class FlightAsPavingHealth {
        /// <summary>
        /// Producer and key prefix identify this check's findings; the drawing name is appended to
        /// KeyPrefix to make each finding's key.
        /// </summary>
        public const string Producer = "flightpaving";
        public const string KeyPrefix = "flightpaving:";

        /// <summary>The doors the finding's two answers carry. The item id and the variant key
        /// follow the prefix, joined by <c>\u0001</c> (see <see cref="SplitDoor"/>).</summary>
        public const string RelayPrefix = KeyPrefix + "relay:", KeepPrefix = KeyPrefix + "keep:";

        public const string RelayWord = "Re-Lay as a Flight…", KeepWord = "Keep As Paving";

        /// <summary>Split a door of either answer into the item id and the variant key it
        /// carries. Returns false for any other door.</summary>
        public static bool SplitDoor(string door, out string itemId, out string variantKey, out bool keep) {
            itemId = variantKey = null;
            keep = false;
            if (string.IsNullOrEmpty(door))
                return false;
            string tail;
            if (door.StartsWith(RelayPrefix, StringComparison.Ordinal))
                tail = door.Substring(RelayPrefix.Length);
            else if (door.StartsWith(KeepPrefix, StringComparison.Ordinal)) {
                tail = door.Substring(KeepPrefix.Length);
                keep = true;
            } else
                return false;
            // at <= 0 rejects both a missing separator and an empty item id; an empty variant key
            // after the separator is allowed.
            var at = tail.IndexOf('\u0001');
            // Must match the separator KeptWord uses, since doors carry KeyPrefix+"relay:"/"keep:"
            // plus a KeptWord.
            if (at <= 0)
                return false;
            itemId = tail.Substring(0, at);
            variantKey = tail.Substring(at + 1);
            return true;
        }

        /// <summary>The project meta key kept steps items are recorded under, one
        /// <see cref="KeptWord"/> per line.</summary>
        public const string KeptKey = "mx1_flight_kept";

        public const string RelayTip =
            "Opens the Steps placing with this variant as its item: click the bottom, then the "
            + "top (its levels). The paving it was laid as stays until you erase it: a flight's "
            + "levels come from its two clicks, never from a hatch.";

        /// <summary>The rows in → one finding for the drawing, a line per item and variant.
        /// Only registered, non-linear m² rows whose variant is judged 'Flights' count; rows
        /// whose kept word is in <paramref name="kept"/> are left out.</summary>
        public static List<Problem> Rows(IEnumerable<CountRow> rows, string drawing,
            Func<string, string, string> kindOf, Func<string, string, string> codeOf,
            Func<string, string> itemName, ICollection<string> kept) {
            var list = new List<Problem>();
            // No rows, or no way to judge a variant's kind, means no finding.
            if (rows == null || kindOf == null)
                return list;
            var sum = new Dictionary<string, double>(StringComparer.Ordinal);
            var first = new Dictionary<string, CountRow>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var r in rows) {
                // Only registered, non-linear rows with a positive area can be steps laid as
                // tiles.
                if (r == null || !r.Registered || string.IsNullOrEmpty(r.Id) || r.IsLinear || r.AreaM2 <= 0)
                    continue;
                var vkey = CountEngine.VariantKey(r.Variant);
                // Exact, case-sensitive match against the kind name "Flights".
                if (kindOf(r.Id, vkey) != "Flights")
                    continue;
                var dkey = KeptWord(r.Id, vkey);
                // Items already answered "keep" are dropped before summing, so they never
                // reappear.
                if (kept != null && kept.Contains(dkey))
                    continue;
                double have;
                // Rows of the same item and variant add up: 2.5 m² and 1.25 m² give one line of
                // 3.75 m² (shown "3.8").
                if (sum.TryGetValue(dkey, out have))
                    sum[dkey] = have + r.AreaM2;
                else {
                    sum[dkey] = r.AreaM2;
                    // The first row of each key supplies the names; order keeps lines in
                    // first-seen order.
                    first[dkey] = r;
                    order.Add(dkey);
                }
            }
            // No qualifying rows means no finding at all, not an empty one.
            if (order.Count == 0)
                return list;
            var lines = new List<ProblemLine>();
            foreach (var key in order) {
                var r0 = first[key];
                var v = CountEngine.VariantKey(r0.Variant);
                var label = codeOf != null ? (codeOf(r0.Id, v) ?? "") : "";
                var name = itemName != null ? (itemName(r0.Id) ?? "") : "";
                lines.Add(new ProblemLine {
                    Text = (label.Length > 0 ? label : "A step") + " is laid as "
                        + N(sum[key]) + " m² of tiles",
                    Detail = (name.Length > 0 ? name + " Steps · " : "") + "counted in m² until it is a flight (flights, risers, tread m)",
                    Word = RelayWord, Door = RelayPrefix + key, Tip = RelayTip,
                    Word2 = KeepWord, Door2 = KeepPrefix + key,
                    Tip2 = "Keep it drawn and counted as paving; this row goes for it"
                });
            }
            // The finding's own Relay and Keep buttons act on the first line only; each line
            // carries its own doors too.
            var line = lines[0];
            var d = string.IsNullOrEmpty(drawing) ? "this drawing" : drawing;
            // One finding per drawing: the key is the prefix plus the drawing name, or "this
            // drawing" when none is given.
            var p = new Problem {
                Producer = Producer, Family = "style", Key = KeyPrefix + d,
                Sev = Severity.Decide, Rank = 57, Icon = "◐",
                Subject = lines.Count == 1
                    ? "Flight Drawn as Paving: " + line.Text
                    : "Flight Drawn as Paving: " + lines.Count + " steps laid as tiles",
                What = d, Fix = RelayWord, FixWord = RelayWord, FixDoor = line.Door,
                Fix2Word = KeepWord, Fix2Door = line.Door2, Fix2Tip = line.Tip2,
                Locates = Locates.Nowhere, Tip = RelayTip, Lines = lines
            };
            p.Text = string.Join("; ", lines.Select(l => l.Text).ToArray()) + ". " + RelayWord + " or " + KeepWord + ".";
            list.Add(p);
            return list;
        }

        public static void Problems(ProblemList list, string drawing, string path = null) {
            if (list == null || !LandscapeSuite.Data.Db.IsReady)
                return;
            List<CountRow> rows;
            // Any failure reading the live count abandons the check for this pass rather than
            // reporting partial rows.
            try { rows = LiveCount.Rows() ?? new List<CountRow>(); } catch { return; }
            From(list, drawing, path, rows);
        }

        /// <summary>The counted rows of a drawing that is not open, as the tables recorded them.</summary>
        public static void Closed(ProblemList list, string drawing, string path, IEnumerable<LandscapeSuite.Data.DrawingCountRow> counts) {
            if (list == null || !LandscapeSuite.Data.Db.IsReady || counts == null)
                return;
            // Closed-drawing rows are rebuilt so they pass the same filters as live ones; a row
            // with no item id is treated as unregistered.
            var rows = new List<CountRow>();
            foreach (var c in counts)
                if (c != null)
                    rows.Add(new CountRow {
                        Id = c.ItemId, Name = c.Name,
                        Registered = c.Registered && !string.IsNullOrEmpty(c.ItemId),
                        AreaM2 = c.AreaM2, IsArea = c.AreaM2 > 0, IsLinear = c.LenM > 0,
                        LengthM = c.LenM, Variant = CountEngine.VariantFromKey(c.VariantKey)
                    });
            From(list, drawing, path, rows);
        }

        private static void From(ProblemList list, string drawing, string path, List<CountRow> rows) {
            // Meta is read once per call; any database failure leaves the kept set empty, so every
            // qualifying item is reported.
            var kept = new HashSet<string>(StringComparer.Ordinal);
            try {
                var pid = LandscapeSuite.Data.Db.CurrentProjectId() ?? "";
                var meta = pid.Length > 0 ? LandscapeSuite.Data.Db.ProjectMeta(pid, KeptKey) : null;
                if (!string.IsNullOrEmpty(meta))
                    foreach (var l in meta.Split('\n'))
                        if (l.Trim('\r').Length > 0)
                            kept.Add(l.Trim('\r'));
            } catch { }
            // No code label is supplied, so each line's text starts "A step"; the item name comes
            // from the first block job for the id.
            foreach (var p in Rows(rows, drawing, HardKind.OfVariant, null, id => {
                try { var b = LandscapeSuite.Data.Db.BlockJobFirst(id); return b == null ? "" : b.Name; }
                catch { return ""; }
            }, kept)) {
                if (!string.IsNullOrEmpty(path))
                    p.Path = path;
                list.Add(p);
            }
        }

        /// <summary>Record the answer in the current project's meta, once per item and variant.</summary>
        public static void Keep(string itemId, string variantKey) {
            var pid = LandscapeSuite.Data.Db.CurrentProjectId() ?? "";
            // Without a current project there is nowhere to record the answer, so it is silently
            // not kept.
            if (pid.Length == 0)
                return;
            var meta = LandscapeSuite.Data.Db.ProjectMeta(pid, KeptKey) ?? "";
            var word = KeptWord(itemId, variantKey);
            // Already kept items are not appended again, so each (item, variant) appears once in
            // the meta.
            if (meta.Split('\n').Any(l => l.Trim('\r') == word))
                return;
            LandscapeSuite.Data.Db.SetProjectMeta(pid, KeptKey, meta + word + "\n");
        }

        /// <summary>The meta word: itemid\u0001variant — one line per kept (item, variant).</summary>
        public static string KeptWord(string itemId, string variantKey) {
            return itemId + "\u0001" + variantKey;
        }

        /// <summary>
        /// At most one decimal, invariant culture: 12.34 gives "12.3", 12 gives "12".
        /// </summary>
        private static string N(double d) { return d.ToString("0.#", CultureInfo.InvariantCulture); }
    }
}
