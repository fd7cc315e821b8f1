namespace LandscapeSuite.Core
{
    /// <summary>
    /// The words the drawing's differences are said in: what a style conflict is about (its
    /// kind as the Delta reads it) and what a drifted tag is (its fault's kind).
    /// </summary>
    public static class DeltaWords
    {
        /// <summary>What a style conflict of a kind is about.</summary>
        public static string What(string kind)
        {
            switch ((kind ?? "").Trim())
            {
                case "sym": return "the symbol";
                case "h1": return "the Background hatch";
                case "h2": return "the Overlay hatch";
                case "ph": return "the plant's hatch";
                case "lay": return "the laid pattern";
                case "border": return "the border";
                case "layer": return "the layer";
                case "ovr": return "a colour, linetype or weight not ByLayer";
                case "scale": return "the scale";
                case "code": return "the code";
                case "miss": return "a variant no longer on the project";
                case "share": return "a symbol worn by another item";
                case "block": return "the block";
                default: return string.IsNullOrWhiteSpace(kind) ? "a style" : kind.Trim();
            }
        }

        /// <summary>What a drifted tag is, in the words a row lists it by.</summary>
        public static string TagSubject(string kind, bool isArea, bool isCount, bool targetGone)
        {
            string thing = isArea ? "hatch" : "plant";
            switch ((kind ?? "").Trim())
            {
                case "orphan": return targetGone ? "tags whose " + thing + " is gone" : "tags that name nothing";
                case "relink": return "tags naming another " + thing + " than the one they point at";
                case "drift": return "tags pointing off their " + thing;
                case "follow": return "group lines that did not follow their plants";
                case "wireorphan": return "group lines with no tag";
                case "linegone": return "group tags whose line is gone";
                case "text": return isCount ? "tags whose count differs" : "tags whose words differ";
                case "canttell": case "unjudged": return "tags that could not be read";
                case "miscount": return "group tags with the wrong count";
                case "item": return "tags on a replaced " + thing;
                case "mismatch": return "tags on the wrong item";
                default: return targetGone ? "tags whose " + thing + " is gone" : "tags that drifted";
            }
        }
    }
}
