namespace LandscapeSuite.Core.Laying;

using System;
using System.Collections.Generic;

/// <summary>
/// THE ONE FORM OF THE BAND NOTE on the Drawing Health list. Where a border
/// band's width falls a few millimetres between whole courses, the list keeps
/// a note with a distinct key per band (`bandfit:{drawing}|{handle}`). The
/// band's own XData record carries width;unit;joint;canMake so the note can be
/// rebuilt later. Pure: no drawing is touched here.
/// </summary>
public static class BandFitHealth
{
    public const string Producer = "bandfit";
    public const string KeyHead = "bandfit:";
    public const string DoorShow = "bandfit:show:";
    public const string DoorMake = "bandfit:make:";
    public const string Subject = "Band a Few mm Off Whole Courses";
    public const string ShowWord = "Show";
    public const string KeepWord = "Keep It";
    /// <summary>The prefix of a band record's key in XData.</summary>
    public const string KeyPrefix = "pj_bandfit_";

    /// <summary>deterministic XData key of one band's record on a drawing.</summary>
    public static string RecordKey(string drawingKey, string handle)
        => KeyPrefix + drawingKey + "|" + handle;

    /// <summary>compact value `width;unit;joint;canMake` of the first fit
    /// (up to three decimals); empty when there is none.</summary>
    public static string RecordValue(System.Collections.Generic.IList<Core.Follow.BandNearFit> fits)
    {
        // Only the first fit is stored; any later fits are not kept.
        if (fits == null || fits.Count == 0) return "";
        var f = fits[0];
        return f.Width.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ";" +
               f.Unit.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ";" +
               f.Joint.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ";" +
               (f.CanMake ? "1" : "0");
    }

    /// <summary>Rebuild the note from one stored record, pure. A malformed key
    /// or value, or numbers that are no near fit, give null. pathOf maps the
    /// drawing key to its path; without it, or when it answers null, the
    /// drawing key itself is used.
    /// </summary>
    public static Core.Problem FromRecord(string key, string value,
                                                 Func<string, string> pathOf = null)
    {
        if (string.IsNullOrEmpty(key) || !key.StartsWith(KeyPrefix, StringComparison.Ordinal)
            || string.IsNullOrEmpty(value)) return null;
        var rest = key.Substring(KeyPrefix.Length);
        // The last '|' is the split point, so a drawing key that holds '|' still parses; the
        // handle must not hold one.
        int cut = rest.LastIndexOf('|');
        if (cut < 0) return null;
        var parts = value.Split(';');
        if (parts.Length < 3 || !double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var w)
            || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var unit)
            || !double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var joint)) return null;
        // The fit is worked out again from the numbers rather than trusted, so a band that now
        // fits whole courses gives no note.
        var f = Core.Follow.BandCourses.NearFit(w, unit, joint);       // re-derived from the stored numbers
        if (f == null) return null;
        // An old record with no fourth field reads as CanMake false.
        f.CanMake = parts.Length > 3 && parts[3] == "1";
        var drawing = rest.Substring(0, cut);
        return Row(pathOf == null ? drawing : (pathOf(drawing) ?? drawing),
                   rest.Substring(cut + 1), f);
    }

    /// <summary>route one of this producer's door values: `bandfit:{kind}:{drawing}|{handle}`
    /// (show a band | make the band). Pure. false when not ours or a part is
    /// missing.</summary>
    public static bool DoorParts(string door, out string kind, out string drawing,
                                  out string handle)
    {
        kind = drawing = handle = null;
        if (door == null || !door.StartsWith(KeyHead, StringComparison.Ordinal)) return false;
        var rest = door.Substring(KeyHead.Length);
        // The kind stops at the first ':' after the head, so "show" or "make" is split from the
        // card.
        int k = rest.IndexOf(':');
        if (k < 0) return false;
        kind = rest.Substring(0, k);
        rest = rest.Substring(k + 1);
        int cut = rest.LastIndexOf('|');
        if (cut < 0) return false;
        drawing = rest.Substring(0, cut);
        handle = rest.Substring(cut + 1);
        return handle.Length > 0;
    }

    /// <summary>The word of the offered change: the suggested band width.</summary>
    public static string MakeWord(Core.Follow.BandNearFit f)
        => "Make the Band " + Core.Follow.BandCourses.N1(f.Suggest);

    /// <summary>The band note's row; its body is the fit's own Text. The fix is
    /// offered only when the band can be made.</summary>
    public static Core.Problem Row(string path, string handle, Core.Follow.BandNearFit f)
    {
        if (f == null || string.IsNullOrEmpty(handle)) return null;
        // The card path|handle makes each band's key and doors distinct.
        var card = path + "|" + handle;
        var row = new Core.Problem
        {
            Producer = Producer, Key = KeyHead + card,
            Family = "setup", Kind = Producer,
            Sev = Core.Severity.Know, Rank = 47,
            Icon = "ℹ", Subject = Subject,
            What = Core.Follow.BandCourses.N1(f.Width) + " wide in "
                 + Core.Follow.BandCourses.N1(f.Unit) + " tiles",
            Text = f.Text,
            Tip = "Laid by the rule; worth knowing, nothing is wrong. "
                + (f.CanMake ? MakeWord(f) + " re-lays the border at "
                   + Core.Types.MadeUnits.Said(f.Suggest) + "." :
                    "The band's width is your outline's: the suite does not change it."),
            Locates = Core.Locates.Entity,
            Path = path, Times = 1,
            Go = ShowWord, Door = DoorShow + card,
            Consequence = f.CanMake ? MakeWord(f) + ": the border is laid again at "
                + "the whole courses' width, one Ctrl+Z." : null,
        };
        if (f.CanMake)
        {
            row.Fix = MakeWord(f);
            row.FixWord = MakeWord(f);
            row.FixDoor = DoorMake + card;
            row.NoteAct = true;
        }
        return row;
    }
}
