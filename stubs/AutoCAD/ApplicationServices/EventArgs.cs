// Stand-in for the AutoCAD API: the application and document event arguments and their handler types.
using System;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void DocumentLockModeChangedEventHandler(object sender, DocumentLockModeChangedEventArgs e);
    public delegate void DocumentDestroyedEventHandler(object sender, DocumentDestroyedEventArgs e);
    public delegate void DocumentBeginCloseEventHandler(object sender, DocumentBeginCloseEventArgs e);
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);
    public delegate void ExecuteInApplicationContextCallback(object userData);

    public partial class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public partial class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public partial class DocumentDestroyedEventArgs : EventArgs
    {
        public DocumentDestroyedEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }

    public partial class DocumentBeginCloseEventArgs : EventArgs
    {
        internal bool Vetoed;
        public void Veto() { Vetoed = true; }
    }

    public partial class DocumentLockModeChangedEventArgs : EventArgs
    {
        internal bool Vetoed;

        internal DocumentLockModeChangedEventArgs(Document document, DocumentLockMode current, DocumentLockMode previous,
            string globalCommandName)
        {
            Document = document; MyCurrentMode = current; MyPreviousMode = previous; GlobalCommandName = globalCommandName;
        }

        public Document Document { get; }
        public DocumentLockMode MyCurrentMode { get; }
        public DocumentLockMode MyPreviousMode { get; }
        public string GlobalCommandName { get; }

        /// <summary>Refuses the lock: the command asking for it does not run (a lock being let go is let go all the same).</summary>
        public void Veto() { Vetoed = true; }
    }

    public partial class PreTranslateMessageEventArgs : EventArgs
    {
        public PreTranslateMessageEventArgs(System.Windows.Interop.MSG message) { Message = message; }
        public System.Windows.Interop.MSG Message { get; }
        public bool Handled { get; set; }
    }

    public partial class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed) { Name = name; Changed = changed; }
        public string Name { get; }
        public bool Changed { get; }
    }
}
