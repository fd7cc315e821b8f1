using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Kerbs
{
    /// <summary>
    /// Reads and writes the paint colour list as tab-separated text, one colour per line, and keeps
    /// its names unique.
    /// </summary>
    public static class PaintColours
    {
    /// <summary>Project Settings → Lists · Paint Colours.</summary>
    public const string SettingKey = "list_paint_colours";
    public const string SubjectWords = "Paint Colours";

    /// <summary>Five ready-made so the list is never empty on first use.</summary>
    public static List<PaintColour> Starters() { return new List<PaintColour>
    {
        new PaintColour { Id = "ral9010", Name = "Pure White RAL 9010", Hex = "#F1ECE1" },
        new PaintColour { Id = "ral9016", Name = "Traffic White RAL 9016", Hex = "#F1F0EA" },
        new PaintColour { Id = "ral1013", Name = "Oyster White RAL 1013", Hex = "#E3D9C6" },
        new PaintColour { Id = "ral7016", Name = "Anthracite Grey RAL 7016", Hex = "#383E42" },
        new PaintColour { Id = "ral9005", Name = "Jet Black RAL 9005", Hex = "#0E0E10" }
    }; }

    /// <summary>One paint colour per line: id, tab, name, tab, hex. Malformed lines drop.</summary>
    public static List<PaintColour> Parse(string text)
    {
        // A missing setting gives the starters, but an empty string parses to an empty list, so a
        // list the user emptied stays empty.
        if (text == null) return Starters();
        var list = new List<PaintColour>();
        foreach (var line in text.Split('\n'))
        {
            var p = line.TrimEnd('\r').Split('\t');
            // A line needs a non-blank name in the second field; the id may be blank and the hex
            // field may be absent.
            if (p.Length < 2 || string.IsNullOrWhiteSpace(p[1])) continue;
            // A hex that is not #rgb or #rrggbb is stored as "", so the colour keeps its name and
            // loses only its swatch.
            list.Add(new PaintColour { Id = p[0], Name = p[1].Trim(), Hex = p.Length > 2 ? NormHex(p[2]) : "" });
        }
        return list;
    }

    public static string Write(IEnumerable<PaintColour> list)
    {
        // Nameless entries are dropped, and tabs inside an id or name become spaces, so every
        // written line parses back into the same three fields.
        return string.Join("\n", (list ?? Enumerable.Empty<PaintColour>()).Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name))
            .Select(p => (p.Id ?? "").Replace('\t', ' ') + "\t" + p.Name.Trim().Replace('\t', ' ') + "\t" + NormHex(p.Hex)).ToArray());
    }

    /// <summary>"#F1EccE" → "#F1ECCE" (three-digit grows, anything not #rgb or #rrggbb → "").</summary>
    public static string NormHex(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Any number of leading '#' are stripped, so "##abc" also gives "#AABBCC".
        var h = s.Trim().TrimStart('#');
        // Three digits double up: "abc" becomes "aabbcc".
        if (h.Length == 3) h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
        if (h.Length != 6) return "";
        int v;
        // The parsed number is not used; the parse only checks that all six characters are hex
        // digits.
        return int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v) ? "#" + h.ToUpperInvariant() : "";
    }

    /// <summary>A name to its entry, ignoring case and extra spaces.</summary>
    public static PaintColour Find(IEnumerable<PaintColour> list, string name)
    {
        string n = Norm(name);
        if (n.Length == 0 || list == null) return null;
        return list.FirstOrDefault(p => p != null && Norm(p.Name) == n);
    }

    /// <summary>
    /// Trims, folds runs of spaces to one and lowers case, so " Jet  Black " and "jet black" match.
    /// </summary>
    static string Norm(string s) { return string.Join(" ", (s ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant(); }

    /// <summary>Adds a typed name the list does not know yet (no hex); false when it is empty or already on the list.</summary>
    public static bool TakeTyped(List<PaintColour> list, string typed)
    {
        if (list == null || string.IsNullOrWhiteSpace(typed) || Find(list, typed) != null) return false;
        // The new name keeps the user's case and has its spaces folded; it gets a fresh id and no
        // hex.
        list.Add(new PaintColour { Id = Guid.NewGuid().ToString("N"), Name = string.Join(" ", typed.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)), Hex = "" });
        return true;
    }

    /// <summary>What keeps the list from being saved: a colour with no name, or two with the same name; null when none.</summary>
    public static string Problem(IEnumerable<PaintColour> list)
    {
        // Names are compared after Norm, so a duplicate differing only in case or spacing is
        // reported.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in list ?? Enumerable.Empty<PaintColour>())
        {
            // Null entries are skipped here, as Write also drops them.
            if (c == null) continue;
            if (string.IsNullOrWhiteSpace(c.Name)) return "A colour has no name yet: name it, or take it off.";
            if (!seen.Add(Norm(c.Name))) return "Two colours are named " + c.Name.Trim() + ": rename one.";
        }
        return null;
    }

    /// <summary>The line on the foot while a name the list does not know is WAITING in the selection.</summary>
    public static string JoinsAtSave(string typed) { return (typed ?? "").Trim() + " is not on the Paint Colours list yet: it joins it when you Save."; }
    }
}
