using System;
using Autodesk.AutoCAD.Runtime;

namespace LandscapeSuite.Core
{
    /// <summary>Whether two wrapper references are one drawing — compared by the unmanaged pointer
    /// the wrapper holds when the references differ.</summary>
    public static class SameDrawing
    {
        public static bool Is(Autodesk.AutoCAD.DatabaseServices.Database a, Autodesk.AutoCAD.DatabaseServices.Database b)
            => Same(a, b, NativeOf);

        /// <summary>The same test for any disposable wrapper — Document, Layout, Transaction.</summary>
        public static bool IsAny(object a, object b) => Same(a, b, NativeOf);

        /// <summary>True when both references wrap the same native object. A wrapper that will not
        /// say is never matched against another that will not.</summary>
        public static bool Same(object a, object b, Func<object, IntPtr> native)
        {
            // The same reference matches only when it is not null, so two nulls are not one
            // drawing.
            if (ReferenceEquals(a, b)) return a != null;
            if (a == null || b == null || native == null) return false;
            // A zero pointer from the first object never matches. This keeps two wrappers that
            // report nothing from counting as equal, and any exception gives false.
            try { var pa = native(a); return pa != IntPtr.Zero && pa == native(b); }
            catch { return false; }
        }

        /// <summary>
        /// An object that is not a DisposableWrapper yields zero and so only matches itself by
        /// reference.
        /// </summary>
        static IntPtr NativeOf(object o) => (o as DisposableWrapper)?.UnmanagedObject ?? IntPtr.Zero;
        /// <summary>The bare comparison — reference identity only.</summary>
        public static bool SameWrapper(Autodesk.AutoCAD.DatabaseServices.Database a, Autodesk.AutoCAD.DatabaseServices.Database b) => ReferenceEquals(a, b);
    }
}
