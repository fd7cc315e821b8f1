using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // One layer as the book has it: a name, whether it prints, its colour, linetype and lineweight as
    // the standard carries them, what it is for, and the kinds it holds. What a project overrides of the
    // colour, linetype and weight is held separately, beside the standard's reading.
    public sealed class BookLayer
    {
        public string Name = "";
        public string Group = "";
        public bool Plot = true;
        public List<string> Lands = new List<string>();
        public List<BookKind> Kinds = new List<BookKind>();
        public string Description = "";
        /// <summary>
        /// These come from the standard and are empty when it gives nothing.
        /// </summary>
        public string Color = "";      public string Linetype = ""; public string Weight = "";   // the standard's reading
        /// <summary>
        /// Empty means the project keeps the standard's value; the *For methods rely on this.
        /// </summary>
        public string PColor = "";     public string PLinetype = ""; public string PWeight = ""; // this project's difference

        public bool InStandard;
        // Kinds another office's book carries that this standard does not.
        public List<BookKind> OfficeOnly = new List<BookKind>();

        // What the standard carries differs from the project's own
        public bool Differs { get { return StandardBook.Differs(Color, Linetype, Weight, PColor, PLinetype, PWeight); } }
        // how many kinds differ, counting each kind only another office carries
        public int KindsDiffer { get { return Kinds.Count(k => k.Differs) + OfficeOnly.Count; } }

        // what the drawing is held at, as this project defines it: its own difference first, the standard
        // where it is silent. With no project these are the standard.
        public string ColorFor(bool project) { return project && PColor.Length > 0 ? PColor : Color; }
        public string LinetypeFor(bool project) { return project && PLinetype.Length > 0 ? PLinetype : Linetype; }
        public string WeightFor(bool project) { return project && PWeight.Length > 0 ? PWeight : Weight; }
    }

    // One purpose a layer carries: its domain, its kind, and the office whose book it comes from.
    public sealed class BookKind
    {
        public string Domain = "", Kind = "", Office = "";
        public bool Differs;
        public string Label { get { return Domain + " · " + Kind; } }
    }
}
