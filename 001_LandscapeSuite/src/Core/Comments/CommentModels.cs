using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Comments
{
    /// <summary>
    /// A spot on a comment line: where in the drawing somebody has a note.
    /// <see cref="X0"/>/<see cref="Y0"/>-<see cref="X1"/>/<see cref="Y1"/> is the box drawn there.
    /// </summary>
    public sealed class CommentSpot
    {
        public string Drawing = "";
        public string Space = "Model";
        public double X0, Y0, X1, Y1;
        public string Corners = "";
        public double ViewCx, ViewCy, ViewH, ViewW, Twist;
        public double TargetX, TargetY, TargetZ;
        /// <summary>
        /// DirZ defaults to 1 so an unset spot looks straight down the Z axis.
        /// </summary>
        public double DirX, DirY, DirZ = 1;
        public string Ucs = "";
        public string UcsName = "";
        public string Layers = "";
        /// <summary>What the printed view scales its drawing to inside the box.</summary>
        public double PlotScale;

        /// <summary>What the UCS reads as in words, for the row. Named ones say their name; a UCS that has never been named is an angle — <see cref="UcsWordsOf"/>.</summary>
        public string UcsWords { get { return UcsWordsOf(UcsName, Ucs); } }

        /// <summary>A UCS's words from its name and its nine numbers. A name given always leads; an unnamed one reads as the angle of its X axis.</summary>
        public static string UcsWordsOf(string name, string nine)
        {
            var n = (name ?? "").Trim();
            var parts = (nine ?? "").Split(',');
            double xaX, xaY;
            // parts[3] and parts[4] are the X axis's x and y, so the string must have at least
            // nine comma-separated numbers.
            var hasX = parts.Length >= 9 && double.TryParse(parts[3], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out xaX) && double.TryParse(parts[4], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out xaY);
            // The name "World" in any case never stands as a name; it falls through to the angle,
            // or to "World" when no axis can be read.
            if (n.Length > 0 && !string.Equals(n, "World", StringComparison.OrdinalIgnoreCase)) return n;
            if (!hasX) return "World";
            // The values were already parsed into xaX and xaY above; this parses them again into x
            // and y.
            double x, y; double.TryParse(parts[3], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out x); double.TryParse(parts[4], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out y);
            // Angles within 0.005 of 360 would print as "360", so they are shown as 0. Example:
            // axis (0,-1) gives -90, shown as "270°".
            var a = Math.Atan2(y, x) * 180.0 / Math.PI; if (a < 0) a += 360; if (a >= 360 - 0.005) a = 0;
            return "Unnamed " + a.ToString("0.##", CultureInfo.InvariantCulture) + "°";
        }

        /// <summary>The box's middle, which is where a view centred on the mark is aimed at.</summary>
        public double Cx { get { return (X0 + X1) / 2; } }
        /// <summary>
        /// The midpoint is the same whichever corner is X0 or X1.
        /// </summary>
        public double Cy { get { return (Y0 + Y1) / 2; } }
        /// <summary>Whatever the people the note is for have answered about this spot.</summary>
        public string Things = "";
        public string Picture = "";
        public string FoundBy = "";
        public string Judge = "";
    }

    /// <summary>
    /// One line of a comment's file: a person saying something, or saying something about
    /// another person's answer.
    /// </summary>
    public sealed class CommentLine
    {
        public const string Snap = "snap";
        /// <summary>The comment's own words put right.</summary>
        public const string Edit = "edit";
        /// <summary>A second or more spot added to the same note.</summary>
        public const string AddSpot = "spot";
        public const string Fixed = "fixed";
        public const string Seen = "seen";
        public const string NotYet = "notyet", Done = "done", Left = "left", Reopen = "reopen";
        /// <summary>A cut bound to, or unbound from, a drawing.</summary>
        public const string Bound = "bound", Unbound = "unbound";
        public bool? BeforeIssue;
        /// <summary>When the line was written, in local time — the file holds it in UTC.</summary>
        public DateTime When
        {
            // An unreadable or empty Utc gives DateTime.MinValue, not an exception.
            get { DateTime t; return DateTime.TryParse(Utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t) ? t.ToLocalTime() : DateTime.MinValue; }
        }
        public string Id = "", Act = "", Seat = "", Name = "", Utc = "", Words = "";
        /// <summary>The line this answers. Empty on a line that stands alone.</summary>
        public string For = "", ForName = "", From = "", Reply = "";
        /// <summary>The spots the comment points at — one for a note about one thing, more for a note covering several.</summary>
        public List<CommentSpot> Spots = new List<CommentSpot>();
        /// <summary>The note's photos.</summary>
        public List<string> Photos = new List<string>();
        /// <summary>On an act that is about a drawing rather than a note — <see cref="Bound"/>/<see cref="Unbound"/> — the handles it is about and which drawing on.</summary>
        public string BindDrawing = "", BindHandles = "", BindLetter = "";
        public string Row = "", RowIn = "";
    }

    /// <summary>
    /// A note that a cut was bound, read back from a comment file's lines.
    /// </summary>
    public sealed class CommentBinding
    {
        public DateTime When;
        public string Drawing = "";
        public string Handles = "";
        public string Letter = "";
        public string By = "";
    }
}
