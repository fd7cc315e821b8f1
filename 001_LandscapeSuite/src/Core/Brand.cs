using System;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The two product builds — ONE plugin, TWO front doors. <see cref="Verdra"/> is the build switch;
    /// every rebadging surface asks this ONE class. The Landscape Suite build is the default.
    /// </summary>
    public static class Brand
    {
        /// <summary>The build switch — true for the Verdra brand, false for Landscape Suite.</summary>
        public static readonly bool Verdra;

        /// <summary>The product promise.</summary>
        public const string Promise = "The Whole Site, Drawn Right";

        /// <summary>The sales site — same wording in both builds.</summary>
        public const string Site = "sales-site.example";

        /// <summary>The shared supported-versions line — identical in both builds.</summary>
        public const string ForLine = "for AutoCAD® 2020–2027 · plain AutoCAD, Civil 3D later";

        /// <summary>Deep green #14684F — against near-white.</summary>
        public const string Deep = "#14684F";
        /// <summary>Mint #4FC3A1 — dark ground.</summary>
        public const string Mint = "#4FC3A1";
        /// <summary>Mark grey #5B6862.</summary>
        public const string MarkGrey = "#5B6862";

        // — voice words, switched ONCE here: Product is the product-name voice, Full is the About line,
        // the plugin voice and the bundle description.

        /// <summary>The product word in product-name voice ("Landscape Suite" LS · "Verdra" Verdra).</summary>
        public static string Product { get { return ProductFor(Verdra); } }
        /// <summary>About line / plugin voice / bundle words (LS "Landscape Suite" · Verdra "Verdra · Landscape Suite").</summary>
        public static string Full { get { return FullFor(Verdra); } }
        /// <summary>The Main tab label: LS "Landscape Suite" · Verdra "Verdra · Landscape Suite".</summary>
        public static string TabMain { get { return TabMainFor(Verdra); } }
        /// <summary>The Sheets tab label: LS "LS Sheets" · Verdra "Verdra Sheets".</summary>
        public static string TabSheets { get { return TabSheetsFor(Verdra); } }
        /// <summary>The Editor Console line prefix: LS "[Landscape Suite]" · Verdra "[Verdra]".</summary>
        public static string LinePrefix { get { return LinePrefixFor(Verdra); } }
        /// <summary>The landing folder: the build's product name.</summary>
        public static string ThisPcFolder { get { return ThisPcFolderFor(Verdra); } }
        /// <summary>The Explorer Inbox folder name: the build's product name + " Inbox".</summary>
        public static string InboxFolder { get { return InboxFolderFor(Verdra); } }
        /// <summary>The bundle's one-line description.</summary>
        public static string BundleDescription { get { return BundleDescriptionFor(Verdra); } }
        /// <summary>
        /// The bundle's Build string (pure): LS "Landscape Suite (20–27)" · Verdra "Verdra · Landscape Suite (20–27)" —
        /// the full name and the supported range. Never a date.
        /// </summary>
        public static string BundleBuild(string years) { return BundleBuildFor(Verdra, years); }

        /// <summary>PRODUCT voice is pure const data: LS "Landscape Suite" · Verdra "Verdra".</summary>
        public static string ProductFor(bool verdra)
        {
            // Every product-name surface below derives from this and FullFor, so a rename here
            // reaches the console prefix and folders alike.
            return verdra ? "Verdra" : "Landscape Suite";
        }

        /// <summary>ABOUT/plugin/bundle voice is pure: LS "Landscape Suite" · Verdra "Verdra · Landscape Suite".</summary>
        public static string FullFor(bool verdra)
        {
            // The Verdra build still carries the Landscape Suite name after its own.
            return verdra ? "Verdra · Landscape Suite" : "Landscape Suite";
        }

        // — tabs and labels

        /// <summary>Main tab label is the full name.</summary>
        public static string TabMainFor(bool verdra) { return FullFor(verdra); }
        /// <summary>Sheets tab label: "LS Sheets" · "Verdra Sheets".</summary>
        public static string TabSheetsFor(bool verdra) { return verdra ? "Verdra Sheets" : "LS Sheets"; }
        /// <summary>Console line prefix mirrors the product voice.</summary>
        public static string LinePrefixFor(bool verdra) { return "[" + ProductFor(verdra) + "]"; }
        /// <summary>Landing folder mirrors the build's product name.</summary>
        public static string ThisPcFolderFor(bool verdra) { return ProductFor(verdra); }
        /// <summary>Explorer Inbox folder — the product name + " Inbox".</summary>
        public static string InboxFolderFor(bool verdra) { return ProductFor(verdra) + " Inbox"; }
        /// <summary>Bundle description mirrors Full.</summary>
        public static string BundleDescriptionFor(bool verdra) { return FullFor(verdra) + " - library, standards and automation for landscape engineering"; }

        /// <summary>Build string: the full name + the build's own supported range.</summary>
        public static string BundleBuildFor(bool verdra, string years) { return FullFor(verdra) + " (" + years + ")"; }

        /// <summary>
        /// Parse a "#RRGGBB" hex into an R,G,B triple (pure).
        /// Malformed input returns all zeroes, never throws.
        /// </summary>
        public static byte[] Rgb(string hex)
        {
            // The array starts at zero, so every early return yields black (0,0,0).
            var c = new byte[3];
            try
            {
                // TrimStart removes any number of leading '#', so "##14684F" also parses.
                string h = (hex ?? "").TrimStart('#');
                // Only six hex digits are accepted; short forms like "#FFF" and an alpha channel
                // give zeroes.
                if (h.Length != 6) return c;
                // A bad hex digit throws partway through; the catch resets all three bytes so no
                // half-parsed colour escapes.
                for (int i = 0; i < 3; i++) c[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            }
            catch { c = new[] { (byte)0, (byte)0, (byte)0 }; }
            return c;
        }

        /// <summary>The styled Editor Console line (pure) ("\n[Voice] text\n" shape, voice per build).</summary>
        public static string Line(string text)
        {
            // The leading and trailing newlines keep the message on its own console line, apart
            // from the prompt.
            return "\n" + LinePrefix + " " + text + "\n";
        }

        /// <summary>Write one styled Editor Console line in the current build's prefix (no-op on a null editor).</summary>
        public static void Say(Autodesk.AutoCAD.EditorInput.Editor ed, string text)
        {
            if (ed == null) return;
            // Errors from writing to the console are swallowed so a message never breaks the
            // command that calls it.
            try { ed.WriteMessage(Line(text)); } catch { }
        }
    }
}
