using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core
{
public static class TagRuns
{
    // The report's door kinds.
    public const string DoorTouching = "touching";
    public const string DoorTooClose = "tooclose";
    public const string DoorTooLong = "toolong";
    public const string LeadersKeyHead = "tagleaders:";

    public const string AskCancelled = "Tag All cancelled — nothing was placed.";
    public const string DroppedOne = "*Cancel* · that tag is dropped; Tag One goes on.";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static string Pl(int n, string one, string many) { return n + " " + (n == 1 ? one : many); }

    /// <summary>A kind is laid when its switch is on or it was named.</summary>
    public static bool Lays(bool selected, bool include) { return selected || include; }

    /// <summary>The kinds a tally actually laid, as the words the report puts after
    /// "Tagged": plants, hard landscape, furniture, fittings, hatches, runs and hedges.</summary>
    public static List<string> WhatParts(Tally t)
    {
        var parts = new List<string>();
        if (t == null) return parts;
        if (t.Plants > 0) parts.Add(TagKind.Things(TagKind.Key("soft", "block"), t.Plants));
        if (t.HardPieces > 0) parts.Add(TagKind.Things(TagKind.Key("hard", "block"), t.HardPieces));
        if (t.Furniture > 0) parts.Add(TagKind.Things(TagKind.Key("furn", "block"), t.Furniture));
        if (t.Fittings > 0) parts.Add(TagKind.Things(TagKind.Key("light", "block"), t.Fittings));
        if (t.Hatches > 0)
        {
            // An empty domain is a tally that was never told one: the plain word then.
            string hatch = string.IsNullOrEmpty(t.AreaDomain) ? Pl(t.Hatches, "hatch", "hatches")
                : TagKind.Things(TagKind.Key(t.AreaDomain, "area"), t.Hatches);
            // HatchTags counts tags laid and Hatches counts areas. Example: 3 hatches with 5 tags
            // reads "3 hatches with 2 more tags ...". No repeats means nothing is added.
            int repeats = t.HatchTags - t.Hatches;   // the hatch big-area repeats: more tags, not more areas
            if (repeats > 0) hatch += " with " + Pl(repeats, "more tag", "more tags") + " by Repeat Across Big Areas";
            parts.Add(hatch);
        }

        // Hedges are counted among the runs; the rest are plain runs.
        int hedges = Math.Min(Math.Max(0, t.Hedges), Math.Max(0, t.Runs));
        int runs = t.Runs - hedges;
        if (runs > 0) parts.Add(TagKind.Things(TagKind.Key("", "run"), runs));
        if (hedges > 0) parts.Add(TagKind.Things(TagKind.Key("soft", "hedge"), hedges));
        return parts;
    }

    /// <summary>The run's report line: what was tagged, the spacing counts, the limits,
    /// the kinds left out of Tag All and why the run stopped.</summary>
    public static string Report(Tally t)
    {
        if (t == null) return "";
        var parts = WhatParts(t);
        if (parts.Count == 0)
            return "Nothing was tagged" + (string.IsNullOrEmpty(t.Stop) ? "." : ": " + t.Stop.TrimEnd('.') + ".");

        string words = TagKind.ListWords(parts);
        // A positive Placed count leads the line; otherwise the line starts with "Tagged".
        string line = t.Placed > 0 ? t.Placed + " placed (" + words + ")" : "Tagged " + words;

        bool limited = !string.IsNullOrEmpty(t.Limits);
        string count = TagSpacing.Counts(t.Touching, t.TooClose, t.TooLong);
        // "all fit" appears only when there were no spacing counts, no limits and no stop reason.
        if (count != null) line += " · " + count;
        else if (!limited && string.IsNullOrEmpty(t.Stop)) line += " · all fit";
        if (limited) line += " · " + t.Limits;
        if (count != null) line += " · Esc clears the marks";

        if (!t.Selected)
        {
            if (t.BlocksOut || t.HatchesOut)
                line += " · " + (t.BlocksOut && t.HatchesOut ? "blocks and hatches are"
                    : t.BlocksOut ? "blocks are" : "hatches are") + " not in Tag All (Placement Settings)";
        }
        // The kinds-left note appears only for Tag All, not for a selection.
        if (!t.Selected && !string.IsNullOrEmpty(t.KindLeft)) line += " · " + t.KindLeft.TrimEnd('.');
        if (!string.IsNullOrEmpty(t.Stop)) line += " · " + t.Stop.TrimEnd('.');
        return line + ".";
    }

    /// <summary>Adds where to see the spacing problems on the sheet; a clean fit says nothing.</summary>
    public static string WithPaperDoor(string line, Tally t)
    {
        if (t == null || string.IsNullOrEmpty(line) || t.Touching + t.TooClose + t.TooLong <= 0) return line;
        return line.TrimEnd('.') + " · See Them on Their Sheet: LSLENS.";
    }

    /// <summary>The report's doors, one per kind that has tags.</summary>
    public static List<ReportDoor> ReportDoors(string path, int touching, int tooClose, int tooLong)
    {
        var doors = new List<ReportDoor>();
        string drawing = path ?? "";
        System.Action<string, int, string, string, string> add = (kind, n, word, key, title) =>
        {
            if (n <= 0) return;
            doors.Add(new ReportDoor { Kind = kind, Count = n, Words = n + " " + word + " ›", Key = key, Title = title,
                Tip = "Opens Project Health on " + title + ", these " + (n == 1 ? "tag" : n + " tags") + " lit on the drawing (Esc clears)." });
        };
        add(DoorTouching, touching, "Touching", "tagtouch:" + drawing, "Touching Tags");
        add(DoorTooClose, tooClose, "Too Close", "tagclose:" + drawing, "Tags Too Close");
        add(DoorTooLong, tooLong, "Leader Too Long", LeadersKeyHead + drawing, HealthTitle());
        return doors;
    }

    /// <summary>The tag numbers of one report kind's verdict, in order.</summary>
    public static List<int> DoorTags(string kind, TagSpacing.Verdict v)
    {
        var tags = new List<int>();
        if (v == null) return tags;
        // An unknown kind yields an empty list rather than throwing.
        bool[] flags = kind == DoorTouching ? v.Touching
            : kind == DoorTooClose ? v.TooClose
            : kind == DoorTooLong ? v.TooLong : new bool[0];
        for (int i = 0; i < flags.Length; i++) if (flags[i]) tags.Add(i);
        return tags;
    }

    /// <summary>The run's own words for what it did: "17 placed", or "Tagged ..." with its kinds.</summary>
    public static string ReportHead(Tally t)
    {
        if (t == null) return "";
        if (t.Placed > 0) return t.Placed + " placed";
        var parts = WhatParts(t);
        return parts.Count > 0 ? "Tagged " + TagKind.ListWords(parts) : "";
    }

    /// <summary>A read drawing with no blocks, hatches or runs has nothing to tag.</summary>
    public static bool NothingToTag(bool read, int blocks, int hatches, int runs)
    {
        // Nothing counts as "nothing to tag" until the drawing has been read.
        return read && blocks <= 0 && hatches <= 0 && !(runs > 0);
    }

    /// <summary>Why a set lays nothing: both kinds switched off, or every mark is already there.</summary>
    public static string Nothing(bool selected, bool blocksLaid, bool hatchesLaid)
    {
        if (!blocksLaid && !hatchesLaid)
            return "Nothing to tag: blocks and hatches are both out of Tag All (Placement Settings).";
        return "Nothing to tag: every plant and hatch" + (selected ? " you selected" : "") + " already has a tag.";
    }

    /// <summary>What Tag All says it will do, or null when there is nothing to ask about.</summary>
    public static string AskLine(int plants, int hatches)
    {
        if (plants <= 0 && hatches <= 0) return null;
        string what = plants > 0 && hatches > 0 ? Pl(plants, "plant", "plants") + " and " + Pl(hatches, "hatch", "hatches")
            : plants > 0 ? Pl(plants, "plant", "plants") : Pl(hatches, "hatch", "hatches");
        return "Tag All will tag " + what + " that " + (plants + hatches == 1 ? "has" : "have")
            + " no tag. On a plan this size it takes " + AboutTime(plants + hatches) + "; one Ctrl+Z takes it all back.";
    }

    /// <summary>The time for n items at about 0.15 s an item, in plain words.</summary>
    public static string AboutTime(int n)
    {
        double seconds = Math.Max(0, n) * 0.15;
        if (seconds < 8) return "a few seconds";
        // From 8 s up to 20 s the time is rounded to the nearest 5. Example: 80 items × 0.15 = 12
        // s gives "about 10 seconds".
        if (seconds < 20) return "about " + (int)(Math.Round(seconds / 5) * 5) + " seconds";
        if (seconds < 45) return "about half a minute";
        if (seconds < 90) return "about a minute";
        // Past 90 s the time rounds to whole minutes: 1000 items give 150 s, which is "about 3
        // minutes".
        return "about " + (int)Math.Round(seconds / 60) + " minutes";
    }

    /// <summary>What Tag All says it will do, timed at the given seconds an item.</summary>
    public static string AskLine(int plants, int hatches, double perItem)
    {
        if (plants <= 0 && hatches <= 0) return null;
        string what = plants > 0 && hatches > 0 ? Pl(plants, "plant", "plants") + " and " + Pl(hatches, "hatch", "hatches")
            : plants > 0 ? Pl(plants, "plant", "plants") : Pl(hatches, "hatch", "hatches");
        return "Tag All will tag " + what + " that " + (plants + hatches == 1 ? "has" : "have")
            + " no tag. It takes " + AboutTime(plants + hatches, perItem) + "; one Ctrl+Z takes it all back.";
    }

    /// <summary>The time for n items at perItem seconds each (0.15 s when none is given), in plain words.</summary>
    public static string AboutTime(int n, double perItem)
    {
        // A zero or negative rate falls back to the 0.15 s first guess.
        if (perItem <= 0) perItem = 0.15;
        double seconds = Math.Max(0, n) * perItem;
        if (seconds < 8) return "a few seconds";
        if (seconds < 20) return "about " + (int)(Math.Round(seconds / 5) * 5) + " seconds";
        if (seconds < 45) return "about half a minute";
        if (seconds < 90) return "about a minute";
        int low = (int)Math.Floor(seconds / 60);
        int high = (int)Math.Ceiling(seconds / 60);
        // Whole minutes give a single figure; otherwise a range is given. Example: 150 s gives
        // "about 2 to 3 minutes", while 120 s gives "about 2 minutes".
        if (low != high && low >= 1) return "about " + low + " to " + high + " minutes";
        return "about " + Math.Max(1, high) + " minutes";
    }

    /// <summary>Where the time estimate comes from: the last timed Tag All, or the first guess.</summary>
    public static string TimedFrom(int items, double seconds)
    {
        if (items <= 0 || seconds <= 0)
            return "No Tag All has been timed on this PC yet: the time is a first guess, about 0.15 s an item.";
        int secs = (int)Math.Round(seconds);
        // Example: 125 s reads "2 min 5 s"; 120 s reads "2 min".
        string took = secs < 60 ? secs + " s" : secs / 60 + " min" + (secs % 60 > 0 ? " " + secs % 60 + " s" : "");
        return "Timed from your last Tag All on this PC: " + Pl(items, "item", "items") + " in " + took + ".";
    }

    /// <summary>A run that placed nothing in the end, with the tags it had drawn so far.</summary>
    public static string Cancelled(string command, int drawn)
    {
        string name = string.IsNullOrEmpty(command) ? "Tag All" : command;
        if (drawn <= 0) return name + " placed nothing.";
        return name + " placed nothing: the " + Pl(drawn, "tag", "tags") + " drawn so far went with it.";
    }

    /// <summary>"Tag Selected: 3 plants and 2 hatches · 1 run left out — Tag One tags it ·
    /// 5 other objects left out."</summary>
    /// <param name="blocks">The items laid; negative counts as none.</param>
    public static string SaidSelected(int blocks, int areas, int areaTops, int runs, int ignored)
    {
        // The hatch count comes from TagsSection.AreaCount, and the blocks are clamped only after
        // that call.
        int hatches = TagsSection.AreaCount(areas, areaTops);
        if (blocks < 0) blocks = 0;
        var said = new List<string>();
        if (blocks > 0) said.Add(Pl(blocks, "plant", "plants"));
        if (hatches > 0) said.Add(Pl(hatches, "hatch", "hatches"));
        string head = said.Count == 0 ? "Tag Selected: no plants or hatches of the suite's in that selection — nothing tagged"
            : "Tag Selected: " + string.Join(" and ", said.ToArray());

        var left = new List<string>();
        if (runs > 0)
            left.Add(Pl(runs, "run", "runs") + " left out — Tag One tags " + (runs == 1 ? "it"
                : "them"));
        if (ignored > 0) left.Add(Pl(ignored, "other object", "other objects") + " left out");
        return head + (left.Count == 0 ? "" : " · " + string.Join(" · ", left.ToArray())) + ".";
    }

    public static string AlreadySelected(int n)
    {
        return Pl(n, "object", "objects") + " already selected: the run takes them.";
    }

    /// <summary>The hedge's number for its tag: empty when quantities are not shown,
    /// null when no hedge was measured.</summary>
    /// <param name="hedgePlants">The plants counted along the hedge, or -1 when none was measured.</param>
    /// <param name="showsQty">Whether the tag may show its number.</param>
    public static string HedgeQty(int hedgePlants, bool showsQty)
    {
        // -1, or any negative count, means no hedge, which gives null. A measured 0 still gives
        // "0" or an empty string.
        if (hedgePlants >= 0) return showsQty ? hedgePlants.ToString(Inv) : "";
        return null;
    }

    public static bool AfterTheGroup(bool doneInside, int groups, bool cancelled, int drawn)
    {
        // True only when no group opened inside the run, the run was not cancelled and something
        // was drawn.
        return !doneInside && groups == 0 && !cancelled && drawn > 0;
    }

    /// <summary>A line is amber when a leader is past its length or under it.</summary>
    public static bool Amber(bool past, bool under)
    {
        return past || under;
    }

    /// <summary>A blocks limit line and a hatches limit line joined, blocks first;
    /// null when neither has one.</summary>
    public static string JoinLimits(string blocksLine, string hatchesLine)
    {
        bool blocks = !string.IsNullOrEmpty(blocksLine);
        bool hatches = !string.IsNullOrEmpty(hatchesLine);
        if (blocks && hatches) return "plants: " + blocksLine.TrimEnd('.') + " · hatches: " + hatchesLine.TrimEnd('.');
        if (blocks) return blocksLine.TrimEnd('.');
        if (hatches) return hatchesLine.TrimEnd('.');
        return null;
    }

    /// <summary>The Tag One report's limit part: "1 leader ..." and "1 landing ..."
    /// become "its leader ..." and "its landing ...".</summary>
    public static string OneTagLimits(string line)
    {
        if (string.IsNullOrEmpty(line)) return null;
        string part = line.TrimEnd('.');
        if (part.StartsWith("1 leader ", StringComparison.Ordinal)
            || part.StartsWith("1 landing ", StringComparison.Ordinal))
            part = "its " + part.Substring(2);
        return part;
    }

    /// <summary>The trimmed values joined by "|", in their order.</summary>
    public static string Signature(IList<string> rawValues)
    {
        if (rawValues == null) return "";
        var values = new string[rawValues.Count];
        // A null value becomes empty and spaces are trimmed, so "a ", null and "a" give "a||a"; a
        // value that holds "|" itself can run into its neighbour.
        for (int i = 0; i < rawValues.Count; i++) values[i] = (rawValues[i] ?? "").Trim();
        return string.Join("|", values);
    }

    /// <summary>A 64-bit FNV-1a hash of the signature, as 16 hex digits.</summary>
    public static string SignatureHash(string sig)
    {
        // FNV-1a works one UTF-16 char at a time: XOR the char into the hash, then multiply by the
        // 64-bit FNV prime, wrapping mod 2^64. The C# context is unchecked by default, so the
        // multiply overflows on purpose instead of throwing. "x16" pads to exactly 16 hex digits,
        // so equal signatures always give equal strings.
        ulong hash = 14695981039346656037UL;
        string text = sig ?? "";
        for (int i = 0; i < text.Length; i++)
        {
            // XOR before multiply is what makes this the 1a variant; swapping the two lines gives
            // a different hash, and stored stamps would stop matching.
            hash ^= text[i];
            hash *= 1099511628211UL;
        }
        return hash.ToString("x16", Inv);
    }

    /// <summary>An amber stamp still counts while the tag has not moved and its signature is unchanged.</summary>
    public static bool StillCounts(bool stampedAmber, bool moved, string stampSig, string nowSig)
    {
        // A tag that moved, or was never stamped amber, never keeps its stamp.
        if (!stampedAmber || moved) return false;
        return string.Equals(stampSig ?? "", nowSig ?? "", StringComparison.Ordinal);
    }

    /// <summary>Whether the arrow or the knee point moved by more than the tolerance.</summary>
    public static bool Moved(double ax0, double ay0, double kx0, double ky0, double ax1, double ay1, double kx1, double ky1, double tol)
    {
        // A tolerance of zero or below becomes 1e-6, so round-off alone never reads as a move.
        if (tol <= 0) tol = 1e-6;
        return Math.Abs(ax0 - ax1) > tol || Math.Abs(ay0 - ay1) > tol
            || Math.Abs(kx0 - kx1) > tol || Math.Abs(ky0 - ky1) > tol;
    }

    public static string StatusText(int n)
    {
        if (n <= 0) return null;
        return "Leaders Too Long: " + n;
    }

    public static string HealthTitle()
    {
        return "Leader Too Long";
    }

    /// <summary>Only the parts of a limits line that are about landings, or null when there are none.</summary>
    public static string OnlyLandings(string limits)
    {
        if (string.IsNullOrEmpty(limits)) return null;
        var landings = new List<string>();
        foreach (string part in limits.Split(new[] { " · " }, StringSplitOptions.RemoveEmptyEntries))
            if (part.IndexOf(" landing", StringComparison.Ordinal) >= 0) landings.Add(part.Trim());
        return landings.Count > 0 ? string.Join(" · ", landings.ToArray()) : null;
    }

    /// <summary>What Project Health says about leaders past or under the Leader Length.</summary>
    public static string HealthWhat(int past, int under)
    {
        var what = new List<string>();
        if (past > 0) what.Add(Pl(past, "leader", "leaders") + " past Leader Length");
        if (under > 0) what.Add(Pl(under, "leader", "leaders") + " under it");
        return what.Count > 0 ? string.Join(" · ", what.ToArray()) : "leaders outside your Leader Length";
    }

    public static string Noun(Kind k)
    {
        switch (k)
        {
            case Kind.Block: return "a plant";
            case Kind.Hatch: return "a hatch";
            case Kind.Run: return "a run";
            default: return "a plant, hatch or run";
        }
    }

    /// <summary>The kind a pick stands for, plants first, then runs, then hatches,
    /// within the locked kind if there is one.</summary>
    public static Kind Resolve(bool plant, bool run, bool hatch, Kind locked)
    {
        // The order here sets the priority: a pick that is both a plant and a run resolves to a
        // plant.
        if ((locked == Kind.None || locked == Kind.Block) && plant) return Kind.Block;
        if ((locked == Kind.None || locked == Kind.Run) && run) return Kind.Run;
        if ((locked == Kind.None || locked == Kind.Hatch) && hatch) return Kind.Hatch;
        return Kind.None;
    }

    /// <summary>Why a pick was refused: another kind is locked, or nothing taggable was there.</summary>
    public static string Refused(bool plant, bool run, bool hatch, Kind locked)
    {
        if (locked != Kind.None)
        {
            // Resolves with no lock, only to name what the pick was; the locked kind is then
            // reported as the reason.
            Kind seen = Resolve(plant, run, hatch, Kind.None);
            if (seen != Kind.None) return "That is " + Noun(seen) + ": "
                + KeywordOf(locked) + " is locked. Unlock takes every kind.";
        }
        return "Nothing to tag there: select a plant, a hatch or a run.";
    }

    public static string KeywordOf(Kind k)
    {
        switch (k)
        {
            case Kind.Block: return "Blocks";
            case Kind.Hatch: return "Hatches";
            case Kind.Run: return "Runs";
            default: return "";
        }
    }

    /// <summary>Tag One's report: the code, its name, where the arrow went and any limits.</summary>
    public static string TaggedOne(string code, string name, Kind kind, bool noRoom, string limits)
    {
        string line = "Tagged " + (code ?? "?") + (string.IsNullOrEmpty(name) ? "" : " · " + name);
        if (kind == Kind.Hatch) line += " · the arrow where you clicked";
        else if (kind == Kind.Run) line += " · the arrow at the run’s middle";
        if (noRoom) line += " · no clear spot: laid at its least-bad spot, move it by hand";
        if (!string.IsNullOrEmpty(limits)) line += " · " + limits;
        return line + ".";
    }

    /// <summary>A hand-drawn tag's report: the landing in drawing units and in paper millimetres.</summary>
    public static string TaggedByHand(string code, double landing, string unit, double perUnit, double k)
    {
        if (perUnit <= 0) perUnit = 1;
        // The first figure is the landing scaled into the display unit, with "m" as the default
        // unit. The second divides by k for paper millimetres; when k is not positive the raw
        // landing is shown.
        return "Tagged " + (code ?? "?") + " by hand · landing " + (landing * perUnit).ToString("0.00", Inv) + " "
            + (string.IsNullOrEmpty(unit) ? "m" : unit) + ", "
            + (k > 0 ? landing / k : landing).ToString("0.0", Inv) + " mm on paper.";
    }

    /// <summary>The point halfway along a polyline, arcs included; false when it has no length.</summary>
    public static bool MiddleAlong(IList<double> xs, IList<double> ys, IList<double> bulges, bool closed, out double mx, out double my)
    {
        mx = 0;
        my = 0;
        if (xs == null || ys == null || xs.Count < 2 || ys.Count != xs.Count) return false;
        int count = xs.Count;
        // A closed polyline adds a segment from the last vertex back to the first; the modulo on
        // the next index below wraps to 0.
        int segments = closed ? count : count - 1;
        var lengths = new double[segments];
        double total = 0;
        for (int i = 0; i < segments; i++)
        {
            int next = (i + 1) % count;
            lengths[i] = SegLength(xs[i], ys[i], xs[next], ys[next], Bulge(bulges, i));
            total += lengths[i];
        }
        // The negated test also catches a NaN total. The first vertex is still written out as a
        // fallback point even though the call reports false.
        if (!(total > 0))
        {
            mx = xs[0];
            my = ys[0];
            return false;
        }
        double half = total / 2;
        double walked = 0;
        for (int i = 0; i < segments; i++)
        {
            // The 1e-12 slack lets a vertex that sits exactly on the halfway point end the walk on
            // the segment before it. The last segment is always taken, so float round-off short of
            // half still lands on the line.
            if (walked + lengths[i] >= half - 1e-12 || i == segments - 1)
            {
                int next = (i + 1) % count;
                // The distance into the segment is clamped at zero, so round-off never places the
                // point before the segment's start.
                PointOnSeg(xs[i], ys[i], xs[next], ys[next], Bulge(bulges, i), Math.Max(0, half - walked), out mx, out my);
                return true;
            }
            walked += lengths[i];
        }
        return false;
    }

    private static double Bulge(IList<double> bulges, int i)
    {
        // Missing or short bulge lists count as straight segments.
        if (bulges == null || i >= bulges.Count) return 0;
        return bulges[i];
    }

    private static double SegLength(double x0, double y0, double x1, double y1, double bulge)
    {
        double chord = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
        if (Math.Abs(bulge) < 1e-12 || chord <= 0) return chord;
        // A bulge is tan(θ/4) of the arc's included angle, so θ = 4·atan|bulge|. Bulge 1 gives θ =
        // π, a semicircle: chord 2 gives radius 1 and length π.
        double angle = 4 * Math.Atan(Math.Abs(bulge));
        // The radius is chord / (2·sin(θ/2)) and the arc length is radius·θ. Near a full circle
        // sin(θ/2) is small, so the length grows large.
        return chord / (2 * Math.Sin(angle / 2)) * angle;
    }

    private static void PointOnSeg(double x0, double y0, double x1, double y1, double bulge, double distance, out double px, out double py)
    {
        double dx = x1 - x0;
        double dy = y1 - y0;
        double chord = Math.Sqrt(dx * dx + dy * dy);
        if (chord <= 0)
        {
            px = x0;
            py = y0;
            return;
        }
        if (Math.Abs(bulge) < 1e-12)
        {
            // On a straight segment the share is capped at 1, so a distance past the end stops at
            // the end point.
            double share = Math.Min(1, distance / chord);
            px = x0 + dx * share;
            py = y0 + dy * share;
            return;
        }
        double angle = 4 * Math.Atan(Math.Abs(bulge));
        // The apothem is the distance from the chord's midpoint to the centre. The centre sits on
        // the chord's left normal for a positive bulge and on the right for a negative one.
        double radius = chord / (2 * Math.Sin(angle / 2));
        double apothem = radius * Math.Cos(angle / 2);
        double sign = bulge > 0 ? 1 : -1;
        double nx = -dy / chord;
        double ny = dx / chord;
        double cx = (x0 + x1) / 2 + nx * sign * apothem;
        double cy = (y0 + y1) / 2 + ny * sign * apothem;
        // The walk starts at the start point's angle and turns by distance/radius:
        // counter-clockwise for a positive bulge, clockwise for a negative one, as the bulge sign
        // says.
        double at = Math.Atan2(y0 - cy, x0 - cx) + sign * (distance / radius);
        px = cx + radius * Math.Cos(at);
        py = cy + radius * Math.Sin(at);
    }

    public static string AlreadyTagged(string code, string name)
    {
        return (code ?? "?") + (string.IsNullOrEmpty(name) ? "" : " (" + name + ")") + " already has a tag here. Select another, or Esc.";
    }

    public sealed class Tally
    {
        public int Plants;
        public int Furniture;
        public int HardPieces;
        public int Fittings;
        public int Hatches;
        public int HatchTags;
        public string AreaDomain;
        public int Runs;
        public int Hedges;
        public int NoRoom;
        public int Placed;
        public int Touching;
        public int TooClose;
        public int TooLong;
        public bool Selected;
        public bool BlocksOut;
        public bool HatchesOut;
        public string Limits;
        public string Stop;
        public string KindLeft;

        public int Pieces { get { return Furniture + HardPieces; } }

        /// <summary>Counts n things of a block domain; anything not light, furniture or hard landscape is a plant.</summary>
        public void AddThings(string domain, int n)
        {
            if (n <= 0) return;
            switch (domain ?? "")
            {
                case "light": Fittings += n; return;
                case "furn": Furniture += n; return;
                case "hard": HardPieces += n; return;
                default: Plants += n; return;
            }
        }

        public int Things { get { return Plants + Pieces + Fittings; } }
    }

    public sealed class ReportDoor
    {
        public string Kind;
        public string Words;
        public string Key;
        public string Title;
        public string Tip;
        public int Count;
    }

    /// <summary>The undo group of one run: opened once, counted drawings, and whether
    /// an Esc should roll it back.</summary>
    public sealed class UndoShape
    {
        public bool Open { get; private set; }
        public int Groups { get; private set; }
        public bool Cancelled { get; private set; }
        public bool Closed { get; private set; }
        public int Drawn { get; private set; }

        /// <summary>
        /// One group per run: it never reopens after the first open or after an Esc.
        /// </summary>
        public bool MayOpen() { return !Open && Groups == 0 && !Cancelled; }

        public void Opened(bool ok)
        {
            if (!ok) return;
            Open = true;
            Groups++;
        }

        public void Drew(int n) { if (n > 0) Drawn += n; }

        public void Esc() { Cancelled = true; }

        public bool MayClose() { return Open; }

        public void Ended(bool ok)
        {
            // Ended with nothing open does nothing, so Closed keeps its last value.
            if (!Open) return;
            Open = false;
            Closed = ok;
        }

        /// <summary>
        /// A rollback needs exactly one group, closed without error, with drawings in it and an
        /// Esc. A group that is still open, or ended badly, is never rolled back here.
        /// </summary>
        public bool RollBack() { return Cancelled && Drawn > 0 && Groups == 1 && Closed && !Open; }

        public bool Kept() { return !Cancelled && Drawn > 0; }
    }

    /// <summary>Remembers, per drawing, which fault set a repair was already spent on
    /// and which faults the user chose to leave.</summary>
    public static class HealGate
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Drawing keys ignore case; fault lines and signatures compare ordinally.
        /// </summary>
        private static readonly Dictionary<string, string> Spent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, HashSet<string>> Left = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        public static string Sig(IEnumerable<string> faultLines)
        {
            var lines = new List<string>();
            if (faultLines != null)
                foreach (string line in faultLines)
                    if (!string.IsNullOrEmpty(line)) lines.Add(line);
            if (lines.Count == 0) return "";
            // Sorting makes the signature independent of the order the faults are found in. Empty
            // lines are dropped, and no faults gives "", which MayLock refuses.
            lines.Sort(StringComparer.Ordinal);
            return string.Join("\n", lines.ToArray());
        }

        public static string Line(string kind, string tagHandle, string says, string truth)
        {
            return kind + "|" + tagHandle + "|" + says + "|" + truth;
        }

        public static bool MayLock(string doc, string sig)
        {
            if (string.IsNullOrEmpty(sig)) return false;
            lock (Gate)
            {
                string spent;
                // A repair may run unless this exact fault set already had one spent on it.
                return !Spent.TryGetValue(doc ?? "", out spent) || !string.Equals(spent, sig, StringComparison.Ordinal);
            }
        }

        public static void Acted(string doc, string before, int changed, string after)
        {
            if (string.IsNullOrEmpty(before)) return;
            // The repair counts as spent when it changed nothing, or the faults after are
            // identical to those before. Real progress clears the mark, so a repair may run again.
            bool spent = changed <= 0 || after != null && string.Equals(after, before, StringComparison.Ordinal);
            lock (Gate)
            {
                if (spent)
                {
                    Spent[doc ?? ""] = before;
                    return;
                }
                Spent.Remove(doc ?? "");
            }
        }

        public static void Forget(string doc)
        {
            lock (Gate)
            {
                Spent.Remove(doc ?? "");
                Left.Remove(doc ?? "");
            }
        }

        public static void Leave(string doc, IEnumerable<string> faultLines)
        {
            var lines = new HashSet<string>(StringComparer.Ordinal);
            if (faultLines != null)
                foreach (string line in faultLines)
                    if (!string.IsNullOrEmpty(line)) lines.Add(line);
            lock (Gate)
            {
                // Leaving an empty set clears that drawing's entry rather than storing an empty
                // one.
                if (lines.Count == 0)
                {
                    Left.Remove(doc ?? "");
                    return;
                }
                Left[doc ?? ""] = lines;
            }
        }

        public static bool IsLeft(string doc, string faultLine)
        {
            if (string.IsNullOrEmpty(faultLine)) return false;
            lock (Gate)
            {
                HashSet<string> lines;
                return Left.TryGetValue(doc ?? "", out lines) && lines.Contains(faultLine);
            }
        }

        public static void Prune(string doc, IEnumerable<string> faultLinesNow)
        {
            lock (Gate)
            {
                HashSet<string> lines;
                if (!Left.TryGetValue(doc ?? "", out lines)) return;
                var now = new HashSet<string>(faultLinesNow ?? new string[0], StringComparer.Ordinal);
                // Keeps only the left faults that still exist, so a fault that was repaired and
                // then comes back is reported again.
                lines.IntersectWith(now);
                if (lines.Count == 0) Left.Remove(doc ?? "");
            }
        }

        internal static void ResetForTests()
        {
            lock (Gate)
            {
                Spent.Clear();
                Left.Clear();
            }
        }
    }

    /// <summary>Tag One's prompt and keywords: auto or manual, and an optional locked kind.</summary>
    public sealed class TagOne
    {
        public Kind Lock;
        public bool Manual;

        public TagOne(Kind locked)
        {
            Lock = locked;
        }

        public string Prompt()
        {
            return (Manual ? "Arrow: select " : "Select ") + Noun(Lock) + " to tag";
        }

        public string[] Keywords()
        {
            // The first keyword always offers the other mode.
            var words = new List<string> { Manual ? "Auto" : "Manual", "Blocks", "Hatches", "Runs" };
            if (Lock != Kind.None) words.Add("Unlock");
            return words.ToArray();
        }

        public string Line()
        {
            return Prompt() + " [" + string.Join("/", Keywords()) + "] <Esc = finish>: ";
        }

        /// <summary>Applies a keyword and returns what to tell the user, or null for an unknown one.</summary>
        public string OnKeyword(string kw)
        {
            switch ((kw ?? "").Trim().ToUpperInvariant())
            {
                case "MANUAL":
                case "M":
                    Manual = true;
                    return "Manual: three clicks — the arrow, the start of the landing, the end of the landing. A goes back to Auto.";
                case "AUTO":
                case "A":
                    Manual = false;
                    return "Auto: one click; the tag is laid by Placement Settings.";
                case "UNLOCK":
                case "U":
                    Lock = Kind.None;
                    return "Every kind again: a plant, a hatch or a run.";
                case "BLOCKS":
                case "B":
                    Lock = Kind.Block;
                    return "Plants only, for this run. Unlock takes every kind again.";
                case "HATCHES":
                case "H":
                    Lock = Kind.Hatch;
                    return "Hatches only, for this run. Unlock takes every kind again.";
                case "RUNS":
                case "R":
                    Lock = Kind.Run;
                    return "Runs only, for this run. Unlock takes every kind again.";
                default:
                    return null;
            }
        }

        public bool Glows(Kind k)
        {
            return Lock == Kind.None || Lock == k;
        }
    }

    /// <summary>A hand-drawn tag in three clicks: the arrow, the start of the landing and its end.</summary>
    public sealed class ManualTag
    {
        public double Ax;
        public double Ay;
        public double Kx;
        public double Ky;
        public double MinLen;

        public Step At { get; private set; }
        public int Side { get; private set; }
        public double Landing { get; private set; }

        public ManualTag(double minLen)
        {
            // A zero or negative minimum becomes 1e-6, so clicking on the same point is always
            // refused.
            MinLen = minLen > 0 ? minLen : 1e-6;
            At = Step.Arrow;
        }

        public string Prompt()
        {
            switch (At)
            {
                case Step.LandingStart: return "Start of the landing: ";
                case Step.LandingEnd: return "End of the landing (the bubble goes here): ";
                default: return "Arrow: select a plant, hatch or run to tag: ";
            }
        }

        public void Arrow(double x, double y)
        {
            Ax = x;
            Ay = y;
            At = Step.LandingStart;
        }

        /// <summary>Takes the landing's start, or returns why it cannot.</summary>
        public string LandingStart(double x, double y)
        {
            if (At != Step.LandingStart) return "Pick the arrow first.";
            double dx = x - Ax;
            double dy = y - Ay;
            if (Math.Sqrt(dx * dx + dy * dy) < MinLen) return "The leader needs a length: click away from the arrow.";
            Kx = x;
            Ky = y;
            At = Step.LandingEnd;
            return null;
        }

        /// <summary>Takes the landing's end, or returns why it cannot.</summary>
        public string LandingEnd(double x, double y)
        {
            if (At != Step.LandingEnd) return "Pick where the landing starts first.";
            double dx = x - Kx;
            // Only the horizontal offset counts: a landing is always level at the knee's height.
            if (Math.Abs(dx) < MinLen) return "The landing needs a length: click to the left or the right of where it starts.";
            // Side is +1 for right and -1 for left; BubbleCentre puts the bubble past the
            // landing's end on that side.
            Side = dx > 0 ? 1 : -1;
            Landing = Math.Abs(dx);
            At = Step.Done;
            return null;
        }

        public void Preview(double x, double y, double bubbleHalfW, out double ex, out double ey, out double bx, out double by)
        {
            double dx = x - Kx;
            // While the cursor sits exactly on the knee the preview leans right, since zero counts
            // as positive.
            int side = dx >= 0 ? 1 : -1;
            ex = Kx + dx;
            ey = Ky;
            bx = ex + side * Math.Max(0, bubbleHalfW);
            by = Ky;
        }

        public void BubbleCentre(double bubbleHalfW, out double bx, out double by)
        {
            bx = Kx + Side * (Landing + Math.Max(0, bubbleHalfW));
            by = Ky;
        }

        public double Angle()
        {
            return Math.Atan2(Ky - Ay, Kx - Ax);
        }

        public double Length()
        {
            double dx = Kx - Ax;
            double dy = Ky - Ay;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Goes back to the arrow; true when a tag was half drawn.</summary>
        public bool Esc()
        {
            // Going back from Done is not midway: that tag is already complete.
            bool midway = At == Step.LandingStart || At == Step.LandingEnd;
            At = Step.Arrow;
            return midway;
        }

        public void Next()
        {
            At = Step.Arrow;
            Side = 0;
            Landing = 0;
        }

        public enum Step
        {
            Arrow = 0,
            LandingStart = 1,
            LandingEnd = 2,
            Done = 3,
        }
    }

    public enum Kind
    {
        None = 0,
        Block = 1,
        Hatch = 2,
        Run = 3,
    }
}
}
