/*
 * Turns every entity of one paper space block into paper-space primitives (lines, fills, texts and
 * hatches) and keeps them per ObjectId, so that a later Update re-reads only the entities that
 * changed. ReadSpace and Update hold the caller's transaction in _tr, take the draw order, and
 * pass each entity through Read into Convert, which dispatches on the entity's type. Block
 * references, dimensions and multileaders recurse through Contents, and each level resolves
 * colour, weight, linetype and transparency against its parent's Inherited values. Xref databases
 * are read through one open-close transaction per database in Get, and EndXrefs, in the finally of
 * both entry points, commits those transactions and empties the per-read caches. A hatch's lines
 * come from its pattern definitions, from a matching .pat file when it has too many lines, or from
 * AutoCAD's exploded lines when a check finds its definitions explain too few of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core.Laying;
using Lay = LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>
    /// AutoCAD read for printed layouts: every entity of a paper space block is read once into
    /// paper-space primitives and kept by ObjectId; the live document asks only about what changed
    /// and re-reads just that (<see cref="Update"/>). The print is then drawn from the index.
    ///
    /// One entity in, pieces out, and nested reading until the nesting runs out:
    ///   - block contents are placed with @Entity.GetTransformedCopy@;
    ///   - a block reference is replaced by what is drawn in its definition, its attributes on top;
    ///   - a resolved xref is followed into its own database.
    /// Colour, weight, linetype and transparency ByLayer resolve through the object's own layer;
    /// ByBlock and layer-0 content take the insert's values. Wipeouts become white masks, images
    /// and OLE objects named boxes.
    /// </summary>
    internal sealed class LensPrintRead : IDisposable
    {
        /// <summary>
        /// Counts entities, not primitives: Read stores an entry for every id it reads, even one
        /// that drew nothing.
        /// </summary>
        public int Indexed { get { return _byId.Count; } }
        /// <summary>
        /// Recomputed by Count at the end of each ReadSpace and Update; All uses it as the initial
        /// capacity of its list.
        /// </summary>
        public int PrimCount { get; private set; }
        /// <summary>
        /// One top-level entity's draw-order slot and every primitive it produced, including those
        /// from its nested content.
        /// </summary>
        private sealed class Entry
        {
            public int Order;
            public List<PaperPrim> Prims = new List<PaperPrim>();
        }
        /// <summary>
        /// Resolved drawing properties handed from a container to its content; the defaults (ACI 7,
        /// white, weight 25, no linetype, layer "0") stand where nothing else resolves.
        /// </summary>
        private sealed class Inherited
        {
            /// <summary>
            /// Rgb holds 0xRRGGBB, and Aci is -1 when the colour is a true colour (see Colour);
            /// Transp is a percentage from 0 to 100.
            /// </summary>
            public int Aci = 7, Rgb = 16777215, Lw = 25, Transp;
            public ObjectId Lt;
            public double LtScale = 1;
            public bool Hidden;
            public string Layer = "0", Xref = "";
            /// <summary>
            /// Copies everything except Hidden, which stays false, and replaces the xref name, so
            /// an xref's content starts visible and tagged with that xref; a null name becomes "".
            /// </summary>
            public Inherited Into(string xref)
            {
                return new Inherited
                {
                    Aci = Aci,
                    Rgb = Rgb,
                    Lw = Lw,
                    Transp = Transp,
                    Lt = Lt,
                    LtScale = LtScale,
                    Layer = Layer,
                    Xref = xref ?? "",
                };
            }
        }
        private readonly Database _db;
        private readonly Core.PlotStyleFile _ctb;
        /// <summary>
        /// Passed to LensPrint.WeightMm with every resolved lineweight.
        /// </summary>
        private readonly int _lwDefault;
        /// <summary>
        /// Sampling step for bulges and curves; the constructor floors it at 1e-9 so that the
        /// division in AddCurve can never be by zero.
        /// </summary>
        private readonly double _chord;
        /// <summary>
        /// Millimetres per drawing unit; it turns polyline constant widths into mm and NamedBox's
        /// 2.5 mm label height into drawing units.
        /// </summary>
        private readonly double _paperMmPerUnit;
        /// <summary>
        /// Multiplies every linetype's dashes and text elements, together with the entity's own
        /// linetype scale (see Dashes).
        /// </summary>
        private readonly double _ltFactor;
        private readonly bool _wipeoutFrame;
        /// <summary>
        /// Convert and Contents test this before adding, so one entity's list can end slightly
        /// above the cap but stops growing once it is passed.
        /// </summary>
        public const int PrimCap = 20000;
        public const int Deepest = 8;
        /// <summary>
        /// The index, replaced per id by Read and emptied by ReadSpace; PrimsOf, All and Count read
        /// it.
        /// </summary>
        private readonly Dictionary<ObjectId, Entry> _byId = new Dictionary<ObjectId, Entry>();
        /// <summary>
        /// Draw-order slot per id from ReadOrder; ids missing from it are given _nextOrder in Read.
        /// </summary>
        private readonly Dictionary<ObjectId, int> _order = new Dictionary<ObjectId, int>();
        private int _nextOrder;
        /// <summary>
        /// Only set while ReadSpace or Update runs; Get, HostLayer and Read depend on it, and it is
        /// null again once either call returns.
        /// </summary>
        private Transaction _tr;
        /// <summary>
        /// Scratch state that Dashes sets for the entity being converted and AddLine copies onto
        /// each line; AddLeader clears it so that leader lines stay solid.
        /// </summary>
        private double[] _dash;
        /// <summary>
        /// Called once for each top-level entity Read opens, whether or not it is visible; its
        /// exceptions are swallowed.
        /// </summary>
        public Action<Entity> Seen;
        public List<AnnotationScale> AnnoScales;
        public AnnotationScale CurrentScale;
        /// <summary>
        /// One open-close transaction per foreign (xref) database, keyed by the database's
        /// unmanaged pointer, started on first use in Get and committed in EndXrefs.
        /// </summary>
        private readonly Dictionary<IntPtr, Transaction> _xtrs = new Dictionary<IntPtr, Transaction>();
        /// <summary>
        /// Layer records by id, across host and xref databases; a null result is cached as well.
        /// </summary>
        private readonly Dictionary<ObjectId, LayerTableRecord> _layers = new Dictionary<ObjectId, LayerTableRecord>();
        /// <summary>
        /// Host layers by name, compared case-insensitively; names the host does not have are
        /// cached as null so that the layer table is asked once per name.
        /// </summary>
        private readonly Dictionary<string, LayerTableRecord> _hostLayers = new Dictionary<string, LayerTableRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unscaled dashes per linetype id; null is cached for continuous or unreadable linetypes.
        /// </summary>
        private readonly Dictionary<ObjectId, double[]> _patterns = new Dictionary<ObjectId, double[]>();
        private readonly Dictionary<ObjectId, string[]> _fonts = new Dictionary<ObjectId, string[]>();
        /// <summary>
        /// Names of linetypes that carry text or shape elements, collected over the instance's
        /// lifetime and never cleared here.
        /// </summary>
        public readonly SortedSet<string> Complex = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts of objects shown only as named boxes, under the keys "images" and "OLE objects".
        /// </summary>
        public readonly SortedDictionary<string, int> AsBoxes = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public readonly SortedSet<string> Xrefs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Xref block name to file path; the first path recorded for a name is kept.
        /// </summary>
        public readonly Dictionary<string, string> XrefFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When set, resolved xrefs are listed in Xrefs and XrefFiles but their contents are not
        /// drawn.
        /// </summary>
        public bool SkipXrefs;
        /// <summary>
        /// Text elements and shape counts per linetype id, filled together with _patterns in
        /// Dashes.
        /// </summary>
        private readonly Dictionary<ObjectId, List<LtText>> _ltTexts = new Dictionary<ObjectId, List<LtText>>();
        private readonly Dictionary<ObjectId, int> _ltShapes = new Dictionary<ObjectId, int>();
        private List<LtText> _texts;
        private int _shapes;
        /// <summary>
        /// Leader-block attributes whose value could not be found for the leader; they are not
        /// drawn.
        /// </summary>
        public int TagWordsUnknown;
        /// <summary>
        /// Multileaders with MText content met in this read; that content is not drawn.
        /// </summary>
        public int LeaderTextsLeft;
        /// <summary>
        /// Messages from the hatch checks and from hatches that could not be drawn; ReadSpace
        /// empties it.
        /// </summary>
        public readonly List<string> Checks = new List<string>();
        /// <summary>
        /// Hatches with more pattern lines than this take their lines from a .pat file, and Checked
        /// does not test family lists longer than this.
        /// </summary>
        public const int MaxPatternLinesAsked = 256;
        /// <summary>
        /// At most this many hatches per read are exploded to check their lines.
        /// </summary>
        public const int ChecksMost = 3;
        /// <summary>
        /// Checked skips a hatch whose estimated line count falls outside 4 to this value.
        /// </summary>
        public const int CheckLinesMost = 4000;
        /// <summary>
        /// Hatches checked so far; ReadSpace resets it, Update does not, so checks done during
        /// updates count against the same limit.
        /// </summary>
        private int _checked;
        /// <summary>
        /// 0 while undecided, 1 when the hatch origin is not added to the families, and 2 when it
        /// is; the first hatch with an origin that gives a clear answer settles it (see Checked).
        /// </summary>
        private int _originMode;
        /// <summary>
        /// Exploded lines that Checked leaves here when it returns null; AddHatch draws them and
        /// resets the field.
        /// </summary>
        private List<Lay.LayPt[]> _own;
        /// <summary>
        /// Shared by all instances and guarded by a lock; LinesFromFile empties it completely once
        /// it holds 16 keys.
        /// </summary>
        private static readonly Dictionary<string, List<Core.PatWriter.Line>> _fileLines = new Dictionary<string, List<Core.PatWriter.Line>>();
        /// <summary>
        /// A non-positive paperMmPerUnit or ltFactor becomes 1, so that scaling never zeroes or
        /// flips the output.
        /// </summary>
        public LensPrintRead(Database db, Core.PlotStyleFile ctb, int lwDefault,
            double chord, double paperMmPerUnit, double ltFactor = 1, bool wipeoutFrame = false)
        {
            _db = db;
            _ctb = ctb;
            _lwDefault = lwDefault;
            _paperMmPerUnit = paperMmPerUnit > 0 ? paperMmPerUnit : 1;
            _ltFactor = ltFactor > 0 ? ltFactor : 1;
            _chord = Math.Max(1e-9, chord);
            _wipeoutFrame = wipeoutFrame;
        }
        /// <summary>
        /// Empties the caches and the index; the xref transactions are ended by EndXrefs at the end
        /// of each read, not here.
        /// </summary>
        public void Dispose()
        {
            _layers.Clear();
            _hostLayers.Clear();
            _fonts.Clear();
            _byId.Clear();
        }
        /// <summary>Reads every entity of one space block and keeps it indexed by id.</summary>
        public void ReadSpace(Transaction tr, ObjectId spaceId)
        {
            // The read starts from an empty index; the statistics are reset next so that they
            // describe this read only.
            _tr = tr;
            try
            {
                _byId.Clear();
                _order.Clear();
                _nextOrder = 0;
                _checked = 0;
                _originMode = 0;
                Checks.Clear();
                TagWordsUnknown = 0;
                LeaderTextsLeft = 0;
                BlockTableRecord space = tr.GetObject(spaceId, OpenMode.ForRead) as BlockTableRecord;
                // An id that is not a block table record leaves the index empty, and EndXrefs
                // still runs in the finally.
                if (space == null) return;
                // The order comes first so that Read can give each entity its slot; the entities
                // are then read in the block's own iteration order.
                ReadOrder(space);
                foreach (ObjectId id in space) Read(id);
                Count();
            }
            finally { EndXrefs(); _tr = null; }
        }
        /// <summary>
        /// Re-reads exactly the entities that changed, keeping the rest of the index untouched, and
        /// brings every kept entry's draw order up to date. Returns how many entities were re-read.
        /// </summary>
        public int Update(Transaction tr, ObjectId spaceId, ICollection<ObjectId> changed)
        {
            // An empty or null set returns 0 without using the transaction or touching the index.
            if (changed == null || changed.Count == 0) return 0;
            _tr = tr;
            int n = 0;
            try
            {
                BlockTableRecord space = tr.GetObject(spaceId, OpenMode.ForRead) as BlockTableRecord;
                // The draw order is taken again, since insertions and DRAWORDER changes shift the
                // slots of entities that are not re-read.
                if (space != null) ReadOrder(space);
                foreach (ObjectId id in changed)
                {
                    // Removed first, so that an erased entity, one in another database, or one now
                    // owned by another block drops out of the index.
                    _byId.Remove(id);
                    if (id.IsNull || id.IsErased || id.Database != _db) continue;
                    try
                    {
                        Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                        if (ent == null || ent.OwnerId != spaceId) continue;
                        Read(id);
                        n++;
                    }
                    catch { }
                }
                // Kept entries are restamped with their new slots; for example, an entity sent
                // from slot 40 to slot 0 by DRAWORDER gets Order 0 on all its primitives without
                // being re-read.
                foreach (KeyValuePair<ObjectId, Entry> kv in _byId)
                {
                    int ord;
                    if (_order.TryGetValue(kv.Key, out ord) && ord != kv.Value.Order)
                    {
                        kv.Value.Order = ord;
                        foreach (PaperPrim p in kv.Value.Prims) p.Order = ord;
                    }
                }
                Count();
            }
            finally { EndXrefs(); _tr = null; }
            return n;
        }
        /// <summary>
        /// Sums the primitives over all entries into PrimCount.
        /// </summary>
        private void Count()
        {
            int n = 0;
            foreach (Entry e in _byId.Values) n += e.Prims.Count;
            PrimCount = n;
        }
        /// <summary>
        /// Slots follow the space's DrawOrderTable when it can be read; otherwise, or if reading
        /// throws, they follow the block's iteration order. _nextOrder is set one past the last
        /// slot either way.
        /// </summary>
        private void ReadOrder(BlockTableRecord space)
        {
            _order.Clear();
            try
            {
                DrawOrderTable dot = _tr.GetObject(space.DrawOrderTableId, OpenMode.ForRead) as DrawOrderTable;
                if (dot != null)
                {
                    ObjectIdCollection full = dot.GetFullDrawOrder(0);
                    int n = 0;
                    foreach (ObjectId id in full) _order[id] = n++;
                    _nextOrder = n;
                    return;
                }
            }
            catch { }
            int k = 0;
            foreach (ObjectId id in space) _order[id] = k++;
            _nextOrder = k;
        }
        /// <summary>
        /// An id without a slot gets the next free one, so an entity missing from the draw order
        /// sorts after every known one.
        /// </summary>
        private void Read(ObjectId id)
        {
            Entry e = new Entry();
            int ord;
            if (!_order.TryGetValue(id, out ord)) ord = _nextOrder++;
            e.Order = ord;
            // nested marks entities whose drawing comes from other objects (block references,
            // dimensions, multileaders); foreign marks those without the suite's xdata.
            bool nested = false;
            bool foreign = true;
            try
            {
                Entity ent = _tr.GetObject(id, OpenMode.ForRead) as Entity;
                nested = ent is BlockReference || ent is Dimension || ent is MLeader;
                if (ent != null)
                {
                    foreign = !SuiteOwned(ent);
                    // An invisible entity produces no primitives but is still indexed.
                    if (ent.Visible) Convert(ent, null, e.Prims, 0);
                    if (Seen != null) try { Seen(ent); } catch { }
                    // Only top-level texts get annotative data; texts inside blocks never pass
                    // through here.
                    if (ent is DBText || ent is MText) if (AnnoScales != null) Annotative(ent, e.Prims);
                }
            }
            catch (Exception ex) { Core.Fault.Note("LensPrintRead — an entity was not read for As It Prints", ex); }
            string handle = "";
            try { handle = id.Handle.ToString(); } catch { handle = ""; }
            // Every primitive, nested ones included, takes the top-level entity's slot, handle and
            // flags, so a block's content sorts and is picked as one unit.
            foreach (PaperPrim p in e.Prims)
            {
                p.Order = ord;
                p.Source = handle;
                p.Nested = nested;
                p.Foreign = foreign;
            }
            _byId[id] = e;
        }
        /// <summary>True when the object carries xdata of one of the suite's own applications.</summary>
        internal static bool SuiteOwned(DBObject o)
        {
            // Scans the xdata for application-name entries (type code 1001) and answers true on
            // the first one LayoutMarks recognises; any exception answers false.
            try
            {
                using (ResultBuffer rb = o.XData)
                {
                    if (rb == null) return false;
                    foreach (TypedValue tv in rb)
                        if (tv.TypeCode == 1001 && Core.Laying.LayoutMarks.IsSuiteApp(tv.Value as string)) return true;
                }
            }
            catch { }
            return false;
        }
        // An annotative text: the scales it has a context for, and its paper height at the
        // current scale.
        private void Annotative(Entity e, List<PaperPrim> prims)
        {
            // The scales list holds each given scale the text has a context for, and the paper
            // height is the stored height times the current scale when a context for that scale
            // exists.
            try
            {
                if (e.Annotative != AnnotativeStates.True) return;
                List<double> scales = new List<double>();
                foreach (AnnotationScale c in AnnoScales)
                    try { if (c != null && e.HasContext(c)) scales.Add(c.Scale); } catch { }
                double paper = 0, keyed = 0;
                DBText dt = e as DBText;
                MText mt = e as MText;
                if (dt != null) keyed = dt.Height;
                else if (mt != null) keyed = mt.TextHeight;
                try { if (CurrentScale != null && e.HasContext(CurrentScale)) paper = keyed * CurrentScale.Scale; }
                catch { paper = 0; }
                // Each text primitive scales the paper height by its own height relative to the
                // entity's; for example, with a height of 2.5 and a current scale of 0.5, paper is
                // 1.25, and a primitive of height 2.5 gets AnnoPaperH 1.25. Without a context at
                // the current scale the value is 0.
                foreach (PaperPrim p in prims)
                    if (p.Kind == PaperKind.Text)
                    {
                        p.AnnoScales = scales.ToArray();
                        p.AnnoPaperH = paper > 0 && keyed > 0 ? paper * (p.Height / keyed) : 0;
                    }
            }
            catch { }
        }
        /// <summary>What one hatch amounts to, beside its lines.</summary>
        private static void HatchFacts(Hatch h, PaperPrim p)
        {
            // Each fact is read on its own, and a failing read leaves that fact empty or zero
            // rather than dropping the hatch.
            try { p.Pattern = h.PatternName ?? ""; } catch { p.Pattern = ""; }
            try { p.PatScale = h.PatternScale; } catch { p.PatScale = 0; }
            try
            {
                ResultBuffer rb = h.GetXDataForApplication("LS_PLANT");
                if (rb != null)
                {
                    // Only string entries (type code 1000) are counted: the first becomes ItemId
                    // and the second Item, and reading stops there.
                    int i = 0;
                    foreach (TypedValue tv in rb)
                    {
                        if (tv.TypeCode != 1000) continue;
                        if (i == 0) p.ItemId = tv.Value as string ?? "";
                        else if (i == 1) { p.Item = tv.Value as string ?? ""; break; }
                        i++;
                    }
                }
            }
            catch { }
            try { p.Laid = LayHatch.IsTrueSize(h); }
            catch { p.Laid = false; }
            // Tile sizes are set only for hatches LayHatch reports as true size: first from the
            // stored record's spec when both sizes are positive, otherwise from TrueSizeLook by
            // pattern name; on failure they stay as they were.
            if (p.Laid)
                try
                {
                    LayRecord lr = LayHatch.Read(h);
                    if (lr != null && lr.Spec != null && lr.Spec.L > 0 && lr.Spec.W > 0)
                    { p.TileL = lr.Spec.L; p.TileW = lr.Spec.W; }
                    else
                    {
                        double l, w;
                        if (Core.Lay.TrueSizeLook.TileOf(p.Pattern, out l, out w))
                        { p.TileL = l; p.TileW = w; }
                    }
                }
                catch { }
        }
        /// <summary>The paper-space primitives one entity drew.</summary>
        public List<PaperPrim> PrimsOf(ObjectId id)
        {
            // Returns a copy, so the caller cannot change the index; an unknown id gives an empty
            // list.
            Entry e;
            if (!_byId.TryGetValue(id, out e)) return new List<PaperPrim>();
            return new List<PaperPrim>(e.Prims);
        }
        /// <summary>
        /// The list is flattened in dictionary order and is not sorted by draw order; each
        /// primitive carries its Order for that.
        /// </summary>
        public List<PaperPrim> All()
        {
            List<PaperPrim> all = new List<PaperPrim>(PrimCount);
            foreach (Entry e in _byId.Values) all.AddRange(e.Prims);
            return all;
        }
        private DBObject Get(ObjectId id)
        {
            // A null id gives null; a host id (or one with no database) is opened through the
            // caller's transaction.
            if (id.IsNull) return null;
            Database db = id.Database;
            if (db == null || db == _db) return _tr.GetObject(id, OpenMode.ForRead);
            Transaction xtr;
            // Any other database is an xref: its open-close transaction is started on first use
            // and reused until EndXrefs.
            if (!_xtrs.TryGetValue(db.UnmanagedObject, out xtr))
            {
                xtr = db.TransactionManager.StartOpenCloseTransaction();
                _xtrs[db.UnmanagedObject] = xtr;
            }
            return xtr.GetObject(id, OpenMode.ForRead);
        }
        /// <summary>
        /// Commits and disposes each xref transaction and ignores failures; the caches are cleared
        /// as well, because their records and ids belong to this read's transactions.
        /// </summary>
        private void EndXrefs()
        {
            foreach (Transaction xtr in _xtrs.Values)
                try { xtr.Commit(); xtr.Dispose(); } catch { }
            _xtrs.Clear();
            _layers.Clear();
            _hostLayers.Clear();
            _fonts.Clear();
            _patterns.Clear();
            _ltTexts.Clear();
            _ltShapes.Clear();
        }
        private void Convert(Entity e, Inherited parent, List<PaperPrim> into, int depth)
        {
            // The depth limit stops runaway nesting, and the cap stops one entity from growing
            // without bound.
            if (e == null || into.Count > PrimCap || depth > 16) return;
            Inherited me;
            // Hidden content ends here, before colour or linetype is worked out.
            if (!Resolve(e, parent, out me) || me.Hidden) return;
            // Colour goes through the plot style table first and transparency second, giving the
            // RGB as it would print.
            int rgb = Core.Laying.LensPrint.Transparent(Core.Laying.LensPrint.PaperRgb(_ctb, me.Aci, me.Rgb), me.Transp);
            double wmm = Core.Laying.LensPrint.WeightMm(me.Lw, _lwDefault);
            // Set for each entity before any Add call, since AddLine copies it onto the lines.
            _dash = Dashes(me);
            // Wipeout derives from RasterImage, so it must be tested before the image branch or
            // wipeouts would become image boxes.
            Wipeout wo = e as Wipeout;
            if (wo != null) { AddWipeout(wo, into, wmm, rgb, me); return; }
            RasterImage img = e as RasterImage;
            if (img != null) { AddImage(img, into, me); return; }
            // An OLE object is shown as a named box in its own extents.
            if (e is Ole2Frame) { AddBox(e, into, "OLE", me); return; }
            // Line and Polyline are tested before the general Curve branch at the end, which would
            // otherwise take them.
            Line ln = e as Line;
            if (ln != null)
            {
                AddLine(into, new Lay.LayPt[] { P(ln.StartPoint), P(ln.EndPoint) }, false, wmm, rgb, me);
                return;
            }
            Polyline pl = e as Polyline;
            if (pl != null) { AddPolyline(pl, into, wmm, rgb, me); return; }
            Hatch h = e as Hatch;
            if (h != null) { AddHatch(h, into, wmm, rgb, me); return; }
            // AttributeDefinition and AttributeReference derive from DBText, so both must come
            // before the DBText branch.
            AttributeDefinition def = e as AttributeDefinition;
            if (def != null)
            {
                // Only a constant, visible definition prints its own text.
                bool cons = false;
                try { cons = def.Constant && !def.Invisible; } catch { cons = false; }
                if (cons && !string.IsNullOrWhiteSpace(def.TextString))
                    into.Add(DbText(def, rgb, me, null));
                return;
            }
            AttributeReference attr = e as AttributeReference;
            if (attr != null)
            {
                // A hidden attribute draws nothing; a visible one may turn into several texts (see
                // AddAttribute).
                bool inv = false;
                try { inv = attr.Invisible; } catch { inv = false; }
                if (!inv) AddAttribute(attr, attr.TextString, rgb, me, null, into);
                return;
            }
            DBText t = e as DBText;
            if (t != null)
            {
                // Blank or whitespace-only text adds nothing.
                if (!string.IsNullOrWhiteSpace(t.TextString)) into.Add(DbText(t, rgb, me, null));
                return;
            }
            MText mt = e as MText;
            if (mt != null) { AddMText(mt, into, rgb, me, null); return; }
            Solid sld = e as Solid;
            if (sld != null)
            {
                try
                {
                    // A solid stores its corners crosswise (0, 1, 2, 3 as a Z), so taking 0, 1, 3,
                    // 2 gives a ring that runs around the outline.
                    Lay.LayPt[] r = new Lay.LayPt[]
                    {
                        P(sld.GetPointAt(0)), P(sld.GetPointAt(1)),
                        P(sld.GetPointAt(3)), P(sld.GetPointAt(2))
                    };
                    List<IList<Lay.LayPt>> lp = new List<IList<Lay.LayPt>>();
                    lp.Add(r);
                    // The ring becomes the fill pieces LayLoops.Fill returns, each in the resolved
                    // colour; any failure drops the solid.
                    foreach (Lay.LayPt[] fr in Core.Laying.LayLoops.Fill(lp))
                        into.Add(new PaperPrim { Kind = PaperKind.Fill, Pts = fr, Rgb = rgb, Layer = me.Layer }.Boxed());
                }
                catch { }
                return;
            }
            Viewport vp = e as Viewport;
            if (vp != null) { AddViewport(vp, into, wmm, rgb, me); return; }
            BlockReference br = e as BlockReference;
            // A top-level block reference starts from the identity transform, and its primitives
            // are already in paper space.
            if (br != null) { AddBlock(br, me, into, depth, Matrix3d.Identity); return; }
            Dimension dim = e as Dimension;
            if (dim != null)
            {
                // A dimension is drawn from its own block; its texts are marked as dimension texts.
                try
                {
                    BlockTableRecord dbt = Get(dim.DimBlockId) as BlockTableRecord;
                    if (dbt != null)
                    {
                        // Only the texts this dimension added, counted from mark, are flagged, not
                        // earlier primitives in the same list.
                        int mark = into.Count;
                        foreach (ObjectId cid in dbt)
                        {
                            Entity ce = Get(cid) as Entity;
                            if (ce != null) Convert(ce, me, into, depth + 1);
                        }
                        for (int k = mark; k < into.Count; k++)
                            if (into[k].Kind == PaperKind.Text) into[k].InDimension = true;
                    }
                }
                catch { }
                return;
            }
            MLeader ml = e as MLeader;
            if (ml != null) { AddLeader(ml, me, into, depth, Matrix3d.Identity); return; }
            Curve c = e as Curve;
            // Whatever other curve is left (arcs, circles, ellipses, splines and older polylines)
            // is sampled by AddCurve; any other entity type adds nothing.
            if (c != null) { AddCurve(c, into, wmm, rgb, me); return; }
        }
        /// <summary>ByBlock/ByLayer/linetype resolution: layer-0 content takes the insert's values, other
        /// content its layer's. Frozen, off and unplottable layers hide. A layer of an xref resolves
        /// through the host's Xref|Layer when there is one.</summary>
        private bool Resolve(Entity e, Inherited parent, out Inherited me)
        {
            // Always returns true, and hiding is carried in me.Hidden; the xref name passes from
            // parent to child.
            me = new Inherited { Xref = parent != null ? parent.Xref : "" };
            LayerTableRecord layer = null;
            string layerName = "0";
            try { layer = LayerOf(e, me.Xref, out layerName); }
            catch { layer = null; }
            // rel marks content on layer 0, which takes its parent's layer, colour, weight,
            // linetype and transparency wherever those are ByLayer.
            bool rel = string.Equals(layerName, "0", StringComparison.OrdinalIgnoreCase);
            // Layer-0 content is reported under its container's layer; for example, a block
            // inserted on "Walls" with content on layer 0 gives primitives on "Walls".
            me.Layer = rel && parent != null ? parent.Layer : layerName;
            // A hidden layer hides an entity unless it is on layer 0 inside a container; for
            // example, with layer 0 frozen and the insert on a visible layer, the content still
            // shows.
            if (layer != null && IsHidden(layer))
            {
                if (!rel || parent == null) { me.Hidden = true; return true; }
            }
            // Layer-0 content follows its container's hidden state instead.
            if (rel && parent != null && parent.Hidden) { me.Hidden = true; return true; }
            try
            {
                Color c = e.Color;
                // ByBlock takes the container's colour; a top-level ByBlock has no container and
                // falls to the next branch, where it behaves like ByLayer.
                if (c.IsByBlock && parent != null)
                {
                    me.Aci = parent.Aci;
                    me.Rgb = parent.Rgb;
                }
                else if (c.IsByLayer || c.IsByBlock)
                {
                    // ByLayer on layer 0 inside a container takes the container's colour, just as
                    // a nested layer-0 entity takes its container's layer.
                    if (rel && parent != null) { me.Aci = parent.Aci; me.Rgb = parent.Rgb; }
                    else if (layer != null) Colour(layer.Color, out me.Aci, out me.Rgb);
                }
                else
                    Colour(c, out me.Aci, out me.Rgb);
            }
            catch { me.Aci = 7; me.Rgb = 0xFFFFFF; }
            try
            {
                int w = (int)e.LineWeight;
                // Lineweight resolves like colour, and the check after the resolution turns any
                // ByLayer or ByBlock still left (for example one stored on a layer) into the
                // default weight.
                if (w == (int)LineWeight.ByBlock && parent != null) w = parent.Lw;
                else if (w == (int)LineWeight.ByLayer || w == (int)LineWeight.ByBlock)
                    w = rel && parent != null ? parent.Lw
                        : layer != null ? (int)layer.LineWeight : (int)LineWeight.ByLineWeightDefault;
                if (w == (int)LineWeight.ByLayer || w == (int)LineWeight.ByBlock) w = (int)LineWeight.ByLineWeightDefault;
                me.Lw = w;
            }
            catch { me.Lw = (int)LineWeight.ByLineWeightDefault; }
            try
            {
                // Linetype is resolved by name: top-level ByBlock gives the null id, which Dashes
                // draws as solid; a non-positive linetype scale counts as 1.
                string lt = e.Linetype ?? "";
                if (string.Equals(lt, "ByBlock", StringComparison.OrdinalIgnoreCase))
                    me.Lt = parent != null ? parent.Lt : ObjectId.Null;
                else if (string.Equals(lt, "ByLayer", StringComparison.OrdinalIgnoreCase))
                    me.Lt = rel && parent != null ? parent.Lt : layer != null ? layer.LinetypeObjectId : ObjectId.Null;
                else me.Lt = e.LinetypeId;
                me.LtScale = e.LinetypeScale > 0 ? e.LinetypeScale : 1;
            }
            catch { me.Lt = ObjectId.Null; me.LtScale = 1; }
            try
            {
                // Transparency follows the same ByBlock and ByLayer rules as colour and is kept as
                // a percentage; if reading fails it inherits the container's value.
                Transparency t = e.Transparency;
                if (t.IsByBlock) me.Transp = parent != null ? parent.Transp : 0;
                else if (t.IsByLayer) me.Transp = rel && parent != null ? parent.Transp : layer != null ? Percent(layer.Transparency) : 0;
                else me.Transp = Percent(t);
            }
            catch { me.Transp = parent != null ? parent.Transp : 0; }
            return true;
        }
        /// <summary>
        /// Only alpha-based transparency counts; alpha 255 gives 0 %, alpha 0 gives 100 %, and
        /// alpha 128 gives round(127 × 100 / 255) = 50. Anything else gives 0.
        /// </summary>
        private static int Percent(Transparency t)
        {
            try { if (t.IsByAlpha) return (int)Math.Round((255 - t.Alpha) * 100.0 / 255.0); } catch { }
            return 0;
        }
        /// <summary>A colour's index (-1 for a true colour) and its RGB.</summary>
        private static void Colour(Color c, out int aci, out int rgb)
        {
            // A null colour stays white ACI 7.
            aci = 7;
            rgb = 0xFFFFFF;
            if (c == null) return;
            if (c.IsByAci || c.ColorMethod == ColorMethod.ByAci)
            {
                // The index is clamped to 0–255 before the lookup, and the looked-up value is
                // masked to its low 24 bits.
                aci = c.ColorIndex;
                try { rgb = EntityColor.LookUpRgb((byte)Math.Max(0, Math.Min(255, aci))) & 0xFFFFFF; }
                catch { rgb = 0xFFFFFF; }
                return;
            }
            // A true colour gets index -1 and its channels packed; for example, red 255, green 128
            // and blue 0 give 0xFF8000.
            aci = -1;
            rgb = c.Red << 16 | c.Green << 8 | c.Blue;
        }
        /// <summary>
        /// The layer record is cached by id; host-database entities, entities outside an xref, and
        /// layer 0 return their own record and name unchanged.
        /// </summary>
        private LayerTableRecord LayerOf(Entity e, string xref, out string name)
        {
            name = "0";
            LayerTableRecord ltr;
            if (!_layers.TryGetValue(e.LayerId, out ltr))
            {
                ltr = Get(e.LayerId) as LayerTableRecord;
                _layers[e.LayerId] = ltr;
            }
            if (ltr == null) return null;
            name = ltr.Name ?? "0";
            if (string.IsNullOrEmpty(xref) || e.Database == _db || string.Equals(name, "0", StringComparison.OrdinalIgnoreCase))
                return ltr;
            // An xref layer is looked up in the host as "xref|name"; for example, xref "Site" with
            // layer "Trees" uses the host's "Site|Trees" record when it exists, so overrides made
            // in the host apply.
            LayerTableRecord host = HostLayer(xref + "|" + name);
            if (host != null)
            {
                name = host.Name;
                return host;
            }
            // Without a host record, the name still reads "Site|Trees" while the xref's own record
            // supplies the properties.
            name = xref + "|" + name;
            return ltr;
        }
        /// <summary>
        /// Answers from the cache, misses included, and otherwise asks the host's layer table once
        /// per name.
        /// </summary>
        private LayerTableRecord HostLayer(string name)
        {
            LayerTableRecord ltr;
            if (_hostLayers.TryGetValue(name, out ltr)) return ltr;
            ltr = null;
            try
            {
                LayerTable lt = _tr.GetObject(_db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (lt != null && lt.Has(name))
                    ltr = _tr.GetObject(lt[name], OpenMode.ForRead) as LayerTableRecord;
            }
            catch { ltr = null; }
            _hostLayers[name] = ltr;
            return ltr;
        }
        /// <summary>
        /// Off, frozen or non-plotting layers hide; a layer that cannot be read counts as visible.
        /// </summary>
        private static bool IsHidden(LayerTableRecord l)
        {
            try { return l != null && (l.IsOff || l.IsFrozen || !l.IsPlottable); }
            catch { return false; }
        }
        /// <summary>The linetype's dashes in paper units, with its text elements and shape count kept aside.</summary>
        private double[] Dashes(Inherited me)
        {
            // The scratch text and shape values are cleared first, so an entity without a linetype
            // does not carry the previous entity's extras.
            _texts = null;
            _shapes = 0;
            // A null linetype id (continuous, or ByBlock at the top level) gives null, which means
            // solid.
            if (me == null || me.Lt.IsNull) return null;
            double[] dashes;
            if (!_patterns.TryGetValue(me.Lt, out dashes))
            {
                dashes = null;
                List<LtText> texts = new List<LtText>();
                int shapes = 0;
                try
                {
                    LinetypeTableRecord ltr = Get(me.Lt) as LinetypeTableRecord;
                    // A linetype with no dashes, such as Continuous, is cached as null.
                    if (ltr != null && ltr.NumDashes > 0)
                    {
                        double[] d = new double[ltr.NumDashes];
                        for (int i = 0; i < ltr.NumDashes; i++)
                        {
                            d[i] = ltr.DashLengthAt(i);
                            try
                            {
                                string s = ltr.TextAt(i);
                                ObjectId style = ltr.ShapeStyleAt(i);
                                if (!string.IsNullOrEmpty(s))
                                {
                                    // Text height is the element's scale times the style's fixed
                                    // height when the style has one; a style height of 0 leaves
                                    // the scale as the height.
                                    double height = ltr.ShapeScaleAt(i);
                                    double size = 0;
                                    string[] font = Font(style);
                                    try
                                    {
                                        TextStyleTableRecord ts = Get(style) as TextStyleTableRecord;
                                        if (ts != null) size = ts.TextSize;
                                    }
                                    catch { size = 0; }
                                    if (size > 0) height *= size;
                                    Vector2d off = ltr.ShapeOffsetAt(i);
                                    bool absolute = false;
                                    try { absolute = ltr.ShapeIsUcsOrientedAt(i); } catch { absolute = false; }
                                    texts.Add(new LtText
                                    {
                                        Index = i, Text = s, Height = height, RotRad = ltr.ShapeRotationAt(i),
                                        Ox = off.X, Oy = off.Y, Absolute = absolute, Font = font[0], Shx = font[1] == "shx"
                                    });
                                }
                                else if (!style.IsNull && ltr.ShapeNumberAt(i) != 0) shapes++;
                            }
                            catch { }
                        }
                        if (texts.Count > 0 || shapes > 0) Complex.Add(ltr.Name ?? "?");
                        dashes = d;
                    }
                }
                catch { dashes = null; }
                _patterns[me.Lt] = dashes;
                // The text list is cached as null when there are none, so a lookup gives null
                // either way.
                _ltTexts[me.Lt] = texts.Count > 0 ? texts : null;
                _ltShapes[me.Lt] = shapes;
            }
            if (dashes == null) return null;
            // Both factors are applied each call, because the cache holds unscaled values; for
            // example, a 0.5 dash with _ltFactor 2 and LtScale 0.25 becomes 0.25.
            double k = _ltFactor * me.LtScale;
            List<LtText> kept;
            _ltTexts.TryGetValue(me.Lt, out kept);
            // Copies are made so that scaling never alters the cached text elements.
            if (kept != null)
                _texts = kept.Select(t => new LtText
                {
                    Index = t.Index, Text = t.Text, Height = t.Height * k, RotRad = t.RotRad,
                    Ox = t.Ox * k, Oy = t.Oy * k, Absolute = t.Absolute, Font = t.Font, Shx = t.Shx
                }).ToList();
            // When nothing is cached, TryGetValue sets _shapes to 0.
            _ltShapes.TryGetValue(me.Lt, out _shapes);
            return dashes.Select(x => x * k).ToArray();
        }
        /// <summary>A text style's font: its TrueType face, or its file name and "shx" for a shape font.</summary>
        private string[] Font(ObjectId styleId)
        {
            // Returns a pair of font name and kind; a null style gives an empty pair without
            // caching it.
            if (styleId.IsNull) return new string[] { "", "" };
            string[] f;
            if (_fonts.TryGetValue(styleId, out f)) return f;
            f = new string[] { "", "" };
            try
            {
                TextStyleTableRecord ts = Get(styleId) as TextStyleTableRecord;
                if (ts != null)
                {
                    string face = "";
                    try { face = ts.Font.TypeFace ?? ""; } catch { face = ""; }
                    string file = ts.FileName ?? "";
                    // A TrueType face name wins; otherwise the style's file name is used, marked
                    // "shx" unless it ends in .ttf. For example, "romans.shx" gives {
                    // "romans.shx", "shx" }.
                    if (face.Length > 0) f = new string[] { face, "" };
                    else f = new string[] { Path.GetFileName(file), file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) ? "" : "shx" };
                }
            }
            catch { f = new string[] { "", "" }; }
            _fonts[styleId] = f;
            return f;
        }
        private static Lay.LayPt P(Point3d p)
        {
            // Z is dropped; every primitive is two-dimensional.
            return new Lay.LayPt(p.X, p.Y);
        }
        private PaperPrim Text(Lay.LayPt at, double h, double rotRad, string s, int rgb, ObjectId style,
            double wf, double oblique, Inherited me)
        {
            // The rotation arrives in radians and is stored in degrees, and a non-positive width
            // factor becomes 1.
            string[] font = Font(style);
            return new PaperPrim
            {
                Kind = PaperKind.Text, At = at, Height = h, RotDeg = rotRad * 180.0 / Math.PI, Text = s, Rgb = rgb,
                Font = font[0], Shx = font[1] == "shx", WidthFactor = wf > 0 ? wf : 1, ObliqueRad = oblique, Layer = me.Layer
            }.Boxed();
        }
        private PaperPrim DbText(DBText t, int rgb, Inherited me, Matrix3d? outer = null, string words = null)
        {
            // The alignment modes go to LensPrint.TextAlign, and aligned text is placed at its
            // alignment point; if that cannot be read, it falls back to the insertion point with
            // alignment set to 0.
            int hm = 0, vm = 0;
            try { hm = (int)t.HorizontalMode; vm = (int)t.VerticalMode; } catch { hm = vm = 0; }
            int ha, va;
            bool aligned = Core.Laying.LensPrint.TextAlign(hm, vm, out ha, out va);
            Point3d at = t.Position;
            if (aligned)
                try { at = t.AlignmentPoint; }
                catch { at = t.Position; ha = va = 0; }
            double sc = 1, ang = 0;
            // A null or identity outer means the text is already in place; otherwise the point is
            // moved, the height is scaled by the matrix's scale, and the angle of the transformed
            // X axis is added. For example, scale 2 with a 90° turn makes height 2.5 into 5 and
            // rotation 0 into π/2.
            if (outer.HasValue)
            {
                if (!outer.Value.IsEqualTo(Matrix3d.Identity))
                {
                    at = at.TransformBy(outer.Value);
                    try { sc = outer.Value.GetScale(); } catch { sc = 1; }
                    Vector3d xx = outer.Value.CoordinateSystem3d.Xaxis;
                    ang = Math.Atan2(xx.Y, xx.X);
                }
            }
            // words, when given, replaces the stored text; attribute values and split lines come
            // through it.
            PaperPrim p = Text(P(at), t.Height * sc, t.Rotation + ang, words ?? t.TextString, rgb, t.TextStyleId, t.WidthFactor, t.Oblique, me);
            p.HAlign = ha;
            p.VAlign = va;
            return p.Boxed();
        }

        /// <summary>An attribute's value, as one text or, for a multi-line attribute, one text per line.</summary>
        private void AddAttribute(DBText t, string words, int rgb, Inherited me,
            Matrix3d? outer, List<PaperPrim> into)
        {
            // Null or blank values add nothing; a single-line attribute goes straight to DbText
            // unless its value contains the \P paragraph code.
            if (t == null || string.IsNullOrWhiteSpace(words)) return;
            bool mtext = false;
            try
            {
                AttributeReference ar = t as AttributeReference;
                AttributeDefinition ad = t as AttributeDefinition;
                mtext = ar != null ? ar.IsMTextAttribute
                      : ad != null && ad.IsMTextAttributeDefinition;
            }
            catch { mtext = false; }
            if (!mtext && words.IndexOf("\\P", StringComparison.Ordinal) < 0)
                into.Add(DbText(t, rgb, me, outer, words));
            else
            {
                // The value is reduced to plain text by TableRules.PlainText and split into lines;
                // each one is placed by DbText and then moved.
                string[] lines = Core.Tables.TableRules.PlainText(words).Replace("\r\n", "\n").Split(new char[] { '\n' });
                for (int j = 0; j < lines.Length; j++)
                {
                    // Blank lines are skipped but still counted in j, so the lines after them keep
                    // their spacing.
                    if (lines[j].Trim().Length == 0) continue;
                    PaperPrim p = DbText(t, rgb, me, outer, lines[j]);
                    if (j > 0)
                    {
                        // Line j moves 5/3 of its height times j, perpendicular to its rotation
                        // and downwards; for example, height 3, j = 2 and rotation 0 move it 10
                        // units down. Boxed is called again on the moved text.
                        double step = p.Height * 5.0 / 3.0 * j, rot = p.RotDeg * Math.PI / 180.0;
                        p.At = p.At + new Lay.LayPt(Math.Sin(rot), -Math.Cos(rot)) * step;
                        p.Boxed();
                    }
                    into.Add(p);
                }
            }
        }
        /// <summary>
        /// A multileader: every leader's lines, its dogleg and arrowheads, its block content and
        /// that block's attribute values. An MText content is only counted.
        /// </summary>
        private void AddLeader(MLeader ml, Inherited me, List<PaperPrim> into, int depth, Matrix3d xf)
        {
            // xf places the leader when it sits inside a block; at the top level it is the
            // identity and points are used as stored.
            bool moved = !xf.IsEqualTo(Matrix3d.Identity);
            Func<Point3d, Point3d> tp = p => moved ? p.TransformBy(xf) : p;
            int rgb = Core.Laying.LensPrint.Transparent(Core.Laying.LensPrint.PaperRgb(_ctb, me.Aci, me.Rgb), me.Transp);
            double wmm = Core.Laying.LensPrint.WeightMm(me.Lw, _lwDefault);
            double scale = 1;
            try { scale = ml.Scale; } catch { scale = 1; }
            // A non-positive or NaN scale counts as 1, since !(scale > 0) is also true for NaN.
            if (!(scale > 0)) scale = 1;
            bool content = false;
            ObjectId cid = ObjectId.Null;
            try
            {
                ContentType ct = ml.ContentType;
                content = ct == ContentType.BlockContent;
                if (content) cid = ml.BlockContentId;
                else if (ct == ContentType.MTextContent) LeaderTextsLeft++;
            }
            catch { content = false; }
            Matrix3d arrowT = Matrix3d.Identity;
            double[] box = null;
            BlockTableRecord bt = null;
            if (content && !cid.IsNull)
                try
                {
                    bt = Get(cid) as BlockTableRecord;
                    double cx = 1;
                    try { cx = Math.Abs(ml.BlockScale.X); } catch { cx = 1; }
                    if (cx <= 1e-12) cx = 1;
                    // The content block is placed by the outer transform, then the block position,
                    // then the rotation, then a uniform scale of |BlockScale.X|; a near-zero scale
                    // counts as 1. The content, its box and its attributes all use this matrix.
                    arrowT = xf
                             * Matrix3d.Displacement(ml.BlockPosition.GetAsVector())
                             * Matrix3d.Rotation(ml.BlockRotation, Vector3d.ZAxis, Point3d.Origin)
                             * Matrix3d.Scaling(cx, Point3d.Origin);
                    if (bt != null) box = BlockBox(bt, arrowT);
                }
                catch { bt = null; }
            // Leader lines are drawn solid: the linetype scratch left by the last Convert is
            // cleared.
            _dash = null;
            _texts = null;
            _shapes = 0;
            try
            {
                bool mounted = true;
                // An invisible leader type draws neither lines nor arrows, though its content
                // still draws.
                try { mounted = ml.LeaderLineType != LeaderType.InVisibleLeader; } catch { mounted = true; }
                bool dogleg = false;
                try { dogleg = ml.EnableDogleg; } catch { dogleg = false; }
                double dl = 0;
                try { dl = ml.DoglegLength * scale; } catch { dl = 0; }
                double asz = 0;
                try { asz = ml.ArrowSize * scale; } catch { asz = 0; }
                ObjectId sym = ObjectId.Null;
                try { sym = ml.ArrowSymbolId; } catch { sym = ObjectId.Null; }
                foreach (int i in ml.GetLeaderIndexes())
                {
                    Vector3d dv = Vector3d.XAxis;
                    // If one leader's dogleg direction cannot be read, doglegs are off for every
                    // leader after it, since the flag is shared.
                    try { dv = ml.GetDogleg(i); } catch { dogleg = false; }
                    foreach (int l in ml.GetLeaderLineIndexes(i))
                    {
                        int nv = ml.VerticesCount(l);
                        if (nv < 1) continue;
                        List<Point3d> pl = new List<Point3d>();
                        for (int q = 0; q < nv; q++) pl.Add(tp(ml.GetVertex(l, q)));
                        if (dogleg && dl > 1e-12 && dv.Length > 1e-12)
                        {
                            // The dogleg end is computed from the untransformed last vertex and
                            // transformed afterwards; for example, vertex (10, 0), direction (1,
                            // 0) and length 2.5 end at (12.5, 0).
                            Point3d tip2 = ml.GetVertex(l, nv - 1);
                            Point3d dstop = tp(tip2 + dv.GetNormal() * dl);
                            // The dogleg stops at the content block's box.
                            if (box != null) dstop = Stop(pl[pl.Count - 1], dstop, box);
                            pl.Add(dstop);
                        }
                        if (mounted && pl.Count >= 2) AddLine(into, pl.Select(P).ToArray(), false, wmm, rgb, me);
                        // The first vertex is the tip, and the arrow points from the second vertex
                        // towards it; when nested, the size is scaled by the matrix.
                        if (mounted && pl.Count >= 2 && asz > 0)
                            AddArrow(pl[0], pl[1], asz * (moved ? Scale(xf) : 1), sym, rgb, wmm, me, into, depth);
                    }
                }
            }
            catch { }
            // The content: the block, in the style's block colour when that is a colour of its own.
            if (!content || bt == null) return;
            // The content keeps the leader's properties, and only a block colour of its own
            // replaces the colour.
            Inherited cme = me;
            try
            {
                Color bc = ml.BlockColor;
                if (bc != null && !bc.IsByBlock && !bc.IsByLayer)
                {
                    cme = me.Into(me.Xref);
                    cme.Layer = me.Layer;
                    cme.Lw = me.Lw;
                    cme.Lt = me.Lt;
                    cme.LtScale = me.LtScale;
                    cme.Transp = me.Transp;
                    Colour(bc, out cme.Aci, out cme.Rgb);
                }
            }
            catch { cme = me; }
            Contents(bt, arrowT, cme, into, depth + 1);
            // The block's attribute values are the leader's own, not the definition's.
            Dictionary<ObjectId, string> tags = null;
            // Attribute values are looked up only for a leader in the host database with a real
            // id; any other leader counts its attributes as unknown.
            if (ml.Database == _db && !ml.ObjectId.IsNull)
                try { tags = CalloutPlacer.PaperWords(ml, _tr); }
                catch { tags = null; }
            // Every non-constant, visible attribute definition of the content block is drawn with
            // the leader's value for it; a definition with no value is counted, not drawn.
            foreach (ObjectId aid in bt)
            {
                AttributeDefinition d = null;
                try { d = Get(aid) as AttributeDefinition; } catch { d = null; }
                if (d == null) continue;
                bool con = true;
                try { con = d.Constant || d.Invisible; } catch { con = true; }
                if (con) continue;
                string w;
                if (tags == null || !tags.TryGetValue(aid, out w)) { TagWordsUnknown++; continue; }
                Inherited ca;
                if (!Resolve(d, cme, out ca) || ca.Hidden) continue;
                AddAttribute(d, w, Core.Laying.LensPrint.Transparent(Core.Laying.LensPrint.PaperRgb(_ctb, ca.Aci, ca.Rgb), ca.Transp),
                    ca, arrowT, into);
            }
        }
        /// <summary>
        /// Falls back to 1 when the matrix has no single scale.
        /// </summary>
        private static double Scale(Matrix3d m) { try { return m.GetScale(); } catch { return 1; } }
        /// <summary>The block's own box on paper (corners through its transform) — the bounds a dogleg may not cross.</summary>
        private double[] BlockBox(BlockTableRecord btr, Matrix3d xf)
        {
            // The box is built from the four corners of every non-attribute entity's extents, each
            // sent through xf; entities without extents are skipped, and a box with zero width or
            // height gives null.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (ObjectId id in btr)
            {
                Entity e = null;
                try { e = Get(id) as Entity; } catch { e = null; }
                if (e == null || e is AttributeDefinition) continue;
                Extents3d ex;
                if (!Core.SafeExtents.TryGet(e, out ex)) continue;
                foreach (Point3d p in new Point3d[]
                {
                    ex.MinPoint, new Point3d(ex.MaxPoint.X, ex.MinPoint.Y, 0),
                    ex.MaxPoint, new Point3d(ex.MinPoint.X, ex.MaxPoint.Y, 0)
                })
                {
                    Point3d q = p.TransformBy(xf);
                    x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y);
                    x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y);
                }
            }
            return x1 > x0 && y1 > y0 ? new double[] { x0, y0, x1, y1 } : null;
        }
        /// <summary>Where a segment from a to b first crosses one of the box's edges, b when it does not.</summary>
        private static Point3d Stop(Point3d a, Point3d b, double[] box)
        {
            // The segment is a + t·(b − a), and each edge's crossing t is kept only if the
            // crossing lies within the box's other span; the smallest t above 1e-9 and below 1
            // wins. For example, a = (0, 0), b = (10, 0) and a box from x 6 to 8 crosses x = 6 at
            // t = 0.6, so the result is (6, 0).
            Vector3d d3 = b - a;
            double best = 1;
            for (int e = 0; e < 4; e++)
            {
                double t;
                if (e < 2)
                {
                    // An edge parallel to the segment cannot be crossed and is skipped.
                    if (Math.Abs(d3.X) < 1e-15) continue;
                    t = ((e == 0 ? box[0] : box[2]) - a.X) / d3.X;
                    double cy = a.Y + d3.Y * t;
                    if (cy < box[1] || cy > box[3]) continue;
                }
                else
                {
                    if (Math.Abs(d3.Y) < 1e-15) continue;
                    t = ((e == 2 ? box[1] : box[3]) - a.Y) / d3.Y;
                    double cx = a.X + d3.X * t;
                    if (cx < box[0] || cx > box[2]) continue;
                }
                // t must exceed 1e-9, so a start point lying on an edge is not taken as the stop.
                if (t > 1e-9 && t < best) best = t;
            }
            return a + d3 * best;
        }
        /// <summary>
        /// A leader's arrowhead: the arrow block when one is set and found, a filled triangle when not.
        /// </summary>
        private void AddArrow(Point3d tip, Point3d from, double size, ObjectId arrowBlock,
            int rgb, double wmm, Inherited me, List<PaperPrim> into, int depth)
        {
            // A zero-length direction or a non-positive size draws nothing; the rotation points
            // from 'from' to the tip.
            Vector3d d = tip - from;
            if (d.Length < 1e-12 || !(size > 0)) return;
            double rot = Math.Atan2(d.Y, d.X);
            if (!arrowBlock.IsNull)
                try
                {
                    BlockTableRecord bt = Get(arrowBlock) as BlockTableRecord;
                    if (bt != null)
                    {
                        // The arrow block is moved to the tip, turned to the leader direction and
                        // scaled by the size, then drawn with the leader's properties.
                        Matrix3d aa = Matrix3d.Displacement(tip.GetAsVector()) * Matrix3d.Rotation(rot, Vector3d.ZAxis, Point3d.Origin) * Matrix3d.Scaling(size, Point3d.Origin);
                        Contents(bt, aa, me, into, depth + 1);
                        return;
                    }
                }
                catch { }
            // A filled triangle: the tip, and two barbs back along the leader direction.
            Lay.LayPt unit = new Lay.LayPt(Math.Cos(rot), Math.Sin(rot));
            Lay.LayPt perp = new Lay.LayPt(-unit.Y, unit.X);
            Lay.LayPt tp = P(tip), w = tp + unit * -size;
            // The barbs sit one size back from the tip, each a sixth of the size to the side; for
            // size 3 that is 3 back and 0.5 either side.
            Lay.LayPt[] tri = new Lay.LayPt[] { tp, w + perp * (size / 6), w + perp * (-size / 6) };
            into.Add(new PaperPrim { Kind = PaperKind.Fill, Pts = tri, Rgb = rgb, Layer = me.Layer }.Boxed());
        }
        /// <summary>
        /// Fewer than two points add nothing; the line picks up the current entity's dashes,
        /// linetype texts and shape count.
        /// </summary>
        private void AddLine(List<PaperPrim> into, Lay.LayPt[] pts, bool closed, double wmm, int rgb, Inherited me)
        {
            if (pts == null || pts.Length < 2) return;
            into.Add(new PaperPrim
            {
                Kind = PaperKind.Line, Pts = pts, Closed = closed, WeightMm = wmm,
                Rgb = rgb, Dashes = _dash, Layer = me.Layer, LtTexts = _texts, LtShapes = _shapes
            }.Boxed());
        }
        private void AddPolyline(Polyline pl, List<PaperPrim> into, double wmm, int rgb, Inherited me)
        {
            // An open polyline's last bulge would describe a closing segment, so it is set to 0.
            List<Lay.LayPt> verts = new List<Lay.LayPt>();
            List<double> bulges = new List<double>();
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                verts.Add(P(pl.GetPoint3dAt(i)));
                bulges.Add(pl.GetBulgeAt(i));
            }
            if (!pl.Closed && bulges.Count > 0) bulges[bulges.Count - 1] = 0;
            // A constant width prints at its paper size, never thinner than the stroke weight.
            double cw = 0;
            try { cw = pl.ConstantWidth; } catch { }
            // For example, a constant width of 0.5 units at 2 mm per unit prints at 1 mm; with a
            // stroke of 0.35 mm the 1 mm is kept.
            double wsub = cw > 0 ? Math.Max(wmm, cw * _paperMmPerUnit) : wmm;
            bool plinegen = false;
            try { plinegen = pl.Plinegen; } catch { plinegen = false; }
            // A dashed polyline without linetype generation restarts its pattern on every segment.
            if (_dash != null && !plinegen && verts.Count >= 2)
            {
                // A closed polyline has one segment per vertex, because the last one wraps to
                // vertex 0.
                int n = pl.Closed ? verts.Count : verts.Count - 1;
                for (int i = 0; i < n && into.Count <= PrimCap; i++)
                {
                    List<Lay.LayPt> seg = Lay.LayShapes.SampleBulges(new List<Lay.LayPt> { verts[i], verts[(i + 1) % verts.Count] }, new List<double> { bulges[i], 0 }, _chord);
                    // A sample that ends back on the segment's start is trimmed, and a sample that
                    // does not end on the next vertex is replaced by the straight segment.
                    if (seg.Count > 2 && (seg[seg.Count - 1] - verts[i]).Length < 1e-12) seg.RemoveAt(seg.Count - 1);
                    if (seg.Count < 2 || (seg[seg.Count - 1] - verts[(i + 1) % verts.Count]).Length > 1e-9)
                        seg = new List<Lay.LayPt> { verts[i], verts[(i + 1) % verts.Count] };
                    AddLine(into, seg.ToArray(), false, wsub, rgb, me);
                }
                return;
            }
            // With linetype generation, or without dashes, the whole polyline is sampled as one
            // path so that a dash pattern runs continuously.
            List<Lay.LayPt> path = verts.Count >= 2 ? Lay.LayShapes.SampleBulges(verts, bulges, _chord) : verts;
            if (pl.Closed && path.Count > 1)
                if ((path[0] - path[path.Count - 1]).Length < 1e-12) path.RemoveAt(path.Count - 1);
            AddLine(into, path.ToArray(), pl.Closed, wsub, rgb, me);
        }
        private void AddCurve(Curve c, List<PaperPrim> into, double wmm, int rgb, Inherited me)
        {
            try
            {
                // Arcs, circles, ellipses and splines render as sampled polylines; the sample
                // count follows the length, between 16 and 720.
                double p0 = c.StartParam, p1 = c.EndParam;
                double len = 0;
                try { len = c.GetDistanceAtParameter(p1); } catch { len = 0; }
                // The number of segments is the length divided by eight chords, clamped to 16–720,
                // or 64 when the length is unknown; for example, length 800 with chord 0.5 gives
                // 200 segments and 201 points.
                int n = (int)Math.Max(16, Math.Min(720, len > 0 ? len / _chord / 8 : 64));
                Lay.LayPt[] pts = new Lay.LayPt[n + 1];
                for (int i = 0; i <= n; i++) pts[i] = P(c.GetPointAtParameter(p0 + (p1 - p0) * i / n));
                AddLine(into, pts, false, wmm, rgb, me);
            }
            catch { }
        }
        /// <summary>
        /// An MText: one text per line, placed by its attachment point, with a background mask
        /// drawn as a white (or its own colour) fill beneath when the MText has one.
        /// </summary>
        private void AddMText(MText mt, List<PaperPrim> into, int rgb, Inherited me, Matrix3d? xf = null)
        {
            // Lines come only from the explicit breaks in the plain text; nothing is word-wrapped,
            // and blank text adds nothing.
            string txt;
            try { txt = mt.Text ?? ""; } catch { txt = ""; }
            if (txt.Trim().Length == 0) return;
            double sc = 1, ang = 0;
            Point3d org = mt.Location;
            if (xf != null)
            {
                if (!xf.Value.IsEqualTo(Matrix3d.Identity))
                {
                    org = org.TransformBy(xf.Value);
                    try { sc = xf.Value.GetScale(); } catch { sc = 1; }
                    Vector3d xx = xf.Value.CoordinateSystem3d.Xaxis;
                    ang = Math.Atan2(xx.Y, xx.X);
                }
            }
            string[] lines = txt.Replace("\r\n", "\n").Split(new char[] { '\n' });
            double h = mt.TextHeight * sc;
            // The line gap is 5/3 of the height, times the spacing factor when that is positive.
            double gap = h * 5.0 / 3.0;
            double rot = mt.Rotation + ang;
            try { if (mt.LineSpacingFactor > 0) gap *= mt.LineSpacingFactor; } catch { }
            Lay.LayPt unit = new Lay.LayPt(Math.Cos(rot), Math.Sin(rot));
            Lay.LayPt y = new Lay.LayPt(-unit.Y, unit.X);
            Lay.LayPt o = P(org);
            // The total height spans every gap plus one line; for example, three lines of height 2
            // and gap 10/3 give 8.67.
            double height = gap * (lines.Length - 1) + h;
            // Attachment 1–3 is top, 4–6 middle, 7–9 bottom; the first line's baseline follows.
            int con = (int)mt.Attachment;
            // With those numbers, the first baseline sits at -2 for a top attachment, at 4.33 − 2
            // = 2.33 for a middle one, and at 6.67 for a bottom one, measured along y from the
            // location; each later line steps down by the gap.
            double vbase = con <= 3 ? -h
                : con <= 6 ? height / 2.0 - h
                : height - h;
            // Without a set width, each character is taken as 0.9 of the height, using the longest
            // line.
            double width = lines.Max(l => l.Length) * h * 0.9;
            try { if (mt.Width > 0) width = mt.Width * sc; } catch { }
            // (attachment − 1) % 3 gives 0 for left, 1 for centre and 2 for right; for example,
            // middle centre (5) gives 1, which starts the block at half the width to the left.
            int horizontal = (con - 1) % 3;
            double left = horizontal == 2 ? -width
                : horizontal == 1 ? -width / 2.0
                : 0;
            bool any = false;
            double small = 0;
            try { small = Core.Laying.LensPrint.SmallestRun(mt.Contents, h); }
            catch { small = 0; }
            try
            {
                any = mt.BackgroundFill;
                if (any)
                {
                    double factor = 1.5;
                    try { factor = mt.BackgroundScaleFactor; } catch { factor = 1.5; }
                    // The mask reaches (factor − 1) / 2 × height past the text on every side; for
                    // example, factor 1.5 and height 2 give 0.5.
                    double blur = Math.Max(0, factor - 1) / 2 * h;
                    double tp = vbase + h;
                    double bt = vbase - (lines.Length - 1) * gap;
                    Lay.LayPt anchor = o + unit * left;
                    Lay.LayPt[] pts = new Lay.LayPt[]
                    {
                        anchor + unit * -blur + y * (bt - blur),
                        anchor + unit * (width + blur) + y * (bt - blur),
                        anchor + unit * (width + blur) + y * (tp + blur),
                        anchor + unit * -blur + y * (tp + blur)
                    };
                    int rgb2 = 0xFFFFFF;
                    bool use = true;
                    // The drawing's background colour is taken as white; an own colour goes
                    // through the plot style table, without transparency.
                    try { use = mt.UseBackgroundColor; }
                    catch { use = true; }
                    if (!use)
                    {
                        try
                        {
                            int ba, brgb;
                            Colour(mt.BackgroundFillColor, out ba, out brgb);
                            rgb2 = Core.Laying.LensPrint.PaperRgb(_ctb, ba, brgb);
                        }
                        catch { rgb2 = 0xFFFFFF; }
                    }
                    into.Add(new PaperPrim { Kind = PaperKind.Fill, Pts = pts, Rgb = rgb2, Mask = true, Layer = me.Layer }.Boxed());
                }
            }
            catch { }
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0) continue;
                Lay.LayPt at = o + unit * left + y * (vbase - i * gap);
                PaperPrim p = Text(at, h, rot, lines[i], rgb, mt.TextStyleId, 1, 0, me);
                // Lines are marked as masked when a background fill was asked for, even if
                // building the mask failed.
                p.Masked = any;
                p.SmallRunH = small;
                into.Add(p);
            }
        }
        /// <summary>
        /// A hatch: its kept boundary loops, a background colour or solid fill as fills, and its
        /// pattern as line families. A hatch whose normal points down is read mirrored.
        /// </summary>
        private void AddHatch(Hatch h, List<PaperPrim> into, double wmm, int rgb, Inherited me)
        {
            try
            {
                // Only hatches lying flat with a normal of +Z or -Z are read; a -Z hatch has its
                // loop X values negated, and Checked does the same to its origin.
                Vector3d n = h.Normal;
                bool mirrored = Math.Abs(n.Z + 1) < 1e-9;
                if (Math.Abs(n.Z - 1) > 1e-9 && !mirrored) return;
                List<IList<Lay.LayPt>> loops = new List<IList<Lay.LayPt>>();
                List<Core.Borders.RawLoop> raw = BorderDraw.RawLoops(h);
                int style = 0;
                try { style = (int)h.HatchStyle; } catch { style = 0; }
                // LensPrint.KeptLoops chooses which raw loops count under the hatch style; each is
                // sampled through its bulges, and loops with fewer than 3 points are dropped.
                foreach (int i in Core.Laying.LensPrint.KeptLoops(raw.Select(r => r.Type).ToList(), style))
                {
                    Core.Borders.RawLoop rl = raw[i];
                    List<Lay.LayPt> raw1 = Enumerable.Range(0, rl.Count).Select(j => new Lay.LayPt(rl.X[j], rl.Y[j])).ToList();
                    List<Lay.LayPt> seg = raw1.Count >= 2 ? Lay.LayShapes.SampleBulges(raw1, rl.Bulge, _chord) : raw1;
                    if (mirrored) seg = seg.Select(p => new Lay.LayPt(-p.X, p.Y)).ToList();
                    if (seg.Count >= 3) loops.Add(seg);
                }
                if (loops.Count == 0) return;
                // A background colour fills the loops beneath the pattern.
                try
                {
                    Color bg = h.BackgroundColor;
                    // A background colour applies only to pattern hatches, with ColorMethod.None
                    // meaning there is none; it is filled before the pattern so that the lines sit
                    // on top.
                    if (bg != null && bg.ColorMethod != ColorMethod.None && !h.IsSolidFill)
                    {
                        int a, c;
                        Colour(bg, out a, out c);
                        int fb = Core.Laying.LensPrint.Transparent(Core.Laying.LensPrint.PaperRgb(_ctb, a, c), me.Transp);
                        foreach (Lay.LayPt[] fr in Core.Laying.LayLoops.Fill(loops))
                            into.Add(new PaperPrim { Kind = PaperKind.Fill, Pts = fr, Rgb = fb, Layer = me.Layer }.Boxed());
                    }
                }
                catch { }
                // Solid and gradient hatches become flat fills in the entity's colour; the
                // gradient's own colours are not used.
                if (h.IsSolidFill || h.IsGradient)
                {
                    foreach (Lay.LayPt[] fr in Core.Laying.LayLoops.Fill(loops))
                        into.Add(new PaperPrim { Kind = PaperKind.Fill, Pts = fr, Rgb = rgb, Layer = me.Layer }.Boxed());
                    return;
                }
                List<Lay.PatFamily> fams = new List<Lay.PatFamily>();
                int nDefs = h.NumberOfPatternDefinitions;
                // Above the limit, the pattern lines come from the .pat file; without a matching
                // file the hatch is reported in Checks and adds nothing.
                if (nDefs > MaxPatternLinesAsked)
                {
                    List<Core.PatWriter.Line> lines = LinesFromFile(h, nDefs);
                    if (lines == null)
                    {
                        Checks.Add("hatch " + (h.PatternName ?? "?") + " (" + h.Handle.ToString() + "): " + nDefs
                            + " pattern lines and no matching .pat on this PC — not drawn on paper (its lines are never read one by one: n x n)");
                        return;
                    }
                    foreach (Core.PatWriter.Line l in lines)
                        fams.Add(Core.Laying.LensPrint.FamilyOcs(l.Angle, l.BaseX, l.BaseY, l.OffsetX, l.OffsetY, l.Dashes, mirrored));
                }
                else
                    for (int i = 0; i < nDefs; i++)
                    {
                        PatternDefinition pd = h.GetPatternDefinitionAt(i);
                        double[] dd = null;
                        try { DoubleCollection dc = pd.GetDashes(); if (dc != null) { dd = new double[dc.Count]; for (int k = 0; k < dc.Count; k++) dd[k] = dc[k]; } }
                        catch { dd = null; }
                        fams.Add(Core.Laying.LensPrint.FamilyOcs(pd.Angle, pd.BaseX, pd.BaseY, pd.OffsetX, pd.OffsetY, dd, mirrored));
                    }
                if (fams.Count == 0) return;
                // paper keeps the families as read, because a hatch drawn from AutoCAD's lines
                // still carries them.
                List<Lay.PatFamily> paper = fams;
                // Checked may return the families unchanged or shifted by the origin, or it may
                // return null after leaving exploded lines in _own.
                fams = Checked(h, fams, loops, mirrored);
                // AutoCAD's lines are drawn with the hatch's weight and colour but without dashes,
                // since they are already cut.
                if (fams == null && _own != null)
                {
                    // AutoCAD's own lines are drawn; the hatch is kept for its facts.
                    foreach (Lay.LayPt[] l in _own)
                        into.Add(new PaperPrim { Kind = PaperKind.Line, Pts = l, WeightMm = wmm, Rgb = rgb, Layer = me.Layer }.Boxed());
                    _own = null;
                    PaperPrim own = new PaperPrim { Kind = PaperKind.Hatch, Loops = loops, Families = paper, WeightMm = wmm, Rgb = rgb, Layer = me.Layer, ByOwnLines = true }.Boxed();
                    HatchFacts(h, own);
                    into.Add(own);
                    return;
                }
                if (fams == null) return;
                PaperPrim pr = new PaperPrim { Kind = PaperKind.Hatch, Loops = loops, Families = fams, WeightMm = wmm, Rgb = rgb, Layer = me.Layer }.Boxed();
                HatchFacts(h, pr);
                into.Add(pr);
            }
            catch (Exception ex) { Core.Fault.Note("LensPrintRead — a hatch was not read for As It Prints", ex); }
        }
        /// <summary>The paper lines a .pat file gives for a hatch with many pattern lines, checked against its first and last stored line.</summary>
        private static List<Core.PatWriter.Line> LinesFromFile(Hatch h, int nDefs)
        {
            // Only predefined and custom patterns are looked up, by name, in a .pat file through
            // Db.FindPatFile.
            try
            {
                if (h.PatternType != HatchPatternType.PreDefined && h.PatternType != HatchPatternType.CustomDefined)
                    return null;
                string file = LandscapeSuite.Data.Db.FindPatFile(h.PatternName);
                if (file == null) return null;
                double scale = h.PatternScale, angle = h.PatternAngle;
                bool douled = false;
                try { douled = h.PatternDouble; } catch { douled = false; }
                Core.PatWriter.Line first = Stored(h.GetPatternDefinitionAt(0)), last = Stored(h.GetPatternDefinitionAt(nDefs - 1));
                // The key includes the file's write time, so an edited .pat is read again; scale,
                // angle, first stored angle, double flag and line count complete it.
                string key = file + "|" + File.GetLastWriteTimeUtc(file).Ticks.ToString(CultureInfo.InvariantCulture)
                    + "|" + scale.ToString("R", CultureInfo.InvariantCulture)
                    + "|" + angle.ToString("R", CultureInfo.InvariantCulture)
                    + "|" + first.Angle.ToString("R", CultureInfo.InvariantCulture) + "|" + douled + "|" + nDefs;
                List<Core.PatWriter.Line> list;
                lock (_fileLines)
                    if (_fileLines.TryGetValue(key, out list)) return list;
                string text = File.ReadAllText(file);
                list = Core.PatWriter.LinesFor(text, scale, angle, douled, nDefs);
                if (list == null) return null;
                // When the file's first line comes out at a different angle from the stored one,
                // the lines are generated again turned by the difference, which PatWriter.Turn
                // normalises.
                double turn = Core.PatWriter.Turn(first.Angle - list[0].Angle);
                if (Math.Abs(turn) > 1e-9)
                {
                    list = Core.PatWriter.LinesFor(text, scale, angle + turn, douled, nDefs);
                    if (list == null) return null;
                }
                // The first and last lines must both match the hatch's own definitions, or the
                // file is not used.
                if (!Core.PatWriter.SameLine(first, list[0]) || !Core.PatWriter.SameLine(last, list[nDefs - 1])) return null;
                lock (_fileLines)
                {
                    // At 16 keys the whole cache is emptied before the new entry is stored.
                    if (_fileLines.Count >= 16) _fileLines.Clear();
                    _fileLines[key] = list;
                }
                return list;
            }
            catch (Exception ex) { Core.Fault.Note("LensPrintRead — a many-line hatch's pattern file was not read", ex); return null; }
        }
        /// <summary>One pattern line from a hatch's own pattern definition.</summary>
        private static Core.PatWriter.Line Stored(PatternDefinition pd)
        {
            // Dashes that cannot be read are left unset on the line.
            Core.PatWriter.Line li = new Core.PatWriter.Line
            {
                Angle = pd.Angle, BaseX = pd.BaseX, BaseY = pd.BaseY,
                OffsetX = pd.OffsetX, OffsetY = pd.OffsetY
            };
            try
            {
                DoubleCollection dc = pd.GetDashes();
                if (dc != null) { li.Dashes = new double[dc.Count]; for (int k = 0; k < dc.Count; k++) li.Dashes[k] = dc[k]; }
            }
            catch { }
            return li;
        }
        /// <summary>
        /// The hatch's families against AutoCAD's own exploded lines, for a few hatches per read and
        /// only where the expected line count is neither tiny nor huge. Whether the hatch origin is
        /// added is settled by the first hatch that tells; when the families explain too few of the
        /// lines, those lines are kept in _own and null is returned.
        /// </summary>
        private List<Lay.PatFamily> Checked(Hatch h, List<Lay.PatFamily> fams, List<IList<Lay.LayPt>> loops, bool down)
        {
            // Formats a fraction as a whole percentage, for example 0.834 as "83 %".
            string pct(double f) { return Math.Round(f * 100).ToString("0", CultureInfo.InvariantCulture) + " %"; }
            _own = null;
            Point2d o = Point2d.Origin;
            try { o = h.Origin; } catch { o = Point2d.Origin; }
            // The origin is negated in X for a mirrored hatch, just as its loops are.
            double ox = down ? -o.X : o.X, oy = o.Y;
            bool origin = Math.Abs(ox) + Math.Abs(oy) > 1e-12;
            // Once mode 2 is settled, every later hatch with an origin is shifted, checked or not.
            if (_originMode == 2 && origin) fams = Core.Laying.LensPrint.Shifted(fams, ox, oy);
            // After the check limit, or for a hatch without an id (a transformed copy from inside
            // a block), the families pass unchecked.
            if (_checked >= ChecksMost) return fams;
            ObjectId wid = h.ObjectId;
            if (wid.IsNull || fams.Count > MaxPatternLinesAsked) return fams;
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (IList<Lay.LayPt> loop in loops)
                foreach (Lay.LayPt p in loop)
                {
                    x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
                    x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
                }
            // The diagonal of the loops' bounding box is the length used in the estimate.
            double diag = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            if (!(diag > 0)) return fams;
            double expected = 0;
            foreach (Lay.PatFamily f in fams)
            {
                double dy = Math.Abs(f.Dy);
                if (dy < 1e-12) continue;
                double run = f.Dashes.Sum(x => Math.Abs(x));
                // The estimate is the lines across the diagonal (diagonal / spacing) times the
                // dash pieces along it; for example, a diagonal of 100, spacing 2 and dashes {5,
                // -5} give 50 × max(1, 100 / 10 × 1) = 500.
                expected += diag / dy * (run > 1e-12 ? Math.Max(1, diag / run * f.Dashes.Count(x => x >= 0)) : 1);
            }
            if (expected > CheckLinesMost || expected < 4) return fams;
            List<Lay.LayPt[]> own = new List<Lay.LayPt[]>();
            DBObjectCollection parts = new DBObjectCollection();
            try
            {
                // A hatch that is open for write is not exploded and passes unchecked.
                if (h.IsWriteEnabled) return fams;
                h.Explode(parts);
                foreach (DBObject part in parts)
                {
                    Line ln = part as Line;
                    if (ln != null) own.Add(new Lay.LayPt[] { P(ln.StartPoint), P(ln.EndPoint) });
                }
            }
            catch (Exception ex)
            {
                Checks.Add("a hatch (" + h.PatternName + ") could not be exploded to check its lines: " + ex.Message);
                return fams;
            }
            finally
            {
                foreach (DBObject part in parts)
                    try { part.Dispose(); } catch { }
            }
            // Fewer than 4 exploded lines decide nothing and do not count as a check.
            if (own.Count < 4) return fams;
            _checked++;
            // Lines must lie on a family within a tolerance of 1e-5 of the diagonal.
            double tol = Math.Max(diag * 1e-5, 1e-9);
            // stored undoes the shift made at the top, so the families are compared both without
            // and with the origin.
            List<Lay.PatFamily> stored = _originMode == 2 && origin ? Core.Laying.LensPrint.Shifted(fams, -ox, -oy) : fams;
            double plain = Core.Laying.LensPrint.OnFamilies(own, stored, tol);
            double moved = origin ? Core.Laying.LensPrint.OnFamilies(own, Core.Laying.LensPrint.Shifted(stored, ox, oy), tol) : -1;
            string name = (h.PatternName ?? "?") + " (" + h.Handle.ToString() + ")";
            // The first origin-bearing hatch settles the mode: the origin is added when moving by
            // it explains over 20 points more, and not added when the stored pattern already
            // explains over 80 %; otherwise the mode stays open. For example, 30 % against 95 %
            // settles on adding it.
            if (_originMode == 0 && origin)
            {
                if (moved > plain + 0.2) _originMode = 2;
                else if (plain > 0.8) _originMode = 1;
            }
            double frac = _originMode == 2 ? moved : plain;
            Checks.Add("hatch " + name + ": " + own.Count.ToString() + " of AutoCAD's own lines, " + pct(plain) + " on the pattern as stored"
                + (origin ? ", " + pct(moved) + " moved by its origin" : "") + (_originMode == 2 ? " — the origin is added for this read" : ""));
            // Below 80 %, the hatch is drawn from AutoCAD's own lines.
            if (frac < 0.8)
            {
                Checks.Add("hatch " + name + " is drawn from AutoCAD's own lines (its definitions explain " + pct(frac) + " of them)");
                _own = own;
                return null;
            }
            if (!(_originMode == 2 && origin)) return stored;
            return Core.Laying.LensPrint.Shifted(stored, ox, oy);
        }
        /// <summary>
        /// Outline accepts a Wipeout because it derives from RasterImage; the wipeout becomes a
        /// white masking fill, with its frame added only when framing was asked for.
        /// </summary>
        private void AddWipeout(Wipeout w, List<PaperPrim> into, double wmm, int rgb, Inherited me)
        {
            try
            {
                List<Lay.LayPt> ol = Outline(w);
                if (ol.Count < 3) return;
                List<IList<Lay.LayPt>> lp = new List<IList<Lay.LayPt>>();
                lp.Add(ol);
                foreach (Lay.LayPt[] fr in Core.Laying.LayLoops.Fill(lp))
                    into.Add(new PaperPrim { Kind = PaperKind.Fill, Pts = fr, Rgb = 0xFFFFFF, Mask = true, Layer = me.Layer }.Boxed());
                if (_wipeoutFrame)
                    into.Add(new PaperPrim { Kind = PaperKind.Line, Pts = ol.ToArray(), Closed = true, WeightMm = wmm, Rgb = rgb, Layer = me.Layer }.Boxed());
            }
            catch { }
        }
        private static List<Lay.LayPt> Outline(RasterImage img)
        {
            // A closing vertex equal to the first one is dropped, so the outline is an open ring.
            List<Lay.LayPt> v = new List<Lay.LayPt>();
            foreach (Point3d p in img.GetVertices()) v.Add(P(p));
            if (v.Count > 1)
                if ((v[0] - v[v.Count - 1]).Length < 1e-12) v.RemoveAt(v.Count - 1);
            return v;
        }
        /// <summary>A raster image is shown as a named box in its outline, named after its file when it has one.</summary>
        private void AddImage(RasterImage img, List<PaperPrim> into, Inherited me)
        {
            // The box takes the source file's name when the image definition has one.
            try
            {
                List<Lay.LayPt> ol = Outline(img);
                string name = "Image";
                try
                {
                    RasterImageDef def = Get(img.ImageDefId) as RasterImageDef;
                    if (def != null && !string.IsNullOrEmpty(def.SourceFileName))
                        name = "Image · " + Path.GetFileName(def.SourceFileName);
                }
                catch { }
                NamedBox(ol, name, into, me);
                int n;
                AsBoxes.TryGetValue("images", out n);
                AsBoxes["images"] = n + 1;
            }
            catch { }
        }
        /// <summary>
        /// A box in the extents; only OLE objects come here, so each is counted under "OLE
        /// objects". An entity without extents adds nothing.
        /// </summary>
        private void AddBox(Entity e, List<PaperPrim> into, string name, Inherited me)
        {
            Extents3d ex;
            if (!Core.SafeExtents.TryGet(e, out ex)) return;
            List<Lay.LayPt> pts = new List<Lay.LayPt>
            {
                new Lay.LayPt(ex.MinPoint.X, ex.MinPoint.Y),
                new Lay.LayPt(ex.MaxPoint.X, ex.MinPoint.Y),
                new Lay.LayPt(ex.MaxPoint.X, ex.MaxPoint.Y),
                new Lay.LayPt(ex.MinPoint.X, ex.MaxPoint.Y)
            };
            NamedBox(pts, name, into, me);
            int n;
            AsBoxes.TryGetValue("OLE objects", out n);
            AsBoxes["OLE objects"] = n + 1;
        }
        /// <summary>A light grey box with a thin grey frame and its name written inside.</summary>
        private void NamedBox(List<Lay.LayPt> pts, string name, List<PaperPrim> into, Inherited me)
        {
            // Fewer than 3 points add nothing; the fill goes first and the frame over it.
            if (pts.Count < 3) return;
            List<IList<Lay.LayPt>> lp = new List<IList<Lay.LayPt>>();
            lp.Add(pts);
            foreach (Lay.LayPt[] fr in Core.Laying.LayLoops.Fill(lp))
                into.Add(new PaperPrim { Kind = PaperKind.Fill, Pts = fr, Rgb = 0xD9D9D9, Layer = me.Layer }.Boxed());
            into.Add(new PaperPrim { Kind = PaperKind.Line, Pts = pts.ToArray(), Closed = true, WeightMm = 0.13, Rgb = 0x808080, Layer = me.Layer }.Boxed());
            double x0, y0, x1, y1;
            Lay.LayMath.Bounds(pts, out x0, out y0, out x1, out y1);
            // The label is 2.5 mm high on paper but never more than a third of the box's height;
            // at 1 mm per unit and a box 6 high, that gives min(2.5, 2) = 2.
            double th = Math.Min(2.5 / _paperMmPerUnit, (y1 - y0) / 3);
            if (th > 0)
                into.Add(new PaperPrim
                {
                    Kind = PaperKind.Text, At = new Lay.LayPt(x0 + th, (y0 + y1) / 2 - th / 2), Height = th,
                    Text = name, Rgb = 0x404040, Font = "Arial", Layer = me.Layer
                }.Boxed());
        }
        /// <summary>A viewport's frame; the paper space's own viewport and switched-off ones draw nothing.</summary>
        private void AddViewport(Viewport vp, List<PaperPrim> into, double wmm, int rgb, Inherited me)
        {
            // Viewport number 1 is the paper space viewport itself and draws nothing; others draw
            // a rectangle from their centre, width and height.
            try
            {
                if (vp.Number == 1) return;
                bool on = true;
                try { on = vp.On; } catch { on = true; }
                if (!on) return;
                Lay.LayPt c = P(vp.CenterPoint);
                double hw = vp.Width / 2, hh = vp.Height / 2;
                AddLine(into, new Lay.LayPt[]
                {
                    c + new Lay.LayPt(-hw, -hh), c + new Lay.LayPt(hw, -hh),
                    c + new Lay.LayPt(hw, hh), c + new Lay.LayPt(-hw, hh)
                }, true, wmm, rgb, me);
            }
            catch { }
        }
        /// <summary>
        /// A block reference: its definition's contents (or a resolved xref's model space) placed
        /// by its transform, its visible attributes on top, clipped by its spatial filter.
        /// </summary>
        private void AddBlock(BlockReference br, Inherited me, List<PaperPrim> into, int depth, Matrix3d outer)
        {
            // xf places the block's content; outer is the identity for a top-level reference and
            // the container's transform when nested.
            if (depth > 16) return;
            BlockTableRecord btr = null;
            try { btr = Get(br.BlockTableRecord) as BlockTableRecord; } catch { btr = null; }
            if (btr == null) return;
            Matrix3d xf = outer * br.BlockTransform;
            List<PaperPrim> own = new List<PaperPrim>();
            if (btr.IsFromExternalReference)
            {
                Database xdb = null;
                try { if (btr.XrefStatus == XrefStatus.Resolved) xdb = btr.GetXrefDatabase(false); }
                catch { xdb = null; }
                // An unresolved xref adds nothing and is not listed in Xrefs.
                if (xdb == null) return;
                Xrefs.Add(btr.Name ?? "?");
                if (SkipXrefs)
                {
                    try
                    {
                        if (!XrefFiles.ContainsKey(btr.Name ?? "")) XrefFiles[btr.Name ?? ""] = xdb.Filename ?? "";
                    }
                    catch { }
                    return;
                }
                try
                {
                    BlockTableRecord ms = Get(SymbolUtilityServices.GetBlockModelSpaceId(xdb)) as BlockTableRecord;
                    // The xref's model space is drawn with its properties tagged by this xref;
                    // primitives not yet tagged get this xref's name, so content of an inner xref
                    // keeps that xref's name.
                    if (ms != null) Contents(ms, xf, me.Into(btr.Name), own, depth);
                    foreach (PaperPrim p in own)
                        if (string.IsNullOrEmpty(p.Xref)) p.Xref = btr.Name ?? "";
                    try
                    {
                        if (!XrefFiles.ContainsKey(btr.Name ?? "")) XrefFiles[btr.Name ?? ""] = xdb.Filename ?? "";
                    }
                    catch { }
                }
                catch (Exception ex) { Core.Fault.Note("LensPrintRead — the xref " + btr.Name + " was not read", ex); }
            }
            else
            {
                Contents(btr, xf, me, own, depth);
                try
                {
                    if (!br.ObjectId.IsNull && br.AttributeCollection != null)
                    {
                        // Attribute references of a nested reference are in its container's
                        // coordinates and need outer; top-level ones are already on paper and get
                        // their own handle for picking.
                        bool nested = !outer.IsEqualTo(Matrix3d.Identity);
                        foreach (ObjectId aid in br.AttributeCollection)
                        {
                            AttributeReference ar = Get(aid) as AttributeReference;
                            Inherited ca;
                            if (ar == null || ar.Invisible || !Resolve(ar, me, out ca) || ca.Hidden) continue;
                            int argb = Core.Laying.LensPrint.Transparent(Core.Laying.LensPrint.PaperRgb(_ctb, ca.Aci, ca.Rgb), ca.Transp);
                            int first = own.Count;
                            AddAttribute(ar, ar.TextString, argb, ca, nested ? (Matrix3d?)outer : null, own);
                            if (!nested)
                            {
                                string handle = "";
                                try { handle = ar.Handle.ToString(); } catch { handle = ""; }
                                for (int k = first; k < own.Count; k++) own[k].OwnHandle = handle;
                            }
                        }
                    }
                }
                catch { }
            }
            // Clipping applies to this reference's own primitives only after they are all
            // collected, attributes included.
            List<Lay.LayPt> clip = ClipBoundary(br, outer);
            into.AddRange(clip != null ? Core.Laying.PaperClip.Inside(own, clip) : own);
        }
        /// <summary>Everything visible in a block definition, placed by xf.</summary>
        private void Contents(BlockTableRecord btr, Matrix3d xf, Inherited me, List<PaperPrim> into, int depth)
        {
            // Texts, MTexts, blocks, leaders and dimensions are placed with xf directly; anything
            // else is copied through xf and converted, and the copy is disposed afterwards.
            foreach (ObjectId id in btr)
            {
                if (into.Count > PrimCap) return;
                Entity copy = null;
                try
                {
                    Entity ent = Get(id) as Entity;
                    if (ent == null || !ent.Visible) continue;
                    AttributeDefinition def = ent as AttributeDefinition;
                    if (def != null)
                    {
                        bool cons = false;
                        try { cons = def.Constant && !def.Invisible; } catch { cons = false; }
                        // Non-constant or invisible attribute definitions are skipped here;
                        // attribute values come from the references.
                        if (!cons) continue;
                    }
                    BlockReference br = ent as BlockReference;
                    if (br != null)
                    {
                        Inherited bi;
                        // A nested reference resolves against this level, then gets xf as its
                        // outer transform.
                        if (!Resolve(ent, me, out bi) || bi.Hidden) continue;
                        AddBlock(br, bi, into, depth + 1, xf);
                        continue;
                    }
                    MLeader ml = ent as MLeader;
                    if (ml != null)
                    {
                        Inherited li;
                        if (Resolve(ent, me, out li) && !li.Hidden) AddLeader(ml, li, into, depth + 1, xf);
                        continue;
                    }
                    Dimension dim = ent as Dimension;
                    if (dim != null)
                    {
                        Inherited di;
                        if (!Resolve(ent, me, out di) || di.Hidden) continue;
                        BlockTableRecord dbt = Get(dim.DimBlockId) as BlockTableRecord;
                        if (dbt != null)
                        {
                            int mark = into.Count;
                            // Dimension content is placed with the same xf, and only the texts it
                            // added are flagged.
                            Contents(dbt, xf, di, into, depth + 1);
                            for (int k = mark; k < into.Count; k++)
                                if (into[k].Kind == PaperKind.Text) into[k].InDimension = true;
                        }
                        continue;
                    }
                    DBText t = ent as DBText;
                    if (t != null)
                    {
                        Inherited ti;
                        if (!Resolve(ent, me, out ti) || ti.Hidden) continue;
                        int trgb = Core.Laying.LensPrint.Transparent(Core.Laying.LensPrint.PaperRgb(_ctb, ti.Aci, ti.Rgb), ti.Transp);
                        // A constant attribute definition goes through AddAttribute so that
                        // multi-line values split.
                        if (def != null) AddAttribute(def, def.TextString, trgb, ti, xf, into);
                        else if (!string.IsNullOrWhiteSpace(t.TextString)) into.Add(DbText(t, trgb, ti, xf));
                        continue;
                    }
                    MText mt = ent as MText;
                    if (mt != null)
                    {
                        Inherited mi;
                        if (!Resolve(ent, me, out mi) || mi.Hidden) continue;
                        AddMText(mt, into, Core.Laying.LensPrint.Transparent(Core.Laying.LensPrint.PaperRgb(_ctb, mi.Aci, mi.Rgb), mi.Transp), mi, xf);
                        continue;
                    }
                    // Feature control frames add nothing.
                    if (ent is FeatureControlFrame) continue;
                    copy = ent.GetTransformedCopy(xf);
                    // Properties resolve inside Convert against this level's Inherited; the copy
                    // has no id, so hatches from it are never checked.
                    Convert(copy, me, into, depth + 1);
                }
                catch { }
                finally
                {
                    try { if (copy != null) copy.Dispose(); } catch { }
                }
            }
        }
        /// <summary>A block reference's clip boundary on paper, or null when it is not clipped (or clipped inverted).</summary>
        private List<Lay.LayPt> ClipBoundary(BlockReference br, Matrix3d outer)
        {
            // The boundary is read through the ACAD_FILTER and SPATIAL dictionary entries; a
            // missing, disabled or inverted filter gives null.
            try
            {
                if (br.ExtensionDictionary.IsNull) return null;
                DBDictionary ext = Get(br.ExtensionDictionary) as DBDictionary;
                if (ext == null || !ext.Contains("ACAD_FILTER")) return null;
                DBDictionary filters = Get(ext.GetAt("ACAD_FILTER")) as DBDictionary;
                if (filters == null || !filters.Contains("SPATIAL")) return null;
                SpatialFilter sf = Get(filters.GetAt("SPATIAL")) as SpatialFilter;
                if (sf == null) return null;
                SpatialFilterDefinition def = sf.Definition;
                if (!def.Enabled) return null;
                bool inverted = false;
                try { inverted = sf.Inverted; } catch { inverted = false; }
                if (inverted) return null;
                Point2dCollection pts = def.GetPoints();
                if (pts == null || pts.Count < 2) return null;
                // Clip points go from clip space to world, back through the block transform stored
                // at clipping, then through the current block transform and the container's
                // transform.
                Matrix3d m = outer * br.BlockTransform * sf.OriginalInverseBlockTransform * sf.ClipSpaceToWorldCoordinateSystemTransform;
                List<Point2d> ring = new List<Point2d>();
                // Two points are opposite corners and are expanded into a rectangle; more points
                // are taken as the polygon.
                if (pts.Count == 2)
                {
                    Point2d a = pts[0], b = pts[1];
                    ring.AddRange(new Point2d[]
                    {
                        new Point2d(a.X, a.Y), new Point2d(b.X, a.Y),
                        new Point2d(b.X, b.Y), new Point2d(a.X, b.Y)
                    });
                }
                else
                    foreach (Point2d p in pts) ring.Add(p);
                List<Lay.LayPt> clip = new List<Lay.LayPt>();
                foreach (Point2d q in ring)
                {
                    Point3d w = new Point3d(q.X, q.Y, 0).TransformBy(m);
                    clip.Add(new Lay.LayPt(w.X, w.Y));
                }
                return clip;
            }
            catch { return null; }
        }
    }
}
