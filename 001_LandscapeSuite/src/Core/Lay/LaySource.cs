/*
 * Resolves a variant of a block into the facts needed to lay its tiles at true size: a LaySpec, a
 * bond angle, the pattern name and, when laying is not possible, a refusal sentence. For splits
 * the variant key and takes one of three routes. Drawn patterns take their tile from a library
 * drawing, size-set patterns go through ForSet, and ordinary bonds go through SpecFromBondCode.
 * Each step reports progress through the optional Crumb callback, and any exception inside For
 * becomes a refusal instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Lay
{
    /// <summary>
    /// Carries the result of For or ForSet. A misfit sets both Misfit and Refusal while keeping
    /// Spec, so the spec is still readable but CanLay is false.
    /// </summary>
    public sealed class LayFacts
    {
        public LaySpec Spec;
        public double BondAngle;
        public string PatternName;
        public string Refusal;
        public bool Misfit;
        public bool CanLay { get { return Refusal == null && Spec != null; } }
    }

    public static class LaySource
    {

        /// <summary>
        /// An optional progress listener. C copies it to a local before invoking it, so clearing
        /// the field between the null check and the call cannot cause a null call.
        /// </summary>
        public static Action<string> Crumb;

    /// <summary>
    /// The code is trimmed and compared case-insensitively, and a null or unknown code returns
    /// null. A joint of "two" in any case gives TwoLines with the gap kept when it is positive,
    /// otherwise 3.0, so a gap of 0 becomes 3.0. For set bonds, SizesFromLead fills in the
    /// remaining sizes from l and w.
    /// </summary>
    public static LaySpec SpecFromBondCode(string code, double l, double w, string joint, double gap)
    {
        LayBond b;
        switch ((code ?? "").Trim().ToUpperInvariant())
        {
            case "STACK": b = LayBond.Stack; break;
            case "RUN2": b = LayBond.Run2; break;
            case "RUN3": b = LayBond.Run3; break;
            case "RUN4": b = LayBond.Run4; break;
            case "HERR": b = LayBond.Herring; break;
            case "DHERR": b = LayBond.DHerring; break;
            case "BASK": b = LayBond.Basket; break;
            case "HOP": b = LayBond.Hopscotch; break;
            case "PIN": b = LayBond.Pinwheel; break;
            case "VERS": b = LayBond.Versailles; break;
            case "RLEN": b = LayBond.RandomLength; break;
            default: return null;     
        }

        bool two = string.Equals(joint, "two", StringComparison.OrdinalIgnoreCase);
        var s = new LaySpec(b, l, w, two ? LayJoint.TwoLines : LayJoint.OneLine,
                           two ? (gap > 0 ? gap : 3.0) : gap);
        if (s.IsSet) SetSizes(s, SizeSets.SizesFromLead(SizeSets.KindOf(b), l, w));
        return s;
    }

    /// <summary>
    /// Needs at least two sizes. The first size's longer side is passed as L and its shorter side
    /// as W; for example {200,300} gives L=300 and W=200. Null comes back unless the code names a
    /// set bond. SetSizes then replaces the generated sizes with the caller's sizes.
    /// </summary>
    public static LaySpec SpecForSet(string code, double[][] sizes, string joint, double gap)
    {
        if (sizes == null || sizes.Length < 2) return null;

        var s = SpecFromBondCode(code, Math.Max(sizes[0][0], sizes[0][1]), Math.Min(sizes[0][0], sizes[0][1]), joint, gap);
        if (s == null || !s.IsSet) return null;    

        SetSizes(s, sizes);
        return s;                                   
    }

    /// <summary>
    /// L and W are re-derived from the first entry, longer side first, so they always match
    /// Sizes[0].
    /// </summary>
    static void SetSizes(LaySpec s, double[][] sizes)
    {
        s.Sizes = sizes;
        if (sizes != null && sizes.Length > 0)
        { s.L = Math.Max(sizes[0][0], sizes[0][1]); s.W = Math.Min(sizes[0][0], sizes[0][1]); }
    }


    /// <summary>
    /// For set bonds, this returns SizeSets.Fit's verdict, using the stored Sizes or sizes
    /// generated from L and W. Otherwise it tries every non-set bond with the same tile, joint and
    /// gap, and names the ones whose module fits. It falls back to "another bond" when none fit.
    /// </summary>
    public static string MisfitSentence(LaySpec s)
    {
        var inv = CultureInfo.InvariantCulture;
        if (s.IsSet)                                
        {
            var fit = SizeSets.Fit(SizeSets.KindOf(s.Bond),
                                   s.Sizes ?? SizeSets.SizesFromLead(SizeSets.KindOf(s.Bond), s.L, s.W), s.EffGap);
            return fit.Fits ? LayPattern.BondName(s.Bond) + " lays."
                            : fit.Short + " — " + fit.Fix + ".";
        }

        var fits = new List<string>();
        foreach (LayBond b in Enum.GetValues(typeof(LayBond)))
            if (SizeSets.KindOf(b) == SetKind.None && LayPattern.Module(new LaySpec(b, s.L, s.W, s.Joint, s.Gap)).Fits)
                fits.Add(LayPattern.BondName(b));

        return string.Format(inv,
            "{0} needs {4}; {1:0.#} × {2:0.#} is not. Change this variant's " +
            "laying pattern on its Variant Card — {3} fit this tile.",
            LayPattern.BondName(s.Bond), s.L, s.W,
            fits.Count == 0 ? "another bond" : string.Join(", ", fits.ToArray()),
            LayPattern.FitRule(s.Bond));            
    }

    /// <summary>
    /// The same opening as MisfitSentence, but without suggesting other bonds.
    /// </summary>
    public static string MisfitShort(LaySpec s)
    {
        return string.Format(CultureInfo.InvariantCulture,
            "{0} needs {3}; {1:0.#} × {2:0.#} is not.",
            LayPattern.BondName(s.Bond), s.L, s.W, LayPattern.FitRule(s.Bond));   
    }

    static void C(string s) { var h = Crumb; if (h != null) h(s); }

    /// <summary>
    /// The order of the checks matters. The drawn route comes first because it takes its size from
    /// the drawing, not from the variant. Set patterns come next because ForSet reads its sizes
    /// from the key instead of calling SizeOfVariant.
    /// </summary>
    public static LayFacts For(string blockId, string variantKey)
    {
        var f = new LayFacts();
        try
        {

            string blk, var, pat, cls;
            CountEngine.SplitVariantKey(variantKey, out blk, out var, out pat, out cls);
            f.PatternName = pat;

            C("source pattern");        
            var lp = string.IsNullOrWhiteSpace(pat) ? null : Db.LayingPatternByName(pat);
            if (lp != null && string.Equals(lp.Bond, "DRAWN", StringComparison.OrdinalIgnoreCase))
            {
                var dBlock = Db.DrawnPiecesFor(lp.Id);
                if (dBlock == null)
                { f.Refusal = "\"" + pat + "\" was drawn, but its drawing is not in the library."; return f; }
                DrawnTile.Register(dBlock);
                var built = DrawnTile.BuildPieces(dBlock);
                // A drawn tile is laid as a plain stack bond the size of the drawing, with a
                // one-line joint and no gap.
                f.Spec = new LaySpec(LayBond.Stack, dBlock.W, dBlock.H, LayJoint.OneLine, 0) { Drawn = dBlock.PatBase };
                f.BondAngle = lp.BondAngle;
                // A failed build leaves Spec set but refuses, so CanLay is false.
                if (!built.Ok) f.Refusal = built.Error;
                return f;
            }

            var setKind = SizeSets.KindOf(pat);
            // The first part of the split key is handed to ForSet as its size label.
            if (setKind != SetKind.None)
                return ForSet(blockId, variantKey, blk, setKind, f);

            C("source size");
            double tl, tw; string lbl;
            // The refusal wording depends on whether a size label came back but could not be read,
            // or no label came back at all.
            if (!Db.SizeOfVariant(blockId, variantKey, out tl, out tw, out lbl))
            { f.Refusal = string.IsNullOrEmpty(lbl)
                ? "This variant has no size, so there is no tile to lay at true size."
                : "This variant's size \"" + lbl + "\" does not read as a length and a width in millimetres, so there is no tile to lay."; return f; }
            if (string.IsNullOrWhiteSpace(pat))
            { f.Refusal = "This variant has no laying pattern, so there is no bond to lay."; return f; }

            C("source pattern");
            var pattern = Db.LayingPatternByName(pat);
            if (pattern == null)
            { f.Refusal = "The laying pattern \"" + pat + "\" is not in the list."; return f; }
            // A pattern with an empty bond code is refused and is not laid at true size.
            if (string.IsNullOrEmpty(pattern.Bond))
            { f.Refusal = "\"" + pat + "\" has no true-size lay; it stays a Hatch."; return f; }

            C("source lay");        
            string jt; double gp;
            Db.GetVariantLay(blockId, variantKey, out jt, out gp);

            var spec = SpecFromBondCode(pattern.Bond, tl, tw, jt, gp);
            if (spec == null)
            { f.Refusal = "\"" + pat + "\" names a bond the suite does not know (" + pattern.Bond + ")."; return f; }

            var mod = LayPattern.Module(spec);
            f.Spec = spec; f.BondAngle = pattern.BondAngle;

            C("source look");
            var look = Db.DrawnLookFor(blockId, tl, tw);
            // A drawn look is applied only when the module fits. A failed build refuses even
            // though f.Spec is already set.
            if (look != null && mod.Fits)                    
            {
                DrawnTile.Register(look);
                spec.Drawn = look.PatBase;
                var built = DrawnTile.BuildLook(look, spec);
                if (!built.Ok) { f.Refusal = built.Error; return f; }   
            }

            // A misfit keeps the spec and the bond angle for the caller but refuses with the full
            // explanation.
            if (!mod.Fits) { f.Misfit = true; f.Refusal = MisfitSentence(spec); }
            return f;
        }
        catch (Exception ex)
        {
            Fault.Note("LaySource.For — the variant cannot be read for a true-size lay", ex);
            // The exception message goes straight into the refusal. Any Spec set before the fault
            // stays in f.
            f.Refusal = "The variant could not be read: " + ex.Message;
            return f;
        }
    }

    /// <summary>
    /// For Random Length, there is one role per label part, so two parts give "length 1" and
    /// "length 2". Other kinds use fixed roles. Each role needs a chosen part at the same index;
    /// for example, three roles with two parts refuse on the third role.
    /// </summary>
    static LayFacts ForSet(string blockId, string variantKey, string sizeLabel, SetKind k, LayFacts f)
    {
        string name = SizeSets.NameOf(k);
        var parts = SizeSets.Parts(sizeLabel);
        var roles = k == SetKind.RandomLength
            ? parts.Select((p, i) => "length " + (i + 1)).ToArray()
            : SizeSets.Roles(k);
        if (k == SetKind.RandomLength && roles.Length < 2)
        { f.Refusal = "Random Length has fewer than two lengths in this variant, so it cannot be laid at true size."; return f; }

        var sizeParts = SizeSets.Parts(sizeLabel);    
        for (int i = 0; i < roles.Length; i++)
            if (i >= sizeParts.Count || !SizeSets.Chosen(sizeParts[i]))
            { f.Refusal = name + " has no " + roles[i] + " size in this variant, so it cannot be laid at true size."; return f; }

        var sizes = new double[roles.Length][];
        for (int i = 0; i < roles.Length; i++)
        {
            double len, wid, th;
            // Thickness is read but not kept. Each size stores only length and width.
            SizeSets.ReadPart(sizeParts[i], out len, out wid, out th);
            sizes[i] = new[] { len, wid };
        }

        C("source lay");        
        string jt; double gp;
        Db.GetVariantLay(blockId, variantKey, out jt, out gp);
        var spec = SpecForSet(SizeSets.BondCodeOf(k), sizes, jt, gp);
        // Shares apply only to Random Length and are parsed against the number of sizes. A missing
        // "rl_shares" key leaves raw null.
        if (spec != null && k == SetKind.RandomLength)
        {
            string valsLabel;
            string raw;
            Db.VariantValsOf(blockId, variantKey, out valsLabel).TryGetValue("rl_shares", out raw);
            spec.Shares = RandomLength.ParseShares(raw, sizes.Length);
        }
        if (spec == null)
        { f.Refusal = name + "'s sizes do not read as a set."; return f; }

        // Set patterns are always laid at angle 0, whatever the pattern record says.
        f.Spec = spec; f.BondAngle = 0;
        if (!LayPattern.Module(spec).Fits)               
        { f.Misfit = true; f.Refusal = MisfitSentence(spec); }
        return f;
    }
    }
}
