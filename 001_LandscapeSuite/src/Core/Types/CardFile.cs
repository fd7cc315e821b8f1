namespace LandscapeSuite.Core.Types {
    /// The kinds of card.
    public enum CardKind { Plant, Furniture, Code, Variant, Item }

    /// How a facing is given.
    public enum FacingWay { Degrees, TowardPath, AwayFromPath, None }

    /// What one row on a flight card is.
    public enum FlightRowKind { Number, Slope, Rails, Nosing, Led, OpenEdge, Groove, Item, Said }

    /// The group names on a type card.
    public static class TypeGroup {
        /// <summary>
        /// These strings are group titles on a type card, so a rename changes what the card shows.
        /// </summary>
        public const string Family = "The Family";
        public const string Piece = "This Piece";
        public const string WorkedOut = "Worked Out";
        public const string UsedBy = "Used By";
    }

    /// What one row on a type card is.
    public enum TypeRowKind { Number, Profile, Piece, Side, Matches, Count, Length, Size }
}
