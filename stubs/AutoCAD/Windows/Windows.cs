// Stand-in for the AutoCAD API: right-click menus, the status bar and its panes, the drop target, and the
// program's window. They keep their state and draw nothing.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Windows
{
    public partial class ContextMenuExtension
    {
        public string Title { get; set; }
        public MenuItemCollection MenuItems { get; } = new MenuItemCollection();
        public event EventHandler Popup;
    }

    public partial class MenuItem
    {
        public MenuItem(string value) { Text = value; }
        public MenuItem(string value, System.Drawing.Icon icon) { Text = value; Icon = icon; }
        public string Text { get; set; }
        public System.Drawing.Icon Icon { get; set; }
        public bool Visible { get; set; } = true;
        public MenuItemCollection MenuItems { get; } = new MenuItemCollection();
        public event EventHandler Click;
    }

    public partial class MenuItemCollection : IEnumerable<MenuItem>
    {
        readonly List<MenuItem> _items = new List<MenuItem>();
        public int Add(MenuItem value) { _items.Add(value); return _items.Count - 1; }
        public int Count => _items.Count;
        public MenuItem this[int index] => _items[index];
        public IEnumerator<MenuItem> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum StatusBarMouseButton { Left, Right, Middle }

    public delegate void StatusBarMouseDownEventHandler(object sender, StatusBarMouseDownEventArgs e);

    public partial class StatusBarMouseDownEventArgs : EventArgs
    {
        public StatusBarMouseDownEventArgs(StatusBarMouseButton button, int x, int y, bool doubleClick)
        {
            Button = button; X = x; Y = y; DoubleClick = doubleClick;
        }
        public StatusBarMouseButton Button { get; }
        public int X { get; }
        public int Y { get; }
        public bool DoubleClick { get; }
    }

    public partial class Pane
    {
        public string Text { get; set; }
        public string ToolTipText { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public event StatusBarMouseDownEventHandler MouseDown;
    }

    public partial class PaneCollection : IEnumerable<Pane>
    {
        readonly List<Pane> _panes = new List<Pane>();
        public int Add(Pane value) { _panes.Add(value); return _panes.Count - 1; }
        public int Count => _panes.Count;
        public Pane this[int index] => _panes[index];
        public IEnumerator<Pane> GetEnumerator() => _panes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class StatusBar
    {
        public PaneCollection Panes { get; } = new PaneCollection();
        /// <summary>How many times the bar was asked to show its panes again (nothing is drawn).</summary>
        public int Updates { get; private set; }
        public void Update() => Updates++;
    }

    /// <summary>A drop onto the drawing: the program calls these as a drag enters, moves over, leaves or drops.</summary>
    public partial class DropTarget
    {
        public virtual void OnDragEnter(System.Windows.Forms.DragEventArgs e) { }
        public virtual void OnDragOver(System.Windows.Forms.DragEventArgs e) { }
        public virtual void OnDragLeave(EventArgs e) { }
        public virtual void OnDrop(System.Windows.Forms.DragEventArgs e) { }
    }

    public partial class Window
    {
        internal Window(IntPtr handle) { Handle = handle; }
        public IntPtr Handle { get; }
        /// <summary>Whether the window was last given the focus (the console has nothing else to focus).</summary>
        public bool HasFocus { get; private set; }
        public void Focus() => HasFocus = true;
    }
}
