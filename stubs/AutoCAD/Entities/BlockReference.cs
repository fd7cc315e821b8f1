// Stand-in for the AutoCAD API: BlockReference, a placed copy of a block (position, rotation, scale,
// normal), owning its attribute references; and the properties of a dynamic block reference.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class BlockReference
    {
        ObjectId _btr;
        internal List<ObjectId> _attributes = new List<ObjectId>();
        List<DynProp> _dyn;

        protected BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; _btr = blockTableRecord; }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get => _btr; set { AssertWriteEnabled(); _btr = value; } }
        public string Name => Symbols.NameOf(_btr) ?? "";

        /// <summary>The dynamic block this reference shows: the block itself, as the stand-in makes no anonymous copies.</summary>
        public ObjectId DynamicBlockTableRecord => _btr;
        public bool IsDynamicBlock => (Symbols.Open(DynamicBlockTableRecord) as BlockTableRecord)?.IsDynamicBlock ?? false;

        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        internal override IEnumerable<ObjectId> OwnedIds()
        {
            foreach (var id in base.OwnedIds()) yield return id;
            foreach (var id in _attributes) yield return id;
        }
        internal override void ForgetOwned(ObjectId id) { base.ForgetOwned(id); _attributes.Remove(id); }

        /// <summary>A copy outside the database: the attributes stay with the original (they are owned objects).</summary>
        public override object Clone()
        {
            var c = (BlockReference)base.Clone();
            c._attributes = new List<ObjectId>();
            return c;
        }

        Point3d BlockOrigin => (Symbols.Open(_btr) as BlockTableRecord)?.Origin ?? Point3d.Origin;

        /// <summary>Block coordinates to world: the block's origin to the position, scaled, turned and
        /// stood on the normal.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                Vector3d x = Geo.OcsX(Normal), y = Geo.OcsY(Normal), z = Normal.GetNormal();
                var frame = new Matrix3d(new[] { x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0, 0, 0, 0, 1.0 });
                var o = BlockOrigin;
                return Matrix3d.Displacement(Position.GetAsVector()) * frame * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * ScaleFactors.GetMatrix() * Matrix3d.Displacement(Point3d.Origin - o);
            }
        }

        /// <summary>Moves, turns and scales the reference (its attributes go with it).</summary>
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            var n2 = Carry(Normal, transform);
            var xdir = Geo.OcsX(Normal) * Math.Cos(Rotation) + Geo.OcsY(Normal) * Math.Sin(Rotation);
            var ydir = Normal.GetNormal().CrossProduct(xdir);
            Vector3d x2 = xdir.TransformBy(transform), y2 = ydir.TransformBy(transform), z2 = Normal.GetNormal().TransformBy(transform);
            double sx = ScaleFactors.X * x2.Length, sy = ScaleFactors.Y * y2.Length, sz = ScaleFactors.Z * z2.Length;
            // a mirror is kept as a negative X scale, the block's X axis then running the other way
            if (Geo.Det(transform) < 0) { sx = -sx; x2 = -x2; }
            Rotation = Geo.AngleInOcs(x2, n2);
            ScaleFactors = new Scale3d(sx, sy, sz);
            Position = Position.TransformBy(transform);
            Normal = n2;
            foreach (var id in _attributes)
                if (!id.IsErased) ((Entity)id.GetObject(OpenMode.ForWrite, false, true)).TransformBy(transform);
        }

        IEnumerable<Entity> BlockEntities()
        {
            var btr = Symbols.Open(_btr) as BlockTableRecord;
            if (btr == null) yield break;
            foreach (ObjectId id in btr) if (Symbols.Open(id) is Entity e) yield return e;
        }

        /// <summary>The block's entities as seen through this reference, with the visible attributes.</summary>
        internal override List<Piece> Pieces()
        {
            var m = BlockTransform; var r = new List<Piece>();
            foreach (var e in BlockEntities())
            {
                if (e is AttributeDefinition ad && !ad.Constant) continue;
                foreach (var p in e.Pieces()) r.Add(p.Transformed(m));
            }
            foreach (var id in _attributes)
                if (Symbols.Open(id) is AttributeReference a && !a.Invisible && a.Visible) r.AddRange(a.Pieces());
            return r;
        }

        /// <summary>Copies of the block's entities placed as this reference places them; entities on
        /// layer 0 take the reference's layer and ByBlock colours take its colour.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            var m = BlockTransform;
            foreach (var e in BlockEntities())
            {
                var c = e.GetTransformedCopy(m);
                if (c.Layer == "0") c.LayerId = LayerId;
                if (c.Color.IsByBlock) c.Color = Color;
                entitySet.Add(c);
            }
        }

        // ---- dynamic block properties ----
        internal sealed class DynProp
        {
            public string Name; public object Value; public bool ReadOnly;
            public DynamicBlockReferencePropertyUnitsType Units; public object[] Allowed = new object[0];
        }

        /// <summary>The reference's own values of its dynamic block's properties; the block's record
        /// lists them (name, value, allowed values) under "DynamicProperties".</summary>
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection
        {
            get
            {
                if (_dyn == null)
                {
                    _dyn = new List<DynProp>();
                    var def = Symbols.Open(DynamicBlockTableRecord) as BlockTableRecord;
                    if (def != null)
                        foreach (var o in def.GetVar("DynamicProperties", new List<object>()))
                        {
                            if (!(o is ObjectFields f)) continue;
                            _dyn.Add(new DynProp
                            {
                                Name = f.Get("Name", ""), Value = f.Raw("Value"), ReadOnly = f.Get("ReadOnly", false),
                                Units = f.Get("Units", DynamicBlockReferencePropertyUnitsType.NoUnits),
                                Allowed = f.GetList<object>("Allowed").ToArray()
                            });
                        }
                }
                var c = new DynamicBlockReferencePropertyCollection();
                foreach (var p in _dyn) c.Items.Add(new DynamicBlockReferenceProperty(this, p));
                return c;
            }
        }
    }

    public partial class DynamicBlockReferencePropertyCollection : IEnumerable<DynamicBlockReferenceProperty>
    {
        internal readonly List<DynamicBlockReferenceProperty> Items = new List<DynamicBlockReferenceProperty>();
        public int Count => Items.Count;
        public DynamicBlockReferenceProperty this[int index] => Items[index];
        public IEnumerator<DynamicBlockReferenceProperty> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public partial class DynamicBlockReferenceProperty
    {
        readonly BlockReference _owner; readonly BlockReference.DynProp _p;
        internal DynamicBlockReferenceProperty(BlockReference owner, BlockReference.DynProp p) { _owner = owner; _p = p; }

        public string PropertyName => _p.Name;
        public bool ReadOnly => _p.ReadOnly;
        public DynamicBlockReferencePropertyUnitsType UnitsType => _p.Units;
        public object[] GetAllowedValues() => (object[])_p.Allowed.Clone();

        /// <summary>The value; a read-only property, or a value outside the allowed list, is refused.</summary>
        public object Value
        {
            get => _p.Value;
            set
            {
                if (_p.ReadOnly) throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, PropertyName + " is read-only.");
                if (_p.Allowed.Length > 0 && Array.FindIndex(_p.Allowed, a => Same(a, value)) < 0)
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, value + " is not an allowed value of " + PropertyName + ".");
                _owner.AssertWriteEnabled();
                _p.Value = value;
            }
        }
        static bool Same(object a, object b)
        {
            if (a == null || b == null) return a == b;
            if (a is IConvertible && b is IConvertible && !(a is string) && !(b is string))
                try { return Math.Abs(Convert.ToDouble(a) - Convert.ToDouble(b)) < 1e-9; } catch { }
            return a.Equals(b);
        }
    }
}
