using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    // The way a piece of furniture is put down — one place, by plain name, so the Placing
    // panel's first choice and the command an item's own context menu offers are the SAME
    // list in the SAME words.
    //
    // Every row places NEW pieces.
    /// <summary>
    /// Placing way.
    /// </summary>
    public sealed class PlacingWay
    {
        // Id is what the Items program calls the same thing; Command is the operator's door.
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        public string Id { get; private set; }
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Gets or sets the glyph.
        /// </summary>
        public string Glyph { get; private set; }
        /// <summary>
        /// Gets or sets the command.
        /// </summary>
        public string Command { get; private set; }
        /// <summary>
        /// Gets or sets the line.
        /// </summary>
        public string Line { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlacingWay"/> class.
        /// </summary>
        /// <param name="id">Id.</param>
        /// <param name="name">Name.</param>
        /// <param name="glyph">Glyph.</param>
        /// <param name="command">Command.</param>
        /// <param name="line">Line.</param>
        public PlacingWay(string id, string name, string glyph, string command, string line)
        {
            Id = id;
            Name = name;
            Glyph = glyph;
            Command = command;
            Line = line;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Placing ways.
    /// </summary>
    public static class PlacingWays
    {
        // The id is the same name the Items program speaks: "place" | "path" | "fill" | "edge".
        // "path" is what the dialogue calls a line.
        /// <summary>
        /// Defines the <see cref="Place"/>.
        /// </summary>
        public const string Place = "place";
        /// <summary>
        /// Defines the <see cref="Path"/>.
        /// </summary>
        public const string Path = "path";
        /// <summary>
        /// Defines the <see cref="Fill"/>.
        /// </summary>
        public const string Fill = "fill";

        // The commands behind the ways.
        /// <summary>
        /// Defines the <see cref="PlaceCmd"/>.
        /// </summary>
        public const string PlaceCmd = "LSPLACE";
        /// <summary>
        /// Defines the <see cref="AlongCmd"/>.
        /// </summary>
        public const string AlongCmd = "LSALONG";
        /// <summary>
        /// Defines the <see cref="FillCmd"/>.
        /// </summary>
        public const string FillCmd = "LSFILL";

        // A clump: three, five or seven at a click.
        /// <summary>
        /// Defines the <see cref="Clump"/>.
        /// </summary>
        public const string Clump = "clump";
        /// <summary>
        /// Defines the <see cref="ClumpCmd"/>.
        /// </summary>
        public const string ClumpCmd = "LSCLUMP";

        // A hedge: a band along a line, counted from its length.
        /// <summary>
        /// Defines the <see cref="Hedge"/>.
        /// </summary>
        public const string Hedge = "hedge";
        /// <summary>
        /// Defines the <see cref="HedgeCmd"/>.
        /// </summary>
        public const string HedgeCmd = "LSHEDGE";

        // Round an edge: one on every corner of an outline.
        /// <summary>
        /// Defines the <see cref="Edge"/>.
        /// </summary>
        public const string Edge = "edge";
        /// <summary>
        /// Defines the <see cref="EdgeCmd"/>.
        /// </summary>
        public const string EdgeCmd = "LSEDGE";

        // A wall's own way — a fence stands on the wall run it is put on. Offered to fences only.
        /// <summary>
        /// Defines the <see cref="OnWall"/>.
        /// </summary>
        public const string OnWall = "onwall";
        /// <summary>
        /// Defines the <see cref="OnWallCmd"/>.
        /// </summary>
        public const string OnWallCmd = "LSONWALL";

        /// <summary>
        /// Forms or returns takes.
        /// </summary>
        /// <param name="t">T.</param>
        /// <param name="wayId">Way id.</param>
        /// <returns>The result.</returns>
        public static bool Takes(PlacingType t, string wayId)
        {
            if (t == null)
            {
                // With no type chosen yet every way is offered.
                return true;
            }

            // A paving line lays itself along its path and nowhere else.
            if (PlacingRoads.IsPaving(t))
            {
                // A paving line answers only to "lay", which is not the Id of any way in All or of
                // the on-wall way, so For offers paving only its current way.
                return string.Equals(wayId, "lay", StringComparison.OrdinalIgnoreCase);
            }

            // A fence stands on a wall; no other piece is asked about walls at all.
            if (string.Equals(wayId, OnWall, StringComparison.OrdinalIgnoreCase))
            {
                // Checked before the kind table so the on-wall way is decided by fence alone,
                // whatever PlacingKinds says of "onwall".
                return IsFence(t);
            }

            return PlacingKinds.Takes(PlacingKinds.Of(t), wayId);
        }

        // The ways a thing can be put down, in display order. `current` is how the item was
        // drawn: it stays offered whatever the kind, so a change never strands a person off
        // the end of the list.
        /// <summary>
        /// Returns the ways for a type.
        /// </summary>
        /// <param name="t">T.</param>
        /// <param name="current">Current.</param>
        /// <returns>The result.</returns>
        public static List<PlacingWay> For(PlacingType t, string current)
        {
            var ways = new List<PlacingWay>();
            foreach (var w in All)
            {
                // The current way is kept even when the kind no longer takes it, so an item drawn
                // one way still sees its own way listed.
                if (Takes(t, w.Id) || string.Equals(w.Id, current, StringComparison.OrdinalIgnoreCase))
                {
                    ways.Add(w);
                }
            }

            if ((t != null && Takes(t, OnWall)) || string.Equals(OnWall, current, StringComparison.OrdinalIgnoreCase))
            {
                ways.Add(OnWallWay);
            }

            return ways;
        }

        /// <summary>
        /// Returns the way with the id.
        /// </summary>
        /// <param name="id">Id.</param>
        /// <returns>The result.</returns>
        public static PlacingWay Of(string id)
        {
            foreach (var w in All)
            {
                if (string.Equals(w.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return w;
                }
            }

            // The on-wall way sits outside All, so it is looked up here by hand; an unknown id
            // gives null.
            if (string.Equals(OnWall, id, StringComparison.OrdinalIgnoreCase))
            {
                return OnWallWay;
            }

            return null;
        }

        /// <summary>
        /// Returns the way with the command.
        /// </summary>
        /// <param name="command">Command.</param>
        /// <returns>The result.</returns>
        public static PlacingWay OfCommand(string command)
        {
            foreach (var w in All)
            {
                if (string.Equals(w.Command, command, StringComparison.OrdinalIgnoreCase))
                {
                    return w;
                }
            }

            // As in Of: the on-wall command is outside All and is matched on its own. Commands
            // match ignoring case.
            if (string.Equals(OnWallCmd, command, StringComparison.OrdinalIgnoreCase))
            {
                return OnWallWay;
            }

            return null;
        }

        // The ways, in display order. One list of it.
        /// <summary>
        /// Gets the all.
        /// </summary>
        public static readonly List<PlacingWay> All = new List<PlacingWay>
        {
            new PlacingWay(Place,  "Place",      "▶", PlaceCmd,  "one at a time"),
            new PlacingWay(Path,   "Along a Path", "⇢", AlongCmd, "pick a line, set the spacing"),
            new PlacingWay(Fill,   "Fill an Area", "▦", FillCmd,  "at the planting density"),
            new PlacingWay(Edge,   "Round an Edge", "▢", EdgeCmd, "round an outline, one on every corner"),
            new PlacingWay(Clump,  "As a Clump", "✿", ClumpCmd,  "3, 5 or 7 at a click"),
            new PlacingWay(Hedge,  "As a Hedge", "≋", HedgeCmd,  "a band on its line, counted from its length"),
        };

        // The on-wall way, kept out of the list: it is offered to fences only.
        /// <summary>
        /// Gets the on wall way.
        /// </summary>
        public static readonly PlacingWay OnWallWay =
            new PlacingWay(OnWall, "On a Wall", "▔", OnWallCmd, "pick a wall run; the fence stands on it");

        public static bool IsFence(PlacingType t)
        {
            // Only hard pieces can be fences; the sort is asked only of those.
            if (t == null || PlacingKinds.Of(t) != "hard")
            {
                return false;
            }

            try
            {
                return string.Equals(HardKind.RunSort(t.ItemId, t.Pick), "Fence", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A piece whose sort cannot be read is not taken for a fence.
                return false;
            }
        }

        // Items names a way inside the kind it chose it from: an area, a line or an area's
        // edge. Here it is done — by the way's own Id.
        /// <summary>
        /// Returns the way for an Items verb.
        /// </summary>
        /// <param name="verb">Verb.</param>
        /// <returns>The result.</returns>
        public static PlacingWay FromItemsVerb(string verb)
        {
            // The verb is matched trimmed and in lower case, so " Area " reads as "area". An empty
            // or unknown verb gives null through Of.
            var v = (verb ?? "").Trim().ToLowerInvariant();
            switch (v)
            {
                case "area": return Of(Fill);
                case "line": return Of(Path);
                case "areaedge": return Of(Edge);
                // Any other verb is taken as a way Id already, including "clump", "hedge" and
                // "onwall".
                default: return Of(v);             // place · fill · path · edge
            }
        }

        // How the way's own word reads in a row's way column — read out of the way's own NAME,
        // so the column cannot drift from the dialog that draws the same row.
        /// <summary>
        /// Forms or returns row word.
        /// </summary>
        /// <param name="w">The w.</param>
        /// <returns>The result.</returns>
        public static string RowWord(PlacingWay w)
        {
            // A null way gives an empty word, not an exception.
            return w == null ? "" : PlacingFrame.KeyWord(w.Name);
        }

        /// <summary>
        /// Returns the index of the way with the id, or -1.
        /// </summary>
        /// <param name="id">Id.</param>
        /// <returns>The result.</returns>
        public static int IndexOf(string id)
        {
            // Searches All only, so "onwall" gives -1 even though Of finds it.
            for (int i = 0; i < All.Count; i++)
            {
                if (string.Equals(All[i].Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }
    }

}
