using System.Collections.Generic;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Kerbs
{
    /// <summary>
    /// One catalogued member of a kerb family, as the kerb plugin reads it: its CODE, its own
    /// VARIANT key and id, its dimensions (Spec) and the PIECE it takes.
    /// </summary>
    public sealed class KerbMember
    {
        public string VariantKey = "";
        public string VariantId = "";
        /// <summary>The catalogue 'code' — the supplier's handle: "AР03".</summary>
        public string Code = "";
        public KerbSpec Spec;
        /// <summary>
        /// With no spec the member counts as a straight.
        /// </summary>
        public string Piece { get { return Spec != null ? Spec.Piece : "straight"; } }
        /// <summary>What the member is known by: the code, else the piece's word.</summary>
        public string Mark
        {
            // When the member has no code, it is known by its piece's word.
            get { return !string.IsNullOrEmpty(Code) ? Code : KerbVals.PieceWord(Piece); }
        }

        public static KerbMember Of(string variantKey, string variantId, string code,
                                    IDictionary<string, string> vals)
        {
            // Null keys, ids and codes are stored as empty strings, so later lookups and labels
            // never see null.
            return new KerbMember { VariantKey = variantKey ?? "", VariantId = variantId ?? "",
                                    Code = code ?? "", Spec = KerbSpec.Of(variantKey, vals) };
        }
        public static KerbMember Of(string itemId, string variantKey, string variantId, string code,
                                    IDictionary<string, string> vals)
        {
            return new KerbMember { VariantKey = variantKey ?? "", VariantId = variantId ?? "",
                                    Code = code ?? "", Spec = KerbSpec.Of(itemId, variantKey, vals) };
        }
    }
}
