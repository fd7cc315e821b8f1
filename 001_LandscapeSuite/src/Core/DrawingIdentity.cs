/*
 * Normalises drawing ids to the 32-hex-digit GUID form without hyphens, and reads and writes them
 * in a four-slot text array of project, by, when and id. It also stores a Plan or Detail kind for
 * each drawing path in settings. Every id method other than New passes its input through Clean, so
 * any id that is accepted comes out in that one form. DrawingKind stores only Detail, and it reads
 * a missing setting as Plan.
 */
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    public sealed class ListedDrawing
    {
        public string Path;
        public string Id;
    }

    public static class DrawingId
    {
        /// <summary>
        /// Slot indices into the array that Compose builds and that FromTexts and ProjectFromTexts
        /// read. They must stay in the same order as Compose.
        /// </summary>
        public const int ProjectAt = 0;
        public const int ByAt = 1;
        public const int WhenAt = 2;
        public const int IdAt = 3;

        public static string New()
        {
            // The "N" format gives 32 hex digits with no hyphens, which is the same form Clean
            // returns.
            return Guid.NewGuid().ToString("N");
        }

        public static bool IsId(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            Guid g;
            // Only the plain 32-digit form and the hyphenated form are accepted, after trimming.
            // Braced or parenthesised GUIDs return false.
            return Guid.TryParseExact(s.Trim(), "N", out g) || Guid.TryParseExact(s.Trim(), "D", out g);
        }

        public static string Clean(string s)
        {
            if (!IsId(s)) return null;
            Guid g;
            // Both formats parse to the same Guid, so hyphenated input comes out without hyphens.
            // IsId has already proved that one of the two parses.
            if (!Guid.TryParseExact(s.Trim(), "N", out g))
                Guid.TryParseExact(s.Trim(), "D", out g);
            return g.ToString("N");
        }

        public static string FromTexts(IList<string> texts)
        {
            // An array with fewer than four entries returns null instead of throwing.
            if (texts == null || texts.Count <= IdAt) return null;
            return Clean(texts[IdAt]);
        }

        public static string ProjectFromTexts(IList<string> texts)
        {
            if (texts == null || texts.Count == 0) return null;
            string p = texts[ProjectAt];
            // A project slot holding only whitespace counts as absent.
            if (!string.IsNullOrWhiteSpace(p)) return p;
            return null;
        }

        public static string Pick(string carried, string offered, bool replace)
        {
            string c = Clean(carried);
            string o = Clean(offered);
            // With replace true and a valid offered id, the offered id wins over a valid carried
            // one. Otherwise a valid carried id wins, then a valid offered id, and a fresh id is
            // made only when neither cleans.
            if (replace && o != null) return o;
            return c ?? o ?? New();
        }

        public static string[] Compose(string projectId, string by, string whenUtc,
            string drawingId)
        {
            // Nulls become empty strings, so all four slots are non-null. An invalid drawing id is
            // stored as "".
            return new string[] { projectId ?? "", by ?? "", whenUtc ?? "", Clean(drawingId) ?? "" };
        }

        public static string Short(string id)
        {
            string c = Clean(id);
            // A cleaned id is always 32 characters, so Substring(0, 4) cannot fail. A valid id
            // gives its first four hex digits followed by an ellipsis, and an invalid one gives
            // "none".
            return c == null ? "none" : c.Substring(0, 4) + "…";
        }
    }

    public static class DrawingKind
    {
        public const string Plan = "Plan";
        public const string Detail = "Detail";

        public static string KeyFor(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            return DrawingPath.KeyOf("pj_dwgkind_", path);
        }

        public static string Read(string stored)
        {
            // Anything other than "Detail" in any letter case reads as Plan, including null or
            // empty text.
            return string.Equals((stored ?? "").Trim(), Detail, StringComparison.OrdinalIgnoreCase) ? Detail : Plan;
        }

        public static string Of(string path)
        {
            string k = KeyFor(path);
            if (k == null) return Plan;
            // If the settings read fails, the failure is noted and the drawing reads as Plan.
            try { return Read(Data.Db.GetSetting(k)); }
            catch (Exception ex)
            {
                Fault.Note("DrawingKind.Of — read as a Plan", ex);
                return Plan;
            }
        }

        public static void Set(string path, string kind)
        {
            string k = KeyFor(path);
            if (k == null) return;
            // Plan is stored by dropping the setting, so only Detail rows exist and absence means
            // Plan.
            if (Read(kind) == Detail) Data.Db.SetSetting(k, Detail);
            else Data.Db.DropSetting(k);
        }

        public static bool ActiveIsDetail()
        {
            // Returns false when there is no active saved path or when anything throws.
            try { string p = ActivePath(); return p != null && Of(p) == Detail; }
            catch { return false; }
        }

        /// <summary>
        /// NoInlining keeps the AutoCAD type references inside this method, so a failure to load
        /// them surfaces at the call inside ActiveIsDetail's try.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static string ActivePath()
        {
            try
            {
                var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                return d == null ? null : DrawingPath.Saved(d.Name);
            }
            catch { return null; }
        }
    }
}
