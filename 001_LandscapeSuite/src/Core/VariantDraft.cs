using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

// The tray card's In-flight state made testable. A patch that was mid-edit dies the moment its card
// is dismissed or saved, and the one the user was adding never leaves a trace. This holds that draft
// outside the card so it can be compared with how it began, left where it was, and picked up again
// (REQ: UI-side-panel-card#pending-ghost). It touches no AutoCAD object or interface, so the refusals
// can be checked without the plug-in loaded.
namespace LandscapeSuite.Core
{
    public sealed class VariantDraft
    {
        // The choices in the order a taker's eye runs down the row, so the next one to open is always the
        // row beneath — none of the five jumping round. Size leads: it is the first word a taker hears.
        public static readonly string[] Order = { "size", "pat", "fin", "col", "app" };

        public static string Label(string f)
        {
            switch (f)
            {
                case "size": return "Size";
                case "pat":  return "Laying Pattern";
                case "fin":  return "Finish";
                case "col":  return "Colour";
                case "app":  return "Application";
            }
            return f ?? "";
        }

        private VariantDraft(List<ItemColour> colours) { Colours = colours ?? new List<ItemColour>(); }
        public static VariantDraft New(List<ItemColour> colours) { return new VariantDraft(colours); }
        public static VariantDraft Like(string likeKey, List<ItemColour> colours)
        {
            var d = new VariantDraft(colours) { LikeKey = likeKey };
            d.Read(likeKey);
            return d;
        }
        public static VariantDraft Change(string editKey, List<ItemColour> colours)
        {
            var d = new VariantDraft(colours) { EditKey = editKey ?? "" };
            d.Read(editKey);
            // The drawn letter, so a pass that lands untouched stays untouched; the letter goes with the
            // first real change.
            d._editSlot = VariantColours.SlotOf(editKey);
            return d;
        }

        // The key of the variant being changed; null while a new one is being added.
        public string EditKey { get; private set; }
        // The 'like' the card copied from; null for a brand-new choice and for a change. The first pass
        // may be exactly this combination, so the duplicate check never fires on it
        // (REQ: change-this-design-variant#adding-from-an-existing-one).
        public string LikeKey { get; private set; }
        public bool IsNew { get { return EditKey == null; } }

        public List<ItemColour> Colours { get; private set; }
        public VariantChoices Choices;

        // A new variant started from a shelf takes its application from it, unless one is already chosen.
        public void StartFromShelf(string word)
        {
            string canon = WhatIsIt.Canon(word);
            // Applies only to a new draft whose application is still blank, and only when the word
            // resolves to a known application.
            if (!IsNew || canon.Length == 0 || !string.IsNullOrWhiteSpace(App)) return;
            App = canon;
            AppFromShelf = true;
        }

