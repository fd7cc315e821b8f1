/*
 * Holds a run rule's numbers as a rule file carries them, and turns them into text and back with
 * escaped values and clamped ranges. Sequence expands the rhythm into the letter order of
 * stations, OtherLetters lists the letters after A that it uses, and LetterKey maps a letter to
 * its search key. Copy gives an independent copy, including the Letters array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>The run rule's own numbers, as CARRIED - what a rule file holds.</summary>
    public sealed class RunRule
    {
        public const int DefaultEveryN = 3;
        public double SpacingMm=1000;
        public RunEnds Ends=RunEnds.Half;
        public double FirstAtMm;
        public bool NeverWider;
        public RunSides Sides;
        public double EdgeOffsetMm;
        public int Rows=1;
        public double RowGapMm=400;
        public bool RowsStaggered=true;
        public RunRhythm Rhythm;
        public int EveryN=DefaultEveryN;
        public string Pattern="A-A-B";
        /// <summary>
        /// Keys for letters B, C and D in that order; letter A has no slot and always searches for
        /// anything.
        /// </summary>
        public string[] Letters=new string[]{"","",""};
        public RunCountFrom CountFrom;
        public double CountPointMm;
        public double ReachMm=-1;
        public int Count;
        public bool FromEnd;

        public RunRule Copy()
        {
            // MemberwiseClone would share the Letters array, so it is cloned so that edits to the
            // copy's letters leave the original alone; a null array becomes three null entries.
            var res=(RunRule)MemberwiseClone();
            res.Letters=(string[])(Letters??new string[3]).Clone();
            return res;
        }

        /// <summary>The letter of each station in the rhythm, 0..3 = A..D
        /// (pattern order, duplicates allowed). A pattern with no letter
        /// runs the first letter only.</summary>
        public List<int> Sequence()
        {
            var res=new List<int>();
            if(Rhythm==RunRhythm.EveryNth)
            {
                // EveryNth gives n-1 A's and then one B, with n at least 2, so EveryN = 3 gives
                // [0,0,1].
                int n=Math.Max(2, EveryN);
                for(int i=0;i<n-1;i++) res.Add(0);
                res.Add(1);
                return res;
            }
            if(Rhythm==RunRhythm.Pattern)
            {
                // Only A to D count, in any case, and other characters are skipped, so "A-A-B"
                // gives [0,0,1]. A pattern without such letters falls through to the single-A
                // sequence.
                string pat=(Pattern??"").ToUpperInvariant();
                for(int i=0;i<pat.Length;i++)
                {
                    char ch=pat[i];
                    if(ch>='A'&&ch<='D') res.Add(ch-'A');
                }
                if(res.Count>0) return res;
            }
            res.Add(0);
            return res;
        }

        public List<int> OtherLetters()
        {
            // For "B-A-C-B" this gives [1,2]: A is dropped and repeats count once.
            return Sequence().Where(i=>i>0).Distinct().OrderBy(i=>i).ToList();
        }

        /// <summary>one letter's search key; empty = anything.
        /// Arrays too short for the letter read as anything.</summary>
        public string LetterKey(int letter)
        {
            // Letter 1 reads Letters[0]; letter 0, a null array and an index past the end all give
            // "".
            return letter>0&&Letters!=null&&letter-1<Letters.Length?Letters[letter-1]??"":"";
        }

        public string ToText()
        {
            var inv=CultureInfo.InvariantCulture;
            var res=new StringBuilder();
            res.Append("s=").Append(SpacingMm.ToString("0.###",inv))
               .Append(";e=").Append((int)Ends)
               .Append(";f=").Append(FirstAtMm.ToString("0.###",inv))
               .Append(";w=").Append(NeverWider?1:0)
               .Append(";sd=").Append((int)Sides)
               .Append(";o=").Append(EdgeOffsetMm.ToString("0.###",inv))
               .Append(";r=").Append(Rows)
               .Append(";g=").Append(RowGapMm.ToString("0.###",inv))
               .Append(";rs=").Append(RowsStaggered?1:0)
               .Append(";rh=").Append((int)Rhythm)
               .Append(";n=").Append(EveryN)
               .Append(";p=").Append(Esc(Pattern))
               .Append(";cf=").Append((int)CountFrom)
               .Append(";cp=").Append(CountPointMm.ToString("0.###",inv));
            // Count is written only from 2 up, reach only when it is not negative, and fe only
            // when true; Parse leaves any missing key at its default.
            if(Count>=2)res.Append(";c=").Append(Count);
            if(ReachMm>=0)res.Append(";re=").Append(ReachMm.ToString("0.###",inv));
            if(FromEnd)res.Append(";fe=1");
            for(int i=0;i<3;i++)
            res.Append(";l").Append((char)('b'+i)).Append('=').Append(Esc(Letters!=null&&i<Letters.Length?Letters[i]:""));
            return res.ToString();
        }

        public static RunRule Parse(string text)
        {
            var r=new RunRule();
            if(String.IsNullOrEmpty(text)) return r;
            var inv=CultureInfo.InvariantCulture;
            // Values are escaped, so a ';' inside a pattern or letter key cannot split a part. The
            // first '=' ends the key, and parts with no key are skipped.
            foreach(var part in text.Split(';'))
            {
                int eq=part.IndexOf('=');
                if(eq<=0) continue;
                string key=part.Substring(0,eq), v=Unesc(part.Substring(eq+1));
                // Both parses run for every key, and a failed parse leaves 0, so "2.5" reads as 0
                // for the integer keys.
                double d;double.TryParse(v,NumberStyles.Float,inv,out d);
                int i;int.TryParse(v,NumberStyles.Integer,inv,out i);
                switch(key)
                {
                    case "s": if(d>0) r.SpacingMm=d; break;
                    // Enum and row values are clamped into their range, so "r=7" gives 3 rows;
                    // unknown keys are ignored.
                    case "e": r.Ends=(RunEnds)Math.Max(0,Math.Min(2,i)); break;
                    case "f": r.FirstAtMm=Math.Max(0,d); break;
                    case "w": r.NeverWider=i==1; break;
                    case "sd": r.Sides=(RunSides)Math.Max(0,Math.Min(2,i)); break;
                    case "o": r.EdgeOffsetMm=Math.Max(0,d); break;
                    case "r": r.Rows=Math.Max(1,Math.Min(3,i)); break;
                    case "g": if(d>0) r.RowGapMm=d; break;
                    case "rs": r.RowsStaggered=i==1; break;
                    case "rh": r.Rhythm=(RunRhythm)Math.Max(0,Math.Min(2,i)); break;
                    case "n": r.EveryN=Math.Max(2,i); break;
                    case "p": r.Pattern=v; break;
                    case "cf": r.CountFrom=(RunCountFrom)Math.Max(0,Math.Min(2,i)); break;
                    case "cp": r.CountPointMm=d; break;
                    case "lb": r.Letters[0]=v; break;
                    case "lc": r.Letters[1]=v; break;
                    case "ld": r.Letters[2]=v; break;
                    // A count below 2 is stored as 0, and a negative reach as -1, to match what
                    // ToText omits.
                    case "c": r.Count=i>=2?i:0; break;
                    case "re": r.ReachMm=d>=0?d:-1; break;
                    case "fe": r.FromEnd=i==1; break;
                }
            }
            return r;
        }

        /// <summary>
        /// '%' is escaped first, so the escapes added after it are not escaped again.
        /// </summary>
        private static string Esc(string s){return (s??"").Replace("%","%25").Replace(";","%3B").Replace("=","%3D");}
        /// <summary>
        /// '%25' is undone last: an escaped literal "%3B" arrives as "%253B", is left alone by the
        /// first two replacements, and only then becomes "%3B".
        /// </summary>
        private static string Unesc(string s){return (s??"").Replace("%3D","=").Replace("%3B",";").Replace("%25","%");}
    }
}
