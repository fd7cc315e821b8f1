using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    // The code a tag prints and the quantity beside it: the project's code map read into a Ctx
    // (the assigned codes, the typed overrides over them, and the codes the library would deal
    // to items not yet assigned), looked up by item and variant.
    public static partial class CalloutPlacer
    {
        private static string SlugKey(string pid, string slug) { return (pid ?? "") + "|" + (slug ?? ""); }

        /// <summary>The preferences and the project's code map. mint lets the code map assign codes
        /// to placed items that have none yet; a reading pass passes false and writes nothing.</summary>
        internal static Ctx LoadCtx(bool mint = true)
        {
            var c = new Ctx { P = LoadPrefs() };
            // The codes the library deals (the same map the schedules print), under what is stored.
            try
            {
                if (ProjectLibrary.IsOpen && ProjectLibrary.Items.Count > 0)
                {
                    Dictionary<string, string> dealt = ScheduleBuilder.CodeMap(ScheduleBuilder.ScheduleType.Softscape, null,
                        new List<BlockDef>(ProjectLibrary.Items), new List<Category>(ProjectLibrary.Cats), readOnly: !mint);
                    foreach (var kv in dealt)
                        if (!string.IsNullOrEmpty(kv.Value)) c.Code[kv.Key] = kv.Value;
                }
            }
            catch (Exception ex) { Fault.Note("CalloutPlacer.LoadCtx — the library's codes were not dealt; the assigned ones stand", ex); }
            // The project's registry: every live assignment.
            List<Db.CodeAssignment> rows = null;
            try { rows = Db.GetProjectCodesOrNull(); }
            catch (Exception ex) { Fault.Note("CalloutPlacer.LoadCtx — the code registry was not read", ex); }
            if (rows != null)
                foreach (Db.CodeAssignment a in rows)
                {
                    if (a == null || a.Retired || string.IsNullOrEmpty(a.BlockId) || string.IsNullOrEmpty(a.Code)) continue;
                    c.Code[PlantCode.CodeKey(a.BlockId, a.VariantKey ?? "")] = a.Code;
                }
            // A typed override wins over both.
            foreach (string key in new List<string>(c.Code.Keys))
            {
                string pid, vk;
                if (!SplitCodeKey(key, out pid, out vk)) continue;
                try
                {
                    string typed = Db.GetCodeOverride(pid, vk);
                    if (!string.IsNullOrWhiteSpace(typed)) c.Code[key] = typed.Trim();
                }
                catch { }
            }
            foreach (var kv in c.Code)
            {
                string pid, vk;
                if (!SplitCodeKey(kv.Key, out pid, out vk)) continue;
                string slug = CountEngine.VariantSlug(vk);
                c.CodeBySlug[SlugKey(pid, slug)] = kv.Value;
                if (slug.Length == 0) continue;
                HashSet<string> vars;
                if (!c.Vars.TryGetValue(pid, out vars)) c.Vars[pid] = vars = new HashSet<string>(StringComparer.Ordinal);
                vars.Add(slug);
            }
            foreach (var kv in c.Vars)
                if (kv.Value.Count == 1) foreach (string only in kv.Value) c.LoneVariant[kv.Key] = only;
            // A per-item template (callout_tpl_<item id>) overrides the preference-wide one.
            try
            {
                foreach (string key in Db.SettingKeysWithPrefix(PrefKeyHead + "tpl_"))
                {
                    string v = Db.GetSetting(key);
                    if (!string.IsNullOrEmpty(v)) c.Tpl[key.Substring((PrefKeyHead + "tpl_").Length)] = v;
                }
            }
            catch { }
            return c;
        }

        /// <summary>The code context for callers outside the tagger (held as an object); read only.</summary>
        public static object LoadCodeCtx() { return LoadCtx(false); }

        /// <summary>The context the bulk taggers place with.</summary>
        internal static Ctx LoadCtxPublic() { return LoadCtx(); }

        /// <summary>The context a Δ door's in-place edit runs with: read only, nothing is dealt.</summary>
        internal static Ctx LoadCtxForDoors() { return LoadCtx(false); }

        /// <summary>The tag kit for a context's preferences.</summary>
        internal static Kit BuildKitPublic(Database db, Transaction tr, Ctx c)
        {
            return BuildKit(db, tr, (c ?? LoadCtx(false)).P ?? LoadPrefs());
        }

        /// <summary>Splits a code key (item id and variant key, as PlantCode.CodeKey joins them).</summary>
        public static bool SplitCodeKey(string key, out string itemId, out string variantKey)
        {
            itemId = null; variantKey = null;
            if (string.IsNullOrEmpty(key)) return false;
            int at = key.IndexOf('\x02');
            if (at <= 0) return false;
            itemId = key.Substring(0, at);
            variantKey = key.Substring(at + 1);
            return true;
        }

        /// <summary>The project's code for an item's variant exactly (a variant key or its slug);
        /// null when that variant has none of its own.</summary>
        public static string ResolveJobCodeExact(object ctx, string itemId, string variant)
        {
            var c = ctx as Ctx;
            if (c == null || string.IsNullOrEmpty(itemId)) return null;
            string code;
            if (c.Code.TryGetValue(PlantCode.CodeKey(itemId, variant ?? ""), out code) && !string.IsNullOrEmpty(code)) return code;
            string slug = variant ?? "";
            if (c.CodeBySlug.TryGetValue(SlugKey(itemId, slug), out code) && !string.IsNullOrEmpty(code)) return code;
            slug = CountEngine.VariantSlug(variant ?? "");
            return c.CodeBySlug.TryGetValue(SlugKey(itemId, slug), out code) && !string.IsNullOrEmpty(code) ? code : null;
        }

        /// <summary>The project's code for an item (by variant slug): the variant's own, else the
        /// item's lone variant's when no slug is given, else the item's. Null when it has none.</summary>
        public static string ResolveJobCode(object ctx, string itemId, string slug)
        {
            var c = ctx as Ctx;
            if (c == null || string.IsNullOrEmpty(itemId)) return null;
            string code;
            if (!string.IsNullOrEmpty(slug))
            {
                code = ResolveJobCodeExact(c, itemId, slug);
                if (code != null) return code;
            }
            if (c.CodeBySlug.TryGetValue(SlugKey(itemId, ""), out code) && !string.IsNullOrEmpty(code)) return code;
            string lone;
            if (string.IsNullOrEmpty(slug) && c.LoneVariant.TryGetValue(itemId, out lone)
                && c.CodeBySlug.TryGetValue(SlugKey(itemId, lone), out code) && !string.IsNullOrEmpty(code)) return code;
            return null;
        }

        /// <summary>The code a tag of this item prints, by slug; the blank mark when it has none.</summary>
        private static string CodeBySlug(Ctx ctx, string pid, string pname, string slug)
        {
            return ResolveJobCode(ctx, pid, slug) ?? BlankCode;
        }

        /// <summary>The code for a new tag of an item's variant (a variant key); the blank mark when none.</summary>
        private static string CodeOnly(Ctx ctx, string pid, string pname, string vk)
        {
            return ResolveJobCode(ctx, pid, string.IsNullOrEmpty(vk) ? null : CountEngine.VariantSlug(vk)) ?? BlankCode;
        }

        /// <summary>The code a tag is rewritten with: the project's; where the project has none the
        /// code it wears stays, and a tag wearing none gets the blank mark.</summary>
        private static string CodeForRewrite(Ctx ctx, string pid, string pname, string slug, string worn)
        {
            string code = ResolveJobCode(ctx, pid, slug);
            if (!string.IsNullOrEmpty(code)) return code;
            return string.IsNullOrWhiteSpace(worn) ? BlankCode : worn.Trim();
        }

        /// <summary>The text a role's attribute carries for a kept word: the blank mark prints nothing.</summary>
        private static string CodeAsWritten(string text)
        {
            return text == null || text == BlankCode ? "" : text;
        }

        /// <summary>A worn code as a person reads it: the blank mark reads "(no code)".</summary>
        public static string CodeForDisplay(string worn)
        {
            if (string.IsNullOrWhiteSpace(worn) || worn == BlankCode) return "(no code)";
            return worn.Trim();
        }

        /// <summary>A worn code judged against the project's map: NoAnswer where the map holds no
        /// code for the item, InLine where they agree, Stale where they differ.</summary>
        public static CodeVerdict JudgeCode(object ctx, string itemId, string slug, string worn, out string expected)
        {
            expected = ResolveJobCode(ctx, itemId, string.IsNullOrEmpty(slug) ? null : slug);
            if (string.IsNullOrEmpty(expected)) return CodeVerdict.NoAnswer;
            string have = worn == BlankCode ? "" : (worn ?? "").Trim();
            return string.Equals(have, expected.Trim(), StringComparison.Ordinal) ? CodeVerdict.InLine : CodeVerdict.Stale;
        }

        // ---- quantities --------------------------------------------------------------------

        /// <summary>Whether a tag of this item shows a quantity: its own template, else the preferences'.</summary>
        private static bool ShowsQty(Ctx ctx, string pid)
        {
            if (ctx == null) return false;
            string tpl = ctx.P != null ? ctx.P.Template : "code";
            string own;
            if (pid != null && ctx.Tpl.TryGetValue(pid, out own) && !string.IsNullOrEmpty(own)) tpl = own;
            return (tpl ?? "").IndexOf("qty", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>A measured quantity as a tag writes it: the bill's decimals, then the unit word
        /// unless the drawing's unit is unread.</summary>
        private static string FmtQty(double value, string word, bool unread)
        {
            string n = value.ToString("F" + QtyDp().ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            return unread || string.IsNullOrEmpty(word) ? n : n + " " + word;
        }

        /// <summary>The quantity one tag reads: a hatch's area or a run's length in the bill's unit
        /// (a bed's plant suffix after an area), "1" for a single block; "" where the template shows none.</summary>
        private static string InstanceQty(Ctx ctx, string pid, bool isHatch, double areaM2, bool isRun, double runLenM, string bedSuffix)
        {
            if (!ShowsQty(ctx, pid)) return "";
            bool unread = false;
            try { unread = BillUnits.Unread(); } catch { }
            if (isHatch) return FmtQty(BillUnits.Area(areaM2), BillUnits.AreaWord(), unread) + (bedSuffix ?? "");
            if (isRun) return FmtQty(BillUnits.Len(runLenM), BillUnits.LenWord(), unread);
            return "1";
        }
    }
}
