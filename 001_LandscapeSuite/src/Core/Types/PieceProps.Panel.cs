/*
 * Reduces a set of picked pieces to one shared view, compares the panel's boxes against that view
 * to build an edit holding only what changed, writes that edit into a record's prefixed tags, and
 * builds the text the panel and command line show. The order of calls matters: View produces the
 * PieceView, EditOf takes that same view as what was shown, and Tags takes the resulting edit.
 * Angles pass through Norm on both the reading and the writing side, so 0 and 360 compare as one
 * facing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.Core.Types
{
/// <summary>
/// What a set of picked pieces shares, for the panel to show: one value
/// where every pick has it, "Varies" where it does not. Also turns the
/// panel's boxes back into an edit, an edit into the record's tags, and
/// gives the words the panel shows for a run, its head and a save.
/// </summary>
public static class PieceProps
{
    /// <summary>
    /// Shown in a box where picks differ, and recognised on the way back: ReadBox reads it as no
    /// number, and EditOf makes no comment edit when it is left over varied comments.
    /// </summary>
    public const string Varies = "Varies";

    public static readonly string[] FacingWays = new string[] { "Degrees", "Toward the Path", "Away From the Path" };

    /// <summary>
    /// Formatting and parsing use the invariant culture, so a dot is the decimal mark on any
    /// machine; ReadBox turns a comma into a dot before parsing.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// What the picked pieces share. Facing and flip are read off the
    /// blocks only; a run has neither.
    /// </summary>
    public static PieceView View(IList<PieceOwn> pieces)
    {
        PieceView view = new PieceView();
        // A null or empty list returns the new view untouched.
        if (pieces == null || pieces.Count == 0) return view;
        // Null entries are dropped, so Count counts only real pieces.
        List<PieceOwn> picked = pieces.Where(p => p != null).ToList();
        view.Count = picked.Count;
        if (picked.Count == 0) return view;
        PieceOwn first = picked[0];
        // Item ids compare ignoring case; OneSize can only be true when OneItem is, so sizes of
        // different items are never compared.
        view.OneItem = picked.All(p => string.Equals(p.ItemId, first.ItemId, StringComparison.OrdinalIgnoreCase));
        view.OneSize = view.OneItem && picked.All(p => string.Equals(p.SizeId, first.SizeId, StringComparison.OrdinalIgnoreCase));
        view.ItemId = view.OneItem ? first.ItemId : "";
        view.ItemName = view.OneItem ? first.ItemName : Varies;
        view.SizeId = view.OneSize ? first.SizeId : "";
        // A shared size shows its words, one item in several sizes shows Varies, and several items
        // show nothing.
        view.SizeWords = view.OneSize ? first.SizeWords : (view.OneItem ? Varies : "");
        view.AnyRun = picked.Any(p => p.IsRun);
        List<PieceOwn> blocks = picked.Where(p => !p.IsRun).ToList();
        if (blocks.Count > 0)
        {
            // Each block's facing is normalised before the 0.01 comparison, so -90 matches 270 and
            // 359.999 matches 0.
            view.FacingVaries = blocks.Any(p => Math.Abs(Norm(p.FacingDeg) - Norm(blocks[0].FacingDeg)) > 0.01);
            if (!view.FacingVaries) view.Facing = Norm(blocks[0].FacingDeg);
            view.FlipVaries = blocks.Any(p => p.Flipped != blocks[0].Flipped);
            if (!view.FlipVaries) view.Flipped = blocks[0].Flipped;
        }
        // SameNum counts two NaN offsets as equal, so picks with no offset at all do not vary, and
        // the NaN check below leaves Offset unset.
        view.OffsetVaries = picked.Any(p => !SameNum(p.OffsetMm, first.OffsetMm));
        if (!view.OffsetVaries && !double.IsNaN(first.OffsetMm)) view.Offset = first.OffsetMm;
        // Null hosts and comments count as empty, and the comparison is case-sensitive.
        view.HostVaries = picked.Any(p => !string.Equals(p.HostWords ?? "", first.HostWords ?? "", StringComparison.Ordinal));
        if (!view.HostVaries) view.Host = first.HostWords ?? "";
        view.CommentsVaries = picked.Any(p => !string.Equals(p.Comments ?? "", first.Comments ?? "", StringComparison.Ordinal));
        if (!view.CommentsVaries) view.Comments = first.Comments ?? "";
        // Positive set-out numbers, taken once each in ascending order. For example 3, 1, 3 and 0
        // give "1 · 3 (1 not set out)"; with no positive numbers the view shows a dash.
        List<int> setOuts = picked.Select(p => p.SetOut).Where(n => n > 0).Distinct().OrderBy(n => n).ToList();
        int notSetOut = picked.Count(p => p.SetOut <= 0);
        view.SetOutWords = setOuts.Count == 0
            ? "—"
            : string.Join(" · ", setOuts.Select(n => n.ToString(Inv)).ToArray())
                + (notSetOut > 0 ? " (" + notSetOut.ToString() + " not set out)" : "");
        List<PieceOwn> inRuns = picked.Where(p => p.Run != null).ToList();
        // Runs are counted by RunId, ignoring case. A run without an id is keyed by the piece's
        // handle, so each such piece counts as a run of its own.
        view.Runs = inRuns.Select(p => string.IsNullOrEmpty(p.Run.RunId) ? "h:" + p.Handle : p.Run.RunId)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Only the first in-run piece's run is kept.
        view.Run = inRuns.Count > 0 ? inRuns[0].Run : null;
        // The path flag is read off blocks only.
        view.AnyPath = blocks.Any(p => p.HasPath);
        return view;
    }

    /// <summary>
    /// Treats two NaN values as equal and NaN against any number as different; otherwise the
    /// numbers must lie within 0.001.
    /// </summary>
    private static bool SameNum(double a, double b)
    {
        if (double.IsNaN(a) && double.IsNaN(b)) return true;
        if (double.IsNaN(a) || double.IsNaN(b)) return false;
        return Math.Abs(a - b) < 0.001;
    }

    /// <summary>
    /// A block's world rotation turned back into degrees in the UCS.
    /// </summary>
    public static double FacingInUcs(double worldRotRad, double ucsXRad)
    {
        // Takes away the UCS X angle, turns radians into degrees and normalises; for example a
        // world 1.5708 rad with a UCS X of 0 gives 90.
        return Norm((worldRotRad - ucsXRad) * 180.0 / Math.PI);
    }

    /// <summary>
    /// Degrees in the UCS turned into a world rotation, in radians.
    /// </summary>
    public static double WorldTurn(double facingUcsDeg, double ucsXRad)
    {
        // The reverse of FacingInUcs, left unnormalised, so the result can exceed 2π.
        return facingUcsDeg * Math.PI / 180.0 + ucsXRad;
    }

    /// <summary>
    /// An angle brought into 0 to 360 and rounded to two places.
    /// </summary>
    public static double Norm(double deg)
    {
        // NaN and infinity become 0, so callers never receive NaN from here.
        if (double.IsNaN(deg) || double.IsInfinity(deg)) return 0.0;
        double a = deg % 360.0;
        if (a < 0.0) a += 360.0;
        // Values that would round up to 360.00 become 0 instead; for example 359.996 gives 0, and
        // -0.001 wraps to 359.999 and then gives 0.
        if (a >= 359.995) a = 0.0;
        return Math.Round(a, 2);
    }

    /// <summary>
    /// The number a box holds, or null where it is empty, "Varies" or has
    /// no number in it.
    /// </summary>
    public static double? ReadBox(string text)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0 || string.Equals(t, Varies, StringComparison.OrdinalIgnoreCase)) return null;
        // Takes the first number in the text, with a dot or a comma before its decimals: "12,5 mm"
        // gives 12.5, "1.2.3" gives 1.2, and exponents are not matched.
        Match m = Regex.Match(t, "-?\\d+(?:[.,]\\d+)?");
        if (!m.Success) return null;
        double v;
        if (!double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, Inv, out v)) return null;
        return v;
    }

    /// <summary>
    /// A number as a box shows it, "" for none.
    /// </summary>
    public static string Box(double? v)
    {
        if (!v.HasValue) return "";
        // "0.##" drops trailing zeros: 12.50 shows as "12.5" and 90 as "90".
        return Math.Round(v.Value, 2).ToString("0.##", Inv);
    }

    /// <summary>
    /// Defaults the facing way to plain degrees.
    /// </summary>
    public static PieceEdit EditOf(PieceView shown, string facingBox, bool? flipNow, string offsetBox, string commentsBox, bool letGo)
    {
        return EditOf(shown, facingBox, flipNow, offsetBox, commentsBox, letGo, FacingWay.Degrees);
    }

    /// <summary>
    /// What the boxes change against what the panel showed — only what
    /// differs is written.
    /// </summary>
    public static PieceEdit EditOf(PieceView shown, string facingBox, bool? flipNow, string offsetBox, string commentsBox, bool letGo, FacingWay way)
    {
        PieceEdit edit = new PieceEdit();
        edit.Way = way;
        // For a way that faces toward or away from the path, the facing box is ignored; the way
        // alone goes into the edit, and Tags writes FA: for it.
        double? facing = way != FacingWay.Degrees ? (double?)null : ReadBox(facingBox);
        if (facing.HasValue)
        {
            // Facing is written only when the picks varied, had none, or differ by more than 0.005
            // after normalising; a box holding "360" matches a shown 0, so no edit is made.
            if (shown.FacingVaries || !shown.Facing.HasValue || Math.Abs(Norm(facing.Value) - shown.Facing.Value) > 0.005)
                edit.Facing = Norm(facing.Value);
        }
        if (flipNow.HasValue)
        {
            if (shown.FlipVaries || shown.Flipped != flipNow)
                edit.Flipped = flipNow;
        }
        double? offset = ReadBox(offsetBox);
        if (offset.HasValue)
        {
            // The offset is compared raw with a tolerance of 0.0005 and is not normalised.
            if (shown.OffsetVaries || !shown.Offset.HasValue || Math.Abs(offset.Value - shown.Offset.Value) > 0.0005)
                edit.Offset = offset.Value;
        }
        string comments = commentsBox ?? "";
        // A box left reading "Varies" over comments that varied is no change.
        if (!(string.Equals(comments.Trim(), Varies, StringComparison.Ordinal) && shown.CommentsVaries))
        {
            // Compared untrimmed against what the panel showed: the shown comments, or else Varies
            // when they varied or empty when they did not. A cleaned empty string later means
            // clearing.
            if (!string.Equals(comments, shown.Comments ?? (shown.CommentsVaries ? Varies : ""), StringComparison.Ordinal))
                edit.Comments = SizeStamp.CleanComment(comments);
        }
        // Letting go of the host passes straight through, with no comparison.
        edit.LetGoHost = letGo;
        return edit;
    }

    /// <summary>
    /// The record's tags with an edit written into them.
    /// </summary>
    public static List<string> Tags(IList<string> tags, PieceEdit e, double facingWorldDeg)
    {
        // Works on a copy, so the caller's list is not changed by this method.
        List<string> words = tags == null ? new List<string>() : tags.ToList();
        if (e == null) return words;
        // FA: holds the caller's world degrees, not the edit's UCS facing. It is also written when
        // a path-relative way was chosen without a Facing value.
        if (e.Facing.HasValue || e.Way != FacingWay.Degrees)
            words = SizeStamp.WithTag(words, "FA:", SizeStamp.Num(Norm(facingWorldDeg)));
        if (e.Offset.HasValue)
            words = SizeStamp.WithTag(words, "OF:", SizeStamp.Num(e.Offset.Value));
        if (e.Comments != null)
            words = SizeStamp.WithTag(words, "CM:", e.Comments.Length == 0 ? null : e.Comments);
        if (e.LetGoHost)
            words = SizeStamp.WithTag(words, "HO:", null);
        return words;
    }

    /// <summary>
    /// The new words, with each of the piece's own tags the old words had
    /// and the new ones lack carried over.
    /// </summary>
    public static List<string> Carry(IEnumerable<string> oldWords, IEnumerable<string> newWords)
    {
        // The new words win: for each of the five prefixes they lack, the first old word carrying
        // that prefix is appended, in the order of the kept list.
        List<string> result = new List<string>(newWords ?? Enumerable.Empty<string>());
        List<string> old = (oldWords ?? Enumerable.Empty<string>()).ToList();
        string[] kept = new string[] { "FA:", "OF:", "HO:", "CM:", "KS:" };
        foreach (string tag in kept)
        {
            if (result.Any(w => w != null && w.StartsWith(tag, StringComparison.Ordinal))) continue;
            string found = old.FirstOrDefault(w => w != null && w.StartsWith(tag, StringComparison.Ordinal));
            if (found != null) result.Add(found);
        }
        return result;
    }

    /// <summary>
    /// The rotation that faces a piece at P toward Q, or away from it; NaN
    /// where the two points are one.
    /// </summary>
    public static double TurnToward(double px, double py, double qx, double qy, bool away, bool frontIsPlusX)
    {
        double dx = qx - px;
        double dy = qy - py;
        // Points closer than 1e-9 give NaN, which callers must check for.
        if (Math.Sqrt(dx * dx + dy * dy) < 1e-09) return double.NaN;
        // The direction from P to Q in degrees, plus 180 for away, is normalised and turned into a
        // rotation; for example P(0,0) and Q(0,5) give 90, or 270 when away.
        return LandscapeSuite.Core.Placing.RunStations.RotationFor(
            LandscapeSuite.Core.Placing.RunStations.Norm(Math.Atan2(dy, dx) * 180.0 / Math.PI + (away ? 180.0 : 0.0)),
            frontIsPlusX);
    }

    private static string Mm(double v)
    {
        return MadeUnits.Said(v);
    }

    private static string M(double mm)
    {
        // Millimetres shown as metres to two places: 12345 gives "12.35 m".
        return (mm / 1000.0).ToString("0.00", Inv) + " m";
    }

    /// <summary>
    /// The lines the panel shows for a picked run.
    /// </summary>
    public static List<KeyValuePair<string, string>> RunRows(RunFacts f, int runs)
    {
        List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
        // Null or empty values are skipped, so a row with no data never appears.
        Action<string, string> add = (k, v) =>
        {
            if (!string.IsNullOrEmpty(v)) rows.Add(new KeyValuePair<string, string>(k, v));
        };
        if (f == null) return rows;
        // With more than one run picked, only a note row is shown.
        if (runs > 1)
        {
            add("Runs", runs.ToString() + " runs picked: pick one to read its own values");
            return rows;
        }
        if (f.Kind == "kerb" && f.Fence != null)
        {
            foreach (KeyValuePair<string, string> row in LandscapeSuite.Core.SiteElements.FenceTab.ThisOneRows(f.Way, f.Fence, f.WallName))
                add(row.Key, row.Value);
            if (!double.IsNaN(f.LengthMm)) add("Length", M(f.LengthMm));
            add("Its Bill", f.PiecesWords);
            return rows;
        }
        if (f.Kind == "kerb")
        {
            add("Run", f.Way == "edge" ? "A Kerb Run Round a Paving's Edge" : "A Kerb Run Along Your Line");
            // Side above 0 means back on the left; 0 or less means the right.
            add("Side", f.Side > 0 ? "Back on the Left" : "Back on the Right");
            if (!double.IsNaN(f.LengthMm)) add("Length", M(f.LengthMm));
            add("Pieces", f.PiecesWords);
            // Each upstand entry holds a start distance and a height. With none the row reads the
            // variant's; with several they are sorted by start, and starts under 1 mm get no
            // "from". For example [0,100] and [5000,150] give the 100 height, then the 150 height
            // "from 5.0 m".
            if (f.Upstand == null || f.Upstand.Count == 0)
                add("Upstand", "the variant's");
            else if (f.Upstand.Count == 1)
                add("Upstand", Mm(f.Upstand[0][1]));
            else
                add("Upstand", string.Join(" · ", f.Upstand.OrderBy(u => u[0])
                    .Select(u => Mm(u[1]) + (u[0] < 1.0 ? "" : " from " + (u[0] / 1000.0).ToString("0.0", Inv) + " m"))
                    .ToArray()));
            // A NaN offset is shown as zero.
            add("Offset", double.IsNaN(f.OffsetMm) ? MadeUnits.Said(0.0) : Mm(f.OffsetMm));
            return rows;
        }
        if (f.Kind == "pieces")
        {
            add("Run", "A Run of Pieces Along Its Path");
            // BothSides wins; otherwise a Side of 0 counts as left here, unlike the kerb case.
            add("Side", f.BothSides ? "Both Sides of Its Path" : (f.Side >= 0 ? "Left of Its Path" : "Right of Its Path"));
            if (!double.IsNaN(f.LengthMm)) add("Length", M(f.LengthMm));
            if (!double.IsNaN(f.OffsetMm)) add("Offset", Mm(f.OffsetMm) + " from its path");
            // A piece count, when set, is shown in place of the spacing.
            if (f.Count > 0)
                add("Spacing", f.Count.ToString() + " pieces, spaced evenly");
            else if (!double.IsNaN(f.SpacingMm))
                add("Spacing", Mm(f.SpacingMm));
            if (f.Placed > 0) add("Placed", TypeWords.Pieces(f.Placed, "piece", "pieces"));
            return rows;
        }
        // Any other kind falls through to the generic line.
        add("Run", "A Line of the Suite's");
        if (!double.IsNaN(f.LengthMm)) add("Length", M(f.LengthMm));
        return rows;
    }

    /// <summary>
    /// The Save button's words.
    /// </summary>
    public static string SaveWord(int count, bool changed)
    {
        // A plain "Save" shows when nothing changed or the count is not positive.
        if (!changed || count <= 0) return "Save";
        return "Save · " + TypeWords.Pieces(count, "Piece", "Pieces");
    }

    /// <summary>
    /// The panel's head line for what is picked.
    /// </summary>
    public static string Head(PieceView v, string code)
    {
        if (v == null || v.Count == 0) return "Nothing Picked";
        // The head is the item name or "Several Items", with the size words added only when one
        // size is shared.
        string what = (v.OneItem ? v.ItemName : "Several Items")
            + (v.OneSize && !string.IsNullOrEmpty(v.SizeWords) ? " " + v.SizeWords : "");
        string tail = string.IsNullOrEmpty(code) ? "" : " · " + code;
        // When more than one piece is picked, the head starts with the piece count.
        if (v.Count != 1) return TypeWords.Pieces(v.Count, "Piece", "Pieces") + " · " + what + tail;
        return what + tail;
    }

    /// <summary>
    /// The command line's report after a save.
    /// </summary>
    public static string SavedLine(int n, PieceEdit e)
    {
        List<string> parts = new List<string>();
        if (e != null)
        {
            // Facing goes through Box, so trailing zeros are dropped.
            if (e.Facing.HasValue) parts.Add("facing " + Box(e.Facing) + "°");
            if (e.Way == FacingWay.TowardPath) parts.Add("facing toward its path");
            if (e.Way == FacingWay.AwayFromPath) parts.Add("facing away from its path");
            if (e.Flipped.HasValue) parts.Add(e.Flipped.Value ? "flipped" : "not flipped");
            if (e.Offset.HasValue) parts.Add("offset " + MadeUnits.Said(e.Offset.Value));
            if (e.Comments != null) parts.Add(e.Comments.Length == 0 ? "comments cleared" : "comments written");
            if (e.LetGoHost) parts.Add("host let go");
        }
        // Changes are joined with commas, or the line reads "nothing changed" when there are none.
        return "LSTHISONESAVE: " + TypeWords.Pieces(n, "piece", "pieces") + " — "
            + (parts.Count == 0 ? "nothing changed" : string.Join(", ", parts.ToArray())) + " — one Ctrl+Z.";
    }
}
}
