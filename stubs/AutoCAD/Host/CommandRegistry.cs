// Stand-in for the AutoCAD API, host side: the command table. Every method marked [CommandMethod] in a loaded
// assembly is found the way the host finds them, by walking the assembly's methods in definition (metadata)
// order.
//
// A global name defined twice keeps the FIRST definition met in that order. The host adds a loaded assembly's
// commands to one command group, and a name already in the group is not added again: the later definition is
// refused (reported, not registered), so the command that runs is the one whose class comes first in the assembly.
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

        /// <summary>
        /// Registers the assembly's commands; returns how many were added. The methods are taken one by one in
        /// their definition order (method table order: type by type, and within a type as written), so one
        /// method whose signature names what cannot load here does not hide the others.
        /// </summary>
        public int Register(Assembly assembly)
        {
            int added = 0;
            foreach (Module module in assembly.GetModules())
                for (int row = 1; ; row++)
                {
                    MethodBase m;
                    try { m = module.ResolveMethod(0x06000000 | row); }
                    catch (ArgumentOutOfRangeException) { break; }     // past the last method
                    catch (SystemException) { continue; }              // its type or signature cannot load here
                    CommandMethodAttribute attr;
                    try { attr = m.GetCustomAttributes(typeof(CommandMethodAttribute), false).OfType<CommandMethodAttribute>().FirstOrDefault(); }
                    catch (SystemException) { continue; }
                    if (attr == null || !(m is MethodInfo method)) continue;
                    var entry = new CommandEntry(Normalize(attr.GlobalName), attr.Flags, method);
                    if (_byName.TryGetValue(entry.GlobalName, out CommandEntry kept))
                    {
                        Refused.Add(new KeyValuePair<CommandEntry, CommandEntry>(entry, kept));
                        continue;
                    }
                    _byName.Add(entry.GlobalName, entry);
                    added++;
                }
            return added;
        }
    }
}
