// Stand-in for the AutoCAD API: the ribbon's text box and list settings the suite sets (Autodesk.Windows).
// They are kept as state; whoever drives the ribbon reads them. Nothing is drawn.
namespace Autodesk.Windows
{
    public partial class RibbonTextBox
    {
        bool _selectOnFocus, _acceptOnLostFocus, _invokes, _emptyValid = true;
        /// <summary>The whole text is selected when the box takes the focus.</summary>
        public bool SelectTextOnFocus { get => _selectOnFocus; set => Set(ref _selectOnFocus, value); }
        /// <summary>Leaving the box takes its text as if Enter had been pressed.</summary>
        public bool AcceptTextOnLostFocus { get => _acceptOnLostFocus; set => Set(ref _acceptOnLostFocus, value); }
        /// <summary>Taking the text runs the box's CommandHandler.</summary>
        public bool InvokesCommand { get => _invokes; set => Set(ref _invokes, value); }
        /// <summary>An empty text is taken too (otherwise it is refused).</summary>
        public bool IsEmptyTextValid { get => _emptyValid; set => Set(ref _emptyValid, value); }
    }

    public partial class RibbonCombo
    {
        bool _editable;
        /// <summary>The current row's words can be typed over.</summary>
        public bool IsEditable { get => _editable; set => Set(ref _editable, value); }
    }
}
