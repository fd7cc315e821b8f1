using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Parts {

// a kind's number box
public sealed class PartNum {
    public string Key;
    public string Label;
    public double Default;
    public bool Count;           // a stepping box for whole numbers
    public bool Angle;           // a stepping box for degrees
    public double Min;
    public double Max;
    /// <summary>
    /// A box that is neither a count nor an angle is taken as a length.
    /// </summary>
    public bool IsLength => !Count && !Angle;
}

// a kind a slot offers
public sealed class PartKind {
    public string Id;
    public string Name;
    public PartForm Form;
    public PartRole? Role;
    public string Drawn;
    /// <summary>
    /// Picking a kind whose form is None means nothing is chosen for the slot, and PlayOf reads no
    /// impact depth for it.
    /// </summary>
    public bool IsNone => Form == PartForm.None;
    public string Mat = "";
    /// <summary>
    /// Per-kind number overrides are keyed by number box key, ignoring case.
    /// </summary>
    public Dictionary<string, double> Over = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
}

// one part of a shelf: the kinds it offers and its number boxes
public sealed class PartSlot {
    public string Id;
    public string Name;
    public PartRole Role;
    public bool Descriptor;
    public List<PartKind> Kinds = new List<PartKind>();
    public List<PartNum> Nums = new List<PartNum>();
    /// <summary>
    /// Default spans: from zero up to H vertically and up to D in depth.
    /// </summary>
    public string Z = "0..H";
    public string Y = "0..D";
    public string Source = "";
    public string Layer = "";

    /// <summary>
    /// Lookups ignore case and return null when there is no match. When ids repeat, the first one
    /// wins.
    /// </summary>
    public PartKind Kind(string id) => Kinds.FirstOrDefault(k => string.Equals(k.Id, id, StringComparison.OrdinalIgnoreCase));
    public PartNum Num(string key) => Nums.FirstOrDefault(n => string.Equals(n.Key, key, StringComparison.OrdinalIgnoreCase));
}

// One size's shelf: its slots, the kinds it offers and its words.
public sealed class PartShelf {
    public string Id;
    public string Name;
    public bool FirstEight;
    /// <summary>
    /// A shelf is a table only when its id is exactly "table", matched with case.
    /// </summary>
    public bool IsTable => Id == "table";
    public string Source = "";
    public string Kinds = "";
    public string[] Words = new string[0];
    public string Thin = "";
    public string YouAdd = "";
    public List<PartSlot> Slots = new List<PartSlot>();

    public PartSlot Slot(string id) => Slots.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
}
}
