using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Resolves this plugin's own dependencies when the host's binding fails.
    /// It binds to a copy of the assembly that is already loaded in the
    /// process. Otherwise it loads the assembly of that name from the
    /// plugin's own folder. Each load it makes is logged through
    /// <see cref="Fault.Act"/>. A failure is noted through <see cref="Fault.Note"/>.
    /// </summary>
    internal static class AssemblyResolver
    {
        /// <summary>
        /// Assembly names that are not in the plugin folder, so they are not
        /// looked for again.
        /// </summary>
        private static readonly HashSet<string> Missing
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static readonly object Gate = new object();
        private static bool _installed;
        private static string _dir;

        /// <summary>Register the resolver. Safe to call more than once.</summary>
        internal static void Install()
        {
            lock (Gate)
            {
                // Once the handler is hooked up, later calls return here, so the handler is never
                // added twice.
                if (_installed) return;
                try
                {
                    Assembly own = typeof(AssemblyResolver).Assembly;
                    // Location is empty for an assembly loaded from bytes. CodeBase is then tried
                    // as a URI and turned into a local path.
                    string path = own.Location;
                    if (string.IsNullOrEmpty(path))
                    {
                        string c = own.CodeBase;
                        if (!string.IsNullOrEmpty(c)) path = new Uri(c).LocalPath;
                    }
                    _dir = string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path);
                    // With no folder to search, nothing is registered and _installed stays false,
                    // so a later call tries again.
                    if (string.IsNullOrEmpty(_dir)) return;

                    AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
                    _installed = true;
                }
                catch (Exception ex)
                {
                    // Install must never throw into the host. A fault in the logger itself is
                    // swallowed as well.
                    try { Fault.Note("AssemblyResolver.Install", ex); } catch { }
                }
            }
        }

        private static Assembly OnResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                if (args == null || string.IsNullOrEmpty(args.Name)) return null;
                // The display name may carry version, culture and key. Only the simple name is
                // matched from here on, so any version found is accepted.
                string requested = new AssemblyName(args.Name).Name;
                if (string.IsNullOrEmpty(requested)) return null;

                // Satellite resource assemblies are never resolved here.
                if (requested.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                    return null;

                lock (Gate)
                {
                    // A name already known to be absent from the folder is refused at once,
                    // without touching the disk.
                    if (Missing.Contains(requested)) return null;
                }

                // Already loaded in the process: bind to it rather than load a
                // second copy.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Dynamic assemblies have no file behind them and are passed over.
                    if (a == null || a.IsDynamic) continue;
                    if (string.Equals(a.GetName().Name, requested, StringComparison.OrdinalIgnoreCase))
                        return a;
                }

                // Not in memory: load the copy of that name from the plugin folder.
                string target = Path.Combine(_dir, requested + ".dll");
                // An absent file is noted once under the lock, so a name the host asks for
                // repeatedly costs one file check.
                if (!File.Exists(target))
                {
                    lock (Gate)
                    {
                        Missing.Add(requested);
                    }
                    return null;
                }

                // LoadFrom binds in the load-from context by path. A second request for the same
                // name is then met by the in-memory search above.
                Assembly loaded = Assembly.LoadFrom(target);
                try { Fault.Act("assembly resolved by name: " + requested + "  (asked for " + args.Name + ")"); }
                catch { }
                return loaded;
            }
            catch (Exception ex)
            {
                // Any fault yields null so the host goes on with its own failure, and never an
                // exception from inside the resolve event.
                try { Fault.Note("AssemblyResolver.OnResolve", ex); } catch { }
                return null;
            }
        }
    }
}
