using System;
using System.Collections.Generic;
using Autodesk.Windows;

namespace LandscapeSuite.UI
{
    // The suite's own ribbon items: each is the ribbon's own item with the few facts the
    // suite's look (LookView, through PlacingLook) needs to draw it. The ribbon keeps them as it
    // keeps its own; PlacingLook.EnsureEverywhere gives each type its drawing.

    /// <summary>A reading on a tab: plain, soft (greyed), strong (the item's name) or in figures.
    /// Sized: its width is set by whoever made it, not re-measured from its words.</summary>
    public class LsText : RibbonLabel
    {
        public bool Sized { get; set; }
        public bool Soft { get; set; }
        public bool Strong { get; set; }
        public bool Mono { get; set; }
    }

    /// <summary>The key word in front of a field ("Distance", "Offset").</summary>
    public class LsKey : RibbonLabel
    {
    }

    /// <summary>One of the live lines under a run: line 0 is the count, 1 the change, 2 the rest.</summary>
    public class LsLive : RibbonLabel
    {
        public int Line { get; set; }
    }

    /// <summary>Room left empty so a panel keeps its width; it says how wide it is.</summary>
    public class LsSpacer : RibbonLabel
    {
    }

    /// <summary>The pictured order of letters: one ringed letter a number (0 = A).</summary>
    public class LsStrip : RibbonLabel
    {
        public List<int> Letters { get; set; } = new List<int>();
    }

    /// <summary>One segment of a segmented choice.</summary>
    public class LsSeg : RibbonToggleButton
    {
    }

    /// <summary>A way of placing: a segment in words, or, with Pic, the way's own icon
    /// (Kind and Key name it, IconPx sizes it) with its words beneath when Words is set.</summary>
    public class LsWay : RibbonToggleButton
    {
        public bool Pic { get; set; }
        public bool Words { get; set; } = true;
        public double IconPx { get; set; } = Core.Placing.PlacingTab.WayIconPx;
        public string Kind { get; set; }
        public string Key { get; set; }
    }

    /// <summary>A small framed press that steps a value (−, +, ↺).</summary>
    public class LsStep : RibbonButton
    {
    }

    /// <summary>The tab's large act: Finish, Lay.</summary>
    public class LsAct : RibbonButton
    {
    }

    /// <summary>The tab's large way out: Cancel.</summary>
    public class LsCancel : RibbonButton
    {
    }

    /// <summary>A large press that drops a panel's hidden part down (the Mix).</summary>
    public class LsDrop : RibbonButton
    {
    }

    /// <summary>The picture of what draws; Photo: the picture is a photo and fills its frame.</summary>
    public class LsPic : RibbonButton
    {
        public bool Photo { get; set; }
    }

    /// <summary>A plan cell: a panel picture over two lines of words. Picture, Line2 and Amber
    /// are read when the text changes (the ribbon repaints on a change of text).</summary>
    public class LsPlan : RibbonButton
    {
        public string Picture { get; set; }
        public string Line2 { get; set; }
        public bool Amber { get; set; }
    }

    /// <summary>One letter of a run (A, B, …) with the name of its plant and its picture.</summary>
    public class LsSlot : RibbonButton
    {
        public int Letter { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A number box on a tab.</summary>
    public class LsBox : RibbonTextBox
    {
    }

    /// <summary>A list on a tab. Opening runs just before its rows are shown, so they can be
    /// read afresh; Mono shows the current row in figures.</summary>
    public class LsCombo : RibbonCombo
    {
        public Action Opening { get; set; }
        public bool Mono { get; set; }
    }

    /// <summary>
    /// A chooser of panel pictures: one cell a word (Words), its picture (Pictures, panel keys)
    /// and its tip (Tips), Columns to a row, each CellW wide. Lit holds the cells in force, Live
    /// which cells can be pressed (all when unset), Enabled whether any can; Line is said under
    /// the cells. A press hands the handler the cell's index. The ribbon repaints it on Said().
    /// </summary>
    public class LsChooser : RibbonCommandItem
    {
        int _said;

        public string[] Words { get; set; } = new string[0];
        public string[] Pictures { get; set; } = new string[0];
        public string[] Tips { get; set; } = new string[0];
        public bool[] Live { get; set; }
        public int[] Lit { get; set; } = new int[0];
        public int Columns { get; set; } = 1;
        public double CellW { get; set; } = 74;
        public bool Enabled { get; set; } = true;
        public string Line { get; set; }
        public string LineTip { get; set; }

        public bool IsLit(int cell) => Lit != null && Array.IndexOf(Lit, cell) >= 0;

        public bool IsLive(int cell) => Enabled && (Live == null || cell < 0 || cell >= Live.Length || Live[cell]);

        /// <summary>Tells the ribbon the chooser has changed, so it is drawn again.</summary>
        public void Said() => Set(ref _said, _said + 1, nameof(Said));
    }
}
