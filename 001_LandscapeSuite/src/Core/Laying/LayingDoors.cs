using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>One press: a key, an optional number and a step.</summary>
    public sealed class LayPress
    {
        public string Key;
        public double? Number;
        public double Step;
        public override string ToString() => Key + (Number.HasValue ? " " + Number.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "") + (Step != 0 ? " step " + Step.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
    }

    /// <summary>A preset picked in a browser: its item, its variant and its name.</summary>
    public sealed class LayPave
    {
        public string ItemId, Name;
        public string VariantKey = "";
        public override string ToString() => (Name ?? ItemId) + " · " + VariantKey;
    }

    /// <summary>What a way in does: which part's tab opens, and whether it comes for an out-of-date lay, a new area or a border only.</summary>
    public sealed class LayDoorRoute
    {
        public LayDoor Door;
        public LayPart Part;
        public bool OutOfDate;
        public bool NewArea;
        public bool PieceWithoutArea;
        public bool BorderOnly;
        /// <summary>The command every way in runs.</summary>
        public string Command = LayingDoors.Lslay;
        public override string ToString() => Door + " → " + Command + " " + Part + (OutOfDate ? " Δ" : "") + (NewArea ? " new area" : "") + (BorderOnly ? " border only" : "");
    }

    /// <summary>The ways into the laying command: the route each door takes and the pick waiting for the next run.</summary>
    public static class LayingDoors
    {
        // The command every way in runs.
        public const string Lslay = "LSLAY";
        // The two windows' older commands.
        public const string LayWindow = "LSLAYWINDOW";
        public const string BorderWindow = "LSBORDERWINDOW";
        public static readonly string[] Fallbacks = { LayWindow, BorderWindow };

        static readonly object Gate = new object();
        static LayDoorRoute _next;
        static object _nextIds;
        static object _nextDb;
        static LayPave _pave;
        static LayPress _press;
        static string _nextShape;

        public static LayDoorRoute Route(LayDoor door)
        {
            // Doors not listed below keep the default: the Field part, with no flags set.
            var r = new LayDoorRoute { Door = door, Part = LayPart.Field };
            switch (door)
            {
                case LayDoor.BorderTyped:
                case LayDoor.CardBorder:    r.Part = LayPart.Band; break;
                case LayDoor.CardTile:      r.Part = LayPart.Piece; break;
                case LayDoor.Pave:          r.NewArea = true; break;
                case LayDoor.HealthReLay:   r.OutOfDate = true; break;
                case LayDoor.HealthBorder:  r.Part = LayPart.Band; r.OutOfDate = true; break;
                case LayDoor.BackFromPiece: r.Part = LayPart.Piece; break;
                case LayDoor.HealthShape:   r.Part = LayPart.Shape; break;
                // The Border door is the only one that sets BorderOnly, and it also opens a new
                // area.
                case LayDoor.Border:        r.Part = LayPart.Band; r.NewArea = true; r.BorderOnly = true; break;
            }
            return r;
        }

        /// <summary>The route of every door, in the order of the enum.</summary>
        public static List<LayDoorRoute> Table()
            => Enum.GetValues(typeof(LayDoor)).Cast<LayDoor>().Select(Route).ToList();

        /// <summary>How the last take came: typed, a door without areas, a door with its areas, or a door whose areas belong to another drawing.</summary>
        public enum TakeWas { Typed, NoAreas, Taken, OtherDrawing }

        public static void Next(LayDoor door, object db, object ids)
        {
            // A new door replaces any waiting one and drops a pending pave pick. The press and
            // shape are left as they are.
            lock (Gate) { _next = Route(door); _nextDb = db; _nextIds = ids; _pave = null; }
        }

        public static LayDoorRoute Take(object db, out object ids)
            => Take(db, out ids, null);

        /// <summary>Take the waiting door. When its areas belong to a drawing other than the given one, they are dropped here.</summary>
        public static LayDoorRoute Take(object db, out object ids, Func<object, object, bool> sameDrawing)
        {
            lock (Gate)
            {
                // Taking always empties the slot, so a door is used by one run at most.
                var r = _next; var d = _nextDb; ids = _nextIds; _next = null; _nextDb = null; _nextIds = null;
                LastTake = r == null ? TakeWas.Typed : ids == null ? TakeWas.NoAreas : TakeWas.Taken;
                // With nothing waiting, the run counts as typed, and ids is null even if ids were
                // left over.
                if (r == null) { ids = null; return Route(LayDoor.Typed); }
                // Areas from another drawing are dropped, but the route is still returned, so its
                // tab still opens.
                if (ids != null && d != null && !SameDrawing(d, db, sameDrawing)) { ids = null; LastTake = TakeWas.OtherDrawing; return r; }
                return r;
            }
        }

        /// <summary>How the last take came; Typed when nothing was waiting.</summary>
        public static TakeWas LastTake { get; private set; }

        public static bool SameDrawing(object a, object b, Func<object, object, bool> same)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            if (same == null) return a.Equals(b);
            // A comparer that throws counts as a different drawing, so the ids are dropped rather
            // than the take failing.
            try { return same(a, b); } catch { return false; }
        }

        public static string NoProjectWords(string whose) => string.IsNullOrEmpty(whose)
            ? "no project is open — open one from Projects, then LSLAY again. Nothing was laid."
            : "no project is open — this drawing is " + whose + "'s. Open " + whose + " from Projects, then LSLAY again. Nothing was laid.";

        /// <summary>Whether a door is waiting.</summary>
        public static bool Waiting { get { lock (Gate) return _next != null; } }

        public static void Clear()
        {
            lock (Gate) { _next = null; _nextDb = null; _nextIds = null; _nextShape = null; _pave = null; _press = null; }
        }

        /// <summary>The pick from the pavings browser: which preset, in which of its variants.</summary>
        public static void NextPave(object db, string itemId, string variantKey, string name)
        {
            // A pave pick carries no areas, and a null variant becomes "" so that ToString and
            // later lookups never see null.
            lock (Gate) { _next = Route(LayDoor.Pave); _nextDb = db; _nextIds = null; _pave = new LayPave { ItemId = itemId, VariantKey = variantKey ?? "", Name = name }; }
        }

        /// <summary>Take the pick and clear it.</summary>
        public static LayPave TakePave() { lock (Gate) { var p = _pave; _pave = null; return p; } }

        /// <summary>The pick from the borders browser: which border preset, in which of its variants, and the areas it is for.</summary>
        public static void NextBorder(object db, string itemId, string variantKey, string name, object ids)
        {
            // A border pick clears any waiting press, because a press belongs only to a laid-area
            // door.
            lock (Gate) { _next = Route(LayDoor.Border); _nextDb = db; _nextIds = ids; _press = null; _pave = new LayPave { ItemId = itemId, VariantKey = variantKey ?? "", Name = name }; }
        }

        /// <summary>A laid area's door: its areas and the press that came with it.</summary>
        public static void NextLaidArea(object db, object ids, LayPress press)
        {
            lock (Gate) { _next = Route(LayDoor.LaidArea); _nextDb = db; _nextIds = ids; _pave = null; _press = press; }
        }

        /// <summary>Take the waiting press and clear it.</summary>
        public static LayPress TakePress() { lock (Gate) { var p = _press; _press = null; return p; } }

        /// <summary>The shape id the next run opens with.</summary>
        public static void NextShape(string id) { lock (Gate) { _nextShape = id; } }

        /// <summary>Take the waiting shape id and clear it.</summary>
        public static string TakeShape()
        {
            lock (Gate) { var s = _nextShape; _nextShape = null; return s; }
        }
    }
}
