// Stand-in for the AutoCAD API: the symbol table records. Simple settings are kept in the object's own
// setting record (DBObject.GetVar/SetVar), so they are undone, copied and saved with it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class BlockTableRecord : IEnumerable<ObjectId>
    {
        public static string ModelSpace => "*Model_Space";
        public static string PaperSpace => "*Paper_Space";

        internal List<ObjectId> Entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            if (Db == null) throw new Runtime.Exception(Runtime.ErrorStatus.MustFirstAddBlockToDb);
            AssertWriteEnabled();
            var id = Db.AddObject(entity, ObjectId);
            Entities.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Entities.Where(e => !e.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public string Comments { get => GetVar("Comments", ""); set => SetVar("Comments", value); }
        public Point3d Origin { get => GetVar("Origin", Point3d.Origin); set => SetVar("Origin", value); }
        public UnitsValue Units { get => GetVar("Units", UnitsValue.Undefined); set => SetVar("Units", value); }
        public BlockScaling BlockScaling { get => GetVar("BlockScaling", default(BlockScaling)); set => SetVar("BlockScaling", value); }
        public ObjectId LayoutId { get => GetVar("LayoutId", ObjectId.Null); set => SetVar("LayoutId", value); }
        public bool IsLayout => !LayoutId.IsNull && !LayoutId.IsErased;
        /// <summary>
        /// Whether a block is anonymous is worked out here from its name alone: any name starting
        /// with "*" counts, except the model and paper space names. AutoCAD instead reads the
        /// anonymous flag kept on the record.
        /// </summary>
        public bool IsAnonymous => Name.StartsWith("*") && !Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) && !Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        public bool IsDynamicBlock => GetVar("IsDynamicBlock", false);

        // An external reference: a block whose contents come from the drawing file at PathName.
        public string PathName { get => GetVar("PathName", ""); set => SetVar("PathName", value ?? ""); }
        public bool IsFromExternalReference => PathName.Length > 0;
        public bool IsFromOverlayReference { get => IsFromExternalReference && GetVar("Overlay", false); set => SetVar("Overlay", value); }
        public bool IsUnloaded { get => GetVar("Unloaded", false); set => SetVar("Unloaded", value); }
        public XrefStatus XrefStatus
        {
            get
            {
                if (!IsFromExternalReference) return XrefStatus.NotAnXref;
                if (IsUnloaded) return XrefStatus.Unloaded;
                return GetVar("XrefStatus", XrefStatus.Unresolved);
            }
        }
        internal void SetXrefStatus(XrefStatus s) => SetVar("XrefStatus", s);

        // The drawing an external reference comes from, read from its file.
        public Database GetXrefDatabase(bool includeUnresolved)
        {
            if (!IsFromExternalReference) return null;
            var path = XrefFiles.Find(PathName, Db);
            if (path == null) { if (includeUnresolved) return null; throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, PathName); }
            // Unlike AutoCAD, which hands out the xref drawing it has already loaded into the host
            // database, this stub reads a new Database from the file on every call. Each call
            // therefore gives a separate copy, and changes made to one are not seen through the
            // block or through any other call.
            var x = new Database(false, true);
            x.ReadDwgFile(path, System.IO.FileShare.Read, true, null);
            return x;
        }

        public bool HasAttributeDefinitions => Entities.Any(e => !e.IsErased && e.Target is AttributeDefinition);

        // The block references (in any block of the database) that show this block.
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var me = ObjectId;
            // Both flags are ignored here. Only references that point straight at this block and
            // have an owner are returned. In AutoCAD, a false directOnly also returns the
            // references that show this block nested inside other blocks.
            var ids = Db == null ? new ObjectId[0] : Db.Live.OfType<BlockReference>()
                .Where(r => r.BlockTableRecord == me && !r.OwnerIdField.IsNull).Select(r => r.ObjectId).ToArray();
            return new ObjectIdCollection(ids);
        }

        // The anonymous copies a dynamic block has made of itself; blocks made here are never dynamic, so none.
        public ObjectIdCollection GetAnonymousBlockIds() =>
            new ObjectIdCollection(Db == null ? new ObjectId[0] : Db.BlockTable.LiveRecords.OfType<BlockTableRecord>()
                .Where(b => b.GetVar("DynamicOf", ObjectId.Null) == ObjectId).Select(b => b.ObjectId).ToArray());

        // The block's draw order, kept in its extension dictionary under ACAD_SORTENTS.
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (ExtensionDictionary.IsNull) CreateExtensionDictionary();
                var x = (DBDictionary)ExtensionDictionary.Target;
                if (x.Contains("ACAD_SORTENTS")) return x.GetAt("ACAD_SORTENTS");
                var t = new DrawOrderTable();
                var id = x.SetAt("ACAD_SORTENTS", t);
                t.BlockId = ObjectId;
                return id;
            }
        }

        internal override void WriteFields(ObjectFields f) { base.WriteFields(f); f.SetList("Entities", Entities); }
        // An erased entity is not kept in a saved file, so its place in the list reads back as no object: it is left out.
        internal override void ReadFields(ObjectFields f) { base.ReadFields(f); Entities = f.GetList<ObjectId>("Entities").Where(e => !e.IsNull).ToList(); }
        internal override IEnumerable<ObjectId> OwnedIds() => base.OwnedIds().Concat(Entities);
        internal override void ForgetOwned(ObjectId id) { base.ForgetOwned(id); Entities.Remove(id); }
    }

    public partial class LayerTableRecord
    {
        public bool IsFrozen { get => GetVar("Frozen", false); set => SetVar("Frozen", value); }
        public bool IsOff { get => GetVar("Off", false); set => SetVar("Off", value); }
        public bool IsLocked { get => GetVar("Locked", false); set => SetVar("Locked", value); }
        public bool IsPlottable { get => GetVar("Plottable", true); set => SetVar("Plottable", value); }
        public Color Color { get => GetVar<Color>("Color", null) ?? Color.FromColorIndex(ColorMethod.ByAci, 7); set => SetVar("Color", value); }
        public LineWeight LineWeight { get => GetVar("LineWeight", LineWeight.ByLineWeightDefault); set => SetVar("LineWeight", value); }
        public Transparency Transparency { get => GetVar("Transparency", new Transparency((byte)255)); set => SetVar("Transparency", value); }
        public string Description { get => GetVar("Description", ""); set => SetVar("Description", value); }
        public string PlotStyleName { get => GetVar("PlotStyleName", "Color_7"); set => SetVar("PlotStyleName", value); }

        public ObjectId LinetypeObjectId
        {
            get { var id = GetVar("Linetype", ObjectId.Null); return id.IsNull && Db != null ? Db.ContinuousLinetype : id; }
            set => SetVar("Linetype", value);
        }

        public void Erase(bool erasing, bool dummy) => Erase(erasing);

        // Per-viewport overrides (colour, transparency, plot style), kept by viewport.
        private Dictionary<ObjectId, LayerViewportProperties> _overrides = new Dictionary<ObjectId, LayerViewportProperties>();

        public LayerViewportProperties GetViewportOverrides(ObjectId viewportId)
        {
            if (!_overrides.TryGetValue(viewportId, out var p)) _overrides[viewportId] = p = new LayerViewportProperties(this);
            return p;
        }

        public bool HasViewportOverrides(ObjectId viewportId) => _overrides.TryGetValue(viewportId, out var p) && p.IsAnyOverridden;

        internal override void WriteFields(ObjectFields f)
        {
            base.WriteFields(f);
            f.SetList("Overrides", _overrides.Where(kv => kv.Value.IsAnyOverridden).Select(kv => { var o = kv.Value.ToFields(); o.Set("Viewport", kv.Key); return o; }));
        }

        internal override void ReadFields(ObjectFields f)
        {
            base.ReadFields(f);
            _overrides = f.GetList<ObjectFields>("Overrides").ToDictionary(o => o.Get<ObjectId>("Viewport"), o => LayerViewportProperties.From(this, o));
        }
    }

    // A layer's look in one viewport where it differs from the layer's own.
    public partial class LayerViewportProperties
    {
        private readonly LayerTableRecord _layer;
        private Color _color;
        private Transparency? _transparency;
        private string _plotStyle;

        internal LayerViewportProperties(LayerTableRecord layer) { _layer = layer; }

        public Color Color { get => _color ?? _layer.Color; set { _layer.AssertWriteEnabled(); _color = value; } }
        public Transparency Transparency { get => _transparency ?? _layer.Transparency; set { _layer.AssertWriteEnabled(); _transparency = value; } }
        public string PlotStyleName { get => _plotStyle ?? _layer.PlotStyleName; set { _layer.AssertWriteEnabled(); _plotStyle = value; } }
        public bool IsColorOverridden => _color != null;
        public bool IsTransparencyOverridden => _transparency != null;
        public bool IsPlotStyleOverridden => _plotStyle != null;
        internal bool IsAnyOverridden => IsColorOverridden || IsTransparencyOverridden || IsPlotStyleOverridden;

        public void RemoveOverrides() { _layer.AssertWriteEnabled(); _color = null; _transparency = null; _plotStyle = null; }

        internal ObjectFields ToFields()
        {
            var f = new ObjectFields();
            f.Set("Color", _color);
            if (_transparency.HasValue) f.Set("Transparency", _transparency.Value);
            f.Set("PlotStyle", _plotStyle);
            return f;
        }

        internal static LayerViewportProperties From(LayerTableRecord layer, ObjectFields f) => new LayerViewportProperties(layer)
        {
            _color = f.Get<Color>("Color"),
            _transparency = f.Has("Transparency") && f.Raw("Transparency") != null ? f.Get<Transparency>("Transparency") : (Transparency?)null,
            _plotStyle = f.Get<string>("PlotStyle"),
        };
    }

    public partial class LinetypeTableRecord
    {
        internal string AsciiDescription { get => GetVar("Description", ""); set => SetVar("Description", value); }
        public double PatternLength { get => GetVar("PatternLength", 0.0); set => SetVar("PatternLength", value); }

        // The dashes: length (negative for a gap, 0 for a dot) and the shape or text drawn on it.
        private List<ObjectFields> _dashes = new List<ObjectFields>();

        public int NumDashes
        {
            get => _dashes.Count;
            set { AssertWriteEnabled(); while (_dashes.Count < value) _dashes.Add(new ObjectFields()); if (_dashes.Count > value) _dashes.RemoveRange(value, _dashes.Count - value); }
        }

        private T Dash<T>(int i, string key, T fallback) => _dashes[i].Get(key, fallback);
        private void SetDash(int i, string key, object value) { AssertWriteEnabled(); _dashes[i].Set(key, value); }

        public double DashLengthAt(int index) => Dash(index, "Length", 0.0);
        public void SetDashLengthAt(int index, double value) => SetDash(index, "Length", value);
        public int ShapeNumberAt(int index) => Dash(index, "Shape", 0);
        public ObjectId ShapeStyleAt(int index) => Dash(index, "Style", ObjectId.Null);
        public void SetShapeStyleAt(int index, ObjectId value) => SetDash(index, "Style", value);
        public Vector2d ShapeOffsetAt(int index) => Dash(index, "Offset", new Vector2d(0, 0));
        public void SetShapeOffsetAt(int index, Vector2d value) => SetDash(index, "Offset", value);
        public double ShapeScaleAt(int index) => Dash(index, "Scale", 1.0);
        public void SetShapeScaleAt(int index, double value) => SetDash(index, "Scale", value);
        public double ShapeRotationAt(int index) => Dash(index, "Rotation", 0.0);
        public void SetShapeRotationAt(int index, double value) => SetDash(index, "Rotation", value);
        public bool ShapeIsUcsOrientedAt(int index) => Dash(index, "UcsOriented", false);
        public void SetShapeIsUcsOrientedAt(int index, bool value) => SetDash(index, "UcsOriented", value);
        public string TextAt(int index) => Dash(index, "Text", "");
        public void SetTextAt(int index, string value) => SetDash(index, "Text", value);

        internal override void WriteFields(ObjectFields f) { base.WriteFields(f); f.SetList("Dashes", _dashes); }
        internal override void ReadFields(ObjectFields f) { base.ReadFields(f); _dashes = f.GetList<ObjectFields>("Dashes"); }
    }

    public partial class TextStyleTableRecord
    {
        public string FileName { get => GetVar("FileName", ""); set => SetVar("FileName", value ?? ""); }
        public string BigFontFileName { get => GetVar("BigFontFileName", ""); set => SetVar("BigFontFileName", value ?? ""); }
        public double TextSize { get => GetVar("TextSize", 0.0); set => SetVar("TextSize", value); }
        public double XScale { get => GetVar("XScale", 1.0); set => SetVar("XScale", value); }
        public double ObliquingAngle { get => GetVar("Oblique", 0.0); set => SetVar("Oblique", value); }
        public bool IsShapeFile { get => GetVar("IsShapeFile", false); set => SetVar("IsShapeFile", value); }

        // A TrueType face; an empty TypeFace means the style uses the font file in FileName.
        public FontDescriptor Font
        {
            get => new FontDescriptor(GetVar("TypeFace", ""), GetVar("Bold", false), GetVar("Italic", false), GetVar("CharacterSet", 0), GetVar("PitchAndFamily", 0));
            set
            {
                SetVar("TypeFace", value.TypeFace ?? ""); SetVar("Bold", value.Bold); SetVar("Italic", value.Italic);
                SetVar("CharacterSet", value.CharacterSet); SetVar("PitchAndFamily", value.PitchAndFamily);
            }
        }
    }

    public partial class DimStyleTableRecord
    {
        public double Dimasz { get => GetVar("DIMASZ", 2.5); set => SetVar("DIMASZ", value); }
        public double Dimtxt { get => GetVar("DIMTXT", 2.5); set => SetVar("DIMTXT", value); }
        public double Dimexe { get => GetVar("DIMEXE", 1.25); set => SetVar("DIMEXE", value); }
        public double Dimexo { get => GetVar("DIMEXO", 0.625); set => SetVar("DIMEXO", value); }
        public double Dimgap { get => GetVar("DIMGAP", 0.625); set => SetVar("DIMGAP", value); }
        public double Dimlfac { get => GetVar("DIMLFAC", 1.0); set => SetVar("DIMLFAC", value); }
        public double Dimscale { get => GetVar("DIMSCALE", 1.0); set => SetVar("DIMSCALE", value); }
        public int Dimtad { get => GetVar("DIMTAD", 1); set => SetVar("DIMTAD", value); }
        public int Dimzin { get => GetVar("DIMZIN", 8); set => SetVar("DIMZIN", value); }
        public int Dimdec { get => GetVar("DIMDEC", 2); set => SetVar("DIMDEC", value); }
        public bool Dimtih { get => GetVar("DIMTIH", false); set => SetVar("DIMTIH", value); }
        public bool Dimtoh { get => GetVar("DIMTOH", false); set => SetVar("DIMTOH", value); }
        public ObjectId Dimtxsty
        {
            get { var id = GetVar("DIMTXSTY", ObjectId.Null); return id.IsNull && Db != null ? Db.SymbolId(Db.TextStyleTableId, "Standard") : id; }
            set => SetVar("DIMTXSTY", value);
        }
    }

    public partial class UcsTableRecord
    {
        public Point3d Origin { get => GetVar("Origin", Point3d.Origin); set => SetVar("Origin", value); }
        public Vector3d XAxis { get => GetVar("XAxis", Vector3d.XAxis); set => SetVar("XAxis", value); }
        public Vector3d YAxis { get => GetVar("YAxis", Vector3d.YAxis); set => SetVar("YAxis", value); }
    }

    public partial class AbstractViewTableRecord
    {
        public Point2d CenterPoint { get => GetVar("CenterPoint", Point2d.Origin); set => SetVar("CenterPoint", value); }
        public double Height { get => GetVar("Height", 1.0); set => SetVar("Height", value); }
        public double Width { get => GetVar("Width", 1.0); set => SetVar("Width", value); }
        public Point3d Target { get => GetVar("Target", Point3d.Origin); set => SetVar("Target", value); }
        public Vector3d ViewDirection { get => GetVar("ViewDirection", Vector3d.ZAxis); set => SetVar("ViewDirection", value); }
        public double ViewTwist { get => GetVar("ViewTwist", 0.0); set => SetVar("ViewTwist", value); }

        // The view's UCS.
        public void SetUcs(Point3d origin, Vector3d xAxis, Vector3d yAxis) { SetVar("UcsOrigin", origin); SetVar("UcsX", xAxis); SetVar("UcsY", yAxis); }
        public void SetUcs(ObjectId ucsId)
        {
            var u = (UcsTableRecord)ucsId.Target;
            SetUcs(u.Origin, u.XAxis, u.YAxis);
        }
        public CoordinateSystem3d Ucs => new CoordinateSystem3d(GetVar("UcsOrigin", Point3d.Origin), GetVar("UcsX", Vector3d.XAxis), GetVar("UcsY", Vector3d.YAxis));
    }
}
