namespace LandscapeSuite.Core.Tables;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed class StripState {
    public ScheduleBuilder.ScheduleType Type;
    public TableAs As;
    public TableScope Scope;
    public string Picked;
    /// <summary>Whether the table is drawn as a legend.</summary>
    public bool Legend { get { return As == TableAs.Legend; } }
    public string Handle = "";
    public string Space = "Model";
    public List<string> Cols = new List<string>();
    public TableLook Look = new TableLook();
    public List<ColDef> Available = new List<ColDef>();
    public string Ctb = "";
    public int HandEdits;
    public int Changes;

    public string Title { get { return TableRules.TitleOf(Type, As); } }

    public string HeaderOf(string key) {
        foreach (var c in Available) if (c.Key == key) return c.Header;
        return key ?? "";
    }

    public string Head {
        get {
            string n = Title;
            return string.IsNullOrEmpty(Picked) ? n : n + " · " + HeaderOf(Picked);
        }
    }

    /// <summary>
    /// An unpicked or unknown column gives index -1, so neither move is allowed.
    /// </summary>
    public bool CanLeft { get { int i = Cols.IndexOf(Picked ?? ""); return i > 0; } }
    public bool CanRight { get { int i = Cols.IndexOf(Picked ?? "");
            return i >= 0 && i < Cols.Count - 1; } }

    public bool CanLeaveOut {
        // The last remaining column can never be left out.
        get { return Picked != null && Cols.Contains(Picked) && Cols.Count > 1; }
    }

    /// <summary>Why a column cannot be left out, or null when it can.</summary>
    public string WhyNoColumn {
        get {
            if (string.IsNullOrEmpty(Picked)) return "Click a cell to pick its column";
            // Its check differs from CanLeaveOut: a picked column missing from the list gives no
            // reason here.
            if (Cols.Count <= 1)
                return "The last column stays: a table of nothing is not a table";
            return null;
        }
    }

    /// <summary>Columns the catalogue has that the sheet has not, in the
    /// catalogue's own order: what an added column can be asked from.</summary>
    public List<ColDef> Addable() {
        // Keys are compared exactly, so a case difference counts as a separate column.
        return Available.Where(c => !Cols.Contains(c.Key)).ToList();
    }
}

/// <summary>What a strip gesture resolved to: a new column list and look,
/// or nothing.</summary>
public sealed class StripAct {
    public List<string> Cols;
    public TableLook Look;
    public string Picked;
    public string Says = "";
    /// <summary>
    /// An act with neither a column list nor a look changes nothing, whatever it says.
    /// </summary>
    public bool Changes { get { return Cols != null || Look != null; } }
}