        // A size that has a shape to it — "70 x 200 x 6mm" — rather than a size of stone like "10-20".
        // This is the Shape choice, formerly the SIZE block (req 9); they are told apart by their words.
        // The size's shape set and the words the field shows, in the order of its parts. A plain size
        // is Loose with one "Size", so Slab's layers A/B/C and Random Length's ~4' stand beside it in
        // every flow without being special-cased (req: v4sizesets Decisions 1, 8).
        public string Size = "";
        public string Pat = "";
        public string Fin = "";
        public string App = "";
        public bool AppFromShelf;
        public bool Mix;
        public string One;
        public List<string> Ticked = new List<string>();
        private string _editSlot = "";
        public SetKind Set { get { return SizeSets.KindOf(Pat); } }
        public List<string> RoleParts()
        {
            string[] roles = SizeSets.Roles(Set);
            List<string> parts = string.IsNullOrWhiteSpace(Size) ? new List<string>() : SizeSets.Parts(Size);
            while (parts.Count < roles.Length) parts.Add("?");
            if (parts.Count > roles.Length && roles.Length > 0) parts = parts.Take(roles.Length).ToList();
            return parts;
        }
        public int FirstOpenRole()
        {
            // A Loose size has no roles, so it is never open by role; IsEmpty checks it by
            // whitespace instead.
            if (Set == SetKind.None) return -1;
            var p = RoleParts();
            for (int i = 0; i < p.Count; i++) if (!SizeSets.Chosen(p[i])) return i;
            return -1;
        }
        // One part of the size chosen: the majors follow what the Base already forces into them, an
        // open part is filled from the standing sizes where its kind is fixed. A Loose size is still
        // exactly what was picked, so every working flow behaves as it always did.
        public string PickRole(int role, string label)
        {
            if (Set == SetKind.None) return Pick("size", label);
            var parts = RoleParts();
            // An index outside the roles changes nothing and keeps the size choice open.
            if (role < 0 || role >= parts.Count) return "size";
            parts[role] = string.IsNullOrWhiteSpace(label) ? "?" : label.Trim();
            if (role == 0)
                for (int s = 1; s < parts.Count; s++) if (SizeSets.Fixed(Set, s)) parts[s] = "?";
            Size = SizeSets.Join(parts);
            AutoFill();
            // Stays on size until every role is filled.
            return FirstOpenRole() < 0 ? NextAfter("size") : "size";
        }
        // Fix what the Base alone determines — "MAJOR = THICK + 60" — by finding a BUILT size of that
        // role that fits the parts already chosen and putting its words in the place. Where nothing is
        // found the part stays open.
        public void AutoFill()
        {
            var set = Set;
            // Without the choice list nothing can be looked up, so fixed parts stay open.
            if (set == SetKind.None || Choices == null) return;
            var parts = RoleParts();
            bool did = false;
            for (int s = 1; s < parts.Count; s++)
            {
                // Only fixed parts that are still open are filled; a part the user chose is never
                // overwritten.
                if (!SizeSets.Fixed(set, s) || SizeSets.Chosen(parts[s])) continue;
                string role = SizeSets.Needed(set, s, parts);
                string like = role == null ? null : Choices.SizeLike(role);
                if (like != null) { parts[s] = like; did = true; }
            }
            if (did) Size = SizeSets.Join(parts);
        }
        private void PatternMoved(SetKind before, SetKind after)
        {
            if (before == after) return;
            // A change of set keeps at most the first chosen part, either as a plain size or as a
            // one-part set; the other parts belonged to the old set's roles.
            var part = SizeSets.IsSet(Size) ? SizeSets.Parts(Size).FirstOrDefault() : Size;
            if (!SizeSets.Chosen(part)) part = "";
            Size = after == SetKind.None ? (part ?? "") : (string.IsNullOrEmpty(part) ? "" : SizeSets.Join(new[] { part }));
            Pack = null;   // a mix's shares go with the size they were for
            AutoFill();
        }

        // Random Length's mix — shares are percentages, must sum 100. The summary row reads
        // "4' 50% + 6' 50%".
        public int[] Pack;
        public void LoadPack(int[] shares)
        {
            int n = SizeSets.Parts(Size).Count;
            // Shares are kept only when they match the length count and add up to 100; otherwise
            // each length gets an even share. Fewer than two lengths, or a pattern other than
            // Random Length, means no pack.
            Pack = Set == SetKind.RandomLength && n >= 2
                ? (shares != null && shares.Length == n && shares.Sum() == 100 ? (int[])shares.Clone() : RandomLength.EvenShares(n))
                : null;
            _origPack = Pack == null ? null : (int[])Pack.Clone();
        }
        private int[] _origPack;
        // Laid down when the card opens, so Save — and Cancel with changes — can tell a moved slider
        // from one at rest.
        public bool PackChanged()
        {
            // Only counts for a change; a new draft's pack is new by definition. A pack with no
            // snapshot to compare against counts as moved.
            return Set == SetKind.RandomLength && EditKey != null && Pack != null
                && (_origPack == null || !Pack.SequenceEqual(_origPack));
        }

