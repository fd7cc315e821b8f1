using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    // The Schedule Builder's visible table: section lines, column
    // headers, free-text lines, pending changes and rows, each a view
    // model that raises a change only when a value really changes.

    /// <summary>Base of every row in the table — the INotifyPropertyChanged
    /// plumbing the row kinds share, so a set that changes nothing
    /// raises nothing.</summary>
    public abstract class SchedItemVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void Raise(string name)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
        protected bool SetStr(ref string field, string value, string name)
        {
            // Ordinal comparison means a change in case alone still counts as a change, and null
            // and "" count as different.
            if (string.Equals(field, value, StringComparison.Ordinal)) return false;
            field = value;
            Raise(name);
            return true;
        }
        protected bool SetObj<T>(ref T field, T value, string name) where T : class
        {
            // Only a reference change counts, so setting a new object with equal content still
            // raises the change.
            if (ReferenceEquals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }

        /// <summary>The schedule section this item belongs to.</summary>
        public LandscapeSuite.Core.ScheduleBuilder.ScheduleType Section { get; set; }
        /// <summary>The section's display word.</summary>
        public string SecName { get; set; }
    }

    /// <summary>A section line: its heading and how much it holds.</summary>
    public class SchedSectionVM : SchedItemVM
    {
        private string _text;
        public string Text { get { return _text; } set { SetStr(ref _text, value, "Text"); } }
        /// <summary>How much this section holds, shown under its name.</summary>
        private string _count;
        public string Count { get { return _count; } set { SetStr(ref _count, value, "Count"); } }
    }

    /// <summary>A column header: its text and count, a group toggle and
    /// the table toggle, whose brush follows its state.</summary>
    public class SchedHeaderVM : SchedItemVM
    {
        private string _text, _count, _groupTip;
        private bool _tableOn;
        private System.Windows.Visibility _tableVis;
        private static System.Windows.Media.Brush Freeze(System.Windows.Media.Brush b)
        {
            // A frozen brush can't change and can be shared between threads, so one static
            // instance serves every header.
            if (b.CanFreeze) b.Freeze();
            return b;
        }
        private static readonly System.Windows.Media.Brush OpenBrush =
            Freeze(new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x2F, 0x5C, 0x8F)));   // #2F5C8F
        private static readonly System.Windows.Media.Brush ShutBrush =
            Freeze(new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x4E, 0x4E, 0x4E)));
        public string Text { get { return _text; } set { SetStr(ref _text, value, "Text"); } }
        public string Count { get { return _count; } set { SetStr(ref _count, value, "Count"); } }
        /// <summary>The group toggle label (⇅).</summary>
        private string _groupText = "⇅";
        public string GroupText { get { return _groupText; } set { SetStr(ref _groupText, value, "GroupText"); } }
        public string GroupTip { get { return _groupTip; } set { SetStr(ref _groupTip, value, "GroupTip"); } }
        /// <summary>Which state the table toggle is in; TableBrush follows it.</summary>
        public bool TableOn
        {
            get { return _tableOn; }
            set
            {
                if (_tableOn == value) return;
                _tableOn = value;
                // Only TableBrush is raised; nothing bound to TableOn itself is told of the
                // change.
                Raise("TableBrush");
            }
        }
        public System.Windows.Media.Brush TableBrush
        {
            // TableBrush has no field of its own; it is derived from _tableOn each time it is
            // read.
            get { return _tableOn ? OpenBrush
                                  : ShutBrush; }
        }
        /// <summary>
        /// IsOpen raises no change, so a binding to it won't refresh after the first read.
        /// </summary>
        public bool IsOpen { get; set; }
        private System.Windows.Visibility _groupVis = System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility GroupVis
        {
            get { return _groupVis; }
            set { if (_groupVis == value) return; _groupVis = value; Raise("GroupVis"); }
        }
        public System.Windows.Visibility TableVis
        {
            get { return _tableVis; }
            set { if (_tableVis == value) return; _tableVis = value; Raise("TableVis"); }
        }
    }

    /// <summary>A free-text line, display only.</summary>
    public class SchedNoteVM : SchedItemVM
    {
        private string _text;
        public string Text { get { return _text; } set { SetStr(ref _text, value, "Text"); } }
    }

    /// <summary>One pending change, painted as a row: dark at rest, the
    /// selection blue with light words when picked.</summary>
    public class SchedChangeVM : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(n));
        }

        public string Key { get; set; }
        /// <summary>Which schedule type this change belongs to.</summary>
        public LandscapeSuite.Core.ScheduleBuilder.ScheduleType Type { get; set; }
        public string Kind { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Two trailing spaces separate the code from what follows; with no code the result is
        /// empty instead of a bare gap.
        /// </summary>
        public string CodeSp { get { return string.IsNullOrEmpty(Code) ? "" : Code + "  "; } }
        public string Name { get; set; }
        public string What { get; set; }
        public string Where { get; set; }
        public string Tip { get; set; }
        public DateTime When { get; set; }
        /// <summary>Whether the change is picked; a picked change repaints
        /// its background and inks.</summary>
        private bool _picked;
        public bool Picked
        {
            get { return _picked; }
            set
            {
                if (_picked == value) return;
                _picked = value;
                // The four brushes are all derived from _picked, so each is raised; Picked itself
                // is not raised.
                Raise("Back"); Raise("Ink"); Raise("Ink2"); Raise("Ink3");
            }
        }
        /// <summary>One shared, frozen brush per color.</summary>
        private static System.Windows.Media.Brush F(byte r, byte g, byte b)
        {
            var br = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(r, g, b));
            // Each brush is frozen at creation and held in a static, so every change row shares
            // the same seven instances.
            br.Freeze(); return br;
        }
        private static readonly System.Windows.Media.Brush Sunken = F(38, 38, 38);       // header 38
        private static readonly System.Windows.Media.Brush Sel = F(47, 92, 143);         // #2F5C8F
        private static readonly System.Windows.Media.Brush SelInk = F(255, 255, 255);
        private static readonly System.Windows.Media.Brush SelDim = F(198, 216, 236);
        private static readonly System.Windows.Media.Brush InkB = F(230, 230, 230);
        private static readonly System.Windows.Media.Brush Ink2B = F(176, 176, 176);
        private static readonly System.Windows.Media.Brush Ink3B = F(130, 130, 130);
        public System.Windows.Media.Brush Back { get { return _picked ? Sel : Sunken; } }
        public System.Windows.Media.Brush Ink { get { return _picked ? SelInk : InkB; } }
        public System.Windows.Media.Brush Ink2 { get { return _picked ? SelInk : Ink2B; } }
        public System.Windows.Media.Brush Ink3 { get { return _picked ? SelDim : Ink3B; } }
    }

    /// <summary>One grid row: a picture, the name, an optional sub line
    /// (also split into its code and the rest), an optional third line,
    /// a conflict mark, the quantity and its delta.</summary>
    public class SchedRowVM : SchedItemVM
    {
        public string Key;
        /// <summary>The row's cells, by key.</summary>
        public System.Collections.Generic.IDictionary<string, LandscapeSuite.Core.ScheduleBuilder.Cell> Row;
        private System.Windows.Media.ImageSource _thumb;
        public System.Windows.Media.ImageSource Thumb { get { return _thumb; } set { SetObj(ref _thumb, value, "Thumb"); } }
        private string _name;
        public string Name { get { return _name; } set { SetStr(ref _name, value, "Name"); } }
        private string _sub;
        /// <summary>
        /// SubVis is derived from _sub, so it is raised only when Sub really changes; SubCode and
        /// SubRest are set apart and never update SubVis.
        /// </summary>
        public string Sub { get { return _sub; } set { if (SetStr(ref _sub, value, "Sub")) Raise("SubVis"); } }
        /// <summary>The sub line's code part and the rest of it.</summary>
        private string _subCode;
        public string SubCode { get { return _subCode; } set { SetStr(ref _subCode, value, "SubCode"); } }
        private string _subRest;
        public string SubRest { get { return _subRest; } set { SetStr(ref _subRest, value, "SubRest"); } }
        public System.Windows.Visibility SubVis
        {
            get { return string.IsNullOrEmpty(_sub) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; }
        }
        /// <summary>A third line under the sub. Empty = no third line.</summary>
        private string _lines;
        public string Lines
        {
            get { return _lines; }
            // LinesVis follows Lines the same way: null or "" collapses the third line.
            set { if (SetStr(ref _lines, value, "Lines")) Raise("LinesVis"); }
        }
        public System.Windows.Visibility LinesVis
        {
            get { return string.IsNullOrEmpty(_lines) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; }
        }
        /// <summary>The conflict mark's words; empty hides the mark.</summary>
        private string _conflictTip;
        /// <summary>
        /// ConflictKey is a plain field and raises nothing; only ConflictTip drives the mark's
        /// visibility.
        /// </summary>
        public string ConflictKey;
        public string ConflictTip
        {
            get { return _conflictTip; }
            set { if (SetStr(ref _conflictTip, value, "ConflictTip")) Raise("ConflictVis"); }
        }
        public System.Windows.Visibility ConflictVis
        {
            get { return string.IsNullOrEmpty(_conflictTip) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; }
        }
        private string _qty;
        public string Qty { get { return _qty; } set { SetStr(ref _qty, value, "Qty"); } }
        /// <summary>Omitted rows are struck through.</summary>
        private bool _omitted;
        public bool Omitted
        {
            get { return _omitted; }
            set { if (_omitted == value) return;
                // Strike is derived from _omitted, so it is raised alongside Omitted or the
                // strikethrough would never update.
                _omitted = value; Raise("Omitted"); Raise("Strike"); }
        }
        public System.Windows.TextDecorationCollection Strike
        {
            // Null leaves the text undecorated.
            get { return _omitted ? System.Windows.TextDecorations.Strikethrough : null; }
        }
        private string _delta;
        public string Delta { get { return _delta; } set { if (SetStr(ref _delta, value, "Delta")) Raise("DeltaVis"); } }
        public System.Windows.Visibility DeltaVis
        {
            get { return string.IsNullOrEmpty(_delta) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; }
        }
        /// <summary>The delta badge's tone; transparent until set.</summary>
        private System.Windows.Media.Brush _deltaBrush = System.Windows.Media.Brushes.Transparent;
        public System.Windows.Media.Brush DeltaBrush
        {
            get { return _deltaBrush; }
            set { SetObj(ref _deltaBrush, value, "DeltaBrush"); }
        }
        /// <summary>The row's stripe; transparent until set.</summary>
        private System.Windows.Media.Brush _stripe = System.Windows.Media.Brushes.Transparent;
        public System.Windows.Media.Brush Stripe
        {
            get { return _stripe; }
            set { SetObj(ref _stripe, value, "Stripe"); }
        }
        /// <summary>The row's background: transparent at rest, the
        /// selection blue while selected.</summary>
        private bool _selected;
        public bool IsSelected
        {
            get { return _selected; }
            // RowBrush is derived from _selected and must be raised with IsSelected for the
            // background to repaint.
            set { if (_selected == value) return; _selected = value; Raise("IsSelected"); Raise("RowBrush"); }
        }
        public System.Windows.Media.Brush RowBrush
        {
            get { return _selected ? SelBrush : System.Windows.Media.Brushes.Transparent; }
        }

        private static System.Windows.Media.Brush Freeze(System.Windows.Media.Brush b)
        {
            if (b.CanFreeze) b.Freeze();
            return b;
        }
        private static readonly System.Windows.Media.Brush SelBrush =
            Freeze(new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x2F, 0x5C, 0x8F)));   // #2F5C8F
    }
}
