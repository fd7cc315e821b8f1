using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>
    /// THE BRICK KINDS a title block is built from. ONE list — the palette, the factory and
    /// the summaries all read it, so a choice and its reading cannot fall apart.
    ///
    /// Kinds are strings; nothing else converts them into a Kind.
    /// </summary>
    public static class TbBricks
    {
        // ---- THE KINDS: a STRING, ON PURPOSE ------------------------------------------------
        public const string ProjectName = "projectName"; // the job, words
        /// <summary>
        /// These ids are compared as plain ordinal strings across the palette, factory and size
        /// code; renaming one changes saved bricks' meaning.
        /// </summary>
        public const string Client = "client";           // the job's owner
        public const string Party = "party";             // a consultant — role chosen
        public const string ProjectImage = "projectImage";   // the job's picture — fit or fill
        public const string KeyMap = "keyMap";           // where THIS cut sits in the job
        public const string Notes = "notes";             // a notes list — words
        public const string NorthArrow = "northArrow";   // the viewport's twist
        public const string Scale = "scale";             // the viewport's scale
        public const string Date = "date";               // the issue's date or today
        public const string Stage = "stage";             // what is this set FOR
        public const string Title = "title";             // the drawing's title
        public const string Number = "number";           // the name convention
        public const string RevLetter = "revLetter";     // THE current issue
        public const string RevTable = "revTable";       // the project's issues, all of them
        public const string People = "people";           // the job's roles
        public const string Stamp = "stamp";             // a seal or a signature cell
        public const string FreeText = "freeText";       // ANY words the user types
        public const string Logo = "logo";               // a logo picture
        public const string Spacer = "spacer";           // an empty cell, to hold space

        // ---- THE SOURCES: WHERE A BRICK'S WORDS COME FROM --------------------------------
        public const string SrcProject = "project";
        public const string SrcSheet = "sheet";
        public const string SrcIssue = "issue";
        public const string SrcPeople = "people";   // the job's People, role picked in the brick
        public const string SrcParties = "parties"; // the job's Client, and its consultants
        public const string SrcFree = "free";       // nothing behind it

        // ---------- THE PALETTE --------------------------------------------------------------
        public sealed class Kind
        {
            /// <summary>
            /// Id is one of the kind constants above; Of finds a Kind by it.
            /// </summary>
            public string Id;
            public string Name;
            public string Group;     // a palette heading
            public string Source;    // SrcFree, or the area the words come from
            public string Hint;      // one line, under the palette — what the brick draws with
            public bool Required;    // it should be on the sheet
            /// <summary>
            /// A kind's stretch weight, 0 taking none; only the Spacer has 3.
            /// </summary>
            public int Stretch;      // how much surplus block space it takes: 0…3
            public string Colour;    // "#rrggbb", the brick's face
            /// <summary>
            /// Each pair is copied into a new brick's options; a pair that is not exactly two
            /// strings is skipped.
            /// </summary>
            public string[][] Options; // default option pairs, [name, default]
            public Kind() { }
        }

        static Kind K(string id, string name, string group, string src, string colour,
                      bool req, int stretch, string hint, params string[][] opts)
        {
            // A kind given no option pairs gets an empty array, so the factory can loop over
            // Options without a null check.
            return new Kind { Id = id, Name = name, Group = group, Source = src, Colour = colour,
                Required = req, Stretch = stretch, Hint = hint, Options = opts ?? new string[0][] };
        }

        /// <summary>
        /// Palette order follows this array; each Group should be one of Groups for the kind to
        /// appear under a heading.
        /// </summary>
        public static readonly Kind[] All = new[]
        {
            K(ProjectName, "Project Name", "Project", SrcProject, "#2f6fb0", true, 0,
                "Project Info ▸ Name · one or two lines",
                new[] { new[] { "lines", "1" } }),
            K(FreeText, "Free Text", "Project", SrcFree, "#607d8b", false, 0,
                "any words, typed once per project or per sheet · or a source picked from Project Info or the sheet (Your Own Brick)",
                new[] { new[] { "text", "" }, new[] { "per", "job" }, new[] { "source", "" } }),
            K(Title, "Drawing Title", "Sheet", SrcSheet, "#388e3c", true, 0,
                "the title in words · 1–3 lines",
                new[] { new[] { "lines", "2" } }),
            K(Number, "Drawing Number", "Sheet", SrcSheet, "#1b5e20", true, 0,
                "the Name Convention's recipe · cells per part, or one line",
                new[] { new[] { "split", "convention" } }),
            K(Scale, "Scale", "Sheet", SrcSheet, "#2f7a3d", true, 0,
                "from the viewport · \"As Shown\" when mixed",
                new[] { new[] { "mixed", "As Shown" }, new[] { "bar", "no" } }),
            K(RevLetter, "Revision Letter", "Issue", SrcIssue, "#e65100", true, 0,
                "letters (A, B…) or numbers (0, 1…) · plain or in a triangle",
                new[] { new[] { "look", "plain" } }),
            K(RevTable, "Revision Table", "Issue", SrcIssue, "#ef6c00", false, 1,
                "rows · the template's Top-Down or Bottom-Up · columns No. · Date · Description · By",
                new[] { new[] { "rows", "6" }, new[] { "cols", "no,date,desc,by" } }),
            K(Date, "Date", "Issue", SrcIssue, "#b07000", true, 0,
                "the template's pattern · the last issue, or today",
                new[] { new[] { "from", "issue" } }),
            K(Stage, "Stage", "Issue", SrcIssue, "#c77c00", true, 0,
                "the project stage or the issue purpose",
                new[] { new[] { "from", "stage" } }),
            K(People, "People", "People and Parties", SrcPeople, "#7a4fb0", false, 0,
                "roles from Project Info ▸ People (Drawn By, Checked By…), names picked at Issue or on the sheet",
                new[] { new[] { "roles", "Drawn By;Checked By" } }),
            K(Client, "Client / Owner", "People and Parties", SrcParties, "#3b7dd8", false, 0,
                "the client's name · address lines 0–4 · logo left, right or none",
                new[] { new[] { "lines", "2" }, new[] { "logo", "right" } }),
            K(Party, "Party (Consultant)", "People and Parties", SrcParties, "#5c8fd6", false, 0,
                "the role word (his own) · name · address lines · a logo zone",
                new[] { new[] { "role", "Consultant" }, new[] { "lines", "2" }, new[] { "logo", "right" } }),

            K(ProjectImage, "Project Image", "Pictures", SrcProject, "#c2185b", false, 2,
                "a picture of the project · fit or fill",
                new[] { new[] { "fit", "fit" } }),
            K(KeyMap, "Key Map", "Pictures", SrcSheet, "#0097a7", false, 2,
                "\"you are here\": the site and this sheet's cut, from the Key Plan"),
            K(NorthArrow, "North Arrow", "Pictures", SrcSheet, "#6d4c41", false, 0,
                "a symbol, turned to the viewport's twist",
                new[] { new[] { "symbol", "" } }),
            K(Logo, "Logo", "Pictures", SrcFree, "#455a64", false, 0,
                "a vector block or a picture, fixed",
                new[] { new[] { "file", "" } }),

            K(Notes, "General Notes", "Other", SrcFree, "#00838f", false, 2,
                "a notes list, numbered or not · per project or per sheet",
                new[] { new[] { "text", "" }, new[] { "numbered", "yes" }, new[] { "per", "job" } }),
            K(Stamp, "Stamp / Signature", "Other", SrcFree, "#8e24aa", false, 2,
                "an empty box, a seal or a signature line",
                new[] { new[] { "look", "box" } }),
            K(Spacer, "Spacer", "Other", SrcFree, "#9e9e9e", false, 3,
                "an empty cell to hold space"),
        };

        public static readonly string[] Groups =
        {
            "Project", "Sheet", "Issue", "People and Parties", "Pictures", "Other",
        };

        // the text sizes a brick can step through
        public static readonly double[] TextSteps = { 1.8, 2.5, 3.5, 5.0 };

        // ---------- THE LOOKUPS ----------------------------------------------------------------
        public static Kind Of(string id)
        {
            // A linear search; an unknown or null id gives null.
            foreach (Kind k in All) if (k.Id == id) return k;
            return null;
        }

        // the kind's name, or the id itself for a kind not in the list
        public static string NameOf(string id)
        {
            Kind k = Of(id);
            return k != null ? k.Name : (id ?? "");
        }

        public static bool IsPicture(string id) =>
            id == ProjectImage || id == KeyMap || id == NorthArrow || id == Logo;

        // ---------- THE FACTORY ---------------------------------------------------------------
        public static TbBrick New(TbTemplate t, string kind, string area, int col, int row,
                                  int colSpan, int rowSpan)
        {
            // An unknown kind becomes a Spacer, so a brick is always made.
            Kind k = Of(kind) ?? Of(Spacer);
            var b = new TbBrick
            {
                Id = t != null ? t.NewId() : "b1",
                Kind = k.Id,
                Area = area == "band" ? "band" : "strip",
                Col = col, Row = row,
                ColSpan = Math.Max(1, colSpan), RowSpan = Math.Max(1, rowSpan),
                Label = k.Id == Spacer ? "" : DefaultLabel(k.Id),
                ShowLabel = k.Id != Spacer,
                Required = k.Required,
                TextMm = k.Id == ProjectName || k.Id == Number || k.Id == Title ? 3.5 : 2.5,
                LabelMm = 1.8,
            };
            foreach (string[] o in k.Options)
                if (o != null && o.Length == 2) b.Opt[o[0]] = o[1];
            return b;
        }

        public static string DefaultLabel(string kind)
        {
            switch (kind)
            {
                case ProjectName: return "PROJECT";
                case Client: return "CLIENT";
                case Party: return "CONSULTANT";
                case ProjectImage: return "";
                case KeyMap: return "KEY PLAN";
                case Notes: return "GENERAL NOTES";
                case NorthArrow: return "";
                case Scale: return "SCALE";
                case Date: return "DATE";
                case Stage: return "STAGE";
                case Title: return "DRAWING TITLE";
                case Number: return "DRAWING NO.";
                case RevLetter: return "REV.";
                case RevTable: return "REVISIONS";
                case People: return ""; // the block already carries the roles as its words
                case Stamp: return "STAMP";
                case FreeText: return ""; // the user's own words, not a box's
                case Logo: return "";
                default: return "";
            }
        }

        // ---------- SIZE ARITHMETIC -----------------------------------------------------------
        // The least height a brick needs, in mm.
        public static double MinHeight(TbBrick b)
        {
            if (b == null) return 0;
            if (b.Kind == Spacer) return 0; // holds nothing
            int lines = Lines(b);
            // The label band is 1.6 times its text height: 1.8 mm gives 2.88 mm.
            double head = b.ShowLabel && !string.IsNullOrEmpty(b.Label) ? b.LabelMm * 1.6 : 0;
            if (IsPicture(b.Kind) || b.Kind == Notes || b.Kind == Stamp)
                return Math.Max(10, head + 8);
            if (b.Kind == RevTable)
                return head + (b.OptionInt("rows", 6) + 1) * Math.Max(4, b.TextMm * 1.6);
            // Each line takes twice its text height, plus 2 mm: a 2-line title at 3.5 mm with a
            // 1.8 mm label gives 2.88 + 14 + 2 = 18.88 mm.
            return head + lines * (2 * b.TextMm) + 2;
        }

        public static int Lines(TbBrick b)
        {
            if (b == null) return 0;
            switch (b.Kind)
            {
                // Clamped to 1–2 lines whatever the option holds.
                case ProjectName: return Math.Max(1, Math.Min(2, b.OptionInt("lines", 1)));
                // Clamped to 1–3 lines.
                case Title: return Math.Max(1, Math.Min(3, b.OptionInt("lines", 2)));
                // At least one line even with no roles set.
                case People: return Math.Max(1, Roles(b).Count);
                case Party:
                // One line for the name plus 0–4 address lines.
                case Client: return 1 + Math.Max(0, Math.Min(4, b.OptionInt("lines", 2)));
                case Stamp: return 0; // a box, written by hand
                case Spacer:
                case KeyMap:
                case ProjectImage:
                case NorthArrow:
                case Logo: return 0; // a picture's height is its surplus space
                default: return 1;
            }
        }

        public static List<string> Roles(TbBrick b)
        {
            var o = new List<string>();
            if (b == null) return o;
            // Roles are split on ';', with blank parts dropped and the rest trimmed; a missing
            // option gives an empty list.
            foreach (string part in (b.Option("roles", "") ?? "").Split(';'))
                if (!string.IsNullOrWhiteSpace(part)) o.Add(part.Trim());
            return o;
        }
    }

    /// <summary>ONE fact found while applying a title block: a refusal, or something carried.</summary>
    public sealed class TbFinding
    {
        public bool Stops;       // a refusal; otherwise a carry
        public bool CanFill;     // the wizard can fill it — treated as missing, never "broken"
        public string Path = ""; // the block file or the layout it sits in
        public string Layout = "";
        public string Tag = "";   // the block's TAG — never its words
        public string Brick = "";
        public string Kind = "";
        public string Found = ""; // what the file carries
        public string Expected = "";
        public string Sentence = ""; // past tense, the user's words only
        public TbFinding() { }
    }
}
