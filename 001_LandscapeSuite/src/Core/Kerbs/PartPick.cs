using System;
using System.Globalization;

namespace LandscapeSuite.Core.Kerbs
{
    /// <summary>The Part Picker's words, named by the role that asks for the part.</summary>
    public static class PartPick
    {
    /// <summary>
    /// A blank role word reads as "the Part".
    /// </summary>
    public static string Title(string roleWord) { return "Project Items · Pick " + Upper(roleWord); }
    public static string Button(string roleWord) { return "Use as " + Upper(roleWord); }

    /// <summary>One line of words above the panel: what is asked for, for whom, how to finish.</summary>
    public static string Line(string roleWord, string forWhom)
    { return "Picking " + Lower(roleWord) + (string.IsNullOrWhiteSpace(forWhom) ? "" : " for " + forWhom.Trim())
        + ": click an item and one of its variants, then " + Button(roleWord) + ". Cancel leaves the part as it is."; }

    /// <summary>The words under the panel: what is picked now, and for which part.</summary>
    public static string Foot(string picked, string roleWord)
    { return (string.IsNullOrWhiteSpace(picked) ? "Nothing" : picked.Trim()) + " picked · for " + Lower(roleWord); }

    /// <summary>The banner that names a fresh pick ("The coping is now …: Save keeps it.").</summary>
    public static string Came(string roleWord, string what)
    { string r = Lower(roleWord); r = char.ToUpperInvariant(r[0]) + r.Substring(1); return r + " is now " + (string.IsNullOrWhiteSpace(what) ? "the picked item" : what.Trim()) + ": Save keeps it."; }

    /// <summary>The pick window's answer when the parts are saved but the runs drawn with them are redrawn only
    /// once the running command ends.</summary>
    public static string SavedWaits(int runs, string command)
    { string c = string.IsNullOrWhiteSpace(command) ? "the command on the command line" : command.Trim().ToUpperInvariant();
      // A count of zero or less says nothing is drawn with it yet; otherwise the wording agrees
      // with the count in number.
      return "Its parts are saved, and the runs you draw from now take them. "
        + (runs <= 0 ? "No run is drawn with it yet."
           : (runs == 1 ? "The run" : "The " + runs.ToString(Inv) + " runs") + " already drawn with it " + (runs == 1 ? "is" : "are")
             + " drawn again when " + c + " ends: AutoCAD lets nothing else change the drawing while its prompt waits."); }

    /// <summary>The words once the deferred redraw runs: the count, and the one-undo footnote.</summary>
    public static string RedrawNow(int runs)
    { return "The command ended: " + runs.ToString(Inv) + (runs == 1 ? " run" : " runs") + " drawn again with the parts as saved · one Ctrl+Z takes it back."; }

    /// <summary>
    /// Lower feeds the middle of a sentence; Upper keeps the role's own case for titles and
    /// buttons.
    /// </summary>
    static string Lower(string roleWord) { return string.IsNullOrWhiteSpace(roleWord) ? "the part" : "the " + roleWord.Trim().ToLowerInvariant(); }
    static string Upper(string roleWord) { return string.IsNullOrWhiteSpace(roleWord) ? "the Part" : "the " + roleWord.Trim(); }
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
