using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core {

    /// <summary>
    /// Can a given TextStyle's file or typeface actually be resolved on this seat?
    ///
    /// This accepts EITHER:
    ///   1. the style's typeface resolves to a font family installed right now; or
    ///   2. the style's own named file can be found via HostApplicationServices.FindFile
    ///      and thus actually read from disk.
    ///
    /// If neither resolves, the file is genuinely missing and the caller's own substitution
    /// still applies unchanged.
    /// </summary>
    public static class FontGuard {
        /// <summary>
        /// Cached per style id for the session; the answer is not refreshed until Clear is called.
        /// </summary>
        private static readonly Dictionary<ObjectId, bool> _ok = new Dictionary<ObjectId, bool>();

        /// <summary>Forget the cache. Call this when the machine's fonts or the suite's own font
        /// folder changes under a running session, so the next question is asked again.</summary>
        public static void Clear() { lock (_ok) { _ok.Clear(); } }

        /// <summary>True when the style's typeface OR its own named file resolves to something
        /// installed on this machine right now. A false or unreadable answer means either the
        /// caller genuinely should substitute, or the question itself could not be answered
        /// (wrong database, wrong thread, style record not readable right now) -- either way
        /// the caller's existing substitution is the safe fallback. Cached per style.</summary>
        public static bool Resolvable(ObjectId styleId) {
            // A null style id counts as resolvable, so callers never substitute for it.
            if (styleId.IsNull) return true;  // no style, nothing to substitute
            lock (_ok) {
                bool known;
                // The lookup and the store are locked separately, so two threads may compute the
                // same answer; both store the same value.
                if (_ok.TryGetValue(styleId, out known)) return known;
            }
            bool answer = false;
            try {
                var db = styleId.Database;
                var tm = db.TransactionManager;
                // Reuse the caller's open transaction when there is one; starting a nested one is
                // avoided when not needed.
                var owner = tm.TopTransaction;
                bool ownTransaction = owner == null;
                if (ownTransaction) owner = tm.StartTransaction();
                try {
                    var ts = owner.GetObject(styleId, OpenMode.ForRead) as TextStyleTableRecord;
                    if (ts != null) answer = Resolves(ts, db);
                } finally {
                    if (ownTransaction) {
                        // Only a transaction started here is committed and disposed; the caller's
                        // own is left open.
                        owner.Commit();
                        owner.Dispose();
                    }
                }
            } catch {
                // Failures are cached as false too, so a style that could not be read stays
                // unresolved until Clear.
                answer = false;  // could not ask this question at all -- caller's own fallback
            }
            lock (_ok) { _ok[styleId] = answer; }
            return answer;
        }

        private static bool Resolves(TextStyleTableRecord ts, Database db) {
            // Typeface first: cheap, and matches an installed font family by name.
            string typeFace = null;
            try { typeFace = ts.Font.TypeFace; } catch { typeFace = null; }
            if (!string.IsNullOrEmpty(typeFace)) {
                try {
                    foreach (var family in System.Windows.Media.Fonts.SystemFontFamilies) {
                        var src = family.Source ?? "";
                        // A family's Source can carry a path or URI before '#'; only the family
                        // name after it is compared.
                        var hash = src.LastIndexOf('#');
                        if (hash >= 0) src = src.Substring(hash + 1);
                        if (string.Equals(src, typeFace, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                } catch { }
            }
            // Then the named file itself, found the way AutoCAD finds a text style's own
            // font file.
            var fileName = (ts.FileName ?? "").Trim();
            // With no file name, the style resolves only when it names no typeface either; a
            // typeface that did not match an installed family stays false.
            if (fileName.Length == 0) return string.IsNullOrEmpty(typeFace); // nothing named, nothing to miss
            try {
                // The hint asks FindFile to search as a TrueType file for .ttf/.ttc, otherwise as
                // a compiled AutoCAD font file.
                var hint = fileName.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase)
                    ? FindFileHint.TrueTypeFontFile
                    : FindFileHint.FontFile;
                var located = HostApplicationServices.Current.FindFile(fileName, db, hint);
                if (!string.IsNullOrEmpty(located)) return true;
            } catch { }
            return false;
        }
    }
}
