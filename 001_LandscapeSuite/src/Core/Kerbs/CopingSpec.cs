/*
 * Keeps the coping vocabulary tables and turns a kerb's stored variant values into a CopingSpec.
 * CopingVals holds parallel token and display-word arrays plus the lookups Pick, Word and
 * FixingOf. CopingSpec.Of reads each field through these lookups, so a blank or unknown value
 * lands on its default, and it records which fields were given. It also fills the overhang and
 * groove sizes with a source tag. The spec's derived properties (fall, drips, groove position, top
 * height) then feed the section drawing and the wording.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Kerbs
{
    // The coping VARIANT VOCABULARY — minimalist key cells write the bare words,
    // the full ledger writes vocab=words, both read ONE table here.
    public static class CopingVals
    {
        // fields on the kerb
        public const string Weather  = "cop_weather";   // flat | once | twice
        public const string Overhang = "cop_overhang";  // how far past the wall face, mm
        public const string Drip     = "cop_drip";      // both | one | none
        public const string Fixing   = "cop_fixing";
        public const string LedWhere = "groove_where";  // none | under | top
        public const string LedW = "groove_w", LedD = "groove_d";

        // VOCABULARY — internal tokens and their display words
        public static readonly string[] Weathers = { "flat", "once", "twice" };
        /// <summary>
        /// Each words array lines up index for index with its token array, and Word relies on that
        /// pairing, so a new token needs its word at the same index.
        /// </summary>
        public static readonly string[] WeatherWords = { "Flat", "Once", "Twice" };
        public const string Flat = "flat", Once = "once", Twice = "twice";
        public static readonly string[] Drips = { "both", "one", "none" };
        public static readonly string[] DripWords = { "Both Sides", "One Side", "None" };
        public const string Both = "both", OneSide = "one", None = "none";
        public static readonly string[] Leds   = { "none", "under", "top" };
        public static readonly string[] LedWords = { "None", "Under the Overhang", "In the Top" };
        public const string LedNone = "none", LedUnder = "under", LedTop = "top";

        public static readonly string[] Fixings     = { "mortar", "dowel", "cramp", "adhesive" };
        public static readonly string[] FixingWords = { "Mortar Bed", "Dowelled", "Cramped", "Adhesive Bed" };

        // THE SHAPE PICKER's vocabulary
        public static readonly string[] Pieces = { "straight", "corner", "stopend", "radius" };
        /// <summary>
        /// The piece is canonicalised through KerbVals.PieceParse: radius reads Radius, corner and
        /// stopend take KerbVals' own words, and anything else reads Straight.
        /// </summary>
        public static string PieceWord(string piece)
        {
            string canon = KerbVals.PieceParse(piece);
            return canon == "radius" ? "Radius" : (canon == "corner" || canon == "stopend") ? KerbVals.PieceWord(canon) : "Straight";
        }
        /// <summary>
        /// Any canonical piece outside the four shape tokens is treated as straight.
        /// </summary>
        public static string PieceOf(string stored) { string canon = KerbVals.PieceParse(stored); return Array.IndexOf(Pieces, canon) >= 0 ? canon : "straight"; }
        public const double StartWidth = 300, StartThickness = 75, StartLength = 600, StartJoint = 10;
        public const double StartOverhang = 25;
        public const double DripIn    = 10;
        public const double DripW     = 8, DripD = 6;
        /// <summary>
        /// An overhang below DripNeeds leaves no room for any drip. Below LedKeepsBothFrom, an
        /// under groove displaces the front drip.
        /// </summary>
        public const double DripNeeds = 22;
        public const double LedKeepsBothFrom = 45;
        public const double FallMax = 15;
        public const double BedMm   = 10;

        public static string FixingOf(string stored)
        {
            // The value is trimmed and lowercased and a trailing _dpc is dropped, so "Mortar_DPC"
            // reads mortar. An unrecognised word returns null so the caller picks its own default.
            string t = (stored ?? "").Trim().ToLowerInvariant();
            if (t.EndsWith("_dpc", StringComparison.Ordinal)) t = t.Substring(0, t.Length - 4);
            return Array.IndexOf(Fixings, t) < 0 ? null : t;
        }

        public static string Word(string[] all, string[] words, string v)
        {
            // An unknown value gives an empty string rather than a fallback word.
            int i = Array.IndexOf(all, v); return i >= 0 ? words[i] : "";
        }
        public static string Pick(string[] all, string stored, string start)
        {
            // Matching ignores case and surrounding spaces, so " Twice " reads twice.
            string v = (stored ?? "").Trim().ToLowerInvariant();
            foreach (string k in all) if (k == v) return k;
            return start;     // unknown ⇒ the start rung
        }
        /// <summary>
        /// Any value other than flat or twice, unknown ones included, reads Once Weathered.
        /// </summary>
        public static string WeatherWord(string w)
            => w == Flat ? "Flat Top" : (w == Twice ? "Twice Weathered" : "Once Weathered");
    }

    // the ANSWER, composed from the pickers and the kerb's own width/thickness
    public sealed class CopingSpec
    {
        /// <summary>
        /// These defaults match the start rungs Of passes to Pick. The Own flags stay false until
        /// Of finds a non-blank value for their field.
        /// </summary>
        public string Weather = CopingVals.Once, Drip = CopingVals.Both, Fixing = "mortar", Led = CopingVals.LedNone;
        public KerbSpec Kerb;
        public bool WeatherOwn, DripOwn, FixingOwn, LedOwn;
        /// <summary>
        /// Width and thickness are read live from the kerb's W and H, so Kerb must be set before
        /// any derived property is read.
        /// </summary>
        public double W { get { return Kerb.W.Value; } }
        public double T { get { return Kerb.H.Value; } }
        public string Piece { get { return CopingVals.PieceOf(Kerb.Piece); } }
        /// <summary>
        /// The fall is 40% of the thickness, capped at 15: a 75 mm coping falls 15 and a 25 mm one
        /// falls 10. A flat top has no fall.
        /// </summary>
        public double Fall  { get { return Weather == CopingVals.Flat ? 0 : Math.Min(CopingVals.FallMax, T * 0.4); } }
        // the wall face between the overhangs: width − 2 × overhang, in mm
        public double FitsWall { get { return Math.Max(0, W - 2 * Overhang.Value); } }
        /// <summary>
        /// An under groove with an overhang below 45 sits where the front drip would, so the front
        /// drip is dropped. This holds at the default overhang of 25.
        /// </summary>
        public bool LedTakesFrontDrip { get { return Led == CopingVals.LedUnder && Overhang.Value < CopingVals.LedKeepsBothFrom; } }
        public bool DripRoom  { get { return Overhang.Value >= CopingVals.DripNeeds; } }
        public bool BackDrip  { get { return DripRoom && Drip == CopingVals.Both; } }
        /// <summary>
        /// Drip "one" keeps only the front drip, "both" keeps both and "none" keeps neither. No
        /// drip is drawn at all when the overhang is under 22.
        /// </summary>
        public bool FrontDrip { get { return DripRoom && Drip != CopingVals.None && !LedTakesFrontDrip; } }
        public KerbNum Overhang, LedW, LedD;
        public bool WallDpc;
        public bool HasDpc { get { return WallDpc; } }

        public static CopingSpec Of(KerbSpec k, System.Collections.Generic.IDictionary<string, string> vals, double profileW = 20, double profileD = 15)
        {
            // A null kerb is replaced by a default coping KerbSpec so W and T have a source.
            CopingSpec c = new CopingSpec { Kerb = k ?? KerbSpec.Of("|Coping", null) };
            // THE PICKERS' STANDING RULE: unknown ⇒ the start rung
            Func<string, string> G = f => vals != null && vals.TryGetValue(f, out string v1) && !string.IsNullOrWhiteSpace(v1)
                ? v1 : null;
            // G yields null for a missing map, a missing key or a blank value. The Own flag
            // records only that a value was given, even when Pick then falls back to the default.
            string weather = G(CopingVals.Weather); c.WeatherOwn = weather != null; c.Weather = CopingVals.Pick(CopingVals.Weathers, weather, CopingVals.Once);
            string drip    = G(CopingVals.Drip);    c.DripOwn    = drip    != null; c.Drip    = CopingVals.Pick(CopingVals.Drips, drip, CopingVals.Both);
            string fixing  = G(CopingVals.Fixing);  c.FixingOwn  = fixing  != null; c.Fixing  = CopingVals.FixingOf(fixing) ?? CopingVals.Fixings[0];
            string led     = G(CopingVals.LedWhere); c.Led = CopingVals.Pick(CopingVals.Leds, led, CopingVals.LedNone);
            // LedOwn also needs the picked position to be other than none, so an explicit none
            // counts as not given.
            c.LedOwn = led != null && c.Led != CopingVals.LedNone;
            // overhang: own rung or the 25 default
            double ov = KerbVals.Num(vals, CopingVals.Overhang);
            // Any overhang of 0 or more from the map is kept, tagged variant. Otherwise the 25 mm
            // start value is used, tagged start.
            c.Overhang = ov >= 0 ? new KerbNum(ov, "variant") : new KerbNum(CopingVals.StartOverhang, "start");
            double gw = KerbVals.Num(vals, CopingVals.LedW), gd = KerbVals.Num(vals, CopingVals.LedD);
            // Groove sizes must be positive to count as the variant's own. Otherwise the profile
            // arguments apply, and those fall back to 20 × 15 when not positive.
            c.LedW = gw > 0 ? new KerbNum(gw, "variant") : new KerbNum(profileW > 0 ? profileW : 20, "profile");
            c.LedD = gd > 0 ? new KerbNum(gd, "variant") : new KerbNum(profileD > 0 ? profileD : 15, "profile");
            return c;
        }

        // the height of the top at x from the close end
        public double TopAt(double x)
        {
            if (Weather == CopingVals.Flat) return T;
            if (Weather == CopingVals.Twice)
            {
                double mid = W / 2;
                // A twice-weathered top peaks at T in the middle and falls by Fall to each edge: W
                // 300, T 75 and Fall 15 give 60 at x 0 and 300, and 75 at x 150.
                return T - Fall * Math.Abs(x - mid) / Math.Max(1e-9, mid);
            }
            // A once-weathered top slopes from T at x 0 down to T − Fall at the far edge. The 1e-9
            // floor keeps a zero width from dividing by zero.
            return T - Fall * x / Math.Max(1e-9, W);
        }

        /// <summary>
        /// This is the under groove's start, 2 mm inside the front overhang when it has displaced
        /// the drip and 4 mm otherwise. W 300 with a 25 overhang gives 277.
        /// </summary>
        public double UnderGrooveAt { get { return W - Overhang.Value + (LedTakesFrontDrip ? 2 : 4); } }

        public string Words()
        {
            // With drip "both" but the groove taking the front drip, only the back drip remains,
            // so the words read "a drip at the back".
            string dr = !DripRoom || Drip == CopingVals.None ? "no drips"
                : BackDrip && FrontDrip ? "drips both sides"
                : FrontDrip ? "a drip at the front" : BackDrip ? "a drip at the back" : "no drips";
            // weather by its picture, drips by their own measured room
            return MadeUnits.Set(W, T) + " · " + CopingVals.WeatherWord(Weather).ToLowerInvariant() + " · " + dr;
        }

        /// <summary>
        /// For example, W 300 with a 25 overhang reads the 250 wall width followed by the 300 − 2 ×
        /// 25 working.
        /// </summary>
        public string FitsWords()
            => MadeUnits.Box(FitsWall) + " (" + MadeUnits.Box(W) + " − 2 × " + MadeUnits.Box(Overhang.Value) + ")";
    }
}
