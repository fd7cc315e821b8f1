using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.SiteUse
{
    // What the dialog holds while it is open: the kinds the picked things are filed under,
    // what each already wears, and what the pick lays down, each as a tick box.
    public sealed class UsageDraft
    {
        /// <summary>
        /// Each kind is keyed by library and kind joined with "|", and is kept in the order its
        /// first thing was picked.
        /// </summary>
        public readonly List<UsageKind> Kinds = new List<UsageKind>();
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Holds each thing's working list of usage ids. These lists are copies, so ticking never
        /// touches a thing's own Wears, and Changes can compare the two.
        /// </summary>
        private readonly Dictionary<UsageThing, List<string>> _now =
            new Dictionary<UsageThing, List<string>>();
        /// <summary>
        /// Maps every usage id the draft can name to its usage. Filled from the offered lists, then
        /// from find for ids that are worn but offered nowhere.
        /// </summary>
        private readonly Dictionary<string, Usage> _names =
            new Dictionary<string, Usage>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the key of the highlighted kind. It stays empty until the constructor sees a kind.
        /// </summary>
        public string Lit = "";
        /// <summary>
        /// Holds the last usage clicked in each kind, keyed by kind key. Focus ignores it once that
        /// usage is ticked nowhere.
        /// </summary>
        private readonly Dictionary<string, string> _focus =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public UsageDraft(IEnumerable<UsageThing> things,
            Func<string, string, List<Usage>> offered, Func<string, Usage> find)
        {
            // Null things are skipped. A thing picked twice joins its kind twice, but its working
            // list is reset to its Wears.
            foreach (var t in things ?? Enumerable.Empty<UsageThing>())
            {
                if (t == null) continue;
                var key = t.Library + "|" + t.Kind;
                var k = Kinds.FirstOrDefault(x => x.Key == key);
                if (k == null)
                {
                    k = new UsageKind { Key = key, Library = t.Library, Kind = t.Kind, KindFrom = t.KindFrom };
                    // When the offered lookup throws or returns null, the kind still gets an empty
                    // list, so one bad lookup does not stop the dialog from opening.
                    try { k.Offered = offered == null ? new List<Usage>() : offered(t.Pool, t.Kind) ?? new List<Usage>(); }
                    catch (Exception ex)
                    {
                        Fault.Note("UsageDraft — the usages offered to " + t.Kind, ex);
                        k.Offered = new List<Usage>();
                    }
                    Kinds.Add(k);
                }
                k.Things.Add(t);
                // Copies the thing's wears so that later ticks can be compared against the
                // originals.
                _now[t] = new List<string>(t.Wears ?? new List<string>());
            }
            foreach (var k in Kinds)
                foreach (var u in k.Offered)
                    if (u != null && !string.IsNullOrEmpty(u.Id)) _names[u.Id] = u;
            // The loop variable is a thing, not a list of ids. Ids that are already worn get a
            // name even when no kind offers them.
            foreach (var ids in _now.Keys)
                foreach (var id in ids.Wears ?? new List<string>())
                    if (!_names.ContainsKey(id))
                    {
                        Usage u = null;
                        // A failing lookup leaves the id unnamed, and NameOf then returns its
                        // fallback text.
                        try { u = find == null ? null : find(id); } catch { u = null; }
                        if (u != null) _names[id] = u;
                    }
            // The first kind lights by default. OfferFirst may move the highlight later.
            if (Kinds.Count > 0) Lit = Kinds[0].Key;
        }

        // A usage the user named: it goes first among the usages each kind is offered.
        // Only within the kinds it is already offered under.
        public void OfferFirst(string usageId)
        {
            if (string.IsNullOrEmpty(usageId)) return;
            string at = null;
            foreach (var k in Kinds)
            {
                // Null entries in the offered list are passed over.
                var i = k.Offered.FindIndex(u => u != null && u.Id == usageId);
                if (i < 0) continue;
                var u = k.Offered[i];
                k.Offered.RemoveAt(i);
                // Moves the usage to the front without dropping anything else, so the rest keep
                // their order.
                k.Offered.Insert(0, u);
                _focus[k.Key] = usageId;
                // Only the first kind that offers the usage takes the highlight.
                if (at == null) at = k.Key;
            }
            if (at != null) Lit = at;
        }
        public void Learn(IEnumerable<Usage> usages)
        {
            foreach (var u in usages ?? Enumerable.Empty<Usage>())
                if (u != null && !string.IsNullOrEmpty(u.Id)) _names[u.Id] = u;
        }

        public UsageKind LitKind
        {
            // When Lit names no kind, this falls back to the first kind, and returns null when
            // there are no kinds.
            get { return Kinds.FirstOrDefault(k => k.Key == Lit) ?? Kinds.FirstOrDefault(); }
        }

        public string NameOf(string id)
        {
            Usage u;
            // Ids that are null or unknown get fixed fallback text rather than an exception.
            return id != null && _names.TryGetValue(id, out u) ? u.Name : "a usage no list has";
        }

        // The usage an id names, when it is one.
        public Usage UsageOf(string id)
        {
            Usage u;
            return id != null && _names.TryGetValue(id, out u) ? u : null;
        }

        // The usages one thing wears. Read and written only from the draft's own lists.
        public List<string> Ticks(UsageThing t)
        {
            List<string> v;
            // Returns the live list, so callers that edit it change the draft. Things outside the
            // draft get a new, detached empty list.
            return t != null && _now.TryGetValue(t, out v) ? v : new List<string>();
        }

        // How a usage's tick box stands for one kind: all of its pieces, some, or none.
        public enum Tick { None, Some, All }
        public Tick State(UsageKind k, string id)
        {
            if (k == null || k.Things.Count == 0) return Tick.None;
            var n = k.Things.Count(t => Ticks(t).Contains(id));
            // Example: with 2 of 5 things wearing the id, the result is Some.
            return n == 0 ? Tick.None : n == k.Things.Count ? Tick.All : Tick.Some;
        }

        // One click is the whole decision: a fully ticked usage comes off, anything else goes on
        // every piece. Nothing here reads back from the plan and nothing ticks by itself.
        public void Toggle(UsageKind k, string id)
        {
            if (k == null || string.IsNullOrEmpty(id)) return;
            _focus[k.Key] = id;
            // The state is read once before the loop. Otherwise, adding to the first things would
            // change the answer partway through.
            var all = State(k, id) == Tick.All;
            foreach (var t in k.Things)
            {
                var wears = Ticks(t);
                // When the usage is not on every thing, it is appended at the end of each list,
                // which keeps whatever already comes first.
                if (all) wears.Remove(id);
                else if (!wears.Contains(id)) wears.Add(id);
            }
        }

        // The usage a kind's panel centres on: the last one clicked while it is still ticked
        // somewhere, else the one every piece wears first, else the first offered one ticked at all.
        public string Focus(UsageKind k)
        {
            if (k == null) return null;
            string id;
            if (_focus.TryGetValue(k.Key, out id) && State(k, id) != Tick.None) return id;
            // Assumes the offered list has no null entries here, unlike OfferFirst.
            return FirstOf(k) ?? k.Offered.Select(u => u.Id).FirstOrDefault(x => State(k, x) != Tick.None);
        }

        // The usage every piece of a kind wears first, or null when they differ.
        public string FirstOf(UsageKind k)
        {
            if (k == null || k.Things.Count == 0) return null;
            string first = null;
            foreach (var t in k.Things)
            {
                var w = Ticks(t);
                // A thing with no usages means there is no first usage shared by every thing.
                if (w.Count == 0) return null;
                if (first == null) first = w[0];
                else if (first != w[0]) return null;
            }
            return first;
        }

        /// <summary>
        /// Order matters here: the same ids in a different order count as a change.
        /// </summary>
        private static bool Same(List<string> a, List<string> b)
        {
            a = a ?? new List<string>();
            b = b ?? new List<string>();
            if (a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        // The ticks as they stand against the wears nothing has changed yet. Only the things
        // that changed, so writing one usage touches no other.
        public List<KeyValuePair<UsageThing, List<string>>> Changes()
        {
            var changes = new List<KeyValuePair<UsageThing, List<string>>>();
            foreach (var k in Kinds)
                foreach (var t in k.Things)
                {
                    var now = Ticks(t);
                    // A new zone has no wears to match: whatever it has ticked is its change.
                    if (t.NewZone) { if (now.Count > 0) changes.Add(new KeyValuePair<UsageThing, List<string>>(
                        t, new List<string>(now))); continue; }
                    if (!Same(now, t.Wears))
                        changes.Add(new KeyValuePair<UsageThing, List<string>>(t, new List<string>(now)));
                }
            return changes;
        }

        /// <summary>
        /// This builds the whole change list on every read.
        /// </summary>
        public bool CanSet { get { return Changes().Count > 0; } }

        // The button's own words: "Set Used For" on its own until a tick has been changed,
        // then the count of what it will set.
        public string Primary()
        {
            var n = Changes().Count;
            // Example: three changed things gives "Set Used For on 3".
            return n == 0 ? "Set Used For" : "Set Used For on " + n.ToString(Inv);
        }

        private int ThingCount { get { return Kinds.Sum(k => k.Things.Count); } }

        // The Selected line in the title, in one unit of each: "40 Selected · 2 Kinds".
        public string TitleCount()
        {
            var things = ThingCount;
            var kinds = Kinds.Count;
            return things.ToString(Inv) + " Selected · " + kinds.ToString(Inv)
                + (kinds == 1 ? " Kind" : " Kinds");
        }

        public string PickedCount()
        {
            var things = ThingCount;
            var kinds = Kinds.Count;
            return things.ToString(Inv) + (things == 1 ? " thing" : " things")
                + " · " + kinds.ToString(Inv)
                + (kinds == 1 ? " kind" : " kinds");
        }

        // A plural the noun's own shape asks for: "sofa" gets "s", "box" gets "es", "lily" "ies".
        public static string Plural(string word)
        {
            var w = (word ?? "").Trim();
            if (w.Length == 0) return "things";
            var s = w.ToLowerInvariant();
            // Example: "bus" gives "buses". A word that already ends in "s" gains "es".
            if (s.EndsWith("s") || s.EndsWith("sh") || s.EndsWith("ch") || s.EndsWith("x") || s.EndsWith("z"))
                return w + "es";
            // A consonant before the "y" is required: "day" gives "days", not "daies".
            if (s.Length > 1 && s.EndsWith("y") && "aeiou".IndexOf(s[s.Length - 2]) < 0)
                return w.Substring(0, w.Length - 1) + "ies";
            return w + "s";
        }

        // How many things a kind names: one occurrence is "the Bench"; a count over one noun is
        // "4 sofas"; a kind whose pieces carry different nouns is "areas" or "things".
        public static string Count(UsageKind k)
        {
            if (k == null || k.Things.Count == 0) return "nothing";
            var n = k.Things.Count;
            var noun = k.Things[0].Noun;
            // An empty noun counts as mixed, so the plural falls back to "areas" or "things".
            var same = k.Things.All(t => t.Noun == noun) && !string.IsNullOrEmpty(noun);
            if (n == 1)
            {
                var t = k.Things[0];
                if (t.NewZone) return "the new zone";
                // A single area is named by its item when it has one.
                if (t.IsArea && !string.IsNullOrEmpty(t.Item)) return "the " + t.Item;
                return "the " + (same ? noun : "thing");
            }
            return n.ToString(Inv) + " "
                + (same ? Plural(noun) : k.AllAreas ? "areas" : "things");
        }

        public string KindLine(UsageKind k)
        {
            if (k == null) return "";
            var lit = new List<string>();
            foreach (var t in k.Things)
                foreach (var id in Ticks(t))
                    if (!lit.Contains(id)) lit.Add(id);
            if (lit.Count == 0) return "nothing ticked yet";
            var parts = lit.Select(id =>
            {
                var on = k.Things.Count(t => Ticks(t).Contains(id));
                // Usages worn by every thing carry no count. Others get "on 2 of 5".
                return NameOf(id) + (on == k.Things.Count ? "" : " on " + on.ToString(Inv)
                    + " of " + k.Things.Count.ToString(Inv));
            });
            return "✓ " + string.Join(" · ", parts);
        }

        public static string TickHint(UsageKind k)
        {
            if (k == null) return "";
            var n = k.Things.Count;
            if (n == 1) return "A tick sets " + Count(k)
                + "; a second click takes it off. Nothing is ticked by itself.";
            return "A tick sets all " + Count(k) + "; a second click takes it off all "
                + n.ToString(Inv) + ". Nothing is ticked by itself.";
        }

        // Why these usages are offered, in the row's own terms.
        public static string OfferedWhy(UsageKind k)
        {
            if (k == null) return "";
            switch (k.KindFrom)
            {
                case "application": return "offered because the variant's application is " + k.Kind;
                case "zone": return "offered to every usage zone";
                case "tool": return "offered to " + k.Kind + " in Edit the Lists ▸ Usages";
                default: return "offered because " + (k.Things.Count == 1 ? "it is" : "they are")
                        + " on the " + k.Kind + " shelf";
            }
        }

        // What the window is going to leave behind, as one line of the footer: a kind nothing is
        // ticked on says so and raises the amber flag, a ticked kind names its usages.
        public string Foot(out bool amber)
        {
            amber = false;
            if (Kinds.Count == 0) { amber = true; return "Nothing the suite placed is picked."; }
            var lines = new List<string>();
            foreach (var k in Kinds)
            {
                var lit = new List<string>();
                foreach (var t in k.Things)
                    foreach (var id in Ticks(t))
                        if (!lit.Contains(id)) lit.Add(id);
                if (lit.Count == 0) { amber = true;
                    var n0 = Count(k);
                    // Takes the article or the leading count off Count's text, so "the Bench"
                    // gives "Bench not yet" and "4 sofas" gives "sofas not yet".
                    lines.Add((n0.StartsWith("the ", StringComparison.Ordinal) ? n0.Substring(4) : n0.Substring(n0.IndexOf(' ') + 1)) + " not yet"); }
                else
                    lines.Add(string.Join(" + ", lit.Select(NameOf)) + " on " + Count(k));
            }
            var changes = Changes().Count;
            // Any number of changes is reported as one undo step.
            lines.Add(changes == 0 ? "nothing changed yet" : "one undo");
            return string.Join(" · ", lines);
        }

        public string Done(int written)
        {
            var lines = new List<string>();
            foreach (var k in Kinds)
            {
                // Uses the same change test as Changes, so the summary covers exactly what was
                // written.
                var changed = k.Things.Where(t => t.NewZone ? Ticks(t).Count > 0 : !Same(Ticks(t), t.Wears)).ToList();
                if (changed.Count == 0) continue;
                var lit = new List<string>();
                foreach (var t in changed)
                    foreach (var id in Ticks(t))
                        if (!lit.Contains(id)) lit.Add(id);
                // A changed thing with no ticks left means its usages were all removed.
                lines.Add(lit.Count == 0
                    ? "taken off " + Count(k)
                    : string.Join(" + ", lit.Select(NameOf)) + " on " + Count(k));
            }
            return "Used For set on " + written.ToString(Inv)
                + (lines.Count > 0 ? ": " + string.Join(" · ", lines) : "") + ".";
        }

        // Areas and lengths in the drawing's own unit and the model space's.
        public double AreaFactor = 1.0;
        public string AreaUnit = "m²";
        public double MmPerU = 1000.0;
        public string Unit = "m";

        /// <summary>
        /// du2 is in square drawing units. Example: 1234.56 with factor 1 gives "1,234.6 m²".
        /// </summary>
        public string AreaText(double du2) { return (du2 * AreaFactor).ToString("#,##0.0", Inv) + " " + AreaUnit; }
        public string LenText(double du) { var d = du; var f = Unit == "mm" ? "0" : Unit == "cm" ? "0.0" : "0.00"; return d.ToString(f, Inv) + " " + Unit; }

        // How many things an area calls for at the usage's rate, with a little float slack
        // so a count that lands exactly on a whole does not jump to the next.
        public static int SeatsWanted(double areaDu2, double mmPerU, double everyM2)
        {
            if (!(areaDu2 > 0) || !(mmPerU > 0) || !(everyM2 > 0)) return 0;
            // Scales square units to square metres by (mmPerU/1000)². Example: 20 m² at 10 m² each
            // is 2. Without the slack, a value landing just above 2.0 would give 3.
            return (int)Math.Ceiling(areaDu2 * (mmPerU / 1000.0) * (mmPerU / 1000.0) / everyM2 - 1e-9);
        }

        // What a kind draws, as lines for the side panel: a zone's area and what lies under it,
        // the item behind areas with their total and permeability, and for placed things the
        // seats they give and the usage their role counts them as.
        public List<string> Facts(UsageKind k)
        {
            var lines = new List<string>();
            if (k == null) return lines;
            if (k.KindFrom == "zone")
            {
                foreach (var t in k.Things)
                {
                    lines.Add(AreaText(t.Area) + (t.Narrowest > 0 ? " · narrowest " + LenText(t.Narrowest) : ""));
                    if (!string.IsNullOrEmpty(t.Under)) lines.Add(t.Under);
                }
                // Zones list only their own area and a fixed note. They skip the item and
                // permeability lines that areas get.
                lines.Add("On L-USAGE, which never prints. It lies over areas; each keeps its own usage.");
                return lines;
            }
            if (k.AllAreas)
            {
                // One area names its item; several name up to three distinct items and their total.
                if (k.Things.Count == 1)
                {
                    var t0 = k.Things[0];
                    lines.Add(t0.Item + " · " + AreaText(t0.Area)
                        + (k.KindFrom == "application" ? " · application " + k.Kind + " (the variant’s, read-only)" : ""));
                }
                else
                {
                    var items = k.Things.Select(t => t.Item).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
                    lines.Add(k.Things.Count.ToString(Inv) + " areas · " + string.Join(" · ", items.Take(3))
                        + (items.Count > 3 ? " …" : "") + " · " + AreaText(k.Things.Sum(t => t.Area))
                        + (k.KindFrom == "application" ? " · application " + k.Kind + " (the variants’, read-only)" : ""));
                }
                var regime = Permeable(k);
                if (regime != null) lines.Add(regime);
            }
            else
            {
                // Groups placed things by item. The role line uses the group's first thing only.
                foreach (var g in k.Things.GroupBy(t => t.Item))
                {
                    var n = g.Count();
                    var seats = g.Sum(t => t.Seats);
                    var first = g.First();
                    var line = n.ToString(Inv) + " × " + g.Key;
                    if (seats > 0) line += " · " + seats.ToString(Inv) + (seats == 1 ? " seat" : " seats")
                        + (n > 1 && g.All(t => t.Seats == first.Seats) ? " (" + first.Seats.ToString(Inv) + " each, from the size)" : " (from the size)");
                    if (!string.IsNullOrEmpty(first.RoleUsageId))
                        line += " · counted as " + NameOf(first.RoleUsageId) + " by " + (n == 1 ? "its" : "their") + " role";
                    lines.Add(line);
                }
            }
            return lines;
        }

        // Permeability is per build-up: "yes" where nothing stops water, "no" naming the layer
        // that does, and a count when the areas disagree.
        public static string Permeable(UsageKind k)
        {
            // A null Sealer means no permeability is known, and those things are left out of the
            // count.
            var set = k.Things.Where(t => t.Sealer != null).ToList();
            if (set.Count == 0) return null;
            // "-" names no layer yet.
            Func<UsageThing, string> describe = t =>
                t.Sealer == "" ? "Permeable: yes · every layer of its build-up lets water through"
                : t.Sealer == "-" ? "Permeable: no · its build-up has no layer under the piece yet"
                : "Permeable: no · its build-up’s " + t.Sealer.ToLowerInvariant() + " lets no water through";
            // When every area gives the same line, that line is shown as it is. Otherwise only the
            // permeable share is counted.
            var values = set.Select(describe).Distinct().ToList();
            if (values.Count == 1) return values[0];
            var yes = set.Count(t => t.Sealer == "");
            return "Permeable: " + yes.ToString(Inv) + " of " + set.Count.ToString(Inv)
                + " areas (every layer of their build-up lets water through)";
        }
    }
}
