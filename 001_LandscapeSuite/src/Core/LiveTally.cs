using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>A continuously kept count of the model space, in the same
    /// <see cref="CountRow"/> rows a full walk produces. What one object is worth is
    /// worked out once, when it joins the model space (or when its classifying data
    /// changes). The tally is then added to and taken from as objects come and go,
    /// so a redraw never re-walks the drawing.
    ///
    /// Every value one object contributes is additive and is remembered under its
    /// handle, so removing an object takes back exactly what it added.</summary>
    public class LiveTally
    {
        /// <summary>Number of tracked handles.</summary>
        public int TrackedObjects
        {
            get { return _byHandle.Count; }
        }

        /// <summary>Every tracked handle with its classifying key, for comparison
        /// against a fresh walk. Pairs are [0]=handle, [1]=key.</summary>
        public System.Collections.Generic.List<string[]> HandleKeys()
        {
            var o = new System.Collections.Generic.List<string[]>();
            foreach (var kv in _byHandle)
            {
                // Contributions without a key are left out.
                if (kv.Value != null && kv.Value.Key != null)
                    o.Add(new[] { kv.Key, kv.Value.Key });
            }
            return o;
        }

        /// <summary>Tracked handles whose classifying key is <paramref name="handle"/>'s.
        /// <paramref name="cap"/> of 0 means no cap. Null when the handle is not
        /// tracked - the caller must say so rather than read an empty list as "no
        /// tracked objects for this key".</summary>
        public System.Collections.Generic.List<string> HandlesLike(string handle, int cap)
        {
            Contribution mine;
            if (string.IsNullOrEmpty(handle)
                || !_byHandle.TryGetValue(handle, out mine)
                || mine == null || mine.Key == null)
                return null;
            var o = new System.Collections.Generic.List<string>();
            foreach (var kv in _byHandle)
            {
                if (kv.Value == null
                    || !string.Equals(kv.Value.Key, mine.Key, System.StringComparison.Ordinal))
                    continue;
                o.Add(kv.Key);
                // With a positive cap, the loop stops once the list passes the cap, so it holds
                // cap+1 handles. The extra handle tells the caller there were more. Dictionary
                // order is not fixed, so which handles are returned can vary.
                if (cap > 0 && o.Count > cap) break;
            }
            return o;
        }

        /// <summary>Returns how many objects could not be tracked because their handle
        /// could not be read since the last read, and resets the count.</summary>
        public int TakeUntracked()
        {
            int n = _untracked;
            _untracked = 0;
            return n;
        }

        /// <summary>Returns how many block references could not be classified since the
        /// last read, and resets the count.</summary>
        public int TakeUnclassified()
        {
            int n = _unclassified;
            _unclassified = 0;
            return n;
        }

        /// <summary>Returns how many hatches could not yet be judged (whether another
        /// top owns them) since the last read, and resets the count.</summary>
        public int TakeUnjudged()
        {
            int n = _unjudged;
            _unjudged = 0;
            return n;
        }

        /// <summary>Whether this handle is tracked.</summary>
        public bool Knows(string handle)
        {
            // A null handle returns false instead of throwing.
            return handle != null && _byHandle.ContainsKey(handle);
        }

        /// <summary>Binds what the counting engine already knows: the block definitions
        /// by Id and by Name, the category names, the parent map and the variant split.
        /// A new block defined in session gets a fresh Bind.</summary>
        public void Bind(List<LandscapeSuite.Data.BlockDef> registered,
                         List<LandscapeSuite.Data.Category> cats, double mpu)
        {
            // Ids go in first and names only fill gaps, so an Id wins over another definition's
            // Name that matches it. Among duplicate names, the first definition listed wins.
            // Matching ignores case.
            _byName = new Dictionary<string, LandscapeSuite.Data.BlockDef>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in registered ?? new List<LandscapeSuite.Data.BlockDef>())
                if (b != null && !string.IsNullOrEmpty(b.Id)) _byName[b.Id] = b;
            foreach (var g in (registered ?? new List<LandscapeSuite.Data.BlockDef>())
                         .Where(b => b != null && !string.IsNullOrEmpty(b.Name))
                         .GroupBy(b => b.Name, StringComparer.OrdinalIgnoreCase))
                if (!_byName.ContainsKey(g.Key)) _byName[g.Key] = g.First();
            // ToDictionary throws on a duplicate category Id, so Bind needs unique category Ids.
            _catName = (cats ?? new List<LandscapeSuite.Data.Category>())
                       .ToDictionary(c => c.Id, c => c.Name);
            _parent = (cats ?? new List<LandscapeSuite.Data.Category>())
                      .Where(c => c.ParentId != null)
                      .ToDictionary(c => c.Id, c => c.ParentId);
            _variantCatIds = CountEngine.VariantSplitCategoryIds(cats);
            CountEngine.WarmIdNames(registered);
            // A non-positive scale falls back to 1, so lengths and areas stay in drawing units
            // rather than becoming zero or negative. For example, with mpu 0.001, an area of
            // 2,000,000 square units becomes 2 square metres.
            _mpu = mpu <= 0 ? 1.0 : mpu;
            _areaFactor = _mpu * _mpu;
            // Setting -1 forces the next BedMpu call to read the drawing again.
            _bedMpu = -1.0;   // re-read - the drawing may have changed units
        }

        /// <summary>Back to a clean slate - used when the live count is kept but
        /// the inputs behind the classification have changed.</summary>
        public void Clear()
        {
            _tally.Clear(); _areaRaw.Clear(); _areaN.Clear(); _lenRaw.Clear();
            _pieces.Clear(); _piecesCut.Clear(); _piecesEst.Clear();
            _byColour.Clear(); _bySize.Clear(); _hosts.Clear(); _by.Clear();
            _nameByKey.Clear(); _variantByKey.Clear(); _byHandle.Clear();
            _partByKey.Clear(); _stripRaw.Clear();
            _beds.Clear();
            _bedDb = null;
            _bedMpu = -1.0;
            _untracked = 0;
            _unclassified = 0;
            _unjudged = 0;
            _stones.Clear();
        }

        /// <summary>Adds the bed text to the key's bed book, or takes one copy of it out.
        /// The beds are kept whole, not summed.</summary>
        private void AddBed(string key, string bed, int sign)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(bed)) return;
            List<string> l;
            // Bed texts are kept as a list, not summed, so duplicates are allowed. Removing one
            // takes out a single equal copy, which keeps the add and remove steps paired.
            if (sign > 0) { if (!_beds.TryGetValue(key, out l)) _beds[key] = l = new List<string>(); l.Add(bed); return; }
            if (!_beds.TryGetValue(key, out l)) return;
            l.Remove(bed); if (l.Count == 0) _beds.Remove(key);
        }

        /// <summary>Metres per unit of the drawing the beds are read in, cached per drawing.</summary>
        private double BedMpu(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // The cache is also refreshed when a different drawing is passed in, so units from one
            // drawing are never applied to another.
            if (_bedMpu < 0 || !SameDrawing.SameWrapper(db, _bedDb))
            { _bedDb = db; _bedMpu = LandscapeSuite.Drawing.PlantBedRead.MetresPerUnit(db); }
            return _bedMpu;
        }

        /// <summary>What this key's planted beds report, joined by semicolons.</summary>
        private string BedsText(string key)
        {
            List<string> l; return _beds.TryGetValue(key, out l) && l.Count > 0 ? string.Join(";", l.ToArray()) : "";
        }

        /// <summary>Whether a name is a soft-landscape item, through PlantBeds.IsSoft.</summary>
        private bool IsSoft(string nm)
        {
            LandscapeSuite.Data.BlockDef d;
            return nm != null && _byName != null && _byName.TryGetValue(nm, out d)
                && PlantBeds.IsSoft(d, _catName, _parent);
        }

        /// <summary>The registered Id behind a name, or the name itself when none is known.</summary>
        private string IdOf(string nm)
        {
            LandscapeSuite.Data.BlockDef d;
            if (nm == null || _byName == null || !_byName.TryGetValue(nm, out d)
                || d == null || string.IsNullOrEmpty(d.Id))
                return nm;
            return d.Id;
        }

        /// <summary>Adds or takes a motif's named stones from the key's stone book.
        /// Counts that reach zero are dropped.</summary>
        private void AddStonesBy(string key, string by, int sign)
        {
            Dictionary<string, long> s;
            if (!_stones.TryGetValue(key, out s)) _stones[key] = s = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in LandscapeSuite.Core.Lay.LayMotif.ReadStones(LandscapeSuite.Core.Lay.LayMotif.StonesOfBy(by)))
            {
                long c; s.TryGetValue(kv.Key, out c);
                // A count at or below zero removes the stone, so a book never holds zero or
                // negative counts.
                c += sign * kv.Value; if (c > 0) s[kv.Key] = c; else s.Remove(kv.Key);
            }
            if (s.Count == 0) _stones.Remove(key);
        }

        /// <summary>What this key's motifs report.</summary>
        private string StonesText(string key)
        {
            Dictionary<string, long> s;
            return _stones.TryGetValue(key, out s)
                ? LandscapeSuite.Core.Lay.LayMotif.StonesBy(string.Join(",", s.Select(kv =>
                    LandscapeSuite.Core.Lay.LayMotif.Esc(kv.Key) + ":" + kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray()))
                : "";
        }

        /// <summary>A BY colour list is added whole and taken back whole.</summary>
        private void AddColour(string key, string text, int sign)
        {
            if (string.IsNullOrEmpty(text)) return;
            Dictionary<string, long> m;
            if (!_byColour.TryGetValue(key, out m)) _byColour[key] = m = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            LandscapeSuite.Core.Lay.LayMix.AddInto(m, text, sign);
            if (m.Count == 0) _byColour.Remove(key);
        }

        /// <summary>A BY tally is additive and exactly removable, so it is held as one and
        /// written back out when a snapshot is wanted. Motif stones go to the stone book.</summary>
        private void AddBy(string key, string text, int sign)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Motif stone text goes to the stone book instead of the piece tally. When ByText
            // reads it back, the stone book takes precedence for that key.
            if (LandscapeSuite.Core.Lay.LayMotif.IsStonesBy(text)) { AddStonesBy(key, text, sign); return; }
            LandscapeSuite.Core.Borders.PieceTally t;
            if (!_by.TryGetValue(key, out t)) _by[key] = t = new LandscapeSuite.Core.Borders.PieceTally();
            t.Add(LandscapeSuite.Core.Borders.PieceTally.Parse(text), sign);
            // The tally is dropped once both pieces and run reach zero or below, so an empty tally
            // is never written out.
            if (t.Pieces <= 0 && t.RunMm <= 0) _by.Remove(key);
        }

        private string ByText(string key)
        {
            if (_stones.ContainsKey(key)) return StonesText(key);
            LandscapeSuite.Core.Borders.PieceTally t;
            return _by.TryGetValue(key, out t) ? t.Write() : "";
        }

        /// <summary>Sizes are added whole and taken back whole.</summary>
        private void AddSizes(string key, string text, int sign)
        {
            if (string.IsNullOrEmpty(text)) return;
            Dictionary<string, long[]> m;
            if (!_bySize.TryGetValue(key, out m)) _bySize[key] = m = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
            LandscapeSuite.Core.Lay.SetCount.AddInto(m, text, sign);
            if (m.Count == 0) _bySize.Remove(key);
        }

        /// <summary>A block's apportionment under its host, added and taken one at a time.</summary>
        private void AddHost(string key, string hostKey, int sign)
        {
            if (string.IsNullOrEmpty(hostKey)) return;
            string cur; _hosts.TryGetValue(key, out cur);
            // Removing takes out exactly one share of this host, matching the single share added
            // for it.
            string next = sign > 0 ? LandscapeSuite.Core.Types.HostCount.One(cur, hostKey) : LandscapeSuite.Core.Types.HostCount.Take(cur, hostKey + "=1");
            if (string.IsNullOrEmpty(next)) _hosts.Remove(key); else _hosts[key] = next;
        }
        private string HostsText(string key) { string s; return _hosts.TryGetValue(key, out s) ? s : ""; }

        private string SizeText(string key)
        {
            Dictionary<string, long[]> m;
            return _bySize.TryGetValue(key, out m) ? LandscapeSuite.Core.Lay.SetCount.Write(m) : "";
        }
        private string ColourText(string key)
        {
            Dictionary<string, long> m;
            return _byColour.TryGetValue(key, out m) ? LandscapeSuite.Core.Lay.LayMix.WriteCounts(m) : "";
        }

        /// <summary>Takes one object out of the tally - the inverse of Apply: every
        /// contribution value is additive, so removing by the remembered handle is exact.
        /// False when the handle was not tracked.</summary>
        public bool Remove(string handle)
        {
            Contribution mine;
            if (handle == null || !_byHandle.TryGetValue(handle, out mine)) return false;
            Add(_tally, mine.Key, -mine.Qty);
            Add(_stripRaw, mine.Key, -mine.StripRaw);
            Add(_areaRaw, mine.Key, -mine.AreaRaw);
            Add(_areaN, mine.Key, -mine.AreaN);
            Add(_lenRaw, mine.Key, -mine.LenRaw);
            Add(_pieces, mine.Key, -mine.Pieces);
            Add(_piecesCut, mine.Key, -mine.PiecesCut);
            if (mine.PiecesEst) Add(_piecesEst, mine.Key, -1);
            AddColour(mine.Key, mine.ByColour, -1);
            AddSizes(mine.Key, mine.BySize, -1);
            AddHost(mine.Key, mine.Host, -1);
            AddBy(mine.Key, mine.By, -1);
            AddBed(mine.Key, mine.Bed, -1);
            _byHandle.Remove(handle);
            return true;
        }

        /// <summary>Adds one in-scope, countable object to the tally. An object already
        /// tracked under the same handle is taken out first. Returns false when the
        /// handle cannot be read, the object is not in the model space, or it does
        /// not classify.</summary>
        public bool Apply(Autodesk.AutoCAD.DatabaseServices.DBObject obj,
                          Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            if (obj == null) return false;
            string handle = null;
            try { handle = obj.Handle.ToString(); } catch { }
            if (handle == null)
            {
                _untracked++;
                return false;
            }
            // Taking the old contribution out first means a re-fired add replaces the object's
            // share rather than doubling it. It also means a tracked object that has left the
            // model space or stopped classifying drops out of the tally, because the early returns
            // below never put it back.
            Remove(handle);   // an add may re-fire on an already-tracked handle
            // Only entities owned by the model space are counted.
            try
            {
                var ent = obj as Autodesk.AutoCAD.DatabaseServices.Entity;
                if (ent != null && obj.Database != null
                    && ent.OwnerId != Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(obj.Database))
                    return false;
            }
            catch { /* ownership unreadable - fall through to the classify */ }

            string key, name;
            Dictionary<string, string> variant;
            int qty;
            double areaRaw, lenRaw;
            if (!Classify(obj, tr, out key, out name, out variant, out qty, out areaRaw, out lenRaw))
                return false;

            // Name, part and variant tags are fixed by the first object seen under a key. They are
            // not updated when that object goes, so they last until Clear.
            if (!_nameByKey.ContainsKey(key))
            {
                _nameByKey[key] = name;
                _partByKey[key] = LandscapeSuite.Core.StripMeasure.PartOfKey(key) == "band" ? "band" : "";
                // Variant tags are kept only for names that split by variant.
                _variantByKey[key] = (variant != null && variant.Count > 0
                                      && SplitsByVariant(name)) ? variant : null;
            }

            Add(_tally, key, qty);
            Add(_areaRaw, key, areaRaw);
            // Only hatches count toward the number of areas. A curve with area, or a block, adds
            // area without adding to this count.
            int areaCount = areaRaw > 0 && obj is Autodesk.AutoCAD.DatabaseServices.Hatch ? 1 : 0;
            Add(_areaN, key, areaCount);
            Add(_lenRaw, key, lenRaw);

            // PIECES THIS HATCH BOOKS - an estimated count is flagged as an estimate.
            long pieces = 0, piecesCut = 0; bool piecesEst = false;
            var h = obj as Autodesk.AutoCAD.DatabaseServices.Hatch;
            if (h != null) LandscapeSuite.Drawing.LayHatch.Pieces(h, out pieces, out piecesCut, out piecesEst);
            Add(_pieces, key, pieces);
            Add(_piecesCut, key, piecesCut);
            // The estimate flag is counted per hatch, not kept as a bool, so that removing one
            // estimated hatch leaves the flag set while any other estimated hatch remains under
            // the key.
            if (piecesEst) Add(_piecesEst, key, 1);

            // PIECES BY COLOUR
            string colours = null;
            if (h != null && pieces > 0) colours = LandscapeSuite.Drawing.LayHatch.PiecesByColour(h, pieces, piecesEst);
            AddColour(key, colours, 1);

            // PIECES BY SIZE
            string sizes = null;
            if (h != null && pieces > 0) sizes = LandscapeSuite.Drawing.LayHatch.PiecesBySize(h, pieces, piecesCut, piecesEst);
            AddSizes(key, sizes, 1);

            // HOST APPORTIONMENT of a block - read from the drawing.
            string host = null;
            var bh = obj as Autodesk.AutoCAD.DatabaseServices.BlockReference;
            if (bh != null) host = CountEngine.HostKeyOf(bh, tr, SplitsByVariant);
            AddHost(key, host, 1);

            // PIECES BY - a hatch's piece tally, or a motif block's named stones.
            string by = null;
            var bX = obj as Autodesk.AutoCAD.DatabaseServices.Hatch;
            // A hatch and a block reference are exclusive types, so at most one of these two reads
            // sets the BY text.
            if (bX != null) by = LandscapeSuite.Drawing.LayHatch.PieceTallyOf(bX);
            var bY = obj as Autodesk.AutoCAD.DatabaseServices.BlockReference;
            if (bY != null) by = LandscapeSuite.Core.Lay.LayMotif.StonesBy(LandscapeSuite.Drawing.Laying.ShapeKindsWriter.MotifStonesOf(bY, tr));
            AddBy(key, by, 1);

            // PLANTED BEDS - the same text the counting engine reports.
            string bed = null;
            var bed1 = obj as Autodesk.AutoCAD.DatabaseServices.Hatch;
            // Beds are read only for soft-landscape hatches with area. A failed bed read leaves
            // the object counted, but with no bed text.
            if (bed1 != null && areaRaw > 0 && IsSoft(name))
                try { bed = LandscapeSuite.Core.PlantBeds.Write(LandscapeSuite.Drawing.PlantBedRead.Of(bed1, tr, IdOf(name), areaRaw, BedMpu(bed1.Database))); } catch { bed = null; }
            AddBed(key, bed, 1);

            // THE HATCH'S BED LOOPS OR MULCH SPOT, for measuring mulch inside beds in Rows.
            List<double[]> loops = null; double[] spot = null;
            var bedLive = obj as Autodesk.AutoCAD.DatabaseServices.Hatch;
            if (bedLive != null && areaRaw > 0)
            {
                var bl = new System.Collections.Generic.List<System.Collections.Generic.IList<double[]>>();
                var ms = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double[]>>();
                CountEngine.NoteBedOrMulch(IsSoft(name), bedLive, key, areaRaw, bl, ms);
                if (bl.Count > 0) loops = new List<double[]>(bl[0]);
                if (ms.Count > 0) spot = ms[0].Value;
            }

            // STRIPPING, AND THE BORDER A HATCH BELONGS TO - a band hatch names its
            // border; any other hatch may carry a border record with its lay.
            double stripRaw = 0; string bandBorder = null, bedId = null, bedLay = null;
            var bedL = obj as Autodesk.AutoCAD.DatabaseServices.Hatch;
            if (bedL != null && areaRaw > 0)
            {
                // A failed stripping read books zero for this hatch rather than dropping the whole
                // object.
                try { stripRaw = CountEngine.HatchStripRaw(bedL, areaRaw); } catch { stripRaw = 0; }
                if (LandscapeSuite.Drawing.BorderDraw.IsBand(bedL))
                    bandBorder = LandscapeSuite.Drawing.BorderDraw.BandBorderId(bedL);
                else
                {
                    try
                    {
                        if (!bedL.ExtensionDictionary.IsNull)
                        {
                            var bbr = LandscapeSuite.Drawing.BorderDraw.Read(tr, bedL);
                            if (bbr != null && !string.IsNullOrEmpty(bbr.BorderId) && bbr.Lay != null)
                            { bedId = bbr.BorderId; bedLay = string.IsNullOrEmpty(bbr.Lay.Lay) ? "unit" : bbr.Lay.Lay; }
                        }
                    }
                    catch { }
                }
            }
            Add(_stripRaw, key, stripRaw);

            // Every value added above must be stored here. Remove subtracts only what this record
            // holds, so any value left out of it would stay in the tally for good.
            _byHandle[handle] = new Contribution
            {
                Key = key, Qty = qty, AreaRaw = areaRaw, AreaN = areaCount, LenRaw = lenRaw,
                Pieces = pieces, PiecesCut = piecesCut, PiecesEst = piecesEst,
                ByColour = colours, BySize = sizes, Host = host, By = by, Bed = bed,
                StripRaw = stripRaw, BandBorder = bandBorder,
                BorderId = bedId, BorderLay = bedLay, BedLoops = loops, MulchSpot = spot,
            };
            return true;
        }

        private bool Classify(Autodesk.AutoCAD.DatabaseServices.DBObject obj,
                              Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                              out string key, out string name,
                              out Dictionary<string, string> variant,
                              out int qty, out double areaRaw, out double lenRaw)
        {
            key = null; name = null; variant = null;
            qty = 0; areaRaw = 0; lenRaw = 0;

            var h = obj as Autodesk.AutoCAD.DatabaseServices.Hatch;
            if (h != null)
            {
                string n = CountEngine.ItemKeyFromXData(h);
                if (n == null) return false;
                bool canTrust;
                // An overlay top is skipped outright, since another top owns its pieces. When the
                // check cannot be trusted, the hatch is left out but counted as unjudged, so the
                // caller can report it.
                if (CountEngine.IsOverlayTop(h, out canTrust)) return false; // another top owns the piece
                if (!canTrust) { _unjudged++; return false; }
                name = n;
                variant = CountEngine.PlacementTags(h);
                // A band hatch gets a part suffix on its key, so band and non-band hatches of the
                // same item fall in separate rows.
                key = GroupKey(n, variant) + LandscapeSuite.Core.StripMeasure.PartSuffix(LandscapeSuite.Drawing.BorderDraw.IsBand(h) ? "band" : "");
                areaRaw = CountEngine.HatchArea(h, tr);
                return true;
            }

            var cv = obj as Autodesk.AutoCAD.DatabaseServices.Curve;
            // Both a block reference and a curve could be tested here; the block-reference test
            // makes sure block references skip this branch and reach the block handling further
            // down.
            if (cv != null && !(obj is Autodesk.AutoCAD.DatabaseServices.BlockReference))
            {
                string n = CountEngine.ItemKeyFromXData(cv);
                if (n == null) return false;
                name = n;
                variant = CountEngine.PlacementTags(cv);
                key = GroupKey(n, variant);
                // A hedge stamped with a plant count is counted by plants, otherwise by length.
                int plants = LandscapeSuite.Drawing.HedgeStamp.Plants(cv);
                // A stamp of zero or more plants sets the quantity and leaves length at zero. A
                // negative stamp means there is no stamp, so the hedge is measured by length
                // instead.
                if (plants >= 0) { qty = plants; return true; }
                lenRaw = CountEngine.CurveLen(cv);
                return true;
            }

            var bref = obj as Autodesk.AutoCAD.DatabaseServices.BlockReference;
            if (bref == null) return false;

            string xd = CountEngine.ItemKeyFromXData(bref);
            // XData takes precedence over the block definition's name, so a renumbered or cloned
            // block keeps the item it was stamped with.
            if (xd != null)                 // renumbered or cloned block
            {
                name = xd;
                variant = CountEngine.PlacementTags(bref);
                key = GroupKey(xd, variant);
                qty = 1;
                return true;
            }

            try
            {
                // A dynamic block is classified by its dynamic definition, not by its anonymous
                // instance record.
                var rec = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                    bref.IsDynamicBlock ? bref.DynamicBlockTableRecord : bref.BlockTableRecord,
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                if (rec.IsFromExternalReference || rec.IsLayout) return false;
                // Anonymous definitions (names starting with "*") are not counted.
                if (rec.Name.StartsWith("*")) return false;
                name = CountEngine.KeyForBlockName(rec.Name);
                // Blocks named only by their definition are never variant-split.
                key = GroupKey(name, null);
                qty = 1;
                return true;
            }
            catch
            {
                _unclassified++;
                return false;
            }
        }

        /// <summary>Whether a name's rows split by variant tags: its category splits,
        /// or the plant has sizes.</summary>
        private bool SplitsByVariant(string nm)
        {
            LandscapeSuite.Data.BlockDef d;
            return nm != null && _byName != null && _byName.TryGetValue(nm, out d)
                   && _variantCatIds != null
                   && (_variantCatIds.Contains(d.CategoryId) || CountEngine.PlantHasSizes(d.Id));
        }

        /// <summary>The part this key's rows are filed under. Empty for a key this
        /// tally has never seen.</summary>
        private string PartOf(string gk)
        {
            string p; return gk != null && _partByKey.TryGetValue(gk, out p) ? (p ?? "") : "";
        }

        /// <summary>The raw stripping measure booked under a key.</summary>
        private double StripOf(string gk)
        {
            double v; return gk != null && _stripRaw.TryGetValue(gk, out v) ? v : 0;
        }

        private string GroupKey(string nm, Dictionary<string, string> tags)
        {
            return nm + (SplitsByVariant(nm) ? CountEngine.VariantKey(tags) : "");
        }

        private static void Add(Dictionary<string, int> d, string k, int v)
        {
            // A zero delta is skipped, and a total that reaches zero removes the key. An empty
            // dictionary entry therefore means nothing is booked, and Rows never sees zero-only
            // keys.
            if (v == 0) return;
            int c; d.TryGetValue(k, out c);
            int n = c + v;
            if (n == 0) d.Remove(k); else d[k] = n;
        }

        private static void Add(Dictionary<string, long> d, string k, long v)
        {
            if (v == 0) return;
            long c; d.TryGetValue(k, out c);
            long n = c + v;
            if (n == 0) d.Remove(k); else d[k] = n;
        }

        private static void Add(Dictionary<string, double> d, string k, double v)
        {
            // Doubles that cancel out leave rounding residue. Treating anything under 1e-12 as
            // zero lets an add followed by a remove drop the key, rather than leave a tiny area or
            // length behind.
            if (Math.Abs(v) < 0.000000000001) return;
            double c; d.TryGetValue(k, out c);
            double n = c + v;
            if (Math.Abs(n) < 0.000000000001) d.Remove(k); else d[k] = n;
        }

        /// <summary>An order-independent fingerprint of everything the tally holds,
        /// so that any change to a count changes it.</summary>
        public long Fingerprint()
        {
            // Sums are used so the result does not depend on dictionary order. Overflow wraps
            // silently under default unchecked arithmetic, which is fine for a fingerprint.
            long h = _tally.Count * 486187739L + _areaRaw.Count * 92821L
                   + _lenRaw.Count * 6151L;
            foreach (var kv in _tally) h += kv.Key.GetHashCode() * 31L + kv.Value;
            foreach (var kv in _areaRaw)
                h += kv.Key.GetHashCode() * 37L + (long)Math.Round(kv.Value * 1000.0);
            foreach (var kv in _lenRaw)
                h += kv.Key.GetHashCode() * 41L + (long)Math.Round(kv.Value * 1000.0);
            foreach (var kv in _pieces) h += kv.Key.GetHashCode() * 43L + kv.Value;
            foreach (var kv in _piecesCut) h += kv.Key.GetHashCode() * 47L + kv.Value;
            foreach (var kv in _hosts) h += (kv.Key + kv.Value).GetHashCode() * 73L;
            foreach (var kv in _bySize) foreach (var c in kv.Value) h += (kv.Key + c.Key).GetHashCode() * 71L + c.Value[0] * 3 + c.Value[1];
            foreach (var kv in _byColour) foreach (var c in kv.Value) h += (kv.Key + c.Key).GetHashCode() * 59L + c.Value;
            foreach (var kv in _by) h += (kv.Key + kv.Value.Write()).GetHashCode() * 61L;
            foreach (var kv in _piecesEst) h += kv.Key.GetHashCode() * 53L + kv.Value;
            // A moved stone is a count that changed with nothing else.
            foreach (var kv in _stones) foreach (var c in kv.Value) h += (kv.Key + c.Key).GetHashCode() * 67L + c.Value;
            foreach (var kv in _beds) foreach (var b in kv.Value) h += (kv.Key + b).GetHashCode() * 71L;
            foreach (var kv in _byHandle)
            {
                var c = kv.Value; if (c == null) continue;
                if (c.BorderLay != null)
                    h += (c.BorderId + c.BorderLay).GetHashCode() * 73L;
                // Band borders, mulch spots and bed loops decide band lay and area in beds.
                if (c.BandBorder != null) h += (c.Key + "|" + c.BandBorder).GetHashCode() * 79L;
                if (c.MulchSpot != null) h += (c.Key + "|" + Coords(c.MulchSpot)).GetHashCode() * 83L;
                if (c.BedLoops != null) foreach (var p in c.BedLoops) h += (kv.Key + "|" + Coords(p)).GetHashCode() * 89L;
            }
            return h;
        }

        /// <summary>The exact coordinates of one point, as text.</summary>
        private static string Coords(double[] p)
        {
            return p == null ? "" : string.Join(",", p.Select(v => v.ToString("R", CultureInfo.InvariantCulture)).ToArray());
        }

        /// <summary>Assemble the rows in the same shape as the snapshot tallies -
        /// empty rows dropped, unregistered included, registered rows first, then
        /// by category, name and variant.</summary>
        public List<CountRow> Rows()
        {
            var list = new List<CountRow>();
            // Each border's lay, and the borders each band key belongs to.
            var borderLay = new Dictionary<string, string>(StringComparer.Ordinal);
            var bandBorders = new Dictionary<string, List<string>>();
            // Border lays are gathered from the non-band hatches, and each band key's border ids
            // from its band hatches. Each band key is then given the lays of its own borders.
            foreach (var kv in _byHandle)
            {
                var c = kv.Value; if (c == null) continue;
                if (c.BorderId != null && c.BorderLay != null) borderLay[c.BorderId] = c.BorderLay;
                if (c.BandBorder != null && c.Key != null)
                {
                    List<string> l; if (!bandBorders.TryGetValue(c.Key, out l)) bandBorders[c.Key] = l = new List<string>();
                    // A border is listed once per key even when several band hatches name it.
                    if (l.IndexOf(c.BandBorder) < 0) l.Add(c.BandBorder);
                }
            }
            Func<string, string> strJoin = gk0 =>
            {
                List<string> ids; if (!bandBorders.TryGetValue(gk0, out ids)) return "";
                string o = "";
                // A band whose border has no lay recorded among tracked hatches adds nothing to
                // the joined lay.
                foreach (var bid in ids) { string lay; if (borderLay.TryGetValue(bid, out lay)) o = StripMeasure.JoinLay(o, lay); }
                return o;
            };
            // Keys come from the quantity, area and length books. A key with only pieces, colours
            // or beds booked, and none of these three, gets no row.
            var all = new HashSet<string>(_tally.Keys);
            foreach (var k in _areaRaw.Keys) all.Add(k);
            foreach (var k in _lenRaw.Keys) all.Add(k);
            // WHAT IS INSIDE EACH BED, MEASURED - mulch spots against the bed loops.
            Dictionary<string, double> indT;
            try
            {
                var bedLoops = new System.Collections.Generic.List<System.Collections.Generic.IList<double[]>>();
                var stakE = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double[]>>();
                foreach (var c in _byHandle.Values)
                {
                    if (c == null) continue;
                    if (c.BedLoops != null && c.BedLoops.Count > 0) bedLoops.Add(c.BedLoops);
                    if (c.MulchSpot != null) stakE.Add(new System.Collections.Generic.KeyValuePair<string, double[]>(c.Key, c.MulchSpot));
                }
                indT = BedMulch.InBeds(stakE, bedLoops);
            }
            catch (Exception ex)
            {
                Fault.Note("LiveTally — the mulch inside the beds was not measured; a bed rule adds it on top", ex);
                indT = new System.Collections.Generic.Dictionary<string, double>();
            }
            foreach (var k in all)
            {
                string nm;
                if (!_nameByKey.TryGetValue(k, out nm)) nm = k;
                Dictionary<string, string> variant;
                _variantByKey.TryGetValue(k, out variant);
                int q; _tally.TryGetValue(k, out q);
                double areaRaw; _areaRaw.TryGetValue(k, out areaRaw);
                double area = areaRaw * _areaFactor;
                double lenRaw; _lenRaw.TryGetValue(k, out lenRaw);
                double len = lenRaw * _mpu;
                long pI; _pieces.TryGetValue(k, out pI);
                long pcI; _piecesCut.TryGetValue(k, out pcI);
                int pe; _piecesEst.TryGetValue(k, out pe);
                int an; _areaN.TryGetValue(k, out an);
                // A row needs a nonzero quantity or a positive area or length. This drops keys
                // whose values have cancelled to nothing.
                if (q == 0 && area <= 0 && len <= 0) continue;
                LandscapeSuite.Data.BlockDef d;
                if (_byName != null && _byName.TryGetValue(nm, out d))
                {
                    string parentName = "";
                    string parentId;
                    if (_parent.TryGetValue(d.CategoryId, out parentId)) _catName.TryGetValue(parentId, out parentName);
                    string catName;
                    _catName.TryGetValue(d.CategoryId, out catName);
                    // Only a registered type on the project's list is filed under its shelf.
                    bool inBand = CountEngineProject.OnProject(d.Id);
                    list.Add(new CountRow
                    {
                        Category = inBand ? CountEngine.ShelfPath(parentName, catName) : "— not on the project's list —",
                        Id = d.Id, Name = d.Name, Units = d.Units ?? "?",
                        Description = d.Description ?? "",
                        Qty = q, Areas = Math.Max(0, an),
                        IsArea = area > 0, AreaM2 = area,
                        IsLinear = len > 0, LengthM = len,
                        Registered = inBand, Variant = variant,
                        Pieces = pI, PiecesCut = pcI, PiecesEstimated = pe > 0,
                        PiecesByColour = ColourText(k), PiecesBySize = SizeText(k), Hosts = HostsText(k),
                        PiecesBy = ByText(k), PlantBeds = BedsText(k), Part = PartOf(k),
                        StripLengthM = StripOf(k) * _mpu,
                        BandLay = PartOf(k) == "band" ? strJoin(k) : "",
                        AreaInBedsM2 = (indT.ContainsKey(k) ? indT[k] : 0) * _areaFactor,
                    });
                }
                else
                {
                    list.Add(new CountRow
                    {
                        Category = "— unregistered —", Name = nm, Units = "",
                        Description = "", Qty = q, Areas = Math.Max(0, an),
                        IsArea = area > 0, AreaM2 = area,
                        IsLinear = len > 0, LengthM = len,
                        Registered = false, Variant = variant,
                        Pieces = pI, PiecesCut = pcI, PiecesEstimated = pe > 0,
                        PiecesByColour = ColourText(k), PiecesBySize = SizeText(k), Hosts = HostsText(k),
                        PiecesBy = ByText(k), PlantBeds = BedsText(k), Part = PartOf(k),
                        StripLengthM = StripOf(k) * _mpu,
                        BandLay = PartOf(k) == "band" ? strJoin(k) : "",
                    });
                }
            }
            // Registered rows come first; then rows sort by category, name and variant order.
            return list.OrderBy(r => !r.Registered ? 1 : 0).ThenBy(r => r.Category)
                       .ThenBy(r => r.Name).ThenBy(r => CountEngine.VariantSort(r.Variant)).ToList();
        }

        // ---- what the classification is bound to ----
        private Dictionary<string, LandscapeSuite.Data.BlockDef> _byName;
        private Dictionary<string, string> _catName;
        private Dictionary<string, string> _parent;
        private HashSet<string> _variantCatIds;
        private int _untracked;
        private int _unclassified;
        private int _unjudged;
        private Autodesk.AutoCAD.DatabaseServices.Database _bedDb;

        // ---- the tally ----
        private readonly Dictionary<string, int> _tally = new Dictionary<string, int>();
        private readonly Dictionary<string, double> _areaRaw = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _lenRaw = new Dictionary<string, double>();
        private readonly Dictionary<string, int> _areaN = new Dictionary<string, int>();
        // PIECES OF STOCK
        private readonly Dictionary<string, long> _pieces = new Dictionary<string, long>();
        private readonly Dictionary<string, long> _piecesCut = new Dictionary<string, long>();
        // tracked hatches whose quantity came from an estimate
        private readonly Dictionary<string, int> _piecesEst = new Dictionary<string, int>();
        // PIECES BY COLOUR
        private readonly Dictionary<string, Dictionary<string, long>> _byColour = new Dictionary<string, Dictionary<string, long>>();
        // PIECES BY SIZE - key -> size token -> counts
        private readonly Dictionary<string, Dictionary<string, long[]>> _bySize = new Dictionary<string, Dictionary<string, long[]>>();
        // The host apportionment text per key.
        private readonly Dictionary<string, string> _hosts = new Dictionary<string, string>();
        // PIECES BY - key -> the piece tally booked on the hatches.
        private readonly Dictionary<string, LandscapeSuite.Core.Borders.PieceTally> _by =
            new Dictionary<string, LandscapeSuite.Core.Borders.PieceTally>();
        private readonly Dictionary<string, string> _nameByKey = new Dictionary<string, string>();
        private readonly Dictionary<string, Dictionary<string, string>> _variantByKey =
            new Dictionary<string, Dictionary<string, string>>();
        // Which key each tracked object feeds - what makes removal exact.
        private readonly Dictionary<string, Contribution> _byHandle =
            new Dictionary<string, Contribution>(StringComparer.Ordinal);
        // The part each key is filed under.
        private readonly Dictionary<string, string> _partByKey = new Dictionary<string, string>();
        // What each key's hatches measure for stripping.
        private readonly Dictionary<string, double> _stripRaw = new Dictionary<string, double>();

        private double _mpu = 1.0;
        private double _areaFactor = 1.0;         // metres per unit, squared
        // PLANTED BEDS - key -> bed texts.
        private readonly Dictionary<string, List<string>> _beds = new Dictionary<string, List<string>>();
        private double _bedMpu = -1.0;
        // MOTIF STONES - key -> stone name -> count.
        private readonly Dictionary<string, Dictionary<string, long>> _stones = new Dictionary<string, Dictionary<string, long>>();

        /// <summary>What one tracked object added to the tally.</summary>
        private class Contribution
        {
            public string Key;
            public int Qty;
            public double AreaRaw;
            public int AreaN;
            public double LenRaw;
            public long Pieces;
            public long PiecesCut;
            public bool PiecesEst;
            public string ByColour;
            public string BySize;
            public string Host;
            public string By;
            public string Bed;
            public double StripRaw;
            public string BandBorder;
            public string BorderId;
            public string BorderLay;
            public List<double[]> BedLoops;
            public double[] MulchSpot;
        }
    }
}
