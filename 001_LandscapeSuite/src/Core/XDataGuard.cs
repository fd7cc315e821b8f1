using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The XDATA size guard.
    ///
    /// AutoCAD refuses an XData buffer over 16,383 bytes and does so
    /// quietly, mid-act. Tagging a big polyline with one fat string can
    /// cross it, and every tag that would have followed it is lost.
    ///
    /// This is the one door XDATA is WRITTEN through: measure, and
    /// refuse anything over <see cref="SafeBytes"/> — 12 KB — naming what
    /// was tagged and how big it would have been, in words that reach both
    /// the fault scroll and the command line.
    ///
    /// Measuring is additive over what is already on the object: the new
    /// set's estimate is added to the bytes the OBJECT currently holds,
    /// less what it holds under the application being replaced.
    /// </summary>
    public static class XDataGuard
    {
        /// <summary>Refuse anything over this — the 12 KB safe size.</summary>
        public const int SafeBytes = 12 * 1024;

        /// <summary>AutoCAD's own ceiling.</summary>
        public const int AutoCadCap = 16383;

        /// <summary>
        /// Bytes one payload is counted as: a string 4 + 2 per char; the
        /// fixed estimates for the other tags this code writes — the
        /// registered-app name 10, a control string 3, a binary chunk 131,
        /// a handle 10, a REAL 10, INT16 4, INT32 6. Any other code is
        /// estimated at 26.
        /// </summary>
        public static int ItemBytes(int code, string text)
        {
            // Estimates, not exact sizes: a string is counted at two bytes a char, so 100 chars
            // count as 4 + 200 = 204.
            switch (code)
            {
                case (int)DxfCode.ExtendedDataAsciiString:              // 1000
                case (int)DxfCode.ExtendedDataLayerName:                // 1003
                    return 4 + 2 * (text ?? "").Length;
                case (int)DxfCode.ExtendedDataRegAppName:               // 1001
                    return 10;
                case (int)DxfCode.ExtendedDataControlString:            // 1002 — "{" / "}"
                    return 3;
                case (int)DxfCode.ExtendedDataBinaryChunk:              // 1004
                    return 131;
                case (int)DxfCode.ExtendedDataHandle:                   // 1005
                    return 10;
                case (int)DxfCode.ExtendedDataReal:                     // 1040
                case (int)DxfCode.ExtendedDataDist:                     // 1041
                case (int)DxfCode.ExtendedDataScale:                    // 1042
                    return 10;
                case (int)DxfCode.ExtendedDataInteger16:                // 1070
                    return 4;                                           // a bool is sent as this
                case (int)DxfCode.ExtendedDataInteger32:                // 1071
                    return 6;
                default:
                    return 26;                                          // points and anything unknown
            }
        }

        /// <summary>
        /// Bytes a run of XData would occupy: the 1001 registered-app name
        /// plus every word that follows it.
        /// </summary>
        public static int WordsBytes(string app, IEnumerable<string> words)
        {
            // Every run is charged 10 for its app name, even an empty one.
            int bytes = ItemBytes((int)DxfCode.ExtendedDataRegAppName, app ?? "");
            if (words != null)
                foreach (string w in words)
                    bytes += ItemBytes((int)DxfCode.ExtendedDataAsciiString, w);

            return bytes;
        }

        /// <summary>Bytes a populated buffer occupies, by <see cref="ItemBytes"/>.</summary>
        public static int Bytes(ResultBuffer rb)
        {
            // A null buffer is zero, so an object without XData adds nothing.
            if (rb == null) return 0;

            int bytes = 0;
            // Only string and layer-name values pass their text; every other code is sized by its
            // fixed estimate.
            foreach (TypedValue v in rb)
                bytes += ItemBytes((int)v.TypeCode,
                    v.TypeCode == (short)DxfCode.ExtendedDataAsciiString ||
                    v.TypeCode == (short)DxfCode.ExtendedDataLayerName
                        ? v.Value as string : null);

            return bytes;
        }

        /// <summary>
        /// Write XData to an object — <b>the only door XData crosses now</b>.
        /// The 1001 name at the head of the buffer locates the
        /// application the set will live under; the object's current bytes,
        /// less that application's own, are added to the estimate, so
        /// replacing a bigger set with a smaller one is never refused.
        /// The count over the safe size is REFUSED and named —
        /// into the fault file (with the bytes) and onto the command line
        /// (with what was tagged) — never written. AutoCAD's own refusal is
        /// caught, named, and returned as false: an act never dies on a tag.
        /// </summary>
        public static bool Set(DBObject o, ResultBuffer rb, string what)
        {
            // Nothing to write, or nowhere to write it: false with no message.
            if (o == null || rb == null) return false;

            int bytes = 0, existing = 0;
            try
            {
                // Measured before anything is written; a throw while measuring leaves what was
                // counted so far and the write is still tried.
                bytes = Bytes(rb);

                string app = null;
                foreach (TypedValue v in rb)
                {
                    // Only the first item names the app; a buffer not starting with 1001 counts
                    // all existing bytes as kept.
                    if (v.TypeCode != (short)DxfCode.ExtendedDataRegAppName) break;
                    app = v.Value as string;
                    break;
                }

                using (var current = o.XData)                  // everything the object wears now
                {
                    int all = Bytes(current);
                    int mine = 0;
                    if (!string.IsNullOrEmpty(app))
                        using (var under = o.GetXDataForApplication(app))   // what THIS application holds — replaced, not added to
                            mine = Bytes(under);
                    // Floored at zero so an odd estimate never lowers the new set's count, e.g.
                    // 3,000 held with 1,000 under this app gives 2,000 kept.
                    existing = System.Math.Max(0, all - mine);
                }
            }
            catch (Exception ex) { Fault.Note("XDataGuard.Set — measuring " + (what ?? "XData"), ex); }

            // Judged against the 12 KB safe size, not AutoCAD's 16,383, leaving headroom for
            // estimate error: 10,000 new plus 3,000 kept is refused.
            if (bytes + existing > SafeBytes)
            {
                Refuse(what, bytes + existing);
                return false;
            }

            // Replaces the object's XData with rb; the caller must have the object open for write.
            try { o.XData = rb; return true; }
            catch (Exception ex)
            {
                Fault.Note("XDataGuard.Set — AutoCAD refused " + (what ?? "XData") + " (" + (bytes + existing).ToString() + " bytes estimated)", ex);
                // AutoCAD's own refusal is turned into false so the act that tagged the object
                // goes on.
                Say(Brand.Product + ": " + (what ?? "an object's tag") + " was not written - AutoCAD refused it (" + ex.Message + "); the rest of the act went ahead.");
                return false;
            }
        }

        static void Refuse(string what, int bytes)
        {
            Fault.Note("XDataGuard.Set — " + (what ?? "XData") + " not written: " + bytes.ToString() + " bytes over the " + SafeBytes.ToString() + "-byte limit", new InvalidOperationException("XData over the safe size"));
            // KB is printed with the invariant culture so the figure reads the same everywhere,
            // e.g. 13,312 bytes prints 13.0.
            Say(Brand.Product + ": " + (what ?? "an object's tag") + " was not written - it would carry " + (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB of XData and AutoCAD holds 16 KB an object; the rest of the act went ahead.");
        }

        /// <summary>The command line gets the same words as the fault scroll.</summary>
        static void Say(string line)
        {
            try
            {
                // With no active document the line goes to the fault file only; the empty catch
                // keeps a command-line failure from stopping the act.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null) doc.Editor.WriteMessage("\n" + line + "\n");
            }
            catch { }
        }
    }
}
