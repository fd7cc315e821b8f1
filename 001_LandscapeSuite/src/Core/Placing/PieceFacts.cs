/*
 * Holds what is known about one piece, a light or furniture, and derives from it whether the piece
 * has a front, why it has none, its default facing, and for a light the pool diameter and beam
 * sentence. The derived properties chain: Aimed feeds HasFront, which feeds FrontWhy and
 * DefaultFacing, so a change to Kind, BeamDeg or NoFront shifts all of them together.
 */
#nullable disable
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace LandscapeSuite.Core.Placing
{
    // Everything the dialog needs to know about the piece, gathered once.
    public sealed class PieceFacts
    {
        public const string Light = "light";
        public const string Furn = "furn";

        public string Kind { get; set; }                 // light or furn
        /// <summary>
        /// Kind is compared exactly and case-sensitively, so any other value, null included, counts
        /// as furniture.
        /// </summary>
        public bool IsLight { get { return Kind == Light; } }
        public string VariantId { get; set; }
        public string ArticleCode { get; set; }

        public double BeamDeg { get; set; }              // 0 = unknown
        public double ThrowMm { get; set; }              // 0 = none on the card
        public string BeamLayer { get; set; }
        public bool ConeOn { get; set; }
        public string BeamWhy { get; set; }

        public string SizeId { get; set; }
        public double SpanM { get; set; }

        public bool KeepName { get; set; }

        public bool NoFront { get; set; }
        public string NoFrontWhy { get; set; }

        public bool TreeHosted { get; set; }

        public string Shelf { get; set; }

        public double ProvidesPer { get; set; }

        public string ProvidesWord { get; set; }
        /// <summary>
        /// A piece counts as a stand only when ProvidesWord is exactly "bikes".
        /// </summary>
        public bool IsStand { get { return ProvidesWord == "bikes"; } }

        /// <summary>
        /// Only a beam strictly between 0 and 355 degrees is aimed; 355 and up is treated as all
        /// round. For example, 30 gives true, while 0 and 360 give false.
        /// </summary>
        public bool Aimed { get { return IsLight && BeamDeg > 0 && BeamDeg < 355; } }

        public bool HasFront
        {
            // A light's front follows its beam; furniture has a front unless NoFront is set.
            get { return IsLight ? Aimed : !NoFront; }
        }

        public string FrontWhy
        {
            get
            {
                if (HasFront) return null;
                return IsLight
                    ? (BeamDeg >= 355 ? "360°: no front" : "No beam: no front")
                    : (string.IsNullOrEmpty(NoFrontWhy) ? "Round: no front" : NoFrontWhy);
            }
        }

        public Facing DefaultFacing
        {
            // With no front the facing is None; otherwise a light faces Along the way and other
            // pieces FacePath.
            get { return !HasFront ? Facing.None : IsLight ? Facing.Along : Facing.FacePath; }
        }

        public bool FrontIsPlusX { get { return IsLight; } }

        // The pool's diameter: twice the throw. Zero when the card keeps none.
        public double PoolDiaMm(string unit)
        {
            // For example, a light with a throw of 4000 gives 8000. A non-light or a zero throw
            // gives 0.
            return IsLight && ThrowMm > 0 ? 2 * ThrowMm : 0;
        }

        // One line in the Code card's own words – and the reason, where there's none.
        public string BeamWords(string unit)
        {
            if (!IsLight) return null;
            // The negated test also sends a NaN throw to this branch. The card's own BeamWhy wins
            // over the stock sentence.
            if (!(ThrowMm > 0)) return BeamWhy ?? "No throw on the Code card: the spacing is yours. The Code card's cone cells set it.";
            return "From its beam: "
                + (BeamDeg > 0 ? BeamDeg.ToString("0.#", CultureInfo.InvariantCulture) + "°" : "no spread")
                + ", throw " + FurnitureShapes.Show(ThrowMm, unit) + " → pool Ø "
                + FurnitureShapes.Show(2 * ThrowMm, unit);
        }
    }
}
