using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The lighting card's rules, said once so every window that shows
    /// the card reads them the same way.
    ///
    /// <para>The card is opened through four doors - <see cref="Door"/>.
    /// Which views it offers, which one it opens on, which button is the
    /// primary one and what the window is called are answered here.</para>
    ///
    /// <para>The views are listed in the order the row holds them:
    /// Photo, Plan, Beam. Plan is offered only from the Code and Placed
    /// doors.</para>
    /// </summary>
    public static class LightCardLaw
    {
        public enum Door { Library, Project, Code, Placed }
        public enum Scene { Uplight, Bollard, Projector, WallWasher, StepLight, Underwater, Pole, Linear }

        public const string Place = "▶ Place";
        public const string OpenTheProjectCard = "Open the Project Card";
        public const string ItsCodes = "Its Codes";
        public const string ItsCodesSub = "▸ opens the Code Card";
        public const string AddCode = "＋ Code";
        public const string AddAProductCode = "＋ Add a Product Code";
        public const string AddTheCode = "Add the Code";
        public const string WhatItIs = "What It Is";
        public const string Products = "Products";
        public const string WhatTheMakerPublishes = "What the Maker Publishes";
        public const string TheProductCode = "The Product Code";
        public const string FromTheCatalogue = "from the catalogue";
        public const string TheLightItMakes = "The Light It Makes";
        public const string TheBody = "The Body";
        public const string HowItDraws = "How It Draws";
        public const string SavesAsYouChoose = "saves as you choose";
        public const string HowItPlaces = "How It Places";
        public const string HowItPlacesSub = "what ▶ Place does";
        public const string DrawsAs = "Draws As";
        public const string ARun = "A Run";
        public const string APoint = "A Point";
        public const string Symbol = "Symbol";
        public const string Aim = "Aim";
        public const string BeamOnPlan = "Beam on Plan";
        public const string Tag = "Tag";
        public const string TagLook = "Tag Look…";
        public const string FromTheTrunk = "From the Trunk";
        public const string AlongAPath = "Along a Path";
        public const string ThisCodesFiles = "This Code's Files";
        public const string ThisCodesFilesSub = "its own, not the family's";
        public const string OnItsShelf = "On Its Shelf";
        public const string Documents = "Documents";
        public const string LibraryFoot = "The library's own record. A project that takes it gets its own copy.";
        public const string PointAtARow = "Point at a row: its part lights in the picture, and this line says what it is, with this card's numbers.";

        // Key prefixes of the per-code placing settings.
        public const string CutPrefix = "pj_lightcut_";
        public const string LongestPrefix = "pj_lightlongest_";
        public const string DriverPrefix = "pj_lightdriver_";
        public const string OffsetPrefix = "pj_lightoffset_";
        public const string PlacePrefix = "pj_lightplace_";
        public const string AimPrefix = "pj_lightaim_";
        public const string TrunkPrefix = "pj_lighttrunk_";
        public const string ApartPrefix = "pj_lightapart_";
        public const string FirstInPrefix = "pj_lightfirst_";

        public const double DefaultTrunkMm = 1000;
        public const double DefaultApartMm = 3000;
        public const double DefaultFirstInMm = 1500;

        // ---- wording -------------------------------------------------

        public static string[] Views(Door d)
        {
            // The Code and Placed doors show the drawing, so only they offer Plan; the order
            // Photo, Plan, Beam matches the row.
            if (d == Door.Code || d == Door.Placed)
                return new[] { "Photo", "Plan", "Beam" };
            return new[] { "Photo", "Beam" };
        }

        /// <summary>
        /// A run opens on Beam even from the Code and Placed doors, since its plan is a line; the
        /// Library and Project doors always open on Beam because they have no Plan view.
        /// </summary>
        public static string OpensOn(Door d, bool run)
            => (d == Door.Code || d == Door.Placed) ? (run ? "Beam" : "Plan") : "Beam";

        // Only the project door lists its codes on top.
        public static bool ListsCodesOnTop(Door d) => d == Door.Project;

        // The code and placed doors draw here.
        public static bool DrawsHere(Door d) => d == Door.Code || d == Door.Placed;

        // A run draws on the diagram, so it shows no placing section.
        public static bool ShowsHowItPlaces(Door d, bool run)
            => DrawsHere(d) && !run;

        /// <summary>
        /// Code places, Placed saves only the point opened, and the Library and Project doors save
        /// the record.
        /// </summary>
        public static string Primary(Door d)
            => d == Door.Code ? Place :
               d == Door.Placed ? "Save This One" : "Save";

        public static string WindowWord(Door d)
            => DrawsHere(d) ? "Code Card" : "Lighting Card";

        // The verb ▶ Place draws: a run and every word but Along a Path
        // place one point; Along a Path repeats along a path.
        public static string VerbFor(string placeWord, bool run)
        {
            if (run) return "place";
            // The comparison is ordinal and exact, so a word with other casing or spaces places
            // one point.
            if (!string.Equals(placeWord, PlaceWords[1], StringComparison.Ordinal))
                return "place";
            return "path";
        }

        // Stored key <-> Place word.
        public static readonly string[] PlaceWords = { "At a Point", "Along a Path", "At Each Tree" };
        /// <summary>
        /// A null, blank or unknown key reads as At a Point, so a stored value never fails to map.
        /// </summary>
        public static string PlaceWordOf(string key) =>
            ((key ?? "").Trim().ToLowerInvariant()) switch
            {
                "path" => PlaceWords[1],
                "tree" => PlaceWords[2],
                _ => PlaceWords[0]
            };

        // The key a Place word is stored as.
        public static string PlaceKeyOf(string word) =>
            string.Equals(word, PlaceWords[1], StringComparison.Ordinal) ? "path" :
            string.Equals(word, PlaceWords[2], StringComparison.Ordinal) ? "tree" : "point";

        // Aim's three answers and Beam on Plan's two.
        public static readonly string[] AimWords = { "Up", "At Its Tree", "As I Click" };
        /// <summary>
        /// These indexes are positional; other code that picks by index relies on this order.
        /// </summary>
        public static readonly string[] BeamOnPlanWords = { "Shown", "Not Shown" };

        // ---- gloss ---------------------------------------------------

        // What a value means, in a line under it.
        public static string Gloss(string key, string label, string value, string extra)
        {
            var v = (value ?? "").Trim();
            var words = CctWords(v);
            // The Kelvin reading and the colour words come from the value's first number, so
            // "3000/4000" reads as 3000 K, warm white.
            var read = First(v).Length > 0 ? First(v) + " K" : "—";
            // Only these three keys get their own wording; any other key falls through to label,
            // value and extra.
            return key switch
            {
                "cct" => "Colour Temperature — " + read + (words.Length > 0
                    ? ": the beam is drawn in its " + words + "." : "."),
                "drawsas" => "Draws As — " +
                    (v == ARun
                        ? "A Run: a line along the edge you pick."
                        : "A Point: one symbol each, with its aim."),
                "place" => v == PlaceWords[2]
                    ? "Place — At Each Tree: pick the trees; one goes " +
                      (string.IsNullOrEmpty(extra) ? "1.000" : extra) +
                      " from each trunk, aimed at it."
                    : v == PlaceWords[1]
                        ? "Place — Along a Path: one every " +
                          (string.IsNullOrEmpty(extra) ? "3.000" : extra) +
                          ", the ghosts."
                        : "Place — At a Point.",
                _ => label + " — " + (v.Length > 0 ? v : "—") +
                     (string.IsNullOrEmpty(extra) ? "" : " " + extra) +
                     (key == "lm" && TwoNumbers(v)
                         ? ": two numbers were here, which one?" : ".")
            };
        }

        // ---- product code schedule -----------------------------------

        // The one-line description of a product code.
        public static string CodeWhat(string brand, string fitting,
            string watt, string cct, string beam, string ip, bool run)
        {
            // Blank brand or fitting parts are dropped, so neither name adds a stray space.
            var name = string.Join(" ",
                new[] { brand, fitting }.Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s.Trim()));
            var parts = new List<string>();
            if (name.Length > 0) parts.Add(name);
            var w = First(watt);
            if (w.Length > 0) parts.Add(w + (run ? " W/m" : " W"));
            // A run has no beam foot, so its beam angle is left out of the line.
            if (!run)
            {
                var beamFoot = First(beam);
                if (beamFoot.Length > 0) parts.Add(beamFoot + "°");
            }
            var kelvin = First(cct);
            if (kelvin.Length > 0) parts.Add(kelvin + " K");
            var ipTag = (ip ?? "").Trim();
            // The IP tag is added once, upper-cased when it already starts with IP; otherwise "IP"
            // is put before it, so "67" becomes "IP67".
            if (ipTag.Length > 0)
                parts.Add(ipTag.StartsWith("IP", StringComparison.OrdinalIgnoreCase)
                    ? ipTag.ToUpperInvariant() : "IP" + ipTag);
            // Example: "Acme Spot · 6 W · 24° · 3000 K · IP67". Empty parts are skipped, and if
            // every part is empty the line is empty.
            return string.Join(" · ", parts);
        }

        // The library tile's foot: brand, family and how many codes.
        public static string LibraryWhat(string brand, string family, int codes)
        {
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(brand)) parts.Add(brand.Trim());
            if (!string.IsNullOrWhiteSpace(family)) parts.Add(family.Trim());
            // The count is always shown, even at zero; 1 takes the singular.
            parts.Add(codes + (codes == 1 ? " product code" : " product codes"));
            return string.Join(" · ", parts);
        }

        public static string FootLine(string code, int placed, bool run)
        {
            // The placeholder "—" counts as no code and reads as "this code".
            var which = string.IsNullOrEmpty(code) || code == "—"
                ? "this code" : code;
            // A count of zero or below reads as none placed.
            if (placed <= 0)
                return "None of " + which + " placed on this project yet"
                    + (run ? " · ▶ Place draws a run" : "");
            return which + " · " + placed + " placed on the project"
                + " · ▶ Place draws the next one";
        }

        // A placed point names what is opened: which code, in which drawing.
        public static string PlacedFoot(string code, string drawing)
        {
            var c = string.IsNullOrEmpty(code) || code == "—" ? "" : code;
            var f = (drawing ?? "").Trim();
            // The separator is added only when there is a code or a drawing, so an empty pair
            // gives just "Opened from the drawing".
            return "Opened from the drawing"
                + (c.Length + f.Length == 0 ? "" : " · ")
                + (c.Length == 0 ? "" : c)
                + (f.Length == 0 ? "" : (c.Length == 0 ? "" : " ") + "in " + f);
        }

        // The schedule code with the article's last four digits.
        public static string CodePill(string scheduleCode, string article)
        {
            var a = (article ?? "").Trim();
            // Example: article "123456789" gives "6789"; an article of four characters or fewer is
            // used whole.
            var four = a.Length > 4 ? a.Substring(a.Length - 4) : a;
            var sch = (scheduleCode ?? "").Trim();
            // With no schedule code the full article stands in its place, or "—" when it is empty
            // too.
            if (sch.Length == 0 || sch == "—") return a.Length == 0 ? "—" : a;
            return four.Length == 0 ? sch : sch + " · " + four;
        }

        // The foot of a code being added.
        public static string AddFoot(string code)
        {
            var c = (code ?? "").Trim();
            return (c.Length == 0 ? "New code" : "New code " + c)
                + " · Add the Code puts it in Products";
        }

        // ---- numbers -------------------------------------------------

        public static string First(string cell)
        {
            // A decimal comma becomes a point so "3,5" reads as 3.5; only the first unsigned
            // number is kept, so a minus sign is lost.
            var t = (cell ?? "").Replace(',', '.');
            var m = Regex.Match(t, "[0-9]+(\\.[0-9]+)?");
            return m.Success ? m.Value : "";
        }

        public static int NumberCount(string cell)
        {
            var t = (cell ?? "").Replace(',', '.');
            // This counts numbers the same way First reads them, so "1400, 3000" counts two.
            return Regex.Matches(t, "[0-9]+(\\.[0-9]+)?").Count;
        }

        // A band of numbers ("20–40°") is not a choice; two
        // unrelated numbers ("1400, 3000") are, and should be asked.
        public static bool TwoNumbers(string cell)
        {
            // A band such as "20–40°" or "20-40" is one answer; two numbers not shaped as a band
            // count as two choices.
            if (NumberCount(cell) <= 1) return false;
            return !Regex.IsMatch(cell ?? "",
                "^\\s*[0-9.,]+\\s*[-–]\\s*[0-9.,]+\\s*°?\\s*$");
        }

        // The value field is a number; the unit sits beside it.
        public static string WithUnit(string cell, string unit)
        {
            var v = First(cell);
            // When the cell has no number, its trimmed text is returned without a unit.
            return v.Length > 0 ? v + " " + unit : (cell ?? "").Trim();
        }

        public static string LumenUnit(bool run) => run ? "lm/m" : "lm";
        public static string WattUnit(bool run) => run ? "W/m" : "W";

        // True when the typed beam angle is more than half a degree off
        // the photometry's.
        public static bool BeamDiffers(string typed, double ldtDeg)
        {
            // A missing or zero photometry angle never counts as a difference.
            if (ldtDeg <= 0) return false;
            return double.TryParse(First(typed),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                && Math.Abs(v - ldtDeg) > 0.5;
        }

        // The kind of fitting, read from its type and shelf.
        public static Scene SceneOf(string shelf, string type)
        {
            // Type and shelf are searched together, so a word in either one decides.
            var t = ((type ?? "") + " | " + (shelf ?? "")).ToLowerInvariant();
            // The order of the tests decides overlaps: "linear uplight" is Linear, and a "pole
            // bollard" is Bollard, because Bollard is tested before Pole.
            if (t.Contains("linear") || t.Contains("strip") || t.Contains("tape")
                || t.Contains("flex") || t.Contains("led run")) return Scene.Linear;
            if (t.Contains("underwater") || t.Contains("pool") || t.Contains("fountain")
                || t.Contains("submers")) return Scene.Underwater;
            if (t.Contains("uplight") || t.Contains("in-ground") || t.Contains("inground")
                || t.Contains("in ground") || t.Contains("buried")) return Scene.Uplight;
            if (t.Contains("bollard")) return Scene.Bollard;
            // Any "wash", not only "wall washer", gives WallWasher.
            if (t.Contains("wash")) return Scene.WallWasher;
            if (t.Contains("step") || t.Contains("stair") || t.Contains("recessed wall")
                || t.Contains("marker")) return Scene.StepLight;
            if (t.Contains("pole") || t.Contains("column") || t.Contains("street")
                || t.Contains("post top") || t.Contains("lantern")) return Scene.Pole;
            // Anything not matched counts as a projector on a spike.
            return Scene.Projector;
        }

        public static string SceneWord(Scene s)
            => s switch
            {
                Scene.Uplight => "In-Ground Uplight",
                Scene.Bollard => "Bollard",
                Scene.WallWasher => "Wall Washer",
                Scene.StepLight => "Step Light",
                Scene.Underwater => "Underwater Light",
                Scene.Pole => "Pole Light",
                Scene.Linear => "Linear LED",
                _ => "Projector",
            };

        // Where the kind sits on a plot, in words.
        public static string SceneMount(Scene s)
            => s switch
            {
                Scene.Uplight => "flush in the ground",
                Scene.Bollard => "all round, low",
                Scene.WallWasher => "the wall face, even",
                Scene.StepLight => "on the tread",
                Scene.Underwater => "in the pool wall",
                Scene.Pole => "a wide pool, cut off above",
                Scene.Linear => "a step",
                _ => "on a spike",
            };

        // The note printed under the kind's title.
        public static string SceneNote(Scene s)
            => s switch
            {
                Scene.Uplight => "At its tree: 1.000 from the trunk, aimed up into the canopy",
                Scene.Linear => "Drawn under a step nosing: where it is mounted is the project’s",
                _ => SceneMount(s),
            };

        /// <summary>
        /// These default beam angles are in degrees and are used when the cell has no usable angle.
        /// </summary>
        public static double SceneBeam(Scene s)
            => s switch
            {
                Scene.Uplight => 24,
                Scene.Bollard => 70,
                Scene.Projector => 10,
                Scene.WallWasher => 60,
                Scene.StepLight => 90,
                Scene.Underwater => 30,
                Scene.Pole => 110,
                _ => 120,
            };

        // The kind's title line: its word, the beam angle, the colour
        // and the IP rating.
        public static string SceneTitle(Scene s, double beam, string cct,
            string ip)
        {
            var parts = new List<string> { SceneWord(s) };
            // A bollard lights all round, so its title gives no angle even when one is known.
            if (s == Scene.Bollard) parts.Add("all round");
            else if (beam > 0) parts.Add(beam.ToString("0.#", CultureInfo.InvariantCulture) + "°");
            var kelvin = First(cct);
            if (kelvin.Length > 0) parts.Add(kelvin + " K");
            var ipTag = (ip ?? "").Trim();
            if (ipTag.Length > 0)
                parts.Add(ipTag.StartsWith("IP", StringComparison.OrdinalIgnoreCase)
                    ? ipTag.ToUpperInvariant() : "IP" + ipTag);
            return string.Join(" · ", parts);
        }

        // The beam angle to draw: the cell's first number when it lies
        // in 1 to 360, else the scene's own.
        public static double BeamToDraw(string beamCell, Scene s)
        {
            // An angle of 0 or one above 360 falls back to the kind's default.
            if (double.TryParse(First(beamCell), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v)
                && v > 0 && v <= 360) return v;
            return SceneBeam(s);
        }

        // The beam's colour for a colour temperature; an unreadable
        // one is taken as 3000 K.
        public static int CctRgb(string cct)
        {
            // With no number, or a number of zero or below, the colour is taken as 3000 K, which
            // gives warm white.
            if (!double.TryParse(First(cct),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var k) || k <= 0)
                k = 3000;
            // The bands are inclusive at their upper edge: 2400 K is amber and 2401 K is warm
            // white.
            if (k <= 2400) return 0xFFC07A; // 2200 K amber
            if (k <= 3000) return 0xFFD39A; // 3000 K warm white
            if (k <= 3500) return 0xFFE2B8; // ~3500 K, between
            if (k <= 4000) return 0xFFF1DC; // 4000 K
            if (k <= 5000) return 0xEEF2FF; // 4500-5000 K
            return 0xDCE6FF;                // 5700 K cool
        }

        // What a colour temperature is, in words.
        public static string CctWords(string cct)
        {
            // Unlike CctRgb, an unreadable value gives no words rather than assuming 3000 K.
            if (!double.TryParse(First(cct), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var k) || k <= 0) return "";
            if (k <= 3000) return "warm white";
            if (k <= 4000) return "neutral white";
            return "cool white";
        }
    }
}
