using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace LandscapeSuite.Annotation.Tidy
{
    // The tag engine's working data. Positional data in, placements out: no CAD in this file.

    internal sealed class Opt { public string Key; public bool E; }

    /// <summary>
    /// Option choices remembered per group, with Order keeping the order in which groups were first
    /// recorded.
    /// </summary>
    internal sealed class Memory
    {
        public Opt U;
        public readonly Dictionary<string, Opt> Groups = new Dictionary<string, Opt>(StringComparer.Ordinal);
        public readonly List<string> Order = new List<string>();
    }
    internal sealed class RunRes
    {
        public string Layout, Pick;
        public Ctx C;
        public Memory Memory;
        /// <summary>
        /// This reads through to C, so it fails while C is unset.
        /// </summary>
        public List<TTag> Tags { get { return C.Tags; } }
        public double? Floor;
    }
    internal sealed class Stab { public double Moved, Others; public int Probes; }
    internal sealed class Anc { public double X, Y, R; public string Id; public double Depth; public bool Under; }
    internal sealed class Tgt
    {
        public string Id, Code, Kind;
        public double X, Y, R;
        public List<Pt[]> Poly;
        public List<Anc> Members, Anchors, EdgeAnchors;
        public Anc Pole;
        // Its own shapes to stand clear of.
        public List<Pt[]> Wire;
        public BoxD BBox;
        public HashSet<string> Own = new HashSet<string>(StringComparer.Ordinal);
        public int Qty = 1;
        public TidyTarget Src;
        /// <summary>The kind of drawing object the target stands for: a set-out point's is a plain
        /// entity, an area's a hatch, a plant's or a group's a block.</summary>
        public string Type { get { return Code == "coord" ? "Acad-Entity" : Kind == "area" ? "Acad-Hatch" : "Acad-BlockReference"; } }
    }

    // What is in the way of a candidate spot.
    internal sealed class Hits
    {
        public int Hard, Crowns, Bub, Cover;
        public double Depth, AreaCov;
    }
    internal sealed class Head
    {
        public int Side;
        public bool Fixed, Stretch, NoStretch, Stacked;
        public double Land;
        public string Mode = "keep";
        /// <summary>
        /// A shallow copy, which is enough because every field is a value or a string.
        /// </summary>
        public Head Copy() { return (Head)MemberwiseClone(); }
    }

    // one way into a tag: its points, the side, the length, and the track the line runs
    internal sealed class Asm
    {
        public Pt K, B, E, A;
        public int S;
        public double Land;
        public bool Fold, Self;
        public List<Pt> Leader;
    }

    // a scored spot: where the tag is, the way in, and how each grade turned out
    internal sealed class Ev
    {
        public Tgt T;
        public double X, Y;
        public Pt K;
        public int S;
        public double Land;
        public int SelfBad;
        public Anc An;
        public List<Pt> Leader;
        public Bub Fp;
        public Hits F, L;
        public double Vis, Bad;
        public int Rng;
        public bool Clear, Bent;
        public string Found;
        public int Tried;
        public string LineKey;
    }

    internal sealed class StackMark { public string Face; public int Row, Mass; }

    // A tag before it is drawn.
    internal sealed class TTag
    {
        public string Id, Code;
        public int Qty;
        public double X, Y;
        public List<Pt> Leader;
        public Pt Bend;
        public int Side;
        public double Land;
        public string How = "";
        public Anc Anchor;
        public Tgt Target;
        public Ev Ev;
        public bool Kept, Forced;
        public StackMark Stack;
        public bool Gathered, Packed, Hole, NoRoom, Cross;
        /// <summary>
        /// A shallow copy: the leader list, anchor, target, Ev and stack mark stay shared with the
        /// original.
        /// </summary>
        public TTag Clone() { return (TTag)MemberwiseClone(); }
    }

    // a list whose version changes on every removal or reset; a follower is told when items go
    internal sealed class Items<T> where T : Item
    {
        public readonly List<T> L = new List<T>();
        public int Count { get { return L.Count; } }
        public T this[int i] { get { return L[i]; } }
        public void Add(T x) { L.Add(x); }
        public void AddRange(IEnumerable<T> xs) { L.AddRange(xs); }
        public int Version;
        internal Grid<T> Follower;

        // cut the list back to its first n
        public void Truncate(int n)
        {
            if (n < 0) n = 0;
            if (n >= L.Count) return;
            // The follower is asked before anything is removed, while the indices still match L.
            // Here it is given the range n..end with no index list.
            bool park = Follower != null && Follower.Removing(L, n, L.Count - 1, null);
            L.RemoveRange(n, L.Count - n);
            Version++;
            // The follower is told only after the version has changed, and only when it asked to
            // be told.
            if (park) Follower.Removed(Version);
        }
        public void RemoveWhere(Predicate<T> p)
        {
            List<int> dead = new List<int>();
            for (int i = 0; i < L.Count; i++) if (p(L[i])) dead.Add(i);
            if (dead.Count == 0) return;
            // Passing 0..-1 together with the list of dead indices marks this as a scattered
            // removal rather than a range. The indices are in ascending order.
            bool park = Follower != null && Follower.Removing(L, 0, -1, dead);
            int wr = 0, di = 0;
            // The list is compacted in place in a single pass, keeping the order of the survivors.
            for (int i = 0; i < L.Count; i++)
            {
                if (di < dead.Count && dead[di] == i) { di++; continue; }
                L[wr++] = L[i];
            }
            L.RemoveRange(wr, L.Count - wr);
            Version++;
            if (park) Follower.Removed(Version);
        }
        /// <summary>
        /// A reset bumps the version but gives the follower no notice, so the follower has to
        /// detect the change from the version itself.
        /// </summary>
        public void Reset(IEnumerable<T> xs) { L.Clear(); L.AddRange(xs); Version++; }
    }
}
