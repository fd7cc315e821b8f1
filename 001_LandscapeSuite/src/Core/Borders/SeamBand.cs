using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    /// <summary>
    /// What the borders on the two sides decide by themselves. Unit, Lay and Sits apply to one
    /// band; UnitB, LayA and LayB apply only to two.
    /// </summary>
    public sealed class SeamResolution
    {
        public SeamBands Bands;
        public SeamWhy Why;

        public BorderUnit Unit;
        public BorderLay? Lay;
        public SeamSits? Sits;

        public BorderUnit UnitB;
        public BorderLay? LayA;
        public BorderLay? LayB;
    }

    public sealed class SeamChoice
    {
        /// <summary>
        /// Null fields mean not overridden; Effective then takes the resolution's value.
        /// </summary>
        public SeamBands? Bands;
        public BorderUnit Unit;
        public BorderUnit UnitB;
        /// <summary>The one course, used when the seam is laid as a single band.</summary>
        public BorderLay? Lay;
        public SeamSits? Sits;
        /// <summary>
        /// Used only when Sits is SetBack: the band's centre distance into A, mm.
        /// </summary>
        public double SetBack = 700;

        /// <summary>
        /// Any field that was set marks the setting as the user's own. SetBack does not count,
        /// since it always has a value.
        /// </summary>
        public bool Any => Bands != null || Unit != null || UnitB != null || Lay != null || Sits != null;
    }

    /// <summary>What will really be laid, once the resolution and the override are
    /// read against one another — what the prompt says and what the printout draws.
    /// Nothing here is stored: the override is the record.</summary>
    public sealed class SeamSetting
    {
        public SeamBands Bands;
        public BorderUnit Unit;
        public BorderUnit UnitB;
        /// <summary>The one course, used when the seam is laid as a single band.</summary>
        public BorderLay Lay;
        public BorderLay LayA;
        public BorderLay LayB;
        public SeamSits Sits;
        public double SetBack;
        /// <summary>
        /// True when the grip carries any override at all.
        /// </summary>
        public bool Own;
    }

    /// <summary>One run of pieces at the seam — how far it lies from the common line,
    /// and what it is made of.</summary>
    public sealed class SeamBandSpec
    {
        public BorderUnit Unit;
        public BorderCourse Course;
        /// <summary>Signed distance of the band's edges from the common line, towards A
        /// (+) and towards B (-).</summary>
        public double O0, O1;
        /// <summary>
        /// Midline of the band: InA with d=300 gives 0 and 300, so 150.
        /// </summary>
        public double Offset => (O0 + O1) / 2.0;
    }

    public sealed class SeamResult
    {
        /// <summary>The area the bands take out of each field.</summary>
        public double GivesA;
        public double GivesB;

        /// <summary>How deep the bands reach into each field.</summary>
        public double FieldEdgeA;
        public double FieldEdgeB;

        /// <summary>The gap between the common line and a band set back into A. Null
        /// unless there is one.</summary>
        public List<LayPt> SetBackStrip;

        public List<BorderPiece> Pieces = new List<BorderPiece>();
        public List<SeamBandSpec> Bands = new List<SeamBandSpec>();

        /// <summary>Where the seam falls: where the fields meet, between bands, at a
        /// band's edge, or under the stone.</summary>
        public SeamSite Site;

        /// <summary>Length of the common line.</summary>
        public double Length;

        public BorderTally Tally => BorderTally.Of(Pieces);
    }
}
