using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.SiteElements;

namespace LandscapeSuite.Core.Kerbs
{
    /// <summary>The kerb profile: what is cut off the top front corner of the block.</summary>
    public static class KerbProfile
    {
        public const string HalfBattered = "hb";
        public const string Bullnosed = "bn";
        public const string Splayed = "sp";
        /// <summary>A straight face.</summary>
        public const string Square = "sq";
        public const double HbRun = 25d;
        public const double HbDrop = 75d;
        public const double SplayMax = 75d;
        public const double NoseR = 40d;

        public static string Word(string p)
        {
            switch (Parse(p))
            {
                case Bullnosed: return "Bullnosed";
                case Splayed: return "Splayed";
                case Square: return "Square";
                // Blank or unknown text reads as half-battered here, whereas SectionWord gives
                // blank for it.
                default: return "Half-Battered";
            }
        }

        public static string Parse(string s)
        {
            // Hyphens and spaces are stripped, so "Half-Battered", "half battered" and "hb" all
            // reduce to the same key. Text that matches nothing gives blank, never an exception.
            string t = (s ?? "").Trim().ToLowerInvariant().Replace("-", "").Replace(" ", "");
            if (t.Length == 0) return "";
            if (t == Bullnosed || t.StartsWith("bull", StringComparison.Ordinal)) return Bullnosed;
            if (t == Splayed || t.StartsWith("spl", StringComparison.Ordinal)) return Splayed;
            if (t == Square || t.StartsWith("squ", StringComparison.Ordinal)) return Square;
            // The "hb" prefix test comes last, so any text that the earlier prefixes catch never
            // lands here.
            if (t == HalfBattered || t.StartsWith("half", StringComparison.Ordinal) || t.StartsWith(HalfBattered, StringComparison.Ordinal)) return HalfBattered;
            return "";
        }

        /// <summary>The profile a run opens with: square on an edging, half-battered
        /// otherwise.</summary>
        public static string Start(bool edging)
        {
            return edging ? Square : HalfBattered;
        }

        /// <summary>The profile as a word for the section label; blank for square.</summary>
        public static string SectionWord(string p)
        {
            switch (Parse(p))
            {
                case HalfBattered: return "half battered";
                case Bullnosed: return "bullnosed";
                case Splayed: return "splayed";
                default: return "";
            }
        }

        /// <summary>The top outline of the front face, from the road edge (x = 0) toward
        /// the back. A profile that does not fit the block falls back to a square corner.
        /// The bullnose radius is capped at a third of the width and height.</summary>
        public static List<LayPt> FaceTop(string p, double w, double h, double top)
        {
            List<LayPt> outline = new List<LayPt>();
            switch (Parse(p))
            {
                case HalfBattered:
                    // The margins keep the batter inside the block. It needs more than 50 mm of
                    // width and more than 85 mm of height, or the corner stays square.
                    if (w > HbRun + 25d && h > HbDrop + 10d)
                    {
                        outline.Add(new LayPt(0d, top - HbDrop));
                        outline.Add(new LayPt(HbRun, top));
                        return outline;
                    }
                    break;
                case Splayed:
                {
                    // The splay is a 45° cut at most 75 mm long, and always leaves 10 mm of top
                    // behind it. Sample: w = 60 gives run = 50, which fits only when h is over 60.
                    double run = System.Math.Min(SplayMax, w - 10d);
                    if (run > 5d && h > run + 10d)
                    {
                        outline.Add(new LayPt(0d, top - run));
                        outline.Add(new LayPt(run, top));
                        return outline;
                    }
                    break;
                }
                case Bullnosed:
                {
                    double r = System.Math.Min(NoseR, System.Math.Min(w / 3d, h / 3d));
                    if (r > 2d)
                    {
                        // Ten points from angle pi down to pi/2 trace the quarter circle centred
                        // at (r, top - r), from (0, top - r) on the front face to (r, top) on the
                        // top. Sample: w = 125, h = 255 gives r = min(40, 41.7, 85) = 40.
                        for (int i = 0; i <= 9; i++)
                        {
                            double a = System.Math.PI - i * (System.Math.PI / 2d) / 9d;
                            outline.Add(new LayPt(r + r * System.Math.Cos(a), (top - r) + r * System.Math.Sin(a)));
                        }
                        return outline;
                    }
                    break;
                }
            }
            // The fallback is a single point. The section checks for a count above one to tell
            // whether a profile was drawn at all.
            outline.Add(new LayPt(0d, top));
            return outline;
        }

