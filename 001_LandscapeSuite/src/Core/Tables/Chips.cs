namespace LandscapeSuite.Core.Tables {
    /// What the table is a table of.
    ///   Sheet     the things on one sheet
    ///   Project   the things across the whole project
    public enum TableScope { Sheet, Project }

    /// What the table is drawn as.
    ///   Table    a table
    ///   Legend   a legend, each item shown once with its name and a sample
    ///   Board    a board
    public enum TableAs { Table, Legend, Board }

    /// The colour of a table's title band.
    public enum TableColour { Off, Pale, Full }

    /// What each column holds.
    ///   Words     a piece of writing
    ///   Number    a figure
    ///   Code      a short code
    ///   Picture   a picture
    public enum ColKind { Words, Number, Code, Picture, Property }

    /// How a cell's text is aligned.
    public enum CellAlign { Left, Center, Right }

    /// How a coloured cell is drawn.
    ///   Field     a plain block of colour
    ///   Strip     a full strip
    ///   Steps     bands across its width
    public enum SwatchKind { Field, Strip, Steps }

    /// A picture's own fit to its cell.
    ///   Margin    the whole image, shrunk to fit inside the margins
    ///   Fill      the cell filled, the extra cropped off
    public enum PictureFit { Margin, Fill }

    /// Which way a table is given.
    ///   Drawing   drawn in the drawing
    ///   Excel     a workbook
    ///   Csv       a CSV file
    ///   Copy      a plain list on the clipboard
    public enum WayOut { Drawing, Excel, Csv, Copy, Folder }
}
