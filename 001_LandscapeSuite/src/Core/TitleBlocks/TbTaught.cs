using System;
using System.Linq;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>
    /// One box of the title block as it has been taught: what it prints, where it
    /// comes from, and how its text sits.
    /// </summary>
    public sealed class TbTaught
    {
        public string Id = "";                       // d1, d2… as they arrived
        public string Name = "";                     // "Project Name", "Author"
        public string Label = "";                    // "Project" : what the block calls it
        public string Value = "";                    // the block's own default
        public string Kind = Words;
        public int Cell = -1;                        // the ledger cell it wears, or -1
        public string Group = "project";             // "team" for CONSULTANT and CLIENT

        public const string Words = "words";
        public const string Logo = "logo";
        public const string Same = "same";

        public const string Taught = "taught";
        public const string Guess = "guess";
        public const string Asked = "asked";

        public const string LogoOwner = "owner";
        public const string LogoConsultant = "mainconsultant";
        public const string LogoOffice = "office";

        // What to write here: "words", "logo" or "same".
        public string Prints = "words";
        public string From = "";                     // a caption of the source
        public bool IsWords { get { return Prints == Words; } }
        public bool IsLogo { get { return Prints == Logo; } }

        public double X, Y, W, H;                    // mm from the block's corner
        public bool Drawn;
        public TbSit Sit = new TbSit();
        public string Size { get { return Mm1(W) + " × " + Mm1(H) + " mm"; } }

        // Whose logo this is: "owner", "mainconsultant" or "office".
        public string LogoOf = LogoOwner;
        /// <summary>
        /// Unknown owners are shown as written, and a blank one as the owner, so "client" and
        /// "youroffice" read the same as the stored constants.
        /// </summary>
        public static string LogoName(string of)
        {
            switch (TbLogos.Slug(of))
            {
                case LogoOwner: case "client": return "The Owner";
                case LogoConsultant: return "Main Consultant";
                case LogoOffice: case "youroffice": return "Your Office";
            }
            return (of ?? "").Trim().Length == 0 ? "The Owner" : (of ?? "").Trim();
        }
        /// <summary>
        /// Unlike LogoName, a blank value here gives an empty role, not "Owner".
        /// </summary>
        public static string LogoRole(string of)
        {
            switch (TbLogos.Slug(of))
            {
                case LogoOwner: case "client": return "Owner";
                case LogoConsultant: return "Main Consultant";
                case LogoOffice: case "youroffice": return "Office";
            }
            return (of ?? "").Trim();
        }

        public string SameWords = "";        // what "same" always sets

        // "taught" | "guess" | "asked"
        public string State = "taught";
        public string Note = "";

        // What it says in one line.
        public string Says()
        {
            // An open question overrides what the box prints, so guessed and asked boxes always
            // show their note.
            if (State == "guess") return "guess: " + Note;
            if (State == "asked") return Note;
            if (IsLogo) return "A Logo · " + Size + " · " + LogoName(LogoOf);
            if (Prints == Same)
                return SameWords.Length == 0 ? "Empty Space" : "Always the Same";
            return (From.Length == 0 ? "Your Words" : From)
                + " · " + TbFace.Num(Sit.Height, "0.#") + " mm"
                + " · " + TbSit.PastName(Sit.Past);
        }

        /// <summary>
        /// Sit is mutable and shared by reference after MemberwiseClone, so it is copied
        /// separately.
        /// </summary>
        public TbTaught Copy()
        {
            var c = (TbTaught)MemberwiseClone();
            c.Sit = Sit.Copy();
            return c;
        }

        internal static string Mm1(double d)
            => d.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }
}
