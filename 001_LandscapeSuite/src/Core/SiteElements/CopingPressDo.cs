/*
 * Widens or re-keys a coping's whole family of variants. Family gathers every declared and
 * allocated variant of the item and groups it through KerbFamily. Make writes one width across
 * those members, and New copies them under keys for a new width through NewFamily, then points a
 * wall variant at the copy. Database failures end the call early, returning false or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.SiteElements
{
    // Presses a coping's family to a width, or adds the family at a new width and points the
    // wall at it.
    public static class CopingPressDo
    {
        // The variants of a coping's item read as one family, the coping's run read by kind;
        // the asked piece always stands in it.
        public static List<KerbMember> Family(string itemId, string key)
        {
            // Declared variants come first, then allocated ones; blanks and duplicates are
            // dropped, and the asked key is added even when it is empty.
            var ms = new List<KerbMember>();
            if (string.IsNullOrEmpty(itemId)) return ms;
            try
            {
                var item = Db.BlockJobFirst(itemId);
                var keys = new List<string>();
                foreach (var v in (Db.GetDeclaredVariants(itemId) ?? new List<string>()).Concat(Db.GetAllocatedVariants(itemId) ?? new List<string>()))
                    if (!string.IsNullOrEmpty(v) && !keys.Contains(v)) keys.Add(v);
                if (!keys.Contains(key ?? "")) keys.Add(key ?? "");
                var kms = new List<KerbMember>();
                foreach (var k in keys)
                {
                    var vals = Db.VariantValsOf(itemId, k, out var name);
                    string variantId = null;
                    // When the item or its code cannot be read, the variant id stays empty instead
                    // of failing the whole family.
                    try { variantId = item == null ? null : VariantCode.Of(item, k); } catch { variantId = null; }
                    var m = KerbMember.Of(itemId, k, name ?? "", variantId ?? "", vals);
                    // Coping members are switched to reading their run by kind before the family
                    // is formed.
                    if (m.Spec != null && m.Spec.IsCoping) m.Spec.RunByKind = true;
                    kms.Add(m);
                }
                var fam = KerbFamily.Of(kms, key ?? "");
                if (fam != null) ms.AddRange(fam.Members);
            }
            catch (Exception ex) { Fault.Note("CopingPressDo.Family — the coping's family was not read; the one piece stands", ex); }
            // This guarantees the asked key is present, with an empty variant id, whether the
            // family failed or left it out.
            if (!ms.Any(m => m.VariantKey == (key ?? "")))
            {
                var vals = Db.VariantValsOf(itemId, key ?? "", out var name);
                ms.Add(KerbMember.Of(itemId, key ?? "", name ?? "", "", vals));
            }
            return ms;
        }

        // Makes every piece of the coping's family to the pressed width. True when every write
        // went through.
        public static bool Make(string itemId, string key, double w)
        {
            List<string> ids;
            try
            {
                // A member without a variant id is looked up by its key, and a failed lookup
                // becomes an empty id.
                ids = Family(itemId, key).Select(m =>
                    string.IsNullOrEmpty(m.VariantId) ? Db.VariantIdFor(itemId, m.VariantKey) : m.VariantId)
                    .Select(v => v ?? "").ToList();
            }
            catch (Exception ex) { Fault.Note("CopingPressDo.Make — the coping's pieces have no ids here (no project open?); nothing written", ex); return false; }
            var writes = CopingPress.MakeWrites(ids, w);
            // Writes go in order and stop at the first refused one, which returns false.
            foreach (var wr in writes)
                if (!Db.SetVariantVal(wr.VariantId, wr.Field, wr.Value)) return false;
            return true;
        }

        // Adds the coping's family at the press's width, then points the wall's part value at
        // item|newkey. Returns the new variant key, or null.
        public static string New(string itemId, string fromKey, double w, string wallVid)
        {
            // Both the item and the wall variant are required; a blank one gives null before
            // anything is written.
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(wallVid)) return null;
            string to = null;
            var map = NewFamily(itemId, fromKey, w);
            // The map is keyed by old variant keys, so the wall is pointed at the copy of the
            // piece it started from.
            if (map == null || !map.TryGetValue(fromKey ?? "", out to)) return null;
            if (!Db.SetVariantVal(wallVid, "part_coping", itemId + "|" + to)) return null;
            return to;
        }

        /// <summary>
        /// Returns each old key mapped to its new-width key, or null on the first failed step.
        /// </summary>
        public static Dictionary<string, string> NewFamily(string itemId, string fromKey, double w)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            var fam = Family(itemId, fromKey);
            var known = Db.GetDeclaredVariants(itemId) ?? new List<string>();
            foreach (var m in fam)
            {
                var key = CopingPress.NewKey(m.VariantKey, w);
                // When two members map to the same new key, only the first creates and fills it;
                // the rest just share it.
                if (map.ContainsValue(key)) { map[m.VariantKey] = key; continue; }
                var existed = known.Any(k => string.Equals(k, key, StringComparison.Ordinal));
                // Variants already declared under the new key are reused, and their values are
                // left untouched.
                if (!existed) Db.AddBlockVariant(itemId, key);
                var vid = Db.VariantIdFor(itemId, key);
                if (string.IsNullOrEmpty(vid)) return null;
                if (!existed)
                {
                    var vals = Db.VariantValsOf(itemId, m.VariantKey, out _);
                    foreach (var wr in CopingPress.NewVals(vals, true))
                        if (!Db.SetVariantVal(vid, wr.Key, wr.Value)) return null;
                    var len = m.Spec != null ? m.Spec.L.Value : double.NaN;
                    // When the new key alone does not carry the width, the width and the piece
                    // length are written out explicitly.
                    if (Math.Abs(CopingPress.WidthOf(key) - w) > 1e-6)
                    {
                        if (!Db.SetVariantVal(vid, "kerb_w", KerbVals.Text(w))) return null;
                        if (!double.IsNaN(len) && len > 0 && !Db.SetVariantVal(vid, "kerb_len", KerbVals.Text(len))) return null;
                    }
                }
                map[m.VariantKey] = key;
            }
            return map;
        }
    }
}
