// Stand-in for the AutoCAD API: Entity, the drawable object of a drawing. It keeps the common
// properties (layer, colour, linetype, lineweight, transparency, visibility) and gives the shared
// geometry work (extents, transforms, intersections) over the pieces each entity reads as.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Entity
    {
        string _layer = "0";
        ObjectId _layerId;
        string _linetype = "ByLayer";
        ObjectId _linetypeId;
        Color _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        Transparency _transparency = new Transparency(TransparencyMethod.ByLayer);
        [NonSerialized] bool _highlighted;

        public bool Visible { get; set; } = true;
        public double LinetypeScale { get; set; } = 1.0;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

        public string Layer
        {
            get { var id = Resolved(_layerId, Symbols.Table.Layer, _layer); return id.IsNull ? _layer : Symbols.NameOf(id) ?? _layer; }
            set { _layerId = Named(Symbols.Table.Layer, value); _layer = value; }
        }
        /// <summary>The layer's record (layer 0 while the named layer is not in the entity's database).</summary>
        public ObjectId LayerId
        {
            get
            {
                var id = Resolved(_layerId, Symbols.Table.Layer, _layer);
                return id.IsNull && Database != null ? Database.LayerZero : id;
            }
            set { _layerId = value; _layer = Symbols.NameOf(value) ?? _layer; }
        }
        public string Linetype
        {
            get { var id = LinetypeId; return id.IsNull ? _linetype : Symbols.NameOf(id) ?? _linetype; }
            set { _linetypeId = Named(Symbols.Table.Linetype, value); _linetype = value; }
        }
        public ObjectId LinetypeId
        {
            get => Resolved(_linetypeId, Symbols.Table.Linetype, _linetype);
            set { _linetypeId = value; _linetype = Symbols.NameOf(value) ?? _linetype; }
        }
        public Color Color { get => _color; set => _color = value ?? Color.FromColorIndex(ColorMethod.ByLayer, 256); }
        public int ColorIndex
        {
            get => _color.ColorIndex;
            set => _color = Color.FromColorIndex(value == 256 ? ColorMethod.ByLayer : value == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, (short)value);
        }
        public Transparency Transparency { get => _transparency; set => _transparency = value; }

        Database DbOrWorking => Database ?? HostApplicationServices.WorkingDatabase;

        /// <summary>The record a name is set to: a name the database (the entity's, else the working one)
        /// does not hold is refused, as the host refuses it; with no database at all the name is kept alone.</summary>
        ObjectId Named(Symbols.Table table, string name)
        {
            var db = DbOrWorking;
            if (db == null) return ObjectId.Null;
            var id = Symbols.IdOf(db, table, name);
            if (id.IsNull) throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, "'" + name + "' is not in the drawing.");
            return id;
        }

        /// <summary>A kept record id, or (when it was kept from another database, before the entity was
        /// added to its own) the record of that name looked up again.</summary>
        ObjectId Resolved(ObjectId kept, Symbols.Table table, string name)
        {
            if (!kept.IsNull && !kept.IsErased && (Database == null || kept.Database == Database)) return kept;
            return Symbols.IdOf(DbOrWorking, table, name);
        }

        /// <summary>The current layer, linetype and plain ByLayer properties of a database.</summary>
        public void SetDatabaseDefaults() => SetDatabaseDefaults(DbOrWorking);
        public void SetDatabaseDefaults(Database db)
        {
            _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            LinetypeScale = 1.0; LineWeight = LineWeight.ByLayer; Visible = true;
            _transparency = new Transparency(TransparencyMethod.ByLayer);
            _linetype = "ByLayer"; _linetypeId = ObjectId.Null;
            if (db != null)
            {
                _layerId = db.Clayer; _layer = Symbols.NameOf(_layerId) ?? "0";
                _linetypeId = Symbols.IdOf(db, Symbols.Table.Linetype, "ByLayer");
            }
            else { _layer = "0"; _layerId = ObjectId.Null; }
            OnDatabaseDefaults(db);
        }
        /// <summary>What an entity takes from a database besides the common properties (text style, ...).</summary>
        internal virtual void OnDatabaseDefaults(Database db) { }

        public void SetPropertiesFrom(Entity other)
        {
            _layer = other.Layer; _layerId = other.LayerId;
            _linetype = other.Linetype; _linetypeId = other.LinetypeId;
            _color = other._color; _transparency = other._transparency;
            LinetypeScale = other.LinetypeScale; LineWeight = other.LineWeight; Visible = other.Visible;
        }

        public void Highlight() => _highlighted = true;
        public void Unhighlight() => _highlighted = false;
        /// <summary>Asks for a redraw. The stand-in draws nothing: the object is only opened for write, so
        /// that the transaction finds it changed from its fields when it commits.</summary>
        public void RecordGraphicsModified(bool setModified) { if (setModified) AssertWriteEnabled(); }

        // ---- geometry shared by all entities ----

        /// <summary>The outline this entity reads as: the curve itself, a hatch's loops, a text's box, ...</summary>
        internal virtual List<Piece> Pieces() => new List<Piece>();

        public virtual Extents3d GeometricExtents => Geo.Extents(Pieces());

        public virtual void TransformBy(Matrix3d transform) => throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable);

        public virtual Entity GetTransformedCopy(Matrix3d transform)
        {
            var e = (Entity)Clone();
            e.TransformBy(transform);
            return e;
        }

        /// <summary>Adds the simpler entities this one is made of to the collection (the entity stays).</summary>
        public virtual void Explode(DBObjectCollection entitySet) => throw new Runtime.Exception(Runtime.ErrorStatus.CannotExplodeEntity);

        /// <summary>The points where the two entities cross, worked out in plan; the points lie on this entity.</summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Plane projectionPlane, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            Geo.Intersect(Geo.InPlan(Pieces()), Geo.InPlan(entityPointer.Pieces()), points);
        }

        // ---- shared helpers for the transforms of planar entities ----
        internal static Vector3d Carry(Vector3d normal, Matrix3d m)
        {
            var n = normal.TransformBy(m);
            return n.Length < 1e-300 ? normal : n.GetNormal();
        }
        /// <summary>An angle measured in the plane of normal n, carried through m into the plane of n2.</summary>
        internal static double CarryAngle(double angle, Vector3d n, Vector3d n2, Matrix3d m)
        {
            var dir = Geo.OcsX(n) * Math.Cos(angle) + Geo.OcsY(n) * Math.Sin(angle);
            return Geo.AngleInOcs(dir.TransformBy(m), n2);
        }
        /// <summary>How much m stretches lengths lying in the plane of normal n.</summary>
        internal static double ScaleIn(Vector3d n, Matrix3d m) => Geo.OcsX(n).TransformBy(m).Length;
    }
}
