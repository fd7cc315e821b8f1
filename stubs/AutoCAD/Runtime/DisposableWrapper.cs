// Stand-in for the AutoCAD API: the base of the objects that wrap a native object. Here nothing native is
// held: UnmanagedObject is a handle number given out per wrapper, and Dispose just marks the wrapper done.
using System;
using System.Threading;

namespace Autodesk.AutoCAD.Runtime
{
    public partial class DisposableWrapper : IDisposable
    {
        private static long _next;

        protected DisposableWrapper() { UnmanagedObject = new IntPtr(Interlocked.Increment(ref _next)); }

        public IntPtr UnmanagedObject { get; private set; }
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (IsDisposed) return;
            Dispose(true);
            IsDisposed = true;
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }

        public static bool operator ==(DisposableWrapper a, DisposableWrapper b) => ReferenceEquals(a, b);
        public static bool operator !=(DisposableWrapper a, DisposableWrapper b) => !ReferenceEquals(a, b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => UnmanagedObject.GetHashCode();
    }
}