        /// <summary>The whole outline: back foot, front foot, up the front face and its
        /// profile, then to the top of the back face.</summary>
        public static List<LayPt> Outline(string p, double w, double h)
        {
            List<LayPt> outline = new List<LayPt> { new LayPt(w, 0d), new LayPt(0d, 0d) };
            outline.AddRange(FaceTop(p, w, h, h));
            outline.Add(new LayPt(w, h));
            return outline;
        }

        public static readonly string[] All = { HalfBattered, Bullnosed, Splayed, Square };
    }

    /// <summary>One stretch of one laid run: the upstand of every kerb from FromMm up to
    /// the next stretch's FromMm.</summary>
    public struct UpstandStretch
    {
        public double FromMm;
        public double Mm;

        public UpstandStretch(double from, double mm)
        {
            FromMm = from;
            Mm = mm;
        }
    }

    /// <summary>One row of the run's tally: every laid member of one variant, whole
    /// pieces and cut pieces counted apart.</summary>
    public sealed class KerbTally
    {
        public string VariantKey = "";
        /// <summary>The variant id of the members.</summary>
        public string VariantId = "";
        public string ItemId = "";
        public string Code = "";
        public int Whole;
        public int Cut;
        public double LengthMm;
        public double AreaMm2;
        /// <summary>The cut pieces of this variant, counted by what they were cut as.</summary>
        public List<KeyValuePair<string, int>> Cuts = new List<KeyValuePair<string, int>>();
    }

    /// <summary>The settings of one kerb run, with their text form for storage.</summary>
    public sealed class KerbRule
    {
        public const string Kind = "kerb";
        public const string WayPath = "path";
        public const string WayEdge = "edge";
        public const string WayOnWall = "onwall";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The item's own id and name.</summary>
        public string ItemId = "";
        public string ItemName = "";

        /// <summary>The key of the variant picked for the whole run; blank when none was
        /// picked.</summary>
        public string PickedKey = "";
        public string PickedVid = "";
        /// <summary>What the kerb runs beside: "path" (the default), "edge" or
        /// "onwall".</summary>
        public string Way = WayPath;
        /// <summary>The levels layer of the run.</summary>
        public string Level = "";

        /// <summary>Which side of its guide the kerb's back runs: +1 left, -1 right.</summary>
        public int Side = 1;
        /// <summary>"in" or "out"; blank on runs that have no shape.</summary>
        public string Shape = "";
        /// <summary>The run's offset from its baseline, mm.</summary>
        public double OffsetMm;
        /// <summary>The upstand in force along the run, each stretch holding until the
        /// next.</summary>
        public List<UpstandStretch> Upstand = new List<UpstandStretch>();

        /// <summary>Lay curves in whole kerbs only.</summary>
        public bool Whole;
        public bool Tapered;
        /// <summary>Every corner butts by default; otherwise every corner mitres.
        /// Butts holds the corners clicked over from that default.</summary>
        public bool ButtAll;
        public HashSet<int> Butts = new HashSet<int>();
        /// <summary>Butted corners whose other leg runs through.</summary>
        public HashSet<int> Swapped = new HashSet<int>();

        /// <summary>Pieces placed by hand, by chainage and variant key.</summary>
        public List<KerbHandPiece> Hand = new List<KerbHandPiece>();

        /// <summary>The run's tally, one row per variant.</summary>
        public List<KerbTally> Tally = new List<KerbTally>();

        /// <summary>How other site-element runs meet this run, by vertex.</summary>
        public Dictionary<int, string> Meets = new Dictionary<int, string>();

        /// <summary>The run's bill of materials.</summary>
        public List<SiteBillLine> Bill = new List<SiteBillLine>();

        public FenceRunVals Fence;
        public double TightMm;

