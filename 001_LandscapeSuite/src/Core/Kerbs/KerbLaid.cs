using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SiteElements;

namespace LandscapeSuite.Core.Kerbs
{
    /// <summary>One laid piece of a kerb run: its outline in plan mm, the member it is, how it
    /// was laid and where along the line it starts.</summary>
    public sealed class KerbPiece
    {
        public List<LayPt> Poly = new List<LayPt>();
        /// <summary>The catalogued member; null for a piece no member counts (a wall's or a
        /// fence's).</summary>
        public KerbMember Member;
        public KerbPieceKind Kind;
        /// <summary>The piece's length along its face, mm.</summary>
        public double LengthMm;
        /// <summary>The chainage of its start along the line, mm.</summary>
        public double Chainage;
        /// <summary>The index of the stretch it lies in.</summary>
        public int Stretch;
        /// <summary>How far its end cut is off square, degrees.</summary>
        public double MitreDeg;
        /// <summary>A tapered piece's face and back lengths, mm; 0 on any other piece.</summary>
        public double TaperFace, TaperBack;

        /// <summary>A piece cut from stock: cut short, mitred or tapered.</summary>
        public bool IsCut { get { return Kind == KerbPieceKind.Cut || Kind == KerbPieceKind.Mitre || Kind == KerbPieceKind.Taper; } }
        /// <summary>The member's mark, blank for a piece no member counts.</summary>
        public string Code { get { return Member == null ? "" : Member.Mark; } }
    }

    /// <summary>One stretch of a laid line: a straight, a curve and how it was taken, or a
    /// quadrant's corner.</summary>
    public sealed class KerbStretch
    {
        public double From, To;
        public bool Curve;
        public double RadiusMm;
        /// <summary>How the curve was laid; null on a straight or a quadrant.</summary>
        public CurveChoice Choice;
        public string Words = "";
    }

    /// <summary>A piece placed by hand at a chainage: a member's variant key, or a mark for
    /// something that is no member (a fence's gate, a channel's connection).</summary>
    public sealed class KerbHandPiece
    {
        public double Chainage;
        public string VariantKey = "";

        /// <summary>Whether the key is a mark rather than a member's variant key.</summary>
        public static bool IsMark(string variantKey)
        {
            string k = variantKey ?? "";
            return k == Drawing.Kerbs.KerbRunParts.GateMark || k == Drawing.Kerbs.KerbRunParts.ConnectionMark
                || k.StartsWith(Drawing.Kerbs.KerbRunParts.GateMark + ":", StringComparison.Ordinal);
        }
    }

    /// <summary>What the layout is told of one run: the settings cut from its KerbRule.</summary>
    public sealed class KerbLayOptions
    {
        public string PickedKey = "";
        /// <summary>+1 the back to the left of travel, -1 to the right.</summary>
        public int Side = 1;
        public bool Tapered;
        /// <summary>Curves laid in whole straights, never cut.</summary>
        public bool CurvesWhole;
        public bool ButtAll;
        public HashSet<int> Butts = new HashSet<int>();
        public HashSet<int> Swapped = new HashSet<int>();
        public List<KerbHandPiece> Hand = new List<KerbHandPiece>();
    }

    /// <summary>One line laid: its pieces, its stretches and corners, its notes and its
    /// bill.</summary>
    public sealed class KerbLaid
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public List<KerbPiece> Pieces = new List<KerbPiece>();
        public List<string> Notes = new List<string>();
        public List<SiteBillLine> Bill = new List<SiteBillLine>();
        public List<KerbStretch> Stretches = new List<KerbStretch>();
        /// <summary>How each corner was made, by the index of the segment after it.</summary>
        public Dictionary<int, string> Corners = new Dictionary<int, string>();
        /// <summary>The two segments each corner joins, by corner.</summary>
        public Dictionary<int, int[]> CornerSegs = new Dictionary<int, int[]>();
        /// <summary>The stretch each segment of the line became.</summary>
        public Dictionary<int, int> StretchOfSeg = new Dictionary<int, int>();
        /// <summary>The line's whole length, mm.</summary>
        public double LengthMm;

        /// <summary>What a cut piece was cut as, the word its tally counts it under.</summary>
        public static string CutWhat(KerbPiece p)
        {
            if (p == null) return "";
            switch (p.Kind)
            {
                case KerbPieceKind.Mitre:
                    return "mitre " + Math.Round(p.MitreDeg).ToString("0", Inv) + "°";
                case KerbPieceKind.Taper:
                    return "tapered " + Math.Round(p.TaperFace).ToString("0", Inv) + "/" + Math.Round(p.TaperBack).ToString("0", Inv) + " mm";
                default:
                    return "cut to " + Math.Round(p.LengthMm).ToString("0", Inv) + " mm";
            }
        }

        /// <summary>The run's reply while it is laid: pieces, cuts, corners and length, then
        /// its notes.</summary>
        public string LiveWords()
        {
            int n = Pieces.Count, cut = Pieces.Count(p => p.IsCut);
            var words = new List<string>
            {
                n.ToString(Inv) + (n == 1 ? " piece" : " pieces") + (cut > 0 ? " (" + cut.ToString(Inv) + " cut)" : ""),
                (LengthMm / 1000.0).ToString("0.00", Inv) + " m"
            };
            foreach (IGrouping<string, string> g in Corners.Values.Where(c => !string.IsNullOrEmpty(c) && c != "square")
                         .GroupBy(c => c.Split(' ')[0]))
                words.Add(g.Count().ToString(Inv) + " " + g.Key + (g.Count() == 1 ? "" : "s"));
            words.AddRange(Notes.Where(t => !string.IsNullOrEmpty(t)));
            return string.Join(" · ", words.ToArray());
        }

        /// <summary>How each curve of the line was laid, one line each.</summary>
        public List<string> CurveWords()
        {
            return Stretches.Where(s => s.Curve && !string.IsNullOrEmpty(s.Words)).Select(s => s.Words).ToList();
        }
    }
}
