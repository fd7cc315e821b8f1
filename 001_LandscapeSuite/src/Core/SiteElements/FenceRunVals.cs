using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// The knobs of one placed run of fence, carried with the run and put
    /// back on the sheet when it is chosen. NaN is untouched: what the Panel
    /// or Elements sheet holds is used, so a run that only moved keeps what
    /// was set on it.
    /// </summary>
    public sealed class FenceRunVals
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Each field defaults to "unset" (NaN, -1 or ""), which ToText leaves out and which falls
        /// back to the sheet's value.
        /// </summary>
        public double HeightMm = double.NaN;
        public double CentresMm = double.NaN;
        public int LastCut = -1;          // 0/1
        public string WallFix = "";      // a FenceTab value
        public double FromFaceMm = double.NaN;
        public string Sits = "";         // a FenceTab value
        public int Follows = -1;           // 0 ignore the wall, 1 follow it
        public string GroundFix = "";    // a FenceTab value
        public double FootWMm = double.NaN;
        public double FootDMm = double.NaN;
        public string LineSide = "";     // a FenceTab value
        /// <summary>The run's own wall, if it is to stand on one regardless;
        /// "" follows the choice on the sheet.</summary>
        public string WallHandle = "";

        /// <summary>
        /// Unset (-1) counts as following the wall; only an explicit 0 turns it off.
        /// </summary>
        public bool FollowsWall { get { return Follows != 0; } }

        /// <summary>A copy, for the palette to keep per landscape type.</summary>
        public FenceRunVals Clone()
        {
            // Every field is a value or a string, so a shallow copy is enough for the copies to be
            // independent.
            return (FenceRunVals)MemberwiseClone();
        }

        /// <summary>
        /// "R" with the invariant culture writes a number that parses back to the same double.
        /// </summary>
        private static string N(double v) { return v.ToString("R", Inv); }
        private static double D(Dictionary<string, string> d, string k)
        {
            string s; double v;
            return (d.TryGetValue(k, out s) && double.TryParse(s, NumberStyles.Float, Inv, out v)) ? v : double.NaN;
        }

        public string ToText()
        {
            var p = new List<string>();
            if (!double.IsNaN(HeightMm)) p.Add("h=" + N(HeightMm));
            if (!double.IsNaN(CentresMm)) p.Add("c=" + N(CentresMm));
            if (LastCut >= 0) p.Add("lc=" + LastCut.ToString(Inv));
            if (WallFix.Length > 0) p.Add("wf=" + WallFix);
            if (!double.IsNaN(FromFaceMm)) p.Add("ff=" + N(FromFaceMm));
            if (Sits.Length > 0) p.Add("si=" + Sits);
            if (Follows >= 0) p.Add("fo=" + Follows.ToString(Inv));
            if (GroundFix.Length > 0) p.Add("gf=" + GroundFix);
            if (!double.IsNaN(FootWMm)) p.Add("fw=" + N(FootWMm));
            if (!double.IsNaN(FootDMm)) p.Add("fd=" + N(FootDMm));
            if (LineSide.Length > 0) p.Add("ls=" + LineSide);
            if (WallHandle.Length > 0) p.Add("wh=" + WallHandle);
            // Values are joined with ',' and not escaped, so FenceTab values and handles must not
            // hold ',' themselves.
            return string.Join(",", p.ToArray());
        }

        public static FenceRunVals Parse(string text)
        {
            var v = new FenceRunVals();
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string part in (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = part.IndexOf('=');
                // Parts with no '=' or an empty key are dropped; a repeated key keeps its last
                // value.
                if (i > 0) d[part.Substring(0, i)] = part.Substring(i + 1);
            }
            v.HeightMm = D(d, "h"); v.CentresMm = D(d, "c"); v.FromFaceMm = D(d, "ff");
            v.FootWMm = D(d, "fw"); v.FootDMm = D(d, "fd");
            int x;
            string s2;
            // Any positive number reads as 1 and anything else as 0, so "lc=5" gives 1.
            if (d.TryGetValue("lc", out s2) && int.TryParse(s2, NumberStyles.Integer, Inv, out x)) v.LastCut = x > 0 ? 1 : 0;
            if (d.TryGetValue("fo", out s2) && int.TryParse(s2, NumberStyles.Integer, Inv, out x)) v.Follows = x > 0 ? 1 : 0;
            string t;
            // Text not in FenceTab's lists is dropped, leaving the field unset.
            if (d.TryGetValue("wf", out t) && FenceTab.WallFixes.Contains(t)) v.WallFix = t;
            if (d.TryGetValue("si", out t) && FenceTab.SitsValues.Contains(t)) v.Sits = t;
            if (d.TryGetValue("gf", out t) && FenceTab.GroundFixes.Contains(t)) v.GroundFix = t;
            if (d.TryGetValue("ls", out t) && FenceTab.LineSides.Contains(t)) v.LineSide = t;
            // Unlike the other strings, the handle is not checked against any list.
            if (d.TryGetValue("wh", out t)) v.WallHandle = t ?? "";
            return v;
        }

        public string ToRecord()
        {
            // Base64 keeps the commas and '=' of the text out of whatever the record is stored in.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(ToText()));
        }

        public static FenceRunVals FromRecord(string b64)
        {
            // Bad base64 gives an all-unset run instead of an error; null is read as "".
            try { return Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64 ?? ""))); }
            catch { return new FenceRunVals(); }
        }
    }
}
