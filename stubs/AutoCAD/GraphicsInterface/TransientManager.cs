// Stand-in for the AutoCAD API: the transient graphics of the session. Each transient (a drawable, its drawing
// mode, sub-mode and viewport numbers) is kept until erased; nothing is shown. A transient is drawn (through
// any overrule) into a fresh WorldDraw when it is added or updated, and DrawAll draws them all again, as a
// screen update would; the last drawing of each is kept with it.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public partial class TransientManager
    {
        internal sealed class Entry
        {
            public Drawable Drawable;
            public TransientDrawingMode Mode;
            public int SubMode;
            public int[] Viewports;
            public WorldDraw LastDraw;
        }

        private static readonly TransientManager _current = new TransientManager();
        private readonly List<Entry> _entries = new List<Entry>();

        private TransientManager() { }

        public static TransientManager CurrentTransientManager => _current;

        internal IReadOnlyList<Entry> Transients => _entries;

        private int IndexOf(Drawable d) => _entries.FindIndex(e => ReferenceEquals(e.Drawable, d));
        private static int[] Numbers(IntegerCollection c) { if (c == null) return new int[0]; var a = new int[c.Count]; c.CopyTo(a, 0); return a; }

        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            if (drawable == null || IndexOf(drawable) >= 0) return false;
            var e = new Entry { Drawable = drawable, Mode = mode, SubMode = subDrawingMode, Viewports = Numbers(viewportNumbers) };
            _entries.Add(e);
            Redraw(e);
            return true;
        }

        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers)
        {
            var i = IndexOf(drawable);
            if (i < 0) return false;
            _entries.RemoveAt(i);
            return true;
        }

        public void UpdateTransient(Drawable drawable, IntegerCollection viewportNumbers)
        {
            var i = IndexOf(drawable);
            if (i < 0) return;
            _entries[i].Viewports = Numbers(viewportNumbers);
            Redraw(_entries[i]);
        }

        internal void DrawAll() { foreach (var e in _entries.ToArray()) Redraw(e); }

        // A fault while drawing stays in the graphics system, as on screen: the transient is kept, undrawn.
        private static void Redraw(Entry e)
        {
            var wd = new WorldDraw();
            try { Drawable.Draw(e.Drawable, wd); e.LastDraw = wd; }
            catch (System.Exception) { e.LastDraw = null; }
        }
    }
}
