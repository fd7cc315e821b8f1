using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
public static partial class CutLook
{
/// <summary>
/// What changed on a sheet between its issue look and now, counted per kind: a thing kept by its
/// handle that only moved, one whose kind or body changed, one added and one removed. Things whose
/// handles are already counted elsewhere (the counts, the issue cut) are left out. A file in only
/// one look counts all its things as added or removed.
/// </summary>
public static Diff Compare(Look then, Look now, ICollection<string> counted)
{
var d = new Diff();
if (then == null || now == null) return d;
var files = new HashSet<string>(then.Files.Keys, StringComparer.OrdinalIgnoreCase);
files.UnionWith(now.Files.Keys);
foreach (var path in files)
{
Dictionary<string, string> a, b;
then.Files.TryGetValue(path, out a);
now.Files.TryGetValue(path, out b);
a = a ?? new Dictionary<string, string>();
b = b ?? new Dictionary<string, string>();
foreach (var kv in a)
{
if (counted != null && counted.Contains(kv.Key)) continue;
string was = kv.Value ?? "", isNow;
if (!b.TryGetValue(kv.Key, out isNow)) { d.Of(KindOfValue(was))[3]++; continue; }
isNow = isNow ?? "";
if (string.Equals(was, isNow, StringComparison.Ordinal)) continue;
// A value is kind|place|body: the same kind and body in another place is a move.
string[] p = was.Split('|'), q = isNow.Split('|');
bool moved = p.Length == 3 && q.Length == 3 && p[0] == q[0] && p[2] == q[2];
d.Of(KindOfValue(isNow))[moved ? 0 : 1]++;
}
foreach (var kv in b)
{
if (counted != null && counted.Contains(kv.Key)) continue;
if (!a.ContainsKey(kv.Key)) d.Of(KindOfValue(kv.Value))[2]++;
}
}
return d;
}
}
}
