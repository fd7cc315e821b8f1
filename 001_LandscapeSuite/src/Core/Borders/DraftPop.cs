/*
 * Holds draft state for laying borders: DraftArea describes one area, and DraftLay holds one
 * laying's settings, edge sets, seams and drawn outlines. Clone gives an independent copy for
 * editing. Signature turns the settings into a stable string, so two DraftLay objects with equal
 * contents produce equal text. DraftPop pairs a char with an int.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    public sealed class DraftArea
    {
        public string Id, Name, Key;
        public bool Laid;
        public string Floor = "", Joint = "one";
        public double Gap;
    }

    public sealed class DraftLay
    {
        public List<string> Areas = new List<string>();
        public bool Split;
        public string From, Item, Lay, Corner;
        public List<string> Added = new List<string>();
        public int Rows = 1;
        public CurveRule Curves;
        public double? JointMax;
        public bool? CutToSize;
        public bool? CornerUnit;
        public bool TrueSize, PickEdges;
        public BandSits Sits;
        public HashSet<string> On = new HashSet<string>(), Off = new HashSet<string>(), IsleOff = new HashSet<string>(), Swap = new HashSet<string>();
        public Dictionary<string, string> Seams = new Dictionary<string, string>(), Nbr = new Dictionary<string, string>();
        public Dictionary<string, bool> Islands = new Dictionary<string, bool>();
        public List<List<LayPt>> Drawn = new List<List<LayPt>>();

        public DraftLay Clone()
        {
            // MemberwiseClone copies the scalar and nullable fields. Each collection is then
            // replaced with a new one so edits to the clone leave the original's lists, sets and
            // maps unchanged, and Drawn gets a new list per outline as well.
            var c = (DraftLay)MemberwiseClone();
            c.Areas = new List<string>(Areas);
            c.Added = new List<string>(Added);
            c.On = new HashSet<string>(On);
            c.Off = new HashSet<string>(Off);
            c.IsleOff = new HashSet<string>(IsleOff);
            c.Swap = new HashSet<string>(Swap);
            c.Seams = new Dictionary<string, string>(Seams);
            c.Nbr = new Dictionary<string, string>(Nbr);
            c.Islands = new Dictionary<string, bool>(Islands);
            c.Drawn = Drawn.Select(d => new List<LayPt>(d)).ToList();
            return c;
        }

        public string Signature()
        {
            // Sorting sets and maps by ordinal key makes insertion order irrelevant, so equal
            // contents always give the same text regardless of culture.
            string List(IEnumerable<string> xs) => string.Join(",", xs.OrderBy(x => x, StringComparer.Ordinal));
            string Map(Dictionary<string, string> m) => string.Join(",", m.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + kv.Value));
            // Areas, Split, From and Added do not enter the signature. Doubles use "R" round-trip
            // formatting so distinct values give distinct text, and an unset nullable yields an
            // empty entry that differs from either of its set codes.
            return string.Join(";", new[]
            {
                Item ?? "none", Lay ?? "", Rows.ToString(CultureInfo.InvariantCulture), Corner ?? "",
                Curves.ToString(),
                JointMax.HasValue ? JointMax.Value.ToString("R", CultureInfo.InvariantCulture) : "",
                CutToSize.HasValue ? (CutToSize.Value ? "cut" : "site") : "",
                CornerUnit.HasValue ? (CornerUnit.Value ? "cu" : "nocu") : "",
                TrueSize ? "true" : "hatch", PickEdges ? "pick" : "outside",
                Sits == BandSits.None ? "" : BandSit.Code(Sits),
                List(On), List(Off), List(IsleOff), List(Swap),
                Map(Seams), Map(Nbr),
                string.Join(",", Islands.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)),
                string.Join("|", Drawn.Select(d => string.Join(" ", d.Select(p =>
                    p.X.ToString("R", CultureInfo.InvariantCulture) + "," + p.Y.ToString("R", CultureInfo.InvariantCulture))))),
            });
        }
    }

    public sealed class DraftPop
    {
        public char Kind; public int X;
        public DraftPop(char kind, int x) { Kind = kind; X = x; }
    }
}