        // Random Length: a length reads as a list, so a part that already stands is taken off again.
        // The mix is one percentage per length; a new length gets an
        // even share and a removed one its share passes out.
        public string ToggleLength(string label)
        {
            double minA, maxA, thkA;
            if (!SizeSets.ReadPart(label, out minA, out maxA, out thkA)) return "size";
            var chosen = string.IsNullOrWhiteSpace(Size) ? new List<string>()
                : SizeSets.Parts(Size).Where(SizeSets.Chosen).ToList();
            double thk = 0;
            double packMin;
            List<double> others;
            bool range;
            // A different thickness means different hatching: every length of the old list is
            // left out rather than quietly relabelled.
            if (chosen.Count > 0 && RandomLength.ReadPack(SizeSets.Join(chosen), out thk, out others, out packMin, out range) && Math.Abs(Math.Min(minA, maxA) - thk) > 2)
                chosen.Clear();
            // The old shares line up with the chosen lengths only when the counts match; after the
            // thickness check clears the list, or after any other mismatch, every entry starts at
            // zero and takes an even share below.
            int[] shares = Pack != null && Pack.Length == chosen.Count ? Pack : null;
            int at = chosen.FindIndex(p => SizeSets.SameSize(p, label));
            // (text, share) pairs in the order they'll be written.
            var entries = new List<KeyValuePair<string, int>>();
            for (int i = 0; i < chosen.Count; i++) if (i != at) entries.Add(new KeyValuePair<string, int>(chosen[i], shares != null ? shares[i] : 0));
            if (at < 0) entries.Add(new KeyValuePair<string, int>(label.Trim(), 0));          // added: fair share
            // Lengths are written longest first by the larger end of each part, so the key and the
            // summary row read the same whichever order the lengths were ticked in.
            entries = entries.OrderByDescending(kv => { double a, b, c; SizeSets.ReadPart(kv.Key, out a, out b, out c); return Math.Max(a, b); }).ToList();

            Size = entries.Count == 0 ? "" : SizeSets.Join(entries.Select(kv => kv.Key));
            if (entries.Count < 2) { Pack = null; }
            else if (at >= 0 && shares != null && entries.Sum(kv => kv.Value) > 0)
                Pack = Spread100(entries.Select(kv => kv.Value).ToList());            // taken away: passed out
            else Pack = RandomLength.EvenShares(entries.Count);                       // added, or nothing laid down
            // The pick has been made; carry on at the first choice left open, as every other variant flow does.
            return IsEmpty("size") ? "size" : NextAfter("size");
        }
        private static int[] Spread100(IList<int> keep)
        {
            // The caller passes only kept shares whose sum is above zero, so the division below
            // never divides by zero.
            double sum = keep.Sum();
            var outp = keep.Select(k => (int)Math.Floor(100.0 * k / sum)).ToArray();
            // Hands the remainder left by flooring to the shares one point at a time from the
            // front, so the sum is exactly 100: kept shares 30 and 20 floor to 60 and 40 with
            // nothing left over, while 1, 1, 1 floor to 33 each and the first share takes the last
            // point to make 34, 33, 33.
            for (int i = 0; outp.Sum() < 100; i = (i + 1) % outp.Length) outp[i]++;
            return outp;
        }
        public void SetPackShare(int i, int value)
        {
            if (Pack == null || i < 0 || i >= Pack.Length) return;
            // The variant card has no lock of its own, so a slider is always free.
            var shares = Pack.Select((s, k) => new MixShare { Id = k.ToString(CultureInfo.InvariantCulture), Share = s }).ToList();
            LayMix.SetShare(shares, i, value);
            Pack = shares.Select(x => x.Share).ToArray();
        }

        // ----- Where a new choice begins; an existing one is opened by reading --------

