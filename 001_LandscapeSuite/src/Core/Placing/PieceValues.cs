/*
 * Holds the settings a run is drawn with and remembers them per family for the session. Each Set
 * method clamps or rejects its input and returns without raising when the value is unchanged;
 * otherwise it calls Raise with a change key, and some keys such as "facing", "where" and "bin"
 * are shared by several setters. Follow and FollowCount change values silently. OpenFor first asks
 * PieceMemory for the last copy kept for a family and builds defaults from the piece facts, pool,
 * mature size and usual spacing only when there is none. PieceMemory stores and hands out copies
 * under a lock, so callers never share an instance.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core.Placing
{
    // What a run is being drawn WITH – its spacing, its ends, its way of
    // standing. Each setter raises only its own change.
    public sealed class PieceValues : WayValues
    {
        public const double DefaultSpacingMm = 5000;
        private double _mm = DefaultSpacingMm;
        private string _from = "";
        private StartEnd _ends = StartEnd.Half;
        private Facing _facing = Facing.None;
        private double _overlap = 10;

        public double SpacingMm { get { return _mm; } }
        public string From { get { return _from; } }
        /// <summary>
        /// While counting is on, Ends reports FitEnds whatever _ends holds.
        /// </summary>
        public StartEnd Ends { get { return _byCount ? StartEnd.FitEnds : _ends; } }
        public Facing Facing { get { return _facing; } }
        public double OverlapPct { get { return _overlap; } }

        public void SetSpacing(double mm, string from)
        {
            // Zero, negative and NaN spacings are ignored. An equal spacing (within 1e-9) still
            // takes the new source, but raises only "from".
            if (!(mm > 0)) return;
            _from = from ?? "";
            if (Math.Abs(mm - _mm) < 1e-9) { Raise("from"); return; }
            _mm = mm; Raise("spacing");
        }

        // Takes a spacing without raising a change.
        public void Follow(double mm) { if (mm > 0) _mm = mm; }

        public void SetEnds(StartEnd e)
        {
            if (e == _ends) return;
            // Any choice but FitEnds also switches counting off, under the same "ends" change.
            _ends = e; if (e != StartEnd.FitEnds) _byCount = false;
            Raise("ends");
        }

        // ---- plant the way: X many ---------------------------------------
        private double _fixedDeg;
        private WireKind _wire;
        private Corners _corners;
        private double _outsideMm;
        private double _trunkMm = 600;
        private bool _atTrees;
        private bool _byCount;
        private int _countN = 15;
        private RunSides _sides = RunSides.Both;
        private double _edgeMm;
        private double _firstAtMm;
        private PieceFaces _faces = PieceFaces.ClickTheWay;
        private double _setBackMm;
        private bool _roundTrees;
        private string _binKey = "";
        private int _binEvery = 2;
        private double _forN;              // 0 = no target

        public bool ByCount { get { return _byCount; } }
        public int CountN { get { return _countN; } }
        public void SetByCount(bool on)
        {
            if (on == _byCount) return;
            _byCount = on;
            // Switching on forces FitEnds and clears the target count. Switching off leaves _ends
            // at FitEnds.
            if (on) { _ends = StartEnd.FitEnds; _forN = 0; }
            Raise("bymode");
        }
        public void SetCountN(int n)
        {
            // Clamped to 2–9999, so 1 becomes 2 and 20000 becomes 9999.
            n = Math.Max(2, Math.Min(9999, n)); if (n == _countN) return;
            _countN = n; Raise("countn");
        }
        public void FollowCount(int n) { if (n >= 2) _countN = n; }

        public RunSides Sides { get { return _sides; } }
        public double EdgeOffsetMm { get { return _edgeMm; } }
        public double FirstAtMm { get { return _firstAtMm; } }
        public void SetSides(RunSides s) { if (s == _sides) return; _sides = s; Raise("sides"); }
        /// <summary>
        /// Negative offsets clamp to 0.
        /// </summary>
        public void SetEdgeOffset(double mm) { mm = Math.Max(0, mm); if (Math.Abs(mm - _edgeMm) < 1e-9) return; _edgeMm = mm; Raise("offset"); }
        public void SetFirstAt(double mm) { mm = Math.Max(0, mm); if (Math.Abs(mm - _firstAtMm) < 1e-9) return; _firstAtMm = mm; Raise("first"); }

        public void SetFacing(Facing f) { if (f == _facing) return; _facing = f; Raise("facing"); }
        public double FixedDeg { get { return _fixedDeg; } }
        public void SetFixedDeg(double d) { if (Math.Abs(d - _fixedDeg) < 1e-9) return; _fixedDeg = d; Raise("facing"); }
        /// <summary>
        /// Accepts 0 to 90 inclusive. NaN and out-of-range values are dropped, not clamped.
        /// </summary>
        public void SetOverlap(double pct) { if (!(pct >= 0) || pct > 90 || Math.Abs(pct - _overlap) < 1e-9) return; _overlap = pct; Raise("overlap"); }

        // The other ways to cover a walk, each kept for the next line.
        public WireKind Wire { get { return _wire; } }
        public Corners Corners { get { return _corners; } }
        public double OutsideMm { get { return _outsideMm; } }
        public double TrunkMm { get { return _trunkMm; } }
        public bool AtTrees { get { return _atTrees; } }
        public void SetWire(WireKind w) { if (w == _wire) return; _wire = w; Raise("wire"); }
        public void SetCorners(Corners c) { if (c == _corners) return; _corners = c; Raise("corners"); }
        public void SetOutside(double mm) { if (!(mm >= 0) || Math.Abs(mm - _outsideMm) < 1e-9) return; _outsideMm = mm; Raise("outside"); }
        /// <summary>
        /// The trunk must be positive; zero, negative and NaN are ignored.
        /// </summary>
        public void SetTrunk(double mm) { if (!(mm > 0) || Math.Abs(mm - _trunkMm) < 1e-9) return; _trunkMm = mm; Raise("trunk"); }
        public void SetAtTrees(bool on) { if (on == _atTrees) return; _atTrees = on; Raise("where"); }

        // The way of standing for the next piece on a line.
        public PieceFaces Faces { get { return _faces; } }
        public double SetBackMm { get { return _setBackMm; } }
        public bool RoundTrees { get { return _roundTrees; } }
        public void SetFaces(PieceFaces f) { if (f == _faces) return; _faces = f; Raise("faces"); }
        public void SetSetBack(double mm) { if (!(mm >= 0) || Math.Abs(mm - _setBackMm) < 1e-9) return; _setBackMm = mm; Raise("setback"); }
        public void SetRoundTrees(bool on) { if (on == _roundTrees) return; _roundTrees = on; Raise("where"); }

        // Bin every N and a target count, kept for the next line.
        // Family key for the bin; "" until one is asked.
        public string BinKey { get { return _binKey; } }
        public int BinEvery { get { return _binEvery; } }
        public double ForN { get { return _forN; } }
        public void SetBin(string typeKey)
        {
            typeKey = typeKey ?? ""; if (typeKey == _binKey) return;
            _binKey = typeKey; Raise("bin");
        }
        public void SetBinEvery(int n)
        {
            // Clamped to 1–99.
            n = Math.Max(1, Math.Min(99, n)); if (n == _binEvery) return;
            _binEvery = n; Raise("bin");
        }
        public void SetForN(double n, bool stands)
        {
            // Non-positive targets become 0 (no target), and the cap is 99999. A target switches
            // counting off, and moves the ends to FromStart when they were FitEnds or ToTheEnds or
            // this is the first target. For a first target on stands, spacing becomes 1000, the
            // edge offset 600 and the source label is set, all reported under the single "for"
            // change.
            n = n > 0 ? Math.Min(99999d, n) : 0;
            if (Math.Abs(n - _forN) < 1e-9) return;
            bool first = _forN <= 0 && n > 0;
            _forN = n;
            if (n > 0)
            {
                if (_byCount) _byCount = false;
                if (_ends == StartEnd.FitEnds || _ends == StartEnd.ToTheEnds || first)
                    _ends = StartEnd.FromStart;
                if (first && stands) { _mm = 1000d; _from = "BS 8596"; _edgeMm = 600d; }
            }
            Raise("for");
        }

        /// <summary>
        /// The copy goes field by field, so a field added to the class must be added here too, or
        /// PieceMemory and OpenFor will drop it.
        /// </summary>
        public PieceValues Copy()
        {
            return new PieceValues
            {
                _mm = _mm, _from = _from, _ends = _ends, _facing = _facing, _fixedDeg = _fixedDeg,
                _overlap = _overlap, _wire = _wire, _corners = _corners, _outsideMm = _outsideMm,
                _trunkMm = _trunkMm, _atTrees = _atTrees, _byCount = _byCount, _countN = _countN,
                _sides = _sides, _edgeMm = _edgeMm, _firstAtMm = _firstAtMm, _faces = _faces,
                _setBackMm = _setBackMm, _roundTrees = _roundTrees,
                _binKey = _binKey, _binEvery = _binEvery, _forN = _forN
            };
        }

        // How a family OPENS: what it was doing last, or what it reads off
        // itself the first time. <summary>Open a run from the memory and the data.</summary>
        public static PieceValues OpenFor(string typeKey, PieceFacts f, double poolMm, double matureMm, UsualSpacing usual)
        {
            // A remembered copy wins outright, ignoring the facts and measures passed in.
            var last = PieceMemory.Last(typeKey);
            if (last != null) return last;
            var v = new PieceValues { _facing = f != null ? f.DefaultFacing : Facing.None, _ends = StartEnd.Half };
            // The order of preference is usual spacing, then the pool spacing capped by
            // RunStations.Cap with the 10% overlap, then the mature size. With none of them the
            // spacing stays at 5000 with an empty source.
            if (usual != null && usual.Mm > 0) { v._mm = usual.Mm; v._from = "Usual"; }
            else if (poolMm > 0) { v._mm = RunStations.Cap(poolMm, v._overlap); v._from = "To the Ends"; }
            else if (matureMm > 0) { v._mm = matureMm; v._from = "Mature"; }
            // Any pool sets the ends to ToTheEnds, even when the usual spacing chose the spacing.
            if (poolMm > 0) v._ends = StartEnd.ToTheEnds;
            return v;
        }
    }

    // The last settings each family ended on, for the session. Keyed by family.
    public static class PieceMemory
    {
        /// <summary>
        /// Keys are compared ordinally, so family keys are case-sensitive.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, PieceValues>
            _last = new System.Collections.Generic.Dictionary<string, PieceValues>(System.StringComparer.Ordinal);

        public static PieceValues Last(string typeKey)
        {
            lock (_last)
            {
                PieceValues v;
                // A null key gives null. A copy is returned so the caller's edits never touch the
                // stored settings.
                return typeKey != null && _last.TryGetValue(typeKey, out v) ? v.Copy() : null;
            }
        }

        public static void Keep(string typeKey, PieceValues v)
        {
            if (typeKey == null || v == null) return;
            // A copy is stored, so later edits to v do not leak into memory; a repeat key replaces
            // the earlier entry.
            lock (_last) _last[typeKey] = v.Copy();
        }
    }
}
