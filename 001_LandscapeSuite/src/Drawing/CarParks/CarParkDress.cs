using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.CarParks
{
    // The job's dress, gathered once and handed to each draw: the Car Park Types, which of them is applied
    // to which bay, the island kind, and the project's paving items by key.
    public sealed class CarParkDress
    {
        public Func<LayPt, bool> InSite;

        public List<CarParkType> Types = CarParkTypes.Seeds();
        public Dictionary<string, string> Applied = new Dictionary<string, string>(StringComparer.Ordinal);
        public string IslandKind = "Planting";
        public Dictionary<string, BorderItem> Items = new Dictionary<string, BorderItem>(StringComparer.Ordinal);

        // The crown spread of the profile, in mm; 10m when none is given.
        public double ProfileCrownMm = 10000;
        // The clear space about a bay's tree, in mm.
        public double FilletMm = 1000;

        public List<string> Notes = new List<string>();

        public static CarParkDress ForJob(string islandKind, Dictionary<string, string> applied, double profileCrownMm)
        {
            // An empty island kind falls back to "Planting", and a crown spread of zero or less
            // falls back to 10000 mm.
            var d = new CarParkDress { Types = CarParkTypes.ForJob(), IslandKind = string.IsNullOrEmpty(islandKind) ? "Planting" : islandKind, ProfileCrownMm = profileCrownMm > 0 ? profileCrownMm : 10000 };
            // The applied map passed in replaces the default one, so its lookups use the caller's
            // comparer rather than Ordinal.
            if (applied != null) d.Applied = applied; // keep the applied map's own comparer
            foreach (var p in Pavings()) d.Items[p.Key] = p;
            return d;
        }

        // The type a bay is typed with, in order: the applied type, then what the bay was tagged, then the
        // role's default.
        public CarParkType TypeOf(string bayId, string tagType, string role)
        {
            string applied = null;
            if (!string.IsNullOrEmpty(bayId)) Applied.TryGetValue(bayId, out applied);
            // An applied entry that is present but empty counts as not applied, so the bay's tag
            // is used in its place.
            if (string.IsNullOrEmpty(applied)) applied = tagType;
            return CarParkTypes.Resolve(Types, applied, role, IslandKind);
        }

        public BorderItem Item(string key) => (string.IsNullOrEmpty(key) || !Items.TryGetValue(key, out var i)) ? null : i;

        // The job's Code Profile, read once. An unreadable one gives the placeholders.
        public CarParkProfile Profile
        {
            get
            {
                // A profile that fails to read is replaced by a default and cached, so the fault
                // is noted only once per dress.
                if (_profile == null)
                    try { _profile = CarParkProfile.Resolve(out _); }
                    catch (Exception ex) { Fault.Note("CarParkDress — the Code Profile was not read; its placeholders stand", ex); _profile = new CarParkProfile(); }
                return _profile;
            }
            set => _profile = value;
        }
        private CarParkProfile _profile;

        // The item a bay's stop is set in, resolved once through the type's item key ("block|variant").
        // A key that resolves to nothing gives nothing.
        public BorderItem StopItem(CarParkType t)
        {
            if (t == null || string.IsNullOrEmpty(t.StopItem)) return null;
            var i = Item(t.StopItem);
            if (i != null) return i;
            try
            {
                var cut = t.StopItem.IndexOf('|');
                // A key without a "|" is taken as a bare block id with an empty variant.
                var d = Db.BlockJobFirst(cut < 0 ? t.StopItem : t.StopItem.Substring(0, cut));
                if (d == null) return null;
                i = Paving(d, cut < 0 ? "" : t.StopItem.Substring(cut + 1));
                // The resolved item is cached under the full key, variant included, so later calls
                // find it through Item. A block that is not found is not cached and is looked up
                // again on the next call.
                Items[t.StopItem] = i;
                return i;
            }
            catch { return null; }
        }

        // The stop size of a type, from the Code Profile and the stop item's measures.
        public CarParkStopSize StopSize(CarParkType t)
        {
            var i = StopItem(t);
            return CarParkTypes.StopSizeOf(Profile, i != null ? i.L : 0, i != null ? i.W : 0, i != null ? i.Name : null);
        }

        // THE PROJECT'S PAVINGS: each declared variant of each hardscape block on the project, sized and
        // hatched where the library says so.
        public static List<BorderItem> Pavings()
        {
            var items = new List<BorderItem>();
            try
            {
                var cats = Db.GetCategoriesFlat();
                var declared = Db.GetDeclaredVariantsAll();
                foreach (var key in declared.Keys)
                {
                    // Only blocks that are on the project and whose domain is "hard" are kept. One
                    // read failure ends the whole gather and leaves the list as far as it got.
                    if (!CountEngineProject.OnProject(key)) continue;
                    var d = Db.BlockJobFirst(key);
                    if (d == null || Domain.Of(d, cats) != "hard") continue;
                    foreach (var vk in declared[key]) items.Add(Paving(d, vk));
                }
            }
            catch (Exception ex) { Fault.Note("CarParkDress.Pavings — the project's hardscape could not be read", ex); }
            // Items are sorted by name and then by variant, ignoring case, so the order does not
            // change from one run to the next.
            return items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Variant, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static BorderItem Paving(BlockDef d, string vk)
        {
            var it = new BorderItem { BlockId = d.Id, VariantKey = vk ?? "", Name = d.Name, Variant = HatchReplacer.VariantLabel(vk ?? "") };
            try
            {
                // The longer side is always stored as L and the shorter as W, whichever order the
                // library gives them. A size of 600 by 300 and one of 300 by 600 both give L=600
                // and W=300.
                if (Db.SizeOfVariant(d.Id, vk, out var b1, out var b2, out _) && b1 > 0 && b2 > 0) { it.L = Math.Max(b1, b2); it.W = Math.Min(b1, b2); }
            }
            catch { }
            // Joint and corner facts are read only once a length is known, because the lookup is
            // made with that length.
            if (it.L > 0)
                try { Db.BorderFactsOf(d.Id, vk, it.L, out var j, out _, out var c, out var h); it.JointMax = j; it.CutToSize = c; it.HasCornerUnit = h; }
                catch { }
            try
            {
                foreach (var a in Db.GetBlockHatches(d.Id, vk))
                    if (a.Slot == 0 && !string.IsNullOrEmpty(a.Pattern))
                    {
                        it.Hatch = a.Pattern;
                        double j = 1; try { j = ThumbnailService.HatchRenderMmPerUnit(); } catch { }
                        // The final scale is the pattern's own scale times the render's mm per
                        // unit, and either one falls back to 1 when it is not positive. A scale of
                        // 2 at 0.5 mm per unit gives 1.
                        it.HatchScale = (a.Scale > 0 ? a.Scale : 1.0) * (j > 0 ? j : 1.0); break;
                    }
            }
            catch { }
            return it;
        }

        public sealed class Plant { public string Id = "", Name = ""; public double CrownMm; }

        // The project's soft blocks, each with its mature (or else install) spread as the crown.
        public static List<Plant> Plants()
        {
            var list = new List<Plant>();
            try
            {
                var cats = Db.GetCategoriesFlat();
                Dictionary<string, string> spreads = null;
                try { spreads = Db.GetPropForAllBlocks("mature_spread_m"); } catch { }
                foreach (var d in Db.GetJobBlocks())
                {
                    if (d == null || Domain.Of(d, cats) != "soft") continue;
                    string m = null;
                    // The block's own mature spread wins, then its install spread, and only then
                    // the library-wide mature spread. A plant with none of these gets a crown of
                    // 0.
                    if (d.Attrs != null) { d.Attrs.TryGetValue("mature_spread_m", out m); if (string.IsNullOrEmpty(m)) d.Attrs.TryGetValue("install_spread_m", out m); }
                    if (string.IsNullOrEmpty(m) && spreads != null) spreads.TryGetValue(d.Id, out m);
                    list.Add(new Plant { Id = d.Id, Name = d.Name, CrownMm = Metres(m) * 1000 });
                }
            }
            catch (Exception ex) { Fault.Note("CarParkDress.Plants — the project's plants could not be read", ex); }
            return list.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // "10", "6 – 8", "6–8m", "8–16" — the largest spread given, in metres; 0 when there isn't one.
        private static double Metres(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            double k = 0;
            // Splitting on spaces, hyphens, en dashes, slashes and "m" leaves only the numbers, so
            // "6–8m" yields 6 and 8 and the larger is kept; a comma is read as the decimal mark.
            // Values of 60 or more are passed over, and a string with no number gives 0.
            foreach (var tok in s.Replace(',', '.').Split(new[] { ' ', '-', '–', '/', 'm' }, StringSplitOptions.RemoveEmptyEntries))
                if (double.TryParse(tok, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && v > k && v < 60) k = v;
            return k;
        }
    }
}
