/*
 * Holds the styles a plan can be drawn in and the page settings chosen with them. PresRecord
 * carries a hand's inks, tone knobs, symbol choices and line weights. Its tone methods work a
 * source colour through the knobs with PresPalette, and its JSON pair writes and reads it under a
 * prefixed settings key, which All, Find, Save, Delete and FreeOfficeKey build on. Shipped hands
 * are built afresh on every call and have Office false; project hands are read back from settings
 * with Office set, and only those can be saved or dropped. PresSettings reads, range-checks and
 * writes the project's hand key, month, hour, shadow depth, guides and age.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Presentation
{
    /// <summary>
    /// A hand — one way a plan can be laid out. A shipped one is read only, the project's own
    /// own their key, and the rule is copy, name, edit the copy. A hand styles what is drawn:
    /// eight inks, a few tone knobs, and the choice of symbols and line weights.
    /// </summary>
    public sealed class PresRecord
    {
        /// <summary>
        /// Key is what every lookup matches, ignoring case, and for a project hand it also forms
        /// the settings key. Name is what PresSettings.Line prints, and Parse falls back to Key
        /// when it is absent. From travels through ToJson and Parse, and no method here interprets
        /// it.
        /// </summary>
        public string Key = "", Name = "", From = "";
        /// <summary>
        /// Only ToJson and Parse touch this, and Parse restores "vector" when the file has none.
        /// </summary>
        public string Plots = "vector";                       // or "vector + soft"

        // the eight inks, and the knobs the tones are worked with
        public string Paper = "#faf8f2", Ground = "#ebe7db", Bed = "#d9c8a4", Shadow = "#5a5446",
                      Line = "#6e6658", Text = "#3a3630", Accent = "#c98a3c", Night = "#1d2230";
        /// <summary>
        /// These defaults and the inks above equal the pencil hand's. SetKnob clamps each knob, but
        /// direct field writes, such as those in Shipped, bypass the clamp.
        /// </summary>
        public double MixToPaper = .22;       // how much of paper a leaf is laid in with
        public double Desaturate = .3;        // pull the saturation down a little
        public double ToneK = 1.05;           // contrast
        public double BloomMix = .5;
        public double EdgeK = .7;

        // the plants themselves — what the engine draws
        public string Outline = "drawn";      // drawn | circle | amoeba
        public string Fill    = "flat";       // flat | loose | wash
        public bool   Splotch = false;
        public bool   Half    = true;
        public string Edge    = "thin";       // thin | thick | none
        public bool   Scallop = true;
        public string Centre  = "plus";       // plus | dot | none
        public string Inside  = "branches";   // branches | lobes | scribble | spokes | none
        public string Small   = "circles";    // circles | symbols | crosses | none
        public string ShadowKind = "soft";    // soft | hard | dots | hatched | none
        public string Labels  = "bubbles";    // bubbles | names | codes | leaders | none
        public string BedTone = "wash";       // none | wash | stroke | soft
        public string LawnTex = "none";       // none | dots | hatched | tufts

        public string LineQuality = "graphite";   // pen | graphite | digital

        // wobble, and the edge / symbol line weights
        public double Wobble = .02;
        /// <summary>
        /// The weights go into the JSON "lw" object as edge, centre and branch. Unlike Wobble, none
        /// of them feeds GeometrySignature.
        /// </summary>
        public double LwEdge = .18, LwCentre = .18, LwBranch = .13;

        /// <summary>An ink, by its key.</summary>
        public string Ink(string key)
        {
            // Keys must equal the lower-case names in InkKeys exactly. Any other key, including a
            // differently cased one, falls through to null.
            switch (key)
            {
                case "paper": return Paper; case "ground": return Ground; case "bed": return Bed;
                case "shadow": return Shadow; case "line": return Line; case "text": return Text;
                case "accent": return Accent; case "night": return Night;
            }
            return null;
        }

        public void SetInk(string key, string hex)
        {
            // Only a seven-character string starting with '#' is taken. A short form such as
            // "#abc", or a value without '#', is dropped and the old ink stays.
            if (string.IsNullOrEmpty(hex) || !hex.StartsWith("#") || hex.Length != 7) return;
            // Stored lower case, so "#FAF8F2" is kept as "#faf8f2".
            hex = hex.ToLowerInvariant();
            // An unknown key passes the checks and changes nothing, which is how Parse skips stray
            // entries in the ink object.
            switch (key)
            {
                case "paper": Paper = hex; break; case "ground": Ground = hex; break;
                case "bed": Bed = hex; break; case "shadow": Shadow = hex; break;
                case "line": Line = hex; break; case "text": Text = hex; break;
                case "accent": Accent = hex; break; case "night": Night = hex; break;
            }
        }

        /// <summary>A knob, by its key. Unknown keys read as zero.</summary>
        public double Knob(string key)
        {
            // Keys match KnobKeys exactly. The zero an unknown key returns cannot be told apart
            // from a knob that really is zero, such as the bold hand's MixToPaper.
            switch (key)
            {
                case "mixToPaper": return MixToPaper; case "desaturate": return Desaturate;
                case "toneK": return ToneK; case "bloomMix": return BloomMix; case "edgeK": return EdgeK;
            }
            return 0;
        }

        public void SetKnob(string key, double v)
        {
            // Each knob has its own range: mixToPaper, desaturate and bloomMix take 0..1, toneK
            // takes 0.7..1.4 and edgeK takes 0.3..1. So SetKnob("toneK", 2) stores 1.4,
            // SetKnob("edgeK", 0) stores 0.3, and unknown keys change nothing.
            switch (key)
            {
                case "mixToPaper": MixToPaper = Clamp(v, 0, 1); break;
                case "desaturate": Desaturate = Clamp(v, 0, 1); break;
                case "toneK":      ToneK = Clamp(v, .7, 1.4); break;
                case "bloomMix":   BloomMix = Clamp(v, 0, 1); break;
                case "edgeK":      EdgeK = Clamp(v, .3, 1); break;
            }
        }

        /// <summary>
        /// Below lo gives lo and above hi gives hi. NaN fails both comparisons and comes back
        /// unchanged.
        /// </summary>
        static double Clamp(double v, double lo, double hi) { return v < lo ? lo : v > hi ? hi : v; }

        /// <summary>The leaf colour a form should print in, worked through this hand's knobs:
        /// each form is laid further toward the paper by its own offset, and a negative offset
        /// shades it darker instead.</summary>
        public string LeafTone(string hex, string form)
        {
            // Unknown forms, and null (read as the empty string), keep an offset of zero, so they
            // are mixed by the hand's MixToPaper alone.
            double more = 0;
            switch (form ?? "")
            {
                case "columnar": more = -.125; break;   case "palm": more = .03; break;
                case "rosette": more = .06; break;      case "clump": more = .15; break;
                case "shrub":  more = .12; break;       case "hedge": more = .1; break;
                case "climber": more = .06; break;      case "gc": more = .26; break;
                case "lawn": more = .4; break;
                case "floating": more = .06; break;
            }
            // The steps always run in the same order: desaturate, mix toward the paper, tone, then
            // shade only for a negative offset.
            var h = PresPalette.Desat(hex, Desaturate);
            // Math.Max keeps a negative offset out of the mix, and Math.Min caps the sum at 1. The
            // pencil hand's lawn mixes .22 + .4 = .62, while the ink hand's 1.0 plus any offset
            // stays at 1.
            h = PresPalette.Mix(h, Paper, Math.Min(1, MixToPaper + Math.Max(0, more)));
            h = PresPalette.Tone(h, ToneK);
            // Only columnar is negative. It passes 1 + (-.125) = .875 to Shade, and because Tone
            // has already run, the shade works on the toned colour.
            if (more < 0) h = PresPalette.Shade(h, 1 + more);
            return h;
        }

        /// <summary>A bloom tone — desaturated less than the plant, and laid toward the paper
        /// half as far.</summary>
        public string BloomTone(string hex)
        {
            // With the pencil hand this desaturates by .3 × .6 = .18 and mixes .22 × .5 = .11
            // toward the paper. No Tone step runs here, so ToneK does not reach blooms.
            return PresPalette.Mix(PresPalette.Desat(hex, Desaturate * .6), Paper, MixToPaper * .5);
        }

        /// <summary>A paving tone — mixed well toward the paper.</summary>
        public string PaveTone(string hex)
        {
            // The mix is MixToPaper × .6 + .3, capped at .9. Pencil gives .432, bold (0) still
            // gives .3, and ink (1.0) lands on .9 exactly; the desaturation is half the knob, .15
            // for pencil.
            return PresPalette.Mix(PresPalette.Desat(hex, Desaturate * .5), Paper,
                Math.Min(.9, MixToPaper * .6 + .3));
        }

        // ---- the shipped hands -----------------------------------------------------------

        /// <summary>The shipped hands, read only.</summary>
        public static List<PresRecord> Shipped()
        {
            // New records are built on every call, so changing one cannot affect later results,
            // and Office stays false on each of them. Fields a hand leaves out keep the class
            // defaults, so Outline is "drawn" on every hand but sketch.
            return new List<PresRecord>
            {
                new PresRecord { Key = "pencil", Name = "Pencil",
                    Plots = "vector", Paper = "#faf8f2", Ground = "#ebe7db", Bed = "#d9c8a4",
                    Shadow = "#5a5446", Line = "#6e6658", Text = "#3a3630", Accent = "#c98a3c",
                    Night = "#1d2230", MixToPaper = .22, Desaturate = .3, ToneK = 1.05,
                    BloomMix = .5, EdgeK = .7, Fill = "flat", Splotch = false, Half = true,
                    Edge = "thin", Scallop = true, Centre = "plus", Inside = "branches",
                    Small = "circles", BedTone = "wash", LawnTex = "none", ShadowKind = "soft", Labels = "bubbles",
                    LineQuality = "graphite", Wobble = .02, LwEdge = .18, LwCentre = .18, LwBranch = .13 },
                new PresRecord { Key = "ink", Name = "Ink",
                    Plots = "vector", Paper = "#f4efe3", Ground = "#f4efe3", Bed = "#f4efe3",
                    Shadow = "#2a2620", Line = "#2a2620", Text = "#2a2620", Accent = "#2a2620",
                    Night = "#14161c", MixToPaper = 1.0, Desaturate = 1.0, ToneK = 1.0,
                    BloomMix = 0, EdgeK = 1, Fill = "none", Splotch = false, Half = false,
                    Edge = "thin", Scallop = false, Centre = "dot", Inside = "scribble",
                    Small = "symbols", BedTone = "none", LawnTex = "dots", ShadowKind = "hatched", Labels = "codes",
                    LineQuality = "pen", Wobble = .03, LwEdge = .25, LwCentre = .18, LwBranch = .18 },
                new PresRecord { Key = "bold", Name = "Bold",
                    Plots = "vector", Paper = "#ffffff", Ground = "#e8e4d9", Bed = "#b48a5a",
                    Shadow = "#2c2c30", Line = "#1a1a1a", Text = "#1a1a1a", Accent = "#e0632f",
                    Night = "#0b1020", MixToPaper = 0, Desaturate = 0, ToneK = 1.1,
                    BloomMix = .6, EdgeK = .5, Fill = "flat", Splotch = true, Half = true,
                    Edge = "thick", Scallop = false, Centre = "none", Inside = "branches",
                    Small = "circles", BedTone = "wash", LawnTex = "none", ShadowKind = "hard",
                    Labels = "names", LineQuality = "digital", Wobble = .015,
                    LwEdge = .5, LwCentre = 0, LwBranch = .18 },
                new PresRecord { Key = "water", Name = "Watercolour",
                    Plots = "vector + soft", Paper = "#f7f4ec", Ground = "#e8e3d5", Bed = "#e0d2b6",
                    Shadow = "#3f4666", Line = "#5b564c", Text = "#3a3630", Accent = "#b98543",
                    Night = "#1a2440", MixToPaper = .2, Desaturate = .1, ToneK = 1,
                    BloomMix = .5, EdgeK = .6, Fill = "wash", Splotch = true, Half = true,
                    Edge = "thin", Scallop = true, Centre = "none", Inside = "none",
                    Small = "circles", BedTone = "soft", LawnTex = "none", ShadowKind = "soft",
                    Labels = "leaders", LineQuality = "graphite",
                    Wobble = .045, LwEdge = .13, LwCentre = .13, LwBranch = .13 },
                new PresRecord { Key = "native", Name = "Native",
                    Plots = "vector", Paper = "#f2efe6", Ground = "#e2dfd2", Bed = "#e2dfd2",
                    Shadow = "#5a5a52", Line = "#3f4a3a", Text = "#3a3630", Accent = "#a3743c",
                    Night = "#20242c", MixToPaper = .2, Desaturate = .45, ToneK = 1,
                    BloomMix = .3, EdgeK = .75, Fill = "flat", Splotch = false, Half = false,
                    Edge = "none", Scallop = true, Centre = "dot", Inside = "lobes",
                    Small = "symbols", BedTone = "none", LawnTex = "tufts", ShadowKind = "none",
                    Labels = "codes", LineQuality = "pen",
                    Wobble = .03, LwEdge = .13, LwCentre = .18, LwBranch = .13 },
                new PresRecord { Key = "foliage", Name = "Foliage",
                    Plots = "vector", Paper = "#ffffff", Ground = "#e2ded3", Bed = "#c2a67a",
                    Shadow = "#3b3f4a", Line = "#3a3a38", Text = "#2a2a28", Accent = "#d9a13a",
                    Night = "#0f1a2e", MixToPaper = 0, Desaturate = 0, ToneK = 1,
                    BloomMix = .5, EdgeK = .7, Fill = "wash", Splotch = true, Half = true,
                    Edge = "none", Scallop = false, Centre = "none", Inside = "lobes",
                    Small = "circles", BedTone = "wash", LawnTex = "none", ShadowKind = "soft",
                    Labels = "leaders", LineQuality = "digital",
                    Wobble = 0, LwEdge = 0, LwCentre = 0, LwBranch = 0 },
                new PresRecord { Key = "sketch", Name = "Sketch",
                    Plots = "vector", Paper = "#fbfaf6", Ground = "#eef0e2", Bed = "#dfd2ae",
                    Shadow = "#4a4f5a", Line = "#1c1c1e", Text = "#1c1c1e", Accent = "#c98a3c",
                    Night = "#1d2230", MixToPaper = .1, Desaturate = 0, ToneK = 1.05,
                    BloomMix = .4, EdgeK = .3, Outline = "circle", Fill = "loose", Splotch = false, Half = true,
                    Edge = "thick", Scallop = false, Centre = "dot", Inside = "spokes",
                    Small = "symbols", BedTone = "soft", LawnTex = "tufts", ShadowKind = "soft",
                    Labels = "none", LineQuality = "pen",
                    Wobble = .045, LwEdge = .35, LwCentre = .5, LwBranch = .3 }
            };
        }

        /// <summary>What the record draws with, as one string, so two hands with different
        /// shapes do not match.</summary>
        public string GeometrySignature()
        {
            // Pencil gives "geo:f5|drawn|flat|0.02|1". Wobble is written with at most three
            // decimals in invariant culture, so .0451 and .045 yield the same signature.
            return "geo:" + FormsVersion + "|" + Outline + "|" + Fill + "|" + Wobble.ToString("0.###", CultureInfo.InvariantCulture) + "|" + (Scallop ? 1 : 0);
        }

        /// <summary>Which forms the drawing has. Bump when the code gains or loses one.</summary>
        public const string FormsVersion = "f5";

        /// <summary>
        /// Builds the whole shipped list on each call and matches ignoring case. Returns null when
        /// no shipped hand has the key, a null key included.
        /// </summary>
        public static PresRecord ShippedByKey(string key)
        {
            foreach (var h in Shipped())
                if (string.Equals(h.Key, key, StringComparison.OrdinalIgnoreCase)) return h;
            return null;
        }

        public PresRecord Clone()
        {
            // Values come back through SetInk and SetKnob. A knob field set out of range directly
            // is therefore clamped in the copy (ToneK 2 becomes 1.4), and an ink not in #rrggbb
            // form comes back as the class default.
            var c = Parse(ToJson());    // a round trip is a clone
            // Without this line, a clone of a project hand would have Office false, and its Save
            // would throw.
            c.Office = Office;          // ParseFields does not read it
            return c;
        }

        // ---- its key in the project file ----------------------------------------------

        public const string HandPrefix = "pj_pres_hand_";
        /// <summary>
        /// Project hand "proj1" lives under "pj_pres_hand_proj1". PresSettings.KeyHand lacks the
        /// trailing underscore, so it does not begin with this prefix.
        /// </summary>
        public static string HandKey(string key) { return HandPrefix + key; }

        /// <summary>Every hand: the shipped, then the project's own.</summary>
        public static List<PresRecord> All()
        {
            // Starting from a fresh shipped list means project hands always come after the seven
            // shipped ones.
            var all = Shipped();
            // The try blocks are nested. A failure while listing keys drops every project hand but
            // keeps the shipped ones; a failure on one hand drops only that hand.
            try
            {
                foreach (string setting in Db.SettingKeysWithPrefix(HandPrefix))
                {
                    // The key is the text after the prefix, trimmed. An empty key, or one equal to
                    // a shipped key ignoring case, is skipped, so a stored "Pencil" never shadows
                    // the shipped pencil.
                    string key = setting.Substring(HandPrefix.Length).Trim();
                    if (key.Length == 0 || ShippedByKey(key) != null) continue;
                    try
                    {
                        string json = Db.GetSetting(HandKey(key));
                        if (string.IsNullOrEmpty(json)) continue;
                        var r = Parse(json);
                        if (r == null || string.IsNullOrEmpty(r.Key)) continue;
                        r.Key = key;                // the file a hand was copied from cannot rename it
                        // Marking it as the project's is what lets Save and Delete act on it.
                        r.Office = true;
                        all.Add(r);
                    }
                    catch (Exception hx) { Fault.Note("PresRecord.All — the project's hand " + key + " was not read", hx); }
                }
            }
            catch (Exception ex) { Fault.Note("PresRecord.All — the project's hands were not read", ex); }
            return all;
        }

        /// <summary>
        /// Each call rebuilds the whole list through All, so every project hand is read from
        /// settings again. Matching ignores case, and null means no hand has the key.
        /// </summary>
        public static PresRecord Find(string key)
        {
            foreach (var h in All())
                if (string.Equals(h.Key, key, StringComparison.OrdinalIgnoreCase)) return h;
            return null;
        }

        /// <summary>Saves this hand into the project. A shipped one will not be written.</summary>
        public void Save()
        {
            // A record from Shipped, or straight from Parse, has Office false and throws here.
            if (!Office) throw new InvalidOperationException("a shipped hand is never rewritten — Save as the project's makes it yours");
            string json = ToJson();
            Db.SetSetting(HandKey(Key), json);
            // The value is read back and compared with what was written. Any mismatch, including a
            // null read, throws instead of passing quietly.
            if (Db.GetSetting(HandKey(Key)) != json)
                throw new InvalidOperationException("not saved — a hand is the project's, and no project is open");
        }

        public void Delete()
        {
            // Returns quietly for a shipped hand. An exception from the drop is noted, not thrown,
            // so unlike Save a failed delete gives the caller no exception.
            try { if (!Office) return; Db.DropSetting(HandKey(Key)); }      // a shipped one is not deleted
            catch (Exception ex) { Fault.Note("PresRecord.Delete — " + Key, ex); }
        }

        /// <summary>A key the project's hands do not own yet.</summary>
        public static string FreeOfficeKey()
        {
            // The set holds every key in use, shipped ones included, and ignores case, so "proj1"
            // is free only if no hand has it in any case.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in All()) taken.Add(h.Key);
            // Tries proj1 to proj999 in order and returns the first gap: with proj1 and proj3
            // taken it gives proj2. Past that it uses "proj" plus the first six hex digits of a
            // new Guid.
            for (int i = 1; i < 1000; i++) { string k = "proj" + i; if (!taken.Contains(k)) return k; }
            return "proj" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        // ---- JSON ----------------------------------------------------------------------

        public string ToJson()
        {
            // The JSON is built by hand in a fixed order: the plain strings, an "ink" object in
            // InkKeys order, a "k" object in KnobKeys order, the symbol strings, three flags,
            // wobble, then the "lw" weights.
            var sb = new StringBuilder();
            sb.Append("{\n");
            Json.Prop(sb, "key", Key, true); Json.Prop(sb, "name", Name, true); Json.Prop(sb, "from", From, true);
            Json.Prop(sb, "plots", Plots, true);
            sb.Append("\"ink\":{");
            for (int i = 0; i < InkKeys.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // Each value comes through Ink, so exactly the eight InkKeys are written.
                Json.Str(sb, InkKeys[i]); sb.Append(':'); Json.Str(sb, Ink(InkKeys[i]));
            }
            sb.Append("},\n");
            sb.Append("\"k\":{");
            for (int i = 0; i < KnobKeys.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // Invariant culture keeps the decimal point a dot, so .22 is written as 0.22
                // whatever the machine's locale.
                Json.Str(sb, KnobKeys[i]); sb.Append(':').Append(Knob(KnobKeys[i]).ToString(CultureInfo.InvariantCulture));
            }
            sb.Append("},\n");
            Json.Prop(sb, "outline", Outline, true); Json.Prop(sb, "fill", Fill, true);
            Json.Prop(sb, "edge", Edge, true); Json.Prop(sb, "inside", Inside, true);
            Json.Prop(sb, "centre", Centre, true); Json.Prop(sb, "small", Small, true);
            // Some JSON names differ from the fields: ShadowKind is "shadow", BedTone is "bed" and
            // LineQuality is "line". They do not clash with the inks of the same names, which sit
            // inside the ink object.
            Json.Prop(sb, "shadow", ShadowKind, true); Json.Prop(sb, "labels", Labels, true);
            Json.Prop(sb, "bed", BedTone, true); Json.Prop(sb, "lawnTex", LawnTex, true);
            Json.Prop(sb, "line", LineQuality, true);
            sb.Append("\"splotch\":").Append(Splotch ? "true" : "false")
              .Append(",\"half\":").Append(Half ? "true" : "false")
              .Append(",\"scallop\":").Append(Scallop ? "true" : "false").Append(",\n");
            // Wobble and the weights are written at full precision, unlike the three-decimal
            // wobble in GeometrySignature.
            sb.Append("\"wobble\":").Append(Wobble.ToString(CultureInfo.InvariantCulture))
              .Append(",\"lw\":{\"edge\":").Append(LwEdge.ToString(CultureInfo.InvariantCulture))
              .Append(",\"centre\":").Append(LwCentre.ToString(CultureInfo.InvariantCulture))
              .Append(",\"branch\":").Append(LwBranch.ToString(CultureInfo.InvariantCulture)).Append("}\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        public static PresRecord Parse(string json)
        {
            // Returns null only when the parsed root is not an object. Otherwise each field falls
            // back on its own, so missing entries keep the class defaults.
            var root = Json.Parse(json);
            if (root == null || root.Kind != Json.Kind.Obj) return null;
            var r = new PresRecord();
            // str yields null for a missing entry, so each ?? below keeps the value already in r.
            Func<string, string> str = k => { var n = root[k]; return n != null ? n.AsString : null; };
            // Name falls back to Key, so {"key":"x"} gives a hand named "x".
            r.Key = str("key") ?? ""; r.Name = str("name") ?? r.Key; r.From = str("from") ?? "";
            r.Plots = str("plots") ?? "vector";
            var ink = root["ink"];
            // Inks go through SetInk, so malformed colours and unknown ink keys leave the defaults
            // in place.
            if (ink != null && ink.Props != null)
                foreach (var kv in ink.Props) r.SetInk(kv.Key, kv.Value.AsString);
            var k2 = root["k"];
            if (k2 != null && k2.Props != null)
                foreach (var kv in k2.Props)
                {
                    double v;
                    // Knobs are parsed from the node's text and pass through SetKnob, so "toneK":
                    // 3 lands as 1.4 and a non-numeric value is skipped.
                    if (double.TryParse(kv.Value.Text ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        r.SetKnob(kv.Key, v);
                }
            r.Outline = str("outline") ?? r.Outline; r.Fill = str("fill") ?? r.Fill;
            r.Edge = str("edge") ?? r.Edge; r.Inside = str("inside") ?? r.Inside;
            r.Centre = str("centre") ?? r.Centre; r.Small = str("small") ?? r.Small;
            r.ShadowKind = str("shadow") ?? r.ShadowKind; r.Labels = str("labels") ?? r.Labels;
            r.BedTone = str("bed") ?? r.BedTone; r.LawnTex = str("lawnTex") ?? r.LawnTex;
            r.LineQuality = str("line") ?? r.LineQuality;
            // flg accepts only a JSON boolean. A string "true" or a number 1 leaves the default.
            Func<string, bool, bool> flg = (key, d) => { var n = root[key]; return (n != null && n.Kind == Json.Kind.Bool) ? n.Text == "true" : d; };
            r.Splotch = flg("splotch", r.Splotch); r.Half = flg("half", r.Half); r.Scallop = flg("scallop", r.Scallop);
            if (root["wobble"] != null)
            { double v; if (double.TryParse(root["wobble"].Text ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out v)) r.Wobble = v; }
            var lw = root["lw"];
            // Each weight is read on its own, so an lw object holding only edge leaves centre and
            // branch at their defaults.
            if (lw != null && lw.Props != null)
            {
                double v;
                if (lw["edge"] != null && double.TryParse(lw["edge"].Text ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out v)) r.LwEdge = v;
                if (lw["centre"] != null && double.TryParse(lw["centre"].Text ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out v)) r.LwCentre = v;
                if (lw["branch"] != null && double.TryParse(lw["branch"].Text ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out v)) r.LwBranch = v;
            }
            // Office is left false; All sets it for project hands, and Clone copies it across.
            return r;
        }

        /// <summary>Set on the project's own hands; a shipped hand is not one and is never
        /// written.</summary>
        public bool Office;

        /// <summary>The hands listed first.</summary>
        public static readonly string[] ShipFirst = { "pencil", "ink", "bold" };

        /// <summary>The ink and knob keys, in the order the file keeps them.</summary>
        public static readonly string[] InkKeys = { "paper", "ground", "bed", "shadow", "line", "text", "accent", "night" };
        /// <summary>
        /// Both arrays fix the order ToJson writes. Parse walks the objects by name, so it accepts
        /// any order.
        /// </summary>
        public static readonly string[] KnobKeys = { "mixToPaper", "desaturate", "toneK", "bloomMix", "edgeK" };
    }

    /// <summary>The page atmosphere — the hand, month, hour, shadow depth, guides and age the
    /// project keeps.</summary>
    public sealed class PresSettings
    {
        /// <summary>
        /// Read stores whatever text is under KeyHand, without checking it against the known hands.
        /// </summary>
        public string Hand = "";
        /// <summary>
        /// Each default stays when the stored value is missing or out of range: Read accepts month
        /// 1..12, shadow depth 0..1 and age 10..100.
        /// </summary>
        public int    Month = 5;
        public int    Hour = 5;                  // any hour 6..22, or 5 for North-West
        public double ShadowDepth = .22;
        public bool   Guides = true;
        public int    Age = 100;

        /// <summary>
        /// Hour 5 lies outside the 6..22 range, and both Read and HourWords test for it before any
        /// range.
        /// </summary>
        public const int NorthWest = 5;
        /// <summary>
        /// Indexed by Month - 1, so Month 5 reads "May".
        /// </summary>
        public static readonly string[] MonthNames = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

        public const string KeyHand = "pj_pres_hand", KeyMonth = "pj_pres_month",
            KeyHour = "pj_pres_hour", KeyShadow = "pj_pres_shadow", KeyGuides = "pj_pres_guides", KeyAge = "pj_pres_age";

        /// <summary>
        /// Each value replaces its default only when the stored text parses and lies in range, so a
        /// month "13" or hour "4" leaves 5 in place. An exception is noted, and whatever was read
        /// before it is kept.
        /// </summary>
        public static PresSettings Read()
        {
            var s = new PresSettings();
            try
            {
                s.Hand = Db.GetSetting(KeyHand) ?? "";
                int n;
                if (int.TryParse(Db.GetSetting(KeyMonth), out n) && n >= 1 && n <= 12) s.Month = n;
                // 5 passes as NorthWest; 0..4 and 23 and above are refused.
                if (int.TryParse(Db.GetSetting(KeyHour), out n)) { if (n == NorthWest || (n >= 6 && n <= 22)) s.Hour = n; }
                double d;
                // Parsed in invariant culture, matching the "0.##" text Save writes.
                if (double.TryParse(Db.GetSetting(KeyShadow), NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d >= 0 && d <= 1) s.ShadowDepth = d;
                if (int.TryParse(Db.GetSetting(KeyAge), out n) && n >= 10 && n <= 100) s.Age = n;
                string g = Db.GetSetting(KeyGuides);
                // Empty or missing leaves Guides true. Only "0" turns them off; any other
                // non-empty text turns them on.
                if (!string.IsNullOrEmpty(g)) s.Guides = g != "0";
            }
            catch (Exception ex) { Fault.Note("PresSettings.Read", ex); }
            return s;
        }

        /// <summary>
        /// Writes all six keys without Read's range checks. An out-of-range Month is stored and
        /// then ignored on the next Read. Shadow depth keeps two decimals, so .333 is written as
        /// "0.33".
        /// </summary>
        public void Save()
        {
            Db.SetSetting(KeyHand, Hand ?? "");
            Db.SetSetting(KeyMonth, Month.ToString(CultureInfo.InvariantCulture));
            Db.SetSetting(KeyHour, Hour.ToString(CultureInfo.InvariantCulture));
            Db.SetSetting(KeyShadow, ShadowDepth.ToString("0.##", CultureInfo.InvariantCulture));
            Db.SetSetting(KeyGuides, Guides ? "1" : "0");
            Db.SetSetting(KeyAge, Age.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Shadow and guides alone.</summary>
        public void SaveShadowAndGuides()
        {
            // Uses the same formats as Save and leaves the stored hand, month, hour and age as
            // they are.
            Db.SetSetting(KeyShadow, ShadowDepth.ToString("0.##", CultureInfo.InvariantCulture));
            Db.SetSetting(KeyGuides, Guides ? "1" : "0");
        }

        /// <summary>
        /// Every field is a value type or a string, so the shallow copy shares nothing that can
        /// change.
        /// </summary>
        public PresSettings Clone() { return (PresSettings)MemberwiseClone(); }

        /// <summary>The hour in words.</summary>
        public static string HourWords(int h)
        {
            // Checked first, since 5 would otherwise read as Morning. After it, any hour up to 10
            // is Morning, 11..13 Noon, 14..18 Afternoon, and 19 and up Night; 12 gives Noon.
            if (h == NorthWest) return "North-West";
            if (h <= 10) return "Morning";
            if (h <= 13) return "Noon";
            if (h <= 18) return "Afternoon";
            return "Night";
        }

        public string Line(PresRecord r)
        {
            // Month is clamped to 1..12 before indexing, so 0 reads "Jan" rather than throwing,
            // and a null record prints "Working". The pencil hand in May at hour 5 gives "Pencil ·
            // May · North-West".
            return (r != null ? r.Name : "Working") + " · " + MonthNames[Math.Max(1, Math.Min(12, Month)) - 1]
                + " · " + HourWords(Hour);
        }
    }
}
