using LandscapeSuite.Core.Lay;
using System.Collections.Generic;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>One viewport's read on one sheet. "Sheet Check" rows are the
    /// same facts seen from the sheet rather than from the window; a row that
    /// is grey stays out of the count.</summary>
    public sealed class SheetRow
    {
        public string Sheet = "";
        public string SheetWords = "";
        public int VpIndex;
        public string Viewport = "";
        public string VpHandle = "";
        public string Look = "";
        /// <summary>What the findings <b>are</b>, in the user's place names, one sentence.</summary>
        public string Word = "";
        public string Sentence = "";
        /// <summary>What to check on paper: the measured distance, or which means the user's.</summary>
        public string Measure = "";
        /// <summary>What the title block owes: the line's reading and the user's own words for it.</summary>
        public string Need = "";
        public readonly List<string> Handles = new List<string>();
        public readonly List<string> XHandles = new List<string>();
        public string ItemId = "";
        public readonly List<LayPt> Spots = new List<LayPt>();
        /// <summary>The xref a viewport's linework crosses on: where the fix is, when neither
        /// the linework nor its layer is this drawing's own.</summary>
        public string Xref = "";
        /// <summary>The file the fix names.</summary>
        public string FixIn = "";
        /// <summary>What the fixes below address: the natural sort name of this line, or the
        /// marker's or window's handle.</summary>
        public string Key = "";
        /// <summary>Every fix that could be made, in the order the next one would be tried.</summary>
        public readonly List<string> Fixes = new List<string>();
        public string Arg = "";
        /// <summary>The sheet's scale denominator; 0 when it has none.</summary>
        public double Den;
        public SheetKind Kind;
        /// <summary>How large, in paper millimetres. 0 when no number applies.</summary>
        public double Value;
        /// <summary>Where on the paper to look for it.</summary>
        public LayPt At;
        /// <summary>Numbering within the sheet, 1,2,3… down the rows found.</summary>
        public int Number;
        /// <summary>The window's corner on the paper; valid only when HasXAt.</summary>
        public LayPt XAt;
        public bool HasXAt;
        /// <summary>Whether the view's trim was applied to the linework.</summary>
        public bool Laid;
        /// <summary>The linework: the plan's own lines as loops of millimetres.</summary>
        public List<LayPt[]> Loops;
        /// <summary>
        /// Only the Touching kind counts as red. Every other kind, including a grey row, is not
        /// red.
        /// </summary>
        public bool Red { get { return Kind == SheetKind.Touching; } }
        public bool Theirs, Grey;
        /// <summary>true for the row read from the sheet's own side; false for
        /// the view's own side.</summary>
        public bool SheetCheck;
        /// <summary>
        /// Folded and Count are carried as they were set, and ToString prints Count as the last
        /// field.
        /// </summary>
        public int Folded;
        public int Count;
        /// <summary>
        /// This is for display and debugging only. Nothing in the shown code parses this text.
        /// </summary>
        public override string ToString() { return Sheet + " · " + Viewport + " · " + Word + " · " + Count; }
    }
}