        /// <summary>The upstand at a chainage: the last stretch starting at or before it,
        /// or the given start value when none does.</summary>
        public double UpstandAt(double chainageMm, double startMm)
        {
            double mm = startMm;
            foreach (UpstandStretch stretch in Upstand.OrderBy(x => x.FromMm))
            {
                // The 1e-6 slack lets a stretch that starts exactly at the chainage win, despite
                // rounding. Stretches are ordered by start first, so the last match is the latest
                // start.
                if (stretch.FromMm <= chainageMm + 1e-6) mm = stretch.Mm;
            }
            return mm;
        }

        public void SetUpstand(double fromMm, double mm)
        {
            // Any stretch starting within 1 mm of the new start is replaced, so clicking near the
            // same place twice does not stack duplicates. Start and height are clamped at zero.
            Upstand.RemoveAll(s => Math.Abs(s.FromMm - fromMm) < 1d);
            Upstand.Add(new UpstandStretch(Math.Max(0d, fromMm), Math.Max(0d, mm)));
            // The list is kept sorted by start, so ToText writes stretches in chainage order.
            Upstand.Sort((a, b) => a.FromMm.CompareTo(b.FromMm));
        }

        public string UpstandWords(Func<double, string> len)
        {
            if (Upstand.Count == 0) return "the variant's";
            if (Upstand.Count == 1) return KerbUnits.Mm(Upstand[0].Mm);
            return string.Join(" · ", Upstand.Select(s => KerbUnits.Mm(s.Mm) + " from "
                + (len == null ? (s.FromMm / 1000d).ToString("0.0", Inv) + " m" : len(s.FromMm))).ToArray());
        }

        public KerbLayOptions Options()
        {
            return new KerbLayOptions
            {
                Side = Side >= 0 ? 1 : -1,
                Tapered = Tapered,
                CurvesWhole = Whole,
                ButtAll = ButtAll,
                Butts = new HashSet<int>(Butts),
                Swapped = new HashSet<int>(Swapped),
                Hand = Hand.Select(h => new KerbHandPiece { Chainage = h.Chainage, VariantKey = h.VariantKey }).ToList(),
                PickedKey = PickedKey
            };
        }

        /// <summary>Steps a clicked corner on: mitre to butt, butt to butt with the other
        /// leg running, and back to mitre.</summary>
        public string ClickCorner(int vertex)
        {
            // A corner is butted when its presence in Butts differs from the ButtAll default. With
            // ButtAll set, a listed vertex is a mitre.
            bool butted = Butts.Contains(vertex) != ButtAll;
            bool swapped = Swapped.Contains(vertex);
            Action toggle = () =>
            {
                if (Butts.Contains(vertex)) Butts.Remove(vertex);
                else Butts.Add(vertex);
            };
            // The cycle runs mitre, then butt, then butt with the other leg running, then mitre.
            // Swapped is only ever set on a butted corner.
            if (butted && !swapped)
            {
                Swapped.Add(vertex);
                return "butt, the other leg running";
            }
            if (butted)
            {
                Swapped.Remove(vertex);
                // Toggling membership flips the corner back against the default, whichever way
                // ButtAll points.
                toggle();
                return "mitre";
            }
            toggle();
            return "butt";
        }

        public void TakeTally(KerbLaid laid)
        {
            // A null lay still clears the tally, so a stale count never outlives its run.
            Tally.Clear();
            if (laid == null) return;
            // Pieces with no member are left out. Each variant key gives one row, and cut pieces
            // are sub-counted by what they were cut as, sorted ordinally so the order is stable.
            foreach (IGrouping<string, KerbPiece> group in laid.Pieces.Where(p => p.Member != null).GroupBy(p => p.Member.VariantKey))
            {
                KerbPiece first = group.First();
                Tally.Add(new KerbTally
                {
                    VariantKey = group.Key,
                    VariantId = first.Member.VariantId ?? "",
                    Code = first.Code,
                    Whole = group.Count(p => !p.IsCut),
                    Cut = group.Count(p => p.IsCut),
                    LengthMm = group.Sum(p => p.LengthMm),
                    Cuts = group.Where(p => p.IsCut)
                        .GroupBy(p => KerbLaid.CutWhat(p))
                        .Select(c => new KeyValuePair<string, int>(c.Key, c.Count()))
                        .OrderBy(c => c.Key, StringComparer.Ordinal)
                        .ToList()
                });
            }
        }

