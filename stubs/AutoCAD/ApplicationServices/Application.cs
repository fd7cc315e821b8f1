// Stand-in for the AutoCAD API: the two Application classes. Core.Application holds the state (the
// document collection, the system-variable table, the application events); the older
// ApplicationServices.Application hands every call on to it, so both names reach one program.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        static DocumentCollection _docs;
        static readonly Window _mainWindow = new Window(IntPtr.Zero);

        /// <summary>The documents; made on first ask (the host makes the first drawing).</summary>
        public static DocumentCollection DocumentManager => _docs ?? (_docs = new DocumentCollection());

        /// <summary>There is no native window in the stand-in: its handle is zero (no owner).</summary>
        public static Window MainWindow => _mainWindow;

        public static event EventHandler Idle;
        public static event PreTranslateMessageEventHandler PreTranslateMessage;
        public static event EventHandler BeginQuit;
        public static event EventHandler QuitAborted;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        /// <summary>Raised by the dispatcher whenever the command line falls idle.</summary>
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        internal static void RaiseBeginQuit() => BeginQuit?.Invoke(null, EventArgs.Empty);
        internal static void RaiseQuitAborted() => QuitAborted?.Invoke(null, EventArgs.Empty);

        public static object GetSystemVariable(string name) => SystemVariables.Get(name);

        public static void SetSystemVariable(string name, object value)
        {
            string key = SystemVariables.Set(name, value);
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(key, true));
        }

        /// <summary>Nothing is drawn; the host's output is flushed so what was written shows.</summary>
        public static void UpdateScreen() => StandIn.Host.HostIO.Out.Flush();

        /// <summary>An alert goes to the command line (the console has no dialogs).</summary>
        public static void ShowAlertDialog(string message)
        {
            StandIn.Host.HostIO.Out.WriteLine("** " + message);
        }

        public static bool? ShowModalWindow(System.Windows.Window window) => window.ShowDialog();

        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window window, bool persistSizeAndPosition)
        {
            if (owner != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(window).Owner = owner;
            return window.ShowDialog();
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public partial class Application
    {
        static readonly StatusBar _statusBar = new StatusBar();
        static readonly Publishing.Publisher _publisher = new Publishing.Publisher();
        static readonly Preferences _preferences = new Preferences();
        // The right-click menus registered per object class, and the default (no object) ones.
        static readonly List<KeyValuePair<RXClass, ContextMenuExtension>> _objectMenus = new List<KeyValuePair<RXClass, ContextMenuExtension>>();
        static readonly List<ContextMenuExtension> _defaultMenus = new List<ContextMenuExtension>();

        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static Window MainWindow => Core.Application.MainWindow;
        public static StatusBar StatusBar => _statusBar;
        public static Publishing.Publisher Publisher => _publisher;
        /// <summary>The options the suite reads late bound: Files (paths) and Display (colours).</summary>
        public static object Preferences => _preferences;

        public static event EventHandler Idle { add { Core.Application.Idle += value; } remove { Core.Application.Idle -= value; } }
        public static event PreTranslateMessageEventHandler PreTranslateMessage
        {
            add { Core.Application.PreTranslateMessage += value; }
            remove { Core.Application.PreTranslateMessage -= value; }
        }

        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static void UpdateScreen() => Core.Application.UpdateScreen();
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
        public static bool? ShowModalWindow(System.Windows.Window window) => Core.Application.ShowModalWindow(window);
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window window, bool persistSizeAndPosition)
            => Core.Application.ShowModalWindow(owner, window, persistSizeAndPosition);

        public static void AddObjectContextMenuExtension(RXClass rxClass, ContextMenuExtension menu)
        {
            _objectMenus.Add(new KeyValuePair<RXClass, ContextMenuExtension>(rxClass, menu));
        }

        public static void RemoveObjectContextMenuExtension(RXClass rxClass, ContextMenuExtension menu)
        {
            _objectMenus.RemoveAll(p => p.Key == rxClass && p.Value == menu);
        }

        public static void AddDefaultContextMenuExtension(ContextMenuExtension menu) => _defaultMenus.Add(menu);

        /// <summary>
        /// A drag from a window onto the drawing. There is no mouse here: the place it is let go is the next
        /// answer line (a point drops there; anything else, or Esc, lets go outside the drawing).
        /// </summary>
        public static System.Windows.DragDropEffects DoDragDrop(object source, object data,
            System.Windows.DragDropEffects allowedEffects, DropTarget target)
        {
            var allowed = (System.Windows.Forms.DragDropEffects)(int)allowedEffects;
            var obj = data as System.Windows.Forms.IDataObject ?? new System.Windows.Forms.DataObject(data);
            var doc = DocumentManager.MdiActiveDocument;
            var res = doc?.Editor.AskDropPoint("\nDrop point: ");
            if (res == null || res.Status != EditorInput.PromptStatus.OK)
            {
                target?.OnDragLeave(EventArgs.Empty);
                return System.Windows.DragDropEffects.None;
            }
            int x = (int)Math.Round(res.Value.X), y = (int)Math.Round(res.Value.Y);
            var e = new System.Windows.Forms.DragEventArgs(obj, 0, x, y, allowed, System.Windows.Forms.DragDropEffects.None);
            if (target == null) return System.Windows.DragDropEffects.None;
            target.OnDragEnter(e);
            target.OnDragOver(e);
            if ((e.Effect & allowed) == 0) { target.OnDragLeave(EventArgs.Empty); return System.Windows.DragDropEffects.None; }
            target.OnDrop(e);
            return (System.Windows.DragDropEffects)(int)e.Effect;
        }
    }

    /// <summary>The options object (late bound by the suite): Files and Display, kept as plain values.</summary>
    public sealed class Preferences
    {
        public PreferencesFiles Files { get; } = new PreferencesFiles();
        public PreferencesDisplay Display { get; } = new PreferencesDisplay();
    }

    public sealed class PreferencesFiles
    {
        public string SupportPath { get; set; } = "";
        public string QNewTemplateFile { get; set; } = "";
        public string PrinterStyleSheetPath { get; set; } = "";
    }

    public sealed class PreferencesDisplay
    {
        /// <summary>Packed colour, red in the low byte.</summary>
        public uint GraphicsWinModelBackgrndColor { get; set; } = 0x00000000;
    }
}
