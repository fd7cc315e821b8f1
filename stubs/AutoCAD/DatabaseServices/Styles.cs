// Stand-in for the AutoCAD API: the styles kept in the named objects dictionary (multileader and table styles),
// image and underlay definitions, draw order tables, spatial (clip) filters and annotation scales.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class MLeaderStyle
    {
        public MLeaderStyle() { }

        public string Name { get => GetVar("Name", ""); set => SetVar("Name", value); }
        internal void SetName(string name) => SetVar("Name", name);
        public string Description { get => GetVar("Description", ""); set => SetVar("Description", value); }
        public double ArrowSize { get => GetVar("ArrowSize", 4.0); set => SetVar("ArrowSize", value); }
        public ObjectId ArrowSymbolId { get => GetVar("ArrowSymbolId", ObjectId.Null); set => SetVar("ArrowSymbolId", value); }
        public ObjectId BlockId { get => GetVar("BlockId", ObjectId.Null); set => SetVar("BlockId", value); }
        public Scale3d BlockScale { get => GetVar("BlockScale", new Scale3d(1)); set => SetVar("BlockScale", value); }
        public BlockConnectionType BlockConnectionType { get => GetVar("BlockConnectionType", BlockConnectionType.ConnectExtents); set => SetVar("BlockConnectionType", value); }
        public ContentType ContentType { get => GetVar("ContentType", ContentType.MTextContent); set => SetVar("ContentType", value); }
        public double DoglegLength { get => GetVar("DoglegLength", 8.0); set => SetVar("DoglegLength", value); }
        public bool EnableDogleg { get => GetVar("EnableDogleg", true); set => SetVar("EnableDogleg", value); }
        public bool EnableLanding { get => GetVar("EnableLanding", true); set => SetVar("EnableLanding", value); }
        public double LandingGap { get => GetVar("LandingGap", 2.0); set => SetVar("LandingGap", value); }
        public LeaderType LeaderLineType { get => GetVar("LeaderLineType", LeaderType.StraightLeader); set => SetVar("LeaderLineType", value); }
        public double Scale { get => GetVar("Scale", 1.0); set => SetVar("Scale", value); }
        public double TextHeight { get => GetVar("TextHeight", 4.0); set => SetVar("TextHeight", value); }
        public ObjectId TextStyleId
        {
            get { var id = GetVar("TextStyleId", ObjectId.Null); return id.IsNull && Db != null ? Db.SymbolId(Db.TextStyleTableId, "Standard") : id; }
            set => SetVar("TextStyleId", value);
        }

        // Names the style and files it in the database's multileader style dictionary.
        public ObjectId PostMLeaderStyleToDb(Database db, string styleName)
        {
            SetName(styleName);
            var d = (DBDictionary)db.MLeaderStyleDictionaryId.Target;
            return d.SetAt(styleName, this);
        }
    }

    public partial class TableStyle
    {
        public TableStyle() { }

        public string Name { get => GetVar("Name", ""); set => SetVar("Name", value); }
        internal void SetName(string name) => SetVar("Name", name);
        public string Description { get => GetVar("Description", ""); set => SetVar("Description", value); }
        public double HorizontalCellMargin { get => GetVar("HMargin", 1.5); set => SetVar("HMargin", value); }
        public double VerticalCellMargin { get => GetVar("VMargin", 1.5); set => SetVar("VMargin", value); }

        // Per row type (the RowType bits in rowTypes): text height and text style.
        private static IEnumerable<int> Bits(int rowTypes) => Enumerable.Range(0, 3).Select(i => 1 << i).Where(b => (rowTypes & b) != 0);

        public void SetTextHeight(double height, int rowTypes) { foreach (var b in Bits(rowTypes)) SetVar("TextHeight" + b, height); }
        public double TextHeight(RowType rowType) => GetVar("TextHeight" + (int)rowType, 4.5);
        public void SetTextStyle(ObjectId id, int rowTypes) { foreach (var b in Bits(rowTypes)) SetVar("TextStyle" + b, id); }
        public ObjectId TextStyle(RowType rowType)
        {
            var id = GetVar("TextStyle" + (int)rowType, ObjectId.Null);
            return id.IsNull && Db != null ? Db.SymbolId(Db.TextStyleTableId, "Standard") : id;
        }

        // Names the style and files it in the database's table style dictionary.
        public ObjectId PostTableStyleToDatabase(Database db, string styleName)
        {
            SetName(styleName);
            var d = (DBDictionary)db.TableStyleDictionaryId.Target;
            return d.SetAt(styleName, this);
        }
    }

    // An image file used by image entities; its definitions are kept in the ACAD_IMAGE_DICT dictionary.
    public partial class RasterImageDef
    {
        public RasterImageDef() { }

        public string SourceFileName { get => GetVar("SourceFileName", ""); set => SetVar("SourceFileName", value ?? ""); }
        public bool IsLoaded => GetVar("Loaded", false);
        public Vector2d Size => GetVar("Size", new Vector2d(0, 0));

        // Reads the image's size in pixels from its file.
        public void Load()
        {
            // This stub reads only the pixel size, and the image itself is disposed at once,
            // whereas AutoCAD's Load brings the image data into memory.
            var path = System.IO.File.Exists(SourceFileName) ? SourceFileName : HostApplicationServices.Current.FindFile(SourceFileName, Db, FindFileHint.Default);
            using (var fs = System.IO.File.OpenRead(path))
            using (var img = System.Drawing.Image.FromStream(fs, false, false))
                SetVar("Size", new Vector2d(img.Width, img.Height));
            SetVar("Loaded", true);
        }

        public static ObjectId GetImageDictionary(Database db) =>
            db.Nod.Contains("ACAD_IMAGE_DICT") ? db.Nod.GetAt("ACAD_IMAGE_DICT") : ObjectId.Null;

        public static ObjectId CreateImageDictionary(Database db) => db.NodEntry("ACAD_IMAGE_DICT");
    }

    // A PDF/DWF/DGN file shown as an underlay.
    public partial class UnderlayDefinition
    {
        public string SourceFileName { get => GetVar("SourceFileName", ""); set => SetVar("SourceFileName", value ?? ""); }
    }

    // The draw order of one block's entities: the kept order first, then the entities it does not list yet
    // in the order they were added.
    public partial class DrawOrderTable
    {
        private List<ObjectId> _order = new List<ObjectId>();

        internal ObjectId BlockId { get => GetVar("Block", ObjectId.Null); set => SetVar("Block", value); }

        /// <summary>
        /// This stub ignores honorSortentsMask and always returns the kept order. AutoCAD returns
        /// the plain database order when the mask shares no bit with the SORTENTS system variable.
        /// </summary>
        public ObjectIdCollection GetFullDrawOrder(byte honorSortentsMask) => new ObjectIdCollection(Full().ToArray());

        private List<ObjectId> Full()
        {
            var block = BlockId.Target as BlockTableRecord;
            var all = block == null ? new List<ObjectId>() : block.Entities.Where(e => !e.IsErased).ToList();
            return _order.Where(all.Contains).Concat(all.Where(e => !_order.Contains(e))).ToList();
        }

        private void Place(ObjectIdCollection ids, Func<List<ObjectId>, int> at)
        {
            AssertWriteEnabled();
            var full = Full();
            var moving = full.Where(ids.Contains).ToList();
            full.RemoveAll(ids.Contains);
            full.InsertRange(Math.Max(0, Math.Min(full.Count, at(full))), moving);
            _order = full;
        }

        public void MoveToBottom(ObjectIdCollection ids) => Place(ids, f => 0);
        public void MoveBelow(ObjectIdCollection ids, ObjectId target) => Place(ids, f => f.IndexOf(target));

        internal override void WriteFields(ObjectFields f) { base.WriteFields(f); f.SetList("Order", _order); }
        internal override void ReadFields(ObjectFields f) { base.ReadFields(f); _order = f.GetList<ObjectId>("Order").Where(i => !i.IsNull).ToList(); }
    }

    public partial class ObjectContext
    {
        public virtual string Name { get; set; }
    }

    public partial class AnnotationScale
    {
        public AnnotationScale() { }
        public double PaperUnits { get; set; } = 1;
        public double DrawingUnits { get; set; } = 1;
        public double Scale => DrawingUnits == 0 ? 0 : PaperUnits / DrawingUnits;
    }

    // The database's contexts by collection; annotation scales (ACDB_ANNOTATIONSCALES) are kept in the header.
    public partial class ObjectContextManager
    {
        public const string AnnotationScales = "ACDB_ANNOTATIONSCALES";
        private readonly Database _db;

        internal ObjectContextManager(Database db) { _db = db; }

        internal ObjectContextCollection Scales => new ObjectContextCollection(_db, AnnotationScales);

        public ObjectContextCollection GetContextCollection(string collectionName) =>
            string.Equals(collectionName, AnnotationScales, StringComparison.OrdinalIgnoreCase) ? Scales : null;
    }

    public partial class ObjectContextCollection : IEnumerable<ObjectContext>
    {
        private readonly Database _db;

        internal ObjectContextCollection(Database db, string name) { _db = db; Name = name; }

        public string Name { get; }

        private static readonly double[][] Standard =
        {
            new[] { 1.0, 1 }, new[] { 1.0, 2 }, new[] { 1.0, 4 }, new[] { 1.0, 5 }, new[] { 1.0, 8 }, new[] { 1.0, 10 }, new[] { 1.0, 16 },
            new[] { 1.0, 20 }, new[] { 1.0, 30 }, new[] { 1.0, 40 }, new[] { 1.0, 50 }, new[] { 1.0, 100 }, new[] { 2.0, 1 },
            new[] { 4.0, 1 }, new[] { 8.0, 1 }, new[] { 10.0, 1 }, new[] { 100.0, 1 },
        };

        private List<ObjectFields> Stored()
        {
            if (!_db.Header.Has("SCALELIST"))
                _db.Header.SetList("SCALELIST", Standard.Select(s => ToFields(Fmt(s[0]) + ":" + Fmt(s[1]), s[0], s[1])));
            return _db.Header.GetList<ObjectFields>("SCALELIST");
        }

        private static string Fmt(double d) => d.ToString(System.Globalization.CultureInfo.InvariantCulture);

        private static ObjectFields ToFields(string name, double paper, double drawing)
        {
            var f = new ObjectFields();
            f.Set("Name", name); f.Set("Paper", paper); f.Set("Drawing", drawing);
            return f;
        }

        private AnnotationScale Make(ObjectFields f) => new AnnotationScale
        {
            Name = f.Get("Name", ""), PaperUnits = f.Get("Paper", 1.0), DrawingUnits = f.Get("Drawing", 1.0),
        };

        internal AnnotationScale Find(string name) => Stored().Where(f => string.Equals(f.Get("Name", ""), name, StringComparison.OrdinalIgnoreCase)).Select(Make).FirstOrDefault();

        public IEnumerator<ObjectContext> GetEnumerator() => Stored().Select(f => (ObjectContext)Make(f)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    // The clip of a block reference: its boundary in clip space and the transforms that place it.
    public partial class SpatialFilter
    {
        public SpatialFilter() { }

        public SpatialFilterDefinition Definition
        {
            get => new SpatialFilterDefinition(GetVar("Points", new List<object>()).Cast<Point2d>(), GetVar("Normal", Vector3d.ZAxis),
                GetVar("Elevation", 0.0), GetVar("Front", 0.0), GetVar("Back", 0.0), GetVar("Enabled", true));
            set
            {
                SetVar("Points", value.GetPoints().Cast<Point2d>().Select(p => (object)p).ToList());
                SetVar("Normal", value.Normal); SetVar("Elevation", value.Elevation);
                SetVar("Front", value.FrontClip); SetVar("Back", value.BackClip); SetVar("Enabled", value.Enabled);
            }
        }

        public bool Inverted { get => GetVar("Inverted", false); set => SetVar("Inverted", value); }
        public Matrix3d OriginalInverseBlockTransform { get => new Matrix3d(GetVar("InverseBlock", Matrix3d.Identity.ToArray())); set => SetVar("InverseBlock", value.ToArray()); }
        public Matrix3d ClipSpaceToWorldCoordinateSystemTransform { get => new Matrix3d(GetVar("ClipToWorld", Matrix3d.Identity.ToArray())); set => SetVar("ClipToWorld", value.ToArray()); }
    }

    public partial class SpatialFilterDefinition
    {
        private readonly List<Point2d> _points;

        public SpatialFilterDefinition(Point2dCollection points, Vector3d normal, double elevation, double frontClip, double backClip, bool enabled)
            : this(points.Cast<Point2d>(), normal, elevation, frontClip, backClip, enabled) { }

        internal SpatialFilterDefinition(IEnumerable<Point2d> points, Vector3d normal, double elevation, double frontClip, double backClip, bool enabled)
        {
            _points = points.ToList(); Normal = normal; Elevation = elevation; FrontClip = frontClip; BackClip = backClip; Enabled = enabled;
        }

        public Point2dCollection GetPoints() => new Point2dCollection(_points.ToArray());
        /// <summary>
        /// Normal, Elevation, FrontClip and BackClip are internal in this stub, so code outside
        /// this assembly cannot read them. In AutoCAD they are public properties of
        /// SpatialFilterDefinition.
        /// </summary>
        internal Vector3d Normal { get; }
        internal double Elevation { get; }
        internal double FrontClip { get; }
        internal double BackClip { get; }
        public bool Enabled { get; }
    }
}