        private static string B(string s)
        {
            // The base64 keeps user text free of the ";", "=", "," and ":" that split the record.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        }

        private static string U(string s)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(s ?? ""));
            }
            catch
            {
                return "";
            }
        }

        private static string N(double v)
        {
            // The "R" format round-trips the double exactly under the invariant culture, whatever
            // the machine locale.
            return v.ToString("R", Inv);
        }

        public string Flip()
        {
            // A shaped run flips its shape along with its side, so the two stay consistent.
            if (!string.IsNullOrEmpty(Shape))
            {
                Shape = KerbShapeSide.Other(Shape);
                Side = -Side;
                return "its back now " + KerbShapeSide.Words(Shape);
            }
            Side = -Side;
            return "its back now on its " + (Side > 0 ? "left" : "right");
        }

        public string ToText()
        {
            List<string> parts = new List<string>
            {
                "item=" + B(ItemId),
                "name=" + B(ItemName),
                "pick=" + B(PickedKey),
                "way=" + (Way ?? WayPath),
                "side=" + Side.ToString(Inv),
                "off=" + N(OffsetMm),
                "tap=" + (Tapered ? "1" : "0"),
                "whole=" + (Whole ? "1" : "0"),
                "buttall=" + (ButtAll ? "1" : "0"),
                "lvl=" + Level
            };
            if (!string.IsNullOrEmpty(PickedVid)) parts.Add("pvid=" + B(PickedVid));
            if (!string.IsNullOrEmpty(Shape)) parts.Add("shape=" + Shape);
            if (Upstand.Count > 0)
                parts.Add("up=" + string.Join(",", Upstand.Select(s => N(s.FromMm) + ":" + N(s.Mm)).ToArray()));
            if (Butts.Count > 0)
                parts.Add("butt=" + string.Join(",", Butts.OrderBy(x => x).Select(x => x.ToString(Inv)).ToArray()));
            if (Swapped.Count > 0)
                parts.Add("swap=" + string.Join(",", Swapped.OrderBy(x => x).Select(x => x.ToString(Inv)).ToArray()));
            // The fence values are written only when they have some text form. An empty fence is
            // not stored.
            if (Fence != null && Fence.ToText().Length > 0) parts.Add("fv=" + Fence.ToRecord());
            if (Meets.Count > 0) parts.Add("meet=" + B(SiteMeet.Text(Meets)));
            if (Hand.Count > 0)
                parts.Add("hand=" + string.Join(",", Hand.Select(h => N(h.Chainage) + ":" + B(h.VariantKey)).ToArray()));
            if (Tally.Count > 0)
                parts.Add("tally=" + string.Join(",", Tally.Select(t => B(t.VariantKey) + ":" + B(t.Code) + ":"
                    + t.Whole.ToString(Inv) + ":" + t.Cut.ToString(Inv) + ":" + N(t.LengthMm)).ToArray()));
            return string.Join(";", parts.ToArray());
        }

        public static KerbRule Parse(string text)
        {
            Dictionary<string, string> words = RunKinds.Words(text);
            KerbRule rule = new KerbRule();
            string value;
            if (words.TryGetValue("item", out value)) rule.ItemId = U(value);
            if (words.TryGetValue("name", out value)) rule.ItemName = U(value);
            if (words.TryGetValue("pick", out value)) rule.PickedKey = U(value);
            if (words.TryGetValue("pvid", out value)) rule.PickedVid = U(value);
            // An empty way keeps the "path" default.
            if (words.TryGetValue("way", out value) && value.Length > 0) rule.Way = value;
            if (words.TryGetValue("lvl", out value)) rule.Level = value;
            int side;
            if (words.TryGetValue("side", out value) && int.TryParse(value, NumberStyles.Integer, Inv, out side))
                rule.Side = side >= 0 ? 1 : -1;
            // Only "in" and "out" are accepted. Any other shape stays blank.
            if (words.TryGetValue("shape", out value) && (value == "in" || value == "out")) rule.Shape = value;
            rule.OffsetMm = RunKinds.Num(words, "off", 0d);
            rule.Tapered = words.TryGetValue("tap", out value) && value == "1";
            rule.Whole = words.TryGetValue("whole", out value) && value == "1";
            rule.ButtAll = words.TryGetValue("buttall", out value) && value == "1";

            if (words.TryGetValue("up", out value))
            {
                foreach (string item in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] pair = item.Split(':');
                    double from, mm;
                    // A malformed stretch is skipped on its own, while the rest of the list still
                    // loads.
                    if (pair.Length == 2
                        && double.TryParse(pair[0], NumberStyles.Float, Inv, out from)
                        && double.TryParse(pair[1], NumberStyles.Float, Inv, out mm))
                        rule.Upstand.Add(new UpstandStretch(from, mm));
                }
            }

            Func<string, HashSet<int>> readSet = key =>
            {
                HashSet<int> set = new HashSet<int>();
                string list;
                if (words.TryGetValue(key, out list))
                {
                    foreach (string item in list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int v;
                        if (int.TryParse(item, NumberStyles.Integer, Inv, out v)) set.Add(v);
                    }
                }
                return set;
            };
            rule.Butts = readSet("butt");
            rule.Swapped = readSet("swap");

            if (words.TryGetValue("fv", out value)) rule.Fence = FenceRunVals.FromRecord(value);
            if (words.TryGetValue("meet", out value)) rule.Meets = SiteMeet.Parse(U(value));

            if (words.TryGetValue("hand", out value))
            {
                foreach (string item in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] pair = item.Split(':');
                    double chainage;
                    if (pair.Length == 2 && double.TryParse(pair[0], NumberStyles.Float, Inv, out chainage))
                        rule.Hand.Add(new KerbHandPiece { Chainage = chainage, VariantKey = U(pair[1]) });
                }
            }

            if (words.TryGetValue("tally", out value))
            {
                foreach (string item in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] cells = item.Split(':');
                    int whole, cut;
                    double length;
                    // Only the five cells written by ToText are read back. Variant id, item id,
                    // area and cut detail are not stored, so they come back blank or zero.
                    if (cells.Length == 5
                        && int.TryParse(cells[2], NumberStyles.Integer, Inv, out whole)
                        && int.TryParse(cells[3], NumberStyles.Integer, Inv, out cut)
                        && double.TryParse(cells[4], NumberStyles.Float, Inv, out length))
                        rule.Tally.Add(new KerbTally { VariantKey = U(cells[0]), Code = U(cells[1]), Whole = whole, Cut = cut, LengthMm = length });
                }
            }
            return rule;
        }
    }

    /// <summary>One build-up layer below the kerb: a name and its thickness.</summary>
    public sealed class KerbSectionLayer
    {
        public string Name = "";
        public double ThicknessMm;
    }

    /// <summary>The section's shape: closed polygons (the kerb body, then each layer),
    /// open strokes (the road line, the footway line) and the words, in millimetres.</summary>
    public sealed class SectionDrawn
    {
        public double Width;
        public double Depth;
        public List<List<LayPt>> Closed = new List<List<LayPt>>();
        public List<List<LayPt>> Open = new List<List<LayPt>>();
        public List<KeyValuePair<LayPt, string>> Words = new List<KeyValuePair<LayPt, string>>();
    }

    /// <summary>One kerb's cross-section: the block with its profile, the build-up
    /// layers below it, the road and footway lines and the labels.</summary>
    public static class KerbSection
    {
        public const double Scale = 10d;
        public const double BatterMm = 25d;
        public const double HaunchMm = 150d;
        public const double SurfaceMm = 600d;
        public const double TextMm = 25d;

        public static SectionDrawn Of(KerbSpec s, string code, IList<KerbSectionLayer> buildUp)
        {
            SectionDrawn drawn = new SectionDrawn();
            if (s == null) return drawn;

            // The block: road edge at x = 0, its top at the upstand, the front face cut
            // to the profile and the back face full height.
            double w = s.W.Value;
            double h = s.H.Value;
            // A negative upstand is clamped to zero. The road line sits at y = 0, so z can go
            // below it by the full block height.
            double top = System.Math.Max(0d, s.Upstand.Value);
            double z = top - h;
            List<LayPt> face = KerbProfile.FaceTop(s.Profile, w, h, top);
            // The word is shown only when the profile actually fitted the block. A fallback square
            // corner gets none.
            string profileWord = face.Count > 1 ? KerbProfile.SectionWord(s.Profile) : "";
            List<LayPt> body = new List<LayPt> { new LayPt(0d, z), new LayPt(w, z), new LayPt(w, top) };
            // The face points run from the road edge toward the back. They are added in reverse so
            // the polygon goes from the back top round to the front face and closes at (0, z).
            for (int i = face.Count - 1; i >= 0; i--) body.Add(face[i]);
            drawn.Closed.Add(body);

            // The build-up below the block: the first layer as bed and haunch, the rest
            // as plain rectangles, each labelled with its thickness.
            List<KerbSectionLayer> layers = (buildUp ?? new List<KerbSectionLayer>()).Where(l => l != null && l.ThicknessMm > 0d).ToList();
            double yTop = z;
            // The layers reach 150 mm behind the road edge and 150 mm past the back face.
            double backEdge = -150d;
            double frontEdge = w + HaunchMm;
            if (layers.Count > 0)
            {
                KerbSectionLayer first = layers[0];
                double firstTop = yTop - first.ThicknessMm;
                drawn.Closed.Add(new List<LayPt>
                {
                    new LayPt(backEdge, firstTop), new LayPt(frontEdge, firstTop), new LayPt(frontEdge, yTop),
                    new LayPt(w, yTop + h * 0.5d), new LayPt(w, yTop), new LayPt(backEdge, yTop)
                });
                drawn.Words.Add(new KeyValuePair<LayPt, string>(new LayPt(frontEdge + 60d, (firstTop + yTop) / 2d),
                    first.Name + " " + Mm(first.ThicknessMm) + ", bed and haunch"));
                yTop = firstTop;
                foreach (KerbSectionLayer layer in layers.Skip(1))
                {
                    double layTop = yTop - layer.ThicknessMm;
                    drawn.Closed.Add(new List<LayPt>
                    {
                        new LayPt(backEdge, layTop), new LayPt(frontEdge, layTop), new LayPt(frontEdge, yTop), new LayPt(backEdge, yTop)
                    });
                    drawn.Words.Add(new KeyValuePair<LayPt, string>(new LayPt(frontEdge + 60d, (layTop + yTop) / 2d), layer.Name + " " + Mm(layer.ThicknessMm)));
                    yTop = layTop;
                }
            }
            else
            {
                drawn.Words.Add(new KeyValuePair<LayPt, string>(new LayPt(frontEdge + 60d, z - 40d),
                    "no build-up on the variant: its bed and haunch are drawn once it has one"));
            }

            // The road line in front of the block, the footway line behind its top, and
            // the labels.
            drawn.Open.Add(new List<LayPt> { new LayPt(-SurfaceMm, 0d), new LayPt(0d, 0d) });
            drawn.Open.Add(new List<LayPt> { new LayPt(w, top), new LayPt(w + SurfaceMm, top) });
            drawn.Words.Add(new KeyValuePair<LayPt, string>(new LayPt(-SurfaceMm, -60d), "road"));
            drawn.Words.Add(new KeyValuePair<LayPt, string>(new LayPt(w + 60d, top + 60d), "footway · upstand " + Mm(top)));
            drawn.Words.Add(new KeyValuePair<LayPt, string>(new LayPt(-SurfaceMm, top + 75d),
                (string.IsNullOrEmpty(code) ? HardKind.RunTitle(s.Application) : code) + " · "
                + Mm(w) + " × " + Mm(h) + (profileWord.Length > 0 ? " " + profileWord : "") + " · 1:" + Scale.ToString("0", System.Globalization.CultureInfo.InvariantCulture)));

            // The width spans from the road edge to the end of the footway line, but the road line
            // and label start at -600, so they lie outside it. Depth runs from the upstand down to
            // the base of the last layer.
            drawn.Width = frontEdge + SurfaceMm;
            drawn.Depth = top - yTop;
            return drawn;
        }

        private static string Mm(double v)
        {
            // The value is rounded to whole millimetres. Sample: 127.5 shows as "128 mm", because
            // Math.Round rounds halves to the even neighbour.
            return System.Math.Round(v).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " mm";
        }
    }
}
