using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The shared rules of the Items pane: which door a row opens, the wording of its messages, what the
    /// keys and drops mean, and the picture selection. Window-free (no WPF, no SQLite, no COM), so every
    /// surface that shows items answers the same way.
    /// </summary>
    public static class ItemsLaw
    {
        /// <summary>The fixed instruction on a picture button while nothing is picked to draw from.</summary>
        public const string PickOneToDraw = "Pick One to Draw";

        // ------------------------------------------------------------ the door
        /// <summary>The door a row opens on. A picture opens the card of its own domain; anything else,
        /// and any unknown domain, opens the Project Card.</summary>
        public static Door Opens(bool picture, string domain)
        {
            if (!picture)
                return Door.ProjectCard;
            switch (domain)
            {
                case "hard": return Door.VariantCard;
                case "light": return Door.CodeCard;
                case "soft": return Door.PlantCard;
                case "furn": return Door.SizeCard;
                default: return Door.ProjectCard;
            }
        }

        /// <summary>The door's name for a message.</summary>
        public static string DoorName(Door d)
        {
            switch (d)
            {
                case Door.VariantCard: return "Variant Card";
                case Door.CodeCard: return "Code Card";
                case Door.PlantCard: return "Plant Card";
                case Door.SizeCard: return "Size Card";
                default: return "Project Card";
            }
        }

        public enum Door { ProjectCard, VariantCard, CodeCard, PlantCard, SizeCard }

        // ------------------------------------------------------------ messages
        public const int AddedMarkMs = 4000;
        public const int PeekDwellMs = 400;

        /// <summary>A number with at most one decimal, no trailing ".0" and no grouping, in the invariant
        /// culture: a count reads 2, never "2.0" or "2,000".</summary>
        public static string Num(double d)
        {
            // "0.#" rounds to one decimal and drops a trailing zero: 2.0 reads "2", 2.25 reads
            // "2.3", 2000 reads "2000".
            return d.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>True when the count a line said and the count now differ by more than float noise.</summary>
        public static bool CountLineStale(double said, double now)
        {
            // Counts come from summed doubles, so exact equality would flag 3 and 2.9999999 as
            // different.
            return Math.Abs(said - now) > 1e-06;
        }

        /// <summary>What a placement reports in the user's words: how much of what went where, and the
        /// project's total. Without a unit the count is "no." and reads as "N × name".</summary>
        public static string PlacedLine(double delta, string unit, string name, string drawing, double total)
        {
            // An empty or null unit counts as "no.", and the total then carries no unit word, so 2
            // plain items read "Placed 2 × Bench · 5 on the project".
            string u = string.IsNullOrEmpty(unit) ? "no." : unit;
            string q = u == "no." ? Num(delta) + " × " + name : Num(delta) + " " + u + " of " + name;
            return "Placed " + q + (string.IsNullOrEmpty(drawing) ? "" : " in " + drawing) + " · " + Num(total) + (u == "no." ? "" : " " + u) + " on the project";
        }

        /// <summary>What adding an item reports, with the next step for its domain.</summary>
        public static string AddedLine(string name, string domain, int children)
        {
            // A hard item cannot be drawn until it has a variant, so the next step depends on
            // whether one exists.
            if (domain == "hard")
                return "Added " + name + ". " + (children > 0 ? "Pick a variant to draw it." : "\uFF0B New Variant makes the first.");
            // A light item with one code needs no choice, so only two or more codes ask the person
            // to pick one.
            if (domain == "light" && children > 1)
                return "Added " + name + ". Pick a code to draw it.";
            return "Added " + name + ". Pick how to draw it below.";
        }

        public static string EmptyTabLine(string library)
        {
            return "Nothing from " + (string.IsNullOrEmpty(library) ? "this library" : library) + " is on this project yet. ＋ From the Library adds the first.";
        }

        /// <summary>The way, and the drawing it will use.</summary>
        public static string ReadyLine(string verbName, string drawName)
        {
            return "Ready: " + verbName + (string.IsNullOrEmpty(drawName) ? "" : " · " + drawName) + ".";
        }

        public static string MultiLine(int n)
        {
            return n.ToString() + " items picked. Ctrl+click adds or drops one; Shift+click takes a run.";
        }

        public static string RemovedLine(string what)
        {
            return what + " is off the project.";
        }

        // ------------------------------------------------------------ the verb swatch

        /// <summary>The verb swatch's own words: the verb's name alone.</summary>
        public static string BlueLabel(string verbName, string drawName, bool ready)
        {
            // The drawing name and ready flag are taken but not used, so the swatch reads the same
            // whether or not the drawing is ready.
            return verbName ?? "";
        }

        /// <summary>Clicking the verb swatch draws the item's own way, but only when its drawing is ready.</summary>
        public static bool VerbClickDraws(bool ready)
        {
            return ready;
        }

        // ------------------------------------------------------------ the refusal

        /// <summary>A refusal is shown in a window, never a toast, whenever the drawing is not usable.</summary>
        public static bool RefusalIsAWindow(bool drawingOk)
        {
            return !drawingOk;
        }

        // ------------------------------------------------------------ take-off's split
        /// <summary>Splits the chosen rows into those taken off the project and those that stay because
        /// they are drawn, and says so. The indexes of the taken rows come back in
        /// <paramref name="takes"/>.</summary>
        public static string TakeOffSplit(IList<string> names, IList<bool> drawn, out List<int> takes)
        {
            takes = new List<int>();
            var taken = new List<string>();
            var stays = new List<string>();
            for (int i = 0; i < names.Count; i++)
            {
                // A row with no matching drawn flag, or a null drawn list, counts as not drawn and
                // is taken off.
                if (drawn != null && i < drawn.Count && drawn[i])
                    stays.Add(names[i]);
                else
                {
                    taken.Add(names[i]);
                    takes.Add(i);
                }
            }
            // With nothing taken, the message names only the drawn rows; an empty names list
            // yields "None of the 0: " followed by " are drawn, so they stay."
            if (taken.Count == 0)
                return "None of the " + names.Count + ": " + And(stays) + (stays.Count == 1 ? " is" : " are") + " drawn, so they stay.";
            string said = taken.Count + " of the " + names.Count + ": " + And(taken) + ".";
            if (stays.Count > 0)
                said += " " + And(stays) + (stays.Count == 1 ? " is drawn, so it stays." : " are drawn, so they stay.");
            return said;
        }

        /// <summary>A list in words: "a", "a and b", "a, b and c".</summary>
        public static string And(IList<string> xs)
        {
            if (xs == null || xs.Count == 0)
                return "";
            if (xs.Count == 1)
                return xs[0];
            // The last two are joined by " and " with no comma: three items read "a, b and c".
            return string.Join(", ", xs.Take(xs.Count - 1).ToArray()) + " and " + xs[xs.Count - 1];
        }

        /// <summary>The ids in <paramref name="now"/> that were not in <paramref name="before"/>.</summary>
        public static List<string> NewlyAdded(ICollection<string> before, IEnumerable<string> now)
        {
            var fresh = new List<string>();
            // A null on either side gives an empty list rather than treating every id as new.
            if (before == null || now == null)
                return fresh;
            // Duplicates in now are kept, so an id listed twice comes back twice.
            foreach (string id in now)
                if (id != null && !before.Contains(id))
                    fresh.Add(id);
            return fresh;
        }

        // ------------------------------------------------------------ the cards' keys
        /// <summary>What a pressed key means. While typing in the find box the arrows and Delete belong to
        /// the caret, so there they are None.</summary>
        public static KeyAct Key(string key, bool inFind, bool findEmpty, bool onPictures)
        {
            switch (key)
            {
                case "Up": return KeyAct.Up;
                case "Down": return KeyAct.Down;
                case "Right":
                    // On the pictures list Right steps down a row; elsewhere it goes into the
                    // selected row.
                    return inFind ? KeyAct.None : (onPictures ? KeyAct.Down : KeyAct.Into);
                case "Left":
                    return inFind ? KeyAct.None : (onPictures ? KeyAct.Back : KeyAct.None);
                case "Enter":
                case "Return": return KeyAct.Open;
                case "Delete": return inFind ? KeyAct.None : KeyAct.Remove;
                // The first Escape clears a non-empty find box; only an Escape on an empty box
                // closes.
                case "Escape": return findEmpty ? KeyAct.Close : KeyAct.Clear;
                default: return KeyAct.None;
            }
        }

        public enum KeyAct { None, Up, Down, Into, Back, Open, Remove, Clear, Close }

        // ------------------------------------------------------------ find, remove, refuse, peek
        /// <summary>True when the trimmed query is empty or found, case-insensitively, in any of the texts.</summary>
        public static bool Finds(string query, params string[] haystack)
        {
            // A blank or whitespace-only query matches everything, so an empty find box hides
            // nothing.
            if (string.IsNullOrWhiteSpace(query))
                return true;
            string q = query.Trim();
            foreach (string text in haystack)
                if (!string.IsNullOrEmpty(text) && text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        /// <summary>The remove button's words for a picture of the given domain.</summary>
        public static string PictureRemoveWord(string domain)
        {
            if (domain == "hard")
                return "Remove This Variant";
            if (domain == "light")
                return "Take This Code Off";
            return "Take Off the Project";
        }

        /// <summary>Why a remove is refused: something is still placed. Null when nothing is.</summary>
        public static string RefuseWhy(double placed, string unit)
        {
            // Zero or a negative amount placed allows the remove.
            if (placed <= 0d)
                return null;
            return "Placed: " + Num(placed) + " " + (string.IsNullOrEmpty(unit) ? "no." : unit) + ". Take it out of the drawings first.";
        }

        /// <summary>Where a peek of size pw × ph goes beside an anchor: to its right if it fits, else to its
        /// left, else below; then kept inside the window.</summary>
        public static void PeekAt(double ax, double ay, double aw, double ah, double pw, double ph, double winW, double winH, double gap, out double x, out double y)
        {
            // Right of the anchor is tried first, then left, then below; below is not checked for
            // room and relies on the clamps that follow.
            if (ax + aw + gap + pw <= winW)
            {
                x = ax + aw + gap;
                y = ay;
            }
            else if (ax - gap - pw >= 0d)
            {
                x = ax - gap - pw;
                y = ay;
            }
            else
            {
                x = ax;
                y = ay + ah + gap;
            }
            // The right and bottom clamps run before the left and top ones, so a peek larger than
            // the window ends up pinned at 0.
            if (x + pw > winW)
                x = winW - pw;
            if (y + ph > winH)
                y = winH - ph;
            if (x < 0d)
                x = 0d;
            if (y < 0d)
                y = 0d;
        }

        // ------------------------------------------------------------ the drop
        /// <summary>Which way a drop on the drawing places, by the verb's own key. Ways that do not draw
        /// from a drop give None.</summary>
        public static DropWay Drop(string verbKey)
        {
            switch (verbKey)
            {
                case "place": return DropWay.Point;
                // Lay, area and fill all need a closed boundary under the drop, so they share the
                // Area way.
                case "lay":
                case "area":
                case "fill": return DropWay.Area;
                case "path": return DropWay.Path;
                default: return DropWay.None;
            }
        }

        public enum DropWay { None, Point, Area, Path }

        /// <summary>What a drop that drew nothing says: where it landed and what the way needed there.</summary>
        public static string DropNothing(DropWay way, string verbName, bool onDrawing)
        {
            if (!onDrawing)
                return "Dropped outside the drawing: nothing was drawn. Drop it on the drawing.";
            switch (way)
            {
                case DropWay.Area: return "No closed area under the drop: nothing was drawn. Drop it inside a closed boundary.";
                case DropWay.Path: return "No line under the drop: nothing was drawn. Drop it on the line to follow.";
                // The list of ways that do draw from a drop is fixed text and must be kept in step
                // with Drop above.
                case DropWay.None: return (string.IsNullOrEmpty(verbName) ? "That way" : verbName) + " does not draw from a drop: nothing was drawn. Place, Fill an Area and Along a Path do.";
            }
            // A Point drop on the drawing that drew nothing falls through to the plain line.
            return "Nothing was drawn.";
        }

        // ------------------------------------------------------------ selection
        /// <summary>The picture selection: a plain click picks one row and sets the anchor, Ctrl+click
        /// toggles a row, Shift+click takes the run from the anchor to the clicked row. The anchor stays
        /// on a Shift+click, so a second one re-ranges from the same end. The ids are kept in the order
        /// of the list they were picked from.</summary>
        public sealed class PickSet
        {
            private readonly List<string> _ids = new List<string>();
            private string _anchor;

            public IList<string> Ids { get { return _ids.AsReadOnly(); } }
            public int Count { get { return _ids.Count; } }
            public bool Many { get { return _ids.Count > 1; } }
            public string Single { get { return _ids.Count == 1 ? _ids[0] : null; } }
            public string Anchor { get { return _anchor; } }
            /// <summary>
            /// The null check is kept because a null id is never stored.
            /// </summary>
            public bool Contains(string id) { return id != null && _ids.Contains(id); }

            /// <summary>Plain click: the one row, and the anchor follows it; none clears.</summary>
            public void Set(string id)
            {
                _ids.Clear();
                // An empty id also clears the anchor, so a later Shift+click falls back to a plain
                // pick.
                if (!string.IsNullOrEmpty(id))
                {
                    _ids.Add(id);
                    _anchor = id;
                }
                else
                    _anchor = null;
            }

            public void Clear()
            {
                _ids.Clear();
                _anchor = null;
            }

            /// <summary>Click with the card's own modifier rules. Shift ranges anchor→click over
            /// <paramref name="order"/> (Ctrl+Shift adds the run to what is picked); the anchor then
            /// stays. Ctrl toggles the row (the last row is never dropped) and moves the anchor.</summary>
            public void Click(string id, bool ctrl, bool shift, IList<string> order)
            {
                if (string.IsNullOrEmpty(id))
                    return;
                // Shift only ranges when there is an anchor and both ends are in order; otherwise
                // the click falls through to the Ctrl or plain handling.
                if (shift && _anchor != null && order != null)
                {
                    int a = order.IndexOf(_anchor);
                    int b = order.IndexOf(id);
                    if (a >= 0 && b >= 0)
                    {
                        var run = new List<string>();
                        // The run is inclusive at both ends and works either way: anchor at 5,
                        // click at 2 takes rows 2 to 5.
                        for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++)
                            run.Add(order[i]);
                        if (!ctrl)
                            _ids.Clear();
                        foreach (var r in run)
                            if (!_ids.Contains(r))
                                _ids.Add(r);
                        // The anchor is left as it was, so the next Shift+click ranges from the
                        // same end.
                        Sort(order);
                        return;
                    }
                }
                if (ctrl)
                {
                    if (_ids.Contains(id))
                    {
                        // The last picked row is never dropped, so a Ctrl toggle never leaves the
                        // set empty.
                        if (_ids.Count > 1)
                            _ids.Remove(id);
                    }
                    else
                        _ids.Add(id);
                    // The anchor moves to the toggled row even when that row stays because it was
                    // the last one.
                    _anchor = id;
                    Sort(order);
                }
                else
                    Set(id);
            }

            private void Sort(IList<string> order)
            {
                if (order == null)
                    return;
                _ids.Sort(delegate (string x, string y)
                {
                    int xi = order.IndexOf(x);
                    int yi = order.IndexOf(y);
                    // Ids no longer in order sort after every listed one.
                    if (xi < 0) xi = int.MaxValue;
                    if (yi < 0) yi = int.MaxValue;
                    return xi.CompareTo(yi);
                });
            }

            /// <summary>Keeps only the rows that still exist, and re-anchors a dead anchor on the first
            /// remaining row.</summary>
            public void KeepOnly(ICollection<string> present)
            {
                // A null present list clears every id and the anchor.
                _ids.RemoveAll(delegate (string x) { return present == null || !present.Contains(x); });
                if (_anchor != null && (present == null || !present.Contains(_anchor)))
                    _anchor = _ids.Count > 0 ? _ids[0] : null;
            }
        }

        // ------------------------------------------------------------ the project's own table, remembered
        /// <summary>
        /// Where the person left the project's own table: the item whose card was open, the cell, and the
        /// scroll positions of both lists.
        /// </summary>
        public sealed class TabPlace
        {
            /// <summary>The item whose card was open.</summary>
            public string ItemId;
            /// <summary>Which cell.</summary>
            public string Sub;
            /// <summary>The scroll positions of the list and of the right-hand pane.</summary>
            public double ListScroll, RightScroll;
        }
    }
}
