using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A schedule row's identity key and the words for what changed
    /// between two readings of it.
    ///
    /// <para><see cref="HeadOf"/> takes everything up to the second '|'.
    /// A key with no '|' at all, or only one, is its own head.</para>
    /// </summary>
    public static class SinceLines
    {
        public const string RowIdMark = "||row=";

        /// <summary>
        /// The schedule's row identity: the type, then the row's block
        /// name (else its name). A row carrying its own id is named by it;
        /// otherwise the variant and part follow, else every attribute in
        /// <paramref name="attrKeys"/>.
        /// </summary>
        public static string RowKey(
            IDictionary<string, ScheduleBuilder.Cell> r,
            ScheduleBuilder.ScheduleType type,
            IList<string> attrKeys)
        {
            // A null row keys as the type and an empty name, so every null row of a type gets the
            // same key.
            if (r == null) return ((int)type).ToString(
                CultureInfo.InvariantCulture) + "|";
            ScheduleBuilder.Cell ident;
            // The block name wins only when non-empty; otherwise the name cell is used, and a
            // missing name leaves the key as "type|".
            string raw = r.TryGetValue("__block", out ident) && ident != null && !String.IsNullOrEmpty(ident.Text)
                ? ident.Text
                : (r.TryGetValue("name", out ident) && ident != null ? ident.Text ?? "" : "");
            string name = raw;
            var sb = new System.Text.StringBuilder();
            sb.Append(((int)type).ToString(CultureInfo.InvariantCulture)).Append('|').Append(name);
            // A row carrying its own id names itself by it.
            ScheduleBuilder.Cell rowId;
            if (r.TryGetValue("__rowid", out rowId)
                && rowId != null && !String.IsNullOrEmpty(rowId.Text))
            {
                // A row id ends the key: variant, part and attributes never follow it, which is
                // what LegacyKey strips back to.
                return sb.Append(RowIdMark).Append(rowId.Text).ToString();
            }
            ScheduleBuilder.Cell partCell;
            string part = r.TryGetValue("__part", out partCell) && partCell != null && !String.IsNullOrEmpty(partCell.Text)
                ? "|" + partCell.Text : "";
            ScheduleBuilder.Cell v;
            // A present variant cell, even a blank one, takes precedence over the attributes; the
            // part is only added in this branch.
            if (r.TryGetValue("__variant", out v) && v != null)
            {
                return sb.Append('|').Append(v.Text ?? "").Append(part).ToString();
            }
            if (attrKeys != null)
            {
                // Attribute values follow in the order of attrKeys, and a missing one is left out
                // with no separator, so keys from differently ordered lists do not match.
                foreach (string c in attrKeys)
                    if (r.TryGetValue(c, out v) && v != null)
                        sb.Append('|').Append(v.Text ?? "");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The key without its row id: everything before
        /// <see cref="RowIdMark"/>, or null when the key carries no row id.
        /// </summary>
        public static string LegacyKey(string key)
        {
            if (String.IsNullOrEmpty(key)) return null;
            // Because the name itself may contain "||row=", the first occurrence is taken; the
            // part before it equals the key as it was before the row id was added.
            int at = key.IndexOf(RowIdMark, StringComparison.Ordinal);
            if (at < 0) return null;
            return key.Substring(0, at);
        }

        /// <summary>Is the key's <see cref="LegacyKey"/> in the
        /// baseline's set?</summary>
        public static bool BaselineCannotTell(
            string key, Func<string, bool> baselineHas)
        {
            string legacy = key == null ? null : LegacyKey(key);
            return legacy != null
                && baselineHas != null && baselineHas(legacy);
        }

        public static string HeadOf(string key)
        {
            if (String.IsNullOrEmpty(key)) return "";
            int first = key.IndexOf('|');
            if (first < 0) return key;
            // Example: "3|Oak|V2" gives "3|Oak"; "3|" stays "3|".
            int second = key.IndexOf('|', first + 1);
            return second < 0 ? key : key.Substring(0, second);
        }

        /// <summary>
        /// Can a row that went and one that came be paired? Their heads
        /// must be equal and hold something after the first '|'.
        /// </summary>
        public static bool Pairable(string wentHead, string cameHead)
        {
            // The head must be more than "type|": rows with no name are never paired.
            return String.Equals(wentHead ?? "", cameHead ?? "",
                StringComparison.Ordinal)
                && (wentHead ?? "").IndexOf('|') >= 0
                && (wentHead ?? "").IndexOf('|') + 1
                    < wentHead.Length;
        }

        /// <summary>Blank reads as the owner's dash in a row's words.</summary>
        private static string Blank(string s)
        {
            return String.IsNullOrEmpty(s) ? "—" : s;
        }

        /// <summary>
        /// What a swap says: with a differing column, its old and new
        /// values; otherwise the quantities. Blank reads as a dash.
        /// </summary>
        public static string SwapWhat(
            string diffCol, string wentValue, string cameValue,
            string wentQty, string cameQty)
        {
            if (!String.IsNullOrEmpty(diffCol))
            {
                return Blank(wentValue) + " → " + Blank(cameValue);
            }
            // When there is no column and no old quantity, only the new quantity shows, and a null
            // quantity gives an empty string.
            return (String.IsNullOrEmpty(wentQty) ? "" : wentQty + " → ")
                + cameQty;
        }

        /// <summary>
        /// A Changed row's own words. When the quantity moved its shape is
        /// "3 → 8"; otherwise the differing column's from → to, blank read
        /// as a dash.
        /// </summary>
        public static string ChangedWhat(
            string qtyBefore, string qtyNow, bool qtyMoved,
            string col, string from, string to)
        {
            // A null old quantity means there was no earlier reading, so the column wording is
            // used even if qtyMoved is set.
            if (qtyBefore != null && qtyMoved)
            {
                return qtyBefore + " → " + qtyNow;
            }
            if (String.IsNullOrEmpty(col))
            {
                return "changed";
            }
            return col + ": " + Blank(from) + " → " + Blank(to);
        }

        /// <summary>
        /// Split a row value of "key=value;key=value" into its columns.
        /// </summary>
        public static Dictionary<string, string> SplitRowValue(string v)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            if (String.IsNullOrEmpty(v)) return d;
            // Pieces without "=" or with an empty key are dropped; a value may contain "=" but
            // never ";". For a repeated key the last one wins.
            foreach (string kv in v.Split(';'))
            {
                int e = kv.IndexOf('=');
                if (e > 0) d[kv.Substring(0, e)] = kv.Substring(e + 1);
            }
            return d;
        }

        /// <summary>
        /// Columns that never name a change: the quantity, the name and
        /// every hidden "__" column.
        /// </summary>
        public static bool SkipCol(string k)
        {
            // The last three tests are already covered by the "__" prefix. A null k throws here.
            return k == "qty" || k == "name"
                || k.StartsWith("__",
                    StringComparison.Ordinal)
                || k == "__variant"
                || k == "__section"
                || k == "__header";
        }

        /// <summary>
        /// The first column, in ordinal order, whose values differ between
        /// the two row values — the code column only on the second pass —
        /// named by <paramref name="headerOf"/> when given.
        /// <paramref name="from"/> / <paramref name="to"/> carry its old
        /// and new values out.
        /// </summary>
        public static string DiffValues(string oldV, string nowV,
            Func<string, string> headerOf, out string from, out string to)
        {
            from = "";
            to = "";
            Dictionary<string, string> a = SplitRowValue(oldV),
                b = SplitRowValue(nowV);
            // The first pass ignores "code" so a real column change is named first; the second
            // pass reaches "code" only if nothing else differs.
            for (int tier = 0; tier < 2; tier++)
            {
                var cols = new List<string>(b.Keys);
                // Columns present only in the old value count as well, so a removed column reads
                // as value → blank.
                foreach (string k in a.Keys) if (!b.ContainsKey(k)) cols.Add(k);
                cols.Sort(StringComparer.Ordinal);
                foreach (string k in cols)
                {
                    if (SkipCol(k) || (tier == 0 && k == "code")) continue;
                    string va, vb;
                    a.TryGetValue(k, out va);
                    b.TryGetValue(k, out vb);
                    if (!String.Equals(va ?? "", vb ?? "", StringComparison.Ordinal))
                    {
                        from = va ?? "";
                        to = vb ?? "";
                        // A null header falls back to the raw key.
                        return headerOf == null ? k : (headerOf(k) ?? k);
                    }
                }
            }
            return "";
        }

    }
}
