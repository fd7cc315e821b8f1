/*
 * Decides how layers are named, created, dressed and checked, and reads template drawings so their
 * layers can become the office standard. New layers go through Ensure, which adds the record and
 * then calls DressNew. There the map's look (LookFor) wins over the office standard's row
 * (StandardFor) for colour, linetype and weight, and the standard alone supplies the plot flag,
 * description and transparency. Looks, standard rows and symbol kinds are cached in static fields
 * and rebuilt whenever Db.LibraryStamp moves. MappedRaw picks the layer for a library item from
 * its category, domain and kind, and Read, Announce, Move and WhyMoveFailed report whether a layer
 * can take the work. ReadTemplate fills a TemplateRead that CheckLinetypes, TemplateFaults and
 * ImportWords then judge and describe.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using APP = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using LandscapeSuite.Data;
using LandscapeSuite.Core.Tables;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;

namespace LandscapeSuite.Core
{
    // What the office standard decides about a layer, and the layer everything is checked against.
    public static class LayerState
    {
        /// <summary>Characters AutoCAD refuses in a layer name.</summary>
        public const string IllegalNameChars = "<>/\\\":;?*|,=`";

        // ----- the name, and one name's worth of office standard -------------------------

        /// <summary>The name with each character AutoCAD refuses in a layer name replaced by '-', trimmed.
        /// A name with nothing left after the replacement comes back as it was given.</summary>
        public static string SafeLayerName(string name)
        {
            // Null and empty come back unchanged; Ensure then refuses them by returning
            // ObjectId.Null.
            if (string.IsNullOrEmpty(name)) return name;
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
                sb.Append(IllegalNameChars.IndexOf(c) >= 0 || c < ' ' ? '-' : c);
            string outName = sb.ToString().Trim();
            // Every refused character becomes '-' rather than vanishing, so only a name made
            // purely of whitespace ends up empty, and that name is returned untouched.
            return outName.Length == 0 ? name : outName;
        }

        // The layer looks, read again each time the library is written.
        internal static Dictionary<string, LayerLook> Looks()
        {
            try
            {
                // The cache is rebuilt when it is missing or its stamp differs from
                // Db.LibraryStamp, so a library write is seen on the next call without an explicit
                // reset. A null result and any failure both give an empty case-insensitive
                // dictionary, never null.
                if (_looks == null || _looksAt != Db.LibraryStamp) { _looksAt = Db.LibraryStamp; _looks = Db.GetLayerLooks(); }
                return _looks ?? new Dictionary<string, LayerLook>(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) { Fault.Note("LayerState.Looks", ex); return new Dictionary<string, LayerLook>(StringComparer.OrdinalIgnoreCase); }
        }
        /// <summary>
        /// Shared by Looks and LookFor. _looksAt records the library stamp the cache was read at.
        /// </summary>
        static Dictionary<string, LayerLook> _looks;
        /// <summary>
        /// -1 marks not yet read, checked together with the null test on _looks.
        /// </summary>
        static int _looksAt = -1;
        /// <summary>
        /// Office-standard rows keyed case-insensitively by layer name, filled by StandardFor and
        /// tied to _stdAt in the same way.
        /// </summary>
        static Dictionary<string, StandardLayer> _std;
        static int _stdAt = -1;
        /// <summary>
        /// Maps a symbol id to its stored kind text. "" is cached for a symbol that has no kind or
        /// is not found, so it is not fetched again. Only touched under a lock in KindOf.
        /// </summary>
        static readonly Dictionary<string, string> _symKinds = new Dictionary<string, string>(StringComparer.Ordinal);
        static int _symKindsAt = -1;
        /// <summary>
        /// Matches runs of four or more ASCII letters; TwoSpellings compares only these words, so
        /// shorter letter groups are never paired.
        /// </summary>
        static readonly Regex WordRx = new Regex("[A-Za-z]{4,}", RegexOptions.CultureInvariant);

        internal static LayerLook LookFor(string name)
        {
            try
            {
                // Same stamp rule as Looks. The lookup uses the name exactly as given, without
                // trimming; a failure is noted and read as no look.
                if (string.IsNullOrEmpty(name)) return null;
                if (_looks == null || _looksAt != Db.LibraryStamp)
                { _looksAt = Db.LibraryStamp; _looks = Db.GetLayerLooks(); }
                // The dictionary comes from Db.GetLayerLooks, so the lookup follows whatever key
                // comparison that dictionary uses.
                LayerLook l; return _looks.TryGetValue(name, out l) ? l : null;
            }
            catch (Exception ex) { Fault.Note("LayerState.LookFor", ex); return null; }
        }

        /// <summary>Apply the map's look and the office standard's declaration to a layer that has just been made.
        /// The map's colour, linetype and weight win; the standard fills in what the map leaves blank.</summary>
        public static void DressNew(Database db, Transaction tr, LayerTableRecord ltr, string name)
        {
            try
            {
                // The two sources are independent and either may be null. When neither has
                // anything to say, nothing is changed and the layer keeps AutoCAD's defaults.
                LayerLook look = LookFor(name);
                StandardLayer std = StandardFor(name);
                if ((look == null || look.Empty) && std == null) return;

                // For each property a non-blank map value wins, then the standard's, then blank.
                // Example: a map colour "3" with no linetype, plus a standard linetype "DASHED"
                // and weight "0.35", gives colour 3, DASHED and 0.35 mm.
                string col = look != null && !string.IsNullOrEmpty(look.Color) ? look.Color : (std != null ? std.Color : "");
                string ltn = look != null && !string.IsNullOrEmpty(look.Linetype) ? look.Linetype : (std != null ? std.Linetype : "");
                string lwt = look != null && !string.IsNullOrEmpty(look.Lineweight) ? look.Lineweight : (std != null ? std.Lineweight : "");

                if (!string.IsNullOrEmpty(col))
                {
                    // HatchImporter.SpecToColor turns the text into a Color; a null result leaves
                    // the layer's colour as it was.
                    Color c = HatchImporter.SpecToColor(col);
                    if (c != null) ltr.Color = c;
                }
                // Continuous is skipped because a new layer already carries it. Any other linetype
                // is loaded when the drawing lacks it.
                if (!string.IsNullOrEmpty(ltn) && !ltn.Equals("Continuous", StringComparison.OrdinalIgnoreCase))
                {
                    AcDb.ObjectId lt = EnsureLinetype(db, tr, ltn);
                    // A linetype found neither in the drawing nor in either .lin file comes back
                    // Null, and the layer keeps Continuous.
                    if (!lt.IsNull) ltr.LinetypeObjectId = lt;
                }
                // ParseWeight never throws; unreadable text becomes the default weight.
                if (!string.IsNullOrEmpty(lwt)) ltr.LineWeight = ParseWeight(lwt);

                // Plot flag, description and transparency from the office standard.
                if (std != null)
                {
                    // This only ever switches plotting off. A standard row that plots leaves the
                    // new layer's default alone.
                    if (!std.Plot) ltr.IsPlottable = false;
                    if (std.Described)
                    {
                        // The description is wrapped on its own, so a refused description costs
                        // only the description and not the colour, linetype and weight already
                        // set.
                        try { ltr.Description = std.Description; }
                        catch (System.Exception ex) { Fault.Note("LayerState.DressNew — " + name + " is made without its description", ex); }
                    }
                    // Transparency is a percentage capped at 90 and turned into an alpha, where
                    // 255 is opaque. Example: 50 gives 255*50/100 = 127.5, rounded to 128. 95 is
                    // capped to 90 and gives 25.5, rounded to 26. Zero or below sets nothing.
                    if (std.Transparency > 0)
                        ltr.Transparency = new Autodesk.AutoCAD.Colors.Transparency((byte)Math.Round(255 * (100 - Math.Min(90, std.Transparency)) / 100.0));
                }
            }
            catch (Exception ex)
            {
                // Properties set before the failure stay on the layer; the rest keep AutoCAD's
                // defaults.
                Fault.Note("LayerState.DressNew — the new layer keeps AutoCAD's defaults (white / continuous / default weight)", ex);
            }
        }

        // ----- creating a layer -------------------------

        /// <summary>Return the layer, making and dressing it first when the drawing does not have it.</summary>
        public static ObjectId Ensure(Database db, Transaction tr, string name, short aci = 0)
        {
            // An empty name never reaches the layer table.
            if (string.IsNullOrEmpty(name)) return ObjectId.Null;

            LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is returned as found: it is not dressed again, and aci is ignored.
            if (layers.Has(name)) return layers[name];

            // The table is opened for read and upgraded to write only when a layer must really be
            // added.
            layers.UpgradeOpen();
            LayerTableRecord ltr = new LayerTableRecord { Name = name };
            ObjectId id = layers.Add(ltr);
            // The record joins the table and the transaction before dressing, so DressNew works on
            // a record that already belongs to db. It is kept only if the caller commits tr.
            tr.AddNewlyCreatedDBObject(ltr, true);
            DressNew(db, tr, ltr, name);
            // A positive aci overrides whatever colour DressNew chose from the map or the
            // standard; 0, the default, keeps that colour.
            if (aci > 0) ltr.Color = Color.FromColorIndex(ColorMethod.ByAci, aci);
            return id;
        }

        /// <summary>Ensure, and return Null when the drawing refuses rather than throwing.</summary>
        public static ObjectId EnsureQuiet(Database db, Transaction tr, string name, short aci = 0)
        {
            // Any failure, such as a name AutoCAD refuses, is noted and becomes ObjectId.Null, so
            // callers must test IsNull before using the id.
            try { return Ensure(db, tr, name, aci); }
            catch (Exception ex) { Fault.Note("LayerState.EnsureQuiet(" + name + ") — the work stays on the current layer", ex); return ObjectId.Null; }
        }

        // ----- classifying a category's geometry for its layer kind -------

        /// <summary>Layer for a library item: the kind it draws on within its domain, chosen by the
        /// detail-drawing switch.</summary>
        public static string MappedLayer(BlockDef item, IEnumerable<Category> cats)
            { return MappedLayer(item, cats, KindOf(item, cats), DrawingKind.ActiveIsDetail()); }

        /// <summary>
        /// Takes the kind and drawing type from the caller. MappedRaw gives the raw answer, where
        /// "0" means no layer was found.
        /// </summary>
        public static string MappedLayer(BlockDef item, IEnumerable<Category> cats, string kind, bool detail)
        {
            string domain;
            string layer = MappedRaw(item, cats, kind, detail, out domain);
            // Only a "0" inside a recognised domain (a non-empty LayerKinds.Canon) goes on to
            // LayerRules.Fallback, together with the layers currently missing. Outside a domain,
            // "0" is returned as it is.
            if (layer == "0" && LayerKinds.Canon(domain).Length > 0)
                layer = LayerRules.Fallback(layer, LayerRules.MissingNow(), domain, kind);
            return layer;
        }

        /// <summary>
        /// Gathers up to three candidates and lets LayerKinds.Resolve choose among them: the
        /// category's layer as prefix, the domain's Plan row for the kind, and, for detail drawings
        /// only, its Detail row. The root domain name goes back through domain.
        /// </summary>
        static string MappedRaw(BlockDef item, IEnumerable<Category> cats, string kind, bool detail, out string domain)
        {
            string cat = item.CategoryId, prefix = null;
            // The categories are copied into a list once, unless they already are one, because
            // they are scanned here and again by Domain.RootName. Null becomes an empty list.
            var catsList = cats as List<Category> ?? new List<Category>(cats ?? new Category[0]);
            bool job = false;
            // A failure while deciding whether the item is a job copy is treated as not a job
            // copy.
            try { job = item != null && !string.IsNullOrEmpty(item.Id) && Db.IsJobCopy(item.Id); } catch { job = false; }
            // A job copy takes the project's own category layer. When the project has none, prefix
            // stays null rather than falling back to the library category. Any other item takes
            // InsertLayer from the first category whose Id matches.
            if (job && Db.ProjectCategoryLayer(cat, out string jl)) prefix = jl;
            else if (!job) foreach (Category c in catsList) if (c.Id == cat) { prefix = c.InsertLayer; break; }
            domain = Domain.RootName(cat, catsList);
            string plan = "", planDetail = "";
            // Rows are looked up only for a recognised domain; otherwise plan and planDetail stay
            // empty.
            if (LayerKinds.Canon(domain).Length > 0)
            {
                plan = LayerKinds.Row(domain, kind, "Plan");
                if (detail) planDetail = LayerKinds.Row(domain, kind, "Detail");
            }
            return LayerKinds.Resolve(detail, planDetail, prefix, plan);
        }

        /// <summary>What MappedLayer would answer, or the caller's own answer where it would answer "0".</summary>
        public static string MappedLayerOr(BlockDef item, IEnumerable<Category> cats, string kind, string fallback)
        {
            // Unlike MappedLayer, no Fallback is tried here: a raw "0" becomes the caller's
            // fallback. A null item returns fallback without reading anything.
            if (item == null) return fallback;
            string domain;
            string layer = MappedRaw(item, cats, kind, DrawingKind.ActiveIsDetail(), out domain);
            return layer != "0" ? layer : fallback;
        }

        /// <summary>The layer the map declares for a library item, or null when it declares none.</summary>
        public static string DeclaredLayer(BlockDef item, IEnumerable<Category> cats)
        {
            if (item == null) return null;
            string domain;
            // This uses the item's own kind and the active drawing type. A raw "0" means the map
            // declares nothing and is returned as null.
            string hit = MappedRaw(item, cats, KindOf(item, cats), DrawingKind.ActiveIsDetail(), out domain);
            return hit != "0" ? hit : null;
        }

        /// <summary>The kind an item draws on: its symbol's kind when it has one, else Areas for the
        /// Hardscape domain and Symbols for every other.</summary>
        public static string KindOf(BlockDef item, IEnumerable<Category> cats)
        {
            try
            {
                // A null item is read as a symbol.
                if (item == null) return "Symbols";
                if (!string.IsNullOrEmpty(item.SymbolId))
                {
                    string sk;
                    // The lock guards the shared cache. The whole cache is dropped when
                    // Db.LibraryStamp moves, so a symbol whose kind has changed is fetched again.
                    lock (_symKinds)
                    {
                        if (_symKindsAt != Db.LibraryStamp)
                        { _symKinds.Clear(); _symKindsAt = Db.LibraryStamp; }
                        if (!_symKinds.TryGetValue(item.SymbolId, out sk))
                        {
                            CategorySymbol s = Db.GetCategorySymbol(item.SymbolId);
                            // A missing symbol or a null kind is cached as "", so it is not
                            // fetched again until the next library write.
                            _symKinds[item.SymbolId] = sk = s != null ? s.Kind ?? "" : "";
                        }
                    }
                    // Any stored kind decides the answer, even one KindOfSymbol does not recognise
                    // (which gives Symbols). Only an empty kind falls through to the domain rule.
                    if (sk.Length > 0) return KindOfSymbol(sk);
                }
                var catsList = cats as List<Category> ?? new List<Category>(cats ?? new Category[0]);
                // The root domain is compared with Hardscape case-insensitively; every other
                // domain, including an unknown one, gives Symbols.
                return string.Equals(Domain.RootName(item.CategoryId, catsList), "Hardscape", StringComparison.OrdinalIgnoreCase)
                    ? "Areas" : "Symbols";
            }
            catch (Exception ex) { Fault.Note("LayerState.KindOf — read as a symbol", ex); return "Symbols"; }
        }

        public static string KindOfSymbol(string symbolKind)
        {
            // The text is trimmed and lowercased, so " Hatch " gives Areas and "LINEAR" gives
            // Runs. Null, empty and any other text give Symbols.
            string kind = (symbolKind ?? "").Trim().ToLowerInvariant();
            if (kind == "hatch") return "Areas";
            if (kind == "linear") return "Runs";
            return "Symbols";
        }

        // ----- linetypes and weights -------

        internal static ObjectId EnsureLinetype(Database db, Transaction tr, string name)
        {
            // Any failure gives Null, which DressNew reads as leaving the linetype alone.
            try
            {
                LinetypeTable table = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                // A linetype already in the drawing is returned without touching any .lin file.
                if (table.Has(name)) return table[name];
                // acadiso.lin is tried first, and acad.lin only when that load throws. If both
                // fail the error is swallowed, and the second lookup decides.
                try { db.LoadLineTypeFile(name, "acadiso.lin"); }
                catch
                {
                    try { db.LoadLineTypeFile(name, "acad.lin"); } catch { }
                }
                // The table is fetched again after loading so that the new record can be found.
                table = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                return table.Has(name) ? table[name] : ObjectId.Null;
            }
            catch { return ObjectId.Null; }
        }

        static LineWeight ParseWeight(string s)
        {
            try
            {
                // Blank and "Default" give the drawing's default weight, and ByLayer and ByBlock
                // map to their own values. Anything else must read as millimetres.
                string text = (s ?? "").Trim();
                if (text.Length == 0 || text.Equals("Default", StringComparison.OrdinalIgnoreCase)) return LineWeight.ByLineWeightDefault;
                if (text.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) return LineWeight.ByLayer;
                if (text.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)) return LineWeight.ByBlock;
                double mm;
                // Text that does not read as a number falls back to the default weight rather than
                // failing.
                if (!TryReadMm(text, out mm)) return LineWeight.ByLineWeightDefault;
                // The snapped hundredths are cast straight to LineWeight, whose values are
                // hundredths of a millimetre. For example, 0.35 becomes 35, which is
                // LineWeight035.
                return (LineWeight)SnapHundredths(mm);
            }
            catch { return LineWeight.ByLineWeightDefault; }
        }

        /// <summary>
        /// Gives other classes the same rules as ParseWeight.
        /// </summary>
        internal static LineWeight WeightOf(string s) { return ParseWeight(s); }

        internal static bool TryReadMm(string s, out double mm)
        {
            // A comma is read as the decimal point and parsing is culture-invariant, so "0,35" and
            // "0.35" both give 0.35 on any PC.
            return double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out mm);
        }

        /// <summary>The nearest weight AutoCAD prints, in hundredths of a millimetre.</summary>
        internal static int SnapHundredths(double mm)
        {
            // The millimetres are rounded to whole hundredths before matching.
            int wanted = (int)Math.Round(mm * 100.0);
            // The list is ascending and the comparison below is strict, so a tie goes to the
            // lighter weight. Examples: 0.33 mm is 33, nearer 35 than 30, so 35. 0.11 mm is 11,
            // two away from both 9 and 13, so 9. Anything above 2.11 gives 211, and anything below
            // zero gives 0.
            int[] weights = { 0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211 };
            int best = weights[0];
            int bestGap = int.MaxValue;
            foreach (int w in weights)
            {
                int gap = Math.Abs(w - wanted);
                if (gap < bestGap) { bestGap = gap; best = w; }
            }
            return best;
        }

        // ----- whether a layer can take the work -------

        public static LayerFacts Read(Database db, Transaction tr, string name)
        {
            // Facts start with only the name. Exists, Locked, Frozen and Off stay false on every
            // early return and on any exception, so an unreadable layer looks like a missing one.
            LayerFacts facts = new LayerFacts { Name = name };
            try
            {
                if (db == null || tr == null || string.IsNullOrEmpty(name)) return facts;
                LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (!layers.Has(name)) return facts;
                facts.Exists = true;
                // Uses the caller's transaction and opens the record for read only.
                LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(layers[name], OpenMode.ForRead);
                facts.Locked = ltr.IsLocked;
                facts.Frozen = ltr.IsFrozen;
                facts.Off = ltr.IsOff;
            }
            catch { }
            return facts;
        }

        /// <summary>
        /// Works without a caller's transaction: it starts and commits its own, first taking
        /// UndoGroup.ReadLock on the owning document when the database belongs to an open one.
        /// </summary>
        public static LayerFacts Read(Database db, string name)
        {
            if (db == null) return new LayerFacts { Name = name };
            try
            {
                Document doc = OwnerOf(db);
                if (doc != null)
                {
                    using (UndoGroup.ReadLock(doc))
                        return ReadUnlocked(db, name);
                }
                // A database with no open document, such as one read from disk, is read without
                // the lock.
                return ReadUnlocked(db, name);
            }
            catch (Exception ex)
            {
                // Facts holding only the name have Locked false, so Announce lets the work go
                // ahead.
                Fault.Note("LayerState.Read(" + name + ") — the layer could not be asked about; it will be treated as free to draw on", ex);
                return new LayerFacts { Name = name };
            }
        }

        static LayerFacts ReadUnlocked(Database db, string name)
        {
            // The transaction only reads; committing it ends it normally.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerFacts facts = Read(db, tr, name);
                tr.Commit();
                return facts;
            }
        }

        static Document OwnerOf(Database db)
        {
            try
            {
                // Returns the open document whose database SameDrawing.Is matches. Null comes back
                // when there is none, or when the document list cannot be walked.
                foreach (Document doc in APP.DocumentManager)
                    if (SameDrawing.Is(doc.Database, db)) return doc;
            }
            catch { }
            return null;
        }

        public static bool Blocked(Database db, Transaction tr, string name)
        {
            // Delegates to the transaction-bound Read, so an unreadable layer gives whatever
            // Blocked says for facts holding only the name.
            return Read(db, tr, name).Blocked;
        }

        /// <summary>Say what the layer means for the work. False when nothing may be placed (the layer is locked).</summary>
        public static bool Announce(Editor ed, LayerFacts f)
        {
            // No facts or no name means nothing to report, so the work may go on.
            if (f == null || string.IsNullOrEmpty(f.Name)) return true;
            // Locked is checked before the editor, so a locked layer returns false even when there
            // is nowhere to write the message.
            if (f.Locked)
            {
                if (ed != null)
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Nothing was placed — the layer \"{0}\" is locked. Unlock it and run this again.\n", f.Name);
                return false;
            }
            if (ed == null) return true;
            // A hidden layer is reported before a missing one, and at most one message is written;
            // both cases still return true.
            if (f.Invisible)
                ed.WriteMessage("\n" + Brand.LinePrefix + " Placing on layer \"{0}\", which is {1}.\n", f.Name, f.HiddenNote());
            else if (!f.Exists)
                ed.WriteMessage("\n" + Brand.LinePrefix + " Layer \"{0}\" did not exist — it has been created.\n", f.Name);
            return true;
        }

        /// <summary>
        /// Sets the entity's layer and then reads it back. This catches a change that does not take
        /// as well as one that throws; each failure goes to moves, when given, with its reason.
        /// </summary>
        public static void Move(Database db, Transaction tr, Entity e, string layer, LayerMoveFailures moves)
        {
            if (e == null || string.IsNullOrEmpty(layer)) return;
            bool moved = false;
            string why = null;
            try
            {
                e.Layer = layer;
                moved = true;
            }
            catch (Exception ex) { why = WhyMoveFailed(db, tr, layer, ex); }
            if (moved)
            {
                // The comparison ignores case, as AutoCAD layer names do.
                try { moved = string.Equals(e.Layer, layer, StringComparison.OrdinalIgnoreCase); }
                catch { moved = false; }
                // The set did not throw but did not take, so there is no exception text to pass
                // on.
                if (!moved) why = WhyMoveFailed(db, tr, layer, null);
            }
            if (!moved && moves != null) moves.Note(layer, why);
        }

        /// <summary>
        /// Reasons are tested in a fixed order: locked, missing, frozen, off, then AutoCAD's own
        /// message. Example: a layer that is both locked and frozen is reported as locked.
        /// </summary>
        public static string WhyMoveFailed(Database db, Transaction tr, string name, Exception ex)
        {
            LayerFacts facts = Read(db, tr, name);
            if (facts.Locked) return "the layer is locked";
            if (!facts.Exists) return "the layer could not be created";
            if (facts.Frozen) return "the layer is frozen";
            if (facts.Off) return "the layer is turned off";
            if (ex != null && !string.IsNullOrEmpty(ex.Message)) return "AutoCAD refused it (" + ex.Message + ")";
            return "AutoCAD refused it";
        }

        // ----- our own layers -------

        public static OurLayers Ours()
        {
            // Starts from the office standard's names (StandardNames leaves out background layers)
            // and adds the map's layers. Each source is read in its own try, so one failing source
            // does not lose the others.
            var names = new List<string>(StandardNames());
            try
            {
                foreach (Category c in Db.GetCategoriesFlat())
                    if (c != null && !string.IsNullOrWhiteSpace(c.InsertLayer)) names.Add(c.InsertLayer);
            }
            catch (Exception ex) { Fault.Note("LayerState.Ours — the categories' layers were not read (the L-* and LS-* families still stand)", ex); }
            try
            {
                foreach (string domain in TagLayers.Domains)
                {
                    string tag = TagLayers.LayerFor(domain);
                    if (tag.Length > 0) names.Add(tag);
                }
                string callout = (Db.GetSetting("callout_layer") ?? "").Trim();
                // An unset callout_layer setting falls back to L-ANNO-CALLOUT.
                names.Add(callout.Length > 0 ? callout : "L-ANNO-CALLOUT");
            }
            catch (Exception ex) { Fault.Note("LayerState.Ours — the tag layers were not read (the L-* and LS-* families still stand)", ex); }
            // The list may hold the same name more than once; it is handed to OurLayers as
            // gathered.
            return new OurLayers(names);
        }

        /// <summary>Each layer the map names, with the domain it belongs to.</summary>
        public static Dictionary<string, string> MapDomains()
        {
            // Maps each layer name to its domain, case-insensitively, and the first source to name
            // a layer keeps it. The order is: category layers, then each tag domain's tag layer
            // and its kind rows in every context, then Sheet Plan rows, the table layer and the
            // tool layers.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                List<Category> cats = Db.GetCategoriesFlat();
                foreach (Category c in cats)
                {
                    string layer = (c.InsertLayer ?? "").Trim();
                    // Blank layers and layers already mapped are skipped, so a layer shared by
                    // several categories keeps the first category's domain.
                    if (layer.Length == 0 || map.ContainsKey(layer)) continue;
                    string domain = LayerKinds.Canon(Domain.RootName(c.Id, cats));
                    // Categories outside a recognised domain, and those under Sheet, add nothing
                    // here.
                    if (domain.Length > 0 && domain != "Sheet") map[layer] = domain;
                }
                foreach (string domain in TagLayers.Domains)
                {
                    string tag = TagLayers.LayerFor(domain);
                    if (tag.Length > 0 && !map.ContainsKey(tag)) map[tag] = domain;
                    foreach (string kind in LayerKinds.KindsOf(domain))
                        foreach (string context in LayerKinds.Contexts)
                        {
                            string row = LayerKinds.Row(domain, kind, context);
                            if (row.Length > 0 && !map.ContainsKey(row)) map[row] = domain;
                        }
                }
                foreach (string kind in LayerKinds.KindsOf("Sheet"))
                {
                    string row = LayerKinds.Row("Sheet", kind, "Plan");
                    // Sheet rows are reported under the label "Tables and Markers" rather than
                    // Sheet, like the table layer below.
                    if (row.Length > 0 && !map.ContainsKey(row)) map[row] = "Tables and Markers";
                }
                string tableLayer = TableRules.LayerNow();
                if (!map.ContainsKey(tableLayer)) map[tableLayer] = "Tables and Markers";
                foreach (ToolLayer tool in ToolLayers.All)
                {
                    // Tools marked Prefix are left out.
                    if (tool.Prefix) continue;
                    string layer = ToolLayers.Of(tool);
                    if (layer.Length > 0 && !map.ContainsKey(layer))
                        map[layer] = tool.Domain == "Sheet" ? "Tables and Markers" : tool.Domain;
                }
            }
            catch (Exception ex) { Fault.Note("LayerState.MapDomains — the map's domains were not all read", ex); }
            // Whatever was gathered before a failure is still returned.
            return map;
        }

        public static string TagDomainOf(string layer)
        {
            try
            {
                // The trimmed name is compared case-insensitively with each tag domain's tag
                // layer. "" comes back when none matches or the tag layers cannot be read.
                foreach (string domain in TagLayers.Domains)
                    if (string.Equals(TagLayers.LayerFor(domain), (layer ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        return domain;
            }
            catch { }
            return "";
        }

        /// <summary>Every layer name the map uses.</summary>
        public static HashSet<string> MapNames()
        {
            // Uses the same sources as MapDomains plus the callout layer, held as a plain
            // case-insensitive set. Category layers under Sheet are included here, while
            // MapDomains leaves them out.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (Category c in Db.GetCategoriesFlat())
                    if (c != null && !string.IsNullOrWhiteSpace(c.InsertLayer)) names.Add(c.InsertLayer.Trim());
                foreach (string domain in TagLayers.Domains)
                {
                    string tag = TagLayers.LayerFor(domain);
                    if (tag.Length > 0) names.Add(tag);
                    foreach (string kind in LayerKinds.KindsOf(domain))
                        foreach (string context in LayerKinds.Contexts)
                        {
                            string row = LayerKinds.Row(domain, kind, context);
                            if (row.Length > 0) names.Add(row);
                        }
                }
                foreach (string kind in LayerKinds.KindsOf("Sheet"))
                {
                    string row = LayerKinds.Row("Sheet", kind, "Plan");
                    if (row.Length > 0) names.Add(row);
                }
                names.Add(TableRules.LayerNow());
                foreach (ToolLayer tool in ToolLayers.All)
                    if (!tool.Prefix) names.Add(ToolLayers.Of(tool));
                string callout = (Db.GetSetting("callout_layer") ?? "").Trim();
                names.Add(callout.Length > 0 ? callout : "L-ANNO-CALLOUT");
            }
            catch (Exception ex) { Fault.Note("LayerState.MapNames — the map's names were not all read", ex); }
            return names;
        }

        // ----- reading a template drawing -------

        public static TemplateRead ReadTemplate(string path)
        {
            // Bad input throws rather than returning, so the caller learns why no template was
            // read.
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("no file was picked");
            string full = Path.GetFullPath(path);
            if (!File.Exists(full)) throw new FileNotFoundException("the file is not there any more", full);

            TemplateRead read = new TemplateRead { Source = Path.GetFileName(full) };
            Document open = null;
            try
            {
                // If the template is already open in AutoCAD, its live database is read instead of
                // the file. A failure walking the documents leaves open null, and the file is
                // read.
                foreach (Document doc in APP.DocumentManager)
                {
                    if (DrawingPath.Same(DrawingPath.Saved(doc.Name), full)) { open = doc; break; }
                }
            }
            catch { }

            if (open != null)
            {
                using (UndoGroup.ReadLock(open))
                    ReadInto(open.Database, read);
            }
            else
            {
                // Otherwise the file is read into a side database built empty and with no
                // document; it is disposed when the block ends.
                using (Database side = new Database(false, true))
                {
                    SafeRead.Read(side, full, FileShare.Read, true, null);
                    ReadInto(side, read);
                    // Layer states are read only in the side copy, because reading them restores
                    // each state in turn and so changes layers' on and frozen flags. An open
                    // template gets no StateHidden entries from this path.
                    try { ReadStates(side, read); }
                    catch (Exception ex) { Fault.Note("ReadTemplate — the layer states were not read", ex); }
                }
            }
            // Runs after the layers are in, whichever way they were read.
            CheckLinetypes(read);
            return read;
        }

        static void ReadInto(Database d, TemplateRead t)
        {
            // Units and measurement are read separately, so one failure does not stop the other.
            try { t.Insunits = (int)d.Insunits; } catch { }
            try { t.Measurement = (int)d.Measurement; } catch { }
            using (Transaction tr = d.TransactionManager.StartTransaction())
            {
                try
                {
                    // Records the current layer and whether it is locked, for TemplateFaults; it
                    // is skipped quietly if it cannot be read.
                    LayerTableRecord current = (LayerTableRecord)tr.GetObject(d.Clayer, OpenMode.ForRead);
                    t.CurrentLayer = current.Name;
                    t.CurrentLayerLocked = current.IsLocked;
                }
                catch { }

                LayerTable layers = (LayerTable)tr.GetObject(d.LayerTableId, OpenMode.ForRead);
                int sort = 0;
                foreach (ObjectId id in layers)
                {
                    LayerTableRecord ltr;
                    try { ltr = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord; }
                    catch { continue; }
                    if (ltr == null || string.IsNullOrEmpty(ltr.Name)) continue;
                    // Xref-dependent layers (flagged, or with a '|' in the name), layer 0 and
                    // Defpoints are not taken into the standard; they are only counted in LeftOut.
                    if (ltr.IsDependent || ltr.Name.IndexOf('|') >= 0 || ltr.Name == "0"
                        || ltr.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase))
                    {
                        t.LeftOut++;
                        continue;
                    }
                    // Sort follows the layer table's own order. It starts at 0 and rises only for
                    // layers that are kept.
                    t.Layers.Add(new StandardLayer
                    {
                        Name = ltr.Name,
                        Description = DescriptionOf(ltr),
                        Color = ColorText(ltr.Color),
                        Linetype = LinetypeName(tr, ltr.LinetypeObjectId),
                        Lineweight = WeightText((int)ltr.LineWeight),
                        Plot = ltr.IsPlottable,
                        Locked = ltr.IsLocked,
                        Frozen = ltr.IsFrozen,
                        Off = ltr.IsOff,
                        Transparency = PercentOf(ltr.Transparency),
                        Sort = sort++
                    });
                }
                // The rest is read in the same transaction; a failure there is noted without
                // losing the layers already read.
                try { ReadRest(d, tr, t); }
                catch (Exception ex) { Fault.Note("LayerState.ReadTemplate — the template's other parts were not all read", ex); }
                tr.Commit();
            }
        }

        // Restores each saved state in the side copy only and notes which layers it hides.
        static void ReadStates(Database side, TemplateRead t)
        {
            // Needs the state names that ReadRest gathered, so it must run after ReadInto. With no
            // names there is nothing to do.
            if (t.LayerStates.Count == 0) return;
            LayerStateManager manager = side.LayerStateManager;
            foreach (string state in t.LayerStates)
            {
                try
                {
                    // Only the On and Frozen parts of each state are restored, which is all the
                    // hidden test below needs; no viewport is passed.
                    manager.RestoreLayerState(state, ObjectId.Null, 0, LayerStateMasks.On | LayerStateMasks.Frozen);
                    var hidden = new List<string>();
                    using (Transaction tr = side.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in (LayerTable)tr.GetObject(side.LayerTableId, OpenMode.ForRead))
                        {
                            LayerTableRecord ltr = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                            // A layer that is off or frozen right after the restore counts as
                            // hidden by that state.
                            if (ltr != null && (ltr.IsOff || ltr.IsFrozen)) hidden.Add(ltr.Name);
                        }
                        tr.Commit();
                    }
                    // Entries are keyed by state name. A state that fails to restore gets no
                    // entry, and the other states still run.
                    t.StateHidden[state] = hidden;
                }
                catch (Exception ex) { Fault.Note("ReadTemplate — the layer state " + state + " was not read", ex); }
            }
        }

        static void ReadRest(Database d, Transaction tr, TemplateRead t)
        {
            // Runs one reading step. If the step throws, its name goes into Unread and the fault
            // is noted, so every later step still runs.
            Action<string, Action> attempt = (what, act) =>
            {
                try { act(); }
                catch (Exception ex)
                {
                    t.Unread.Add(what);
                    Fault.Note("ReadTemplate — " + what, ex);
                }
            };

            attempt("page setups", () =>
            {
                // Named page setups are listed with their plot style table, then each paper-space
                // layout with the prefix "layout " so the two kinds of entry can be told apart.
                // Model space is skipped.
                foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(d.PlotSettingsDictionaryId, OpenMode.ForRead))
                {
                    PlotSettings ps = tr.GetObject(entry.Value, OpenMode.ForRead) as PlotSettings;
                    if (ps != null) t.PageSetups.Add(new KeyValuePair<string, string>(entry.Key, ps.CurrentStyleSheet ?? ""));
                }
                foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(d.LayoutDictionaryId, OpenMode.ForRead))
                {
                    Layout layout = tr.GetObject(entry.Value, OpenMode.ForRead) as Layout;
                    if (layout != null && !layout.ModelType)
                        t.PageSetups.Add(new KeyValuePair<string, string>("layout " + layout.LayoutName, layout.CurrentStyleSheet ?? ""));
                }
            });

            attempt("layer states", () =>
            {
                // false asks for the dictionary without creating it. A drawing with no saved
                // states gives Null and adds nothing.
                ObjectId statesId = d.LayerStateManager.LayerStatesDictionaryId(false);
                if (statesId.IsNull) return;
                foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(statesId, OpenMode.ForRead))
                    t.LayerStates.Add(entry.Key);
            });

            attempt("text styles", () =>
            {
                foreach (ObjectId id in (TextStyleTable)tr.GetObject(d.TextStyleTableId, OpenMode.ForRead))
                {
                    TextStyleTableRecord style = tr.GetObject(id, OpenMode.ForRead) as TextStyleTableRecord;
                    // Shape-file styles, unnamed styles and xref-dependent styles are left out.
                    if (style == null || style.IsShapeFile || string.IsNullOrEmpty(style.Name) || style.IsDependent) continue;
                    t.TextStyles.Add(new TemplateStyle
                    {
                        Name = style.Name,
                        Font = !string.IsNullOrEmpty(style.FileName) ? style.FileName : (style.Font.TypeFace ?? ""),
                        Height = style.TextSize
                    });
                }
            });

            attempt("dimension styles", () =>
            {
                foreach (ObjectId id in (DimStyleTable)tr.GetObject(d.DimStyleTableId, OpenMode.ForRead))
                {
                    DimStyleTableRecord style = tr.GetObject(id, OpenMode.ForRead) as DimStyleTableRecord;
                    if (style != null && !style.IsDependent && !string.IsNullOrEmpty(style.Name))
                        t.DimStyles.Add(style.Name);
                }
            });

            attempt("the scale list", () =>
            {
                ObjectContextManager ocm = d.ObjectContextManager;
                // The annotation scale list is the object context collection named
                // ACDB_ANNOTATIONSCALES. A missing manager or collection adds nothing.
                ObjectContextCollection scales = ocm == null ? null : ocm.GetContextCollection("ACDB_ANNOTATIONSCALES");
                if (scales == null) return;
                foreach (ObjectContext context in scales)
                {
                    AnnotationScale scale = context as AnnotationScale;
                    if (scale != null) t.Scales.Add(scale.Name);
                }
            });
        }

        /// <summary>
        /// Prefers the layer's own Description. When that is blank or unreadable, it reads string
        /// (type 1000) values from the layer's xdata under the application name given, and the last
        /// non-blank one wins. Returns "" when there is none.
        /// </summary>
        static string DescriptionOf(LayerTableRecord ltr)
        {
            try
            {
                string text = ltr.Description;
                if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
            }
            catch { }
            try
            {
                using (ResultBuffer rb = ltr.GetXDataForApplication("AcAecLayerStandard"))
                {
                    if (rb == null) return "";
                    string found = "";
                    foreach (TypedValue tv in rb)
                    {
                        if (tv.TypeCode != 1000) continue;
                        string value = Convert.ToString(tv.Value, CultureInfo.InvariantCulture);
                        if (!string.IsNullOrWhiteSpace(value)) found = value.Trim();
                    }
                    return found;
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// A null id, a record that is not a linetype, or any failure gives "".
        /// </summary>
        static string LinetypeName(Transaction tr, ObjectId id)
        {
            try
            {
                if (id.IsNull) return "";
                LinetypeTableRecord lt = tr.GetObject(id, OpenMode.ForRead) as LinetypeTableRecord;
                return lt == null ? "" : lt.Name;
            }
            catch { return ""; }
        }

        /// <summary>
        /// ACI colours are written as their index, so red is "1". True colours are written as
        /// "#RRGGBB" in hex, so 255,128,0 is "#FF8000". Any other colour method, and any failure,
        /// give "".
        /// </summary>
        internal static string ColorText(Color c)
        {
            try
            {
                if (c == null) return "";
                if (c.ColorMethod == ColorMethod.ByAci) return c.ColorIndex.ToString(CultureInfo.InvariantCulture);
                if (c.ColorMethod == ColorMethod.ByColor) return "#" + c.Red.ToString("X2") + c.Green.ToString("X2") + c.Blue.ToString("X2");
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Any negative value (the ByLayer, ByBlock and default codes) is written "Default".
        /// Otherwise hundredths become millimetres with two places, so 35 gives "0.35".
        /// </summary>
        internal static string WeightText(int hundredths)
        {
            if (hundredths < 0) return "Default";
            return (hundredths / 100.0).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The reverse of DressNew's transparency: alpha 128 gives (255 - 128) * 100 / 255 = 49.8,
        /// rounded to 50 percent. Transparency not set by alpha, and any failure, give 0.
        /// </summary>
        static int PercentOf(Autodesk.AutoCAD.Colors.Transparency t)
        {
            try
            {
                if (!t.IsByAlpha) return 0;
                return (int)Math.Round((255 - t.Alpha) * 100.0 / 255.0);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Collects the distinct linetypes the layers use, sorted and compared case-insensitively.
        /// Continuous, ByLayer, ByBlock and blank are left out.
        /// </summary>
        static void CheckLinetypes(TemplateRead t)
        {
            var used = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (StandardLayer layer in t.Layers)
            {
                string lt = (layer.Linetype ?? "").Trim();
                if (lt.Length == 0 || lt.Equals("Continuous", StringComparison.OrdinalIgnoreCase)
                    || lt.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) || lt.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
                    continue;
                used[lt] = lt;
            }
            t.LinetypesUsed = new List<string>(used.Keys);
            // With nothing to check, the not-found list is empty rather than null.
            if (t.LinetypesUsed.Count == 0)
            {
                t.LinetypesNotFound = new List<string>();
                return;
            }

            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool anyRead = false;
            // Both .lin files are looked up on AutoCAD's search path and their names pooled; a
            // file that is missing or unreadable is skipped.
            foreach (string file in new[] { "acadiso.lin", "acad.lin" })
            {
                try
                {
                    string found = HostApplicationServices.Current.FindFile(file, HostApplicationServices.WorkingDatabase, FindFileHint.Default);
                    if (string.IsNullOrEmpty(found) || !File.Exists(found)) continue;
                    foreach (string n in LinNames(File.ReadAllText(found))) known.Add(n);
                    anyRead = true;
                }
                catch { }
            }
            // If neither file was read, LinetypesNotFound is set to null to mean not checked, and
            // ImportWords reports that instead of a list.
            if (!anyRead)
            {
                t.LinetypesNotFound = null;
                return;
            }
            t.LinetypesNotFound = new List<string>();
            // Each used linetype absent from both files is listed, in the sorted order of
            // LinetypesUsed.
            foreach (string lt in t.LinetypesUsed)
                if (!known.Contains(lt)) t.LinetypesNotFound.Add(lt);
        }

        /// <summary>
        /// A linetype definition line starts with '*', and its name runs from after the '*' to the
        /// first comma. Example: "*DASHED,Dashed __ __" gives "DASHED". Other lines are ignored.
        /// </summary>
        internal static List<string> LinNames(string linText)
        {
            var names = new List<string>();
            foreach (string raw in (linText ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (!line.StartsWith("*")) continue;
                int comma = line.IndexOf(',');
                string n = (comma > 1 ? line.Substring(1, comma - 1) : line.Substring(1)).Trim();
                if (n.Length > 0) names.Add(n);
            }
            return names;
        }

        /// <summary>
        /// Runs four checks in a fixed order; a null read gives no faults.
        /// </summary>
        public static List<string> TemplateFaults(TemplateRead t)
        {
            var faults = new List<string>();
            if (t == null) return faults;
            // Only this direction of mismatch is checked: an imperial INSUNITS with MEASUREMENT 1
            // is not flagged.
            if (t.Measurement == 0 && IsMetric(t.Insunits))
                faults.Add("MEASUREMENT is 0 (imperial) on a " + UnitWord(t.Insunits) + " template: its linetypes and hatches load from acad.lin and acad.pat, not the ISO files");
            foreach (string f in TwoSpellings(t.Layers)) faults.Add(f);
            foreach (string f in SwappedDescriptions(t.Layers)) faults.Add(f);
            // Flagged only when the current layer's name was read as well.
            if (t.CurrentLayerLocked && !string.IsNullOrEmpty(t.CurrentLayer))
                faults.Add("The current layer, " + t.CurrentLayer + ", is locked: every new drawing opens on a locked layer");
            return faults;
        }

        static bool IsMetric(int insunits)
        {
            // INSUNITS codes 4 to 7 are millimetres, centimetres, metres and kilometres; 12 to 17
            // are the other metric units.
            return insunits == 4 || insunits == 5 || insunits == 6 || insunits == 7 || (insunits >= 12 && insunits <= 17);
        }

        internal static string UnitWord(int insunits)
        {
            // Codes without their own word, including 12 to 17, read "metric". TemplateFaults
            // calls this only for metric codes.
            switch (insunits)
            {
                case 4: return "millimetre";
                case 5: return "centimetre";
                case 6: return "metre";
                case 7: return "kilometre";
                case 1: return "inch";
                case 2: return "foot";
                default: return "metric";
            }
        }

        // Words in the layer names that differ only by two neighbouring letters swapped.
        static List<string> TwoSpellings(List<StandardLayer> layers)
        {
            // Each word is uppercased, so "Tree" and "TREE" count as one word. Each word keeps the
            // layer names it appears in, without repeats.
            var faults = new List<string>();
            var byWord = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (StandardLayer layer in layers)
            {
                foreach (Match m in WordRx.Matches(layer.Name ?? ""))
                {
                    string word = m.Value.ToUpperInvariant();
                    List<string> names;
                    if (!byWord.TryGetValue(word, out names)) { names = new List<string>(); byWord[word] = names; }
                    if (!names.Contains(layer.Name)) names.Add(layer.Name);
                }
            }
            // Words come out in ordinal order, so each pair is compared once, with the smaller
            // word first. Example: PLANT from L-PLANT-TREE and PALNT from L-PALNT-SHRB give one
            // fault naming both layers.
            var words = new List<string>(byWord.Keys);
            for (int i = 0; i < words.Count; i++)
            {
                for (int j = i + 1; j < words.Count; j++)
                {
                    if (!Swapped(words[i], words[j])) continue;
                    List<string> first = byWord[words[i]];
                    List<string> second = byWord[words[j]];
                    // Names are sorted so that the layer shown for each word is alphabetically
                    // first; the others are counted as "(+n)".
                    first.Sort(StringComparer.OrdinalIgnoreCase);
                    second.Sort(StringComparer.OrdinalIgnoreCase);
                    faults.Add(words[i] + " and " + words[j] + " spelt two ways: "
                        + first[0] + (first.Count > 1 ? " (+" + (first.Count - 1).ToString() + ")" : "")
                        + " and " + second[0] + (second.Count > 1 ? " (+" + (second.Count - 1).ToString() + ")" : ""));
                }
            }
            return faults;
        }

        internal static bool Swapped(string a, string b)
        {
            // Null, different lengths or identical words are never a swap.
            if (a == null || b == null || a.Length != b.Length || a == b) return false;
            int at = -1;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) { at = i; break; }
            // The first difference must have a next letter to swap with, those two letters must be
            // crossed, and everything after them must be equal. Example: TREE and TERE first
            // differ at index 1, R and E are crossed and the final E matches, so true. TREE and
            // TEER fail.
            if (at < 0 || at + 1 >= a.Length) return false;
            if (a[at] != b[at + 1] || a[at + 1] != b[at]) return false;
            for (int i = at + 2; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        // Two layers of one family whose descriptions each name the other's last part.
        static List<string> SwappedDescriptions(List<StandardLayer> layers)
        {
            var faults = new List<string>();
            var families = new Dictionary<string, List<StandardLayer>>(StringComparer.OrdinalIgnoreCase);
            foreach (StandardLayer layer in layers)
            {
                string n = layer.Name ?? "";
                int dash = n.LastIndexOf('-');
                // Only described layers whose name has a dash that is neither first nor last are
                // grouped; the family is everything before the last dash.
                if (dash <= 0 || dash >= n.Length - 1 || !layer.Described) continue;
                string family = n.Substring(0, dash);
                List<StandardLayer> members;
                if (!families.TryGetValue(family, out members)) { members = new List<StandardLayer>(); families[family] = members; }
                members.Add(layer);
            }
            foreach (KeyValuePair<string, List<StandardLayer>> family in families)
            {
                List<StandardLayer> members = family.Value;
                for (int i = 0; i < members.Count; i++)
                {
                    for (int j = i + 1; j < members.Count; j++)
                    {
                        string partA = LastPart(members[i].Name);
                        string partB = LastPart(members[j].Name);
                        // Last parts shorter than three characters, or equal to each other
                        // ignoring case, are not compared.
                        if (partA.Length < 3 || partB.Length < 3 || string.Equals(partA, partB, StringComparison.OrdinalIgnoreCase)) continue;
                        string descA = members[i].Description;
                        string descB = members[j].Description;
                        // A pair is flagged only when each description names the other's part and
                        // not its own. Example: L-PLANT-TREE described "Shrub planting" and
                        // L-PLANT-SHRUB described "Tree planting" are flagged.
                        if (Says(descA, partB) && !Says(descA, partA) && Says(descB, partA) && !Says(descB, partB))
                            faults.Add(members[i].Name + " and " + members[j].Name + ": their descriptions are swapped");
                    }
                }
            }
            // Sorting makes the report the same whatever order the families were read in.
            faults.Sort(StringComparer.OrdinalIgnoreCase);
            return faults;
        }

        /// <summary>
        /// The trimmed text after the last dash, or the whole name when there is no dash.
        /// </summary>
        static string LastPart(string name)
        {
            string n = name ?? "";
            int dash = n.LastIndexOf('-');
            return (dash >= 0 ? n.Substring(dash + 1) : n).Trim();
        }

        static bool Says(string description, string phrase)
        {
            if (string.IsNullOrEmpty(description) || string.IsNullOrEmpty(phrase)) return false;
            // A whole-word, case-insensitive match where only letters count as word characters.
            // "TREE" is found in "tree-pit" and "2TREE" but not in "TREES".
            return Regex.IsMatch(description, "(?<![A-Za-z])" + Regex.Escape(phrase) + "(?![A-Za-z])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Builds summary lines for an import: the layer count (singular or plural) and how many
        /// layers are described. When linetypes are used, it adds either how many were found in the
        /// .lin files and which were not, or a note that the files were not read.
        /// </summary>
        public static List<string> ImportWords(TemplateRead t, List<string> faults, LayerStandardInfo now)
        {
            var words = new List<string>();
            int count = t == null ? 0 : t.Layers.Count;
            words.Add((t == null ? "" : t.Source) + ": " + count.ToString() + (count == 1 ? " layer, " : " layers, ")
                + (t == null ? 0 : t.Described).ToString() + " with a description.");
            if (t != null && t.LinetypesUsed.Count > 0)
            {
                // Null LinetypesNotFound means the files were not read, not that every linetype
                // was found. Example: DASHED and HIDDEN used with HIDDEN missing gives "1 of 2
                // found" and names HIDDEN.
                words.Add(t.LinetypesNotFound == null
                    ? "Linetypes: " + t.LinetypesUsed.Count.ToString() + " used besides Continuous (this PC's linetype files were not read)."
                    : "Linetypes: " + (t.LinetypesUsed.Count - t.LinetypesNotFound.Count).ToString() + " of " + t.LinetypesUsed.Count.ToString()
                        + " found in acadiso.lin or acad.lin"
                        + (t.LinetypesNotFound.Count > 0
                            ? "; not found: " + string.Join(", ", t.LinetypesNotFound.ToArray()) + " (a layer made with one arrives Continuous)."
                            : "."));
            }
            return words;
        }

        // ----- the office standard -------

        /// <summary>The office standard's row for a layer name, or null when the standard has none.</summary>
        public static StandardLayer StandardFor(string name)
        {
            try
            {
                // The cache is rebuilt when Db.LibraryStamp moves. The first row for a name wins,
                // later case-insensitive duplicates are dropped, and the name is trimmed before
                // lookup.
                if (string.IsNullOrEmpty(name)) return null;
                if (_std == null || _stdAt != Db.LibraryStamp)
                {
                    var rows = new Dictionary<string, StandardLayer>(StringComparer.OrdinalIgnoreCase);
                    foreach (StandardLayer row in Db.GetLayerStandard(false))
                        if (!string.IsNullOrEmpty(row.Name) && !rows.ContainsKey(row.Name)) rows[row.Name] = row;
                    _std = rows;
                    _stdAt = Db.LibraryStamp;
                }
                StandardLayer s;
                return _std.TryGetValue(name.Trim(), out s) ? s : null;
            }
            catch (Exception ex)
            {
                // A null answer lets DressNew carry on from the map alone.
                Fault.Note("LayerState.StandardFor — the office standard was not read; the layer is made from the map alone", ex);
                return null;
            }
        }

        internal static IEnumerable<string> StandardNames()
        {
            var names = new List<string>();
            try
            {
                // Read fresh on every call rather than from the StandardFor cache. Rows without a
                // name, and names OurLayers.IsBackground accepts, are left out.
                foreach (StandardLayer row in Db.GetLayerStandard(false))
                    if (!string.IsNullOrEmpty(row.Name) && !OurLayers.IsBackground(row.Name)) names.Add(row.Name);
            }
            catch (Exception ex) { Fault.Note("LayerState.StandardNames — the office standard was not read (the families still stand)", ex); }
            return names;
        }
    }
}
