using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// TagOrigin doctrine — pure (no Acad in this file): the family of a tag
    /// the suite did not make. A tag is ours when a suite door laid it: Tag
    /// All, Tag One, Manual, the Tag Coordinates hand mode, a bed tag, or a
    /// restored part. The other four kinds —
    ///
    /// * <c>copied from another plant inside this drawing</c>: a COPY, paste
    ///   or mirror of a tag the suite laid in this drawing;
    /// * <c>copied from another project or drawing</c>: a tag laid by the
    ///   suite in a different project or drawing and brought here;
    /// * <c>made by hand</c>: dressed as a suite tag — a correct-looking code
    ///   and leader — but no suite tag door made it;
    /// * <c>from outside</c>: someone else's leader that lands on one of the
    ///   suite's things.
    ///
    /// A suite tag remembers who made it: <see cref="OriginStamp"/> carries
    /// the tag's own handle, the project and the drawing. A copy stands under
    /// another handle; a tag made by hand has no stamp.
    /// </summary>
    public static class TagOrigin
    {
        public const string App = "LS_TAGORIGIN";
        /// <summary>The first mark of a stamp.</summary>
        public const string Mark = "TO1";
        public const string Ours = "ours";
        public const string CopiedPlant = "copied";
        public const string CopiedElsewhere = "elsewhere";
        public const string ByHand = "hand";
        public const string Outside = "outside";
        public const string None = "";
        public const string Producer = "tagorigin";
        public const string Key = "tagorigin:row";
        public const string DoorPrefix = "tagorigin:";
        public const string ShowAct = "Show";
        public const string RemoveAllAct = "Remove Them All";
        /// <summary>
        /// How the last suite door ran, for the tagging result line. A
        /// process mark set once per run by <see cref="Door"/>; when nothing
        /// was set it reads as "suite".
        /// </summary>
        public static string How
        {
            // An empty or null command set through Door reads back as "suite".
            get { return string.IsNullOrEmpty(_how) ? "suite" : _how; }
        }

        public static void Door(string command)
        {
            // The field is volatile so a door set on one thread is seen by the next read on
            // another; the last door to run wins.
            _how = command ?? "";
        }
        public const string LeaveAct = "Leave It";
        public const string Subject = "Tags Not Made by the Suite";
        public const string Tip = "A suite tag remembers the door that made it, its own handle, its plant, its project and its drawing. A copy carries the stamp of the tag it was copied from; a tag made by hand carries none. Tags made before the suite remembered this are judged by what can be judged.";
        public const string HoverChip = "Not Made by the Suite";
        public const string HoverPoint = "Health ▸ Tags Not Made by the Suite · Remove Them All";

        /// <summary>Counting order of the hover chip; every other kind is ours.</summary>
        public static readonly string[] Kinds =
        {
            CopiedPlant, CopiedElsewhere, ByHand, Outside,
        };

        // Drawings are named by id when both sides have one, else by the
        // drawing key; compared case-insensitively. Missing evidence counts
        // as the same drawing.
        public static bool SameDrawing(OriginStamp s, OriginHere here)
        {
            // With no stamp or no current drawing there is nothing to tell them apart, so the tag
            // is not pushed into copied from elsewhere.
            if (s == null || here == null) return true;
            // Ids are compared only when both sides carry one; a stamp with an id against a
            // drawing without one falls through to the key.
            if (!string.IsNullOrEmpty(s.DrawingId) && !string.IsNullOrEmpty(here.DrawingId))
                return string.Equals(s.DrawingId, here.DrawingId, StringComparison.OrdinalIgnoreCase);
            return string.IsNullOrEmpty(s.DrawingKey) || string.IsNullOrEmpty(here.DrawingKey)
                || string.Equals(s.DrawingKey, here.DrawingKey,  StringComparison.OrdinalIgnoreCase);
        }

        // Only a stamp that names a different project than the open one
        // makes the tag copied from elsewhere; compared case-insensitively.
        public static bool SameProject(OriginStamp s, OriginHere here)
        {
            // An empty project on either side proves nothing, so it counts as the same project.
            if (s == null || here == null || string.IsNullOrEmpty(s.Project)
                || string.IsNullOrEmpty(here.Project))
                return true;
            return string.Equals(s.Project, here.Project, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The kind of one tag, or "" when it is nothing the suite would
        /// dress. F is the structure's own reading; HERE is the drawing it
        /// stands in right now.
        /// </summary>
        public static string Judge(OriginFacts f, OriginHere here)
        {
            if (f == null) return None;
            var s = f.Stamp;
            if (s != null)
            {
                // A stamp from another project or drawing wins over every other check, so a tag
                // brought in under its own original handle is still copied from elsewhere, never
                // ours.
                if (!SameProject(s, here) || !SameDrawing(s, here))
                    return CopiedElsewhere;
                // Same handle as the stamp's own means this is the very tag the suite laid; a
                // missing handle compares as "" and only matches a stamp whose own handle is also
                // empty.
                if (string.Equals(s.Own, f.Handle ?? "", StringComparison.OrdinalIgnoreCase))
                    return Ours;
                // Under another handle the tag is a copy only while the
                // stamped tag still stands or a twice copy is seen.
                return f.StampedTagStands || f.TwiceCopy ? CopiedPlant : Ours;
            }
            // Unstamped suite tags predate the stamp, so only a twice copy can mark them as
            // copied; everything else about them is taken as ours.
            if (f.SuiteTag) return f.TwiceCopy ? CopiedPlant : Ours;
            // Checked before the leader tests so a tag dressed as ours is made by hand even when
            // it lands on nothing of ours.
            if (f.LooksOurs) return ByHand;
            // A suite code standing on one of our things is made by hand;
            // any other leader landing on ours is from outside.
            if (f.PrintsOurCode && f.LandsOnOurs) return ByHand;
            // "" means the structure is not a tag at all and is left out of every count.
            return f.LandsOnOurs ? Outside : None;
        }

        /// <summary>
        /// One hover: a kept judgement wins (an empty kept kind is ours);
        /// otherwise the structure is judged as it stands.
        /// </summary>
        public static string HoverJudge(bool keptKnown, string keptKind, OriginFacts quick, OriginHere here)
        {
            // A kept judgement of "" reads as ours here, while Judge returns "" for "not a tag";
            // the two empties mean different things.
            if (keptKnown)
                return string.IsNullOrEmpty(keptKind) ? Ours : keptKind;
            return Judge(quick, here);
        }

        public static List<KeyValuePair<string, List<string>>> ByKind(IEnumerable<KeyValuePair<string, string>> judged)
        {
            var list = new List<KeyValuePair<string, List<string>>>();
            // A null input gives an empty list rather than failing; rows are materialised once
            // because each kind below walks them again.
            var rows = (judged ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
            foreach (var kind in Kinds)
            {
                // Handles are de-duplicated case-insensitively and empty handles dropped, so one
                // tag reported twice counts once. Kinds with no handles are left out, so the list
                // order always follows Kinds.
                List<string> hs = rows.Where(x => x.Value == kind).Select(x => x.Key)
                    .Where(h => !string.IsNullOrEmpty(h)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (hs.Count > 0) list.Add(new KeyValuePair<string, List<string>>(kind, hs));
            }
            return list;
        }

        /// <summary>
        /// True when the leader's own words carry a suite tag code: up to
        /// four letters, a hyphen, up to four digits ("PW-09", "SP-3"). The
        /// codes the drawing's own tags carry replace that rule whenever
        /// they are known.
        /// </summary>
        public static bool PrintsCode(string words, ICollection<string> codes)
        {
            if (string.IsNullOrWhiteSpace(words)) return false;
            foreach (var raw in words.Split(new[] { ' ', '\n', '\r', '\t', '·', '×', ',', ';' },
                                            StringSplitOptions.RemoveEmptyEntries))
            {
                var w = raw.Trim();
                if (w.Length == 0) continue;
                // Once the drawing's codes are known they alone decide; a word shaped like a code
                // but not among them does not count.
                if (codes != null && codes.Count > 0)
                {
                    if (codes.Contains(w)) return true;
                    continue;
                }
                int dash = w.IndexOf('-');
                // Needs at least one letter before the dash and one digit after it: "-09" and
                // "PW-" are rejected.
                if (dash < 1 || dash == w.Length - 1) continue;
                var letters = w.Substring(0, dash);
                var digits  = w.Substring(dash + 1);
                // char.IsLetter and char.IsDigit accept any Unicode letter or digit, not only
                // ASCII.
                if (letters.Length <= 4 && letters.All(char.IsLetter)
                    && digits.Length <= 4 && digits.All(char.IsDigit))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The suite tag code a leader's own words carry — "PW-09" out of
        /// "PW-09 × 5" — or "" when there is none.
        /// </summary>
        public static string CodeIn(string words)
        {
            if (string.IsNullOrWhiteSpace(words)) return "";
            foreach (var w in words.Split(new[] { ' ', '\n', '\r', '\t', '·', '×', ',', ';' },
                                          StringSplitOptions.RemoveEmptyEntries))
            {
                // Passing null for codes forces the shape rule, so CodeIn returns the first
                // code-shaped word even when the drawing's known codes would reject it.
                if (PrintsCode(w.Trim(), null)) return w.Trim();
            }
            return "";
        }

        /// <summary>
        /// Whether a point lands in the box, widened on every side by two
        /// percent of its longer side.
        /// </summary>
        public static bool Lands(double minX, double minY, double maxX, double maxY, double x, double y)
        {
            // For a box 100 wide and 40 tall the margin is 2 on every side. The 1e-9 floor keeps a
            // zero-size box (a single point) from needing an exact hit.
            double margin = Math.Max(1e-9, 0.02 * Math.Max(maxX - minX, maxY - minY));
            return x >= minX - margin && x <= maxX + margin
                && y >= minY - margin && y <= maxY + margin;
        }

        /// <summary>The kind's own words.</summary>
        public static string KindWords(string kind)
        {
            switch (kind)
            {
                case CopiedPlant:      return "Copied From Another Plant";
                case CopiedElsewhere:  return "Copied From Another Project or Drawing";
                case ByHand:           return "Made by Hand";
                case Outside:          return "From Outside";
                case Ours:             return "Made by the Suite";
            }
            return "";
        }

        /// <summary>The one-letter mark the chip uses.</summary>
        public static string Letter(string kind)
        {
            switch (kind)
            {
                case CopiedPlant:      return "C";
                case CopiedElsewhere:  return "P";
                case ByHand:           return "H";
                case Outside:          return "O";
            }
            return "";
        }

        public static string Row(int n)
        {
            // Counts use the invariant culture so the number never picks up a local digit
            // grouping.
            return "Tags Not Made by the Suite · " + n.ToString(Inv);
        }

        public static string Line(string kind, int n)
        {
            return KindWords(kind) + " · " + n.ToString(Inv);
        }

        public static string LineDetail(string kind)
        {
            switch (kind)
            {
                case CopiedPlant:      return "copied (COPY, paste, a mirror kept) from a tag the suite laid in this drawing";
                case CopiedElsewhere:  return "laid by the suite in another project or drawing, and brought here";
                case ByHand:           return "dressed as a suite tag, but no suite tag door made it";
                case Outside:          return "someone else's leader standing on one of our things";
            }
            return "";
        }

        public static string What(int n)
        {
            return (n == 1 ? "One tag here was" : n.ToString(Inv) + " tags here were")
                + " not made through a suite tag door (Tag All, Tag One, Manual, Tag Coordinates, bed tags):"
                + " copied, made by hand or come from outside. Remove Them All takes them away so only the"
                + " suite's tags remain (asks first, one Ctrl+Z); Missing Tags then names what is left untagged.";
        }

        public static string Counts(IList<KeyValuePair<string, List<string>>> byKind)
        {
            var ps = new List<string>();
            foreach (var kk in byKind ?? new List<KeyValuePair<string, List<string>>>())
            {
                // kk.Value is assumed non-null, as ByKind always builds it.
                int k = kk.Value.Count;
                string w = kk.Key == CopiedPlant ? "copied from another plant"
                         : kk.Key == CopiedElsewhere ? "from another project"
                         : kk.Key == ByHand ? "made by hand"
                         : kk.Key == Outside ? "from outside" : "";
                // A kind outside the four is dropped from the text rather than shown with an empty
                // label.
                if (w.Length > 0) ps.Add(k.ToString(Inv) + " " + w);
            }
            return string.Join(" · ", ps.ToArray());
        }

        public static string AskTitle(int n)
        {
            return n == 1 ? "Remove 1 tag not made by the suite?"
                          : "Remove " + n.ToString(Inv) + " tags not made by the suite?";
        }

        public static string Chip(IList<KeyValuePair<string, List<string>>> byKind)
        {
            var ps = new List<string> { HoverChip };
            foreach (var kk in byKind ?? new List<KeyValuePair<string, List<string>>>())
            {
                // An unknown kind would show with an empty letter; ByKind only ever yields the
                // four Kinds.
                ps.Add(Letter(kk.Key) + " " + kk.Value.Count.ToString(Inv));
            }
            return string.Join(" · ", ps.ToArray());
        }

        public static bool NotOurs(string kind)
        {
            // Ours and "" are both not-ours false; only the four listed kinds count.
            return !string.IsNullOrEmpty(kind) && Array.IndexOf(Kinds, kind) >= 0;
        }

        public sealed class HoverSay
        {
            public bool LightsWhatItTags;
            public string Head = "";
            public string Line = "";
            public string Point = "";
            public string Chip = "";
        }

        /// <summary>
        /// The hover's line for one judged kind. With a code it names what
        /// the tag looks like ("looks like PW-09 · it does not count"); a
        /// leader from outside says so instead. Null for a kind that is ours.
        /// </summary>
        public static HoverSay Hover(string kind, string code)
        {
            // Ours, "" and any unknown kind get no hover line.
            if (!NotOurs(kind)) return null;
            var c = (code ?? "").Trim();
            return new HoverSay
            {
                Head = "Not Made by the Suite · " + KindWords(kind),
                Line = c.Length > 0 ? "looks like " + c + " · it does not count"
                     : kind == Outside ? "someone else's leader on one of our things · it does not count"
                                       : "looks like a suite tag · it does not count",
                Point = HoverPoint,
                Chip = HoverChip,
                LightsWhatItTags = false,
            };
        }

        public static string ShowDoor(string kind)
        {
            return DoorPrefix + "show:" + kind;
        }

        public static string RemoveDoor(string kind)
        {
            return DoorPrefix + "remove:" + kind;
        }

        public static string RemoveAllDoor
        {
            get { return DoorPrefix + "removeall"; }
        }

        public static string LeaveDoor
        {
            get { return DoorPrefix + "leave"; }
        }

        public static bool ReadDoor(string door, out string act, out string arg)
        {
            act = null; arg = null;
            // Prefix compare is ordinal, so case matters: "TagOrigin:show:x" is not a door.
            if (string.IsNullOrEmpty(door) || !door.StartsWith(DoorPrefix, StringComparison.Ordinal)) return false;
            var rest = door.Substring(DoorPrefix.Length);
            // Only the first colon splits, so an argument may itself hold colons: "show:a:b" gives
            // act "show", arg "a:b".
            int at = rest.IndexOf(':');
            act = at < 0 ? rest : rest.Substring(0, at);
            arg = at < 0 ? null : rest.Substring(at + 1);
            // "tagorigin:" alone or "tagorigin::x" has an empty act and is refused, though act and
            // arg are still set.
            return act.Length > 0;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static volatile string _how = "";
    }
}
