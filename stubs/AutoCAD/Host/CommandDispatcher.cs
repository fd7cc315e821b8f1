// Stand-in for the AutoCAD API, host side: runs commands the way the host does.
//   1. the document is locked for the command: DocumentLockModeChanged is raised with the command's global
//      name, and a veto stops the command before anything of it runs;
//   2. CommandWillStart; the command's method (a static one, or one on the document's own object of its class);
//   3. CommandEnded, or CommandCancelled when a prompt was answered with Esc (or UserBreak was thrown), or
//      CommandFailed when it threw; the lock is let go;
//   4. Idle; then each string SendStringToExecute queued meanwhile is typed in (its commands echoed when asked),
//      with Idle again after each.
// Commands that do not take the pickfirst set (no UsePickSet flag) start with it emptied.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace StandIn.Host
{
    public enum CommandOutcome { Ended, Cancelled, Failed, Vetoed, Unknown }

    public sealed class CommandDispatcher
    {
        // What SendStringToExecute queued: each string's keystrokes, and whether its commands are echoed.
        readonly Queue<KeyValuePair<List<string>, bool>> _pending = new Queue<KeyValuePair<List<string>, bool>>();
        // The few host commands the suite calls by name.
        readonly Dictionary<string, Func<Document, CommandOutcome>> _builtIn;

        public CommandDispatcher()
        {
            _builtIn = new Dictionary<string, Func<Document, CommandOutcome>>(StringComparer.OrdinalIgnoreCase)
            {
                ["QSAVE"] = QSave,
                ["MLEADER"] = HostCommands.MLeader,
                ["UNDO"] = HostCommands.Undo,
                ["CLOSE"] = HostCommands.Close,
            };
        }

        public CommandRegistry Registry { get; } = new CommandRegistry();
        /// <summary>The last exception a command threw (CommandFailed).</summary>
        public System.Exception LastFailure { get; private set; }

        /// <summary>Queues keystrokes (SendStringToExecute); they run when the command line is next idle.</summary>
        internal void Queue(string text, bool echo)
        {
            _pending.Enqueue(new KeyValuePair<List<string>, bool>(AnswerInput.Keystrokes(text), echo));
        }

        /// <summary>
        /// Runs a typed line in the active drawing: its first word is the command, any further words answer its
        /// first prompts (a space is Enter). Idle follows, and what was queued meanwhile runs.
        /// </summary>
        public CommandOutcome Run(string line)
        {
            var words = (line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return CommandOutcome.Unknown;
            Document doc = AcCore.DocumentManager.MdiActiveDocument;
            int pushed = HostIO.Input.PushKeysFront(words.Skip(1).ToList());
            int before = HostIO.Input.KeyCount - pushed;
            CommandOutcome outcome = Execute(doc, words[0]);
            HostIO.Input.DropKeysFront(HostIO.Input.KeyCount - before);
            Idle();
            return outcome;
        }

        /// <summary>Runs a command with scripted answers (tests): the answers are queued first, then the command runs.</summary>
        public CommandOutcome Run(string command, params string[] answers)
        {
            HostIO.Input.Add(answers);
            return Run(command);
        }

        /// <summary>Runs one command in the document, through its lock and events; no Idle.</summary>
        public CommandOutcome Execute(Document doc, string typed)
        {
            string name = CommandRegistry.Normalize(typed);
            CommandEntry entry = Registry.Find(name);
            _builtIn.TryGetValue(name, out Func<Document, CommandOutcome> builtIn);
            if (doc == null || (entry == null && builtIn == null))
            {
                HostIO.Out.WriteLine(doc == null ? "No drawing is open." : "Unknown command \"" + typed.ToUpperInvariant() + "\".");
                return CommandOutcome.Unknown;
            }
            DocumentLock held;
            try { held = doc.LockDocument(DocumentLockMode.Write, name, name, false); }
            catch (Autodesk.AutoCAD.Runtime.Exception ex) when (ex.ErrorStatus == ErrorStatus.LockViolation)
            {
                HostIO.Out.WriteLine("\n" + name + ": the drawing's lock was refused; the command does not run.");
                return CommandOutcome.Vetoed;
            }
            Editor ed = doc.Editor;
            bool outerCancel = ed.CancelSeen;
            ed.CancelSeen = false;
            if (entry != null && (entry.Flags & CommandFlags.UsePickSet) == 0) ed.ClearImplied();
            doc.BeginCommand(name);
            CommandOutcome outcome;
            try
            {
                outcome = entry != null ? Invoke(doc, entry) : builtIn(doc);
                if (outcome == CommandOutcome.Ended && ed.CancelSeen) outcome = CommandOutcome.Cancelled;
            }
            finally
            {
                ed.CancelSeen = outerCancel;
            }
            doc.EndCommand(name, outcome);
            held.Dispose();
            return outcome;
        }

        CommandOutcome Invoke(Document doc, CommandEntry entry)
        {
            MethodInfo m = entry.Method;
            try
            {
                object target = null;
                if (!m.IsStatic && !doc.CommandObjects.TryGetValue(m.DeclaringType, out target))
                    doc.CommandObjects[m.DeclaringType] = target = Activator.CreateInstance(m.DeclaringType, true);
                m.Invoke(target, null);
                return CommandOutcome.Ended;
            }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            {
                System.Exception ex = tie.InnerException;
                if (ex is Autodesk.AutoCAD.Runtime.Exception re && re.ErrorStatus == ErrorStatus.UserBreak)
                    return CommandOutcome.Cancelled;
                LastFailure = ex;
                HostIO.Out.WriteLine("\n" + entry.GlobalName + " failed: " + ex.GetType().Name + ": " + ex.Message);
                return CommandOutcome.Failed;
            }
        }

        /// <summary>The command line falls idle: Idle is raised, and queued keystrokes run as commands until none are left.</summary>
        public void Idle()
        {
            for (int round = 0; round < 1000; round++)
            {
                AcCore.RaiseIdle();
                if (_pending.Count == 0) return;
                var sent = _pending.Dequeue();
                HostIO.Input.QueueKeys(sent.Key);
                while (HostIO.Input.HasKeys)
                {
                    string name = HostIO.Input.TakeKey();
                    if (name.Length == 0) continue;
                    if (sent.Value) HostIO.Out.WriteLine("\nCommand: " + name);
                    Execute(AcCore.DocumentManager.MdiActiveDocument, name);
                }
            }
        }

        /// <summary>
        /// Editor.Command: the first value names the command, the rest answer its prompts (points as x,y,z, objects
        /// by handle, "" for Enter). It runs at once, inside the command that called it.
        /// </summary>
        internal void RunInline(Document doc, object[] values)
        {
            var tokens = new List<string>();
            foreach (object v in values ?? new object[0]) tokens.AddRange(Tokens(v));
            if (tokens.Count == 0) return;
            string name = CommandRegistry.Normalize(tokens[0]);
            if (Registry.Find(name) == null && !_builtIn.ContainsKey(name))
            {
                HostIO.Out.WriteLine("Unknown command \"" + tokens[0].ToUpperInvariant() + "\".");
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "Unknown command " + tokens[0]);
            }
            int pushed = HostIO.Input.PushKeysFront(tokens.Skip(1).ToList());
            int before = HostIO.Input.KeyCount - pushed;
            CommandOutcome outcome = Execute(doc, name);
            HostIO.Input.DropKeysFront(HostIO.Input.KeyCount - before);
            if (outcome == CommandOutcome.Failed) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.Failed, name + " failed");
        }

        static IEnumerable<string> Tokens(object v)
        {
            var inv = CultureInfo.InvariantCulture;
            switch (v)
            {
                case null: return new[] { "" };
                case string s: return new[] { s };
                case Point3d p: return new[] { string.Format(inv, "{0},{1},{2}", p.X, p.Y, p.Z) };
                case Point2d p: return new[] { string.Format(inv, "{0},{1}", p.X, p.Y) };
                case ObjectId id: return new[] { id.Handle.ToString() };
                case ObjectId[] ids: return new[] { string.Join(" ", ids.Select(i => i.Handle.ToString())) };
                case SelectionSet ss: return new[] { string.Join(" ", ss.GetObjectIds().Select(i => i.Handle.ToString())) };
                case IFormattable f: return new[] { f.ToString(null, inv) };
                default: return new[] { v.ToString() };
            }
        }

        /// <summary>Saves the drawing under its name (asking for one when it has none yet).</summary>
        internal static CommandOutcome QSave(Document doc)
        {
            string path = doc.Name;
            if (!doc.IsNamedDrawing)
            {
                PromptResult r = doc.Editor.GetString(new PromptStringOptions("\nFile name <" + doc.Name + ">: ") { AllowSpaces = true });
                if (r.Status != PromptStatus.OK) return CommandOutcome.Cancelled;
                path = System.IO.Path.GetFullPath(string.IsNullOrEmpty(r.StringResult) ? doc.Name : r.StringResult);
            }
            doc.Name = path;
            doc.IsNamedDrawing = true;
            doc.Database.SaveAs(path, DwgVersion.Current);
            return CommandOutcome.Ended;
        }
    }
}
