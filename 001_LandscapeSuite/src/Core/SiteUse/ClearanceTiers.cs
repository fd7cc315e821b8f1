using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.SiteUse
{
    /// <summary>One clearance answer per kit PIECE, so two sizes of the same kind are
    /// two answers rather than one number standing for both.</summary>
    public sealed class ClearanceTiers
    {
        /// <summary>The setting key holding the size index -- one "piece@size" row per line,
        /// fields separated by '&gt;': key, item id, size id.</summary>
        public const string SizeIndexKey = "pj_clr_sizes";
        /// <summary>The tier names: built-in 'fill', 'profile', 'project', and the 'size' index.</summary>
        public const string Tier0 = "fill", TierProfile = "profile", TierProject = "project", TierSize = "size";
        /// <summary>The override key stem, followed by the rule's key (or its key with a size).</summary>
        public const string Prefix = "pj_cp_ov_";

        /// <summary>
        /// By default both lookups answer nothing, so Mm falls through to DefaultMm.
        /// </summary>
        public Func<string, double> Profile = k => double.NaN;
        public Func<string, string> Setting = k => null;

        private static double Num(string s)
        {
            double v;
            // The number is parsed in the invariant culture, so "1.5" reads the same whatever the
            // machine's locale. Text that cannot be parsed gives NaN, and NaN fails every "> 0"
            // test.
            if (string.IsNullOrEmpty(s) || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return double.NaN;
            return v;
        }

        /// <summary>The effective width in mm for one piece, and which tier gave it:
        /// the size-specific setting, then the rule's project setting, then the profile,
        /// then the rule's built-in width.</summary>
        public double Mm(ZoneRule r, string sizeId, out string tier)
        {
            tier = Tier0;
            if (r == null) return 0;
            string sv;
            double v;
            if (!string.IsNullOrEmpty(sizeId))
            {
                // The size key is always built from the rule's key and never from Link.
                sv = Setting(Prefix + WorkingZones.KeyOf(r, sizeId));
                v = Num(sv);
                // Zero and negative values count as unset and fall through to the next tier.
                if (v > 0) { tier = TierSize; return v; }
            }
            string key = string.IsNullOrEmpty(r.Link) ? WorkingZones.KeyOf(r, null) : r.Link;
            sv = Setting(Prefix + key);
            v = Num(sv);
            if (v > 0) { tier = TierProject; return v; }
            v = Profile(key);
            if (v > 0) { tier = TierProfile; return v; }
            // The built-in width is reported under the profile tier name and not under Tier0.
            if (r.DefaultMm > 0) { tier = TierProfile; return r.DefaultMm; }
            // When nothing answers, the result is 0 with the tier left as Tier0.
            return 0;
        }

        public List<KeyValuePair<string, string>> SizesThatDiffer(ZoneRule r)
        {
            var o = new List<KeyValuePair<string, string>>();
            if (r == null) return o;
            string prefix = WorkingZones.KeyOf(r, null) + "@";
            foreach (string[] kv in Index(Setting(SizeIndexKey)))
                if (kv[0].StartsWith(prefix, StringComparison.Ordinal))
                    o.Add(new KeyValuePair<string, string>(kv[2].Length > 0 ? kv[2] : kv[0].Substring(prefix.Length), kv[1]));
            return o;
        }

        public static List<string[]> Index(string text)
        {
            var rows = new List<string[]>();
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string[] c = raw.Trim('\r', ' ').Split('>');
                // A row counts only when its first field has '@' after at least one character, so
                // blank lines and "@x" are dropped.
                if (c.Length < 1 || c[0].IndexOf('@') <= 0) continue;
                // Missing fields are padded to "", so every row has exactly three fields.
                rows.Add(new[] { c[0], c.Length > 1 ? c[1] : "", c.Length > 2 ? c[2] : "" });
            }
            return rows;
        }

        /// <summary>The index text with one size row set (replacing any row for the same
        /// key). Pure.</summary>
        public static string WithSize(string index, string sizeKey, string itemId, string sizeId = "")
        {
            // Rows with the same key are replaced, so a key appears at most once after writing.
            List<string[]> rows = Index(index).Where(r => r[0] != sizeKey).ToList();
            rows.Add(new[] { sizeKey, itemId ?? "", sizeId ?? "" });
            return string.Join("\n", rows.Select(r => r[0] + ">" + r[1] + ">" + r[2]));
        }

        /// <summary>The index text without one row. Pure.</summary>
        public static string WithoutSize(string index, string sizeKey)
        {
            return string.Join("\n", Index(index).Where(r => r[0] != sizeKey).Select(r => r[0] + ">" + r[1] + ">" + r[2]));
        }

        /// <summary>Tiers reading the car-park profile and the stored settings. When the profile
        /// cannot be resolved the profile tier answers nothing.</summary>
        public static ClearanceTiers Resolve()
        {
            CarParkProfile p = null;
            // A failure is noted and then left at null, and the profile tier then answers NaN.
            try { string _; p = CarParkProfile.Resolve(out _); } catch (Exception x) { Fault.Note("ClearanceTiers.Resolve", x); }
            return new ClearanceTiers
            {
                Profile = k => p == null ? double.NaN : (p[k] > 0 ? p[k] : double.NaN),
                Setting = k => { try { return Db.GetSetting(k); } catch { return null; } },
            };
        }

        /// <summary>Every rule's key with its effective width, then every size row's key with its
        /// stored override, as "key=value" pairs joined by ';'.</summary>
        public string Text()
        {
            var parts = new List<string>();
            string tier;
            foreach (ZoneRule r in WorkingZones.Rules)
            {
                // These are widths without a size, so the size tier is never used for them.
                double d = Mm(r, null, out tier);
                parts.Add(WorkingZones.KeyOf(r, null) + "=" + d.ToString("R", CultureInfo.InvariantCulture));
            }
            foreach (string[] kv in Index(Setting(SizeIndexKey)))
                parts.Add(kv[0] + "=" + Setting(Prefix + kv[0]));
            return string.Join(";", parts);
        }
    }
}
