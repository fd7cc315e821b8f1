// Stand-in for the AutoCAD API, host side: the command table. Every method marked [CommandMethod] in a loaded
// assembly is found the way the host finds them, by walking the assembly's types and their methods in
// definition (metadata) order.
//
// A global name defined twice (the suite has LSLAY and LSLAYPIECES twice each) keeps the FIRST definition met
// in that order. The host adds a loaded assembly's commands to one command group, and a name already in the
// group is not added again: the later definition is refused (reported, not registered), so the command that
// runs is the one whose class comes first in the assembly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace StandIn.Host
{
    public sealed class CommandEntry
    {
        internal CommandEntry(string globalName, CommandFlags flags, MethodInfo method)
        {
            GlobalName = globalName; Flags = flags; Method = method;
        }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
        public MethodInfo Method { get; }
        public override string ToString() => GlobalName + " (" + Method.DeclaringType.FullName + "." + Method.Name + ")";
    }

    public sealed class CommandRegistry
    {
        readonly Dictionary<string, CommandEntry> _byName = new Dictionary<string, CommandEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Definitions refused because their name was taken, each with the one that kept it.</summary>
        public List<KeyValuePair<CommandEntry, CommandEntry>> Refused { get; } = new List<KeyValuePair<CommandEntry, CommandEntry>>();

        public IEnumerable<CommandEntry> All => _byName.Values;
        public int Count => _byName.Count;

        /// <summary>The name as typed, without the prefixes the command line accepts ('_' global, '.' built-in, '\'' transparent).</summary>
        public static string Normalize(string typed) => (typed ?? "").Trim().TrimStart('_', '.', '\'').ToUpperInvariant();

        public CommandEntry Find(string typed)
        {
            _byName.TryGetValue(Normalize(typed), out CommandEntry e);
            return e;
        }

        /// <summary>Registers the assembly's commands; returns how many were added.</summary>
        public int Register(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            int added = 0;
            foreach (Type type in types.OrderBy(t => t.MetadataToken))
            {
                MethodInfo[] methods;
                try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly); }
                catch (SystemException) { continue; }   // a type whose signatures name what cannot load here
                foreach (MethodInfo m in methods.OrderBy(x => x.MetadataToken))
                {
                    CommandMethodAttribute attr;
                    try { attr = m.GetCustomAttributes(typeof(CommandMethodAttribute), false).OfType<CommandMethodAttribute>().FirstOrDefault(); }
                    catch (SystemException) { continue; }
                    if (attr == null) continue;
                    var entry = new CommandEntry(Normalize(attr.GlobalName), attr.Flags, m);
                    if (_byName.TryGetValue(entry.GlobalName, out CommandEntry kept))
                    {
                        Refused.Add(new KeyValuePair<CommandEntry, CommandEntry>(entry, kept));
                        continue;
                    }
                    _byName.Add(entry.GlobalName, entry);
                    added++;
                }
            }
            return added;
        }
    }
}