        private void Read(string key)
        {
            string size, app, pat, fin, slot;
            CountEngine.SplitVariantKey(key, out size, out app, out pat, out fin, out slot);
            Size = size ?? ""; App = app ?? ""; Pat = pat ?? ""; Fin = fin ?? "";
            var colours = VariantColours.Of(Colours, slot ?? "");
            if (colours.Count >= 2) { Mix = true; Ticked = colours.Select(c => c.Id).ToList(); One = colours[0].Id; }
            else if (colours.Count == 1) { Mix = false; One = colours[0].Id; Ticked = new List<string> { One }; }
        }

        // ----- The choices themselves -------------------------------------------------

        public bool IsEmpty(string f)
        {
            switch (f)
            {
                case "size": return string.IsNullOrWhiteSpace(Size) || FirstOpenRole() >= 0
                    || (Set == SetKind.RandomLength && SizeSets.Parts(Size).Count < 2);
                case "pat":  return string.IsNullOrWhiteSpace(Pat);
                case "fin":  return string.IsNullOrWhiteSpace(Fin);
                case "app":  return string.IsNullOrWhiteSpace(App);
                // An item with no colours never asks for one, so colour counts as filled.
                case "col":  return Colours.Count > 0 && (Mix ? Ticked.Count == 0 : string.IsNullOrEmpty(One));
            }
            return false;
        }
        // The choice the taker should open after one is resolved.
        public string NextAfter(string f)
        {
            int i = Array.IndexOf(Order, f);
            for (int k = i + 1; k < Order.Length; k++) if (IsEmpty(Order[k])) return Order[k];
            // When nothing after f is open, the search wraps round to an open choice earlier in
            // the row.
            foreach (string c in Order) if (IsEmpty(c)) return c;
            // With everything filled it stays on f at the end of the row, goes to the head for an
            // unknown f, and otherwise moves one place down.
            return i < 0 || i + 1 >= Order.Length ? (i < 0 ? Order[0] : f) : Order[i + 1];
        }
        // The one the row should point at: the first still open, or the head of the row if it needs all.
        public string FirstOpen()
        {
            foreach (string c in Order) if (IsEmpty(c)) return c;
            return Order[0];
        }
        public string Pick(string f, string value)
        {
            switch (f)
            {
                case "size":
                    if (Set == SetKind.RandomLength) return ToggleLength(value);
                    if (Set != SetKind.None) return PickRole(0, value);
                    Size = (value ?? "").Trim(); break;
                // Moving into a shaped set with its size not yet complete sends the user back to
                // size before anything else.
                case "pat":  { var before = Set; Pat = (value ?? "").Trim(); PatternMoved(before, Set); if (Set != SetKind.None && IsEmpty("size")) return "size"; } break;
                case "fin":  Fin = (value ?? "").Trim(); break;
                // A hand pick of application overrides the shelf, so AppFromShelf is cleared.
                case "app":  App = (value ?? "").Trim(); AppFromShelf = false; break;
                case "col":  return PickColour(value);
                default:     return f;
            }
            return NextAfter(f);
        }
        // One colour replaces the pick and moves on; in a mix a click ticks or unticks, the last one
        // staying, and the ticked stay in the item's own order.
        public string PickColour(string id)
        {
            if (string.IsNullOrEmpty(id)) return "col";
            if (!Mix)
            {
                One = id;
                Ticked = new List<string> { id };
                return NextAfter("col");
            }
            if (Ticked.Contains(id))
            {
                // The last ticked colour cannot be unticked, so a mix always keeps at least one.
                if (Ticked.Count > 1) Ticked.Remove(id);
            }
            else
            {
                Ticked.Add(id);
                // Colours not on the item's list sort first, because FindIndex gives them -1.
                Ticked = Ticked.OrderBy(x => Colours.FindIndex(c => string.Equals(c.Id, x, StringComparison.OrdinalIgnoreCase))).ToList();
            }
            return "col";
        }
        public void SetMix(bool mix)
        {
            if (mix == Mix) return;
            Mix = mix;
            if (mix)
            {
                // Turning mix on starts from the single colour already picked, if there is one.
                if (Ticked.Count == 0 && One != null) Ticked.Add(One);
            }
            else
            {
                // Turning mix off keeps One if it is still ticked, and otherwise the first ticked
                // colour.
                if (Ticked.Count > 0 && (One == null || !Ticked.Contains(One))) One = Ticked[0];
                Ticked = One != null ? new List<string> { One } : new List<string>();
            }
        }
        // The colour letter the key is written with; a change that lands on the default colour of a
        // variant drawn without a letter keeps it without one.
        public string ColourSlot()
        {
            // With no colour list the drawn letter is kept unchanged, which for a new draft is
            // empty.
            if (Colours.Count == 0) return _editSlot;
            var ids = Mix ? Ticked : (string.IsNullOrEmpty(One) ? new List<string>() : new List<string> { One });
            if (ids.Count == 0) return "";
            string slot = VariantColours.Slot(ids);
            // Only for a change whose drawn key had no letter: if the pick comes back to the
            // item's default colour, the letter stays empty, so the key still matches EditKey and
            // Unchanged holds.
            if (EditKey != null && _editSlot.Length == 0 && slot == VariantColours.Normal(Colours, "")) return "";
            return slot;
        }
        public string Key()
        {
            return CountEngine.VariantKeyOf(Size, App, Pat, Fin, ColourSlot());
        }

