using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Kerbs
{
    /// <summary>
    /// One family of kerbs: the members of one item that share an application and a section
    /// (a coping read by its kind shares the application alone), so the layout can take its
    /// straight, its half, its quadrants and radius units, its drops and a channel's outlet and
    /// end cap from one place.
    /// </summary>
    public sealed class KerbFamily
    {
        public List<KerbMember> Members = new List<KerbMember>();
        /// <summary>The members' application word: Kerb, Edging, Channel, Coping…</summary>
        public string Application = "";
        /// <summary>The members' section, width × height in mm.</summary>
        public string Section = "";

        public List<KerbMember> OfPiece(string piece)
        {
            string p = KerbVals.PieceParse(piece);
            return Members.Where(m => m.Piece == p).ToList();
        }

        private KerbMember First(string piece) { return OfPiece(piece).FirstOrDefault(); }

        public KerbMember Half { get { return First(KerbVals.Half); } }
        public KerbMember Drop { get { return First(KerbVals.Drop); } }
        public KerbMember Dropped { get { return First(KerbVals.Dropped); } }
        public KerbMember Outlet { get { return First(KerbVals.Outlet); } }
        public KerbMember EndCap { get { return First(KerbVals.EndCap); } }
        /// <summary>The corner units, each with its radius and bend.</summary>
        public List<KerbMember> Quadrants { get { return OfPiece(KerbVals.Quadrant); } }
        /// <summary>The units made for a continuous radius run.</summary>
        public List<KerbMember> RadiusUnits { get { return OfPiece(KerbVals.RadiusUnit); } }
        /// <summary>A flared drop and its dropped piece: both are needed to lay a cut drop.</summary>
        public bool HasDrops { get { return Drop != null && Dropped != null; } }

        /// <summary>The piece a run lays along its straights: the picked member when it is a
        /// straight, else the family's first straight, else the picked member itself.</summary>
        public KerbMember StraightOr(string pickedKey)
        {
            KerbMember picked = string.IsNullOrEmpty(pickedKey) ? null
                : Members.FirstOrDefault(m => m.VariantKey == pickedKey);
            if (picked != null && picked.Piece == KerbVals.Straight) return picked;
            return Members.FirstOrDefault(m => m.Piece == KerbVals.Straight) ?? picked;
        }

        /// <summary>The heading of the family: its run word and its section.</summary>
        public string Title()
        {
            string t = HardKind.RunTitle(Application);
            return Section.Length > 0 ? t + " " + Section : t;
        }

        /// <summary>The family's pieces, one word each with its count and marks:
        /// "Straight AP01 · Quadrant ×2 (AP03, AP04)".</summary>
        public string Words()
        {
            var parts = new List<string>();
            foreach (IGrouping<string, KerbMember> g in Members.GroupBy(m => m.Piece)
                         .OrderBy(g => Order(g.Key)))
            {
                string word = Application.Equals("Coping", StringComparison.OrdinalIgnoreCase)
                    ? CopingVals.PieceWord(g.Key) : KerbVals.PieceWord(g.Key);
                var marks = g.Select(m => m.Code).Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
                string n = g.Count() > 1 ? " ×" + g.Count().ToString(CultureInfo.InvariantCulture) : "";
                parts.Add(word + n + (marks.Count == 1 && g.Count() == 1 ? " " + marks[0]
                    : marks.Count > 0 ? " (" + string.Join(", ", marks.ToArray()) + ")" : ""));
            }
            return parts.Count == 0 ? "no pieces" : string.Join(" · ", parts.ToArray());
        }

        /// <summary>The pieces the family has none of, that a run cuts from its straight
        /// instead: a kerb's Half and Quadrant, a coping's Corner and Stop End. Blank when it
        /// lacks none.</summary>
        public string Lacks()
        {
            string[] wanted;
            if (Application.Equals("Coping", StringComparison.OrdinalIgnoreCase))
                wanted = new[] { KerbVals.Corner, KerbVals.StopEnd };
            else if (Application.Equals("Channel", StringComparison.OrdinalIgnoreCase)
                     || Application.Equals("Edging", StringComparison.OrdinalIgnoreCase))
                wanted = new string[0];
            else
                wanted = new[] { KerbVals.Half, KerbVals.Quadrant };
            return string.Join(", ", wanted.Where(p => OfPiece(p).Count == 0).Select(KerbVals.PieceWord).ToArray());
        }

        private static int Order(string piece)
        {
            int i = Array.IndexOf(KerbVals.KerbPieces.Concat(KerbVals.ChannelPieces).Concat(CopingVals.Pieces).ToArray(), piece);
            return i < 0 ? int.MaxValue : i;
        }

        /// <summary>What groups a member with others: its application and, unless it is read
        /// by its kind, its section.</summary>
        private static string KeyOf(KerbMember m)
        {
            string app = (m.Spec.Application ?? "").Trim().ToLowerInvariant();
            return m.Spec.RunByKind ? app : app + "|" + m.Spec.Section;
        }

        /// <summary>Every family the members fall into, in the order their first members
        /// came; a member with no spec belongs to none.</summary>
        public static List<KerbFamily> All(IEnumerable<KerbMember> members)
        {
            var byKey = new Dictionary<string, KerbFamily>(StringComparer.Ordinal);
            var list = new List<KerbFamily>();
            foreach (KerbMember m in members ?? Enumerable.Empty<KerbMember>())
            {
                if (m == null || m.Spec == null) continue;
                string k = KeyOf(m);
                KerbFamily f;
                if (!byKey.TryGetValue(k, out f))
                {
                    f = new KerbFamily { Application = m.Spec.Application ?? "", Section = m.Spec.RunByKind ? "" : m.Spec.Section };
                    byKey[k] = f;
                    list.Add(f);
                }
                // A key listed twice stays one member.
                if (!f.Members.Any(x => x.VariantKey == m.VariantKey)) f.Members.Add(m);
            }
            return list;
        }

        /// <summary>The family of the picked member (the first member's with none picked);
        /// null when it is not among them, or is a coping not read by its kind.</summary>
        public static KerbFamily Of(IEnumerable<KerbMember> members, string pickedKey)
        {
            var list = (members ?? Enumerable.Empty<KerbMember>()).Where(m => m != null && m.Spec != null).ToList();
            KerbMember picked = string.IsNullOrEmpty(pickedKey) ? list.FirstOrDefault()
                : list.FirstOrDefault(m => m.VariantKey == pickedKey);
            if (picked == null) return null;
            if (picked.Spec.IsCoping && !picked.Spec.RunByKind) return null;
            string k = KeyOf(picked);
            return All(list).FirstOrDefault(f => f.Members.Count > 0 && KeyOf(f.Members[0]) == k);
        }

        /// <summary>A kerb variant's size as its tile reads it: the section and the piece's
        /// words. Blank when the variant is not a kerb run.</summary>
        public static string SizeWords(string itemId, string variantKey, IDictionary<string, string> vals)
        {
            if (string.IsNullOrEmpty(variantKey) || HardKind.RunSort(itemId, variantKey).Length == 0) return "";
            if (vals == null)
            {
                try { string vid; vals = Db.VariantValsOf(itemId, variantKey, out vid); }
                catch (Exception ex) { Fault.Note("KerbFamily.SizeWords — the variant's values were not read", ex); vals = null; }
            }
            KerbSpec s = KerbSpec.Of(itemId, variantKey, vals);
            return s.Section + " · " + s.PieceWords();
        }
    }
}
