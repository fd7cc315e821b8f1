using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Drawing.SiteUse
{
    /// <summary>Carries a piece's usage words down in its XData.</summary>
    public static class UsageCarry
    {
        /// <summary>
        /// Carries a piece's words — the usage stamp, and the setting-out it
        /// had — down into a rebuilt piece's XData, which would otherwise
        /// come back without them. A usage stamp the new XData already
        /// carries is kept; the old one is added only where it is missing.
        /// </summary>
        public static ResultBuffer Keep(DBObject from, ResultBuffer rb)
        {
            if (from == null || rb == null) return rb;
            // The setting-out words are merged first, so the usage check below sees the buffer
            // they were added to.
            rb = KeepSetOut(from, rb);
            try
            {
                var old = UsageStamp.Read(from);
                if (old.Count == 0) return rb;
                var values = rb.AsArray();
                bool carryingUsage = values.Any(v => v.TypeCode == (int)DxfCode.ExtendedDataAsciiString && UsageTag.Is(v.Value as string));
                // A stamp already in the new XData wins outright; the old stamp is never merged
                // into it.
                if (carryingUsage) return rb;
                // A fresh buffer is built from the copied values, so the caller's buffer is never
                // changed.
                var result = new ResultBuffer(values);
                foreach (string v in UsageTag.Encode(old))
                    result.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, v));
                return result;
            }
            catch (Exception ex)
            {
                // Any failure leaves the buffer as it came in; the piece is rebuilt without the
                // old usage, not stopped.
                Fault.Note("UsageCarry.Keep — the usage was not carried", ex);
                return rb;
            }
        }

        private static ResultBuffer KeepSetOut(DBObject from, ResultBuffer rb)
        {
            try
            {
                var have = new List<string>();
                using (var old = from.GetXDataForApplication("LS_PLANT"))
                {
                    // A piece with no LS_PLANT XData has nothing to carry.
                    if (old == null) return rb;
                    foreach (TypedValue v in old)
                    {
                        if (v.TypeCode != (int)DxfCode.ExtendedDataAsciiString) continue;
                        // Only ASCII words that are setting-out numbers or the piece's own tags
                        // are gathered; others stay behind.
                        if (SpWords.IsSp(v.Value as string) || SpWords.IsSo(v.Value as string)
                            || OwnTag(v.Value as string)) have.Add(v.Value as string);
                    }
                }
                if (have.Count == 0) return rb;
                var values = rb.AsArray();
                var words = values.Where(v => v.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                                  .Select(v => v.Value as string ?? "").ToList();
                var keep = PieceProps.Carry(have, SpWords.Carry(have, words));
                // Returned unchanged when the carried lists add nothing, judged by count alone;
                // this assumes the carry helpers only append after the new words and never reorder
                // or replace them.
                if (keep.Count == words.Count) return rb;
                var result = new ResultBuffer(values);
                // Only the words past the new ones are appended, so each new word stays once and
                // in its original position.
                foreach (string w in keep.Skip(words.Count))
                    result.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, w));
                return result;
            }
            catch (Exception ex)
            {
                Fault.Note("UsageCarry.KeepSetOut — the setting-out number was not carried", ex);
                return rb;
            }
        }

        // The piece's own tagged words carry down too, so a piece that is
        // rebuilt (a grow, a join) is not left without them.
        private static bool OwnTag(string w) =>
            w != null && (w.StartsWith("FA:", StringComparison.Ordinal) || w.StartsWith("OF:", StringComparison.Ordinal)
                || w.StartsWith("HO:", StringComparison.Ordinal) || w.StartsWith("CM:", StringComparison.Ordinal)
                || w.StartsWith("KS:", StringComparison.Ordinal));

        /// <summary>
        /// The words a rebuilt piece should carry. The new words are carried
        /// on; the old usage words are added only where the new ones have no
        /// stamp, so a grow keeps its stamp.
        /// </summary>
        public static List<string> Keep(IEnumerable<string> oldWords, IEnumerable<string> newWords)
        {
            var result = new List<string>(newWords ?? Enumerable.Empty<string>());
            // A grow that already carries a stamp keeps it, and no old words are added.
            if (result.Any(UsageTag.Is)) return result;
            // Old words are appended after the new ones, so the new words keep their order.
            result.AddRange((oldWords ?? Enumerable.Empty<string>()).Where(UsageTag.Is));
            return result;
        }
    }
}
