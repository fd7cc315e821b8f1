// Stand-in for the AutoCAD API: symbol tables (records kept by name, case-insensitive) and their records.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class SymbolTable : IEnumerable<ObjectId>
    {
        internal List<ObjectId> Records = new List<ObjectId>();

        internal IEnumerable<SymbolTableRecord> LiveRecords => Records.Where(r => !r.IsErased).Select(r => (SymbolTableRecord)r.Target);

        private SymbolTableRecord Find(string name) =>
            LiveRecords.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string key) => key != null && Find(key) != null;
        public bool Has(ObjectId id) => Records.Contains(id) && !id.IsErased;

        public ObjectId this[string key]
        {
            get
            {
                var r = Find(key);
                if (r == null) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "'" + key + "' is not in the table");
                return r.ObjectId;
            }
        }

        public ObjectId Add(SymbolTableRecord value)
        {
            if (Db == null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            if (this is BlockTable bt && value.Name.Length == 2 && value.Name[0] == '*') value.Name = bt.AnonymousName(value.Name);
            if (string.IsNullOrEmpty(value.Name)) throw new Runtime.Exception(ErrorStatus.InvalidSymbolTableName);
            if (Has(value.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, "'" + value.Name + "' is already in the table");
            AssertWriteEnabled();
            Records.Add(Db.AddObject(value, ObjectId));
            return value.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Records.Where(r => !r.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void WriteFields(ObjectFields f) { base.WriteFields(f); f.SetList("Records", Records); }
        internal override void ReadFields(ObjectFields f) { base.ReadFields(f); Records = f.GetList<ObjectId>("Records"); }
        internal override IEnumerable<ObjectId> OwnedIds() => base.OwnedIds().Concat(Records);
        internal override void ForgetOwned(ObjectId id) { base.ForgetOwned(id); Records.Remove(id); }
    }

    public partial class SymbolTableRecord
    {
        private string _name = "";

        public string Name
        {
            get => _name;
            set
            {
                if (OwnerIdField.Target is SymbolTable t && Db != null && !Erased && !string.Equals(value, _name, StringComparison.OrdinalIgnoreCase) && t.Has(value))
                    throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, "'" + value + "' is already in the table");
                AssertWriteEnabled();
                _name = value ?? "";
            }
        }

        // Records brought in from an external reference carry the xref's name and a bar: "XREF|NAME".
        public bool IsDependent => _name.Contains("|");
        /// <summary>
        /// Every dependent record counts as resolved in this stub, whatever became of its external
        /// reference. In AutoCAD, a record from an xref that could not be loaded is dependent but
        /// not resolved.
        /// </summary>
        public bool IsResolved => IsDependent;

        internal override void WriteFields(ObjectFields f) { base.WriteFields(f); f.Set("Name", _name); }
        internal override void ReadFields(ObjectFields f) { base.ReadFields(f); _name = f.Get("Name", ""); }
    }

    public partial class BlockTable
    {
        private int _anonymous;

        // "*U12": the next free anonymous name with the given prefix.
        internal string AnonymousName(string prefix)
        {
            string name;
            do name = prefix + (++_anonymous); while (Has(name));
            return name;
        }
    }

    public partial class ViewTable : SymbolTable { }
    public partial class ViewportTable : SymbolTable { }
}
