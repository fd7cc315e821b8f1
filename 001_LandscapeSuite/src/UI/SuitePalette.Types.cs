/*
 * Nested helper types for SuitePalette. StatusSink keeps the last status text and shows it through
 * the palette's Flash. SchedInfoLookup holds column lists per schedule type. TableFindings
 * collects placed tables and derives the stale ones. KindLens decides whether a path accepts an
 * item: it caches a kind per path and a domain per item key, and compares them through TagKind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        private sealed partial class StatusSink
        {
            public string Text
            {
                get { return _last; }
                set
                {
                    // A null assignment is stored as an empty string, so the getter never returns
                    // null and Flash gets the same text the getter returns.
                    _last = value ?? "";
                    _p.Flash(_last);
                }
            }
        }

        private sealed class SchedInfoLookup
        {
            public readonly Dictionary<ScheduleBuilder.ScheduleType, List<ScheduleBuilder.Column>> Cols =
                new Dictionary<ScheduleBuilder.ScheduleType, List<ScheduleBuilder.Column>>();
        }

        private sealed class TableFindings
        {
            public DateTime AsOf;
            /// <summary>
            /// Rebuilt from All on every read, so each access returns a new list holding the tables
            /// with Changes above zero.
            /// </summary>
            public List<PlacedTable> Stale => All.Where(p => p.Changes > 0).ToList();
            public List<PlacedTable> All = new List<PlacedTable>();
            public string Sig = "";
        }

        internal sealed class KindLens
        {
            private readonly Func<string, string> _kindOf;
            private readonly List<Category> _cats;
            private readonly Dictionary<string, BlockDef> _byId;
            private readonly Dictionary<string, BlockDef> _byName;
            public readonly bool Ok;
            private readonly Dictionary<string, string> _kinds =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, string> _doms =
                new Dictionary<string, string>(StringComparer.Ordinal);

            /// <summary>
            /// Indexes defs by Id (case-sensitive) and by Name (case-insensitive). On duplicate
            /// keys the first def wins, and null defs or keys are skipped. Ok needs both kindOf and
            /// cats to be non-null.
            /// </summary>
            internal KindLens(Func<string, string> kindOf, List<Category> cats, IEnumerable<BlockDef> defs)
            {
                _kindOf = kindOf;
                _cats = cats;
                _byId = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
                _byName = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
                if (defs != null)
                    foreach (BlockDef def in defs)
                    {
                        if (def == null) continue;
                        if (def.Id != null && !_byId.ContainsKey(def.Id)) _byId[def.Id] = def;
                        if (def.Name != null && !_byName.ContainsKey(def.Name)) _byName[def.Name] = def;
                    }
                Ok = kindOf != null && cats != null;
            }

            public string KindOf(string path)
            {
                if (!Ok || string.IsNullOrEmpty(path)) return null;
                string kind;
                if (_kinds.TryGetValue(path, out kind)) return kind;
                // An exception from the delegate counts as no kind. Null results are cached as
                // well, so the delegate runs at most once per path, ignoring case.
                try { kind = _kindOf(path); }
                catch { kind = null; }
                _kinds[path] = kind;
                return kind;
            }

            public BlockDef DefOf(string itemKey)
            {
                string key = itemKey ?? "";
                int cut = key.IndexOf('\u0001');
                return CountEngine.DefForKeyHead(cut < 0 ? key : key.Substring(0, cut), _byId, _byName);
            }

            public string DomainOf(string itemKey)
            {
                string key = itemKey ?? "";
                string dom;
                // Cached by exact key, including null domains, so each key resolves its def only
                // once.
                if (_doms.TryGetValue(key, out dom)) return dom;
                BlockDef def = DefOf(key);
                dom = def == null || _cats == null ? null : Domain.Of(def, _cats);
                _doms[key] = dom;
                return dom;
            }

            public bool Takes(string path, string itemKey)
            {
                string kind = KindOf(path);
                // When the kind is unknown (Ok is false, the path is empty, or the lookup failed),
                // the item is accepted.
                if (kind == null) return true;
                return TagKind.Takes(kind, DomainOf(itemKey), true);
            }
        }

        private enum Mark
        {
            None = 0,
            Added = 1,
            Changed = 2,
            Removed = 3,
        }

        internal enum PaneView
        {
            Grid = 0,
            Sheet = 1,
            Reader = 2,
        }
    }
}
