// Stand-in for the AutoCAD API: a drawing open in the program (its database, its editor, its lock and
// its command events), the lock a caller holds, and the document's window.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public partial class Document
    {
        readonly Stack<string> _commands = new Stack<string>();
        DocumentLockMode _mode = DocumentLockMode.NotLocked;
        Editor _editor;
        // One object per document for each class whose commands are instance methods, as the host makes them.
        internal readonly Dictionary<Type, object> CommandObjects = new Dictionary<Type, object>();

        internal Document(Database database, string name, bool named, bool readOnly)
        {
            Database = database; Name = name; IsNamedDrawing = named; IsReadOnly = readOnly;
            Window = new DocumentWindow(this);
            // The drawing counts as changed once anything in it is added, changed or erased, and as
            // unchanged again once it is saved under its own name (a copy saved elsewhere leaves it as it was).
            database.ObjectAppended += (s, e) => Modified = true;
            database.ObjectModified += (s, e) => Modified = true;
            database.ObjectErased += (s, e) => Modified = true;
            database.SaveComplete += (s, e) =>
            {
                if (IsNamedDrawing && string.Equals(System.IO.Path.GetFullPath(e.FileName), Name, StringComparison.OrdinalIgnoreCase))
                    Modified = false;
            };
        }

        public Database Database { get; }
        public Editor Editor => _editor ?? (_editor = new Editor(this));
        public string Name { get; internal set; }
        public bool IsReadOnly { get; }
        public bool IsNamedDrawing { get; internal set; }
        public DocumentWindow Window { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;
        internal bool Modified { get; set; }

        /// <summary>The global name of the command running in this document; empty when none runs.</summary>
        public string CommandInProgress => _commands.Count == 0 ? "" : _commands.Peek();
        /// <summary>The running commands, outermost first, joined by "'" (a transparent one runs inside another).</summary>
        internal string CommandNames => string.Join("'", _commands.Reverse());

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;
        public event DocumentBeginCloseEventHandler BeginDocumentClose;
        public event EventHandler ImpliedSelectionChanged;
        public event EventHandler ViewChanged;

        internal void BeginCommand(string globalName)
        {
            _commands.Push(globalName);
            CommandWillStart?.Invoke(this, new CommandEventArgs(globalName));
        }

        /// <summary>Ends the running command with the event for how it ended.</summary>
        internal void EndCommand(string globalName, StandIn.Host.CommandOutcome outcome)
        {
            if (_commands.Count > 0) _commands.Pop();
            var e = new CommandEventArgs(globalName);
            if (outcome == StandIn.Host.CommandOutcome.Cancelled) CommandCancelled?.Invoke(this, e);
            else if (outcome == StandIn.Host.CommandOutcome.Failed) CommandFailed?.Invoke(this, e);
            else CommandEnded?.Invoke(this, e);
        }

        internal void RaiseImpliedSelectionChanged() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);
        internal void RaiseViewChanged() => ViewChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Asks the handlers whether the drawing may close; false when one vetoed.</summary>
        internal bool RaiseBeginClose()
        {
            var e = new DocumentBeginCloseEventArgs();
            BeginDocumentClose?.Invoke(this, e);
            return !e.Vetoed;
        }

        public DocumentLockMode LockMode() => _mode;

        public DocumentLock LockDocument() => LockDocument(DocumentLockMode.Write, null, null, true);

        /// <summary>
        /// Locks the drawing: DocumentLockModeChanged is raised first and a veto refuses the lock. A lock
        /// asked for outside any command carries the global name "#".
        /// </summary>
        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails)
        {
            string name = globalCommandName ?? (_commands.Count > 0 ? _commands.Peek() : "#");
            DocumentLockMode previous = _mode;
            var e = new DocumentLockModeChangedEventArgs(this, lockMode, previous, name);
            Core.Application.DocumentManager.RaiseLockModeChanged(e);
            if (e.Vetoed) throw new Runtime.Exception(Runtime.ErrorStatus.LockViolation);
            _mode = lockMode;
            return new DocumentLock(this, previous, lockMode, name);
        }

        internal void Unlock(DocumentLockMode previous, DocumentLockMode held, string name)
        {
            _mode = previous;
            Core.Application.DocumentManager.RaiseLockModeChanged(new DocumentLockModeChangedEventArgs(this, previous, held, name));
        }

        /// <summary>Queues keystrokes for the command line: they run once the current command (if any) is done.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (activate) Core.Application.DocumentManager.MdiActiveDocument = this;
            StandIn.Host.Session.Dispatcher.Queue(command, echoCommand);
        }

        public void CloseAndDiscard() => Core.Application.DocumentManager.Close(this);

        /// <summary>The late-bound document object: Name, FullName and Saved.</summary>
        public object GetAcadDocument() => new AcadDocument(this);

        /// <summary>Nothing is rendered in the stand-in: the preview is a blank image of the size asked for.</summary>
        public System.Drawing.Bitmap CapturePreviewImage(uint width, uint height)
        {
            var bmp = new System.Drawing.Bitmap((int)width, (int)height);
            using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.White);
            return bmp;
        }
    }

    public sealed class AcadDocument
    {
        readonly Document _doc;
        internal AcadDocument(Document doc) { _doc = doc; }
        public string Name => System.IO.Path.GetFileName(_doc.Name);
        public string FullName => _doc.IsNamedDrawing ? _doc.Name : "";
        public bool Saved => !_doc.Modified;
    }

    public partial class DocumentLock : IDisposable
    {
        readonly Document _doc;
        readonly DocumentLockMode _previous, _held;
        readonly string _name;
        bool _released;

        internal DocumentLock(Document doc, DocumentLockMode previous, DocumentLockMode held, string name)
        {
            _doc = doc; _previous = previous; _held = held; _name = name;
        }

        public void Dispose()
        {
            if (_released) return;
            _released = true;
            _doc.Unlock(_previous, _held, _name);
        }
    }

    public partial class DocumentWindow
    {
        internal DocumentWindow(Document document) { Document = document; }
        public Document Document { get; }
        /// <summary>No native window exists in the stand-in.</summary>
        public IntPtr Handle => IntPtr.Zero;
    }

    public static partial class DocumentExtension
    {
        public static void CloseAndDiscard(this Document doc) => doc.CloseAndDiscard();
        public static object GetAcadDocument(this Document doc) => doc.GetAcadDocument();
    }

    public static partial class DocumentCollectionExtension
    {
        public static Document Add(this DocumentCollection docs, string templateFileName) => docs.AddFrom(templateFileName);
        public static Document Open(this DocumentCollection docs, string fileName, bool forReadOnly, string password = null)
            => docs.Open(fileName, forReadOnly);
    }
}
