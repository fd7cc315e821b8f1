using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core {

/// <summary>A drawing's own shelf branch laid over the shared library tree.
/// The shared tree is the default every drawing inherits; a drawing's
/// own branch lets its leaves, and every shelf they live under, be
/// adopted or changed to fit the drawing.
/// 
/// A leaf adopted from the library keeps its parent shelves, so it reads
/// under the same folder here.
/// 
/// Pure and stateless: every piece the screen needs is computed here.</summary>
public static class ProjectShelves {

    /// <summary>A leaf to graft: its key, its library shelf id and its
    /// written shelf path.</summary>
    public sealed class ShelfLeaf {
        public string Key;
        public string Id;
        public string Path;
    }

    /// <summary>What grafting built: the project's own shelves and leaves
    /// to store, the library row behind each project row that adopted one,
    /// and each leaf's counterpart in the project tree.</summary>
    public sealed class ShelfPlan {
        public readonly List<Category> NewRows = new List<Category>();
        public readonly Dictionary<string, string> FromTheirs
            = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> LeafId
            = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> LeafPath
            = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>The marker a shelf path is written with. A name's own
    /// slashes stay inside their segments, so a path round-trips.</summary>
    public const string PathSep = " ▸ ";

    /// <summary>The shared library shelves with a drawing's own overlaid —
    /// what the screen shows, the library alone when the drawing shelved
    /// nothing. Each library shelf the drawing also shelved takes the
    /// drawing's name, parent, order and legend styling. A shelf only the
    /// drawing shelved comes whole.</summary>
    public static List<Category> Overlay(List<Category> library,
                                         List<Category> project,
                                         Func<string, string> projectCode,
                                         Func<string, string> projectLayer) {
        var lib = library ?? new List<Category>();
        // With nothing shelved by the drawing, the library list itself is returned, or an empty
        // list if there is none.
        if (project == null || project.Count == 0) return lib;
        var byId = new Dictionary<string, Category>(StringComparer.Ordinal);
        // Only the first project row for an id counts, and later duplicates are ignored.
        foreach (var p in project)
            if (p != null && !string.IsNullOrEmpty(p.Id) && !byId.ContainsKey(p.Id))
                byId[p.Id] = p;
        var rows = new List<Category>(lib.Count + 4);
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var l in lib) {
            if (l == null) continue;
            if (l.Id != null && byId.TryGetValue(l.Id, out var p)) {
                rows.Add(Merge(l, p, projectCode, projectLayer));
                taken.Add(l.Id);
            } else rows.Add(l);
        }
        // Shelves only the drawing has are appended after the library rows; the final sort decides
        // where they show.
        foreach (var p in byId.Values)
            if (!taken.Contains(p.Id))
                rows.Add(Merge(null, p, projectCode, projectLayer));
        // Ordered by Sort, with ties broken by name ordinally and a null name treated as empty.
        return rows.OrderBy(c => c.Sort).ThenBy(c => c.Name ?? "", StringComparer.Ordinal).ToList();
    }

    /// <summary>A shelf row merged: the drawing's name, parent, order and
    /// legend styling, with the library's code and layer. With no library
    /// row the code and layer come from the drawing's own lookups.</summary>
    static Category Merge(Category lib, Category p,
                          Func<string, string> projectCode,
                          Func<string, string> projectLayer) {
        string code = lib?.Code, layer = lib?.InsertLayer;
        if (lib == null) {
            // A lookup that throws leaves the code, or the layer, null instead of failing the
            // whole overlay.
            try { code = projectCode?.Invoke(p.Id); } catch { code = null; }
            try { layer = projectLayer?.Invoke(p.Id); } catch { layer = null; }
        }
        return new Category {
            Id = p.Id, ParentId = p.ParentId, Name = p.Name, Sort = p.Sort,
            Code = code, InsertLayer = layer,
            InsertColor = p.InsertColor, InsertLinetype = p.InsertLinetype,
            InsertLineweight = p.InsertLineweight,
            Kind = !string.IsNullOrEmpty(p.Kind) ? p.Kind : lib?.Kind
        };
    }

    /// <summary>Does the leaf part from its shelf's typical in layer,
    /// color, line type or line weight?</summary>
    public static bool DiffersFromOffice(string layer, string color,
                                  string linetype, string weight,
                                  string offLayer, string offColor,
                                  string offLinetype, string offWeight) {
        return LayerKinds.Differs(layer, offLayer)
            || LayerKinds.Differs(color, offColor)
            || LayerKinds.Differs(linetype, offLinetype)
            || LayerKinds.Differs(weight, offWeight);
    }

    /// <summary>The line type a new listed part takes:
    /// the shelf's default, else any line.</summary>
    public static CategorySymbol DefaultLineType(IList<CategorySymbol> lines) {
        if (lines == null) return null;
        // A default that is not linear is never picked. With no linear entry the result is null.
        return lines.FirstOrDefault(s => s != null && s.IsLinear && s.IsDefault)
            ?? lines.FirstOrDefault(s => s != null && s.IsLinear);
    }

    /// <summary>Path of every shelf: its ancestors' names joined with the
    /// marker, root first. A root shelf's path is its own name.</summary>
    public static Dictionary<string, string> PathsOf(IList<Category> tree) {
        var by = new Dictionary<string, Category>(StringComparer.Ordinal);
        if (tree != null)
            foreach (var c in tree)
                if (c != null && !string.IsNullOrEmpty(c.Id) && !by.ContainsKey(c.Id))
                    by[c.Id] = c;
        var paths = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in by.Values) {
            var parts = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var cur = c.Id;
            // The seen set stops a parent cycle. The walk also stops at a parent id not in the
            // tree, so such a path begins at the first shelf that is present. For example, root
            // "Trees" with child "Oak" gives "Trees ▸ Oak".
            while (!string.IsNullOrEmpty(cur) && seen.Add(cur) && by.TryGetValue(cur, out var cc)) {
                parts.Insert(0, (cc.Name ?? "").Trim());
                cur = cc.ParentId;
            }
            paths[c.Id] = string.Join(PathSep, parts.ToArray());
        }
        return paths;
    }

    /// <summary>Grafts one kind's leaves' shelf branches into the
    /// drawing's own tree, by path: a shelf under the same path as one
    /// the drawing already keeps is the same shelf. A shelf the drawing
    /// already keeps under the same id and parent is reused as well. New
    /// shelves keep the library's id where it is still free, else take a
    /// fresh one.</summary>
    public static ShelfPlan PlanShelves(IEnumerable<ShelfLeaf> leaves,
                                        IDictionary<string, Category> theirs,
                                        IList<Category> ours,
                                        Func<string> newId) {
        var plan = new ShelfPlan();
        if (leaves == null) return plan;
        var taken = new HashSet<string>(StringComparer.Ordinal);
        var parentOf = new Dictionary<string, string>(StringComparer.Ordinal);
        // Paths are matched ignoring case, so "Trees ▸ Oak" and "trees ▸ oak" land on the same
        // shelf.
        var byPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var ourPaths = PathsOf(ours ?? (IList<Category>)new List<Category>());
        if (ours != null)
            foreach (var o in ours.Where(x => x != null && !string.IsNullOrEmpty(x.Id)).OrderBy(x => x.Sort)) {
                taken.Add(o.Id);
                if (!parentOf.ContainsKey(o.Id)) parentOf[o.Id] = o.ParentId;
                if (ourPaths.TryGetValue(o.Id, out var op) && op.Length > 0)
                    if (!byPath.ContainsKey(op)) byPath[op] = o.Id;
            }
        foreach (var leaf in leaves) {
            if (leaf == null || string.IsNullOrEmpty(leaf.Key)) continue;
            var chain = ChainOf(leaf, theirs);
            // A leaf with neither a full id chain nor a usable path is left out of LeafId and
            // LeafPath.
            if (chain.Count == 0) continue;
            string parent = null, curPath = "";
            foreach (var t in chain) {
                var nm = (t.Name ?? "").Trim();
                curPath = curPath.Length == 0 ? nm : curPath + PathSep + nm;
                if (!byPath.TryGetValue(curPath, out var nid)) {
                    // Reuse by id only when the shelf sits under the same parent being built now.
                    // Null and empty parents count as equal here.
                    if (!string.IsNullOrEmpty(t.Id) && parentOf.TryGetValue(t.Id, out var had)
                        && string.Equals(had ?? "", parent ?? "", StringComparison.Ordinal))
                        nid = t.Id; // the drawing already keeps this shelf
                    else {
                        // Keep the library id unless the drawing already uses it. A null newId, or
                        // one that returns null, falls back to a fresh GUID.
                        nid = !string.IsNullOrEmpty(t.Id) && !taken.Contains(t.Id)
                            ? t.Id : newId?.Invoke() ?? Guid.NewGuid().ToString();
                        plan.NewRows.Add(new Category {
                            Id = nid, ParentId = parent, Name = nm, Sort = t.Sort,
                            InsertColor = t.InsertColor, InsertLinetype = t.InsertLinetype,
                            InsertLineweight = t.InsertLineweight, Kind = t.Kind
                        });
                        taken.Add(nid);
                        // Recorded so a later leaf whose chain reaches this id under the same
                        // parent reuses it instead of adding a duplicate.
                        parentOf[nid] = parent;
                    }
                    // Registered even when the shelf was reused by id, so later leaves match it by
                    // path directly.
                    byPath[curPath] = nid;
                }
                // The first library row seen for a project shelf wins. Shelves built from a
                // written path have no id and record nothing.
                if (!string.IsNullOrEmpty(t.Id) && theirs != null
                    && theirs.ContainsKey(t.Id) && !plan.FromTheirs.ContainsKey(nid))
                    plan.FromTheirs[nid] = t.Id;
                parent = nid;
            }
            // The leaf's counterpart is the deepest shelf of its chain.
            plan.LeafId[leaf.Key] = parent;
            plan.LeafPath[leaf.Key] = curPath;
        }
        return plan;
    }

    /// <summary>The library shelves a leaf's id chain is built of — root
    /// first, the leaf last. A chain whose links are not all there is
    /// walked by its written path instead, every name its own shelf.</summary>
    static List<Category> ChainOf(ShelfLeaf leaf, IDictionary<string, Category> theirs) {
        var chain = new List<Category>();
        if (!string.IsNullOrEmpty(leaf.Id) && theirs != null) {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var cur = leaf.Id; var ok = true;
            while (!string.IsNullOrEmpty(cur) && seen.Add(cur)) {
                if (!theirs.TryGetValue(cur, out var t) || t == null) { ok = false; break; }
                chain.Insert(0, t);
                cur = t.ParentId;
            }
            // Any missing link throws the partial chain away, so the leaf is placed entirely by
            // its written path rather than half by id.
            if (ok && chain.Count > 0) return chain;
            chain.Clear();
        }
        // Split on the bare marker and trim each piece, so a path written with or without the
        // spaces round the marker yields the same names, and empty pieces are dropped. Only the
        // last name carries the leaf's id. Every shelf above it has a null id and is matched by
        // path alone.
        var parts = (leaf.Path ?? "").Split(new[] { PathSep.Trim() }, StringSplitOptions.None)
            .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        for (int i = 0; i < parts.Count; i++)
            chain.Add(new Category { Id = i == parts.Count - 1 ? leaf.Id : null, Name = parts[i] });
        return chain;
    }

    /// <summary>The shelves a drawing's own adopt walk brings along: the
    /// chain above each shelf a pull asks for, skipping what the drawing
    /// already holds. Root first.</summary>
    public static List<Category> ChainsToTake(IEnumerable<string> shelfIds,
                                              IDictionary<string, Category> library,
                                              ISet<string> held) {
        var chain = new List<Category>();
        if (shelfIds == null || library == null) return chain;
        var done = new HashSet<string>(StringComparer.Ordinal);
        foreach (var cat in shelfIds) {
            var path = new List<Category>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var cur = cat;
            while (!string.IsNullOrEmpty(cur) && seen.Add(cur)) {
                // A missing or null link ends the walk, and only the shelves found so far are
                // brought along.
                if (!library.TryGetValue(cur, out var c) || c == null) break;
                path.Add(c);
                cur = c.ParentId;
            }
            for (int i = path.Count - 1; i >= 0; i--) { // root first
                var c = path[i];
                // A held shelf is skipped, but shelves above and below it in the same chain are
                // still taken.
                if (held != null && held.Contains(c.Id)) continue;
                // Shelves shared by several requested chains are taken once, at their first
                // root-first position.
                if (done.Add(c.Id)) chain.Add(c);
            }
        }
        return chain;
    }
}
}
