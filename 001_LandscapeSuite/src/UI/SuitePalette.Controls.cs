/*
 * Holds the palette's named controls as fields, each null until the connector fills them from the
 * markup when the component initializes. Anything that may run before then, or when markup lacks a
 * name, has to guard against null, as PaintCoverageLine does for CoverageText.
 */
namespace LandscapeSuite.UI
{
    /// <summary>The palette's named controls from SuitePalette.xaml. Its InitializeComponent and Connect are
    /// SuitePalette.Connector.cs, so the XAML compiler's own code for the file is not built and the fields it would
    /// declare are here, once. (DepsOut is the palette's own, in SuitePalette.DepsOut.cs.)</summary>
    public partial class SuitePalette : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// A flag for whether the markup has already been loaded, so that loading runs at most once
        /// per palette.
        /// </summary>
        private bool _contentLoaded;
        internal System.Windows.Controls.Grid TabContent;
        internal System.Windows.Controls.Grid CntPanel;
        internal System.Windows.Controls.Button SchedFilterBtn;
        internal System.Windows.Controls.Primitives.ToggleButton LiveTick;
        internal System.Windows.Shapes.Ellipse LiveDot;
        internal System.Windows.Controls.TextBlock LiveWord;
        internal System.Windows.Controls.Button SchedRefreshBtn;
        internal System.Windows.Controls.TextBox SchedFindBox;
        internal System.Windows.Controls.TextBlock SchedFindHint;
        internal System.Windows.Controls.TextBlock SchedFindClear;
        internal System.Windows.Controls.TextBlock SchedScopeText;
        internal System.Windows.Controls.TextBlock CntMs;
        internal System.Windows.Controls.TextBlock CntDoubt;
        internal System.Windows.Controls.TextBlock CntSummary;
        internal System.Windows.Controls.Border SchedNoUnitStrip;
        internal System.Windows.Controls.Button SchedNoUnitSet;
        internal System.Windows.Controls.TextBlock SchedNoUnitText;
        internal System.Windows.Controls.Border IrrigationStrip;
        internal System.Windows.Controls.TextBlock IrrigationLine;
        internal System.Windows.Controls.Border SinceBox;
        internal System.Windows.Controls.Button SinceTakeBtn;
        internal System.Windows.Controls.TextBlock SinceCount;
        internal System.Windows.Controls.TextBlock SinceFold;
        internal System.Windows.Controls.TextBlock SinceHeadText;
        /// <summary>
        /// A Run is a span inside a line of text rather than a control of its own, so its words
        /// change through its Text while the line around it keeps its layout.
        /// </summary>
        internal System.Windows.Documents.Run SinceWhen;
        internal System.Windows.Controls.ScrollViewer SinceScroll;
        internal System.Windows.Controls.ItemsControl SinceList;
        internal System.Windows.Controls.ListBox SchedList;
        internal System.Windows.Controls.TextBlock SchedEmptyText;
        internal System.Windows.Controls.StackPanel SchedStickyHost;
        internal System.Windows.Controls.TextBlock SchedSticky;
        internal System.Windows.Controls.TextBlock SchedStickyCount;
        internal System.Windows.Controls.Button SchedStickyOpen;
        internal System.Windows.Controls.Border SchedStickySecHost;
        internal System.Windows.Controls.TextBlock SchedStickySecCount;
        internal System.Windows.Controls.TextBlock SchedStickySec;
        internal System.Windows.Controls.DataGrid SchedGridProto;
        internal System.Windows.Controls.ContextMenu SchedRowMenu;
        /// <summary>
        /// The row menu's entries are fields of their own, so code can show, hide or relabel each
        /// one without searching the menu.
        /// </summary>
        internal System.Windows.Controls.MenuItem MiSchedName;
        internal System.Windows.Controls.Separator MiSchedSep0;
        internal System.Windows.Controls.MenuItem MiSchedSelect;
        internal System.Windows.Controls.MenuItem MiSchedCode;
        internal System.Windows.Controls.TextBlock SchedPickNone;
        internal System.Windows.Controls.StackPanel SchedPickSome;
        internal System.Windows.Controls.TextBlock SchedPickQty;
        /// <summary>
        /// The picked row's code and name are spans in one line, so each can be set on its own
        /// while they read together.
        /// </summary>
        internal System.Windows.Documents.Run SchedPickCode;
        internal System.Windows.Documents.Run SchedPickName;
        internal System.Windows.Controls.Button SchedPickCodeBtn;
        internal System.Windows.Controls.Button SchedPickCard;
        internal System.Windows.Controls.TextBlock SchedPickHint;
        internal System.Windows.Shapes.Ellipse SchedWhereDot;
        /// <summary>
        /// PaintCoverageLine sets this to the coverage parts joined by " · ", and gives it the same
        /// text as a tooltip only when there is at least one part.
        /// </summary>
        internal System.Windows.Controls.TextBlock CoverageText;
        internal System.Windows.Controls.TextBlock SchedFootText;
        internal System.Windows.Controls.TextBlock SchedWhereJob;
        internal System.Windows.Controls.TextBlock SchedWhereText;
        internal System.Windows.Controls.Button SchedCloseBtn;
        internal System.Windows.Controls.Button SchedSelectBtn;
    }
}
