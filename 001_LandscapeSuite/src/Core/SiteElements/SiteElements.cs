using System.Collections.Generic;

namespace LandscapeSuite.Core.SiteElements {
    /// What a picture element is.
    public enum PicKind { Rect, Line, Path, Ellipse, Text }

    /// How a site row asks for its value.
    ///   Number     a number
    ///   Pair       a pair
    ///   Choice     one of two
    ///   Part       one of a row of parts
    ///   Count      a count
    ///   Words      typed words
    ///   List       one of a small list, picked
    public enum SiteRowKind { Number, Pair, Choice, Part, Count, Words, List }
}
