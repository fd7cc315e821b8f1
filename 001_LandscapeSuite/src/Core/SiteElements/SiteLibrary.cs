using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>The library half of Site Elements' doors: every wiring verdict
    /// reduces to pure words here.
    /// <para>All PURE: the wiring walks the library cards and hands column maps, words and
    /// boxes in.</para></summary>
    public static class SiteLibrary
    {
        /// <summary>The manager's own words: a type is the library's DEFINITION; a project takes
        /// its own copy and gets its own code (19.4.5).</summary>
        public const string Foot = "The library's own type. A project that takes it gets its own copy and gives it a code.";

        /// <summary>The New Like This door's own words (shared by the types sheet and the
        /// library card). One truth.</summary>
        public const string NewLikeThis = "New Like This…";

        /// <summary>The Delete words (shared by the types sheet and the library card).</summary>
        public const string Delete = "Delete";

        /// <summary>The New Type button's own words (19.5.A).</summary>
        public const string NewType = "＋ New Type ▾";

        /// <summary>The four card words a type's New Type desk drafts on (Wall, Fence or Gate,
        /// Channel — and Planter) and the head each opens above: the menu's words ARE the heads'
        /// cards' words, known in two places (SiteDoors.CardOfHead's).</summary>
        public static readonly string[] NewTypeMenu = new[] { "Wall", "Fence or Gate", "Channel", "Planter" };

        /// <summary>The menu word → the head its desk opens above; "" for a word the site does
        /// not menu, the caller's honest fall-through.</summary>
        public static string HeadOfMenu(string word)
        {
            switch (word ?? "")
            {
                case "Wall": return "Walls";
                case "Fence or Gate": return "Fences and Gates";
                case "Channel": return "Channels";
                case "Planter": return "Planters";
                default: return "";
            }
        }

        /// <summary>The library card's own words: its comparison facets.</summary>
        public const string BuiltOfFacet = "builtof";
        public const string HeightFacet = "height";
        public const string FinishFacet = "finish";
        public const string OnTopFacet = "ontop";
        public const string RetainsFacet = "retains";
        public const string LoadFacet = "load";

        /// <summary>The retaining facet's two sides: a wall holds soil or stands free.</summary>
        public const string HoldsSoil = "Holds Soil", FreeStanding = "Free-Standing";

        /// <summary>Whether a field is compared between library and project (20.1.3's list): not
        /// the name, the library origin, the part wears (part_*) or the coping press control.
        /// One truth the card, the button and the subject's handover card share.</summary>
        public static bool Compared(string field)
        {
            string f = field ?? "";
            // The empty field name is never compared, so a blank key cannot make two maps differ.
            if (f.Length == 0 || f == "type_name" || f == "from_library") return false;
            if (f.StartsWith("part_", StringComparison.Ordinal)) return false;
            // Coping press is left out, like the part wears, so it never makes a copy look
            // changed.
            if (f == "~coping_press") return false; // the coping family's line-managed control (CopingFamily)
            return true;
        }

        /// <summary>The field maps' honest word (nulls and padding erased — the importer's rule).</summary>
        private static string Of(IDictionary<string, string> d, string k)
        {
            string v;
            // A missing key, a null value and spaces all read as "", so these never count as a
            // difference.
            return d != null && d.TryGetValue(k, out v) ? (v ?? "").Trim() : "";
        }

        /// <summary>The differing compared fields between the library's own map and the
        /// project's own copy (20.1.3's rule), in ordinal field-name order.</summary>
        public static List<string> Differs(IDictionary<string, string> library, IDictionary<string, string> project)
        {
            SortedSet<string> codes = new SortedSet<string>(StringComparer.Ordinal);
            // Keys are taken from both maps, so a field present on only one side is compared
            // against "".
            if (library != null) foreach (string k in library.Keys) if (Compared(k)) codes.Add(k);
            if (project != null) foreach (string k in project.Keys) if (Compared(k)) codes.Add(k);
            // For example, "height" of "900" against " 900 " is the same; "900" against "1000" is
            // listed.
            return codes.Where(k => !string.Equals(Of(library, k), Of(project, k), StringComparison.Ordinal)).ToList();
        }

        /// <summary>The card's button and badge — left null ("—") unless the project copy came
        /// from the library and the library map is known.</summary>
        public static bool? Same(IDictionary<string, string> library, IDictionary<string, string> project)
        {
            // Only a copy that names its library origin can be compared; any other copy gets no
            // badge.
            if (project == null || Of(project, "from_library").Length == 0) return null;
            // An empty library map means the library side is unknown, not that every field
            // differs.
            if (library == null || library.Count == 0) return null;
            return Differs(library, project).Count == 0;
        }

        /// <summary>Update Project from Library's bundle, scoped to the DIFFERING fields: the
        /// library's own words in.</summary>
        public static List<KeyValuePair<string, string>> Update(IDictionary<string, string> library, IDictionary<string, string> project)
        {
            // A field only the project has is sent as "", taking the project's value back to the
            // library's blank.
            return Differs(library, project).Select(k => new KeyValuePair<string, string>(k, Of(library, k))).ToList();
        }

        /// <summary>One face's honest word: clad wins, else the finish's own word.</summary>
        private static string FaceWord(WallCard w, string which)
        {
            RunPart p = which == "A" ? w.CladA : w.CladB;
            // A set cladding part outranks the face's finish choice.
            if (p != null && p.Set) return "clad";
            string sel = w.Choice(which == "A" ? "wall_face_a" : "wall_face_b");
            return SiteVals.Word(WallVals.Finishes, WallVals.FinishWords, sel).ToLowerInvariant();
        }

        /// <summary>Both faces joined for the sheet's own line: "rendered" or "rendered and clad".</summary>
        public static string FacesWords(WallCard w)
        {
            if (w == null) return "";
            string a = FaceWord(w, "A") ?? "", b = FaceWord(w, "B") ?? "";
            // Equal faces are said once, so two rendered faces read "rendered", not "rendered and
            // rendered".
            return a == b ? a : a + " and " + b;
        }

        /// <summary>The sheet's line 2: kind · height · faces for a wall; kind · height for a
        /// fence — the manager's own reading, shared.</summary>
        public static string Line2(SiteCard card)
        {
            WallCard w = card as WallCard;
            if (w != null) return SiteVals.Word(WallVals.Builds, WallVals.BuildWords, w.BuiltOf)
                                  + " · " + MadeUnits.Box(w.H) + " high · " + FacesWords(w);
            GateCard g = card as GateCard;
            // The Gate test comes before the Fence test, so a Gate is worded by its own Summary.
            if (g != null) return g.Summary; // Gate's own words
            FenceCard f = card as FenceCard;
            if (f != null) return SiteVals.Word(FenceVals.Kinds, FenceVals.KindWords, f.Kind)
                                  + " · " + MadeUnits.Box(f.H) + " high";
            ChannelCard ch = card as ChannelCard;
            if (ch != null) return ch.Load + " · " + MadeUnits.Box(ch.W) + " × " + MadeUnits.Box(ch.D) + " · "
                                   + SiteVals.Word(ChannelVals.Kinds, ChannelVals.KindWords, ch.Kind);
            PlanterCard p = card as PlanterCard;
            if (p != null) return SiteVals.Word(PlanterVals.Builds, PlanterVals.BuildWords, p.BuiltOf)
                                  + " · " + p.SizeSaid + " · " + MadeUnits.Box(p.H) + " high";
            // Any other card: its own Summary — or none.
            return card == null ? "" : card.Summary;
        }

        /// <summary>The card's own number for the HEIGHT band facet, NaN when it has none (a
        /// channel's is its depth).</summary>
        public static double Height(SiteCard card)
        {
            WallCard w = card as WallCard; if (w != null) return w.H;
            GateCard g = card as GateCard; if (g != null) return g.H;
            FenceCard f = card as FenceCard; if (f != null) return f.H;
            PlanterCard p = card as PlanterCard; if (p != null) return p.H;
            // A channel gives its depth, so its height band is placed by depth.
            ChannelCard c = card as ChannelCard; if (c != null) return c.D; // depth is the channel's size
            return double.NaN;
        }

        /// <summary>A face's honest finish chip: a clad face is "Clad", else the finish's own
        /// word.</summary>
        private static string FinishChip(WallCard w, string which)
        {
            RunPart p = which == "A" ? w.CladA : w.CladB;
            if (p != null && p.Set) return "Clad";
            return SiteVals.Word(WallVals.Finishes, WallVals.FinishWords, w.Choice(which == "A" ? "wall_face_a" : "wall_face_b"));
        }

        /// <summary>The card's own signature by the chip vocabulary (20.1.3's facet list): a wall
        /// its build, its faces, its top and its ground; a planter its build; a channel its load
        /// class. Any other card carries none.</summary>
        public static Dictionary<string, string[]> Facets(SiteCard card)
        {
            Dictionary<string, string[]> f = new Dictionary<string, string[]>(StringComparer.Ordinal);
            WallCard w = card as WallCard;
            if (w != null) { f[BuiltOfFacet] = new[] { SiteVals.Word(WallVals.Builds, WallVals.BuildWords, w.BuiltOf) };
                // Two faces with the same chip give one entry, so a wall rendered on both sides
                // carries "Rendered" once.
                f[FinishFacet] = new[] { FinishChip(w, "A"), FinishChip(w, "B") }.Distinct().ToArray();
                f[OnTopFacet] = new[] { SiteVals.Word(WallVals.Tops, WallVals.TopWords, w.TopKind) };
                // The wall returns here, so the Planter and Channel facets are never added to it.
                f[RetainsFacet] = new[] { w.Retaining ? HoldsSoil : FreeStanding }; return f; }
            // The Planter card's library signature — the sibling of the Wall's.
            PlanterCard p = card as PlanterCard;
            if (p != null) { f[BuiltOfFacet] = new[] { SiteVals.Word(PlanterVals.Builds, PlanterVals.BuildWords, p.BuiltOf) };
                return f; }
            ChannelCard c = card as ChannelCard;
            if (c != null) { f[LoadFacet] = new[] { c.Load }; return f; }
            return f;
        }

        /// <summary>BuiltOf's words as rendered on the chips.</summary>
        public static readonly string[] BuiltOfWords = new[] { "Brick", "Block", "Stone", "Gabion", "Concrete", "Corten", "Timber" };

        /// <summary>A wall face's own words — the field's chip words rendered exactly.</summary>
        public static readonly string[] FinishWords = new[] { "Fair Faced", "Rendered", "Painted", "Board Marked", "Clad" };

        /// <summary>The height bands (20.1.3's list): lower-inclusive, upper-exclusive, with
        /// their words beside them.</summary>
        public static readonly double[][] HeightBands = new[] { new[] { 0d, 600d }, new[] { 600d, 1200d }, new[] { 1200d, 2000d }, new[] { 2000d, 1e9 } };

        /// <summary>
        /// Index for index, these words name the bands in HeightBands, so both arrays must stay the
        /// same length and order.
        /// </summary>
        public static readonly string[] HeightWords = new[] { "under 0.6 m", "0.6 – 1.2 m", "1.2 – 2.0 m", "over 2.0 m" };

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }


    /// <summary>A run met by another: its line, the width picked for it, and the wall's
    /// sort, build and name.</summary>
    public sealed class MeetOther
    {
        /// <summary>The run the client drew and the width picked for it.</summary>
        public LandscapeSuite.Core.Access.KerbLine Line;
        public double WidthMm;
        public string Sort = "", BuiltOf = "", Name = "";
    }
}
