using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Codes;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>What the piece actually is — read once, so the card and the mark say the same
    /// thing. The size, and the coping named with its length spread, are read from the office's
    /// own Sizes read: a piece no longer carries a number, only the variant (LSRUNPIECE).</summary>
    public static class SiteRead
    {
        /// <summary>The card a piece takes, from its run sort and the key word of its variant.
        /// Empty when it was not read.</summary>
        public static string CardOf(string itemId, string variantKey)
        {
            try { return SiteCards.CardOf(HardKind.RunSort(itemId ?? "", variantKey ?? ""), HardKind.KeyWord(variantKey ?? "")); }
            catch (Exception ex) { Fault.Note("SiteRead.CardOf", ex); return ""; }
        }

        /// <summary>The coping on top — the variant, the bed, and its width and thickness, so the
        /// wall card and its section read one set of numbers. As Kerb Design Coping stands the
        /// coping is its own kerb (KerbSpec.IsCoping): its size, bed, water table and
        /// weep-hole line are read straight; a Kerb Design coping is still mapped from its
        /// socket. The values it sits on may be the caller's reading, revised — they are a
        /// view and never the database's (LSRUNPIECE).</summary>
        public static CopingRead Coping(RunPart cp) { return Coping(cp, null); }
        public static CopingRead Coping(RunPart cp, IDictionary<string, string> over)
        {
            if (cp == null || !cp.Set) return null;
            try
            {
                string cat; var vals = Data.Db.VariantValsOf(cp.ItemId, cp.VariantKey, out cat);
                // Overrides go onto the values read for this call only and are never written back.
                if (over != null) foreach (var kv in over) vals[kv.Key] = kv.Value;
                var spec = KerbSpec.Of(cp.ItemId, cp.VariantKey, vals);
                if (!spec.IsCoping)
                {
                    // A kerb set in a socket — the variant's own socket first, any coping socket next.
                    string kind, sock, fin, pos;
                    CountEngine.SplitVariantKey(cp.VariantKey ?? "", out kind, out sock, out fin, out pos);
                    // The socket is swapped for "Coping" and the position left empty, so a kerb
                    // that is not a coping is read as its coping variant.
                    spec = KerbSpec.Of(CountEngine.VariantKeyOf(kind ?? "", "Coping", fin ?? "", "", ""), vals);
                }
                var c = CopingSpec.Of(spec, vals, 20.0, 15.0);
                var item = Data.Db.BlockJobFirst(cp.ItemId);
                // A code that cannot be read leaves the name to stand in the result.
                string code = null; try { code = item == null ? null : VariantCode.Of(item, cp.VariantKey); } catch { code = null; }
                return new CopingRead { W = c.W, T = c.T, Overhang = c.Overhang.Value, Spec = c, Name = item == null ? "" : item.Name, Code = code ?? "" };
            }
            catch (Exception ex) { Fault.Note("SiteRead.Coping — the wall's coping was not read; its Size's numbers stand", ex); return null; }
        }

        /// <summary>A piece's words for the table — "C20", "Kerb CUL" and the sort's own
        /// words. Office-specific, so the code comes from Codes.json.</summary>
        public static string PartWords(RunPart p)
        {
            if (p == null || !p.Set) return "";
            try
            {
                var item = Data.Db.BlockJobFirst(p.ItemId);
                string code = null; try { code = item == null ? null : VariantCode.Of(item, p.VariantKey); } catch { code = null; }
                string kind, sock, fin, pos; CountEngine.SplitVariantKey(p.VariantKey ?? "", out kind, out sock, out fin, out pos);
                string from = (pos ?? "").Trim().ToLowerInvariant();
                // The office code is preferred to the item's name, and the position follows in
                // lower case only when there is one.
                return (string.IsNullOrEmpty(code) ? (item == null ? "" : item.Name) : code) + (from.Length > 0 ? ", " + from : "");
            }
            catch { return ""; }
        }
        static int _seatStamp = int.MinValue;
        static double[] _seat;
        public static double[] SeatHeights()
        {
            // A few times a second at most — never a Code Profile read per repaint.
            int now = Environment.TickCount;
            // The cached pair is reused for under a second; Math.Abs keeps this working when
            // TickCount wraps past its maximum.
            if (_seat != null && Math.Abs(now - _seatStamp) < 1000) return _seat;
            // The 470 and 480 stand unless the profile gives a positive value for each end.
            var hs = new[] { 470.0, 480.0 };
            try { var r = SiteUseRules.Resolve(); if (r.SeatHLoMm > 0) hs[0] = r.SeatHLoMm; if (r.SeatHHiMm > 0) hs[1] = r.SeatHHiMm; }
            catch (Exception ex) { Fault.Note("SiteRead — the Code Profile's seat heights were not read; 470–480 stands", ex); }
            // The array is shared with every caller until the next read, so callers must not
            // change it.
            _seat = hs; _seatStamp = now;
            return hs;
        }

        /// <summary>The course a wall's base rests on — the office's aligned setting with
        /// the sheet answer standing until the aligned one is chosen.</summary>
        public static string OfficeBase()
        {
            // Anything but exactly "bricks" after trimming, including a missing setting, reads as
            // "sheet".
            try { return (Data.Db.GetSetting("proofing.base_start") ?? "").Trim() == "bricks" ? "bricks" : "sheet"; }
            catch (Exception ex) { Fault.Note("SiteRead — the office's Base start was not read; Sheet stands", ex); return "sheet"; }
        }

        public static WallCard Wall(string variantKey, IDictionary<string, string> vals)
        {
            var w = WallCard.Of(variantKey, vals);
            w.Coping = Coping(w.CopingPart);
            // The seat top, read off its own size — the point the course is estimated to, and
            // the top board when there is one to estimate to instead.
            if (w.SeatTop.Set)
            {
                string kind, sock, fin, pos; CountEngine.SplitVariantKey(w.SeatTop.VariantKey ?? "", out kind, out sock, out fin, out pos);
                // The smallest size number is taken as the seat top's thickness; with no numbers
                // the card's own value stands.
                var ns = SiteCard.SizeNums(kind); if (ns.Count > 0) w.SeatTopT = ns.Min();
            }
            var hs = SeatHeights();
            w.SeatLo = hs[0]; w.SeatHi = hs[1];
            w.OfficeBase = OfficeBase();
            return w;
        }
    }
}
