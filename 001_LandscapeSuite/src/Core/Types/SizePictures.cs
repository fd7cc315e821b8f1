/*
 * Chooses the picture a size's card shows and writes size details into a drawn piece's prefixed
 * tags. SizePictures.For walks a fixed priority chain of symbol sources, with a drawn shape as a
 * fallback. It records the winning source through Step and resolves the image path into a
 * SizeLook. SizeStamp reads and rewrites "prefix:value" tags and formats numbers for them.
 * SizeStamp also matches a stamp back to a size by id, key or words. ThisOne builds the labels,
 * rows and actions of the single-piece card from a domain string. TypeCodes collects the keys a
 * size label answers to and turns them into ID codes.
 */
using System;
using System.IO;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Types
{
    /// <summary>
    /// As For fills it, Symbol and Made never both hold a value, and Step stays "" when no source
    /// supplied a picture.
    /// </summary>
    public sealed class SizeLook { public CategorySymbol Symbol; public MadeBlock Made; public string Png; public bool IsSymbol { get { return Symbol != null; } } public string Step = ""; }

    public static class SizePictures
    {
        /// <summary>
        /// These are the values Step returns and For stores in SizeLook.Step.
        /// </summary>
        public const string BySize = "size", ByItem = "item", ByMade = "made", ByShelf = "shelf";

        /// <summary>Which drawing takes the card, from who owns one — the size's, the item's,
        /// a hand-made one, the shelf's, else none.</summary>
        public static string Step(bool sizeOwn, bool itemOwn, bool made, bool shelf)
        {
            if (sizeOwn) return SizePictures.BySize;
            if (itemOwn) return SizePictures.ByItem;
            if (made) return SizePictures.ByMade;
            if (shelf) return SizePictures.ByShelf;
            return "";
        }

        /// <summary>The picture a size wears, step by step, and which step it came from. The size's
        /// own drawing first, else the item's symbol from the project, else one drawn from the
        /// size's hand-made shape, else the item's default symbol on the shelf, else nothing.</summary>
        public static SizeLook For(BlockDef b, BlockSize size, bool shelf = true, bool project = true, bool render = true)
        {
            var look = new SizeLook();
            // With neither an item nor a size there is nothing to look up, so an empty look with
            // Step "" comes back.
            if (b == null && size == null) return look;
            try
            {
                CategorySymbol bySize = null, byItem = null, dflt = null;
                MadeBlock made = null;
                // The size's own block counts only when the project is consulted and the resolved
                // symbol passes IsBlockSymbol. Otherwise the item is tried next.
                if (project && size != null && !string.IsNullOrEmpty(size.Id))
                {
                    var own = Db.SizeBlockOf(size.Id);
                    var s = string.IsNullOrEmpty(own) ? null : Db.GetCategorySymbol(own);
                    if (FurnitureSizes.IsBlockSymbol(s)) bySize = s;
                }
                if (bySize == null && b != null)
                {
                    var symId = b.SymbolId;
                    if (project)
                    {
                        // A job-specific block record overrides the definition's SymbolId when it
                        // has one. Any failure here is swallowed, so the definition's own SymbolId
                        // is still used.
                        try
                        {
                            var justForThis = string.IsNullOrEmpty(b.Id) ? null : Db.BlockJobFirst(b.Id);
                            if (justForThis != null && !string.IsNullOrEmpty(justForThis.SymbolId))
                                symId = justForThis.SymbolId;
                        }
                        catch { }
                    }
                    var s = string.IsNullOrEmpty(symId) ? null : Db.GetCategorySymbol(symId);
                    if (FurnitureSizes.IsBlockSymbol(s)) byItem = s;
                }
                // The hand-made shape is built only when neither symbol source gave a block
                // symbol.
                if (bySize == null && byItem == null && size != null)
                {
                    string how;
                    made = FurnitureShapes.MadeFor(size, out how);
                }
                // The shelf default is the category's symbol flagged IsDefault, else its first
                // non-null symbol. It is sought only when every earlier step came up empty.
                if (bySize == null && byItem == null && made == null && shelf && b != null && !string.IsNullOrEmpty(b.CategoryId))
                {
                    var syms = Db.GetCategorySymbols(b.CategoryId) ?? new System.Collections.Generic.List<CategorySymbol>();
                    dflt = syms.FirstOrDefault(x => x != null && x.IsDefault) ?? syms.FirstOrDefault(x => x != null);
                }
                // The flags are passed in the same priority order, so Step names the source that
                // won. If only made is set, the result is "made".
                look.Step = SizePictures.Step(bySize != null, byItem != null, made != null, dflt != null);
                look.Symbol = bySize ?? byItem ?? dflt;
                look.Made = look.Symbol == null ? made : null;
                // Rendering ensures a thumbnail exists, while render false only resolves the
                // stored thumb path. Has turns a path to a missing file into null.
                if (look.Symbol != null) look.Png = Has(render ? ThumbnailService.EnsureSymbolThumb(look.Symbol) : Db.ResolvePicture(look.Symbol.ThumbPath));
                else if (look.Made != null) look.Png = Has(SizePicture.PngFor(look.Made));
            }
            catch (Exception ex) { Fault.Note("SizePictures.For — the size's picture was not found", ex); }
            return look;
        }

        private static string Has(string p)
        {
            // Only a non-empty path whose file exists is returned. Anything else, including a
            // throwing check, gives null.
            try { return (!string.IsNullOrEmpty(p) && File.Exists(p)) ? p : null; } catch { return null; }
        }
    }

    /// <summary>The stamp a drawn piece wears — FA:/OF:/HO:/CM:/V:/S:/F: prefixes on its tags.</summary>
    public static class SizeStamp
    {
        public const string Facing = "FA:", Offset = "OF:", Host = "HO:", Comments = "CM:",
            Variant = "V:", Size = "S:", Finish = "F:";
        public const int MaxComment = 250;

        /// <summary>
        /// A null or empty vid never matches. Otherwise the size Ids are compared ignoring case.
        /// </summary>
        public static bool IsSizeId(System.Collections.Generic.IEnumerable<BlockSize> sizes, string vid)
        {
            if (string.IsNullOrEmpty(vid) || sizes == null) return false;
            return sizes.Any(s => s != null && string.Equals(s.Id, vid, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Three lookups are tried in order: an exact Id, then a key shared by exactly one size,
        /// then a word match that Resolve reports as a single answer. For example, two sizes keyed
        /// "1800" skip the key step, and blank sWords then gives null.
        /// </summary>
        public static BlockSize SizeOf(System.Collections.Generic.IList<BlockSize> sizes,
            string vid, string vidKey, string sWords, string fWords)
        {
            if (sizes == null || sizes.Count == 0) return null;
            var all = sizes.Where(s => s != null).ToList();
            if (!string.IsNullOrEmpty(vid))
            {
                var by = all.FirstOrDefault(s => string.Equals(s.Id, vid, StringComparison.OrdinalIgnoreCase));
                if (by != null) return by;
            }
            if (!string.IsNullOrEmpty(vidKey))
            {
                var rows = all.Where(s => string.Equals(FurnitureSizes.KeyOf(s), vidKey,
                    StringComparison.OrdinalIgnoreCase)).ToList();
                if (rows.Count == 1) return rows[0];
            }
            if (string.IsNullOrWhiteSpace(sWords)) return null;
            var c = FurnitureSizes.Resolve(all.ToList(), null, sWords, fWords);
            return c.Ask == FurnitureSizes.Ask.One ? c.Size : null;
        }

        /// <summary>
        /// The prefix match is ordinal and case-sensitive, and the first matching tag wins. A bare
        /// "V:" yields "".
        /// </summary>
        public static string TagOf(System.Collections.Generic.IList<string> tags, string prefix)
        {
            if (tags == null || string.IsNullOrEmpty(prefix)) return null;
            foreach (var t in tags)
                if (t != null && t.StartsWith(prefix, StringComparison.Ordinal))
                    return t.Substring(prefix.Length);
            return null;
        }

        /// <summary>
        /// The first tag with the prefix is replaced in place and later ones are dropped. A null or
        /// empty value removes them all. For example, ["V:a","X","V:b"] with "V:" and "c" gives
        /// ["V:c","X"], and a tag that did not exist is appended at the end.
        /// </summary>
        public static System.Collections.Generic.List<string> WithTag(
            System.Collections.Generic.IList<string> tags, string prefix, string value)
        {
            var outc = new System.Collections.Generic.List<string>();
            bool set = false;
            if (tags != null)
                foreach (var t in tags)
                {
                    if (t != null && t.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        if (!set && !string.IsNullOrEmpty(value)) { outc.Add(prefix + value); set = true; }
                        continue;
                    }
                    outc.Add(t);
                }
            if (!set && !string.IsNullOrEmpty(value)) outc.Add(prefix + value);
            return outc;
        }

        public static System.Collections.Generic.List<string> Stamped(System.Collections.Generic.IList<string> tags, BlockSize size)
        {
            // Without a size, the tags come back as a new list with nothing changed.
            if (size == null) return tags == null ? new System.Collections.Generic.List<string>() : tags.ToList();
            var outc = WithTag(tags, Variant, size.Id);
            var label = FurnitureSizes.LabelOf(size);
            // An empty label leaves any existing S: tag untouched. The finish, by contrast, is
            // always rewritten, and a blank finish removes F:.
            if (!string.IsNullOrEmpty(label)) outc = WithTag(outc, Size, label);
            var fin = (size.Finish ?? "").Trim();
            outc = WithTag(outc, Finish, fin.Length > 0 ? fin : null);
            return outc;
        }

        public static string CleanComment(string text)
        {
            // A CRLF pair becomes " · " before lone CR or LF become spaces, so Windows line breaks
            // keep a visible separator.
            var t = (text ?? "").Replace("\r\n", " · ").Replace('\n', ' ').Replace('\r', ' ').Trim();
            // The cut is made at 250 characters and then trailing spaces are trimmed, so the
            // result can be shorter than 250.
            return t.Length <= MaxComment ? t : t.Substring(0, MaxComment).TrimEnd();
        }

        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>A number as one stamp token — "900", "85.5"; never culture commas.</summary>
        public static string Num(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "";
            // Values are rounded to three places and trailing zeros dropped: 900.0 gives "900" and
            // 1.23456 gives "1.235". NaN and infinity give "".
            return Math.Round(v, 3).ToString("0.###", Inv);
        }

        /// <summary>Reads a stamp's number, or NaN when blank/garbled.</summary>
        public static double ReadNum(string v)
        {
            double d;
            // Float style accepts a sign, a decimal point and an exponent but no thousands
            // separator, so "1,200" reads as NaN.
            return double.TryParse((v ?? "").Trim(), System.Globalization.NumberStyles.Float, Inv, out d)
                ? d : double.NaN;
        }
    }

    public static class ThisOne
    {
        public const string Title = "This One", PlantLine = "No Facing, Flip or Host: a plant has none",
            TurnLine = "Turn and Flip: AutoCAD's Rotation and Scale in Properties",
            FillWord = "Fill", TurnToPath = "Turn Toward the Path", AimAtTree = "Aim at Its Tree",
            FlipSide = "Flip Side", Relay = "Re-Lay";

        /// <summary>
        /// Domains are compared ignoring case. Light and hard items depend on whether they carry a
        /// key, so ("LIGHT", true) gives Code. Null or unknown domains fall back to Item.
        /// </summary>
        public static CardKind CardFor(string domain, bool hasKey)
        {
            if (string.Equals(domain, "soft", StringComparison.OrdinalIgnoreCase))
                return CardKind.Plant;
            if (string.Equals(domain, "light", StringComparison.OrdinalIgnoreCase))
                return hasKey ? CardKind.Code : CardKind.Item;
            if (string.Equals(domain, "furn", StringComparison.OrdinalIgnoreCase))
                return CardKind.Furniture;
            if (string.Equals(domain, "hard", StringComparison.OrdinalIgnoreCase))
                return hasKey ? CardKind.Variant : CardKind.Item;
            return CardKind.Item;
        }

        public static bool HasHost(string domain, bool isRun)
        {
            // Runs never have a host, whatever their domain. Only furn and light pieces do.
            if (isRun) return false;
            return string.Equals(domain, "furn", StringComparison.OrdinalIgnoreCase)
                || string.Equals(domain, "light", StringComparison.OrdinalIgnoreCase);
        }

        public static System.Collections.Generic.List<string> Rows(string domain, bool isRun)
        {
            // The row order is fixed. A furn or light piece that is not a run gets five rows, and
            // any other gets three.
            var rows = new System.Collections.Generic.List<string> { "Set-Out No.", "Usage" };
            if (HasHost(domain, isRun))
            {
                rows.Add("Host");
                rows.Add("Offset");
            }
            rows.Add("Comments");
            return rows;
        }

        public static System.Collections.Generic.List<string> Acts(
            string domain, bool isRun, bool hasPath, bool hasHost,
            string runKind, int runs)
        {
            var out0 = new System.Collections.Generic.List<string>();
            bool light = string.Equals(domain, "light", StringComparison.OrdinalIgnoreCase);
            bool furn = string.Equals(domain, "furn", StringComparison.OrdinalIgnoreCase);
            // Aiming at a tree beats turning toward the path, so at most one of the two is
            // offered.
            if (!isRun && light && hasHost) out0.Add(AimAtTree);
            else if (!isRun && (furn || light) && hasPath) out0.Add(TurnToPath);
            // Flip and re-lay depend only on there being exactly one run of kind "kerb", compared
            // case-sensitively, not on isRun.
            if (runs == 1 && runKind == "kerb")
            {
                out0.Add(FlipSide);
                out0.Add(Relay);
            }
            return out0;
        }

        public static string Measure(double? value, string unit)
        {
            if (value == null || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
                return FillWord;
            // Values are rounded to two places, with the unit trimmed and appended after a space:
            // 3.0 with " mm " gives "3 mm".
            var txt = Math.Round(value.Value, 2).ToString("0.##", Inv);
            return string.IsNullOrWhiteSpace(unit) ? txt : txt + " " + unit.Trim();
        }

        public static string Measure(string value, string unit)
        {
            var t = (value ?? "").Trim();
            if (t.Length == 0 || t == "—") return FillWord;
            // The unit is added only after a trailing digit. "1200" with "mm" gives "1200 mm",
            // while "Varies" stays as it is.
            if (string.IsNullOrWhiteSpace(unit) || !char.IsDigit(t[t.Length - 1])) return t;
            return t + " " + unit.Trim();
        }

        public static string OffsetWords(PieceView v)
        {
            if (v == null) return FillWord;
            // Varies is checked before the value, so mixed offsets never show a number.
            if (v.OffsetVaries) return "Varies";
            if (v.Offset == null || double.IsNaN(v.Offset.Value) || double.IsInfinity(v.Offset.Value))
                return FillWord;
            return MadeUnits.Said(v.Offset.Value);
        }

        public static string UsageWords(System.Collections.Generic.IList<string> perPiece)
        {
            if (perPiece == null || perPiece.Count == 0) return "—";
            var first = perPiece[0] ?? "";
            // Entries are compared ordinally with null read as "". ["A","a"] gives "Varies", and
            // all-empty entries give "—".
            if (perPiece.Any(u => !string.Equals(u ?? "", first, StringComparison.Ordinal)))
                return "Varies";
            return first.Length == 0 ? "—" : first;
        }

        public static string HostWords(PieceView v)
        {
            if (v == null) return "—";
            if (v.HostVaries) return "Varies";
            return string.IsNullOrEmpty(v.Host) ? "—" : v.Host;
        }

        public static double HostMmFor(double distanceMm)
        {
            // Distances under 10 or NaN count as no host offset, and others are rounded to whole
            // units: 10.4 gives 10.
            if (double.IsNaN(distanceMm) || distanceMm < 10) return 0;
            return Math.Round(distanceMm, 0);
        }

        public static string SaveWord(int count)
        {
            // A count of 0 or 1 both read as saving a single piece.
            return count <= 1 ? "Save This One" : "Save · " + TypeWords.Pieces(count, "Piece", "Pieces");
        }

        public static string CountWords(int count, string drawing)
        {
            var place = string.IsNullOrEmpty(drawing) ? "" : "in " + drawing;
            // For example, (3, "A-101") gives "3 picked in A-101", and a count of 1 with no
            // drawing gives "".
            return count <= 1 ? place : count.ToString(Inv) + " picked" + (place.Length > 0 ? " " + place : "");
        }

        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    }

    public static class TypeCodes
    {
        /// <summary>Every ID code a size answers to, in priority order: light codes first, then
        /// the size as the project knows it, then the plant form builder's words.</summary>
        public static System.Collections.Generic.List<string> KeysFor(
            string size, System.Collections.Generic.IEnumerable<LightVariant> lights,
            System.Collections.Generic.IEnumerable<BlockSize> sizes)
        {
            var outKeys = new System.Collections.Generic.List<string>();
            var want = (size ?? "").Trim();
            // A blank size yields a list holding just "", not an empty list.
            if (want.Length == 0) { outKeys.Add(""); return outKeys; }
            // Keys are kept in first-seen order with exact-case duplicates skipped, so earlier
            // sources keep priority.
            Action<string> add = k =>
            {
                if (!string.IsNullOrEmpty(k) && !outKeys.Contains(k)) outKeys.Add(k);
            };
            foreach (var v in lights ?? Enumerable.Empty<LightVariant>())
            {
                if (v == null) continue;
                if (string.Equals((v.Code ?? "").Trim(), want, StringComparison.OrdinalIgnoreCase))
                    add(CountEngine.LightVariantKey(v));
            }
            foreach (var s in sizes ?? Enumerable.Empty<BlockSize>())
            {
                if (s == null) continue;
                var lbl = (FurnitureSizes.LabelOf(s) ?? "").Trim();
                var bare = (FurnitureSizes.Title(s) ?? "").Trim();
                var fin = (s.Finish ?? "").Trim();
                var titled = bare;
                // The finish is appended only when the title lacks it. Title "Bench 1800" with
                // finish "Oak" matches "bench 1800 oak".
                if (fin.Length > 0 && titled.IndexOf(fin, StringComparison.OrdinalIgnoreCase) < 0)
                    titled = titled + " " + fin;
                if (string.Equals(lbl, want, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(bare, want, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(titled, want, StringComparison.OrdinalIgnoreCase))
                {
                    add(FurnitureSizes.KeyOf(s));
                    add(PlantKey(lbl));
                }
            }
            // The plain key of the asked-for label is always added last, so the list has at least
            // one entry for any non-blank size.
            add(PlantKey(want));
            return outKeys;
        }

        public static string PlantKey(string label)
        {
            if (string.IsNullOrWhiteSpace(label)) return "";
            // The label is placed in a new BlockDef's PlacementSize and keyed by VariantKeyOfDef.
            return CountEngine.VariantKeyOfDef(new BlockDef { PlacementSize = label.Trim() });
        }

        /// <summary>The size's own ID code, or the item's I.D. fallback — exact matches only.</summary>
        public static string CodeFor(System.Collections.Generic.IEnumerable<string> keys,
            Func<string, string> exactBySlug, bool single, Func<string> fallback)
        {
            // Keys are slugged and tried in order, and the first non-empty lookup wins. A throwing
            // lookup counts as a miss.
            if (exactBySlug != null)
                foreach (var k in keys ?? Enumerable.Empty<string>())
                {
                    string hit = null;
                    try { hit = exactBySlug(CountEngine.VariantSlug(k ?? "")); } catch { hit = null; }
                    if (!string.IsNullOrEmpty(hit)) return hit;
                }
            // The item fallback is consulted only when single is true, and null is returned when
            // nothing is found.
            if (single && fallback != null)
            {
                try { var fb = fallback(); if (!string.IsNullOrEmpty(fb)) return fb; }
                catch { }
            }
            return null;
        }

        /// <summary>Several codes as one stem ("24-2400 · 23-2300"); null when there are none.</summary>
        public static string JoinCodes(
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> codeBySlug,
            string itemId)
        {
            if (codeBySlug == null || string.IsNullOrEmpty(itemId)) return null;
            var pre = itemId + "|";
            // Only entries keyed itemId + "|" count. Codes are de-duplicated and sorted ignoring
            // case, so {"I1|a":"24-2400","I1|b":"23-2300"} gives "23-2300 · 24-2400".
            var codes = codeBySlug.Where(kv => kv.Key != null && kv.Key.StartsWith(pre, StringComparison.Ordinal)
                && !string.IsNullOrEmpty(kv.Value)).Select(kv => kv.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            return codes.Count == 0 ? null : string.Join(" · ", codes);
        }
    }
}
