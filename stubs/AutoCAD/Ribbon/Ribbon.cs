// Stand-in for the AutoCAD API: the ribbon (Autodesk.Windows). Tabs, panels and items keep their state and
// tell their PropertyChanged listeners when it changes; nothing is drawn. The ribbon control itself is a WPF
// control, as the suite walks its visual tree and asks its size; where WPF cannot run, it is not made.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Autodesk.Windows
{
    public partial class ComponentManager
    {
        static object _ribbon;

        public static RibbonControl Ribbon => (RibbonControl)_ribbon;

        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;

        /// <summary>Makes the ribbon (the host does, once its window is up) and tells the listeners it is ready.</summary>
        public static void CreateRibbon()
        {
            if (_ribbon != null) return;
            _ribbon = new RibbonControl();
            // ItemInitialized is raised once here, with a null Item, when the ribbon is made,
            // unlike AutoCAD, which raises it as ribbon items are initialised.
            ItemInitialized?.Invoke(null, new RibbonItemEventArgs(null));
        }
    }

    public class RibbonItemEventArgs : EventArgs
    {
        public RibbonItemEventArgs(RibbonItem item) { Item = item; }
        public RibbonItem Item { get; }
    }

    public partial class RibbonPropertyChangedEventArgs : EventArgs
    {
        public RibbonPropertyChangedEventArgs(object oldValue, object newValue) { OldValue = oldValue; NewValue = newValue; }
        public object OldValue { get; }
        public object NewValue { get; }
    }

    /// <summary>State that tells its listeners when a property changes.</summary>
    public abstract class RibbonObservable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>An ordered list of ribbon parts.</summary>
    public class RibbonCollection<T> : IEnumerable<T>
    {
        readonly List<T> _items = new List<T>();
        public int Count => _items.Count;
        public T this[int index] => _items[index];
        public void Add(T item) => _items.Add(item);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public bool Contains(T item) => _items.Contains(item);
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Clear() => _items.Clear();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class RibbonTabCollection : RibbonCollection<RibbonTab> { }
    public partial class RibbonPanelCollection : RibbonCollection<RibbonPanel> { }
    public partial class RibbonItemCollection : RibbonCollection<RibbonItem> { }

    public partial class RibbonControl : System.Windows.Controls.Control
    {
        RibbonTab _active;
        public RibbonTabCollection Tabs { get; } = new RibbonTabCollection();

        public RibbonTab ActiveTab
        {
            get => _active;
            set { _active = value; if (value != null) value.IsActive = true; }
        }

        /// <summary>
        /// hideOthers is ignored in this stub, so other contextual tabs stay visible, unlike
        /// AutoCAD, which hides them when it is true.
        /// </summary>
        public void ShowContextualTab(RibbonTab tab, bool hideOthers, bool activate)
        {
            tab.IsVisible = true;
            if (activate) ActiveTab = tab;
        }

        public void HideContextualTab(RibbonTab tab)
        {
            tab.IsVisible = false;
            if (_active != tab) return;
            tab.IsActive = false;
            _active = null;
            foreach (var t in Tabs) if (t.IsVisible) { ActiveTab = t; break; }
        }
    }

    public partial class RibbonTab : RibbonObservable
    {
        string _title, _id, _keyTip;
        bool _visible = true, _contextual, _active;
        public RibbonPanelCollection Panels { get; } = new RibbonPanelCollection();
        public string Title { get => _title; set => Set(ref _title, value); }
        public string Id { get => _id; set => Set(ref _id, value); }
        public string KeyTip { get => _keyTip; set => Set(ref _keyTip, value); }
        public bool IsVisible { get => _visible; set => Set(ref _visible, value); }
        public bool IsContextualTab { get => _contextual; set => Set(ref _contextual, value); }
        public bool IsActive { get => _active; set => Set(ref _active, value); }
    }

    public partial class RibbonPanel : RibbonObservable
    {
        RibbonPanelSource _source;
        bool _pinned, _collapsed;
        RibbonResizeStyles _resize;
        int _priority;
        public RibbonPanelSource Source { get => _source; set => Set(ref _source, value); }
        public bool IsPinned { get => _pinned; set => Set(ref _pinned, value); }
        public bool IsCollapsed { get => _collapsed; set => Set(ref _collapsed, value); }
        public RibbonResizeStyles ResizeStyle { get => _resize; set => Set(ref _resize, value); }
        public int CollapsePanelPriority { get => _priority; set => Set(ref _priority, value); }
    }

    public partial class RibbonPanelSource
    {
        public string Title { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public partial class RibbonItem : RibbonObservable
    {
        string _text, _id, _keyTip;
        object _toolTip, _tag, _image, _largeImage, _orientation;
        bool _enabled = true, _visible = true, _showText = true, _showImage = true;
        double _width = double.NaN;
        RibbonItemSize _size;
        RibbonItemResizeStyles _resize;

        public string Text { get => _text; set => Set(ref _text, value); }
        public string Id { get => _id; set => Set(ref _id, value); }
        public string KeyTip { get => _keyTip; set => Set(ref _keyTip, value); }
        public object ToolTip { get => _toolTip; set => Set(ref _toolTip, value); }
        public object Tag { get => _tag; set => Set(ref _tag, value); }
        public bool IsEnabled { get => _enabled; set => Set(ref _enabled, value); }
        public bool IsVisible { get => _visible; set => Set(ref _visible, value); }
        public bool ShowText { get => _showText; set => Set(ref _showText, value); }
        public bool ShowImage { get => _showImage; set => Set(ref _showImage, value); }
        public double Width { get => _width; set => Set(ref _width, value); }
        public RibbonItemSize Size { get => _size; set => Set(ref _size, value); }
        public RibbonItemResizeStyles ResizeStyle { get => _resize; set => Set(ref _resize, value); }
        // Kept untyped, so that the item can exist where WPF's drawing types cannot load.
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)_image; set => Set(ref _image, value); }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)_largeImage; set => Set(ref _largeImage, value); }
        public System.Windows.Controls.Orientation Orientation
        {
            get => _orientation == null ? System.Windows.Controls.Orientation.Horizontal : (System.Windows.Controls.Orientation)_orientation;
            set => Set(ref _orientation, value);
        }
    }

    public partial class RibbonCommandItem
    {
        public System.Windows.Input.ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }


    public partial class RibbonToggleButton
    {
        bool _checked;
        public bool IsChecked { get => _checked; set => Set(ref _checked, value); }
    }

    public partial class RibbonListButton
    {
        public enum RibbonListButtonSynchronizeOption { }
        object _current;
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
        public object Current { get => _current; set => Set(ref _current, value); }
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
        public RibbonSplitButtonListStyle ListStyle { get; set; }
        public RibbonListButtonSynchronizeOption SynchronizeOption { get; set; }
    }

    public partial class RibbonSplitButton
    {
        public bool IsSplit { get; set; } = true;
    }

    public partial class RibbonList
    {
        object _current;
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
        public event EventHandler<RibbonPropertyChangedEventArgs> CurrentChanged;

        public object Current
        {
            get => _current;
            set
            {
                object old = _current;
                if (Equals(old, value)) return;
                Set(ref _current, value);
                CurrentChanged?.Invoke(this, new RibbonPropertyChangedEventArgs(old, value));
            }
        }
    }

    public partial class RibbonCombo
    {
        public event EventHandler DropDownOpened;
    }

    public partial class RibbonTextBox
    {
        string _value;
        public string TextValue { get => _value; set => Set(ref _value, value); }
        public System.Windows.Input.ICommand CommandHandler { get; set; }
    }


    public partial class RibbonRowPanel
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
        public RibbonRowPanelResizeStyle SubPanelResizeStyle { get; set; }
    }
}
