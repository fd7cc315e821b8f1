// Stand-in for the AutoCAD API: overrules registered on run-time classes. The registry is kept here; the parts
// of the host that draw, grip or close objects ask Applicable<T>(subject) which overrules of a kind act on it.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Runtime
{
    public partial class Overrule
    {
        private static readonly List<KeyValuePair<RXClass, Overrule>> _registry = new List<KeyValuePair<RXClass, Overrule>>();

        private string _xdataApp;
        private bool _custom;

        protected Overrule() { }

        public static bool Overruling { get; set; }

        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtLast)
        {
            lock (_registry)
            {
                var e = new KeyValuePair<RXClass, Overrule>(targetClass, overrule);
                if (addAtLast) _registry.Add(e); else _registry.Insert(0, e);
            }
        }

        public static void RemoveOverrule(RXClass targetClass, Overrule overrule)
        {
            lock (_registry)
            {
                int i = _registry.FindIndex(e => e.Key == targetClass && e.Value == overrule);
                if (i < 0) throw new Exception(ErrorStatus.KeyNotFound, "The overrule is not registered on " + targetClass?.Name + ".");
                _registry.RemoveAt(i);
            }
        }

        // Only objects with XData of this application are overruled.
        public void SetXDataFilter(string registeredApplicationName) => _xdataApp = registeredApplicationName;
        // IsApplicable decides for each object.
        public void SetCustomFilter() => _custom = true;

        // With a custom filter set, the overrule's own IsApplicable decides for each object.
        public virtual bool IsApplicable(RXObject overruledSubject) => true;

        // The filters set on this overrule, passed by the subject.
        private bool Passes(RXObject subject) => (_xdataApp == null || HasXData(subject, _xdataApp)) && (!_custom || IsApplicable(subject));

        // The XData is read through the object's own GetXDataForApplication (a drawing object's member).
        private static bool HasXData(RXObject subject, string app)
        {
            var m = subject.GetType().GetMethod("GetXDataForApplication", new[] { typeof(string) });
            if (m == null) return false;
            var rb = m.Invoke(subject, new object[] { app }) as System.IDisposable;
            rb?.Dispose();
            return rb != null;
        }

        // The overrules registered on the subject's class (or a base of it), whatever the filters say.
        private static List<Overrule> Registered(RXObject subject)
        {
            var cls = RXClass.Of(subject.GetType());
            lock (_registry) return _registry.Where(e => cls.IsDerivedFrom(e.Key)).Select(e => e.Value).ToList();
        }

        // The overrules of kind T acting on the subject now: overruling on, registered on its class, filters passed.
        internal static IEnumerable<T> Applicable<T>(RXObject subject) where T : Overrule
        {
            if (!Overruling || subject == null) return Enumerable.Empty<T>();
            return Registered(subject).OfType<T>().Where(o => o.Passes(subject)).ToList();
        }
    }
}
