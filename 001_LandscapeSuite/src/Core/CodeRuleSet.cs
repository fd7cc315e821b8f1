using System;
using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Every rule that decides what a code is, snapshotted at the moment the caller composes.
    ///
    /// Resolved once and handed in, for the reason the catalogue is: the normaliser's rules
    /// are read per plant, and an edit made while a landscape is being worked out would
    /// otherwise change it part-way through, because building a plan may write the
    /// normaliser's catalogue and reads it again.
    /// </summary>
    public sealed class CodeRuleSet
    {
        /// <summary>
        /// These defaults stay in force when Current cannot read the settings.
        /// </summary>
        public string HsMode = "name";
        // Lighting defaults to the category code.
        public string LtMode = "catnum";
        public string SsMode = "name";
        public string FnMode = "name";

        // The letters taken per word and whether the category is in a code, per type. Shared
        // is the fallback for a type not listed.
        public PlantCode.Options Shared = new PlantCode.Options();
        public PlantCode.Options Hs = new PlantCode.Options();
        public PlantCode.Options Lt = new PlantCode.Options();
        public PlantCode.Options Ss = new PlantCode.Options();
        public PlantCode.Options Fn = new PlantCode.Options();

        /// <summary>A catnum-mode code's prefix, per category. Unset leaves the live field in force.</summary>
        public readonly Dictionary<string, string> CatCodes = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// An application-mode code's prefix, per grouped application name.
        ///
        /// Unset falls back to AppCodeSource, then to CodeRules.DefaultAppCode.
        /// </summary>
        public readonly Dictionary<string, string> AppCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Where a code not in the maps above is read from. Current() reads them from the database.</summary>
        public Func<Category, string> CatCodeSource;
        public Func<string, string> AppCodeSource;

        public static CodeRuleSet Current()
        {
            CodeRuleSet r = new CodeRuleSet();
            try
            {
                string hs = Db.GetSetting("hs_code_mode") ?? "";

                // "appnum" is a newer form of the application mode: the number the
                // application is assigned plus a number the plant is. Checked for by name
                // rather than treated as "anything that isn't name", so a value written by
                // a newer build is read correctly while an older one still is.
                r.HsMode = (hs == "catnum" || hs == "appnum") ? hs : "name";
                // Lighting is the reverse: only an explicit "name" leaves the category mode.
                r.LtMode = Db.GetSetting("lt_code_mode") == "name" ? "name" : "catnum";
                r.SsMode = Db.GetSetting("ss_code_mode") == "catnum" ? "catnum" : "name";
                r.FnMode = Db.GetSetting("fn_code_mode") == "catnum" ? "catnum" : "name";
            }
            catch (Exception e)
            {
                // Boot state, before anything can be answered: there is nothing here to refuse
                // and no command to fail into. The defaults above are used.
                Fault.Note("CodeRuleSet.Current — the code styles were not all read", e);
            }

            // Read outside the try, so a failure here is not caught by it.
            r.Shared = PlantCode.Load("");
            r.Hs = PlantCode.Load("hard");
            r.Lt = PlantCode.Load("light");
            r.Ss = PlantCode.Load("soft");
            r.Fn = PlantCode.Load("furn");

            // The sources read the database on demand, so a category or application missing from
            // the maps is still read live after the snapshot.
            r.CatCodeSource = Db.CategoryCodeFor;
            r.AppCodeSource = Db.GetAppCode;
            return r;
        }

        /// <summary>A copy that is safe to hand to another command and to mutate there.</summary>
        public CodeRuleSet Clone()
        {
            CodeRuleSet r = new CodeRuleSet
            {
                HsMode = HsMode,
                LtMode = LtMode,
                SsMode = SsMode,
                FnMode = FnMode,
                Shared = Copy(Shared),
                Hs = Copy(Hs),
                Lt = Copy(Lt),
                Ss = Copy(Ss),
                Fn = Copy(Fn),
                CatCodeSource = CatCodeSource,
                AppCodeSource = AppCodeSource
            };
            // Maps are copied entry by entry so an edit to the clone's maps leaves this set
            // unchanged. The source delegates are shared, not copied.
            foreach (var kv in CatCodes) r.CatCodes[kv.Key] = kv.Value;
            foreach (var kv in AppCodes) r.AppCodes[kv.Key] = kv.Value;
            return r;
        }

        private static PlantCode.Options Copy(PlantCode.Options o)
        {
            // A null option set in the original becomes the defaults in the copy.
            return o == null
                ? new PlantCode.Options()
                : new PlantCode.Options { LettersPerWord = o.LettersPerWord, IncludeCategory = o.IncludeCategory };
        }

        /// <summary>
        /// Normalised again, so a field set by hand to an unknown mode still gives a known one.
        /// </summary>
        public string Mode(string dom)
        {
            switch (dom ?? "")
            {
                case "hard": return (HsMode == "catnum" || HsMode == "appnum") ? HsMode : "name";
                case "light": return LtMode == "name" ? "name" : "catnum";
                case "soft": return SsMode == "catnum" ? "catnum" : "name";
                case "furn": return FnMode == "catnum" ? "catnum" : "name";
                default: return "name";
            }
        }

        public PlantCode.Options OptionsFor(string dom)
        {
            switch (dom ?? "")
            {
                case "hard": return Hs ?? new PlantCode.Options();
                case "light": return Lt ?? new PlantCode.Options();
                case "soft": return Ss ?? new PlantCode.Options();
                case "furn": return Fn ?? new PlantCode.Options();
                default: return Shared ?? new PlantCode.Options();
            }
        }

        /// <summary>
        /// A category's code: the resolved map first, then the source, then the code read
        /// off the row.
        /// </summary>
        public string CatCode(Category cat)
        {
            if (cat == null) return "";
            string c;
            if (cat.Id != null && CatCodes.TryGetValue(cat.Id, out c))
            {
                // A mapped value wins even when blank, and the source is then not asked; CatPrefix
                // then falls back to the name.
                return (c ?? "").Trim().ToUpperInvariant();
            }
            try
            {
                // With no source the row's own code is used, just as when the source throws.
                c = CatCodeSource != null ? CatCodeSource(cat) : cat.Code;
            }
            catch
            {
                // What was read off the row serves.
                c = cat.Code;
            }
            return (c ?? "").Trim().ToUpperInvariant();
        }

        public string CatPrefix(Category cat)
        {
            if (cat == null) return "XX";
            string code = CatCode(cat);
            // An empty code falls back to one made from the category's name.
            return code.Length > 0 ? code : PlantCode.CatPrefixFromName(cat);
        }

        public string LightPrefix(Category cat)
        {
            if (cat == null) return "LT";
            string code = CatCode(cat);
            return code.Length > 0 ? code : PlantCode.LightPrefixFromName(cat);
        }

        /// <summary>
        /// The letters an application-mode code is built from: the resolved map, then the
        /// source, then CodeRules.DefaultAppCode.
        /// </summary>
        public string AppPrefix(string application)
        {
            // A blank application gets "HS" and never reaches the maps, the source or the default.
            if (string.IsNullOrWhiteSpace(application)) return "HS";
            string c;
            // A blank mapped value is passed over here, unlike CatCode, so the source is still
            // asked.
            if (AppCodes.TryGetValue(application.Trim(), out c) && !string.IsNullOrWhiteSpace(c))
            {
                return c.Trim().ToUpperInvariant();
            }
            try
            {
                c = AppCodeSource != null ? AppCodeSource(application) : null;
            }
            catch
            {
                c = null;
            }
            if (string.IsNullOrWhiteSpace(c)) c = CodeRules.DefaultAppCode(application);
            return c.Trim().ToUpperInvariant();
        }
    }
}