        // How its part name is written when the part is saved. The value read here is the
        // field as it stands, never the count key.
        public string Value(string f)
        {
            switch (f)
            {
                case "size": return Set == SetKind.None ? (Size ?? "") : SizeSets.Words(SizeSets.Join(RoleParts()));
                case "pat":  return Pat ?? "";
                case "fin":  return Fin ?? "";
                case "app":  return App ?? "";
                case "col":
                {
                    var ids = Mix ? Ticked : (string.IsNullOrEmpty(One) ? new List<string>() : new List<string> { One });
                    return string.Join(" + ", ids.Select(id => { var c = Colours.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)); return c != null ? c.Name : id; }).ToArray());
                }
            }
            return "";
        }

        // ----- Whether anything is unsaved, and what would be lost --------------------
        //
        // Every field pairs the word it holds with the word it began with; equal up to case is untouched,
        // anything else is a change. That includes Back to a choice still empty, because it discards what
        // was typed (req 32).

        // The whole draft as a snapshot keyed by choice, for comparing against where it began and for
        // carrying it between cards.
        public Dictionary<string, string> Snapshot()
        {
            var m = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var f in Order) m[f] = (Value(f) ?? "").Trim();
            m["pack"] = Pack == null ? "" : string.Join(",", Pack.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray());
            return m;
        }

        // A colour pick is remembered by the draft and so is a typed size; the dialog is
        // short-lived and they are not. The pack's weights are checked only where the list is one.
        public List<string> Unsaved(IDictionary<string, string> start, bool sizeTyped) { return Unsaved(start, sizeTyped ? "" : null); }
        public List<string> Unsaved(IDictionary<string, string> start, string sizeTyped)
        {
            var dirty = new List<string>();
            var now = Snapshot();
            foreach (var f in Order)
            {
                string was = null;
                if (start != null) start.TryGetValue(f, out was);
                // A start with no entry for a field counts as empty, so any value typed since then
                // shows as a change.
                if (!string.Equals(now[f], (was ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) dirty.Add(Label(f));
            }
            if (sizeTyped != null)
            {
                string line = string.IsNullOrWhiteSpace(sizeTyped) ? Label("size")
                    : Label("size") + ": " + sizeTyped.Trim() + " typed";
                // The typed size replaces the plain "Size" entry as the more useful account of what
                // would be lost.
                int at = dirty.IndexOf(Label("size"));
                // A typed size with nothing else changed still goes first in the list, because it
                // is inserted at the front.
                if (at >= 0) dirty[at] = line; else dirty.Insert(0, line);
            }
            string wasPack = null;
            if (start != null) start.TryGetValue("pack", out wasPack);
            // A pack that has been cleared is not reported, because only a non-empty pack counts
            // as a change.
            if (!string.Equals(now["pack"], wasPack ?? "", StringComparison.Ordinal) && !string.IsNullOrEmpty(now["pack"])) dirty.Add("Pack Shares");
            return dirty;
        }

        public static string TypedSizeWords(string length, string width, string thickness)
        {
            var p = new List<string>();
            if (!string.IsNullOrWhiteSpace(length)) p.Add("Length " + length.Trim());
            if (!string.IsNullOrWhiteSpace(width)) p.Add("Width " + width.Trim());
            if (!string.IsNullOrWhiteSpace(thickness)) p.Add("Thickness " + thickness.Trim());
            return string.Join(", ", p.ToArray());
        }

        // A hatch as one comparable line: pattern, scale, angle, transparency and colour; empty for none.
        public static string HatchSig(AllocatedHatch hatch)
        {
            if (hatch == null || string.IsNullOrWhiteSpace(hatch.Pattern)) return "";
            var inv = CultureInfo.InvariantCulture;
            // Scale and angle are written in invariant culture with up to six decimals, so 1.5
            // becomes "1.5" and 1.0000004 becomes "1". Tiny float drift therefore does not count
            // as a change.
            return hatch.Pattern.Trim().ToUpperInvariant() + "|" + hatch.Scale.ToString("0.######", inv) + "|"
                + hatch.Angle.ToString("0.######", inv) + "|" + hatch.Transparency.ToString(inv) + "|" + hatch.Color;
        }
        public static Dictionary<int, string> HatchSigs(IDictionary<int, AllocatedHatch> hatches)
        {
            var sigs = new Dictionary<int, string>();
            if (hatches != null)
                foreach (var kv in hatches) sigs[kv.Key] = HatchSig(kv.Value);
            return sigs;
        }
        // The slots whose hatch now differs from how it began, in slot order.
        public static List<int> HatchSlotsMoved(IDictionary<int, string> start, IDictionary<int, AllocatedHatch> now)
        {
            var slots = new SortedSet<int>();
            if (start != null) foreach (int s in start.Keys) slots.Add(s);
            if (now != null) foreach (int s in now.Keys) slots.Add(s);
            var moved = new List<int>();
            foreach (int s in slots)
            {
                string was = "";
                if (start != null) start.TryGetValue(s, out was);
                AllocatedHatch hatch = null;
                if (now != null) now.TryGetValue(s, out hatch);
                // A slot that is only in one of the two sets counts as moved, unless the side that
                // has it holds no hatch.
                if (!string.Equals(was ?? "", HatchSig(hatch), StringComparison.Ordinal)) moved.Add(s);
            }
            return moved;
        }
        public static string CloseSentence(string thing, int n)
        {
            string what = string.IsNullOrWhiteSpace(thing) ? "This Card" : thing.Trim();
            return "Close " + what + " with " + (n == 1 ? "a change" : n.ToString() + " changes") + " not saved?";
        }

        // Whether this choice differs from how it began, as the taker left it rather than as the draft
        // stores it: a colour pick takes the mix style and the drawn letter with it, so comparing the
        // stored letter would call a pass that changed nothing a change (REQ: change-this-design-variant#iii).
        // The size and pattern are a combination's words; a pick of either all but finishes a part
        // (req 5, 8).
        public bool Changed(string f, VariantDraft orig)
        {
            if (orig == null) return false;
            if (f == "col") return !string.Equals(
                VariantColours.Normal(Colours, ColourSlot()),
                VariantColours.Normal(orig.Colours, orig.ColourSlot()),
                StringComparison.OrdinalIgnoreCase);
            // A set size is compared as text with spaces removed, so "70x200" and "70 x 200" read
            // as the same.
            if (f == "size" && (SizeSets.IsSet(Size) || SizeSets.IsSet(orig.Size))) return !string.Equals((Size ?? "").Replace(" ", ""), (orig.Size ?? "").Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
            // A size is a size of rock. Thickness 1.2cm and 12mm are the same slab,
            // so a taker who retypes it as he reads it has changed nothing.
            if (f == "size")
            {
                double al, aw, at, bl, bw, bt;
                bool pa = VariantRules.ReadSize(Size, out al, out aw, out at), pb = VariantRules.ReadSize(orig.Size, out bl, out bw, out bt);
                // Both sizes are compared by their normal label, so 1.2cm and 12mm match; if
                // either one cannot be read, the comparison falls back to the words below.
                if (pa && pb) return VariantRules.SizeLabel(al, aw, at) != VariantRules.SizeLabel(bl, bw, bt);
            }
            return !string.Equals((Value(f) ?? "").Trim(), (orig.Value(f) ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // No work to throw away — what a change of card reads as business rather than as loss.
        public bool Unchanged()
        {
            return EditKey != null && string.Equals(Key(), EditKey, StringComparison.Ordinal)
                && !PackChanged();
        }

        // A variant's key in the form two keys are compared: the colour letter in its normal form, so an
        // empty letter and the default colour read the same.
        public static string NormKey(List<ItemColour> colours, string vk)
        {
            string sz, app, pat, fin, slot;
            CountEngine.SplitVariantKey(vk, out sz, out app, out pat, out fin, out slot);
            return CountEngine.VariantKeyOf(sz, app, pat, fin, VariantColours.Normal(colours, slot));
        }

        // Whether a key another variant of the wholesaler's list already carries is bad, and who it is: an
        // empty letter is its default colour wherever it is read (REQ: change-this-design-variant#viii;
        // redrawn by v23 REQ#option-separate-atts, REQ: v23-end-and-edges#same-atts).
        public static string DuplicateOf(List<ItemColour> colours, string key, string editKey,
            IEnumerable<string> declared)
        {
            string mine = NormKey(colours, key);
            foreach (string d in declared ?? System.Linq.Enumerable.Empty<string>())
            {
                // Both sides are normalised, so an empty letter and the default colour's letter
                // count as the same variant.
                if (!string.Equals(NormKey(colours, d), mine, StringComparison.Ordinal)) continue;
                // The control character stands in for a missing editKey so that no declared key
                // can equal it, and a new draft never skips its own duplicate.
                if (string.Equals(d, editKey ?? "\u0001", StringComparison.Ordinal)) continue; // the one being changed
                return d;
            }
            return null;
        }

        // The state the card's foot reports, as one sentence, or null when the card could be put down.
        public string TodoLine()
        {
            int open = FirstOpenRole();
            string[] missing = Order.Where(IsEmpty)
                .Select(f => f == "size" && open >= 0 && SizeSets.Chosen(RoleParts()[0])
                    ? SizeSets.NameOf(Set) + "'s " + SizeSets.Roles(Set)[open] + " size" : Label(f))
                .ToArray();
            string todo = missing.Length == 0 ? null : "Still to choose: " + string.Join(", ", missing);
            // Adds a full stop unless the line already ends with a question mark.
            return todo == null ? null : (todo.EndsWith("?", StringComparison.Ordinal) ? todo : todo + ".");
        }

        // ----- What makes the Add button refuse, and where -----------------------------
        //
        // Decided here rather than in the card so the answer can be checked without AutoCAD, and can
        // never be worked out twice two different ways (REQ: change-this-design-variant#design).
        public List<VariantRule> Rules(VariantChoices choices,
            IEnumerable<string> declared, Func<string, string> codeOf, string code)
        {
            var rules = new List<VariantRule>();

            // First: a choice the card could not yet be put down with.
            string todo = TodoLine();
            if (todo != null) rules.Add(new VariantRule("todo", todo, null));
            if (Mix && Ticked.Count < 2)
                rules.Add(new VariantRule("bad", "A mix needs two or more of the item's colours — tick another, or choose One Colour.", null) { Field = "col" });

            // Checked against declared rows only when the choice could otherwise be put down already;
            // a half-entry is reported as a missing choice instead (REQ#what>decided_here).
            string clash = null;
            // The duplicate search runs only once nothing is missing, so a half-filled draft is
            // not named after a variant it only partly matches.
            if (todo == null)
            {
                string c = DuplicateOf(Colours, Key(), EditKey, declared);
                if (c != null)
                {
                    // A throwing or empty lookup falls back to a generic name, so the report never
                    // fails because of it.
                    string name = null; try { name = codeOf == null ? null : codeOf(c); } catch { name = null; }
                    if (string.IsNullOrEmpty(name)) name = "another variant";
                    // The copy that made it may be added as it stands: that combination is the one copied,
                    // by definition of a copy. The first pick away from it must be something new
                    // (change-this-design-variant#adding-from-an-existing-one).
                    if (IsNew && LikeKey != null && string.Equals(NormKey(Colours, c), NormKey(Colours, LikeKey), StringComparison.Ordinal))
                        rules.Add(new VariantRule("todo", "The same as " + name + " so far — change what differs.", null));
                    else clash = name;
                }
            }

            double minA, maxA, thkA;
            VariantRules.ReadSize(Size, out minA, out maxA, out thkA);
            // Without the choice list the pattern is known only by its name.
            var patInfo = choices == null
                ? (string.IsNullOrWhiteSpace(Pat) ? null : new PatternFact(Pat.Trim(), "", 0))
                : choices.PatternOf(Pat);
            var patterns = choices == null ? new List<PatternFact>() : choices.Patterns;
            foreach (var r in VariantRules.For(minA, maxA, thkA, patInfo, patterns, clash,
                     IsEmpty("size") ? null : code))
                // A Size or Pattern still open is reported once, by the todo line above.
                if (!(r.Field == "size" && IsEmpty("size")) && !(r.Field == "pat" && IsEmpty("pat"))) rules.Add(r);
            if (Set == SetKind.RandomLength)
            {
                if (!IsEmpty("size")) rules.AddRange(RandomLength.Rules(Size, Pack));
            }
            else if (Set != SetKind.None)
            {
                rules.AddRange(SizeSets.Rules(Set, RoleParts(), choices == null ? (Func<string, bool>)null : choices.HasSize));
            }
            return rules;
        }

        public bool Blocked(List<VariantRule> rules)
        {
            // An edit that would save the key exactly as drawn, with an untouched pack, also stays
            // blocked, even when every rule passes.
            return (rules != null && rules.Any(r => r.Tone == "bad" || r.Tone == "todo")) || Unchanged();
        }

        // The line the card's foot reports: the first thing stopping the Add, else a word on the state.
        public string Foot(List<VariantRule> rules)
        {
            var first = (rules != null
                ? (rules.FirstOrDefault(r => r.Tone == "bad") ?? rules.FirstOrDefault(r => r.Tone == "todo"))
                : null);
            if (first != null) return first.Line;
            return Unchanged()
                ? "Nothing has changed yet — pick something new in the open choice."
                : "Every check passes. " + (IsNew ? "Add puts it on the project." : "Save keeps the change.");
        }

        // The choices a bad rule points at, for the card to mark.
        public HashSet<string> BadFields(List<VariantRule> rules)
        {
            var bad = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in rules ?? new List<VariantRule>())
                if (r.Tone == "bad" && !string.IsNullOrEmpty(r.Field)) bad.Add(r.Field);
            return bad;
        }
    }
}
