using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Lighting
{
    // A text stamp on every light the plan draws, carrying the facts it was drawn for,
    // so the sweep never has to re-derive them from the shapes:
    //
    //   (LS_LITEINK . "v1|den|mmPerUnit|markMm|bodyW|bodyD|factor|level|sets")
    public sealed class LightStamp
    {
        public const string App = "LS_LITEINK";
        private const string Head = "v1";

        public double Den = 1, MmPerUnit = 1, MarkMm, BodyW, BodyD, Factor = 1;
        public string Level = "", Sets = "";

        public string Format()
        {
            Func<double, string> n = v => v.ToString("0.######", CultureInfo.InvariantCulture);
            // Six decimals in the invariant culture keep the text the same on any machine; a null
            // level or set is written empty so the field count never shifts.
            return string.Join("|", new[] { Head, n(Den), n(MmPerUnit), n(MarkMm), n(BodyW), n(BodyD), n(Factor), Level ?? "", Sets ?? "" });
        }

        public static LightStamp Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var p = s.Split('|');
            // At least eight fields are needed; sets is optional so a stamp without it still
            // reads.
            if (p.Length < 8 || p[0] != Head) return null;
            Func<int, double> d = i => { double v; return i < p.Length && double.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0; };
            var s2 = new LightStamp { Den = d(1), MmPerUnit = d(2), MarkMm = d(3), BodyW = d(4), BodyD = d(5), Factor = d(6), Level = p[7], Sets = p.Length > 8 ? p[8] : "" };
            // A zero scale, unit or factor would break the divisions that use them, so such a
            // stamp is treated as missing.
            if (!(s2.Den > 0) || !(s2.MmPerUnit > 0) || !(s2.Factor > 0)) return null;
            return s2;
        }
    }

    // A code whose lights were drawn for another scale.
    public sealed class LightStale
    {
        public double DrawnDen;
        public int Placed;
        public bool IsStrip;
        // The code's row: which code, which variant, and what the test read.
        public string ItemId = "", VariantId = "", Code = "", ItemName = "", Why = "";
        /// <summary>
        /// Handles are joined with commas into door words, so they must carry no comma.
        /// </summary>
        public List<string> Handles = new List<string>();   // every light of the code
    }
}
