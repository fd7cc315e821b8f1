using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Everything a variant of an item can be made of: the sizes it comes
    /// in, the laying patterns, the finishes, what it is used for and its
    /// colours. These are fetched once so the schedule can offer them
    /// beside what was typed.
    /// </summary>
    public sealed class VariantChoices
    {
        /// <summary>The item's colour
        /// (<c>item_props.colour</c>).</summary>
        public string TypedColour;

        public readonly List<VariantSizeOpt> Sizes = new List<VariantSizeOpt>();
        public readonly List<PatternFact> Patterns = new List<PatternFact>();
        public readonly List<string> Finishes = new List<string>();
        public readonly List<string> Apps = new List<string>();
        public List<ItemColour> Colours = new List<ItemColour>();
        /// <summary>
        /// Keys are the normalised size labels, case-insensitive, so "300x200x40" and "300 X 200 X
        /// 40" count as one size.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Files away each length × width × thickness exactly once.
        /// Returns true if the size was new.
        /// </summary>
        public bool AddSize(string label, string src)
        {
            double l, w, t;
            if (!VariantRules.ReadSize(label, out l, out w, out t)) return false;
            // Dedup is keyed on the normalised label, not the raw text; a label that cannot be
            // read as a size is never added.
            if (!_seen.Add(VariantRules.SizeLabel(l, w, t))) return false;
            // The label keeps the wording it first arrived with, so the earliest source wins for a
            // size seen twice.
            Sizes.Add(new VariantSizeOpt { Label = (label ?? "").Trim(), L = l, W = w, T = t, Src = src });
            return true;
        }


        /// <summary>
        /// Never returns null: a blank id gives empty lists, and each source that fails is noted
        /// and skipped, so the other lists still fill.
        /// </summary>
        public static VariantChoices Load(string itemId)
        {
            VariantChoices c = new VariantChoices();
            if (string.IsNullOrEmpty(itemId)) return c;
            // The sizes this item comes in.
            try
            {
                // Order matters: the sizes the item comes in are added before the project's, so a
                // size found in both keeps the "comes in" source.
                foreach (BlockSize z in Db.GetBlockSizes(itemId)) c.AddSize(z.Label, "comes in");
            }
            catch (Exception ex) { Fault.Note("VariantChoices — the sizes it comes in were not read", ex); }

            try
            {
                foreach (string s in Db.JobSizes(itemId)) c.AddSize(s, "this project");
            }
            catch (Exception ex) { Fault.Note("VariantChoices — this project's sizes were not read", ex); }

            try
            {
                // Declared variant keys are split only to reach their size part; pattern, finish
                // and colour are ignored here.
                foreach (string v in Db.GetDeclaredVariants(itemId))
                {
                    string dSize, dPat, dFin, dCol;
                    CountEngine.SplitVariantKey(v, out dSize, out dPat, out dFin, out dCol);
                    // A stored size set is filed away as the measures it
                    // is made of, so the same set is not offered twice.
                    List<string> measures = Lay.SizeSets.IsSet(dSize)
                        ? Lay.SizeSets.Parts(dSize)
                        : new List<string> { dSize };
                    foreach (string m in measures) c.AddSize(m, "this project");
                }
            }
            catch (Exception ex) { Fault.Note("VariantChoices — the variants' sizes were not read", ex); }

            // Laying patterns come from the laying_patterns table.
            try
            {
                foreach (LayingPattern p in Db.GetLayingPatterns())
                {
                    // A pattern whose name is a size set describes sizes, not a laying bond, so it
                    // is kept out of the pattern list.
                    if (VariantRules.SizeSets.Contains(p.Name)) continue;   // SETS MEAN SIZES
                    c.Patterns.Add(new PatternFact(p.Name, p.Bond, p.BondAngle));
                }
            }
            catch (Exception ex) { Fault.Note("VariantChoices — the laying patterns were not read", ex); }

            try
            {
                foreach (Finish f in Db.GetFinishes())
                    if (!string.IsNullOrWhiteSpace(f.Name)) c.Finishes.Add(f.Name);
            }
            catch (Exception ex) { Fault.Note("VariantChoices — the finishes were not read", ex); }

            // What a laid thing is used for (WhatIsIt.Offered).
            c.Apps.AddRange(WhatIsIt.Offered);
            // A missing "colour" entry leaves TypedColour null; Colours is replaced by whatever
            // ItemColours.Of returns for the props.
            try
            {
                Dictionary<string, string> p = Db.ItemProps(itemId);
                string col;
                if (p != null && p.TryGetValue("colour", out col)) c.TypedColour = col;
                c.Colours = ItemColours.Of(p);
            }
            catch (Exception ex) { Fault.Note("VariantChoices — the item's colours were not read", ex); }
            return c;
        }


        /// <summary>The fixed information for a laying pattern name: a
        /// defined laying pattern as it is, else a size set's own name and
        /// bond code, else the bare name with no bond. Null for a blank
        /// name.</summary>
        public PatternFact PatternOf(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            Lay.SetKind set;
            // Defined patterns win over size-set names, compared trimmed and case-insensitively.
            foreach (PatternFact p in Patterns)
                if (string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)) return p;
            set = Lay.SizeSets.KindOf(name);
            if (set != Lay.SetKind.None)
                return new PatternFact(Lay.SizeSets.NameOf(set),
                    Lay.SizeSets.BondCodeOf(set), 0);
            // An unknown name still yields a fact, with an empty bond and angle 0, so callers only
            // need to test for null on a blank name.
            return new PatternFact(name.Trim(), "", 0);
        }

        /// <summary>Whether an option of the same size is already
        /// offered.</summary>
        public bool HasSize(string label)
        {
            // Compares by size, not by text, so different spellings of one measure match.
            return Sizes.Any(o => Lay.SizeSets.SameSize(o.Label, label));
        }


        /// <summary>The label of the offered option that is the same size
        /// as this label, so its wording wins; null when there is
        /// none.</summary>
        public string SizeLike(string label)
        {
            VariantSizeOpt o = Sizes.FirstOrDefault(x => Lay.SizeSets.SameSize(x.Label, label));
            return o == null ? null : o.Label;
        }
    }
}
