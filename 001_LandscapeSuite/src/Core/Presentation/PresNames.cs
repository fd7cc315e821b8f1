using System;
using System.Windows;
using System.Windows.Media.Effects;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Threading;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core.Presentation {
    public static class PresNames {
        public const string LookPrefix = "LS_P_";

        public enum DefKind { His, Placement, Look }

        public static DefKind KindOf(string blockName, string comments) {
            if (string.IsNullOrEmpty(blockName)) return DefKind.His;
            // Checked before the prefix test: a legacy placement name also starts with the look
            // prefix, so this order keeps it from reading as a Look.
            if (IsLegacyPlacementName(blockName)) return DefKind.Placement;
            if (blockName.StartsWith(LookPrefix, StringComparison.OrdinalIgnoreCase)) return DefKind.Look;
            // A name outside the prefix is ours only when its Comments text parses as a placement
            // mark; anything else is left as someone else's block.
            return PlacementDefs.Mark.Parse(comments) != null ? DefKind.Placement : DefKind.His;
        }

        public static DefKind KindOf(BlockTableRecord btr) {
            if (btr == null) return DefKind.His;
            string comments = null;
            // Reading Comments may throw on some records; treating that as no comments keeps the
            // kind check from failing.
            try { comments = btr.Comments; } catch { comments = null; }
            return KindOf(btr.Name, comments);
        }

        public static bool IsOurs(string blockName, string comments) {
            return KindOf(blockName, comments) != DefKind.His;
        }

        public static bool IsLook(string blockName) {
            return !string.IsNullOrEmpty(blockName)
                && blockName.StartsWith(LookPrefix, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsPlacementDef(string blockName) {
            return IsLegacyPlacementName(blockName);
        }

        public static bool IsPlacementDef(string blockName, string comments) {
            return KindOf(blockName, comments) == DefKind.Placement;
        }

        // "LS_P_" + exactly 8 hex characters of the old hash.
        public static bool IsLegacyPlacementName(string blockName) {
            if (string.IsNullOrEmpty(blockName)) return false;
            // Example: "LS_P_" is 5 characters, so only a name of exactly 13 characters can
            // qualify.
            if (blockName.Length != LookPrefix.Length + 8) return false;
            if (!blockName.StartsWith(LookPrefix, StringComparison.OrdinalIgnoreCase)) return false;
            // Case of the hex digits is not checked, so "LS_P_00ab12CD" counts.
            for (int i = LookPrefix.Length; i < blockName.Length; i++)
                if (!Uri.IsHexDigit(blockName[i])) return false;   // BCL — .NET Framework 4.8 has no Char.IsAsciiHexDigit
            return true;
        }

        // The key a Look's source name lives under in its Comment text — " · src:<name>" appended by Lab's LookName.
        // null when there is no marker or no name behind it.
        public static string SourceNameOf(string comments) {
            try {
                string c = comments ?? "";
                // Only the first "src:" is used; the name runs to the next " · " separator or to
                // the end, trimmed.
                int i = c.IndexOf("src:", StringComparison.Ordinal);
                if (i < 0) return null;
                string rest = c.Substring(i + 4);
                int cut = rest.IndexOf(" · ", StringComparison.Ordinal);
                string n = (cut < 0 ? rest : rest.Substring(0, cut)).Trim();
                return n.Length == 0 ? null : n;
            } catch { return null; }
        }

        // Every reader that draws or dresses a Look already holds the Look's own BTR; when the
        // Look points at its source — which the marker above says it was built for — answer with
        // the source, so the picture and the plan-side reads both come from one place. The
        // pointer is only trusted when the source really is around to be that one.
        public static BlockTableRecord Unwrap(BlockTableRecord btr, Transaction tr, Database db) {
            // Any missing argument, a non-Look, a missing marker, an absent source block or any
            // thrown error all give back the block passed in.
            if (btr == null || tr == null || db == null) return btr;
            try {
                if (KindOf(btr) != DefKind.Look) return btr;
                string name = SourceNameOf(btr.Comments);
                if (string.IsNullOrEmpty(name)) return btr;
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (!bt.Has(name)) return btr;
                return (BlockTableRecord)tr.GetObject(bt[name], OpenMode.ForRead);
            } catch { return btr; }
        }

        public static bool IsLookDef(string blockName) {
            // With no comments, a prefixed name that is not a legacy placement name is a Look; a
            // legacy name stays a Placement.
            return KindOf(blockName, null) == DefKind.Look;
        }
    }
}
