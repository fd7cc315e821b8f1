// Stand-in for the AutoCAD API: copying objects within and between databases (DeepCloneObjects,
// WblockCloneObjects, Wblock, Insert), external references, Purge and linetype files.
// A clone is a new object of the same type reading the source's field record (see DBObject.cs) with its
// ObjectIds mapped: objects cloned in the same operation map to their clones; within one database other
// references stay; into another database a symbol table record or a named-dictionary entry maps to the one of
// the same name there (cloned across when missing), anything else is dropped. A table record cloned into a table
// that already has one of its name maps to that one (DuplicateRecordCloning.Ignore, the one mode there is).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        /// <summary>
        /// deferXlation is ignored: ids are translated before this returns, unlike AutoCAD, where
        /// true leaves the mapping untranslated so that later clone calls can add to it before
        /// translation runs.
        /// </summary>
        public void DeepCloneObjects(ObjectIdCollection objectIds, ObjectId owner, IdMapping idMap, bool deferXlation) =>
            new Cloner(this, this, idMap).Run(objectIds, owner);

        /// <summary>
        /// deferTranslation is ignored as well: the clones' ids are translated before this returns,
        /// whereas AutoCAD defers that translation when it is true.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection objectIds, ObjectId owner, IdMapping idMap, DuplicateRecordCloning cloning, bool deferTranslation) =>
            new Cloner(this, owner.Database, idMap).Run(objectIds, owner);

        // A new database with the given entities in its model space, based at basePoint.
        public Database Wblock(ObjectIdCollection outObjIds, Point3d basePoint)
        {
            var db = new Database(true, true);
            new Cloner(this, db, new IdMapping())
                .Run(outObjIds, SymbolUtilityServices.GetBlockModelSpaceId(db));
            db.Insbase = basePoint;
            db.Insunits = Insunits;
            return db;
        }

        // A new database whose model space holds the block's entities.
        public Database Wblock(ObjectId blockId)
        {
            var block = (BlockTableRecord)blockId.Target;
            var db = Wblock(new ObjectIdCollection(block.Entities.Where(e => !e.IsErased).ToArray()), block.Origin);
            if (block.Units != UnitsValue.Undefined) db.Insunits = block.Units;
            return db;
        }

        // A copy of the whole database.
        public Database Wblock() => Wblock(SymbolUtilityServices.GetBlockModelSpaceId(this));

        // Makes (or redefines) the block blockName from the source drawing's model space; returns its id.
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            var bt = BlockTable;
            BlockTableRecord block;
            if (bt.Has(blockName))
            {
                block = (BlockTableRecord)bt[blockName].Target;
                block.AssertWriteEnabled();
                foreach (var e in block.Entities.Where(e => !e.IsErased).ToList()) e.Target.Erase();
            }
            else
            {
                block = new BlockTableRecord { Name = blockName };
                bt.Add(block);
            }
            var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(dataBase).Target;
            new Cloner(dataBase, this, new IdMapping())
                .Run(new ObjectIdCollection(ms.Entities.Where(e => !e.IsErased).ToArray()), block.ObjectId);
            block.Origin = dataBase.Insbase;
            block.Units = dataBase.Insunits;
            return block.ObjectId;
        }

        // Leaves in ids only the objects nothing in the database refers to (and that are not standard records).
        public void Purge(ObjectIdCollection ids)
        {
            var used = new HashSet<ObjectId>(Header.Ids());
            foreach (var o in Live)
                foreach (var r in o.Fields().Ids())
                    if (r.Target.OwnerIdField != o.ObjectId) used.Add(r);
            foreach (var r in Live.OfType<Layout>().Select(l => l.BlockTableRecordId)) used.Add(r);
            used.UnionWith(new[] { LayerZero, ContinuousLinetype, ByLayerLinetype, ByBlockLinetype, SymbolId(TextStyleTableIdField, "Standard"),
                SymbolId(DimStyleTableIdField, "Standard"), SymbolId(RegAppTableIdField, "ACAD") });
            foreach (var id in ids.ToList())
                if (used.Contains(id) || id.IsErased) ids.Remove(id);
        }

        // --- external references ---
        private IEnumerable<BlockTableRecord> Xrefs(ObjectIdCollection only) => BlockTable.LiveRecords.OfType<BlockTableRecord>()
            .Where(b => b.IsFromExternalReference && (only == null || only.Contains(b.ObjectId)));

        // Finds each external reference's file and loads its model space into the reference's block.
        public void ResolveXrefs(bool useThreadEngine, bool doNewOnly)
        {
            foreach (var x in Xrefs(null).ToList())
                if (!doNewOnly || x.XrefStatus != XrefStatus.Resolved) LoadXref(x);
        }

        public void ReloadXrefs(ObjectIdCollection xrefIds)
        {
            foreach (var x in Xrefs(xrefIds).ToList()) { x.IsUnloaded = false; LoadXref(x); }
        }

        // Makes the external references ordinary blocks holding what their files hold.
        public void BindXrefs(ObjectIdCollection xrefIds, bool insertBind)
        {
            // insertBind is ignored: the block keeps its content and simply stops being an
            // external reference, while AutoCAD's bind renames xref-dependent symbols with a $0$
            // infix unless insertBind merges them; here there are none to rename, because LoadXref
            // maps them by name.
            foreach (var x in Xrefs(xrefIds).ToList())
            {
                if (x.XrefStatus != XrefStatus.Resolved) LoadXref(x);
                if (x.XrefStatus != XrefStatus.Resolved) throw new Runtime.Exception(ErrorStatus.FileNotFound, x.PathName);
                x.PathName = "";
                x.SetXrefStatus(XrefStatus.NotAnXref);
            }
        }

        private void LoadXref(BlockTableRecord x)
        {
            var path = XrefFiles.Find(x.PathName, this);
            if (path == null) { x.SetXrefStatus(XrefStatus.FileNotFound); return; }
            using (var src = new Database(false, true))
            {
                src.ReadDwgFile(path, FileShare.Read, true, null);
                x.AssertWriteEnabled();
                foreach (var e in x.Entities.Where(e => !e.IsErased).ToList()) e.Target.Erase();
                var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(src).Target;
                // Symbol table records that the xref's entities refer to map to host records of
                // the same name, or are copied in under that name; AutoCAD instead makes
                // xref-dependent records named after the xref (xref|name), kept apart from the
                // host's own.
                new Cloner(src, this, new IdMapping())
                    .Run(new ObjectIdCollection(ms.Entities.Where(e => !e.IsErased).ToArray()), x.ObjectId);
            }
            x.SetXrefStatus(XrefStatus.Resolved);
        }

        // --- linetypes ---
        // Loads the named linetype ("*" for all) from a .lin file found on the search path.
        public void LoadLineTypeFile(string ltName, string filename)
        {
            var path = HostApplicationServices.Current.FindFile(filename, this, FindFileHint.Default);
            var table = Get<LinetypeTable>(LinetypeTableIdField);
            bool any = false;
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                var head = lines[i].Trim();
                if (!head.StartsWith("*")) continue;
                int comma = head.IndexOf(',');
                string name = (comma < 0 ? head.Substring(1) : head.Substring(1, comma - 1)).Trim();
                if (ltName != "*" && !string.Equals(name, ltName, StringComparison.OrdinalIgnoreCase)) continue;
                if (table.Has(name))
                {
                    if (ltName == "*") continue;
                    throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, "Linetype '" + name + "' is already loaded");
                }
                int j = i + 1;
                while (j < lines.Length && (lines[j].Trim().Length == 0 || lines[j].TrimStart().StartsWith(";"))) j++;
                var rec = new LinetypeTableRecord { Name = name, AsciiDescription = comma < 0 ? "" : head.Substring(comma + 1).Trim() };
                table.Add(rec);
                if (j < lines.Length) LinFile.Fill(this, rec, lines[j].Trim());
                any = true;
            }
            if (!any) throw new Runtime.Exception(ErrorStatus.UndefinedLineType, "No linetype '" + ltName + "' in " + filename);
        }
    }

    // The pattern line of a .lin definition: "A,dash,gap,[TEXT,STYLE,S=..,R=..,X=..,Y=..],...".
    internal static class LinFile
    {
        public static void Fill(Database db, LinetypeTableRecord rec, string pattern)
        {
            var items = Split(pattern);
            int start = items.Count > 0 && items[0].Length == 1 && char.IsLetter(items[0][0]) ? 1 : 0;
            var dashes = new List<string>();
            var specs = new Dictionary<int, string>();
            foreach (var item in items.Skip(start))
                if (item.StartsWith("[")) specs[dashes.Count - 1] = item.Trim('[', ']');
                else dashes.Add(item);
            rec.NumDashes = dashes.Count;
            double length = 0;
            for (int k = 0; k < dashes.Count; k++)
            {
                double d = double.Parse(dashes[k], System.Globalization.CultureInfo.InvariantCulture);
                rec.SetDashLengthAt(k, d);
                length += Math.Abs(d);
                if (specs.TryGetValue(k, out var spec)) Spec(db, rec, k, spec);
            }
            rec.PatternLength = length;
        }

        private static void Spec(Database db, LinetypeTableRecord rec, int k, string spec)
        {
            var parts = Split(spec);
            if (parts.Count < 2) return;
            string first = parts[0];
            // Only a quoted first field sets text; for a shape entry no shape is looked up and no
            // shape number is set, and the .shx file named second is sought as a text style name,
            // falling back to Standard, whereas AutoCAD loads that shape file.
            if (first.StartsWith("\"")) rec.SetTextAt(k, first.Trim('"'));
            var styles = db.Get<TextStyleTable>(db.TextStyleTableId);
            string style = parts[1];
            rec.SetShapeStyleAt(k, styles.Has(style) ? styles[style] : db.SymbolId(db.TextStyleTableId, "Standard"));
            double x = 0, y = 0;
            foreach (var p in parts.Skip(2))
            {
                int eq = p.IndexOf('=');
                if (eq < 0) continue;
                string key = p.Substring(0, eq).Trim().ToUpperInvariant();
                string val = p.Substring(eq + 1).Trim();
                // A d, r or g suffix is cut off and the number is always taken as degrees, unlike
                // AutoCAD's .lin format, where r marks radians and g grads.
                double num = double.TryParse(val.TrimEnd('d', 'D', 'r', 'R', 'g', 'G'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
                if (key == "S") rec.SetShapeScaleAt(k, num);
                else if (key == "R" || key == "A") { rec.SetShapeRotationAt(k, num * Math.PI / 180); rec.SetShapeIsUcsOrientedAt(k, key == "A"); }
                else if (key == "X") x = num;
                else if (key == "Y") y = num;
            }
            rec.SetShapeOffsetAt(k, new Vector2d(x, y));
        }

        private static List<string> Split(string s)
        {
            var parts = new List<string>();
            int depth = 0; bool quoted = false; int from = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"') quoted = !quoted;
                else if (!quoted && c == '[') depth++;
                else if (!quoted && c == ']') depth--;
                else if (!quoted && depth == 0 && c == ',') { parts.Add(s.Substring(from, i - from).Trim()); from = i + 1; }
            }
            parts.Add(s.Substring(from).Trim());
            return parts.Where(p => p.Length > 0).ToList();
        }
    }

    internal sealed class Cloner
    {
        private readonly Database _src, _dest;
        private readonly IdMapping _map;
        private readonly List<DBObject> _made = new List<DBObject>();

        public Cloner(Database src, Database dest, IdMapping map)
        {
            _src = src; _dest = dest; _map = map;
        }

        /// <summary>
        /// No BeginDeepClone, DeepCloneEnded or wblock notifications are raised around a run here,
        /// as AutoCAD raises them; the destination learns of each new object only through
        /// RaiseAppended in Finish.
        /// </summary>
        public void Run(ObjectIdCollection ids, ObjectId owner)
        {
            var ownerObj = owner.Target;
            foreach (ObjectId id in ids)
            {
                if (id.IsNull || id.IsErased || _map.Contains(id)) continue;
                var o = id.Target;
                if (ownerObj is SymbolTable table && o is SymbolTableRecord rec && table.Has(rec.Name))
                {
                    var existing = table[rec.Name];
                    _map.Add(new IdPair(id, existing, false, true, true));
                    continue;
                }
                var c = Make(o, owner, true);
                Attach(ownerObj, o, c);
            }
            Finish();
        }

        // A new object (and new objects for all it owns) in the destination, without fields yet.
        private DBObject Make(DBObject source, ObjectId owner, bool primary)
        {
            var c = DBObject.NewOfType(source.GetType());
            _dest.AddObject(c, owner, false);
            _map.Add(new IdPair(source.ObjectId, c.ObjectId, true, primary, true));
            _made.Add(c);
            foreach (var sub in source.OwnedIds().ToList())
                if (!sub.IsNull && !sub.IsErased && !_map.Contains(sub)) Make(sub.Target, c.ObjectId, false);
            return c;
        }

        // Puts a primary clone into its new owner's list.
        private static void Attach(DBObject owner, DBObject source, DBObject clone)
        {
            owner.AssertWriteEnabled();
            switch (owner)
            {
                case BlockTableRecord b: b.Entities.Add(clone.ObjectId); break;
                case SymbolTable t: t.Records.Add(clone.ObjectId); break;
                case DBDictionary d:
                    string key = (source.OwnerIdField.Target as DBDictionary)?.NameAt(source.ObjectId) ?? clone.Handle.ToString();
                    while (d.Contains(key)) key += "_";
                    d.SetAt(key, clone);
                    break;
            }
        }

        private void Finish()
        {
            for (int i = 0; i < _made.Count; i++)
            {
                var c = _made[i];
                var source = _map.First(p => p.Value == c.ObjectId).Key.Target;
                c.ReadFields(source.Fields().MapIds(Translate));
            }
            foreach (var c in _made.ToList()) _dest.RaiseAppended(c);
        }

        private ObjectId Translate(ObjectId id)
        {
            if (id.IsNull) return id;
            if (_map.TryGet(id, out var pair)) return pair.Value;
            if (id.Database == _dest) return id;
            if (id.Database != _src || id.IsErased) return ObjectId.Null;
            return Foreign(id.Target);
        }

        // The destination's counterpart of a source object that was not cloned: by name, cloned across when missing.
        private ObjectId Foreign(DBObject o)
        {
            var owner = o.OwnerIdField.Target;
            if (o is SymbolTableRecord rec && owner is SymbolTable)
            {
                int which = Array.IndexOf(_src.Roots, owner.ObjectId);
                if (which < 0) return ObjectId.Null;
                var table = (SymbolTable)_dest.Roots[which].Target;
                if (table.Has(rec.Name))
                {
                    var there = table[rec.Name];
                    _map.Add(new IdPair(o.ObjectId, there, false, false, true));
                    return there;
                }
                var c = Make(o, table.ObjectId, false);
                table.Records.Add(c.ObjectId);
                c.ReadFields(o.Fields().MapIds(Translate));
                _made.Remove(c);
                Finish(c);
                return c.ObjectId;
            }
            var path = new List<string>();
            var at = o;
            while (at.OwnerIdField.Target is DBDictionary d && at.OwnerIdField != _src.NamedObjectsDictionaryId)
            {
                path.Insert(0, d.NameAt(at.ObjectId));
                at = d;
            }
            if (at.OwnerIdField != _src.NamedObjectsDictionaryId) return ObjectId.Null;
            path.Insert(0, _src.Nod.NameAt(at.ObjectId));
            // Layouts belong to their drawing: a reference to another drawing's layout is dropped.
            if (string.Equals(path[0], "ACAD_LAYOUT", StringComparison.OrdinalIgnoreCase)) return ObjectId.Null;
            var dict = _dest.Nod;
            for (int i = 0; i < path.Count - 1; i++)
                dict = (DBDictionary)(dict.Contains(path[i]) ? dict.GetAt(path[i]) : dict.SetAt(path[i], new DBDictionary())).Target;
            string key = path[path.Count - 1];
            if (key == null) return ObjectId.Null;
            if (dict.Contains(key))
            {
                var there = dict.GetAt(key);
                _map.Add(new IdPair(o.ObjectId, there, false, false, true));
                return there;
            }
            var made = Make(o, dict.ObjectId, false);
            dict.SetAt(key, made);
            _made.Remove(made);
            made.ReadFields(o.Fields().MapIds(Translate));
            Finish(made);
            return made.ObjectId;
        }

        // The objects owned by a foreign clone still wait in _made and are filled by the main pass.
        private void Finish(DBObject c) => _dest.RaiseAppended(c);
    }
}
