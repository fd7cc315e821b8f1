using System;
using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>One bubble per kind of content, not one per drawing — so that a leader reads
    ///   right, not only the component it was drawn next to.</summary>
    /// <remarks>This is the one place a content's kind ↔ a bubble's content kind is decided.</remarks>
    public static class BubbleKinds
    {
        public const string Soft = "softscape";
        public const string Hard = "hardscape";
        public const string Light = "lighting";
        public const string Furn = "furniture";

        /// <summary>In one array so every surface that offers the kinds offers them in the
        ///   same order with the same names.</summary>
        public static readonly string[] Kinds = new[] { Soft, Hard, Light, Furn };
        public static readonly string[] Names = new[] { "Softscape", "Hardscape", "Lighting", "Furniture" };

        /// <summary>The settings key that names the drawing's own bubble, and the head of the
        ///   key that names each kind's bubble.</summary>
        public const string DefaultKey = "callout_bubble";
        public const string KeyHead = "callout_bubble_";

        /// <summary>The settings value for a kind that wants no bubble at all.</summary>
        public const string Plain = "plain";

        private static Dictionary<string, string> _map;

        public static bool IsKind(string kind)
        { return Array.IndexOf(Kinds, kind ?? "") >= 0; }

        public static string Key(string kind)
        { return IsKind(kind) ? KeyHead + kind : DefaultKey; }

        public static string NameOf(string kind)
        {
            int i = Array.IndexOf(Kinds, kind ?? "");
            return i < 0 ? "Default" : Names[i];
        }

        public static string FromDomain(string domain)
        {
            switch (domain ?? "")
            {
                case "soft": return Soft;
                case "hard": return Hard;
                case "light": return Light;
                case "furn": return Furn;
                default: return "";
            }
        }

        public static string OfRoot(string rootName)
        { return FromDomain(Domain.KnownOrNone(rootName)); }

        public static CalloutBlock PickDefault(IList<CalloutBlock> list, string want)
        { return Db.DefaultOf(list, want); }

        /// <summary>The bubble this kind of content seals with: its kind's block, else the
        ///   drawing's Default, else none.</summary>
        /// <remarks>"Plain" chooses no bubble for a kind; an absent or unknown value falls
        ///   back to the Default.</remarks>
        public static Choice Pick(string kind, IList<CalloutBlock> list, Func<string, string> setting)
        {
            // A setting reader that is null or throws reads as an absent value, so a faulty reader
            // falls back to the Default rather than failing the pick.
            Func<string, string> get = key => { try { return setting == null ? null : setting(key); } catch { return null; } };
            if (IsKind(kind))
            {
                var own = (get(Key(kind)) ?? "").Trim();
                // Plain is matched before any block lookup, so a block whose id is "plain" can
                // never be chosen as a kind's own bubble.
                if (own == Plain) return new Choice { Block = null, Own = true, Plain = true };
                // A coordinate bubble is never taken as a kind's bubble; an id that matches no
                // block falls through to the Default.
                if (own.Length > 0 && list != null)
                    foreach (var b in list)
                        if (b != null && !b.IsCoordBubble && string.Equals(b.Id, own, StringComparison.Ordinal))
                            return new Choice { Block = b, Own = true };
            }
            // Kind "" and any unknown kind come straight here, so the Default's Choice never has
            // Own set.
            var d = PickDefault(list, get(DefaultKey));
            return new Choice { Block = d, Plain = d == null };
        }

        /// <summary>Every kind's bubble chosen at once, the Default under "".</summary>
        public static Dictionary<string, Choice> PickAll(IList<CalloutBlock> list, Func<string, string> setting)
        {
            var all = new Dictionary<string, Choice>(StringComparer.Ordinal);
            all[""] = Pick("", list, setting);
            foreach (var k in Kinds) all[k] = Pick(k, list, setting);
            return all;
        }

        /// <summary>Has this drawing chosen its own bubble for THIS kind, and does it differ
        ///   from the Default's.</summary>
        public static bool Differs(Choice kind, Choice dflt)
        {
            // A kind that only inherits the Default never counts as differing, even when the
            // Default is Plain.
            if (kind == null || !kind.Own) return false;
            var kid = kind.Id;
            // A missing Default compares as Plain, so a kind set to "plain" under no Default does
            // not differ.
            var did = dflt == null ? Plain : dflt.Id;
            return !string.Equals(kid, did, StringComparison.Ordinal);
        }

        /// <summary>Does a box print its quantity — true only when its content code's
        ///   definition prints a count AND the bubble has the field to show it in.</summary>
        public static bool PrintsQty(bool contentCodeQty, bool bubbleHasQty)
        { return contentCodeQty && bubbleHasQty; }

        /// <summary>Which wearers use which bubble ids, by the wearers' display names.</summary>
        public static Dictionary<string, List<string>> WornBy(Dictionary<string, Choice> all, string coordId)
        {
            var by = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            Action<string, string> put = (id, who) =>
            {
                // Null or empty ids are dropped, so a Plain choice still appears under the id
                // "plain" but an absent coordinate id does not.
                if (string.IsNullOrEmpty(id)) return;
                List<string> l; if (!by.TryGetValue(id, out l)) by[id] = l = new List<string>();
                // One wearer is listed once per id even if put twice.
                if (!l.Contains(who)) l.Add(who);
            };
            Choice dch; if (all != null && all.TryGetValue("", out dch) && dch != null) put(dch.Id, "Default");
            if (all != null)
                for (int i = 0; i < Kinds.Length; i++)
                {
                    Choice ch;
                    if (all.TryGetValue(Kinds[i], out ch) && ch != null) put(ch.Id, Names[i]);
                }
            put(coordId, "Coordinates");
            return by;
        }

        /// <summary>A one-line account of a bubble's wearers.</summary>
        public static string WornShort(List<string> worn)
        {
            // Two wearers read "worn: Default +1".
            return worn == null || worn.Count == 0 ? "not worn"
                : "worn: " + worn[0] + (worn.Count > 1 ? " +" + (worn.Count - 1) : "");
        }

        /// <summary>The bubble identity a tool stamps: the Default id, plus a ";kind=id" for
        ///   each kind whose bubble differs from the Default.</summary>
        public static string IdentField(string defaultIdent, IDictionary<string, string> kindIdents)
        {
            var f = defaultIdent ?? "";
            if (kindIdents != null)
                foreach (var k in Kinds)
                {
                    string id; if (!kindIdents.TryGetValue(k, out id)) continue;
                    // A kind whose id equals the Default is left out, so "d1" with softscape=d1
                    // and lighting=d2 gives "d1;lighting=d2".
                    if (string.IsNullOrEmpty(id) || string.Equals(id, defaultIdent, StringComparison.Ordinal)) continue;
                    f += ";" + k + "=" + id;
                }
            return f;
        }

        public static string IdentOf(string field, string kind)
        {
            if (field == null) return null;
            // Part 0 is always the Default id; a kind with no own part reads back as the Default,
            // matching IdentField's omission.
            var parts = field.Split(';');
            if (IsKind(kind))
                for (int i = 1; i < parts.Length; i++)
                    if (parts[i].StartsWith(kind + "=", StringComparison.Ordinal)) return parts[i].Substring(kind.Length + 1);
            return parts[0];
        }

        /// <summary>The bubble field inside a Stamped-pair fingerprint.</summary>
        public static string BubbleFieldOf(string fp)
        {
            if (string.IsNullOrEmpty(fp)) return null;
            // Splitting into at most six parts keeps any '|' inside the bubble field, the last
            // part, intact.
            var parts = fp.Split(new[] { '|' }, 6);
            return parts.Length == 6 ? parts[5] : null;
        }

        /// <summary>The kind strings whose bubble identity differs between two Stamped-pair
        ///   fingerprints, "" standing for the drawing's Default group.</summary>
        public static HashSet<string> RelayKinds(string fpWas, string fpNow)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(fpWas) || string.IsNullOrEmpty(fpNow)) return set;
            var a = fpWas.Split(new[] { '|' }, 6); var b = fpNow.Split(new[] { '|' }, 6);
            var kinds = new List<string> { "" }; kinds.AddRange(Kinds);
            if (a.Length < 6 || b.Length < 6)
            {
                // An unreadable fingerprint relays every kind plus the Default group "", since no
                // field can be compared.
                foreach (var k in kinds) set.Add(k);            // can't read one: walk all of them
                return set;
            }
            // A change in fields 1, 3 or 4 affects every kind whatever its bubble.
            if (a[1] != b[1] || a[3] != b[3] || a[4] != b[4])
            { foreach (var k in kinds) set.Add(k); return set; }

            // Field 2 changing only relays a kind whose bubble is the same as the Default's.
            var live = a[2] != b[2];
            foreach (var k in kinds)
            {
                var was = IdentOf(a[5], k);
                var now = IdentOf(b[5], k);
                if (!string.Equals(was, now, StringComparison.Ordinal))
                { set.Add(k); continue; }

                // True when this kind's identity equals the Default's, including a kind with no
                // own part.
                bool unique = string.Equals(now, IdentOf(b[5], ""), StringComparison.Ordinal);
                if (live && unique) set.Add(k);
            }
            return set;
        }

        /// <summary>The cache key for a definition name, naming the kind it stands in:
        ///   "name" for no kind, "name@kind" otherwise.</summary>
        public static string WornKey(string defName, string kind)
        { return defName + (IsKind(kind) ? "@" + kind : ""); }

        /// <summary>Splits a cache key back into its name and kind, "" = no kind.</summary>
        public static void SplitWorn(string key, out string defName, out string kind)
        {
            key = key ?? "";
            // LastIndexOf with at > 0 means a name holding '@' still splits only on a trailing
            // known kind; "a@b" stays whole with kind "".
            int at = key.LastIndexOf('@');
            if (at > 0 && IsKind(key.Substring(at + 1))) { defName = key.Substring(0, at); kind = key.Substring(at + 1); }
            else { defName = key; kind = ""; }
        }

        /// <summary>Is this cache key carrying a name other than the one expected for its
        ///   kind — the kind's own, else the Default's?</summary>
        public static bool WornDiffers(string key, IDictionary<string, string> expect)
        {
            string def, kind;
            SplitWorn(key, out def, out kind);
            string want = null;
            // A kind with no entry takes the Default's expected name; a null expect leaves want
            // null, so every key differs.
            if (expect != null && !expect.TryGetValue(kind, out want))
                expect.TryGetValue("", out want);
            // Names compare ignoring case, unlike the ordinal ids elsewhere.
            return !string.Equals(def, want, StringComparison.OrdinalIgnoreCase);
        }

        private static int _mapAt = -1;
        private static readonly object _gate = new object();

        /// <summary>Which kind a library item belongs to, from its category's root, else
        ///   from its domain; "" when unknown.</summary>
        public static string KindOfItem(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return "";
            var m = Map(); string k;
            return m != null && m.TryGetValue(itemId, out k) ? k : "";
        }

        private static Dictionary<string, string> Map()
        {
            lock (_gate)
            {
                try
                {
                    // The map is rebuilt whenever the library stamp moves; the lock keeps two
                    // callers from building it at once.
                    if (_map != null && _mapAt == Db.LibraryStamp) return _map;
                    var cats = Db.GetCategoriesFlat();
                    var byId = new Dictionary<string, Category>(StringComparer.Ordinal);
                    foreach (var c in cats)
                        if (c != null && c.Id != null) byId[c.Id] = c;
                    var kindOf = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var c in cats)
                        if (c != null && c.Id != null)
                        {
                            var cur = c; int depth = 0;         // walk to the root
                            // The walk stops after 12 steps, so a parent cycle ends at whatever
                            // category it reached instead of looping.
                            while (cur != null && !string.IsNullOrEmpty(cur.ParentId) && depth++ < 12)
                            {
                                Category up;
                                // A parent id missing from the list makes the last found category
                                // count as the root.
                                if (!byId.TryGetValue(cur.ParentId, out up)) break;
                                cur = up;
                            }
                            kindOf[c.Id] = OfRoot(cur == null ? null : cur.Name);
                        }
                    var map = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var v in Db.BlocksJobFirst())
                    {
                        // The first block seen for an id wins, and BlocksJobFirst yields job
                        // blocks first.
                        if (v == null || v.Id == null || map.ContainsKey(v.Id)) continue;
                        string k = null;
                        // A category that maps to no kind leaves k as "" and does not fall back to
                        // the domain; only an absent or unknown category does.
                        if (v.CategoryId == null || !kindOf.TryGetValue(v.CategoryId, out k))
                            k = FromDomain(v.Domain);
                        if (!string.IsNullOrEmpty(k)) map[v.Id] = k;
                    }
                    _mapAt = Db.LibraryStamp;
                    return _map = map;
                }
                catch (Exception ex) { Fault.Note("BubbleKinds.Map — every tag wears the Default until the library reads", ex); return _map; }
            }
        }

        /// <summary>A library's list with project overrides laid over it, keeping the
        ///   library's thumbnail, Sort and Default.</summary>
        public static List<CalloutBlock> Overlay(IList<CalloutBlock> lib, IList<CalloutBlock> mine)
        {
            var res = new List<CalloutBlock>();
            var byId = new Dictionary<string, CalloutBlock>(StringComparer.Ordinal);
            if (mine != null)
                foreach (var m in mine)
                    if (m != null && !string.IsNullOrEmpty(m.Id) && !byId.ContainsKey(m.Id)) byId[m.Id] = m;   // first of mine wins the id
            var placed = new HashSet<string>(StringComparer.Ordinal);
            if (lib != null)
                foreach (var l in lib)
                {
                    if (l == null) continue;
                    CalloutBlock mC;
                    if (l.Id != null && byId.TryGetValue(l.Id, out mC))
                    {
                        // The project's copy keeps the library's position, thumbnail, Sort and
                        // IsDefault, so overriding a block never moves it or changes the Default.
                        res.Add(new CalloutBlock {
                            Id = mC.Id, Name = mC.Name, SourceRelPath = mC.SourceRelPath, StoredPath = mC.StoredPath,
                            ThumbPath = l.ThumbPath, IsDefault = l.IsDefault, Sort = l.Sort,
                            CodeAttr = mC.CodeAttr, QtyAttr = mC.QtyAttr, EastAttr = mC.EastAttr, NorthAttr = mC.NorthAttr,
                            IsProjectCopy = true });
                        placed.Add(mC.Id);
                    }
                    else res.Add(l);
                }
            // Project blocks with no library counterpart are appended after the library's, in
            // mine's order.
            foreach (var kv in byId)
                if (!placed.Contains(kv.Key)) res.Add(kv.Value);
            return res;
        }

        public sealed class Choice
        {
            /// <summary>Null is "Plain": the content seals with no box at all.</summary>
            public CalloutBlock Block;
            public bool Own;
            public bool Plain;
            /// <summary>
            /// A null Block reports the id "plain", so Plain and a real block are compared the same
            /// way.
            /// </summary>
            public string Id { get { return Block == null ? BubbleKinds.Plain : Block.Id; } }
        }
    }
}
