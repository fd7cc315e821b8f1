using System.Collections.Generic;

namespace LandscapeSuite.Core.Laying {
    /// <summary>
    /// A run as a page of tabs, laid the way the window is read: left to right, a panel per
    /// decision, a list reads down and widens, a set takes a panel over, and what fits reaches edge
    /// to edge. LayingFrame reads the same shape on the drafting and scalp bases, adding only the
    /// room a ribbon takes above.
    /// </summary>
    public sealed class TabCell {
        public CellKind Kind;
        public string Text;
        public string[] Words;
        /// <summary>
        /// -1 means nothing is picked.
        /// </summary>
        public int Sel = -1;
        /// <summary>
        /// Indices into Words that are shown but cannot be picked.
        /// </summary>
        public int[] Off = new int[0];
        /// <summary>
        /// Zero leaves the width to the layout.
        /// </summary>
        public double Width;
        public bool Amber;
        /// <summary>What a control does, by its id: Back.Toggled, Field.Go, Shape.Details and the like.</summary>
        public string Act;
        /// <summary>What a stepper's minus and plus do; empty answers to Act.</summary>
        public string[] Acts;
        public double StepBy;
        /// <summary>Shown but not doing anything yet: faint, and naming the slice it waits for.</summary>
        public bool Disabled;
        /// <summary>The reading under the pointer, answered in full on the drafting basis.</summary>
        public string Tip;
        /// <summary>The same reading, shortened for a pictured basis where the pointer can dwell.</summary>
        public string[] Tips;

        public static TabCell Key(string t, double w = 0) { return new TabCell { Kind = CellKind.Key, Text = t, Width = w }; }
        /// <summary>
        /// A null off list becomes empty, so readers never meet null.
        /// </summary>
        public static TabCell Seg(string[] words, int sel, params int[] off) {
            return new TabCell { Kind = CellKind.Seg, Words = words, Sel = sel, Off = off ?? new int[0] };
        }
        public static TabCell Box(string t, double w = 0) { return new TabCell { Kind = CellKind.Box, Text = t, Width = w }; }
        public static TabCell Drop(string t, double w = 0) { return new TabCell { Kind = CellKind.Drop, Text = t, Width = w }; }
        public static TabCell Btn(string t, double w = 0) { return new TabCell { Kind = CellKind.Btn, Text = t, Width = w }; }
        /// <summary>The stepper: − value +, in the field's own units.</summary>
        public static TabCell Step(string t) { return new TabCell { Kind = CellKind.Step, Text = t }; }
        public static TabCell Gap(double w) { return new TabCell { Kind = CellKind.Gap, Width = w }; }
        public static TabCell Line(string t, double w = 0, bool amber = false) { return new TabCell { Kind = CellKind.Text, Text = t, Width = w, Amber = amber }; }

        /// <summary>Whether the cell says something of its own, for the diagram tally.</summary>
        public bool Says;
        public override string ToString() { return Kind + ":" + (Words != null ? string.Join("|", Words) : Text); }
    }

    public sealed class TabPanel {
        public string Title;
        public bool SlideOut;
        /// <summary>The pictured basis, which a panel answers with a picture rather than equal-width controls.</summary>
        public bool Picture;
        public bool PicSmall;
        /// <summary>The room the page still has for the picture.</summary>
        public double FrameRoom;
        /// <summary>The lines the picture shows where the reading says: the rule, the steps.</summary>
        public string[] PicLines;
        public string PicAct;
        /// <summary>The choice's pieces in the order they are read over, and the one in charge.</summary>
        public string[] Parts;
        /// <summary>
        /// -1 means no part is in charge.
        /// </summary>
        public int PartSel = -1;
        public int[] PartDelta = new int[0];
        /// <summary>What the live edge reading shows about each choice, by index; null where it says nothing.</summary>
        public LiveLine[] Live;
        /// <summary>Which choice the pointer is over; true is the NEXT text, false the LAST, null neither.</summary>
        public bool? Lens;
        public string Act;
        /// <summary>What the lower of the two main buttons says when a live what/why reading takes the button's face.</summary>
        public string ActSub;
        /// <summary>What Escape stands for, so Cancel is the panel's own button rather than a hidden key.</summary>
        public string Cancel;
        public bool ActOff;
        public string ActTip;
        public double FixedWidth;
        public List<List<TabCell>> Rows = new List<List<TabCell>>();
        public List<List<TabCell>> Slide = new List<List<TabCell>>();
        public bool TakeIt = true;
        public override string ToString() { return Title; }
    }

    /// <summary>
    /// The wall a run's panels are laid against: the field's deck and, above it, the right edge of the
    /// ribbon the host paints on the drafting and scalp bases.
    /// </summary>
    public sealed class LayingFrame {
        /// <summary>
        /// Each read returns a new frame, so changing one never changes another.
        /// </summary>
        public static LayingFrame Page { get { return new LayingFrame(); } }
        /// <summary>
        /// All three start at these defaults; callers adjust the values on their own frame.
        /// </summary>
        public double RibX0 = 6.0;
        public double PanelGap = 2.0;
        public double PanelPad = 12.0;
    }

    public sealed class TabFit {
        public List<KeyValuePair<string, double>> Widths = new List<KeyValuePair<string, double>>();
        /// <summary>Each tab's own left and right, as it lands on the field from the left margin.</summary>
        public List<double[]> Edges = new List<double[]>();
        public double Right;
        public bool Fits;
        public double Room;
        public override string ToString() {
            // Shows each tab's name and width, then the right edge reached, e.g. "Field 120 +
            // Shape 80 → 200".
            return string.Join(" + ", Widths.ConvertAll(w => w.Key + " " + w.Value)) + " → " + Right;
        }
    }
}
